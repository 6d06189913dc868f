/*
 * Checks two things against the shared test database. The seeded CFOP table must hold exactly the
 * listed sale codes. The IBS/CBS classification check must accept CST 200 and 410 rows with their
 * table reductions and refuse a class that needs a group the emission does not build. The "banco"
 * collection keeps these tests from running in parallel with the other tests that use the same
 * database.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>The CFOP list the product form offers and the CST 200/410 rows of the cClassTrib table.</summary>
[Collection("banco")]
public class ClassificacaoTributariaTests
{
    [Fact]
    public void BancoNovo_TrazOsCfopsDeVendaOficiais()
    {
        // GROUP_CONCAT with ORDER BY yields one comma-separated string, so the assert fails on an
        // extra, missing or misordered code.
        Assert.Equal("5101,5102,5103,5104,5401,5403,5405,6101,6102,6103,6104,6107,6108,6401,6403,6404",
            BancoFixture.Executar("SELECT GROUP_CONCAT(codigo ORDER BY codigo) FROM cfop"));
        Assert.Equal("Venda de mercadoria adquirida ou recebida de terceiros em operação com mercadoria sujeita ao regime de substituição tributária, na condição de contribuinte substituído.",
            BancoFixture.Executar("SELECT descricao FROM cfop WHERE codigo = '5405'"));
    }

    [Fact]
    public void Cst200E410_SaoAceitosComAReducaoDaTabela()
    {
        // A fixed emission date keeps the date-dependent lookup independent of today's date.
        var emissao = new DateTime(2026, 6, 1);
        // The service's error text is the assert message, so a failure shows its reason.
        Assert.True(IbsCbsClassificacaoService.ValidarParaNfeSuportada("200", "200034", emissao, out var alimentos, out string erro), erro);
        // The tuple compares all three fields in one assert: a reduction of 60 on both taxes, and
        // NFC-e allowed.
        Assert.Equal((60m, 60m, true), (alimentos!.ReducaoIbs, alimentos.ReducaoCbs, alimentos.PermiteNfce));
        Assert.True(IbsCbsClassificacaoService.ValidarParaNfeSuportada("410", "410999", emissao, out var naoOnerosa, out erro), erro);
        // Class 410999 is accepted but carries no IBS reduction.
        Assert.Equal(0m, naoOnerosa!.ReducaoIbs);

        // 200022 asks for the regular-taxation group, which the emission does not build.
        Assert.False(IbsCbsClassificacaoService.ValidarParaNfeSuportada("200", "200022", emissao, out _, out erro));
        // Only a fragment of the message is checked, so rewording the rest keeps the test passing.
        Assert.Contains("grupo especial", erro);
    }
}
