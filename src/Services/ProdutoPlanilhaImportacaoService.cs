/*
 * Reads products from a named sheet of an .xlsx file and inserts them into the produtos table. Ler
 * opens the file as a zip and parses the OpenXML parts directly. It finds the sheet through the
 * workbook relationships, turns each row into a map from column index to text, validates each row
 * and returns valid products along with per-line error messages. Importar then takes those
 * products and inserts, in one transaction, only those whose barcode is not already stored. Header
 * names, barcodes inside the file and existing barcodes are all compared with the case-insensitive
 * Comparador.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class ProdutoPlanilhaImportacaoService
    {
        private static readonly StringComparer Comparador = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// The sheet name is matched ignoring case. Row 0 is the header row, and columns are found
        /// by header text, so their order in the sheet does not matter.
        /// </summary>
        public static LeituraProdutosPlanilha Ler(string caminho, string nomeAba = "Importação")
        {
            if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
                throw new FileNotFoundException("A planilha selecionada não foi encontrada.", caminho);
            if (!string.Equals(Path.GetExtension(caminho), ".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Selecione uma planilha no formato .xlsx.");

            using var zip = ZipFile.OpenRead(caminho);
            XNamespace planilhaNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace relacoesNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pacoteNs = "http://schemas.openxmlformats.org/package/2006/relationships";

            var workbook = CarregarXml(zip, "xl/workbook.xml");
            var sheet = workbook.Descendants(planilhaNs + "sheet")
                .FirstOrDefault(s => string.Equals((string?)s.Attribute("name"), nomeAba, StringComparison.OrdinalIgnoreCase));
            if (sheet is null)
                throw new InvalidOperationException($"A planilha precisa conter a aba '{nomeAba}'.");

            // A sheet entry refers to its XML part only through an r:id. The id is looked up in
            // workbook.xml.rels to get the Target path.
            var relId = (string?)sheet.Attribute(relacoesNs + "id") ?? string.Empty;
            var rels = CarregarXml(zip, "xl/_rels/workbook.xml.rels");
            var relacao = rels.Descendants(pacoteNs + "Relationship")
                .FirstOrDefault(r => string.Equals((string?)r.Attribute("Id"), relId, StringComparison.Ordinal));
            var destino = relacao?.Attribute("Target")?.Value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(destino))
                throw new InvalidOperationException("Não foi possível localizar os dados da aba de importação.");

            // A Target starting with '/' is relative to the package root; any other Target is
            // relative to "xl/". For example, "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml".
            var caminhoSheet = destino.StartsWith("/", StringComparison.Ordinal)
                ? destino.TrimStart('/')
                : "xl/" + destino.Replace("\\", "/").TrimStart('/');
            caminhoSheet = NormalizarCaminhoZip(caminhoSheet);
            var sheetXml = CarregarXml(zip, caminhoSheet);
            var strings = CarregarStringsCompartilhadas(zip, planilhaNs);

            // Each row element becomes a dictionary from zero-based column index to cell text.
            // Cells that are absent from the XML are simply missing keys, and Campo reads them as
            // empty text.
            var linhas = sheetXml.Descendants(planilhaNs + "row")
                .Select(row => row.Elements(planilhaNs + "c").ToDictionary(
                    cell => IndiceColuna((string?)cell.Attribute("r") ?? string.Empty),
                    cell => LerCelula(cell, strings, planilhaNs)))
                .ToList();

            if (linhas.Count == 0)
                throw new InvalidOperationException("A aba de importação está vazia.");

            // Header text is trimmed and mapped to its column index. Blank header cells are
            // ignored.
            var cabecalhos = linhas[0]
                .Where(c => !string.IsNullOrWhiteSpace(c.Value))
                .ToDictionary(c => c.Value.Trim(), c => c.Key, Comparador);

            var obrigatorias = new[]
            {
                "codigo_barras", "descricao", "unidade", "preco_custo", "preco_venda", "estoque"
            };
            var faltando = obrigatorias.Where(c => !cabecalhos.ContainsKey(c)).ToArray();
            if (faltando.Length > 0)
                throw new InvalidOperationException("Colunas obrigatórias ausentes: " + string.Join(", ", faltando));

            var resultado = new LeituraProdutosPlanilha();
            var codigosNoArquivo = new HashSet<string>(Comparador);

            for (int i = 1; i < linhas.Count; i++)
            {
                var linha = linhas[i];
                var linhaExcel = i + 1;
                var codigo = Campo(linha, cabecalhos, "codigo_barras").Trim();
                var descricao = Campo(linha, cabecalhos, "descricao").Trim().ToUpperInvariant();
                // Rows with both barcode and description blank are treated as filler and skipped
                // without an error.
                if (string.IsNullOrWhiteSpace(codigo) && string.IsNullOrWhiteSpace(descricao))
                    continue;

                var erros = new List<string>();
                if (string.IsNullOrWhiteSpace(codigo))
                    erros.Add("código vazio");
                if (codigo.Length > 50)
                    erros.Add("código acima de 50 caracteres");
                // The code is recorded even when the row fails for other reasons. A later row with
                // the same code, in any letter case, is still flagged as a duplicate.
                if (!codigosNoArquivo.Add(codigo))
                    erros.Add("código duplicado na planilha");
                if (string.IsNullOrWhiteSpace(descricao))
                    erros.Add("descrição vazia");
                if (descricao.Length > 120)
                    erros.Add("descrição acima de 120 caracteres");

                var unidade = Campo(linha, cabecalhos, "unidade").Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(unidade)) erros.Add("unidade vazia");
                if (unidade.Length > 20) erros.Add("unidade acima de 20 caracteres");

                var custoTexto = Campo(linha, cabecalhos, "preco_custo");
                var vendaTexto = Campo(linha, cabecalhos, "preco_venda");
                var estoqueTexto = Campo(linha, cabecalhos, "estoque");
                // Example: "12.50" parses as 12.50 in the invariant culture. "12,50" and
                // "1.234,56" fail there and fall back to pt-BR, giving 12.50 and 1234.56. "1.234"
                // succeeds in invariant as 1.234.
                bool custoOk = TentarDecimal(custoTexto, out var custo);
                bool vendaOk = TentarDecimal(vendaTexto, out var venda);
                bool estoqueOk = TentarDecimal(estoqueTexto, out var estoque);
                if (!custoOk || custo < 0) erros.Add("custo inválido");
                if (!vendaOk || venda <= 0) erros.Add("preço de venda inválido");
                if (!estoqueOk || estoque < 0) erros.Add("estoque inválido");

                var ncm = SomenteDigitos(Campo(linha, cabecalhos, "ncm"));
                var cest = SomenteDigitos(Campo(linha, cabecalhos, "cest"));
                var cfop = SomenteDigitos(Campo(linha, cabecalhos, "cfop"));
                // NCM is optional but must be exactly 8 digits when present. CFOP is cut to its
                // first 4 digits and is never rejected.
                if (ncm.Length > 0 && ncm.Length != 8) erros.Add("NCM deve ter 8 dígitos");
                if (cest.Length > 7) erros.Add("CEST acima de 7 dígitos");
                if (cfop.Length > 4) cfop = cfop[..4];

                // A row with any error gives one message, such as "Linha 5: código vazio,
                // descrição vazia.", and no product.
                if (erros.Count > 0)
                {
                    resultado.Erros.Add($"Linha {linhaExcel}: {string.Join(", ", erros)}.");
                    continue;
                }

                // An unparsable minimum leaves estoqueMinimo at 0, and negatives are raised to 0.
                // This column never makes a row fail.
                TentarInteiro(Campo(linha, cabecalhos, "estoque_minimo"), out var estoqueMinimo);
                if (estoqueMinimo < 0) estoqueMinimo = 0;
                // Categoria and Marca are cut to 30 characters. Blank tax fields get the defaults
                // shown: CFOP 5102, origin 0, CSOSN 102 and PIS/COFINS 49.
                resultado.Produtos.Add(new ProdutoPlanilhaImportacao
                {
                    Linha = linhaExcel,
                    CodigoBarras = codigo,
                    CodigoOrigem = Campo(linha, cabecalhos, "codigo_origem_nex"),
                    Descricao = descricao,
                    Categoria = Limitar(Campo(linha, cabecalhos, "categoria").Trim().ToUpperInvariant(), 30),
                    Marca = Limitar(Campo(linha, cabecalhos, "marca").Trim().ToUpperInvariant(), 30),
                    FornecedorNome = Campo(linha, cabecalhos, "fornecedor_nome").Trim().ToUpperInvariant(),
                    Unidade = unidade,
                    PrecoCusto = custo,
                    PrecoVenda = venda,
                    Estoque = estoque,
                    EstoqueMinimo = estoqueMinimo,
                    Ncm = ncm,
                    Cest = cest,
                    Cfop = string.IsNullOrWhiteSpace(cfop) ? "5102" : cfop,
                    IcmsOrigem = Padrao(Campo(linha, cabecalhos, "icms_origem"), "0"),
                    IcmsCsosn = Padrao(Campo(linha, cabecalhos, "icms_csosn"), "102"),
                    CstPis = Padrao(Campo(linha, cabecalhos, "cst_pis"), "49"),
                    CstCofins = Padrao(Campo(linha, cabecalhos, "cst_cofins"), "49"),
                    Ativo = LerBooleano(Campo(linha, cabecalhos, "ativo"), true),
                    PermiteDesconto = LerBooleano(Campo(linha, cabecalhos, "permite_desconto"), true),
                    Observacoes = MontarObservacao(
                        Campo(linha, cabecalhos, "observacoes"),
                        Campo(linha, cabecalhos, "fornecedor_nome"),
                        Campo(linha, cabecalhos, "codigo_origem_nex")),
                });
            }

            return resultado;
        }

        /// <summary>
        /// Returns counts of inserted rows and of rows skipped because their barcode already
        /// existed. An empty input returns an empty result without touching the database.
        /// </summary>
        public static ResultadoImportacaoProdutos Importar(
            MySqlConnection conexao,
            IReadOnlyCollection<ProdutoPlanilhaImportacao> produtos)
        {
            if (produtos.Count == 0)
                return new ResultadoImportacaoProdutos();

            // Existing barcodes are read before the transaction starts, trimmed, and compared
            // ignoring case.
            var codigosExistentes = new HashSet<string>(Comparador);
            using (var cmd = new MySqlCommand(
                "SELECT codigo_barras FROM produtos WHERE codigo_barras IS NOT NULL",
                conexao))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var codigo = reader.GetString(0).Trim();
                    if (!string.IsNullOrWhiteSpace(codigo))
                        codigosExistentes.Add(codigo);
                }
            }

            int incluidos = 0;
            int ignorados = 0;
            using var transacao = conexao.BeginTransaction();
            try
            {
                const string sql = @"INSERT INTO produtos
                (codigo_barras, descricao, categoria, marca, unidade, preco_custo, preco_venda,
                 estoque, estoque_minimo, obs, fornecedor_id, ncm, cest, cfop, icms_origem,
                 icms_csosn, cst_pis, cst_cofins, csosn, ativo, permite_desconto)
                VALUES
                (@codigo, @descricao, @categoria, @marca, @unidade, @custo, @venda,
                 @estoque, @minimo, @obs, NULL, @ncm, @cest, @cfop, @origem,
                 @csosn, @pis, @cofins, @csosn, @ativo, @desconto)";
                // A single command with typed parameters is reused for every row, and only the
                // values change per product. @csosn fills both the icms_csosn and csosn columns,
                // and fornecedor_id is always NULL.
                using var insert = new MySqlCommand(sql, conexao, transacao);
                insert.Parameters.Add("@codigo", MySqlDbType.VarString);
                insert.Parameters.Add("@descricao", MySqlDbType.VarString);
                insert.Parameters.Add("@categoria", MySqlDbType.VarString);
                insert.Parameters.Add("@marca", MySqlDbType.VarString);
                insert.Parameters.Add("@unidade", MySqlDbType.VarString);
                insert.Parameters.Add("@custo", MySqlDbType.Decimal);
                insert.Parameters.Add("@venda", MySqlDbType.Decimal);
                insert.Parameters.Add("@estoque", MySqlDbType.Decimal);
                insert.Parameters.Add("@minimo", MySqlDbType.Int32);
                insert.Parameters.Add("@obs", MySqlDbType.VarString);
                insert.Parameters.Add("@ncm", MySqlDbType.VarString);
                insert.Parameters.Add("@cest", MySqlDbType.VarString);
                insert.Parameters.Add("@cfop", MySqlDbType.VarString);
                insert.Parameters.Add("@origem", MySqlDbType.Int32);
                insert.Parameters.Add("@csosn", MySqlDbType.VarString);
                insert.Parameters.Add("@pis", MySqlDbType.VarString);
                insert.Parameters.Add("@cofins", MySqlDbType.VarString);
                insert.Parameters.Add("@ativo", MySqlDbType.Byte);
                insert.Parameters.Add("@desconto", MySqlDbType.Byte);

                foreach (var p in produtos)
                {
                    if (codigosExistentes.Contains(p.CodigoBarras))
                    {
                        ignorados++;
                        continue;
                    }

                    insert.Parameters["@codigo"].Value = p.CodigoBarras;
                    insert.Parameters["@descricao"].Value = p.Descricao;
                    insert.Parameters["@categoria"].Value = ValorOuDbNull(p.Categoria);
                    insert.Parameters["@marca"].Value = ValorOuDbNull(p.Marca);
                    insert.Parameters["@unidade"].Value = p.Unidade;
                    insert.Parameters["@custo"].Value = p.PrecoCusto;
                    insert.Parameters["@venda"].Value = p.PrecoVenda;
                    insert.Parameters["@estoque"].Value = p.Estoque;
                    insert.Parameters["@minimo"].Value = p.EstoqueMinimo;
                    insert.Parameters["@obs"].Value = ValorOuDbNull(p.Observacoes);
                    insert.Parameters["@ncm"].Value = ValorOuDbNull(p.Ncm);
                    insert.Parameters["@cest"].Value = ValorOuDbNull(p.Cest);
                    insert.Parameters["@cfop"].Value = ValorOuDbNull(p.Cfop);
                    // An IcmsOrigem that is not an integer is stored as 0.
                    insert.Parameters["@origem"].Value = int.TryParse(p.IcmsOrigem, out var origem) ? origem : 0;
                    insert.Parameters["@csosn"].Value = p.IcmsCsosn;
                    insert.Parameters["@pis"].Value = p.CstPis;
                    insert.Parameters["@cofins"].Value = p.CstCofins;
                    insert.Parameters["@ativo"].Value = p.Ativo ? 1 : 0;
                    insert.Parameters["@desconto"].Value = p.PermiteDesconto ? 1 : 0;
                    insert.ExecuteNonQuery();
                    // Adding the inserted barcode makes a repeated barcode later in the same input
                    // count as ignored rather than being inserted twice.
                    codigosExistentes.Add(p.CodigoBarras);
                    incluidos++;
                }

                transacao.Commit();
                return new ResultadoImportacaoProdutos
                {
                    Incluidos = incluidos,
                    IgnoradosExistentes = ignorados,
                };
            }
            catch
            {
                try { transacao.Rollback(); } catch { }
                throw;
            }
        }

        private static XDocument CarregarXml(ZipArchive zip, string caminho)
        {
            // A missing part is reported with its path inside the zip.
            var entrada = zip.GetEntry(caminho) ?? throw new InvalidOperationException($"Estrutura XLSX inválida: {caminho}");
            using var stream = entrada.Open();
            return XDocument.Load(stream);
        }

        /// <summary>
        /// A workbook with no sharedStrings part gives an empty list. Each si entry concatenates
        /// all of its t descendants, so rich-text runs are joined into one string.
        /// </summary>
        private static List<string> CarregarStringsCompartilhadas(ZipArchive zip, XNamespace ns)
        {
            var entrada = zip.GetEntry("xl/sharedStrings.xml");
            if (entrada is null)
                return new List<string>();

            using var stream = entrada.Open();
            var xml = XDocument.Load(stream);
            return xml.Descendants(ns + "si")
                .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value)))
                .ToList();
        }

        /// <summary>
        /// An inline string returns its text, and a shared string returns the list entry at its
        /// index. A boolean becomes "1" or "0". Anything else, including numbers and a
        /// shared-string index outside the list, returns the raw v text.
        /// </summary>
        private static string LerCelula(XElement cell, IReadOnlyList<string> strings, XNamespace ns)
        {
            var tipo = (string?)cell.Attribute("t") ?? string.Empty;
            if (tipo == "inlineStr")
                return string.Concat(cell.Descendants(ns + "t").Select(t => t.Value));

            var bruto = cell.Element(ns + "v")?.Value ?? string.Empty;
            if (tipo == "s" && int.TryParse(bruto, out var indice) && indice >= 0 && indice < strings.Count)
                return strings[indice];
            if (tipo == "b")
                return bruto == "1" ? "1" : "0";
            return bruto;
        }

        /// <summary>
        /// Converts the letters of a cell reference from base 26 to a zero-based column. "C3" gives
        /// 2, and "AB12" gives 1*26+2 = 28, then 27. A reference with no letters gives 0.
        /// </summary>
        private static int IndiceColuna(string referencia)
        {
            int resultado = 0;
            foreach (var ch in referencia.TakeWhile(char.IsLetter))
                resultado = resultado * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            return Math.Max(0, resultado - 1);
        }

        /// <summary>
        /// Drops empty and "." segments, and lets ".." remove the previous segment. For example,
        /// "xl/worksheets/../worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml". A ".." at
        /// the start is discarded.
        /// </summary>
        private static string NormalizarCaminhoZip(string caminho)
        {
            var partes = new List<string>();
            foreach (var parte in caminho.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (parte == ".")
                    continue;
                if (parte == "..")
                {
                    if (partes.Count > 0)
                        partes.RemoveAt(partes.Count - 1);
                    continue;
                }
                partes.Add(parte);
            }
            return string.Join("/", partes);
        }

        /// <summary>
        /// Returns empty text when the header is absent or when the row has no cell in that column.
        /// </summary>
        private static string Campo(Dictionary<int, string> linha, Dictionary<string, int> cabecalhos, string nome)
            => cabecalhos.TryGetValue(nome, out int coluna) && linha.TryGetValue(coluna, out var valor)
                ? valor
                : string.Empty;

        /// <summary>
        /// Tries the invariant culture first because numeric cells are stored that way, then falls
        /// back to pt-BR for typed text with comma decimals.
        /// </summary>
        private static bool TentarDecimal(string texto, out decimal valor)
            => decimal.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
               || decimal.TryParse(texto, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out valor);

        private static bool TentarInteiro(string texto, out int valor)
            => int.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
               || int.TryParse(texto, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out valor);

        private static string SomenteDigitos(string texto)
            => new(texto.Where(char.IsDigit).ToArray());

        private static string Limitar(string texto, int tamanho)
            => texto.Length <= tamanho ? texto : texto[..tamanho];

        private static string Padrao(string texto, string padrao)
            => string.IsNullOrWhiteSpace(texto) ? padrao : texto.Trim();

        private static object ValorOuDbNull(string texto)
            => string.IsNullOrWhiteSpace(texto) ? DBNull.Value : texto;

        /// <summary>
        /// A blank cell gives the default. Otherwise only 1, SIM, TRUE or VERDADEIRO, in any case,
        /// are true, and any other text such as "0" or "NÃO" is false.
        /// </summary>
        private static bool LerBooleano(string texto, bool padrao)
        {
            if (string.IsNullOrWhiteSpace(texto))
                return padrao;
            var normalizado = texto.Trim().ToUpperInvariant();
            return normalizado is "1" or "SIM" or "TRUE" or "VERDADEIRO";
        }

        /// <summary>
        /// Joins the note, supplier name and origin code with " | ", labelling the last two, then
        /// cuts the result to 100 characters. For example: "Frágil | Fornecedor NEX: X | Código
        /// NEX: 9".
        /// </summary>
        private static string MontarObservacao(string observacao, string fornecedor, string codigoOrigem)
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(observacao))
                partes.Add(observacao.Trim());
            if (!string.IsNullOrWhiteSpace(fornecedor))
                partes.Add("Fornecedor NEX: " + fornecedor.Trim());
            if (!string.IsNullOrWhiteSpace(codigoOrigem))
                partes.Add("Código NEX: " + codigoOrigem.Trim());
            return Limitar(string.Join(" | ", partes), 100);
        }
    }
}
