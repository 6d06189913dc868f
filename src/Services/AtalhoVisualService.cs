/*
 * Adds visible keyboard-shortcut labels and key handling to the buttons of WPF windows. Aplicar
 * registers a window once, hooks its PreviewKeyDown and runs PrepararJanela right away and again
 * on Loaded. Each pass walks the visual tree and takes each eligible button's shortcut from its
 * text, Tag, ToolTip or a keyword default. It then restyles the button, draws the label as a
 * superscript and stores a key table. A change to any watched button's Content schedules one
 * deferred pass, and key presses matched against the table raise Click on the chosen button. All
 * state lives in static collections keyed by window and is dropped when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pdv_2._0.Services;

/// <summary>
/// Holds no instance state; every window's data lives in the static collections below, keyed by the
/// Window instance.
/// </summary>
internal static class AtalhoVisualService
{
    /// <summary>
    /// Pairs a button with the exact delegate given to AddValueChanged, because RemoveValueChanged
    /// needs that same delegate to detach it.
    /// </summary>
    private readonly record struct MonitorConteudoBotao(Button Botao, EventHandler Handler);

    /// <summary>
    /// Key plus modifier set; record-struct equality compares both, which is what PreviewKeyDown
    /// relies on to match a press.
    /// </summary>
    private readonly record struct AtalhoTecla(Key Tecla, ModifierKeys Modifiers);

    /// <summary>
    /// Result of shortcut detection. Rotulo is the text shown on the button. Explicito is true when
    /// the token was written in the text, Tag or ToolTip and false for a keyword default.
    /// TextoPrincipal is the button text with the token taken out.
    /// </summary>
    private readonly record struct AtalhoInfo(
        AtalhoTecla Tecla,
        string Rotulo,
        bool Explicito,
        string TextoPrincipal);

    /// <summary>
    /// One entry of a window's key table; Explicito lets a written shortcut win over a default when
    /// two buttons share a key.
    /// </summary>
    private readonly record struct AtalhoBotao(
        AtalhoTecla Tecla,
        Button Botao,
        bool Explicito);

    /// <summary>
    /// Windows registered by Aplicar; membership gates PrepararJanela and deferred passes, and is
    /// removed on Closed.
    /// </summary>
    private static readonly HashSet<Window> JanelasPreparadas = [];
    /// <summary>
    /// Windows with a pass already queued on the dispatcher, so a burst of Content changes yields
    /// only one pass.
    /// </summary>
    private static readonly HashSet<Window> ReprocessamentosAgendados = [];
    /// <summary>
    /// Per-window key table, replaced whole on each pass and read by Janela_PreviewKeyDown.
    /// </summary>
    private static readonly Dictionary<Window, List<AtalhoBotao>> AtalhosPorJanela = [];
    /// <summary>
    /// Content-change subscriptions per window, kept so they can be detached when the window
    /// closes.
    /// </summary>
    private static readonly Dictionary<Window, List<MonitorConteudoBotao>> MonitoresPorJanela = [];
    /// <summary>
    /// Descriptor for Button's Content property, used to watch Content changes on individual
    /// buttons.
    /// </summary>
    private static readonly DependencyPropertyDescriptor DescritorConteudoBotao =
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(Button));
    /// <summary>
    /// Tag value marking a TextBlock as a shortcut label: such blocks are left out of extracted
    /// text and styled as labels.
    /// </summary>
    private const string TagAtalho = "__ATALHO_VISUAL__";
    /// <summary>
    /// Finds a bracketed token such as "(F3)", "[Ctrl+P]" or "( Alt + Shift + X )", with group 1
    /// holding the token. The leading negative lookahead rejects a one-letter bracket glued to a
    /// letter or digit, so "Item(s)" yields nothing. F10 to F12 are tried before F1 to F9 so "F10"
    /// is not cut to "F1".
    /// </summary>
    private static readonly Regex AtalhoEntreParenteses = new(
        @"(?!(?<=[\p{L}\p{N}])[\(\[]\s*[A-Z]\s*[\)\]])[\(\[]\s*((?:(?:CTRL|CONTROL|ALT|SHIFT)\s*\+\s*)*(?:F(?:1[0-2]|[1-9])|ENTER|ESC|ESCAPE|DEL|DELETE|TAB|SPACE|[A-Z]))\s*[\)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a line made only of a token, such as the second line of "Salvar\nF3".
    /// </summary>
    private static readonly Regex AtalhoEmLinhaPropria = new(
        @"(?m)^\s*((?:(?:CTRL|CONTROL|ALT|SHIFT)\s*\+\s*)*(?:F(?:1[0-2]|[1-9])|ENTER|ESC|ESCAPE|DEL|DELETE|TAB|SPACE|[A-Z]))\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches a token that closes the text and follows the start, a space or a bracket. An
    /// optional "Atalho:" prefix and optional brackets are allowed, as in "Salvar F3" or "Imprimir
    /// Atalho: Ctrl+P". The same lookahead as above skips glued one-letter brackets.
    /// </summary>
    private static readonly Regex AtalhoNoFinal = new(
        @"(?!(?<=[\p{L}\p{N}])[\(\[]\s*[A-Z]\s*[\)\]])(?:^|[\s\(\[])(?:ATALHO\s*:\s*)?(?:[\(\[]\s*)?((?:(?:CTRL|CONTROL|ALT|SHIFT)\s*\+\s*)*(?:F(?:1[0-2]|[1-9])|ENTER|ESC|ESCAPE|DEL|DELETE|TAB|SPACE|[A-Z]))(?:\s*[\)\]])?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Repeated calls for the same window return at once, because HashSet.Add returns false after
    /// the first registration.
    /// </summary>
    public static void Aplicar(Window? janela)
    {
        if (janela is null || DeveIgnorarJanela(janela) || !JanelasPreparadas.Add(janela))
        {
            return;
        }

        // Passing true for handledEventsToo subscribes even to presses already marked handled; the
        // handler itself then returns early for those.
        janela.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(Janela_PreviewKeyDown), true);

        // Assigned null first so the lambda can refer to itself and unsubscribe, making the Loaded
        // pass run only once.
        RoutedEventHandler carregada = null!;
        carregada = (_, _) =>
        {
            janela.Loaded -= carregada;
            PrepararJanela(janela);
        };
        janela.Loaded += carregada;

        // Closing removes the window from every static collection so none of them keeps it.
        janela.Closed += (_, _) =>
        {
            // Detaches the content watchers using the delegates stored for this window.
            RemoverMonitores(janela);
            JanelasPreparadas.Remove(janela);
            ReprocessamentosAgendados.Remove(janela);
            AtalhosPorJanela.Remove(janela);
        };

        // This immediate pass covers windows whose visual tree already exists; the Loaded pass
        // covers those whose tree is built later.
        PrepararJanela(janela);
    }

    /// <summary>
    /// Listed window types, compared by type name ignoring case, get no registration, styling or
    /// key handling.
    /// </summary>
    private static bool DeveIgnorarJanela(Window janela)
    {
        var nome = janela.GetType().Name;
        return nome.Equals("TelaPrincipal", StringComparison.OrdinalIgnoreCase) ||
               nome.Equals("Telaprincipal", StringComparison.OrdinalIgnoreCase) ||
               nome.Equals("FrmProduto", StringComparison.OrdinalIgnoreCase) ||
               nome.Equals("FrmContasPagar", StringComparison.OrdinalIgnoreCase) ||
               nome.Equals("FrmAtualizarPrecosLote", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the window's key table from scratch: each eligible button gets a content watcher,
    /// and those with a detected shortcut are restyled and added. Buttons are found only in the
    /// visual tree, so ones not yet realized are picked up only by a later pass.
    /// </summary>
    private static void PrepararJanela(Window? janela)
    {
        // Unregistered or closed windows are ignored, so a pass that runs after Closed does
        // nothing.
        if (janela is null || !JanelasPreparadas.Contains(janela))
        {
            return;
        }

        var atalhosVisiveis = new List<AtalhoBotao>();

        foreach (var botao in EnumerarDescendentes<Button>(janela))
        {
            if (!DeveConsiderarBotao(botao))
            {
                continue;
            }

            // Watched even without a shortcut, so a button that later gets text like "Salvar (F3)"
            // is picked up on the next pass.
            MonitorarConteudo(janela, botao);
            var atalho = ObterAtalho(botao);
            if (atalho is null)
            {
                continue;
            }

            AplicarVisual(botao, atalho.Value);
            atalhosVisiveis.Add(new AtalhoBotao(atalho.Value.Tecla, botao, atalho.Value.Explicito));
        }

        // Replaces the whole list, so buttons that lost their shortcut stop answering keys.
        AtalhosPorJanela[janela] = atalhosVisiveis;
    }

    /// <summary>
    /// Subscribes once per button per window; the ReferenceEquals scan prevents stacking a second
    /// handler on later passes.
    /// </summary>
    private static void MonitorarConteudo(Window janela, Button botao)
    {
        if (DescritorConteudoBotao is null)
        {
            return;
        }

        if (!MonitoresPorJanela.TryGetValue(janela, out var monitores))
        {
            monitores = [];
            MonitoresPorJanela[janela] = monitores;
        }

        if (monitores.Any(item => ReferenceEquals(item.Botao, botao)))
        {
            return;
        }

        // Setting Content from AplicarVisual also fires this. The next pass then finds the label
        // already drawn and leaves Content alone, so the cycle stops.
        EventHandler handler = (_, _) => AgendarReprocessamento(janela);
        DescritorConteudoBotao.AddValueChanged(botao, handler);
        monitores.Add(new MonitorConteudoBotao(botao, handler));
    }

    /// <summary>
    /// Coalesces changes: Add returns false while a pass is queued, so only the first change queues
    /// one.
    /// </summary>
    private static void AgendarReprocessamento(Window? janela)
    {
        if (janela is null || !JanelasPreparadas.Contains(janela) || !ReprocessamentosAgendados.Add(janela))
        {
            return;
        }

        // ContextIdle priority lets pending layout and render work run first, so several Content
        // changes made together are seen by a single pass.
        janela.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before the pass runs so a change made during it can queue the next one.
            ReprocessamentosAgendados.Remove(janela);
            if (JanelasPreparadas.Contains(janela))
            {
                PrepararJanela(janela);
            }
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Dictionary.Remove both takes the list out and returns it, so each handler is detached once.
    /// </summary>
    private static void RemoverMonitores(Window janela)
    {
        if (DescritorConteudoBotao is null || !MonitoresPorJanela.Remove(janela, out var monitores))
        {
            return;
        }

        foreach (var monitor in monitores)
        {
            DescritorConteudoBotao.RemoveValueChanged(monitor.Botao, monitor.Handler);
        }
    }

    /// <summary>
    /// A button qualifies when its text keeps at least one letter or digit after shortcut tokens
    /// are removed, or when its ToolTip or Tag ends with a token. The Tag "SEM_ATALHO_VISUAL" opts
    /// a button out.
    /// </summary>
    private static bool DeveConsiderarBotao(Button botao)
    {
        if (botao is null)
        {
            return false;
        }

        if (string.Equals(botao.Tag?.ToString(), "SEM_ATALHO_VISUAL", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var texto = ObterTextoDoConteudo(botao.Content);
        var tooltip = botao.ToolTip?.ToString() ?? string.Empty;
        var tag = botao.Tag?.ToString() ?? string.Empty;
        // NormalizarParaBusca returns " " when nothing survives, so a length of 2 or more means a
        // letter or digit remained; "OK" gives " OK " (4) while "(F3)" alone gives " " (1).
        return NormalizarParaBusca(texto).Length >= 2 ||
               TentarExtrairAtalhoFinal(tooltip, out _, out _) ||
               TentarExtrairAtalhoFinal(tag, out _, out _);
    }

    /// <summary>
    /// Tries sources in a fixed priority and returns the first hit: a bracketed token in the text,
    /// then a token on its own line, then a token ending the text. Next come a token ending the
    /// Tag, a bracketed token in the ToolTip, a token ending the ToolTip and finally a keyword
    /// default. Null means the button gets no shortcut.
    /// </summary>
    private static AtalhoInfo? ObterAtalho(Button botao)
    {
        var texto = ObterTextoDoConteudo(botao.Content);
        var tooltip = botao.ToolTip?.ToString() ?? string.Empty;
        var tag = botao.Tag?.ToString() ?? string.Empty;
        var atalhoEntreParenteses = AtalhoEntreParenteses.Match(texto);
        if (atalhoEntreParenteses.Success && TentarConverterTecla(atalhoEntreParenteses.Groups[1].Value, out var teclaEntreParenteses))
        {
            // The label here is only trimmed and upper-cased, so "(ctrl+p)" shows as "CTRL+P".
            return new AtalhoInfo(teclaEntreParenteses, atalhoEntreParenteses.Groups[1].Value.Trim().ToUpperInvariant(), true, RemoverAtalho(texto));
        }

        var atalhoEmLinhaPropria = AtalhoEmLinhaPropria.Match(texto);
        if (atalhoEmLinhaPropria.Success && TentarConverterTecla(atalhoEmLinhaPropria.Groups[1].Value, out var teclaEmLinhaPropria))
        {
            return new AtalhoInfo(teclaEmLinhaPropria, NormalizarRotuloAtalho(atalhoEmLinhaPropria.Groups[1].Value), true, RemoverAtalho(texto));
        }

        if (TentarExtrairAtalhoFinal(texto, out var teclaNoFinal, out var rotuloNoFinal))
        {
            // Only the final token is stripped, so "Salvar F3" keeps "Salvar".
            return new AtalhoInfo(teclaNoFinal, rotuloNoFinal, true, RemoverRotuloFinal(texto, rotuloNoFinal));
        }

        if (TentarExtrairAtalhoFinal(tag, out var teclaTag, out var rotuloTag))
        {
            return new AtalhoInfo(teclaTag, rotuloTag, true, RemoverAtalho(texto));
        }

        var atalhoTooltip = AtalhoEntreParenteses.Match(tooltip);
        if (atalhoTooltip.Success && TentarConverterTecla(atalhoTooltip.Groups[1].Value, out var teclaTooltip))
        {
            return new AtalhoInfo(teclaTooltip, atalhoTooltip.Groups[1].Value.Trim().ToUpperInvariant(), true, RemoverAtalho(texto));
        }

        if (TentarExtrairAtalhoFinal(tooltip, out var teclaTooltipFinal, out var rotuloTooltipFinal))
        {
            return new AtalhoInfo(teclaTooltipFinal, rotuloTooltipFinal, true, RemoverAtalho(texto));
        }

        // Defaults are the only non-explicit result, so a button with a written key beats one with
        // a guessed key when both share a key.
        if (TentarObterAtalhoPadrao(botao, texto, out var teclaPadrao, out var rotuloPadrao))
        {
            return new AtalhoInfo(teclaPadrao, rotuloPadrao, false, RemoverAtalho(texto));
        }

        return null;
    }

    /// <summary>
    /// Wraps AtalhoNoFinal: null, blank text and unparsable tokens give false with a default key
    /// and an empty label.
    /// </summary>
    private static bool TentarExtrairAtalhoFinal(string? texto, out AtalhoTecla tecla, out string rotulo)
    {
        tecla = default;
        rotulo = string.Empty;
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        var match = AtalhoNoFinal.Match(texto);
        if (!match.Success || !TentarConverterTecla(match.Groups[1].Value, out tecla))
        {
            return false;
        }

        // For example, "control+shift+f5" becomes "Ctrl+Shift+F5".
        rotulo = NormalizarRotuloAtalho(match.Groups[1].Value);
        return true;
    }

    /// <summary>
    /// Builds a word context from the button Name and text and returns the first keyword rule that
    /// fits, so order decides ties: "Excluir e Sair" gets DEL, not ESC. Words must stand alone:
    /// Name "btn_Salvar" becomes " BTN SALVAR " and matches, while "btnSalvar" becomes " BTNSALVAR
    /// " and does not.
    /// </summary>
    private static bool TentarObterAtalhoPadrao(Button botao, string texto, out AtalhoTecla tecla, out string rotulo)
    {
        var contexto = NormalizarParaBusca((botao.Name ?? string.Empty) + " " + texto);
        tecla = default;
        rotulo = string.Empty;
        if (Contem(contexto, "NOVO") || Contem(contexto, "NOVA"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.F2, ModifierKeys.None, "F2");
        }

        if (Contem(contexto, "SALVAR") || Contem(contexto, "GRAVAR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.F3, ModifierKeys.None, "F3");
        }

        if (Contem(contexto, "EDITAR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.F4, ModifierKeys.None, "F4");
        }

        if (Contem(contexto, "BUSCAR") || Contem(contexto, "FILTRAR") || Contem(contexto, "PESQUISAR") || Contem(contexto, "LOCALIZAR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.F5, ModifierKeys.None, "F5");
        }

        if (Contem(contexto, "IMPRIMIR") || Contem(contexto, "REIMPRIMIR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.P, ModifierKeys.Control, "Ctrl+P");
        }

        if (Contem(contexto, "EXCLUIR") || Contem(contexto, "DELETAR") || Contem(contexto, "REMOVER"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.Delete, ModifierKeys.None, "DEL");
        }

        if (Contem(contexto, "CANCELAR") || Contem(contexto, "FECHAR") || Contem(contexto, "SAIR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.Escape, ModifierKeys.None, "ESC");
        }

        if (Contem(contexto, "CONFIRMAR") || Contem(contexto, "APLICAR") || Contem(contexto, "ATUALIZAR") || Contem(contexto, "FINALIZAR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.F12, ModifierKeys.None, "F12");
        }

        if (Contem(contexto, "RECEBER") || Contem(contexto, "COBRAR"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.R, ModifierKeys.Control, "Ctrl+R");
        }

        if (Contem(contexto, "ABATER"))
        {
            return DefinirAtalho(out tecla, out rotulo, Key.B, ModifierKeys.Control, "Ctrl+B");
        }

        return false;
    }

    /// <summary>
    /// Always returns true so each rule can set and return its result in one statement.
    /// </summary>
    private static bool DefinirAtalho(out AtalhoTecla tecla, out string rotulo, Key key, ModifierKeys modifiers, string label)
    {
        tecla = new AtalhoTecla(key, modifiers);
        rotulo = label;
        return true;
    }

    /// <summary>
    /// Matches whole words only, relying on NormalizarParaBusca padding both ends with a space: "
    /// NOVO " is found in " NOVO CLIENTE " but not in " NOVOS ".
    /// </summary>
    private static bool Contem(string texto, string termo)
    {
        return texto.Contains(" " + termo + " ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Styles the button first. It then either restyles a label already present in the content or
    /// replaces Content with a text-plus-superscript block. Buttons measured under 30 pixels tall
    /// and buttons with empty main text keep their content.
    /// </summary>
    private static void AplicarVisual(Button botao, AtalhoInfo info)
    {
        AplicarPadraoOperacional(botao, info);

        // The presence test keeps a second label off content that already shows one, including
        // content built by an earlier pass.
        if (TemAtalhoVisual(botao.Content, info.Rotulo))
        {
            AplicarAtalhoElevadoExistente(botao, info);
            GarantirTooltipAtalho(botao, info.Rotulo);
            return;
        }

        var textoPrincipal = string.IsNullOrWhiteSpace(info.TextoPrincipal)
            ? ObterTextoDoConteudo(botao.Content)
            : info.TextoPrincipal;
        // Also strips the label from fallback text: "Salvar F3" with label "F3" gives "Salvar".
        textoPrincipal = RemoverRotuloFinal(textoPrincipal, info.Rotulo);
        if (string.IsNullOrWhiteSpace(textoPrincipal))
        {
            return;
        }

        // An ActualHeight of 0 means the button has not been laid out yet, so it is not treated as
        // small.
        if (botao.ActualHeight > 0 && botao.ActualHeight < 30)
        {
            return;
        }

        // Uses the Foreground and FontWeight that AplicarPadraoOperacional may just have set.
        botao.Content = CriarConteudoElevado(textoPrincipal, info.Rotulo, botao.Foreground, botao.FontWeight);
        GarantirTooltipAtalho(botao, info.Rotulo);
    }

    /// <summary>
    /// Builds a centered TextBlock with two runs: the main text at 13 points, then a space and the
    /// label as an 8-point bold superscript. "Salvar" and "F3" show "Salvar" with a raised " F3";
    /// RotuloDoAtalho trims that space when it meets the run later.
    /// </summary>
    private static TextBlock CriarConteudoElevado(
        string textoPrincipal,
        string rotulo,
        Brush foreground,
        FontWeight peso)
    {
        var conteudo = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            FontWeight = peso,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        conteudo.Inlines.Add(new Run(textoPrincipal));
        conteudo.Inlines.Add(new Run(" " + rotulo)
        {
            FontSize = 8,
            FontWeight = FontWeights.Bold,
            Foreground = foreground,
            BaselineAlignment = BaselineAlignment.Superscript
        });

        return conteudo;
    }

    /// <summary>
    /// With Tag "PRESERVAR_ATALHO_VISUAL" the content is never replaced; only runs whose text
    /// equals the label are restyled. Otherwise a single TextBlock holding a matching run is
    /// restyled in place, and any other content is rebuilt with CriarConteudoElevado.
    /// </summary>
    private static void AplicarAtalhoElevadoExistente(Button botao, AtalhoInfo info)
    {
        if (string.Equals(botao.Tag?.ToString(), "PRESERVAR_ATALHO_VISUAL", StringComparison.OrdinalIgnoreCase))
        {
            if (botao.Content is not DependencyObject conteudoComAtalho)
            {
                return;
            }

            // Visits the TextBlocks below the content object; the object itself is not included.
            foreach (var textBlock in EnumerarDescendentes<TextBlock>(conteudoComAtalho))
            {
                textBlock.Foreground = botao.Foreground;
                foreach (var run in textBlock.Inlines.OfType<Run>())
                {
                    if (!RotuloDoAtalho(run.Text, info.Rotulo))
                    {
                        continue;
                    }

                    run.FontSize = 8;
                    run.FontWeight = FontWeights.Bold;
                    run.Foreground = botao.Foreground;
                    run.BaselineAlignment = BaselineAlignment.Superscript;
                }
            }

            return;
        }

        if (botao.Content is TextBlock textoUnico)
        {
            var run = textoUnico.Inlines.OfType<Run>().FirstOrDefault(run => RotuloDoAtalho(run.Text, info.Rotulo));
            if (run is not null)
            {
                textoUnico.Foreground = botao.Foreground;
                textoUnico.Opacity = 1;
                run.FontSize = 8;
                run.FontWeight = FontWeights.Bold;
                run.Foreground = botao.Foreground;
                run.BaselineAlignment = BaselineAlignment.Superscript;
                return;
            }
        }

        // Reached when the label sits inside text without its own run, such as a TextBlock reading
        // "Salvar (F3)"; the content is rebuilt with the label split out.
        var textoPrincipal = string.IsNullOrWhiteSpace(info.TextoPrincipal)
            ? ObterTextoDoConteudo(botao.Content)
            : info.TextoPrincipal;
        textoPrincipal = RemoverRotuloFinal(textoPrincipal, info.Rotulo);
        if (!string.IsNullOrWhiteSpace(textoPrincipal))
        {
            botao.Content = CriarConteudoElevado(textoPrincipal, info.Rotulo, botao.Foreground, botao.FontWeight);
        }
    }

    /// <summary>
    /// Only fills an empty ToolTip, giving for example "Atalho: F3"; an existing ToolTip is kept.
    /// </summary>
    private static void GarantirTooltipAtalho(Button botao, string rotulo)
    {
        if (botao.ToolTip is null)
        {
            botao.ToolTip = "Atalho: " + rotulo;
        }
    }

    /// <summary>
    /// Gives action buttons a uniform look: at least 40 high and 96 wide, fixed padding and font, a
    /// rounded template border, and a fill chosen from action words. Buttons under 30 pixels, or
    /// inside a DataGrid, Menu or ToolBar, are left untouched.
    /// </summary>
    private static void AplicarPadraoOperacional(Button botao, AtalhoInfo info)
    {
        // Falls back to the Height property before layout; Height may be NaN (Auto), which the
        // test below skips.
        var alturaAtual = botao.ActualHeight > 0 ? botao.ActualHeight : botao.Height;
        // EstaDentroDe walks visual parents, so these checks only see ancestors already connected
        // in the visual tree.
        if ((!double.IsNaN(alturaAtual) && alturaAtual > 0 && alturaAtual < 30) ||
            EstaDentroDe<DataGrid>(botao) ||
            EstaDentroDe<Menu>(botao) ||
            EstaDentroDe<ToolBar>(botao))
        {
            return;
        }

        // The context joins Name, main text and current content text, so a keyword in any of them
        // picks the color.
        var contexto = NormalizarParaBusca((botao.Name ?? string.Empty) + " " + info.TextoPrincipal + " " + ObterTextoDoConteudo(botao.Content));
        var corFundo = CorDaAcao(contexto);
        // With no matching keyword the colors stay as they are, while sizes and fonts still
        // change.
        if (corFundo is not null)
        {
            botao.Background = Brush(corFundo);
            // Tag "TEXTO_PRETO" selects black text on the fill; otherwise the text is white.
            botao.Foreground = string.Equals(botao.Tag?.ToString(), "TEXTO_PRETO", StringComparison.OrdinalIgnoreCase)
                ? Brushes.Black
                : Brushes.White;
            botao.BorderBrush = Brush(Escurecer(corFundo));
            botao.BorderThickness = new Thickness(1);
        }

        // Raises a NaN or smaller Height to 40; a larger Height is kept.
        if (double.IsNaN(botao.Height) || botao.Height < 40)
        {
            botao.Height = 40;
        }

        botao.MinHeight = Math.Max(botao.MinHeight, 40);
        botao.MinWidth = Math.Max(botao.MinWidth, 96);
        botao.Padding = new Thickness(12, 3, 12, 3);
        botao.FontSize = 13;
        botao.FontWeight = FontWeights.SemiBold;
        botao.HorizontalContentAlignment = HorizontalAlignment.Center;
        botao.VerticalContentAlignment = VerticalAlignment.Center;
        botao.UseLayoutRounding = true;
        botao.SnapsToDevicePixels = true;

        // Only the first Border in the template tree gets rounded corners.
        var borda = EnumerarDescendentes<Border>(botao).FirstOrDefault();
        if (borda is not null)
        {
            borda.CornerRadius = new CornerRadius(8);
            borda.SnapsToDevicePixels = true;
        }

        // Label blocks, either tagged or equal to the label, get 8-point bold and all others
        // 13-point semi-bold. Every block takes the button Foreground so its text follows the
        // fill.
        foreach (var textBlock in EnumerarDescendentes<TextBlock>(botao))
        {
            var ehAtalho = Equals(textBlock.Tag, TagAtalho) || RotuloDoAtalho(textBlock.Text ?? string.Empty, info.Rotulo);
            textBlock.FontSize = ehAtalho ? 8 : 13;
            textBlock.FontWeight = ehAtalho ? FontWeights.Bold : FontWeights.SemiBold;
            textBlock.Foreground = botao.Foreground;
            textBlock.TextAlignment = TextAlignment.Center;
            if (ehAtalho)
            {
                textBlock.Opacity = 1;
            }

            foreach (var run in textBlock.Inlines.OfType<Run>())
            {
                if (!RotuloDoAtalho(run.Text, info.Rotulo))
                {
                    continue;
                }

                run.FontSize = 8;
                run.FontWeight = FontWeights.Bold;
                run.Foreground = botao.Foreground;
                run.BaselineAlignment = BaselineAlignment.Superscript;
            }
        }

        // Called last so AppTemaService receives the button with its final brushes.
        AppTemaService.RegistrarPaletaBaseBotao(botao);
        AppTemaService.AplicarEstadoAcesoBotao(botao);
    }

    /// <summary>
    /// Maps action words to a fill color. Checks run in order, so "Excluir" wins over "Salvar" and
    /// removal words win over all others. Two results depend on AppTemaService.TemaNeonAtivo, and
    /// null means no word matched.
    /// </summary>
    private static string? CorDaAcao(string alvo)
    {
        if (Contem(alvo, "EXCLUIR") || Contem(alvo, "DELETAR") || Contem(alvo, "REMOVER") || Contem(alvo, "ESTORNAR") || Contem(alvo, "DESATIVAR"))
        {
            return "#EF4444";
        }

        if (Contem(alvo, "CANCELAR") || Contem(alvo, "SAIR") || Contem(alvo, "FECHAR"))
        {
            return "#F43F5E";
        }

        if (Contem(alvo, "SALVAR") || Contem(alvo, "GRAVAR") || Contem(alvo, "CONFIRMAR") || Contem(alvo, "FINALIZAR") || Contem(alvo, "APLICAR"))
        {
            return AppTemaService.TemaNeonAtivo() ? "#047857" : "#10B981";
        }

        if (Contem(alvo, "EDITAR") || Contem(alvo, "ALTERAR"))
        {
            return "#F59E0B";
        }

        if (Contem(alvo, "IMPRIMIR") || Contem(alvo, "REIMPRIMIR") || Contem(alvo, "RECIBO"))
        {
            return "#0F766E";
        }

        if (Contem(alvo, "PAGAR") || Contem(alvo, "RECEBER") || Contem(alvo, "COBRAR") || Contem(alvo, "ABATER"))
        {
            return AppTemaService.TemaNeonAtivo() ? "#8B5CF6" : "#10B981";
        }

        if (Contem(alvo, "NOVO") || Contem(alvo, "NOVA") || Contem(alvo, "BUSCAR") || Contem(alvo, "FILTRAR") || Contem(alvo, "PESQUISAR") || Contem(alvo, "ATUALIZAR"))
        {
            return "#3B82F6";
        }

        return null;
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a new brush through BrushConverter.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Maps each fill from CorDaAcao to its border color; the fallback arm serves the remaining
    /// fill from CorDaAcao and any other input.
    /// </summary>
    private static string Escurecer(string hex)
    {
        return hex switch
        {
            "#EF4444" => "#DC2626",
            "#F43F5E" => "#E11D48",
            "#10B981" => "#059669",
            "#047857" => "#065F46",
            "#F59E0B" => "#D97706",
            "#0F766E" => "#115E59",
            "#8B5CF6" => "#7C3AED",
            _ => "#2563EB"
        };
    }

    /// <summary>
    /// True when the element itself or any visual ancestor is a T.
    /// </summary>
    private static bool EstaDentroDe<T>(DependencyObject elemento) where T : DependencyObject
    {
        DependencyObject? atual = elemento;
        while (atual is not null)
        {
            if (atual is T)
            {
                return true;
            }

            atual = VisualTreeHelper.GetParent(atual);
        }

        return false;
    }

    /// <summary>
    /// True when the content, or a TextBlock below it, carries TagAtalho or contains the label.
    /// Non-visual content such as a plain string gives false, so string content goes through the
    /// rebuild path.
    /// </summary>
    private static bool TemAtalhoVisual(object? content, string rotulo)
    {
        if (content is not DependencyObject dependencyObject)
        {
            return false;
        }

        if (dependencyObject is TextBlock raiz &&
            (Equals(raiz.Tag, TagAtalho) || TextoContemAtalho((raiz.Text ?? string.Empty).Trim(), rotulo)))
        {
            return true;
        }

        foreach (var textBlock in EnumerarDescendentes<TextBlock>(dependencyObject))
        {
            var texto = (textBlock.Text ?? string.Empty).Trim();
            if (Equals(textBlock.Tag, TagAtalho) || TextoContemAtalho(texto, rotulo))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Substring test ignoring case, after turning "Control" into "Ctrl" on both sides: "Imprimir
    /// Ctrl+P" contains "Control+P".
    /// </summary>
    private static bool TextoContemAtalho(string texto, string rotulo)
    {
        if (string.IsNullOrWhiteSpace(texto) || string.IsNullOrWhiteSpace(rotulo))
        {
            return false;
        }

        var textoNormalizado = texto.Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase);
        var rotuloNormalizado = rotulo.Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase);
        return textoNormalizado.IndexOf(rotuloNormalizado, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Whole-text equality after trimming spaces and outer brackets, so "(Ctrl+P)" and " [CTRL+P] "
    /// both equal the label "Ctrl+P" while "Imprimir Ctrl+P" does not.
    /// </summary>
    private static bool RotuloDoAtalho(string texto, string rotulo)
    {
        if (string.IsNullOrWhiteSpace(texto) || string.IsNullOrWhiteSpace(rotulo))
        {
            return false;
        }

        var textoNormalizado = texto.Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase)
                                   .Trim()
                                   .Trim('(', ')', '[', ']');
        var rotuloNormalizado = rotulo.Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase).Trim();
        return textoNormalizado.Equals(rotuloNormalizado, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips the label, with optional brackets, from the end of the text: "Salvar [F3]" with "F3"
    /// gives "Salvar". Regex.Escape is needed because labels like "Ctrl+P" contain '+'.
    /// </summary>
    private static string RemoverRotuloFinal(string texto, string rotulo)
    {
        var limpo = (texto ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(limpo) || string.IsNullOrWhiteSpace(rotulo))
        {
            return limpo;
        }

        limpo = Regex.Replace(
            limpo,
            @"(?:[\(\[]\s*)?" + Regex.Escape(rotulo) + @"(?:\s*[\)\]])?\s*$",
            string.Empty,
            RegexOptions.IgnoreCase);

        return limpo.Trim();
    }

    /// <summary>
    /// Removes bracketed and own-line tokens anywhere in the text, then collapses repeated spaces
    /// or tabs and blank lines; both "Salvar (F3)" and "Salvar\nF3" give "Salvar".
    /// </summary>
    private static string RemoverAtalho(string? texto)
    {
        var limpo = AtalhoEntreParenteses.Replace(texto ?? string.Empty, string.Empty);
        limpo = AtalhoEmLinhaPropria.Replace(limpo, string.Empty);
        limpo = Regex.Replace(limpo, @"[ \t]{2,}", " ");
        limpo = Regex.Replace(limpo, @"(\r?\n){2,}", Environment.NewLine);
        return limpo.Trim();
    }

    /// <summary>
    /// Spells a token in display form: modifiers as "Ctrl", "Alt" and "Shift", ESCAPE and DELETE as
    /// ESC and DEL, and the rest in upper case. The first replacements run before ToUpperInvariant
    /// so long names are caught in any case, and the last three restore mixed-case modifiers.
    /// </summary>
    private static string NormalizarRotuloAtalho(string rotulo)
    {
        return rotulo
            .Replace("CONTROL", "Ctrl", StringComparison.OrdinalIgnoreCase)
            .Replace("CTRL", "Ctrl", StringComparison.OrdinalIgnoreCase)
            .Replace("ALT", "Alt", StringComparison.OrdinalIgnoreCase)
            .Replace("SHIFT", "Shift", StringComparison.OrdinalIgnoreCase)
            .Replace("ESCAPE", "ESC", StringComparison.OrdinalIgnoreCase)
            .Replace("DELETE", "DEL", StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToUpperInvariant()
            .Replace("CTRL", "Ctrl")
            .Replace("ALT", "Alt")
            .Replace("SHIFT", "Shift");
    }

    /// <summary>
    /// Reads text from Content: strings as they are, TextBlock.Text, nested ContentControl content
    /// recursively, other visual objects as their descendant TextBlocks joined by spaces with
    /// TagAtalho blocks skipped, and anything else by ToString. Null gives an empty string.
    /// </summary>
    private static string ObterTextoDoConteudo(object? content)
    {
        if (content is null)
        {
            return string.Empty;
        }

        if (content is string texto)
        {
            return texto;
        }

        if (content is TextBlock textBlock)
        {
            // Text covers all inlines, so content built by CriarConteudoElevado reads back as
            // "Salvar F3", which AtalhoNoFinal recognizes on the next pass.
            return textBlock.Text ?? string.Empty;
        }

        if (content is ContentControl contentControl)
        {
            return ObterTextoDoConteudo(contentControl.Content);
        }

        if (content is DependencyObject dependencyObject)
        {
            var partes = new List<string>();
            foreach (var descendente in EnumerarDescendentes<TextBlock>(dependencyObject))
            {
                if (!Equals(descendente.Tag, TagAtalho) && !string.IsNullOrWhiteSpace(descendente.Text))
                {
                    partes.Add(descendente.Text.Trim());
                }
            }

            return string.Join(" ", partes);
        }

        return content.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Splits a token on '+' into modifiers and a final key: "Ctrl+Shift+F5" gives Control|Shift
    /// with F5. Any part before the last that is not Ctrl, Alt or Shift makes the whole token fail.
    /// </summary>
    private static bool TentarConverterTecla(string texto, out AtalhoTecla atalho)
    {
        atalho = default;

        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        var modifiers = ModifierKeys.None;
        // "Control" is folded into "Ctrl" first so only one modifier spelling needs checking;
        // TrimEntries accepts "Ctrl + P".
        var partes = texto
            .Replace("Control", "Ctrl", StringComparison.OrdinalIgnoreCase)
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (partes.Length == 0)
        {
            return false;
        }

        for (var i = 0; i < partes.Length - 1; i++)
        {
            var parte = partes[i].Trim().ToUpperInvariant();
            if (parte == "CTRL")
            {
                modifiers |= ModifierKeys.Control;
            }
            else if (parte == "ALT")
            {
                modifiers |= ModifierKeys.Alt;
            }
            else if (parte == "SHIFT")
            {
                modifiers |= ModifierKeys.Shift;
            }
            else
            {
                return false;
            }
        }

        if (!TentarConverterKey(partes[^1], out var key))
        {
            return false;
        }

        atalho = new AtalhoTecla(key, modifiers);
        return true;
    }

    /// <summary>
    /// Turns a key name into a Key value. ESC and DEL become their enum names, and single letters A
    /// to Z map to the Key members of the same name. Other names such as "F12", "ENTER" or "TAB" go
    /// through case-insensitive Enum.TryParse, and Key.None counts as failure.
    /// </summary>
    private static bool TentarConverterKey(string texto, out Key key)
    {
        key = Key.None;
        var normalizado = texto.Trim().ToUpperInvariant();

        if (normalizado == "ESC")
        {
            normalizado = "ESCAPE";
        }
        else if (normalizado == "DEL")
        {
            normalizado = "DELETE";
        }
        else if (normalizado == "SPACE")
        {
            normalizado = "SPACE";
        }

        if (normalizado.Length == 1 && normalizado[0] is >= 'A' and <= 'Z')
        {
            key = (Key)Enum.Parse(typeof(Key), normalizado);
            return true;
        }

        return Enum.TryParse(normalizado, true, out key) && key != Key.None;
    }

    /// <summary>
    /// Runs for each key press in a registered window before its controls see it. A matching
    /// enabled and visible button gets its Click event raised, and the press is marked handled so
    /// it goes no further.
    /// </summary>
    private static void Janela_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || sender is not Window janela ||
            !AtalhosPorJanela.TryGetValue(janela, out var atalhos) ||
            atalhos.Count == 0)
        {
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations need this.
        var teclaPressionada = e.Key == Key.System ? e.SystemKey : e.Key;
        // Masks out any other modifier flags, such as the Windows key, before comparing.
        var modificadores = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
        var pressionado = new AtalhoTecla(teclaPressionada, modificadores);
        // Among buttons bound to the same combination, explicit ones come first because true sorts
        // above false. The first enabled and visible button in that order wins, and ties keep tree
        // order because OrderByDescending is stable.
        var botaoAlvo = atalhos
            .Where(a => a.Tecla.Equals(pressionado))
            .OrderByDescending(a => a.Explicito)
            .Select(a => a.Botao)
            .FirstOrDefault(PodeAcionar);

        // Leaves the press alone when no button fits or the focus rule blocks it, so the key
        // reaches the focused control.
        if (botaoAlvo is null || !PodeAcionarComFocoAtual(pressionado))
        {
            return;
        }

        // Raises the Click routed event directly on the button rather than simulating a mouse
        // press.
        botaoAlvo.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        e.Handled = true;
    }

    private static bool PodeAcionar(Button botao)
    {
        return botao.IsEnabled && botao.IsVisible;
    }

    /// <summary>
    /// Only DEL is restricted: while a text box, password box or combo box has keyboard focus it
    /// stays with that control for editing, and every other key passes.
    /// </summary>
    private static bool PodeAcionarComFocoAtual(AtalhoTecla atalho)
    {
        if (atalho.Tecla != Key.Delete)
        {
            return true;
        }

        var foco = Keyboard.FocusedElement;
        return foco is not System.Windows.Controls.Primitives.TextBoxBase and not PasswordBox and not ComboBox;
    }

    /// <summary>
    /// Produces an upper-case, accent-free word string padded with one space on each side for
    /// Contem's whole-word checks: "Não Salvar (F3)" becomes " NAO SALVAR ". Empty input yields a
    /// single space.
    /// </summary>
    private static string NormalizarParaBusca(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return " ";
        }

        var limpo = RemoverAtalho(texto);
        // FormD splits accented letters into a base letter plus a combining mark, and the loop
        // drops the marks.
        var normalizado = limpo.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(" ");
        foreach (var ch in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Anything that is not a letter or digit, including '_' and punctuation, becomes a
            // word break.
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToUpperInvariant(ch) : ' ');
        }

        sb.Append(' ');
        // Collapses the padding and breaks so words are separated by exactly one space.
        return Regex.Replace(sb.ToString(), @"\s+", " ");
    }

    /// <summary>
    /// Lazy depth-first walk of the visual tree below raiz, yielding each T before its own
    /// descendants. raiz itself is not yielded, and children that exist only in the logical tree
    /// are not reached.
    /// </summary>
    private static IEnumerable<T> EnumerarDescendentes<T>(DependencyObject raiz) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            var filho = VisualTreeHelper.GetChild(raiz, i);

            if (filho is T item)
            {
                yield return item;
            }

            foreach (var descendente in EnumerarDescendentes<T>(filho))
            {
                yield return descendente;
            }
        }
    }
}
