/*
 * Checks that the digital receipt for a sale is rebuilt from its stored rows: items, product
 * total, net total, payments, change, customer and the two credit-sale figures passed in. It then
 * checks the WhatsApp link built from the customer's phone, the banner for a cancelled sale, and
 * the null result for an unknown sale.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Vendascaixa;

[Collection("banco")]
public class CupomDigitalTests
{
    public CupomDigitalTests(BancoFixture _)
    {
        // xUnit builds a new instance for each test, so the conference structure is ensured before
        // every test; the fixture argument is discarded.
        FechamentoCaixaService.GarantirEstruturaConferencia();
    }

    [Fact]
    public void ReimpressaoMontaOCupomDaVendaEOLinkDoWhatsApp()
    {
        int cliente = Dados.Inserir("INSERT INTO cliente (nome, telefone) VALUES ('Maria Souza', '(11) 98765-4321')");
        int venda = Dados.Inserir("INSERT INTO vendas (id_cliente, valor_total, desconto, pago_dinheiro, pago_pix, troco) VALUES (@cl, 105, 5, 60, 50, 10)", ("@cl", cliente));
        Dados.Inserir("INSERT INTO itens_venda (id_venda, nome_produto, quantidade, valor_unitario, subtotal) VALUES (@v, 'ARROZ 5KG', 3, 25, 75)", ("@v", venda));
        Dados.Inserir("INSERT INTO itens_venda (id_venda, nome_produto, quantidade, valor_unitario, subtotal) VALUES (@v, 'FEIJAO 1KG', 3, 10, 30)", ("@v", venda));

        var cupom = CupomDigitalService.CarregarModelo(venda, 20m, 30m)!;

        Assert.Equal(new[] { "ARROZ 5KG", "FEIJAO 1KG" }, cupom.Itens.Select(i => i.Descricao));
        Assert.Equal(105m, cupom.ValorProdutos);
        // The items give 105, and the discount of 5 is taken off.
        Assert.Equal(100m, cupom.ValorTotal);
        Assert.Equal(new[] { ("Dinheiro", 60m), ("PIX", 50m) }, cupom.Pagamentos.Select(p => (p.Descricao, p.Valor)));
        Assert.Equal(10m, cupom.Troco);
        Assert.Equal("MARIA SOUZA", cupom.ConsumidorNome);
        // The two extra arguments given to CarregarModelo are expected back in these fields.
        Assert.Equal((20m, 30m), (cupom.ValorPagoFiado, cupom.SaldoRestanteFiado));
        Assert.Equal(string.Empty, cupom.FaixaStatus);

        string link = CupomDigitalService.MontarLinkWhatsApp(venda, cupom, CupomDigitalService.ObterTelefoneCliente(venda));
        // The phone is reduced to its digits and prefixed with 55.
        Assert.StartsWith("https://api.whatsapp.com/send?phone=5511987654321&text=", link);
        Assert.Contains(Uri.EscapeDataString("Total: *" + 100m.ToString("C2") + "*"), link);

        BancoFixture.Executar("UPDATE vendas SET status = 'Cancelada' WHERE id = @v", ("@v", venda));
        Assert.Equal("*** VENDA CANCELADA ***", CupomDigitalService.CarregarModelo(venda)!.FaixaStatus);
        // An id with no sale row gives null.
        Assert.Null(CupomDigitalService.CarregarModelo(venda + 1000));
    }
}
