/*
 * Builds monthly salary payables in contas_pagar and settles them against the employee ledger in
 * funcionario_financeiro. GerarCompetenciaMensal upserts one payable per eligible employee, whose
 * amount is the net value from CalcularSalario: base salary plus the month's earnings, minus
 * ledger discounts and the deductions FolhaPagamentoService computes from the employee's
 * configuration. RegistrarPagamento writes a PAGAMENTO entry, links and closes the month's open
 * entries, stores the calculation snapshot and marks the month closed.
 * ReconciliarContasPagasSemVinculo links paid salary payables that have no payment, creating the
 * payment when missing. Months are "yyyy-MM" in contas_pagar and "MM/yyyy" in the ledger, and
 * CompetenciaFuncionario converts between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class SalarioFuncionarioService
{
    /// <summary>
    /// One row from ObterFuncionarios; DiaPagamento is already limited to 1–31 by that query.
    /// </summary>
    private sealed record FuncionarioSalario(int Id, string Nome, decimal Salario, int DiaPagamento);

    /// <summary>
    /// One paid salary payable with no linked ledger payment, as read by
    /// ObterContasPagasSemVinculo; CompetenciaConta is in "yyyy-MM" form and CaixaId is null when
    /// the payable has no cash register id.
    /// </summary>
    private sealed record ContaSalarioPagaSemVinculo(
        int IdConta,
        int FuncionarioId,
        decimal SalarioBase,
        string CompetenciaConta,
        DateTime DataPagamento,
        string FormaPagamento,
        string Usuario,
        int? CaixaId);

    /// <summary>
    /// Result of CalcularSalario. Fgts, InssPatronal and RatFap are carried for reporting but are
    /// not subtracted from ValorLiquido. ValorLiquido is rounded to cents and floored at zero, so
    /// it can differ from SalarioBase + Proventos - TotalDescontos.
    /// </summary>
    public sealed record CalculoSalario(
        decimal SalarioBase,
        decimal Proventos,
        decimal Vales,
        decimal OutrosDescontos,
        decimal Inss,
        decimal Irrf,
        decimal Pensao,
        decimal ValeTransporte,
        decimal PlanoSaude,
        decimal PlanoOdonto,
        decimal ValeAlimentacao,
        decimal Consignado,
        decimal Fgts,
        decimal InssPatronal,
        decimal RatFap,
        decimal ValorLiquido)
    {
        /// <summary>
        /// These four amounts are the ones DescreverCalculo folds into its "outros descontos"
        /// figure.
        /// </summary>
        public decimal DescontosFacultativos => PlanoSaude + PlanoOdonto + ValeAlimentacao + Consignado;
        /// <summary>
        /// Same set of deductions that CalcularSalario subtracts, but taken before the rounding and
        /// zero floor applied to ValorLiquido.
        /// </summary>
        public decimal TotalDescontos => Vales + OutrosDescontos + Inss + Irrf + Pensao + ValeTransporte + DescontosFacultativos;
    }

    /// <summary>
    /// Upserts the salary payable for the referencia month for every eligible employee, or for one
    /// employee, all inside a single transaction. Returns how many employees' statements reported
    /// at least one affected row. A payable already marked PAGO or PAGA keeps its amounts and only
    /// gets origem rewritten.
    /// </summary>
    public static int GerarCompetenciaMensal(
        MySqlConnection conexao,
        int? funcionarioId = null,
        DateTime? referencia = null)
    {
        // A null referencia means today. The time part is dropped so that only year and month
        // matter below.
        var baseData = (referencia ?? DateTime.Today).Date;
        var funcionarios = ObterFuncionarios(conexao, funcionarioId);
        // No eligible employees means no transaction is opened and nothing is written.
        if (funcionarios.Count == 0) return 0;

        var geradas = 0;
        // One transaction for all employees: a failure for any employee rolls back the rows
        // already written for the others.
        using var transacao = conexao.BeginTransaction();
        try
        {
            foreach (var funcionario in funcionarios)
            {
                // Clamps the payment day to the month length. For example, DiaPagamento 31 in
                // February 2024 gives Math.Min(31, 29) = 29, so the due date is 2024-02-29.
                var dataVencimento = new DateTime(
                    baseData.Year,
                    baseData.Month,
                    Math.Min(funcionario.DiaPagamento, DateTime.DaysInMonth(baseData.Year, baseData.Month)));
                // For February 2024 this gives "2024-02" for the payable and "02/2024" for the
                // ledger. The second form matches the ledger's competencia text and its
                // DATE_FORMAT '%m/%Y' fallback.
                var competenciaConta = baseData.ToString("yyyy-MM");
                var competenciaFuncionario = baseData.ToString("MM/yyyy");
                var descricao = "SALARIO - " + funcionario.Nome.Trim().ToUpperInvariant() + " - " + competenciaFuncionario;

                // The due date doubles as the vale cut-off, so vales dated after the due date are
                // not deducted from this payable.
                var calculo = CalcularSalario(
                    conexao,
                    transacao,
                    funcionario.Id,
                    funcionario.Salario,
                    competenciaFuncionario,
                    dataVencimento);

                // On a unique-key conflict, each amount or text column keeps its stored value when
                // the existing status trims and uppercases to PAGO or PAGA, and otherwise takes
                // the new value. The IFNULL guard treats a null status as not paid.
                using var cmd = new MySqlCommand(@"
INSERT INTO contas_pagar
    (descricao, fornecedor_id, numero_nota, parcela, data_emissao, data_vencimento,
     valor, status, obs, origem, funcionario_id, competencia_funcionario)
VALUES
    (@descricao, NULL, @numero_nota, '1/1', CURDATE(), @vencimento,
     @valor, 'PENDENTE', @obs, 'SALARIO_FUNCIONARIO', @funcionario_id, @competencia)
ON DUPLICATE KEY UPDATE
    descricao = IF(UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA'), descricao, VALUES(descricao)),
    numero_nota = IF(UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA'), numero_nota, VALUES(numero_nota)),
    data_vencimento = IF(UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA'), data_vencimento, VALUES(data_vencimento)),
    valor = IF(UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA'), valor, VALUES(valor)),
    obs = IF(UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA'), obs, VALUES(obs)),
    origem = VALUES(origem)", conexao, transacao);
                cmd.Parameters.AddWithValue("@descricao", descricao);
                // Example: employee 15 in February 2024 gets "SAL-15-202402".
                cmd.Parameters.AddWithValue("@numero_nota", $"SAL-{funcionario.Id}-{baseData:yyyyMM}");
                cmd.Parameters.AddWithValue("@vencimento", dataVencimento);
                cmd.Parameters.AddWithValue("@valor", calculo.ValorLiquido);
                cmd.Parameters.AddWithValue("@obs", DescreverCalculo(competenciaFuncionario, calculo));
                cmd.Parameters.AddWithValue("@funcionario_id", funcionario.Id);
                cmd.Parameters.AddWithValue("@competencia", competenciaConta);
                // Rows are counted here but only made permanent by the commit below.
                if (cmd.ExecuteNonQuery() > 0) geradas++;
            }

            transacao.Commit();
            return geradas;
        }
        catch
        {
            // Rolls back every employee in this run before the exception is rethrown.
            transacao.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Runs GerarCompetenciaMensal twice, in two separate transactions. If the second month fails,
    /// the first month's rows stay committed. Example: referencia 2024-01-31 plus one month gives
    /// 2024-02-29, so January and February are generated.
    /// </summary>
    public static int GerarCompetenciasAtualEProxima(
        MySqlConnection conexao,
        int? funcionarioId = null,
        DateTime? referencia = null)
    {
        var baseData = (referencia ?? DateTime.Today).Date;
        return GerarCompetenciaMensal(conexao, funcionarioId, baseData)
             + GerarCompetenciaMensal(conexao, funcionarioId, baseData.AddMonths(1));
    }

    /// <summary>
    /// Computes net pay for one employee and month inside the caller's transaction. It sums ledger
    /// entries by category, loads the payroll configuration, asks FolhaPagamentoService for the
    /// statutory and optional deductions, and subtracts those deductions together with vales and
    /// other discounts.
    /// </summary>
    public static CalculoSalario CalcularSalario(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int funcionarioId,
        decimal salarioBase,
        string competenciaFuncionario,
        DateTime dataLimiteVales)
    {
        // An aggregate without GROUP BY always returns one row, and COALESCE turns empty sums into
        // 0, so these zeros are only a safety default.
        decimal proventos = 0, vales = 0, outros = 0;
        // Proventos and outros_descontos take every non-reversed entry of the month, but vales
        // only count open or effective entries dated up to @data_limite. An entry with an explicit
        // competencia is matched by it; an empty competencia falls back to the month of
        // data_movimento.
        const string sqlMovimentos = @"
SELECT
    COALESCE(SUM(CASE
        WHEN UPPER(TRIM(tipo)) IN ('COMISSAO', 'HORA EXTRA', 'ADICIONAL', 'BENEFICIO', 'OUTRO PROVENTO')
             AND UPPER(TRIM(IFNULL(status, ''))) <> 'ESTORNADO'
             AND (TRIM(IFNULL(competencia, '')) = @competencia
                  OR (TRIM(IFNULL(competencia, '')) = ''
                      AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
        THEN valor ELSE 0 END), 0) AS proventos,
    COALESCE(SUM(CASE
         WHEN UPPER(TRIM(tipo)) = 'VALE'
              AND UPPER(TRIM(IFNULL(status, ''))) IN ('ABERTO', 'EFETIVADO')
              AND data_movimento <= @data_limite
              AND (TRIM(IFNULL(competencia, '')) = @competencia
                   OR (TRIM(IFNULL(competencia, '')) = ''
                       AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
         THEN valor
         WHEN UPPER(TRIM(tipo)) = 'DESCONTO VALE'
              AND UPPER(TRIM(IFNULL(status, ''))) IN ('ABERTO', 'EFETIVADO')
              AND data_movimento <= @data_limite
              AND (TRIM(IFNULL(competencia, '')) = @competencia
                   OR (TRIM(IFNULL(competencia, '')) = ''
                       AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
         THEN -valor
         WHEN UPPER(TRIM(tipo)) = 'AJUSTE'
              AND UPPER(TRIM(IFNULL(status, ''))) IN ('ABERTO', 'EFETIVADO')
              AND data_movimento <= @data_limite
              AND (TRIM(IFNULL(competencia, '')) = @competencia
                   OR (TRIM(IFNULL(competencia, '')) = ''
                       AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
         THEN valor
        ELSE 0 END), 0) AS vales,
    COALESCE(SUM(CASE
        WHEN UPPER(TRIM(tipo)) IN ('FALTA', 'ATRASO', 'OUTRO DESCONTO')
             AND UPPER(TRIM(IFNULL(status, ''))) <> 'ESTORNADO'
             AND (TRIM(IFNULL(competencia, '')) = @competencia
                  OR (TRIM(IFNULL(competencia, '')) = ''
                      AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
        THEN valor ELSE 0 END), 0) AS outros_descontos
FROM funcionario_financeiro
WHERE id_funcionario = @funcionario_id";
        // Within vales, DESCONTO VALE subtracts and AJUSTE adds. For example, VALE 200 and
        // DESCONTO VALE 50 give vales = 150. A negative net value here raises the net pay.
        using (var cmd = new MySqlCommand(sqlMovimentos, conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
            cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
            // The time part is stripped, so the cut-off is compared as a bare date.
            cmd.Parameters.AddWithValue("@data_limite", dataLimiteVales.Date);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                proventos = reader["proventos"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["proventos"]);
                vales = reader["vales"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["vales"]);
                outros = reader["outros_descontos"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["outros_descontos"]);
            }
        }

        // Throws when the employee row does not exist, which aborts the caller's transaction path.
        var configuracao = ObterConfiguracao(conexao, transacao, funcionarioId);
        // Only the base salary and earnings are passed, so vales and other discounts play no part
        // in the deductions computed there.
        var folha = FolhaPagamentoService.Calcular(salarioBase, proventos, configuracao);
        // Example: base 2000, proventos 300, vales 150, outros 50, INSS 180 and all other
        // deductions 0 give 2000 + 300 - 150 - 50 - 180 = 1920. FGTS and the employer charges are
        // left out.
        var total = salarioBase + proventos - vales - outros - folha.Inss - folha.Irrf - folha.Pensao
                    - folha.ValeTransporte - folha.PlanoSaude - folha.PlanoOdonto - folha.ValeAlimentacao
                    - folha.Consignado;
        // A negative total becomes 0. Half cents round away from zero, so 1920.455 becomes
        // 1920.46.
        return new CalculoSalario(
            salarioBase,
            proventos,
            vales,
            outros,
            folha.Inss,
            folha.Irrf,
            folha.Pensao,
            folha.ValeTransporte,
            folha.PlanoSaude,
            folha.PlanoOdonto,
            folha.ValeAlimentacao,
            folha.Consignado,
            folha.Fgts,
            folha.InssPatronal,
            folha.RatFap,
            Math.Round(Math.Max(0, total), 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Settles one employee's month inside the caller's transaction. It refuses a second PAGO
    /// payment, inserts the payment entry, links and closes the open entries, optionally stores the
    /// snapshot and marks the month closed. Returns the new payment id. Every step uses the same
    /// transaction, so a rollback undoes all of them.
    /// </summary>
    public static long RegistrarPagamento(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int funcionarioId,
        string competenciaFuncionario,
        DateTime dataPagamento,
        decimal valor,
        string formaPagamento,
        string usuario,
        CalculoSalario? calculo = null)
    {
        long idPagamento;
        // FOR UPDATE locks any matching payment row until the transaction ends. The competencia
        // filter matches an explicit value first and falls back to the month of data_movimento
        // when competencia is empty.
        using (var cmd = new MySqlCommand(@"
SELECT id
FROM funcionario_financeiro
WHERE id_funcionario = @funcionario_id
  AND UPPER(TRIM(tipo)) = 'PAGAMENTO'
  AND UPPER(TRIM(status)) = 'PAGO'
  AND (TRIM(IFNULL(competencia, '')) = @competencia
       OR (TRIM(IFNULL(competencia, '')) = ''
           AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
LIMIT 1
FOR UPDATE", conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
            cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
            // ExecuteScalar returns null when no row matched; any existing PAGO payment for the
            // month aborts with an exception.
            if (cmd.ExecuteScalar() != null)
                throw new InvalidOperationException("O funcionario ja possui pagamento na competencia " + competenciaFuncionario + ".");
        }

        // Status PAGO is what the duplicate check above and ObterPagamentoExistente look for.
        using (var cmd = new MySqlCommand(@"
INSERT INTO funcionario_financeiro
    (id_funcionario, tipo, descricao, valor, data_movimento, competencia,
     forma_pagamento, status, usuario, observacao)
VALUES
    (@funcionario_id, 'PAGAMENTO', 'PAGAMENTO MENSAL VIA CONTAS A PAGAR', @valor,
     @data_pagamento, @competencia, @forma, 'PAGO', @usuario,
     'Baixa integrada pelo modulo Contas a Pagar')", conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
            cmd.Parameters.AddWithValue("@valor", valor);
            cmd.Parameters.AddWithValue("@data_pagamento", dataPagamento.Date);
            cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
            cmd.Parameters.AddWithValue("@forma", formaPagamento);
            cmd.Parameters.AddWithValue("@usuario", usuario);
            cmd.ExecuteNonQuery();
            // This id becomes id_pagamento_baixa on every entry closed below and the key of the
            // closure record.
            idPagamento = cmd.LastInsertedId;
        }

        // Closes the vale-type entries: VALE becomes DESCONTADO, while DESCONTO VALE and AJUSTE
        // become FECHADO. The payment date is the cut-off here. CalcularSalario used its own
        // dataLimiteVales, so the closed set matches the summed set only when both dates are the
        // same.
        using (var cmd = new MySqlCommand(@"
UPDATE funcionario_financeiro
SET status = CASE
        WHEN UPPER(TRIM(tipo)) = 'VALE' THEN 'DESCONTADO'
        ELSE 'FECHADO'
    END,
    id_pagamento_baixa = @id_pagamento,
    data_baixa = NOW(), usuario_baixa = @usuario
WHERE id_funcionario = @funcionario_id
  AND UPPER(TRIM(tipo)) IN ('VALE', 'DESCONTO VALE', 'AJUSTE')
  AND UPPER(TRIM(status)) IN ('ABERTO', 'EFETIVADO')
  AND data_movimento <= @data_pagamento
  AND (TRIM(IFNULL(competencia, '')) = @competencia
       OR (TRIM(IFNULL(competencia, '')) = ''
           AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))", conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
            cmd.Parameters.AddWithValue("@usuario", usuario);
            cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
            cmd.Parameters.AddWithValue("@data_pagamento", dataPagamento.Date);
            cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
            cmd.ExecuteNonQuery();
        }

        // Closes open earnings and discount entries of the month regardless of date, skipping rows
        // already linked to a payment. Entries in statuses other than ABERTO or EFETIVADO stay as
        // they are, even though CalcularSalario summed every non-reversed one.
        using (var cmd = new MySqlCommand(@"
UPDATE funcionario_financeiro
SET status = 'FECHADO', id_pagamento_baixa = @id_pagamento,
    data_baixa = NOW(), usuario_baixa = @usuario
WHERE id_funcionario = @funcionario_id
  AND id <> @id_pagamento
  AND id_pagamento_baixa IS NULL
  AND UPPER(TRIM(status)) IN ('ABERTO', 'EFETIVADO')
  AND UPPER(TRIM(tipo)) IN
      ('COMISSAO', 'HORA EXTRA', 'ADICIONAL', 'BENEFICIO', 'OUTRO PROVENTO',
       'FALTA', 'ATRASO', 'OUTRO DESCONTO')
  AND (TRIM(IFNULL(competencia, '')) = @competencia
       OR (TRIM(IFNULL(competencia, '')) = ''
           AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))", conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
            cmd.Parameters.AddWithValue("@usuario", usuario);
            cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
            cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
            cmd.ExecuteNonQuery();
        }

        // Without a calculation, no snapshot is stored and EncargosFolhaService is not called.
        if (calculo != null)
            RegistrarMemoriaCalculo(conexao, transacao, idPagamento, funcionarioId, competenciaFuncionario, calculo);

        // An existing closure row for the month, for example a reopened one, is closed again with
        // the new payment id, and its reopening fields are cleared.
        using (var cmd = new MySqlCommand(@"
INSERT INTO funcionario_competencia_fechada
    (id_funcionario, competencia, id_pagamento, status, data_fechamento, usuario_fechamento,
     data_reabertura, usuario_reabertura, motivo_reabertura)
VALUES
    (@funcionario_id, @competencia, @id_pagamento, 'FECHADA', NOW(), @usuario, NULL, NULL, NULL)
ON DUPLICATE KEY UPDATE
    id_pagamento = VALUES(id_pagamento), status = 'FECHADA', data_fechamento = NOW(),
    usuario_fechamento = VALUES(usuario_fechamento), data_reabertura = NULL,
    usuario_reabertura = NULL, motivo_reabertura = NULL", conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
            cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
            cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
            cmd.Parameters.AddWithValue("@usuario", usuario);
            cmd.ExecuteNonQuery();
        }

        return idPagamento;
    }

    /// <summary>
    /// Loads the employee's payroll settings and applies a default to each null column. Throws if
    /// the employee row is missing.
    /// </summary>
    private static FolhaPagamentoService.Configuracao ObterConfiguracao(
        MySqlConnection conexao, MySqlTransaction transacao, int funcionarioId)
    {
        using var colunaCmd = new MySqlCommand(@"
SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = 'funcionarios'
  AND COLUMN_NAME = 'descontar_inss'", conexao, transacao);
        // Checks whether the descontar_inss column exists in this schema.
        bool possuiFlagInss = Convert.ToInt32(colunaCmd.ExecuteScalar()) > 0;
        // When the column is absent, a NULL alias keeps the reader's column name the same, so the
        // null-default rule below applies.
        string colunaInss = possuiFlagInss ? "descontar_inss" : "NULL AS descontar_inss";

        using var cmd = new MySqlCommand(@"
SELECT dependentes_irrf, " + colunaInss + @", periodicidade_pagamento, usar_desconto_simplificado_irrf,
       pensao_ativa, pensao_percentual, pensao_valor,
       usa_vale_transporte, valor_vale_transporte, percentual_vale_transporte,
       plano_saude_autorizado, plano_saude_valor,
       plano_odonto_autorizado, plano_odonto_valor,
       vale_alimentacao_autorizado, vale_alimentacao_valor,
       consignado_autorizado, consignado_valor,
       fgts_percentual, inss_patronal_percentual, rat_fap_percentual
FROM funcionarios WHERE id = @id", conexao, transacao);
        cmd.Parameters.AddWithValue("@id", funcionarioId);
        using var leitor = cmd.ExecuteReader();
        // Thrown inside the caller's transaction, so the whole payroll operation fails.
        if (!leitor.Read()) throw new InvalidOperationException("Funcionario nao encontrado para calculo da folha.");
        // Arguments are positional and must follow the Configuracao constructor order. Null
        // defaults: descontar_inss is true unless periodicidade_pagamento is "AVULSO"
        // (case-insensitive), the simplified IRRF deduction is true, and the authorization flags
        // are false. The transport percentage defaults to 6, FGTS to 8, employer INSS to 20, and
        // every other amount or percentage to 0.
        return new FolhaPagamentoService.Configuracao(
            leitor["dependentes_irrf"] == DBNull.Value ? 0 : Convert.ToInt32(leitor["dependentes_irrf"]),
            leitor["descontar_inss"] == DBNull.Value ? !string.Equals(leitor["periodicidade_pagamento"]?.ToString(), "AVULSO", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(leitor["descontar_inss"]),
            leitor["usar_desconto_simplificado_irrf"] == DBNull.Value ? true : Convert.ToBoolean(leitor["usar_desconto_simplificado_irrf"]),
            leitor["pensao_ativa"] != DBNull.Value && Convert.ToBoolean(leitor["pensao_ativa"]),
            leitor["pensao_percentual"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["pensao_percentual"]),
            leitor["pensao_valor"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["pensao_valor"]),
            leitor["usa_vale_transporte"] != DBNull.Value && Convert.ToBoolean(leitor["usa_vale_transporte"]),
            leitor["valor_vale_transporte"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["valor_vale_transporte"]),
            leitor["percentual_vale_transporte"] == DBNull.Value ? 6 : Convert.ToDecimal(leitor["percentual_vale_transporte"]),
            leitor["plano_saude_autorizado"] != DBNull.Value && Convert.ToBoolean(leitor["plano_saude_autorizado"]),
            leitor["plano_saude_valor"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["plano_saude_valor"]),
            leitor["plano_odonto_autorizado"] != DBNull.Value && Convert.ToBoolean(leitor["plano_odonto_autorizado"]),
            leitor["plano_odonto_valor"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["plano_odonto_valor"]),
            leitor["vale_alimentacao_autorizado"] != DBNull.Value && Convert.ToBoolean(leitor["vale_alimentacao_autorizado"]),
            leitor["vale_alimentacao_valor"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["vale_alimentacao_valor"]),
            leitor["consignado_autorizado"] != DBNull.Value && Convert.ToBoolean(leitor["consignado_autorizado"]),
            leitor["consignado_valor"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["consignado_valor"]),
            leitor["fgts_percentual"] == DBNull.Value ? 8 : Convert.ToDecimal(leitor["fgts_percentual"]),
            leitor["inss_patronal_percentual"] == DBNull.Value ? 20 : Convert.ToDecimal(leitor["inss_patronal_percentual"]),
            leitor["rat_fap_percentual"] == DBNull.Value ? 0 : Convert.ToDecimal(leitor["rat_fap_percentual"]));
    }

    /// <summary>
    /// Stores the calculation snapshot for a payment. On a key conflict only id_pagamento is
    /// updated, so the amounts first stored are kept.
    /// </summary>
    public static void RegistrarMemoriaCalculo(
        MySqlConnection conexao, MySqlTransaction transacao, long idPagamento, int funcionarioId,
        string competencia, CalculoSalario c)
    {
        using var cmd = new MySqlCommand(@"
INSERT INTO funcionario_folha_calculo
    (id_pagamento, id_funcionario, competencia, salario_base, proventos, inss, irrf, pensao,
     vale_transporte, vales, outros_descontos, plano_saude, plano_odonto, vale_alimentacao,
     consignado, fgts, inss_patronal, rat_fap, valor_liquido)
VALUES
    (@id_pagamento, @id_funcionario, @competencia, @salario_base, @proventos, @inss, @irrf, @pensao,
     @vale_transporte, @vales, @outros_descontos, @plano_saude, @plano_odonto, @vale_alimentacao,
     @consignado, @fgts, @inss_patronal, @rat_fap, @valor_liquido)
ON DUPLICATE KEY UPDATE id_pagamento = VALUES(id_pagamento)", conexao, transacao);
        cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
        cmd.Parameters.AddWithValue("@id_funcionario", funcionarioId);
        cmd.Parameters.AddWithValue("@competencia", competencia);
        cmd.Parameters.AddWithValue("@salario_base", c.SalarioBase);
        cmd.Parameters.AddWithValue("@proventos", c.Proventos);
        cmd.Parameters.AddWithValue("@inss", c.Inss);
        cmd.Parameters.AddWithValue("@irrf", c.Irrf);
        cmd.Parameters.AddWithValue("@pensao", c.Pensao);
        cmd.Parameters.AddWithValue("@vale_transporte", c.ValeTransporte);
        cmd.Parameters.AddWithValue("@vales", c.Vales);
        cmd.Parameters.AddWithValue("@outros_descontos", c.OutrosDescontos);
        cmd.Parameters.AddWithValue("@plano_saude", c.PlanoSaude);
        cmd.Parameters.AddWithValue("@plano_odonto", c.PlanoOdonto);
        cmd.Parameters.AddWithValue("@vale_alimentacao", c.ValeAlimentacao);
        cmd.Parameters.AddWithValue("@consignado", c.Consignado);
        cmd.Parameters.AddWithValue("@fgts", c.Fgts);
        cmd.Parameters.AddWithValue("@inss_patronal", c.InssPatronal);
        cmd.Parameters.AddWithValue("@rat_fap", c.RatFap);
        cmd.Parameters.AddWithValue("@valor_liquido", c.ValorLiquido);
        cmd.ExecuteNonQuery();
        // Only an "MM/yyyy"-shaped value, seven characters with a slash at index 2, triggers the
        // charges update, and it runs in the same transaction. "2024-02" has a digit at index 2
        // and is skipped.
        if (competencia.Length == 7 && competencia[2] == '/')
            EncargosFolhaService.AtualizarCompetencia(conexao, transacao, competencia);
    }

    /// <summary>
    /// Links paid salary payables that have no ledger payment. The list is read outside any
    /// transaction, and each payable then gets its own transaction. Returns how many payables were
    /// linked. An exception rolls back only the current payable and is rethrown; earlier commits
    /// stay.
    /// </summary>
    public static int ReconciliarContasPagasSemVinculo(MySqlConnection conexao)
    {
        var pendentes = ObterContasPagasSemVinculo(conexao);
        var recuperadas = 0;

        foreach (var pendente in pendentes)
        {
            using var transacao = conexao.BeginTransaction();
            try
            {
                // Example: "2024-02" becomes "02/2024".
                var competenciaFuncionario = CompetenciaFuncionario(pendente.CompetenciaConta);
                // The newest existing PAGO payment is reused. In that case the payable is only
                // linked and its amount and obs stay unchanged.
                var idPagamento = ObterPagamentoExistente(
                    conexao,
                    transacao,
                    pendente.FuncionarioId,
                    competenciaFuncionario);
                CalculoSalario? calculo = null;

                if (idPagamento == 0)
                {
                    // The payable's payment date is the vale cut-off here, the same date
                    // RegistrarPagamento uses to close the vales.
                    calculo = CalcularSalario(
                        conexao,
                        transacao,
                        pendente.FuncionarioId,
                        pendente.SalarioBase,
                        competenciaFuncionario,
                        pendente.DataPagamento);

                    // A zero net value writes nothing, so the payable stays unlinked and is picked
                    // up again on the next run.
                    if (calculo.ValorLiquido <= 0)
                    {
                        transacao.Rollback();
                        continue;
                    }

                    idPagamento = RegistrarPagamento(
                        conexao,
                        transacao,
                        pendente.FuncionarioId,
                        competenciaFuncionario,
                        pendente.DataPagamento,
                        calculo.ValorLiquido,
                        pendente.FormaPagamento,
                        pendente.Usuario,
                        calculo);
                }

                // The IS NULL guard stops a second link. When another process linked the payable
                // first, zero rows change and the rollback below also undoes the payment just
                // registered.
                using var cmdConta = new MySqlCommand(
                    calculo == null
                        ? @"
UPDATE contas_pagar
SET funcionario_pagamento_id = @id_pagamento
WHERE id = @id_conta
  AND funcionario_pagamento_id IS NULL"
                        : @"
UPDATE contas_pagar
SET funcionario_pagamento_id = @id_pagamento,
    valor = @valor,
    obs = @obs
WHERE id = @id_conta
  AND funcionario_pagamento_id IS NULL", conexao, transacao);
                cmdConta.Parameters.AddWithValue("@id_pagamento", idPagamento);
                cmdConta.Parameters.AddWithValue("@id_conta", pendente.IdConta);
                if (calculo != null)
                {
                    cmdConta.Parameters.AddWithValue("@valor", calculo.ValorLiquido);
                    cmdConta.Parameters.AddWithValue("@obs", DescreverCalculo(competenciaFuncionario, calculo));
                }
                if (cmdConta.ExecuteNonQuery() == 0)
                {
                    transacao.Rollback();
                    continue;
                }

                // When a payment was newly calculated and the payable records a cash register, the
                // matching cash movement takes the recomputed amount. Example: payable 42 matches
                // descriptions starting with "Pagamento conta #42:"; the colon keeps #420 from
                // matching.
                if (calculo != null && pendente.CaixaId.HasValue)
                {
                    using var cmdDiferenca = new MySqlCommand(
                        @"
UPDATE movimentacoes
SET valor = @valor
WHERE origem = 'CONTA_PAGAR'
  AND id_caixa = @id_caixa
  AND descricao LIKE @conta", conexao, transacao);
                    cmdDiferenca.Parameters.AddWithValue("@valor", calculo.ValorLiquido);
                    cmdDiferenca.Parameters.AddWithValue("@id_caixa", pendente.CaixaId.Value);
                    cmdDiferenca.Parameters.AddWithValue("@conta", $"Pagamento conta #{pendente.IdConta}:%");
                    cmdDiferenca.ExecuteNonQuery();
                }

                // Only a committed payable counts as recovered.
                transacao.Commit();
                recuperadas++;
            }
            catch
            {
                transacao.Rollback();
                throw;
            }
        }

        return recuperadas;
    }

    /// <summary>
    /// Converts "yyyy-MM" to "MM/yyyy", for example "2024-02" to "02/2024". Text that does not
    /// parse, such as an already converted "02/2024", is returned unchanged.
    /// </summary>
    public static string CompetenciaFuncionario(string competenciaConta)
    {
        return DateTime.TryParseExact(
            competenciaConta,
            "yyyy-MM",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var dataCompetencia)
            ? dataCompetencia.ToString("MM/yyyy")
            : competenciaConta;
    }

    /// <summary>
    /// Uses the same payment filter as the duplicate check in RegistrarPagamento, but returns the
    /// newest id or 0 when there is none, and locks that row for the transaction.
    /// </summary>
    private static long ObterPagamentoExistente(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int funcionarioId,
        string competenciaFuncionario)
    {
        using var cmd = new MySqlCommand(@"
SELECT id
FROM funcionario_financeiro
WHERE id_funcionario = @funcionario_id
  AND UPPER(TRIM(tipo)) = 'PAGAMENTO'
  AND UPPER(TRIM(status)) = 'PAGO'
  AND (TRIM(IFNULL(competencia, '')) = @competencia
       OR (TRIM(IFNULL(competencia, '')) = ''
           AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
ORDER BY id DESC
LIMIT 1
FOR UPDATE", conexao, transacao);
        cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId);
        cmd.Parameters.AddWithValue("@competencia", competenciaFuncionario);
        var resultado = cmd.ExecuteScalar();
        return resultado == null || resultado == DBNull.Value
            ? 0L
            : Convert.ToInt64(resultado);
    }

    /// <summary>
    /// Selects salary payables marked PAGO or PAGA that have an employee and a non-empty month but
    /// no linked payment, in id order. The salario_base comes from the employee's current record,
    /// not from the payable. A null payment date falls back to the due date and then to today, a
    /// blank payment method to DINHEIRO, and a null user to an empty string.
    /// </summary>
    private static List<ContaSalarioPagaSemVinculo> ObterContasPagasSemVinculo(MySqlConnection conexao)
    {
        var lista = new List<ContaSalarioPagaSemVinculo>();
        const string sql = @"
SELECT cp.id, cp.funcionario_id, f.salario_base, cp.competencia_funcionario,
       COALESCE(cp.data_pagamento, cp.data_vencimento, CURDATE()) AS data_pagamento,
       COALESCE(NULLIF(TRIM(cp.forma_pagamento), ''), 'DINHEIRO') AS forma_pagamento,
       COALESCE(cp.usuario_baixa, '') AS usuario_baixa,
       cp.caixa_baixa_id
FROM contas_pagar cp
JOIN funcionarios f ON f.id = cp.funcionario_id
WHERE cp.origem = 'SALARIO_FUNCIONARIO'
  AND UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA')
  AND cp.funcionario_pagamento_id IS NULL
  AND cp.funcionario_id IS NOT NULL
  AND TRIM(IFNULL(cp.competencia_funcionario, '')) <> ''
ORDER BY cp.id";
        using var cmd = new MySqlCommand(sql, conexao);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new ContaSalarioPagaSemVinculo(
                Convert.ToInt32(reader["id"]),
                Convert.ToInt32(reader["funcionario_id"]),
                Convert.ToDecimal(reader["salario_base"]),
                reader["competencia_funcionario"]?.ToString() ?? string.Empty,
                Convert.ToDateTime(reader["data_pagamento"]),
                reader["forma_pagamento"]?.ToString() ?? "DINHEIRO",
                reader["usuario_baixa"]?.ToString() ?? string.Empty,
                reader["caixa_baixa_id"] == DBNull.Value
                    ? null
                    : Convert.ToInt32(reader["caixa_baixa_id"])));
        }

        return lista;
    }

    /// <summary>
    /// Eligible employees are active or have a null ativo, have a positive salary, are paid MENSAL
    /// (null counts as MENSAL) and have a payment day from 1 to 31. An id restricts the result to
    /// that one employee.
    /// </summary>
    private static List<FuncionarioSalario> ObterFuncionarios(MySqlConnection conexao, int? funcionarioId)
    {
        var lista = new List<FuncionarioSalario>();
        const string sql = @"
SELECT id, nome, salario_base, dia_pagamento
FROM funcionarios
WHERE IFNULL(ativo, 1) = 1
  AND IFNULL(salario_base, 0) > 0
  AND UPPER(TRIM(IFNULL(periodicidade_pagamento, 'MENSAL'))) = 'MENSAL'
  AND dia_pagamento BETWEEN 1 AND 31
  AND (@funcionario_id IS NULL OR id = @funcionario_id)";
        using var cmd = new MySqlCommand(sql, conexao);
        // DBNull makes the "@funcionario_id IS NULL" branch true, so every eligible employee is
        // returned.
        cmd.Parameters.AddWithValue("@funcionario_id", funcionarioId.HasValue ? funcionarioId.Value : DBNull.Value);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            lista.Add(new FuncionarioSalario(
                Convert.ToInt32(reader["id"]),
                reader["nome"]?.ToString() ?? "FUNCIONARIO",
                Convert.ToDecimal(reader["salario_base"]),
                Convert.ToInt32(reader["dia_pagamento"])));
        }

        return lista;
    }

    /// <summary>
    /// Builds the obs text for a payable. N2 follows the current culture, so 1920.46 prints as
    /// "1.920,46" under pt-BR. The "outros descontos" figure adds OutrosDescontos to the four
    /// optional deductions, and FGTS is shown but not deducted.
    /// </summary>
    public static string DescreverCalculo(string competencia, CalculoSalario calculo)
    {
        return $"Competencia {competencia}. Base: R$ {calculo.SalarioBase:N2}; " +
               $"proventos: R$ {calculo.Proventos:N2}; vales: R$ {calculo.Vales:N2}; " +
               $"INSS: R$ {calculo.Inss:N2}; IRRF: R$ {calculo.Irrf:N2}; pensao: R$ {calculo.Pensao:N2}; " +
               $"VT: R$ {calculo.ValeTransporte:N2}; outros descontos: R$ {calculo.OutrosDescontos + calculo.DescontosFacultativos:N2}; " +
               $"liquido: R$ {calculo.ValorLiquido:N2}; FGTS informativo: R$ {calculo.Fgts:N2}.";
    }
}
