// Stand-in for Unimake.Business.DFe, used by the program only for the national environment (AN):
// distribution of an NF-e by access key (DistribuicaoDFe) and the recipient's acknowledgement event
// (RecepcaoEvento, 210210). The national environment can't be reached here; this one answers from
// the documents the SEFAZ stand-in (stubs/NFe, NFe.Servicos.ServicosNFe) authorised, in its state
// folder, and records the events there. As the national environment does, the recipient gets only
// the summary (resNFe) until its Ciência da Operação for the key is recorded; the issuer gets the
// document. The event is really signed and checked; NfeProc.GerarXML is local. Own code, written
// from the program's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using NFe.Utils.Internos;
using Ambiente = DFe.Classes.Flags.TipoAmbiente;

namespace Unimake.Business.DFe.Servicos
{
    public enum TipoAmbiente { Producao = 1, Homologacao = 2 }

    public enum TipoDFe { NFe = 0 }

    public enum TipoEventoNFe { ManifestacaoCienciaOperacao = 210210 }

    /// <summary>States by IBGE code; AN is the national environment.</summary>
    public enum UFBrasil
    {
        RO = 11, AC = 12, AM = 13, RR = 14, PA = 15, AP = 16, TO = 17,
        MA = 21, PI = 22, CE = 23, RN = 24, PB = 25, PE = 26, AL = 27, SE = 28, BA = 29,
        MG = 31, ES = 32, RJ = 33, SP = 35,
        PR = 41, SC = 42, RS = 43,
        MS = 50, MT = 51, GO = 52, DF = 53,
        AN = 91
    }

    public class Configuracao
    {
        public TipoDFe TipoDFe { get; set; }
        public X509Certificate2 CertificadoDigital { get; set; }
    }
}

namespace Unimake.Business.DFe.Xml.NFe
{
    using Unimake.Business.DFe.Servicos;

    public class ConsChNFe
    {
        public string ChNFe { get; set; }
    }

    public class DistDFeInt
    {
        public string Versao { get; set; }
        public TipoAmbiente TpAmb { get; set; }
        public string CNPJ { get; set; }
        public UFBrasil? CUFAutor { get; set; }
        public ConsChNFe ConsChNFe { get; set; }
    }

    public class RetDistDFeInt
    {
        public int CStat { get; set; }
        public string XMotivo { get; set; }
    }

    public class InfNFe
    {
        public string Id { get; set; }
    }

    public class NFe
    {
        public InfNFe InfNFeField { get; set; }
    }

    /// <summary>An authorised NF-e with its protocol, as the distribution returns it.</summary>
    public class NfeProc
    {
        private readonly string _xml;

        internal NfeProc(string xml)
        {
            _xml = xml;
            // Only the infNFe Id is mapped into the object model here, and the stub's NFe carries
            // nothing else. The library's NfeProc is deserialized from the whole document, so any
            // other value is found only in the XML that GerarXML returns.
            var id = XElement.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == "infNFe")?.Attribute("Id")?.Value;
            NFe = new NFe { InfNFeField = new InfNFe { Id = id } };
        }

        public NFe NFe { get; }

        public XmlDocument GerarXML()
        {
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(_xml);
            if (documento.FirstChild is not XmlDeclaration)
                documento.InsertBefore(documento.CreateXmlDeclaration("1.0", "utf-8", null), documento.DocumentElement);
            return documento;
        }
    }

    /// <summary>A document summary (resNFe); the program reads only that one came.</summary>
    public class ResNFe
    {
    }

    public abstract class EventoDetalhe
    {
        public string Versao { get; set; }
        public string DescEvento { get; set; }
    }

    public class DetEventoManif : EventoDetalhe
    {
    }

    public class InfEvento
    {
        public InfEvento(EventoDetalhe detEvento) { DetEvento = detEvento; }

        public EventoDetalhe DetEvento { get; }
        public UFBrasil COrgao { get; set; }
        public TipoAmbiente TpAmb { get; set; }
        public string CNPJ { get; set; }
        public string ChNFe { get; set; }
        public DateTimeOffset DhEvento { get; set; }
        public TipoEventoNFe TpEvento { get; set; }
        public int NSeqEvento { get; set; }
        public string VerEvento { get; set; }
    }

    public class Evento
    {
        public string Versao { get; set; }
        public InfEvento InfEvento { get; set; }
    }

    public class EnvEvento
    {
        public string Versao { get; set; }
        public string IdLote { get; set; }
        public List<Evento> Evento { get; set; } = new List<Evento>();
    }

    public class InfEventoRet
    {
        public int CStat { get; set; }
        public string XMotivo { get; set; }
        public string ChNFe { get; set; }
        public string NProt { get; set; }
    }

    public class RetEvento
    {
        public InfEventoRet InfEvento { get; set; }
    }

    public class RetEnvEvento
    {
        public int CStat { get; set; }
        public string XMotivo { get; set; }
        public List<RetEvento> RetEvento { get; set; } = new List<RetEvento>();
    }
}

