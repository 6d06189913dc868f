/*
 * Lets the operator adjust one sale item's quantity, price, discount and surcharge in a modal
 * dialog, and returns the confirmed values through public properties when DialogResult is true.
 * For KG items the price box holds the item's total value instead of a unit price. Editing the
 * weight rewrites that value at once, while editing the value restarts a 120 ms timer whose tick
 * derives the weight as value ÷ price per kilo. Three flags (initialising, recalculating weight,
 * updating value) stop the two boxes from triggering each other in a loop. Enter moves focus from
 * quantity to value, discount, surcharge and the confirm button, applying any pending
 * recalculation on the way.
 */
using Pdv_2._0.Services;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Pdv_2._0
{
    public partial class FrmAjustarItem : Window
    {
        private readonly string _unidade;
        private readonly decimal precoPorQuilo;
        /// <summary>
        /// Target gross value of a KG item, rounded to cents; Confirmar_Click reports it as
        /// ValorBrutoItem, so it must not be recomputed from a rounded weight.
        /// </summary>
        private decimal valorDesejadoKg;
        /// <summary>
        /// True only inside the constructor, so the TextChanged handlers ignore the initial text
        /// assignments.
        /// </summary>
        private bool inicializandoCampos;
        /// <summary>
        /// Set while RecalcularPesoKgPeloValorDesejado writes txtQtd, so Qtd_TextChanged does not
        /// overwrite valorDesejadoKg with a value derived from the rounded weight.
        /// </summary>
        private bool recalculandoPesoKg;
        /// <summary>
        /// Set while AtualizarCampoValorItemKg writes txtPreco, so the Moeda_TextChanged this
        /// causes does not schedule a weight recalculation from that same value.
        /// </summary>
        private bool atualizandoValorItemKg;
        private readonly ProtecaoLeitorNumerico protecaoLeitor = new();
        /// <summary>
        /// Debounce timer: each edit of the value box restarts it, and its tick stops it, so it
        /// fires at most once, 120 ms after the last edit.
        /// </summary>
        private readonly DispatcherTimer timerRecalculoPeso = new()
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };

        public decimal NovaQtd { get; set; }
        public decimal NovoPreco { get; set; }
        /// <summary>
        /// Gross item total: for KG items it is the typed value, otherwise quantity × unit price
        /// rounded to cents.
        /// </summary>
        public decimal ValorBrutoItem { get; private set; }
        /// <summary>
        /// True when ValorBrutoItem came from the typed value rather than from quantity × price.
        /// </summary>
        public bool UsaValorBrutoCalculadoPorValor { get; private set; }
        public decimal NovoDesconto { get; set; }
        public decimal NovoAcrescimo { get; set; }

        public FrmAjustarItem(string nome, decimal qtd, decimal preco,
                              decimal desc, decimal acresc, string unidade)
        {
            InitializeComponent();
            inicializandoCampos = true;
            // A null unit falls back to UN, and ToUpper makes the KG comparisons below
            // case-insensitive.
            _unidade               = unidade?.ToUpper() ?? "UN";
            precoPorQuilo          = preco; // Para itens em KG, o campo "preco" já representa o valor unitário/kg. Usar sempre esse campo evita divergência com o preço atual salvo no produto (ex.: aba vendido a R$ 39,90 usando preço desatualizado R$ 1,99).
            lblUnidade.Text        = _unidade;
            lblProduto.Text        = nome;

            if (_unidade == "KG")
            {
                txtQtd.Text = qtd.ToString("N3");
            }
            else
            {
                txtQtd.Text = qtd.ToString("N0");
            }

            // UNIDADE: Preço por unidade | KG: Valor total do item calculado
            if (_unidade == "KG")
            {
                lblTituloPreco.Text    = "VALOR DO ITEM (R$):";
                lblPrecoKg.Text        = $"Preço por KG: {precoPorQuilo.ToString("C2", new CultureInfo("pt-BR"))}";
                lblPrecoKg.Visibility  = Visibility.Visible;
                // For KG the value box starts at quantity × price per kilo, e.g. 0,500 × 39,90 =
                // 19,95.
                txtPreco.Text = Math.Round(qtd * precoPorQuilo, 2, MidpointRounding.AwayFromZero).ToString("N2");
            }
            else
            {
                txtPreco.Text = preco.ToString("N2");
            }

            txtDescontoItem.Text  = desc.ToString("N2");
            txtAcrescimoItem.Text = acresc.ToString("N2");
            // Mantém o valor digitado no preço como alvo da balança até o utilizador alterá-lo manualmente.
            valorDesejadoKg = Math.Round(qtd * precoPorQuilo, 2, MidpointRounding.AwayFromZero);
            // From here on, the handlers that react to text changes run normally.
            inicializandoCampos = false;

            timerRecalculoPeso.Tick += (_, _) =>
            {
                // Stopping first makes each tick a one-shot, so the weight is recalculated once
                // per burst of typing.
                timerRecalculoPeso.Stop();
                RecalcularPesoKgPeloValorDesejado();
            };
            // Stops the timer so a pending tick does not touch the controls after the window has
            // closed.
            Closed += (_, _) => timerRecalculoPeso.Stop();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) =>
            FocarESelecionar(txtQtd);

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            Key teclaProtecao = e.Key == Key.System ? e.SystemKey : e.Key;
            TextBox? campoNumerico = Keyboard.FocusedElement as TextBox;
            if (campoNumerico != txtQtd &&
                campoNumerico != txtPreco &&
                campoNumerico != txtDescontoItem &&
                campoNumerico != txtAcrescimoItem)
            {
                // Only the four numeric boxes are passed to the reader guard; any other focused
                // element is passed as null.
                campoNumerico = null;
            }

            // When the guard reports the key as blocked, the key is marked handled, so neither the
            // text box nor the Enter navigation below sees it.
            if (protecaoLeitor.Bloquear(campoNumerico, teclaProtecao))
            {
                e.Handled = true;
                return;
            }

            if (teclaProtecao != Key.Enter)
                return;

            if (txtQtd.IsKeyboardFocusWithin)
            {
                // No primeiro ENTER, formata a quantidade e avança.
                FormatarQuantidadeKg();
                FocarESelecionar(txtPreco);
                e.Handled = true;
                return;
            }

            if (txtPreco.IsKeyboardFocusWithin)
            {
                // No segundo ENTER, valor do item recalcula a quantidade em kg e avança.
                // Only a value still waiting on the debounce is applied, so a typed weight stays.
                if (timerRecalculoPeso.IsEnabled)
                {
                    timerRecalculoPeso.Stop();
                    RecalcularPesoKgPeloValorDesejado();
                }
                FocarESelecionar(txtDescontoItem);
                e.Handled = true;
                return;
            }

            if (txtDescontoItem.IsKeyboardFocusWithin)
            {
                FocarESelecionar(txtAcrescimoItem);
                e.Handled = true;
                return;
            }

            if (txtAcrescimoItem.IsKeyboardFocusWithin)
            {
                // Focus moves to the confirm button rather than confirming directly.
                btnConfirmar.Focus();
                Keyboard.Focus(btnConfirmar);
                e.Handled = true;
            }
        }

        private static void FocarESelecionar(TextBox campo)
        {
            campo.Focus();
            Keyboard.Focus(campo);
            campo.SelectAll();
        }

        private void CampoNumerico_GotKeyboardFocus(object sender,
            KeyboardFocusChangedEventArgs e)
        {
            // Selecting all text on focus lets the first keystroke replace the old value.
            if (sender is TextBox campo)
                campo.SelectAll();
        }

        private void Qtd_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only KG items link weight to value, and a weight that is being rewritten from the
            // value must not feed back into it.
            if (inicializandoCampos || recalculandoPesoKg || _unidade != "KG")
                return;

            // Unparseable or negative text leaves the target value unchanged, and a zero price per
            // kilo would make every value zero.
            if (decimal.TryParse(txtQtd.Text, NumberStyles.Any,
                    new CultureInfo("pt-BR"), out decimal quantidade)
                && quantidade >= 0
                && precoPorQuilo > 0)
            {
                // Example: 0,250 kg at 39,90 gives 9,975, which is rounded away from zero to 9,98.
                valorDesejadoKg = Math.Round(quantidade * precoPorQuilo, 2, MidpointRounding.AwayFromZero);
                AtualizarCampoValorItemKg();
            }

        }

        private void Qtd_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            FormatarQuantidadeKg();
        }

        private void FormatarQuantidadeKg()
        {
            // Rewrites a parseable KG quantity with exactly three decimals and a comma, e.g. 1,5
            // becomes 1,500; text that does not parse is left as typed.
            if (_unidade == "KG" && decimal.TryParse(txtQtd.Text, NumberStyles.Any,
                    new CultureInfo("pt-BR"), out decimal qtd))
                txtQtd.Text = qtd.ToString("0.000", new CultureInfo("pt-BR"));
        }

        // ── Atualiza o campo de valor do item com o valor desejado ───────────
        private void AtualizarCampoValorItemKg()
        {
            // The finally block resets the flag even if setting Text throws.
            atualizandoValorItemKg = true;
            try
            {
                txtPreco.Text = valorDesejadoKg.ToString("N2", new CultureInfo("pt-BR"));
            }
            finally
            {
                atualizandoValorItemKg = false;
            }
        }

        private void AgendarRecalculoPesoKg()
        {
            // Value changes made by AtualizarCampoValorItemKg, during construction or on non-KG
            // items do not restart the timer.
            if (inicializandoCampos || _unidade != "KG" || atualizandoValorItemKg)
                return;

            // Stop followed by Start restarts the interval, so only the last of several quick
            // edits triggers a recalculation.
            timerRecalculoPeso.Stop();
            timerRecalculoPeso.Start();
        }

        private void RecalcularPesoKgPeloValorDesejado()
        {
            if (inicializandoCampos || _unidade != "KG")
                return;

            // Zero, negative or unparseable values, or a zero price per kilo, leave the weight
            // untouched, which also avoids a division by zero.
            if (!decimal.TryParse(txtPreco.Text, NumberStyles.Any,
                    new CultureInfo("pt-BR"), out decimal valorBrutoDesejado)
                || valorBrutoDesejado <= 0
                || precoPorQuilo <= 0)
            {
                return;
            }

            valorDesejadoKg = Math.Round(valorBrutoDesejado, 2, MidpointRounding.AwayFromZero);
            // Example: 10,00 ÷ 39,90 = 0,25062…, rounded to 0,251 kg, while valorDesejadoKg keeps
            // 10,00 instead of 0,251 × 39,90 = 10,01.
            decimal novaQtd = Math.Round(valorDesejadoKg / precoPorQuilo, 3, MidpointRounding.AwayFromZero);
            recalculandoPesoKg = true;
            try
            {
                txtQtd.Text = novaQtd.ToString("0.000", new CultureInfo("pt-BR"));
            }
            finally
            {
                recalculandoPesoKg = false;
            }
        }

        private void Moeda_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox txt) return;

            // Detached while the text is rewritten, so the assignment below does not re-enter this
            // handler.
            txt.TextChanged -= Moeda_TextChanged;

            try
            {
                // Each typed digit counts toward cents: all non-digits are dropped and leading
                // zeros are trimmed.
                string digits = Regex.Replace(txt.Text, @"[^0-9]", "").TrimStart('0');
                if (string.IsNullOrEmpty(digits)) { txt.Text = "0,00"; }
                else
                {
                    // Padding to three digits keeps at least one integer digit, e.g. 5 becomes 005
                    // and then 0,05, and 1234 becomes 12,34.
                    digits = digits.PadLeft(3, '0');
                    double valor = Convert.ToDouble(digits) / 100.0;
                    txt.Text = valor.ToString("N2", new CultureInfo("pt-BR"));
                }
                // The caret goes to the end so the next digit is appended on the right.
                txt.CaretIndex = txt.Text.Length;
            }
            catch { }

            // Reattached outside the try, so the mask stays active even when an exception was
            // swallowed.
            txt.TextChanged += Moeda_TextChanged;

            // Only the value box feeds the weight; the other currency boxes stop here.
            if (txt == txtPreco && !atualizandoValorItemKg)
                AgendarRecalculoPesoKg();
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            // A pending debounce is cancelled and its recalculation run synchronously so the
            // quantity read next reflects the last typed value.
            bool recalculoPendente = timerRecalculoPeso.IsEnabled;
            timerRecalculoPeso.Stop();
            if (recalculoPendente)
                RecalcularPesoKgPeloValorDesejado();
            // An unparseable quantity falls back to 1.
            NovaQtd = decimal.TryParse(txtQtd.Text, NumberStyles.Any,
                          new CultureInfo("pt-BR"), out decimal q) ? q : 1m;

            if (_unidade != "KG")
            {
                // Non-KG quantities are floored, e.g. 2,7 becomes 2 and 0,5 becomes 0, which then
                // fails the check below.
                NovaQtd = Math.Floor(NovaQtd);
            }

            if (NovaQtd <= 0)
            {
                MensagemBox.Show("Informe uma quantidade maior que zero.",
                    "Quantidade inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                FocarESelecionar(txtQtd);
                return;
            }

            // For KG items the unit price is always the price per kilo, because txtPreco holds the
            // item total; for other units unparseable text gives 0.
            NovoPreco = _unidade == "KG"
                ? precoPorQuilo
                : (decimal.TryParse(txtPreco.Text, NumberStyles.Any,
                       new CultureInfo("pt-BR"), out decimal p) ? p : 0m);

            if (NovoPreco < 0)
            {
                MensagemBox.Show("O preço unitário não pode ser negativo.",
                    "Preço inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                FocarESelecionar(txtPreco);
                return;
            }

            // Example: 0,251 kg at 39,90 is reported as 10,00, the typed value, rather than 10,01.
            ValorBrutoItem = _unidade == "KG" && NovoPreco > 0 && valorDesejadoKg > 0
                ? valorDesejadoKg
                : Math.Round(NovaQtd * NovoPreco, 2, MidpointRounding.AwayFromZero);
            
            UsaValorBrutoCalculadoPorValor = _unidade == "KG" &&
                                  NovoPreco > 0 &&
                                  valorDesejadoKg > 0;

            // An unparseable discount or surcharge counts as zero.
            NovoDesconto = decimal.TryParse(txtDescontoItem.Text, NumberStyles.Any,
               new CultureInfo("pt-BR"), out decimal d) ? d : 0m;

            NovoAcrescimo = decimal.TryParse(txtAcrescimoItem.Text, NumberStyles.Any,
                new CultureInfo("pt-BR"), out decimal a) ? a : 0m;

            DialogResult = true;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e) =>
            DialogResult = false;
    }
}
