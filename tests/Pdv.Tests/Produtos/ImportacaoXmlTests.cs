using System.Globalization;
using System.Xml.Linq;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>
/// Purchase-XML import. The orchestration lives in the WPF window FrmImportarXml, whose type
/// cannot even load here (its base Window needs PresentationFramework), so the test reads the
/// NF-e into the window's own ProdutoXml/ParcelaXml rows with the element mapping of
/// FrmImportarXml.LerXml/LerParcelasContasPagar and then takes every step the window hands to a
/// service: supplier-code memory, package conversion, stock plan, fiscal data and local code of a
/// new product, stock entry with its purchase lot, and the supplier link.
/// </summary>
[Collection("banco")]
public class ImportacaoXmlTests
{
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfe";

    private static string EscreverNota(string chave, string cnpj, string codigoLata, string eanLata, string codigoBiscoito)
    {
        XElement Item(int n, string cProd, string cEan, string xProd, string uCom, string qCom, string vUnCom, string vProd) =>
            new(Ns + "det", new XAttribute("nItem", n),
                new XElement(Ns + "prod",
                    new XElement(Ns + "cProd", cProd), new XElement(Ns + "cEAN", cEan), new XElement(Ns + "xProd", xProd),
                    new XElement(Ns + "NCM", "22021000"), new XElement(Ns + "CFOP", "5102"), new XElement(Ns + "uCom", uCom),
                    new XElement(Ns + "qCom", qCom), new XElement(Ns + "vUnCom", vUnCom), new XElement(Ns + "vProd", vProd),
                    new XElement(Ns + "cEANTrib", cEan)));

        var doc = new XDocument(new XElement(Ns + "nfeProc",
            new XElement(Ns + "NFe", new XElement(Ns + "infNFe", new XAttribute("Id", "NFe" + chave),
                new XElement(Ns + "ide", new XElement(Ns + "nNF", "7781")),
                new XElement(Ns + "emit", new XElement(Ns + "CNPJ", cnpj), new XElement(Ns + "xNome", "DISTRIBUIDORA XML LTDA"),
                    new XElement(Ns + "IE", "123456789"),
                    new XElement(Ns + "enderEmit", new XElement(Ns + "xLgr", "RUA A"), new XElement(Ns + "xMun", "CAMPINAS"), new XElement(Ns + "UF", "SP"))),
                Item(1, codigoLata, eanLata, "REFRIGERANTE LATA 350ML", "CX", "2.0000", "30.0000000000", "60.00"),
                Item(2, codigoBiscoito, "SEM GTIN", "BISCOITO AMANTEIGADO 300G", "un", "5.0000", "4.2000000000", "21.00"),
                new XElement(Ns + "total", new XElement(Ns + "ICMSTot", new XElement(Ns + "vProd", "81.00"), new XElement(Ns + "vNF", "81.00"))),
                new XElement(Ns + "cobr",
                    new XElement(Ns + "fat", new XElement(Ns + "nFat", "7781"), new XElement(Ns + "vLiq", "81.00")),
                    new XElement(Ns + "dup", new XElement(Ns + "nDup", "001"), new XElement(Ns + "dVenc", DateTime.Today.AddDays(30).ToString("yyyy-MM-dd")), new XElement(Ns + "vDup", "40.00")),
                    new XElement(Ns + "dup", new XElement(Ns + "nDup", "002"), new XElement(Ns + "dVenc", DateTime.Today.AddDays(60).ToString("yyyy-MM-dd")), new XElement(Ns + "vDup", "41.00"))))),
            new XElement(Ns + "protNFe", new XElement(Ns + "infProt", new XElement(Ns + "chNFe", chave)))));

        string caminho = Path.Combine(Path.GetTempPath(), chave + ".xml");
        doc.Save(caminho);
        return caminho;
    }

