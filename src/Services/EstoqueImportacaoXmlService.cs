/*
 * Holds pure calculations for stock entries imported from invoice XML: converting package
 * quantities into units with a unit cost, normalizing unit names, and planning the stock change.
 * The records describe a purchase entry, which can be split into lot parcels, and a lot deduction
 * by id.
 */
using System;
using System.Collections.Generic;

namespace Pdv_2._0.Services;

public sealed class PlanoEstoqueImportacaoXml
{
    public decimal Variacao { get; init; }
    public decimal? EstoqueEsperado { get; init; }
    public bool UsaSaldoConferidoManualmente { get; init; }
}

public sealed class ConversaoEmbalagemXml
{
    public decimal QuantidadeEntrada { get; init; }
    public decimal CustoUnitario { get; init; }
}

public static class EstoqueImportacaoXmlService
{
    public static ConversaoEmbalagemXml CalcularConversaoEmbalagem(
        decimal quantidadeXml,
        decimal quantidadePorEmbalagem,
        decimal custoEmbalagem)
    {
        if (quantidadePorEmbalagem <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantidadePorEmbalagem), "A quantidade por embalagem deve ser maior que zero.");

        // For example, 2 packages of 12 costing 10.00 give 24 units at 0.83 each, since 10/12
        // rounds to two decimals. Midpoints round away from zero.
        decimal quantidadeEntrada = Math.Round(quantidadeXml * quantidadePorEmbalagem, 3, MidpointRounding.AwayFromZero);
        decimal custoUnitario = Math.Round(custoEmbalagem / quantidadePorEmbalagem, 2, MidpointRounding.AwayFromZero);
        return new ConversaoEmbalagemXml
        {
            QuantidadeEntrada = quantidadeEntrada,
            CustoUnitario = custoUnitario
        };
    }

    public static string NormalizarUnidade(string unidade)
    {
        string normalizada = (unidade ?? string.Empty).Trim().ToUpperInvariant();
        // Null becomes an empty string, and the result is trimmed, upper-cased and cut to at most
        // 20 characters.
        return normalizada.Length > 20 ? normalizada[..20] : normalizada;
    }

    public static PlanoEstoqueImportacaoXml CriarPlano(
        decimal estoqueNaLeitura,
        decimal quantidadeEntrada,
        decimal estoqueAposConferencia,
        bool saldoConferidoManualmente)
    {
        estoqueNaLeitura = Math.Round(estoqueNaLeitura, 3);
        quantidadeEntrada = Math.Round(quantidadeEntrada, 3);
        estoqueAposConferencia = Math.Round(estoqueAposConferencia, 3);

        // With no manual count, stock simply grows by the imported quantity and no expected
        // balance is set.
        if (!saldoConferidoManualmente)
        {
            return new PlanoEstoqueImportacaoXml
            {
                Variacao = quantidadeEntrada,
                UsaSaldoConferidoManualmente = false
            };
        }

        return new PlanoEstoqueImportacaoXml
        {
            Variacao = Math.Round(estoqueAposConferencia - estoqueNaLeitura, 3),
            EstoqueEsperado = estoqueNaLeitura,
            UsaSaldoConferidoManualmente = true
        };
    }
}

public sealed record EntradaCompraLote(
    int? FornecedorId,
    string Nota,
    string CodigoFornecedor,
    decimal Quantidade,
    decimal? Custo,
    string Lote,
    DateTime? Validade)
{
    public IReadOnlyList<ParcelaLote>? Lotes { get; init; }
}

public sealed record ParcelaLote(
    string Lote,
    DateTime? Validade,
    decimal Quantidade);

public sealed record BaixaLoteVenda(long Id, decimal Quantidade);
