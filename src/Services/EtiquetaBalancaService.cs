/*
 * Reads scale barcodes using configurable layouts. Each layout gives accepted prefixes, total
 * length, 1-based positions of the PLU and of the value field, decimals, and whether to check an
 * EAN-13 digit. Interpretar picks the active layout whose prefix and length fit and cuts out the
 * PLU and value. It returns a result that is either not recognized, recognized but invalid with a
 * message, or valid. ValidarLayout checks a layout on its own with stricter limits.
 */
using System.Globalization;
using System.Linq;

namespace Pdv_2._0.Services;

public sealed class LayoutEtiquetaBalanca
{
    public int Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public bool Ativo { get; set; } = true;
    /// <summary>
    /// With these defaults, the code 2012300012506 has the PLU at positions 2 to 5 ("0123",
    /// normalized to "123") and the value at positions 8 to 12 ("01250" ÷ 100 = 12.50).
    /// </summary>
    public string Prefixos { get; set; } = "2";
    public int TamanhoCodigo { get; set; } = 13;
    public int ProdutoInicio { get; set; } = 2;
    public int ProdutoTamanho { get; set; } = 4;
    public int ValorInicio { get; set; } = 8;
    public int ValorTamanho { get; set; } = 5;
    public TipoConteudoEtiquetaBalanca TipoConteudo { get; set; }
    public int CasasDecimais { get; set; } = 2;
    public bool ValidarDigitoVerificador { get; set; }
    public int Prioridade { get; set; } = 100;

    /// <summary>
    /// Any text other than "PESO", in any letter case and including null, becomes Preco.
    /// </summary>
    public string TipoConteudoTexto
    {
        get => TipoConteudo == TipoConteudoEtiquetaBalanca.Peso ? "PESO" : "PRECO";
        set => TipoConteudo = string.Equals(value, "PESO", StringComparison.OrdinalIgnoreCase)
            ? TipoConteudoEtiquetaBalanca.Peso
            : TipoConteudoEtiquetaBalanca.Preco;
    }
}

public sealed class ResultadoEtiquetaBalanca
{
    /// <summary>
    /// Reconhecida means some active layout's prefix matched. Valida means every later check passed
    /// as well. Erro is filled only when a prefix matched but a check failed.
    /// </summary>
    public bool Reconhecida { get; init; }
    public bool Valida { get; init; }
    public string Erro { get; init; } = string.Empty;
    public string CodigoOriginal { get; init; } = string.Empty;
    public string Plu { get; init; } = string.Empty;
    public decimal ValorCampo { get; init; }
    public TipoConteudoEtiquetaBalanca TipoConteudo { get; init; }
    public LayoutEtiquetaBalanca? Layout { get; init; }

    public static ResultadoEtiquetaBalanca NaoReconhecida(string codigo) => new()
    {
        CodigoOriginal = codigo,
        Reconhecida = false,
        Valida = false
    };
}

/// <summary>
/// Interpreta códigos de barras de balança a partir de layouts parametrizáveis.
/// </summary>
public static class EtiquetaBalancaService
{
    public static ResultadoEtiquetaBalanca Interpretar(
        string codigoInformado,
        IEnumerable<LayoutEtiquetaBalanca> layouts)
    {
        string codigo = (codigoInformado ?? string.Empty).Trim();
        // Layouts are kept when active and sharing a prefix with the code, then ordered by
        // Prioridade with the lower number first, then by Id. An empty code or an empty prefix
        // list matches nothing.
        var candidatos = (layouts ?? Enumerable.Empty<LayoutEtiquetaBalanca>())
            .Where(l => l.Ativo && PrefixoCompativel(codigo, l.Prefixos))
            .OrderBy(l => l.Prioridade)
            .ThenBy(l => l.Id)
            .ToList();

        if (candidatos.Count == 0)
            return ResultadoEtiquetaBalanca.NaoReconhecida(codigo);

        // Because the prefix test runs first, a code with letters that still starts with a known
        // prefix is reported as recognized but invalid.
        if (codigo.Any(c => !char.IsDigit(c)))
            return Invalida(codigo, candidatos[0], "A etiqueta deve conter somente números.");

        // The first candidate with the exact length wins. If none has it, the first candidate is
        // used only to report the error, which lists every distinct expected length sorted, such
        // as "8, 13".
        var layout = candidatos.FirstOrDefault(l => l.TamanhoCodigo == codigo.Length)
                     ?? candidatos[0];

        if (codigo.Length != layout.TamanhoCodigo)
        {
            string esperados = string.Join(", ", candidatos
                .Select(l => l.TamanhoCodigo)
                .Distinct()
                .OrderBy(v => v));
            return Invalida(
                codigo,
                layout,
                $"Tamanho inválido. Esperado: {esperados} dígitos.");
        }

        // These are checked again here because Interpretar also accepts layouts that never went
        // through ValidarLayout.
        if (!IntervaloValido(layout.ProdutoInicio, layout.ProdutoTamanho, codigo.Length)
            || !IntervaloValido(layout.ValorInicio, layout.ValorTamanho, codigo.Length))
        {
            return Invalida(codigo, layout, "O leiaute possui posições fora do tamanho do código.");
        }

        if (layout.CasasDecimais < 0 || layout.CasasDecimais > 6)
            return Invalida(codigo, layout, "A quantidade de casas decimais do leiaute é inválida.");

        // The check digit can only apply to 13-digit codes. Any other length fails when the flag
        // is on.
        if (layout.ValidarDigitoVerificador
            && (codigo.Length != 13 || !ValidarDigitoEan13(codigo)))
        {
            return Invalida(codigo, layout, "Dígito verificador EAN-13 inválido.");
        }

        string plu = NormalizarPlu(
            codigo.Substring(layout.ProdutoInicio - 1, layout.ProdutoTamanho));
        if (string.IsNullOrEmpty(plu))
            return Invalida(codigo, layout, "O PLU informado na etiqueta é inválido.");

        // NumberStyles.None accepts digits only, with no sign, spaces or decimal point. Decimals
        // come only from dividing by a power of ten.
        string campo = codigo.Substring(layout.ValorInicio - 1, layout.ValorTamanho);
        if (!decimal.TryParse(
            campo,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out decimal rawValor))
        {
            return Invalida(codigo, layout, "O campo de peso/preço da etiqueta é inválido.");
        }

        decimal divisor = PotenciaDez(layout.CasasDecimais);
        // For example, a field of "01250" with 3 decimals gives 1250 ÷ 1000 = 1.250. All zeros
        // gives 0, which is rejected below.
        decimal valor = rawValor / divisor;
        if (valor <= 0)
            return Invalida(codigo, layout, "A etiqueta informa peso ou preço igual a zero.");

        return new ResultadoEtiquetaBalanca
        {
            CodigoOriginal = codigo,
            Reconhecida = true,
            Valida = true,
            Plu = plu,
            ValorCampo = valor,
            TipoConteudo = layout.TipoConteudo,
            Layout = layout
        };
    }

