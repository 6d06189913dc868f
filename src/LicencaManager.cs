using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// The program's client of the licence panel. It registers or checks this terminal over HTTP at
    /// the address of the ServidorLicenca setting and keeps the answer (due date, trial, modules,
    /// offered update) in its properties. The check fails closed: a status that grants use (ATIVO,
    /// ALERTA) and the module flags are only taken from an answer signed by the licence server and
    /// bound to this request's nonce; anything else (no server, an error, an unsigned or altered
    /// answer) leaves every module off and returns a refusal or failure code.
    /// </summary>
    public static class LicencaManager
    {
        public const string VersaoAtual = "2.3.25";

        /// <summary>
        /// The licence server's public key (SubjectPublicKeyInfo, base64) that verifies its signed
        /// envelopes. It belongs to the licence server and is not part of this repository: while it
        /// is empty no envelope verifies, so no answer can grant use.
        /// </summary>
        private const string ChavePublicaServidor = "";

        private static readonly string CaminhoTerminalUid = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminal.uid");
        private static readonly string CaminhoLogRede = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "licenca_rede.log");
        private static readonly object travaTerminal = new object();
        private static readonly object travaMonitor = new object();
        private static Timer? monitor;
        private static string? hardwareIdCache;

        public static DateTime? UltimoVencimentoLicenca { get; private set; }
        public static bool LicencaTesteAtiva { get; private set; }
        public static int DiasAntecedenciaAvisoVencimento { get; private set; } = 5;
        public static AtualizacaoDisponivelInfo? UltimaAtualizacaoDisponivel { get; private set; }
        public static bool ModuloFiscalLiberado { get; private set; }
        public static bool ModuloNfe55Liberado { get; private set; }

        public class CobrancaPendenteInfo
        {
            public string pix_qrcode_base64 { get; set; } = string.Empty;
            public string pix_payload { get; set; } = string.Empty;
            public string valor { get; set; } = string.Empty;
            public string vencimento { get; set; } = string.Empty;
        }

        public class AtualizacaoDisponivelInfo
        {
            public string NovaVersao { get; set; } = string.Empty;
            public string UrlDownload { get; set; } = string.Empty;
            public string Sha256Download { get; set; } = string.Empty;
            public string UrlNotasVersao { get; set; } = string.Empty;
            public string MotivoGerenciamento { get; set; } = string.Empty;
            public bool Obrigatoria { get; set; }
        }

        /// <summary>
        /// Registers or checks this terminal and returns the panel's status: ATIVO, ALERTA,
        /// AGUARDANDO_APROVACAO, ERRO_REGISTRO_TERMINAL, LIMITE_EXCEDIDO, SEM_ASSINATURA,
        /// BLOQUEADO|motivo, DISPOSITIVO_CLONADO, DISPOSITIVO_INVALIDO, or CODE|detail on a failure.
        /// </summary>
        public static async Task<string> VerificarLicencaAsync(string cnpj, string nomeLoja)
        {
            // Every check starts from nothing granted.
            LimparEstado();

            string cnpjDigitos = DocumentoService.SomenteDigitos(cnpj);
            string hardwareId;
            string terminalUid;
            try
            {
                hardwareId = PegarHardwareId();
                terminalUid = PegarTerminalUid();
            }
            catch (Exception ex)
            {
                RegistrarRede("identidade", ex.Message);
                return "DISPOSITIVO_INVALIDO|" + ex.GetType().Name;
            }

            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            DeviceIdentityProof? prova = null;
            try
            {
                prova = DeviceIdentityService.CriarProva(cnpjDigitos, hardwareId, terminalUid, nonce);
            }
            catch (Exception ex)
            {
                // Without a proof the panel answers DEVICE_PROOF_REQUIRED; the request still goes.
                RegistrarRede("prova_dispositivo", ex.Message);
            }

            var contato = LerContatoEmpresa();
            var pedido = new
            {
                cnpj = cnpjDigitos,
                nome_loja = (nomeLoja ?? string.Empty).Trim(),
                hardware_id = hardwareId,
                terminal_uid = terminalUid,
                maquina = Environment.MachineName,
                versao = VersaoAtual,
                nonce,
                plano_teste = LerPlanoTeste(),
                telefone = contato.telefone,
                cep = contato.cep,
                logradouro = contato.logradouro,
                numero = contato.numero,
                complemento = contato.complemento,
                bairro = contato.bairro,
                cidade = contato.cidade,
                uf = contato.uf,
                device_public_key = prova?.PublicKey ?? string.Empty,
                device_fingerprint = prova?.Fingerprint ?? string.Empty,
                device_signature = prova?.Signature ?? string.Empty
            };

            string corpo;
            try
            {
                using var http = CriarHttp();
                using var conteudo = new StringContent(JsonSerializer.Serialize(pedido), Encoding.UTF8, "application/json");
                using var resposta = await http.PostAsync(MontarUrl("verificar_licenca.php"), conteudo).ConfigureAwait(false);
                corpo = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resposta.IsSuccessStatusCode && string.IsNullOrWhiteSpace(corpo))
                    return "FALHA_HTTP|" + (int)resposta.StatusCode;
            }
            catch (Exception ex)
            {
                RegistrarRede("verificar_licenca", ex.Message);
                return "FALHA_CONEXAO|" + ex.GetType().Name;
            }

            return InterpretarResposta(corpo, nonce);
        }

        /// <summary>
        /// Grants (ATIVO/ALERTA), dates and module flags come only from a verified envelope that
        /// echoes the nonce. An unsigned answer is believed only when it refuses.
        /// </summary>
        private static string InterpretarResposta(string corpo, string nonce)
        {
            if (string.IsNullOrWhiteSpace(corpo))
                return "RESPOSTA_VAZIA";

            if (TentarValidarEnvelopeAssinadoServidor(corpo, out string jsonSeguro))
            {
                RespostaLicenca? assinada;
                try { assinada = JsonSerializer.Deserialize<RespostaLicenca>(jsonSeguro); }
                catch (JsonException) { return "RESPOSTA_INVALIDA|json"; }
                if (assinada == null || string.IsNullOrWhiteSpace(assinada.status))
                    return "RESPOSTA_INVALIDA|status";
                if (!string.Equals(assinada.nonce, nonce, StringComparison.Ordinal))
                    return "RESPOSTA_INVALIDA|nonce";

                string statusAssinado = assinada.status.Trim();
                if (statusAssinado.StartsWith("ATIVO", StringComparison.OrdinalIgnoreCase) ||
                    statusAssinado.StartsWith("ALERTA", StringComparison.OrdinalIgnoreCase))
                {
                    UltimoVencimentoLicenca = DateTime.TryParse(assinada.vencimento, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime vencimento) ? vencimento : null;
                    LicencaTesteAtiva = assinada.teste;
                    if (assinada.dias_aviso > 0)
                        DiasAntecedenciaAvisoVencimento = assinada.dias_aviso;
                    ModuloFiscalLiberado = assinada.modulo_fiscal;
                    ModuloNfe55Liberado = assinada.modulo_nfe55;
                    UltimaAtualizacaoDisponivel = assinada.atualizacao != null && !string.IsNullOrWhiteSpace(assinada.atualizacao.NovaVersao)
                        ? assinada.atualizacao
                        : null;
                }
                else
                {
                    LicencaTesteAtiva = assinada.teste;
                }
                return statusAssinado;
            }

            RespostaLicenca? resposta;
            try { resposta = JsonSerializer.Deserialize<RespostaLicenca>(corpo); }
            catch (JsonException) { return "RESPOSTA_INVALIDA|json"; }
            string status = resposta?.status?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(status))
                return "RESPOSTA_INVALIDA|status";
            if (status.StartsWith("ATIVO", StringComparison.OrdinalIgnoreCase) ||
                status.StartsWith("ALERTA", StringComparison.OrdinalIgnoreCase))
                return "RESPOSTA_INVALIDA|assinatura";
            if (!string.IsNullOrWhiteSpace(resposta!.motivo) && !status.Contains('|'))
                status += "|" + resposta.motivo.Trim();
            return status;
        }

        /// <summary>
        /// Starts, once per process, a background re-check every 30 minutes that keeps the module
        /// flags in step with the panel.
        /// </summary>
        public static void IniciarMonitorOnline(string cnpj, string nomeLoja)
        {
            lock (travaMonitor)
            {
                if (monitor != null)
                    return;
                monitor = new Timer(async _ =>
                {
                    try { await VerificarLicencaAsync(cnpj, nomeLoja).ConfigureAwait(false); }
                    catch (Exception ex) { RegistrarRede("monitor", ex.Message); }
                }, null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
            }
        }

        /// <summary>The pending licence invoice for the CNPJ, or null when there is none or the panel can't be reached.</summary>
        public static async Task<CobrancaPendenteInfo?> ObterCobrancaPendenteAsync(string cnpj)
        {
            try
            {
                using var http = CriarHttp();
                string url = MontarUrl("cobranca_pendente.php") + "?cnpj=" + Uri.EscapeDataString(DocumentoService.SomenteDigitos(cnpj));
                using var resposta = await http.GetAsync(url).ConfigureAwait(false);
                if (!resposta.IsSuccessStatusCode)
                    return null;
                string corpo = await resposta.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(corpo))
                    return null;
                var cobranca = JsonSerializer.Deserialize<CobrancaPendenteInfo>(corpo, new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString });
                return cobranca == null || string.IsNullOrWhiteSpace(cobranca.pix_qrcode_base64) ? null : cobranca;
            }
            catch (Exception ex)
            {
                RegistrarRede("cobranca_pendente", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A machine id from the processor, board and disk serials (SHA-256, 32 hex digits); the
        /// machine name stands in where WMI gives nothing or fails (outside Windows).
        /// </summary>
        public static string PegarHardwareId()
        {
            if (hardwareIdCache != null)
                return hardwareIdCache;

            string bruto;
            try
            {
                bruto = string.Join("|",
                    LerWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"),
                    LerWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"),
                    LerWmi("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber"));
            }
            catch (Exception ex)
            {
                RegistrarRede("hardware_id", ex.Message);
                bruto = string.Empty;
            }
            if (bruto.Replace("|", string.Empty).Trim().Length == 0)
                bruto = Environment.MachineName;

            hardwareIdCache = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(bruto)))[..32];
            return hardwareIdCache;
        }

        /// <summary>A stable id of this installation, kept in terminal.uid beside the program.</summary>
        public static string PegarTerminalUid()
        {
            lock (travaTerminal)
            {
                if (File.Exists(CaminhoTerminalUid))
                {
                    string existente = File.ReadAllText(CaminhoTerminalUid).Trim();
                    if (Guid.TryParse(existente, out _))
                        return existente;
                }

                string novo = Guid.NewGuid().ToString("D");
                File.WriteAllText(CaminhoTerminalUid, novo);
                return novo;
            }
        }

        /// <summary>
        /// Checks an envelope {"payload": base64 JSON, "assinatura": base64 RSA-SHA256 signature}
        /// against the licence server's public key and returns the inner JSON. False for anything
        /// that does not verify, including every envelope while the key is absent.
        /// </summary>
        public static bool TentarValidarEnvelopeAssinadoServidor(string corpo, out string jsonSeguro)
        {
            jsonSeguro = string.Empty;
            if (string.IsNullOrWhiteSpace(ChavePublicaServidor) || string.IsNullOrWhiteSpace(corpo))
                return false;

            try
            {
                using var documento = JsonDocument.Parse(corpo);
                if (!documento.RootElement.TryGetProperty("payload", out var payloadElemento) ||
                    !documento.RootElement.TryGetProperty("assinatura", out var assinaturaElemento))
                    return false;

                byte[] payload = Convert.FromBase64String(payloadElemento.GetString() ?? string.Empty);
                byte[] assinatura = Convert.FromBase64String(assinaturaElemento.GetString() ?? string.Empty);

                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ChavePublicaServidor), out _);
                if (!rsa.VerifyData(payload, assinatura, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return false;

                jsonSeguro = Encoding.UTF8.GetString(payload);
                return true;
            }
            catch (Exception)
            {
                jsonSeguro = string.Empty;
                return false;
            }
        }

        private static void LimparEstado()
        {
            UltimoVencimentoLicenca = null;
            LicencaTesteAtiva = false;
            ModuloFiscalLiberado = false;
            ModuloNfe55Liberado = false;
            UltimaAtualizacaoDisponivel = null;
        }

        private static HttpClient CriarHttp()
        {
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SelviNia-Gestor/" + VersaoAtual);
            return http;
        }

        /// <summary>The endpoint under the panel address of the ServidorLicenca setting.</summary>
        private static string MontarUrl(string endpoint)
        {
            string baseUrl = (Properties.Settings.Default.ServidorLicenca ?? string.Empty).Trim();
            if (!baseUrl.EndsWith("/", StringComparison.Ordinal))
                baseUrl += "/";
            return baseUrl + endpoint;
        }

        private static string LerPlanoTeste()
        {
            try { return PrimeiroAcessoService.ObterPlanoTeste(); }
            catch { return "ESSENCIAL"; }
        }

        private static (string telefone, string cep, string logradouro, string numero, string complemento, string bairro, string cidade, string uf) LerContatoEmpresa()
        {
            try { return PrimeiroAcessoService.ObterContatoEmpresaParaLicenca(); }
            catch { return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty); }
        }

        private static string LerWmi(string consulta, string propriedade)
        {
            using var pesquisa = new ManagementObjectSearcher(consulta);
            foreach (var item in pesquisa.Get())
            {
                string valor = item[propriedade]?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(valor))
                    return valor;
            }
            return string.Empty;
        }

        private static void RegistrarRede(string etapa, string detalhe)
        {
            try
            {
                File.AppendAllText(CaminhoLogRede, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{etapa}] {detalhe}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        private sealed class RespostaLicenca
        {
            public string status { get; set; } = string.Empty;
            public string motivo { get; set; } = string.Empty;
            public string nonce { get; set; } = string.Empty;
            public string vencimento { get; set; } = string.Empty;
            public bool teste { get; set; }
            public int dias_aviso { get; set; }
            public bool modulo_fiscal { get; set; }
            public bool modulo_nfe55 { get; set; }
            public AtualizacaoDisponivelInfo? atualizacao { get; set; }
        }
    }
}
