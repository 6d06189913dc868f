/*
 * Hashes and checks user passwords with PBKDF2-SHA256, stored as one string of prefix, iteration
 * count, Base64 salt and Base64 hash joined by '$'. Plain passwords in the older senha column are
 * still accepted. ValidarSenhaNivel authorizes with any active user at or above a level: it checks
 * each candidate through VerificarSenha. If the match still has a plain password or a malformed
 * hash, it rewrites that row with a fresh hash and clears the plain column. HashValido checks only
 * the string's shape; VerificarHash derives and compares.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    internal static class UsuarioSenhaService
    {
        /// <summary>
        /// The count is stored inside each hash, so changing it affects only new hashes; older ones
        /// verify with their own count.
        /// </summary>
        private const int Iteracoes = 120_000;
        private const int TamanhoSalt = 16;
        private const int TamanhoHash = 32;
        private const string Prefixo = "PBKDF2";

        public static void GarantirEstrutura(MySqlConnection conexao)
        {
            DatabaseMigrationService.GarantirColuna(conexao, "usuarios", "senha_hash", "VARCHAR(255) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "usuarios", "ativo", "TINYINT(1) NOT NULL DEFAULT 1");
        }

        /// <summary>
        /// Each call draws a new random salt, so the same password yields a different string every
        /// time.
        /// </summary>
        public static string CriarHash(string senha)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(TamanhoSalt);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                senha,
                salt,
                Iteracoes,
                HashAlgorithmName.SHA256,
                TamanhoHash);

            return $"{Prefixo}${Iteracoes}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// The hash is tried first, then an exact ordinal match against the plain password. An
        /// empty plain password never matches.
        /// </summary>
        public static bool VerificarSenha(string senhaDigitada, string senhaHash, string senhaLegada)
        {
            if (VerificarHash(senhaDigitada, senhaHash))
                return true;

            return !string.IsNullOrEmpty(senhaLegada) &&
                   string.Equals(senhaLegada, senhaDigitada, StringComparison.Ordinal);
        }

        /// <summary>
        /// Clears the plain column in the same UPDATE, so only the hash remains.
        /// </summary>
        public static void AtualizarHashUsuario(MySqlConnection conexao, int idUsuario, string senha)
        {
            GarantirEstrutura(conexao);

            using var cmd = new MySqlCommand(@"
UPDATE usuarios
SET senha_hash = @hash,
    senha = ''
WHERE id = @id", conexao);

            cmd.Parameters.AddWithValue("@hash", CriarHash(senha));
            cmd.Parameters.AddWithValue("@id", idUsuario);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A blank password returns false without touching the database. On success the out values
        /// describe the matching user.
        /// </summary>
        public static bool ValidarSenhaNivel(
            MySqlConnection conexao,
            string senha,
            int nivelMinimo,
            out int nivelAutorizador,
            out string nomeAutorizador)
        {
            nivelAutorizador = 0;
            nomeAutorizador = string.Empty;

            if (string.IsNullOrWhiteSpace(senha))
                return false;

            GarantirEstrutura(conexao);

            // Highest level first, then lowest id, so if several users share a password, the first
            // match in that order authorizes.
            using var cmd = new MySqlCommand(@"
SELECT id, nome, nivel, IFNULL(senha, '') AS senha, IFNULL(senha_hash, '') AS senha_hash
FROM usuarios
WHERE nivel >= @nivelMinimo
  AND IFNULL(ativo, 1) = 1
ORDER BY nivel DESC, id ASC", conexao);

            cmd.Parameters.AddWithValue("@nivelMinimo", nivelMinimo);
            using var rd = cmd.ExecuteReader();

            int idMatch = 0;
            bool precisaMigrar = false;
            while (rd.Read())
            {
                string hash = rd["senha_hash"]?.ToString() ?? string.Empty;
                string legada = rd["senha"]?.ToString() ?? string.Empty;

                if (!VerificarSenha(senha, hash, legada))
                    continue;

                idMatch = Convert.ToInt32(rd["id"]);
                nivelAutorizador = Convert.ToInt32(rd["nivel"]);
                nomeAutorizador = rd["nome"]?.ToString() ?? string.Empty;
                // Migration is needed when the stored hash is malformed or a plain password is
                // still present.
                precisaMigrar = !HashValido(hash) || !string.IsNullOrEmpty(legada);
                break;
            }

            // The reader is closed before the UPDATE because that UPDATE runs on the same
            // connection.
            rd.Close();

            if (idMatch <= 0)
                return false;

            if (precisaMigrar)
                AtualizarHashUsuario(conexao, idMatch, senha);

            return true;
        }

        /// <summary>
        /// Checks format only: four parts, the expected prefix and a positive integer count.
        /// "PBKDF2$0$a$b" is rejected; bad Base64 is caught later.
        /// </summary>
        public static bool HashValido(string senhaHash)
        {
            if (string.IsNullOrWhiteSpace(senhaHash))
                return false;

            var partes = senhaHash.Split('$');
            return partes.Length == 4 &&
                   string.Equals(partes[0], Prefixo, StringComparison.Ordinal) &&
                   int.TryParse(partes[1], out int iteracoes) &&
                   iteracoes > 0;
        }

        private static bool VerificarHash(string senhaDigitada, string senhaHash)
        {
            try
            {
                if (!HashValido(senhaHash))
                    return false;

                var partes = senhaHash.Split('$');
                int iteracoes = Convert.ToInt32(partes[1]);
                byte[] salt = Convert.FromBase64String(partes[2]);
                byte[] hashEsperado = Convert.FromBase64String(partes[3]);

                // The derived length follows the stored hash, so stored hashes of other lengths
                // still compare.
                byte[] hashCalculado = Rfc2898DeriveBytes.Pbkdf2(
                    senhaDigitada,
                    salt,
                    iteracoes,
                    HashAlgorithmName.SHA256,
                    hashEsperado.Length);

                // The constant-time comparison does not reveal how many leading bytes matched.
                return CryptographicOperations.FixedTimeEquals(hashCalculado, hashEsperado);
            }
            catch
            {
                // Bad Base64 or any other derivation error counts as a non-matching password.
                return false;
            }
        }
    }
}
