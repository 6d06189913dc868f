/*
 * Lists the selected employee's financial movements and drives the print, reversal and close
 * buttons from the highlighted row. Each reload merges ledger entries from funcionario_financeiro
 * with unpaid salary payables from contas_pagar, filtered by the chosen competence. It then tries
 * to reselect the row that was highlighted before. Printing splits three ways: a pending payable
 * opens the accounts-payable dialog, a closing payment goes to an A4 payslip, and a paid payment
 * or vale goes to a thermal receipt preview. The flags carregandoCompetencias,
 * atualizandoReferenciaFolha and atualizandoMovimentos stop handlers from reacting while the code
 * itself is changing controls.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmFuncionario : Window
    {
        /// <summary>
        /// Turns a competence label into a reference date and falls back to alternativa when no
        /// format matches. The value from TryDataAvulso wins first. Next comes the weekly form
        /// "SEMANA n/yyyy", which maps to the Monday of that ISO week. Last comes the monthly form
        /// "MM/yyyy", which parses to the first day of that month.
        /// </summary>
        private static DateTime ObterDataReferenciaDaCompetencia(string competencia, DateTime alternativa)
        {
            if (TryDataAvulso(competencia, out DateTime avulso))
            {
                return avulso;
            }

            // The null-coalesce keeps Regex.Match from getting null. IgnoreCase lets a lowercase
            // "semana" match too.
            var semana = System.Text.RegularExpressions.Regex.Match(
                competencia ?? string.Empty,
                @"^SEMANA\s+(\d{1,2})/(\d{4})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The range check rejects week numbers that the two-digit group lets through, such as
            // 0 or 60, before ISOWeek is called.
            if (semana.Success &&
                int.TryParse(semana.Groups[1].Value, out int numeroSemana) &&
                int.TryParse(semana.Groups[2].Value, out int ano) &&
                numeroSemana >= 1 &&
                numeroSemana <= 53)
            {
                // A year with only 52 ISO weeks makes week 53 throw in ToDateTime, so the catch
                // returns the fallback instead.
                try
                {
                    return System.Globalization.ISOWeek.ToDateTime(ano, numeroSemana, DayOfWeek.Monday);
                }
                catch
                {
                    return alternativa;
                }
            }

            // TryParseExact returns false for null or for text such as "13/2024", so both fall
            // through to alternativa.
            if (DateTime.TryParseExact(competencia, "MM/yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out DateTime mensal))
            {
                return mensal;
            }

            return alternativa;
        }

        private void cbFiltroCompetencia_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing while the competence list is being filled or when no employee is
            // selected, so an empty query is never run.
            if (carregandoCompetencias || string.IsNullOrEmpty(idSelecionado))
            {
                return;
            }

            // The flag is raised only while the date picker is set from code. The finally block
            // lowers it even if the setter throws, so any logic that checks it can tell this
            // change from a user edit.
            atualizandoReferenciaFolha = true;
            try
            {
                dpReferenciaFolha.SelectedDate = ObterDataReferenciaVisualizada();
            }
            finally
            {
                atualizandoReferenciaFolha = false;
            }

            // These calls come after the reference date is set, so the list, summary, state and
            // period warnings all reflect the new competence.
            ListarMovimentos();
            AtualizarResumoFinanceiro();
            AtualizarEstadoCompetenciaVisualizada();
            AtualizarAvisoPeriodos();
        }

        private void ListarMovimentos()
        {
            // Returns when the grid is not yet created, since every later step touches it.
            if (gridMovimentos == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(idSelecionado))
            {
                gridMovimentos.ItemsSource = null;
                gridMovimentos.SelectedIndex = -1;
                AtualizarBotaoImprimirVale();
                return;
            }

            // The selected row's id is kept so the same movement can be highlighted again after
            // the table is replaced.
            DataRowView movimentoSelecionado = gridMovimentos.SelectedItem as DataRowView;
            string idMovimentoSelecionado = movimentoSelecionado != null ? TextoMovimento(movimentoSelecionado, "id") : string.Empty;

            // While this flag is true, AtualizarBotaoImprimirVale returns at once, so the
            // selection churn during reload does not recompute the buttons many times.
            atualizandoMovimentos = true;
            try
            {
                using (MySqlConnection conn = con.CriarConexaoSecundaria())
                {
                    conn.Open();

                    // The first SELECT turns each ledger tipo into a natureza label, and anything
                    // unlisted becomes AJUSTE. eh_fechamento is 1 when a closed-competence record
                    // points at the entry. The second SELECT adds unpaid salary payables with ids
                    // like "CP-5", so they cannot clash with the numeric ledger ids. An empty
                    // @competencia_filtro disables the filter in both parts. Because ids are text
                    // here, ties on the date sort as strings: "9" comes before "10" in DESC order.
                    string sql = @"
SELECT CAST(ff.id AS CHAR) AS id,
       ff.data_movimento, ff.tipo,
       CASE
           WHEN UPPER(TRIM(ff.tipo)) IN ('COMISSAO', 'HORA EXTRA', 'ADICIONAL', 'BENEFICIO', 'OUTRO PROVENTO') THEN 'CRÉDITO'
           WHEN UPPER(TRIM(ff.tipo)) IN ('VALE', 'FALTA', 'ATRASO', 'OUTRO DESCONTO') THEN 'DÉBITO'
           WHEN UPPER(TRIM(ff.tipo)) = 'PAGAMENTO' THEN 'PAGAMENTO'
           WHEN UPPER(TRIM(ff.tipo)) = 'ESTORNO' THEN 'ESTORNO'
           ELSE 'AJUSTE'
       END AS natureza,
       ff.descricao, ff.valor, ff.competencia,
       ff.forma_pagamento, ff.status, ff.usuario,
       ff.id_pagamento_baixa, ff.id_movimento_origem, ff.motivo_estorno,
       ff.data_estorno, ff.usuario_estorno,
       COALESCE(NULLIF(ff.observacao, ''), NULLIF(ff.motivo_estorno, ''), '') AS auditoria,
       'FUNCIONARIO' AS origem_registro,
       NULL AS conta_pagar_id,
       EXISTS (
           SELECT 1 FROM funcionario_competencia_fechada fc
           WHERE fc.id_pagamento = ff.id AND UPPER(TRIM(fc.status)) = 'FECHADA'
       ) AS eh_fechamento
FROM funcionario_financeiro ff
WHERE ff.id_funcionario = @id
  AND (@competencia_filtro = '' OR TRIM(IFNULL(ff.competencia, '')) = @competencia_filtro)

UNION ALL

SELECT CONCAT('CP-', cp.id) AS id,
       cp.data_vencimento AS data_movimento,
       'PAGAMENTO' AS tipo,
       'PAGAMENTO' AS natureza,
       CONCAT('SALARIO PENDENTE - ', DATE_FORMAT(cp.data_vencimento, '%m/%Y')) AS descricao,
       cp.valor,
       DATE_FORMAT(cp.data_vencimento, '%m/%Y') AS competencia,
       COALESCE(NULLIF(cp.forma_pagamento, ''), 'A DEFINIR') AS forma_pagamento,
       'PENDENTE' AS status,
       '' AS usuario,
       NULL AS id_pagamento_baixa,
       NULL AS id_movimento_origem,
       NULL AS motivo_estorno,
       NULL AS data_estorno,
       NULL AS usuario_estorno,
       'Disponivel para pagamento antecipado no Contas a Pagar' AS auditoria,
       'CONTA_PAGAR' AS origem_registro,
       cp.id AS conta_pagar_id,
       0 AS eh_fechamento
FROM contas_pagar cp
WHERE cp.funcionario_id = @id
  AND cp.origem = 'SALARIO_FUNCIONARIO'
  AND UPPER(TRIM(IFNULL(cp.status, ''))) NOT IN ('PAGO', 'PAGA')
  AND (@competencia_filtro = '' OR DATE_FORMAT(cp.data_vencimento, '%m/%Y') = @competencia_filtro)

ORDER BY data_movimento DESC, id DESC";

                    using (MySqlCommand cmd = new MySqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", idSelecionado);
                        // An empty filter value shows every competence, per the "= ''" test in
                        // both WHERE clauses.
                        cmd.Parameters.AddWithValue("@competencia_filtro", ObterCompetenciaFiltro());
                        using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            da.Fill(dt);
                            // The display column is added after Fill, so it is not part of the
                            // query. Each row's stored competencia is passed through
                            // FormatarCompetenciaExibicao.
                            dt.Columns.Add("competencia_exibicao", typeof(string));
                            foreach (DataRow row in dt.Rows)
                            {
                                row["competencia_exibicao"] = FormatarCompetenciaExibicao(row["competencia"]?.ToString() ?? string.Empty);
                            }
                            gridMovimentos.ItemsSource = dt.DefaultView;
                            // Looks up the previous id in the fresh view. If that row is gone, for
                            // example a payable that is now paid, the first row is selected, or
                            // nothing when the table is empty.
                            DataRowView movimentoAnterior = dt.DefaultView.Cast<DataRowView>()
                                .FirstOrDefault(linha => TextoMovimento(linha, "id") == idMovimentoSelecionado);
                            gridMovimentos.SelectedItem = movimentoAnterior;
                            if (movimentoAnterior == null)
                            {
                                gridMovimentos.SelectedIndex = dt.Rows.Count > 0 ? 0 : -1;
                            }
                            AtualizarBotaoImprimirVale();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure ItemsSource is left as it was, so the grid keeps showing the last
                // successful load.
                MensagemBox.Show("Erro ao listar movimentos do funcionario: " + ex.Message, "Erro");
                AtualizarBotaoImprimirVale();
            }
            finally
            {
                // The flag is cleared before this call so it actually recomputes the buttons once
                // for the final selection.
                atualizandoMovimentos = false;
                AtualizarBotaoImprimirVale();
            }
        }

        private void gridMovimentos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarBotaoImprimirVale();
        }

        /// <summary>
        /// A double-click acts like the print button, but only on rows that button would accept.
        /// </summary>
        private void gridMovimentos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView selecionado = gridMovimentos.SelectedItem as DataRowView;
            if (selecionado == null)
            {
                return;
            }

            if (EhContaPagarPendente(selecionado) || PodeImprimirReciboMovimento(selecionado))
            {
                btnImprimirVale_Click(btnImprimirVale, new RoutedEventArgs());
            }
        }

        private void AtualizarBotaoImprimirVale()
        {
            // Skips during a reload and until every button and the grid exist.
            if (atualizandoMovimentos || btnImprimirVale == null || btnEstornarMovimento == null || btnFecharCompetencia == null || gridMovimentos == null)
            {
                return;
            }

            DataRowView movimentoSelecionado = gridMovimentos.SelectedItem as DataRowView;
            bool contaPagarPendente = movimentoSelecionado != null && EhContaPagarPendente(movimentoSelecionado);
            bool pagamentoPago = movimentoSelecionado != null && EhPagamentoPago(movimentoSelecionado);
            bool valeSelecionado = movimentoSelecionado != null &&
                                   TextoMovimento(movimentoSelecionado, "tipo").Equals("VALE", StringComparison.OrdinalIgnoreCase);
            bool fechamentoSelecionado = movimentoSelecionado != null && EhPagamentoFechamento(movimentoSelecionado);
            // Label precedence is pending payable, then closing payslip, then paid-payment
            // receipt, then vale receipt. A closing payment is also a paid payment, so checking it
            // first gives it the payslip label.
            btnImprimirVale.Content = contaPagarPendente
                ? "Pagar agora - Antecipar"
                : fechamentoSelecionado
                    ? "Holerite - Ctrl+P"
                    : pagamentoPago
                        ? "Recibo de pagamento - Ctrl+P"
                        : valeSelecionado
                            ? "Recibo do vale - Ctrl+P"
                            : "Recibo / Holerite - Ctrl+P";
            btnImprimirVale.ToolTip = contaPagarPendente
                ? "Abrir o salário pendente no Contas a Pagar"
                : "Visualizar o recibo do vale ou holerite do pagamento selecionado (Ctrl+P)";
            // Print is enabled for a pending payable or a printable row. Reversal follows
            // PodeEstornarMovimento. Closing the competence needs only a selected employee and the
            // active checkbox ticked.
            btnImprimirVale.IsEnabled = !string.IsNullOrEmpty(idSelecionado) && (contaPagarPendente || (gridMovimentos.SelectedItem is DataRowView movimento && PodeImprimirReciboMovimento(movimento)));
            btnEstornarMovimento.IsEnabled = !string.IsNullOrEmpty(idSelecionado) && (gridMovimentos.SelectedItem is DataRowView movimentoParaEstorno && PodeEstornarMovimento(movimentoParaEstorno));
            btnFecharCompetencia.IsEnabled = !string.IsNullOrEmpty(idSelecionado) && chkFuncionarioAtivo.IsChecked == true;
        }

        private bool EhContaPagarPendente(DataRowView movimento)
        {
            // Only the second SELECT produces origem_registro CONTA_PAGAR with status PENDENTE, so
            // this matches just unpaid salary payables.
            return TextoMovimento(movimento, "origem_registro").Equals("CONTA_PAGAR", StringComparison.OrdinalIgnoreCase)
                   && TextoMovimento(movimento, "status").Equals("PENDENTE", StringComparison.OrdinalIgnoreCase);
        }

        private void AbrirContaPagarPendente(DataRowView movimento)
        {
            // Ledger rows carry a NULL conta_pagar_id. A value that is not numeric, or is zero or
            // negative, stops here with a warning.
            if (!int.TryParse(TextoMovimento(movimento, "conta_pagar_id"), out int idConta) || idConta <= 0)
            {
                MensagemBox.Show("Nao foi possivel localizar a conta deste salario.", "Pagamento antecipado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            FrmContasPagar tela = new FrmContasPagar(idConta)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            App.PrepararJanelaAntesDeMostrar(tela);
            // The dialog is modal, so the reload runs only after it closes. A payable marked PAGO
            // or PAGA then drops out of the list through the query's status filter.
            tela.ShowDialog();
            ListarMovimentos();
            AtualizarResumoFinanceiro();
        }

        private void btnImprimirVale_Click(object sender, RoutedEventArgs e)
        {
            if (!(gridMovimentos.SelectedItem is DataRowView movimento))
            {
                MensagemBox.Show(
                    "Selecione o vale ou pagamento que deseja imprimir.",
                    "Imprimir recibo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A pending payable opens accounts payable instead of printing anything.
            if (EhContaPagarPendente(movimento))
            {
                AbrirContaPagarPendente(movimento);
                return;
            }

            if (!PodeImprimirReciboMovimento(movimento))
            {
                MensagemBox.Show(
                    "Selecione um VALE ou um PAGAMENTO com status PAGO para imprimir o recibo.",
                    "Imprimir recibo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AtualizarBotaoImprimirVale();
                return;
            }

            try
            {
                // The thermal settings are read before the closing-payment branch, which does not
                // use them.
                int larguraCupom = ThermalPrintHelper.GetConfiguredPaperWidth();
                int larguraMm = ThermalPrintHelper.GetConfiguredPaperWidthMm();
                string nomePapel = ThermalPrintHelper.GetConfiguredPaperName();
                bool compacto = ThermalPrintHelper.IsCompactReceipt();
                bool reciboPagamento = EhPagamentoPago(movimento);
                if (EhPagamentoFechamento(movimento))
                {
                    VisualizarHoleritePagamento(movimento);
                    return;
                }

                string titulo = reciboPagamento
                    ? "Recibo de Pagamento de Funcionario"
                    : "Vale de Funcionario";

                // The bitmap is drawn only for the preview. Printing calls the same drawing
                // delegate again with the same compacto setting, so what prints matches what was
                // previewed.
                using (Bitmap imagem = ThermalPrintHelper.RenderDrawnReceiptBitmap(
                    larguraCupom,
                    g => DesenharCupomValeFuncionario(g, movimento, compacto)))
                {
                    FrmVisualizarRecibo preview = new FrmVisualizarRecibo(
                        imagem,
                        ThermalPrintHelper.GetConfiguredPrinterName(),
                        larguraMm)
                    {
                        Owner = this
                    };

                    // On cancel this returns, and the finally block still clears the cursor.
                    if (preview.ShowDialog() != true)
                    {
                        return;
                    }

                    // The wait cursor is cleared in finally on every path, including the payslip
                    // branch, whose method sets it without resetting it.
                    Mouse.OverrideCursor = Cursors.Wait;
                    ThermalPrintHelper.PrintDrawnReceipt(
                        titulo,
                        nomePapel,
                        larguraCupom,
                        g => DesenharCupomValeFuncionario(g, movimento, compacto),
                        preview.ImpressoraSelecionada);

                    MensagemBox.Show(
                        "Recibo enviado para a impressora:\n" + preview.ImpressoraSelecionada,
                        "Impressao",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao imprimir o recibo:\n" + ex.Message,
                    "Impressao",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as "a VALE not ESTORNADO, or a
        /// PAGAMENTO with status PAGO". A missing or DBNull tipo returns false.
        /// </summary>
        private static bool PodeImprimirReciboMovimento(DataRowView movimento)
        {
            if (!movimento.Row.Table.Columns.Contains("tipo") || movimento["tipo"] == DBNull.Value)
            {
                return false;
            }

            string tipo = movimento["tipo"]?.ToString()?.Trim() ?? string.Empty;
            string status = movimento.Row.Table.Columns.Contains("status")
                ? movimento["status"]?.ToString()?.Trim() ?? string.Empty
                : string.Empty;

            return tipo.Equals("VALE", StringComparison.OrdinalIgnoreCase)
                   && !status.Equals("ESTORNADO", StringComparison.OrdinalIgnoreCase)
                   || EhPagamentoPago(movimento);
        }

        /// <summary>
        /// A row can be reversed when its tipo is non-blank, it is not itself an ESTORNO, and its
        /// status is not already ESTORNADO. A missing column counts as an empty string.
        /// </summary>
        private static bool PodeEstornarMovimento(DataRowView movimento)
        {
            string tipo = movimento.Row.Table.Columns.Contains("tipo")
                ? movimento["tipo"]?.ToString()?.Trim() ?? string.Empty
                : string.Empty;
            string status = movimento.Row.Table.Columns.Contains("status")
                ? movimento["status"]?.ToString()?.Trim() ?? string.Empty
                : string.Empty;

            return !tipo.Equals("ESTORNO", StringComparison.OrdinalIgnoreCase)
                   && !status.Equals("ESTORNADO", StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(tipo);
        }

        private static bool EhPagamentoPago(DataRowView movimento)
        {
            // Both columns are required. Without either one the row is never treated as paid.
            if (!movimento.Row.Table.Columns.Contains("tipo") || !movimento.Row.Table.Columns.Contains("status"))
            {
                return false;
            }

            string tipo = movimento["tipo"]?.ToString()?.Trim() ?? string.Empty;
            string status = movimento["status"]?.ToString()?.Trim() ?? string.Empty;
            return tipo.Equals("PAGAMENTO", StringComparison.OrdinalIgnoreCase)
                   && status.Equals("PAGO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A closing payment is a paid PAGAMENTO whose EXISTS flag is set. Convert.ToBoolean treats
        /// the query's 0 or 1 as false or true, and DBNull counts as false.
        /// </summary>
        private static bool EhPagamentoFechamento(DataRowView movimento)
        {
            if (!EhPagamentoPago(movimento) || !movimento.Row.Table.Columns.Contains("eh_fechamento"))
            {
                return false;
            }

            object valor = movimento["eh_fechamento"];
            return valor != DBNull.Value && Convert.ToBoolean(valor, System.Globalization.CultureInfo.InvariantCulture);
        }

        private void VisualizarHoleritePagamento(DataRowView movimento)
        {
            // The PDF is saved first. A failure only shows a message, so the A4 preview still
            // opens.
            try
            {
                SalvarHoleritePdf(movimento, null);
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Não foi possível salvar o PDF. A visualização para impressão continuará.\n" + ex.Message,
                    "Holerite PDF");
            }

            // The same bitmap is shown in the preview and then sent to PrintBitmapA4, and the
            // using block disposes it afterwards.
            using (Bitmap imagem = CriarImagemHoleritePagamento(movimento))
            {
                FrmVisualizarRecibo preview = new FrmVisualizarRecibo(
                    imagem,
                    ThermalPrintHelper.GetConfiguredPrinterName(),
                    "Documento: Holerite em folha A4")
                {
                    Owner = this,
                    Title = "Visualizar Holerite"
                };

                if (preview.ShowDialog() != true)
                {
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                // The print job title uses the trimmed employee name, or "Funcionario" when the
                // name box is blank. The wait cursor set just above is cleared by the caller's
                // finally block.
                ThermalPrintHelper.PrintBitmapA4(imagem, "Holerite de " + (string.IsNullOrWhiteSpace(txtNome.Text) ? "Funcionario" : txtNome.Text.Trim()), preview.ImpressoraSelecionada);
                MensagemBox.Show(
                    "Holerite enviado para a impressora:\n" + preview.ImpressoraSelecionada,
                    "Impressao",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }
}
