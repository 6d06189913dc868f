// Stand-in for the licence panel that LicencaManager talks to (the real one is a server that can't
// be had here). It listens on an address of this machine and ALWAYS refuses: every licence check is
// answered SEM_ASSINATURA (no subscription for this document), and there is never a pending charge.
// It signs nothing and holds no key.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicencaServidor;

public sealed class ServidorLicencaSubstituto : IDisposable
{
    private readonly HttpListener ouvinte = new();
    private readonly CancellationTokenSource cancelamento = new();
    private int pedidos;

    /// <summary>Number of requests answered, so a caller can see that it was asked.</summary>
    public int Pedidos => Volatile.Read(ref pedidos);

    /// <param name="prefixo">e.g. http://127.0.0.1:47811/consulta/api/manager/ (must end with '/').</param>
    public ServidorLicencaSubstituto(string prefixo)
    {
        ouvinte.Prefixes.Add(prefixo);
    }

    public void Iniciar()
    {
        ouvinte.Start();
        _ = Task.Run(AtenderAsync);
    }

    private async Task AtenderAsync()
    {
        while (!cancelamento.IsCancellationRequested)
        {
            HttpListenerContext contexto;
            try { contexto = await ouvinte.GetContextAsync(); }
            catch { return; }
            try { Responder(contexto); }
            catch { }
        }
    }

    private void Responder(HttpListenerContext contexto)
    {
        Interlocked.Increment(ref pedidos);
        string caminho = contexto.Request.Url?.AbsolutePath ?? string.Empty;
        object resposta = caminho.EndsWith("cobranca_pendente.php", StringComparison.OrdinalIgnoreCase)
            ? new { }
            : new { status = "SEM_ASSINATURA", mensagem = "Licenca recusada pelo servidor substituto." };

        byte[] corpo = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(resposta));
        contexto.Response.StatusCode = 200;
        contexto.Response.ContentType = "application/json; charset=utf-8";
        contexto.Response.ContentLength64 = corpo.Length;
        contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
        contexto.Response.Close();
    }

    public void Dispose()
    {
        cancelamento.Cancel();
        try { ouvinte.Stop(); ouvinte.Close(); } catch { }
    }
}
