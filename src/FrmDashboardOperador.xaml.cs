/*
 * Operator dashboard window for the point of sale. On load it fills both date boxes with today,
 * loads the operator list from the usuarios table and runs a first query. Each query asks
 * ResumoFinanceiroService for the shift rows of the chosen operator and period, keeps them in
 * dtAtual, shows them in the grid and sums the payment columns into four labels. Printing,
 * reprinting a closing and the receipt search all read that state or the current selection. The
 * date boxes share one set of handlers for typing, parsing, formatting and a popup calendar.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0
{
    public partial class FrmDashboardOperador : Window
    {
        /// <summary>
        /// Shared connection helper; each database method opens it and closes it in a finally
        /// block.
        /// </summary>
        private Conexao con = new Conexao();
        /// <summary>
        /// Holds the rows of the last successful query so printing can reuse them; it starts as an
        /// empty table so the print check sees zero rows before any query.
        /// </summary>
        private System.Data.DataTable dtAtual = new System.Data.DataTable();

        /// <summary>
        /// Subscribes to Loaded so that the date fields and the operator query run only after the
        /// XAML controls exist.
        /// </summary>
        public FrmDashboardOperador()
        {
            InitializeComponent();
            this.Loaded += Window_Loaded;
        }

        /// <summary>
        /// CarregarOperadores comes last because it triggers the first dashboard query, which reads
        /// both date fields.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DefinirCampoData(txtDataInicio, DateTime.Today);
            DefinirCampoData(txtDataFim, DateTime.Today);
            PrepararCamposData();
            CarregarOperadores();
        }

        private void PrepararCamposData()
        {
            AplicarVisualCampoData(txtDataInicio);
            AplicarVisualCampoData(txtDataFim);
        }

        /// <summary>
        /// Reapplied on focus and on every text change, so these colours win over any brush another
        /// style sets on those events.
        /// </summary>
        private static void AplicarVisualCampoData(TextBox campo)
        {
            campo.Background = AppTemaService.Brush("#F8FAF9");
            campo.Foreground = AppTemaService.Brush("#263238");
            campo.CaretBrush = AppTemaService.Brush("#263238");
            campo.BorderBrush = AppTemaService.Brush("#AFC0C0");
            campo.SelectionBrush = AppTemaService.Brush("#F7D6B7");
            campo.SelectionTextBrush = AppTemaService.Brush("#263238");
        }

        /// <summary>
        /// Writes the date as dd/MM/yyyy and leaves the caret at the end with no selection, so
        /// further typing appends.
        /// </summary>
        private static void DefinirCampoData(TextBox campo, DateTime data)
        {
            campo.Text = data.ToString("dd/MM/yyyy");
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// Returns null when no format matches, which callers treat as "no date". Example:
        /// "5/3/2024" matches d/M/yyyy and "05032024" matches ddMMyyyy, both giving 5 March 2024;
        /// anything else falls back to a general pt-BR parse, so day comes before month.
        /// </summary>
        private static DateTime? ObterDataCampo(TextBox campo)
        {
            string texto = (campo.Text ?? string.Empty).Trim();
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            string[] formatos = ["dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy"];

            if (DateTime.TryParseExact(texto, formatos, cultura, DateTimeStyles.None, out DateTime data))
            {
                return data;
            }

            if (DateTime.TryParse(texto, cultura, DateTimeStyles.None, out data))
            {
                return data;
            }

            return null;
        }

        /// <summary>
        /// Places the caret at the end of the text whenever the field gains keyboard focus.
        /// </summary>
        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            AplicarVisualCampoData(campo);
            // Deferred to ContextIdle so it runs after the higher-priority work queued by the
            // focus change and is not undone by it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Normalises a parsable entry such as "5/3/2024" to "05/03/2024"; unparsable text is left
        /// untouched for TryObterPeriodo to reject.
        /// </summary>
        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox campo && ObterDataCampo(campo) is DateTime data)
            {
                DefinirCampoData(campo, data);
            }
        }

        private void CampoData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox campo)
            {
                AplicarVisualCampoData(campo);
            }
        }

        /// <summary>
        /// Rejects typed characters other than digits and '/', matching the formats ObterDataCampo
        /// accepts.
        /// </summary>
        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');
        }

        /// <summary>
        /// Enter formats the field and moves focus to the next control; Alt+Down opens the
        /// calendar.
        /// </summary>
        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                // Reuses the lost-focus formatting explicitly, since the focus move that follows
                // goes through the normal focus events separately.
                CampoData_LostFocus(campo, new RoutedEventArgs());
                campo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            // With Alt held WPF reports Key.System and puts the real key in SystemKey, so the
            // arrow key is read from there.
            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            if (tecla == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                AbrirCalendario(campo);
                e.Handled = true;
            }
        }

        private void btnDataInicio_Click(object sender, RoutedEventArgs e) => AbrirCalendario(txtDataInicio);
        private void btnDataFim_Click(object sender, RoutedEventArgs e) => AbrirCalendario(txtDataFim);

        /// <summary>
        /// Builds a new calendar popup under the field on every call, preselecting the field's date
        /// or today when the text does not parse.
        /// </summary>
        private void AbrirCalendario(TextBox campo)
        {
            DateTime dataSelecionada = ObterDataCampo(campo) ?? DateTime.Today;
            // SelectedDate is set in the initializer before the handler below is attached, so the
            // preselected date does not immediately close the popup.
            var calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = dataSelecionada,
                DisplayDate = dataSelecionada,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };
            var bordaCalendario = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };

            // StaysOpen false makes the popup close when the user clicks outside it, leaving the
            // field unchanged.
            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = campo,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = bordaCalendario
            };

            // Picking a date writes it to the field, closes the popup and returns focus to the
            // field.
            calendario.SelectedDatesChanged += (_, _) =>
            {
                if (calendario.SelectedDate.HasValue)
                {
                    DefinirCampoData(campo, calendario.SelectedDate.Value);
                    popup.IsOpen = false;
                    campo.Focus();
                }
            };

            popup.IsOpen = true;
            // Focus goes to the calendar so the keyboard can move through days at once.
            calendario.Focus();
        }

        /// <summary>
        /// Binds the combo to id/nome rows and selects the first entry, which starts the first
        /// query.
        /// </summary>
        private void CarregarOperadores()
        {
            try
            {
                con.AbrirConexao();
                var adapter = new MySqlDataAdapter("SELECT id, nome FROM usuarios ORDER BY nome ASC", con.con);
                var dt = new System.Data.DataTable();
                adapter.Fill(dt);

                // Adicionando a opção "TODOS OS OPERADORES" no início da lista
                System.Data.DataRow dr = dt.NewRow();
                // Id 0 marks the all-operators entry; CarregarDashboard passes it to the service
                // unchanged.
                dr["id"] = 0;
                dr["nome"] = "TODOS OS OPERADORES";
                // InsertAt puts the sentinel row first regardless of the ORDER BY on nome.
                dt.Rows.InsertAt(dr, 0);

                cbOperadores.ItemsSource = dt.DefaultView;
                cbOperadores.DisplayMemberPath = "nome";
                cbOperadores.SelectedValuePath = "id";

                if (cbOperadores.Items.Count > 0)
                {
                    // Setting the index here does not itself query; the explicit call below does,
                    // and it runs before the finally block closes the connection.
                    cbOperadores.SelectedIndex = 0;
                    // Carrega os dados automaticamente na primeira vez
                    CarregarDashboard();
                }
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao carregar lista de operadores:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        private void btnConsultar_Click(object sender, RoutedEventArgs e) => CarregarDashboard();

        /// <summary>
        /// Nothing is queried when no operator is selected or the period is invalid, and
        /// TryObterPeriodo has already shown the warning.
        /// </summary>
        private void CarregarDashboard()
        {
            if (cbOperadores.SelectedValue == null || !TryObterPeriodo(out DateTime dataIni, out DateTime dataFim)) return;

            try
            {
                // SelectedValue is the id column of the chosen row, so the all-operators entry
                // gives 0.
                int operadorId = Convert.ToInt32(cbOperadores.SelectedValue);

                // Usa o serviço centralizado para obter o resumo dos turnos do operador/período.
                dtAtual = ResumoFinanceiroService.ObterResumoTurnos(dataIni, dataFim, operadorId);
                // Adds the display column before binding, so the grid sees fechamento_texto on its
                // first render.
                PrepararColunasDaGrade(dtAtual);
                gridTurnos.ItemsSource = dtAtual.DefaultView;

                // Calcula Totais
                if (dtAtual.Rows.Count > 0)
                {
                    // C2 formats with the current culture. Example: total_vendas 150.00 and 49.90
                    // across two shifts shows 199.90 as currency.
                    lblTotalGeral.Text = SomarColuna(dtAtual, "total_vendas").ToString("C2");
                    lblTotalPix.Text = SomarColuna(dtAtual, "total_pix").ToString("C2");
                    lblTotalCartao.Text = SomarColuna(dtAtual, "total_cartao").ToString("C2");
                    lblTotalFiado.Text = SomarColuna(dtAtual, "total_fiado_vendido").ToString("C2");
                }
                else
                {
                    // An empty result resets the labels, since otherwise they would still show the
                    // previous query's totals.
                    LimparResumo();
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao processar dados:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both out values are set to default first so every early return leaves them assigned.
        /// </summary>
        private bool TryObterPeriodo(out DateTime dataIni, out DateTime dataFim)
        {
            dataIni = default;
            dataFim = default;

            DateTime? dataInicial = ObterDataCampo(txtDataInicio);
            DateTime? dataFinal = ObterDataCampo(txtDataFim);
            if (dataInicial == null || dataFinal == null)
            {
                MensagemBox.Show("Informe a data inicial e a data final para consultar o dashboard.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Date drops any time part, so the start and end bounds are whole days; equal dates (a
            // single day) are accepted.
            dataIni = dataInicial.Value.Date;
            dataFim = dataFinal.Value.Date;
            if (dataIni > dataFim)
            {
                MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDataInicio.Focus();
                txtDataInicio.SelectAll();
                return false;
            }

            return true;
        }

        private void LimparResumo()
        {
            // Fixed text in real format, not produced by the culture as the C2 totals are.
            lblTotalGeral.Text = "R$ 0,00";
            lblTotalPix.Text = "R$ 0,00";
            lblTotalCartao.Text = "R$ 0,00";
            lblTotalFiado.Text = "R$ 0,00";
        }

        /// <summary>
        /// Safe to run on a table that already has the column; it only refills the text. Rows with
        /// a null data_fechamento show "Aberto" for an open shift.
        /// </summary>
        private static void PrepararColunasDaGrade(System.Data.DataTable tabela)
        {
            if (!tabela.Columns.Contains("fechamento_texto"))
            {
                tabela.Columns.Add("fechamento_texto", typeof(string));
            }

            foreach (System.Data.DataRow row in tabela.Rows)
            {
                row["fechamento_texto"] = row["data_fechamento"] == System.DBNull.Value
                    ? "Aberto"
                    : Convert.ToDateTime(row["data_fechamento"]).ToString("dd/MM/yyyy HH:mm");
            }
        }

        /// <summary>
        /// A missing column yields 0 instead of an exception, and null cells are skipped. Example:
        /// 10.50, null and 4.50 sum to 15.00.
        /// </summary>
        private static decimal SomarColuna(System.Data.DataTable tabela, string coluna)
        {
            if (!tabela.Columns.Contains(coluna))
            {
                return 0;
            }

            decimal total = 0;
            foreach (System.Data.DataRow row in tabela.Rows)
            {
                if (row[coluna] != System.DBNull.Value) total += Convert.ToDecimal(row[coluna]);
            }
            return total;
        }

        // Função auxiliar para ler os valores decimais da linha sem converter para int
        private static decimal DecimalDaLinha(System.Data.DataRow row, string coluna)
        {
            // Reads a cell as decimal, with null as 0m, so the printed money columns never fail on
            // an open or empty shift.
            return row[coluna] != System.DBNull.Value ? Convert.ToDecimal(row[coluna]) : 0m;
        }

        /// <summary>
        /// Encodes text inserted into the report HTML; null and DBNull become an empty string.
        /// </summary>
        private static string Html(object valor)
        {
            if (valor == null || valor == DBNull.Value) return string.Empty;
            return WebUtility.HtmlEncode(valor.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Needs a loaded query; it prints the rows in dtAtual and the totals currently in the
        /// labels.
        /// </summary>
        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            if (dtAtual == null || dtAtual.Rows.Count == 0) { MensagemBox.Show("Não há dados na tela para imprimir. Faça uma consulta primeiro.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            try
            {
                // The header period is read again from the current text of the date fields, with
                // the same validation as a query.
                if (!TryObterPeriodo(out DateTime dataIni, out DateTime dataFim))
                {
                    return;
                }

                string nomeOperador = cbOperadores.Text;
                string dtIni = dataIni.ToString("dd/MM/yyyy");
                string dtFim = dataFim.ToString("dd/MM/yyyy");

                string linhasTabela = "";

                // Monta as linhas da tabela usando DecimalDaLinha para os valores
                foreach (System.Data.DataRow row in dtAtual.Rows)
                {
                    // Uses a two-digit year here, unlike the dd/MM/yyyy HH:mm shown in the grid.
                    string dataFechamento = row["data_fechamento"] != System.DBNull.Value ? Convert.ToDateTime(row["data_fechamento"]).ToString("dd/MM/yy HH:mm") : "Aberto";

                    // Money cells go through DecimalDaLinha and the C2 format; text cells go
                    // through Html.
                    linhasTabela += $@"
                        <tr>
                            <td class='text-center'><b>{row["id"]}</b></td>
                            <td>{Html(row["operador"])}</td>
                            <td class='text-center'>{Convert.ToDateTime(row["data_abertura"]):dd/MM/yy HH:mm}</td>
                            <td class='text-center'>{Html(dataFechamento)}</td>
                            <td class='text-right'>{DecimalDaLinha(row, "total_dinheiro"):C2}</td>
                            <td class='text-right'>{DecimalDaLinha(row, "total_cartao"):C2}</td>
                            <td class='text-right'>{DecimalDaLinha(row, "total_pix"):C2}</td>
                            <td class='text-right'>{DecimalDaLinha(row, "total_fiado_vendido"):C2}</td>
                            <td class='text-right'>{DecimalDaLinha(row, "total_fiado"):C2}</td>
                            <td class='text-right'><b>{DecimalDaLinha(row, "total_vendas"):C2}</b></td>
                        </tr>";
                }

                // Braces in the CSS are doubled because the string is interpolated; the body
                // onload calls window.print so the print dialog opens once the browser loads the
                // page.
                string htmConteudo = $@"
                <html>
                <head>
                    <meta charset='utf-8'>
                    <style>
                        body {{ font-family: 'Segoe UI', Arial, sans-serif; padding: 20px; color: #334155; }}
                        h2 {{ text-align: center; color: #0F172A; margin-bottom: 5px; text-transform: uppercase; }}
                        p.sub {{ text-align: center; color: #64748B; margin-top: 0; font-size: 14px; }}
                        .resumo-box {{ display: flex; justify-content: space-between; margin: 30px 0; padding: 15px; background: #F8FAFC; border: 1px solid #E2E8F0; border-radius: 8px; }}
                        .box {{ text-align: center; width: 25%; }}
                        .box span {{ display: block; font-size: 12px; font-weight: bold; color: #64748B; text-transform: uppercase; }}
                        .box strong {{ font-size: 20px; }}
                        .preto {{ color: #0F172A; }}
                        .verde {{ color: #10B981; }}
                        .azul {{ color: #3B82F6; }}
                        .roxo {{ color: #8B5CF6; }}
                        
                        table {{ width: 100%; border-collapse: collapse; font-size: 13px; margin-top: 20px; }}
                        th {{ background-color: #F1F5F9; color: #475569; padding: 10px; border-bottom: 2px solid #CBD5E1; }}
                        td {{ padding: 10px; border-bottom: 1px solid #E2E8F0; }}
                        tr:nth-child(even) {{ background-color: #F8FAFC; }}
                        
                        .text-right {{ text-align: right; }}
                        .text-center {{ text-align: center; }}
                        .text-muted {{ color: #94A3B8; font-size: 11px; text-align: right; margin-top: 30px; }}
                    </style>
                </head>
                <body onload='window.print()'> 
                    <h2>RELATÓRIO DE PERFORMANCE: {Html(nomeOperador)}</h2>
                    <p class='sub'>Período Avaliado: {Html(dtIni)} até {Html(dtFim)}</p>

                    <div class='resumo-box'>
                        <div class='box'><span>Total Recebido</span><br><strong class='preto'>{lblTotalGeral.Text}</strong></div>
                        <div class='box'><span>Total em Pix</span><br><strong class='verde'>{lblTotalPix.Text}</strong></div>
                        <div class='box'><span>Total em Cartão</span><br><strong class='azul'>{lblTotalCartao.Text}</strong></div>
                        <div class='box'><span>Fiado Vendido</span><br><strong class='roxo'>{lblTotalFiado.Text}</strong></div>
                    </div>

                    <table>
                        <thead>
                            <tr>
                                <th class='text-center'>CAIXA Nº</th>
                                <th>OPERADOR</th>
                                <th class='text-center'>ABERTURA</th>
                                <th class='text-center'>FECHAMENTO</th>
                                <th class='text-right'>DINHEIRO</th>
                                <th class='text-right'>CARTÃO</th>
                                <th class='text-right'>PIX</th>
                                <th class='text-right'>FIADO VEND.</th>
                                <th class='text-right'>FIADO REC.</th>
                                <th class='text-right'>TOTAL RECEBIDO</th>
                            </tr>
                        </thead>
                        <tbody>
                            {linhasTabela}
                        </tbody>
                    </table>

                    <div class='text-muted'>Relatório gerado pelo Sistema SelviNia em {DateTime.Now:dd/MM/yyyy HH:mm:ss}</div>
                </body>
                </html>";

                // The temp file name is fixed, so each report overwrites the previous one.
                string tempFile = Path.Combine(Path.GetTempPath(), "RelatorioOperador_SelviNia.html");
                File.WriteAllText(tempFile, htmConteudo);
                // UseShellExecute hands the .html file to the system's default handler, normally
                // the browser.
                Process.Start(new ProcessStartInfo { FileName = tempFile, UseShellExecute = true });
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao gerar impressão:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ==========================================================
        // MÉTODOS DE BUSCA DE RECIBO POR NÚMERO
        // ==========================================================

        private void btnBuscarRecibo_Click(object sender, RoutedEventArgs e)
        {
            // Only a whole integer is accepted as a sale number; text like "12a" is rejected
            // before any database access.
            string textoBusca = txtBuscaRecibo.Text.Trim();

            if (string.IsNullOrEmpty(textoBusca) || !int.TryParse(textoBusca, out int vendaId))
            {
                MensagemBox.Show("Por favor, digite um NÚMERO válido para buscar o recibo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtBuscaRecibo.Focus();
                return;
            }

            try
            {
                con.AbrirConexao();
                // Checks that the sale exists with a parameterised count before opening the
                // receipt window.
                string sqlCheck = "SELECT COUNT(*) FROM vendas WHERE id = @id";
                MySqlCommand cmdCheck = new MySqlCommand(sqlCheck, con.con);
                cmdCheck.Parameters.AddWithValue("@id", vendaId);

                int existe = Convert.ToInt32(cmdCheck.ExecuteScalar());

                if (existe > 0)
                {
                    // The receipt window is modal and owned by this window; afterwards the box is
                    // cleared for the next search.
                    FrmCupomDigital frmCupom = new FrmCupomDigital(vendaId);
                    frmCupom.Owner = this;
                    frmCupom.ShowDialog();
                    txtBuscaRecibo.Clear();
                    txtBuscaRecibo.Focus();
                }
                else
                {
                    // On a miss the text is selected so the user can retype over it.
                    MensagemBox.Show($"O recibo Nº {vendaId} não foi encontrado no banco de dados.\n\nVerifique se o número foi digitado corretamente.", "Não Encontrado", MessageBoxButton.OK, MessageBoxImage.Information);
                    txtBuscaRecibo.SelectAll();
                    txtBuscaRecibo.Focus();
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao buscar o recibo: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Enter in the search box runs the same search as the button.
        /// </summary>
        private void txtBuscaRecibo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                btnBuscarRecibo_Click(sender, e);
            }
        }

        // ==========================================================
        // MÉTODOS DE REIMPRESSÃO DE FECHAMENTO
        // ==========================================================

        private void btnReimprimirFechamento_Click(object sender, RoutedEventArgs e)
        {
            // Reprinting works on the grid's selected shift; with nothing selected it warns and
            // stops.
            if (gridTurnos.SelectedItem == null)
            {
                MensagemBox.Show("Por favor, selecione um turno na lista abaixo para visualizar o fechamento.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Grid items are DataRowView objects because the grid is bound to
                // dtAtual.DefaultView; id is the shift id.
                DataRowView linha = (DataRowView)gridTurnos.SelectedItem;
                int turnoId = Convert.ToInt32(linha["id"]);

                // The closing window gets only the shift id and is shown modally over this one.
                FrmFechamentoImpressao tela = new FrmFechamentoImpressao(turnoId);
                tela.Owner = this;
                tela.ShowDialog();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao tentar abrir o fechamento:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Double-clicking a row runs the reprint path on the row selected by the click.
        /// </summary>
        private void gridTurnos_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Chama a mesma função do botão quando o usuário dá 2 cliques rápidos na linha
            btnReimprimirFechamento_Click(sender, e);
        }
    }
}
