/*
 * Asks, for one EAN, which of three product fields (description, NCM, CEST) should take a new
 * value, as one step of a longer scan. The caller passes current and new values plus which fields
 * may change; fields not allowed are hidden and unchecked. After the dialog closes, the caller
 * reads the three Atualizar properties and CancelouVarredura. There are three outcomes: apply
 * (true), skip (false), or stop the scan (false with the flag set), reachable by button or by F12,
 * F8 and Esc.
 */
using System.Windows;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmConfirmarAtualizacaoProduto : Window
    {
        /// <summary>
        /// A field counts only when its card is visible and its box is checked, so a hidden field
        /// never reports true.
        /// </summary>
        public bool AtualizarDescricao => cardDescricao.Visibility == Visibility.Visible && chkDescricao.IsChecked == true;
        public bool AtualizarNcm => cardNcm.Visibility == Visibility.Visible && chkNcm.IsChecked == true;
        public bool AtualizarCest => cardCest.Visibility == Visibility.Visible && chkCest.IsChecked == true;
        /// <summary>
        /// Separates stopping the whole scan from skipping this product, since both return
        /// DialogResult false.
        /// </summary>
        public bool CancelouVarredura { get; private set; }

        public FrmConfirmarAtualizacaoProduto(
            string ean,
            string descricaoAtual,
            string descricaoNova,
            string ncmAtual,
            string ncmNovo,
            string cestAtual,
            string cestNovo,
            bool permitirDescricao,
            bool permitirNcm,
            bool permitirCest)
        {
            InitializeComponent();
            lblEan.Text = "EAN: " + ean;

            ConfigurarCampo(cardDescricao, chkDescricao, txtDescricaoAtual, txtDescricaoNovo, descricaoAtual, descricaoNova, permitirDescricao);
            ConfigurarCampo(cardNcm, chkNcm, txtNcmAtual, txtNcmNovo, ncmAtual, ncmNovo, permitirNcm);
            ConfigurarCampo(cardCest, chkCest, txtCestAtual, txtCestNovo, cestAtual, cestNovo, permitirCest);

            // Runs after all three cards are set up, because the count reads their visibility.
            AtualizarResumo();
            btnAplicar.Focus();
        }

        private void ConfigurarCampo(
            System.Windows.Controls.Border card,
            System.Windows.Controls.CheckBox checkBox,
            System.Windows.Controls.TextBlock atual,
            System.Windows.Controls.TextBlock novo,
            string valorAtual,
            string valorNovo,
            bool visivel)
        {
            card.Visibility = visivel ? Visibility.Visible : Visibility.Collapsed;
            // An allowed field starts checked; a hidden one is unchecked and disabled.
            checkBox.IsChecked = visivel;
            checkBox.IsEnabled = visivel;
            atual.Text = valorAtual;
            novo.Text = valorNovo;
        }

        private void SelecaoChanged(object sender, RoutedEventArgs e)
        {
            AtualizarResumo();
        }

        private void AtualizarResumo()
        {
            // For example, with description and NCM allowed and CEST hidden, total is 2 and the
            // button is enabled. Unchecking both gives 0, which disables Aplicar and shows the
            // prompt text.
            int total = 0;
            if (AtualizarDescricao) total++;
            if (AtualizarNcm) total++;
            if (AtualizarCest) total++;

            btnAplicar.IsEnabled = total > 0;
            lblResumo.Text = total > 0
                ? $"{total} campo(s) selecionado(s) para atualizar."
                : "Marque pelo menos um campo para atualizar.";
        }

        private void Aplicar_Click(object sender, RoutedEventArgs e)
        {
            // Rechecks the button state so the dialog never accepts with no field selected.
            if (!btnAplicar.IsEnabled) return;
            DialogResult = true;
        }

        private void Ignorar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CancelarVarredura_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before DialogResult, because assigning DialogResult closes the
            // window.
            CancelouVarredura = true;
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key handled keeps it from also reaching the focused control.
                e.Handled = true;
                CancelarVarredura_Click(btnCancelarVarredura, new RoutedEventArgs());
            }
            else if (e.Key == Key.F8)
            {
                e.Handled = true;
                Ignorar_Click(btnIgnorar, new RoutedEventArgs());
            }
            else if (e.Key == Key.F12 && btnAplicar.IsEnabled)
            {
                e.Handled = true;
                Aplicar_Click(btnAplicar, new RoutedEventArgs());
            }
        }
    }
}
