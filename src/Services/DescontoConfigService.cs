/*
 * Reads and saves the maximum discount percentage for user levels 1, 2 and 3, kept in row id 1 of
 * the configuracoes table. Each public method opens its own Conexao, calls GarantirEstrutura, runs
 * one statement and closes the connection in finally. The defaults are 5 for level 1 and 100 for
 * levels 2 and 3. They apply when the row or a column is missing. ObterPercentualPermitido
 * swallows every exception and returns the default. ObterPercentuais and SalvarPercentuais let
 * errors reach the caller.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// Percentual máximo de desconto permitido por nível de usuário.
/// Fonte única de verdade para JogarNoCaixa, Caixalivre e DescontoConfig.
/// </summary>
public static class DescontoConfigService
{
    /// <summary>
    /// Any failure (opening, structure setup or reading) lands in the catch and yields
    /// PercentualPadrao, so callers always get a number. A level outside 1 to 3 gets 5.
    /// </summary>
    public static decimal ObterPercentualPermitido(int nivelUsuario)
    {
        var conexao = new Conexao();
        try
        {
            conexao.AbrirConexao();
            GarantirEstrutura(conexao.con);

            const string sql = @"
SELECT desconto_nivel_1, desconto_nivel_2, desconto_nivel_3
FROM configuracoes
WHERE id = 1";

            using var cmd = new MySqlCommand(sql, conexao.con);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return PercentualPadrao(nivelUsuario);

            // Example: level 2 with a NULL column reads 100, and level 0 falls to the discard arm
            // and gets 5, the same as PercentualPadrao.
            return nivelUsuario switch
            {
                1 => LerDecimal(reader, "desconto_nivel_1", 5m),
                2 => LerDecimal(reader, "desconto_nivel_2", 100m),
                3 => LerDecimal(reader, "desconto_nivel_3", 100m),
                _ => 5m
            };
        }
        catch
        {
            return PercentualPadrao(nivelUsuario);
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    /// <summary>
    /// All three values are validated before any connection is opened, so a single out-of-range
    /// value throws and nothing is written. Database errors propagate, but the connection is still
    /// closed.
    /// </summary>
    public static void SalvarPercentuais(decimal nivel1, decimal nivel2, decimal nivel3)
    {
        ValidarPercentual(nivel1, "Operador");
        ValidarPercentual(nivel2, "Gerente");
        ValidarPercentual(nivel3, "Administrador");

        var conexao = new Conexao();
        try
        {
            conexao.AbrirConexao();
            // The UPDATE only targets id 1, so the row must exist first. Without it the statement
            // would change zero rows and report no error.
            GarantirEstrutura(conexao.con);

            const string sql = @"
UPDATE configuracoes SET
    desconto_nivel_1 = @nivel1,
    desconto_nivel_2 = @nivel2,
    desconto_nivel_3 = @nivel3
WHERE id = 1";

            using var cmd = new MySqlCommand(sql, conexao.con);
            cmd.Parameters.AddWithValue("@nivel1", nivel1);
            cmd.Parameters.AddWithValue("@nivel2", nivel2);
            cmd.Parameters.AddWithValue("@nivel3", nivel3);
            cmd.ExecuteNonQuery();
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    /// <summary>
    /// Unlike ObterPercentualPermitido, this has no catch, so connection or query errors reach the
    /// caller.
    /// </summary>
    public static (decimal nivel1, decimal nivel2, decimal nivel3) ObterPercentuais()
    {
        var conexao = new Conexao();
        try
        {
            conexao.AbrirConexao();
            GarantirEstrutura(conexao.con);

            const string sql = @"
SELECT desconto_nivel_1, desconto_nivel_2, desconto_nivel_3
FROM configuracoes
WHERE id = 1";

            using var cmd = new MySqlCommand(sql, conexao.con);
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return (5m, 100m, 100m);

            return (
                LerDecimal(reader, "desconto_nivel_1", 5m),
                LerDecimal(reader, "desconto_nivel_2", 100m),
                LerDecimal(reader, "desconto_nivel_3", 100m)
            );
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    /// <summary>
    /// Works on a connection the caller has already opened. The insert runs only when row id 1 is
    /// absent, and IFNULL leaves existing values untouched, so repeated calls change nothing. The
    /// defaults UPDATE runs after the insert so that a freshly seeded row also gets its discount
    /// values.
    /// </summary>
    public static void GarantirEstrutura(MySqlConnection conexao)
    {
        DatabaseMigrationService.GarantirEstruturaBase(conexao);

        const string sqlInsert = @"
INSERT INTO configuracoes (id, taxa_credito, taxa_debito, nome_loja)
SELECT 1, 3.00, 1.50, 'Minha Loja'
WHERE NOT EXISTS (SELECT 1 FROM configuracoes WHERE id = 1)";

        using var cmdInsert = new MySqlCommand(sqlInsert, conexao);
        cmdInsert.ExecuteNonQuery();

        const string sqlDefaults = @"
UPDATE configuracoes SET
    desconto_nivel_1 = IFNULL(desconto_nivel_1, 5.00),
    desconto_nivel_2 = IFNULL(desconto_nivel_2, 100.00),
    desconto_nivel_3 = IFNULL(desconto_nivel_3, 100.00)
WHERE id = 1";

        using var cmdDefaults = new MySqlCommand(sqlDefaults, conexao);
        cmdDefaults.ExecuteNonQuery();
    }

    private static decimal LerDecimal(MySqlDataReader reader, string coluna, decimal padrao)
    {
        var valor = reader[coluna];
        // A NULL column yields the supplied default; any other value goes through
        // Convert.ToDecimal.
        return valor == DBNull.Value ? padrao : Convert.ToDecimal(valor);
    }

    private static decimal PercentualPadrao(int nivelUsuario) =>
        nivelUsuario is 2 or 3 ? 100m : 5m;

    private static void ValidarPercentual(decimal percentual, string nivel)
    {
        // Both bounds are inclusive: 0 and 100 pass, while 100.01 or -0.01 throw with the level
        // name in the message.
        if (percentual < 0m || percentual > 100m)
            throw new InvalidOperationException($"O desconto de {nivel} deve estar entre 0 e 100%.");
    }
}
