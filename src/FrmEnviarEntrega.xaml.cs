/*
 * Collects the courier name and WhatsApp number for one delivery, optionally pre-filled from a
 * list of registered couriers. The values are validated when the send button is clicked. They are
 * exposed through the read-only properties, and the caller reads them after ShowDialog returns
 * true. Escape closes the dialog with a false result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Pdv_2._0.Services;

namespace Pdv_2._0;

public partial class FrmEnviarEntrega : Window
{
    public string Entregador { get; private set; } = string.Empty;
    public string WhatsApp { get; private set; } = string.Empty;

    public FrmEnviarEntrega(long entregaId, string cliente, string entregadorAtual)
    {
        InitializeComponent();
        lblEntrega.Text = $"Entrega #{entregaId} · {cliente}";
        txtEntregador.Text = entregadorAtual?.Trim() ?? string.Empty;
        // Any failure while loading registered couriers is swallowed, so the dialog still opens
        // and the name and number can be typed by hand.
        try { cbEntregadorCadastrado.ItemsSource = EntregaService.ListarEntregadoresCadastrados(); }
        catch { }
        Loaded += (_, _) =>
        {
            txtEntregador.Focus();
            txtEntregador.SelectAll();
        };
    }

    private void EntregadorCadastrado_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (cbEntregadorCadastrado.SelectedItem is not EntregadorContato entregador) return;
        txtEntregador.Text = entregador.Nome;
        txtWhatsApp.Text = entregador.WhatsApp;
    }

    private void Enviar_Click(object sender, RoutedEventArgs e)
    {
        var entregador = txtEntregador.Text.Trim();
        if (string.IsNullOrWhiteSpace(entregador))
        {
            MensagemBox.Show("Informe o nome do entregador ou responsável.",
                "Entregador obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtEntregador.Focus();
            return;
        }

        Entregador = entregador;

        // Only digits are kept, and a 10- or 11-digit local number gets the 55 country prefix:
        // "(11) 98765-4321" becomes "11987654321" and then "5511987654321", 13 digits. Anything
        // that does not end up as 12 or 13 digits starting with 55 is rejected.
        var whatsapp = new string(txtWhatsApp.Text.Where(char.IsDigit).ToArray());
        if (whatsapp.Length is 10 or 11) whatsapp = "55" + whatsapp;
        if (whatsapp.Length is not (12 or 13) || !whatsapp.StartsWith("55"))
        {
            MensagemBox.Show("Informe o WhatsApp do entregador com DDD.",
                "WhatsApp inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
            txtWhatsApp.Focus();
            return;
        }

        WhatsApp = whatsapp;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}
