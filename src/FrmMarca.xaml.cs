using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using MySqlConnector;

namespace Pdv_2._0
{
    /// <summary>
    /// Brand picker for the product form: lists, adds and removes rows of marcas (the table
    /// FrmProduto creates when it loads, before this picker can open) and hands the chosen name
    /// back in NomeMarcaSelecionada.
    /// </summary>
    public partial class FrmMarca : Window
    {
        /// <summary>
        /// One connection object serves every operation here; each method opens it inside try and
        /// closes it in finally, so it is not left open between clicks.
        /// </summary>
        private readonly Conexao con = new Conexao();

        /// <summary>
        /// Stays empty unless a row is confirmed, so closing with Esc or the close button hands
        /// back an empty name.
        /// </summary>
        public string NomeMarcaSelecionada { get; private set; } = "";

        public FrmMarca()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Listar();
            txtNome.Focus();
        }

        /// <summary>
        /// Rebinds the grid to a fresh table on every call. When a name is given, the row with
        /// exactly that text (ordinal, case-sensitive) is selected and scrolled into view. Saved
        /// names are upper case, so callers must pass the upper-cased name.
        /// </summary>
        private void Listar(string? selecionar = null)
        {
            try
            {
                con.AbrirConexao();
                var da = new MySqlDataAdapter("SELECT id, nome FROM marcas ORDER BY nome ASC", con.con);
                var dt = new DataTable();
                da.Fill(dt);
                grid.ItemsSource = dt.DefaultView;

                if (!string.IsNullOrEmpty(selecionar))
                {
                    foreach (DataRowView item in grid.Items)
                    {
                        if (string.Equals(item["nome"]?.ToString(), selecionar, StringComparison.Ordinal))
                        {
                            grid.SelectedItem = item;
                            grid.ScrollIntoView(item);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao listar marcas: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            grid.SelectedItem = null;
            txtNome.Clear();
            txtNome.Focus();
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed and upper-cased first, so " nike" and "NIKE" are stored as the same text.
            string nome = txtNome.Text.Trim().ToUpper();
            if (string.IsNullOrWhiteSpace(nome))
            {
                MensagemBox.Show("Por favor, informe o nome da marca!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return;
            }

            try
            {
                con.AbrirConexao();
                using var cmd = new MySqlCommand("INSERT IGNORE INTO marcas (nome) VALUES (@nome)", con.con);
                cmd.Parameters.AddWithValue("@nome", nome);
                // With INSERT IGNORE an ignored row affects 0 rows, and that result is what
                // reports the brand as already registered.
                if (cmd.ExecuteNonQuery() == 0)
                    MensagemBox.Show("Esta marca já está cadastrada!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                // On error the typed name stays in the box and the list is not reloaded.
                return;
            }
            finally { con.FecharConexao(); }

            txtNome.Clear();
            // Also runs after a duplicate, which then selects the existing row.
            Listar(nome);
            grid.Focus();
        }

        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected row the click does nothing.
            if (grid.SelectedItem is not DataRowView drv) return;

            if (MensagemBox.Show("Deseja realmente excluir esta marca?\n\nOs produtos já cadastrados mantêm o nome da marca.",
                    "Confirmar Exclusão", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                con.AbrirConexao();
                using var cmd = new MySqlCommand("DELETE FROM marcas WHERE id = @id", con.con);
                cmd.Parameters.AddWithValue("@id", Convert.ToInt32(drv["id"]));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível excluir a marca: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }

            // Reloads even when the delete failed, which clears the selection.
            Listar();
        }

        private void btnSelecionar_Click(object sender, RoutedEventArgs e) => ConfirmarSelecao();

        private void btnFechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Setting DialogResult closes the dialog. With no selected row nothing happens and the
        /// window stays open.
        /// </summary>
        private void ConfirmarSelecao()
        {
            if (grid.SelectedItem is DataRowView drv)
            {
                NomeMarcaSelecionada = drv["nome"]?.ToString() ?? string.Empty;
                DialogResult = true;
            }
        }

        private void grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in preview so the grid's own Enter handling cannot move the selection before
            // it is read.
            if (e.Key == Key.Enter) { e.Handled = true; ConfirmarSelecao(); }
        }

        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ConfirmarSelecao();

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            // Enter in the name box saves instead of confirming a selection.
            if (e.Key == Key.Enter && Keyboard.FocusedElement == txtNome)
            {
                e.Handled = true;
                btnSalvar_Click(btnSalvar, new RoutedEventArgs());
            }
        }
    }
}
