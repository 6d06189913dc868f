/*
 * Builds the window that prints shelf and product price labels for one item and previews them on
 * screen. The constructor fills the printer and format lists and then restores the saved
 * preferences. Editing the format boxes or choosing a format refreshes a summary line and a scaled
 * preview. Printing checks the quantity and the measurements, builds a TSPL command as ASCII bytes
 * and sends it raw to the chosen printer. The carregandoFormato flag stops the format combo box
 * and the measurement boxes from overwriting each other when the code changes them itself, and
 * preferences are written back as JSON after a print and when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmEtiquetasGondola : Window
    {
        /// <summary>
        /// Preset label geometry: width and height of one label in mm, how many labels sit side by
        /// side across the media, and the gap between them in mm. ToString returns only the name,
        /// so the combo box shows the name.
        /// </summary>
        private sealed record FormatoEtiqueta(string Nome, decimal Largura, decimal Altura, int Colunas, decimal Gap)
        {
            public override string ToString() => Nome;
        }

        /// <summary>
        /// Saved shape of the JSON preference file. Measurements are kept as the raw text of the
        /// boxes, so they are restored exactly as typed and are checked only when used.
        /// </summary>
        private sealed class PreferenciasEtiqueta
        {
            public string Impressora { get; set; } = string.Empty;
            public string Formato { get; set; } = string.Empty;
            public string Largura { get; set; } = "60";
            public string Altura { get; set; } = "40";
            public string Colunas { get; set; } = "1";
            public string Gap { get; set; } = "2";
        }

        /// <summary>
        /// Item data captured at construction. Both the on-screen preview and the TSPL output read
        /// these fields.
        /// </summary>
        private readonly string descricao;
        private readonly string codigo;
        private readonly string unidade;
        private readonly decimal preco;
        /// <summary>
        /// Per-user preference file in the local application data folder. SalvarPreferencias
        /// creates the folder on demand.
        /// </summary>
        private readonly static string CaminhoPreferencias = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelviNia Gestor",
            "preferencias_etiquetas.json");
        /// <summary>
        /// Starts true so that change events raised before the format list is ready do nothing.
        /// While it is true, Formato_SelectionChanged and Medida_TextChanged return at once.
        /// </summary>
        private bool carregandoFormato = true;

        public FrmEtiquetasGondola(string descricao, string codigo, string unidade, decimal preco)
        {
            InitializeComponent();
            this.descricao = descricao;
            this.codigo = codigo;
            this.unidade = unidade;
            this.preco = preco;
            // Order matters here. Printers and formats must be loaded before the preferences,
            // because restoring only selects entries that already exist in those lists.
            CarregarImpressoras();
            CarregarFormatos();
            CarregarPreferencias();
            // Saves the current choices on close as well as after each successful print.
            Closed += (_, _) => SalvarPreferencias();
        }

        /// <summary>
        /// The last entry must stay "Personalizado". Medida_TextChanged and CarregarPreferencias
        /// select the last item as the custom fallback.
        /// </summary>
        private void CarregarFormatos()
        {
            cbFormato.ItemsSource = new[]
            {
                new FormatoEtiqueta("Gôndola 60 × 40 mm", 60, 40, 1, 2),
                new FormatoEtiqueta("Gôndola 80 × 30 mm", 80, 30, 1, 2),
                new FormatoEtiqueta("Gôndola 50 × 30 mm", 50, 30, 1, 2),
                new FormatoEtiqueta("Produto 40 × 25 mm", 40, 25, 1, 2),
                new FormatoEtiqueta("Produto 34 × 23 mm — 3 colunas", 34, 23, 3, 2),
                new FormatoEtiqueta("Envio 100 × 150 mm", 100, 150, 1, 3),
                new FormatoEtiqueta("Personalizado", 60, 40, 1, 2)
            };
            // The flag is cleared before the first selection, so Formato_SelectionChanged copies
            // the first preset's measurements into the text boxes.
            carregandoFormato = false;
            cbFormato.SelectedIndex = 0;
        }

        /// <summary>
        /// Restores printer, format and measurements. If the file is missing or empty, the first
        /// preset's values stay in place.
        /// </summary>
        private void CarregarPreferencias()
        {
            try
            {
                if (!File.Exists(CaminhoPreferencias)) return;
                var preferencias = JsonSerializer.Deserialize<PreferenciasEtiqueta>(File.ReadAllText(CaminhoPreferencias));
                if (preferencias == null) return;

                // Raised so the measurement writes below don't switch the combo box to the custom
                // entry or reapply a preset over the saved numbers.
                carregandoFormato = true;
                // The saved printer is selected only if a printer with that name, ignoring case,
                // is still installed. Otherwise the selection made by CarregarImpressoras is kept.
                if (!string.IsNullOrWhiteSpace(preferencias.Impressora) &&
                    cbImpressoras.Items.Cast<string>().Any(nome => nome.Equals(preferencias.Impressora, StringComparison.OrdinalIgnoreCase)))
                    cbImpressoras.SelectedItem = cbImpressoras.Items.Cast<string>()
                        .First(nome => nome.Equals(preferencias.Impressora, StringComparison.OrdinalIgnoreCase));

                var formato = cbFormato.Items.Cast<FormatoEtiqueta>()
                    .FirstOrDefault(item => item.Nome.Equals(preferencias.Formato, StringComparison.OrdinalIgnoreCase));
                // An unknown or empty saved format name falls back to the last item, the custom
                // entry.
                cbFormato.SelectedItem = formato ?? cbFormato.Items.Cast<FormatoEtiqueta>().Last();
                txtLargura.Text = preferencias.Largura;
                txtAltura.Text = preferencias.Altura;
                txtColunas.Text = preferencias.Colunas;
                txtGap.Text = preferencias.Gap;
                carregandoFormato = false;
                AtualizarResumoFormato();
            }
            catch
            {
                carregandoFormato = false;
                AtualizarResumoFormato();
            }
        }

        /// <summary>
        /// Stores the text boxes trimmed but unvalidated. Any failure is swallowed, so a save never
        /// interrupts closing or printing.
        /// </summary>
        private void SalvarPreferencias()
        {
            try
            {
                var pasta = System.IO.Path.GetDirectoryName(CaminhoPreferencias);
                if (!string.IsNullOrWhiteSpace(pasta)) Directory.CreateDirectory(pasta);

                var preferencias = new PreferenciasEtiqueta
                {
                    Impressora = cbImpressoras.SelectedItem?.ToString() ?? string.Empty,
                    Formato = (cbFormato.SelectedItem as FormatoEtiqueta)?.Nome ?? "Personalizado",
                    Largura = txtLargura.Text.Trim(),
                    Altura = txtAltura.Text.Trim(),
                    Colunas = txtColunas.Text.Trim(),
                    Gap = txtGap.Text.Trim()
                };
                File.WriteAllText(CaminhoPreferencias, JsonSerializer.Serialize(preferencias));
            }
            catch
            {
                // A preferência da etiqueta nunca deve impedir a impressão.
            }
        }

        /// <summary>
        /// Lists installed printers alphabetically. It prefers the first one whose name contains
        /// the hard-coded substring, then the one that matches ThermalPrintHelper's configured
        /// name, then the first in the list. With no printers installed the selection is null.
        /// </summary>
        private void CarregarImpressoras()
        {
            var impressoras = PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(nome => nome).ToArray();
            cbImpressoras.ItemsSource = impressoras;

            cbImpressoras.SelectedItem =
                impressoras.FirstOrDefault(nome => nome.Contains("WLP", StringComparison.OrdinalIgnoreCase)) ??
                impressoras.FirstOrDefault(nome => nome.Equals(ThermalPrintHelper.GetConfiguredPrinterName(), StringComparison.OrdinalIgnoreCase)) ??
                impressoras.FirstOrDefault();
        }

        /// <summary>
        /// Draws a decorative bar pattern derived from the code's ASCII bytes, not an encoded
        /// symbology. It only fills the preview, and the real barcode comes from the printer's
        /// BARCODE command.
        /// </summary>
        private Canvas CriarCodigoBarrasPrevia(double largura, double altura)
        {
            var codigoBarras = new Canvas
            {
                Width = largura,
                Height = altura,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            int x = 0;
            var bytes = System.Text.Encoding.ASCII.GetBytes(codigo);
            // An empty code would give a zero-length array and a modulo by zero below. A single
            // dummy byte keeps the loop working.
            if (bytes.Length == 0) bytes = new byte[] { 1 };
            int indice = 0;
            while (x < largura)
            {
                // Example for code "7" (byte 55). At index 0 the thickness is 2 + 55 % 4 = 5 and
                // 55 % 3 = 1, so a 5 px bar is drawn and x advances by 7. At index 1 the thickness
                // is 2 + 56 % 4 = 2 and 56 % 3 = 2, so a 2 px bar is drawn.
                int espessura = 2 + (bytes[indice % bytes.Length] + indice) % 4;
                // Steps whose value is divisible by 3 draw no bar but still advance x, which
                // leaves wider blank spaces.
                if ((bytes[indice % bytes.Length] + indice) % 3 != 0)
                {
                    var barra = new Rectangle
                    {
                        Width = espessura,
                        Height = altura,
                        Fill = Brushes.Black
                    };
                    Canvas.SetLeft(barra, x);
                    Canvas.SetTop(barra, 0);
                    codigoBarras.Children.Add(barra);
                }
                x += espessura + 2;
                indice++;
            }

            return codigoBarras;
        }

        /// <summary>
        /// Builds one on-screen label at 6 px per mm, so a 60 × 40 mm label becomes 360 × 240 px.
        /// Four proportional rows hold the name, price, bars and footer, and compact labels give
        /// the bar row more space.
        /// </summary>
        private Border CriarEtiquetaPrevia(decimal larguraMm, decimal alturaMm, bool compacta)
        {
            double largura = (double)larguraMm * 6;
            double altura = (double)alturaMm * 6;
            double margem = compacta ? 7 : 12;

            var etiqueta = new Border
            {
                Width = largura,
                Height = altura,
                Margin = new Thickness(3, 0, 3, 0),
                Padding = new Thickness(margem),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                BorderThickness = new Thickness(1.5)
            };

            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(compacta ? 0.24 : 0.25, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(compacta ? 0.24 : 0.29, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(compacta ? 0.36 : 0.31, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(compacta ? 0.16 : 0.15, GridUnitType.Star) });

            var nome = new TextBlock
            {
                Text = descricao,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = compacta ? 10 : Math.Clamp(largura / 18, 13, 22),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(nome, 0);

            var preco = new TextBlock
            {
                Text = this.preco.ToString("C2", CultureInfo.GetCultureInfo("pt-BR")),
                FontSize = compacta ? 18 : Math.Clamp(largura / 8, 28, 54),
                FontWeight = FontWeights.Black,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(preco, 1);

            // Minimum sizes keep the bar area visible even on the smallest allowed labels.
            double areaBarrasLargura = Math.Max(45, largura - margem * 3);
            double areaBarrasAltura = Math.Max(20, altura * (compacta ? 0.18 : 0.20));
            var barras = CriarCodigoBarrasPrevia(areaBarrasLargura, areaBarrasAltura);
            barras.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(barras, 2);

            var rodape = new Grid();
            // As in the TSPL output, an empty unit shows "UN".
            var unidade = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(this.unidade) ? "UN" : this.unidade,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = compacta ? 8 : 11,
                FontWeight = FontWeights.SemiBold
            };
            var codigo = new TextBlock
            {
                Text = this.codigo,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = compacta ? 8 : 11,
                FontWeight = FontWeights.SemiBold
            };
            rodape.Children.Add(unidade);
            rodape.Children.Add(codigo);
            Grid.SetRow(rodape, 3);

            layout.Children.Add(nome);
            layout.Children.Add(preco);
            layout.Children.Add(barras);
            layout.Children.Add(rodape);
            etiqueta.Child = layout;
            return etiqueta;
        }

        /// <summary>
        /// Called only after TentarObterFormato succeeds. It draws one preview label per column,
        /// side by side.
        /// </summary>
        private void AtualizarPreviaFormato(decimal largura, decimal altura, int colunas)
        {
            if (painelEtiquetasPrevia == null) return;

            painelEtiquetasPrevia.Children.Clear();
            // Uses the same compact thresholds in mm as AdicionarEtiquetaTspl uses in dots (45 mm
            // wide, 30 mm high), so the preview and the print switch layouts together.
            bool compacta = largura < 45 || altura < 30;
            for (int coluna = 0; coluna < colunas; coluna++)
            {
                painelEtiquetasPrevia.Children.Add(CriarEtiquetaPrevia(largura, altura, compacta));
            }
        }

        /// <summary>
        /// Validates in this order: printer, then quantity, then format. The command is built and
        /// sent only when all three pass.
        /// </summary>
        private void Imprimir_Click(object sender, RoutedEventArgs e)
        {
            if (cbImpressoras.SelectedItem is not string impressora || string.IsNullOrWhiteSpace(impressora))
            {
                MensagemBox.Show("Selecione uma impressora.", "Etiquetas", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Also rejects empty or overflowing text, because int.TryParse fails on it.
            if (!int.TryParse(txtQuantidade.Text, out int quantidade) || quantidade < 1 || quantidade > 100)
            {
                MensagemBox.Show("Informe uma quantidade entre 1 e 100.", "Etiquetas", MessageBoxButton.OK, MessageBoxImage.Information);
                txtQuantidade.Focus();
                return;
            }

            try
            {
                // Measurements are parsed again at print time, because the boxes may hold values
                // the summary already rejected.
                if (!TentarObterFormato(out var largura, out var altura, out var colunas, out var gap, out var erroFormato))
                {
                    MensagemBox.Show(erroFormato, "Formato da etiqueta", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var comando = MontarComandoTspl(quantidade, largura, altura, colunas, gap);
                ThermalPrintHelper.SendRawToPrinter(impressora, comando, "Etiqueta de gondola");
                // Preferences are saved only after the send call returns without throwing.
                SalvarPreferencias();
                MensagemBox.Show($"{quantidade} etiqueta(s) enviada(s) para:\n{impressora}",
                    "Impressão enviada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmEtiquetasGondola.Imprimir", ex);
                MensagemBox.Show("Não foi possível imprimir a etiqueta. Confira se a WLP-200 está ligada, instalada no Windows e com papel calibrado.\n\nDetalhe: " + ex.Message,
                    "Falha na impressão", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The TSPL job describes the whole media row: SIZE is the width of every column plus the
        /// gaps between them. Example for 7 labels on the 34 × 23 mm, 3-column preset: the media is
        /// 34·3 + 2·2 = 106 mm, and columns start at 0, 288 and 576 dots. Two full rows print with
        /// PRINT 2,1, then one row holding a single label prints with PRINT 1,1.
        /// </summary>
        private byte[] MontarComandoTspl(int quantidade, decimal larguraMm, decimal alturaMm, int colunas, decimal gapMm)
        {
            // The price string is built by hand, instead of with the "C2" format used in the
            // preview, so only ASCII characters reach the printer.
            var preco = "R$ " + this.preco.ToString("N2", new CultureInfo("pt-BR"));
            var codigoSeguro = NormalizarCodigo(codigo);
            var unidadeSegura = NormalizarParaImpressora(string.IsNullOrWhiteSpace(unidade) ? "UN" : unidade);
            // With one column, Math.Max keeps the gap term at zero.
            decimal larguraMidia = larguraMm * colunas + gapMm * Math.Max(0, colunas - 1);

            var tspl = new StringBuilder();
            int etiquetaDots = MmParaDots(larguraMm);
            int alturaDots = MmParaDots(alturaMm);
            int gapDots = MmParaDots(gapMm);
            tspl.AppendLine($"SIZE {NumeroTspl(larguraMidia)} mm,{NumeroTspl(alturaMm)} mm");
            tspl.AppendLine($"GAP {NumeroTspl(gapMm)} mm,0 mm");
            tspl.AppendLine("DIRECTION 1");
            tspl.AppendLine("REFERENCE 0,0");

            // Full rows share one drawn layout that is repeated by the PRINT count. The remainder
            // needs a second layout with only the first sobra columns filled.
            int lotesCompletos = quantidade / colunas;
            int sobra = quantidade % colunas;
            if (lotesCompletos > 0)
            {
                tspl.AppendLine("CLS");
                for (int coluna = 0; coluna < colunas; coluna++)
                {
                    // Each column's x origin skips one label width plus one gap, in dots.
                    int origemX = coluna * (etiquetaDots + gapDots);
                    AdicionarEtiquetaTspl(tspl, origemX, etiquetaDots, alturaDots, preco, codigoSeguro, unidadeSegura);
                }
                tspl.AppendLine($"PRINT {lotesCompletos},1");
            }

            if (sobra > 0)
            {
                tspl.AppendLine("CLS");
                for (int coluna = 0; coluna < sobra; coluna++)
                {
                    int origemX = coluna * (etiquetaDots + gapDots);
                    AdicionarEtiquetaTspl(tspl, origemX, etiquetaDots, alturaDots, preco, codigoSeguro, unidadeSegura);
                }
                tspl.AppendLine("PRINT 1,1");
            }

            // ASCII encoding is safe here, because every text field was already reduced to ASCII
            // by the normalisers.
            return Encoding.ASCII.GetBytes(tspl.ToString());
        }

        /// <summary>
        /// Writes the TEXT and BARCODE commands for one label at horizontal offset origemX. All
        /// sizes are in dots. Labels at least 70 mm wide and no more than 35 mm high get the
        /// centred wide layout. All others get a left-aligned layout that is compact below 45 mm
        /// wide or 30 mm high.
        /// </summary>
        private void AdicionarEtiquetaTspl(StringBuilder tspl, int origemX, int largura, int altura, string precoTexto, string codigoSeguro, string unidadeSegura)
        {
            if (largura >= MmParaDots(70) && altura <= MmParaDots(35))
            {
                AdicionarEtiquetaLargaBaixaTspl(tspl, origemX, largura, altura, precoTexto, codigoSeguro, unidadeSegura);
                return;
            }

            bool compacta = largura < MmParaDots(45) || altura < MmParaDots(30);
            int margem = compacta ? 8 : 16;
            // Estimates characters per line from usable width at 13 dots each. A 60 mm label is
            // 480 dots with margin 16, so (480 - 32) / 13 = 34 characters, and the result is never
            // below 18.
            int limiteCaracteres = compacta ? 15 : Math.Max(18, (largura - margem * 2) / 13);
            var linhas = QuebrarDescricao(NormalizarParaImpressora(descricao), limiteCaracteres, compacta ? 1 : 2);
            string fonteNome = compacta ? "2" : "3";
            int inicioNomeY = compacta ? 6 : 10;
            tspl.AppendLine($"TEXT {origemX + margem},{inicioNomeY},\"{fonteNome}\",0,1,1,\"{EscaparTspl(linhas[0])}\"");
            if (!compacta && linhas.Length > 1)
                tspl.AppendLine($"TEXT {origemX + margem},{inicioNomeY + 28},\"3\",0,1,1,\"{EscaparTspl(linhas[1])}\"");

            // Worked for 60 × 40 mm (480 × 320 dots): the price is at y = max(62, 76) = 76 and x =
            // 16 + max(16, 105) = 121, the bars are 60 dots high at y = 163, and the footer is at
            // max(247, 292) = 292.
            int precoY = compacta ? 34 : Math.Max(62, (int)(altura * 0.24));
            int textoX = origemX + (compacta ? margem : Math.Max(margem, (largura - 270) / 2));
            tspl.AppendLine(compacta
                ? $"TEXT {textoX},{precoY},\"3\",0,1,1,\"{EscaparTspl(precoTexto)}\""
                : $"TEXT {textoX},{precoY},\"4\",0,1,2,\"{EscaparTspl(precoTexto)}\"");

            int alturaBarras = compacta ? Math.Max(32, (int)(altura * 0.22)) : Math.Max(48, (int)(altura * 0.19));
            int barrasY = compacta ? Math.Max(68, (int)(altura * 0.48)) : Math.Max(125, (int)(altura * 0.51));
            int moduloBarras = compacta ? 1 : 2;
            tspl.AppendLine($"BARCODE {origemX + margem},{barrasY},\"128\",{alturaBarras},1,0,{moduloBarras},{moduloBarras},\"{EscaparTspl(codigoSeguro)}\"");
            // Puts the footer below the bars or near the bottom, whichever is lower, then caps it
            // 14 dots above the bottom edge.
            int rodapeY = Math.Max(barrasY + alturaBarras + 24, altura - (compacta ? 18 : 28));
            rodapeY = Math.Min(rodapeY, altura - 14);
            tspl.AppendLine($"TEXT {origemX + margem},{rodapeY},\"1\",0,1,1,\"{EscaparTspl(unidadeSegura)}\"");
        }

        /// <summary>
        /// Centred layout for wide, low labels: a single name line, the price at double scale, the
        /// barcode, and the unit at the bottom left. The widths used for centring are estimates (16
        /// dots per name character, 48 per price character, 18 per code character plus 80), not
        /// measured sizes.
        /// </summary>
        private void AdicionarEtiquetaLargaBaixaTspl(StringBuilder tspl, int origemX, int largura, int altura, string precoTexto, string codigoSeguro, string unidadeSegura)
        {
            var descricaoLinha = QuebrarDescricao(NormalizarParaImpressora(descricao), 35, 1)[0];
            int nomeLargura = descricaoLinha.Length * 16;
            // Math.Max keeps at least a 12-dot left margin when the estimate is wider than the
            // label.
            int nomeX = origemX + Math.Max(12, (largura - nomeLargura) / 2);
            tspl.AppendLine($"TEXT {nomeX},8,\"3\",0,1,1,\"{EscaparTspl(descricaoLinha)}\"");

            int precoLargura = precoTexto.Length * 24 * 2;
            int precoX = origemX + Math.Max(12, (largura - precoLargura) / 2);
            tspl.AppendLine($"TEXT {precoX},42,\"4\",0,2,2,\"{EscaparTspl(precoTexto)}\"");

            // For the 80 × 30 mm preset (640 × 240 dots), the bars are max(52, 64) = 64 dots high
            // at y = max(108, 110) = 110, and the footer is at min(225, 198) = 198.
            int alturaBarras = Math.Max(52, (int)(altura * 0.27));
            int moduloBarras = 2;
            int larguraCodigoBarras = Math.Min(largura - 24, codigoSeguro.Length * 18 + 80);
            int barrasX = origemX + Math.Max(12, (largura - larguraCodigoBarras) / 2);
            int barrasY = Math.Max(108, (int)(altura * 0.46));
            tspl.AppendLine($"BARCODE {barrasX},{barrasY},\"128\",{alturaBarras},1,0,{moduloBarras},{moduloBarras},\"{EscaparTspl(codigoSeguro)}\"");

            int rodapeY = Math.Min(altura - 15, barrasY + alturaBarras + 24);
            tspl.AppendLine($"TEXT {origemX + 12},{rodapeY},\"1\",0,1,1,\"{EscaparTspl(unidadeSegura)}\"");
        }

        /// <summary>
        /// Parses the measurement boxes in pt-BR, so "60,5" means 60.5. It accepts widths of 20 to
        /// 108 mm, heights of 15 to 300 mm, 1 to 3 columns and gaps of 0 to 10 mm, and the total
        /// media width must also stay within 108 mm. The out values are meaningful only when it
        /// returns true.
        /// </summary>
        private bool TentarObterFormato(out decimal largura, out decimal altura, out int colunas, out decimal gap, out string erro)
        {
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            bool larguraOk = decimal.TryParse(txtLargura.Text, NumberStyles.Number, cultura, out largura);
            bool alturaOk = decimal.TryParse(txtAltura.Text, NumberStyles.Number, cultura, out altura);
            // The column count is parsed with the current culture, unlike the decimal fields.
            bool colunasOk = int.TryParse(txtColunas.Text, out colunas);
            bool gapOk = decimal.TryParse(txtGap.Text, NumberStyles.Number, cultura, out gap);

            if (!larguraOk || !alturaOk || !colunasOk || !gapOk ||
                largura < 20 || largura > 108 || altura < 15 || altura > 300 ||
                colunas < 1 || colunas > 3 || gap < 0 || gap > 10)
            {
                erro = "Use largura de 20 a 108 mm, altura de 15 a 300 mm, 1 a 3 colunas e gap de 0 a 10 mm.";
                return false;
            }

            // Example: three 36 mm columns with a 2 mm gap total 112 mm and are rejected, while
            // the 34 mm preset totals 106 mm and passes.
            decimal larguraTotal = largura * colunas + gap * Math.Max(0, colunas - 1);
            if (larguraTotal > 108)
            {
                erro = $"A largura total da mídia ficou em {larguraTotal:N1} mm. A WLP-200 imprime até 108 mm.";
                return false;
            }
            erro = string.Empty;
            return true;
        }

        /// <summary>
        /// Copies a preset's numbers into the boxes with the flag raised, so Medida_TextChanged
        /// does not flip the combo box back to the custom entry. Choosing the custom entry keeps
        /// whatever is typed.
        /// </summary>
        private void Formato_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (carregandoFormato || cbFormato.SelectedItem is not FormatoEtiqueta formato) return;
            if (formato.Nome == "Personalizado")
            {
                AtualizarResumoFormato();
                return;
            }

            carregandoFormato = true;
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            txtLargura.Text = formato.Largura.ToString("0.##", cultura);
            txtAltura.Text = formato.Altura.ToString("0.##", cultura);
            // Column count uses the invariant culture, while the decimal values use pt-BR with up
            // to two decimals, so 2 becomes "2" and not "2,00".
            txtColunas.Text = formato.Colunas.ToString(CultureInfo.InvariantCulture);
            txtGap.Text = formato.Gap.ToString("0.##", cultura);
            carregandoFormato = false;

            AtualizarResumoFormato();
        }

        /// <summary>
        /// A manual edit while a preset is selected switches the combo box to the last (custom)
        /// entry. The flag stops that selection change from writing the preset's numbers back over
        /// the edit.
        /// </summary>
        private void Medida_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers events fired during InitializeComponent, before the label
            // exists.
            if (carregandoFormato || lblFormato == null) return;
            if (cbFormato != null && cbFormato.SelectedItem is FormatoEtiqueta formato && formato.Nome != "Personalizado")
            {
                carregandoFormato = true;
                cbFormato.SelectedIndex = cbFormato.Items.Count - 1;
                carregandoFormato = false;
            }
            AtualizarResumoFormato();
        }

        /// <summary>
        /// Shows a one-line summary and redraws the preview only for valid measurements. Invalid
        /// ones leave the old preview and show a generic caption.
        /// </summary>
        private void AtualizarResumoFormato()
        {
            if (lblFormato == null) return;

            if (TentarObterFormato(out var largura, out var altura, out var colunas, out var gap, out _))
            {
                lblFormato.Text = $"{largura:0.##} × {altura:0.##} mm • {colunas} coluna{(colunas == 1 ? string.Empty : "s")} • gap {gap:0.##} mm";
                AtualizarPreviaFormato(largura, altura, colunas);
            }
            else
            {
                lblFormato.Text = "Formato personalizado";
            }
        }

        /// <summary>
        /// Converts mm to printer dots at 8 dots per mm, rounded. For example, 34 mm becomes 272
        /// dots and 2 mm becomes 16 dots.
        /// </summary>
        private static int MmParaDots(decimal milimetros) => (int)Math.Round(milimetros * 8m);

        /// <summary>
        /// TSPL numbers need a dot decimal separator whatever the UI culture, for example 106 or
        /// 60.5.
        /// </summary>
        private static string NumeroTspl(decimal valor) => valor.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Wraps text at word boundaries into at most maximoLinhas lines and drops the rest. "ARROZ
        /// TIPO 1 5KG" with a limit of 10 splits at the space at index 10 into "ARROZ TIPO" and "1
        /// 5KG". Empty input yields the single line "PRODUTO".
        /// </summary>
        private static string[] QuebrarDescricao(string texto, int limite, int maximoLinhas)
        {
            var linhas = new List<string>();
            var restante = Regex.Replace(texto, @"\s+", " ").Trim();
            while (restante.Length > 0 && linhas.Count < maximoLinhas)
            {
                if (restante.Length <= limite)
                {
                    linhas.Add(restante);
                    break;
                }

                // LastIndexOf searches backwards from index limite, so a space right at the limit
                // still counts as a break point.
                int corte = restante.LastIndexOf(' ', limite);
                // When there is no usable space, such as one long word, the line is cut hard at
                // the limit.
                if (corte < 1) corte = limite;
                linhas.Add(restante[..corte].Trim());
                restante = restante[corte..].Trim();
            }

            if (linhas.Count == 0) linhas.Add("PRODUTO");
            return linhas.ToArray();
        }

        /// <summary>
        /// Keeps only letters, digits, dot, underscore and hyphen for the barcode, so "789 123/4"
        /// becomes "7891234". Nothing left gives "SEM-CODIGO".
        /// </summary>
        private static string NormalizarCodigo(string valor)
        {
            var limpo = Regex.Replace(valor ?? string.Empty, @"[^0-9A-Za-z._-]", string.Empty);
            return string.IsNullOrWhiteSpace(limpo) ? "SEM-CODIGO" : limpo;
        }

        /// <summary>
        /// Decomposing first splits accented letters into base letter plus mark, so "Pão" keeps the
        /// base letter and becomes "PAO" instead of losing it.
        /// </summary>
        private static string NormalizarParaImpressora(string valor)
        {
            // Etiquetas TSPL usam ASCII: acentos e demais caracteres fora do ASCII são removidos.
            return new string((valor ?? string.Empty)
                .Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark &&
                            c <= 127)
                .ToArray())
                .Normalize(NormalizationForm.FormC)
                .ToUpperInvariant();
        }

        /// <summary>
        /// TSPL strings are wrapped in double quotes, so embedded double quotes are turned into
        /// single quotes.
        /// </summary>
        private static string EscaparTspl(string valor) => valor.Replace("\"", "'");

        /// <summary>
        /// Blocks typed characters that are not digits in the quantity box. The range check happens
        /// in Imprimir_Click.
        /// </summary>
        private void Quantidade_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = e.Text.Any(c => !char.IsDigit(c));
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// F12 runs the same path as the print button, and Escape closes the window, which triggers
        /// the preference save.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                Imprimir_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
