/*
 * Keeps the PDV theme, either NEON or ATUAL, in three places: the configuracoes row in the
 * database, a static in-memory cache guarded by CacheLock, and a local user setting. Reads prefer
 * the memory cache, which InicializarCacheLocal can fill from the local setting before any
 * database access. Writes and forced refreshes go through AtualizarCaches, which updates memory
 * and the local setting together, and failures on the local setting are ignored.
 */
using MySqlConnector;
using Pdv_2._0.Properties;

namespace Pdv_2._0.Services;

public static class PdvTemaService
{
    public const string TemaAtual = "ATUAL";
    public const string TemaNeon = "NEON";

    private static readonly object CacheLock = new();
    private static string? temaCache;

    public static void InicializarCacheLocal()
    {
        lock (CacheLock)
        {
            if (!string.IsNullOrWhiteSpace(temaCache)) return;
            try
            {
                var temaLocal = Settings.Default.TemaPdvLocal;
                if (!string.IsNullOrWhiteSpace(temaLocal))
                    temaCache = Normalizar(temaLocal);
            }
            catch
            {
                // O cache local é apenas uma otimização; o banco continua sendo a fonte principal.
            }
        }
    }

    /// <summary>
    /// Only a case-insensitive match for NEON yields NEON; null, blank or any other value becomes
    /// ATUAL.
    /// </summary>
    public static string Normalizar(string? tema) => string.Equals(tema, TemaNeon, StringComparison.OrdinalIgnoreCase)
        ? TemaNeon
        : TemaAtual;

    public static string LerTema(MySqlConnection conexao)
    {
        lock (CacheLock)
        {
            // A cached value skips the database entirely, so changes made elsewhere show up only
            // after AtualizarTemaDoBanco or LimparCache.
            if (!string.IsNullOrWhiteSpace(temaCache)) return temaCache;
        }

        DatabaseMigrationService.GarantirEstruturaBase(conexao);
        using var cmd = new MySqlCommand("SELECT IFNULL(NULLIF(tema_pdv, ''), 'ATUAL') FROM configuracoes WHERE id = 1", conexao);
        // The query runs outside the lock, so concurrent callers may each hit the database and the
        // last to finish sets the cache. This path leaves the local setting unchanged.
        var tema = Normalizar(cmd.ExecuteScalar()?.ToString());
        lock (CacheLock)
        {
            temaCache = tema;
        }
        return tema;
    }

    public static string AtualizarTemaDoBanco(MySqlConnection conexao)
    {
        DatabaseMigrationService.GarantirEstruturaBase(conexao);
        using var cmd = new MySqlCommand("SELECT IFNULL(NULLIF(tema_pdv, ''), 'ATUAL') FROM configuracoes WHERE id = 1", conexao);
        var tema = Normalizar(cmd.ExecuteScalar()?.ToString());
        AtualizarCaches(tema);
        return tema;
    }

    public static bool TentarLerTemaDoCache(out string tema)
    {
        lock (CacheLock)
        {
            if (!string.IsNullOrWhiteSpace(temaCache))
            {
                tema = temaCache;
                return true;
            }
        }

        // On a miss the out value is still ATUAL, so callers can use it as a default.
        tema = TemaAtual;
        return false;
    }

    public static void SalvarTema(MySqlConnection conexao, string tema)
    {
        var valor = Normalizar(tema);
        DatabaseMigrationService.GarantirEstruturaBase(conexao);
        using var cmd = new MySqlCommand("UPDATE configuracoes SET tema_pdv = @tema WHERE id = 1", conexao);
        cmd.Parameters.AddWithValue("@tema", valor);
        cmd.ExecuteNonQuery();
        AtualizarCaches(valor);
    }

    private static void AtualizarCaches(string tema)
    {
        var temaNormalizado = Normalizar(tema);
        lock (CacheLock)
        {
            temaCache = temaNormalizado;
        }

        try
        {
            Settings.Default.TemaPdvLocal = temaNormalizado;
            Settings.Default.Save();
        }
        catch
        {
            // Se a máquina estiver sem permissão de escrita local, o banco continua funcionando normalmente.
        }
    }

    /// <summary>
    /// Clears only the memory cache; the local setting is kept, so a later InicializarCacheLocal
    /// can restore it.
    /// </summary>
    public static void LimparCache()
    {
        lock (CacheLock)
        {
            temaCache = null;
        }
    }
}
