/*
 * Exercises the fiscal services end to end against the test database and the SEFAZ service reached
 * through ServicosNFe, whose static PastaEstado and Inacessivel the tests set. CenarioFiscal does
 * the one-time setup: state folder, two self-signed A1 certificates, schema and the config_fiscal
 * row. It also creates sales, signs NF-e/NFC-e documents and authorises them. The program's
 * licence starts with both fiscal modules off; tests needing them switch them on through
 * CenarioFiscal.Licenca and switch them off again in finally, so the gate tests still see them
 * closed. Certificate and UF tests touch no database and run outside the "banco" collection.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DFe.Classes.Entidades;
using DFe.Classes.Flags;
using MySqlConnector;
using NFe.Classes.Informacoes;
using NFe.Classes.Informacoes.Destinatario;
using NFe.Classes.Informacoes.Emitente;
using NFe.Classes.Informacoes.Identificacao;
using NFe.Classes.Informacoes.Identificacao.Tipos;
using NFe.Classes.Informacoes.Total;
using NFe.Servicos;
using NFe.Utils;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Fiscal;

/// <summary>
/// The company's fiscal setup as a shop would have it: config_fiscal id=1 with an A1 certificate
/// the test makes itself (CNPJ in the subject, as FiscalCertificateService requires). The licence
/// is left as the program holds it (none: the fiscal and NF-e 55 modules blocked) unless a test
/// sets the modules for its own process (Licenca).
/// </summary>
internal static class CenarioFiscal
{
    /// <summary>
    /// The shop's CNPJ, which is also the valid CNPJ of the document rules test. It goes into the
    /// shop certificate's subject and the config_fiscal row.
    /// </summary>
    public const string Cnpj = "11222333000181";
    /// <summary>
    /// The supplier's CNPJ. Its certificate issues the purchase NF-e sent to the shop, and the
    /// certificate test uses it as a CNPJ that doesn't match.
    /// </summary>
    public const string CnpjFornecedor = "11444777000161";
    /// <summary>
    /// Each pfx file made here is protected with this password, and config_fiscal stores it
    /// alongside the shop certificate path.
    /// </summary>
    public const string Senha = "senha-teste";
    private static readonly object Trava = new();
    private static bool pronto;
    /// <summary>
    /// Each signed document takes the next number with Interlocked.Increment, so the first is 2 and
    /// parallel callers never share an nNF within one process.
    /// </summary>
    private static long proximoNumero = 1;
    /// <summary>
    /// Empty until Preparar runs; tests that sign or authorise must call Preparar first.
    /// </summary>
    public static string ArquivoCertificado { get; private set; } = "";
    public static string ArquivoCertificadoFornecedor { get; private set; } = "";

    /// <summary>
    /// Runs its setup once per process; every later call returns at the flag check.
    /// </summary>
    public static void Preparar()
    {
        // The lock makes parallel test classes wait for one setup instead of each creating
        // certificates and rewriting config_fiscal.
        lock (Trava)
        {
            if (pronto) return;
            // The SEFAZ stand-in keeps its state in a fresh folder per run.
            ServicosNFe.PastaEstado = Path.Combine(Path.GetTempPath(), "pdv-sefaz-" + Guid.NewGuid().ToString("N"));
            ArquivoCertificado = CriarCertificado("LOJA TESTE LTDA", Cnpj, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            ArquivoCertificadoFornecedor = CriarCertificado("FORNECEDOR TESTE SA", CnpjFornecedor, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

            // The schema is ensured first, because the DELETE and INSERT below need config_fiscal
            // to exist.
            var con = new Conexao();
            con.AbrirConexao();
            try { DatabaseMigrationService.GarantirEstruturaBase(con.con!); }
            finally { con.FecharConexao(); }

            // Clearing the table leaves id 1 as the only fiscal setup the services can read.
            BancoFixture.Executar("DELETE FROM config_fiscal");
            // Only the CNPJ, certificate path and password are parameters; the address and CSC
            // values are fixed text.
            BancoFixture.Executar(@"INSERT INTO config_fiscal (id, cnpj, razao_social, nome_fantasia, inscricao_estadual, cep, logradouro, numero,
bairro, cidade, uf, cod_ibge, certificado_caminho, certificado_senha, csc_id, csc_token, ambiente, serie, crt)
VALUES (1, @cnpj, 'LOJA TESTE LTDA', 'LOJA TESTE', '123456789', '01001000', 'RUA DAS FLORES', '100', 'CENTRO', 'SAO PAULO', 'SP', '3550308',
@arquivo, @senha, '000001', 'CSC-TESTE-123', 2, 1, 1)",
                ("@cnpj", Cnpj), ("@arquivo", ArquivoCertificado), ("@senha", Senha));
            // The flag is set last, so an exception above leaves it false and the next call
            // repeats the whole setup.
            pronto = true;
        }
    }

    /// <summary>The test's own process sets the licence modules for itself (the program's check stays as it is).</summary>
    public static void Licenca(bool liberada)
    {
        // Both module flags are set together through reflection; null is the target because the
        // properties are static.
        typeof(LicencaManager).GetProperty(nameof(LicencaManager.ModuloFiscalLiberado))!.SetValue(null, liberada);
        typeof(LicencaManager).GetProperty(nameof(LicencaManager.ModuloNfe55Liberado))!.SetValue(null, liberada);
    }

    /// <summary>A self-signed A1 file (pfx) with the CNPJ in the subject, as the CAs issue them.</summary>
    public static string CriarCertificado(string nome, string cnpj, DateTimeOffset inicio, DateTimeOffset fim)
    {
        // The CN is written as name, colon and CNPJ, which is where FiscalCertificateService looks
        // for the CNPJ.
        using var rsa = RSA.Create(2048);
        var pedido = new CertificateRequest($"CN={nome}:{cnpj}, O={nome}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificado = pedido.CreateSelfSigned(inicio, fim);
        var arquivo = Path.Combine(Path.GetTempPath(), "pdv-a1-" + Guid.NewGuid().ToString("N") + ".pfx");
        // The pfx is exported with the shared password under a unique temp name, so each call
        // yields its own file.
        File.WriteAllBytes(arquivo, certificado.Export(X509ContentType.Pfx, Senha));
        return arquivo;
    }

    /// <summary>A sale of two units of a CSOSN 102 product, paid in cash, as the checkout stores it.</summary>
    public static long CriarVenda(string status = "Concluida", decimal pagoDinheiro = 20m)
    {
        // The INSERT and SELECT LAST_INSERT_ID() run as one command, so Executar returns the new
        // id on the same connection.
        var idProduto = Convert.ToInt64(BancoFixture.Executar(@"INSERT INTO produtos (descricao, preco_venda, codigo_barras, ncm, cfop, unidade, icms_origem, csosn, cst_pis, cst_cofins)
VALUES ('REFRIGERANTE LATA', 10.00, '7891234567895', '22021000', '5102', 'UN', 0, '102', '49', '49'); SELECT LAST_INSERT_ID();"));
        // The total is always 20; pagoDinheiro 0 gives a sale with no payment recorded.
        var idVenda = Convert.ToInt64(BancoFixture.Executar(@"INSERT INTO vendas (valor_total, pago_dinheiro, status)
VALUES (20.00, @dinheiro, @status); SELECT LAST_INSERT_ID();", ("@dinheiro", pagoDinheiro), ("@status", status)));
        // One item line of 2 × 10.00 = 20.00, matching the sale total.
        BancoFixture.Executar(@"INSERT INTO itens_venda (id_venda, id_produto, nome_produto, quantidade, valor_unitario, subtotal)
VALUES (@venda, @produto, 'REFRIGERANTE LATA', 2, 10.00, 20.00)", ("@venda", idVenda), ("@produto", idProduto));
        return idVenda;
    }

    /// <summary>
    /// A document as its issuer sends it to SEFAZ, built and signed by the test with the
    /// NFe library's own API (the program's emission is behind the licence).
    /// </summary>
    public static NFe.Classes.NFe Documento(ModeloDocumento modelo, TipoEmissao tpEmis, string cnpjEmitente, string arquivoCertificado, string? cnpjDestinatario = null)
    {
        // dhCont and xJust are filled only for offline contingency. The recipient is left out when
        // no CNPJ is given, as for an NFC-e to a consumer.
        var nfe = new NFe.Classes.NFe
        {
            infNFe = new infNFe
            {
                versao = "4.00",
                ide = new ide
                {
                    cUF = Estado.SP, natOp = "VENDA", mod = modelo, serie = 1, nNF = Interlocked.Increment(ref proximoNumero),
                    dhEmi = DateTimeOffset.Now, tpNF = TipoNFe.tnSaida, cMunFG = 3550308,
                    tpImp = modelo == ModeloDocumento.NFCe ? TipoImpressao.tiNFCe : TipoImpressao.tiRetrato,
                    tpEmis = tpEmis, tpAmb = TipoAmbiente.Homologacao, finNFe = FinalidadeNFe.fnNormal, verProc = "1.0", cNF = "12345678",
                    dhCont = tpEmis == TipoEmissao.teOffLine ? DateTimeOffset.Now : null,
                    xJust = tpEmis == TipoEmissao.teOffLine ? "Falha de comunicacao com a SEFAZ no momento da venda." : null
                },
                emit = new emit
                {
                    CNPJ = cnpjEmitente, xNome = "EMITENTE " + cnpjEmitente, IE = "123456789", CRT = CRT.SimplesNacional,
                    enderEmit = new enderEmit { xLgr = "RUA DAS FLORES", nro = "100", xBairro = "CENTRO", cMun = 3550308, xMun = "SAO PAULO", UF = Estado.SP, CEP = "01001000" }
                },
                dest = cnpjDestinatario == null ? null : new dest(VersaoServico.Versao400)
                {
                    CNPJ = cnpjDestinatario, xNome = "LOJA TESTE LTDA", indIEDest = indIEDest.ContribuinteICMS, IE = "123456789",
                    enderDest = new enderDest { xLgr = "RUA DAS FLORES", nro = "100", xBairro = "CENTRO", cMun = 3550308, xMun = "SAO PAULO", UF = "SP", CEP = "01001000" }
                },
                total = new total { ICMSTot = new ICMSTot { vProd = 20m, vNF = 20m } }
            }
        };
        // Signing uses the certificate file given. The returned document's infNFe.Id is "NFe"
        // followed by the 44-digit access key, hence the Substring(3) calls elsewhere.
        return NFe.Utils.NFe.ExtNFe.Assina(nfe, Configuracao(modelo, arquivoCertificado));
    }

    /// <summary>The issuer sends the document and SEFAZ (the stand-in) authorises it; returns key and protocol.</summary>
    public static (string chave, string protocolo) Autorizar(NFe.Classes.NFe nfe, string arquivoCertificado)
    {
        // The configuration follows the document's own model, so an NF-e and an NFC-e go to their
        // matching services.
        using var sefaz = new ServicosNFe(Configuracao(nfe.infNFe.ide.mod, arquivoCertificado));
        var retorno = sefaz.NFeAutorizacao(1, NFe.Classes.Servicos.Tipos.IndicadorSincronizacao.Sincrono, new List<NFe.Classes.NFe> { nfe });
        // The returned status is expected to be 100, the authorised status. Any other status fails
        // the calling test here rather than later.
        Assert.Equal(100, retorno.Retorno.protNFe.infProt.cStat);
        return (nfe.infNFe.Id.Substring(3), retorno.Retorno.protNFe.infProt.nProt);
    }

    /// <summary>
    /// Always homologation in SP with an A1 file and the shared password; only the model and the
    /// certificate vary.
    /// </summary>
    private static ConfiguracaoServico Configuracao(ModeloDocumento modelo, string arquivoCertificado) => new()
    {
        tpAmb = TipoAmbiente.Homologacao, cUF = Estado.SP, ModeloDocumento = modelo,
        Certificado = new DFe.Utils.ConfiguracaoCertificado { TipoCertificado = DFe.Utils.TipoCertificado.A1Arquivo, Arquivo = arquivoCertificado, Senha = Senha }
    };

    /// <summary>
    /// Recomputed on each read as XML_Saidas under the base directory, with the current year and
    /// month joined by an underscore.
    /// </summary>
    public static string PastaSaidas => Path.Combine(AppContext.BaseDirectory, "XML_Saidas", DateTime.Now.ToString("yyyy_MM"));
}

/// <summary>What the program does with the licence it has here (none): the fiscal jobs stop at the gate.</summary>
[Collection("banco")]
public class PortaoLicencaFiscalTests
{
    [Fact]
    public void NfeModelo55SemModuloNaoReservaNemCancela()
    {
        CenarioFiscal.Preparar();
        // Relies on every test that switches the licence on resetting it in finally.
        Assert.False(LicencaManager.ModuloNfe55Liberado);
        var idVenda = CenarioFiscal.CriarVenda();
        // An NF-e authorised while the module was licensed (the row as Emitir leaves it).
        var idDocumento = Convert.ToInt64(BancoFixture.Executar(@"INSERT INTO nfe_saida (id_venda, numero, serie, ambiente, status, chave_acesso, protocolo, natureza_operacao)
VALUES (@venda, 777001, 1, 2, 'AUTORIZADA', @chave, '135000000000001', 'VENDA'); SELECT LAST_INSERT_ID();", ("@venda", idVenda), ("@chave", "35" + new string('1', 42))));
        var servico = new NfeModelo55Service();

        var emissao = servico.Emitir(idVenda, new NfeModelo55OpcoesEmissao());
        var cancelamento = servico.Cancelar(idDocumento, "Venda desfeita a pedido do cliente");
        var prontidao = servico.VerificarProntidao(idVenda);

        Assert.False(emissao.Sucesso);
        Assert.Contains("não está liberada", emissao.Mensagem);
        // The count is still one, so the refused Emitir added no nfe_saida row and reserved no
        // number.
        Assert.Equal(1L, Convert.ToInt64(BancoFixture.Executar("SELECT COUNT(*) FROM nfe_saida WHERE id_venda = @v", ("@v", idVenda))));
        Assert.False(cancelamento.Sucesso);
        Assert.Contains("plano fiscal", cancelamento.Mensagem);
        // Status and cancellation XML are unchanged, so the refused Cancelar wrote nothing.
        Assert.Equal("AUTORIZADA", BancoFixture.Executar("SELECT status FROM nfe_saida WHERE id = @id", ("@id", idDocumento)));
        Assert.Equal(DBNull.Value, BancoFixture.Executar("SELECT xml_cancelamento FROM nfe_saida WHERE id = @id", ("@id", idDocumento)));
        Assert.False(prontidao.Pronto);
    }

    /// <summary>
    /// EmitirVendaPendente (closing of the month, last sales) refuses a sale before it reaches
    /// EmitirNFCe and its licence check; a refused sale is not marked PENDENTE.
    /// </summary>
    [Fact]
    public void EmissaoDeVendaPendenteRecusaVendaQueNaoPodeTerNota()
    {
        CenarioFiscal.Preparar();
        var servico = new NfceService();
        var cancelada = CenarioFiscal.CriarVenda(status: "Cancelada");
        var emitida = CenarioFiscal.CriarVenda();
        // A sale holding a key and protocol counts as already issued.
        BancoFixture.Executar("UPDATE vendas SET chave_nfe = @c, protocolo_nfe = '135000000000002' WHERE id = @v", ("@c", "35" + new string('2', 42)), ("@v", emitida));
        var emContingencia = CenarioFiscal.CriarVenda();
        // A key with CONTINGENCIA_OFFLINE as protocol is refused with a pointer to the SEFAZ sync
        // instead.
        BancoFixture.Executar("UPDATE vendas SET chave_nfe = @c, protocolo_nfe = 'CONTINGENCIA_OFFLINE' WHERE id = @v", ("@c", "35" + new string('3', 42)), ("@v", emContingencia));
        var semPagamento = CenarioFiscal.CriarVenda(pagoDinheiro: 0m);

        Assert.False(servico.EmitirVendaPendente(cancelada, out var mensagemCancelada));
        Assert.Contains("cancelada", mensagemCancelada);
        Assert.False(servico.EmitirVendaPendente(emitida, out var mensagemEmitida));
        Assert.Contains("já possui chave ou protocolo", mensagemEmitida);
        Assert.False(servico.EmitirVendaPendente(emContingencia, out var mensagemContingencia));
        Assert.Contains("SINCRONIZAR SEFAZ", mensagemContingencia);
        Assert.False(servico.EmitirVendaPendente(semPagamento, out var mensagemSemPagamento));
        Assert.Contains("forma de pagamento", mensagemSemPagamento);
        // long.MaxValue stands for a sale id that doesn't exist.
        Assert.False(servico.EmitirVendaPendente(long.MaxValue, out var mensagemInexistente));
        Assert.Equal("Venda não encontrada.", mensagemInexistente);
        // None of the four refused sales was left marked PENDENTE.
        Assert.Equal(0L, Convert.ToInt64(BancoFixture.Executar("SELECT COUNT(*) FROM vendas WHERE id IN (@a, @b, @c, @d) AND nfce_status = 'PENDENTE'",
            ("@a", cancelada), ("@b", emitida), ("@c", emContingencia), ("@d", semPagamento))));
    }
}

/// <summary>NF-e 55 of a sale to a customer, as the NF-e 55 window issues and cancels it (the module licensed).</summary>
[Collection("banco")]
public class NfeModelo55Tests
{
    [Fact]
    public void EmiteNumeraECancelaNfeDeUmaVenda()
    {
        CenarioFiscal.Preparar();
        // The licence is switched on only inside the try; finally switches it off even if an
        // assertion fails.
        CenarioFiscal.Licenca(true);
        try
        {
            var servico = new NfeModelo55Service();
            var idCliente = Convert.ToInt32(BancoFixture.Executar(@"INSERT INTO cliente (nome, cpf, cep, `end`, endereco_numero, bairro, cidade, estado, cod_ibge, indicador_ie)
VALUES ('MARIA DA SILVA', '52998224725', '01310100', 'AVENIDA PAULISTA', '1000', 'BELA VISTA', 'SAO PAULO', 'SP', '3550308', 9); SELECT LAST_INSERT_ID();"));
            // Each call creates a new sale and links the customer to it as recipient; the CPF used
            // is the valid one from the document rules test.
            long VendaParaCliente()
            {
                var idVenda = CenarioFiscal.CriarVenda();
                servico.VincularClienteVenda(idVenda, idCliente);
                return idVenda;
            }

            var emissao = servico.Emitir(VendaParaCliente(), new NfeModelo55OpcoesEmissao());

            Assert.True(emissao.Sucesso, emissao.Mensagem);
            Assert.Equal("AUTORIZADA", BancoFixture.Executar("SELECT status FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento)));
            // The protocol returned by Emitir must also appear inside the XML stored on the row.
            Assert.Contains("<nProt>" + emissao.Protocolo + "</nProt>", (string)BancoFixture.Executar("SELECT xml_documento FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento))!);
            // The authorised XML is written under XML_Saidas/NFe55 in the month folder, named by
            // key plus "-procNFe.xml".
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "XML_Saidas", "NFe55", DateTime.Now.ToString("yyyy_MM"), emissao.ChaveAcesso + "-procNFe.xml")));

            var segunda = servico.Emitir(VendaParaCliente(), new NfeModelo55OpcoesEmissao());
            Assert.True(segunda.Sucesso, segunda.Mensagem);
            // In the 44-digit key, 2 + 4 + 14 + 2 + 3 = 25 digits come before the 9-digit nNF, so
            // Substring(25, 9) is the number. The second NF-e must be the first plus one.
            Assert.Equal(long.Parse(emissao.ChaveAcesso.Substring(25, 9)) + 1, long.Parse(segunda.ChaveAcesso.Substring(25, 9)));

            // The 8-character justification "Desistiu" is refused and the status stays AUTORIZADA.
            Assert.False(servico.Cancelar(emissao.IdDocumento, "Desistiu").Sucesso);
            Assert.Equal("AUTORIZADA", BancoFixture.Executar("SELECT status FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento)));
            var cancelamento = servico.Cancelar(emissao.IdDocumento, "Venda desfeita a pedido do cliente");
            Assert.True(cancelamento.Sucesso, cancelamento.Mensagem);
            Assert.Equal("CANCELADA", BancoFixture.Executar("SELECT status FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento)));
            // The stored cancellation XML is the processed event (procEventoNFe).
            Assert.Contains("<procEventoNFe", (string)BancoFixture.Executar("SELECT xml_cancelamento FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento))!);
            // Cancelling an already cancelled NF-e fails.
            Assert.False(servico.Cancelar(emissao.IdDocumento, "Venda desfeita a pedido do cliente").Sucesso);
        }
        finally { CenarioFiscal.Licenca(false); }
    }
}

/// <summary>
/// An NFC-e left in offline contingency (tpEmis 9, signed, its XML under XML_Saidas/.../Contingencia
/// and the sale marked CONTINGENCIA_OFFLINE), as EmitirNFCe leaves it when SEFAZ can't be reached.
/// </summary>
[Collection("banco")]
public class ContingenciaNfceTests
{
    [Fact]
    public async Task NotaOfflineSoETransmitidaQuandoASefazResponde()
    {
        CenarioFiscal.Preparar();
        CenarioFiscal.Licenca(true);
        try
        {
            var idVenda = CenarioFiscal.CriarVenda();
            // The NFC-e is built directly in offline contingency (teOffLine), which fills dhCont
            // and xJust.
            var nfe = CenarioFiscal.Documento(ModeloDocumento.NFCe, TipoEmissao.teOffLine, CenarioFiscal.Cnpj, CenarioFiscal.ArquivoCertificado);
            var chave = nfe.infNFe.Id.Substring(3);
            var pasta = Path.Combine(CenarioFiscal.PastaSaidas, "Contingencia");
            Directory.CreateDirectory(pasta);
            // The file goes where the offline sender looks, named by key plus "-contingencia.xml",
            // and the sale is marked the same way EmitirNFCe marks it.
            File.WriteAllText(Path.Combine(pasta, chave + "-contingencia.xml"), NFe.Utils.NFe.ExtNfeProc.ObterXmlString(new NFe.Classes.nfeProc { versao = "4.00", NFe = nfe }));
            BancoFixture.Executar("UPDATE vendas SET chave_nfe = @c, protocolo_nfe = 'CONTINGENCIA_OFFLINE' WHERE id = @v", ("@c", chave), ("@v", idVenda));

            // While the service is unreachable, the transmission must leave the sale as it was.
            // Resetting the flag in finally keeps other tests from seeing an unreachable service.
            ServicosNFe.Inacessivel = true;
            try { await NfceService.TransmitirNotasOfflineAutomaticamenteAsync(); }
            finally { ServicosNFe.Inacessivel = false; }
            Assert.Equal("CONTINGENCIA_OFFLINE", BancoFixture.Executar("SELECT protocolo_nfe FROM vendas WHERE id = @v", ("@v", idVenda)));

            await NfceService.TransmitirNotasOfflineAutomaticamenteAsync();

            Assert.Equal("AUTORIZADA", BancoFixture.Executar("SELECT nfce_status FROM vendas WHERE id = @v", ("@v", idVenda)));
            // Once authorised, the placeholder protocol is replaced by a 15-digit one, and the
            // procNFe XML is written at the month folder's root.
            Assert.Matches("^\\d{15}$", (string)BancoFixture.Executar("SELECT protocolo_nfe FROM vendas WHERE id = @v", ("@v", idVenda))!);
            Assert.True(File.Exists(Path.Combine(CenarioFiscal.PastaSaidas, chave + "-procNFe.xml")));
        }
        finally { CenarioFiscal.Licenca(false); }
    }
}

/// <summary>
/// The NF-e 55 window (opened only with the module licensed; the test starts behind that opener):
/// the customer picked for a sale becomes its recipient, unless the sale already has an NF-e.
/// </summary>
[Collection("banco")]
public class DestinatarioNfeModelo55Tests
{
    [Fact]
    public void ClienteVinculadoAVendaEODestinatarioDaNfe()
    {
        // No licence call here: the window's service methods are called directly.
        CenarioFiscal.Preparar();
        var servico = new NfeModelo55Service();
        var idVenda = CenarioFiscal.CriarVenda();
        var idCliente = Convert.ToInt32(BancoFixture.Executar("INSERT INTO cliente (nome, cnpj) VALUES ('MERCADO DESTINO LTDA', '11444777000161'); SELECT LAST_INSERT_ID();"));

        servico.VincularClienteVenda(idVenda, idCliente);

        var venda = servico.CarregarVenda(idVenda);
        Assert.Equal("MERCADO DESTINO LTDA", venda.Tables["Venda"]!.Rows[0]["cliente_nome"]);
        Assert.Equal("11444777000161", venda.Tables["Venda"]!.Rows[0]["cliente_documento"]);
        Assert.Single(venda.Tables["Itens"]!.Rows);
        // ListarVendasRecentes returns a table filtered here with DataTable.Select on the sale id.
        Assert.Equal("MERCADO DESTINO LTDA", servico.ListarVendasRecentes().Select($"id = {idVenda}")[0]["cliente"]);

        // With an authorised NF-e on the sale, linking another customer must throw and leave the
        // first customer in place.
        BancoFixture.Executar(@"INSERT INTO nfe_saida (id_venda, numero, serie, ambiente, status, chave_acesso, protocolo, natureza_operacao)
VALUES (@venda, 777002, 1, 2, 'AUTORIZADA', @chave, '135000000000003', 'VENDA')", ("@venda", idVenda), ("@chave", "35" + new string('4', 42)));
        var outro = Convert.ToInt32(BancoFixture.Executar("INSERT INTO cliente (nome) VALUES ('OUTRO CLIENTE'); SELECT LAST_INSERT_ID();"));
        Assert.Contains("NF-e autorizada", Assert.Throws<InvalidOperationException>(() => servico.VincularClienteVenda(idVenda, outro)).Message);
        Assert.Equal((long)idCliente, Convert.ToInt64(BancoFixture.Executar("SELECT id_cliente FROM vendas WHERE id = @v", ("@v", idVenda))));
    }
}

/// <summary>Purchase XML by access key (the XML import window), which the program runs with no licence check.</summary>
[Collection("banco")]
public class DistribuicaoNfeTests
{
    [Fact]
    public void NotaDeFornecedorEBaixadaPelaChave()
    {
        CenarioFiscal.Preparar();
        // The supplier issues an NF-e addressed to the shop's CNPJ and it is authorised, so the
        // shop can then ask for it by key.
        var nfe = CenarioFiscal.Documento(ModeloDocumento.NFe, TipoEmissao.teNormal, CenarioFiscal.CnpjFornecedor, CenarioFiscal.ArquivoCertificadoFornecedor, cnpjDestinatario: CenarioFiscal.Cnpj);
        var (chave, protocolo) = CenarioFiscal.Autorizar(nfe, CenarioFiscal.ArquivoCertificadoFornecedor);

        // Pasted with separators, as it is printed on the DANFE. The recipient first gets the summary,
        // registers the Ciência da Operação in the environment that answered, and asks again.
        var resumo = NfeDistribuicaoService.ConsultarPorChave(string.Join(" ", Enumerable.Range(0, 11).Select(i => chave.Substring(i * 4, 4))));
        Assert.True(resumo.PossuiResumo, resumo.Motivo);
        Assert.False(resumo.XmlDisponivel);
        // The environment passed is the one reported by the summary.
        NfeDistribuicaoService.RegistrarCienciaDaOperacao(chave, resumo.AmbienteProducao);
        var resultado = NfeDistribuicaoService.ConsultarPorChave(chave);

        Assert.True(resultado.XmlDisponivel, resultado.Motivo);
        // Expected false because the authorisation ran in homologation.
        Assert.False(resultado.AmbienteProducao);
        Assert.Equal("LOJA TESTE LTDA", resultado.DestinatarioNome);
        // CaminhoXml points to the downloaded file, which must hold the key and the authorisation
        // protocol.
        var xml = File.ReadAllText(resultado.CaminhoXml!);
        Assert.Contains("NFe" + chave, xml);
        Assert.Contains("<nProt>" + protocolo + "</nProt>", xml);
    }

    [Fact]
    public void ConsultaPorChaveRecusaChaveInvalidaEInformaNaoEncontrada()
    {
        CenarioFiscal.Preparar();

        // A 43-digit key is rejected before any query is sent.
        Assert.Throws<InvalidOperationException>(() => NfeDistribuicaoService.ConsultarPorChave(new string('3', 43)));
        // A well-formed 44-digit key that was never issued gives neither summary nor XML. The test
        // expects code 137, and the AmbienteProducao flag is true.
        var desconhecida = NfeDistribuicaoService.ConsultarPorChave("35" + new string('0', 41) + "1");

        Assert.False(desconhecida.XmlDisponivel);
        Assert.False(desconhecida.PossuiResumo);
        Assert.Equal(137, desconhecida.CodigoStatus);
        Assert.True(desconhecida.AmbienteProducao);
    }

    [Fact]
    public void CienciaDaOperacaoRepetidaNaoEErroEChaveInexistenteE()
    {
        CenarioFiscal.Preparar();
        var nfe = CenarioFiscal.Documento(ModeloDocumento.NFe, TipoEmissao.teNormal, CenarioFiscal.CnpjFornecedor, CenarioFiscal.ArquivoCertificadoFornecedor, cnpjDestinatario: CenarioFiscal.Cnpj);
        var (chave, _) = CenarioFiscal.Autorizar(nfe, CenarioFiscal.ArquivoCertificadoFornecedor);

        var primeira = NfeDistribuicaoService.RegistrarCienciaDaOperacao(chave, ambienteProducao: false);
        // Registering the same event twice returns a "Duplicidade" message instead of throwing.
        var repetida = NfeDistribuicaoService.RegistrarCienciaDaOperacao(chave, ambienteProducao: false);
        var inexistente = Assert.Throws<InvalidOperationException>(() =>
            NfeDistribuicaoService.RegistrarCienciaDaOperacao("35" + new string('0', 41) + "1", ambienteProducao: false));

        Assert.Contains("Evento registrado", primeira);
        Assert.Contains("Duplicidade", repetida);
        Assert.Contains("(494)", inexistente.Message);
    }
}

/// <summary>
/// No database and no Preparar: the certificates are created here with CriarCertificado.
/// </summary>
public class FiscalCertificateServiceTests
{
    [Fact]
    public void CertificadoA1DaEmpresaEAceitoEOsDemaisRecusados()
    {
        var valido = CenarioFiscal.CriarCertificado("LOJA TESTE LTDA", CenarioFiscal.Cnpj, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Same owner and CNPJ, but the validity ended yesterday.
        var vencido = CenarioFiscal.CriarCertificado("LOJA TESTE LTDA", CenarioFiscal.Cnpj, DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddDays(-1));

        // Formatted CNPJ and a quoted path, as typed in the fiscal settings.
        var resultado = FiscalCertificateService.Resolve("11.222.333/0001-81", "\"" + valido + "\"", CenarioFiscal.Senha);
        Assert.Equal(DFe.Utils.TipoCertificado.A1Arquivo, resultado.Configuration.TipoCertificado);
        Assert.Equal(valido, resultado.Configuration.Arquivo);

        // Each bad input (another CNPJ, an expired certificate, a wrong password, a missing file,
        // an empty path) must throw with its own message.
        Assert.Contains("não pertence ao CNPJ", Assert.Throws<InvalidOperationException>(() => FiscalCertificateService.Resolve(CenarioFiscal.CnpjFornecedor, valido, CenarioFiscal.Senha)).Message);
        Assert.Contains("venceu", Assert.Throws<InvalidOperationException>(() => FiscalCertificateService.Resolve(CenarioFiscal.Cnpj, vencido, CenarioFiscal.Senha)).Message);
        Assert.Contains("Confira o arquivo e a senha", Assert.Throws<InvalidOperationException>(() => FiscalCertificateService.Resolve(CenarioFiscal.Cnpj, valido, "errada")).Message);
        Assert.Contains("não foi encontrado", Assert.Throws<InvalidOperationException>(() => FiscalCertificateService.Resolve(CenarioFiscal.Cnpj, valido + ".nao-existe", CenarioFiscal.Senha)).Message);
        Assert.Contains("não encontrado", Assert.Throws<InvalidOperationException>(() => FiscalCertificateService.Resolve(CenarioFiscal.Cnpj, "", "")).Message);
    }
}

public class NfceUfConfigServiceTests
{
    [Fact]
    public void UfSuportadaDaOsEnderecosDoAmbienteEGoiasSoHomologa()
    {
        // The UF is trimmed and matched without regard to case, and each environment has its own
        // QR code address.
        var sp = NfceUfConfigService.Obter(" sp ");
        Assert.Equal(Estado.SP, sp.Estado);
        Assert.Equal("https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p=", sp.ObterUrlQrCode(TipoAmbiente.Homologacao));
        Assert.Equal("https://www.nfce.fazenda.sp.gov.br/qrcode?p=", sp.ObterUrlQrCode(TipoAmbiente.Producao));
        // No exception: SP allows production.
        sp.ValidarAmbiente(TipoAmbiente.Producao);

        var go = NfceUfConfigService.Obter("GO");
        // GO allows homologation only; production throws.
        go.ValidarAmbiente(TipoAmbiente.Homologacao);
        Assert.Throws<InvalidOperationException>(() => go.ValidarAmbiente(TipoAmbiente.Producao));

        // Lower-case input comes back as the upper-case UF.
        foreach (var uf in new[] { "MG", "RJ", "SP", "GO" })
            Assert.Equal(uf, NfceUfConfigService.Obter(uf.ToLowerInvariant()).Uf);
        Assert.True(new[] { "MG", "RJ", "SP", "GO" }.All(NfceUfConfigService.EhSuportada));
        Assert.False(NfceUfConfigService.EhSuportada("BA"));
        // An unsupported UF throws, naming it in quotes.
        Assert.Contains("'BA'", Assert.Throws<InvalidOperationException>(() => NfceUfConfigService.Obter("ba")).Message);
    }
}

[Collection("banco")]
public class NfceConfigServiceTests
{
    [Fact]
    public void ModoDeEmissaoVemDaMaquinaSoNaPrimeiraVezEDepoisDoBanco()
    {
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            // The current mode is saved so it can be written back at the end.
            var anterior = NfceConfigService.LerModo(con.con!);
            // Dropping the column makes the database look like one from before the shared setting.
            using (var drop = new MySqlCommand("ALTER TABLE configuracoes DROP COLUMN modo_emissao_nfce", con.con))
                drop.ExecuteNonQuery();

            // A database from before the shared setting takes this machine's value once.
            Assert.Equal(NfceConfigService.Emitir, NfceConfigService.LerModo(con.con!, "emitir"));
            Assert.Equal(NfceConfigService.Emitir, NfceConfigService.LerModo(con.con!, NfceConfigService.NaoEmitir));
            // A saved mode wins over the machine value, and the input's case doesn't matter.
            NfceConfigService.SalvarModo(con.con!, "NAOEMITIR");
            Assert.Equal(NfceConfigService.NaoEmitir, NfceConfigService.LerModo(con.con!, NfceConfigService.Emitir));
            // An unknown value is read back as Perguntar.
            NfceConfigService.SalvarModo(con.con!, "qualquer");
            Assert.Equal(NfceConfigService.Perguntar, NfceConfigService.LerModo(con.con!));

            NfceConfigService.SalvarModo(con.con!, anterior);
        }
        finally { con.FecharConexao(); }
    }
}

[Collection("banco")]
public class IbptTests
{
    [Fact]
    public void TabelaImportadaDaAsAliquotasDoNcmVigente()
    {
        // The CSV uses semicolons and decimal commas, with the validity end computed from today so
        // the data stays current.
        var csv = Path.Combine(Path.GetTempPath(), "pdv-ibpt-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(csv, string.Join("\n",
            "codigo;ex;tipo;descricao;nacionalfederal;importadosfederal;estadual;municipal;vigenciainicio;vigenciafim;chave;versao;fonte",
            $"22021000;;0;Refrigerantes;13,45;1875;18,00;0,00;01/01/2020;{DateTime.Today.AddYears(1):dd/MM/yyyy};ABC123;25.1.A;IBPT/empresometro.com.br",
            $"04012010;;0;Leite UHT;5,00;7,00;7,00;0,00;01/01/2020;{DateTime.Today.AddDays(-1):dd/MM/yyyy};ABC123;25.1.A;IBPT",
            "01010101;;1;Servico de informatica;13,45;15,00;0,00;2,00;01/01/2020;;ABC123;25.1.A;IBPT",
            ";;0;Linha sem codigo;1;1;1;1;;;;;"));

        // Three rows have a code and are imported; the row without a code is ignored. Versao comes
        // from the rows' versao column.
        var resultado = IbptService.ImportarCsv(csv);

        Assert.Equal(3, resultado.LinhasImportadas);
        Assert.Equal(1, resultado.LinhasIgnoradas);
        Assert.Equal("25.1.A", resultado.Versao);
        Assert.Equal(3, IbptService.ContarRegistros());
        var refrigerante = IbptService.ObterPorNcm("2202.10.00")!;
        Assert.Equal(13.45m, refrigerante.AliquotaNacional);
        // The test expects 18.75 from the "1875" written in the importadosfederal column.
        Assert.Equal(18.75m, refrigerante.AliquotaImportado);
        // Total = federal + state 18.00 + municipal 0.00: 13.45 + 18 = 31.45 for a national
        // product and 18.75 + 18 = 36.75 for an imported one.
        Assert.Equal(31.45m, refrigerante.ObterAliquotaTotal(produtoImportado: false));
        Assert.Equal(36.75m, refrigerante.ObterAliquotaTotal(produtoImportado: true));
        // Out of its validity, or a service table row: not a product's NCM.
        Assert.Null(IbptService.ObterPorNcm("04012010"));
        Assert.Null(IbptService.ObterPorNcm("01010101"));
        // A description containing "REFRIGERANTE" matches the Refrigerantes row.
        Assert.Equal("22021000", IbptService.SugerirPorDescricao("REFRIGERANTE COLA LATA")!.Codigo);
    }
}