namespace Unimake.Business.DFe.Servicos.NFe
{
    using Unimake.Business.DFe.Xml.NFe;

    internal static class AmbienteNacional
    {
        public static Ambiente Ambiente(TipoAmbiente tpAmb) => tpAmb == TipoAmbiente.Producao ? global::DFe.Classes.Flags.TipoAmbiente.Producao : global::DFe.Classes.Flags.TipoAmbiente.Homologacao;

        public static X509Certificate2 Certificado(Configuracao configuracao)
        {
            var certificado = configuracao?.CertificadoDigital;
            if (certificado == null || !certificado.HasPrivateKey)
                throw new InvalidOperationException("Certificado digital com chave privada não informado na configuração.");
            return certificado;
        }

        public static string Digitos(string valor) => new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>NFeDistribuicaoDFe of the national environment: here, consultation by access key.</summary>
    public class DistribuicaoDFe
    {
        private readonly DistDFeInt _consulta;
        private readonly Configuracao _configuracao;

        public DistribuicaoDFe(DistDFeInt distDFeInt, Configuracao configuracao)
        {
            _consulta = distDFeInt ?? throw new ArgumentNullException(nameof(distDFeInt));
            _configuracao = configuracao ?? throw new ArgumentNullException(nameof(configuracao));
        }

        public RetDistDFeInt Result { get; private set; }
        public List<NfeProc> ProcNFes { get; } = new List<NfeProc>();
        public List<ResNFe> ResNFes { get; } = new List<ResNFe>();

        public void Executar()
        {
            // The certificate only has to be present with a private key and is not used
            // afterwards. The library presents it for the client-authenticated HTTPS call to the
            // national web service.
            AmbienteNacional.Certificado(_configuracao);
            ProcNFes.Clear();
            ResNFes.Clear();
            var chave = AmbienteNacional.Digitos(_consulta.ConsChNFe?.ChNFe);
            var interessado = AmbienteNacional.Digitos(_consulta.CNPJ);
            if (chave.Length != 44)
            {
                Result = new RetDistDFeInt { CStat = 236, XMotivo = "Rejeição: Chave de Acesso inválida" };
                return;
            }

            var proc = global::NFe.Servicos.ServicosNFe.LerAutorizada(AmbienteNacional.Ambiente(_consulta.TpAmb), chave);
            if (proc == null)
            {
                Result = new RetDistDFeInt { CStat = 137, XMotivo = "Nenhum documento localizado para o Destinatário" };
                return;
            }

            // Only the parties of the document (issuer or recipient) may download it.
            string Documento(string grupo) => proc.Descendants().FirstOrDefault(e => e.Name.LocalName == grupo)?
                .Elements().FirstOrDefault(e => e.Name.LocalName is "CNPJ" or "CPF")?.Value ?? string.Empty;
            if (interessado != Documento("emit") && interessado != Documento("dest"))
            {
                Result = new RetDistDFeInt { CStat = 640, XMotivo = "Rejeição: CNPJ/CPF do interessado não possui permissão para consultar esta NF-e" };
                return;
            }

            // The recipient gets the summary until it has recorded its Ciência da Operação (210210).
            var ambiente = AmbienteNacional.Ambiente(_consulta.TpAmb);
            var manifestacoes = Path.Combine(global::NFe.Servicos.ServicosNFe.Pasta(ambiente), "manifestacoes");
            if (interessado != Documento("emit") && !(Directory.Exists(manifestacoes) &&
                Directory.EnumerateFiles(manifestacoes, $"{chave}_210210_{interessado}_*.xml").Any()))
                ResNFes.Add(new ResNFe());
            else
                ProcNFes.Add(new NfeProc(proc.ToString(SaveOptions.DisableFormatting)));
            Result = new RetDistDFeInt { CStat = 138, XMotivo = "Documento localizado" };
        }
    }

