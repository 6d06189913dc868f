/*
 * Holds printing preferences: the mode for non-fiscal and fiscal receipts, plus two flags that
 * default to true.
 */
using System.Drawing.Imaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0.Services;

public sealed record PreferenciasImpressao(
    string ModoCupomNaoFiscal,
    string ModoCupomFiscal)
{
    public bool OcultarAvisoGaveta { get; init; } = true;
    public bool PerguntarWhatsAppNfce { get; init; } = true;
}
