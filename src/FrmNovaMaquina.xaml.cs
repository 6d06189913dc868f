/*
 * Handles payment for an extra machine license through Pix in a WPF window. The constructor keeps
 * the client CNPJ, license id and store name. On load, the window shows a status text and a fixed
 * copy-and-paste code, and the copy button puts that code on the clipboard. The verify button asks
 * LicencaManager for the license status and closes the window with DialogResult true when it is
 * active or in alert. GerarCobrancaPix creates a charge with a POST, then fetches its QR code with
 * a GET, and re-enables the verify button only when both the payload and the image arrive.
 */
using System;
using System.Windows;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pdv_2._0
{
    public partial class FrmNovaMaquina : Window
    {
        /// <summary>
        /// Passed to LicencaManager.VerificarLicencaAsync when checking whether the payment went
        /// through.
        /// </summary>
        private string _cnpjCliente;
        /// <summary>
        /// Goes into both the charge description and externalReference, so the payment can be
        /// matched to this license.
        /// </summary>
        private string _idLicencaGerada;

        // Nome da loja, usado na descrição da cobrança Pix
        private string _nomeLoja;

        /// <summary>
        /// Values are stored as given with no validation; a null store name interpolates as empty
        /// text in the charge description.
        /// </summary>
        public FrmNovaMaquina(string cnpj, string idLicenca, string nomeLoja)
        {
            InitializeComponent();
            _cnpjCliente = cnpj;
            _idLicencaGerada = idLicenca;
            _nomeLoja = nomeLoja;
        }

        // Exibe o status inicial do Pix ao abrir a janela
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblStatusPix.Text = "Gerando QR Code...";
            // The two-second wait runs before the code box is filled, so the "Gerando QR Code..."
            // text stays visible meanwhile.
            await Task.Delay(2000);
            txtPixCopiaCola.Text = "00020126580014BR.GOV.BCB.PIX0136...";
            lblStatusPix.Text = "Aguardando pagamento...";
        }

        private void BtnCopiar_Click(object sender, RoutedEventArgs e)
        {
            // Null or empty text skips both the clipboard call and the confirmation message.
            if (!string.IsNullOrEmpty(txtPixCopiaCola.Text))
            {
                Clipboard.SetText(txtPixCopiaCola.Text);
                MensagemBox.Show("Código PIX copiado com sucesso!");
            }
        }

        private async void BtnVerificar_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button during the request blocks repeated clicks; it is re-enabled
            // only on the not-paid path, since success closes the window.
            btnVerificar.Content = "⏳ VERIFICANDO...";
            btnVerificar.IsEnabled = false;

            // Consulta a API para ver se o Pix já foi pago
            string status = await LicencaManager.VerificarLicencaAsync(_cnpjCliente, _nomeLoja);

            // Matches by prefix, so any status beginning with "ATIVO" or "ALERTA" counts as paid;
            // every other status falls to the retry message.
            if (status.StartsWith("ATIVO") || status.StartsWith("ALERTA"))
            {
                MensagemBox.Show("Máquina liberada com sucesso!");
                this.DialogResult = true; // Avisa a tela de Acessos que deu certo
                this.Close();
            }
            else
            {
                MensagemBox.Show("Pagamento ainda não identificado. Tente novamente em alguns segundos.");
                btnVerificar.Content = "🔄 JÁ PAGUEI, VERIFICAR AGORA";
                btnVerificar.IsEnabled = true;
            }
        }

        private void BtnSair_Click(object sender, RoutedEventArgs e)
        {
            // Fecha o sistema todo se desistir de cadastrar a nova máquina
            Application.Current.Shutdown();
        }

        // Cria a cobrança Pix com o nome da loja na descrição e exibe o QR Code
        private async System.Threading.Tasks.Task GerarCobrancaPix()
        {
            try
            {
                // Avisa o cliente que estamos contatando o servidor
                lblStatusPix.Text = "Conectando ao Asaas...";
                // The button stays disabled on every error path below, so it is enabled again only
                // after a QR code is shown.
                btnVerificar.IsEnabled = false;

                // ======================================================================
                // CONFIGURAÇÕES DA API
                // ======================================================================
                string token = "SEU_TOKEN_ASAAS";

                string customerId = "SEU_CUSTOMER_ID"; // ⚠️ SEU ID DE CLIENTE
                string urlBase = "https://api.asaas.com/v3";

                // PASSO 1: CRIAR A COBRANÇA
                using (HttpClient client = new HttpClient())
                {
                    // The key is sent in an access_token header on every request made with this
                    // client.
                    client.DefaultRequestHeaders.Add("access_token", token);

                    // Nome da loja + ID da licença na descrição
                    var paymentData = new
                    {
                        customer = customerId,
                        billingType = "PIX",
                        value = 5.00,
                        dueDate = DateTime.Now.ToString("yyyy-MM-dd"),
                        description = $"Licença Adicional - {_nomeLoja} (Caixa {_idLicencaGerada})",
                        externalReference = _idLicencaGerada // ID da licença também na referência externa
                    };

                    // The anonymous object's property names become the JSON keys exactly as
                    // written.
                    var content = new StringContent(JsonConvert.SerializeObject(paymentData), Encoding.UTF8, "application/json");

                    var responseCobranca = await client.PostAsync(urlBase + "/payments", content);
                    // The body is read before the status check so the API's error text can be
                    // shown to the user.
                    var jsonRetornoCobranca = await responseCobranca.Content.ReadAsStringAsync();

                    if (!responseCobranca.IsSuccessStatusCode)
                    {
                        MensagemBox.Show("Erro ao criar cobrança no Asaas:\n" + jsonRetornoCobranca, "Erro na API", MessageBoxButton.OK, MessageBoxImage.Error);
                        lblStatusPix.Text = "Erro ao gerar PIX.";
                        return;
                    }

                    var resultadoJson = JObject.Parse(jsonRetornoCobranca);
                    // A missing "id" becomes an empty string, which the next check rejects.
                    string idPagamentoGerado = resultadoJson["id"]?.ToString() ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(idPagamentoGerado))
                    {
                        MensagemBox.Show("A cobrança foi criada, mas o Asaas não retornou o ID do pagamento.", "Erro na API", MessageBoxButton.OK, MessageBoxImage.Error);
                        lblStatusPix.Text = "Erro ao gerar PIX.";
                        return;
                    }

                    // PASSO 2: BUSCAR A IMAGEM DO QR CODE
                    var responseQrCode = await client.GetAsync(urlBase + "/payments/" + idPagamentoGerado + "/pixQrCode");
                    var jsonRetornoQrCode = await responseQrCode.Content.ReadAsStringAsync();

                    if (responseQrCode.IsSuccessStatusCode)
                    {
                        var pixData = JObject.Parse(jsonRetornoQrCode);
                        // Both fields fall back to empty when absent, so the next test catches a
                        // missing payload or image.
                        string copiaECola = pixData["payload"]?.ToString() ?? string.Empty;
                        string encodedImage = pixData["encodedImage"]?.ToString() ?? string.Empty;

                        // If either field is empty on a successful response, nothing on screen
                        // changes: the status stays at "Conectando..." and the button remains
                        // disabled.
                        if (!string.IsNullOrEmpty(copiaECola) && !string.IsNullOrEmpty(encodedImage))
                        {
                            // EXIBE NA TELA
                            txtPixCopiaCola.Text = copiaECola;

                            // Invalid base64 throws FormatException, which lands in the outer
                            // catch and is reported as a connection error.
                            byte[] imageBytes = Convert.FromBase64String(encodedImage);
                            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(imageBytes))
                            {
                                BitmapImage bitmapImage = new BitmapImage();
                                bitmapImage.BeginInit();
                                // OnLoad makes the bitmap read the whole stream during EndInit, so
                                // the MemoryStream can be disposed right after.
                                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                bitmapImage.StreamSource = ms;
                                bitmapImage.EndInit();
                                imgQrCode.Source = bitmapImage;
                            }

                            lblStatusPix.Text = "Aguardando pagamento...";
                            btnVerificar.IsEnabled = true; // Libera o botão pro cliente poder clicar em "Verificar"
                        }
                    }
                    else
                    {
                        MensagemBox.Show("Erro ao buscar a imagem do Pix:\n" + jsonRetornoQrCode, "Erro na API", MessageBoxButton.OK, MessageBoxImage.Error);
                        lblStatusPix.Text = "Erro ao gerar Imagem PIX.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the method, including JSON parsing and image decoding failures,
                // ends here with the same message.
                lblStatusPix.Text = "Erro de conexão.";
                MensagemBox.Show("Não foi possível conectar ao Asaas: " + ex.Message, "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
