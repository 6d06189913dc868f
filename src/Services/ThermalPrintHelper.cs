/*
 * Picks a receipt printer, renders receipts and sends them to it. Receipts are either a WPF
 * element or a GDI+ drawing callback, turned into a black-and-white bitmap and printed through
 * System.Drawing. Raw byte commands such as the drawer pulse go straight to the Windows spooler
 * through winspool. Printer choice tries, in order, a text file beside the executable, the
 * application settings, the config_fiscal table and then the system printers. The physical-printer
 * path also skips names that look like PDF, XPS or fax targets. Paper width comes from the
 * LarguraBobinaMm setting and is converted to hundredths of an inch, the unit PaperSize and the
 * width parameters use.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MySqlConnector;
using DrawingBrush = System.Drawing.Brush;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingImaging = System.Drawing.Imaging;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingPrinting = System.Drawing.Printing;
using WindowsMessageBox = System.Windows.MessageBox;
using WindowsMessageBoxButton = System.Windows.MessageBoxButton;
using WindowsMessageBoxImage = System.Windows.MessageBoxImage;

namespace Pdv_2._0.Services
{
    internal static class ThermalPrintHelper
    {
        /// <summary>
        /// The whole file content, trimmed, is taken as a printer name. This file is the first
        /// source checked by both printer lookups.
        /// </summary>
        private static readonly string CaminhoImpressoraPadrao =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "impressora_padrao.txt");

        public static int GetConfiguredPaperWidth()
        {
            // Converts millimetres to hundredths of an inch: 80 mm gives 80 / 25.4 * 100 = 314.96,
            // rounded to 315; 57 mm gives 224.
            int paperWidthMm = GetConfiguredPaperWidthMm();
            return (int)Math.Round((paperWidthMm / 25.4d) * 100d);
        }

        public static int GetConfiguredPrintableWidth()
        {
            int paperWidthMm = GetConfiguredPaperWidthMm();
            // The printable band is narrower than the roll: 52.5 mm for 57 mm paper (207
            // hundredths) and 72 mm for 80 mm paper (283 hundredths). DrawBitmapToPaper and
            // PrintFrameworkElement use it to size the image.
            double printableWidthMm = paperWidthMm <= 57 ? 52.5 : 72;
            return (int)Math.Round((printableWidthMm / 25.4d) * 100d);
        }

        /// <summary>
        /// Any stored value other than exactly 57, including 0 or 58, falls back to 80.
        /// </summary>
        public static int GetConfiguredPaperWidthMm()
        {
            // Padrão mantido em 80mm para não quebrar o layout atual dos cupons.
            return Properties.Settings.Default.LarguraBobinaMm == 57 ? 57 : 80;
        }

        public static string GetConfiguredPaperName()
        {
            // Yields "Cupom57mm" or "Cupom80mm", used as the PaperSize name.
            return $"Cupom{GetConfiguredPaperWidthMm()}mm";
        }

        /// <summary>
        /// Returns the first candidate that the spooler reports as valid. Unlike
        /// ResolverImpressoraFisica, it accepts virtual printers such as PDF writers. The result is
        /// an empty string when no printer is installed.
        /// </summary>
        public static string GetConfiguredPrinterName()
        {
            string impressoraArquivo = LerImpressoraPadraoArquivo();
            if (ImpressoraValida(impressoraArquivo))
                return impressoraArquivo;

            string impressoraConfigurada = Properties.Settings.Default.ImpressoraPadrao?.Trim() ?? string.Empty;
            if (ImpressoraValida(impressoraConfigurada))
                return impressoraConfigurada;

            string impressoraBanco = BuscarImpressoraConfiguradaNoBanco();
            if (ImpressoraValida(impressoraBanco))
                return impressoraBanco;

            // A new PrinterSettings starts on the system default printer, so IsValid here checks
            // that a default exists.
            var defaultPrinterSettings = new PrinterSettings();
            if (defaultPrinterSettings.IsValid)
                return defaultPrinterSettings.PrinterName;

            return PrinterSettings.InstalledPrinters.Cast<string>().FirstOrDefault() ?? string.Empty;
        }

        public static bool IsCompactReceipt()
        {
            return GetConfiguredPaperWidthMm() <= 57;
        }

        /// <summary>
        /// Polls the physical printer's queue up to 10 times, one second apart, so startup can wait
        /// about nine seconds for the spooler. It returns quietly on the first success. If every
        /// attempt fails, one technical error is logged with the last exception as inner, which
        /// stays null when no printer was ever resolved.
        /// </summary>
        public static async Task VerificarImpressoraNaInicializacaoAsync()
        {
            Exception ultimaFalha = null;
            for (int tentativa = 1; tentativa <= 10; tentativa++)
            {
                try
                {
                    string impressora = ResolverImpressoraFisica();
                    // A null name or a false ClosePrinter result counts as a failed attempt
                    // without an exception.
                    if (impressora != null && RawPrinterHelper.VerificarFila(impressora))
                        return;
                }
                catch (Exception ex)
                {
                    ultimaFalha = ex;
                }

                // No delay after the last attempt, so the log follows right away.
                if (tentativa < 10)
                    await Task.Delay(TimeSpan.FromSeconds(1));
            }

            ErroTecnicoService.Registrar("Impressora.Inicializacao", new InvalidOperationException(
                "A fila da impressora não ficou disponível durante a inicialização.", ultimaFalha));
        }

        /// <summary>
        /// Throws when no non-virtual printer can be found. Otherwise it sends a fixed byte
        /// sequence as a RAW job, bypassing the driver's rendering.
        /// </summary>
        public static void AbrirGaveta()
        {
            string impressoraFisica = ResolverImpressoraFisica();
            if (string.IsNullOrWhiteSpace(impressoraFisica))
                throw new InvalidOperationException("Nenhuma impressora fisica foi encontrada. Configure a impressora termica em Configuracao Fiscal.");

            byte[] comandoGaveta = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
            RawPrinterHelper.SendBytesToPrinter(impressoraFisica, comandoGaveta, "Abrir gaveta");
        }

        /// <summary>
        /// Only checks that the spooler knows the name. Virtual printers are accepted here.
        /// </summary>
        public static void SendRawToPrinter(string printerName, byte[] bytes, string documentName)
        {
            if (!ImpressoraValida(printerName))
                throw new InvalidOperationException($"A impressora '{printerName}' não está disponível.");
            RawPrinterHelper.SendBytesToPrinter(printerName, bytes, documentName);
        }

        /// <summary>
        /// Wraps AbrirGaveta with up to 4 attempts. It blocks the calling thread between attempts
        /// for 200, 400 and 600 ms, about 1.2 s in all. On final failure it returns the last
        /// exception message through erro and logs the failure instead of throwing.
        /// </summary>
        public static bool TentarAbrirGaveta(out string erro)
        {
            Exception ultimaFalha = null;

            for (int tentativa = 1; tentativa <= 4; tentativa++)
            {
                try
                {
                    AbrirGaveta();
                    erro = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    ultimaFalha = ex;
                    if (tentativa < 4)
                        System.Threading.Thread.Sleep(200 * tentativa);
                }
            }

            erro = ultimaFalha?.Message ?? "Falha desconhecida ao abrir a gaveta.";
            ErroTecnicoService.Registrar(
                "ThermalPrintHelper.AbrirGaveta",
                new InvalidOperationException($"Nao foi possivel abrir a gaveta apos {4} tentativas. Ultimo erro: {erro}", ultimaFalha));
            return false;
        }

        /// <summary>
        /// Maps paper width in hundredths of an inch to a WPF layout width in DIPs. 80 mm (315)
        /// gives 240 and 57 mm (224) gives 200. Narrower paper converts inches to 96 DPI less 12,
        /// with a floor of 170: 200 gives 192 - 12 = 180, and 150 gives 132, raised to 170.
        /// </summary>
        public static double GetVisualContentWidthDip(int paperWidth)
        {
            if (paperWidth >= 300) return 240;
            if (paperWidth >= 220) return 200;

            double larguraBase = (paperWidth / 100d) * 96d;
            return Math.Max(170, Math.Round(larguraBase - 12));
        }

        /// <summary>
        /// Overload that resolves a physical printer itself and throws when none exists, then
        /// delegates to the named overload.
        /// </summary>
        public static void PrepareDocument(PrintDocument document, string paperName, int paperWidth)
        {
            string impressoraFisica = ResolverImpressoraFisica();
            if (string.IsNullOrWhiteSpace(impressoraFisica))
                throw new InvalidOperationException("Nenhuma impressora fisica foi encontrada. Configure a impressora termica em Configuracao Fiscal.");

            PrepareDocument(document, paperName, paperWidth, impressoraFisica);
        }

        /// <summary>
        /// Sets the printer before the paper size, because IsValid must be checked against the
        /// chosen printer. The page is set to the given width with a height of 0 and no margins, so
        /// the image starts at the paper edge.
        /// </summary>
        public static void PrepareDocument(PrintDocument document, string paperName, int paperWidth, string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException("Selecione uma impressora para imprimir o recibo.");

            document.PrinterSettings.PrinterName = printerName.Trim();
            if (!document.PrinterSettings.IsValid)
                throw new InvalidOperationException($"A impressora '{printerName}' nao esta disponivel.");

            document.DefaultPageSettings.PaperSize = new PaperSize(paperName, paperWidth, 0);
            document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        }

        /// <summary>
        /// Uses pixel units and turns off anti-aliasing and smoothing. Text and lines stay
        /// hard-edged, which suits one-bit thermal output. DrawBitmapToPaper's size maths assumes
        /// the pixel page unit set here.
        /// </summary>
        public static void PrepareGraphics(Graphics graphics)
        {
            graphics.PageUnit = GraphicsUnit.Pixel;
            graphics.SmoothingMode = SmoothingMode.None;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            graphics.CompositingQuality = CompositingQuality.HighSpeed;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
        }

        /// <summary>
        /// Lays the element out at the receipt content width, renders it to a bitmap sized for the
        /// printable band at 203 DPI, then thresholds and prints it. The element's Width is always
        /// restored in finally, even when printing throws.
        /// </summary>
        public static void PrintFrameworkElement(FrameworkElement element, string documentName, string paperName, int paperWidth)
        {
            double larguraOriginal = element.Width;
            double larguraConteudo = GetVisualContentWidthDip(paperWidth);

            try
            {
                element.Width = larguraConteudo;
                // Infinite height lets the element grow to its full content length instead of
                // being clipped.
                element.Measure(new System.Windows.Size(larguraConteudo, double.PositiveInfinity));
                element.Arrange(new Rect(0, 0, larguraConteudo, element.DesiredSize.Height));
                element.UpdateLayout();

                double largura = larguraConteudo;
                // The larger of the two heights is used so content reported by only one
                // measurement still fits.
                double altura = Math.Max(element.ActualHeight, element.DesiredSize.Height);
                if (largura <= 0 || altura <= 0)
                    throw new InvalidOperationException("A visualizacao do cupom nao esta pronta para impressao.");

                // Scales the DIP width to the printable band's dot count at 203 DPI. For 80 mm
                // paper: 283 / 100 * 203 = 574.49, rounded to 574 dots, and 574 / 240 = 2.392.
                // That makes the render DPI about 229.6, and the bitmap width comes out close to
                // 574 pixels.
                double escalaHorizontal = Math.Max(1, (int)Math.Round((GetConfiguredPrintableWidth() / 100d) * 203d)) / largura;
                double dpiHorizontal = 96.0 * escalaHorizontal;
                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    // White is painted first so transparent areas of the element end up white, not
                    // black, after thresholding.
                    dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(0, 0, largura, altura));
                    dc.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, largura, altura));
                }

                var render = new RenderTargetBitmap(
                    Math.Max(1, (int)Math.Ceiling(largura * escalaHorizontal)),
                    Math.Max(1, (int)Math.Ceiling(altura * escalaHorizontal)),
                    dpiHorizontal,
                    dpiHorizontal,
                    PixelFormats.Pbgra32);
                render.Render(visual);

                using Bitmap bitmap = ConvertToThermalBitmap(render);
                PrintBitmap(bitmap, documentName, paperName, paperWidth);
            }
            finally
            {
                element.Width = larguraOriginal;
                element.UpdateLayout();
            }
        }

        /// <summary>
        /// Prints through PrepareDocument's own printer lookup. The callback draws the receipt and
        /// returns the y coordinate where its content ends.
        /// </summary>
        public static void PrintDrawnReceipt(string documentName, string paperName, int paperWidth, Func<Graphics, int> drawContent)
        {
            using Bitmap bitmap = RenderDrawnReceiptBitmap(paperWidth, drawContent);
            PrintBitmap(bitmap, documentName, paperName, paperWidth);
        }

        /// <summary>
        /// Same as the overload above but prints to the named printer, which must pass IsValid.
        /// </summary>
        public static void PrintDrawnReceipt(string documentName, string paperName, int paperWidth, Func<Graphics, int> drawContent, string printerName)
        {
            using Bitmap bitmap = RenderDrawnReceiptBitmap(paperWidth, drawContent);
            PrintBitmap(bitmap, documentName, paperName, paperWidth, printerName);
        }

        public static Bitmap RenderDrawnReceiptBitmap(int paperWidth, Func<Graphics, int> drawContent)
        {
            return RenderDrawnReceiptBitmap(paperWidth, drawContent, 1f);
        }

        /// <summary>
        /// Renderiza o recibo em uma tela 2x maior para um PNG mais nitido ao ser
        /// compartilhado. A escala do Graphics dobra a resolucao de todo o desenho
        /// (texto, linhas e o QR Code) sem isso depender de espacamentos fixos.
        /// Nao e usado na impressao termica, que continua em 1x / 203 DPI.
        /// </summary>
        public static Bitmap RenderDrawnReceiptBitmapForSharing(int paperWidth, Func<Graphics, int> drawContent)
        {
            return RenderDrawnReceiptBitmap(paperWidth, drawContent, 2f);
        }

        /// <summary>
        /// Draws onto a tall fixed canvas, then crops to the height the callback reports. The
        /// canvas is 8000 pixels tall times scale, and the width comes from
        /// GetDrawnReceiptCanvasWidth times scale. The callback works in unscaled coordinates
        /// because of the ScaleTransform. Its returned height plus 10 padding is scaled and clamped
        /// to the canvas: a return of 600 at scale 2 keeps ceil(610 * 2) = 1220 rows. The returned
        /// bitmap is a new clone that the caller must dispose; the canvas itself is disposed here.
        /// </summary>
        private static Bitmap RenderDrawnReceiptBitmap(int paperWidth, Func<Graphics, int> drawContent, float scale)
        {
            int canvasWidth = GetDrawnReceiptCanvasWidth(paperWidth);
            int canvasHeight = Math.Max(1, (int)Math.Ceiling(8000f * scale));
            int canvasWidthScaled = Math.Max(1, (int)Math.Ceiling(canvasWidth * scale));
            using var bitmap = new Bitmap(canvasWidthScaled, canvasHeight, DrawingImaging.PixelFormat.Format24bppRgb);
            // 203 DPI is stored in the image metadata only; the pixel size does not change with
            // it.
            bitmap.SetResolution(203, 203);
            using var graphics = DrawingGraphics.FromImage(bitmap);
            graphics.Clear(System.Drawing.Color.White);
            PrepareGraphics(graphics);
            if (scale > 1f)
                graphics.ScaleTransform(scale, scale);

            int contentHeight = Math.Max(1, Math.Min(bitmap.Height, (int)Math.Ceiling((drawContent(graphics) + 10) * scale)));
            var cropped = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, contentHeight), DrawingImaging.PixelFormat.Format24bppRgb);
            // The clone's resolution is copied over explicitly from the canvas.
            cropped.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            return cropped;
        }

        /// <summary>
        /// Drawing canvas width in pixels: 520 for 80 mm (315), 450 for 57 mm (224). Otherwise
        /// paper width times 1.8 with a floor of 420, so 200 gives 360, raised to 420.
        /// DrawBitmapToPaper later rescales the image to the printable band.
        /// </summary>
        private static int GetDrawnReceiptCanvasWidth(int paperWidth)
        {
            if (paperWidth >= 300) return 520;
            if (paperWidth >= 220) return 450;
            return Math.Max(420, (int)Math.Round((paperWidth / 100d) * 180d));
        }

        private static void PrintBitmap(Bitmap bitmap, string documentName, string paperName, int paperWidth)
        {
            PrintBitmap(bitmap, documentName, paperName, paperWidth, null);
        }

        /// <summary>
        /// A blank printerName falls back to automatic physical-printer resolution. The bitmap is
        /// drawn as a single page, however long, and the caller keeps ownership of it.
        /// </summary>
        private static void PrintBitmap(Bitmap bitmap, string documentName, string paperName, int paperWidth, string printerName)
        {
            using var document = new PrintDocument();
            if (string.IsNullOrWhiteSpace(printerName))
                PrepareDocument(document, paperName, paperWidth);
            else
                PrepareDocument(document, paperName, paperWidth, printerName);

            document.DocumentName = documentName;
            // Whole receipt on one page; HasMorePages is always false.
            document.PrintPage += (sender, e) =>
            {
                DrawBitmapToPaper(e.Graphics, bitmap, paperWidth);
                e.HasMorePages = false;
            };
            document.Print();
        }

        /// <summary>
        /// Scales the bitmap to fit the narrower of two widths, the printable band at the device
        /// DPI and the visible clip width, keeping the aspect ratio. It then centres the image
        /// horizontally at the top of the page. At 203 DPI on 80 mm paper the band is round(2.83 *
        /// 203) = 574 pixels. A 520x1000 bitmap is drawn 574 wide and round(1000 * 574 / 520) =
        /// 1104 tall.
        /// </summary>
        public static void DrawBitmapToPaper(Graphics graphics, Bitmap bitmap, int paperWidth)
        {
            PrepareGraphics(graphics);

            int larguraUtil = Math.Max(1, (int)Math.Round((GetConfiguredPrintableWidth() / 100d) * graphics.DpiX));
            var clipBounds = graphics.VisibleClipBounds;
            int paperWidthPx = Math.Max(1, (int)Math.Floor(clipBounds.Width));
            int escalaSegura = Math.Min(larguraUtil, paperWidthPx);
            int alturaFinal = Math.Max(1, (int)Math.Round(bitmap.Height * (escalaSegura / (double)bitmap.Width)));
            // Half of any width left over goes to the left offset, so the image is centred. When
            // the clip is narrower than the band, the offset is just the clip's X.
            int deslocamentoX = (int)Math.Round(clipBounds.X + Math.Max(0, (paperWidthPx - escalaSegura) / 2d));
            graphics.DrawImage(bitmap, new Rectangle(deslocamentoX, 0, escalaSegura, alturaFinal));
        }

        /// <summary>
        /// Prints one bitmap on portrait A4 with 35-hundredths margins, scaled to fit inside the
        /// margins both ways and centred. Unlike the thermal path, it uses high-quality smoothing,
        /// since this output is not thresholded.
        /// </summary>
        public static void PrintBitmapA4(Bitmap bitmap, string documentName, string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
                throw new InvalidOperationException("Selecione uma impressora para imprimir o holerite.");

            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = printerName.Trim();
            if (!document.PrinterSettings.IsValid)
                throw new InvalidOperationException($"A impressora '{printerName}' nao esta disponivel.");

            // Takes the first paper size whose name contains "A4" in any case. Otherwise it uses
            // 827x1169 hundredths of an inch.
            PaperSize a4 = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
                .FirstOrDefault(p => p.PaperName.Contains("A4", StringComparison.OrdinalIgnoreCase)) ?? new PaperSize("A4", 827, 1169);
            document.DefaultPageSettings.PaperSize = a4;
            document.DefaultPageSettings.Landscape = false;
            document.DefaultPageSettings.Margins = new Margins(35, 35, 35, 35);
            document.DocumentName = documentName;

            document.PrintPage += (_, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                Rectangle area = e.MarginBounds;
                // The smaller ratio keeps the whole bitmap inside the margins without distortion.
                // Small images are enlarged too, since the ratio may exceed 1.
                double escala = Math.Min(area.Width / (double)bitmap.Width, area.Height / (double)bitmap.Height);
                int largura = Math.Max(1, (int)Math.Round(bitmap.Width * escala));
                int altura = Math.Max(1, (int)Math.Round(bitmap.Height * escala));
                int x = area.Left + ((area.Width - largura) / 2);
                int y = area.Top + ((area.Height - altura) / 2);
                g.DrawImage(bitmap, new Rectangle(x, y, largura, altura));
                e.HasMorePages = false;
            };
            document.Print();
        }

        /// <summary>
        /// Centres one line between 10-pixel insets on each side, shifted by offsetX. It returns y
        /// advanced by lineHeight so calls can be chained. The rectangle is 4 pixels taller than
        /// the line, and a null text prints as empty.
        /// </summary>
        public static float DrawCenteredText(Graphics graphics, string text, DrawingFont font, float y, float paperWidth, float lineHeight, float offsetX = 0)
        {
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Near
            };

            var rect = new RectangleF(10 + offsetX, y, Math.Max(1, paperWidth - 20), lineHeight + 4);
            graphics.DrawString(text ?? string.Empty, font, DrawingBrushes.Black, rect, format);
            return y + lineHeight;
        }

        /// <summary>
        /// Draws the title left-aligned at margin and the value right-aligned on the same line,
        /// ending rightInset before margin plus usableWidth. Returns the next y. Long titles and
        /// values are not wrapped and may overlap.
        /// </summary>
        public static float DrawValueLine(Graphics graphics, string title, string value, DrawingFont font, float margin, float usableWidth, float y, float lineHeight = 13f, float rightInset = 0f, bool uppercaseTitle = true)
        {
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Near
            };

            var rect = new RectangleF(margin, y, Math.Max(1, usableWidth - rightInset), lineHeight + 2);
            string titleText = uppercaseTitle ? (title ?? string.Empty).ToUpperInvariant() : (title ?? string.Empty);
            graphics.DrawString(titleText, font, DrawingBrushes.Black, margin, y);
            graphics.DrawString(value ?? string.Empty, font, DrawingBrushes.Black, rect, format);
            return y + lineHeight;
        }

        public static void DrawSeparator(Graphics graphics, DrawingFont font, float margin, float y, float usableWidth)
        {
            // Assumes about 8 pixels per dash, with at least 20 dashes: a usable width of 400
            // gives 50 dashes. This method does not advance y.
            int caracteres = Math.Max(20, (int)Math.Round(usableWidth / 8f));
            graphics.DrawString(new string('-', caracteres), font, DrawingBrushes.Black, margin, y);
        }

        /// <summary>
        /// Greedy word wrap by measured width. Words are split on single spaces, with empty entries
        /// dropped, so runs of spaces collapse. A word wider than maxWidth is placed alone on its
        /// own line, not broken. Blank or null input returns a list holding one empty string, so
        /// callers always get at least one line.
        /// </summary>
        public static List<string> WrapText(Graphics graphics, string text, DrawingFont font, float maxWidth)
        {
            var lines = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                lines.Add(string.Empty);
                return lines;
            }

            var palavras = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string linhaAtual = string.Empty;

            foreach (var palavra in palavras)
            {
                string teste = string.IsNullOrEmpty(linhaAtual) ? palavra : $"{linhaAtual} {palavra}";
                if (graphics.MeasureString(teste, font).Width <= maxWidth)
                {
                    linhaAtual = teste;
                }
                else
                {
                    // The check skips adding an empty line when the very first word is already too
                    // wide.
                    if (!string.IsNullOrEmpty(linhaAtual))
                        lines.Add(linhaAtual);
                    linhaAtual = palavra;
                }
            }

            if (!string.IsNullOrEmpty(linhaAtual))
                lines.Add(linhaAtual);

            return lines;
        }

        /// <summary>
        /// Converts a WPF render to a GDI+ 24-bit bitmap that holds only pure black or pure white.
        /// The PNG round trip moves the pixels between the two imaging stacks. Pixels are first
        /// composited over white, then turned into luminance and thresholded. The caller owns and
        /// must dispose the returned bitmap.
        /// </summary>
        private static Bitmap ConvertToThermalBitmap(RenderTargetBitmap render)
        {
            using var stream = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(render));
            encoder.Save(stream);
            stream.Position = 0;

            using var sourceBitmap = new Bitmap(stream);
            using var flattenedBitmap = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, DrawingImaging.PixelFormat.Format32bppArgb);
            using (var g = DrawingGraphics.FromImage(flattenedBitmap))
            {
                g.Clear(DrawingColor.White);
                // Drawing onto a white-cleared surface removes transparency. Areas the render left
                // transparent become white.
                g.DrawImageUnscaled(sourceBitmap, 0, 0);
            }

            var monochrome = new Bitmap(flattenedBitmap.Width, flattenedBitmap.Height, DrawingImaging.PixelFormat.Format24bppRgb);
            var rect = new Rectangle(0, 0, flattenedBitmap.Width, flattenedBitmap.Height);
            var sourceData = flattenedBitmap.LockBits(rect, DrawingImaging.ImageLockMode.ReadOnly, DrawingImaging.PixelFormat.Format32bppArgb);
            var targetData = monochrome.LockBits(rect, DrawingImaging.ImageLockMode.WriteOnly, DrawingImaging.PixelFormat.Format24bppRgb);

            try
            {
                // Buffer sizes use the stride, which includes any row padding. The row offsets
                // below also use the stride, not width times bytes per pixel.
                int sourceBytes = Math.Abs(sourceData.Stride) * flattenedBitmap.Height;
                int targetBytes = Math.Abs(targetData.Stride) * monochrome.Height;
                var sourcePixels = new byte[sourceBytes];
                var targetPixels = new byte[targetBytes];
                System.Runtime.InteropServices.Marshal.Copy(sourceData.Scan0, sourcePixels, 0, sourceBytes);

                for (int y = 0; y < flattenedBitmap.Height; y++)
                {
                    int sourceRow = y * sourceData.Stride;
                    int targetRow = y * targetData.Stride;

                    for (int x = 0; x < flattenedBitmap.Width; x++)
                    {
                        // The source has 4 bytes per pixel, stored as blue, green, red, alpha. The
                        // target has 3, stored as blue, green, red.
                        int sourceIndex = sourceRow + (x * 4);
                        int targetIndex = targetRow + (x * 3);

                        byte blue = sourcePixels[sourceIndex];
                        byte green = sourcePixels[sourceIndex + 1];
                        byte red = sourcePixels[sourceIndex + 2];
                        byte alpha = sourcePixels[sourceIndex + 3];

                        // Blends each channel over white again. Alpha 255 leaves the colour
                        // unchanged, and alpha 0 gives 255.
                        int redOnWhite = ((red * alpha) + (255 * (255 - alpha))) / 255;
                        int greenOnWhite = ((green * alpha) + (255 * (255 - alpha))) / 255;
                        int blueOnWhite = ((blue * alpha) + (255 * (255 - alpha))) / 255;

                        // Integer weighted luminance with weights 299, 587 and 114. Anything
                        // darker than 210 becomes black, so light greys print as ink: a grey of
                        // 128 or 200 turns black, while 220 turns white.
                        int gray = (redOnWhite * 299 + greenOnWhite * 587 + blueOnWhite * 114) / 1000;
                        byte value = gray < 210 ? (byte)0 : (byte)255;

                        targetPixels[targetIndex] = value;
                        targetPixels[targetIndex + 1] = value;
                        targetPixels[targetIndex + 2] = value;
                    }
                }

                System.Runtime.InteropServices.Marshal.Copy(targetPixels, 0, targetData.Scan0, targetBytes);
            }
            finally
            {
                // Both bitmaps are unlocked even if copying fails, before the monochrome bitmap is
                // returned or disposed.
                flattenedBitmap.UnlockBits(sourceData);
                monochrome.UnlockBits(targetData);
            }

            return monochrome;
        }

        /// <summary>
        /// Same source order as GetConfiguredPrinterName, but every candidate must also not look
        /// virtual. Past the default printer, it prefers the first installed printer whose name
        /// looks thermal, then any non-virtual one. Returns null, not an empty string, when nothing
        /// qualifies; callers test for that with IsNullOrWhiteSpace or a null check.
        /// </summary>
        private static string ResolverImpressoraFisica()
        {
            string impressora = LerImpressoraPadraoArquivo();
            if (ImpressoraFisicaValida(impressora))
                return impressora;

            impressora = Properties.Settings.Default.ImpressoraPadrao?.Trim() ?? string.Empty;
            if (ImpressoraFisicaValida(impressora))
                return impressora;

            impressora = BuscarImpressoraConfiguradaNoBanco();
            if (ImpressoraFisicaValida(impressora))
                return impressora;

            var defaultPrinterSettings = new PrinterSettings();
            if (defaultPrinterSettings.IsValid && !EhImpressoraVirtual(defaultPrinterSettings.PrinterName))
                return defaultPrinterSettings.PrinterName;

            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                if (ImpressoraFisicaValida(printerName) && PareceImpressoraTermica(printerName))
                    return printerName;
            }

            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                if (ImpressoraFisicaValida(printerName))
                    return printerName;
            }

            return null;
        }

        /// <summary>
        /// Any read error, such as a locked file or missing permissions, is swallowed and treated
        /// as no setting.
        /// </summary>
        private static string LerImpressoraPadraoArquivo()
        {
            try
            {
                if (File.Exists(CaminhoImpressoraPadrao))
                    return File.ReadAllText(CaminhoImpressoraPadrao).Trim();
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads nome_impressora from the config_fiscal row with id 1. GarantirColuna runs before
        /// the query on the same open connection. A closed connection, a missing row, a NULL value
        /// or any exception all give an empty string. The connection is closed only after it was
        /// opened, in the inner finally.
        /// </summary>
        private static string BuscarImpressoraConfiguradaNoBanco()
        {
            try
            {
                var conexao = new Conexao();
                conexao.AbrirConexao();
                if (conexao.con.State != System.Data.ConnectionState.Open)
                    return string.Empty;

                try
                {
                    DatabaseMigrationService.GarantirColuna(conexao.con, "config_fiscal", "nome_impressora", "VARCHAR(255) DEFAULT NULL");
                    using var command = new MySqlCommand("SELECT nome_impressora FROM config_fiscal WHERE id = 1 LIMIT 1", conexao.con);
                    return command.ExecuteScalar()?.ToString()?.Trim() ?? string.Empty;
                }
                finally
                {
                    conexao.FecharConexao();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool ImpressoraValida(string nomeImpressora)
        {
            if (string.IsNullOrWhiteSpace(nomeImpressora))
                return false;

            // Validity comes from the spooler via PrinterSettings.IsValid; the name is not trimmed
            // here.
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = nomeImpressora;
            return document.PrinterSettings.IsValid;
        }

        private static bool ImpressoraFisicaValida(string nomeImpressora)
        {
            return ImpressoraValida(nomeImpressora) && !EhImpressoraVirtual(nomeImpressora);
        }

        /// <summary>
        /// Name-based check, case-insensitive by upper-casing. Blank names count as virtual, so
        /// ImpressoraFisicaValida rejects them too.
        /// </summary>
        private static bool EhImpressoraVirtual(string nomeImpressora)
        {
            if (string.IsNullOrWhiteSpace(nomeImpressora))
                return true;

            string nome = nomeImpressora.ToUpperInvariant();
            return nome.Contains("PDF")
                || nome.Contains("XPS")
                || nome.Contains("ONENOTE")
                || nome.Contains("ANYDESK")
                || nome.Contains("PDFCREATOR")
                || nome.Contains("CUTEPDF")
                || nome.Contains("FAX");
        }

        /// <summary>
        /// Substring heuristic on the upper-cased name, so any name containing "58" or "80"
        /// anywhere also matches. Used only to order the search over installed printers.
        /// </summary>
        private static bool PareceImpressoraTermica(string nomeImpressora)
        {
            if (string.IsNullOrWhiteSpace(nomeImpressora))
                return false;

            string nome = nomeImpressora.ToUpperInvariant();
            return nome.Contains("POS")
                || nome.Contains("58")
                || nome.Contains("80")
                || nome.Contains("THERMAL")
                || nome.Contains("TERMICA")
                || nome.Contains("TÉRMICA")
                || nome.Contains("EPSON")
                || nome.Contains("ELGIN")
                || nome.Contains("BEMATECH")
                || nome.Contains("DARUMA")
                || nome.Contains("SWEDA");
        }

        /// <summary>
        /// Minimal spooler wrapper. A RAW job is opened, started, given one page, written and then
        /// ended in reverse order. Each failing call is turned into a Win32Exception carrying the
        /// last Win32 error code.
        /// </summary>
        private static class RawPrinterHelper
        {
            // Chama a API nativa do Windows (winspool.drv) para enviar bytes RAW direto na fila da impressora
            [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

            [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
            private static extern bool ClosePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

            [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
            private static extern bool EndDocPrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
            private static extern bool StartPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
            private static extern bool EndPagePrinter(IntPtr hPrinter);

            [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
            private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

            // Estrutura exigida pela API para definir o formato do documento RAW
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private sealed class DOC_INFO_1
            {
                /// <summary>
                /// The three fields must stay in this order to match the native DOC_INFO_1 layout.
                /// </summary>
                [MarshalAs(UnmanagedType.LPWStr)]
                public string pDocName = string.Empty;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string pOutputFile;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string pDataType = "RAW";
            }

            /// <summary>
            /// Only opens and closes a handle to the queue; nothing is printed. A failed open
            /// throws, and the boolean returned is the result of ClosePrinter.
            /// </summary>
            public static bool VerificarFila(string printerName)
            {
                if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
                    ThrowLastWin32Error("Não foi possível acessar a fila da impressora na inicialização.");
                return ClosePrinter(hPrinter);
            }

            /// <summary>
            /// Sends the whole array as one RAW job. An empty array returns without touching the
            /// printer. The flags record how far setup got, so finally undoes only the steps that
            /// succeeded, in reverse order, and the handle is closed even after an error.
            /// </summary>
            public static void SendBytesToPrinter(string printerName, byte[] bytes, string documentName)
            {
                if (string.IsNullOrWhiteSpace(printerName))
                    throw new ArgumentException("Nome da impressora nao informado.", nameof(printerName));
                if (bytes.Length == 0)
                    return;

                IntPtr hPrinter = IntPtr.Zero;
                bool documentStarted = false;
                bool pageStarted = false;

                try
                {
                    if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                        ThrowLastWin32Error("Nao foi possivel abrir a impressora configurada.");

                    var docInfo = new DOC_INFO_1
                    {
                        pDocName = documentName,
                        pDataType = "RAW"
                    };

                    // StartDocPrinter returns a job id, and zero means failure. The other calls
                    // signal failure with false.
                    if (StartDocPrinter(hPrinter, 1, docInfo) == 0)
                        ThrowLastWin32Error("Nao foi possivel iniciar o documento RAW na impressora.");
                    documentStarted = true;

                    if (!StartPagePrinter(hPrinter))
                        ThrowLastWin32Error("Nao foi possivel iniciar a pagina RAW na impressora.");
                    pageStarted = true;

                    if (!WritePrinter(hPrinter, bytes, bytes.Length, out int bytesWritten))
                        ThrowLastWin32Error("Nao foi possivel enviar o pulso da gaveta para a impressora.");

                    // A short write is treated as an error, even though the call itself succeeded.
                    if (bytesWritten != bytes.Length)
                        throw new IOException("A impressora recebeu apenas parte do comando da gaveta.");
                }
                finally
                {
                    if (pageStarted)
                        EndPagePrinter(hPrinter);
                    if (documentStarted)
                        EndDocPrinter(hPrinter);
                    if (hPrinter != IntPtr.Zero)
                        ClosePrinter(hPrinter);
                }
            }

            /// <summary>
            /// SetLastError on the imports lets GetLastWin32Error read the code left by the failing
            /// native call. No other native call may run between the failure and this method.
            /// </summary>
            private static void ThrowLastWin32Error(string mensagem)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), mensagem);
            }
        }
    }
}
