/*
 * Checks Brazilian boleto codes entered in any layout by keeping only their digits and choosing a
 * rule from the digit count and first digit. A bank slip is accepted either as a 47-digit line or
 * as its 44-digit barcode. For the line, the field check digits are verified with Modulo10, and
 * the barcode rebuilt from it is verified with Modulo11Bancario. Collection slips starting with 8
 * are verified block by block on their 48-digit line, where the third digit selects Modulo10 or
 * Modulo11Arrecadacao. The result carries the line, the barcode and a type label, or a message
 * giving the reason for rejection.
 */
using System;
using System.Linq;

namespace Pdv_2._0.Services
{
    public sealed record ResultadoBoleto(
        bool Valido,
        string Mensagem,
        string LinhaDigitavel,
        string CodigoBarras,
        string Tipo);

    public static class BoletoService
    {
        public static ResultadoBoleto Validar(string? codigoInformado)
        {
            // Every non-digit is dropped, so dots, spaces and hyphens from a formatted line do not
            // affect the length checks below.
            string digitos = new((codigoInformado ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digitos.Length == 0)
            {
                // Blank input counts as valid with all fields empty; text that has characters but
                // no digits is rejected.
                return string.IsNullOrWhiteSpace(codigoInformado)
                    ? new ResultadoBoleto(true, string.Empty, string.Empty, string.Empty, string.Empty)
                    : new ResultadoBoleto(false, "O código do boleto deve conter apenas números, separadores ou espaços.", string.Empty, string.Empty, string.Empty);
            }

            if (digitos.Length == 47) return ValidarLinhaBancaria(digitos);
            if (digitos.Length == 48 && digitos[0] == '8') return ValidarLinhaArrecadacao(digitos);
            if (digitos.Length == 44 && digitos[0] != '8') return ValidarCodigoBarrasBancario(digitos);
            // A 44-digit collection barcode is accepted without any check digit being computed.
            if (digitos.Length == 44 && digitos[0] == '8')
                return new ResultadoBoleto(true, "Código de barras de arrecadação registrado. A conferência completa ocorre pela linha de 48 dígitos.", string.Empty, digitos, "ARRECADACAO");

            return new ResultadoBoleto(false, "Informe um boleto bancário com 44/47 dígitos ou uma conta de arrecadação com 44/48 dígitos.", string.Empty, string.Empty, string.Empty);
        }

        private static ResultadoBoleto ValidarLinhaBancaria(string linha)
        {
            // Each of the first three fields ends in its own check digit: positions 0-8 are
            // checked by position 9, 10-19 by 20, and 21-30 by 31.
            bool camposValidos =
                Modulo10(linha.Substring(0, 9)) == Digito(linha[9]) &&
                Modulo10(linha.Substring(10, 10)) == Digito(linha[20]) &&
                Modulo10(linha.Substring(21, 10)) == Digito(linha[31]);
            if (!camposValidos)
                return new ResultadoBoleto(false, "A linha digitável possui um dígito verificador de campo inválido.", string.Empty, string.Empty, string.Empty);

            // Rebuilds the barcode from: the first 4 digits, the general check digit at position
            // 32, the 14 digits at 33-46, then the three field bodies without their check digits.
            // 4+1+14+5+10+10 gives 44 digits.
            string codigoBase =
                linha.Substring(0, 4) +
                linha[32] +
                linha.Substring(33, 14) +
                linha.Substring(4, 5) +
                linha.Substring(10, 10) +
                linha.Substring(21, 10);

            // The general check digit sits at position 4 of the barcode and is computed over the
            // other 43 digits.
            if (Modulo11Bancario(codigoBase.Remove(4, 1)) != Digito(codigoBase[4]))
                return new ResultadoBoleto(false, "A linha digitável possui um dígito verificador geral inválido.", string.Empty, string.Empty, string.Empty);

            return new ResultadoBoleto(true, string.Empty, linha, codigoBase, "BANCARIO");
        }

        private static ResultadoBoleto ValidarCodigoBarrasBancario(string codigo)
        {
            if (Modulo11Bancario(codigo.Remove(4, 1)) != Digito(codigo[4]))
                return new ResultadoBoleto(false, "O código de barras possui um dígito verificador geral inválido.", string.Empty, string.Empty, string.Empty);

            return new ResultadoBoleto(true, string.Empty, string.Empty, codigo, "BANCARIO");
        }

        private static ResultadoBoleto ValidarLinhaArrecadacao(string linha)
        {
            // A third digit of 6 or 7 selects modulo 10, and 8 or 9 selects modulo 11. Any other
            // value is rejected before the blocks are checked.
            bool modulo10 = linha[2] is '6' or '7';
            bool modulo11 = linha[2] is '8' or '9';
            if (!modulo10 && !modulo11)
                return new ResultadoBoleto(false, "O identificador de valor da conta de arrecadação é inválido.", string.Empty, string.Empty, string.Empty);

            // There are four blocks of 12 digits, at offsets 0, 12, 24 and 36; each holds 11 data
            // digits followed by their check digit.
            for (int inicio = 0; inicio < 48; inicio += 12)
            {
                string campo = linha.Substring(inicio, 11);
                int esperado = modulo10 ? Modulo10(campo) : Modulo11Arrecadacao(campo);
                if (esperado != Digito(linha[inicio + 11]))
                    return new ResultadoBoleto(false, "A linha digitável de arrecadação possui um dígito verificador inválido.", string.Empty, string.Empty, string.Empty);
            }

            // The barcode is the four 11-digit bodies joined into 44 digits, leaving out the block
            // check digits.
            string codigo = string.Concat(Enumerable.Range(0, 4).Select(i => linha.Substring(i * 12, 11)));
            return new ResultadoBoleto(true, string.Empty, linha, codigo, "ARRECADACAO");
        }

        private static int Modulo10(string numero)
        {
            // Weights alternate 2, 1 starting from the rightmost digit. A product above 9 has 9
            // subtracted, which equals adding its two digits. For 123: 3*2=6, 2*1=2, 1*2=2, sum
            // 10, result (10-0)%10 = 0.
            int soma = 0, multiplicador = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                int produto = Digito(numero[i]) * multiplicador;
                soma += produto > 9 ? produto - 9 : produto;
                multiplicador = multiplicador == 2 ? 1 : 2;
            }
            return (10 - soma % 10) % 10;
        }

        private static int Modulo11Bancario(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += Digito(numero[i]) * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }

            // Weights cycle 2 to 9 from the right. The result is 11 minus the remainder, with 10
            // and 11 mapped to 1. A sum of 30 leaves 8 and gives 3; a sum of 100 leaves 1, which
            // gives 10 and so maps to 1.
            int resto = 11 - soma % 11;
            return resto is 0 or 10 or 11 ? 1 : resto;
        }

        private static int Modulo11Arrecadacao(string numero)
        {
            int soma = 0, peso = 2;
            for (int i = numero.Length - 1; i >= 0; i--)
            {
                soma += Digito(numero[i]) * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }

            // Uses the same weights as the bank variant, but remainders 0 and 1 give 0 and 10
            // gives 1. A sum of 25 leaves 3 and gives 8.
            int resto = soma % 11;
            return resto is 0 or 1 ? 0 : resto == 10 ? 1 : 11 - resto;
        }

        private static int Digito(char caractere) => caractere - '0';
    }
}
