/*
 * Two modal dialogs, built entirely in code and owned by this window, support cancelling a sale.
 * The first asks where the sale's money should go. It offers a refund button, a cash option when
 * the sale had an electronic payment, and a credit option when it has a customer, and it returns
 * the chosen destination or null if dismissed. The second works out whether any refundable balance
 * needs an electronic reversal. Only in that case does it ask for a receipt code before the
 * cancellation may go on. Each dialog reports its outcome through local variables that its button
 * handlers set and that are read after ShowDialog returns.
 */
using Pdv_2._0.Services;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        /// <summary>
        /// Builds a borderless, centred modal card and blocks until it closes. The return value is
        /// the destination of the button the operator clicked, or null when the window was closed
        /// with the back button or Escape.
        /// </summary>
        private DestinoFinanceiroCancelamento? SolicitarDestinoFinanceiroCancelamento(
            int idVenda,
            decimal valor,
            string resumoFormas,
            bool possuiCliente,
            string nomeCliente,
            bool possuiPagamentoEletronico)
        {
            // This stays null unless a choice button goes through aceitar, so every other way of
            // closing the window yields null to the caller.
            DestinoFinanceiroCancelamento? resultado = null;
            var temaNeon = AppTemaService.TemaNeonAtivo();
            // The height grows to fit the optional rows. The cash button adds 85 and the credit
            // button adds 35 over the text line shown in its place. For example, an electronic
            // payment without a customer gives 455, and neither option gives 370.
            var janela = new Window
            {
                Width = 570,
                Height = possuiPagamentoEletronico
                    ? (possuiCliente ? 490 : 455)
                    : (possuiCliente ? 405 : 370),
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Tag = "IgnorarTemaGenerico"
            };

            // Every colour in this dialog is picked from a pair according to whether the neon
            // theme is active when the dialog opens.
            var card = new Border
            {
                Background = AppTemaService.Brush(temaNeon ? "#202A2E" : "#F8FAFC"),
                BorderBrush = AppTemaService.Brush(temaNeon ? "#52666D" : "#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(22)
            };

            var painel = new StackPanel();
            painel.Children.Add(new TextBlock
            {
                Text = "COMO O VALOR SERÁ DEVOLVIDO?",
                FontSize = 17,
                FontWeight = FontWeights.Black,
                Foreground = AppTemaService.Brush(temaNeon ? "#F18420" : "#C2410C"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // A blank or whitespace-only payment summary is replaced by a fixed message, so the
            // line is never left empty.
            painel.Children.Add(new TextBlock
            {
                Text = $"Cancelamento da venda #{idVenda}\nValor financeiro: {valor:C2}\nForma original: {(string.IsNullOrWhiteSpace(resumoFormas) ? "sem pagamento registrado" : resumoFormas)}",
                FontWeight = FontWeights.SemiBold,
                Foreground = AppTemaService.Brush(temaNeon ? "#F8FAFC" : "#1E293B"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            // Records the choice and then closes the window. Because ShowDialog only returns after
            // Close, the final return statement reads the value set here.
            void aceitar(DestinoFinanceiroCancelamento destino)
            {
                resultado = destino;
                janela.Close();
            }

            // The content is a three-column grid: a 46-pixel icon column, a star column for the
            // two text lines, and an auto-sized column for the arrow.
            var estornar = new Button
            {
                Content = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(46) },
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Auto }
                    }
                }
            };
            // The grid is cast back out of Content so its Children can be filled after the button
            // has been constructed.
            var estornarContent = (Grid)estornar.Content;
            var iconeEstorno = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(18),
                Background = AppTemaService.Brush("#33FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "↩",
                    FontSize = 23,
                    FontWeight = FontWeights.Black,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0)
                }
            };
            Grid.SetColumn(iconeEstorno, 0);
            estornarContent.Children.Add(iconeEstorno);

            var textosEstorno = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            textosEstorno.Children.Add(new TextBlock
            {
                Text = "DEVOLVER O PAGAMENTO",
                FontSize = 14,
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White
            });
            textosEstorno.Children.Add(new TextBlock
            {
                Text = "Dinheiro sai da gaveta; Pix/cartão são estornados na forma original",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = AppTemaService.Brush("#FFF1F2"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 8, 0)
            });
            Grid.SetColumn(textosEstorno, 1);
            estornarContent.Children.Add(textosEstorno);

            var seta = new TextBlock
            {
                Text = "›",
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, -3, 2, 0)
            };
            Grid.SetColumn(seta, 2);
            estornarContent.Children.Add(seta);

            // The fixed height of 76 leaves room for the title plus a wrapped second line. Stretch
            // lets the grid's star column take the full button width.
            estornar.Height = 76;
            estornar.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            estornar.VerticalContentAlignment = VerticalAlignment.Center;
            estornar.Padding = new Thickness(14, 7, 14, 7);
            estornar.Background = AppTemaService.Brush(temaNeon ? "#B91C1C" : "#DC2626");
            estornar.BorderBrush = AppTemaService.Brush(temaNeon ? "#F87171" : "#B91C1C");
            estornar.BorderThickness = new Thickness(1.5);
            estornar.Foreground = Brushes.White;
            estornar.FontWeight = FontWeights.Bold;
            estornar.Cursor = Cursors.Hand;
            // Removing the focus visual style keeps the dashed keyboard-focus rectangle from
            // drawing over the rounded card.
            estornar.FocusVisualStyle = null;
            estornar.Margin = new Thickness(0, 0, 0, 11);
            estornar.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = temaNeon ? 0.34 : 0.20,
                BlurRadius = 12,
                ShadowDepth = 3
            };

            // A custom template replaces the default button chrome. The border takes its
            // background, brush and thickness from the button through template bindings, and the
            // button's Padding becomes the presenter's margin, so the values set above still
            // apply.
            var templateEstorno = new ControlTemplate(typeof(Button));
            var bordaEstorno = new FrameworkElementFactory(typeof(Border));
            bordaEstorno.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bordaEstorno.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            bordaEstorno.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            bordaEstorno.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            var conteudoEstorno = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudoEstorno.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(Button.ContentProperty));
            conteudoEstorno.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
            conteudoEstorno.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            conteudoEstorno.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bordaEstorno.AppendChild(conteudoEstorno);
            templateEstorno.VisualTree = bordaEstorno;
            // Hover lightens the background and border. The pressed trigger is added afterwards,
            // so when both are true its background setter takes precedence under WPF's
            // later-trigger-wins rule.
            var hoverEstorno = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverEstorno.Setters.Add(new Setter(Button.BackgroundProperty, AppTemaService.Brush(temaNeon ? "#DC2626" : "#EF4444")));
            hoverEstorno.Setters.Add(new Setter(Button.BorderBrushProperty, AppTemaService.Brush("#FCA5A5")));
            templateEstorno.Triggers.Add(hoverEstorno);
            var pressedEstorno = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressedEstorno.Setters.Add(new Setter(Button.BackgroundProperty, AppTemaService.Brush(temaNeon ? "#7F1D1D" : "#B91C1C")));
            templateEstorno.Triggers.Add(pressedEstorno);
            estornar.Template = templateEstorno;
            // The refund option is always offered, whatever payment or customer the sale has.
            estornar.Click += (_, _) => aceitar(DestinoFinanceiroCancelamento.EstornarPagamento);
            painel.Children.Add(estornar);

            // The cash option appears only for sales with an electronic payment. It is the one
            // path that pays out cash for a Pix or card sale instead of reversing it.
            if (possuiPagamentoEletronico)
            {
                var dinheiro = new Button
                {
                    Content = "DEVOLVER EM DINHEIRO\nO Pix/cartao original sera baixado e o valor saira da gaveta",
                    Height = 64,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(14, 6, 10, 6),
                    Background = AppTemaService.Brush(temaNeon ? "#9A3412" : "#FFEDD5"),
                    BorderBrush = AppTemaService.Brush(temaNeon ? "#FB923C" : "#FDBA74"),
                    Foreground = AppTemaService.Brush(temaNeon ? "#FFF7ED" : "#9A3412"),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 9)
                };
                dinheiro.Click += (_, _) => aceitar(DestinoFinanceiroCancelamento.DevolverEmDinheiro);
                painel.Children.Add(dinheiro);
            }

            // With a customer, a credit button carries the customer's name in invariant-culture
            // upper case. Without one, an explanatory line takes its place, and the window height
            // above already accounts for that choice.
            if (possuiCliente)
            {
                var credito = new Button
                {
                    Content = $"GUARDAR COMO CRÉDITO DE {nomeCliente.ToUpperInvariant()}\nO dinheiro permanece no caixa e o cliente ganha saldo para próxima compra",
                    Height = 64,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(14, 6, 10, 6),
                    Background = AppTemaService.Brush(temaNeon ? "#14532D" : "#DCFCE7"),
                    BorderBrush = AppTemaService.Brush(temaNeon ? "#22C55E" : "#86EFAC"),
                    Foreground = AppTemaService.Brush(temaNeon ? "#F0FDF4" : "#166534"),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 9)
                };
                credito.Click += (_, _) => aceitar(DestinoFinanceiroCancelamento.CreditoCliente);
                painel.Children.Add(credito);
            }
            else
            {
                painel.Children.Add(new TextBlock
                {
                    Text = "Crédito indisponível: esta venda não possui cliente identificado.",
                    Foreground = AppTemaService.Brush(temaNeon ? "#E2E8F0" : "#475569"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12)
                });
            }

            // Closing here never sets resultado, so the caller receives null and treats it as no
            // destination chosen.
            var cancelar = new Button
            {
                Content = "VOLTAR SEM CANCELAR",
                Height = 38,
                Background = AppTemaService.Brush(temaNeon ? "#334155" : "#E2E8F0"),
                BorderBrush = AppTemaService.Brush(temaNeon ? "#64748B" : "#CBD5E1"),
                Foreground = Brushes.Black,
                FontWeight = FontWeights.Bold,
                Tag = "TEXTO_PRETO"
            };
            cancelar.Click += (_, _) => janela.Close();
            painel.Children.Add(cancelar);

            // PreviewKeyDown catches Escape at window level before any focused button sees it, and
            // it behaves the same as the back button.
            janela.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; janela.Close(); }
            };
            card.Child = painel;
            janela.Content = card;
            // Blocks until one of the handlers closes the window. Only then is resultado read.
            janela.ShowDialog();
            return resultado;
        }

        /// <summary>
        /// Returns true with an empty receipt when nothing needs a card-machine or bank reversal.
        /// Otherwise it shows a dialog and returns true only after a non-blank receipt code has
        /// been confirmed, handing that code back through comprovante.
        /// </summary>
        private bool SolicitarComprovanteEstornoCancelamento(int idVenda, out string comprovante)
        {
            // The out parameter is assigned up front so that both early returns hand back an empty
            // string.
            comprovante = string.Empty;

            var saldos = ObterSaldosEstornoVenda(idVenda);
            // Sums what remains refundable across the sale's balances. A total of 0.009 or less
            // counts as nothing to reverse; for example, 0.005 returns true without showing any
            // dialog.
            var totalDisponivel = saldos.Sum(s => s.Disponivel);
            if (totalDisponivel <= 0.009m)
                return true;

            // The available total is split across the balances, and the dialog is needed only if
            // at least one resulting part is flagged as electronic. Cash-only sales skip it.
            var parcelas = EstornoPagamentoService.Ratear(saldos, totalDisponivel);
            var precisaMaquininha = parcelas.Any(p => p.Eletronico);
            if (!precisaMaquininha)
                return true;

            // The confirmation flag becomes true only inside the confirm handler, after the
            // receipt code has passed validation.
            var confirmou = false;
            var comprovanteInformado = string.Empty;
            var janela = new Window
            {
                Width = 520,
                Height = 355,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
            };

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(22)
            };

            var painel = new StackPanel();
            painel.Children.Add(new TextBlock
            {
                Text = "ESTORNO DO PAGAMENTO",
                FontSize = 16,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // Lists the parts that have to be reversed, as formatted by the service, so the
            // operator knows what to reverse before typing the receipt code.
            painel.Children.Add(new TextBlock
            {
                Text = $"Antes de cancelar a venda #{idVenda}, faça o estorno na maquininha ou banco:\n\n{EstornoPagamentoService.Resumir(parcelas)}",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 14)
            });
            painel.Children.Add(new TextBlock
            {
                Text = "NSU / código / comprovante:",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var txtComprovante = new TextBox
            {
                Height = 36,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 16)
            };
            painel.Children.Add(txtComprovante);

            var botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            var btnCancelar = new Button
            {
                Content = "Cancelar  ESC",
                Width = 125,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Cancelling closes the window with confirmou still false, so the method returns false
            // and the cancellation should not go on.
            btnCancelar.Click += (_, _) =>
            {
                janela.Close();
            };
            var btnConfirmar = new Button
            {
                Content = "Confirmar estorno  ENTER",
                Width = 190,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };
            btnConfirmar.Click += (_, _) =>
            {
                // The code is trimmed before the check, so whitespace-only input is rejected. The
                // warning leaves the dialog open and puts focus back in the box for another
                // attempt.
                comprovanteInformado = txtComprovante.Text.Trim();
                if (string.IsNullOrWhiteSpace(comprovanteInformado))
                {
                    AppDialog.Show(
                        "Informe o NSU/código/comprovante para confirmar que o estorno foi realizado.",
                        "Comprovante obrigatório",
                        AppDialog.DialogType.Warning,
                        AppDialog.DialogButtons.OK);
                    txtComprovante.Focus();
                    return;
                }
                confirmou = true;
                janela.Close();
            };
            // Escape closes the window the same way as the cancel button, and Handled stops the
            // key from reaching the text box.
            janela.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; janela.Close(); }
            };
            // Focus is set on Loaded rather than earlier because the text box cannot take keyboard
            // focus before the window is displayed.
            janela.Loaded += (_, _) => txtComprovante.Focus();
            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnConfirmar);
            painel.Children.Add(botoes);
            card.Child = painel;
            janela.Content = card;
            janela.ShowDialog();
            // After a cancel this is empty, because the only way a non-blank value gets stored is
            // the confirm path, which also sets confirmou.
            comprovante = comprovanteInformado;
            return confirmou;
        }
    }
}
