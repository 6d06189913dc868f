/*
 * Adds three things to the recent-sales window: a manager-password gate, window-wide keyboard
 * shortcuts, and the settlement model for exchange and warranty returns. VerificarSenhaGerente
 * builds a modal popup entirely in code and returns whether the password was accepted; users at
 * level 2 or 3 never see it. Window_PreviewKeyDown maps keys to the window's actions (search,
 * reload, grid focus, exchange, reprint, delivery, WhatsApp, cancellation). AcertoFinanceiroTroca
 * derives its cash movement, amount and flags from the TipoAcertoTroca option it holds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        private bool VerificarSenhaGerente()
        {
            // Users at level 2 or 3 are authorised at once, with no dialog and no database call.
            if (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3)
            {
                return true;
            }

            // Captured by the confirm handler's closure and set only when validation succeeds, so
            // closing by Cancel or Escape returns false.
            bool acessoLiberado = false;
            // The window has no chrome and a transparent background, so the rounded Border b is
            // the visible frame; Owner = this centres it on this window.
            var popupSenha = new Window { Width = 380, Height = 250, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            var b = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(16), Padding = new Thickness(25), BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.1, BlurRadius = 15, ShadowDepth = 3 } };
            var c = new StackPanel();
            c.Children.Add(new TextBlock { Text = "🔒 AUTORIZAÇÃO DE ESTORNO", FontSize = 16, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 5) });
            c.Children.Add(new TextBlock { Text = "Digite a senha do Gerente para cancelar:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20) });

            var txtSenha = new PasswordBox { Height = 45, FontSize = 24, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 20), HorizontalContentAlignment = HorizontalAlignment.Center, Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), BorderThickness = new Thickness(0) };
            c.Children.Add(txtSenha);

            var d = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            var btnCan = new Button { Content = "Cancelar", Height = 45, Background = Brushes.Transparent, Foreground = Brushes.Gray, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 5, 0), Cursor = System.Windows.Input.Cursors.Hand };
            var btnConfirmar = new Button { Content = "AUTORIZAR", Height = 45, Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)), Foreground = Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(5, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };

            // Replaces the default button chrome so the red background shows with rounded corners;
            // the TemplateBinding passes the Background set on btnConfirmar into the Border.
            var cTemplate = new ControlTemplate(typeof(Button));
            var cBorder = new FrameworkElementFactory(typeof(Border));
            cBorder.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            cBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var cCont = new FrameworkElementFactory(typeof(ContentPresenter)); cCont.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); cCont.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); cBorder.AppendChild(cCont); cTemplate.VisualTree = cBorder; btnConfirmar.Template = cTemplate;

            btnCan.Click += (s, ev) => popupSenha.Close();
            btnConfirmar.Click += (s, ev) => {
                // With an empty or whitespace-only password the click does nothing and the dialog
                // stays open.
                if (string.IsNullOrWhiteSpace(txtSenha.Password)) return;
                try
                {
                    var con = new Conexao(); con.AbrirConexao();
                    int idUsuario;
                    string perfil;
                    // Checks the typed password on the open connection, passing 2 as the level;
                    // the returned user id and profile are not used here.
                    if (Pdv_2._0.Services.UsuarioSenhaService.ValidarSenhaNivel(con.con, txtSenha.Password, 2, out idUsuario, out perfil))
                    {
                        // The flag is set before Close so the value returned after ShowDialog is
                        // already true.
                        acessoLiberado = true; popupSenha.Close();
                    }
                    else
                    {
                        // On a rejected password the box is cleared and refocused so the user can
                        // retry without reopening the dialog.
                        MensagemBox.Show("Acesso Negado!\nSenha incorreta ou usuário não possui privilégios de Gerente.", "Segurança", MessageBoxButton.OK, MessageBoxImage.Error); txtSenha.Clear(); txtSenha.Focus();
                    }
                    con.FecharConexao();
                }
                catch (Exception ex) { MensagemBox.Show("Erro ao validar senha: " + ex.Message); }
            };
            // Enter raises the confirm button's Click, so it follows the same validation path as a
            // mouse click; Escape closes without authorising.
            popupSenha.KeyDown += (s, ev) => { if (ev.Key == System.Windows.Input.Key.Escape) popupSenha.Close(); if (ev.Key == System.Windows.Input.Key.Enter) btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };

            d.Children.Add(btnCan); d.Children.Add(btnConfirmar);
            c.Children.Add(d);
            b.Child = c;
            popupSenha.Content = b;
            // Focus is set on Loaded so typing goes straight into the password box.
            popupSenha.Loaded += (s, ev) => txtSenha.Focus();

            // ShowDialog blocks until the popup closes, so acessoLiberado holds the outcome when
            // it is returned.
            popupSenha.ShowDialog();
            return acessoLiberado;
        }
        #region Base

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Handled in the tunnelling preview phase, so the shortcuts work even while a grid or text
        /// box has focus; setting Handled stops the key reaching that control.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // While Alt is held WPF reports Key.System and puts the real key in SystemKey; this
            // recovers it so Alt combinations compare correctly.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            // Only Ctrl, Alt and Shift are kept. The function-key branches require exactly none of
            // them, so Shift+F5, for example, matches no branch and passes through unhandled.
            var modifiers = System.Windows.Input.Keyboard.Modifiers & (System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Alt | System.Windows.Input.ModifierKeys.Shift);

            // Escape closes the window whatever modifiers are held.
            if (key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            if (key == System.Windows.Input.Key.F2 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                txtBuscar.Focus();
                txtBuscar.SelectAll();
                return;
            }
            if (key == System.Windows.Input.Key.F5 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                CarregarVendas(txtBuscar.Text);
                FocarGradeVendas();
                return;
            }
            if (key == System.Windows.Input.Key.F6 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                FocarGradeVendas();
                return;
            }
            if (key == System.Windows.Input.Key.F7 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                FocarGradeItens();
                // The items grid is focused before the exchange handler runs; the button is passed
                // as sender, as a click would pass it.
                BtnTrocaGarantia_Click(btnTrocaGarantia, new RoutedEventArgs());
                return;
            }
            if (key == System.Windows.Input.Key.F8 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                ExecutarReimpressaoCupomSelecionado();
                return;
            }
            if (key == System.Windows.Input.Key.F9 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                BtnVincularEntrega_Click(btnVincularEntrega, new RoutedEventArgs());
                return;
            }
            if (key == System.Windows.Input.Key.F10 && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                ExecutarEnvioWhatsAppCupomSelecionado();
                return;
            }
            if (key == System.Windows.Input.Key.Delete && modifiers == System.Windows.Input.ModifierKeys.None)
            {
                var focused = System.Windows.Input.Keyboard.FocusedElement;
                // Inside a TextBox or PasswordBox, Delete is left unhandled so it edits text
                // instead of cancelling the selected sale.
                if (focused is TextBox || focused is PasswordBox) return;
                e.Handled = true;
                BtnCancelarVenda_Click(btnCancelarVenda, new RoutedEventArgs());
                return;
            }

            if (modifiers == System.Windows.Input.ModifierKeys.Control && key == System.Windows.Input.Key.Right)
            {
                e.Handled = true;
                FocarGradeItens();
                return;
            }
            if (modifiers == System.Windows.Input.ModifierKeys.Control && key == System.Windows.Input.Key.Left)
            {
                e.Handled = true;
                FocarGradeVendas();
                return;
            }
            // Enter acts only while focus is inside the sales grid, moving it to the items grid;
            // elsewhere Enter passes through.
            if (key == System.Windows.Input.Key.Enter && modifiers == System.Windows.Input.ModifierKeys.None && gridVendas.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                FocarGradeItens();
            }
        }
        #endregion
        /// <summary>
        /// Settlement chosen for an exchange; most members are computed from Tipo, so only the
        /// stored values need setting.
        /// </summary>
        private sealed class AcertoFinanceiroTroca
        {
            // The option chosen in the settlement dialog; the flags below follow from it.
            public TipoAcertoTroca Tipo { get; set; }
            public decimal ValorOrigem { get; set; }
            public decimal ValorNovo { get; set; }
            public string ComprovanteSaida { get; set; } = string.Empty;
            public List<ParcelaEstorno> RateioEstorno { get; set; } = new();
            // ValorOrigem less the value typed in the dialog (zero when nothing was typed).
            public decimal ValorDiferencia => ValorOrigem - ValorNovo;
            /// <summary>
            /// A positive difference means the original items were worth more than the new value.
            /// For example, 100 − 70 = 30, so EhCredito is true.
            /// </summary>
            public bool EhCredito => ValorDiferencia > 0;
            /// <summary>
            /// ESTORNO_ORIGINAL uses the sum of the RateioEstorno parcels. PIX and DINHEIRO use the
            /// difference floored at zero (origin 50, new 80 gives −30, so 0). Every other option
            /// yields 0.
            /// </summary>
            public decimal Valor => Tipo == TipoAcertoTroca.ESTORNO_ORIGINAL ? RateioEstorno.Sum(p => p.Valor)
                : Tipo == TipoAcertoTroca.PIX || Tipo == TipoAcertoTroca.DINHEIRO ? Math.Max(0m, ValorDiferencia) : 0m;
            public bool UsarEstornoOriginal => Tipo == TipoAcertoTroca.ESTORNO_ORIGINAL;
            public bool DevolverViaPix => Tipo == TipoAcertoTroca.PIX;
            /// <summary>
            /// An empty string for every option except DINHEIRO and PIX; TemMovimento relies on
            /// this.
            /// </summary>
            public string TipoMovimento => Tipo == TipoAcertoTroca.DINHEIRO ? "Sangria" : Tipo == TipoAcertoTroca.PIX ? "Estorno Pix" : string.Empty;
            /// <summary>
            /// DINHEIRO gets one reason text; all other options, including those without a
            /// movement, get the other.
            /// </summary>
            public string Motivo => Tipo == TipoAcertoTroca.DINHEIRO ? "DEVOLUCAO CLIENTE" : "ESTORNO DEVOLUCAO";
            public string Descricao { get; set; } = "Troca/garantia";
            public string MotivoOcorrencia { get; set; } = string.Empty;
            public bool GerarCreditoTroca => Tipo == TipoAcertoTroca.CREDITO_AGORA;
            public bool GuardarCreditoCliente => Tipo == TipoAcertoTroca.CREDITO_CLIENTE;
            public int IdCliente { get; set; }
            public string NomeCliente { get; set; } = string.Empty;
            public IReadOnlyList<ParcelaEstorno> ParcelasOriginais { get; set; } = Array.Empty<ParcelaEstorno>();
            /// <summary>
            /// Returns the same string as ComprovanteSaida.
            /// </summary>
            public string ComprovanteEstorno => ComprovanteSaida;
            /// <summary>
            /// True for ESTORNO_ORIGINAL and PIX whatever the amount. DINHEIRO needs Valor &gt; 0,
            /// so origin 40 with new 40 gives false. The credit and SEM_CAIXA options are always
            /// false.
            /// </summary>
            public bool TemMovimento => UsarEstornoOriginal || DevolverViaPix || (Valor > 0 && !string.IsNullOrWhiteSpace(TipoMovimento));
        }

        /// <summary>
        /// The settlement options of the exchange dialog, named as the tags of its choices.
        /// </summary>
        private enum TipoAcertoTroca
        {
            CREDITO_AGORA,
            CREDITO_CLIENTE,
            SEM_CAIXA,
            ESTORNO_ORIGINAL,
            PIX,
            DINHEIRO
        }

        /// <summary>
        /// Explicit values 0–2 fix each option's number independently of declaration order.
        /// </summary>
        private enum DestinoFinanceiroCancelamento
        {
            EstornarPagamento = 0,
            DevolverEmDinheiro = 1,
            CreditoCliente = 2
        }
    }
}
