using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Fiscal;

/// <summary>
/// The company's fiscal setup as a shop would have it: config_fiscal id=1 with an A1 certificate
/// the test makes itself (CNPJ in the subject, as FiscalCertificateService requires), a customer
/// with a complete fiscal register, a Simples Nacional product and a sale of two units.
/// </summary>
internal static class CenarioFiscal
{
    public const string Cnpj = "11222333000181";
    public const string Senha = "senha-teste";
    private static readonly object Trava = new();
    private static bool pronto;
    private static long idCliente;
    public static string ArquivoCertificado { get; private set; } = "";

    public static void Preparar()
    {
        lock (Trava)
        {
            if (pronto) return;
            // The SEFAZ stand-in keeps its state in a fresh folder per run; the schema folder the
            // services look for exists (without schema files there is nothing to validate against).
            NFe.Servicos.ServicosNFe.PastaEstado = Path.Combine(Path.GetTempPath(), "pdv-sefaz-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Schemas"));

            using var rsa = RSA.Create(2048);
            var pedido = new CertificateRequest($"CN=LOJA TESTE LTDA:{Cnpj}, O=LOJA TESTE LTDA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            var arquivo = Path.Combine(Path.GetTempPath(), "pdv-a1-" + Guid.NewGuid().ToString("N") + ".pfx");
            File.WriteAllBytes(arquivo, certificado.Export(X509ContentType.Pfx, Senha));
            ArquivoCertificado = arquivo;

            var con = new Conexao();
            con.AbrirConexao();
            try
            {
                DatabaseMigrationService.GarantirEstruturaBase(con.con!);
                DatabaseMigrationService.GarantirColuna(con.con!, "config_fiscal", "nfe_ambiente", "INT NOT NULL DEFAULT 2");
                DatabaseMigrationService.GarantirColuna(con.con!, "config_fiscal", "nfe_serie", "INT NOT NULL DEFAULT 1");
            }
            finally { con.FecharConexao(); }

            BancoFixture.Executar("DELETE FROM config_fiscal");
            BancoFixture.Executar(@"INSERT INTO config_fiscal (id, cnpj, razao_social, nome_fantasia, inscricao_estadual, cep, logradouro, numero,
bairro, cidade, uf, cod_ibge, certificado_caminho, certificado_senha, csc_id, csc_token, ambiente, serie, crt, nfe_ambiente, nfe_serie)
VALUES (1, @cnpj, 'LOJA TESTE LTDA', 'LOJA TESTE', '123456789', '01001000', 'RUA DAS FLORES', '100', 'CENTRO', 'SAO PAULO', 'SP', '3550308',
@arquivo, @senha, '000001', 'CSC-TESTE-123', 2, 1, 1, 2, 1)",
                ("@cnpj", Cnpj), ("@arquivo", arquivo), ("@senha", Senha));
            pronto = true;
        }
    }

    /// <summary>A sale of two units of a CSOSN 102 product to a customer with CPF, as the checkout stores it.</summary>
    public static long CriarVenda()
    {
        if (idCliente == 0)
            idCliente = Convert.ToInt64(BancoFixture.Executar(@"INSERT INTO cliente (nome, cpf, cep, `end`, endereco_numero, bairro, cidade, estado, cod_ibge, indicador_ie)
VALUES ('MARIA DA SILVA', '52998224725', '01310100', 'AVENIDA PAULISTA', '1000', 'BELA VISTA', 'SAO PAULO', 'SP', '3550308', 9); SELECT LAST_INSERT_ID();"));
        var idProduto = Convert.ToInt64(BancoFixture.Executar(@"INSERT INTO produtos (descricao, preco_venda, codigo_barras, ncm, cfop, unidade, icms_origem, csosn, cst_pis, cst_cofins)
VALUES ('REFRIGERANTE LATA', 10.00, '7891234567895', '22021000', '5102', 'UN', 0, '102', '49', '49'); SELECT LAST_INSERT_ID();"));
        var idVenda = Convert.ToInt64(BancoFixture.Executar(@"INSERT INTO vendas (id_cliente, valor_total, pago_dinheiro, status)
VALUES (@cliente, 20.00, 20.00, 'Concluida'); SELECT LAST_INSERT_ID();", ("@cliente", idCliente)));
        BancoFixture.Executar(@"INSERT INTO itens_venda (id_venda, id_produto, nome_produto, quantidade, valor_unitario, subtotal)
VALUES (@venda, @produto, 'REFRIGERANTE LATA', 2, 10.00, 20.00)", ("@venda", idVenda), ("@produto", idProduto));
        return idVenda;
    }

    /// <summary>The test's own process stands in for a licence with the given modules (the program's check stays as it is).</summary>
    public static void Licenca(bool fiscal, bool nfe55)
    {
        typeof(LicencaManager).GetProperty(nameof(LicencaManager.ModuloFiscalLiberado))!.SetValue(null, fiscal);
        typeof(LicencaManager).GetProperty(nameof(LicencaManager.ModuloNfe55Liberado))!.SetValue(null, nfe55);
    }
}

[Collection("banco")]
public class NfeModelo55Tests
{
    [Fact]
    public void EmiteCancelaEDistribuiNfeDeUmaVenda()
    {
        CenarioFiscal.Preparar();
        CenarioFiscal.Licenca(fiscal: true, nfe55: true);
        var idVenda = CenarioFiscal.CriarVenda();
        var servico = new NfeModelo55Service();

        var emissao = servico.Emitir(idVenda, new NfeModelo55OpcoesEmissao());

        Assert.True(emissao.Sucesso, emissao.Mensagem);
        // Key: UF 35, year and month, CNPJ, model 55, series 001, number, normal emission, check digit.
        Assert.Matches($"^35{DateTime.Now:yyMM}{CenarioFiscal.Cnpj}55001\\d{{9}}1\\d{{9}}$", emissao.ChaveAcesso);
        Assert.Equal("AUTORIZADA", BancoFixture.Executar("SELECT status FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento)));
        var xml = (string)BancoFixture.Executar("SELECT xml_documento FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento))!;
        Assert.Contains("<nProt>" + emissao.Protocolo + "</nProt>", xml);
        Assert.Contains("<CSOSN>102</CSOSN>", xml);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "XML_Saidas", "NFe55", DateTime.Now.ToString("yyyy_MM"), emissao.ChaveAcesso + "-procNFe.xml")));

        // The same sale is not issued twice: the next number goes to a new document.
        var segunda = servico.Emitir(CenarioFiscal.CriarVenda(), new NfeModelo55OpcoesEmissao());
        Assert.True(segunda.Sucesso, segunda.Mensagem);
        Assert.Equal(long.Parse(emissao.ChaveAcesso.Substring(25, 9)) + 1, long.Parse(segunda.ChaveAcesso.Substring(25, 9)));

        // Distribution by key finds the authorised document (the company is its issuer).
        var consulta = NfeDistribuicaoService.ConsultarPorChave(emissao.ChaveAcesso);
        Assert.True(consulta.XmlDisponivel, consulta.Motivo);
        Assert.Contains(emissao.ChaveAcesso, File.ReadAllText(consulta.CaminhoXml!));
        var desconhecida = NfeDistribuicaoService.ConsultarPorChave("35" + new string('0', 41) + "1");
        Assert.False(desconhecida.XmlDisponivel);
        Assert.Equal(137, desconhecida.CodigoStatus);

        var cancelamento = servico.Cancelar(emissao.IdDocumento, "Venda desfeita a pedido do cliente");
        Assert.True(cancelamento.Sucesso, cancelamento.Mensagem);
        Assert.Equal("CANCELADA", BancoFixture.Executar("SELECT status FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento)));
        Assert.Contains("<procEventoNFe", (string)BancoFixture.Executar("SELECT xml_cancelamento FROM nfe_saida WHERE id = @id", ("@id", emissao.IdDocumento))!);
        Assert.False(servico.Cancelar(emissao.IdDocumento, "Venda desfeita a pedido do cliente").Sucesso);
    }

    [Fact]
    public void SemModuloNfe55NadaEReservado()
    {
        CenarioFiscal.Preparar();
        CenarioFiscal.Licenca(fiscal: true, nfe55: false);
        var idVenda = CenarioFiscal.CriarVenda();

        var resultado = new NfeModelo55Service().Emitir(idVenda, new NfeModelo55OpcoesEmissao());

        Assert.False(resultado.Sucesso);
        Assert.Equal(0L, Convert.ToInt64(BancoFixture.Executar("SELECT COUNT(*) FROM nfe_saida WHERE id_venda = @v", ("@v", idVenda))));
    }

    [Fact]
    public void CancelamentoExigeJustificativaDe15Caracteres()
    {
        CenarioFiscal.Preparar();
        CenarioFiscal.Licenca(fiscal: true, nfe55: true);

        var resultado = new NfeModelo55Service().Cancelar(1, "curta");

        Assert.False(resultado.Sucesso);
        Assert.Contains("15", resultado.Mensagem);
    }
}

[Collection("banco")]
public class ContingenciaNfceTests
{
    /// <summary>
    /// An NFC-e left in offline contingency (tpEmis 9, signed, its XML under XML_Saidas/.../Contingencia
    /// and the sale marked CONTINGENCIA_OFFLINE), as EmitirNFCe leaves it when SEFAZ can't be reached.
    /// </summary>
    private static (long idVenda, string chave) NotaEmContingencia()
    {
        var idVenda = CenarioFiscal.CriarVenda();
        var nfe = new NFe.Classes.NFe
        {
            infNFe = new NFe.Classes.Informacoes.infNFe
            {
                versao = "4.00",
                ide = new NFe.Classes.Informacoes.Identificacao.ide
                {
                    cUF = DFe.Classes.Entidades.Estado.SP, natOp = "VENDA", mod = DFe.Classes.Flags.ModeloDocumento.NFCe, serie = 1,
                    nNF = 900000 + idVenda, dhEmi = DateTimeOffset.Now, tpNF = NFe.Classes.Informacoes.Identificacao.Tipos.TipoNFe.tnSaida,
                    cMunFG = 3550308, tpImp = NFe.Classes.Informacoes.Identificacao.Tipos.TipoImpressao.tiNFCe,
                    tpEmis = NFe.Classes.Informacoes.Identificacao.Tipos.TipoEmissao.teOffLine, tpAmb = DFe.Classes.Flags.TipoAmbiente.Homologacao,
                    finNFe = NFe.Classes.Informacoes.Identificacao.Tipos.FinalidadeNFe.fnNormal, verProc = "1.0", cNF = "12345678",
                    dhCont = DateTimeOffset.Now, xJust = "Falha de comunicacao com a SEFAZ no momento da venda."
                },
                emit = new NFe.Classes.Informacoes.Emitente.emit
                {
                    CNPJ = CenarioFiscal.Cnpj, xNome = "LOJA TESTE LTDA", IE = "123456789", CRT = NFe.Classes.Informacoes.Emitente.CRT.SimplesNacional,
                    enderEmit = new NFe.Classes.Informacoes.Emitente.enderEmit { xLgr = "RUA DAS FLORES", nro = "100", xBairro = "CENTRO", cMun = 3550308, xMun = "SAO PAULO", UF = DFe.Classes.Entidades.Estado.SP, CEP = "01001000" }
                },
                total = new NFe.Classes.Informacoes.Total.total { ICMSTot = new NFe.Classes.Informacoes.Total.ICMSTot { vProd = 20m, vNF = 20m } }
            }
        };
        NFe.Utils.NFe.ExtNFe.Assina(nfe, new NFe.Utils.ConfiguracaoServico
        {
            Certificado = new DFe.Utils.ConfiguracaoCertificado { TipoCertificado = DFe.Utils.TipoCertificado.A1Arquivo, Arquivo = CenarioFiscal.ArquivoCertificado, Senha = CenarioFiscal.Senha }
        });
        var chave = nfe.infNFe.Id.Substring(3);
        var pasta = Path.Combine(AppContext.BaseDirectory, "XML_Saidas", DateTime.Now.ToString("yyyy_MM"), "Contingencia");
        Directory.CreateDirectory(pasta);
        File.WriteAllText(Path.Combine(pasta, chave + "-contingencia.xml"), NFe.Utils.NFe.ExtNfeProc.ObterXmlString(new NFe.Classes.nfeProc { versao = "4.00", NFe = nfe }));
        BancoFixture.Executar("UPDATE vendas SET chave_nfe = @c, protocolo_nfe = 'CONTINGENCIA_OFFLINE' WHERE id = @v", ("@c", chave), ("@v", idVenda));
        return (idVenda, chave);
    }

    [Fact]
    public async Task NotaOfflineSoETransmitidaQuandoASefazResponde()
    {
        CenarioFiscal.Preparar();
        CenarioFiscal.Licenca(fiscal: true, nfe55: true);
        var (idVenda, chave) = NotaEmContingencia();

        NFe.Servicos.ServicosNFe.Inacessivel = true;
        try { await NfceService.TransmitirNotasOfflineAutomaticamenteAsync(); }
        finally { NFe.Servicos.ServicosNFe.Inacessivel = false; }
        Assert.Equal("CONTINGENCIA_OFFLINE", BancoFixture.Executar("SELECT protocolo_nfe FROM vendas WHERE id = @v", ("@v", idVenda)));

        await NfceService.TransmitirNotasOfflineAutomaticamenteAsync();

        Assert.Matches("^\\d{15}$", (string)BancoFixture.Executar("SELECT protocolo_nfe FROM vendas WHERE id = @v", ("@v", idVenda))!);
        Assert.Equal("AUTORIZADA", BancoFixture.Executar("SELECT nfce_status FROM vendas WHERE id = @v", ("@v", idVenda)));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "XML_Saidas", DateTime.Now.ToString("yyyy_MM"), chave + "-procNFe.xml")));
    }
}
