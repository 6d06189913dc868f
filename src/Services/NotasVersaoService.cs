/*
 * Fetches release notes for an available update by trying candidate addresses in turn and
 * returning the first download that yields real text. MontarUrls builds the candidates from the
 * update's own notes address and its version number. TentarBaixarNotasAsync downloads each one and
 * passes the body to ExtrairNotas, which reads JSON objects through ExtrairNotasJson and cleans
 * lines in NormalizarNotas. When no candidate succeeds, the update's MotivoGerenciamento or a
 * fixed generic sentence is returned.
 */
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pdv_2._0.Services;

public static class NotasVersaoService
{
    /// <summary>
    /// One client is shared by every call, and its 5-second timeout limits how long each candidate
    /// can hold up the loop.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(5)
    };

    public static async Task<string> ObterNotasAsync(LicencaManager.AtualizacaoDisponivelInfo atualizacao, CancellationToken cancellationToken = default)
    {
        foreach (var url in MontarUrls(atualizacao))
        {
            var texto = await TentarBaixarNotasAsync(url, cancellationToken);
            // Text that starts like the generic fallback sentence counts as empty, so a server
            // that returns that placeholder does not end the search for more specific notes.
            if (TemConteudoReal(texto))
                return texto;
        }

        // Trim runs only when MotivoGerenciamento is non-null. A null value falls through to the
        // generic sentence, while an empty or whitespace value comes back as an empty string.
        return atualizacao.MotivoGerenciamento?.Trim() ?? "Melhorias e correções de desempenho.";
    }

    private static IEnumerable<string> MontarUrls(LicencaManager.AtualizacaoDisponivelInfo atualizacao)
    {
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Adicionar(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            var limpa = url.Trim();
            if (Uri.TryCreate(limpa, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                urls.Add(limpa);
            }
        }

        Adicionar(atualizacao.UrlNotasVersao);

        // Everything except digits and dots is removed, so "v2.10.1-beta" becomes "2.10.1". A
        // version with no digits produces no derived addresses at all.
        var versao = Regex.Replace(atualizacao.NovaVersao ?? string.Empty, @"[^0-9.]", "");
        if (!string.IsNullOrWhiteSpace(versao))
        {
            var versaoUrl = Uri.EscapeDataString(versao);
            Adicionar($"https://atualizacoes.example/notas_versao_{versaoUrl}.md");
            Adicionar($"https://atualizacoes.example/notas_versao_{versaoUrl}.txt");
            Adicionar($"https://atualizacoes.example/consulta/notas_versao_{versaoUrl}.md");
            Adicionar($"https://atualizacoes.example/consulta/notas_versao_{versaoUrl}.txt");
            Adicionar($"https://atualizacoes.example/consulta/api/manager/notas_versao.php?versao={versaoUrl}");
        }

        return urls;
    }

    private static async Task<string> TentarBaixarNotasAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd($"SelviNia-Gestor/{LicencaManager.VersaoAtual}");

            using var response = await Client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode) return string.Empty;

            var conteudo = await response.Content.ReadAsStringAsync(cancellationToken);
            return ExtrairNotas(conteudo);
        }
        catch
        {
            // Timeouts, network errors and cancellation all end here as an empty result, so the
            // caller simply moves on to the next candidate.
            return string.Empty;
        }
    }

    private static string ExtrairNotas(string conteudo)
    {
        if (string.IsNullOrWhiteSpace(conteudo)) return string.Empty;

        var texto = conteudo.Trim();

        // A body that looks like HTML, such as an error page served with a success status, is
        // rejected instead of being shown as notes.
        if (texto.StartsWith("<", StringComparison.Ordinal)
            || texto.Contains("<html", StringComparison.OrdinalIgnoreCase)
            || texto.Contains("<!doctype", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // If the JSON holds no usable notes, the raw JSON text falls through to NormalizarNotas
        // below.
        if (texto.StartsWith("{", StringComparison.Ordinal))
        {
            var json = ExtrairNotasJson(texto);
            if (!string.IsNullOrWhiteSpace(json)) return NormalizarNotas(json);
        }

        return NormalizarNotas(texto);
    }

    private static string ExtrairNotasJson(string texto)
    {
        try
        {
            using var doc = JsonDocument.Parse(texto);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return string.Empty;

            var chaves = new[]
            {
                "notas_versao",
                "changelog",
                "release_notes",
                "novidades",
                "alteracoes",
                "mensagem_atualizacao",
                "mensagem_update",
                "mensagem"
            };

            // Properties are scanned in document order, so the first recognised key wins whatever
            // its position in chaves. A recognised key that holds a number or an object is
            // skipped. Example: {"mensagem":"a","changelog":"b"} returns "a".
            foreach (var propriedade in doc.RootElement.EnumerateObject())
            {
                if (!chaves.Contains(propriedade.Name, StringComparer.OrdinalIgnoreCase)) continue;

                if (propriedade.Value.ValueKind == JsonValueKind.String)
                    return propriedade.Value.GetString() ?? string.Empty;

                if (propriedade.Value.ValueKind == JsonValueKind.Array)
                {
                    return string.Join(Environment.NewLine, propriedade.Value.EnumerateArray()
                        .Where(item => item.ValueKind == JsonValueKind.String)
                        .Select(item => item.GetString())
                        .Where(item => !string.IsNullOrWhiteSpace(item)));
                }
            }
        }
        catch
        {
            return string.Empty;
        }

        return string.Empty;
    }

    private static string NormalizarNotas(string texto)
    {
        var linhas = texto
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var itens = new List<string>();
        foreach (var linha in linhas)
        {
            var item = linha.Trim();
            if (string.IsNullOrWhiteSpace(item)) continue;
            // Lines starting with "# " are dropped, while "##" and deeper headings become labels
            // ending in a colon, so "## Correções" gives "Correções:".
            if (item.StartsWith("# ", StringComparison.Ordinal)) continue;
            if (item.StartsWith("##", StringComparison.Ordinal))
            {
                var titulo = item.TrimStart('#', ' ', '\t').Trim();
                if (!string.IsNullOrWhiteSpace(titulo))
                    itens.Add(titulo.TrimEnd(':') + ":");
                continue;
            }
            item = item.TrimStart('-', '*', '•', ' ', '\t');
            if (!string.IsNullOrWhiteSpace(item))
                itens.Add(item);

            // The limit is checked only after non-heading lines, so headings alone never stop the
            // loop and can push the total just past 24.
            if (itens.Count >= 24) break;
        }

        return string.Join(Environment.NewLine, itens);
    }

    private static bool TemConteudoReal(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return false;
        var normalizado = texto.Trim().ToLowerInvariant();
        return !normalizado.StartsWith("melhorias e corre", StringComparison.OrdinalIgnoreCase);
    }
}
