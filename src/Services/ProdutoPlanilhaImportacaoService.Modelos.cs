/*
 * Data shapes for importing products from a spreadsheet: one record per product read, a reading
 * result that holds the products together with error messages, and the counts an import reports.
 * The types only carry values and do no work of their own.
 */
using System.Collections.Generic;
using System.IO.Compression;
using MySqlConnector;

namespace Pdv_2._0.Services;

public sealed class ProdutoPlanilhaImportacao
{
    public int Linha { get; init; }
    public string CodigoBarras { get; init; } = string.Empty;
    public string CodigoOrigem { get; init; } = string.Empty;
    public string Descricao { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
    public string Marca { get; init; } = string.Empty;
    public string FornecedorNome { get; init; } = string.Empty;
    public string Unidade { get; init; } = string.Empty;
    public string Ncm { get; init; } = string.Empty;
    public string Cest { get; init; } = string.Empty;
    public string Cfop { get; init; } = string.Empty;
    /// <summary>
    /// The fiscal code fields default to these values when the reader does not set them.
    /// </summary>
    public string IcmsOrigem { get; init; } = "0";
    public string IcmsCsosn { get; init; } = "102";
    public string CstPis { get; init; } = "49";
    public string CstCofins { get; init; } = "49";
    public decimal PrecoCusto { get; init; }
    public decimal PrecoVenda { get; init; }
    public decimal Estoque { get; init; }
    public int EstoqueMinimo { get; init; }
    /// <summary>
    /// A product is active and allows discounts unless the reader sets these to false.
    /// </summary>
    public bool Ativo { get; init; } = true;
    public bool PermiteDesconto { get; init; } = true;
    public string Observacoes { get; init; } = string.Empty;
}

public sealed class LeituraProdutosPlanilha
{
    /// <summary>
    /// Both lists are get-only and start empty, so readers add to them instead of replacing them.
    /// </summary>
    public List<ProdutoPlanilhaImportacao> Produtos { get; } = new();
    public List<string> Erros { get; } = new();
}

public sealed class ResultadoImportacaoProdutos
{
    public int Incluidos { get; init; }
    /// <summary>
    /// Products that already exist are counted here, not in Incluidos.
    /// </summary>
    public int IgnoradosExistentes { get; init; }
}
