/*
 * Draws the current cart as a receipt-style PNG, puts it on the Windows clipboard, then opens a
 * WhatsApp send link in the browser so the user can paste the image. The order matters: the image
 * is on the clipboard before the browser opens. The method reads shared form state: the carrinho
 * table, nomeLoja, the lblTotalVenda text, idClienteSelecionado and the con connection wrapper.
 * The button handler only forwards to it.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using QRCoder;
using System;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Reflection.Emit;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Imagem = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;


namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        private void EnviarOrcamentoImagemWhatsApp()
        {
            // The permission check comes first, and nothing else runs when Exigir returns false.
            if (!PermissaoService.Exigir("gerar_orcamento", "Gerar orçamento")) return;
            // A null or empty cart stops here with a warning, so no image is drawn.
            if (carrinho == null || carrinho.Rows.Count == 0)
            {
                MensagemBox.Show("O carrinho está vazio! Adicione itens para gerar um orçamento.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 1. Preparar dimensões lógicas (base em 96 DPI)
                const int larguraLogica = 350;
                // Room is reserved as 280 logical pixels plus 25 per row. For 4 rows that is 380
                // logical pixels, which becomes 760 physical pixels.
                int alturaLogica = 280 + (carrinho.Rows.Count * 25);

                // Dimensões físicas = lógicas × fator de supersampling
                const float FATOR = 2f;
                // With the 2x factor the bitmap is 700 pixels wide.
                int larguraReal = (int)Math.Ceiling(larguraLogica * FATOR);
                int alturaReal = (int)Math.Ceiling(alturaLogica * FATOR);

                // The 24-bit format has no alpha channel, so the white Clear below makes the whole
                // background opaque.
                using (var bmp = new Bitmap(larguraReal, alturaReal, PixelFormat.Format24bppRgb))
                {
                    // The resolution is pinned to 96 DPI so that only the ScaleTransform, and not
                    // a DPI mismatch, scales the drawing.
                    bmp.SetResolution(96, 96);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.Clear(System.Drawing.Color.White);
                        g.PageUnit = GraphicsUnit.Pixel;
                        // After this transform every x, y and font size below is in logical units,
                        // and each is doubled on the bitmap.
                        g.ScaleTransform(FATOR, FATOR);

                        // Configurações de renderização
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        // Anti-aliasing and smoothing are off, and text is drawn as single-bit
                        // pixels snapped to the grid, which gives hard black-on-white edges.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit; // Texto Nítido

                        // Fontes
                        using (var fonteCabecalho = new System.Drawing.Font("Arial", 12, System.Drawing.FontStyle.Bold))
                        using (var fonteTitulo = new System.Drawing.Font("Arial", 9, System.Drawing.FontStyle.Bold))
                        using (var fonteItens = new System.Drawing.Font("Courier New", 9, System.Drawing.FontStyle.Regular))
                        {
                            var corTexto = System.Drawing.Brushes.Black;
                            // y is the running vertical cursor in logical pixels. Each DrawString
                            // is followed by an advance of y.
                            int y = 20;
                            int x = 15;

                            // Imprimir Cabeçalho do Recibo
                            g.DrawString(nomeLoja, fonteCabecalho, corTexto, x, y);
                            y += 25;
                            g.DrawString("ORÇAMENTO DE PRODUTOS", fonteTitulo, corTexto, x, y);
                            y += 20;
                            g.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), fonteItens, corTexto, x, y);
                            y += 20;
                            g.DrawString(new string('-', 40), fonteItens, corTexto, x, y);
                            y += 15;

                            // Colunas
                            g.DrawString("PROD            QTD    UNIT    TOTAL", fonteTitulo, corTexto, x, y);
                            y += 20;

                            // Desenhar Itens do Orçamento
                            foreach (DataRow row in carrinho.Rows)
                            {
                                string desc = row["descricao"].ToString() ?? "";
                                // Descriptions are cut to 15 characters to fit the fixed-width
                                // PROD column.
                                if (desc.Length > 15) desc = desc.Substring(0, 15);

                                // Convert.ToDecimal throws on DBNull or non-numeric values, and
                                // the outer catch then reports the error.
                                decimal qtd = Convert.ToDecimal(row["qtd"]);
                                decimal preco = Convert.ToDecimal(row["preco_venda"]);
                                decimal sub = Convert.ToDecimal(row["subtotal"]);

                                // Courier New keeps the columns aligned. The fields are the
                                // description padded to 15, the quantity in 3 characters with no
                                // decimals, the price in 7 and the subtotal in 8, both with 2
                                // decimals. Separators follow the current culture.
                                string linhaItem = $"{desc,-15} {qtd,3:N0} {preco,7:N2} {sub,8:N2}";
                                g.DrawString(linhaItem, fonteItens, corTexto, x, y);
                                y += 20;
                            }

                            g.DrawString(new string('-', 40), fonteItens, corTexto, x, y);
                            y += 15;

                            // Rodapé com Total
                            g.DrawString("TOTAL ESTIMADO: " + lblTotalVenda.Text, fonteCabecalho, corTexto, x, y);
                            y += 30;

                            g.DrawString("Válido por 3 dias.", fonteItens, corTexto, x, y);
                            y += 15;
                            g.DrawString("Sujeito à alteração de estoque.", fonteItens, corTexto, x, y);
                            y += 15;
                            g.DrawString("Obrigado pela preferência!", fonteTitulo, corTexto, x, y);

                            // Finaliza o desenho antes do recorte
                            g.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);

                            // Fazer o autocrop para cortar o branco inferior
                            int alturaRecorteReal = Math.Min(bmp.Height, (int)Math.Ceiling((y + 35) * FATOR));
                            using (var bmpRecortado = bmp.Clone(new System.Drawing.Rectangle(0, 0, bmp.Width, alturaRecorteReal), PixelFormat.Format24bppRgb))
                            {
                                // Mantém a resolução de 96 DPI no recorte
                                bmpRecortado.SetResolution(96, 96);
                                // Converter para BitmapSource
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    bmpRecortado.Save(ms, ImageFormat.Png);
                                    ms.Position = 0;
                                    // OnLoad decodes the whole image at once, so the frame stays
                                    // usable after the MemoryStream is disposed.
                                    BitmapFrame frame = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                                    // The clipboard call needs the UI thread, which is where a
                                    // button handler runs.
                                    System.Windows.Clipboard.SetImage(frame); // Copia para a Área de Transferência do Windows!
                                }
                            }
                        }
                    }
                }
                // When this stays empty, the link below has no phone parameter and WhatsApp asks
                // the user to pick a contact.
                string telefoneClienteWhatsApp = "";
                // 2. BUSCAR O TELEFONE DO CLIENTE NO BANCO
                if (idClienteSelecionado > 0)
                {
                    try
                    {
                        con.AbrirConexao();
                        using var cmdZap = new MySqlCommand("SELECT telefone FROM cliente WHERE id = @id LIMIT 1", con.con);
                        cmdZap.Parameters.AddWithValue("@id", idClienteSelecionado);
                        // ExecuteScalar returns null when no client row matches, so that case
                        // leaves the phone empty.
                        var resZap = cmdZap.ExecuteScalar();
                        if (resZap != null && resZap != DBNull.Value)
                        {
                            // Only digits are kept. Numbers with 10 or more digits that don't
                            // already hold the 55 prefix (12 or more digits) get it, so "(11) 98765-4321"
                            // becomes 5511987654321. Shorter numbers are used unprefixed.
                            string telBruto = Regex.Replace(resZap.ToString() ?? string.Empty, @"[^\d]", "");
                            telefoneClienteWhatsApp = telBruto;
                            if (telBruto.Length >= 10 && !(telBruto.StartsWith("55") && telBruto.Length >= 12))
                            {
                                telefoneClienteWhatsApp = "55" + telBruto;
                            }
                        }
                    }
                    catch { }
                    finally { con.FecharConexao(); }
                }

                // 3. Montar o texto da mensagem e a URL do WhatsApp Web
                string mensagemTexto = Uri.EscapeDataString($"*Olá! Segue o orçamento solicitado da {nomeLoja}.*");
                // An empty phone selects the link form without a phone parameter.
                string urlWhatsApp = string.IsNullOrEmpty(telefoneClienteWhatsApp)
                    ? $"https://api.whatsapp.com/send?text={mensagemTexto}"
                    : $"https://api.whatsapp.com/send?phone={telefoneClienteWhatsApp}&text={mensagemTexto}";

                // 4. Avisar no sistema e abrir o navegador
                MostrarMensagemSucessoRapida("📸 Orçamento Copiado! Use CTRL+V no WhatsApp.");

                // UseShellExecute is required for a URL to open in the default browser instead of
                // being run as an executable.
                Process.Start(new ProcessStartInfo { FileName = urlWhatsApp, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // This catch covers drawing, clipboard and browser-launch failures. The database
                // lookup has its own silent catch.
                MensagemBox.Show("Erro ao gerar imagem do orçamento: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOrcamento_Click(object sender, RoutedEventArgs e)
        {
            // The handler only forwards to the method, which does its own permission and
            // empty-cart checks.
            EnviarOrcamentoImagemWhatsApp();
        }
    }
}
