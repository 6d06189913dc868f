/*
 * Handles part of the recent-sales window: it returns part of a sold item under the
 * exchange/warranty period, and it also reprints a receipt, sends a receipt by WhatsApp and issues
 * an NFC-e for a stored sale. The return path validates the sale and item inside one database
 * transaction, locking the rows it reads. It then raises the item's returned quantity, moves stock
 * back in and applies the settlement described by an AcertoFinanceiroTroca. That settlement is a
 * reversal to the original payment, a register movement, stored customer credit or nothing, and a
 * history row is written before the commit. Work outside the database, such as exchange credit,
 * the dashboard refresh, the log, messages and the grid reload, runs only after the commit. The
 * methods share the con connection, the logged-in Sessao user and the reimpressaoEmAndamento flag.
 */
using LiveCharts;
using LiveCharts.Wpf;
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using QuestPDF.Fluent;
using Pdv_2._0.Services;
using QuestPDF.Infrastructure;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        /// <summary>
        /// Every validation failure rolls back, shows a warning and returns with nothing written.
        /// Any exception rolls back and shows the error text. A non-positive acerto.IdCliente or a
        /// blank acerto.NomeCliente leaves the caller's customer values in place.
        /// </summary>
        private void RegistrarTrocaGarantia(int idVenda, int idItem, string produto,
            decimal quantidadeDevolver, string unidade, int idCliente, string nomeCliente,
            AcertoFinanceiroTroca acerto)
        {
            // This flag becomes true only after the commit and the success message. It is read
            // after the finally block, so the window closes or reloads only when every step
            // succeeded.
            var trocaRegistrada = false;

            if (acerto.IdCliente > 0)
            {
                idCliente = acerto.IdCliente;
            }

            // A name from the settlement dialog is stored trimmed. A whitespace-only name keeps
            // the name passed in by the caller.
            if (!string.IsNullOrWhiteSpace(acerto.NomeCliente))
            {
                nomeCliente = acerto.NomeCliente.Trim();
            }

            try
            {
                con.AbrirConexao();
                // The structure checks run before BeginTransaction, so they are not part of the
                // rollback below.
                Pdv_2._0.Services.DatabaseMigrationService.GarantirEstruturaBase(con.con);
                GarantirColunasGarantiaVenda();

                // The using disposes the transaction, but each early return below still calls
                // Rollback explicitly before showing its message.
                using var trans = con.con.BeginTransaction();
                try
                {
                    // FOR UPDATE keeps the sale row locked until commit or rollback, so two
                    // returns against the same sale run one after the other.
                    string sqlVenda = "SELECT id, status, data_venda FROM vendas WHERE id = @idVenda FOR UPDATE";

                    using (var cmd = new MySqlCommand(sqlVenda, con.con, trans))
                    {
                        cmd.Parameters.AddWithValue("@idVenda", idVenda);
                        using var dr = cmd.ExecuteReader();
                        if (!dr.Read())
                        {
                            trans.Rollback();
                            MensagemBox.Show("Venda nao encontrada.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // A garantia deve alterar a venda original, nunca criar um
                        // novo cupom ou cancelar a venda inteira. Venda cancelada
                        // apenas bloqueia a nova devolucao para evitar dupla baixa.
                        if (dr["status"]?.ToString()?.Equals("Cancelada", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            dr.Close();
                            trans.Rollback();
                            MensagemBox.Show("Esta venda esta cancelada.", "Venda cancelada",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // The age is counted in whole calendar days, and time of day is ignored.
                        // For a sale at 23:50 on day 1 checked at 00:10 on day 31, the age is 30
                        // days. With a 30-day limit that sale is still accepted, because only a
                        // value greater than the limit blocks it.
                        var dataVenda = Convert.ToDateTime(dr["data_venda"]);
                        int diasCompra = (DateTime.Now.Date - dataVenda.Date).Days;
                        if (diasCompra > DiasGarantiaTrocaVenda)
                        {
                            dr.Close();
                            trans.Rollback();
                            MensagemBox.Show(
                                $"Troca/devolucao bloqueada. Esta venda tem {diasCompra} dias e passou do limite de {DiasGarantiaTrocaVenda} dias.",
                                "Garantia expirada", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    // These hold values from the locked item row and keep their zero defaults only
                    // until the row is read.
                    int idProduto = 0;
                    int vendaDoItem = 0;
                    decimal quantidadeVenda = 0m;
                    decimal subtotalAtual = 0m;
                    decimal jaDevolvido = 0m;
                    decimal jaCancelado = 0m;
                    decimal fisicamenteEntregue = 0m;
                    decimal disponivel = 0m;

                    // The physically delivered quantity has two cases. When both
                    // quantidade_entregue and quantidade_credito are zero, the whole sold quantity
                    // counts as delivered. Otherwise it is the delivered quantity plus everything
                    // the customer later withdrew from product credit for this item. The unit
                    // falls back to the normalized caller unit when the product has an empty unit
                    // or no product row matches the LEFT JOIN.
                    using (var cmd = new MySqlCommand(@"
                        SELECT
                            i.id,
                            i.id_venda,
                            i.id_produto,
                            COALESCE(NULLIF(p.unidade, ''), @unidadeFallback) AS unidade,
                            i.quantidade,
                            i.subtotal,
                            IFNULL(i.quantidade_devolvida_garantia, 0) AS quantidade_devolvida_garantia,
                            IFNULL(i.quantidade_cancelada_fiado, 0) AS quantidade_cancelada_fiado,
                            CASE
                                WHEN IFNULL(i.quantidade_entregue, 0) = 0 AND IFNULL(i.quantidade_credito, 0) = 0
                                    THEN i.quantidade
                                ELSE IFNULL(i.quantidade_entregue, 0)
                            END
                            + IFNULL((
                                SELECT SUM(cc.quantidade_retirada)
                                FROM cliente_credito_produtos cc
                                WHERE cc.id_item_venda = i.id
                            ), 0) AS quantidade_fisicamente_entregue
                        FROM itens_venda i
                        LEFT JOIN produtos p ON i.id_produto = p.id
                        WHERE i.id = @idItem
                        FOR UPDATE", con.con, trans))
                    {
                        cmd.Parameters.AddWithValue("@idItem", idItem);
                        cmd.Parameters.AddWithValue("@unidadeFallback",
                            Pdv_2._0.Services.QuantidadeFormatador.NormalizarUnidade(unidade));

                        using var dr = cmd.ExecuteReader();
                        if (!dr.Read())
                        {
                            trans.Rollback();
                            MensagemBox.Show("Item da venda nao encontrado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        vendaDoItem = Convert.ToInt32(dr["id_venda"]);
                        idProduto = Convert.ToInt32(dr["id_produto"]);
                        quantidadeVenda = Convert.ToDecimal(dr["quantidade"]);
                        subtotalAtual = Convert.ToDecimal(dr["subtotal"]);
                        jaDevolvido = Convert.ToDecimal(dr["quantidade_devolvida_garantia"]);
                        jaCancelado = Convert.ToDecimal(dr["quantidade_cancelada_fiado"]);
                        fisicamenteEntregue = Convert.ToDecimal(dr["quantidade_fisicamente_entregue"]);
                        // The unit from the database replaces the caller's. It is used from here
                        // on in the quantity messages, the item reason text and the history row.
                        unidade = dr["unidade"]?.ToString() ?? unidade;
                    }

                    // This blocks an item id that belongs to a different sale than the one locked
                    // above.
                    if (vendaDoItem != idVenda)
                    {
                        trans.Rollback();
                        MensagemBox.Show("Este item nao pertence a venda selecionada.", "Item invalido",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Estoque vendido por peso ou volume pode ter casas decimais.
                    // O limite usa a quantidade fisicamente entregue, nunca o
                    // subtotal em dinheiro.
                    disponivel = Math.Max(0m, fisicamenteEntregue - jaDevolvido - jaCancelado);
                    // Worked example: 5 sold with no delivery or credit figures gives 5 delivered.
                    // With 2 already returned and 1 cancelled on credit, 2 remain available, so 2
                    // is accepted and 2.5 is rejected. Zero or negative requests are always
                    // rejected. When the subtraction goes below zero, disponivel is clamped to 0
                    // and no quantity passes.
                    if (quantidadeDevolver <= 0 || quantidadeDevolver > disponivel)
                    {
                        trans.Rollback();
                        MensagemBox.Show(
                            "Quantidade invalida para este item. Disponivel para troca/garantia: " +
                            Pdv_2._0.Services.QuantidadeFormatador.ComUnidade(disponivel, unidade) + ".",
                            "Quantidade invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The item column stores the running total of returned quantity, not just this
                    // return.
                    decimal novoDevolvido = jaDevolvido + quantidadeDevolver;
                    // The value is the proportional unit price times the returned quantity,
                    // rounded to 2 places with Math.Round's default to-even midpoint rule.
                    // Example: subtotal 10.00 for 3 units, returning 1, gives 3.333… which rounds
                    // to 3.33. A zero sold quantity uses the whole subtotal and avoids dividing by
                    // zero.
                    decimal valorReferencia = quantidadeVenda > 0
                        ? Math.Round((subtotalAtual / quantidadeVenda) * quantidadeDevolver, 2)
                        : subtotalAtual;

                    // The date and reason columns are overwritten on each return, so they hold
                    // only the latest return, while the quantity column accumulates.
                    using (var cmdUpdateItem = new MySqlCommand(@"
                        UPDATE itens_venda
                        SET quantidade_devolvida_garantia = @qtdDevolvida,
                            data_devolucao_garantia = NOW(),
                            motivo_devolucao_garantia = @motivo
                        WHERE id = @idItem", con.con, trans))
                    {
                        cmdUpdateItem.Parameters.AddWithValue("@qtdDevolvida", novoDevolvido);
                        cmdUpdateItem.Parameters.AddWithValue("@motivo", $"Troca/garantia ({DiasGarantiaTrocaVenda} dias) qtd {Pdv_2._0.Services.QuantidadeFormatador.ComUnidade(quantidadeDevolver, unidade)}. Operador: {Sessao.NomeUsuario}");
                        cmdUpdateItem.Parameters.AddWithValue("@idItem", idItem);
                        cmdUpdateItem.ExecuteNonQuery();
                    }

                    // Stock entry receives the same connection and transaction, tagged with the
                    // sale and item ids.
                    Pdv_2._0.Services.EstoqueMovimentoService.Movimentar(
                        con.con, trans, idProduto, quantidadeDevolver, true,
                        "ENTRADA_DEVOLUCAO", "TROCA_GARANTIA", idVenda, idItem,
                        null, $"Troca/garantia da venda #{idVenda}");

                    // Without a movement, no register or payment record is touched, though stored
                    // customer credit below can still apply.
                    if (acerto.TemMovimento)
                    {
                        // A reversal to the original payment is split across the sale's remaining
                        // payment balances by the value chosen in the dialog, so the cash drawer
                        // balance is never touched.
                        if (acerto.UsarEstornoOriginal)
                        {
                            // Estorno na forma original por parcela; nunca usa gaveta.
                            var saldos = Pdv_2._0.Services.EstornoPagamentoService.ObterSaldos(
                                con.con, idVenda, trans, true);
                            // The dialog's value is split across the balances still open on the
                            // sale's payments.
                            var ratear = Pdv_2._0.Services.EstornoPagamentoService.Ratear(saldos, acerto.Valor);
                            // An open register for the current user is still required, because the
                            // reversal is booked against it. Without one, the exception rolls back
                            // the item update and the stock entry too.
                            int idCaixaOrigem = ObterIdCaixaAbertoParaAcerto(trans);
                            if (idCaixaOrigem == 0)
                            {
                                throw new InvalidOperationException(
                                    "Nao ha caixa aberto para registrar o estorno.");
                            }
                            Pdv_2._0.Services.EstornoPagamentoService.Registrar(
                                con.con, trans, idVenda, idCaixaOrigem, ratear,
                                "TROCA_GARANTIA", acerto.Descricao, acerto.ComprovanteEstorno, false);
                        }
                        else
                        {
                            // This handles the other movements, such as a cash withdrawal or a PIX
                            // refund, against the user's open register.
                            RegistrarAcertoFinanceiroTroca(idVenda, acerto, trans);
                        }
                    }

                    // Store credit needs a customer. The sale is linked to that customer first,
                    // and only if it had no customer before.
                    // An original-form reversal below the returned value keeps the difference
                    // as stored credit, as the settlement dialog says.
                    if (acerto.GuardarCreditoCliente || (acerto.UsarEstornoOriginal && acerto.EhCredito))
                    {
                        // When GuardarCreditoCliente is set, the full reference value is credited
                        // even if an original-form reversal also applies. Otherwise only
                        // ValorDiferencia is credited.
                        VincularVendaAoClienteCredito(idVenda, idCliente, trans);
                        ClienteCreditoValorService.RegistrarCredito(con.con, trans, idCliente, nomeCliente,
                            acerto.GuardarCreditoCliente ? valorReferencia : acerto.ValorDiferencia, idVenda, produto, Sessao.NomeUsuario,
                            $"Credito guardado por troca/garantia do cupom #{idVenda}");
                    }

                    // The history row is the last write before the commit, so it exists only when
                    // every earlier step succeeded.
                    RegistrarHistoricoTrocaGarantia(trans, idVenda, idItem, idProduto, produto,
                        quantidadeDevolver, unidade, valorReferencia, acerto);

                    // Everything after this line runs outside the transaction.
                    trans.Commit();

                    // Exchange credit for the next PDV sale is set only after a successful commit.
                    if (acerto.GerarCreditoTroca)
                    {
                        CreditoTrocaService.Definir(new CreditoTroca
                        {
                            CupomOrigem = idVenda,
                            ProdutoOrigem = produto,
                            Valor = valorReferencia,
                            IdCliente = idCliente,
                            NomeCliente = nomeCliente
                        });
                    }

                    DashboardAtualizacaoService.SolicitarAtualizacao();
                    // The log suffix takes the first flag that holds: exchange credit, stored
                    // customer credit, PIX refund, other movement, then none. This order differs
                    // from the one used for the history row's solution.
                    LogService.Registrar(Sessao.NomeUsuario, "TROCA GARANTIA",
                        $"Troca/garantia cupom #{idVenda}: {produto} qtd " +
                        $"{Pdv_2._0.Services.QuantidadeFormatador.ComUnidade(quantidadeDevolver, unidade)} ({valorReferencia:C2})" +
                        (acerto.GerarCreditoTroca
                            ? $" | Credito gerado: {valorReferencia:C2}"
                            : acerto.GuardarCreditoCliente
                                ? $" | Credito guardado para {nomeCliente}: {valorReferencia:C2}"
                                : acerto.DevolverViaPix
                                    ? $" | Devolucao via PIX: {acerto.Valor:C2} | Comprovante: {acerto.ComprovanteEstorno}"
                                    : acerto.TemMovimento
                                        ? $" | {acerto.TipoMovimento}: {acerto.Valor:C2}"
                                        : " | Sem movimento de caixa"));

                    // The success text checks PIX only inside the movement branch. An
                    // original-form reversal and a cash withdrawal get different wording about the
                    // drawer.
                    var mensagemSucesso = "Troca/garantia registrada e estoque atualizado com sucesso.";
                    if (acerto.GerarCreditoTroca)
                        mensagemSucesso += $"\n\nCredito de troca gerado: {valorReferencia:C2}.\nAbra o PDV e registre o produto novo; o credito entra como desconto automatico.";
                    else if (acerto.GuardarCreditoCliente)
                        mensagemSucesso += $"\n\nCredito guardado para {nomeCliente}: {valorReferencia:C2}.\nQuando vincular este cliente no PDV, o saldo sera aplicado automaticamente.";
                    else if (acerto.TemMovimento)
                        mensagemSucesso += acerto.DevolverViaPix
                            ? $"\n\nDevolucao via PIX registrada: {acerto.Valor:C2}.\nO dinheiro da gaveta nao foi alterado."
                            : acerto.UsarEstornoOriginal
                                ? $"\n\nEstorno registrado na forma original: {acerto.Valor:C2}.\nA gaveta de dinheiro nao foi alterada."
                                : $"\n\nSangria registrada no caixa: {acerto.Valor:C2}.";
                    else
                        mensagemSucesso += "\n\nNenhuma entrada de dinheiro foi lancada no caixa.";

                    MensagemBox.Show(mensagemSucesso, "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                    trocaRegistrada = true;
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao registrar troca/garantia: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit, including the early returns inside the try, so the
                // connection is closed before the reload below.
                con.FecharConexao();
            }

            if (trocaRegistrada)
            {
                // When the window was opened to start an exchange directly, it closes. Otherwise
                // the sales list is reloaded with the current search, along with this sale's items
                // and warranty history.
                if (iniciarTrocaInicial)
                {
                    Close();
                }
                else
                {
                    CarregarVendas(txtBuscar.Text);
                    CarregarItensVenda(idVenda);
                    CarregarHistoricoGarantia(idVenda);
                }
            }
        }

        /// <summary>
        /// Inserts one trocas_garantias row inside the caller's transaction and does not commit it.
        /// The solution text takes the first flag that holds: PIX, original-form reversal, exchange
        /// credit, stored customer credit, a "Sangria" movement counted as a cash return, and
        /// otherwise no movement. Because PIX and reversal are checked first here, a reversal that
        /// also stores credit is recorded as a reversal.
        /// </summary>
        private void RegistrarHistoricoTrocaGarantia(
            MySqlConnector.MySqlTransaction transacao,
            int idVenda,
            int idItem,
            int idProduto,
            string produto,
            decimal quantidade,
            string unidade,
            decimal valorReferencia,
            AcertoFinanceiroTroca acerto)
        {
            string solucao = acerto.DevolverViaPix
                ? "DEVOLUCAO VIA PIX"
                : acerto.UsarEstornoOriginal
                    ? "ESTORNO NA FORMA ORIGINAL"
                : acerto.GerarCreditoTroca
                    ? "CREDITO PARA TROCA"
                    : acerto.GuardarCreditoCliente
                        ? "CREDITO DO CLIENTE"
                        : acerto.TipoMovimento.Equals("Sangria", StringComparison.OrdinalIgnoreCase)
                            ? "DEVOLUCAO EM DINHEIRO"
                            : "TROCA SEM MOVIMENTO";

            // Only PIX, original-form reversal and cash withdrawal get a payment form. Any other
            // case ends up as an empty string, stored as NULL below.
            string formaPagamento = acerto.DevolverViaPix
                ? "PIX"
                : acerto.UsarEstornoOriginal
                    ? "FORMA ORIGINAL"
                : acerto.TipoMovimento.Equals("Sangria", StringComparison.OrdinalIgnoreCase)
                    ? "DINHEIRO"
                    : string.Empty;

            using var cmd = new MySqlCommand(@"
INSERT INTO trocas_garantias
    (id_venda, id_item_venda, id_produto, produto, quantidade, unidade,
     valor_referencia, tipo, motivo, solucao, forma_pagamento, comprovante,
     usuario, data_ocorrencia, origem_registro)
VALUES
    (@idVenda, @idItem, @idProduto, @produto, @quantidade, @unidade,
     @valor, 'TROCA_GARANTIA', @motivo, @solucao, @formaPagamento, @comprovante,
     @usuario, NOW(), 'SISTEMA')", con.con, transacao);

            cmd.Parameters.AddWithValue("@idVenda", idVenda);
            cmd.Parameters.AddWithValue("@idItem", idItem);
            cmd.Parameters.AddWithValue("@idProduto", idProduto);
            cmd.Parameters.AddWithValue("@produto", produto);
            cmd.Parameters.AddWithValue("@quantidade", quantidade);
            // The stored unit is normalized the same way as the fallback unit in the item query.
            cmd.Parameters.AddWithValue("@unidade", Pdv_2._0.Services.QuantidadeFormatador.NormalizarUnidade(unidade));
            cmd.Parameters.AddWithValue("@valor", valorReferencia);
            cmd.Parameters.AddWithValue("@motivo", acerto.MotivoOcorrencia);
            cmd.Parameters.AddWithValue("@solucao", solucao);
            cmd.Parameters.AddWithValue("@formaPagamento",
                string.IsNullOrWhiteSpace(formaPagamento) ? DBNull.Value : formaPagamento);
            // A blank or missing receipt number is stored as NULL rather than an empty string.
            cmd.Parameters.AddWithValue("@comprovante",
                string.IsNullOrWhiteSpace(acerto.ComprovanteEstorno)
                    ? DBNull.Value
                    : acerto.ComprovanteEstorno);
            cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Does nothing for non-positive ids. When the sale already has a customer, the WHERE
        /// clause matches no row and nothing changes.
        /// </summary>
        private void VincularVendaAoClienteCredito(int idVenda, int idCliente, MySqlTransaction trans)
        {
            if (idVenda <= 0 || idCliente <= 0)
            {
                return;
            }

            using var cmd = new MySqlCommand(@"
UPDATE vendas
SET id_cliente = @idCliente
WHERE id = @idVenda
  AND (id_cliente IS NULL OR id_cliente = 0)", con.con, trans);
            cmd.Parameters.AddWithValue("@idCliente", idCliente);
            cmd.Parameters.AddWithValue("@idVenda", idVenda);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Books a non-reversal settlement against the current user's open register within the
        /// caller's transaction. It throws when no register is open or when a withdrawal exceeds
        /// the cash in the drawer, and the caller rolls back everything. A withdrawal with known
        /// original payment parts is handed to EstornoPagamentoService. Any other case inserts a
        /// single movimentacoes row.
        /// </summary>
        private void RegistrarAcertoFinanceiroTroca(
            int idVenda,
            AcertoFinanceiroTroca acerto,
            MySqlTransaction trans)
        {
            int idCaixa = ObterIdCaixaAbertoParaAcerto(trans);
            if (idCaixa == 0)
            {
                throw new InvalidOperationException(
                    "Nao ha caixa aberto para registrar o acerto financeiro da troca.");
            }

            if (acerto.TipoMovimento.Equals("Sangria", StringComparison.OrdinalIgnoreCase))
            {
                // Example: with 150.00 available, a 200.00 withdrawal is refused and exactly
                // 150.00 passes, since only a greater amount fails.
                decimal disponivel = ObterSaldoDisponivelEmDinheiro(idCaixa, trans);
                if (acerto.Valor > disponivel)
                {
                    throw new InvalidOperationException(
                        $"Sangria da devolucao negada. Disponivel em dinheiro na gaveta: {disponivel:C2}. Valor necessario: {acerto.Valor:C2}.");
                }
            }

            // This is reached only after the cash check above has passed.
            if (acerto.TipoMovimento.Equals("Sangria", StringComparison.OrdinalIgnoreCase) && acerto.ParcelasOriginais.Count > 0)
            {
                Pdv_2._0.Services.EstornoPagamentoService.RegistrarDevolucaoEmDinheiro(
                    con.con, trans, idVenda, idCaixa, acerto.ParcelasOriginais,
                    "TROCA_GARANTIA", acerto.Descricao, false);
                return;
            }

            using var cmd = new MySqlCommand(@"
                INSERT INTO movimentacoes
                    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_venda, origem,
                     forma_pagamento, forma_pagamento_original, comprovante, status_estorno)
                VALUES
                    (@tipo, @valor, @motivo, NOW(), @usuario, @idCaixa, @descricao, @idVenda, 'TROCA_GARANTIA',
                     @formaPagamento, @formaOriginal, @comprovante, @statusEstorno)",
                                    con.con, trans);

            cmd.Parameters.AddWithValue("@tipo", acerto.TipoMovimento);
            cmd.Parameters.AddWithValue("@valor", acerto.Valor);
            cmd.Parameters.AddWithValue("@motivo", acerto.Motivo);
            cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
            cmd.Parameters.AddWithValue("@idCaixa", idCaixa);
            // The amount uses the N2 format of the current culture.
            cmd.Parameters.AddWithValue("@descricao",
                $"{acerto.Descricao} - Venda #{idVenda} - {acerto.TipoMovimento} de R$ {acerto.Valor:N2}");
            cmd.Parameters.AddWithValue("@idVenda", idVenda);
            cmd.Parameters.AddWithValue("@formaPagamento", acerto.DevolverViaPix ? "PIX" : DBNull.Value);
            // The original payment form is recorded only when the sale had exactly one payment
            // part. With none or several, NULL is stored.
            cmd.Parameters.AddWithValue("@formaOriginal",
                acerto.ParcelasOriginais.Count == 1 ? acerto.ParcelasOriginais[0].Forma : DBNull.Value);
            // The receipt number and the CONFIRMADO status are stored only for PIX refunds, and
            // stay NULL otherwise.
            cmd.Parameters.AddWithValue("@comprovante",
                acerto.DevolverViaPix && !string.IsNullOrWhiteSpace(acerto.ComprovanteEstorno)
                    ? acerto.ComprovanteEstorno : DBNull.Value);
            cmd.Parameters.AddWithValue("@statusEstorno",
                acerto.DevolverViaPix ? "CONFIRMADO" : DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Picks the newest open register of the logged-in user and locks it until the transaction
        /// ends. It returns 0 when there is none, and both callers treat 0 as an error.
        /// </summary>
        private int ObterIdCaixaAbertoParaAcerto(MySqlTransaction trans)
        {
            using var cmd = new MySqlCommand(@"SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUsuario ORDER BY id DESC LIMIT 1 FOR UPDATE", con.con, trans);
            cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);
            object value = cmd.ExecuteScalar();
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// Computes the cash expected in the drawer as the opening float, plus cash sales net of
        /// change, plus cash delivery and credit-cancellation receipts, plus credit-sale receipts
        /// not paid by PIX or card, plus deposits, minus withdrawals. Cancelled sales and sales on
        /// credit are excluded. It returns 0 when the register is not found or no longer open.
        /// </summary>
        private decimal ObterSaldoDisponivelEmDinheiro(int idCaixa, MySqlTransaction trans)
        {
            using var cmd = new MySqlCommand(@"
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
FOR UPDATE", con.con, trans);
            cmd.Parameters.AddWithValue("@id", idCaixa);

            using var dr = cmd.ExecuteReader();
            if (!dr.Read())
            {
                return 0m;
            }

            // The cash share of credit-sale receipts is the total minus the PIX and card parts,
            // and a negative result is clamped to zero. Example: 100 total, 30 PIX and 80 card
            // gives -10, which becomes 0.
            decimal fiadoDinheiro = LerDecimal(dr, "fiado_total_recebido")
                                    - LerDecimal(dr, "fiado_pix")
                                    - LerDecimal(dr, "fiado_cartao");
            if (fiadoDinheiro < 0)
                fiadoDinheiro = 0;
            // Example: float 100, cash sales 250, credit cash 40, deposits 50 and withdrawals 120
            // give 320.
            return LerDecimal(dr, "fundo_inicial")
                + LerDecimal(dr, "vendas_dinheiro")
                + fiadoDinheiro
                + LerDecimal(dr, "suprimentos")
                - LerDecimal(dr, "sangrias");
        }

        /// <summary>
        /// A database NULL in the column reads as zero.
        /// </summary>
        private static decimal LerDecimal(MySqlDataReader dr, string coluna)
        {
            object value = dr[coluna];
            return value != DBNull.Value ? Convert.ToDecimal(value) : 0m;
        }

        private void BtnReimprimir_Click(object sender, RoutedEventArgs e)
        {
            ExecutarReimpressaoCupomSelecionado();
        }

        private void BtnEnviarWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            ExecutarEnvioWhatsAppCupomSelecionado();
        }

        /// <summary>
        /// This uses the reprint permission. The selected row is used, or else the current row. The
        /// receipt window is created but not shown; it sends directly and is then closed, and the
        /// preparation is logged.
        /// </summary>
        private void ExecutarEnvioWhatsAppCupomSelecionado()
        {
            if (!PermissaoService.Exigir("reimprimir_cupom", "Enviar cupom pelo WhatsApp"))
            {
                return;
            }

            var linha = gridVendas.SelectedItem as DataRowView ?? gridVendas.CurrentItem as DataRowView;
            if (linha is null)
            {
                MensagemBox.Show("Selecione uma venda na lista para enviar o cupom.", "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idVenda = Convert.ToInt32(linha["id"]);

            var cupom = new FrmCupomDigital(idVenda);
            cupom.EnviarWhatsAppDireto();
            cupom.Close();
            LogService.Registrar(Sessao.NomeUsuario, "WHATSAPP", $"Cupom da venda #{idVenda} preparado para envio pelo WhatsApp.");
        }
        /// <summary>
        /// This requires the SEFAZ sync permission and refuses sales that already have a protocol
        /// or key. It asks for confirmation, since the document uses the current date and time. A
        /// service failure shows the service's message, and the list is reloaded either way.
        /// </summary>
        private void BtnEmitirNfce_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("sincronizar_sefaz", "Emitir NFC-e de venda registrada"))
                return;
            var venda = gridVendas.SelectedItem as DataRowView;
            if (venda == null)
            {
                MensagemBox.Show("Selecione a venda que deseja emitir.");
                return;
            }
            if (!string.IsNullOrWhiteSpace(venda["protocolo_nfe"]?.ToString()) ||
                !string.IsNullOrWhiteSpace(venda["chave_nfe"]?.ToString()))
            {
                MensagemBox.Show("Essa venda já tem registro fiscal. Abra o cupom existente ou sincronize a SEFAZ se estiver em contingência.");
                return;
            }

            // The id is read as a 64-bit value here, unlike the 32-bit reads in the other
            // handlers.
            long idVenda = Convert.ToInt64(venda["id"]);
            if (MensagemBox.Show(this, $"Emitir a NFC-e da venda #{idVenda} com a data e a hora atuais?",
                "Confirmar emissão", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The button stays disabled while emission runs and is re-enabled in finally, even
            // after an exception.
            btnEmitirNfce.IsEnabled = false;
            try
            {
                var nfce = new Pdv_2._0.Services.NfceService();
                if (!nfce.EmitirVendaPendente(idVenda, out string mensagem))
                    MensagemBox.Show(mensagem, "Não foi possível emitir", MessageBoxButton.OK, MessageBoxImage.Warning);
                CarregarVendas(txtBuscar.Text);
            }
            catch (Exception ex)
            {
                // Technical details go to the error log, and the user sees only a generic message
                // that asks them to check the sale's status before trying again.
                Pdv_2._0.Services.ErroTecnicoService.Registrar("FrmUltimasVendas.EmitirNfce", ex);
                MensagemBox.Show("Não foi possível concluir a operação fiscal. Consulte o status da venda antes de tentar novamente.");
            }
            finally
            {
                btnEmitirNfce.IsEnabled = true;
            }
        }

        /// <summary>
        /// The permission check runs before the reprint flag is tested. The flag is cleared in
        /// finally on every exit, including the no-selection return.
        /// </summary>
        private void ExecutarReimpressaoCupomSelecionado()
        {
            if (!Pdv_2._0.Services.PermissaoService.Exigir("reimprimir_cupom", "Reimprimir cupom"))
            {
                return;
            }

            try
            {
                if (reimpressaoEmAndamento)
                {
                    return;
                }

                reimpressaoEmAndamento = true;

                var linha = gridVendas.SelectedItem as DataRowView ?? gridVendas.CurrentItem as DataRowView;

                if (linha is null)
                {
                    MensagemBox.Show("Selecione uma venda na lista para reimprimir.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                int idVenda = Convert.ToInt32(linha["id"]);

                AbrirTelaCupomParaReimpressao(idVenda);
                LogService.Registrar(Sessao.NomeUsuario, "REIMPRESSÃO", $"Cupom da venda #{idVenda} aberto para reimpressão.");
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao chamar a reimpressão do cupom:\n" + ex.Message, "Reimpressão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                reimpressaoEmAndamento = false;
            }
        }

        /// <summary>
        /// The receipt window opens as a modal dialog owned by this window, so this call returns
        /// only when it closes.
        /// </summary>
        private void AbrirTelaCupomParaReimpressao(int idVenda)
        {
            var cupom = new FrmCupomDigital(idVenda)
            {
                Owner = this
            };
            cupom.ShowDialog();
        }
    }
}
