/*
 * Dialog that links a delivery to an already finalized sale. The constructor loads the sale
 * through EntregaService, throws if it already has a delivery, and fills the fields. Confirming
 * requires a non-blank address, registers the delivery, and exposes its id in EntregaId with
 * DialogResult true; Cancelar or Escape closes without a result.
 */
using System.Windows;
using System.Windows.Input;
using Pdv_2._0.Services;

namespace Pdv_2._0;

public partial class FrmVincularEntregaVenda : Window
{
    private readonly long vendaId;
    public long EntregaId { get; private set; }

    public FrmVincularEntregaVenda(long vendaId)
    {
        InitializeComponent();
        this.vendaId = vendaId;
        var venda = EntregaService.ObterVendaFinalizadaParaEntrega(vendaId);
        // Throwing from the constructor means the caller receives the exception and the window is
        // never shown.
        if (venda.EntregaExistenteId.HasValue)
            throw new InvalidOperationException(
                $"A venda #{vendaId} já possui a entrega #{venda.EntregaExistenteId.Value} vinculada.");

        lblVenda.Text = $"Venda finalizada #{vendaId}";
        txtCliente.Text = venda.Cliente;
        txtTelefone.Text = venda.Telefone;
        txtEndereco.Text = venda.Endereco;
        lblPagamento.Text = venda.Pagamento;
        lblTotal.Text = $"TOTAL: {venda.Total:C2}";
        txtItens.Text = venda.ItensResumo;

        // Focus goes to the address when it came back empty, since confirming requires it,
        // otherwise to the notes.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(txtEndereco.Text)) txtEndereco.Focus();
            else txtObservacao.Focus();
        };
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtEndereco.Text))
        {
            MensagemBox.Show("Informe o endereço da entrega.", "Endereço obrigatório",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            txtEndereco.Focus();
            return;
        }
        // Disabled to block a second registration while the call runs; re-enabled only on failure,
        // because success closes the dialog.
        btnConfirmar.IsEnabled = false;
        try
        {
            EntregaId = EntregaService.RegistrarVendaFinalizada(
                vendaId, txtEndereco.Text, txtTelefone.Text, txtObservacao.Text);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErroTecnicoService.Registrar("FrmVincularEntregaVenda.Confirmar", ex);
            MensagemBox.Show($"Não foi possível vincular a entrega.\n\n{ex.Message}",
                "Vincular entrega", MessageBoxButton.OK, MessageBoxImage.Error);
            btnConfirmar.IsEnabled = true;
        }
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A preview handler sees Escape before the focused control; marking it handled stops the key
    /// from reaching that control.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }
}
