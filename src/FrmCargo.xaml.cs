/*
 * Keeps the cargos table in step with a window. All rows are listed in a grid, new names are
 * inserted, and the selected row can be renamed or deleted. Every database method opens the shared
 * Conexao wrapper and closes it in its finally block. Picking a grid row copies its id and name
 * into id, txtNome and NomeAntigo, and edit and delete act on those values. The editando flag
 * turns the Edit button into a two-step toggle: the first click unlocks txtNome, and the second
 * calls SalvarEdicao to write the change.
 */
using System;
using Pdv_2._0.Services;
using MySqlConnector;
using System.Data;
using System.Windows;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmCargo : Window
    {
        /// <summary>
        /// One connection wrapper serves every query; each handler opens it and closes it in its
        /// finally block, so it is held only while that handler runs.
        /// </summary>
        private readonly Conexao con = new Conexao();
        private MySqlCommand cmd;
        private string sql = string.Empty;
        /// <summary>
        /// Database id of the row picked in the grid, kept as text; empty means nothing is
        /// selected, which Editar_Click checks before entering edit mode.
        /// </summary>
        private string id = "";
        /// <summary>
        /// True between the first and second click of the Edit button; Editar_Click uses it to
        /// choose between unlocking the field and calling SalvarEdicao, and AtualizarBotaoEditar
        /// reads it to style the button.
        /// </summary>
        private bool editando;

        /// <summary>
        /// Name the selected row had when it was picked. SalvarEdicao compares against it to decide
        /// whether a uniqueness check is needed, and restores it on a collision. Excluir_Click
        /// shows it in the confirmation.
        /// </summary>
        public string NomeAntigo { get; private set; } = string.Empty;

        public FrmCargo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The grid is filled before the field is locked, so the window opens read-only until New
        /// or a row selection.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Listar();
            DesabilitarCampos();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter inside a text box moves focus to Save instead of typing on; this applies only
            // while Save is enabled, that is, while entering a new name.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is System.Windows.Controls.TextBox && btnSalvar.IsEnabled)
            {
                btnSalvar.Focus();
            }
        }

        private void Listar()
        {
            try
            {
                con.AbrirConexao();
                // The whole grid is rebuilt from the table, sorted by name, after each insert,
                // update and delete.
                sql = "SELECT * FROM cargos ORDER BY cargo ASC";

                cmd = new MySqlCommand(sql, con.con);
                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                // The grid's rows are DataRowView items of this view, which is how
                // grid_SelectionChanged reads the id and cargo columns back.
                grid.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao listar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void Novo_Click(object sender, RoutedEventArgs e)
        {
            // Any edit in progress is dropped and the Edit button restyled before the field is
            // cleared and unlocked for a fresh name.
            editando = false;
            AtualizarBotaoEditar();
            LimparCampos();
            HabilitarCampos();
            // HabilitarCampos enables Save and disables New; Edit and Delete are turned off here
            // so the new entry cannot act on a previously selected row.
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            txtNome.Focus();
        }

        private void Salvar_Click(object sender, RoutedEventArgs e)
        {
            // A name made only of spaces counts as empty.
            if (txtNome.Text.Trim() == "")
            {
                MensagemBox.Show("Preencha o Nome do Cargo!", "Cadastro", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return;
            }

            try
            {
                con.AbrirConexao();

                // The duplicate check runs on the same open connection before the insert, using
                // the trimmed text as typed.
                MySqlCommand cmdVerificacao = new MySqlCommand("SELECT count(*) FROM cargos WHERE cargo = @cargo", con.con);
                cmdVerificacao.Parameters.AddWithValue("@cargo", txtNome.Text.Trim());
                object resultado = cmdVerificacao.ExecuteScalar();
                // A null or DBNull result is read as zero, so Convert only sees an actual count.
                int existe = resultado == null || resultado == DBNull.Value ? 0 : Convert.ToInt32(resultado);

                if (existe > 0)
                {
                    MensagemBox.Show("O cargo '" + txtNome.Text + "' já existe!", "Cadastro", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtNome.Focus();
                    // Returning here still runs the finally block, so the connection is closed.
                    return;
                }

                sql = "INSERT INTO cargos (cargo) VALUES (@cargo)";

                cmd = new MySqlCommand(sql, con.con);
                // The name is stored trimmed and upper-cased: "  gerente " becomes "GERENTE".
                cmd.Parameters.AddWithValue("@cargo", txtNome.Text.Trim().ToUpper());

                cmd.ExecuteNonQuery();
                MensagemBox.Show("Cargo salvo com sucesso!", "Cadastro", MessageBoxButton.OK, MessageBoxImage.None);

                // After the insert the list is reloaded and the form returns to idle: field
                // cleared and locked, only New enabled.
                Listar();
                LimparCampos();
                editando = false;
                AtualizarBotaoEditar();
                DesabilitarCampos();
                btnNovo.IsEnabled = true;
                btnSalvar.IsEnabled = false;
                btnEditar.IsEnabled = false;
                btnExcluir.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void Editar_Click(object sender, RoutedEventArgs e)
        {
            // Second click of the toggle: while editando is true the button acts as confirm and
            // hands off to SalvarEdicao.
            if (editando)
            {
                SalvarEdicao();
                return;
            }

            // id is filled only by grid_SelectionChanged, so this blocks editing when no row has
            // been picked or after LimparCampos cleared it.
            if (string.IsNullOrWhiteSpace(id))
            {
                MensagemBox.Show("Selecione um cargo para editar.", "Cadastro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            editando = true;
            HabilitarCampos();
            // Save stays off during an edit; the change is committed only through the Edit button,
            // whose label AtualizarBotaoEditar switches to confirm.
            btnSalvar.IsEnabled = false;
            btnEditar.IsEnabled = true;
            btnExcluir.IsEnabled = false;
            AtualizarBotaoEditar();
            txtNome.Focus();
            txtNome.SelectAll();
        }

        private void SalvarEdicao()
        {
            if (txtNome.Text.Trim() == "")
            {
                MensagemBox.Show("Preencha o Nome do Cargo!", "Cadastro", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return;
            }

            try
            {
                con.AbrirConexao();

                // The uniqueness query runs only when the name really changes, compared
                // case-insensitively. For example, renaming "CAIXA" to "caixa" skips the query and
                // stores "CAIXA" again.
                if (txtNome.Text.Trim().ToUpper() != NomeAntigo.ToUpper())
                {
                    MySqlCommand cmdVerificacao = new MySqlCommand(
                        "SELECT * FROM cargos WHERE cargo = @cargo", con.con);
                    cmdVerificacao.Parameters.AddWithValue("@cargo", txtNome.Text.Trim());

                    // ExecuteScalar gives the first column of the first matching row, so any
                    // non-null result means a row with that name exists.
                    object resultado = cmdVerificacao.ExecuteScalar();

                    if (resultado != null && resultado != DBNull.Value)
                    {
                        MensagemBox.Show("O cargo '" + txtNome.Text + "' já existe!",
                            "Cargos", MessageBoxButton.OK, MessageBoxImage.Error);
                        // On a collision the field reverts to the selected row's name while edit
                        // mode stays active, so the user can type another name or confirm the
                        // original.
                        txtNome.Text = NomeAntigo;
                        txtNome.Focus();
                        return;
                    }
                }

                sql = "UPDATE cargos SET cargo = @cargo WHERE id = @id";
                cmd = new MySqlCommand(sql, con.con);
                // Parameters bind by name, so the order they are added in does not matter.
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@cargo", txtNome.Text.Trim().ToUpper());
                cmd.ExecuteNonQuery();

                MensagemBox.Show("Cargo editado com sucesso!", "Registro", MessageBoxButton.OK, MessageBoxImage.None);
                Listar();
                // On success the toggle is reset before LimparCampos clears id, returning the form
                // to idle.
                editando = false;
                AtualizarBotaoEditar();
                DesabilitarCampos();
                LimparCampos();
                btnNovo.IsEnabled = true;
                btnEditar.IsEnabled = false;
                btnExcluir.IsEnabled = false;
                btnSalvar.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao editar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void Excluir_Click(object sender, RoutedEventArgs e)
        {
            // The prompt shows NomeAntigo, the name from the grid selection, not whatever is
            // currently in txtNome.
            if (MensagemBox.Show($"Deseja realmente excluir o cargo: {NomeAntigo}?", "Confirmar Exclusão", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    con.AbrirConexao();
                    sql = "DELETE FROM cargos WHERE id = @id";

                    cmd = new MySqlCommand(sql, con.con);
                    cmd.Parameters.AddWithValue("@id", id);

                    cmd.ExecuteNonQuery();
                    MensagemBox.Show("Cargo deletado com sucesso!", "Cadastro", MessageBoxButton.OK, MessageBoxImage.None);

                    Listar();
                    LimparCampos();
                    DesabilitarCampos();
                    btnNovo.IsEnabled = true;
                    btnSalvar.IsEnabled = false;
                    btnEditar.IsEnabled = false;
                    btnExcluir.IsEnabled = false;
                }
                catch
                {
                    // Any failure of the delete lands here with this fixed warning; the exception
                    // text is not shown.
                    MensagemBox.Show("Erro ao excluir! Este cargo já deve estar sendo usado no cadastro de algum funcionário.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally { con.FecharConexao(); }
            }
        }

        /// <summary>
        /// Enters input mode: the field and Save are unlocked, and New stays locked until a save or
        /// a new row selection re-enables it.
        /// </summary>
        private void HabilitarCampos()
        {
            btnSalvar.IsEnabled = true;
            txtNome.IsEnabled = true;
            btnNovo.IsEnabled = false;
        }

        /// <summary>
        /// Edit, Delete and New are left as they are; each caller sets those itself.
        /// </summary>
        private void DesabilitarCampos()
        {
            txtNome.IsEnabled = false;
            btnSalvar.IsEnabled = false;
        }

        private void AtualizarBotaoEditar()
        {
            // Text, color and tooltip all follow editando, so this is called after every change to
            // that flag; the colors are hex strings turned into brushes by AppTemaService.Brush.
            btnEditar.Content = editando ? "✔ Confirmar edição" : "✏️ Editar";
            btnEditar.Background = AppTemaService.Brush(editando ? "#10B981" : "#F59E0B");
            btnEditar.ToolTip = editando ? "Confirmar e gravar a edição (F4)" : "Editar o cargo selecionado (F4)";
        }

        private void LimparCampos()
        {
            txtNome.Clear();
            // Clearing id makes Editar_Click refuse until a row is picked again.
            id = "";
        }

        private void grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The pattern check skips events where the selection becomes null.
            if (grid.SelectedItem is DataRowView drv)
            {
                // Picking a row cancels any edit in progress without saving and locks the field
                // again.
                editando = false;
                AtualizarBotaoEditar();
                DesabilitarCampos();
                btnEditar.IsEnabled = true;
                btnExcluir.IsEnabled = true;
                btnNovo.IsEnabled = true;
                // Null cells become empty strings; NomeAntigo keeps the original name for the
                // rename check and the delete prompt.
                id = drv["id"]?.ToString() ?? string.Empty;
                txtNome.Text = drv["cargo"]?.ToString() ?? string.Empty;
                NomeAntigo = drv["cargo"]?.ToString() ?? string.Empty;
            }
        }
    }
}
