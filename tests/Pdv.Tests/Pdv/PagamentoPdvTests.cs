using MercadoPago.Client.Payment;
using Pdv_2._0;
using Pdv_2._0.Properties;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Pdv;

/// <summary>Payment rules the checkout applies before it saves a sale.</summary>
public class PagamentoPdvTests
{
    [Fact]
    public void ValorPagoSuficienteArredondaCentavosEExigePagamentoPositivo()
    {
        Assert.True(ValidacaoPagamentoVendaService.ValorSuficiente(9.999m, 10m));
        Assert.False(ValidacaoPagamentoVendaService.ValorSuficiente(9.99m, 10m));
        Assert.False(ValidacaoPagamentoVendaService.ValorSuficiente(0m, 0.01m));
        Assert.True(ValidacaoPagamentoVendaService.ValorSuficiente(0m, 0m));
    }

    [Fact]
    public void DescontoNaoPodePassarDosItensMaisAcrescimo()
    {
        Assert.False(DescontoVendaService.ExcedeValorDisponivel(10.004m, 8m, 2m));
        Assert.True(DescontoVendaService.ExcedeValorDisponivel(10.01m, 8m, 2m));
        // A negative total counts as zero: only the surcharge can be discounted.
        Assert.True(DescontoVendaService.ExcedeValorDisponivel(3m, -10m, 2m));
    }

    /// <summary>
    /// The Pix charge of FrmAguardandoPix: created pending with a payload, still pending on every
    /// poll (the sale waits), paid only once approved; a cancelled charge is no longer pending.
    /// </summary>
    [Fact]
    public async Task CobrancaPixFicaPendenteAteSerAprovada()
    {
        var pix = new PixService();
        Settings.Default.ChaveMercadoPago = "";
        await Assert.ThrowsAsync<InvalidOperationException>(() => pix.GerarPagamentoPix(10m));

        Settings.Default.ChaveMercadoPago = "TEST-chave";
        var cobranca = await pix.GerarPagamentoPix(25.90m);
        Assert.True(cobranca.PagamentoId > 0);
        Assert.StartsWith("000201", cobranca.Payload);
        Assert.Contains("25.90", cobranca.Payload);
        Assert.Equal("pending", await pix.ConsultarStatus(cobranca.OrderId));
        Assert.Equal("pending", await pix.ConsultarStatus(cobranca.OrderId));

        PaymentClient.AprovarPagamentoDeTeste(cobranca.PagamentoId);
        Assert.Equal("approved", await pix.ConsultarStatus(cobranca.OrderId));

        var outra = await pix.GerarPagamentoPix(5m);
        await pix.CancelarPagamentoPix(outra.PagamentoId);
        Assert.Equal("cancelled", await pix.ConsultarStatus(outra.OrderId));
        // A reference nothing was created for is reported pending, so the window keeps waiting.
        Assert.Equal("pending", await pix.ConsultarStatus("PDV_inexistente"));
    }

    [Fact]
    public void CupomMascaraCpfECnpj()
    {
        Assert.Equal("123.456.789-09", CupomDanfeLayout.FormatCpfCnpj("12345678909"));
        Assert.Equal("12.345.678/0001-95", CupomDanfeLayout.FormatCpfCnpj("12.345.678/0001-95"));
        Assert.Equal("123", CupomDanfeLayout.FormatCpfCnpj(" 123 "));
    }

    [Fact]
    public void BalancaSerialLeQuadrosDosProtocolos()
    {
        var prt1 = BalancaSerialProtocoloService.Interpretar("TOLEDO_PRT1", "lixo\u000201250\u0003\u000200300");
        Assert.True(prt1.Encontrado);
        Assert.Equal(1.250m, prt1.PesoQuilos);
        Assert.Equal(11, prt1.CaracteresConsumidos);

        var instavel = BalancaSerialProtocoloService.Interpretar("toledo_prt3", "\u0002IIIII\u0003");
        Assert.False(instavel.Encontrado);
        Assert.Equal("PESO_INSTAVEL", instavel.Estado);
        Assert.Equal(7, instavel.CaracteresConsumidos);

        Assert.Equal(2.345m, BalancaSerialProtocoloService.Interpretar("URANO_PROT2", "\u00022,345\r").PesoQuilos);
        // A frame still arriving is left whole in the buffer.
        var parcial = BalancaSerialProtocoloService.Interpretar("TOLEDO_PRT1", "\u0002012");
        Assert.False(parcial.Encontrado);
        Assert.Equal(0, parcial.CaracteresConsumidos);
        Assert.Equal(0.5m, BalancaSerialProtocoloService.Interpretar("", "00500").PesoQuilos);
        Assert.Equal((byte)0x05, BalancaSerialProtocoloService.ComandoSolicitacao("TOLEDO_PRT1"));
        Assert.Null(BalancaSerialProtocoloService.ComandoSolicitacao("URANO_PROT1"));
    }
}
