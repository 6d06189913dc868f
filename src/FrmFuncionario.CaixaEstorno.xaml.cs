/*
 * Handles the cash-drawer and reversal side of an employee's financial entries, plus
 * payroll-period closing and the period filter. A cash outflow for an employee is written as a
 * 'Sangria' row on the operator's newest open register, which is found and locked inside the
 * caller's transaction; the register's cash balance is computed from sales, receipts, supplies and
 * withdrawals. Reversing an entry either hands off to the payable service when a payment produced
 * a payable, or, in one transaction, marks the original as reversed, inserts a mirror 'ESTORNO'
 * row, reopens entries the payment had closed, and returns cash to the drawer as a 'Suprimento'.
 * Closing a period computes the net salary inside a rolled-back transaction and prefills the
 * movement form, or opens the existing payslip when the period is already closed. The period combo
 * box drives the reference date that the closing uses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        /// <summary>
        /// Returns the payment due date for the period containing referencia, or null for AVULSO.
        /// For MENSAL the day typed in txtDiaPagamento is clamped to the month length, so day 31 in
        /// a 30-day month yields day 30. Any other periodicity is treated as weekly: referencia is
        /// moved back to its Monday and then forward by ObterDiaSemanaPagamento() - 1 days. For
        /// example, if that method returns 5, the result is the Friday of that week.
        /// </summary>
        private DateTime? ObterVencimentoPagamento(DateTime referencia)
        {
            if (periodicidadePagamento == "AVULSO")
                return null;

            if (periodicidadePagamento == "MENSAL")
            {
                // A blank, non-numeric or out-of-range day gives no due date instead of throwing
                // from the DateTime constructor.
                if (!TryParseInteiro(txtDiaPagamento.Text, out int dia) || dia < 1 || dia > 31)
                    return null;

                int ultimoDia = DateTime.DaysInMonth(referencia.Year, referencia.Month);

                return new DateTime(
                    referencia.Year,
                    referencia.Month,
                    Math.Min(dia, ultimoDia));
            }

            // DayOfWeek puts Sunday at 0, so Sunday is remapped to 7 to make weeks run Monday (1)
            // through Sunday (7).
            int diaSemana = referencia.DayOfWeek == DayOfWeek.Sunday
                ? 7
                : (int)referencia.DayOfWeek;

            // For a Wednesday (3) this steps back 2 days, and for a Sunday (7) it steps back 6, so
            // both land on the same week's Monday.
            DateTime segunda = referencia.Date.AddDays(1 - diaSemana);

            return segunda.AddDays(ObterDiaSemanaPagamento() - 1);
        }
        #region Baixa de caixa para vales e pagamentos

        /// <summary>
        /// Finds the newest open register of the logged-in user. FOR UPDATE locks that row until
        /// the caller's transaction ends, so concurrent cash movements on the same register wait
        /// their turn. When no register is open, a warning is shown here and 0 is returned; callers
        /// treat any value &lt;= 0 as a signal to roll back and stop without a further message.
        /// </summary>
        private int ObterIdCaixaAbertoParaMovimentoFuncionario(MySqlTransaction transacao)
        {
            const string sql = @"
SELECT id
FROM caixa
WHERE status = 'Aberto'
  AND usuario_id = @idUsuario
ORDER BY id DESC
LIMIT 1
FOR UPDATE";

            using (MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);
                // ExecuteScalar yields null when the query returns no row, which is the "no open
                // register" case.
                object? idRaw = cmd.ExecuteScalar();

                if (idRaw != null)
                    return Convert.ToInt32(idRaw);
            }

            MensagemBox.Show(
                "Nao ha caixa aberto para registrar vale/pagamento em dinheiro.\n\nAbra o caixa do operador antes de retirar dinheiro da gaveta.",
                "Caixa fechado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return 0;
        }

        /// <summary>
        /// Computes the cash physically expected in the drawer: initial fund, plus cash sales net
        /// of change (excluding credit and cancelled sales), plus cash delivery receipts and
        /// cancellation credits, plus credit-account receipts taken in cash, plus supplies, minus
        /// withdrawals. Returns 0 when the register is not open, because the query then returns no
        /// row. Example: fund 100, cash sales 250, credit receipts 80 of which 30 Pix and 20 card,
        /// supplies 50, withdrawals 40 gives 100+250+30+50-40 = 390.
        /// </summary>
        private decimal ObterSaldoDisponivelEmDinheiro(int idCaixa, MySqlTransaction transacao)
        {
            const string sql = @"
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

            using (MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@id", idCaixa);

                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                        return 0;

                    // Cash credit receipts are not selected directly. They are derived as the
                    // total credit receipts minus those matching Pix or card, so any receipt
                    // matching neither pattern counts as cash.
                    decimal fiadoDinheiro = LerDecimal(dr, "fiado_total_recebido")
                        - LerDecimal(dr, "fiado_pix")
                        - LerDecimal(dr, "fiado_cartao");

                    // A row whose tipo or forma matches both the Pix and card patterns is
                    // subtracted twice, so the difference can go negative. Clamping keeps that
                    // overlap from lowering the drawer balance.
                    if (fiadoDinheiro < 0)
                        fiadoDinheiro = 0;

                    return LerDecimal(dr, "fundo_inicial")
                        + LerDecimal(dr, "vendas_dinheiro")
                        + fiadoDinheiro
                        + LerDecimal(dr, "suprimentos")
                        - LerDecimal(dr, "sangrias");
                }
            }
        }

        /// <summary>
        /// Writes a 'Sangria' (cash withdrawal) row for an employee outflow. tipo equal to
        /// PAGAMENTO, in any case, is labelled as a payment, and any other value is labelled as a
        /// vale. The row stores idMovimentoFuncionario both in id_funcionario_financeiro and inside
        /// the description text. Because the balance query subtracts every 'Sangria' row, this row
        /// lowers the computed cash of idCaixa.
        /// </summary>
        private void RegistrarSangriaFuncionario(MySqlTransaction transacao,
            int idCaixa,
            long idMovimentoFuncionario,
            string tipo,
            decimal valor,
            string descricaoFuncionario)
        {
            const string sql = @"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, origem, id_funcionario_financeiro)
VALUES
    ('Sangria', @valor, @motivo, NOW(), @usuario, @id_caixa, @descricao, @origem, @id_funcionario_financeiro)";

            // An empty name field falls back to the literal FUNCIONARIO, so the description never
            // starts with a blank name.
            string funcionario = string.IsNullOrWhiteSpace(txtNome.Text) ? "FUNCIONARIO" : txtNome.Text.Trim().ToUpperInvariant();

            string motivo = tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase)
                ? "PAGAMENTO FUNCIONARIO"
                : "VALE FUNCIONARIO";

            string origem = tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase)
                ? "FUNCIONARIO_PAGAMENTO"
                : "FUNCIONARIO_VALE";

            string descricao = $"{motivo}: {funcionario} - {descricaoFuncionario}";

            using (MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@valor", valor);
                cmd.Parameters.AddWithValue("@motivo", motivo);
                cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                cmd.Parameters.AddWithValue("@id_caixa", idCaixa);
                // Gives text such as "VALE FUNCIONARIO: <NAME> - <entry text> [MOV. FUNC.: 42]",
                // which keeps the link readable even where the id column is not shown.
                cmd.Parameters.AddWithValue("@descricao", $"{descricao} [MOV. FUNC.: {idMovimentoFuncionario}]");
                cmd.Parameters.AddWithValue("@origem", origem);
                cmd.Parameters.AddWithValue("@id_funcionario_financeiro", idMovimentoFuncionario);
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Estorno de lançamentos

        /// <summary>
        /// Reverses the selected employee entry. The grid row is checked first so the user gets
        /// quick feedback, then re-read and locked in the database before anything is written.
        /// Payments tied to a payable go through ContaPagarBaixaService and return early.
        /// Everything else runs in a single transaction that updates the original, inserts the
        /// reversal row, reopens closed entries for payments, and restores drawer cash for cash
        /// vales or payments.
        /// </summary>
        private void btnEstornarMovimento_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridMovimentos.SelectedItem is DataRowView linha) || !PodeEstornarMovimento(linha))
            {
                MensagemBox.Show("Selecione um lançamento válido para estornar.", "Estorno", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string tipo = NormalizarTipoMovimento(TextoMovimento(linha, "tipo"));
            string status = TextoMovimento(linha, "status").Trim().ToUpperInvariant();
            // A failed parse leaves idBaixa at 0, which is read as "not closed by a payment".
            long.TryParse(TextoMovimento(linha, "id_pagamento_baixa"), out long idBaixa);

            // Entries closed by a payment can only be reopened by reversing that payment, since
            // the payment reversal below resets their status and id_pagamento_baixa.
            if (idBaixa > 0 || status == "DESCONTADO" || status == "FECHADO")
            {
                MensagemBox.Show("Este lançamento faz parte de um pagamento fechado. Estorne primeiro o pagamento que realizou o fechamento.", "Lançamento fechado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reason dialog and the confirmation both come before the connection is opened, so
            // cancelling either one touches no data.
            FrmMotivoEstorno telaMotivo = new()
            {
                Owner = this
            };

            if (telaMotivo.ShowDialog() != true)
                return;

            string motivoEstorno = telaMotivo.Motivo;

            if (MensagemBox.Show(
                $"Confirma o estorno do lançamento selecionado?\n\nMotivo: {motivoEstorno}",
                "Confirmar estorno",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Without a valid positive id there is nothing to reverse, and the method returns
            // silently after the dialogs.
            if (!long.TryParse(TextoMovimento(linha, "id"), out long idMovimento) || idMovimento <= 0)
                return;

            try
            {
                con.AbrirConexao();

                // A payment that produced a payable is reversed through the payable service and by
                // reopening the period with no transaction, then the method returns. When no
                // linked payable exists (id <= 0), the payment continues into the generic
                // transactional path below.
                if (tipo == "PAGAMENTO")
                {
                    int idContaOriginada = ContaPagarBaixaService.ObterContaPagarDoPagamentoFuncionario(con.con, idMovimento);

                    if (idContaOriginada > 0)
                    {
                        ContaPagarBaixaService.EstornarConta(
                            con.con,
                            idContaOriginada,
                            motivoEstorno,
                            Sessao.NomeUsuario ?? string.Empty);

                        ReabrirCompetencia(
                            con.con,
                            null,
                            TextoMovimento(linha, "competencia"),
                            motivoEstorno);

                        LogService.Registrar(
                            Sessao.NomeUsuario ?? string.Empty,
                            "ESTORNO PAGAMENTO FUNCIONARIO",
                            $"Pagamento #{idMovimento} estornado com reabertura da conta #{idContaOriginada}. Motivo: {motivoEstorno}");

                        MensagemBox.Show(
                            "Pagamento estornado. A conta a pagar, os vales e os eventos da folha foram reabertos.",
                            "Estorno concluído",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        // Notifies dashboard listeners that totals changed, before this window
                        // reloads its own lists.
                        DashboardAtualizacaoService.SolicitarAtualizacao();

                        ListarMovimentos();
                        AtualizarResumoFinanceiro();
                        Listar();
                        return;
                    }
                }

                using MySqlTransaction transacao = con.con.BeginTransaction();

                try
                {
                    // Re-reads the entry with FOR UPDATE, filtered by both id and the displayed
                    // employee. The checks then run against current database state rather than the
                    // grid snapshot, and the row stays locked until commit or rollback.
                    string leituraOriginal = @"
SELECT tipo, descricao, valor, data_movimento, competencia, forma_pagamento, status, id_pagamento_baixa
FROM funcionario_financeiro
WHERE id = @id AND id_funcionario = @id_funcionario
LIMIT 1
FOR UPDATE";

                    string tipoOriginal;
                    string descricaoOriginal;
                    string competencia;
                    string forma;
                    string statusOriginal;
                    decimal valor;
                    DateTime dataOriginal;
                    long baixaOriginal;

                    using (MySqlCommand cmd = new MySqlCommand(leituraOriginal, con.con, transacao))
                    {
                        cmd.Parameters.AddWithValue("@id", idMovimento);
                        // An entry belonging to a different employee matches no row and ends in
                        // the "not found" exception.
                        cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);

                        using MySqlDataReader dr = cmd.ExecuteReader();
                        if (!dr.Read())
                            throw new InvalidOperationException("O lançamento não foi encontrado.");

                        tipoOriginal = NormalizarTipoMovimento(dr["tipo"]?.ToString() ?? string.Empty);
                        descricaoOriginal = dr["descricao"]?.ToString() ?? string.Empty;
                        competencia = dr["competencia"]?.ToString() ?? string.Empty;
                        forma = dr["forma_pagamento"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                        statusOriginal = dr["status"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                        // Null value becomes 0 and null date becomes today, so the reversal row
                        // and drawer description can still be built.
                        valor = dr["valor"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["valor"], cultura);
                        dataOriginal = dr["data_movimento"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(dr["data_movimento"], cultura);
                        baixaOriginal = dr["id_pagamento_baixa"] == DBNull.Value ? 0 : Convert.ToInt64(dr["id_pagamento_baixa"]);
                    }

                    // Repeated here after the grid check because another user may have reversed
                    // the entry since the grid was loaded.
                    if (tipoOriginal == "ESTORNO" || statusOriginal == "ESTORNADO")
                        throw new InvalidOperationException("Este lançamento já foi estornado.");

                    if (baixaOriginal > 0 || statusOriginal == "DESCONTADO" || statusOriginal == "FECHADO")
                        throw new InvalidOperationException("Estorne primeiro o pagamento que fechou este lançamento.");

                    // Only cash vales and cash payments took money from the drawer, so only these
                    // put it back. Other types and forms change the ledger only.
                    bool afetaCaixa = forma == "DINHEIRO"
                        && (tipoOriginal == "VALE" || tipoOriginal == "PAGAMENTO");

                    int idCaixaEstorno = 0;
                    if (afetaCaixa)
                    {
                        // The lookup already warned the user, so the transaction is rolled back
                        // and the method returns with no error message. The finally block still
                        // closes the connection.
                        idCaixaEstorno = ObterIdCaixaAbertoParaMovimentoFuncionario(transacao);
                        if (idCaixaEstorno <= 0)
                        {
                            transacao.Rollback();
                            return;
                        }
                    }

                    // The original row is kept and only marked with status, reason, timestamp and
                    // user, which preserves the audit trail.
                    string atualizarOriginal = @"
UPDATE funcionario_financeiro
SET status = 'ESTORNADO',
    motivo_estorno = @motivo,
    data_estorno = NOW(),
    usuario_estorno = @usuario
WHERE id = @id";

                    using (MySqlCommand cmd = new MySqlCommand(atualizarOriginal, con.con, transacao))
                    {
                        cmd.Parameters.AddWithValue("@motivo", motivoEstorno);
                        cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                        cmd.Parameters.AddWithValue("@id", idMovimento);
                        cmd.ExecuteNonQuery();
                    }

                    // The mirror row copies value, period and payment form, is dated today and
                    // marked EFETIVADO, and points back to the original through
                    // id_movimento_origem.
                    string inserirEstorno = @"
INSERT INTO funcionario_financeiro
    (id_funcionario, tipo, descricao, valor, data_movimento, competencia, forma_pagamento,
     status, id_movimento_origem, usuario, observacao)
VALUES
    (@id_funcionario, 'ESTORNO', @descricao, @valor, CURDATE(), @competencia, @forma,
     'EFETIVADO', @id_origem, @usuario, @observacao)";

                    long idEstorno;
                    using (MySqlCommand cmd = new MySqlCommand(inserirEstorno, con.con, transacao))
                    {
                        cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                        cmd.Parameters.AddWithValue("@descricao", $"ESTORNO DE {tipoOriginal}: {descricaoOriginal}".Trim());
                        cmd.Parameters.AddWithValue("@valor", valor);
                        cmd.Parameters.AddWithValue("@competencia", competencia);
                        cmd.Parameters.AddWithValue("@forma", forma);
                        cmd.Parameters.AddWithValue("@id_origem", idMovimento);
                        cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                        cmd.Parameters.AddWithValue("@observacao", motivoEstorno);
                        cmd.ExecuteNonQuery();
                        // The new id is passed to the drawer supply, so the cash row links to the
                        // reversal and not the original.
                        idEstorno = cmd.LastInsertedId;
                    }

                    // Reversing a payment reopens every entry it had closed and reopens its
                    // period, all in the same transaction as the reversal itself.
                    if (tipoOriginal == "PAGAMENTO")
                    {
                        // Only rows still DESCONTADO or FECHADO are reset. Clearing
                        // id_pagamento_baixa lets them pass the "closed by a payment" checks again
                        // and be paid or reversed later.
                        string reverterParcelas = @"
UPDATE funcionario_financeiro
SET status = 'ABERTO',
    id_pagamento_baixa = NULL,
    data_baixa = NULL,
    usuario_baixa = NULL
WHERE id_pagamento_baixa = @id_pagamento
  AND UPPER(TRIM(status)) IN ('DESCONTADO', 'FECHADO')";

                        using MySqlCommand cmd = new MySqlCommand(reverterParcelas, con.con, transacao);
                        cmd.Parameters.AddWithValue("@id_pagamento", idMovimento);
                        cmd.ExecuteNonQuery();

                        ReabrirCompetencia(con.con, transacao, competencia, motivoEstorno);
                        // Payroll charges are kept per month, so they are recalculated only for
                        // a monthly (MM/yyyy) period.
                        if (competencia.Length == 7 && competencia[2] == '/')
                            EncargosFolhaService.AtualizarCompetencia(con.con, transacao, competencia);
                    }

                    // The 'Suprimento' row offsets the earlier 'Sangria', since the balance query
                    // adds supplies and subtracts withdrawals.
                    if (afetaCaixa)
                    {
                        RegistrarSuprimentoEstornoFuncionario(
                            transacao,
                            idCaixaEstorno,
                            idMovimento,
                            idEstorno,
                            tipoOriginal,
                            valor,
                            motivoEstorno,
                            dataOriginal);
                    }

                    // Commit happens only after every step succeeds. Any exception rolls back,
                    // then is rethrown to the outer catch, which shows its message.
                    transacao.Commit();
                }
                catch
                {
                    transacao.Rollback();
                    throw;
                }

                // Reloading the movements, summary and employee list shows the new ESTORNADO
                // status and the reversal row.
                MensagemBox.Show("Lançamento estornado. O original foi preservado e o histórico de auditoria foi registrado.", "Estorno concluído", MessageBoxButton.OK, MessageBoxImage.Information);
                ListarMovimentos();
                AtualizarResumoFinanceiro();
                Listar();
            }
            catch (Exception erro)
            {
                MensagemBox.Show("Não foi possível estornar o lançamento:\n" + erro.Message, "Estorno", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the early returns in the payable branch and after
                // a missing register.
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Inserts a 'Suprimento' row with origem FUNCIONARIO_ESTORNO that returns reversed cash to
        /// the drawer. id_funcionario_financeiro holds the reversal row and id_movimento_origem the
        /// original entry. The description reads like "ESTORNO VALE FUNCIONARIO: &lt;NAME&gt; -
        /// MOV. 42 DE &lt;date as dd/MM/yyyy&gt; - &lt;reason&gt;".
        /// </summary>
        private void RegistrarSuprimentoEstornoFuncionario(MySqlTransaction transacao,
            int idCaixa,
            long idMovimentoOriginal,
            long idEstorno,
            string tipoOriginal,
            decimal valor,
            string motivoEstorno,
            DateTime dataOriginal)
        {
            string funcionario = string.IsNullOrWhiteSpace(txtNome.Text) ? "FUNCIONARIO" : txtNome.Text.Trim().ToUpperInvariant();
            string motivo = "ESTORNO " + tipoOriginal + " FUNCIONARIO";
            string descricao = $"{motivo}: {funcionario} - MOV. {idMovimentoOriginal} DE {dataOriginal:dd/MM/yyyy} - {motivoEstorno}";

            string sql = @"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, origem,
     id_funcionario_financeiro, id_movimento_origem)
VALUES
    ('Suprimento', @valor, @motivo, NOW(), @usuario, @id_caixa, @descricao,
     'FUNCIONARIO_ESTORNO', @id_estorno, @id_origem)";

            using MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao);
            cmd.Parameters.AddWithValue("@valor", valor);
            cmd.Parameters.AddWithValue("@motivo", motivo);
            cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
            cmd.Parameters.AddWithValue("@id_caixa", idCaixa);
            cmd.Parameters.AddWithValue("@descricao", descricao);
            cmd.Parameters.AddWithValue("@id_estorno", idEstorno);
            cmd.Parameters.AddWithValue("@id_origem", idMovimentoOriginal);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads a column as decimal, mapping DBNull to 0 so an empty aggregate does not throw.
        /// </summary>
        private static decimal LerDecimal(MySqlDataReader dr, string coluna)
        {
            object valor = dr[coluna];
            return valor != DBNull.Value ? Convert.ToDecimal(valor) : 0;
        }

        #endregion

        #region Fechamento de competência

        /// <summary>
        /// Prepares the payment that closes the selected period. The salary is computed inside a
        /// transaction that is always rolled back. If a closed-period record already exists, its
        /// payslip is opened instead. Otherwise the net remaining amount is put into the movement
        /// form, and the user still has to confirm it.
        /// </summary>
        private void btnFecharCompetencia_Click(object sender, RoutedEventArgs e)
        {
            // Only an active employee who is selected in the form can be closed.
            if (string.IsNullOrEmpty(idSelecionado) || chkFuncionarioAtivo.IsChecked != true)
            {
                MensagemBox.Show(
                    "Selecione um funcionário ativo antes de gerar o fechamento.",
                    "Fechamento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // An empty filter means "all periods", which cannot be closed as one payroll.
            if (string.IsNullOrWhiteSpace(ObterCompetenciaFiltro()))
            {
                MensagemBox.Show("Selecione um período específico para fechar a folha.", "Período de apuração");
                return;
            }

            if (!ValidarQuantidadeAvulso())
                return;

            // Derived from the period filter: a single date, the Monday of a week, or the first
            // day of a month.
            DateTime referenciaVisualizada = ObterDataReferenciaVisualizada();

            ResumoCompetencia resumoBase;
            SalarioFuncionarioService.CalculoSalario calculo;
            long idPagamentoExistente = 0;

            try
            {
                con.AbrirConexao();

                resumoBase = ObterResumoCompetenciaConexao(referenciaVisualizada);

                // The transaction only gives CalcularSalario a transactional context. Rolling it
                // back discards anything the calculation wrote, so computing a preview leaves no
                // trace.
                using (MySqlTransaction transacao = con.con.BeginTransaction())
                {
                    decimal salarioBase = ObterSalarioBaseDaCompetencia();
                    calculo = SalarioFuncionarioService.CalcularSalario(
                        con.con,
                        transacao,
                        Convert.ToInt32(idSelecionado),
                        salarioBase,
                        resumoBase.Competencia,
                        FimPeriodo(referenciaVisualizada));

                    transacao.Rollback();
                }

                // Looks for a record showing the period is already closed. Competencia is trimmed
                // and status compared case-insensitively to tolerate padded or mixed-case data.
                const string sqlPagamento = @"
SELECT id_pagamento
FROM funcionario_competencia_fechada
WHERE id_funcionario = @id
  AND TRIM(competencia) = @competencia
  AND UPPER(TRIM(status)) = 'FECHADA'
ORDER BY id DESC
LIMIT 1";

                using (MySqlCommand cmd = new MySqlCommand(sqlPagamento, con.con))
                {
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                    cmd.Parameters.AddWithValue("@competencia", resumoBase.Competencia);
                    object? idRaw = cmd.ExecuteScalar();

                    // ExecuteScalar returns null for no row and DBNull for a row with a null
                    // id_pagamento; both leave idPagamentoExistente at 0.
                    if (idRaw != null && idRaw != DBNull.Value)
                        idPagamentoExistente = Convert.ToInt64(idRaw);
                }
            }
            catch (Exception erro)
            {
                MensagemBox.Show(
                    "Não foi possível calcular o fechamento:\n" + erro.Message,
                    "Fechamento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }
            finally
            {
                con.FecharConexao();
            }

            // An already-closed period shows the existing payment's payslip instead of preparing a
            // second payment. Nothing opens if that payment is not in the reloaded grid.
            if (idPagamentoExistente > 0)
            {
                ListarMovimentos();
                if (SelecionarMovimentoNaGrid(idPagamentoExistente) &&
                    gridMovimentos.SelectedItem is DataRowView linha)
                {
                    VisualizarHoleritePagamento(linha);
                }
                return;
            }

            // Net salary minus payments already made in the period, floored at 0. Example: net
            // 2000 and payments 500 give 1500, while payments 2500 give 0 and the "no balance"
            // message.
            decimal valorFechamento = calculo == null
                ? 0
                : Math.Max(0, calculo.ValorLiquido - resumoBase.Pagamentos);

            if (calculo == null || valorFechamento <= 0)
            {
                string competenciaSemSaldo = FormatarCompetenciaExibicao(resumoBase.Competencia);
                MensagemBox.Show(
                    $"O período de {competenciaSemSaldo} não possui saldo líquido para pagamento.\n\n" +
                    $"Proventos: {Moeda(resumoBase.Proventos)}\nDescontos: {Moeda(resumoBase.Descontos)}",
                    "Fechamento sem saldo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Prefills the form as a payment using the employee's recurring payment form, today's
            // date and the period being closed.
            SelecionarComboPorTexto(cbTipoMovimento, "PAGAMENTO");
            SelecionarComboPorTexto(
                cbFormaMovimento,
                formaPagamentoRecorrente);

            txtValorMovimento.Text = valorFechamento.ToString("N2", cultura);
            CampoDataService.Definir(txtDataMovimento, DateTime.Today);
            DefinirCompetenciaPagamento(resumoBase.Competencia);

            string competenciaPeriodo = FormatarCompetenciaExibicao(resumoBase.Competencia);

            txtDescricaoMovimento.Text =
                "FECHAMENTO " + competenciaPeriodo;

            // Marks the form as prepared by a period closing.
            fechamentoCompetenciaPreparado = true;

            txtValorMovimento.CaretIndex = txtValorMovimento.Text.Length;

            btnRegistrarMovimento.Focus();

            AbrirModalMovimento(true, false, calculo);
        }

        /// <summary>
        /// Scans the loaded grid rows for the given id, then selects and scrolls to it. Returns
        /// false when the row is not loaded, for example because the current filter hides it.
        /// </summary>
        private bool SelecionarMovimentoNaGrid(long idMovimento)
        {
            foreach (object item in gridMovimentos.Items)
            {
                if (item is DataRowView linha &&
                    long.TryParse(TextoMovimento(linha, "id"), out long id) &&
                    id == idMovimento)
                {
                    gridMovimentos.SelectedItem = linha;
                    gridMovimentos.ScrollIntoView(linha);
                    return true;
                }
            }

            return false;
        }

        private void btnLimparMovimento_Click(object sender, RoutedEventArgs e)
        {
            LimparMovimento();
        }
        #endregion

        #region Filtro de competências de movimentações

        private void CarregarCompetenciasMovimentos()
        {
            if (cbFiltroCompetencia == null)
                return;

            carregandoCompetencias = true;

            try
            {
                // Captured before the items are cleared, since clearing drops the selection.
                string anterior = ObterCompetenciaFiltro();

                DateTime referenciaMovimento = CampoDataService.Obter(txtDataMovimento) ?? DateTime.Today;
                string competenciaAtual = GerarCompetenciaPagamento(referenciaMovimento);
                // The current period is always listed, even with no entries yet. The
                // case-insensitive set merges duplicates that differ only in letter case.
                SortedSet<string> competencias = new(StringComparer.OrdinalIgnoreCase) { competenciaAtual };
                if (!string.IsNullOrEmpty(idSelecionado))
                {
                    con.AbrirConexao();

                    const string sql = @"
SELECT DISTINCT TRIM(competencia)
FROM funcionario_financeiro
WHERE id_funcionario = @id
  AND TRIM(IFNULL(competencia, '')) <> ''";

                    using MySqlCommand cmd = new(sql, con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);

                    using MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        string competencia = dr.IsDBNull(0) ? string.Empty : dr.GetString(0).Trim();
                        if (!string.IsNullOrWhiteSpace(competencia))
                            competencias.Add(competencia);
                    }
                }

                cbFiltroCompetencia.Items.Clear();
                cbFiltroCompetencia.Items.Add("TODOS OS PERÍODOS");

                // Ordered by the numeric key and not by text, because text order would put
                // "12/2023" after "01/2024".
                foreach (string competencia in competencias.OrderByDescending(ChaveOrdenacaoCompetencia))
                {
                    cbFiltroCompetencia.Items.Add(
                        new CompetenciaFiltroItem(
                            competencia,
                            FormatarCompetenciaExibicao(competencia)));
                }

                cbFiltroCompetencia.SelectedItem = cbFiltroCompetencia.Items
                    .OfType<CompetenciaFiltroItem>()
                    .FirstOrDefault(x => x.Valor.Equals(
                        string.IsNullOrWhiteSpace(anterior)
                            ? competenciaAtual
                            : anterior,
                        StringComparison.OrdinalIgnoreCase));

                if (cbFiltroCompetencia.SelectedIndex < 0)
                    cbFiltroCompetencia.SelectedIndex = 0;
            }
            catch (Exception erro)
            {
                // On failure the error is logged and the list falls back to "all periods" only, so
                // the filter stays usable.
                ErroTecnicoService.Registrar("FrmFuncionario.CarregarCompetenciasMovimentos", erro);

                cbFiltroCompetencia.Items.Clear();
                cbFiltroCompetencia.Items.Add("TODOS OS PERÍODOS");
                cbFiltroCompetencia.SelectedIndex = 0;
            }
            finally
            {
                con.FecharConexao();
                carregandoCompetencias = false;
                AtualizarAvisoPeriodos();
            }
        }

        /// <summary>
        /// Sort key for a period text. A single date gives Year*10000+Month*100+Day (8 digits),
        /// "SEMANA 7/Y" gives Y*100+7, and "03/Y" gives Y*100+3. Weeks and months of the same year
        /// therefore share one key range, and week 3 equals month 03. Date keys are larger than
        /// both, so they sort first in descending order. Unparseable text gets 0 and sorts last.
        /// </summary>
        private static int ChaveOrdenacaoCompetencia(string competencia)
        {
            if (TryDataAvulso(competencia, out DateTime dataAvulso))
                return dataAvulso.Year * 10000 + dataAvulso.Month * 100 + dataAvulso.Day;

            System.Text.RegularExpressions.Match semana = System.Text.RegularExpressions.Regex.Match(
                competencia,
                @"^SEMANA\s+(\d{1,2})/(\d{4})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (semana.Success)
                return int.Parse(semana.Groups[2].Value) * 100 + int.Parse(semana.Groups[1].Value);

            if (DateTime.TryParseExact(
                competencia,
                "MM/yyyy",
                CultureInfo.GetCultureInfo("pt-BR"),
                DateTimeStyles.None,
                out DateTime mensal))
            {
                return mensal.Year * 100 + mensal.Month;
            }

            return 0;
        }

        private string ObterCompetenciaFiltro()
        {
            if (cbFiltroCompetencia?.SelectedItem is CompetenciaFiltroItem item)
                return item.Valor;

            string bruto = cbFiltroCompetencia?.SelectedItem?.ToString()?.Trim() ?? string.Empty;
            return bruto.StartsWith("TODOS", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : bruto;
        }

        /// <summary>
        /// Turns the selected period into a reference date. A single date is returned as is,
        /// "SEMANA n/yyyy" becomes the Monday of that ISO week, and "MM/yyyy" becomes the first of
        /// the month. Otherwise, including the empty "all periods" case, the movement date or today
        /// is used.
        /// </summary>
        private DateTime ObterDataReferenciaVisualizada()
        {
            string competencia = ObterCompetenciaFiltro();

            if (TryDataAvulso(competencia, out DateTime data))
                return data;

            System.Text.RegularExpressions.Match semana = System.Text.RegularExpressions.Regex.Match(
                competencia,
                @"^SEMANA\s+(\d{1,2})/(\d{4})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (semana.Success &&
                int.TryParse(semana.Groups[1].Value, out int numero) &&
                int.TryParse(semana.Groups[2].Value, out int ano) &&
                numero >= 1 && numero <= 53)
            {
                try
                {
                    // ISOWeek.ToDateTime throws for week 53 in a year that has only 52 ISO weeks.
                    // The exception is swallowed so the remaining formats are tried.
                    return System.Globalization.ISOWeek.ToDateTime(ano, numero, DayOfWeek.Monday);
                }
                catch
                {
                }
            }

            if (DateTime.TryParseExact(
                competencia,
                "MM/yyyy",
                CultureInfo.GetCultureInfo("pt-BR"),
                DateTimeStyles.None,
                out DateTime mensal))
            {
                // TryParseExact without a day gives the first day of the month.
                return mensal;
            }

            return CampoDataService.Obter(txtDataMovimento) ?? DateTime.Today;
        }

        #endregion
    }
}
