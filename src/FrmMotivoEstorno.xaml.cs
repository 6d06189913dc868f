/*
 * A modal dialog that collects a free-text reason. The constructor fills the heading texts, Loaded
 * puts the cursor in the text box, Confirmar accepts only a reason with something besides spaces,
 * and Cancelar or Escape close the dialog with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pdv_2._0
{
    /// <summary>
    /// Asks for a mandatory reason (reversal, deletion, due-date change, delivery cancellation);
    /// DialogResult is true only with a non-blank reason, read back through Motivo.
    /// </summary>
    public partial class FrmMotivoEstorno : Window
    {
        public string Motivo { get; private set; } = string.Empty;

        public FrmMotivoEstorno()
            : this("Estorno", "Informe o motivo do estorno", "O motivo será registrado na auditoria.")
        {
        }

        public FrmMotivoEstorno(string titulo, string subtitulo, string descricao)
        {
            InitializeComponent();
            Title = titulo;
            lblTitulo.Text = titulo;
            lblSubtitulo.Text = subtitulo;
            lblDescricao.Text = descricao;
            // An empty or whitespace description collapses its label, so no blank line is left in
            // the layout.
            lblDescricao.Visibility = string.IsNullOrWhiteSpace(descricao) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtMotivo.Focus();
        }

        private void txtMotivo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This only hides the warning; Confirmar_Click is the only place that shows it again,
            // when the reason is blank.
            if (!string.IsNullOrWhiteSpace(txtMotivo.Text))
                lblAviso.Visibility = Visibility.Collapsed;
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            // Trimming makes a reason of only spaces count as empty, and the stored Motivo has no
            // surrounding spaces.
            string motivo = txtMotivo.Text.Trim();
            if (motivo.Length == 0)
            {
                lblAviso.Visibility = Visibility.Visible;
                txtMotivo.Focus();
                return;
            }

            Motivo = motivo;
            // In a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return this value.
            DialogResult = true;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
