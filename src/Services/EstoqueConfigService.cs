/*
 * Reads and toggles the permitir_venda_sem_estoque flag in the configuracoes row with id 1. Every
 * public method first calls GarantirEstrutura, which runs the base migration, inserts that row
 * with defaults if it is absent and turns a NULL flag into 0. The parameterless overloads open and
 * close their own Conexao, and the others use a connection the caller already opened.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class EstoqueConfigService
{
    public static bool PermiteVendaSemEstoque()
    {
        var conexao = new Conexao();
        try
        {
            conexao.AbrirConexao();
            GarantirEstrutura(conexao.con);
            return PermiteVendaSemEstoque(conexao.con);
        }
        catch
        {
            // Any failure while connecting or querying is read as not allowed, so selling without
            // stock stays off on error.
            return false;
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    public static bool PermiteVendaSemEstoque(MySqlConnection conexao)
    {
        GarantirEstrutura(conexao);

        using var cmd = new MySqlCommand("SELECT IFNULL(permitir_venda_sem_estoque, 0) FROM configuracoes WHERE id = 1", conexao);
        object? resultado = cmd.ExecuteScalar();
        // Only a stored value of exactly 1 counts as allowed, so a missing row or any other number
        // gives false.
        return resultado != null && resultado != DBNull.Value && Convert.ToInt32(resultado) == 1;
    }

    public static bool AlternarVendaSemEstoque()
    {
        var conexao = new Conexao();
        try
        {
            conexao.AbrirConexao();
            GarantirEstrutura(conexao.con);

            // Unlike the read path, errors here reach the caller, and the finally block still
            // closes the connection.
            bool novoValor = !PermiteVendaSemEstoque(conexao.con);
            DefinirVendaSemEstoque(conexao.con, novoValor);

            return novoValor;
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    public static void DefinirVendaSemEstoque(MySqlConnection conexao, bool permitir)
    {
        GarantirEstrutura(conexao);

        using var cmd = new MySqlCommand(
            "UPDATE configuracoes SET permitir_venda_sem_estoque = @permitir WHERE id = 1",
            conexao);
        cmd.Parameters.AddWithValue("@permitir", permitir ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    public static void GarantirEstrutura(MySqlConnection conexao)
    {
        DatabaseMigrationService.GarantirEstruturaBase(conexao);

        using (var cmdConfig = new MySqlCommand(@"
INSERT INTO configuracoes (id, taxa_credito, taxa_debito, nome_loja, permitir_venda_sem_estoque)
SELECT 1, 3.00, 1.50, 'Minha Loja', 0
WHERE NOT EXISTS (SELECT 1 FROM configuracoes WHERE id = 1)", conexao))
        {
            cmdConfig.ExecuteNonQuery();
        }

        using (var cmdConfig = new MySqlCommand(@"
UPDATE configuracoes
SET permitir_venda_sem_estoque = IFNULL(permitir_venda_sem_estoque, 0)
WHERE id = 1", conexao))
        {
            cmdConfig.ExecuteNonQuery();
        }
    }

}
