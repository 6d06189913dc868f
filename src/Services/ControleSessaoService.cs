/*
 * Tracks which machine and session token a user is logged in with, keeping that state in four
 * columns of the usuarios table that GarantirEstrutura adds if they are missing. The methods fit a
 * login sequence: read the row with LerEstadoSessao, ask ExisteSessaoConcorrente whether another
 * live session holds the user, then record the login with RegistrarLogin or the conditional
 * TentarRegistrarLogin. In advanced mode a session stays live by calling RenovarHeartbeat within
 * the two-minute tolerance, and LimparSessoesExpiradas frees rows that stopped renewing. Legacy
 * mode tracks only the logged flag and the machine name.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    internal static class ControleSessaoService
    {
        /// <summary>
        /// Guards the one-time schema check so concurrent callers don't run the ALTER TABLE
        /// statements twice.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// A session whose sessao_atualizada_em is older than this counts as abandoned: with Now at
        /// 10:05 the cutoff is 10:03, so a stamp of 10:04 is still live. LimparSessoesExpiradas
        /// repeats the same two minutes in its SQL.
        /// </summary>
        private static readonly TimeSpan ToleranciaSessaoDuplicada = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Set only after all four columns are confirmed; it stays false after a failure, so the
        /// next call retries.
        /// </summary>
        private static bool estruturaGarantida;

        public static string GerarTokenSessao()
        {
            // Format N yields 32 hex digits with no hyphens, well within the VARCHAR(80) column.
            return Guid.NewGuid().ToString("N");
        }

        public static string NormalizarNomeMaquina(string nomeMaquina)
        {
            // Null becomes empty, so " caixa1 " and "CAIXA1" compare equal; the logout SQL applies
            // the same UPPER(TRIM()) form to the stored value.
            return (nomeMaquina ?? string.Empty).Trim().ToUpperInvariant();
        }

        public static bool GarantirEstrutura(MySqlConnection conexao)
        {
            // Fast path without the lock once the columns are known to exist; it is rechecked
            // inside the lock because another thread may have finished in the meantime.
            if (estruturaGarantida)
                return true;

            lock (SyncRoot)
            {
                if (estruturaGarantida)
                    return true;

                try
                {
                    // Each column is checked and added separately, so a table that already has
                    // some of them gets only the missing ones.
                    if (!ColunaExiste(conexao, "logado"))
                    {
                        using var cmd = new MySqlCommand(
                            "ALTER TABLE usuarios ADD COLUMN logado TINYINT(1) NOT NULL DEFAULT 0", conexao);
                        cmd.ExecuteNonQuery();
                    }

                    if (!ColunaExiste(conexao, "ultima_maquina"))
                    {
                        using var cmd = new MySqlCommand(
                            "ALTER TABLE usuarios ADD COLUMN ultima_maquina VARCHAR(100) NULL", conexao);
                        cmd.ExecuteNonQuery();
                    }

                    if (!ColunaExiste(conexao, "token_sessao"))
                    {
                        using var cmd = new MySqlCommand(
                            "ALTER TABLE usuarios ADD COLUMN token_sessao VARCHAR(80) NULL", conexao);
                        cmd.ExecuteNonQuery();
                    }

                    if (!ColunaExiste(conexao, "sessao_atualizada_em"))
                    {
                        using var cmd = new MySqlCommand(
                            "ALTER TABLE usuarios ADD COLUMN sessao_atualizada_em DATETIME NULL", conexao);
                        cmd.ExecuteNonQuery();
                    }

                    estruturaGarantida = true;
                    return true;
                }
                catch
                {
                    // Any failure is swallowed and reported as false; columns added before the
                    // failure remain.
                    return false;
                }
            }
        }

        public static bool SessaoFoiAtualizadaRecentemente(DateTime? dataAtualizacao)
        {
            // A null stamp means the session was never refreshed and is not recent.
            return dataAtualizacao.HasValue
                   && dataAtualizacao.Value >= DateTime.Now.Subtract(ToleranciaSessaoDuplicada);
        }

        public static bool ExisteSessaoConcorrente(
            EstadoSessaoUsuario estado,
            string maquinaAtual,
            string tokenAtual,
            bool controleAvancado)
        {
            // No row, or a user not flagged as logged in, never conflicts.
            if (estado == null || estado.StatusLogado != 1)
                return false;

            // When both tokens are known, only the token decides, whatever the machine name.
            // Example: stored token A stamped 1 minute ago against current token B gives true;
            // stamped 5 minutes ago gives false.
            if (controleAvancado && !string.IsNullOrWhiteSpace(tokenAtual) && !string.IsNullOrWhiteSpace(estado.TokenSessao))
            {
                return !string.Equals(estado.TokenSessao, tokenAtual, StringComparison.OrdinalIgnoreCase)
                       && SessaoFoiAtualizadaRecentemente(estado.SessaoAtualizadaEm);
            }

            var ultimaMaquinaEstado = NormalizarNomeMaquina(estado.UltimaMaquina);
            var maquinaAtualNormalizada = NormalizarNomeMaquina(maquinaAtual);

            // A logged-in row with no recorded machine is not treated as held elsewhere.
            if (string.IsNullOrWhiteSpace(ultimaMaquinaEstado))
                return false;

            if (string.Equals(ultimaMaquinaEstado, maquinaAtualNormalizada, StringComparison.Ordinal))
                return false;

            // Legacy mode has no timestamp, so any other machine with logado = 1 blocks the login
            // until it logs out.
            if (!controleAvancado)
                return true;

            // Reached in advanced mode when one of the tokens is blank; a row without a stored
            // token falls back to the timestamp alone.
            if (string.IsNullOrWhiteSpace(estado.TokenSessao))
                return SessaoFoiAtualizadaRecentemente(estado.SessaoAtualizadaEm);

            // Here the current token is blank, so any stored token differs and the result rests on
            // the timestamp being recent.
            return !string.Equals(estado.TokenSessao, tokenAtual ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                   && SessaoFoiAtualizadaRecentemente(estado.SessaoAtualizadaEm);
        }

        public static void LimparSessoesExpiradas(MySqlConnection conexao, bool controleAvancado)
        {
            // Legacy rows have no heartbeat timestamp, so nothing can be judged expired.
            if (!controleAvancado)
                return;

            // A row with logado = 1 but no timestamp is cleared at once; sessao_atualizada_em
            // itself is not reset.
            const string sql = @"UPDATE usuarios
SET logado = 0,
    ultima_maquina = NULL,
    token_sessao = NULL
WHERE IFNULL(logado, 0) = 1
  AND (
      sessao_atualizada_em IS NULL
      OR sessao_atualizada_em < DATE_SUB(NOW(), INTERVAL 2 MINUTE)
  )";

            using var cmd = new MySqlCommand(sql, conexao);
            cmd.ExecuteNonQuery();
        }

        public static bool TentarRegistrarLogin(
            MySqlConnection conexao,
            int idUsuario,
            string nomeMaquina,
            string novoTokenSessao,
            string tokenSessaoEsperado,
            bool controleAvancado)
        {
            // Legacy mode writes unconditionally and always reports success.
            if (!controleAvancado)
            {
                RegistrarLogin(conexao, idUsuario, nomeMaquina, novoTokenSessao, false);
                return true;
            }

            // Compare-and-set: the write happens only if the stored token, with NULL read as an
            // empty string, still equals the one seen when the state was read, so two machines
            // racing for the same user cannot both win. Pass an empty tokenSessaoEsperado to claim
            // a row with no token.
            const string sql = @"UPDATE usuarios
SET logado = 1,
    ultima_maquina = @pc,
    token_sessao = @novoToken,
    sessao_atualizada_em = NOW()
WHERE id = @id
  AND IFNULL(token_sessao, '') = @tokenEsperado";

            using var cmd = new MySqlCommand(sql, conexao);
            cmd.Parameters.AddWithValue("@pc", (nomeMaquina ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue("@novoToken", novoTokenSessao ?? string.Empty);
            cmd.Parameters.AddWithValue("@tokenEsperado", tokenSessaoEsperado ?? string.Empty);
            cmd.Parameters.AddWithValue("@id", idUsuario);

            // Zero rows means the token changed first or the id does not exist.
            return cmd.ExecuteNonQuery() == 1;
        }

        public static void RegistrarLogin(
            MySqlConnection conexao,
            int idUsuario,
            string nomeMaquina,
            string tokenSessao,
            bool controleAvancado)
        {
            const string sqlLegado = @"UPDATE usuarios
SET logado = 1,
    ultima_maquina = @pc
WHERE id = @id";

            const string sqlAvancado = @"UPDATE usuarios
SET logado = 1,
    ultima_maquina = @pc,
    token_sessao = @token,
    sessao_atualizada_em = NOW()
WHERE id = @id";

            // The legacy statement leaves token_sessao and sessao_atualizada_em untouched.
            using var cmd = new MySqlCommand(controleAvancado ? sqlAvancado : sqlLegado, conexao);
            cmd.Parameters.AddWithValue("@pc", (nomeMaquina ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue("@id", idUsuario);

            // Only the advanced statement references @token.
            if (controleAvancado)
                cmd.Parameters.AddWithValue("@token", tokenSessao ?? string.Empty);

            cmd.ExecuteNonQuery();
        }

        public static bool RenovarHeartbeat(
            MySqlConnection conexao,
            int idUsuario,
            string nomeMaquina,
            string tokenSessao,
            bool controleAvancado)
        {
            // Legacy mode and blank tokens return false without touching the database.
            if (!controleAvancado || string.IsNullOrWhiteSpace(tokenSessao))
                return false;

            // Matches only the row that still holds this token, so once another login replaces the
            // token the heartbeat returns false instead of reviving this session. A successful
            // update keeps the row inside the tolerance window.
            const string sql = @"UPDATE usuarios
SET logado = 1,
    ultima_maquina = @pc,
    sessao_atualizada_em = NOW()
WHERE id = @id
  AND token_sessao = @token";

            using var cmd = new MySqlCommand(sql, conexao);
            cmd.Parameters.AddWithValue("@pc", (nomeMaquina ?? string.Empty).Trim());
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.Parameters.AddWithValue("@token", tokenSessao);

            return cmd.ExecuteNonQuery() > 0;
        }

        public static EstadoSessaoUsuario LerEstadoSessao(MySqlConnection conexao, int idUsuario, bool controleAvancado)
        {
            const string sqlLegado = @"SELECT IFNULL(logado, 0) AS logado,
                          IFNULL(ultima_maquina, '') AS ultima_maquina
                   FROM usuarios
                   WHERE id = @id
                   LIMIT 1";

            const string sqlAvancado = @"SELECT IFNULL(logado, 0) AS logado,
                          IFNULL(ultima_maquina, '') AS ultima_maquina,
                          IFNULL(token_sessao, '') AS token_sessao,
                          sessao_atualizada_em
                   FROM usuarios
                   WHERE id = @id
                   LIMIT 1";

            // The legacy query omits the token and timestamp columns, so those fields keep their
            // defaults, empty and null.
            using var cmd = new MySqlCommand(controleAvancado ? sqlAvancado : sqlLegado, conexao);
            cmd.Parameters.AddWithValue("@id", idUsuario);

            using var reader = cmd.ExecuteReader();
            // Null for an unknown user id, which ExisteSessaoConcorrente treats as no conflict.
            if (!reader.Read())
                return null;

            var estado = new EstadoSessaoUsuario
            {
                StatusLogado = reader["logado"] != DBNull.Value ? Convert.ToInt32(reader["logado"]) : 0,
                UltimaMaquina = reader["ultima_maquina"]?.ToString() ?? string.Empty
            };

            if (controleAvancado)
            {
                estado.TokenSessao = reader["token_sessao"]?.ToString() ?? string.Empty;
                // A NULL timestamp leaves SessaoAtualizadaEm null, which counts as not recent.
                if (reader["sessao_atualizada_em"] != DBNull.Value)
                    estado.SessaoAtualizadaEm = Convert.ToDateTime(reader["sessao_atualizada_em"]);
            }

            return estado;
        }

        public static void RegistrarLogout(
            MySqlConnection conexao,
            int idUsuario,
            string nomeMaquina,
            string tokenSessao,
            bool controleAvancado)
        {
            // Clears the flag only when the stored machine, normalized like @pc, is this machine,
            // so a logout from one PC cannot release a session that another PC took over.
            const string sqlLegado = @"UPDATE usuarios
SET logado = 0
WHERE id = @id
  AND UPPER(TRIM(IFNULL(ultima_maquina, ''))) = @pc";

            // Matches by token, or by machine only when no token is stored; the token is cleared
            // but ultima_maquina is kept.
            const string sqlAvancado = @"UPDATE usuarios
SET logado = 0,
    token_sessao = NULL,
    sessao_atualizada_em = NOW()
WHERE id = @id
  AND (
      token_sessao = @token
      OR (
          IFNULL(token_sessao, '') = ''
          AND UPPER(TRIM(IFNULL(ultima_maquina, ''))) = @pc
      )
  )";

            using var cmd = new MySqlCommand(controleAvancado ? sqlAvancado : sqlLegado, conexao);
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.Parameters.AddWithValue("@pc", NormalizarNomeMaquina(nomeMaquina));

            if (controleAvancado)
                cmd.Parameters.AddWithValue("@token", tokenSessao ?? string.Empty);

            cmd.ExecuteNonQuery();
        }

        private static bool ColunaExiste(MySqlConnection conexao, string nomeColuna)
        {
            // Scoped to the connection's current database through DATABASE().
            const string sql = @"SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'usuarios'
  AND COLUMN_NAME = @coluna";

            using var cmd = new MySqlCommand(sql, conexao);
            cmd.Parameters.AddWithValue("@coluna", nomeColuna);
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
    }
}
