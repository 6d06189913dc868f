// Part of the DanfeSharp stand-in (stubs/DanfeSharp): what the DANFE shows, read from an NF-e XML
// (an authorised nfeProc, or a bare NFe) in the portalfiscal namespace of layout 4.00.
using System.Globalization;
using System.Xml.Linq;

namespace DanfeSharp.Model
{
    public sealed class DanfeViewModel
    {
        internal sealed class Empresa
        {
            public string Nome = "", Fantasia = "", CnpjCpf = "", Ie = "", Iest = "";
            public string Logradouro = "", Numero = "", Complemento = "", Bairro = "", Municipio = "", Uf = "", Cep = "", Fone = "";

            public string EnderecoLinha =>
                string.Join(", ", new[] { Logradouro, Numero, Complemento }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        internal sealed class Produto
        {
            public string Codigo = "", Descricao = "", Ncm = "", Cst = "", Cfop = "", Unidade = "";
            public decimal Quantidade, ValorUnitario, ValorTotal, BaseIcms, ValorIcms, ValorIpi, AliquotaIcms, AliquotaIpi;
        }

        internal sealed class Duplicata
        {
            public string Numero = "";
            public DateTime? Vencimento;
            public decimal Valor;
        }

        internal string ChaveAcesso { get; private set; } = "";
        internal string Numero { get; private set; } = "";
        internal string Serie { get; private set; } = "";
        internal int TipoNF { get; private set; }
        internal int Ambiente { get; private set; } = 1;
        internal string NaturezaOperacao { get; private set; } = "";
        internal DateTimeOffset? DataEmissao { get; private set; }
        internal DateTimeOffset? DataSaida { get; private set; }
        internal string Protocolo { get; private set; } = "";
        internal DateTimeOffset? DataAutorizacao { get; private set; }
        internal Empresa Emitente { get; } = new();
        internal Empresa Destinatario { get; } = new();
        internal List<Produto> Produtos { get; } = new();
        internal List<Duplicata> Duplicatas { get; } = new();

        internal decimal BaseIcms, ValorIcms, BaseIcmsSt, ValorIcmsSt, ValorProdutos, ValorFrete, ValorSeguro,
            ValorDesconto, ValorOutros, ValorIpi, ValorNota, ValorTributos;

        internal int ModalidadeFrete { get; private set; } = 9;
        internal Empresa Transportadora { get; } = new();
        internal string InformacoesComplementares { get; private set; } = "";
        internal string InformacoesFisco { get; private set; } = "";

        /// <summary>
        /// The constructor is private and every member is internal, so outside this assembly a
        /// model can only come from CreateFromXmlString. DanfeSharp's DanfeViewModel has a public
        /// constructor and public properties that callers can fill in themselves.
        /// </summary>
        private DanfeViewModel() { }

        private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";

        /// <summary>Reads the NF-e; malformed XML or XML without infNFe and a valid access key throws.</summary>
        public static DanfeViewModel CreateFromXmlString(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) throw new ArgumentException("O XML da NF-e está vazio.", nameof(xml));

            var documento = XDocument.Parse(xml);
            var inf = documento.Descendants(Ns + "infNFe").FirstOrDefault()
                ?? throw new InvalidOperationException("O XML não contém uma NF-e (infNFe).");

            var m = new DanfeViewModel();
            var infProt = documento.Descendants(Ns + "infProt").FirstOrDefault();

            string chave = Texto(infProt, "chNFe");
            if (chave.Length == 0) chave = ((string?)inf.Attribute("Id") ?? "").Replace("NFe", "");
            if (chave.Length != 44 || !chave.All(char.IsAsciiDigit))
                throw new InvalidOperationException("A chave de acesso da NF-e é inválida: " + chave);
            m.ChaveAcesso = chave;
            m.Protocolo = Texto(infProt, "nProt");
            m.DataAutorizacao = Data(Texto(infProt, "dhRecbto"));

            var ide = inf.Element(Ns + "ide");
            m.Numero = Texto(ide, "nNF");
            m.Serie = Texto(ide, "serie");
            m.TipoNF = (int)Valor(Texto(ide, "tpNF"));
            m.Ambiente = Texto(ide, "tpAmb") == "2" ? 2 : 1;
            m.NaturezaOperacao = Texto(ide, "natOp");
            m.DataEmissao = Data(Texto(ide, "dhEmi"));
            m.DataSaida = Data(Texto(ide, "dhSaiEnt"));

            LerEmpresa(inf.Element(Ns + "emit"), "enderEmit", m.Emitente);
            LerEmpresa(inf.Element(Ns + "dest"), "enderDest", m.Destinatario);

            foreach (var det in inf.Elements(Ns + "det"))
            {
                var prod = det.Element(Ns + "prod");
                var imposto = det.Element(Ns + "imposto");
                var icms = imposto?.Element(Ns + "ICMS")?.Elements().FirstOrDefault();
                var ipi = imposto?.Element(Ns + "IPI")?.Element(Ns + "IPITrib");
                string cst = Texto(icms, "CST");
                m.Produtos.Add(new Produto
                {
                    Codigo = Texto(prod, "cProd"),
                    Descricao = Texto(prod, "xProd"),
                    Ncm = Texto(prod, "NCM"),
                    Cst = Texto(icms, "orig") + (cst.Length > 0 ? cst : Texto(icms, "CSOSN")),
                    Cfop = Texto(prod, "CFOP"),
                    Unidade = Texto(prod, "uCom"),
                    Quantidade = Valor(Texto(prod, "qCom")),
                    ValorUnitario = Valor(Texto(prod, "vUnCom")),
                    ValorTotal = Valor(Texto(prod, "vProd")),
                    BaseIcms = Valor(Texto(icms, "vBC")),
                    ValorIcms = Valor(Texto(icms, "vICMS")),
                    AliquotaIcms = Valor(Texto(icms, "pICMS")),
                    ValorIpi = Valor(Texto(ipi, "vIPI")),
                    AliquotaIpi = Valor(Texto(ipi, "pIPI"))
                });
            }

            var tot = inf.Element(Ns + "total")?.Element(Ns + "ICMSTot");
            m.BaseIcms = Valor(Texto(tot, "vBC"));
            m.ValorIcms = Valor(Texto(tot, "vICMS"));
            m.BaseIcmsSt = Valor(Texto(tot, "vBCST"));
            m.ValorIcmsSt = Valor(Texto(tot, "vST"));
            m.ValorProdutos = Valor(Texto(tot, "vProd"));
            m.ValorFrete = Valor(Texto(tot, "vFrete"));
            m.ValorSeguro = Valor(Texto(tot, "vSeg"));
            m.ValorDesconto = Valor(Texto(tot, "vDesc"));
            m.ValorOutros = Valor(Texto(tot, "vOutro"));
            m.ValorIpi = Valor(Texto(tot, "vIPI"));
            m.ValorNota = Valor(Texto(tot, "vNF"));
            m.ValorTributos = Valor(Texto(tot, "vTotTrib"));

            var transp = inf.Element(Ns + "transp");
            string modFrete = Texto(transp, "modFrete");
            if (modFrete.Length > 0) m.ModalidadeFrete = (int)Valor(modFrete);
            var transporta = transp?.Element(Ns + "transporta");
            if (transporta != null)
            {
                m.Transportadora.Nome = Texto(transporta, "xNome");
                m.Transportadora.CnpjCpf = Texto(transporta, "CNPJ") + Texto(transporta, "CPF");
                m.Transportadora.Ie = Texto(transporta, "IE");
                m.Transportadora.Logradouro = Texto(transporta, "xEnder");
                m.Transportadora.Municipio = Texto(transporta, "xMun");
                m.Transportadora.Uf = Texto(transporta, "UF");
            }

            foreach (var dup in inf.Element(Ns + "cobr")?.Elements(Ns + "dup") ?? Enumerable.Empty<XElement>())
            {
                m.Duplicatas.Add(new Duplicata
                {
                    Numero = Texto(dup, "nDup"),
                    Vencimento = Data(Texto(dup, "dVenc"))?.DateTime,
                    Valor = Valor(Texto(dup, "vDup"))
                });
            }

            var infAdic = inf.Element(Ns + "infAdic");
            m.InformacoesComplementares = Texto(infAdic, "infCpl");
            m.InformacoesFisco = Texto(infAdic, "infAdFisco");
            return m;
        }

