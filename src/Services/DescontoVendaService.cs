/*
 * Computes the discount room of a sale as the item total plus the surcharge, each clamped at zero.
 * A discount exceeds it only if, after rounding both to cents with midpoints away from zero, it is
 * larger. Example: 10.005 against 10.00 rounds to 10.01 and exceeds.
 */
namespace Pdv_2._0.Services;

public static class DescontoVendaService
{
    public static decimal ObterValorDisponivelParaDesconto(decimal totalItens, decimal acrescimo)
    {
        return Math.Max(0m, totalItens) + Math.Max(0m, acrescimo);
    }

    public static bool ExcedeValorDisponivel(decimal desconto, decimal totalItens, decimal acrescimo)
    {
        var descontoNormalizado = Math.Round(Math.Max(0m, desconto), 2, MidpointRounding.AwayFromZero);
        var disponivelNormalizado = Math.Round(ObterValorDisponivelParaDesconto(totalItens, acrescimo), 2, MidpointRounding.AwayFromZero);

        return descontoNormalizado > disponivelNormalizado;
    }
}
