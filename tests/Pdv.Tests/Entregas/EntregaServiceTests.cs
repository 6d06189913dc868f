using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Entregas;

/// <summary>
/// A delivery from the checkout to the door: registered before the sale is saved, linked to the
/// saved sale, moved through its statuses, paid into the till, or cancelled with its sale.
/// </summary>
[Collection("banco")]
public sealed class EntregaServiceTests
{
    private static long Id(string sql, params (string, object?)[] p) => Convert.ToInt64(BancoFixture.Executar(sql + "; SELECT LAST_INSERT_ID();", p));

    private static (int cliente, int caixa, int produto) Cenario(decimal estoque)
    {
        Sessao.IdUsuario = 4242;
        Sessao.NomeUsuario = "ENTREGAS TESTE";
        // The operator's open till; closed tills of the same user are ignored.
        int caixa = (int)Id("INSERT INTO caixa (usuario_id, status, valor_inicial, data_abertura) VALUES (@u, 'Aberto', 0, NOW())", ("@u", Sessao.IdUsuario));
        int cliente = (int)Id("INSERT INTO cliente (nome, telefone) VALUES ('CLIENTE ENTREGA', '51999990000')");
        int produto = (int)Id("INSERT INTO produtos (descricao, estoque) VALUES ('PRODUTO ENTREGA', @e)", ("@e", estoque));
        return (cliente, caixa, produto);
    }

    private static long Venda(int cliente, int caixa, int produto, decimal quantidade, decimal unitario, decimal taxa, decimal pagoDinheiro)
    {
        long venda = Id(@"INSERT INTO vendas (id_cliente, id_caixa, status, valor_total, desconto, acrescimo, pago_dinheiro, pago_cartao, pago_pix, troco, eh_fiado, data_venda)
VALUES (@c, @cx, 'Concluida', @total, 0, @taxa, @din, 0, 0, 0, 0, NOW())",
            ("@c", cliente), ("@cx", caixa), ("@total", quantidade * unitario), ("@taxa", taxa), ("@din", pagoDinheiro));
        BancoFixture.Executar("INSERT INTO itens_venda (id_venda, id_produto, nome_produto, quantidade, valor_unitario) VALUES (@v, @p, 'PRODUTO ENTREGA', @q, @u)",
            ("@v", venda), ("@p", produto), ("@q", quantidade), ("@u", unitario));
        return venda;
    }

    [Fact]
    public void Entrega_registrada_no_pdv_vinculada_a_venda_e_recebida_no_caixa()
    {
        var (cliente, caixa, produto) = Cenario(10m);
        // The checkout may hand a till id of 0 when it can't find one.
        long entrega = EntregaService.Registrar(new EntregaNova
        {
            IdCaixaOrigem = 0, IdCliente = cliente, Cliente = "CLIENTE ENTREGA", Telefone = "51999990000",
            Endereco = "RUA A, 1", Pagamento = "RECEBER NO CLIENTE · DINHEIRO", CobrarNaEntrega = true,
            Taxa = 7m, Total = 57m, ItensResumo = "1x PRODUTO ENTREGA"
        });
        EntregaService.AtualizarStatus(entrega, "EM_SEPARACAO", null, "separando", null, null);
        // It can't be delivered before the sale exists.
        Assert.Throws<InvalidOperationException>(() =>
            EntregaService.AtualizarStatus(entrega, "ENTREGUE", "MOTOBOY", null, "CLIENTE", null, "DINHEIRO"));

        // The cart grew after the delivery was registered: 2 x 30 + fee 7.
        long venda = Venda(cliente, caixa, produto, 2m, 30m, 7m, 0m);
        EntregaService.VincularVenda(entrega, venda, null);

        var vinculada = EntregaService.ObterPorId(entrega);
        Assert.Equal(venda, vinculada.IdVenda);
        Assert.Equal(67m, vinculada.Total);
        Assert.Contains(EntregaService.ListarPendentesDoCaixa(caixa), p => p.Id == entrega);

        EntregaService.AtualizarStatus(entrega, "SAIU_ENTREGA", "MOTOBOY", null, null, null);
        EntregaService.AtualizarStatus(entrega, "ENTREGUE", "MOTOBOY", null, "CLIENTE", "123", "DINHEIRO");

        Assert.Equal(67m, Convert.ToDecimal(BancoFixture.Executar(
            "SELECT valor FROM movimentacoes WHERE id_venda = @v AND origem = 'RECEBIMENTO_ENTREGA' AND id_caixa = @c", ("@v", venda), ("@c", caixa))));
        // Saving it as delivered again takes no second payment.
        EntregaService.AtualizarStatus(entrega, "ENTREGUE", "MOTOBOY", null, "CLIENTE", "123", "DINHEIRO");
        Assert.Equal(1L, Convert.ToInt64(BancoFixture.Executar(
            "SELECT COUNT(*) FROM movimentacoes WHERE id_venda = @v AND origem = 'RECEBIMENTO_ENTREGA'", ("@v", venda))));
        Assert.DoesNotContain(EntregaService.ListarPendentesDoCaixa(caixa), p => p.Id == entrega);
        // Once paid it can't go back to an open status.
        Assert.Throws<InvalidOperationException>(() => EntregaService.AtualizarStatus(entrega, "SAIU_ENTREGA", "MOTOBOY", null, null, null));

        var historico = EntregaService.ListarHistorico(entrega);
        // The link row keeps the status the delivery had reached.
        Assert.Contains(historico, h => h.StatusAnterior == "EM_SEPARACAO" && h.StatusNovo == "EM_SEPARACAO");
        Assert.Contains(historico, h => h.StatusAnterior == "SAIU_ENTREGA" && h.StatusNovo == "ENTREGUE" && h.RecebedorNome == "CLIENTE");
    }

