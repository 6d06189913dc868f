/*
 * Implements the settings and control panel window: five panels of shortcuts and toggles, chosen
 * by tab buttons whose Tag holds the panel name. The constructor fills what is known locally
 * (print preferences, license flags, the local NFC-e mode, a cached theme), shows placeholder
 * status text and disables the database-dependent toggles. Once the window is first drawn,
 * settings and backup status are read on a worker thread and applied, then the license is
 * refreshed. Most buttons first pass PermissaoService.Exigir, then open a window or change a
 * setting. Backup goes through BackupService, while restore pipes a .sql file into the database
 * command-line client, recreates the application user and restarts the program.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;
using MySqlConnector;

namespace Pdv_2._0
{
    public partial class FrmSetup : Window, ITemaLocalAplicavel
    {
        /// <summary>
        /// Shared by the handlers that run on the UI thread, each of which opens it and closes it
        /// again in a finally block; CarregarDadosIniciais builds its own Conexao instead because
        /// it runs on a worker thread.
        /// </summary>
        private readonly Conexao con = new Conexao();

        public FrmSetup()
        {
            InitializeComponent();
            // Subscribed before any SelectedValue is assigned below, so the preview highlight
            // follows every change: the cached value set by PrepararCarregamentoInicial, the
            // database value set after rendering, and clicks on the preview buttons.
            cmbTemaPdv.SelectionChanged += (_, _) => AtualizarDestaquePreviaTema();
            // Ends by calling SelecionarAbaSetup for whichever panel XAML left visible; the
            // explicit call to SelecionarAbaSetup("Cadastros") further down then decides the
            // starting tab.
            AplicarTemaPadraoLocalSeAtivo();
            AjustarDimensoesParaTela();
            CarregarPreferenciasImpressao();
            AtualizarBotaoAvisoGaveta();
            CarregarModuloFiscal();
            // Runs after CarregarModuloFiscal so the cached theme and the placeholder texts are in
            // place before the window is shown.
            PrepararCarregamentoInicial();
            SelecionarAbaSetup("Cadastros");
            // Keeps the maximize button's glyph and tooltip in step with every state change,
            // including double-clicks on the header and system commands; the direct call after it
            // sets the starting state.
            StateChanged += (_, _) => AtualizarBotaoMaximizarSetup();
            AtualizarBotaoMaximizarSetup();
            // Database work waits until the window has been drawn once, so the window appears at
            // once with the placeholder texts set by PrepararCarregamentoInicial.
            ContentRendered += FrmSetup_ContentRendered;
        }

        /// <summary>
        /// The preview buttons only change the combo selection; nothing is stored until
        /// BtnSalvarTemaPdv_Click.
        /// </summary>
        private void BtnPreviewTemaAtual_Click(object sender, RoutedEventArgs e)
        {
            cmbTemaPdv.SelectedValue = "ATUAL";
        }

        private void BtnPreviewTemaPremium_Click(object sender, RoutedEventArgs e)
        {
            cmbTemaPdv.SelectedValue = "NEON";
        }

        /// <summary>
        /// Any selection other than exactly "NEON", including null, highlights the ATUAL preview
        /// button and dims the other one.
        /// </summary>
        private void AtualizarDestaquePreviaTema()
        {
            var neonSelecionado = string.Equals(cmbTemaPdv.SelectedValue as string, "NEON", StringComparison.Ordinal);
            BtnPreviewTemaAtual.BorderBrush = AppTemaService.Brush(neonSelecionado ? "#CBD5E1" : "#2563EB");
            BtnPreviewTemaPremium.BorderBrush = AppTemaService.Brush(neonSelecionado ? "#2563EB" : "#CBD5E1");
        }

        /// <summary>
        /// Placeholder state that FrmSetup_ContentRendered later replaces; the two toggles stay
        /// disabled until the database state is known, so neither can be flipped from an unknown
        /// starting point.
        /// </summary>
        private void PrepararCarregamentoInicial()
        {
            // Shows the cached theme, if PdvTemaService has one, while the database is still
            // unread; if there is none, "ATUAL" is used.
            cmbTemaPdv.SelectedValue = PdvTemaService.TentarLerTemaDoCache(out var temaAtual) ? temaAtual : "ATUAL";
            txtStatusBanco.Text = "● Verificando banco de dados...";
            txtStatusUltimoBackup.Text = "● Verificando último backup...";
            txtStatusWhatsAppFiado.Text = "Carregando configuração...";
            txtStatusEstoque.Text = "Carregando configuração...";
            BtnWhatsAppFiado.IsEnabled = false;
            BtnTravaEstoque.IsEnabled = false;
        }

        /// <summary>
        /// An async void event handler that detaches itself first, so the load runs once even if
        /// ContentRendered is raised again. The await resumes on the UI thread, so the control
        /// updates that follow are made on the thread that owns them.
        /// </summary>
        private async void FrmSetup_ContentRendered(object? sender, EventArgs e)
        {
            ContentRendered -= FrmSetup_ContentRendered;

            // CarregarDadosIniciais is static and touches no controls, which is what allows it to
            // run on the thread pool.
            var dados = await Task.Run(CarregarDadosIniciais);
            cmbTemaPdv.SelectedValue = dados.Tema;
            cmbModoEmissaoNfce.SelectedValue = dados.ModoEmissaoNfce;
            AtualizarVisualEnvioFiadoWhatsApp(dados.EnvioFiadoWhatsApp);
            AtualizarVisualModoEstoque(dados.PermiteVendaSemEstoque);
            // Both toggles stay disabled when any step of the database read failed, because the
            // values shown are then only defaults.
            BtnWhatsAppFiado.IsEnabled = dados.BancoConectado;
            BtnTravaEstoque.IsEnabled = dados.BancoConectado;
            txtStatusBanco.Text = dados.BancoConectado ? "● Banco de dados conectado" : "● Banco de dados indisponível";
            txtStatusBanco.Foreground = new SolidColorBrush(dados.BancoConectado ? Color.FromRgb(5, 150, 105) : Color.FromRgb(220, 38, 38));
            txtStatusUltimoBackup.Text = dados.StatusBackup;
            txtStatusUltimoBackup.Foreground = new SolidColorBrush(dados.CorBackup);

            // Returns at once when no CNPJ digits were found; the local theme is then applied
            // again, which also restyles the tab buttons through SelecionarAbaSetup.
            await AtualizarLicencaAoAbrirAsync(dados.CnpjLicenca, dados.NomeLoja);
            AplicarTemaPadraoLocalSeAtivo();
        }

        /// <summary>
        /// Explicit implementation of ITemaLocalAplicavel, so code holding the interface can ask
        /// this window to restyle itself through the same method the constructor uses.
        /// </summary>
        void ITemaLocalAplicavel.AplicarTemaLocalConfigurado()
        {
            AplicarTemaPadraoLocalSeAtivo();
        }

        /// <summary>
        /// Does nothing while the neon theme is active, leaving the XAML colors. Otherwise it sets
        /// resource brushes, colors the frame, header and sidebar directly, and then swaps specific
        /// XAML colors on every TextBlock, Border and Button found under the window. Matches are
        /// exact through CorEh, and none of the replacement colors is itself a source color, so
        /// running it again changes nothing further.
        /// </summary>
        private void AplicarTemaPadraoLocalSeAtivo()
        {
            // Replaces the window's resource entry under the given key with a brush built from the
            // hex string.
            void DefinirRecurso(string chave, string cor) => Resources[chave] = AppTemaService.Brush(cor);

            if (AppTemaService.TemaNeonAtivo())
            {
                return;
            }

            DefinirRecurso("CorFecharSetupTexto", "#FFFFFF");
            DefinirRecurso("CorFecharSetupHover", "#B91C1C");
            DefinirRecurso("CorNavSetupTexto", "#28545A");
            DefinirRecurso("CorNavSetupHover", "#C5E0DC");
            DefinirRecurso("CorNavSetupBordaHover", "#72AAA3");
            DefinirRecurso("CorCardSetupHoverBorda", "#F18420");
            DefinirRecurso("CorCardSetupHoverFundo", "#F8FAFC");
            DefinirRecurso("CorDestaqueSetup", "#F18420");
            DefinirRecurso("CorDescricaoSetup", "#475569");

            MolduraPrincipal.Background = AppTemaService.Brush("#F8FAFC");
            MolduraPrincipal.BorderBrush = AppTemaService.Brush("#CBD5E1");
            CabecalhoSetup.Background = AppTemaService.Brush("#0F766E");
            BarraLateralSetup.Background = AppTemaService.Gradient("#DCEDEA", "#C9E2DE");
            BarraLateralSetup.BorderBrush = AppTemaService.Brush("#82B5AF");
            lblTituloSetup.Foreground = AppTemaService.Brush("#FFFFFF");
            lblSubtituloSetup.Foreground = AppTemaService.Brush("#D1FAE5");
            BtnFecharSetup.Foreground = AppTemaService.Brush("#FFFFFF");
            BtnFecharSetup.Opacity = 1;

            txtIconeXmlSetup.Foreground = AppTemaService.Brush("#2563EB");
            txtIconeNcmSetup.Foreground = AppTemaService.Brush("#2563EB");
            txtIconeNuvemSetup.Foreground = AppTemaService.Brush("#F18420");

            // Only text whose Foreground is a solid brush of exactly one of the listed colors is
            // changed; any other color and any non-solid brush is left as it is.
            foreach (var texto in AppTemaService.EnumerarDescendentes<TextBlock>(this))
            {
                if (CorEh(texto.Foreground, "#7C3AED"))
                {
                    texto.Foreground = AppTemaService.Brush("#2563EB");
                }
                else if (CorEh(texto.Foreground, "#B9CBCD") ||
                         CorEh(texto.Foreground, "#D6DFE0") ||
                         CorEh(texto.Foreground, "#607472"))
                {
                    texto.Foreground = AppTemaService.Brush("#475569");
                }
            }

            foreach (var border in AppTemaService.EnumerarDescendentes<Border>(this))
            {
                if (CorEh(border.Background, "#F5F3FF"))
                {
                    border.Background = AppTemaService.Brush("#EFF6FF");
                }
            }

            foreach (var botao in AppTemaService.EnumerarDescendentes<Button>(this))
            {
                if (CorEh(botao.Background, "#128F7B"))
                {
                    botao.Background = AppTemaService.Brush("#2563EB");
                }
            }

            // Re-selects the panel that is already visible so AtualizarBotaoAba restyles the tab
            // buttons with the non-neon palette. The first visible panel in this order wins, and
            // if none of the first four is visible the choice falls through to "Backup".
            SelecionarAbaSetup(
                PainelSetupCadastros.Visibility == Visibility.Visible ? "Cadastros" :
                PainelSetupVendas.Visibility == Visibility.Visible ? "Vendas" :
                PainelSetupFiscal.Visibility == Visibility.Visible ? "Fiscal" :
                PainelSetupSistema.Visibility == Visibility.Visible ? "Sistema" : "Backup");
        }

        /// <summary>
        /// True only for a SolidColorBrush whose Color, alpha included, equals the parsed hex
        /// value; null, gradients and other brush types give false.
        /// </summary>
        private static bool CorEh(Brush? brush, string hexadecimal)
        {
            return brush is SolidColorBrush cor && cor.Color == AppTemaService.Brush(hexadecimal).Color;
        }

        /// <summary>
        /// Runs on a worker thread and returns everything in one record. It starts from defaults;
        /// any exception in the database block leaves bancoConectado false, while values read
        /// before the failure are kept. For example, if the config_fiscal query fails, the flags
        /// read from configuracoes stay, but both toggles remain disabled.
        /// </summary>
        private static DadosIniciaisSetup CarregarDadosIniciais()
        {
            var bancoConectado = false;
            var envioFiado = true;
            var permiteVendaSemEstoque = false;
            var tema = "ATUAL";
            // The locally saved mode, normalized, is both the default and the fallback handed to
            // NfceConfigService.LerModo.
            var modoEmissaoNfce = NfceConfigService.Normalizar(Properties.Settings.Default.ModoEmissaoNfce);
            var cnpj = string.Empty;
            var nomeLoja = "Cliente";
            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                // Runs before the SELECTs, so a failure here also leaves bancoConectado false and
                // the defaults in place.
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                modoEmissaoNfce = NfceConfigService.LerModo(conexao.con, modoEmissaoNfce);

                // The IFNULLs give the same defaults as the C# variables above: a NULL WhatsApp
                // flag counts as 1 (on), a NULL stock flag as 0, and a NULL or empty theme as
                // 'ATUAL'. When no row has id 1, the defaults stay.
                using (var cmdConfig = new MySqlCommand("""
                    SELECT IFNULL(enviar_fiado_whatsapp, 1),
                           IFNULL(permitir_venda_sem_estoque, 0),
                           IFNULL(NULLIF(tema_pdv, ''), 'ATUAL')
                    FROM configuracoes
                    WHERE id = 1
                    LIMIT 1
                    """, conexao.con))
                using (var reader = cmdConfig.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Convert.ToInt32 accepts whatever numeric type the column returns; only
                        // exactly 1 counts as true, so a stored 2 reads as off.
                        envioFiado = Convert.ToInt32(reader.GetValue(0)) == 1;
                        permiteVendaSemEstoque = Convert.ToInt32(reader.GetValue(1)) == 1;
                        tema = PdvTemaService.Normalizar(reader.GetString(2));
                    }
                }

                // Takes the config_fiscal row with the lowest id; an empty or NULL trade name
                // becomes 'Cliente' and a NULL CNPJ becomes an empty string.
                using (var cmd = new MySqlCommand("""
                    SELECT IFNULL(cnpj, ''), IFNULL(NULLIF(nome_fantasia, ''), 'Cliente')
                    FROM config_fiscal
                    ORDER BY id
                    LIMIT 1
                    """, conexao.con))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Keeps digits only: "12.345.678/0001-00" becomes "12345678000100". A CNPJ
                        // with no digits ends up empty, and the license refresh is then skipped.
                        cnpj = new string(reader.GetString(0).Where(char.IsDigit).ToArray());
                        nomeLoja = reader.GetString(1);
                    }
                }

                // Reached only after both queries have run without an exception.
                bancoConectado = true;
            }
            catch (Exception ex)
            {
                // The failure is only logged; the window still opens, showing the defaults and the
                // unavailable-database status.
                ErroTecnicoService.Registrar("FrmSetup.CarregarDadosIniciais", ex);
            }
            finally
            {
                conexao.FecharConexao();
            }

            // The backup check is independent of the database, so it still runs when the
            // connection failed; this default covers both a missing folder and a folder with no
            // matching files.
            var statusBackup = "● Nenhum backup automático encontrado";
            var corBackup = Color.FromRgb(217, 119, 6);
            try
            {
                var pastaPadrao = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelviniaGestor", "Backups");
                // Picks the newest file by LastWriteTime among those named Backup_Gestao_*.sql,
                // the same prefix BtnBackup_Click suggests as a default name. A manual backup
                // saved here under the suggested name therefore counts too.
                var ultimoBackup = Directory.Exists(pastaPadrao)
                    ? new DirectoryInfo(pastaPadrao).GetFiles("Backup_Gestao_*.sql").OrderByDescending(arquivo => arquivo.LastWriteTime).FirstOrDefault()
                    : null;
                if (ultimoBackup != null)
                {
                    // Formats the time as dd/MM/yyyy HH:mm in the file's local write time.
                    statusBackup = $"● Último backup: {ultimoBackup.LastWriteTime:dd/MM/yyyy HH:mm}";
                    corBackup = Color.FromRgb(5, 150, 105);
                }
            }
            catch
            {
                // Any exception from reading the folder, such as denied access, gives this status
                // instead of stopping the load.
                statusBackup = "● Não foi possível consultar os backups";
                corBackup = Color.FromRgb(220, 38, 38);
            }

            return new DadosIniciaisSetup(bancoConectado, envioFiado, permiteVendaSemEstoque, tema, modoEmissaoNfce, cnpj, nomeLoja, statusBackup, corBackup);
        }

        /// <summary>
        /// Immutable result handed from the worker thread to the UI thread; CnpjLicenca holds
        /// digits only and may be empty.
        /// </summary>
        private sealed record DadosIniciaisSetup(
            bool BancoConectado,
            bool EnvioFiadoWhatsApp,
            bool PermiteVendaSemEstoque,
            string Tema,
            string ModoEmissaoNfce,
            string CnpjLicenca,
            string NomeLoja,
            string StatusBackup,
            Color CorBackup);

        /// <summary>
        /// Returns at once for an empty CNPJ. Otherwise a progress text is shown, and
        /// AtualizarVisualModuloFiscal in the finally block overwrites it from the license flags
        /// whether the check succeeded or threw. Errors are only logged.
        /// </summary>
        private async Task AtualizarLicencaAoAbrirAsync(string cnpj, string nomeLoja)
        {
            if (string.IsNullOrWhiteSpace(cnpj))
            {
                return;
            }

            txtUltimaLicencaFiscal.Text = "Atualizando licença da empresa...";

            try
            {
                await LicencaManager.VerificarLicencaAsync(cnpj, nomeLoja);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmSetup.AtualizarLicencaAoAbrirAsync", ex);
            }
            finally
            {
                AtualizarVisualModuloFiscal();
            }
        }

        /// <summary>
        /// Caps the window size to the work area minus 16 pixels and centers it. Example: a
        /// 1366×728 work area, MinWidth 1000 and Width 1400 give MaxWidth 1350, Width 1350 and Left
        /// = 8. Math.Max keeps MaxWidth from dropping below MinWidth on small screens, and
        /// Math.Max(0, …) keeps the window from starting left of or above the work area.
        /// </summary>
        private void AjustarDimensoesParaTela()
        {
            var area = SystemParameters.WorkArea;
            MaxWidth = Math.Max(MinWidth, area.Width - 16);
            MaxHeight = Math.Max(MinHeight, area.Height - 16);
            Width = Math.Min(Width, MaxWidth);
            Height = Math.Min(Height, MaxHeight);
            Left = area.Left + Math.Max(0, (area.Width - Width) / 2);
            Top = area.Top + Math.Max(0, (area.Height - Height) / 2);
        }

        // --- NAVEGAÇÃO ---
        private void Sair_Click(object sender, RoutedEventArgs e) => Close();

        private void MinimizarSetup_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Toggles between Maximized and Normal; a minimized window goes to Maximized.
        /// </summary>
        private void MaximizarSetup_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>
        /// Returns early when the named button is not available; otherwise it swaps the two glyph
        /// characters and the tooltip to match the current state.
        /// </summary>
        private void AtualizarBotaoMaximizarSetup()
        {
            if (BtnMaximizarSetup == null)
            {
                return;
            }

            var maximizado = WindowState == WindowState.Maximized;
            BtnMaximizarSetup.Content = maximizado ? "\uE923" : "\uE922";
            BtnMaximizarSetup.ToolTip = maximizado ? "Restaurar" : "Maximizar";
        }

        /// <summary>
        /// Tab buttons carry the panel name in Tag; a sender without a string Tag is ignored.
        /// </summary>
        private void SetupTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button botao && botao.Tag is string aba)
            {
                SelecionarAbaSetup(aba);
            }
        }

        /// <summary>
        /// Shows exactly one panel when the name matches one of the five (ordinal, case-sensitive);
        /// an unknown name collapses all five panels and styles every tab button as unselected.
        /// </summary>
        private void SelecionarAbaSetup(string aba)
        {
            PainelSetupCadastros.Visibility = aba == "Cadastros" ? Visibility.Visible : Visibility.Collapsed;
            PainelSetupVendas.Visibility = aba == "Vendas" ? Visibility.Visible : Visibility.Collapsed;
            PainelSetupFiscal.Visibility = aba == "Fiscal" ? Visibility.Visible : Visibility.Collapsed;
            PainelSetupSistema.Visibility = aba == "Sistema" ? Visibility.Visible : Visibility.Collapsed;
            PainelSetupBackup.Visibility = aba == "Backup" ? Visibility.Visible : Visibility.Collapsed;

            AtualizarBotaoAba(BtnSetupCadastros, aba == "Cadastros");
            AtualizarBotaoAba(BtnSetupVendas, aba == "Vendas");
            AtualizarBotaoAba(BtnSetupFiscal, aba == "Fiscal");
            AtualizarBotaoAba(BtnSetupSistema, aba == "Sistema");
            AtualizarBotaoAba(BtnSetupBackup, aba == "Backup");
        }

        /// <summary>
        /// Picks the palette from the theme on each call. In the non-neon palette an unselected
        /// disabled button gets a dimmer text color than an enabled one. Every TextBlock inside the
        /// button is recolored too, so nested text with its own Foreground matches the button.
        /// </summary>
        private void AtualizarBotaoAba(Button botao, bool selecionado)
        {
            var neon = AppTemaService.TemaNeonAtivo();
            var fundoSelecionado = neon
                ? Color.FromRgb(241, 132, 32)
                : Color.FromRgb(219, 234, 254);
            var bordaSelecionada = neon
                ? Color.FromRgb(241, 132, 32)
                : Color.FromRgb(147, 197, 253);
            var texto = selecionado
                ? neon ? Color.FromRgb(15, 23, 42) : Color.FromRgb(29, 78, 216)
                : neon
                    ? Color.FromRgb(214, 223, 224)
                    : botao.IsEnabled ? Color.FromRgb(51, 65, 85) : Color.FromRgb(100, 116, 139);

            botao.Background = new SolidColorBrush(selecionado ? fundoSelecionado : Colors.Transparent);
            botao.BorderBrush = new SolidColorBrush(selecionado ? bordaSelecionada : Colors.Transparent);
            botao.BorderThickness = new Thickness(1);
            botao.Foreground = new SolidColorBrush(texto);
            foreach (var textBlock in AppTemaService.EnumerarDescendentes<TextBlock>(botao))
            {
                textBlock.Foreground = new SolidColorBrush(texto);
            }
            botao.FontWeight = selecionado ? FontWeights.Bold : FontWeights.SemiBold;
            botao.Opacity = 1;
            if (neon)
            {
                // Applied after the base colors, so whatever
                // AppTemaService.AplicarEstadoAcesoBotao sets in neon mode is layered on top of
                // them.
                AppTemaService.AplicarEstadoAcesoBotao(botao);
            }
        }

        /// <summary>
        /// Synchronous, UI-thread version of the status checks in CarregarDadosIniciais: it uses
        /// the shared connection and writes straight to the status texts.
        /// </summary>
        private void AtualizarStatusSistema()
        {
            try
            {
                con.AbrirConexao();
                // A round trip with SELECT 1 confirms the server answers, not only that the
                // connection opened.
                using (var cmd = new MySqlCommand("SELECT 1", con.con))
                {
                    cmd.ExecuteScalar();
                    txtStatusBanco.Text = "● Banco de dados conectado";
                    txtStatusBanco.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));
                }
            }
            catch
            {
                txtStatusBanco.Text = "● Banco de dados indisponível";
                txtStatusBanco.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            }
            finally
            {
                con.FecharConexao();
            }

            try
            {
                var pastaPadrao = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelviniaGestor", "Backups");
                var ultimoBackup = Directory.Exists(pastaPadrao)
                    ? new DirectoryInfo(pastaPadrao).GetFiles("Backup_Gestao_*.sql").OrderByDescending(arquivo => arquivo.LastWriteTime).FirstOrDefault()
                    : null;

                // Returning inside the try still leaves the folder check finished; this is the
                // case of a missing folder or no matching files.
                if (ultimoBackup == null)
                {
                    txtStatusUltimoBackup.Text = "● Nenhum backup automático encontrado";
                    txtStatusUltimoBackup.Foreground = new SolidColorBrush(Color.FromRgb(217, 119, 6));
                    return;
                }

                txtStatusUltimoBackup.Text = $"● Último backup: {ultimoBackup.LastWriteTime:dd/MM/yyyy HH:mm}";
                txtStatusUltimoBackup.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));
            }
            catch
            {
                txtStatusUltimoBackup.Text = "● Não foi possível consultar os backups";
                txtStatusUltimoBackup.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            }
        }

        /// <summary>
        /// Keeps one window per type: the first open window for which `is T` holds, which includes
        /// subclasses, is brought to the front. Otherwise a new one is prepared through
        /// App.PrepararJanelaAntesDeMostrar and shown non-modally with no Owner.
        /// </summary>
        private static void AbrirJanela<T>() where T : Window, new()
        {
            foreach (Window janela in Application.Current.Windows)
            {
                if (janela is T)
                {
                    App.TrazerJanelaParaFrente(janela);
                    return;
                }
            }

            var nova = new T();
            App.PrepararJanelaAntesDeMostrar(nova);
            nova.Show();
        }

        /// <summary>
        /// Opens nothing when PermissaoService.Exigir returns false.
        /// </summary>
        private static void AbrirJanela<T>(string permissao, string nomeAcao) where T : Window, new()
        {
            if (!PermissaoService.Exigir(permissao, nomeAcao))
            {
                return;
            }

            AbrirJanela<T>();
        }

        /// <summary>
        /// Modal and owned by this window, unlike AbrirJanela: each click creates a new instance
        /// and blocks this window until it closes.
        /// </summary>
        private void BtnValidadeLotes_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("estoque_baixo", "Consulta de lotes e validade"))
            {
                new FrmValidadeLotes { Owner = this }.ShowDialog();
            }
        }

        private void BtnEstoqueBaixo_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("estoque_baixo", "Relatório de estoque baixo"))
            {
                return;
            }

            new FrmFiltroEstoqueBaixo { Owner = this }.ShowDialog();
        }

        private void BtnDashboardOperador_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("dashboard_operador", "Dashboard do operador"))
            {
                return;
            }

            new FrmDashboardOperador
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog();
        }

        /// <summary>
        /// Users at level 2 or 3 pass without a prompt. Everyone else gets a modal password popup
        /// built in code, and the result is true only if the confirm handler validated the password
        /// at level 2. The lambdas write into acessoLiberado, which is read after ShowDialog
        /// returns, so Cancel, Escape or a rejected password all leave it false.
        /// </summary>
        private bool VerificarSenhaGerente()
        {
            if (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3) return true;

            bool acessoLiberado = false;

            // WPF requires WindowStyle.None when AllowsTransparency is true; the transparent
            // background lets the rounded Border and its shadow define the popup's visible shape.
            Window popupSenha = new Window
            {
                Width = 380,
                Height = 250,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            Border bdSenha = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(25),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.1, BlurRadius = 15, ShadowDepth = 3 }
            };

            StackPanel stackSenha = new StackPanel();
            stackSenha.Children.Add(new TextBlock { Text = "🔒 ACESSO RESTRITO", FontSize = 18, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 5) });
            stackSenha.Children.Add(new TextBlock { Text = "Digite a senha do Gerente para continuar:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20) });

            PasswordBox txtSenha = new PasswordBox
            {
                Height = 45,
                FontSize = 24,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderThickness = new Thickness(0)
            };
            stackSenha.Children.Add(txtSenha);

            UniformGrid uGrid = new UniformGrid { Columns = 2 };
            var btnCancelar = new Button
            {
                Content = "Cancelar",
                Height = 45,
                Background = Brushes.Transparent,
                Foreground = Brushes.Gray,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 5, 0),
                Cursor = Cursors.Hand
            };

            var btnConfirmar = new Button
            {
                Content = "AUTORIZAR",
                Height = 45,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = Cursors.Hand
            };

            // A template made only of a Border with rounded corners, whose Background is bound to
            // the button's, and a centered ContentPresenter. It replaces the default button
            // chrome, so the confirm button has no built-in hover or pressed visuals.
            var templateBaixa = new ControlTemplate(typeof(Button));
            var bordaTemplateBaixa = new FrameworkElementFactory(typeof(Border));
            bordaTemplateBaixa.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bordaTemplateBaixa.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var conteudoTemplateBaixa = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudoTemplateBaixa.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            conteudoTemplateBaixa.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            bordaTemplateBaixa.AppendChild(conteudoTemplateBaixa);
            templateBaixa.VisualTree = bordaTemplateBaixa;
            btnConfirmar.Template = templateBaixa;

            btnCancelar.Click += (s, ev) => popupSenha.Close();

            btnConfirmar.Click += (s, ev) =>
            {
                // Blank input is ignored with no message.
                if (string.IsNullOrWhiteSpace(txtSenha.Password)) return;
                try
                {
                    // Opens a new connection for each attempt instead of the shared field.
                    var conexao = new Conexao(); conexao.AbrirConexao();
                    if (UsuarioSenhaService.ValidarSenhaNivel(conexao.con, txtSenha.Password, 2, out _, out _))
                    {
                        acessoLiberado = true;
                        popupSenha.Close();
                    }
                    else
                    {
                        MensagemBox.Show("Acesso Negado!\nSenha incorreta ou usuário não possui privilégios de Gerente.", "Segurança", MessageBoxButton.OK, MessageBoxImage.Error);
                        // After a rejection the field is cleared and focused again, so the user
                        // can retry without closing the popup.
                        txtSenha.Clear();
                        txtSenha.Focus();
                    }
                    conexao.FecharConexao();
                }
                catch (Exception ex) { MensagemBox.Show("Erro ao validar senha: " + ex.Message); }
            };

            // The window handles keys for the whole popup: Escape closes it, and Enter raises
            // Click on the confirm button, so typing a password and pressing Enter follows the
            // same validation path as clicking.
            popupSenha.KeyDown += (s, ev) =>
            {
                if (ev.Key == Key.Escape) popupSenha.Close();
                if (ev.Key == Key.Enter) btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };

            uGrid.Children.Add(btnCancelar);
            uGrid.Children.Add(btnConfirmar);
            stackSenha.Children.Add(uGrid);
            bdSenha.Child = stackSenha;
            popupSenha.Content = bdSenha;

            // Focus is set once the popup has loaded so typing can start right away.
            popupSenha.Loaded += (s, ev) => txtSenha.Focus();
            popupSenha.ShowDialog();

            return acessoLiberado;
        }

        /// <summary>
        /// Each shortcut pairs a window type with a permission key and an action name; several
        /// share a key, for example config_empresa gates company settings, the scale settings and
        /// the remote manager.
        /// </summary>
        private void BtnUsuarios_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmUsuarios>("usuarios", "Usuários");
        private void BtnFuncionarios_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmFuncionario>("funcionarios", "Funcionários");
        private void BtnCargo_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmCargo>("cargos", "Cargos");
        private void BtnFiscal_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmConfigFiscal>("config_empresa", "Configuração da empresa");
        private void BtnTaxa_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmConfig>("taxas_cartao", "Taxas de cartão");
        private void BtnBalanca_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmConfigBalanca>("config_empresa", "Configuração de balança");
        /// <summary>
        /// The license check comes before the permission check, so a blocked module shows its
        /// warning without asking for permission.
        /// </summary>
        private void BtnNfeModelo55_Click(object sender, RoutedEventArgs e)
        {
            if (!LicencaManager.ModuloNfe55Liberado)
            {
                MensagemBox.Show("A NF-e modelo 55 não está liberada no pacote deste cliente.\n\nMarque a liberação no painel e clique em ATUALIZAR LICENÇA.", "NF-e modelo 55", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AbrirJanela<FrmNfeModelo55>("nfe_modelo_55", "NF-e modelo 55");
        }
        /// <summary>
        /// Opens FrmUltimasVendas as the single non-modal instance, while BtnUltimasVendas_Click
        /// opens the same form modally, as a new instance each time.
        /// </summary>
        private void BtnNfce_Click(object sender, RoutedEventArgs e)
        {
            if (!LicencaManager.ModuloFiscalLiberado)
            {
                MensagemBox.Show("A NFC-e modelo 65 não está liberada no pacote deste cliente.", "Cupom fiscal NFC-e", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            AbrirJanela<FrmUltimasVendas>("relatorio_vendas", "Cupons NFC-e e vendas");
        }
        private void BtnResumoFinanceiro_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmFluxoCaixa>("resumo_financeiro", "Resumo financeiro");
        private void BtnDesconto_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmConfigDesconto>("desconto_nivel", "Desconto por nível");
        private void BtnMovimento_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmMovimentacaoCaixa>("movimentacao_caixa", "Movimentação de caixa");

        /// <summary>
        /// The stored values must match the SelectedValue entries of the combos; a value with no
        /// match leaves that combo without a selection.
        /// </summary>
        private void CarregarPreferenciasImpressao()
        {
            var preferencias = PreferenciasImpressaoService.Obter();
            cmbModoCupom.SelectedValue = preferencias.ModoCupomNaoFiscal;
            cmbModoCupomFiscal.SelectedValue = preferencias.ModoCupomFiscal;
            chkPerguntarWhatsAppNfce.IsChecked = preferencias.PerguntarWhatsAppNfce;
        }

        private void BtnSalvarPreferenciasImpressao_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("config_empresa", "Configurar preferências dos cupons"))
            {
                return;
            }

            // Fallback values used when a combo has no selection.
            var modoNaoFiscal = cmbModoCupom.SelectedValue as string ?? "Perguntar";
            var modoFiscal = cmbModoCupomFiscal.SelectedValue as string ?? "NaoImprimir";

            try
            {
                // IsChecked != false treats an indeterminate (null) checkbox as checked.
                PreferenciasImpressaoService.Salvar(modoNaoFiscal, modoFiscal, chkPerguntarWhatsAppNfce.IsChecked != false);
                MensagemBox.Show("As preferências dos cupons foram salvas.", "Preferências dos cupons", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível salvar as preferências dos cupons.\n\n" + ex.Message, "Preferências dos cupons", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Synchronous reload of the WhatsApp setting through FiadoWhatsAppConfigService.
        /// </summary>
        private void CarregarEnvioFiadoWhatsApp()
        {
            AtualizarVisualEnvioFiadoWhatsApp(FiadoWhatsAppConfigService.EnvioAtivo());
        }

        /// <summary>
        /// Button text, Tag ("Ativo"/"Inativo"), background and status text all follow the single
        /// flag passed in.
        /// </summary>
        private void AtualizarVisualEnvioFiadoWhatsApp(bool envioAtivo)
        {
            if (envioAtivo)
            {
                BtnWhatsAppFiado.Content = "DESATIVAR ENVIO";
                BtnWhatsAppFiado.Tag = "Ativo";
                BtnWhatsAppFiado.Background = AppTemaService.Brush("#0F766E");
                txtStatusWhatsAppFiado.Text = "Ativo: vendas no fiado abrem o WhatsApp quando o cliente tem telefone cadastrado.";
                txtStatusWhatsAppFiado.Foreground = Brushes.DarkGreen;
                return;
            }

            BtnWhatsAppFiado.Content = "ATIVAR ENVIO";
            BtnWhatsAppFiado.Tag = "Inativo";
            BtnWhatsAppFiado.Background = AppTemaService.Brush("#94A3B8");
            txtStatusWhatsAppFiado.Text = "Desativado: o cupom do fiado continua sendo criado, mas o WhatsApp nao abre automaticamente.";
            txtStatusWhatsAppFiado.Foreground = Brushes.Firebrick;
        }

        private void BtnWhatsAppFiado_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("setup", "Alterar envio de fiado por WhatsApp"))
            {
                return;
            }

            // AlternarEnvio returns the new state, and the button, the log entry and the message
            // all use that returned value rather than the state the button showed before.
            var envioAtivo = FiadoWhatsAppConfigService.AlternarEnvio();
            AtualizarVisualEnvioFiadoWhatsApp(envioAtivo);
            LogService.Registrar(Sessao.NomeUsuario, "SETUP", envioAtivo
                ? "Ativou envio automatico do cupom de fiado por WhatsApp."
                : "Desativou envio automatico do cupom de fiado por WhatsApp.");
            MensagemBox.Show(envioAtivo
                ? "Envio de fiado por WhatsApp ATIVADO.\n\nAo vender fiado, o sistema abrira o WhatsApp se o cliente tiver telefone cadastrado."
                : "Envio de fiado por WhatsApp DESATIVADO.\n\nO cupom do fiado continua sendo criado e pode ser impresso, mas o WhatsApp nao abrira automaticamente.",
                "WhatsApp Fiado", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the theme through the shared connection; on any failure the combo falls back to
        /// ATUAL and a warning is shown.
        /// </summary>
        private void CarregarTemaPdv()
        {
            try
            {
                con.AbrirConexao();
                cmbTemaPdv.SelectedValue = PdvTemaService.LerTema(con.con);
            }
            catch (Exception ex)
            {
                cmbTemaPdv.SelectedValue = "ATUAL";
                MensagemBox.Show("Erro ao carregar tema do sistema: " + ex.Message, "Tema do Sistema", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void BtnSalvarTemaPdv_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("setup", "Alterar tema do sistema"))
            {
                return;
            }

            // A missing selection is saved as ATUAL.
            var tema = cmbTemaPdv.SelectedValue as string ?? "ATUAL";

            try
            {
                con.AbrirConexao();
                PdvTemaService.SalvarTema(con.con, tema);
                // Only the stored value changes here; this window keeps its current colors, and
                // the message asks the user to reopen the screens.
                MensagemBox.Show("Tema do sistema salvo com sucesso.\n\nFeche e abra as telas novamente para aplicar.", "Tema do Sistema", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar tema do sistema: " + ex.Message, "Tema do Sistema", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Sets the first fiscal state from the license flags known at construction and from the
        /// locally saved emission mode; FrmSetup_ContentRendered later replaces the mode with the
        /// shared database value.
        /// </summary>
        private void CarregarModuloFiscal()
        {
            chkModuloFiscalAtivo.IsChecked = LicencaManager.ModuloFiscalLiberado;
            chkModuloNfe55Ativo.IsChecked = LicencaManager.ModuloNfe55Liberado;

            var modo = NfceConfigService.Normalizar(Properties.Settings.Default.ModoEmissaoNfce);
            cmbModoEmissaoNfce.SelectedValue = modo;
            AtualizarVisualModuloFiscal();
        }

        /// <summary>
        /// AtualizarVisualModuloFiscal sets the checkbox back to the license flag, so a user click
        /// is undone at once and the checkbox only mirrors the license. Setting it to the same
        /// value raises no further change.
        /// </summary>
        private void chkModuloFiscalAtivo_CheckedChanged(object sender, RoutedEventArgs e)
        {
            AtualizarVisualModuloFiscal();
        }

        /// <summary>
        /// All fiscal controls follow two license flags. Example: NFC-e blocked and NF-e 55
        /// released disables the NFC-e mode, coupon and WhatsApp controls and hides the NFC-e
        /// shortcut, but shows the NF-e 55 and SEFAZ shortcuts, since SEFAZ needs either flag. The
        /// summary then reads "NFC-e: bloqueada | NF-e 55: liberada.".
        /// </summary>
        private void AtualizarVisualModuloFiscal()
        {
            var liberado = LicencaManager.ModuloFiscalLiberado;
            var nfe55Liberada = LicencaManager.ModuloNfe55Liberado;
            chkModuloFiscalAtivo.IsChecked = liberado;
            chkModuloNfe55Ativo.IsChecked = nfe55Liberada;
            cmbModoEmissaoNfce.IsEnabled = liberado;
            cmbModoCupomFiscal.IsEnabled = liberado;
            chkPerguntarWhatsAppNfce.IsEnabled = liberado;
            txtStatusModuloFiscal.Text = liberado
                ? "Liberado pela licenca: este pacote pode emitir NFC-e."
                : "Bloqueado pela licenca: este pacote nao possui NFC-e.";
            txtStatusModuloFiscal.Foreground = liberado ? Brushes.DarkGreen : Brushes.Firebrick;
            txtStatusModuloNfe55.Text = nfe55Liberada
                ? "Liberada pela licença: este pacote pode emitir NF-e 55."
                : "Bloqueada pela licença: este pacote não possui NF-e 55.";
            txtStatusModuloNfe55.Foreground = nfe55Liberada ? Brushes.DarkGreen : Brushes.Firebrick;
            btnAtalhoNfce.Visibility = liberado ? Visibility.Visible : Visibility.Collapsed;
            btnAtalhoNfe55.Visibility = nfe55Liberada ? Visibility.Visible : Visibility.Collapsed;
            btnAtalhoSincronizarSefaz.Visibility = liberado || nfe55Liberada ? Visibility.Visible : Visibility.Collapsed;
            txtUltimaLicencaFiscal.Text = $"NFC-e: {(liberado ? "liberada" : "bloqueada")} | NF-e 55: {(nfe55Liberada ? "liberada" : "bloqueada")}.";
        }

        private void BtnSalvarModuloFiscal_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("config_empresa", "Configurar modulo fiscal"))
            {
                return;
            }

            // NfceConfigService.Normalizar handles whatever the combo holds, including null when
            // nothing is selected.
            var modo = NfceConfigService.Normalizar(cmbModoEmissaoNfce.SelectedValue as string);

            try
            {
                con.AbrirConexao();
                // The shared database value is written first; the local setting, which
                // CarregarDadosIniciais uses as its fallback, is saved only if the database write
                // succeeded.
                NfceConfigService.SalvarModo(con.con, modo);
                Properties.Settings.Default.ModoEmissaoNfce = modo;
                Properties.Settings.Default.Save();
                AtualizarVisualModuloFiscal();

                MensagemBox.Show("Preferencia de emissao NFC-e salva para todos os computadores.\n\nA liberacao do modulo fiscal depende do pacote/licenca do cliente.", "Modulo Fiscal", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Nao foi possivel salvar a preferencia compartilhada de NFC-e.\n\n" + ex.Message, "Modulo Fiscal", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// The button is disabled for the whole run and re-enabled in finally. The CNPJ query here
        /// has no ORDER BY and reads raw columns: a NULL nome_fantasia arrives as DBNull, whose
        /// ToString is empty, so nomeLoja becomes empty rather than staying "Cliente".
        /// </summary>
        private async void BtnAtualizarLicenca_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("config_empresa", "Atualizar licenca"))
            {
                return;
            }

            try
            {
                if (sender is Button botaoLicenca) botaoLicenca.IsEnabled = false;

                var cnpj = string.Empty;
                var nomeLoja = "Cliente";

                con.AbrirConexao();
                using (var cmd = new MySqlCommand("SELECT cnpj, nome_fantasia FROM config_fiscal LIMIT 1", con.con))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        cnpj = new string((reader["cnpj"]?.ToString() ?? string.Empty).Where(char.IsDigit).ToArray());
                        nomeLoja = reader["nome_fantasia"]?.ToString() ?? nomeLoja;
                    }
                }
                // Closed before the license call is awaited, so the shared connection is not held
                // open during the network wait; finally closes it again on every path.
                con.FecharConexao();

                // Without CNPJ digits the license query is not attempted, and a warning explains
                // why.
                if (string.IsNullOrWhiteSpace(cnpj))
                {
                    MensagemBox.Show("CNPJ da empresa nao encontrado em Configuracao Fiscal.\n\nSem CNPJ, o sistema nao consegue consultar o pacote fiscal do cliente.", "Licenca", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                await LicencaManager.VerificarLicencaAsync(cnpj, nomeLoja);
                AtualizarVisualModuloFiscal();
                // The message reports the flags as LicencaManager holds them after the check, not
                // the earlier screen state.
                MensagemBox.Show("Consulta concluida.\n\nNFC-e: " + (LicencaManager.ModuloFiscalLiberado ? "Liberada" : "Bloqueada") + "\nNF-e 55: " + (LicencaManager.ModuloNfe55Liberado ? "Liberada" : "Bloqueada"), "Licenca", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao atualizar licenca: " + ex.Message, "Licenca", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
                if (sender is Button botaoLicenca) botaoLicenca.IsEnabled = true;
            }
        }

        /// <summary>
        /// Synchronous reload of the stock mode through EstoqueConfigService.
        /// </summary>
        private void CarregarModoEstoque()
        {
            AtualizarVisualModoEstoque(EstoqueConfigService.PermiteVendaSemEstoque());
        }

        /// <summary>
        /// Button text, Tag ("Ativo"/"Inativo"), background and status text all follow the single
        /// flag passed in.
        /// </summary>
        private void AtualizarVisualModoEstoque(bool vendaSemEstoqueLiberada)
        {
            if (vendaSemEstoqueLiberada)
            {
                BtnTravaEstoque.Content = "🔓 VENDER SEM ESTOQUE";
                BtnTravaEstoque.Tag = "Ativo";
                BtnTravaEstoque.Background = AppTemaService.Brush("#0F766E");
                txtStatusEstoque.Text = "Liberado: o PDV permite vender mesmo que o estoque fique negativo.";
                txtStatusEstoque.Foreground = Brushes.DarkOrange;
                return;
            }

            BtnTravaEstoque.Content = "🔒 ESTOQUE TRAVADO";
            BtnTravaEstoque.Tag = "Inativo";
            BtnTravaEstoque.Background = AppTemaService.Brush("#94A3B8");
            txtStatusEstoque.Text = "Travado: o PDV impede a venda quando não há estoque suficiente.";
            txtStatusEstoque.Foreground = Brushes.Firebrick;
        }

        private void BtnTravaEstoque_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("controle_estoque", "Travar/liberar venda sem estoque"))
            {
                return;
            }

            // The confirmation text depends on the current value read fresh from the service, not
            // on what the button shows.
            var permiteAtual = EstoqueConfigService.PermiteVendaSemEstoque();
            var confirmar = MensagemBox.Show(
                permiteAtual
                    ? "Deseja TRAVAR o estoque?\n\nCom o estoque travado, o PDV bloqueará venda acima do saldo disponível."
                    : "Deseja LIBERAR venda sem estoque?\n\nCom esta opção liberada, o PDV permitirá vender e o produto poderá ficar com estoque negativo.",
                "Controle de Estoque",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmar != MessageBoxResult.Yes)
            {
                return;
            }

            // AlternarVendaSemEstoque returns the new value, which drives the button, the log
            // entry and the message.
            var novoValor = EstoqueConfigService.AlternarVendaSemEstoque();
            AtualizarVisualModoEstoque(novoValor);
            LogService.Registrar(Sessao.NomeUsuario, "ESTOQUE", novoValor
                ? "Liberou venda sem estoque pelo Painel de Controle."
                : "Travou venda sem estoque pelo Painel de Controle.");
            MensagemBox.Show(
                novoValor
                    ? "Venda sem estoque LIBERADA.\n\nO PDV agora pode deixar produto com estoque negativo."
                    : "Estoque TRAVADO.\n\nO PDV voltará a bloquear venda acima do saldo disponível.",
                "Controle de Estoque",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the per-terminal preference each time, so the label always states the action the
        /// next click will take.
        /// </summary>
        private void AtualizarBotaoAvisoGaveta()
        {
            btnAvisoGaveta.Content = PreferenciasImpressaoService.Obter().OcultarAvisoGaveta
                ? "Reativar aviso neste terminal"
                : "Desativar aviso neste terminal";
        }

        private void BtnAvisoGaveta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Flips the stored flag by saving the inverse of its current value, then refreshes
                // the label from storage.
                PreferenciasImpressaoService.SalvarAvisoGaveta(!PreferenciasImpressaoService.Obter().OcultarAvisoGaveta);
                AtualizarBotaoAvisoGaveta();
            }
            catch (Exception ex)
            {
                // A failure is logged with this context name and the user gets a short message;
                // the label is left unchanged.
                ErroTecnicoService.Registrar("FrmSetup.SalvarAvisoGaveta", ex);
                MensagemBox.Show("Não foi possível salvar a preferência de aviso da gaveta.");
            }
        }

        /// <summary>
        /// Two gates come before the drawer command: the permission check, then a Yes/No
        /// confirmation. Only success is logged; on failure the detail returned by
        /// TentarAbrirGaveta is added to the message.
        /// </summary>
        private void BtnAbrirGaveta_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("abrir_gaveta", "Abrir gaveta"))
            {
                return;
            }

            var confirmar = MensagemBox.Show(
                "Abrir a gaveta agora?",
                "Abrir gaveta",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmar != MessageBoxResult.Yes)
            {
                return;
            }

            if (ThermalPrintHelper.TentarAbrirGaveta(out var detalhe))
            {
                LogService.Registrar(Sessao.NomeUsuario, "GAVETA", "Abertura manual da gaveta pelo Painel de Controle.");
                MensagemBox.Show("Comando enviado para a gaveta.", "Gaveta", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MensagemBox.Show(
                "Nao foi possivel abrir a gaveta.\n\nVerifique se a impressora termica esta ligada, instalada e configurada em Configuracao Fiscal.\n\nDetalhe: " + detalhe,
                "Gaveta",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Single-instance shortcuts through AbrirJanela, each gated by its own permission key.
        /// </summary>
        private void BtnFechamento_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmFechamentoCaixa>("fechar_caixa", "Fechamento de caixa");

        private void BtnHistoricoFechamento_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmHistoricoFechamentos>("historico_fechamento", "Histórico de fechamento");

        private void BtnConciliacaoCartao_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmConciliacaoCartao>("conciliar_cartao", "Conciliar cartão");

        private void BtnFechamentoFiscal_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmFechamentoMensalFiscal>("fechamento_fiscal", "Fechamento NFC-e");

        /// <summary>
        /// The fiscal area is the one shortcut here opened without a permission check.
        /// </summary>
        private void BtnAreaFiscal_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmAreaFiscal>();

        private void BtnNotaFiscal_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmImportarXml>("importar_xml", "Importar XML");

        private void BtnAuditoria_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmAuditoria>("auditoria", "Auditoria");

        private void BtnRede_Click(object sender, RoutedEventArgs e)
        {
            // Modal, because FrmConfigRede closes itself through DialogResult after saving.
            if (PermissaoService.Exigir("config_rede", "Configuração de rede"))
                new FrmConfigRede { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        private void BtnGestorRemoto_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmGestorRemoto>("config_empresa", "Gestor Online");

        private void BtnPedidosOnline_Click(object sender, RoutedEventArgs e) => AbrirJanela<FrmComprasPortal>("produtos", "Pedidos Online");

        /// <summary>
        /// A double-click toggles maximize through the same handler as the button; a single press
        /// drags the window only while it is in the Normal state.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    MaximizarSetup_Click(sender, new RoutedEventArgs());
                }
                else if (WindowState == WindowState.Normal)
                {
                    DragMove();
                }
            }
        }

        /// <summary>
        /// Finds the database client for restore (false) or the dump tool (true). Each Program
        /// Files folder whose name starts with MariaDB is tried in the order GetDirectories
        /// returns, preferring the mariadb-named executable over the mysql-named one in its bin
        /// folder. A fixed fallback path is checked last with the mysql name only, and if nothing
        /// exists an exception is thrown, which the callers show as an error.
        /// </summary>
        private string DescobrirCaminhoMotor(bool isBackup)
        {
            string execPrincipal = isBackup ? "mariadb-dump.exe" : "mariadb.exe";
            string execAntigo = isBackup ? "mysqldump.exe" : "mysql.exe";

            string baseProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            if (Directory.Exists(baseProgramFiles))
            {
                var diretoriosMariaDB = Directory.GetDirectories(baseProgramFiles, "MariaDB*");
                foreach (var dir in diretoriosMariaDB)
                {
                    string caminhoPrincipal = Path.Combine(dir, "bin", execPrincipal);
                    string caminhoAntigo = Path.Combine(dir, "bin", execAntigo);

                    if (File.Exists(caminhoPrincipal)) return caminhoPrincipal;
                    if (File.Exists(caminhoAntigo)) return caminhoAntigo;
                }
            }

            string xampp = @"C:\xampp\mysql\bin\" + execAntigo;
            if (File.Exists(xampp)) return xampp;

            throw new Exception("O motor do MariaDB não foi encontrado no sistema.\nVerifique se o banco de dados foi instalado corretamente.");
        }

        /// <summary>
        /// The suggested name, Backup_Gestao_ plus the time as dd-MM-yyyy_HH-mm, matches the
        /// pattern that CarregarDadosIniciais searches for the last-backup status.
        /// </summary>
        private void BtnBackup_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("backup", "Gerar backup"))
            {
                return;
            }

            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Arquivo de Banco de Dados (*.sql)|*.sql",
                Title = "Salvar Backup do Sistema",
                FileName = "Backup_Gestao_" + DateTime.Now.ToString("dd-MM-yyyy_HH-mm") + ".sql"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // A failed result is turned into an exception so the single catch both resets
                    // the wait cursor and shows the error.
                    var resultado = BackupService.GerarBackupArquivo(saveFileDialog.FileName);
                    if (!resultado.Sucesso)
                    {
                        throw new Exception(resultado.Erro);
                    }

                    Mouse.OverrideCursor = null;
                    // The status is set to the current time directly instead of scanning the
                    // backup folder again.
                    txtStatusUltimoBackup.Text = $"● Backup gerado agora: {DateTime.Now:dd/MM/yyyy HH:mm}";
                    txtStatusUltimoBackup.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));
                    MensagemBox.Show("Backup realizado com SUCESSO!\n\nArquivo salvo em:\n" + saveFileDialog.FileName, "Backup Finalizado", MessageBoxButton.OK, MessageBoxImage.None);
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MensagemBox.Show("Falha no Backup:\n" + ex.Message, "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Order: permission, confirmation, file choice, then the restore itself. Server, port and
        /// database come from the shared connection's connection string; the client runs as the
        /// root user, the file is streamed into its standard input, and a nonzero exit becomes an
        /// exception carrying its error output. Only after that the application user is recreated
        /// and the program restarted.
        /// </summary>
        private void btnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("restaurar_backup", "Restaurar backup"))
            {
                return;
            }

            var confirmar = MensagemBox.Show("ATENÇÃO: A restauração irá substituir todos os dados atuais pelo arquivo selecionado.\n\nO sistema será fechado e reiniciado após o processo.\n\nDeseja continuar?", "⚠️ Alerta Crítico", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirmar != MessageBoxResult.Yes) return;

            OpenFileDialog openFileDialog = new OpenFileDialog { Filter = "Arquivo de Banco de Dados (*.sql)|*.sql", Title = "Selecione o Backup para Restaurar" };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    var builderRestore = new MySqlConnectionStringBuilder(con.con.ConnectionString);
                    // An empty server falls back to localhost and a port of 0 to 3306.
                    string server = string.IsNullOrEmpty(builderRestore.Server) ? "localhost" : builderRestore.Server;
                    uint port = builderRestore.Port == 0 ? 3306u : builderRestore.Port;
                    // Passed as the last positional argument, so the client runs the file's
                    // statements against this database.
                    string db = builderRestore.Database;

                    string exeRestore = DescobrirCaminhoMotor(false);
                    string user = Conexao.UsuarioRoot;
                    string pass = Conexao.SenhaRoot;

                    var startInfoRestore = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exeRestore,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardInput = true,
                        RedirectStandardError = true,
                        StandardErrorEncoding = System.Text.Encoding.UTF8
                    };
                    startInfoRestore.ArgumentList.Add("-h");
                    startInfoRestore.ArgumentList.Add(server);
                    startInfoRestore.ArgumentList.Add("-P");
                    startInfoRestore.ArgumentList.Add(port.ToString());
                    startInfoRestore.ArgumentList.Add("-u");
                    startInfoRestore.ArgumentList.Add(user);
                    startInfoRestore.ArgumentList.Add(db);
                    // The client reads its password from the MYSQL_PWD environment variable, so it
                    // does not appear in the argument list.
                    startInfoRestore.EnvironmentVariables["MYSQL_PWD"] = pass;

                    using (var process = System.Diagnostics.Process.Start(startInfoRestore)!)
                    {
                        try
                        {
                            // The file's bytes are copied as they are; closing standard input
                            // marks the end of the script so the client can finish.
                            using (var arquivo = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read))
                            {
                                arquivo.CopyTo(process.StandardInput.BaseStream);
                                process.StandardInput.Close();
                            }
                        }
                        catch (IOException)
                        {
                            // A client that is still running is waiting for input that will not
                            // arrive, so it is stopped and the read error is reported.
                            if (!process.HasExited)
                            {
                                process.Kill();
                                throw;
                            }
                        }

                        // The error output is read to its end before WaitForExit, so the text is
                        // complete when the exit code is checked.
                        string erroRestore = process.StandardError.ReadToEnd();
                        process.WaitForExit();

                        if (process.ExitCode != 0)
                        {
                            throw new Exception($"O banco recusou o arquivo.\nMotivo:\n{erroRestore}");
                        }
                    }

                    // Runs only after a zero exit code; if it throws, the message says the import
                    // succeeded but the user setup did not, and no restart happens.
                    GarantirUsuarioAplicacaoAposRestauracao(server, port);

                    Mouse.OverrideCursor = null;
                    MensagemBox.Show("Restauração concluída com SUCESSO!\n\nO sistema será reiniciado agora.", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                    ReiniciarSistemaAposRestauracao();
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MensagemBox.Show("Falha na Restauração:\n" + ex.Message, "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Runs the client once with -e and the statements below as the root user. CREATE USER IF
        /// NOT EXISTS lets it run after any restore without failing on an existing user, and the
        /// grants name the pdv schema directly, regardless of the database in the connection
        /// string.
        /// </summary>
        private void GarantirUsuarioAplicacaoAposRestauracao(string server, uint port)
        {
            string exeRestore = DescobrirCaminhoMotor(false);
            // A const interpolated string, which compiles only while Conexao.SenhaAplicacao is
            // itself a const string.
            const string sqlPerfilAplicacao = $"""
CREATE USER IF NOT EXISTS 'pdv_app'@'%' IDENTIFIED BY '{Conexao.SenhaAplicacao}';
CREATE USER IF NOT EXISTS 'pdv_app'@'localhost' IDENTIFIED BY '{Conexao.SenhaAplicacao}';
GRANT SELECT, INSERT, UPDATE, DELETE, CREATE, ALTER, INDEX, REFERENCES, EXECUTE, TRIGGER, LOCK TABLES, SHOW VIEW ON pdv.* TO 'pdv_app'@'%';
GRANT SELECT, INSERT, UPDATE, DELETE, CREATE, ALTER, INDEX, REFERENCES, EXECUTE, TRIGGER, LOCK TABLES, SHOW VIEW ON pdv.* TO 'pdv_app'@'localhost';
FLUSH PRIVILEGES;
""";

            var startInfoPerfil = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exeRestore,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            startInfoPerfil.ArgumentList.Add("-h");
            startInfoPerfil.ArgumentList.Add(server);
            startInfoPerfil.ArgumentList.Add("-P");
            startInfoPerfil.ArgumentList.Add(port.ToString());
            startInfoPerfil.ArgumentList.Add("-u");
            startInfoPerfil.ArgumentList.Add(Conexao.UsuarioRoot);
            startInfoPerfil.ArgumentList.Add("-e");
            // Line breaks become spaces so the statements travel as one argument; the semicolons
            // still separate them.
            startInfoPerfil.ArgumentList.Add(sqlPerfilAplicacao.Replace("\r", " ").Replace("\n", " "));
            startInfoPerfil.EnvironmentVariables["MYSQL_PWD"] = Conexao.SenhaRoot;

            using var processPerfil = System.Diagnostics.Process.Start(startInfoPerfil)!;
            string erroPerfil = processPerfil.StandardError.ReadToEnd();
            processPerfil.WaitForExit();

            if (processPerfil.ExitCode != 0)
            {
                throw new Exception($"O backup foi importado, mas o usuario do sistema nao foi reconfigurado.\nMotivo:\n{erroPerfil}");
            }
        }

        /// <summary>
        /// Marks the session as a forced shutdown before closing. When the executable path is
        /// known, cmd first pings the loopback address twice, about a one-second pause, and then
        /// starts the program again, so the current process can exit first. When the path is
        /// unknown, the application just shuts down.
        /// </summary>
        private static void ReiniciarSistemaAposRestauracao()
        {
            var executavel = Process.GetCurrentProcess().MainModule?.FileName;

            Sessao.EncerramentoForcado = true;

            if (!string.IsNullOrWhiteSpace(executavel))
            {
                var comando = $"/c ping 127.0.0.1 -n 2 > nul && start \"\" \"{executavel}\"";
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = comando,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Imports NCM codes from a semicolon-separated file in one transaction. Lines with fewer
        /// than two columns are skipped, and the code is left-padded with zeros to 8 characters:
        /// "1012100" becomes "01012100", while longer codes are kept as they are. INSERT IGNORE
        /// skips duplicates, but contador counts every line sent, so a duplicate is still counted.
        /// </summary>
        private void btnImportarCSV_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("importar_ncm", "Importar NCM")) return;

            OpenFileDialog openFileDialog = new OpenFileDialog { Filter = "Arquivos CSV (*.csv)|*.csv", Title = "Selecione o arquivo de NCMs" };

            if (openFileDialog.ShowDialog() == true)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    con.AbrirConexao();
                    // ReadLines reads the file lazily while the loop runs, so a read error
                    // part-way through reaches the catch before Commit, and nothing from this
                    // import is committed.
                    var linhas = File.ReadLines(openFileDialog.FileName, System.Text.Encoding.UTF8);
                    int contador = 0;

                    using (var transaction = con.con.BeginTransaction())
                    using (var cmdCsv = new MySqlCommand("INSERT IGNORE INTO ncms (codigo, descricao) VALUES (@c, @d)", con.con, transaction))
                    {
                        // The parameters are created once and only their values change per line.
                        cmdCsv.Parameters.Add("@c", MySqlDbType.VarChar);
                        cmdCsv.Parameters.Add("@d", MySqlDbType.VarChar);

                        foreach (var l in linhas)
                        {
                            var col = l.Split(';');
                            if (col.Length >= 2)
                            {
                                cmdCsv.Parameters["@c"].Value = col[0].Trim().PadLeft(8, '0');
                                cmdCsv.Parameters["@d"].Value = col[1].Trim();
                                cmdCsv.ExecuteNonQuery();
                                contador++;
                            }
                        }

                        transaction.Commit();
                    }

                    Mouse.OverrideCursor = null;
                    MensagemBox.Show($"Importação concluída: {contador} NCMs registrados!", "📦 Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                }
                catch (Exception ex)
                {
                    Mouse.OverrideCursor = null;
                    MensagemBox.Show("Erro ao importar CSV: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally { con.FecharConexao(); }
            }
        }

        private void BtnUltimasVendas_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("relatorio_vendas", "Últimas vendas"))
            {
                return;
            }

            try
            {
                // Modal, and opened as a new instance each time, with its own catch so a failure
                // while opening is shown instead of propagating.
                new FrmUltimasVendas
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.ShowDialog();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao abrir a tela de vendas: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImportarXmlNuvem_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("alimentar_nuvem", "Alimentar nuvem"))
            {
                return;
            }

            // Modal and owned by this window after the permission check.
            new FrmImportarXmlMassa { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The button is disabled and the wait cursor shown while the offline notes are sent; both
        /// are restored in finally, whether or not the call threw. A new NfceService is created for
        /// each click, and only exceptions thrown by it are reported here.
        /// </summary>
        private async void btnSincronizarSefaz_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("sincronizar_sefaz", "Sincronizar SEFAZ"))
            {
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                if (sender is Button botaoSefaz)
                {
                    botaoSefaz.IsEnabled = false;
                }

                NfceService nfceService = new NfceService();

                await nfceService.TransmitirNotasOfflineAsync();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao iniciar a sincronização: " + ex.Message, "Erro de Sistema", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                if (sender is Button botaoSefaz)
                {
                    botaoSefaz.IsEnabled = true;
                }
            }
        }
    }
}
