/*
 * Handles the pay-period ("competencia") side of the employee form. Inside a transaction supplied
 * by the caller, it settles advance vouchers and links other ledger rows to a payment, and it
 * records or reopens a period's closed marker. Outside a transaction, it reads that marker for an
 * on-screen label. It derives period keys from a date and the pay frequency ("MM/yyyy", ISO
 * "SEMANA ww/yyyy" or "AVULSO dd/MM/yyyy"), shows them as date ranges, and keeps the movement
 * form's fields, hints and recurring-payment toggle in step. Transactional helpers expect con.con
 * already open with transacao begun, while the UI-driven methods open and close con themselves.
 * State is shared through fields such as idSelecionado, periodicidadePagamento,
 * competenciaPagamentoAtual and fechamentoCompetenciaPreparado, and flag fields stop handlers from
 * reacting to programmatic changes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        #region Vales e pagamentos

        /// <summary>
        /// Settles the selected employee's vouchers for one period. It reads and locks every
        /// matching VALE row, sums the values, then marks the same rows DESCONTADO with the payment
        /// id, time and user. It returns the row count and sum, or (0, 0) when nothing matches, in
        /// which case no UPDATE runs.
        /// </summary>
        private (int quantidade, decimal total) BaixarValesAbertosNoPagamento(
            MySqlTransaction transacao,
            long idPagamento,
            DateTime dataPagamento,
            string competencia)
        {
            int quantidade = 0;
            decimal total = 0m;

            // The SELECT and the UPDATE below share one WHERE clause and must stay identical, or
            // the count check throws. FOR UPDATE holds the rows locked until the transaction ends,
            // so another transaction cannot change them between the read and the update.
            using (MySqlCommand cmdSelecionar = new MySqlCommand(@"
SELECT id, valor
FROM funcionario_financeiro
WHERE id_funcionario = @id_funcionario
  AND UPPER(TRIM(tipo)) = 'VALE'
  AND UPPER(TRIM(status)) IN ('ABERTO', 'EFETIVADO')
  AND data_movimento <= @data_pagamento
  AND (TRIM(IFNULL(competencia, '')) = @competencia
       OR (@mensal = 1 AND TRIM(IFNULL(competencia, '')) = '' AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))
ORDER BY data_movimento, id
FOR UPDATE", con.con, transacao))
            {
                cmdSelecionar.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                cmdSelecionar.Parameters.AddWithValue("@data_pagamento", dataPagamento.Date);
                cmdSelecionar.Parameters.AddWithValue("@competencia", competencia);
                // @mensal turns on the fallback for rows with a blank competencia. For example,
                // with key "03/2024", a voucher dated 15/03/2024 and no competencia matches only
                // when the frequency is MENSAL. Weekly or AVULSO keys never equal a "%m/%Y" date,
                // so for them only an explicit competencia matches.
                cmdSelecionar.Parameters.AddWithValue("@mensal", periodicidadePagamento == "MENSAL" ? 1 : 0);

                using (MySqlDataReader leitor = cmdSelecionar.ExecuteReader())
                {
                    while (leitor.Read())
                    {
                        quantidade++;
                        // A NULL valor still counts toward quantidade but adds 0 to the total.
                        total += leitor["valor"] == DBNull.Value
                            ? 0m
                            : Convert.ToDecimal(leitor["valor"], cultura);
                    }
                }
            }

            if (quantidade == 0)
                return (0, 0m);

            using (MySqlCommand cmdBaixar = new MySqlCommand(@"
UPDATE funcionario_financeiro
SET status = 'DESCONTADO',
    id_pagamento_baixa = @id_pagamento,
    data_baixa = NOW(),
    usuario_baixa = @usuario
WHERE id_funcionario = @id_funcionario
  AND UPPER(TRIM(tipo)) = 'VALE'
  AND UPPER(TRIM(status)) IN ('ABERTO', 'EFETIVADO')
  AND data_movimento <= @data_pagamento
  AND (TRIM(IFNULL(competencia, '')) = @competencia
       OR (@mensal = 1 AND TRIM(IFNULL(competencia, '')) = '' AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia))", con.con, transacao))
            {
                cmdBaixar.Parameters.AddWithValue("@id_pagamento", idPagamento);
                cmdBaixar.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                cmdBaixar.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                cmdBaixar.Parameters.AddWithValue("@data_pagamento", dataPagamento.Date);
                cmdBaixar.Parameters.AddWithValue("@competencia", competencia);
                cmdBaixar.Parameters.AddWithValue("@mensal", periodicidadePagamento == "MENSAL" ? 1 : 0);

                int baixados = cmdBaixar.ExecuteNonQuery();

                // A different affected-row count means the locked set and the updated set
                // diverged. The exception propagates out of the caller's transaction, so the
                // returned total never covers rows other than those updated.
                if (baixados != quantidade)
                {
                    throw new InvalidOperationException(
                        "A quantidade de vales alterada durante o acerto nao corresponde aos vales selecionados.");
                }

                return (baixados, total);
            }
        }

        /// <summary>
        /// Links the employee's open earnings and deduction rows for the period to the payment,
        /// marking them FECHADO. It uses the same period matching as the vouchers, but has no date
        /// bound and skips rows already linked to a payment. VALE rows are not in the type list, so
        /// vouchers are settled only by BaixarValesAbertosNoPagamento. The row id equal to the
        /// payment id is excluded, so the payment's own row stays out. The affected count is not
        /// checked.
        /// </summary>
        private void VincularLancamentosCompetenciaAoPagamento(MySqlTransaction transacao, long idPagamento, string competencia)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
UPDATE funcionario_financeiro
SET status = 'FECHADO',
    id_pagamento_baixa = @id_pagamento,
    data_baixa = NOW(),
    usuario_baixa = @usuario
WHERE id_funcionario = @id_funcionario
  AND id <> @id_pagamento
  AND id_pagamento_baixa IS NULL
  AND UPPER(TRIM(status)) IN ('ABERTO', 'EFETIVADO')
  AND UPPER(TRIM(tipo)) IN
      ('COMISSAO', 'HORA EXTRA', 'ADICIONAL', 'BENEFICIO', 'OUTRO PROVENTO',
       'FALTA', 'ATRASO', 'OUTRO DESCONTO')
  AND (
      TRIM(IFNULL(competencia, '')) = @competencia
      OR (@mensal = 1 AND TRIM(IFNULL(competencia, '')) = '' AND DATE_FORMAT(data_movimento, '%m/%Y') = @competencia)
  )", con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
                cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                cmd.Parameters.AddWithValue("@competencia", competencia);
                cmd.Parameters.AddWithValue("@mensal", periodicidadePagamento == "MENSAL" ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when a FECHADA marker exists for the employee and trimmed period. FOR
        /// UPDATE locks that marker row for the rest of the transaction. A REABERTA or any other
        /// status counts as not closed.
        /// </summary>
        private bool PagamentoCompetenciaJaRealizado(
            MySqlTransaction transacao,
            string competencia)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT 1
FROM funcionario_competencia_fechada
WHERE id_funcionario = @id_funcionario
  AND TRIM(competencia) = @competencia
  AND UPPER(TRIM(status)) = 'FECHADA'
LIMIT 1
FOR UPDATE", con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                // The key is trimmed here and the column is trimmed in SQL, so stray spaces on
                // either side do not block a match.
                cmd.Parameters.AddWithValue("@competencia", competencia.Trim());
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Runs the same check as PagamentoCompetenciaJaRealizado, but without a lock and with an
        /// optional transaction, so it can run on a plain open connection by passing null.
        /// </summary>
        private bool CompetenciaEstaFechada(
            MySqlConnection conexao,
            MySqlTransaction? transacao,
            string competencia)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT 1
FROM funcionario_competencia_fechada
WHERE id_funcionario = @id_funcionario
  AND TRIM(competencia) = @competencia
  AND UPPER(TRIM(status)) = 'FECHADA'
LIMIT 1", conexao, transacao))
            {
                cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                cmd.Parameters.AddWithValue("@competencia", competencia.Trim());
                return cmd.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Upserts the closed marker. When the insert hits an existing unique key, the existing row
        /// turns back to FECHADA with the new payment id and user, and its reopening fields are
        /// cleared. That is how a reopened period gets closed again.
        /// </summary>
        private void RegistrarFechamentoCompetencia(
            MySqlTransaction transacao,
            string competencia,
            long idPagamento)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO funcionario_competencia_fechada
    (id_funcionario, competencia, id_pagamento, status, data_fechamento, usuario_fechamento,
     data_reabertura, usuario_reabertura, motivo_reabertura)
VALUES
    (@id_funcionario, @competencia, @id_pagamento, 'FECHADA', NOW(), @usuario, NULL, NULL, NULL)
ON DUPLICATE KEY UPDATE
    id_pagamento = VALUES(id_pagamento), status = 'FECHADA', data_fechamento = NOW(),
    usuario_fechamento = VALUES(usuario_fechamento), data_reabertura = NULL,
    usuario_reabertura = NULL, motivo_reabertura = NULL", con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                cmd.Parameters.AddWithValue("@competencia", competencia.Trim());
                cmd.Parameters.AddWithValue("@id_pagamento", idPagamento);
                cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only rows currently FECHADA change to REABERTA with time, user and reason. If none
        /// exist, the statement affects nothing and raises no error. Afterwards both closed-checks
        /// above return false for the period.
        /// </summary>
        private void ReabrirCompetencia(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            string competencia,
            string motivo)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
UPDATE funcionario_competencia_fechada
SET status = 'REABERTA', data_reabertura = NOW(), usuario_reabertura = @usuario,
    motivo_reabertura = @motivo
WHERE id_funcionario = @id_funcionario
  AND TRIM(competencia) = @competencia
  AND UPPER(TRIM(status)) = 'FECHADA'", conexao, transacao))
            {
                cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                cmd.Parameters.AddWithValue("@motivo", motivo);
                cmd.Parameters.AddWithValue("@id_funcionario", idSelecionado);
                cmd.Parameters.AddWithValue("@competencia", competencia.Trim());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns quietly while the label does not exist yet or no employee is selected, and
        /// clears the label when the history filter has no period.
        /// </summary>
        private void AtualizarEstadoCompetenciaVisualizada()
        {
            if (lblCompetenciaFechada == null || string.IsNullOrEmpty(idSelecionado))
                return;

            string competencia = ObterCompetenciaFiltro();

            if (string.IsNullOrWhiteSpace(competencia))
            {
                lblCompetenciaFechada.Text = string.Empty;
                return;
            }

            bool fechada = false;
            // A failed query is logged and the label then shows the open state, because fechada
            // keeps its false default.
            try
            {
                con.AbrirConexao();
                fechada = CompetenciaEstaFechada(con.con, null, competencia);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar(
                    "FrmFuncionario.AtualizarEstadoCompetenciaVisualizada",
                    ex);
            }
            finally
            {
                // Runs on success and failure alike, so the shared connection is never left open
                // by this check.
                con.FecharConexao();
            }

            lblCompetenciaFechada.Text = fechada ? "🔒 PERÍODO FECHADO" : "PERÍODO ABERTO";
            lblCompetenciaFechada.Foreground = fechada
                ? AppTemaService.Brush("#DC2626")
                : AppTemaService.Brush("#059669");
        }

        /// <summary>
        /// Saves the default payment method inside the caller's transaction. The in-memory
        /// formaPagamentoRecorrente is updated as soon as the statement runs, before the caller
        /// commits.
        /// </summary>
        private void AtualizarFormaPagamentoRecorrente(
            MySqlTransaction transacao,
            string forma)
        {
            using (MySqlCommand cmd = new MySqlCommand(@"
UPDATE funcionarios
SET forma_pagamento_recorrente = @forma
WHERE id = @id", con.con, transacao))
            {
                cmd.Parameters.AddWithValue("@forma", forma);
                cmd.Parameters.AddWithValue("@id", idSelecionado);
                cmd.ExecuteNonQuery();
                formaPagamentoRecorrente = forma;
            }
        }

        /// <summary>
        /// Parses a month key in any of six layouts and rewrites it as "MM/yyyy". For example,
        /// "3/2024" and "2024-03" both become "03/2024". Null becomes empty and fails, and weekly
        /// or AVULSO keys fail, leaving normalizada empty.
        /// </summary>
        private static bool TentarNormalizarCompetencia(string competencia, out string normalizada)
        {
            normalizada = string.Empty;

            string bruta = (competencia ?? string.Empty).Trim();
            string[] formatos = { "MM/yyyy", "M/yyyy", "yyyy-MM", "yyyy/MM", "MM-yyyy", "M-yyyy" };

            if (!DateTime.TryParseExact(
                    bruta,
                    formatos,
                    CultureInfo.GetCultureInfo("pt-BR"),
                    DateTimeStyles.None,
                    out DateTime data))
            {
                return false;
            }

            normalizada = data.ToString("MM/yyyy", CultureInfo.GetCultureInfo("pt-BR"));
            return true;
        }

        #endregion

        #region Eventos de vales / pagamentos

        /// <summary>
        /// Whenever the type changes, the recurring button, the derived period and the hint are
        /// refreshed. The description is rewritten only while the movement modal is open and no
        /// period closing is prepared. For example, selecting VALE gives "VALE DE FUNCIONÁRIO".
        /// </summary>
        private void cbTipoMovimento_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarBotaoPagamentoRecorrente();
            AtualizarCompetenciaAutomaticaPagamento();
            AtualizarOrientacaoMovimento();

            if (modalMovimento != null && !fechamentoCompetenciaPreparado)
                txtDescricaoMovimento.Text = TextoCombo(cbTipoMovimento, "") + " DE FUNCIONÁRIO";
        }

        private void btnNovoVale_Click(object sender, RoutedEventArgs e)
        {
            // Presets a voucher before opening the modal.
            PrepararNovoMovimento("VALE", "VALE DE FUNCIONÁRIO");
            AbrirModalMovimento(false, false, null);
        }

        private void btnNovoPagamento_Click(object sender, RoutedEventArgs e)
        {
            // Presets a partial payment before opening the modal.
            PrepararNovoMovimento("PAGAMENTO", "PAGAMENTO PARCIAL");
            AbrirModalMovimento(false, true, null);
        }

        /// <summary>
        /// Does nothing without a selected employee. The value text is selected before focusing, so
        /// typing replaces it.
        /// </summary>
        private void PrepararNovoMovimento(string tipo, string descricao)
        {
            if (string.IsNullOrEmpty(idSelecionado))
                return;

            LimparMovimento();
            SelecionarComboPorTexto(cbTipoMovimento, tipo);
            txtDescricaoMovimento.Text = descricao;
            txtValorMovimento.SelectAll();
            txtValorMovimento.Focus();
            AtualizarOrientacaoMovimento();
        }

        /// <summary>
        /// Returns early when any control is still unassigned, because SelectionChanged can fire
        /// while the window's XAML is loading. Only VALE and PAGAMENTO move money and show the
        /// payment-method panel; other types only adjust the payroll. A prepared period closing
        /// overrides both the hint and the button caption.
        /// </summary>
        private void AtualizarOrientacaoMovimento()
        {
            if (lblOrientacaoMovimento == null ||
                btnRegistrarMovimento == null ||
                cbTipoMovimento == null ||
                painelFormaMovimento == null)
            {
                return;
            }

            string tipo = NormalizarTipoMovimento(TextoCombo(cbTipoMovimento, "VALE"));
            bool movimentaDinheiro = tipo == "VALE" || tipo == "PAGAMENTO";
            painelFormaMovimento.Visibility = movimentaDinheiro
                ? Visibility.Visible
                : Visibility.Collapsed;
            lblOrientacaoMovimento.Text = fechamentoCompetenciaPreparado
                ? "Confira o líquido e a forma de pagamento antes de fechar o período."
                : movimentaDinheiro
                    ? "Este lançamento movimenta dinheiro. Informe a forma utilizada."
                    : "Este lançamento ajusta a folha e será somado ou descontado no fechamento; não há forma de pagamento agora.";
            btnRegistrarMovimento.Content = fechamentoCompetenciaPreparado
                ? "Confirmar e gerar holerite"
                : "Salvar lançamento  •  F8";
        }

        #endregion

        #region Periodicidade e salário-base

        /// <summary>
        /// Normalizes the chosen frequency into periodicidadePagamento, then updates the day panels
        /// and the derived period key. When the user, not a field load, picks AVULSO, the INSS
        /// discount box is unchecked. The summary is recalculated only for a user change with an
        /// employee selected.
        /// </summary>
        private void cbPeriodicidadePagamento_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbPeriodicidadePagamento == null)
                return;

            string frequenciaTela = TextoCombo(cbPeriodicidadePagamento, "MENSAL")
                .Trim()
                .ToUpperInvariant();
            periodicidadePagamento = NormalizarFrequencia(frequenciaTela);

            AtualizarCamposPeriodicidadePagamento();
            AtualizarCompetenciaAutomaticaPagamento();

            if (!carregandoCampos && periodicidadePagamento == "AVULSO")
                chkDescontarInss.IsChecked = false;

            if (!carregandoCampos && !string.IsNullOrEmpty(idSelecionado))
                AtualizarResumoFinanceiro();
        }

        /// <summary>
        /// Reads the salary-base mode from the selected item's Tag, defaulting to "PERIODO".
        /// </summary>
        private void cbModoSalarioBase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbModoSalarioBase == null)
                return;

            modoSalarioBase = ObterTagCombo(cbModoSalarioBase, "PERIODO");

            if (!carregandoCampos && !string.IsNullOrEmpty(idSelecionado))
                AtualizarResumoFinanceiro();
        }

        /// <summary>
        /// MENSAL shows the day-of-month panel and SEMANAL shows the weekday panel. Any other
        /// frequency, AVULSO included, hides both.
        /// </summary>
        private void AtualizarCamposPeriodicidadePagamento()
        {
            if (painelDiaPagamentoMensal == null || painelDiaPagamentoSemanal == null)
                return;

            bool semanal = periodicidadePagamento == "SEMANAL";

            painelDiaPagamentoMensal.Visibility = periodicidadePagamento == "MENSAL"
                ? Visibility.Visible
                : Visibility.Collapsed;

            painelDiaPagamentoSemanal.Visibility = semanal
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Selects the item whose Tag parses to dia. Otherwise it falls back to index dia - 1
        /// clamped to the item range; for example, dia 9 with seven items selects index 6, and dia
        /// 0 selects index 0.
        /// </summary>
        private void SelecionarDiaSemanaPagamento(int dia)
        {
            if (cbDiaSemanaPagamento == null)
                return;

            foreach (object item in cbDiaSemanaPagamento.Items)
            {
                if (item is ComboBoxItem combo &&
                    int.TryParse(combo.Tag?.ToString(), out int diaItem) &&
                    diaItem == dia)
                {
                    cbDiaSemanaPagamento.SelectedItem = combo;
                    return;
                }
            }

            cbDiaSemanaPagamento.SelectedIndex = Math.Clamp(dia - 1, 0, Math.Max(0, cbDiaSemanaPagamento.Items.Count - 1));
        }

        /// <summary>
        /// Prefers the selected item's Tag when it is 1 to 7, then the stored diaSemanaPagamento
        /// when it is in range, and otherwise returns 5.
        /// </summary>
        private int ObterDiaSemanaPagamento()
        {
            if (cbDiaSemanaPagamento.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out int dia))
            {
                if (dia >= 1 && dia <= 7)
                    return dia;
            }

            return diaSemanaPagamento >= 1 && diaSemanaPagamento <= 7 ? diaSemanaPagamento : 5;
        }

        /// <summary>
        /// Builds the internal period key from a date. For 15/03/2024: AVULSO gives "AVULSO
        /// 15/03/2024", SEMANAL gives ISO week 11 as "SEMANA 11/2024", and any other frequency
        /// gives "03/2024". The ISO year is used for weekly keys, so 30/12/2024 becomes "SEMANA
        /// 01/2025".
        /// </summary>
        private string GerarCompetenciaPagamento(DateTime dataReferencia)
        {
            if (periodicidadePagamento == "AVULSO")
                return "AVULSO " + dataReferencia.ToString("dd/MM/yyyy", cultura);

            if (periodicidadePagamento == "SEMANAL")
            {
                int semana = ISOWeek.GetWeekOfYear(dataReferencia);
                int ano = ISOWeek.GetYear(dataReferencia);
                return $"SEMANA {semana:00}/{ano}";
            }

            return dataReferencia.ToString("MM/yyyy", cultura);
        }

        /// <summary>
        /// Turns an internal key into a readable range. "SEMANA 11/2024" becomes "11/03/2024 a
        /// 17/03/2024", and "02/2024" becomes "01/02/2024 a 29/02/2024". AVULSO keys and
        /// unrecognized text come back trimmed but otherwise unchanged.
        /// </summary>
        private static string FormatarCompetenciaExibicao(
            string competencia)
        {
            string interna = (competencia ?? string.Empty).Trim();

            if (interna.StartsWith("AVULSO "))
                return interna;

            Match semanaMatch = Regex.Match(
                interna,
                @"^SEMANA\s+(\d{1,2})/(\d{4})$",
                RegexOptions.IgnoreCase);

            if (semanaMatch.Success &&
                int.TryParse(semanaMatch.Groups[1].Value, out int semana) &&
                int.TryParse(semanaMatch.Groups[2].Value, out int ano))
            {
                // ISOWeek.ToDateTime throws for a week number the year lacks, such as week 53 in a
                // 52-week year. The raw key is then shown instead.
                try
                {
                    DateTime segunda = ISOWeek.ToDateTime(
                        ano,
                        semana,
                        DayOfWeek.Monday);
                    return $"{segunda:dd/MM/yyyy} a {segunda.AddDays(6):dd/MM/yyyy}";
                }
                catch
                {
                    return interna;
                }
            }

            if (DateTime.TryParseExact(
                    interna,
                    "MM/yyyy",
                    CultureInfo.GetCultureInfo("pt-BR"),
                    DateTimeStyles.None,
                    out DateTime mes))
            {
                DateTime fim = new(
                    mes.Year,
                    mes.Month,
                    DateTime.DaysInMonth(mes.Year, mes.Month));
                return $"{mes:dd/MM/yyyy} a {fim:dd/MM/yyyy}";
            }

            return interna;
        }

        /// <summary>
        /// The period field is read-only and always derived from the movement date, or from today
        /// when no date can be read. It is skipped during a prepared closing so the closing's
        /// period is not overwritten.
        /// </summary>
        private void AtualizarCompetenciaAutomaticaPagamento()
        {
            if (txtCompetencia == null || txtDataMovimento == null || fechamentoCompetenciaPreparado)
                return;

            txtCompetencia.IsReadOnly = true;
            DateTime dataReferencia = CampoDataService.Obter(txtDataMovimento) ?? DateTime.Today;

            DefinirCompetenciaPagamento(GerarCompetenciaPagamento(dataReferencia));
        }

        private void txtDataMovimento_LostFocus(object sender, RoutedEventArgs e)
        {
            if (carregandoCampos || string.IsNullOrEmpty(idSelecionado))
                return;

            if (fechamentoCompetenciaPreparado)
                return;

            // After re-deriving the key from the new date, the history filter follows it when an
            // entry with the same key exists (compared case-insensitively). Otherwise the summary
            // is recalculated directly.
            AtualizarCompetenciaAutomaticaPagamento();
            string competenciaPagamento = competenciaPagamentoAtual;

            CompetenciaFiltroItem? itemCorrespondente = cbFiltroCompetencia.Items
                .OfType<CompetenciaFiltroItem>()
                .FirstOrDefault(x => x.Valor.Equals(
                    competenciaPagamento,
                    StringComparison.OrdinalIgnoreCase));

            if (itemCorrespondente != null)
                cbFiltroCompetencia.SelectedItem = itemCorrespondente;
            else
                AtualizarResumoFinanceiro();
        }

        /// <summary>
        /// Keeps the raw key in competenciaPagamentoAtual and shows only its formatted range in the
        /// field, with both in the tooltip. formatandoCompetencia is raised while the text is
        /// written and reset in finally, so it cannot stay set after an exception.
        /// </summary>
        private void DefinirCompetenciaPagamento(string competencia)
        {
            competenciaPagamentoAtual = competencia.Trim();

            formatandoCompetencia = true;
            try
            {
                txtCompetencia.Text = FormatarCompetenciaExibicao(
                    competenciaPagamentoAtual);
                txtCompetencia.ToolTip =
                    "Período: " + txtCompetencia.Text +
                    "\nIdentificação interna: " + competenciaPagamentoAtual;
                txtCompetencia.CaretIndex = txtCompetencia.Text.Length;
            }
            finally
            {
                formatandoCompetencia = false;
            }

            AtualizarAvisoPeriodos();
        }

        /// <summary>
        /// The warning is visible only when both keys are non-blank, differ ignoring case, and the
        /// movement modal is open. For example, filter "02/2024" with form "03/2024" reads "⚠
        /// LANÇAMENTO: 01/03/2024 a 31/03/2024 | HISTÓRICO: 01/02/2024 a 29/02/2024".
        /// </summary>
        private void AtualizarAvisoPeriodos()
        {
            if (lblAvisoPeriodos == null)
                return;

            string filtro = ObterCompetenciaFiltro();
            bool diferentes = !string.IsNullOrWhiteSpace(filtro)
                            && !string.IsNullOrWhiteSpace(competenciaPagamentoAtual)
                            && !filtro.Equals(
                                competenciaPagamentoAtual,
                                StringComparison.OrdinalIgnoreCase);

            lblAvisoPeriodos.Visibility = diferentes && modalMovimento != null
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (!diferentes)
            {
                lblAvisoPeriodos.Text = string.Empty;
                lblAvisoPeriodos.ToolTip = null;
                return;
            }

            string lancamento = FormatarCompetenciaExibicao(
                competenciaPagamentoAtual);
            string histórico = FormatarCompetenciaExibicao(filtro);

            lblAvisoPeriodos.Text =
                "⚠ LANÇAMENTO: " + lancamento +
                " | HISTÓRICO: " + histórico;
            lblAvisoPeriodos.ToolTip =
                "O formulário e o histórico estão em períodos diferentes. " +
                "O novo lançamento será gravado no período indicado no formulário.";
        }

        #endregion

        #region Pagamento recorrente

        /// <summary>
        /// The button is shown only for a PAGAMENTO movement outside a prepared closing and with a
        /// frequency other than AVULSO. It is enabled only when an employee is also selected.
        /// </summary>
        private void AtualizarBotaoPagamentoRecorrente()
        {
            if (btnPagamentoRecorrente == null || cbTipoMovimento == null)
                return;

            bool visivel = TextoCombo(cbTipoMovimento, "")
                               .Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase)
                           && !fechamentoCompetenciaPreparado
                           && periodicidadePagamento != "AVULSO";

            btnPagamentoRecorrente.Visibility = visivel
                ? Visibility.Visible
                : Visibility.Collapsed;
            btnPagamentoRecorrente.IsEnabled = visivel
                && !string.IsNullOrEmpty(idSelecionado);

            // btnPagamentoRecorrente_Click returns early while this flag is set, so syncing
            // IsChecked to the stored state is not handled as a user toggle.
            atualizandoBotaoRecorrencia = true;
            try
            {
                btnPagamentoRecorrente.IsChecked = pagamentoRecorrenteAtivo;
                btnPagamentoRecorrente.Content = pagamentoRecorrenteAtivo
                    ? "Recorrente: SIM"
                    : "Tornar recorrente";
            }
            finally
            {
                atualizandoBotaoRecorrencia = false;
            }
        }

        /// <summary>
        /// Reads the desired state from IsChecked after the click. Turning recurrence on requires a
        /// positive salary and, for MENSAL, a day from 1 to 31; turning it off skips these checks.
        /// A failed check resets the flag and the button and shows a warning.
        /// </summary>
        private void btnPagamentoRecorrente_Click(object sender, RoutedEventArgs e)
        {
            if (atualizandoBotaoRecorrencia)
                return;

            if (string.IsNullOrEmpty(idSelecionado))
            {
                pagamentoRecorrenteAtivo = false;
                AtualizarBotaoPagamentoRecorrente();
                return;
            }

            bool recorrente = btnPagamentoRecorrente.IsChecked == true;

            if (recorrente)
            {
                if (!TryParseValor(txtSalarioBase.Text, out decimal salario) || salario <= 0)
                {
                    MensagemBox.Show("Informe e salve o salario base antes de ativar o pagamento recorrente.",
                                "Pagamento recorrente", MessageBoxButton.OK, MessageBoxImage.Warning);
                    pagamentoRecorrenteAtivo = false;
                    AtualizarBotaoPagamentoRecorrente();
                    return;
                }

                // The frequency is re-read from the combo so the day check uses what is on screen,
                // not a stale field.
                periodicidadePagamento = NormalizarFrequencia(TextoCombo(cbPeriodicidadePagamento, "MENSAL"));

                if (periodicidadePagamento == "MENSAL")
                {
                    if (!TryParseInteiro(txtDiaPagamento.Text, out int dia) || dia < 1 || dia > 31)
                    {
                        MensagemBox.Show(
                            "Informe e salve um dia de pagamento entre 1 e 31 antes de ativar a recorrencia.",
                            "Pagamento recorrente", MessageBoxButton.OK, MessageBoxImage.Warning);
                        pagamentoRecorrenteAtivo = false;
                        AtualizarBotaoPagamentoRecorrente();
                        return;
                    }
                }
            }

            try
            {
                con.AbrirConexao();
                // The saved method comes from the movement's method combo, uppercased, with the
                // current recurring method as the fallback text.
                string forma = TextoCombo(cbFormaMovimento, formaPagamentoRecorrente).ToUpperInvariant();
                using (MySqlCommand cmd = new MySqlCommand(@"
UPDATE funcionarios
SET pagamento_recorrente = @recorrente,
    forma_pagamento_recorrente = @forma
WHERE id = @id", con.con))
                {
                    cmd.Parameters.AddWithValue("@recorrente", recorrente ? 1 : 0);
                    cmd.Parameters.AddWithValue("@forma", forma);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                    cmd.ExecuteNonQuery();
                    pagamentoRecorrenteAtivo = recorrente;
                    formaPagamentoRecorrente = forma;
                }
            }
            catch (Exception ex)
            {
                // The button was already toggled, so the opposite of the requested state restores
                // the previous one before the button is redrawn.
                pagamentoRecorrenteAtivo = !recorrente;
                MensagemBox.Show("Erro ao alterar a recorrencia: " + ex.Message,
                                "Pagamento recorrente", MessageBoxButton.OK, MessageBoxImage.Error);
                AtualizarBotaoPagamentoRecorrente();
                return;
            }
            finally
            {
                con.FecharConexao();
            }

            AtualizarBotaoPagamentoRecorrente();
            // A newly activated recurrence immediately tries to prefill a payment that is already
            // due.
            if (pagamentoRecorrenteAtivo)
                PrepararPagamentoRecorrentePendente();
            MensagemBox.Show(
                pagamentoRecorrenteAtivo
                    ? $"Pagamento {periodicidadePagamento.ToLowerInvariant()} recorrente ativado. O lançamento será preparado {2} dias antes do vencimento."
                    : "Pagamento recorrente desativado.",
                "Pagamento recorrente",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Prefills the movement form with a pending recurring payment. It needs recurrence on, an
        /// employee selected and marked active, and a positive salary. It acts only from
        /// DiasAntecedenciaPagamento days before the due date onward.
        /// </summary>
        private void PrepararPagamentoRecorrentePendente()
        {
            if (!pagamentoRecorrenteAtivo ||
                string.IsNullOrEmpty(idSelecionado) ||
                chkFuncionarioAtivo.IsChecked != true ||
                !TryParseValor(txtSalarioBase.Text, out decimal salario) ||
                salario <= 0)
            {
                return;
            }

            DateTime hoje = DateTime.Today;
            DateTime? vencimento = ObterVencimentoPagamento(hoje);
            if (vencimento == null)
                return;

            DateTime vencimentoResolvido = vencimento.Value;
            if (hoje < vencimentoResolvido.AddDays(-DiasAntecedenciaPagamento))
                return;

            ResumoCompetencia resumo;
            decimal totalPendente;
            try
            {
                con.AbrirConexao();
                resumo = ObterResumoCompetenciaConexao(vencimentoResolvido);
                // When the current due period already has a payment, it looks one period ahead:
                // one month for MENSAL, otherwise seven days. That next period is used only if
                // today is inside its lead window and it has no payment yet.
                if (resumo.Pagamentos > 0)
                {
                    DateTime referenciaProximo = periodicidadePagamento == "MENSAL"
                        ? vencimentoResolvido.AddMonths(1)
                        : vencimentoResolvido.AddDays(7);
                    DateTime? proximo = ObterVencimentoPagamento(referenciaProximo);
                    if (proximo == null || hoje < proximo.Value.AddDays(-DiasAntecedenciaPagamento))
                        return;
                    vencimentoResolvido = proximo.Value;
                    resumo = ObterResumoCompetenciaConexao(vencimentoResolvido);
                    if (resumo.Pagamentos > 0)
                        return;
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmFuncionario.PrepararPagamentoRecorrentePendente", ex);
                return;
            }
            finally
            {
                con.FecharConexao();
            }

            // The amount offered is the period's net before payments. A zero or negative net
            // leaves the form untouched.
            totalPendente = resumo.LiquidoAntesPagamentos;
            if (totalPendente <= 0)
                return;

            SelecionarComboPorTexto(cbTipoMovimento, "PAGAMENTO");
            SelecionarComboPorTexto(cbFormaMovimento, formaPagamentoRecorrente);
            txtValorMovimento.Text = totalPendente.ToString("N2", cultura);
            // The date is the due date while it is still ahead, otherwise today. For example, with
            // a due date of 10/05, today 08/05 gives 10/05 and today 12/05 gives 12/05.
            DateTime dataLancamento = hoje < vencimentoResolvido ? vencimentoResolvido : hoje;
            CampoDataService.Definir(txtDataMovimento, dataLancamento);
            // The key comes from the summary, not from GerarCompetenciaPagamento, so the form
            // matches the period that was checked.
            DefinirCompetenciaPagamento(resumo.Competencia);
            txtDescricaoMovimento.Text = periodicidadePagamento == "SEMANAL"
                ? "PAGAMENTO SEMANAL RECORRENTE"
                : "PAGAMENTO MENSAL RECORRENTE";

            AtualizarBotaoPagamentoRecorrente();
            string contexto = string.IsNullOrWhiteSpace(txtNome.Text)
                ? "Funcionário selecionado"
                : "Selecionado: " + txtNome.Text.Trim().ToUpperInvariant();
            // The header shows the employee name uppercased, or a generic label when the name is
            // blank, together with the resolved due date.
            lblFuncionarioSelecionado.Text =
                $"{contexto} | PAGAMENTO PENDENTE - VENCE EM {vencimentoResolvido:dd/MM/yyyy}";
        }

        #endregion
    }
}
