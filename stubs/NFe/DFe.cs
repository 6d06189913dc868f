// Stand-in for the shared DFe part of the NF-e library (DFe.Classes.*, DFe.Utils): the enums and the
// certificate settings the program names, and FuncoesXml, the XML (de)serialisation of the NF-e
// classes. Written from the program's calls; the XML work is real (see XmlNfe.cs).
using System;
using System.Security.Cryptography.X509Certificates;

namespace DFe.Classes.Entidades
{
    /// <summary>Brazilian states by IBGE code (serialised as the code; as letters where the layout asks for UF).</summary>
    public enum Estado
    {
        RO = 11, AC = 12, AM = 13, RR = 14, PA = 15, AP = 16, TO = 17,
        MA = 21, PI = 22, CE = 23, RN = 24, PB = 25, PE = 26, AL = 27, SE = 28, BA = 29,
        MG = 31, ES = 32, RJ = 33, SP = 35,
        PR = 41, SC = 42, RS = 43,
        MS = 50, MT = 51, GO = 52, DF = 53,
        AN = 91, EX = 99
    }
}

namespace DFe.Classes.Flags
{
    [NFe.Utils.Internos.Digitos(2)]
    public enum ModeloDocumento { NFe = 55, NFCe = 65 }

    public enum TipoAmbiente { Producao = 1, Homologacao = 2 }

    public enum VersaoServico { Versao400 = 400 }
}

namespace DFe.Utils
{
    public enum TipoCertificado { A1Repositorio = 0, A1Arquivo = 1 }

    /// <summary>Where the signing certificate comes from: a Windows store (by serial) or an A1 file.</summary>
    public class ConfiguracaoCertificado
    {
        public TipoCertificado TipoCertificado { get; set; }
        public string Serial { get; set; }
        public StoreLocation StoreLocation { get; set; } = StoreLocation.CurrentUser;
        public string Arquivo { get; set; }
        public string Senha { get; set; }
        public X509KeyStorageFlags KeyStorageFlags { get; set; } = X509KeyStorageFlags.DefaultKeySet;

        /// <summary>Opens the certificate these settings point at.</summary>
        internal X509Certificate2 Abrir()
        {
            if (TipoCertificado == TipoCertificado.A1Arquivo)
                return X509CertificateLoader.LoadPkcs12FromFile(Arquivo, Senha, KeyStorageFlags);

            using var loja = new X509Store(StoreName.My, StoreLocation);
            loja.Open(OpenFlags.ReadOnly);
            var achados = loja.Certificates.Find(X509FindType.FindBySerialNumber, Serial ?? string.Empty, false);
            if (achados.Count == 0)
                throw new InvalidOperationException($"Certificado de série {Serial} não encontrado no repositório {StoreLocation}\\My.");
            return achados[0];
        }
    }

    /// <summary>XML text of the NF-e classes and back: unindented, unprefixed, in the NF-e namespace.</summary>
    public static class FuncoesXml
    {
        public static string ClasseParaXmlString<T>(T objeto) => NFe.Utils.Internos.XmlNfe.Escrever(objeto);

        public static T XmlStringParaClasse<T>(string input, bool ignorarOrdenacaoElementos = false) where T : class
            => (T)NFe.Utils.Internos.XmlNfe.Ler(input, typeof(T));
    }
}
