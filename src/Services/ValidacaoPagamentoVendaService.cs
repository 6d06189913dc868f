/*
 * Rounds both amounts to cents, away from zero, so 9.995 paid covers 10.00. A zero or negative
 * total is always covered.
 */
using System;

namespace Pdv_2._0.Services
{
    public static class ValidacaoPagamentoVendaService
    {
        public static bool ValorSuficiente(decimal valorPago, decimal totalVenda)
        {
            decimal pagoArredondado = decimal.Round(valorPago, 2, MidpointRounding.AwayFromZero);
            decimal totalArredondado = decimal.Round(totalVenda, 2, MidpointRounding.AwayFromZero);
            return totalArredondado <= 0m || (pagoArredondado > 0m && pagoArredondado >= totalArredondado);
        }
    }
}
