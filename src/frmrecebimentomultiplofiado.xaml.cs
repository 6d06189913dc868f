/*
 * A WPF dialog that splits payment of a customer's open tab across cash, Pix, Pix on the card
 * terminal, debit card and credit card, with an optional card surcharge. Every edit to a value box
 * reformats it as digits-read-as-cents, enables or disables the surcharge box depending on card
 * amounts, and recomputes the summary through AcrescimoRecebimentoFiadoService.Calcular with false
 * as its last argument. Confirmar_Click calls the same service with true and shows any
 * InvalidOperationException as a warning. On success the dialog fills Troco, Acrescimo,
 * TotalEntregue and Pagamentos for the caller and closes with DialogResult true. The formatando
 * flag stops programmatic text writes from re-entering the text-changed handler.
 */
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0;

public partial class FrmRecebimentoMultiploFiado : Window
{
    /// <summary>
    /// Debt total, clamped to zero or more in the constructor; every total, remainder and excess
    /// check adds the surcharge to it.
    /// </summary>
    private readonly decimal valorMaximo;
    /// <summary>
    /// Consulted on every key press before the shortcuts; its two callbacks save and restore the
    /// surcharge value.
    /// </summary>
    private readonly ProtecaoLeitorNumerico protecaoLeitor = new();
    private readonly TextBox[] camposValores;
    /// <summary>
    /// Written by the first callback passed to protecaoLeitor.Bloquear and written back into
    /// txtAcrescimo by the second.
    /// </summary>
    private decimal acrescimoAntesDaLeitura;
    /// <summary>
    /// True only while DefinirValor writes Text, so the TextChanged that write raises is ignored by
    /// Valor_TextChanged.
    /// </summary>
    private bool formatando;

    /// <summary>
    /// Result properties are meaningful only after DialogResult is true; Pagamentos starts empty,
    /// so a cancelled dialog yields an empty list.
    /// </summary>
    public decimal Troco { get; private set; }
    public decimal TotalEntregue { get; private set; }
    public decimal Acrescimo { get; private set; }
    public IReadOnlyList<PagamentoFiadoMultiploItem> Pagamentos { get; private set; } =
        Array.Empty<PagamentoFiadoMultiploItem>();

    public FrmRecebimentoMultiploFiado(decimal valorMaximo, string cliente)
    {
        InitializeComponent();
        camposValores = new[] { txtDinheiro, txtPix, txtPixMaquininha, txtCartaoDebito, txtCartaoCredito, txtAcrescimo };
        foreach (TextBox campo in camposValores)
        {
            campo.LostKeyboardFocus += (_, _) => AtualizarAvisoExcesso();
            // On the first click into an unfocused box, focus and select its text; the click is
            // marked handled only if focus really arrived, so the press does not place the caret
            // and undo the selection.
            campo.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (campo.IsKeyboardFocusWithin) return;
                FocarCampo(campo);
                e.Handled = campo.IsKeyboardFocusWithin;
            };
        }

