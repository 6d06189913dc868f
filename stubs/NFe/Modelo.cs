// Part of the NF-e library stand-in: the NF-e 4.00 document classes the program builds and reads,
// with only the members it uses, declared in the order of the layout (the XML follows that order).
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.Serialization;
using DFe.Classes.Entidades;
using DFe.Classes.Flags;
using NFe.Utils.Internos;

namespace NFe.Classes
{
    /// <summary>
    /// Signature is held as a raw XElement here, whereas the library's NFe types it with its
    /// xmldsig Signature class. Code written against that class's properties will not compile
    /// against this stub.
    /// </summary>
    public class NFe
    {
        public Informacoes.infNFe infNFe { get; set; }
        public infNFeSupl infNFeSupl { get; set; }
        /// <summary>The XML signature (xmldsig) over infNFe, kept as read or as made by Assina.</summary>
        public XElement Signature { get; set; }
    }

    public class infNFeSupl
    {
        public string qrCode { get; set; }
        public string urlChave { get; set; }
    }

    public class nfeProc
    {
        [XmlAttribute] public string versao { get; set; }
        public NFe NFe { get; set; }
        public Protocolo.protNFe protNFe { get; set; }
    }
}

namespace NFe.Classes.Protocolo
{
    public class protNFe
    {
        [XmlAttribute] public string versao { get; set; } = "4.00";
        public infProt infProt { get; set; }
    }

    public class infProt
    {
        public TipoAmbiente? tpAmb { get; set; }
        public string chNFe { get; set; }
        public DateTimeOffset dhRecbto { get; set; }
        public string nProt { get; set; }
        public string digVal { get; set; }
        public int cStat { get; set; }
        public string xMotivo { get; set; }
    }
}

