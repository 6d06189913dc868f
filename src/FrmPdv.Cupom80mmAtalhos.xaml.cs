/*
 * Draws a non-fiscal 80 mm receipt onto a GDI+ surface, reformats currency text boxes as the
 * operator types, and routes keyboard shortcuts for the point-of-sale window. The receipt renderer
 * walks the cart table and reads discount, surcharge and payment boxes through ParseMoeda. It
 * moves one vertical cursor down the page, and each drawing helper returns the next cursor value.
 * Moeda_TextChanged writes with the current culture and ParseMoeda reads with it, so formatted
 * text parses back to the same amount. The key handler tries its checks in a fixed order: reader
 * blocking, autocomplete, Ctrl shortcuts, navigation, Enter and Escape, then function keys.
 * Payment shortcuts first pass through CarrinhoPossuiItensParaPagamento, which resolves any
 * product still pending in the entry fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pdv_2._0.Services;
using Wpf = System.Windows;
using WpfControls = System.Windows.Controls;
using WpfInput = System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmPdv
    {
        /// <summary>
        /// Renders the whole receipt top to bottom and returns the vertical position just below the
        /// last line plus 6, which is the height of the content in the surface's units.
        /// </summary>
        private int DesenharCupomPdv80mm(Graphics g)
        {
            // Calcular os cortes com a largura visivel evita cortar o cupom a direita.
            int larguraCupom = Math.Max(1, (int)Math.Round(g.VisibleClipBounds.Width));
            // Horizontal margin on each side; with a visible width of 280 the usable width is 280
            // - 24 = 256, clamped to at least 1 so a very narrow surface never yields a zero or
            // negative rectangle.
            const int margem = 12;
            int larguraUtil = Math.Max(1, larguraCupom - (margem * 2));
            // Reused with retanguloLinha to center a line or push a value against the right edge
            // of the usable width on the current row.
            using var formatoCentro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            using var formatoDireita = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near };
            // Every font and format is declared with using, so all of them are disposed when the
            // method returns.
            using var fonteTitulo = new Font("Arial", 8.4f, System.Drawing.FontStyle.Bold);
            using var fonteSubtitulo = new Font("Arial", 7.8f, System.Drawing.FontStyle.Bold);
            using var fonteItem = new Font("Consolas", 7.9f, System.Drawing.FontStyle.Bold);
            using var fonteItemTotal = new Font("Consolas", 8.4f, System.Drawing.FontStyle.Bold);
            using var fonteTotal = new Font("Arial", 8.3f, System.Drawing.FontStyle.Bold);
            using var fonteSubtotal = new Font("Arial", 8.3f, System.Drawing.FontStyle.Bold);
            // Row height for item description lines only; header, totals and payment rows use
            // their own step sizes passed to the helpers.
            const int alturaLinha = 12;
            // Cursor kept as float, but every helper call truncates it to int, so fractional
            // positions are dropped at each call.
            float y = 10;
            int larguraLinha = larguraUtil;

            // Linha de referencia para evitar texto muito a direita no cupom.
            var retanguloLinha = new RectangleF(margem, 0, larguraLinha, 20);
            // --- CABEÇALHO ---
            if (string.IsNullOrEmpty(nomeLoja))
                CarregarDadosEmpresa();

            // Each centered header call advances the cursor by exactly 10, whatever the text
            // length.
            y = DesenharTextoCentralizado(
                g,
                (nomeLoja ?? string.Empty).ToUpperInvariant(),
                fonteTitulo,
                (int)y,
                larguraCupom,
                10);
            y = DesenharTextoCentralizado(
                g,
                enderecoLoja ?? string.Empty,
                fonteSubtitulo,
                (int)y,
                larguraCupom,
                10);
            y = DesenharTextoCentralizado(
                g,
                cidadeUfLoja ?? string.Empty,
                fonteSubtitulo,
                (int)y,
                larguraCupom,
                10);
            // Small gap, a dashed separator, then 14 units before the title.
            y += 2;
            DesenharSeparadorCupom(g, fonteItem, margem, (int)y, larguraLinha);
            y += 14;
            // The date is drawn on the row the title call returned, centered in retanguloLinha,
            // which is 20 units tall.
            y = DesenharTextoCentralizado(g, "CUPOM NAO FISCAL", fonteTotal, (int)y, larguraCupom, 10);
            retanguloLinha.Y = y;
            g.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), fonteSubtitulo, Brushes.Black, retanguloLinha, formatoCentro);
            y += 14;
            DesenharSeparadorCupom(g, fonteItem, margem, (int)y, larguraLinha);
            y += 14;

            // --- LISTA DE PRODUTOS ---
            decimal subtotalItens = 0;
            // One block per cart row; qtd and preco_venda must hold values Convert.ToDecimal
            // accepts, because a DBNull there throws instead of defaulting to zero.
            foreach (DataRow row in carrinho.Rows)
            {
                decimal qtd = Convert.ToDecimal(row["qtd"]);
                decimal preco = Convert.ToDecimal(row["preco_venda"]);
                // Line total is quantity times unit price, e.g. 1.5 x 4.00 = 6.00, and it also
                // feeds the printed items subtotal.
                decimal total = qtd * preco;
                subtotalItens += total;

                // --- LINHA DO ITEM ---
                string descricaoItem = MontarDescricaoItemCupomComCredito(row, "descricao", "qtd")
                    .Trim()
                    .ToUpperInvariant();
                // The description is wrapped to the usable width with the larger item font, and
                // each wrapped line takes 12 units.
                foreach (string linhaDescricao in QuebrarTextoCupom(g, descricaoItem, fonteItemTotal, larguraUtil))
                {
                    g.DrawString(linhaDescricao, fonteItemTotal, Brushes.Black, margem, y);
                    y += alturaLinha;
                }
                // Falls back to UN when the table has no unidade column or the cell converts to
                // null.
                string unidadeItemCupom = row.Table.Columns.Contains("unidade") ? row["unidade"]?.ToString() ?? "UN" : "UN";
                // Indented quantity-times-price line; the price uses the current culture's
                // currency format.
                string quantidadePreco = $"{QuantidadeFormatador.SemUnidade(qtd, unidadeItemCupom)} x {preco:C2}";
                g.DrawString(quantidadePreco, fonteItem, Brushes.Black, margem + 8, y);
                // The row total is right-aligned on the same row as the quantity line, so the two
                // share one vertical step.
                retanguloLinha.Y = y;
                g.DrawString(total.ToString("C2"), fonteItemTotal, Brushes.Black, retanguloLinha, formatoDireita);
                // Adds 4 units of spacing after each item on top of the normal row height.
                y += alturaLinha + 4;
            }
            // Separator and a 15-unit step before the totals block.
            DesenharSeparadorCupom(g, fonteItem, margem, (int)y, larguraLinha);
            y += 15;

            // --- TOTAIS ---
            decimal desconto = ParseMoeda(txtDesconto.Text);
            // Both values come from the text boxes through ParseMoeda, so empty or unparseable
            // text counts as zero.
            decimal acrescimo = ParseMoeda(txtAcrescimo.Text);
            // The items subtotal is the sum computed in the loop above, not a value read from the
            // form.
            y = DesenharLinhaValorCupom(g, "Subtotal itens", subtotalItens.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
            // Discount and surcharge rows are printed only when positive; each row advances the
            // cursor by 13.
            if (desconto > 0)
                y = DesenharLinhaValorCupom(g, "Desconto", desconto.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
            if (acrescimo > 0)
                y = DesenharLinhaValorCupom(g, "Acrescimo", acrescimo.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
            DesenharSeparadorCupom(g, fonteItem, margem, (int)y, larguraLinha);
            y += 15;

            // TOTAL FINAL
            retanguloLinha.Y = y;
            // The amount due is copied verbatim from the total label rather than recomputed here,
            // drawn right-aligned on the same row.
            g.DrawString("TOTAL A PAGAR", fonteTotal, Brushes.Black, margem, y);
            g.DrawString(lblTotalVenda.Text, fonteSubtotal, Brushes.Black, retanguloLinha, formatoDireita);
            y += 20;

            // PAGAMENTOS
            DesenharSeparadorCupom(g, fonteItem, margem, (int)y, larguraLinha);
            y += 15;
            g.DrawString("FORMA DE PAGAMENTO", fonteTotal, Brushes.Black, margem, y);
            y += 14;

            // Payment amounts are parsed from their boxes; anything that fails to parse is treated
            // as zero and its row is skipped.
            decimal dinheiro = ParseMoeda(txtDinheiro.Text);
            decimal pix = ParseMoeda(txtPix.Text);
            decimal cartao = ParseMoeda(txtValorCartao.Text);
            // Store credit is printed only when a credit object exists and is flagged as held for
            // the customer; otherwise it counts as zero.
            decimal creditoTroca = (creditoTrocaAtual?.CreditoGuardadoCliente ?? false) ? creditoTrocaAplicado : 0;

            if (creditoTroca > 0)
                y = DesenharLinhaValorCupom(g, "Credito cliente", creditoTroca.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);

            if (dinheiro > 0)
                y = DesenharLinhaValorCupom(g, "Dinheiro", dinheiro.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
            if (pix > 0)
            {
                y = DesenharLinhaValorCupom(g, "Pix", pix.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
                // Pix details are wrapped 10 units narrower than the usable width because they are
                // drawn indented by 8. Blank fragments are skipped, and blank text yields a single
                // empty string, so nothing is drawn for it.
                string textoPix = MontarDetalhePixCupom();
                foreach (string linhaPix in QuebrarTextoCupom(g, textoPix, fonteSubtitulo, larguraUtil - 10))
                {
                    if (!string.IsNullOrWhiteSpace(linhaPix))
                    {
                        g.DrawString(linhaPix, fonteSubtitulo, Brushes.Black, margem + 8, y);
                        y += 12;
                    }
                }
            }
            if (cartao > 0)
            {
                // Only card entries with a positive gross value are listed. If none exist, a
                // single row uses the card field total with tipoCartaoUsado, and Trim drops the
                // trailing space when that type is empty.
                var pagamentosCartaoCupom = cartoesUsados.Where(c => c.ValorBruto > 0).ToList();
                if (pagamentosCartaoCupom.Count == 0)
                {
                    y = DesenharLinhaValorCupom(g, $"Cartao {tipoCartaoUsado}".Trim(), cartao.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
                }
                else
                {
                    foreach (var pagamentoCartao in pagamentosCartaoCupom)
                    {
                        // One row per card, labelled with its sequence and receipt description;
                        // the gross value is printed, not the field total.
                        string rotulo = $"Cartao {pagamentoCartao.Sequencia} {pagamentoCartao.DescricaoCupom}".Trim();
                        y = DesenharLinhaValorCupom(g, rotulo, pagamentoCartao.ValorBruto.ToString("C2"), fonteItem, margem, larguraUtil, (int)y, 13);
                    }
                }
            }

            // Change is cash plus Pix plus card minus the parsed total label; e.g. total 50,00
            // paid with 60,00 cash prints 10,00. Zero or negative change prints no row.
            decimal totalRecebido = dinheiro + pix + cartao;
            decimal totalVenda = ParseMoeda(lblTotalVenda.Text);
            decimal troco = totalRecebido - totalVenda;
            if (troco > 0)
                y = DesenharLinhaValorCupom(g, "Troco", troco.ToString("C2"), fonteItemTotal, margem, larguraUtil, (int)y, 13);

            DesenharSeparadorCupom(g, fonteItem, margem, (int)y, larguraLinha);
            y += 15;

            // Only the exact label text CONSUMIDOR FINAL is replaced; any other name is trimmed
            // and upper-cased before wrapping.
            string clienteCupom = lblNomeCliente.Text == "CONSUMIDOR FINAL"
                ? "NAO IDENTIFICADO"
                : (lblNomeCliente.Text ?? string.Empty).Trim().ToUpperInvariant();
            foreach (string linhaCliente in QuebrarTextoCupom(g, "CLIENTE: " + clienteCupom, fonteSubtitulo, larguraUtil))
            {
                g.DrawString(linhaCliente, fonteSubtitulo, Brushes.Black, margem, y);
                y += 12;
            }
            retanguloLinha.Y = y;
            // A second timestamp is taken with a fresh DateTime.Now, so it can differ from the
            // header time by the rendering delay.
            g.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), fonteSubtitulo, Brushes.Black, retanguloLinha, formatoCentro);
            y += 14;

            y = DesenharTextoCentralizado(
                g,
                "Obrigado pela preferencia!",
                fonteSubtitulo,
                (int)y,
                larguraCupom,
                13);

            // The extra 6 leaves a small bottom margin in the reported height.
            return (int)y + 6;
        }

        /// <summary>
        /// Centers text in a box starting at x = 10 plus the offset and spanning the receipt width
        /// minus 20, independent of the 12-unit margin. The box is alturaLinha + 4 tall and clips
        /// anything drawn past it. Returns y + alturaLinha.
        /// </summary>
        private static int DesenharTextoCentralizado(
            Graphics g,
            string texto,
            Font fonte,
            int y,
            int larguraCupom,
            int alturaLinha,
            int deslocamentoX = 0)
        {
            using var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            var retangulo = new RectangleF(10 + deslocamentoX, y, Math.Max(1, larguraCupom - 20), alturaLinha + 4);
            g.DrawString(texto, fonte, Brushes.Black, retangulo, formato);
            return y + alturaLinha;
        }

        // Cada linha no padrao rotulo a esquerda + valor a direita.
        private static int DesenharLinhaValorCupom(
            Graphics g,
            string titulo,
            string valor,
            Font fonte,
            int margem,
            int larguraUtil,
            int y,
            int alturaLinha = 13,
            int recuoDireita = 0)
        {
            using var formatoValor = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near };
            // The value box starts at the left margin and spans the usable width minus
            // recuoDireita, so right alignment puts the value against the right edge. The label is
            // drawn upper-cased at the margin on the same row.
            var retanguloValor = new RectangleF(margem, y, Math.Max(1, larguraUtil - recuoDireita), alturaLinha + 2);
            g.DrawString(titulo.ToUpperInvariant(), fonte, Brushes.Black, margem, y);
            g.DrawString(valor, fonte, Brushes.Black, retanguloValor, formatoValor);
            return y + alturaLinha;
        }

        private static void DesenharSeparadorCupom(Graphics g, Font fonte, int margem, int y, int larguraUtil)
        {
            // Dash count is a fixed estimate of one dash per 8 units with a floor of 20, e.g. 256
            // / 8 = 32 dashes; the font is not measured.
            int caracteresDisponiveis = Math.Max(20, larguraUtil / 8);
            g.DrawString(new string('-', caracteresDisponiveis), fonte, Brushes.Black, margem, y);
        }

        /// <summary>
        /// Greedy word wrap. Words are added to the current line while the measured width fits, and
        /// a line is closed as soon as the next word would overflow.
        /// </summary>
        private static List<string> QuebrarTextoCupom(Graphics g, string texto, Font fonte, int larguraMaxima)
        {
            var linhas = new List<string>();
            // Blank input returns one empty line, so callers always iterate at least once. An
            // empty item description therefore still advances the cursor by one row.
            if (string.IsNullOrWhiteSpace(texto))
            {
                linhas.Add(string.Empty);
                return linhas;
            }

            // Splits on spaces only; tabs and line breaks stay inside words and are measured as
            // part of them.
            var palavras = texto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string atual = string.Empty;

            foreach (var palavra in palavras)
            {
                string teste = string.IsNullOrEmpty(atual) ? palavra : atual + " " + palavra;
                float largura = g.MeasureString(teste, fonte).Width;

                if (largura <= larguraMaxima)
                {
                    atual = teste;
                    continue;
                }

                // The first word never flushes an empty line, because atual is still empty at that
                // point.
                if (!string.IsNullOrEmpty(atual))
                    linhas.Add(atual);

                // A single word wider than the limit becomes its own line unbroken and may extend
                // past the usable width.
                atual = palavra;
            }

            if (!string.IsNullOrEmpty(atual))
                linhas.Add(atual);

            return linhas;
        }

        /// <summary>
        /// Detaches itself before rewriting Text, because setting Text inside the handler would
        /// raise TextChanged again and recurse.
        /// </summary>
        private void Moeda_TextChanged(object sender, WpfControls.TextChangedEventArgs e)
        {
            var txt = (WpfControls.TextBox)sender;
            txt.TextChanged -= Moeda_TextChanged;
            try
            {
                // Keeps digits only and drops leading zeros, so typing 12,345 gives 12345 and
                // later 123,45; an empty result resets the field to 0,00.
                string somenteNumeros = Regex.Replace(txt.Text, @"[^0-9]", "").TrimStart('0');
                if (string.IsNullOrEmpty(somenteNumeros))
                {
                    txt.Text = "0,00";
                }
                else
                {
                    // Padding to three digits keeps two decimal places for short input, e.g. 5
                    // becomes 005 and then 0.05.
                    somenteNumeros = somenteNumeros.PadLeft(3, '0');
                    double valor = Convert.ToDouble(somenteNumeros) / 100;
                    // Formats with the current culture so the text reads back through ParseMoeda,
                    // which parses with the same culture.
                    txt.Text = valor.ToString("N2", CultureInfo.CurrentCulture);
                }
                // Puts the caret at the end so each new digit is appended to the right, shifting
                // the amount up one decimal place.
                txt.CaretIndex = txt.Text.Length;
                // zera o valor guardado do cartao quando o campo opera no Pdv
                // e foi totalmente limpo para evitar que o valor antigo seja usado na finalizacao
                if (txt.Name == "txtValorCartao" && ParseMoeda(txt.Text) == 0)
                {
                    // When the card field drops to zero, all stored card state is cleared and the
                    // card fee surcharge is reset, so a later sale close cannot pick up the old
                    // card values.
                    valorLiquidoRecebido = 0;
                    tipoCartaoUsado = "";
                    cartoesUsados.Clear();
                    AtualizarAcrescimoTaxaCartao(0m);
                }
                if (txt.Name == "txtPix" && ParseMoeda(txt.Text) == 0)
                    LimparSelecaoPix();

                // Totals are recalculated after every edit, including the reset to zero.
                AtualizarTotalVenda();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the text box keeps working.
                ErroTecnicoService.Registrar("FrmPdv.Moeda_TextChanged", ex);
            }
            // Reattached after the try/catch, so the handler is restored even when an exception
            // was caught.
            txt.TextChanged += Moeda_TextChanged;
        }

        /// <summary>
        /// Strips the R$ symbol, trims, and parses with NumberStyles.Any in the current culture;
        /// null or unparseable text yields 0. Under pt-BR, 1.234,56 gives 1234.56.
        /// </summary>
        private static decimal ParseMoeda(string? t) => decimal.TryParse(t?.Replace("R$", "").Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out var v) ? v : 0;

        /// <summary>
        /// Returns 0 when the column is absent or the cell is DBNull; any other value must be
        /// convertible, or Convert throws.
        /// </summary>
        private static decimal ValorDecimal(DataRow row, string coluna)
        {
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(row[coluna]);
        }

        /// <summary>
        /// Same rule as ValorDecimal for integers: a missing column or DBNull gives 0.
        /// </summary>
        private static int ValorInteiro(DataRow row, string coluna)
        {
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value)
                return 0;
            return Convert.ToInt32(row[coluna]);
        }

        private bool BloquearLeituraEmCampoNumerico(
            Wpf.UIElement? foco,
            WpfInput.Key tecla)
        {
            // Only the seven numeric entry boxes are passed on as the focused field; for any other
            // focus, protecaoLeitor receives null.
            var textBoxFoco = foco as WpfControls.TextBox;
            if (textBoxFoco != txtDinheiro
                && textBoxFoco != txtPix
                && textBoxFoco != txtValorCartao
                && textBoxFoco != txtQuantidade
                && textBoxFoco != txtValorDesejadoPeso
                && textBoxFoco != txtDesconto
                && textBoxFoco != txtAcrescimo)
            {
                textBoxFoco = null;
            }

            // The two callbacks save and restore substituirDinheiroNaProximaDigitacao through
            // substituirAntesDaRajada around the decision protecaoLeitor makes for this key.
            return protecaoLeitor.Bloquear(
                textBoxFoco,
                tecla,
                () => substituirAntesDaRajada = substituirDinheiroNaProximaDigitacao,
                () => substituirDinheiroNaProximaDigitacao = substituirAntesDaRajada);
        }

        private void FrmPdv_PreviewKeyDown(object sender, WpfInput.KeyEventArgs e)
        {
            var foco = WpfInput.Keyboard.FocusedElement as Wpf.UIElement;
            // Alt combinations arrive as Key.System with the real key in SystemKey, so tecla holds
            // the actual key for the shortcut checks.
            var tecla = e.Key == WpfInput.Key.System ? e.SystemKey : e.Key;

            // A blocked key is consumed before any shortcut runs.
            if (BloquearLeituraEmCampoNumerico(foco, tecla))
            {
                e.Handled = true;
                return;
            }

            bool ctrl = (WpfInput.Keyboard.Modifiers & WpfInput.ModifierKeys.Control) == WpfInput.ModifierKeys.Control;
            bool alt = (WpfInput.Keyboard.Modifiers & WpfInput.ModifierKeys.Alt) == WpfInput.ModifierKeys.Alt;
            bool shift = (WpfInput.Keyboard.Modifiers & WpfInput.ModifierKeys.Shift) == WpfInput.ModifierKeys.Shift;

            // Plain arrows, Enter and Escape go to the product autocomplete while its popup is
            // open. Any key it leaves unhandled continues through the checks below.
            bool autocompleteAberto = foco == txtProduto
                && popupProdutos.IsOpen
                && !ctrl
                && !alt
                && !shift
                && (tecla == WpfInput.Key.Down
                    || tecla == WpfInput.Key.Enter
                    || tecla == WpfInput.Key.Up
                    || tecla == WpfInput.Key.Escape);
            if (autocompleteAberto)
            {
                TxtProduto_PreviewKeyDown(txtProduto, e);
                if (e.Handled)
                    return;
            }

            // Each Ctrl shortcut marks the key handled even when its action then refuses to run.
            // The modifier test ignores Shift and Alt, so Ctrl+Shift+P also matches.
            if (tecla == WpfInput.Key.P && ctrl)
            {
                e.Handled = true;
                ImprimirUltimaVenda();
                return;
            }

            if (tecla == WpfInput.Key.L && ctrl)
            {
                e.Handled = true;
                TrocarOperador();
                return;
            }

            if (tecla == WpfInput.Key.R && ctrl)
            {
                e.Handled = true;
                AbrirRecebimentoFiado();
                return;
            }

            // Fiado and balcao selection first require a cart that passes the pending-product and
            // non-empty checks.
            if (tecla == WpfInput.Key.F && ctrl)
            {
                e.Handled = true;
                if (!CarrinhoPossuiItensParaPagamento()) return;
                rbFiado.IsChecked = true;
                return;
            }

            if (tecla == WpfInput.Key.B && ctrl)
            {
                e.Handled = true;
                if (!CarrinhoPossuiItensParaPagamento()) return;
                rbBalcao.IsChecked = true;
                return;
            }

            if (tecla == WpfInput.Key.O && ctrl)
            {
                e.Handled = true;
                EnviarOrcamentoImagemWhatsApp();
                return;
            }

            if (tecla == WpfInput.Key.D && ctrl)
            {
                e.Handled = true;
                BtnCreditosCliente_Click(null, null);
                return;
            }

            if (tecla == WpfInput.Key.G && ctrl)
            {
                e.Handled = true;
                BtnCreditoProduto_Click(null, null);
                return;
            }

            if (tecla == WpfInput.Key.E && ctrl)
            {
                e.Handled = true;
                BtnEntrega_Click(null, null);
                return;
            }

            if (tecla == WpfInput.Key.I && ctrl)
            {
                e.Handled = true;
                FocarCarrinhoParaNavegacao();
                return;
            }

            // seta para baixo em campos que não rolam (código de barras, quantidade, produto sem popup) leva ao carrinho
            // em txtProduto a seta e tratada no autocomplete (acima) e só cai aqui quando o popup esta fechado
            if (tecla == WpfInput.Key.Down
                && !ctrl && !alt && !shift
                && (foco == txtCodigoBarra
                    || foco == txtQuantidade
                    || (foco == txtProduto && !popupProdutos.IsOpen)))
            {
                // The arrow is consumed only when the focus actually moved to the cart; otherwise
                // it falls through to the field.
                if (FocarCarrinhoParaNavegacao())
                {
                    e.Handled = true;
                    return;
                }
            }

            // Enter in the desired-value field computes the weight quantity instead of moving
            // focus.
            if (foco == txtValorDesejadoPeso && (tecla == WpfInput.Key.Enter || tecla == WpfInput.Key.Return))
            {
                e.Handled = true;
                CalcularQuantidadePeloValorDesejado();
                return;
            }

            // This compares e.Key, not tecla, so Alt+Enter (reported as Key.System) does not enter
            // this branch.
            if (e.Key == WpfInput.Key.Enter)
            {
                if (FocoEstaNoCarrinho(foco))
                {
                    e.Handled = true;
                    AbrirAjusteItemSelecionado();
                    return;
                }

                // Buttons keep Enter unhandled so the key can reach the focused button.
                if (foco is WpfControls.Button)
                    return;

                // These four fields leave Enter unhandled, so the key continues to the focused
                // field.
                if (foco is WpfControls.TextBox focoTexto &&
                    (focoTexto.Name == "txtCodigoBarra" ||
                     focoTexto.Name == "txtProduto" ||
                     focoTexto.Name == "txtQuantidade" ||
                     focoTexto.Name == "txtCpfCliente"))
                    return;

                // For any other focused element, Enter acts like Tab and moves to the next
                // control.
                if (foco != null)
                {
                    foco.MoveFocus(new WpfInput.TraversalRequest(WpfInput.FocusNavigationDirection.Next));
                    e.Handled = true;
                }
                return;
            }

            // Escape from the cart or a payment field returns to the barcode field without asking
            // to cancel the sale.
            if (tecla == WpfInput.Key.Escape && FocoEstaNoCarrinho(foco))
            {
                e.Handled = true;
                txtCodigoBarra.Focus();
                txtCodigoBarra.SelectAll();
                return;
            }

            if (tecla == WpfInput.Key.Escape && FocoEstaEmCampoPagamento(foco))
            {
                e.Handled = true;
                txtCodigoBarra.Focus();
                txtCodigoBarra.SelectAll();
                return;
            }

            switch (tecla)
            {
                case WpfInput.Key.F1:
                    e.Handled = true;
                    if (!CarrinhoPossuiItensParaPagamento()) return;
                    // Fills cash with what Pix and card have not covered, e.g. total 100,00 with
                    // 30,00 Pix gives 70,00; when nothing remains, the cash box is left unchanged.
                    decimal valorTotalFaltante = ParseMoeda(lblTotalVenda.Text);
                    decimal jaPagoOutros = ParseMoeda(txtPix.Text) + ParseMoeda(txtValorCartao.Text);
                    decimal restantePix = valorTotalFaltante - jaPagoOutros;
                    if (restantePix > 0) txtDinheiro.Text = restantePix.ToString("N2");
                    // Set so the next typed value replaces the prefilled amount.
                    substituirDinheiroNaProximaDigitacao = true;
                    FocarCampoPagamento(txtDinheiro);
                    break;
                case WpfInput.Key.F2:
                    e.Handled = true;
                    if (!CarrinhoPossuiItensParaPagamento()) return;
                    BtnCartao_Click(null, null);
                    break;
                case WpfInput.Key.F3:
                    e.Handled = true;
                    if (!CarrinhoPossuiItensParaPagamento()) return;
                    BtnPix_Click(null, null);
                    break;
                case WpfInput.Key.F4:
                    e.Handled = true;
                    // With focus inside the CPF field, F4 raises a click on ProcurarCliente;
                    // otherwise it moves focus to the customer field.
                    if (txtCpfCliente.IsKeyboardFocusWithin)
                        ProcurarCliente.RaiseEvent(new Wpf.RoutedEventArgs(WpfControls.Primitives.ButtonBase.ClickEvent));
                    else FocarCampoCliente();
                    break;
                case WpfInput.Key.F5:
                    e.Handled = true;
                    // Shift+F5 opens the selected item adjustment without checking the cart.
                    if (shift)
                    {
                        AbrirAjusteItemSelecionado();
                        break;
                    }

                    if (!CarrinhoPossuiItensParaPagamento()) return;
                    txtDesconto.Focus();
                    txtDesconto.SelectAll();
                    break;
                case WpfInput.Key.F6:
                    e.Handled = true;
                    if (!CarrinhoPossuiItensParaPagamento()) return;
                    txtAcrescimo.Focus();
                    txtAcrescimo.SelectAll();
                    break;
                case WpfInput.Key.F8:
                    e.Handled = true;
                    AbrirTelaPesquisaProduto(txtProduto.Text);
                    break;
                case WpfInput.Key.F9:
                    e.Handled = true;
                    // Auto-repeat is ignored so holding F9 does not refocus the field repeatedly.
                    if (e.IsRepeat) return;
                    FocarCampoValorDesejadoPeso();
                    break;
                case WpfInput.Key.F10:
                    e.Handled = true;
                    if (!CarrinhoPossuiItensParaPagamento()) return;
                    BtnFinalizar_Click(null, null);
                    break;
                case WpfInput.Key.F11:
                    e.Handled = true;
                    // The permission check runs before the sangria screen opens.
                    if (!Services.PermissaoService.Exigir("abrir_sangria", "Abrir sangria")) return;
                    AbrirSangria();
                    break;
                case WpfInput.Key.F7:
                    e.Handled = true;
                    // Opens the recent sales list modally, then checks for pending exchange credit
                    // after it closes.
                    FrmUltimasVendas frm = new FrmUltimasVendas();
                    frm.Owner = this;
                    frm.ShowDialog();
                    VerificarCreditoTrocaPendente();
                    break;
                case WpfInput.Key.F12:
                    e.Handled = true;
                    // The cash register cannot be closed while the cart has rows.
                    if (carrinho.Rows.Count > 0) MensagemBox.Show("Finalize ou cancele a venda atual antes de fechar o caixa!", "Aviso", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Warning);
                    else BtnFecharCaixa_Click(null, null);
                    break;
                case WpfInput.Key.O:
                    // Reached through tecla, so Alt+O works even though it arrives as a system
                    // key; a plain O is left for typing.
                    if (!alt) return;
                    e.Handled = true;
                    EnviarOrcamentoImagemWhatsApp();
                    break;
                case WpfInput.Key.Delete:
                    // Delete clears a focused payment field. It removes an item only when the cart
                    // has focus; elsewhere it stays unhandled and the text box deletes normally.
                    if (foco is WpfControls.TextBox focoCampoPagamento && FocoEstaEmCampoPagamento(focoCampoPagamento))
                    {
                        LimparCampoPagamento(focoCampoPagamento);
                        e.Handled = true;
                        return;
                    }

                    if (!FocoEstaNoCarrinho(foco)) return;
                    e.Handled = true;
                    RemoverItem();
                    break;
                case WpfInput.Key.Escape:
                    e.Handled = true;
                    // Reached only when focus is outside the cart and payment fields. A non-empty
                    // cart requires the cancel permission and a Yes confirmation, then the
                    // cancellation is logged, the pending delivery is cancelled and the form is
                    // cleared.
                    if (carrinho.Rows.Count > 0)
                    {
                        if (!Services.PermissaoService.Exigir("cancelar_venda", "Cancelar venda em andamento"))
                        {
                            txtCodigoBarra.Focus();
                            break;
                        }

                        if (MensagemBox.Show("Deseja realmente CANCELAR esta venda e limpar o carrinho?", "Cancelar Venda", Wpf.MessageBoxButton.YesNo, Wpf.MessageBoxImage.Warning) == Wpf.MessageBoxResult.Yes)
                        {
                            // Log de cancelamento de venda
                            string detalhesCancelamento = $"Venda cancelada com {carrinho.Rows.Count} itens. Valor total era: {lblTotalVenda.Text}";
                            Services.LogService.Registrar(Sessao.NomeUsuario, "DELETAR", detalhesCancelamento);
                            CancelarEntregaPendente("Venda cancelada no PDV antes da finalização.");

                            LimparTudo();
                        }
                    }
                    else
                    {
                        txtCodigoBarra.Focus();
                        txtCodigoBarra.SelectAll();
                    }
                    break;
            }
        }

        /// <summary>
        /// Resolves any pending product first; it returns true only when that resolution succeeds
        /// and the cart then has at least one row, otherwise focus goes back to the barcode field.
        /// </summary>
        private bool CarrinhoPossuiItensParaPagamento()
        {
            if (!ResolverProdutoPendenteAntesDoPagamento())
                return false;

            if (carrinho.Rows.Count > 0)
                return true;

            txtCodigoBarra.Focus();
            txtCodigoBarra.SelectAll();
            return false;
        }

        private bool PossuiProdutoPendenteNoFormulario()
        {
            // A product counts as pending when its id and name are filled and its unit price
            // parses above zero.
            return !string.IsNullOrWhiteSpace(txtIdProd.Text)
                && !string.IsNullOrWhiteSpace(txtProduto.Text)
                && ParseMoeda(txtPrecoUnitario.Text) > 0;
        }

        private bool ResolverProdutoPendenteAntesDoPagamento()
        {
            if (!PossuiProdutoPendenteNoFormulario())
                return true;

            // Adding launches the item and succeeds only if the launch cleared the form.
            // Discarding clears the inputs. Any other choice refocuses the pending product and
            // stops the payment shortcut.
            var decisao = MostrarDecisaoProdutoPendente();
            if (decisao == ResolucaoProdutoPendente.Adicionar)
            {
                if (!PrepararValorDesejadoPendenteParaLancamento())
                    return false;

                Lancar_Click(null, null);
                return !PossuiProdutoPendenteNoFormulario();
            }

            if (decisao == ResolucaoProdutoPendente.Descartar)
            {
                LimparCamposEntrada();
                return true;
            }

            FocarProdutoPendente();
            return false;
        }

        private bool PrepararValorDesejadoPendenteParaLancamento()
        {
            // Applies only to KG products with a positive desired value; every other case returns
            // true and leaves the form unchanged.
            decimal valorPorKg = ParseMoeda(txtValorDesejadoPeso.Text);
            if (valorPorKg <= 0)
                return true;

            if (!string.Equals(unidadeSelecionadaAtual?.Trim(), "KG", StringComparison.OrdinalIgnoreCase))
                return true;

            decimal precoPorKg = ParseMoeda(txtPrecoUnitario.Text);
            if (precoPorKg <= 0)
            {
                MensagemBox.Show("O produto pendente não possui preço por KG válido.", "Produto pendente", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Warning);
                return false;
            }

            // Quantity is value divided by price per KG, rounded to 3 places away from zero, e.g.
            // 10,00 / 39,90 = 0.2506... gives 0.251.
            decimal quantidade = Math.Round(valorPorKg / precoPorKg, 3, MidpointRounding.AwayFromZero);
            // A tiny value against a high price can round to zero, e.g. 0,01 / 50,00 gives 0.000,
            // which is rejected.
            if (quantidade <= 0)
            {
                MensagemBox.Show("O valor informado resulta em uma quantidade inválida.", "Produto pendente", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Warning);
                return false;
            }

            txtQuantidade.Text = quantidade.ToString("0.000");
            // Stores both the computed quantity and the requested value alongside the text, and
            // shows the value in the item display when that label exists.
            quantidadeCalculadaPorValor = quantidade;
            subtotalCalculadoPorValor = valorPorKg;
            if (lblVisorTotalItem != null)
                lblVisorTotalItem.Text = valorPorKg.ToString("C2");

            return true;
        }

        private void FocarProdutoPendente()
        {
            // Returns focus to the desired-value field when it holds a value and is enabled;
            // otherwise focus goes to the quantity field.
            if (ParseMoeda(txtValorDesejadoPeso.Text) > 0 && txtValorDesejadoPeso.IsEnabled)
            {
                txtValorDesejadoPeso.Focus();
                txtValorDesejadoPeso.SelectAll();
                return;
            }

            txtQuantidade.Focus();
            txtQuantidade.SelectAll();
        }
    }
}
