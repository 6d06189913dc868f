/*
 * Shows a receipt bitmap in a modal preview and lets the user pick a printer. It returns the
 * choice through DialogResult and ImpressoraSelecionada. The bitmap is copied into a frozen WPF
 * image for display. The printer list is read when the window loads, with a best guess already
 * selected.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmVisualizarRecibo : Window
    {
        /// <summary>
        /// Trimmed and never null; used only to preselect a printer in Window_Loaded.
        /// </summary>
        private readonly string impressoraPreferida;

        public string ImpressoraSelecionada { get; private set; } = string.Empty;

        /// <summary>
        /// Builds the caption from the paper width; for example, 80 becomes "Bobina: 80 mm".
        /// </summary>
        public FrmVisualizarRecibo(Bitmap recibo, string impressoraPreferida, int larguraBobinaMm)
            : this(recibo, impressoraPreferida, $"Bobina: {larguraBobinaMm} mm")
        {
        }

        public FrmVisualizarRecibo(Bitmap recibo, string impressoraPreferida, string formatoDocumento)
        {
            InitializeComponent();
            if (AppTemaService.TemaNeonAtivo())
            {
                var estiloAcao = (Style)Resources["BotaoHoverPremium"];
                foreach (var botao in new[] { btnCancelar, btnImprimir })
                {
                    botao.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
                    botao.Style = estiloAcao;
                }
                btnCancelar.Background = AppTemaService.Brush("#64748B");
                btnImprimir.Background = AppTemaService.Brush("#0F766E");
            }
            this.impressoraPreferida = impressoraPreferida?.Trim() ?? string.Empty;
            imgRecibo.Source = ConverterImagem(recibo);

            // Previews wider than 540 px are shrunk to a 520 px wide display while keeping the
            // aspect ratio. Narrower receipts keep their pixel size.
            if (recibo.Width > 540)
            {
                imgRecibo.Width = 520;
                imgRecibo.Stretch = Stretch.Uniform;
            }

            lblInformacoes.Text = $"{formatoDocumento}" + "\n" +
                                  $"Prévia: {recibo.Width} x {recibo.Height} pixels";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var impressoras = PrinterSettings.InstalledPrinters
                                             .Cast<string>()
                                             .OrderBy(nome => nome, StringComparer.CurrentCultureIgnoreCase)
                                             .ToArray();

            cbImpressoras.ItemsSource = impressoras;

            // Preselection order is the preferred printer, then the system default, then the first
            // name in the alphabetical list. With no printers installed, nothing is selected and
            // printing is disabled.
            string sugerida = impressoras.FirstOrDefault(nome =>
                nome.Equals(impressoraPreferida, StringComparison.OrdinalIgnoreCase));

            if (sugerida == null)
            {
                PrinterSettings padrao = new PrinterSettings();
                sugerida = impressoras.FirstOrDefault(nome =>
                    nome.Equals(padrao.PrinterName, StringComparison.OrdinalIgnoreCase));
            }

            cbImpressoras.SelectedItem = sugerida ?? impressoras.FirstOrDefault();
            btnImprimir.IsEnabled = cbImpressoras.SelectedItem != null;
            cbImpressoras.Focus();
            Keyboard.Focus(cbImpressoras);
        }

        private void btnImprimir_Click(object sender, RoutedEventArgs e)
        {
            if (cbImpressoras.SelectedItem is not string impressora || string.IsNullOrWhiteSpace(impressora))
            {
                MensagemBox.Show("Selecione uma impressora antes de confirmar.",
                    "Imprimir recibo", MessageBoxButton.OK, MessageBoxImage.Warning);
                cbImpressoras.Focus();
                return;
            }

            ImpressoraSelecionada = impressora.Trim();
            // Setting DialogResult closes the window; this requires it to have been opened with
            // ShowDialog.
            DialogResult = true;
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pressed with Alt arrive as Key.System with the real key in SystemKey, so both
            // forms are recognised.
            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;

            if (tecla == Key.F6)
            {
                btnImprimir_Click(btnImprimir, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (tecla == Key.Escape)
            {
                btnCancelar_Click(btnCancelar, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// Converts through PNG in memory. OnLoad decodes the whole stream during EndInit, so the
        /// image stays valid after the using block disposes the stream. Freeze makes it read-only
        /// and usable from other threads.
        /// </summary>
        private static BitmapSource ConverterImagem(Bitmap imagem)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                imagem.Save(stream, ImageFormat.Png);
                stream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
                return bitmapImage;
            }
        }
    }
}
