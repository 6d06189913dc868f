/*
 * Adds a set of modal dialogs and event handlers to the point-of-sale window: a quantity prompt
 * for keeping part of a sale as customer credit, notices about a customer's existing credit, entry
 * points for product search, cash withdrawal and cash closing, a short success toast and a
 * self-closing end-of-sale summary. Each dialog builds its visual tree in code and blocks in
 * ShowDialog. Its handlers report results through locals captured from the enclosing method. In
 * the credit prompt, the typed value is kept as a string of digits shared by local functions and
 * lambdas, and the text box only displays it. The timed dialogs close themselves with a
 * DispatcherTimer that ticks inside the modal loop.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Shows a modal prompt and returns the confirmed quantity, from 0 up to quantidadeVendida,
        /// or -1 when the dialog is closed any other way. The prompt tells the user that 0 removes
        /// the credit.
        /// </summary>
        private decimal SolicitarQuantidadeCreditoProduto(
    string produto,
    decimal quantidadeVendida,
    decimal quantidadeAtual,
    string unidade)
        {
            // The unit is normalized once and reused for the labels, the formatting and the choice
            // between decimal and whole-number entry.
            string unidadeEscolhida = QuantidadeFormatador.NormalizarUnidade(unidade);

            bool usaDecimal = QuantidadeFormatador.UsaQuantidadeDecimal(unidadeEscolhida);

            // The starting value is the existing credit when there is one, capped at the sold
            // quantity. For example, sold 5 with current 3 gives 3, and sold 5 with current 0
            // gives 5.
            decimal quantidadeMaximaEditavel =
                quantidadeAtual > 0
                    ? Math.Min(quantidadeAtual, quantidadeVendida)
                    : quantidadeVendida;

            // -1 is the "not confirmed" sentinel. Only the confirm handler sets confirmado, and
            // substituirQuantidade makes the next digit start a new value instead of appending to
            // the seeded one.
            decimal resultado = -1m;
            bool confirmado = false;
            bool substituirQuantidade = true;

            string digitosQuantidade;

            // Digits are fixed-point: in decimal mode the last three digits are the fraction, so
            // "1252" means 1.252, as the on-screen hint says.
            decimal fatorMascara =
                usaDecimal
                    ? 1000m
                    : 1m;

            // Seeds the digit string from the starting value. 1.252 × 1000 gives "1252", and 3
            // units in whole mode give "3". Math.Round uses banker's rounding by default, so
            // values with more than three decimals are rounded at this point.
            digitosQuantidade =
                Math.Round(
                    quantidadeMaximaEditavel * fatorMascara,
                    0)
                .ToString(
                    "0",
                    System.Globalization.CultureInfo.InvariantCulture);

            // A borderless, transparent window centered on the point-of-sale form. Its height
            // follows the content, so a long product name that wraps makes the dialog taller.
            Window janela = new Window
            {
                Title = "GUARDAR PRODUTO EM CRÉDITO",
                Width = 430,
                MinHeight = 285,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            Border login = new Border
            {
                Background = Gradient("#202A2E", "#151B1E"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                BorderBrush = Brush("#46545A"),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = 0.38,
                    BlurRadius = 22
                }
            };

            StackPanel painel = new StackPanel();

            Border cabecalho = new Border
            {
                Background = Gradient("#F18420", "#D96B0E"),
                BorderBrush = Brush("#F59A43"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new TextBlock
                {
                    Text = "GUARDAR PRODUTO EM CRÉDITO",
                    FontSize = 15d,
                    FontWeight = FontWeights.Black,
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };

            painel.Children.Add(cabecalho);

            StackPanel corpo = new StackPanel();

            // The card's Child is set to corpo before corpo is filled. The children are added
            // afterwards and still appear in the card.
            Border produtoCard = new Border
            {
                Background = Gradient("#214548", "#19383B"),
                BorderBrush = Brush("#356064"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 11),
                Child = corpo
            };

            corpo.Children.Add(new TextBlock
            {
                Text = produto,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#F2F5F5"),
                Margin = new Thickness(0, 0, 0, 6)
            });

            // States the full sold quantity, which is also the upper limit enforced by the confirm
            // handler.
            corpo.Children.Add(new TextBlock
            {
                Text =
                    $"Quantidade do cliente: " +
                    $"{FormatarQuantidadePorUnidade(quantidadeVendida, unidadeEscolhida)} " +
                    $"{unidadeEscolhida}\n" +
                    $"Informe quanto ficará guardado para retirada. Use 0 para remover o crédito.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = Brush("#CED8D9"),
                Margin = new Thickness(0, 0, 0, 9)
            });

            corpo.Children.Add(new TextBlock
            {
                Text =
                    usaDecimal
                        ? "QUANTIDADE A GUARDAR  •  DIGITE 1252 PARA 1,252 KG"
                        : "QUANTIDADE A GUARDAR",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#E8EDF2"),
                Margin = new Thickness(0, 0, 0, 4)
            });

            // The text box only displays the value. PreviewTextInput swallows all typed text, so
            // the real value is digitosQuantidade. Both start from quantidadeMaximaEditavel, so
            // they agree until the first key press.
            TextBox txtQtd = new TextBox
            {
                Text = FormatarQuantidadePorUnidade(quantidadeMaximaEditavel, unidadeEscolhida),
                Height = 36,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Background = Brush("#F4F7F6"),
                Foreground = Brush("#192226"),
                BorderBrush = Brush("#718085"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 6, 8, 5),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
                FocusVisualStyle = null
            };

            // Star column for the text box and a fixed 62-pixel column for the unit badge on its
            // right.
            Grid linhaQuantidade = new Grid();

            linhaQuantidade.ColumnDefinitions.Add(
                new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            linhaQuantidade.ColumnDefinitions.Add(
                new ColumnDefinition {Width = new GridLength(62)});

            Grid.SetColumn(
                txtQtd,
                0);

            linhaQuantidade.Children.Add(
                txtQtd);

            // The badge has no left border and is rounded only on the right, so it reads as one
            // control with the text box.
            Border lblUnidadeCard = new Border
            {
                Background = Brush("#2B373C"),
                BorderBrush = Brush("#718085"),
                BorderThickness = new Thickness(0, 1, 1, 1),
                CornerRadius = new CornerRadius(0, 5, 5, 0),
                Child = new TextBlock
                {
                    Text = unidadeEscolhida,
                    Foreground = Brush("#FFFFFF"),
                    FontSize = 13,
                    FontWeight = FontWeights.Black,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            Grid.SetColumn(
                lblUnidadeCard,
                1);

            linhaQuantidade.Children.Add(
                lblUnidadeCard);

            // Declared before the key handler so the Enter lambda can capture it. It is assigned
            // before the dialog is shown, so the handler never sees null.
            Button btnConfirmar = null;

            // Parses the digit string as a plain non-negative integer (NumberStyles.None allows no
            // sign, separator or whitespace) and divides by the mask factor. Empty becomes "0" and
            // yields 0, so parsing can only fail on a digit string too long for decimal. On
            // failure it returns false with 0.
            bool TentarObterQuantidade(out decimal quantidade)
            {
                string digitos =
                    string.IsNullOrEmpty(digitosQuantidade)
                        ? "0"
                        : digitosQuantidade;

                bool valido =
                    decimal.TryParse(
                        digitos,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out decimal valorDigitado);

                quantidade =
                    valido
                        ? valorDigitado / fatorMascara
                        : 0m;

                return valido;
            }

            // Re-renders the text from the digits and leaves the old text on a parse failure. The
            // caret goes to the end so typing looks like appending from the right, cash-register
            // style.
            void AtualizarTextoQuantidade()
            {
                if (TentarObterQuantidade(out decimal quantidade))
                {
                    txtQtd.Text =
                        FormatarQuantidadePorUnidade(
                            quantidade,
                            unidadeEscolhida);
                }

                txtQtd.CaretIndex = txtQtd.Text.Length;
            }

            // Every text input is marked handled, so the text box never edits itself and
            // non-digits, including a comma, are dropped. The first digit after focus clears the
            // seeded value. TrimStart drops leading zeros, so typing "0" first leaves an empty
            // string that parses as 0. In decimal mode, typing 1, 2, 5, 2 shows 1,252.
            txtQtd.PreviewTextInput += (_, e) =>
            {
                e.Handled = true;

                if (string.IsNullOrEmpty(e.Text) ||
                    !e.Text.All(c => c >= '0' && c <= '9'))
                {
                    return;
                }

                if (substituirQuantidade)
                {
                    digitosQuantidade = string.Empty;
                    substituirQuantidade = false;
                }

                digitosQuantidade =
                    (digitosQuantidade + e.Text).TrimStart('0');

                AtualizarTextoQuantidade();
            };

            // Enter raises the confirm button's Click only while it is enabled and visible, and
            // always consumes the key. Apart from Backspace and Delete, every other key falls
            // through to the text box untouched.
            txtQtd.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    if (btnConfirmar.IsEnabled &&
                        btnConfirmar.Visibility == Visibility.Visible)
                    {
                        btnConfirmar.RaiseEvent(
                            new RoutedEventArgs(
                                Button.ClickEvent));
                    }

                    e.Handled = true;
                    return;
                }

                if (e.Key != Key.Back &&
                    e.Key != Key.Delete)
                {
                    return;
                }

                // Delete, or Backspace pressed while the whole seeded value is selected, clears
                // everything, which matches what the selection shows. Otherwise Backspace drops
                // the last digit: "1252" becomes "125", which is 0,125 in decimal mode.
                if (e.Key == Key.Delete || substituirQuantidade)
                {
                    digitosQuantidade = string.Empty;
                }
                else if (digitosQuantidade.Length > 0)
                {
                    digitosQuantidade =
                        digitosQuantidade.Substring(
                            0,
                            digitosQuantidade.Length - 1);
                }

                substituirQuantidade = false;

                AtualizarTextoQuantidade();

                e.Handled = true;
            };

            // Each time the box gains focus, replacement mode is re-armed and the text is
            // selected, so the next digit starts a fresh value.
            txtQtd.GotKeyboardFocus += (_, __) =>
            {
                substituirQuantidade = true;
                txtQtd.SelectAll();
            };

            // On leaving the box, the display is redrawn from the digits, so it always shows the
            // parsed value.
            txtQtd.LostKeyboardFocus += (_, __) =>
            {
                AtualizarTextoQuantidade();
            };

            corpo.Children.Add(linhaQuantidade);

            painel.Children.Add(produtoCard);

            StackPanel rodape = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // With IsCancel, Esc also activates this button. Closing through it leaves confirmado
            // false, so the method returns -1.
            Button btnCancelar = new Button
            {
                Content = "Cancelar",
                ToolTip = "Cancelar (Esc)",
                Width = 95,
                Height = 38,
                Margin = new Thickness(0, 0, 8, 0),
                Background = Gradient("#C94A57", "#A93640"),
                BorderBrush = Brush("#E0646E"),
                BorderThickness = new Thickness(1),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Black,
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null,
                IsCancel = true
            };

            btnCancelar.Click += (_, __) => janela.Close();

            // With IsDefault, Enter activates this button when the key reaches the window. The
            // text box handler raises Click itself because it consumes Enter.
            btnConfirmar = new Button
            {
                Content = "Confirmar",
                ToolTip = "Confirmar (Enter)",
                Width = 105,
                Height = 38,
                Background = Gradient("#39B963", "#24934A"),
                BorderBrush = Brush("#4CCE76"),
                BorderThickness = new Thickness(1),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Black,
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null,
                IsDefault = true
            };

            // A single template for both buttons: a rounded Border bound to the button's
            // Background, BorderBrush and BorderThickness around a centered ContentPresenter. It
            // replaces the default chrome, so the default hover and pressed looks are gone. Each
            // button gets its own instance of the visual tree.
            ControlTemplate templateBotaoModal = new ControlTemplate(typeof(Button));

            FrameworkElementFactory bordaModal =
                new FrameworkElementFactory(typeof(Border));

            bordaModal.SetValue(
                Border.BackgroundProperty,
                new System.Windows.TemplateBindingExtension(
                    Control.BackgroundProperty));

            bordaModal.SetValue(
                Border.BorderBrushProperty,
                new System.Windows.TemplateBindingExtension(
                    Control.BorderBrushProperty));

            bordaModal.SetValue(
                Border.BorderThicknessProperty,
                new System.Windows.TemplateBindingExtension(
                    Control.BorderThicknessProperty));

            bordaModal.SetValue(
                Border.CornerRadiusProperty,
                new CornerRadius(8));

            FrameworkElementFactory conteudoModal =
                new FrameworkElementFactory(typeof(ContentPresenter));

            conteudoModal.SetValue(
                FrameworkElement.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Center);

            conteudoModal.SetValue(
                FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center);

            bordaModal.AppendChild(conteudoModal);

            templateBotaoModal.VisualTree = bordaModal;

            btnCancelar.Template = templateBotaoModal;
            btnConfirmar.Template = templateBotaoModal;

            // Validates on confirm. A parse failure, or a value above the sold quantity, shows a
            // warning and returns focus to the box. The limit is quantidadeVendida, not the
            // starting value, so with sold 5 and current 3 the user may raise the credit to 5.
            // Zero is accepted.
            btnConfirmar.Click += (_, __) =>
            {
                if (!TentarObterQuantidade(out decimal quantidadeDigitada))
                {
                    MensagemBox.Show(
                        usaDecimal
                            ? "Informe a quantidade em kg. Exemplo: 1,252 ou 0,500."
                            : "Informe a quantidade como número inteiro.",
                        "Quantidade inválida",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtQtd.Focus();
                    return;
                }

                if (quantidadeDigitada > quantidadeVendida)
                {
                    MensagemBox.Show(
                        $"A quantidade não pode ser maior que " +
                        $"{FormatarQuantidadePorUnidade(quantidadeVendida, unidadeEscolhida)} " +
                        $"{unidadeEscolhida}.",
                        "Quantidade inválida",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtQtd.Focus();
                    return;
                }

                // The result and flag are stored before Close, because the code after ShowDialog
                // reads them once the window is gone.
                resultado = quantidadeDigitada;

                confirmado = true;
                janela.Close();
            };

            // Esc closes the window wherever the focus is inside it, through the same unconfirmed
            // path as Cancel.
            janela.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    janela.Close();
                }
            };

            rodape.Children.Add(btnCancelar);
            rodape.Children.Add(btnConfirmar);

            painel.Children.Add(rodape);

            login.Child = painel;
            janela.Content = login;

            // Focusing on load also fires GotKeyboardFocus, which arms replacement mode for the
            // first digit.
            janela.Loaded += (_, __) =>
            {
                txtQtd.Focus();
                txtQtd.SelectAll();
            };

            // Blocks until the window closes. All handlers run during this call and update the
            // captured locals.
            janela.ShowDialog();

            // -1 covers Cancel, Esc and any other close that skipped the confirm handler.
            return confirmado
                ? resultado
                : -1;
        }

        /// <summary>
        /// Returns the quantity without its unit. Callers add the unit text themselves after a
        /// space.
        /// </summary>
        private static string FormatarQuantidadePorUnidade(
            decimal quantidade,
            string unidade)
        {
            return QuantidadeFormatador
                .SemUnidade(
                    quantidade,
                    unidade);
        }

        /// <summary>
        /// Reads the product-credit and money-credit balances for the selected customer and shows a
        /// separate notice for each positive one. The product count uses N3 and the money uses the
        /// current culture's currency format. Any exception is logged under this method's name and
        /// not rethrown. If the first lookup throws, neither notice is shown.
        /// </summary>
        private void AvisarCreditoClienteSeExistir()
        {
            try
            {
                decimal saldoProduto =
                    ClienteCreditoService.ObterSaldoProduto(
                        idClienteSelecionado);

                decimal saldoValor =
                    ClienteCreditoValorService.ObterSaldo(
                        idClienteSelecionado);

                if (saldoProduto > 0)
                {
                    MensagemBox.Show(
                        $"Este cliente possui {saldoProduto:N3} produto(s) em crédito para retirada futura.\n\n" +
                        "Use o botão CRÉDITOS para consultar ou dar baixa na retirada.",
                        "Créditos do Cliente",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                if (saldoValor > 0)
                {
                    MensagemBox.Show(
                        $"Este cliente possui {saldoValor:C2} em crédito guardado.\n\n" +
                        "Ao adicionar produtos no carrinho, o valor será aplicado automaticamente como desconto.",
                        "Crédito do Cliente",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPdv.AvisarCreditoClienteSeExistir", ex);
            }
        }

        private void AbrirTelaPesquisaProduto(string termoInicial)
        {
            // The barcode field is cleared first, so a cancelled search leaves it empty and
            // focused.
            txtCodigoBarra.Clear();

            FrmPesquisaProduto pesquisa = new FrmPesquisaProduto(termoInicial)
            {
                Owner = this
            };

            bool? resultado = pesquisa.ShowDialog();

            // Only an explicit true result copies the chosen barcode and runs the normal barcode
            // lookup. false or null just returns focus.
            if (resultado == true)
            {
                txtCodigoBarra.Text = pesquisa.CodigoBarrasSelecionado;
                BuscarProduto();
                return;
            }

            txtCodigoBarra.Focus();
        }

        private void BtnProcurarProduto_Click(object sender, RoutedEventArgs e)
        {
            // Starts the search with whatever is in the product name field.
            AbrirTelaPesquisaProduto(txtProduto.Text);
        }

        private void AbrirSangria()
        {
            // Opens the cash movement screen preset to withdrawal, with no destination register or
            // description.
            FrmMovimentacaoCaixa telaSangria = new FrmMovimentacaoCaixa(
                idCaixaDestino: null,
                descricaoCaixa: null,
                tipoInicial: "Sangria")
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            telaSangria.ShowDialog();
        }

        private void BtnFecharCaixa_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes first and then the cart check, so an unauthorized user
            // never sees the cart warning and closing is refused while any cart row exists.
            if (!PermissaoService.Exigir("fechar_caixa", "Fechar caixa"))
                return;
            if (carrinho.Rows.Count > 0)
            {
                MensagemBox.Show("Finalize ou cancele a venda atual antes de fechar o caixa!", "Aviso",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            LogService.Registrar(Sessao.NomeUsuario, "FECHAMENTO", 
                   "Iniciado processo de fechamento do caixa. Usuário: " + Sessao.NomeUsuario);

            FrmFechamentoCaixa telaFechamento = new FrmFechamentoCaixa();
            telaFechamento.Owner = this;
            telaFechamento.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // VerificarCaixa runs after the dialog however it was closed, so the form re-reads the
            // register state even when closing was abandoned.
            telaFechamento.ShowDialog();

            VerificarCaixa();
        }

        /// <summary>
        /// A green toast that closes itself. The timer is started before ShowDialog because
        /// ShowDialog blocks. The tick still arrives through the modal message loop and closes the
        /// window after 1.5 seconds.
        /// </summary>
        private void MostrarMensagemSucessoRapida(string mensagem)
        {
            Window msgWindow = new Window
            {
                Width = 560,
                MinHeight = 90,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            Border card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(22, 16, 22, 16),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = 0.3,
                    BlurRadius = 15
                }
            };

            TextBlock lblTexto = new TextBlock
            {
                Text = mensagem,
                Foreground = Brushes.White,
                FontSize = mensagem.Length > 42 ? 17 : 20,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22
            };

            card.Child = lblTexto;
            msgWindow.Content = card;

            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                msgWindow.Close();
            };
            timer.Start();

            msgWindow.ShowDialog();
        }

        /// <summary>
        /// An end-of-sale summary that counts down from 2 and closes itself, or closes earlier on
        /// OK. The amounts are formatted as currency in the current culture.
        /// </summary>
        private void MostrarResumoVendaFinalizadaTemporizado(decimal valorPago, decimal troco, bool exibirTroco)
        {
            int segundosRestantes = 2;

            Window msgWindow = new Window
            {
                Width = 460,
                MinHeight = 260,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Owner = this
            };

            Border card = new Border
            {
                Background = Brush("#FFFFFF"),
                BorderBrush = Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(22, 20, 22, 18),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = 0.22,
                    BlurRadius = 20,
                    ShadowDepth = 4
                }
            };

            StackPanel conteudo = new StackPanel();

            TextBlock titulo = new TextBlock
            {
                Text = "Venda finalizada",
                Foreground = Brush("#0F172A"),
                FontSize = 22,
                FontWeight = FontWeights.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };

            Grid totaisGrid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 14)
            };
            // One column by default, so the paid card fills the row when no change is shown.
            totaisGrid.ColumnDefinitions.Add(new ColumnDefinition());

            Border cardPago = CriarCardResumoVenda(
                "PAGO PELO CLIENTE",
                valorPago.ToString("C2"),
                "#EFF6FF",
                "#2563EB");
            totaisGrid.Children.Add(cardPago);

            // With change shown, a second column is added and each card gets an 8-pixel inner
            // margin, leaving a 16-pixel gap between them.
            if (exibirTroco)
            {
                totaisGrid.ColumnDefinitions.Add(new ColumnDefinition());

                Border cardTroco = CriarCardResumoVenda(
                    "TROCO A DEVOLVER",
                    troco.ToString("C2"),
                    "#ECFDF5",
                    "#059669");

                Grid.SetColumn(cardTroco, 1);
                cardPago.Margin = new Thickness(0, 0, 8, 0);
                cardTroco.Margin = new Thickness(8, 0, 0, 0);
                totaisGrid.Children.Add(cardTroco);
            }

            TextBlock lblContador = new TextBlock
            {
                Text = $"Fechando em {segundosRestantes}s",
                Foreground = Brush("#64748B"),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };

            Button botaoOk = new Button
            {
                Content = "OK",
                Height = 44,
                MinWidth = 150,
                Padding = new Thickness(22, 0, 22, 0),
                Background = Gradient("#19C987", "#0E9F6E"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            botaoOk.Click += (_, _) => msgWindow.Close();

            conteudo.Children.Add(titulo);
            conteudo.Children.Add(totaisGrid);
            conteudo.Children.Add(lblContador);
            conteudo.Children.Add(botaoOk);

            card.Child = conteudo;
            msgWindow.Content = card;

            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Each tick lowers the counter before checking it: "Fechando em 2s" becomes "1s" after
            // one second and the window closes on the second tick.
            timer.Tick += (_, _) =>
            {
                segundosRestantes--;
                if (segundosRestantes <= 0)
                {
                    timer.Stop();
                    msgWindow.Close();
                    return;
                }
                lblContador.Text = $"Fechando em {segundosRestantes}s";
            };

            // The timer starts only once the window has loaded, so the countdown matches what the
            // user sees. Closed stops it, so an early OK click leaves no timer running.
            msgWindow.Loaded += (_, _) => timer.Start();
            msgWindow.Closed += (_, _) => timer.Stop();

            msgWindow.ShowDialog();
        }

        /// <summary>
        /// Builds one summary tile: a small grey caption over a large value drawn in the highlight
        /// color, on the given background.
        /// </summary>
        private Border CriarCardResumoVenda(string titulo, string valor, string fundoHex, string destaqueHex)
        {
            StackPanel painel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0)
            };

            painel.Children.Add(new TextBlock
            {
                Text = titulo,
                Foreground = Brush("#64748B"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });

            painel.Children.Add(new TextBlock
            {
                Text = valor,
                Foreground = Brush(destaqueHex),
                FontSize = 25,
                FontWeight = FontWeights.Black,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });

            return new Border
            {
                Background = Brush(fundoHex),
                BorderBrush = Brush("#D1D5DB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 14, 14, 14),
                Child = painel
            };
        }

        /// <summary>
        /// Double-clicking the cart grid opens the adjustment for the selected item, whichever row
        /// was clicked.
        /// </summary>
        private void GridCarrinho_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AbrirAjusteItemSelecionado();
        }
    }
}
