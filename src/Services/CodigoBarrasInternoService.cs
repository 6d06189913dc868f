/*
 * Builds internal 13-digit EAN-13 style barcodes. It joins the fixed prefix to the sequence
 * number, wrapped into ten zero-padded digits, and then adds a check digit computed over those
 * twelve digits.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Pdv_2._0.Services
{
    public static class CodigoBarrasInternoService
    {
        private const long TotalSequencias = 10_000_000_000L;
        public const string Prefixo = "04";

        public static string Gerar(long sequencia)
        {
            // Wraps any long into 0 to 9,999,999,999. C# remainder keeps the sign of the dividend,
            // so -3 stays -3 and the correction below turns it into 9999999997.
            var sequenciaSegura = sequencia % TotalSequencias;
            if (sequenciaSegura < 0)
                sequenciaSegura += TotalSequencias;

            var semDigito = Prefixo + sequenciaSegura.ToString("D10", CultureInfo.InvariantCulture);
            var digito = CalcularDigitoVerificador(semDigito);
            return semDigito + digito.ToString(CultureInfo.InvariantCulture);
        }

        private static int CalcularDigitoVerificador(string codigoSemDigito)
        {
            // Gerar always passes two prefix digits plus ten padded digits, so this guard only
            // rejects input from other callers.
            if (codigoSemDigito.Length != 12 || codigoSemDigito.Any(c => !char.IsDigit(c)))
                throw new ArgumentException("A base do EAN-13 deve conter 12 dígitos.", nameof(codigoSemDigito));

            var soma = 0;
            for (var index = 0; index < codigoSemDigito.Length; index++)
            {
                var digito = codigoSemDigito[index] - '0';
                soma += index % 2 == 0 ? digito : digito * 3;
            }

            // Weights alternate 1 and 3 from the left. For sequence 1, the base 040000000001 sums
            // 4*3 + 1*3 = 15, giving (10 - 5) % 10 = 5 and the code 0400000000015.
            return (10 - soma % 10) % 10;
        }
    }
}
