/*
 * Checks a temporary support code against a remote server and reports the outcome.
 * ValidarSenhaEmpresaAsync first cleans and checks the code locally, then reads the CNPJ from the
 * local license and posts a JSON request through one shared HttpClient. It maps the reply, a
 * timeout or any other exception into a ResultadoDesbloqueioSuporte whose Ok stays false unless
 * the server confirms the code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Pdv_2._0.Services
{
    public static class SuporteTecnicoService
    {
        /// <summary>
        /// A single static client is reused across calls; when its 15-second timeout expires, it
        /// surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient Cliente = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        private static string UrlValidacao => Properties.Settings.Default.ServidorSuporte.TrimEnd('/') + "/consulta/api/manager/support_unlock.php";
        private const string AcaoEmpresa = "empresa_config";

        public static async Task<ResultadoDesbloqueioSuporte> ValidarSenhaEmpresaAsync(string codigo)
        {
            // Strips whitespace, invisible format characters and hyphens, so "1234-5678" and "1234
            // 5678" both become "12345678".
            codigo = Regex.Replace(codigo ?? string.Empty, @"[\s\p{Cf}-]", string.Empty);
            // \A and \z anchor the whole string, so only exactly eight ASCII digits pass and a
            // trailing newline is rejected.
            if (!Regex.IsMatch(codigo, @"\A[0-9]{8}\z"))
                return new ResultadoDesbloqueioSuporte
                { Mensagem = "Informe o codigo temporario de 8 digitos." };

            try
            {
                var (cnpj, _) = PrimeiroAcessoService.ObterDadosLicencaLocal();
                if (cnpj.Length != 14)
                    return new ResultadoDesbloqueioSuporte
                    { Mensagem = "O CNPJ da licenca local nao esta configurado." };

                var payload = JsonSerializer.Serialize(new
                {
                    cnpj,
                    terminalUid = LicencaManager.PegarTerminalUid(),
                    action = AcaoEmpresa,
                    authCode = codigo
                });
                using var conteudo = new StringContent(payload, Encoding.UTF8, "application/json");
                using var resposta = await Cliente.PostAsync(UrlValidacao, conteudo);
                var corpo = await resposta.Content.ReadAsStringAsync();
                // Case-insensitive matching lets lowercase JSON keys such as ok and mensagem fill
                // RespostaApi. A body that is not valid JSON throws and ends up in the general
                // catch, where it is logged.
                var dados = JsonSerializer.Deserialize<RespostaApi>(corpo,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Success needs both an HTTP success status and ok set to true. The server's
                // message is passed through even on failure; the default text is used only when
                // the body deserializes to null.
                return new ResultadoDesbloqueioSuporte
                {
                    Ok = resposta.IsSuccessStatusCode && dados?.Ok == true,
                    Mensagem = dados?.Mensagem ?? "Nao foi possivel validar o codigo temporario."
                };
            }
            catch (TaskCanceledException)
            {
                return new ResultadoDesbloqueioSuporte
                { Mensagem = "A validacao demorou demais. Verifique a internet e tente novamente." };
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("SuporteTecnicoService.ValidarSenhaEmpresa", ex);
                return new ResultadoDesbloqueioSuporte
                { Mensagem = "Nao foi possivel acessar o servidor de desbloqueio." };
            }
        }

        private sealed class RespostaApi
        {
            public bool Ok { get; set; }
            public string Mensagem { get; set; } = string.Empty;
        }
    }

    public sealed class ResultadoDesbloqueioSuporte
    {
        public bool Ok { get; init; }
        public string Mensagem { get; init; } = string.Empty;
    }
}
