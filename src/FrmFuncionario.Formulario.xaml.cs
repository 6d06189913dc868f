/*
 * Handles the employee registration window's form state, photo handling, input masks, postal-code
 * address lookup, keyboard shortcuts and the SQL text and row-reading helpers used to save and
 * load employees. CamposFormulario is the single list of form controls that the enable, disable
 * and clear routines walk, so a control listed there is handled by all of them. The
 * carregandoCampos flag is set while fields are filled by code, and the mask and postal-code
 * handlers skip their work while it is set. FinalizarOperacao ends an operation by reloading the
 * list, clearing the form and disabling its fields, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        /// <summary>
        /// Measures the trimmed text, so surrounding spaces never count against the limit. On
        /// failure it warns the user, then focuses and selects the field so they can correct it at
        /// once. The false result tells the caller to stop saving.
        /// </summary>
        private static bool ValidarTamanho(TextBox campo, int limite, string nomeCampo)
        {
            if (campo.Text.Trim().Length <= limite) return true;
            MensagemBox.Show($"{nomeCampo} deve ter no maximo {limite} caracteres.", "Campo muito longo", MessageBoxButton.OK, MessageBoxImage.Warning);
            campo.Focus();
            campo.SelectAll();
            return false;
        }
        /// <summary>
        /// Cancel stays enabled in both this method and DesabilitarCampos, so the user can always
        /// leave the current state.
        /// </summary>
        private void HabilitarCampos()
        {
            SetCamposHabilitados(true);
            btnFoto.IsEnabled = true;
            btnCancelar.IsEnabled = true;
        }

        private void DesabilitarCampos()
        {
            SetCamposHabilitados(false);
            btnFoto.IsEnabled = false;
            btnCancelar.IsEnabled = true;
        }

        /// <summary>
        /// The search box and both grids are re-enabled whatever the flag is, because they stay
        /// usable while the form is locked.
        /// </summary>
        private void SetCamposHabilitados(bool habilitado)
        {
            foreach (var campo in CamposFormulario())
                campo.IsEnabled = habilitado;

            txtBusca.IsEnabled = true;
            grid.IsEnabled = true;
            gridMovimentos.IsEnabled = true;

            // Movement entry controls are usable while editing or whenever an employee is
            // selected. After LimparCampos empties idSelecionado, disabling the form also locks
            // them.
            bool temFuncionario = habilitado || !string.IsNullOrEmpty(idSelecionado);
            cbTipoMovimento.IsEnabled = temFuncionario;
            txtValorMovimento.IsEnabled = temFuncionario;
            txtDataMovimento.IsEnabled = temFuncionario;
            txtCompetencia.IsEnabled = temFuncionario;
            cbFormaMovimento.IsEnabled = temFuncionario;
            txtDescricaoMovimento.IsEnabled = temFuncionario;
            btnRegistrarMovimento.IsEnabled = temFuncionario;
            btnLimparMovimento.IsEnabled = temFuncionario;
            AtualizarBotaoPagamentoRecorrente();
            AtualizarBotaoImprimirVale();
        }

        /// <summary>
        /// Only controls yielded here are enabled, disabled and cleared as a group. The search box
        /// and the movement controls are left out on purpose and are handled one by one elsewhere.
        /// </summary>
        private IEnumerable<Control> CamposFormulario()
        {
            yield return txtNome; yield return txtNascimento; yield return cbEstadoCivil; yield return txtNacionalidade; yield return txtNaturalidade;
            yield return txtCelular; yield return txtTel; yield return txtEmail;
            yield return txtCep; yield return txtEnd; yield return txtNumero; yield return txtComplemento; yield return txtBairro; yield return txtCidade; yield return txtUf; yield return txtMae; yield return txtPai; yield return txtDependentes;
            yield return txtCpf; yield return txtRg; yield return txtPis; yield return txtCtpsNumero; yield return txtCtpsSerie; yield return txtCtpsEmissao;
            yield return txtTituloEleitor; yield return txtTituloZona; yield return txtTituloSecao; yield return txtReservista;
            yield return txtCnhNumero; yield return txtCnhCategoria;
            yield return txtAdmissao; yield return cbCargo; yield return cbTipoContrato; yield return txtHorarioEntrada; yield return txtHorarioSaida;
            yield return cbDiasSemana; yield return txtJornada; yield return txtSindicato; yield return txtSalarioBase; yield return cbPeriodicidadePagamento; yield return cbModoSalarioBase; yield return txtDiaPagamento; yield return cbDiaSemanaPagamento; yield return txtBanco; yield return txtAgencia; yield return txtConta;
            yield return cbQualificacaoEsocial; yield return chkValeTransporte; yield return txtDependentesIrrf; yield return chkDescontarInss;
            yield return chkDescontoSimplificadoIrrf;
            yield return chkPensaoAtiva; yield return txtPensaoPercentual; yield return txtPensaoValor; yield return txtPensaoProcesso;
            yield return txtValorValeTransporte; yield return txtPercentualValeTransporte; yield return chkPlanoSaudeAutorizado;
            yield return txtPlanoSaudeValor; yield return chkPlanoOdontoAutorizado; yield return txtPlanoOdontoValor;
            yield return chkValeAlimentacaoAutorizado; yield return txtValeAlimentacaoValor; yield return chkConsignadoAutorizado;
            yield return txtConsignadoValor; yield return txtFgtsPercentual; yield return txtInssPatronalPercentual;
            yield return txtRatFapPercentual; yield return txtRotasValeTransporte; yield return txtBeneficios;
            yield return txtAsoAdmissional; yield return txtAsoValidade; yield return chkFuncionarioAtivo; yield return txtObservacoesRh;
        }

        private void LimparCampos()
        {
            // Raising this flag first keeps the mask and postal-code handlers from reacting to
            // each Clear call. The finally block lowers it again even if a step below throws.
            carregandoCampos = true;
            try
            {
                idSelecionado = string.Empty;
                grid.SelectedIndex = -1;
                // Generic pass: text boxes are emptied, combos lose their selection and typed
                // text, and check boxes are unchecked. The defaults below must come after this
                // pass, or it would wipe them.
                foreach (var campo in CamposFormulario())
                {
                    if (campo is TextBox textBox) textBox.Clear();
                    else if (campo is ComboBox combo)
                    {
                        combo.SelectedIndex = -1;
                        combo.Text = string.Empty;
                    }
                    else if (campo is CheckBox check) check.IsChecked = false;
                }

                // chkFuncionarioAtivo and the two deduction check boxes were just unchecked by the
                // loop. These lines turn them back on, so a new employee starts active with both
                // options set.
                chkFuncionarioAtivo.IsChecked = true;
                chkDescontarInss.IsChecked = true;
                chkDescontoSimplificadoIrrf.IsChecked = true;
                txtDependentesIrrf.Text = "0";
                txtPensaoPercentual.Text = "0,00";
                txtPercentualValeTransporte.Text = "6,00";
                txtFgtsPercentual.Text = "8,00";
                txtInssPatronalPercentual.Text = "20,00";
                txtRatFapPercentual.Text = "0,00";
                // These fields hold the payment settings apart from the combos. They are reset
                // here so that the combo selections below and the recurring-payment button start
                // from the same defaults.
                pagamentoRecorrenteAtivo = false;
                formaPagamentoRecorrente = "DINHEIRO";
                periodicidadePagamento = "MENSAL";
                modoSalarioBase = "PERIODO";
                diaSemanaPagamento = 5;
                SelecionarComboPorTexto(cbTipoContrato, "CLT");
                SelecionarComboPorTexto(cbDiasSemana, "Selecione os dias da semana");
                SelecionarComboPorTexto(cbQualificacaoEsocial, "PENDENTE");
                SelecionarComboPorTexto(cbPeriodicidadePagamento, "MENSAL");
                SelecionarComboPorTag(cbModoSalarioBase, modoSalarioBase);
                SelecionarDiaSemanaPagamento(diaSemanaPagamento);
                // Runs after the periodicity and weekday selections, so the fields it shows or
                // hides match the monthly default.
                AtualizarCamposPeriodicidadePagamento();
                lblFuncionarioSelecionado.Text = "Nenhum funcionario selecionado";
                lblSalarioBaseResumo.Text = Moeda(0m);
                lblValesAbertos.Text = Moeda(0m);
                lblPagamentosMes.Text = Moeda(0m);
                lblSaldoFuncionario.Text = Moeda(0m);
                lblPagamentosPeriodoTitulo.Text = "PAGAMENTOS";
                lblSaldoPeriodoTitulo.Text = "SALDO DISPONÍVEL";
                lblPagamentosPeriodoTitulo.ToolTip = null;
                lblSaldoPeriodoTitulo.ToolTip = null;
                gridMovimentos.ItemsSource = null;
                // The movement form is reset last, so its date and competence fields start from
                // today for whichever employee is chosen next.
                LimparMovimento();
                AtualizarBotaoPagamentoRecorrente();
                AtualizarBotaoImprimirVale();
            }
            finally
            {
                carregandoCampos = false;
            }
        }

        /// <summary>
        /// Clears the flag that marks a prepared competence closing, so a reset form can't carry a
        /// closing into the next movement.
        /// </summary>
        private void LimparMovimento()
        {
            fechamentoCompetenciaPreparado = false;
            SelecionarComboPorTexto(cbTipoMovimento, "VALE");
            SelecionarComboPorTexto(cbFormaMovimento, "DINHEIRO");
            txtValorMovimento.Text = "0,00";
            CampoDataService.Definir(txtDataMovimento, DateTime.Today);
            // The competence is the current month and year, written as two-digit month, slash,
            // four-digit year in the form's culture.
            txtCompetencia.Text = DateTime.Today.ToString("MM/yyyy", cultura);
            txtDescricaoMovimento.Clear();
            // The caret goes after the amount, so typing continues from the end of the text.
            txtValorMovimento.CaretIndex = txtValorMovimento.Text.Length;
            AtualizarCompetenciaAutomaticaPagamento();
        }

        /// <summary>
        /// Order matters. Listar reloads the grid, LimparCampos then drops the selection and
        /// empties idSelecionado, and DesabilitarCampos then sees no employee and locks the
        /// movement controls. Only New stays active among the record buttons.
        /// </summary>
        private void FinalizarOperacao()
        {
            operacaoEmAndamento = false;
            Listar();
            LimparCampos();
            LimparFoto();
            DesabilitarCampos();
            btnNovo.IsEnabled = true;
            btnSalvar.IsEnabled = false;
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
        }

        #region Imagem
        /// <summary>
        /// Returns null when no new file was chosen, so callers can tell there is no new photo.
        /// Read errors are not caught here and reach the caller.
        /// </summary>
        private byte[] ImagemParaBytes()
        {
            if (!string.IsNullOrEmpty(caminhoFoto))
                return System.IO.File.ReadAllBytes(caminhoFoto);

            return null;
        }

        /// <summary>
        /// A row without a foto column, with DBNull or with an empty array clears the photo area.
        /// If the bytes can't be decoded, BytesParaImagem returns null and the image shows nothing.
        /// </summary>
        private void CarregarFoto(DataRowView linha)
        {
            if (linha.Row.Table.Columns.Contains("foto") &&
                linha["foto"] != DBNull.Value &&
                linha["foto"] is byte[] imageBytes &&
                imageBytes.Length > 0)
            {
                BitmapImage bitmap = BytesParaImagem(imageBytes);
                imgFoto.Source = bitmap;
            }
            else
            {
                LimparFoto();
            }
        }

        private BitmapImage? BytesParaImagem(byte[]? imageData)
        {
            try
            {
                var bitmapimg = new BitmapImage();
                using (var m_stream = new System.IO.MemoryStream(imageData))
                {
                    m_stream.Position = 0;
                    bitmapimg.BeginInit();
                    // OnLoad reads all the pixels during EndInit, so the bitmap still works after
                    // the using block closes the stream. Freeze makes it read-only, so it can be
                    // shared.
                    bitmapimg.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapimg.StreamSource = m_stream;
                    bitmapimg.EndInit();
                    bitmapimg.Freeze();
                    return bitmapimg;
                }
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is System.IO.FileFormatException || ex is System.IO.IOException)
            {
                ErroTecnicoService.Registrar("FrmFuncionario.BytesParaImagem", ex);
                return null;
            }
        }

        /// <summary>
        /// Also resets the chosen path and the changed flag, so a later save doesn't send or
        /// replace a photo that is no longer shown.
        /// </summary>
        private void LimparFoto()
        {
            imgFoto.Source = null;
            caminhoFoto = string.Empty;
            alterouImagem = false;
        }
        #endregion

        #region Mascara CPF/CEP
        private void txtCpf_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Formats only while the user types in the focused box, so values loaded into the form
            // are left as stored.
            if (!txtCpf.IsFocused || carregandoCampos) return;
            // The handler unsubscribes before it writes the formatted text, so that write doesn't
            // call it again. It subscribes again afterwards.
            txtCpf.TextChanged -= txtCpf_TextChanged;
            txtCpf.Text = FormatarCpf(txtCpf.Text);
            // The caret moves to the end because replacing Text would otherwise leave it at the
            // start.
            txtCpf.CaretIndex = txtCpf.Text.Length;
            txtCpf.TextChanged += txtCpf_TextChanged;
        }

        private void txtTel_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!txtTel.IsFocused || carregandoCampos) return;
            txtTel.TextChanged -= txtTel_TextChanged;
            txtTel.Text = FormatarTelefone(txtTel.Text);
            txtTel.CaretIndex = txtTel.Text.Length;
            txtTel.TextChanged += txtTel_TextChanged;
        }

        private void txtCelular_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!txtCelular.IsFocused || carregandoCampos) return;
            txtCelular.TextChanged -= txtCelular_TextChanged;
            txtCelular.Text = FormatarTelefone(txtCelular.Text);
            txtCelular.CaretIndex = txtCelular.Text.Length;
            txtCelular.TextChanged += txtCelular_TextChanged;
        }

        // Formata o CEP enquanto digita e dispara a consulta ao completar 8 digitos.
        private async void txtCep_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guards against re-entry with the formatandoCep flag instead of unsubscribing.
            // Writing the formatted text fires this handler again, which then returns at once.
            if (formatandoCep || sender is not TextBox campo) return;
            string formatado = FormatarCep(campo.Text);
            if (campo.Text != formatado)
            {
                formatandoCep = true;
                campo.Text = formatado;
                campo.CaretIndex = campo.Text.Length;
                formatandoCep = false;
            }

            // Looks up the address only while the user is typing and eight digits are present. It
            // passes false so that a postal code that isn't found shows no message mid-typing.
            if (!carregandoCampos && campo.IsFocused && DocumentoService.SomenteDigitos(campo.Text).Length == 8)
                await BuscarEnderecoPorCepAsync(false);
        }

        /// <summary>
        /// When focus leaves the box it formats the text and looks it up with the warning on. That
        /// formatting fires TextChanged, but the box is no longer focused, so no second lookup
        /// starts there.
        /// </summary>
        private async void txtCep_LostFocus(object sender, RoutedEventArgs e)
        {
            txtCep.Text = FormatarCep(txtCep.Text);
            await BuscarEnderecoPorCepAsync(true);
        }

        // Consulta o ViaCEP e preenche os dados automaticamente.
        private async Task BuscarEnderecoPorCepAsync(bool exibirAviso)
        {
            string cep = DocumentoService.SomenteDigitos(txtCep.Text);
            // Anything other than exactly eight digits is ignored without a message.
            if (cep.Length != 8) return;
            // Skips a repeat lookup for the same code while an address is already filled in. If
            // the user cleared the street, the same code is looked up again.
            if (cep == ultimoCepConsultado && !string.IsNullOrWhiteSpace(txtEnd.Text)) return;

            // Cancels any lookup still running before starting this one, so a slow earlier reply
            // can't overwrite newer results.
            consultaCepCancellation?.Cancel();
            consultaCepCancellation?.Dispose();
            consultaCepCancellation = new CancellationTokenSource();
            CancellationToken cancellationToken = consultaCepCancellation.Token;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // A timeout ends the request with a cancellation exception, which the first catch
                // below swallows without a message.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await client.GetAsync($"https://viacep.com.br/ws/{cep}/json/", cancellationToken);
                // An error status ends the lookup without a message and without touching the
                // fields.
                if (!response.IsSuccessStatusCode) return;

                JObject dados = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                // Checked after the await: if a newer lookup cancelled this one, or the user
                // changed the code meanwhile, the reply is thrown away.
                if (cancellationToken.IsCancellationRequested ||
                    DocumentoService.SomenteDigitos(txtCep.Text) != cep) return;

                // The service answers with an erro field when the code doesn't exist. The warning
                // appears only when the lookup came from leaving the field.
                if (dados["erro"] != null)
                {
                    if (exibirAviso)
                        MensagemBox.Show("CEP nao encontrado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The code is stored as done only after a valid reply, so failed lookups can be
                // tried again.
                ultimoCepConsultado = cep;
                txtEnd.Text = (dados["logradouro"]?.ToString() ?? string.Empty).ToUpperInvariant();
                txtBairro.Text = (dados["bairro"]?.ToString() ?? string.Empty).ToUpperInvariant();
                txtCidade.Text = (dados["localidade"]?.ToString() ?? string.Empty).ToUpperInvariant();
                txtUf.Text = (dados["uf"]?.ToString() ?? string.Empty).ToUpperInvariant();
                // Focus moves to the house number, the next thing the user must type after the
                // address is filled.
                txtNumero.Focus();
                txtNumero.CaretIndex = txtNumero.Text.Length;
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ErroTecnicoService.Registrar("FrmFuncionario.BuscarEnderecoPorCepAsync", ex); }
            finally { Mouse.OverrideCursor = null; }
        }
        #endregion

        #region Atalhos
        /// <summary>
        /// Shortcuts are checked in order, and the first match runs its handler and marks the key
        /// handled. Each one fires only when its button is enabled, so it can't bypass the button
        /// state. F8 also needs modalMovimento to be set.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2 && btnNovo.IsEnabled) { btnNovo_Click(btnNovo, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.F3 && btnSalvar.IsEnabled) { btnSalvar_Click(btnSalvar, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.F4 && btnEditar.IsEnabled) { btnEditar_Click(btnEditar, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.F8 && btnRegistrarMovimento.IsEnabled && modalMovimento is not null) { btnRegistrarMovimento_Click(btnRegistrarMovimento, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.F7 && btnEstornarMovimento.IsEnabled) { btnEstornarMovimento_Click(btnEstornarMovimento, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.F9 && btnFecharCompetencia.IsEnabled) { btnFecharCompetencia_Click(btnFecharCompetencia, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.P && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && btnImprimirVale.IsEnabled) { btnImprimirVale_Click(btnImprimirVale, new RoutedEventArgs()); e.Handled = true; return; }
            if (e.Key == Key.F6 && btnExcluir.IsEnabled) { btnExcluir_Click(btnExcluir, new RoutedEventArgs()); e.Handled = true; return; }
            // Escape has no enabled check and always runs the Cancel handler.
            if (e.Key == Key.Escape) { btnCancelar_Click(btnCancelar, new RoutedEventArgs()); e.Handled = true; return; }
            // Ctrl+L depends on the tab: on the vouchers and payments tab it resets the movement
            // form, and on other tabs it clears the search box and focuses it.
            if (e.Key == Key.L && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (ReferenceEquals(tabsFuncionario.SelectedItem, tabValesPagamentos))
                    LimparMovimento();
                else
                {
                    txtBusca.Clear();
                    txtBusca.Focus();
                }

                e.Handled = true;
                return;
            }

            // Enter moves to the next control like Tab. Buttons keep Enter so they can be pressed,
            // and multiline text boxes keep it for new lines.
            if (e.Key == Key.Enter)
            {
                if (Keyboard.FocusedElement is not UIElement atual) return;
                if (atual is Button) return;
                if (atual is TextBox textBox && textBox.AcceptsReturn) return;

                // From the street box Enter goes straight to the number box and puts the caret at
                // its end.
                if (ReferenceEquals(atual, txtEnd))
                {
                    txtNumero.Focus();
                    txtNumero.CaretIndex = txtNumero.Text.Length;
                    e.Handled = true;
                    return;
                }

                atual.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }
        #endregion

        #region SQL
        private static string SqlInsertFuncionario() => @"
INSERT INTO funcionarios
(nome, cpf, telefone, cargo, endereco, data, foto, data_nascimento, nacionalidade, naturalidade, estado_civil,
 nome_mae, nome_pai, endereco_numero, endereco_complemento, bairro, cep, cidade, uf, celular, email, dependentes,
 rg, ctps_numero, ctps_serie, ctps_emissao, pis_pasep, titulo_eleitor, titulo_zona, titulo_secao,
 certificado_reservista, cnh_numero, cnh_categoria, data_admissao, jornada_trabalho, horario_entrada,
 horario_saida, dias_semana, tipo_contrato, qualificacao_esocial, sindicato, salario_base, salario_base_modo, dia_pagamento, periodicidade_pagamento,
 dia_semana_pagamento, banco, agencia, conta,
 usa_vale_transporte, rotas_vale_transporte, beneficios,
 dependentes_irrf, descontar_inss, usar_desconto_simplificado_irrf, pensao_ativa, pensao_percentual, pensao_valor, pensao_processo,
valor_vale_transporte, percentual_vale_transporte,
 plano_saude_valor, plano_saude_autorizado, plano_odonto_valor, plano_odonto_autorizado,
 vale_alimentacao_valor, vale_alimentacao_autorizado, consignado_valor, consignado_autorizado,
 fgts_percentual, inss_patronal_percentual, rat_fap_percentual,
 aso_admissional, aso_validade, observacoes_rh, ativo)
VALUES
(@nome, @cpf, @telefone, @cargo, @endereco, CURDATE(), @foto, @data_nascimento, @nacionalidade, @naturalidade, @estado_civil,
 @nome_mae, @nome_pai, @endereco_numero, @endereco_complemento, @bairro, @cep, @cidade, @uf, @celular, @email, @dependentes,
 @rg, @ctps_numero, @ctps_serie, @ctps_emissao, @pis_pasep, @titulo_eleitor, @titulo_zona, @titulo_secao,
 @certificado_reservista, @cnh_numero, @cnh_categoria, @data_admissao, @jornada_trabalho, @horario_entrada,
 @horario_saida, @dias_semana, @tipo_contrato, @qualificacao_esocial, @sindicato, @salario_base, @salario_base_modo, @dia_pagamento, @periodicidade_pagamento,
 @dia_semana_pagamento, @banco, @agencia, @conta,
 @usa_vale_transporte, @rotas_vale_transporte, @beneficios,
 @dependentes_irrf, @descontar_inss, @usar_desconto_simplificado_irrf, @pensao_ativa, @pensao_percentual, @pensao_valor, @pensao_processo,
 @valor_vale_transporte, @percentual_vale_transporte,
 @plano_saude_valor, @plano_saude_autorizado, @plano_odonto_valor, @plano_odonto_autorizado,
 @vale_alimentacao_valor, @vale_alimentacao_autorizado, @consignado_valor, @consignado_autorizado,
 @fgts_percentual, @inss_patronal_percentual, @rat_fap_percentual,
 @aso_admissional, @aso_validade, @observacoes_rh, @ativo)";

        private static string SqlUpdateFuncionario(bool atualizarFoto) => @"
UPDATE funcionarios SET
 nome=@nome, cpf=@cpf, telefone=@telefone, cargo=@cargo, endereco=@endereco,
 data_nascimento=@data_nascimento, nacionalidade=@nacionalidade, naturalidade=@naturalidade, estado_civil=@estado_civil,
 nome_mae=@nome_mae, nome_pai=@nome_pai, endereco_numero=@endereco_numero, endereco_complemento=@endereco_complemento,
 bairro=@bairro, cep=@cep, cidade=@cidade, uf=@uf, celular=@celular, email=@email, dependentes=@dependentes,
 rg=@rg, ctps_numero=@ctps_numero, ctps_serie=@ctps_serie, ctps_emissao=@ctps_emissao, pis_pasep=@pis_pasep,
 titulo_eleitor=@titulo_eleitor, titulo_zona=@titulo_zona, titulo_secao=@titulo_secao, certificado_reservista=@certificado_reservista,
 cnh_numero=@cnh_numero, cnh_categoria=@cnh_categoria, data_admissao=@data_admissao, jornada_trabalho=@jornada_trabalho,
 horario_entrada=@horario_entrada, horario_saida=@horario_saida, dias_semana=@dias_semana, tipo_contrato=@tipo_contrato, qualificacao_esocial=@qualificacao_esocial,
 sindicato=@sindicato, salario_base=@salario_base, salario_base_modo=@salario_base_modo, dia_pagamento=@dia_pagamento,
 periodicidade_pagamento=@periodicidade_pagamento, dia_semana_pagamento=@dia_semana_pagamento,
 banco=@banco, agencia=@agencia,
 conta=@conta, usa_vale_transporte=@usa_vale_transporte, rotas_vale_transporte=@rotas_vale_transporte, beneficios=@beneficios,
 dependentes_irrf=@dependentes_irrf, descontar_inss=@descontar_inss, usar_desconto_simplificado_irrf=@usar_desconto_simplificado_irrf,
 pensao_ativa=@pensao_ativa, pensao_percentual=@pensao_percentual, pensao_valor=@pensao_valor, pensao_processo=@pensao_processo,
valor_vale_transporte=@valor_vale_transporte, percentual_vale_transporte=@percentual_vale_transporte,
 plano_saude_valor=@plano_saude_valor, plano_saude_autorizado=@plano_saude_autorizado,
 plano_odonto_valor=@plano_odonto_valor, plano_odonto_autorizado=@plano_odonto_autorizado,
 vale_alimentacao_valor=@vale_alimentacao_valor, vale_alimentacao_autorizado=@vale_alimentacao_autorizado,
 consignado_valor=@consignado_valor, consignado_autorizado=@consignado_autorizado,
 fgts_percentual=@fgts_percentual, inss_patronal_percentual=@inss_patronal_percentual, rat_fap_percentual=@rat_fap_percentual,
 aso_admissional=@aso_admissional, aso_validade=@aso_validade, observacoes_rh=@observacoes_rh, ativo=@ativo" + (atualizarFoto ? ", foto=@foto" : string.Empty) + " WHERE id=@id";

        /// <summary>
        /// Returns the date without its time part, or DBNull when the field holds no valid date, so
        /// the column is stored as NULL.
        /// </summary>
        private object DataParametro(TextBox campo)
        {
            return CampoDataService.Obter(campo) is DateTime data ? data.Date : DBNull.Value;
        }

        /// <summary>
        /// Returns an empty string for a missing column or DBNull, so the form can assign the
        /// result directly.
        /// </summary>
        private static string Texto(DataRowView linha, string coluna)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value) return string.Empty;
            return linha[coluna]?.ToString() ?? string.Empty;
        }

        private DateTime? DataValor(DataRowView linha, string coluna)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value) return null;
            // Parses the value's text with the form's culture. Text that can't be parsed yields
            // null, as a missing value does.
            return DateTime.TryParse(linha[coluna].ToString(), cultura, DateTimeStyles.None, out DateTime data) ? data : null;
        }

        private string DecimalTexto(DataRowView linha, string coluna)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value) return "0,00";
            // Formats with two decimals and group separators in the form's culture. With a
            // comma-decimal culture, 1234.5 becomes 1.234,50, matching the 0,00 default used for
            // missing values.
            return Convert.ToDecimal(linha[coluna], cultura).ToString("N2", cultura);
        }

        private static bool BoolValor(DataRowView linha, string coluna, bool padrao = false)
        {
            if (!linha.Row.Table.Columns.Contains(coluna) || linha[coluna] == DBNull.Value) return padrao;
            string valor = linha[coluna]?.ToString() ?? string.Empty;
            // Only 1, true or SIM (case ignored) count as true. Any other text, 0 included, is
            // false, and the default applies only to a missing column or DBNull.
            return valor == "1" || valor.Equals("true", StringComparison.OrdinalIgnoreCase) || valor.Equals("SIM", StringComparison.OrdinalIgnoreCase);
        }

        private bool TryParseValor(string texto, out decimal valor)
        {
            // Removes the currency symbol and all spaces first. For example, R$ 1.234,56 becomes
            // 1.234,56 before it is parsed.
            string limpo = (texto ?? string.Empty).Trim().Replace("R$", "", StringComparison.OrdinalIgnoreCase).Replace(" ", "");
            // If the form's culture rejects the text, a second try removes dots, turns the comma
            // into a point and parses with the invariant culture, so 1.234,56 becomes 1234.56.
            return decimal.TryParse(limpo, NumberStyles.Number, cultura, out valor)
                || decimal.TryParse(limpo.Replace(".", "").Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
        }

        private static bool TryParseInteiro(string texto, out int valor)
        {
            // Parses with the current thread culture after trimming. Null or blank input returns
            // false with a value of zero.
            return int.TryParse((texto ?? string.Empty).Trim(), out valor);
        }

        /// <summary>
        /// Null becomes an empty string. Otherwise the text is trimmed and upper-cased without
        /// regard to culture.
        /// </summary>
        private static string Maiusculo(string texto) => (texto ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// The chosen ComboBoxItem's content comes first. If the selected item is not a
        /// ComboBoxItem, the typed text is used, trimmed, and the default is returned when both are
        /// empty.
        /// </summary>
        private static string TextoCombo(ComboBox combo, string padrao = "")
        {
            if (combo.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? padrao;
            if (!string.IsNullOrWhiteSpace(combo.Text)) return combo.Text.Trim();
            return padrao;
        }
        #endregion
    }
}
