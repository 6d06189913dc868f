/*
 * Builds and prints the point-of-sale receipt, reprints past sales, looks up a customer's WhatsApp
 * phone, and tries to open the cash drawer after a sale. A receipt is described by a
 * CupomDanfeModel and drawn by CupomDanfeLayout through ThermalPrintHelper. CriarModeloCupomPdv
 * fills the model from the live sale on screen: the cart, the payment boxes and the total label.
 * CriarModeloCupomReimpressao fills it from two database queries run by ImprimirCupomReimpressao.
 * DesenharCupomPdv57mm draws a compact receipt directly with GDI+ from the same screen state.
 * Database methods share the form's connection and close it in finally blocks.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Returns the customer's phone normalized for WhatsApp, or an empty string when the id is
        /// not positive, no row is found, the number is too short, or any database error occurs.
        /// </summary>
        private static string BuscarTelefoneClienteWhatsApp(int idCliente)
        {
            if (idCliente <= 0)
                return string.Empty;

            // Opens its own Conexao because the method is static and cannot reach the form's
            // shared connection.
            var conLocal = new Conexao();
            try
            {
                conLocal.AbrirConexao();
                using var cmd = new MySqlCommand("SELECT telefone FROM cliente WHERE id = @id LIMIT 1", conLocal.con);
                cmd.Parameters.AddWithValue("@id", idCliente);
                return NormalizarTelefoneWhatsApp(cmd.ExecuteScalar()?.ToString());
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                conLocal.FecharConexao();
            }
        }

        private static string NormalizarTelefoneWhatsApp(string telefoneInformado)
        {
            // Keeps only digits, and a null phone becomes an empty string, so "(11) 98765-4321"
            // becomes "11987654321".
            string numero = Regex.Replace(telefoneInformado ?? string.Empty, @"[^\d]", "");
            int tamanho = numero.Length;
            // A 10- or 11-digit result is taken as a number without country code and gets "55"
            // prepended. For example, "(11) 98765-4321" becomes 11 digits, "11987654321", and then
            // "5511987654321".
            // A number from area code 55 (e.g. "(55) 99876-5432") gets the prefix like any other.
            if (tamanho == 10 || tamanho == 11)
            {
                numero = "55" + numero;
            }

            // A result of fewer than 12 digits is rejected: an 8-digit "98765432" returns empty. A
            // number of 12 or more digits is returned unchanged, so "+55 11 98765-4321" stays
            // "5511987654321".
            if (numero.Length < 12)
                return string.Empty;

            return numero;
        }

        /// <summary>
        /// A drawer that opens returns silently. On failure the error is logged every time, and the
        /// warning dialog is shown unless the user has chosen to hide it.
        /// </summary>
        private void AbrirGavetaAposVenda(long idVenda)
        {
            if (ThermalPrintHelper.TentarAbrirGaveta(out string erro))
                return;

            LogService.Registrar(
                Sessao.NomeUsuario,
                "GAVETA",
                $"Falha ao abrir gaveta automaticamente na venda #{idVenda}: {erro}");

            if (PreferenciasImpressaoService.Obter().OcultarAvisoGaveta)
                return;

            // When the user accepts the dialog's option to stop showing this warning, that choice
            // is saved so later failures are only logged.
            if (MensagemBox.OferecerOcultarAviso(
                this,
                "A venda foi concluída, mas a gaveta não respondeu.\n\nVerifique se a impressora térmica está ligada e use a abertura manual da gaveta.",
                "Gaveta não abriu"))
            {
                try
                {
                    PreferenciasImpressaoService.SalvarAvisoGaveta(true);
                }
                catch (Exception salvarEx)
                {
                    // A failure to save the preference is logged and reported, but it does not
                    // affect the completed sale.
                    ErroTecnicoService.Registrar(nameof(FrmPdv) + ".SalvarAvisoGaveta", salvarEx);
                    MensagemBox.Show("Não foi possível salvar a preferência de aviso da gaveta.");
                }
            }
        }

        /// <summary>
        /// Prints the sale currently on screen. When idVenda is null or not positive, the receipt
        /// has no document number. Any failure, while building the model or while printing, is
        /// shown to the operator and is not rethrown.
        /// </summary>
        private void ImprimirCupom(long? idVenda = null)
        {
            try
            {
                // The model is built completely before printing, so the drawing callback only
                // reads a finished object.
                var model = CriarModeloCupomPdv(idVenda);

                ThermalPrintHelper.PrintDrawnReceipt(
                    "Cupom PDV",
                    ThermalPrintHelper.GetConfiguredPaperName(),
                    ThermalPrintHelper.GetConfiguredPaperWidth(),
                    g => CupomDanfeLayout.Draw(g, model, ThermalPrintHelper.IsCompactReceipt(), false));
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao imprimir: " + ex.Message, "Impressora", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void ImprimirUltimaVenda()
        {
            // A result of zero or less means no sale was found or the lookup failed. The lookup
            // has already reported a failure, so this message only covers the no-sale case.
            long idVenda = ObterIdUltimaVendaParaReimpressao();
            if (idVenda <= 0)
            {
                MensagemBox.Show("Nenhuma venda concluida foi encontrada para reimpressao.", "Ultimo cupom", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ImprimirCupomReimpressao(idVenda);
        }

        private long ObterIdUltimaVendaParaReimpressao()
        {
            // Each filter is switched off by passing 0. A zero register id or a zero user id drops
            // that condition, and the newest non-cancelled sale by id is returned.
            const string sqlFiltrado = @"
SELECT id
FROM vendas
WHERE status <> 'Cancelada'
  AND (@idCaixa = 0 OR id_caixa = @idCaixa)
  AND (@idUsuario = 0 OR id_usuario = @idUsuario)
ORDER BY id DESC
LIMIT 1";

            try
            {
                int idCaixa = ObterIdCaixaAberto();
                con.AbrirConexao();
                using var cmd = new MySqlCommand(sqlFiltrado, con.con);
                cmd.Parameters.AddWithValue("@idCaixa", idCaixa);
                cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);

                object valor = cmd.ExecuteScalar();
                // No row, or a NULL value, yields 0, which ImprimirUltimaVenda treats as no sale
                // found.
                return valor == null || valor == DBNull.Value ? 0 : Convert.ToInt64(valor);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao localizar a ultima venda: " + ex.Message, "Ultimo cupom", MessageBoxButton.OK, MessageBoxImage.Error);
                return 0;
            }
            finally
            {
                con.FecharConexao();
            }
        }
        /// <summary>
        /// Loads the sale header and its items in two queries on the shared connection and closes
        /// it before printing. The return inside the catch still runs the finally block.
        /// </summary>
        private void ImprimirCupomReimpressao(long idVenda)
        {
            DataTable dtVenda = new DataTable();
            DataTable dtItens = new DataTable();

            try
            {
                con.AbrirConexao();

                // credito_cliente_usado adds up the customer credit movements of type 'USO' for
                // this sale. The type is compared in upper case, a NULL type counts as empty, and
                // no matching movements give 0. A missing customer or seller falls back to a fixed
                // label.
                string sqlVenda = @"
SELECT v.data_venda, v.valor_total, v.desconto, v.acrescimo, v.eh_fiado,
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
WHERE v.id = @idVenda";

                using (var cmd = new MySqlCommand(sqlVenda, con.con))
                {
                    cmd.Parameters.AddWithValue("@idVenda", idVenda);
                    using var da = new MySqlDataAdapter(cmd);
                    da.Fill(dtVenda);
                }

                // An item's name is its stored name, or the product description when the stored
                // name is empty, or 'PRODUTO'. A missing unit becomes 'UN'. qtd_credito is 0 when
                // the item left nothing stored as credit, and MontarDescricaoItemCupomComCredito
                // reads this column.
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
                    WHERE i.id_venda = @idVenda";

                using (var cmd = new MySqlCommand(sqlItens, con.con))
                {
                    cmd.Parameters.AddWithValue("@idVenda", idVenda);
                    using var da = new MySqlDataAdapter(cmd);
                    da.Fill(dtItens);
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao buscar dados da ultima venda: " + ex.Message, "Ultimo cupom", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                con.FecharConexao();
            }

            // The queries can succeed with no header row when the id does not exist. Without this
            // check, Rows[0] would throw.
            if (dtVenda.Rows.Count == 0)
            {
                MensagemBox.Show($"Venda #{idVenda} nao encontrada para reimpressao.", "Ultimo cupom", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var model = CriarModeloCupomReimpressao(dtVenda.Rows[0], dtItens, idVenda);
                ThermalPrintHelper.PrintDrawnReceipt(
                    "Reimpressao Cupom",
                    ThermalPrintHelper.GetConfiguredPaperName(),
                    ThermalPrintHelper.GetConfiguredPaperWidth(),
                    g => CupomDanfeLayout.Draw(g, model, ThermalPrintHelper.IsCompactReceipt(), false));
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao imprimir ultimo cupom: " + ex.Message, "Impressora", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the store data on first use, when the store name is empty, so the header fields
        /// are filled.
        /// </summary>
        private CupomDanfeModel CriarModeloCupomReimpressao(DataRow venda, DataTable dtItens, long idVenda)
        {
            if (string.IsNullOrWhiteSpace(nomeLoja))
                CarregarDadosEmpresa();

            decimal desconto = ValorDecimal(venda, "desconto");
            decimal acrescimo = ValorDecimal(venda, "acrescimo");
            decimal totalVenda = ValorDecimal(venda, "valor_total");
            // The printed total is derived from the stored total, less discount, plus surcharge:
            // valor_total 100.00, desconto 10.00 and acrescimo 5.00 print 95.00. The status band
            // marks credit ("fiado") sales and otherwise labels the receipt as a copy. The
            // document number is zero-padded to six digits, so 42 prints as "000042".
            var model = new CupomDanfeModel
            {
                Empresa = nomeLoja,
                Cnpj = cnpjLoja,
                InscricaoEstadual = ieLoja,
                Endereco = enderecoLoja,
                CidadeUf = cidadeUfLoja,
                DocumentoTitulo = "CUPOM NAO FISCAL - Documento Auxiliar",
                NumeroDocumento = idVenda.ToString("D6"),
                Serie = "01",
                DataHoraDocumento = Convert.ToDateTime(venda["data_venda"]),
                FaixaStatus = ValorInteiro(venda, "eh_fiado") == 1 ? "*** FIADO / A PRAZO ***" : "*** REIMPRESSAO (COPIA) ***",
                Desconto = desconto,
                OutrasDespesas = acrescimo,
                ValorTotal = totalVenda - desconto + acrescimo,
                ConsumidorNome = (venda["nome_cliente"]?.ToString() ?? "CONSUMIDOR FINAL").Trim().ToUpperInvariant(),
                RodapeLivre = $"Vendedor: {venda["vendedor"]} | Obrigado pela preferencia!"
            };
            model.DocumentoSubtitulos.Add("Documento sem valor fiscal");
            model.DocumentoSubtitulos.Add("Nao permite aproveitamento de credito de ICMS");

            // Items are numbered 001, 002, and so on in query order. ValorProdutos is built up
            // from the stored subtotals rather than from quantity times price.
            int seq = 1;
            foreach (DataRow r in dtItens.Rows)
            {
                decimal qtd = ValorDecimal(r, "quantidade");
                decimal preco = ValorDecimal(r, "valor_unitario");
                decimal subtotal = ValorDecimal(r, "subtotal");
                model.ValorProdutos += subtotal;
                model.Itens.Add(new CupomDanfeItem
                {
                    Codigo = seq.ToString("000"),
                    Descricao = MontarDescricaoItemCupomComCredito(r, "nome_produto", "quantidade"),
                    Quantidade = qtd,
                    Unidade = r.Table.Columns.Contains("unidade") ? r["unidade"]?.ToString() ?? "UN" : "UN",
                    ValorUnitario = preco,
                    ValorTotal = subtotal
                });
                seq++;
            }
            model.QuantidadeTotalItens = model.Itens.Count;

            decimal pagDin = ValorDecimal(venda, "pago_dinheiro");
            decimal pagPix = ValorDecimal(venda, "pago_pix");
            decimal pagCard = ValorDecimal(venda, "pago_cartao");
            decimal troco = ValorDecimal(venda, "troco");
            decimal creditoClienteUsado = ValorDecimal(venda, "credito_cliente_usado");
            string tipoCard = venda["tipo_cartao"]?.ToString()?.Trim() ?? string.Empty;

            // A credit ("fiado") sale shows one payment line for the whole total and skips the
            // customer-credit and cash lines. PIX and card lines are still added afterwards when
            // their stored amounts are positive.
            if (ValorInteiro(venda, "eh_fiado") == 1)
            {
                model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Fiado / A prazo", Valor = model.ValorTotal });
            }
            else
            {
                if (creditoClienteUsado > decimal.Zero)
                    model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Credito cliente", Valor = creditoClienteUsado });

                if (pagDin > decimal.Zero)
                    model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Dinheiro", Valor = pagDin });
            }

            if (pagPix > decimal.Zero) model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "PIX", Valor = pagPix });
            // A stored card type is appended to the label, so "Debito" prints "Cartao Debito". An
            // empty type prints just "Cartao".
            if (pagCard > decimal.Zero) model.Pagamentos.Add(new CupomDanfePagamento { Descricao = string.IsNullOrWhiteSpace(tipoCard) ? "Cartao" : "Cartao " + tipoCard, Valor = pagCard });
            // Change is set only when the stored value is positive, so the model's default stays
            // in place otherwise.
            if (troco > decimal.Zero) model.Troco = troco;

            return model;
        }


        private CupomDanfeModel CriarModeloCupomPdv(long? idVenda)
        {
            if (string.IsNullOrWhiteSpace(nomeLoja))
                CarregarDadosEmpresa();

            decimal valorProdutos = 0;

            var model = new CupomDanfeModel
            {
                Empresa = nomeLoja,
                Cnpj = cnpjLoja,
                InscricaoEstadual = ieLoja,
                Endereco = enderecoLoja,
                CidadeUf = cidadeUfLoja,
                DocumentoTitulo = "CUPOM NAO FISCAL - Documento Auxiliar",
                DataHoraDocumento = DateTime.Now,
                Serie = "01",
                FaixaStatus = rbFiado.IsChecked == true ? "*** FIADO / A PRAZO ***" : string.Empty,
                Desconto = ParseMoeda(txtDesconto.Text),
                OutrasDespesas = ParseMoeda(txtAcrescimo.Text),
                ValorTotal = ParseMoeda(lblTotalVenda.Text),
                ConsumidorNome = lblNomeCliente.Text == "CONSUMIDOR FINAL" ? "NAO IDENTIFICADO" : (lblNomeCliente.Text ?? string.Empty).Trim().ToUpperInvariant(),
                RodapeLivre = "Obrigado pela preferencia!"
            };
            model.DocumentoSubtitulos.Add("Documento sem valor fiscal");
            model.DocumentoSubtitulos.Add("Nao permite aproveitamento de credito de ICMS");

            if (idVenda.HasValue && idVenda.Value > 0)
                model.NumeroDocumento = idVenda.Value.ToString("D6");

            int seq = 1;
            foreach (DataRow r in carrinho.Rows)
            {
                decimal qtd = ValorDecimal(r, "qtd");
                decimal preco = ValorDecimal(r, "preco_venda");
                // Uses the cart's subtotal column when it exists, and otherwise quantity times
                // price: 3 at 2.50 gives 7.50.
                decimal subtotal = r.Table.Columns.Contains("subtotal")
                    ? ValorDecimal(r, "subtotal")
                    : qtd * preco;
                valorProdutos += subtotal;

                model.Itens.Add(new CupomDanfeItem
                {
                    Codigo = !string.IsNullOrWhiteSpace(r["codigo_barras"]?.ToString()) ? r["codigo_barras"].ToString() : seq.ToString("000"),
                    Descricao = MontarDescricaoItemCupomComCredito(r, "descricao", "qtd"),
                    Quantidade = qtd,
                    Unidade = r.Table.Columns.Contains("unidade") ? r["unidade"]?.ToString() ?? "UN" : "UN",
                    ValorUnitario = preco,
                    ValorTotal = subtotal
                });
                seq++;
            }

            model.ValorProdutos = valorProdutos;
            model.QuantidadeTotalItens = model.Itens.Count;

            decimal pagDin = ParseMoeda(txtDinheiro.Text);
            decimal pagPix = ParseMoeda(txtPix.Text);
            decimal pagCard = ParseMoeda(txtValorCartao.Text);
            // Customer credit counts as a payment only when the current exchange credit is a
            // stored customer credit. Otherwise it is 0.
            decimal creditoClienteUsado = (creditoTrocaAtual?.CreditoGuardadoCliente ?? false) ? creditoTrocaAplicado : 0m;

            if (rbFiado.IsChecked == true)
            {
                model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Fiado / A prazo", Valor = model.ValorTotal });
            }
            else
            {
                if (creditoClienteUsado > decimal.Zero)
                    model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Credito cliente", Valor = creditoClienteUsado });

                if (pagDin > decimal.Zero)
                    model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "Dinheiro", Valor = pagDin });
            }

            if (pagPix > decimal.Zero)
                model.Pagamentos.Add(new CupomDanfePagamento { Descricao = "PIX", Valor = pagPix });

            if (pagCard > decimal.Zero)
            {
                // Every recorded card with a positive gross value gets its own line with that
                // card's amount. When no recorded card has one, a single line shows the total from
                // the card box.
                var cartoes = cartoesUsados.Where(c => c.ValorBruto > 0).ToList();
                if (cartoes.Count == 0)
                {
                    string descCartao = string.IsNullOrWhiteSpace(tipoCartaoUsado) ? "Cartao" : "Cartao " + tipoCartaoUsado.Trim();
                    model.Pagamentos.Add(new CupomDanfePagamento { Descricao = descCartao, Valor = pagCard });
                }
                else
                {
                    foreach (var cartao in cartoes)
                        model.Pagamentos.Add(new CupomDanfePagamento { Descricao = $"Cartao {cartao.Sequencia} {cartao.DescricaoCupom}", Valor = cartao.ValorBruto });
                }
            }

            decimal somaPago = pagDin + pagPix + pagCard;
            decimal totalVenda = ParseMoeda(lblTotalVenda.Text);
            // Change is the amount paid in cash, PIX and card, less the total, and never negative:
            // paid 50.00 on a 42.30 total gives 7.70, and paid 40.00 gives 0. Customer credit is
            // not part of the amount paid.
            model.Troco = Math.Max(0, somaPago - totalVenda);

            return model;
        }
        /// <summary>
        /// Adds pickup and stored-credit quantities to an item's description when part of the item
        /// was kept as customer credit. When there is no credit quantity, it returns the plain
        /// description, or empty when the column is missing.
        /// </summary>
        private static string MontarDescricaoItemCupomComCredito(
            DataRow item,
            string colunaDescricao,
            string colunaQuantidade)
        {
            string descricao = item.Table.Columns.Contains(colunaDescricao)
                ? item[colunaDescricao]?.ToString() ?? string.Empty
                : string.Empty;

            decimal quantidade = ValorDecimal(item, colunaQuantidade);
            decimal quantidadeCredito = ValorDecimal(item, "qtd_credito");

            if (quantidadeCredito <= decimal.Zero)
                return descricao;

            string unidade = item.Table.Columns.Contains("unidade")
                ? item["unidade"]?.ToString() ?? "UN"
                : "UN";
            // Quantity to take now is the total less the credited part, rounded to three decimals
            // and never below zero. 5 units with 3 credited gives 2 taken now and 3 stored, and 2
            // units with 3 credited gives 0 taken now.
            decimal retiraAgora = Math.Max(decimal.Zero, Math.Round(quantidade - quantidadeCredito, 3));

            return $"{descricao} | RETIRA AGORA {QuantidadeFormatador.ComUnidade(retiraAgora, unidade)} | GUARDA EM CREDITO {QuantidadeFormatador.ComUnidade(quantidadeCredito, unidade)}";
        }
        /// <summary>
        /// Draws a compact receipt directly on the Graphics and returns the final y plus 5 as the
        /// height used. Each drawing step returns or advances y, so the steps must run in order.
        /// </summary>
        private int DesenharCupomPdv57mm(Graphics g)
        {
            using StringFormat centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
            using StringFormat direita = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near };

            using Font fontTitulo = new Font("Arial", 6.4f, System.Drawing.FontStyle.Bold);
            using Font fontTexto = new Font("Arial", 6.6f, System.Drawing.FontStyle.Bold);
            using Font fontItem = new Font("Consolas", 6.6f, System.Drawing.FontStyle.Bold);
            using Font fontMono = new Font("Consolas", 6.6f, System.Drawing.FontStyle.Bold);
            using Font fontNegrito = new Font("Arial", 6.6f, System.Drawing.FontStyle.Bold);
            using Font fontTotal = new Font("Arial", 6.6f, System.Drawing.FontStyle.Bold);

            const int LarguraMinima = 1;
            var bounds = g.VisibleClipBounds;
            // Width comes from the visible clip. A 200-wide clip gives larguraUtil 196 and a value
            // rectangle 96 wide starting at x=2, and values are right-aligned inside that
            // rectangle.
            int larguraFixa = Math.Max(LarguraMinima, (int)Math.Round(bounds.Width));
            int margemEsq = 2;
            int larguraUtil = Math.Max(1, larguraFixa - margemEsq * 2);
            int larguraValorItem = 100;

            var valorItemRect = new RectangleF(margemEsq, 0, Math.Max(1, larguraUtil - larguraValorItem), 18);

            int hCabecalho = 18, hLinha = 16, hLinhaItem = 16, hSeparador = 16, hItem = 18, hRodape = 16, hTotal = 20;
            int espacamentoBlocoMenor = -60;

            // Loads the store data on first use, when the store name is empty, before the header
            // is drawn.
            int y = 8;

            if (string.IsNullOrEmpty(nomeLoja)) CarregarDadosEmpresa();

            y = DesenharTextoCentralizado(g, (nomeLoja ?? string.Empty).ToUpperInvariant(), fontTitulo, y, larguraFixa, hCabecalho, 0);
            y = DesenharTextoCentralizado(g, enderecoLoja ?? string.Empty, fontTexto, y, larguraFixa, hLinha, espacamentoBlocoMenor);
            y = DesenharTextoCentralizado(g, cidadeUfLoja ?? string.Empty, fontTexto, y, larguraFixa, hLinha, 0);

            y += 2;
            DesenharSeparadorCupom(g, fontMono, margemEsq, y, larguraUtil);
            y += hSeparador;
            y = DesenharTextoCentralizado(g, "CUPOM NAO FISCAL", fontNegrito, y, larguraFixa, hLinha, 0);
            y = DesenharTextoCentralizado(g, DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fontTexto, y, larguraFixa, hLinha, 0);
            DesenharSeparadorCupom(g, fontMono, margemEsq, y, larguraUtil);
            y += hSeparador;

            decimal somaProdutos = 0;
            foreach (DataRow r in carrinho.Rows)
            {
                // Here each subtotal is always quantity times price, even when the cart has a
                // subtotal column. Long descriptions wrap over several lines before the quantity
                // and price line.
                decimal qtdItem = Convert.ToDecimal(r["qtd"]);
                decimal precoItem = Convert.ToDecimal(r["preco_venda"]);
                decimal subtotalItem = qtdItem * precoItem;
                somaProdutos += subtotalItem;
                string descItem = MontarDescricaoItemCupomComCredito(r, "descricao", "qtd").Trim().ToUpperInvariant();

                foreach (string linha in QuebrarTextoCupom(g, descItem, fontItem, larguraUtil))
                {
                    g.DrawString(linha, fontItem, Brushes.Black, margemEsq, y);
                    y += hLinhaItem;
                }
                string unidadeItem = r.Table.Columns.Contains("unidade") ? r["unidade"]?.ToString() ?? "UN" : "UN";
                string qtdPreco = $"{QuantidadeFormatador.SemUnidade(qtdItem, unidadeItem)}x {precoItem:C2}";
                g.DrawString(qtdPreco, fontMono, Brushes.Black, margemEsq + 4, y);
                valorItemRect.Y = y;
                g.DrawString(subtotalItem.ToString("C2"), fontItem, Brushes.Black, valorItemRect, direita);
                y += hItem;
            }

            DesenharSeparadorCupom(g, fontMono, margemEsq, y, larguraUtil);
            y += hSeparador;

            // The subtotal line always prints. The discount and surcharge lines print only when
            // they are positive.
            decimal desconto = ParseMoeda(txtDesconto.Text);
            decimal acrescimo = ParseMoeda(txtAcrescimo.Text);

            y = DesenharLinhaValorCupom(g, "Subtotal", somaProdutos.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
            if (desconto > decimal.Zero) y = DesenharLinhaValorCupom(g, "Desconto", desconto.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
            if (acrescimo > decimal.Zero) y = DesenharLinhaValorCupom(g, "Acrescimo", acrescimo.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);

            DesenharSeparadorCupom(g, fontMono, margemEsq, y, larguraUtil);
            y += hSeparador;

            valorItemRect.Y = y;
            g.DrawString("TOTAL", fontNegrito, Brushes.Black, margemEsq, y);
            // The total is copied from the label text as it stands, while the change below parses
            // the same label as a number.
            g.DrawString(lblTotalVenda.Text, fontTotal, Brushes.Black, valorItemRect, direita);
            y += hTotal;

            DesenharSeparadorCupom(g, fontMono, margemEsq, y, larguraUtil);
            y += hSeparador;
            g.DrawString("PAGAMENTO", fontNegrito, Brushes.Black, margemEsq, y);
            y += hLinha;

            decimal pagDin = ParseMoeda(txtDinheiro.Text);
            decimal pagPix = ParseMoeda(txtPix.Text);
            decimal pagCard = ParseMoeda(txtValorCartao.Text);
            decimal creditoClienteUsado = (creditoTrocaAtual?.CreditoGuardadoCliente ?? false) ? creditoTrocaAplicado : 0m;

            if (creditoClienteUsado > decimal.Zero)
                y = DesenharLinhaValorCupom(g, "Credito cliente", creditoClienteUsado.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
            if (pagDin > decimal.Zero) y = DesenharLinhaValorCupom(g, "Dinheiro", pagDin.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
            if (pagPix > decimal.Zero)
            {
                y = DesenharLinhaValorCupom(g, "Pix", pagPix.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
                // PIX detail lines are wrapped 6 units narrower than the usable width so they fit
                // the indent, and blank lines are skipped.
                string detPix = MontarDetalhePixCupom();
                foreach (string linha in QuebrarTextoCupom(g, detPix, fontTexto, larguraUtil - 6))
                {
                    if (string.IsNullOrWhiteSpace(linha)) continue;
                    g.DrawString(linha, fontTexto, Brushes.Black, margemEsq + 4, y);
                    y += hLinha;
                }
            }
            if (pagCard > decimal.Zero)
            {
                // Each recorded card prints its sequence, its amount and its wrapped description.
                // With no recorded card, the total from the card box prints with the upper-case
                // card type under it.
                var cartoes = cartoesUsados.Where(c => c.ValorBruto > 0).ToList();
                if (cartoes.Count == 0)
                {
                    y = DesenharLinhaValorCupom(g, "Cartao", pagCard.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
                    string tipoCart = string.IsNullOrWhiteSpace(tipoCartaoUsado) ? string.Empty : tipoCartaoUsado.Trim().ToUpperInvariant();
                    foreach (string linha in QuebrarTextoCupom(g, tipoCart, fontTexto, larguraUtil - 6))
                    {
                        g.DrawString(linha, fontTexto, Brushes.Black, margemEsq + 4, y);
                        y += hLinha;
                    }
                }
                else
                {
                    foreach (var cartao in cartoes)
                    {
                        y = DesenharLinhaValorCupom(g, $"Cartao {cartao.Sequencia}", cartao.ValorBruto.ToString("C2"), fontMono, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
                        foreach (string linha in QuebrarTextoCupom(g, cartao.DescricaoCupom.ToUpperInvariant(), fontTexto, larguraUtil - 6))
                        {
                            g.DrawString(linha, fontTexto, Brushes.Black, margemEsq + 4, y);
                            y += hLinha;
                        }
                    }
                }
            }

            decimal somaPago = pagDin + pagPix + pagCard;
            decimal totalVenda = ParseMoeda(lblTotalVenda.Text);
            // Change is the amount paid less the total, and is drawn only when positive. Customer
            // credit is not counted in the amount paid.
            decimal troco = somaPago - totalVenda;

            if (troco > 0)
            {
                y = DesenharLinhaValorCupom(g, "Troco", troco.ToString("C2"), fontItem, margemEsq, larguraUtil, y, hRodape, larguraValorItem);
            }

            DesenharSeparadorCupom(g, fontMono, margemEsq, y, larguraUtil);
            y += hSeparador;

            string nomeCli = lblNomeCliente.Text == "CONSUMIDOR FINAL" ? "NAO IDENTIFICADO" : (lblNomeCliente.Text ?? string.Empty).Trim().ToUpperInvariant();
            foreach (string linha in QuebrarTextoCupom(g, "CLIENTE: " + nomeCli, fontTexto, larguraUtil))
            {
                g.DrawString(linha, fontTexto, Brushes.Black, margemEsq, y);
                y += hLinha;
            }

            // This footer timestamp includes seconds and reads the clock again, separately from
            // the minute-only timestamp in the header.
            y = DesenharTextoCentralizado(g, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), fontTexto, y, larguraFixa, hLinha, 0);
            y = DesenharTextoCentralizado(g, "Obrigado pela preferencia!", fontTexto, y, larguraFixa, hLinha, espacamentoBlocoMenor);

            return y + 5;
        }
    }
}
