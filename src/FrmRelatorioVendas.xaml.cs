/*
 * Shows a sales report for a date range and prints it. Two date boxes in day/month/year form can
 * be typed into, tidied when they lose focus or picked from a popup calendar. GerarRelatorio turns
 * them into an inclusive range, queries sales with per-sale cost totals and the open receivables,
 * binds the rows to gridRelatorio and fills the summary labels. Printing reads the grid's DataView
 * and those label texts, so it reflects the last successful generation. The window also owns the
 * keyboard shortcuts and reapplies theme colors on load, after each generation and after a failed
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmRelatorioVendas : Window
    {
        /// <summary>
        /// One connection wrapper is shared by every report run. GerarRelatorio opens it before
        /// querying and its finally block calls FecharConexao.
        /// </summary>
        private readonly Conexao con = new Conexao();

        /// <summary>
        /// The date boxes are filled before the window loads, with a default range from 30 days ago
        /// up to now, in the dd/MM/yyyy form.
        /// </summary>
        public FrmRelatorioVendas()
        {
            InitializeComponent();
            DefinirCampoData(txtDataInicial, DateTime.Now.AddDays(-30));
            DefinirCampoData(txtDataFinal, DateTime.Now);
        }

        /// <summary>
        /// The order matters. PrepararCamposData sets the light date-box colors, and
        /// AplicarVisualRelatorio then overwrites them when the neon theme is active. Reversing the
        /// two calls would leave white date boxes in the neon theme.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PrepararCamposData();
            AplicarVisualRelatorio();
        }

        private void PrepararCamposData()
        {
            AplicarVisualCampoData(txtDataInicial);
            AplicarVisualCampoData(txtDataFinal);
        }

        /// <summary>
        /// Resets a date box to the light palette. Focus and text changes also call this, so a box
        /// turns light when focused or edited even after the neon theme darkened it.
        /// </summary>
        private static void AplicarVisualCampoData(TextBox campo)
        {
            campo.Background = Brushes.White;
            campo.Foreground = Brush("#111827");
            campo.CaretBrush = Brush("#111827");
            campo.BorderBrush = Brush("#CBD5E1");
            campo.SelectionBrush = Brush("#BFDBFE");
            campo.SelectionTextBrush = Brush("#111827");
        }

        /// <summary>
        /// Writes the date as day/month/year in pt-BR and puts the caret at the end with an empty
        /// selection, so further typing appends.
        /// </summary>
        private static void DefinirCampoData(TextBox campo, DateTime data)
        {
            campo.Text = data.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// Parsing is tried in two stages and returns null for empty or unparsable text. The exact
        /// formats come first: padded with slashes, unpadded with slashes, or eight digits with no
        /// separators. Then a lenient pt-BR parse runs, which reads day before month. Exact matches
        /// come back at midnight. Any time the lenient parse picks up is dropped later by .Date in
        /// GerarRelatorio.
        /// </summary>
        private static DateTime? ObterDataCampo(TextBox campo)
        {
            // A null Text is treated as empty, so it falls through both parses and returns null.
            string valor = (campo.Text ?? string.Empty).Trim();
            var cultura = CultureInfo.GetCultureInfo("pt-BR");

            string[] formatos = { "dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy" };
            if (DateTime.TryParseExact(valor, formatos, cultura, DateTimeStyles.None, out var desejada))
            {
                return desejada;
            }

            if (DateTime.TryParse(valor, cultura, DateTimeStyles.None, out var flexivel))
            {
                return flexivel;
            }

            return null;
        }

        /// <summary>
        /// The colors are reset at once, but moving the caret to the end is queued at ContextIdle.
        /// That priority is below input, so the move runs after input already queued for this focus
        /// change, which could otherwise place the caret or a selection elsewhere.
        /// </summary>
        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            AplicarVisualCampoData(campo);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Rewrites the box in canonical form only when it parses. Unparsable text is left as
        /// typed, and GerarRelatorio later refuses to run with it.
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
        /// Setting Handled cancels the insertion. Any typed text containing a character other than
        /// a digit or '/' is dropped whole.
        /// </summary>
        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');
        }

        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            // Enter normalizes the box through the same handler used for losing focus, then moves
            // focus to the next control. This makes Enter act like Tab with validation.
            if (e.Key == Key.Enter)
            {
                CampoData_LostFocus(campo, new RoutedEventArgs());
                campo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Without this line, Alt+Down would never match.
            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            if (tecla == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                AbrirCalendario(campo);
                e.Handled = true;
            }
        }

        private void btnDataInicial_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataInicial);
        }

        private void btnDataFinal_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataFinal);
        }

        /// <summary>
        /// A new Calendar inside a bordered Popup is built on every call. It is anchored below the
        /// box and seeded with the box's date, or today if the box doesn't parse. StaysOpen=false
        /// closes it on a click outside.
        /// </summary>
        private void AbrirCalendario(TextBox campo)
        {
            DateTime data = ObterDataCampo(campo) ?? DateTime.Today;
            System.Windows.Controls.Calendar calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = data,
                DisplayDate = data,
                Background = Brushes.White,
                BorderBrush = Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            Border containerCalendario = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };

            Popup popup = new Popup
            {
                PlacementTarget = campo,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = containerCalendario
            };

            // The handler is attached after the initializer set SelectedDate, so the seeded date
            // does not fire it and close the popup at once. Only a date the user picks is written
            // back. The popup then closes and focus returns to the box.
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
            // Focus goes to the calendar so that arrow keys and Enter move through dates straight
            // away.
            calendario.Focus();
        }

        /// <summary>
        /// This is a tunneling handler on the window, so these shortcuts fire before the focused
        /// control sees the key. Modifiers are masked to Ctrl/Alt/Shift, so keys such as Windows do
        /// not block a match. Each handled branch sets Handled and returns, so one key press
        /// triggers at most one action.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            var modifiers = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);

            if (modifiers == ModifierKeys.None && key == Key.F5)
            {
                GerarRelatorio();
                e.Handled = true;
                return;
            }

            // Enter is taken only while focus is inside the grid. Elsewhere it reaches the date
            // boxes' KeyDown handler, which moves focus forward.
            if (modifiers == ModifierKeys.None &&
                key == Key.Enter &&
                gridRelatorio.IsKeyboardFocusWithin)
            {
                // With no row selected, Enter first selects row 0. This lets Enter open a sale as
                // soon as the grid has rows.
                SelecionarPrimeiraVendaSeNecessario();
                AbrirVendaSelecionada();
                e.Handled = true;
                return;
            }

            if (modifiers == ModifierKeys.Control && key == Key.P)
            {
                BtnImprimir_Click(btnImprimir, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (modifiers == ModifierKeys.None && key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            GerarRelatorio();
        }

        private void BtnProdutosVendidos_Click(object sender, RoutedEventArgs e)
        {
            FrmProdutosVendidos tela = new FrmProdutosVendidos
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            tela.ShowDialog();
        }

        private void gridRelatorio_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AbrirVendaSelecionada();
        }

        /// <summary>
        /// Does nothing when a row is already selected or the grid is empty. Otherwise it selects
        /// the first row and scrolls it into view.
        /// </summary>
        private void SelecionarPrimeiraVendaSeNecessario()
        {
            if (gridRelatorio.SelectedItem == null && gridRelatorio.Items.Count > 0)
            {
                gridRelatorio.SelectedIndex = 0;
                gridRelatorio.ScrollIntoView(gridRelatorio.SelectedItem);
            }
        }

        /// <summary>
        /// Opens the selected sale in a modal FrmUltimasVendas window and returns true. It returns
        /// false without opening anything when the selection is not a DataRowView or its id is
        /// DBNull. The sale date is passed as null when that column is DBNull.
        /// </summary>
        private bool AbrirVendaSelecionada()
        {
            if (gridRelatorio.SelectedItem is not DataRowView linha ||
                linha["id"] == DBNull.Value)
            {
                return false;
            }

            int vendaId = Convert.ToInt32(linha["id"]);
            DateTime? dataVendaSelecionada = linha["data_venda"] != DBNull.Value ? Convert.ToDateTime(linha["data_venda"]) : null;

            FrmUltimasVendas tela = new FrmUltimasVendas(vendaId, dataVendaSelecionada)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            tela.ShowDialog();
            return true;
        }

        private void BtnImprimir_Click(object sender, RoutedEventArgs e)
        {
            // The report must have been generated with at least one row, because the printout is
            // built from the grid's DataView rather than a new query.
            if (gridRelatorio.ItemsSource is not DataView dados || dados.Count == 0)
            {
                MensagemBox.Show(
                    "Gere o relatorio antes de imprimir.",
                    "Relatorio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            PrintDialog caixaImpressao = new PrintDialog();
            if (caixaImpressao.ShowDialog() != true)
            {
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                FlowDocument documento = CriarDocumentoImpressao(dados);
                // The document is sized to the printable area. Setting ColumnWidth to the full
                // width keeps the FlowDocument in a single column instead of letting it split the
                // page into several.
                documento.PageWidth = caixaImpressao.PrintableAreaWidth;
                documento.PageHeight = caixaImpressao.PrintableAreaHeight;
                documento.ColumnWidth = caixaImpressao.PrintableAreaWidth;

                IDocumentPaginatorSource origem = documento;
                caixaImpressao.PrintDocument(
                    origem.DocumentPaginator,
                    "Relatorio de Vendas");
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao imprimir o relatorio: " + ex.Message,
                    "Impressao",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The wait cursor set before building the document is cleared on success, on a
                // print error and on a caught exception alike.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Validates the two dates, runs the sales query and the receivables query over the same
        /// inclusive range, binds the rows, then fills every summary label from one pass over the
        /// rows.
        /// </summary>
        private void GerarRelatorio()
        {
            try
            {
                DateTime? dataInicialInformada = ObterDataCampo(txtDataInicial);
                DateTime? dataFinalInformada = ObterDataCampo(txtDataFinal);
                if (dataInicialInformada is not DateTime dataInicialCampo ||
                    dataFinalInformada is not DateTime dataFinalCampo)
                {
                    MensagemBox.Show(
                        "Informe a data inicial e a data final para gerar o relatório.",
                        "Relatório",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Times are dropped from both dates, so the range always starts at midnight of the
                // first day.
                DateTime inicio = dataInicialCampo.Date;
                DateTime fimSelecionado = dataFinalCampo.Date;
                if (inicio > fimSelecionado)
                {
                    MensagemBox.Show(
                        "A data inicial não pode ser maior que a data final.",
                        "Relatório",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The end becomes the last second of the final day. If both boxes hold the same
                // day, the range runs from 00:00:00 to 23:59:59 of that day, so BETWEEN includes
                // all of it.
                DateTime fim = fimSelecionado.AddDays(1).AddSeconds(-1);
                con.AbrirConexao();
                // Called with the column the query below reads, on the connection just opened,
                // before that query runs.
                DatabaseMigrationService.GarantirColuna(
                    con.con,
                    "itens_venda",
                    "custo_unitario_venda",
                    "DECIMAL(18,6) NULL");

                // Per sale: total_venda = stored total - discount + surcharge, and valor_total =
                // total_venda - card fee. For example, 100 - 10 + 5 = 95, and 95 - 3 = 92. The ic
                // subquery prices each item at the cost recorded with the sale, falling back to
                // the product's current cost. It counts items with neither cost (itens_sem_custo)
                // and items with no recorded cost (itens_estimados). When any item lacks a cost,
                // or the sale has no items, COALESCE gives 1 and both cost and profit become NULL.
                // With a cost of 60, profit is 92 - 60 = 32. A sale whose status is NULL fails the
                // <> test and is left out.
                string sql = @"
                    SELECT 
                        v.id, 
                        v.data_venda, 
                        v.valor_total as valor_bruto,
                        v.desconto,
                        v.acrescimo,
                        COALESCE(v.taxa_cartao, 0) as taxa_cartao,
                        (v.valor_total - v.desconto + v.acrescimo) as total_venda,
                        (v.valor_total - v.desconto + v.acrescimo - COALESCE(v.taxa_cartao, 0)) as valor_total,
                        COALESCE(c.nome, 'CONSUMIDOR FINAL') as nome_cliente,
                        CASE WHEN COALESCE(ic.itens_sem_custo, 1) > 0 THEN NULL ELSE ic.custo_total END as custo_total,
                        CASE WHEN COALESCE(ic.itens_sem_custo, 1) > 0 THEN NULL
                             ELSE (v.valor_total - v.desconto + v.acrescimo - COALESCE(v.taxa_cartao, 0)) - ic.custo_total
                        END as lucro_venda,
                        COALESCE(ic.itens_sem_custo, 1) as itens_sem_custo,
                        COALESCE(ic.itens_estimados, 0) as itens_estimados
                    FROM vendas v
                    LEFT JOIN cliente c ON v.id_cliente = c.id
                    LEFT JOIN (
                        SELECT id_venda,
                               SUM(i.quantidade * COALESCE(i.custo_unitario_venda, p.preco_custo)) as custo_total,
                               SUM(CASE WHEN COALESCE(i.custo_unitario_venda, p.preco_custo) IS NULL THEN 1 ELSE 0 END) as itens_sem_custo,
                               SUM(CASE WHEN i.custo_unitario_venda IS NULL THEN 1 ELSE 0 END) as itens_estimados
                        FROM itens_venda i
                        LEFT JOIN produtos p ON p.id = i.id_produto
                        GROUP BY i.id_venda
                    ) ic ON ic.id_venda = v.id
                    WHERE v.data_venda BETWEEN @ini AND @fim AND v.status <> 'Cancelada'
                    ORDER BY v.data_venda DESC";

                using var cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@ini", inicio);
                cmd.Parameters.AddWithValue("@fim", fim);

                // The adapter fills a fresh DataTable. Its DefaultView becomes the grid source,
                // and BtnImprimir_Click later reads it as the print data.
                var da = new MySqlDataAdapter(cmd);
                var tabela = new DataTable();
                da.Fill(tabela);

                decimal valorFinanceiroPendente;
                // Sums what is still open on each receivable of the sales in the same range,
                // floored at zero per entry. A 100 entry with 30 paid adds 70, and one with 120
                // paid adds 0. Status matching here is case-insensitive, with NULL treated as
                // empty. SUM over no rows is turned into 0.
                string sqlFinanceiro = @"
                    SELECT COALESCE(SUM(GREATEST(0, cr.valor - COALESCE(cr.valor_pago, 0))), 0)
                    FROM contas_receber cr
                    INNER JOIN vendas vf ON vf.id = cr.id_venda
                    WHERE vf.data_venda BETWEEN @ini AND @fim
                      AND UPPER(COALESCE(vf.status, '')) <> 'CANCELADA'
                      AND UPPER(COALESCE(cr.status, '')) NOT IN ('CANCELADO', 'CANCELADA')";
                using (var cmdFinanceiro = new MySqlCommand(sqlFinanceiro, con.con))
                {
                    cmdFinanceiro.Parameters.AddWithValue("@ini", inicio);
                    cmdFinanceiro.Parameters.AddWithValue("@fim", fim);
                    valorFinanceiroPendente = Convert.ToDecimal(cmdFinanceiro.ExecuteScalar() ?? 0m);
                }

                // Binding comes before the totals so the grid shows the new rows even if a later
                // conversion throws. Visuals are then reapplied to the newly bound grid.
                gridRelatorio.ItemsSource = tabela.DefaultView;
                AplicarVisualRelatorio();

                decimal totalDesc = 0;
                decimal totalAcre = 0;
                decimal totalFaturamentoBruto = 0;
                decimal totalFinanceiroBruto = 0;
                decimal totalTaxaCartao = 0;
                decimal totalLiquido = 0;
                decimal totalCusto = 0;
                decimal totalLucro = 0;
                bool existeItemSemCusto = false;
                bool existeCustoEstimado = false;

                // NULL cost and profit add zero to the sums. A single sale with itens_sem_custo
                // above zero, including a sale with no items, makes cost and profit show as
                // unavailable for the whole period. A single sale with estimated items switches on
                // the estimate warning.
                foreach (DataRow linha in tabela.Rows)
                {
                    totalFaturamentoBruto += Convert.ToDecimal(linha["valor_bruto"]);
                    totalDesc += Convert.ToDecimal(linha["desconto"]);
                    totalAcre += Convert.ToDecimal(linha["acrescimo"]);
                    totalFinanceiroBruto += Convert.ToDecimal(linha["total_venda"]);
                    totalTaxaCartao += Convert.ToDecimal(linha["taxa_cartao"]);
                    totalLiquido += Convert.ToDecimal(linha["valor_total"]);
                    totalCusto += linha["custo_total"] != DBNull.Value ? Convert.ToDecimal(linha["custo_total"]) : 0m;
                    totalLucro += linha["lucro_venda"] != DBNull.Value ? Convert.ToDecimal(linha["lucro_venda"]) : 0m;
                    existeItemSemCusto = existeItemSemCusto || Convert.ToInt32(linha["itens_sem_custo"]) > 0;
                    existeCustoEstimado = existeCustoEstimado || Convert.ToInt32(linha["itens_estimados"]) > 0;
                }

                lblFaturamento.Text = totalFaturamentoBruto.ToString("C2");
                lblDescontos.Text = totalDesc.ToString("C2");
                lblAcrescimos.Text = totalAcre.ToString("C2");
                lblTotalVendas.Text = totalFinanceiroBruto.ToString("C2");
                lblTaxasCartao.Text = totalTaxaCartao.ToString("C2");
                lblLiquidoReceber.Text = totalLiquido.ToString("C2");
                lblCustoTotal.Text = existeItemSemCusto ? "Indisponível" : totalCusto.ToString("C2");
                lblLucro.Text = existeItemSemCusto ? "Indisponível" : totalLucro.ToString("C2");

                // Received = net minus pending, floored at zero. A net of 1000 with 250 pending
                // shows 750. Pending above the net shows 0.
                decimal valorRecebido = Math.Max(0m, totalLiquido - valorFinanceiroPendente);
                lblFiadoPendente.Text = valorFinanceiroPendente.ToString("C2");
                lblValorJaRecebido.Text = valorRecebido.ToString("C2");
                lblQuantidadeVendas.Text = tabela.Rows.Count.ToString("N0");
                // The margin is profit divided by net. For example, 320 over 1000 gives 32.0%. A
                // dash replaces it when costs are incomplete, or when net is zero or negative,
                // which also avoids dividing by zero.
                lblMargemBruta.Text = existeItemSemCusto || totalLiquido <= 0 ? "—" : (totalLucro / totalLiquido).ToString("P1");
                // The missing-cost warning takes priority over the estimated-cost warning. With
                // neither, the label is cleared.
                lblAvisoCusto.Text = existeItemSemCusto
                    ? "Alguns itens não têm custo disponível"
                    : existeCustoEstimado ? "Vendas antigas estimadas pelo custo atual" : string.Empty;

                // Logged only after every label has been filled, with the user from Sessao, the
                // day/month range and the gross total.
                LogService.Registrar(
                    Sessao.NomeUsuario,
                    "RELATORIO",
                    $"Gerou relatorio de vendas de {inicio:dd/MM} ate {fimSelecionado:dd/MM}. Faturamento: {totalFaturamentoBruto:C2}");
            }
            catch (Exception ex)
            {
                // If the error occurs before binding, the grid and labels keep the previous run's
                // values. Visuals are still reapplied.
                AplicarVisualRelatorio();
                MensagemBox.Show("Erro ao gerar: " + ex.Message);
            }
            finally
            {
                // Runs on every exit from the try, including the two validation returns that
                // happen before AbrirConexao is called.
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Picks colors for the three action buttons by theme, always in the enabled palette here,
        /// then adds the extra overrides that apply only in the neon theme.
        /// </summary>
        private void AplicarVisualRelatorio()
        {
            bool neon = AppTemaService.TemaNeonAtivo();

            AplicarVisualBotao(btnGerar, neon ? "#A96F51" : "#3B82F6", neon ? "#C68C6C" : "#2563EB", "#FFFFFF", true);
            AplicarVisualBotao(btnImprimir, neon ? "#0F766E" : "#374151", neon ? "#4BADA3" : "#1F2937", "#FFFFFF", true);
            AplicarVisualBotao(btnProdutosVendidos, neon ? "#A9632D" : "#F18420", neon ? "#D18B57" : "#D96B0E", "#FFFFFF", true);
            AplicarTemaPremiumRelatorio();
        }

        /// <summary>
        /// In the light theme this returns at once, so the colors from the window's markup and the
        /// method above stay in place.
        /// </summary>
        private void AplicarTemaPremiumRelatorio()
        {
            if (!AppTemaService.TemaNeonAtivo())
            {
                return;
            }

            Background = Brush("#151B1E");
            PainelRelatorio.Background = Brush("#151B1E");

            foreach (Border card in new[] { CardFiltros, CardFaturamento, CardDescontos, CardAcrescimos, CardTaxasCartao, CardCusto, CardLucro, CardTabela })
            {
                card.Background = Brush(card == CardFiltros ? "#27343A" : "#26343A");
                card.BorderBrush = Brush("#4B5B63");
            }

            // Only TextBlocks whose text starts with "Data " are recolored, so renaming those
            // captions would leave them in their old color.
            foreach (TextBlock rotulo in EnumerarDescendentes<TextBlock>(CardFiltros))
            {
                if (rotulo.Text.StartsWith("Data ", StringComparison.Ordinal))
                {
                    rotulo.Foreground = Brush("#E2E8F0");
                }
            }

            foreach (TextBox campo in new[] { txtDataInicial, txtDataFinal })
            {
                campo.Background = Brush("#202B30");
                campo.Foreground = Brush("#F8FAFC");
                campo.CaretBrush = Brush("#F8FAFC");
                campo.BorderBrush = Brush("#52666D");
                campo.SelectionBrush = Brush("#0F766E");
                campo.SelectionTextBrush = Brush("#FFFFFF");
            }

            foreach (Button botao in new[] { btnDataInicial, btnDataFinal })
            {
                botao.Background = Brush("#33444B");
                botao.BorderBrush = Brush("#52666D");
                botao.Foreground = Brush("#E2E8F0");
                AtualizarTextosBotao(botao, botao.Foreground);
            }

            // Value labels are colored by meaning: profit green, discounts and card fees red,
            // other values white. Every other TextBlock in these cards gets the muted caption
            // color.
            foreach (Border card in new[] { CardFaturamento, CardDescontos, CardAcrescimos, CardTaxasCartao, CardCusto, CardLucro })
            {
                foreach (TextBlock bloco in EnumerarDescendentes<TextBlock>(card))
                {
                    if (bloco == lblFaturamento || bloco == lblDescontos || bloco == lblAcrescimos ||
                        bloco == lblTaxasCartao || bloco == lblCustoTotal || bloco == lblLucro)
                    {
                        bloco.Foreground = Brush(card == CardLucro
                            ? "#55C58C"
                            : card == CardDescontos || card == CardTaxasCartao ? "#F87171" : "#F8FAFC");
                    }
                    else
                    {
                        bloco.Foreground = Brush("#B9CBD0");
                    }
                }
            }

            gridRelatorio.Background = Brush("#26343A");
            gridRelatorio.Foreground = Brush("#F8FAFC");
            gridRelatorio.RowBackground = Brush("#26343A");
            gridRelatorio.AlternatingRowBackground = Brush("#223036");
            gridRelatorio.RowHeight = 27;
            gridRelatorio.HorizontalGridLinesBrush = Brush("#3B494F");
            gridRelatorio.VerticalGridLinesBrush = Brush("#3B494F");

            // Each new style is based on the style currently set. Repeated calls, one per report
            // generation, stack a new layer over the previous one.
            Style estiloCabecalho = new Style(typeof(DataGridColumnHeader), gridRelatorio.ColumnHeaderStyle);
            estiloCabecalho.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#34454B")));
            estiloCabecalho.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F8FAFC")));
            estiloCabecalho.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#52666D")));
            gridRelatorio.ColumnHeaderStyle = estiloCabecalho;

            Style estiloCelula = new Style(typeof(DataGridCell), gridRelatorio.CellStyle);
            estiloCelula.Setters.Add(new Setter(Control.ForegroundProperty, Brush("#F8FAFC")));
            estiloCelula.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#3B494F")));
            estiloCelula.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7, 0, 7, 0)));
            estiloCelula.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            gridRelatorio.CellStyle = estiloCelula;

            // Unlike the header and cell styles, the row style is not based on the existing one,
            // so it replaces any row style set earlier. Selected rows turn teal.
            Style estiloLinha = new Style(typeof(DataGridRow));
            Trigger selecionada = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            selecionada.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#0F766E")));
            estiloLinha.Triggers.Add(selecionada);
            gridRelatorio.RowStyle = estiloLinha;

            foreach (DataGridTextColumn coluna in gridRelatorio.Columns.OfType<DataGridTextColumn>())
            {
                Style estiloTexto = new Style(typeof(TextBlock), coluna.ElementStyle);
                // The profit column is found by its header text exactly matching "LUCRO". Any
                // other header text keeps the column white.
                estiloTexto.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brush(coluna.Header?.ToString() == "LUCRO" ? "#55C58C" : "#F8FAFC")));
                estiloTexto.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
                coluna.ElementStyle = estiloTexto;
            }
        }

        /// <summary>
        /// A null button is ignored. The flag chooses between the given colors and a grey disabled
        /// palette. TextBlocks in the button's visual tree get the text color directly. A new
        /// shadow effect replaces the old one on every call.
        /// </summary>
        private static void AplicarVisualBotao(Button? botao, string fundo, string borda, string texto, bool habilitado)
        {
            if (botao == null)
            {
                return;
            }

            botao.Background = Brush(habilitado ? fundo : "#E5E7EB");
            botao.BorderBrush = Brush(habilitado ? borda : "#CBD5E1");
            botao.Foreground = Brush(habilitado ? texto : "#475569");
            AtualizarTextosBotao(botao, botao.Foreground);
            botao.Opacity = 1;
            botao.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = habilitado ? 0.16 : 0.06,
                BlurRadius = habilitado ? 8 : 4,
                ShadowDepth = habilitado ? 2 : 1
            };
        }

        private static void AtualizarTextosBotao(DependencyObject raiz, Brush cor)
        {
            foreach (var bloco in EnumerarDescendentes<TextBlock>(raiz))
            {
                bloco.Foreground = cor;
            }
        }

        /// <summary>
        /// Yields matching elements lazily in depth-first pre-order, excluding the root itself.
        /// Matches nested inside a match are also returned. Only elements already in the visual
        /// tree are visited.
        /// </summary>
        private static IEnumerable<T> EnumerarDescendentes<T>(DependencyObject raiz) where T : DependencyObject
        {
            int total = System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz);
            for (int i = 0; i < total; i++)
            {
                DependencyObject filho = System.Windows.Media.VisualTreeHelper.GetChild(raiz, i);
                if (filho is T tipado)
                {
                    yield return tipado;
                }

                foreach (T neto in EnumerarDescendentes<T>(filho))
                {
                    yield return neto;
                }
            }
        }

        /// <summary>
        /// Parses a hex color string into a new SolidColorBrush on every call. The cast requires a
        /// string that converts to a solid color.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        }

        /// <summary>
        /// Assembles the printout from a title, a subtitle with period and print time, the summary
        /// table, a line of extra figures and one row per sale. The period comes from the date
        /// boxes at print time, falling back to today when a box doesn't parse. The rows and totals
        /// come from the last generation.
        /// </summary>
        private FlowDocument CriarDocumentoImpressao(DataView dados)
        {
            FlowDocument documento = new FlowDocument
            {
                PagePadding = new Thickness(35),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10
            };

            DateTime inicio = ObterDataCampo(txtDataInicial) ?? DateTime.Today;
            DateTime fim = ObterDataCampo(txtDataFinal) ?? DateTime.Today;
            string periodo = $"{inicio:dd/MM/yyyy} ate {fim:dd/MM/yyyy}";

            Paragraph titulo = new Paragraph(new Run("RELATORIO DE VENDAS E LUCRO BRUTO"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            documento.Blocks.Add(titulo);

            Paragraph subtitulo = new Paragraph(new Run(
                $"Periodo: {periodo}    Emitido em: {DateTime.Now:dd/MM/yyyy HH:mm}"))
            {
                FontSize = 10,
                Foreground = Brushes.DimGray,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };
            documento.Blocks.Add(subtitulo);

            documento.Blocks.Add(CriarTabelaResumo());
            // Copies the already formatted label texts, so the printed figures and the warning
            // match the screen exactly.
            documento.Blocks.Add(new Paragraph(new Run(
                $"Vendas: {lblQuantidadeVendas.Text}    Margem bruta: {lblMargemBruta.Text}    Fiado ainda a receber: {lblFiadoPendente.Text}    Valor líquido já recebido (estimado): {lblValorJaRecebido.Text}    {lblAvisoCusto.Text}"))
            {
                FontSize = 10,
                Margin = new Thickness(0, 0, 0, 8)
            });
            documento.Blocks.Add(CriarTabelaVendas(dados));

            return documento;
        }

        /// <summary>
        /// Eight equal-width columns with a grey title row above a value row. The two rows must
        /// keep the same order, and each value is the label's display text.
        /// </summary>
        private Table CriarTabelaResumo()
        {
            Table tabela = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };

            for (int i = 0; i < 8; i++)
            {
                tabela.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            }

            TableRowGroup grupo = new TableRowGroup();

            TableRow titulos = new TableRow { Background = Brushes.LightGray, FontWeight = FontWeights.Bold };
            titulos.Cells.Add(Celula("BRUTO PRODUTOS", true));
            titulos.Cells.Add(Celula("ACRESCIMOS", true));
            titulos.Cells.Add(Celula("DESCONTOS", true));
            titulos.Cells.Add(Celula("TOTAL VENDIDO", true));
            titulos.Cells.Add(Celula("TAXAS CARTAO", true));
            titulos.Cells.Add(Celula("LIQ. RECEBER", true));
            titulos.Cells.Add(Celula("CUSTO", true));
            titulos.Cells.Add(Celula("LUCRO", true));
            grupo.Rows.Add(titulos);

            TableRow valores = new TableRow();
            valores.Cells.Add(Celula(lblFaturamento.Text, true));
            valores.Cells.Add(Celula(lblAcrescimos.Text, true));
            valores.Cells.Add(Celula(lblDescontos.Text, true));
            valores.Cells.Add(Celula(lblTotalVendas.Text, true));
            valores.Cells.Add(Celula(lblTaxasCartao.Text, true));
            valores.Cells.Add(Celula(lblLiquidoReceber.Text, true));
            valores.Cells.Add(Celula(lblCustoTotal.Text, true));
            valores.Cells.Add(Celula(lblLucro.Text, true));
            grupo.Rows.Add(valores);

            tabela.RowGroups.Add(grupo);
            return tabela;
        }

        private Table CriarTabelaVendas(DataView dados)
        {
            Table tabela = new Table { CellSpacing = 0 };
            tabela.BorderBrush = Brushes.Black;
            tabela.BorderThickness = new Thickness(1);

            // The eleven widths, the eleven titles and the eleven cells added per row line up by
            // position. Adding or removing a column means changing all three together. The client
            // column is twice as wide as the default column width.
            double[] larguras = { 0.7, 1.2, 2, 1, 0.8, 0.8, 1, 0.8, 1, 1, 1 };
            foreach (double largura in larguras)
            {
                tabela.Columns.Add(new TableColumn { Width = new GridLength(largura, GridUnitType.Star) });
            }

            TableRowGroup corpo = new TableRowGroup();

            TableRow header = new TableRow
            {
                Background = Brushes.LightGray,
                FontWeight = FontWeights.Bold
            };

            string[] titulos =
            {
                "VENDA", "DATA", "CLIENTE", "BRUTO", "ACR.", "DESC.", "TOTAL VENDA", "TAXA", "LIQ. RECEBER", "CUSTO", "LUCRO"
            };
            foreach (string titulo in titulos)
            {
                // Every title is right-aligned except CLIENTE. In the data rows, the id, date and
                // client cells are left-aligned.
                header.Cells.Add(Celula(titulo, titulo != "CLIENTE"));
            }

            corpo.Rows.Add(header);

            foreach (DataRowView linha in dados)
            {
                TableRow row = new TableRow();
                row.Cells.Add(Celula(linha["id"]?.ToString() ?? string.Empty, false));
                row.Cells.Add(Celula(FormatarData(linha["data_venda"]), false));
                row.Cells.Add(Celula(linha["nome_cliente"]?.ToString() ?? string.Empty, false));
                row.Cells.Add(Celula(FormatarMoeda(linha["valor_bruto"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["acrescimo"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["desconto"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["total_venda"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["taxa_cartao"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["valor_total"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["custo_total"]), true));
                row.Cells.Add(Celula(FormatarMoeda(linha["lucro_venda"]), true));
                corpo.Rows.Add(row);
            }

            tabela.RowGroups.Add(corpo);
            return tabela;
        }

        /// <summary>
        /// Each cell wraps its text in a margin-free paragraph and draws only a bottom border,
        /// which gives the thin separator under every row.
        /// </summary>
        private static TableCell Celula(string texto, bool alinharDireita)
        {
            Paragraph paragrafo = new Paragraph(new Run(texto))
            {
                Margin = new Thickness(0),
                TextAlignment = alinharDireita ? TextAlignment.Right : TextAlignment.Left
            };

            return new TableCell(paragrafo)
            {
                Padding = new Thickness(4),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// Null and DBNull print as an em dash. Sales whose cost or profit is NULL therefore show a
        /// dash in those two columns. Money is formatted in pt-BR.
        /// </summary>
        private static string FormatarMoeda(object valor)
        {
            return valor != DBNull.Value && valor != null
                ? Convert.ToDecimal(valor).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))
                : "—";
        }

        /// <summary>
        /// Null and DBNull print as empty text. Other values show a two-digit year with hours and
        /// minutes.
        /// </summary>
        private static string FormatarData(object valor)
        {
            return valor != DBNull.Value && valor != null
                ? Convert.ToDateTime(valor).ToString("dd/MM/yy HH:mm")
                : string.Empty;
        }
    }
}
