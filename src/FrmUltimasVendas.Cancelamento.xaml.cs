/*
 * Cancels a sale inside one MySQL transaction, and checks whether a sale item may be exchanged or
 * returned under warranty. CancelarVendaNoBanco locks the sale and refuses it if it is already
 * cancelled, has a delivery, or already has a return. It then works out the refund from the
 * payment balances, puts goods back in stock and zeroes product credits. After that it marks the
 * sale cancelled, records the refund in the chosen way, voids the receivable and its cash
 * movements, and commits. The helper checks share the form's connection: each opens it only when
 * it is closed and closes only what it opened, so they can run inside that transaction.
 * BtnTrocaGarantia_Click checks the selected sale and item before asking for a quantity and a
 * settlement and passing them to RegistrarTrocaGarantia.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        /// <summary>Cancela/estorna a venda no banco. Retorna true se bem sucedido.</summary>
        private bool CancelarVendaNoBanco(
            int idVenda,
            string comprovanteEstorno,
            DestinoFinanceiroCancelamento destinoFinanceiro,
            out bool cancelamentoSomenteEletronico)
        {
            // The out flag starts false, so every early return and the catch path report that the
            // refund was not electronic-only. It is set after the refund split and cleared again
            // in credit mode.
            cancelamentoSomenteEletronico = false;
            // If the destination is neither credit nor cash, both flags stay false and the refund
            // is recorded in the original payment forms, which needs a receipt for any electronic
            // part.
            bool converterEmCredito = destinoFinanceiro == DestinoFinanceiroCancelamento.CreditoCliente;
            bool devolverDinheiroGaveta = destinoFinanceiro == DestinoFinanceiroCancelamento.DevolverEmDinheiro;
            con.AbrirConexao();
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
            FechamentoCaixaService.GarantirEstruturaSnapshot(con.con);
            // These schema checks run before BeginTransaction. The item query below reads
            // quantidade_devolvida_garantia and quantidade_cancelada_fiado. When
            // VendaPossuiTrocaOuDevolucao is given the transaction, it skips its own column check
            // because that check already ran here.
            GarantirColunasGarantiaVenda();
            // Every later statement uses this transaction. Early returns roll it back themselves,
            // the catch rolls it back on any exception, and the finally closes the connection in
            // all cases.
            MySqlTransaction transacao = con.con.BeginTransaction();

            try
            {
                // 1. Recupera status, caixa e cliente.
                string status;
                int idCaixa, idClienteVenda;
                string nomeClienteVenda;

                // FOR UPDATE locks the sale row until commit or rollback, so a second cancellation
                // of the same sale waits here. The LEFT JOIN keeps sales without a client:
                // id_cliente becomes 0, and the name becomes 'CLIENTE' when it is missing or
                // empty.
                using (MySqlCommand cmdVer = new MySqlCommand(@"SELECT v.status, v.id_caixa, IFNULL(v.id_cliente, 0) AS id_cliente,
                             COALESCE(NULLIF(c.nome, ''), 'CLIENTE') AS nome_cliente
                      FROM vendas v
                      LEFT JOIN cliente c ON c.id = v.id_cliente
                      WHERE v.id = @id FOR UPDATE", con.con, transacao))
                {
                    cmdVer.Parameters.AddWithValue("@id", idVenda);
                    using (MySqlDataReader r = cmdVer.ExecuteReader())
                    {
                        if (!r.Read())
                        {
                            transacao.Rollback();
                            MensagemBox.Show("Venda não encontrada.", "Cancelamento", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return false;
                        }
                        status = r["status"]?.ToString() ?? string.Empty;
                        idCaixa = Convert.ToInt32(r["id_caixa"]);
                        idClienteVenda = Convert.ToInt32(r["id_cliente"]);
                        nomeClienteVenda = r["nome_cliente"]?.ToString() ?? "CLIENTE";
                    }
                }

                // The comparison ignores case, like the UPPER(...) <> 'CANCELADA' guard in the
                // later status UPDATE.
                if (status.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
                {
                    transacao.Rollback();
                    MensagemBox.Show("Esta venda já está cancelada. Nenhum estoque foi movimentado.", "Cancelamento", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                // These refusals happen before anything is written, so each one only needs a
                // rollback and a message.
                if (VendaPossuiEntregaVinculada(idVenda, transacao))
                {
                    transacao.Rollback();
                    MensagemBox.Show(
                        "Cancelamento bloqueado.\n\nEsta venda possui uma entrega vinculada. Cancele pela Central de Entregas para manter os dados sincronizados.",
                        "Venda com entrega vinculada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                if (VendaPossuiTrocaOuDevolucao(idVenda, transacao))
                {
                    transacao.Rollback();
                    MensagemBox.Show(
                        "Cancelamento bloqueado.\n\nEsta venda já possui troca/devolução registrada e não pode ser estornada novamente.",
                        "Venda com troca/devolução",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }

                // The refund total is the sum of the Disponivel amounts of the payment balances
                // for this sale, read under the same transaction.
                var saldos = EstornoPagamentoService.ObterSaldos(con.con, idVenda, transacao, false);
                decimal valorEstorno = saldos.Sum(s => s.Disponivel);
                // A total of 0.009 or less counts as zero and gives no parcelas. For example,
                // 0.005 gives none, while 0.01 is passed to Ratear with the balances. Every refund
                // path below uses the resulting parcelas.
                var parcelas = valorEstorno <= 0.009m
                    ? Array.Empty<ParcelaEstorno>()
                    : EstornoPagamentoService.Ratear(saldos, valorEstorno);
                // The flag can only be true when the money is not returned as cash. Credit mode
                // clears it again after commit work is queued.
                cancelamentoSomenteEletronico = !devolverDinheiroGaveta &&
                                                EstornoPagamentoService.SomenteEletronico(parcelas);

                // These validation throws reach the catch, which rolls back and shows "Erro ao
                // cancelar: " followed by the message text.
                if (converterEmCredito && idClienteVenda <= 0)
                    throw new InvalidOperationException("Para guardar o valor como crédito, a venda precisa possuir cliente identificado.");

                if (converterEmCredito && valorEstorno <= 0.009m)
                    throw new InvalidOperationException("Esta venda não possui pagamento disponível para converter em crédito.");

                // A receipt or NSU is required only when the refund goes back to the original
                // forms and at least one parcela is electronic. A cash-only sale needs none.
                if (!converterEmCredito && !devolverDinheiroGaveta &&
                    parcelas.Any(p => p.Eletronico) &&
                    string.IsNullOrWhiteSpace(comprovanteEstorno))
                {
                    throw new InvalidOperationException(
                        "Informe o NSU, codigo ou comprovante do estorno eletronico antes de cancelar a venda.");
                }

                // Cash returns are limited to what the drawer holds, with a 0.009 tolerance. A
                // refund of 100.00 passes with 99.995 available (100.00 is not above 100.004), but
                // fails with 99.98 (limit 99.989).
                if (devolverDinheiroGaveta && valorEstorno > 0.009m)
                {
                    decimal disponivelGaveta = ObterSaldoDisponivelEmDinheiro(idCaixa, transacao);
                    if (valorEstorno > disponivelGaveta + 0.009m)
                    {
                        throw new InvalidOperationException(
                            $"Devolucao em dinheiro negada. Disponivel na gaveta: {disponivelGaveta:C2}. " +
                            $"Valor necessario: {valorEstorno:C2}.");
                    }
                }

                // Product-credit rows are loaded and locked before the stock step. Their saldo is
                // captured before the UPDATE below sets it to zero.
                DataTable creditos = new DataTable();
                using (MySqlCommand cmdCreditos = new MySqlCommand(@"
SELECT id, id_cliente, id_produto, saldo, quantidade_retirada, status
FROM cliente_credito_produtos
WHERE id_venda_origem = @idVenda
FOR UPDATE", con.con, transacao))
                {
                    cmdCreditos.Parameters.AddWithValue("@idVenda", idVenda);
                    using (var reader = cmdCreditos.ExecuteReader()) creditos.Load(reader);
                }

                // 2. Devolve exatamente o que ainda era responsabilidade da loja.
                // Mercadorias ja levadas descontam as entregas anteriores e as retiradas posteriores.
                using (MySqlCommand cmdItens = new MySqlCommand(@"
SELECT
    i.id,
    i.id_produto,
    (
        CASE
            WHEN IFNULL(i.quantidade_entregue, 0) = 0 AND IFNULL(i.quantidade_credito, 0) = 0
                THEN i.quantidade
            ELSE IFNULL(i.quantidade_entregue, 0)
        END
        + IFNULL((
            SELECT SUM(cc.quantidade_retirada)
            FROM cliente_credito_produtos cc
            WHERE cc.id_item_venda = i.id
        ), 0)
    ) AS quantidade_devolver,
    IFNULL(i.quantidade_devolvida_garantia, 0) AS quantidade_devolvida_garantia,
    IFNULL(i.quantidade_cancelada_fiado, 0) AS quantidade_cancelada_fiado
FROM itens_venda i
WHERE i.id_venda = @id
FOR UPDATE", con.con, transacao))
                {
                    cmdItens.Parameters.AddWithValue("@id", idVenda);
                    using (MySqlDataReader r = cmdItens.ExecuteReader())
                    {
                        var itens = new DataTable();
                        itens.Load(r);
                        foreach (DataRow dr in itens.Rows)
                        {
                            // The items are locked here, and the return counters are checked
                            // again. A return recorded after the earlier unlocked
                            // VendaPossuiTrocaOuDevolucao check still aborts the whole
                            // cancellation.
                            if (Convert.ToDecimal(dr["quantidade_devolvida_garantia"]) +
                                Convert.ToDecimal(dr["quantidade_cancelada_fiado"]) > 0m)
                            {
                                throw new InvalidOperationException(
                                    "A venda recebeu uma devolução enquanto era cancelada. Atualize o histórico e tente novamente.");
                            }

                            // quantidade_devolver is the full quantity when nothing was delivered
                            // or moved to credit. Otherwise it is the delivered quantity plus what
                            // was later withdrawn from credit. Example: quantity 5, delivered 2,
                            // credited 3, withdrawn 1 gives 2 + 1 = 3. It is rounded to three
                            // decimals, and zero or less is skipped.
                            decimal quantidadeDevolver = Math.Round(
                                Convert.ToDecimal(dr["quantidade_devolver"]), 3);
                            if (quantidadeDevolver <= 0m) continue;

                            EstoqueMovimentoService.Movimentar(
                                con.con,
                                transacao,
                                Convert.ToInt32(dr["id_produto"]),
                                quantidadeDevolver,
                                permitirEstoqueNegativo: true,
                                tipo: "ENTRADA_CANCELAMENTO",
                                origem: "CANCELAMENTO_VENDA",
                                idVenda: idVenda,
                                idItemVenda: Convert.ToInt64(dr["id"]),
                                observacao: $"Cancelamento da venda #{idVenda}");
                        }
                    }
                }

                // Every credit row from this sale is cancelled, whatever its status. A movement
                // row is written only when the saldo was positive: a saldo of 1.5 gives a
                // CANCELAMENTO movement of 1.5 with saldo_apos 0, while a saldo of 0 only changes
                // the status.
                foreach (DataRow credito in creditos.Rows)
                {
                    long idCredito = Convert.ToInt64(credito["id"]);
                    decimal saldoNoCancelamento = Math.Round(Convert.ToDecimal(credito["saldo"]), 3);
                    using (MySqlCommand cmdCredito = new MySqlCommand(@"
UPDATE cliente_credito_produtos
SET saldo = 0,
    status = 'CANCELADO',
    data_atualizacao = NOW(),
    observacao = CONCAT(IFNULL(observacao, ''), @observacao)
WHERE id = @idCredito", con.con, transacao))
                    {
                        // The note is appended to the existing observacao. IFNULL keeps MySQL's
                        // CONCAT from returning NULL when the old observacao is NULL.
                        cmdCredito.Parameters.AddWithValue("@observacao", $" | Cancelado com a venda #{idVenda} por {Sessao.NomeUsuario}.");
                        cmdCredito.Parameters.AddWithValue("@idCredito", idCredito);
                        cmdCredito.ExecuteNonQuery();
                    }

                    if (saldoNoCancelamento > 0m)
                    {
                        using (MySqlCommand cmdMov = new MySqlCommand(@"
INSERT INTO cliente_credito_movimentos
    (id_credito, id_cliente, id_produto, tipo, quantidade, saldo_apos, id_venda, usuario, observacao)
VALUES
    (@idCredito, @idCliente, @idProduto, 'CANCELAMENTO', @quantidade, 0, @idVenda, @usuario, @observacao)", con.con, transacao))
                        {
                            cmdMov.Parameters.AddWithValue("@idCredito", idCredito);
                            cmdMov.Parameters.AddWithValue("@idCliente", credito["id_cliente"]);
                            cmdMov.Parameters.AddWithValue("@idProduto", credito["id_produto"]);
                            cmdMov.Parameters.AddWithValue("@quantidade", saldoNoCancelamento);
                            cmdMov.Parameters.AddWithValue("@idVenda", idVenda);
                            cmdMov.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                            cmdMov.Parameters.AddWithValue("@observacao", $"Saldo cancelado junto com a venda #{idVenda}.");
                            cmdMov.ExecuteNonQuery();
                        }
                    }
                }

                // The WHERE guard makes the update affect no row when the sale is already
                // cancelled. The throw then rolls back the stock entries and credit changes
                // already made.
                using (MySqlCommand cmdCancelar = new MySqlCommand(
                    "UPDATE vendas SET status = 'Cancelada' WHERE id = @id AND UPPER(IFNULL(status, '')) <> 'CANCELADA'",
                    con.con,
                    transacao))
                {
                    cmdCancelar.Parameters.AddWithValue("@id", idVenda);
                    if (cmdCancelar.ExecuteNonQuery() != 1)
                        throw new InvalidOperationException("A venda já foi cancelada por outra operação.");
                }

                // Linked deliveries are cancelled in the same transaction, so a later failure
                // undoes this too.
                EntregaService.CancelarEntregasDaVenda(con.con, transacao, idVenda);

                // 3. ESTORNO FINANCEIRO REAL
                if (!converterEmCredito && parcelas.Count > 0)
                {
                    // The refund is recorded only outside credit mode and only when parcelas
                    // exist. A zero total writes no refund records. Cash mode records a cash
                    // return, and otherwise the refund goes to the original forms with the
                    // receipt.
                    if (devolverDinheiroGaveta)
                    {
                        EstornoPagamentoService.RegistrarDevolucaoEmDinheiro(
                            con.con,
                            transacao,
                            idVenda,
                            idCaixa,
                            parcelas,
                            "CANCELAMENTO_VENDA",
                            $"Cancelamento financeiro da venda #{idVenda}",
                            true);
                    }
                    else
                    {
                        EstornoPagamentoService.Registrar(
                            con.con,
                            transacao,
                            idVenda,
                            idCaixa,
                            parcelas,
                            "CANCELAMENTO_VENDA",
                            $"Cancelamento financeiro da venda #{idVenda}",
                            comprovanteEstorno,
                            true);
                    }
                }

                // 4. LIMPEZA E ESTORNO DE FIADO 
                int idConta = 0;
                decimal valorPagoConta = 0m;
                string idContaStr = "0";

                // Only the first receivable of the sale is read and locked. When none exists,
                // idConta stays 0 and idContaStr stays "0", which makes the DELETE below skip its
                // account clauses.
                using (MySqlCommand cmdBuscaConta = new MySqlCommand("SELECT id, IFNULL(valor_pago, 0) AS valor_pago FROM contas_receber WHERE id_venda = @id LIMIT 1 FOR UPDATE", con.con, transacao))
                {
                    cmdBuscaConta.Parameters.AddWithValue("@id", idVenda);
                    using (MySqlDataReader rConta = cmdBuscaConta.ExecuteReader())
                    {
                        if (rConta.Read())
                        {
                            idConta = Convert.ToInt32(rConta["id"]);
                            valorPagoConta = Convert.ToDecimal(rConta["valor_pago"]);
                            idContaStr = idConta.ToString();
                        }
                    }
                }

                // A receivable with any recorded payment above 0.009 stops the cancellation here.
                // The rollback undoes the stock, credit, status and refund steps above, since they
                // share the transaction.
                if (valorPagoConta > 0.009m)
                    throw new InvalidOperationException("Esta venda fiada possui recebimento registrado e nao pode ser cancelada. Use a devolucao/troca em Contas a Receber.");

                // Every receivable of the sale is marked Cancelado with its payment data cleared.
                // A sale without a receivable changes no row.
                using (MySqlCommand cmdAnulaConta = new MySqlCommand(@"
UPDATE contas_receber
SET status = 'Cancelado',
    valor_pago = 0,
    data_recebimento = NULL
WHERE id_venda = @id", con.con, transacao))
                {
                    cmdAnulaConta.Parameters.AddWithValue("@id", idVenda);
                    cmdAnulaConta.ExecuteNonQuery();
                }

                // Payment allocations are removed only when a receivable was found.
                if (idConta > 0)
                {
                    using (MySqlCommand cmdRateios = new MySqlCommand(
                        "DELETE FROM recebimentos_fiado_rateios WHERE id_conta_receber = @idConta",
                        con.con,
                        transacao))
                    {
                        cmdRateios.Parameters.AddWithValue("@idConta", idConta);
                        cmdRateios.ExecuteNonQuery();
                    }
                }

                // Apaga TODAS as movimentações desta venda (sem LIMIT — remove também recebimentos de fiado)
                using (MySqlCommand cmdDelMov = new MySqlCommand(@"
                    DELETE FROM movimentacoes 
                    WHERE (
                            id_venda = @idVenda
                            OR (@idContaInt > 0 AND id_conta_receber = @idContaInt)
                            OR (
                                id_venda IS NULL
                                AND id_conta_receber IS NULL
                                AND (
                                    descricao = @idVenda 
                                    OR descricao REGEXP CONCAT('Venda #', @idVenda, '([^0-9]|$)') 
                                    OR descricao LIKE CONCAT('%Venda ', @idVenda) 
                                    OR (@idConta <> '0' AND (descricao = @idConta OR descricao REGEXP CONCAT('Conta #', @idConta, '([^0-9]|$)')))
                                )
                            )
                          ) 
                    AND (tipo = 'Entrada' OR tipo LIKE '%Fiado%')", con.con, transacao))
                {
                    // For example, sale 12 matches id_venda 12, descriptions equal to 12, text
                    // with 'Venda #12' followed by a non-digit or the end (so 'Venda #123' is not
                    // matched), and text ending in 'Venda 12'. The account clauses use the string
                    // id for text and the integer id for id_conta_receber. Only rows whose tipo is
                    // 'Entrada' or contains 'Fiado' are deleted.
                    cmdDelMov.Parameters.AddWithValue("@idVenda", idVenda);
                    cmdDelMov.Parameters.AddWithValue("@idConta", idContaStr);
                    cmdDelMov.Parameters.AddWithValue("@idContaInt", idConta);
                    cmdDelMov.ExecuteNonQuery();
                }

                // In credit mode the whole refund total becomes client credit. Then one cash-entry
                // movement is written for each parcela above 0.009, recording the payment kept
                // with its form, caixa and the origem CREDITO_CLIENTE_CANCELAMENTO.
                if (converterEmCredito)
                {
                    ClienteCreditoValorService.RegistrarCredito(
                        con.con,
                        transacao,
                        idClienteVenda,
                        nomeClienteVenda,
                        valorEstorno,
                        idVenda,
                        $"Cancelamento da venda #{idVenda}",
                        Sessao.NomeUsuario,
                        $"Valor da venda #{idVenda} mantido como crédito após cancelamento.");

                    foreach (var parcela in parcelas.Where(p => p.Valor > 0.009m))
                    {
                        using (MySqlCommand cmdEntradaCaixa = new MySqlCommand(@"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_venda, origem, forma_pagamento)
VALUES
    (@tipo, @valor, 'CREDITO CLIENTE', NOW(), @usuario, @caixa,
     @descricao, @venda, 'CREDITO_CLIENTE_CANCELAMENTO', @forma)", con.con, transacao))
                        {
                            cmdEntradaCaixa.Parameters.AddWithValue("@tipo", "Entrada Crédito Cliente " + parcela.Descricao);
                            cmdEntradaCaixa.Parameters.AddWithValue("@valor", parcela.Valor);
                            cmdEntradaCaixa.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                            cmdEntradaCaixa.Parameters.AddWithValue("@caixa", idCaixa);
                            cmdEntradaCaixa.Parameters.AddWithValue("@descricao", $"Pagamento mantido como crédito de {nomeClienteVenda} no cancelamento da venda #{idVenda}");
                            cmdEntradaCaixa.Parameters.AddWithValue("@venda", idVenda);
                            cmdEntradaCaixa.Parameters.AddWithValue("@forma", parcela.Forma);
                            cmdEntradaCaixa.ExecuteNonQuery();
                        }
                    }

                    // Credit mode refunds nothing electronically, so the flag is cleared even when
                    // every parcela was electronic.
                    cancelamentoSomenteEletronico = false;
                }

                // The dashboard refresh, log entry, success message and reload run only after the
                // commit, so refused or failed cancellations reach none of them.
                transacao.Commit();
                DashboardAtualizacaoService.SolicitarAtualizacao();
                // The log text, recorded with action DELETAR, depends on the mode: credit, cash
                // return, or refund in the original forms. The message below follows the same
                // three cases.
                LogService.Registrar(
                    Sessao.NomeUsuario,
                    "DELETAR",
                    converterEmCredito
                        ? $"Venda #{idVenda} CANCELADA. Estoque restaurado e {valorEstorno:C2} guardados como crédito de {nomeClienteVenda}."
                        : devolverDinheiroGaveta
                            ? $"Venda #{idVenda} CANCELADA. Pagamento original baixado e {valorEstorno:C2} devolvidos em dinheiro."
                        : $"Venda #{idVenda} ESTORNADA. Estoque restaurado e financeiro (inclusive recebimentos de fiado associados) anulados.");

                MensagemBox.Show(
                    converterEmCredito
                        ? $"Venda cancelada com sucesso.\n\n• Estoque restaurado.\n• Crédito de {valorEstorno:C2} salvo para {nomeClienteVenda}.\n• Nenhum dinheiro saiu da gaveta e nenhum Pix/cartão foi estornado."
                        : devolverDinheiroGaveta
                            ? $"Venda cancelada com sucesso.\n\n• Estoque restaurado.\n• Forma original baixada: {EstornoPagamentoService.Resumir(parcelas)}.\n• {valorEstorno:C2} devolvidos em dinheiro e registrados como saída da gaveta."
                        : "Venda cancelada com sucesso.\n\n• Estoque restaurado.\n• Pagamento devolvido: " +
                          EstornoPagamentoService.Resumir(parcelas) + ".\n" +
                          "• Dinheiro foi retirado da gaveta; cartão/Pix foram registrados como estorno na forma original.",
                    "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);

                // The sale list is reloaded with an empty filter so the grid shows the new status
                // before true is returned.
                CarregarVendas("");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including the validation throws above, rolls back every write
                // made in this call. The user sees only ex.Message.
                transacao.Rollback();
                MensagemBox.Show("Erro ao cancelar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // This also runs after the early returns inside the try, which have already rolled
                // back.
                con.FecharConexao();
            }
        }

        private bool VendaPossuiTrocaOuDevolucao(int idVenda, MySqlTransaction transacao = null)
        {
            // abriu records whether this call opened the connection. Only then is it closed in the
            // finally, so calls from inside CancelarVendaNoBanco leave the open connection and its
            // transaction intact.
            bool abriu = con.con.State != ConnectionState.Open;
            try
            {
                if (abriu) con.AbrirConexao();
                // Without a transaction the column check runs here. With one, the caller has
                // already run it before beginning the transaction.
                if (transacao == null) GarantirColunasGarantiaVenda();

                // One item with any warranty return or fiado cancellation above zero is enough to
                // return true.
                const string sql = @"
SELECT COUNT(*)
FROM itens_venda
WHERE id_venda = @idVenda
  AND (
        IFNULL(quantidade_devolvida_garantia, 0) > 0
        OR IFNULL(quantidade_cancelada_fiado, 0) > 0
      )";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao))
                {
                    cmd.Parameters.AddWithValue("@idVenda", idVenda);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            finally
            {
                if (abriu) con.FecharConexao();
            }
        }

        private bool VendaPossuiEntregaVinculada(int idVenda, MySqlTransaction transacao = null)
        {
            // The same open-only-if-closed pattern lets this check run on the caller's open,
            // transacted connection.
            bool abriu = con.con.State != ConnectionState.Open;
            try
            {
                if (abriu) con.AbrirConexao();

                // EXISTS yields 1 or 0, so only a result of exactly 1 means a delivery is linked.
                const string sql = "SELECT EXISTS(SELECT 1 FROM entregas WHERE id_venda = @idVenda LIMIT 1)";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao))
                {
                    cmd.Parameters.AddWithValue("@idVenda", idVenda);
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
                }
            }
            finally
            {
                if (abriu) con.FecharConexao();
            }
        }

        private bool VendaFiadaPossuiRecebimento(int idVenda)
        {
            // No transaction is taken, so this query runs on its own. It opens and closes the
            // connection only when it was closed.
            bool abriu = con.con.State != System.Data.ConnectionState.Open;
            try
            {
                if (abriu) con.AbrirConexao();

                // True when any receivable of the sale has a paid value above zero; even 0.001
                // counts here.
                const string sql = @"
SELECT COUNT(*)
FROM contas_receber
WHERE id_venda = @idVenda
  AND IFNULL(valor_pago, 0) > 0";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@idVenda", idVenda);
                    return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                }
            }
            finally
            {
                if (abriu) con.FecharConexao();
            }
        }

        private void BtnTrocaGarantia_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("troca_garantia", "Troca/garantia"))
                return;

            // A sale row must be selected, and then a product row from the item grid.
            DataRowView vendaSelecionada = gridVendas.SelectedItem as DataRowView;
            if (vendaSelecionada == null)
            {
                MensagemBox.Show("Selecione a venda primeiro.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DataRowView itemSelecionado = gridItens.SelectedItem as DataRowView;
            if (itemSelecionado == null)
            {
                MensagemBox.Show("Selecione o produto que sera devolvido/trocado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idVenda = Convert.ToInt32(vendaSelecionada["id"]);
            // The id_cliente column is optional in the sale grid, and 0 means no origin client.
            int idClienteOrigem = vendaSelecionada.Row.Table.Columns.Contains("id_cliente")
                ? Convert.ToInt32(vendaSelecionada["id_cliente"])
                : 0;
            string nomeClienteOrigem = vendaSelecionada["nome_cliente"]?.ToString() ?? "CONSUMIDOR FINAL";
            string status = vendaSelecionada["status"]?.ToString() ?? "";
            if (status.Equals("Cancelada", StringComparison.OrdinalIgnoreCase))
            {
                MensagemBox.Show("Esta venda esta cancelada. Nao e possivel fazer troca/garantia nela.",
                                 "Venda cancelada", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string tipoPagamentoVenda = vendaSelecionada.Row.Table.Columns.Contains("tipo_pagamento")
                ? vendaSelecionada["tipo_pagamento"]?.ToString() ?? string.Empty
                : string.Empty;

            // Fiado sales are sent to Contas a Receber unless permitirTrocaFiado is set on this
            // form.
            if (tipoPagamentoVenda.Equals("FIADO", StringComparison.OrdinalIgnoreCase) && !permitirTrocaFiado)
            {
                MensagemBox.Show(
                    "Trocas e devolucoes de vendas fiadas devem ser feitas em Contas a Receber.\n\n" +
                    "Assim o sistema confere primeiro quanto ainda esta em aberto e impede devolver dinheiro que nao entrou no caixa.",
                    "Use o controle de fiado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A DBNull id_item becomes 0, and any id of zero or less is treated as a discount or
            // surcharge line.
            int idItem = itemSelecionado["id_item"] != DBNull.Value ? Convert.ToInt32(itemSelecionado["id_item"]) : 0;
            if (idItem <= 0)
            {
                MensagemBox.Show("Selecione um produto da venda, nao uma linha de desconto/acrescimo.", "Item invalido",
                                 MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime dataVenda = Convert.ToDateTime(vendaSelecionada["data_venda"]);
            // Only calendar dates are compared. A sale at 23:50 yesterday checked at 00:10 today
            // counts as 1 day. A count equal to DiasGarantiaTrocaVenda is still allowed.
            int diasDesdeVenda = (DateTime.Now.Date - dataVenda.Date).Days;
            if (diasDesdeVenda > DiasGarantiaTrocaVenda)
            {
                MensagemBox.Show(
                    $"Troca/devolucao bloqueada.\n\nEsta venda tem {diasDesdeVenda} dias. O limite de garantia configurado e de {DiasGarantiaTrocaVenda} dias.",
                    "Garantia expirada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string nomeProduto = itemSelecionado["nome_produto"]?.ToString() ?? "produto selecionado";
            string unidadeProduto = itemSelecionado.Row.Table.Columns.Contains("unidade")
                ? itemSelecionado["unidade"]?.ToString() ?? "UN"
                : "UN";
            decimal quantidadeDisponivel = ObterDecimalLinha(itemSelecionado, "quantidade_disponivel_valor", "quantidade_disponivel");
            decimal subtotalItem = Convert.ToDecimal(itemSelecionado["subtotal"]);

            // A product with nothing left to return is refused before the quantity prompt.
            if (quantidadeDisponivel <= 0m)
            {
                MensagemBox.Show("Este produto nao possui quantidade disponivel para troca/garantia.", "Item indisponivel",
                                 MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The prompt is limited by the available quantity and shown in the item's unit. A
            // result of zero or less ends the handler without changes.
            decimal quantidade = SolicitarQuantidadeGarantia(nomeProduto, quantidadeDisponivel, unidadeProduto);
            if (quantidade <= 0m) return;

            // The value is based on the quantity sold, as RegistrarTrocaGarantia records it.
            // Example: subtotal 30.00, 3 sold, 2 returned gives 30 / 3 × 2 = 20.00.
            decimal quantidadeVendida = ObterDecimalLinha(itemSelecionado, "quantidade_valor", "quantidade");
            decimal valorProporcional = quantidadeVendida > 0
                ? Math.Round(subtotalItem / quantidadeVendida * quantidade, 2)
                : subtotalItem;

            // The fiscal note is built only when the return takes back the whole sale.
            bool devolucaoAbrangeVendaInteira = DevolucaoAbrangeVendaInteira(itemSelecionado, quantidade);
            string avisoFiscalCancelamento = string.Empty;
            if (devolucaoAbrangeVendaInteira)
            {
                string chaveNfe = vendaSelecionada["chave_nfe"]?.ToString() ?? "";
                string protocoloNfe = vendaSelecionada["protocolo_nfe"]?.ToString() ?? "";
                bool possuiNfce = !string.IsNullOrWhiteSpace(chaveNfe);
                // Unlike the day count, this uses full timestamps: a sale at 10:00 is within the
                // limit at 10:30 and outside it at 10:31.
                bool dentroPrazoFiscal = (DateTime.Now - dataVenda).TotalMinutes <= 30;

                // When an NFC-e key exists and the 30 minutes have not passed, the first note
                // wins. The second note needs both a key and a protocol and applies once the time
                // has passed. Without a key, no note is added.
                if (possuiNfce && dentroPrazoFiscal)
                {
                    avisoFiscalCancelamento =
                        "\n\nObs.: a venda inteira tem NFC-e e ainda esta no prazo fiscal. " +
                        "Se a intencao for desfazer a venda, use o botao Cancelar venda. " +
                        "Para troca ou credito, continue por aqui.";
                }
                else if (possuiNfce && !string.IsNullOrWhiteSpace(protocoloNfe))
                {
                    avisoFiscalCancelamento =
                        "\n\nObs.: a NFC-e original nao sera cancelada. Fiscalmente, " +
                        "quando aplicavel, o correto e emitir uma NF-e de devolucao.";
                }
            }

            string quantidadeTexto = QuantidadeFormatador.ComUnidade(quantidade, unidadeProduto);
            // Only an explicit No stops here. The note, if any, is appended after the standard
            // text.
            var confirmacao = MensagemBox.Show(
                $"Registrar troca/garantia deste produto?\n\n" +
                $"Cupom: #{idVenda}\n" +
                $"Produto: {nomeProduto}\n" +
                $"Qtd: {quantidadeTexto}\n" +
                $"Valor referencia: {valorProporcional:C2}\n\n" +
                "Apenas a quantidade informada voltara ao estoque e ficara registrada no historico. O proximo passo permite escolher troca, credito ou devolucao por sangria." +
                $"{avisoFiscalCancelamento}",
                "Confirmar troca/garantia",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmacao == MessageBoxResult.No) return;

            // The settlement dialog receives the proportional value and the origin client. A null
            // result ends the handler without recording anything.
            AcertoFinanceiroTroca acertoFinanceiro = SolicitarAcertoFinanceiroTroca(
                idVenda,
                nomeProduto,
                valorProporcional,
                idClienteOrigem,
                nomeClienteOrigem);
            if (acertoFinanceiro == null) return;

            RegistrarTrocaGarantia(
                idVenda,
                idItem,
                nomeProduto,
                quantidade,
                unidadeProduto,
                idClienteOrigem,
                nomeClienteOrigem,
                acertoFinanceiro);
        }

        private bool DevolucaoAbrangeVendaInteira(DataRowView itemSelecionado, decimal quantidadeDevolver)
        {
            // The return can only cover the whole sale when the item grid holds exactly one row.
            // Any extra row, such as a discount line, gives false.
            DataView itensDaVenda = gridItens.ItemsSource as DataView;
            if (itensDaVenda == null || itensDaVenda.Count != 1) return false;

            decimal disponivel = ObterDecimalLinha(itemSelecionado, "quantidade_disponivel_valor", "quantidade_disponivel");
            decimal jaDevolvido = itemSelecionado.Row.Table.Columns.Contains("quantidade_devolvida")
                ? ObterDecimalLinha(itemSelecionado, "quantidade_devolvida_valor", "quantidade_devolvida")
                : 0m;

            // True only if nothing was returned before and the request takes everything available.
            // Example: 2 available, 0 returned, requesting 2 gives true, while requesting 1 gives
            // false.
            return jaDevolvido <= 0m && quantidadeDevolver >= disponivel;
        }

    }
}
