// Stand-in for the Gestor Online panel that GestorRemotoService and ComprasPortalService talk to (the
// real one is a server that can't be had here). It serves over HTTPS, on localhost, with a self-signed
// certificate of its own, the paths the program calls:
//   GET  /api/v1/health.php       the connection test of the Gestor Online window (no token);
//   POST /api/v1/sincronizar.php  the shop's snapshot, kept as snapshots/<time>.json;
//   GET  /api/v1/baixas.php       bills paid on the panel: each file baixas/*.json is one of them;
//   POST /api/v1/baixas.php       the shop's acknowledgement of one (APLICADA or ERRO): its file is dropped;
//   GET  /api/v1/compras.php      purchase orders: each file compras/*.json is one of them, sent for the
//                                 CNPJ of the latest snapshot (the shop the panel knows);
//   POST /api/v1/compras.php      the acknowledgement of one order (RECEBIDO): its file is dropped.
// All but health.php ask for "Authorization: Bearer <token>"; the token is issued on the first start and
// kept in the folder (token.txt), as the panel issues one to a shop. The certificate (certificado/gestor.pfx,
// and its PEM certificado/gestor.crt for the trust store) is also made once and kept there.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GestorServidor;

public sealed class ServidorGestorSubstituto : IDisposable
{
    private readonly object trava = new();
    private readonly int porta;
    private WebApplication? aplicacao;
    private string? cnpjLoja;

    /// <summary>The folder: environment variable PDV_GESTOR_PASTA, or PdvGestorSubstituto in the user's local data.</summary>
    public static string PastaPadrao =>
        Environment.GetEnvironmentVariable("PDV_GESTOR_PASTA") is { Length: > 0 } pasta
            ? pasta
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdvGestorSubstituto");

    public string Pasta { get; }
    public string Token { get; }

