/*
 * Adds up payroll charges for each period, stores them in folha_encargos_competencia and links
 * each period to a payable account once an official DARF guide is entered. Only calculated payroll
 * rows whose payment is a paid PAGAMENTO are counted. AtualizarCompetencia handles one MM/yyyy
 * period inside the caller's transaction. AtualizarTodasCompetencias runs it for each well-formed
 * period in its own transaction, then syncs statuses. SalvarGuiaEGerarConta locks a period row,
 * records the guide and creates or updates the linked contas_pagar row. Listar,
 * SincronizarStatusContas and the MarcarConta methods keep the period's PAGO/PENDENTE status in
 * step with that payable account.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MySqlConnector;

namespace Pdv_2._0.Services;

public static class EncargosFolhaService
{
    /// <summary>
    /// Recomputes and upserts one period, given as "MM/yyyy". It uses the caller's connection and
    /// transaction, so nothing is stored until the caller commits. It reads the five summed
    /// components, derives the social-security total and a suggested due date, and writes them with
    /// a single insert-or-update.
    /// </summary>
    public static void AtualizarCompetencia(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        string competencia)
    {
        // The check comes first because ObterVencimentoSugerido parses the same string with
        // ParseExact, which would throw a FormatException on a malformed period. Failing here
        // gives a clearer ArgumentException instead.
        if (!CompetenciaValida(competencia))
        {
            throw new ArgumentException(
                "Competencia da folha invalida.",
                nameof(competencia));
        }

        decimal inssFuncionarios;
        decimal inssPatronal;
        decimal ratFap;
        decimal fgts;
        decimal irrf;

        // UPPER(TRIM(...)) lets tipo and status match regardless of case or stray spaces. COALESCE
        // turns the sums into 0 when a period has no qualifying rows.
        using (var cmd = new MySqlCommand(@"
SELECT COALESCE(SUM(fc.inss), 0) AS inss_funcionarios,
       COALESCE(SUM(fc.inss_patronal), 0) AS inss_patronal,
       COALESCE(SUM(fc.rat_fap), 0) AS rat_fap,
       COALESCE(SUM(fc.fgts), 0) AS fgts,
       COALESCE(SUM(fc.irrf), 0) AS irrf
FROM funcionario_folha_calculo fc
INNER JOIN funcionario_financeiro ff ON ff.id = fc.id_pagamento
WHERE fc.competencia = @competencia
  AND UPPER(TRIM(ff.tipo)) = 'PAGAMENTO'
  AND UPPER(TRIM(ff.status)) = 'PAGO'", conexao, transacao))
        {
            cmd.Parameters.AddWithValue("@competencia", competencia);
            using var leitor = cmd.ExecuteReader();
            // An aggregate query with no GROUP BY returns exactly one row, even when nothing
            // matches, so the result of Read is not checked.
            leitor.Read();
            inssFuncionarios = Valor(leitor, "inss_funcionarios");
            inssPatronal = Valor(leitor, "inss_patronal");
            ratFap = Valor(leitor, "rat_fap");
            fgts = Valor(leitor, "fgts");
            irrf = Valor(leitor, "irrf");
        }

        // The social-security total covers employee INSS, employer INSS and RAT/FAP only; FGTS and
        // IRRF are kept apart. Example: 100.005 + 200 + 15 = 315.005 becomes 315.01 with
        // AwayFromZero, where the default banker's rounding would give 315.00.
        var totalPrevidenciario = Math.Round(
            inssFuncionarios + inssPatronal + ratFap,
            2,
            MidpointRounding.AwayFromZero);
        // The suggested due date is day 20 of the month after the period.
        var vencimento = ObterVencimentoSugerido(competencia);

        // A new row starts as PENDENTE, with valor_darf equal to the calculated total. When the
        // insert hits an existing key, the components and the calculated total are refreshed. A
        // confirmed guide's valor_darf is kept, and an already set due date is kept. Status, guide
        // number and the payable link are not touched.
        using var upsert = new MySqlCommand(@"
INSERT INTO folha_encargos_competencia
    (competencia, inss_funcionarios, inss_patronal, rat_fap, fgts, irrf,
     total_previdenciario_calculado, valor_darf, vencimento_darf, status)
VALUES
    (@competencia, @inss_funcionarios, @inss_patronal, @rat_fap, @fgts, @irrf,
     @total, @total, @vencimento, 'PENDENTE')
ON DUPLICATE KEY UPDATE
    inss_funcionarios = VALUES(inss_funcionarios),
    inss_patronal = VALUES(inss_patronal),
    rat_fap = VALUES(rat_fap),
    fgts = VALUES(fgts),
    irrf = VALUES(irrf),
    total_previdenciario_calculado = VALUES(total_previdenciario_calculado),
    valor_darf = IF(guia_confirmada = 1, valor_darf, VALUES(valor_darf)),
    vencimento_darf = COALESCE(vencimento_darf, VALUES(vencimento_darf))", conexao, transacao);
        upsert.Parameters.AddWithValue("@competencia", competencia);
        upsert.Parameters.AddWithValue("@inss_funcionarios", inssFuncionarios);
        upsert.Parameters.AddWithValue("@inss_patronal", inssPatronal);
        upsert.Parameters.AddWithValue("@rat_fap", ratFap);
        upsert.Parameters.AddWithValue("@fgts", fgts);
        upsert.Parameters.AddWithValue("@irrf", irrf);
        upsert.Parameters.AddWithValue("@total", totalPrevidenciario);
        upsert.Parameters.AddWithValue("@vencimento", vencimento);
        upsert.ExecuteNonQuery();
    }

    /// <summary>
    /// Needs an open connection with no active transaction, since it begins one for each period. It
    /// returns how many periods were processed.
    /// </summary>
    public static int AtualizarTodasCompetencias(MySqlConnection conexao)
    {
        var competencias = new List<string>();
        // The REGEXP keeps only well-formed MM/yyyy values, so AtualizarCompetencia's validation
        // cannot throw for these rows. The newest periods come first.
        using (var cmd = new MySqlCommand(@"
SELECT DISTINCT fc.competencia
FROM funcionario_folha_calculo fc
INNER JOIN funcionario_financeiro ff ON ff.id = fc.id_pagamento
WHERE UPPER(TRIM(ff.tipo)) = 'PAGAMENTO'
  AND UPPER(TRIM(ff.status)) = 'PAGO'
  AND fc.competencia REGEXP '^(0[1-9]|1[0-2])/[0-9]{4}$'
ORDER BY STR_TO_DATE(CONCAT('01/', fc.competencia), '%d/%m/%Y') DESC", conexao))
        using (var leitor = cmd.ExecuteReader())
        {
            // All ids are read into a list before any update runs, because the reader has to be
            // closed before other commands can run on the same connection.
            while (leitor.Read())
            {
                competencias.Add(leitor.GetString(0));
            }
        }

        // Each period commits on its own. If one throws, the periods already done stay committed,
        // the failing transaction is disposed without a commit, and the rest are skipped.
        foreach (var competencia in competencias)
        {
            using var transacao = conexao.BeginTransaction();
            AtualizarCompetencia(conexao, transacao, competencia);
            transacao.Commit();
        }

        // Runs once after all periods, outside any transaction, so the statuses reflect the
        // payable accounts.
        SincronizarStatusContas(conexao);
        return competencias.Count;
    }

    /// <summary>
    /// Syncs statuses before reading, so situacao is current. situacao is PAGO when the linked
    /// payable's status, or the row's own status when nothing is linked, reads PAGO or PAGA.
    /// Otherwise it is AGUARDANDO GUIA when no payable is linked, and PENDENTE in every other case.
    /// IFNULL turns nullable text into empty strings for display.
    /// </summary>
    public static DataTable Listar(MySqlConnection conexao)
    {
        SincronizarStatusContas(conexao);

        using var adaptador = new MySqlDataAdapter(@"
SELECT e.id, e.competencia, e.inss_funcionarios, e.inss_patronal, e.rat_fap,
       e.fgts, e.irrf, e.total_previdenciario_calculado, e.valor_darf,
       e.vencimento_darf, IFNULL(e.numero_guia, '') AS numero_guia,
       e.guia_confirmada, e.conta_pagar_id,
       CASE
           WHEN UPPER(TRIM(IFNULL(cp.status, e.status))) IN ('PAGO', 'PAGA') THEN 'PAGO'
           WHEN e.conta_pagar_id IS NULL THEN 'AGUARDANDO GUIA'
           ELSE 'PENDENTE'
       END AS situacao,
       IFNULL(e.observacao, '') AS observacao,
       e.data_pagamento, IFNULL(e.usuario, '') AS usuario
FROM folha_encargos_competencia e
LEFT JOIN contas_pagar cp ON cp.id = e.conta_pagar_id
ORDER BY STR_TO_DATE(CONCAT('01/', e.competencia), '%d/%m/%Y') DESC", conexao);
        var tabela = new DataTable();
        adaptador.Fill(tabela);
        return tabela;
    }

    /// <summary>
    /// Saves the official guide for one period and returns the id of the linked contas_pagar row.
    /// It validates its arguments before opening its own transaction on the given connection, so
    /// that connection must not already have one. Any failure rolls back the guide data, the
    /// payable and the link together.
    /// </summary>
    public static long SalvarGuiaEGerarConta(
        MySqlConnection conexao,
        long encargoId,
        decimal valorDarf,
        DateTime vencimento,
        string numeroGuia,
        string observacao,
        string usuario)
    {
        if (encargoId <= 0)
        {
            throw new InvalidOperationException("Selecione uma competencia da folha.");
        }

        if (valorDarf <= 0)
        {
            throw new InvalidOperationException("Informe o valor oficial da guia DARF.");
        }

        using var transacao = conexao.BeginTransaction();
        try
        {
            string competencia;
            long? contaPagarId;
            string statusConta = string.Empty;
            // FOR UPDATE locks the period row, and the joined payable row, until commit, so two
            // saves of the same period run one after the other.
            using (var cmd = new MySqlCommand(@"
SELECT e.competencia, e.conta_pagar_id, IFNULL(cp.status, '') AS status_conta
FROM folha_encargos_competencia e
LEFT JOIN contas_pagar cp ON cp.id = e.conta_pagar_id
WHERE e.id = @id
LIMIT 1
FOR UPDATE", conexao, transacao))
            {
                cmd.Parameters.AddWithValue("@id", encargoId);
                using var leitor = cmd.ExecuteReader();
                if (!leitor.Read())
                {
                    throw new InvalidOperationException(
                        "Competencia de encargos nao encontrada.");
                }

                // The payable status is trimmed and upper-cased, so " paga " still counts as paid
                // in the check below.
                competencia = leitor["competencia"]?.ToString() ?? string.Empty;
                contaPagarId = leitor["conta_pagar_id"] == DBNull.Value
                    ? null
                    : Convert.ToInt64(leitor["conta_pagar_id"]);
                statusConta = leitor["status_conta"]?.ToString()
                    ?.Trim().ToUpperInvariant() ?? string.Empty;
            }

            // Once the payable is paid, the guide values are frozen.
            if (statusConta is "PAGO" or "PAGA")
            {
                throw new InvalidOperationException(
                    "A guia desta competencia ja foi paga e nao pode ser alterada.");
            }

            // Setting guia_confirmada = 1 is what makes later recalculations by
            // AtualizarCompetencia keep this valor_darf.
            using (var atualizar = new MySqlCommand(@"
UPDATE folha_encargos_competencia
SET valor_darf = @valor, vencimento_darf = @vencimento,
    numero_guia = @numero, guia_confirmada = 1,
    observacao = @observacao, usuario = @usuario, status = 'PENDENTE'
WHERE id = @id", conexao, transacao))
            {
                atualizar.Parameters.AddWithValue("@valor", valorDarf);
                atualizar.Parameters.AddWithValue("@vencimento", vencimento.Date);
                atualizar.Parameters.AddWithValue("@numero", numeroGuia.Trim());
                atualizar.Parameters.AddWithValue("@observacao", observacao.Trim());
                atualizar.Parameters.AddWithValue("@usuario", usuario);
                atualizar.Parameters.AddWithValue("@id", encargoId);
                atualizar.ExecuteNonQuery();
            }

            // The stored period is parsed only to build the fallback note number. A blank guide
            // number gives DARF- followed by year and month in yyyyMM form.
            var emissao = DateTime.ParseExact(
                "01/" + competencia,
                "dd/MM/yyyy",
                System.Globalization.CultureInfo.InvariantCulture);
            var descricao = $"DARF DCTFWEB - ENCARGOS DA FOLHA - {competencia}";
            var nota = string.IsNullOrWhiteSpace(numeroGuia)
                ? $"DARF-{emissao:yyyyMM}"
                : numeroGuia.Trim();
            var obs = $"Guia oficial DCTFWeb da competencia {competencia}. {observacao.Trim()}";
            long novaContaId;
            // An existing account is updated in place and keeps its id. The status condition in
            // the WHERE leaves a paid account untouched, in addition to the check above.
            if (contaPagarId.HasValue)
            {
                using var atualizarConta = new MySqlCommand(@"
UPDATE contas_pagar
SET descricao = @descricao, numero_nota = @nota, valor = @valor,
    data_vencimento = @vencimento, obs = @obs, origem = 'ENCARGO_FOLHA'
WHERE id = @conta_id
  AND UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA')", conexao, transacao);
                atualizarConta.Parameters.AddWithValue("@descricao", descricao);
                atualizarConta.Parameters.AddWithValue("@nota", nota);
                atualizarConta.Parameters.AddWithValue("@valor", valorDarf);
                atualizarConta.Parameters.AddWithValue("@vencimento", vencimento.Date);
                atualizarConta.Parameters.AddWithValue("@obs", obs);
                atualizarConta.Parameters.AddWithValue("@conta_id", contaPagarId.Value);
                atualizarConta.ExecuteNonQuery();
                novaContaId = contaPagarId.Value;
            }
            else
            {
                // A new payable is a single instalment ('1/1'), issued today and back-linked
                // through folha_encargo_id.
                using var inserir = new MySqlCommand(@"
INSERT INTO contas_pagar
    (descricao, fornecedor_id, numero_nota, parcela, valor, data_emissao,
     data_vencimento, status, obs, origem, folha_encargo_id)
VALUES
    (@descricao, NULL, @nota, '1/1', @valor, CURDATE(),
     @vencimento, 'PENDENTE', @obs, 'ENCARGO_FOLHA', @encargo_id)", conexao, transacao);
                inserir.Parameters.AddWithValue("@descricao", descricao);
                inserir.Parameters.AddWithValue("@nota", nota);
                inserir.Parameters.AddWithValue("@valor", valorDarf);
                inserir.Parameters.AddWithValue("@vencimento", vencimento.Date);
                inserir.Parameters.AddWithValue("@obs", obs);
                inserir.Parameters.AddWithValue("@encargo_id", encargoId);
                inserir.ExecuteNonQuery();
                novaContaId = inserir.LastInsertedId;
            }

            // The link is rewritten in both branches; when the account already existed it writes
            // the same id again.
            using (var vincular = new MySqlCommand(@"
UPDATE folha_encargos_competencia
SET conta_pagar_id = @conta_id
WHERE id = @id", conexao, transacao))
            {
                vincular.Parameters.AddWithValue("@conta_id", novaContaId);
                vincular.Parameters.AddWithValue("@id", encargoId);
                vincular.ExecuteNonQuery();
            }

            transacao.Commit();
            return novaContaId;
        }
        catch
        {
            // Undoes every write of this call before the exception goes up to the caller.
            transacao.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Marks as paid, inside the caller's transaction, every period linked to this payable id, with
    /// the current time. An unknown id changes nothing.
    /// </summary>
    public static void MarcarContaPaga(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int contaPagarId,
        string usuario)
    {
        using var cmd = new MySqlCommand(@"
UPDATE folha_encargos_competencia
SET status = 'PAGO', data_pagamento = NOW(), usuario = @usuario
WHERE conta_pagar_id = @conta_id", conexao, transacao);
        cmd.Parameters.AddWithValue("@usuario", usuario);
        cmd.Parameters.AddWithValue("@conta_id", contaPagarId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reverses MarcarContaPaga for every period linked to this payable id, clearing the payment
    /// date.
    /// </summary>
    public static void MarcarContaPendente(
        MySqlConnection conexao,
        MySqlTransaction transacao,
        int contaPagarId)
    {
        using var cmd = new MySqlCommand(@"
UPDATE folha_encargos_competencia
SET status = 'PENDENTE', data_pagamento = NULL
WHERE conta_pagar_id = @conta_id", conexao, transacao);
        cmd.Parameters.AddWithValue("@conta_id", contaPagarId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies the payable status onto each period that has a linked account; the INNER JOIN leaves
    /// unlinked periods alone. On a paid account the payment date is taken from contas_pagar, and
    /// any other status clears it. Runs without a transaction.
    /// </summary>
    private static void SincronizarStatusContas(MySqlConnection conexao)
    {
        using var cmd = new MySqlCommand(@"
UPDATE folha_encargos_competencia e
INNER JOIN contas_pagar cp ON cp.id = e.conta_pagar_id
SET e.status = CASE
        WHEN UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA') THEN 'PAGO'
        ELSE 'PENDENTE'
    END,
    e.data_pagamento = CASE
        WHEN UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA') THEN cp.data_pagamento
        ELSE NULL
    END", conexao);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Prefixes day 01 to form the first day of the period, then adds one month and 19 days. Period
    /// 12 rolls over into January of the next year through AddMonths.
    /// </summary>
    private static DateTime ObterVencimentoSugerido(string competencia)
    {
        var emissao = DateTime.ParseExact(
            "01/" + competencia,
            "dd/MM/yyyy",
            System.Globalization.CultureInfo.InvariantCulture);
        return emissao.AddMonths(1).AddDays(19);
    }

    private static bool CompetenciaValida(string competencia)
    {
        // Accepts only a two-digit month from 01 to 12 and a four-digit year after the "01/"
        // prefix. A one-digit month or month 13 fails.
        return DateTime.TryParseExact(
            "01/" + competencia,
            "dd/MM/yyyy",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out _);
    }

    private static decimal Valor(MySqlDataReader leitor, string campo)
    {
        // Turns a database NULL into 0.
        return leitor[campo] == DBNull.Value
            ? 0
            : Convert.ToDecimal(leitor[campo]);
    }
}
