/*
 * Reverses a paid accounts-payable entry inside one MySQL transaction. EstornarConta checks its
 * input, locks and reads the conta row into a DadosConta snapshot, and writes a history row. It
 * then undoes any linked employee payment and reverses the money in one of three ways, chosen by
 * the state of the cash register (caixa). Next it reverses the matching ledger entry and finally
 * resets the conta to PENDENTE. Every helper shares the same connection, transaction and snapshot,
 * so the locked read must come first, and any exception rolls back all of it.
 * RegistrarMovimentoRecurso and ObterContaPagarDoPagamentoFuncionario are public and can also be
 * called on their own.
 */
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// Holds no state: every method takes the connection, and where needed the transaction, from its
/// caller, so the caller owns opening and disposing the connection.
/// </summary>
public static class ContaPagarBaixaService
{
    /// <summary>
    /// Returned by EstornarConta after commit; Valor is the amount that was paid, taken from the
    /// snapshot, not the value ReabrirConta may recalculate and write back.
    /// </summary>
    public sealed record ResultadoEstorno(
        int ContaId,
        decimal Valor,
        bool PagamentoFuncionario,
        string Descricao);

    /// <summary>
    /// Snapshot of the locked contas_pagar row plus the employee's salario_base; SQL NULL ids
    /// become 0 and NULL texts become empty strings, so later code tests "&gt; 0" and blank instead
    /// of null.
    /// </summary>
    private sealed record DadosConta(
        int Id,
        string Descricao,
        decimal Valor,
        string Status,
        DateTime? DataPagamento,
        string FormaPagamento,
        string OrigemRecurso,
        string LocalPagamento,
        int CaixaId,
        long FuncionarioPagamentoId,
        string Comprovante,
        string ObservacaoPagamento,
        int FuncionarioId,
        string CompetenciaFuncionario,
        long FolhaEncargoId,
        decimal SalarioBase);

    /// <summary>
    /// Inserts one row into financeiro_movimentos_recursos and returns its auto-increment id, so a
    /// later reversal row can point back to it through movimentoOrigemId; a null transacao runs the
    /// insert outside any transaction.
    /// </summary>
    public static long RegistrarMovimentoRecurso(
        MySqlConnection conexao,
        MySqlTransaction? transacao,
        int contaId,
        string tipo,
        string origemRecurso,
        string formaPagamento,
        decimal valor,
        string? comprovante,
        string? observacao,
        string usuario,
        long? movimentoOrigemId = null)
    {
        using var comando = new MySqlCommand(@"
INSERT INTO financeiro_movimentos_recursos
    (conta_pagar_id, tipo, origem_recurso, forma_pagamento, valor,
     comprovante, observacao, usuario, movimento_origem_id, data_movimento)
VALUES
    (@conta, @tipo, @origem, @forma, @valor,
     @comprovante, @observacao, @usuario, @movimento_origem, NOW())",
            conexao,
            transacao);
        comando.Parameters.AddWithValue("@conta", contaId);
        // Tipo, origem and forma are stored trimmed and uppercased, so " saida " becomes "SAIDA"
        // and matches the tipo = 'SAIDA' lookup in RegistrarReversaoRecurso; these three arguments
        // must not be null.
        comando.Parameters.AddWithValue("@tipo", tipo.Trim().ToUpperInvariant());
        comando.Parameters.AddWithValue("@origem", origemRecurso.Trim().ToUpperInvariant());
        comando.Parameters.AddWithValue("@forma", formaPagamento.Trim().ToUpperInvariant());
        comando.Parameters.AddWithValue("@valor", valor);
        // A null comprovante or observacao is stored as an empty string rather than SQL NULL.
        comando.Parameters.AddWithValue("@comprovante", comprovante?.Trim() ?? string.Empty);
        comando.Parameters.AddWithValue("@observacao", observacao?.Trim() ?? string.Empty);
        comando.Parameters.AddWithValue("@usuario", usuario ?? string.Empty);
        comando.Parameters.AddWithValue(
            "@movimento_origem",
            movimentoOrigemId.HasValue ? movimentoOrigemId.Value : DBNull.Value);
        comando.ExecuteNonQuery();
        // Id generated by the INSERT just executed on this command.
        return comando.LastInsertedId;
    }

