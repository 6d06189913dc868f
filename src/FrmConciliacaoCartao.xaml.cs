/*
 * Reconciles the card and card-terminal Pix receipts recorded by the point of sale against a total
 * the user types in from the terminal. On load both date boxes are set to today and
 * CarregarConciliacao runs: it checks the period, opens the connection, ensures the schema and
 * runs one UNION query over sales and cash movements, wrapped so that search and payment-method
 * filters can act on its derived columns. The rows land in movimentosCartao, which the grid shows
 * through its DefaultView. AtualizarResumo then rebuilds the totals that
 * AtualizarDiferencaMaquininha compares with the typed total, and that comparison runs again
 * whenever the typed total changes. Printing reads the grid's current view and the label texts, so
 * it reflects the last load and the last computed difference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MySqlConnector;
using Pdv_2._0.Services;
using Sessao = Pdv_2._0.Sessao;

namespace Pdv_2._0
{
    public partial class FrmConciliacaoCartao : Window
    {
        /// <summary>
        /// Shared connection; CarregarConciliacao opens it and closes it in its finally block, so
        /// it is only open during a query.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Last result set. Each load replaces it with a new table rather than clearing it, and the
        /// grid, AtualizarResumo and printing all read these same rows.
        /// </summary>
        private DataTable movimentosCartao = new DataTable();
        /// <summary>
        /// Sum of valor_bruto over every loaded row, card and terminal Pix together. This is the
        /// figure compared with the typed terminal total; AtualizarResumo resets it to zero before
        /// summing.
        /// </summary>
        private decimal totalBrutoPdv;
        /// <summary>
        /// Card-only share of the gross; it is what lblBruto shows.
        /// </summary>
        private decimal totalCartaoPdv;
        /// <summary>
        /// Share of the gross from rows whose type is exactly PIX MAQUININHA.
        /// </summary>
        private decimal totalPixMaquininha;

        public FrmConciliacaoCartao()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The date boxes are filled before the first query because CarregarConciliacao parses them
        /// and would show a warning on empty text.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DefinirCampoData(txtDataInicial, DateTime.Today);
            DefinirCampoData(txtDataFinal, DateTime.Today);
            PrepararCamposData();
            CarregarConciliacao();
        }

        private void PrepararCamposData()
        {
            AplicarVisualCampoData(txtDataInicial);
            AplicarVisualCampoData(txtDataFinal);
        }

        /// <summary>
        /// Sets fixed colors on a date box. It is called again on focus and on every text change,
        /// so these colors are reapplied each time.
        /// </summary>
        private static void AplicarVisualCampoData(System.Windows.Controls.TextBox campo)
        {
            campo.Background = AppTemaService.Brush("#F8FAF9");
            campo.Foreground = AppTemaService.Brush("#263238");
            campo.CaretBrush = AppTemaService.Brush("#263238");
            campo.BorderBrush = AppTemaService.Brush("#AFC0C0");
            campo.SelectionBrush = AppTemaService.Brush("#F7D6B7");
            campo.SelectionTextBrush = AppTemaService.Brush("#263238");
        }

        /// <summary>
        /// Writes the date as dd/MM/yyyy and leaves the caret at the end with an empty selection,
        /// so the next keystroke appends instead of replacing the whole text.
        /// </summary>
        private static void DefinirCampoData(System.Windows.Controls.TextBox campo, DateTime data)
        {
            campo.Text = data.ToString("dd/MM/yyyy");
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// Returns null when nothing parses, and each caller picks its own fallback: today for the
        /// calendar and for printing, a warning for loading. Exact formats are tried first, so
        /// eight digits with no slashes are read as ddMMyyyy.
        /// </summary>
        private static DateTime? ObterDataCampo(System.Windows.Controls.TextBox campo)
        {
            var texto = (campo.Text ?? string.Empty).Trim();
            var culture = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            string[] formatos = { "dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy" };
            if (DateTime.TryParseExact(texto, formatos, culture, System.Globalization.DateTimeStyles.None, out var data))
                return data;

            // General pt-BR parsing as a last resort keeps the day-before-month order for any
            // other shape the exact formats miss.
            if (DateTime.TryParse(texto, culture, System.Globalization.DateTimeStyles.None, out data))
                return data;

            return null;
        }

        /// <summary>
        /// The caret move is queued at ContextIdle so it is applied after the focus change has been
        /// processed, leaving the caret at the end of the text.
        /// </summary>
        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox campo)) return;
            AplicarVisualCampoData(campo);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Valid text is rewritten in the canonical dd/MM/yyyy form. Text that does not parse is
        /// left as typed, and the next load reports it.
        /// </summary>
        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox campo)
            {
                var data = ObterDataCampo(campo);
                if (data != null)
                    DefinirCampoData(campo, data.Value);
            }
        }

        private void CampoData_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox campo)
                AplicarVisualCampoData(campo);
        }

        /// <summary>
        /// Rejects any typed text that has a character other than a digit or a slash. This narrows
        /// input to the shapes ObterDataCampo expects.
        /// </summary>
        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');
        }

        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox campo)) return;

            // Enter runs the same normalization as leaving the box, then moves focus to the next
            // control. Handled keeps the key from reaching anything else.
            if (e.Key == Key.Enter)
            {
                CampoData_LostFocus(campo, new RoutedEventArgs());
                campo.MoveFocus(new System.Windows.Input.TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            // While Alt is held, WPF reports the key as Key.System and puts the real key in
            // SystemKey, so the key is unwrapped before it is checked for Down.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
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
        /// Builds a new popup calendar under the box on each call. It starts on the box's date, or
        /// today if the text doesn't parse. StaysOpen false lets a click outside close it.
        /// </summary>
        private void AbrirCalendario(System.Windows.Controls.TextBox campo)
        {
            var data = ObterDataCampo(campo) ?? DateTime.Today;
            var calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = data,
                DisplayDate = data,
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            var moldura = new System.Windows.Controls.Border
            {
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };

            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = campo,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = moldura
            };

            // The handler acts only when a date is selected: it writes the date back, closes the
            // popup and returns focus to the box. If the selection is cleared, the popup stays
            // open.
            calendario.SelectedDatesChanged += (_, _) =>
            {
                if (calendario.SelectedDate.HasValue)
                {
                    DefinirCampoData(campo, calendario.SelectedDate.Value);
                    popup.IsOpen = false;
                    campo.Focus();
                }
            };

            // The popup is opened first because the calendar can only take focus once it is shown.
            popup.IsOpen = true;
            calendario.Focus();
        }

        private void btnBuscar_Click(object sender, RoutedEventArgs e)
        {
            CarregarConciliacao();
        }

        /// <summary>
        /// Rebuilds the whole reconciliation from the two date boxes, the search text and the
        /// selected payment method. Validation failures return before the connection is opened.
        /// </summary>
        private void CarregarConciliacao()
        {
            var dataInicial = ObterDataCampo(txtDataInicial);
            var dataFinal = ObterDataCampo(txtDataFinal);
            // Both dates must parse; any unreadable text stops the load with a warning.
            if (dataInicial == null || dataFinal == null)
            {
                MensagemBox.Show("Por favor, informe as datas corretamente.", "Conciliação de Cartão", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The time part is dropped and the query compares DATE(...) with BETWEEN, so both ends
            // are inclusive whole days. A period whose start equals its end covers that full day.
            var inicio = dataInicial.Value.Date;
            var fim = dataFinal.Value.Date;
            if (inicio > fim)
            {
                MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDataInicial.Focus();
                txtDataInicial.SelectAll();
                return;
            }

            try
            {
                // The connection must be open before the schema check, because that check runs on
                // con.con.
                con.AbrirConexao();
                GarantirEstruturaConciliacao();

                // Seven branches, each yielding rows with the same columns, and cancelled sales
                // are excluded. Branches one and two give one row per filled split-card slot.
                // Branch three covers a single card only when both slots sum to zero, so no sale
                // is counted twice. It prefers valor_cartao_bruto over pago_cartao, and when no
                // net value is stored it uses gross minus fee: with bruto 0, pago_cartao 100 and
                // taxa 3 it gives 100 and 97. Then come terminal Pix sales, fiado receipts by card
                // or terminal Pix matched on text, and cancellation credits paid by card or Pix.
                string sql = @"
SELECT
    'VENDA' AS origem,
    v.id AS documento,
    v.data_venda AS data_movimento,
    CONCAT('CAIXA ', IFNULL(v.id_caixa, 0)) AS caixa,
    CONCAT(IFNULL(NULLIF(v.cartao1_operadora_nome, ''), 'MAQUININHA'), ' / CARTAO 1 ', UPPER(IFNULL(NULLIF(v.cartao1_tipo, ''), 'CARTAO'))) AS tipo_cartao,
    IFNULL(v.cartao1_valor, 0) AS valor_bruto,
    IFNULL(v.cartao1_taxa, 0) AS taxa_cartao,
    IFNULL(v.cartao1_liquido, 0) AS valor_liquido,
    IF(v.eh_fiado = 1, 'Venda fiado nao entra no caixa', '') AS observacao
FROM vendas v
WHERE DATE(v.data_venda) BETWEEN @ini AND @fim
  AND v.status <> 'Cancelada'
  AND IFNULL(v.cartao1_valor, 0) > 0

UNION ALL

SELECT
    'VENDA' AS origem,
    v.id AS documento,
    v.data_venda AS data_movimento,
    CONCAT('CAIXA ', IFNULL(v.id_caixa, 0)) AS caixa,
    CONCAT(IFNULL(NULLIF(v.cartao2_operadora_nome, ''), 'MAQUININHA'), ' / CARTAO 2 ', UPPER(IFNULL(NULLIF(v.cartao2_tipo, ''), 'CARTAO'))) AS tipo_cartao,
    IFNULL(v.cartao2_valor, 0) AS valor_bruto,
    IFNULL(v.cartao2_taxa, 0) AS taxa_cartao,
    IFNULL(v.cartao2_liquido, 0) AS valor_liquido,
    IF(v.eh_fiado = 1, 'Venda fiado nao entra no caixa', '') AS observacao
FROM vendas v
WHERE DATE(v.data_venda) BETWEEN @ini AND @fim
  AND v.status <> 'Cancelada'
  AND IFNULL(v.cartao2_valor, 0) > 0

UNION ALL

SELECT
    'VENDA' AS origem,
    v.id AS documento,
    v.data_venda AS data_movimento,
    CONCAT('CAIXA ', IFNULL(v.id_caixa, 0)) AS caixa,
    UPPER(IFNULL(NULLIF(v.tipo_cartao, ''), 'CARTAO')) AS tipo_cartao,
    CASE
        WHEN IFNULL(v.valor_cartao_bruto, 0) > 0 THEN v.valor_cartao_bruto
        ELSE IFNULL(v.pago_cartao, 0)
    END AS valor_bruto,
    IFNULL(v.taxa_cartao, 0) AS taxa_cartao,
    CASE
        WHEN IFNULL(v.valor_cartao_liquido, 0) > 0 THEN v.valor_cartao_liquido
        ELSE (CASE WHEN IFNULL(v.valor_cartao_bruto, 0) > 0 THEN v.valor_cartao_bruto ELSE IFNULL(v.pago_cartao, 0) END) - IFNULL(v.taxa_cartao, 0)
    END AS valor_liquido,
    IF(v.eh_fiado = 1, 'Venda fiado nao entra no caixa', '') AS observacao
FROM vendas v
WHERE DATE(v.data_venda) BETWEEN @ini AND @fim
  AND v.status <> 'Cancelada'
  AND IFNULL(v.pago_cartao, 0) > 0
  AND IFNULL(v.cartao1_valor, 0) + IFNULL(v.cartao2_valor, 0) = 0

UNION ALL

SELECT
    'VENDA' AS origem,
    v.id AS documento,
    v.data_venda AS data_movimento,
    CONCAT('CAIXA ', IFNULL(v.id_caixa, 0)) AS caixa,
    'PIX MAQUININHA' AS tipo_cartao,
    IFNULL(v.pago_pix, 0) AS valor_bruto,
    0 AS taxa_cartao,
    IFNULL(v.pago_pix, 0) AS valor_liquido,
    'Pix recebido na maquininha' AS observacao
FROM vendas v
WHERE DATE(v.data_venda) BETWEEN @ini AND @fim
  AND v.status <> 'Cancelada'
  AND IFNULL(v.pago_pix, 0) > 0
  AND UPPER(IFNULL(v.tipo_pix, '')) = 'MAQUININHA'

UNION ALL

SELECT
    'FIADO RECEB.' AS origem,
    m.id AS documento,
    m.data_hora AS data_movimento,
    CONCAT('CAIXA ', IFNULL(m.id_caixa, 0)) AS caixa,
    'CARTAO' AS tipo_cartao,
    IFNULL(m.valor, 0) AS valor_bruto,
    0 AS taxa_cartao,
    IFNULL(m.valor, 0) AS valor_liquido,
    IFNULL(m.motivo, '') AS observacao
FROM movimentacoes m
WHERE DATE(m.data_hora) BETWEEN @ini AND @fim
  AND m.id_caixa IS NOT NULL
  AND (
      m.tipo LIKE '%Fiado Cartao%'
      OR m.tipo LIKE '%Fiado Cartão%'
      OR ((m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%') AND (m.tipo LIKE '%Cartao%' OR m.tipo LIKE '%Cartão%'))
  )

UNION ALL

SELECT
    'FIADO RECEB.' AS origem,
    m.id AS documento,
    m.data_hora AS data_movimento,
    CONCAT('CAIXA ', IFNULL(m.id_caixa, 0)) AS caixa,
    'PIX MAQUININHA' AS tipo_cartao,
    IFNULL(m.valor, 0) AS valor_bruto,
    0 AS taxa_cartao,
    IFNULL(m.valor, 0) AS valor_liquido,
    IFNULL(m.motivo, '') AS observacao
FROM movimentacoes m
WHERE DATE(m.data_hora) BETWEEN @ini AND @fim
  AND m.id_caixa IS NOT NULL
  AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%')
  AND m.tipo LIKE '%Pix%'
  AND UPPER(IFNULL(m.motivo, '')) LIKE '%MAQUININHA%'

UNION ALL

SELECT
    'CRÉDITO CLIENTE' AS origem,
    m.id AS documento,
    m.data_hora AS data_movimento,
    CONCAT('CAIXA ', IFNULL(m.id_caixa, 0)) AS caixa,
    CASE
        WHEN UPPER(IFNULL(m.forma_pagamento, '')) = 'CARTAO_CREDITO' THEN 'CARTAO CREDITO'
        WHEN UPPER(IFNULL(m.forma_pagamento, '')) = 'CARTAO_DEBITO' THEN 'CARTAO DEBITO'
        WHEN UPPER(IFNULL(m.forma_pagamento, '')) = 'PIX' THEN
            CASE WHEN UPPER(IFNULL(v.tipo_pix, '')) = 'MAQUININHA' THEN 'PIX MAQUININHA' ELSE 'PIX' END
        ELSE 'CARTAO'
    END AS tipo_cartao,
    IFNULL(m.valor, 0) AS valor_bruto,
    0 AS taxa_cartao,
    IFNULL(m.valor, 0) AS valor_liquido,
    IFNULL(m.descricao, '') AS observacao
FROM movimentacoes m
LEFT JOIN vendas v ON v.id = m.id_venda
WHERE DATE(m.data_hora) BETWEEN @ini AND @fim
  AND m.id_caixa IS NOT NULL
  AND m.origem = 'CREDITO_CLIENTE_CANCELAMENTO'
  AND (UPPER(IFNULL(m.forma_pagamento, '')) LIKE 'CART%' OR UPPER(IFNULL(m.forma_pagamento, '')) = 'PIX')";

                // Wrapping the UNION in a derived table lets the outer WHERE and ORDER BY use the
                // aliases tipo_cartao, documento, caixa and observacao across all branches.
                // Filters are joined with AND.
                sql = "SELECT * FROM (" + sql + ") conciliacao";
                var filtros = new List<string>();
                // The search term is matched against the document number cast to text, the cashier
                // label, the type and the note.
                if (!string.IsNullOrWhiteSpace(txtBusca.Text))
                    filtros.Add("(CAST(documento AS CHAR) LIKE @busca OR caixa LIKE @busca OR tipo_cartao LIKE @busca OR observacao LIKE @busca)");

                string metodo = ObterMetodoSelecionado();
                if (metodo == "CREDITO")
                    filtros.Add("(UPPER(tipo_cartao) LIKE '%CREDITO%' OR UPPER(tipo_cartao) LIKE '%CRÉDITO%')");
                else if (metodo == "DEBITO")
                    filtros.Add("(UPPER(tipo_cartao) LIKE '%DEBITO%' OR UPPER(tipo_cartao) LIKE '%DÉBITO%')");
                else if (metodo == "CARTAO")
                    filtros.Add("UPPER(tipo_cartao) NOT LIKE '%PIX MAQUININHA%'");
                else if (metodo == "PIX MAQUININHA")
                    filtros.Add("UPPER(tipo_cartao) = 'PIX MAQUININHA'");

                if (filtros.Count > 0)
                    sql += " WHERE " + string.Join(" AND ", filtros);

                // Newest movements come first, with the document number as tiebreak for equal
                // timestamps.
                sql += " ORDER BY data_movimento DESC, documento DESC";

                using (var cmd = new MySqlCommand(sql, con.con))
                {
                    // Both bounds are dates with no time, matching the DATE(...) comparisons in
                    // every branch.
                    cmd.Parameters.AddWithValue("@ini", inicio);
                    cmd.Parameters.AddWithValue("@fim", fim);
                    // @busca is always bound, even when the search box is empty; the SQL only
                    // refers to it when the search filter was added.
                    cmd.Parameters.AddWithValue("@busca", "%" + (txtBusca.Text ?? string.Empty).Trim() + "%");

                    var da = new MySqlDataAdapter(cmd);
                    // A new table is created for each fill so rows from an earlier period don't
                    // linger in it.
                    movimentosCartao = new DataTable();
                    da.Fill(movimentosCartao);

                    // The grid and labels are only updated after a successful fill, so if the
                    // query fails they still show the previous load.
                    gridCartoes.ItemsSource = movimentosCartao.DefaultView;
                    // Totals are computed from the same table the grid now shows.
                    AtualizarResumo();

                    LogService.Registrar(Sessao.NomeUsuario, "CONCILIACAO_CARTAO", $"Consulta de conciliação de cartão de {dataInicial:dd/MM/yyyy} até {dataFinal:dd/MM/yyyy}.");
                }
            }
            catch (Exception ex)
            {
                // Connection, schema or query errors all end here as a message, and the window
                // stays usable.
                MensagemBox.Show("Erro ao carregar conciliação de cartão:\n" + ex.Message, "Conciliação de Cartão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Also runs after an error. The validation returns above sit outside the try,
                // before the connection is opened.
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Sums every loaded row. Only a trimmed, uppercased type equal to PIX MAQUININHA counts as
        /// terminal Pix; every other type, plain PIX included, counts as card. Rows of card 100 and
        /// terminal Pix 50 give a gross of 150, a card total of 100 and a Pix total of 50. Fees and
        /// net are summed over all rows.
        /// </summary>
        private void AtualizarResumo()
        {
            decimal taxas = 0;
            decimal liquido = 0;
            totalBrutoPdv = 0;
            totalCartaoPdv = 0;
            totalPixMaquininha = 0;

            foreach (DataRow row in movimentosCartao.Rows)
            {
                var valorBruto = ValorDecimal(row["valor_bruto"]);
                var tipoMovimento = (row["tipo_cartao"]?.ToString() ?? string.Empty).Trim().ToUpperInvariant();
                totalBrutoPdv += valorBruto;
                if (tipoMovimento == "PIX MAQUININHA")
                    totalPixMaquininha += valorBruto;
                else
                    totalCartaoPdv += valorBruto;

                taxas += ValorDecimal(row["taxa_cartao"]);
                liquido += ValorDecimal(row["valor_liquido"]);
            }

            // The label named bruto shows only the card share, not totalBrutoPdv. C2 here uses the
            // current culture.
            lblBruto.Text = totalCartaoPdv.ToString("C2");
            lblPixMaquininha.Text = totalPixMaquininha.ToString("C2");
            lblTaxas.Text = taxas.ToString("C2");
            lblLiquido.Text = liquido.ToString("C2");
            lblResumo.Text = $"{movimentosCartao.Rows.Count} lancamento(s) | Cartao: {totalCartaoPdv:C2} | Pix maquininha: {totalPixMaquininha:C2}";
            // Recomputed here because totalBrutoPdv has just changed, even though the typed total
            // has not.
            AtualizarDiferencaMaquininha();
        }

        private void GarantirEstruturaConciliacao()
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
        }

        /// <summary>
        /// A database null counts as zero, so missing fee or net values don't break the sums.
        /// </summary>
        private static decimal ValorDecimal(object valor)
        {
            return valor == DBNull.Value ? 0m : Convert.ToDecimal(valor);
        }

        /// <summary>
        /// Every keystroke in the terminal total recomputes the difference against the last loaded
        /// totals without querying again.
        /// </summary>
        private void txtMaquininha_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            AtualizarDiferencaMaquininha();
        }

        /// <summary>
        /// The IsLoaded guard ignores selection changes raised before the window finishes loading,
        /// such as one set while the XAML builds the window. At that point the date boxes are still
        /// empty and a load would only warn.
        /// </summary>
        private void cbMetodoPagamento_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (IsLoaded)
                CarregarConciliacao();
        }

        /// <summary>
        /// Prints the grid's current view. Nothing is sent when the grid is unbound or the filter
        /// returned no rows.
        /// </summary>
        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridCartoes.ItemsSource is DataView dados) || dados.Count == 0)
            {
                MensagemBox.Show("Nao ha lancamentos para imprimir neste filtro.", "Conciliacao de Cartao", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // A wait cursor stays on for the length of the print, and the finally block
                // restores the normal one.
                Mouse.OverrideCursor = Cursors.Wait;
                var documento = CriarDocumentoImpressao(dados);
                // Page size comes from the chosen printer. ColumnWidth is set to the full width so
                // the FlowDocument is laid out as a single column.
                documento.PageWidth = dialog.PrintableAreaWidth;
                documento.PageHeight = dialog.PrintableAreaHeight;
                documento.ColumnWidth = dialog.PrintableAreaWidth;
                dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)documento).DocumentPaginator, "Conciliacao de Cartao");
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao imprimir a conciliacao:\n" + ex.Message, "Impressao", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Stacks a title, a subtitle line, the summary table and the entries table, in that order.
        /// </summary>
        private System.Windows.Documents.FlowDocument CriarDocumentoImpressao(DataView dados)
        {
            var documento = new System.Windows.Documents.FlowDocument
            {
                PagePadding = new Thickness(35),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 10
            };

            // The period is read from the date boxes at print time, falling back to today for
            // unreadable text, not taken from the last load.
            var dataInicial = ObterDataCampo(txtDataInicial) ?? DateTime.Today;
            var dataFinal = ObterDataCampo(txtDataFinal) ?? DateTime.Today;
            var periodo = $"{dataInicial:dd/MM/yyyy} ate {dataFinal:dd/MM/yyyy}";
            // The subtitle uses the method text as displayed in the list, not the uppercased value
            // used for filtering.
            var metodo = ObterMetodoSelecionadoTexto();

            var titulo = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("CONCILIACAO DE CARTAO"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };
            documento.Blocks.Add(titulo);

            var subtitulo = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run($"Periodo: {periodo}    Metodo: {metodo}    Emitido em: {DateTime.Now:dd/MM/yyyy HH:mm}"))
            {
                FontSize = 10,
                Foreground = Brushes.DimGray,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };
            documento.Blocks.Add(subtitulo);

            documento.Blocks.Add(CriarTabelaResumoImpressao());
            documento.Blocks.Add(CriarTabelaLancamentosImpressao(dados));

            return documento;
        }

        /// <summary>
        /// Copies the on-screen label texts rather than recomputing them, so the printout carries
        /// whatever AtualizarResumo and AtualizarDiferencaMaquininha last wrote, including the
        /// INFORME O TOTAL and BATENDO states.
        /// </summary>
        private System.Windows.Documents.Table CriarTabelaResumoImpressao()
        {
            // Five equal star-width columns, one for each summary heading.
            var table = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14) };
            for (int i = 0; i < 5; i++)
                table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            var group = new System.Windows.Documents.TableRowGroup();
            var header = new System.Windows.Documents.TableRow { Background = Brushes.LightGray, FontWeight = FontWeights.Bold };
            foreach (var header_text in new[] { "CARTAO", "PIX MAQ.", "TAXAS", "LIQUIDO", "DIFERENCA" })
                header.Cells.Add(CelulaImpressao(header_text, true));
            group.Rows.Add(header);

            var values = new System.Windows.Documents.TableRow();
            values.Cells.Add(CelulaImpressao(lblBruto.Text, true));
            values.Cells.Add(CelulaImpressao(lblPixMaquininha.Text, true));
            values.Cells.Add(CelulaImpressao(lblTaxas.Text, true));
            values.Cells.Add(CelulaImpressao(lblLiquido.Text, true));
            values.Cells.Add(CelulaImpressao(lblDiferenca.Text, true));
            group.Rows.Add(values);

            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// Star widths are relative. They sum to 8.0, so DATA gets 1.2 / 8, about 15% of the width,
        /// and DOC. gets 10%.
        /// </summary>
        private System.Windows.Documents.Table CriarTabelaLancamentosImpressao(DataView dados)
        {
            var table = new System.Windows.Documents.Table { CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) };
            var larguras = new[] { 1.2, 0.8, 0.8, 1.2, 1.2, 1.0, 0.8, 1.0 };
            foreach (var largura in larguras)
                table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(largura, GridUnitType.Star) });

            var group = new System.Windows.Documents.TableRowGroup();
            var header = new System.Windows.Documents.TableRow { Background = Brushes.LightGray, FontWeight = FontWeights.Bold };
            foreach (var textoCabecalho in new[] { "DATA", "ORIGEM", "DOC.", "CAIXA", "TIPO", "BRUTO", "TAXA", "LIQUIDO" })
                header.Cells.Add(CelulaImpressao(textoCabecalho, textoCabecalho == "BRUTO" || textoCabecalho == "TAXA" || textoCabecalho == "LIQUIDO"));
            group.Rows.Add(header);

            // Rows follow the view's current order, which is the query's order unless the view has
            // been re-sorted.
            foreach (DataRowView row in dados)
            {
                var tr = new System.Windows.Documents.TableRow();
                tr.Cells.Add(CelulaImpressao(FormatarData(row["data_movimento"]), false));
                tr.Cells.Add(CelulaImpressao(row["origem"]?.ToString() ?? string.Empty, false));
                tr.Cells.Add(CelulaImpressao(row["documento"]?.ToString() ?? string.Empty, false));
                tr.Cells.Add(CelulaImpressao(row["caixa"]?.ToString() ?? string.Empty, false));
                tr.Cells.Add(CelulaImpressao(row["tipo_cartao"]?.ToString() ?? string.Empty, false));
                tr.Cells.Add(CelulaImpressao(FormatarMoeda(row["valor_bruto"]), true));
                tr.Cells.Add(CelulaImpressao(FormatarMoeda(row["taxa_cartao"]), true));
                tr.Cells.Add(CelulaImpressao(FormatarMoeda(row["valor_liquido"]), true));
                group.Rows.Add(tr);
            }

            table.RowGroups.Add(group);
            return table;
        }

        /// <summary>
        /// Each cell holds a single paragraph with no margin and a thin bottom border only, which
        /// gives the table ruled rows.
        /// </summary>
        private static System.Windows.Documents.TableCell CelulaImpressao(string texto, bool alinharDireita)
        {
            return new System.Windows.Documents.TableCell(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(texto))
            {
                Margin = new Thickness(0),
                TextAlignment = alinharDireita ? TextAlignment.Right : TextAlignment.Left
            })
            {
                Padding = new Thickness(4),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// Printed amounts always use pt-BR, while the screen labels use the current culture. Null
        /// or database null prints as zero.
        /// </summary>
        private static string FormatarMoeda(object valor)
        {
            if (valor == DBNull.Value || valor == null)
                return (0m).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
            return Convert.ToDecimal(valor).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        }

        /// <summary>
        /// Prints a two-digit year plus the time; a missing value prints as an empty cell.
        /// </summary>
        private static string FormatarData(object valor)
        {
            if (valor == DBNull.Value || valor == null)
                return string.Empty;
            return Convert.ToDateTime(valor).ToString("dd/MM/yy HH:mm");
        }

        private string ObterMetodoSelecionado()
        {
            // Uppercased so CarregarConciliacao can compare against fixed uppercase values.
            return ObterMetodoSelecionadoTexto().ToUpperInvariant();
        }

        private string ObterMetodoSelecionadoTexto()
        {
            if (cbMetodoPagamento?.SelectedItem is System.Windows.Controls.ComboBoxItem item)
                return item.Content?.ToString() ?? "Todos";
            return "Todos";
        }

        /// <summary>
        /// Compares the typed terminal total with totalBrutoPdv, which holds card plus terminal
        /// Pix. Empty or unreadable input shows a prompt. A gap under one cent shows BATENDO.
        /// Otherwise it shows the signed amount: typed 148.50 against 150 gives -1.50 in red, and
        /// typed 151 gives 1.00 in orange.
        /// </summary>
        private void AtualizarDiferencaMaquininha()
        {
            if (!TryParseValorMoeda(txtMaquininha.Text, out var totalMaquininha))
            {
                lblDiferenca.Text = "INFORME O TOTAL";
                lblDiferenca.Foreground = AppTemaService.Brush("#0F766E");
                return;
            }

            var diferenca = totalMaquininha - totalBrutoPdv;
            if (Math.Abs(diferenca) < 0.01m)
            {
                lblDiferenca.Text = "BATENDO";
                lblDiferenca.Foreground = AppTemaService.Brush("#0F766E");
                return;
            }

            lblDiferenca.Text = diferenca.ToString("C2");
            lblDiferenca.Foreground = diferenca < 0 ? AppTemaService.Brush("#C73535") : AppTemaService.Brush("#D96F10");
        }

        /// <summary>
        /// Removes the "R$" prefix and surrounding spaces first, so a value pasted from a currency
        /// label still parses. Blank input returns false, which makes the caller show its prompt.
        /// </summary>
        private static bool TryParseValorMoeda(string texto, out decimal valor)
        {
            texto = (texto ?? string.Empty).Replace("R$", "").Trim();
            if (string.IsNullOrWhiteSpace(texto))
            {
                valor = 0m;
                return false;
            }

            // Parsing tries three cultures in turn. The current culture goes first, without group
            // separators. Then pt-BR with dots turned into commas, so "1234.56" reads as 1234,56.
            // Then invariant with commas turned into dots. Input such as "1.234,56" is handled by
            // the last step, the current culture with group separators, when it is pt-BR.
            return decimal.TryParse(texto, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out valor)
                || decimal.TryParse(texto.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor)
                || decimal.TryParse(texto.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor)
                || decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out valor);
        }

        /// <summary>
        /// Escape closes the window from any focused control, because the preview event reaches the
        /// window before its children.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
