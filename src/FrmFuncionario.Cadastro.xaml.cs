/*
 * Backs the employee registration window. Selecting a grid row copies its columns into the form,
 * normalizing a few fields, and refreshes the payroll views. The buttons create, edit, save,
 * soft-delete or cancel a record, and a photo can be picked for it. RegistrarMovimento records a
 * vale or payment in one MySQL transaction and can also withdraw from the open cash drawer and
 * close a payroll period. The handlers share form state: idSelecionado (empty means the next save
 * inserts), alterouImagem, operacaoEmAndamento and the loading flags carregandoCampos,
 * carregandoCompetencias and atualizandoReferenciaFolha.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        private void grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The cast gives null when nothing is selected or the item is not a DataRowView, for
            // example while the grid is reloading, and the handler then does nothing.
            DataRowView row = grid.SelectedItem as DataRowView;

            if (row == null)
                return;

            // The flag stays true for the whole fill and is reset in the finally, so code that
            // reads it sees a load in progress even if one of the steps below throws.
            carregandoCampos = true;
            try
            {
                DesabilitarCampos();

                btnNovo.IsEnabled = true;
                btnSalvar.IsEnabled = false;
                btnEditar.IsEnabled = true;
                // Deactivation is only offered for an active employee, so the delete button
                // follows the stored ativo value.
                bool funcionarioAtivo = BoolValor(row, "ativo", true);
                btnExcluir.IsEnabled = funcionarioAtivo;

                idSelecionado = Texto(row, "id");
                txtNome.Text = Texto(row, "nome");
                txtCpf.Text = FormatarCpf(Texto(row, "cpf"));
                txtRg.Text = Texto(row, "rg");
                txtTel.Text = FormatarTelefone(Texto(row, "telefone"));
                txtCelular.Text = FormatarTelefone(Texto(row, "celular"));
                txtEmail.Text = Texto(row, "email");
                txtEnd.Text = Texto(row, "endereco");
                txtNumero.Text = Texto(row, "endereco_numero");
                txtComplemento.Text = Texto(row, "endereco_complemento");
                txtBairro.Text = Texto(row, "bairro");
                txtCep.Text = Texto(row, "cep");
                txtCidade.Text = Texto(row, "cidade");
                txtUf.Text = Texto(row, "uf");
                txtNacionalidade.Text = Texto(row, "nacionalidade");
                txtNaturalidade.Text = Texto(row, "naturalidade");
                txtMae.Text = Texto(row, "nome_mae");
                txtPai.Text = Texto(row, "nome_pai");
                txtDependentes.Text = Texto(row, "dependentes");
                txtPis.Text = Texto(row, "pis_pasep");
                txtCtpsNumero.Text = Texto(row, "ctps_numero");
                txtCtpsSerie.Text = Texto(row, "ctps_serie");
                txtTituloEleitor.Text = Texto(row, "titulo_eleitor");
                txtTituloZona.Text = Texto(row, "titulo_zona");
                txtTituloSecao.Text = Texto(row, "titulo_secao");
                txtReservista.Text = Texto(row, "certificado_reservista");
                txtCnhNumero.Text = Texto(row, "cnh_numero");
                txtCnhCategoria.Text = Texto(row, "cnh_categoria");
                txtJornada.Text = FormatarHorario(Texto(row, "jornada_trabalho"));
                txtHorarioEntrada.Text = FormatarHorario(Texto(row, "horario_entrada"));
                txtHorarioSaida.Text = FormatarHorario(Texto(row, "horario_saida"));
                string diasSemanaTrabalho = Texto(row, "dias_semana");
                // A blank dias_semana selects the placeholder item instead of leaving the combo on
                // the previous employee's value.
                SelecionarComboPorTexto(cbDiasSemana, string.IsNullOrWhiteSpace(diasSemanaTrabalho) ? "Selecione os dias da semana" : diasSemanaTrabalho);
                txtSindicato.Text = Texto(row, "sindicato");
                txtSalarioBase.Text = DecimalTexto(row, "salario_base");
                txtDiaPagamento.Text = Texto(row, "dia_pagamento");
                // Trimmed and upper-cased before the check, so " semanal " becomes "SEMANAL". Any
                // value outside MENSAL, SEMANAL or AVULSO, including empty, falls back to MENSAL.
                periodicidadePagamento = Texto(row, "periodicidade_pagamento").Trim().ToUpperInvariant();
                if (periodicidadePagamento != "MENSAL" && periodicidadePagamento != "SEMANAL" && periodicidadePagamento != "AVULSO")
                    periodicidadePagamento = "MENSAL";
                SelecionarComboPorTexto(cbPeriodicidadePagamento, periodicidadePagamento);
                // Unknown or empty modes fall back to PERIODO. This combo is matched by Tag, not
                // by its visible text.
                modoSalarioBase = Texto(row, "salario_base_modo").Trim().ToUpperInvariant();
                if (modoSalarioBase != "PERIODO" && modoSalarioBase != "MENSAL_RATEADO" && modoSalarioBase != "DIARIA" && modoSalarioBase != "HORA")
                    modoSalarioBase = "PERIODO";
                SelecionarComboPorTag(cbModoSalarioBase, modoSalarioBase);
                // The payment weekday must parse and lie in 1..7, otherwise 5 is used: "3" stays
                // 3, while "0", "9" or "" become 5.
                diaSemanaPagamento = TryParseInteiro(Texto(row, "dia_semana_pagamento"), out int diaSemanaSalvo) && diaSemanaSalvo >= 1 && diaSemanaSalvo <= 7 ? diaSemanaSalvo : 5;
                SelecionarDiaSemanaPagamento(diaSemanaPagamento);
                // Runs only after periodicity and weekday are set, so the fields that depend on
                // them match this employee.
                AtualizarCamposPeriodicidadePagamento();
                txtBanco.Text = Texto(row, "banco");
                txtAgencia.Text = Texto(row, "agencia");
                txtConta.Text = Texto(row, "conta");
                chkValeTransporte.IsChecked = BoolValor(row, "usa_vale_transporte", false);
                txtDependentesIrrf.Text = Texto(row, "dependentes_irrf");
                // When the descontar_inss column is missing or NULL, INSS is deducted by default
                // except for AVULSO: a MENSAL employee with NULL gets the box checked, an AVULSO
                // one gets it unchecked.
                chkDescontarInss.IsChecked = row.Row.Table.Columns.Contains("descontar_inss") && row["descontar_inss"] != DBNull.Value
                    ? BoolValor(row, "descontar_inss", false)
                    : periodicidadePagamento != "AVULSO";
                chkDescontoSimplificadoIrrf.IsChecked = BoolValor(row, "usar_desconto_simplificado_irrf", true);
                chkPensaoAtiva.IsChecked = BoolValor(row, "pensao_ativa", false);
                txtPensaoPercentual.Text = DecimalTexto(row, "pensao_percentual");
                txtPensaoValor.Text = DecimalTexto(row, "pensao_valor");
                txtPensaoProcesso.Text = Texto(row, "pensao_processo");
                txtValorValeTransporte.Text = DecimalTexto(row, "valor_vale_transporte");
                txtPercentualValeTransporte.Text = DecimalTexto(row, "percentual_vale_transporte");
                txtPlanoSaudeValor.Text = DecimalTexto(row, "plano_saude_valor");
                chkPlanoSaudeAutorizado.IsChecked = BoolValor(row, "plano_saude_autorizado", false);
                txtPlanoOdontoValor.Text = DecimalTexto(row, "plano_odonto_valor");
                chkPlanoOdontoAutorizado.IsChecked = BoolValor(row, "plano_odonto_autorizado", false);
                txtValeAlimentacaoValor.Text = DecimalTexto(row, "vale_alimentacao_valor");
                chkValeAlimentacaoAutorizado.IsChecked = BoolValor(row, "vale_alimentacao_autorizado", false);
                txtConsignadoValor.Text = DecimalTexto(row, "consignado_valor");
                chkConsignadoAutorizado.IsChecked = BoolValor(row, "consignado_autorizado", false);
                txtFgtsPercentual.Text = DecimalTexto(row, "fgts_percentual");
                txtInssPatronalPercentual.Text = DecimalTexto(row, "inss_patronal_percentual");
                txtRatFapPercentual.Text = DecimalTexto(row, "rat_fap_percentual");
                txtRotasValeTransporte.Text = Texto(row, "rotas_vale_transporte");
                txtBeneficios.Text = Texto(row, "beneficios");
                chkFuncionarioAtivo.IsChecked = funcionarioAtivo;
                SetCamposHabilitados(false);
                pagamentoRecorrenteAtivo = BoolValor(row, "pagamento_recorrente", false);
                formaPagamentoRecorrente = Texto(row, "forma_pagamento_recorrente");
                // A blank recurring payment method is treated as DINHEIRO.
                if (string.IsNullOrWhiteSpace(formaPagamentoRecorrente))
                    formaPagamentoRecorrente = "DINHEIRO";
                txtObservacoesRh.Text = Texto(row, "observacoes_rh");

                Services.CampoDataService.Definir(txtNascimento, DataValor(row, "data_nascimento"));
                Services.CampoDataService.Definir(txtCtpsEmissao, DataValor(row, "ctps_emissao"));
                Services.CampoDataService.Definir(txtAdmissao, DataValor(row, "data_admissao"));
                Services.CampoDataService.Definir(txtAsoAdmissional, DataValor(row, "aso_admissional"));
                Services.CampoDataService.Definir(txtAsoValidade, DataValor(row, "aso_validade"));
                SelecionarComboPorTexto(cbEstadoCivil, Texto(row, "estado_civil"));
                SelecionarComboPorTexto(cbTipoContrato, Texto(row, "tipo_contrato"));
                // An empty eSocial qualification shows as PENDENTE.
                SelecionarComboPorTexto(cbQualificacaoEsocial, string.IsNullOrWhiteSpace(Texto(row, "qualificacao_esocial")) ? "PENDENTE" : Texto(row, "qualificacao_esocial"));
                cbCargo.Text = Texto(row, "cargo");
                // The label shows the trimmed, upper-cased name, or a placeholder text when the
                // name is blank.
                lblFuncionarioSelecionado.Text = string.IsNullOrWhiteSpace(txtNome.Text)
                    ? "Nenhum funcionario selecionado"
                    : $"Selecionado: {txtNome.Text.Trim().ToUpperInvariant()}";

                // Resets the movement quantity for the newly selected employee.
                txtQuantidadeAvulso.Text = "1";
                // The competencia filter is cleared under carregandoCompetencias, so code that
                // checks that flag can tell this reset from a user choice.
                carregandoCompetencias = true;
                cbFiltroCompetencia.SelectedIndex = -1;
                carregandoCompetencias = false;
                // Steps run in order: clear the movement form, load photo and periods, set the
                // reference date, then list movements and recompute the summaries from that date.
                LimparMovimento();
                CarregarFoto(row);
                CarregarCompetenciasMovimentos();
                // The guard flag is reset in the finally even if computing the date throws.
                atualizandoReferenciaFolha = true;
                try
                {
                    dpReferenciaFolha.SelectedDate = ObterDataReferenciaVisualizada();
                }
                finally
                {
                    atualizandoReferenciaFolha = false;
                }
                ListarMovimentos();
                AtualizarResumoFinanceiro();
                AtualizarEstadoCompetenciaVisualizada();
                AtualizarBotaoPagamentoRecorrente();
                // A pending recurring payment is prepared on every selection except when the
                // window was opened in the FolhaHolerites module.
                if (moduloInicial != ModuloFuncionario.FolhaHolerites)
                    PrepararPagamentoRecorrentePendente();
            }
            finally
            {
                // Reset after CarregarFoto, so showing the stored photo does not count as a change
                // and a later update does not resend @foto.
                alterouImagem = false;
                carregandoCampos = false;
            }
        }

        /// <summary>
        /// Clears the form and photo and enables editing. Only Save stays enabled, and the view
        /// returns to the first tab so typing starts at the name.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            LimparCampos();
            LimparFoto();
            HabilitarCampos();

            operacaoEmAndamento = true;

            btnNovo.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            tabsFuncionario.SelectedIndex = 0;
            txtNome.Focus();
        }

        /// <summary>
        /// Validates the form, rejects a CPF already used by another employee, then inserts or
        /// updates depending on idSelecionado. The connection is closed in the finally on every
        /// path, including the early return after a duplicate CPF.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCampos())
                return;

            try
            {
                con.AbrirConexao();
                // The check uses digits only, so "123.456.789-09" is compared as "12345678909". A
                // blank CPF skips the check.
                string cpfNormalizado = DocumentoService.SomenteDigitos(txtCpf.Text);

                if (!string.IsNullOrWhiteSpace(cpfNormalizado))
                {
                    // On update the employee's own id is excluded, so saving a record without
                    // changing its CPF does not flag it as a duplicate.
                    string validarCpfSql = string.IsNullOrEmpty(idSelecionado)
                        ? "SELECT id FROM funcionarios WHERE cpf = @cpf LIMIT 1"
                        : "SELECT id FROM funcionarios WHERE cpf = @cpf AND id <> @id LIMIT 1";

                    using MySqlCommand cmdValidarCpf = new MySqlCommand(validarCpfSql, con.con);
                    cmdValidarCpf.Parameters.AddWithValue("@cpf", cpfNormalizado);
                    if (!string.IsNullOrEmpty(idSelecionado))
                        cmdValidarCpf.Parameters.AddWithValue("@id", idSelecionado);

                    if (cmdValidarCpf.ExecuteScalar() != null)
                    {
                        MensagemBox.Show("Este CPF ja esta cadastrado para outro funcionario.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtCpf.Focus();
                        txtCpf.SelectAll();
                        return;
                    }
                }

                if (string.IsNullOrEmpty(idSelecionado))
                {
                    // The command is kept in the shared cmd field because PassarParametros and the
                    // @foto step below add their parameters to it.
                    cmd = new MySqlCommand(SqlInsertFuncionario(), con.con);
                }
                else
                {
                    cmd = new MySqlCommand(SqlUpdateFuncionario(alterouImagem), con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                }

                PassarParametros();

                // @foto is sent only on insert or when a new image was picked. If ImagemParaBytes
                // gives null, the column gets DBNull.
                if (alterouImagem || string.IsNullOrEmpty(idSelecionado))
                {
                    byte[] fotoBytes = ImagemParaBytes();
                    cmd.Parameters.AddWithValue("@foto", fotoBytes ?? (object)DBNull.Value);
                }

                cmd.ExecuteNonQuery();

                // A new record takes its id from LastInsertedId. The checked cast throws
                // OverflowException above int.MaxValue, and the general catch reports it.
                int idFuncionarioSalvo = string.IsNullOrEmpty(idSelecionado)
                    ? checked((int)cmd.LastInsertedId)
                    : Convert.ToInt32(idSelecionado, CultureInfo.InvariantCulture);
                // Creates the current and next payroll periods for the saved employee, using the
                // same open connection.
                Pdv_2._0.Services.SalarioFuncionarioService.GerarCompetenciasAtualEProxima(con.con, idFuncionarioSalvo);

                MensagemBox.Show("Funcionario salvo com sucesso.", "Sucesso");
                FinalizarOperacao();
            }
            catch (MySqlException ex) when (ex.Number == 1062)
            {
                MensagemBox.Show("Este CPF ja esta cadastrado para outro funcionario.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCpf.Focus();
                txtCpf.SelectAll();
            }
            catch (Exception ex)
            {
                MensagemBox.Show($"Erro ao salvar funcionario: {ex.Message}", "Erro");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Works only with a selected employee. It enables the fields and Save and puts the caret
        /// at the end of the name.
        /// </summary>
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado))
                return;

            HabilitarCampos();

            operacaoEmAndamento = true;

            btnEditar.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            txtNome.Focus();
            txtNome.CaretIndex = txtNome.Text.Length;
        }

        /// <summary>
        /// Soft delete: after confirmation the employee is marked inactive and recurring payment is
        /// switched off. The row and its history stay in the table.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado))
                return;

            string nomeFuncionario = txtNome.Text.Trim();
            MessageBoxResult resultado = MensagemBox.Show(
                $"Deseja desativar o funcionario {nomeFuncionario}?\n\nEle nao sera apagado do historico, apenas marcado como inativo.",
                "Desativar funcionario",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (resultado != MessageBoxResult.Yes)
                return;

            try
            {
                con.AbrirConexao();

                using MySqlCommand cmdDesativar = new MySqlCommand("UPDATE funcionarios SET ativo = 0, pagamento_recorrente = 0 WHERE id = @id AND ativo = 1", con.con);
                cmdDesativar.Parameters.AddWithValue("@id", idSelecionado);

                if (cmdDesativar.ExecuteNonQuery() == 0)
                {
                    MensagemBox.Show("O funcionario ja esta inativo.", "Desativar funcionario", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                MensagemBox.Show("Funcionario desativado com sucesso.", "Sucesso");
                FinalizarOperacao();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao desativar funcionario: " + ex.Message, "Erro");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// While a new or edit operation is open, or Save is enabled, Cancel ends that operation.
        /// Otherwise it closes the window.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (operacaoEmAndamento || btnSalvar.IsEnabled)
                FinalizarOperacao();
            else
                Close();
        }

        /// <summary>
        /// Shows the chosen image right away and marks it as changed, so the next update includes
        /// the photo.
        /// </summary>
        private void btnFoto_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Imagens (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png"
            };

            if (dialog.ShowDialog() == true)
            {
                caminhoFoto = dialog.FileName;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(caminhoFoto);
                // OnLoad reads the whole file during EndInit, so the bitmap does not keep the file
                // open afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                imgFoto.Source = bitmap;
                alterouImagem = true;
            }
        }

        /// <summary>
        /// Validates input, then records a movement inside a transaction. ultimoMovimentoRegistrado
        /// is reset to 0 first and set only after a commit, so it stays 0 whenever nothing was
        /// saved.
        /// </summary>
        private void RegistrarMovimento(object sender, RoutedEventArgs e)
        {
            ultimoMovimentoRegistrado = 0;

            if (string.IsNullOrEmpty(idSelecionado))
            {
                MensagemBox.Show("Selecione um funcionario antes de lancar vale ou pagamento.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The value must parse and be positive: "0", "-10" and "abc" are rejected before any
            // database access.
            if (!TryParseValor(txtValorMovimento.Text, out decimal valor) || valor <= 0)
            {
                MensagemBox.Show("Informe um valor valido para o movimento.", "Valor invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorMovimento.Focus();
                txtValorMovimento.SelectAll();
                return;
            }

            DateTime? dataMovimento = CampoDataService.Obter(txtDataMovimento);
            if (dataMovimento == null)
            {
                MensagemBox.Show("Informe uma data válida no formato DD/MM/AAAA.", "Data inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDataMovimento.Focus();
                txtDataMovimento.SelectAll();
                return;
            }

            DateTime dataMovimentoValida = dataMovimento.Value.Date;
            string tipo = NormalizarTipoMovimento(TextoCombo(cbTipoMovimento, "").ToUpperInvariant());
            // Payments dated after today are refused. With today on the 10th and a payment dated
            // the 15th, the message shows and nothing is saved.
            if (tipo == "PAGAMENTO" && dataMovimentoValida > DateTime.Today)
            {
                MensagemBox.Show(
                    $"Este pagamento foi preparado antecipadamente para {dataMovimentoValida:dd/MM/yyyy}.\n\n" +
                    "A transferência e a confirmação pelo F8 devem ser feitas na data prevista.",
                    "Pagamento ainda não vencido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only VALE and PAGAMENTO carry a payment method. Other types get "NÃO SE APLICA",
            // which never triggers a cash withdrawal.
            string forma = tipo == "VALE" || tipo == "PAGAMENTO"
                ? TextoCombo(cbFormaMovimento, "").ToUpperInvariant()
                : "NÃO SE APLICA";
            string descricao = txtDescricaoMovimento.Text.Trim().ToUpperInvariant();
            // An empty description becomes the type plus a suffix, for example "VALE DE
            // FUNCIONARIO".
            if (string.IsNullOrWhiteSpace(descricao))
                descricao = tipo + " DE FUNCIONARIO";

            // A prepared period closing uses its own period. Otherwise the period comes from the
            // movement date.
            string competenciaMovimento = fechamentoCompetenciaPreparado && !string.IsNullOrWhiteSpace(competenciaPagamentoAtual)
                ? competenciaPagamentoAtual
                : GerarCompetenciaPagamento(dataMovimentoValida);

            int qtdValesBaixadosFechamento = 0;
            decimal totalValesBaixadosFechamento = 0;
            string mensagemValidacao;
            DefinirCompetenciaPagamento(competenciaMovimento);
            // This first pass uses decimal.MaxValue as the balance limit, so only rules that do
            // not depend on the balance run before the database is opened.
            if (!Services.FolhaCompetenciaService.ValidarLancamento(tipo, valor, dataMovimento, forma, descricao, decimal.MaxValue, out mensagemValidacao))
            {
                MensagemBox.Show(mensagemValidacao, "Lançamento inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                con.AbrirConexao();

                // Movements into a period that is already closed are refused until the closing
                // payment is reversed.
                if (CompetenciaEstaFechada(con.con, null, competenciaMovimento))
                {
                    string mesFechado = FormatarCompetenciaExibicao(competenciaMovimento);
                    MensagemBox.Show($"O período de {mesFechado} está fechado. Estorne o pagamento de fechamento para reabri-lo.", "Período fechado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                DateTime dataReferenciaCompetencia = fechamentoCompetenciaPreparado
                    ? ObterDataReferenciaDaCompetencia(competenciaMovimento, dataMovimentoValida)
                    : dataMovimentoValida;
                ResumoCompetencia resumo = ObterResumoCompetenciaConexao(dataReferenciaCompetencia);
                // Only payments get this second pass, limited by the period balance. A prepared
                // closing lifts the limit, because its value is recalculated inside the
                // transaction.
                if (tipo == "PAGAMENTO" && !Services.FolhaCompetenciaService.ValidarLancamento(tipo, valor, dataMovimento, forma, descricao, fechamentoCompetenciaPreparado ? decimal.MaxValue : resumo.Saldo, out mensagemValidacao))
                {
                    MensagemBox.Show(mensagemValidacao, "Saldo insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using MySqlTransaction transacao = con.con.BeginTransaction();

                try
                {
                    SalarioFuncionarioService.CalculoSalario? calculoFeito = null;
                    // For a closing, the amount paid is the recalculated net salary minus payments
                    // already made in the period. Net 2000 with 500 paid gives 1500. If 2000 was
                    // already paid the result is 0, and the throw rolls back and reaches the outer
                    // error message.
                    if (tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase) && fechamentoCompetenciaPreparado)
                    {
                        decimal salarioBase = ObterSalarioBaseDaCompetencia();
                        calculoFeito = Pdv_2._0.Services.SalarioFuncionarioService.CalcularSalario(con.con, transacao, Convert.ToInt32(idSelecionado), salarioBase, competenciaMovimento, FimPeriodo(dataReferenciaCompetencia));
                        valor = Math.Max(0, calculoFeito.ValorLiquido - resumo.Pagamentos);
                        if (valor <= 0)
                            throw new InvalidOperationException("A competencia nao possui valor liquido para pagamento.");
                    }

                    // Checked inside the transaction. This return, like the ones below, skips
                    // Commit, so disposing the transaction at the end of its using block drops any
                    // work done in it, including an already inserted row.
                    if (tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase) && PagamentoCompetenciaJaRealizado(transacao, competenciaMovimento))
                    {
                        string mesDuplicado = FormatarCompetenciaExibicao(competenciaMovimento);
                        MensagemBox.Show($"Já existe um pagamento realizado no período de {mesDuplicado}. Estorne o pagamento anterior antes de gerar outro.", "Pagamento duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Payments are stored as PAGO and every other type as EFETIVADO.
                    string status = tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase) ? "PAGO" : "EFETIVADO";
                    using MySqlCommand comando = new MySqlCommand(@"
INSERT INTO funcionario_financeiro
    (id_funcionario, tipo, descricao, valor, data_movimento, competencia, forma_pagamento, status, usuario, observacao)
VALUES
    (@id_funcionario, @tipo, @descricao, @valor, @data_movimento, @competencia, @forma_pagamento, @status, @usuario, @observacao)", con.con, transacao);
                    comando.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                    comando.Parameters.AddWithValue("@tipo", tipo);
                    comando.Parameters.AddWithValue("@descricao", descricao);
                    comando.Parameters.AddWithValue("@valor", valor);
                    comando.Parameters.AddWithValue("@data_movimento", dataMovimentoValida.Date);
                    comando.Parameters.AddWithValue("@competencia", competenciaMovimento);
                    comando.Parameters.AddWithValue("@forma_pagamento", forma);
                    comando.Parameters.AddWithValue("@status", status);
                    comando.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                    // Closing payments are tagged FECHAMENTO_COMPETENCIA in observacao. Other
                    // movements leave it NULL.
                    comando.Parameters.AddWithValue("@observacao", fechamentoCompetenciaPreparado ? "FECHAMENTO_COMPETENCIA" : DBNull.Value);
                    comando.ExecuteNonQuery();
                    // This id links the cash withdrawal, the settled vales and the calculation
                    // record to the movement.
                    long idMovimentoFuncionario = comando.LastInsertedId;

                    // Cash vales and payments are also taken out of the open cash drawer. With no
                    // open drawer (id 0) the method returns before Commit, so the movement is not
                    // kept.
                    if (DeveGerarSangriaFuncionario(tipo, forma))
                    {
                        int idCaixaAberto = ObterIdCaixaAbertoParaMovimentoFuncionario(transacao);
                        if (idCaixaAberto == 0)
                            return;

                        decimal saldoDisponivel = ObterSaldoDisponivelEmDinheiro(idCaixaAberto, transacao);
                        // The drawer must hold enough cash: with 100.00 available and 150.00
                        // requested the movement is denied and nothing is committed.
                        if (valor > saldoDisponivel)
                        {
                            MensagemBox.Show(
                                $"Vale/pagamento em dinheiro negado.\n\nDisponivel na gaveta: {saldoDisponivel:C2}\nValor informado: {valor:C2}",
                                "Saldo insuficiente",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            txtValorMovimento.Focus();
                            txtValorMovimento.SelectAll();
                            return;
                        }

                        RegistrarSangriaFuncionario(transacao, idCaixaAberto, idMovimentoFuncionario, tipo, valor, descricao);
                    }

                    // Closing steps: settle open vales up to the period end, link the period's
                    // entries to the payment, store the calculation, record the closing, and
                    // update the recurring payment method if recurring pay is on.
                    if (tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase) && fechamentoCompetenciaPreparado)
                    {
                        (int qtdBaixada, decimal totalBaixado) = BaixarValesAbertosNoPagamento(transacao, idMovimentoFuncionario, FimPeriodo(dataReferenciaCompetencia), competenciaMovimento);
                        qtdValesBaixadosFechamento = qtdBaixada;
                        totalValesBaixadosFechamento = totalBaixado;
                        VincularLancamentosCompetenciaAoPagamento(transacao, idMovimentoFuncionario, competenciaMovimento);
                        if (calculoFeito != null)
                            Pdv_2._0.Services.SalarioFuncionarioService.RegistrarMemoriaCalculo(con.con, transacao, idMovimentoFuncionario, Convert.ToInt32(idSelecionado), competenciaMovimento, calculoFeito);
                        RegistrarFechamentoCompetencia(transacao, competenciaMovimento, idMovimentoFuncionario);
                        if (pagamentoRecorrenteAtivo)
                            AtualizarFormaPagamentoRecorrente(transacao, forma);
                    }

                    transacao.Commit();
                    ultimoMovimentoRegistrado = idMovimentoFuncionario;
                }
                catch
                {
                    try
                    {
                        if (transacao.Connection != null)
                            transacao.Rollback();
                    }
                    catch
                    {
                        // Mantem a mensagem original quando a transacao ja foi fechada.
                    }

                    throw;
                }

                string mensagemSucesso = "Movimento registrado com sucesso.";
                // For a closing payment the message reports how many vales were settled and their
                // total.
                if (tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase) && fechamentoCompetenciaPreparado)
                {
                    mensagemSucesso = qtdValesBaixadosFechamento > 0
                        ? $"Pagamento registrado como PAGO. {qtdValesBaixadosFechamento} vale(s), no total de {Moeda(totalValesBaixadosFechamento)}, foram marcados como DESCONTADO. O recibo ja esta disponivel para impressao."
                        : "Pagamento registrado como PAGO. Nao havia vales em aberto ate a data do pagamento. O recibo ja esta disponivel para impressao.";
                }
                MensagemBox.Show(mensagemSucesso, "Sucesso");
                LimparMovimento();
                CarregarCompetenciasMovimentos();
                // The filter is moved to the movement's period under the loading flag. If that
                // period is not in the list, FirstOrDefault gives null and the selection is
                // cleared.
                carregandoCompetencias = true;
                cbFiltroCompetencia.SelectedItem = cbFiltroCompetencia.Items.OfType<CompetenciaFiltroItem>().FirstOrDefault(x => x.Valor.Equals(competenciaMovimento, StringComparison.OrdinalIgnoreCase));
                carregandoCompetencias = false;
                atualizandoReferenciaFolha = true;
                try
                {
                    dpReferenciaFolha.SelectedDate = ObterDataReferenciaDaCompetencia(competenciaMovimento, dataMovimentoValida);
                }
                finally
                {
                    atualizandoReferenciaFolha = false;
                }
                // Reloads movements, summaries and the employee list so balances show the new
                // entry.
                ListarMovimentos();
                AtualizarResumoFinanceiro();
                AtualizarEstadoCompetenciaVisualizada();
                Listar();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao registrar movimento: " + ex.Message, "Erro");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// True only for method DINHEIRO with type VALE or PAGAMENTO, ignoring case: ("vale",
        /// "dinheiro") is true and ("PAGAMENTO", "PIX") is false.
        /// </summary>
        private static bool DeveGerarSangriaFuncionario(string tipo, string forma)
        {
            if (!forma.Equals("DINHEIRO", StringComparison.OrdinalIgnoreCase))
                return false;

            return tipo.Equals("VALE", StringComparison.OrdinalIgnoreCase)
                || tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase);
        }
    }
}
