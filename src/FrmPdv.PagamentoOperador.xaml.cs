/*
 * Part of the point-of-sale window. It asks what to do with a product that was typed but not yet
 * added to the cart, and it handles Enter, focus and click events on the barcode, quantity and
 * payment fields. It also guards entry to fiado payment and fiado receipt, handles switching the
 * operator, resets the sale, and detects, shows and measures a trade or customer credit. Checking
 * and withdrawing the leftover of a trade credit goes through MySQL transactions that read the
 * drawer's cash balance. The methods share form fields such as carrinho, creditoTrocaAtual,
 * creditoTrocaAplicado and the payment text boxes, so resetting or recalculating one part affects
 * what the others show.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Shows a modal dialog that summarises the pending product and returns the operator's
        /// choice. The result is Adicionar, Descartar or Voltar, and the caller acts on it after
        /// the dialog closes.
        /// </summary>
        private FrmPdv.ResolucaoProdutoPendente MostrarDecisaoProdutoPendente()
        {
            // Any way of closing the dialog other than Adicionar or Descartar, including the
            // title-bar close button and Escape, leaves this default of Voltar.
            var decisao = ResolucaoProdutoPendente.Voltar;
            var precoCalculo = ParseMoeda(txtPrecoUnitario.Text);
            var valorDesejado = ParseMoeda(txtValorDesejadoPeso.Text);
            // When a desired value and a price are both positive, the quantity is derived from
            // them and rounded to 3 places. For example, 10,00 at 3,00 gives 3.333, and 10,00 at
            // 4,00 gives 2.5. Otherwise the typed quantity is used, floored at 0.
            var quantidadeTotal = valorDesejado > 0 && precoCalculo > 0
                ? Math.Round(valorDesejado / precoCalculo, 3, MidpointRounding.AwayFromZero)
                : Math.Max(0m, ParseMoeda(txtQuantidade.Text));
            // With a desired value, the total shown is exactly what was typed, so rounding the
            // quantity cannot shift it. Without one, the total is quantity times price rounded to
            // 2 places: 2.5 × 4,00 gives 10,00.
            var valorTotal = valorDesejado > 0
                ? valorDesejado
                : Math.Round(quantidadeTotal * precoCalculo, 2, MidpointRounding.AwayFromZero);
            // Falls back to UN when no unit is selected, so the quantity label always carries a
            // unit.
            var unidadeDecisao = string.IsNullOrWhiteSpace(unidadeSelecionadaAtual)
                ? "UN"
                : unidadeSelecionadaAtual.ToUpperInvariant();

            // Owner and CenterOwner keep the dialog on top of the sale window and centred on it
            // while ShowDialog blocks.
            var janela = new Window
            {
                Title = "Produto pendente no carrinho",
                Width = 580,
                SizeToContent = SizeToContent.Height,
                MinHeight = 300,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = Brush("#F8FAFC")
            };

            var conteudo = new StackPanel { Margin = new Thickness(24) };
            conteudo.Children.Add(new TextBlock
            {
                Text = "PRODUTO AINDA NÃO FOI ADICIONADO",
                Foreground = Brush("#C2410C"),
                FontSize = 17,
                FontWeight = FontWeights.Black,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });
            conteudo.Children.Add(new TextBlock
            {
                Text = txtProduto.Text.Trim().ToUpperInvariant(),
                Foreground = Brush("#0F172A"),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            conteudo.Children.Add(new TextBlock
            {
                Text = $"Preço: {precoCalculo:C2}  •  Quantidade: {Pdv_2._0.Services.QuantidadeFormatador.ComUnidade(quantidadeTotal, unidadeDecisao)}  •  Total: {valorTotal:C2}",
                Foreground = Brush("#475569"),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 20)
            });

            // The grid has three equal columns, one per button, filled in the order the buttons
            // are added below.
            var acoes = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 3,
                Margin = new Thickness(0, 0, 0, 2)
            };

            var botaoAdicionar = new Button
            {
                Content = "ADICIONAR ITEM",
                Height = 42,
                Margin = new Thickness(0, 0, 5, 0),
                Background = Brush("#10B981"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold
            };
            var botaoDescartar = new Button
            {
                Content = "DESCARTAR",
                Height = 42,
                Margin = new Thickness(5, 0, 5, 0),
                Background = Brush("#F97316"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold
            };
            var botaoCancelar = new Button
            {
                Content = "VOLTAR",
                Height = 42,
                Margin = new Thickness(5, 0, 0, 0),
                Background = Brush("#64748B"),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold
            };

            // These closures write the local decisao. ShowDialog returns only after janela.Close,
            // so the value read at the return line is the last one set.
            botaoAdicionar.Click += (_, _) =>
            {
                decisao = ResolucaoProdutoPendente.Adicionar;
                janela.Close();
            };
            botaoDescartar.Click += (_, _) =>
            {
                decisao = ResolucaoProdutoPendente.Descartar;
                janela.Close();
            };
            botaoCancelar.Click += (_, _) => janela.Close();
            // The handler sits on the window's preview event so Enter and Escape work whichever
            // button has focus. Setting Handled stops the focused button from also reacting to the
            // key.
            janela.PreviewKeyDown += (_, args) =>
            {
                // When Alt is involved WPF reports Key.System and puts the real key in SystemKey,
                // so this reads the key that was actually pressed.
                var tecla = args.Key == Key.System ? args.SystemKey : args.Key;
                if (tecla == Key.Enter)
                {
                    // Enter counts as confirming the add, the same as clicking ADICIONAR ITEM.
                    decisao = ResolucaoProdutoPendente.Adicionar;
                    args.Handled = true;
                    janela.Close();
                    return;
                }
                if (tecla == Key.Escape)
                {
                    args.Handled = true;
                    janela.Close();
                }
            };

            acoes.Children.Add(botaoAdicionar);
            acoes.Children.Add(botaoDescartar);
            acoes.Children.Add(botaoCancelar);
            conteudo.Children.Add(acoes);
            janela.Content = conteudo;
            janela.ShowDialog();
            return decisao;
        }
        /// <summary>
        /// Enter in the barcode field starts the product search. Marking it handled keeps the key
        /// from doing anything else in this field.
        /// </summary>
        private void TxtCodigoBarra_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BuscarProduto();
            }
        }

        /// <summary>
        /// Enter is always consumed here. It launches the item only when a product id has been
        /// filled in; otherwise it does nothing.
        /// </summary>
        private void TxtQuantidade_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Se achou produto, lança.
                if (!string.IsNullOrEmpty(txtIdProd.Text))
                {
                    // Lancar_Click is called directly with null sender and args, so it must not
                    // depend on either.
                    Lancar_Click(null, null);
                }
            }
        }

        /// <summary>
        /// The focus adjustment is queued at Input priority, so it runs after the focus change that
        /// raised this event has been processed.
        /// </summary>
        private void CamposMoeda_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox txt)
            {
                txt.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Quantity is fully selected so the next keystroke replaces it. Other money
                    // fields keep their text and get the caret placed at the end.
                    if (txt == txtQuantidade)
                    {
                        txt.SelectAll();
                        return;
                    }

                    txt.CaretIndex = txt.Text.Length;
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// While substituirDinheiroNaProximaDigitacao is set, the first digit typed replaces the
        /// whole cash amount instead of being appended. For example, "0,00" followed by typing 5
        /// becomes "5".
        /// </summary>
        private void TxtDinheiro_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!substituirDinheiroNaProximaDigitacao)
            {
                return;
            }

            var digitos = System.Text.RegularExpressions.Regex.Replace(
                e.Text ?? string.Empty,
                "[^0-9]",
                string.Empty);
            // Input with no digits, such as a comma, leaves the flag set and goes through normal
            // text handling unchanged.
            if (string.IsNullOrEmpty(digitos))
            {
                return;
            }

            // The flag is cleared before the text is written, so only this one keystroke replaces
            // the content. Handled stops WPF from inserting the character a second time.
            substituirDinheiroNaProximaDigitacao = false;
            e.Handled = true;
            txtDinheiro.Text = digitos;
            txtDinheiro.CaretIndex = txtDinheiro.Text.Length;
        }

        /// <summary>
        /// Leaving the cash field cancels any pending replace-on-type, so it applies only while the
        /// field still has focus.
        /// </summary>
        private void TxtDinheiro_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            substituirDinheiroNaProximaDigitacao = false;
        }

        /// <summary>
        /// Moves focus to a payment field and selects its content. When the delivery is to be
        /// charged at the customer, it shows the delivery-payment notice and leaves focus where it
        /// is.
        /// </summary>
        private void FocarCampoPagamento(TextBox campo)
        {
            if (entregaCobrarNoCliente)
            {
                MostrarAvisoPagamentoNaEntrega();
                return;
            }
            campo.Focus();
            // SelectAll is queued at Input priority so it runs after the focus change has been
            // processed.
            campo.Dispatcher.BeginInvoke(new Action(() => campo.SelectAll()), DispatcherPriority.Input);
        }

        private void LinhaDinheiro_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // With nothing payable in the cart, the click is swallowed and focus does not move. In
            // both paths Handled keeps the row's inner controls from processing the click.
            if (!CarrinhoPossuiItensParaPagamento())
            {
                e.Handled = true;
                return;
            }

            FocarCampoPagamento(txtDinheiro);
            e.Handled = true;
        }

        private void LinhaDesconto_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!CarrinhoPossuiItensParaPagamento())
            {
                e.Handled = true;
                return;
            }

            FocarCampoPagamento(txtDesconto);
            e.Handled = true;
        }

        private void LinhaAcrescimo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!CarrinhoPossuiItensParaPagamento())
            {
                e.Handled = true;
                return;
            }

            FocarCampoPagamento(txtAcrescimo);
            e.Handled = true;
        }

        /// <summary>
        /// When fiado is chosen, the selection is switched back to balcão if the delivery is
        /// charged at the customer, if the pending product is not resolved, or if the cart is
        /// empty.
        /// </summary>
        private void RbFiado_Checked(object sender, RoutedEventArgs e)
        {
            if (entregaCobrarNoCliente)
            {
                rbBalcao.IsChecked = true;
                MostrarAvisoPagamentoNaEntrega();
                return;
            }

            // The pending-product check comes first, so a product that is then added counts toward
            // the emptiness test below.
            if (!ResolverProdutoPendenteAntesDoPagamento())
            {
                rbBalcao.IsChecked = true;
                return;
            }

            // Com o carrinho vazio, volta para balcão
            if (carrinho.Rows.Count == 0)
            {
                rbBalcao.IsChecked = true;
                txtCodigoBarra.Focus();
                txtCodigoBarra.SelectAll();
                return;
            }
        }

        /// <summary>
        /// Clicking the card or Pix rows runs the same logic as the matching buttons. The mouse
        /// event args are passed on as their RoutedEventArgs base.
        /// </summary>
        private void LinhaCartao_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            BtnCartao_Click(sender, e);
        }

        private void LinhaPix_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            BtnPix_Click(sender, e);
        }

        private void Sair_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnTrocarOperador_Click(object sender, RoutedEventArgs e)
        {
            TrocarOperador();
        }

        private void BtnReceberFiado_Click(object sender, RoutedEventArgs e)
        {
            AbrirRecebimentoFiado();
        }

        /// <summary>
        /// The checks run in order: pending product resolved, receber_fiado_pdv permission granted,
        /// cart empty, then an open cash register. Only when all pass is the receivables window
        /// opened modally.
        /// </summary>
        private void AbrirRecebimentoFiado()
        {
            if (!ResolverProdutoPendenteAntesDoPagamento())
            {
                return;
            }

            if (!PermissaoService.Exigir("receber_fiado_pdv", "Receber fiado no PDV"))
            {
                txtCodigoBarra.Focus();
                return;
            }

            if (carrinho != null && carrinho.Rows.Count > 0)
            {
                MensagemBox.Show(
                    "Finalize ou cancele a venda atual antes de receber fiado.",
                    "Venda em andamento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCodigoBarra.Focus();
                return;
            }

            // An id of 0 is treated as no open register.
            int idCaixa = ObterIdCaixaAberto();
            if (idCaixa == 0)
            {
                MensagemBox.Show(
                    "Abra o caixa antes de receber fiado.",
                    "Caixa fechado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCodigoBarra.Focus();
                return;
            }

            var wnd = new FrmContasReceber();
            wnd.Owner = this;
            wnd.ShowDialog();
            // Focus goes back to the barcode field after the receivables window closes, whatever
            // happened in it.
            txtCodigoBarra.Focus();
        }

        /// <summary>
        /// Logs the operator out by closing this window after a Yes confirmation. This is refused
        /// while anything of a sale is in progress.
        /// </summary>
        private void TrocarOperador()
        {
            if (VendaEmAndamentoImpedeTrocaOperador())
            {
                MensagemBox.Show(
                    "Não é possível trocar o operador enquanto existe uma venda em andamento.\n\n" +
                    "Finalize ou cancele a venda antes de usar Ctrl+L.",
                    "Troca de Operador Bloqueada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCodigoBarra.Focus();
                txtCodigoBarra.SelectAll();
                return;
            }

            if (MensagemBox.Show(
                "Deseja deslogar o operador atual e voltar para a tela de login?",
                "Trocar Operador",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                txtCodigoBarra.Focus();
                return;
            }

            // The flags are set before Close so the closing logic can return to login and skip the
            // unsaved-cart warning.
            voltarParaLoginAoFechar = true;
            ignorarAvisoCarrinhoAoFechar = true;
            // The current shutdown mode is stored in modoEncerramentoAntesTroca. It is then
            // switched to OnExplicitShutdown so that closing this window does not end the WPF
            // application.
            modoEncerramentoAntesTroca = System.Windows.Application.Current.ShutdownMode;
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Close();
        }

        /// <summary>
        /// A sale counts as in progress when the cart has rows, a product is pending in the form,
        /// any payment, discount or surcharge field is above zero, a card was used, or a delivery
        /// is pending.
        /// </summary>
        private bool VendaEmAndamentoImpedeTrocaOperador()
        {
            bool carrinhoComItens = carrinho != null && carrinho.Rows.Count > 0;
            bool produtoPendente = PossuiProdutoPendenteNoFormulario();
            bool valoresInformados =
                ParseMoeda(txtDinheiro.Text) > 0 ||
                ParseMoeda(txtPix.Text) > 0 ||
                ParseMoeda(txtValorCartao.Text) > 0 ||
                ParseMoeda(txtDesconto.Text) > 0 ||
                ParseMoeda(txtAcrescimo.Text) > 0 ||
                cartoesUsados.Count > 0 ||
                entregaPendenteId.HasValue;

            return carrinhoComItens || produtoPendente || valoresInformados;
        }

        /// <summary>
        /// Resets the whole sale: cart, customer, card and Pix state, labels, payment fields and
        /// entry fields. preservandoPagamentosDuranteRecalculo is held true during the reset and
        /// restored in finally to its earlier value, even if an exception occurs.
        /// </summary>
        private void LimparTudo()
        {
            bool recalculoPreservandoPagamento = preservandoPagamentosDuranteRecalculo;
            try
            {
                preservandoPagamentosDuranteRecalculo = true;
                // A pending delivery is cancelled before the cart rows are cleared, while its id
                // is still set.
                if (entregaPendenteId.HasValue)
                    CancelarEntregaPendente("Carrinho limpo antes da conclusão do vínculo com a venda.");
                carrinho.Rows.Clear();
                idClienteSelecionado = 0;
                tipoCartaoUsado = "";
                cartoesUsados.Clear();
                valorLiquidoRecebido = 0;
                acrescimoTaxaCartaoAplicado = 0;
                acrescimoTaxaEntregaAplicado = 0;
                LimparSelecaoPix();
                balancaNoControle = false;

                if (txtCpfCliente != null) txtCpfCliente.Clear();
                if (lblNomeCliente != null)
                {
                    lblNomeCliente.Text = "CONSUMIDOR FINAL";
                    lblNomeCliente.Foreground = Brushes.Red;
                }

                if (rbBalcao != null) rbBalcao.IsChecked = true;

                if (lblTotalVenda != null) lblTotalVenda.Text = "R$ 0,00";
                if (lblTroco != null) lblTroco.Text = "R$ 0,00";

                if (lblVisorProduto != null) lblVisorProduto.Text = "CAIXA LIVRE";
                if (lblVisorDetalhes != null) lblVisorDetalhes.Text = "";
                if (lblVisorTotalItem != null) lblVisorTotalItem.Text = "R$ 0,00";

                if (txtDesconto != null) txtDesconto.Text = "0,00";
                if (txtAcrescimo != null) txtAcrescimo.Text = "0,00";

                if (txtDinheiro != null) txtDinheiro.Text = "0,00";
                if (txtPix != null) txtPix.Text = "0,00";
                if (txtValorCartao != null) txtValorCartao.Text = "0,00";

                LimparCamposEntrada();
                // This runs after idClienteSelecionado was set to 0, so only a pending trade
                // credit from CreditoTrocaService can be picked up here, not a customer's stored
                // balance.
                VerificarCreditoTrocaPendente();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPdv.LimparVenda", ex);
            }
            finally
            {
                preservandoPagamentosDuranteRecalculo = recalculoPreservandoPagamento;
            }
        }

        /// <summary>
        /// Works out the credit for the current sale. A pending trade credit comes first. If there
        /// is none and a named customer is selected, a positive stored balance is wrapped as a
        /// CreditoTroca with CupomOrigem 0 and CreditoGuardadoCliente set.
        /// </summary>
        private void VerificarCreditoTrocaPendente()
        {
            var credito = Pdv_2._0.Services.CreditoTrocaService.ObterPendente();
            if (credito == null && idClienteSelecionado > 0 && lblNomeCliente.Text != "CONSUMIDOR FINAL")
            {
                var saldoCliente = Pdv_2._0.Services.ClienteCreditoValorService.ObterSaldo(idClienteSelecionado);
                if (saldoCliente > 0)
                {
                    credito = new Pdv_2._0.Services.CreditoTroca
                    {
                        CupomOrigem = 0,
                        ProdutoOrigem = "Credito guardado do cliente",
                        Valor = saldoCliente,
                        IdCliente = idClienteSelecionado,
                        NomeCliente = lblNomeCliente.Text,
                        CreditoGuardadoCliente = true
                    };
                }
            }

            // With no credit, both the current credit and the applied amount are cleared and the
            // notice is hidden.
            if (credito == null)
            {
                creditoTrocaAtual = null;
                creditoTrocaAplicado = 0;
                AtualizarAvisoCreditoTroca();
                return;
            }

            // A credit counts as new when origin coupon, value, customer or kind differs from the
            // current one. Calling this again with the same credit only refreshes the label and
            // total without showing the message box again.
            bool novoCredito = creditoTrocaAtual == null ||
                               creditoTrocaAtual.CupomOrigem != credito.CupomOrigem ||
                               creditoTrocaAtual.Valor != credito.Valor ||
                               creditoTrocaAtual.IdCliente != credito.IdCliente ||
                               creditoTrocaAtual.CreditoGuardadoCliente != credito.CreditoGuardadoCliente;

            if (novoCredito)
            {
                creditoTrocaAtual = credito;
                string mensagem = credito.CreditoGuardadoCliente
                    ? $"Credito guardado para este cliente: {credito.Valor:C2}\n\nAdicione os produtos no carrinho. O credito sera aplicado automaticamente como desconto e qualquer sobra continuara guardada."
                    : $"Credito de troca disponivel: {credito.Valor:C2}\n\nAdicione o produto novo no carrinho. O credito sera aplicado automaticamente como desconto.";
                string titulo = credito.CreditoGuardadoCliente ? "Credito do Cliente" : "Troca por produto diferente";
                MensagemBox.Show(
                    mensagem,
                    titulo,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            AtualizarAvisoCreditoTroca();
            // The total is recalculated so the credit can be applied as a discount.
            AtualizarTotalVenda();
        }

        /// <summary>
        /// Builds the credit notice. For example, with a trade credit of 50,00 and 30,00 applied,
        /// it shows the credit, APLICADO 30,00 and SOBRA 20,00. For stored customer credit the
        /// leftover is labelled FICA GUARDADO instead.
        /// </summary>
        private void AtualizarAvisoCreditoTroca()
        {
            if (lblCreditoTroca == null)
            {
                return;
            }

            if (creditoTrocaAtual == null)
            {
                lblCreditoTroca.Visibility = Visibility.Collapsed;
                lblCreditoTroca.Text = string.Empty;
                return;
            }

            decimal sobra = ObterSobraCreditoTroca();
            lblCreditoTroca.Visibility = Visibility.Visible;
            string origemCredito = creditoTrocaAtual.CreditoGuardadoCliente ? "CREDITO CLIENTE" : "CREDITO TROCA";
            string textoSobra = sobra > 0
                ? (creditoTrocaAtual.CreditoGuardadoCliente
                    ? $" | FICA GUARDADO: {sobra:C2}"
                    : $" | SOBRA: {sobra:C2}")
                : string.Empty;
            lblCreditoTroca.Text = $"{origemCredito}: {creditoTrocaAtual.Valor:C2} | APLICADO: {creditoTrocaAplicado:C2}{textoSobra}";
        }

        /// <summary>
        /// Returns the unapplied part of the credit, rounded to 2 places and never negative. For
        /// example, 50,00 − 30,00 gives 20,00, while 40,00 − 45,00 gives 0.
        /// </summary>
        private decimal ObterSobraCreditoTroca()
        {
            if (creditoTrocaAtual == null)
            {
                return 0;
            }

            return Math.Max(0, Math.Round(creditoTrocaAtual.Valor - creditoTrocaAplicado, 2));
        }

        /// <summary>
        /// Only a trade credit needs its leftover paid out from the drawer. A customer's stored
        /// credit keeps any leftover.
        /// </summary>
        private bool CreditoAtualExigeSangriaSobra()
        {
            return creditoTrocaAtual != null && !creditoTrocaAtual.CreditoGuardadoCliente;
        }

        /// <summary>
        /// Checks that the open register's cash covers the leftover. The transaction exists only to
        /// run the balance query, which locks with FOR UPDATE. It is rolled back right away so no
        /// lock is held while a message box waits.
        /// </summary>
        private bool ValidarSangriaSobraCredito(decimal valor)
        {
            int idCaixa = ObterIdCaixaAberto();
            if (idCaixa == 0)
            {
                MensagemBox.Show(
                    "Nao ha caixa aberto para devolver a sobra do credito de troca.",
                    "Caixa fechado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            try
            {
                con.AbrirConexao();
                using (var trans = con.con.BeginTransaction())
                {
                    decimal saldoDisponivel = ObterSaldoDisponivelEmDinheiro(idCaixa, trans);
                    trans.Rollback();

                    if (valor > saldoDisponivel)
                    {
                        MensagemBox.Show(
                            $"Nao ha dinheiro suficiente na gaveta para devolver a sobra do credito.\n\nDisponivel: {saldoDisponivel:C2}\nSobra: {valor:C2}",
                            "Saldo insuficiente",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao validar sobra do credito de troca: " + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Records the leftover as a Sangria movement with origin SOBRA_TROCA, linked to the new
        /// sale. The balance is re-read inside the same transaction as the insert, so the check and
        /// the write use the same locked register row.
        /// </summary>
        private void RegistrarSangriaSobraCredito(int idCaixa, long idVendaNova, decimal valor)
        {
            if (creditoTrocaAtual == null)
            {
                return;
            }

            try
            {
                con.AbrirConexao();
                using (var trans = con.con.BeginTransaction())
                {
                    decimal saldoDisponivel = ObterSaldoDisponivelEmDinheiro(idCaixa, trans);
                    if (valor > saldoDisponivel)
                    {
                        // When the balance is short, the transaction is rolled back and an
                        // exception is thrown. There is no catch here, so the caller receives it,
                        // and the connection is still closed in finally.
                        trans.Rollback();
                        throw new InvalidOperationException(
                            $"Saldo insuficiente para sangria da sobra do credito. Disponivel: {saldoDisponivel:C2}. Valor: {valor:C2}.");
                    }

                    // Once committed, this row counts in the sangrias term of
                    // ObterSaldoDisponivelEmDinheiro and lowers the cash available for later
                    // checks.
                    using (var cmd = new MySqlCommand(@"
                    INSERT INTO movimentacoes (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_venda, origem)
                    VALUES ('Sangria', @valor, 'SOBRA TROCA', NOW(), @usuario, @idCaixa, @descricao, @idVenda, 'SOBRA_TROCA')", con.con, trans))
                    {
                        cmd.Parameters.AddWithValue("@valor", valor);
                        cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                        cmd.Parameters.AddWithValue("@idCaixa", idCaixa);
                        cmd.Parameters.AddWithValue("@idVenda", idVendaNova);
                        cmd.Parameters.AddWithValue("@descricao", $"Sobra de credito de troca - Cupom origem #{creditoTrocaAtual.CupomOrigem} - Venda nova #{idVendaNova}");
                        cmd.ExecuteNonQuery();
                        trans.Commit();
                    }
                }
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Returns the cash expected in the drawer. It adds the opening float, net cash from sales
        /// that are neither fiado nor cancelled, cash from delivery receipts and cancellation
        /// credits, cash from fiado receipts and supplies, then subtracts withdrawals. It returns 0
        /// if the register is not found or not Aberto.
        /// </summary>
        private decimal ObterSaldoDisponivelEmDinheiro(int idCaixa, MySqlTransaction trans)
        {
            string sql = @"
SELECT
    IFNULL(c.valor_inicial, 0) as fundo_inicial,
    (IFNULL((SELECT SUM(pago_dinheiro - troco) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND forma_pagamento = 'DINHEIRO'), 0)) as vendas_dinheiro,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%')), 0) as fiado_total_recebido,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Pix%' OR forma_pagamento LIKE '%Pix%')), 0) as fiado_pix,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Cart%' OR forma_pagamento LIKE '%Cart%')), 0) as fiado_cartao,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND tipo = 'Suprimento'), 0) as suprimentos,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND tipo = 'Sangria'), 0) as sangrias
FROM caixa c
WHERE c.id = @id AND c.status = 'Aberto'
LIMIT 1
FOR UPDATE";

            using (var cmd = new MySqlCommand(sql, con.con, trans))
            {
                cmd.Parameters.AddWithValue("@id", idCaixa);
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return 0;
                    }

                    // Fiado cash is everything received on fiado minus what was matched as Pix or
                    // card, floored at 0. For example, 80 − 30 − 20 gives 30.
                    decimal fiadoDinheiro = LerDecimal(dr, "fiado_total_recebido") - LerDecimal(dr, "fiado_pix") - LerDecimal(dr, "fiado_cartao");
                    if (fiadoDinheiro < 0)
                    {
                        fiadoDinheiro = 0;
                    }

                    // Example: float 100 + cash sales 250 + fiado cash 30 + supplies 50 −
                    // withdrawals 40 gives 390.
                    return LerDecimal(dr, "fundo_inicial")
                        + LerDecimal(dr, "vendas_dinheiro")
                        + fiadoDinheiro
                        + LerDecimal(dr, "suprimentos")
                        - LerDecimal(dr, "sangrias");
                }
            }
        }

        /// <summary>
        /// Reads a column as decimal and turns DBNull into 0.
        /// </summary>
        private static decimal LerDecimal(MySqlDataReader dr, string coluna)
        {
            object valor = dr[coluna];
            return valor != DBNull.Value ? Convert.ToDecimal(valor) : 0;
        }

        /// <summary>
        /// Clears the product entry fields and resets the per-product defaults: quantity 1, unit
        /// UN, and the ICMS and discount settings. Focus is then sent back to the barcode field.
        /// </summary>
        private void LimparCamposEntrada()
        {
            txtIdProd.Clear();
            txtProduto.Clear();
            txtPrecoUnitario.Clear();
            txtCfop.Clear();
            txtQuantidade.Text = "1";
            txtCodigoBarra.Clear();
            txtProduto.Tag = null;

            txtEstoque.Clear();
            txtNcm.Clear();
            unidadeSelecionadaAtual = "UN";
            icmsOrigemSelecionadoAtual = "0";
            icmsCsosnSelecionadoAtual = "102";
            produtoSelecionadoPermiteDesconto = true;
            AtualizarCampoValorDesejadoPeso();

            if (lblVisorTotalItem != null) lblVisorTotalItem.Text = "R$ 0,00";
            // The display shows AGUARDANDO PRÓXIMO PRODUTO when the cart already has items and
            // CAIXA LIVRE when it is empty.
            if (lblVisorProduto != null) lblVisorProduto.Text = carrinho.Rows.Count > 0 ? "AGUARDANDO PRÓXIMO PRODUTO" : "CAIXA LIVRE";
            if (lblVisorDetalhes != null) lblVisorDetalhes.Text = string.Empty;
            balancaNoControle = false;
            ultimoPesoLido = -1;

            // Focus is queued at Input priority so it is applied after the current input event
            // finishes.
            Dispatcher.BeginInvoke(new Action(() => txtCodigoBarra.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
