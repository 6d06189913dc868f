/*
 * Holds the identifiers, quantities, balances before and after, and unit value of a credit
 * withdrawal, as init-only values set when the object is created.
 */
namespace Pdv_2._0.Services
{
    /// <summary>Resultado de uma retirada do crédito por quantidade original da venda.</summary>
    public sealed class ClienteCreditoRetiradaResultado
    {
        public long IdCredito { get; init; }
        public int IdCliente { get; init; }
        public int IdProduto { get; init; }
        public string Produto { get; init; } = string.Empty;
        /// <summary>
        /// Unidade defaults to UN and Produto to empty, so neither string is null when left unset.
        /// </summary>
        public string Unidade { get; init; } = "UN";
        public decimal QuantidadeOriginal { get; init; }
        public decimal QuantidadeRetirada { get; init; }
        public decimal QuantidadeRetiradaTotal { get; init; }
        public decimal SaldoAnterior { get; init; }
        public decimal SaldoApos { get; init; }
        public decimal ValorUnitario { get; init; }
        public long IdVendaOrigem { get; init; }
    }
}
