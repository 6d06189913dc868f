/*
 * Handles sale-screen authorization and delivery status in the POS window: adjusting a cart row,
 * password dialogs for manager and discount approval, and the pending-delivery button and payment
 * lock. An item adjustment reads the selected cart row, runs permission, discount-limit and stock
 * checks, and writes the row back only after every check passes. Discounts over the limit are sent
 * to the discount-password dialog. The delivery methods share the form fields entregaPendenteId,
 * entregaCobrarNoCliente and entregaWhatsAppPendente. AtualizarIndicadorEntregaPendente always
 * reapplies the payment lock first, so any change to those fields should be followed by a call to
 * it.
 */
using MercadoPago.Client.Payment;
using MercadoPago.Resource.Payment;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : System.Windows.Window
    {
        private void AbrirAjusteItemSelecionado()
        {
            // Without a DataRowView selected, it tries to move focus into the cart. It stops only
            // if that also fails, so a successful focus still reaches the selection check at the
            // else branch below.
            if (!(gridCarrinho.SelectedItem is DataRowView) && !FocarCarrinhoParaNavegacao())
                return;

            if (!Pdv_2._0.Services.PermissaoService.Exigir("ajustar_item", "Ajustar item"))
                return;

            if (gridCarrinho.SelectedItem is DataRowView drv)
            {
                try
                {
                    // Each missing cell gets a neutral default: quantity 1, and price, discount
                    // and surcharge 0. The dialog always opens with usable numbers.
                    string itemNome = drv["descricao"]?.ToString() ?? "PRODUTO";
                    decimal itemQtd = drv["qtd"] != DBNull.Value ? Convert.ToDecimal(drv["qtd"]) : 1m;
                    decimal itemPreco = drv["preco_venda"] != DBNull.Value ? Convert.ToDecimal(drv["preco_venda"]) : 0m;
                    decimal itemDesc = drv["desconto_item"] != DBNull.Value ? Convert.ToDecimal(drv["desconto_item"]) : 0m;
                    decimal itemAcrescimo = drv["acrescimo_item"] != DBNull.Value ? Convert.ToDecimal(drv["acrescimo_item"]) : 0m;
                    string itemUnd = drv.Row.Table.Columns.Contains("unidade") ? (drv["unidade"]?.ToString() ?? "UN") : "UN";
                    // Discount is allowed unless the column exists and holds an explicit false. A
                    // missing column or a DBNull cell both count as allowed.
                    bool podeDarDesconto = !drv.Row.Table.Columns.Contains("permite_desconto") ||
                                           drv["permite_desconto"] == DBNull.Value ||
                                           Convert.ToBoolean(drv["permite_desconto"]);

                    // 2. Abre a janela de ajuste
                    FrmAjustarItem janelaAjuste = new FrmAjustarItem(itemNome, itemQtd, itemPreco, itemDesc, itemAcrescimo, itemUnd)
                    {
                        Owner = this
                    };

                    // Nothing on the row changes until every check below passes. Each early return
                    // leaves the cart exactly as it was.
                    if (janelaAjuste.ShowDialog() == true)
                    {
                        // The permission check runs only when the dialog returns a positive
                        // discount. Price or quantity changes alone need only "ajustar_item".
                        if (janelaAjuste.NovoDesconto > 0 && !Pdv_2._0.Services.PermissaoService.Exigir("dar_desconto", "Dar desconto"))
                            return;

                        if (!podeDarDesconto && janelaAjuste.NovoDesconto > 0)
                        {
                            MensagemBox.Show(
                                "Este produto está marcado para não permitir desconto.",
                                "Desconto Bloqueado",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        // The limit is a percentage of the gross item value reported by the
                        // dialog, not of the stored price. For example, a gross value of 200.00
                        // with a 10% level gives an allowance of 20.00.
                        decimal valorBrutoItem = janelaAjuste.ValorBrutoItem;
                        decimal percentualPermitido = Pdv_2._0.Services.DescontoConfigService.ObterPercentualPermitido(Pdv_2._0.Services.PermissaoService.ObterNivelOperacaoAtual());
                        decimal valorPermitido = valorBrutoItem * (percentualPermitido / 100m);

                        // Continuing that example, a discount of 30.00 exceeds 20.00. The warning
                        // is shown and then the password dialog is opened. A discount of exactly
                        // 20.00 passes without a password.
                        if (janelaAjuste.NovoDesconto > valorPermitido)
                        {
                            MensagemBox.Show(
                                $"O desconto de {janelaAjuste.NovoDesconto:C2} excede o limite de {percentualPermitido:N2}% ({valorPermitido:C2}).\n\nInforme uma senha de nível com limite suficiente.",
                                "Limite Excedido",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            // SolicitarAutorizacaoDesconto receives the same gross value, so the
                            // higher-level password is checked against the same base used here.
                            if (!SolicitarAutorizacaoDesconto(janelaAjuste.NovoDesconto, valorBrutoItem))
                                return;
                        }

                        // 3. Atualiza os dados na linha corrente do carrinho
                        int itemId = Convert.ToInt32(drv["id"]);
                        // Tables without a qtd_credito column are treated as having no credit
                        // quantity.
                        decimal qtdCreditoItem = drv.Row.Table.Columns.Contains("qtd_credito") && drv["qtd_credito"] != DBNull.Value
                            ? Convert.ToDecimal(drv["qtd_credito"]) : 0m;
                        // Clamps the credit portion to the range 0 to the new quantity. With 2
                        // credited and a new quantity of 5, credit stays 2. If the quantity drops
                        // to 1, credit becomes 1.
                        decimal novaQtdCredito = Math.Min(Math.Max(0m, qtdCreditoItem), janelaAjuste.NovaQtd);
                        // Stock is checked on the total that would be withdrawn, not on this row
                        // alone. This value comes from ObterQuantidadeRetiradaCarrinho for the
                        // same product id, given this row.
                        decimal qtdAtualItem = ObterQuantidadeRetiradaCarrinho(itemId, drv.Row);
                        // Only the non-credit part counts as a withdrawal, rounded to 3 decimals.
                        // For example, quantity 5 with credit 2 withdraws 3. Added to a reported
                        // 4, the simulated total is 7.
                        decimal novaQtdRetiradaJanela = Math.Round(Math.Max(0m, janelaAjuste.NovaQtd - novaQtdCredito), 3);
                        decimal qtdTotalRetiradaSimuladaJanela = Math.Round(qtdAtualItem + novaQtdRetiradaJanela, 3);

                        decimal estoqueDisponivelNovaQtdJanela;
                        // A failed stock validation returns before any cell is written. On
                        // success, the out value holds the stock figure stored in the estoque
                        // column below.
                        if (!ValidarEstoqueProdutoParaRetirada(itemId, itemNome, itemUnd, qtdTotalRetiradaSimuladaJanela, out estoqueDisponivelNovaQtdJanela, true))
                            return;

                        // Optional columns are written only when the table has them. The core
                        // columns qtd, preco_venda, desconto_item and subtotal are assumed to
                        // exist.
                        drv["qtd"] = janelaAjuste.NovaQtd;
                        drv["preco_venda"] = janelaAjuste.NovoPreco;
                        if (drv.Row.Table.Columns.Contains("qtd_credito"))
                            drv["qtd_credito"] = novaQtdCredito;
                        drv["desconto_item"] = janelaAjuste.NovoDesconto;
                        if (drv.Row.Table.Columns.Contains("acrescimo_item"))
                            drv["acrescimo_item"] = janelaAjuste.NovoAcrescimo;
                        if (drv.Row.Table.Columns.Contains("estoque"))
                            drv["estoque"] = estoqueDisponivelNovaQtdJanela;
                        if (drv.Row.Table.Columns.Contains("subtotal_calculado_por_valor"))
                            drv["subtotal_calculado_por_valor"] = janelaAjuste.UsaValorBrutoCalculadoPorValor;
                        // Subtotal is gross value minus discount plus surcharge, rounded to cents.
                        // For example, 200.00 − 15.00 + 5.00 gives 190.00. It uses the dialog's
                        // gross value rather than qty × price, so subtotals entered by value stay
                        // as the dialog calculated them.
                        drv["subtotal"] = Math.Round(valorBrutoItem - janelaAjuste.NovoDesconto + janelaAjuste.NovoAcrescimo, 2);

                        // Recalculates the sale total from the updated row, then returns focus to
                        // the barcode box for the next scan.
                        AtualizarTotalVenda();
                        txtCodigoBarra.Focus();
                    }
                }
                catch (Exception ex)
                {
                    // Any conversion or cell-access error ends here. The row may already be partly
                    // updated if the failure happened during the writes above.
                    MensagemBox.Show("Erro ao carregar dados do item: " + ex.Message);
                }
            }
            else
            {
                MensagemBox.Show("Selecione um item na lista primeiro para ajustar (Shift+F5)!",
                                 "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Returns true when the session level is 2 or 3. Otherwise it shows a modal password
        /// dialog and returns true only if a level-2 password was accepted. Closing with ESC
        /// returns false.
        /// </summary>
        private bool SolicitarSenhaGerente()
        {
            // Se já tiver nível de gerente, entra sem pedir senha
            if (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3) return true;

            // The click handler sets this captured flag. ShowDialog blocks until the window
            // closes, so the return line reads its final value.
            bool autorizado = false;

            // --- CONSTRUÇÃO DA TELA DE SENHA ---
            Window telaSenha = new Window
            {
                Width = 350,
                Height = 240,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this // Trava a tela principal enquanto a senha está aberta
            };

            // The whole dialog is built in code. Owner set to this keeps it centered over, and
            // modal to, the POS window.
            Border mainBorder = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.2, BlurRadius = 15 }
            };

            StackPanel sp = new StackPanel();

            TextBlock t1 = new TextBlock
            {
                Text = "🔒 LIBERAÇÃO DO GERENTE",
                FontSize = 16,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)), // Vermelho
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };

            TextBlock t2 = new TextBlock
            {
                Text = "Operador sem permissão. Digite a senha:",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 15)
            };

            System.Windows.Controls.PasswordBox pbSenha = new System.Windows.Controls.PasswordBox
            {
                Height = 40,
                FontSize = 24,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };

            Button btnConfirmar = new Button
            {
                Content = "AUTORIZAR",
                Height = 45,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Cursor = Cursors.Hand
            };

            TextBlock t4 = new TextBlock
            {
                Text = "Pressione [ESC] para cancelar",
                FontSize = 11,
                Foreground = Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };

            //  FORÇA O BOTÃO A MANTER O FORMATO ARREDONDADO
            ControlTemplate roundedTemplate = new ControlTemplate(typeof(Button));
            // A replacement button template: a rounded border whose background is template-bound
            // to the button's Background, with the content centered. It drops the default hover
            // and press visuals.
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            roundedTemplate.VisualTree = borderFactory;
            btnConfirmar.Template = roundedTemplate;

            // --- EVENTOS DA TELA ---
            btnConfirmar.Click += (s, e) =>
            {
                // An empty or whitespace password is ignored silently. The dialog stays open with
                // no message.
                if (string.IsNullOrWhiteSpace(pbSenha.Password)) return;
                try
                {
                    // The shared connection is opened for each attempt and closed in finally.
                    // Success, wrong password and exception all release it.
                    con.AbrirConexao();
                    if (UsuarioSenhaService.ValidarSenhaNivel(con.con, pbSenha.Password, 2, out int usuarioId, out string usuario))
                    {
                        // Success is the only path that sets the flag and closes the window.
                        autorizado = true; telaSenha.Close();
                    }
                    else
                    {
                        MensagemBox.Show("Senha incorreta ou usuário sem permissão!", "Acesso Negado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        pbSenha.Clear();
                        pbSenha.Focus();
                    }
                }
                catch (Exception ex)
                {
                    // A database or validation exception is logged under its own tag but shown to
                    // the operator exactly like a wrong password. The field is then cleared for
                    // another try.
                    ErroTecnicoService.Registrar("FrmPdv.ValidarSenhaSupervisor", ex);
                    MensagemBox.Show("Senha incorreta ou usuário sem permissão!", "Acesso Negado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    pbSenha.Clear();
                    pbSenha.Focus();
                }
                finally { con.FecharConexao(); }
            };
            // Enter raises Click on the button, so typing the password and pressing Enter follows
            // the same path as clicking. Escape closes with the flag still false.
            telaSenha.KeyDown += (s, e) => {
                if (e.Key == Key.Escape) telaSenha.Close();
                if (e.Key == Key.Enter) btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };

            sp.Children.Add(t1);
            sp.Children.Add(t2);
            sp.Children.Add(pbSenha);
            sp.Children.Add(btnConfirmar);
            sp.Children.Add(t4);

            mainBorder.Child = sp;
            telaSenha.Content = mainBorder;
            // Focus is placed in the password box once the window has loaded, so the operator can
            // type right away.
            telaSenha.Loaded += (s, e) => pbSenha.Focus();

            telaSenha.ShowDialog();

            return autorizado;
        }

        /// <summary>
        /// A zero or negative base always returns false, because no percentage of it can cover a
        /// discount.
        /// </summary>
        private bool SolicitarAutorizacaoDesconto(decimal valorDesconto, decimal valorBase)
        {
            if (valorBase <= 0)
                return false;

            // Re-checks the current level's limit first and returns true without a dialog when the
            // discount fits. For example, base 100.00 at 5% allows 5.00, so a 5.00 discount passes
            // here.
            decimal percentualNecessario = Pdv_2._0.Services.DescontoConfigService.ObterPercentualPermitido(Pdv_2._0.Services.PermissaoService.ObterNivelOperacaoAtual());
            decimal valorPermitido = valorBase * (percentualNecessario / 100m);
            if (valorDesconto <= valorPermitido)
                return true;

            // Set only by the click handler after both the password and the level's limit succeed.
            bool autorizado = false;

            Window telaSenha = new Window
            {
                Width = 380,
                Height = 260,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            Border mainBorder = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.2, BlurRadius = 15 }
            };

            StackPanel sp = new StackPanel();

            TextBlock t1 = new TextBlock
            {
                Text = "LIBERACAO DE DESCONTO",
                FontSize = 16,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Shows the discount and base being authorized, formatted as currency, so the operator
            // knows which limit the password must cover.
            TextBlock t2 = new TextBlock
            {
                Text = $"Desconto: {valorDesconto:C2} | Base: {valorBase:C2}",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };

            TextBlock t3 = new TextBlock
            {
                Text = "Digite a senha de um nivel com limite suficiente.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };

            System.Windows.Controls.PasswordBox pbSenha = new System.Windows.Controls.PasswordBox
            {
                Height = 40,
                FontSize = 24,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 15),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
            };

            Button btnConfirmar = new Button
            {
                Content = "AUTORIZAR",
                Height = 45,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Cursor = Cursors.Hand
            };

            TextBlock t4 = new TextBlock
            {
                Text = "Pressione [ESC] para cancelar",
                FontSize = 11,
                Foreground = Brushes.Gray,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };

            ControlTemplate roundedTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(presenterFactory);
            roundedTemplate.VisualTree = borderFactory;
            btnConfirmar.Template = roundedTemplate;

            btnConfirmar.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(pbSenha.Password))
                    return;

                // Stays 0 on a failed validation or an exception. Both cases then reach the same
                // denial message below.
                int nivelDesconto = 0;
                try
                {
                    con.AbrirConexao();
                    // The integer returned by the validation is used as the level whose discount
                    // percentage is looked up. A false result forces it back to 0.
                    if (!UsuarioSenhaService.ValidarSenhaNivel(con.con, pbSenha.Password, 2, out nivelDesconto, out string usuario))
                        nivelDesconto = 0;
                }
                catch (Exception ex)
                {
                    ErroTecnicoService.Registrar("FrmPdv.ValidarSenhaDesconto", ex);
                }
                finally
                {
                    con.FecharConexao();
                }

                if (nivelDesconto <= 0)
                {
                    MensagemBox.Show("Senha incorreta ou usuario sem permissao!", "Acesso Negado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    pbSenha.Clear();
                    pbSenha.Focus();
                    return;
                }

                // The limit comes from the level behind the typed password, not the session's
                // level. For example, a level allowing 20% on a base of 150.00 permits 30.00.
                decimal percentualPermitido = Pdv_2._0.Services.DescontoConfigService.ObterPercentualPermitido(nivelDesconto);
                decimal valorPermitidoSenha = valorBase * (percentualPermitido / 100m);
                // A valid password whose level still can't cover the amount doesn't close the
                // dialog. The field is cleared so a higher-level password can be tried.
                if (valorDesconto > valorPermitidoSenha)
                {
                    MensagemBox.Show(
                        $"Este nivel permite {percentualPermitido:N2}% ({valorPermitidoSenha:C2}).\nO desconto informado e {valorDesconto:C2}.",
                        "Limite Excedido",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    pbSenha.Clear();
                    pbSenha.Focus();
                    return;
                }

                autorizado = true;
                telaSenha.Close();
            };

            // Same keyboard handling as the manager dialog: ESC cancels with false, and Enter runs
            // the click handler.
            telaSenha.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) telaSenha.Close();
                if (e.Key == Key.Enter) btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };

            sp.Children.Add(t1);
            sp.Children.Add(t2);
            sp.Children.Add(t3);
            sp.Children.Add(pbSenha);
            sp.Children.Add(btnConfirmar);
            sp.Children.Add(t4);

            mainBorder.Child = sp;
            telaSenha.Content = mainBorder;
            telaSenha.Loaded += (s, e) => pbSenha.Focus();
            telaSenha.ShowDialog();

            return autorizado;
        }
        /// <summary>
        /// Refreshes the delivery button from the stored delivery record and keeps its refresh
        /// timer running only while a delivery id is held.
        /// </summary>
        private void AtualizarIndicadorEntregaPendente()
        {
            // Runs before the id check, so the payment lock always follows entregaCobrarNoCliente,
            // even when no delivery is pending.
            AtualizarBloqueioPagamentoEntrega();

            if (!entregaPendenteId.HasValue)
            {
                // With no pending delivery the timer stops, and the button gets back its saved
                // content and the default tooltip.
                timerEntregaPendente.Stop();

                if (conteudoOriginalBtnEntrega != null)
                    BtnEntrega.Content = conteudoOriginalBtnEntrega;

                BtnEntrega.ToolTip = "Enviar entrega pelo WhatsApp (Ctrl+E)";
                return;
            }

            try
            {
                EntregaItem entrega = EntregaService.ObterPorId(entregaPendenteId.Value);

                // A record that no longer exists is handled like a cancellation, except that no
                // message is shown.
                if (entrega == null)
                {
                    // Removes the fee from the total and clears the delivery fields. The recursive
                    // call then takes the no-id branch, so recursion goes only one level deep.
                    AplicarTaxaEntregaNoTotal(0m);
                    entregaPendenteId = null;
                    entregaCobrarNoCliente = false;
                    entregaWhatsAppPendente = null;
                    AtualizarIndicadorEntregaPendente();
                    return;
                }

                // A cancelled delivery removes its fee and drops tracking, with a short
                // confirmation to the operator.
                if (entrega.Status == "CANCELADO")
                {
                    AplicarTaxaEntregaNoTotal(0m);
                    entregaPendenteId = null;
                    entregaCobrarNoCliente = false;
                    entregaWhatsAppPendente = null;
                    AtualizarIndicadorEntregaPendente();
                    MostrarMensagemSucessoRapida($"Entrega #{entrega.Id} cancelada. Taxa removida do total.");
                    return;
                }

                // The button turns into a two-line label: the delivery number and its status
                // description.
                StackPanel pnl = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                pnl.Children.Add(new TextBlock
                {
                    Text = $"ACOMPANHAR ENTREGA #{entrega.Id}",
                    Foreground = Brushes.White,
                    FontSize = 11.5,
                    FontWeight = FontWeights.Black,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                pnl.Children.Add(new TextBlock
                {
                    Text = entrega.StatusDescricao,
                    Foreground = Brush("#E8F5EE"),
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                BtnEntrega.Content = pnl;
                BtnEntrega.ToolTip = $"Entrega #{entrega.Id}: {entrega.StatusDescricao}. Clique para acompanhar na Central de Entregas.";
                // Background is picked by status. Delivered, not-delivered and out-for-delivery
                // each get a set color, and any other status gets the last color.
                BtnEntrega.Background = entrega.Status == "ENTREGUE"
                    ? Brush("#16834B")
                    : entrega.Status == "CANCELADO" || entrega.Status == "NAO_ENTREGUE"
                        ? Brush("#A9444D")
                        : entrega.Status == "SAIU_ENTREGA"
                            ? Brush("#7053A3")
                            : Brush("#B66E4E");

                // The timer keeps running only while a delivery is being tracked.
                timerEntregaPendente.Start();
            }
            catch (Exception ex)
            {
                // Lookup errors are only logged. The button keeps whatever it showed before.
                ErroTecnicoService.Registrar("FrmPdv.AtualizarEntregaPendente", ex);
            }
        }

        /// <summary>
        /// True when any payment has been entered: a positive amount in the cash, card or Pix
        /// boxes, a used card with positive gross value, a net received amount, or a chosen Pix
        /// type.
        /// </summary>
        private bool PossuiPagamentoInformadoNoCaixa()
        {
            return ParseMoeda(txtDinheiro?.Text) > 0m ||
                   ParseMoeda(txtValorCartao?.Text) > 0m ||
                   ParseMoeda(txtPix?.Text) > 0m ||
                   cartoesUsados.Any(c => c.ValorBruto > 0m) ||
                   valorLiquidoRecebido > 0m ||
                   !string.IsNullOrWhiteSpace(tipoPixUsado);
        }

        private void MostrarAvisoPagamentoNaEntrega()
        {
            MensagemBox.Show(
                "Esta venda será recebida no cliente. Dinheiro, Cartão, Pix e Fiado ficam bloqueados no PDV.\n\nO recebimento deve ser confirmado somente pela Central de Entregas.",
                "Pagamento na entrega",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// When the customer pays on delivery, payment inputs are disabled and cleared. Otherwise
        /// they are re-enabled and the normal title restored.
        /// </summary>
        private void AtualizarBloqueioPagamentoEntrega()
        {
            // Returns early while the payment boxes don't exist yet.
            if (txtDinheiro == null || txtValorCartao == null || txtPix == null) return;

            // bloquear is true when payment is not collected at the customer, and that value
            // enables the controls and keeps full opacity.
            bool bloquear = !entregaCobrarNoCliente;

            txtDinheiro.IsEnabled = bloquear;
            txtValorCartao.IsEnabled = bloquear;
            txtPix.IsEnabled = bloquear;
            rbFiado.IsEnabled = bloquear;
            LinhaDinheiro.IsHitTestVisible = bloquear;
            LinhaCartao.IsHitTestVisible = bloquear;
            LinhaPix.IsHitTestVisible = bloquear;

            LinhaDinheiro.Opacity = bloquear ? 1.0 : 0.45;
            LinhaCartao.Opacity = bloquear ? 1.0 : 0.45;
            LinhaPix.Opacity = bloquear ? 1.0 : 0.45;

            // Paying on delivery forces the counter sale type and wipes every amount already
            // entered, including cards, card fee surcharge and Pix selection. Any partial payment
            // is discarded.
            if (entregaCobrarNoCliente)
            {
                rbBalcao.IsChecked = true;
                txtDinheiro.Text = "0,00";
                txtValorCartao.Text = "0,00";
                txtPix.Text = "0,00";
                cartoesUsados.Clear();
                valorLiquidoRecebido = 0m;
                tipoCartaoUsado = string.Empty;
                AtualizarAcrescimoTaxaCartao(0m);
                LimparSelecaoPix();
                lblTroco.Text = "R$ 0,00";
                lblTituloPagamento.Text = "PAGAMENTO NA ENTREGA · CENTRAL DE ENTREGAS";
                PainelTipoVenda.ToolTip = "Pagamento bloqueado: receber somente pela Central de Entregas.";
            }
            else
            {
                lblTituloPagamento.Text = "RESUMO E PAGAMENTO";
                PainelTipoVenda.ToolTip = null;
            }
        }

        /// <summary>
        /// Reuses an open FrmEntregas by selecting the delivery in it and bringing it forward.
        /// Otherwise it opens a new one on that delivery.
        /// </summary>
        private void AbrirAcompanhamentoEntrega(long entregaId)
        {
            FrmEntregas janelaAberta = System.Windows.Application.Current.Windows
                .OfType<FrmEntregas>()
                .FirstOrDefault();

            if (janelaAberta != null)
            {
                janelaAberta.SelecionarEntrega(entregaId);
                App.TrazerJanelaParaFrente(janelaAberta);
                return;
            }

            FrmEntregas janela = new FrmEntregas(entregaId);
            App.PrepararJanelaAntesDeMostrar(janela);
            janela.Show();
        }

        /// <summary>
        /// Does nothing without a pending delivery. Otherwise it asks the service to cancel it with
        /// the given reason.
        /// </summary>
        private void CancelarEntregaPendente(string motivo)
        {
            if (!entregaPendenteId.HasValue) return;

            long entregaId = entregaPendenteId.Value;
            try
            {
                EntregaService.CancelarPendente(entregaId, motivo);
            }
            catch (Exception ex)
            {
                // A failed cancellation is logged and reported with the delivery number, so it can
                // be cancelled by hand. The local state is still cleared.
                ErroTecnicoService.Registrar("FrmPdv.CancelarEntregaPendente", ex);
                MensagemBox.Show(
                    $"A venda foi limpa, mas não foi possível cancelar automaticamente a entrega #{entregaId}.\n\n{ex.Message}",
                    "Atenção à entrega",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // A venda foi limpa; a entrega pendente desta finalização não existe mais.
                AplicarTaxaEntregaNoTotal(0m);
                // The finally block always clears the fee and delivery fields. The indicator
                // refresh then unlocks payment and resets the button.
                entregaPendenteId = null;
                entregaCobrarNoCliente = false;
                entregaWhatsAppPendente = null;
                AtualizarIndicadorEntregaPendente();
            }
        }
    }
}
