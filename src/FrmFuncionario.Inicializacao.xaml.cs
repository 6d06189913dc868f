/*
 * Sets up the employee window when it loads: it prepares the database structure, fills the default
 * combo selections, attaches input masks to the date, period, time and money boxes, and loads the
 * job titles and the employee grid. Window_Loaded runs these steps in a fixed order and then
 * narrows the tabs, titles and buttons to the module passed to the constructor. The mask handlers
 * share guard flags such as formatandoData, formatandoCompetencia, formatandoMoeda and
 * carregandoCampos, so that a change made in code does not format the text a second time. The
 * employee list is queried again on every change to the search text and whenever the window is
 * activated with an employee selected.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Pdv_2._0.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        private void OrganizarBotoesFinanceirosNoRodape()
        {
            // O XAML ficava com os atalhos espremidos em colunas pequenas e as
            // descrições eram cortadas. Aqui os mesmos botões e eventos passam
            // para o painel de botões do movimento, preservando a compatibilidade
            // com comandos, atalhos e regras já existentes.
            Button[] botoesRodape =
            {
                btnImprimirVale,
                btnFecharCompetencia,
                btnEstornarMovimento
            };

            // Each button is detached from the panel that holds it before it is added to
            // painelBotoesMovimento, because a WPF element can have only one parent and adding it
            // while it is still a child elsewhere throws.
            foreach (Button botao in botoesRodape)
            {
                if (botao.Parent is Panel atualParent)
                {
                    atualParent.Children.Remove(botao);
                }

                // The Grid row and column attached values from the XAML mean nothing inside the
                // new panel, so they are cleared rather than carried along.
                botao.ClearValue(Grid.RowProperty);
                botao.ClearValue(Grid.ColumnProperty);
                botao.Height = 42;
                botao.MinWidth = 0;
                botao.Margin = ReferenceEquals(botao, btnLimparMovimento)
                    ? new Thickness(0)
                    : new Thickness(0, 0, 8, 0);
                painelBotoesMovimento.Children.Add(botao);
            }

            // With the buttons gone from the grid, the description box's container is set back to
            // a single column with no margin.
            if (txtDescricaoMovimento.Parent is FrameworkElement descricaoContainer)
            {
                Grid.SetColumnSpan(descricaoContainer, 1);
                descricaoContainer.Margin = new Thickness(0);
            }

            // Each label includes its keyboard shortcut, so the user can see which key fires the
            // same action as the click.
            btnRegistrarMovimento.Content = "Lançar  •  F8";
            btnImprimirVale.Content = "Recibo / Holerite  •  Ctrl+P";
            btnFecharCompetencia.Content = "Fechar Período / Pagar  •  F9";
            btnEstornarMovimento.Content = "Estornar  •  F7";
            btnLimparMovimento.Content = "Limpar  •  Ctrl+L";
        }

        /// <summary>
        /// The parameterless constructor runs first; the module is only stored here and is applied
        /// in AplicarModuloInicial once the window has loaded.
        /// </summary>
        public FrmFuncionario(ModuloFuncionario modulo) : this()
        {
            moduloInicial = modulo;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Schema preparation runs before the cargo and employee queries below, and the input
            // masks are attached before any data is loaded into the fields. AplicarModuloInicial
            // runs last, so it acts on a form that is already filled and disabled.
            GarantirEstrutura();
            InicializarCombos();
            PrepararCamposData();
            PrepararCampoCompetencia();
            PrepararCamposHora();
            PrepararCamposValor();
            LimparFoto();
            ListarCargos();
            Listar();
            LimparMovimento();
            DesabilitarCampos();
            AplicarModuloInicial();
        }

        private void AplicarModuloInicial()
        {
            if (moduloInicial == ModuloFuncionario.Todos)
            {
                return;
            }

            // Any module value not listed falls back to showing only the personal data tab.
            TabItem[] abasPermitidas = moduloInicial switch
            {
                ModuloFuncionario.Cadastro => new[] { tabDadosPessoais, tabDocumentacao, tabContrato },
                ModuloFuncionario.FolhaHolerites => new[] { tabValesPagamentos },
                ModuloFuncionario.TributosBeneficios => new[] { tabFinanceiroBeneficios, tabFolhaTributos },
                ModuloFuncionario.SaudeOcupacional => new[] { tabExamesMedicos },
                _ => new[] { tabDadosPessoais }
            };

            TabItem[] todasAbas =
            {
                tabDadosPessoais,
                tabDocumentacao,
                tabContrato,
                tabFinanceiroBeneficios,
                tabFolhaTributos,
                tabExamesMedicos,
                tabValesPagamentos
            };

            // Tabs are removed from the TabControl instead of being hidden, so the tabs that
            // remain are re-indexed from zero.
            foreach (TabItem aba in todasAbas)
            {
                if (!abasPermitidas.Contains(aba))
                {
                    tabsFuncionario.Items.Remove(aba);
                }
            }

            (string tituloJanela, string tituloTela) = moduloInicial switch
            {
                ModuloFuncionario.Cadastro => ("Cadastro de Funcionários", "👤 Cadastro de Funcionários"),
                ModuloFuncionario.FolhaHolerites => ("Folha e Holerites", "📄 Folha, Pagamentos e Holerites"),
                ModuloFuncionario.TributosBeneficios => ("Tributos e Benefícios", "💳 Tributos e Benefícios"),
                ModuloFuncionario.SaudeOcupacional => ("Saúde Ocupacional", "🩺 Saúde Ocupacional"),
                _ => (Title, lblTituloModuloFuncionario.Text)
            };
            Title = tituloJanela;
            lblTituloModuloFuncionario.Text = tituloTela;

            // The payroll module hides new, edit, save and delete. The tax/benefit and
            // occupational health modules hide only new and delete, so existing records can still
            // be edited there.
            if (moduloInicial == ModuloFuncionario.FolhaHolerites)
            {
                btnNovo.Visibility = Visibility.Collapsed;
                btnEditar.Visibility = Visibility.Collapsed;
                btnSalvar.Visibility = Visibility.Collapsed;
                btnExcluir.Visibility = Visibility.Collapsed;
            }
            else if (moduloInicial is ModuloFuncionario.TributosBeneficios or ModuloFuncionario.SaudeOcupacional)
            {
                btnNovo.Visibility = Visibility.Collapsed;
                btnExcluir.Visibility = Visibility.Collapsed;
            }

            // Index 0 is the first tab that was not removed, for example the payments tab in the
            // FolhaHolerites module.
            tabsFuncionario.SelectedIndex = 0;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // The movements and the financial summary are refreshed each time the window regains
            // focus. The refresh is skipped before loading finishes, while fields are being
            // filled, while an operation is running, or when no employee is selected.
            if (!IsLoaded || carregandoCampos || operacaoEmAndamento || string.IsNullOrEmpty(idSelecionado))
            {
                return;
            }

            ListarMovimentos();
            AtualizarResumoFinanceiro();
        }

        private void GarantirEstrutura()
        {
            try
            {
                // The shared connection is opened here and the migration helpers run against it in
                // the order shown. Any failure is reported to the user, and loading then
                // continues.
                con.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaFolhaInssOpcional(con.con); DatabaseMigrationService.GarantirEstruturaBase(con.con);
                DatabaseMigrationService.GarantirColuna(con.con, "funcionarios", "qualificacao_esocial", "VARCHAR(30) NULL");
            }
            catch (Exception ex)
            {
                    MensagemBox.Show(
                        "Nao foi possivel preparar o cadastro completo de funcionarios.\n\n" + ex.Message,
                "Ajuste necessario");
            }
        }

        private void InicializarCombos()
        {
            SelecionarComboPorTexto(cbEstadoCivil, "");
            SelecionarComboPorTexto(cbTipoContrato, "CLT");
            SelecionarComboPorTexto(cbQualificacaoEsocial, "PENDENTE");
            SelecionarComboPorTexto(cbPeriodicidadePagamento, "MENSAL");
            // The numeric argument picks the default weekday for weekly pay through
            // SelecionarDiaSemanaPagamento; the text combos are chosen by their displayed text.
            SelecionarDiaSemanaPagamento(5);
            SelecionarComboPorTexto(cbTipoMovimento, "VALE");
            SelecionarComboPorTexto(cbFormaMovimento, "DINHEIRO");
            chkFuncionarioAtivo.IsChecked = true;
        }

        private void PrepararCamposData()
        {
            // Every date box gets the same look, a 10-character limit (dd/MM/yyyy) and the same
            // four handlers.
            foreach (TextBox campo in CamposData())
            {
                CampoDataService.AplicarVisual(campo);
                campo.MaxLength = 10;
                campo.TextChanged += CampoData_TextChanged;
                campo.PreviewTextInput += CampoData_PreviewTextInput;
                campo.PreviewKeyDown += CampoData_PreviewKeyDown;
                campo.LostFocus += CampoData_LostFocus;
            }
        }

        private IEnumerable<TextBox> CamposData()
        {
            yield return txtNascimento;
            yield return txtCtpsEmissao;
            yield return txtAdmissao;
            yield return txtAsoAdmissional;
            yield return txtAsoValidade;
            yield return txtDataMovimento;
        }

        private void PrepararCampoCompetencia()
        {
            txtCompetencia.MaxLength = 25;
            txtCompetencia.TextChanged += CampoCompetencia_TextChanged;
            txtCompetencia.PreviewTextInput += CampoCompetencia_PreviewTextInput;
            txtCompetencia.LostFocus += CampoCompetencia_LostFocus;
        }

        private void CampoCompetencia_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Somente dígitos são aceitos; depois dos dois primeiros dígitos uma
            // barra é inserida automaticamente durante a formatação.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void CampoCompetencia_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The guards stop re-entry when this handler sets Text itself and skip bulk field
            // loading. They also skip a read-only box while periodicity is SEMANAL.
            if (formatandoCompetencia || carregandoCampos || (txtCompetencia.IsReadOnly && periodicidadePagamento == "SEMANAL"))
            {
                return;
            }

            var textoAtual = txtCompetencia.Text ?? string.Empty;
            var posicaoAtual = Math.Clamp(txtCompetencia.SelectionStart, 0, textoAtual.Length);
            // The caret is tracked as a count of digits before it, so it can be placed again after
            // separators are inserted or removed.
            var digitosAntesDoCursor = textoAtual[..posicaoAtual].Count(char.IsDigit);
            // Only the first six digits are kept. For example, typing 032025 becomes 03/2025.
            var digitos = new string(textoAtual.Where(char.IsDigit).Take(6).ToArray());
            var textoFormatado = digitos.Length <= 2
                ? digitos
                : digitos[..2] + "/" + digitos[2..];

            if (textoAtual == textoFormatado)
            {
                return;
            }

            formatandoCompetencia = true;
            try
            {
                txtCompetencia.Text = textoFormatado;
                // The inserted slash moves positions after the second digit by one. Three digits
                // before the caret in 03/2025 put it at index 4, just after the 2.
                txtCompetencia.SelectionStart = digitosAntesDoCursor <= 2
                    ? Math.Min(digitosAntesDoCursor, textoFormatado.Length)
                    : Math.Min(digitosAntesDoCursor + 1, textoFormatado.Length);
            }
            finally
            {
                formatandoCompetencia = false;
            }
        }

        private void CampoCompetencia_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtCompetencia.IsReadOnly)
            {
                return;
            }

            // The text is replaced only when TentarNormalizarCompetencia reports success, so an
            // invalid period stays as typed.
            if (TentarNormalizarCompetencia(txtCompetencia.Text, out var competenciaNormalizada))
            {
                txtCompetencia.Text = competenciaNormalizada;
            }
        }

        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Mantém digitação, colagem e atalhos com a mesma regra global do sistema.
            CampoDataService.PermitirApenasData(e);
        }

        private void CampoData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoData || carregandoCampos || sender is not TextBox campo)
            {
                return;
            }

            var textoAtual = campo.Text ?? string.Empty;
            var posicaoAtual = Math.Clamp(campo.SelectionStart, 0, textoAtual.Length);
            var digitosAntesDoCursor = textoAtual[..posicaoAtual].Count(char.IsDigit);
            // At most eight digits (ddMMyyyy) are kept; extra digits are dropped.
            var digitos = new string(textoAtual.Where(char.IsDigit).Take(8).ToArray());
            var textoFormatado = FormatarDataDuranteDigitacao(digitos);

            if (textoAtual == textoFormatado)
            {
                return;
            }

            formatandoData = true;
            try
            {
                campo.Text = textoFormatado;
                campo.CaretIndex = PosicaoCursorData(digitosAntesDoCursor, textoFormatado.Length);
                campo.SelectionLength = 0;
            }
            finally
            {
                formatandoData = false;
            }
        }

        /// <summary>
        /// The slashes appear as the digits arrive: 1508 becomes 15/08 and 15082024 becomes
        /// 15/08/2024.
        /// </summary>
        private static string FormatarDataDuranteDigitacao(string digitos)
        {
            if (digitos.Length <= 2)
            {
                return digitos;
            }

            if (digitos.Length <= 4)
            {
                return digitos[..2] + "/" + digitos[2..];
            }

            return $"{digitos[..2]}/{digitos.Substring(2, 2)}/{digitos[4..]}";
        }

        /// <summary>
        /// One position is added for each slash before the caret. For example, 5 digits give 5+1+1
        /// = 7, which is right after the fifth digit in 15/08/2. The result is clamped to the text
        /// length.
        /// </summary>
        private static int PosicaoCursorData(int digitosAntesDoCursor, int tamanhoTexto)
        {
            var posicao = digitosAntesDoCursor;
            if (digitosAntesDoCursor > 2) posicao++;
            if (digitosAntesDoCursor > 4) posicao++;
            return Math.Clamp(posicao, 0, tamanhoTexto);
        }

        private void CampoData_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is TextBox campo)
            {
                CampoDataService.TratarTeclaPadrao(campo, e);
            }
        }

        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox campo)
            {
                // A normalização automática de datas fica a cargo do CampoDataService.
                CampoDataService.FormatarSeValido(campo);
                // Leaving the movement date also recalculates the automatic pay period, so the
                // period follows the date that was typed.
                if (ReferenceEquals(campo, txtDataMovimento))
                {
                    AtualizarCompetenciaAutomaticaPagamento();
                }
            }
        }

        private void PrepararCamposHora()
        {
            foreach (TextBox campo in CamposHora())
            {
                campo.GotKeyboardFocus += CampoHora_GotKeyboardFocus;
                campo.PreviewTextInput += CampoHora_PreviewTextInput;
                campo.LostFocus += CampoHora_LostFocus;
            }
        }

        private IEnumerable<TextBox> CamposHora()
        {
            yield return txtHorarioEntrada;
            yield return txtHorarioSaida;
            yield return txtJornada;
        }

        private static void CampoHora_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only digits and colons are accepted while typing; FormatarHorario normalizes the
            // value when the box loses focus.
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == ':');
        }

        private void CampoHora_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            // When focus comes from a mouse click, the click position is kept. When it comes from
            // the keyboard, for example Tab, the caret goes to the end so typing appends.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                return;
            }

            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        private void CampoHora_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox campo)
            {
                campo.Text = FormatarHorario(campo.Text);
            }
        }

        private void PrepararCamposValor()
        {
            // All money boxes share one mask: digits only, the caret placed at the end on keyboard
            // focus, and the text reformatted on every change.
            foreach (TextBox campo in new[]
            {
                txtSalarioBase, txtValorMovimento, txtPensaoValor, txtValorValeTransporte,
                txtPlanoSaudeValor, txtPlanoOdontoValor, txtValeAlimentacaoValor, txtConsignadoValor
            })
            {
                campo.GotKeyboardFocus += CampoValor_GotKeyboardFocus;
                campo.TextChanged += CampoMoeda_TextChanged;
                campo.PreviewTextInput += CampoMoeda_PreviewTextInput;
            }
        }

        private void CampoMoeda_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoMoeda || sender is not TextBox campo)
            {
                return;
            }

            FormatarCampoMoeda(campo);
        }

        private static void CampoMoeda_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Moeda usa somente dígitos; a vírgula decimal é inserida pela máscara.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void CampoValor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                return;
            }

            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// The digits are read as cents. For example, 12345 becomes 123.45 and is shown in N2
        /// format with the separators of cultura. Because the caret is always moved to the end,
        /// each new digit shifts the value left, so 1,23 followed by 4 becomes 12,34.
        /// </summary>
        private void FormatarCampoMoeda(TextBox campo)
        {
            try
            {
                // The flag is set before the Text assignments so the TextChanged they raise
                // returns at once instead of running this method again.
                formatandoMoeda = true;

                var digitos = new string(campo.Text.Where(char.IsDigit).ToArray());

                // Removing every digit clears the box instead of leaving 0,00.
                if (string.IsNullOrWhiteSpace(digitos))
                {
                    campo.Text = string.Empty;
                    return;
                }

                // If the digit string is too large for decimal, TryParse fails and the text is
                // left as it is.
                if (decimal.TryParse(
                    digitos,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal valor))
                {
                    campo.Text = (valor / 100m).ToString("N2", cultura);
                    campo.CaretIndex = campo.Text.Length;
                    campo.Select(campo.Text.Length, 0);
                }
            }
            finally
            {
                formatandoMoeda = false;
            }
        }

        private void Listar()
        {
            try
            {
                // A separate connection is created and disposed here, so the listing does not
                // depend on the shared con.con being open.
                using (MySqlConnection mySqlConnection = con.CriarConexaoSecundaria())
                {
                    mySqlConnection.Open();

                    // saldo_vales adds VALE and AJUSTE and subtracts DESCONTO VALE. Only ABERTO or
                    // EFETIVADO rows count, and tipo and status are compared trimmed and in upper
                    // case. For example, an open VALE of 100, an effective DESCONTO VALE of 30 and
                    // a VALE with another status give 70. With no rows the result is 0.
                    string query = @"
SELECT f.*,
       COALESCE(NULLIF(f.cargo, ''), '') AS nome_cargo,
       CASE WHEN IFNULL(f.ativo, 1) = 1 THEN 'ATIVO' ELSE 'INATIVO' END AS status_funcionario,
       COALESCE((
           SELECT SUM(CASE
               WHEN UPPER(TRIM(ff.tipo)) = 'VALE' AND UPPER(TRIM(ff.status)) IN ('ABERTO', 'EFETIVADO') THEN ff.valor
               WHEN UPPER(TRIM(ff.tipo)) = 'DESCONTO VALE' AND UPPER(TRIM(ff.status)) IN ('ABERTO', 'EFETIVADO') THEN -ff.valor
               WHEN UPPER(TRIM(ff.tipo)) = 'AJUSTE' AND UPPER(TRIM(ff.status)) IN ('ABERTO', 'EFETIVADO') THEN ff.valor
               ELSE 0
           END)
           FROM funcionario_financeiro ff
           WHERE ff.id_funcionario = f.id
       ), 0) AS saldo_vales
FROM funcionarios f
WHERE (@busca = '' OR f.nome LIKE @buscaLike OR f.cpf LIKE @buscaLike OR f.telefone LIKE @buscaLike)
ORDER BY f.nome ASC";

                    using (MySqlCommand cmd = new MySqlCommand(query, mySqlConnection))
                    {
                        var textoBusca = txtBusca?.Text?.Trim() ?? string.Empty;
                        // An empty search makes @busca = '' true, which lists every employee.
                        // Otherwise the trimmed text is matched as a substring of name, CPF or
                        // phone.
                        cmd.Parameters.AddWithValue("@busca", textoBusca);
                        cmd.Parameters.AddWithValue("@buscaLike", $"%{textoBusca}%");

                        using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            da.Fill(dt);
                            // The frequency filter is applied to the view before it is bound, so
                            // the grid never shows the unfiltered rows.
                            AplicarFiltroFrequencia(dt.DefaultView);
                            grid.ItemsSource = dt.DefaultView;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao listar funcionarios: " + ex.Message,
                    "Erro");
            }
        }

        private void ListarCargos()
        {
            try
            {
                // This uses the shared connection, which the finally block closes whether the
                // query succeeds or fails.
                con.AbrirConexao();
                string query = "SELECT id, cargo FROM cargos ORDER BY cargo ASC";

                using (MySqlCommand cmd = new MySqlCommand(query, con.con))
                {
                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                    {
                        DataTable dt = new DataTable();
                        da.Fill(dt);
                        cbCargo.ItemsSource = dt.DefaultView;
                        cbCargo.DisplayMemberPath = "cargo";
                        cbCargo.SelectedValuePath = "id";
                    }
                }
            }
            catch
            {
                // If the query fails, the job title combo is left empty and no message is shown.
                cbCargo.ItemsSource = null;
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void txtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The IsLoaded check keeps the query from running while the window is still being
            // built; after loading, each keystroke runs the query again.
            if (!IsLoaded) return;
            Listar();
        }
    }
}
