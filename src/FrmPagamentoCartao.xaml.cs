/*
 * Collects one or two card payments for a sale and works out each card's fee, the surcharge passed
 * on to the customer and the net amount. The constructor first loads the card operators and fee
 * settings from the database, then fills the cards from any earlier split. Every edit to an
 * amount, card type, installment count or operator goes through CalcularTaxas, which redraws both
 * cards and rebuilds the public results (ValorAprovado, ValorLiquido, CartoesAprovados) from
 * MontarCartoes. The caller reads these properties after the dialog closes with DialogResult true.
 * The keyboard handler lets the whole dialog be run without a mouse.
 */
using MySqlConnector;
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

namespace Pdv_2._0
{
    public partial class FrmPagamentoCartao : Window
    {
        /// <summary>
        /// Sum of the gross card amounts, surcharges included, as of the last CalcularTaxas call.
        /// </summary>
        public decimal ValorAprovado { get; private set; }
        public decimal ValorLiquido { get; private set; }
        /// <summary>
        /// Starts as "CREDITO", but CalcularTaxas overwrites it with the first card's
        /// DescricaoCupom, or an empty string when no card has a value.
        /// </summary>
        public string TipoCartaoSelecionado { get; private set; } = "CREDITO";
        public int ParcelasSelecionadas { get; private set; } = 1;
        /// <summary>
        /// Rebuilt by each CalcularTaxas call, holding only cards whose base amount is above zero,
        /// in order 1 then 2.
        /// </summary>
        public List<PagamentoCartaoInfo> CartoesAprovados { get; private set; } = new();

        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Sale amount still to be paid, given by the caller; the cards' base amounts are checked
        /// against it, not their gross amounts.
        /// </summary>
        private readonly decimal valorVendaOriginal;
        /// <summary>
        /// Card (1 or 2) that keyboard shortcuts and "complete" act on, and the card that decides
        /// whether card 2 is dimmed.
        /// </summary>
        private int cartaoAtivo = 1;
        /// <summary>
        /// Re-entry guard for ValorCartao_TextChanged, which rewrites the same TextBox whose change
        /// raised it.
        /// </summary>
        private bool formatandoValorCartao;
        private List<OperadoraCartao> operadoras = new();
        /// <summary>
        /// Fallback rates from the configuracoes row; they apply only when a card has no operator
        /// selected.
        /// </summary>
        private decimal taxaCredito1x;
        private decimal taxaCredito2x;
        private decimal taxaCredito3x;
        private decimal taxaCredito4x;
        private decimal taxaCredito5x;
        private decimal taxaCredito6x;
        private decimal taxaDebitoBanco;
        /// <summary>
        /// Global fallback for passing the fee to the customer, used only when no operator is
        /// selected.
        /// </summary>
        private bool repassarTaxaAoCliente;

        public FrmPagamentoCartao(decimal valorVenda)
            : this(valorVenda, null)
        {
        }

        public FrmPagamentoCartao(decimal valorVenda, IReadOnlyList<PagamentoCartaoInfo>? cartoesAtuais)
        {
            InitializeComponent();
            PreviewKeyDown += FrmPagamentoCartao_PreviewKeyDown;
            valorVendaOriginal = valorVenda;
            txtValorCartao1.Text = "0,00";
            txtValorCartao2.Text = "0,00";
            // Must run before AplicarCartoesAtuais, because that method matches earlier cards
            // against the operator list loaded here.
            CarregarTaxas();
            AplicarCartoesAtuais(cartoesAtuais);
            // Focus and selection are applied on Loaded, because the TextBox cannot take keyboard
            // focus before the window is shown.
            Loaded += (_, _) =>
            {
                AtualizarEstadoCartaoSelecionado();
                txtValorCartao1.Focus();
                txtValorCartao1.SelectAll();
            };
        }

