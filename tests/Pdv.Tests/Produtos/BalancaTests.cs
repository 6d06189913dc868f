/*
 * Tests sending product loads to scales, validating scale devices, and saving scale and label
 * settings. BalancaTests drives BalancaIntegracaoService without a database: a loopback TCP
 * listener captures the lines sent, and a temporary folder receives fixed-width Toledo files. It
 * also checks that validation depends on the device mode. BalancaBancoTests, in the "banco"
 * collection, saves devices and runs the automatic L42 load against the database. It then stores
 * serial settings and a label layout and decodes a barcode with the stored layout. Temporary
 * folders and connections are released in finally blocks so a failed assertion does not leave them
 * behind.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>Scale loads, devices and label settings (BalancaIntegracaoService, BalancaConfigService).</summary>
public class BalancaTests
{
    /// <summary>
    /// Two products: a weighed item with a 37-character description and sector 3, and a unit item
    /// with no sector and a barcode. Together they cover the split description and the default
    /// sector.
    /// </summary>
    private static List<ProdutoCargaBalanca> Produtos() => new()
    {
        new() { Plu = "12", Descricao = "PICANHA BOVINA RESFRIADA A VACUO PECA", Preco = 69.90m, ValidadeDias = 5, Setor = "3", Unidade = "KG", CodigoBarras = "" },
        new() { Plu = "7", Descricao = "PAO FRANCES", Preco = 14.5m, ValidadeDias = 1, Setor = "", Unidade = "UN", CodigoBarras = "7890000000017" }
    };

    [Fact]
    public async Task CargaTcp_EnviaUmaLinhaPorProdutoAoEquipamento()
    {
        // Port 0 makes the system pick a free port, which is read back from LocalEndpoint and
        // given to the device.
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        try
        {
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            // The reader accepts one connection and reads to the end, so it completes only once
            // the sender closes the connection.
            var recebido = Task.Run(async () =>
            {
                using var cliente = await ouvinte.AcceptTcpClientAsync();
                using var leitor = new StreamReader(cliente.GetStream(), Encoding.UTF8);
                return await leitor.ReadToEndAsync();
            });

            var balanca = new BalancaEquipamento
            {
                Nome = "Balança TCP", ModoTexto = "TCP", Ip = "127.0.0.1", Porta = porta,
                FormatoArquivo = "CSV", Separador = ";", EncodingNome = "UTF-8",
                TemplateLinha = "{PLU}|{DESCRICAO}|{PRECO}|{VALIDADE}"
            };
            var resultado = await BalancaIntegracaoService.EnviarCargaAsync(balanca, Produtos());

            Assert.True(resultado.Sucesso, resultado.Mensagem);
            Assert.Equal(2, resultado.QuantidadeProdutos);
            var linhas = (await recebido).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            // Placeholders are filled in template order. Prices print with a point and two
            // decimals, so 14.5 becomes 14.50, and lines end in CRLF.
            Assert.Equal(new[] { "12|PICANHA BOVINA RESFRIADA A VACUO PECA|69.90|5", "7|PAO FRANCES|14.50|1" }, linhas);
        }
        finally
        {
            // Stopping in finally frees the port even when an assertion fails.
            ouvinte.Stop();
        }
    }

    [Fact]
    public async Task CargaArquivo_PerfisToledoGravamLayoutFixo()
    {
        // A GUID-named folder keeps runs apart; it is deleted at the end whether the test passes
        // or not.
        string pasta = Path.Combine(Path.GetTempPath(), "pdv-balanca-" + Guid.NewGuid().ToString("N"));
        try
        {
            var mgv = new BalancaEquipamento { Nome = "MGV", ModoTexto = "ARQUIVO", PastaArquivo = pasta, FormatoArquivo = "TOLEDO_PRECOMGV", EncodingNome = "WINDOWS-1252" };
            var r1 = await BalancaIntegracaoService.EnviarCargaAsync(mgv, Produtos());
            Assert.True(r1.Sucesso, r1.Mensagem);
            // Each PRECOMGV line is the PLU zero-padded to 6 digits followed by the price in cents
            // to 6 digits: PLU 12 at 69.90 gives 000012 006990.
            Assert.Equal(new[] { "000012006990", "000007001450" }, File.ReadAllLines(Path.Combine(pasta, "PRECOMGV.TXT")));
            // A second file, ARQSOK.TXT, is written next to the price file.
            Assert.True(File.Exists(Path.Combine(pasta, "ARQSOK.TXT")));

            var l42 = new BalancaEquipamento { Nome = "L42", ModoTexto = "ARQUIVO", PastaArquivo = pasta, FormatoArquivo = "ELGIN_L42_TOLEDO", EncodingNome = "WINDOWS-1252" };
            var r2 = await BalancaIntegracaoService.EnviarCargaAsync(l42, Produtos());
            Assert.True(r2.Sucesso, r2.Mensagem);
            Assert.Equal(Path.Combine(pasta, "TXITENS.TXT"), r2.ArquivoGerado);
            // The file is read with Windows-1252, matching the device's EncodingNome.
            var itens = File.ReadAllLines(r2.ArquivoGerado, CodePagesEncoding());
            // setor 03, weighed (0), PLU, price in cents, 5 days, description split over 2x25.
            Assert.Equal("03" + "0" + "000012" + "006990" + "005" + "PICANHA BOVINA RESFRIADA " + "A VACUO PECA".PadRight(25), itens[0]);
            // An empty sector becomes 01, and the unit item is flagged 1 where the KG item was 0.
            // Validity 1 prints as 001. The short description is padded to 25 characters and
            // followed by an empty second block of 25.
            Assert.Equal("01" + "1" + "000007" + "001450" + "001" + "PAO FRANCES".PadRight(25) + new string(' ', 25), itens[1]);

            // A PLU that does not fit the six digits of the Toledo layout fails instead of being cut.
            var grande = new List<ProdutoCargaBalanca> { new() { Plu = "1234567", Descricao = "X", Preco = 1m, Unidade = "KG" } };
            var r3 = await BalancaIntegracaoService.EnviarCargaAsync(mgv, grande);
            Assert.False(r3.Sucesso);
            // The error message names the PLU that did not fit.
            Assert.Contains("1234567", r3.Mensagem);
        }
        finally
        {
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public async Task Equipamento_ValidacaoPorModo()
    {
        // The editor turns a non-numeric port into -1; TCP needs a real one.
        var tcp = new BalancaEquipamento { Nome = "B", ModoTexto = "TCP", Ip = "127.0.0.1", Porta = -1 };
        // A port of −1 is rejected for TCP mode.
        Assert.Throws<InvalidOperationException>(() => BalancaIntegracaoService.ValidarEquipamento(tcp));
        var arquivo = new BalancaEquipamento { Nome = "B", ModoTexto = "ARQUIVO", PastaArquivo = "" };
        // File mode needs a folder, so an empty one is rejected.
        Assert.Throws<InvalidOperationException>(() => BalancaIntegracaoService.ValidarEquipamento(arquivo));
        // A label scale needs no address: the test passes without touching the network.
        var etiqueta = new BalancaEquipamento { Nome = "B", ModoTexto = "ETIQUETA" };
        Assert.True((await BalancaIntegracaoService.TestarAsync(etiqueta)).Sucesso);
        // And it takes no product load.
        Assert.False((await BalancaIntegracaoService.EnviarCargaAsync(etiqueta, Produtos())).Sucesso);
    }

    private static Encoding CodePagesEncoding()
    {
        // Code page 1252 is not available on .NET Core and later until this provider is
        // registered; registering it again on later calls does no harm.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }
}

[Collection("banco")]
public class BalancaBancoTests
{
    [Fact]
    public async Task CargaAutomaticaL42_RegravaTxitensDosEquipamentosAtivosERegistraHistorico()
    {
        string pasta = Path.Combine(Path.GetTempPath(), "pdv-l42-" + Guid.NewGuid().ToString("N"));
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            // ALCATRA has PLU 0042, price 49.9, validity 4 and sector 2, which should appear as
            // 02, 0, 000042, 004990 and 004 in the L42 line.
            BancoFixture.Executar(
                "INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, plu_balanca, validade_dias_balanca, setor_balanca, ativo) " +
                "VALUES ('', 'ALCATRA', 'KG', 30, 49.9, 0, 0, '0042', 4, '2', 1)");
            int ativa = BalancaIntegracaoService.SalvarEquipamento(con.con, new BalancaEquipamento
            { Nome = "L42 açougue", ModoTexto = "ARQUIVO", PastaArquivo = pasta, FormatoArquivo = "ELGIN_L42_TOLEDO", EncodingNome = "WINDOWS-1252", Ativo = true });
            // An inactive device points at a subfolder, so the test can show that no load was
            // written for it.
            BalancaIntegracaoService.SalvarEquipamento(con.con, new BalancaEquipamento
            { Nome = "L42 desligada", ModoTexto = "ARQUIVO", PastaArquivo = Path.Combine(pasta, "inativa"), FormatoArquivo = "ELGIN_L42_TOLEDO", Ativo = false });

            // The automatic load runs for the saved devices under the user name TESTE, which the
            // history row must record.
            await BalancaIntegracaoService.AtualizarCargasAutomaticasElginL42Async(con.con, "TESTE");

            // Single with Contains picks out this product's line, since other products in the
            // shared database may also be in the file.
            string linha = File.ReadAllLines(Path.Combine(pasta, "TXITENS.TXT")).Single(l => l.Contains("ALCATRA"));
            Assert.StartsWith("02" + "0" + "000042" + "004990" + "004", linha);
            // The inactive device's folder was never created, so the load wrote only to the active
            // device.
            Assert.False(Directory.Exists(Path.Combine(pasta, "inativa")));

            var equipamento = BalancaIntegracaoService.ListarEquipamentos(con.con).Single(b => b.Id == ativa);
            Assert.NotNull(equipamento.UltimaSincronizacao);
            using var historico = new MySqlCommand("SELECT COUNT(*) FROM balanca_sincronizacao WHERE balanca_id=@id AND sucesso=1 AND usuario='TESTE'", con.con);
            historico.Parameters.AddWithValue("@id", ativa);
            // Exactly one successful history row exists for the active device, tagged with user
            // TESTE.
            Assert.Equal(1L, Convert.ToInt64(historico.ExecuteScalar()));
        }
        finally
        {
            con.FecharConexao();
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public void ConfiguracaoBalanca_GuardaProtocoloELayoutUsadosNaLeituraDaEtiqueta()
    {
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            // The general settings are loaded, two fields are changed and the whole object is
            // saved back, so the other fields keep their loaded values.
            var geral = BalancaConfigService.Carregar(con.con);
            geral.ProtocoloSerial = BalancaSerialProtocoloService.ToledoPrt2;
            geral.PortaSerial = "COM7";
            BalancaConfigService.SalvarGeral(con.con, geral);

            // The layout reads 13-digit codes starting with 21. The product code sits at position
            // 3 with length 5, and the weight at position 8 with length 5 and 3 decimals. The
            // check digit is not validated.
            var layout = new LayoutEtiquetaBalanca
            {
                Nome = "Peso PLU 5", Prefixos = "21", TamanhoCodigo = 13, ProdutoInicio = 3, ProdutoTamanho = 5,
                ValorInicio = 8, ValorTamanho = 5, CasasDecimais = 3, TipoConteudo = TipoConteudoEtiquetaBalanca.Peso,
                ValidarDigitoVerificador = false, Prioridade = 10
            };
            int id = BalancaConfigService.SalvarLayout(con.con, layout);
            Assert.True(id > 0);

            var lida = BalancaConfigService.Carregar(con.con);
            Assert.Equal("TOLEDO_PRT2", lida.ProtocoloSerial);
            Assert.Equal("COM7", lida.PortaSerial);

            // In 2100123012505, positions 3–7 are 00123, giving PLU 123. Positions 8–12 are 01250,
            // which with 3 decimals is 1.250 kg. The final 5 is not checked.
            var resultado = EtiquetaBalancaService.Interpretar("2100123012505", lida.Layouts);
            Assert.True(resultado.Valida, resultado.Erro);
            // The matching layout carries the id just saved, so the reload returned it in Layouts.
            Assert.Equal(id, resultado.Layout!.Id);
            Assert.Equal(TipoConteudoEtiquetaBalanca.Peso, resultado.TipoConteudo);
            Assert.Equal("123", resultado.Plu);
            Assert.Equal(1.250m, resultado.ValorCampo);

            BalancaConfigService.ExcluirLayout(con.con, id);
            // After deletion, a fresh load no longer lists the layout.
            Assert.DoesNotContain(BalancaConfigService.Carregar(con.con).Layouts, l => l.Id == id);
        }
        finally
        {
            con.FecharConexao();
        }
    }
}