    [Fact]
    public void Cancelar_a_entrega_cancela_a_venda_e_devolve_o_estoque()
    {
        // The sale took 2 units out of 10.
        var (cliente, caixa, produto) = Cenario(8m);
        long entrega = EntregaService.Registrar(new EntregaNova
        {
            IdCaixaOrigem = caixa, IdCliente = cliente, Cliente = "CLIENTE ENTREGA", Endereco = "RUA B, 2",
            Pagamento = "PAGO NO CAIXA", CobrarNaEntrega = false, Total = 40m
        });
        long venda = Venda(cliente, caixa, produto, 2m, 20m, 0m, 40m);
        EntregaService.VincularVenda(entrega, venda, "DINHEIRO");

        EntregaService.AtualizarStatus(entrega, "CANCELADO", null, "CLIENTE DESISTIU", null, null);

        Assert.Equal("CANCELADO", EntregaService.ObterPorId(entrega).Status);
        Assert.Equal("Cancelada", BancoFixture.Executar("SELECT status FROM vendas WHERE id = @v", ("@v", venda)));
        Assert.Equal(10m, Convert.ToDecimal(BancoFixture.Executar("SELECT estoque FROM produtos WHERE id = @p", ("@p", produto))));
        // Cancelling again repeats no stock movement.
        EntregaService.AtualizarStatus(entrega, "CANCELADO", null, "CLIENTE DESISTIU", null, null);
        Assert.Equal(10m, Convert.ToDecimal(BancoFixture.Executar("SELECT estoque FROM produtos WHERE id = @p", ("@p", produto))));

        // A delivery whose sale was never saved is cancelled when the checkout clears the cart.
        long pendente = EntregaService.Registrar(new EntregaNova
        {
            IdCaixaOrigem = caixa, IdCliente = cliente, Cliente = "CLIENTE ENTREGA", Endereco = "RUA B, 2", Pagamento = "PAGO NO CAIXA", Total = 10m
        });
        EntregaService.CancelarPendente(pendente, "VENDA CANCELADA NO PDV");
        Assert.Equal("CANCELADO", EntregaService.ObterPorId(pendente).Status);
    }

    [Fact]
    public void Venda_finalizada_recebe_cliente_e_entrega_sem_cobranca_e_cai_com_o_cancelamento_da_venda()
    {
        var (cliente, caixa, produto) = Cenario(10m);
        long venda = Venda(cliente, caixa, produto, 1m, 25m, 0m, 25m);
        BancoFixture.Executar("UPDATE vendas SET id_cliente = NULL WHERE id = @v", ("@v", venda));

        // A CONSUMIDOR FINAL sale gets its customer first (Ultimas Vendas), then the delivery.
        Assert.Throws<InvalidOperationException>(() => EntregaService.ObterVendaFinalizadaParaEntrega(venda));
        EntregaService.VincularClienteVendaFinalizada(venda, cliente);
        var dados = EntregaService.ObterVendaFinalizadaParaEntrega(venda);
        Assert.Equal(25m, dados.Total);

        long entrega = EntregaService.RegistrarVendaFinalizada(venda, "rua c, 3", dados.Telefone, "");
        var criada = EntregaService.ObterPorId(entrega);
        Assert.False(criada.CobrarNaEntrega);
        Assert.Equal((venda, 0m, 25m, "RUA C, 3"), (criada.IdVenda!.Value, criada.Taxa, criada.Total, criada.Endereco));
        Assert.Equal(entrega, EntregaService.ObterVendaFinalizadaParaEntrega(venda).EntregaExistenteId);
        Assert.Throws<InvalidOperationException>(() => EntregaService.RegistrarVendaFinalizada(venda, "RUA C, 3", "", ""));

        // Cancelling the sale cancels its delivery, in the sale's own transaction.
        BancoFixture.Executar("UPDATE vendas SET status = 'Cancelada' WHERE id = @v", ("@v", venda));
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            using var t = con.con.BeginTransaction();
            EntregaService.CancelarEntregasDaVenda(con.con, t, venda);
            t.Commit();
        }
        finally { con.FecharConexao(); }
        Assert.Equal("CANCELADO", EntregaService.ObterPorId(entrega).Status);
    }
}