        foreach (Button botao in new[] { btnFechar, btnCompletarDinheiro, btnLimparCampos, btnCancelar, btnConfirmar })
            botao.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
        // A negative debt becomes 0, so the debt card never shows a negative amount.
        this.valorMaximo = Math.Max(0m, valorMaximo);
        lblCliente.Text = string.IsNullOrWhiteSpace(cliente) ? "Cliente selecionado" : cliente;
        lblTotalDivida.Text = this.valorMaximo.ToString("C2", CultureInfo.CurrentCulture);
        // Every box starts at 0 formatted with the current culture's N2 pattern; DefinirValor
        // keeps these writes from triggering recalculation one by one.
        DefinirValor(txtDinheiro, 0m);
        DefinirValor(txtPix, 0m);
        DefinirValor(txtPixMaquininha, 0m);
        DefinirValor(txtCartaoDebito, 0m);
        DefinirValor(txtCartaoCredito, 0m);
        DefinirValor(txtAcrescimo, 0m);
        // Runs before AtualizarTotais so the surcharge box starts disabled, as no card amount
        // exists yet.
        AtualizarEstadoAcrescimoCartao();
        AtualizarTotais();
        Loaded += (_, _) =>
        {
            AplicarAcabamentoPremium();
            FocarCampo(txtDinheiro);
        };
    }

    /// <summary>
    /// Restyles the window only when the neon theme is active; otherwise the XAML appearance stays
    /// unchanged.
    /// </summary>
    private void AplicarAcabamentoPremium()
    {
        if (!AppTemaService.TemaNeonAtivo()) return;
        CardJanela.Background = AppTemaService.Brush("#26343A");
        CardJanela.BorderBrush = AppTemaService.Brush("#4B5B63");
        foreach (Border card in new[] { CardDivida, CardAbate, CardSaldo, CardTroco, CardTotalCobrar })
        {
            // CardAbate, CardSaldo and the pair CardTroco/CardTotalCobrar each get their own
            // palette; CardDivida falls through to the last branch, and the same mapping repeats
            // for border and text.
            card.Background = AppTemaService.Brush(card == CardAbate ? "#23443F" : card == CardSaldo ? "#253B50" : card == CardTroco || card == CardTotalCobrar ? "#49382C" : "#34454B");
            card.BorderBrush = AppTemaService.Brush(card == CardAbate ? "#4F8276" : card == CardSaldo ? "#52719A" : card == CardTroco || card == CardTotalCobrar ? "#9A704F" : "#52666D");
            foreach (TextBlock texto in Descendentes<TextBlock>(card))
                texto.Foreground = AppTemaService.Brush(card == CardAbate ? "#B7E9D4" : card == CardSaldo ? "#C5D9F2" : card == CardTroco || card == CardTotalCobrar ? "#FFD2AD" : "#E2E8F0");
        }
        lblTotalDivida.Foreground = AppTemaService.Brush("#F8FAFC");
        lblTotalInformado.Foreground = AppTemaService.Brush("#55C58C");
        lblRestante.Foreground = AppTemaService.Brush("#9FC5FF");
        lblTroco.Foreground = AppTemaService.Brush("#FBB580");
        lblTotalCobrar.Foreground = AppTemaService.Brush("#FFBA85");
        foreach (TextBox campo in camposValores)
        {
            campo.Background = AppTemaService.Brush("#34454B");
            campo.Foreground = AppTemaService.Brush("#F8FAFC");
            campo.CaretBrush = AppTemaService.Brush("#F8FAFC");
            campo.BorderBrush = AppTemaService.Brush("#52666D");
            campo.SelectionBrush = AppTemaService.Brush("#0F766E");
            campo.SelectionTextBrush = AppTemaService.Brush("#FFFFFF");
        }
        btnCompletarDinheiro.Background = AppTemaService.Brush("#315D67");
        btnCompletarDinheiro.Foreground = AppTemaService.Brush("#F8FAFC");
        btnCompletarDinheiro.BorderBrush = AppTemaService.Brush("#5C929B");
        btnLimparCampos.Background = AppTemaService.Brush("#405159");
        btnLimparCampos.Foreground = AppTemaService.Brush("#F8FAFC");
        btnLimparCampos.BorderBrush = AppTemaService.Brush("#647980");
        foreach (Button botao in new[] { btnFechar, btnCompletarDinheiro, btnLimparCampos, btnCancelar })
        {
            botao.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
            botao.Style = (Style)Resources["BotaoFiadoPremium"];
        }
        // btnConfirmar gets a distinct style and a tooltip advertising its F12 shortcut.
        btnConfirmar.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
        btnConfirmar.Style = (Style)Resources["ConfirmarFiadoPremium"];
        btnConfirmar.ToolTip = new ToolTip { Content = "Atalho: F12", Style = (Style)Resources["AtalhoFiadoPremium"] };
    }

    /// <summary>
    /// Depth-first walk of the visual tree that yields a parent before its children; it is lazy, so
    /// nothing is visited until enumerated.
    /// </summary>
    private static IEnumerable<T> Descendentes<T>(DependencyObject raiz) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            DependencyObject filho = VisualTreeHelper.GetChild(raiz, i);
            if (filho is T tipado) yield return tipado;
            foreach (T neto in Descendentes<T>(filho)) yield return neto;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, or for F10, WPF reports Key.System and puts the real key in SystemKey.
        Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
        var campoOrigem = Keyboard.FocusedElement as TextBox;
        // Only one of the six value boxes counts as the source; any other focused element is
        // passed as null.
        campoOrigem = Array.IndexOf(camposValores, campoOrigem) >= 0 ? campoOrigem : null;
        // When the guard blocks the key, the key is swallowed and no shortcut below runs.
        if (protecaoLeitor.Bloquear(campoOrigem, tecla, () => acrescimoAntesDaLeitura = ObterValor(txtAcrescimo), () =>
        {
            DefinirValor(txtAcrescimo, acrescimoAntesDaLeitura);
            AtualizarTotais();
            AtualizarAvisoExcesso();
        }))
        {
            e.Handled = true;
            return;
        }

        if (tecla == Key.Escape)
        {
            DialogResult = false;
            Close();
            e.Handled = true;
            return;
        }

        switch (tecla)
        {
            // Enter moves to the next control instead of its default action.
            case Key.Enter:
                AvancarFoco();
                e.Handled = true;
                break;
            case Key.F1:
                FocarCampo(txtDinheiro);
                e.Handled = true;
                break;
            case Key.F2:
                FocarCampo(txtPix);
                e.Handled = true;
                break;
            case Key.F3:
                FocarCampo(txtPixMaquininha);
                e.Handled = true;
                break;
            case Key.F4:
                FocarCampo(txtCartaoDebito);
                e.Handled = true;
                break;
            case Key.F5:
                FocarCampo(txtCartaoCredito);
                e.Handled = true;
                break;
            case Key.F6:
                CompletarDinheiro_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.F7:
                Limpar_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.F12:
                Confirmar_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            // F8 is swallowed even when the surcharge box is disabled, so it never reaches other
            // handlers.
            case Key.F8:
                if (txtAcrescimo.IsEnabled) FocarCampo(txtAcrescimo);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Reformats the edited box, then refreshes surcharge state and totals; the excess warning is
    /// only refreshed here while already visible, so it clears while typing but new warnings appear
    /// only on focus loss.
    /// </summary>
    private void Valor_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (formatando || sender is not TextBox campo) return;
        FormatarMoeda(campo);
        AtualizarEstadoAcrescimoCartao();
        AtualizarTotais();
        if (lblAvisoExcesso?.Visibility == Visibility.Visible) AtualizarAvisoExcesso();
    }

    private void AtualizarAvisoExcesso()
    {
        // Cash is left out because overpaid cash becomes change. Example: debt 100, surcharge 5,
        // Pix 60 and credit 50 give 110 − 105 = 5 excess, so the warning shows.
        decimal excedido = ObterTotalSemDinheiro() - (valorMaximo + ObterValor(txtAcrescimo));
        lblAvisoExcesso.Text = excedido > 0m
            ? $"Pix e cartão excedem o total a cobrar em {excedido:C2}. Confira os valores."
            : string.Empty;
        lblAvisoExcesso.Visibility = excedido > 0m ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Valor_GotFocus(object sender, RoutedEventArgs e)
    {
        // Selecting everything lets the next keystroke replace the old amount.
        if (sender is TextBox campo) campo.SelectAll();
    }

    private void CompletarDinheiro_Click(object sender, RoutedEventArgs e)
    {
        decimal totalAtual = ObterTotalInformado();
        // Remaining to collect counts every method, including cash already typed. Example: debt
        // 100, no surcharge, Pix 30, cash 20: remaining 50, so cash becomes 70. At zero or below
        // nothing changes.
        decimal restante = valorMaximo + ObterValor(txtAcrescimo) - totalAtual;
        if (restante <= 0m) return;

        DefinirValor(txtDinheiro, ObterValor(txtDinheiro) + restante);
        AtualizarTotais();
        FocarCampo(txtDinheiro);
    }

    private void Limpar_Click(object sender, RoutedEventArgs e)
    {
        // The surcharge is cleared explicitly because DefinirValor's writes bypass
        // Valor_TextChanged, which is where it would otherwise be reset.
        DefinirValor(txtAcrescimo, 0m);
        DefinirValor(txtDinheiro, 0m);
        DefinirValor(txtPix, 0m);
        DefinirValor(txtPixMaquininha, 0m);
        DefinirValor(txtCartaoDebito, 0m);
        DefinirValor(txtCartaoCredito, 0m);
        AtualizarTotais();
        AtualizarAvisoExcesso();
        FocarCampo(txtDinheiro);
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Confirmar_Click(object sender, RoutedEventArgs e)
    {
        decimal totalInformado = ObterTotalInformado();
        // A zero total is refused before the service is called, and focus returns to cash.
        if (totalInformado <= 0m)
        {
            MensagemBox.Show("Informe pelo menos uma forma de pagamento.", "Recebimento", MessageBoxButton.OK, MessageBoxImage.Warning);
            FocarCampo(txtDinheiro);
            return;
        }

        decimal totalSemDinheiro = ObterTotalSemDinheiro();
        AcrescimoRecebimentoFiadoService.Resumo resumo;
        try
        {
            resumo = AcrescimoRecebimentoFiadoService.Calcular(
                valorMaximo,
                ObterValor(txtAcrescimo),
                ObterValor(txtDinheiro),
                totalSemDinheiro,
                true);
        }
        catch (InvalidOperationException exc)
        {
            MensagemBox.Show(exc.Message, "Recebimento", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Cash is recorded net of change. Example: debt 100, cash 120 and a reported Troco of 20
        // register 100 in cash.
        decimal valorDinheiroRegistrado = ObterValor(txtDinheiro) - resumo.Troco;
        Troco = resumo.Troco;
        Acrescimo = resumo.Acrescimo;
        // TotalEntregue stays the gross amount handed over, change included.
        TotalEntregue = totalInformado;
        // Entries keep this fixed order, and methods with zero or less are dropped.
        Pagamentos = new[]
            {
                CriarPagamento("Dinheiro", valorDinheiroRegistrado),
                CriarPagamento("Pix", txtPix),
                CriarPagamento("Pix Maquininha", txtPixMaquininha),
                CriarPagamento("Cartao de Debito", txtCartaoDebito),
                CriarPagamento("Cartao de Credito", txtCartaoCredito)
            }.Where(pagamento => pagamento.Valor > 0m)
            .ToList();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Used for cash, whose value is adjusted for change instead of read from its box.
    /// </summary>
    private static PagamentoFiadoMultiploItem CriarPagamento(string forma, decimal valor)
    {
        return new PagamentoFiadoMultiploItem
        {
            Forma = forma,
            Valor = valor
        };
    }

    private PagamentoFiadoMultiploItem CriarPagamento(string forma, TextBox campo)
    {
        return new PagamentoFiadoMultiploItem
        {
            Forma = forma,
            Valor = ObterValor(campo)
        };
    }

    private void AtualizarTotais()
    {
        // The named elements can still be null if a TextChanged arrives before InitializeComponent
        // connects them.
        if (txtAcrescimo == null || lblTotalCobrar == null) return;
        decimal totalInformado = ObterTotalInformado();
        decimal totalSemDinheiro = ObterTotalSemDinheiro();
        decimal valorDinheiro = ObterValor(txtDinheiro);
        AcrescimoRecebimentoFiadoService.Resumo resumo = AcrescimoRecebimentoFiadoService.Calcular(
            valorMaximo,
            ObterValor(txtAcrescimo),
            valorDinheiro,
            totalSemDinheiro,
            false);
        decimal totalAbatimento = resumo.Abatimento;
        decimal restante = resumo.RestanteDivida;
        decimal troco = resumo.Troco;

        lblTotalCobrar.Text = resumo.TotalCobrar.ToString("C2", CultureInfo.CurrentCulture);
        // The "informed" label shows the service's Abatimento, not the gross sum of the boxes.
        lblTotalInformado.Text = totalAbatimento.ToString("C2", CultureInfo.CurrentCulture);
        lblRestante.Text = restante.ToString("C2", CultureInfo.CurrentCulture);
        lblTroco.Text = troco.ToString("C2", CultureInfo.CurrentCulture);
    }

    private void AtualizarEstadoAcrescimoCartao()
    {
        // The surcharge applies only when a debit or credit amount is above zero; otherwise the
        // box is greyed out, skipped by Tab, and any value in it is reset to 0.
        bool comCartao = ObterValor(txtCartaoDebito) > 0m || ObterValor(txtCartaoCredito) > 0m;
        txtAcrescimo.IsEnabled = comCartao;
        txtAcrescimo.IsTabStop = comCartao;
        txtAcrescimo.Opacity = comCartao ? 1 : .55;
        txtAcrescimo.ToolTip = comCartao
            ? "Informe o valor adicional cobrado pelo cartão."
            : "Informe primeiro um valor no cartão de débito ou crédito.";
        if (!comCartao && ObterValor(txtAcrescimo) > 0m) DefinirValor(txtAcrescimo, 0m);
    }

    private decimal ObterTotalInformado()
    {
        return ObterValor(txtDinheiro)
            + ObterValor(txtPix)
            + ObterValor(txtPixMaquininha)
            + ObterValor(txtCartaoDebito)
            + ObterValor(txtCartaoCredito);
    }

    private decimal ObterTotalSemDinheiro()
    {
        return ObterValor(txtPix)
            + ObterValor(txtPixMaquininha)
            + ObterValor(txtCartaoDebito)
            + ObterValor(txtCartaoCredito);
    }

    private static decimal ObterValor(TextBox campo)
    {
        // Every non-digit is stripped and the rest read as cents: "1.234,56" gives 123456, so
        // 1234.56. Typing "5" after "0,00" gives "0005", so 0.05. Signs are dropped too, so
        // results are never negative; an empty box or a digit string too long for decimal fails
        // TryParse and gives 0.
        string digitos = System.Text.RegularExpressions.Regex.Replace(campo.Text ?? string.Empty, @"[^\d]", "");
        return decimal.TryParse(digitos, out decimal centavos) ? centavos / 100m : 0m;
    }

    private void DefinirValor(TextBox campo, decimal valor)
    {
        formatando = true;
        campo.Text = valor.ToString("N2", CultureInfo.CurrentCulture);
        // With the caret at the end, the next digit typed shifts the cents left.
        campo.CaretIndex = campo.Text.Length;
        formatando = false;
    }

    private void FormatarMoeda(TextBox campo)
    {
        decimal valor = ObterValor(campo);
        DefinirValor(campo, valor);
    }

    private static void FocarCampo(TextBox campo)
    {
        campo.Focus();
        // Text is selected only if focus actually arrived, as Focus can fail on a disabled box.
        if (campo.IsKeyboardFocused)
            campo.SelectAll();
    }

    private static void AvancarFoco()
    {
        if (Keyboard.FocusedElement is UIElement elemento)
        {
            // Follows tab order, so the surcharge box is skipped while its IsTabStop is false.
            elemento.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }
}
