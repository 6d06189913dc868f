/*
 * Builds a monthly fiscal closing for NFC-e sales, and can export it as a ZIP for the accountant.
 * It queries the month's sales that have any fiscal trace and classifies each one's fiscal status.
 * It then locates the matching XML files under the XML_Saidas folder next to the executable and
 * shows totals and pending items. CarregarFechamento fills the shared cupons list and then runs
 * PreencherSituacaoFiscal, AtualizarXmlsEncontrados and AtualizarTela in that order, because the
 * XML check reads the status already set. The ZIP export and the pending-emission button both work
 * from that list, which is reloaded whenever NfceService raises ContingenciaAutorizada.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pdv_2._0.Services;
using MySqlConnector;

namespace Pdv_2._0
{
    public partial class FrmFechamentoMensalFiscal : Window
    {
        /// <summary>
        /// Shared connection; CarregarFechamento opens it and closes it in its finally block,
        /// whether the query succeeds or fails.
        /// </summary>
        private readonly Conexao con = new();
        /// <summary>
        /// Rows of the latest load. They are cleared at the start of each CarregarFechamento, so
        /// after a failed query the list may hold only the rows read before the error. The grid,
        /// totals, CSV, warnings and ZIP all read it.
        /// </summary>
        private readonly List<CupomFiscalResumo> cupons = new();
        /// <summary>
        /// Month and year of the data in cupons, captured at load time, so the ZIP name and
        /// contents match the grid even if the filters were edited afterwards without consulting
        /// again.
        /// </summary>
        private int mesCarregado;
        private int anoCarregado;

        public FrmFechamentoMensalFiscal()
        {
            InitializeComponent();
            // Subscribes to a static event so the grid reloads after contingency sales are
            // authorized. The Closed handler unsubscribes; without it the static event would keep
            // referencing and calling this window after it closes.
            NfceService.ContingenciaAutorizada += AtualizarAposSincronizacao;
            Closed += (_, _) => NfceService.ContingenciaAutorizada -= AtualizarAposSincronizacao;
        }

        private void AtualizarAposSincronizacao()
        {
            // BeginInvoke queues the reload on the window's dispatcher thread, which the controls
            // require, whatever thread raised the event. IsLoaded skips the reload when the window
            // is not loaded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsLoaded)
                    CarregarFechamento();
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarMeses();
            txtAno.Text = DateTime.Now.Year.ToString();
            // Index 0..11 maps to month 1..12 only because CarregarMeses added the items in that
            // order, so it must run first.
            cbMes.SelectedIndex = DateTime.Now.Month - 1;
            CarregarFechamento();
        }

        private void CarregarMeses()
        {
            // Month names come from pt-BR regardless of the machine culture. Tag keeps the month
            // number 1..12 that ObterMesSelecionado reads back.
            var ptBr = new CultureInfo("pt-BR");
            cbMes.Items.Clear();

            for (int mes = 1; mes <= 12; mes++)
            {
                cbMes.Items.Add(new ComboBoxItem
                {
                    Content = ptBr.DateTimeFormat.GetMonthName(mes).ToUpperInvariant(),
                    Tag = mes
                });
            }
        }

        private void BtnConsultar_Click(object sender, RoutedEventArgs e)
        {
            CarregarFechamento();
        }

        private void BtnEmitirPendente_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes before any selection check, so an unauthorized user never
            // reaches the emission.
            if (!PermissaoService.Exigir("sincronizar_sefaz", "Emitir NFC-e pendente"))
                return;

            if (gridCupons.SelectedItem is not CupomFiscalResumo cupom)
            {
                MensagemBox.Show(
                    "Selecione uma venda pendente na lista.",
                    "Emitir NFC-e pendente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only the "Pendente" status set by PreencherSituacaoFiscal is accepted; contingency
            // rows get a different message pointing to another screen.
            if (!cupom.StatusFiscal.Equals("Pendente", StringComparison.OrdinalIgnoreCase))
            {
                MensagemBox.Show(
                    cupom.StatusFiscal.Equals("Contingência", StringComparison.OrdinalIgnoreCase)
                        ? "Esta venda está em contingência. Use SINCRONIZAR SEFAZ no Setup Fiscal."
                        : "Somente vendas com status Pendente podem ser emitidas por esta função.",
                    "Emitir NFC-e pendente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var confirmar = MensagemBox.Show(
                $"Emitir agora a NFC-e da venda #{cupom.IdVenda}, no valor de {cupom.Total:C2}?\n\n" +
                "Será utilizada uma nova numeração fiscal e a data/hora atual.",
                "Confirmar emissão",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmar != MessageBoxResult.Yes)
                return;

            // The button is disabled and the wait cursor shown while the emission runs
            // synchronously on the UI thread. The finally block restores both even when an
            // exception escapes.
            btnEmitirPendente.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var nfceService = new NfceService();
                // On a failed emission the service's message is shown. The list is reloaded in
                // either case so the row reflects its new status.
                if (!nfceService.EmitirVendaPendente(cupom.IdVenda, out var mensagem))
                {
                    MensagemBox.Show(
                        mensagem,
                        "Não foi possível emitir",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                CarregarFechamento();
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao preparar a emissão da NFC-e pendente: " + ex.Message,
                    "Erro fiscal",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                btnEmitirPendente.IsEnabled = true;
            }
        }

        private void BtnGerarZip_Click(object sender, RoutedEventArgs e)
        {
            // cupons is empty either before any successful load or when the month has no sales
            // with fiscal activity.
            if (cupons.Count == 0)
            {
                MensagemBox.Show(
                    "Não há cupons no período selecionado.",
                    "Fechamento mensal",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Uses the loaded month and year, not the current combo box and text box values.
            int mes = mesCarregado;
            int ano = anoCarregado;

            // The suggested name pads the month to two digits, so month 3 gives
            // "Fechamento_NFCe_{ano}_03.zip".
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Arquivo ZIP (*.zip)|*.zip",
                FileName = $"Fechamento_NFCe_{ano}_{mes:00}.zip",
                Title = "Salvar fechamento mensal para o contador"
            };

            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // Any exception from packaging is caught below. The success message and status
                // label are reached only when the ZIP was fully written.
                GerarPacoteContador(dialog.FileName, ano, mes);
                MensagemBox.Show(
                    "Fechamento mensal gerado com sucesso!",
                    "Sucesso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                lblStatus.Text = "Arquivo gerado: " + dialog.FileName;
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao gerar fechamento mensal: " + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void CarregarFechamento()
        {
            try
            {
                int mes = ObterMesSelecionado();
                int ano = ObterAnoSelecionado();
                // Half-open range: the first day of the month is included and the first day of the
                // next month is excluded. For month 12, AddMonths rolls over to January of the
                // next year.
                DateTime inicio = new DateTime(ano, mes, 1);
                DateTime fim = inicio.AddMonths(1);

                // The list is cleared and the period recorded before the query runs, so a failed
                // query leaves the saved period pointing at the requested month.
                cupons.Clear();
                mesCarregado = mes;
                anoCarregado = ano;
                con.AbrirConexao();
                // Makes sure the nfce_status column exists before the query below reads it.
                DatabaseMigrationService.GarantirColuna(
                    con.con,
                    "vendas",
                    "nfce_status",
                    "VARCHAR(30) NOT NULL DEFAULT 'NAO_SOLICITADA'");

                // The total is net: valor_total minus desconto plus acrescimo, each null read as
                // 0. A sale is kept only if nfce_status is not NAO_SOLICITADA, or it has a key or
                // a protocol. The LEFT JOIN keeps sales without a client, labelled CONSUMIDOR
                // FINAL. Rows are ordered by date, then id.
                string sql = @"
SELECT
    v.id,
    v.data_venda,
    (IFNULL(v.valor_total, 0) - IFNULL(v.desconto, 0) + IFNULL(v.acrescimo, 0)) AS total,
    IFNULL(v.status, '') AS status,
    IFNULL(v.chave_nfe, '') AS chave_nfe,
    IFNULL(v.protocolo_nfe, '') AS protocolo_nfe,
    IFNULL(v.nfce_status, 'NAO_SOLICITADA') AS nfce_status,
    COALESCE(c.nome, 'CONSUMIDOR FINAL') AS cliente
FROM vendas v
LEFT JOIN cliente c ON v.id_cliente = c.id
WHERE v.data_venda >= @inicio
  AND v.data_venda < @fim
  AND (
      IFNULL(v.nfce_status, 'NAO_SOLICITADA') <> 'NAO_SOLICITADA'
      OR IFNULL(v.chave_nfe, '') <> ''
      OR IFNULL(v.protocolo_nfe, '') <> ''
  )
ORDER BY v.data_venda, v.id";

                using MySqlCommand cmd = new MySqlCommand(sql, con.con);
                // Bound as DateTime parameters, so the range is compared as dates without string
                // formatting.
                cmd.Parameters.AddWithValue("@inicio", inicio);
                cmd.Parameters.AddWithValue("@fim", fim);

                using MySqlDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // The SQL already replaces NULLs, so the ?? fallbacks below only guard against
                    // a null ToString result.
                    var item = new CupomFiscalResumo
                    {
                        IdVenda = Convert.ToInt32(dr["id"]),
                        DataVenda = Convert.ToDateTime(dr["data_venda"]),
                        Total = Convert.ToDecimal(dr["total"]),
                        StatusVenda = dr["status"].ToString() ?? string.Empty,
                        ChaveNfe = dr["chave_nfe"].ToString() ?? string.Empty,
                        ProtocoloNfe = dr["protocolo_nfe"].ToString() ?? string.Empty,
                        StatusNfce = dr["nfce_status"].ToString() ?? "NAO_SOLICITADA",
                        Cliente = dr["cliente"].ToString() ?? "CONSUMIDOR FINAL"
                    };

                    // The status must be set here, before AtualizarXmlsEncontrados, which reads
                    // StatusFiscal to choose the XML rule.
                    PreencherSituacaoFiscal(item);
                    cupons.Add(item);
                }

                AtualizarXmlsEncontrados(ano, mes);
                AtualizarTela();
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Erro ao consultar fechamento mensal: " + ex.Message,
                    "Erro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Priority decides the status. A canceled sale is "Cancelada" even if it has a protocol.
        /// Next comes the offline contingency marker, then a real protocol ("Autorizada"), then
        /// nfce_status PENDENTE. Anything else is "Não emitida".
        /// </summary>
        private void PreencherSituacaoFiscal(CupomFiscalResumo item)
        {
            bool cancelada = item.StatusVenda.Equals("Cancelada", StringComparison.OrdinalIgnoreCase);
            bool contingenciaOffline = item.ProtocoloNfe.Equals("CONTINGENCIA_OFFLINE", StringComparison.OrdinalIgnoreCase);
            // The contingency marker is stored in the protocol column, so it must not count as a
            // real authorization protocol.
            bool tem_protocolo = !string.IsNullOrWhiteSpace(item.ProtocoloNfe) && !contingenciaOffline;

            if (cancelada)
                item.StatusFiscal = "Cancelada";
            else if (contingenciaOffline)
                item.StatusFiscal = "Contingência";
            else if (tem_protocolo)
                item.StatusFiscal = "Autorizada";
            else if (item.StatusNfce.Equals("PENDENTE", StringComparison.OrdinalIgnoreCase))
                item.StatusFiscal = "Pendente";
            else
                item.StatusFiscal = "Não emitida";
        }

        private void AtualizarXmlsEncontrados(int ano, int mes)
        {
            string pastaXml = ObterPastaXmlSaidas();
            // The month subfolder is named year, underscore, two-digit month, for example
            // "{ano}_03" for March.
            string pastaMes = Path.Combine(pastaXml, $"{ano}_{mes:00}");

            foreach (var cupom in cupons)
            {
                // The key is reduced to digits before it is used in file names, so a key stored
                // with spaces or a text prefix still matches files named by digits.
                string chave = NormalizarChaveAcesso(cupom.ChaveNfe);
                string origem = ProcurarXmlAutorizado(pastaXml, pastaMes, chave);
                string cancelamento = ProcurarXmlCancelamento(pastaXml, chave);
                string contingencia = ProcurarXmlContingencia(pastaXml, chave);

                // An empty path reads as no authorized XML, which the checks below and
                // CopiarXmlSeExistir treat as missing.
                cupom.CaminhoXmlAutorizado = File.Exists(origem) ? origem : string.Empty;
                cupom.CaminhoXmlCancelamento = cancelamento;
                cupom.CaminhoXmlContingencia = contingencia;

                bool cancelada = cupom.StatusFiscal == "Cancelada";
                bool contingenciaOffline = cupom.ProtocoloNfe.Equals("CONTINGENCIA_OFFLINE", StringComparison.OrdinalIgnoreCase);
                bool temAutorizado = !string.IsNullOrWhiteSpace(cupom.CaminhoXmlAutorizado);
                bool temCancelamento = !string.IsNullOrWhiteSpace(cupom.CaminhoXmlCancelamento);
                bool temContingencia = !string.IsNullOrWhiteSpace(cupom.CaminhoXmlContingencia);

                // A canceled sale needs both its authorized and its cancellation XML. An offline
                // contingency sale needs its contingency XML. Every other sale needs the
                // authorized XML. Any text containing "Falta" counts as pending in TemPendencia.
                if (cancelada)
                    cupom.SituacaoXml = temAutorizado && temCancelamento ? "OK + Cancelamento" : "Falta XML";
                else if (contingenciaOffline)
                    cupom.SituacaoXml = temContingencia ? "XML contingência pendente" : "Falta XML contingência";
                else
                    cupom.SituacaoXml = temAutorizado ? "OK" : "Falta XML";
            }
        }

        /// <summary>
        /// Searches every subfolder of the XML root for "&lt;key&gt;-canc.xml" and returns the
        /// first match, or empty when the key is blank or the root is missing.
        /// </summary>
        private static string ProcurarXmlCancelamento(string pastaXml, string chave)
        {
            if (string.IsNullOrWhiteSpace(chave) || !Directory.Exists(pastaXml))
                return string.Empty;

            string nomeCanc = chave + "-canc.xml";
            return Directory
                .EnumerateFiles(pastaXml, nomeCanc, SearchOption.AllDirectories)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Same recursive search as ProcurarXmlCancelamento, for the "&lt;key&gt;-contingencia.xml"
        /// file.
        /// </summary>
        private static string ProcurarXmlContingencia(string pastaXml, string chave)
        {
            if (string.IsNullOrWhiteSpace(chave) || !Directory.Exists(pastaXml))
                return string.Empty;

            string nomeContingencia = chave + "-contingencia.xml";
            return Directory
                .EnumerateFiles(pastaXml, nomeContingencia, SearchOption.AllDirectories)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Search order is cheapest first. First the exact "&lt;key&gt;-procNFe.xml" in the month
        /// folder. Then the same name anywhere under the root. Last, any .xml whose name contains
        /// the key followed later by "proc". A blank key returns empty at once.
        /// </summary>
        private static string ProcurarXmlAutorizado(string pastaXml, string pastaMes, string chave)
        {
            if (string.IsNullOrWhiteSpace(chave))
                return string.Empty;

            string nomeProc = chave + "-procNFe.xml";

            if (Directory.Exists(pastaMes))
            {
                string diretoMes = Path.Combine(pastaMes, nomeProc);
                if (File.Exists(diretoMes))
                    return diretoMes;
            }

            if (!Directory.Exists(pastaXml))
                return string.Empty;

            // Recursive enumeration scans the whole XML_Saidas tree, so lookup cost grows with the
            // number of stored files times the number of sales.
            string encontradoNomeExato = Directory
                .EnumerateFiles(pastaXml, nomeProc, SearchOption.AllDirectories)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(encontradoNomeExato))
                return encontradoNomeExato;

            return Directory
                .EnumerateFiles(pastaXml, "*" + chave + "*proc*.xml", SearchOption.AllDirectories)
                .FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Keeps only the digits, so "NFe 123 456" becomes "123456". If there are none, the trimmed
        /// original is returned, so "ABC" stays "ABC".
        /// </summary>
        private static string NormalizarChaveAcesso(string chave)
        {
            if (string.IsNullOrWhiteSpace(chave))
                return string.Empty;

            string digitos = new string(chave.Where(char.IsDigit).ToArray());
            return string.IsNullOrWhiteSpace(digitos) ? chave.Trim() : digitos;
        }

        private void AtualizarTela()
        {
            // Pendencias uses TemPendencia, which includes missing XML. The total excludes
            // canceled sales but includes pending and contingency ones.
            int autorizadas = cupons.Count(c => c.StatusFiscal == "Autorizada");
            int canceladas = cupons.Count(c => c.StatusFiscal == "Cancelada");
            int pendencias = cupons.Count(c => c.TemPendencia);
            decimal total = cupons.Where(c => c.StatusFiscal != "Cancelada").Sum(c => c.Total);

            lblTotalCupons.Text = cupons.Count.ToString();
            lblAutorizadas.Text = autorizadas.ToString();
            lblCanceladas.Text = canceladas.ToString();
            lblPendencias.Text = pendencias.ToString();
            lblTotalValor.Text = total.ToString("C2", CultureInfo.CurrentCulture);

            // Setting ItemsSource to null first forces the grid to re-read the same List instance,
            // which raises no change notifications of its own.
            gridCupons.ItemsSource = null;
            gridCupons.ItemsSource = cupons;

            lblStatus.Text = pendencias == 0
                ? "Fechamento conferido. Pode gerar o ZIP para o contador."
                : $"Atenção: existem {pendencias} pendência(s). Gere o ZIP mesmo assim apenas se for combinado com o contador.";
        }

        private void GerarPacoteContador(string caminhoZip, int ano, int mes)
        {
            // A GUID-named temp folder keeps parallel exports apart; the finally block deletes it
            // even when copying or zipping fails.
            string pastaTemp = Path.Combine(Path.GetTempPath(), "Fechamento_NFCe_" + Guid.NewGuid().ToString("N"));
            string pastaXml = Path.Combine(pastaTemp, "XML");
            string pastaContingencia = Path.Combine(pastaTemp, "XML_CONTINGENCIA_PENDENTE");
            Directory.CreateDirectory(pastaXml);
            Directory.CreateDirectory(pastaContingencia);

            try
            {
                foreach (var cupom in cupons)
                {
                    CopiarXmlSeExistir(cupom.CaminhoXmlAutorizado, pastaXml);
                    CopiarXmlSeExistir(cupom.CaminhoXmlCancelamento, pastaXml);
                    CopiarXmlSeExistir(cupom.CaminhoXmlContingencia, pastaContingencia);
                }

                // The summary CSV is always written, even when no XML file was found.
                File.WriteAllText(Path.Combine(pastaTemp, "resumo_cupons.csv"), GerarCsvResumo(), Encoding.UTF8);

                // The warnings file is added only when at least one cupom is pending;
                // GerarAvisosPendencias returns empty otherwise.
                string avisos = GerarAvisosPendencias(ano, mes);
                if (!string.IsNullOrWhiteSpace(avisos))
                    File.WriteAllText(Path.Combine(pastaTemp, "avisos_pendencias.txt"), avisos, Encoding.UTF8);

                // ZipFile.CreateFromDirectory throws if the destination already exists, so an
                // earlier file the user chose to replace is deleted first.
                if (File.Exists(caminhoZip))
                    File.Delete(caminhoZip);

                // With includeBaseDirectory false, the ZIP root holds XML,
                // XML_CONTINGENCIA_PENDENTE, resumo_cupons.csv and, when present,
                // avisos_pendencias.txt.
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    pastaTemp,
                    caminhoZip,
                    System.IO.Compression.CompressionLevel.Optimal,
                    false,
                    Encoding.UTF8);
            }
            finally
            {
                if (Directory.Exists(pastaTemp))
                    Directory.Delete(pastaTemp, true);
            }
        }

        /// <summary>
        /// Copies by file name only, with overwrite on, so two sources with the same name in
        /// different folders leave a single copy, the last one processed.
        /// </summary>
        private static void CopiarXmlSeExistir(string caminhoOrigem, string pastaDestino)
        {
            if (string.IsNullOrWhiteSpace(caminhoOrigem) || !File.Exists(caminhoOrigem))
                return;

            string nomeArquivo = Path.GetFileName(caminhoOrigem);
            string destino = Path.Combine(pastaDestino, nomeArquivo);
            File.Copy(caminhoOrigem, destino, true);
        }

        /// <summary>
        /// Semicolon-separated with a pt-BR number format, so a total of 1234.5 is written as
        /// "1.234,50". Text fields go through EscaparCsv.
        /// </summary>
        private string GerarCsvResumo()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Cupom;Data;Cliente;Status;Chave NFC-e;Protocolo;Total;XML");

            foreach (var c in cupons)
            {
                sb.Append(c.IdVenda).Append(';');
                sb.Append(c.DataVenda.ToString("dd/MM/yyyy HH:mm")).Append(';');
                sb.Append(EscaparCsv(c.Cliente)).Append(';');
                sb.Append(EscaparCsv(c.StatusFiscal)).Append(';');
                sb.Append(EscaparCsv(c.ChaveNfe)).Append(';');
                sb.Append(EscaparCsv(c.ProtocoloNfe)).Append(';');
                sb.Append(c.Total.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))).Append(';');
                sb.Append(EscaparCsv(c.SituacaoXml));
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private string GerarAvisosPendencias(int ano, int mes)
        {
            // Three header lines always come first; the count check below relies on that number.
            var linhas = new List<string>
            {
                $"Fechamento NFC-e {mes:00}/{ano}",
                $"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}",
                ""
            };

            foreach (var c in cupons.Where(c => c.TemPendencia))
            {
                linhas.Add($"Cupom {c.IdVenda} - {c.DataVenda:dd/MM/yyyy HH:mm} - {c.StatusFiscal} - {c.SituacaoXml} - Chave: {c.ChaveNfe}");
            }

            // With no pending cupom only the three header lines remain, so empty is returned and
            // no file is written.
            if (linhas.Count <= 3)
                return string.Empty;

            return string.Join(Environment.NewLine, linhas);
        }

        /// <summary>
        /// A null becomes empty. A value containing a semicolon, quote or line break is wrapped in
        /// quotes with inner quotes doubled, so a"b becomes "a""b".
        /// </summary>
        private static string EscaparCsv(string valor)
        {
            if (valor == null)
                valor = string.Empty;

            if (valor.Contains(';') || valor.Contains('"') || valor.Contains('\n') || valor.Contains('\r'))
                return "\"" + valor.Replace("\"", "\"\"") + "\"";

            return valor;
        }

        private int ObterMesSelecionado()
        {
            // Falls back to the current month if nothing is selected or the Tag is not an int.
            if (cbMes.SelectedItem is ComboBoxItem item && item.Tag is int mes)
                return mes;

            return DateTime.Now.Month;
        }

        private int ObterAnoSelecionado()
        {
            // A year outside 2000..2099 or non-numeric text silently falls back to the current
            // year; the text box is not corrected.
            if (int.TryParse(txtAno.Text.Trim(), out int ano) && ano >= 2000 && ano <= 2099)
                return ano;

            return DateTime.Now.Year;
        }

        private static string ObterPastaXmlSaidas()
        {
            // The XML root is resolved next to the executable, not relative to the working
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Saidas");
        }
    }

    /// <summary>
    /// One grid row per sale: database fields, the status derived in PreencherSituacaoFiscal, and
    /// the XML paths found on disk.
    /// </summary>
    public class CupomFiscalResumo
    {
        public int IdVenda { get; set; }
        public DateTime DataVenda { get; set; }
        public string Cliente { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public string StatusVenda { get; set; } = string.Empty;
        public string StatusFiscal { get; set; } = string.Empty;
        public string ChaveNfe { get; set; } = string.Empty;
        public string ProtocoloNfe { get; set; } = string.Empty;
        public string StatusNfce { get; set; } = string.Empty;
        public string SituacaoXml { get; set; } = string.Empty;
        public string CaminhoXmlAutorizado { get; set; } = string.Empty;
        public string CaminhoXmlCancelamento { get; set; } = string.Empty;
        public string CaminhoXmlContingencia { get; set; } = string.Empty;

        /// <summary>
        /// Offline contingency rows always count as pending, as do explicit pending emissions and
        /// any row whose XML situation reports a missing file.
        /// </summary>
        public bool TemPendencia =>
            StatusFiscal == "Pendente" ||
            StatusFiscal == "Contingência" ||
            SituacaoXml.Contains("Falta", StringComparison.OrdinalIgnoreCase);
    }
}
