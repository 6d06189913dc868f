using System.Net;
using System.Text;
using LicencaServidor;
using Pdv_2._0;
using Xunit;

namespace Pdv.Tests.Core;

/// <summary>
/// The licence check against the licence-server stand-in (always refuses) on this machine's test
/// address, and the client's own rule that nothing unverified grants use.
/// </summary>
[Collection("banco")]
public class LicencaTests
{
    /// <summary>
    /// HttpListener prefixes must end in '/', which this address does, so the same string serves as
    /// the client URL and the listener prefix.
    /// </summary>
    private static string Endereco(int porta) => $"http://{Conexao.ObterServidor()}:{porta}/consulta/api/manager/";

    private static async Task<string> VerificarEm(string endereco)
    {
        // Settings.Default is shared across the process, so the previous value goes back in
        // finally even if the check throws.
        string anterior = Pdv_2._0.Properties.Settings.Default.ServidorLicenca;
        Pdv_2._0.Properties.Settings.Default.ServidorLicenca = endereco;
        try
        {
            return await LicencaManager.VerificarLicencaAsync("11.222.333/0001-81", "Mercado Teste");
        }
        finally
        {
            Pdv_2._0.Properties.Settings.Default.ServidorLicenca = anterior;
        }
    }

    private static void ModulosDesligados()
    {
        Assert.False(LicencaManager.ModuloFiscalLiberado);
        Assert.False(LicencaManager.ModuloNfe55Liberado);
        Assert.Null(LicencaManager.UltimoVencimentoLicenca);
        Assert.Null(LicencaManager.UltimaAtualizacaoDisponivel);
    }

    [Fact]
    public async Task ServidorSubstituto_RecusaALicenca_EModulosFicamDesligados()
    {
        string endereco = Endereco(47811);
        using var servidor = new ServidorLicencaSubstituto(endereco);
        servidor.Iniciar();

        string status = await VerificarEm(endereco);

        Assert.Equal("SEM_ASSINATURA", status);
        Assert.True(servidor.Pedidos >= 1);
        ModulosDesligados();
    }

    [Fact]
    public async Task SemServidor_OuComLiberacaoSemAssinatura_AVerificacaoFalhaFechada()
    {
        // Nothing listens on this port.
        string semServidor = await VerificarEm(Endereco(47813));
        Assert.StartsWith("FALHA_CONEXAO", semServidor);
        ModulosDesligados();

        // An answer that grants use but carries no server signature is not believed.
        string endereco = Endereco(47812);
        using var ouvinte = new HttpListener();
        ouvinte.Prefixes.Add(endereco);
        ouvinte.Start();
        // Answers one request with an unsigned grant. It is awaited after the check so the handler
        // has finished before the listener is disposed.
        var atendimento = Task.Run(async () =>
        {
            var contexto = await ouvinte.GetContextAsync();
            byte[] corpo = Encoding.UTF8.GetBytes("{\"status\":\"ATIVO\",\"modulo_fiscal\":true,\"modulo_nfe55\":true,\"vencimento\":\"2099-12-31\"}");
            contexto.Response.ContentType = "application/json";
            await contexto.Response.OutputStream.WriteAsync(corpo);
            contexto.Response.Close();
        });

        string status = await VerificarEm(endereco);
        await atendimento;

        Assert.False(status.StartsWith("ATIVO"));
        Assert.Equal("RESPOSTA_INVALIDA|assinatura", status);
        ModulosDesligados();
        // A signed envelope whose signature does not verify is refused and yields an empty
        // payload.
        Assert.False(LicencaManager.TentarValidarEnvelopeAssinadoServidor("{\"payload\":\"e30=\",\"assinatura\":\"AAAA\"}", out string json));
        Assert.Equal(string.Empty, json);
    }
}
