/*
 * Builds a cash-flow report for a date range typed into two text boxes, reading MySQL and showing
 * the result in three grids plus summary labels. ProcessarDados is the hub: it validates the
 * dates, runs one UNION query that tags every row as ENTRADA, SAIDA, CONFERIR or TRANSFERENCIA,
 * and runs two extra totals queries. It then fills the grids, the per-payment-form totals and the
 * current drawer and account balances. The last table and the two extra totals are kept in fields,
 * which HTML printing and PDF export read, so these must run after a load. The shared connection
 * is opened and closed inside each ProcessarDados call.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using MySqlConnector;
using Microsoft.Win32;
using Pdv_2._0.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PdfColors = QuestPDF.Helpers.Colors;

namespace Pdv_2._0
{
    public partial class FrmFluxoCaixa : Window
    {
        /// <summary>
        /// Single connection wrapper shared by every query here; con.con is only open between
        /// AbrirConexao and the finally block of ProcessarDados, so any helper that uses it must be
        /// called inside that window.
        /// </summary>
        readonly Conexao con = new Conexao();
        /// <summary>
        /// Last table loaded by ProcessarDados, with the columns Data, TipoMovimento, Forma,
        /// Categoria, Descricao and Valor taken from the aliases of the first SELECT of the UNION.
        /// The PDF export reads it after reloading.
        /// </summary>
        DataTable ultimoRelatorio = new DataTable();
        /// <summary>
        /// Sum of card fees for the loaded period, shown as information only; it is never
        /// subtracted from the period balance. It keeps the previous value if a load throws before
        /// its query runs.
        /// </summary>
        private decimal totalTaxasCartaoPeriodo;
        /// <summary>
        /// Open credit-sale balance for sales made in the loaded period, filled by the second extra
        /// query in ProcessarDados and printed as information only in the labels, HTML and PDF.
        /// </summary>
        private decimal totalFiadoPendentePeriodo;

        public FrmFluxoCaixa()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The fields are filled before ProcessarDados because it parses them; for example, on day
        /// 15 of a month the first load covers day 1 through the whole of day 15.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Define o intervalo inicial como do primeiro dia do mês até o dia atual
            DefinirCampoData(txtDataInicio, new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
            DefinirCampoData(txtDataFim, DateTime.Now);

            PrepararCamposData();
            AtualizarVisualBotoes();
            ProcessarDados(false); // Carrega a visão inicial na tela sem abrir o navegador ainda
        }


        /// <summary>
        /// Runs each time the window regains focus and only restyles the date fields and buttons;
        /// it does not reload data.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            PrepararCamposData();
            AtualizarVisualBotoes();
        }

        private void PrepararCamposData()
        {
            AplicarVisualCampoData(txtDataInicio);
            AplicarVisualCampoData(txtDataFim);
        }

        /// <summary>
        /// Restyles a date box through AppTemaService; it is also called on focus and on every text
        /// change, so the colours are reapplied after each edit.
        /// </summary>
        private static void AplicarVisualCampoData(TextBox campo)
        {
            campo.Background = AppTemaService.Brush("#F8FAF9");
            campo.Foreground = AppTemaService.Brush("#263238");
            campo.CaretBrush = AppTemaService.Brush("#263238");
            campo.BorderBrush = AppTemaService.Brush("#AFC0C0");
            campo.SelectionBrush = AppTemaService.Brush("#F7D6B7");
            campo.SelectionTextBrush = AppTemaService.Brush("#263238");
        }

        /// <summary>
        /// Writes the date as dd/MM/yyyy and leaves the caret at the end with an empty selection,
        /// so further typing appends instead of replacing the text.
        /// </summary>
        private static void DefinirCampoData(TextBox campo, DateTime data)
        {
            campo.Text = data.ToString("dd/MM/yyyy");
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// Parses a date field with the pt-BR culture: exact formats first, then a lenient parse.
        /// It returns null when neither works, and callers treat null as an invalid or empty field.
        /// </summary>
        private static DateTime? ObterDataCampo(TextBox campo)
        {
            // A null Text becomes an empty string, which fails both parses below and yields null.
            var texto = (campo.Text ?? string.Empty).Trim();
            var ptBr = CultureInfo.GetCultureInfo("pt-BR");

            // Eight digits with no slashes match ddMMyyyy and are read as day, month, year;
            // one-digit day or month with slashes match d/M/yyyy.
            var formatosEntrada = new[]
            {
                "dd/MM/yyyy",
                "d/M/yyyy",
                "ddMMyyyy"
            };

            if (DateTime.TryParseExact(texto, formatosEntrada, ptBr, DateTimeStyles.None, out var dataFormatada))
            {
                return dataFormatada;
            }

            // The lenient fallback accepts other pt-BR forms, such as a date followed by a time,
            // still reading the day before the month.
            if (DateTime.TryParse(texto, ptBr, DateTimeStyles.None, out var dataLivre))
            {
                return dataLivre;
            }

            return null;
        }

        /// <summary>
        /// On focus, the field is restyled and the caret is moved to the end. The caret move is
        /// queued at ContextIdle so it runs after the TextBox finishes its own focus handling,
        /// which could otherwise leave a different caret position or selection.
        /// </summary>
        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            AplicarVisualCampoData(campo);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Rewrites a parseable entry in the canonical dd/MM/yyyy form; unparseable text is left as
        /// typed, and ProcessarDados rejects it later with a warning.
        /// </summary>
        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            if (ObterDataCampo(campo) is DateTime data)
            {
                DefinirCampoData(campo, data);
            }
        }

        private void CampoData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            AplicarVisualCampoData(campo);
        }

        /// <summary>
        /// Rejects the whole typed chunk if any character is neither a digit nor a slash, so
        /// letters and other separators never reach the box through typing.
        /// </summary>
        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');
        }

        /// <summary>
        /// Enter normalises the date and moves focus to the next control, and Alt+Down opens the
        /// calendar popup; other keys pass through untouched.
        /// </summary>
        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox campo)
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                // Reuses the lost-focus normalisation directly, so the text is already in
                // dd/MM/yyyy before focus moves on.
                CampoData_LostFocus(campo, new RoutedEventArgs());
                campo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so the
            // real key is read from there to detect Alt+Down.
            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            if (tecla == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                AbrirCalendario(campo);
                e.Handled = true;
            }
        }

        private void btnDataInicio_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataInicio);
        }

        private void btnDataFim_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataFim);
        }

        /// <summary>
        /// Opens a new calendar popup under the field, preselected with the field's date or with
        /// today when the text does not parse. StaysOpen false closes it on a click outside.
        /// </summary>
        private void AbrirCalendario(TextBox campo)
        {
            var dataAtual = ObterDataCampo(campo) ?? DateTime.Today;
            var calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = dataAtual,
                DisplayDate = dataAtual,
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            var borda = new Border
            {
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };

            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = campo,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = borda
            };

            // Choosing a date writes it back in dd/MM/yyyy, closes the popup and returns focus to
            // the text box.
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
            calendario.Focus();
        }


        private void btnFiltrar_Click(object sender, RoutedEventArgs e)
        {
            ProcessarDados(false);
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            // Gera o relatório em HTML e abre no navegador padrão para impressão
            ProcessarDados(true);
        }

        private void btnExportarPdf_Click(object sender, RoutedEventArgs e)
        {
            // The data is reloaded first so the PDF follows the dates now typed. The cache is
            // emptied beforehand, so if that load fails there is nothing to export.
            ultimoRelatorio = new DataTable();
            ProcessarDados(false);

            if (ultimoRelatorio.Rows.Count == 0)
            {
                MensagemBox.Show("Não há dados para exportar no período selecionado.", "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The selected report type decides both the suggested file name and which rows
            // FiltrarRelatorio keeps.
            string tipoSelecionado = ObterTipoRelatorioSelecionado();

            var dialog = new SaveFileDialog
            {
                Title = "Salvar relatório para o contador",
                Filter = "Arquivo PDF (*.pdf)|*.pdf",
                FileName = $"FluxoCaixa_{tipoSelecionado}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            // ShowDialog returns a nullable bool, so both cancel (false) and a closed dialog
            // (null) stop the export here.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The PDF is built from a filtered copy, so the cached full table stays intact for
                // later calls.
                DataTable dadosFiltrados = FiltrarRelatorio(ultimoRelatorio, tipoSelecionado);
                GerarPdf(dadosFiltrados, dialog.FileName, tipoSelecionado);

                MensagemBox.Show("PDF exportado com sucesso.", "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Information);

                // Opens the saved file with whatever application the shell associates with .pdf.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = dialog.FileName,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao exportar PDF:\n\n" + ex.Message, "Exportar PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Reloads the report from the two date fields into the grids, labels and fields. When
        /// abrirHtml is true, it also writes and opens a printable HTML page. Validation failures
        /// return before the connection is opened and leave the previous screen contents as they
        /// were.
        /// </summary>
        private void ProcessarDados(bool abrirHtml)
        {
            DateTime? dataInicio = ObterDataCampo(txtDataInicio);
            DateTime? dataFim = ObterDataCampo(txtDataFim);

            if (!dataInicio.HasValue || !dataFim.HasValue)
            {
                MensagemBox.Show("Por favor, selecione as datas corretamente.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Inclui o dia final inteiro usando DateTime.Date puro, sem chance de rollover de meia-noite
            DateTime dIni = dataInicio.Value.Date;
            // The end bound is exclusive at midnight after the chosen last day; for example,
            // picking day 10 to day 12 queries from day 10 00:00 up to, but not including, day 13
            // 00:00.
            DateTime dFim = dataFim.Value.Date.AddDays(1);

            // Because dFim is already one day past the last day, equal start and end dates pass
            // and give a one-day window; only a start later than the end is rejected.
            if (dIni >= dFim)
            {
                MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DataTable dt = new DataTable();

            try
            {
                con.AbrirConexao();
                // The expense branch joins contas_financeiras, which only this service creates.
                ContaFinanceiraService.GarantirEstrutura(con.con);

                // Six SELECTs are combined. Non-credit sales yield one row per payment part: cash,
                // which is cash paid minus change clamped at zero, then PIX, then card. For
                // example, 50 paid in cash with 10 change plus 20 by PIX gives a cash row of 40
                // and a PIX row of 20. Receipts in movimentacoes get a normalised Forma and a
                // Categoria of PIX, CARTAO or DINHEIRO from pattern matches. Paid bills become
                // SAIDA rows. Sangria, suprimento, exit and confirmed reversal movements are
                // tagged by origem, with SANGRIA_GUARDA marked TRANSFERENCIA and unclassified ones
                // marked CONFERIR.
                string sql = @"
SELECT data_venda AS Data, 'ENTRADA' AS TipoMovimento, 'DINHEIRO' AS Forma,
       'DINHEIRO' AS Categoria, CONCAT('Venda PDV #', id) AS Descricao,
       GREATEST(0, IFNULL(pago_dinheiro,0)-IFNULL(troco,0)) AS Valor
FROM vendas WHERE eh_fiado=0 AND pago_dinheiro-IFNULL(troco,0)>0
AND data_venda >= @dataIni AND data_venda < @dataFim
UNION ALL
SELECT data_venda, 'ENTRADA',
       CASE UPPER(TRIM(IFNULL(tipo_pix,'')))
            WHEN 'MAQUININHA' THEN 'PIX NA MAQUININHA'
            WHEN 'TELEFONE' THEN 'PIX NA CONTA/TELEFONE'
            WHEN 'SISTEMA/ML' THEN 'PIX NO SISTEMA/ML'
            ELSE 'PIX' END,
       'PIX', CONCAT('Venda PDV #', id), pago_pix
FROM vendas WHERE eh_fiado=0 AND pago_pix>0
AND data_venda >= @dataIni AND data_venda < @dataFim
UNION ALL
SELECT data_venda, 'ENTRADA', IFNULL(NULLIF(tipo_cartao,''),'CARTÃO'), 'CARTAO', CONCAT('Venda PDV #', id), pago_cartao
FROM vendas WHERE eh_fiado=0 AND pago_cartao>0
AND data_venda >= @dataIni AND data_venda < @dataFim
UNION ALL
SELECT data_hora, 'ENTRADA',
       CASE
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%PIX%MAQUIN%' THEN 'PIX NA MAQUININHA'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) IN ('PIX','PIX TELEFONE','PIX NA CONTA','PIX NA CONTA/TELEFONE') THEN 'PIX NA CONTA/TELEFONE'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%PIX%SISTEMA%ML%' THEN 'PIX NO SISTEMA/ML'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%DEBITO%' THEN 'CARTÃO DE DÉBITO'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%CREDITO%' THEN 'CARTÃO DE CRÉDITO'
            ELSE UPPER(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo)) END,
       CASE WHEN UPPER(CONCAT(IFNULL(forma_pagamento,''),' ',IFNULL(motivo,''),' ',tipo)) LIKE '%PIX%' THEN 'PIX'
            WHEN UPPER(CONCAT(IFNULL(forma_pagamento,''),' ',IFNULL(motivo,''),' ',tipo)) LIKE '%CART%' THEN 'CARTAO'
            ELSE 'DINHEIRO' END,
       CASE
            WHEN UPPER(IFNULL(origem,'')) LIKE 'RECEBIMENTO_FIADO%' THEN
                 CONCAT(
                     REPLACE(COALESCE(NULLIF(descricao,''),tipo), 'Recebimento Fiado - ', 'Recebido de '),
                     ' | Forma: ',
                     CASE
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%PIX%MAQUIN%' THEN 'PIX NA MAQUININHA'
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) IN ('PIX','PIX TELEFONE','PIX NA CONTA','PIX NA CONTA/TELEFONE') THEN 'PIX NA CONTA/TELEFONE'
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%DEBITO%' THEN 'CARTÃO DE DÉBITO'
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%CREDITO%' THEN 'CARTÃO DE CRÉDITO'
                         ELSE UPPER(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo)) END,
                     ' | Recebido por: ', COALESCE(NULLIF(usuario,''),'Não informado'))
            ELSE COALESCE(NULLIF(descricao,''), motivo, tipo) END,
       valor
FROM movimentacoes
WHERE (tipo LIKE '%Fiado%' OR UPPER(tipo)='ENTRADA' OR UPPER(tipo) LIKE '%RECEBIMENTO%')
AND UPPER(IFNULL(origem,'')) <> 'CREDITO_CLIENTE_CANCELAMENTO'
AND data_hora >= @dataIni AND data_hora < @dataFim
UNION ALL
SELECT cp.data_pagamento, 'SAIDA',
       CONCAT(COALESCE(NULLIF(cp.forma_pagamento,''),'-'), ' / ',
              COALESCE(NULLIF(cp.origem_recurso,''),NULLIF(cp.local_pagamento,''),'Não informado'),
              IF(cf.nome IS NOT NULL, CONCAT(' — ', cf.nome), '')),
       'DESPESA', CONCAT('Conta #',cp.id,': ',IFNULL(cp.descricao,''),
                         IF(f.nome IS NOT NULL, CONCAT(' - ',f.nome),'')), cp.valor
FROM contas_pagar cp
LEFT JOIN fornecedores f ON f.id=cp.fornecedor_id
LEFT JOIN contas_financeiras cf ON cf.id=cp.conta_financeira_id
WHERE UPPER(TRIM(cp.status)) IN ('PAGO','PAGA')
AND cp.data_pagamento >= @dataIni AND cp.data_pagamento < @dataFim
UNION ALL
SELECT data_hora,
       CASE WHEN UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(origem,'')) IN ('CANCELAMENTO_VENDA','CANCELAMENTO_ENTREGA') THEN 'SAIDA'
            WHEN UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(origem,'')) IN ('SANGRIA_DESPESA','SANGRIA_RETIRADA_PROPRIETARIO','SANGRIA_USO_INTERNO') THEN 'SAIDA'
            WHEN UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(origem,''))='SANGRIA_GUARDA' THEN 'TRANSFERENCIA'
            WHEN UPPER(tipo) IN ('SANGRIA','SUPRIMENTO') AND UPPER(IFNULL(origem,'')) <> 'TROCA_GARANTIA' THEN 'CONFERIR'
            ELSE 'SAIDA' END,
       CASE WHEN UPPER(IFNULL(origem,''))='SANGRIA_GUARDA' THEN 'SANGRIA — GUARDA/COFRE/BANCO'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_DESPESA' THEN 'SANGRIA — DESPESA'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_USO_INTERNO' THEN 'SANGRIA — USO INTERNO'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_RETIRADA_PROPRIETARIO' THEN 'RETIRADA DO PROPRIETÁRIO'
            ELSE COALESCE(NULLIF(forma_pagamento,''),tipo) END,
       CASE WHEN UPPER(IFNULL(origem,''))='SANGRIA_DESPESA' THEN 'DESPESA'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_USO_INTERNO' THEN 'USO INTERNO'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_RETIRADA_PROPRIETARIO' THEN 'RETIRADA'
            WHEN UPPER(tipo) LIKE 'ESTORNO%' OR UPPER(IFNULL(origem,'')) IN ('TROCA_GARANTIA','CANCELAMENTO_VENDA','CANCELAMENTO_ENTREGA') THEN 'DEVOLUCAO'
            WHEN UPPER(tipo) IN ('SANGRIA','SUPRIMENTO') THEN UPPER(tipo) ELSE 'DESPESA' END,
       COALESCE(NULLIF(descricao,''),motivo,tipo), valor
FROM movimentacoes
WHERE (UPPER(tipo) IN ('SANGRIA','SUPRIMENTO','SAIDA','SAÍDA')
       OR (UPPER(tipo) LIKE 'ESTORNO%' AND UPPER(IFNULL(status_estorno,''))='CONFIRMADO'))
AND NOT (UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(motivo,''))='PAGAMENTO CONTA')
AND data_hora >= @dataIni AND data_hora < @dataFim
ORDER BY Data DESC";

                // The same two DateTime values are bound here and in both queries below, so all
                // three cover exactly the same half-open window.
                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@dataIni", dIni);
                cmd.Parameters.AddWithValue("@dataFim", dFim);

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                da.Fill(dt);

                // Guarda no cache para a exportação do PDF ler os dados de forma limpa sem rebater no MySQL de novo
                ultimoRelatorio = dt;

                // Sums card fees of non-credit card sales in the window; COALESCE turns an empty
                // set into 0, and the ?? 0m below covers a null scalar.
                using (var cmdTaxas = new MySqlCommand(@"
                    SELECT COALESCE(SUM(taxa_cartao), 0)
                    FROM vendas
                    WHERE eh_fiado = 0
                      AND pago_cartao > 0
                      AND data_venda >= @dataIni
                      AND data_venda < @dataFim", con.con))
                {
                    cmdTaxas.Parameters.AddWithValue("@dataIni", dIni);
                    cmdTaxas.Parameters.AddWithValue("@dataFim", dFim);
                    totalTaxasCartaoPeriodo = Convert.ToDecimal(cmdTaxas.ExecuteScalar() ?? 0m);
                }

                // For each receivable tied to a sale dated in the window, the remaining amount is
                // valor minus valor_pago, clamped at zero: 100 with 30 paid counts 70, while 100
                // with 120 paid counts 0. Cancelled sales and cancelled receivables are excluded.
                // The window filters on the sale date, not on any payment date.
                using (var cmdFiado = new MySqlCommand(@"
                    SELECT COALESCE(SUM(GREATEST(0, cr.valor - COALESCE(cr.valor_pago, 0))), 0)
                    FROM contas_receber cr
                    INNER JOIN vendas vf ON vf.id = cr.id_venda
                    WHERE vf.data_venda >= @dataIni
                      AND vf.data_venda < @dataFim
                      AND UPPER(COALESCE(vf.status, '')) <> 'CANCELADA'
                      AND UPPER(COALESCE(cr.status, '')) NOT IN ('CANCELADO', 'CANCELADA')", con.con))
                {
                    cmdFiado.Parameters.AddWithValue("@dataIni", dIni);
                    cmdFiado.Parameters.AddWithValue("@dataFim", dFim);
                    totalFiadoPendentePeriodo = Convert.ToDecimal(cmdFiado.ExecuteScalar() ?? 0m);
                }

                // Entradas: recebimentos que de fato entram no caixa
                DataView viewEntradas = new DataView(dt) { RowFilter = "TipoMovimento = 'ENTRADA'" };
                gridEntradas.ItemsSource = viewEntradas;

                // Saídas: contas a pagar pagas, despesas, devoluções e retiradas
                DataView viewSaidas = new DataView(dt) { RowFilter = "TipoMovimento = 'SAIDA'" };
                gridSaidas.ItemsSource = viewSaidas;

                // CONFERIR and TRANSFERENCIA rows appear only in this grid; the entry and exit
                // grids and CalcularTotaisPorForma ignore them, so they never change the period
                // balance.
                gridConferir.ItemsSource = new DataView(dt) { RowFilter = "TipoMovimento = 'CONFERIR' OR TipoMovimento = 'TRANSFERENCIA'" };

                // The company summary is computed over the whole unfiltered table, regardless of
                // the report type chosen in the combo box.
                var resumoEmpresa = FluxoEmpresaService.Calcular(dt);
                lblDespesas.Text = resumoEmpresa.Despesas.ToString("C2");
                lblDevolucoes.Text = resumoEmpresa.Devolucoes.ToString("C2");
                lblMovimentosCaixa.Text = $"Guardado/cofre/banco: {resumoEmpresa.Sangrias:C2}  |  Suprimentos/antigos: {resumoEmpresa.Suprimentos:C2} — fora do saldo  |  Retiradas do proprietário: {resumoEmpresa.Retiradas:C2} — reduzem o saldo";
                lblExplicacao.Text = FluxoEmpresaService.Explicacao(resumoEmpresa);

                // Calcular separadamente os totais na tela para DINHEIRO, CARTÃO e os tipos específicos de PIX
                CalcularTotaisPorForma(dt,
                    out decimal totalEntradas,
                    out decimal totalDinheiro,
                    out decimal totalPix,
                    out decimal totalPixContaTelefone,
                    out decimal totalPixMaquininha,
                    out decimal totalPixSistemaMl,
                    out decimal totalPixSemIdentificacao,
                    out decimal totalCartao,
                    out decimal totalSaidas,
                    out decimal saldoLiquido);

                lblEntradasDinheiro.Text = totalDinheiro.ToString("C2");
                lblEntradasPix.Text = totalPix.ToString("C2");
                lblDetalhesPix.Text = $"Conta/telefone: {totalPixContaTelefone:C2}  •  Maquininha: {totalPixMaquininha:C2}";
                // The Sistema/ML and unidentified PIX parts are appended only when they are
                // greater than zero, so the label stays short in the usual case.
                if (totalPixSistemaMl > 0)
                {
                    lblDetalhesPix.Text += $"  •  Sistema/ML: {totalPixSistemaMl:C2}";
                }
                if (totalPixSemIdentificacao > 0)
                {
                    lblDetalhesPix.Text += $"  •  Sem identificação: {totalPixSemIdentificacao:C2}";
                }
                lblEntradasCartao.Text = totalCartao.ToString("C2");
                lblTaxasCartao.Text = totalTaxasCartaoPeriodo.ToString("C2");
                lblFiadoPendente.Text = totalFiadoPendentePeriodo.ToString("C2");
                lblTotalEntradas.Text = totalEntradas.ToString("C2");

                lblTotalSaidas.Text = totalSaidas.ToString("C2");
                // Splits the same exit rows by where the money left from, reading the text of the
                // Forma column.
                CalcularSaidasPorOrigem(dt,
                    out decimal saidasCaixa,
                    out decimal saidasContas,
                    out decimal saidasNaoIdentificadas);
                lblOrigemSaidas.Text = $"Caixa/gaveta: {saidasCaixa:C2}  •  Banco/carteira: {saidasContas:C2}";
                if (saidasNaoIdentificadas > 0)
                {
                    lblOrigemSaidas.Text += $"  •  Não identificado: {saidasNaoIdentificadas:C2}";
                }

                // The three-section custom format uses pt-BR separators: 1234.5 shows as "+ R$
                // 1.234,50", -20 as "- R$ 20,00", and zero as the fixed third section.
                lblSaldoLiquido.Text = saldoLiquido.ToString("+ R$ #,##0.00;- R$ #,##0.00;R$ 0,00", CultureInfo.GetCultureInfo("pt-BR"));
                // This step queries the database, so it has to stay before the finally block that
                // closes the connection.
                AtualizarSaldosAtuais();
                ConfigurarCoresSaldo(saldoLiquido);

                // Printing filters the table by the selected type and recomputes the totals over
                // only those rows, so with a single payment type chosen the HTML balance equals
                // that type's entries, with no exits.
                if (abrirHtml)
                {
                    DataTable dadosParaImprimir = FiltrarRelatorio(dt, ObterTipoRelatorioSelecionado());
                    CalcularTotais(dadosParaImprimir, out decimal entradasPrint, out decimal saidasPrint, out decimal saldoPrint);
                    GerarHtml(dadosParaImprimir, entradasPrint, saidasPrint, saldoPrint);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the connection, the queries or the services ends up here; the
                // controls updated before the failing step keep their new values.
                MensagemBox.Show("Erro ao gerar o relatório:\n\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The connection is closed on every path that reaches the try block, including
                // errors, and the buttons are restyled afterwards.
                con.FecharConexao();
                AtualizarVisualBotoes();
            }
        }

        private void AtualizarVisualBotoes()
        {
            AplicarVisualBotao(btnFiltrar, "#F18420");
            AplicarVisualBotao(btnImprimir, "#0F766E");
            AplicarVisualBotao(btnExportarPdf, "#0F766E");
        }

        /// <summary>
        /// Opacity is forced back to 1, so a disabled button is told apart only by its weaker
        /// shadow: 0.08 opacity, blur 5 and depth 1, against 0.18, 10 and 2 when enabled.
        /// </summary>
        private static void AplicarVisualBotao(Button botao, string cor)
        {
            botao.Background = Brush(cor);
            botao.BorderBrush = Brush(cor);
            botao.Foreground = Brushes.White;
            botao.BorderThickness = new Thickness(0);
            botao.Opacity = 1;
            botao.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = botao.IsEnabled ? 0.18 : 0.08,
                BlurRadius = botao.IsEnabled ? 10 : 5,
                ShadowDepth = botao.IsEnabled ? 2 : 1
            };
        }

        /// <summary>
        /// Parses a "#RRGGBB" string through WPF's BrushConverter and casts the result to a solid
        /// brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        }

        /// <summary>
        /// Window-wide shortcuts, handled in the preview phase so they run before the focused
        /// control sees the key. Ctrl+P prints, and F5, F6 and Escape work only with no modifier
        /// held.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only Ctrl, Alt and Shift are kept, so the Windows key does not stop a shortcut from
            // matching.
            var modificadores = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);

            // Ctrl+P matches only with Ctrl alone; Ctrl+Shift+P falls through to the no-modifier
            // check below and is ignored.
            if (modificadores == ModifierKeys.Control && tecla == Key.P)
            {
                btnImprimir_Click(btnImprimir, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (modificadores != ModifierKeys.None)
            {
                return;
            }

            if (tecla == Key.F5)
            {
                btnFiltrar_Click(btnFiltrar, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (tecla == Key.F6)
            {
                btnExportarPdf_Click(btnExportarPdf, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (tecla == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Colours the balance card green for a positive balance, red for a negative one, and a
        /// neutral teal for exactly zero.
        /// </summary>
        private void ConfigurarCoresSaldo(decimal saldo)
        {
            if (saldo > 0)
            {
                cardSaldo.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(228, 244, 236)); // verde muito claro
                cardSaldo.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(117, 183, 155));
                lblSaldoLiquido.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(15, 118, 110));
            }
            else if (saldo < 0)
            {
                cardSaldo.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(249, 232, 232)); // vermelho muito claro
                cardSaldo.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(233, 154, 154));
                lblSaldoLiquido.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(161, 40, 40));
            }
            else
            {
                cardSaldo.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(230, 240, 239));
                cardSaldo.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(121, 169, 165));
                lblSaldoLiquido.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(18, 143, 123));
            }
        }

        private string ObterTipoRelatorioSelecionado()
        {
            if (cbTipoRelatorio.SelectedItem is ComboBoxItem item)
            {
                return (item.Content?.ToString() ?? "Todos").ToUpperInvariant().Replace("Á", "A").Replace("Ãƒ", "A");
            }

            return "TODOS";
        }

        private static DataTable FiltrarRelatorio(DataTable dt, string tipoSelecionado)
        {
            if (tipoSelecionado == "TODOS")
            {
                return dt.Copy();
            }

            // Any type starting with "CART" is mapped to the CARTAO category used in the SQL, so
            // accented or unaccented spellings both match.
            string categoriaSelecionada = tipoSelecionado.StartsWith("CART", StringComparison.OrdinalIgnoreCase) ? "CARTAO" : tipoSelecionado;
            DataRow[] linhasFiltradas = dt.Select($"TipoMovimento = 'ENTRADA' AND Categoria = '{categoriaSelecionada}'", "Data DESC");

            // CopyToDataTable throws on an empty sequence, so an empty match returns Clone
            // instead, which is a table with the same columns and no rows.
            return linhasFiltradas.Length == 0 ? dt.Clone() : linhasFiltradas.CopyToDataTable();
        }

        /// <summary>
        /// Sums ENTRADA and SAIDA values and skips null values; CONFERIR and TRANSFERENCIA rows
        /// count toward neither total. On an entries-only table the balance equals the entries.
        /// </summary>
        private static void CalcularTotais(DataTable dt, out decimal totalEntradas, out decimal totalSaidas, out decimal saldoLiquido)
        {
            totalEntradas = 0m;
            totalSaidas = 0m;

            foreach (DataRow row in dt.Rows)
            {
                if (row["Valor"] == DBNull.Value)
                {
                    continue;
                }

                decimal v = Convert.ToDecimal(row["Valor"]);
                if (row["TipoMovimento"].ToString() == "ENTRADA") totalEntradas += v;
                else if (row["TipoMovimento"].ToString() == "SAIDA") totalSaidas += v;
            }

            saldoLiquido = totalEntradas - totalSaidas;
        }

        /// <summary>
        /// Same entry and exit totals as CalcularTotais, plus a breakdown of entries by Categoria
        /// and, for PIX, by the text of Forma.
        /// </summary>
        private static void CalcularTotaisPorForma(
            DataTable dt,
            out decimal totalEntradas,
            out decimal dinheiro,
            out decimal pix,
            out decimal pixTelefone,
            out decimal pixMaquininha,
            out decimal pixSistema,
            out decimal pixSemIdentificacao,
            out decimal cartao,
            out decimal totalSaidas,
            out decimal saldoLiquido)
        {
            totalEntradas = 0m;
            dinheiro = 0m;
            pix = 0m;
            pixTelefone = 0m;
            pixMaquininha = 0m;
            pixSistema = 0m;
            pixSemIdentificacao = 0m;
            cartao = 0m;
            totalSaidas = 0m;

            foreach (DataRow row in dt.Rows)
            {
                if (row["Valor"] == DBNull.Value)
                {
                    continue;
                }

                decimal valor = Convert.ToDecimal(row["Valor"]);
                string tipoMovimento = row["TipoMovimento"].ToString() ?? "";
                string categoria = row["Categoria"].ToString() ?? "";
                string formaDetalhada = row["Forma"]?.ToString()?.Trim().ToUpperInvariant() ?? "";

                if (tipoMovimento == "ENTRADA")
                {
                    totalEntradas += valor;
                    if (categoria == "DINHEIRO")
                    {
                        dinheiro += valor;
                    }
                    else if (categoria == "PIX")
                    {
                        pix += valor;

                        // The first match wins, in this order: MAQUININHA, then TELEFONE or CONTA,
                        // then SISTEMA/ML. For example, "PIX NA CONTA/TELEFONE" goes to the
                        // phone/account bucket, while a bare "PIX" falls through to unidentified.
                        if (formaDetalhada.Contains("MAQUININHA", StringComparison.Ordinal))
                        {
                            pixMaquininha += valor;
                        }
                        else if (formaDetalhada.Contains("TELEFONE", StringComparison.Ordinal) ||
                                 formaDetalhada.Contains("CONTA", StringComparison.Ordinal))
                        {
                            pixTelefone += valor;
                        }
                        else if (formaDetalhada.Contains("SISTEMA/ML", StringComparison.Ordinal))
                        {
                            pixSistema += valor;
                        }
                        else
                        {
                            pixSemIdentificacao += valor;
                        }
                    }
                    else if (categoria == "CARTAO")
                    {
                        cartao += valor;
                    }
                }
                else if (tipoMovimento == "SAIDA")
                {
                    totalSaidas += valor;
                }
            }

            saldoLiquido = totalEntradas - totalSaidas;
        }

        /// <summary>
        /// Splits SAIDA rows by source using Forma: bill rows carry "form / origin", so "PIX /
        /// BANCO" counts as bank or wallet and "DINHEIRO / CAIXA" counts as drawer.
        /// </summary>
        private static void CalcularSaidasPorOrigem(DataTable dt, out decimal caixa, out decimal contas, out decimal naoIdentificadas)
        {
            caixa = 0m;
            contas = 0m;
            naoIdentificadas = 0m;

            foreach (DataRow row in dt.Rows)
            {
                if (row["Valor"] == DBNull.Value || row["TipoMovimento"].ToString() != "SAIDA")
                    continue;

                decimal valor = Convert.ToDecimal(row["Valor"]);
                string forma = row["Forma"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                // The bank and wallet test runs first, so a Forma containing both "/ BANCO" and "/
                // CAIXA" is counted as bank.
                if (forma.Contains("/ BANCO", StringComparison.Ordinal)
                    || forma.Contains("/ CARTEIRA", StringComparison.Ordinal))
                {
                    contas += valor;
                }
                else if (forma.Contains("/ CAIXA", StringComparison.Ordinal) ||
                    forma == "DINHEIRO" ||
                    forma.StartsWith("SANGRIA", StringComparison.Ordinal))
                {
                    caixa += valor;
                }
                else
                {
                    naoIdentificadas += valor;
                }
            }
        }

        /// <summary>
        /// Shows current balances that do not depend on the chosen period: open cash drawers from
        /// ObterSaldoAtualDosCaixasAbertos, plus active financial accounts except those of type
        /// CAIXA. Both calls use con.con, so the connection must already be open.
        /// </summary>
        private void AtualizarSaldosAtuais()
        {
            decimal saldoCaixas = ObterSaldoAtualDosCaixasAbertos(out int caixasAbertos);
            var contas = ContaFinanceiraService.ListarAtivas(con.con)
                .Where(c => !c.Tipo.Equals("CAIXA", StringComparison.OrdinalIgnoreCase))
                .ToList();
            decimal saldoContas = contas.Sum(c => c.Saldo);

            lblSaldoCaixaAtual.Text = saldoCaixas.ToString("C2");
            lblDetalheCaixaAtual.Text = caixasAbertos switch
            {
                0 => "Nenhum caixa aberto",
                1 => "1 caixa aberto",
                _ => $"{caixasAbertos} caixas abertos"
            };

            lblSaldoContasAtual.Text = saldoContas.ToString("C2");
            lblDetalheContasAtual.Text = contas.Count == 0
                ? "Nenhuma conta cadastrada"
                : string.Join("  •  ", contas.Select(c => $"{c.Nome}: {c.Saldo:C2}"));
            // The tooltip repeats the full account list, so it stays readable when the label is
            // cut short.
            lblDetalheContasAtual.ToolTip = lblDetalheContasAtual.Text;
            lblSaldoDisponivelAtual.Text = (saldoCaixas + saldoContas).ToString("C2");
        }

        /// <summary>
        /// Computes the expected cash in all open drawers together. For each drawer, it starts from
        /// the initial value, adds non-cancelled non-credit cash sales net of change, cash delivery
        /// and cancellation-credit movements, credit receipts not paid by PIX or card, and
        /// suprimentos, then subtracts sangrias. For example, 100 initial plus 250 net cash sales
        /// minus an 80 sangria gives 270.
        /// </summary>
        private decimal ObterSaldoAtualDosCaixasAbertos(out int quantidadeCaixas)
        {
            string sql = @"
SELECT COUNT(*), COALESCE(SUM(
    IFNULL(c.valor_inicial,0)
    + IFNULL((SELECT SUM(IFNULL(v.pago_dinheiro,0)-IFNULL(v.troco,0)) FROM vendas v
              WHERE v.id_caixa=c.id AND v.eh_fiado=0 AND UPPER(IFNULL(v.status,''))<>'CANCELADA'),0)
    + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m
              WHERE m.id_caixa=c.id AND m.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO')
                AND UPPER(IFNULL(m.forma_pagamento,''))='DINHEIRO'),0)
    + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m
              WHERE m.id_caixa=c.id AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%')
                AND UPPER(IFNULL(m.tipo,'')) NOT LIKE '%PIX%' AND UPPER(IFNULL(m.tipo,'')) NOT LIKE '%CART%'
                AND UPPER(IFNULL(m.forma_pagamento,'')) NOT LIKE '%PIX%' AND UPPER(IFNULL(m.forma_pagamento,'')) NOT LIKE '%CART%'),0)
    + IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa=c.id AND UPPER(m.tipo)='SUPRIMENTO'),0)
    - IFNULL((SELECT SUM(m.valor) FROM movimentacoes m WHERE m.id_caixa=c.id AND UPPER(m.tipo)='SANGRIA'),0)
),0)
FROM caixa c WHERE UPPER(c.status)='ABERTO'";
            using var cmd = new MySqlCommand(sql, con.con);
            using var reader = cmd.ExecuteReader();
            // COUNT(*) with aggregates always returns one row, even with no open drawers (0 and a
            // coalesced 0), so this branch guards only an unexpected empty result.
            if (!reader.Read())
            {
                quantidadeCaixas = 0;
                return 0m;
            }
            quantidadeCaixas = Convert.ToInt32(reader[0]);
            return reader[1] == DBNull.Value ? 0m : Convert.ToDecimal(reader[1]);
        }

        /// <summary>
        /// Builds a printable HTML page from the given rows. ENTRADA, SAIDA and CONFERIR rows go
        /// into three separate tables; TRANSFERENCIA rows are not listed in any table. Form and
        /// description text are HTML-encoded before insertion.
        /// </summary>
        private void GerarHtml(DataTable dt, decimal totalEntradas, decimal totalSaidas, decimal saldoLiquido)
        {
            var resumoEmpresa = FluxoEmpresaService.Calcular(dt);
            string explicacao = WebUtility.HtmlEncode(FluxoEmpresaService.Explicacao(resumoEmpresa));
            string linhasEntrada = "";
            string linhasSaida = "";
            string linhasConferir = "";

            // Rows are concatenated into strings by type; a row of any other type is skipped.
            foreach (DataRow r in dt.Rows)
            {
                DateTime data = Convert.ToDateTime(r["Data"]);
                string tipo = r["TipoMovimento"].ToString() ?? "";
                string forma = WebUtility.HtmlEncode(r["Forma"].ToString() ?? "-");
                string desc = WebUtility.HtmlEncode(r["Descricao"].ToString() ?? "");
                decimal val = Convert.ToDecimal(r["Valor"]);

                if (tipo == "CONFERIR")
                {
                    linhasConferir += $"<tr><td>{data:dd/MM/yyyy HH:mm}</td><td>{forma}</td><td>{desc}</td><td>{val:C2}</td></tr>";
                }
                else if (tipo == "ENTRADA")
                {
                    linhasEntrada += $@"
                        <tr>
                            <td>{data:dd/MM/yyyy HH:mm}</td>
                            <td><span class='badge-forma'>{forma}</span></td>
                            <td>{desc}</td>
                            <td class='text-right'><strong class='verde'>{val:C2}</strong></td>
                        </tr>";
                }
                else if (tipo == "SAIDA")
                {
                    linhasSaida += $@"
                        <tr>
                            <td>{data:dd/MM/yyyy HH:mm}</td>
                            <td><span class='badge-forma'>{forma}</span></td>
                            <td>{desc}</td>
                            <td class='text-right'><strong class='vermelho'>{val:C2}</strong></td>
                        </tr>";
                }
            }

            // Inside this interpolated string, CSS braces are doubled so they come out as literal
            // braces, and the body's onload calls window.print as soon as the page opens.
            string htmlContent = $@"
            <html>
            <head>
                <meta charset='utf-8'>
                <style>
                    body {{ font-family: 'Segoe UI', Arial, sans-serif; padding: 20px; color: #333; }}
                    h2 {{ text-align: center; color: #0F172A; margin-bottom: 5px; }}
                    .resumo-box {{ display: flex; justify-content: space-between; margin: 20px 0; padding: 15px; background: #F8FAFC; border: 1px solid #E2E8F0; border-radius: 8px; }}
                    .box {{ text-align: center; }}
                    .box strong {{ font-size: 20px; }}
                    .verde {{ color: #10B981; }}
                    .vermelho {{ color: #EF4444; }}
                    .azul {{ color: #3B82F6; }}
                    .badge-forma {{ background: #E2E8F0; padding: 2px 8px; border-radius: 4px; font-size: 11px; font-weight: bold; text-transform: uppercase; }}
                    table {{ width: 100%; border-collapse: collapse; font-size: 13px; margin-bottom: 20px; }}
                    th {{ background-color: #F1F5F9; color: #475569; padding: 8px; text-align: left; border-bottom: 2px solid #CBD5E1; }}
                    td {{ padding: 8px; border-bottom: 1px solid #E2E8F0; }}
                    .text-right {{ text-align: right; }}
                </style>
            </head>
            <body onload='window.print()'>
                <h2>SISTEMA SelviNia - FLUXO FINANCEIRO DA EMPRESA</h2>
                <p style='text-align:center;'>Período: {ObterDataCampo(txtDataInicio):dd/MM/yyyy} a {ObterDataCampo(txtDataFim):dd/MM/yyyy}</p>

                <div class='resumo-box'>
                    <div class='box'><span>RECEBIDO BRUTO</span><br><strong class='verde'>{totalEntradas:C2}</strong></div>
                    <div class='box'><span>CONTAS / DESPESAS</span><br><strong class='vermelho'>{resumoEmpresa.Despesas:C2}</strong></div>
                    <div class='box'><span>DEVOLUÇÕES / ESTORNOS</span><br><strong class='vermelho'>{resumoEmpresa.Devolucoes:C2}</strong></div>
                    <div class='box'><span>TAXAS DE CARTÃO (INFORMATIVO)</span><br><strong class='vermelho'>{totalTaxasCartaoPeriodo:C2}</strong></div>
                    <div class='box'><span>FIADO A RECEBER (INFORMATIVO)</span><br><strong class='vermelho'>{totalFiadoPendentePeriodo:C2}</strong></div>
                    <div class='box'><span>SALDO DO PERÍODO</span><br><strong class='azul'>{saldoLiquido:C2}</strong></div>
                </div>
                <p>{explicacao}</p>

                <h3 style='color:#047857'>ENTRADAS (RECEBIMENTOS)</h3>
                <table>
                    <thead>
                        <tr>
                            <th width='18%'>DATA</th>
                            <th width='15%'>FORMA</th>
                            <th width='47%'>DESCRIÇÃO</th>
                            <th width='20%' class='text-right'>VALOR</th>
                        </tr>
                    </thead>
                    <tbody>{linhasEntrada}</tbody>
                </table>

                <h3 style='color:#B91C1C'>SAÍDAS (PAGAMENTOS)</h3>
                <table>
                    <thead>
                        <tr>
                            <th width='18%'>DATA</th>
                            <th width='15%'>FORMA</th>
                            <th width='47%'>DESCRIÇÃO</th>
                            <th width='20%' class='text-right'>VALOR</th>
                        </tr>
                    </thead>
                    <tbody>{linhasSaida}</tbody>
                </table>
                <h3>SANGRIAS / SUPRIMENTOS — FORA DO SALDO, CONFERIR</h3>
                <p>Guardado/cofre/banco: {resumoEmpresa.Sangrias:C2} | Suprimentos: {resumoEmpresa.Suprimentos:C2} | Retiradas do proprietário: {resumoEmpresa.Retiradas:C2}</p>
                <table><thead><tr><th>Data</th><th>Tipo</th><th>Descrição</th><th>Valor</th></tr></thead><tbody>{linhasConferir}</tbody></table>
            </body>
            </html>";

            // The file name is fixed, so each print overwrites the previous temporary page before
            // the default browser opens it.
            string tempHtml = Path.Combine(Path.GetTempPath(), "RelatorioFluxo.html");
            File.WriteAllText(tempHtml, htmlContent);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = tempHtml,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Writes an A4 PDF with QuestPDF: a header with the type and period, six summary cards,
        /// the company explanation, and one table row per DataRow, with the value in green for
        /// ENTRADA and in red for any other type. The license must be set before Document.Create.
        /// </summary>
        private void GerarPdf(DataTable dt, string caminhoArquivo, string tipoSelecionado)
        {
            var resumoEmpresa = FluxoEmpresaService.Calcular(dt);
            QuestPDF.Settings.License = LicenseType.Community;

            // 1. Calcula os totais específicos apenas para os dados filtrados que estão entrando no PDF
            CalcularTotais(dt, out decimal totalEntradasPdf, out _, out decimal saldoLiquidoPdf);

            // 2. Lê as datas dos campos do filtro
            DateTime inicio = ObterDataCampo(txtDataInicio) ?? DateTime.Today;
            // If a field no longer parses, the header shows today instead of failing; the data
            // itself was already loaded earlier.
            DateTime fim = ObterDataCampo(txtDataFim) ?? DateTime.Today;

            // 3. Monta o título adaptado dependendo do filtro selecionado
            string tituloTipo = tipoSelecionado == "TODOS" ? "Todos os movimentos" : $"Recebimentos em {tipoSelecionado.ToLowerInvariant()}";

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(28);
                    page.Size(PageSizes.A4);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                    page.Header().Column(col =>
                    {
                        col.Item().Text("SISTEMA SelviNia - FLUXO FINANCEIRO DA EMPRESA")
                            .FontSize(16)
                            .Bold()
                            .FontColor(PdfColors.BlueGrey.Darken4);

                        col.Item().Text($"{tituloTipo} | Período: {inicio:dd/MM/yyyy} a {fim:dd/MM/yyyy}")
                            .FontSize(10)
                            .FontColor(PdfColors.Grey.Darken2);
                    });

                    page.Content().PaddingVertical(16).Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            // Each card takes an equal share of the row width, with 8 points of
                            // left padding between cards.
                            row.RelativeItem().Element(c => PdfResumoCard(c, "Recebido bruto", totalEntradasPdf, PdfColors.Green.Darken2));
                            row.RelativeItem().PaddingLeft(8).Element(c => PdfResumoCard(c, "Contas / despesas", resumoEmpresa.Despesas, PdfColors.Red.Darken2));
                            row.RelativeItem().PaddingLeft(8).Element(c => PdfResumoCard(c, "Devoluções / estornos", resumoEmpresa.Devolucoes, PdfColors.Red.Darken2));
                            row.RelativeItem().PaddingLeft(8).Element(c => PdfResumoCard(c, "Taxas de cartão (informativo)", totalTaxasCartaoPeriodo, PdfColors.Orange.Darken2));
                            row.RelativeItem().PaddingLeft(8).Element(c => PdfResumoCard(c, "Fiado a receber (informativo)", totalFiadoPendentePeriodo, PdfColors.Orange.Darken3));
                            row.RelativeItem().PaddingLeft(8).Element(c => PdfResumoCard(c, "Saldo do período", saldoLiquidoPdf, PdfColors.Blue.Darken2));
                        });

                        col.Item().PaddingTop(10).Text(FluxoEmpresaService.Explicacao(resumoEmpresa)).FontSize(8);
                        col.Item().PaddingTop(6).Text($"Transferências fora do saldo — guardado/cofre/banco: {resumoEmpresa.Sangrias:C2} | suprimentos: {resumoEmpresa.Suprimentos:C2} | retiradas do proprietário: {resumoEmpresa.Retiradas:C2}").FontSize(8);

                        col.Item().PaddingTop(16).Table(table =>
                        {
                            // Date, form and value have fixed widths in points, and the
                            // description column takes whatever width remains.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(82);
                                columns.ConstantColumn(76);
                                columns.RelativeColumn();
                                columns.ConstantColumn(82);
                            });

                            // QuestPDF repeats a table header on every page the table spans.
                            table.Header(header =>
                            {
                                PdfHeaderCell(header.Cell(), "Data");
                                PdfHeaderCell(header.Cell(), "Forma");
                                PdfHeaderCell(header.Cell(), "Descrição");
                                PdfHeaderCell(header.Cell(), "Valor");
                            });

                            foreach (DataRow row in dt.Rows)
                            {
                                DateTime data = Convert.ToDateTime(row["Data"]);
                                string forma = row["Forma"].ToString() ?? "-";
                                // The category is prefixed in brackets, for example "[PIX]" before
                                // the description, so filtered and mixed reports both show each
                                // row's bucket.
                                string descricao = $"[{row["Categoria"]}] {row["Descricao"]}";
                                decimal valor = Convert.ToDecimal(row["Valor"]);
                                bool entrada = row["TipoMovimento"].ToString() == "ENTRADA";

                                PdfBodyCell(table.Cell(), data.ToString("dd/MM/yyyy HH:mm"));
                                PdfBodyCell(table.Cell(), forma);
                                PdfBodyCell(table.Cell(), descricao);
                                PdfBodyCell(
                                    table.Cell(),
                                    valor.ToString("C2"),
                                    entrada ? PdfColors.Green.Darken2 : PdfColors.Red.Darken2,
                                    alinharDireita: true);
                            }
                        });
                    });

                    // The footer stamps the moment of generation, separate from the report period
                    // shown in the header.
                    page.Footer().AlignRight().Text(text =>
                    {
                        text.Span("Gerado em ");
                        text.Span(DateTime.Now.ToString("dd/MM/yyyy HH:mm")).SemiBold();
                    });
                });
            }).GeneratePdf(caminhoArquivo);
        }

        /// <summary>
        /// A bordered card with a small grey title above the value in bold 14-point text of the
        /// given colour.
        /// </summary>
        private static void PdfResumoCard(IContainer container, string titulo, decimal valor, string cor)
        {
            container
                .Border(1)
                .BorderColor(PdfColors.Grey.Lighten2)
                .Padding(10)
                .Column(col =>
                {
                    col.Item().Text(titulo).FontSize(9).FontColor(PdfColors.Grey.Darken2);
                    col.Item().Text(valor.ToString("C2")).Bold().FontSize(14).FontColor(cor);
                });
        }

        private static void PdfHeaderCell(IContainer container, string texto)
        {
            container
                .Background(PdfColors.Grey.Lighten3)
                .BorderBottom(1)
                .BorderColor(PdfColors.Grey.Lighten1)
                .Padding(5)
                .Text(texto)
                .Bold();
        }

        /// <summary>
        /// Body cell with a bottom rule. Alignment has to be chosen before Text, since colour and
        /// weight are set on the returned text descriptor, and they are applied only when a colour
        /// is given.
        /// </summary>
        private static void PdfBodyCell(IContainer container, string texto, string? cor = null, bool alinharDireita = false)
        {
            IContainer cell = container
                .BorderBottom(1)
                .BorderColor(PdfColors.Grey.Lighten3)
                .Padding(5);

            var descriptor = alinharDireita
                ? cell.AlignRight().Text(texto)
                : cell.Text(texto);

            if (!string.IsNullOrWhiteSpace(cor))
            {
                descriptor.FontColor(cor).SemiBold();
            }
        }
    }
}