    /// <summary>
    /// Localiza a conta gerada pelo próprio pagamento de funcionário.
    /// O vínculo físico evita estorno por aproximação quando o mesmo
    /// funcionário possui vários pagamentos.
    /// </summary>
    public static int ObterContaPagarDoPagamentoFuncionario(
        MySqlConnection conexao,
        long pagamentoFuncionarioId)
    {
        // A non-positive id returns 0 without querying; callers treat 0 as "no linked conta".
        if (pagamentoFuncionarioId <= 0) return 0;

        // If several contas carry the same payment id, ORDER BY id DESC returns the newest one.
        using var comando = new MySqlCommand(@"
SELECT id
FROM contas_pagar
WHERE funcionario_pagamento_id = @pagamento
ORDER BY id DESC
LIMIT 1",
            conexao);
        comando.Parameters.AddWithValue("@pagamento", pagamentoFuncionarioId);
        object? resultado = comando.ExecuteScalar();
        // No row yields 0, the same value as an invalid id.
        return resultado == null || resultado == DBNull.Value
            ? 0
            : Convert.ToInt32(resultado);
    }

    /// <summary>
    /// The connection must already be open; this method begins, commits or rolls back its own
    /// transaction, so the caller must not pass one.
    /// </summary>
    public static ResultadoEstorno EstornarConta(
        MySqlConnection conexao,
        int contaId,
        string motivo,
        string usuario)
    {
        // Validation runs before the transaction starts, so bad input never opens one.
        if (contaId <= 0) throw new InvalidOperationException("Conta inválida para estorno.");
        if (string.IsNullOrWhiteSpace(motivo))
            throw new InvalidOperationException("Informe o motivo do estorno.");

        using MySqlTransaction transacao = conexao.BeginTransaction();
        try
        {
            // Locks the conta row FOR UPDATE, so a second reversal of the same conta waits here
            // until this transaction ends.
            DadosConta conta = ObterContaParaEstorno(conexao, transacao, contaId);
            string status = conta.Status;
            // The SELECT already trimmed and uppercased the status, so "Paga " passes; a PENDENTE
            // conta throws, and the catch rolls back.
            if (status is not "PAGO" and not "PAGA")
                throw new InvalidOperationException(
                    "Somente contas pagas podem ser estornadas.");

            // The history row is written from the snapshot before ReabrirConta nulls the payment
            // fields, so the original payment details survive there.
            RegistrarHistoricoEstorno(conexao, transacao, conta, motivo, usuario);
            // A linked employee-payment id means the conta came from paying an employee, so that
            // payment must be reversed too.
            bool pagamentoFuncionario = conta.FuncionarioPagamentoId > 0;

            if (pagamentoFuncionario)
                EstornarPagamentoFuncionario(conexao, transacao, conta, motivo, usuario);

            // Three cases: caixa open puts the money back into it; caixa set but not open,
            // including a missing caixa row, is only recorded in the resource ledger; no caixa
            // reverses the resource movement. Example: CaixaId 12 with status FECHADO takes the
            // second branch.
            if (conta.CaixaId > 0 && CaixaEstaAberto(conexao, transacao, conta.CaixaId))
                RegistrarReversaoCaixa(conexao, transacao, conta, motivo, usuario);
            else if (conta.CaixaId > 0)
                RegistrarReversaoCaixaFechado(conexao, transacao, conta, motivo, usuario);
            else
                RegistrarReversaoRecurso(conexao, transacao, conta, motivo, usuario);

            // Estorna movimento no livro-caixa único (movimentacoes_financeiras)
            EstornarMovimentoFinanceiro(conexao, transacao, conta, motivo);

            // The guarded update here throws if the status changed meanwhile, which undoes every
            // reversal written above.
            ReabrirConta(conexao, transacao, conta, motivo, usuario);

            // Se a conta era uma quitação de encargos trabalhistas, reabre-os e recalcula o fechamento
            if (conta.FolhaEncargoId > 0)
            {
                EncargosFolhaService.MarcarContaPendente(conexao, transacao, conta.Id);
            }

            // Commits only after every step has succeeded; the result is built from the
            // pre-reversal snapshot.
            transacao.Commit();
            return new ResultadoEstorno(conta.Id, conta.Valor, pagamentoFuncionario, conta.Descricao);
        }
        catch
        {
            // Any failure, including the validation exceptions raised inside the try, undoes all
            // writes; the bare throw keeps the original exception.
            transacao.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Reads and locks a single conta; the LEFT JOIN keeps contas without an employee, giving them
    /// salario_base 0.
    /// </summary>
    private static DadosConta ObterContaParaEstorno(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int contaId)
    {
        using var comando = new MySqlCommand(@"
SELECT cp.id, cp.descricao, cp.valor,
       UPPER(TRIM(IFNULL(cp.status, ''))) AS status,
       cp.data_pagamento, cp.forma_pagamento, cp.origem_recurso,
       cp.local_pagamento, cp.caixa_baixa_id, cp.funcionario_pagamento_id,
       cp.comprovante_pagamento, cp.obs_pagamento,
       cp.funcionario_id, cp.competencia_funcionario, cp.folha_encargo_id,
       IFNULL(f.salario_base, 0) AS salario_base
FROM contas_pagar cp
LEFT JOIN funcionarios f ON f.id = cp.funcionario_id
WHERE cp.id = @id
LIMIT 1
FOR UPDATE",
            conexao,
            transacao);
        comando.Parameters.AddWithValue("@id", contaId);
        using var leitor = comando.ExecuteReader();
        // A missing conta throws, and EstornarConta's catch rolls back.
        if (!leitor.Read())
            throw new InvalidOperationException("Conta não encontrada para estorno.");

        // The id column is read without a NULL check; every other nullable column falls back to 0,
        // null or an empty string.
        return new DadosConta(
            Convert.ToInt32(leitor["id"]),
            leitor["descricao"]?.ToString() ?? string.Empty,
            leitor["valor"] == DBNull.Value ? 0m : Convert.ToDecimal(leitor["valor"]),
            leitor["status"]?.ToString() ?? string.Empty,
            leitor["data_pagamento"] == DBNull.Value
                ? null
                : Convert.ToDateTime(leitor["data_pagamento"]),
            leitor["forma_pagamento"]?.ToString() ?? string.Empty,
            leitor["origem_recurso"]?.ToString() ?? string.Empty,
            leitor["local_pagamento"]?.ToString() ?? string.Empty,
            leitor["caixa_baixa_id"] == DBNull.Value
                ? 0
                : Convert.ToInt32(leitor["caixa_baixa_id"]),
            leitor["funcionario_pagamento_id"] == DBNull.Value
                ? 0
                : Convert.ToInt64(leitor["funcionario_pagamento_id"]),
            leitor["comprovante_pagamento"]?.ToString() ?? string.Empty,
            leitor["obs_pagamento"]?.ToString() ?? string.Empty,
            leitor["funcionario_id"] == DBNull.Value
                ? 0
                : Convert.ToInt32(leitor["funcionario_id"]),
            leitor["competencia_funcionario"]?.ToString() ?? string.Empty,
            leitor["folha_encargo_id"] == DBNull.Value
                ? 0
                : Convert.ToInt64(leitor["folha_encargo_id"]),
            leitor["salario_base"] == DBNull.Value
                ? 0m
                : Convert.ToDecimal(leitor["salario_base"]));
    }

    /// <summary>
    /// Appends one history row for each reversal, so a conta paid and reversed twice ends up with
    /// two rows.
    /// </summary>
    private static void RegistrarHistoricoEstorno(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo,
        string usuario)
    {
        using var comando = new MySqlCommand(@"
INSERT INTO contas_pagar_estornos
    (conta_pagar_id, status_anterior, valor, data_pagamento,
     forma_pagamento, origem_recurso, local_pagamento, caixa_baixa_id,
     funcionario_pagamento_id, comprovante_pagamento, obs_pagamento,
     motivo, usuario, data_estorno)
VALUES
    (@conta, @status, @valor, @data_pagamento,
     @forma, @origem, @local, @caixa, @pagamento_funcionario,
     @comprovante, @obs, @motivo, @usuario, NOW())",
            conexao,
            transacao);
        comando.Parameters.AddWithValue("@conta", conta.Id);
        comando.Parameters.AddWithValue("@status", conta.Status);
        comando.Parameters.AddWithValue("@valor", conta.Valor);
        comando.Parameters.AddWithValue(
            "@data_pagamento",
            conta.DataPagamento.HasValue ? conta.DataPagamento.Value : DBNull.Value);
        comando.Parameters.AddWithValue("@forma", conta.FormaPagamento);
        comando.Parameters.AddWithValue("@origem", conta.OrigemRecurso);
        comando.Parameters.AddWithValue("@local", conta.LocalPagamento);
        // Ids stored as 0 in the snapshot go back to SQL NULL, keeping the source row's null
        // meaning.
        comando.Parameters.AddWithValue("@caixa", conta.CaixaId > 0 ? conta.CaixaId : DBNull.Value);
        comando.Parameters.AddWithValue(
            "@pagamento_funcionario",
            conta.FuncionarioPagamentoId > 0 ? conta.FuncionarioPagamentoId : DBNull.Value);
        comando.Parameters.AddWithValue("@comprovante", conta.Comprovante);
        comando.Parameters.AddWithValue("@obs", conta.ObservacaoPagamento);
        comando.Parameters.AddWithValue("@motivo", motivo.Trim());
        comando.Parameters.AddWithValue("@usuario", usuario ?? string.Empty);
        comando.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the linked funcionario_financeiro payment as ESTORNADO and adds a compensating ESTORNO
    /// row. It then reopens the entries and closed competence that this payment had settled and
    /// recalculates payroll charges for the competence.
    /// </summary>
    private static void EstornarPagamentoFuncionario(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo,
        string usuario)
    {
        int funcionarioId;
        string descricaoOriginal;
        decimal valorOriginal;
        string competencia;
        string formaPagamento;
        string statusOriginal;

        // Locks the payment row for the rest of the transaction before its status is checked.
        using (var comando = new MySqlCommand(@"
SELECT id_funcionario, tipo, descricao, valor, data_movimento,
       competencia, forma_pagamento, status
FROM funcionario_financeiro
WHERE id = @id
LIMIT 1
FOR UPDATE",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@id", conta.FuncionarioPagamentoId);
            using var leitor = comando.ExecuteReader();
            if (!leitor.Read())
                throw new InvalidOperationException(
                    "Pagamento do funcionário vinculado à conta não foi encontrado.");

            funcionarioId = Convert.ToInt32(leitor["id_funcionario"]);
            descricaoOriginal = leitor["descricao"]?.ToString() ?? string.Empty;
            // A NULL payment value falls back to the conta's value.
            valorOriginal = leitor["valor"] == DBNull.Value
                ? conta.Valor
                : Convert.ToDecimal(leitor["valor"]);
            competencia = leitor["competencia"]?.ToString() ?? string.Empty;
            formaPagamento = leitor["forma_pagamento"]?.ToString() ?? string.Empty;
            statusOriginal = leitor["status"]?.ToString()?.Trim().ToUpperInvariant()
                ?? string.Empty;
        }

        // A payment that is already reversed is skipped without error, so the conta reversal can
        // still go on; any status other than PAGO throws.
        if (statusOriginal == "ESTORNADO")
            return;
        if (statusOriginal != "PAGO")
            throw new InvalidOperationException(
                "O pagamento do funcionário não está com status PAGO.");

        // The status = 'PAGO' condition guards the update; zero affected rows means the payment
        // changed after it was read, and the exception rolls everything back.
        using (var comando = new MySqlCommand(@"
UPDATE funcionario_financeiro
SET status = 'ESTORNADO', motivo_estorno = @motivo,
    data_estorno = NOW(), usuario_estorno = @usuario
WHERE id = @id AND UPPER(TRIM(status)) = 'PAGO'",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@motivo", motivo.Trim());
            comando.Parameters.AddWithValue("@usuario", usuario ?? string.Empty);
            comando.Parameters.AddWithValue("@id", conta.FuncionarioPagamentoId);
            if (comando.ExecuteNonQuery() == 0)
                throw new InvalidOperationException(
                    "O pagamento do funcionário foi alterado por outra operação.");
        }

        // The compensating row repeats the original positive value, is dated today, is EFETIVADO,
        // and points back to the payment through id_movimento_origem.
        using (var comando = new MySqlCommand(@"
INSERT INTO funcionario_financeiro
    (id_funcionario, tipo, descricao, valor, data_movimento, competencia,
     forma_pagamento, status, id_movimento_origem, usuario, observacao)
VALUES
    (@funcionario, 'ESTORNO', @descricao, @valor, CURDATE(), @competencia,
     @forma, 'EFETIVADO', @origem, @usuario, @observacao)",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@funcionario", funcionarioId);
            // With an empty original description the text trims to "ESTORNO DE PAGAMENTO:".
            comando.Parameters.AddWithValue("@descricao", ("ESTORNO DE PAGAMENTO: " + descricaoOriginal).Trim());
            comando.Parameters.AddWithValue("@valor", valorOriginal);
            comando.Parameters.AddWithValue("@competencia", competencia);
            comando.Parameters.AddWithValue("@forma", formaPagamento);
            comando.Parameters.AddWithValue("@origem", conta.FuncionarioPagamentoId);
            comando.Parameters.AddWithValue("@usuario", usuario ?? string.Empty);
            comando.Parameters.AddWithValue("@observacao", motivo.Trim());
            comando.ExecuteNonQuery();
        }

        // Entries this payment had settled, in DESCONTADO or FECHADO status, go back to ABERTO and
        // lose their settlement link, so a later payment can settle them again.
        using (var comando = new MySqlCommand(@"
UPDATE funcionario_financeiro
SET status = 'ABERTO', id_pagamento_baixa = NULL,
    data_baixa = NULL, usuario_baixa = NULL
WHERE id_pagamento_baixa = @pagamento
  AND UPPER(TRIM(status)) IN ('DESCONTADO', 'FECHADO')",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@pagamento", conta.FuncionarioPagamentoId);
            comando.ExecuteNonQuery();
        }

        // Only a FECHADA competence tied to this payment is reopened; other statuses are left as
        // they are.
        using (var comando = new MySqlCommand(@"
UPDATE funcionario_competencia_fechada
SET status = 'REABERTA', data_reabertura = NOW(), usuario_reabertura = @usuario,
    motivo_reabertura = @motivo
WHERE id_pagamento = @pagamento
  AND UPPER(TRIM(status)) = 'FECHADA'",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@usuario", usuario ?? string.Empty);
            comando.Parameters.AddWithValue("@motivo", motivo.Trim());
            comando.Parameters.AddWithValue("@pagamento", conta.FuncionarioPagamentoId);
            comando.ExecuteNonQuery();
        }

        // Payroll charges are recalculated only when the payment has a non-blank competence.
        if (!string.IsNullOrWhiteSpace(competencia))
            EncargosFolhaService.AtualizarCompetencia(conexao, transacao, competencia);
    }

    /// <summary>
    /// Looks up the caixa movement that paid this conta and inserts a Suprimento of the same value
    /// into the still-open caixa, linked to that movement when one is found.
    /// </summary>
    private static void RegistrarReversaoCaixa(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo,
        string usuario)
    {
        long? movimentoOrigemId = null;
        // Matches either the explicit conta link or the older description form, e.g. "Pagamento
        // conta #42:%" for conta 42; the newest match wins and is locked.
        using (var comando = new MySqlCommand(@"
SELECT id
FROM movimentacoes
WHERE id_caixa = @caixa
  AND origem = 'CONTA_PAGAR'
  AND (id_conta_pagar = @conta
       OR descricao LIKE @descricao_legada)
ORDER BY id DESC
LIMIT 1
FOR UPDATE",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@caixa", conta.CaixaId);
            comando.Parameters.AddWithValue("@conta", conta.Id);
            comando.Parameters.AddWithValue(
                "@descricao_legada",
                $"Pagamento conta #{conta.Id}:%");
            object? resultado = comando.ExecuteScalar();
            // When nothing matches, the origin stays null and the Suprimento is still inserted.
            if (resultado != null && resultado != DBNull.Value) movimentoOrigemId = Convert.ToInt64(resultado);
        }

        // Suprimento reabastece o caixa: +valor (aumenta saldo)
        using var movimento = new MySqlCommand(@"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao,
     origem, id_movimento_origem, id_conta_pagar)
VALUES
    ('Suprimento', @valor, 'ESTORNO CONTA', NOW(), @usuario, @caixa,
     @descricao, 'CONTA_PAGAR_ESTORNO', @movimento_origem, @conta)",
            conexao,
            transacao);
        movimento.Parameters.AddWithValue("@valor", conta.Valor);
        movimento.Parameters.AddWithValue("@usuario", usuario ?? string.Empty);
        movimento.Parameters.AddWithValue("@caixa", conta.CaixaId);
        // Example description: "Estorno conta #42: Aluguel | lançamento duplicado".
        movimento.Parameters.AddWithValue(
            "@descricao",
            $"Estorno conta #{conta.Id}: {conta.Descricao} | {motivo.Trim()}");
        movimento.Parameters.AddWithValue(
            "@movimento_origem",
            movimentoOrigemId.HasValue ? movimentoOrigemId.Value : DBNull.Value);
        movimento.Parameters.AddWithValue("@conta", conta.Id);
        movimento.ExecuteNonQuery();
    }

    /// <summary>
    /// Locks the caixa row so it cannot be closed during the reversal; a missing row reads as an
    /// empty status and returns false.
    /// </summary>
    private static bool CaixaEstaAberto(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int caixaId)
    {
        using var comando = new MySqlCommand(@"
SELECT UPPER(TRIM(IFNULL(status, '')))
FROM caixa
WHERE id = @caixa
LIMIT 1
FOR UPDATE",
            conexao,
            transacao);
        comando.Parameters.AddWithValue("@caixa", caixaId);
        string status = comando.ExecuteScalar()?.ToString() ?? string.Empty;
        return status == "ABERTO";
    }

    /// <summary>
    /// Leaves the closed caixa untouched and only records an ESTORNO resource movement, e.g. with
    /// origin "CAIXA FECHADO #12"; a blank payment form defaults to DINHEIRO, and no origin
    /// movement is linked.
    /// </summary>
    private static void RegistrarReversaoCaixaFechado(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo,
        string usuario)
    {
        RegistrarMovimentoRecurso(
            conexao,
            transacao,
            conta.Id,
            "ESTORNO",
            $"CAIXA FECHADO #{conta.CaixaId}",
            string.IsNullOrWhiteSpace(conta.FormaPagamento)
                ? "DINHEIRO"
                : conta.FormaPagamento,
            conta.Valor,
            conta.Comprovante,
            $"Estorno sem alterar o caixa fechado #{conta.CaixaId}. {motivo.Trim()}",
            usuario);
    }

    /// <summary>
    /// Reverses a payment made outside any caixa by pairing a new ESTORNO resource row with the
    /// conta's latest SAIDA row.
    /// </summary>
    private static void RegistrarReversaoRecurso(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo,
        string usuario)
    {
        long? movimentoOrigemId = null;
        // Takes and locks the newest SAIDA row recorded for this conta.
        using (var comando = new MySqlCommand(@"
SELECT id
FROM financeiro_movimentos_recursos
WHERE conta_pagar_id = @conta
  AND tipo = 'SAIDA'
ORDER BY id DESC
LIMIT 1
FOR UPDATE",
            conexao,
            transacao))
        {
            comando.Parameters.AddWithValue("@conta", conta.Id);
            object? resultado = comando.ExecuteScalar();
            if (resultado != null && resultado != DBNull.Value)
                movimentoOrigemId = Convert.ToInt64(resultado);
        }

        // If no SAIDA exists, one is rebuilt from the snapshot so the ESTORNO always has an
        // origin; a blank origin or form becomes "OUTRO".
        if (!movimentoOrigemId.HasValue)
            movimentoOrigemId = RegistrarMovimentoRecurso(
                conexao,
                transacao,
                conta.Id,
                "SAIDA",
                string.IsNullOrWhiteSpace(conta.OrigemRecurso)
                    ? "OUTRO"
                    : conta.OrigemRecurso,
                string.IsNullOrWhiteSpace(conta.FormaPagamento)
                    ? "OUTRO"
                    : conta.FormaPagamento,
                conta.Valor,
                conta.Comprovante,
                "Movimento original reconstruído durante o primeiro estorno integrado.",
                usuario);

        // Same origin, form and value as the SAIDA; RegistrarMovimentoRecurso trims the motivo
        // passed as observacao.
        RegistrarMovimentoRecurso(
            conexao,
            transacao,
            conta.Id,
            "ESTORNO",
            string.IsNullOrWhiteSpace(conta.OrigemRecurso) ? "OUTRO" : conta.OrigemRecurso,
            string.IsNullOrWhiteSpace(conta.FormaPagamento) ? "OUTRO" : conta.FormaPagamento,
            conta.Valor,
            conta.Comprovante,
            motivo,
            usuario,
            movimentoOrigemId);
    }

    /// <summary>
    /// Reverses the newest effective SAIDA for this conta in movimentacoes_financeiras by
    /// registering an ENTRADA on the same financial account and marking the original row ESTORNADO.
    /// </summary>
    private static void EstornarMovimentoFinanceiro(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo)
    {
        // Busca o movimento original de saída vinculado a esta conta
        long movId;
        int contaFinId;
        decimal valor;
        string descricao;
        string forma;

        // Only EFETIVADO rows are picked, so a SAIDA already marked ESTORNADO is never reversed a
        // second time.
        using (var cmd = new MySqlCommand(
            @"SELECT id, conta_financeira_id, valor, descricao, forma
                FROM movimentacoes_financeiras
                WHERE conta_pagar_id=@conta AND status='EFETIVADO' AND tipo='SAIDA'
                ORDER BY id DESC LIMIT 1 FOR UPDATE",
            conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@conta", conta.Id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return; // sem movimento original registrado — nada a estornar
            movId = Convert.ToInt64(r["id"]);
            contaFinId = Convert.ToInt32(r["conta_financeira_id"]);
            valor = Convert.ToDecimal(r["valor"]);
            descricao = r["descricao"]?.ToString() ?? conta.Descricao;
            forma = r["forma"]?.ToString() ?? conta.FormaPagamento;
        }

        // Estorno: ENTRADA na conta (devolve o saldo)
        ContaFinanceiraService.Registrar(
            conexao, transacao,
            contaId: contaFinId,
            tipo: "ENTRADA",
            natureza: "ESTORNO",
            valor: valor,
            descricao: $"ESTORNO: {descricao}",
            forma: forma,
            observacao: motivo,
            comprovante: conta.Comprovante,
            contaPagarId: conta.Id,
            movimentoOrigemId: movId);

        // Marca o movimento original como estornado
        using var upd = new MySqlCommand(
            "UPDATE movimentacoes_financeiras SET status='ESTORNADO' WHERE id=@id",
            conexao, transacao);
        // The original row is marked only after the ENTRADA is registered, and both happen in the
        // same transaction.
        upd.Parameters.AddWithValue("@id", movId);
        upd.ExecuteNonQuery();
    }

    /// <summary>
    /// Resets the conta to PENDENTE and clears its payment fields, first recalculating the amount
    /// when the conta is an employee's salary.
    /// </summary>
    private static void ReabrirConta(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        DadosConta conta,
        string motivo,
        string usuario)
    {
        // Contas de salário devem voltar ao mesmo valor calculado no fluxo
        // salarial, usando faltas/descontos vigentes da competência.
        decimal valorRestaurado = conta.Valor;
        // Stays null unless a salary is recalculated; COALESCE then keeps the existing obs.
        string? observacaoCalculo = null;
        // Recalculates only when there is an employee, a positive base salary and a non-blank
        // competence; otherwise the paid amount, e.g. 1500.00, is written back unchanged.
        if (conta.FuncionarioId > 0 && conta.SalarioBase > 0m &&
            !string.IsNullOrWhiteSpace(conta.CompetenciaFuncionario))
        {
            string competencia = SalarioFuncionarioService
                .CompetenciaFuncionario(conta.CompetenciaFuncionario);
            SalarioFuncionarioService.CalculoSalario calculo = SalarioFuncionarioService
                .CalcularSalario(
                    conexao,
                    transacao,
                    conta.FuncionarioId,
                    conta.SalarioBase,
                    competencia,
                    DateTime.Today);
            valorRestaurado = calculo.ValorLiquido;
            observacaoCalculo = SalarioFuncionarioService
                .DescreverCalculo(competencia, calculo);
        }

        // Clearing funcionario_pagamento_id unlinks the conta from the reversed payment, so
        // ObterContaPagarDoPagamentoFuncionario no longer returns it for that payment.
        using var comando = new MySqlCommand(@"
UPDATE contas_pagar
SET status = 'PENDENTE',
    valor = @valor,
    obs = COALESCE(@obs_calculo, obs),
    data_pagamento = NULL,
    local_pagamento = NULL,
    forma_pagamento = NULL,
    origem_recurso = NULL,
    obs_pagamento = NULL,
    comprovante_pagamento = NULL,
    usuario_baixa = NULL,
    caixa_baixa_id = NULL,
    funcionario_pagamento_id = NULL
WHERE id = @id
  AND UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA')",
            conexao,
            transacao);
        comando.Parameters.AddWithValue("@valor", valorRestaurado);
        comando.Parameters.AddWithValue(
            "@obs_calculo",
            (object?)observacaoCalculo ?? DBNull.Value);
        comando.Parameters.AddWithValue("@id", conta.Id);
        // Zero affected rows means the status is no longer PAGO or PAGA; the exception makes
        // EstornarConta roll back every step.
        if (comando.ExecuteNonQuery() == 0)
            throw new InvalidOperationException(
                "A conta foi alterada por outra operação antes do estorno.");
    }
}