namespace NFe.Classes.Informacoes
{
    public class infNFe
    {
        [XmlAttribute] public string versao { get; set; }
        [XmlAttribute] public string Id { get; set; }
        public Identificacao.ide ide { get; set; }
        public Emitente.emit emit { get; set; }
        public Destinatario.dest dest { get; set; }
        public List<Detalhe.det> det { get; set; }
        public Total.total total { get; set; }
        public Transporte.transp transp { get; set; }
        public Cobranca.cobr cobr { get; set; }
        public List<Pagamento.pag> pag { get; set; }
        public Observacoes.infAdic infAdic { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Identificacao
{
    using Tipos;

    public class ide
    {
        public Estado cUF { get; set; }
        public string cNF { get; set; }
        public string natOp { get; set; }
        public ModeloDocumento mod { get; set; }
        public int serie { get; set; }
        public long nNF { get; set; }
        public DateTimeOffset dhEmi { get; set; }
        public DateTimeOffset? dhSaiEnt { get; set; }
        public TipoNFe tpNF { get; set; }
        public DestinoOperacao? idDest { get; set; }
        public long cMunFG { get; set; }
        public TipoImpressao tpImp { get; set; }
        public TipoEmissao tpEmis { get; set; }
        /// <summary>Check digit of the access key, set by Assina.</summary>
        public int cDV { get; set; }
        public TipoAmbiente tpAmb { get; set; }
        public FinalidadeNFe finNFe { get; set; }
        public ConsumidorFinal? indFinal { get; set; }
        public PresencaComprador? indPres { get; set; }
        public IndicadorIntermediador? indIntermed { get; set; }
        public ProcessoEmissao procEmi { get; set; }
        public string verProc { get; set; }
        public DateTimeOffset? dhCont { get; set; }
        public string xJust { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Identificacao.Tipos
{
    public enum TipoNFe { tnEntrada = 0, tnSaida = 1 }
    public enum DestinoOperacao { doInterna = 1, doInterestadual = 2, doExterior = 3 }
    public enum TipoImpressao { tiSemGeracao = 0, tiRetrato = 1, tiPaisagem = 2, tiSimplificado = 3, tiNFCe = 4 }
    public enum TipoEmissao { teNormal = 1, teOffLine = 9 }
    public enum FinalidadeNFe { fnNormal = 1, fnComplementar = 2, fnAjuste = 3, fnDevolucao = 4 }
    public enum ConsumidorFinal { cfNao = 0, cfConsumidorFinal = 1 }
    public enum PresencaComprador { pcNao = 0, pcPresencial = 1, pcInternet = 2, pcTeleatendimento = 3, pcEntregaDomicilio = 4, pcOutros = 9 }
    public enum ProcessoEmissao { peAplicativoContribuinte = 0 }
    public enum IndicadorIntermediador { iiSemIntermediador = 0, iiSitePlataformaTerceiros = 1 }
}

namespace NFe.Classes.Informacoes.Emitente
{
    public enum CRT { SimplesNacional = 1, SimplesNacionalExcessoSublimite = 2, RegimeNormal = 3, SimplesNacionalMei = 4 }

    public class emit
    {
        public string CNPJ { get; set; }
        public string xNome { get; set; }
        public string xFant { get; set; }
        public enderEmit enderEmit { get; set; }
        public string IE { get; set; }
        public CRT CRT { get; set; }
    }

    public class enderEmit
    {
        public string xLgr { get; set; }
        public string nro { get; set; }
        public string xBairro { get; set; }
        public long cMun { get; set; }
        public string xMun { get; set; }
        [PorNome] public Estado UF { get; set; }
        public string CEP { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Destinatario
{
    public enum indIEDest { ContribuinteICMS = 1, Isento = 2, NaoContribuinte = 9 }

    public class dest
    {
        private dest() { }

        /// <summary>The layout version the recipient is written for (only 4.00 here).</summary>
        public dest(VersaoServico schema) { }

        public string CNPJ { get; set; }
        public string CPF { get; set; }
        public string xNome { get; set; }
        public enderDest enderDest { get; set; }
        public indIEDest? indIEDest { get; set; }
        public string IE { get; set; }
        public string email { get; set; }
    }

    public class enderDest
    {
        public string xLgr { get; set; }
        public string nro { get; set; }
        public string xCpl { get; set; }
        public string xBairro { get; set; }
        public long cMun { get; set; }
        public string xMun { get; set; }
        public string UF { get; set; }
        public string CEP { get; set; }
        public int? cPais { get; set; }
        public string xPais { get; set; }
        public long? fone { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe
{
    public enum IndicadorTotal { ValorDoItemNaoCompoeTotalNF = 0, ValorDoItemCompoeTotalNF = 1 }

    public class det
    {
        [XmlAttribute] public int nItem { get; set; }
        public prod prod { get; set; }
        public Tributacao.imposto imposto { get; set; }
        public string infAdProd { get; set; }
    }

    public class prod
    {
        public string cProd { get; set; }
        public string cEAN { get; set; }
        public string xProd { get; set; }
        public string NCM { get; set; }
        public List<string> NVE { get; set; }
        public string CEST { get; set; }
        public string cBenef { get; set; }
        public int CFOP { get; set; }
        public string uCom { get; set; }
        public decimal qCom { get; set; }
        public decimal vUnCom { get; set; }
        public decimal vProd { get; set; }
        public string cEANTrib { get; set; }
        public string uTrib { get; set; }
        public decimal qTrib { get; set; }
        public decimal vUnTrib { get; set; }
        public decimal? vFrete { get; set; }
        public decimal? vDesc { get; set; }
        public decimal? vOutro { get; set; }
        public IndicadorTotal indTot { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao
{
    public class imposto
    {
        public decimal? vTotTrib { get; set; }
        public Estadual.ICMS ICMS { get; set; }
        public Federal.IPI IPI { get; set; }
        public Federal.PIS PIS { get; set; }
        public Federal.COFINS COFINS { get; set; }
        public Estadual.ICMSUFDest ICMSUFDest { get; set; }
        public Compartilhado.IBSCBS IBSCBS { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos
{
    public enum OrigemMercadoria
    {
        OmNacional = 0, OmEstrangeiraImportacaoDireta = 1, OmEstrangeiraAdquiridaBrasil = 2,
        OmNacionalConteudoImportacaoSuperior40 = 3, OmNacionalProcessosBasicos = 4,
        OmNacionalConteudoImportacaoInferiorIgual40 = 5, OmEstrangeiraImportacaoDiretaSemSimilar = 6,
        OmEstrangeiraAdquiridaBrasilSemSimilar = 7, OmNacionalConteudoImportacaoSuperior70 = 8
    }

    [Digitos(2)]
    public enum Csticms { Cst00 = 0, Cst10 = 10, Cst20 = 20, Cst30 = 30, Cst40 = 40, Cst41 = 41, Cst50 = 50, Cst51 = 51, Cst60 = 60, Cst70 = 70, Cst90 = 90 }

    public enum Csosnicms { Csosn101 = 101, Csosn102 = 102, Csosn103 = 103, Csosn201 = 201, Csosn202 = 202, Csosn203 = 203, Csosn300 = 300, Csosn400 = 400, Csosn500 = 500, Csosn900 = 900 }

    public enum DeterminacaoBaseIcms { DbiMargemValorAgregado = 0, DbiPauta = 1, DbiPrecoTabelado = 2, DbiValorOperacao = 3 }

    public enum DeterminacaoBaseIcmsSt { DbisPrecoTabelado = 0, DbisListaNegativa = 1, DbisListaPositiva = 2, DbisListaNeutra = 3, DbisMargemValorAgregado = 4, DbisPauta = 5, DbisValordaOperacao = 6 }

    /// <summary>One ICMS group (ICMS00, ICMSSN102...); the element is named after the class.</summary>
    public abstract class ICMSBasico { }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual
{
    using Tipos;

    public class ICMS
    {
        public ICMSBasico TipoICMS { get; set; }
    }

    public class ICMS00 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcms modBC { get; set; }
        public decimal vBC { get; set; }
        public decimal pICMS { get; set; }
        public decimal vICMS { get; set; }
    }

    public class ICMS10 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcms modBC { get; set; }
        public decimal vBC { get; set; }
        public decimal pICMS { get; set; }
        public decimal vICMS { get; set; }
        public DeterminacaoBaseIcmsSt modBCST { get; set; }
        public decimal vBCST { get; set; }
        public decimal pICMSST { get; set; }
        public decimal vICMSST { get; set; }
    }

    public class ICMS20 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcms modBC { get; set; }
        public decimal pRedBC { get; set; }
        public decimal vBC { get; set; }
        public decimal pICMS { get; set; }
        public decimal vICMS { get; set; }
    }

    public class ICMS30 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcmsSt modBCST { get; set; }
        public decimal vBCST { get; set; }
        public decimal pICMSST { get; set; }
        public decimal vICMSST { get; set; }
    }

    public class ICMS40 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
    }

    public class ICMS51 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcms? modBC { get; set; }
        public decimal? pRedBC { get; set; }
        public decimal? vBC { get; set; }
        public decimal? pICMS { get; set; }
        public decimal? vICMSOp { get; set; }
        public decimal? pDif { get; set; }
        public decimal? vICMSDif { get; set; }
        public decimal? vICMS { get; set; }
    }

    public class ICMS60 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public decimal? vBCSTRet { get; set; }
        public decimal? pST { get; set; }
        public decimal? vICMSSTRet { get; set; }
        public decimal? vBCFCPSTRet { get; set; }
        public decimal? pFCPSTRet { get; set; }
        public decimal? vFCPSTRet { get; set; }
    }

    public class ICMS70 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcms modBC { get; set; }
        public decimal pRedBC { get; set; }
        public decimal vBC { get; set; }
        public decimal pICMS { get; set; }
        public decimal vICMS { get; set; }
        public DeterminacaoBaseIcmsSt modBCST { get; set; }
        public decimal vBCST { get; set; }
        public decimal pICMSST { get; set; }
        public decimal vICMSST { get; set; }
    }

    public class ICMS90 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csticms CST { get; set; }
        public DeterminacaoBaseIcms? modBC { get; set; }
        public decimal? vBC { get; set; }
        public decimal? pRedBC { get; set; }
        public decimal? pICMS { get; set; }
        public decimal? vICMS { get; set; }
        public decimal? vBCST { get; set; }
        public decimal? vICMSST { get; set; }
    }

    public class ICMSSN102 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csosnicms CSOSN { get; set; }
    }

    public class ICMSSN500 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csosnicms CSOSN { get; set; }
        public decimal? vBCSTRet { get; set; }
        public decimal? pST { get; set; }
        public decimal? vICMSSTRet { get; set; }
        public decimal? vBCFCPSTRet { get; set; }
        public decimal? pFCPSTRet { get; set; }
        public decimal? vFCPSTRet { get; set; }
    }

    public class ICMSSN900 : ICMSBasico
    {
        public OrigemMercadoria orig { get; set; }
        public Csosnicms CSOSN { get; set; }
        public DeterminacaoBaseIcms? modBC { get; set; }
        public decimal? vBC { get; set; }
        public decimal? pRedBC { get; set; }
        public decimal? pICMS { get; set; }
        public decimal? vICMS { get; set; }
        public decimal? pCredSN { get; set; }
        public decimal? vCredICMSSN { get; set; }
    }

    public class ICMSUFDest
    {
        public decimal vBCUFDest { get; set; }
        public decimal? vBCFCPUFDest { get; set; }
        public decimal? pFCPUFDest { get; set; }
        public decimal pICMSUFDest { get; set; }
        public decimal pICMSInter { get; set; }
        public decimal pICMSInterPart { get; set; }
        public decimal? vFCPUFDest { get; set; }
        public decimal vICMSUFDest { get; set; }
        public decimal vICMSUFRemet { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos
{
    [Digitos(2)]
    public enum CSTPIS
    {
        pis01 = 1, pis02 = 2, pis03 = 3, pis04 = 4, pis05 = 5, pis06 = 6, pis07 = 7, pis08 = 8, pis09 = 9,
        pis49 = 49, pis50 = 50, pis51 = 51, pis52 = 52, pis53 = 53, pis54 = 54, pis55 = 55, pis56 = 56,
        pis60 = 60, pis61 = 61, pis62 = 62, pis63 = 63, pis64 = 64, pis65 = 65, pis66 = 66, pis67 = 67,
        pis70 = 70, pis71 = 71, pis72 = 72, pis73 = 73, pis74 = 74, pis75 = 75, pis98 = 98, pis99 = 99
    }

    [Digitos(2)]
    public enum CSTCOFINS
    {
        cofins01 = 1, cofins02 = 2, cofins03 = 3, cofins04 = 4, cofins05 = 5, cofins06 = 6, cofins07 = 7, cofins08 = 8, cofins09 = 9,
        cofins49 = 49, cofins50 = 50, cofins51 = 51, cofins52 = 52, cofins53 = 53, cofins54 = 54, cofins55 = 55, cofins56 = 56,
        cofins60 = 60, cofins61 = 61, cofins62 = 62, cofins63 = 63, cofins64 = 64, cofins65 = 65, cofins66 = 66, cofins67 = 67,
        cofins70 = 70, cofins71 = 71, cofins72 = 72, cofins73 = 73, cofins74 = 74, cofins75 = 75, cofins98 = 98, cofins99 = 99
    }

    /// <summary>IPI tax situation; each member's value is its code, so a cast from the code is exact.</summary>
    [Digitos(2)]
    public enum CSTIPI
    {
        ipi00 = 0, ipi01 = 1, ipi02 = 2, ipi03 = 3, ipi04 = 4, ipi05 = 5, ipi49 = 49,
        ipi50 = 50, ipi51 = 51, ipi52 = 52, ipi53 = 53, ipi54 = 54, ipi55 = 55, ipi99 = 99
    }

    public abstract class PISBasico { }
    public abstract class COFINSBasico { }
    public abstract class IPIBasico { }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Federal
{
    using Tipos;

    public class PIS { public PISBasico TipoPIS { get; set; } }
    public class PISAliq : PISBasico
    {
        public CSTPIS CST { get; set; }
        public decimal vBC { get; set; }
        public decimal pPIS { get; set; }
        public decimal vPIS { get; set; }
    }
    public class PISNT : PISBasico { public CSTPIS CST { get; set; } }
    public class PISOutr : PISBasico
    {
        public CSTPIS CST { get; set; }
        public decimal? vBC { get; set; }
        public decimal? pPIS { get; set; }
        public decimal? vPIS { get; set; }
    }

    public class COFINS { public COFINSBasico TipoCOFINS { get; set; } }
    public class COFINSAliq : COFINSBasico
    {
        public CSTCOFINS CST { get; set; }
        public decimal vBC { get; set; }
        public decimal pCOFINS { get; set; }
        public decimal vCOFINS { get; set; }
    }
    public class COFINSNT : COFINSBasico { public CSTCOFINS CST { get; set; } }
    public class COFINSOutr : COFINSBasico
    {
        public CSTCOFINS CST { get; set; }
        public decimal? vBC { get; set; }
        public decimal? pCOFINS { get; set; }
        public decimal? vCOFINS { get; set; }
    }

    public class IPI
    {
        public int cEnq { get; set; }
        public IPIBasico TipoIPI { get; set; }
    }
    public class IPITrib : IPIBasico
    {
        public CSTIPI CST { get; set; }
        public decimal? vBC { get; set; }
        public decimal? pIPI { get; set; }
        public decimal? vIPI { get; set; }
    }
    public class IPINT : IPIBasico { public CSTIPI CST { get; set; } }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.Tipos
{
    /// <summary>IBS/CBS tax situation (tax reform); members named "Cst" + the three-digit code.</summary>
    [Digitos(3)]
    public enum CST
    {
        Cst000 = 0, Cst010 = 10, Cst011 = 11, Cst200 = 200, Cst220 = 220, Cst221 = 221, Cst222 = 222,
        Cst400 = 400, Cst410 = 410, Cst510 = 510, Cst515 = 515, Cst550 = 550, Cst620 = 620,
        Cst800 = 800, Cst810 = 810, Cst811 = 811, Cst820 = 820, Cst830 = 830
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado
{
    public class IBSCBS
    {
        public Tipos.CST CST { get; set; }
        public string cClassTrib { get; set; }
        public InformacoesIbsCbs.gIBSCBS gIBSCBS { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs
{
    public class gIBSCBS
    {
        public decimal vBC { get; set; }
        public InformacoesIbs.gIBSUF gIBSUF { get; set; }
        public InformacoesIbs.gIBSMun gIBSMun { get; set; }
        public decimal vIBS { get; set; }
        public InformacoesCbs.gCBS gCBS { get; set; }
    }

    public class gRed
    {
        public decimal pRedAliq { get; set; }
        public decimal pAliqEfet { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.InformacoesIbs
{
    public class gIBSUF
    {
        public decimal pIBSUF { get; set; }
        public gRed gRed { get; set; }
        public decimal vIBSUF { get; set; }
    }

    public class gIBSMun
    {
        public decimal pIBSMun { get; set; }
        public gRed gRed { get; set; }
        public decimal vIBSMun { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.InformacoesCbs
{
    public class gCBS
    {
        public decimal pCBS { get; set; }
        public gRed gRed { get; set; }
        public decimal vCBS { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Total
{
    public class total
    {
        public ICMSTot ICMSTot { get; set; }
        public IbsCbs.IBSCBSTot IBSCBSTot { get; set; }
        public decimal? vNFTot { get; set; }
    }

    public class ICMSTot
    {
        public decimal vBC { get; set; }
        public decimal vICMS { get; set; }
        public decimal? vICMSDeson { get; set; }
        public decimal? vFCPUFDest { get; set; }
        public decimal? vICMSUFDest { get; set; }
        public decimal? vICMSUFRemet { get; set; }
        public decimal? vFCP { get; set; }
        public decimal vBCST { get; set; }
        public decimal vST { get; set; }
        public decimal? vFCPST { get; set; }
        public decimal? vFCPSTRet { get; set; }
        public decimal vProd { get; set; }
        public decimal vFrete { get; set; }
        public decimal vSeg { get; set; }
        public decimal vDesc { get; set; }
        public decimal vII { get; set; }
        public decimal vIPI { get; set; }
        public decimal? vIPIDevol { get; set; }
        public decimal vPIS { get; set; }
        public decimal vCOFINS { get; set; }
        public decimal vOutro { get; set; }
        public decimal vNF { get; set; }
        public decimal? vTotTrib { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Total.IbsCbs
{
    public class IBSCBSTot
    {
        public decimal vBCIBSCBS { get; set; }
        public Ibs.gIBS gIBS { get; set; }
        public Cbs.gCBSTotal gCBS { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Total.IbsCbs.Ibs
{
    public class gIBS
    {
        public gIBSUFTotal gIBSUF { get; set; }
        public gIBSMunTotal gIBSMun { get; set; }
        public decimal vIBS { get; set; }
        public decimal vCredPres { get; set; }
        public decimal vCredPresCondSus { get; set; }
    }

    public class gIBSUFTotal
    {
        public decimal vDif { get; set; }
        public decimal vDevTrib { get; set; }
        public decimal vIBSUF { get; set; }
    }

    public class gIBSMunTotal
    {
        public decimal vDif { get; set; }
        public decimal vDevTrib { get; set; }
        public decimal vIBSMun { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Total.IbsCbs.Cbs
{
    public class gCBSTotal
    {
        public decimal vDif { get; set; }
        public decimal vDevTrib { get; set; }
        public decimal vCBS { get; set; }
        public decimal vCredPres { get; set; }
        public decimal vCredPresCondSus { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Transporte
{
    public enum ModalidadeFrete
    {
        mfContaEmitenteOumfContaRemetente = 0, mfContaDestinatario = 1, mfContaTerceiros = 2,
        mfProprioContaRemente = 3, mfProprioContaDestinatario = 4, mfSemFrete = 9
    }

    public class transp
    {
        public ModalidadeFrete? modFrete { get; set; }
        public transporta transporta { get; set; }
        public List<vol> vol { get; set; }
    }

    public class transporta
    {
        public string CNPJ { get; set; }
        public string CPF { get; set; }
        public string xNome { get; set; }
        public string IE { get; set; }
        public string xEnder { get; set; }
        public string xMun { get; set; }
        public string UF { get; set; }
    }

    public class vol
    {
        public int? qVol { get; set; }
        public string esp { get; set; }
        public decimal? pesoL { get; set; }
        public decimal? pesoB { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Cobranca
{
    public class cobr
    {
        public fat fat { get; set; }
        public List<dup> dup { get; set; }
    }

    public class fat
    {
        public string nFat { get; set; }
        public decimal? vOrig { get; set; }
        public decimal? vLiq { get; set; }
    }

    public class dup
    {
        public string nDup { get; set; }
        public DateTime? dVenc { get; set; }
        public decimal vDup { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Pagamento
{
    /// <summary>Means of payment (tPag). PIX by QR code (17) and static PIX (20) are different codes.</summary>
    [Digitos(2)]
    public enum FormaPagamento
    {
        fpDinheiro = 1, fpCheque = 2, fpCartaoCredito = 3, fpCartaoDebito = 4,
        fpValeAlimentacao = 10, fpValeRefeicao = 11, fpValePresente = 12, fpValeCombustivel = 13,
        fpBoletoBancario = 15, fpDepositoBancario = 16, fpPagamentoInstantaneoPIX = 17,
        fpTransferenciaBancaria = 18, fpProgramaFidelidade = 19, fpPagamentoInstantaneoPIXEstatico = 20,
        fpCreditoEmLoja = 21,
        fpSemPagamento = 90, fpPagamentoPosterior = 91, fpOutro = 99
    }

    public enum TipoIntegracaoPagamento { TipIntegradoAutomacao = 1, TipNaoIntegrado = 2 }

    public class pag
    {
        public List<detPag> detPag { get; set; }
        public decimal? vTroco { get; set; }
    }

    public class detPag
    {
        public FormaPagamento tPag { get; set; }
        public decimal vPag { get; set; }
        public card card { get; set; }
    }

    public class card
    {
        public TipoIntegracaoPagamento? tpIntegra { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Observacoes
{
    public class infAdic
    {
        public string infCpl { get; set; }
    }
}
