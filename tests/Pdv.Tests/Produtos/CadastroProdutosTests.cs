/*
 * Integration tests that seed rows in the shared MySQL database through BancoFixture, then call
 * the product services over an open Conexao and check what they return and store. Barcodes, the
 * CNPJ and the brand get random parts so repeated runs against the same database do not collide on
 * existing values. The spreadsheet test writes a small .xlsx to the temp folder with
 * EscreverPlanilha, reads and imports it, then deletes the file. The banco collection keeps xUnit
 * from running these tests in parallel with others in that collection.
 */
using System.IO.Compression;
using System.Text;
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Produtos;

/// <summary>
/// Supplier codes, spreadsheet import and batch prices, through the services the product windows
/// call.
/// </summary>
[Collection("banco")]
public class CadastroProdutosTests
{
    /// <summary>
    /// Appending LAST_INSERT_ID makes the same command yield the new row's auto-increment id, which
    /// Convert.ToInt32 turns from the value Executar returns into an int.
    /// </summary>
    private static int Inserir(string sql, params (string, object?)[] p)
        => Convert.ToInt32(BancoFixture.Executar(sql + "; SELECT LAST_INSERT_ID();", p));

    [Fact]
    public void CodigoDoFornecedor_NaoPassaAApontarParaOutroProduto()
    {
        // Random.Next excludes its upper bound, so the suffix runs from 10 to 98.
        string cnpj = "12.345.678/0001-" + Random.Shared.Next(10, 99);
        int fornecedor = Inserir("INSERT INTO fornecedores (nome, cnpj) VALUES ('DISTRIBUIDORA TESTE', @c)", ("@c", cnpj));
        int produto = Inserir("INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
                              "VALUES (@b, 'CAFE 500G', 'UN', 0, 18, 0, 0, 1)", ("@b", "78960" + Random.Shared.Next(10000000, 99999999)));
        // A second product, used only to try to take the supplier code already linked to the
        // first.
        int outro = Inserir("INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
                            "VALUES (@b, 'CHA 100G', 'UN', 0, 9, 0, 0, 1)", ("@b", "78961" + Random.Shared.Next(10000000, 99999999)));

        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            // Runs on the open connection before any link is made.
            ProdutoFornecedorService.GarantirEstrutura(con.con);
            using (var tx = con.con.BeginTransaction())
            {
                // Committed on its own so that CF-500 is already stored when the conflicting link
                // runs in a new transaction.
                ProdutoFornecedorService.Vincular(con.con, tx, produto, fornecedor, "CF-500", 7.5m);
                tx.Commit();
            }

            // The same supplier code cannot point at a second product.
            using var tx2 = con.con.BeginTransaction();
            // The message must name the product that already holds the code. tx2 is never
            // committed, so disposing it rolls back.
            var erro = Assert.Throws<InvalidOperationException>(() =>
                ProdutoFornecedorService.Vincular(con.con, tx2, outro, fornecedor, "CF-500", 3m));
            Assert.Contains("CAFE 500G", erro.Message);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    [Fact]
    public void PlanilhaDeProdutos_ImportaLinhasValidasEIgnoraCodigosExistentes()
    {
        string existente = "78970" + Random.Shared.Next(10000000, 99999999);
        string novo = "78971" + Random.Shared.Next(10000000, 99999999);
        Inserir("INSERT INTO produtos (codigo_barras, descricao, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
                "VALUES (@b, 'JA CADASTRADO', 'UN', 1, 2, 0, 0, 1)", ("@b", existente));

        string arquivo = Path.Combine(Path.GetTempPath(), "pdv-planilha-" + Guid.NewGuid().ToString("N") + ".xlsx");
        // The header is sheet row 1. Row 2 mixes comma and dot decimals and a dotted NCM. Row 3
        // repeats a stored barcode. Row 4 has an empty code, so its cell is left out. Row 5 has a
        // sale price of 0.
        EscreverPlanilha(arquivo, "Importação", new[]
        {
            new[] { "codigo_barras", "descricao", "unidade", "preco_custo", "preco_venda", "estoque", "ncm", "estoque_minimo" },
            new[] { novo, "Biscoito recheado", "un", "2,10", "4.50", "12", "1905.31.00", "10,00" },
            new[] { existente, "Repetido no banco", "UN", "1", "2", "0", "" },
            new[] { "", "Sem codigo", "UN", "1", "2", "0", "" },
            new[] { "78972000000001", "Preco zerado", "UN", "1", "0", "0", "" }
        });
        try
        {
            var leitura = ProdutoPlanilhaImportacaoService.Ler(arquivo);
            // Reading keeps the barcode already in the database (rows 2 and 3); only rows 4 and 5
            // become errors.
            Assert.Equal(2, leitura.Produtos.Count);
            Assert.Equal(2, leitura.Erros.Count);
            // "10,00" reads as 10, so a comma is taken as the decimal separator.
            Assert.Equal(10, leitura.Produtos[0].EstoqueMinimo);
            Assert.Contains(leitura.Erros, e => e.StartsWith("Linha 4:") && e.Contains("código vazio"));
            Assert.Contains(leitura.Erros, e => e.StartsWith("Linha 5:") && e.Contains("preço de venda inválido"));

            var con = new Conexao();
            con.AbrirConexao();
            ResultadoImportacaoProdutos r;
            try { r = ProdutoPlanilhaImportacaoService.Importar(con.con, leitura.Produtos); }
            finally { con.FecharConexao(); }

            // The duplicate row is refused only at import, counted as ignored instead of as an
            // error.
            Assert.Equal(1, r.Incluidos);
            Assert.Equal(1, r.IgnoradosExistentes);
            // The stored values show the description and unit in upper case, "2,10" and "4.50"
            // saved as 2.10 and 4.50, and the NCM with its dots removed.
            Assert.Equal("BISCOITO RECHEADO|UN|2.10|4.50|19053100", BancoFixture.Executar(
                "SELECT CONCAT(descricao,'|',unidade,'|',FORMAT(preco_custo,2),'|',FORMAT(preco_venda,2),'|',ncm) FROM produtos WHERE codigo_barras=@b", ("@b", novo)));
        }
        finally
        {
            File.Delete(arquivo);
        }
    }

    [Fact]
    public void PrecosEmLote_AplicaPercentualERecusaCadastroAlteradoEmOutroComputador()
    {
        // The random brand limits the search to exactly the two products inserted below.
        string marca = "LOTE" + Random.Shared.Next(100000, 999999);
        int a = Inserir("INSERT INTO produtos (codigo_barras, descricao, marca, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
                        "VALUES (@b, @d, @m, 'UN', 10, 20, 0, 0, 1)", ("@b", "7898" + Random.Shared.Next(100000000, 999999999)), ("@d", marca + " A"), ("@m", marca));
        int b = Inserir("INSERT INTO produtos (codigo_barras, descricao, marca, unidade, preco_custo, preco_venda, estoque, estoque_minimo, ativo) " +
                        "VALUES (@b, @d, @m, 'UN', 3, 5, 0, 0, 1)", ("@b", "7899" + Random.Shared.Next(100000000, 999999999)), ("@d", marca + " B"), ("@m", marca));

        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            var lista = AtualizacaoPrecoLoteService.Pesquisar(con.con, marca, true);
            Assert.Equal(new[] { a, b }, lista.Select(p => p.Id).OrderBy(i => i));
            // A 10% rise on the sale price only: A goes from 20 to 22 and B from 5 to 5.5. Costs
            // stay unchanged.
            foreach (var p in lista) p.AplicarPercentual(10, aplicarCusto: false, aplicarVenda: true);

            // Someone else changes product B after the search: the whole batch is refused.
            BancoFixture.Executar("UPDATE produtos SET preco_venda = 6 WHERE id=@p", ("@p", b));
            // B's price no longer matches what was read, so Salvar throws. The next check shows A
            // still at 20, so no part of the batch was saved.
            Assert.Throws<InvalidOperationException>(() => AtualizacaoPrecoLoteService.Salvar(con.con, lista, "TESTE"));
            Assert.Equal(20m, Convert.ToDecimal(BancoFixture.Executar("SELECT preco_venda FROM produtos WHERE id=@p", ("@p", a))));

            // A fresh search reads B at 6, so the same 10% gives 6.6. Salvar returns the count of
            // products updated.
            lista = AtualizacaoPrecoLoteService.Pesquisar(con.con, marca, true);
            foreach (var p in lista) p.AplicarPercentual(10, aplicarCusto: false, aplicarVenda: true);
            Assert.Equal(2, AtualizacaoPrecoLoteService.Salvar(con.con, lista, "TESTE"));
            Assert.Equal(22m, Convert.ToDecimal(BancoFixture.Executar("SELECT preco_venda FROM produtos WHERE id=@p", ("@p", a))));
            Assert.Equal(6.6m, Convert.ToDecimal(BancoFixture.Executar("SELECT preco_venda FROM produtos WHERE id=@p", ("@p", b))));
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>A minimal .xlsx: workbook, its relationships and one sheet of inline strings.</summary>
    private static void EscreverPlanilha(string caminho, string aba, string[][] linhas)
    {
        using var zip = ZipFile.Open(caminho, ZipArchiveMode.Create);
        void Parte(string nome, string xml)
        {
            // UTF8Encoding(false) writes no byte-order mark before the XML.
            using var s = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false));
            s.Write(xml);
        }
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // The workbook lists one sheet whose r:id, rId1, is resolved by the relationships part
        // below to worksheets/sheet1.xml.
        Parte("xl/workbook.xml",
            $"<workbook xmlns=\"{ns}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
            $"<sheets><sheet name=\"{aba}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        Parte("xl/_rels/workbook.xml.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        var sb = new StringBuilder($"<worksheet xmlns=\"{ns}\"><sheetData>");
        for (int i = 0; i < linhas.Length; i++)
        {
            // Row numbers in r are 1-based, matching the "Linha N" numbers in the reader's errors.
            sb.Append($"<row r=\"{i + 1}\">");
            for (int j = 0; j < linhas[i].Length; j++)
                if (linhas[i][j].Length > 0)
                    sb.Append($"<c r=\"{(char)('A' + j)}{i + 1}\" t=\"inlineStr\"><is><t>{System.Security.SecurityElement.Escape(linhas[i][j])}</t></is></c>");
            sb.Append("</row>");
        }
        sb.Append("</sheetData></worksheet>");
        Parte("xl/worksheets/sheet1.xml", sb.ToString());
    }
}
