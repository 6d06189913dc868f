/*
 * Issues NFC-e consumer receipts for sales and keeps the MySQL records, the saved XML and the
 * printed or shared receipt in step with the SEFAZ result. EmitirNFCe reads the config_fiscal row
 * and reserves a number in a locked transaction. It then builds items and taxes through
 * GerarItens, signs the note, adds the QR code, validates it against the XSD schemas and sends it.
 * On a network failure it re-signs the note in offline contingency instead. Each outcome goes to
 * the nfce_numeracao row of the reserved number and, when a key is kept, to the vendas row. Saved
 * contingency XMLs are later resent unchanged under a database-wide lock.
 */
using DanfeSharp.Model;
using NFe.Classes.Informacoes.Identificacao.Tipos;
using Pdv_2._0.Services;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FontStyle = System.Drawing.FontStyle;

// API
using DFe.Classes.Flags;
using DFe.Utils;
using MySqlConnector;
using NFe.Classes;
using NFe.Classes.Informacoes;
using NFe.Classes.Informacoes.Destinatario;
using NFe.Classes.Informacoes.Detalhe;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos;
using NFe.Classes.Informacoes.Emitente;
using NFe.Classes.Informacoes.Identificacao;
using NFe.Classes.Informacoes.Observacoes;
using NFe.Classes.Informacoes.Pagamento;
using NFe.Classes.Informacoes.Total;
using NFe.Classes.Informacoes.Transporte;
using NFe.Classes.Servicos.Consulta;
using NFe.Classes.Protocolo;
using NFe.Classes.Servicos.Evento;
using NFe.Servicos;
using NFe.Servicos.Retorno;
using NFe.Utils;
using NFe.Utils.NFe;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// Holds one instance field, con, which every database helper opens and closes again. The
    /// static members work without an instance, which is why the automatic sync creates a fresh
    /// NfceService for each run.
    /// </summary>
    public class NfceService
    {
        /// <summary>
        /// Shared connection wrapper. Each helper opens it, runs its commands and closes it. For
        /// that reason the helpers are called one after another from EmitirNFCe rather than nested
        /// inside each other.
        /// </summary>
        private readonly Conexao con = new Conexao();

        // Evento estático para comunicar que o rescue puxou vida nova
        internal static event Action ContingenciaAutorizada;

        /// <summary>
        /// Full emission pipeline for one sale. Errors are not thrown to the caller: they end in
        /// FrmErroFiscal or a message box and in the nfce_numeracao status. The method returns
        /// normally whether the note was authorized, put in contingency, rejected or never built.
        /// tentativaDuplicidade counts recursive retries after a duplicate-number rejection.
        /// modoWhatsApp null means decide from preferences, true means send to telefoneCliente,
        /// false means never send.
        /// </summary>
        public void EmitirNFCe(long idVenda, DataTable carrinho, decimal totalVenda, List<detPag> listaPagamentos, string cpfCliente = "", string nomeCliente = "", decimal totalDesconto = 0, decimal totalAcrescimo = 0, decimal troco = 0, string telefoneCliente = "", int tentativaDuplicidade = 0, bool? modoWhatsApp = null)
        {
            // Checked before any database access, so a blocked installation never reserves a
            // number.
            if (!LicencaManager.ModuloFiscalLiberado)
            {
                MensagemBox.Show("Modulo fiscal bloqueado neste cliente.", "Fiscal", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Declared outside the try so the final catch can tag the reserved number as
            // FALHA_EMISSAO. While they are still 0, AtualizarNumeracaoNfce ignores the call,
            // which covers failures raised before a number was reserved.
            int numeroReservado = 0;
            int serieReservada = 0;
            TipoAmbiente ambienteEmissao = TipoAmbiente.Homologacao;

            try
            {
                // Reads config_fiscal row id 1. An empty result stops here, before any number is
                // consumed.
                DataTable dtEmpresa = ObterDadosEmpresa();
                if (dtEmpresa.Rows.Count == 0) throw new Exception("Configurações fiscais não encontradas no banco de dados.");

                DataRow empresa = dtEmpresa.Rows[0];
                // Per-state object that supplies the state code, the QR code base URL and the
                // consultation URL used below, chosen from the company's uf column.
                NfceUfConfig ufConfig = NfceUfConfigService.Obter(empresa["uf"]?.ToString());
                // Keeps only the digits of the state registration, so stored punctuation is
                // dropped. An empty result stops emission with instructions for the operator.
                var inscricaoEstadual = new string((empresa["inscricao_estadual"]?.ToString() ?? string.Empty).Where(char.IsDigit).ToArray());
                if (string.IsNullOrWhiteSpace(inscricaoEstadual))
                    throw new Exception("Inscrição Estadual da empresa não informada. Abra as configurações da empresa, preencha a Inscrição Estadual e tente emitir a NFC-e novamente.");

                // serie and ambiente are numeric columns. ambiente is cast straight to
                // TipoAmbiente. ValidarAmbiente lets the state configuration reject the
                // environment before a number is reserved.
                int serieInt = Convert.ToInt32(empresa["serie"]);
                TipoAmbiente ambiente = (TipoAmbiente)Convert.ToInt32(empresa["ambiente"]);
                ufConfig.ValidarAmbiente(ambiente);
                ambienteEmissao = ambiente;
                // Reserves and commits the next free number for this series and environment in its
                // own transaction. From here on, each exit path writes a status for that number.
                int numeroInt = ReservarProximoNumeroNota(idVenda, serieInt, ambiente);
                numeroReservado = numeroInt;
                serieReservada = serieInt;
                // Changes only the in-memory DataRow. The database counters were already written
                // inside ReservarProximoNumeroNota.
                empresa["ultima_nota"] = numeroInt;

                // Dots, slash and hyphen are removed so the issuer block carries the bare digits
                // of the CNPJ.
                string cnpj = (empresa["cnpj"]?.ToString() ?? string.Empty).Replace(".", "").Replace("/", "").Replace("-", "").Trim();

                // Certificate picked from the company row. Its Configuration is the one used for
                // signing, schema validation and transmission below.
                var certificadoSelecionado = FiscalCertificateService.Resolve(empresa);
                // Normal-emission configuration. The contingency branch later switches tpEmis on
                // this same object before re-signing, so the change also applies to the later
                // validation.
                var configNfce = new ConfiguracaoServico
                {
                    tpAmb = ambiente,
                    tpEmis = TipoEmissao.teNormal,
                    cUF = ufConfig.Estado,
                    ModeloDocumento = ModeloDocumento.NFCe,
                    VersaoNFeAutorizacao = VersaoServico.Versao400,
                    DiretorioSchemas = ObterDiretorioSchemas(),
                    DiretorioSalvarXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas"),

                    // Diz interna e exatamente qual certificado usar para este pedido.
                    Certificado = certificadoSelecionado.Configuration
                };


                // Root document. Its infNFe.Id is filled by Assina and read back afterwards to
                // obtain the 44-digit access key.
                NFe.Classes.NFe nfe = new NFe.Classes.NFe
                {
                    infNFe = new NFe.Classes.Informacoes.infNFe { versao = "4.00" }
                };

                // Identification block. cNF comes from RandomNumberGenerator.GetInt32, whose upper
                // bound is exclusive, so it always has eight digits between 10000000 and 99999998.
                // dhEmi is the local clock. cMunFG reuses the IBGE city code also used in the
                // issuer address.
                nfe.infNFe.ide = new NFe.Classes.Informacoes.Identificacao.ide
                {
                    cUF = ufConfig.Estado,
                    natOp = "VENDA",
                    mod = ModeloDocumento.NFCe,
                    serie = serieInt,
                    nNF = numeroInt,
                    dhEmi = DateTime.Now,
                    tpNF = TipoNFe.tnSaida,
                    idDest = DestinoOperacao.doInterna,
                    cMunFG = Convert.ToInt32(empresa["cod_ibge"]),
                    tpImp = TipoImpressao.tiNFCe,
                    tpEmis = TipoEmissao.teNormal,
                    tpAmb = ambiente,
                    finNFe = FinalidadeNFe.fnNormal,
                    indFinal = NFe.Classes.Informacoes.Identificacao.Tipos.ConsumidorFinal.cfConsumidorFinal,
                    indPres = PresencaComprador.pcPresencial,
                    procEmi = ProcessoEmissao.peAplicativoContribuinte,
                    verProc = "1.0",
                    cNF = RandomNumberGenerator.GetInt32(10000000, 99999999).ToString(),
                };

                // Issuer block built from the company row. xFant is set to null when the trade
                // name is blank, and the receipt model then falls back to xNome. CRT here is
                // Simples Nacional, matching the crt value 1 passed to GerarItens below.
                nfe.infNFe.emit = new NFe.Classes.Informacoes.Emitente.emit
                {
                    CNPJ = cnpj,
                    xNome = (empresa["razao_social"]?.ToString() ?? string.Empty).Trim(),
                    xFant = string.IsNullOrWhiteSpace(empresa["nome_fantasia"]?.ToString()) ? null : empresa["nome_fantasia"].ToString().Trim(),
                    IE = inscricaoEstadual,
                    CRT = NFe.Classes.Informacoes.Emitente.CRT.SimplesNacional, // Mude para RegimeNormal se for Lucro Presumido/Real
                    enderEmit = new NFe.Classes.Informacoes.Emitente.enderEmit
                    {
                        xLgr = (empresa["logradouro"]?.ToString() ?? string.Empty).Trim(),
                        nro = (empresa["numero"]?.ToString() ?? string.Empty).Trim(),
                        xBairro = (empresa["bairro"]?.ToString() ?? string.Empty).Trim(),
                        cMun = Convert.ToInt32(empresa["cod_ibge"]),
                        xMun = (empresa["cidade"]?.ToString() ?? string.Empty).ToUpper().Trim(),
                        UF = ufConfig.Estado,
                        CEP = (empresa["cep"]?.ToString() ?? string.Empty).Replace("-", "").Trim()
                    }
                };

                // 5. Destinatário (CPF) - Obrigatório na NFCe se for preenchido
                if (!string.IsNullOrEmpty(cpfCliente))
                {
                    // The recipient group is created only when a document was typed, and it is
                    // always marked as a non-contributor of ICMS.
                    nfe.infNFe.dest = new NFe.Classes.Informacoes.Destinatario.dest(schema: VersaoServico.Versao400)
                    {
                        indIEDest = NFe.Classes.Informacoes.Destinatario.indIEDest.NaoContribuinte
                    };

                    // The document is used as received, without stripping punctuation. 11
                    // characters become CPF and 14 become CNPJ. Any other length leaves both unset
                    // while the dest group is still emitted.
                    string nfceDocReceptor = cpfCliente;

                    if (nfceDocReceptor.Length == 11)
                    {
                        nfe.infNFe.dest.CPF = nfceDocReceptor; // Lança o CPF corretamente
                    }
                    else if (nfceDocReceptor.Length == 14)
                    {
                        nfe.infNFe.dest.CNPJ = nfceDocReceptor; // Lança o CNPJ corretamente
                    }
                    // In homologation the recipient name is replaced by the fixed test text,
                    // whatever the operator typed. In production the typed name is used only when
                    // present.
                    if (ambiente == TipoAmbiente.Homologacao)
                    {
                        nfe.infNFe.dest.xNome = "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                    }
                    else if (!string.IsNullOrEmpty(nomeCliente))
                    {
                        nfe.infNFe.dest.xNome = nomeCliente.Trim();
                    }
                }

                // Filled by GerarItens: the rounded sum of the approximate taxes of all items, and
                // the comma-joined labels of their data sources.
                decimal totalTributosAproximados;
                string fonteTributosAproximados;
                // NFC-e arguments: no freight, IBS/CBS off, CRT 1, not interstate and not flagged
                // as final consumer. With crt 1 the DIFAL group is always null from this call.
                nfe.infNFe.det = GerarItens(carrinho, ambiente, totalDesconto, totalAcrescimo, 0m, false, 1, false, false, out totalTributosAproximados, out fonteTributosAproximados);

                // O C# precisa calcular e resumir isso manualmente na mão.
                decimal vProdTotalGeral = carrinho.AsEnumerable().Sum(r => ValorBrutoItemCarrinho(r));

                // vNF is the caller's totalVenda as given; it is not recomputed from vProd - vDesc
                // + vOutro, so the caller passes a consistent set. For example, vProd 100.00,
                // vDesc 10.00 and vOutro 5.00 go with a vNF of 95.00.
                nfe.infNFe.total = new NFe.Classes.Informacoes.Total.total
                {
                    ICMSTot = new NFe.Classes.Informacoes.Total.ICMSTot
                    {
                        vProd = vProdTotalGeral,  // Soma total dos itens
                        vNF = totalVenda,         // Valor total a pagar (depois de aplicar desconto)
                        vDesc = totalDesconto,    // Total de descontos concedidos no caixa
                        vOutro = totalAcrescimo,  // Outros acréscimos ou taxas
                        vBC = 0.00m,              // Simples Nacional (CSOSN 102) = Base de Cálculo de ICMS Zero!
                        vICMS = 0.00m,            // Simples Nacional (CSOSN 102) = Valor de ICMS Zero!
                        vICMSDeson = 0.00m,
                        vFCP = 0.00m,
                        vBCST = 0.00m,
                        vST = 0.00m,
                        vFCPST = 0.00m,
                        vFCPSTRet = 0.00m,
                        vFrete = 0.00m,
                        vSeg = 0.00m,
                        vII = 0.00m,
                        vIPI = 0.00m,
                        vIPIDevol = 0.00m,

                        vPIS = 0.00m,             // Isenção
                        vCOFINS = 0.00m,          // Isenção
                        vTotTrib = totalTributosAproximados
                    }
                };
                // The tax-transparency note is added only when the items produced a positive
                // approximate total. A blank source list is replaced by a default label.
                if (totalTributosAproximados > 0)
                {
                    string fonte = string.IsNullOrWhiteSpace(fonteTributosAproximados) ? "IBPT" : fonteTributosAproximados;
                    nfe.infNFe.infAdic = new infAdic
                    {
                        infCpl = $"Valor aproximado dos tributos: R$ {totalTributosAproximados:N2}. Fonte: {fonte}. Lei 12.741/2012."
                    };
                }
                // Obrigatório informar se é Frete por conta do emitente, destinatário ou sem frete (para NFC-e, sempre é SemFrete)
                nfe.infNFe.transp = new transp
                {
                    modFrete = ModalidadeFrete.mfSemFrete
                };

                // NFCe -> Pagamentos (Obrigatório exigir se a nota possuir valor a partir da NT 2025.001, para Rejeições 768 e 765)
                nfe.infNFe.pag = new List<pag>
                {
                    new pag
                    {
                        // The caller's payment list is used as-is, so its vPag values are what the
                        // receipt prints. A negative troco is clamped to 0.
                        detPag = listaPagamentos,
                        vTroco = Math.Max(0, troco)
                    }
                };

                // ASSINATURA DIGITAL
                nfe.Assina(configNfce);
                // =======================================================================
                // PASSO CRÍTICO FALTANTE: CÁLCULO DO CÓDIGO HASH DIGEST E CONSTRUÇÃO DO QR CODE
                // =======================================================================

                // 1. Pega o ID inteiro da nota assinada (ex: NFe351405070...)
                string idCompleto = nfe.infNFe.Id ?? "";

                // 2. Extrai SOMENTE a chave numérica de 44 dígitos (removendo a palavra "NFe")
                string chaveNota = idCompleto.Replace("NFe", "").Trim();

                // CSC id and token for this environment. ObterCsc throws when either is missing,
                // which reaches the outer catch after the number was already reserved.
                var csc = ObterCsc(empresa, ambiente);
                string cscToken = csc.Token;
                string cscId = csc.Id;
                // Integer value of the TipoAmbiente enum, which is what both QR formats carry in
                // their third field.
                string tpAmb = ((int)ambiente).ToString();

                // 3. Monta o texto oficial do QR Code exigido pelo MOC 7.0 (Modelo 65)
                // O formato exigido pela Receita: CHAVE|versao_QR_Code(2)|ambiente(1)|CSC_ID
                string parametrosQr = $"{chaveNota}|2|{tpAmb}|{cscId}";
                // The CSC token enters only the hash input, never the visible parameters. For key
                // K, environment value A and CSC id 1, the hash covers "K|2|A|1" followed by the
                // token. The QR text is the URL, then "K|2|A|1|", then the 40-character lowercase
                // SHA-1 hex.
                string txtParaHashSha1 = parametrosQr + cscToken;

                // Calcula o hash SHA1 convertendo para HEX minúsculo
                string codigoDigestSha1 = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(txtParaHashSha1)));

                // Base URL for this state and environment. The parameter string is appended to it
                // directly, with no separator added.
                string urlQrCode = ufConfig.ObterUrlQrCode(ambiente);

                // 4. Insere a tag <infNFeSupl> manualmente no XML (Obrigatório para SEFAZ aceitar Modelo 65)
                nfe.infNFeSupl = new infNFeSupl
                {
                    qrCode = $"{urlQrCode}{parametrosQr}|{codigoDigestSha1}".Trim(),
                    urlChave = ufConfig.ObterUrlConsulta(ambiente)
                };
                // =======================================================================
                //VALIDAÇÃO LOCAL ANTES DE ENVIAR
                try
                {
                    // 5. VALIDAÇÃO LOCAL ANTES DE ENVIAR (HARD VALIDATION)
                    // Aciona a validação de schemas XSD da biblioteca para ver se furamos alguma regra 
                    NFe.Utils.NFe.ExtNFe.Valida(nfe, configNfce);

                }
                catch (Exception erroValidacao)
                {
                    // The reserved number is kept but tagged FALHA_VALIDACAO, together with the
                    // locally computed key and the schema message. Nothing is sent and the vendas
                    // row is untouched, so the sale stays without a key and can be tried again.
                    AtualizarNumeracaoNfce(numeroInt, serieInt, ambiente, "FALHA_VALIDACAO", chaveNota, null, erroValidacao.Message);
                    ErroTecnicoService.Registrar("NfceService.ValidarNfceAntesEnvio", erroValidacao);
                    // Intercepta na hora e não deixa a venda ir para o banco de dados errada!
                    // Usa o nosso FrmErroFiscal bonito para avisar de que faltou contexto (ex: CEST obrigatório na NT 2025.001)
                    FrmErroFiscal.MostrarErroNfce(erroValidacao);
                    return; // Interrompe completamente e aguarda o PDV do utilizador corrigir no cadastro ou parametrização!
                }

                // The service object covers sending and parsing the reply. The contingency branch
                // also returns from inside this block, so the object is disposed on that path too.
                using (var servico = new NFe.Servicos.ServicosNFe(configNfce))
                {
                    RetornoNFeAutorizacao retorno;
                    try
                    {
                        // Synchronous authorization of batch 1 holding only this note. Only
                        // exceptions that EhFalhaComunicacaoSefaz recognizes switch to
                        // contingency. Any other exception reaches the outer catch and is recorded
                        // as FALHA_EMISSAO.
                        retorno = servico.NFeAutorizacao(1, NFe.Classes.Servicos.Tipos.IndicadorSincronizacao.Sincrono, new List<NFe.Classes.NFe> { nfe });
                    }
                    catch (Exception erroComunicacao) when (EhFalhaComunicacaoSefaz(erroComunicacao))
                    {
                        // Offline contingency keeps the number and series but changes the emission
                        // type and adds the contingency time and justification. The configuration
                        // is switched too, so the re-signing below produces a new key and a new
                        // signature.
                        nfe.infNFe.ide.tpEmis = TipoEmissao.teOffLine;
                        nfe.infNFe.ide.dhCont = DateTime.Now;
                        nfe.infNFe.ide.xJust = "Falha de comunicacao com a SEFAZ no momento da venda.";
                        configNfce.tpEmis = TipoEmissao.teOffLine;

                        // Re-signing regenerates infNFe.Id. The result is accepted only when the
                        // key has 44 digits and index 34, the emission-type position of the
                        // access-key layout, reads 9.
                        nfe.Assina(configNfce);
                        string chaveContingencia = (nfe.infNFe.Id ?? "").Replace("NFe", "").Trim();
                        if (chaveContingencia.Length != 44 || chaveContingencia[34] != '9')
                            throw new InvalidOperationException("A assinatura não gerou a chave da NFC-e em contingência.");

                        // O QRCode deve usar o digest da assinatura satisfeito na chave final
                        // da contingência, conforme a NT 2020.006, não o digest calculado em
                        // tpEmis=1. Usamos DigestValue do XML assinado, sem recriar o SignedInfo.
                        var documentoAssinado = System.Xml.Linq.XDocument.Parse(ExtNFe.ObterXmlString(nfe));
                        // The signed XML is parsed back so the XML-DSig DigestValue can be read.
                        // SingleOrDefault throws if more than one DigestValue element exists, and
                        // that error reaches the outer catch.
                        System.Xml.Linq.XNamespace namespaceAssinatura = System.Xml.Linq.XNamespace.Get("http://www.w3.org/2000/09/xmldsig#");
                        string digestValueAssinado = documentoAssinado.Descendants(namespaceAssinatura + "DigestValue").SingleOrDefault()?.Value;
                        if (string.IsNullOrWhiteSpace(digestValueAssinado))
                            throw new InvalidOperationException("O XML de contingência não possui o resumo da assinatura.");

                        // The Base64 digest text is hex-encoded from its UTF-8 bytes without being
                        // decoded from Base64 first, so a 28-character digest becomes 56 hex
                        // characters.
                        string digestEmHex = Convert.ToHexStringLower(Encoding.UTF8.GetBytes(digestValueAssinado));
                        // The contingency parameters add the day of month of emission, vNF with
                        // two decimals and the digest hex. They are built with invariant culture
                        // so the decimal separator is a dot. A note of 25.5 issued on the 7th
                        // contributes "07|25.50|".
                        string parametrosQrContingencia = FormattableString.Invariant($"{chaveContingencia}|2|{tpAmb}|{nfe.infNFe.ide.dhEmi:dd}|{nfe.infNFe.total.ICMSTot.vNF:0.00}|{digestEmHex}|{cscId}");
                        // Same SHA-1 rule as the online QR code: the parameters plus the token are
                        // hashed, and only the parameters and the hash appear in the text.
                        string digestQrContingencia = Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(parametrosQrContingencia + cscToken)));
                        nfe.infNFeSupl.qrCode = $"{urlQrCode}{parametrosQrContingencia}|{digestQrContingencia}".Trim();
                        // Validated again after the QR code changes. A schema failure here reaches
                        // the outer catch and the number is tagged FALHA_EMISSAO.
                        NFe.Utils.NFe.ExtNFe.Valida(nfe, configNfce);

                        // nfeProc without protNFe, because no protocol exists yet. The receipt
                        // model shows the contingency text in its place.
                        var nfeContingencia = new nfeProc
                        {
                            versao = "4.00",
                            NFe = nfe
                        };

                        // The signed XML is written first under the month's Contingencia folder.
                        // Then the number row and the sale get the contingency key. The later sync
                        // selects the sale by protocolo_nfe CONTINGENCIA_OFFLINE and finds the
                        // file by that key.
                        SalvarXmlContingencia(nfe, chaveContingencia);
                        AtualizarNumeracaoNfce(numeroInt, serieInt, ambiente, "CONTINGENCIA", chaveContingencia, "CONTINGENCIA_OFFLINE", "Nota emitida em contingencia offline.");
                        SalvarChaveEProtocoloNaVenda(idVenda, chaveContingencia, "CONTINGENCIA_OFFLINE");

                        // True only when printing was attempted. The value selects the wording of
                        // the final message.
                        bool foraAutorizacaoSefaz = ProcessarImpressaoCupomFiscal(nfeContingencia, nomeCliente, cpfCliente);

                        // In contingency, WhatsApp is used only when the caller explicitly asked
                        // for it and supplied a phone; no phone prompt appears on this path.
                        if (modoWhatsApp == true && !string.IsNullOrWhiteSpace(telefoneCliente)) {
                            string fantasia = empresa["nome_fantasia"]?.ToString() ?? "Nossa Loja";
                            EnviarCupomWhatsApp(nfeContingencia, telefoneCliente, nomeCliente, fantasia, cpfCliente);
                        }
                        string statusImpressao = foraAutorizacaoSefaz ? "O cupom foi impresso para o cliente." : "O cupom nao foi impresso conforme a configuracao do setup.";
                        MensagemBox.Show("Sem comunicação com a SEFAZ no momento.\n\nA nota foi gerada em CONTINGÊNCIA OFFLINE.\n" + statusImpressao + "\nA nota ficará pendente de transmissão.",
                            "Aviso Fiscal", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Returning here skips the reply parsing below, since no reply exists.
                        return;
                    }

                    // The library's return object is serialized back to XML and scanned with
                    // regular expressions. The first infProt element supplies nProt, cStat and
                    // xMotivo.
                    string xmlRetorno = DFe.Utils.FuncoesXml.ClasseParaXmlString(retorno.Retorno);
                    string nProt = "", cStat = "", xMotivo = "";


                    // Lazy patterns stop at the first closing tag, so when several protocols are
                    // present only the first is read.
                    var matchProtNfe = Regex.Match(xmlRetorno, @"<infProt.*?>(.*?)</infProt>");
                    if (matchProtNfe.Success)
                    {
                        string conteudoInfProt = matchProtNfe.Groups[1].Value;

                        var matchNProt = Regex.Match(conteudoInfProt, @"<nProt>(.*?)</nProt>");
                        if (matchNProt.Success) nProt = matchNProt.Groups[1].Value;

                        var matchCStat = Regex.Match(conteudoInfProt, @"<cStat>(.*?)</cStat>");
                        if (matchCStat.Success) cStat = matchCStat.Groups[1].Value;

                        var matchXMotivo = Regex.Match(conteudoInfProt, @"<xMotivo>(.*?)</xMotivo>");
                        if (matchXMotivo.Success) xMotivo = matchXMotivo.Groups[1].Value;
                    }
                    else
                    {
                        // Fallback: Se por algum motivo não achar o protNFe, tenta ler o cStat do retorno principal
                        var matchCStatGeral = Regex.Match(xmlRetorno, @"<cStat>(.*?)</cStat>");
                        if (matchCStatGeral.Success) cStat = matchCStatGeral.Groups[1].Value;

                        var matchXMotivoGeral = Regex.Match(xmlRetorno, @"<xMotivo>(.*?)</xMotivo>");
                        if (matchXMotivoGeral.Success) xMotivo = matchXMotivoGeral.Groups[1].Value;
                    }

                    // Rejeição da SEFAZ mais comum no começo: 539 (Duplicidade de NF-e)
                    if (cStat == "100" || cStat == "150")
                    {
                        // cStat 100 or 150 counts as authorized. The library's protNFe is
                        // preferred. When it is null, a minimal protocol is built from the regex
                        // values so the saved procNFe still carries nProt, key and status.
                        protNFe protocolo = retorno?.Retorno?.protNFe ?? new protNFe
                        {
                            infProt = new NFe.Classes.Protocolo.infProt
                            {
                                nProt = nProt,
                                chNFe = chaveNota,
                                cStat = Convert.ToInt32(cStat),
                                xMotivo = xMotivo
                            }
                        };

                        // Sale first, then the procNFe file, then the numbering row. If the file
                        // write throws, the sale already holds key and protocol, and the outer
                        // catch tags the number FALHA_EMISSAO.
                        SalvarChaveEProtocoloNaVenda(idVenda, chaveNota, nProt);
                        SalvarXmlAutorizado(nfe, protocolo, chaveNota);
                        AtualizarNumeracaoNfce(numeroInt, serieInt, ambiente, "AUTORIZADA", chaveNota, nProt, xMotivo);

                        var nfeProc = new nfeProc
                        {
                            versao = "4.00",
                            NFe = nfe,
                            protNFe = protocolo
                        };

                        // The print result is ignored on this path, since the success message does
                        // not depend on it.
                        ProcessarImpressaoCupomFiscal(nfeProc, nomeCliente, cpfCliente);

                        // An explicit modoWhatsApp wins: true uses telefoneCliente, false sends
                        // nothing. When it is null, the preference decides whether
                        // PedirTelefoneWhatsApp asks, prefilled with the registered phone.
                        string telefoneLimpo = null;
                        if (modoWhatsApp.HasValue)
                            telefoneLimpo = modoWhatsApp.Value ? telefoneCliente : string.Empty;
                        else if (PreferenciasImpressaoService.Obter().PerguntarWhatsAppNfce)
                            telefoneLimpo = PedirTelefoneWhatsApp(telefoneCliente);
                        else
                            telefoneLimpo = string.Empty;

                        // 2. Se ele digitou um telefone, dispara a mensagem!
                        if (!string.IsNullOrWhiteSpace(telefoneLimpo))
                        {
                            // Busca o nome da Loja (Fallback para Nossa Loja se a consulta falhar)
                            string nomeFantasia = empresa["nome_fantasia"]?.ToString() ?? "Nossa Loja";

                            // E disparamos o comando passando o XML da nota que acabou de ser gerada!
                            EnviarCupomWhatsApp(nfeProc, telefoneLimpo, nomeCliente, nomeFantasia, cpfCliente);
                        }

                        // Shown after printing and sharing, so the operator sees it last.
                        MensagemBox.Show("NFC-e Autorizada com Sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else if (cStat == "539")
                    {
                        // Duplicate number. This number is tagged DUPLICIDADE_SEFAZ and a whole
                        // new emission runs. The new run reserves the next free number, because
                        // this number stays recorded in nfce_numeracao and the counter has already
                        // moved past it.
                        string serieExibicao = empresa["serie"]?.ToString() ?? string.Empty;
                        AtualizarNumeracaoNfce(numeroInt, serieInt, ambiente, "DUPLICIDADE_SEFAZ", chaveNota, null, xMotivo);

                        // tentativaDuplicidade goes from 0 to 10, so at most eleven consecutive
                        // numbers are tried before the operator sees the error. Each retry
                        // rebuilds and re-signs the note from the same cart.
                        if (tentativaDuplicidade < 10)
                        {
                            // Retenta de novo usando o mesmo carrinho, que vai pegar o próximo sequencial
                            EmitirNFCe(idVenda, carrinho, totalVenda, listaPagamentos, cpfCliente, nomeCliente, totalDesconto, totalAcrescimo, troco, telefoneCliente, tentativaDuplicidade + 1, modoWhatsApp);
                        }
                        else
                        {
                            // Vamos alertar o usuário e bloquear a venda.

                            // Chama a tela de Erro Fiscal para mostrar a Duplicidade
                            FrmErroFiscal.MostrarErroNfce(new Exception(
                                $"Rejeição SEFAZ (539): Duplicidade de NFC-e. A SEFAZ já possui uma nota com o número {numeroInt} e série {serieExibicao}.{Environment.NewLine}{Environment.NewLine}"
                                + $"O sistema tentou automaticamente {11} números consecutivos sem encontrar um número livre.{Environment.NewLine}{Environment.NewLine}"
                                + $"Detalhe SEFAZ: {xMotivo}"
                            ));
                        }
                    }
                    else
                    {
                        // Any other status is a rejection. The number keeps REJEITADA with code
                        // and reason, and the sale gets no key, so it can be emitted again later
                        // under a new number.
                        AtualizarNumeracaoNfce(numeroInt, serieInt, ambiente, "REJEITADA", chaveNota, null, $"Rejeição SEFAZ ({cStat}): {xMotivo}");

                        // PADRONIZADO: Acionando a janela bonita do Fiscal com a mensagem do erro real!
                        FrmErroFiscal.MostrarErroNfce(new Exception($"Rejeição SEFAZ ({cStat}): {xMotivo}"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Este erro será exibido na tela via janela WPF bonita no fluxo do Pdv_2.0.
                AtualizarNumeracaoNfce(numeroReservado, serieReservada, ambienteEmissao, "FALHA_EMISSAO", null, null, ex.Message);
                // Logged after the numbering update so the technical log has the full exception
                // even when the dialog shows only its message.
                ErroTecnicoService.Registrar("NfceService.EmitirNFCe", ex);
                FrmErroFiscal.MostrarErroNfce(ex);
            }
        }

        /// <summary>
        /// Cancels an authorized NFC-e through the cancellation event. mensagemErro is set on every
        /// false path, and exceptions become a communication message instead of being thrown.
        /// Environment, state, CNPJ and certificate come from the current config_fiscal row.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool CancelarNFCe(string chaveAcesso, string protocoloAutorizacao, string justificativa, out string mensagemErro)
        {
            mensagemErro = "";
            try
            {
                // 1. CARREGA E VALIDA AS CONFIGURAÇÕES DE AMBIENT / CERTIFICADO DO BANCO
                DataTable dtEmpresa = ObterDadosEmpresa();
                if (dtEmpresa.Rows.Count == 0) throw new Exception("Configurações fiscais não encontradas.");
                DataRow empresa = dtEmpresa.Rows[0];
                NfceUfConfig ufConfig = NfceUfConfigService.Obter(empresa["uf"]?.ToString());

                // The environment comes from the current configuration, not from the note being
                // cancelled, so both must match for the event to refer to the right key.
                TipoAmbiente ambiente = (TipoAmbiente)Convert.ToInt32(empresa["ambiente"]);

                ufConfig.ValidarAmbiente(ambiente);

                string cnpj = (empresa["cnpj"]?.ToString() ?? string.Empty).Replace(".", "").Replace("/", "").Replace("-", "").Trim();

                // 2. PREPARA A PAYLOAD DO CONFIGURADOR
                var certificadoSelecionado = FiscalCertificateService.Resolve(empresa);
                // Adds the event service version to the usual settings. No XML folder is
                // configured here; the proof file is written by hand below.
                var config = new ConfiguracaoServico
                {
                    tpAmb = ambiente,
                    tpEmis = TipoEmissao.teNormal,
                    cUF = ufConfig.Estado,
                    ModeloDocumento = ModeloDocumento.NFCe,
                    VersaoNFeAutorizacao = VersaoServico.Versao400,
                    VersaoRecepcaoEventoCceCancelamento = VersaoServico.Versao400,
                    DiretorioSchemas = ObterDiretorioSchemas(),
                    Certificado = certificadoSelecionado.Configuration
                };

                // 3. DISPARA A COMUNICAÇÃO COM SVRS (RECEPCAO EVENTO - MODO SÍNCRONO)
                using (var servico = new NFe.Servicos.ServicosNFe(config))
                {
                    // Batch id 1 and event sequence 1, that is, the first cancellation event for
                    // this key. The justification length is not checked locally.
                    var retorno = servico.RecepcaoEventoCancelamento(
                        1,               // Identificador do lote
                        1,               // Número de sequência do evento
                        protocoloAutorizacao, // Protocolo original do pacote
                        chaveAcesso,     // A chave da nota que a gente gravou
                        justificativa,    // Mínimo 15 caracteres
                        cnpj
                    );

                    // The batch must come back with 128 before the event result is read. Any other
                    // batch status returns false with the batch reason.
                    if (retorno.Retorno.cStat != 128)
                    {
                        mensagemErro = "Erro no Lote: " + retorno.Retorno.xMotivo;
                        return false;
                    }

                    // Only the first retEvento is read, since a single event was sent.
                    retEvento retEventoCancelamento = retorno.Retorno.retEvento.FirstOrDefault();

                    // 135 on the event is the only success. A missing event or any other code
                    // returns false with the event reason, which is empty when no event came back.
                    if (retEventoCancelamento?.infEvento?.cStat == 135)
                    {
                        // SUCESSO! Salva o Protocolo de Cancelamento como um XML físico oficial
                        try
                        {
                            // The proof file is assembled by hand. The evento element is cut from
                            // the sent XML and the retEvento element from the reply, from the
                            // first opening tag to the last closing tag. The +9 and +12 are the
                            // lengths of "</evento>" and "</retEvento>", so the closing tags are
                            // kept.
                            string envioXmlStr = retorno.EnvioStr;
                            string retornoXmlStr = retorno.RetornoStr;

                            string tagEventoStr = envioXmlStr.Substring(envioXmlStr.IndexOf("<evento"), envioXmlStr.LastIndexOf("</evento>") + 9 - envioXmlStr.IndexOf("<evento"));
                            string tagRetEventoStr = retornoXmlStr.Substring(retornoXmlStr.IndexOf("<retEvento"), retornoXmlStr.LastIndexOf("</retEvento>") + 12 - retornoXmlStr.IndexOf("<retEvento"));

                            // Both fragments are wrapped in a procEventoNFe root carrying the
                            // portal namespace and version 1.00.
                            string xmlComprovante = "<?xml version=\"1.0\" encoding=\"utf-8\"?><procEventoNFe versao=\"1.00\" xmlns=\"http://www.portalfiscal.inf.br/nfe\">" + tagEventoStr + tagRetEventoStr + "</procEventoNFe>";

                            // Salva na pasta XML_Saidas usando a Data do Cancelamento
                            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas", DateTime.Now.ToString("yyyy_MM"));
                            // Saved as "<key>-canc.xml" in the folder of the current month, which
                            // is the month of cancellation, not of emission.
                            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                            File.WriteAllText(Path.Combine(dir, chaveAcesso.Trim() + "-canc.xml"), xmlComprovante);
                        }
                        catch (Exception exSalvar)
                        {
                            // A write failure only warns. The cancellation already exists at
                            // SEFAZ, so the method still returns true.
                            MensagemBox.Show("Venda cancelada na SEFAZ, mas houve erro ao salvar o XML físico: " + exSalvar.Message, "Aviso XML", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }

                        return true;
                    }
                    else
                    {
                        // Se a SEFAZ negar (ex: Já passou do prazo de cancelamento de 30 minutos, ou NFC-e já desempendada/consumida)
                        mensagemErro = "Rejeição SEFAZ: " + retEventoCancelamento?.infEvento?.xMotivo;
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Configuration, certificate, network and library errors all end here as false.
                mensagemErro = "Erro na comunicação com a SEFAZ: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Entry point for other fiscal documents. Freight, IBS/CBS, regime, interstate and
        /// final-consumer settings can be chosen here, while EmitirNFCe passes fixed values.
        /// </summary>
        internal List<det> GerarItensDocumentoFiscal(DataTable itens, TipoAmbiente ambiente, decimal descontoTotal, decimal acrescimoTotal, decimal freteTotal, bool ativarIbsCbs, int crt, bool interestadual, bool consumidorFinal, out decimal totalTributosAproximados, out string fonteTributosAproximados)
            => GerarItens(itens, ambiente, descontoTotal, acrescimoTotal, freteTotal, ativarIbsCbs, crt, interestadual, consumidorFinal, out totalTributosAproximados, out fonteTributosAproximados);

        /// <summary>
        /// Turns cart rows into det items with unit prices, spread discount, surcharge and freight,
        /// product codes and all tax groups. descricao, qtd, preco_venda, codigo_barras and id are
        /// read directly and must exist. ncm, cfop and unidade must hold valid values. Any invalid
        /// product field throws, so one bad product stops the whole note.
        /// </summary>
        private List<det> GerarItens(DataTable carrinho, TipoAmbiente ambiente, decimal descontoTotal, decimal acrescimoTotal, decimal freteTotal, bool ativarIbsCbs, int crt, bool interestadual, bool consumidorFinal, out decimal totalTributosAproximados, out string fonteTributosAproximados)
        {
            var items = new List<det>();
            var fontesTributosAproximados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int seq = 1;
            var itens = carrinho.AsEnumerable().ToList();
            // Gross subtotal plus the discounts and surcharges already on items. Only the amount
            // by which the sale totals exceed these is spread over the items.
            decimal subtotalBruto = itens.Sum(ValorBrutoItemCarrinho);
            decimal descontoItens = itens.Sum(r => ValorDecimalCarrinho(r, "desconto_item"));
            decimal acrescimoItens = itens.Sum(r => ValorDecimalCarrinho(r, "acrescimo_item"));
            // Only the part of the sale discount not already on items is spread, and never a
            // negative amount. A total of 10.00 with 3.00 on items spreads 7.00. A total of 2.00
            // with 3.00 on items spreads nothing.
            decimal descontoRateado = Math.Max(0, descontoTotal - descontoItens);
            decimal acrescimoRateado = Math.Max(0, acrescimoTotal - acrescimoItens);
            // Running sums of what has already been handed out, so the last item can take the
            // exact remainder.
            decimal descontoJaRateado = 0m;
            decimal acrescimoJaRateado = 0m;
            decimal freteJaRateado = 0m;
            totalTributosAproximados = 0;

            foreach (var item in itens)
            {
                var descricao = (item["descricao"]?.ToString() ?? string.Empty).Trim();

                // xProdFinal is what goes into the note. The real description stays in descricao
                // for error messages and the tax helpers.
                var xProdFinal = descricao;


                // xProd — Descrição do Produto (String até 120). 
                if (seq == 1 && ambiente == TipoAmbiente.Homologacao)
                {
                    // Modifica apenas na planilha de memória visual (xProdFinal).
                    // Se for o item 001: Descrição Oficial Inalterável pedida pela Nota Técnica
                    xProdFinal = "NOTA FISCAL EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                }

                // Read without a column check, so qtd and preco_venda must exist and hold numbers.
                decimal qtd = Convert.ToDecimal(item["qtd"]);
                decimal preco = Convert.ToDecimal(item["preco_venda"]);
                decimal totalBrutoItem = ValorBrutoItemCarrinho(item);
                // The unit price is derived from the gross line value with ten decimals so it
                // stays consistent with vProd. For example, 10.00 for 3 units gives 3.3333333333.
                // A quantity of zero or less falls back to preco_venda.
                decimal vUnCom = qtd > 0 ? Math.Round(totalBrutoItem / qtd, 10, MidpointRounding.AwayFromZero) : preco;
                decimal vDesc = ValorDecimalCarrinho(item, "desconto_item");
                decimal vOutro = ValorDecimalCarrinho(item, "acrescimo_item");
                decimal vFrete = 0m;
                // Spreading runs only with a positive subtotal. With a zero subtotal none of the
                // sale-level amounts reach the items.
                if (subtotalBruto > 0)
                {
                    // seq still holds this item's number here, because it is incremented only when
                    // the det is added.
                    bool ultimoItem = seq == itens.Count;

                    if (descontoRateado > 0)
                    {
                        // Each share is proportional and rounded to cents, and the last item
                        // absorbs the rounding. Subtotal 100.00 with items of 30.00 and 70.00 and
                        // a discount of 10.00 gives 3.00, then 10.00 - 3.00 = 7.00, so the shares
                        // add up to the spread amount.
                        decimal desconto = ultimoItem
                            ? descontoRateado - descontoJaRateado
                            : ArredondarMoeda((totalBrutoItem / subtotalBruto) * descontoRateado);
                        vDesc += desconto;
                        descontoJaRateado += desconto;
                    }

                    if (acrescimoRateado > 0)
                    {
                        // Same proportional rule as the discount, applied to the surcharge not
                        // already on items.
                        decimal acrescimo = ultimoItem
                            ? acrescimoRateado - acrescimoJaRateado
                            : ArredondarMoeda((totalBrutoItem / subtotalBruto) * acrescimoRateado);
                        vOutro += acrescimo;
                        acrescimoJaRateado += acrescimo;
                    }

                    if (freteTotal > 0)
                    {
                        // Freight is spread in full, because the cart has no per-item freight.
                        decimal frete = ultimoItem
                            ? freteTotal - freteJaRateado
                            : ArredondarMoeda((totalBrutoItem / subtotalBruto) * freteTotal);
                        vFrete = frete;
                        freteJaRateado += frete;
                    }
                }
                // Rounded again because cart columns may carry more than two decimals.
                vDesc = ArredondarMoeda(vDesc);
                vOutro = ArredondarMoeda(vOutro);
                // The barcode is read without a column check and normalized. A missing, malformed
                // or wrong-check-digit code becomes SEM GTIN.
                string cEAN = NormalizarGtinFiscal(item["codigo_barras"] is DBNull ? null : item["codigo_barras"]?.ToString());
                // These helpers throw with the product description when NCM, CEST, CFOP or unit
                // are invalid, which ends the whole emission.
                string ncm = ObterNcmProduto(item);
                string cest = ObterCestProduto(item);
                int cfop = ObterCfopProduto(item);
                string uCom = ObterUnidadeProduto(item);
                // The taxable unit defaults to the commercial unit and is cut to six characters.
                string uTrib = ObterTextoOpcional(item, "unidade_tributavel").ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(uTrib)) uTrib = uCom;
                if (uTrib.Length > 6) uTrib = uTrib[..6];
                // Conversion factor between commercial and taxable quantity. Zero or missing means
                // 1. With 2 boxes and a factor of 12, qTrib is 24.0000 and vUnTrib is the box
                // price divided by 12.
                decimal fatorTributavel = ObterValorTributo(item, "fator_conversao_tributavel");
                if (fatorTributavel <= 0) fatorTributavel = 1m;
                // A taxable GTIN that normalizes to SEM GTIN falls back to the commercial code,
                // which may itself be SEM GTIN.
                string cEANTrib = NormalizarGtinFiscal(ObterTextoOpcional(item, "gtin_tributavel"));
                if (cEANTrib == "SEM GTIN") cEANTrib = cEAN;
                string cBenef = ObterTextoOpcional(item, "codigo_beneficio_fiscal").ToUpperInvariant();
                // NVE codes may be separated by comma, semicolon or space. They are uppercased,
                // de-duplicated and capped at eight. An empty list is turned into null.
                var nves = ObterTextoOpcional(item, "nve")
                    .Split(new[] { ',', ';', ' ' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.ToUpperInvariant()).Distinct().Take(8).ToList();
                if (nves.Count == 0) nves = null;
                var origemIcms = ObterOrigemIcmsProduto(item);
                // CSOSN is read only when crt is 1. Other regimes take their CST inside
                // CriarIcmsRegimeNormal, so the default value here is not used.
                var csosnIcms = crt == 1 ? ObterCsosnProduto(item) : default(Csosnicms);
                // Item tax base: gross minus discount plus surcharge and freight, never below 0.
                // For example, 50.00 - 5.00 + 2.00 = 47.00. It feeds ICMS, DIFAL, PIS, COFINS, IPI
                // and IBS/CBS.
                decimal baseTributos = Math.Max(0, totalBrutoItem - vDesc + vOutro + vFrete);
                // Approximate taxes use the same net value, with freight passed inside the
                // surcharge argument. The shared set collects the data source labels.
                decimal vTotTrib = CalcularTributosAproximadosItem(ncm, origemIcms, totalBrutoItem, vDesc, vOutro + vFrete, fontesTributosAproximados);
                totalTributosAproximados += vTotTrib;

                // nItem takes seq and then increments it, so items are numbered 1, 2, 3 in cart
                // order.
                items.Add(new det
                {
                    nItem = seq++,
                    infAdProd = string.IsNullOrWhiteSpace(ObterTextoOpcional(item, "informacoes_adicionais_fiscais")) ? null : ObterTextoOpcional(item, "informacoes_adicionais_fiscais"),
                    prod = new prod
                    {
                        cProd = item["id"]?.ToString()?.Trim() ?? string.Empty,
                        xProd = xProdFinal,
                        NCM = ncm,        // Inserção do NCM mapeado via SQL
                        CEST = cest, // Inserção do CEST mapeado via SQL (string ou null)
                        cBenef = string.IsNullOrWhiteSpace(cBenef) ? null : cBenef,
                        NVE = nves,
                        CFOP = cfop, // Inserção do CFOP mapeado via SQL (int, formatado sem pontuação)

                        uCom = uCom,      // UN/KG/PC... validado do cadastro para não gravar UN por padrão indevido
                        qCom = qtd,
                        vUnCom = vUnCom,  // Valor original bruto, sem desconto item a item.
                        vProd = totalBrutoItem,
                        vDesc = vDesc > 0 ? (decimal?)vDesc : null,
                        vOutro = vOutro > 0 ? (decimal?)vOutro : null,
                        vFrete = vFrete > 0 ? (decimal?)vFrete : null,
                        indTot = IndicadorTotal.ValorDoItemCompoeTotalNF,  // 1- Valor entra na sintese total, 0- Nao entra na sintese total
                        cEAN = cEAN,
                        cEANTrib = cEANTrib,
                        uTrib = uTrib,
                        qTrib = Math.Round(qtd * fatorTributavel, 4, MidpointRounding.AwayFromZero),
                        vUnTrib = Math.Round(vUnCom / fatorTributavel, 10, MidpointRounding.AwayFromZero)
                    },
                    imposto = new NFe.Classes.Informacoes.Detalhe.Tributacao.imposto
                    {
                        vTotTrib = vTotTrib,
                        ICMS = new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS
                        {
                            TipoICMS = crt == 1
                                ? CriarIcmsSimplesNacional(origemIcms, csosnIcms, descricao, item, baseTributos)
                                : CriarIcmsRegimeNormal(origemIcms, descricao, item, baseTributos)
                        },
                        ICMSUFDest = crt != 1 && interestadual && consumidorFinal
                            ? CriarIcmsUfDestino(descricao, item, baseTributos)
                            : null,
                        PIS = new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.PIS
                        {
                            TipoPIS = CriarPisProduto(item, baseTributos)
                        },
                        COFINS = new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.COFINS
                        {
                            TipoCOFINS = CriarCofinsProduto(item, baseTributos)
                        },
                        IPI = CriarIpiProduto(item, baseTributos),
                        IBSCBS = CriarIbsCbsProduto(item, baseTributos, ativarIbsCbs)
                    }
                });
            }
            // Item amounts are already rounded. The total is rounded once more. The
            // case-insensitive set has dropped repeated sources, and blank labels are left out of
            // the join.
            totalTributosAproximados = Math.Round(totalTributosAproximados, 2, MidpointRounding.AwayFromZero);
            fonteTributosAproximados = string.Join(", ", fontesTributosAproximados.Where(f => !string.IsNullOrWhiteSpace(f)));
            return items;
        }

        /// <summary>
        /// Builds the IBS/CBS group only when enabled. CST and classification are reduced to digits
        /// and checked by IbsCbsClassificacaoService for the current date. A failed check, or a CST
        /// without a matching library enum value, throws with the product name. For other CSTs,
        /// each rate is reduced by the classification's percentage and applied to the item base.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.IBSCBS CriarIbsCbsProduto(DataRow row, decimal baseCalculo, bool ativar)
        {
            if (!ativar) return null;
            string descricao = ObterTextoOpcional(row, "descricao");
            string cstDigits = new string(ObterTextoOpcional(row, "ibs_cbs_cst").Where(char.IsDigit).ToArray());
            string cClassDigits = new string(ObterTextoOpcional(row, "ibs_cbs_class_trib").Where(char.IsDigit).ToArray());
            if (!IbsCbsClassificacaoService.ValidarParaNfeSuportada(cstDigits, cClassDigits, DateTime.Now, out var classificacao, out string erro) || classificacao == null)
                throw new InvalidOperationException("IBS/CBS inválido no produto \"" + descricao + "\": " + erro);
            if (!Enum.TryParse("Cst" + cstDigits, true, out NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.Tipos.CST cst))
                throw new InvalidOperationException("CST IBS/CBS " + cstDigits + " sem suporte no emissor fiscal.");

            var item = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.IBSCBS { CST = cst, cClassTrib = cClassDigits };
            // CST 410 returns the group with only CST and classification, without rates or values.
            if (cstDigits == "410") return item;

            decimal aliquotaIbsUf = ObterAliquotaTributo(row, "ibs_uf_aliquota");
            decimal aliquotaIbsMun = ObterAliquotaTributo(row, "ibs_mun_aliquota");
            decimal aliquotaCbs = ObterAliquotaTributo(row, "cbs_aliquota");
            // A 10% rate with a 60% reduction gives 4.0000, and on a 100.00 base the value is
            // 4.00. The nominal rate is still what is written to pIBSUF, pIBSMun and pCBS.
            decimal efetivaIbsUf = AliquotaEfetiva(aliquotaIbsUf, classificacao.ReducaoIbs);
            decimal efetivaIbsMun = AliquotaEfetiva(aliquotaIbsMun, classificacao.ReducaoIbs);
            decimal efetivaCbs = AliquotaEfetiva(aliquotaCbs, classificacao.ReducaoCbs);
            decimal vIbsUf = ArredondarMoeda(baseCalculo * efetivaIbsUf / 100m);
            decimal vIbsMun = ArredondarMoeda(baseCalculo * efetivaIbsMun / 100m);
            decimal vCbs = ArredondarMoeda(baseCalculo * efetivaCbs / 100m);

            var gIbsUf = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.InformacoesIbs.gIBSUF { pIBSUF = aliquotaIbsUf, vIBSUF = vIbsUf };
            var gIbsMun = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.InformacoesIbs.gIBSMun { pIBSMun = aliquotaIbsMun, vIBSMun = vIbsMun };
            var gCbs = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.InformacoesCbs.gCBS { pCBS = aliquotaCbs, vCBS = vCbs };
            // The reduction group is attached only when a reduction exists. It holds the reduction
            // percentage and the resulting effective rate.
            if (classificacao.ReducaoIbs > 0)
            {
                gIbsUf.gRed = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.gRed { pRedAliq = classificacao.ReducaoIbs, pAliqEfet = efetivaIbsUf };
                gIbsMun.gRed = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.gRed { pRedAliq = classificacao.ReducaoIbs, pAliqEfet = efetivaIbsMun };
            }
            if (classificacao.ReducaoCbs > 0)
            {
                gCbs.gRed = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.gRed { pRedAliq = classificacao.ReducaoCbs, pAliqEfet = efetivaCbs };
            }
            // vIBS adds the already-rounded state and municipal values, so it matches the two
            // groups to the cent.
            item.gIBSCBS = new NFe.Classes.Informacoes.Detalhe.Tributacao.Compartilhado.InformacoesIbsCbs.gIBSCBS
            {
                vBC = ArredondarMoeda(baseCalculo),
                gIBSUF = gIbsUf,
                gIBSMun = gIbsMun,
                vIBS = vIbsUf + vIbsMun,
                gCBS = gCbs
            };
            return item;
        }
        /// <summary>
        /// The reduction is clamped to 0-100 and the result rounded to four decimals, away from
        /// zero.
        /// </summary>
        private static decimal AliquotaEfetiva(decimal aliquota, decimal reducao) =>
            Math.Round(aliquota * (1m - Math.Clamp(reducao, 0m, 100m) / 100m), 4, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Picks the PIS group from the digits of cst_pis, defaulting to 49 when missing or empty.
        /// CST 1 uses the rate group. CST 4 to 9 use the non-taxed group without values. Any other
        /// code uses the general group with base, rate and value. For example, 47.00 at 1.65% gives
        /// 0.78.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos.PISBasico CriarPisProduto(DataRow row, decimal baseCalculo)
        {
            int cst = ObterCodigoTributo(row, "cst_pis", 49);
            decimal aliquota = ObterAliquotaTributo(row, "pis_aliquota");
            var codigoCst = (NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos.CSTPIS)cst;
            if (cst == 1)
                return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.PISAliq { CST = codigoCst, vBC = baseCalculo, pPIS = aliquota, vPIS = ArredondarMoeda(baseCalculo * aliquota / 100m) };
            if (cst is 4 or 5 or 6 or 7 or 8 or 9)
                return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.PISNT { CST = codigoCst };
            return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.PISOutr { CST = codigoCst, vBC = baseCalculo, pPIS = aliquota, vPIS = ArredondarMoeda(baseCalculo * aliquota / 100m) };
        }

        /// <summary>
        /// Same selection as PIS, applied to cst_cofins and cofins_aliquota. For example, 47.00 at
        /// 7.6% gives 3.57.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos.COFINSBasico CriarCofinsProduto(DataRow row, decimal baseCalculo)
        {
            int cst = ObterCodigoTributo(row, "cst_cofins", 49);
            decimal aliquota = ObterAliquotaTributo(row, "cofins_aliquota");
            var codigoCst = (NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos.CSTCOFINS)cst;
            if (cst == 1)
                return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.COFINSAliq { CST = codigoCst, vBC = baseCalculo, pCOFINS = aliquota, vCOFINS = ArredondarMoeda(baseCalculo * aliquota / 100m) };
            if (cst is 4 or 5 or 6 or 7 or 8 or 9)
                return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.COFINSNT { CST = codigoCst };
            return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.COFINSOutr { CST = codigoCst, vBC = baseCalculo, pCOFINS = aliquota, vCOFINS = ArredondarMoeda(baseCalculo * aliquota / 100m) };
        }

        /// <summary>
        /// Returns no IPI group when cst_ipi is missing or has no digits. CST 50 and 99 get the
        /// taxed group with base, rate and value; other codes get the non-taxed group. cEnq is
        /// always 999.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.IPI CriarIpiProduto(DataRow row, decimal baseCalculo)
        {
            int cst = ObterCodigoTributo(row, "cst_ipi", -1);
            if (cst < 0) return null;
            decimal aliquota = ObterAliquotaTributo(row, "ipi_aliquota");
            var codigoCst = (NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos.CSTIPI)cst;
            NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.Tipos.IPIBasico grupoIpi = cst is 50 or 99
                ? new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.IPITrib { CST = codigoCst, vBC = baseCalculo, pIPI = aliquota, vIPI = ArredondarMoeda(baseCalculo * aliquota / 100m) }
                : new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.IPINT { CST = codigoCst };
            return new NFe.Classes.Informacoes.Detalhe.Tributacao.Federal.IPI { cEnq = 999, TipoIPI = grupoIpi };
        }

        /// <summary>
        /// Keeps only digits before parsing, so "01" and "CST 1" both give 1. A missing column or a
        /// value without digits returns the default.
        /// </summary>
        private static int ObterCodigoTributo(DataRow row, string coluna, int padrao)
        {
            string bruto = row.Table.Columns.Contains(coluna) ? row[coluna]?.ToString() ?? string.Empty : string.Empty;
            return int.TryParse(new string(bruto.Where(char.IsDigit).ToArray()), out int codigo) ? codigo : padrao;
        }

        /// <summary>
        /// Rates are forced into 0-100 after the non-negative read.
        /// </summary>
        private static decimal ObterAliquotaTributo(DataRow row, string coluna) =>
            Math.Clamp(ObterValorTributo(row, coluna), 0m, 100m);

        /// <summary>
        /// A missing column or NULL gives 0, and negatives are raised to 0. A non-numeric value
        /// throws from Convert.ToDecimal.
        /// </summary>
        private static decimal ObterValorTributo(DataRow row, string coluna)
        {
            decimal valor = row.Table.Columns.Contains(coluna) && row[coluna] != DBNull.Value ? Convert.ToDecimal(row[coluna]) : 0m;
            return Math.Max(0m, valor);
        }

        /// <summary>
        /// A missing column or NULL gives an empty string; otherwise the trimmed text is returned.
        /// </summary>
        private static string ObterTextoOpcional(DataRow row, string coluna)
        {
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value) return string.Empty;
            return row[coluna]?.ToString()?.Trim() ?? string.Empty;
        }
        /// <summary>
        /// Returns either a valid GTIN of 8, 12, 13 or 14 digits or the literal SEM GTIN. Spaces
        /// are removed first. Blank input, "0", SEMGTIN, non-digits, other lengths and a wrong
        /// check digit all become SEM GTIN.
        /// </summary>
        internal static string NormalizarGtinFiscal(string valor)
        {
            string gtin = (valor ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
            if (string.IsNullOrWhiteSpace(gtin) || gtin == "0" || gtin is "SEMGTIN" or "SEM GTIN")
                return "SEM GTIN";
            if (gtin.Any(c => !char.IsDigit(c)) || gtin.Length is not 8 and not 12 and not 13 and not 14)
                return "SEM GTIN";
            // Weights 3 and 1 alternate leftward, starting at the digit next to the check digit.
            // For 96385074 the sum is 7·3 + 0 + 5·3 + 8 + 3·3 + 6 + 9·3 = 86. Then (10 - 86 % 10)
            // % 10 = 4 matches the last digit, so the code is kept.
            int soma = 0;
            bool multiplicarPorTres = true;
            for (int i = gtin.Length - 2; i >= 0; i--)
            {
                soma += (gtin[i] - '0') * (multiplicarPorTres ? 3 : 1);
                multiplicarPorTres = !multiplicarPorTres;
            }
            return (10 - soma % 10) % 10 == gtin[^1] - '0' ? gtin : "SEM GTIN";
        }
        /// <summary>
        /// Two decimals with midpoint rounding away from zero, so 0.125 becomes 0.13 rather than
        /// the default banker's result of 0.12.
        /// </summary>
        private static decimal ArredondarMoeda(decimal valor) => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// A missing column or NULL gives 0. Unlike ObterValorTributo, negative values are kept.
        /// </summary>
        private static decimal ValorDecimalCarrinho(DataRow row, string coluna) =>
            row.Table.Columns.Contains(coluna) && row[coluna] != DBNull.Value ? Convert.ToDecimal(row[coluna]) : 0m;

        /// <summary>
        /// Gross line value. A subtotal column, when present, is treated as net: the item discount
        /// is added back and the surcharge removed, so subtotal 18.00 with desconto_item 2.00 gives
        /// 20.00. Without that column, qtd × preco_venda is used, for example 3 × 2.50 = 7.50.
        /// </summary>
        private static decimal ValorBrutoItemCarrinho(DataRow row)
        {
            if (row.Table.Columns.Contains("subtotal") && row["subtotal"] != DBNull.Value)
                return ArredondarMoeda(Convert.ToDecimal(row["subtotal"]) + ValorDecimalCarrinho(row, "desconto_item") - ValorDecimalCarrinho(row, "acrescimo_item"));
            return ArredondarMoeda(Convert.ToDecimal(row["qtd"]) * Convert.ToDecimal(row["preco_venda"]));
        }

        /// <summary>
        /// Approximate tax for one item from the NCM table, 0 when the NCM has no entry. The rate
        /// depends on whether the origin counts as imported and applies to the net value: 50.00 -
        /// 5.00 at 31.45% gives 14.15. The source label is recorded only for positive amounts.
        /// </summary>
        private static decimal CalcularTributosAproximadosItem(string ncm, NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.OrigemMercadoria origemIcms, decimal subtotalItem, decimal descontoItem, decimal acrescimoItem, ISet<string> fontesTributos)
        {
            IbptTributo tributo = IbptService.ObterPorNcm(ncm);
            if (tributo == null) return 0m;
            bool importado = EhOrigemImportada(origemIcms);
            decimal aliquotaTotal = tributo.ObterAliquotaTotal(importado);
            decimal total = Math.Round(Math.Max(0, subtotalItem - descontoItem + acrescimoItem) * (aliquotaTotal / 100m), 2, MidpointRounding.AwayFromZero);
            if (total > 0) fontesTributos.Add(tributo.FonteResumo);
            return total;
        }

        /// <summary>
        /// Origin codes 1, 2, 6 and 7 select the imported rate. Every other code, including 0,
        /// selects the national rate.
        /// </summary>
        private static bool EhOrigemImportada(NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.OrigemMercadoria origem)
        {
            int valor = (int)origem;
            return valor is 1 or 2 or 6 or 7;
        }

        /// <summary>
        /// The NCM must have exactly eight digits once punctuation is removed, so dotted input is
        /// accepted. Anything else throws with the product name.
        /// </summary>
        private static string ObterNcmProduto(DataRow row)
        {
            string descricao = row.Table.Columns.Contains("descricao") ? row["descricao"]?.ToString()?.Trim() ?? "produto sem descrição" : "produto sem descrição";
            string ncm = row.Table.Columns.Contains("ncm") ? row["ncm"]?.ToString()?.Trim() ?? string.Empty : string.Empty;
            ncm = new string(ncm.Where(char.IsDigit).ToArray());

            if (ncm.Length != 8)
                throw new Exception($"NCM inválido no produto \"{descricao}\". Valor informado: \"{(string.IsNullOrWhiteSpace(ncm) ? "não informado" : ncm)}\". Corrija o NCM no cadastro do produto antes de emitir a NFC-e.");

            return ncm;
        }

        /// <summary>
        /// CEST is optional: blank input returns null. A non-blank value must have seven digits
        /// once punctuation is removed.
        /// </summary>
        private static string ObterCestProduto(DataRow row)
        {
            string descricao = row.Table.Columns.Contains("descricao") ? row["descricao"]?.ToString()?.Trim() ?? "produto sem descrição" : "produto sem descrição";
            string cest = row.Table.Columns.Contains("cest") ? row["cest"]?.ToString()?.Trim() ?? string.Empty : string.Empty;
            cest = new string(cest.Where(char.IsDigit).ToArray());

            if (string.IsNullOrWhiteSpace(cest))
                return null;

            if (cest.Length != 7)
                throw new Exception($"CEST inválido no produto \"{descricao}\". Valor informado: \"{cest}\". Se o produto não tiver CEST, deixe o campo CEST vazio no cadastro. Se tiver, informe 7 dígitos.");

            return cest;
        }

        /// <summary>
        /// The unit is uppercased and required, and anything longer than six characters is cut.
        /// </summary>
        private static string ObterUnidadeProduto(DataRow row)
        {
            string descricao = row.Table.Columns.Contains("descricao") ? row["descricao"]?.ToString()?.Trim() ?? "produto sem descrição" : "produto sem descrição";
            string unidade = row.Table.Columns.Contains("unidade") ? row["unidade"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty : string.Empty;

            if (string.IsNullOrWhiteSpace(unidade))
                throw new Exception("Unidade não informada no produto \"" + descricao + "\". Corrija a unidade no cadastro do produto antes de emitir a NFC-e.");

            return unidade.Length > 6 ? unidade[..6] : unidade;
        }
        /// <summary>
        /// The CFOP keeps only its digits and must then be four digits long, so "5.102" is accepted
        /// and "51" rejected.
        /// </summary>
        private static int ObterCfopProduto(DataRow row)
        {
            string descricao = row.Table.Columns.Contains("descricao") ? row["descricao"]?.ToString()?.Trim() ?? "produto sem descrição" : "produto sem descrição";
            string cfop = row.Table.Columns.Contains("cfop") ? row["cfop"]?.ToString()?.Trim() ?? string.Empty : string.Empty;
            cfop = new string(cfop.Where(char.IsDigit).ToArray());

            if (string.IsNullOrWhiteSpace(cfop))
                throw new Exception("CFOP não informado no produto \"" + descricao + "\". Corrija o CFOP no cadastro do produto antes de emitir a NFC-e.");

            if (cfop.Length != 4 || !int.TryParse(cfop, out int cfopNumerico))
                throw new Exception($"CFOP inválido no produto \"{descricao}\". Valor informado: \"{cfop}\". Corrija o CFOP no cadastro do produto antes de emitir a NFC-e.");

            return cfopNumerico;
        }

        /// <summary>
        /// The origin must be a single code from 0 to 8. A missing column means 0, but a NULL value
        /// renders as an empty string and fails the parse.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.OrigemMercadoria ObterOrigemIcmsProduto(DataRow row)
        {
            string descricao = row.Table.Columns.Contains("descricao") ? row["descricao"]?.ToString()?.Trim() ?? "produto sem descrição" : "produto sem descrição";
            string origem = row.Table.Columns.Contains("icms_origem") ? row["icms_origem"]?.ToString()?.Trim() ?? "0" : "0";
            origem = new string(origem.Where(char.IsDigit).ToArray());
            if (!int.TryParse(origem, out int codigo) || codigo < 0 || codigo > 8)
                throw new Exception($"Origem do ICMS inválida no produto \"{descricao}\". Valor informado: \"{origem}\". Corrija os Dados Fiscais do produto antes de emitir a NFC-e.");
            return (NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.OrigemMercadoria)codigo;
        }

        /// <summary>
        /// Only CSOSN 102, 103, 300, 400, 500 and 900 are accepted. A missing column defaults to
        /// 102, and any other value throws with the product name.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms ObterCsosnProduto(DataRow row)
        {
            string descricao = row.Table.Columns.Contains("descricao") ? row["descricao"]?.ToString()?.Trim() ?? "produto sem descrição" : "produto sem descrição";
            string csosn = row.Table.Columns.Contains("icms_csosn") ? row["icms_csosn"]?.ToString()?.Trim() ?? "102" : "102";
            csosn = new string(csosn.Where(char.IsDigit).ToArray());
            return csosn switch
            {
                "102" => NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn102,
                "103" => NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn103,
                "300" => NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn300,
                "400" => NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn400,
                "500" => NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn500,
                "900" => NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn900,
                _ => throw new Exception($"CSOSN inválido no produto \"{descricao}\". Valor informado: \"{csosn}\". Corrija os Dados Fiscais do produto antes de emitir a NFC-e.")
            };
        }

        /// <summary>
        /// ICMS group for Simples Nacional. 102, 103, 300 and 400 share the ICMSSN102 group with
        /// only origin and code. 500 carries retained ST values from product columns, each left
        /// null when zero. 900 computes its own base, ICMS and credit.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.ICMSBasico CriarIcmsSimplesNacional(NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.OrigemMercadoria origem, NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms csosn, string descricaoProduto, DataRow row, decimal valorOperacao)
        {
            switch (csosn)
            {
                case NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn102:
                case NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn103:
                case NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn300:
                case NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn400:
                    return new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMSSN102
                    {
                        orig = origem,
                        CSOSN = csosn
                    };

                case NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn500:
                    decimal vBcStRet = ObterValorTributo(row, "icms_st_base_retida");
                    decimal pStRet = ObterAliquotaTributo(row, "icms_st_aliquota_retida");
                    decimal vIcmsStRet = ObterValorTributo(row, "icms_st_valor_retido");
                    decimal vBcFcpStRet = ObterValorTributo(row, "fcp_st_base_retida");
                    decimal pFcpStRet = ObterAliquotaTributo(row, "fcp_st_aliquota_retida");
                    decimal vFcpStRet = ObterValorTributo(row, "fcp_st_valor_retido");
                    return new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMSSN500
                    {
                        orig = origem,
                        CSOSN = csosn,
                        vBCSTRet = vBcStRet > 0 ? vBcStRet : null,
                        pST = pStRet > 0 ? pStRet : null,
                        vICMSSTRet = vIcmsStRet > 0 ? vIcmsStRet : null,
                        vBCFCPSTRet = vBcFcpStRet > 0 ? vBcFcpStRet : null,
                        pFCPSTRet = pFcpStRet > 0 ? pFcpStRet : null,
                        vFCPSTRet = vFcpStRet > 0 ? vFcpStRet : null
                    };

                case NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csosnicms.Csosn900:
                    decimal reducaoBasePermissaoCredito = ObterAliquotaTributo(row, "icms_reducao_base");
                    decimal aliquotaPermissaoCredito = ObterAliquotaTributo(row, "icms_aliquota");
                    // The base is reduced first. 100.00 with a 20% reduction gives 80.00, and at
                    // 18% that is 14.40 of ICMS. The credit uses the unreduced operation value, so
                    // 1.25% of 100.00 gives 1.25.
                    decimal baseReduzidaPermissaoCredito = Math.Round(valorOperacao * (1m - (reducaoBasePermissaoCredito / 100m)), 2, MidpointRounding.AwayFromZero);
                    decimal aliquotaCreditoSimples = ObterAliquotaTributo(row, "icms_credito_sn_aliquota");
                    return new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMSSN900
                    {
                        orig = origem,
                        CSOSN = csosn,
                        modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                        vBC = baseReduzidaPermissaoCredito,
                        pRedBC = reducaoBasePermissaoCredito > 0 ? reducaoBasePermissaoCredito : null,
                        pICMS = aliquotaPermissaoCredito,
                        vICMS = ArredondarMoeda(baseReduzidaPermissaoCredito * aliquotaPermissaoCredito / 100m),
                        pCredSN = aliquotaCreditoSimples > 0 ? aliquotaCreditoSimples : null,
                        vCredICMSSN = aliquotaCreditoSimples > 0 ? ArredondarMoeda(valorOperacao * aliquotaCreditoSimples / 100m) : null
                    };

                default:
                    throw new Exception("CSOSN não suportado para NFC-e no produto \"" + descricaoProduto + "\".");
            }
        }

        /// <summary>
        /// ICMS group for regimes other than Simples Nacional, chosen from the digits of
        /// cst_icms_normal. Reduced base and ICMS are computed once for the groups that take them:
        /// 200.00 with a 40% reduction at 18% gives a base of 120.00 and ICMS of 21.60. ST values
        /// come straight from product columns. An empty or unlisted CST throws.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.ICMSBasico CriarIcmsRegimeNormal(NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.OrigemMercadoria origem, string descricaoProduto, DataRow row, decimal valorOperacao)
        {
            string cst = new string((ObterTextoOpcional(row, "cst_icms_normal")).Where(char.IsDigit).ToArray());
            decimal aliquotaInterna = ObterAliquotaTributo(row, "icms_aliquota");
            decimal reducaoBase = ObterAliquotaTributo(row, "icms_reducao_base");
            decimal baseReduzida = ArredondarMoeda(valorOperacao * (1m - reducaoBase / 100m));
            decimal vIcm = ArredondarMoeda(baseReduzida * aliquotaInterna / 100m);
            // CST 51 declares full deferral: the computed ICMS goes to vICMSOp and vICMSDif, and
            // vICMS is 0. CST 40, 41 and 50 share one group type that carries only origin and
            // code.
            return cst switch
            {
                "00" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS00
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst00,
                    modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                    vBC = baseReduzida,
                    pICMS = aliquotaInterna,
                    vICMS = vIcm
                },
                "10" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS10
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst10,
                    modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                    vBC = baseReduzida,
                    pICMS = aliquotaInterna,
                    vICMS = vIcm,
                    modBCST = DeterminacaoBaseIcmsSt.DbisValordaOperacao,
                    vBCST = ObterValorTributo(row, "icms_st_base_retida"),
                    pICMSST = ObterAliquotaTributo(row, "icms_st_aliquota_retida"),
                    vICMSST = ObterValorTributo(row, "icms_st_valor_retido")
                },
                "20" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS20
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst20,
                    modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                    pRedBC = reducaoBase,
                    vBC = baseReduzida,
                    pICMS = aliquotaInterna,
                    vICMS = vIcm
                },
                "30" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS30
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst30,
                    modBCST = DeterminacaoBaseIcmsSt.DbisValordaOperacao,
                    vBCST = ObterValorTributo(row, "icms_st_base_retida"),
                    pICMSST = ObterAliquotaTributo(row, "icms_st_aliquota_retida"),
                    vICMSST = ObterValorTributo(row, "icms_st_valor_retido")
                },
                "40" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS40
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst40
                },
                "41" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS40
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst41
                },
                "50" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS40
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst50
                },
                "51" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS51
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst51,
                    modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                    pRedBC = reducaoBase > 0 ? reducaoBase : null,
                    vBC = baseReduzida,
                    pICMS = aliquotaInterna,
                    vICMSOp = vIcm,
                    pDif = 100m,
                    vICMSDif = vIcm,
                    vICMS = 0m
                },
                "60" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS60
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst60,
                    vBCSTRet = ObterValorTributo(row, "icms_st_base_retida"),
                    pST = ObterAliquotaTributo(row, "icms_st_aliquota_retida"),
                    vICMSSTRet = ObterValorTributo(row, "icms_st_valor_retido"),
                    vBCFCPSTRet = ObterValorTributo(row, "fcp_st_base_retida"),
                    pFCPSTRet = ObterAliquotaTributo(row, "fcp_st_aliquota_retida"),
                    vFCPSTRet = ObterValorTributo(row, "fcp_st_valor_retido")
                },
                "70" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS70
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst70,
                    modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                    pRedBC = reducaoBase,
                    vBC = baseReduzida,
                    pICMS = aliquotaInterna,
                    vICMS = vIcm,
                    modBCST = DeterminacaoBaseIcmsSt.DbisValordaOperacao,
                    vBCST = ObterValorTributo(row, "icms_st_base_retida"),
                    pICMSST = ObterAliquotaTributo(row, "icms_st_aliquota_retida"),
                    vICMSST = ObterValorTributo(row, "icms_st_valor_retido")
                },
                "90" => new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMS90
                {
                    orig = origem,
                    CST = NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos.Csticms.Cst90,
                    modBC = DeterminacaoBaseIcms.DbiValorOperacao,
                    pRedBC = reducaoBase > 0 ? reducaoBase : null,
                    vBC = baseReduzida,
                    pICMS = aliquotaInterna,
                    vICMS = vIcm
                },
                _ => throw new InvalidOperationException("CST ICMS inválido no produto \"" + descricaoProduto + "\". Para CRT 2/3, informe 00, 20, 40, 41, 50, 51, 60, 70 ou 90.")
            };
        }

        /// <summary>
        /// DIFAL group. Destination and interstate rates are both required. The rate difference,
        /// floored at 0, applies to the base, and the whole share goes to the destination. Base
        /// 1000.00 at 18% and 12% gives 60.00, and a 2% FCP adds 20.00. The FCP fields stay null
        /// when its rate is 0.
        /// </summary>
        private static NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMSUFDest CriarIcmsUfDestino(string descricaoProduto, DataRow row, decimal baseCalculo)
        {
            decimal aliquotaDestino = ObterAliquotaTributo(row, "icms_aliquota_destino");
            decimal aliquotaInterestadual = ObterAliquotaTributo(row, "icms_aliquota_interestadual");
            decimal aliquotaFcp = ObterAliquotaTributo(row, "fcp_aliquota_destino");
            if (aliquotaDestino <= 0 || aliquotaInterestadual <= 0)
                throw new InvalidOperationException("DIFAL incompleto no produto \"" + descricaoProduto + "\": informe as alíquotas interna do destino e interestadual.");
            decimal fcp = ArredondarMoeda(baseCalculo * aliquotaFcp / 100m);
            decimal difal = ArredondarMoeda(baseCalculo * Math.Max(0, aliquotaDestino - aliquotaInterestadual) / 100m);
            return new NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.ICMSUFDest
            {
                vBCUFDest = ArredondarMoeda(baseCalculo),
                vBCFCPUFDest = aliquotaFcp > 0 ? ArredondarMoeda(baseCalculo) : null,
                pFCPUFDest = aliquotaFcp > 0 ? aliquotaFcp : null,
                pICMSUFDest = aliquotaDestino,
                pICMSInter = aliquotaInterestadual,
                pICMSInterPart = 100m,
                vFCPUFDest = aliquotaFcp > 0 ? fcp : null,
                vICMSUFDest = difal,
                vICMSUFRemet = 0m
            };
        }

        /// <summary>
        /// Walks the exception and every inner exception. A library communication error, or a
        /// network, socket, timeout or task-cancellation error, anywhere in the chain counts. That
        /// is what sends EmitirNFCe into contingency and stops an automatic sync.
        /// </summary>
        private static bool EhFalhaComunicacaoSefaz(Exception erro)
        {
            for (Exception atual = erro; atual != null; atual = atual.InnerException)
            {
                switch (atual)
                {
                    case NFe.Utils.Excecoes.ComunicacaoException:
                    case System.Net.WebException:
                    case HttpRequestException:
                    case SocketException:
                    case TimeoutException:
                    case TaskCanceledException:
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes "&lt;key&gt;-procNFe.xml", the note together with its protocol, into the current
        /// month's folder under XML_Saidas, creating the folder when needed. An existing file with
        /// that name is overwritten.
        /// </summary>
        private static void SalvarXmlAutorizado(NFe.Classes.NFe nfe, NFe.Classes.Protocolo.protNFe protocolo, string chave)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas", DateTime.Now.ToString("yyyy_MM"));
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

            string arqProcNFe = Path.Combine(dir, chave.Trim() + "-procNFe.xml");

            var nfeProc = new nfeProc
            {
                versao = "4.00",
                NFe = nfe,
                protNFe = protocolo
            };

            File.WriteAllText(arqProcNFe, ExtNfeProc.ObterXmlString(nfeProc));
        }

        /// <summary>
        /// Writes the signed contingency note, wrapped in nfeProc without a protocol, as
        /// "&lt;key&gt;-contingencia.xml". ProcurarXmlContingencia later finds it by name in any
        /// month folder.
        /// </summary>
        private static void SalvarXmlContingencia(NFe.Classes.NFe nfe, string chave)
        {
            string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas", DateTime.Now.ToString("yyyy_MM"), "Contingencia");
            if (!Directory.Exists(pasta))
                Directory.CreateDirectory(pasta);

            var nfeProc = new nfeProc { versao = "4.00", NFe = nfe };
            File.WriteAllText(Path.Combine(pasta, chave.Trim() + "-contingencia.xml"), ExtNfeProc.ObterXmlString(nfeProc));
        }

        /// <summary>
        /// Prints through ThermalPrintHelper with the configured paper name and width. The receipt
        /// model is built inside the draw callback. Printing errors appear in a message box and are
        /// not rethrown.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void ImprimirCupomDireto(NFe.Classes.nfeProc proc, string nomeTela = "", string cpfTela = "")
        {
            // On other platforms the method returns silently.
            if (!RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return;

            try
            {
                int paperWidth = ThermalPrintHelper.GetConfiguredPaperWidth();
                string paperName = ThermalPrintHelper.GetConfiguredPaperName();

                ThermalPrintHelper.PrintDrawnReceipt("NFC-e", paperName, paperWidth,
                    g =>
                    {
                        var model = CriarModeloCupomFiscal(proc, nomeTela, cpfTela);
                        // The last argument is false for paper output; the clipboard image path
                        // passes true to the same layout.
                        return CupomDanfeLayout.Draw(g, model, ThermalPrintHelper.IsCompactReceipt(), false);
                    });
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao imprimir NFC-e: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies the receipt print preference. An unknown value is treated as NaoImprimir,
        /// Imprimir prints directly, and Perguntar asks Yes/No. Returns true only when
        /// ImprimirCupomDireto was called.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static bool ProcessarImpressaoCupomFiscal(NFe.Classes.nfeProc proc, string nomeTela = "", string cpfTela = "")
        {
            if (!RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return false;

            string modo = PreferenciasImpressaoService.ObterModoCupomFiscal();
            if (!ModoImpressaoCupomFiscalValido(modo))
            {
                modo = "NaoImprimir";
            }

            if (string.Equals(modo, "NaoImprimir", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!string.Equals(modo, "Imprimir", StringComparison.OrdinalIgnoreCase) &&
                MensagemBox.Show("Deseja imprimir o Cupom Fiscal NFC-e?", "Impressão Fiscal", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;

            ImprimirCupomDireto(proc, nomeTela, cpfTela);
            return true;
        }

        /// <summary>
        /// Case-insensitive check against the three known modes.
        /// </summary>
        private static bool ModoImpressaoCupomFiscalValido(string modo)
        {
            return string.Equals(modo, "NaoImprimir", StringComparison.OrdinalIgnoreCase)
                || string.Equals(modo, "Imprimir", StringComparison.OrdinalIgnoreCase)
                || string.Equals(modo, "Perguntar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps an nfeProc into the CupomDanfeModel shared by printing and the WhatsApp image. Each
        /// access is null-guarded, so a partial document still renders with blanks and zeros.
        /// </summary>
        private static CupomDanfeModel CriarModeloCupomFiscal(NFe.Classes.nfeProc proc, string nomeTela, string cpfTela)
        {
            var inf = proc?.NFe?.infNFe;
            var emit = inf?.emit;
            var enderEmit = emit?.enderEmit;
            var ide = inf?.ide;
            var total = inf?.total?.ICMSTot;
            var dest = inf?.dest;

            // The trade name falls back to the legal name. Extra costs add vOutro, vFrete and
            // vSeg. The consumer name prefers dest.xNome, then the typed name, then a fixed
            // placeholder. The protocol shows nProt, or the contingency text when the note is
            // offline and has none.
            var model = new CupomDanfeModel
            {
                Empresa = string.IsNullOrWhiteSpace(emit?.xFant) ? emit?.xNome ?? string.Empty : emit.xFant,
                Cnpj = emit?.CNPJ ?? string.Empty,
                InscricaoEstadual = emit?.IE ?? string.Empty,
                Endereco = enderEmit == null ? string.Empty : $"{enderEmit.xLgr}, {enderEmit.nro} - {enderEmit.xBairro}",
                CidadeUf = enderEmit == null ? string.Empty : $"{enderEmit.xMun} - {enderEmit.UF}",
                DocumentoTitulo = "DANFE NFC-e - Documento Auxiliar",
                ValorProdutos = total?.vProd ?? 0m,
                Desconto = total?.vDesc ?? 0m,
                OutrasDespesas = (total?.vOutro ?? 0m) + (total?.vFrete ?? 0m) + (total?.vSeg ?? 0m),
                ValorTotal = total?.vNF ?? 0m,
                ValorTributos = total?.vTotTrib ?? 0m,
                ChaveAcesso = (inf?.Id ?? string.Empty).Replace("NFe", "").Trim(),
                UrlConsulta = proc?.NFe?.infNFeSupl?.urlChave ?? string.Empty,
                QrCodePayload = proc?.NFe?.infNFeSupl?.qrCode ?? string.Empty,
                ConsumidorNome = !string.IsNullOrWhiteSpace(dest?.xNome)
                            ? dest.xNome
                            : (!string.IsNullOrWhiteSpace(nomeTela) ? nomeTela : "NAO IDENTIFICADO"),
                ConsumidorDocumento = !string.IsNullOrWhiteSpace(dest?.CPF) ? dest.CPF :
                                      (!string.IsNullOrWhiteSpace(dest?.CNPJ) ? dest.CNPJ : cpfTela),
                DataHoraDocumento = (ide?.dhEmi ?? DateTimeOffset.Now).LocalDateTime,
                AmbienteHomologacao = ide != null && ide.tpAmb == TipoAmbiente.Homologacao,
                Protocolo = proc?.protNFe?.infProt?.nProt ?? (ide != null && ide.tpEmis == TipoEmissao.teOffLine ? "CONTINGENCIA OFFLINE" : string.Empty),
                DataHoraProtocolo = ObterDataProtocolo(proc),
                RodapeLivre = "Solucoes em Software - C.SyS Sistemas | (11) 90000-0000",
            };

            // Fixed subtitle lines; offline notes get one more.
            model.DocumentoSubtitulos.Add("da Nota Fiscal Eletronica para Consumidor Final");
            model.DocumentoSubtitulos.Add("Nao permite aproveitamento de credito de ICMS");
            if (ide != null && ide.tpEmis == TipoEmissao.teOffLine)
                model.DocumentoSubtitulos.Add("Emissao em contingencia offline");

            // The number is padded to six digits and the series to two, so 42 prints as 000042 and
            // series 1 as 01. A zero leaves the model's defaults.
            int numeroImpresso = Convert.ToInt32(ide?.nNF ?? 0);
            if (numeroImpresso > 0)
                model.NumeroDocumento = numeroImpresso.ToString("D6");

            int serieImpressa = Convert.ToInt32(ide?.serie ?? 0);
            if (serieImpressa > 0)
                model.Serie = serieImpressa.ToString("00");

            // One printed line per item. A blank product code falls back to the three-digit item
            // number.
            foreach (var det in inf?.det ?? Enumerable.Empty<NFe.Classes.Informacoes.Detalhe.det>())
            {
                model.Itens.Add(new CupomDanfeItem
                {
                    Codigo = !string.IsNullOrWhiteSpace(det?.prod?.cProd) ? det.prod.cProd : (det != null ? det.nItem.ToString("000") : "000"),
                    Descricao = det?.prod?.xProd ?? string.Empty,
                    Quantidade = det?.prod?.qCom ?? 0m,
                    Unidade = det?.prod?.uCom ?? "UN",
                    ValorUnitario = det?.prod?.vUnCom ?? 0m,
                    ValorTotal = det?.prod?.vProd ?? 0m
                });
            }

            // Falls back to the item sum only when the totals block gave nothing positive.
            if (model.ValorProdutos <= 0)
                model.ValorProdutos = model.Itens.Sum(i => i.ValorTotal);

            // Counts item lines, not units.
            model.QuantidadeTotalItens = model.Itens.Count;

            // Change amounts from all payment groups are summed, and each detPag becomes one
            // labelled payment line.
            if (inf?.pag != null)
            {
                foreach (var pag in inf.pag)
                {
                    if (pag.vTroco.HasValue)
                        model.Troco += pag.vTroco.Value;

                    if (pag.detPag == null) continue;
                    foreach (var det in pag.detPag)
                    {
                        model.Pagamentos.Add(new CupomDanfePagamento
                        {
                            Descricao = ObterDescricaoPagamentoDanfe(det.tPag),
                            Valor = det.vPag
                        });
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// dhRecbto is matched as DateTime or as DateTimeOffset, the latter converted to local
        /// time. Anything else, including a missing protocol, returns null.
        /// </summary>
        private static DateTime? ObterDataProtocolo(nfeProc proc)
        {
            object dhRecbto = proc?.protNFe?.infProt?.dhRecbto;
            if (dhRecbto is DateTime dt)
                return dt;
            if (dhRecbto is DateTimeOffset dto)
                return dto.LocalDateTime;
            return null;
        }

        /// <summary>
        /// Printable label for the payment type. Both PIX variants share one label, and unlisted
        /// types print as Outros.
        /// </summary>
        private static string ObterDescricaoPagamentoDanfe(NFe.Classes.Informacoes.Pagamento.FormaPagamento formaPagamento)
        {
            switch (formaPagamento)
            {
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpDinheiro:
                    return "Dinheiro";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpCartaoCredito:
                    return "Cartao de Credito";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpCartaoDebito:
                    return "Cartao de Debito";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpCreditoEmLoja:
                    return "Credito Loja / Fiado";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpPagamentoInstantaneoPIXEstatico:
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpPagamentoInstantaneoPIX:
                    return "PIX";
                default:
                    return "Outros";
            }
        }

        private static int DesenharCupomFiscal57mm(Graphics g, NFe.Classes.nfeProc proc, string nomeTela, string cpfTela, bool imagemWhatsApp = false)
        {
            // DANFE NFC-e 57mm - fidelizado ao layout físico de teste.
            // Cabeçalho centralizado, itens com duas linhas (nome + qtd/vUn + vProd),
            // TOTAIS ocupando a largura útil e pagamentos destacados.
            using var fonteLoja   = new Font("Arial", imagemWhatsApp ? 5.8f : 6.4f, FontStyle.Bold);
            using var fonteTitulo = new Font("Arial", imagemWhatsApp ? 5.9f : 6.6f, FontStyle.Bold);
            using var fonteItem   = new Font("Consolas", 6.6f, FontStyle.Bold);   // item maior para leitura
            using var fonteCorpo  = new Font("Consolas", 6.6f, FontStyle.Bold);   // dados/pagamento mais legíveis e negrito
            using var fonteTotal  = new Font("Arial", 6.6f, FontStyle.Bold);      // TOTAIS e total bem legíveis
            using var fontePagDest= new Font("Arial", 6.6f, FontStyle.Bold);       // PAGAMENTO e CLIENTE/DOC destacados
            using var fonteRodape = new Font("Consolas", 6f, FontStyle.Italic);

            // Use a largura disponível real do canvas (respeita 58mm e 80mm)
            int larguraCupom = Math.Max(1, (int)Math.Round(g.VisibleClipBounds.Width));
            int margemEsq   = 2;
            int colunas     = Math.Max(1, larguraCupom - margemEsq * 2);
            int deslocamentoHorizontal = imagemWhatsApp ? 0 : -60;
            int deslocamentoTotal = 0;
            int larguraTotais = Math.Max(1, colunas - 100);
            var rect = new RectangleF(margemEsq, 0, larguraTotais, 18);
            int alturaLoja = 18;
            int alturaCorpo = 16;
            int alturaRodape = 16;
            int alturaItem = 18;
            int alturaTotal = 16;
            int alturaPag = 20;
            int y = 8;

            var emit = proc?.NFe?.infNFe?.emit;
            var ide = proc?.NFe?.infNFe?.ide;

            string nomeLoja = emit?.xFant?.ToUpper() ?? string.Empty;
            string razaoEmpresa = emit?.xNome?.ToUpper() ?? string.Empty;
            string nome = !string.IsNullOrWhiteSpace(nomeLoja) ? nomeLoja : razaoEmpresa;
            string cnpj = emit?.CNPJ ?? string.Empty;
            if (cnpj.Length == 14)
                cnpj = Convert.ToUInt64(cnpj).ToString(@"00\.000\.000\/0000\-00");

            var enderEmit = emit?.enderEmit;
            string end = enderEmit == null ? string.Empty : $"{enderEmit.xLgr}, {enderEmit.nro} - {enderEmit.xBairro}".Trim().ToUpper();
            string cidEmit = enderEmit == null ? string.Empty : $"{enderEmit.xMun} / {enderEmit.UF}".Trim().ToUpper();
            var dhEmi = ide?.dhEmi ?? DateTimeOffset.Now;
            DateTime data = dhEmi.LocalDateTime;

            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, nome, fonteLoja, y, larguraCupom, alturaLoja, deslocamentoHorizontal));
            if (!string.IsNullOrWhiteSpace(cnpj)) y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "CNPJ: " + cnpj, fonteCorpo, y, larguraCupom, alturaCorpo, deslocamentoHorizontal));
            if (!string.IsNullOrWhiteSpace(end)) y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, end, fonteCorpo, y, larguraCupom, alturaCorpo, deslocamentoHorizontal));
            if (!string.IsNullOrWhiteSpace(cidEmit)) y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, cidEmit, fonteCorpo, y, larguraCupom, alturaCorpo, deslocamentoHorizontal));
            y += 2;
            ThermalPrintHelper.DrawSeparator(g, fonteItem, margemEsq, y, colunas); y += alturaCorpo;
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "CUPOM FISCAL NFC-E", fonteTitulo, y, larguraCupom, alturaCorpo, deslocamentoHorizontal));
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, data.ToString("dd/MM/yyyy HH:mm"), fonteCorpo, y, larguraCupom, alturaCorpo, deslocamentoHorizontal));
            ThermalPrintHelper.DrawSeparator(g, fonteItem, margemEsq, y, colunas); y += alturaCorpo;

            decimal total = 0;

            // Itens: descrição em cima; quantidade, valor unitário e total na linha abaixo
            foreach (var det in proc?.NFe?.infNFe?.det ?? Enumerable.Empty<NFe.Classes.Informacoes.Detalhe.det>())
            {
                // Coluna esquerda: descrição completa preservando espaços do cadastro.
                string rawNome = (det?.prod?.xProd ?? string.Empty).Trim().ToUpper();
                string display = rawNome;
                var larguras = ThermalPrintHelper.WrapText(g, display, fonteItem, colunas);
                string un = det?.prod?.uCom ?? "UN";
                decimal qtd = det?.prod?.qCom ?? 0;
                decimal vUn = det?.prod?.vUnCom ?? 0;
                decimal vProd = det?.prod?.vProd ?? 0;

                foreach (var linha in larguras)
                {
                    g.DrawString(linha, fonteItem, Brushes.Black, margemEsq, y);
                    y += alturaItem;
                }

                string det2 = $"{QuantidadeFormatador.SemUnidade(qtd, un)}x {vUn:C2}";
                g.DrawString(det2, fonteCorpo, Brushes.Black, margemEsq + 4, y);

                // Coluna direita: Valor total alinhado à direita
                using (var sfDireita = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
                {
                    rect.Y = y;
                    g.DrawString(vProd.ToString("C2"), fonteTotal, Brushes.Black, rect, sfDireita);
                }

                y += alturaItem;
                total += vProd; // Mantém o acúmulo preciso de vProd
            }

            ThermalPrintHelper.DrawSeparator(g, fonteItem, margemEsq, y, colunas); y += alturaCorpo;

            var totalIcmsTot = proc?.NFe?.infNFe?.total?.ICMSTot;
            decimal valorNota = totalIcmsTot?.vNF ?? 0m;
            decimal desconto = totalIcmsTot?.vDesc ?? 0m;
            decimal acrescimoFrete = (totalIcmsTot?.vOutro ?? 0m) + (totalIcmsTot?.vFrete ?? 0m);

            // Linhas de Subtotal, Desconto (Condicional), Total e Pagamentos, acompanhando a largura disponível do papel.
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Subtotal", total.ToString("C2"), fonteItem, margemEsq, colunas, y, deslocamentoTotal, deslocamentoHorizontal, true));

            if (desconto > 0)
            {
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Desconto", desconto.ToString("C2"), fonteItem, margemEsq, colunas, y, deslocamentoTotal, deslocamentoHorizontal, true));
            }

            if (acrescimoFrete > 0)
            {
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Acrescimo/Frete", acrescimoFrete.ToString("C2"), fonteItem, margemEsq, colunas, y, deslocamentoTotal, deslocamentoHorizontal, true));
            }

            ThermalPrintHelper.DrawSeparator(g, fonteItem, margemEsq, y, colunas); y += alturaCorpo;

            rect.Y = y;
            using (var sfDireita = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
            {
                g.DrawString("TOTAL", fonteTotal, Brushes.Black, margemEsq, y);
                g.DrawString(valorNota.ToString("C2"), fontePagDest, Brushes.Black, rect, sfDireita);
            }
            y += alturaPag;
            ThermalPrintHelper.DrawSeparator(g, fonteItem, margemEsq, y, colunas); y += alturaCorpo;

            // PAGAMENTO (legível e destacada)
            g.DrawString("PAGAMENTO", fonteTotal, Brushes.Black, margemEsq, y);
            y += alturaCorpo;

            decimal troco = 0;
            if (proc?.NFe?.infNFe?.pag != null)
            {
                foreach (var pag in proc.NFe.infNFe.pag)
                {
                    if (pag.vTroco.HasValue) troco += pag.vTroco.Value;

                    if (pag.detPag == null) continue;
                    foreach (var det in pag.detPag)
                    {
                        string nomePag = ObterDescricaoPagamento57(det.tPag);
                        y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, nomePag, det.vPag.ToString("C2"), fonteItem, margemEsq, colunas, y, deslocamentoTotal, deslocamentoHorizontal, false));
                    }
                }
            }
            if (troco > 0)
            {
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Troco", troco.ToString("C2"), fonteCorpo, margemEsq, colunas, y, deslocamentoTotal, deslocamentoHorizontal, true));
            }

            ThermalPrintHelper.DrawSeparator(g, fonteItem, margemEsq, y, colunas); y += alturaCorpo;

            var dest = proc?.NFe?.infNFe?.dest;
            string nomeCli = dest?.xNome ?? string.Empty;
            if (string.IsNullOrEmpty(nomeCli))
                nomeCli = !string.IsNullOrEmpty(nomeTela) ? nomeTela.ToUpper() : "CONSUMIDOR FINAL NAO IDENTIFICADO";

            // Cliente em fonte legível e negrito
            foreach (string linha in ThermalPrintHelper.WrapText(g, ("CLIENTE: " + nomeCli).ToUpper(), fonteCorpo, colunas))
            {
                g.DrawString(linha, fonteCorpo, Brushes.Black, margemEsq, y);
                y += alturaCorpo;
            }

            string doc = dest?.CPF ?? dest?.CNPJ ?? string.Empty;
            if (string.IsNullOrEmpty(doc)) doc = cpfTela;
            if (!string.IsNullOrWhiteSpace(doc))
            {
                string docFormatado = doc;
                if (doc.Length == 11) docFormatado = Convert.ToUInt64(doc).ToString(@"000\.000\.000\-00");
                else if (doc.Length == 14) docFormatado = Convert.ToUInt64(doc).ToString(@"00\.000\.000\/0000\-00");
                foreach (string linha in ThermalPrintHelper.WrapText(g, ("DOC: " + docFormatado).ToUpper(), fonteCorpo, colunas))
                {
                    g.DrawString(linha, fonteCorpo, Brushes.Black, margemEsq, y);
                    y += alturaCorpo;
                }
            }

            y += 6;
            y = (int)Math.Ceiling(DesenharQrCodeCentralizado(g, proc?.NFe?.infNFeSupl?.qrCode ?? string.Empty, larguraCupom, y, imagemWhatsApp ? 170 : 0));

            if (proc != null && proc.NFe?.infNFe?.ide?.tpAmb == TipoAmbiente.Homologacao)
            {
                foreach (string linha in ThermalPrintHelper.WrapText(g, "AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL", fonteCorpo, colunas))
                {
                    y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, linha, fonteCorpo, y, larguraCupom, alturaCorpo, deslocamentoHorizontal));
                }
            }

            y += 6;
            ThermalPrintHelper.DrawSeparator(g, fonteRodape, margemEsq, y, colunas); y += imagemWhatsApp ? 18 : 10;

            // Rodapé sem emojis (padrão fiscal de mercado)
            int alturaRodapeLocal = imagemWhatsApp ? 18 : 10;
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "Solucoes em Software - C.SyS Sistemas", fonteRodape, y, larguraCupom, alturaRodapeLocal, deslocamentoHorizontal));
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "Contato: (11) 90000-0000", fonteRodape, y, larguraCupom, alturaRodapeLocal, deslocamentoHorizontal));
            y += imagemWhatsApp ? 8 : 0;
            ThermalPrintHelper.DrawSeparator(g, fonteRodape, margemEsq, y, colunas);

            return y + (imagemWhatsApp ? 24 : 10);
        }
        private static string ObterDescricaoPagamento57(NFe.Classes.Informacoes.Pagamento.FormaPagamento formaPagamento)
        {
            switch (formaPagamento)
            {
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpDinheiro:
                    return "DINHEIRO";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpCartaoCredito:
                    return "CREDITO";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpCartaoDebito:
                    return "DEBITO";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpCreditoEmLoja:
                    return "CREDITO LOJA / FIADO";
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpPagamentoInstantaneoPIXEstatico:
                case NFe.Classes.Informacoes.Pagamento.FormaPagamento.fpPagamentoInstantaneoPIX:
                    return "PIX";
                default:
                    return "OUTROS";
            }
        }

        private static float DesenharQrCodeCentralizado(Graphics g, string qrCode, int larguraCupom, float y, int tamanhoMaximo = 0)
        {
            if (string.IsNullOrWhiteSpace(qrCode)) return y;

            using (var qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrCode, QRCodeGenerator.ECCLevel.Q))
            using (var qrCodeGraphic = new QRCode(qrCodeData))
            using (Bitmap qrBitmap = qrCodeGraphic.GetGraphic(2))
            {
                int tamanho = tamanhoMaximo > 0 ? Math.Min(tamanhoMaximo, qrBitmap.Width) : qrBitmap.Width;
                int x = Math.Max(0, (larguraCupom - tamanho) / 2);
                g.DrawImage(qrBitmap, new Rectangle(x, (int)Math.Round(y), tamanho, tamanho));
                return y + tamanho + 18;
            }
        }
        /// <summary>
        /// Reads the config_fiscal row id=1, the same row the numbering code and the form write.
        /// </summary>
        private DataTable ObterDadosEmpresa()
        {
            // Opens the shared connection and runs DatabaseMigrationService.GarantirEstruturaBase
            // on it before the read. The connection is closed before returning.
            con.AbrirConexao();
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
            var da = new MySqlDataAdapter("SELECT * FROM config_fiscal WHERE id = 1", con.con);
            var dt = new DataTable();
            da.Fill(dt);
            con.FecharConexao();
            return dt;
        }

        /// <summary>
        /// Picks the production or homologation CSC columns. It falls back to the single csc_id and
        /// csc_token columns when the environment-specific value is blank. The id must parse as a
        /// positive integer and is returned re-formatted, so "000001" becomes "1". A missing id or
        /// token throws with the environment name.
        /// </summary>
        private static (string Id, string Token) ObterCsc(DataRow empresa, TipoAmbiente ambiente)
        {
            bool producao = ambiente == TipoAmbiente.Producao;
            string colunaId = producao ? "csc_id_producao" : "csc_id_homologacao";
            string colunaToken = producao ? "csc_token_producao" : "csc_token_homologacao";
            string cscId = empresa.Table.Columns.Contains(colunaId) ? empresa[colunaId]?.ToString()?.Trim() ?? string.Empty : string.Empty;
            string cscToken = empresa.Table.Columns.Contains(colunaToken) ? empresa[colunaToken]?.ToString()?.Trim() ?? string.Empty : string.Empty;

            // Compatibilidade com instalações antigas que possuíam apenas csc_id/csc_token.
            if (string.IsNullOrWhiteSpace(cscId) && empresa.Table.Columns.Contains("csc_id"))
                cscId = empresa["csc_id"]?.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(cscToken) && empresa.Table.Columns.Contains("csc_token"))
                cscToken = empresa["csc_token"]?.ToString()?.Trim() ?? string.Empty;

            if (!int.TryParse(cscId, out int idNumerico) || idNumerico <= 0)
                throw new InvalidOperationException($"Informe um ID CSC válido para o ambiente de {(producao ? "produção" : "homologação")}.");
            if (string.IsNullOrWhiteSpace(cscToken))
                throw new InvalidOperationException($"Informe o token CSC do ambiente de {(producao ? "produção" : "homologação")}.");

            return (idNumerico.ToString(), cscToken);
        }

        /// <summary>
        /// Reserves the next number in one transaction. SELECT FOR UPDATE locks the config row, so
        /// concurrent reservations wait for each other. The number after the environment's counter
        /// is pushed past any value already in nfce_numeracao for that environment and series;
        /// counter 41 with 42 already recorded gives 43. Counters, the RESERVADA row and the link
        /// to the sale commit together or roll back.
        /// </summary>
        private int ReservarProximoNumeroNota(long idVenda, int serie, TipoAmbiente ambiente)
        {
            con.AbrirConexao();
            DatabaseMigrationService.GarantirEstruturaBase(con.con);

            using var transacao = con.con.BeginTransaction();
            try
            {
                // Picked from two fixed literals, because a column name cannot be passed as an SQL
                // parameter.
                string colunaUltimaNota = ambiente == TipoAmbiente.Producao ? "nfce_ultima_nota_producao" : "nfce_ultima_nota_homologacao";
                using var cmd = new MySqlCommand($"SELECT IFNULL({colunaUltimaNota}, 0) FROM config_fiscal WHERE id=1 FOR UPDATE", con.con, transacao);
                object resultado = cmd.ExecuteScalar();
                int proximoNumero = (resultado == null || resultado == DBNull.Value ? 0 : Convert.ToInt32(resultado)) + 1;

                using (var verificarNumero = new MySqlCommand("SELECT COUNT(*) FROM nfce_numeracao WHERE ambiente=@ambiente AND serie=@serie AND numero=@numero", con.con, transacao))
                {
                    verificarNumero.Parameters.AddWithValue("@serie", serie);
                    verificarNumero.Parameters.AddWithValue("@ambiente", (int)ambiente);
                    var parametroNumero = verificarNumero.Parameters.Add("@numero", MySqlDbType.Int32);
                    // The parameter object is reused and only its value changes between rounds.
                    // The loop ends at the first number with no row.
                    while (true)
                    {
                        parametroNumero.Value = proximoNumero;
                        if (Convert.ToInt32(verificarNumero.ExecuteScalar()) == 0) break;
                        proximoNumero++;
                    }
                }

                // ultima_nota is written too, so it mirrors the last number reserved by whichever
                // environment ran last.
                using (var salvar = new MySqlCommand($"UPDATE config_fiscal SET {colunaUltimaNota}=@n, ultima_nota=@n WHERE id=1", con.con, transacao))
                {
                    salvar.Parameters.AddWithValue("@n", proximoNumero);
                    salvar.ExecuteNonQuery();
                }
                using var reservar = new MySqlCommand(@"
INSERT INTO nfce_numeracao
    (serie, numero, id_venda, status, ambiente, data_reserva, data_atualizacao)
VALUES
    (@serie, @numero, @idVenda, 'RESERVADA', @ambiente, NOW(), NOW())", con.con, transacao);
                reservar.Parameters.AddWithValue("@serie", serie);
                reservar.Parameters.AddWithValue("@numero", proximoNumero);
                reservar.Parameters.AddWithValue("@idVenda", idVenda);
                reservar.Parameters.AddWithValue("@ambiente", (int)ambiente);
                reservar.ExecuteNonQuery();
                // Commit happens only after the reservation row is inserted, so a counter never
                // advances without its reservation row.
                transacao.Commit();
                return proximoNumero;
            }
            catch
            {
                transacao.Rollback();
                throw;
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Moves a reserved number to a new status. A number or series of 0 makes it a no-op, which
        /// is how failures before reservation pass through. An empty key or protocol keeps the
        /// stored value. The reason is cut to 500 characters, and a blank reason becomes NULL.
        /// Errors are logged and swallowed so the caller's flow continues.
        /// </summary>
        private void AtualizarNumeracaoNfce(int numero, int serie, TipoAmbiente ambiente, string status, string chave, string protocolo, string motivo)
        {
            if (numero <= 0 || serie <= 0) return;
            try
            {
                con.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(con.con);
                using var cmd = new MySqlCommand(@"
UPDATE nfce_numeracao
SET status = @status,
    chave_nfe = COALESCE(NULLIF(@chave, ''), chave_nfe),
    protocolo = COALESCE(NULLIF(@protocolo, ''), protocolo),
    motivo = @motivo,
    data_atualizacao = NOW()
WHERE serie = @serie
  AND numero = @numero
  AND ambiente = @ambiente", con.con);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.Parameters.AddWithValue("@chave", string.IsNullOrWhiteSpace(chave) ? string.Empty : chave.Trim());
                cmd.Parameters.AddWithValue("@protocolo", string.IsNullOrWhiteSpace(protocolo) ? string.Empty : protocolo.Trim());
                cmd.Parameters.AddWithValue("@motivo", string.IsNullOrWhiteSpace(motivo) ? (object)DBNull.Value : (motivo.Length <= 500 ? motivo : motivo.Substring(0, 500)));
                cmd.Parameters.AddWithValue("@serie", serie);
                cmd.Parameters.AddWithValue("@numero", numero);
                cmd.Parameters.AddWithValue("@ambiente", (int)ambiente);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("NfceService.AtualizarNumeracaoNfce", ex);
            }
            finally { con.FecharConexao(); }
        }

        private void AtualizarUltimoNumeroNota(int n)
        {
            con.AbrirConexao();
            var cmd = new MySqlCommand("UPDATE config_fiscal SET ultima_nota=GREATEST(IFNULL(ultima_nota, 0), @n) WHERE id=1", con.con);
            cmd.Parameters.AddWithValue("@n", n);
            cmd.ExecuteNonQuery();
            con.FecharConexao();
        }

        /// <summary>
        /// Writes key and protocol onto the sale. The status becomes CONTINGENCIA when the protocol
        /// is the CONTINGENCIA_OFFLINE marker and AUTORIZADA otherwise. EmitirVendaRegistrada reads
        /// these columns to refuse a second emission, and the offline sync selects on them.
        /// </summary>
        private void SalvarChaveEProtocoloNaVenda(long idVenda, string chave, string protocolo)
        {
            con.AbrirConexao();
            var cmd = new MySqlCommand(@"
UPDATE vendas
SET chave_nfe = @c,
    protocolo_nfe = @p,
    nfce_status = CASE WHEN @p = 'CONTINGENCIA_OFFLINE' THEN 'CONTINGENCIA' ELSE 'AUTORIZADA' END
WHERE id = @id", con.con);
            cmd.Parameters.AddWithValue("@c", chave);
            cmd.Parameters.AddWithValue("@p", protocolo);
            cmd.Parameters.AddWithValue("@id", idVenda);
            cmd.ExecuteNonQuery();
            con.FecharConexao();
        }

        /// <summary>
        /// Shares the receipt through WhatsApp by opening a prefilled chat link with the system's
        /// default handler, after copying the receipt image to the clipboard. The phone keeps only
        /// digits. Fewer than 10 digits warns and stops; 10 or 11 digits get the 55 country prefix;
        /// longer numbers are used as typed. Without a QR code, nothing is sent.
        /// </summary>
        private static void EnviarCupomWhatsApp(NFe.Classes.nfeProc proc, string telefoneCliente, string nomeTela, string nomeFantasia, string cpfCliente)
        {
            if (proc == null) return;
            if (string.IsNullOrEmpty(telefoneCliente)) return;

            // Sanitiza o telefone (tira parênteses, hifens e espaços)
            string foneLimpo = new string(telefoneCliente.Where(char.IsDigit).ToArray());
            if (foneLimpo.Length < 10)
            {
                MensagemBox.Show("Informe um celular válido com DDD para enviar o cupom.", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Adiciona o 55 (DDI do Brasil) caso o usuário tenha digitado apenas o DDD + Celular
            if (foneLimpo.Length == 10 || foneLimpo.Length == 11)
            {
                foneLimpo = "55" + foneLimpo;
            }

            // The QR code text also serves as the consultation link in the message.
            string urlQrCode = proc?.NFe?.infNFeSupl?.qrCode ?? "";

            // Se a NFC-e não foi autorizada, não tem QR Code pra mandar, aborta com educação
            if (string.IsNullOrEmpty(urlQrCode)) return;

            // Copied before the chat opens so the image is ready to paste; a copy failure does not
            // stop the link.
            CopiarImagemCupomFiscalParaAreaTransferencia(proc, nomeTela, cpfCliente);

            // Captura o valor total da compra no XML assinado para embutir bonitinho na mensagem
            string valorVendaMsg = proc?.NFe?.infNFe?.total?.ICMSTot?.vNF.ToString("C2") ?? "R$ 0,00";

            // Monta a mensagem fidelizada em ASCII/UTF-8 seguro
            string nomeCli = string.IsNullOrEmpty(nomeTela) ? "Cliente" : nomeTela.Trim();
            string lojaNome = string.IsNullOrEmpty(nomeFantasia) ? "Nossa Loja" : nomeFantasia.Trim();

            // The message and the phone are URL-escaped into the query of a send link. Shell
            // execution hands the link to whatever the system has registered for web links.
            string mensagem = $"Olá {nomeCli}! Obrigado por comprar na *{lojaNome}*.\n\n" +
                $"Sua compra fiscal no valor de *{valorVendaMsg}* foi autorizada.\n\n" +
                $"Acesse o seu Cupom Fiscal Oficial aqui:\n{urlQrCode}\n\n" +
                $"Também preparei a imagem do cupom. Se ela não aparecer automaticamente, pressione Ctrl+V na conversa para colar.";

            // Converte a mensagem para formato de URL seguro (escapa espaços, quebras de linha e emojis corretamente)
            string urlFantasia = $"https://api.whatsapp.com/send?phone={foneLimpo}&text={Uri.EscapeDataString(mensagem)}";

            try
            {
                // Abre o link no navegador padrão do sistema que redirecionará diretamente para o WhatsApp Web/Desktop
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(urlFantasia) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao abrir WhatsApp: " + ex.Message);
            }
        }

        /// <summary>
        /// Renders the same CupomDanfeLayout into a bitmap at the configured paper width and
        /// converts it through a PNG stream into a WPF BitmapFrame. OnLoad copies the pixels, so
        /// the stream can be disposed right after. The image is then placed on the clipboard, and
        /// any error is swallowed.
        /// </summary>
        private static void CopiarImagemCupomFiscalParaAreaTransferencia(NFe.Classes.nfeProc proc, string nomeTela, string cpfTela)
        {
            try
            {
                if (proc == null) return;

                int paperWidth = ThermalPrintHelper.GetConfiguredPaperWidth();
                using Bitmap bitmap = ThermalPrintHelper.RenderDrawnReceiptBitmapForSharing(paperWidth,
                    g =>
                    {
                        var model = CriarModeloCupomFiscal(proc, nomeTela, cpfTela);
                        return CupomDanfeLayout.Draw(g, model, ThermalPrintHelper.IsCompactReceipt(), true);
                    });

                using var ms = new System.IO.MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;

                var wpfBitmap = System.Windows.Media.Imaging.BitmapFrame.Create(
                    ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

                System.Windows.Clipboard.SetImage(wpfBitmap);
            }
            catch
            {
                // Envio por WhatsApp não deve falhar por causa da cópia da imagem.
            }
        }

        /// <summary>
        /// Modal phone prompt built in code, owned by the main window when it is visible. A
        /// registered phone of 12 or 13 digits starting with 55 is prefilled without that prefix.
        /// Returns the text as typed on Enviar, and an empty string on Pular or when the window is
        /// closed.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string PedirTelefoneWhatsApp(string telefoneCadastrado = "")
        {
            string input = "";

            // Localiza o PDV principal para amarrar a janela (Rooting da interface)
            var janelaPDV = System.Windows.Application.Current?.MainWindow;

            var win = new Window
            {
                Title = "WhatsApp do Cliente",
                Width = 350,
                Height = 200,
                WindowStartupLocation = janelaPDV != null && janelaPDV.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow
            };

            if (janelaPDV != null && janelaPDV.IsVisible)
            {
                win.Owner = janelaPDV; // Prende a janela dentro do PDV, nunca esconde o PDV!
            }

            var sp = new StackPanel { Margin = new Thickness(15) };
            sp.Children.Add(new TextBlock { Text = "Deseja enviar o cupom por WhatsApp?\nDigite o celular (com DDD):", Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.Bold });
            string telefoneBase = new string((telefoneCadastrado ?? string.Empty).Where(char.IsDigit).ToArray());
            // Strips the country prefix only for lengths that match a prefixed number, so a 10- or
            // 11-digit local number is left intact.
            if (telefoneBase.StartsWith("55", StringComparison.Ordinal) && telefoneBase.Length is 12 or 13)
                telefoneBase = telefoneBase.Substring(2);
            var txt = new TextBox { Text = telefoneBase, FontSize = 16, Padding = new Thickness(5) };
            sp.Children.Add(txt);

            var pnlBtns = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 15, 0, 0) };
            var btnCancelar = new Button { Content = "Pular", Width = 80, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
            btnCancelar.Click += (s, e) => { input = ""; win.DialogResult = false; };

            var btnOk = new Button { Content = "Enviar", Width = 80, Height = 30, Background = System.Windows.Media.Brushes.MediumSeaGreen, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold };
            btnOk.Click += (s, e) => { input = txt.Text; win.DialogResult = true; };

            pnlBtns.Children.Add(btnCancelar);
            pnlBtns.Children.Add(btnOk);
            sp.Children.Add(pnlBtns);
            win.Content = sp;

            // Foca o campo do telefone e seleciona o texto ao carregar
            win.Loaded += (s, e) => { txt.Focus(); txt.SelectAll(); };

            // Blocks until a button or the window's close ends the dialog, so input holds the
            // final choice.
            win.ShowDialog();
            return input;
        }

        // Método auxiliar para encontrar a pasta dos schemas da SEFAZ
        private static string ObterDiretorioSchemas()
        {
            // Returns the first existing schema folder: NFCE\Schemas and then Schemas under the
            // application folder, then a fixed folder on drive C. When none exists, the error
            // lists all three so the operator knows where to copy the schemas.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidatos =
            {
                Path.Combine(baseDir, "NFCE", "Schemas"),
                Path.Combine(baseDir, "Schemas"),
                @"C:\NFCE\Schemas"
            };

            foreach (string candidato in candidatos)
                if (Directory.Exists(candidato)) return candidato;

            string caminhosVerificados = string.Join(Environment.NewLine, candidatos);
            throw new DirectoryNotFoundException("Pasta de schemas da NFC-e nao encontrada. Copie a pasta NFCE\\Schemas para a pasta do sistema ou instale os schemas em C:\\NFCE\\Schemas." + Environment.NewLine + "Caminhos verificados:" + Environment.NewLine + caminhosVerificados);
        }

        /// <summary>
        /// Same lookup, exposed to other fiscal services.
        /// </summary>
        internal static string ObterDiretorioSchemasFiscal()
        {
            return ObterDiretorioSchemas();
        }


        /// <summary>
        /// Emits the NFC-e for a saved sale under a MySQL named lock on a dedicated connection,
        /// keyed by database name and sale id. GET_LOCK with zero wait returns 1 only when the lock
        /// was acquired, so a second attempt for the same sale from any terminal is refused at
        /// once. The lock is released in finally on the same connection, because named locks belong
        /// to the session that took them.
        /// </summary>
        public bool EmitirVendaPendente(long idVenda, out string mensagemErro)
        {
            using var conexao = con.CriarConexaoSecundaria();
            conexao.Open();
            // A trava é da venda, não da aplicação: segunda janela ou segundo operador recebem recusa imediata.
            using var bloqueio = new MySqlCommand("SELECT GET_LOCK(@nome, 0)", conexao);
            string nomeTrava = $"selvinia:nfce:{conexao.Database}:{idVenda}";
            bloqueio.Parameters.AddWithValue("@nome", nomeTrava);
            object possuiTrava = bloqueio.ExecuteScalar();
            // NULL, which GET_LOCK returns on error, and 0, which means held elsewhere, both
            // refuse.
            if (possuiTrava == null || Convert.ToInt32(possuiTrava == DBNull.Value ? 0 : possuiTrava) != 1)
            {
                mensagemErro = "Já há uma emissão em andamento para esta venda. Consulte o status antes de tentar novamente.";
                return false;
            }

            try
            {
                return EmitirVendaRegistrada(idVenda, out mensagemErro);
            }
            finally
            {
                using var liberar = new MySqlCommand("SELECT RELEASE_LOCK(@nome)", conexao);
                liberar.Parameters.AddWithValue("@nome", nomeTrava);
                liberar.ExecuteScalar();
            }
        }

        /// <summary>
        /// Loads the sale, its customer and its items. It refuses cancelled sales and sales that
        /// already carry a key or protocol, rebuilds the payments from the stored amounts and hands
        /// everything to EmitirNFCe. True only means emission was started; EmitirNFCe reports its
        /// own outcome to the operator.
        /// </summary>
        private bool EmitirVendaRegistrada(long idVenda, out string mensagemErro)
        {
            mensagemErro = string.Empty;
            var vendas = new DataTable();
            var itens = new DataTable();

            try
            {
                con.AbrirConexao();
                using (var comandoVenda = new MySqlCommand(@"
SELECT v.*,
       COALESCE(c.nome, '') AS cliente_nome,
       COALESCE(NULLIF(c.cpf, ''), NULLIF(c.cnpj, ''), '') AS cliente_documento,
       COALESCE(c.telefone, '') AS cliente_telefone
FROM vendas v
LEFT JOIN cliente c ON c.id = v.id_cliente
WHERE v.id = @id
LIMIT 1", con.con))
                {
                    comandoVenda.Parameters.AddWithValue("@id", idVenda);
                    using (var adapter = new MySqlDataAdapter(comandoVenda)) adapter.Fill(vendas);
                }

                // Items come back under the column names GerarItens reads. desconto_item and
                // acrescimo_item are forced to 0, so the sale-level discount and surcharge are
                // spread over all items. The name and price stored on the sale item win over the
                // product's current values, and zero-quantity rows are left out. An empty CSOSN
                // arrives as "" and is rejected by ObterCsosnProduto.
                using (var comandoItens = new MySqlCommand(@"
SELECT
    COALESCE(p.id, iv.id_produto, 0) AS id,
    COALESCE(NULLIF(iv.nome_produto, ''), NULLIF(p.descricao, ''), CONCAT('PRODUTO ', iv.id_produto)) AS descricao,
    iv.quantidade AS qtd,
    COALESCE(iv.valor_unitario, p.preco_venda, 0) AS preco_venda,
    COALESCE(iv.subtotal, iv.quantidade * COALESCE(iv.valor_unitario, p.preco_venda, 0)) AS subtotal,
    CAST(0 AS DECIMAL(12,2)) AS desconto_item,
    CAST(0 AS DECIMAL(12,2)) AS acrescimo_item,
    COALESCE(p.codigo_barras, '') AS codigo_barras,
    COALESCE(p.ncm, '') AS ncm,
    COALESCE(p.cest, '') AS cest,
    COALESCE(p.cfop, '') AS cfop,
    COALESCE(p.unidade, '') AS unidade,
    COALESCE(p.icms_origem, '0') AS icms_origem,
    COALESCE(NULLIF(TRIM(p.csosn), ''), NULLIF(TRIM(p.icms_csosn), ''), '') AS icms_csosn
FROM itens_venda iv
LEFT JOIN produtos p ON p.id = iv.id_produto
WHERE iv.id_venda = @id
  AND COALESCE(iv.quantidade, 0) > 0
ORDER BY iv.id", con.con))
                {
                    comandoItens.Parameters.AddWithValue("@id", idVenda);
                    using (var adapter = new MySqlDataAdapter(comandoItens)) adapter.Fill(itens);
                }
            }
            catch (Exception ex)
            {
                mensagemErro = "Não foi possível carregar a venda: " + ex.Message;
                return false;
            }
            finally { con.FecharConexao(); }

            // Exactly one sale row and at least one item are required.
            if (vendas.Rows.Count != 1) { mensagemErro = "Venda não encontrada."; return false; }
            if (itens.Rows.Count == 0) { mensagemErro = "A venda não possui itens para emissão da NFC-e."; return false; }

            var venda = vendas.Rows[0];
            string status = venda["status"]?.ToString()?.Trim() ?? string.Empty;
            string chave = venda["chave_nfe"]?.ToString()?.Trim() ?? string.Empty;
            string protocolo = venda["protocolo_nfe"]?.ToString()?.Trim() ?? string.Empty;

            // Any status containing CANCEL, in any case, blocks emission.
            if (status.Contains("CANCEL", StringComparison.OrdinalIgnoreCase))
            { mensagemErro = "Não é possível emitir NFC-e para uma venda cancelada."; return false; }

            // A key or protocol means a note was already issued. Contingency sales are pointed to
            // the sync instead.
            if (!string.IsNullOrWhiteSpace(chave) || !string.IsNullOrWhiteSpace(protocolo))
            {
                mensagemErro = protocolo.Equals("CONTINGENCIA_OFFLINE", StringComparison.OrdinalIgnoreCase)
                    ? "Esta venda está em contingência. Use o botão SINCRONIZAR SEFAZ."
                    : "Esta venda já possui chave ou protocolo fiscal e não pode ser emitida novamente.";
                return false;
            }

            // Financeiro e fiscal convergem na venda: o que entrou no caixa é o que vai para a SEFAZ.
            decimal dinheiro = ValorDecimalVenda(venda, "pago_dinheiro");
            decimal pix = ValorDecimalVenda(venda, "pago_pix");
            decimal cartao = ValorDecimalVenda(venda, "pago_cartao");
            decimal troco = ValorDecimalVenda(venda, "troco");
            decimal desconto = ValorDecimalVenda(venda, "desconto");
            decimal acrescimo = ValorDecimalVenda(venda, "acrescimo");
            // Total to declare: valor_total - desconto + acrescimo, floored at 0. For example,
            // 100.00 - 10.00 + 5.00 gives 95.00.
            decimal totalVenda = Math.Max(0m, ValorDecimalVenda(venda, "valor_total") - desconto + acrescimo);
            bool fiado = Convert.ToInt32(venda["eh_fiado"] == DBNull.Value ? 0 : venda["eh_fiado"]) == 1;

            // One detPag per stored amount: cash, static PIX, and card. The card is credit when
            // tipo_cartao contains CRÉDITO or CREDITO, and debit otherwise.
            var pagamentos = new List<detPag>();
            if (dinheiro > 0) pagamentos.Add(new detPag { tPag = FormaPagamento.fpDinheiro, vPag = dinheiro });
            if (pix > 0) pagamentos.Add(new detPag { tPag = FormaPagamento.fpPagamentoInstantaneoPIXEstatico, vPag = pix });
            if (cartao > 0)
            {
                string tipoCartao = venda["tipo_cartao"]?.ToString()?.ToUpperInvariant() ?? string.Empty;
                pagamentos.Add(new detPag
                {
                    tPag = tipoCartao.Contains("CRÉDITO") || tipoCartao.Contains("CREDITO") ? FormaPagamento.fpCartaoCredito : FormaPagamento.fpCartaoDebito,
                    vPag = cartao,
                    card = new card { tpIntegra = TipoIntegracaoPagamento.TipNaoIntegrado }
                });
            }
            // Store credit for the full total is used only when nothing else was paid and the sale
            // is fiado.
            if (pagamentos.Count == 0 && fiado) pagamentos.Add(new detPag { tPag = FormaPagamento.fpCreditoEmLoja, vPag = totalVenda });
            if (pagamentos.Count == 0)
            {
                mensagemErro = "A venda não possui forma de pagamento registrada e não está marcada como fiado.";
                return false;
            }

            // The customer document keeps only digits, so EmitirNFCe receives 11 characters for a
            // CPF or 14 for a CNPJ.
            string documentoCliente = new string((venda["cliente_documento"]?.ToString() ?? string.Empty).Where(char.IsDigit).ToArray());
            string nomeCliente = venda["cliente_nome"]?.ToString()?.Trim() ?? string.Empty;
            string telefoneCliente = venda["cliente_telefone"]?.ToString()?.Trim() ?? string.Empty;
            // Marked PENDENTE before the call. Only authorization or contingency overwrite it
            // later, so a rejected or failed emission leaves the sale PENDENTE.
            AtualizarStatusNfceVenda(idVenda, "PENDENTE");
            EmitirNFCe(idVenda, itens, totalVenda, pagamentos, documentoCliente, nomeCliente, desconto, acrescimo, troco, telefoneCliente, 0, null);
            return true;
        }

        /// <summary>
        /// Ensures the nfce_status column exists with its default before updating. Unlike
        /// AtualizarNumeracaoNfce, exceptions here propagate to the caller.
        /// </summary>
        private void AtualizarStatusNfceVenda(long idVenda, string status)
        {
            try
            {
                con.AbrirConexao();
                DatabaseMigrationService.GarantirColuna(con.con, "vendas", "nfce_status", "VARCHAR(30) NOT NULL DEFAULT 'NAO_SOLICITADA'");
                using var comando = new MySqlCommand("UPDATE vendas SET nfce_status = @status WHERE id = @id", con.con);
                comando.Parameters.AddWithValue("@status", status);
                comando.Parameters.AddWithValue("@id", idVenda);
                comando.ExecuteNonQuery();
            }
            finally { con.FecharConexao(); }
        }

        private static decimal ValorDecimalVenda(DataRow row, string coluna)
        {
            return row.Table.Columns.Contains(coluna) && row[coluna] != DBNull.Value ? Convert.ToDecimal(row[coluna]) : 0m;
        }

        /// <summary>
        /// Runs the manual sync off the UI thread and shows its summary. A null result means
        /// another sync holds the lock.
        /// </summary>
        public async Task TransmitirNotasOfflineAsync()
        {
            string resultado = await Task.Run(() => TransmitirNotasOffline(false));
            MensagemBox.Show(resultado ?? "Já existe uma sincronização em andamento.", "Sincronizar SEFAZ");
        }

        /// <summary>
        /// Background entry point. It is skipped without the fiscal module, runs on a pool thread
        /// with a fresh instance, and only logs its failures.
        /// </summary>
        internal static async Task TransmitirNotasOfflineAutomaticamenteAsync()
        {
            if (!LicencaManager.ModuloFiscalLiberado)
                return;

            try
            {
                await Task.Run(() => new NfceService().TransmitirNotasOffline(true));
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("NfceService.ContingenciaAutomatica", ex);
            }
        }

        /// <summary>
        /// Selects contingency sales and passes them to TransmitirFilaContingencia under a
        /// database-wide named lock taken with zero wait. It returns null when another sync holds
        /// the lock. Automatic runs skip sales whose numbering row is REJEITADA with a reason
        /// starting "SEFAZ ", so a definite rejection is retried only by hand, while
        /// FALHA_TRANSMISSAO rows stay in the automatic queue.
        /// </summary>
        private string TransmitirNotasOffline(bool automatico)
        {
            DataTable notasPendentes = new DataTable();
            // The asynchronous open is waited on synchronously; both callers already run this
            // method inside Task.Run.
            using var conexao = con.AbrirConexaoSecundariaAsync().GetAwaiter().GetResult();

            // Esta trava é no banco, não em ConexaoAtiva: duas janelas (ou dois computadores)
            // usando o mesmo terminal/arquivo de conexão precisam disputar o mesmo recurso.
            using var bloqueio = new MySqlCommand("SELECT GET_LOCK('selvinia:pdv:nfce:contingencia', 0)", conexao);
            if (Convert.ToInt32(bloqueio.ExecuteScalar() ?? 0) != 1)
                return null;

            try
            {
                using (var comando = new MySqlCommand(@"
SELECT v.id, v.chave_nfe
FROM vendas v
WHERE v.protocolo_nfe = 'CONTINGENCIA_OFFLINE'
  AND (@automatico = 0 OR NOT EXISTS (
      SELECT 1 FROM nfce_numeracao n
      WHERE n.id_venda = v.id AND n.chave_nfe = v.chave_nfe AND n.status = 'REJEITADA'
        AND n.motivo LIKE 'SEFAZ %'
  ))
ORDER BY v.id", conexao))
                {
                    comando.Parameters.AddWithValue("@automatico", automatico ? 1 : 0);
                    using var adapter = new MySqlDataAdapter(comando);
                    adapter.Fill(notasPendentes);
                    // An empty queue returns a message, not null, so the caller does not take it
                    // for a busy lock.
                    if (notasPendentes.Rows.Count == 0) return "Nenhuma nota pendente de transmissão!";
                    return TransmitirFilaContingencia(conexao, notasPendentes, automatico);
                }
            }
            finally
            {
                using var liberar = new MySqlCommand("SELECT RELEASE_LOCK('selvinia:pdv:nfce:contingencia')", conexao);
                // Released only while the connection is open; closing the connection also ends its
                // session's named locks.
                if (conexao.State == System.Data.ConnectionState.Open)
                    liberar.ExecuteScalar();
            }
        }

        /// <summary>
        /// Resends each saved contingency XML exactly as signed, with one synchronous request per
        /// sale, and counts successes and failures into a summary. The configuration uses the
        /// offline emission type to match the stored notes, a 15-second timeout, and the company
        /// row read on the same connection.
        /// </summary>
        private static string TransmitirFilaContingencia(MySqlConnection conexao, DataTable notasPendentes, bool automatico)
        {
            DataTable empresas = new DataTable();
            using (var da = new MySqlDataAdapter("SELECT * FROM config_fiscal WHERE id = 1", conexao)) da.Fill(empresas);
            if (empresas.Rows.Count == 0)
                throw new Exception("Configurações fiscais não encontradas.");

            var empresa = empresas.Rows[0];
            var ufConfig = NfceUfConfigService.Obter(empresa["uf"]?.ToString());
            var ambiente = (TipoAmbiente)Convert.ToInt32(empresa["ambiente"]);
            ufConfig.ValidarAmbiente(ambiente);
            // Stripped the same way as during emission, so it can be compared with the emit.CNPJ
            // stored in each XML.
            var cnpj = (empresa["cnpj"]?.ToString() ?? string.Empty).Replace(".", "").Replace("/", "").Replace("-", "").Trim();
            var certificado = FiscalCertificateService.Resolve(empresa);

            // Os XMLs transmitidos em contingência continuam referenciando tpEmis=9.
            // tpEmis=1 serviria para autorizar uma nota nova, não para recuperar a já emitida.
            var config = new ConfiguracaoServico
            {
                tpAmb = ambiente,
                tpEmis = TipoEmissao.teOffLine,
                cUF = ufConfig.Estado,
                ModeloDocumento = ModeloDocumento.NFCe,
                VersaoNFeAutorizacao = VersaoServico.Versao400,
                VersaoNfeConsultaProtocolo = VersaoServico.Versao400,
                TimeOut = 15000,
                DiretorioSchemas = ObterDiretorioSchemas(),
                DiretorioSalvarXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas"),
                Certificado = certificado.Configuration
            };

            using var servico = new ServicosNFe(config);
            int sucesso = 0, falha = 0;
            var detalhes = new List<string>();

            foreach (DataRow row in notasPendentes.Rows)
            {
                long idVenda = Convert.ToInt64(row["id"]);
                string chave = row["chave_nfe"]?.ToString() ?? string.Empty;

                // O XML é o mesmo já assinado e enviado para impressão; o sistema não cria
                // uma segunda nota nem recalcula QR Code/assinatura para a contingência.
                string arquivoXml = ProcurarXmlContingencia(chave);
                // A missing file counts as a failure without any database write, so the sale stays
                // in the queue.
                if (!File.Exists(arquivoXml))
                {
                    falha++;
                    detalhes.Add($"Venda {idVenda}: XML de contingência não encontrado para a chave {chave}.");
                    continue;
                }

                try
                {
                    // The stored nfeProc is parsed back and compared with the current environment,
                    // state, offline emission type, model, key and issuer CNPJ. Any mismatch skips
                    // the note without sending it or recording anything.
                    NFe.Classes.NFe nfeOriginal = DFe.Utils.FuncoesXml.XmlStringParaClasse<nfeProc>(File.ReadAllText(arquivoXml), false).NFe;
                    var ideOriginal = nfeOriginal.infNFe.ide;
                    if (ideOriginal.tpAmb != ambiente || ideOriginal.cUF != ufConfig.Estado
                        || ideOriginal.tpEmis != TipoEmissao.teOffLine || ideOriginal.mod != ModeloDocumento.NFCe
                        || nfeOriginal.infNFe.Id != "NFe" + chave || nfeOriginal.infNFe.emit.CNPJ != cnpj)
                    {
                        falha++;
                        detalhes.Add($"Venda {idVenda}: o XML não corresponde à configuração fiscal atual.");
                        continue;
                    }

                    var retorno = servico.NFeAutorizacao(1, NFe.Classes.Servicos.Tipos.IndicadorSincronizacao.Sincrono, new List<NFe.Classes.NFe> { nfeOriginal });
                    // cStat comes from the protocol when present, otherwise from the batch reply.
                    var protocolo = retorno.Retorno.protNFe;
                    // O retorno da autorização costuma expor cStat diretamente no lote; o infProt pode vir nulo.
                    int cStat = protocolo?.infProt?.cStat ?? retorno.Retorno.cStat;
                    string xMotivo = protocolo?.infProt?.xMotivo ?? retorno.Retorno.xMotivo ?? string.Empty;

                    // Duplicidade SEFAZ 539/204 é a mesma chave já autorizada anteriormente por esta mesma venda.
                    // Antes de marcar como rejeitada, confirma por consulta. Só concilia se houver protocolo válido.
                    if (cStat == 204 || cStat == 539)
                    {
                        // Duplicate status: the protocol is fetched with a consultation service
                        // built from the same config, with tpEmis switched to normal. The finally
                        // sets it back to offline for the remaining notes. A 100 or 150
                        // consultation result becomes the outcome. 217 leaves the duplicate status
                        // in place. Any other result throws into the catch for this note.
                        config.tpEmis = TipoEmissao.teNormal;
                        try
                        {
                            using (var servicoConsulta = new ServicosNFe(config))
                            {
                                var consulta = servicoConsulta.NfeConsultaProtocolo(chave).Retorno;
                                protocolo = consulta.protNFe;
                                if (protocolo?.infProt?.cStat == 100 || protocolo?.infProt?.cStat == 150)
                                {
                                    cStat = protocolo.infProt.cStat;
                                    xMotivo = protocolo.infProt.xMotivo ?? xMotivo;
                                }
                                else if (consulta.cStat != 217)
                                    throw new InvalidOperationException($"Consulta da NFC-e: {consulta.cStat} - {consulta.xMotivo}");
                            }
                        }
                        finally { config.tpEmis = TipoEmissao.teOffLine; }
                    }

                    // Accepted only with a protocol for this exact key and a non-empty nProt. Then
                    // procNFe is saved, and the numbering row and the sale are updated in one
                    // transaction.
                    if (cStat == 100 || cStat == 150)
                    {
                        if (protocolo?.infProt?.chNFe != chave || string.IsNullOrWhiteSpace(protocolo.infProt.nProt))
                            throw new InvalidOperationException("A SEFAZ não retornou um protocolo válido para a chave.");

                        SalvarXmlAutorizado(nfeOriginal, protocolo, chave);
                        RegistrarRetornoContingencia(conexao, idVenda, chave, "AUTORIZADA", protocolo.infProt.nProt, xMotivo);
                        sucesso++;
                    }
                    else
                    {
                        // The listed codes, and answers without a protocol other than duplicates,
                        // are recorded as FALHA_TRANSMISSAO and remain in the automatic queue.
                        // Everything else becomes REJEITADA with a reason starting "SEFAZ ", which
                        // the automatic query then excludes. In automatic mode, 108, 109 and 656
                        // stop the loop for the remaining notes.
                        bool falhaTemporaria = cStat is 103 or 104 or 105 or 106 or 108 or 109 or 656 or 999
                            || (protocolo?.infProt == null && cStat != 204 && cStat != 539);
                        RegistrarRetornoContingencia(conexao, idVenda, chave, falhaTemporaria ? "FALHA_TRANSMISSAO" : "REJEITADA", null, $"SEFAZ {cStat} - {xMotivo}");
                        falha++;
                        detalhes.Add($"Venda {idVenda}: SEFAZ {cStat} - {xMotivo}.");
                        if (automatico && (cStat == 108 || cStat == 109 || cStat == 656)) break;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions tag the note FALHA_TRANSMISSAO. In automatic mode, a
                    // communication failure stops the loop.
                    RegistrarRetornoContingencia(conexao, idVenda, chave, "FALHA_TRANSMISSAO", null, ex.Message);
                    falha++;
                    detalhes.Add($"Venda {idVenda}: {ex.Message}");
                    if (automatico && EhFalhaComunicacaoSefaz(ex)) break;
                }
            }

            // The summary lists at most eight details plus a count of the rest. Automatic runs
            // with failures also log it, and any success raises ContingenciaAutorizada.
            string msg = $"Sincronização concluída!\n\nSucesso: {sucesso} nota(s) autorizada(s).\nFalha: {falha} nota(s) pendente(s) ou rejeitada(s).";
            if (detalhes.Count > 0)
                msg += "\n\nDetalhes para suporte:\n" + string.Join("\n", detalhes.Take(8)) + (detalhes.Count > 8 ? $"\n... e mais {detalhes.Count - 8} ocorrência(s)." : string.Empty);
            if (automatico && falha > 0)
                ErroTecnicoService.Registrar("NfceService.ContingenciaAutomatica", new InvalidOperationException(msg));
            if (sucesso > 0)
                ContingenciaAutorizada?.Invoke();
            return msg;
        }

        /// <summary>
        /// Records a sync result in one transaction on the sync connection. The numbering row for
        /// this sale and key is always updated, keeping the old protocol when none is given. Only
        /// with a protocol is the sale also set to AUTORIZADA, guarded by protocolo_nfe still being
        /// CONTINGENCIA_OFFLINE. motivo must not be null, since its length is read.
        /// </summary>
        private static void RegistrarRetornoContingencia(MySqlConnection conexao, long idVenda, string chave, string status, string protocolo, string motivo)
        {
            using var transacao = conexao.BeginTransaction();
            using var cmd = new MySqlCommand(@"
UPDATE nfce_numeracao
SET status = @status, protocolo = COALESCE(@protocolo, protocolo), motivo = @motivo, data_atualizacao = NOW()
WHERE id_venda = @venda AND chave_nfe = @chave", conexao, transacao);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@protocolo", (object)protocolo ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@motivo", motivo.Length > 500 ? motivo.Substring(0, 500) : motivo);
            cmd.Parameters.AddWithValue("@venda", idVenda);
            cmd.Parameters.AddWithValue("@chave", chave);
            cmd.ExecuteNonQuery();
            if (protocolo != null)
            {
                // The same command and its parameters are reused for the second statement inside
                // the same transaction.
                cmd.CommandText = @"UPDATE vendas SET protocolo_nfe = @protocolo, nfce_status = 'AUTORIZADA'
WHERE id = @venda AND chave_nfe = @chave AND protocolo_nfe = 'CONTINGENCIA_OFFLINE'";
                cmd.ExecuteNonQuery();
            }
            transacao.Commit();
        }

        private static string ProcurarXmlAutorizado(string chave)
        {
            chave = new string((chave ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(chave)) return string.Empty;
            string raiz = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas");
            if (!Directory.Exists(raiz)) return string.Empty;
            string nomeProcNFe = chave + "-procNFe.xml";
            string arquivoMesAtual = Path.Combine(Path.Combine(raiz, DateTime.Now.ToString("yyyy_MM")), nomeProcNFe);
            if (File.Exists(arquivoMesAtual)) return arquivoMesAtual;
            return Directory.EnumerateFiles(raiz, nomeProcNFe, SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Finds "&lt;key&gt;-contingencia.xml" anywhere under XML_Saidas, whichever month folder
        /// holds it. The key is reduced to digits. An empty key or a missing root returns an empty
        /// path, which File.Exists then rejects.
        /// </summary>
        private static string ProcurarXmlContingencia(string chave)
        {
            chave = new string((chave ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(chave)) return string.Empty;
            string raiz = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas");
            if (!Directory.Exists(raiz)) return string.Empty;
            string nomeContingencia = chave + "-contingencia.xml";
            return Directory.EnumerateFiles(raiz, nomeContingencia, SearchOption.AllDirectories).FirstOrDefault() ?? string.Empty;
        }
    }
}
