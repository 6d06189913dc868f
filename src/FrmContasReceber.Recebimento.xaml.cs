/*
 * Records payments against a customer's pending credit accounts, either with one payment form or
 * with several forms plus an optional card surcharge. The click handlers check the selected grid
 * row and the entered amounts, then hand off to a processing method. That method runs one MySQL
 * transaction: it locks the customer's pending accounts, oldest due date first, spreads the amount
 * across them, and inserts cash movements against the session user's open register. Only after
 * commit does it open the drawer, refresh the dashboard, write the log and offer a receipt. Both
 * paths share the con connection, the grid selection and the amount text boxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;
using System.Windows;
using System.Windows.Controls;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmContasReceber : Window, ITemaLocalAplicavel
    {

        /// <summary>
        /// Handles a payment made with a single form. Each guard stops at its first failure and
        /// shows a warning, in this order: register open, row selected, amount above zero, amount
        /// not above the row's saldo_devedor, cash rules, then a Yes/No confirmation.
        /// ProcessarPagamento runs only when every guard passes.
        /// </summary>
        private void BtnAbater_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarCaixaAberto()) { MensagemBox.Show("Abra o caixa primeiro!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            DataRowView? view = gridContas.SelectedItem as DataRowView; if (view == null) { MensagemBox.Show("Selecione um cliente na lista!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            decimal valorAbatimento = ExtrairValor(txtValorAbatimento.Text); if (valorAbatimento <= 0) { MensagemBox.Show("Informe o valor que esta sendo pago!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // This compares against the debt shown in the grid, which may be out of date;
            // ProcessarPagamento checks again against locked database rows. Example: with
            // saldo_devedor 80, a payment of 90 is refused here and 80 passes.
            decimal saldoDevedor = Convert.ToDecimal(view["saldo_devedor"]); if (valorAbatimento > saldoDevedor) { MensagemBox.Show("O valor pago nao pode ser maior que a divida!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string formaPgto = ObterFormaPagamentoSelecionada(); decimal valorEntregue = ExtrairValor(txtValorEntregue.Text);
            if (!ValidarRecebimentoEmDinheiro(formaPgto, valorAbatimento, valorEntregue)) { return; }
            // id_cliente can be 0. In that case the processing query matches accounts by the
            // cliente text instead of by id.
            int idCliente = Convert.ToInt32(view["id_cliente"]); string cliente = view["cliente"]?.ToString() ?? ""; if (MensagemBox.Show($"Confirmar o recebimento de {valorAbatimento:C2} de {cliente} via {formaPgto}?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
            ProcessarPagamento(idCliente, cliente, valorAbatimento, formaPgto);
        }

        /// <summary>
        /// Only the exact form "Dinheiro" is checked; every other form returns true at once. For
        /// cash, the tendered amount must be positive and at least the payment. With a payment of
        /// 50, tendered 40 fails and tendered 60 passes. The surplus is not used here, and focus
        /// returns to the tendered field on failure.
        /// </summary>
        private bool ValidarRecebimentoEmDinheiro(string formaPgto, decimal valorAbatimento, decimal valorEntregue)
        {
            if (formaPgto != "Dinheiro")
            {
                return true;
            }

            if (valorEntregue <= 0)
            {
                MensagemBox.Show("Informe o valor em dinheiro recebido para concluir este abatimento.", "Valor em dinheiro", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorEntregue.Focus();
                return false;
            }

            if (valorEntregue < valorAbatimento)
            {
                MensagemBox.Show($"O valor em dinheiro recebido ({valorEntregue:C2}) nao pode ser menor que o abatimento ({valorAbatimento:C2}).", "Valor insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorEntregue.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies one payment of valor in form forma to the customer's pending accounts. Every
        /// read, update and insert runs in one transaction, so the account balances and the cash
        /// movement are saved together or not at all.
        /// </summary>
        private void ProcessarPagamento(int idCliente, string cliente, decimal valor, string forma)
        {
            try
            {
                con.AbrirConexao();
                // All commands below pass this transaction. An explicit Rollback or an exception
                // therefore leaves contas_receber and movimentacoes as they were before the call.
                using var transacao = con.con.BeginTransaction();

                try
                {
                    DataTable contas = new();
                    // FOR UPDATE locks the customer's pending rows until commit or rollback.
                    // Ordering by due date, then id, makes the oldest debt absorb the payment
                    // first. With @idCliente 0 the rows are chosen by the cliente column instead
                    // of id_cliente.
                    using (MySqlCommand cmd = new(@"
                        SELECT
                            id,
                            valor,
                            IFNULL(valor_pago, 0) AS ja_pago,
                            (valor - IFNULL(valor_pago, 0)) AS pendente
                        FROM contas_receber
                        WHERE status = 'Pendente'
                          AND (
                                (@idCliente > 0 AND id_cliente = @idCliente)
                             OR (@idCliente = 0 AND cliente = @cliente)
                          )
                        ORDER BY data_vencimento ASC, id ASC
                        FOR UPDATE", con.con, transacao))
                    {
                        cmd.Parameters.AddWithValue("@idCliente", idCliente);
                        cmd.Parameters.AddWithValue("@cliente", cliente);
                        new MySqlDataAdapter(cmd).Fill(contas);
                    }

                    // No pending rows means the grid was out of date. The transaction is undone,
                    // the operator is warned and the list reloads with the current search text.
                    if (contas.Rows.Count == 0)
                    {
                        transacao.Rollback();
                        MensagemBox.Show("Nao existem contas pendentes para esse cliente ou elas foram alteradas por outro operador.", "Contas atualizadas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ListarContas(txtBuscar.Text);
                        return;
                    }

                    // saldoAntes is the locked pending total, taken before any update. It feeds
                    // the receipt's balance before and after the payment.
                    decimal saldoAntes = contas.AsEnumerable().Sum(row => Convert.ToDecimal(row["pendente"]));
                    decimal totalParaQuitar = valor;
                    var aplicacoes = new List<AplicacaoRecebimentoFiado>();
                    // Allocation works oldest-first until the payment runs out. Example: pending
                    // rows of 30 and 50 with a payment of 60 give 30 to the first row, which
                    // becomes Pago, and 30 to the second, which stays Pendente with 20 still open.
                    foreach (DataRow row in contas.Rows)
                    {
                        if (totalParaQuitar <= 0) break;
                        int contaId = Convert.ToInt32(row["id"]); decimal valorOriginal = Convert.ToDecimal(row["valor"]); decimal jaPago = Convert.ToDecimal(row["ja_pago"]); decimal pendente = Convert.ToDecimal(row["pendente"]);
                        // Rows with nothing pending are skipped without consuming any of the
                        // payment.
                        if (pendente <= 0) continue;
                        decimal aPagar = Math.Min(totalParaQuitar, pendente); decimal novoPago = jaPago + aPagar; string novoStatus = novoPago >= valorOriginal ? "Pago" : "Pendente";
                        // The status = 'Pendente' condition makes the update affect zero rows if
                        // the account is no longer pending. In that case the whole transaction is
                        // rolled back and the list refreshed. Each successful update lowers the
                        // remainder and records which account received how much.
                        using (MySqlCommand cmd = new("UPDATE contas_receber SET valor_pago = @p, status = @s, data_recebimento = NOW() WHERE id = @id AND status = 'Pendente'", con.con, transacao)) { cmd.Parameters.AddWithValue("@p", novoPago); cmd.Parameters.AddWithValue("@s", novoStatus); cmd.Parameters.AddWithValue("@id", contaId); if (cmd.ExecuteNonQuery() == 0) { transacao.Rollback(); MensagemBox.Show("Uma ou mais contas foram alteradas durante o recebimento. Atualize a lista e tente novamente.", "Concorrencia detectada", MessageBoxButton.OK, MessageBoxImage.Warning); ListarContas(txtBuscar.Text); return; } totalParaQuitar -= aPagar; aplicacoes.Add(new AplicacaoRecebimentoFiado { IdContaReceber = contaId, Valor = aPagar }); }
                    }
                    // A remainder above 0.001 means the locked accounts held less debt than the
                    // payment. Example: the grid showed 100, the locked rows sum to 80 and the
                    // payment is 90, leaving 10, so nothing is kept rather than applying a partial
                    // abatement.
                    if (totalParaQuitar > 0.001m)
                    {
                        transacao.Rollback();
                        MensagemBox.Show("O saldo do cliente mudou durante o processamento e o abatimento nao foi aplicado por completo. Atualize a lista e tente novamente.", "Saldo alterado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ListarContas(txtBuscar.Text);
                        return;
                    }

                    // The movement type comes from substrings of the form: Pix first, then either
                    // spelling of Cartao, otherwise the plain fiado type.
                    string tipoMov = "Recebimento Fiado";
                    if (forma.Contains("Pix")) tipoMov = "Recebimento Fiado Pix";
                    else if (forma.Contains("Cartao") || forma.Contains("Cartão")) tipoMov = "Recebimento Fiado Cartao";

                    // Uses the most recent open register of the session user. If there is none,
                    // the exception below is caught, rolled back and shown as an error.
                    using (var cmdCaixa = new MySqlCommand("SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUsuario ORDER BY id DESC LIMIT 1", con.con, transacao))
                    {
                        cmdCaixa.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);
                        object? caixaObj = cmdCaixa.ExecuteScalar();

                        if (caixaObj == null) throw new Exception("O seu caixa nao esta aberto. E necessario abrir o seu proprio caixa para receber fiados.");
                        int idCaixa = Convert.ToInt32(caixaObj);

                        // The form fills both motivo and forma_pagamento through the same @m
                        // parameter, and origem is fixed to RECEBIMENTO_FIADO.
                        using (var cmdMov = new MySqlCommand("INSERT INTO movimentacoes (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_conta_receber, origem, forma_pagamento) VALUES (@t, @v, @m, NOW(), @u, @id, @d, @idContaReceber, 'RECEBIMENTO_FIADO', @m)", con.con, transacao))
                        {
                            cmdMov.Parameters.AddWithValue("@t", tipoMov); cmdMov.Parameters.AddWithValue("@v", valor); cmdMov.Parameters.AddWithValue("@m", forma); cmdMov.Parameters.AddWithValue("@u", Sessao.NomeUsuario);
                            // id_conta_receber is set only when the payment touched exactly one
                            // account; with several it is null. The per-account split then goes to
                            // the rateio service together with the new movement's id.
                            cmdMov.Parameters.AddWithValue("@id", idCaixa); cmdMov.Parameters.AddWithValue("@d", MontarDescricaoRecebimentoFiado(idCliente, cliente)); cmdMov.Parameters.AddWithValue("@idContaReceber", aplicacoes.Count == 1 ? aplicacoes[0].IdContaReceber : DBNull.Value); cmdMov.ExecuteNonQuery();
                            int aplicacoesSalvas = 0;
                            decimal valorRateado = 0;
                            RecebimentoFiadoRateioService.Registrar(con.con, transacao, cmdMov.LastInsertedId, valor, aplicacoes, ref aplicacoesSalvas, ref valorRateado);
                        }
                    }

                    // Commit happens before the drawer, dashboard, log and receipt, so those side
                    // effects follow only saved changes.
                    transacao.Commit();

                    // The drawer opens only for forms that FormaPagamentoUsaDinheiro accepts.
                    if (FormaPagamentoUsaDinheiro(forma) && valor > 0)
                    {
                        AbrirGavetaAposRecebimentoFiado($"recebimento de fiado de {cliente}");
                    }

                    DashboardAtualizacaoService.SolicitarAtualizacao();
                    LogService.Registrar(Sessao.NomeUsuario, "RECEBIMENTO", $"Recebido {valor:C2} de {cliente} ({forma})" + (idCliente > 0 ? $" [ID:{idCliente}]" : ""));

                    OferecerComprovantePagamento(new ComprovantePagamentoFiado
                    {
                        IdCliente = idCliente,
                        Cliente = cliente,
                        DataHora = DateTime.Now,
                        SaldoAntes = saldoAntes,
                        ValorPago = valor,
                        SaldoRestante = Math.Max(0, saldoAntes - valor),
                        Pagamentos = new[] { new ParcelaRecebimentoFiado { Forma = forma, Valor = valor } }
                    });

                    // Clears both amount fields and reloads the grid with the current filter so it
                    // shows the new balances.
                    txtValorAbatimento.Text = "0,00"; txtValorEntregue.Text = "0,00"; ListarContas(txtBuscar.Text);
                }
                catch
                {
                    // Any exception inside the transactional block rolls back here and is
                    // rethrown. The outer catch shows its message, and finally closes the
                    // connection on every path, early returns included.
                    transacao.Rollback();
                    throw;
                }
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao processar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Handles a payment split across several forms, entered in a separate dialog. It checks
        /// that the register is open, a row is selected and that row has debt, then opens the
        /// dialog and checks its result before asking for confirmation.
        /// </summary>
        private void BtnPagamentoMultiplo_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarCaixaAberto())
            {
                MensagemBox.Show("Abra o caixa primeiro!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (gridContas.SelectedItem is not DataRowView view)
            {
                MensagemBox.Show("Selecione um cliente na lista!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            decimal saldoDevedor = Convert.ToDecimal(view["saldo_devedor"]);
            if (saldoDevedor <= 0)
            {
                MensagemBox.Show("Este cliente nao possui saldo pendente para receber.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idCliente = Convert.ToInt32(view["id_cliente"]);
            string cliente = view["cliente"]?.ToString() ?? string.Empty;

            // The dialog receives the debt and the customer name. After it closes, its Pagamentos,
            // Acrescimo and Troco are read.
            var janela = new FrmRecebimentoMultiploFiado(saldoDevedor, cliente)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Anything other than a true dialog result cancels without changes.
            if (janela.ShowDialog() != true) return;

            // Zero-value entries are dropped, and the rest are copied into new
            // ParcelaRecebimentoFiado objects.
            List<ParcelaRecebimentoFiado> pagamentos = janela.Pagamentos
                .Where(p => p.Valor > 0)
                .Select(p => new ParcelaRecebimentoFiado { Forma = p.Forma, Valor = p.Valor })
                .ToList();

            decimal totalInformado = pagamentos.Sum(p => p.Valor);
            if (totalInformado <= 0) return;
            // The card surcharge is left out of the debt comparison. Example: with debt 100 and a
            // card payment of 105 carrying a surcharge of 5, the abatement is 100 and is accepted;
            // a payment of 106 abates 101 and is refused.
            if (totalInformado - janela.Acrescimo > saldoDevedor)
            {
                MensagemBox.Show("O valor pago nao pode ser maior que a divida!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string resumoPagamentos = string.Join(Environment.NewLine, pagamentos.Select(p => $"{p.Forma}: {p.Valor:C2}"));
            resumoPagamentos += $"\n\nAbatimento da dívida: {totalInformado - janela.Acrescimo:C2}";
            resumoPagamentos += $"\nAcréscimo do cartão: {janela.Acrescimo:C2}";
            // The change line appears only when it is above zero. It is shown for confirmation
            // only and is not passed on for processing.
            string troco = janela.Troco > 0 ? $"\nTroco: {janela.Troco:C2}" : string.Empty;
            if (MensagemBox.Show($"Confirmar o recebimento de {totalInformado:C2} de {cliente}?\n\n{resumoPagamentos}{troco}", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            ProcessarPagamentosMultiplos(idCliente, cliente, pagamentos, janela.Acrescimo);
        }

        /// <summary>
        /// Applies several payment forms in one transaction. Only the part above the surcharge
        /// reduces debt; the surcharge is posted as its own movement.
        /// </summary>
        private void ProcessarPagamentosMultiplos(int idCliente, string cliente, IReadOnlyList<ParcelaRecebimentoFiado> pagamentos, decimal acrescimo = 0m)
        {
            try
            {
                // Filters again so callers other than the click handler also ignore zero-value
                // payments.
                var pagamentosValidos = pagamentos.Where(p => p.Valor > 0).ToList();
                if (pagamentosValidos.Count == 0)
                {
                    MensagemBox.Show("Informe pelo menos uma forma de pagamento.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                decimal totalInformado = pagamentosValidos.Sum(p => p.Valor);
                // The debt part is the total minus the surcharge. Example: 60 in cash plus 45 by
                // card with a surcharge of 5 gives 105 received and 100 applied to the debt.
                decimal totalParaQuitar = totalInformado - acrescimo;
                // This throws before the connection opens; the outer catch shows the message as an
                // error.
                if (acrescimo < 0 || totalParaQuitar <= 0)
                {
                    throw new InvalidOperationException("O recebimento deve cobrir o acréscimo e abater parte da dívida.");
                }
                con.AbrirConexao();
                using var transacao = con.con.BeginTransaction();

                try
                {
                    DataTable contas = new();
                    using (MySqlCommand cmd = new(@"
                        SELECT
                            id,
                            valor,
                            IFNULL(valor_pago, 0) AS ja_pago,
                            (valor - IFNULL(valor_pago, 0)) AS pendente
                        FROM contas_receber
                        WHERE status = 'Pendente'
                          AND (
                                (@idCliente > 0 AND id_cliente = @idCliente)
                             OR (@idCliente = 0 AND cliente = @cliente)
                          )
                        ORDER BY data_vencimento ASC, id ASC
                        FOR UPDATE", con.con, transacao))
                    {
                        cmd.Parameters.AddWithValue("@idCliente", idCliente);
                        cmd.Parameters.AddWithValue("@cliente", cliente);
                        new MySqlDataAdapter(cmd).Fill(contas);
                    }

                    if (contas.Rows.Count == 0)
                    {
                        transacao.Rollback();
                        MensagemBox.Show("Nao existem contas pendentes para esse cliente ou elas foram alteradas por outro operador.", "Contas atualizadas", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ListarContas(txtBuscar.Text);
                        return;
                    }

                    decimal saldoAntes = contas.AsEnumerable().Sum(row => Convert.ToDecimal(row["pendente"]));
                    // totalParaBaixarDivida counts down during allocation, while totalParaQuitar
                    // keeps the full debt part for the split, the log and the receipt.
                    decimal totalParaBaixarDivida = totalParaQuitar;
                    var aplicacoes = new List<AplicacaoRecebimentoFiado>();
                    foreach (DataRow row in contas.Rows)
                    {
                        if (totalParaBaixarDivida <= 0) break;
                        int contaId = Convert.ToInt32(row["id"]);
                        decimal valorOriginal = Convert.ToDecimal(row["valor"]);
                        decimal jaPago = Convert.ToDecimal(row["ja_pago"]);
                        decimal pendente = Convert.ToDecimal(row["pendente"]);
                        if (pendente <= 0) continue;

                        decimal aPagar = Math.Min(totalParaBaixarDivida, pendente);
                        decimal novoPago = jaPago + aPagar;
                        string novoStatus = novoPago >= valorOriginal ? "Pago" : "Pendente";

                        using MySqlCommand cmd = new(
                            "UPDATE contas_receber SET valor_pago = @p, status = @s, data_recebimento = NOW() WHERE id = @id AND status = 'Pendente'",
                            con.con,
                            transacao);
                        cmd.Parameters.AddWithValue("@p", novoPago);
                        cmd.Parameters.AddWithValue("@s", novoStatus);
                        cmd.Parameters.AddWithValue("@id", contaId);
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            transacao.Rollback();
                            MensagemBox.Show("Uma ou mais contas foram alteradas durante o recebimento. Atualize a lista e tente novamente.", "Concorrencia detectada", MessageBoxButton.OK, MessageBoxImage.Warning);
                            ListarContas(txtBuscar.Text);
                            return;
                        }

                        totalParaBaixarDivida -= aPagar;
                        aplicacoes.Add(new AplicacaoRecebimentoFiado { IdContaReceber = contaId, Valor = aPagar });
                    }

                    if (totalParaBaixarDivida > 0.001m)
                    {
                        transacao.Rollback();
                        MensagemBox.Show("O saldo do cliente mudou durante o processamento e o abatimento nao foi aplicado por completo. Atualize a lista e tente novamente.", "Saldo alterado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ListarContas(txtBuscar.Text);
                        return;
                    }

                    // Unlike the single-form path, FOR UPDATE here also locks the register row
                    // until commit.
                    using (var cmdCaixa = new MySqlCommand("SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUsuario ORDER BY id DESC LIMIT 1 FOR UPDATE", con.con, transacao))
                    {
                        cmdCaixa.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);
                        object? caixaObj = cmdCaixa.ExecuteScalar();
                        if (caixaObj == null) throw new Exception("O seu caixa nao esta aberto. E necessario abrir o seu proprio caixa para receber fiados.");
                        int idCaixa = Convert.ToInt32(caixaObj);

                        int aplicacoesSalvas = 0;
                        decimal valorRateado = 0;
                        // dividaRestante starts at the full debt part and is passed by ref, so
                        // each payment's split sees what earlier payments already used.
                        // aplicacoesSalvas and valorRateado likewise carry over between Registrar
                        // calls.
                        decimal dividaRestante = totalParaQuitar;

                        // Each payment form produces up to two movements: a surcharge movement and
                        // a debt movement, both tied to the same register.
                        foreach (ParcelaRecebimentoFiado pagamento in pagamentosValidos)
                        {
                            (decimal valorDivida, decimal valorAcrescimoCartao) = AcrescimoRecebimentoFiadoService.Separar(pagamento.Valor, ref dividaRestante);

                            // The surcharge movement links to the first account that received
                            // money, and its description lists every account id involved.
                            if (valorAcrescimoCartao > 0)
                            {
                                using var cmdAcrescimo = new MySqlCommand("INSERT INTO movimentacoes (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_conta_receber, origem, forma_pagamento) VALUES (@tipo, @valor, @forma, NOW(), @usuario, @caixa, @descricao, @idContaReceber, 'RECEBIMENTO_FIADO_ACRESCIMO_CARTAO', @forma)", con.con, transacao);
                                cmdAcrescimo.Parameters.AddWithValue("@tipo", "Acréscimo Cartão Fiado");
                                cmdAcrescimo.Parameters.AddWithValue("@valor", valorAcrescimoCartao);
                                cmdAcrescimo.Parameters.AddWithValue("@forma", pagamento.Forma);
                                cmdAcrescimo.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                                cmdAcrescimo.Parameters.AddWithValue("@caixa", idCaixa);
                                cmdAcrescimo.Parameters.AddWithValue("@idContaReceber", aplicacoes[0].IdContaReceber);
                                cmdAcrescimo.Parameters.AddWithValue("@descricao", $"Acréscimo do cartão: {MontarDescricaoRecebimentoFiado(idCliente, cliente)}; contas: {string.Join(",", aplicacoes.Select(a => a.IdContaReceber))}");
                                cmdAcrescimo.ExecuteNonQuery();
                            }

                            // A payment made up entirely of surcharge produces no debt movement.
                            if (valorDivida <= 0) continue;

                            string tipoMov = ObterTipoMovimentacaoFiado(pagamento.Forma);
                            using var cmdMov = new MySqlCommand("INSERT INTO movimentacoes (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_conta_receber, origem, forma_pagamento) VALUES (@t, @v, @m, NOW(), @u, @id, @d, @idContaReceber, 'RECEBIMENTO_FIADO', @m)", con.con, transacao);
                            cmdMov.Parameters.AddWithValue("@t", tipoMov);
                            cmdMov.Parameters.AddWithValue("@v", valorDivida);
                            cmdMov.Parameters.AddWithValue("@m", pagamento.Forma);
                            cmdMov.Parameters.AddWithValue("@u", Sessao.NomeUsuario);
                            cmdMov.Parameters.AddWithValue("@id", idCaixa);
                            cmdMov.Parameters.AddWithValue("@d", MontarDescricaoRecebimentoFiado(idCliente, cliente));
                            // As in the single-form path, an account id is stored only when
                            // exactly one account was paid.
                            cmdMov.Parameters.AddWithValue("@idContaReceber", aplicacoes.Count == 1 ? aplicacoes[0].IdContaReceber : DBNull.Value);
                            cmdMov.ExecuteNonQuery();
                            long idMovimentacao = cmdMov.LastInsertedId;

                            // Each debt movement gets its own rateio call with its own amount and
                            // the movement id just inserted.
                            RecebimentoFiadoRateioService.Registrar(con.con, transacao, idMovimentacao, valorDivida, aplicacoes, ref aplicacoesSalvas, ref valorRateado);
                        }
                    }

                    transacao.Commit();

                    // The drawer opens if at least one of the payments uses a cash form.
                    if (pagamentosValidos.Any(p => FormaPagamentoUsaDinheiro(p.Forma) && p.Valor > 0))
                    {
                        AbrirGavetaAposRecebimentoFiado($"recebimento multiplo de fiado de {cliente}");
                    }

                    DashboardAtualizacaoService.SolicitarAtualizacao();

                    string detalhePagamentos = string.Join(" + ", pagamentosValidos.Select(p => $"{p.Forma}: {p.Valor:C2}"));
                    LogService.Registrar(
                        Sessao.NomeUsuario,
                        "RECEBIMENTO",
                        $"Recebido {totalInformado:C2} de {cliente}; abatimento {totalParaQuitar:C2}; acréscimo do cartão {acrescimo:C2} ({detalhePagamentos})" + (idCliente > 0 ? $" [ID:{idCliente}]" : ""));

                    // ValorPago includes the surcharge, while SaldoRestante subtracts only the
                    // debt part. Example: with saldoAntes 100 and 105 paid including a surcharge
                    // of 5, the remaining balance is 0.
                    OferecerComprovantePagamento(new ComprovantePagamentoFiado
                    {
                        IdCliente = idCliente,
                        Cliente = cliente,
                        DataHora = DateTime.Now,
                        SaldoAntes = saldoAntes,
                        ValorPago = totalInformado,
                        Acrescimo = acrescimo,
                        SaldoRestante = Math.Max(0, saldoAntes - totalParaQuitar),
                        Pagamentos = pagamentosValidos
                    });

                    txtValorAbatimento.Text = "0,00";
                    txtValorEntregue.Text = "0,00";
                    ListarContas(txtBuscar.Text);
                }
                catch
                {
                    transacao.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao processar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Maps a payment form to a movement type, where the first match wins. The form goes
        /// through NormalizarTexto and is uppercased, so the matches compare against uppercase
        /// words.
        /// </summary>
        private static string ObterTipoMovimentacaoFiado(string forma)
        {
            string normalizada = NormalizarTexto(forma).ToUpperInvariant();
            // Checked before plain PIX, because "PIX MAQUININHA" also contains "PIX" and would
            // otherwise get the generic Pix type.
            if (normalizada.Contains("PIX MAQUININHA")) return "Recebimento Fiado Pix Maquininha";
            if (normalizada.Contains("PIX")) return "Recebimento Fiado Pix";
            // DEBITO and CREDITO are tested before CARTAO, so a form naming both words gets the
            // specific card type.
            if (normalizada.Contains("DEBITO")) return "Recebimento Fiado Cartao Debito";
            if (normalizada.Contains("CREDITO")) return "Recebimento Fiado Cartao Credito";
            if (normalizada.Contains("CARTAO")) return "Recebimento Fiado Cartao";
            return "Recebimento Fiado";
        }

        /// <summary>
        /// Builds the receipt model and opens a modal receipt window. Printing and WhatsApp sending
        /// are passed in as callbacks, so they run only if the window invokes them.
        /// </summary>
        private void OferecerComprovantePagamento(ComprovantePagamentoFiado comprovante)
        {
            try
            {
                var modelo = CriarModeloComprovantePagamento(comprovante);
                // This flag is read once and passed to the window, which receives it together with
                // the WhatsApp callback.
                bool envioWhatsAppAtivo = FiadoWhatsAppConfigService.EnvioAtivo();

                var janela = new FrmComprovantePagamentoFiado(
                    comprovante.Cliente,
                    comprovante.SaldoAntes,
                    comprovante.ValorPago,
                    comprovante.SaldoRestante,
                    envioWhatsAppAtivo,
                    () => ImprimirComprovantePagamento(modelo),
                    () => EnviarComprovantePagamentoWhatsApp(comprovante, modelo),
                    comprovante.Acrescimo)
                {
                    Owner = this
                };

                janela.ShowDialog();
            }
            catch (Exception ex)
            {
                // The payment is already committed when this runs, so the message reports success
                // and names only the receipt as failed.
                MensagemBox.Show("Pagamento processado com sucesso, mas nao foi possivel preparar o comprovante: " + ex.Message, "Pagamento concluido", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
