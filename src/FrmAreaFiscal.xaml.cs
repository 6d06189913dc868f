/*
 * Shows the state of the local IBPT table and lets the user refresh it, either through the
 * automatic synchronisation service or by importing a contingency CSV chosen from disk. A
 * synchronisation disables both action buttons until it ends and streams progress text into the
 * label. Whether it succeeds, partly succeeds or throws, it then re-enables the buttons and
 * refreshes the status panel. AtualizarStatus derives the record count, last success, version and
 * the green ATIVO or amber PENDENTE badge from the service status and the local record count, and
 * runs on load and after each refresh.
 */
using System.Windows;
using System.Windows.Media;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmAreaFiscal : Window
    {
        public FrmAreaFiscal()
        {
            InitializeComponent();
            // Status is read once the window has loaded, not in the constructor.
            Loaded += (_, _) => AtualizarStatus();
        }

        private async void BtnSincronizar_Click(object sender, RoutedEventArgs e)
            => await ExecutarSincronizacaoAsync();

        private async Task ExecutarSincronizacaoAsync()
        {
            // Both buttons are disabled so that no import or second sync can start while one is
            // running.
            btnSincronizar.IsEnabled = false;
            btnImportar.IsEnabled = false;
            lblProgresso.Text = "Iniciando atualização...";

            try
            {
                // A Progress created here captures the UI synchronisation context, so its callback
                // can set the label directly.
                IbptApiAtualizacaoResultado resultado = await IbptSincronizacaoAutomaticaService.SincronizarAgoraAsync(
                    new Progress<string>(texto => lblProgresso.Text = texto));

                // Zero failures reports a complete update; any failure reports the counts of
                // received and pending NCMs.
                lblProgresso.Text = resultado.Falhas == 0
                    ? $"Atualização concluída: {resultado.RegistrosAtualizados:N0} NCM(s) recebidos."
                    : $"Atualização parcial: {resultado.RegistrosAtualizados:N0} recebidos e {resultado.Falhas:N0} pendentes. O sistema tentará novamente sozinho.";
            }
            catch (Exception ex)
            {
                lblProgresso.Text = "Não foi possível atualizar agora. A tabela anterior continua ativa. " + ex.Message;
            }
            finally
            {
                // Runs after success and failure alike, so the buttons never stay disabled.
                btnSincronizar.IsEnabled = true;
                btnImportar.IsEnabled = true;
                AtualizarStatus();
            }
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new()
            {
                Title = "Selecionar tabela IBPT de contingência",
                Filter = "Tabela IBPT (*.csv)|*.csv|Todos os arquivos (*.*)|*.*"
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                IbptImportacaoResultado resultado = IbptService.ImportarCsv(dialog.FileName);
                // Trim drops the trailing space left when the version is empty.
                lblProgresso.Text = $"CSV importado: {resultado.LinhasImportadas:N0} registros. Fonte: {resultado.Fonte} {resultado.Versao}".Trim();
                AtualizarStatus();
            }
            catch (Exception ex)
            {
                lblProgresso.Text = "Falha ao importar o CSV: " + ex.Message;
            }
        }

        private void AtualizarStatus()
        {
            IbptSincronizacaoStatus status = IbptSincronizacaoAutomaticaService.ObterStatus();
            int registros = IbptService.ContarRegistros();

            lblRegistros.Text = registros.ToString("N0");
            // The last-success date is shown only while the table actually has records.
            lblUltimoSucesso.Text = registros > 0 && status.UltimoSucesso.HasValue
                ? status.UltimoSucesso.Value.ToString("dd/MM/yyyy HH:mm")
                : "Ainda não concluída";
            lblVersao.Text = string.IsNullOrWhiteSpace(status.Versao)
                ? (registros > 0 ? "Tabela local disponível" : "-")
                : status.Fonte + " · " + status.Versao;

            // The badge depends only on the local record count, not on the result of the last
            // sync.
            if (registros > 0)
            {
                lblStatusPrincipal.Text = "Tabela local disponível para emissão fiscal";
                badgeStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 252, 231));
                lblBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 101, 52));
                lblBadge.Text = "ATIVO";
            }
            else
            {
                lblStatusPrincipal.Text = "Aguardando a primeira atualização";
                badgeStatus.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 243, 199));
                lblBadge.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(146, 64, 14));
                lblBadge.Text = "PENDENTE";
            }

            // Runs after the caller has set its message, so a recorded error replaces the
            // completion text shown by the sync or the import.
            if (!string.IsNullOrWhiteSpace(status.UltimoErro))
                lblProgresso.Text = "Último aviso: " + status.UltimoErro;
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
