/*
 * Manages the categorias table and also serves as a picker dialog. Rows are listed in a grid, and
 * New or Edit unlocks txtNome. A single Save button inserts when idSelecionado is empty or updates
 * that id otherwise, after CategoriaJaExiste rules out a duplicate name. After a save the grid is
 * reloaded and the saved row is found by name and highlighted. Enter or a double-click on a row
 * stores its id and name in the public properties and sets DialogResult to true, which closes the
 * window for the caller.
 */
using System;
using Pdv_2._0.Services;
using MySqlConnector;
using System.Data;
using System.Windows;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmCategoria : Window
    {
        /// <summary>
        /// Shared connection wrapper; every database method here opens and closes it on its own.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Text form of the selected row's id; empty makes the next save an INSERT, filled makes it
        /// an UPDATE of that id.
        /// </summary>
        private string idSelecionado = "";

        // Propriedades para retornar a categoria selecionada
        public int IdCategoriaSelecionada { get; private set; }
        /// <summary>
        /// These are filled only by ConfirmarSelecao, just before DialogResult is set to true.
        /// </summary>
        public string NomeCategoriaSelecionada { get; private set; } = "";

        public FrmCategoria()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Listar();
            DesabilitarCampos();
        }

        // ==========================================
        // MÉTODOS DE LISTAGEM E DESTAQUE
        // ==========================================
        private void Listar()
        {
            try
            {
                con.AbrirConexao();
                // All categories are reloaded, sorted by name; btnSalvar_Click relies on this
                // fresh list to find the saved row.
                MySqlDataAdapter da = new MySqlDataAdapter("SELECT * FROM categorias ORDER BY nome ASC", con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);
                grid.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao listar categorias: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Setting the selection to null, as DesabilitarCampos and btnNovo_Click do, also
            // raises this event and is skipped here.
            if (grid.SelectedItem != null)
            {
                // The cast relies on the grid rows coming from the DataView bound in Listar.
                DataRowView drv = (DataRowView)grid.SelectedItem;
                idSelecionado = drv["id"]?.ToString() ?? string.Empty;
                txtNome.Text = drv["nome"]?.ToString() ?? string.Empty;

                // Trava os campos pois já existe algo selecionado
                txtNome.IsEnabled = false;
                // With a row selected the field is locked, Edit and Delete are available, and Save
                // stays off until Edit is pressed.
                btnNovo.IsEnabled = true;
                btnSalvar.IsEnabled = false;
                btnEditar.IsEnabled = true;
                btnExcluir.IsEnabled = true;
                btnCancelar.IsEnabled = true;
            }
        }

        // ==========================================
        // MÉTODOS CRUD (Botões)
        // ==========================================
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // Clearing idSelecionado is what makes the later save an INSERT.
            idSelecionado = "";
            txtNome.Clear();
            txtNome.IsEnabled = true;
            txtNome.Focus();

            btnNovo.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            // Clearing the selection fires grid_SelectionChanged, which ignores a null item, so
            // the unlocked field stays as set above.
            grid.SelectedItem = null;
        }

        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            // Edit keeps idSelecionado, so Save will run an UPDATE on this row.
            if (string.IsNullOrEmpty(idSelecionado)) return;

            txtNome.IsEnabled = true;
            txtNome.Focus();

            btnNovo.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // 1. Valida se o nome está vazio
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MensagemBox.Show("Por favor, informe o nome da categoria!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return;
            }

            // 2. Valida se a categoria já existe
            if (CategoriaJaExiste())
            {
                MensagemBox.Show("Esta categoria já está cadastrada!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                txtNome.SelectAll();
                return;
            }

            // For example, " bebidas " is stored as "BEBIDAS", and the same form is used to find
            // the row after the reload.
            string nomeDigitado = txtNome.Text.Trim().ToUpper();

            try
            {
                con.AbrirConexao();
                MySqlCommand cmd;

                // 3. Verifica se é Novo Cadastro ou Edição
                if (string.IsNullOrEmpty(idSelecionado))
                {
                    string sql = "INSERT INTO categorias (nome) VALUES (@nome)";
                    cmd = new MySqlCommand(sql, con.con);
                }
                else
                {
                    string sql = "UPDATE categorias SET nome = @nome WHERE id = @id";
                    cmd = new MySqlCommand(sql, con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                }

                // Both branches share @nome, so it is added once after the branch.
                cmd.Parameters.AddWithValue("@nome", nomeDigitado);
                cmd.ExecuteNonQuery();

                Listar();
                // DesabilitarCampos clears the id and the selection, so the loop below reselects
                // the saved row from the reloaded list.
                DesabilitarCampos();

                // 4. Procura a categoria salva na lista e faz o destaque
                foreach (DataRowView item in grid.Items)
                {
                    // The first row whose name equals the stored form is selected, which fires
                    // grid_SelectionChanged and reloads idSelecionado and the field from that row.
                    if (item["nome"].ToString() == nomeDigitado)
                    {
                        grid.SelectedItem = item;
                        grid.ScrollIntoView(item);
                        break;
                    }
                }

                grid.Focus(); // Move o foco para a grid para destacar a seleção
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless a row is selected.
            if (string.IsNullOrEmpty(idSelecionado)) return;

            MessageBoxResult resultado = MensagemBox.Show(
                "Deseja realmente excluir esta categoria?\n\nAtenção: Se houver produtos usando esta categoria, pode gerar inconsistências.",
                "Confirmar Exclusão", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (resultado == MessageBoxResult.Yes)
            {
                try
                {
                    con.AbrirConexao();
                    string sql = "DELETE FROM categorias WHERE id = @id";
                    MySqlCommand cmd = new MySqlCommand(sql, con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);

                    cmd.ExecuteNonQuery();
                    MensagemBox.Show("Categoria excluída com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);

                    Listar();
                    DesabilitarCampos();
                }
                catch (Exception ex)
                {
                    // Any error lands here, and the message includes the exception text.
                    MensagemBox.Show("Não foi possível excluir a categoria.\nEla provavelmente está vinculada a produtos cadastrados.\n\nDetalhes técnicos: " + ex.Message, "Erro de Restrição", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally { con.FecharConexao(); }
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false to the caller.
            this.Close();
        }

        // ==========================================
        // AUXILIARES
        // ==========================================
        private void DesabilitarCampos()
        {
            // Returns to idle: id cleared, field emptied and locked, only New and Cancel enabled,
            // and the selection removed.
            idSelecionado = "";
            txtNome.Clear();
            txtNome.IsEnabled = false;
            btnNovo.IsEnabled = true;
            btnSalvar.IsEnabled = false;
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            grid.SelectedItem = null;
        }

        /// <summary>
        /// Returns true when another row already holds the upper-cased name; any exception is
        /// swallowed and yields false, so the save goes on.
        /// </summary>
        private bool CategoriaJaExiste()
        {
            bool existe = false;
            try
            {
                con.AbrirConexao();

                // Procura se o nome já existe, ignorando o registro atual (caso esteja no modo edição)
                string sql = "SELECT COUNT(*) FROM categorias WHERE nome = @nome AND id <> @id";
                MySqlCommand cmd = new MySqlCommand(sql, con.con);

                cmd.Parameters.AddWithValue("@nome", txtNome.Text.Trim().ToUpper());
                // With no selection, id 0 is sent. In edit mode the row's own id is excluded, so
                // resaving "BEBIDAS" on its own row is not a duplicate.
                cmd.Parameters.AddWithValue("@id", string.IsNullOrEmpty(idSelecionado) ? 0 : Convert.ToInt32(idSelecionado));

                // Any count above zero marks a duplicate.
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                {
                    existe = true;
                }
            }
            catch
            {
                // Se der erro técnico, deixa passar
            }
            finally { con.FecharConexao(); }

            return existe;
        }

        // ==========================================
        // NAVEGAÇÃO, TECLADO E SELEÇÃO
        // ==========================================
        private void ConfirmarSelecao()
        {
            // Without a selected row nothing happens and the window stays open.
            if (grid.SelectedItem != null)
            {
                DataRowView drv = (DataRowView)grid.SelectedItem;
                // The id cell is converted to int for IdCategoriaSelecionada.
                IdCategoriaSelecionada = Convert.ToInt32(drv["id"]);
                NomeCategoriaSelecionada = drv["nome"]?.ToString() ?? string.Empty;

                // On a window opened with ShowDialog, setting DialogResult closes it and makes
                // ShowDialog return true.
                this.DialogResult = true; // <--- Avisa a tela anterior: "Deu certo, fechei!"
            }
        }

        private void grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling Enter here stops the grid's default move to the next row, so Enter picks
            // the current row.
            if (e.Key == Key.Enter) { e.Handled = true; ConfirmarSelecao(); }
        }

        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConfirmarSelecao();
        }

        // Atalhos gerais da Janela
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Esc fecha a janela
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                this.Close();
                return;
            }

            if (e.Key == Key.Enter)
            {
                // A focused button handles Enter on its own, so the window does nothing more.
                if (Keyboard.FocusedElement is System.Windows.Controls.Button) return;

                if (Keyboard.FocusedElement == txtNome && btnSalvar.IsEnabled)
                {
                    // Raising ClickEvent runs btnSalvar_Click as if the button were clicked; this
                    // happens only while Save is enabled, that is, in New or Edit mode.
                    btnSalvar.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
