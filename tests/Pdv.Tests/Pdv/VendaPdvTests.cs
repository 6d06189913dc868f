/*
 * Integration tests of the checkout save and of withdrawing a product kept as credit, run against
 * the shared database. Helpers insert a product and a customer, build a one-row cart DataTable
 * with the columns the repository reads, and read single values through BancoFixture. The first
 * test follows a credit sale with a stock lot, value credit and product credit into each table it
 * writes. The second shows that two failing saves leave no sale, stock change or movement behind.
 * The third withdraws a product credit in two steps down to zero and then past it.
 */
using System.Data;
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Repositories;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Pdv;

/// <summary>
/// The checkout's save path (F10 in FrmPdv → VendaRepository.SalvarVendaCompletaAsync) and the
/// withdrawal of a product left as credit (Ctrl+D → ClienteCreditoService.RetirarProduto).
/// </summary>
[Collection("banco")]
public class VendaPdvTests
{
    /// <summary>
    /// Returns the new product id, read with LAST_INSERT_ID in the same batch as the insert.
    /// </summary>
    private static int NovoProduto(decimal estoque, decimal preco, decimal custo)
    {
        var con = new Conexao();
        con.AbrirConexao();
        // Makes sure the base tables exist on a separate connection before inserting, so the
        // helper works on an empty database.
        try { DatabaseMigrationService.GarantirEstruturaBase(con.con); }
        finally { con.FecharConexao(); }
        // The barcode is the first 13 hex characters of a new GUID, so repeated runs do not insert
        // the same code twice.
        return Convert.ToInt32(BancoFixture.Executar(
            "INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque) VALUES (@c, 'ARROZ 1KG', 'UN', @custo, @p, @e); SELECT LAST_INSERT_ID();",
            ("@c", Guid.NewGuid().ToString("N")[..13]), ("@custo", custo), ("@p", preco), ("@e", estoque)));
    }

    private static int NovoCliente() => Convert.ToInt32(BancoFixture.Executar(
        "INSERT INTO cliente (nome) VALUES ('MARIA TESTE'); SELECT LAST_INSERT_ID();"));

    // The cart as FrmPdv.ConfigurarCarrinho builds it (the columns the repository reads).
    private static DataTable Carrinho(int idProduto, decimal qtd, decimal qtdCredito, decimal preco, List<BaixaLoteVenda>? lotes = null)
    {
        var t = new DataTable();
        t.Columns.Add("id", typeof(int));
        t.Columns.Add("descricao", typeof(string));
        t.Columns.Add("qtd", typeof(decimal));
        t.Columns.Add("qtd_credito", typeof(decimal));
        t.Columns.Add("preco_venda", typeof(decimal));
        t.Columns.Add("subtotal", typeof(decimal));
        t.Columns.Add("unidade", typeof(string));
        // The lot column exists only when lots are passed; the second and third tests build carts
        // without it.
        if (lotes != null) t.Columns.Add("lotes_venda", typeof(List<BaixaLoteVenda>));
        var r = t.NewRow();
        r["id"] = idProduto; r["descricao"] = "ARROZ 1KG"; r["qtd"] = qtd; r["qtd_credito"] = qtdCredito;
        // The subtotal covers the full quantity, including the part kept as credit: 3 × 5 = 15 in
        // the first test.
        r["preco_venda"] = preco; r["subtotal"] = qtd * preco; r["unidade"] = "UN";
        if (lotes != null) r["lotes_venda"] = lotes;
        t.Rows.Add(r);
        return t;
    }

    /// <summary>
    /// Converts the scalar to decimal, so counts from COUNT(*) are compared as decimals as well.
    /// </summary>
    private static decimal Dec(string sql, params (string, object?)[] p) => Convert.ToDecimal(BancoFixture.Executar(sql, p));

