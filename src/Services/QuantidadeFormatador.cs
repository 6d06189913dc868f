/*
 * Formats quantities for display with pt-BR separators. KG keeps three decimals, and any other
 * unit, blank meaning UN, is floored to a whole number with thousands grouping. ComUnidade appends
 * the unit and spells UN as unidade or unidades.
 */
using System.Globalization;

namespace Pdv_2._0.Services
{
    internal static class QuantidadeFormatador
    {
        private static readonly CultureInfo Brasil = CultureInfo.GetCultureInfo("pt-BR");

        public static string NormalizarUnidade(string? unidade)
        {
            string normalizada = (unidade ?? string.Empty).Trim().ToUpperInvariant();
            return string.IsNullOrWhiteSpace(normalizada) ? "UN" : normalizada;
        }

        public static bool UsaQuantidadeDecimal(string? unidade)
            => NormalizarUnidade(unidade) == "KG";

        public static string SemUnidade(decimal quantidade, string? unidade)
        {
            if (UsaQuantidadeDecimal(unidade))
                return quantidade.ToString("N3", Brasil);

            // Math.Floor goes toward negative infinity, so 2.7 shows as "2" and -2.7 as "-3".
            return Math.Floor(quantidade).ToString("N0", Brasil);
        }

        public static string ComUnidade(decimal quantidade, string? unidade)
        {
            string normalizada = NormalizarUnidade(unidade);
            // The word is singular only when the floored magnitude is 1: 1.9 UN gives "1 unidade",
            // and 0 gives "0 unidades".
            string unidadeVisual = normalizada == "UN"
                ? Math.Abs(Math.Floor(quantidade)) == 1M ? "unidade" : "unidades"
                : normalizada;
            return $"{SemUnidade(quantidade, normalizada)} {unidadeVisual}";
        }
    }
}
