/*
 * Drives the point-of-sale login window: it waits for the database check, validates the store's
 * licence against the online panel, offers pending updates and shows a pending Pix charge, and
 * only then lets a user sign in. The licence check is serialized by a semaphore and reused for two
 * minutes, and its status string selects the dialog or shutdown path. Sign-in reads the user row,
 * verifies the password, resolves a concurrent session on another machine, registers a new session
 * token and opens the main screen or a restricted checkout according to permissions. Store data,
 * the last expiry notice and an ignored update version are kept in small files next to the
 * executable.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Text.RegularExpressions;
using MySqlConnector;
using System.Windows.Controls;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using Pdv_2._0.Services;

namespace Pdv_2._0 {
   public partial class FrmLogin: Window {
      /// <summary>
      /// Shared connection wrapper: each use opens it and closes it in a finally block, and the
      /// login handler keeps it open across reading the user, loading permissions and registering
      /// the session.
      /// </summary>
      private readonly Conexao con = new Conexao();
      /// <summary>
      /// Single-permit gate around VerificarLicencaAntesDoLoginAsync so the startup check, button
      /// clicks and queued rechecks never overlap; it is not reentrant, which is why rechecks
      /// started from inside the check are queued through the dispatcher.
      /// </summary>
      private readonly SemaphoreSlim licencaVerificacaoLock = new SemaphoreSlim(1, 1);
      /// <summary>
      /// UTC instant of the last passed licence check; null forces a fresh check. It is cleared
      /// when company data is corrected or a retry is requested.
      /// </summary>
      private DateTimeOffset? licencaValidadaEm;
      private bool bancoDisponivel;
      /// <summary>
      /// True while an external database probe is still running; OnContentRendered then skips the
      /// initial check and ConcluirVerificacaoBancoAsync runs it later.
      /// </summary>
      private bool verificacaoBancoPendente;
      /// <summary>
      /// Makes ProcessarVerificacaoInicialAsync run at most once, whichever of its two callers
      /// reaches it first.
      /// </summary>
      private bool verificacaoInicialExecutada;
      /// <summary>
      /// Pix copy-and-paste text of the pending charge, empty when none is shown; the copy button
      /// does nothing while it is blank.
      /// </summary>
      private string pixPayloadAtual = string.Empty;
      /// <summary>
      /// Static, so an optional update version is announced at most once per process, even if the
      /// login window is created again.
      /// </summary>
      private static string ultimaVersaoAvisada = string.Empty;
      /// <summary>
      /// Cache files sit beside the executable: store CNPJ and name as JSON, the last expiry notice
      /// as JSON, and the ignored update version as plain text.
      /// </summary>
      private static readonly string CaminhoDadosLicencaCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dados_licenca.cache");
      private static readonly string CaminhoAvisoVencimentoCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aviso_vencimento.cache");
      private static readonly string CaminhoAtualizacaoIgnoradaCache = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atualizacao_ignorada.cache");
      /// <summary>
      /// How long a passed licence check is reused: one validated 90 seconds ago is reused, one
      /// validated 3 minutes ago is checked again.
      /// </summary>
      private static readonly TimeSpan TempoReusoLicencaNoLogin = TimeSpan.FromMinutes(2L);
      public FrmLogin() : this(true, false) {
      }
      internal FrmLogin(bool bancoDisponivelInicial) : this(bancoDisponivelInicial, false) {
      }
      /// <summary>
      /// The enter button stays disabled until the initial check finishes; its caption reflects
      /// whether the server is still being probed, the licence is being validated, or the server is
      /// unreachable.
      /// </summary>
      internal FrmLogin(bool bancoDisponivelInicial, bool verificacaoBancoPendenteInicial) {
         this.InitializeComponent();
         bancoDisponivel = bancoDisponivelInicial;
         verificacaoBancoPendente = verificacaoBancoPendenteInicial;
         base.Opacity = 1.0;
         base.ShowInTaskbar = true;
         btnEntrar.IsEnabled = false;
         btnEntrar.Content = verificacaoBancoPendente ? "CONECTANDO AO SERVIDOR..." : (bancoDisponivel ? "VALIDANDO LICENCA..." : "CONFIGURE O SERVIDOR");
      }
      /// <summary>
      /// When the database probe is still pending the window is only shown, and the initial check
      /// is left to ConcluirVerificacaoBancoAsync.
      /// </summary>
      protected override async void OnContentRendered(EventArgs e) {
         base.OnContentRendered(e);
         MostrarLoginAposVerificacaoInicial();
         if (verificacaoBancoPendente) {
            return;
         }
         await ProcessarVerificacaoInicialAsync();
      }
      /// <summary>
      /// Called once the external database probe finishes; records its result and runs the initial
      /// check if it has not run yet.
      /// </summary>
      internal async Task ConcluirVerificacaoBancoAsync(bool bancoDisponivelInicial) {
         bancoDisponivel = bancoDisponivelInicial;
         verificacaoBancoPendente = false;
         await ProcessarVerificacaoInicialAsync();
      }
      /// <summary>
      /// If the database is down, network setup is offered and the method stops when it is declined
      /// or fails; otherwise it starts the Pix lookup and validates the licence with messages
      /// shown. The finally block refreshes the enter button and brings the window forward even
      /// after an early return.
      /// </summary>
      private async Task ProcessarVerificacaoInicialAsync() {
         if (verificacaoInicialExecutada) {
            return;
         }
         verificacaoInicialExecutada = true;
         try {
            if (!bancoDisponivel) {
               if (MensagemBox.Show(this, "Nao foi possivel acessar o banco de dados no servidor configurado.\n\nVerifique se o computador principal esta ligado ou configure novamente o endereco da rede.\n\nDeseja configurar a rede agora?", "Servidor nao encontrado", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes || !AbrirConfiguracaoRede()) {
                  return;
               }
            }
            // Not awaited, so the Pix panel loads alongside the licence check; the method catches
            // its own errors and falls back to the brand panel.
            CarregarPixPendenteAsync();
            await VerificarLicencaAntesDoLoginAsync(true);
         } finally {
            AtualizarEstadoConexaoNoLogin();
            MostrarLoginAposVerificacaoInicial();
         }
      }
      /// <summary>
      /// Clears the forced-shutdown flag on each load, shows the running version and puts focus on
      /// the user field.
      /// </summary>
      private void Window_Loaded(object sender, RoutedEventArgs e) {
         Sessao.EncerramentoForcado = false;
         lblVersaoApp.Text = "Versão " + LicencaManager.VersaoAtual;
         txtUsuario.Focus();
      }
      private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
         if (e.ButtonState == MouseButtonState.Pressed) {
            DragMove();
         }
      }
      private void btnSair_Click(object sender, RoutedEventArgs e) {
         System.Windows.Application.Current.Shutdown();
      }
      /// <summary>
      /// After a successful network change the licence is checked again with messages shown and the
      /// enter button is updated.
      /// </summary>
      private async void btnConfigRede_Click(object sender, RoutedEventArgs e) {
         if (AbrirConfiguracaoRede()) {
            await VerificarLicencaAntesDoLoginAsync(true);
            AtualizarEstadoConexaoNoLogin();
         }
      }
      private async void btnCorrigirEmpresa_Click(object sender, RoutedEventArgs e) {
         if (AbrirCorrecaoEmpresa()) {
            await VerificarLicencaAntesDoLoginAsync(true);
            AtualizarEstadoConexaoNoLogin();
         }
      }
      /// <summary>
      /// Returns true only when the correction dialog returns true; it then drops the cached
      /// licence result and deletes the store-data cache file so the next check reads the corrected
      /// company from the database. A failed delete is logged and does not change the result.
      /// </summary>
      private bool AbrirCorrecaoEmpresa() {
         if (!new FrmCorrigirEmpresa { Owner = this, 
            WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog().GetValueOrDefault()) {
            return false;
         }
         licencaValidadaEm = null;
         try {
            if (File.Exists(CaminhoDadosLicencaCache))
               File.Delete(CaminhoDadosLicencaCache);
         } catch (Exception erroCache) {
            ErroTecnicoService.Registrar("FrmLogin.AbrirCorrecaoEmpresa.LimparCache", erroCache);
         }
         return true;
      }
      /// <summary>
      /// Reloads the connection settings and ensures the schema on the new server. Failure marks
      /// the database unavailable, disables entry and shows the error (a generic one when none was
      /// returned); success re-enables entry and initializes the theme cache. Returns false when
      /// the dialog is cancelled.
      /// </summary>
      private bool AbrirConfiguracaoRede() {
         if (new FrmConfigRede { Owner = this, 
            WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog().GetValueOrDefault()) {
            con.RecarregarConfiguracao();
            if (!App.TentarGarantirEstruturaBanco(out Exception erroEstrutura)) {
               bancoDisponivel = false;
               AtualizarEstadoConexaoNoLogin();
               MensagemErroService.Mostrar("FrmLogin.AbrirConfiguracaoRede", erroEstrutura ?? new InvalidOperationException("O servidor informado nao respondeu."), "preparar o banco de dados", "Servidor indisponivel");
               return false;
            }
            bancoDisponivel = true;
            AppTemaService.InicializarCacheTema();
            AtualizarEstadoConexaoNoLogin();
            txtUsuario.Focus();
            return true;
         }
         return false;
      }
      /// <summary>
      /// Single place that ties the enter button to bancoDisponivel; it runs after every check
      /// path.
      /// </summary>
      private void AtualizarEstadoConexaoNoLogin() {
         btnEntrar.Content = (bancoDisponivel ? "ENTRAR NO SISTEMA" : "CONFIGURE O SERVIDOR");
         btnEntrar.IsEnabled = bancoDisponivel;
      }
      private void btnRecuperarSenha_Click(object sender, RoutedEventArgs e) {
         new FrmRecuperarSenha { Owner = this }.ShowDialog();
      }
      /// <summary>
      /// Clipboard access can throw when another process holds the clipboard, so failures end in a
      /// message instead of an exception.
      /// </summary>
      private void btnCopiarPix_Click(object sender, RoutedEventArgs e) {
         if (string.IsNullOrWhiteSpace(pixPayloadAtual)) {
            return;
         }
         try {
            System.Windows.Clipboard.SetText(pixPayloadAtual);
            MensagemBox.Show("Codigo Pix copiado.", "Pix", MessageBoxButton.OK, MessageBoxImage.Asterisk);
         } catch {
            MensagemBox.Show("Nao foi possivel copiar o codigo Pix.", "Pix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
         }
      }
      /// <summary>
      /// Resets to the brand panel first, then swaps in the Pix panel only when the store has a
      /// CNPJ and the panel returns a charge with a QR image. The copy button is hidden when there
      /// is no payload, and any failure, including bad base64, restores the brand panel.
      /// </summary>
      private async Task CarregarPixPendenteAsync() {
         try {
            pnlPixPendente.Visibility = Visibility.Collapsed;
            pnlInformacoesMarca.Visibility = Visibility.Visible;
            pixPayloadAtual = string.Empty;
            (string, string) dadosLocais = ObterDadosLicencaLocal();
            string licencaCnpj = dadosLocais.Item1;
            if (string.IsNullOrWhiteSpace(licencaCnpj)) {
               return;
            }
            LicencaManager.CobrancaPendenteInfo cobranca = await LicencaManager.ObterCobrancaPendenteAsync(licencaCnpj);
            if (cobranca == null || string.IsNullOrWhiteSpace(cobranca.pix_qrcode_base64)) {
               return;
            }
            imgPixPendente.Source = CriarImagemBase64(cobranca.pix_qrcode_base64);
            pixPayloadAtual = cobranca.pix_payload ?? string.Empty;
            btnCopiarPix.Visibility = string.IsNullOrWhiteSpace(pixPayloadAtual) ? Visibility.Collapsed : Visibility.Visible;
            txtPixValor.Text = FormatarValorPix(cobranca.valor);
            txtPixVencimento.Text = FormatarVencimentoPix(cobranca.vencimento);
            pnlInformacoesMarca.Visibility = Visibility.Collapsed;
            pnlPixPendente.Visibility = Visibility.Visible;
         } catch {
            pnlPixPendente.Visibility = Visibility.Collapsed;
            pnlInformacoesMarca.Visibility = Visibility.Visible;
         }
      }
      /// <summary>
      /// Accepts raw base64 or a data URI: everything up to the first comma is dropped, so a prefix
      /// such as data:image/png;base64, is removed. OnLoad decodes the whole image before the
      /// stream is disposed, and Freeze makes the bitmap read-only and usable across threads.
      /// </summary>
      private static System.Windows.Media.Imaging.BitmapImage CriarImagemBase64(string base64) {
         string semPrefixo = base64.Trim();
         int indexVirgula = semPrefixo.IndexOf(',');
         if (indexVirgula >= 0) {
            semPrefixo = semPrefixo.Substring(indexVirgula + 1);
         }
         byte[] bytes = System.Convert.FromBase64String(semPrefixo);
         using (var ms = new MemoryStream(bytes)) {
            System.Windows.Media.Imaging.BitmapImage img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            img.Freeze();
            return img;
         }
      }
      /// <summary>
      /// Parses with invariant culture so '49.9' means forty-nine point nine, then formats two
      /// decimals with the current culture, giving R$ 49,90 under pt-BR. Unparseable values show a
      /// generic label.
      /// </summary>
      private static string FormatarValorPix(string valor) {
         if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valorDecimal)) {
            return $"R$ {valorDecimal:N2}";
         }
         return "Pix pendente";
      }
      /// <summary>
      /// Parses with the current culture; an empty or unparseable value hides the due-date text.
      /// </summary>
      private static string FormatarVencimentoPix(string vencimento) {
         if (DateTime.TryParse(vencimento, out DateTime data)) {
            return "Venc. " + data.ToString("dd/MM/yyyy");
         }
         return string.Empty;
      }
      /// <summary>
      /// With Alt held WPF reports Key.System and puts the real key in SystemKey, so Enter is
      /// detected either way. Enter in the user field moves to the password; in the password field
      /// it submits only if the button is enabled.
      /// </summary>
      private void Campos_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
         System.Windows.Input.Key tecla = (e.Key == System.Windows.Input.Key.System) ? e.SystemKey : e.Key;
         if (tecla != System.Windows.Input.Key.Enter) {
            return;
         }
         e.Handled = true;
         if (sender == txtUsuario) {
            txtSenha.Focus();
            System.Windows.Input.Keyboard.Focus(txtSenha);
         } else if (sender == txtSenha && btnEntrar.IsEnabled) {
            btnEntrar_Click(btnEntrar, new RoutedEventArgs());
         }
      }
      /// <summary>
      /// Requires both fields, confirms the licence, ensures the session, password and permission
      /// schemas, then reads the user by exact login. Inactive, unknown or wrong-password users get
      /// a message and a cleared password; a valid user may take over a session from another
      /// machine, after which the session is registered and the start screen opened. Any exception
      /// offers network setup, and the finally block closes the connection on every path, including
      /// the early returns.
      /// </summary>
      private async void btnEntrar_Click(object sender, RoutedEventArgs e) {
         if (string.IsNullOrWhiteSpace(txtUsuario.Text) || string.IsNullOrWhiteSpace(txtSenha.Password)) {
            MensagemBox.Show("Preencha o usuario e a senha!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
         }
         // A check passed within the last two minutes is reused; otherwise the licence is
         // validated again with messages. A refusal clears the password and stops.
         if (!await VerificarLicencaAntesDoLoginAsync(true)) {
            txtSenha.Password = "";
            txtUsuario.Focus();
            return;
         }
         try {
            con.AbrirConexao();
            // The result tells whether the extended session columns exist; it is passed to each
            // session call below so they all use the matching mode.
            bool controleAvancado = ControleSessaoService.GarantirEstrutura(con.con);
            ControleSessaoService.LimparSessoesExpiradas(con.con, controleAvancado);
            UsuarioSenhaService.GarantirEstrutura(con.con);
            PermissaoService.GarantirEstrutura(con.con);
            // BINARY compares the login byte for byte, making it case-sensitive; LIMIT 1 keeps a
            // single row even if logins repeat.
            string sql = @"
                    SELECT id, nome, nivel, senha, senha_hash, logado, ultima_maquina, token_sessao, sessao_atualizada_em, ativo
                    FROM usuarios
                    WHERE BINARY usuario = @login
                    LIMIT 1";
            using (MySqlCommand cmd = new MySqlCommand(sql, con.con)) {
               cmd.Parameters.AddWithValue("@login", txtUsuario.Text.Trim());
               using (MySqlDataReader reader = cmd.ExecuteReader()) {
                  if (reader.Read()) {
                     int idUsuario = Convert.ToInt32(reader["id"]);
                     // Optional columns are probed with TemColuna first so older schemas do not
                     // throw. A null ativo counts as active; any value other than 1 blocks the
                     // operator.
                     bool usuarioInativo = TemColuna(reader, "ativo") && reader["ativo"] != DBNull.Value && Convert.ToInt32(reader["ativo"]) != 1;
                     if (usuarioInativo) {
                        MensagemBox.Show("Este operador está desativado. Use outro acesso ou peça ao administrador para reativar.", "Acesso bloqueado", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        txtSenha.Password = "";
                        txtUsuario.Focus();
                     } else {
                        // Both stored forms go to VerificarSenha; a missing hash column is treated
                        // as an empty hash.
                        string senhaHash = (TemColuna(reader, "senha_hash") ? (reader["senha_hash"]?.ToString() ?? string.Empty) : string.Empty);
                        string senhaLegada = reader["senha"]?.ToString() ?? string.Empty;
                        if (!UsuarioSenhaService.VerificarSenha(txtSenha.Password, senhaHash, senhaLegada)) {
                           MensagemBox.Show("Usuario ou senha incorretos!", "Erro de Acesso", MessageBoxButton.OK, MessageBoxImage.Hand);
                           txtSenha.Password = "";
                           txtSenha.Focus();
                        } else {
                           int status = ((reader["logado"] != DBNull.Value) ? Convert.ToInt32(reader["logado"]) : 0);
                           string maquinaAtiva = reader["ultima_maquina"]?.ToString() ?? "";
                           string tokenAtivo = (TemColuna(reader, "token_sessao") ? (reader["token_sessao"]?.ToString() ?? string.Empty) : string.Empty);
                           DateTime? sessaoAtualizadaEm = null;
                           if (TemColuna(reader, "sessao_atualizada_em") && reader["sessao_atualizada_em"] != DBNull.Value) {
                              sessaoAtualizadaEm = Convert.ToDateTime(reader["sessao_atualizada_em"]);
                           }
                           // The user is asked only when a concurrent session is detected;
                           // answering No leaves without changes, and any other answer continues
                           // and takes over the session.
                           if (ControleSessaoService.ExisteSessaoConcorrente(new EstadoSessaoUsuario {
                              StatusLogado = status,
                              UltimaMaquina = maquinaAtiva,
                              TokenSessao = tokenAtivo,
                              SessaoAtualizadaEm = sessaoAtualizadaEm
                           }, Sessao.NomeMaquina, string.Empty, controleAvancado) && MensagemBox.Show($"Atencao! O usuario '{txtUsuario.Text.ToUpper()}' ja esta logado no computador: {maquinaAtiva}.\n\n" + "Deseja encerrar a outra sessao e entrar neste computador?", "Sessao Ativa", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No) {
                              return;
                           }
                           Sessao.IdUsuario = idUsuario;
                           Sessao.NomeUsuario = reader["nome"]?.ToString() ?? txtUsuario.Text.Trim();
                           Sessao.NomeMaquina = Environment.MachineName.Trim();
                           // Fresh token for this login; the token read from the row (tokenAtivo)
                           // is kept as the expected value for the registration step.
                           Sessao.TokenSessao = ControleSessaoService.GerarTokenSessao();
                           Sessao.NivelUsuario = ((reader["nivel"] != DBNull.Value) ? Convert.ToInt32(reader["nivel"]) : 0);
                           // The password is rewritten as a hash when the stored hash is not valid
                           // or a legacy password is still present, using the password just
                           // verified.
                           bool precisaMigrarSenha = !UsuarioSenhaService.HashValido(senhaHash) || !string.IsNullOrEmpty(senhaLegada);
                           // The reader must be closed before other commands run on this
                           // connection, since a MySQL connection allows only one open reader at a
                           // time.
                           reader.Close();
                           PermissaoService.CarregarPermissoesSessao(con.con, Sessao.IdUsuario, Sessao.NivelUsuario);
                           if (precisaMigrarSenha) {
                              UsuarioSenhaService.AtualizarHashUsuario(con.con, idUsuario, txtSenha.Password);
                           }
                           // Passes the token read earlier as the expected one; a false result is
                           // treated as another machine having completed a login in between, so
                           // the session is cleared and the user must retry.
                           if (!TentarRegistrarLoginAtual(Sessao.IdUsuario, Sessao.NomeMaquina, Sessao.TokenSessao, tokenAtivo, controleAvancado)) {
                              Sessao.LimparSessao();
                              MensagemBox.Show("Outro computador concluiu o login deste usuário antes desta máquina.\n\nTente novamente. Se a sessão estiver ativa, o sistema permitirá encerrá-la com segurança.", "Sessão alterada", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                              txtSenha.Password = "";
                              txtUsuario.Focus();
                           } else {
                              LogService.Registrar(Sessao.NomeUsuario, "LOGIN", "O usuario " + Sessao.NomeUsuario + " acessou o sistema PDV na maquina: " + Sessao.NomeMaquina);
                              // The login form closes only when a start window was opened;
                              // otherwise it stays for another attempt.
                              if (AbrirTelaInicialPorNivel()) {
                                 Close();
                              } else {
                                 txtSenha.Password = "";
                                 txtUsuario.Focus();
                              }
                           }
                        }
                     }
                  } else {
                     MensagemBox.Show("Usuario ou senha incorretos!", "Erro de Acesso", MessageBoxButton.OK, MessageBoxImage.Hand);
                     txtSenha.Password = "";
                     txtSenha.Focus();
                  }
               }
               // Leaves through the finally block, which closes the connection.
               return;
            }
         } catch (Exception erro) {
            if (MensagemBox.Show("Nao foi possivel conectar ao banco de dados.\n\nSe este computador for um terminal (Caixa 2), verifique se ele esta conectado ao Servidor Principal.\n\nDeseja abrir a tela de Configuracao de Rede agora?\n\nDetalhe tecnico: " + erro.Message, "Falha de Conexao", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes) {
               AbrirConfiguracaoRede();
            }
         } finally {
            con.FecharConexao();
         }
      }
      /// <summary>
      /// Returns true only for ATIVO or ALERTA statuses that also pass the update prompt. Pending
      /// approval, registration error, missing subscription, cloned or invalid device and unknown
      /// codes return false, with a message when exibirAvisoPendente is true; the machine limit
      /// shuts the app down and a block opens the block window and closes this one regardless of
      /// that flag. Exceptions return false with a connectivity message, and the finally block
      /// restores the cursor and releases the gate.
      /// </summary>
      private async Task<bool> VerificarLicencaAntesDoLoginAsync(bool exibirAvisoPendente) {
         await licencaVerificacaoLock.WaitAsync();
         try {
            // Checked inside the gate, so a caller that waited on a check in progress reuses its
            // result instead of repeating it.
            if (licencaValidadaEm.HasValue && DateTimeOffset.UtcNow - licencaValidadaEm.Value <= TempoReusoLicencaNoLogin) {
               return true;
            }
            Cursor = System.Windows.Input.Cursors.Wait;
            (string, string) dadosLocais = ObterDadosLicencaLocal();
            string cnpjDaLoja = dadosLocais.Item1;
            string nomeDaLoja = dadosLocais.Item2;
            if (string.IsNullOrEmpty(cnpjDaLoja)) {
               if (exibirAvisoPendente) {
                  MensagemBox.Show("Este computador ainda nao possui CNPJ/licenca local para consulta no painel.\n\nEm uma instalacao nova, informe o CNPJ na tela de primeiro acesso e aguarde a liberacao no painel.\n\nSe este for um terminal, verifique se ele esta conectado ao servidor principal correto.", "Licenca nao configurada", MessageBoxButton.OK, MessageBoxImage.Exclamation);
               }
               return false;
            }
            // Runs the panel request on a pool thread; the continuation resumes on the UI thread
            // for the dialogs below.
            string statusLicenca = await Task.Run(() => LicencaManager.VerificarLicencaAsync(cnpjDaLoja, nomeDaLoja));
            if (statusLicenca.StartsWith("ATIVO") || statusLicenca.StartsWith("ALERTA")) {
               // The online monitor starts before the update prompt, so it runs even when a
               // mandatory update then refuses entry.
               LicencaManager.IniciarMonitorOnline(cnpjDaLoja, nomeDaLoja);
               if (!await ExibirAvisoAtualizacaoSeNecessarioAsync()) {
                  return false;
               }
               ExibirAvisoVencimentoSeNecessario(cnpjDaLoja, statusLicenca);
               // Recorded only after the update prompt allows continuing, so a declined mandatory
               // update is prompted again on the next attempt.
               licencaValidadaEm = DateTimeOffset.UtcNow;
               txtUsuario.Focus();
               return true;
            }
            if (statusLicenca == "AGUARDANDO_APROVACAO") {
               if (exibirAvisoPendente) {
                  MensagemBox.Show("Este computador foi registrado com sucesso!\n\nAguarde a liberacao do administrador no Painel Web para acessar o sistema.\n\nDepois de liberar, clique em ENTRAR novamente nesta mesma tela.", "Aprovacao Pendente", MessageBoxButton.OK, MessageBoxImage.Asterisk);
               }
               return false;
            }
            if (statusLicenca == "ERRO_REGISTRO_TERMINAL") {
               if (exibirAvisoPendente) {
                  MensagemBox.Show("O painel recebeu a solicitacao, mas nao conseguiu gravar este computador.\n\nA maquina ainda nao esta pendente para aprovacao. Envie ao suporte o codigo: ERRO_REGISTRO_TERMINAL.", "Falha no Registro", MessageBoxButton.OK, MessageBoxImage.Hand);
               }
               return false;
            }
            if (statusLicenca.StartsWith("LIMITE_EXCEDIDO")) {
               MensagemBox.Show("O limite de maquinas para este CNPJ foi atingido.\n\nEntre em contato com o suporte para aumentar o seu plano.", "Limite Excedido", MessageBoxButton.OK, MessageBoxImage.Exclamation);
               System.Windows.Application.Current.Shutdown();
               return false;
            }
            if (statusLicenca == "SEM_ASSINATURA") {
               if (exibirAvisoPendente) {
                  // Correcting the document clears cached data and queues a new check; retrying
                  // clears the cached result and queues one; configuring the server queues one
                  // only if the setup succeeds. Every branch returns false and leaves the queued
                  // check to enable entry.
                  var recover = new FrmRecuperarLicenca(cnpjDaLoja) { Owner = this, 
                     WindowStartupLocation = WindowStartupLocation.CenterOwner };
                  if (recover.ShowDialog().GetValueOrDefault()) {
                     switch (recover.AcaoSelecionada) {
                        case AcaoRecuperacaoLicenca.CorrigirDocumento:
                           if (!AbrirCorrecaoEmpresa()) {
                              return false;
                           }
                           // Queued rather than awaited because this call still holds the gate; a
                           // nested check awaited here would wait on itself.
                           AgendarNovaVerificacaoLicenca();
                           return false;
                        case AcaoRecuperacaoLicenca.TentarNovamente:
                           licencaValidadaEm = null;
                           AgendarNovaVerificacaoLicenca();
                           return false;
                        default:
                           if (recover.AcaoSelecionada == AcaoRecuperacaoLicenca.ConfigurarServidor && AbrirConfiguracaoRede()) {
                              AgendarNovaVerificacaoLicenca();
                           }
                           break;
                     }
                  }
               }
               return false;
            }
            if (statusLicenca.StartsWith("BLOQUEADO", StringComparison.OrdinalIgnoreCase)) {
               new FrmBloqueio().Show();
               Close();
               return false;
            }
            if (statusLicenca.StartsWith("DISPOSITIVO_CLONADO", StringComparison.OrdinalIgnoreCase)) {
               if (exibirAvisoPendente) {
                  MensagemBox.Show("A identidade desta instalacao foi encontrada em outra maquina com uma chave de seguranca diferente.\n\nO acesso foi bloqueado e nenhuma transferencia foi criada. Entre em contato com o suporte para validar esta instalacao.", "Possivel copia da instalacao", MessageBoxButton.OK, MessageBoxImage.Hand);
               }
               return false;
            }
            if (statusLicenca.StartsWith("DISPOSITIVO_INVALIDO", StringComparison.OrdinalIgnoreCase)) {
               if (exibirAvisoPendente) {
                  MensagemBox.Show("Nao foi possivel confirmar a chave de seguranca desta instalacao.\n\nReinicie o sistema e tente novamente. Se continuar, entre em contato com o suporte.", "Validacao do dispositivo", MessageBoxButton.OK, MessageBoxImage.Hand);
               }
               return false;
            }
            if (exibirAvisoPendente) {
               // Shows only the text before the first '|', so 'FALHA_X|detalhe' shows FALHA_X; a
               // blank status shows RESPOSTA_VAZIA.
               string codigoFalha = (string.IsNullOrWhiteSpace(statusLicenca) ? "RESPOSTA_VAZIA" : statusLicenca.Split('|', 2)[0]);
               MensagemBox.Show("A licenca do cliente nao foi marcada como bloqueada no painel.\n\nOcorreu uma falha tecnica durante a validacao. Tente novamente.\n\nCodigo: " + codigoFalha, "Falha tecnica de licenca", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            return false;
         } catch {
            if (exibirAvisoPendente) {
               MensagemBox.Show("Nao foi possivel validar a liberacao deste computador no painel.\n\nVerifique a conexao com a internet e tente novamente.", "Licenca nao validada", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            return false;
         } finally {
            Cursor = null;
            licencaVerificacaoLock.Release();
         }
      }
      /// <summary>
      /// BeginInvoke runs the lambda after the current dispatcher work, by which time the gate has
      /// been released, then refreshes the enter button.
      /// </summary>
      private void AgendarNovaVerificacaoLicenca() {
         Dispatcher.BeginInvoke(new Func<Task>(async () => {
            await VerificarLicencaAntesDoLoginAsync(true);
            AtualizarEstadoConexaoNoLogin();
         }));
      }
      /// <summary>
      /// Reads the first fiscal configuration row, keeps only the digits of the CNPJ ('12.345/6-7'
      /// becomes '1234567') and refreshes the cache file when one is found. When the database fails
      /// or has no CNPJ it falls back to the cache file, so a terminal that cannot reach its server
      /// still has store data for the licence check.
      /// </summary>
      private (string Cnpj, string NomeLoja) ObterDadosLicencaLocal() {
         string licencaCnpj = "";
         string licencaNome = "Cliente";
         try {
            con.AbrirConexao();
            string sql = "SELECT cnpj, nome_fantasia FROM config_fiscal LIMIT 1";
            using (MySqlCommand cmd = new MySqlCommand(sql, con.con)) {
               using (MySqlDataReader reader = cmd.ExecuteReader()) {
                  if (reader.Read()) {
                     licencaCnpj = Regex.Replace(reader["cnpj"]?.ToString() ?? string.Empty, "[^0-9]", "");
                     licencaNome = reader["nome_fantasia"]?.ToString() ?? licencaNome;
                     if (!string.IsNullOrWhiteSpace(licencaCnpj)) {
                        SalvarDadosLicencaCache(licencaCnpj, licencaNome);
                     }
                  }
               }
            }
         } catch (Exception err) {
            Console.WriteLine("Erro busca local: " + err.Message);
         } finally {
            con.FecharConexao();
         }
         if (string.IsNullOrWhiteSpace(licencaCnpj)) {
            return LerDadosLicencaCache();
         }
         return (licencaCnpj, licencaNome);
      }
      /// <summary>
      /// Write errors are ignored; a blank name is stored as the default 'Cliente'.
      /// </summary>
      private static void SalvarDadosLicencaCache(string cnpj, string nomeLoja) {
         try {
            var cache = new DadosLicencaCache {
               Cnpj = cnpj,
               NomeLoja = (string.IsNullOrWhiteSpace(nomeLoja) ? "Cliente" : nomeLoja.Trim()),
               AtualizadoEm = DateTime.Now
            };
            File.WriteAllText(CaminhoDadosLicencaCache, System.Text.Json.JsonSerializer.Serialize(cache));
         } catch {
         }
      }
      /// <summary>
      /// A missing file, unreadable JSON or a CNPJ without digits yields an empty CNPJ with the
      /// default name, which callers treat as no licence data.
      /// </summary>
      private static (string Cnpj, string NomeLoja) LerDadosLicencaCache() {
         try {
            if (!File.Exists(CaminhoDadosLicencaCache)) {
               return ("", "Cliente");
            }
            DadosLicencaCache? cache = System.Text.Json.JsonSerializer.Deserialize<DadosLicencaCache>(File.ReadAllText(CaminhoDadosLicencaCache));
            string cnpj = Regex.Replace(cache?.Cnpj ?? string.Empty, "[^0-9]", "");
            string nomeLoja = (string.IsNullOrWhiteSpace(cache?.NomeLoja) ? "Cliente" : cache.NomeLoja.Trim());
            if (string.IsNullOrWhiteSpace(cnpj)) {
               return ("", "Cliente");
            }
            return (cnpj, nomeLoja);
         } catch {
            return ("", "Cliente");
         }
      }
      /// <summary>
      /// Skipped when there is no known expiry and no server alert, or when a known expiry falls
      /// outside the notice window set by AvisoVencimentoService. Shown at most once per day for
      /// the same CNPJ and expiry key, with the day recorded before the dialog. Expiry three days
      /// ahead on a paid licence gives diasAtualizacao 3 and the 'vence em 3 dias' text; two days
      /// past gives -2 and the 'venceu' text. Errors are swallowed.
      /// </summary>
      private void ExibirAvisoVencimentoSeNecessario(string cnpj, string statusLicenca) {
         try {
            DateTime hoje = DateTime.Today;
            DateTime? vencimento2 = LicencaManager.UltimoVencimentoLicenca;
            bool alertaServidor = statusLicenca.StartsWith("ALERTA", StringComparison.OrdinalIgnoreCase);
            if (!vencimento2.HasValue && !alertaServidor) {
               return;
            }
            int diasAtualizacao = (vencimento2.HasValue ? (vencimento2.Value.Date - hoje).Days : 0);
            if (vencimento2.HasValue && 
               !AvisoVencimentoService.DeveExibir(diasAtualizacao, LicencaManager.LicencaTesteAtiva, alertaServidor, LicencaManager.DiasAntecedenciaAvisoVencimento)) {
               return;
            }
            // The key is the expiry date in ISO form, or ALERTA when only the server alert exists,
            // so a changed expiry date shows a new notice on the same day.
            string chaveVencimento = (vencimento2.HasValue ? vencimento2.Value.ToString("yyyy-MM-dd") : "ALERTA");
            AvisoVencimentoCache cache = LerAvisoVencimentoCache();
            string cnpjNormalizado = Regex.Replace(cnpj ?? string.Empty, "[^0-9]", "");
            if (cache.DataAviso.Date == hoje && string.Equals(cache.Cnpj, cnpjNormalizado, StringComparison.OrdinalIgnoreCase) && string.Equals(cache.ChaveVencimento, chaveVencimento, StringComparison.OrdinalIgnoreCase)) {
               return;
            }
            SalvarAvisoVencimentoCache(cnpjNormalizado, chaveVencimento, hoje);
            string mensagemVencimento;
            if (vencimento2.HasValue) {
               string textoDia = vencimento2.Value.ToString("dd/MM/yyyy");
               // Negative days means already expired, 0 today, 1 tomorrow, and larger counts are
               // spelled out; trial licences use trial wording with the same thresholds.
               string mensagemPrincipal = ((!LicencaManager.LicencaTesteAtiva) ? ((diasAtualizacao < 0) ? ("A assinatura do sistema venceu em " + textoDia + ".") : ((diasAtualizacao == 0) ? ("A assinatura do sistema vence hoje (" + textoDia + ").") : ((diasAtualizacao == 1) ? ("A assinatura do sistema vence amanha (" + textoDia + ").") : $"A assinatura do sistema vence em {diasAtualizacao} dias ({textoDia})."))) : ((diasAtualizacao < 0) ? ("O periodo de teste terminou em " + textoDia + ".") : ((diasAtualizacao == 0) ? ("O periodo de teste termina hoje (" + textoDia + ").") : ((diasAtualizacao == 1) ? ("Voce esta usando a versao de teste. Resta 1 dia (" + textoDia + ").") : $"Voce esta usando a versao de teste. Restam {diasAtualizacao} dias ({textoDia})."))));
               mensagemVencimento = mensagemPrincipal;
            } else {
               mensagemVencimento = "Existe um alerta de vencimento da assinatura do sistema.";
            }
            MensagemBox.Show(mensagemVencimento + (LicencaManager.LicencaTesteAtiva ? "\n\nPara continuar usando depois do teste, registre o sistema com o suporte." : "\n\nRegularize com o suporte para evitar bloqueio no acesso."), LicencaManager.LicencaTesteAtiva ? "Licenca de Teste" : "Aviso de Vencimento", MessageBoxButton.OK, MessageBoxImage.Asterisk);
         } catch {
         }
      }
      /// <summary>
      /// A missing or unreadable file gives an empty record whose DataAviso is MinValue, so it
      /// never matches today.
      /// </summary>
      private static AvisoVencimentoCache LerAvisoVencimentoCache() {
         try {
            if (!File.Exists(CaminhoAvisoVencimentoCache)) {
               return new AvisoVencimentoCache();
            }
            return System.Text.Json.JsonSerializer.Deserialize<AvisoVencimentoCache>(File.ReadAllText(CaminhoAvisoVencimentoCache)) ?? new AvisoVencimentoCache();
         } catch {
            return new AvisoVencimentoCache();
         }
      }
      private static void SalvarAvisoVencimentoCache(string cnpj, string chaveVencimento, DateTime dataAviso) {
         try {
            var cache = new AvisoVencimentoCache {
               Cnpj = cnpj,
               ChaveVencimento = chaveVencimento,
               DataAviso = dataAviso.Date
            };
            File.WriteAllText(CaminhoAvisoVencimentoCache, System.Text.Json.JsonSerializer.Serialize(cache));
         } catch {
         }
      }
      /// <summary>
      /// Returns whether login may continue after any pending update. Optional updates are skipped
      /// when already announced in this process or stored as ignored; mandatory ones bypass both
      /// checks, and one without a download link blocks. After the dialog, ignoring an optional
      /// version stores it and continues; choosing to update continues only for an optional update
      /// whose download failed or was postponed; any other close continues only for optional
      /// updates.
      /// </summary>
      private async Task<bool> ExibirAvisoAtualizacaoSeNecessarioAsync() {
         LicencaManager.AtualizacaoDisponivelInfo atualizacao = LicencaManager.UltimaAtualizacaoDisponivel;
         if (atualizacao == null) {
            return true;
         }
         // A missing version number falls back to a fixed key, so all unnamed updates share one
         // ignore entry.
         string chaveAviso = (string.IsNullOrWhiteSpace(atualizacao.NovaVersao) ? "ATUALIZACAO" : atualizacao.NovaVersao.Trim());
         if (!atualizacao.Obrigatoria && string.Equals(ultimaVersaoAvisada, chaveAviso, StringComparison.OrdinalIgnoreCase)) {
            return true;
         }
         if (!atualizacao.Obrigatoria && string.Equals(LerVersaoAtualizacaoIgnorada(), chaveAviso, StringComparison.OrdinalIgnoreCase)) {
            return true;
         }
         if (!atualizacao.Obrigatoria) {
            // Marked as announced before the dialog, so simply closing it still suppresses the
            // prompt for the rest of the process.
            ultimaVersaoAvisada = chaveAviso;
         }
         if (atualizacao.Obrigatoria && string.IsNullOrWhiteSpace(atualizacao.UrlDownload)) {
            MostrarMensagemAtualizacao("Existe uma atualização obrigatória, mas o servidor não informou um link de download válido.\n\nO acesso permanecerá bloqueado para proteger a compatibilidade dos dados. Tente novamente em alguns instantes ou contate o suporte.", "Atualização obrigatória indisponível", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return false;
         }
         string versaoNova = (string.IsNullOrWhiteSpace(atualizacao.NovaVersao) ? "nova versão" : atualizacao.NovaVersao.Trim());
         string notas = await NotasVersaoService.ObterNotasAsync(atualizacao);
         var avisoAtualizacao = new FrmAtualizacaoDisponivel(LicencaManager.VersaoAtual, versaoNova, notas, !string.IsNullOrWhiteSpace(atualizacao.UrlDownload), atualizacao.Obrigatoria) { Owner = this };
         avisoAtualizacao.ShowDialog();
         if (avisoAtualizacao.IgnorarVersao && !atualizacao.Obrigatoria) {
            SalvarVersaoAtualizacaoIgnorada(chaveAviso);
            return true;
         }
         if (avisoAtualizacao.AtualizarAgora) {
            bool atualizacaoAgendada = await BaixarEInstalarAtualizacaoAsync(atualizacao);
            return PodeContinuarAposTentativaAtualizacao(atualizacao.Obrigatoria, atualizacaoAgendada);
         }
         return !atualizacao.Obrigatoria;
      }
      /// <summary>
      /// Optional and not scheduled continues; optional but scheduled stops because the app is
      /// shutting down; mandatory always stops.
      /// </summary>
      private static bool PodeContinuarAposTentativaAtualizacao(bool obrigatoria, bool atualizacaoAgendada) {
         return !obrigatoria && !atualizacaoAgendada;
      }
      /// <summary>
      /// Progress&lt;int&gt; posts each download percentage to the UI thread it was created on,
      /// where it updates the version label. On failure, or when an optional update is postponed,
      /// the label is restored and false is returned; otherwise the install is queued to run after
      /// the app exits, shutdown starts and true is returned.
      /// </summary>
      private async Task<bool> BaixarEInstalarAtualizacaoAsync(LicencaManager.AtualizacaoDisponivelInfo atualizacao) {
         try {
            Cursor = System.Windows.Input.Cursors.Wait;
            var progresso = new Progress<int>(delegate (int valor) {
               lblVersaoApp.Text = $"Baixando atualização... {valor}%";
            });
            AtualizacaoResultado res = await AtualizadorService.BaixarEPrepararAtualizacaoAsync(atualizacao, progresso);
            Cursor = null;
            Activate();
            if (!res.Sucesso) {
               MostrarMensagemAtualizacao(res.Mensagem, "Falha na Atualização", MessageBoxButton.OK, MessageBoxImage.Exclamation);
               lblVersaoApp.Text = "Versão " + LicencaManager.VersaoAtual;
               return false;
            }
            if (!atualizacao.Obrigatoria) {
               MessageBoxResult resultado = MostrarMensagemAtualizacao("Atualização preparada com sucesso.\n\nDeseja fechar o sistema agora e aplicar a atualização?", "Atualização preparada", MessageBoxButton.YesNo, MessageBoxImage.Question);
               if (resultado != MessageBoxResult.Yes) {
                  lblVersaoApp.Text = "Versão " + LicencaManager.VersaoAtual;
                  return false;
               }
            } else {
               MostrarMensagemAtualizacao("A atualização obrigatória foi preparada.\n\nO sistema será fechado agora para concluir a instalação.", "Atualização obrigatória preparada", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            App.AgendarAcaoAposEncerramento(delegate {
               AtualizadorService.IniciarAtualizacaoPreparada(res);
            });
            System.Windows.Application.Current.Shutdown();
            return true;
         } finally {
            Cursor = null;
         }
      }
      /// <summary>
      /// Does nothing when the window is hidden or shutdown has begun, as after the machine-limit
      /// path calls Shutdown.
      /// </summary>
      private void MostrarLoginAposVerificacaoInicial() {
         if (IsVisible && !(System.Windows.Application.Current?.Dispatcher.HasShutdownStarted ?? false)) {
            base.Opacity = 1.0;
            base.ShowInTaskbar = true;
            Activate();
            txtUsuario.Focus();
         }
      }
      /// <summary>
      /// Returns the stored ignored version trimmed, or empty when the file is missing or
      /// unreadable.
      /// </summary>
      private static string LerVersaoAtualizacaoIgnorada() {
         try {
            return File.Exists(CaminhoAtualizacaoIgnoradaCache) ? File.ReadAllText(CaminhoAtualizacaoIgnoradaCache).Trim() : string.Empty;
         } catch {
            return string.Empty;
         }
      }
      /// <summary>
      /// Blank versions are not written, so an existing ignore entry is kept.
      /// </summary>
      private static void SalvarVersaoAtualizacaoIgnorada(string versao) {
         try {
            if (!string.IsNullOrWhiteSpace(versao)) {
               File.WriteAllText(CaminhoAtualizacaoIgnoradaCache, versao.Trim());
            }
         } catch {
         }
      }
      /// <summary>
      /// The dialog owner is the active visible window other than this one, else a visible
      /// TelaPrincipal, else any visible window, else this form when visible or the application
      /// main window. That keeps update messages attached to whatever window is in front.
      /// </summary>
      private MessageBoxResult MostrarMensagemAtualizacao(string mensagem, string titulo, MessageBoxButton botoes, MessageBoxImage icone) {
         Window[] janelasVisiveis = (from Window janela in System.Windows.Application.Current.Windows
                                     where janela.IsVisible && janela != this
                                     select janela).ToArray();
         Window owner = janelasVisiveis.FirstOrDefault((Window janela) => janela.IsActive);
         if (owner == null) {
            owner = janelasVisiveis.OfType<TelaPrincipal>().FirstOrDefault();
            if (owner == null) {
               owner = janelasVisiveis.FirstOrDefault();
               if (owner == null) {
                  owner = (IsVisible ? this : (System.Windows.Application.Current.MainWindow ?? this));
               }
            }
         }
         owner.Activate();
         return MensagemBox.ShowFixaAoOwner(owner, mensagem, titulo, botoes, icone);
      }
      /// <summary>
      /// Reopens the connection if it is not open, then passes the expected token to
      /// ControleSessaoService for registration; any exception is logged and reported as a failed
      /// registration.
      /// </summary>
      private bool TentarRegistrarLoginAtual(int id, string nomeMaquina, string novoToken, string tokenEsperado, bool controleAvancado) {
         try {
            if (con.con.State != ConnectionState.Open) {
               con.AbrirConexao();
            }
            return ControleSessaoService.TentarRegistrarLogin(con.con, id, nomeMaquina, novoToken, tokenEsperado, controleAvancado);
         } catch (Exception ex) {
            ErroTecnicoService.Registrar("FrmLogin.TentarRegistrarLoginAtual", ex);
            return false;
         }
      }
      /// <summary>
      /// Uses a separate connection so it does not depend on the state of the shared one; status 1
      /// records a login and any other value a logout, and errors are ignored.
      /// </summary>
      private void AtualizarStatusLogin(int id, int status, bool controleAvancado) {
         try {
            using var conAtual = con.CriarConexaoSecundaria();
            conAtual.Open();
            if (status == 1) {
               ControleSessaoService.RegistrarLogin(conAtual, id, Sessao.NomeMaquina, Sessao.TokenSessao, controleAvancado);
            } else {
               ControleSessaoService.RegistrarLogout(conAtual, id, Sessao.NomeMaquina, Sessao.TokenSessao, controleAvancado);
            }
         } catch {
         }
      }
      /// <summary>
      /// Users with PDV access but no main-panel access open the checkout in restricted mode. With
      /// neither permission, the session just registered is logged out and cleared, and the login
      /// form stays open (false).
      /// </summary>
      private bool AbrirTelaInicialPorNivel() {
         if (!Sessao.TemPermissao("acessar_painel_principal") && Sessao.TemPermissao("acessar_pdv")) {
            var caixaPdv = new FrmPdv { ModoCaixaRestrito = true };
            App.PrepararJanelaAntesDeMostrar(caixaPdv);
            caixaPdv.Show();
            return true;
         }
         if (!Sessao.TemPermissao("acessar_painel_principal")) {
            MensagemBox.Show("Este usuário não possui permissão para acessar o painel principal nem o PDV.", "Acesso bloqueado", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            AtualizarStatusLogin(Sessao.IdUsuario, 0, true);
            Sessao.LimparSessao();
            return false;
         }
         TelaPrincipal janelaPrincipal = new TelaPrincipal();
         App.PrepararJanelaAntesDeMostrar(janelaPrincipal);
         janelaPrincipal.Show();
         return true;
      }
      /// <summary>
      /// Case-insensitive scan of the result's column names, letting the login read optional
      /// columns without an exception on schemas that lack them.
      /// </summary>
      private static bool TemColuna(IDataRecord reader, string nomeColuna) {
         for (int i = 0; i < reader.FieldCount; i++) {
            if (reader.GetName(i).Equals(nomeColuna, StringComparison.OrdinalIgnoreCase)) {
               return true;
            }
         }
         return false;
      }
      /// <summary>
      /// JSON shape of the store-data cache file; its defaults match the fallbacks used when
      /// reading.
      /// </summary>
      private sealed class DadosLicencaCache {
         public DateTime AtualizadoEm { get; set; }
         public string Cnpj { get; set; } = string.Empty;
         public string NomeLoja { get; set; } = "Cliente";
      }
      /// <summary>
      /// JSON shape of the last expiry notice; DataAviso holds only the day.
      /// </summary>
      private sealed class AvisoVencimentoCache {
         public string Cnpj { get; set; } = string.Empty;
         public string ChaveVencimento { get; set; } = string.Empty;
         public DateTime DataAviso { get; set; } = DateTime.MinValue;
      }
   }
}
