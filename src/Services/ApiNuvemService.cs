/*
 * Looks up product data by barcode. It queries the store's own endpoint first, then falls back to
 * the public Open Pet Food Facts XML API. A product found by the fallback is posted back to the
 * own endpoint without waiting for the result. Each request builds its own HttpClient with a
 * 15-second timeout. Lookups return null on any failure and the upload returns false. Exceptions
 * from the fallback lookup and from the upload are logged through ErroTecnicoService.Registrar,
 * while exceptions from the first lookup are discarded.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace Pdv_2._0.Services
{
    public class ProdutoNuvem
    {
        public string Ean { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public string Ncm { get; set; } = string.Empty;
        public string Cest { get; set; } = string.Empty;
    }

    public class ApiNuvemService
    {
        /// <summary>
        /// The lookup URL ends with the query parameter so the barcode can be concatenated
        /// directly; both own-endpoint calls send the key in an x-api-key header.
        /// </summary>
        private readonly string urlHostingerConsulta = "https://consulta.example/api/consulta.php?ean=";
        private readonly string urlHostingerAprender = "https://consulta.example/api/aprender.php";
        private readonly string apiKey = "YOUR_API_KEY";

        // =========================================================
        // O MOTOR DA CASCATA: Busca em Cascata
        // =========================================================
        public async Task<ProdutoNuvem?> BuscarProdutoEmCascata(string ean)
        {
            // 1º PASSO: Consulta a SUA nuvem (Hostinger)
            ProdutoNuvem? produto = await BuscarNaSuaApi(ean);
            if (produto != null) return produto;

            // 2º PASSO: Caça no Open Pet Food Facts se a sua nuvem for nova e estiver vazia
            produto = await BuscarNoOpenPetFoodFacts(ean);
            if (produto != null)
            {
                // Ensina a sua API da Hostinger para ficar mais forte e não precisar buscar lá de novo
                _ = EnviarProdutoParaNuvem(produto);
                return produto;
            }

            return null;
        }

        private async Task<ProdutoNuvem?> BuscarNaSuaApi(string ean)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                client.DefaultRequestHeaders.Add("x-api-key", apiKey);

                HttpResponseMessage response = await client.GetAsync(urlHostingerConsulta + ean);
                string conteudo = await response.Content.ReadAsStringAsync();

                // Only a success status is deserialized, with case-insensitive property matching;
                // a JSON null body would also yield null.
                if (response.IsSuccessStatusCode)
                {
                    var opcoes = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    return JsonSerializer.Deserialize<ProdutoNuvem>(conteudo, opcoes);
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null; // Código de barras ainda não existe na Hostinger
                }
            }
            catch { }

            // Reached for 404, for any other non-success status and for any exception such as a
            // timeout or malformed JSON.
            return null;
        }

        private async Task<ProdutoNuvem?> BuscarNoOpenPetFoodFacts(string ean)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                client.DefaultRequestHeaders.Add("User-Agent", "MeuPDV-LojaExemplo-v1.0");

                string urlOpenData = $"https://world.openpetfoodfacts.org/api/v2/product/{ean}.xml";
                string xmlRetorno = await client.GetStringAsync(urlOpenData);

                XDocument xmlDoc = XDocument.Parse(xmlRetorno);
                // A status value of "1" is the only case treated as a found product; any other
                // value or a missing element falls through to null.
                string? status = xmlDoc.Descendants("status").FirstOrDefault()?.Value;

                if (status == "1")
                {
                    var root = xmlDoc.Descendants("product").FirstOrDefault();
                    if (root != null)
                    {
                        string nome = root.Element("product_name")?.Value ?? "";
                        string marca = root.Element("brands")?.Value ?? "";

                        return new ProdutoNuvem
                        {
                            Ean = ean,
                            Descricao = (marca + " " + nome).ToUpper().Trim(),
                            Ncm = "",
                            Cest = ""
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("ApiNuvemService.BuscarOpenFoodFacts", ex);
            }

            return null;
        }

        public async Task<bool> EnviarProdutoParaNuvem(ProdutoNuvem produto)
        {
            try
            {
                // A null product or a blank barcode is rejected before any request is made.
                if (produto == null || string.IsNullOrWhiteSpace(produto.Ean)) return false;

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);
                client.DefaultRequestHeaders.Add("x-api-key", apiKey);

                // Camel-case naming sends the properties as ean, descricao, ncm and cest.
                var opcoes = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                string mensagemJson = JsonSerializer.Serialize(produto, opcoes);

                var conteudo = new StringContent(mensagemJson, Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(urlHostingerAprender, conteudo);

                // True only for a 2xx response; other statuses return false without being logged.
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("ApiNuvemService.EnviarProdutoParaNuvem", ex);
            }

            return false;
        }
    }

}
