using Pdv_2._0.Services;
using SuporteServidor;
using Xunit;

namespace Pdv.Tests.Core;

/// <summary>
/// The support unlock of the fiscal settings (FrmConfigFiscal's DESBLOQUEAR SUPORTE) against the
/// support-desk stand-in at the program's ServidorSuporte setting.
/// </summary>
[Collection("banco")]
public class SuporteTests
{
    [Fact]
    public async Task DesbloqueioSuporte_RecusaCodigoErrado_EAceitaOCodigoEmitidoParaOCnpj()
    {
        // The code is bound to the company's tax id; the fiscal tests may already have set one.
        string cnpj = Convert.ToString(BancoFixture.Executar("SELECT IFNULL(cnpj, '') FROM config_fiscal WHERE id = 1")) ?? "";
        if (cnpj.Count(char.IsDigit) != 14)
            BancoFixture.Executar("INSERT INTO config_fiscal (id, cnpj) VALUES (1, @c) ON DUPLICATE KEY UPDATE cnpj = @c", ("@c", Fiscal.CenarioFiscal.Cnpj));
        using var servidor = new ServidorSuporteSubstituto(Pdv_2._0.Properties.Settings.Default.ServidorSuporte);
        servidor.Iniciar();

        var recusado = await SuporteTecnicoService.ValidarSenhaEmpresaAsync("1234-5678");
        Assert.False(recusado.Ok);
        Assert.StartsWith("Codigo temporario invalido", recusado.Mensagem);

        var liberado = await SuporteTecnicoService.ValidarSenhaEmpresaAsync(servidor.UltimoCodigo);
        Assert.True(liberado.Ok, liberado.Mensagem);
    }
}
