/*
 * Runs a first-start window in stages driven by one button: company data with a license check, an
 * optional wait for approval, then creation of the administrator user. Editing the CNPJ and CEP
 * boxes starts background lookups through ConsultaCnpjService and ViaCEP, whose results fill the
 * private cached fields and any empty boxes. Each lookup is guarded by a busy flag and by the last
 * value it started. It drops responses once its box has changed, and in its finally block looks up
 * the box's newer value. BtnCriar_Click saves through PrimeiroAcessoService, branches on the
 * LicencaManager result and sets AdministradorCriado when done.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// Tela de primeiro acesso do PDV: registra os dados da empresa,
    /// verifica a licença e cria o usuário administrador.
    /// </summary>
    public partial class FrmPrimeiroAcesso : Window
    {
        /// <summary>
        /// <c>true</c> quando o administrador foi criado
        /// e o formulário pode se fechar para liberar o login.
        /// </summary>
        public bool AdministradorCriado { get; private set; }

        /// <summary>
        /// Digits last seen in the CNPJ box. The TextChanged handler compares against it, so
        /// formatting-only edits that leave the digits unchanged do not reset the lookup state or
        /// clear fields.
        /// </summary>
        private string cnpjEmEdicao = string.Empty;
        /// <summary>
        /// CNPJ whose lookup last started. It blocks repeat lookups of the same number from
        /// TextChanged and LostFocus. It is cleared whenever the digits change, so retyping the
        /// same number looks it up again.
        /// </summary>
        private string ultimoCnpjConsultado = string.Empty;
        /// <summary>
        /// Upper-case name that the CNPJ lookup or the stored data last wrote into the company name
        /// box. A name equal to it, ignoring case, counts as not typed by the user and may be
        /// cleared or replaced; any other name is kept.
        /// </summary>
        private string ultimoNomePreenchidoAutomaticamente = string.Empty;
        /// <summary>
        /// CEP whose ViaCEP lookup last started. It stays set even when that lookup fails, so the
        /// same CEP is only tried again after its digits change.
        /// </summary>
        private string ultimoCepConsultado = string.Empty;
        /// <summary>
        /// CEP that the cached address fields below belong to. Saving a new client sends street,
        /// complement, district, city and state only when this equals the CEP in the box.
        /// </summary>
        private string cepComEnderecoConsultado = string.Empty;
        private string logradouroConsultado = string.Empty;
        private string complementoConsultado = string.Empty;
        private string bairroConsultado = string.Empty;
        private string cidadeConsultada = string.Empty;
        private string ufConsultada = string.Empty;
        private string codigoIbgeConsultado = string.Empty;
        /// <summary>
        /// Upper-case names and the digits-only state registration taken from the CNPJ lookup; all
        /// three are cleared as soon as the CNPJ digits change.
        /// </summary>
        private string razaoSocialConsultada = string.Empty;
        private string fantasiaConsultada = string.Empty;
        private string inscricaoEstadualConsultada = string.Empty;
        /// <summary>
        /// Busy flags. While one is set, further lookups of that kind return at once, and the
        /// running lookup's finally block catches up with the box's latest value.
        /// </summary>
        private bool consultandoCnpj;
        private bool consultandoCep;

        public FrmPrimeiroAcesso()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Stored company data goes in first. Its assignments fire the CNPJ and CEP TextChanged
            // handlers, which can start lookups for the stored values.
            CarregarDadosLicencaExistentes();
            AtualizarTipoPrimeiroAcesso();
            txtCnpjEmpresa.Focus();
        }

        private void TipoPrimeiroAcesso_Changed(object sender, RoutedEventArgs e)
        {
            // The radio buttons can raise this before the window has loaded; Window_Loaded applies
            // the mode itself afterwards.
            if (!IsLoaded) return;
            AtualizarTipoPrimeiroAcesso();
        }

        /// <summary>
        /// Switches between two modes. A new client sees the full registration panel and starts a
        /// 7-day trial; an existing client has it hidden and only needs the CNPJ to recover the
        /// license. Only the visuals change here, since BtnCriar_Click reads rbClienteExistente
        /// again on every click.
        /// </summary>
        private void AtualizarTipoPrimeiroAcesso()
        {
            bool recuperarExistente = rbClienteExistente.IsChecked == true;
            pnlCadastroNovo.Visibility = recuperarExistente ? Visibility.Collapsed : Visibility.Visible;
            pnlAvisoReinstalacao.Visibility = recuperarExistente ? Visibility.Visible : Visibility.Collapsed;
            txtSubtitulo.Text = recuperarExistente
                ? "Informe o CNPJ usado anteriormente para recuperar a licença desta empresa."
                : "Informe os dados da empresa para iniciar seu teste gratuito de 7 dias.";
            btnCriar.Content = recuperarExistente ? "Recuperar licença" : "Salvar e iniciar teste";
        }

        private void Campo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled, and marking it handled keeps it from reaching the focused
            // control. In the company name box or the password confirmation it acts like the main
            // button; elsewhere it moves focus to the next control in tab order.
            if (e.Key != Key.Enter) return;

            e.Handled = true;
            if (sender == txtNomeEmpresa || sender == txtConfirmarSenha)
            {
                // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed
                // straight to the click handler.
                BtnCriar_Click(sender, e);
            }
            else
            {
                ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        private async void txtCnpjEmpresa_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string cnpj = ApenasDigitos(txtCnpjEmpresa.Text);

            if (cnpj != cnpjEmEdicao)
            {
                // Address, number and phone are wiped only when leaving a complete 14-digit CNPJ.
                // For example, going from 11222333000181 to 1122233300018 by deleting a digit
                // clears them, while going from 1122233300018 to 11222333000181 does not.
                bool mudouParaOutroCnpj = cnpjEmEdicao.Length == 14;
                cnpjEmEdicao = cnpj;
                ultimoCnpjConsultado = string.Empty;
                razaoSocialConsultada = string.Empty;
                fantasiaConsultada = string.Empty;
                inscricaoEstadualConsultada = string.Empty;

                // The name is cleared only while it still equals the automatically filled one, so
                // a name typed by the user survives a CNPJ change. The null checks let this run
                // even when the other boxes are not set.
                if (txtNomeEmpresa != null &&
                    string.Equals(txtNomeEmpresa.Text.Trim(), ultimoNomePreenchidoAutomaticamente, StringComparison.OrdinalIgnoreCase))
                {
                    txtNomeEmpresa.Clear();
                }

                ultimoNomePreenchidoAutomaticamente = string.Empty;
                if (mudouParaOutroCnpj)
                {
                    ultimoCepConsultado = string.Empty;
                    LimparEnderecoConsultado();
                    txtCepEmpresa?.Clear();
                    txtNumeroEmpresa?.Clear();
                    txtTelefoneEmpresa?.Clear();
                }
            }

            // No lookup runs for incomplete or checksum-invalid numbers. The status line is
            // blanked only below 14 digits, so a complete but invalid CNPJ leaves the previous
            // message in place.
            if (cnpj.Length != 14 || !CnpjValido(cnpj))
            {
                if (cnpj.Length < 14) lblConsultaCnpj.Text = string.Empty;
                return;
            }

            await ConsultarCnpjAutomaticamenteAsync(cnpj);
        }

        /// <summary>
        /// Second trigger for the lookup. ConsultarCnpjAutomaticamenteAsync returns at once if this
        /// number was already looked up or a lookup is running.
        /// </summary>
        private async void txtCnpjEmpresa_LostFocus(object sender, RoutedEventArgs e)
        {
            string cnpj = ApenasDigitos(txtCnpjEmpresa.Text);
            if (cnpj.Length == 14 && CnpjValido(cnpj))
            {
                await ConsultarCnpjAutomaticamenteAsync(cnpj);
            }
        }

        private async void txtCepEmpresa_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string cep = ApenasDigitos(txtCepEmpresa.Text);

            // The cached address is dropped as soon as the box no longer shows the CEP it came
            // from, so it is not kept for a different CEP.
            if (!string.Equals(cepComEnderecoConsultado, cep, StringComparison.Ordinal))
            {
                LimparEnderecoConsultado();
            }

            // Any change to the digits allows the same CEP to be looked up again once retyped.
            if (!string.Equals(ultimoCepConsultado, cep, StringComparison.Ordinal))
            {
                ultimoCepConsultado = string.Empty;
            }

            // Eight digits make a full CEP; shorter input waits, and longer input is not looked
            // up.
            if (cep.Length == 8)
            {
                await ConsultarCepAutomaticamenteAsync(cep);
            }
        }

        private async void txtCepEmpresa_LostFocus(object sender, RoutedEventArgs e)
        {
            string cep = ApenasDigitos(txtCepEmpresa.Text);
            if (cep.Length == 8)
            {
                await ConsultarCepAutomaticamenteAsync(cep);
            }
        }

        /// <summary>
        /// Looks up the CEP on ViaCEP and stores the address in the company record handled by
        /// PrimeiroAcessoService. It needs a valid CNPJ in its box because that CNPJ is what it
        /// passes with the address. It skips a CEP already tried.
        /// </summary>
        private async Task ConsultarCepAutomaticamenteAsync(string cep)
        {
            string cnpjConsultado = ApenasDigitos(txtCnpjEmpresa.Text);
            if (consultandoCep || cep.Length != 8 || !CnpjValido(cnpjConsultado) ||
                string.Equals(ultimoCepConsultado, cep, StringComparison.Ordinal)) return;

            consultandoCep = true;
            // Recorded before the request, so triggers arriving while it runs treat the CEP as
            // done.
            ultimoCepConsultado = cep;
            try
            {
                // The timeout is 10 seconds. A timeout or network error lands in the empty catch
                // and leaves the fields for manual entry.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var resposta = await http.GetAsync("https://viacep.com.br/ws/" + cep + "/json/");
                // A non-success status ends quietly and leaves ultimoCepConsultado set.
                if (!resposta.IsSuccessStatusCode) return;

                string conteudo = await resposta.Content.ReadAsStringAsync();
                var dados = JObject.Parse(conteudo);

                // The user may have edited either box during the await; a stale response is
                // discarded without touching state.
                if (ApenasDigitos(txtCepEmpresa.Text) != cep ||
                    ApenasDigitos(txtCnpjEmpresa.Text) != cnpjConsultado) return;

                // ViaCEP answers an unknown CEP with a JSON object whose erro field is true,
                // instead of an HTTP error.
                if (dados["erro"]?.Value<bool>() == true)
                {
                    lblConsultaCnpj.Text = "CEP não localizado. Confira os números informados.";
                    return;
                }

                cepComEnderecoConsultado = cep;
                // Missing fields become empty strings; the state is upper-cased and the IBGE code
                // reduced to digits.
                logradouroConsultado = dados["logradouro"]?.ToString()?.Trim() ?? string.Empty;
                complementoConsultado = dados["complemento"]?.ToString()?.Trim() ?? string.Empty;
                bairroConsultado = dados["bairro"]?.ToString()?.Trim() ?? string.Empty;
                cidadeConsultada = dados["localidade"]?.ToString()?.Trim() ?? string.Empty;
                ufConsultada = dados["uf"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                codigoIbgeConsultado = ApenasDigitos(dados["ibge"]?.ToString() ?? string.Empty);

                // Compared with the call in BtnCriar_Click, the name, phone, legal name, trade
                // name and state registration go as null here, so only the CEP, address parts and
                // IBGE code are supplied.
                PrimeiroAcessoService.PreencherDadosEmpresaOnline(
                    cnpjConsultado,
                    null,
                    null,
                    cep,
                    logradouroConsultado,
                    dados["numero"]?.ToString(),
                    complementoConsultado,
                    bairroConsultado,
                    cidadeConsultada,
                    ufConsultada,
                    false,
                    null,
                    null,
                    null,
                    codigoIbgeConsultado,
                    false);

                // CEP messages share the CNPJ status line.
                lblConsultaCnpj.Text = "CEP localizado. Endereço preenchido no cadastro da empresa.";
            }
            catch
            {
                // ViaCEP não bloqueia o primeiro acesso; o usuário pode seguir manualmente.
            }
            finally
            {
                // The flag is cleared first so the catch-up call below is not blocked by it.
                consultandoCep = false;

                string cepAtual = ApenasDigitos(txtCepEmpresa.Text);
                // A different full CEP typed during the request was turned away by the busy flag,
                // so it is looked up now, without awaiting.
                if (cepAtual.Length == 8 && cepAtual != ultimoCepConsultado)
                {
                    _ = ConsultarCepAutomaticamenteAsync(cepAtual);
                }
            }
        }

        private void LimparEnderecoConsultado()
        {
            // Empties the cached address together with its CEP key.
            cepComEnderecoConsultado = string.Empty;
            logradouroConsultado = string.Empty;
            complementoConsultado = string.Empty;
            bairroConsultado = string.Empty;
            cidadeConsultada = string.Empty;
            ufConsultada = string.Empty;
            codigoIbgeConsultado = string.Empty;
        }

        /// <summary>
        /// Queries ConsultaCnpjService and spreads the result. Names and state registration go into
        /// fields, the display name into the name box, and phone, CEP and number only into empty
        /// boxes. It then triggers the CEP lookup and falls back to the CNPJ record's address when
        /// no street was stored.
        /// </summary>
        private async Task ConsultarCnpjAutomaticamenteAsync(string cnpj)
        {
            if (consultandoCnpj || string.Equals(ultimoCnpjConsultado, cnpj, StringComparison.Ordinal)) return;

            consultandoCnpj = true;
            ultimoCnpjConsultado = cnpj;
            lblConsultaCnpj.Text = "Consultando CNPJ...";

            try
            {
                var r = await ConsultaCnpjService.ConsultarAsync(cnpj);
                // After the await the box may show another number; in that case the result is
                // dropped and the status line cleared.
                if (ApenasDigitos(txtCnpjEmpresa.Text) != cnpj)
                {
                    lblConsultaCnpj.Text = string.Empty;
                    return;
                }
                if (!r.ServicoDisponivel)
                {
                    lblConsultaCnpj.Text = "Consulta indisponível agora. Informe os dados manualmente.";
                    return;
                }
                if (!r.Encontrado || r.Dados == null)
                {
                    lblConsultaCnpj.Text = "CNPJ não encontrado. Informe o nome da empresa manualmente.";
                    return;
                }

                var d = r.Dados;
                // The display name prefers the trade name and falls back to the legal name.
                string nomeOficial = d["fantasia"]?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(nomeOficial))
                {
                    nomeOficial = d["nome"]?.ToString()?.Trim() ?? string.Empty;
                }

                // Stored names are upper case. An empty trade name takes the legal name, so both
                // are set whenever the legal name is known.
                razaoSocialConsultada = d["nome"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                fantasiaConsultada = d["fantasia"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(fantasiaConsultada))
                {
                    fantasiaConsultada = razaoSocialConsultada;
                }
                // The state registration comes from the first of three key spellings that is
                // present. A present but empty key stops the search, because only null moves on to
                // the next. The result is kept as digits only.
                inscricaoEstadualConsultada = ApenasDigitos(
                    d["inscricao_estadual"]?.ToString() ??
                    d["inscricaoEstadual"]?.ToString() ??
                    d["ie"]?.ToString() ??
                    string.Empty);

                string nomeAtual = txtNomeEmpresa.Text.Trim();
                // Fills the name only when the box is empty or still holds the previous automatic
                // name, ignoring case. The stored copy is upper case so later comparisons match.
                if (!string.IsNullOrWhiteSpace(nomeOficial) &&
                    (string.IsNullOrWhiteSpace(nomeAtual) ||
                     string.Equals(nomeAtual, ultimoNomePreenchidoAutomaticamente,
                         StringComparison.OrdinalIgnoreCase)))
                {
                    ultimoNomePreenchidoAutomaticamente = nomeOficial.ToUpperInvariant();
                    txtNomeEmpresa.Text = ultimoNomePreenchidoAutomaticamente;
                }

                string telefoneOficial = d["telefone"]?.ToString()?.Trim() ?? string.Empty;
                string cepOficial = ApenasDigitos(d["cep"]?.ToString() ?? string.Empty);
                string numeroOficial = d["numero"]?.ToString()?.Trim() ?? string.Empty;

                // Phone, CEP and number are written only into empty boxes, and the CEP only when
                // the record has eight digits. Setting the CEP box fires its TextChanged handler,
                // which can start the ViaCEP lookup by itself.
                if (string.IsNullOrWhiteSpace(txtTelefoneEmpresa.Text) && !string.IsNullOrWhiteSpace(telefoneOficial))
                {
                    txtTelefoneEmpresa.Text = telefoneOficial;
                }

                if (string.IsNullOrWhiteSpace(txtCepEmpresa.Text) && cepOficial.Length == 8)
                {
                    txtCepEmpresa.Text = cepOficial;
                }

                if (string.IsNullOrWhiteSpace(txtNumeroEmpresa.Text) && !string.IsNullOrWhiteSpace(numeroOficial))
                {
                    txtNumeroEmpresa.Text = numeroOficial;
                }

                // Runs only when the box now holds the record's CEP. If the CEP box's TextChanged
                // handler already started that lookup, or it was done before, the guard returns at
                // once and this await does not wait for it.
                if (cepOficial.Length == 8 && ApenasDigitos(txtCepEmpresa.Text) == cepOficial)
                {
                    await ConsultarCepAutomaticamenteAsync(cepOficial);
                }

                // The CNPJ box may have changed during the CEP lookup.
                if (ApenasDigitos(txtCnpjEmpresa.Text) != cnpj) return;

                // Falls back to the CNPJ record's address when no street has been stored yet,
                // keyed to the same CEP so a new-client save uses it. Here the city comes from
                // municipio instead of ViaCEP's localidade. A ViaCEP answer arriving later can
                // overwrite these fields.
                if (cepOficial.Length == 8 && ApenasDigitos(txtCepEmpresa.Text) == cepOficial &&
                    string.IsNullOrWhiteSpace(logradouroConsultado))
                {
                    cepComEnderecoConsultado = cepOficial;
                    logradouroConsultado = d["logradouro"]?.ToString()?.Trim() ?? string.Empty;
                    complementoConsultado = d["complemento"]?.ToString()?.Trim() ?? string.Empty;
                    bairroConsultado = d["bairro"]?.ToString()?.Trim() ?? string.Empty;
                    cidadeConsultada = d["municipio"]?.ToString()?.Trim() ?? string.Empty;
                    ufConsultada = d["uf"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                    codigoIbgeConsultado = ApenasDigitos(d["ibge"]?.ToString() ?? string.Empty);
                }

                // The final message depends on whether any name was found.
                lblConsultaCnpj.Text = string.IsNullOrWhiteSpace(nomeOficial)
                    ? "CNPJ localizado. Informe o nome da empresa."
                    : "Dados da empresa preenchidos automaticamente.";
            }
            catch
            {
                // An error reaches the status line only when the failed number is still in the
                // box.
                if (ApenasDigitos(txtCnpjEmpresa.Text) == cnpj)
                {
                    lblConsultaCnpj.Text = "Não foi possível consultar agora. Informe o nome da empresa manualmente.";
                }
            }
            finally
            {
                // Same catch-up as the CEP lookup: the number in the box is looked up if it is
                // complete, valid and differs from the last one started.
                consultandoCnpj = false;
                string cnpjAtual = ApenasDigitos(txtCnpjEmpresa.Text);
                if (cnpjAtual.Length == 14 && CnpjValido(cnpjAtual) &&
                    !string.Equals(ultimoCnpjConsultado, cnpjAtual, StringComparison.Ordinal))
                {
                    _ = ConsultarCnpjAutomaticamenteAsync(cnpjAtual);
                }
            }
        }

        /// <summary>
        /// One button drives every stage. Each click validates and saves the company data and calls
        /// VerificarLicencaAsync before anything else. So both the administrator step and the
        /// recheck from the waiting panel go through the license check again.
        /// </summary>
        private async void BtnCriar_Click(object sender, RoutedEventArgs e)
        {
            string cnpjEmpresa = ApenasDigitos(txtCnpjEmpresa.Text);
            string nomeEmpresa = txtNomeEmpresa.Text.Trim();
            string telefoneEmpresa = txtTelefoneEmpresa.Text.Trim();
            string cepEmpresa = ApenasDigitos(txtCepEmpresa.Text);
            string numeroEmpresa = txtNumeroEmpresa.Text.Trim();
            // The plan comes from the radio buttons, with ESSENCIAL when neither of the other two
            // is checked.
            string plano = rbPlanoProfissional.IsChecked == true ? "PROFISSIONAL" : rbPlanoFiscal.IsChecked == true ? "FISCAL" : "ESSENCIAL";
            bool clienteExistente = rbClienteExistente.IsChecked == true;

            // An existing client only needs the CNPJ. A new client also needs name, phone, an
            // eight-digit CEP and the street number.
            if (string.IsNullOrWhiteSpace(cnpjEmpresa) ||
                (!clienteExistente &&
                 (string.IsNullOrWhiteSpace(nomeEmpresa) ||
                  string.IsNullOrWhiteSpace(telefoneEmpresa) ||
                  cepEmpresa.Length != 8 ||
                  string.IsNullOrWhiteSpace(numeroEmpresa))))
            {
                MensagemBox.Show("Informe CNPJ, nome, telefone, CEP válido e número do endereço.",
                    "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Checked after the emptiness test; in both modes the CNPJ must pass the check-digit
            // test.
            if (!CnpjValido(cnpjEmpresa))
            {
                MensagemBox.Show(
                    "Informe um CNPJ valido para registrar esta instalacao no painel.",
                    "Licenca", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCnpjEmpresa.Focus();
                return;
            }

            try
            {
                // The finally block re-enables the button and resets the cursor on every exit,
                // including the early returns below.
                btnCriar.IsEnabled = false;
                Cursor = Cursors.Wait;

                // Existing client: stores the CNPJ for reinstallation and pushes whatever lookup
                // data is cached, without the CEP match check used for a new client.
                if (clienteExistente)
                {
                    PrimeiroAcessoService.SalvarDocumentoReinstalacao(cnpjEmpresa);
                    PrimeiroAcessoService.PreencherDadosEmpresaOnline(
                        cnpjEmpresa,
                        nomeEmpresa,
                        telefoneEmpresa,
                        cepEmpresa,
                        logradouroConsultado,
                        numeroEmpresa,
                        complementoConsultado,
                        bairroConsultado,
                        cidadeConsultada,
                        ufConsultada,
                        false,
                        razaoSocialConsultada,
                        fantasiaConsultada,
                        inscricaoEstadualConsultada,
                        codigoIbgeConsultado,
                        false);
                }
                else
                {
                    // New client: the address parts go along only if they were looked up for the
                    // CEP now in the box. Say one CEP was looked up, then another was typed and
                    // its lookup failed: street, complement, district, city and state are sent
                    // empty. Names, state registration and IBGE code are sent as cached.
                    PrimeiroAcessoService.SalvarDadosLicencaInicial(
                        cnpjEmpresa,
                        nomeEmpresa,
                        telefoneEmpresa,
                        cepEmpresa,
                        numeroEmpresa,
                        plano,
                        string.Equals(cepComEnderecoConsultado, cepEmpresa, StringComparison.Ordinal) ? logradouroConsultado : string.Empty,
                        string.Equals(cepComEnderecoConsultado, cepEmpresa, StringComparison.Ordinal) ? complementoConsultado : string.Empty,
                        string.Equals(cepComEnderecoConsultado, cepEmpresa, StringComparison.Ordinal) ? bairroConsultado : string.Empty,
                        string.Equals(cepComEnderecoConsultado, cepEmpresa, StringComparison.Ordinal) ? cidadeConsultada : string.Empty,
                        string.Equals(cepComEnderecoConsultado, cepEmpresa, StringComparison.Ordinal) ? ufConsultada : string.Empty,
                        razaoSocialConsultada,
                        fantasiaConsultada,
                        inscricaoEstadualConsultada,
                        codigoIbgeConsultado);
                }

                // Returns a status string. The branches below test exact codes first, then treat
                // ATIVO or ALERTA prefixes as released.
                string resultado = await LicencaManager.VerificarLicencaAsync(cnpjEmpresa, nomeEmpresa);

                // For an existing client, ending up on an active trial means no earlier
                // subscription was found for the CNPJ, so the flow stops without changing stage.
                if (clienteExistente && LicencaManager.LicencaTesteAtiva)
                {
                    MensagemBox.Show(
                        "Nao foi encontrada uma assinatura anterior para este CNPJ.\n\nConfira o CNPJ ou escolha NOVO CLIENTE para iniciar o teste.",
                        "Licenca anterior nao encontrada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (resultado == "AGUARDANDO_APROVACAO")
                {
                    // Switches to the waiting panel; clicking again re-runs the whole check.
                    MostrarAguardandoLiberacao();
                    return;
                }

                if (resultado == "ERRO_REGISTRO_TERMINAL")
                {
                    MensagemBox.Show(
                        "O painel recebeu a solicitacao, mas nao conseguiu gravar este computador.\n\nA maquina ainda nao esta pendente para aprovacao. Envie ao suporte o codigo: ERRO_REGISTRO_TERMINAL.",
                        "Falha no Registro", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (resultado == "SEM_ASSINATURA")
                {
                    MensagemBox.Show(
                        "Este CPF ou CNPJ ainda nao possui assinatura no painel.\n\nConfira o documento informado acima. Se ele estiver correto, cadastre o cliente no painel e clique em CONFIRMAR novamente.",
                        "Cadastro nao encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCnpjEmpresa.Focus();
                    txtCnpjEmpresa.SelectAll();
                    return;
                }

                if (!resultado.StartsWith("ATIVO", StringComparison.OrdinalIgnoreCase) &&
                    !resultado.StartsWith("ALERTA", StringComparison.OrdinalIgnoreCase))
                {
                    // The reason is the text after the first '|', kept whole even if it contains
                    // more '|'. A result ending in "|TESTE_EXPIRADO" selects the trial-expired
                    // message. A result without '|' has an empty reason and falls to the default,
                    // which shows the raw response.
                    string motivo = resultado.Split('|', 2).Length > 1 ? resultado.Split('|', 2)[1] : string.Empty;
                    string mensagem = motivo switch
                    {
                        "TESTE_JA_UTILIZADO" =>
                            "Este computador ja utilizou um teste gratuito com outro CPF ou CNPJ.\n\nEntre em contato com o suporte para continuar.",
                        "TESTE_VINCULADO_A_OUTRA_MAQUINA" =>
                            "Este teste gratuito esta vinculado a outro computador.\n\nEntre em contato com o suporte para trocar a maquina vinculada.",
                        "TESTE_EXPIRADO" =>
                            "O periodo gratuito de 7 dias deste CPF ou CNPJ terminou.\n\nEscolha um plano ou entre em contato com o suporte para continuar.",
                        "IDENTIDADE_COPIADA_DE_OUTRA_MAQUINA" or "DEVICE_KEY_MISMATCH" =>
                            "A identidade desta instalacao ja existe em outra maquina com uma chave de seguranca diferente.\n\nO acesso foi bloqueado automaticamente. Entre em contato com o suporte.",
                        "DEVICE_BIND_FAILED" or "DEVICE_PROOF_REQUIRED" or "DEVICE_PROOF_INVALID" =>
                            "Nao foi possivel confirmar a chave de seguranca desta instalacao.\n\nReinicie o sistema e tente novamente. Se continuar, entre em contato com o suporte.",
                        _ =>
                            "Esta instalacao ainda nao esta liberada para uso.\n\nResposta do painel: " + resultado
                    };

                    MensagemBox.Show(mensagem, "Licenca Bloqueada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The first released result only opens the administrator panel. The administrator
                // fields are read on the next click, after the license has been verified again.
                if (pnlAdministrador.Visibility != Visibility.Visible)
                {
                    MostrarCadastroAdministrador();
                    return;
                }

                string nome = txtNome.Text.Trim();
                string usuario = txtUsuario.Text.Trim();
                // Passwords are trimmed before the checks, so surrounding spaces neither count
                // toward the 4-character minimum nor cause a mismatch.
                string senha = txtSenha.Password.Trim();
                string confirmacao = txtConfirmarSenha.Password.Trim();

                if (string.IsNullOrWhiteSpace(nome) || string.IsNullOrWhiteSpace(usuario) ||
                    string.IsNullOrWhiteSpace(senha) || string.IsNullOrWhiteSpace(confirmacao))
                {
                    MensagemBox.Show("Preencha todos os dados para criar o administrador.",
                        "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (senha.Length < 4)
                {
                    MensagemBox.Show("Informe uma senha com pelo menos 4 caracteres.",
                        "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtSenha.Focus();
                    return;
                }

                if (senha != confirmacao)
                {
                    MensagemBox.Show("As senhas nao coincidem.",
                        "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtConfirmarSenha.Focus();
                    return;
                }

                // The online monitor is started with the same CNPJ and name before the
                // administrator is written.
                LicencaManager.IniciarMonitorOnline(cnpjEmpresa, nomeEmpresa);

                PrimeiroAcessoService.CriarAdministrador(nome, usuario, senha);

                // Set before Close so the caller can read it after the window closes; any
                // exception before this point leaves it false.
                AdministradorCriado = true;
                MensagemBox.Show("Administrador criado com sucesso. Faca o login para continuar.",
                    "Primeiro Acesso", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Logs the exception under this method's label and shows its message; the window
                // stays open for another try.
                ErroTecnicoService.Registrar("FrmPrimeiroAcesso.BtnCriar_Click", ex);
                MensagemBox.Show("Nao foi possivel criar o administrador.\n\nDetalhe: " + ex.Message,
                    "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Cursor = null;
                btnCriar.IsEnabled = true;
            }
        }

        /// <summary>
        /// Waiting stage: hides the company and administrator panels. The button becomes a recheck
        /// that runs BtnCriar_Click again with the company values still in the hidden boxes.
        /// </summary>
        private void MostrarAguardandoLiberacao()
        {
            pnlEmpresa.Visibility = Visibility.Collapsed;
            pnlAdministrador.Visibility = Visibility.Collapsed;
            pnlAguardandoLiberacao.Visibility = Visibility.Visible;
            txtTitulo.Text = "Liberacao da licenca";
            txtSubtitulo.Text = "A empresa foi salva e este computador esta aguardando aprovacao.";
            btnCriar.Content = "Verificar liberacao";
        }

        /// <summary>
        /// Administrator stage: the next click checks that pnlAdministrador is visible to decide
        /// whether to go on to the administrator fields.
        /// </summary>
        private void MostrarCadastroAdministrador()
        {
            pnlEmpresa.Visibility = Visibility.Collapsed;
            pnlAguardandoLiberacao.Visibility = Visibility.Collapsed;
            pnlAdministrador.Visibility = Visibility.Visible;
            txtTitulo.Text = "Criar administrador";
            txtSubtitulo.Text = "Licenca liberada. Agora crie o usuario administrador para acessar o sistema.";
            btnCriar.Content = "Criar administrador";
            txtNome.Focus();
        }

        /// <summary>
        /// Pre-fills the company boxes from stored data, and each assignment fires the TextChanged
        /// handlers, so a stored valid CNPJ starts a lookup. The stored name is registered as
        /// automatically filled, so that lookup may replace it. Any failure is ignored, and the
        /// remaining boxes stay as they are.
        /// </summary>
        private void CarregarDadosLicencaExistentes()
        {
            try
            {
                var (cnpj, razaoSocial, telefone, cep) = PrimeiroAcessoService.ObterDadosEmpresaInicial();
                txtCnpjEmpresa.Text = cnpj;
                txtNomeEmpresa.Text = razaoSocial;
                ultimoNomePreenchidoAutomaticamente = razaoSocial.Trim();
                txtTelefoneEmpresa.Text = telefone;
                txtCepEmpresa.Text = cep;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Strips everything but the digits 0 to 9. Null gives an empty string, and
        /// "11.222.333/0001-81" gives "11222333000181".
        /// </summary>
        private static string ApenasDigitos(string valor) =>
            System.Text.RegularExpressions.Regex.Replace(valor ?? string.Empty, "[^0-9]", string.Empty);

        /// <summary>
        /// Checks the two CNPJ check digits with modulo-11 weights; strings of one repeated digit
        /// are rejected before the checksum.
        /// </summary>
        private static bool CnpjValido(string cnpj)
        {
            cnpj = ApenasDigitos(cnpj);
            if (cnpj.Length != 14) return false;
            if (new string(cnpj[0], cnpj.Length) == cnpj) return false;

            int[] pesos1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] pesos2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            string baseCnpj = cnpj.Substring(0, 12);
            int soma = 0;
            // Worked example for 11222333000181: the first twelve digits times pesos1 sum to 102,
            // and 102 % 11 = 3, so the first check digit is 11 - 3 = 8. A remainder of 0 or 1
            // gives 0.
            for (int i = 0; i < 12; i++) soma += int.Parse(baseCnpj[i].ToString()) * pesos1[i];
            int resto = soma % 11;
            int primeiro = resto < 2 ? 0 : 11 - resto;
            // Appends the computed digit as text, so the second pass runs over thirteen digits
            // with pesos2.
            baseCnpj += primeiro;
            soma = 0;
            // Continuing the example, the thirteen digits 1122233300018 weighted by pesos2 sum to
            // 120, and 120 % 11 = 10, so the second digit is 11 - 10 = 1.
            for (int i = 0; i < 13; i++) soma += int.Parse(baseCnpj[i].ToString()) * pesos2[i];
            resto = soma % 11;
            int segundo = resto < 2 ? 0 : 11 - resto;
            // Compares the last two digits with both computed ones, here "81", which matches.
            return cnpj.EndsWith(baseCnpj.Substring(12, 1) + segundo, StringComparison.Ordinal);
        }
    }
}