    [Fact]
    public async Task VendaFiadoCompletaGravaItensEstoqueLoteCreditoEContaAReceber()
    {
        // The product starts with 10 in stock, a price of 5 and a cost of 2. The lot L1 adds a
        // batch of 10 that expires in 30 days.
        int produto = NovoProduto(10m, 5m, 2m);
        int cliente = NovoCliente();
        long lote = Convert.ToInt64(BancoFixture.Executar(
            "INSERT INTO estoque_lotes (produto_id, lote, validade, quantidade_entrada, saldo, origem) VALUES (@p, 'L1', DATE_ADD(CURDATE(), INTERVAL 30 DAY), 10, 10, 'COMPRA'); SELECT LAST_INSERT_ID();",
            ("@p", produto)));
        var con = new Conexao();
        con.AbrirConexao();
        using (var trans = con.con.BeginTransaction())
        {
            // The value credit of 4 is registered in its own transaction and committed before the
            // sale, so the later save can spend it.
            ClienteCreditoValorService.RegistrarCredito(con.con, trans, cliente, "MARIA TESTE", 4m, 0, "TROCA", "teste", "credito de troca");
            trans.Commit();
        }
        con.FecharConexao();

        // 3 sold, 1 of them left with the shop as product credit; the 2 taken now come out of lot L1.
        long idVenda = await new VendaRepository().SalvarVendaCompletaAsync(
            15m, 1m, 0.5m, 0m, 0m, 0m, 0m, 1, cliente, true, 0m, 0m, "", "", 1,
            Carrinho(produto, 3m, 1m, 5m, new List<BaixaLoteVenda> { new(lote, 2m) }), "MARIA TESTE",
            creditoClienteAplicado: 4m, baixarCreditoCliente: true, usuarioCreditoCliente: "teste");

        Assert.True(idVenda > 0);
        Assert.Equal(15m, Dec("SELECT valor_total FROM vendas WHERE id=@v AND eh_fiado=1 AND id_cliente=@c", ("@v", idVenda), ("@c", cliente)));
        // Of 3 units sold with 1 kept as credit, 2 are delivered.
        Assert.Equal(2m, Dec("SELECT quantidade_entregue FROM itens_venda WHERE id_venda=@v AND quantidade=3 AND quantidade_credito=1", ("@v", idVenda)));
        // The unit cost stored on the item is the product's cost price of 2.
        Assert.Equal(2m, Dec("SELECT custo_unitario_venda FROM itens_venda WHERE id_venda=@v", ("@v", idVenda)));
        // Stock drops only by the 2 delivered units, 10 − 2 = 8; the credited unit stays on the
        // shelf.
        Assert.Equal(8m, Dec("SELECT estoque FROM produtos WHERE id=@p", ("@p", produto)));
        Assert.Equal(2m, Dec("SELECT quantidade FROM estoque_movimentos WHERE id_venda=@v AND tipo='SAIDA_VENDA' AND origem='VENDA'", ("@v", idVenda)));
        // The lot balance falls by the 2 units allocated to it, 10 − 2 = 8.
        Assert.Equal(8m, Dec("SELECT saldo FROM estoque_lotes WHERE id=@l", ("@l", lote)));
        // The credited unit becomes an open product credit of 1, linked to this sale and this
        // customer.
        Assert.Equal(1m, Dec("SELECT saldo FROM cliente_credito_produtos WHERE id_venda_origem=@v AND id_cliente=@c AND status='ABERTO'", ("@v", idVenda), ("@c", cliente)));
        Assert.Equal(14.5m, Dec("SELECT valor FROM contas_receber WHERE id_venda=@v AND status='Pendente'", ("@v", idVenda)));
        // The 4 of value credit applied to the sale uses up the whole balance, leaving 0.
        Assert.Equal(0m, ClienteCreditoValorService.ObterSaldo(cliente));
    }

