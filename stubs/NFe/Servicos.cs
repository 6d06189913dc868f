// SEFAZ stand-in for the NF-e library's web services (NFe.Servicos.ServicosNFe). The real service is a
// government server that can't be reached here; this one runs on this machine and keeps its state in
// a folder (ServicosNFe.PastaEstado; environment variable PDV_SEFAZ_PASTA, default SefazLocal beside
// the program). It checks what it is sent (well-formed, signed with a valid signature by a certificate
// of the issuer, access key and check digit, environment, number not used twice), authorises with a
// protocol it numbers itself, answers consultations from what it authorised and cancels only that.
// ServicosNFe.Inacessivel (environment variable PDV_SEFAZ_OFFLINE=1) makes it unreachable: every call
// then throws ComunicacaoException, as a network failure would.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using DFe.Classes.Flags;
using NFe.Classes.Protocolo;
using NFe.Classes.Servicos.Consulta;
using NFe.Classes.Servicos.Evento;
using NFe.Classes.Servicos.Recepcao;
using NFe.Classes.Servicos.Tipos;
using NFe.Servicos.Retorno;
using NFe.Utils;
using NFe.Utils.Excecoes;
using NFe.Utils.Internos;

namespace NFe.Classes.Servicos.Tipos
{
    public enum IndicadorSincronizacao { Assincrono = 0, Sincrono = 1 }
}

namespace NFe.Classes.Servicos.Recepcao
{
    public class retEnviNFe
    {
        [XmlAttribute] public string versao { get; set; } = "4.00";
        public TipoAmbiente tpAmb { get; set; }
        public string verAplic { get; set; }
        public int cStat { get; set; }
        public string xMotivo { get; set; }
        public DateTimeOffset dhRecbto { get; set; }
        public protNFe protNFe { get; set; }
    }
}

namespace NFe.Classes.Servicos.Consulta
{
    public class retConsSitNFe
    {
        [XmlAttribute] public string versao { get; set; } = "4.00";
        public TipoAmbiente tpAmb { get; set; }
        public int cStat { get; set; }
        public string xMotivo { get; set; }
        public string chNFe { get; set; }
        public protNFe protNFe { get; set; }
    }
}

namespace NFe.Classes.Servicos.Evento
{
    public class retEnvEvento
    {
        [XmlAttribute] public string versao { get; set; } = "1.00";
        public string idLote { get; set; }
        public TipoAmbiente tpAmb { get; set; }
        public int cStat { get; set; }
        public string xMotivo { get; set; }
        public List<retEvento> retEvento { get; set; } = new List<retEvento>();
    }

    public class retEvento
    {
        [XmlAttribute] public string versao { get; set; } = "1.00";
        public infEventoRet infEvento { get; set; }
    }

    public class infEventoRet
    {
        public TipoAmbiente tpAmb { get; set; }
        public int cStat { get; set; }
        public string xMotivo { get; set; }
        public string chNFe { get; set; }
        public string tpEvento { get; set; }
        public int? nSeqEvento { get; set; }
        public DateTimeOffset? dhRegEvento { get; set; }
        public string nProt { get; set; }
    }
}

namespace NFe.Servicos.Retorno
{
    /// <summary>What was sent and what came back, as XML text, with the return as an object.</summary>
    public abstract class RetornoBasico
    {
        public string EnvioStr { get; protected set; }
        public string RetornoStr { get; protected set; }
    }

    public class RetornoNFeAutorizacao : RetornoBasico
    {
        internal RetornoNFeAutorizacao(string envio, retEnviNFe retorno) { EnvioStr = envio; Retorno = retorno; RetornoStr = XmlNfe.Escrever(retorno); }
        public retEnviNFe Retorno { get; }
    }

    public class RetornoNfeConsultaProtocolo : RetornoBasico
    {
        internal RetornoNfeConsultaProtocolo(string envio, retConsSitNFe retorno) { EnvioStr = envio; Retorno = retorno; RetornoStr = XmlNfe.Escrever(retorno); }
        public retConsSitNFe Retorno { get; }
    }

    public class RetornoRecepcaoEvento : RetornoBasico
    {
        internal RetornoRecepcaoEvento(string envio, retEnvEvento retorno) { EnvioStr = envio; Retorno = retorno; RetornoStr = XmlNfe.Escrever(retorno); }
        public retEnvEvento Retorno { get; }
    }
}

