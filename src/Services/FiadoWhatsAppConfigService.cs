/*
 * Reads and flips the enviar_fiado_whatsapp flag stored in the configuracoes row with id 1. Every
 * path first ensures the base schema and that row exist. The overloads without a connection open
 * and close their own Conexao. The overloads taking a MySqlConnection use the caller's already
 * open connection.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class FiadoWhatsAppConfigService
{
    public static bool EnvioAtivo()
    {
        var conexao = new Pdv_2._0.Conexao();

        try
        {
            conexao.AbrirConexao();
            GarantirEstrutura(conexao.con);
            return EnvioAtivo(conexao.con);
        }
        catch
        {
            // Any failure (opening, schema work or the query) reports the flag as on instead of
            // throwing, so a caller sees the feature as enabled.
            return true;
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    public static bool EnvioAtivo(MySqlConnection conexao)
    {
        GarantirEstrutura(conexao);

        using var cmd = new MySqlCommand("SELECT IFNULL(enviar_fiado_whatsapp, 1) FROM configuracoes WHERE id = 1", conexao);
        var resultado = cmd.ExecuteScalar();
        // A missing row or a null value counts as on; otherwise only exactly 1 is on, so 0 or 2
        // both read as off.
        return resultado == null || resultado == DBNull.Value || Convert.ToInt32(resultado) == 1;
    }

    public static bool AlternarEnvio()
    {
        var conexao = new Pdv_2._0.Conexao();

        try
        {
            conexao.AbrirConexao();
            GarantirEstrutura(conexao.con);

            // The new state is the negation of the value read on the same connection, so a null
            // flag toggles to off; unlike EnvioAtivo(), errors here propagate to the caller.
            bool novoEstado = !EnvioAtivo(conexao.con);
            DefinirEnvio(conexao.con, novoEstado);
            return novoEstado;
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    public static void DefinirEnvio(MySqlConnection conexao, bool ativo)
    {
        GarantirEstrutura(conexao);
        using var cmd = new MySqlCommand("UPDATE configuracoes SET enviar_fiado_whatsapp = @ativo WHERE id = 1", conexao);
        cmd.Parameters.AddWithValue("@ativo", ativo ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts the default row with id 1 only when it is absent, then backfills a null flag to 1,
    /// so later reads always find a value.
    /// </summary>
    private static void GarantirEstrutura(MySqlConnection conexao)
    {
        DatabaseMigrationService.GarantirEstruturaBase(conexao);
        using var cmd = new MySqlCommand(@"
INSERT INTO configuracoes (id, taxa_credito, taxa_debito, nome_loja, enviar_fiado_whatsapp)
SELECT 1, 3.00, 1.50, 'Minha Loja', 1
WHERE NOT EXISTS (SELECT 1 FROM configuracoes WHERE id = 1)", conexao);
        cmd.ExecuteNonQuery();

        using var migracao = new MySqlCommand(@"
UPDATE configuracoes
SET enviar_fiado_whatsapp = IFNULL(enviar_fiado_whatsapp, 1)
WHERE id = 1", conexao);
        migracao.ExecuteNonQuery();
    }
}
