/*
 * Keeps the many-to-many link between products and suppliers in MySQL, along with the codes each
 * supplier uses for a product. GarantirEstrutura creates both tables and seeds links from each
 * product's main supplier. Vincular and VincularPrincipal write links inside a transaction the
 * caller supplies, BuscarProduto turns a supplier document plus code back into a product id, and
 * Listar returns one product's links for display. The code table's key (fornecedor_id, codigo)
 * lets a supplier code belong to only one product, and Vincular checks that after writing.
 */
using System;
using System.Data;
using System.Linq;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class ProdutoFornecedorService
{
    public static void GarantirEstrutura(MySqlConnection conexao)
    {
        // One command runs three statements. The final INSERT IGNORE backfills a link for every
        // product whose fornecedor_id matches an existing supplier, and skips pairs that are
        // already present. The binary collation makes codigo matching case-sensitive and exact.
        const string sql =
            "\nCREATE TABLE IF NOT EXISTS produto_fornecedores (\n" +
            " produto_id INT NOT NULL, fornecedor_id INT NOT NULL,\n" +
            " ultimo_custo DECIMAL(18,6) NULL, ultima_compra DATETIME NULL,\n" +
            " PRIMARY KEY (produto_id, fornecedor_id)\n" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;\n" +
            "CREATE TABLE IF NOT EXISTS produto_fornecedor_codigos (\n" +
            " fornecedor_id INT NOT NULL, codigo VARCHAR(120) COLLATE utf8mb4_bin NOT NULL,\n" +
            " produto_id INT NOT NULL, PRIMARY KEY (fornecedor_id, codigo), KEY ix_produto (produto_id)\n" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;\n" +
            "INSERT IGNORE INTO produto_fornecedores (produto_id, fornecedor_id)\n" +
            " SELECT p.id, p.fornecedor_id FROM produtos p JOIN fornecedores f ON f.id=p.fornecedor_id;\n";

        using var comando = new MySqlCommand(sql, conexao);
        comando.ExecuteNonQuery();
        // Also prepares the lot/stock structure on the same connection, so a single call sets up
        // both.
        EstoqueLoteService.GarantirEstrutura(conexao);
    }

    /// <summary>
    /// Upserts the product-supplier link and, when a code is given, records it and confirms that
    /// the code belongs to this product. A conflict is raised as an exception; the caller owns the
    /// transaction.
    /// </summary>
    public static void Vincular(MySqlConnection conexao, MySqlTransaction transacao, int produtoId, int fornecedorId, string codigo = null, decimal? custoCompra = null)
    {
        // A null code becomes empty. The 120-character limit matches the VARCHAR(120) column.
        codigo = (codigo ?? "").Trim();
        if (codigo.Length > 120)
            throw new InvalidOperationException("O código do fornecedor deve ter até 120 caracteres.");

        // ultima_compra is set to NOW() only when a cost is passed. On an existing link, COALESCE
        // keeps the stored cost and date whenever the new cost is null, so a call without a cost
        // never erases them.
        const string sqlVinculo =
            "\nINSERT INTO produto_fornecedores (produto_id, fornecedor_id, ultimo_custo, ultima_compra)\n" +
            " VALUES (@p,@f,@c,CASE WHEN @c IS NULL THEN NULL ELSE NOW() END)\n" +
            "ON DUPLICATE KEY UPDATE ultimo_custo=COALESCE(VALUES(ultimo_custo),ultimo_custo),\n" +
            " ultima_compra=COALESCE(VALUES(ultima_compra),ultima_compra)";

        using var comandoVinculo = new MySqlCommand(sqlVinculo, conexao, transacao);
        comandoVinculo.Parameters.AddWithValue("@p", produtoId);
        comandoVinculo.Parameters.AddWithValue("@f", fornecedorId);
        comandoVinculo.Parameters.AddWithValue("@c", (object)custoCompra ?? DBNull.Value);
        comandoVinculo.ExecuteNonQuery();

        if (codigo.Length == 0)
            return;

        // On a duplicate (fornecedor_id, codigo) the update only rewrites codigo with itself, so
        // the existing produto_id is kept. The query below detects the clash.
        const string sqlCodigo =
            "\nINSERT INTO produto_fornecedor_codigos (fornecedor_id,codigo,produto_id) VALUES (@f,@c,@p)\n" +
            "ON DUPLICATE KEY UPDATE codigo=VALUES(codigo)";

        using var comandoCodigo = new MySqlCommand(sqlCodigo, conexao, transacao);
        comandoCodigo.Parameters.AddWithValue("@f", fornecedorId);
        comandoCodigo.Parameters.AddWithValue("@c", codigo);
        comandoCodigo.Parameters.AddWithValue("@p", produtoId);
        comandoCodigo.ExecuteNonQuery();

        // Reads the row back with FOR UPDATE so it stays locked for the rest of the transaction.
        // The LEFT JOIN still returns the row when the linked product no longer exists, with a
        // blank description.
        const string sqlConferencia =
            "\nSELECT c.produto_id, COALESCE(p.descricao, ''), COALESCE(p.codigo_barras, '')\n" +
            "FROM produto_fornecedor_codigos c\n" +
            "LEFT JOIN produtos p ON p.id=c.produto_id\n" +
            "WHERE c.fornecedor_id=@f AND c.codigo=@c\n" +
            "FOR UPDATE";

        using var comandoConferencia = new MySqlCommand(sqlConferencia, conexao, transacao);
        comandoConferencia.Parameters.AddWithValue("@f", fornecedorId);
        comandoConferencia.Parameters.AddWithValue("@c", codigo);

        using var leitor = comandoConferencia.ExecuteReader();
        if (!leitor.Read())
            throw new InvalidOperationException("Não foi possível confirmar o vínculo do código " + codigo + " desse fornecedor.");

        int produtoVinculado = leitor.GetInt32(0);
        // Same product means the code was new or already linked here, so the call succeeds.
        if (produtoVinculado == produtoId)
            return;

        string descricao = leitor.GetString(1).Trim();
        string codigoBarras = leitor.GetString(2).Trim();
        string produtoTexto = string.IsNullOrWhiteSpace(descricao)
            ? $"produto #{produtoVinculado}"
            : $"produto #{produtoVinculado} - {descricao}";
        string codigoBarrasTexto = string.IsNullOrWhiteSpace(codigoBarras)
            ? ""
            : " (código de barras " + codigoBarras + ")";
        // Example: supplier 7's code "ABC" is held by product 12 "ARROZ", and linking product 15
        // gives "O código ABC desse fornecedor já está vinculado ao produto #12 - ARROZ.",
        // followed by the barcode when one exists.
        throw new InvalidOperationException($"O código {codigo} desse fornecedor já está vinculado ao {produtoTexto}{codigoBarrasTexto}.");
    }

    /// <summary>
    /// Single-product form of the backfill in GarantirEstrutura. It does nothing when the product
    /// has no valid main supplier or the link already exists.
    /// </summary>
    public static void VincularPrincipal(MySqlConnection conexao, MySqlTransaction transacao, int produtoId)
    {
        const string sql =
            "INSERT IGNORE INTO produto_fornecedores (produto_id,fornecedor_id)\n" +
            "SELECT p.id,p.fornecedor_id FROM produtos p JOIN fornecedores f ON f.id=p.fornecedor_id WHERE p.id=@p";

        using var comando = new MySqlCommand(sql, conexao, transacao);
        comando.Parameters.AddWithValue("@p", produtoId);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Compares digits only on both sides. "12.345.678/0001-90" becomes "12345678000190", and the
    /// stored cnpj is stripped of '.', '/', '-' and spaces before matching. Returns 0 for no
    /// digits, a blank code or no match.
    /// </summary>
    public static int BuscarProduto(MySqlConnection conexao, string documento, string codigo, MySqlTransaction transacao = null)
    {
        string documentoDigitos = new string(documento.Where(char.IsDigit).ToArray());
        if (documentoDigitos.Length == 0 || string.IsNullOrWhiteSpace(codigo))
            return 0;

        const string sql =
            "SELECT DISTINCT c.produto_id\n" +
            "FROM produto_fornecedor_codigos c JOIN fornecedores f ON f.id=c.fornecedor_id\n" +
            "JOIN produtos p ON p.id=c.produto_id\n" +
            "WHERE REPLACE(REPLACE(REPLACE(REPLACE(f.cnpj,'.',''),'/',''),'-',''),' ','')=@doc AND c.codigo=@c";

        using var comando = new MySqlCommand(sql, conexao, transacao);
        comando.Parameters.AddWithValue("@doc", documentoDigitos);
        comando.Parameters.AddWithValue("@c", codigo.Trim());

        using var leitor = comando.ExecuteReader();
        if (!leitor.Read())
            return 0;

        int produtoId = leitor.GetInt32(0);
        // Because of DISTINCT, a second row means two different products. This happens when
        // several supplier records share the same CNPJ digits.
        if (leitor.Read())
            throw new InvalidOperationException("Existem vínculos diferentes para este CNPJ e código. Confira os fornecedores duplicados.");

        return produtoId;
    }

    /// <summary>
    /// Returns one row per linked supplier with its last cost, its last purchase and its codes
    /// joined as "A1, B2" in sorted order.
    /// </summary>
    public static DataTable Listar(MySqlConnection conexao, int produtoId)
    {
        // principal is 'Sim' only for the product's own fornecedor_id. With DESC, 'Sim' sorts
        // before '', so the main supplier comes first and the rest follow by name.
        const string sql =
            "SELECT f.id, f.nome AS fornecedor,\n" +
            "CASE WHEN p.fornecedor_id=f.id THEN 'Sim' ELSE '' END AS principal,\n" +
            "pf.ultimo_custo, pf.ultima_compra,\n" +
            "(SELECT GROUP_CONCAT(c.codigo ORDER BY c.codigo SEPARATOR ', ') FROM produto_fornecedor_codigos c\n" +
            " WHERE c.produto_id=pf.produto_id AND c.fornecedor_id=pf.fornecedor_id) AS codigos\n" +
            "FROM produto_fornecedores pf JOIN fornecedores f ON f.id=pf.fornecedor_id\n" +
            "JOIN produtos p ON p.id=pf.produto_id WHERE pf.produto_id=@p ORDER BY principal DESC,f.nome";

        using var comando = new MySqlCommand(sql, conexao);
        comando.Parameters.AddWithValue("@p", produtoId);

        var tabela = new DataTable();
        using var leitor = comando.ExecuteReader();
        tabela.Load(leitor);
        return tabela;
    }
}
