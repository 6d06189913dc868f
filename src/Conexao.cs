using System;
using System.Threading.Tasks;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// The program's connection to the `pdv` database: the server named in servidor.txt beside the
    /// executable (localhost when the file is missing or blank), port 3306, user pdv_app. Where the
    /// application account is refused or the database does not exist yet, it falls back to root.
    /// </summary>
    public class Conexao
    {
        public const string SenhaAplicacao = "CHANGE_ME_APP_PASSWORD";
        internal const string UsuarioRoot = "root";
        internal const string SenhaRoot = "root";
        private const string NomeBanco = "pdv";

        private bool usarRoot;
        private bool descartada;

        public MySqlConnection con { get; private set; }

        public Conexao()
        {
            con = null!;
            RecriarConexao();
        }

        /// <summary>Opens the connection when it is not open; a disposed connection is recreated.</summary>
        public void AbrirConexao()
        {
            if (descartada)
                RecriarConexao();

            if (con.State == System.Data.ConnectionState.Open)
                return;
            if (con.State != System.Data.ConnectionState.Closed)
                con.Close();

            try
            {
                con.Open();
            }
            catch (ObjectDisposedException)
            {
                RecriarConexao();
                con.Open();
            }
            catch (MySqlException ex) when (!usarRoot && DeveTentarFallbackRoot(ex))
            {
                usarRoot = true;
                RecriarConexao();
                con.Open();
            }
        }

        /// <summary>Closes the connection; safe on one that never opened.</summary>
        public void FecharConexao()
        {
            try
            {
                if (con.State != System.Data.ConnectionState.Closed)
                    con.Close();
            }
            catch (ObjectDisposedException)
            {
                descartada = true;
            }
        }

        /// <summary>A new connection with the same settings, not opened.</summary>
        public MySqlConnection CriarConexaoSecundaria()
        {
            return new MySqlConnection(MontarStringConexao(usarRoot));
        }

        /// <summary>A new connection with the same settings, opened.</summary>
        public async Task<MySqlConnection> AbrirConexaoSecundariaAsync()
        {
            var secundaria = CriarConexaoSecundaria();
            try
            {
                await secundaria.OpenAsync();
                return secundaria;
            }
            catch (MySqlException ex) when (!usarRoot && DeveTentarFallbackRoot(ex))
            {
                await secundaria.DisposeAsync();
                usarRoot = true;
                secundaria = CriarConexaoSecundaria();
                await secundaria.OpenAsync();
                return secundaria;
            }
        }

        /// <summary>Rebuilds the connection from servidor.txt (after it changed), trying the application account first again.</summary>
        public void RecarregarConfiguracao()
        {
            usarRoot = false;
            FecharConexao();
            RecriarConexao();
        }

        /// <summary>
        /// True for access denied (1044, 1045) and unknown database (1049): the server answered, so
        /// root may still get in. False when the host cannot be reached.
        /// </summary>
        public static bool DeveTentarFallbackRoot(MySqlException ex)
        {
            return ex.ErrorCode is MySqlErrorCode.DatabaseAccessDenied
                or MySqlErrorCode.AccessDenied
                or MySqlErrorCode.UnknownDatabase;
        }

        /// <summary>The server of servidor.txt, read as the bootstrap reads it.</summary>
        internal static string ObterServidor() => PrimeiroAcessoService.ObterServidorConfigurado();

        private static string MontarStringConexao(bool root)
        {
            string usuario = root ? UsuarioRoot : "pdv_app";
            string senha = root ? SenhaRoot : SenhaAplicacao;
            return $"server={ObterServidor()};port=3306;user id={usuario};password={senha};database={NomeBanco};" +
                   "Character Set=utf8mb4;Persist Security Info=False;Connection Timeout=5;Default Command Timeout=30;" +
                   "Convert Zero Datetime=True;";
        }

        private MySqlConnection CriarConexao() => new MySqlConnection(MontarStringConexao(usarRoot));

        private void RecriarConexao()
        {
            try { con?.Dispose(); } catch (ObjectDisposedException) { }
            con = CriarConexao();
            con.Disposed += (_, _) => descartada = true;
            descartada = false;
        }
    }
}
