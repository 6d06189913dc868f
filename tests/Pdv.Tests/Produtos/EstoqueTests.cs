/*
 * Runs EstoqueMovimentoService.Movimentar against the shared database. The cases are a purchase
 * split into lots followed by a sale, an entry without lot data, a withdrawal beyond the stock,
 * and a movement whose expected balance no longer holds. Each test creates its own product, runs
 * each movement in a committed transaction through NaTransacao, and then reads produtos.estoque
 * and estoque_lotes back. A refused movement must throw InvalidOperationException and leave the
 * stock as it was.
 */
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>
/// Stock movements with lots and validity (EstoqueMovimentoService, EstoqueLoteService), the way
/// FrmMovimentarEstoque, FrmProdutoFornecedores and the purchase-XML import call them.
/// </summary>
[Collection("banco")]
public class EstoqueTests
{
    /// <summary>
    /// Inserts an active UN product with cost 2, price 5 and the given stock. The random ten-digit
    /// suffix after 789 makes barcode clashes between runs on the shared database unlikely.
    /// </summary>
    private static int NovoProduto(string descricao, decimal estoque, bool controlaLote)
    {
        var id = BancoFixture.Executar(
            "INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo, controla_lote_validade) " +
            "VALUES (@c, @d, 'UN', 2, 5, @e, 0, 1, @l); SELECT LAST_INSERT_ID();",
            ("@c", "789" + Random.Shared.NextInt64(1_000_000_000, 9_999_999_999)), ("@d", descricao), ("@e", estoque), ("@l", controlaLote));
        return Convert.ToInt32(id);
    }

