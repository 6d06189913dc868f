/*
 * Keeps a local IBPT tax table refreshed from a central server and records each attempt in a
 * single-row MySQL table, ibpt_sincronizacao_meta. ExecutarSeNecessarioAsync is the background
 * path. It returns quietly if a sync is already running, the company CNPJ/UF is incomplete, a sync
 * already succeeded today, or the last attempt was less than 30 minutes ago. SincronizarAgoraAsync
 * is the manual path: it waits its turn, throws when the company is not configured, and rethrows
 * sync errors. Both paths call RegistrarTentativa before the sync and RegistrarResultado or
 * RegistrarFalha after it, each opening its own short-lived connection.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// Snapshot of meta row id 1 as read by ObterStatusInterno; null dates and empty strings mean
    /// nothing was recorded or the row could not be read.
    /// </summary>
    internal sealed class IbptSincronizacaoStatus
    {
        /// <summary>
        /// Written by RegistrarTentativa on every attempt and used by ExecutarSeNecessarioAsync to
        /// space out retries.
        /// </summary>
        public DateTime? UltimaTentativa { get; init; }
        /// <summary>
        /// Written only when a run had zero failures and the local table count is above zero.
        /// </summary>
        public DateTime? UltimoSucesso { get; init; }
        public string UltimoErro { get; init; } = string.Empty;
        public string Versao { get; init; } = string.Empty;
        public string Fonte { get; init; } = string.Empty;
        /// <summary>
        /// The count saved with the last result; when the database cannot be opened it is filled
        /// from IbptService.ContarRegistros instead.
        /// </summary>
        public int Registros { get; init; }
    }

    internal static class IbptSincronizacaoAutomaticaService
    {
        /// <summary>
        /// A single permit shared by both paths, so only one sync runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim SincronizacaoLock = new(1, 1);
        /// <summary>
        /// Example: an attempt at 10:00 fails; automatic calls at 10:20 return early, and a call at
        /// 10:31 tries again.
        /// </summary>
        private static readonly TimeSpan IntervaloNovaTentativa = TimeSpan.FromMinutes(30);

        public static async Task ExecutarSeNecessarioAsync()
        {
            // A zero timeout returns false at once if a sync holds the permit, so the automatic
            // call is skipped. Returning before the try means Release is not called for a permit
            // that was never taken.
            if (!await SincronizacaoLock.WaitAsync(0)) return;
            try
            {
                var (cnpjEmitente, ufEmitente) = ObterEmpresa();
                // After stripping punctuation a CNPJ has 14 digits, and a UF is a two-letter state
                // code; any other length means the company is not configured.
                if (cnpjEmitente.Length != 14 || ufEmitente.Length != 2) return;
                var status = ObterStatusInterno();
                // The comparison uses the local calendar day, so one success at any time today
                // blocks automatic runs until midnight.
                if (status.UltimoSucesso?.Date == DateTime.Today) return;
                if (status.UltimaTentativa.HasValue && DateTime.Now - status.UltimaTentativa.Value < IntervaloNovaTentativa) return;
                // Recorded before the network call, so the 30-minute wait applies even if the sync
                // never finishes.
                RegistrarTentativa();
                try
                {
                    var resultado = await IbptService.AtualizarPorServidorCentralAsync(cnpjEmitente, ufEmitente, null);
                    // Partial failures are passed on as the error summary; RegistrarResultado
                    // decides whether the run counts as a success.
                    RegistrarResultado(resultado, resultado.Falhas == 0 ? string.Empty : resultado.ResumoFalhas);
                }
                catch (Exception ex)
                {
                    // The error is stored for display and logged, and it does not propagate from
                    // the background path.
                    RegistrarFalha(ex.Message);
                    ErroTecnicoService.Registrar("IbptSincronizacaoAutomaticaService", ex);
                }
            }
            catch (Exception ex)
            {
                // Also catches exceptions from reading the company or the status, and any
                // exception thrown by the database writes in the inner block.
                ErroTecnicoService.Registrar("IbptSincronizacaoAutomaticaService.Preparar", ex);
            }
            finally
            {
                SincronizacaoLock.Release();
            }
        }

        public static async Task<IbptApiAtualizacaoResultado> SincronizarAgoraAsync(IProgress<string>? progresso = null)
        {
            // Waits without a timeout, so a manual request that arrives during an automatic sync
            // runs after it. It skips the daily and 30-minute checks.
            await SincronizacaoLock.WaitAsync();
            try
            {
                var (cnpjEmitente, ufEmitente) = ObterEmpresa();
                if (cnpjEmitente.Length != 14 || ufEmitente.Length != 2)
                    throw new InvalidOperationException("Configure o CNPJ e a UF da empresa antes de sincronizar o IBPT.");
                RegistrarTentativa();
                try
                {
                    var resultado = await IbptService.AtualizarPorServidorCentralAsync(cnpjEmitente, ufEmitente, progresso);
                    RegistrarResultado(resultado, resultado.Falhas == 0 ? string.Empty : resultado.ResumoFalhas);
                    return resultado;
                }
                catch (Exception ex)
                {
                    RegistrarFalha(ex.Message);
                    // Unlike the background path, the caller receives the exception after it has
                    // been recorded.
                    throw;
                }
            }
            finally
            {
                SincronizacaoLock.Release();
            }
        }

        public static IbptSincronizacaoStatus ObterStatus()
        {
            try { return ObterStatusInterno(); }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("IbptSincronizacaoAutomaticaService.ObterStatus", ex);
                // On any error the exception is logged, and the caller gets a status that holds
                // only the local record count.
                return new IbptSincronizacaoStatus { Registros = IbptService.ContarRegistros() };
            }
        }

        private static (string Cnpj, string Uf) ObterEmpresa()
        {
            var conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                if (conexao.con.State != System.Data.ConnectionState.Open)
                    return (string.Empty, string.Empty);
                // Reads only config_fiscal row id 1. IFNULL keeps GetString from failing on nulls,
                // and UPPER normalizes the state code, e.g. 'sp' becomes 'SP'.
                using var comando = new MySqlCommand("SELECT IFNULL(cnpj, ''), UPPER(IFNULL(uf, '')) FROM config_fiscal WHERE id = 1 LIMIT 1", conexao.con);
                using var reader = comando.ExecuteReader();
                if (!reader.Read())
                    return (string.Empty, string.Empty);
                // Keeps digits only, e.g. "12.345.678/0001-95" becomes "12345678000195", which has
                // 14 characters.
                var cnpj = Regex.Replace(reader.GetString(0), "[^0-9]", "");
                var uf = reader.GetString(1).Trim();
                return (cnpj, uf);
            }
            finally { conexao.FecharConexao(); }
        }

        /// <summary>
        /// Safe to repeat, because CREATE IF NOT EXISTS and INSERT IGNORE change nothing on later
        /// calls. This guarantees the row id=1 that every UPDATE targets; without it those updates
        /// would match no rows.
        /// </summary>
        private static void GarantirTabela(MySqlConnection conexao)
        {
            const string fabrica = @"
CREATE TABLE IF NOT EXISTS ibpt_sincronizacao_meta (
    id TINYINT NOT NULL PRIMARY KEY,
    ultima_tentativa DATETIME NULL,
    ultimo_sucesso DATETIME NULL,
    ultimo_erro VARCHAR(1000) NULL,
    versao VARCHAR(80) NULL,
    fonte VARCHAR(120) NULL,
    registros INT NOT NULL DEFAULT 0,
    atualizado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
)";
            using var criarTabela = new MySqlCommand(fabrica, conexao);
            criarTabela.ExecuteNonQuery();
            using var inserirMeta = new MySqlCommand("INSERT IGNORE INTO ibpt_sincronizacao_meta (id) VALUES (1)", conexao);
            inserirMeta.ExecuteNonQuery();
        }

        private static IbptSincronizacaoStatus ObterStatusInterno()
        {
            var conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                if (conexao.con.State != System.Data.ConnectionState.Open)
                    return new IbptSincronizacaoStatus { Registros = IbptService.ContarRegistros() };
                GarantirTabela(conexao.con);
                // The two dates may be null. The text columns are wrapped in IFNULL so GetString
                // does not fail on them.
                using var comando = new MySqlCommand("SELECT ultima_tentativa, ultimo_sucesso, IFNULL(ultimo_erro, ''), IFNULL(versao, ''), IFNULL(fonte, ''), registros FROM ibpt_sincronizacao_meta WHERE id = 1", conexao.con);
                using var reader = comando.ExecuteReader();
                // Reached only if row 1 is missing even after GarantirTabela inserted it.
                if (!reader.Read()) return new IbptSincronizacaoStatus();
                return new IbptSincronizacaoStatus
                {
                    UltimaTentativa = reader.IsDBNull(0) ? null : reader.GetDateTime(0),
                    UltimoSucesso = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                    UltimoErro = reader.GetString(2),
                    Versao = reader.GetString(3),
                    Fonte = reader.GetString(4),
                    Registros = reader.GetInt32(5)
                };
            }
            finally { conexao.FecharConexao(); }
        }

        /// <summary>
        /// Clears the previous error, so an old message is not shown while the new attempt runs.
        /// </summary>
        private static void RegistrarTentativa()
            => ExecutarAtualizacaoMeta("UPDATE ibpt_sincronizacao_meta SET ultima_tentativa = NOW(), ultimo_erro = '' WHERE id = 1");

        private static void RegistrarResultado(IbptApiAtualizacaoResultado resultado, string erro)
        {
            var conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                GarantirTabela(conexao.con);
                // Success is judged by the actual local table count and not only by the reported
                // result, so a run with zero failures that leaves an empty table is stored as an
                // error.
                var total = IbptService.ContarRegistros();
                var sucesso = resultado.Falhas == 0 && total > 0;
                // Example: Falhas = 0, total = 0 and erro empty give the stored message that no
                // product with a valid NCM was found.
                if (!sucesso && string.IsNullOrWhiteSpace(erro) && total == 0)
                    erro = "Nenhum produto com NCM valido foi encontrado para atualizar a tabela IBPT.";
                // The failure branch leaves ultimo_sucesso unchanged, so an earlier success today
                // still counts.
                using var comando = new MySqlCommand(sucesso
                    ? "UPDATE ibpt_sincronizacao_meta SET ultimo_sucesso=NOW(), ultimo_erro='', versao=@versao, fonte=@fonte, registros=@registros WHERE id=1"
                    : "UPDATE ibpt_sincronizacao_meta SET ultimo_erro=@erro, versao=@versao, fonte=@fonte, registros=@registros WHERE id=1", conexao.con);
                if (sucesso)
                {
                    comando.Parameters.AddWithValue("@versao", resultado.Versao);
                    comando.Parameters.AddWithValue("@fonte", resultado.Fonte);
                    comando.Parameters.AddWithValue("@registros", total);
                }
                else
                {
                    // Trimmed and cut to 1000 characters to fit the VARCHAR(1000) column.
                    comando.Parameters.AddWithValue("@erro", Limitar(erro, 1000));
                    comando.Parameters.AddWithValue("@versao", resultado.Versao);
                    comando.Parameters.AddWithValue("@fonte", resultado.Fonte);
                    comando.Parameters.AddWithValue("@registros", total);
                }
                comando.ExecuteNonQuery();
            }
            finally { conexao.FecharConexao(); }
        }

        private static void RegistrarFalha(string erro)
        {
            var conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                GarantirTabela(conexao.con);
                // Changes only the error; version, source and count keep their last stored values.
                using var comando = new MySqlCommand("UPDATE ibpt_sincronizacao_meta SET ultimo_erro=@erro WHERE id=1", conexao.con);
                comando.Parameters.AddWithValue("@erro", Limitar(erro, 1000));
                comando.ExecuteNonQuery();
            }
            finally { conexao.FecharConexao(); }
        }

        private static void ExecutarAtualizacaoMeta(string sql)
        {
            var conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                GarantirTabela(conexao.con);
                using var comando = new MySqlCommand(sql, conexao.con);
                comando.ExecuteNonQuery();
            }
            finally { conexao.FecharConexao(); }
        }

        /// <summary>
        /// Example: "  erro  " becomes "erro", null or blank becomes "", and a 1500-character
        /// message keeps its first 1000 characters.
        /// </summary>
        private static string Limitar(string? texto, int tamanho)
            => string.IsNullOrWhiteSpace(texto) ? string.Empty : texto.Trim()[..Math.Min(texto.Trim().Length, tamanho)];
    }
}
