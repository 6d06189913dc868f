/*
 * Looks up a company registration number (CNPJ) on public web services and returns a Resultado
 * that tells "service could not answer" apart from "number not found". One HttpClient is shared by
 * both lookups. BrasilAPI is asked first, and ReceitaWS only when that call could not answer.
 * Cancellation through the token propagates as an exception, while any other failure becomes an
 * unavailable result.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace Pdv_2._0.Services;

public static class ConsultaCnpjService
{
    /// <summary>
    /// ServicoDisponivel false means the lookup failed through network, timeout, error status or
    /// bad JSON; Encontrado is true only when Dados holds company data.
    /// </summary>
    public sealed record Resultado(bool ServicoDisponivel, bool Encontrado, JObject? Dados);

    public static async Task<Resultado> ConsultarAsync(
        string cnpj,
        TimeSpan? limitePorServico = null,
        CancellationToken cancellationToken = default)
    {
        // Keeps digits only, so 12.345.678/0001-90 becomes 12345678000190; null becomes empty.
        cnpj = new string((cnpj ?? string.Empty).Where(char.IsDigit).ToArray());
        // Anything other than 14 digits is reported as available but not found, with no network
        // call.
        if (cnpj.Length != 14)
            return new Resultado(true, false, null);

        // The timeout applies to each request, so with the fallback a lookup can wait up to twice
        // the limit, 24 seconds by default.
        using var client = new HttpClient { Timeout = limitePorServico ?? TimeSpan.FromSeconds(12) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SelviNia-Gestor/2.3.25");

        var resultado = await ConsultarBrasilApiAsync(client, cnpj, cancellationToken);
        if (resultado.Encontrado || resultado.ServicoDisponivel)
            return resultado;

        return await ConsultarReceitaWsAsync(client, cnpj, cancellationToken);
    }

    private static async Task<Resultado> ConsultarBrasilApiAsync(HttpClient client, string cnpj, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync($"https://brasilapi.com.br/api/cnpj/v1/{cnpj}", cancellationToken);
            // A 404 means the number does not exist, so it counts as available and not found and
            // stops the fallback.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new Resultado(true, false, null);
            if (!response.IsSuccessStatusCode)
                return new Resultado(false, false, null);

            var json = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var tipoLogradouro = json["descricao_tipo_de_logradouro"]?.ToString()?.Trim() ?? string.Empty;
            var logradouro = json["logradouro"]?.ToString()?.Trim() ?? string.Empty;
            // Prefixes the street type unless the street already starts with it: Rua plus das
            // Flores gives Rua das Flores, while Rua das Flores stays unchanged.
            if (!string.IsNullOrWhiteSpace(tipoLogradouro)
                && !logradouro.StartsWith(tipoLogradouro + " ", StringComparison.OrdinalIgnoreCase))
            {
                logradouro = tipoLogradouro + " " + logradouro;
            }

            // Adds status OK, the same marker the ReceitaWS path checks, and maps each field to a
            // fixed key, with missing fields as empty strings.
            var dados = new JObject
            {
                ["status"] = "OK",
                ["nome"] = json["razao_social"]?.ToString() ?? string.Empty,
                ["fantasia"] = json["nome_fantasia"]?.ToString() ?? string.Empty,
                ["telefone"] = json["ddd_telefone_1"]?.ToString() ?? string.Empty,
                ["email"] = json["email"]?.ToString() ?? string.Empty,
                ["cep"] = json["cep"]?.ToString() ?? string.Empty,
                ["logradouro"] = logradouro,
                ["numero"] = json["numero"]?.ToString() ?? string.Empty,
                ["complemento"] = json["complemento"]?.ToString() ?? string.Empty,
                ["bairro"] = json["bairro"]?.ToString() ?? string.Empty,
                ["municipio"] = json["municipio"]?.ToString() ?? string.Empty,
                ["uf"] = json["uf"]?.ToString() ?? string.Empty,
                ["ibge"] = json["codigo_municipio_ibge"]?.ToString() ?? string.Empty
            };

            return new Resultado(true, true, dados);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return new Resultado(false, false, null);
        }
    }

    private static async Task<Resultado> ConsultarReceitaWsAsync(HttpClient client, string cnpj, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await client.GetAsync($"https://receitaws.com.br/v1/cnpj/{cnpj}", cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new Resultado(false, false, null);

            var json = JObject.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // Found only when status is OK, ignoring case; otherwise the service answered but
            // Dados stays null.
            var encontrado = string.Equals(json["status"]?.ToString(), "OK", StringComparison.OrdinalIgnoreCase);
            return new Resultado(true, encontrado, encontrado ? json : null);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return new Resultado(false, false, null);
        }
    }
}