    /// <summary>
    /// Opens a connection and ensures the supplier-link structure before the transaction starts. It
    /// then runs the action and commits. If the action throws, Commit is skipped and disposing the
    /// uncommitted transaction discards its writes, which is why refused movements leave the stock
    /// untouched. The connection is closed in every case.
    /// </summary>
    private static T NaTransacao<T>(Func<MySqlConnection, MySqlTransaction, T> acao)
    {
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            ProdutoFornecedorService.GarantirEstrutura(con.con);
            using var tx = con.con.BeginTransaction();
            var resultado = acao(con.con, tx);
            tx.Commit();
            return resultado;
        }
        finally
        {
            con.FecharConexao();
        }
    }

    private static decimal Escalar(string sql, int produto)
        => Convert.ToDecimal(BancoFixture.Executar(sql, ("@p", produto)));

    [Fact]
    public void CompraEmLotes_SaidaDeVendaConsomePrimeiroOLoteQueVenceAntes()
    {
        int produto = NovoProduto("IOGURTE LOTE", 0, controlaLote: true);
        // The two lots add up to 10, the quantity moved. The lot added second expires first, 5
        // days out against 30.
        var compra = new EntradaCompraLote(null, "NF 10", "", 10, 1.5m, "", null)
        {
            Lotes = new[]
            {
                new ParcelaLote("L-TARDE", DateTime.Today.AddDays(30), 6),
                new ParcelaLote("L-CEDO", DateTime.Today.AddDays(5), 4)
            }
        };

        var entrada = NaTransacao((c, t) => EstoqueMovimentoService.Movimentar(c, t, produto, 10, false,
            "ENTRADA_COMPRA_MANUAL", "COMPRA_MANUAL", observacao: "teste", compra: compra));
        Assert.Equal(10m, entrada.EstoqueAtual);

        // A sale of 5 is expected to drain the 4 units of L-CEDO first and take 1 from L-TARDE,
        // leaving 0 and 5.
        var venda = NaTransacao((c, t) => EstoqueMovimentoService.Movimentar(c, t, produto, -5, false,
            "SAIDA_VENDA", "VENDA", idVenda: 900001, idItemVenda: 900001));
        Assert.Equal(5m, venda.EstoqueAtual);

        Assert.Equal(0m, Escalar("SELECT saldo FROM estoque_lotes WHERE produto_id=@p AND lote='L-CEDO'", produto));
        Assert.Equal(5m, Escalar("SELECT saldo FROM estoque_lotes WHERE produto_id=@p AND lote='L-TARDE'", produto));
        Assert.Equal(5m, Escalar("SELECT estoque FROM produtos WHERE id=@p", produto));
        // The invariant every movement must keep: the lot balances add up to the product's stock.
        Assert.Equal(Escalar("SELECT estoque FROM produtos WHERE id=@p", produto),
            Escalar("SELECT SUM(saldo) FROM estoque_lotes WHERE produto_id=@p", produto));
    }

    [Fact]
    public void ProdutoComControleDeLote_RecusaEntradaSemLoteEValidade()
    {
        int produto = NovoProduto("QUEIJO LOTE", 0, controlaLote: true);
        // No Lotes are set, so the entry carries no lot or validity for a lot-controlled product.
        var semLote = new EntradaCompraLote(null, "NF 11", "", 3, 4m, "", null);

        Assert.Throws<InvalidOperationException>(() => NaTransacao((c, t) => EstoqueMovimentoService.Movimentar(
            c, t, produto, 3, false, "ENTRADA_MANUAL", "MOVIMENTACAO_ESTOQUE", compra: semLote)));
        // The exception rolled back the transaction, so the stock is still 0.
        Assert.Equal(0m, Escalar("SELECT estoque FROM produtos WHERE id=@p", produto));
    }

    [Fact]
    public void SaidaAlemDoSaldo_SoPassaQuandoEstoqueNegativoEPermitido()
    {
        int produto = NovoProduto("SABAO SEM LOTE", 2, controlaLote: false);

        // The fifth argument, false, refuses negative stock, so taking 3 from a stock of 2 must
        // fail.
        var erro = Assert.Throws<InvalidOperationException>(() => NaTransacao((c, t) => EstoqueMovimentoService.Movimentar(
            c, t, produto, -3, false, "SAIDA_MANUAL", "MOVIMENTACAO_ESTOQUE")));
        Assert.Contains("Estoque insuficiente", erro.Message);
        Assert.Equal(2m, Escalar("SELECT estoque FROM produtos WHERE id=@p", produto));

        // The same withdrawal with that flag set to true passes and leaves 2 − 3 = −1.
        var r = NaTransacao((c, t) => EstoqueMovimentoService.Movimentar(
            c, t, produto, -3, true, "SAIDA_MANUAL", "MOVIMENTACAO_ESTOQUE"));
        Assert.Equal(-1m, r.EstoqueAtual);
        // The stock that predates lot tracking becomes a lot, and the shortfall a negative one,
        // so the lots still add up to the product's stock.
        Assert.Equal(-1m, Escalar("SELECT SUM(saldo) FROM estoque_lotes WHERE produto_id=@p", produto));
    }

    [Fact]
    public void SaldoEsperadoDiferente_CancelaAMovimentacao()
    {
        int produto = NovoProduto("ARROZ CONFERIDO", 8, controlaLote: false);
        // The XML import passes the stock it showed; a change in between is refused, not overwritten.
        var plano = EstoqueImportacaoXmlService.CriarPlano(10, 6, 14, saldoConferidoManualmente: true);
        // The plan rests on a shown stock of 10, a note quantity of 6 and a checked final stock of
        // 14. With a manually checked balance the variation is 14 − 10 = 4, not 6.
        Assert.Equal(4m, plano.Variacao);
        // The product actually holds 8, not the 10 the plan assumed, so the movement is refused.
        Assert.Throws<InvalidOperationException>(() => NaTransacao((c, t) => EstoqueMovimentoService.Movimentar(
            c, t, produto, plano.Variacao, false, "AJUSTE_ENTRADA_XML", "IMPORTACAO_XML_NFE", estoqueEsperado: plano.EstoqueEsperado)));
        // The stock stays at 8; the refused change was not applied over it.
        Assert.Equal(8m, Escalar("SELECT estoque FROM produtos WHERE id=@p", produto));
    }
}
