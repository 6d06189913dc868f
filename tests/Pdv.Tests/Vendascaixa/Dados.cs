/*
 * Gives the tests short helpers that insert a row and return its id, open a till or create a
 * product with fixed values, read a product's stock, and run a block inside a transaction that is
 * committed only if the block returns.
 */
using MySqlConnector;
using Pdv_2._0;

namespace Pdv.Tests.Vendascaixa;

/// <summary>Rows the sales and cash tests insert, and a transaction on the program's connection.</summary>
internal static class Dados
{
    /// <summary>
    /// The trailing SELECT LAST_INSERT_ID() makes the fixture's scalar result the new row's
    /// auto-increment id.
    /// </summary>
    public static int Inserir(string sql, params (string nome, object? valor)[] parametros)
        => Convert.ToInt32(BancoFixture.Executar(sql + "; SELECT LAST_INSERT_ID()", parametros));

    public static int Caixa(decimal fundo)
        => Inserir("INSERT INTO caixa (usuario_id, operador, status, valor_inicial, data_abertura) VALUES (1, 'OPERADOR TESTE', 'Aberto', @f, NOW())", ("@f", fundo));

    public static int Produto(decimal estoque)
        => Inserir("INSERT INTO produtos (descricao, unidade, preco_venda, estoque) VALUES ('PRODUTO TESTE', 'UN', 50, @e)", ("@e", estoque));

    public static decimal Estoque(int idProduto)
        => Convert.ToDecimal(BancoFixture.Executar("SELECT estoque FROM produtos WHERE id = @id", ("@id", idProduto)));

    public static void EmTransacao(Action<MySqlConnection, MySqlTransaction> acao)
    {
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            // If the action throws, Commit is skipped and the uncommitted transaction is disposed,
            // so its writes are discarded; the refusal tests rely on this.
            using var trans = con.con.BeginTransaction();
            acao(con.con, trans);
            trans.Commit();
        }
        finally
        {
            con.FecharConexao();
        }
    }
}
