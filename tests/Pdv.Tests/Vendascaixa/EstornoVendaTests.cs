/*
 * Exercises refunds of a sale through the refund and stock services, each inside a transaction on
 * the program's connection. One test splits a partial return over the original payment forms, and
 * the other pays back a full cancellation in cash. After each step the test reads the stock, the
 * balance still refundable per form and the till summary, to check that each moved by the expected
 * amount.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Vendascaixa;

[Collection("banco")]
public class EstornoVendaTests
{
    [Fact]
    public void DevolucaoParcialEstornaNaFormaOriginalDevolveEstoqueEBaixaOSaldo()
    {
        // The till opens with a fund of 100, and the product starts with 10 in stock.
        int caixa = Dados.Caixa(100m);
        int produto = Dados.Produto(10m);
        // 60 on a credit card stored with its accented name, 40 in cash.
        int venda = Dados.Inserir(@"INSERT INTO vendas (id_caixa, valor_total, pago_dinheiro, pago_cartao, cartao1_valor, cartao1_tipo)
            VALUES (@c, 100, 40, 60, 60, 'Crédito')", ("@c", caixa));
        int item = Dados.Inserir("INSERT INTO itens_venda (id_venda, id_produto, nome_produto, quantidade, valor_unitario, subtotal) VALUES (@v, @p, 'PRODUTO TESTE', 2, 50, 100)",
            ("@v", venda), ("@p", produto));

        // One of the two units comes back, refunded in the forms it was paid with.
        Dados.EmTransacao((con, trans) =>
        {
            var saldos = EstornoPagamentoService.ObterSaldos(con, venda, trans, true);
            // The accented card type 'Crédito' is expected under CARTAO_CREDITO, listed after
            // cash.
            Assert.Equal(new[] { ("DINHEIRO", 40m), ("CARTAO_CREDITO", 60m) }, saldos.Select(s => (s.Forma, s.Disponivel)));

            // The amount is split in proportion to what is left per form: 50 × 40/100 = 20 in cash
            // and 50 × 60/100 = 30 on the card.
            var parcelas = EstornoPagamentoService.Ratear(saldos, 50m);
            Assert.Equal(new[] { ("DINHEIRO", 20m), ("CARTAO_CREDITO", 30m) }, parcelas.Select(p => (p.Forma, p.Valor)));

            EstoqueMovimentoService.Movimentar(con, trans, produto, 1m, true, "ENTRADA_DEVOLUCAO", "TROCA_GARANTIA", venda, item, null, $"Troca/garantia da venda #{venda}");
            EstornoPagamentoService.Registrar(con, trans, venda, caixa, parcelas, "TROCA_GARANTIA", "Troca/garantia", "NSU123", false);
        });

        // The returned unit goes back into stock: 10 + 1.
        Assert.Equal(11m, Dados.Estoque(produto));
        Dados.EmTransacao((con, trans) =>
        {
            var restante = EstornoPagamentoService.ObterSaldos(con, venda, trans);
            Assert.Equal(new[] { ("DINHEIRO", 20m), ("CARTAO_CREDITO", 30m) }, restante.Select(s => (s.Forma, s.Disponivel)));
            // More than what is left to refund is refused.
            Assert.Throws<InvalidOperationException>(() => EstornoPagamentoService.Ratear(restante, 60m));
        });

        var resumo = FechamentoCaixaService.ObterResumo(caixa)!;
        Assert.Equal(30m, resumo.EstornosCartaoCredito);
        // The cash part is expected as a withdrawal of 20, and both parts together as counter
        // refunds of 50; the drawer ends at the 100 fund + 40 cash sale − 20 refunded = 120.
        Assert.Equal(20m, resumo.Sangrias);
        Assert.Equal(50m, resumo.DevolucoesAVista);
        Assert.Equal(120m, resumo.TotalGavetaFinal);
    }

    [Fact]
    public void CancelamentoInteiroDevolveEmDinheiroSomenteComGavetaSuficiente()
    {
        int caixa = Dados.Caixa(50m);
        int produto = Dados.Produto(5m);
        int venda = Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_dinheiro, pago_pix) VALUES (@c, 70, 40, 30)", ("@c", caixa));
        Dados.Inserir("INSERT INTO itens_venda (id_venda, id_produto, nome_produto, quantidade, valor_unitario, subtotal) VALUES (@v, @p, 'PRODUTO TESTE', 1, 70, 70)",
            ("@v", venda), ("@p", produto));

        // A partial cash return larger than the drawer (50 + 40) is refused and nothing is written.
        Assert.Throws<InvalidOperationException>(() => Dados.EmTransacao((con, trans) =>
            EstornoPagamentoService.RegistrarDevolucaoEmDinheiro(con, trans, venda, caixa,
                new[] { new ParcelaEstorno("DINHEIRO", "Dinheiro", 40m), new ParcelaEstorno("PIX", "Pix", 60m) },
                "TROCA_GARANTIA", "Troca/garantia", false)));

        // The whole sale undone as the cancellation does it: status, stock, then the refund.
        Dados.EmTransacao((con, trans) =>
        {
            var saldos = EstornoPagamentoService.ObterSaldos(con, venda, trans);
            // Splitting the full 70 gives each form its whole balance: 40 in cash and 30 by PIX.
            var parcelas = EstornoPagamentoService.Ratear(saldos, saldos.Sum(s => s.Disponivel));
            using (var cmd = new MySqlConnector.MySqlCommand("UPDATE vendas SET status = 'Cancelada' WHERE id = @id", con, trans))
            {
                cmd.Parameters.AddWithValue("@id", venda);
                cmd.ExecuteNonQuery();
            }
            EstoqueMovimentoService.Movimentar(con, trans, produto, 1m, permitirEstoqueNegativo: true, tipo: "ENTRADA_CANCELAMENTO",
                origem: "CANCELAMENTO_VENDA", idVenda: venda, observacao: $"Cancelamento da venda #{venda}");
            EstornoPagamentoService.RegistrarDevolucaoEmDinheiro(con, trans, venda, caixa, parcelas, "CANCELAMENTO_VENDA", "Cancelamento", true);
        });

        // The cancelled unit goes back into stock: 5 + 1.
        Assert.Equal(6m, Dados.Estoque(produto));
        // After the full refund, nothing is left to refund in any form.
        Dados.EmTransacao((con, trans) => Assert.Equal(0m, EstornoPagamentoService.ObterSaldos(con, venda, trans).Sum(s => s.Disponivel)));
        var resumo = FechamentoCaixaService.ObterResumo(caixa)!;
        // The cancelled sale no longer counts as a cash sale.
        Assert.Equal(0m, resumo.VendasDinheiro);
        // Both parts, the 40 in cash and the 30 by PIX, are paid out of the drawer in cash.
        Assert.Equal(70m, resumo.EstornosDinheiroCancelamento);
        // The drawer held 50 + 40 and paid 70 back; the sale's own 40 is no longer counted.
        Assert.Equal(20m, resumo.TotalGavetaFinal);
    }
}
