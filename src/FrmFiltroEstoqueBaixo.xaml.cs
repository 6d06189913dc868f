/*
 * A low-stock filter window builds a printable restock report. On load it fills the category and
 * supplier combo boxes from the database, each topped by an "all" placeholder row. On print it
 * validates the default minimum quantity and queries active products at or below their limit. That
 * limit is the product's own minimum, or the typed value when the product has none. It then
 * renders the rows as an HTML page in the temp folder, opens it with the shell and closes the
 * window. The single connection field is opened and closed around each database step.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using MySqlConnector;

namespace Pdv_2._0
{
    public partial class FrmFiltroEstoqueBaixo : Window
    {
        /// <summary>
        /// Shared by CarregarFiltros and btnImprimir_Click, each of which opens it and closes it
        /// again in its finally block, so no connection stays open between actions.
        /// </summary>
        private readonly Conexao con = new Conexao();

        public FrmFiltroEstoqueBaixo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Filters are loaded before focus is set. SelectAll lets the user type a new minimum
        /// straight over the existing text.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarFiltros();
            txtQuantidadeMinima.Focus();
            txtQuantidadeMinima.SelectAll();
        }

        private void CarregarFiltros()
        {
            try
            {
                con.AbrirConexao();

                // Null and empty categories are left out here, so products without a category can
                // only appear in the report through the "all categories" choice.
                string sqlCat = "SELECT DISTINCT categoria FROM produtos WHERE categoria IS NOT NULL AND categoria <> '' ORDER BY categoria ASC";

                MySqlDataAdapter daCat = new MySqlDataAdapter(sqlCat, con.con);
                DataTable dtCategorias = new DataTable();
                daCat.Fill(dtCategorias);

                DataRow rowAllCat = dtCategorias.NewRow();
                rowAllCat["categoria"] = "-- TODAS AS CATEGORIAS --";
                dtCategorias.Rows.InsertAt(rowAllCat, 0);

                cbCategoria.ItemsSource = dtCategorias.DefaultView;
                cbCategoria.DisplayMemberPath = "categoria";
                cbCategoria.SelectedValuePath = "categoria";
                cbCategoria.SelectedIndex = 0;

                string sqlForn = "SELECT id, nome FROM fornecedores ORDER BY nome ASC";

                MySqlDataAdapter daForn = new MySqlDataAdapter(sqlForn, con.con);
                DataTable dtFornecedores = new DataTable();
                daForn.Fill(dtFornecedores);

                DataRow rowAllForn = dtFornecedores.NewRow();
                rowAllForn["id"] = 0;
                rowAllForn["nome"] = "-- TODOS OS FORNECEDORES --";
                dtFornecedores.Rows.InsertAt(rowAllForn, 0);

                cbFornecedor.ItemsSource = dtFornecedores.DefaultView;
                cbFornecedor.DisplayMemberPath = "nome";
                cbFornecedor.SelectedValuePath = "id";
                cbFornecedor.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // If loading fails the combos may stay unbound, and SelectedValue is then null.
                // Printing still works: category becomes "" and the supplier id stays 0, so
                // neither filter is applied.
                MensagemBox.Show("Erro ao carregar filtros: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            // Zero is accepted and negatives are rejected. With 0, products without their own
            // minimum are listed only when their stock is 0 or below.
            if (!TryParseQuantidade(txtQuantidadeMinima.Text, out decimal qtdMinima) || qtdMinima < 0)
            {
                MensagemBox.Show("Por favor, digite um número válido para a quantidade mínima.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Saved so the finally block can restore the label after the temporary "GERANDO..."
            // text, whether the report succeeds, finds nothing or throws.
            object originalContent = btnImprimir.Content;

            try
            {
                btnImprimir.IsEnabled = false;
                btnImprimir.Content = "GERANDO...";

                con.AbrirConexao();

                string categoriaFiltro = cbCategoria.SelectedValue?.ToString() ?? "";
                int idFornecedorFiltro = 0;
                if (cbFornecedor.SelectedValue != null)
                {
                    // A failed parse leaves idFornecedorFiltro at 0, which means no supplier
                    // filter.
                    int.TryParse(cbFornecedor.SelectedValue.ToString(), out idFornecedorFiltro);
                }

                // The limit per product is its own estoque_minimo when that is positive, otherwise
                // @qtdMinima. Example with @qtdMinima = 5: a product with minimum 10 and stock 3
                // gets limit 10, restock 7 and status BAIXO. A product with no minimum and stock 0
                // gets limit 5, restock 5 and status CRÍTICO. Restock never goes below 0 because
                // of GREATEST, and a null ativo counts as active.
                string sql = @"
                    SELECT 
                        p.codigo_barras, 
                        p.descricao, 
                        IFNULL(p.unidade, '') AS unidade,
                        IFNULL(p.estoque, 0) AS estoque,
                        IFNULL(p.estoque_minimo, 0) AS estoque_minimo,
                        IF(IFNULL(p.estoque_minimo, 0) > 0, IFNULL(p.estoque_minimo, 0), @qtdMinima) AS limite_baixo,
                        GREATEST(IF(IFNULL(p.estoque_minimo, 0) > 0, IFNULL(p.estoque_minimo, 0), @qtdMinima) - IFNULL(p.estoque, 0), 0) AS reposicao_sugerida,
                        CASE
                            WHEN IFNULL(p.estoque, 0) <= 0 THEN 'CRÍTICO'
                            ELSE 'BAIXO'
                        END AS status_estoque,
                        IF(p.categoria = '' OR p.categoria IS NULL, 'Sem Categoria', p.categoria) AS categoria, 
                        IFNULL(f.nome, 'Sem Fornecedor') AS fornecedor
                    FROM produtos p
                    LEFT JOIN fornecedores f ON p.fornecedor_id = f.id
                    WHERE IFNULL(p.ativo, 1) = 1
                      AND IFNULL(p.estoque, 0) <= IF(IFNULL(p.estoque_minimo, 0) > 0, IFNULL(p.estoque_minimo, 0), @qtdMinima) ";

                bool filtraCategoria = !string.IsNullOrEmpty(categoriaFiltro) && categoriaFiltro != "-- TODAS AS CATEGORIAS --";
                bool filtraFornecedor = idFornecedorFiltro > 0;

                // Optional conditions must be appended before the ORDER BY clause added below, or
                // the SQL would be invalid.
                if (filtraCategoria)
                {
                    sql += " AND p.categoria = @cat ";
                }

                if (filtraFornecedor)
                {
                    sql += " AND p.fornecedor_id = @idForn ";
                }

                sql += @"
                    ORDER BY
                        CASE WHEN IFNULL(p.estoque, 0) <= 0 THEN 0 ELSE 1 END,
                        reposicao_sugerida DESC,
                        p.descricao ASC";

                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                // @qtdMinima is always bound because the base query uses it three times. @cat and
                // @idForn are bound only when their conditions were appended, so the parameters
                // match the SQL text.
                cmd.Parameters.AddWithValue("@qtdMinima", qtdMinima);

                if (filtraCategoria)
                    cmd.Parameters.AddWithValue("@cat", categoriaFiltro);

                if (filtraFornecedor)
                    cmd.Parameters.AddWithValue("@idForn", idFornecedorFiltro);

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                // An empty result shows a notice and returns without creating a file. The finally
                // block still closes the connection and restores the button.
                if (dt.Rows.Count == 0)
                {
                    MensagemBox.Show(
                        "Nenhum produto abaixo do estoque mínimo foi encontrado para os filtros selecionados.",
                        "Aviso",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Runs inside the try, so errors while writing or opening the file are reported by
                // the catch below.
                GerarHtmlEResultado(dt, qtdMinima);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao gerar relatório: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
                btnImprimir.IsEnabled = true;
                btnImprimir.Content = originalContent;
            }
        }

        private void GerarHtmlEResultado(DataTable dt, decimal qtdMinima)
        {
            // Index 0 is the placeholder row, so a readable label replaces it. Otherwise the
            // combo's displayed text is used. Both are HTML-encoded because they go straight into
            // the page.
            string nomeCat = Html(cbCategoria.SelectedIndex == 0 ? "Todas as Categorias" : cbCategoria.Text);
            string nomeForn = Html(cbFornecedor.SelectedIndex == 0 ? "Todos os Fornecedores" : cbFornecedor.Text);

            string linhasHtml = "";
            int totalItens = 0;

            // Rows arrive already sorted by the query: out-of-stock items first, then the largest
            // suggested restock, then description.
            foreach (DataRow r in dt.Rows)
            {
                decimal estoque = Convert.ToDecimal(r["estoque"]);
                decimal estoqueMinimoCadastro = Convert.ToDecimal(r["estoque_minimo"]);
                decimal limiteBaixo = Convert.ToDecimal(r["limite_baixo"]);
                decimal reposicaoSugerida = Convert.ToDecimal(r["reposicao_sugerida"]);

                // The SQL always returns CRÍTICO or BAIXO here. The fallback only covers a missing
                // value.
                string status = r["status_estoque"]?.ToString() ?? "BAIXO";
                string unidade = r["unidade"]?.ToString() ?? "";

                string estoqueFormatado = FormatarQuantidadeEstoque(estoque, unidade);
                string minimoFormatado = FormatarQuantidadeEstoque(estoqueMinimoCadastro, unidade);
                string limiteFormatado = FormatarQuantidadeEstoque(limiteBaixo, unidade);
                string reposicaoFormatada = FormatarQuantidadeEstoque(reposicaoSugerida, unidade);

                // Uses the same stock <= 0 test as the SQL CASE, so the cell colour and the badge
                // class agree with the status text.
                string estiloEstoque = estoque <= 0
                    ? "color: #EF4444; font-weight: bold;"
                    : "color: #D97706; font-weight: bold;";

                string classeStatus = estoque <= 0 ? "badge critico" : "badge baixo";

                // Every database value and formatted quantity goes through Html before it is
                // placed in the markup.
                linhasHtml += $@"
                    <tr>
                        <td class='text-center'>{Html(r["codigo_barras"])}</td>
                        <td><b>{Html(r["descricao"])}</b></td>
                        <td class='text-center'>{Html(unidade)}</td>
                        <td class='text-center'>{Html(r["categoria"])}</td>
                        <td class='text-center'>{Html(r["fornecedor"])}</td>
                        <td class='text-center' style='{estiloEstoque}'>{Html(estoqueFormatado)}</td>
                        <td class='text-center'>{Html(minimoFormatado)}</td>
                        <td class='text-center'>{Html(limiteFormatado)}</td>
                        <td class='text-center'><b>{Html(reposicaoFormatada)}</b></td>
                        <td class='text-center'><span class='{classeStatus}'>{Html(status)}</span></td>
                    </tr>";

                totalItens++;
            }

            // CSS braces are doubled because this is an interpolated string. The onload handler
            // opens the browser's print dialog as soon as the page loads. qtdMinima:N3 is
            // formatted with the current culture.
            string html = $@"
            <html>
            <head>
                <meta charset='utf-8'>
                <title>Relatório de Reposição de Estoque</title>
                <style>
                    body {{ font-family: 'Segoe UI', Arial, sans-serif; padding: 30px; color: #334155; background-color: #F8FAFC; }}
                    .container {{ background: white; padding: 20px; border-radius: 8px; box-shadow: 0 4px 6px -1px rgba(0, 0, 0, 0.1); }}
                    h2 {{ text-align: center; color: #0F172A; margin-bottom: 5px; text-transform: uppercase; }}
                    p.sub {{ text-align: center; color: #64748B; margin-top: 0; font-size: 14px; }}
                    
                    .filtros-box {{ background: #EFF6FF; border: 1px solid #BFDBFE; padding: 15px; border-radius: 8px; margin: 20px 0; }}
                    .filtros-box p {{ margin: 5px 0; font-size: 14px; color: #1E3A8A; }}
                    
                    table {{ width: 100%; border-collapse: collapse; font-size: 13px; margin-top: 20px; }}
                    th {{ background-color: #1E293B; color: white; padding: 12px; text-align: center; border-radius: 4px 4px 0 0; }}
                    td {{ padding: 12px; border-bottom: 1px solid #E2E8F0; }}
                    tr:nth-child(even) {{ background-color: #F8FAFC; }}
                    
                    .text-center {{ text-align: center; }}
                    .badge {{ padding: 3px 8px; border-radius: 12px; font-size: 11px; font-weight: bold; }}
                    .critico {{ background: #FEE2E2; color: #991B1B; }}
                    .baixo {{ background: #FEF3C7; color: #92400E; }}
                    
                    .footer {{ margin-top: 30px; border-top: 1px solid #E2E8F0; padding-top: 10px; font-size: 12px; color: #94A3B8; display: flex; justify-content: space-between; }}
                    
                    @media print {{
                        body {{ background-color: white; padding: 0; }}
                        .container {{ box-shadow: none; padding: 0; }}
                    }}
                </style>
            </head>
            <body onload='window.print()'> 
                <div class='container'>
                    <h2>RELATÓRIO DE NECESSIDADE DE COMPRA (REPOSIÇÃO)</h2>
                    <p class='sub'>Itens com estoque igual ou inferior ao mínimo cadastrado. Para produtos sem mínimo, limite padrão: {qtdMinima:N3}</p>

                    <div class='filtros-box'>
                        <p><b>Filtro Categoria:</b> {nomeCat}</p>
                        <p><b>Filtro Fornecedor:</b> {nomeForn}</p>
                    </div>

                    <table>
                        <thead>
                            <tr>
                                <th>CÓDIGO DE BARRAS</th>
                                <th>DESCRIÇÃO DO PRODUTO</th>
                                <th>UN.</th>
                                <th>CATEGORIA</th>
                                <th>FORNECEDOR</th>
                                <th>ESTOQUE ATUAL</th>
                                <th>MÍNIMO CAD.</th>
                                <th>LIMITE USADO</th>
                                <th>REPOR</th>
                                <th>STATUS</th>
                            </tr>
                        </thead>
                        <tbody>
                            {linhasHtml}
                        </tbody>
                    </table>

                    <div class='footer'>
                        <span>Total de itens na lista: <b>{totalItens}</b></span>
                        <span>Gerado em: {DateTime.Now:dd/MM/yyyy HH:mm:ss} - Nexo Gestor</span>
                    </div>
                </div>
            </body>
            </html>";

            // The file name is fixed, so each report overwrites the previous one in the temp
            // folder.
            string txtPath = Path.Combine(Path.GetTempPath(), "RelatorioEstoqueBaixo_Nexo.html");
            // WriteAllText writes UTF-8, which matches the page's meta charset, so accented
            // headers display correctly.
            File.WriteAllText(txtPath, html);

            // UseShellExecute hands the .html file to the system's default program. Without it,
            // starting a non-executable file path fails.
            Process.Start(new ProcessStartInfo
            {
                FileName = txtPath,
                UseShellExecute = true
            });

            // The window closes once the report has been handed off. Validation failures, an empty
            // result or errors leave it open.
            Close();
        }

        /// <summary>
        /// PreviewKeyDown is a tunnelling event, so these shortcuts fire even while the quantity
        /// box has focus. Setting Handled stops the key from reaching the focused control.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            if (e.Key == Key.F12 || (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control))
            {
                e.Handled = true;
                // Calls the same handler as the button, so validation, button disabling and error
                // handling all apply to the keyboard shortcut.
                btnImprimir_Click(btnImprimir, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// First tries pt-BR with dots turned into commas, so "2.5" becomes "2,5" and parses as
        /// 2.5, and "3,75" parses as 3.75. If that fails, the untouched trimmed text is tried in
        /// the current culture. Null input is treated as "".
        /// </summary>
        private static bool TryParseQuantidade(string texto, out decimal quantidade)
        {
            string normalizado = (texto ?? "").Trim().Replace(".", ",");

            return decimal.TryParse(
                       normalizado,
                       NumberStyles.Number,
                       CultureInfo.GetCultureInfo("pt-BR"),
                       out quantidade)
                   ||
                   decimal.TryParse(
                       (texto ?? "").Trim(),
                       NumberStyles.Number,
                       CultureInfo.CurrentCulture,
                       out quantidade);
        }

        /// <summary>
        /// The unit is trimmed and uppercased first, so " kg " counts as KG. Only KG, LT, L, MT and
        /// M are treated as fractional.
        /// </summary>
        private static bool UnidadeFracionada(string unidade)
        {
            string u = (unidade ?? string.Empty).Trim().ToUpperInvariant();

            return u == "KG" || u == "LT" || u == "L" || u == "MT" || u == "M";
        }

        /// <summary>
        /// Whole-unit items are truncated rather than rounded: 12.7 UN becomes "12". Fractional
        /// units keep three decimals in pt-BR style, so 1234.5 KG becomes "1.234,500".
        /// </summary>
        private static string FormatarQuantidadeEstoque(decimal quantidade, string unidade)
        {
            CultureInfo br = CultureInfo.GetCultureInfo("pt-BR");

            if (!UnidadeFracionada(unidade))
            {
                return decimal.Truncate(quantidade).ToString("N0", br);
            }

            return quantidade.ToString("N3", br);
        }

        /// <summary>
        /// Null becomes "", and anything else is converted with ToString before HTML-encoding, so
        /// quotes and angle brackets in product data cannot break the table markup.
        /// </summary>
        private static string Html(object valor)
        {
            return WebUtility.HtmlEncode(valor?.ToString() ?? "");
        }
    }
}
