/*
 * Manages a MySQL table of CEST codes with descriptions from a WPF window, and bulk-imports codes
 * from a delimited text file. Selecting a grid row copies its id and code into the window's
 * fields, which Editar and Excluir then act on. FinalizarOperacao returns the window to its idle
 * state after each completed or cancelled action. Each database action opens the shared connection
 * and closes it in a finally block. RegistroJaExiste and PassarParametros run inside that open
 * connection and use the shared command, so callers must open the connection and create the
 * command first.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MySqlConnector;
using Microsoft.Win32;

namespace Pdv_2._0
{
    public partial class FrmCest : Window
    {
        /// <summary>
        /// One connection wrapper is shared by every query here; each method opens it on entry and
        /// closes it in its finally block.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Shared command field: PassarParametros adds parameters to whatever command is stored
        /// here, so a method must assign it before calling that helper.
        /// </summary>
        private MySqlCommand cmd;
        private string sql = string.Empty;

        // Variáveis para guardar o registo selecionado na grid
        private string idSelecionado = string.Empty;
        /// <summary>
        /// Code as loaded from the selected row. Editar uses it to skip the duplicate check when
        /// the code is unchanged and to restore the field after a clash. Excluir shows it in the
        /// confirmation prompt.
        /// </summary>
        private string cestAntigo = string.Empty;

        public FrmCest()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The grid is filled before the button state is reset, so the window opens showing
            // every row.
            Listar();
            FinalizarOperacao();

            // Clicking or focusing the CEST box selects its whole text, so typing replaces the old
            // code.
            txtCest.GotFocus += JogarCursorParaInicio;
            txtCest.PreviewMouseLeftButtonUp += JogarCursorParaInicio;
        }

        // --- LISTAR E PESQUISAR ---
        private void Listar()
        {
            try
            {
                con.AbrirConexao();
                // Results are sorted by code, the same order the search uses, so filtering does
                // not reshuffle rows.
                sql = "SELECT * FROM cest ORDER BY cest ASC";
                cmd = new MySqlCommand(sql, con.con);
                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // Binding a DataView makes each grid item a DataRowView, which
                // grid_SelectionChanged depends on.
                grid.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao listar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Runs a query on every keystroke. With empty text the pattern is "%%", which matches
        /// every row whose cest or descricao is not null, so clearing the box restores the full
        /// list.
        /// </summary>
        private void txtBuscar_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Errors are swallowed, so a failed search leaves the grid showing its previous
            // contents.
            try
            {
                con.AbrirConexao();
                sql = "SELECT * FROM cest WHERE cest LIKE @busca OR descricao LIKE @busca ORDER BY cest ASC";
                cmd = new MySqlCommand(sql, con.con);
                // The user's text is wrapped in % wildcards. Typing "0100" matches any code or
                // description containing that substring; a typed % or _ also acts as a wildcard.
                cmd.Parameters.AddWithValue("@busca", "%" + txtBuscar.Text + "%");

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                grid.ItemsSource = dt.DefaultView;
            }
            catch
            {
                // Ignora erros de digitação temporários
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void grid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Reloading ItemsSource clears the selection and raises this event with no row, so
            // that case is ignored.
            if (grid.SelectedItem is not DataRowView row)
                return;

            // HabilitarCampos is followed at the end by DesabilitarCamposApenasTexto, so both
            // boxes end disabled and the row is shown read-only until Editar is pressed.
            HabilitarCampos();
            btnSalvar.IsEnabled = false;
            btnEditar.IsEnabled = true;
            btnExcluir.IsEnabled = true;
            btnNovo.IsEnabled = true;
            btnEditar.Content = "✏️ Editar";

            // A DBNull value gives an empty string through ToString, so the fields never receive
            // null.
            idSelecionado = row["id"]?.ToString() ?? string.Empty;
            txtCest.Text = row["cest"]?.ToString() ?? string.Empty;
            txtDescricao.Text = row["descricao"]?.ToString() ?? string.Empty;
            cestAntigo = row["cest"]?.ToString() ?? string.Empty;
            DesabilitarCamposApenasTexto();
        }

        // --- BOTÕES CRUD ---
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // LimparCampos also empties idSelecionado, which makes Editar and Excluir return at
            // once until a row is selected again.
            LimparCampos();
            HabilitarCampos();
            btnNovo.IsEnabled = false; btnCancelar.IsEnabled = true; btnSalvar.IsEnabled = true;
            txtCest.Focus();
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before the connection is opened, so empty fields never reach the
            // database.
            if (!ValidarCampos()) return;
            try
            {
                con.AbrirConexao();
                // The check uses the trimmed code, the same value PassarParametros stores. The
                // early return still reaches finally and closes the connection.
                if (RegistroJaExiste(txtCest.Text.Trim()))
                {
                    MensagemBox.Show("Este código CEST já está registado no sistema!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtCest.Focus();
                    return;
                }

                sql = @"INSERT INTO cest (cest, descricao) VALUES (@cest, @descricao)";
                cmd = new MySqlCommand(sql, con.con);
                // The INSERT command must be assigned before this call, because the helper fills
                // the shared cmd field.
                PassarParametros();
                cmd.ExecuteNonQuery();

                MensagemBox.Show("Registo guardado com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                FinalizarOperacao();
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Works in two steps, with txtCest.IsEnabled as the mode flag. The first click enables the
        /// fields and relabels the button. The second click validates and saves.
        /// </summary>
        private void btnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado)) return;

            if (!txtCest.IsEnabled)
            {
                HabilitarCampos(); btnSalvar.IsEnabled = false; btnNovo.IsEnabled = false; btnExcluir.IsEnabled = false;
                txtDescricao.Focus();
                btnEditar.Content = "✔️ Confirmar (F4)";
                return;
            }

            if (!ValidarCampos()) return;
            try
            {
                con.AbrirConexao();
                // The duplicate check is skipped when the code is unchanged. Example: editing
                // 0100100 and keeping that code runs no check; changing it to a code already in
                // the table shows the warning and restores 0100100.
                if (txtCest.Text.Trim() != cestAntigo && RegistroJaExiste(txtCest.Text.Trim()))
                {
                    MensagemBox.Show("Já existe outro registo com este código CEST!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtCest.Text = cestAntigo;
                    txtCest.Focus();
                    return;
                }

                sql = @"UPDATE cest SET cest=@cest, descricao=@descricao WHERE id=@id";
                cmd = new MySqlCommand(sql, con.con);
                PassarParametros();
                // @id is added after PassarParametros because that helper clears all parameters
                // first.
                cmd.Parameters.AddWithValue("@id", idSelecionado);
                cmd.ExecuteNonQuery();

                MensagemBox.Show("Registo atualizado com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                FinalizarOperacao();
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao editar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado)) return;

            // Deletion proceeds only on Yes; any other answer leaves the record and the window
            // state unchanged.
            if (MensagemBox.Show($"Deseja realmente excluir o código CEST {cestAntigo}?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Any failure, for example a row still referenced elsewhere, falls into the
                // generic warning below, and the selection is kept.
                try
                {
                    con.AbrirConexao();
                    sql = "DELETE FROM cest WHERE id = @id";
                    cmd = new MySqlCommand(sql, con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                    cmd.ExecuteNonQuery();
                    MensagemBox.Show("Registo excluído com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                    FinalizarOperacao();
                }
                catch { MensagemBox.Show("Erro ao excluir! Este código pode estar a ser utilizado nalgum produto.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); }
                finally { con.FecharConexao(); }
            }
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e) => FinalizarOperacao();

        // --- VALIDAÇÕES E AUXILIARES ---
        private bool ValidarCampos()
        {
            // Whitespace-only text counts as empty. Focus moves to the first failing box, and the
            // code is checked before the description.
            if (string.IsNullOrWhiteSpace(txtCest.Text)) { MensagemBox.Show("O campo Código CEST é obrigatório!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning); txtCest.Focus(); return false; }
            if (string.IsNullOrWhiteSpace(txtDescricao.Text)) { MensagemBox.Show("O campo Descrição é obrigatório!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning); txtDescricao.Focus(); return false; }
            return true;
        }

        private bool RegistroJaExiste(string cestConsulta)
        {
            // Uses the connection already opened by the caller and counts exact matches. Any count
            // above zero means the code is taken.
            MySqlCommand cmdTeste = new MySqlCommand("SELECT count(*) FROM cest WHERE cest = @c", con.con);
            cmdTeste.Parameters.AddWithValue("@c", cestConsulta);
            return Convert.ToInt32(cmdTeste.ExecuteScalar()) > 0;
        }

        private void PassarParametros()
        {
            // Clearing first keeps this helper from adding the same parameters twice to the
            // command.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@cest", txtCest.Text.Trim());
            // The description is stored upper-cased using the current culture; the code is only
            // trimmed.
            cmd.Parameters.AddWithValue("@descricao", txtDescricao.Text.Trim().ToUpper());
        }

        /// <summary>
        /// Shared reset after save, edit, delete and cancel: it reloads the grid, clears the fields
        /// and locks them, and leaves only Novo enabled.
        /// </summary>
        private void FinalizarOperacao()
        {
            Listar();
            LimparCampos();
            DesabilitarCamposApenasTexto();
            btnNovo.IsEnabled = true;
            btnSalvar.IsEnabled = false;
            btnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnEditar.Content = "✏️ Editar (F4)";
        }

        private void LimparCampos()
        {
            txtCest.Clear();
            txtDescricao.Clear();
            // Emptying the id makes the early returns in Editar and Excluir fire until a new row
            // is chosen.
            idSelecionado = string.Empty;
            cestAntigo = string.Empty;
        }

        private void HabilitarCampos() { txtCest.IsEnabled = true; txtDescricao.IsEnabled = true; }

        private void DesabilitarCamposApenasTexto()
        {
            txtCest.IsEnabled = false;
            txtDescricao.IsEnabled = false;
        }

        private void JogarCursorParaInicio(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb)
            {
                // Deferred through the dispatcher so the selection is applied after the TextBox
                // finishes its own focus or mouse handling, which would otherwise place the caret
                // and drop the selection.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb.SelectionStart = 0;
                    tb.SelectionLength = tb.Text.Length;
                }));
            }
        }

        // --- NAVEGAÇÃO POR ENTER E ATALHOS ---
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter moves focus like Tab, and Shift+Enter moves it backwards.
            if (e.Key == Key.Enter)
            {
                if (Keyboard.FocusedElement is not FrameworkElement element)
                    return;

                // Buttons and multi-line boxes keep their normal Enter behaviour.
                if (element is System.Windows.Controls.Button) return;
                if (element is System.Windows.Controls.TextBox tb && tb.AcceptsReturn) return;

                // In the grid, Enter selects the first row if none is selected, which runs
                // SelectionChanged and enables Editar. It then triggers Editar's first step,
                // unlocking the fields.
                if (grid.IsKeyboardFocusWithin)
                {
                    if (grid.SelectedItem == null && grid.Items.Count > 0)
                        grid.SelectedIndex = 0;

                    if (btnEditar.IsEnabled)
                        btnEditar_Click(btnEditar, new RoutedEventArgs());

                    e.Handled = true;
                    return;
                }

                e.Handled = true;
                FocusNavigationDirection direcao = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift
                    ? FocusNavigationDirection.Previous
                    : FocusNavigationDirection.Next;

                element.MoveFocus(new TraversalRequest(direcao));
            }

            // F2 opens a new record only when Novo is enabled, so it cannot interrupt an edit in
            // progress.
            if (e.Key == Key.F2 && btnNovo.IsEnabled)
            {
                btnNovo_Click(sender, e);
                e.Handled = true;
            }
            if (e.Key == Key.F5)
            {
                txtBuscar.Focus();
                txtBuscar.SelectAll();
                e.Handled = true;
            }
            // Escape always resets through FinalizarOperacao and discards unsaved changes.
            if (e.Key == Key.Escape)
            {
                btnCancelar_Click(sender, e);
                e.Handled = true;
            }
        }

        private void btnImportarCest_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Arquivo de Texto/CSV (*.txt;*.csv)|*.txt;*.csv|Todos os arquivos (*.*)|*.*";
            openFileDialog.Title = "Selecione a Tabela CEST";

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    var lines = System.IO.File.ReadAllLines(openFileDialog.FileName, System.Text.Encoding.UTF8);
                    // The first non-blank line is treated as the header candidate.
                    string linhaCabecalho = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? string.Empty;

                    string cabecalhoNormalizado = linhaCabecalho.Trim().ToLowerInvariant();
                    // Headers with these IBPT column names are rejected before anything is
                    // written.
                    if (cabecalhoNormalizado.Contains("nacionalfederal") ||
                        cabecalhoNormalizado.Contains("importadosfederal") ||
                        cabecalhoNormalizado.Contains("vigenciainicio"))
                    {
                        MensagemBox.Show("O arquivo selecionado é uma tabela IBPT/NCM, não uma tabela CEST.\n\nA TabelaIBPTax deve ser importada em Configuração Fiscal > Tributos Aproximados (IBPT). Ela não contém os códigos CEST e, por isso, não pode preencher esta grade.",
                            "Arquivo incompatível", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Detecta separador e coluna pelo cabeçalho real, quando ele existir.
                    char delimitador = linhaCabecalho.Contains(';') ? ';' : (linhaCabecalho.Contains('\t') ? '\t' : ',');
                    // The delimiter is chosen from the header: ';' first, then tab, otherwise
                    // comma. Example: "CEST;NCM;DESCRICAO" gives ';', colCest 0 and colDescricao
                    // 2.
                    string[] colunas = linhaCabecalho.Split(delimitador);
                    // Trimming the byte-order mark, spaces and quotes lets a quoted header or a
                    // header at the file start still match. The first column containing the text
                    // wins.
                    int colCest = Array.FindIndex(colunas, c => c.Trim(new[] { '\uFEFF', ' ', '"' }).Contains("CEST", StringComparison.OrdinalIgnoreCase));
                    int colDescricao = Array.FindIndex(colunas, c => c.Trim(new[] { '\uFEFF', ' ', '"' }).Contains("DESCRI", StringComparison.OrdinalIgnoreCase));

                    // Without a CEST header the code is read from column 0, and the first line
                    // itself is parsed as data.
                    bool temCabecalho = colCest >= 0;
                    if (colCest < 0)
                        colCest = 0;

                    con.AbrirConexao();

                    int inseridosUnicos = 0;
                    int linhasInvalidas = 0;
                    int codigosEncontrados = 0;

                    foreach (string linha in lines)
                    {
                        if (string.IsNullOrWhiteSpace(linha)) continue;
                        // Only lines identical to the header are skipped, so a repeated header
                        // elsewhere in the file is also dropped.
                        if (temCabecalho && string.Equals(linha, linhaCabecalho, StringComparison.Ordinal)) continue;

                        string[] p = linha.Split(delimitador);
                        // Lines with too few columns are skipped without being counted as invalid.
                        if (p.Length <= colCest) continue;

                        // If no description column was found, or the line is too short, the last
                        // column is used.
                        int colunaDescricao = colDescricao >= 0 && colDescricao < p.Length ? colDescricao : p.Length - 1;
                        // Non-digits are stripped: "01.001.00" becomes "0100100", which passes the
                        // seven-digit rule.
                        string cest = Regex.Replace(p[colCest], "[^0-9]", string.Empty);
                        string descricao = p[colunaDescricao].Trim('"').Trim().ToUpperInvariant();

                        if (cest.Length != 7 || string.IsNullOrWhiteSpace(descricao))
                        {
                            linhasInvalidas++;
                            continue;
                        }

                        codigosEncontrados++;
                        // The insert happens only if the code is absent, so it affects 1 row when
                        // new and 0 when present. A code repeated within the file is therefore
                        // counted as already existing.
                        using var insert = new MySqlCommand(@"INSERT INTO cest (cest, descricao)
                                                 SELECT @cod, @desc
                                                 WHERE NOT EXISTS (SELECT 1 FROM cest WHERE cest = @cod)", con.con);
                        insert.Parameters.AddWithValue("@cod", cest);
                        insert.Parameters.AddWithValue("@desc", descricao);
                        if (insert.ExecuteNonQuery() > 0) inseridosUnicos++;
                    }

                    // When no valid code is found the import stops here; finally still closes the
                    // connection and restores the cursor.
                    if (codigosEncontrados == 0)
                    {
                        MensagemBox.Show("Nenhum código CEST válido foi encontrado no arquivo.\n\nUse uma tabela que contenha a coluna CEST no formato 00.000.00 (sete dígitos) e uma coluna de descrição.",
                            "Tabela CEST", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The search is cleared so the reloaded grid shows every row, including new
                    // ones.
                    txtBuscar.Clear();
                    Listar();
                    // "Já existentes" is derived: with 10 codes found and 7 inserted, it shows 3.
                    MensagemBox.Show($"Importação concluída!\n\nCódigos CEST encontrados: {codigosEncontrados}\nNovos códigos adicionados: {inseridosUnicos}\nJá existentes: {codigosEncontrados - inseridosUnicos}\nLinhas inválidas: {linhasInvalidas}",
                        "Tabela CEST", MessageBoxButton.OK, MessageBoxImage.None);
                }
                catch (Exception ex) { MensagemBox.Show("Erro ao importar a tabela CEST: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
                finally 
                { 
                    // Runs on early returns and exceptions too, so the wait cursor never stays
                    // active.
                    con.FecharConexao(); 
                    Mouse.OverrideCursor = null; 
                }
            }
        }
    }
}
