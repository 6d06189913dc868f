/*
 * Classifies, validates and formats CPF (11 digits) and CNPJ (14 digits) documents. Every public
 * method first strips non-digits through SomenteDigitos, so masked and raw input behave alike. The
 * digit count then picks the check-digit routine, mask or message. Both check digits use a
 * weighted sum modulo 11.
 */
using System.Text.RegularExpressions;

namespace Pdv_2._0.Services;

public static class DocumentoService
{
    public static string SomenteDigitos(string valor)
    {
        // Null is treated as empty, so null input classifies as Vazio instead of throwing.
        return Regex.Replace(valor ?? string.Empty, "[^0-9]", string.Empty);
    }

    public static TipoDocumento Identificar(string documento)
    {
        var digitos = SomenteDigitos(documento);
        return digitos.Length switch
        {
            0 => TipoDocumento.Vazio,
            11 => TipoDocumento.Cpf,
            14 => TipoDocumento.Cnpj,
            _ => TipoDocumento.Invalido
        };
    }

    public static bool ValidarCpf(string cpf)
    {
        var digitos = SomenteDigitos(cpf);
        // Repeated-digit numbers are rejected here because they pass the arithmetic. For
        // 11111111111, the first sum is 54 and 54 % 11 = 10, giving digit 1; the second sum is 65,
        // remainder 10, again 1.
        if (digitos.Length != 11 || digitos.Distinct().Count() == 1)
            return false;

        // The first digit weights the first 9 digits from 10 down to 2. The second weights 10
        // digits, including the first check digit, from 11 down to 2.
        var primeiro = CalcularDigito(digitos, 9, 10);
        var segundo = CalcularDigito(digitos, 10, 11);

        return primeiro == digitos[9] - '0' && segundo == digitos[10] - '0';
    }

    public static bool ValidarCnpj(string cnpj)
    {
        var digitos = SomenteDigitos(cnpj);
        if (digitos.Length != 14 || digitos.Distinct().Count() == 1)
            return false;

        int[] pesos1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
        // pesos2 is pesos1 with a leading 6, so it covers 13 digits including the first check
        // digit.
        int[] pesos2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

        var primeiro = CalcularDigitoComPesos(digitos, pesos1);
        var segundo = CalcularDigitoComPesos(digitos, pesos2);

        return primeiro == digitos[12] - '0' && segundo == digitos[13] - '0';
    }

    public static bool ValidarCpfOuCnpj(string documento)
    {
        return Identificar(documento) switch
        {
            TipoDocumento.Cpf => ValidarCpf(documento),
            TipoDocumento.Cnpj => ValidarCnpj(documento),
            TipoDocumento.Vazio => true,
            _ => false
        };
    }

    public static string FormatarCpfCnpj(string documento)
    {
        var digitos = SomenteDigitos(documento);
        return digitos.Length switch
        {
            11 => $"{digitos[..3]}.{digitos.Substring(3, 3)}.{digitos.Substring(6, 3)}-{digitos[9..]}",
            14 => $"{digitos[..2]}.{digitos.Substring(2, 3)}.{digitos.Substring(5, 3)}/{digitos.Substring(8, 4)}-{digitos[12..]}",
            _ => digitos
        };
    }

    public static string FormatarCpfCnpjParcial(string documento)
    {
        var digitos = SomenteDigitos(documento);
        // Input is capped at 14 digits. Up to 11 digits get the CPF mask, and 12 to 14 switch to
        // the CNPJ mask, so the layout changes as the 12th digit is typed.
        if (digitos.Length > 14)
            digitos = digitos[..14];

        if (digitos.Length <= 11)
        {
            return AplicarMascaraParcial(
                digitos,
                new[] { 3, 6, 9 },
                new[] { ".", ".", "-" });
        }

        return AplicarMascaraParcial(
            digitos,
            new[] { 2, 5, 8, 12 },
            new[] { ".", ".", "/", "-" });
    }

    public static string MensagemDocumentoInvalido(string documento)
    {
        // Empty input returns an empty message.
        return Identificar(documento) switch
        {
            TipoDocumento.Cpf => "CPF invalido. Confira os numeros digitados.",
            TipoDocumento.Cnpj => "CNPJ invalido. Confira os numeros digitados.",
            TipoDocumento.Invalido => "Documento invalido. O CPF deve ter 11 numeros e o CNPJ 14 numeros.",
            _ => string.Empty
        };
    }

    private static int CalcularDigito(string digitos, int quantidade, int pesoInicial)
    {
        var soma = 0;
        for (var i = 0; i < quantidade; i++)
            soma += (digitos[i] - '0') * (pesoInicial - i);

        var resto = soma % 11;
        // A remainder of 0 or 1 gives 0, otherwise 11 minus the remainder. Example: remainder 10
        // gives 1.
        return resto < 2 ? 0 : 11 - resto;
    }

    private static int CalcularDigitoComPesos(string digitos, int[] pesos)
    {
        var soma = 0;
        for (var i = 0; i < pesos.Length; i++)
            soma += (digitos[i] - '0') * pesos[i];

        var resto = soma % 11;
        return resto < 2 ? 0 : 11 - resto;
    }

    private static string AplicarMascaraParcial(string digitos, int[] posicoes, string[] separadores)
    {
        var resultado = string.Empty;
        for (var i = 0; i < digitos.Length; i++)
        {
            // A separator is added before the digit at each listed index, and only if that digit
            // exists, so there is never a trailing separator. Example: "1234" with CPF positions
            // becomes "123.4".
            var indicePosicao = Array.IndexOf(posicoes, i);
            if (indicePosicao >= 0)
                resultado += separadores[indicePosicao];

            resultado += digitos[i];
        }

        return resultado;
    }
}