    /// <summary>RecepcaoEvento of the national environment: the recipient's manifestation events.</summary>
    public class RecepcaoEvento
    {
        private readonly EnvEvento _envio;
        private readonly Configuracao _configuracao;

        public RecepcaoEvento(EnvEvento envEvento, Configuracao configuracao)
        {
            _envio = envEvento ?? throw new ArgumentNullException(nameof(envEvento));
            _configuracao = configuracao ?? throw new ArgumentNullException(nameof(configuracao));
        }

        public RetEnvEvento Result { get; private set; }

        public void Executar()
        {
            var certificado = AmbienteNacional.Certificado(_configuracao);
            var resultado = new RetEnvEvento { CStat = 128, XMotivo = "Lote de Evento Processado" };
            foreach (var evento in _envio.Evento)
                resultado.RetEvento.Add(new RetEvento { InfEvento = Registrar(evento, certificado) });
            if (resultado.RetEvento.Count == 0)
            {
                resultado.CStat = 215;
                resultado.XMotivo = "Rejeição: Falha no schema XML (lote sem eventos)";
            }
            Result = resultado;
        }

        private InfEventoRet Registrar(Evento evento, X509Certificate2 certificado)
        {
            var inf = evento.InfEvento;
            var chave = AmbienteNacional.Digitos(inf.ChNFe);
            var tipo = ((int)inf.TpEvento).ToString(CultureInfo.InvariantCulture);
            var id = "ID" + tipo + chave + inf.NSeqEvento.ToString("00", CultureInfo.InvariantCulture);
            XNamespace n = XmlNfe.Namespace;
            var xml = new XElement(n + "evento", new XAttribute("versao", evento.Versao ?? "1.00"),
                new XElement(n + "infEvento", new XAttribute("Id", id),
                    new XElement(n + "cOrgao", (int)inf.COrgao),
                    new XElement(n + "tpAmb", (int)inf.TpAmb),
                    new XElement(n + "CNPJ", inf.CNPJ),
                    new XElement(n + "chNFe", chave),
                    new XElement(n + "dhEvento", inf.DhEvento.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)),
                    new XElement(n + "tpEvento", tipo),
                    new XElement(n + "nSeqEvento", inf.NSeqEvento),
                    new XElement(n + "verEvento", inf.VerEvento),
                    new XElement(n + "detEvento", new XAttribute("versao", inf.DetEvento?.Versao ?? "1.00"),
                        new XElement(n + "descEvento", inf.DetEvento?.DescEvento))));
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(xml.ToString(SaveOptions.DisableFormatting));
            documento.DocumentElement.AppendChild(documento.ImportNode(Assinatura.Assinar(documento, id, certificado), true));

            var ret = new InfEventoRet { ChNFe = chave };
            Assinatura.Conferir(documento, out var valida);
            var ambiente = AmbienteNacional.Ambiente(inf.TpAmb);
            var pasta = Path.Combine(global::NFe.Servicos.ServicosNFe.Pasta(ambiente), "manifestacoes");
            var arquivo = Path.Combine(pasta, $"{chave}_{tipo}_{AmbienteNacional.Digitos(inf.CNPJ)}_{inf.NSeqEvento}.xml");
            if (!valida) { ret.CStat = 297; ret.XMotivo = "Rejeição: Assinatura difere do calculado"; }
            else if (inf.COrgao != UFBrasil.AN) { ret.CStat = 250; ret.XMotivo = "Rejeição: UF diverge da UF autorizadora (manifestação é do Ambiente Nacional)"; }
            else if (global::NFe.Servicos.ServicosNFe.LerAutorizada(ambiente, chave) == null) { ret.CStat = 494; ret.XMotivo = "Rejeição: Chave de Acesso inexistente"; }
            else if (File.Exists(arquivo)) { ret.CStat = 573; ret.XMotivo = "Rejeição: Duplicidade de Evento"; }
            else
            {
                Directory.CreateDirectory(pasta);
                File.WriteAllText(arquivo, documento.OuterXml);
                ret.CStat = 135;
                ret.XMotivo = "Evento registrado e vinculado a NF-e";
            }
            return ret;
        }
    }
}
