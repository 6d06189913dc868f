/*
 * Scores how closely a product description matches a reference text by the words they share. Both
 * texts go through ExtrairPalavras, which strips accents, upper-cases, keeps alphanumeric runs of
 * three or more characters and trims a plural S from long words, giving a set. CalcularPontuacao
 * counts the overlap, and CorrespondenciaSegura decides whether the overlap is strong enough to
 * rely on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Pdv_2._0.Services
{
    public static class SugestaoFiscalTextoService
    {
        public static int CalcularPontuacao(string produto, string referencia)
        {
            var palavrasProduto = ExtrairPalavras(produto);
            var palavrasReferencia = ExtrairPalavras(referencia);
            // Counts distinct product words because both sides are sets; for example "CABO USB
            // CABO" against "CABO HDMI" scores 1.
            return palavrasProduto.Count(palavrasReferencia.Contains);
        }

        public static bool CorrespondenciaSegura(string produto, string referencia)
        {
            var palavrasProduto = ExtrairPalavras(produto);
            var palavrasReferencia = ExtrairPalavras(referencia);
            var comuns = palavrasProduto.Where(palavrasReferencia.Contains).ToArray();
            // Accepts two or more shared words, or a single shared word of seven or more
            // characters with no digit: a lone "PARAFUSO" passes, a lone "ABC1234" does not.
            return comuns.Length >= 2 || comuns.Any(p => p.Length >= 7 && !p.Any(char.IsDigit));
        }

        private static HashSet<string> ExtrairPalavras(string? texto)
        {
            var normalizado = RemoverAcentos(texto ?? string.Empty).ToUpperInvariant();
            return Regex.Matches(normalizado, "[A-Z0-9]+")
                .Select(m => m.Value)
                .Where(p => p.Length >= 3)
                .Select(NormalizarPluralLongo)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        private static string NormalizarPluralLongo(string palavra)
        {
            // Only words of eight or more characters lose a final S: "PARAFUSOS" becomes
            // "PARAFUSO", while "CABOS" stays as it is.
            return palavra.Length >= 8 && palavra.EndsWith('S')
                ? palavra[..^1]
                : palavra;
        }

        private static string RemoverAcentos(string texto)
        {
            var sb = new StringBuilder();
            // FormD splits a letter such as Ç into a base letter plus a combining mark, and
            // dropping the mark lets accented words still match the A-Z pattern.
            foreach (var c in texto.Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
