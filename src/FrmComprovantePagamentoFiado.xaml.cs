/*
 * Shows the outcome of a payment on a credit account. The caller supplies the amounts and two
 * callbacks, one for printing and one for WhatsApp, and the window only formats values and invokes
 * those callbacks. When a callback throws, the error is shown as a warning saying the payment was
 * already registered; the window itself holds no payment logic.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Pdv_2._0;

public partial class FrmComprovantePagamentoFiado : Window
{
    private readonly Action acaoImprimir;
    private readonly Action acaoWhatsApp;

    public FrmComprovantePagamentoFiado(string cliente, decimal saldoAntes, decimal valorPago, decimal saldoRestante, bool whatsappAtivo, Action acaoImprimir, Action acaoWhatsApp, decimal acrescimo = 0m)
    {
        InitializeComponent();
        this.acaoImprimir = acaoImprimir;
        this.acaoWhatsApp = acaoWhatsApp;
        // A blank client name shows the placeholder "CLIENTE"; otherwise the name is trimmed and
        // upper-cased.
        lblCliente.Text = string.IsNullOrWhiteSpace(cliente) ? "CLIENTE" : cliente.Trim().ToUpperInvariant();
        lblSaldoAntes.Text = saldoAntes.ToString("C2", CultureInfo.CurrentCulture);
        lblValorPago.Text = valorPago.ToString("C2", CultureInfo.CurrentCulture);
        lblSaldoRestante.Text = saldoRestante.ToString("C2", CultureInfo.CurrentCulture);
        // The paid amount includes the card surcharge. For example, a payment of 105 with a
        // surcharge of 5 shows an abatement of 100. This line is visible only when the surcharge
        // is positive.
        lblAcrescimo.Text = $"Abatimento da dívida: {valorPago - acrescimo:C2}  |  Acréscimo do cartão: {acrescimo:C2}";
        lblAcrescimo.Visibility = acrescimo > 0m ? Visibility.Visible : Visibility.Collapsed;
        // Exactly one of the WhatsApp button and the notice explaining its absence is visible.
        btnWhatsApp.Visibility = whatsappAtivo ? Visibility.Visible : Visibility.Collapsed;
        lblAvisoWhatsApp.Visibility = whatsappAtivo ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Imprimir_Click(object sender, RoutedEventArgs e) => ExecutarAcao(acaoImprimir, "imprimir o comprovante");
    private void WhatsApp_Click(object sender, RoutedEventArgs e) => ExecutarAcao(acaoWhatsApp, "abrir o WhatsApp");

    private static void ExecutarAcao(Action acao, string descricao)
    {
        // Any exception from the callback becomes a warning box, and the window stays open so the
        // user can retry.
        try { acao(); }
        catch (Exception ex) { MensagemBox.Show("O pagamento foi registrado, mas não foi possível " + descricao + ": " + ex.Message, "Comprovante", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Concluir_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter closes the window just like the finish button, and marking the event handled stops
        // the key from reaching other controls.
        if (e.Key == Key.Enter)
        {
            Close();
            e.Handled = true;
        }
    }
}
