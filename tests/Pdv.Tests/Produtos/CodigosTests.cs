/*
 * Tests three pure services with no database, so there is no collection attribute. It covers
 * internal barcode generation, scale-label parsing against the default layouts, and the embedded
 * IBS/CBS table lookup by CST, class and emission date.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>Internal barcodes, scale labels and the IBS/CBS classification table.</summary>
public class CodigosTests
{
    [Fact]
    public void CodigoInterno_EhUmEan13ValidoComPrefixo04()
    {
        string codigo = CodigoBarrasInternoService.Gerar(123);
        // The first twelve characters are the 04 prefix and the sequence zero-padded to ten
        // digits, so 123 gives 040000000123. The thirteenth character is the check digit.
        Assert.Equal("040000000123", codigo[..12]);
        Assert.True(EtiquetaBalancaService.ValidarDigitoEan13(codigo));
        // Sequences past ten digits wrap instead of growing the code.
        Assert.Equal(CodigoBarrasInternoService.Gerar(1), CodigoBarrasInternoService.Gerar(10_000_000_001));
    }

    [Fact]
    public void EtiquetaDePreco_NoLayoutPadraoDaBalanca()
    {
        var layouts = Pdv_2._0.Services.ConfiguracaoBalanca.CriarPadraoCompativel().Layouts;
        // 29 + PLU 0042 + price 001250 (12.50) + check digit.
        string semDv = "29" + "0042" + "001250";
        // Instead of hard-coding the check digit, the test tries 0 to 9 and Single keeps the only
        // digit that validates. Single throws if no digit validates, or if more than one does.
        string codigo = Enumerable.Range(0, 10).Select(d => semDv + d).Single(EtiquetaBalancaService.ValidarDigitoEan13);

        var lida = EtiquetaBalancaService.Interpretar(codigo, layouts);
        Assert.True(lida.Valida, lida.Erro);
        // The four-digit PLU field "0042" comes back without leading zeros.
        Assert.Equal("42", lida.Plu);
        // The six-digit field is read with two decimals: 001250 becomes 12.50.
        Assert.Equal(12.50m, lida.ValorCampo);
        Assert.Equal(TipoConteudoEtiquetaBalanca.Preco, lida.TipoConteudo);

        // Adds one to the check digit, wrapping 9 to 0, so the result always differs from the
        // valid digit.
        char errado = codigo[12] == '9' ? '0' : (char)(codigo[12] + 1);
        var invalida = EtiquetaBalancaService.Interpretar(codigo[..12] + errado, layouts);
        // The prefix still matches a layout, so the label is recognized but not valid.
        Assert.True(invalida.Reconhecida);
        Assert.False(invalida.Valida);
        // A regular barcode starting with 789 matches no scale layout.
        Assert.False(EtiquetaBalancaService.Interpretar("7891234567895", layouts).Reconhecida);
    }

    [Fact]
    public void ClassificacaoIbsCbs_VemDaTabelaIncorporada()
    {
        var emissao = new DateTime(2026, 6, 1);
        Assert.True(IbsCbsClassificacaoService.TentarObter("000", "000001", emissao, out var c, out _));
        Assert.True(c.PermiteNfe);
        Assert.True(IbsCbsClassificacaoService.ValidarParaNfeSuportada("000", "000001", emissao, out _, out _));

        // Class 000001 belongs to CST 000, so asking for it under CST 200 fails, and the message
        // names the right CST.
        Assert.False(IbsCbsClassificacaoService.TentarObter("200", "000001", emissao, out _, out string cstErrado));
        Assert.Contains("CST 000", cstErrado);
        // The same pair is refused for an earlier emission date, so the lookup depends on the
        // date.
        Assert.False(IbsCbsClassificacaoService.TentarObter("000", "000001", new DateTime(2025, 12, 31), out _, out _));
        Assert.False(IbsCbsClassificacaoService.TentarObter("000", "999999", emissao, out _, out _));
    }
}
