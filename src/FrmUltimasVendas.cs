/*
 * Reprints a stored sale as a non-fiscal thermal receipt, and adds missing warranty and
 * credit-sale columns to the item table. ImprimirCupomDireto reads the store settings, the sale
 * header and its items over the shared connection `con`, closes it, then passes the rows to
 * CriarModeloCupomReimpressao. That method builds a CupomDanfeModel, which CupomDanfeLayout draws
 * through ThermalPrintHelper. DesenharCupomReimpressao57mm instead draws a similar receipt
 * straight onto a Graphics, moving a vertical cursor down the page. It shares ValorDecimal and
 * MontarDescricaoItemCupomComCredito with the model builder. GarantirColunasGarantiaVenda calls
 * GarantirColunaTabela once per column, and each call needs an open connection.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows;
using MySqlConnector;
using Pdv_2._0.Services;
using FontStyle = System.Drawing.FontStyle;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        /// <summary>
        /// Database errors and printer errors are caught by separate handlers, so each gets its own
        /// message. A failed query, or a sale id with no row, shows a message and returns before
        /// anything is sent to the printer.
        /// </summary>
        private void ImprimirCupomDireto(int idVenda, string statusVenda)
        {
            DataTable dtItens = new DataTable();
            DataTable dtVenda = new DataTable();
            // This default name is kept only when config_fiscal returns no row; the other store
            // fields then stay empty.
            string nomeLoja = "EMPRESA NÃO CADASTRADA";
            string cnpjLoja = "";
            string ieLoja = "";
            string enderecoLoja = "";
            string cidadeUfLoja = "";

            // Assigned only after the connection is closed and the sale row is known to exist.
            DataRow venda;

            try
            {
                // All three queries run on this one opened connection. The finally block closes it
                // on success and also on the early return from the catch.
                con.AbrirConexao();

                string sqlLoja = "SELECT nome_fantasia, cnpj, inscricao_estadual, logradouro, numero, bairro, cidade, uf FROM config_fiscal LIMIT 1";
                using (MySqlCommand cmdLoja = new MySqlCommand(sqlLoja, con.con))
                {
                    using (MySqlDataReader rdrLoja = cmdLoja.ExecuteReader())
                    {
                        if (rdrLoja.Read())
                        {
                            // A NULL column arrives as DBNull, whose ToString is empty. So a NULL
                            // nome_fantasia gives a blank name, not the default set above.
                            nomeLoja = rdrLoja["nome_fantasia"]?.ToString()?.ToUpper() ?? "";
                            cnpjLoja = rdrLoja["cnpj"]?.ToString() ?? "";
                            ieLoja = rdrLoja["inscricao_estadual"]?.ToString() ?? "";

                            // Parts are joined as they are, so NULL columns leave only the
                            // separators, e.g. a NULL street with number 12 in Centro gives ", 12
                            // - Centro".
                            enderecoLoja = $"{rdrLoja["logradouro"]}, {rdrLoja["numero"]} - {rdrLoja["bairro"]}";
                            cidadeUfLoja = $"{rdrLoja["cidade"]} / {rdrLoja["uf"]}";
                        }
                    }
                }

                // The subquery sums only the movements of this sale whose type is USO, compared
                // case-insensitively, with a NULL type treated as empty. IFNULL turns "no
                // movements" into 0. The LEFT JOINs keep the sale when the client or user row is
                // missing and put fallback names in their place.
                string sqlVenda = @"
    SELECT v.data_venda, v.valor_total, v.desconto, v.acrescimo, 
           v.pago_dinheiro, v.pago_cartao, v.pago_pix, v.troco, v.tipo_cartao,
           IFNULL((SELECT SUM(m.valor)
                   FROM cliente_credito_valor_movimentos m
                   WHERE m.id_venda = v.id
                     AND UPPER(IFNULL(m.tipo, '')) = 'USO'), 0) AS credito_cliente_usado,
           COALESCE(c.nome, 'CONSUMIDOR FINAL') AS nome_cliente,
           COALESCE(u.nome, 'SEM VENDEDOR') AS vendedor
    FROM vendas v 
    LEFT JOIN cliente c ON v.id_cliente = c.id 
    LEFT JOIN usuarios u ON v.id_usuario = u.id
    WHERE v.id = @id";

                using (MySqlCommand cmdVenda = new MySqlCommand(sqlVenda, con.con))
                {
                    cmdVenda.Parameters.AddWithValue("@id", idVenda);
                    using (MySqlDataAdapter daVenda = new MySqlDataAdapter(cmdVenda))
                    {
                        daVenda.Fill(dtVenda);
                    }
                }

                // The item name uses the name stored on the item first, then the product
                // description, then a literal. NULLIF makes an empty stored name fall through. The
                // credit join matches credit records that came from this same sale for the same
                // product, and each matching credit row produces its own result row. qtd_credito
                // is 0 when nothing matches.
                string sqlItens = @"
                    SELECT
                        COALESCE(NULLIF(i.nome_produto, ''), p.descricao, 'PRODUTO') AS nome_produto,
                        COALESCE(NULLIF(p.unidade, ''), 'UN') AS unidade,
                        i.quantidade,
                        i.valor_unitario,
                        i.subtotal,
                        IFNULL(cc.quantidade_original, 0) AS qtd_credito,
                        IFNULL(cc.saldo, 0) AS saldo_credito
                    FROM itens_venda i
                    LEFT JOIN produtos p ON i.id_produto = p.id
                    LEFT JOIN cliente_credito_produtos cc ON cc.id_venda_origem = i.id_venda AND cc.id_produto = i.id_produto
                    WHERE i.id_venda = @id";

                using (MySqlCommand cmdItens = new MySqlCommand(sqlItens, con.con))
                {
                    cmdItens.Parameters.AddWithValue("@id", idVenda);
                    using (MySqlDataAdapter daItens = new MySqlDataAdapter(cmdItens))
                    {
                        daItens.Fill(dtItens);
                    }
                }
            }
            catch (Exception ex)
            {
                // Returning here skips printing; the finally block still closes the connection.
                MensagemBox.Show("Erro ao buscar dados para impressão: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                con.FecharConexao();
            }

            // No row means no sale exists with that id.
            if (dtVenda.Rows.Count == 0)
            {
                MensagemBox.Show($"Venda #{idVenda} não encontrada para reimpressão.", "Reimpressão", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            venda = dtVenda.Rows[0];

            try
            {
                // The model is built inside this try, so a conversion error while mapping the rows
                // is also reported as a printing failure.
                var modelo = CriarModeloCupomReimpressao(
                    venda,
                    dtItens,
                    idVenda,
                    statusVenda,
                    nomeLoja,
                    cnpjLoja,
                    ieLoja,
                    enderecoLoja,
                    cidadeUfLoja);

                // The lambda captures modelo and is called by the helper with the Graphics to draw
                // on. Paper name, width and the compact flag all come from the helper's
                // configuration.
                ThermalPrintHelper.PrintDrawnReceipt(
                    "Reimpressao Cupom",
                    ThermalPrintHelper.GetConfiguredPaperName(),
                    ThermalPrintHelper.GetConfiguredPaperWidth(),
                    g => Pdv_2._0.Services.CupomDanfeLayout.Draw(g, modelo, ThermalPrintHelper.IsCompactReceipt(), false));
            }
            catch (Exception exPrint)
            {
                MensagemBox.Show("Erro ao tentar enviar para a impressora. Verifique se ela está ligada e configurada como padrão no Windows.\n\nDetalhe: " + exPrint.Message, "Falha na Impressão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps the sale row and item rows onto the receipt model, using the same status rule,
        /// totals and payment lines as the direct 57 mm drawing. Numeric columns go through
        /// ValorDecimal, so a missing or NULL amount counts as 0.
        /// </summary>
        private static Pdv_2._0.Services.CupomDanfeModel CriarModeloCupomReimpressao(
            DataRow venda,
            DataTable dtItens,
            int idVenda,
            string statusVenda,
            string nomeLoja,
            string cnpjLoja,
            string ieLoja,
            string enderecoLoja,
            string cidadeUfLoja)
        {
            // This is not guarded like the amounts: a NULL data_venda makes Convert.ToDateTime
            // throw, and the caller's print handler catches it.
            DateTime dataVenda = Convert.ToDateTime(venda["data_venda"]);
            // The comparison ignores case; any status other than CANCELADA prints as a copy.
            bool cancelada = string.Equals(statusVenda, "CANCELADA", StringComparison.OrdinalIgnoreCase);

            decimal desconto = ValorDecimal(venda, "desconto");
            decimal acrescimo = ValorDecimal(venda, "acrescimo");
            // Example: valor_total 100.00, desconto 10.00, acrescimo 5.00 gives a printed total of
            // 95.00.
            decimal totalVenda = ValorDecimal(venda, "valor_total") - desconto + acrescimo;

            // D6 pads the sale id, e.g. 42 becomes "000042". ValorProdutos starts at zero and the
            // item loop below adds to it.
            var modelo = new Pdv_2._0.Services.CupomDanfeModel
            {
                Empresa = nomeLoja,
                Cnpj = cnpjLoja,
                InscricaoEstadual = ieLoja,
                Endereco = enderecoLoja,
                CidadeUf = cidadeUfLoja,
                DocumentoTitulo = "CUPOM NAO FISCAL - Documento Auxiliar",
                NumeroDocumento = idVenda.ToString("D6"),
                Serie = "01",
                DataHoraDocumento = dataVenda,
                FaixaStatus = cancelada ? "*** VENDA CANCELADA ***" : "*** REIMPRESSAO (COPIA) ***",
                ValorProdutos = 0m,
                Desconto = desconto,
                OutrasDespesas = acrescimo,
                ValorTotal = totalVenda,
                ConsumidorNome = (venda["nome_cliente"]?.ToString() ?? "CONSUMIDOR FINAL").Trim().ToUpperInvariant(),
                RodapeLivre = cancelada
                    ? $"Vendedor: {venda["vendedor"]}"
                    : $"Vendedor: {venda["vendedor"]} | Obrigado pela preferencia!"
            };
            // Subtitles print in the order they are added.
            modelo.DocumentoSubtitulos.Add("Documento sem valor fiscal");
            modelo.DocumentoSubtitulos.Add("Nao permite aproveitamento de credito de ICMS");

            // Item codes are sequence numbers formatted as 001, 002, and so on, not product ids.
            int item = 1;
            foreach (DataRow itemVenda in dtItens.Rows)
            {
                decimal qtd = ValorDecimal(itemVenda, "quantidade");
                decimal valorUnitario = ValorDecimal(itemVenda, "valor_unitario");
                decimal valorTotal = ValorDecimal(itemVenda, "subtotal");
                // The products value is the sum of the item subtotals and is not checked against
                // valor_total.
                modelo.ValorProdutos += valorTotal;

                modelo.Itens.Add(new Pdv_2._0.Services.CupomDanfeItem
                {
                    Codigo = item.ToString("000"),
                    Descricao = MontarDescricaoItemCupomComCredito(itemVenda, "nome_produto", "quantidade"),
                    Quantidade = qtd,
                    Unidade = itemVenda.Table.Columns.Contains("unidade") ? itemVenda["unidade"]?.ToString() ?? "UN" : "UN",
                    ValorUnitario = valorUnitario,
                    ValorTotal = valorTotal
                });
                item++;
            }
            // One model item per row in dtItens, so this equals dtItens.Rows.Count.
            modelo.QuantidadeTotalItens = modelo.Itens.Count;

            decimal pagoDinheiro = ValorDecimal(venda, "pago_dinheiro");
            decimal pagoPix = ValorDecimal(venda, "pago_pix");
            decimal pagoCartao = ValorDecimal(venda, "pago_cartao");
            decimal troco = ValorDecimal(venda, "troco");
            decimal creditoClienteUsado = ValorDecimal(venda, "credito_cliente_usado");
            string tipoCartao = venda["tipo_cartao"]?.ToString()?.Trim() ?? string.Empty;

            // A payment line appears only when its amount is positive, in the fixed order credit,
            // cash, PIX, card. The card line adds the card type when one is present, e.g. "Cartao
            // DEBITO".
            if (creditoClienteUsado > 0)
                modelo.Pagamentos.Add(new Pdv_2._0.Services.CupomDanfePagamento { Descricao = "Credito cliente", Valor = creditoClienteUsado });
            if (pagoDinheiro > 0)
                modelo.Pagamentos.Add(new Pdv_2._0.Services.CupomDanfePagamento { Descricao = "Dinheiro", Valor = pagoDinheiro });
            if (pagoPix > 0)
                modelo.Pagamentos.Add(new Pdv_2._0.Services.CupomDanfePagamento { Descricao = "PIX", Valor = pagoPix });
            if (pagoCartao > 0)
                modelo.Pagamentos.Add(new Pdv_2._0.Services.CupomDanfePagamento { Descricao = string.IsNullOrWhiteSpace(tipoCartao) ? "Cartao" : "Cartao " + tipoCartao, Valor = pagoCartao });
            // With no positive change, Troco keeps the model's default value.
            if (troco > 0)
                modelo.Troco = troco;

            return modelo;
        }

        /// <summary>
        /// A missing column or a NULL value gives 0, so optional columns never throw here. Any
        /// other value goes to Convert.ToDecimal, which throws on text that is not a number.
        /// </summary>
        private static decimal ValorDecimal(DataRow row, string coluna)
        {
            if (!row.Table.Columns.Contains(coluna) || row[coluna] == DBNull.Value)
                return 0m;
            return Convert.ToDecimal(row[coluna]);
        }

        /// <summary>
        /// With no positive qtd_credito the description is returned as it is. Otherwise it appends
        /// how much the customer takes now and how much stays as credit. Example: quantity 5,
        /// credit 3 gives RETIRA AGORA 2 and GUARDA EM CREDITO 3.
        /// </summary>
        private static string MontarDescricaoItemCupomComCredito(DataRow item, string colunaDescricao, string colunaQuantidade)
        {
            string descricao = item.Table.Columns.Contains(colunaDescricao) ? item[colunaDescricao]?.ToString() ?? string.Empty : string.Empty;
            decimal quantidade = ValorDecimal(item, colunaQuantidade);
            decimal creditoOriginal = ValorDecimal(item, "qtd_credito");
            if (creditoOriginal <= 0)
                return descricao;

            string unidade = item.Table.Columns.Contains("unidade") ? item["unidade"]?.ToString() ?? "UN" : "UN";
            // Rounded to three decimals and floored at zero. Example: quantity 2 with credit 3
            // gives -1, which becomes 0.
            decimal retiraAgora = Math.Max(0m, Math.Round(quantidade - creditoOriginal, 3));
            return $"{descricao} | RETIRA AGORA {QuantidadeFormatador.ComUnidade(retiraAgora, unidade)} | GUARDA EM CREDITO {QuantidadeFormatador.ComUnidade(creditoOriginal, unidade)}";
        }

        /// <summary>
        /// Draws the whole reprint from the top, moving y down after each element, and returns the
        /// final y plus 5 as the height used. Unlike the model builder, it reads the discount,
        /// surcharge and payment columns with Convert.ToDecimal directly, so a NULL in any of them
        /// throws.
        /// </summary>
        private int DesenharCupomReimpressao57mm(Graphics g, DataRow venda, DataTable dtItens, int idVenda, string statusVenda, string nomeLoja, string enderecoLoja, string cidadeUfLoja)
        {
            using var fontHeaderBold = new Font("Arial", 6.4f, System.Drawing.FontStyle.Bold);
            using var fontBodyBold = new Font("Arial", 6.6f, System.Drawing.FontStyle.Bold);
            using var fontMonoRegular = new Font("Consolas", 6.6f, System.Drawing.FontStyle.Bold);
            using var fontMonoBold = new Font("Consolas", 6.6f, System.Drawing.FontStyle.Bold);
            using var fontQty = new Font("Arial", 6.6f, System.Drawing.FontStyle.Bold);
            using var fontTotalBig = new Font("Arial", 6.6f, System.Drawing.FontStyle.Bold);

            // The usable width comes from the visible clip and is held at 1 or more, even when the
            // clip minus the two 2-unit margins would go below that.
            var bounds = g.VisibleClipBounds;
            int widthClip = Math.Max(1, (int)Math.Round(bounds.Width));
            int marginLeft = 2;
            int marginRight = marginLeft;
            int contentWidth = Math.Max(1, widthClip - (marginLeft + marginRight));
            int valueColumnWidth = 100;
            // Passed as the centering offset for the address and thank-you lines, so those lines
            // are drawn 60 units to the left of the others.
            int offsetCentroEndereco = -60;
            int offsetCentro = 0;
            int startY = 8;

            // Right-aligned amounts drawn into this rectangle end valueColumnWidth (100) units
            // before the content's right edge. Only its Y is moved, once per line.
            RectangleF totalValueRect = new RectangleF(marginLeft, 0, Math.Max(1, contentWidth - valueColumnWidth), 18);

            int lineHeightHeader = 18;
            int lineHeightBody = 16;
            int lineHeightItem = 16;
            int lineHeightItemSubLine = 18;
            int lineHeightValue = 16;
            int lineHeightTotal = 20;
            int lineHeightFooter = 16;
            int itemQtyOffsetX = 4;

            DateTime dataVenda = Convert.ToDateTime(venda["data_venda"]);
            bool cancelada = string.Equals(statusVenda, "CANCELADA", StringComparison.OrdinalIgnoreCase);
            string faixa = cancelada ? "*** VENDA CANCELADA ***" : "*** REIMPRESSAO (COPIA) ***";

            // DrawCenteredText returns the next y as a float. Rounding it up keeps the cursor a
            // whole number that never moves back up.
            int y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, faixa, fontBodyBold, startY, widthClip, lineHeightBody, offsetCentro));
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, nomeLoja ?? string.Empty, fontHeaderBold, y, widthClip, lineHeightHeader, offsetCentro));
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, enderecoLoja ?? string.Empty, fontBodyBold, y, widthClip, lineHeightBody, offsetCentroEndereco));
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, cidadeUfLoja ?? string.Empty, fontBodyBold, y, widthClip, lineHeightBody, offsetCentro));
            y += 2;
            ThermalPrintHelper.DrawSeparator(g, fontMonoRegular, marginLeft, y, contentWidth);
            y += lineHeightFooter;

            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "CUPOM NAO FISCAL", fontQty, y, widthClip, lineHeightBody, offsetCentro));
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, dataVenda.ToString("dd/MM/yyyy HH:mm"), fontBodyBold, y, widthClip, lineHeightBody, offsetCentro));

            ThermalPrintHelper.DrawSeparator(g, fontMonoRegular, marginLeft, y, contentWidth);
            y += lineHeightFooter;

            decimal somaItens = 0m;

            foreach (DataRow item in dtItens.Rows)
            {
                decimal qtd = Convert.ToDecimal(item["quantidade"]);
                decimal valUnit = Convert.ToDecimal(item["valor_unitario"]);
                decimal subtotal = Convert.ToDecimal(item["subtotal"]);
                somaItens += subtotal;

                // The description, including any credit split, is upper-cased and then wrapped.
                // Each wrapped line moves y down by lineHeightItem.
                string nomeUp = MontarDescricaoItemCupomComCredito(item, "nome_produto", "quantidade").Trim().ToUpperInvariant();

                var wrappedLines = ThermalPrintHelper.WrapText(g, nomeUp, fontMonoBold, contentWidth);

                foreach (string wline in wrappedLines)
                {
                    g.DrawString(wline, fontMonoBold, Brushes.Black, marginLeft, y);
                    y += lineHeightItem;
                }

                string unidadeItem = item.Table.Columns.Contains("unidade") ? item["unidade"]?.ToString() ?? "UN" : "UN";
                // The quantity comes first, then "x", then the unit price. C2 uses the current
                // culture's currency format.
                string qtdLine = $"{QuantidadeFormatador.SemUnidade(qtd, unidadeItem)}x {valUnit:C2}";
                g.DrawString(qtdLine, fontMonoRegular, Brushes.Black, marginLeft + itemQtyOffsetX, y);

                // The subtotal is drawn on the same row as the quantity line, right-aligned.
                totalValueRect.Y = y;
                // Because of `using var` inside the loop, this format is disposed at the end of
                // each pass.
                using var rightTextFormatItem = new StringFormat
                {
                    Alignment = StringAlignment.Far,
                    LineAlignment = StringAlignment.Near
                };
                g.DrawString(subtotal.ToString("C2"), fontMonoBold, Brushes.Black, totalValueRect, rightTextFormatItem);

                y += lineHeightItemSubLine;
            }

            ThermalPrintHelper.DrawSeparator(g, fontMonoRegular, marginLeft, y, contentWidth);
            y += lineHeightFooter;

            decimal desconto = Convert.ToDecimal(venda["desconto"]);
            decimal acrescimo = Convert.ToDecimal(venda["acrescimo"]);
            decimal totalVenda = Convert.ToDecimal(venda["valor_total"]) - desconto + acrescimo;

            // The subtotal shown is the sum of the drawn item subtotals, not valor_total.
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Subtotal", somaItens.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));

            // The discount and surcharge lines are drawn only when positive.
            if (desconto > 0)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Desconto", desconto.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));

            if (acrescimo > 0)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Acrescimo", acrescimo.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));

            ThermalPrintHelper.DrawSeparator(g, fontMonoRegular, marginLeft, y, contentWidth);
            y += lineHeightFooter;

            totalValueRect.Y = y;
            using (var rightTextFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near })
            {
                g.DrawString("TOTAL", fontQty, Brushes.Black, marginLeft, y);
                // The total is computed the same way as in the model: valor_total minus discount
                // plus surcharge.
                g.DrawString(totalVenda.ToString("C2"), fontTotalBig, Brushes.Black, totalValueRect, rightTextFormat);
            }
            y += lineHeightTotal;

            ThermalPrintHelper.DrawSeparator(g, fontMonoRegular, marginLeft, y, contentWidth);
            y += lineHeightFooter;

            g.DrawString("PAGAMENTO", fontQty, Brushes.Black, marginLeft, y); y += lineHeightBody;

            decimal pagoDinheiro = Convert.ToDecimal(venda["pago_dinheiro"]);
            decimal pagoPix = Convert.ToDecimal(venda["pago_pix"]);
            decimal pagoCartao = Convert.ToDecimal(venda["pago_cartao"]);
            decimal troco = Convert.ToDecimal(venda["troco"]);
            decimal creditoClienteUsado = ValorDecimal(venda, "credito_cliente_usado");
            // The card type is upper-cased here and wrapped onto indented lines under the card
            // amount.
            string tipoCartao = venda["tipo_cartao"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;

            if (creditoClienteUsado > 0)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Credito cliente", creditoClienteUsado.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));

            if (pagoDinheiro > 0)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Dinheiro", pagoDinheiro.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));
            if (pagoPix > 0)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Pix", pagoPix.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));
            if (pagoCartao > 0)
            {
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Cartao", pagoCartao.ToString("C2"), fontMonoRegular, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));
                // Wrapped 6 units narrower than the content, because the lines are drawn indented
                // by itemQtyOffsetX.
                var cardTypeLines = ThermalPrintHelper.WrapText(g, tipoCartao, fontBodyBold, contentWidth - 6);
                foreach (var cardTypeLine in cardTypeLines)
                {
                    g.DrawString(cardTypeLine, fontBodyBold, Brushes.Black, marginLeft + itemQtyOffsetX, y);
                    y += lineHeightBody;
                }
            }
            if (troco > 0)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Troco", troco.ToString("C2"), fontMonoBold, marginLeft, contentWidth, y, lineHeightValue, valueColumnWidth, true));

            ThermalPrintHelper.DrawSeparator(g, fontMonoRegular, marginLeft, y, contentWidth);
            y += lineHeightFooter;

            // The sale id is zero-padded to six digits, as on the model-based receipt.
            g.DrawString($"CUPOM: {idVenda:D6}", fontMonoRegular, Brushes.Black, marginLeft, y); y += lineHeightBody;
            string cli = (venda["nome_cliente"]?.ToString() ?? "CONSUMIDOR FINAL").Trim().ToUpperInvariant();
            string venderLog = (venda["vendedor"]?.ToString() ?? string.Empty).Trim().ToUpperInvariant();
            // The client and seller lines are wrapped to the content width, so long names continue
            // on more lines.
            var clienteLines = ThermalPrintHelper.WrapText(g, $"CLIENTE: {cli}", fontBodyBold, contentWidth);
            foreach (var clienteLine in clienteLines)
            {
                g.DrawString(clienteLine, fontBodyBold, Brushes.Black, marginLeft, y);
                y += lineHeightBody;
            }

            var vendedorLines = ThermalPrintHelper.WrapText(g, $"VENDEDOR: {venderLog}", fontBodyBold, contentWidth);
            foreach (var vendedorLine in vendedorLines)
            {
                g.DrawString(vendedorLine, fontBodyBold, Brushes.Black, marginLeft, y);
                y += lineHeightBody;
            }

            // The full timestamp with seconds is printed again at the bottom; the header shows it
            // without seconds.
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, dataVenda.ToString("dd/MM/yyyy HH:mm:ss"), fontBodyBold, y, widthClip, lineHeightBody, offsetCentro));

            // Cancelled sales get no thank-you line.
            if (!cancelada)
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "Obrigado pela preferencia!", fontBodyBold, y, widthClip, lineHeightBody, offsetCentroEndereco));

            return y + 5;
        }

        /// <summary>
        /// Opens the connection only if it is not already open, and closes it only in that case. A
        /// caller that opened it keeps it open. The columns are checked in order, and then the
        /// migration service runs its own structure check on the same connection.
        /// </summary>
        private void GarantirColunasGarantiaVenda()
        {
            bool abriuConexao = con.con.State != ConnectionState.Open;
            try
            {
                if (abriuConexao)
                    con.AbrirConexao();

                // Each call is independent: a column that already exists is skipped, and a missing
                // one is added with the definition given.
                GarantirColunaTabela("itens_venda", "quantidade_devolvida_garantia", "DECIMAL(10,3) NOT NULL DEFAULT 0");
                GarantirColunaTabela("itens_venda", "data_devolucao_garantia", "DATETIME NULL");
                GarantirColunaTabela("itens_venda", "motivo_devolucao_garantia", "VARCHAR(255) NULL");
                GarantirColunaTabela("itens_venda", "cancelado_fiado", "TINYINT(1) NOT NULL DEFAULT 0");
                GarantirColunaTabela("itens_venda", "quantidade_cancelada_fiado", "DECIMAL(10,3) NOT NULL DEFAULT 0");
                GarantirColunaTabela("itens_venda", "data_cancelamento_fiado", "DATETIME NULL");
                GarantirColunaTabela("itens_venda", "motivo_cancelamento_fiado", "VARCHAR(255) NULL");
                Services.DatabaseMigrationService.GarantirEstruturaTrocasGarantias(con.con);
            }
            finally
            {
                if (abriuConexao)
                    con.FecharConexao();
            }
        }

        /// <summary>
        /// Looks the column up in information_schema for the current database (DATABASE()) and adds
        /// it only when absent. The table and column names are wrapped in backticks and the
        /// definition is inserted as written. It needs `con` to be open already.
        /// </summary>
        private void GarantirColunaTabela(string tabela, string coluna, string definicao)
        {
            const string sqlExiste = @"
                SELECT COUNT(*)
                FROM information_schema.COLUMNS
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @tabela
                  AND COLUMN_NAME = @coluna";

            using var cmdExiste = new MySqlCommand(sqlExiste, con.con);
            cmdExiste.Parameters.AddWithValue("@tabela", tabela);
            cmdExiste.Parameters.AddWithValue("@coluna", coluna);

            // A count above zero means the column exists, so calling this again changes nothing.
            if (Convert.ToInt32(cmdExiste.ExecuteScalar()) > 0)
                return;

            var sqlAlter = $"ALTER TABLE `{tabela}` ADD COLUMN `{coluna}` {definicao}";
            using var cmdAlter = new MySqlCommand(sqlAlter, con.con);
            cmdAlter.ExecuteNonQuery();
        }
    }
}
