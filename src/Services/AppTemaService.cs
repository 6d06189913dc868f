/*
 * Recolors already-built WPF windows for the configured theme: the text "NEON", read from a local
 * cache or the database, selects the neon look, and anything else selects the default look.
 * AplicarTemaGenericoConfigurado walks a window's visual tree and repaints elements by type. Its
 * decisions rest mostly on color heuristics: luminance Y = 0.299R + 0.587G + 0.114B, channel
 * spread, exact RGB matches and the nearest painted ancestor. Private attached properties remember
 * saved brushes, original templates and attached handlers, so theming again does not add handlers
 * twice. Passes that need the finished tree rerun once on Loaded, and button and date picker
 * refreshes are queued on the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// All members are static and act on the UI objects passed in, so callers must run on those
    /// objects' Dispatcher thread. The only class-wide state is the two cached templates below and
    /// whatever the theme cache returns.
    /// </summary>
    public static class AppTemaService
    {
        /// <summary>
        /// When true on a button, AplicarEstadoAcesoBotao and AtualizarEstadoAcesoBotao return at
        /// once, so the button keeps its own colors, template and transforms. Being internal, it
        /// can be set from other code in the assembly; this class only reads it.
        /// </summary>
        internal static readonly DependencyProperty BotaoEstadoVisualProprioProperty =
            DependencyProperty.RegisterAttached(
                "BotaoEstadoVisualProprio",
                typeof(bool),
                typeof(AppTemaService));

        /// <summary>
        /// These three hold the resting background, border and text brushes of a button. The hover,
        /// press and disabled looks are all derived from them, so they must describe the enabled
        /// look. AplicarEstadoAcesoBotao refreshes them only while the button is enabled or before
        /// any snapshot exists.
        /// </summary>
        private static readonly DependencyProperty BotaoBaseBackgroundProperty =
            DependencyProperty.RegisterAttached(
                "BotaoBaseBackground",
                typeof(Brush),
                typeof(AppTemaService));

        private static readonly DependencyProperty BotaoBaseBorderProperty =
            DependencyProperty.RegisterAttached(
                "BotaoBaseBorder",
                typeof(Brush),
                typeof(AppTemaService));

        private static readonly DependencyProperty BotaoBaseForegroundProperty =
            DependencyProperty.RegisterAttached(
                "BotaoBaseForeground",
                typeof(Brush),
                typeof(AppTemaService));

        /// <summary>
        /// Marks a button whose mouse, focus and IsEnabled handlers are already attached, so
        /// repeated theming adds no second set.
        /// </summary>
        private static readonly DependencyProperty BotaoEstadoAcesoAplicadoProperty =
            DependencyProperty.RegisterAttached(
                "BotaoEstadoAcesoAplicado",
                typeof(bool),
                typeof(AppTemaService));

        /// <summary>
        /// Holds the button template that was in place before the replacement from
        /// ObterTemplateBotaoTemaPadrao. Once set, it also tells
        /// GarantirTemplateBotaoSemHoverNativo that the swap already happened. This is needed
        /// because after the swap the template's value source is local, which would otherwise block
        /// further swaps.
        /// </summary>
        private static readonly DependencyProperty BotaoTemplateOriginalProperty =
            DependencyProperty.RegisterAttached(
                "BotaoTemplateOriginal",
                typeof(ControlTemplate),
                typeof(AppTemaService));

        /// <summary>
        /// Marks a DatePicker whose update handlers are attached. Several of them are lambdas that
        /// can't be removed, so this flag is the only guard against stacking them.
        /// </summary>
        private static readonly DependencyProperty DatePickerVisualAplicadoProperty =
            DependencyProperty.RegisterAttached(
                "DatePickerVisualAplicado",
                typeof(bool),
                typeof(AppTemaService));

        /// <summary>
        /// Set on the DatePicker's inner TextBox to the owning DatePicker. Its presence means the
        /// TextBox handlers are attached, and its value lets those handlers find which picker to
        /// refresh.
        /// </summary>
        private static readonly DependencyProperty DatePickerTextBoxVisualAplicadoProperty =
            DependencyProperty.RegisterAttached(
                "DatePickerTextBoxVisualAplicado",
                typeof(DatePicker),
                typeof(AppTemaService));

        /// <summary>
        /// Marks a ComboBox whose template was saved and whose IsEnabledChanged handler is
        /// attached.
        /// </summary>
        private static readonly DependencyProperty ComboBoxVisualNeonAplicadoProperty =
            DependencyProperty.RegisterAttached(
                "ComboBoxVisualNeonAplicado",
                typeof(bool),
                typeof(AppTemaService));

        /// <summary>
        /// The template a ComboBox had before any neon handling. It is put back when the control is
        /// enabled again after the disabled template replaced it.
        /// </summary>
        private static readonly DependencyProperty ComboBoxTemplateOriginalProperty =
            DependencyProperty.RegisterAttached(
                "ComboBoxTemplateOriginal",
                typeof(ControlTemplate),
                typeof(AppTemaService));

        /// <summary>
        /// Marks that the dropdown item style and highlight resources were installed, so the style
        /// isn't wrapped in a new derived style on every pass.
        /// </summary>
        private static readonly DependencyProperty ComboBoxItensNeonAplicadoProperty =
            DependencyProperty.RegisterAttached(
                "ComboBoxItensNeonAplicado",
                typeof(bool),
                typeof(AppTemaService));

        /// <summary>
        /// Per-window flags that limit each Loaded follow-up pass to one registration per window
        /// and theme path.
        /// </summary>
        private static readonly DependencyProperty FinalizacaoTemaPadraoRegistradaProperty =
            DependencyProperty.RegisterAttached(
                "FinalizacaoTemaPadraoRegistrada",
                typeof(bool),
                typeof(AppTemaService));

        private static readonly DependencyProperty FinalizacaoContrastePremiumRegistradaProperty =
            DependencyProperty.RegisterAttached(
                "FinalizacaoContrastePremiumRegistrada",
                typeof(bool),
                typeof(AppTemaService));

        /// <summary>
        /// Built lazily on first use and then shared by every button or ComboBox that receives
        /// them. A ControlTemplate can be shared because each control builds its own visual tree
        /// from it.
        /// </summary>
        private static ControlTemplate? botaoTemaPadraoTemplate;
        private static ControlTemplate? comboBoxDesabilitadoNeonTemplate;

        /// <summary>
        /// Returns true only when the theme text is exactly "NEON", compared ordinally and
        /// case-sensitively, so "neon" or " NEON" mean the default theme. It is called on every
        /// button refresh, so a cached value avoids opening a connection each time.
        /// </summary>
        public static bool TemaNeonAtivo()
        {
            // A successful cache read decides the answer without touching the connection.
            if (PdvTemaService.TentarLerTemaDoCache(out string temaEmCache))
            {
                return string.Equals(temaEmCache, "NEON");
            }

            // Any failure while opening or reading lands in the catch and yields false. So with no
            // cached value and no reachable database, the default theme applies.
            var conn = new Conexao();
            try
            {
                conn.AbrirConexao();
                string tema = PdvTemaService.LerTema(conn.con);
                return string.Equals(tema, "NEON");
            }
            catch
            {
                return false;
            }
            finally
            {
                // FecharConexao is called on every path, including when AbrirConexao itself threw.
                conn.FecharConexao();
            }
        }

        /// <summary>
        /// Meant to run before windows are themed. The local cache is prepared first so
        /// TemaNeonAtivo has a value even offline, and only then is AtualizarTemaDoBanco given an
        /// open connection; a database failure leaves the local value in place.
        /// </summary>
        public static void InicializarCacheTema()
        {
            PdvTemaService.InicializarCacheLocal();

            var conn = new Conexao();
            try
            {
                conn.AbrirConexao();
                PdvTemaService.AtualizarTemaDoBanco(conn.con);
            }
            catch
            {
                // Sem banco, as janelas continuam decidindo pela configuração local portátil.
            }
            finally
            {
                conn.FecharConexao();
            }
        }

        /// <summary>
        /// Lighter entry point: it does nothing in the default theme or for windows listed by
        /// DeveIgnorarTemaGenerico. Unlike AplicarTemaGenericoConfigurado, it runs neither the
        /// contrast pass nor the final button loop; buttons get only what AplicarTemaNeonGenerico
        /// does itself.
        /// </summary>
        public static void AplicarTemaNeonGenericoSeAtivo(Window janela)
        {
            if (DeveIgnorarTemaGenerico(janela) || !TemaNeonAtivo())
            {
                return;
            }

            AplicarTemaNeonGenerico(janela);
        }

        /// <summary>
        /// Picks one of three paths. Neon: recolor unless the window is excluded, then always run
        /// the contrast pass and schedule it again for Loaded. Default with a window from
        /// DeveIgnorarTemaPadraoGenerico: button interaction only. Default otherwise: the default
        /// pass, removal of leftover premium colors, the window's own hook and a Loaded repeat. The
        /// two exclusion lists differ; for example, FrmProduto is skipped by the neon recolor but
        /// still gets the default pass.
        /// </summary>
        public static void AplicarTemaGenericoConfigurado(Window janela)
        {
            // Only the neon branch uses this; the default branch asks the narrower
            // DeveIgnorarTemaPadraoGenerico instead.
            bool ignorarTemaGenerico = DeveIgnorarTemaGenerico(janela);

            if (TemaNeonAtivo())
            {
                if (!ignorarTemaGenerico)
                {
                    AplicarTemaNeonGenerico(janela);
                }

                // Runs even for windows excluded from the recolor above, so their own layouts are
                // also checked for text over dark backgrounds.
                ClarearTextosSecundariosPremium(janela);
                RegistrarFinalizacaoContrastePremium(janela);
            }
            else if (DeveIgnorarTemaPadraoGenerico(janela))
            {
                // The early return keeps the call at the end from running a second time for these
                // windows.
                AplicarInteracaoBotoes(janela);
                return;
            }
            else
            {
                AplicarTemaFosco(janela);
                NeutralizarPaletaPremiumNoTemaPadrao(janela);
                AplicarTemaLocalDaJanela(janela);
                RegistrarFinalizacaoSincronaTemaPadrao(janela);
            }

            // Must come after the recoloring above. AplicarEstadoAcesoBotao snapshots each enabled
            // button's current brushes as its base, so calling it earlier would make hover and
            // mouse-leave restore pre-theme colors.
            AplicarInteracaoBotoes(janela);
        }

        /// <summary>
        /// Only buttons already present in the visual tree are reached; before the window's
        /// templates are applied, the enumeration can be empty.
        /// </summary>
        private static void AplicarInteracaoBotoes(Window janela)
        {
            foreach (Button botao in EnumerarDescendentes<Button>(janela))
            {
                AplicarEstadoAcesoBotao(botao);
            }
        }

        /// <summary>
        /// Skips registration when the window is already loaded, since the pass just run saw the
        /// full tree, and when the flag shows a handler is already pending. The handler removes
        /// itself, so it runs on the first Loaded only. It rechecks the theme and dispatcher
        /// shutdown because both can change before the window loads.
        /// </summary>
        private static void RegistrarFinalizacaoContrastePremium(Window janela)
        {
            object marcador = janela.GetValue(FinalizacaoContrastePremiumRegistradaProperty);
            if (janela.IsLoaded || marcador is bool ja && ja)
            {
                return;
            }

            janela.SetValue(FinalizacaoContrastePremiumRegistradaProperty, true);
            // Declared as null first so the lambda can refer to itself when unsubscribing.
            RoutedEventHandler? finalizar = null;
            finalizar = (_, _) =>
            {
                janela.Loaded -= finalizar;
                if (!janela.Dispatcher.HasShutdownStarted && TemaNeonAtivo())
                {
                    ClarearTextosSecundariosPremium(janela);
                }
            };
            janela.Loaded += finalizar;
        }

        /// <summary>
        /// Contrast pass for the neon theme: text, labels, check boxes, radio buttons and shapes
        /// over dark backgrounds are lightened, judged by the nearest painted ancestor. For each
        /// TextBlock the rules apply in order. The black tag wins first. Over a background matched
        /// by EhFundoPetroleoPremium, non-icon text becomes white. Over any other dark background,
        /// the result of TentarObterCorLegivelPremium is used, except that text inside buttons
        /// becomes white and icon glyphs get a fixed accent brush.
        /// </summary>
        private static void ClarearTextosSecundariosPremium(Window janela)
        {
            var brancoSuave = System.Windows.Media.Brushes.White;

            foreach (TextBlock texto in EnumerarDescendentes<TextBlock>(janela))
            {
                // A TextBlock tagged "TextoPretoFiltroStatus" always gets black text, whatever is
                // behind it; AplicarTemaNeonGenerico honors the same tag.
                if (texto.Tag is string tag && tag == "TextoPretoFiltroStatus")
                {
                    texto.Foreground = System.Windows.Media.Brushes.Black;
                    continue;
                }

                // Icon glyphs skip this rule and fall through to the next test, where a dark solid
                // background gives them the accent brush instead of white.
                if (EstaSobreFundoPetroleo(texto) && !EhTextoDeIcone(texto))
                {
                    texto.Foreground = System.Windows.Media.Brushes.White;
                    continue;
                }

                // When TentarObterCorLegivelPremium returns false, for example for gradients or
                // text that is already bright and colored, the foreground is left as it is.
                if (EstaSobreFundoEscuro(texto) && TentarObterCorLegivelPremium(texto.Foreground, out var corLegivel))
                {
                    texto.Foreground = EstaDentroDe<Button>(texto)
                        ? System.Windows.Media.Brushes.White
                        : EhTextoDeIcone(texto)
                            ? Brush("#F18420")
                            : corLegivel;
                }
            }

            // Labels follow the TextBlock rules, but without the tag check or the icon handling.
            foreach (Label rotulo in EnumerarDescendentes<Label>(janela))
            {
                if (EstaSobreFundoPetroleo(rotulo))
                {
                    rotulo.Foreground = System.Windows.Media.Brushes.White;
                }
                else if (EstaSobreFundoEscuro(rotulo) &&
                    TentarObterCorLegivelPremium(rotulo.Foreground, out var corLegivelRotulo))
                {
                    rotulo.Foreground = EstaDentroDe<Button>(rotulo)
                        ? System.Windows.Media.Brushes.White
                        : corLegivelRotulo;
                }
            }

            // Check boxes, and radio buttons below, change over a dark background only when their
            // foreground is grayish (channel spread at most 42); saturated colors are kept.
            foreach (CheckBox check in EnumerarDescendentes<CheckBox>(janela))
            {
                if (EstaSobreFundoPetroleo(check))
                {
                    check.Foreground = System.Windows.Media.Brushes.White;
                }
                else if (EstaSobreFundoEscuro(check) &&
                    EhTextoCinzaPremium(check.Foreground))
                {
                    check.Foreground = brancoSuave;
                }
            }

            foreach (RadioButton opcao in EnumerarDescendentes<RadioButton>(janela))
            {
                if (EstaSobreFundoPetroleo(opcao))
                {
                    opcao.Foreground = System.Windows.Media.Brushes.White;
                }
                else if (EstaSobreFundoEscuro(opcao) &&
                    EhTextoCinzaPremium(opcao.Foreground))
                {
                    opcao.Foreground = brancoSuave;
                }
            }

            // Fill and Stroke are judged separately, so a shape may get only one of them replaced.
            foreach (System.Windows.Shapes.Shape icone in EnumerarDescendentes<System.Windows.Shapes.Shape>(janela))
            {
                if (EstaSobreFundoEscuro(icone))
                {
                    if (TentarObterCorLegivelPremium(icone.Fill, out var preenchimentoLegivel))
                        icone.Fill = preenchimentoLegivel;

                    if (TentarObterCorLegivelPremium(icone.Stroke, out var bordaLegivel))
                        icone.Stroke = bordaLegivel;
                }
            }
        }

        /// <summary>
        /// Treats text as an icon glyph when its font family name contains one of two icon-font
        /// markers. Otherwise it must have one or two text elements after trimming, and the first
        /// must be in the PrivateUse, MathSymbol or OtherSymbol category. Examples: "+" is one
        /// MathSymbol element, so true; "OK" starts with a letter, so false; "abc" stops at its
        /// third element and returns false. Empty or whitespace text is an icon only when the font
        /// matches.
        /// </summary>
        private static bool EhTextoDeIcone(TextBlock texto)
        {
            string fonte = texto.FontFamily?.Source ?? string.Empty;
            if (fonte.Contains("MDL2", StringComparison.OrdinalIgnoreCase) ||
                fonte.Contains("Fluent Icons", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string conteudo = texto.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(conteudo))
                return false;

            // Text elements count a surrogate pair, or a base letter with combining marks, as one
            // unit, so a symbol outside the basic plane still counts as a single element.
            var enumerador = System.Globalization.StringInfo.GetTextElementEnumerator(conteudo);
            int quantidade = 0;
            // Only a placeholder; the loop always overwrites it, because text that passed the
            // whitespace check has at least one element.
            var categoria = System.Globalization.UnicodeCategory.OtherNotAssigned;
            while (enumerador.MoveNext())
            {
                string elemento = enumerador.GetTextElement();
                if (quantidade == 0)
                    categoria = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(elemento, 0);

                quantidade++;
                if (quantidade > 2)
                    return false;
            }

            return categoria is System.Globalization.UnicodeCategory.PrivateUse or
                System.Globalization.UnicodeCategory.MathSymbol or
                System.Globalization.UnicodeCategory.OtherSymbol;
        }

        /// <summary>
        /// Maps a foreground to a lighter, readable brush for dark backgrounds. Gradients, other
        /// brush types and fully transparent colors return false. Any color with a channel spread
        /// of 42 or less, from black to white, maps to white. Of the remaining colors, those with
        /// luminance 135 or more are left alone (false), and darker ones are mapped by their
        /// dominant channel. Example (185, 28, 28): spread 157, luminance 55.3 + 16.4 + 3.2 = 74.9.
        /// R leads both others by 157, but G is not 20 above B, so the second red-branch brush is
        /// chosen.
        /// </summary>
        private static bool TentarObterCorLegivelPremium(Brush brush, out SolidColorBrush? corLegivel)
        {
            corLegivel = null;
            if (brush is not SolidColorBrush cor || cor.Color.A == 0)
                return false;

            var cores = cor.Color;
            int maior = Math.Max(cores.R, Math.Max(cores.G, cores.B));
            int menor = Math.Min(cores.R, Math.Min(cores.G, cores.B));
            double luminosidade = (cores.R * 0.299) + (cores.G * 0.587) + (cores.B * 0.114);

            // Example (100, 100, 110): spread 10, so white is returned even though the color is
            // dim.
            bool cinzaOuBranco = maior - menor <= 42;
            if (cinzaOuBranco)
            {
                corLegivel = System.Windows.Media.Brushes.White;
                return true;
            }

            if (luminosidade >= 135)
                return false;

            // The branches are checked in order, so a color that qualifies for red and another
            // channel goes to the red branch. Inside it, G at least 20 above B picks the first
            // brush.
            if (cores.R >= cores.G + 35 && cores.R >= cores.B + 20)
            {
                corLegivel = cores.G >= cores.B + 20 ? Brush("#FCD34D") : Brush("#FCA5A5");
            }
            else if (cores.G >= cores.R + 25 && cores.G >= cores.B + 10)
            {
                corLegivel = Brush("#86EFAC");
            }
            else if (cores.B >= cores.R + 25 && cores.B >= cores.G + 10)
            {
                corLegivel = Brush("#93C5FD");
            }
            else
            {
                // Colors matching none of the three rules become white, such as (120, 60, 110),
                // where red leads blue by only 10.
                corLegivel = System.Windows.Media.Brushes.White;
            }

            return true;
        }

        /// <summary>
        /// Same spread test as TentarObterCorLegivelPremium but without the luminance step, so
        /// black and white count as gray too; gradients and transparent colors do not.
        /// </summary>
        private static bool EhTextoCinzaPremium(Brush brush)
        {
            if (brush is not SolidColorBrush cor || cor.Color.A == 0)
                return false;

            var cores = cor.Color;
            int maior = Math.Max(cores.R, Math.Max(cores.G, cores.B));
            int menor = Math.Min(cores.R, Math.Min(cores.G, cores.B));
            return maior - menor <= 42;
        }

        /// <summary>
        /// Same one-shot Loaded pattern as RegistrarFinalizacaoContrastePremium. Here the handler
        /// repeats the three default-theme passes and stops if the theme became neon before
        /// loading.
        /// </summary>
        private static void RegistrarFinalizacaoSincronaTemaPadrao(Window janela)
        {
            object marcador = janela.GetValue(FinalizacaoTemaPadraoRegistradaProperty);
            if (janela.IsLoaded || marcador is bool ja && ja)
                return;

            janela.SetValue(FinalizacaoTemaPadraoRegistradaProperty, true);
            RoutedEventHandler? finalizar = null;
            finalizar = (_, _) =>
            {
                janela.Loaded -= finalizar;
                if (janela.Dispatcher.HasShutdownStarted || TemaNeonAtivo())
                    return;

                AplicarTemaFosco(janela);
                NeutralizarPaletaPremiumNoTemaPadrao(janela);
                AplicarTemaLocalDaJanela(janela);
            };
            janela.Loaded += finalizar;
        }

        /// <summary>
        /// Windows implementing ITemaLocalAplicavel get their own hook last, so their specific
        /// colors override the generic passes.
        /// </summary>
        private static void AplicarTemaLocalDaJanela(Window janela)
        {
            if (janela is ITemaLocalAplicavel temaLocal)
                temaLocal.AplicarTemaLocalConfigurado();
        }

        /// <summary>
        /// Turns colors left over from the neon or premium palettes into the default palette.
        /// Backgrounds matched by EhFundoPremiumEscuro, EhCorPremiumRoxa or EhVerdeNeonPremium
        /// become the window, card or list colors. Texts and buttons are remapped according to
        /// which of those tests their brushes pass, and text inside buttons becomes white where
        /// remapped. Colors matching none of the tests are not touched.
        /// </summary>
        private static void NeutralizarPaletaPremiumNoTemaPadrao(Window janela)
        {
            var fundoJanela = Brush("#ECEFF1");
            var fundoCard = Brush("#F6F7F5");
            var fundoListagem = Brush("#F1F3F4");
            var borda = Brush("#D5D9DE");
            var textoForte = Brush("#172033");
            var textoSuave = Brush("#334155");
            var primaria = Brush("#2563EB");
            var sucesso = Brush("#16A34A");

            // Windows with AllowsTransparency keep their background, so the transparent regions of
            // a borderless window stay see-through.
            if (!janela.AllowsTransparency && EhFundoPremiumEscuro(janela.Background))
                janela.Background = fundoJanela;

            if (janela.Content is Panel raiz && EhFundoPremiumEscuro(raiz.Background))
                raiz.Background = fundoJanela;

            foreach (Panel painel in EnumerarDescendentes<Panel>(janela))
            {
                if (EhFundoPremiumEscuro(painel.Background) || EhCorPremiumRoxa(painel.Background) ||
                    EhVerdeNeonPremium(painel.Background))
                {
                    painel.Background = fundoJanela;
                }
            }

            // Borders inside buttons and radio buttons belong to their templates and are left
            // alone, as in the other passes.
            foreach (Border card in EnumerarDescendentes<Border>(janela))
            {
                if (EstaDentroDe<Button>(card) || EstaDentroDe<RadioButton>(card))
                    continue;

                if (EhFundoPremiumEscuro(card.Background) || EhCorPremiumRoxa(card.Background) ||
                    EhVerdeNeonPremium(card.Background))
                {
                    card.Background = fundoCard;
                    // The border brush changes only when a border is actually drawn.
                    if (card.BorderThickness != new Thickness(0))
                        card.BorderBrush = borda;
                }
                else if (EhCorPremiumDeBorda(card.BorderBrush))
                {
                    card.BorderBrush = borda;
                }
            }

            // Text changes follow a fixed order, so a brush matching several tests takes the
            // first: EhCorPremiumRoxa, then EhVerdeNeonPremium, then EhLaranjaPremium, then light
            // or weak gray text. Inside buttons the first three become white, while light or gray
            // text in buttons is left alone.
            foreach (TextBlock texto in EnumerarDescendentes<TextBlock>(janela))
            {
                bool dentroDeBotao = EstaDentroDe<Button>(texto);
                // Text over a still-dark background keeps its color unless it matches
                // EhCorPremiumRoxa or EhVerdeNeonPremium, so white text on a dark surface that
                // survived the passes stays readable.
                if (EstaSobreFundoEscuro(texto) &&
                    !EhCorPremiumRoxa(texto.Foreground) &&
                    !EhVerdeNeonPremium(texto.Foreground))
                {
                    continue;
                }

                if (EhCorPremiumRoxa(texto.Foreground))
                {
                    texto.Foreground = dentroDeBotao ? System.Windows.Media.Brushes.White : primaria;
                }
                else if (EhVerdeNeonPremium(texto.Foreground))
                {
                    texto.Foreground = dentroDeBotao ? System.Windows.Media.Brushes.White : sucesso;
                }
                else if (EhLaranjaPremium(texto.Foreground))
                {
                    texto.Foreground = dentroDeBotao ? System.Windows.Media.Brushes.White : textoForte;
                }
                else if (!dentroDeBotao &&
                    (EhTextoClaroPremium(texto.Foreground) || EhTextoCinzaFraco(texto.Foreground)))
                {
                    texto.Foreground = textoSuave;
                }
            }

            // Same rules as for the TextBlocks above.
            foreach (Label rotulo in EnumerarDescendentes<Label>(janela))
            {
                bool dentroDeBotao = EstaDentroDe<Button>(rotulo);
                if (EstaSobreFundoEscuro(rotulo) &&
                    !EhCorPremiumRoxa(rotulo.Foreground) &&
                    !EhVerdeNeonPremium(rotulo.Foreground))
                {
                    continue;
                }

                if (EhCorPremiumRoxa(rotulo.Foreground))
                {
                    rotulo.Foreground = dentroDeBotao ? System.Windows.Media.Brushes.White : primaria;
                }
                else if (EhVerdeNeonPremium(rotulo.Foreground))
                {
                    rotulo.Foreground = dentroDeBotao ? System.Windows.Media.Brushes.White : sucesso;
                }
                else if (EhLaranjaPremium(rotulo.Foreground))
                {
                    rotulo.Foreground = dentroDeBotao ? System.Windows.Media.Brushes.White : textoForte;
                }
                else if (!dentroDeBotao &&
                    (EhTextoClaroPremium(rotulo.Foreground) || EhTextoCinzaFraco(rotulo.Foreground)))
                {
                    rotulo.Foreground = textoSuave;
                }
            }

            // A button's background category decides its whole palette. EhVerdeNeonPremium gives
            // sucesso, EhCorPremiumRoxa or EhLaranjaPremium gives primaria, and a dark background
            // gives the card look with strong text. Any other button keeps its background and has
            // only its border or foreground remapped.
            foreach (Button botao in EnumerarDescendentes<Button>(janela))
            {
                if (EhVerdeNeonPremium(botao.Background))
                {
                    botao.Background = sucesso;
                    botao.BorderBrush = Brush("#15803D");
                    botao.Foreground = System.Windows.Media.Brushes.White;
                }
                else if (EhCorPremiumRoxa(botao.Background) || EhLaranjaPremium(botao.Background))
                {
                    botao.Background = primaria;
                    botao.BorderBrush = Brush("#1D4ED8");
                    botao.Foreground = System.Windows.Media.Brushes.White;
                }
                else if (EhFundoPremiumEscuro(botao.Background))
                {
                    botao.Background = fundoCard;
                    botao.BorderBrush = borda;
                    botao.Foreground = textoForte;
                }
                else
                {
                    if (EhCorPremiumDeBorda(botao.BorderBrush))
                        botao.BorderBrush = primaria;

                    if (EhCorPremiumRoxa(botao.Foreground))
                        botao.Foreground = primaria;
                    else if (EhVerdeNeonPremium(botao.Foreground))
                        botao.Foreground = sucesso;
                }
            }

            // Fill and Stroke are checked separately, each one taking primaria or sucesso.
            foreach (System.Windows.Shapes.Shape icone in EnumerarDescendentes<System.Windows.Shapes.Shape>(janela))
            {
                if (EhCorPremiumRoxa(icone.Fill))
                    icone.Fill = primaria;
                else if (EhVerdeNeonPremium(icone.Fill))
                    icone.Fill = sucesso;

                if (EhCorPremiumRoxa(icone.Stroke))
                    icone.Stroke = primaria;
                else if (EhVerdeNeonPremium(icone.Stroke))
                    icone.Stroke = sucesso;
            }

            // ListView derives from ListBox, so each ListView is visited by both loops. The second
            // loop sees the already lightened background, which fails EhFundoPremiumEscuro, and
            // leaves it unchanged.
            foreach (ListView lista in EnumerarDescendentes<ListView>(janela))
            {
                if (EhFundoPremiumEscuro(lista.Background))
                {
                    lista.Background = fundoListagem;
                    lista.Foreground = textoForte;
                    lista.BorderBrush = borda;
                }
            }

            foreach (ListBox lista in EnumerarDescendentes<ListBox>(janela))
            {
                if (EhFundoPremiumEscuro(lista.Background))
                {
                    lista.Background = fundoListagem;
                    lista.Foreground = textoForte;
                    lista.BorderBrush = borda;
                }
            }

            // GroupBoxes take the card background rather than the list one.
            foreach (GroupBox grupo in EnumerarDescendentes<GroupBox>(janela))
            {
                if (EhFundoPremiumEscuro(grupo.Background))
                {
                    grupo.Background = fundoCard;
                    grupo.Foreground = textoForte;
                    grupo.BorderBrush = borda;
                }
            }
        }

        /// <summary>
        /// Default look. Unlike the neon pass, most inputs are repainted unconditionally, while
        /// containers change only when their current background already looks neutral. That means
        /// the root panel when EhFundoNeutroClaro holds, borders only when nearly white, and tab
        /// items only when neutral. Text is touched only when it is a weak gray outside buttons and
        /// not over a dark background. The method is public, so callers can run it without the
        /// theme check.
        /// </summary>
        public static void AplicarTemaFosco(Window janela)
        {
            var fundoJanela = Brush("#ECEFF1");
            var fundoCard = Brush("#F6F7F5");
            var fundoListagem = Brush("#F1F3F4");
            var fundoCampo = Brush("#FAFAF8");
            var borda = Brush("#D5D9DE");
            var textoForte = Brush("#172033");
            var textoSuave = Brush("#334155");

            // As in NeutralizarPaletaPremiumNoTemaPadrao, transparent windows keep their
            // background.
            if (!janela.AllowsTransparency)
                janela.Background = fundoJanela;

            // EhFundoNeutroClaro also returns true for null and for the shared Transparent brush,
            // so a root panel with no background of its own gets the window color.
            if (janela.Content is Panel raiz && EhFundoNeutroClaro(raiz.Background))
                raiz.Background = fundoJanela;

            foreach (Border card in EnumerarDescendentes<Border>(janela))
            {
                // Example: a card with background (250, 250, 250) passes EhBrancoPuroOuQuase and
                // takes fundoCard; one at (240, 240, 240) keeps its own color.
                if (!EstaDentroDe<Button>(card) &&
                    !EstaDentroDe<RadioButton>(card) &&
                    EhBrancoPuroOuQuase(card.Background))
                {
                    card.Background = fundoCard;
                    if (card.BorderThickness != new Thickness(0))
                        card.BorderBrush = borda;
                }
            }

            // Switch arms are tried in order, and each element takes only the first one that
            // matches.
            foreach (Control controle in EnumerarDescendentes<Control>(janela))
            {
                switch (controle)
                {
                    case TextBox caixa:
                        caixa.Background = fundoCampo;
                        caixa.Foreground = textoForte;
                        caixa.CaretBrush = textoForte;
                        if (caixa.BorderThickness != new Thickness(0))
                            caixa.BorderBrush = borda;
                        break;

                    case PasswordBox senha:
                        senha.Background = fundoCampo;
                        senha.Foreground = textoForte;
                        senha.CaretBrush = textoForte;
                        if (senha.BorderThickness != new Thickness(0))
                            senha.BorderBrush = borda;
                        break;

                    case ComboBox combo:
                        combo.Background = fundoCampo;
                        combo.Foreground = textoForte;
                        combo.BorderBrush = borda;
                        break;

                    case DatePicker datePicker:
                        datePicker.Background = fundoCampo;
                        datePicker.Foreground = textoForte;
                        datePicker.BorderBrush = borda;
                        break;

                    case DataGrid grid:
                        AplicarDataGridFosco(grid, fundoCard, fundoListagem, borda, textoForte, textoSuave);
                        break;

                    case TabControl tabs:
                        tabs.Background = fundoCard;
                        tabs.BorderBrush = borda;
                        break;

                    // TabItems with a colored background match no arm and keep their look.
                    case TabItem item when EhFundoNeutroClaro(item.Background):
                        item.Background = fundoListagem;
                        item.Foreground = textoSuave;
                        break;
                }
            }

            // Example: text at (128, 128, 128) has luminance 128 and spread 0, so
            // EhTextoCinzaFraco holds and it becomes textoSuave. Text at (230, 230, 230) has
            // luminance 230, above 220, and is kept.
            foreach (TextBlock texto in EnumerarDescendentes<TextBlock>(janela))
            {
                if (!EstaDentroDe<Button>(texto) && !EstaSobreFundoEscuro(texto) && EhTextoCinzaFraco(texto.Foreground))
                    texto.Foreground = textoSuave;
            }

            foreach (Label rotulo in EnumerarDescendentes<Label>(janela))
            {
                if (!EstaDentroDe<Button>(rotulo) &&
                    !EstaSobreFundoEscuro(rotulo) &&
                    EhTextoCinzaFraco(rotulo.Foreground))
                {
                    rotulo.Foreground = textoSuave;
                }
            }
        }

        /// <summary>
        /// Assigns a fresh ColumnHeaderStyle, replacing whatever header style the grid had. Rows
        /// alternate between superficie and superficieSuave, and the area behind the rows uses
        /// superficieSuave.
        /// </summary>
        private static void AplicarDataGridFosco(
            DataGrid grid,
            SolidColorBrush superficie,
            SolidColorBrush superficieSuave,
            SolidColorBrush borda,
            SolidColorBrush texto,
            SolidColorBrush textoSuave)
        {
            grid.Background = superficieSuave;
            grid.Foreground = texto;
            grid.RowBackground = superficie;
            grid.AlternatingRowBackground = superficieSuave;
            grid.BorderBrush = borda;
            grid.HorizontalGridLinesBrush = borda;
            grid.VerticalGridLinesBrush = borda;
            grid.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush("#E7EAED")),
                    new Setter(Control.ForegroundProperty, textoSuave),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold),
                    new Setter(Control.BorderBrushProperty, borda),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(System.Windows.Controls.Primitives.DataGridColumnHeader.SeparatorVisibilityProperty, Visibility.Collapsed),
                    new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5))
                }
            };
        }

        /// <summary>
        /// Neon pass. Sets the window font and a dark background, and gives each border outside
        /// buttons a vertical gradient with at least a 1-unit outline. It then lightens text and
        /// styles controls by type, handing ComboBox, DatePicker and DataGrid to their helpers and
        /// buttons to an action-color rule plus AplicarEstadoAcesoBotao. Unlike the default pass,
        /// it overwrites most backgrounds regardless of their current color. The method is public,
        /// so callers can run it without the theme check.
        /// </summary>
        public static void AplicarTemaNeonGenerico(Window janela)
        {
            var fundoMuitoEscuro = Brush("#151B1E");
            var fundoTextoClaro = Brush("#F4F7F6");
            var fundoPadraoBotaoEscuro = Brush("#25343A");
            var borda = Brush("#214548");
            var bordaSuave = Brush("#46545A");
            var cinzaClaro = Brush("#718085");
            var textoEscuro = Brush("#192226");
            var textoClaro = System.Windows.Media.Brushes.White;
            var textoContrasteMaximo = System.Windows.Media.Brushes.White;
            var laranjaDestaque = Brush("#F18420");

            janela.FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato");
            // Only borderless windows that allow transparency get a transparent background; every
            // other window gets fundoMuitoEscuro.
            janela.Background = janela.AllowsTransparency && janela.WindowStyle == WindowStyle.None
                ? System.Windows.Media.Brushes.Transparent
                : fundoMuitoEscuro;

            // The root panel is painted unconditionally here; its current background is not
            // consulted.
            if (janela.Content is Panel conteudo)
                conteudo.Background = fundoMuitoEscuro;

            foreach (Border border in EnumerarDescendentes<Border>(janela))
            {
                if (EstaDentroDe<Button>(border) || EstaDentroDe<RadioButton>(border))
                    continue;

                // Only a Border set directly as the window's Content counts as the main panel and
                // gets the darker gradient and softer outline.
                bool painelPrincipal = ReferenceEquals(janela.Content, border);
                border.Background = painelPrincipal
                    ? Gradient("#202A2E", "#151B1E")
                    : Gradient("#214548", "#19383B");
                // A zero outline is raised to 1 so the new border brush becomes visible.
                if (border.BorderThickness == new Thickness(0))
                    border.BorderThickness = new Thickness(1);
                border.BorderBrush = painelPrincipal ? bordaSuave : Brush("#356064");
                border.Effect = null;
            }

            foreach (TextBlock txt in EnumerarDescendentes<TextBlock>(janela))
            {
                if (txt.Tag is string tag && tag == "TextoPretoFiltroStatus")
                {
                    txt.Foreground = System.Windows.Media.Brushes.Black;
                    continue;
                }

                if (EstaDentroDe<Button>(txt) || EstaDentroDe<RadioButton>(txt))
                    continue;

                // Large bold text gets the accent: size 16 or more and an OpenType weight of at
                // least 700, the value of Bold. SemiBold (600) text falls through, while ExtraBold
                // (800) qualifies.
                if (txt.FontSize >= 16 && txt.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight())
                {
                    txt.Foreground = laranjaDestaque;
                    continue;
                }

                // EhClaroOuEscuroPadrao keeps vivid colors (spread above 45) and mid luminance
                // from 80 to 120. Example: black (0, 0, 0) becomes white, a gray (100, 100, 100)
                // is kept, and a gradient foreground counts as standard and becomes white.
                if (EhClaroOuEscuroPadrao(txt.Foreground))
                    txt.Foreground = textoContrasteMaximo;
            }

            // Labels become white with no exceptions, unlike TextBlocks, which respect the tag,
            // buttons and titles.
            foreach (Label lbl in EnumerarDescendentes<Label>(janela))
                lbl.Foreground = textoContrasteMaximo;

            foreach (Control controle in EnumerarDescendentes<Control>(janela))
            {
                switch (controle)
                {
                    case TextBox txt:
                        // The fields use a light background with dark text and caret.
                        // The orange selection comes with white selected text.
                        txt.Background = fundoTextoClaro;
                        txt.Foreground = textoEscuro;
                        txt.BorderBrush = cinzaClaro;
                        txt.CaretBrush = textoEscuro;
                        txt.SelectionBrush = laranjaDestaque;
                        txt.SelectionTextBrush = System.Windows.Media.Brushes.White;
                        break;

                    case PasswordBox txt:
                        txt.Background = fundoTextoClaro;
                        txt.Foreground = textoEscuro;
                        txt.BorderBrush = cinzaClaro;
                        txt.CaretBrush = textoEscuro;
                        txt.SelectionBrush = laranjaDestaque;
                        txt.SelectionTextBrush = System.Windows.Media.Brushes.White;
                        break;

                    case ComboBox combo:
                        AplicarVisualComboBoxNeon(combo);
                        break;

                    case DatePicker datePicker:
                        AplicarVisualDatePicker(datePicker);
                        break;

                    case CheckBox check:
                        check.Foreground = textoContrasteMaximo;
                        break;

                    case RadioButton radio:
                        radio.Foreground = textoContrasteMaximo;
                        break;

                    // ListView is listed before ListBox; since a ListView is also a ListBox, the
                    // order decides which arm it takes, though both arms set the same values. The
                    // resource keys change the selection colors for templates that read the system
                    // highlight brushes.
                    case ListView lista:
                        lista.Background = fundoPadraoBotaoEscuro;
                        lista.Foreground = textoClaro;
                        lista.BorderBrush = bordaSuave;
                        lista.Resources[SystemColors.HighlightBrushKey] = Brush("#365F62");
                        lista.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
                        break;

                    case ListBox lista:
                        lista.Background = fundoPadraoBotaoEscuro;
                        lista.Foreground = textoClaro;
                        lista.BorderBrush = bordaSuave;
                        lista.Resources[SystemColors.HighlightBrushKey] = Brush("#365F62");
                        lista.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
                        break;

                    case TabControl abas:
                        abas.Background = fundoMuitoEscuro;
                        abas.Foreground = textoClaro;
                        abas.BorderBrush = bordaSuave;
                        break;

                    case TabItem abaItem:
                        abaItem.Background = fundoPadraoBotaoEscuro;
                        abaItem.Foreground = textoClaro;
                        abaItem.BorderBrush = bordaSuave;
                        break;

                    case GroupBox grupo:
                        grupo.Background = borda;
                        grupo.Foreground = textoClaro;
                        grupo.BorderBrush = Brush("#356064");
                        break;

                    // First, a button whose background is transparent, a light gray per
                    // EhCorCinzaOuApagada, or which is disabled, gets an action color from its
                    // name, content and tooltip. Then both disabled and enabled buttons get a
                    // visible outline, a border darker than a solid background and a soft shadow.
                    // Finally, AplicarEstadoAcesoBotao takes over the hover and press looks.
                    case Button btn:
                        Brush? corPadraoDaAcao = ObterCorPadraoDoBotao(btn);
                        // The null check applies to the whole parenthesized group, so without an
                        // action color the background is never replaced here.
                        if (corPadraoDaAcao != null &&
                            (EhTransparente(btn.Background) || EhCorCinzaOuApagada(btn.Background) || !btn.IsEnabled))
                        {
                            btn.Background = corPadraoDaAcao;
                        }

                        if (!btn.IsEnabled)
                        {
                            // A transparent background can remain at this point only when no
                            // action color was found, so the gradient is the fallback.
                            if (EhTransparente(btn.Background))
                                btn.Background = corPadraoDaAcao ?? Gradient("#303B40", "#252F34");
                            btn.Foreground = textoClaro;
                            if (btn.BorderThickness == new Thickness(0))
                                btn.BorderThickness = new Thickness(1);
                            btn.BorderBrush = EscurecerBorda(btn.Background, bordaSuave);
                            // Opacity is forced to 1, so the disabled look comes only from the
                            // colors AtualizarEstadoAcesoBotao chooses.
                            btn.Opacity = 1;
                            btn.Effect = new DropShadowEffect
                            {
                                Color = System.Windows.Media.Colors.Black,
                                Opacity = 0.14,
                                BlurRadius = 9,
                                ShadowDepth = 2
                            };
                            AplicarEstadoAcesoBotao(btn);
                        }
                        else
                        {
                            if (EhTransparente(btn.Background))
                            {
                                btn.Background = corPadraoDaAcao ?? Gradient("#303B40", "#252F34");
                                btn.Foreground = textoClaro;
                                if (btn.BorderThickness == new Thickness(0))
                                    btn.BorderThickness = new Thickness(1);
                            }
                            else if (!EhClaro(btn.Background))
                            {
                                btn.Foreground = textoClaro;
                            }
                            else if (EhClaro(btn.Background) && EhClaroOuEscuroPadrao(btn.Foreground))
                            {
                                btn.Foreground = textoEscuro;
                            }

                            if (btn.BorderThickness == new Thickness(0))
                                btn.BorderThickness = new Thickness(1);
                            // EscurecerBorda darkens only solid brushes; gradient backgrounds get
                            // bordaSuave.
                            btn.BorderBrush = EscurecerBorda(btn.Background, bordaSuave);
                            btn.Effect = new DropShadowEffect
                            {
                                Color = System.Windows.Media.Colors.Black,
                                Opacity = 0.08,
                                BlurRadius = 7,
                                ShadowDepth = 1
                            };
                            AplicarEstadoAcesoBotao(btn);
                        }
                        break;
                }
            }

            // DataGrids have no arm in the switch above and are styled here by their own loop.
            foreach (DataGrid grid in EnumerarDescendentes<DataGrid>(janela))
                AplicarDataGridNeon(grid);
        }

        /// <summary>
        /// The tag "IgnorarTemaNeon", in any case, opts a ComboBox out entirely. On the first
        /// visit, the current template is saved, a flag is set and the IsEnabledChanged handler is
        /// attached. Every visit then makes sure the dropdown item style exists and refreshes the
        /// enabled or disabled look.
        /// </summary>
        private static void AplicarVisualComboBoxNeon(ComboBox comboBox)
        {
            if (comboBox.Tag is string tagIgnorada &&
                tagIgnorada.Equals("IgnorarTemaNeon", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (comboBox.GetValue(ComboBoxVisualNeonAplicadoProperty) is not bool jaAplicado || !jaAplicado)
            {
                // The template in effect now, before any swap, is what gets saved, so re-enabling
                // can restore it.
                comboBox.ApplyTemplate();
                if (comboBox.Template is not null)
                    comboBox.SetValue(ComboBoxTemplateOriginalProperty, comboBox.Template);

                comboBox.SetValue(ComboBoxVisualNeonAplicadoProperty, true);
                comboBox.IsEnabledChanged += ComboBoxNeon_IsEnabledChanged;
            }

            AplicarListaComboBoxNeon(comboBox);
            AtualizarEstadoVisualComboBoxNeon(comboBox);
        }

        /// <summary>
        /// Installs, once per ComboBox, an item container style derived from the current
        /// ItemContainerStyle or the implicit ComboBoxItem style, so their setters still apply, and
        /// adds padding, stretch and colors. The selected trigger is added before the highlighted
        /// one; when both hold, the later trigger wins, so the item under the pointer shows
        /// destaqueNeutro.
        /// </summary>
        private static void AplicarListaComboBoxNeon(ComboBox comboBox)
        {
            if (comboBox.GetValue(ComboBoxItensNeonAplicadoProperty) is bool jaAplicado && jaAplicado)
                return;

            var fundoLista = Brush("#183034");
            var textoPadrao = Brush("#E7EDEE");
            var destaqueNeutro = Brush("#234E53");
            var textoSelecionado = System.Windows.Media.Brushes.White;
            // The as operator binds tighter than ??, so a found resource that isn't a Style
            // becomes null and a plain style is created instead.
            var estiloBase = comboBox.ItemContainerStyle ?? comboBox.TryFindResource(typeof(ComboBoxItem)) as Style;

            var itemStyle = estiloBase is not null
                ? new Style(typeof(ComboBoxItem), estiloBase)
                : new Style(typeof(ComboBoxItem));

            itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, fundoLista));
            itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, textoPadrao));
            itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            itemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));

            itemStyle.Triggers.Add(new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brush("#F18420")),
                    new Setter(Control.ForegroundProperty, Brush("#111827"))
                }
            });

            itemStyle.Triggers.Add(new Trigger
            {
                Property = ComboBoxItem.IsHighlightedProperty,
                Value = true,
                Setters =
                {
                    new Setter(Control.BackgroundProperty, destaqueNeutro),
                    new Setter(Control.ForegroundProperty, textoSelecionado)
                }
            });

            comboBox.ItemContainerStyle = itemStyle;
            // These system color keys are overridden in the ComboBox's resources, so templates
            // that read the system brushes use the same palette.
            comboBox.Resources[SystemColors.WindowBrushKey] = fundoLista;
            comboBox.Resources[SystemColors.WindowTextBrushKey] = textoPadrao;
            comboBox.Resources[SystemColors.HighlightBrushKey] = destaqueNeutro;
            comboBox.Resources[SystemColors.HighlightTextBrushKey] = textoSelecionado;
            comboBox.SetValue(ComboBoxItensNeonAplicadoProperty, true);
        }

        /// <summary>
        /// The handler stays attached after a theme change, so it checks the theme before
        /// repainting; in the default theme the combo is left as it is.
        /// </summary>
        private static void ComboBoxNeon_IsEnabledChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && TemaNeonAtivo())
                AtualizarEstadoVisualComboBoxNeon(comboBox);
        }

        /// <summary>
        /// When enabled, the saved template is restored, or the local template is cleared so styles
        /// supply one again. When disabled, the fixed template from
        /// ObterTemplateComboBoxDesabilitadoNeon is used, and opacity 1 keeps it from being dimmed.
        /// Only the background differs by state; text and border are the same in both.
        /// </summary>
        private static void AtualizarEstadoVisualComboBoxNeon(ComboBox comboBox)
        {
            if (comboBox.IsEnabled)
            {
                if (comboBox.GetValue(ComboBoxTemplateOriginalProperty) is ControlTemplate template)
                    comboBox.Template = template;
                else
                    comboBox.ClearValue(Control.TemplateProperty);
            }
            else
            {
                comboBox.Template = ObterTemplateComboBoxDesabilitadoNeon();
            }

            comboBox.Background = comboBox.IsEnabled
                ? Brush("#F4F7F6")
                : Brush("#AEB7BA");
            comboBox.Foreground = Brush("#192226");
            comboBox.BorderBrush = Brush("#718085");
            comboBox.Opacity = 1;
        }

        /// <summary>
        /// Template used only while disabled: a Border bound to the control's brushes and
        /// thickness, holding the selected item's content on the left and a fixed glyph on the
        /// right. It has no toggle button or popup, so the list cannot be opened from it. It is
        /// built once and cached in comboBoxDesabilitadoNeonTemplate.
        /// </summary>
        private static ControlTemplate ObterTemplateComboBoxDesabilitadoNeon()
        {
            if (comboBoxDesabilitadoNeonTemplate != null)
                return comboBoxDesabilitadoNeonTemplate;

            var template = new ControlTemplate(typeof(ComboBox));
            var borda = new FrameworkElementFactory(typeof(Border));
            borda.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borda.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borda.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));

            var grade = new FrameworkElementFactory(typeof(Grid));
            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            conteudo.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
            conteudo.SetValue(ContentPresenter.ContentTemplateSelectorProperty, new TemplateBindingExtension(ItemsControl.ItemTemplateSelectorProperty));
            conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The 28-unit right margin keeps long content from running under the glyph, which sits
            // 9 units from the right edge.
            conteudo.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 28, 0));

            var caixaDireita = new FrameworkElementFactory(typeof(TextBlock));
            caixaDireita.SetValue(TextBlock.TextProperty, "\uE70D");
            caixaDireita.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe MDL2 Assets"));
            caixaDireita.SetValue(TextBlock.FontSizeProperty, 10.0);
            caixaDireita.SetValue(TextBlock.ForegroundProperty, Brush("#475569"));
            caixaDireita.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            caixaDireita.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            caixaDireita.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 9, 0));

            grade.AppendChild(conteudo);
            grade.AppendChild(caixaDireita);
            borda.AppendChild(grade);
            template.VisualTree = borda;

            comboBoxDesabilitadoNeonTemplate = template;
            return template;
        }

        /// <summary>
        /// Public neon styling for one grid, also used at the end of AplicarTemaNeonGenerico. It
        /// replaces the header style, hides vertical grid lines and raises the font size to at
        /// least 12.5, keeping larger sizes. Both active and inactive selection keys are set, so a
        /// selected row stays visible after the grid loses focus.
        /// </summary>
        public static void AplicarDataGridNeon(DataGrid grid)
        {
            var fundoDados = Brush("#26343A");
            var fundoAlternado = Brush("#223036");
            var fundoCabecalho = Brush("#20292D");
            var borda = Brush("#415159");
            var textoPadrao = Brush("#EAF0F0");
            var textoCabecalho = Brush("#D5DEDF");

            grid.Background = fundoDados;
            grid.Foreground = textoPadrao;
            grid.RowBackground = fundoDados;
            grid.AlternatingRowBackground = fundoAlternado;
            grid.BorderBrush = borda;
            grid.HorizontalGridLinesBrush = Brush("#3B494F");
            grid.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;
            grid.FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato");
            grid.FontSize = Math.Max(grid.FontSize, 12.5);
            grid.Resources[SystemColors.HighlightBrushKey] = Brush("#365F62");
            grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brush("#304F52");
            grid.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
            grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = System.Windows.Media.Brushes.White;

            grid.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, fundoCabecalho),
                    new Setter(Control.ForegroundProperty, textoCabecalho),
                    new Setter(Control.FontWeightProperty, FontWeights.Bold),
                    new Setter(Control.BorderBrushProperty, borda),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(System.Windows.Controls.Primitives.DataGridColumnHeader.SeparatorVisibilityProperty, Visibility.Collapsed),
                    new Setter(Control.PaddingProperty, new Thickness(7, 5, 7, 5)),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
                }
            };
        }

        /// <summary>
        /// Parses "#RRGGBB" or "#AARRGGBB" through BrushConverter, which throws for text it cannot
        /// parse. Each call returns a new brush, so restyling one element never changes another.
        /// For the same reason, reference comparisons such as with Brushes.Transparent never match
        /// these brushes.
        /// </summary>
        public static SolidColorBrush Brush(string hex) =>
            (SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;

        /// <summary>
        /// Gives a DatePicker light field colors and an implicit style for its inner
        /// DatePickerTextBox. The style is stored in the picker's resources under that type, so the
        /// template's text box picks it up. Handlers are attached once, and the inner text box is
        /// repainted immediately and again after pending input work.
        /// </summary>
        public static void AplicarVisualDatePicker(DatePicker datePicker)
        {
            var fundoCampo = Brush("#FFFFFF");
            var borda = Brush("#D1D5DB");
            var textoEscuro = Brush("#111827");
            var selecao = Brush("#BFDBFE");

            datePicker.Background = fundoCampo;
            datePicker.Foreground = textoEscuro;
            datePicker.BorderBrush = borda;

            datePicker.Resources[typeof(System.Windows.Controls.Primitives.DatePickerTextBox)] = new Style(typeof(System.Windows.Controls.Primitives.DatePickerTextBox))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, fundoCampo),
                    new Setter(Control.ForegroundProperty, textoEscuro),
                    new Setter(Control.BorderBrushProperty, borda),
                    new Setter(System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, textoEscuro),
                    new Setter(System.Windows.Controls.Primitives.TextBoxBase.SelectionBrushProperty, selecao),
                    new Setter(System.Windows.Controls.Primitives.TextBoxBase.SelectionTextBrushProperty, textoEscuro)
                }
            };

            if (datePicker.GetValue(DatePickerVisualAplicadoProperty) is not bool jaAplicado || !jaAplicado)
            {
                datePicker.SetValue(DatePickerVisualAplicadoProperty, true);
                datePicker.Loaded += DatePicker_AtualizarTextoInterno;
                datePicker.GotFocus += DatePicker_AtualizarTextoInterno;
                datePicker.LostFocus += DatePicker_AtualizarTextoInterno;
                datePicker.GotKeyboardFocus += DatePicker_AtualizarTextoInterno;
                datePicker.LostKeyboardFocus += DatePicker_AtualizarTextoInterno;
                datePicker.CalendarOpened += DatePicker_AtualizarTextoInterno;
                datePicker.CalendarClosed += DatePicker_AtualizarTextoInterno;
                datePicker.SelectedDateChanged += DatePicker_AtualizarTextoInterno;
                // These lambdas capture the picker and cannot be detached, which is why the flag
                // above guards them.
                datePicker.PreviewMouseDown += (_, _) => AgendarAtualizacaoDatePicker(datePicker);
                datePicker.PreviewMouseUp += (_, _) => AgendarAtualizacaoDatePicker(datePicker);
                datePicker.KeyUp += (_, _) => AgendarAtualizacaoDatePicker(datePicker);
            }

            AtualizarTextoInternoDatePicker(datePicker);
            AgendarAtualizacaoDatePicker(datePicker);
        }

        /// <summary>
        /// Taking EventArgs lets one method group serve the routed, keyboard-focus, calendar and
        /// selection events, since every argument type there derives from EventArgs.
        /// </summary>
        private static void DatePicker_AtualizarTextoInterno(object? sender, EventArgs e)
        {
            if (sender is DatePicker datePicker)
                AtualizarTextoInternoDatePicker(datePicker);
        }

        /// <summary>
        /// Input priority is below Normal, Loaded and Render, so the update runs after the picker
        /// has finished its own handling of the current event, including any text it rewrites.
        /// </summary>
        private static void AgendarAtualizacaoDatePicker(DatePicker datePicker)
        {
            datePicker.Dispatcher.BeginInvoke(
                () => AtualizarTextoInternoDatePicker(datePicker),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Repaints every TextBox in the picker, starting with the template part named PART_TextBox
        /// and adding, without duplicates, any other TextBox found in its visual tree. Each text
        /// box gets its handlers once. Its text is rewritten from SelectedDate when it is not being
        /// typed in, and the caret moves to the end while it has keyboard focus.
        /// </summary>
        private static void AtualizarTextoInternoDatePicker(DatePicker datePicker)
        {
            // ApplyTemplate makes sure the template's parts exist before FindName looks for them.
            datePicker.ApplyTemplate();

            var fundoCampo = Brush("#FFFFFF");
            var borda = Brush("#D1D5DB");
            var textoEscuro = Brush("#111827");
            var selecao = Brush("#BFDBFE");
            var candidatos = new List<TextBox>();

            if (datePicker.Template.FindName("PART_TextBox", datePicker) is TextBox textBoxPrincipal)
                candidatos.Add(textBoxPrincipal);

            foreach (TextBox campo in EnumerarDescendentes<TextBox>(datePicker))
            {
                if (!candidatos.Contains(campo))
                    candidatos.Add(campo);
            }

            foreach (TextBox campo in candidatos)
            {
                campo.Background = fundoCampo;
                campo.Foreground = textoEscuro;
                campo.CaretBrush = textoEscuro;
                campo.BorderBrush = borda;
                campo.SelectionBrush = selecao;
                campo.SelectionTextBrush = textoEscuro;

                // An unset value reads as null, which is not a DatePicker, so handlers are
                // attached on the first visit only.
                if (campo.GetValue(DatePickerTextBoxVisualAplicadoProperty) is not DatePicker)
                {
                    campo.SetValue(DatePickerTextBoxVisualAplicadoProperty, datePicker);
                    campo.GotFocus += DatePickerTextBox_AtualizarTextoInterno;
                    campo.GotKeyboardFocus += DatePickerTextBox_AtualizarTextoInterno;
                    campo.PreviewMouseDown += DatePickerTextBox_AtualizarTextoInterno;
                    campo.PreviewMouseUp += DatePickerTextBox_AtualizarTextoInterno;
                    campo.KeyUp += DatePickerTextBox_AtualizarTextoInterno;
                }

                if (datePicker.SelectedDate.HasValue && !campo.IsKeyboardFocusWithin)
                {
                    // With a date selected and the field not being typed in, the text is rewritten
                    // as dd/MM/yyyy in pt-BR, for example 05/03/2024. The assignments happen only
                    // when the text differs, so they don't fire extra change events.
                    string textoSelecionado = datePicker.SelectedDate.Value.ToString(
                        "dd/MM/yyyy",
                        System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));

                    if (datePicker.Text != textoSelecionado)
                        datePicker.Text = textoSelecionado;

                    if (campo.Text != textoSelecionado)
                        campo.Text = textoSelecionado;
                }

                // While the picker or the field has keyboard focus, the caret goes to the end and
                // the selection collapses, so a refresh doesn't leave the text highlighted.
                if (datePicker.IsKeyboardFocusWithin || campo.IsKeyboardFocusWithin)
                {
                    // A null Text gives position 0.
                    int posicao = campo.Text?.Length ?? 0;
                    campo.CaretIndex = posicao;
                    campo.Select(posicao, 0);
                }
            }
        }

        /// <summary>
        /// Text box events only queue an update of the picker stored on the box, so the update runs
        /// after the box finishes handling the event.
        /// </summary>
        private static void DatePickerTextBox_AtualizarTextoInterno(object? sender, EventArgs e)
        {
            if (sender is TextBox campo &&
                campo.GetValue(DatePickerTextBoxVisualAplicadoProperty) is DatePicker datePicker)
            {
                AgendarAtualizacaoDatePicker(datePicker);
            }
        }

        /// <summary>
        /// The 90-degree angle runs the gradient from top (inicio) to bottom (fim).
        /// </summary>
        public static LinearGradientBrush Gradient(string inicio, string fim) =>
            new(Brush(inicio).Color, Brush(fim).Color, 90);

        /// <summary>
        /// Prepares a button for its hover, press, focus and disabled looks; null or opted-out
        /// buttons are skipped. In both themes the native template may be replaced, and in neon
        /// some green backgrounds and borders are darkened first. The base palette is then
        /// snapshotted, input handlers are attached once, and the current state is painted.
        /// </summary>
        public static void AplicarEstadoAcesoBotao(Button? botao)
        {
            if (botao == null || botao.GetValue(BotaoEstadoVisualProprioProperty) is bool estadoProprio && estadoProprio)
                return;

            if (TemaNeonAtivo())
            {
                GarantirTemplateBotaoSemHoverNativo(botao);
                botao.Background = EscurecerVerdeAcaoPremium(botao.Background);
                botao.BorderBrush = EscurecerVerdeAcaoPremium(botao.BorderBrush);
            }
            else
            {
                GarantirTemplateBotaoSemHoverNativo(botao);
            }

            // Example: a button themed while enabled stores its colors. If it is themed again
            // while disabled, its Background is already the disabled mix, so the existing snapshot
            // is kept, and re-enabling restores the real colors.
            if (botao.IsEnabled || botao.GetValue(BotaoBaseBackgroundProperty) is not System.Windows.Media.Brush)
            {
                botao.SetValue(BotaoBaseBackgroundProperty, botao.Background);
                botao.SetValue(BotaoBaseBorderProperty, botao.BorderBrush);
                botao.SetValue(BotaoBaseForegroundProperty, botao.Foreground);
            }

            if (botao.GetValue(BotaoEstadoAcesoAplicadoProperty) is not bool jaAplicado || !jaAplicado)
            {
                botao.SetValue(BotaoEstadoAcesoAplicadoProperty, true);
                botao.MouseEnter += BotaoInterativo_AtualizarEstado;
                botao.MouseLeave += BotaoInterativo_AtualizarEstado;
                botao.GotFocus += BotaoInterativo_AtualizarEstado;
                botao.LostFocus += BotaoInterativo_AtualizarEstado;
                botao.GotKeyboardFocus += BotaoInterativo_AtualizarEstado;
                botao.LostKeyboardFocus += BotaoInterativo_AtualizarEstado;
                botao.PreviewMouseDown += BotaoInterativo_AtualizarEstado;
                botao.PreviewMouseUp += BotaoInterativo_AtualizarEstado;
                botao.IsEnabledChanged += BotaoInterativo_IsEnabledChanged;
            }

            // Painting now, rather than waiting for an event, makes the disabled mix or the
            // resting shadow appear at once.
            AtualizarEstadoAcesoBotao(botao);
        }

        /// <summary>
        /// Replaces only templates that come from the control's default theme style, so templates
        /// set locally, or by an explicit or implicit style, stay. Once an original has been saved,
        /// the swap repeats on later calls even though the template's source is then local.
        /// </summary>
        private static void GarantirTemplateBotaoSemHoverNativo(Button botao)
        {
            var origemTemplate = DependencyPropertyHelper.GetValueSource(botao, Control.TemplateProperty);
            bool templateOriginalGuardado = botao.GetValue(BotaoTemplateOriginalProperty) is ControlTemplate;
            if (!templateOriginalGuardado && origemTemplate.BaseValueSource != BaseValueSource.DefaultStyle)
                return;

            if (!templateOriginalGuardado)
                botao.SetValue(BotaoTemplateOriginalProperty, botao.Template);

            botao.Template = ObterTemplateBotaoTemaPadrao();
        }

        /// <summary>
        /// A Border with corner radius 8, bound to the button's background, border, thickness and
        /// padding, holding a ContentPresenter that follows the content alignment properties and
        /// recognizes access keys. It has no triggers, so every hover and press look comes from
        /// AtualizarEstadoAcesoBotao. It is built once and cached.
        /// </summary>
        private static ControlTemplate ObterTemplateBotaoTemaPadrao()
        {
            if (botaoTemaPadraoTemplate != null)
                return botaoTemaPadraoTemplate;

            var template = new ControlTemplate(typeof(Button));
            var borda = new FrameworkElementFactory(typeof(Border));
            borda.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borda.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borda.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borda.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            borda.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            conteudo.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            borda.AppendChild(conteudo);
            template.VisualTree = borda;

            botaoTemaPadraoTemplate = template;
            return template;
        }

        /// <summary>
        /// Public way to reset a button's base palette after changing its colors in code. Unlike
        /// the snapshot in AplicarEstadoAcesoBotao, it writes even while the button is disabled.
        /// </summary>
        public static void RegistrarPaletaBaseBotao(Button? botao)
        {
            if (botao == null)
                return;

            botao.SetValue(BotaoBaseBackgroundProperty, botao.Background);
            botao.SetValue(BotaoBaseBorderProperty, botao.BorderBrush);
            botao.SetValue(BotaoBaseForegroundProperty, botao.Foreground);
        }

        /// <summary>
        /// Swaps five specific opaque colors for darker ones and returns other solid brushes
        /// unchanged. Color.ToString gives "#AARRGGBB" in uppercase, so a brush built from
        /// "#10B981" reads "#FF10B981" and matches the first case; the same color with alpha below
        /// FF does not. Gradients are copied with each stop mapped the same way, and null becomes
        /// Transparent.
        /// </summary>
        private static Brush EscurecerVerdeAcaoPremium(Brush? brush)
        {
            if (brush is SolidColorBrush solido)
            {
                return solido.Color.ToString().ToUpperInvariant() switch
                {
                    "#FF10B981" => Brush("#047857"),
                    "#FF059669" => Brush("#065F46"),
                    "#FF7ADCAD" => Brush("#0F766E"),
                    "#FF22C55E" => Brush("#15803D"),
                    "#FF14B8A6" => Brush("#0F766E"),
                    _ => brush!
                };
            }

            if (brush is LinearGradientBrush gradiente)
            {
                // Working on a clone leaves the original gradient, which may be frozen or shared,
                // untouched.
                var copia = gradiente.CloneCurrentValue();
                for (int i = 0; i < copia.GradientStops.Count; i++)
                {
                    var parada = copia.GradientStops[i];
                    // Passing a temporary solid brush reuses the mapping above; stops that don't
                    // match get their own color back.
                    if (EscurecerVerdeAcaoPremium(new SolidColorBrush(parada.Color)) is SolidColorBrush corEscura)
                        parada.Color = corEscura.Color;
                }

                return copia;
            }

            return brush ?? System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Deferred because events such as PreviewMouseDown arrive before IsPressed and IsMouseOver
        /// take their new values; the queued work reads the settled state.
        /// </summary>
        private static void BotaoInterativo_AtualizarEstado(object? sender, EventArgs e)
        {
            if (sender is Button botao)
            {
                botao.Dispatcher.BeginInvoke(() => AtualizarEstadoAcesoBotao(botao));
            }
        }

        private static void BotaoInterativo_IsEnabledChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Button botao)
            {
                botao.Dispatcher.BeginInvoke(() => AtualizarEstadoAcesoBotao(botao));
            }
        }

        /// <summary>
        /// Paints the current state from the snapshot. When disabled, a solid color is taken from
        /// the base (a gradient gives its last stop, anything else gives SlateGray) and mixed
        /// toward a dark slate in neon; the text color follows the resulting lightness. When
        /// enabled, pressed intensifies the base, hover darkens it by 8%, and otherwise the base
        /// itself is used; scale, offset and shadow follow the state. The "TEXTO_PRETO" tag forces
        /// black text in every state.
        /// </summary>
        private static void AtualizarEstadoAcesoBotao(Button botao)
        {
            if (botao.GetValue(BotaoEstadoVisualProprioProperty) is bool estadoProprio && estadoProprio)
                return;

            var corBase = botao.GetValue(BotaoBaseBackgroundProperty) as Brush ?? botao.Background;
            // The border falls back to the current border and then to the background, so a button
            // without a border brush gets one matching its fill.
            var bordaBase = botao.GetValue(BotaoBaseBorderProperty) as Brush ?? botao.BorderBrush ?? corBase;
            var textoPretoForcado = string.Equals(
                botao.Tag?.ToString(),
                "TEXTO_PRETO",
                StringComparison.OrdinalIgnoreCase);
            var textoBase = textoPretoForcado
                ? System.Windows.Media.Brushes.Black
                : botao.GetValue(BotaoBaseForegroundProperty) as Brush ?? botao.Foreground;

            if (!botao.IsEnabled)
            {
                var corDesabilitada = ObterCorDoBrush(corBase, System.Windows.Media.Colors.SlateGray);
                bool temaNeonAtivo = TemaNeonAtivo();
                // Neon example: base (4, 120, 87) mixed 30% toward (30, 41, 59) gives 4 + 26 × 0.3
                // = 11.8 → 12, 120 − 79 × 0.3 = 96.3 → 96 and 87 − 28 × 0.3 = 78.6 → 79, so (12,
                // 96, 79).
                botao.Background = new SolidColorBrush(temaNeonAtivo
                    ? MisturarCores(corDesabilitada, System.Windows.Media.Color.FromRgb(30, 41, 59), 0.30)
                    : corDesabilitada);
                botao.BorderBrush = new SolidColorBrush(temaNeonAtivo
                    ? MisturarCores(corDesabilitada, System.Windows.Media.Color.FromRgb(71, 85, 105), 0.24)
                    : MisturarCores(corDesabilitada, System.Windows.Media.Colors.Black, 0.12));
                // EhClaro tests the new solid background: above luminance 185 the text takes the
                // gray brush, otherwise white.
                botao.Foreground = textoPretoForcado
                    ? System.Windows.Media.Brushes.Black
                    : (EhClaro(botao.Background) ? Brush("#667085") : System.Windows.Media.Brushes.White);
                botao.Opacity = 1;
                botao.Cursor = System.Windows.Input.Cursors.Arrow;
                SincronizarCorConteudoBotao(botao);
                // Resets the scale and offset that a press or hover may have left.
                AplicarPosicaoPressionada(botao, pressionado: false);
                botao.Effect = new DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Opacity = 0.08,
                    BlurRadius = 5,
                    ShadowDepth = 1
                };
                return;
            }

            bool pressionada = botao.IsPressed;
            bool emHover = botao.IsMouseOver && !pressionada;
            // temFoco includes pressed and hover, but those states are tested first in the shadow
            // chains, so in practice it adds only keyboard focus.
            bool temFoco = pressionada || botao.IsMouseOver || botao.IsFocused || botao.IsKeyboardFocused ||
                botao.IsKeyboardFocusWithin;
            botao.Background = pressionada
                ? IntensificarBrush(corBase)
                : emHover
                    ? EscurecerBrushHover(corBase)
                    : corBase;
            botao.BorderBrush = pressionada
                ? IntensificarBrush(bordaBase)
                : emHover
                    ? EscurecerBrushHover(bordaBase)
                    : bordaBase;
            botao.Foreground = textoBase;
            botao.Opacity = 1;
            botao.Cursor = System.Windows.Input.Cursors.Hand;
            SincronizarCorConteudoBotao(botao);
            AplicarPosicaoPressionada(botao, pressionada, emHover);
            bool neonAtivo = TemaNeonAtivo();
            // Shadow by state, checked in order. Pressed: opacity 0.16, blur 5, depth 0. Hover:
            // 0.30 and 15 in neon, or 0.24 and 13 otherwise, depth 4. Focus: 0.18 and 9, depth 2.
            // Resting: 0.12 and 7, depth 2. In neon the shadow takes the base color; the default
            // theme uses black.
            botao.Effect = new DropShadowEffect
            {
                Color = neonAtivo
                    ? ObterCorDoBrush(corBase, System.Windows.Media.Colors.Black)
                    : System.Windows.Media.Colors.Black,
                Opacity = pressionada ? 0.16 : emHover ? (neonAtivo ? 0.30 : 0.24) :
                    temFoco ? 0.18 : 0.12,
                BlurRadius = pressionada ? 5 : emHover ? (neonAtivo ? 15 : 13) :
                    temFoco ? 9 : 7,
                ShadowDepth = pressionada ? 0 : emHover ? 4 : 2
            };
        }

        /// <summary>
        /// Pushes the button's foreground to a TextBlock used directly as content and to every
        /// TextBlock in the button's visual tree, including their Runs, since a Run with its own
        /// Foreground ignores the inherited one. A TextBlock reached both ways simply gets the same
        /// brush twice.
        /// </summary>
        private static void SincronizarCorConteudoBotao(Button botao)
        {
            if (botao.Content is TextBlock textoPrincipal)
            {
                textoPrincipal.Foreground = botao.Foreground;
                foreach (System.Windows.Documents.Run parte in textoPrincipal.Inlines.OfType<System.Windows.Documents.Run>())
                    parte.Foreground = botao.Foreground;
            }

            foreach (TextBlock texto in EnumerarDescendentes<TextBlock>(botao))
            {
                texto.Foreground = botao.Foreground;
                foreach (System.Windows.Documents.Run parte in texto.Inlines.OfType<System.Windows.Documents.Run>())
                    parte.Foreground = botao.Foreground;
            }
        }

        /// <summary>
        /// Linear mix per channel, alpha included: start + (end − start) × ratio, with the ratio
        /// clamped to 0..1. Math.Round rounds halves to even. Example: a channel of 100 mixed
        /// toward 0 at 0.08 gives 92.
        /// </summary>
        private static System.Windows.Media.Color MisturarCores(
            System.Windows.Media.Color origem,
            System.Windows.Media.Color destino,
            double proporcaoDestino)
        {
            double proporcao = Math.Clamp(proporcaoDestino, 0, 1);
            byte Misturar(byte inicio, byte fim) =>
                (byte)Math.Round(inicio + (fim - inicio) * proporcao);

            return System.Windows.Media.Color.FromArgb(
                Misturar(origem.A, destino.A),
                Misturar(origem.R, destino.R),
                Misturar(origem.G, destino.G),
                Misturar(origem.B, destino.B));
        }

        /// <summary>
        /// Pressed scales to 98% and moves 1 unit down; hover scales to 101% and moves 1 unit up;
        /// otherwise the transform is identity. A new TransformGroup replaces any RenderTransform
        /// the button had.
        /// </summary>
        private static void AplicarPosicaoPressionada(
            Button botao,
            bool pressionado,
            bool emHover = false)
        {
            // Centering the origin keeps the scaling symmetric around the middle of the button.
            botao.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            botao.RenderTransform = new TransformGroup
            {
                Children =
                {
                    new ScaleTransform(
                        pressionado ? 0.98 : emHover ? 1.01 : 1,
                        pressionado ? 0.98 : emHover ? 1.01 : 1),
                    new TranslateTransform(0, pressionado ? 1 : emHover ? -1 : 0)
                }
            };
        }

        /// <summary>
        /// Mixes 8% toward black. Because black's alpha is 255, alpha rises too: a color with alpha
        /// 0 ends at 20. Gradients are cloned and every stop is mixed; other brush types return
        /// unchanged.
        /// </summary>
        private static Brush EscurecerBrushHover(Brush brush)
        {
            const double escurecimento = 0.08;

            if (brush is SolidColorBrush solido)
            {
                return new SolidColorBrush(MisturarCores(
                    solido.Color,
                    System.Windows.Media.Colors.Black,
                    escurecimento));
            }

            if (brush is LinearGradientBrush gradiente)
            {
                var copia = gradiente.CloneCurrentValue();
                foreach (var parada in copia.GradientStops)
                {
                    parada.Color = MisturarCores(
                        parada.Color,
                        System.Windows.Media.Colors.Black,
                        escurecimento);
                }

                return copia;
            }

            return brush;
        }

        /// <summary>
        /// Multiplies R, G and B by 0.82, or by 0.92 for colors with luminance above 230, keeping
        /// alpha. Gradients are rebuilt stop by stop into a new brush that copies the start point,
        /// end point and opacity; other brushes return unchanged.
        /// </summary>
        private static Brush IntensificarBrush(Brush brush)
        {
            if (brush is SolidColorBrush solido)
                return new SolidColorBrush(IntensificarCor(solido.Color));

            if (brush is LinearGradientBrush gradiente)
            {
                var copia = new LinearGradientBrush
                {
                    StartPoint = gradiente.StartPoint,
                    EndPoint = gradiente.EndPoint,
                    Opacity = gradiente.Opacity
                };

                foreach (var parada in gradiente.GradientStops)
                    copia.GradientStops.Add(new GradientStop(IntensificarCor(parada.Color), parada.Offset));

                return copia;
            }

            return brush;
        }

        private static System.Windows.Media.Color IntensificarCor(System.Windows.Media.Color cor)
        {
            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
            double fator = luminosidade > 230 ? 0.92 : 0.82;

            // The byte cast truncates. White (255, 255, 255) has luminance 255, so 255 × 0.92 =
            // 234.6 becomes 234. (200, 100, 50) has luminance 124.2, uses 0.82 and becomes (164,
            // 82, 41).
            return System.Windows.Media.Color.FromArgb(
                cor.A,
                (byte)Math.Max(0, Math.Min(255, cor.R * fator)),
                (byte)Math.Max(0, Math.Min(255, cor.G * fator)),
                (byte)Math.Max(0, Math.Min(255, cor.B * fator)));
        }

        /// <summary>
        /// A gradient contributes its last stop in collection order, which is not necessarily the
        /// highest offset. Null, other brush types and empty gradients give the fallback.
        /// </summary>
        private static System.Windows.Media.Color ObterCorDoBrush(
            Brush? brush,
            System.Windows.Media.Color fallback)
        {
            return brush switch
            {
                SolidColorBrush solido => solido.Color,
                LinearGradientBrush gradiente when gradiente.GradientStops.Count > 0 =>
                    gradiente.GradientStops[gradiente.GradientStops.Count - 1].Color,
                _ => fallback
            };
        }

        /// <summary>
        /// Subtracts 32 from each channel, stopping at 0, and makes the result opaque. Example:
        /// (59, 130, 246) becomes (27, 98, 214), and (20, 40, 60) becomes (0, 8, 28). Non-solid
        /// brushes return the fallback.
        /// </summary>
        private static SolidColorBrush EscurecerBorda(Brush? brush, SolidColorBrush fallback)
        {
            if (brush is not SolidColorBrush solido)
                return fallback;

            var cor = solido.Color;
            byte r = (byte)Math.Max(0, cor.R - 32);
            byte g = (byte)Math.Max(0, cor.G - 32);
            byte b = (byte)Math.Max(0, cor.B - 32);
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        }

        /// <summary>
        /// Chooses an action color from keywords in the button's name, content text and tooltip,
        /// normalized to uppercase without accents. Groups are tried in order, matching by
        /// substring, and the first hit wins: "btnSalvarNovo" contains both SALVAR and NOVO and
        /// gets the third group's color. With no keyword the method returns null, and the caller
        /// keeps the background.
        /// </summary>
        private static Brush? ObterCorPadraoDoBotao(Button button)
        {
            // A null name or tooltip interpolates as empty text; a tooltip that is not a string
            // contributes its ToString text.
            string textoBotao = NormalizarTexto(
                $"{button.Name} {ExtrairTexto(button.Content)} {button.ToolTip}");

            if (ContemAcao(textoBotao, "EXCLUIR", "DELETAR", "REMOVER", "CANCELAR", "SAIR", "FECHAR"))
                return Brush("#EF4444");

            if (ContemAcao(textoBotao, "EDITAR", "ABATER", "MOVIMENTAR", "PAGAR"))
                return Brush("#F59E0B");

            if (ContemAcao(textoBotao, "SALVAR", "CONFIRMAR", "AUTORIZAR", "RECEBER", "ENCERRAR", "FINALIZAR", "APLICAR", "ATUALIZAR"))
                return Brush("#047857");

            if (ContemAcao(textoBotao, "HISTORICO", "FUNDOS"))
                return Brush("#8B5CF6");

            if (ContemAcao(textoBotao, "NOVO", "NOVA", "IMPRIMIR", "REIMPRIMIR", "GERAR", "BUSCAR", "PESQUISAR", "LOCALIZAR", "PDF", "CONSULTAR", "SUGERIR"))
                return Brush("#3B82F6");

            return null;
        }

        /// <summary>
        /// Collects readable text from button content. A string is used as is, a TextBlock gives
        /// its Text, and a nested ContentControl is read recursively. Any other element contributes
        /// the TextBlocks in its visual tree, joined with leading spaces, and anything else uses
        /// ToString. Null gives empty text.
        /// </summary>
        private static string ExtrairTexto(object? conteudo)
        {
            if (conteudo == null)
                return string.Empty;

            if (conteudo is string texto)
                return texto;

            if (conteudo is TextBlock textBlock)
                return textBlock.Text ?? string.Empty;

            if (conteudo is ContentControl contentControl)
                return ExtrairTexto(contentControl.Content);

            if (conteudo is DependencyObject dependencyObject)
            {
                var textos = new System.Text.StringBuilder();
                // Only TextBlocks already in the visual tree count, so content whose template
                // isn't built yet contributes nothing.
                foreach (TextBlock innerTextBlock in EnumerarDescendentes<TextBlock>(dependencyObject))
                {
                    if (!string.IsNullOrWhiteSpace(innerTextBlock.Text))
                        textos.Append(' ').Append(innerTextBlock.Text);
                }

                return textos.ToString();
            }

            return conteudo.ToString() ?? string.Empty;
        }

        private static bool ContemAcao(string texto, params string[] acoes)
        {
            foreach (string acao in acoes)
            {
                if (texto.Contains(acao, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// FormD splits accented letters into a base letter plus combining marks; the marks
        /// (NonSpacingMark) are dropped and the rest is uppercased. So "Histórico" becomes
        /// "HISTORICO" and matches the keyword. Null gives empty text.
        /// </summary>
        private static string NormalizarTexto(string? texto)
        {
            var normalizado = (texto ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD);
            var sem = new System.Text.StringBuilder(normalizado.Length);
            foreach (char letra in normalizado)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(letra) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sem.Append(char.ToUpperInvariant(letra));
            }

            return sem.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Only light, nearly colorless solids qualify. (200, 200, 200) has spread 0 and luminance
        /// 200, so true; (60, 60, 60) is too dark; (200, 180, 160) has spread 40, above the limit.
        /// Gradients return false.
        /// </summary>
        private static bool EhCorCinzaOuApagada(Brush? brush)
        {
            if (brush is not SolidColorBrush solido)
                return false;

            var cor = solido.Color;
            int maior = Math.Max(cor.R, Math.Max(cor.G, cor.B));
            int menor = Math.Min(cor.R, Math.Min(cor.G, cor.B));

            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);

            // Cinza/desbotado tem baixa variação de cor e luminosidade perto da neutra.
            return (maior - menor) < 18 && luminosidade > 135;
        }

        /// <summary>
        /// Shadow depth 0 places the shadow directly under the element, so it shows as an even glow
        /// on every side.
        /// </summary>
        public static DropShadowEffect Glow(string hex, double opacidade, double blur) =>
            new()
            {
                Color = Brush(hex).Color,
                Opacity = opacidade,
                BlurRadius = blur,
                ShadowDepth = 0
            };

        /// <summary>
        /// Lazy depth-first walk of the visual tree below raiz, excluding the root itself, yielding
        /// every element of type T, including ones nested inside other matches. Elements outside
        /// the visual tree, such as the content of templates not yet applied or of closed popups,
        /// are not reached.
        /// </summary>
        public static IEnumerable<T> EnumerarDescendentes<T>(DependencyObject raiz)
            where T : DependencyObject
        {
            var total = VisualTreeHelper.GetChildrenCount(raiz);
            for (int i = 0; i < total; i++)
            {
                var filho = VisualTreeHelper.GetChild(raiz, i);
                if (filho is T item)
                    yield return item;

                foreach (var neto in EnumerarDescendentes<T>(filho))
                    yield return neto;
            }
        }

        /// <summary>
        /// Checks the element itself and then each visual parent, so EstaDentroDe&lt;Button&gt; on
        /// a Button is true.
        /// </summary>
        private static bool EstaDentroDe<T>(DependencyObject elemento)
            where T : DependencyObject
        {
            DependencyObject? atual = elemento;
            while (atual is not null)
            {
                if (atual is T)
                    return true;

                atual = VisualTreeHelper.GetParent(atual);
            }

            return false;
        }

        /// <summary>
        /// Windows kept out of the default-theme passes, matched by type, by a type name or title
        /// containing one of the listed words, or by the Tag "IgnorarTemaGenerico". Both accented
        /// and unaccented spellings are listed because OrdinalIgnoreCase does not treat accented
        /// letters as their base letters.
        /// </summary>
        private static bool DeveIgnorarTemaPadraoGenerico(Window janela)
        {
            string nomeTipo = janela.GetType().Name;
            string titulo = janela.Title ?? string.Empty;

            return janela is FrmPdv ||
                   janela is TelaPrincipal ||
                   janela is FrmPesquisaProduto ||
                   janela is FrmLogin ||
                   janela is FrmPrimeiroAcesso ||
                   janela is FrmAtualizacaoDisponivel ||
                   nomeTipo.Contains("MensagemBox", StringComparison.OrdinalIgnoreCase) ||
                   nomeTipo.Contains("Cupom", StringComparison.OrdinalIgnoreCase) ||
                   nomeTipo.Contains("Impressao", StringComparison.OrdinalIgnoreCase) ||
                   nomeTipo.Contains("Impressão", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("Cupom", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("Impressao", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("Impressão", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(janela.Tag?.ToString(), "IgnorarTemaGenerico", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every visible stop must be dark (luminance below 105) with a spread of 50 or less.
        /// Example (37, 52, 58): luminance 11.1 + 30.5 + 6.6 = 48.2 and spread 21, so true; a
        /// gradient with one bright stop is false.
        /// </summary>
        private static bool EhFundoPremiumEscuro(Brush? brush)
        {
            return CoresDoBrushAtendem(brush, cor =>
            {
                int maior = Math.Max(cor.R, Math.Max(cor.G, cor.B));
                int menor = Math.Min(cor.R, Math.Min(cor.G, cor.B));
                double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);

                // São fundos escuros/texturizados dos painéis premium antigos.
                return luminosidade < 105 && maior - menor <= 50;
            }, exigirTodas: true);
        }

        /// <summary>
        /// True when any visible stop equals one of four exact RGB triples, or when
        /// EhCorPremiumRoxa or EhVerdeNeonPremium holds. Alpha is ignored, except that fully
        /// transparent stops are skipped.
        /// </summary>
        private static bool EhCorPremiumDeBorda(Brush? brush)
        {
            return CoresDoBrushAtendem(brush, cor =>
            {
                return (cor.R == 113 && cor.G == 137 && cor.B == 138) ||
                       (cor.R == 70 && cor.G == 84 && cor.B == 90) ||
                       (cor.R == 53 && cor.G == 96 && cor.B == 100) ||
                       (cor.R == 65 && cor.G == 81 && cor.B == 89);
            }, exigirTodas: false) || EhCorPremiumRoxa(brush) || EhVerdeNeonPremium(brush);
        }

        /// <summary>
        /// True when any visible stop either equals a listed triple or passes the general rule B ≥
        /// R + 8, R ≥ G + 18 and B ≥ 105. Example (130, 100, 200): 200 ≥ 138, 130 ≥ 118 and 200 ≥
        /// 105, so true.
        /// </summary>
        private static bool EhCorPremiumRoxa(Brush? brush)
        {
            return CoresDoBrushAtendem(brush, cor =>
            {
                // São os roxos/lilás premium antigos, não roxos do tema padrão novo.
                return (cor.R == 113 && cor.G == 110 && cor.B == 181) ||
                       (cor.R == 115 && cor.G == 112 && cor.B == 182) ||
                       (cor.R == 163 && cor.G == 162 && cor.B == 188) ||
                       (cor.R == 165 && cor.G == 164 && cor.B == 189) ||
                       (cor.R == 170 && cor.G == 165 && cor.B == 242) ||
                       (cor.R == 133 && cor.G == 130 && cor.B == 177) ||
                       (cor.R == 154 && cor.G == 150 && cor.B == 233) ||
                       (cor.R == 147 && cor.G == 121 && cor.B == 183) ||
                       (cor.R == 143 && cor.G == 117 && cor.B == 175) ||
                       (cor.R == 139 && cor.G == 107 && cor.B == 208) ||
                       (cor.R == 121 && cor.G == 115 && cor.B == 201) ||
                       (cor.R == 146 && cor.G == 122 && cor.B == 178) ||
                       (cor.R == 77 && cor.G == 75 && cor.B == 119) ||
                       (cor.R == 76 && cor.G == 75 && cor.B == 118) ||
                       (cor.B >= cor.R + 8 && cor.R >= cor.G + 18 && cor.B >= 105);
            }, exigirTodas: false);
        }

        private static bool EhVerdeNeonPremium(Brush? brush)
        {
            // The general rule at the end applies only to gradients, so a solid brush must equal
            // one of the listed triples exactly. Example: a gradient stop (60, 180, 120) passes,
            // since 180 ≥ 140, 180 ≥ 90 and 180 ≥ 135.
            bool ehGradiente = brush is LinearGradientBrush;
            return CoresDoBrushAtendem(brush, cor =>
            {
                return (cor.R == 95 && cor.G == 199 && cor.B == 209) ||
                       (cor.R == 105 && cor.G == 228 && cor.B == 156) ||
                       (cor.R == 104 && cor.G == 230 && cor.B == 143) ||
                       (cor.R == 93 && cor.G == 227 && cor.B == 138) ||
                       (cor.R == 99 && cor.G == 228 && cor.B == 138) ||
                       (cor.R == 102 && cor.G == 227 && cor.B == 139) ||
                       (cor.R == 67 && cor.G == 191 && cor.B == 165) ||
                       (ehGradiente && cor.G >= 140 && cor.G >= cor.R + 30 && cor.G >= cor.B + 15);
            }, exigirTodas: false);
        }

        /// <summary>
        /// Any visible stop with R ≥ 225, G between 85 and 170, and B ≤ 70 qualifies, for example
        /// (240, 130, 30).
        /// </summary>
        private static bool EhLaranjaPremium(Brush? brush)
        {
            return CoresDoBrushAtendem(brush, cor =>
            {
                return cor.R >= 225 && cor.G >= 85 && cor.G <= 170 && cor.B <= 70;
            }, exigirTodas: false);
        }

        /// <summary>
        /// Applies a color test to a brush. For a solid brush, the result is true when alpha is
        /// above 0 and the test passes. For a gradient, fully transparent stops are skipped. With
        /// exigirTodas, the first failing stop gives false, and the result is true only if at least
        /// one visible stop was seen; without it, the first passing stop gives true. Null, other
        /// brush types and empty gradients give false.
        /// </summary>
        private static bool CoresDoBrushAtendem(
            Brush? brush,
            Func<System.Windows.Media.Color, bool> criterio,
            bool exigirTodas)
        {
            if (brush is SolidColorBrush solido)
                return solido.Color.A > 0 && criterio(solido.Color);

            if (brush is not LinearGradientBrush gradiente || gradiente.GradientStops.Count == 0)
                return false;

            bool encontrouCor = false;
            foreach (var parada in gradiente.GradientStops)
            {
                if (parada.Color.A == 0)
                    continue;

                encontrouCor = true;
                bool atende = criterio(parada.Color);
                if (exigirTodas && !atende)
                    return false;
                if (!exigirTodas && atende)
                    return true;
            }

            // Example: a gradient whose stops are all transparent returns false in both modes.
            return exigirTodas && encontrouCor;
        }

        /// <summary>
        /// Luminance 180 or more; gradients and transparent colors are excluded.
        /// </summary>
        private static bool EhTextoClaroPremium(Brush? brush)
        {
            if (brush is not SolidColorBrush solido || solido.Color.A == 0)
                return false;

            var cor = solido.Color;
            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
            return luminosidade >= 180;
        }

        /// <summary>
        /// Mid-luminance colors (80 to 220) with a spread of 48 or less; pure black and pure white
        /// fall outside.
        /// </summary>
        private static bool EhTextoCinzaFraco(Brush? brush)
        {
            if (brush is not SolidColorBrush solido || solido.Color.A == 0)
                return false;

            var cor = solido.Color;
            int maior = Math.Max(cor.R, Math.Max(cor.G, cor.B));
            int menor = Math.Min(cor.R, Math.Min(cor.G, cor.B));
            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);

            return luminosidade is >= 80 and <= 220 && maior - menor <= 48;
        }

        /// <summary>
        /// Walks the visual parents, starting with the parent, so the element's own background is
        /// ignored. The first ancestor with a visible solid background decides, where dark means
        /// luminance below 150. Gradient or transparent backgrounds are passed over and the walk
        /// continues; reaching the root without a decision gives false.
        /// </summary>
        private static bool EstaSobreFundoEscuro(DependencyObject elemento)
        {
            DependencyObject? atual = elemento;
            while (atual != null)
            {
                atual = VisualTreeHelper.GetParent(atual);
                if (atual is Border border && border.Background is SolidColorBrush fundo && fundo.Color.A > 0)
                {
                    var cor = fundo.Color;
                    double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
                    return luminosidade < 150;
                }

                if (atual is Control controle && controle.Background is SolidColorBrush corControle && corControle.Color.A > 0)
                {
                    var cor = corControle.Color;
                    double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
                    return luminosidade < 150;
                }

                if (atual is Window janelaAtual && janelaAtual.Background is SolidColorBrush corJanela && corJanela.Color.A > 0)
                {
                    var cor = corJanela.Color;
                    double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
                    return luminosidade < 150;
                }

                if (atual is Panel painel && painel.Background is SolidColorBrush corPainel && corPainel.Color.A > 0)
                {
                    var cor = corPainel.Color;
                    double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
                    return luminosidade < 150;
                }
            }

            return false;
        }

        /// <summary>
        /// Also starts at the parent. The first ancestor with any visible color, solid or gradient,
        /// decides, and the result is true only when that color passes EhFundoPetroleoPremium.
        /// </summary>
        private static bool EstaSobreFundoPetroleo(DependencyObject elemento)
        {
            DependencyObject? atual = VisualTreeHelper.GetParent(elemento);
            while (atual != null)
            {
                var fundo = atual switch
                {
                    Border border => border.Background,
                    Panel painel => painel.Background,
                    Window janelaAtual => janelaAtual.Background,
                    Control controle => controle.Background,
                    _ => null
                };

                if (EhFundoPetroleoPremium(fundo))
                    return true;

                // O primeiro fundo visível encontrado vence os pais da tela.
                if (CoresDoBrushAtendem(fundo, _ => true, exigirTodas: false))
                    return false;

                atual = VisualTreeHelper.GetParent(atual);
            }

            return false;
        }

        /// <summary>
        /// Every visible stop must have luminance below 105, with G at least 10 above R and B at
        /// least 14 above R. Example (37, 52, 58): luminance 48.2, 52 ≥ 47 and 58 ≥ 51, so true;
        /// the same color also satisfies EhFundoPremiumEscuro.
        /// </summary>
        private static bool EhFundoPetroleoPremium(Brush? brush)
        {
            return CoresDoBrushAtendem(brush, cor =>
            {
                double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
                return luminosidade < 105 && cor.G >= cor.R + 10 && cor.B >= cor.R + 14;
            }, exigirTodas: true);
        }

        /// <summary>
        /// Wider exclusion list used for the neon recolor: every window named in
        /// DeveIgnorarTemaPadraoGenerico is here too, plus many more types and two title phrases.
        /// The same matching rules apply: type, type-name or title substring, or the
        /// "IgnorarTemaGenerico" tag.
        /// </summary>
        private static bool DeveIgnorarTemaGenerico(Window janela)
        {
            string nomeTipo = janela.GetType().Name;
            string titulo = janela.Title ?? string.Empty;

            // Estas janelas têm layout próprio e não devem ser forçadas ao tema
            // genérico, porque isso altera o contraste e pode deixar textos ilegíveis.
            return janela is FrmPdv ||
                   janela is TelaPrincipal ||
                   janela is FrmProduto ||
                   janela is FrmPesquisaProduto ||
                   janela is FrmCliente ||
                   janela is FrmContasPagar ||
                   janela is FrmContasReceber ||
                   janela is FrmMovimentarEstoque ||
                   janela is FrmFiltroEstoqueBaixo ||
                   janela is FrmCest ||
                   janela is FrmRelatorioVendas ||
                   janela is FrmProdutosVendidos ||
                   janela is FrmFornecedor ||
                   janela is FrmRecebimentoMultiploFiado ||
                   janela is FrmFechamentoCaixa ||
                   janela is FrmRecursosHumanos ||
                   janela is FrmFuncionario ||
                   janela is FrmEncargosFolha ||
                   janela is FrmPontoFuncionario ||
                   janela is FrmSetup ||
                   janela is FrmUsuarios ||
                   janela is FrmConfigFiscal ||
                   janela is FrmImportarXml ||
                   janela is FrmFluxoCaixa ||
                   janela is FrmConfig ||
                   janela is FrmConciliacaoCartao ||
                   janela is FrmHistoricoFechamentos ||
                   janela is FrmDashboardOperador ||
                   janela is FrmConfigBalanca ||
                   janela is FrmBalancasIntegracao ||
                   janela is FrmConfigDesconto ||
                   janela is FrmConfigRede ||
                   janela is FrmUltimasVendas ||
                   janela is FrmCreditosCliente ||
                   janela is FrmMovimentacaoCaixa ||
                   janela is FrmLogin ||
                   janela is FrmPrimeiroAcesso ||
                   janela is FrmPagamentoCartao ||
                   janela is FrmAtualizacaoDisponivel ||
                   nomeTipo.Contains("MensagemBox", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("DADOS DA ENTREGA", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("GUARDAR PRODUTO EM CRÉDITO", StringComparison.OrdinalIgnoreCase) ||
                   nomeTipo.Contains("Cupom", StringComparison.OrdinalIgnoreCase) ||
                   nomeTipo.Contains("Impressao", StringComparison.OrdinalIgnoreCase) ||
                   nomeTipo.Contains("Impressão", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("Cupom", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("Impressao", StringComparison.OrdinalIgnoreCase) ||
                   titulo.Contains("Impressão", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(janela.Tag?.ToString(), "IgnorarTemaGenerico", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Luminance above 185; alpha is ignored, and non-solid brushes count as not light.
        /// </summary>
        private static bool EhClaro(Brush? brush)
        {
            if (brush is not SolidColorBrush solido)
                return false;

            var cor = solido.Color;
            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
            return luminosidade > 185;
        }

        /// <summary>
        /// Each channel must be 247 or more, with nonzero alpha.
        /// </summary>
        private static bool EhBrancoPuroOuQuase(Brush? brush)
        {
            if (brush is not SolidColorBrush solido)
                return false;

            var cor = solido.Color;
            return cor.A > 0 && cor.R >= 247 && cor.G >= 247 && cor.B >= 247;
        }

        /// <summary>
        /// Null and the shared Transparent brush count as neutral, while another transparent solid
        /// has alpha 0 and fails. Otherwise every channel must be at least 235, with a spread of 12
        /// or less.
        /// </summary>
        private static bool EhFundoNeutroClaro(Brush? brush)
        {
            if (brush is null || brush == System.Windows.Media.Brushes.Transparent)
                return true;

            if (brush is not SolidColorBrush solido)
                return false;

            var cor = solido.Color;
            int maior = Math.Max(cor.R, Math.Max(cor.G, cor.B));
            int menor = Math.Min(cor.R, Math.Min(cor.G, cor.B));
            return cor.A > 0 && cor.R >= 235 && cor.G >= 235 && cor.B >= 235 && maior - menor <= 12;
        }

        private static bool EhEscuro(Brush? brush)
        {
            if (brush is not SolidColorBrush solido)
                return false;

            var cor = solido.Color;
            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
            return luminosidade < 85;
        }

        /// <summary>
        /// Null, the shared Transparent instance and any solid with alpha 0 count as transparent;
        /// gradients never do, even when all their stops are clear.
        /// </summary>
        private static bool EhTransparente(Brush? brush)
        {
            if (brush == null || brush == System.Windows.Media.Brushes.Transparent)
                return true;

            if (brush is SolidColorBrush solido)
                return solido.Color.A == 0;

            return false;
        }

        /// <summary>
        /// True for plain colors that may be overwritten: any non-solid brush, and non-vivid solids
        /// with luminance below 80 or above 120. Vivid colors and mid grays between 80 and 120
        /// return false.
        /// </summary>
        private static bool EhClaroOuEscuroPadrao(Brush? brush)
        {
            if (brush is not SolidColorBrush solido)
                return true;

            var cor = solido.Color;
            if (EhCorViva(cor))
                return false;

            double luminosidade = (cor.R * 0.299) + (cor.G * 0.587) + (cor.B * 0.114);
            return luminosidade < 80 || luminosidade > 120;
        }

        /// <summary>
        /// Vivid means a spread above 45 between the largest and smallest channel; alpha is not
        /// considered.
        /// </summary>
        private static bool EhCorViva(System.Windows.Media.Color cor)
        {
            int maior = Math.Max(cor.R, Math.Max(cor.G, cor.B));
            int menor = Math.Min(cor.R, Math.Min(cor.G, cor.B));
            return (maior - menor) > 45;
        }
    }
}
