/*
 * Handles the delivery side of the point-of-sale window. The delivery button checks the cart and
 * the client, then reads the client's phone and address from the cliente table. It then builds a
 * dialog in code and hands its fields to a DialogoEntrega instance, whose handlers toggle fields
 * and register the delivery. While entregaPendenteId holds a value, the button opens tracking for
 * that delivery instead of a new dialog. VincularEntregaPendenteAVenda links that pending delivery
 * to a sale id and clears the pending state. OferecerEnvioEntregaWhatsAppAposFinalizar uses
 * entregaWhatsAppPendente once and can open a WhatsApp link built by EnviarPedidoWhatsApp.
 */
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MySqlConnector;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Builds the text describing how the order was paid at the till. Only amounts above zero
        /// appear, each joined by " · " after the "Pago no caixa" prefix. Under a pt-BR culture,
        /// dinheiro 50, cartao 0, pix 20 with tipoPix "QR" and troco 5 gives "Pago no caixa ·
        /// Dinheiro: R$ 50,00 · PIX (QR): R$ 20,00 · Troco: R$ 5,00". With every amount at zero or
        /// below, the result is just "Pago no caixa".
        /// </summary>
        private static string MontarResumoPagamentoEntrega(decimal dinheiro, decimal cartao, decimal pix, decimal troco, string tipoCartao, string tipoPix)
        {
            var partes = new List<string>();

            if (dinheiro > 0) partes.Add($"Dinheiro: {dinheiro:C2}");
            // The card or PIX type is shown in parentheses only when it is not null or blank;
            // otherwise the label stands alone.
            if (cartao > 0) partes.Add($"Cartão{(string.IsNullOrWhiteSpace(tipoCartao) ? "" : " (" + tipoCartao + ")")}: {cartao:C2}");
            if (pix > 0) partes.Add($"PIX{(string.IsNullOrWhiteSpace(tipoPix) ? "" : " (" + tipoPix + ")")}: {pix:C2}");
            if (troco > 0) partes.Add($"Troco: {troco:C2}");

            return partes.Count > 0
                ? "Pago no caixa · " + string.Join(" · ", partes)
                : "Pago no caixa";
        }

        /// <summary>
        /// Returns at once when no delivery is pending. Otherwise it passes the pending id, the
        /// sale id and the payment text to EntregaService.VincularVenda, then clears the pending
        /// state and refreshes the on-screen indicator.
        /// </summary>
        private void VincularEntregaPendenteAVenda(long vendaId, string pagamentoRealCaixa)
        {
            if (!entregaPendenteId.HasValue) return;

            // The id is copied first because the field is cleared below, and the success message
            // still needs it.
            long entregaId = entregaPendenteId.Value;

            Services.EntregaService.VincularVenda(entregaId, vendaId, pagamentoRealCaixa);

            // Pending state is cleared only after VincularVenda returns, so an exception from that
            // call leaves the delivery still pending.
            entregaPendenteId = null;
            entregaCobrarNoCliente = false;
            AtualizarIndicadorEntregaPendente();

            MostrarMensagemSucessoRapida($"Entrega #{entregaId} vinculada à venda #{vendaId}.");
        }

        private void OferecerEnvioEntregaWhatsAppAposFinalizar()
        {
            // The stored data is read and the field cleared before the null check and the
            // question. This way the offer is made at most once per stored entry, whatever the
            // user answers.
            var entrega = entregaWhatsAppPendente;
            entregaWhatsAppPendente = null;

            if (entrega == null) return;

            var resposta = MensagemBox.Show(
                $"Venda concluída e entrega #{entrega.EntregaId} registrada.\n\nDeseja abrir o WhatsApp para enviar o pedido?",
                "Enviar entrega pelo WhatsApp",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // Any answer other than Yes ends here; the stored data has already been discarded, so
            // it will not be offered again.
            if (resposta != MessageBoxResult.Yes) return;

            EnviarPedidoWhatsApp(
                entrega.Itens,
                entrega.EntregaId,
                entrega.Cliente,
                entrega.Endereco,
                entrega.Telefone,
                entrega.Taxa,
                entrega.Total,
                entrega.Pagamento);
        }

        private void BtnEntrega_Click(object sender, RoutedEventArgs e)
        {
            // When the permission check returns false, the handler stops before touching the cart
            // or the database.
            if (!PermissaoService.Exigir("enviar_entrega", "Enviar entrega")) return;

            // A delivery is already pending, so the button shows its tracking view instead of
            // opening a second registration dialog.
            if (entregaPendenteId.HasValue)
            {
                AbrirAcompanhamentoEntrega(entregaPendenteId.Value);
                return;
            }

            // Local label factory so every field caption in the dialog shares the same font,
            // colour and bottom margin.
            Func<string, TextBlock> RotuloEntrega = texto => new TextBlock
            {
                Text = texto,
                FontSize = 12.5,
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#D5DEDF"),
                Margin = new Thickness(0, 0, 0, 5)
            };

            if (carrinho.Rows.Count == 0)
            {
                MensagemBox.Show("Adicione itens ao carrinho antes de enviar para entrega!", "Carrinho Vazio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A delivery needs an identified client, so both a positive id and a name other than
            // the default consumer label are required.
            if (idClienteSelecionado <= 0 || lblNomeCliente.Text == "CONSUMIDOR FINAL")
            {
                MensagemBox.Show("Para registrar uma entrega, identifique o cliente no PDV antes de continuar.", "Cliente obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
                ProcurarCliente.Focus();
                return;
            }

            string enderecoCompleto = "";
            string whatsCliente = "";
            // The guard above has already returned for ids of zero or less, so this block always
            // runs at this point.
            if (idClienteSelecionado > 0)
            {
                try
                {
                    // Any error while reading is swallowed by the empty catch, and finally still
                    // closes the connection. The dialog then opens with blank address and phone
                    // fields.
                    con.AbrirConexao();
                    using (MySqlCommand cmdEnd = new MySqlCommand(
@"SELECT telefone, end, endereco_numero, endereco_complemento, bairro, cidade
FROM cliente
WHERE id = @id
LIMIT 1", con.con))
                    {
                        cmdEnd.Parameters.AddWithValue("@id", idClienteSelecionado);
                        using (var reader = cmdEnd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                whatsCliente = reader["telefone"]?.ToString() ?? "";
                                string rua = reader["end"]?.ToString() ?? "";
                                string num = reader["endereco_numero"]?.ToString() ?? "";
                                string comp = reader["endereco_complemento"]?.ToString() ?? "";
                                string bairro = reader["bairro"]?.ToString() ?? "";
                                string cidade = reader["cidade"]?.ToString() ?? "";

                                // The address is assembled only when the street is not blank. For
                                // rua "Rua A", num "10", empty complement, bairro "Centro" and
                                // cidade "Lapa", the result is "Rua A, 10, Centro - Lapa". Street,
                                // number and complement are trimmed; bairro and cidade are
                                // appended as read.
                                if (!string.IsNullOrWhiteSpace(rua))
                                {
                                    enderecoCompleto = rua.Trim();
                                    if (!string.IsNullOrWhiteSpace(num)) enderecoCompleto += ", " + num.Trim();
                                    if (!string.IsNullOrWhiteSpace(comp)) enderecoCompleto += " - " + comp.Trim();
                                    if (!string.IsNullOrWhiteSpace(bairro)) enderecoCompleto += ", " + bairro;
                                    if (!string.IsNullOrWhiteSpace(cidade)) enderecoCompleto += " - " + cidade;
                                }
                            }
                        }
                    }
                }
                catch { }
                finally { con.FecharConexao(); }
            }

            // A borderless, transparent window owned by the PDV, so CenterOwner places it over the
            // PDV. The rounded Card border below supplies the visible frame and shadow.
            var popup = new Window
            {
                Title = "DADOS DA ENTREGA",
                Width = 450,
                Height = 650,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                FontFamily = new FontFamily("./LatoFont/#Lato"),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            // The dialog helper keeps references to the PDV and the popup. Its field references
            // are assigned further down, before its handlers are attached.
            var dialogo = new DialogoEntrega { pdv = this, popup = popup };

            var Card = new Border
            {
                Background = Gradient("#202A2E", "#151B1E"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                BorderBrush = Brush("#46545A"),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 22, Opacity = 0.38, Color = Colors.Black }
            };

            var stack = new StackPanel();

            var cabecalho = new Border
            {
                Background = Gradient("#F18420", "#D96B0E"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(18, 11, 18, 11),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 12),
                BorderBrush = Brush("#F59A43"),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.22, BlurRadius = 12, ShadowDepth = 2 }
            };

            var cabStack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            cabStack.Children.Add(new TextBlock
            {
                Text = "DADOS DA ENTREGA",
                FontSize = 17,
                FontWeight = FontWeights.Black,
                Foreground = Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });

            cabecalho.Child = cabStack;
            stack.Children.Add(cabecalho);

            var blocoEntrega = new StackPanel();

            var cardEntrega = new Border
            {
                Background = Gradient("#214548", "#19383B"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(14),
                BorderBrush = Brush("#356064"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14),
                Child = blocoEntrega
            };

            blocoEntrega.Children.Add(RotuloEntrega("Endereço Completo:"));
            var txtEnd = new TextBox
            {
                Text = enderecoCompleto,
                Height = 38,
                Padding = new Thickness(8, 8, 8, 6),
                Margin = new Thickness(0, 0, 0, 12)
            }; dialogo.EstilizarCampo(txtEnd);
            blocoEntrega.Children.Add(txtEnd);

            blocoEntrega.Children.Add(RotuloEntrega("Contato / Telefone:"));
            var txtWhats = new TextBox
            {
                Text = whatsCliente,
                Height = 38,
                Padding = new Thickness(8, 8, 8, 6),
                Margin = new Thickness(0, 0, 0, 12)
            }; dialogo.EstilizarCampo(txtWhats);
            blocoEntrega.Children.Add(txtWhats);

            blocoEntrega.Children.Add(RotuloEntrega("Cobrança:"));
            var cbCobranca = new ComboBox
            {
                Height = 38,
                Padding = new Thickness(7, 5, 7, 5),
                Margin = new Thickness(0, 0, 0, 12)
            }; dialogo.EstilizarCampo(cbCobranca);
            cbCobranca.Items.Add("PAGO NO CAIXA — PREENCHER AUTOMATICAMENTE");
            cbCobranca.Items.Add("RECEBER NO CLIENTE");
            // Index 0 makes the dialog open in paid-at-cashier mode. Index 1 is the
            // receive-at-customer option.
            cbCobranca.SelectedIndex = 0;
            blocoEntrega.Children.Add(cbCobranca);

            var lblFormaReceber = RotuloEntrega("Forma esperada para receber:");
            lblFormaReceber.Visibility = Visibility.Collapsed;
            blocoEntrega.Children.Add(lblFormaReceber);

            // The payment form and change fields start collapsed. The dialog's CbCobranca and CbPag
            // selection handlers toggle them as the selections change.
            var cbPag = new ComboBox
            {
                Height = 38,
                Padding = new Thickness(7, 5, 7, 5),
                Margin = new Thickness(0, 0, 0, 12),
                Visibility = Visibility.Collapsed
            }; dialogo.EstilizarCampo(cbPag);
            cbPag.Items.Add("DINHEIRO");
            cbPag.Items.Add("MÁQUINA DE CARTÃO");
            cbPag.Items.Add("PIX");
            cbPag.Items.Add("A COMBINAR");
            cbPag.SelectedIndex = 0;
            blocoEntrega.Children.Add(cbPag);

            var lblTrocoPara = RotuloEntrega("Levar troco para (R$):");
            lblTrocoPara.Visibility = Visibility.Collapsed;
            blocoEntrega.Children.Add(lblTrocoPara);

            var txtTrocoPara = new TextBox
            {
                Height = 38,
                Padding = new Thickness(8, 8, 8, 6),
                Margin = new Thickness(0, 0, 0, 12),
                Text = "0,00",
                TextAlignment = TextAlignment.Right,
                Visibility = Visibility.Collapsed
            }; dialogo.EstilizarCampo(txtTrocoPara);
            // The PDV's shared currency handlers format the change amount as it is typed and on
            // focus, the same as the fee field below.
            txtTrocoPara.TextChanged += Moeda_TextChanged;
            txtTrocoPara.GotFocus += CamposMoeda_GotFocus;
            blocoEntrega.Children.Add(txtTrocoPara);

            dialogo.cbCobranca = cbCobranca; dialogo.lblFormaReceber = lblFormaReceber; dialogo.cbPag = cbPag;
            dialogo.lblTrocoPara = lblTrocoPara; dialogo.txtTrocoPara = txtTrocoPara; dialogo.txtEnd = txtEnd; dialogo.txtWhats = txtWhats;
            // The handlers are attached after SelectedIndex was set on both combo boxes, so the
            // initial selections do not run them. That is why the dependent fields are collapsed
            // explicitly above.
            cbCobranca.SelectionChanged += dialogo.CbCobranca_SelectionChanged;
            cbPag.SelectionChanged += dialogo.CbPag_SelectionChanged;

            blocoEntrega.Children.Add(RotuloEntrega("Taxa de Entrega (R$):"));
            var txtTaxa = new TextBox
            {
                Height = 40,
                FontSize = 18,
                FontWeight = FontWeights.Black,
                Padding = new Thickness(8, 8, 8, 6),
                TextAlignment = TextAlignment.Right,
                Text = "0,00"
            }; dialogo.EstilizarCampo(txtTaxa);
            dialogo.txtTaxa = txtTaxa;
            // FontSize and Foreground are set again after EstilizarCampo so the fee keeps its
            // own larger red style over whatever the theme applies.
            txtTaxa.FontSize = 18;
            txtTaxa.Foreground = Brush("#B84732");
            txtTaxa.TextChanged += Moeda_TextChanged;
            txtTaxa.GotFocus += CamposMoeda_GotFocus;
            blocoEntrega.Children.Add(txtTaxa);

            stack.Children.Add(cardEntrega);

            // A minimal button template: a border bound to the button's own background, brush and
            // thickness, with fixed rounded corners and centred content. Both dialog buttons share
            // it.
            var buttonStyle = new ControlTemplate(typeof(Button));
            var templateBorderBtn = new FrameworkElementFactory(typeof(Border));
            templateBorderBtn.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            templateBorderBtn.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            templateBorderBtn.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            templateBorderBtn.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var presenterBtn = new FrameworkElementFactory(typeof(ContentPresenter));
            presenterBtn.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenterBtn.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            templateBorderBtn.AppendChild(presenterBtn);
            buttonStyle.VisualTree = templateBorderBtn;

            // Two equal columns: cancel on the left, register on the right, with the 5-unit
            // margins forming the gap.
            var botoes = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            var txtBtnCancelar = new TextBlock { Foreground = System.Windows.Media.Brushes.White };
            txtBtnCancelar.Inlines.Add(new Run("Cancelar"));
            txtBtnCancelar.Inlines.Add(new Run(" ESC") { FontSize = 8, BaselineAlignment = BaselineAlignment.Superscript, FontWeight = FontWeights.Black });

            var btnCancelar = new Button
            {
                Content = txtBtnCancelar,
                Height = 46,
                Background = Gradient("#C94A57", "#A93640"),
                BorderBrush = Brush("#E0646E"),
                BorderThickness = new Thickness(1),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Black,
                Margin = new Thickness(0, 0, 5, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = buttonStyle,
                FocusVisualStyle = null
            };

            var btnIr = new Button
            {
                Content = "Registrar entrega",
                Height = 46,
                Background = Gradient("#39B963", "#24934A"),
                BorderBrush = Brush("#4CCE76"),
                BorderThickness = new Thickness(1),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.Black,
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = buttonStyle,
                FocusVisualStyle = null
            };

            btnCancelar.Click += (s, args) => popup.Close();
            // PreviewKeyDown on the window catches Escape even while a text box has focus. Marking
            // it handled stops further processing of the key.
            popup.PreviewKeyDown += (s, args) => { if (args.Key == Key.Escape) { popup.Close(); args.Handled = true; } };

            // When an address was found, focus and select the fee field so the operator can type
            // the fee straight away. Otherwise start in the empty address field.
            if (!string.IsNullOrWhiteSpace(enderecoCompleto))
            {
                popup.Loaded += (s, args) => { txtTaxa.Focus(); txtTaxa.SelectAll(); };
            }
            else
            {
                popup.Loaded += (s, args) => { txtEnd.Focus(); txtEnd.SelectAll(); };
            }

            // Registration is done by the dialog helper, which reads the field references assigned
            // above.
            btnIr.Click += dialogo.BtnRegistrar_Click;

            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnIr);
            stack.Children.Add(botoes);
            Card.Child = stack;

            popup.Content = Card;
            // ShowDialog blocks until the popup closes, whether through cancel, Escape or the
            // registration handler.
            popup.ShowDialog();
        }

        /// <summary>
        /// Builds a WhatsApp-formatted order message, using asterisks for bold and underscores for
        /// italic, and opens it through a WhatsApp send link.
        /// </summary>
        private void EnviarPedidoWhatsApp(DataTable tabelaCarrinho, long entregaId, string nomeCliente, string endereco, string telefone, decimal taxaEntrega, decimal total, string pagamento)
        {
            StringBuilder texto = new StringBuilder();

            texto.AppendLine("📦 *NOVO PEDIDO DE ENTREGA* 🛵");
            texto.AppendLine($"🔖 *Entrega nº {entregaId}*");
            texto.AppendLine("*------------------------------------------------*");
            texto.AppendLine($"👤 *Cliente:* {nomeCliente}");
            texto.AppendLine($"📞 *Contato:* {telefone}");
            texto.AppendLine($"📍 *Endereço:* {endereco}");
            texto.AppendLine("*------------------------------------------------*");
            texto.AppendLine("🛒 *RESUMO DO PEDIDO:*");
            texto.AppendLine();

            // Each cart row must have descricao, qtd and preco_venda columns. Convert.ToDecimal
            // throws on DBNull or on text it cannot parse, and that exception is not caught here.
            foreach (DataRow row in tabelaCarrinho.Rows)
            {
                string nome = row["descricao"]?.ToString() ?? string.Empty;
                decimal qtd = Convert.ToDecimal(row["qtd"]);
                decimal valorUnitario = Convert.ToDecimal(row["preco_venda"]);
                decimal totalItem = qtd * valorUnitario;

                // Whole quantities print without decimals and fractional ones with three places.
                // Under pt-BR, 2 prints "2" and 1.5 prints "1,500".
                string qtdFormatada = (qtd % 1 == 0) ? qtd.ToString("N0") : qtd.ToString("N3");
                // U+FE0F is the Unicode variation selector that asks for the emoji form of the
                // preceding symbol.
                texto.AppendLine($"▪\uFE0F {qtdFormatada}x {nome}");
                texto.AppendLine($"     > _{totalItem:C2}_");
            }

            texto.AppendLine("*------------------------------------------------*");

            // A fee of zero or less is shown as free instead of as an amount.
            if (taxaEntrega > 0)
            {
                texto.AppendLine($"🚚 *Taxa de Entrega:* {taxaEntrega:C2}");
            }
            else
            {
                texto.AppendLine($"🚚 *Taxa de Entrega:* *GRÁTIS* 🎉");
            }

            // The total is printed as passed in, not recomputed from the item lines and the fee.
            texto.AppendLine($"💰 *TOTAL A COBRAR: {total:C2}*");
            texto.AppendLine("*------------------------------------------------*");
            texto.AppendLine($"💳 *Pagamento:* {pagamento}");

            // A case-insensitive match on cash or card machine adds a reminder for the courier to
            // bring change or the card machine. ToUpper assumes pagamento is not null.
            if (pagamento.ToUpper().Contains("DINHEIRO") || pagamento.ToUpper().Contains("MÁQUINA"))
            {
                texto.AppendLine();
                texto.AppendLine("⚠\uFE0F *ATENÇÃO MOTOBOY:*");
                texto.AppendLine("🚨 _NÃO ESQUECER MÁQUINA / TROCO!_");
            }

            // The whole message, including line breaks and emoji, is percent-encoded so it fits in
            // the text query parameter.
            string urlMensagem = Uri.EscapeDataString(texto.ToString());
            string telefoneApi = NormalizarTelefoneWhatsApp(telefone);
            // When the normalised phone is blank, the link carries only the text and no phone
            // parameter.
            string url = string.IsNullOrWhiteSpace(telefoneApi)
                ? "https://api.whatsapp.com/send?text=" + urlMensagem
                : "https://api.whatsapp.com/send?phone=" + telefoneApi + "&text=" + urlMensagem;

            try
            {
                // UseShellExecute must be true for a URL to be opened by the system's default
                // handler; with it false, starting a URL as a file name fails on modern .NET.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to open the link is reported to the operator and not rethrown, so the
                // calling flow continues.
                MensagemBox.Show("Erro ao abrir WhatsApp: " + ex.Message);
            }
        }
    }
}
