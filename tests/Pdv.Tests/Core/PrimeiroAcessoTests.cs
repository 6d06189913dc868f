/*
 * Checks first-run setup. Deleting every level-3 user makes PrecisaCriarAdministrador true and
 * creating one makes it false. Licence data is saved and read back normalised: tax id and CEP keep
 * digits only, and plan and UF come back in upper case. CorrigirDadosLicenca validates the tax id
 * before it replaces the company name.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Core;

/// <summary>First run: the administrator and the company record.</summary>
[Collection("banco")]
public class PrimeiroAcessoTests
{
    [Fact]
    public void PrimeiroAcesso_CriaAdministradorEEmpresa()
    {
        BancoFixture.Executar("DELETE FROM usuarios WHERE nivel = 3");
        Assert.True(PrimeiroAcessoService.PrecisaCriarAdministrador());

        PrimeiroAcessoService.CriarAdministrador("Dona da Loja", "admin_teste", "senha123");
        Assert.False(PrimeiroAcessoService.PrecisaCriarAdministrador());
        // The repeated creation throws, and the stored hash still verifies senha123, so the
        // refused call did not overwrite the first administrator.
        Assert.Throws<InvalidOperationException>(() => PrimeiroAcessoService.CriarAdministrador("Outra", "admin_teste", "x"));
        string hash = Convert.ToString(BancoFixture.Executar("SELECT senha_hash FROM usuarios WHERE usuario = 'admin_teste'"))!;
        Assert.True(UsuarioSenhaService.VerificarSenha("senha123", hash, string.Empty));

        PrimeiroAcessoService.SalvarDadosLicencaInicial("11.222.333/0001-81", "Mercado Teste", telefone: "(11) 4000-0000",
            cep: "01310-100", numero: "100", planoTeste: "fiscal", cidade: "Sao Paulo", uf: "sp");
        Assert.Equal(("11222333000181", "Mercado Teste"), PrimeiroAcessoService.ObterDadosLicencaLocal());
        Assert.Equal("FISCAL", PrimeiroAcessoService.ObterPlanoTeste());
        var contato = PrimeiroAcessoService.ObterContatoEmpresaParaLicenca();
        Assert.Equal(("01310100", "SP", "Sao Paulo"), (contato.cep, contato.uf, contato.cidade));

        // The correction keeps the document rule: an invalid one is refused, a valid one replaces the name.
        Assert.Throws<InvalidOperationException>(() => PrimeiroAcessoService.CorrigirDadosLicenca("11.222.333/0001-82", "Errado"));
        PrimeiroAcessoService.CorrigirDadosLicenca("11.222.333/0001-81", "Mercado Novo Nome");
        Assert.Equal(("11222333000181", "Mercado Novo Nome"), PrimeiroAcessoService.ObterDadosLicencaLocal());
    }
}
