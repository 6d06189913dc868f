/*
 * Edits the single fiscal configuration row (id 1) of config_fiscal together with the local
 * receipt-printer choice. On load it adds any missing columns, reads the row into the form, picks
 * a printer from a local file, the application settings or the database, and keeps the company,
 * certificate, CSC and numbering fields disabled until a support code is accepted. Saving while
 * locked writes only the printer and paper width. Once unlocked, saving first checks the CNPJ's
 * check digits and an online lookup, then upserts every field and re-reads the NFC-e counters to
 * confirm they were kept. CNPJ and postal-code lookups fill the company and address fields
 * asynchronously and discard their results if the typed value changed during the request.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using DFe.Classes.Flags;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmConfigFiscal : Window
    {
        /// <summary>
        /// Shared by every database step here; each operation opens it and closes it again in its
        /// own finally block.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Text file next to the executable holding one printer name; it is checked before the
        /// application settings and the database when choosing the printer.
        /// </summary>
        private static readonly string CaminhoImpressoraPadrao = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "impressora_padrao.txt");
        /// <summary>
        /// Reused for the main read and the main upsert; the other queries use their own local
        /// commands.
        /// </summary>
        private MySqlCommand cmd;
        /// <summary>
        /// Digits of the last postal code looked up or loaded from the database; a lookup for the
        /// same digits is skipped, so loading a saved address does not overwrite it.
        /// </summary>
        private string ultimoCepConsultado = string.Empty;
        /// <summary>
        /// Digits of the CNPJ whose data currently fills the form; a CNPJ different from this
        /// counts as a change of company and clears the company fields before a lookup fills them.
        /// </summary>
        private string cnpjDosDadosEmpresa = string.Empty;
        /// <summary>
        /// Printer name read from the database; it is the last fallback in CarregarImpressoras, so
        /// CarregarDados has to run before it.
        /// </summary>
        private string impressoraBanco = string.Empty;
        /// <summary>
        /// Set to true only after a support code is accepted, and never set back to false in this
        /// window; it decides both which fields are enabled and which save path runs.
        /// </summary>
        private bool camposEmpresaDesbloqueados;
        /// <summary>
        /// Reentrancy guard so TextChanged and LostFocus on the postal-code box do not start two
        /// lookups at once.
        /// </summary>
        private bool consultandoCep;

        public FrmConfigFiscal()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Must run before CarregarImpressoras, because it fills impressoraBanco and may seed
            // the settings and the printer file from the database.
            CarregarDados();
            CarregarImpressoras();
            CarregarTamanhosBobina();
            if (string.IsNullOrWhiteSpace(txtIbptApiUrl.Text))
                txtIbptApiUrl.Text = "https://apidoni.ibpt.org.br/api/v1/produtos";
            if (string.IsNullOrWhiteSpace(txtIbptToken.Text))
                txtIbptToken.Text = string.Empty;
            // Shows the current IBPT row count, or a notice that the table is empty.
            AtualizarStatusIbpt();
            // Applied after the data load so that the loaded values are shown but stay read-only
            // until unlocked.
            AplicarBloqueioCamposEmpresa();

            // The payment API key lives only in the application settings, not in config_fiscal; it
            // is written back only on the unlocked save path.
            txtChaveApiMercadoPago.Text = Pdv_2._0.Properties.Settings.Default.ChaveMercadoPago;
        }

        /// <summary>
        /// Enables or disables every company, certificate, CSC, numbering, environment and IBPT
        /// control from the single unlock flag. The printer and paper-width controls are not
        /// touched here, so they stay editable while locked, which is what the locked save path
        /// stores.
        /// </summary>
        private void AplicarBloqueioCamposEmpresa()
        {
            bool edicaoLiberada = camposEmpresaDesbloqueados;
            txtRazaoSocial.IsEnabled = edicaoLiberada;
            txtFantasia.IsEnabled = edicaoLiberada;
            txtCnpj.IsEnabled = edicaoLiberada;
            btnConsultarCnpj.IsEnabled = edicaoLiberada;
            txtInscricaoEstadual.IsEnabled = edicaoLiberada;
            txtTelefoneEmpresa.IsEnabled = edicaoLiberada;
            txtCep.IsEnabled = edicaoLiberada;
            txtLogradouro.IsEnabled = edicaoLiberada;
            txtNumero.IsEnabled = edicaoLiberada;
            txtBairro.IsEnabled = edicaoLiberada;
            txtCidade.IsEnabled = edicaoLiberada;
            txtCodIbge.IsEnabled = edicaoLiberada;
            cbUf.IsEnabled = edicaoLiberada;
            txtCertificadoCaminho.IsEnabled = edicaoLiberada;
            btnBuscarCertificado.IsEnabled = edicaoLiberada;
            txtCertificadoSenha.IsEnabled = edicaoLiberada;
            txtCscIdHomologacao.IsEnabled = edicaoLiberada;
            txtCscTokenHomologacao.IsEnabled = edicaoLiberada;
            txtCscIdProducao.IsEnabled = edicaoLiberada;
            txtCscTokenProducao.IsEnabled = edicaoLiberada;
            txtNfceUltimaNotaHomologacao.IsEnabled = edicaoLiberada;
            txtNfceUltimaNotaProducao.IsEnabled = edicaoLiberada;

            // NF-e model 55 fields need both the unlock and the licence module; with the module
            // off they stay disabled even after unlocking.
            bool nfeLiberada = edicaoLiberada && LicencaManager.ModuloNfe55Liberado;
            txtNfeSerie.IsEnabled = nfeLiberada;
            cbNfeAmbiente.IsEnabled = nfeLiberada;
            txtNfeUltimaNotaHomologacao.IsEnabled = nfeLiberada;
            txtNfeUltimaNotaProducao.IsEnabled = nfeLiberada;
            txtNfeNaturezaOperacao.IsEnabled = nfeLiberada;
            chkAtivarIbsCbs.IsEnabled = nfeLiberada;
            // The tooltip follows only the licence, so a locked screen with the module on still
            // shows the normal description.
            chkAtivarIbsCbs.ToolTip = LicencaManager.ModuloNfe55Liberado
                ? "Ativa IBS/CBS somente na NF-e modelo 55."
                : "Disponível somente no plano fiscal com NF-e modelo 55.";

            cbAmbiente.IsEnabled = edicaoLiberada;
            txtChaveApiMercadoPago.IsEnabled = edicaoLiberada;
            txtIbptToken.IsEnabled = edicaoLiberada;
            txtIbptApiUrl.IsEnabled = edicaoLiberada;
            btnImportarIbpt.IsEnabled = edicaoLiberada;
            btnAtualizarIbptApi.IsEnabled = edicaoLiberada;

            btnDesbloquearEmpresa.Content = edicaoLiberada ? "🔓 SUPORTE LIBERADO" : "🔐 DESBLOQUEAR SUPORTE";
            btnDesbloquearEmpresa.Background = edicaoLiberada
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x12, 0xB8, 0x86))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x45, 0x4A));
            // The button text reflects which save path SalvarConfig_Click will take: printer only
            // while locked, everything once unlocked.
            SalvarConfig.Content = edicaoLiberada ? "💾 SALVAR CONFIGURAÇÕES" : "💾 SALVAR IMPRESSORA";
        }

        /// <summary>
        /// Asks for the support code, validates it through SuporteTecnicoService and, on success,
        /// unlocks the fields for the rest of this window's life. A second click after unlocking
        /// does nothing.
        /// </summary>
        private async void btnDesbloquearEmpresa_Click(object sender, RoutedEventArgs e)
        {
            if (camposEmpresaDesbloqueados)
                return;

            string senha = SolicitarSenhaTecnica();
            ResultadoDesbloqueioSuporte resultado = await SuporteTecnicoService.ValidarSenhaEmpresaAsync(senha);
            if (!resultado.Ok)
            {
                // An empty code means the dialog was cancelled or closed, so the rejection message
                // is shown only when something was actually typed.
                if (!string.IsNullOrEmpty(senha))
                {
                    MensagemBox.Show(resultado.Mensagem, "Acesso negado", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            camposEmpresaDesbloqueados = true;
            AplicarBloqueioCamposEmpresa();
            MensagemBox.Show("Campos da empresa liberados para suporte técnico.", "Suporte", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a small modal code prompt in code and returns the trimmed code, or an empty
        /// string when cancelled. The local functions ConfirmarSenha and CancelarSenha write the
        /// captured senha variable and set DialogResult, which closes the dialog and lets
        /// ShowDialog return. Closing the window by its title bar leaves senha empty.
        /// </summary>
        private string SolicitarSenhaTecnica()
        {
            string senha = string.Empty;
            Window janela = new Window
            {
                Title = "Código temporário do suporte",
                Width = 430,
                Height = 255,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = this,
                Background = AppTemaService.Brush("#F3F4F6")
            };

            Border cartao = new Border
            {
                Margin = new Thickness(16),
                Padding = new Thickness(18),
                CornerRadius = new CornerRadius(12),
                Background = AppTemaService.Brush("#FFFFFF"),
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            Grid layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock mensagem = new TextBlock
            {
                Text = "Informe o código de 8 dígitos gerado no painel:",
                Margin = new Thickness(0, 0, 0, 12),
                FontWeight = FontWeights.SemiBold,
                Foreground = AppTemaService.Brush("#1F2937"),
                FontSize = 14
            };

            PasswordBox senhaBox = new PasswordBox
            {
                Height = 42,
                MaxLength = 16,
                FontSize = 16,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 0, 10, 0),
                Background = AppTemaService.Brush("#F8FAFC"),
                Foreground = AppTemaService.Brush("#111827"),
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            StackPanel botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0)
            };

            Button btnCancelar = new Button
            {
                Content = "Cancelar",
                Width = 118,
                Height = 44,
                Margin = new Thickness(0, 0, 10, 0),
                Background = AppTemaService.Brush("#F1F5F9"),
                Foreground = AppTemaService.Brush("#334155"),
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold
            };

            Button btnConfirmar = new Button
            {
                Content = "Confirmar",
                Width = 124,
                Height = 44,
                IsDefault = true,
                Background = AppTemaService.Brush("#0EA5E9"),
                Foreground = AppTemaService.Brush("#FFFFFF"),
                BorderBrush = AppTemaService.Brush("#0284C7"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.Bold
            };

            btnCancelar.Click += (_, _) => CancelarSenha();
            btnConfirmar.Click += (_, _) => ConfirmarSenha();
            janela.PreviewKeyDown += (_, e) =>
            {
                // When Alt is involved WPF reports Key.System and puts the real key in SystemKey,
                // so reading it from there makes F12 or Enter confirm even with a modifier held.
                Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
                if (tecla == Key.F12 || tecla == Key.Enter)
                {
                    ConfirmarSenha();
                    e.Handled = true;
                }
                else if (tecla == Key.Escape)
                {
                    CancelarSenha();
                    e.Handled = true;
                }
            };

            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnConfirmar);

            Grid.SetRow(mensagem, 0);
            Grid.SetRow(senhaBox, 1);
            Grid.SetRow(botoes, 2);
            layout.Children.Add(mensagem);
            layout.Children.Add(senhaBox);
            layout.Children.Add(botoes);
            cartao.Child = layout;
            janela.Content = cartao;
            // Focus is requested on both Loaded and ContentRendered, because the owner window can
            // take focus back while the dialog is first shown.
            janela.Loaded += (_, _) => FocarSenhaTecnica(janela, senhaBox);
            janela.ContentRendered += (_, _) => FocarSenhaTecnica(janela, senhaBox);
            janela.ShowDialog();
            return senha;

            void ConfirmarSenha()
            {
                senha = (senhaBox.Password ?? string.Empty).Trim();
                janela.DialogResult = true;
            }

            void CancelarSenha()
            {
                senha = string.Empty;
                janela.DialogResult = false;
            }
        }

        /// <summary>
        /// Queues activation and focus at ContextIdle priority, so they run after the pending
        /// layout and render work and the code box ends up with keyboard focus.
        /// </summary>
        private static void FocarSenhaTecnica(Window janela, PasswordBox senhaBox)
        {
            janela.Dispatcher.BeginInvoke(new Action(() =>
            {
                janela.Activate();
                senhaBox.Focus();
                Keyboard.Focus(senhaBox);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Fills the printer list with the installed printers and selects, in order: a saved name
        /// (file, then settings, then database), the first printer that does not look virtual, or
        /// the first printer of any kind.
        /// </summary>
        private void CarregarImpressoras()
        {
            cbImpressora.Items.Clear();

            string? primeiraImpressoraFisica = null;
            string? primeiraImpressora = null;

            foreach (string impressora in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                cbImpressora.Items.Add(impressora);

                // Remembers the first printer regardless of type as the fallback when every
                // installed printer looks virtual.
                primeiraImpressora ??= impressora;

                if (!EhImpressoraVirtual(impressora) && primeiraImpressoraFisica == null)
                    primeiraImpressoraFisica = impressora;
            }

            string impressoraArquivo = LerImpressoraPadraoArquivo();
            string impressoraConfigurada = Pdv_2._0.Properties.Settings.Default.ImpressoraPadrao?.Trim() ?? string.Empty;
            // The first non-blank name wins, so a name in the local file overrides the settings,
            // and both override the database value.
            string? impressoraSalva = EscolherPrimeiraImpressoraSalva(impressoraArquivo, impressoraConfigurada, impressoraBanco);

            if (!string.IsNullOrWhiteSpace(impressoraSalva))
            {
                // A saved printer that is no longer installed is added at the top anyway, so the
                // stored choice is still shown and is saved again unchanged.
                if (!cbImpressora.Items.Contains(impressoraSalva))
                    cbImpressora.Items.Insert(0, impressoraSalva);
                cbImpressora.SelectedItem = impressoraSalva;
                return;
            }

            if (!string.IsNullOrEmpty(primeiraImpressoraFisica))
            {
                cbImpressora.SelectedItem = primeiraImpressoraFisica;
                return;
            }

            if (!string.IsNullOrEmpty(primeiraImpressora))
            {
                cbImpressora.SelectedItem = primeiraImpressora;
                return;
            }

            if (cbImpressora.Items.Count > 0)
                cbImpressora.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or an empty string
        /// when all are blank; for ("", " X ", "Y") it returns "X".
        /// </summary>
        private static string EscolherPrimeiraImpressoraSalva(params string[] nomes)
        {
            foreach (string nome in nomes)
            {
                if (!string.IsNullOrWhiteSpace(nome))
                    return nome.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the trimmed file content, or an empty string when the file is absent or cannot
        /// be read; read errors are swallowed so a damaged file never blocks the form.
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
        /// Overwrites the file with the trimmed name, writing an empty file for null; write errors
        /// are swallowed, and the settings and the database still hold the choice.
        /// </summary>
        private static void SalvarImpressoraPadraoArquivo(string nomeImpressora)
        {
            try
            {
                File.WriteAllText(CaminhoImpressoraPadrao, nomeImpressora?.Trim() ?? string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats a blank name as virtual and otherwise matches case-insensitively on PDF, XPS,
        /// ONENOTE or FAX anywhere in the name, so a name such as "Print to PDF" is skipped when
        /// picking a physical default.
        /// </summary>
        private static bool EhImpressoraVirtual(string nomeImpressora)
        {
            if (string.IsNullOrWhiteSpace(nomeImpressora))
                return true;

            string nome = nomeImpressora.ToUpperInvariant();
            return nome.Contains("PDF") ||
                   nome.Contains("XPS") ||
                   nome.Contains("ONENOTE") ||
                   nome.Contains("FAX");
        }

        /// <summary>
        /// Any stored width other than 57 maps to 80, so the combo always gets one of the two
        /// sizes; items are matched on their Tag text, not their visible content.
        /// </summary>
        private void CarregarTamanhosBobina()
        {
            string tamanhoSalvo = Pdv_2._0.Properties.Settings.Default.LarguraBobinaMm == 57 ? "57" : "80";

            foreach (ComboBoxItem item in cbTamanhoBobina.Items)
            {
                if ((item.Tag?.ToString() ?? "") == tamanhoSalvo)
                {
                    cbTamanhoBobina.SelectedItem = item;
                    return;
                }
            }

            if (cbTamanhoBobina.Items.Count > 0)
                cbTamanhoBobina.SelectedIndex = 0;
        }

        /// <summary>
        /// Reads row 1 into the form, if it exists, after adding any missing columns. With no row
        /// the controls keep their XAML defaults; any error is reported in a message box, and the
        /// connection is closed in finally.
        /// </summary>
        private void CarregarDados()
        {
            try
            {
                con.AbrirConexao();
                GarantirEstruturaConfigFiscal(con.con);
                string sql = "SELECT * FROM config_fiscal WHERE id = 1";
                cmd = new MySqlCommand(sql, con.con);

                MySqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    txtRazaoSocial.Text = rdr["razao_social"].ToString();
                    txtFantasia.Text = rdr["nome_fantasia"].ToString();
                    txtCnpj.Text = rdr["cnpj"].ToString();
                    // Recording the loaded CNPJ here makes leaving the CNPJ box without editing it
                    // skip the online lookup.
                    cnpjDosDadosEmpresa = ApenasDigitos(txtCnpj.Text);
                    txtInscricaoEstadual.Text = rdr["inscricao_estadual"].ToString();
                    txtTelefoneEmpresa.Text = rdr["telefone"]?.ToString() ?? string.Empty;
                    // Set before txtCep.Text, because assigning the text raises TextChanged; with
                    // this value already stored, the lookup sees the same digits and does not
                    // replace the saved address.
                    ultimoCepConsultado = ApenasDigitos(rdr["cep"].ToString());
                    txtCep.Text = rdr["cep"].ToString();
                    txtLogradouro.Text = rdr["logradouro"].ToString();
                    txtNumero.Text = rdr["numero"].ToString();
                    txtBairro.Text = rdr["bairro"].ToString();
                    txtCidade.Text = rdr["cidade"].ToString();
                    txtCodIbge.Text = rdr["cod_ibge"].ToString();

                    // The UF is selected by exact, case-sensitive match on the item content; an
                    // unknown value leaves the combo unchanged.
                    string ufBanco = rdr["uf"]?.ToString() ?? string.Empty;
                    foreach (ComboBoxItem item in cbUf.Items)
                    {
                        if (item.Content.ToString() == ufBanco)
                        {
                            cbUf.SelectedItem = item;
                            break;
                        }
                    }

                    txtCertificadoCaminho.Text = rdr["certificado_caminho"].ToString();
                    txtCertificadoSenha.Password = rdr["certificado_senha"].ToString();

                    // Stored environment codes: 2 is homologation (testing) and anything else is
                    // production; the combo shows index 0 for 2 and index 1 otherwise, and saving
                    // maps them back.
                    int ambiente = Convert.ToInt32(rdr["ambiente"]);
                    string cscIdLegado = rdr["csc_id"]?.ToString() ?? string.Empty;
                    string cscTokenLegado = rdr["csc_token"]?.ToString() ?? string.Empty;
                    // Legacy single-environment values from the csc_id, csc_token and ultima_nota
                    // columns, used below only to fill blanks.
                    int ultimaNotaLegada = rdr["ultima_nota"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["ultima_nota"]);

                    txtCscIdHomologacao.Text = ValorTexto(rdr, "csc_id_homologacao");
                    txtCscTokenHomologacao.Text = ValorTexto(rdr, "csc_token_homologacao");
                    txtCscIdProducao.Text = ValorTexto(rdr, "csc_id_producao");
                    txtCscTokenProducao.Text = ValorTexto(rdr, "csc_token_producao");
                    txtNfceUltimaNotaHomologacao.Text = ValorInteiro(rdr, "nfce_ultima_nota_homologacao").ToString();
                    txtNfceUltimaNotaProducao.Text = ValorInteiro(rdr, "nfce_ultima_nota_producao").ToString();

                    // Compatibilidade com versões antigas: usa os campos legados quando o ambiente ainda não tem valores próprios.
                    if (ambiente == 2)
                    {
                        if (string.IsNullOrWhiteSpace(txtCscIdHomologacao.Text))
                            txtCscIdHomologacao.Text = cscIdLegado;
                        if (string.IsNullOrWhiteSpace(txtCscTokenHomologacao.Text))
                            txtCscTokenHomologacao.Text = cscTokenLegado;
                        // A stored counter of 0 counts as unset, so the legacy number replaces it;
                        // with legacy 57 and homologation counter 0, the box shows 57.
                        if (ValorInteiro(rdr, "nfce_ultima_nota_homologacao") == 0)
                            txtNfceUltimaNotaHomologacao.Text = ultimaNotaLegada.ToString();
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(txtCscIdProducao.Text))
                            txtCscIdProducao.Text = cscIdLegado;
                        if (string.IsNullOrWhiteSpace(txtCscTokenProducao.Text))
                            txtCscTokenProducao.Text = cscTokenLegado;
                        if (ValorInteiro(rdr, "nfce_ultima_nota_producao") == 0)
                            txtNfceUltimaNotaProducao.Text = ultimaNotaLegada.ToString();
                    }

                    // Missing NF-e values fall back to series 1, counters 0 and the default
                    // operation nature.
                    txtNfeSerie.Text = rdr["nfe_serie"] == DBNull.Value ? "1" : rdr["nfe_serie"].ToString();
                    txtNfeUltimaNotaHomologacao.Text = rdr["nfe_ultima_nota_homologacao"] == DBNull.Value ? "0" : rdr["nfe_ultima_nota_homologacao"].ToString();
                    txtNfeUltimaNotaProducao.Text = rdr["nfe_ultima_nota_producao"] == DBNull.Value ? "0" : rdr["nfe_ultima_nota_producao"].ToString();
                    txtNfeNaturezaOperacao.Text = rdr["nfe_natureza_operacao"] == DBNull.Value ? "VENDA DE MERCADORIA" : rdr["nfe_natureza_operacao"]?.ToString();
                    // The token passes through IbptService.NormalizarTokenConfigurado both here
                    // and when saving, so the box shows the same form that gets written.
                    txtIbptToken.Text = IbptService.NormalizarTokenConfigurado(rdr["ibpt_token"] == DBNull.Value ? string.Empty : rdr["ibpt_token"].ToString());
                    txtIbptApiUrl.Text = rdr["ibpt_api_url"] == DBNull.Value || string.IsNullOrWhiteSpace(rdr["ibpt_api_url"].ToString())
                        ? "https://apidoni.ibpt.org.br/api/v1/produtos"
                        : rdr["ibpt_api_url"].ToString();
                    chkAtivarIbsCbs.IsChecked = rdr["rtc_ibs_cbs_ativo"] != DBNull.Value &&
                        Convert.ToInt32(rdr["rtc_ibs_cbs_ativo"]) == 1;
                    cbAmbiente.SelectedIndex = ambiente == 2 ? 0 : 1;
                    int nfeAmbiente = Convert.ToInt32(rdr["nfe_ambiente"]);
                    // NF-e environment uses the same codes, but index 1 means code 1 and any other
                    // stored value shows index 0.
                    cbNfeAmbiente.SelectedIndex = nfeAmbiente == 1 ? 1 : 0;

                    impressoraBanco = rdr["nome_impressora"] != DBNull.Value
                        ? rdr["nome_impressora"]?.ToString()?.Trim() ?? string.Empty
                        : string.Empty;

                    // The database printer seeds the local settings and the local file only where
                    // they are still empty, so a printer chosen on this machine is never replaced
                    // by the shared database value.
                    if (!string.IsNullOrWhiteSpace(impressoraBanco) &&
                        string.IsNullOrWhiteSpace(Pdv_2._0.Properties.Settings.Default.ImpressoraPadrao))
                    {
                        Pdv_2._0.Properties.Settings.Default.ImpressoraPadrao = impressoraBanco;
                        Pdv_2._0.Properties.Settings.Default.Save();
                    }

                    if (!string.IsNullOrWhiteSpace(impressoraBanco) &&
                        string.IsNullOrWhiteSpace(LerImpressoraPadraoArquivo()))
                    {
                        SalvarImpressoraPadraoArquivo(impressoraBanco);
                    }

                    // Refreshes the NFC-e URL panel for the loaded UF and environment.
                    AtualizarPainelNfce();
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar configurações: " + ex.Message);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// While locked, only the printer and paper width are stored and the window closes with a
        /// true result. When unlocked, the CNPJ must pass ValidarCnpjEmpresaAntesSalvarAsync, then
        /// local settings are saved, then row 1 is upserted and its NFC-e counters are read back.
        /// The local settings and the printer file are written before the database step, so they
        /// persist even when the database write fails.
        /// </summary>
        private async void SalvarConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!camposEmpresaDesbloqueados)
            {
                try
                {
                    // Any exception from here, including database errors, is reported below and
                    // keeps the window open.
                    SalvarSomenteImpressao();
                }
                catch (Exception ex)
                {
                    MensagemBox.Show("Erro ao guardar dados: " + ex.Message);
                    return;
                }
                MensagemBox.Show("Impressora guardada com sucesso!", "Impressao", MessageBoxButton.OK, MessageBoxImage.Information);
                WindowDialogService.Encerrar(this, true);
                return;
            }

            if (!await ValidarCnpjEmpresaAntesSalvarAsync())
                return;

            Pdv_2._0.Properties.Settings.Default.ChaveMercadoPago = txtChaveApiMercadoPago.Text.Trim();

            string impressoraSelecionada = "";
            if (cbImpressora.SelectedItem != null)
            {
                impressoraSelecionada = cbImpressora.SelectedItem.ToString()?.Trim() ?? string.Empty;
                Pdv_2._0.Properties.Settings.Default.ImpressoraPadrao = impressoraSelecionada;
            }
            // Keeps impressoraBanco in step with what is about to be written, so a reload of the
            // printer list in this window agrees with the database.
            impressoraBanco = impressoraSelecionada;
            SalvarImpressoraPadraoArquivo(impressoraSelecionada);

            Pdv_2._0.Properties.Settings.Default.LarguraBobinaMm = ObterLarguraBobinaSelecionada();

            Pdv_2._0.Properties.Settings.Default.Save();

            try
            {
                con.AbrirConexao();
                // Adds any missing columns before the upsert, because it names every newer column.
                GarantirEstruturaConfigFiscal(con.con);

                // Upsert on id 1. The NFC-e counters use GREATEST, so this form can raise them but
                // never lower them: with 120 stored and 100 typed, the row keeps 120. NF-e
                // counters and all other fields are overwritten as typed.
                string sql = @"INSERT INTO config_fiscal (id, razao_social, nome_fantasia, cnpj, inscricao_estadual, telefone,
                               cep, logradouro, numero, bairro, cidade, cod_ibge, uf, 
                               certificado_caminho, certificado_senha, csc_id, ultima_nota, csc_token,
                               csc_id_homologacao, csc_token_homologacao, csc_id_producao, csc_token_producao,
                               nfce_ultima_nota_homologacao, nfce_ultima_nota_producao,
                               nfe_serie, nfe_ambiente, nfe_ultima_nota_homologacao,
                               nfe_ultima_nota_producao, nfe_natureza_operacao,
                               ambiente, nome_impressora, ibpt_token, ibpt_api_url, rtc_ibs_cbs_ativo) 
                               VALUES (1, @razao, @fantasia, @cnpj, @ie, @telefone, @cep, @rua, @num, @bairro, @cid, @ibge, @uf, @path, @pass, @cscid, @ultima_nota, @csctoken,
                               @cscIdHomologacao, @cscTokenHomologacao, @cscIdProducao, @cscTokenProducao,
                               @nfceUltimaHomologacao, @nfceUltimaProducao,
                               @nfeSerie, @nfeAmbiente, @nfeUltimaHomologacao,
                               @nfeUltimaProducao, @nfeNatureza,
                               @amb, @impressora, @ibptToken, @ibptApiUrl, @rtcIbsCbsAtivo)
                               ON DUPLICATE KEY UPDATE 
                               razao_social=@razao, nome_fantasia=@fantasia, cnpj=@cnpj, inscricao_estadual=@ie, telefone=@telefone,
                               cep=@cep, logradouro=@rua, numero=@num, bairro=@bairro, cidade=@cid, cod_ibge=@ibge, uf=@uf, 
                               certificado_caminho=@path, certificado_senha=@pass, csc_id=@cscid, ultima_nota=@ultima_nota, csc_token=@csctoken,
                               csc_id_homologacao=@cscIdHomologacao, csc_token_homologacao=@cscTokenHomologacao,
                               csc_id_producao=@cscIdProducao, csc_token_producao=@cscTokenProducao,
                               nfce_ultima_nota_homologacao=GREATEST(IFNULL(nfce_ultima_nota_homologacao, 0), @nfceUltimaHomologacao),
                               nfce_ultima_nota_producao=GREATEST(IFNULL(nfce_ultima_nota_producao, 0), @nfceUltimaProducao),
                               nfe_serie=@nfeSerie, nfe_ambiente=@nfeAmbiente,
                               nfe_ultima_nota_homologacao=@nfeUltimaHomologacao,
                               nfe_ultima_nota_producao=@nfeUltimaProducao,
                               nfe_natureza_operacao=@nfeNatureza,
                               ambiente=@amb, nome_impressora=@impressora,
                               ibpt_token=@ibptToken, ibpt_api_url=@ibptApiUrl,
                               rtc_ibs_cbs_ativo=@rtcIbsCbsAtivo";

                cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@razao", txtRazaoSocial.Text.Trim());
                cmd.Parameters.AddWithValue("@fantasia", txtFantasia.Text.Trim());
                // The CNPJ is stored as digits only, so formatting typed in the box is dropped.
                cmd.Parameters.AddWithValue("@cnpj", ApenasDigitos(txtCnpj.Text));
                cmd.Parameters.AddWithValue("@ie", txtInscricaoEstadual.Text.Trim());
                cmd.Parameters.AddWithValue("@telefone", txtTelefoneEmpresa.Text.Trim());
                cmd.Parameters.AddWithValue("@cep", txtCep.Text.Trim());
                cmd.Parameters.AddWithValue("@rua", txtLogradouro.Text.Trim());
                cmd.Parameters.AddWithValue("@num", txtNumero.Text.Trim());
                cmd.Parameters.AddWithValue("@bairro", txtBairro.Text.Trim());
                cmd.Parameters.AddWithValue("@cid", txtCidade.Text.Trim());
                cmd.Parameters.AddWithValue("@ibge", txtCodIbge.Text.Trim());
                cmd.Parameters.AddWithValue("@uf", (cbUf.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty);
                cmd.Parameters.AddWithValue("@path", txtCertificadoCaminho.Text);
                cmd.Parameters.AddWithValue("@pass", txtCertificadoSenha.Password);

                // The legacy csc_id, csc_token and ultima_nota columns receive the values of the
                // currently selected NFC-e environment, keeping them aligned with the
                // per-environment columns.
                bool ambienteProducao = cbAmbiente.SelectedIndex == 1;
                string cscIdSelecionado = ambienteProducao ? txtCscIdProducao.Text.Trim() : txtCscIdHomologacao.Text.Trim();
                string cscTokenSelecionado = ambienteProducao ? txtCscTokenProducao.Text.Trim() : txtCscTokenHomologacao.Text.Trim();
                int ultimaNotaSelecionada = ambienteProducao
                    ? ObterNumeroNaoNegativo(txtNfceUltimaNotaProducao.Text)
                    : ObterNumeroNaoNegativo(txtNfceUltimaNotaHomologacao.Text);

                cmd.Parameters.AddWithValue("@cscid", cscIdSelecionado);
                cmd.Parameters.AddWithValue("@ultima_nota", ultimaNotaSelecionada);
                cmd.Parameters.AddWithValue("@csctoken", cscTokenSelecionado);
                cmd.Parameters.AddWithValue("@cscIdHomologacao", txtCscIdHomologacao.Text.Trim());
                cmd.Parameters.AddWithValue("@cscTokenHomologacao", txtCscTokenHomologacao.Text.Trim());
                cmd.Parameters.AddWithValue("@cscIdProducao", txtCscIdProducao.Text.Trim());
                cmd.Parameters.AddWithValue("@cscTokenProducao", txtCscTokenProducao.Text.Trim());
                cmd.Parameters.AddWithValue("@nfceUltimaHomologacao", ObterNumeroNaoNegativo(txtNfceUltimaNotaHomologacao.Text));
                cmd.Parameters.AddWithValue("@nfceUltimaProducao", ObterNumeroNaoNegativo(txtNfceUltimaNotaProducao.Text));
                // Series 0, negative or non-numeric becomes 1; counters that are negative or
                // non-numeric become 0.
                cmd.Parameters.AddWithValue("@nfeSerie", ObterNumeroPositivo(txtNfeSerie.Text, 1));
                cmd.Parameters.AddWithValue("@nfeAmbiente", cbNfeAmbiente.SelectedIndex == 1 ? 1 : 2);
                cmd.Parameters.AddWithValue("@nfeUltimaHomologacao", ObterNumeroNaoNegativo(txtNfeUltimaNotaHomologacao.Text));
                cmd.Parameters.AddWithValue("@nfeUltimaProducao", ObterNumeroNaoNegativo(txtNfeUltimaNotaProducao.Text));
                // Operation nature is stored upper-cased, with the default text when left blank.
                cmd.Parameters.AddWithValue("@nfeNatureza", string.IsNullOrWhiteSpace(txtNfeNaturezaOperacao.Text)
                    ? "VENDA DE MERCADORIA"
                    : txtNfeNaturezaOperacao.Text.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@amb", cbAmbiente.SelectedIndex == 0 ? 2 : 1);
                cmd.Parameters.AddWithValue("@impressora", impressoraSelecionada);
                cmd.Parameters.AddWithValue("@ibptToken", ObterIbptToken());
                cmd.Parameters.AddWithValue("@ibptApiUrl", ObterIbptApiUrl());
                cmd.Parameters.AddWithValue("@rtcIbsCbsAtivo", chkAtivarIbsCbs.IsChecked == true ? 1 : 0);

                // Counters sent are kept to check after the write whether the row still holds at
                // least these values.
                int notaEnviadaHomologacao = ObterNumeroNaoNegativo(txtNfceUltimaNotaHomologacao.Text);
                int notaEnviadaProducao = ObterNumeroNaoNegativo(txtNfceUltimaNotaProducao.Text);
                cmd.ExecuteNonQuery();

                using MySqlCommand cmdConfirmacao = new MySqlCommand(@"
SELECT IFNULL(nfce_ultima_nota_homologacao, 0),
       IFNULL(nfce_ultima_nota_producao, 0)
  FROM config_fiscal
 WHERE id = 1", con.con);
                using MySqlDataReader rdrConfirmacao = cmdConfirmacao.ExecuteReader();
                // Re-reads row 1; a missing row or a counter lower than the one sent throws, which
                // the catch below reports instead of closing the window.
                if (!rdrConfirmacao.Read())
                    throw new InvalidOperationException("A configuração fiscal não foi encontrada após o salvamento.");

                int ultimaNotaSalvaHomologacao = rdrConfirmacao.GetInt32(0);
                int ultimaNotaSalvaProducao = rdrConfirmacao.GetInt32(1);
                // Because of GREATEST, a stored value higher than the one sent is accepted: sent
                // 100, stored 120 passes, and the box then shows 120.
                if (ultimaNotaSalvaHomologacao < notaEnviadaHomologacao || ultimaNotaSalvaProducao < notaEnviadaProducao)
                {
                    throw new InvalidOperationException(
                        $"A numeração da NFC-e não permaneceu salva. " +
                        $"Testes: informado {notaEnviadaHomologacao}, banco {ultimaNotaSalvaHomologacao}; " +
                        $"produção: informado {notaEnviadaProducao}, banco {ultimaNotaSalvaProducao}.");
                }

                // The boxes show what the database actually kept, which can be higher than what
                // was typed.
                txtNfceUltimaNotaHomologacao.Text = ultimaNotaSalvaHomologacao.ToString();
                txtNfceUltimaNotaProducao.Text = ultimaNotaSalvaProducao.ToString();

                // The dashboard refresh request and the closing of the window happen only after
                // the confirmation read succeeded.
                DashboardAtualizacaoService.SolicitarAtualizacao();
                MensagemBox.Show("Configurações Fiscais e de Impressão guardadas com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                WindowDialogService.Encerrar(this, true);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao guardar dados: " + ex.Message);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Saves the selected printer and paper width to the local settings and file, then writes
        /// only nome_impressora on row 1. When the update reports no rows, a minimal row with id 1
        /// and placeholder company values is inserted instead. There is no catch here: errors reach
        /// the caller after the connection is closed.
        /// </summary>
        private void SalvarSomenteImpressao()
        {
            string impressoraSelecionada = "";
            if (cbImpressora.SelectedItem != null)
            {
                impressoraSelecionada = cbImpressora.SelectedItem.ToString()?.Trim() ?? string.Empty;
                Pdv_2._0.Properties.Settings.Default.ImpressoraPadrao = impressoraSelecionada;
            }

            impressoraBanco = impressoraSelecionada;
            SalvarImpressoraPadraoArquivo(impressoraSelecionada);

            Pdv_2._0.Properties.Settings.Default.LarguraBobinaMm = ObterLarguraBobinaSelecionada();
            Pdv_2._0.Properties.Settings.Default.Save();

            try
            {
                con.AbrirConexao();
                GarantirEstruturaConfigFiscal(con.con);

                string sql = @"
UPDATE config_fiscal
SET nome_impressora = @impressora
WHERE id = 1";

                using MySqlCommand cmdImpressora = new MySqlCommand(sql, con.con);
                cmdImpressora.Parameters.AddWithValue("@impressora", impressoraSelecionada);

                if (cmdImpressora.ExecuteNonQuery() == 0)
                {
                    using MySqlCommand cmdInsert = new MySqlCommand(@"
INSERT INTO config_fiscal (id, razao_social, nome_fantasia, cnpj, inscricao_estadual, nome_impressora)
VALUES (1, 'Minha Loja', 'Minha Loja', '', '', @impressora)", con.con);
                    cmdInsert.Parameters.AddWithValue("@impressora", impressoraSelecionada);
                    cmdInsert.ExecuteNonQuery();
                }
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Returns true when the CNPJ may be saved. Bad check digits or a not-found lookup block
        /// the save. If the lookup service is unavailable, a changed CNPJ blocks the save, while an
        /// unchanged one asks the user whether to save anyway. A changed CNPJ is also filled from
        /// the lookup before saving.
        /// </summary>
        private async Task<bool> ValidarCnpjEmpresaAntesSalvarAsync()
        {
            string cnpjLimpo = ApenasDigitos(txtCnpj.Text);
            if (!CnpjValido(cnpjLimpo))
            {
                MensagemBox.Show("Informe um CNPJ valido com 14 digitos.", "CNPJ invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCnpj.Focus();
                return false;
            }

            bool mudouEmpresa = cnpjLimpo != cnpjDosDadosEmpresa;
            ConsultaCnpjResultado resultado = await ConsultarCnpjOnlineAsync(cnpjLimpo, mudouEmpresa, false);
            // If the box was edited while the lookup was running, the save stops silently rather
            // than saving a CNPJ that was not the one checked.
            if (cnpjLimpo != ApenasDigitos(txtCnpj.Text))
                return false;

            if (resultado == ConsultaCnpjResultado.Valido)
                return true;

            if (resultado == ConsultaCnpjResultado.Invalido)
            {
                MensagemBox.Show(
                    "Este CNPJ nao foi encontrado na consulta online. Confira o numero antes de salvar.",
                    "CNPJ nao validado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCnpj.Focus();
                return false;
            }

            // A new company whose data could not be loaded would be saved with empty or stale
            // company fields, so that case is refused outright.
            if (mudouEmpresa)
            {
                MensagemBox.Show(
                    "Nao foi possivel carregar os dados do novo CNPJ. Consulte a empresa novamente antes de salvar.",
                    "Consulta online indisponivel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            return MensagemBox.Show(
                "Nao foi possivel consultar o CNPJ online agora.\n\n" +
                "O numero informado passa na validacao dos digitos, mas nao foi confirmado na ReceitaWS.\n\n" +
                "Deseja salvar mesmo assim?",
                "Consulta online indisponivel",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Looks up a valid CNPJ as soon as the box loses focus, but only if it differs from the
        /// company already on screen, and fills the fields without a success message.
        /// </summary>
        private async void txtCnpj_LostFocus(object sender, RoutedEventArgs e)
        {
            string cnpjLimpo = ApenasDigitos(txtCnpj.Text);
            if (cnpjLimpo.Length == 14 && CnpjValido(cnpjLimpo) && cnpjLimpo != cnpjDosDadosEmpresa)
            {
                await ConsultarCnpjOnlineAsync(cnpjLimpo, true, false);
            }
        }

        /// <summary>
        /// Both this handler and LostFocus start the same lookup; PreencherEnderecoPorCepAsync
        /// drops duplicates through consultandoCep and ultimoCepConsultado.
        /// </summary>
        private async void txtCep_TextChanged(object sender, TextChangedEventArgs e)
        {
            string cep = ApenasDigitos(txtCep.Text);
            if (cep.Length == 8)
                await PreencherEnderecoPorCepAsync(cep);
        }

        private async void txtCep_LostFocus(object sender, RoutedEventArgs e)
        {
            string cep = ApenasDigitos(txtCep.Text);
            if (cep.Length == 8)
                await PreencherEnderecoPorCepAsync(cep);
        }

        /// <summary>
        /// Looks up an 8-digit postal code online and fills street, district, city, IBGE code and
        /// UF. ultimoCepConsultado is set before the request, so a failed or rejected lookup is not
        /// retried for the same digits until a different code is entered. Network and parse errors
        /// are swallowed.
        /// </summary>
        private async Task PreencherEnderecoPorCepAsync(string cep)
        {
            if (consultandoCep || cep.Length != 8 || string.Equals(ultimoCepConsultado, cep, StringComparison.Ordinal))
                return;

            consultandoCep = true;
            ultimoCepConsultado = cep;
            try
            {
                using HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                HttpResponseMessage response = await client.GetAsync($"https://viacep.com.br/ws/{cep}/json/");

                // The answer is dropped when the request failed or when the box no longer holds
                // the same digits, so a slow reply cannot overwrite an address typed afterwards.
                if (!response.IsSuccessStatusCode || ApenasDigitos(txtCep.Text) != cep)
                    return;

                JObject json = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The service reports an unknown code with an "erro" flag in a successful
                // response, not with an error status.
                if (json["erro"] != null && json["erro"].Value<bool>())
                {
                    MensagemBox.Show("CEP não localizado. Confira os números informados.", "CEP", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtLogradouro.Text = (json["logradouro"]?.ToString() ?? string.Empty).ToUpperInvariant();
                txtBairro.Text = (json["bairro"]?.ToString() ?? string.Empty).ToUpperInvariant();
                txtCidade.Text = (json["localidade"]?.ToString() ?? string.Empty).ToUpperInvariant();
                txtCodIbge.Text = json["ibge"]?.ToString() ?? string.Empty;
                SelecionarUf(json["uf"]?.ToString() ?? string.Empty);
            }
            catch
            {
                // Preenchimento automático por CEP é opcional; falha de internet não deve travar o cadastro.
            }
            finally
            {
                consultandoCep = false;
            }
        }

        /// <summary>
        /// Selects the UF item whose content matches case-insensitively after trimming; no match
        /// leaves the current selection.
        /// </summary>
        private void SelecionarUf(string uf)
        {
            foreach (ComboBoxItem item in cbUf.Items)
            {
                if (string.Equals(item.Content?.ToString(), uf.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    cbUf.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Explicit lookup: always refills the address and shows a success or Inscrição Estadual
        /// warning message; a not-found result gets its own message here, while an unavailable
        /// service shows nothing.
        /// </summary>
        private async void btnConsultarCnpj_Click(object sender, RoutedEventArgs e)
        {
            string cnpjLimpo = ApenasDigitos(txtCnpj.Text);
            if (!CnpjValido(cnpjLimpo))
            {
                MensagemBox.Show("Digite um CNPJ valido de 14 digitos primeiro para poder consultar.", "CNPJ invalido", MessageBoxButton.OK, MessageBoxImage.Information);
                txtCnpj.Focus();
                return;
            }

            if (await ConsultarCnpjOnlineAsync(cnpjLimpo, true, true) == ConsultaCnpjResultado.Invalido)
                MensagemBox.Show("CNPJ nao encontrado na consulta online.", "Erro na consulta", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Queries ConsultaCnpjService and maps the outcome to ConsultaCnpjResultado.
        /// preencherCampos copies the data into the form and records cnpjDosDadosEmpresa;
        /// exibirSucesso also clears the address on an unchanged CNPJ and reports the result. Any
        /// exception counts as Indisponivel, and the wait cursor is cleared in finally.
        /// </summary>
        private async Task<ConsultaCnpjResultado> ConsultarCnpjOnlineAsync(string cnpjLimpo, bool preencherCampos, bool exibirSucesso)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var consulta = await ConsultaCnpjService.ConsultarAsync(cnpjLimpo);
                // The result is ignored as unavailable if the box changed during the request, so
                // it is never applied to a different CNPJ.
                if (cnpjLimpo != ApenasDigitos(txtCnpj.Text))
                    return ConsultaCnpjResultado.Indisponivel;

                if (!consulta.ServicoDisponivel)
                    return ConsultaCnpjResultado.Indisponivel;

                if (!consulta.Encontrado || consulta.Dados == null)
                    return ConsultaCnpjResultado.Invalido;

                JObject json = consulta.Dados;
                bool iePreenchida = false;

                if (preencherCampos)
                {
                    // For a new company, an answer without a name is treated as unavailable before
                    // anything is cleared, so the old data stays on screen.
                    if (cnpjLimpo != cnpjDosDadosEmpresa)
                    {
                        if (string.IsNullOrWhiteSpace(json["nome"]?.ToString()))
                            return ConsultaCnpjResultado.Indisponivel;

                        txtRazaoSocial.Clear();
                        txtFantasia.Clear();
                        txtInscricaoEstadual.Clear();
                        txtTelefoneEmpresa.Clear();
                    }

                    // Address fields are cleared for a new company or an explicit lookup, so
                    // fields missing from the answer do not keep values from the previous address.
                    if (cnpjLimpo != cnpjDosDadosEmpresa || exibirSucesso)
                    {
                        txtCep.Clear();
                        txtLogradouro.Clear();
                        txtNumero.Clear();
                        txtBairro.Clear();
                        txtCidade.Clear();
                        txtCodIbge.Clear();
                        cbUf.SelectedIndex = -1;
                    }

                    // Setting txtCep.Text inside this call raises TextChanged, which can start a
                    // postal-code lookup that later overwrites street, district, city, IBGE code
                    // and UF with its own answer.
                    iePreenchida = PreencherEmpresaComReceitaWs(json);
                    cnpjDosDadosEmpresa = cnpjLimpo;
                }

                if (exibirSucesso)
                {
                    // The Inscrição Estadual counts as present if the lookup supplied one or the
                    // box already holds digits, so a manually typed IE suppresses the warning.
                    bool ieInformada = !string.IsNullOrWhiteSpace(ApenasDigitos(txtInscricaoEstadual.Text));
                    if (iePreenchida || ieInformada)
                    {
                        MensagemBox.Show("Dados do CNPJ preenchidos com sucesso!", "Consulta de CNPJ", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                    else
                    {
                        MensagemBox.Show(
                            "Os dados do CNPJ foram preenchidos, mas o serviço público não forneceu a Inscrição Estadual.\n\n" +
                            "Consulte o cadastro estadual (CADESP/Sintegra) e informe a IE manualmente antes de emitir documentos fiscais.",
                            "Inscricao Estadual nao fornecida",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                return ConsultaCnpjResultado.Valido;
            }
            catch
            {
                return ConsultaCnpjResultado.Indisponivel;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Copies the lookup JSON into the form in upper case, keeping the current text for any key
        /// that is absent. The IBGE code and UF are applied only when non-blank, and the UF must
        /// match an item exactly after upper-casing. Returns true only when an Inscrição Estadual
        /// was found under one of three key names.
        /// </summary>
        private bool PreencherEmpresaComReceitaWs(JObject json)
        {
            txtRazaoSocial.Text = (json["nome"]?.ToString() ?? txtRazaoSocial.Text).ToUpper();
            txtFantasia.Text = (json["fantasia"]?.ToString() ?? txtFantasia.Text).ToUpper();
            txtCep.Text = ApenasDigitos(json["cep"]?.ToString() ?? txtCep.Text);
            txtLogradouro.Text = (json["logradouro"]?.ToString() ?? txtLogradouro.Text).ToUpper();
            txtNumero.Text = (json["numero"]?.ToString() ?? txtNumero.Text).ToUpper();
            txtBairro.Text = (json["bairro"]?.ToString() ?? txtBairro.Text).ToUpper();
            txtCidade.Text = (json["municipio"]?.ToString() ?? txtCidade.Text).ToUpper();
            txtTelefoneEmpresa.Text = (json["telefone"]?.ToString() ?? txtTelefoneEmpresa.Text).ToUpper();

            string ibge = ApenasDigitos(json["ibge"]?.ToString() ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(ibge))
                txtCodIbge.Text = ibge;

            string uf = (json["uf"]?.ToString() ?? string.Empty).ToUpper();
            if (!string.IsNullOrWhiteSpace(uf))
            {
                foreach (ComboBoxItem item in cbUf.Items)
                {
                    if (item.Content?.ToString() == uf)
                    {
                        cbUf.SelectedItem = item;
                        break;
                    }
                }
            }

            // Tries inscricao_estadual, then inscricaoEstadual, then ie; ApenasDigitos turns a
            // missing value into an empty string.
            string ie = ApenasDigitos(json["inscricao_estadual"]?.ToString() ??
                                      json["inscricaoEstadual"]?.ToString() ??
                                      json["ie"]?.ToString());
            if (!string.IsNullOrWhiteSpace(ie))
            {
                txtInscricaoEstadual.Text = ie;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Strips every non-digit and treats null as empty: "12.345-678" gives "12345678".
        /// </summary>
        private static string ApenasDigitos(string valor)
        {
            return Regex.Replace(valor ?? string.Empty, "[^0-9]", "");
        }

        /// <summary>
        /// Checks the two CNPJ check digits with weighted sums modulo 11; a remainder below 2 gives
        /// digit 0, otherwise 11 minus the remainder. Example: for the base 112223330001 the first
        /// sum is 102, 102 % 11 = 3, so the first digit is 8; the second sum over 1122233300018 is
        /// 120, remainder 10, digit 1, so only a CNPJ ending in 81 passes.
        /// </summary>
        private static bool CnpjValido(string cnpj)
        {
            cnpj = ApenasDigitos(cnpj);
            if (cnpj.Length != 14)
                return false;

            // CNPJs formados por digitos repetidos passam na regra matematica, mas sao invalidos.
            if (new string(cnpj[0], cnpj.Length) == cnpj)
                return false;

            int[] pesos1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] pesos2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

            string semVerificadores = cnpj.Substring(0, 12);
            int soma = 0;
            for (int i = 0; i < 12; i++)
                soma += int.Parse(semVerificadores[i].ToString()) * pesos1[i];

            int resto = soma % 11;
            int primeiroDv = resto < 2 ? 0 : 11 - resto;
            // The first check digit is appended so the second pass weighs 13 digits.
            semVerificadores += primeiroDv;

            soma = 0;
            for (int i = 0; i < 13; i++)
                soma += int.Parse(semVerificadores[i].ToString()) * pesos2[i];

            resto = soma % 11;
            int segundoDv = resto < 2 ? 0 : 11 - resto;

            return cnpj.EndsWith(primeiroDv.ToString() + segundoDv.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Rejects any typed text that contains a non-digit; it acts only on text input events.
        /// </summary>
        private void PermitirApenasNumeros(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Only the chosen path is stored; the file is not opened or checked here.
        /// </summary>
        private void Buscar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Certificado Digital (*.pfx)|*.pfx";
            dialog.Title = "Selecione o Certificado Digital da Empresa";

            if (dialog.ShowDialog() == true)
            {
                txtCertificadoCaminho.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Replaces the local IBPT table from a CSV or TXT file after confirmation. The import runs
        /// synchronously on the UI thread. The finally block re-enables the button and calls
        /// AtualizarStatusIbpt, which replaces the summary text set above with the current row
        /// count.
        /// </summary>
        private void ImportarIbpt_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Tabela IBPT (*.csv;*.txt)|*.csv;*.txt|Todos os arquivos (*.*)|*.*",
                Title = "Selecione a tabela IBPT da UF vigente"
            };

            if (dialog.ShowDialog() != true)
                return;

            MessageBoxResult confirmacao = MensagemBox.Show(
                "A importação substituirá a tabela IBPT atual.\n\nDeseja continuar?",
                "Importar IBPT",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmacao != MessageBoxResult.Yes)
                return;

            try
            {
                btnImportarIbpt.IsEnabled = false;
                lblIbptStatus.Text = "Importando tabela IBPT...";
                IbptImportacaoResultado resultado = IbptService.ImportarCsv(dialog.FileName);
                string fonte = string.IsNullOrWhiteSpace(resultado.Fonte) ? "IBPT" : resultado.Fonte.Trim();
                // Fonte defaults to "IBPT" and the version part is omitted when blank.
                string versao = string.IsNullOrWhiteSpace(resultado.Versao) ? string.Empty : " | Versao: " + resultado.Versao.Trim();
                lblIbptStatus.Text = $"Tabela importada: {resultado.LinhasImportadas:N0} registros | Fonte: {fonte}{versao}";
                MensagemBox.Show(
                    $"Tabela IBPT importada com sucesso!\n\nRegistros: {resultado.LinhasImportadas:N0}\nIgnorados: {resultado.LinhasIgnoradas:N0}",
                    "IBPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                lblIbptStatus.Text = "Falha ao importar a tabela IBPT.";
                MensagemBox.Show("Erro ao importar IBPT: " + ex.Message, "IBPT", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnImportarIbpt.IsEnabled = true;
                AtualizarStatusIbpt();
            }
        }

        /// <summary>
        /// Asks for confirmation, then downloads tax data for the registered NCM codes through
        /// IbptService using the CNPJ and UF as typed on the form, not the saved ones. On failure
        /// the previous local table stays in use. Both buttons are re-enabled and the status line
        /// is refreshed in finally.
        /// </summary>
        private async void AtualizarIbptApi_Click(object sender, RoutedEventArgs e)
        {
            string cnpjEmpresa = txtCnpj.Text.Trim();
            string ufEmpresa = (cbUf.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;

            MessageBoxResult confirmacao = MensagemBox.Show(
                "O sistema vai baixar do servidor Evtedex Sistemas os tributos dos NCMs cadastrados.\n\n" +
                "A venda e a emissao fiscal continuarao funcionando mesmo se a internet estiver indisponivel.\n\n" +
                "Deseja continuar?",
                "Sincronizar tabela IBPT",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmacao != MessageBoxResult.Yes)
                return;

            try
            {
                btnImportarIbpt.IsEnabled = false;
                btnAtualizarIbptApi.IsEnabled = false;
                lblIbptStatus.Text = "Conectando ao servidor IBPT da Evtedex Sistemas...";

                // Progress is created on the UI thread, so progress reports are posted back to it
                // and may set the label directly.
                var progresso = new Progress<string>(mensagem => lblIbptStatus.Text = mensagem);
                IbptApiAtualizacaoResultado resultado =
                    await IbptService.AtualizarPorServidorCentralAsync(cnpjEmpresa, ufEmpresa, progresso);

                string fonte = string.IsNullOrWhiteSpace(resultado.Fonte) ? "IBPT" : resultado.Fonte.Trim();
                string versao = string.IsNullOrWhiteSpace(resultado.Versao) ? string.Empty : " | Versao: " + resultado.Versao.Trim();

                lblIbptStatus.Text =
                    $"IBPT sincronizado: {resultado.RegistrosAtualizados:N0} NCMs | Fonte: {fonte}{versao}";

                string mensagemResultado =
                    $"Sincronização com o servidor concluída!\n\n" +
                    $"NCMs consultados: {resultado.NcmsConsultados:N0}\n" +
                    $"Registros atualizados: {resultado.RegistrosAtualizados:N0}\n" +
                    $"Ignorados: {resultado.LinhasIgnoradas:N0}\n" +
                    $"Falhas: {resultado.Falhas:N0}";

                // The failure summary is appended only when the service returned one.
                if (!string.IsNullOrWhiteSpace(resultado.ResumoFalhas))
                    mensagemResultado += "\n\nPrimeiras falhas:\n" + resultado.ResumoFalhas;

                MensagemBox.Show(
                    mensagemResultado,
                    "IBPT",
                    MessageBoxButton.OK,
                    resultado.Falhas > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                lblIbptStatus.Text = "Servidor indisponivel. A tabela IBPT local anterior continua ativa.";
                MensagemBox.Show(
                    "Nao foi possivel sincronizar o IBPT agora.\n\n" + ex.Message,
                    "IBPT",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                btnImportarIbpt.IsEnabled = true;
                btnAtualizarIbptApi.IsEnabled = true;
                AtualizarStatusIbpt();
            }
        }

        /// <summary>
        /// A count of zero shows the notice that NFC-e will go out without the approximate tax
        /// value; any error reading the count shows a generic message rather than throwing.
        /// </summary>
        private void AtualizarStatusIbpt()
        {
            try
            {
                int total = IbptService.ContarRegistros();
                lblIbptStatus.Text = total > 0
                    ? $"Tabela IBPT carregada: {total:N0} registros."
                    : "Tabela IBPT nao importada. A NFC-e sera emitida sem valor aproximado dos tributos.";
            }
            catch
            {
                lblIbptStatus.Text = "Nao foi possivel verificar a tabela IBPT.";
            }
        }

        /// <summary>
        /// A blank box falls back to the default IBPT endpoint, the same default the load uses.
        /// </summary>
        private string ObterIbptApiUrl()
        {
            if (!string.IsNullOrWhiteSpace(txtIbptApiUrl.Text))
                return txtIbptApiUrl.Text.Trim();

            return "https://apidoni.ibpt.org.br/api/v1/produtos";
        }

        private string ObterIbptToken()
        {
            return IbptService.NormalizarTokenConfigurado(txtIbptToken.Text);
        }

        /// <summary>
        /// Writes only the IBPT token and URL on row 1; errors are logged through
        /// ErroTecnicoService instead of being shown, and an absent row is not created.
        /// </summary>
        private void SalvarConfiguracaoIbptApi()
        {
            try
            {
                con.AbrirConexao();
                GarantirEstruturaConfigFiscal(con.con);

                string sql = "UPDATE config_fiscal SET ibpt_token = @token, ibpt_api_url = @apiUrl WHERE id = 1";
                using MySqlCommand cmdApi = new MySqlCommand(sql, con.con);
                cmdApi.Parameters.AddWithValue("@token", ObterIbptToken());
                cmdApi.Parameters.AddWithValue("@apiUrl", ObterIbptApiUrl());
                cmdApi.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmConfigFiscal.SalvarConfiguracaoIbptApi", ex);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// The width comes from the selected item's Tag; no selection or a non-numeric Tag gives
        /// 80.
        /// </summary>
        private int ObterLarguraBobinaSelecionada()
        {
            if (cbTamanhoBobina.SelectedItem is ComboBoxItem item)
            {
                if (int.TryParse(item.Tag?.ToString(), out int largura))
                    return largura;
            }

            return 80;
        }

        /// <summary>
        /// Returns padrao unless the trimmed text parses as an int above zero: "7" gives 7, while
        /// "0", "-2" or "x" give padrao.
        /// </summary>
        private static int ObterNumeroPositivo(string texto, int padrao)
        {
            if (!int.TryParse(texto?.Trim(), out int valor) || valor <= 0)
                return padrao;

            return valor;
        }

        /// <summary>
        /// Negative or unparsable text gives 0: "-5" gives 0, " 12 " gives 12.
        /// </summary>
        private static int ObterNumeroNaoNegativo(string texto)
        {
            if (!int.TryParse(texto?.Trim(), out int valor) || valor < 0)
                return 0;

            return valor;
        }

        /// <summary>
        /// DBNull and null both become an empty string.
        /// </summary>
        private static string ValorTexto(MySqlDataReader reader, string coluna)
        {
            object valor = reader[coluna];
            return valor == DBNull.Value ? string.Empty : valor?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// DBNull and null become 0; other values go through Convert.ToInt32, so a stored "15"
        /// gives 15.
        /// </summary>
        private static int ValorInteiro(MySqlDataReader reader, string coluna)
        {
            object valor = reader[coluna];
            return valor == DBNull.Value || valor == null ? 0 : Convert.ToInt32(valor);
        }

        private void NfceConfiguracao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarPainelNfce();
        }

        /// <summary>
        /// Shows the UF's NFC-e authorisation, QR code and consultation URLs for the selected
        /// environment, taken from NfceUfConfigService. An unsupported or empty UF clears the URLs
        /// and shows a notice. The null checks matter because SelectionChanged can fire while the
        /// XAML is still loading, before these controls are assigned.
        /// </summary>
        private void AtualizarPainelNfce()
        {
            if (txtNfceUfAtiva == null || txtNfceUrlAutorizacao == null || cbUf == null || cbAmbiente == null)
                return;

            string uf = (cbUf.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? string.Empty;
            txtNfceUfAtiva.Text = uf;

            if (!NfceUfConfigService.EhSuportada(uf))
            {
                txtNfceUrlAutorizacao.Text = string.Empty;
                txtNfceUrlQrCode.Text = string.Empty;
                txtNfceUrlConsulta.Text = string.Empty;
                txtNfceAvisoUf.Text = string.IsNullOrWhiteSpace(uf)
                    ? "Selecione a UF da empresa."
                    : "A NFC-e de " + uf + " ainda não foi homologada neste sistema. Disponíveis: MG, RJ, SP e GO (somente homologação).";
                return;
            }

            // Combo index 1 is production, and any other index, including -1 for no selection, is
            // homologation.
            TipoAmbiente ambiente = cbAmbiente.SelectedIndex == 1
                ? TipoAmbiente.Producao
                : TipoAmbiente.Homologacao;

            NfceUfConfig config = NfceUfConfigService.Obter(uf);
            txtNfceUrlAutorizacao.Text = config.ObterUrlAutorizacao(ambiente);
            txtNfceUrlQrCode.Text = config.ObterUrlQrCode(ambiente);
            txtNfceUrlConsulta.Text = config.ObterUrlConsulta(ambiente);
            // For a UF flagged homologation-only the notice says so, even when production is
            // selected in the combo.
            txtNfceAvisoUf.Text = config.SomenteHomologacao
                ? "A NFC-e em " + uf + " está disponível somente em homologação."
                : $"Configuração automática ativa para {uf} — {ambiente}.";
        }

        /// <summary>
        /// Adds each listed column to config_fiscal only if it is missing, and makes sure the IBPT
        /// table exists. It runs before every read and write here so that the SQL naming the newer
        /// columns works on older databases.
        /// </summary>
        private static void GarantirEstruturaConfigFiscal(MySqlConnection conexao)
        {
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "telefone", "VARCHAR(40) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "complemento", "VARCHAR(120) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "ultima_nota", "INT NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "csc_id_homologacao", "VARCHAR(6) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "csc_token_homologacao", "VARCHAR(80) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "csc_id_producao", "VARCHAR(6) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "csc_token_producao", "VARCHAR(80) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfce_ultima_nota_homologacao", "INT NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfce_ultima_nota_producao", "INT NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfe_serie", "INT NOT NULL DEFAULT 1");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfe_ultima_nota", "INT NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfe_ambiente", "INT NOT NULL DEFAULT 2");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfe_ultima_nota_homologacao", "INT NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfe_ultima_nota_producao", "INT NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nfe_natureza_operacao", "VARCHAR(60) NOT NULL DEFAULT 'VENDA DE MERCADORIA'");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "nome_impressora", "VARCHAR(255) DEFAULT NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "ibpt_token", "VARCHAR(160) DEFAULT NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "ibpt_api_url", "VARCHAR(255) DEFAULT NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "config_fiscal", "rtc_ibs_cbs_ativo", "TINYINT(1) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirTabelaIbpt(conexao);
        }

        /// <summary>
        /// Outcome of a CNPJ lookup: Valido when found, Invalido when the service says it does not
        /// exist, and Indisponivel for errors, an unavailable service, a CNPJ changed during the
        /// request, or a new company returned without a name.
        /// </summary>
        private enum ConsultaCnpjResultado
        {
            Valido,
            Invalido,
            Indisponivel
        }
    }
}