    public static string NormalizarPlu(string? plu)
    {
        string digits = (plu ?? string.Empty).Trim();
        if (digits.Length == 0 || digits.Any(c => !char.IsDigit(c)))
            return string.Empty;
        // Leading zeros are removed so "000123" and "123" match, while "000" becomes "0". Blank or
        // non-digit input returns an empty string.
        string semZeros = digits.TrimStart('0');
        return semZeros.Length == 0 ? "0" : semZeros;
    }

    public static bool ValidarDigitoEan13(string codigo)
    {
        if (codigo == null || codigo.Length != 13 || codigo.Any(c => !char.IsDigit(c)))
            return false;
        int soma = 0;
        for (int i = 0; i < 12; i++)
        {
            int digito = codigo[i] - '0';
            // The 12 data digits alternate weight 1 and 3, starting with 1. For example, a sum of
            // 24 needs check digit 6, and a sum of 30 needs 0 because of the outer modulo.
            soma += (i % 2 == 0) ? digito : digito * 3;
        }
        int esperado = (10 - (soma % 10)) % 10;
        return (codigo[12] - '0') == esperado;
    }

    public static bool ValidarLayout(LayoutEtiquetaBalanca layout, out string erro)
    {
        if (string.IsNullOrWhiteSpace(layout.Nome))
        {
            erro = "Informe um nome para o leiaute.";
            return false;
        }
        string[] prefixos = SepararPrefixos(layout.Prefixos);
        if (prefixos.Length == 0 || prefixos.Any(p => p.Any(c => !char.IsDigit(c))))
        {
            erro = "Informe ao menos um prefixo numérico.";
            return false;
        }
        int total = layout.TamanhoCodigo;
        // Only ValidarLayout enforces the 6 to 32 range. Interpretar relies on the exact match
        // with the code's length.
        if (total < 6 || total > 32)
        {
            erro = "O tamanho do código deve ficar entre 6 e 32 dígitos.";
            return false;
        }
        if (!IntervaloValido(layout.ProdutoInicio, layout.ProdutoTamanho, total))
        {
            erro = "A posição do PLU está fora do código.";
            return false;
        }
        if (!IntervaloValido(layout.ValorInicio, layout.ValorTamanho, total))
        {
            erro = "A posição do peso/preço está fora do código.";
            return false;
        }
        if (layout.CasasDecimais < 0 || layout.CasasDecimais > 6)
        {
            erro = "As casas decimais devem ficar entre 0 e 6.";
            return false;
        }
        if (layout.ValidarDigitoVerificador && layout.TamanhoCodigo != 13)
        {
            erro = "A validação EAN-13 exige um código com 13 dígitos.";
            return false;
        }

        erro = string.Empty;
        return true;
    }

    private static bool PrefixoCompativel(string codigo, string prefixos)
        => SepararPrefixos(prefixos)
            .Any(prefixo => codigo.StartsWith(prefixo, StringComparison.Ordinal));

    /// <summary>
    /// Prefixes can be separated by commas, semicolons, pipes or spaces, and duplicates are
    /// dropped. For example, "2, 20;2" gives "2" and "20".
    /// </summary>
    private static string[] SepararPrefixos(string prefixos)
        => (prefixos ?? string.Empty)
            .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Positions are 1-based. For example, start 8 and size 5 end at position 12, which fits a
    /// 13-digit code, while start 10 and size 5 would need 14.
    /// </summary>
    private static bool IntervaloValido(int inicioUmBase, int tamanho, int total)
        => inicioUmBase >= 1
           && tamanho >= 1
           && (inicioUmBase - 1 + tamanho) <= total;

    /// <summary>
    /// Loops so the result stays an exact decimal. 0 decimals gives 1 and 3 gives 1000, within the
    /// 0 to 6 range checked beforehand.
    /// </summary>
    private static decimal PotenciaDez(int casas)
    {
        decimal resultado = 1m;
        for (int i = 0; i < casas; i++)
            resultado *= 10m;
        return resultado;
    }

    /// <summary>
    /// Invalid results keep the layout and its content type, so the caller can show which layout
    /// rejected the code.
    /// </summary>
    private static ResultadoEtiquetaBalanca Invalida(
        string codigo,
        LayoutEtiquetaBalanca layout,
        string erro)
        => new()
        {
            CodigoOriginal = codigo,
            Reconhecida = true,
            Valida = false,
            Erro = erro,
            Layout = layout,
            TipoConteudo = layout.TipoConteudo
        };
}