    [Fact]
    public void NotaDeCompra_CaixaDe12EntraNoProdutoDoFornecedorEItemNovoGanhaCodigoInterno()
    {
        string sufixo = Random.Shared.Next(100000, 999999).ToString();
        string cnpj = "98765432" + sufixo[..4] + "10";
        string eanLata = "78912" + sufixo + "01";
        string chave = "35" + "2605" + cnpj + "55" + "001" + "000007781" + "1" + "00" + sufixo + "3";
        Assert.Equal(44, chave.Length);

        // What an earlier import left: the supplier, the can sold by the unit with 7 in stock, and
        // the supplier's code for it.
        int fornecedor = Convert.ToInt32(BancoFixture.Executar(
            "INSERT INTO fornecedores (nome, cnpj) VALUES ('DISTRIBUIDORA XML LTDA', @c); SELECT LAST_INSERT_ID();", ("@c", cnpj)));
        int lata = Convert.ToInt32(BancoFixture.Executar(
            "INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
            "VALUES (@b, 'REFRIGERANTE LATA 350ML', 'UN', 2.40, 4.50, 7, 0, 1); SELECT LAST_INSERT_ID();", ("@b", eanLata)));

        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            ProdutoFornecedorService.GarantirEstrutura(con.con);
            using (var tx = con.con.BeginTransaction())
            {
                ProdutoFornecedorService.Vincular(con.con, tx, lata, fornecedor, "REF-" + sufixo, 2.40m);
                tx.Commit();
            }

            // LerXml / LerParcelasContasPagar: the mapping of the NF-e elements onto the grid rows.
            var doc = XDocument.Load(EscreverNota(chave, cnpj, "REF-" + sufixo, eanLata, "BIS-" + sufixo));
            string cnpjNota = doc.Descendants(Ns + "emit").Single().Element(Ns + "CNPJ")!.Value;
            string numeroNota = doc.Descendants(Ns + "ide").Single().Element(Ns + "nNF")!.Value;
            decimal Num(XElement e, string nome) => decimal.Parse(e.Element(Ns + nome)!.Value, CultureInfo.InvariantCulture);
            var itens = doc.Descendants(Ns + "prod").Select(p => new ProdutoXml
            {
                Codigo = p.Element(Ns + "cProd")!.Value,
                EAN = p.Element(Ns + "cEAN")!.Value == "SEM GTIN" ? "" : p.Element(Ns + "cEAN")!.Value,
                Descricao = p.Element(Ns + "xProd")!.Value,
                NCM = p.Element(Ns + "NCM")!.Value,
                Unidade = p.Element(Ns + "uCom")!.Value,
                UnidadeXmlOriginal = p.Element(Ns + "uCom")!.Value,
                Quantidade = Num(p, "qCom"),
                QuantidadeXmlOriginal = Num(p, "qCom"),
                ValorUnitario = Num(p, "vUnCom"),
                CustoEmbalagem = Num(p, "vUnCom")
            }).ToList();
            var parcelas = doc.Descendants(Ns + "dup").Select(d => new ParcelaXml
            {
                Lancar = true,
                CompraEstoque = true,
                Parcela = d.Element(Ns + "nDup")!.Value,
                DataVencimento = DateTime.ParseExact(d.Element(Ns + "dVenc")!.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Valor = Num(d, "vDup")
            }).ToList();
            decimal vNF = Num(doc.Descendants(Ns + "ICMSTot").Single(), "vNF");

            ProdutoXml caixa = itens[0], biscoito = itens[1];
            // The lines are worth the invoice's products, and the two instalments pay the invoice
            // (the window's "Dif." check); the contas_pagar rows are written by the window's own
            // SQL (InserirContaPagar), which cannot run here.
            Assert.Equal(doc.Descendants(Ns + "vProd").Take(2).Sum(v => decimal.Parse(v.Value, CultureInfo.InvariantCulture)),
                itens.Sum(i => i.ValorTotal));
            Assert.Equal(vNF, parcelas.Where(p => p.Lancar).Sum(p => p.Valor));

            // Matching: the supplier-code memory finds the can; the biscuit is unknown to it.
            Assert.Equal(lata, ProdutoFornecedorService.BuscarProduto(con.con, cnpjNota, caixa.Codigo));
            Assert.Equal(0, ProdutoFornecedorService.BuscarProduto(con.con, cnpjNota, biscoito.Codigo));
            caixa.IdLocalVinculado = lata;
            caixa.EstoqueAtualBanco = caixa.EstoqueAtual = Convert.ToDecimal(
                BancoFixture.Executar("SELECT estoque FROM produtos WHERE id=@p", ("@p", lata)));
            Assert.Equal(eanLata, IdentidadeProdutoXmlService.ObterCodigoLocal(caixa.EAN, cnpjNota, caixa.Codigo));

            // The operator types 12 in QTD/EMB: two boxes at 30.00 enter as 24 units at 2.50.
            caixa.QuantidadeEmbalagemFormatada = "12";
            var conversao = EstoqueImportacaoXmlService.CalcularConversaoEmbalagem(
                caixa.QuantidadeXmlOriginal, caixa.QuantidadeEmbalagem, caixa.CustoEmbalagem);
            caixa.Quantidade = conversao.QuantidadeEntrada;
            caixa.ValorUnitario = conversao.CustoUnitario;
            caixa.EstoqueApos = caixa.EstoqueAtual + caixa.Quantidade;
            Assert.Equal(24m, caixa.Quantidade);
            Assert.Equal(2.50m, caixa.ValorUnitario);
            Assert.Equal(60m, caixa.ValorTotal);

            var plano = EstoqueImportacaoXmlService.CriarPlano(caixa.EstoqueAtualBanco, caixa.Quantidade, caixa.EstoqueApos, false);
            Assert.Equal(24m, plano.Variacao);
            Assert.Null(plano.EstoqueEsperado);

            // The new biscuit: no EAN, so no local code from the note and an internal 04 code; no
            // fiscal data of its own; the unit as the product table keeps it.
            Assert.Equal("", IdentidadeProdutoXmlService.ObterCodigoLocal(biscoito.EAN, cnpjNota, biscoito.Codigo));
            string codigoInterno = CodigoBarrasInternoService.Gerar(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Assert.True(EtiquetaBalancaService.ValidarDigitoEan13(codigoInterno));
            var fiscais = DadosFiscaisImportacaoXmlService.CriarParaProdutoNovo();
            Assert.Equal("UN", EstoqueImportacaoXmlService.NormalizarUnidade(biscoito.Unidade));
            int biscoitoId = Convert.ToInt32(BancoFixture.Executar(
                "INSERT INTO produtos (codigo_barras, descricao, preco_custo, preco_venda, estoque, unidade, ncm, cfop, csosn, icms_csosn, fornecedor_id, ativo, permite_desconto) " +
                "VALUES (@b, @d, @c, 6.30, 0, @u, @n, @cfop, @csosn, @csosn, @f, 1, 1); SELECT LAST_INSERT_ID();",
                ("@b", codigoInterno), ("@d", biscoito.Descricao), ("@c", biscoito.ValorUnitario),
                ("@u", EstoqueImportacaoXmlService.NormalizarUnidade(biscoito.Unidade)), ("@n", biscoito.NCM),
                ("@cfop", fiscais.Cfop), ("@csosn", fiscais.Csosn), ("@f", fornecedor)));

            // The write, in one transaction as Confirmar_Click does it.
            string observacao = $"Entrada pela importação da NF-e {numeroNota}. Chave: {chave}.";
            using (var tx = con.con.BeginTransaction())
            {
                var entradaLata = EstoqueMovimentoService.Movimentar(con.con, tx, lata, plano.Variacao, false,
                    "ENTRADA_COMPRA_XML", "IMPORTACAO_XML_NFE", observacao: observacao, estoqueEsperado: plano.EstoqueEsperado,
                    compra: new EntradaCompraLote(fornecedor, numeroNota, caixa.Codigo, caixa.Quantidade, caixa.ValorUnitario, "", null));
                ProdutoFornecedorService.Vincular(con.con, tx, lata, fornecedor, caixa.Codigo, caixa.ValorUnitario);

                var entradaBiscoito = EstoqueMovimentoService.Movimentar(con.con, tx, biscoitoId, biscoito.Quantidade, false,
                    "ENTRADA_COMPRA_XML", "IMPORTACAO_XML_NFE", observacao: observacao,
                    compra: new EntradaCompraLote(fornecedor, numeroNota, biscoito.Codigo, biscoito.Quantidade, biscoito.ValorUnitario, "", null));
                ProdutoFornecedorService.Vincular(con.con, tx, biscoitoId, fornecedor, biscoito.Codigo, biscoito.ValorUnitario);
                tx.Commit();

                Assert.Equal((7m, 31m), (entradaLata.EstoqueAnterior, entradaLata.EstoqueAtual));
                Assert.Equal((0m, 5m), (entradaBiscoito.EstoqueAnterior, entradaBiscoito.EstoqueAtual));
            }

            decimal Valor(string sql, int produto) => Convert.ToDecimal(BancoFixture.Executar(sql,
                ("@p", produto), ("@f", fornecedor), ("@k", "%" + chave + "%"), ("@cod", caixa.Codigo)));
            Assert.Equal(31m, Valor("SELECT estoque FROM produtos WHERE id=@p", lata));
            Assert.Equal(24m, Valor("SELECT quantidade FROM estoque_movimentos WHERE id_produto=@p AND tipo='ENTRADA_COMPRA_XML' AND origem='IMPORTACAO_XML_NFE'", lata));
            Assert.Equal(1m, Valor("SELECT COUNT(*) FROM estoque_movimentos WHERE id_produto=@p AND observacao LIKE @k", lata));
            // The 7 units from before lot tracking become their own lot; the purchase lot carries
            // the note, the supplier's code and the converted unit cost.
            Assert.Equal(7m, Valor("SELECT saldo FROM estoque_lotes WHERE produto_id=@p AND origem='SALDO_ANTERIOR'", lata));
            Assert.Equal(2.50m, Valor("SELECT custo_unitario FROM estoque_lotes WHERE produto_id=@p AND origem='COMPRA' AND nota='7781' AND codigo_fornecedor=@cod AND fornecedor_id=@f", lata));
            Assert.Equal(31m, Valor("SELECT SUM(saldo) FROM estoque_lotes WHERE produto_id=@p", lata));
            Assert.Equal(2.50m, Valor("SELECT ultimo_custo FROM produto_fornecedores WHERE produto_id=@p AND fornecedor_id=@f", lata));

            Assert.Equal(5m, Valor("SELECT estoque FROM produtos WHERE id=@p", biscoitoId));
            Assert.Equal(5m, Valor("SELECT SUM(saldo) FROM estoque_lotes WHERE produto_id=@p AND origem='COMPRA'", biscoitoId));
            // The next note from this supplier finds the biscuit by its code.
            Assert.Equal(biscoitoId, ProdutoFornecedorService.BuscarProduto(con.con, cnpjNota, biscoito.Codigo));
        }
        finally
        {
            con.FecharConexao();
        }
    }

    [Fact]
    public void ConversaoEmbalagem_ArredondaMeioParaCimaERecusaEmbalagemZerada()
    {
        // 1.50 for a box of 12 is 0.125 a unit: half a cent rounds up, not to the even 0.12.
        var custo = EstoqueImportacaoXmlService.CalcularConversaoEmbalagem(1, 12, 1.50m);
        Assert.Equal(0.13m, custo.CustoUnitario);
        // Quantities keep three decimals the same way: 1.0005 kg enters as 1.001.
        Assert.Equal(1.001m, EstoqueImportacaoXmlService.CalcularConversaoEmbalagem(1.0005m, 1, 10m).QuantidadeEntrada);
        Assert.Throws<ArgumentOutOfRangeException>(() => EstoqueImportacaoXmlService.CalcularConversaoEmbalagem(3, 0, 10m));
    }

    [Fact]
    public void QuantidadeDigitadaComPonto_EDecimalEMilharDaGradeSegue()
    {
        // 1.5 kg typed with a dot is one and a half; "1.500", as the grid shows 1500 units, stays 1500.
        var item = new ProdutoXml { Unidade = "KG", QuantidadeFormatada = "1.5" };
        Assert.Equal(1.5m, item.Quantidade);
        item.QuantidadeFormatada = "1.500";
        Assert.Equal(1500m, item.Quantidade);
    }
}
