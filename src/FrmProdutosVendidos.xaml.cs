/*
 * Builds a per-product sales summary for a date range, with an optional name filter. The
 * constructor presets the range from the first of the current month through today. Loading, the
 * Gerar button, Enter in the search box and F5 all run Gerar. Gerar checks the dates, runs one
 * grouped query, binds the rows to the grid and fills three totals, opening the shared connection
 * and closing it in finally each time.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// Products sold in a period (opened from FrmRelatorioVendas): quantity, number of sales,
    /// amount, cost and profit per product, cancelled sales left out.
    /// </summary>
    public partial class FrmProdutosVendidos : Window
    {
        /// <summary>
        /// A single connection object serves the window's whole lifetime, and Gerar opens and
        /// closes it on every run.
        /// </summary>
        private readonly Conexao con = new Conexao();

        public FrmProdutosVendidos()
        {
            InitializeComponent();
            dtInicio.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dtFim.SelectedDate = DateTime.Today;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Gerar();
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e) => Gerar();

        private void txtBusca_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Gerar();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // PreviewKeyDown tunnels from the window first, so F5 and Escape work whichever
            // control has focus.
            if (e.Key == Key.F5)
            {
                Gerar();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        private void Gerar()
        {
            // The pattern both reads the dates and rejects a missing one, so an empty picker stops
            // here.
            if (dtInicio.SelectedDate is not DateTime inicio || dtFim.SelectedDate is not DateTime fimSelecionado)
            {
                MensagemBox.Show("Informe a data inicial e a data final.", "Produtos Vendidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the dates are compared, so the same day at both ends is accepted.
            if (inicio.Date > fimSelecionado.Date)
            {
                MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Produtos Vendidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                con.AbrirConexao();
                // Same cost source as the sales report: the cost kept on the item, else the
                // product's current cost.
                DatabaseMigrationService.GarantirColuna(con.con, "itens_venda", "custo_unitario_venda", "DECIMAL(18,6) NULL");

                // Items with a product id are grouped by that id. Items whose id is null or 0 are
                // grouped by their recorded name, so each loose name gets its own row. The item's
                // own name is preferred over the product description. Cost is zero where neither
                // the item nor the product has one.
                using var cmd = new MySqlCommand(@"
                    SELECT
                        COALESCE(NULLIF(MAX(i.nome_produto), ''), MAX(p.descricao), '(ITEM SEM DESCRICAO)') AS produto,
                        COALESCE(NULLIF(MAX(p.unidade), ''), 'UN') AS unidade,
                        SUM(i.quantidade) AS quantidade,
                        COUNT(DISTINCT v.id) AS vendas,
                        SUM(i.subtotal) AS total,
                        SUM(i.quantidade * COALESCE(i.custo_unitario_venda, p.preco_custo, 0)) AS custo,
                        SUM(i.subtotal) - SUM(i.quantidade * COALESCE(i.custo_unitario_venda, p.preco_custo, 0)) AS lucro
                    FROM itens_venda i
                    INNER JOIN vendas v ON v.id = i.id_venda
                    LEFT JOIN produtos p ON p.id = i.id_produto
                    WHERE v.data_venda BETWEEN @ini AND @fim
                      AND UPPER(COALESCE(v.status, '')) <> 'CANCELADA'
                      AND (@busca = '' OR i.nome_produto LIKE @filtro OR p.descricao LIKE @filtro)
                    GROUP BY i.id_produto, CASE WHEN IFNULL(i.id_produto, 0) = 0 THEN i.nome_produto ELSE '' END
                    ORDER BY quantidade DESC, produto", con.con);
                // An empty search makes @busca = '' true, so every product is listed. Otherwise
                // the text may match anywhere in either name; for example, "caf" is bound as
                // "%caf%".
                string busca = txtBusca.Text.Trim();
                cmd.Parameters.AddWithValue("@ini", inicio.Date);
                // The end becomes 23:59:59 of the chosen day, so BETWEEN includes that day's
                // sales. An end of the 10th becomes the 10th at 23:59:59.
                cmd.Parameters.AddWithValue("@fim", fimSelecionado.Date.AddDays(1).AddSeconds(-1));
                cmd.Parameters.AddWithValue("@busca", busca);
                cmd.Parameters.AddWithValue("@filtro", "%" + busca + "%");

                var tabela = new DataTable();
                using (var da = new MySqlDataAdapter(cmd)) da.Fill(tabela);
                gridProdutos.ItemsSource = tabela.DefaultView;

                // This counts product rows, not units sold.
                lblQuantidadeTotal.Text = tabela.Rows.Count.ToString();
                // A NULL sum counts as zero in the totals.
                lblTotalVendido.Text = tabela.AsEnumerable().Sum(r => r["total"] == DBNull.Value ? 0m : Convert.ToDecimal(r["total"])).ToString("C2");
                lblLucroTotal.Text = tabela.AsEnumerable().Sum(r => r["lucro"] == DBNull.Value ? 0m : Convert.ToDecimal(r["lucro"])).ToString("C2");
            }
            catch (Exception ex)
            {
                // Any failure, the column check included, is reported in a message instead of
                // leaving the window.
                MensagemBox.Show("Erro ao gerar o relatório de produtos vendidos: " + ex.Message, "Produtos Vendidos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success and after failure, so the connection is closed at the end of
                // every run.
                con.FecharConexao();
            }
        }
    }
}
