/*
 * Lists closed cash-register sessions whose closing date falls in a chosen range, optionally
 * narrowed by free text, and lets the user reprint one of them. Two text boxes hold the start and
 * end dates as dd/MM/yyyy text. Typing into them is limited to digits and slashes, the text is
 * rewritten to that format when the box loses focus or Enter is pressed, and a popup calendar can
 * fill either one. Each search checks both dates, opens the shared connection, runs one query that
 * also computes drawer totals, binds the rows to the grid and closes the connection in a finally
 * block. Reprinting opens the print window modally and then writes a log entry.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmHistoricoFechamentos : Window
    {
        /// <summary>
        /// Opened at the start of each search and closed in its finally block, so no connection
        /// stays open between searches.
        /// </summary>
        private readonly Conexao con = new Conexao();

        public FrmHistoricoFechamentos()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DefinirCampoData(txtDataInicial, DateTime.Today.AddDays(-30));
            DefinirCampoData(txtDataFinal, DateTime.Today);
            PrepararCamposData();
            AppTemaService.AplicarEstadoAcesoBotao(btnBuscar);
            AppTemaService.AplicarEstadoAcesoBotao(btnReimprimir);
            // Must run after the two date fields are filled, because the load reads its range back
            // from their text.
            CarregarFechamentos();
        }

        private void PrepararCamposData()
        {
            AplicarVisualCampoData(txtDataInicial);
            AplicarVisualCampoData(txtDataFinal);
        }

        private static void AplicarVisualCampoData(TextBox campo)
        {
            campo.Background = AppTemaService.Brush("#F8FAF9");
            campo.Foreground = AppTemaService.Brush("#263238");
            campo.CaretBrush = AppTemaService.Brush("#263238");
            campo.BorderBrush = AppTemaService.Brush("#AFC0C0");
            campo.SelectionBrush = AppTemaService.Brush("#F7D6B7");
            campo.SelectionTextBrush = AppTemaService.Brush("#263238");
        }

        private static void DefinirCampoData(TextBox campo, DateTime data)
        {
            // This format is one of the exact formats ObterDataCampo accepts, so text written here
            // parses back to the same day.
            campo.Text = data.ToString("dd/MM/yyyy");
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// Tries the three exact formats first and then a general pt-BR parse, returning null when
        /// nothing matches. For example, "05032024" matches ddMMyyyy and "5/3/2024" matches
        /// d/M/yyyy, and both give 5 March 2024.
        /// </summary>
        private static DateTime? ObterDataCampo(TextBox campo)
        {
            var texto = (campo.Text ?? string.Empty).Trim();
            var formatos = new[] { "dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy" };

            if (DateTime.TryParseExact(texto, formatos, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out var data))
                return data;

            if (DateTime.TryParse(texto, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out data))
                return data;

            return null;
        }

        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo)
                return;

            AplicarVisualCampoData(campo);
            // Queued at ContextIdle so it runs after the input and focus work already queued,
            // which leaves the caret at the end of the text with nothing selected.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            // Text that does not parse is left as typed. Text that does parse is rewritten in the
            // fixed form, so "5/3/2024" becomes "05/03/2024".
            if (sender is TextBox campo && ObterDataCampo(campo) is DateTime data)
                DefinirCampoData(campo, data);
        }

        private void CampoData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox campo)
                AplicarVisualCampoData(campo);
        }

        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the input handled rejects the whole composition if any character is not a
            // digit or a slash.
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');
        }

        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox campo)
                return;

            if (e.Key == Key.Enter)
            {
                // Runs the same normalization as losing focus before focus moves on; the handler
                // ignores its event argument, so an empty one is enough.
                CampoData_LostFocus(campo, new RoutedEventArgs());
                campo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // this is how Alt+Down is detected.
            var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            if (tecla == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                AbrirCalendario(campo);
                e.Handled = true;
            }
        }

        private void btnDataInicial_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataInicial);
        }

        private void btnDataFinal_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataFinal);
        }

        private void AbrirCalendario(TextBox campo)
        {
            // Text that cannot be parsed opens the calendar on today.
            DateTime dataBase = ObterDataCampo(campo) ?? DateTime.Today;
            var calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = dataBase,
                DisplayDate = dataBase,
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            var corpo = new Border
            {
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };

            // A new popup and calendar are built on every call. With StaysOpen false, clicking
            // outside closes the popup without changing the field.
            var popup = new Popup
            {
                PlacementTarget = campo,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = corpo
            };

            // The handler is attached after SelectedDate is first set, so only a date the user
            // picks writes back to the field, closes the popup and returns focus.
            calendario.SelectedDatesChanged += (_, _) =>
            {
                if (calendario.SelectedDate.HasValue)
                {
                    DefinirCampoData(campo, calendario.SelectedDate.Value);
                    popup.IsOpen = false;
                    campo.Focus();
                }
            };

            popup.IsOpen = true;
            // Focusing the calendar lets arrow keys move through dates right away.
            calendario.Focus();
        }

        private void btnBuscar_Click(object sender, RoutedEventArgs e)
        {
            CarregarFechamentos();
        }

        private void CarregarFechamentos()
        {
            try
            {
                // Both fields must parse; otherwise a warning is shown and no query runs.
                if (ObterDataCampo(txtDataInicial) is not DateTime inicioNullable ||
                    ObterDataCampo(txtDataFinal) is not DateTime fimNullable)
                {
                    MensagemBox.Show("Informe um período válido.", "Histórico de Fechamentos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Time parts are dropped so the range is compared by whole days.
                var inicio = inicioNullable.Date;
                var fim = fimNullable.Date;
                if (inicio > fim)
                {
                    MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtDataInicial.Focus();
                    txtDataInicial.SelectAll();
                    return;
                }

                // Called before the connection is opened.
                FechamentoCaixaService.GarantirEstruturaConferencia();
                con.AbrirConexao();

                // gaveta_apurada is the opening amount, plus cash from sales that are not fiado
                // and not cancelled (net of change), plus cash delivery receipts and client credit
                // cancellations, plus fiado receipts whose type is not Pix or card, plus
                // Suprimento, minus Sangria. valor_recolhido takes valor_conferido, or
                // gaveta_apurada when that is null, and subtracts valor_final. For example,
                // opening 100, cash sales 250 and Sangria 50 give a gaveta of 300; with no counted
                // value and valor_final 100, valor_recolhido is 200. A divergence below 0.01 in
                // absolute value is OK. BETWEEN includes both end days.
                string sql = @"
SELECT
    c.id,
    COALESCE(NULLIF(c.operador, ''), u.nome, '-') AS operador_exibicao,
    c.data_abertura,
    c.data_fechamento,
    c.total_vendas,
    c.valor_final,
    c.valor_conferido,
    c.divergencia_caixa,
    c.observacao_divergencia,
    ((IFNULL(c.valor_inicial, 0)
      + IFNULL((SELECT SUM(v.pago_dinheiro - v.troco) FROM vendas v WHERE v.id_caixa = c.id AND v.eh_fiado = 0 AND v.status <> 'Cancelada'), 0)
      + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND m.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND m.forma_pagamento = 'DINHEIRO'), 0)
      + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%') AND m.tipo NOT LIKE '%Pix%' AND m.tipo NOT LIKE '%Cart%'), 0)
      + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND m.tipo = 'Suprimento'), 0))
      - IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND m.tipo = 'Sangria'), 0)) AS gaveta_apurada,
    (IFNULL(c.valor_conferido,
      ((IFNULL(c.valor_inicial, 0)
        + IFNULL((SELECT SUM(v.pago_dinheiro - v.troco) FROM vendas v WHERE v.id_caixa = c.id AND v.eh_fiado = 0 AND v.status <> 'Cancelada'), 0)
        + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND m.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND m.forma_pagamento = 'DINHEIRO'), 0)
        + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%') AND m.tipo NOT LIKE '%Pix%' AND m.tipo NOT LIKE '%Cart%'), 0)
        + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND m.tipo = 'Suprimento'), 0))
        - IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa = c.id AND m.tipo = 'Sangria'), 0)))
      - IFNULL(c.valor_final, 0)) AS valor_recolhido,
    CASE
        WHEN ABS(IFNULL(c.divergencia_caixa, 0)) < 0.01 THEN 'OK'
        WHEN c.divergencia_caixa > 0 THEN 'SOBRA'
        ELSE 'FALTA'
    END AS divergencia_tipo
FROM caixa c
LEFT JOIN usuarios u ON c.usuario_id = u.id
WHERE c.status = 'Fechado'
  AND DATE(c.data_fechamento) BETWEEN @ini AND @fim";

                // The filter is added only for non-blank text. It matches the id as text, the
                // stored operator, the user name or the divergence note.
                if (!string.IsNullOrWhiteSpace(txtBusca.Text))
                {
                    sql += " AND (CAST(c.id AS CHAR) LIKE @busca OR c.operador LIKE @busca OR u.nome LIKE @busca OR c.observacao_divergencia LIKE @busca)";
                }

                sql += " ORDER BY c.data_fechamento DESC, c.id DESC";

                using var cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@ini", inicio);
                cmd.Parameters.AddWithValue("@fim", fim);
                // The parameter is always added, even when the SQL has no @busca. Surrounding
                // percent signs make it a substring match, so "12" also matches id 112.
                cmd.Parameters.AddWithValue("@busca", "%" + (txtBusca.Text ?? string.Empty).Trim() + "%");

                var da = new MySqlDataAdapter(cmd);
                var dt = new DataTable();
                // The connection is already open here. The grid binds to the table's default view
                // and the summary shows the row count.
                da.Fill(dt);
                gridFechamentos.ItemsSource = dt.DefaultView;
                lblResumo.Text = $"{dt.Rows.Count} fechamento(s) encontrado(s)";
            }
            catch (Exception ex)
            {
                // Any failure is reported with its message, and the grid keeps the rows from the
                // last successful search.
                MensagemBox.Show("Erro ao carregar histórico de fechamentos:\n" + ex.Message, "Histórico de Fechamentos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void btnReimprimir_Click(object sender, RoutedEventArgs e)
        {
            ReimprimirSelecionado();
        }

        private void gridFechamentos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ReimprimirSelecionado();
        }

        private void ReimprimirSelecionado()
        {
            // A selection is needed, and the selected item must be a row view from the bound
            // table.
            if (gridFechamentos.SelectedItem is not DataRowView row)
            {
                MensagemBox.Show("Selecione um fechamento para reimprimir.", "Reimpressão", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Uses the id column returned by the query to choose which closing to print.
            int idCaixa = Convert.ToInt32(row["id"]);
            var frm = new FrmFechamentoImpressao(idCaixa)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            frm.ShowDialog();
            // The entry is written once the dialog closes; its result is not checked.
            LogService.Registrar(Sessao.NomeUsuario, "REIMPRESSAO_FECHAMENTO", $"Reimpressão do fechamento do caixa {idCaixa}.");
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the preview phase at window level, so Escape closes the window whichever
            // control has focus.
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
