// Stand-in for the support desk's server (the real one is a server that can't be had here). It
// listens on an address of this machine and serves the two requests the program sends to the desk,
// answering {ok, mensagem}:
// - recuperar_senha.php (form fields, FrmRecuperarSenha): "solicitar" records the request and issues a
//   support code for that user and recovery code, written on the console as the desk would read it
//   out; "validar" accepts only that code, once, for the same user and recovery code.
// - consulta/api/manager/support_unlock.php (JSON, SuporteTecnicoService): a request from a CNPJ that
//   holds no valid code issues a temporary 8-digit code for that CNPJ, written on the console; the
//   code is accepted once, for action "empresa_config" and that CNPJ.
// Every code expires after Validade. Anything else is refused with a message.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace SuporteServidor;

public sealed class ServidorSuporteSubstituto : IDisposable
{
    public static readonly TimeSpan Validade = TimeSpan.FromMinutes(30);

    private readonly HttpListener ouvinte = new();
    private readonly CancellationTokenSource cancelamento = new();
    // Issued codes by "senha|usuario|codigo_recuperacao" or "desbloqueio|cnpj".
    private readonly Dictionary<string, (string codigo, DateTime validade)> pendentes = new();

    /// <summary>The last code issued (as written on the console), for an in-process caller.</summary>
    public string? UltimoCodigo { get; private set; }

    /// <param name="prefixo">e.g. http://127.0.0.1:47814/ (must end with '/').</param>
    public ServidorSuporteSubstituto(string prefixo)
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
        string caminho = contexto.Request.Url?.AbsolutePath ?? string.Empty;
        string pedido;
        using (var leitor = new StreamReader(contexto.Request.InputStream, Encoding.UTF8))
            pedido = leitor.ReadToEnd();

        (bool ok, string mensagem)? resposta = null;
        lock (pendentes)
        {
            if (caminho.EndsWith("/recuperar_senha.php", StringComparison.OrdinalIgnoreCase))
                resposta = RecuperarSenha(HttpUtility.ParseQueryString(pedido));
            else if (caminho.EndsWith("/consulta/api/manager/support_unlock.php", StringComparison.OrdinalIgnoreCase))
                resposta = Desbloquear(pedido);
        }

        byte[] corpo = Encoding.UTF8.GetBytes(resposta is { } r ? JsonSerializer.Serialize(new { ok = r.ok, mensagem = r.mensagem }) : "{}");
        contexto.Response.StatusCode = resposta is null ? 404 : 200;
        contexto.Response.ContentType = "application/json; charset=utf-8";
        contexto.Response.ContentLength64 = corpo.Length;
        contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
        contexto.Response.Close();
    }

    private (bool, string) RecuperarSenha(NameValueCollection campos)
    {
        string usuario = (campos["usuario"] ?? string.Empty).Trim();
        string recuperacao = (campos["codigo_recuperacao"] ?? string.Empty).Trim();
        if (usuario.Length == 0 || recuperacao.Length == 0)
            return (false, "Informe o usuario e o codigo de recuperacao.");

        string chave = "senha|" + usuario + "|" + recuperacao;
        switch (campos["acao"])
        {
            case "solicitar":
                Emitir(chave, RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6),
                    $"[senha] CNPJ {campos["cnpj"]}, maquina {campos["maquina"]}, usuario {usuario}, codigo do cliente {recuperacao}");
                return (true, "Solicitacao registrada pelo suporte.");
            case "validar":
                return Aceitar(chave, (campos["codigo_suporte"] ?? string.Empty).Trim().ToUpperInvariant())
                    ? (true, "Codigo de suporte aceito.")
                    : (false, "Codigo de suporte invalido ou expirado.");
            default:
                return (false, "Acao de recuperacao desconhecida.");
        }
    }

    private (bool, string) Desbloquear(string pedido)
    {
        string cnpj, acao, codigo, terminal;
        try
        {
            JsonElement dados = JsonDocument.Parse(pedido).RootElement;
            string Texto(string nome) => dados.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : string.Empty;
            (cnpj, acao, codigo, terminal) = (Texto("cnpj"), Texto("action"), Texto("authCode"), Texto("terminalUid"));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return (false, "Pedido de desbloqueio invalido.");
        }

        if (acao != "empresa_config")
            return (false, "Acao de desbloqueio nao permitida.");
        if (cnpj.Length != 14 || !cnpj.All(char.IsAsciiDigit))
            return (false, "CNPJ invalido.");

        string chave = "desbloqueio|" + cnpj;
        if (Aceitar(chave, codigo))
            return (true, "Configuracoes da empresa liberadas pelo suporte.");

        if (!pendentes.TryGetValue(chave, out var pendente) || pendente.validade < DateTime.Now)
            Emitir(chave, RandomNumberGenerator.GetString("0123456789", 8), $"[desbloqueio] CNPJ {cnpj}, terminal {terminal}");
        return (false, "Codigo temporario invalido ou expirado. Solicite ao suporte o codigo emitido para este CNPJ.");
    }

    private void Emitir(string chave, string codigo, string pedido)
    {
        DateTime validade = DateTime.Now + Validade;
        pendentes[chave] = (codigo, validade);
        UltimoCodigo = codigo;
        Console.WriteLine($"{pedido}: codigo {codigo} (valido ate {validade:HH:mm})");
    }

    private bool Aceitar(string chave, string codigo)
    {
        if (!pendentes.TryGetValue(chave, out var pendente) || pendente.validade < DateTime.Now || pendente.codigo != codigo)
            return false;
        pendentes.Remove(chave);
        return true;
    }

    public void Dispose()
    {
        cancelamento.Cancel();
        try { ouvinte.Stop(); ouvinte.Close(); } catch { }
    }
}
