// Part of the NF-e library stand-in: service settings, the communication exception, and the local
// work on a document (ExtNFe: access key, XML signature, schema validation, XML text). Own code,
// written from the program's calls; signing and checking use System.Security.Cryptography.Xml.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using DFe.Classes.Entidades;
using DFe.Classes.Flags;
using DFe.Utils;
using NFe.Classes.Informacoes.Identificacao.Tipos;
using NFe.Utils.Internos;

namespace NFe.Utils
{
    /// <summary>Settings of one conversation with SEFAZ and of the local work on the document.</summary>
    public class ConfiguracaoServico
    {
        public TipoAmbiente tpAmb { get; set; } = TipoAmbiente.Homologacao;
        public TipoEmissao tpEmis { get; set; } = TipoEmissao.teNormal;
        public Estado cUF { get; set; }
        public ModeloDocumento ModeloDocumento { get; set; } = ModeloDocumento.NFe;
        public VersaoServico VersaoNFeAutorizacao { get; set; } = VersaoServico.Versao400;
        public VersaoServico VersaoRecepcaoEventoCceCancelamento { get; set; } = VersaoServico.Versao400;
        public VersaoServico VersaoNfeConsultaProtocolo { get; set; } = VersaoServico.Versao400;
        public string DiretorioSchemas { get; set; }
        public string DiretorioSalvarXml { get; set; }
        public ConfiguracaoCertificado Certificado { get; set; }
        public int TimeOut { get; set; } = 30000;
        public SecurityProtocolType ProtocoloDeSeguranca { get; set; } = SecurityProtocolType.Tls12;
        public bool ValidarCertificadoDoServidor { get; set; }
    }
}

