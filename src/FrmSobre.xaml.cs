/*
 * Shows an about window with the application's version and opens links in the system's default
 * handler from buttons that carry a URL. Link failures are logged and reported to the user instead
 * of propagating.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmSobre : Window
    {
        public FrmSobre()
        {
            InitializeComponent();
            txtVersao.Text = ObterVersaoAtual();
        }

        /// <summary>
        /// Uses the informational version if present, otherwise the assembly version cut to three
        /// parts, otherwise a fallback text; build metadata after '+' is dropped, so "1.4.2+abc123"
        /// yields "1.4.2".
        /// </summary>
        private static string ObterVersaoAtual()
        {
            var assembly = typeof(App).Assembly;

            var informacional = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (string.IsNullOrWhiteSpace(informacional))
            {
                informacional = assembly.GetName().Version?.ToString(3);
            }

            return string.IsNullOrWhiteSpace(informacional)
                ? "Não identificada"
                : informacional.Split('+')[0];
        }

        private void AbrirLink_Click(object sender, RoutedEventArgs e)
        {
            // Each link button keeps its URL in Tag; other senders or blank tags do nothing.
            if (sender is not Button botao || botao.Tag is not string url || string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the default
                // application instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                ErroTecnicoService.Registrar("FrmSobre.AbrirLink", ex);

                MensagemBox.Show("Não foi possível abrir o link. Verifique o navegador padrão do Windows.",
                    "Abrir link",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
