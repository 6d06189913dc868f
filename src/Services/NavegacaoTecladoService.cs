/*
 * Adds keyboard navigation to WPF windows. Enter confirms the focused control: it opens or closes
 * a combo box drop-down, clicks a button, or double-clicks the selection in a read-only grid, a
 * list or a tree. If nothing is confirmed, Enter moves focus forward, and arrow keys move focus
 * linearly unless the focused control uses arrows itself. Aplicar wires each window once, tracking
 * it in a shared set that is emptied on close, and queues an initial focus pass. PreviewKeyDown
 * handles arrows and Enter before the control sees them, KeyDown catches unhandled Enter, and
 * holding Ctrl, Alt or Shift disables both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Pdv_2._0.Services;

internal static partial class NavegacaoTecladoService
{
    /// <summary>
    /// Windows already wired; because Add returns false for a window already present, repeated
    /// Aplicar calls never attach duplicate handlers.
    /// </summary>
    private static readonly HashSet<Window> JanelasPreparadas = new();

    public static void Aplicar(Window? janela)
    {
        if (janela is null || !JanelasPreparadas.Add(janela))
            return;

        janela.AddHandler(UIElement.PreviewKeyDownEvent,
            new KeyEventHandler(Janela_PreviewKeyDown), true);
        janela.AddHandler(UIElement.KeyDownEvent,
            new KeyEventHandler(Janela_KeyDown), true);
        // Removing the window on close stops the set from holding closed windows, and a window
        // that is wired again later gets fresh handlers.
        janela.Closed += (_, _) => JanelasPreparadas.Remove(janela);

        // Runs at Loaded priority so the window's visual tree exists when the initial focus target
        // is searched for.
        janela.Dispatcher.BeginInvoke(
            new Action(() => FocarPrimeiroControleSeNecessario(janela)),
            DispatcherPriority.Loaded);
    }

    private static void Janela_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || sender is not Window janela || TeveModificador())
            return;

        // Keys reported as Key.System carry the real key in SystemKey.
        var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Keyboard.FocusedElement is not DependencyObject foco)
            return;

        // Enter is consumed here only when a control was confirmed; otherwise it reaches the
        // focused control and then Janela_KeyDown.
        if (tecla == Key.Return)
        {
            if (TentarConfirmarControleFocado(janela, foco))
                e.Handled = true;
            return;
        }

        if (tecla is not (Key.Left or Key.Right or Key.Up or Key.Down))
            return;
        // Lists, grids, caret movement in text boxes and similar controls keep the arrow key.
        if (ControleUsaSetasInternamente(foco, tecla))
            return;

        if (MoverFocoComSeta(janela, tecla))
            e.Handled = true;
    }

    private static void Janela_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || sender is not Window janela || TeveModificador())
            return;

        var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
        if (tecla != Key.Return)
            return;
        if (Keyboard.FocusedElement is not DependencyObject foco)
            return;
        // A multiline text box or an open drop-down needs Enter for its own behavior.
        if (EntradaAceitaEnterInternamente(foco))
            return;

        // If no control is confirmed, Enter moves to the next control, wrapping to the first at
        // the end.
        if (TentarConfirmarControleFocado(janela, foco) ||
            MoverFocoLinear(janela, FocusNavigationDirection.Next))
        {
            e.Handled = true;
        }
    }

    private static bool TentarConfirmarControleFocado(Window janela,
        DependencyObject? foco)
    {
        if (foco is null)
            return false;

        var combo = ObterAncestral<ComboBox>(foco);
        // The first Enter opens the drop-down. A second Enter closes it and moves on, so choosing
        // an item takes two presses.
        if (combo is not null && combo.IsEnabled)
        {
            if (!combo.IsDropDownOpen)
            {
                combo.IsDropDownOpen = true;
                return true;
            }

            combo.IsDropDownOpen = false;
            return MoverFocoLinear(janela, FocusNavigationDirection.Next);
        }

        var botao = ObterAncestral<ButtonBase>(foco);
        if (botao is not null && botao.IsEnabled &&
            botao.Visibility == Visibility.Visible)
        {
            // OnClick acts as a mouse click: it toggles a check box or toggle button, raises Click
            // and runs a bound command.
            typeof(ButtonBase).GetMethod("OnClick",
                BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(botao, null);
            return true;
        }

        // An editable grid returns false so Enter stays with the grid's own editing. A read-only
        // grid selects row 0 when nothing is selected, and then opens it.
        if (ObterAncestral<DataGrid>(foco) is DataGrid dataGrid)
        {
            if (!dataGrid.IsReadOnly)
                return false;

            if (dataGrid.SelectedItem is null &&
                dataGrid.Items.Count > 0)
            {
                dataGrid.SelectedIndex = 0;
                dataGrid.ScrollIntoView(dataGrid.SelectedItem);
            }
            return dataGrid.SelectedItem is not null &&
                SimularDuploClique(dataGrid);
        }

        if (ObterAncestral<ListBox>(foco) is ListBox listBox)
        {
            if (listBox.SelectedItem is null && listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = 0;
                listBox.ScrollIntoView(listBox.SelectedItem);
            }

            return listBox.SelectedItem is not null &&
                SimularDuploClique(listBox);
        }

        // Unlike the grid and list cases, a tree with no selection is not auto-selected and falls
        // through to false.
        if (ObterAncestral<TreeView>(foco) is { } treeView &&
            treeView.SelectedItem is not null)
        {
            return SimularDuploClique(treeView);
        }

        return false;
    }

    /// <summary>
    /// Raises MouseDoubleClick on the control, so existing double-click handlers open the item.
    /// Always returns true.
    /// </summary>
    private static bool SimularDuploClique(Control controle)
    {
        var evento = new MouseButtonEventArgs(
            Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = Control.MouseDoubleClickEvent,
            Source = controle
        };
        controle.RaiseEvent(evento);
        return true;
    }

    private static bool MoverFocoComSeta(Window janela, Key tecla)
    {
        var direcao = tecla is Key.Left or Key.Up
            ? FocusNavigationDirection.Previous
            : FocusNavigationDirection.Next;
        return MoverFocoLinear(janela, direcao);
    }

    /// <summary>
    /// Moves from the focused element. If that fails, for example at the end of the tab order,
    /// focus jumps to the window's first control (Next) or last control (Previous), which wraps
    /// around.
    /// </summary>
    private static bool MoverFocoLinear(Window janela,
        FocusNavigationDirection direcao)
    {
        if (Keyboard.FocusedElement is UIElement elemento &&
            elemento.MoveFocus(new TraversalRequest(direcao)))
        {
            return true;
        }

        var direcaoAlternativa = direcao == FocusNavigationDirection.Next
            ? FocusNavigationDirection.First
            : FocusNavigationDirection.Last;
        return janela.MoveFocus(new TraversalRequest(direcaoAlternativa));
    }

    /// <summary>
    /// Returns true when the arrow key belongs to the focused control and must not move focus.
    /// </summary>
    private static bool ControleUsaSetasInternamente(DependencyObject foco, Key tecla)
    {
        if (ObterAncestral<DataGrid>(foco) is not null || ObterAncestral<ListBox>(foco) is not null ||
            ObterAncestral<ListView>(foco) is not null || ObterAncestral<TreeView>(foco) is not null ||
            ObterAncestral<MenuItem>(foco) is not null || ObterAncestral<TabItem>(foco) is not null ||
            ObterAncestral<RadioButton>(foco) is not null || ObterAncestral<Calendar>(foco) is not null ||
            ObterAncestral<Slider>(foco) is not null || ObterAncestral<ScrollBar>(foco) is not null)
        {
            return true;
        }

        if (ObterAncestral<ComboBox>(foco) is not null)
            return true;

        if (ObterAncestral<DatePicker>(foco) is { IsDropDownOpen: true })
            return true;

        // For text "abc" with the caret at 3, Left returns true so the caret moves, while Right
        // returns false and focus moves on. With the caret at 0, Left moves focus to the previous
        // control.
        if (foco is TextBox textBox)
        {
            if ((tecla == Key.Up || tecla == Key.Down) &&
                string.Equals(textBox.Tag?.ToString(), "AUTOCOMPLETE_SETAS",
                    StringComparison.Ordinal))
            {
                return true;
            }

            if (textBox.AcceptsReturn && (tecla == Key.Up || tecla == Key.Down))
                return true;

            if (tecla == Key.Left)
                return textBox.SelectionLength > 0 || textBox.CaretIndex > 0;

            if (tecla == Key.Right)
                return textBox.SelectionLength > 0 ||
                    textBox.CaretIndex < textBox.Text.Length;
        }

        // A password box keeps Left and Right regardless of caret position.
        return foco is PasswordBox && (tecla == Key.Left || tecla == Key.Right);
    }

    private static bool EntradaAceitaEnterInternamente(DependencyObject foco)
    {
        if (ObterAncestral<ComboBox>(foco) is { IsDropDownOpen: true } ||
            ObterAncestral<DatePicker>(foco) is { IsDropDownOpen: true })
        {
            return true;
        }

        return ObterAncestral<TextBox>(foco) is { AcceptsReturn: true };
    }

    private static bool TeveModificador()
    {
        // Shift counts as well, so Shift+Enter and Shift+arrows are left untouched.
        return (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt |
            ModifierKeys.Shift)) != 0;
    }

    private static void FocarPrimeiroControleSeNecessario(Window janela)
    {
        // Focus already inside this window is kept.
        if (Keyboard.FocusedElement is DependencyObject foco &&
            Window.GetWindow(foco) == janela)
        {
            return;
        }

        var candidatos = AppTemaService.EnumerarDescendentes<Control>(janela)
            .Where(PodeReceberFocoInicial)
            .ToList();

        // Priorities run from 0 to 2, taking the first candidate in enumeration order. Priority 3
        // controls never get initial focus.
        foreach (var prioridade in new[] { 0, 1, 2 })
        {
            var controle = candidatos.FirstOrDefault(c =>
                PrioridadeFocoInicial(c) == prioridade);

            if (controle is not null && controle.Focus())
                return;
        }
    }

    private static bool PodeReceberFocoInicial(Control controle)
    {
        // A null TemplatedParent excludes template parts, such as the inner text box of a combo
        // box.
        return controle.TemplatedParent is null &&
            controle.IsEnabled && controle.IsVisible && controle.Focusable &&
            KeyboardNavigation.GetIsTabStop(controle);
    }

    private static int PrioridadeFocoInicial(Control controle)
    {
        if (controle is TextBox or PasswordBox or ComboBox or DatePicker)
            return 0;

        if (controle is DataGrid or ListBox or TreeView)
            return 1;

        return controle is ButtonBase ? 2 : 3;
    }
}