        private static void LerEmpresa(XElement? origem, string nomeEndereco, Empresa destino)
        {
            if (origem == null) return;
            destino.Nome = Texto(origem, "xNome");
            destino.Fantasia = Texto(origem, "xFant");
            destino.CnpjCpf = Texto(origem, "CNPJ") + Texto(origem, "CPF") + Texto(origem, "idEstrangeiro");
            destino.Ie = Texto(origem, "IE");
            destino.Iest = Texto(origem, "IEST");
            var ender = origem.Element(Ns + nomeEndereco);
            destino.Logradouro = Texto(ender, "xLgr");
            destino.Numero = Texto(ender, "nro");
            destino.Complemento = Texto(ender, "xCpl");
            destino.Bairro = Texto(ender, "xBairro");
            destino.Municipio = Texto(ender, "xMun");
            destino.Uf = Texto(ender, "UF");
            destino.Cep = Texto(ender, "CEP");
            destino.Fone = Texto(ender, "fone");
        }

        private static string Texto(XElement? pai, string nome) =>
            pai?.Element(Ns + nome)?.Value.Trim() ?? "";

        private static decimal Valor(string texto) =>
            decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor) ? valor : 0m;

        private static DateTimeOffset? Data(string texto) =>
            DateTimeOffset.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var data) ? data : null;
    }
}