    [Fact]
    public async Task VendaSemEstoqueOuComCreditoInsuficienteDesfazTudo()
    {
        // One unit in stock against a cart of 2. Removing vender_sem_estoque from the session
        // makes the shortage an error instead of a sale.
        int produto = NovoProduto(1m, 5m, 2m);
        int cliente = NovoCliente();
        decimal vendasAntes = Dec("SELECT COUNT(*) FROM vendas");
        Sessao.Permissoes.Remove("vender_sem_estoque");

        await Assert.ThrowsAsync<InvalidOperationException>(() => new VendaRepository().SalvarVendaCompletaAsync(
            10m, 0m, 0m, 10m, 0m, 0m, 0m, 1, 0, false, 0m, 0m, "", "", 1, Carrinho(produto, 2m, 0m, 5m), ""));

        // Stock is enough here, but the customer has no value credit to spend.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new VendaRepository().SalvarVendaCompletaAsync(
            5m, 0m, 0m, 0m, 0m, 0m, 0m, 1, cliente, false, 0m, 0m, "", "", 1, Carrinho(produto, 1m, 0m, 5m), "MARIA TESTE",
            creditoClienteAplicado: 5m, baixarCreditoCliente: true));

        // Both failed saves left the sale count, the stock of 1 and the movement table untouched,
        // so each attempt was rolled back whole.
        Assert.Equal(vendasAntes, Dec("SELECT COUNT(*) FROM vendas"));
        Assert.Equal(1m, Dec("SELECT estoque FROM produtos WHERE id=@p", ("@p", produto)));
        Assert.Equal(0m, Dec("SELECT COUNT(*) FROM estoque_movimentos WHERE id_produto=@p", ("@p", produto)));
    }

    [Fact]
    public async Task RetiradaDoCreditoDeProdutoBaixaEstoqueEEncerraNoSaldoZero()
    {
        // Stock 5, price 4 and a cart of 3 with all 3 kept as credit.
        int produto = NovoProduto(5m, 4m, 1m);
        int cliente = NovoCliente();
        long idVenda = await new VendaRepository().SalvarVendaCompletaAsync(
            12m, 0m, 0m, 12m, 0m, 0m, 0m, 1, cliente, false, 0m, 0m, "", "", 1, Carrinho(produto, 3m, 3m, 4m), "MARIA TESTE");
        // Everything was left as credit: nothing leaves stock at the sale.
        Assert.Equal(5m, Dec("SELECT estoque FROM produtos WHERE id=@p", ("@p", produto)));
        long credito = Convert.ToInt64(BancoFixture.Executar("SELECT id FROM cliente_credito_produtos WHERE id_venda_origem=@v", ("@v", idVenda)));
        // The customer's product credit balance is the 3 units just left with the shop.
        Assert.Equal(3m, ClienteCreditoService.ObterSaldoProduto(cliente));

        // Withdrawing 2 of the 3 leaves a balance of 1 and takes stock from 5 to 3.
        var parcial = ClienteCreditoService.RetirarProduto(credito, 2m, "teste");
        Assert.Equal(1m, parcial.SaldoApos);
        Assert.Equal(3m, Dec("SELECT estoque FROM produtos WHERE id=@p", ("@p", produto)));
        // Asking for 1.5 when only 1 remains throws and changes nothing.
        Assert.Throws<InvalidOperationException>(() => ClienteCreditoService.RetirarProduto(credito, 1.5m, "teste"));

        // The last unit brings the total withdrawn to 3. The credit closes as ENCERRADO, stock
        // ends at 2, and each of the two withdrawals leaves one SAIDA_RETIRADA_CREDITO movement.
        var final = ClienteCreditoService.RetirarProduto(credito, 1m, "teste");
        Assert.Equal(3m, final.QuantidadeRetiradaTotal);
        Assert.Equal("ENCERRADO", BancoFixture.Executar("SELECT status FROM cliente_credito_produtos WHERE id=@c", ("@c", credito)));
        Assert.Equal(2m, Dec("SELECT estoque FROM produtos WHERE id=@p", ("@p", produto)));
        Assert.Equal(2m, Dec("SELECT COUNT(*) FROM estoque_movimentos WHERE id_credito_produto=@c AND tipo='SAIDA_RETIRADA_CREDITO'", ("@c", credito)));
        // A closed credit rejects any further withdrawal.
        Assert.Throws<InvalidOperationException>(() => ClienteCreditoService.RetirarProduto(credito, 1m, "teste"));
    }
}
