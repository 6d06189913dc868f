/*
 * Shows, prints and exports the closing statement of one cash shift, identified by the id passed
 * to the constructor. The constructor fills the window's labels from the company settings row, a
 * shift summary object and a time-ordered list of sales and cash movements, each rendered as one
 * fixed-width text line. The print and PDF handlers read only those label texts and list lines, so
 * any load step that fails or finds nothing shows up in both outputs as blank or placeholder
 * values. The receipt is drawn with GDI+ in a narrow or wide layout, chosen by the compact-receipt
 * setting, and the PDF is an A4 page built with QuestPDF.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Pdv_2._0
{
    public partial class FrmFechamentoImpressao : Window
    {
        /// <summary>
        /// One connection wrapper shared by the two methods that query directly; each opens it and
        /// closes it in its own finally block.
        /// </summary>
        private Conexao con = new Conexao();
        /// <summary>
        /// Shift id set once in the constructor; it filters both union branches of the movements
        /// query and is part of the suggested PDF file name.
        /// </summary>
        private int idCaixa;

        /// <summary>
        /// Load order matters: the layout is set first, and every label and list line must be
        /// filled here because the print and PDF paths later read the texts back instead of
        /// querying again.
        /// </summary>
        public FrmFechamentoImpressao(int idCaixaInformado)
        {
            InitializeComponent();

            // When the neon theme is active, both action buttons get the premium hover style and
            // are marked as managing their own visual state.
            if (AppTemaService.TemaNeonAtivo())
            {
                var estiloPremium = (Style)Resources["BotaoHoverPremium"];
                foreach (var botaoPremium in new[] { btnSalvarPdf, btnImprimir })
                {
                    botaoPremium.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
                    botaoPremium.Style = estiloPremium;
                }

                // The colour overrides wait until after Loaded and then run at ContextIdle
                // priority, so they are set only after the window has loaded and work queued at
                // higher dispatcher priorities has run.
                Loaded += (_, _) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
                {
                    btnSalvarPdf.Background = AppTemaService.Brush("#0F766E");
                    btnImprimir.Background = AppTemaService.Brush("#3B82F6");
                    foreach (var botaoPremium in new[] { btnSalvarPdf, btnImprimir })
                    {
                        botaoPremium.Effect = null;
                        botaoPremium.Foreground = System.Windows.Media.Brushes.White;
                    }
                });
            }

            // Stored before the loaders run, since all of them read this field.
            this.idCaixa = idCaixaInformado;

            AplicarLayoutBobina();
            CarregarDadosEmpresa();
            CarregarDadosFechamento();
            CarregarListaDeVendasDetalhada();
        }

        /// <summary>
        /// Sizes the on-screen preview to match the receipt width: narrow values when the compact
        /// setting is on, wider ones otherwise.
        /// </summary>
        private void AplicarLayoutBobina()
        {
            bool compacto = ThermalPrintHelper.IsCompactReceipt();

            Width = compacto ? 280 : 350;
            CupomFechamento.Margin = compacto ? new Thickness(8) : new Thickness(10);
            lblEmpresa.FontSize = compacto ? 13 : 14;
            lblCnpj.FontSize = compacto ? 10 : 11;
            // The header text is also reused verbatim as the column header on the printed receipt,
            // so its spacing must match the padding used for movement lines in
            // CarregarListaDeVendasDetalhada.
            lblCabecalhoMovimentos.Text = compacto
                ? "REF HR MOVTO  VALOR"
                : "REF   HORA  MOVIMENTO  VALOR CX";
            lblCabecalhoMovimentos.FontSize = compacto ? 9.5 : 11;
        }

        /// <summary>
        /// Reads only the first row of config_fiscal; if there is no row, or the query throws, the
        /// labels are left as they were.
        /// </summary>
        private void CarregarDadosEmpresa()
        {
            try
            {
                con.AbrirConexao();
                using (MySqlCommand cmd = new MySqlCommand("SELECT nome_fantasia, cnpj FROM config_fiscal LIMIT 1", con.con))
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // A null nome_fantasia becomes an empty string before upper-casing. The
                        // CNPJ on the next line is prefixed with no null check, so a null gives
                        // just the prefix.
                        lblEmpresa.Text = (dr["nome_fantasia"]?.ToString() ?? string.Empty).ToUpper();
                        lblCnpj.Text = "CNPJ: " + dr["cnpj"].ToString();
                    }
                }
            }
            catch { }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Fills every summary label from FechamentoCaixaService.ObterResumo. A null summary shows
        /// a warning and stops, leaving all amount labels untouched; any exception shows its
        /// message instead.
        /// </summary>
        private void CarregarDadosFechamento()
        {
            try
            {
                lblIdCaixa.Text = $"CAIXA Nº: {idCaixa}";
                FechamentoCaixaResumo resumo = FechamentoCaixaService.ObterResumo(idCaixa);
                if (resumo == null)
                {
                    MensagemBox.Show(
                        "Não foi possível localizar os dados do fechamento selecionado.",
                        "Caixa não encontrado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Operator and observation are upper-cased for the receipt; dates use day/month
                // and 24-hour time with no year.
                lblOperador.Text = "OPERADOR: " + resumo.Operador.ToUpper();
                lblAbertura.Text = "ABERTURA: " + resumo.DataAbertura.ToString("dd/MM HH:mm");
                // A summary without a closing date is labelled as an open register instead of
                // showing a time.
                lblFechamento.Text = resumo.DataFechamento.HasValue
                    ? "FECHAMENTO: " + resumo.DataFechamento.Value.ToString("dd/MM HH:mm")
                    : "CAIXA ABERTO";

                lblVendaDinheiro.Text = resumo.VendasDinheiro.ToString("C2");
                lblVendaCartao.Text = resumo.VendasCartaoLiquidas.ToString("C2");
                lblEstornosCartao.Text = resumo.TotalEstornosCartao.ToString("C2");
                lblVendaPix.Text = resumo.VendasPixLiquidas.ToString("C2");
                // When some Pix reversals came from cancellations, that amount is appended in
                // parentheses and flagged as already excluded, so the line tells the reader not to
                // subtract it again.
                lblEstornosPix.Text = resumo.EstornosPixCancelamento > 0
                    ? $"{resumo.EstornosPix:C2} (cancelados ja excluidos: {resumo.EstornosPixCancelamento:C2})"
                    : resumo.EstornosPix.ToString("C2");
                lblVendaPixMaquininha.Text = resumo.VendasPixMaquininha.ToString("C2");
                lblVendaPixTelefone.Text = resumo.VendasPixTelefone.ToString("C2");
                lblVendaPixSistemaMl.Text = resumo.VendasPixSistemaMl.ToString("C2");
                lblVendaFiadoLancada.Text = resumo.VendasFiadoLancadasLiquidas.ToString("C2");
                lblDevolucoesTrocas.Text = resumo.TotalDevolucoesTrocas.ToString("C2");
                lblTotalVendidoTurno.Text = resumo.TotalVendidoTurno.ToString("C2");

                lblFiadoDinheiro.Text = resumo.FiadoEmDinheiro.ToString("C2");
                lblFiadoCartao.Text = resumo.FiadoCartao.ToString("C2");
                lblFiadoPix.Text = resumo.FiadoPix.ToString("C2");
                lblVendaFiado.Text = resumo.FiadoTotalRecebido.ToString("C2");
                lblTotalRecebidoCaixa.Text = resumo.TotalEntradasRecebidas.ToString("C2");

                lblDescontos.Text = resumo.DescontosAVista.ToString("C2");
                lblCreditoClienteUsado.Text = resumo.CreditoClienteUsado.ToString("C2");
                lblAcrescimos.Text = resumo.AcrescimosAVista.ToString("C2");
                lblFatLiquido.Text = resumo.TotalGeralRecebido.ToString("C2");
                lblFatBruto.Text = resumo.FaturamentoBruto.ToString("C2");

                lblFundoInicial.Text = resumo.FundoInicial.ToString("C2");
                // The drawer section repeats the cash-sale and cash fiado amounts already shown
                // above, because the drawer total is built from these inflows.
                lblEntradaDinheiroGaveta.Text = resumo.VendasDinheiro.ToString("C2");
                lblEntradaFiadoDinheiroGaveta.Text = resumo.FiadoEmDinheiro.ToString("C2");
                lblSuprimentos.Text = resumo.Suprimentos.ToString("C2");
                lblSangrias.Text = resumo.Sangrias.ToString("C2");
                // A whole sentence rather than an amount: it separates cash refunds from
                // cancellations, already excluded from sales, from cash refunds for returns, which
                // are counted inside sangrias.
                lblEstornosDinheiro.Text = $"ESTORNOS EM DINHEIRO: {resumo.EstornosDinheiroCancelamento:C2} em cancelamentos (já excluídos); {resumo.DevolucoesDinheiro:C2} em devoluções (nas sangrias).";
                lblSaldoGaveta.Text = resumo.TotalGavetaFinal.ToString("C2");

                // Without a counted value, both counted and difference show a placeholder and the
                // difference is painted black.
                if (resumo.ValorConferido.HasValue)
                {
                    // Uses the stored divergence when the summary has one; otherwise computes
                    // counted minus expected drawer. Example: counted 100.00, drawer 102.50,
                    // giving -2.50.
                    decimal conferencia = resumo.DivergenciaCaixa ?? resumo.ValorConferido.Value - resumo.TotalGavetaFinal;
                    lblValorConferido.Text = resumo.ValorConferido.Value.ToString("C2");
                    // Any absolute difference under one cent prints as no difference, so 0.004 is
                    // treated as balanced.
                    lblDiferencaCaixa.Text = Math.Abs(conferencia) < 0.01m ? "SEM DIFERENÇA" : conferencia.ToString("C2");
                    // A shortage (negative) is red and a surplus (positive) dark orange; with the
                    // -2.50 example the label turns red.
                    lblDiferencaCaixa.Foreground = conferencia < 0 ? System.Windows.Media.Brushes.Red : conferencia > 0 ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.Black;
                }
                else
                {
                    lblValorConferido.Text = "A DEFINIR";
                    lblDiferencaCaixa.Text = "A DEFINIR";
                    lblDiferencaCaixa.Foreground = System.Windows.Media.Brushes.Black;
                }

                // Next-shift float and amount collected are only shown once the shift is closed
                // and a final value was recorded. A missing collected amount then prints as zero,
                // not as a placeholder.
                if (resumo.EstaFechado && resumo.ValorFinalRegistrado.HasValue)
                {
                    lblFundoProximoTurno.Text = resumo.ValorFinalRegistrado.Value.ToString("C2");
                    lblValorRecolhido.Text = (resumo.ValorRecolhido ?? 0).ToString("C2");
                }
                else
                {
                    lblFundoProximoTurno.Text = "A DEFINIR";
                    lblValorRecolhido.Text = "A DEFINIR";
                }

                // The observation line is collapsed when there is no text; the 57 mm and 80 mm
                // drawers check both its visibility and its text before printing it.
                if (!string.IsNullOrWhiteSpace(resumo.ObservacaoDivergencia))
                {
                    lblObsDivergencia.Text = "OBS. DIVERGÊNCIA: " + resumo.ObservacaoDivergencia.ToUpper();
                    lblObsDivergencia.Visibility = Visibility.Visible;
                }
                else
                {
                    lblObsDivergencia.Text = "";
                    lblObsDivergencia.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao gerar extrato: " + ex.Message); }
        }

        /// <summary>
        /// Adds one TextBlock per row of a union of sales and cash movements of this shift, ordered
        /// by time. Any failure is swallowed, so the panel may be partly filled or empty.
        /// </summary>
        private void CarregarListaDeVendasDetalhada()
        {
            try
            {
                // If the panel has not been created, nothing is loaded and the connection is never
                // opened.
                if (pnlVendasDetalhadas == null) return;

                // The same shared connection used for the company header; it is closed again in
                // this method's finally block.
                con.AbrirConexao();
                // First branch: sales of the shift except those with status Cancelada. The payment
                // code is picked by the first matching WHEN: delivery collected, delivery pending,
                // fiado, client credit with no cash, card or Pix, mixed with Pix by Pix type,
                // other mixes, card, Pix by type, and finally cash. The amount is zero for fiado
                // and for charge-on-delivery sales, else total minus discount plus surcharge.
                // Example: total 50, discount 5, surcharge 2 gives 47.
                string query = @"
                SELECT 
                    id as recibo,
                    DATE_FORMAT(data_venda, '%H:%i') as hora,
                    CASE 
                        WHEN EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = vendas.id AND e.cobrar_na_entrega = 1 AND e.recebido_em IS NOT NULL) THEN 'VDA-ENT-REC'
                        WHEN EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = vendas.id AND e.cobrar_na_entrega = 1) THEN 'VDA-ENT-PEND'
                        WHEN eh_fiado = 1 THEN 'VDA-FIADO'
                        WHEN EXISTS (
                            SELECT 1
                            FROM cliente_credito_valor_movimentos movCred
                            WHERE movCred.id_venda = vendas.id
                              AND UPPER(IFNULL(movCred.tipo, '')) = 'USO'
                        )
                        AND IFNULL(pago_dinheiro, 0) = 0
                        AND IFNULL(pago_cartao, 0) = 0
                        AND IFNULL(pago_pix, 0) = 0 THEN 'VDA-CRED'
                        WHEN pago_pix > 0 AND (IF(pago_cartao > 0, 1, 0) + IF(pago_pix > 0, 1, 0) + IF(pago_dinheiro > 0, 1, 0)) > 1 THEN
                            CASE
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'MAQUININHA' THEN 'MIX-PXM'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'TELEFONE' THEN 'MIX-PXT'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'SISTEMA/ML' THEN 'MIX-PXS'
                                ELSE 'VDA-MISTA'
                            END
                        WHEN (IF(pago_cartao > 0, 1, 0) + IF(pago_pix > 0, 1, 0) + IF(pago_dinheiro > 0, 1, 0)) > 1 THEN 'VDA-MISTA'
                        WHEN pago_cartao > 0 THEN 'CARTAO'
                        WHEN pago_pix > 0 THEN
                            CASE
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'MAQUININHA' THEN 'PIX-MAQ'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'TELEFONE' THEN 'PIX-TEL'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'SISTEMA/ML' THEN 'PIX-SIS'
                                ELSE 'PIX'
                            END
                        ELSE 'DINHEIRO'
                    END as pagamento,
                    IF(eh_fiado = 1 OR EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = vendas.id AND e.cobrar_na_entrega = 1),
                       0, (valor_total - desconto + acrescimo)) as liquido,
                    data_venda as data_ordem
                FROM vendas 
                WHERE id_caixa = @id_caixa AND status <> 'Cancelada'

                UNION ALL

                SELECT 
                    id as recibo,
                    DATE_FORMAT(data_hora, '%H:%i') as hora,
                    CASE 
                       WHEN origem = 'RECEBIMENTO_ENTREGA'
                            AND EXISTS (SELECT 1 FROM vendas vRec WHERE vRec.id = movimentacoes.id_venda AND UPPER(IFNULL(vRec.status, '')) = 'CANCELADA') THEN 'REC-ENT-CAN'
                       WHEN origem = 'RECEBIMENTO_ENTREGA' AND forma_pagamento = 'PIX' THEN 'REC-ENT-PX'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' AND forma_pagamento = 'CARTÃO DE CRÉDITO' THEN 'REC-ENT-CC'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' AND forma_pagamento = 'CARTÃO DE DÉBITO' THEN 'REC-ENT-CD'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' THEN 'REC-ENT-DN'
                       WHEN tipo LIKE '%Fiado Pix%' THEN 'REC-FI-PX'
                        WHEN (tipo LIKE '%Fiado Cartao%' OR tipo LIKE '%Fiado Cartão%')
                             AND UPPER(CONCAT(IFNULL(tipo, ''), ' ', IFNULL(motivo, ''), ' ', IFNULL(descricao, ''), ' ', IFNULL(origem, ''))) LIKE '%CRED%' THEN 'REC-FI-CC'
                        WHEN (tipo LIKE '%Fiado Cartao%' OR tipo LIKE '%Fiado Cartão%')
                             AND UPPER(CONCAT(IFNULL(tipo, ''), ' ', IFNULL(motivo, ''), ' ', IFNULL(descricao, ''), ' ', IFNULL(origem, ''))) LIKE '%DEB%' THEN 'REC-FI-CD'
                        WHEN tipo LIKE '%Fiado Cartao%' OR tipo LIKE '%Fiado Cartão%' THEN 'REC-FI-CR'
                        WHEN origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%' THEN 'REC-FI-DN'
                        WHEN tipo = 'Suprimento' THEN 'SUPRIM.'
                        WHEN tipo = 'Sangria' AND UPPER(IFNULL(motivo, '')) = 'PAGAMENTO CONTA' THEN 'PG-CONTA'
                        WHEN tipo = 'Sangria' AND UPPER(IFNULL(origem, '')) = 'FUNCIONARIO_VALE' THEN 'VALE-FUN'
                        WHEN tipo = 'Sangria' AND UPPER(IFNULL(origem, '')) = 'FUNCIONARIO_PAGAMENTO' THEN 'PG-FUNC'
                        WHEN tipo = 'Sangria' THEN 'SANGRIA'
                        WHEN UPPER(tipo) LIKE 'ESTORNO%' THEN 'ESTORNO'
                        ELSE UPPER(tipo)
                    END as pagamento,
                    CASE
                        WHEN origem = 'RECEBIMENTO_ENTREGA'
                             AND EXISTS (SELECT 1 FROM vendas vRec WHERE vRec.id = movimentacoes.id_venda AND UPPER(IFNULL(vRec.status, '')) = 'CANCELADA') THEN 0
                        WHEN UPPER(tipo) LIKE 'ESTORNO%' AND UPPER(IFNULL(origem, '')) IN ('CANCELAMENTO_VENDA', 'CANCELAMENTO_ENTREGA') THEN 0
                        WHEN tipo = 'Sangria' OR UPPER(tipo) LIKE 'ESTORNO%' THEN -valor
                        ELSE valor
                    END as liquido,
                    data_hora as data_ordem
                FROM movimentacoes
                WHERE id_caixa = @id_caixa
                ORDER BY data_ordem ASC";

                // Second branch: every movement row of the shift. A fiado card receipt whose
                // combined type, reason, description and origin text contains CRED becomes
                // REC-FI-CC even if it also contains DEB. Delivery receipts for cancelled sales
                // and reversals from cancellations show zero; sangrias and other reversals are
                // negated; everything else keeps its value. Sale ids and movement ids share the
                // recibo column, so the same number can appear for a sale and a movement.
                using (MySqlCommand cmd = new MySqlCommand(query, con.con))
                {
                    // One parameter feeds both branches; the ORDER BY on data_ordem merges sales
                    // and movements into one timeline.
                    cmd.Parameters.AddWithValue("@id_caixa", idCaixa);
                    using (MySqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // The compact setting is read again for every row, so the line format
                            // follows the setting at load time, not the window width.
                            bool compacto = ThermalPrintHelper.IsCompactReceipt();
                            string rec = dr["recibo"].ToString();
                            string hora = dr["hora"].ToString();
                            string pag = dr["pagamento"].ToString();
                            // Convert.ToDecimal is used because the union column may come back as
                            // different numeric types from the two branches.
                            decimal val = Convert.ToDecimal(dr["liquido"]);

                            string texto;
                            double fonte;
                            if (compacto)
                            {
                                // Compact row: reference padded to 4, time to 5, code cut and
                                // padded to 7, amount right-aligned in 7. Example: VDA-ENT-REC
                                // becomes VDA-ENT, and 12.5 formatted with two decimals becomes
                                // five characters padded on the left to seven.
                                rec = rec.PadRight(4);
                                hora = hora.PadRight(5);
                                if (pag.Length > 7) pag = pag.Substring(0, 7);
                                pag = pag.PadRight(7);
                                string valorTexto = val.ToString("N2").PadLeft(7);
                                // Single spaces between the padded fields line them up under the
                                // compact header text set in AplicarLayoutBobina; references or
                                // amounts longer than their width are not cut and push the later
                                // columns right.
                                texto = $"{rec} {hora} {pag} {valorTexto}";
                                fonte = 9.5;
                            }
                            else
                            {
                                // Wide row: widths 5, 6 and 9, and the amount padded to 8 after an
                                // R$ prefix; codes up to nine characters, such as VDA-ENT-REC cut
                                // to VDA-ENT-R, keep their distinguishing tail better than in the
                                // compact layout.
                                rec = rec.PadRight(5);
                                hora = hora.PadRight(6);
                                if (pag.Length > 9) pag = pag.Substring(0, 9);
                                pag = pag.PadRight(9);
                                string valorTexto = val.ToString("N2").PadLeft(8);
                                texto = $"{rec} {hora} {pag} R$ {valorTexto}";
                                fonte = 11;
                            }

                            // Consolas is monospaced, which keeps the padded columns aligned on
                            // screen; the same text is later re-wrapped in a monospaced font on
                            // the receipt and in the PDF.
                            var lbl = new TextBlock
                            {
                                Text = texto,
                                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                                FontSize = fonte,
                                Margin = new Thickness(0, 2, 0, 0)
                            };
                            pnlVendasDetalhadas.Children.Add(lbl);
                        }
                    }
                }
            }
            catch { }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Prints the drawn receipt on the configured paper, picking the 57 mm or 80 mm drawing
        /// routine from the compact setting.
        /// </summary>
        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The print button is hidden for the duration of the call and shown again in
                // finally, even when printing throws.
                btnImprimir.Visibility = Visibility.Collapsed;

                bool compacto = ThermalPrintHelper.IsCompactReceipt();
                // The routine is passed as a delegate that receives a Graphics and returns an int;
                // the explicit Func wrapper gives the conditional expression a common type for
                // both method groups.
                ThermalPrintHelper.PrintDrawnReceipt(
                    "Fechamento Caixa",
                    ThermalPrintHelper.GetConfiguredPaperName(),
                    ThermalPrintHelper.GetConfiguredPaperWidth(),
                    compacto ? new Func<System.Drawing.Graphics, int>(DesenharFechamento57mm) : DesenharFechamento80mm);
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao imprimir o comprovante de fechamento:\n" + ex.Message,
                    "Falha na Impressão",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                btnImprimir.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Asks for a target path, then builds the PDF from the current label texts; cancelling the
        /// dialog does nothing.
        /// </summary>
        private void btnSalvarPdf_Click(object sender, RoutedEventArgs e)
        {
            // Suggested name combines the shift id with the current date and time to the minute,
            // for example Fechamento_Caixa_42_ followed by the date and time.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Salvar fechamento em PDF",
                Filter = "Arquivo PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = $"Fechamento_Caixa_{idCaixa}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            // ShowDialog returns a nullable bool, so anything other than true, including null,
            // counts as cancel.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Disabled during generation so a second click cannot start another export;
                // re-enabled in finally after success or failure.
                btnSalvarPdf.IsEnabled = false;
                GerarPdfFechamento(dialog.FileName);
                MensagemBox.Show("PDF do fechamento salvo com sucesso.\n\n" + dialog.FileName, "Fechamento de Caixa", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível gerar o PDF do fechamento:\n" + ex.Message, "PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSalvarPdf.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a single A4 page from what the window displays. Only the labels listed below
        /// reach the PDF; Pix breakdowns, fiado per payment form and the individual drawer inflows
        /// appear on screen and on the receipt but not here.
        /// </summary>
        private void GerarPdfFechamento(string caminhoArquivo)
        {
            // QuestPDF requires a license type before generating; it is set on every call, which
            // is harmless.
            QuestPDF.Settings.License = LicenseType.Community;

            // Each pair is a caption and the already formatted label text, so placeholders such as
            // A DEFINIR and the estornos sentence are copied as they stand.
            var valores = new List<(string Rotulo, string Valor)>
            {
                ("Caixa", lblIdCaixa.Text),
                ("Operador", lblOperador.Text),
                ("Abertura", lblAbertura.Text),
                ("Fechamento", lblFechamento.Text),
                ("Dinheiro", lblVendaDinheiro.Text),
                ("Cartão líquido", lblVendaCartao.Text),
                ("Pix", lblVendaPix.Text),
                ("Total vendido", lblTotalVendidoTurno.Text),
                ("Recebimento de fiado", lblVendaFiado.Text),
                ("Total recebido no caixa", lblTotalRecebidoCaixa.Text),
                ("Descontos", lblDescontos.Text),
                ("Acréscimos", lblAcrescimos.Text),
                ("Gaveta apurada", lblSaldoGaveta.Text),
                ("Estornos em dinheiro", lblEstornosDinheiro.Text),
                ("Valor conferido", lblValorConferido.Text),
                ("Diferença", lblDiferencaCaixa.Text),
                ("Fundo próximo turno", lblFundoProximoTurno.Text),
                ("Valor recolhido", lblValorRecolhido.Text)
            };
            // Rejoins the movement lines from the panel with newlines, skipping blank ones, so the
            // PDF shows the same padded columns as the screen.
            string movimentos = string.Join(Environment.NewLine, pnlVendasDetalhadas.Children.OfType<TextBlock>().Select(linha => linha.Text).Where(texto => !string.IsNullOrWhiteSpace(texto)));

            // Header holds company name, CNPJ and title; content holds the value rows, the
            // optional observation and the movements; the footer carries the generation time.
            Document.Create(documento =>
            {
                documento.Page(pagina =>
                {
                    pagina.Size(PageSizes.A4);
                    pagina.Margin(32);
                    pagina.DefaultTextStyle(estilo => estilo.FontSize(10));
                    pagina.Header().Column(cabecalho =>
                    {
                        cabecalho.Item().AlignCenter().Text(lblEmpresa.Text).Bold().FontSize(16);
                        cabecalho.Item().AlignCenter().Text(lblCnpj.Text);
                        cabecalho.Item().AlignCenter().PaddingTop(8).Text("COMPROVANTE DE FECHAMENTO").Bold().FontSize(13);
                    });

                    // Each value row is a relative-width caption next to a fixed 160-point
                    // right-aligned value, separated by a light bottom border.
                    pagina.Content().PaddingVertical(16).Column(coluna =>
                    {
                        foreach (var (rotulo, valor) in valores)
                        {
                            coluna.Item().BorderBottom(1).BorderColor("E5E7EB").PaddingVertical(4).Row(linha =>
                            {
                                linha.RelativeItem().Text(rotulo).SemiBold();
                                linha.ConstantItem(160).AlignRight().Text(valor);
                            });
                        }

                        // Tested on text only; the observation label is blanked whenever it is
                        // collapsed, so an empty text means there is nothing to print.
                        if (!string.IsNullOrWhiteSpace(lblObsDivergencia.Text))
                        {
                            coluna.Item().PaddingTop(12).Text(lblObsDivergencia.Text).Bold();
                        }

                        if (!string.IsNullOrWhiteSpace(movimentos))
                        {
                            coluna.Item().PaddingTop(18).Text("MOVIMENTAÇÕES DO TURNO").Bold();
                            // Consolas at size 8 keeps the padded columns aligned; a long movement
                            // list simply continues down the page flow.
                            coluna.Item().PaddingTop(6).Text(movimentos).FontFamily("Consolas").FontSize(8);
                        }
                    });

                    // Generation time comes from the local clock, not from the shift dates.
                    pagina.Footer().AlignCenter().Text($"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8);
                });
            }).GeneratePdf(caminhoArquivo);
        }

        /// <summary>
        /// Draws the narrow receipt top to bottom, threading the running y through every helper
        /// call and returning the final y.
        /// </summary>
        private int DesenharFechamento57mm(System.Drawing.Graphics g)
        {
            // Width comes from the visible clip of the page Graphics, so all horizontal values
            // follow the actual printable width.
            System.Drawing.RectangleF bounds = g.VisibleClipBounds;
            int larguraCupom = (int)Math.Round(bounds.Width);
            int larguraUtil = Math.Max(1, larguraCupom);
            int margem = 2;
            // Content width is the clip width minus a 2-unit margin on each side, floored at 1.
            // Example: a 180-wide clip gives 176.
            int larguraConteudo = Math.Max(1, larguraUtil - margem * 2);
            // Right indent that DrawValueLine and the drawer-total box take off the content width;
            // with 176 content width the total box is 111 wide.
            int recuoValorDireita = 65;
            const int deslocamentoHorizontal = 0;
            int tituloSize = 16;
            int corpoSize = 14;
            int espacoLinhaCorpo = 14;
            int espacoLinhaResumo = 14;
            int espacoLinhaMovimentos = 14;
            int espacoLinhaDestaque = 18;
            int espacoSecao = 5;

            // Both monospaced fonts have the same size, so Diferenca and Valor recolhido print
            // exactly like the other value lines.
            using (System.Drawing.Font fonteTitulo = new System.Drawing.Font("Arial", 6, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteSecao = new System.Drawing.Font("Arial", 6.2f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteMono = new System.Drawing.Font("Consolas", 6.2f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteMonoGrande = new System.Drawing.Font("Consolas", 6.2f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteCorpo = new System.Drawing.Font("Arial", 6.2f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteDestaque = new System.Drawing.Font("Arial", 6.6f, System.Drawing.FontStyle.Bold))
            {
                // y starts one section gap below the top, and every helper that returns a float
                // position is rounded up to keep y an integer.
                int y = espacoSecao;

                // The company name is always drawn, even if empty; the CNPJ line is skipped when
                // blank.
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, lblEmpresa.Text, fonteTitulo, y, larguraUtil, tituloSize));
                if (!string.IsNullOrWhiteSpace(lblCnpj.Text)) y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, lblCnpj.Text, fonteSecao, y, larguraUtil, corpoSize));
                // Small extra gap before the first separator; the 80 mm layout uses 5 instead of
                // 2.
                y += 2;

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "COMPROVANTE DE FECHAMENTO", fonteCorpo, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, lblIdCaixa.Text, fonteCorpo, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;

                // Operator, opening and closing lines are wrapped to the content width; each
                // wrapped part advances y by corpoSize, and blank lines are skipped entirely.
                string[] linhasIdentificacao = { lblOperador.Text, lblAbertura.Text, lblFechamento.Text };
                for (int i = 0; i < linhasIdentificacao.Length; i++)
                {
                    string linha = linhasIdentificacao[i];
                    if (string.IsNullOrWhiteSpace(linha)) continue;

                    foreach (string parte in ThermalPrintHelper.WrapText(g, linha, fonteSecao, larguraConteudo))
                    {
                        g.DrawString(parte, fonteSecao, System.Drawing.Brushes.Black, margem, y);
                        y += corpoSize;
                    }
                }

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;
                // Each section call returns the y below its closing separator, so sections must be
                // drawn in this order. The title and bold rows use the Arial body font, and plain
                // rows use the monospaced font.
                y = DesenharSecaoFechamento(g, "VENDAS DO TURNO", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Dinheiro", lblVendaDinheiro.Text, false),
                    ("Cartao", lblVendaCartao.Text, false),
                    ("Est. cartao (-)", lblEstornosCartao.Text, false),
                    ("Pix total", lblVendaPix.Text, false),
                    ("Est. Pix (-)", lblEstornosPix.Text, false),
                    ("Pix maq.", lblVendaPixMaquininha.Text, false),
                    ("Pix fone", lblVendaPixTelefone.Text, false),
                    ("Pix sist.", lblVendaPixSistemaMl.Text, false),
                    ("Fiado vendido", lblVendaFiadoLancada.Text, false),
                    ("Devol./trocas", lblDevolucoesTrocas.Text, false),
                    ("Total vendido turno", lblTotalVendidoTurno.Text, true));

                y = DesenharSecaoFechamento(g, "RECEBIMENTO DE FIADO", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Dinheiro", lblFiadoDinheiro.Text, false),
                    ("Cartao", lblFiadoCartao.Text, false),
                    ("Pix", lblFiadoPix.Text, false),
                    ("Total rec. fiado", lblVendaFiado.Text, true),
                    ("Total recebido cx", lblTotalRecebidoCaixa.Text, true));

                y = DesenharSecaoFechamento(g, "RESUMO DO TURNO", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Bruto a vista", lblFatBruto.Text, true),
                    ("Desc. a vista", lblDescontos.Text, false),
                    ("Cred. cliente", lblCreditoClienteUsado.Text, false),
                    ("Devol./trocas", lblDevolucoesTrocas.Text, false),
                    ("Acr. a vista", lblAcrescimos.Text, false),
                    ("Total recebido", lblFatLiquido.Text, true));

                // The movements title is drawn centred, then the column header copied from the
                // on-screen label at the left margin.
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "MOVIMENTOS DO TURNO", fonteCorpo, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                g.DrawString(lblCabecalhoMovimentos.Text, fonteMono, System.Drawing.Brushes.Black, margem, y);
                y += corpoSize;

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;

                // Only non-blank TextBlock children are printed; any other element in the panel is
                // ignored.
                foreach (object item in pnlVendasDetalhadas.Children)
                {
                    // Long padded lines are wrapped rather than cut, so a wrapped row takes
                    // several lines of espacoLinhaMovimentos each.
                    if (!(item is TextBlock linha) || string.IsNullOrWhiteSpace(linha.Text))
                    {
                        continue;
                    }

                    foreach (string parte in ThermalPrintHelper.WrapText(g, linha.Text, fonteMono, larguraConteudo))
                    {
                        g.DrawString(parte, fonteMono, System.Drawing.Brushes.Black, margem, y);
                        y += espacoLinhaMovimentos;
                    }
                }

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;

                y = DesenharSecaoFechamento(g, "CONFERENCIA DE GAVETA", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Fundo inicial", lblFundoInicial.Text, false),
                    ("Vendas dinheiro", lblEntradaDinheiroGaveta.Text, false),
                    ("Rec. fiado din.", lblEntradaFiadoDinheiroGaveta.Text, false),
                    ("Suprimentos", lblSuprimentos.Text, false),
                    ("Sangrias", lblSangrias.Text, false));

                // The drawer total is drawn by hand instead of through DrawValueLine so its value
                // can use the larger highlight font.
                using (System.Drawing.StringFormat formato = new System.Drawing.StringFormat())
                {
                    formato.Alignment = System.Drawing.StringAlignment.Far;
                    formato.LineAlignment = System.Drawing.StringAlignment.Near;
                    // The value box starts at the margin and is right-aligned, so the amount's
                    // right edge sits recuoValorDireita units before the content's right edge,
                    // matching the value lines above and below.
                    System.Drawing.RectangleF area = new System.Drawing.RectangleF(margem, y, Math.Max(1, larguraConteudo - recuoValorDireita), espacoLinhaDestaque + 2);
                    g.DrawString("GAVETA APURADA", fonteCorpo, System.Drawing.Brushes.Black, margem, y);
                    g.DrawString(lblSaldoGaveta.Text, fonteDestaque, System.Drawing.Brushes.Black, area, formato);
                }
                // Advances by the taller highlight line height, because the larger font needs more
                // room than a normal row.
                y += espacoLinhaDestaque;

                // The four conference lines pass their text as formatted by
                // CarregarDadosFechamento, so an open shift prints A DEFINIR here.
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Valor conferido", lblValorConferido.Text, fonteMono, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Diferenca", lblDiferencaCaixa.Text, fonteMonoGrande, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Fundo prox. turno", lblFundoProximoTurno.Text, fonteMono, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Valor recolhido", lblValorRecolhido.Text, fonteMonoGrande, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));

                // The observation is wrapped with the section font and adds a 4-unit gap before it
                // only when present.
                if (lblObsDivergencia.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(lblObsDivergencia.Text))
                {
                    y += 4;
                    foreach (string parte in ThermalPrintHelper.WrapText(g, lblObsDivergencia.Text, fonteSecao, larguraConteudo))
                    {
                        g.DrawString(parte, fonteSecao, System.Drawing.Brushes.Black, margem, y);
                        y += corpoSize;
                    }
                }

                y += 4;
                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "ASSINATURA DO OPERADOR", fonteSecao, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                // The returned value is the total height used, the position after the signature
                // caption plus two section gaps, which is what the delegate passed to
                // PrintDrawnReceipt gives back.
                return y + espacoSecao * 2;
            }
        }

        /// <summary>
        /// This is the same layout as the 57 mm routine, with wider margins, larger fonts and an 18
        /// px body line height (corpoSize).
        /// </summary>
        private int DesenharFechamento80mm(System.Drawing.Graphics g)
        {
            // Same flow as the narrow routine; only the measurements below differ.
            System.Drawing.RectangleF bounds = g.VisibleClipBounds;
            int larguraCupom = (int)Math.Round(bounds.Width);
            int larguraUtil = Math.Max(1, larguraCupom);
            // A 15-unit margin on each side. Example: a 280-wide clip gives 250 content width, and
            // with the 100 indent the drawer-total box is 150 wide.
            int margem = 15;
            int larguraConteudo = Math.Max(1, larguraUtil - margem * 2);
            // Larger indent than the 57 mm layout, leaving room for wider amounts in the bigger
            // fonts.
            int recuoValorDireita = 100;
            const int deslocamentoHorizontal = 0;
            int espacoLinhaCorpo = 18;
            int espacoLinhaResumo = 18;
            int espacoLinhaMovimentos = 18;
            int espacoLinhaDestaque = 24;
            int espacoSecao = 10;

            // Passed as line heights to the centring and section helpers, not as font sizes.
            int tituloSize = 22;
            int corpoSize = 18;

            // Here too the two monospaced fonts are equal in size.
            using (System.Drawing.Font fonteTitulo = new System.Drawing.Font("Arial", 9.6f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteSecao = new System.Drawing.Font("Arial", 8, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteMono = new System.Drawing.Font("Consolas", 8.5f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteMonoGrande = new System.Drawing.Font("Consolas", 8.5f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteCorpo = new System.Drawing.Font("Arial", 8.5f, System.Drawing.FontStyle.Bold))
            using (System.Drawing.Font fonteDestaque = new System.Drawing.Font("Arial", 10.5f, System.Drawing.FontStyle.Bold))
            {
                int y = espacoSecao;

                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, lblEmpresa.Text, fonteTitulo, y, larguraUtil, tituloSize));
                if (!string.IsNullOrWhiteSpace(lblCnpj.Text)) y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, lblCnpj.Text, fonteSecao, y, larguraUtil, corpoSize));
                // Slightly larger gap than in the narrow layout before the first separator.
                y += 5;

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "COMPROVANTE DE FECHAMENTO", fonteCorpo, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, lblIdCaixa.Text, fonteCorpo, y, larguraUtil, corpoSize, deslocamentoHorizontal));

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;

                string[] linhasIdentificacao = { lblOperador.Text, lblAbertura.Text, lblFechamento.Text };
                for (int i = 0; i < linhasIdentificacao.Length; i++)
                {
                    string linha = linhasIdentificacao[i];
                    if (string.IsNullOrWhiteSpace(linha)) continue;

                    foreach (string parte in ThermalPrintHelper.WrapText(g, linha, fonteSecao, larguraConteudo))
                    {
                        g.DrawString(parte, fonteSecao, System.Drawing.Brushes.Black, margem, y);
                        y += corpoSize;
                    }
                }

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;
                y = DesenharSecaoFechamento(g, "VENDAS DO TURNO", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Dinheiro", lblVendaDinheiro.Text, false),
                    ("Cartao", lblVendaCartao.Text, false),
                    ("Est. cartao (-)", lblEstornosCartao.Text, false),
                    ("Pix total", lblVendaPix.Text, false),
                    ("Est. Pix (-)", lblEstornosPix.Text, false),
                    ("Pix maq.", lblVendaPixMaquininha.Text, false),
                    ("Pix fone", lblVendaPixTelefone.Text, false),
                    ("Pix sist.", lblVendaPixSistemaMl.Text, false),
                    ("Fiado vendido", lblVendaFiadoLancada.Text, false),
                    ("Devol./trocas", lblDevolucoesTrocas.Text, false),
                    ("Total vendido turno", lblTotalVendidoTurno.Text, true));

                y = DesenharSecaoFechamento(g, "RECEBIMENTO DE FIADO", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Dinheiro", lblFiadoDinheiro.Text, false),
                    ("Cartao", lblFiadoCartao.Text, false),
                    ("Pix", lblFiadoPix.Text, false),
                    ("Total rec. fiado", lblVendaFiado.Text, true),
                    ("Total recebido cx", lblTotalRecebidoCaixa.Text, true));

                y = DesenharSecaoFechamento(g, "RESUMO DO TURNO", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Bruto a vista", lblFatBruto.Text, true),
                    ("Desc. a vista", lblDescontos.Text, false),
                    ("Cred. cliente", lblCreditoClienteUsado.Text, false),
                    ("Devol./trocas", lblDevolucoesTrocas.Text, false),
                    ("Acr. a vista", lblAcrescimos.Text, false),
                    ("Total recebido", lblFatLiquido.Text, true));

                // Uses the wide header text because AplicarLayoutBobina set it from the same
                // compact setting that chose this routine.
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "MOVIMENTOS DO TURNO", fonteCorpo, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                g.DrawString(lblCabecalhoMovimentos.Text, fonteMono, System.Drawing.Brushes.Black, margem, y);
                y += corpoSize;

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;

                foreach (object item in pnlVendasDetalhadas.Children)
                {
                    if (!(item is TextBlock linha) || string.IsNullOrWhiteSpace(linha.Text)) continue;
                    foreach (string parte in ThermalPrintHelper.WrapText(g, linha.Text, fonteMono, larguraConteudo))
                    {
                        g.DrawString(parte, fonteMono, System.Drawing.Brushes.Black, margem, y);
                        y += espacoLinhaMovimentos;
                    }
                }

                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;

                y = DesenharSecaoFechamento(g, "CONFERENCIA DE GAVETA", y, larguraUtil, larguraConteudo, margem,
                    fonteCorpo, fonteMono, corpoSize, espacoLinhaResumo, recuoValorDireita,
                    ("Fundo inicial", lblFundoInicial.Text, false),
                    ("Vendas dinheiro", lblEntradaDinheiroGaveta.Text, false),
                    ("Rec. fiado din.", lblEntradaFiadoDinheiroGaveta.Text, false),
                    ("Suprimentos", lblSuprimentos.Text, false),
                    ("Sangrias", lblSangrias.Text, false));

                // Same right-aligned highlight technique as in the narrow routine, with the 80 mm
                // box width.
                using (System.Drawing.StringFormat formato = new System.Drawing.StringFormat())
                {
                    formato.Alignment = System.Drawing.StringAlignment.Far;
                    formato.LineAlignment = System.Drawing.StringAlignment.Near;
                    System.Drawing.RectangleF area = new System.Drawing.RectangleF(margem, y, Math.Max(1, larguraConteudo - recuoValorDireita), espacoLinhaDestaque + 2);
                    g.DrawString("GAVETA APURADA", fonteCorpo, System.Drawing.Brushes.Black, margem, y);
                    g.DrawString(lblSaldoGaveta.Text, fonteDestaque, System.Drawing.Brushes.Black, area, formato);
                }
                // Adds 5 beyond the highlight height, an extra gap that the narrow layout does not
                // have.
                y += espacoLinhaDestaque + 5;

                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Valor conferido", lblValorConferido.Text, fonteMono, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Diferenca", lblDiferencaCaixa.Text, fonteMonoGrande, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Fundo prox. turno", lblFundoProximoTurno.Text, fonteMono, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, "Valor recolhido", lblValorRecolhido.Text, fonteMonoGrande, margem, larguraConteudo, y, espacoLinhaResumo, recuoValorDireita, true));

                // Gap before the observation is 8 here, versus 4 in the narrow layout.
                if (lblObsDivergencia.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(lblObsDivergencia.Text))
                {
                    y += 8;
                    foreach (string parte in ThermalPrintHelper.WrapText(g, lblObsDivergencia.Text, fonteSecao, larguraConteudo))
                    {
                        g.DrawString(parte, fonteSecao, System.Drawing.Brushes.Black, margem, y);
                        y += corpoSize;
                    }
                }

                y += 10;
                ThermalPrintHelper.DrawSeparator(g, fonteMono, margem, y, larguraConteudo);
                y += espacoLinhaCorpo;
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, "ASSINATURA DO OPERADOR", fonteSecao, y, larguraUtil, corpoSize, deslocamentoHorizontal));
                // Total height used, returned to the print helper the same way as in the narrow
                // routine.
                return y + espacoSecao * 2;
            }
        }

        /// <summary>
        /// Draws a centred title, one value line per tuple, then a closing separator, and returns
        /// the y below it. Callers pass their full width as larguraCupom for centring and their
        /// content width as larguraUtil for the rows. The parameter named fonteSecao receives the
        /// callers' body font and fonteCorpo their monospaced font.
        /// </summary>
        private int DesenharSecaoFechamento(System.Drawing.Graphics g, string titulo, int y, int larguraCupom, int larguraUtil, int margem, System.Drawing.Font fonteSecao, System.Drawing.Font fonteCorpo, int espacoLinhaCabecalho, int espacoLinhaResumo, int recuoValorDireita, params (string Rotulo, string Valor, bool Negrito)[] linhas)
        {
            // The title line height is espacoLinhaCabecalho, which callers fill with their
            // corpoSize.
            y = (int)Math.Ceiling(ThermalPrintHelper.DrawCenteredText(g, titulo, fonteSecao, y, larguraCupom, espacoLinhaCabecalho));
            foreach (var linha in linhas)
            {
                // Rows flagged Negrito, such as totals, use the title font; the others use the row
                // font.
                var usada = linha.Negrito ? fonteSecao : fonteCorpo;
                y = (int)Math.Ceiling(ThermalPrintHelper.DrawValueLine(g, linha.Rotulo, linha.Valor, usada, margem, larguraUtil, y, espacoLinhaResumo, recuoValorDireita, true));
            }
            y += 4;
            ThermalPrintHelper.DrawSeparator(g, fonteCorpo, margem, y, larguraUtil);
            // Fixed 20-unit step after the separator in both layouts, unlike the per-layout
            // espacoLinhaCorpo used elsewhere.
            y += 18 + 2;
            return y;
        }
    }
}
