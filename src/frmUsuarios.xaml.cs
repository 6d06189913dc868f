/*
 * Manages login accounts in a WPF window: a grid of users, a form for login, password, access
 * level and linked employee, and a panel of permission checkboxes. Form state lives in the fields
 * idUsuarioSelecionado, usuarioSelecionadoAtivo and idFuncionarioOriginalSelecionado. Selecting a
 * grid row fills the form, and "new" resets it. Saving validates the form, writes the usuarios row
 * and then the permission list. Each database step opens the shared Conexao, runs its queries and
 * closes it in a finally block. The helpers that take a connection, or use con.con, expect it to
 * be already open.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0
{
    public partial class FrmUsuarios : Window
    {
        /// <summary>
        /// One shared connection wrapper for the whole window; each operation opens it and closes
        /// it in its own finally block.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Maps each permission key to the checkbox built for it, with keys compared
        /// case-insensitively; it is filled by MontarPainelPermissoes and read when permissions are
        /// shown or saved.
        /// </summary>
        private readonly Dictionary<string, CheckBox> checkPermissoes = new Dictionary<string, CheckBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 0 means the form is creating a new user; any positive value is the id of the grid row
        /// being edited, and it is also the id excluded from duplicate checks.
        /// </summary>
        private int idUsuarioSelecionado = 0;
        /// <summary>
        /// True only while GridUsuarios_SelectionChanged fills the form, so that
        /// CbFuncionario_SelectionChanged does not run its duplicate check or regenerate the login
        /// during that fill.
        /// </summary>
        private bool carregandoUsuarioSelecionado = false;
        /// <summary>
        /// Decides whether the deactivate button deactivates or reactivates, and sets its label and
        /// color.
        /// </summary>
        private bool usuarioSelecionadoAtivo = true;
        /// <summary>
        /// Employee linked to the selected user when it was loaded; picking that same employee
        /// again does not trigger login generation.
        /// </summary>
        private int idFuncionarioOriginalSelecionado = 0;

        public FrmUsuarios()
        {
            InitializeComponent();
            cbNivel.SelectionChanged += CbNivel_SelectionChanged;
            cbFuncionario.SelectionChanged += CbFuncionario_SelectionChanged;
        }

        /// <summary>
        /// The permission panel is built first so the checkboxes exist before any user or level
        /// applies permissions to them.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MontarPainelPermissoes();
            CarregarFuncionarios();
            CarregarUsuarios();
            cbFuncionario.Focus();
        }

        /// <summary>
        /// Fills the employee combo from all employees by name, with an extra row of id 0 at the
        /// top for an account with no employee.
        /// </summary>
        private void CarregarFuncionarios()
        {
            try
            {
                con.AbrirConexao();

                // Traz todos os funcionários ordenados por nome
                string sql = "SELECT id, nome FROM funcionarios ORDER BY nome ASC";

                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);

                // The id 0 row is the only choice that yields no link; BtnSalvar stores 0 as NULL
                // and accepts it only for the login "admin".
                DataRow rowNenhum = dt.NewRow();
                rowNenhum["id"] = 0;
                rowNenhum["nome"] = "Não Vinculado (somente admin)";
                dt.Rows.InsertAt(rowNenhum, 0);

                cbFuncionario.ItemsSource = dt.DefaultView;
                cbFuncionario.DisplayMemberPath = "nome";
                cbFuncionario.SelectedValuePath = "id";
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar lista de funcionários: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Reloads the user grid. A NULL ativo counts as active, active users sort first and then
        /// by login, and nivel 1, 2 and 3 are turned into readable labels.
        /// </summary>
        private void CarregarUsuarios()
        {
            try
            {
                con.AbrirConexao();
                UsuarioSenhaService.GarantirEstrutura(con.con);
                // Faz o LEFT JOIN com a tabela funcionários
                string sql = @"
                    SELECT 
                        u.id, 
                        u.nome, 
                        u.usuario AS login, 
                        u.nivel,
                        u.id_funcionario,
                        IFNULL(u.ativo, 1) AS ativo,
                        COALESCE(f.nome, 'Não Vinculado') AS nome_funcionario,
                        CASE 
                            WHEN u.nivel = 1 THEN '1 - Operador'
                            WHEN u.nivel = 2 THEN '2 - Gerente'
                            WHEN u.nivel = 3 THEN '3 - Administrador'
                            ELSE 'Desconhecido'
                        END AS nivel_acesso,
                        CASE WHEN IFNULL(u.ativo, 1) = 1 THEN 'Ativo' ELSE 'Desativado' END AS status_acesso
                    FROM usuarios u
                    LEFT JOIN funcionarios f ON u.id_funcionario = f.id
                    ORDER BY IFNULL(u.ativo, 1) DESC, u.usuario ASC";

                // The columns id, login, ativo, id_funcionario and nivel are read back by
                // GridUsuarios_SelectionChanged and SelecionarUsuarioNaGrade.
                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);

                gridUsuarios.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar usuários: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Returns false when no combo item is chosen or its value is not an integer. It returns
        /// true with 0 when the "not linked" row is chosen, so callers can tell "no choice" apart
        /// from "no employee".
        /// </summary>
        private bool ObterIdFuncionarioSelecionado(out int idFuncionario)
        {
            idFuncionario = 0;

            if (cbFuncionario.SelectedValue == null || cbFuncionario.SelectedValue == DBNull.Value)
            {
                return false;
            }

            return int.TryParse(cbFuncionario.SelectedValue.ToString(), out idFuncionario);
        }

        /// <summary>
        /// Reports whether some user other than the one being edited is already linked to the
        /// employee, and gives back that user's login; the connection must already be open.
        /// </summary>
        private bool FuncionarioJaPossuiUsuario(int idFuncionario, out string loginExistente)
        {
            loginExistente = string.Empty;
            if (!BuscarUsuarioVinculado(idFuncionario, idUsuarioSelecionado, out UsuarioVinculado? usuario) || usuario == null)
            {
                return false;
            }

            loginExistente = usuario.Login;
            return true;
        }

        /// <summary>
        /// Returns at most one linked user, preferring an active account and then the lowest id.
        /// The row with idUsuarioIgnorar is left out so an edited user never conflicts with itself.
        /// The connection must be open, and the reader is disposed when the method returns.
        /// </summary>
        private bool BuscarUsuarioVinculado(int idFuncionario, int idUsuarioIgnorar, out UsuarioVinculado? usuario)
        {
            usuario = null;
            string sql = @"
                SELECT id, usuario, IFNULL(ativo, 1) AS ativo
                FROM usuarios
                WHERE id_funcionario = @idFunc
                  AND id != @idUsr
                ORDER BY IFNULL(ativo, 1) DESC, id ASC
                LIMIT 1";

            using var cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@idFunc", idFuncionario);
            cmd.Parameters.AddWithValue("@idUsr", idUsuarioIgnorar);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                return false;
            }

            usuario = new UsuarioVinculado
            {
                Id = Convert.ToInt32(reader["id"]),
                Login = reader["usuario"]?.ToString() ?? string.Empty,
                Ativo = Convert.ToInt32(reader["ativo"]) == 1
            };
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: level, password for a new user, password match, employee
        /// chosen, login filled, admin-only unlinked rule, unique login, one user per employee.
        /// Only then does it insert or update and save the permissions, all on one open connection.
        /// </summary>
        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Reads whichever control is showing, masked or revealed, so the text typed in the
            // visible field is the one used.
            var senha = btnToggleSenha.IsChecked == true ? txtSenhaRevelada.Text : txtSenha.Password;
            var confirmacao = btnToggleConfirmaSenha.IsChecked == true ? txtConfirmaSenhaRevelada.Text : txtConfirmaSenha.Password;
            // Text in either box counts as a password change. When editing with both boxes blank,
            // the stored hash is kept.
            bool alterouSenha = !string.IsNullOrWhiteSpace(senha) || !string.IsNullOrWhiteSpace(confirmacao);

            if (cbNivel.SelectedIndex == -1)
            {
                MensagemBox.Show("Selecione o nível de permissão!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                cbNivel.Focus();
                return;
            }

            if (idUsuarioSelecionado == 0 && string.IsNullOrWhiteSpace(senha))
            {
                MensagemBox.Show("Informe uma senha para o novo usuário.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The raw strings are compared, so "abc" and "abc " do not match.
            if (alterouSenha && senha != confirmacao)
            {
                MensagemBox.Show("As senhas não coincidem!", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                con.AbrirConexao();
                UsuarioSenhaService.GarantirEstrutura(con.con);
                PermissaoService.GarantirEstrutura(con.con);

                // Combo index 0, 1, 2 becomes level 1 Operador, 2 Gerente, 3 Administrador, the
                // same numbers the grid query labels.
                int nivelPerm = cbNivel.SelectedIndex + 1;
                string login = txtLogin.Text.Trim();
                // The trimmed login is written back so the form shows exactly what is stored.
                txtLogin.Text = login;

                // Pega o ID da combobox, retornando 0 se for "Não Vinculado"
                if (!ObterIdFuncionarioSelecionado(out int idFunc))
                {
                    MensagemBox.Show("Selecione o funcionário primeiro.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbFuncionario.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(login))
                {
                    MensagemBox.Show("Informe o login do usuário.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtLogin.Focus();
                    return;
                }

                // An unlinked account is accepted only for the login "admin", in any letter case;
                // every other login must have an employee.
                if (idFunc == 0 && !login.Equals("admin", StringComparison.OrdinalIgnoreCase))
                {
                    MensagemBox.Show("Vincule este acesso a um funcionário. Apenas o usuário admin padrão pode ficar sem vínculo.",
                        "Acesso sem funcionário", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbFuncionario.Focus();
                    return;
                }

                // Uniqueness ignores case and surrounding spaces and skips the row being edited,
                // so "Admin " clashes with "admin".
                if (!LoginDisponivel(con.con, login, idUsuarioSelecionado))
                {
                    MensagemBox.Show("Este login já está sendo utilizado. Use outro nome de login para evitar acesso duplicado.",
                        "Login duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtLogin.Focus();
                    return;
                }

                // Enforces one account per employee; an id of 0 is skipped because any number of
                // accounts may lack an employee.
                if (idFunc > 0 && FuncionarioJaPossuiUsuario(idFunc, out string loginExistente))
                {
                    MensagemBox.Show($"Este funcionário já está vinculado ao login \"{loginExistente}\".\n\nCada funcionário pode ter apenas um acesso. Edite o acesso existente ou escolha outro funcionário.",
                        "Funcionário já vinculado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbFuncionario.Focus();
                    return;
                }

                using (MySqlCommand cmd = new MySqlCommand())
                {
                    cmd.Connection = con.con;
                    // Three statements: insert a new user with a hash, update with a new hash, or
                    // update without touching the password columns. Whenever a hash is written,
                    // the plain senha column is set to empty.
                    if (idUsuarioSelecionado == 0)
                    {
                        cmd.CommandText = "INSERT INTO usuarios (nome, usuario, senha, senha_hash, nivel, id_funcionario) VALUES (@nome, @login, '', @senhaHash, @nivel, @idFunc)";
                        cmd.Parameters.AddWithValue("@senhaHash", UsuarioSenhaService.CriarHash(senha));
                    }
                    else
                    {
                        if (alterouSenha)
                        {
                            cmd.CommandText = "UPDATE usuarios SET nome = @nome, usuario = @login, senha = '', senha_hash = @senhaHash, nivel = @nivel, id_funcionario = @idFunc WHERE id = @idUsr";
                            cmd.Parameters.AddWithValue("@idUsr", idUsuarioSelecionado);
                            cmd.Parameters.AddWithValue("@senhaHash", UsuarioSenhaService.CriarHash(senha));
                        }
                        else
                        {
                            cmd.CommandText = "UPDATE usuarios SET nome = @nome, usuario = @login, nivel = @nivel, id_funcionario = @idFunc WHERE id = @idUsr";
                            cmd.Parameters.AddWithValue("@idUsr", idUsuarioSelecionado);
                        }
                    }

                    // The nome column receives the login as well.
                    cmd.Parameters.AddWithValue("@nome", login);
                    cmd.Parameters.AddWithValue("@login", login);
                    cmd.Parameters.AddWithValue("@nivel", nivelPerm);
                    // The "not linked" choice, 0, is stored as NULL rather than 0.
                    cmd.Parameters.AddWithValue("@idFunc", idFunc == 0 ? (object)DBNull.Value : idFunc);

                    cmd.ExecuteNonQuery();

                    // A new row's id comes from LastInsertedId, because the permissions must be
                    // saved under the user id.
                    int idUsuarioAtual = idUsuarioSelecionado == 0 ? Convert.ToInt32(cmd.LastInsertedId) : idUsuarioSelecionado;
                    PermissaoService.SalvarPermissoesUsuario(con.con, idUsuarioAtual, ObterPermissoesSelecionadas());
                }

                MensagemBox.Show("Dados salvos com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                // Resets the form to new-user mode and then reloads the grid so the saved row
                // appears.
                BtnNovo_Click(sender, e);
                CarregarUsuarios();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Enter moves focus to the next control, as Tab does; marking the event handled keeps the
        /// control from also acting on Enter.
        /// </summary>
        private void Control_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;

                var control = e.OriginalSource as FrameworkElement;
                control?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Copies the selected row into the form and clears every password box, so saving without
        /// typing a password keeps the stored one. Afterwards it loads that user's permissions.
        /// </summary>
        private void GridUsuarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridUsuarios.SelectedItem is DataRowView row)
            {
                carregandoUsuarioSelecionado = true;
                idUsuarioSelecionado = Convert.ToInt32(row["id"]);
                usuarioSelecionadoAtivo = Convert.ToInt32(row["ativo"]) == 1;

                txtLogin.Text = row["login"].ToString();
                txtSenha.Clear();
                txtSenhaRevelada.Clear();
                txtConfirmaSenha.Clear();
                txtConfirmaSenhaRevelada.Clear();

                // A NULL employee selects the combo row with value 0, the "not linked" entry.
                if (row["id_funcionario"] != DBNull.Value)
                {
                    cbFuncionario.SelectedValue = Convert.ToInt32(row["id_funcionario"]);
                    idFuncionarioOriginalSelecionado = Convert.ToInt32(row["id_funcionario"]);
                }
                else
                {
                    cbFuncionario.SelectedValue = 0;
                    idFuncionarioOriginalSelecionado = 0;
                }

                int nivel = Convert.ToInt32(row["nivel"]);
                // Level 1, 2, 3 maps back to combo index 0, 1, 2, the reverse of the mapping in
                // BtnSalvar_Click.
                cbNivel.SelectedIndex = nivel - 1;

                btnSalvar.Content = "💾 Atualizar Acesso";
                AtualizarBotaoDesativar();
                AtualizarEstadoCampoLogin();
                // The flag is cleared here, after the combo assignment above has raised its
                // SelectionChanged handler.
                carregandoUsuarioSelecionado = false;

                try
                {
                    con.AbrirConexao();
                    // The level is passed along with the user id when the saved permissions are
                    // read.
                    var permissoes = PermissaoService.ObterPermissoesUsuario(con.con, idUsuarioSelecionado, nivel);
                    AplicarPermissoesNaTela(permissoes);
                }
                catch (Exception ex)
                {
                    MensagemBox.Show("Erro ao carregar permissões do usuário: " + ex.Message, "Permissões", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    con.FecharConexao();
                }
            }
        }

        /// <summary>
        /// Clears the form into new-user mode. No employee is selected, so the employee handler
        /// clears the login, and all boxes are unchecked so choosing a level can suggest that
        /// level's defaults.
        /// </summary>
        private void BtnNovo_Click(object sender, RoutedEventArgs e)
        {
            idUsuarioSelecionado = 0;
            usuarioSelecionadoAtivo = true;
            idFuncionarioOriginalSelecionado = 0;

            cbFuncionario.SelectedIndex = -1;
            txtLogin.Clear();
            txtSenha.Clear();
            txtSenhaRevelada.Clear();
            txtConfirmaSenha.Clear();
            txtConfirmaSenhaRevelada.Clear();
            cbNivel.SelectedIndex = -1;
            AplicarPermissoesNaTela(Array.Empty<string>());

            btnSalvar.Content = "💾 Salvar Acesso";
            AtualizarBotaoDesativar();
            AtualizarEstadoCampoLogin();
            cbFuncionario.Focus();
        }

        /// <summary>
        /// The login field state is refreshed on every change, and the rest is skipped while a grid
        /// row is loading. For a new user, or an edited user moved to another employee, an existing
        /// account for that employee stops the process. Otherwise a login is generated from the
        /// employee name.
        /// </summary>
        private void CbFuncionario_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarEstadoCampoLogin();

            if (carregandoUsuarioSelecionado)
            {
                return;
            }

            // No choice or the "not linked" row clears the login only in new-user mode; an edited
            // user keeps its login.
            if (!ObterIdFuncionarioSelecionado(out int idFuncionario) || idFuncionario <= 0)
            {
                if (idUsuarioSelecionado == 0)
                {
                    txtLogin.Clear();
                }
                return;
            }

            if (idUsuarioSelecionado == 0 || idFuncionario != idFuncionarioOriginalSelecionado)
            {
                if (FuncionarioPossuiOutroLogin(idFuncionario))
                {
                    return;
                }

                PreencherLoginAutomatico(idFuncionario, idUsuarioSelecionado);
            }
        }

        /// <summary>
        /// Returns true after warning and moving the grid selection to the existing account. Any
        /// error is shown and returns false, so the caller goes on to generate a login.
        /// </summary>
        private bool FuncionarioPossuiOutroLogin(int idFuncionario)
        {
            try
            {
                con.AbrirConexao();
                UsuarioSenhaService.GarantirEstrutura(con.con);

                if (!BuscarUsuarioVinculado(idFuncionario, idUsuarioSelecionado, out UsuarioVinculado? usuario) || usuario == null)
                {
                    return false;
                }

                MensagemBox.Show($"Este funcionário já possui o login \"{usuario.Login}\" ({usuario.Status}).\n\nCada funcionário pode ter apenas um acesso. Se precisar mudar algo, edite ou reative o login existente.",
                    "Funcionário já vinculado", MessageBoxButton.OK, MessageBoxImage.Warning);
                SelecionarUsuarioNaGrade(usuario.Id);
                return true;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao verificar vínculo do funcionário: " + ex.Message,
                    "Funcionário", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Scans the grid's rows for the id and selects, scrolls to and focuses the match; nothing
        /// happens when the grid has no DataView or no row matches.
        /// </summary>
        private void SelecionarUsuarioNaGrade(int idUsuario)
        {
            if (gridUsuarios.ItemsSource is not DataView view)
            {
                return;
            }

            foreach (DataRowView row in view)
            {
                if (row["id"] != DBNull.Value && Convert.ToInt32(row["id"]) == idUsuario)
                {
                    gridUsuarios.SelectedItem = row;
                    gridUsuarios.ScrollIntoView(row);
                    gridUsuarios.Focus();
                    return;
                }
            }
        }

        /// <summary>
        /// The login stays editable and keeps the same background either way; only the tooltip
        /// changes with whether an employee is linked.
        /// </summary>
        private void AtualizarEstadoCampoLogin()
        {
            bool tornarEditavel = ObterIdFuncionarioSelecionado(out int idFuncionario) && idFuncionario > 0;
            txtLogin.IsReadOnly = false;
            txtLogin.Background = new SolidColorBrush(Color.FromRgb(248, 250, 249));
            txtLogin.ToolTip = tornarEditavel
                ? "O login sugerido pode ser alterado e aceita letras maiúsculas e minúsculas."
                : "Digite o login usando letras maiúsculas ou minúsculas como preferir.";
        }

        private void PreencherLoginAutomatico(int idFuncionario, int idUsuarioIgnorar)
        {
            try
            {
                con.AbrirConexao();

                txtLogin.Text = GerarLoginAutomatico(con.con, idFuncionario, idUsuarioIgnorar);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao gerar login automático: " + ex.Message,
                    "Login", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Builds prefixes from the name parts joined with dots and takes the first free one. For
        /// "José da Silva Santos" the parts are jose, silva and santos, so it tries jose,
        /// jose.silva and jose.silva.santos. Next it tries jose.silva.santos2 through
        /// jose.silva.santos999. A name with no usable part becomes "usuario" plus the employee id,
        /// for example usuario.7.
        /// </summary>
        private string GerarLoginAutomatico(MySqlConnection conexao, int idFuncionario, int idUsuarioIgnorar)
        {
            string nomeFuncionario = BuscarNomeFuncionario(conexao, idFuncionario);
            var partes = CriarPartesLogin(nomeFuncionario);

            if (partes.Count == 0)
            {
                partes.Add("usuario");
                partes.Add(idFuncionario.ToString(CultureInfo.InvariantCulture));
            }

            for (int i = 1; i <= partes.Count; i++)
            {
                string candidato = string.Join(".", partes.Take(i));
                if (LoginDisponivel(conexao, candidato, idUsuarioIgnorar))
                {
                    return candidato;
                }
            }

            string baseLogin = string.Join(".", partes);
            for (int sequencia = 2; sequencia < 1000; sequencia++)
            {
                string candidato = $"{baseLogin}{sequencia}";
                if (LoginDisponivel(conexao, candidato, idUsuarioIgnorar))
                {
                    return candidato;
                }
            }

            // The final fallback appends the current time as HHmmss and is not checked for
            // availability.
            return $"{baseLogin}{DateTime.Now:HHmmss}";
        }

        /// <summary>
        /// Returns an empty string when no row or a NULL name comes back, which leads
        /// GerarLoginAutomatico to its "usuario" fallback.
        /// </summary>
        private string BuscarNomeFuncionario(MySqlConnection conexao, int idFuncionario)
        {
            const string sql = "SELECT nome FROM funcionarios WHERE id = @id LIMIT 1";
            using var cmd = new MySqlCommand(sql, conexao);
            cmd.Parameters.AddWithValue("@id", idFuncionario);
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Trims and lowercases both sides, so stored " Jose" and the candidate "jose" count as
        /// taken; the given user id is excluded from the count.
        /// </summary>
        private bool LoginDisponivel(MySqlConnection conexao, string login, int idUsuarioIgnorar)
        {
            const string sql = @"
SELECT COUNT(*)
FROM usuarios
WHERE LOWER(TRIM(usuario)) = LOWER(@login)
  AND id != @idUsr";

            using var cmd = new MySqlCommand(sql, conexao);
            cmd.Parameters.AddWithValue("@login", login.Trim());
            cmd.Parameters.AddWithValue("@idUsr", idUsuarioIgnorar);
            return Convert.ToInt32(cmd.ExecuteScalar()) == 0;
        }

        /// <summary>
        /// Decomposes accents (FormD) and drops the combining marks, lowercases letters and digits,
        /// and turns any other character into a space. Parts in ParticulasIgnoradasLogin are then
        /// removed. For example "Ana-Maria d'Ávila" gives ana, maria, d, avila.
        /// </summary>
        private static List<string> CriarPartesLogin(string nome)
        {
            var sb = new StringBuilder();
            string texto = (nome ?? string.Empty).Normalize(NormalizationForm.FormD);

            foreach (char c in texto)
            {
                var categoria = CharUnicodeInfo.GetUnicodeCategory(c);
                if (categoria == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }

            return sb.ToString()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(parte => !ParticulasIgnoradasLogin.Contains(parte))
                .ToList();
        }

        /// <summary>
        /// Connecting words such as "da" or "dos" are left out of generated logins.
        /// </summary>
        private static readonly HashSet<string> ParticulasIgnoradasLogin = new(StringComparer.OrdinalIgnoreCase)
        {
            "de", "da", "das", "do", "dos", "e"
        };

        /// <summary>
        /// Holds the account found by BuscarUsuarioVinculado; Status supplies the word used in the
        /// warning message.
        /// </summary>
        private sealed class UsuarioVinculado
        {
            public int Id { get; init; }
            public string Login { get; init; } = string.Empty;
            public bool Ativo { get; init; }
            public string Status => Ativo ? "ativo" : "desativado";
        }

        /// <summary>
        /// With no user selected the button is disabled and gray; otherwise its label and color
        /// follow usuarioSelecionadoAtivo.
        /// </summary>
        private void AtualizarBotaoDesativar()
        {
            btnDesativar.IsEnabled = idUsuarioSelecionado > 0;
            if (idUsuarioSelecionado <= 0)
            {
                btnDesativar.Content = "⛔ Desativar Operador";
                btnDesativar.Background = new SolidColorBrush(Color.FromRgb(120, 144, 156));
            }
            else if (usuarioSelecionadoAtivo)
            {
                btnDesativar.Content = "⛔ Desativar Operador";
                btnDesativar.Background = new SolidColorBrush(Color.FromRgb(244, 63, 94));
            }
            else
            {
                btnDesativar.Content = "✅ Reativar Operador";
                btnDesativar.Background = new SolidColorBrush(Color.FromRgb(18, 184, 134));
            }
        }

        /// <summary>
        /// Toggles the selected user: an active one is deactivated and an inactive one reactivated.
        /// Deactivation is refused for the logged-in user and for the last active administrator,
        /// and every change needs a confirmation.
        /// </summary>
        private void BtnDesativar_Click(object sender, RoutedEventArgs e)
        {
            if (idUsuarioSelecionado <= 0)
            {
                MensagemBox.Show("Selecione um usuário primeiro.", "Operador", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string nomeOperador = txtLogin.Text.Trim();
            bool desativarAcesso = usuarioSelecionadoAtivo;

            if (desativarAcesso && idUsuarioSelecionado == Sessao.IdUsuario)
            {
                MensagemBox.Show("Você não pode desativar o próprio usuário logado.", "Operador", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                con.AbrirConexao();
                UsuarioSenhaService.GarantirEstrutura(con.con);

                // The level is read from the level combo, where index 2 is Administrador.
                if (desativarAcesso && cbNivel.SelectedIndex == 2 && !ExisteOutroAdministradorAtivo())
                {
                    MensagemBox.Show("Não é possível desativar o último administrador ativo do sistema.",
                        "Proteção de acesso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string acao = desativarAcesso ? "desativar" : "reativar";
                var confirmar = MensagemBox.Show(
                    $"Deseja {acao} o operador \"{nomeOperador}\"?\n\nO histórico de vendas e caixa será mantido.",
                    "Confirmar operador",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmar != MessageBoxResult.Yes)
                {
                    return;
                }

                // The session columns are cleared on both deactivation and reactivation.
                using (var cmd = new MySqlCommand(@"
UPDATE usuarios
SET ativo = @ativo,
    logado = 0,
    ultima_maquina = NULL,
    token_sessao = NULL,
    sessao_atualizada_em = NULL
WHERE id = @id", con.con))
                {
                    cmd.Parameters.AddWithValue("@ativo", desativarAcesso ? 0 : 1);
                    cmd.Parameters.AddWithValue("@id", idUsuarioSelecionado);
                    cmd.ExecuteNonQuery();
                    // Local state and the button are updated before the grid reloads.
                    usuarioSelecionadoAtivo = !desativarAcesso;
                    AtualizarBotaoDesativar();
                    LogService.Registrar(Sessao.NomeUsuario, "USUARIOS", (desativarAcesso ? "Desativou" : "Reativou") + " o operador " + nomeOperador);
                    MensagemBox.Show(desativarAcesso ? "Operador desativado com sucesso." : "Operador reativado com sucesso.",
                        "Operador", MessageBoxButton.OK, MessageBoxImage.Information);
                    CarregarUsuarios();
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao alterar status do operador: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Counts other active level-3 users, with NULL ativo counting as active. The selected user
        /// is excluded, and the connection must already be open.
        /// </summary>
        private bool ExisteOutroAdministradorAtivo()
        {
            using var cmd = new MySqlCommand(@"
SELECT COUNT(*)
FROM usuarios
WHERE nivel = 3
  AND IFNULL(ativo, 1) = 1
  AND id != @id", con.con);
            cmd.Parameters.AddWithValue("@id", idUsuarioSelecionado);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Builds one bold heading per group from PermissaoService.Todas. Groups follow the order
        /// in which each first appears, and each group's checkboxes follow in list order. Each
        /// box's Tag holds its key, which AplicarPermissoesNaTela reads.
        /// </summary>
        private void MontarPainelPermissoes()
        {
            painelPermissoes.Children.Clear();
            checkPermissoes.Clear();

            foreach (var grupo in PermissaoService.Todas.GroupBy(p => p.Grupo))
            {
                var titulo = new TextBlock
                {
                    Text = grupo.Key.ToUpperInvariant(),
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 118, 110)),
                    Margin = new Thickness(0, 12, 0, 6)
                };
                painelPermissoes.Children.Add(titulo);

                foreach (var permissao in grupo)
                {
                    var check = new CheckBox
                    {
                        Content = permissao.Nome,
                        Tag = permissao.Chave,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Color.FromRgb(51, 71, 69)),
                        Margin = new Thickness(0, 2, 0, 6),
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    checkPermissoes[permissao.Chave] = check;
                    painelPermissoes.Children.Add(check);
                }
            }
        }

        /// <summary>
        /// Each box is checked exactly when its Tag key is in the given list, compared
        /// case-insensitively; an empty list unchecks every box.
        /// </summary>
        private void AplicarPermissoesNaTela(IEnumerable<string> permissoes)
        {
            var set = new HashSet<string>(permissoes, StringComparer.OrdinalIgnoreCase);
            foreach (var check in checkPermissoes.Values)
            {
                string chave = check.Tag?.ToString() ?? string.Empty;
                check.IsChecked = set.Contains(chave);
            }
        }

        /// <summary>
        /// Returns the keys of the checked boxes as a list, in the dictionary's order.
        /// </summary>
        private IEnumerable<string> ObterPermissoesSelecionadas()
        {
            return checkPermissoes
                .Where(item => item.Value.IsChecked == true)
                .Select(item => item.Key)
                .ToList();
        }

        /// <summary>
        /// Replaces the current checks with the default permissions of the chosen level, discarding
        /// manual changes.
        /// </summary>
        private void BtnAplicarPadraoNivel_Click(object sender, RoutedEventArgs e)
        {
            if (cbNivel.SelectedIndex < 0)
            {
                MensagemBox.Show("Selecione um nível antes de aplicar o padrão.", "Permissões", MessageBoxButton.OK, MessageBoxImage.Information);
                cbNivel.Focus();
                return;
            }

            AplicarPermissoesNaTela(PermissaoService.CriarPadraoNivel(cbNivel.SelectedIndex + 1));
        }

        /// <summary>
        /// Acts only in new-user mode with a level chosen; editing an existing user never changes
        /// its checks here.
        /// </summary>
        private void CbNivel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (idUsuarioSelecionado != 0 || cbNivel.SelectedIndex < 0)
            {
                return;
            }

            // Ao criar usuário novo, apenas sugere o padrão se ainda não marcou nada manualmente.
            if (!checkPermissoes.Values.Any(check => check.IsChecked == true))
            {
                AplicarPermissoesNaTela(PermissaoService.CriarPadraoNivel(cbNivel.SelectedIndex + 1));
            }
        }

        /// <summary>
        /// Copies the text between the masked and revealed boxes before swapping them, so the
        /// password survives the switch and BtnSalvar_Click reads current text from whichever is
        /// visible.
        /// </summary>
        private void BtnToggleSenha_Click(object sender, RoutedEventArgs e)
        {
            if (btnToggleSenha.IsChecked == true)
            {
                txtSenhaRevelada.Text = txtSenha.Password;
                txtSenha.Visibility = Visibility.Collapsed;
                txtSenhaRevelada.Visibility = Visibility.Visible;
                txtSenhaRevelada.Focus();
                return;
            }

            txtSenha.Password = txtSenhaRevelada.Text;
            txtSenhaRevelada.Visibility = Visibility.Collapsed;
            txtSenha.Visibility = Visibility.Visible;
            txtSenha.Focus();
        }

        /// <summary>
        /// Same swap for the confirmation field, keeping the two confirmation controls in sync.
        /// </summary>
        private void BtnToggleConfirmaSenha_Click(object sender, RoutedEventArgs e)
        {
            if (btnToggleConfirmaSenha.IsChecked == true)
            {
                txtConfirmaSenhaRevelada.Text = txtConfirmaSenha.Password;
                txtConfirmaSenha.Visibility = Visibility.Collapsed;
                txtConfirmaSenhaRevelada.Visibility = Visibility.Visible;
                txtConfirmaSenhaRevelada.Focus();
                return;
            }

            txtConfirmaSenha.Password = txtConfirmaSenhaRevelada.Text;
            txtConfirmaSenhaRevelada.Visibility = Visibility.Collapsed;
            txtConfirmaSenha.Visibility = Visibility.Visible;
            txtConfirmaSenha.Focus();
        }
    }
}
