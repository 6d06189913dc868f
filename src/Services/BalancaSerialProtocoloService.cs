/*
 * Turns text read from a serial scale into a weight in kilograms, or into a scale state, according
 * to a protocol name. Interpretar normalizes the name and sends the buffer to one of three
 * parsers. Each parser finds a frame with a regular expression and builds a ResultadoPesoSerial
 * through Peso or Estado. CaracteresConsumidos reports where the matched frame ends, so that
 * prefix can be dropped from the buffer before the next call. ComandoSolicitacao returns a single
 * byte for PRT1 and PRT3 and null for every other protocol.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pdv_2._0.Services
{
    /// <summary>Resultado seguro da interpretação de um trecho recebido pela serial.</summary>
    public sealed class ResultadoPesoSerial
    {
        /// <summary>
        /// False both when nothing was parsed and when the frame carried a state instead of a
        /// weight; Estado tells the two apart.
        /// </summary>
        public bool Encontrado { get; init; }
        public decimal PesoQuilos { get; init; }
        public string Estado { get; init; } = string.Empty;
        /// <summary>
        /// Index just past the end of the matched frame in the buffer; 0 when no frame matched.
        /// </summary>
        public int CaracteresConsumidos { get; init; }
    }

    /// <summary>
    /// Interpreta os formatos documentados sem tentar adivinhar o peso:
    /// - 7 bytes Toledo PRT1/PRT3 e Urano PROT1/PROT3: ASCII em gramas;
    /// - Toledo PRT2 e Urano PROT2: decimal em quilogramas com CR;
    /// - protocolo contínuo/personalizado: primeira sequência de cinco dígitos em gramas.
    /// </summary>
    public static class BalancaSerialProtocoloService
    {
        public const string ContinuoCincoDigitos = "5_DIGITOS_GRAMAS";
        public const string ToledoPrt1 = "TOLEDO_PRT1";
        public const string ToledoPrt2 = "TOLEDO_PRT2";
        public const string ToledoPrt3 = "TOLEDO_PRT3";
        public const string UranoProt1 = "URANO_PROT1";
        public const string UranoProt2 = "URANO_PROT2";
        public const string UranoProt3 = "URANO_PROT3";

        public static byte? ComandoSolicitacao(string protocolo)
        {
            string normalizado = Normalizar(protocolo);
            // Only PRT1 and PRT3 get the byte 0x05; both Urano variants, PRT2 and the five-digit
            // mode get null.
            return normalizado == ToledoPrt1 || normalizado == ToledoPrt3 ? (byte)0x05 : null;
        }

        public static ResultadoPesoSerial Interpretar(string protocolo, string buffer)
        {
            // A null or empty buffer gives an empty result: not found, zero characters consumed.
            if (string.IsNullOrEmpty(buffer)) return new ResultadoPesoSerial();

            string normalizado = Normalizar(protocolo);
            // PRT3 and PROT3 share the seven-byte frame with PRT1 and PROT1 and differ only in
            // accepting the letter states.
            if (normalizado is ToledoPrt1 or ToledoPrt3 or UranoProt1 or UranoProt3)
                return InterpretarSeteBytes(buffer, normalizado is ToledoPrt3 or UranoProt3);

            if (normalizado is ToledoPrt2 or UranoProt2)
                return InterpretarPesoComDecimal(buffer);

            // Any other name falls through to the five-digit parser, including null or blank,
            // which Normalizar maps to ContinuoCincoDigitos.
            return InterpretarCincoDigitos(buffer);
        }

        private static ResultadoPesoSerial InterpretarSeteBytes(string buffer, bool aceitaEstados)
        {
            // A frame is byte 0x02, then five characters from digits and I, N, S, then byte 0x03.
            // Only the first such frame in the buffer is used.
            Match envelope = Regex.Match(buffer, @"\x02(?<valor>[0-9INS]{5})\x03", RegexOptions.CultureInvariant);
            if (!envelope.Success) return new ResultadoPesoSerial();

            string valor = envelope.Groups["valor"].Value;
            // For "ab" followed by a frame holding 01250, Index is 2 and Length is 7, so 9
            // characters are consumed.
            int consumidos = envelope.Index + envelope.Length;

            // PRT3/PROT3 indicam estados especiais com letras em lugar do peso.
            if (aceitaEstados && valor == "IIIII") return Estado("PESO_INSTAVEL", consumidos);
            if (aceitaEstados && valor == "NNNNN") return Estado("PESO_NEGATIVO", consumidos);
            if (aceitaEstados && valor == "SSSSS") return Estado("SOBRECARGA", consumidos);

            // Letters that reach this point fail the parse, whether from a mixed value or from a
            // state frame on PRT1/PROT1. The frame still counts as consumed, but no weight is
            // reported.
            if (!int.TryParse(valor, NumberStyles.None, CultureInfo.InvariantCulture, out int gramas))
                return new ResultadoPesoSerial { CaracteresConsumidos = consumidos };

            // Grams are converted to kilograms in decimal: 01250 gives 1.250.
            return Peso(gramas / 1000m, consumidos);
        }

        private static ResultadoPesoSerial InterpretarPesoComDecimal(string buffer)
        {
            // Needs byte 0x02, an optional sign, one to three integer digits, a point or comma,
            // exactly three decimals and a carriage return. Text without the trailing CR does not
            // match.
            Match match = Regex.Match(buffer, @"\x02(?<peso>[+-]?[0-9]{1,3}[\.,][0-9]{3})\r", RegexOptions.CultureInvariant);
            if (!match.Success) return new ResultadoPesoSerial();

            // O decimal é lido na cultura invariante.
            if (!decimal.TryParse(
                match.Groups["peso"].Value.Replace(',', '.'),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out decimal quilos))
            {
                return new ResultadoPesoSerial { CaracteresConsumidos = match.Index + match.Length };
            }

            // The value is already in kilograms, so there is no division: "1,250" becomes 1.250
            // and "-0,500" becomes -0.500.
            return Peso(quilos, match.Index + match.Length);
        }

        private static ResultadoPesoSerial InterpretarCincoDigitos(string buffer)
        {
            // First looks for five digits right after byte 0x02; an optional 0x03 or CR terminator
            // is included in the consumed count.
            Match match = Regex.Match(buffer, @"\x02(?<peso>\d{5})(?:\x03|\r)?", RegexOptions.CultureInvariant);
            if (!match.Success)
                match = Regex.Match(buffer, @"(?<!\d)(?<peso>\d{5})(?!\d)", RegexOptions.CultureInvariant);

            // Failure here reports zero characters consumed, unlike a failed parse in the
            // seven-byte parser.
            if (!match.Success || !int.TryParse(match.Groups["peso"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int gramas))
                return new ResultadoPesoSerial();

            return Peso(gramas / 1000m, match.Index + match.Length);
        }

        /// <summary>
        /// Every weight is marked ESTAVEL; only the PRT3/PROT3 letter frames produce a different
        /// state.
        /// </summary>
        private static ResultadoPesoSerial Peso(decimal quilos, int consumidos) => new()
        {
            Encontrado = true,
            PesoQuilos = quilos,
            CaracteresConsumidos = consumidos,
            Estado = "ESTAVEL"
        };

        private static ResultadoPesoSerial Estado(string estado, int consumidos) => new()
        {
            Encontrado = false,
            CaracteresConsumidos = consumidos,
            Estado = estado
        };

        /// <summary>
        /// Trimmed and upper-cased, so " toledo_prt2 " selects ToledoPrt2.
        /// </summary>
        private static string Normalizar(string? protocolo) =>
            string.IsNullOrWhiteSpace(protocolo) ? ContinuoCincoDigitos : protocolo.Trim().ToUpperInvariant();
    }
}