namespace NFe.Utils.Excecoes
{
    /// <summary>SEFAZ could not be reached (the caller may switch to offline contingency).</summary>
    public class ComunicacaoException : Exception
    {
        public ComunicacaoException(string message) : base(message) { }
        public ComunicacaoException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace NFe.Utils.Internos
{
    /// <summary>Access key and XML signature helpers shared by ExtNFe and the SEFAZ stand-in.</summary>
    internal static class Assinatura
    {
        public const string NamespaceDsig = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>Modulus 11 check digit of the first 43 digits of an access key (weights 2..9 from the right).</summary>
        public static int DigitoVerificador(string chave43)
        {
            int soma = 0, peso = 2;
            for (int i = chave43.Length - 1; i >= 0; i--)
            {
                soma += (chave43[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>The 43 digits before the check digit: cUF, AAMM, CNPJ, mod, serie, nNF, tpEmis, cNF.</summary>
        public static string ChaveSemDigito(int cUF, DateTimeOffset dhEmi, string cnpj, int modelo, int serie, long numero, int tpEmis, string cNF)
        {
            string Digitos(string s) => new string((s ?? string.Empty).Where(char.IsDigit).ToArray());
            return cUF.ToString("00") + dhEmi.ToString("yyMM") + Digitos(cnpj).PadLeft(14, '0')
                   + modelo.ToString("00") + serie.ToString("000") + numero.ToString("000000000")
                   + tpEmis.ToString("0") + Digitos(cNF).PadLeft(8, '0');
        }

        /// <summary>Enveloped RSA-SHA1 signature of the element whose Id is given, as NF-e documents carry it.</summary>
        public static XmlElement Assinar(XmlDocument documento, string id, X509Certificate2 certificado)
        {
            var rsa = certificado.GetRSAPrivateKey() ?? throw new InvalidOperationException("O certificado não possui chave privada RSA.");
            var assinatura = new SignedXml(documento) { SigningKey = rsa };
            assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            var referencia = new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA1Url };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            var info = new KeyInfo();
            info.AddClause(new KeyInfoX509Data(certificado));
            assinatura.KeyInfo = info;
            assinatura.ComputeSignature();
            return assinatura.GetXml();
        }

        /// <summary>Checks the first signature of the document against the certificate it carries; returns that certificate.</summary>
        public static X509Certificate2 Conferir(XmlDocument documento, out bool valida)
        {
            valida = false;
            var elemento = documento.GetElementsByTagName("Signature", NamespaceDsig).OfType<XmlElement>().FirstOrDefault();
            if (elemento == null) return null;
            var assinatura = new SignedXml(documento);
            assinatura.LoadXml(elemento);
            var certificado = assinatura.KeyInfo?.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
            if (certificado == null) return null;
            valida = assinatura.CheckSignature(certificado, true);
            return certificado;
        }

        public static X509Certificate2 Certificado(ConfiguracaoServico cfg, X509Certificate2 certificado)
        {
            if (certificado != null) return certificado;
            if (cfg?.Certificado == null) throw new InvalidOperationException("Nenhum certificado digital foi configurado para assinar o documento.");
            return cfg.Certificado.Abrir();
        }
    }
}

namespace NFe.Utils.NFe
{
    public static class ExtNFe
    {
        /// <summary>
        /// Builds the access key (with its check digit) from ide and emit, sets ide.cDV and infNFe.Id,
        /// and signs infNFe with the certificate (given, or the one the settings point at).
        /// </summary>
        public static global::NFe.Classes.NFe Assina(this global::NFe.Classes.NFe nfe, ConfiguracaoServico cfgServico = null, X509Certificate2 _certificado = null)
        {
            var certificado = Assinatura.Certificado(cfgServico, _certificado);
            var ide = nfe.infNFe.ide;
            var chave43 = Assinatura.ChaveSemDigito((int)ide.cUF, ide.dhEmi, nfe.infNFe.emit?.CNPJ, (int)ide.mod, ide.serie, ide.nNF, (int)ide.tpEmis, ide.cNF);
            ide.cDV = Assinatura.DigitoVerificador(chave43);
            nfe.infNFe.Id = "NFe" + chave43 + ide.cDV;

            nfe.Signature = null;
            var documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(XmlNfe.Escrever(nfe));
            var assinatura = Assinatura.Assinar(documento, nfe.infNFe.Id, certificado);
            nfe.Signature = XElement.Parse(assinatura.OuterXml);
            return nfe;
        }

        /// <summary>
        /// Validates the document against the NF-e schemas (nfe_v4.00.xsd and what it includes) in
        /// cfgServico.DiretorioSchemas. A folder without that schema has nothing to check against.
        /// </summary>
        public static global::NFe.Classes.NFe Valida(global::NFe.Classes.NFe nfe, ConfiguracaoServico cfgServico = null)
        {
            var pasta = cfgServico?.DiretorioSchemas;
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
                throw new DirectoryNotFoundException("Pasta de schemas não encontrada: " + pasta);
            var arquivo = Path.Combine(pasta, "nfe_v4.00.xsd");
            if (!File.Exists(arquivo)) return nfe;

            var schemas = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
            schemas.Add(XmlNfe.Namespace, arquivo);
            var erros = new StringBuilder();
            var configuracao = new XmlReaderSettings { ValidationType = ValidationType.Schema, Schemas = schemas };
            configuracao.ValidationEventHandler += (_, e) => erros.AppendLine(e.Message);
            using (var leitor = XmlReader.Create(new StringReader(XmlNfe.Escrever(nfe)), configuracao))
                while (leitor.Read()) { }
            if (erros.Length > 0)
                throw new InvalidOperationException("Erro na validação do XML da NF-e:" + Environment.NewLine + erros.ToString().Trim());
            return nfe;
        }

        public static string ObterXmlString(this global::NFe.Classes.NFe nfe) => XmlNfe.Escrever(nfe);
    }

    public static class ExtNfeProc
    {
        public static string ObterXmlString(this global::NFe.Classes.nfeProc nfeProc) => XmlNfe.Escrever(nfeProc);
    }
}
