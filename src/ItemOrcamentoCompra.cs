/*
 * A purchase-quote line item meant for data binding. Setting the quantity or the cost price raises
 * change notifications for that property and for the values derived from it, so a bound grid
 * refreshes the quantity text and the subtotal. Quantities are rounded according to the unit: KG,
 * KILO or QUILO keep three decimals, and any other unit is rounded to a whole number.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Pdv_2._0;

public sealed class ItemOrcamentoCompra : INotifyPropertyChanged
{
    private decimal quantidade;
    private decimal precoCusto;

    public int Id { get; init; }
    public decimal Quantidade
    {
        get => quantidade;
        set
        {
            // For example, 2.5 with unit UN becomes 3, because the midpoint rounds away from zero.
            // 1.23456 KG becomes 1.235.
            quantidade = NormalizarQuantidade(value);
            Alterado();
            // The text and the subtotal both derive from the quantity, so they must be notified as
            // well.
            Alterado(nameof(QuantidadeTexto));
            Alterado(nameof(Subtotal));
        }
    }
    public string QuantidadeTexto
    {
        get => UnidadeFracionada ? Quantidade.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) : Quantidade.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        set
        {
            string texto = (value ?? string.Empty).Trim();
            // The first parse disallows thousands separators. In a culture where the comma is the
            // decimal mark, "1.5" therefore fails instead of being read as 15, and the invariant
            // fallback reads it as 1.5. Unparseable text leaves the quantity unchanged.
            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out decimal quantidadeCultura)
                || decimal.TryParse(texto.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out quantidadeCultura))
            {
                Quantidade = quantidadeCultura;
            }
        }
    }
    public decimal PrecoCusto
    {
        get => precoCusto;
        set
        {
            precoCusto = value;
            Alterado();
            Alterado(nameof(Subtotal));
        }
    }
    /// <summary>
    /// Rounded to two places using the default midpoint rule of Math.Round.
    /// </summary>
    public decimal Subtotal => Math.Round(Quantidade * PrecoCusto, 2);
    public string Descricao { get; init; } = "";
    public string CodigoBarras { get; init; } = "";
    public string Unidade { get; init; } = "UN";
    public string Fornecedor { get; init; } = "";
    /// <summary>
    /// The unit is trimmed and compared case-insensitively, so " kg " also counts as fractional.
    /// </summary>
    private bool UnidadeFracionada => Unidade.Trim().Equals("KG", StringComparison.OrdinalIgnoreCase) || Unidade.Trim().Equals("KILO", StringComparison.OrdinalIgnoreCase) || Unidade.Trim().Equals("QUILO", StringComparison.OrdinalIgnoreCase);
    private decimal NormalizarQuantidade(decimal valor) => UnidadeFracionada ? Math.Round(valor, 3) : Math.Round(valor, 0, MidpointRounding.AwayFromZero);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void Alterado([CallerMemberName] string? nome = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));
}
