/*
 * A WPF window for editing three discount percentages, one per user level (Operador, Gerente,
 * Administrador). On load it reads the current values from DescontoConfigService and shows them in
 * pt-BR format. Saving parses all three, checks each lies in 0–100, writes them back through the
 * same service and closes. Typing is limited to digits and one decimal separator. Enter validates
 * a field and moves to the next one, or saves from the last. Leaving a field reformats it when it
 * parses, and Escape closes without saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace Pdv_2._0
{
    public partial class FrmConfigDesconto : Window
    {
        public FrmConfigDesconto()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var (nivel1, nivel2, nivel3) = Services.DescontoConfigService.ObterPercentuais();

                txtNivel1.Text = FormatarPercentual(nivel1);
                txtNivel2.Text = FormatarPercentual(nivel2);
                txtNivel3.Text = FormatarPercentual(nivel3);

                // Focus and selection are queued at ContextIdle priority, so they run once the
                // window has finished loading and rendering.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    txtNivel1.Focus();
                    txtNivel1.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch (Exception ex)
            {
                // If reading the configuration fails, the window stays open and the fields keep
                // whatever they held before the failure.
                MensagemBox.Show($"Erro ao carregar configuração de descontos: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SalvarConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any invalid field throws before SalvarPercentuais runs. Nothing is saved unless
                // all three parse and lie in range, and the catch keeps the window open.
                var nivel1 = ParsePercentual(txtNivel1, "Operador");
                var nivel2 = ParsePercentual(txtNivel2, "Gerente");
                var nivel3 = ParsePercentual(txtNivel3, "Administrador");

                Services.DescontoConfigService.SalvarPercentuais(nivel1, nivel2, nivel3);

                MensagemBox.Show("Configuração de descontos atualizada com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);

                Close();
            }
            catch (Exception ex)
            {
                MensagemBox.Show($"Erro ao salvar: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Percentual_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Enter is marked handled even when the sender is not a TextBox or validation fails,
            // so the key goes no further.
            e.Handled = true;

            if (!(sender is TextBox campo))
                return;

            if (!ValidarEFormatarCampo(campo))
                return;

            if (campo == txtNivel1)
            {
                FocarCampo(txtNivel2);
                return;
            }

            if (campo == txtNivel2)
            {
                FocarCampo(txtNivel3);
                return;
            }

            // Enter in txtNivel3, or in any other TextBox wired to this handler, takes the same
            // save path as the button.
            SalvarConfig_Click(sender, new RoutedEventArgs());
        }

        private void Percentual_LostFocus(object sender, RoutedEventArgs e)
        {
            // Unlike Enter, leaving a field never reports an error. Unparseable or out-of-range
            // text stays as typed until Enter or save rejects it.
            if (sender is TextBox campo)
                FormatarCampoSePossivel(campo);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            Close();
            e.Handled = true;
        }

        private void Percentual_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var campo = sender as TextBox;
            // e.Text holds only the incoming characters. A comma or dot is refused if the field
            // already contains either separator, so "1,5" cannot become "1,5.".
            if (!Regex.IsMatch(e.Text, @"[0-9,.]") ||
                ((e.Text == "," || e.Text == ".") && (campo?.Text.Contains(',') == true || campo?.Text.Contains('.') == true)))
            {
                e.Handled = true;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FocarCampo(TextBox campo)
        {
            campo.Focus();
            campo.SelectAll();
        }

        private bool ValidarEFormatarCampo(TextBox campo)
        {
            try
            {
                var valor = ParsePercentual(campo, NomeNivel(campo));
                campo.Text = FormatarPercentual(valor);
                // Rewriting Text moves the caret, so it is put back at the end for further typing.
                campo.CaretIndex = campo.Text.Length;
                return true;
            }
            catch (Exception ex)
            {
                MensagemBox.Show(ex.Message, "Desconto por nível", MessageBoxButton.OK, MessageBoxImage.Warning);
                FocarCampo(campo);
                return false;
            }
        }

        private static void FormatarCampoSePossivel(TextBox campo)
        {
            var texto = (campo.Text ?? string.Empty).Replace("%", "").Trim();

            // This is the same three-step parse as ParsePercentual but without the range check, so
            // "150" is reformatted here and rejected later.
            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var valor) ||
                decimal.TryParse(texto.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor) ||
                decimal.TryParse(texto.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor))
            {
                campo.Text = FormatarPercentual(valor);
                campo.CaretIndex = campo.Text.Length;
            }
        }

        private string NomeNivel(TextBox campo)
        {
            // Any field that is not txtNivel1 or txtNivel2 is named "Administrador".
            if (campo == txtNivel1) return "Operador";
            if (campo == txtNivel2) return "Gerente";
            return "Administrador";
        }

        private static decimal ParsePercentual(TextBox campo, string nomeNivel)
        {
            var texto = (campo.Text ?? "").Replace("%", "").Trim();

            // Tried in order: current culture, then pt-BR with "." turned into ",", then invariant
            // with "," turned into ".". Group separators are not accepted in the first parse, so
            // under pt-BR "1.5" falls through and parses as 1,5.
            if (decimal.TryParse(texto, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var valor) ||
                decimal.TryParse(texto.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor) ||
                decimal.TryParse(texto.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor))
            {
                // Both bounds are inclusive: 0 and 100 pass, and 100,01 throws.
                if (valor < 0 || valor > 100)
                    throw new InvalidOperationException($"O desconto de {nomeNivel} deve estar entre 0 e 100%.");

                return valor;
            }

            throw new InvalidOperationException($"Informe um percentual válido para {nomeNivel}.");
        }

        private static string FormatarPercentual(decimal percentual)
        {
            // "0.##" drops trailing zeros and rounds to two decimals with a comma separator: 10
            // gives "10", 12.5 gives "12,5", and 7.129 gives "7,13". After Enter the field holds
            // this rounded text, and save parses that text, so the rounded value is what gets
            // stored.
            return percentual.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        }
    }
}
