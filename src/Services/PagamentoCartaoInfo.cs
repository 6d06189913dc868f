/*
 * Holds the card details of one payment, covering both amounts and fees, plus the label printed on
 * the receipt.
 */
using System.Text.Json;

namespace Pdv_2._0.Services;

public sealed class PagamentoCartaoInfo
{
    public int Sequencia { get; init; }
    public string Tipo { get; init; } = string.Empty;
    public int Parcelas { get; init; } = 1;
    public int? OperadoraId { get; init; }
    public string OperadoraNome { get; init; } = string.Empty;
    public decimal ValorBruto { get; init; }
    public decimal ValorBase { get; init; }
    public decimal AcrescimoCliente { get; init; }
    public decimal ValorLiquido { get; init; }
    public decimal TaxaPercentual { get; init; }
    public decimal TaxaValor { get; init; }

    /// <summary>
    /// A blank Tipo prints as "Cartao". A type containing "CREDITO" with more than one installment
    /// gets a suffix, so "CREDITO" with 3 gives "CREDITO 3x".
    /// </summary>
    public string DescricaoCupom
    {
        get
        {
            var tipo = string.IsNullOrWhiteSpace(Tipo) ? "Cartao" : Tipo.Trim();
            return tipo.Contains("CREDITO", StringComparison.OrdinalIgnoreCase) && Parcelas > 1
                ? $"{tipo} {Parcelas}x"
                : tipo;
        }
    }
}
