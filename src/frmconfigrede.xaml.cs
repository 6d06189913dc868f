/*
 * Lets the user choose the database server this terminal connects to, and can also set this
 * machine up as that server. The chosen host is stored as plain text in servidor.txt next to the
 * executable. It is written only after a test connection succeeds, along the path button handler →
 * SalvarETestar → TestarConexao → CriarStringTeste. Server setup logs in locally with the root
 * credentials from Conexao, creates and grants the pdv_app account, then launches an elevated
 * netsh to open TCP port 3306.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmConfigRede : Window
    {
        /// <summary>
        /// Resolved against the executable's folder, not the current directory. It is read once at
        /// construction and overwritten on each successful save.
        /// </summary>
        private readonly string caminhoConfig =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servidor.txt");
        public FrmConfigRede()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it writes to txtIpServidor.
            CarregarIpAtual();
        }

        private void CarregarIpAtual()
        {
            if (File.Exists(caminhoConfig))
            {
                // Trim drops surrounding whitespace or a trailing line break in the file. When the
                // file is missing, the field falls back to localhost.
                txtIpServidor.Text = File.ReadAllText(caminhoConfig).Trim();
            }
            else
            {
                txtIpServidor.Text = "localhost";
            }
        }

        private void BtnPrepararServidor_Click(object sender, RoutedEventArgs e)
        {
            // Only a No result stops here; any other result goes on to the setup.
            if (MensagemBox.Show("Deseja configurar este computador como o Servidor Principal da rede?\n\nIsso liberará o banco de dados e o Firewall do Windows automaticamente.",
                                 "Automação de Servidor",
                                 MessageBoxButton.YesNo,
                                 MessageBoxImage.Information) == MessageBoxResult.No)
                return;

            try
            {
                // The wait cursor is reset separately on the success and exception paths, since
                // there is no finally block.
                this.Cursor = Cursors.Wait;

                // 1. Criar o usuário restrito do app (GRANT em vez de "ALL PRIVILEGES")
                using (MySqlConnection serverCon = new MySqlConnection($"server=localhost;port=3306;user id={Conexao.UsuarioRoot};password={Conexao.SenhaRoot};Character Set=utf8mb4;"))
                {
                    // No database is named, so this login does not need the pdv schema to exist;
                    // the grants below refer to pdv.* by name.
                    serverCon.Open();
                    // MySQL treats 'localhost' and '%' as separate accounts, so both are created
                    // and granted the same rights, covering this machine and remote terminals. IF
                    // NOT EXISTS makes a rerun succeed, but it leaves an existing account's
                    // password unchanged.
                    string[] scriptUsuario = new string[]
                    {
                        $"CREATE USER IF NOT EXISTS 'pdv_app'@'%' IDENTIFIED BY '{Conexao.SenhaAplicacao}'",
                        $"CREATE USER IF NOT EXISTS 'pdv_app'@'localhost' IDENTIFIED BY '{Conexao.SenhaAplicacao}'",
                        "GRANT SELECT, INSERT, UPDATE, DELETE, CREATE, ALTER, INDEX, REFERENCES, EXECUTE, TRIGGER, LOCK TABLES, SHOW VIEW ON pdv.* TO 'pdv_app'@'%'",
                        "GRANT SELECT, INSERT, UPDATE, DELETE, CREATE, ALTER, INDEX, REFERENCES, EXECUTE, TRIGGER, LOCK TABLES, SHOW VIEW ON pdv.* TO 'pdv_app'@'localhost'",
                        "FLUSH PRIVILEGES"
                    };
                    // Statements run in order, so the users exist before the grants. The first
                    // failure throws to the catch, and statements already run stay applied.
                    foreach (string sql in scriptUsuario)
                    {
                        using (MySqlCommand cmd = new MySqlCommand(sql, serverCon))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                // 2. Liberar porta do MariaDB/MySQL no Firewall do Windows
                string comandoFirewall = "netsh advfirewall firewall add rule name=\"MySQL_PDV_Porta_3306\" dir=in action=allow protocol=TCP localport=3306";

                // Verb runas needs UseShellExecute true and triggers the Windows elevation prompt.
                // If the prompt is declined, Process.Start throws and the error box is shown.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c " + comandoFirewall,
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                };

                // Process.Start does not wait for netsh to finish, so the success message appears
                // as soon as the process is launched.
                Process.Start(psi);
                this.Cursor = null;

                LogService.Registrar(Sessao.NomeUsuario, "SISTEMA", "Configurou este computador como Servidor (usuario pdv_app e Firewall).");

                MensagemBox.Show("Computador configurado como Servidor com sucesso!\n\nO Banco de Dados foi liberado com um usuário restrito do PDV e o Firewall já aceita os terminais.",
                                 "Instalação Automática",
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                this.Cursor = null;
                MensagemBox.Show("Erro ao tentar automatizar a configuração.\n\nDetalhe técnico: " + ex.Message,
                                 "Falha na Automação",
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Error);
            }
        }

        private void BtnUsarLocalhost_Click(object sender, RoutedEventArgs e)
        {
            txtIpServidor.Text = "localhost";
            // localhost is also tested before it is saved, like a typed address.
            SalvarETestar("localhost");
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Trimming turns a whitespace-only entry into an empty string, which SalvarETestar
            // rejects.
            SalvarETestar(txtIpServidor.Text.Trim());
        }

        private void SalvarETestar(string novoIp)
        {
            if (string.IsNullOrEmpty(novoIp))
            {
                MensagemBox.Show("Por favor, informe um endereço IP válido!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On failure, TestarConexao has already shown the error, so nothing is saved and the
            // window stays open.
            if (TestarConexao(novoIp))
            {
                // Replaces the whole file with just the host text that CarregarIpAtual reads back.
                File.WriteAllText(caminhoConfig, novoIp);
                LogService.Registrar(Sessao.NomeUsuario, "SISTEMA", "IP do Servidor alterado para: " + novoIp);

                MensagemBox.Show("Conexão estabelecida e servidor salvo com sucesso!\n\nVocê já pode continuar na tela de login.",
                                 "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult closes the window and makes ShowDialog return true to the
                // caller.
                DialogResult = true;
            }
        }

        private bool TestarConexao(string ip)
        {
            // Tries the restricted pdv_app account first.
            string strTeste = CriarStringTeste(ip, usarRoot: false);

            using (MySqlConnection con = new MySqlConnection(strTeste))
            {
                try
                {
                    // The wait cursor is set inside try, so the finally resets it after every
                    // return path.
                    this.Cursor = Cursors.Wait;
                    con.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    // Tenta novamente com root/root para servidores ainda em modo legado
                    try
                    {
                        // Falls back to the root account from Conexao. If this also fails, the
                        // message shows the first attempt's error (ex), not this one.
                        string strLegado = CriarStringTeste(ip, usarRoot: true);
                        using (MySqlConnection conLegado = new MySqlConnection(strLegado))
                        {
                            conLegado.Open();
                            return true;
                        }
                    }
                    catch
                    {
                        MensagemBox.Show("Não foi possível conectar ao servidor informado.\n\nErro: " + ex.Message,
                                         "Falha de Conexão", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                finally
                {
                    this.Cursor = null;
                }
            }
        }

        /// <summary>Usuário restrito pdv_app, com fallback root/root.</summary>
        private static string CriarStringTeste(string ip, bool usarRoot)
        {
            string user = usarRoot ? Conexao.UsuarioRoot : "pdv_app";
            string password = usarRoot ? Conexao.SenhaRoot : Conexao.SenhaAplicacao;
            // Naming database=pdv makes the test fail when the schema is missing or the user lacks
            // access to it. With a 5 s timeout, an unreachable host takes about 5 s for pdv_app
            // plus 5 s for the fallback, roughly 10 s before the error appears.
            return $"server={ip};port=3306;user id={user};password={password};database=pdv;Character Set=utf8mb4;Persist Security Info=False;Connection Timeout=5;Default Command Timeout=30;";
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false.
            this.Close();
        }
    }
}