    public ServidorGestorSubstituto(string pasta, int porta)
    {
        Pasta = pasta;
        this.porta = porta;
        foreach (var subpasta in new[] { "snapshots", "baixas", "compras" })
            Directory.CreateDirectory(Path.Combine(pasta, subpasta));

        string arquivoToken = Path.Combine(pasta, "token.txt");
        if (!File.Exists(arquivoToken))
            File.WriteAllText(arquivoToken, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
        Token = File.ReadAllText(arquivoToken).Trim();

        // The shop is the one of the latest snapshot received, also across restarts.
        var ultima = Directory.GetFiles(Path.Combine(pasta, "snapshots"), "*.json").Order().LastOrDefault();
        if (ultima != null)
            cnpjLoja = LerCnpj(JsonNode.Parse(File.ReadAllText(ultima)));
    }

    /// <summary>The certificate of the folder, made the first time (SAN localhost, 127.0.0.1, ::1).</summary>
    public static X509Certificate2 Certificado(string pasta, out string arquivoPem)
    {
        string pastaCertificado = Path.Combine(pasta, "certificado");
        string arquivoPfx = Path.Combine(pastaCertificado, "gestor.pfx");
        arquivoPem = Path.Combine(pastaCertificado, "gestor.crt");
        if (!File.Exists(arquivoPfx))
        {
            Directory.CreateDirectory(pastaCertificado);
            using var chave = RSA.Create(2048);
            var pedido = new CertificateRequest("CN=localhost, O=Gestor Online substituto", chave,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var nomes = new SubjectAlternativeNameBuilder();
            nomes.AddDnsName("localhost");
            nomes.AddIpAddress(IPAddress.Loopback);
            nomes.AddIpAddress(IPAddress.IPv6Loopback);
            pedido.CertificateExtensions.Add(nomes.Build());
            pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            pedido.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificado = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(arquivoPem, certificado.ExportCertificatePem() + "\n");
            File.WriteAllBytes(arquivoPfx, certificado.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(arquivoPfx, null);
    }

    public async Task IniciarAsync()
    {
        var certificado = Certificado(Pasta, out _);
        var construtor = WebApplication.CreateSlimBuilder();
        construtor.Logging.ClearProviders();
        construtor.WebHost.ConfigureKestrel(kestrel =>
            kestrel.ListenLocalhost(porta, escuta => escuta.UseHttps(certificado)));
        var app = construtor.Build();

        app.Use(async (contexto, proximo) =>
        {
            if (contexto.Request.Path != "/api/v1/health.php" &&
                contexto.Request.Headers.Authorization.ToString() != "Bearer " + Token)
            {
                contexto.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await contexto.Response.WriteAsJsonAsync(new { erro = "Token do Gestor inválido.", etapa = "autenticacao" });
                return;
            }
            await proximo(contexto);
        });

        app.MapGet("/api/v1/health.php", () => Results.Json(new { status = "ok" }));
        app.MapPost("/api/v1/sincronizar.php", async (HttpRequest pedido) =>
        {
            string corpo = await new StreamReader(pedido.Body).ReadToEndAsync();
            JsonNode? fotografia;
            try { fotografia = JsonNode.Parse(corpo); }
            catch (JsonException) { fotografia = null; }
            string? cnpj = LerCnpj(fotografia);
            if (cnpj == null)
                return Results.Json(new { erro = "Fotografia sem CNPJ válido.", etapa = "fotografia" }, statusCode: 400);
            lock (trava)
            {
                string nome = DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff");
                while (File.Exists(Path.Combine(Pasta, "snapshots", nome + ".json"))) nome += "_";
                File.WriteAllText(Path.Combine(Pasta, "snapshots", nome + ".json"), corpo);
                cnpjLoja = cnpj;
            }
            Console.WriteLine($"Fotografia recebida: CNPJ {cnpj}, {(fotografia?["estoque"] as JsonArray)?.Count} produto(s), " +
                              $"{(fotografia?["contas_pagar"] as JsonArray)?.Count} conta(s) a pagar em aberto.");
            return Results.Json(new { status = "ok" });
        });
        app.MapGet("/api/v1/baixas.php", () => Results.Json(new { baixas = Pendentes("baixas") }));
        app.MapPost("/api/v1/baixas.php", async (HttpRequest pedido) =>
        {
            var confirmacao = await LerCorpoAsync(pedido);
            string? status = LerTexto(confirmacao, "status");
            long id = LerId(confirmacao);
            if (id <= 0 || (status != "APLICADA" && status != "ERRO"))
                return Results.Json(new { erro = "Confirmação de baixa inválida." }, statusCode: 400);
            Remover("baixas", id);
            Console.WriteLine($"Baixa {id}: {status} {LerTexto(confirmacao, "erro")}".TrimEnd());
            return Results.Json(new { status = "ok" });
        });
        app.MapGet("/api/v1/compras.php", () =>
        {
            string? cnpj;
            lock (trava) cnpj = cnpjLoja;
            return cnpj == null
                ? Results.Json(new { erro = "Nenhuma fotografia desta loja recebida ainda.", etapa = "empresa" }, statusCode: 409)
                : Results.Json(new { cnpj, pedidos = Pendentes("compras") });
        });
        app.MapPost("/api/v1/compras.php", async (HttpRequest pedido) =>
        {
            var confirmacao = await LerCorpoAsync(pedido);
            long id = LerId(confirmacao);
            if (id <= 0 || LerTexto(confirmacao, "estado") != "RECEBIDO")
                return Results.Json(new { erro = "Confirmação de pedido inválida." }, statusCode: 400);
            Remover("compras", id);
            Console.WriteLine($"Pedido de compra {id}: RECEBIDO");
            return Results.Json(new { status = "ok" });
        });

        await app.StartAsync();
        aplicacao = app;
    }

    /// <summary>Returns when the server is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task AguardarEncerramentoAsync() => aplicacao!.WaitForShutdownAsync();

    private static async Task<JsonNode?> LerCorpoAsync(HttpRequest pedido)
    {
        try { return JsonNode.Parse(await new StreamReader(pedido.Body).ReadToEndAsync()); }
        catch (JsonException) { return null; }
    }

    private static string? LerCnpj(JsonNode? fotografia)
    {
        string? cnpj = LerTexto(fotografia, "cnpj");
        return cnpj is { Length: 14 } && cnpj.All(char.IsAsciiDigit) ? cnpj : null;
    }

    private static string? LerTexto(JsonNode? item, string nome)
        => item is JsonObject objeto && objeto[nome] is JsonValue valor && valor.TryGetValue(out string? texto) ? texto : null;

    private static long LerId(JsonNode? item)
        => item is JsonObject objeto && objeto["id"] is JsonValue valor && valor.TryGetValue(out long id) ? id : 0;

    /// <summary>The records the owner dropped in the subfolder, one JSON object a file, oldest name first.</summary>
    private JsonArray Pendentes(string subpasta)
    {
        var lista = new JsonArray();
        lock (trava)
        {
            foreach (var arquivo in Directory.GetFiles(Path.Combine(Pasta, subpasta), "*.json").Order())
            {
                try { lista.Add(JsonNode.Parse(File.ReadAllText(arquivo))); }
                catch (JsonException) { Console.WriteLine("Arquivo ignorado (JSON inválido): " + arquivo); }
            }
        }
        return lista;
    }

    /// <summary>Drops the record of the subfolder whose id was acknowledged.</summary>
    private void Remover(string subpasta, long id)
    {
        lock (trava)
        {
            foreach (var arquivo in Directory.GetFiles(Path.Combine(Pasta, subpasta), "*.json"))
            {
                JsonNode? item;
                try { item = JsonNode.Parse(File.ReadAllText(arquivo)); }
                catch (JsonException) { continue; }
                if (LerId(item) == id) File.Delete(arquivo);
            }
        }
    }

    public void Dispose()
    {
        if (aplicacao == null) return;
        aplicacao.StopAsync().GetAwaiter().GetResult();
        aplicacao.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
