namespace Pdv_2._0.Services
{
    /// <summary>
    /// Value formatting for the scale and money fields.
    /// </summary>
    public static class BalancaService
    {
        /// <summary>A money value as the text boxes show it: two decimals in the current culture.</summary>
        public static string FormatarValor(decimal valor)
        {
            return valor.ToString("N2");
        }
    }
}
