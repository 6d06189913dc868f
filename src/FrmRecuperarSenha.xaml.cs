/*
 * Resets a local user's password in two server-gated steps. On load, the form gathers the
 * installation's CNPJ, a hardware id and the machine name, and derives a short daily client code
 * from them. "Send request" posts these with the user name to a PHP endpoint on the support
 * server. "Apply" first checks that the user exists in the local MySQL database. It then posts the
 * support-issued code for validation and rewrites the local password hash only when the server
 * answers ok. Both requests share the identification fields filled in by CarregarIdentificacao, so
 * that method must run before either button is used.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Pdv_2._0
{
    public partial class FrmRecuperarSenha : Window
    {
        /// <summary>
        /// The endpoint is rebuilt from the setting on each request, and the trailing slash is
        /// trimmed so the path never gets a double slash.
        /// </summary>
        private static string UrlRecuperacao => Properties.Settings.Default.ServidorSuporte.TrimEnd('/') + "/recuperar_senha.php";

        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Each form instance owns its own client, built with an IPv4-only connect callback and a
        /// 20-second timeout.
        /// </summary>
        private readonly HttpClient http = CriarHttpClientRecuperacao();

        private string cnpj = string.Empty;
        private string hwid = string.Empty;
        private string maquina = string.Empty;
        private string codigoRecuperacao = string.Empty;

        public FrmRecuperarSenha()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarIdentificacao();
            txtUsuario.Focus();
        }

        /// <summary>
        /// Identification failures never abort loading. A missing license leaves the CNPJ empty,
        /// which ValidarDadosBase later rejects. A hardware-id failure falls back to the machine
        /// name, so hwid and maquina can then be equal.
        /// </summary>
        private void CarregarIdentificacao()
        {
            try
            {
                (cnpj, _) = PrimeiroAcessoService.ObterDadosLicencaLocal();
            }
            catch
            {
                cnpj = string.Empty;
            }

            try
            {
                hwid = LicencaManager.PegarHardwareId();
            }
            catch
            {
                hwid = Environment.MachineName.Trim();
            }

            maquina = Environment.MachineName.Trim();
            // The code is computed once, when the window loads. It depends on the calendar day, so
            // a window left open past midnight keeps showing the previous day's code.
            codigoRecuperacao = GerarCodigoRecuperacao(cnpj, hwid, maquina);

            lblCnpj.Text = string.IsNullOrWhiteSpace(cnpj) ? "Nao identificado" : cnpj;
            lblMaquina.Text = string.IsNullOrWhiteSpace(maquina) ? "-" : maquina;
            txtCodigoRecuperacao.Text = codigoRecuperacao;
        }

        private async void btnEnviarSolicitacao_Click(object sender, RoutedEventArgs e)
        {
            string usuario = txtUsuario.Text.Trim();

            if (!ValidarDadosBase(usuario))
                return;

            await ExecutarComBotaoAsync(btnEnviarSolicitacao, async () =>
            {
                ApiResposta resposta = await PostApiAsync("solicitar", usuario);

                if (!resposta.ok)
                {
                    MensagemBox.Show(resposta.mensagem ?? "Nao foi possivel enviar a solicitacao.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MensagemBox.Show("Solicitacao enviada ao suporte.\n\nInforme o codigo do cliente exibido nesta tela para receber o codigo de liberacao.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        private async void btnAplicarNovaSenha_Click(object sender, RoutedEventArgs e)
        {
            string usuario = txtUsuario.Text.Trim();
            // The support code is uppercased, so the case the user types never reaches the server.
            string codigoSuporte = txtCodigoSuporte.Text.Trim().ToUpperInvariant();
            string novaSenha = txtNovaSenha.Password.Trim();
            string confirmacao = txtConfirmarSenha.Password.Trim();

            if (!ValidarDadosBase(usuario))
                return;

            if (string.IsNullOrWhiteSpace(codigoSuporte))
            {
                MensagemBox.Show("Informe o codigo liberado pelo suporte.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCodigoSuporte.Focus();
                return;
            }

            // Length is measured after trimming, so "  ab  " counts as 2 characters and is
            // rejected. Surrounding spaces are also never part of the stored password.
            if (novaSenha.Length < 4)
            {
                MensagemBox.Show("A nova senha precisa ter pelo menos 4 caracteres.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNovaSenha.Focus();
                return;
            }

            if (!string.Equals(novaSenha, confirmacao, StringComparison.Ordinal))
            {
                MensagemBox.Show("A confirmacao da senha nao confere.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtConfirmarSenha.Focus();
                return;
            }

            // The user is looked up locally before the server is contacted. Any database error
            // also returns 0, so it is reported as "user not found".
            int idUsuario = BuscarIdUsuarioLocal(usuario);
            if (idUsuario <= 0)
            {
                MensagemBox.Show("Usuario nao encontrado neste banco de dados.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsuario.Focus();
                return;
            }

            await ExecutarComBotaoAsync(btnAplicarNovaSenha, async () =>
            {
                ApiResposta resposta = await PostApiAsync("validar", usuario, codigoSuporte);

                if (!resposta.ok)
                {
                    MensagemBox.Show(resposta.mensagem ?? "Codigo de suporte invalido ou expirado.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Runs only after the server accepts the code. A local failure is shown to the
                // user instead of leaving the async void handler.
                try
                {
                    AtualizarSenhaLocal(idUsuario, novaSenha);
                }
                catch (Exception ex)
                {
                    MensagemBox.Show("Nao foi possivel atualizar a senha local: " + ex.Message, "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                MensagemBox.Show("Senha alterada com sucesso. Use a nova senha para entrar no sistema.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult tells the caller the password changed.
                DialogResult = true;
                Close();
            });
        }

        private bool ValidarDadosBase(string usuario)
        {
            if (string.IsNullOrWhiteSpace(usuario))
            {
                MensagemBox.Show("Informe o usuario que precisa recuperar a senha.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsuario.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(cnpj))
            {
                MensagemBox.Show("Nao foi possivel identificar o CNPJ desta instalacao.\n\nVerifique a configuracao do servidor antes de recuperar a senha.", "Recuperacao de Senha", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every failure path returns an ApiResposta with ok false instead of throwing. This covers
        /// network errors, timeouts, non-JSON bodies and a literal JSON null. Callers only need to
        /// check ok and show mensagem.
        /// </summary>
        private async Task<ApiResposta> PostApiAsync(string acao, string usuario, string codigoSuporte = "")
        {
            using FormUrlEncodedContent content = new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("acao", acao),
                new System.Collections.Generic.KeyValuePair<string, string>("cnpj", cnpj),
                new System.Collections.Generic.KeyValuePair<string, string>("hwid", hwid),
                new System.Collections.Generic.KeyValuePair<string, string>("maquina", maquina),
                new System.Collections.Generic.KeyValuePair<string, string>("usuario", usuario),
                new System.Collections.Generic.KeyValuePair<string, string>("codigo_recuperacao", codigoRecuperacao),
                new System.Collections.Generic.KeyValuePair<string, string>("codigo_suporte", codigoSuporte)
            });

            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, UrlRecuperacao);
                request.Content = content;
                // The request is pinned to HTTP/1.1 with no version negotiation, and the
                // connection is closed after the response.
                request.Version = HttpVersion.Version11;
                request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                request.Headers.ConnectionClose = true;
                request.Headers.UserAgent.ParseAdd("SelviNia-Gestor/" + LicencaManager.VersaoAtual);

                using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                // The status code is not checked. An error page that contains valid JSON with ok
                // true would still count as success.
                string texto = await response.Content.ReadAsStringAsync();

                ApiResposta resposta = JsonSerializer.Deserialize<ApiResposta>(texto, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // Deserialize returns null when the body is the JSON literal null. Malformed JSON
                // throws instead and is caught below.
                return resposta ?? new ApiResposta
                {
                    ok = false,
                    mensagem = "Resposta invalida do servidor."
                };
            }
            catch (Exception ex)
            {
                return new ApiResposta
                {
                    ok = false,
                    mensagem = "Nao foi possivel comunicar com o servidor: " + ex.Message
                };
            }
        }

        private static HttpClient CriarHttpClientRecuperacao()
        {
            SocketsHttpHandler handler = new SocketsHttpHandler
            {
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
                ConnectCallback = ConectarViaIpv4Async
            };

            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
        }

        /// <summary>
        /// Resolves only IPv4 addresses and tries each in DNS order, returning a stream for the
        /// first that connects. Each failed socket is disposed, and the last error is rethrown. If
        /// DNS returns no IPv4 address, the loop never runs and a HostNotFound SocketException is
        /// thrown.
        /// </summary>
        private static async ValueTask<System.IO.Stream> ConectarViaIpv4Async(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
        {
            IPAddress[] enderecos = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, AddressFamily.InterNetwork, cancellationToken);
            Exception erro = null;

            foreach (IPAddress endereco in enderecos)
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };

                try
                {
                    await socket.ConnectAsync(new IPEndPoint(endereco, context.DnsEndPoint.Port), cancellationToken);
                    // ownsSocket true makes disposing the stream also close the socket once
                    // HttpClient is done with it.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception ex)
                {
                    erro = ex;
                    socket.Dispose();
                }
            }

            throw erro ?? new SocketException((int)SocketError.HostNotFound);
        }

        private int BuscarIdUsuarioLocal(string usuario)
        {
            try
            {
                con.AbrirConexao();
                // The user-table structure is ensured before it is queried.
                UsuarioSenhaService.GarantirEstrutura(con.con);

                // BINARY makes MySQL compare the name byte by byte, so "Admin" and "admin" are
                // different users.
                const string sql = "SELECT id FROM usuarios WHERE BINARY usuario = @usuario LIMIT 1";

                using MySqlCommand cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@usuario", usuario);

                object id = cmd.ExecuteScalar();

                // A missing row and a NULL id both map to 0, which the caller treats as "not
                // found".
                return id == null || id == DBNull.Value ? 0 : Convert.ToInt32(id);
            }
            catch
            {
                return 0;
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Unlike the lookup, this does not catch exceptions. Failures propagate to the apply
        /// handler, which shows the message, and the connection is still closed in finally.
        /// </summary>
        private void AtualizarSenhaLocal(int idUsuario, string novaSenha)
        {
            try
            {
                con.AbrirConexao();
                UsuarioSenhaService.AtualizarHashUsuario(con.con, idUsuario, novaSenha);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// The button is disabled while the action runs, which blocks double submission. It is
        /// re-enabled in finally even if the action throws.
        /// </summary>
        private async Task ExecutarComBotaoAsync(System.Windows.Controls.Button botao, Func<Task> acao)
        {
            try
            {
                botao.IsEnabled = false;
                await acao();
            }
            finally
            {
                botao.IsEnabled = true;
            }
        }

        /// <summary>
        /// The key has the form "cnpj|hwid|machine|yyyyMMdd". SHA-256 gives 32 bytes, which is 64
        /// uppercase hex characters, and only the first 8 are kept. The same machine therefore gets
        /// the same code all day and a new one the next day.
        /// </summary>
        private static string GerarCodigoRecuperacao(string cnpj, string hwid, string maquina)
        {
            string chave = $"{cnpj}|{hwid}|{maquina}|{DateTime.Today:yyyyMMdd}";
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(chave));
            return Convert.ToHexString(hash)[..8];
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Property names are lowercase to match the server's JSON keys, though matching is
        /// case-insensitive anyway.
        /// </summary>
        private sealed class ApiResposta
        {
            public bool ok { get; set; }
            public string mensagem { get; set; }
        }
    }
}
