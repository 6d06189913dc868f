/*
 * Product lookup dialog that filters products by description or barcode and reruns the query on
 * every text change. The chosen row's barcode goes to the public codigoSelecionado field, with
 * DialogResult true. Enter in the search box or grid, or a double-click, selects; the Down arrow
 * moves focus from the search box to the grid.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmConsultaProdutos : Window
    {
        /// <summary>
        /// A single Conexao is reused, opened and closed around each query.
        /// </summary>
        private Conexao con = new Conexao();

        /// <summary>
        /// Stays empty unless a row is chosen; the caller reads it after ShowDialog returns true.
        /// </summary>
        public string codigoSelecionado = "";

        public FrmConsultaProdutos()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty term becomes the pattern "%%", which lists every product.
            Listar("");
            txtPesquisar.Focus();
        }

        private void Listar(string busca)
        {
            // A null search becomes an empty string, which matches all products.
            string termoBusca = busca?.Trim() ?? "";

            try
            {
                con.AbrirConexao();

                string sql = @"SELECT id, codigo_barras, descricao, preco_venda, estoque 
                               FROM produtos 
                               WHERE descricao LIKE @busca OR codigo_barras LIKE @busca 
                               ORDER BY descricao ASC";

                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                // Wrapping the term matches it anywhere: typing arroz gives %arroz%. A % or _
                // typed by the user still acts as a LIKE wildcard.
                cmd.Parameters.AddWithValue("@busca", "%" + termoBusca + "%");

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                // Binding DefaultView makes each grid item a DataRowView, which SelecionarProduto
                // casts to.
                gridConsulta.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao buscar no banco: " + ex.Message, "Erro de Conexão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on error, so each query leaves the connection closed.
                con.FecharConexao();
            }
        }

        private void txtPesquisar_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Every keystroke triggers a full database query.
            Listar(txtPesquisar.Text);
        }

        private void SelecionarProduto()
        {
            if (gridConsulta.SelectedItem != null)
            {
                DataRowView item = (DataRowView)gridConsulta.SelectedItem;
                // A NULL barcode arrives as DBNull, whose ToString is empty, so the field ends up
                // "".
                codigoSelecionado = item["codigo_barras"]?.ToString() ?? "";

                // DialogResult true already closes the window.
                DialogResult = true;
                Close();
            }
        }

        private void txtPesquisar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SelecionarProduto();
            }
            else if (e.Key == Key.Down)
            {
                // Moves focus into the grid so the arrow keys can then pick a row.
                gridConsulta.Focus();
            }
        }

        private void gridConsulta_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Handled stops the DataGrid's default Enter behavior of moving to the next row
                // before the selection is read.
                e.Handled = true;
                SelecionarProduto();
            }
        }

        private void gridConsulta_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelecionarProduto();
        }
    }
}
