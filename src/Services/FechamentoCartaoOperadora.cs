/*
 * Holds one row of a card closing for an operator and modality: transaction count with gross, fee
 * and net amounts, all set only at initialization.
 */
namespace Pdv_2._0.Services
{
    public sealed class FechamentoCartaoOperadora
    {
        public string Operadora { get; init; } = string.Empty;
        public string Modalidade { get; init; } = string.Empty;
        public int Transacoes { get; init; }
        public decimal Bruto { get; init; }
        public decimal Taxa { get; init; }
        public decimal Liquido { get; init; }
    }
}
