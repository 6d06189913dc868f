/*
 * Stores the modo_emissao_nfce setting in row id 1 of configuracoes as one of three constants, and
 * any other text reads as Perguntar. Before reading or writing, GarantirEstrutura adds the column
 * if missing and inserts row 1 with defaults when absent. When it creates the column, it also
 * copies the per-machine setting into it. The parameterless LerModo opens its own connection and
 * falls back to the local setting on any error.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class NfceConfigService
{
    public const string Perguntar = "Perguntar";
    public const string Emitir = "Emitir";
    public const string NaoEmitir = "NaoEmitir";

    /// <summary>
    /// Comparison ignores case, so "emitir" returns Emitir. Null, empty or unknown text returns
    /// Perguntar.
    /// </summary>
    public static string Normalizar(string? modo)
    {
        if (string.Equals(modo, Emitir, StringComparison.OrdinalIgnoreCase))
            return Emitir;
        if (string.Equals(modo, NaoEmitir, StringComparison.OrdinalIgnoreCase))
            return NaoEmitir;
        return Perguntar;
    }

    public static string LerModo()
    {
        // The machine's local setting seeds the database migration and is the fallback on failure.
        var legado = Normalizar(Properties.Settings.Default.ModoEmissaoNfce);
        var conexao = new Conexao();
        try
        {
            conexao.AbrirConexao();
            return LerModo(conexao.con, legado);
        }
        catch (Exception ex)
        {
            // Any failure is logged and the local value is returned. The finally block closes the
            // connection either way.
            ErroTecnicoService.Registrar("NfceConfigService.LerModo", ex);
            return legado;
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    public static string LerModo(MySqlConnection conexao, string? modoLocalLegado = null)
    {
        GarantirEstrutura(conexao, modoLocalLegado);

        // A NULL or empty column reads as Perguntar.
        const string sql = @"
SELECT IFNULL(NULLIF(modo_emissao_nfce, ''), 'Perguntar')
FROM configuracoes
WHERE id = 1
LIMIT 1";

        using var cmd = new MySqlCommand(sql, conexao);
        var valor = cmd.ExecuteScalar()?.ToString();
        return Normalizar(valor);
    }

    public static void SalvarModo(MySqlConnection conexao, string modo)
    {
        var normalizado = Normalizar(modo);
        // Passing the new mode as the seed means a row or column created here already holds it
        // before the UPDATE.
        GarantirEstrutura(conexao, normalizado);

        const string sql = @"
UPDATE configuracoes
SET modo_emissao_nfce = @modo
WHERE id = 1";

        using var cmd = new MySqlCommand(sql, conexao);
        cmd.Parameters.AddWithValue("@modo", normalizado);
        cmd.ExecuteNonQuery();
    }

    private static void GarantirEstrutura(MySqlConnection conexao, string? modoLocalLegado)
    {
        // This check must happen before GarantirColuna, because afterwards the column always
        // exists.
        var colunaExistia = ColunaExiste(conexao);
        DatabaseMigrationService.GarantirColuna(conexao, "configuracoes",
            "modo_emissao_nfce", "VARCHAR(20) NOT NULL DEFAULT 'Perguntar'");

        // Inserts row 1 only when it is missing, so an existing row keeps its values.
        const string sqlInsert = @"
INSERT INTO configuracoes (id, taxa_credito, taxa_debito, nome_loja, modo_emissao_nfce)
SELECT 1, 3.00, 1.50, 'Minha Loja', @modo
WHERE NOT EXISTS (SELECT 1 FROM configuracoes WHERE id = 1)";

        using (var insert = new MySqlCommand(sqlInsert, conexao))
        {
            insert.Parameters.AddWithValue("@modo", Normalizar(modoLocalLegado));
            insert.ExecuteNonQuery();
        }

        // Migração única: só coluna recém-criada recebe o valor legado da máquina.
        if (!colunaExistia)
        {
            const string sqlLegado = @"
UPDATE configuracoes
SET modo_emissao_nfce = @modo
WHERE id = 1";
            using var cmd = new MySqlCommand(sqlLegado, conexao);
            cmd.Parameters.AddWithValue("@modo", Normalizar(modoLocalLegado));
            cmd.ExecuteNonQuery();
        }
    }

    private static bool ColunaExiste(MySqlConnection conexao)
    {
        // Looks only in the current database schema.
        const string sql = @"
SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'configuracoes'
  AND COLUMN_NAME = 'modo_emissao_nfce'";

        using var cmd = new MySqlCommand(sql, conexao);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }
}
