/*
 * A modal WPF dialog that takes the amount of a Pix payment and where it came from, checks it, and
 * hands the result back through three read-only properties. The constructor fills in the amount,
 * the origin and the automatic-charge box. Keyboard handling, the option colours and the
 * digit-only amount field then keep the form in step while the user edits it. Only Confirmar_Click
 * sets the result properties before it closes the dialog with true, so the caller should read them
 * only after ShowDialog returns true.
 */
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pdv_2._0
{
    public partial class FrmPagamentoPix : Window
    {
        private readonly decimal valorPixOriginal;
        /// <summary>
        /// Upper bound used by Confirmar_Click; when the caller passes no bound it falls back to
        /// the starting amount.
        /// </summary>
        private readonly decimal valorPixMaximoPermitido;
        /// <summary>
        /// Re-entry guard, because ValorPix_TextChanged assigns txtValorPix.Text, which raises
        /// TextChanged again.
        /// </summary>
        private bool formatandoValorPix;

        /// <summary>
        /// True only when the box was ticked and SISTEMA/ML was the chosen origin at the moment of
        /// confirming.
        /// </summary>
        public bool GerarCobrancaAutomatica { get; private set; }
        public decimal ValorAprovado { get; private set; }
        public string OrigemPixSelecionada { get; private set; } = string.Empty;

        public FrmPagamentoPix(decimal valorPix, string origemAtual = "", bool cobrancaAutomatica = false, decimal? valorPixMaximoPermitido = null)
        {
            InitializeComponent();
            PreviewKeyDown += FrmPagamentoPix_PreviewKeyDown;
            Loaded += FrmPagamentoPix_Loaded;

            valorPixOriginal = valorPix;
            this.valorPixMaximoPermitido = valorPixMaximoPermitido ?? valorPix;
            ValorAprovado = valorPix;
            // Shown in Brazilian format, so 1234.5 appears as "1.234,50".
            txtValorPix.Text = valorPixOriginal.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            SelecionarOrigem(origemAtual);
            // The box is ticked before AtualizarCobrancaAutomatica runs, so a requested automatic
            // charge is unticked again unless the origin is SISTEMA/ML.
            chkCobrancaAutomatica.IsChecked = cobrancaAutomatica;
            AtualizarCobrancaAutomatica();
            AtualizarVisualOrigemPix();
        }

        private void FrmPagamentoPix_Loaded(object sender, RoutedEventArgs e)
        {
            // Repainted here because the Border and TextBlock parts inside the radio templates
            // usually exist only once the window is loaded, so the constructor pass may find none.
            AtualizarVisualOrigemPix();
            txtValorPix.Focus();
        }

        private void FrmPagamentoPix_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var tecla = e.Key == Key.System ? e.SystemKey : e.Key;

            // Up and Down move focus from anywhere, even inside the amount field.
            if ((tecla == Key.Up || tecla == Key.Down) && NavegarComSeta(tecla))
            {
                e.Handled = true;
                return;
            }

            // Left and Right are left to the text box so that moving the caret still works there.
            if (tecla == Key.Left || tecla == Key.Right)
            {
                if (Keyboard.FocusedElement is not TextBox && NavegarComSeta(tecla))
                {
                    e.Handled = true;
                    return;
                }
            }

            if (tecla == Key.F12)
            {
                e.Handled = true;
                Confirmar_Click(null, null);
            }
            else if (tecla == Key.Enter)
            {
                e.Handled = true;
                // Enter depends on focus: on Cancelar it cancels, on the checkbox it toggles it,
                // and anywhere else it confirms.
                if (Cancelar.IsKeyboardFocusWithin)
                {
                    Cancelar_Click(null, null);
                }
                else if (chkCobrancaAutomatica.IsKeyboardFocusWithin)
                {
                    chkCobrancaAutomatica.IsChecked = !(chkCobrancaAutomatica.IsChecked ?? false);
                }
                else
                {
                    Confirmar_Click(null, null);
                }
            }
            else if (tecla == Key.Escape)
            {
                e.Handled = true;
                Cancelar_Click(null, null);
            }
        }

        /// <summary>
        /// Moves focus around the list from ObterControlesNavegacao, wrapping at both ends. With
        /// seven controls and focus at index 0, Left gives (0 - 1 + 7) % 7 = 6, which is Cancelar.
        /// When nothing in the list has focus, Right or Down starts at the first control and Left
        /// or Up at the last. It returns false only when the list is empty.
        /// </summary>
        private bool NavegarComSeta(Key tecla)
        {
            var controles = ObterControlesNavegacao();
            if (controles.Count == 0) return false;

            var idxAtual = controles.FindIndex(controle => controle.IsKeyboardFocusWithin);
            var direita = tecla == Key.Right || tecla == Key.Down;
            int proximoIdx;

            if (idxAtual < 0)
            {
                proximoIdx = direita ? 0 : controles.Count - 1;
            }
            else
            {
                proximoIdx = direita
                    ? (idxAtual + 1) % controles.Count
                    : (idxAtual - 1 + controles.Count) % controles.Count;
            }

            var proximoControle = controles[proximoIdx];
            proximoControle.Focus();

            // Landing on an origin option also selects it, which updates the checkbox and the
            // colours through OrigemPix_Checked.
            if (proximoControle is RadioButton rb)
            {
                rb.IsChecked = true;
            }

            return true;
        }

        private List<Control> ObterControlesNavegacao()
        {
            // The order of this list is the arrow-key order. The checkbox is added only while it
            // is shown, and the final filter drops anything hidden or disabled.
            var controles = new List<Control>
            {
                txtValorPix,
                rbMaquininha,
                rbTelefone,
                rbSistemaMl
            };

            if (chkCobrancaAutomatica.Visibility == Visibility.Visible)
                controles.Add(chkCobrancaAutomatica);

            controles.Add(Confirmar);
            controles.Add(Cancelar);

            return controles.Where(controle => controle.IsVisible && controle.IsEnabled).ToList();
        }

        private void SelecionarOrigem(string origemAtual)
        {
            // Null-safe and case-insensitive. Both spellings of SISTEMA/ML are accepted, and any
            // other text leaves every option unchecked, so Confirmar_Click will ask for an origin.
            var origem = (origemAtual ?? string.Empty).Trim().ToUpperInvariant();
            if (origem == "MAQUININHA")
            {
                rbMaquininha.IsChecked = true;
            }
            else if (origem == "TELEFONE")
            {
                rbTelefone.IsChecked = true;
            }
            else if (origem == "SISTEMA/ML" || origem == "SISTEMA / ML")
            {
                rbSistemaMl.IsChecked = true;
            }
        }

        private void OrigemPix_Checked(object sender, RoutedEventArgs e)
        {
            AtualizarCobrancaAutomatica();
            AtualizarVisualOrigemPix();
        }

        private void AtualizarVisualOrigemPix()
        {
            AtualizarVisualOpcaoPix(rbMaquininha, rbMaquininha.IsChecked ?? false);
            AtualizarVisualOpcaoPix(rbTelefone, rbTelefone.IsChecked ?? false);
            AtualizarVisualOpcaoPix(rbSistemaMl, rbSistemaMl.IsChecked ?? false);
        }

        private static void AtualizarVisualOpcaoPix(RadioButton botao, bool selecionado)
        {
            // Green fill, white text and a darker green border mark the chosen option; the others
            // get light grey.
            var backgroundSelecionado = selecionado
                ? AppTemaService.Brush("#10B981")
                : AppTemaService.Brush("#F8FAFC");
            var foregroundSelecionado = selecionado
                ? Brushes.White
                : AppTemaService.Brush("#374151");
            var borderSelecionado = selecionado
                ? AppTemaService.Brush("#059669")
                : AppTemaService.Brush("#CBD5E1");

            botao.Background = backgroundSelecionado;
            botao.Foreground = foregroundSelecionado;
            botao.BorderBrush = borderSelecionado;

            // The same brushes are pushed into the template's Border and TextBlock parts, which do
            // not simply take them from the button.
            foreach (var border in EnumerarDescendentesVisuais<Border>(botao))
            {
                border.Background = backgroundSelecionado;
                border.BorderBrush = borderSelecionado;
            }

            foreach (var textBlock in EnumerarDescendentesVisuais<TextBlock>(botao))
            {
                textBlock.Foreground = foregroundSelecionado;
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first and lazily, returning each match before its own
        /// children, so matches nested inside other matches are found too.
        /// </summary>
        private static IEnumerable<T> EnumerarDescendentesVisuais<T>(DependencyObject raiz) where T : DependencyObject
        {
            var total = VisualTreeHelper.GetChildrenCount(raiz);
            for (var i = 0; i < total; i++)
            {
                var filho = VisualTreeHelper.GetChild(raiz, i);
                if (filho is T tipado)
                    yield return tipado;

                foreach (var encontrado in EnumerarDescendentesVisuais<T>(filho))
                    yield return encontrado;
            }
        }

        private void AtualizarCobrancaAutomatica()
        {
            // The automatic-charge box applies only to SISTEMA/ML. For any other origin it is
            // hidden and unticked, so a ticked state can't stay hidden.
            var ativar = rbSistemaMl.IsChecked == true;
            chkCobrancaAutomatica.Visibility = ativar ? Visibility.Visible : Visibility.Collapsed;
            if (!ativar)
            {
                chkCobrancaAutomatica.IsChecked = false;
            }
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: origin chosen, amount above zero, amount within the bound. Each
            // failure warns and leaves the dialog open.
            var origem = ObterOrigemSelecionada();
            if (string.IsNullOrWhiteSpace(origem))
            {
                MensagemBox.Show("Selecione de onde veio o Pix antes de confirmar.", "Origem do Pix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A value that fails to parse becomes 0 and is caught by the check below.
            ValorAprovado = ObterValorPixDigitado();
            if (ValorAprovado <= 0)
            {
                MensagemBox.Show("Informe o valor recebido no Pix.", "Pagamento Pix", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorPix.Focus();
                txtValorPix.SelectAll();
                return;
            }

            if (ValorAprovado > valorPixMaximoPermitido)
            {
                MensagemBox.Show(
                    $"O valor do Pix nao pode ser maior que o restante da venda.\n\nRestante: {valorPixMaximoPermitido:C2}",
                    "Pagamento Pix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtValorPix.Focus();
                txtValorPix.SelectAll();
                return;
            }

            OrigemPixSelecionada = origem;
            GerarCobrancaAutomatica = (chkCobrancaAutomatica.IsChecked ?? false) && (rbSistemaMl.IsChecked ?? false);
            // Setting DialogResult closes the modal window and makes ShowDialog return this value.
            DialogResult = true;
        }

        private string ObterOrigemSelecionada()
        {
            if (rbMaquininha.IsChecked ?? false) return "MAQUININHA";
            if (rbTelefone.IsChecked ?? false) return "TELEFONE";
            if (rbSistemaMl.IsChecked ?? false) return "SISTEMA/ML";
            return string.Empty;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Cash-register entry: every non-digit is dropped and the remaining digits are read as
        /// cents. Typing 5 after "12,34" gives "12345", which becomes 123,45. Leading zeros are
        /// trimmed, and padding to three digits keeps "5" as 0,05.
        /// </summary>
        private void ValorPix_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoValorPix)
                return;

            formatandoValorPix = true;
            try
            {
                var textoNumerico = Regex.Replace(txtValorPix.Text, @"[^0-9]", "")
                                         .TrimStart('0');

                if (string.IsNullOrEmpty(textoNumerico))
                {
                    // With no digits left, for example after clearing the field, it shows zero
                    // instead of staying empty.
                    txtValorPix.Text = "0,00";
                }
                else
                {
                    textoNumerico = textoNumerico.PadLeft(3, '0');
                    decimal valorNum = Convert.ToDecimal(textoNumerico, CultureInfo.InvariantCulture) / 100;
                    txtValorPix.Text = valorNum.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
                }

                // The caret goes to the end so the next digit is appended to the cents.
                txtValorPix.CaretIndex = txtValorPix.Text.Length;
            }
            finally
            {
                // Released in finally so one failed format does not block all later formatting.
                formatandoValorPix = false;
            }
        }

        private void ValorPix_GotFocus(object sender, RoutedEventArgs e)
        {
            // Queued at Input priority so the select-all runs after the focus change has finished,
            // not inside the event.
            Dispatcher.BeginInvoke(new Action(() => txtValorPix.SelectAll()), DispatcherPriority.Input);
        }

        private void ValorPix_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the field as a parsed value, so text that can't be parsed shows as 0,00.
            txtValorPix.Text = ObterValorPixDigitado()
                .ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        }

        private decimal ObterValorPixDigitado()
        {
            // Removes a currency prefix and parses with Brazilian separators, so "1.234,56" gives
            // 1234.56.
            if (!decimal.TryParse(
                    txtValorPix.Text?.Replace("R$", "").Trim(),
                    NumberStyles.Any,
                    CultureInfo.GetCultureInfo("pt-BR"),
                    out var valorPix))
            {
                return 0;
            }

            return valorPix;
        }
    }
}
