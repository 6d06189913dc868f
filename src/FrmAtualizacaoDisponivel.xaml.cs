/*
 * Presents an available update with the current and new version numbers and a tidied changelog,
 * and reports the user's choice through AtualizarAgora, IgnorarVersao and DialogResult. Ignore and
 * remind-later both return false, but only ignore sets IgnorarVersao. Without a download link the
 * update button is disabled. A mandatory update disables ignore and remind-later, which also
 * disables Escape, and Window_Closing then refuses to close until the update is accepted.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Pdv_2._0
{
    public partial class FrmAtualizacaoDisponivel : Window
    {
        /// <summary>
        /// Kept for Window_Closing, which decides whether the window may close.
        /// </summary>
        private readonly bool atualizacaoObrigatoria;

        public bool AtualizarAgora { get; private set; }
        public bool IgnorarVersao { get; private set; }

        public FrmAtualizacaoDisponivel(
            string versaoAtual,
            string novaVersao,
            string changelog,
            bool permiteAtualizar,
            bool obrigatoria)
        {
            InitializeComponent();

            atualizacaoObrigatoria = obrigatoria;
            txtVersaoAtual.Text = string.IsNullOrWhiteSpace(versaoAtual) ? "desconhecida" : versaoAtual.Trim();
            txtNovaVersao.Text = string.IsNullOrWhiteSpace(novaVersao) ? "nova versão" : novaVersao.Trim();
            txtChangelog.Text = PrepararChangelog(changelog);

            if (!permiteAtualizar)
            {
                btnAtualizar.IsEnabled = false;
                btnAtualizar.Content = "Sem download";
                txtPergunta.Text = "A versão nova foi encontrada, mas o link de download não foi informado.";
            }

            // Runs after the download check, so for a mandatory update its text replaces the
            // missing-link message.
            if (obrigatoria)
            {
                btnIgnorar.IsEnabled = false;
                btnLembrarDepois.IsEnabled = false;
                txtPergunta.Text = "Esta atualização é obrigatória para continuar usando o sistema.";
            }
        }

        private static string PrepararChangelog(string? changelog)
        {
            if (string.IsNullOrWhiteSpace(changelog))
                return "• Melhorias e correções gerais.";

            // Splits on any line break or semicolon, strips leading bullets and dashes, drops
            // blank entries and keeps the first 24, e.g. '- Fix A; * Fix B' becomes '• Fix A' and
            // '• Fix B' on separate lines.
            string[] principais = Regex.Split(changelog.Trim(), @"\r\n|\r|\n|;")
                .Select(linha => linha.Trim())
                .Select(linha => linha.TrimStart('•', '-', '*', ' ', '\t'))
                .Where(linha => !string.IsNullOrWhiteSpace(linha))
                .Take(24)
                .Select(linha => "• " + linha)
                .ToArray();

            // If every entry was blank after trimming, the default text is used.
            return principais.Length > 0
                ? string.Join(Environment.NewLine, principais)
                : "• Melhorias e correções gerais.";
        }

        private void BtnIgnorar_Click(object sender, RoutedEventArgs e)
        {
            IgnorarVersao = true;
            DialogResult = false;
            Close();
        }

        private void BtnLembrarDepois_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult so that Window_Closing sees it and lets a mandatory update
            // close.
            AtualizarAgora = true;
            DialogResult = true;
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape acts as remind-later and is ignored while that button is disabled.
            if (e.Key == Key.Escape && btnLembrarDepois.IsEnabled)
            {
                e.Handled = true;
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// For a mandatory update with a download available every close path except "Atualizar agora"
        /// is cancelled, including the title-bar close button.
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (atualizacaoObrigatoria && !AtualizarAgora && btnAtualizar.IsEnabled)
                e.Cancel = true;
        }
    }
}