namespace NFe.Servicos
{
    public class ServicosNFe : IDisposable
    {
        private const string VersaoAplicacao = "SEFAZ-LOCAL-1.0";
        private static readonly object Trava = new object();

        /// <summary>Folder where the stand-in keeps what it authorised and cancelled.</summary>
        public static string PastaEstado { get; set; } =
            Environment.GetEnvironmentVariable("PDV_SEFAZ_PASTA") is { Length: > 0 } pasta
                ? pasta : Path.Combine(AppContext.BaseDirectory, "SefazLocal");

        /// <summary>When true SEFAZ is unreachable: every call throws ComunicacaoException.</summary>
        public static bool Inacessivel { get; set; } = Environment.GetEnvironmentVariable("PDV_SEFAZ_OFFLINE") == "1";

        private readonly ConfiguracaoServico _cfg;
        private readonly X509Certificate2 _certificado;

        public ServicosNFe(ConfiguracaoServico cFgServico, X509Certificate2 certificado = null)
        {
            _cfg = cFgServico ?? throw new ArgumentNullException(nameof(cFgServico));
            _certificado = certificado;
        }

        public void Dispose() { }

        // ------------------------------------------------------------------ authorisation

        public RetornoNFeAutorizacao NFeAutorizacao(int idLote, IndicadorSincronizacao indSinc, List<global::NFe.Classes.NFe> nFes, bool compactarMensagem = false)
        {
            Conectar();
            // compactarMensagem is ignored in this stub, and the lot is always built as plain XML
            // text. The library's method sends the lot compressed when that flag is true.
            var envio = "<enviNFe versao=\"4.00\" xmlns=\"" + XmlNfe.Namespace + "\"><idLote>" + idLote + "</idLote><indSinc>" + (int)indSinc + "</indSinc>"
                        + string.Concat(nFes.Select(n => XmlNfe.Escrever(n))) + "</enviNFe>";
            var retorno = new retEnviNFe { tpAmb = _cfg.tpAmb, verAplic = VersaoAplicacao, dhRecbto = Agora() };
            // Any lot that is asynchronous or holds other than exactly one NF-e is answered here
            // with cStat 452, and nothing is authorised. This differs from the real service, which
            // accepts an asynchronous lot and returns a receipt to be consulted later.
            if (nFes.Count != 1 || indSinc != IndicadorSincronizacao.Sincrono)
            {
                retorno.cStat = 452;
                retorno.xMotivo = "Rejeição: Solicitada resposta síncrona para Lote com mais de uma NF-e";
                return new RetornoNFeAutorizacao(envio, retorno);
            }

            lock (Trava)
                retorno.protNFe = Autorizar(XmlNfe.Escrever(nFes[0]));
            retorno.cStat = 104;
            retorno.xMotivo = "Lote processado";
            return new RetornoNFeAutorizacao(envio, retorno);
        }

