/*
 * A CEST lookup dialog that, on load and on every keystroke, queries the cest table for codes or
 * descriptions containing the typed text and shows at most 100 rows ordered by code. A
 * double-click or Enter on a row stores its code in CestSelecionado and closes with a true result;
 * Escape closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;

namespace Pdv_2._0
{
    public partial class FrmPesquisaCest : Window
    {
        private readonly Conexao con = new Conexao();

        /// <summary>
        /// Stays empty unless a row was chosen, so callers should read it only after a true dialog
        /// result.
        /// </summary>
        public string CestSelecionado { get; private set; } = "";

        public FrmPesquisaCest()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty search becomes the pattern "%%", which matches every row, so the first 100
            // codes are listed at start.
            ListarCest("");
            txtBuscar.Focus();
        }

        private void txtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            ListarCest(txtBuscar.Text);
        }

        private void ListarCest(string busca)
        {
            try
            {
                // The connection is opened per search and closed in finally, even when the query
                // fails.
                con.AbrirConexao();

                MySqlCommand cmd = new MySqlCommand(
                    "SELECT cest, descricao FROM cest " +
                    "WHERE cest LIKE @busca OR descricao LIKE @busca " +
                    "ORDER BY cest ASC LIMIT 100",
                    con.con);
                // The text is wrapped in wildcards; any "%" or "_" the user types still acts as a
                // LIKE wildcard.
                cmd.Parameters.AddWithValue("@busca", "%" + busca + "%");

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                System.Data.DataTable dt = new System.Data.DataTable();
                da.Fill(dt);

                gridCest.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao pesquisar CEST: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void gridCest_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelecionarEFechar();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
            }
            else if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops the grid's own Enter navigation from moving the
                // selection before it is read.
                e.Handled = true;
                SelecionarEFechar();
            }
            else if (e.Key == Key.Down && txtBuscar.IsFocused)
            {
                // Down from the search box moves focus into the grid and selects the first row,
                // allowing selection without the mouse.
                gridCest.Focus();
                if (gridCest.Items.Count > 0)
                    gridCest.SelectedIndex = 0;
            }
        }

        private void SelecionarEFechar()
        {
            // With no row selected, Enter or double-click does nothing and the dialog stays open.
            if (gridCest.SelectedItem != null)
            {
                System.Data.DataRowView row = (System.Data.DataRowView)gridCest.SelectedItem;
                CestSelecionado = row["cest"]?.ToString() ?? "";
                DialogResult = true;
            }
        }
    }
}