        private void AplicarCartoesAtuais(IReadOnlyList<PagamentoCartaoInfo>? cartoesAtuais)
        {
            // With no earlier cards, card 1 starts with the full remaining sale amount and card 2
            // stays at zero.
            if (cartoesAtuais == null || cartoesAtuais.Count == 0)
            {
                txtValorCartao1.Text = valorVendaOriginal.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
                return;
            }

            var posicao = 0;
            // Only the first two entries are used. A Sequencia of 0 or less falls back to list
            // position, any value other than 2 maps to card 1, and two entries with the same
            // sequence leave the later one's values on that card.
            foreach (var cartao in cartoesAtuais.Take(2))
            {
                posicao++;
                var sequencia = cartao.Sequencia > 0 ? cartao.Sequencia : posicao;
                var txtValor = sequencia == 2 ? txtValorCartao2 : txtValorCartao1;
                var rbCredito = sequencia == 2 ? rbCredito2 : rbCredito1;
                var rbDebito = sequencia == 2 ? rbDebito2 : rbDebito1;
                var comboParcelas = sequencia == 2 ? cbParcelas2 : cbParcelas1;

                // The amount before surcharge is restored, so the surcharge is computed again
                // rather than added twice; older entries with no ValorBase use ValorBruto.
                var valorBase = cartao.ValorBase > 0 ? cartao.ValorBase : cartao.ValorBruto;
                txtValor.Text = valorBase.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

                // Accepts the type with or without the accent, ignoring case; any other text, such
                // as "DEBITO", selects debit.
                var credito = cartao.Tipo.Contains("CREDITO", StringComparison.OrdinalIgnoreCase)
                              || cartao.Tipo.Contains("CRÉDITO", StringComparison.OrdinalIgnoreCase);
                rbCredito.IsChecked = credito;
                rbDebito.IsChecked = !credito;
                // Installments 1..6 map to combo index 0..5. Out-of-range counts are clamped, so 0
                // gives index 0 and 12 gives index 5.
                comboParcelas.SelectedIndex = Math.Clamp(cartao.Parcelas, 1, 6) - 1;

                var comboOperadora = sequencia == 2 ? cbOperadora2 : cbOperadora1;
                // Operator lookup falls through id, then case-insensitive name, then the default
                // operator, then the first one, and is null only when the list is empty.
                comboOperadora.SelectedItem = operadoras.FirstOrDefault(o => o.Id == cartao.OperadoraId)
                    ?? operadoras.FirstOrDefault(o => o.Nome.Equals(cartao.OperadoraNome, StringComparison.OrdinalIgnoreCase))
                    ?? operadoras.FirstOrDefault(o => o.Padrao)
                    ?? operadoras.FirstOrDefault();
            }
        }