        private protNFe Autorizar(string xmlNfe)
        {
            string chave = string.Empty;
            protNFe Rejeitar(int cStat, string motivo) => new protNFe
            {
                infProt = new infProt { tpAmb = _cfg.tpAmb, chNFe = chave, dhRecbto = Agora(), cStat = cStat, xMotivo = motivo }
            };

            var documento = new XmlDocument { PreserveWhitespace = true };
            try { documento.LoadXml(xmlNfe); }
            catch (XmlException) { return Rejeitar(225, "Rejeição: Falha no Schema XML da NF-e"); }

            var ns = new XmlNamespaceManager(documento.NameTable);
            ns.AddNamespace("n", XmlNfe.Namespace);
            string Campo(string caminho) => documento.SelectSingleNode(caminho, ns)?.InnerText?.Trim() ?? string.Empty;

            var infNFe = documento.SelectSingleNode("/n:NFe/n:infNFe", ns) as XmlElement;
            if (infNFe == null) return Rejeitar(225, "Rejeição: Falha no Schema XML da NF-e");
            var id = infNFe.GetAttribute("Id");
            chave = id.StartsWith("NFe", StringComparison.Ordinal) ? id.Substring(3) : id;

            var certificado = Assinatura.Conferir(documento, out var assinaturaValida);
            if (certificado == null) return Rejeitar(225, "Rejeição: Falha no Schema XML da NF-e (assinatura ausente)");
            if (!assinaturaValida) return Rejeitar(297, "Rejeição: Assinatura difere do calculado");

            if (!int.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:cUF"), out var cUF)
                || !DateTimeOffset.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:dhEmi"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dhEmi)
                || !int.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:mod"), out var modelo)
                || !int.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:serie"), out var serie)
                || !long.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:nNF"), out var numero)
                || !int.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:tpEmis"), out var tpEmis)
                || !int.TryParse(Campo("/n:NFe/n:infNFe/n:ide/n:tpAmb"), out var tpAmb))
                return Rejeitar(225, "Rejeição: Falha no Schema XML da NF-e");
            var cnpj = Campo("/n:NFe/n:infNFe/n:emit/n:CNPJ");
            var chave43 = Assinatura.ChaveSemDigito(cUF, dhEmi, cnpj, modelo, serie, numero, tpEmis, Campo("/n:NFe/n:infNFe/n:ide/n:cNF"));

            if (chave.Length != 44 || !chave.All(char.IsDigit) || chave.Substring(0, 43) != chave43)
                return Rejeitar(502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
            if (chave[43] - '0' != Assinatura.DigitoVerificador(chave43) || Campo("/n:NFe/n:infNFe/n:ide/n:cDV") != chave.Substring(43))
                return Rejeitar(253, "Rejeição: Digito Verificador da chave de acesso composta inválida");
            if (tpAmb != (int)_cfg.tpAmb)
                return Rejeitar(252, "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            if (modelo != (int)_cfg.ModeloDocumento)
                return Rejeitar(247, "Rejeição: Modelo do documento difere do serviço de autorização");
            var digitosCertificado = new string(certificado.Subject.Where(char.IsDigit).ToArray());
            if (cnpj.Length != 14 || !digitosCertificado.Contains(cnpj.Substring(0, 8), StringComparison.Ordinal))
                return Rejeitar(213, "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital");

            var pasta = Pasta(_cfg.tpAmb);
            var arquivoNumero = Path.Combine(pasta, "numeros", $"{cUF:00}_{cnpj}_{modelo:00}_{serie:000}_{numero:000000000}.txt");
            if (File.Exists(arquivoNumero))
            {
                var chaveUsada = File.ReadAllText(arquivoNumero).Trim();
                var anterior = LerAutorizada(_cfg.tpAmb, chaveUsada);
                var protAnterior = anterior?.Element(XName.Get("protNFe", XmlNfe.Namespace))?.Descendants(XName.Get("nProt", XmlNfe.Namespace)).FirstOrDefault()?.Value;
                return chaveUsada == chave
                    ? Rejeitar(204, $"Rejeição: Duplicidade de NF-e [nProt:{protAnterior}][dhAut:{File.GetLastWriteTime(arquivoNumero):yyyy-MM-ddTHH:mm:ss}]")
                    : Rejeitar(539, $"Rejeição: Duplicidade de NF-e com diferença na Chave de Acesso [chNFe:{chaveUsada}][nProt:{protAnterior}]");
            }

            var digest = documento.GetElementsByTagName("DigestValue", Assinatura.NamespaceDsig).OfType<XmlElement>().FirstOrDefault()?.InnerText;
            var protocolo = new protNFe
            {
                infProt = new infProt
                {
                    tpAmb = _cfg.tpAmb,
                    chNFe = chave,
                    dhRecbto = Agora(),
                    nProt = ProximoProtocolo(pasta, cUF),
                    digVal = digest,
                    cStat = 100,
                    xMotivo = "Autorizado o uso da NF-e"
                }
            };

            var proc = new XElement(XName.Get("nfeProc", XmlNfe.Namespace), new XAttribute("versao", "4.00"),
                XElement.Parse(xmlNfe), XElement.Parse(XmlNfe.Escrever(protocolo)));
            Directory.CreateDirectory(Path.Combine(pasta, "autorizadas"));
            Directory.CreateDirectory(Path.GetDirectoryName(arquivoNumero));
            File.WriteAllText(Path.Combine(pasta, "autorizadas", chave + ".xml"), proc.ToString(SaveOptions.DisableFormatting));
            File.WriteAllText(arquivoNumero, chave);
            return protocolo;
        }

        // ------------------------------------------------------------------ consultation

        public RetornoNfeConsultaProtocolo NfeConsultaProtocolo(string chave)
        {
            Conectar();
            chave = new string((chave ?? string.Empty).Where(char.IsDigit).ToArray());
            var envio = $"<consSitNFe versao=\"4.00\" xmlns=\"{XmlNfe.Namespace}\"><tpAmb>{(int)_cfg.tpAmb}</tpAmb><xServ>CONSULTAR</xServ><chNFe>{chave}</chNFe></consSitNFe>";
            var retorno = new retConsSitNFe { tpAmb = _cfg.tpAmb, chNFe = chave };
            lock (Trava)
            {
                var proc = LerAutorizada(_cfg.tpAmb, chave);
                if (proc == null)
                {
                    retorno.cStat = 217;
                    retorno.xMotivo = "Rejeição: NF-e não consta na base de dados da SEFAZ";
                }
                else
                {
                    retorno.protNFe = (protNFe)XmlNfe.DeElemento(proc.Element(XName.Get("protNFe", XmlNfe.Namespace)), typeof(protNFe));
                    var cancelada = File.Exists(ArquivoCancelamento(_cfg.tpAmb, chave));
                    retorno.cStat = cancelada ? 101 : 100;
                    retorno.xMotivo = cancelada ? "Cancelamento de NF-e homologado" : "Autorizado o uso da NF-e";
                }
            }
            return new RetornoNfeConsultaProtocolo(envio, retorno);
        }

        // ------------------------------------------------------------------ cancellation event

        public RetornoRecepcaoEvento RecepcaoEventoCancelamento(int idlote, int sequenciaEvento, string protocoloAutorizacao, string chaveNFe, string justificativa, string cpfcnpj, DateTimeOffset? dhEvento = null)
        {
            Conectar();
            var certificado = Assinatura.Certificado(_cfg, _certificado);
            chaveNFe = (chaveNFe ?? string.Empty).Trim();
            var idEvento = $"ID110111{chaveNFe}{sequenciaEvento:00}";
            XNamespace n = XmlNfe.Namespace;
            var infEvento = new XElement(n + "infEvento", new XAttribute("Id", idEvento),
                new XElement(n + "cOrgao", ((int)_cfg.cUF).ToString("00")),
                new XElement(n + "tpAmb", (int)_cfg.tpAmb),
                new XElement(n + (cpfcnpj?.Length == 11 ? "CPF" : "CNPJ"), cpfcnpj),
                new XElement(n + "chNFe", chaveNFe),
                new XElement(n + "dhEvento", (dhEvento ?? Agora()).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)),
                new XElement(n + "tpEvento", "110111"),
                new XElement(n + "nSeqEvento", sequenciaEvento),
                new XElement(n + "verEvento", "1.00"),
                new XElement(n + "detEvento", new XAttribute("versao", "1.00"),
                    new XElement(n + "descEvento", "Cancelamento"),
                    new XElement(n + "nProt", protocoloAutorizacao),
                    new XElement(n + "xJust", justificativa)));
            var envEvento = new XElement(n + "envEvento", new XAttribute("versao", "1.00"),
                new XElement(n + "idLote", idlote),
                new XElement(n + "evento", new XAttribute("versao", "1.00"), infEvento));

            // The event is signed like the document: the SEFAZ side checks that signature below.
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(envEvento.ToString(SaveOptions.DisableFormatting));
            var evento = (XmlElement)documento.GetElementsByTagName("evento", XmlNfe.Namespace)[0];
            evento.AppendChild(documento.ImportNode(Assinatura.Assinar(documento, idEvento, certificado), true));
            var envio = documento.OuterXml;

            var retorno = new retEnvEvento { idLote = idlote.ToString(CultureInfo.InvariantCulture), tpAmb = _cfg.tpAmb, cStat = 128, xMotivo = "Lote de Evento Processado" };
            var infRet = new infEventoRet { tpAmb = _cfg.tpAmb, chNFe = chaveNFe, tpEvento = "110111", nSeqEvento = sequenciaEvento };
            retorno.retEvento.Add(new retEvento { infEvento = infRet });

            lock (Trava)
            {
                var recebido = new XmlDocument { PreserveWhitespace = true };
                recebido.LoadXml(envio);
                Assinatura.Conferir(recebido, out var assinaturaValida);
                var proc = LerAutorizada(_cfg.tpAmb, chaveNFe);
                var nProtAutorizacao = proc?.Descendants(n + "nProt").FirstOrDefault()?.Value;
                var cnpjEmitente = proc?.Descendants(n + "emit").Elements(n + "CNPJ").FirstOrDefault()?.Value;
                var justificativaLimpa = (justificativa ?? string.Empty).Trim();

                if (!assinaturaValida) Rejeitar(297, "Rejeição: Assinatura difere do calculado");
                else if (justificativaLimpa.Length < 15 || justificativaLimpa.Length > 255) Rejeitar(215, "Rejeição: Falha no schema XML (xJust deve ter de 15 a 255 caracteres)");
                else if (proc == null) Rejeitar(494, "Rejeição: Chave de Acesso inexistente");
                else if (cnpjEmitente != cpfcnpj) Rejeitar(489, "Rejeição: CNPJ informado inválido (autor do evento difere do emitente)");
                else if (nProtAutorizacao != protocoloAutorizacao) Rejeitar(222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
                else if (File.Exists(ArquivoCancelamento(_cfg.tpAmb, chaveNFe))) Rejeitar(573, "Rejeição: Duplicidade de Evento");
                else
                {
                    infRet.cStat = 135;
                    infRet.xMotivo = "Evento registrado e vinculado a NF-e";
                    infRet.dhRegEvento = Agora();
                    infRet.nProt = ProximoProtocolo(Pasta(_cfg.tpAmb), (int)_cfg.cUF);
                    Directory.CreateDirectory(Path.GetDirectoryName(ArquivoCancelamento(_cfg.tpAmb, chaveNFe)));
                    File.WriteAllText(ArquivoCancelamento(_cfg.tpAmb, chaveNFe), envio);
                }
            }
            return new RetornoRecepcaoEvento(envio, retorno);

            void Rejeitar(int cStat, string motivo) { infRet.cStat = cStat; infRet.xMotivo = motivo; }
        }

        // ------------------------------------------------------------------ state

        private static void Conectar()
        {
            if (Inacessivel)
                throw new ComunicacaoException("Não foi possível conectar ao serviço da SEFAZ (servidor inacessível).");
        }

        private static DateTimeOffset Agora()
        {
            var agora = DateTimeOffset.Now;
            return agora.AddTicks(-(agora.Ticks % TimeSpan.TicksPerSecond));
        }

        internal static string Pasta(TipoAmbiente ambiente) => Path.Combine(PastaEstado, ambiente.ToString());

        private static string ArquivoCancelamento(TipoAmbiente ambiente, string chave) => Path.Combine(Pasta(ambiente), "canceladas", chave + ".xml");

        /// <summary>The nfeProc (document and protocol) this stand-in authorised under the key, or null.</summary>
        internal static XElement LerAutorizada(TipoAmbiente ambiente, string chave)
        {
            if (string.IsNullOrWhiteSpace(chave)) return null;
            var arquivo = Path.Combine(Pasta(ambiente), "autorizadas", chave + ".xml");
            return File.Exists(arquivo) ? XElement.Parse(File.ReadAllText(arquivo), LoadOptions.PreserveWhitespace) : null;
        }

        /// <summary>Protocol numbers: 1 + UF + year + a 10-digit sequence kept in the state folder.</summary>
        private static string ProximoProtocolo(string pasta, int cUF)
        {
            Directory.CreateDirectory(pasta);
            var arquivo = Path.Combine(pasta, "sequencia.txt");
            long atual = File.Exists(arquivo) && long.TryParse(File.ReadAllText(arquivo).Trim(), out var lido) ? lido : 0;
            atual++;
            File.WriteAllText(arquivo, atual.ToString(CultureInfo.InvariantCulture));
            return "1" + cUF.ToString("00") + DateTime.Now.ToString("yy") + atual.ToString("0000000000");
        }
    }
}
