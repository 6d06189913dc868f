/*
 * Applies one of two runtime color themes to the PDV window, shows the operator name, and guards
 * closing while a sale is in progress. AplicarTemaConfigurado reads the theme name through
 * PdvTemaService and stores the result in the temaPdvNeon field. "NEON" selects the dark palette;
 * any other value, or a failure while reading, selects the light one in
 * AplicarTemaPdvPadraoModerno. Both themes paint named panels, labels, text boxes, buttons and the
 * cart grid straight from code. Shared helpers build brushes, diagonal gradients and zero-depth
 * glows from hex strings, and EnumerarDescendentes walks the visual tree to reach nested controls.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Pdv_2._0.Services;


namespace Pdv_2._0
{

    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Entry point for theming. Besides painting the window, it sets temaPdvNeon, so any code
        /// that reads that field sees the theme that was actually applied.
        /// </summary>
        private void AplicarTemaConfigurado()
        {
            try
            {
                // Any exception while opening or reading falls back to the light theme. The
                // finally block calls FecharConexao even when opening failed.
                con.AbrirConexao();
                // The comparison is exact and case-sensitive: "neon" or " NEON" does not match and
                // selects the light theme.
                temaPdvNeon = Pdv_2._0.Services.PdvTemaService.LerTema(con.con) == "NEON";
            }
            catch
            {
                temaPdvNeon = false;
            }
            finally
            {
                con.FecharConexao();
            }

            // The light theme is applied in full by its own method, and the early return keeps
            // every neon setting below from layering on top of it.
            if (!temaPdvNeon)
            {
                AplicarTemaPdvPadraoModerno();
                return;
            }

            // Each var holds one brush instance that is shared by every element it is assigned to
            // below.
            var fundoTela = Brush("#151B1E");
            var fundoPainel = Brush("#222E33");
            var fundoCampo = Brush("#2B373C");
            var borda = Brush("#415059");
            var texto = Brush("#EFF2F2");
            var textoSuave = Brush("#BFC7C9");
            var violeta = Brush("#C58BD0");

            // Both theme methods write these two resource keys, so whatever resolves them gets a
            // color for either theme.
            Resources["CorSegmentoSelecionadoPdv"] = Brush("#6C347A");
            Resources["CorSegmentoTextoPdv"] = Brush("#D7DADF");
            Background = fundoTela;
            LayoutPdv.Background = fundoTela;
            LayoutPdv.Margin = new Thickness(8);

            BarraTopo.Background = Gradient("#1C2B2D", "#162427");
            BarraTopo.BorderBrush = Brush("#35454A");
            BarraTopo.BorderThickness = new Thickness(1);
            BarraTopo.Effect = Glow("#11141A", 0.28, 16);

            PainelInserirProduto.Background = Gradient("#214548", "#19383B");
            PainelCliente.Background = Gradient("#214548", "#19383B");
            PainelCarrinho.Background = Gradient("#26343A", "#1E2A2F");
            PainelPagamento.Background = Gradient("#2A2E35", "#22262C");
            PainelTotalCompra.Background = Gradient("#874993", "#6C347A");
            PainelTroco.Background = Gradient("#2C383A", "#222E30");
            BarraRodape.Background = Gradient("#242B2F", "#1C2326");
            // Gives the seven containers a common border and black glow first. The lines right
            // after override some of them, so they must stay after this loop.
            foreach (var painel in new[] { PainelInserirProduto, PainelCliente, PainelCarrinho, PainelPagamento, PainelTotalCompra, PainelTroco, BarraRodape })
            {
                painel.BorderBrush = borda;
                painel.BorderThickness = new Thickness(1);
                painel.Effect = Glow("#000000", 0.28, 14);
            }
            PainelInserirProduto.BorderBrush = Brush("#3A6266");
            PainelCliente.BorderBrush = Brush("#3A6266");
            PainelCarrinho.BorderBrush = Brush("#415159");
            PainelPagamento.BorderBrush = Brush("#494650");
            PainelTotalCompra.BorderBrush = Brush("#9859A3");
            PainelInserirProduto.Effect = Glow("#11141A", 0.22, 16);
            PainelTroco.BorderBrush = Brush("#46575A");
            BarraRodape.BorderBrush = Brush("#394349");
            BarraRodape.Effect = Glow("#11141A", 0.18, 12);

            lblVisorProduto.Foreground = Brush("#35BC66");
            lblOperador.Foreground = Brush("#B5BFC0");
            lblVisorDetalhes.Foreground = Brush("#D7DEDF");
            lblVisorTotalItem.Foreground = Brush("#FFFFFF");
            // Setting Effect to null removes any shadow this label already had.
            lblVisorTotalItem.Effect = null;

            lblTotalVenda.Foreground = Brush("#FFFFFF");
            lblTotalVenda.Effect = null;

            lblTroco.Foreground = Brush("#52C979");
            lblTroco.Effect = null;
            lblNomeCliente.Foreground = Brush("#F0C56A");
            lblTituloInserirProduto.Foreground = Brush("#F1F4F4");
            // This value is temporary: AplicarTemaTexto on PainelPagamento and the assignment a
            // few lines below can overwrite it.
            lblTituloPagamento.Foreground = textoSuave;
            // Muted text for labels and text blocks inside the client and payment panels. The
            // total, change and client name labels are skipped and keep the colors set just above.
            AplicarTemaTexto(PainelCliente, texto, textoSuave);
            AplicarTemaTexto(PainelPagamento, texto, textoSuave);
            CabecalhoPagamento.Background = Gradient("#783D85", "#5E2E6B");
            // Assigned after the recoloring pass over PainelPagamento, so white is the value that
            // remains on the payment title.
            lblTituloPagamento.Foreground = Brush("#FFFFFF");
            // Every label and TextBlock in the product insertion panel turns light grey, which can
            // include its title. The title is set again right after these loops.
            foreach (var label in EnumerarDescendentes<Label>(PainelInserirProduto))
            {
                label.Foreground = Brush("#C4CDCE");
            }
            foreach (var texto2 in EnumerarDescendentes<TextBlock>(PainelInserirProduto))
            {
                texto2.Foreground = Brush("#C4CDCE");
            }
            lblTituloInserirProduto.Foreground = Brush("#F1F4F4");

            // Every TextBox in the layout starts with a white field style. The payment inputs are
            // overridden by the next loop, so the order matters.
            foreach (var caixa in EnumerarDescendentes<TextBox>(LayoutPdv))
            {
                caixa.Background = Brush("#FFFFFF");
                caixa.Foreground = Brush("#172126");
                caixa.BorderBrush = Brush("#AEB6B8");
                caixa.CaretBrush = Brush("#151A1D");
                caixa.BorderThickness = new Thickness(1);
            }
            // These inputs sit inside the LinhaX rows, so they become transparent and borderless
            // and show the row gradient instead.
            foreach (var campoInterno in new[] { txtDinheiro, txtValorCartao, txtPix, txtDesconto, txtAcrescimo })
            {
                campoInterno.Background = Brushes.Transparent;
                campoInterno.BorderThickness = new Thickness(0);
                campoInterno.CaretBrush = Brush("#FFFFFF");
            }
            txtDinheiro.Foreground = Brush("#FFFFFF");
            txtValorCartao.Foreground = violeta;
            txtPix.Foreground = Brush("#55D585");
            txtDesconto.Foreground = Brush("#FF8B78");
            txtAcrescimo.Foreground = Brush("#E7A866");
            foreach (var linha in new[] { LinhaDinheiro, LinhaCartao, LinhaPix, LinhaDesconto, LinhaAcrescimo })
            {
                linha.Background = Gradient("#343A41", "#2A3036");
                linha.BorderBrush = Brush("#4B575E");
            }

            // Only buttons with no background or with exactly the shared Brushes.Transparent
            // instance get the light text. A transparent brush built separately, for example by
            // Brush("#00000000"), is a different instance and is not matched. Finalizar, Entrega
            // and ReceberFiado are excluded here, and the explicit loop below sets their text.
            foreach (var botao in EnumerarDescendentes<Button>(LayoutPdv))
            {
                if (!ReferenceEquals(botao, BtnFinalizar) && !ReferenceEquals(botao, BtnEntrega) && !ReferenceEquals(botao, BtnReceberFiado) && (botao.Background is null || ReferenceEquals(botao.Background, Brushes.Transparent)))
                {
                    botao.Foreground = texto;
                }
            }
            BtnProcurarProduto.Background = Gradient("#E8791C", "#C65E0B");
            CabecalhoCarrinho.Background = Brush("#E8791C");
            Lancar.Background = Gradient("#39B963", "#24934A");
            txtValorDesejadoPeso.Background = Gradient("#59666C", "#465258");
            txtValorDesejadoPeso.BorderBrush = Brush("#718087");
            txtValorDesejadoPeso.BorderThickness = new Thickness(1);
            txtValorDesejadoPeso.Foreground = Brush("#FFFFFF");
            ProcurarCliente.Background = Gradient("#7B4687", "#60346B");
            ProcurarCliente.Foreground = Brush("#FFFFFF");
            BtnCreditosCliente.Background = Gradient("#7B4687", "#60346B");
            BtnCreditosCliente.Foreground = Brush("#FFFFFF");
            BtnFinalizar.Background = Gradient("#39B963", "#24934A");
            BtnFinalizar.Effect = Glow("#2CA957", 0.28, 14);
            BtnOrcamento.Background = Gradient("#7B4687", "#60346B");
            BtnReceberFiado.Background = Gradient("#7B4687", "#60346B");
            BtnTrocarOperador.Background = Gradient("#30383C", "#20272A");
            BtnTrocarOperador.Foreground = Brush("#FFFFFF");
            BtnCreditoProduto.Background = Gradient("#E8791C", "#C65E0B");
            BtnEntrega.Background = Gradient("#39B963", "#24934A");
            BtnEntrega.Foreground = Brush("#FFFFFF");
            // Forces white on the button and on every TextBlock inside it. Text placed in a
            // TextBlock would not necessarily follow the button's Foreground.
            foreach (Button botao in new[] { Lancar, BtnCreditoProduto, BtnEntrega, BtnCreditosCliente, ProcurarCliente, BtnFinalizar, BtnOrcamento, BtnReceberFiado, BtnTrocarOperador })
            {
                botao.Foreground = Brush("#FFFFFF");
                foreach (TextBlock textoBotao in EnumerarDescendentes<TextBlock>(botao))
                {
                    textoBotao.Foreground = Brush("#FFFFFF");
                }
            }
            PainelTipoVenda.Background = Gradient("#363D42", "#2D3439");
            PainelTipoVenda.BorderBrush = Brush("#4C585E");
            gridCarrinho.Background = fundoPainel;
            gridCarrinho.Foreground = texto;
            gridCarrinho.RowBackground = Brush("#243239");
            gridCarrinho.AlternatingRowBackground = Brush("#293840");
            gridCarrinho.BorderBrush = borda;
            gridCarrinho.HorizontalGridLinesBrush = Brush("#3A4B53");
            gridCarrinho.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
            // Rows and headers are fixed at 36 units in this theme only. The light theme does not
            // set these values.
            gridCarrinho.RowHeight = 36;
            gridCarrinho.ColumnHeaderHeight = 36;
            // Assigning a new Style replaces any header style the grid had before, including one
            // set by the other theme. The font path is resolved relative to the application.
            gridCarrinho.ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(BackgroundProperty, fundoCampo),
                    new Setter(ForegroundProperty, textoSuave),
                    new Setter(FontFamilyProperty, new FontFamily("./LatoFont/#Lato")),
                    new Setter(FontSizeProperty, 12.5),
                    new Setter(FontWeightProperty, FontWeights.SemiBold),
                    new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(BorderBrushProperty, borda),
                    new Setter(BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(DataGridColumnHeader.SeparatorVisibilityProperty, Visibility.Collapsed),
                    new Setter(PaddingProperty, new Thickness(9,0,4,0))
                }
            };
        }

        /// <summary>
        /// Light palette. It covers most of the elements the neon theme touches, but some neon-only
        /// values are not reset here: CabecalhoPagamento, the LinhaX rows, the weight field border
        /// brush, the grid's horizontal line brush, row height and header height. If neon was
        /// applied first in the same window, those values remain.
        /// </summary>
        private void AplicarTemaPdvPadraoModerno()
        {
            var fundoTela = Brush("#F1F5F9");
            var fundoPainelEscuro = Brush("#1E293B");
            var fundoPainelClaro = Brush("#FFFFFF");
            var fundoCampo = Brush("#F8FAFC");
            var borda = Brush("#CBD5E1");
            var textoEscuro = Brush("#0F172A");
            var textoSuave = Brush("#64748B");
            var verde = Brush("#10B981");
            var azul = Brush("#3B82F6");

            Resources["CorSegmentoSelecionadoPdv"] = Brush("#2563EB");
            Resources["CorSegmentoTextoPdv"] = Brush("#334155");

            Background = fundoTela;
            LayoutPdv.Background = fundoTela;
            LayoutPdv.Margin = new Thickness(8);

            BarraTopo.Background = Brush("#0F172A");
            BarraTopo.BorderBrush = Brush("#0F172A");
            BarraTopo.BorderThickness = new Thickness(0);
            BarraTopo.Effect = Glow("#000000", 0.18, 14);

            PainelInserirProduto.Background = fundoPainelEscuro;
            PainelCliente.Background = fundoPainelClaro;
            PainelCarrinho.Background = fundoPainelClaro;
            PainelPagamento.Background = fundoPainelClaro;
            PainelTotalCompra.Background = fundoCampo;
            PainelTroco.Background = Brush("#ECFDF5");
            BarraRodape.Background = Gradient("#23262C", "#1C1F24");

            // Much lighter glow than the neon theme (opacity 0.06, blur 10), so the panels only
            // look slightly raised.
            foreach (var painel in new[] { PainelInserirProduto, PainelCliente, PainelCarrinho, PainelPagamento, PainelTotalCompra, PainelTroco, BarraRodape })
            {
                painel.BorderBrush = borda;
                painel.BorderThickness = new Thickness(1);
                painel.Effect = Glow("#000000", 0.06, 10);
            }

            // Restyles every Border under the payment panel as an input field, except the three
            // that keep their own look. The walk also returns the root itself when it is a Border,
            // so PainelPagamento would take these field values too and lose its glow.
            foreach (var campo in EnumerarDescendentes<Border>(PainelPagamento))
            {
                if (ReferenceEquals(campo, PainelTotalCompra)
                    || ReferenceEquals(campo, PainelTipoVenda)
                    || ReferenceEquals(campo, PainelTroco))
                {
                    continue;
                }

                campo.Background = fundoCampo;
                campo.BorderBrush = borda;
                campo.BorderThickness = new Thickness(1);
                campo.Effect = null;
            }

            // PainelTipoVenda was skipped by the loop above, so its colors are set here.
            PainelTipoVenda.Background = Brush("#F1F5F9");
            PainelTipoVenda.BorderBrush = borda;
            PainelTroco.BorderBrush = Brush("#A7F3D0");

            lblVisorProduto.Foreground = verde;
            lblOperador.Foreground = Brush("#94A3B8");
            lblVisorDetalhes.Foreground = Brush("#CBD5E1");
            lblVisorTotalItem.Foreground = Brush("#FFFFFF");
            lblVisorTotalItem.Effect = null;

            lblTotalVenda.Foreground = textoEscuro;
            lblTotalVenda.Effect = null;

            lblTroco.Foreground = verde;
            lblTroco.Effect = null;
            lblNomeCliente.Foreground = Brush("#EF4444");
            lblTituloInserirProduto.Foreground = Brush("#94A3B8");
            lblTituloPagamento.Foreground = textoSuave;

            // Muted text for the payment panel. The total, change and trade-in credit labels are
            // skipped so they keep the colors assigned above.
            foreach (var texto in EnumerarDescendentes<TextBlock>(PainelPagamento))
            {
                if (ReferenceEquals(texto, lblTotalVenda)
                    || ReferenceEquals(texto, lblTroco)
                    || ReferenceEquals(texto, lblCreditoTroca))
                {
                    continue;
                }

                texto.Foreground = textoSuave;
            }

            foreach (var opcao in EnumerarDescendentes<RadioButton>(PainelPagamento))
            {
                opcao.Foreground = textoEscuro;
            }

            // The border brush is also cleared here, unlike in the neon theme, so a brush left by
            // an earlier theme does not show.
            foreach (var campoInterno in new[] { txtDinheiro, txtValorCartao, txtPix, txtDesconto, txtAcrescimo })
            {
                campoInterno.Background = Brushes.Transparent;
                campoInterno.BorderThickness = new Thickness(0);
                campoInterno.BorderBrush = Brushes.Transparent;
                campoInterno.CaretBrush = textoEscuro;
            }

            txtDinheiro.Foreground = textoEscuro;
            txtValorCartao.Foreground = azul;
            txtPix.Foreground = Brush("#047857");
            txtDesconto.Foreground = Brush("#DC2626");
            // Surcharge uses the same blue as card payment in this theme. Only discount stands
            // out, in red.
            txtAcrescimo.Foreground = azul;

            BtnProcurarProduto.Background = azul;
            Lancar.Background = azul;
            txtValorDesejadoPeso.Background = Brush("#475569");
            txtValorDesejadoPeso.BorderThickness = new Thickness(0);
            txtValorDesejadoPeso.Foreground = Brush("#FFFFFF");
            ProcurarCliente.Background = fundoCampo;
            ProcurarCliente.Foreground = textoEscuro;
            BtnCreditosCliente.Background = Brush("#ECFDF5");
            BtnCreditosCliente.Foreground = Brush("#047857");
            BtnFinalizar.Background = verde;
            BtnFinalizar.Foreground = Brush("#FFFFFF");
            // Clears the green glow the neon theme gives the finish button.
            BtnFinalizar.Effect = null;
            BtnOrcamento.Background = azul;
            BtnReceberFiado.Background = verde;
            BtnTrocarOperador.Background = Brush("#334155");
            BtnTrocarOperador.Foreground = Brush("#FFFFFF");
            BtnCreditoProduto.Background = Brush("#A86B2D");
            CabecalhoCarrinho.Background = Brush("#232D3B");

            BtnEntrega.Background = Brush("#25D366");
            BtnEntrega.Foreground = Brush("#FFFFFF");
            gridCarrinho.Background = fundoPainelClaro;
            gridCarrinho.Foreground = textoEscuro;
            gridCarrinho.RowBackground = fundoCampo;
            gridCarrinho.AlternatingRowBackground = fundoPainelClaro;
            gridCarrinho.BorderBrush = borda;
            // No grid lines: rows are told apart only by the alternating backgrounds fundoCampo
            // and white.
            gridCarrinho.GridLinesVisibility = DataGridGridLinesVisibility.None;
            gridCarrinho.ColumnHeaderStyle = new Style(typeof(DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(BackgroundProperty, fundoCampo),
                    new Setter(ForegroundProperty, textoSuave),
                    new Setter(FontWeightProperty, FontWeights.Bold),
                    new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(DataGridColumnHeader.SeparatorVisibilityProperty, Visibility.Collapsed),
                    new Setter(PaddingProperty, new Thickness(10))
                }
            };
        }

        /// <summary>
        /// Shared recoloring pass for a subtree. Labels and text blocks become textoSuave, and
        /// radio buttons lose any local color.
        /// </summary>
        private void AplicarTemaTexto(DependencyObject raiz, Brush texto, Brush textoSuave)
        {
            foreach (var label in EnumerarDescendentes<Label>(raiz))
            {
                label.Foreground = textoSuave;
            }

            foreach (var bloco in EnumerarDescendentes<TextBlock>(raiz))
            {
                // These three labels carry values that have their own highlight color, so this
                // generic pass leaves them alone.
                if (ReferenceEquals(bloco, lblTotalVenda)
                    || ReferenceEquals(bloco, lblTroco)
                    || ReferenceEquals(bloco, lblNomeCliente))
                {
                    continue;
                }

                bloco.Foreground = textoSuave;
            }

            foreach (var opcao in EnumerarDescendentes<RadioButton>(raiz))
            {
                // ClearValue removes only the locally set Foreground, so the radio button falls
                // back to its style or the inherited value instead of a color left by a previous
                // theme.
                opcao.ClearValue(ForegroundProperty);
            }
        }

        /// <summary>
        /// Lazy depth-first, pre-order walk of the visual tree that yields the root itself when it
        /// is a T. For a Border holding a StackPanel with two TextBlocks, asking for TextBlock
        /// yields both in child order; asking for Border yields the root first. Only elements
        /// already in the visual tree at enumeration time are reached.
        /// </summary>
        private static IEnumerable<T> EnumerarDescendentes<T>(DependencyObject raiz) where T : DependencyObject
        {
            if (raiz is T direto)
            {
                yield return direto;
            }

            var quantidade = VisualTreeHelper.GetChildrenCount(raiz);
            for (var indice = 0; indice < quantidade; indice++)
            {
                var filho = VisualTreeHelper.GetChild(raiz, indice);
                foreach (var descendente in EnumerarDescendentes<T>(filho))
                {
                    yield return descendente;
                }
            }
        }

        /// <summary>
        /// Builds a new brush on every call, so two calls with the same hex never return the same
        /// instance for ReferenceEquals checks. An unparseable string throws.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        }

        /// <summary>
        /// The gradient runs diagonally from the top-left corner (first color) to the bottom-right
        /// corner (second color) in the element's relative coordinates.
        /// </summary>
        private static LinearGradientBrush Gradient(string inicio, string fim)
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString(inicio)!, 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString(fim)!, 1)
                }
            };
        }

        /// <summary>
        /// ShadowDepth 0 keeps the shadow centered under the element, so it shows as an even glow
        /// whose strength comes from opacity and blur.
        /// </summary>
        private static System.Windows.Media.Effects.DropShadowEffect Glow(string hex, double opacidade, double blur)
        {
            return new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString(hex)!,
                Opacity = opacidade,
                BlurRadius = blur,
                ShadowDepth = 0
            };
        }

        /// <summary>
        /// Null, empty or whitespace names show as "SEM USUARIO". Otherwise the name is trimmed and
        /// upper-cased, so " caixa 1 " becomes "Operador: CAIXA 1".
        /// </summary>
        private void AtualizarOperadorTela()
        {
            string nomeOperador = string.IsNullOrWhiteSpace(Sessao.NomeUsuario)
                ? "SEM USUARIO"
                : Sessao.NomeUsuario.Trim().ToUpperInvariant();

            lblOperador.Text = $"Operador: {nomeOperador}";
        }

        /// <summary>
        /// When the session is ending under force, the window closes without any prompt.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Sessao.EncerramentoForcado)
            {
                return;
            }

            // Asks only when the warning is not suppressed and the cart table holds at least one
            // row. An empty or null cart closes silently.
            if (!ignorarAvisoCarrinhoAoFechar && carrinho != null && carrinho.Rows.Count > 0)
            {
                // Pergunta se ele realmente tem certeza que quer sair sem finalizar a venda
                MessageBoxResult confirmacao = MensagemBox.ShowFixaAoOwner(
                    this,
                    "Atenção! Existem itens no carrinho.\n\n" +
                    "Se você fechar o PDV agora, esta venda em andamento será CANCELADA e perdida.\n\n" +
                    "Deseja realmente fechar a tela?",
                    "Venda em Andamento",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Se ele apertar "Não"
                if (confirmacao == MessageBoxResult.No)
                {
                    e.Cancel = true; // Cancel = true significa CANCELAR o fechamento da janela. Ele volta pra venda!
                    return; // Sai da função para não rodar o resto do código
                }

                // Reached only after the user confirms. Any pending delivery is cancelled with
                // this reason text before the window finishes closing.
                CancelarEntregaPendente("PDV fechado com a venda ainda em andamento.");
            }
        }
    }
}