        private void FrmPagamentoCartao_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // When Alt is held, and for F10, which WPF routes as a system key, the actual key is
            // in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.F1:
                    e.Handled = true;
                    FocarCartao(1);
                    break;
                case Key.F2:
                    e.Handled = true;
                    // Shift+F2 clears card 2 instead of moving to it.
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    {
                        RemoverCartao2();
                        return;
                    }
                    FocarCartao(2);
                    break;
                case Key.F3:
                    e.Handled = true;
                    AlternarTipoCartao(1);
                    break;
                case Key.F4:
                    e.Handled = true;
                    AlternarTipoCartao(2);
                    break;
                case Key.F5:
                    e.Handled = true;
                    // The click handlers never read their arguments, so passing null here is
                    // harmless.
                    Dividir_Click(null!, null!);
                    break;
                case Key.F6:
                    e.Handled = true;
                    CompletarAtual_Click(null!, null!);
                    break;
                // Enter confirms even from inside a TextBox, because the preview event is handled
                // at window level before the control sees it.
                case Key.Enter:
                case Key.F10:
                case Key.F12:
                    e.Handled = true;
                    Confirmar_Click(null!, null!);
                    break;
                case Key.Escape:
                    e.Handled = true;
                    Cancelar_Click(null!, null!);
                    break;
            }
        }

        private void CarregarTaxas()
        {
            try
            {
                con.AbrirConexao();
                GarantirEstruturaConfiguracoes();

                // Both combos share one list instance, so either card can pick any operator.
                operadoras = OperadoraCartaoService.Listar(con.con, true);
                cbOperadora1.ItemsSource = operadoras;
                cbOperadora2.ItemsSource = operadoras;
                var operadoraPadrao = operadoras.FirstOrDefault(o => o.Padrao) ?? operadoras.FirstOrDefault();
                cbOperadora1.SelectedItem = operadoraPadrao;
                cbOperadora2.SelectedItem = operadoraPadrao;

                using var sql = new MySqlCommand(@"SELECT taxa_credito, taxa_debito,
                                      taxa_credito_2x, taxa_credito_3x, taxa_credito_4x,
                                      taxa_credito_5x, taxa_credito_6x, repassar_taxa_cartao
                               FROM configuracoes
                               WHERE id = 1", con.con);
                using var reader = sql.ExecuteReader();
                if (reader.Read())
                {
                    // The 2x..6x rates fall back to the 1x credit rate when their columns are
                    // NULL; other missing values read as 0 and the flag as false.
                    taxaCredito1x = LerDecimal(reader, "taxa_credito");
                    taxaDebitoBanco = LerDecimal(reader, "taxa_debito");
                    taxaCredito2x = LerDecimal(reader, "taxa_credito_2x", taxaCredito1x);
                    taxaCredito3x = LerDecimal(reader, "taxa_credito_3x", taxaCredito1x);
                    taxaCredito4x = LerDecimal(reader, "taxa_credito_4x", taxaCredito1x);
                    taxaCredito5x = LerDecimal(reader, "taxa_credito_5x", taxaCredito1x);
                    taxaCredito6x = LerDecimal(reader, "taxa_credito_6x", taxaCredito1x);
                    repassarTaxaAoCliente = LerBooleano(reader, "repassar_taxa_cartao");
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar taxas: " + ex.Message, "Pagamento Cartao",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs even after a load error, so the labels are still filled using whatever
                // rates were read, possibly all zero.
                con.FecharConexao();
                CalcularTaxas();
            }
        }

        private void CbParcelas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CalcularTaxas();
        }

        private void CbOperadora_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CalcularTaxas();
        }

        private void TipoCartao_Checked(object sender, RoutedEventArgs e)
        {
            CalcularTaxas();
        }

        private void CalcularTaxas()
        {
            // The handlers for the radio buttons and combos can fire while InitializeComponent is
            // still creating elements, before the labels exist, so an early call does nothing.
            if (lblTotalLiquido == null) return;

            AtualizarCartao(1);
            AtualizarCartao(2);

            var cartoes = MontarCartoes();
            ValorAprovado = cartoes.Sum(c => c.ValorBruto);
            ValorLiquido = cartoes.Sum(c => c.ValorLiquido);
            CartoesAprovados = cartoes;
            var primeiro = cartoes.FirstOrDefault();
            TipoCartaoSelecionado = primeiro?.DescricaoCupom ?? string.Empty;
            ParcelasSelecionadas = primeiro?.Parcelas ?? 1;
            // Uses base amounts, so a surcharge paid by the customer does not count against the
            // sale. Example: sale 100.00 with card 1 at 60.00 leaves 40.00.
            var restante = valorVendaOriginal - cartoes.Sum(c => c.ValorBase);

            lblTotalCartoes.Text = ValorAprovado.ToString("C2");
            lblTotalLiquido.Text = ValorLiquido.ToString("C2");
            lblRestante.Text = restante.ToString("C2");
            // A tolerance of 0.009 treats sub-cent differences as settled, so the label takes one
            // brush when overpaid, another while money is still owed, and a third when exact.
            lblRestante.Foreground = restante < -0.009m
                ? Brushes.Red
                : restante > 0.009m
                    ? new SolidColorBrush(Color.FromRgb(251, 191, 36))
                    : new SolidColorBrush(Color.FromRgb(16, 185, 129));
        }

        /// <summary>
        /// Redraws one card even when its amount is zero, so the rate and net labels stay current
        /// while typing. The fee math matches MontarCartoes.
        /// </summary>
        private void AtualizarCartao(int sequencia)
        {
            var credito = EhCredito(sequencia);
            var valorBase = ObterValorCartao(sequencia);
            var parcelas = ObterParcelas(sequencia);
            var operadora = ObterOperadora(sequencia);
            // The operator's own rate table is used first; without an operator, the configured
            // credit rate for the installment count or the debit rate applies.
            var taxa = operadora?.ObterTaxa(credito, parcelas) ?? (credito ? ObterTaxaCredito(parcelas) : taxaDebitoBanco);
            var aplicarRepasse = operadora?.RepassarTaxa ?? repassarTaxaAoCliente;
            var acrescimo = aplicarRepasse ? CalcularAcrescimoParaRepassar(valorBase, taxa) : 0;
            var valorBrutoCartao = valorBase + acrescimo;
            // The fee is charged on the gross amount. Example with pass-through at 3%: base
            // 100.00, surcharge 3.09, gross 103.09, fee 3.0927, net about 100.00.
            var taxaValor = valorBrutoCartao * (taxa / 100m);
            var liquido = valorBrutoCartao - taxaValor;

            if (sequencia == 1)
            {
                painelParcelas1.Visibility = credito ? Visibility.Visible : Visibility.Collapsed;
                lblTaxa1.Text = $"{taxa:N2}%";
                // With pass-through the card shows the amount added for the customer, otherwise
                // the fee taken from the store.
                lblTaxaValor1.Text = aplicarRepasse ? $"+ {acrescimo:C2}" : $"- {taxaValor:C2}";
                lblLiquido1.Text = liquido.ToString("C2");
                lblLiquido1.Foreground = credito
                    ? new SolidColorBrush(Color.FromRgb(34, 211, 238))
                    : new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }
            else
            {
                painelParcelas2.Visibility = credito ? Visibility.Visible : Visibility.Collapsed;
                lblTaxa2.Text = $"{taxa:N2}%";
                lblTaxaValor2.Text = aplicarRepasse ? $"+ {acrescimo:C2}" : $"- {taxaValor:C2}";
                lblLiquido2.Text = liquido.ToString("C2");
                lblLiquido2.Foreground = credito
                    ? new SolidColorBrush(Color.FromRgb(34, 211, 238))
                    : new SolidColorBrush(Color.FromRgb(16, 185, 129));
            }

            if (!credito)
            {
                // Debit always uses one installment; changing the index raises SelectionChanged,
                // which calls CalcularTaxas again, and that second pass finds the index already at
                // 0.
                ComboParcelas(sequencia).SelectedIndex = 0;
            }
        }

        private List<PagamentoCartaoInfo> MontarCartoes()
        {
            var cartoes = new List<PagamentoCartaoInfo>();

            for (var sequencia = 1; sequencia <= 2; sequencia++)
            {
                var valorBase = ObterValorCartao(sequencia);
                // Cards with a zero or invalid amount are left out, so one card at zero yields a
                // single-entry list.
                if (valorBase <= 0) continue;

                var credito = EhCredito(sequencia);
                // Debit is forced to one installment here regardless of the combo.
                var parcelas = credito ? ObterParcelas(sequencia) : 1;
                var operadora = ObterOperadora(sequencia);
                var taxa = operadora?.ObterTaxa(credito, parcelas) ?? (credito ? ObterTaxaCredito(parcelas) : taxaDebitoBanco);
                var aplicarRepasse = operadora?.RepassarTaxa ?? repassarTaxaAoCliente;
                var acrescimo = aplicarRepasse ? CalcularAcrescimoParaRepassar(valorBase, taxa) : 0;
                var valorBrutoCartao = valorBase + acrescimo;
                var taxaValor = valorBrutoCartao * (taxa / 100m);

                cartoes.Add(new PagamentoCartaoInfo
                {
                    Sequencia = sequencia,
                    ValorBruto = valorBrutoCartao,
                    ValorBase = valorBase,
                    AcrescimoCliente = acrescimo,
                    TaxaValor = taxaValor,
                    ValorLiquido = valorBrutoCartao - taxaValor,
                    Tipo = credito ? "CREDITO" : "DEBITO",
                    Parcelas = parcelas,
                    OperadoraId = operadora?.Id,
                    OperadoraNome = operadora?.Nome ?? "MAQUININHA PADRÃO",
                    TaxaPercentual = taxa
                });
            }

            return cartoes;
        }

        private OperadoraCartao? ObterOperadora(int sequencia)
            => (sequencia == 2 ? cbOperadora2.SelectedItem : cbOperadora1.SelectedItem) as OperadoraCartao;

        /// <summary>
        /// Grosses up the amount so that, after the percentage is deducted from the gross, about
        /// the original base remains. Example: base 100.00 at 3% gives 100/0.97 − 100 = 3.0927…,
        /// rounded to 3.09.
        /// </summary>
        private static decimal CalcularAcrescimoParaRepassar(decimal valorBase, decimal percentual)
        {
            if (percentual <= 0) return 0m;
            // A rate of 100% or more would divide by zero or give a negative divisor, so it
            // throws; the exception propagates to whichever handler triggered the recalculation.
            if (percentual >= 100m) throw new InvalidOperationException("A taxa da operadora deve ser menor que 100%.");
            return decimal.Round((valorBase / (1 - (percentual / 100m))) - valorBase, 2, MidpointRounding.AwayFromZero);
        }

        private decimal ObterTaxaCredito(int parcelas)
        {
            // Counts outside 2..6, including 1, use the 1x rate.
            return parcelas switch
            {
                2 => taxaCredito2x,
                3 => taxaCredito3x,
                4 => taxaCredito4x,
                5 => taxaCredito5x,
                6 => taxaCredito6x,
                _ => taxaCredito1x
            };
        }

        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            // Recomputed first so the checks below and the caller see values that match the
            // current fields.
            CalcularTaxas();
            if (ValorAprovado <= 0)
            {
                MensagemBox.Show("Informe ao menos um valor aprovado no cartao.", "Pagamento Cartao",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                FocarCartao(1);
                return;
            }

            var somaBase = CartoesAprovados.Sum(c => c.ValorBase);
            // Only base amounts are compared with the sale, with the same 0.009 tolerance used for
            // the remaining-amount label.
            if (somaBase > valorVendaOriginal + 0.009m)
            {
                MensagemBox.Show("A soma base dos cartoes nao pode ser maior que o restante da venda.\n\n" +
                                 $"Restante permitido: {valorVendaOriginal:C2}\nSoma base: {somaBase:C2}",
                    "Pagamento Cartao", MessageBoxButton.OK, MessageBoxImage.Warning);
                FocarCartao(cartaoAtivo);
                return;
            }

            // Setting DialogResult closes the window and reports success to the ShowDialog caller.
            DialogResult = true;
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void RemoverCartao2_Click(object sender, RoutedEventArgs e)
        {
            RemoverCartao2();
        }

        private void CardCartao2_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While card 2 is inactive its content is disabled, so the first click only activates
            // it and is swallowed; later clicks reach the controls.
            if (cartaoAtivo == 2) return;
            e.Handled = true;
            FocarCartao(2);
        }

        private void RemoverCartao2()
        {
            // Setting the amount raises TextChanged, which already recalculates; the explicit call
            // at the end picks up the type and installment resets.
            DefinirValorCartao(2, 0m);
            rbCredito2.IsChecked = true;
            cbParcelas2.SelectedIndex = 0;
            FocarCartao(1);
            CalcularTaxas();
        }

        private void Dividir_Click(object sender, RoutedEventArgs e)
        {
            // decimal.Round defaults to banker's rounding, and the second card takes the
            // remainder, so the two always add up to the sale. Example: 100.01 / 2 = 50.005 rounds
            // to 50.00, and card 2 gets 50.01.
            var primeiro = decimal.Round(valorVendaOriginal / 2m, 2);
            var segundo = valorVendaOriginal - primeiro;
            DefinirValorCartao(1, primeiro);
            DefinirValorCartao(2, segundo);
            FocarCartao(2);
            CalcularTaxas();
        }

        private void CompletarAtual_Click(object sender, RoutedEventArgs e)
        {
            var outro = cartaoAtivo == 1 ? 2 : 1;
            // Fills the active card with whatever the other card leaves, never below zero.
            // Example: sale 100.00 with the other card at 30.00 sets 70.00.
            var restante = Math.Max(0, valorVendaOriginal - ObterValorCartao(outro));
            DefinirValorCartao(cartaoAtivo, restante);
            FocarCartao(cartaoAtivo);
            CalcularTaxas();
        }

        private void AlternarTipoCartao(int sequencia)
        {
            var credito = sequencia == 1 ? rbCredito1 : rbCredito2;
            var debito = sequencia == 1 ? rbDebito1 : rbDebito2;
            // A null IsChecked counts as not credit, so that card switches to credit.
            var jaEraCredito = credito.IsChecked == true;
            credito.IsChecked = !jaEraCredito;
            debito.IsChecked = jaEraCredito;
            FocarCartao(sequencia);
            CalcularTaxas();
        }

        private void FocarCartao(int sequencia)
        {
            // Set before the visual update, because AtualizarEstadoCartaoSelecionado reads it.
            cartaoAtivo = sequencia;
            AtualizarEstadoCartaoSelecionado();
            var textBox = sequencia == 1 ? txtValorCartao1 : txtValorCartao2;
            textBox.Focus();
            textBox.SelectAll();
        }

        private void AtualizarEstadoCartaoSelecionado()
        {
            // Only card 2 is dimmed and disabled when inactive; card 1 stays enabled. The null
            // check covers calls made before the elements exist.
            if (conteudoCartao2 == null || cardCartao2 == null) return;
            var ativo = cartaoAtivo == 2;
            conteudoCartao2.IsEnabled = ativo;
            cardCartao2.Opacity = ativo ? 1 : 0.56;
            cardCartao2.BorderBrush = ativo
                ? new SolidColorBrush(Color.FromRgb(241, 132, 32))
                : new SolidColorBrush(Color.FromRgb(75, 92, 98));
            cardCartao2.BorderThickness = ativo ? new Thickness(2) : new Thickness(1);
        }

        private void ValorCartao_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoValorCartao || sender is not TextBox textBox) return;
            formatandoValorCartao = true;
            try
            {
                // Works like a cash-register field, where digits fill in from the right as cents.
                // Example: "0,005" after typing 5 gives digits "5", padded to "005", so 0.05 and
                // "0,05"; typing 0 next gives "0,050", which becomes 0.50.
                var apenasNumeros = Regex.Replace(textBox.Text, "[^0-9]", "").TrimStart('0');
                if (string.IsNullOrEmpty(apenasNumeros))
                {
                    // Empty input or all zeros resets to "0,00".
                    textBox.Text = "0,00";
                }
                else
                {
                    apenasNumeros = apenasNumeros.PadLeft(3, '0');
                    var valor = Convert.ToDecimal(apenasNumeros, CultureInfo.InvariantCulture) / 100m;
                    textBox.Text = valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
                }
                // The caret goes to the end so the next typed digit is appended after the last
                // cent.
                textBox.CaretIndex = textBox.Text.Length;
                CalcularTaxas();
            }
            finally
            {
                // Cleared in finally so an exception during recalculation does not leave
                // formatting disabled.
                formatandoValorCartao = false;
            }
        }

        private void ValorCartao_GotFocus(object sender, RoutedEventArgs e)
        {
            cartaoAtivo = sender == txtValorCartao2 ? 2 : 1;
            // Selection is deferred at Input priority so it runs after the mouse click that gave
            // focus, which would otherwise place the caret and clear the selection.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (sender is TextBox textBox)
                    textBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void ValorCartao_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Text that does not parse becomes 0,00.
                var valor = ParseMoeda(textBox.Text);
                textBox.Text = valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
            }
        }

        private void GarantirEstruturaConfiguracoes()
        {
            // Runs each time the form opens; it makes sure the pass-through column and the id 1
            // row exist before CarregarTaxas reads them.
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
            DatabaseMigrationService.GarantirColuna(con.con, "configuracoes", "repassar_taxa_cartao",
                "TINYINT(1) NOT NULL DEFAULT 0");

            // Seeds row id 1 with fixed default rates only when that row is missing, so existing
            // settings are kept.
            using (var sql = new MySqlCommand(@"INSERT INTO configuracoes (id, taxa_credito, taxa_debito, nome_loja)
                                SELECT 1, 3.00, 1.50, 'Minha Loja'
                                WHERE NOT EXISTS (SELECT 1 FROM configuracoes WHERE id = 1)", con.con))
            {
                sql.ExecuteNonQuery();
            }

            // Fills only NULL installment rates with the 1x rate, leaving values that were already
            // set unchanged.
            using var atualizarTaxas = new MySqlCommand(@"UPDATE configuracoes SET
                                    taxa_credito_2x = IFNULL(taxa_credito_2x, taxa_credito),
                                    taxa_credito_3x = IFNULL(taxa_credito_3x, taxa_credito),
                                    taxa_credito_4x = IFNULL(taxa_credito_4x, taxa_credito),
                                    taxa_credito_5x = IFNULL(taxa_credito_5x, taxa_credito),
                                    taxa_credito_6x = IFNULL(taxa_credito_6x, taxa_credito)
                                 WHERE id = 1", con.con);
            atualizarTaxas.ExecuteNonQuery();
        }

        /// <summary>
        /// An unset (null) radio state counts as debit.
        /// </summary>
        private bool EhCredito(int sequencia) => sequencia == 1
            ? rbCredito1.IsChecked == true
            : rbCredito2.IsChecked == true;
        private ComboBox ComboParcelas(int sequencia) => sequencia == 2 ? cbParcelas2 : cbParcelas1;
        private int ObterParcelas(int sequencia)
        {
            var combo = ComboParcelas(sequencia);
            // No selection (index −1) gives one installment, and anything past index 5 is capped
            // at six.
            return combo.SelectedIndex >= 0 ? Math.Clamp(combo.SelectedIndex + 1, 1, 6) : 1;
        }

        private decimal ObterValorCartao(int sequencia)
            => ParseMoeda((sequencia == 1 ? txtValorCartao1 : txtValorCartao2).Text);

        /// <summary>
        /// Setting Text raises TextChanged, which formats the value again and recalculates.
        /// </summary>
        private void DefinirValorCartao(int sequencia, decimal valor)
            => (sequencia == 1 ? txtValorCartao1 : txtValorCartao2).Text = valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

        private static decimal LerDecimal(MySqlDataReader reader, string coluna, decimal padrao = 0)
        {
            var valor = reader[coluna];
            // DBNull gives the supplied default; any other value goes through Convert.ToDecimal.
            return valor == DBNull.Value ? padrao : Convert.ToDecimal(valor);
        }

        private static bool LerBooleano(MySqlDataReader reader, string coluna)
        {
            var valor = reader[coluna];
            return valor != DBNull.Value && Convert.ToBoolean(valor);
        }

        private static decimal ParseMoeda(string? texto)
        {
            // Strips an "R$" prefix and parses with pt-BR separators, so "1.234,56" gives 1234.56;
            // null or unparsable text gives 0.
            return decimal.TryParse(texto?.Replace("R$", "").Trim(), NumberStyles.Any,
                CultureInfo.GetCultureInfo("pt-BR"), out var valor)
                ? valor
                : 0;
        }
    }
}
