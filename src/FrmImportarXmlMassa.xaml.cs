/*
 * Lets the user pick several XML invoice files and sends each product with a usable barcode to a
 * cloud service, while a progress panel shows counts. The click handler confirms the selection and
 * awaits ProcessarXmlsEmMassa. That method reads every file twice. A first pass counts products
 * whose barcode passes EanValidoParaNuvem, which sizes the progress bar. A second pass builds a
 * ProdutoNuvem for each such product and awaits its upload one at a time. ObterEanProduto and
 * NormalizarEan supply the digits-only barcode that both passes test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmImportarXmlMassa : Window
    {
        public FrmImportarXmlMassa()
        {
            InitializeComponent();// ️Carrega a tela
        }

        /// <summary>
        /// Nothing happens unless the dialog returns true and the user answers Yes; cancelling
        /// either step leaves the window as it was.
        /// </summary>
        private async void btnSelecionarXml_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Arquivos XML (*.xml)|*.xml",
                Multiselect = true,
                Title = "Selecione as Notas Fiscais"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string[] arquivosSelecionados = openFileDialog.FileNames;

                if (MensagemBox.Show($"Você selecionou {arquivosSelecionados.Length} arquivo(s) XML.\nDeseja iniciar a extração e envio para a nuvem?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    await ProcessarXmlsEmMassa(arquivosSelecionados);
                }
            }
        }

        private async Task ProcessarXmlsEmMassa(string[] caminhosArquivos)
        {
            // The button stays disabled for the whole run, so a second batch cannot start while
            // this one awaits uploads; the finally block re-enables it.
            btnSelecionarXml.IsEnabled = false;
            painelProgresso.Visibility = Visibility.Visible;
            pbProgresso.Value = 0;
            lblStatus.Text = "Preparando arquivos...";
            lblContador.Text = "0 enviados | 0 falhas | 0 ignorados";

            // Enviados and falhas count upload outcomes, ignorados counts products without a
            // usable barcode, and processados is the 1-based position measured against
            // produtosValidos for progress.
            int produtosEnviados = 0;
            int falhasEnvio = 0;
            int produtosIgnorados = 0;
            int produtosValidos = 0;
            int produtosProcessados = 0;

            ApiNuvemService api = new ApiNuvemService();

            try
            {
                // Every element lookup below is qualified with this namespace, so a file whose
                // elements use another namespace, or none, yields no products.
                XNamespace ns = "http://www.portalfiscal.inf.br/nfe";

                // This first pass only counts valid products; an unreadable or malformed file
                // throws here and jumps to the catch before anything is sent.
                foreach (var arquivo in caminhosArquivos)
                {
                    XDocument doc = XDocument.Load(arquivo);
                    // A det element without a prod child gives null, which OfType<XElement> drops.
                    var produtosDoc = doc.Descendants(ns + "det").Select(d => d.Element(ns + "prod")).OfType<XElement>();

                    produtosValidos += produtosDoc.Count(p => EanValidoParaNuvem(ObterEanProduto(p, ns)));
                }

                if (produtosValidos == 0)
                {
                    MensagemBox.Show("Nenhum produto com EAN válido foi encontrado nos XMLs selecionados.", "Nada para Enviar", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Returning inside try still runs finally, which hides the panel and resets
                    // the labels.
                    return;
                }

                foreach (var arquivo in caminhosArquivos)
                {
                    lblStatus.Text = "Lendo arquivo: " + Path.GetFileName(arquivo) + "...";

                    // The file is parsed again here; a parse error at this point stops the run
                    // after earlier products were already sent, and the summary box is not shown.
                    XDocument doc = XDocument.Load(arquivo);
                    var produtos = doc.Descendants(ns + "det").Select(d => d.Element(ns + "prod")).OfType<XElement>();

                    foreach (var prod in produtos)
                    {
                        string ean = ObterEanProduto(prod, ns);
                        // Missing tags become empty strings, so the upload never receives null
                        // text.
                        string nome = prod.Element(ns + "xProd")?.Value ?? "";
                        string ncm = prod.Element(ns + "NCM")?.Value ?? "";
                        string cest = prod.Element(ns + "CEST")?.Value ?? "";

                        if (EanValidoParaNuvem(ean))
                        {
                            produtosProcessados++;

                            var produtoNuvem = new ProdutoNuvem
                            {
                                Ean = ean,
                                Descricao = nome.ToUpper().Trim(),
                                Ncm = ncm,
                                Cest = cest
                            };

                            lblStatus.Text = $"Enviando {produtosProcessados} de {produtosValidos}: {ean}";
                            // produtosValidos was counted with the same test, so the last valid
                            // product lands on 100; e.g. the 3rd of 12 sets 25.
                            pbProgresso.Value = (produtosProcessados * 100.0) / produtosValidos;

                            // Uploads are awaited one by one; a false result counts as a failure
                            // and the loop moves on to the next product.
                            bool sucesso = await api.EnviarProdutoParaNuvem(produtoNuvem);

                            if (sucesso) produtosEnviados++;
                            else falhasEnvio++;

                            lblContador.Text = $"{produtosEnviados} enviados | {falhasEnvio} falhas | {produtosIgnorados} ignorados";

                            // After every tenth upload the loop pauses 100 ms, e.g. after products
                            // 10, 20 and 30.
                            if (produtosProcessados % 10 == 0)
                            {
                                await Task.Delay(100);
                            }
                        }
                        else
                        {
                            // Ignored products are counted only in this second pass, so the label
                            // grows as the files are read.
                            produtosIgnorados++;
                            lblContador.Text = $"{produtosEnviados} enviados | {falhasEnvio} falhas | {produtosIgnorados} ignorados";
                        }
                    }
                }

                pbProgresso.Value = 100;
                MensagemBox.Show($"Importação concluída!\n\n✅ Enviados: {produtosEnviados}\n⚠️ Falhas de envio: {falhasEnvio}\n⏭️ Ignorados: {produtosIgnorados}", "Nuvem Atualizada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Ocorreu um erro ao processar os XMLs:\n" + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, after the early return and after errors, restoring the idle
                // state; the final numbers survive only in the summary box.
                btnSelecionarXml.IsEnabled = true;
                painelProgresso.Visibility = Visibility.Collapsed;
                lblStatus.Text = "Processando...";
                pbProgresso.Value = 0;
                lblContador.Text = "0 enviados | 0 falhas | 0 ignorados";
            }
        }

        private static bool EanValidoParaNuvem(string ean)
        {
            string normalizado = NormalizarEan(ean);
            // Accepts 8 to 14 digits and rejects codes starting with 2; e.g. '7891000100103'
            // passes, while '2000001000005' and the 6-digit '123456' fail.
            return normalizado.Length >= 8 && normalizado.Length <= 14 && !normalizado.StartsWith("2");
        }

        private static string ObterEanProduto(XElement produto, XNamespace ns)
        {
            // cEAN wins whenever it holds any digit; cEANTrib is used only when cEAN is missing,
            // blank or a no-barcode marker, e.g. cEAN 'SEM GTIN' with cEANTrib '7891000100103'
            // gives the latter.
            string eanComercial = NormalizarEan(produto.Element(ns + "cEAN")?.Value);

            if (!string.IsNullOrWhiteSpace(eanComercial))
                return eanComercial;

            return NormalizarEan(produto.Element(ns + "cEANTrib")?.Value);
        }

        private static string NormalizarEan(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return "";

            string texto = valor.Trim();

            // Both spellings of the no-barcode marker, in any letter case, become empty, so they
            // never count as a barcode.
            if (texto.Equals("SEM GTIN", StringComparison.OrdinalIgnoreCase) ||
                texto.Equals("SEMGTIN", StringComparison.OrdinalIgnoreCase))
                return "";

            // Strips every non-digit, so '789 1000-100103' becomes '7891000100103'; text with no
            // digits gives an empty string.
            return new string(texto.Where(char.IsDigit).ToArray());
        }
    }
}
