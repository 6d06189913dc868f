/*
 * Shows themed modal message dialogs in place of the standard WPF MessageBox, with Show overloads
 * that mirror its signatures. The public entry points that reach the themed window through a
 * dispatcher check fall back to System.Windows.MessageBox when there is no running Application or
 * dispatcher. When called from another thread they marshal onto the UI thread with
 * Dispatcher.Invoke, and otherwise call ShowCore directly. ShowCore picks an owner, builds a
 * MensagemBoxWindow, blocks on ShowDialog and returns the window's Resultado, clearing
 * Mouse.OverrideCursor while the dialog is open. The nested window draws a borderless card
 * coloured from one of two Paleta sets chosen by the cached theme, and handles arrow keys,
 * Enter/Space and Escape itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public static class MensagemBox
    {
        /// <summary>
        /// Shortest form: an OK-only dialog titled "Mensagem" with no icon.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "Mensagem", MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(messageBoxText, caption, button, MessageBoxImage.None);
        }

        /// <summary>
        /// Base overload that the shorter ones delegate to; the owner is left for ShowCore to pick
        /// from the active window.
        /// </summary>
        public static MessageBoxResult Show(
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon)
        {
            var app = Application.Current;

            // Without an Application (for example before startup or in a non-WPF host) there is no
            // dispatcher to show the themed window on, so the plain system dialog is used with the
            // same arguments.
            if (app?.Dispatcher == null)
            {
                return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
            }

            // ShowCore creates WPF objects, which must happen on the dispatcher's thread; Invoke
            // blocks the caller until the user answers and hands back the result.
            if (!app.Dispatcher.CheckAccess())
            {
                return app.Dispatcher.Invoke(() => ShowCore(messageBoxText, caption, button, icon));
            }

            return ShowCore(messageBoxText, caption, button, icon);
        }

        /// <summary>
        /// Same as the four-argument form, with the button of defaultResult as the one focused
        /// and answered by Enter.
        /// </summary>
        public static MessageBoxResult Show(
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            var app = Application.Current;

            if (app?.Dispatcher == null)
            {
                // The system dialog receives defaultResult as well, so the fallback keeps the same
                // default button.
                return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
            }

            if (!app.Dispatcher.CheckAccess())
            {
                // padrao is passed by name because the optional owner, manterAcimaDoOwner and
                // textoCancelar parameters sit before it.
                return app.Dispatcher.Invoke(() => ShowCore(messageBoxText, caption, button, icon, padrao: defaultResult));
            }

            return ShowCore(messageBoxText, caption, button, icon, padrao: defaultResult);
        }

        /// <summary>
        /// Overload with an explicit owner; a null owner is accepted here and ShowCore then looks
        /// up the active window instead.
        /// </summary>
        public static MessageBoxResult Show(
            Window owner,
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon)
        {
            var app = Application.Current;

            if (app?.Dispatcher == null)
            {
                return System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon);
            }

            if (!app.Dispatcher.CheckAccess())
            {
                return app.Dispatcher.Invoke(() => ShowCore(messageBoxText, caption, button, icon, owner));
            }

            return ShowCore(messageBoxText, caption, button, icon, owner);
        }

        /// <summary>
        /// Like the owner overload, but the dialog is always made Topmost so it stays above an
        /// owner that may itself not be Topmost.
        /// </summary>
        public static MessageBoxResult ShowFixaAoOwner(
            Window owner,
            string messageBoxText,
            string caption,
            MessageBoxButton button,
            MessageBoxImage icon)
        {
            // Null is rejected up front, unlike the plain owner overload, because this call exists
            // to pin the dialog to a specific window.
            if (owner == null)
            {
                throw new System.ArgumentNullException(nameof(owner));
            }

            var app = Application.Current;

            if (app?.Dispatcher == null)
            {
                return System.Windows.MessageBox.Show(owner, messageBoxText, caption, button, icon);
            }

            if (!app.Dispatcher.CheckAccess())
            {
                return app.Dispatcher.Invoke(() => ShowCore(messageBoxText, caption, button, icon, owner, manterAcimaDoOwner: true));
            }

            return ShowCore(messageBoxText, caption, button, icon, owner, manterAcimaDoOwner: true);
        }

        /// <summary>
        /// Offers the user a way to switch a warning off: an OK/Cancel warning whose Cancel button
        /// reads "Desativar aviso". Returns true only when that button was clicked or confirmed;
        /// Escape maps to OK for this dialog, so dismissing with Escape returns false.
        /// </summary>
        internal static bool OferecerOcultarAviso(Window owner, string mensagem, string titulo)
        {
            // ShowCore is called directly here, without the Application or thread checks the
            // public overloads make.
            return ShowCore(
                    mensagem,
                    titulo,
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning,
                    owner,
                    textoCancelar: "Desativar aviso") == MessageBoxResult.Cancel;
        }

        /// <summary>
        /// Shared implementation of every themed path; runs on the UI thread and returns
        /// MessageBoxResult.None if the window is closed without any button or key setting
        /// Resultado.
        /// </summary>
        private static MessageBoxResult ShowCore(
            string message,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            Window owner = null,
            bool manterAcimaDoOwner = false,
            string textoCancelar = null,
            MessageBoxResult padrao = MessageBoxResult.None)
        {
            // With no owner given, the dialog attaches to the currently active visible window, or
            // MainWindow, so it centres on it and stays in front of it.
            if (owner == null)
            {
                owner = ObterJanelaAtiva();
            }

            var janela = new MensagemBoxWindow(message, caption, buttons, icon, textoCancelar, padrao);
            janela.Owner = owner;
            // ObterJanelaAtiva can still return null (no Application or no MainWindow), in which
            // case the dialog centres on the screen.
            janela.WindowStartupLocation = owner == null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;
            // The dialog inherits Topmost from its owner, since a non-Topmost dialog could
            // otherwise be drawn behind a Topmost owner.
            janela.Topmost = manterAcimaDoOwner || (owner?.Topmost ?? false);
            janela.Cursor = Cursors.Arrow;
            // ForceCursor makes the arrow cursor win over cursors set by elements under the
            // pointer inside the dialog.
            janela.ForceCursor = true;
            // Activating and focusing on Loaded brings the dialog to the foreground once it is
            // shown; the primary button's own Loaded handler then moves focus onto that button.
            janela.Loaded += (_, _) =>
            {
                janela.Activate();
                janela.Focus();
            };

            // The global override is saved because a busy cursor set by the caller would otherwise
            // show over the dialog.
            var cursorAnterior = Mouse.OverrideCursor;

            try
            {
                Mouse.OverrideCursor = null;
                janela.ShowDialog();

                return janela.Resultado;
            }
            finally
            {
                // A wait or app-starting cursor is not restored, leaving no override after the
                // dialog closes; any other override the caller had set is put back. This runs even
                // if ShowDialog throws.
                Mouse.OverrideCursor = cursorAnterior == Cursors.Wait || cursorAnterior == Cursors.AppStarting
                    ? null
                    : cursorAnterior;
            }
        }

        /// <summary>
        /// Returns the first visible window that is active, else Application.MainWindow, which may
        /// be null or hidden; null when there is no Application.
        /// </summary>
        private static Window ObterJanelaAtiva()
        {
            var app = Application.Current;
            if (app == null)
            {
                return null;
            }

            return app.Windows.OfType<Window>()
                .Where(w => w.IsVisible)
                .FirstOrDefault(w => w.IsActive)
                   ?? app.MainWindow;
        }

        /// <summary>
        /// Borderless, transparent-backed modal window that lays out header, message and button row
        /// in code and records the chosen answer in Resultado before closing.
        /// </summary>
        private sealed class MensagemBoxWindow : Window
        {
            /// <summary>
            /// Kept so Escape and the Enter fallback can map the button set to a result after
            /// construction.
            /// </summary>
            private readonly MessageBoxButton buttons;
            /// <summary>
            /// Caller's preferred answer; MessageBoxResult.None means no preference and never
            /// matches a button, since every button carries a non-None result.
            /// </summary>
            private readonly MessageBoxResult padrao;
            private readonly Paleta paleta;
            /// <summary>
            /// Buttons in display order (left to right); arrow-key navigation and the focus
            /// highlight both index into this list.
            /// </summary>
            private readonly List<Button> botoesExibidos = new();

            /// <summary>
            /// Stays at its default, None, until a button click or key handler sets it just before
            /// Close.
            /// </summary>
            public MessageBoxResult Resultado { get; private set; }

            public MensagemBoxWindow(
                string message,
                string caption,
                MessageBoxButton buttons,
                MessageBoxImage icon,
                string textoCancelar,
                MessageBoxResult padrao = MessageBoxResult.None)
            {
                this.buttons = buttons;
                this.padrao = padrao;
                // "NEON" in the cached theme selects the first palette; otherwise the second. Both
                // share the same confirmation colour.
                var premium = TemaPremiumAtivo();
                paleta = premium
                    ? new Paleta("#F3F4F6", "#FFFFFF", "#D1D5DB", "#111827", "#374151", "#0F87A4", "#10B981")
                    : new Paleta("#F1F5F9", "#FFFFFF", "#CBD5E1", "#0F172A", "#475569", "#2563EB", "#10B981");

                Title = caption;
                Width = 460;
                MinWidth = 420;
                MaxWidth = 620;
                SizeToContent = SizeToContent.Height;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                // WPF only allows a transparent window when WindowStyle is None; together they let
                // the rounded card and its shadow show without a system frame.
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                ShowInTaskbar = false;

                // Rounded card with a centred drop shadow (ShadowDepth 0) that carries all visible
                // content.
                var card = new Border
                {
                    Background = Brush(paleta.Fundo),
                    BorderBrush = Brush(paleta.Borda),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        Opacity = 0.18,
                        BlurRadius = 18,
                        ShadowDepth = 0
                    }
                };

                // Three auto-sized rows: header, message and buttons; with SizeToContent.Height
                // the window grows to fit them.
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var header = new Border
                {
                    Background = Brush(paleta.Painel),
                    BorderBrush = Brush(paleta.Borda),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    CornerRadius = new CornerRadius(12, 12, 0, 0),
                    Padding = new Thickness(18, 14, 18, 14)
                };

                var tituloStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                var icone = CriarIcone(icon, paleta);
                tituloStack.Children.Add(icone);
                // An empty or whitespace caption is shown as "Mensagem"; the window Title keeps
                // the raw caption.
                var tituloPainel = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(caption)
                        ? "Mensagem"
                        : caption,
                    Foreground = Brush(paleta.Texto),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 390,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                tituloStack.Children.Add(tituloPainel);

                header.Child = tituloStack;
                Grid.SetRow(header, 0);

                var body = new TextBlock
                {
                    Text = message,
                    Foreground = Brush(paleta.TextoSuave),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    LineHeight = 19,
                    Margin = new Thickness(28, 24, 28, 22),
                    MaxWidth = 390
                };
                Grid.SetRow(body, 1);

                // Right-aligned row, so the last button in the set (the primary one by default)
                // sits at the far right.
                var botoesPainel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(16, 0, 16, 16)
                };

                // Each entry is text, result and whether it starts as the primary (IsDefault)
                // button.
                var botoes = Botoes(buttons);
                // A default answer given by the caller takes the primary place when the set has it.
                if (botoes.Any(b => b.Resultado == padrao))
                {
                    // Only the Primario flag is rebuilt: for YesNo with padrao No, NÃO becomes
                    // primary and SIM loses it. When padrao is absent from the set, including
                    // None, the built-in primary stays.
                    botoes = botoes.Select(b => (b.Texto, b.Resultado, b.Resultado == padrao)).ToArray();
                }

                foreach (var botao in botoes)
                {
                    // A caller-supplied label replaces only the Cancel button's text; other
                    // buttons keep their fixed labels.
                    var texto = botao.Resultado == MessageBoxResult.Cancel && textoCancelar != null
                        ? textoCancelar
                        : botao.Texto;
                    var button = CriarBotao(texto, botao.Resultado, botao.Primario, paleta);
                    if (textoCancelar != null && botao.Resultado == MessageBoxResult.Cancel)
                    {
                        // With a relabelled Cancel the button is no longer the window's cancel
                        // button, so Escape does not press it; the window's Escape handler returns
                        // OK for this case instead.
                        button.IsCancel = false;
                    }

                    botoesExibidos.Add(button);
                    botoesPainel.Children.Add(button);
                    // Focus is placed on the primary button once the window has loaded, and the
                    // highlight is recomputed so it starts on that button.
                    if (botao.Primario)
                    {
                        Loaded += (_, _) =>
                        {
                            button.Focus();
                            AtualizarEstadoVisual();
                        };
                    }
                }

                Grid.SetRow(botoesPainel, 2);

                grid.Children.Add(header);
                grid.Children.Add(body);
                grid.Children.Add(botoesPainel);
                card.Child = grid;
                Content = card;
                // Keys are handled on the window itself, so they apply whichever button has focus.
                KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        // Without a custom Cancel label Escape gives the set's cancel-like answer
                        // (see ResultadoCancelar); with one, Escape means OK so it cannot trigger
                        // the relabelled action.
                        Resultado = textoCancelar == null ? ResultadoCancelar(buttons) : MessageBoxResult.OK;
                        Close();
                        e.Handled = true;
                        return;
                    }

                    // Left/Up and Right/Down both move through the buttons in display order,
                    // wrapping around.
                    if (e.Key is Key.Left or Key.Up)
                    {
                        MoverSelecao(-1);
                        e.Handled = true;
                        return;
                    }

                    if (e.Key is Key.Right or Key.Down)
                    {
                        MoverSelecao(1);
                        e.Handled = true;
                        return;
                    }

                    // The Resultado check skips confirmation when an answer has already been
                    // recorded by an earlier handler.
                    if ((e.Key == Key.Enter || e.Key == Key.Space) && Resultado == MessageBoxResult.None)
                    {
                        ConfirmarSelecaoAtual();
                        e.Handled = true;
                    }
                };
            }

            /// <summary>
            /// Builds one answer button whose Tag holds its MessageBoxResult; ConfirmarSelecaoAtual
            /// reads that Tag back.
            /// </summary>
            private Button CriarBotao(string texto, MessageBoxResult resultado, bool primario, Paleta paleta)
            {
                // IsDefault and IsCancel reuse the standard WPF Enter/Escape button roles; the
                // initial colours match what AtualizarEstadoVisual later gives a focused or
                // unfocused button.
                var button = new Button
                {
                    Content = texto,
                    Width = 132,
                    Height = 42,
                    Margin = new Thickness(5, 0, 0, 0),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Cursor = Cursors.Hand,
                    Tag = resultado,
                    IsDefault = primario,
                    IsCancel = resultado == MessageBoxResult.Cancel,
                    Foreground = primario ? Brushes.White : Brush(paleta.TextoSuave),
                    Background = primario
                        ? new LinearGradientBrush(Brush(paleta.Confirmacao).Color, Brush(paleta.Destaque).Color, 0)
                        : Brush(paleta.Painel),
                    BorderBrush = Brush(paleta.Borda),
                    BorderThickness = new Thickness(1)
                };

                button.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);

                // The replacement template is just a rounded Border bound to the button's
                // Background, BorderBrush and BorderThickness with centred content, so the brushes
                // set here and in AtualizarEstadoVisual are exactly what is drawn.
                var template = new ControlTemplate(typeof(Button));
                var border = new FrameworkElementFactory(typeof(Border));
                border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
                border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
                border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
                border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));

                var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
                contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
                contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                border.AppendChild(contentPresenter);
                template.VisualTree = border;
                button.Template = template;

                // Clicking records this button's result and closes the dialog, which ends
                // ShowDialog in ShowCore.
                button.Click += (_, _) =>
                {
                    Resultado = resultado;
                    Close();
                };
                button.GotKeyboardFocus += (_, _) => AtualizarEstadoVisual();
                // Hovering moves keyboard focus onto the button, so mouse and keyboard share one
                // highlight and Enter confirms the hovered button.
                button.MouseEnter += (_, _) =>
                {
                    button.Focus();
                    AtualizarEstadoVisual();
                };

                return button;
            }

            /// <summary>
            /// Moves focus one step left (-1) or right (+1) among the displayed buttons, wrapping
            /// at both ends.
            /// </summary>
            private void MoverSelecao(int direcao)
            {
                if (botoesExibidos.Count == 0)
                {
                    return;
                }

                // The starting point is the focused button, else the IsDefault one, else the last
                // button.
                var indiceAtual = botoesExibidos.FindIndex(botao => botao.IsKeyboardFocusWithin);
                if (indiceAtual < 0)
                {
                    indiceAtual = botoesExibidos.FindIndex(botao => botao.IsDefault);
                }

                if (indiceAtual < 0)
                {
                    indiceAtual = botoesExibidos.Count - 1;
                }

                // Adding Count keeps the index non-negative before the modulo: with 3 buttons and
                // focus on index 0, moving -1 gives (0 - 1 + 3) % 3 = 2, the rightmost button.
                var novoIndice = (indiceAtual + direcao + botoesExibidos.Count) % botoesExibidos.Count;
                botoesExibidos[novoIndice].Focus();
                AtualizarEstadoVisual();
            }

            /// <summary>
            /// Records the answer for Enter/Space and closes the dialog.
            /// </summary>
            private void ConfirmarSelecaoAtual()
            {
                var botaoAtual = botoesExibidos.FirstOrDefault(botao => botao.IsKeyboardFocusWithin);
                if (botaoAtual?.Tag is MessageBoxResult resultado)
                {
                    Resultado = resultado;
                }
                else
                {
                    // When no button has focus, the caller's default is used if one of the shown
                    // buttons carries it; otherwise Yes for Yes/No sets and OK for the rest.
                    Resultado = padrao != MessageBoxResult.None && botoesExibidos.Any(b => Equals(b.Tag, padrao))
                        ? padrao
                        : ResultadoPadrao(buttons);
                }

                Close();
            }

            /// <summary>
            /// Gives the focused button the gradient fill, white text and a 2-pixel
            /// confirmation-coloured border, and resets all others, so the highlight follows focus
            /// rather than IsDefault.
            /// </summary>
            private void AtualizarEstadoVisual()
            {
                foreach (var botao in botoesExibidos)
                {
                    var focado = botao.IsKeyboardFocusWithin;
                    botao.Foreground = focado ? Brushes.White : Brush(paleta.TextoSuave);

                    // Angle 0 makes a horizontal gradient from the confirmation colour on the left
                    // to the accent colour on the right.
                    botao.Background = focado
                        ? new LinearGradientBrush(Brush(paleta.Confirmacao).Color, Brush(paleta.Destaque).Color, 0)
                        : Brush(paleta.Painel);
                    botao.BorderBrush = focado ? Brush(paleta.Confirmacao) : Brush(paleta.Borda);
                    botao.BorderThickness = new Thickness(focado ? 2 : 1);
                }
            }

            /// <summary>
            /// Builds the round 22-pixel badge shown left of the title; each icon has its own
            /// symbol and fixed colours.
            /// </summary>
            private static Border CriarIcone(MessageBoxImage icon, Paleta paleta)
            {
                // MessageBoxImage aliases share values (Error with Hand and Stop, Warning with
                // Exclamation, Information with Asterisk), so they resolve to the same badge; None
                // and any other value get an "i" in the palette's accent colour.
                var (simbolo, fundo, borda, cor) = icon switch
                {
                    MessageBoxImage.Warning => ("!", "#FFF7ED", "#F59E0B", "#F59E0B"),
                    MessageBoxImage.Error => ("X", "#FEF2F2", "#EF4444", "#EF4444"),
                    MessageBoxImage.Question => ("?", "#EFF6FF", "#2563EB", "#2563EB"),
                    MessageBoxImage.Information => ("i", "#ECFDF5", "#10B981", "#10B981"),
                    _ => ("i", "#EFF6FF", paleta.Destaque, paleta.Destaque)
                };

                var container = new Border
                {
                    Width = 22,
                    Height = 22,
                    Margin = new Thickness(0, 0, 8, 0),
                    CornerRadius = new CornerRadius(11),
                    Background = Brush(fundo),
                    BorderBrush = Brush(borda),
                    BorderThickness = new Thickness(1.4)
                };
                container.Child = new TextBlock
                {
                    Text = simbolo,
                    Foreground = Brush(cor),
                    FontSize = 13,
                    FontWeight = FontWeights.Black,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };

                return container;
            }

            /// <summary>
            /// Lists buttons in display order with the primary answer last, which puts it rightmost
            /// in the right-aligned row; any value other than OKCancel, YesNo or YesNoCancel gets a
            /// single OK.
            /// </summary>
            private static (string Texto, MessageBoxResult Resultado, bool Primario)[] Botoes(MessageBoxButton buttons)
            {
                return buttons switch
                {
                    MessageBoxButton.OKCancel =>
                    [
                        ("CANCELAR", MessageBoxResult.Cancel, false),
                        ("OK", MessageBoxResult.OK, true)
                    ],
                    MessageBoxButton.YesNo =>
                    [
                        ("NÃO", MessageBoxResult.No, false),
                        ("SIM", MessageBoxResult.Yes, true)
                    ],
                    MessageBoxButton.YesNoCancel =>
                    [
                        ("CANCELAR", MessageBoxResult.Cancel, false),
                        ("NÃO", MessageBoxResult.No, false),
                        ("SIM", MessageBoxResult.Yes, true)
                    ],
                    _ => [("OK", MessageBoxResult.OK, true)]
                };
            }

            /// <summary>
            /// Fallback answer for Enter when no button is focused and no usable default was given:
            /// Yes for Yes/No sets, OK otherwise.
            /// </summary>
            private static MessageBoxResult ResultadoPadrao(MessageBoxButton buttons)
            {
                return buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel
                    ? MessageBoxResult.Yes
                    : MessageBoxResult.OK;
            }

            /// <summary>
            /// Escape answer: OK for an OK-only box, No for Yes/No, and Cancel for the rest,
            /// including YesNoCancel.
            /// </summary>
            private static MessageBoxResult ResultadoCancelar(MessageBoxButton buttons)
            {
                return buttons switch
                {
                    MessageBoxButton.OK => MessageBoxResult.OK,
                    MessageBoxButton.YesNo => MessageBoxResult.No,
                    _ => MessageBoxResult.Cancel
                };
            }

            /// <summary>
            /// Any exception while reading the cached theme is treated as the standard theme, so
            /// building the dialog does not fail because of it.
            /// </summary>
            private static bool TemaPremiumAtivo()
            {
                try
                {
                    return PdvTemaService.TentarLerTemaDoCache(out var tema)
                           && tema == "NEON";
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Parses a "#RRGGBB" string into a new SolidColorBrush on every call; the cast holds
            /// because BrushConverter returns a SolidColorBrush for a plain colour string.
            /// </summary>
            private static SolidColorBrush Brush(string hex)
            {
                return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            }
        }

        /// <summary>
        /// Seven colour strings in positional order: card background, header and idle-button fill,
        /// borders, title text, body and idle-button text, accent (gradient end and default badge),
        /// and confirmation (gradient start and focused border).
        /// </summary>
        private sealed record Paleta(
            string Fundo,
            string Painel,
            string Borda,
            string Texto,
            string TextoSuave,
            string Destaque,
            string Confirmacao);
    }
}
