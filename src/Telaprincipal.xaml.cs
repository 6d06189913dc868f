using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LiveCharts.Wpf;
using LiveCharts;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class TelaPrincipal : Window
    {
        /// <summary>
        /// Opens FrmSobre as a modal dialog owned by this window, so the main window takes no input
        /// until the dialog closes.
        /// </summary>
        private void AreaLogo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            FrmSobre janelaSobre = new FrmSobre();
            janelaSobre.Owner = this;
            janelaSobre.ShowDialog();
        }

        /// <summary>
        /// Shortens currency labels for the Y axis. The threshold test uses the absolute value, so
        /// negative values keep their sign. The divided value is formatted with 0.# and the current
        /// culture's decimal separator. Under pt-BR, 2500 becomes 2.5 and reads R$ 2,5 mil, 1240000
        /// becomes 1.24 and is written R$ 1,2 mi, and 850.4 falls through to N0 as R$ 850.
        /// </summary>
        private static string FormatarValorEixo(double valor)
        {
            double valorAbsoluto = Math.Abs(valor);
            if (valorAbsoluto >= 1000000) return "R$ " + (valor / 1000000).ToString("0.#") + " mi";
            if (valorAbsoluto >= 1000) return "R$ " + (valor / 1000).ToString("0.#") + " mil";
            return "R$ " + valor.ToString("N0");
        }

        /// <summary>
        /// This shared Conexao is opened and closed in turn by each dashboard loader on the UI
        /// thread. The heartbeat, the permission refresh and logout open secondary connections
        /// through CriarConexaoSecundaria instead. The company-name query builds its own Conexao,
        /// because it runs on a worker thread.
        /// </summary>
        Conexao con = new Conexao();
        DispatcherTimer timerRelogio = new DispatcherTimer();
        DispatcherTimer timerSessao = new DispatcherTimer();
        DispatcherTimer timerGestorRemoto = new DispatcherTimer();
        DispatcherTimer timerIbpt = new DispatcherTimer();
        DispatcherTimer timerContingenciaNfce = new DispatcherTimer();
        /// <summary>
        /// True while an NFC-e contingency transmission is in flight, so a 30-second tick that
        /// arrives during a slow await returns at once instead of starting a second transmission.
        /// </summary>
        bool sincronizandoContingenciaNfce;
        /// <summary>
        /// Closing state: true from the confirmed exit until the bounded server sync ends. Any
        /// Close attempt during that window is cancelled.
        /// </summary>
        bool encerramentoSincronizando;
        /// <summary>
        /// Set once the exit sync has ended, whether it succeeded, failed or timed out. The next
        /// Closing event then goes straight to the final shutdown steps.
        /// </summary>
        bool encerramentoSincronizado;
        /// <summary>
        /// Makes FinalizarEncerramentoConfirmado run its backup, logout and Shutdown sequence at
        /// most once, even if Closing fires again.
        /// </summary>
        bool encerramentoFinalizado;
        /// <summary>
        /// True from the moment a dashboard refresh is queued until it finishes. Requests that
        /// arrive in between are dropped, not queued.
        /// </summary>
        bool dashboardAtualizando;
        /// <summary>
        /// Set by the theme method and read later by the loaders and the LoadingRow handlers to
        /// choose colors, so the theme must be applied before the first dashboard load.
        /// </summary>
        bool temaNeon;
        /// <summary>
        /// Remembers the menu button that was last focused or triggered, so Escape can bring focus
        /// back to it.
        /// </summary>
        Button ultimoBotaoMenuFocado;

        /// <summary>
        /// This machine's name, trimmed. It identifies this PC in the session control rows for
        /// heartbeat, login and logout.
        /// </summary>
        string minhaMaquina = Environment.MachineName.Trim();
        /// <summary>
        /// Set only by ForcarDeslogar. Loaded, the permission refresh and the NFC-e sync check it
        /// and return early, and Closing lets the window close without prompts once it is set.
        /// </summary>
        bool isDeslogando = false;
        /// <summary>
        /// Holds one of the keys matched by AplicarFiltroContasPainel; TODAS and any unknown value
        /// clear the row filter.
        /// </summary>
        private string filtroContasPainel = "TODAS";
        private string filtroEstoquePainel = "TODOS";
        /// <summary>
        /// Month key (yyyy-MM) of the last successful salary generation. It starts empty, so the
        /// first dashboard refresh always tries the generation.
        /// </summary>
        private string competenciaSalariosGerada = string.Empty;

        // Formatação dos valores do eixo do gráfico de faturamento.
        public Func<double, string> FormatoReais { get; set; } = FormatarValorEixo;

        /// <summary>
        /// InitializeComponent must run first, because the theme code writes to named XAML
        /// elements. The clock, heartbeat, remote and IBPT timers start right away. The contingency
        /// timer only gets its interval and handler here. Loaded, closing, activation and the
        /// static refresh event are wired last.
        /// </summary>
        public TelaPrincipal()
        {
            InitializeComponent();
            // Keeps the maximize button's glyph and tooltip in step with the window state,
            // including state changes the button did not cause, such as the neon theme opening
            // maximized.
            StateChanged += (_, _) => AtualizarBotaoMaximizarJanela();
            // Makes this window the binding source, so XAML bindings such as the chart axis
            // formatter resolve to its public properties.
            this.DataContext = this;
            AplicarTemaPrincipalConfigurado();

            timerRelogio.Interval = TimeSpan.FromSeconds(1);
            timerRelogio.Tick += TimerRelogio_Tick;
            timerRelogio.Start();

            timerSessao.Interval = TimeSpan.FromSeconds(15); // MULTIUSUÁRIO: mantém o vínculo deste PC com o banco
            timerSessao.Tick += TimerSessao_Tick;
            timerSessao.Start();

            timerGestorRemoto.Interval = TimeSpan.FromMinutes(1);
            // The handler awaits a method that catches and logs its own exceptions, so a failed
            // remote check does not escape the timer's async lambda.
            timerGestorRemoto.Tick += async (_, _) => await SincronizarGestorRemotoAsync();
            timerGestorRemoto.Start();

            timerIbpt.Interval = TimeSpan.FromMinutes(30);
            timerIbpt.Tick += async (_, _) => await IbptSincronizacaoAutomaticaService.ExecutarSeNecessarioAsync();
            timerIbpt.Start();

            // The interval and handler are set here, but the timer is started in
            // TelaPrincipal_Loaded, so no transmission happens before the window is loaded.
            timerContingenciaNfce.Interval = TimeSpan.FromSeconds(30);
            timerContingenciaNfce.Tick += async (_, _) => await SincronizarContingenciaNfceAsync();

            Loaded += TelaPrincipal_Loaded;
            Closing += FrmPrincipal_Closing;
            Closed += TelaPrincipal_Closed;
            Activated += TelaPrincipal_Activated;
            // Static event subscription. TelaPrincipal_Closed removes it, so a closed window is
            // not kept alive by the service or refreshed after it closes.
            DashboardAtualizacaoService.AtualizacaoSolicitada += DashboardAtualizacaoService_AtualizacaoSolicitada;
        }

        // ====================================================================================
        // MOTOR DE TEMA: APLICA O TEMA CONFIGURADO (NEON OU PADRÃO MODERNO)
        // ====================================================================================
        private void AplicarTemaPrincipalConfigurado()
        {
            // Both branches load the premium resource set. The non-neon branch then overrides only
            // the dashboard grid text resource with a dark color and paints the light theme,
            // returning before any neon-specific settings.
            if (!AppTemaService.TemaNeonAtivo())
            {
                temaNeon = false;
                ConfigurarRecursosVisuaisDoTema(premium: true);
                Resources["CorTextoGradeDashboard"] = AppTemaService.Brush("#343A44");
                AplicarTemaPrincipalPadraoModerno();
                return;
            }

            // The flag is set before anything else, because later helpers and the loaders branch
            // on it.
            temaNeon = true;
            ConfigurarRecursosVisuaisDoTema(premium: true);
            // Puts the summary cards in columns 0 to 4 in the order: received today, logged-in
            // register, register status, receivables, clock.
            ConfigurarLayoutResumoPremium();

            // O cinza-azulado anterior deixava os cards distantes do fundo. Esta paleta
            // próxima de preto azulado mantém separação visual, mas entrega um tom premium.
            var premiumBackground = AppTemaService.Brush("#151D20");
            var premiumText = AppTemaService.Brush("#F3F6F6");
            var premiumSoft = AppTemaService.Brush("#C5D0D2");
            var premiumBorderSoft = AppTemaService.Brush("#3E5057");

            Background = premiumBackground;
            LayoutPrincipal.Background = premiumBackground;
            MenuLateral.Background = AppTemaService.Gradient("#20292D", "#171E22");
            AreaLogo.Background = Brushes.Transparent;
            BarraTitulo.Background = AppTemaService.Gradient("#1C2B2D", "#162427");
            BarraTitulo.BorderBrush = AppTemaService.Brush("#35454A");
            BarraTitulo.BorderThickness = new Thickness(0, 0, 0, 1);
            BarraTitulo.Effect = null;

            lblMarca.Foreground = AppTemaService.Brush("#F8F9FB");
            lblMarca.Effect = null;
            lblNomeEmpresa.Foreground = AppTemaService.Brush("#A59FE8");
            lblNomeEmpresa.Effect = null;
            lblTituloPainel.Foreground = premiumText;

            // Resets every button inside the menu to a transparent look. The PDV button gets its
            // own styling right after, which overrides this loop for that button.
            foreach (var botao in AppTemaService.EnumerarDescendentes<Button>(MenuBotoes))
            {
                botao.Foreground = AppTemaService.Brush("#A5A4BD");
                botao.Background = Brushes.Transparent;
                botao.BorderBrush = Brushes.Transparent;
                botao.Effect = null;
            }

            foreach (var separador in AppTemaService.EnumerarDescendentes<System.Windows.Controls.Separator>(MenuBotoes))
            {
                separador.Background = AppTemaService.Brush("#3A3D45");
            }

            BtnPdv.Foreground = AppTemaService.Brush("#F8F7FC");
            BtnPdv.Background = AppTemaService.Gradient("#292B35", "#242832");
            // A LinearGradientBrush with angle 0 runs the two border colors horizontally, from
            // left to right.
            BtnPdv.BorderBrush = new LinearGradientBrush(AppTemaService.Brush("#8B6BD0").Color, AppTemaService.Brush("#5FC7D1").Color, 0);
            BtnPdv.BorderThickness = new Thickness(1.2);
            BtnPdv.Effect = AppTemaService.Glow("#7973C9", 0.40, 15);
            btnDeslogar.Foreground = AppTemaService.Brush("#927AB2");

            // The received-today card is the only summary card with a solid gradient and no
            // border. Its texts are set to light colors further down to contrast with it.
            CardRecebidoHoje.Background = new LinearGradientBrush(
                AppTemaService.Brush("#14745D").Color,
                AppTemaService.Brush("#29A783").Color,
                0);
            CardRecebidoHoje.BorderThickness = new Thickness(0);
            CardRecebidoHoje.Effect = AppTemaService.Glow("#238F79", 0.28, 18);
            // The remaining cards and panels share the same dark background and border through
            // AplicarCardNeon; only the glow color and opacity differ per card.
            AplicarCardNeon(CardCaixaLogado, "#D7A33B", 0.16);
            AplicarCardNeon(CardStatusCaixa, "#69E49C", 0.34);
            AplicarCardNeon(CardReceber, "#56627C", 0.13);
            AplicarCardNeon(CardRelogio, "#56627C", 0.13);
            AplicarCardNeon(PainelFaturamento, "#56627C", 0.12);
            AplicarCardNeon(PainelUltimasVendas, "#56627C", 0.12);
            AplicarCardNeon(PainelContasPagar, "#56627C", 0.12);
            AplicarCardNeon(PainelEstoqueBaixo, "#56627C", 0.12);

            BadgeOperador.Background = AppTemaService.Brush("#17372F");
            BadgeOperador.BorderBrush = AppTemaService.Brush("#68E68F");
            BadgeOperador.Effect = AppTemaService.Glow("#5DE38A", 0.45, 16);

            PainelGraficoFaturamento.Background = AppTemaService.Gradient("#202D32", "#19252A");
            PainelGraficoFaturamento.BorderBrush = premiumBorderSoft;
            PainelResumoFaturamento.Background = AppTemaService.Gradient("#2A393F", "#233137");
            PainelResumoFaturamento.BorderBrush = premiumBorderSoft;
            CabecalhoEstoqueBaixo.Background = Brushes.Transparent;
            GraficoFaturamento.Background = Brushes.Transparent;
            EixoXDias.Foreground = premiumSoft;
            EixoYValores.Foreground = premiumSoft;
            // The axis Separator objects may be absent, hence the null checks before recoloring
            // their strokes.
            if (EixoXDias.Separator != null) EixoXDias.Separator.Stroke = AppTemaService.Brush("#3B4A50");
            if (EixoYValores.Separator != null) EixoYValores.Separator.Stroke = AppTemaService.Brush("#46565D");

            lblTituloFaturamento.Foreground = premiumSoft;
            lblTituloUltimasVendas.Foreground = premiumSoft;
            lblTituloContasPagar.Foreground = premiumSoft;
            lblTituloEstoqueBaixo.Foreground = premiumText;
            lblTituloEstoqueBaixo.Effect = null;

            lblTituloRecebidoHoje.Foreground = AppTemaService.Brush("#ECFFFA");
            icoRecebidoHoje.Foreground = AppTemaService.Brush("#E6FFF8");
            lblLegendaRecebidoHoje.Foreground = AppTemaService.Brush("#D7FFF5");
            txtTotalVendasHoje.Foreground = AppTemaService.Brush("#FFFFFF");
            lblTituloCaixaLogado.Foreground = premiumText;
            txtTotalCaixaLogado.Foreground = AppTemaService.Brush("#F3A33B");
            txtInfoCaixaLogado.Foreground = premiumSoft;
            txtTotalReceber.Foreground = AppTemaService.Brush("#75C9DB");
            txtTotalReceber.Effect = null;
            lblHora.Foreground = premiumText;
            lblHora.Effect = null;
            lblTituloStatusCaixa.Foreground = premiumText;
            lblOperadorCaixa.Foreground = premiumSoft;
            lblData.Foreground = premiumSoft;

            lblGraficoTotal7Dias.Foreground = AppTemaService.Brush("#53D49B");
            lblGraficoMediaDia.Foreground = premiumText;
            lblGraficoMelhorDia.Foreground = premiumText;
            lblResumoEstoqueCriticos.Foreground = premiumSoft;
            lblResumoEstoqueBaixos.Foreground = premiumSoft;

            // Os rótulos secundários do resumo do gráfico recebem um tom suave.
            foreach (var texto in AppTemaService.EnumerarDescendentes<TextBlock>(PainelResumoFaturamento))
            {
                // Skips the three value labels, so the colors assigned to them just above survive
                // the muted tone given to the other summary texts.
                if (texto != lblGraficoTotal7Dias && texto != lblGraficoMediaDia && texto != lblGraficoMelhorDia)
                    texto.Foreground = AppTemaService.Brush("#91A3A8");
            }

            // These colors are a starting look only. Once a contas filter is applied,
            // AtualizarBotoesFiltroContas replaces background, foreground and border of both
            // buttons through AplicarEstadoFiltro.
            foreach (var botao in new[] { btnFiltrarContasAtrasadas, btnLimparFiltroContas })
            {
                botao.Background = AppTemaService.Gradient("#303E44", "#263239");
                botao.BorderBrush = AppTemaService.Brush("#53656D");
                botao.Foreground = AppTemaService.Brush("#C9D5D8");
            }

            // Os textos dos estados vazios seguem a paleta do tema; o "✓" do estoque fica em laranja.
            foreach (var textoVazio in AppTemaService.EnumerarDescendentes<TextBlock>(pnlContasPagarVazio))
                textoVazio.Foreground = textoVazio.FontSize >= 13 ? premiumText : premiumSoft;
            // The check mark is found by exact text comparison. Other texts get the strong or soft
            // tone by font size, with 13 or larger counted as a heading.
            foreach (var textoVazio in AppTemaService.EnumerarDescendentes<TextBlock>(pnlEstoqueBaixoVazio))
            {
                textoVazio.Foreground = textoVazio.Text == "✓"
                    ? AppTemaService.Brush("#F18420")
                    : textoVazio.FontSize >= 13 ? premiumText : premiumSoft;
            }
            pnlContasPagarVazio.Background = AppTemaService.Brush("#1D292E");
            pnlContasPagarVazio.BorderBrush = premiumBorderSoft;
            pnlEstoqueBaixoVazio.Background = AppTemaService.Brush("#1D292E");
            pnlEstoqueBaixoVazio.BorderBrush = premiumBorderSoft;

            // These three calls must run before the resource copies below, which read Foreground,
            // HorizontalGridLinesBrush and AlternatingRowBackground back from gridUltimasVendas
            // after it has been styled.
            AplicarGridDashboardPremium(gridUltimasVendas);
            AplicarGridDashboardPremium(gridContasPagar);
            AplicarGridDashboardPremium(gridEstoqueBaixo);

            // Os recursos de estoque acompanham as cores aplicadas às grades do painel.
            Resources["CorEstoqueTexto"] = gridUltimasVendas.Foreground;
            // Stock saldo and action cells get a transparent fill, so only text color and border
            // tie them to the grid palette.
            Resources["CorEstoqueSaldoFundo"] = Brushes.Transparent;
            Resources["CorEstoqueSaldoTexto"] = gridUltimasVendas.Foreground;
            Resources["CorEstoqueAcaoTexto"] = gridUltimasVendas.Foreground;
            Resources["CorEstoqueAcaoFundo"] = Brushes.Transparent;
            Resources["CorEstoqueAcaoBorda"] = gridUltimasVendas.HorizontalGridLinesBrush;
            Resources["CorEstoqueAcaoHover"] = gridUltimasVendas.AlternatingRowBackground;

            // Na tela Principal, os filtros de alerta e as colunas de destaque não contribuem
            // com o layout pedido. Os IDs e a lógica de clique continuam preservados no XAML;
            // esta configuração apenas deixa o quadro alinhado ao status da tela.
            btnFiltrarContasAtrasadas.Visibility = Visibility.Visible;
            // Only the overdue and clear buttons stay visible, each in a fixed 32-pixel column.
            // The hidden buttons keep their click handlers.
            btnLimparFiltroContas.Visibility = Visibility.Visible;
            btnFiltrarContasHoje.Visibility = Visibility.Collapsed;
            btnFiltrarContasProximas.Visibility = Visibility.Collapsed;
            colFiltroContasPainel.Width = new GridLength(32);
            colLimparContasPainel.Width = new GridLength(32);
            colMarcadorConta.Visibility = Visibility.Collapsed;
            colAlertaConta.Visibility = Visibility.Collapsed;
            colAcaoConta.Visibility = Visibility.Collapsed;

            // No tema neon a tela principal abre maximizada.
            WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// Writes window-level brush resources for the window controls, menu, operator icon and
        /// dashboard grid text. Both branches write the same 19 keys, so either branch replaces
        /// every value the other set.
        /// </summary>
        private void ConfigurarRecursosVisuaisDoTema(bool premium)
        {
            if (premium)
            {
                Brush("CorControleJanelaFundo", "#253137");
                Brush("CorControleJanelaBorda", "#415159");
                Brush("CorControleJanelaTexto", "#AFC3CA");
                Brush("CorControleJanelaHover", "#31434A");
                Brush("CorControleJanelaPressionado", "#1D282D");
                Brush("CorFecharJanelaFundo", "#4A292E");
                Brush("CorFecharJanelaBorda", "#80424B");
                Brush("CorFecharJanelaTexto", "#FF9A9E");
                Brush("CorFecharJanelaHover", "#5E3038");
                Brush("CorFecharJanelaPressionado", "#6B343D");
                Brush("CorMenuTexto", "#A3A2BC");
                Brush("CorMenuIcone", "#8582B1");
                Brush("CorMenuHover", "#292C35");
                Brush("CorMenuFoco", "#343746");
                Brush("CorMenuBordaFoco", "#AAA5F2");
                Brush("CorMenuIconePdv", "#9A96E9");
                Brush("CorMenuSair", "#8F75AF");
                Brush("CorIconeOperador", "#66E38B");
                Brush("CorTextoGradeDashboard", "#E2E9EA");
                return;
            }

            Brush("CorControleJanelaFundo", "#F3F4F6");
            Brush("CorControleJanelaBorda", "#E5E7EB");
            Brush("CorControleJanelaTexto", "#475569");
            Brush("CorControleJanelaHover", "#E5E7EB");
            Brush("CorControleJanelaPressionado", "#CBD5E1");
            Brush("CorFecharJanelaFundo", "#FEF2F2");
            Brush("CorFecharJanelaBorda", "#FECACA");
            Brush("CorFecharJanelaTexto", "#DC2626");
            Brush("CorFecharJanelaHover", "#FEE2E2");
            Brush("CorFecharJanelaPressionado", "#FECACA");
            Brush("CorMenuTexto", "#9CA3AF");
            Brush("CorMenuIcone", "#94A3B8");
            Brush("CorMenuHover", "#1E293B");
            Brush("CorMenuFoco", "#334155");
            Brush("CorMenuBordaFoco", "#60A5FA");
            Brush("CorMenuIconePdv", "#FFFFFF");
            Brush("CorMenuSair", "#F87171");
            Brush("CorIconeOperador", "#16A34A");
            Brush("CorTextoGradeDashboard", "#343A44");
        }

        /// <summary>
        /// Stores a brush built from a hex string under the given key in this window's Resources,
        /// replacing any earlier entry with that key.
        /// </summary>
        private void Brush(string chave, string cor)
        {
            Resources[chave] = AppTemaService.Brush(cor);
        }

        /// <summary>
        /// Gives a card the shared dark gradient, a 1-pixel border and a glow whose color and
        /// opacity the caller picks.
        /// </summary>
        private static void AplicarCardNeon(Border card, string corGlow, double opacidadeGlow)
        {
            card.Background = AppTemaService.Gradient("#29373D", "#202B30");
            card.BorderBrush = AppTemaService.Brush("#405159");
            card.BorderThickness = new Thickness(1);
            card.Effect = AppTemaService.Glow(corGlow, opacidadeGlow, 18);
        }

        /// <summary>
        /// Dark styling for a dashboard grid. For the cell and column text styles, a new Style
        /// based on the existing one is created instead of editing the existing one: in WPF, a
        /// style already in use is sealed and cannot take new setters or triggers, and basing on it
        /// keeps the XAML setters.
        /// </summary>
        private static void AplicarGridDashboardPremium(DataGrid grid)
        {
            grid.Background = Brushes.Transparent;
            grid.Foreground = AppTemaService.Brush("#E2E9EA");
            grid.RowBackground = AppTemaService.Brush("#202D32");
            grid.AlternatingRowBackground = AppTemaService.Brush("#25343A");
            grid.BorderThickness = new Thickness(0);
            grid.HorizontalGridLinesBrush = AppTemaService.Brush("#3B4A50");
            grid.VerticalGridLinesBrush = Brushes.Transparent;

            var celulaNeon = grid.CellStyle == null
                ? new Style(typeof(DataGridCell))
                : new Style(typeof(DataGridCell), grid.CellStyle);
            // Selected cells get their own background and white text, so a selection stays
            // readable against the dark alternating rows.
            var selecionadaNeon = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true
            };
            selecionadaNeon.Setters.Add(new Setter(DataGridCell.BackgroundProperty, AppTemaService.Brush("#365F62")));
            selecionadaNeon.Setters.Add(new Setter(DataGridCell.ForegroundProperty, AppTemaService.Brush("#FFFFFF")));
            celulaNeon.Triggers.Add(selecionadaNeon);
            grid.CellStyle = celulaNeon;

            // One header style object is shared by every column of this grid, and any header style
            // set in XAML is replaced without being based on.
            var cabecalho = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            cabecalho.Setters.Add(new Setter(BackgroundProperty, AppTemaService.Brush("#2B393F")));
            cabecalho.Setters.Add(new Setter(ForegroundProperty, AppTemaService.Brush("#D9E2E4")));
            cabecalho.Setters.Add(new Setter(BorderBrushProperty, AppTemaService.Brush("#46565D")));
            cabecalho.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            cabecalho.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            cabecalho.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 0, 4, 0)));
            // Only DataGridTextColumn has an ElementStyle for its TextBlock. Template columns keep
            // their own content colors.
            foreach (var coluna in grid.Columns)
            {
                coluna.HeaderStyle = cabecalho;
                // As colunas de texto recebem a cor do tema também no conteúdo das células.
                if (coluna is DataGridTextColumn texto)
                {
                    var conteudoNeon = texto.ElementStyle == null
                        ? new Style(typeof(TextBlock))
                        : new Style(typeof(TextBlock), texto.ElementStyle);
                    conteudoNeon.Setters.Add(new Setter(ForegroundProperty, AppTemaService.Brush("#E2E9EA")));
                    texto.ElementStyle = conteudoNeon;
                }
            }
        }


        /// <summary>
        /// Also used by the light theme. The first two cards get a 9-pixel right gap, and the
        /// register status card comes before the receivables card.
        /// </summary>
        private void ConfigurarLayoutResumoPremium()
        {
            Grid.SetColumn(CardRecebidoHoje, 0); Grid.SetColumnSpan(CardRecebidoHoje, 1);
            CardRecebidoHoje.Margin = new Thickness(0, 0, 9, 0);
            CardCaixaLogado.Visibility = Visibility.Visible;
            Grid.SetColumn(CardCaixaLogado, 1);
            CardCaixaLogado.Margin = new Thickness(0, 0, 9, 0);
            Grid.SetColumn(CardStatusCaixa, 2); Grid.SetColumn(CardReceber, 3); Grid.SetColumn(CardRelogio, 4);
        }

        /// <summary>
        /// Light theme. It works in three passes: specific colors for chrome, menu and cards; a
        /// sweep that sets graphite on almost every TextBlock in the window; then fixed colors for
        /// the labels that must stand out.
        /// </summary>
        private void AplicarTemaPrincipalPadraoModerno()
        {
            // Shares the card column order and margins with the neon theme.
            ConfigurarLayoutResumoPremium();
            var claroBase = AppTemaService.Brush("#F2F5FA");
            var grafiteFg = AppTemaService.Brush("#171922");
            var grafiteMuted = AppTemaService.Brush("#272A31");
            var bordaSuave = AppTemaService.Brush("#D8DDE5");

            Background = claroBase;
            LayoutPrincipal.Background = claroBase;
            MenuLateral.Background = AppTemaService.Gradient("#23262C", "#1C1F24");
            AreaLogo.Background = Brushes.Transparent;
            BarraTitulo.Background = AppTemaService.Gradient("#F8F9FC", "#F1F4F8");
            BarraTitulo.BorderThickness = new Thickness(0);
            BarraTitulo.Effect = null;
            lblMarca.Foreground = AppTemaService.Brush("#FFFFFF");
            lblMarca.Effect = null;
            lblNomeEmpresa.Foreground = AppTemaService.Brush("#7370B6");
            lblNomeEmpresa.Effect = null;
            lblTituloPainel.Foreground = AppTemaService.Brush("#374151");

            // Same menu reset as the neon theme, except the button Effect is left as it is.
            foreach (var botao in AppTemaService.EnumerarDescendentes<Button>(MenuBotoes))
            {
                botao.Foreground = AppTemaService.Brush("#A5A4BD");
                botao.Background = Brushes.Transparent;
                botao.BorderBrush = Brushes.Transparent;
            }
            foreach (var separador in AppTemaService.EnumerarDescendentes<System.Windows.Controls.Separator>(MenuBotoes))
                separador.Background = AppTemaService.Brush("#3A3D45");
            BtnPdv.Foreground = AppTemaService.Brush("#FFFFFF");
            BtnPdv.Background = AppTemaService.Gradient("#292B35", "#242832");
            BtnPdv.BorderBrush = new LinearGradientBrush(
                AppTemaService.Brush("#8B6BD0").Color,
                AppTemaService.Brush("#5FC7D1").Color,
                0);
            BtnPdv.BorderThickness = new Thickness(1.2);
            BtnPdv.Effect = AppTemaService.Glow("#7973C9", 0.40, 15);
            btnDeslogar.Foreground = AppTemaService.Brush("#927AB2");

            // A gradient at angle 0 runs horizontally, as in the neon theme.
            CardRecebidoHoje.Background = new LinearGradientBrush(AppTemaService.Brush("#176B59").Color, AppTemaService.Brush("#43BFA5").Color, 0);
            CardRecebidoHoje.BorderThickness = new Thickness(0);
            CardRecebidoHoje.Effect = AppTemaService.Glow("#238F79", 0.28, 18);
            AplicarCardPadraoElegante(CardCaixaLogado, "#D7A33B", 0.16);
            AplicarCardPadraoElegante(CardStatusCaixa, "#69E49C", 0.34);
            AplicarCardPadraoElegante(CardReceber, "#56627C", 0.13);
            AplicarCardPadraoElegante(CardRelogio, "#56627C", 0.13);
            AplicarCardPadraoElegante(PainelFaturamento, "#56627C", 0.12);
            AplicarCardPadraoElegante(PainelUltimasVendas, "#56627C", 0.12);
            AplicarCardPadraoElegante(PainelContasPagar, "#56627C", 0.12);
            AplicarCardPadraoElegante(PainelEstoqueBaixo, "#56627C", 0.12);
            lblTituloRecebidoHoje.Foreground = AppTemaService.Brush("#374151");
            icoRecebidoHoje.Foreground = AppTemaService.Brush("#0F766E");
            lblLegendaRecebidoHoje.Foreground = AppTemaService.Brush("#334155");
            txtTotalVendasHoje.Foreground = AppTemaService.Brush("#0F766E");
            lblTituloCaixaLogado.Foreground = grafiteFg;
            txtTotalCaixaLogado.Foreground = AppTemaService.Brush("#D97706");
            txtInfoCaixaLogado.Foreground = grafiteMuted;
            BadgeOperador.Background = AppTemaService.Brush("#243D3A");
            BadgeOperador.BorderBrush = AppTemaService.Brush("#68E68F");
            BadgeOperador.BorderThickness = new Thickness(1);
            BadgeOperador.Effect = AppTemaService.Glow("#5DE38A", 0.45, 16);

            PainelGraficoFaturamento.Background = AppTemaService.Gradient("#FBFCFD", "#F3F6F9");
            PainelGraficoFaturamento.BorderBrush = bordaSuave;
            GraficoFaturamento.Background = Brushes.Transparent;
            EixoXDias.Foreground = grafiteMuted;
            EixoYValores.Foreground = grafiteMuted;
            if (EixoXDias.Separator != null) EixoXDias.Separator.Stroke = bordaSuave;
            if (EixoYValores.Separator != null) EixoYValores.Separator.Stroke = bordaSuave;

            // Walks every TextBlock in the whole window, not only the dashboard. Skipped elements
            // keep their current color. Any TextBlock that needs another color must be set after
            // this loop or added to the exclusions.
            foreach (var texto in AppTemaService.EnumerarDescendentes<TextBlock>(this))
            {
                if (texto != lblMarca && texto != lblNomeEmpresa && texto != lblTituloPainel &&
                    texto != txtTotalVendasHoje && texto != txtTotalCaixaLogado &&
                    texto != txtTotalReceber && texto != lblStatusCaixa &&
                    texto != lblHora && texto != lblTituloEstoqueBaixo && texto != lblTituloContasPagar)
                    texto.Foreground = grafiteMuted;
            }
            // The title labels are excluded from the sweep or set after it, so these assignments
            // are final.
            lblTituloFaturamento.Foreground = AppTemaService.Brush("#374151");
            lblTituloUltimasVendas.Foreground = AppTemaService.Brush("#374151");
            lblTituloContasPagar.Foreground = AppTemaService.Brush("#D97706");
            lblTituloEstoqueBaixo.Foreground = AppTemaService.Brush("#EF4444");

            // The sweep above reset the received-today title, icon and legend to graphite, so they
            // are assigned again here. These later values replace the ones set before the sweep.
            lblTituloRecebidoHoje.Foreground = AppTemaService.Brush("#ECFFFA");
            icoRecebidoHoje.Foreground = AppTemaService.Brush("#E6FFF8");
            lblLegendaRecebidoHoje.Foreground = AppTemaService.Brush("#D7FFF5");
            txtTotalVendasHoje.Foreground = AppTemaService.Brush("#FFFFFF");
            lblStatusCaixa.Foreground = AppTemaService.Brush("#16A34A");
            txtTotalReceber.Foreground = AppTemaService.Brush("#3B82F6");
            lblHora.Foreground = AppTemaService.Brush("#34D399");

            txtTotalReceber.Effect = null;
            lblHora.Effect = null;

            // Mantém visíveis apenas os filtros de atrasadas e limpar; as colunas de destaque ficam ocultas.
            btnFiltrarContasAtrasadas.Visibility = Visibility.Visible;
            // Same filter layout as the neon theme: only the overdue and clear buttons are
            // visible, in 32-pixel columns.
            btnLimparFiltroContas.Visibility = Visibility.Visible;
            btnFiltrarContasHoje.Visibility = Visibility.Collapsed;
            btnFiltrarContasProximas.Visibility = Visibility.Collapsed;
            colFiltroContasPainel.Width = new GridLength(32);
            colLimparContasPainel.Width = new GridLength(32);
            colMarcadorConta.Visibility = Visibility.Collapsed;
            colAlertaConta.Visibility = Visibility.Collapsed;
            colAcaoConta.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Alternate summary layout: 7-pixel gaps and the receivables card before the register
        /// status card in columns 2 and 3.
        /// </summary>
        private void ConfigurarLayoutResumoPadrao()
        {
            Grid.SetColumn(CardRecebidoHoje, 0);
            Grid.SetColumnSpan(CardRecebidoHoje, 1);
            CardRecebidoHoje.Margin = new Thickness(0, 0, 7, 0);

            CardCaixaLogado.Visibility = Visibility.Visible;
            Grid.SetColumn(CardCaixaLogado, 1);
            CardCaixaLogado.Margin = new Thickness(0, 0, 7, 0);

            Grid.SetColumn(CardReceber, 2);
            Grid.SetColumn(CardStatusCaixa, 3);
            Grid.SetColumn(CardRelogio, 4);
        }

        /// <summary>
        /// Plain white card with a light gray border and a faint black glow at 0.08 opacity.
        /// </summary>
        private static void AplicarCardPadrao(Border card)
        {
            card.Background = AppTemaService.Brush("#FFFFFF");
            card.BorderBrush = AppTemaService.Brush("#E2E8F0");
            card.BorderThickness = new Thickness(1);
            card.Effect = AppTemaService.Glow("#000000", 0.08, 14);
        }

        private static void AplicarCardPadraoElegante(Border card, string corGlow, double opacidadeGlow)
        {
            // Padrão moderno: branco quase puro com sombra suave. A cor vem dos textos
            // e da borda, não mais de fundos saturados.
            card.Background = AppTemaService.Gradient("#FFFFFF", "#F3F6FA");
            card.BorderBrush = AppTemaService.Brush("#EEF1F5");
            card.BorderThickness = new Thickness(1);
            card.Effect = AppTemaService.Glow(corGlow, opacidadeGlow, 18);
        }

        private void TelaPrincipal_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the session check before anything else. If that check forces a logout,
            // isDeslogando is set and the rest of the loading is skipped.
            ReafirmarSessaoAtual();
            if (isDeslogando)
                return;

            AtualizarPermissoesDaSessao();
            // A placeholder stays visible until the async query replaces it or a timeout puts it
            // back.
            lblNomeEmpresa.Text = "EMPRESA";
            _ = CarregarNomeEmpresaAsync();

            // Verifica quem tem direito de ver o quê
            VerificarPermissoes();
            // The menu permissions were just applied, and IsLoaded is true at this point, so the
            // dashboard refresh request is accepted.
            SolicitarAtualizacaoDashboard();
            _ = IbptSincronizacaoAutomaticaService.ExecutarSeNecessarioAsync();
            // Starts the contingency timer and also runs one transmission right away, instead of
            // waiting 30 seconds for the first tick.
            timerContingenciaNfce.Start();
            _ = SincronizarContingenciaNfceAsync();
            // Focus is queued at Input priority, so it runs after the current loading work, once
            // the menu buttons can take keyboard focus.
            Dispatcher.BeginInvoke(new Action(FocarPrimeiroModulo), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Runs at most once per calendar month for this window. The current month key is compared
        /// with the last successful one. The schema check runs before salary generation and
        /// reconciliation. The key is stored only after all three succeed, so any exception leaves
        /// it unchanged and the next dashboard refresh retries.
        /// </summary>
        private void GerarSalariosMensaisPendentes()
        {
            string competenciaAtual = DateTime.Today.ToString("yyyy-MM");
            if (competenciaSalariosGerada == competenciaAtual)
                return;

            try
            {
                con.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(con.con);
                SalarioFuncionarioService.GerarCompetenciasAtualEProxima(con.con);
                SalarioFuncionarioService.ReconciliarContasPagasSemVinculo(con.con);
                competenciaSalariosGerada = competenciaAtual;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("Telaprincipal.GerarSalariosMensaisPendentes", ex);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Handles global keys before child controls see them. Any Alt, Ctrl or Shift press returns
        /// untouched, so combinations reach the focused control. Key.System is mapped to SystemKey,
        /// because keys such as F10 arrive as system keys.
        /// </summary>
        private void TelaPrincipal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift)) != ModifierKeys.None)
                return;

            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            var botaoAtalho = ObterBotaoDoAtalho(tecla);
            if (botaoAtalho != null)
            {
                // The key counts as handled only if the mapped button is enabled and visible. A
                // shortcut for a module hidden by permissions passes through.
                e.Handled = AcionarBotaoMenu(botaoAtalho);
                return;
            }

            if (tecla == Key.Escape)
            {
                e.Handled = FocarUltimoModulo();
                return;
            }

            // Home and End jump along the menu only while focus is inside it, so grids and text
            // boxes keep their own Home/End behavior.
            if ((tecla == Key.Home || tecla == Key.End) && MenuBotoes.IsKeyboardFocusWithin)
            {
                e.Handled = FocarExtremidadeMenu(tecla == Key.End);
                return;
            }

            // Enter first tries to open the selected row of a focused dashboard grid, then clicks
            // a focused menu button. Otherwise it returns without marking the key handled.
            if (tecla == Key.Enter)
            {
                if (ConfirmarItemGradeComTeclado())
                {
                    e.Handled = true;
                    return;
                }

                var botaoSelecionado = ObterBotoesMenuNavegaveis()
                    .Find(botao => botao.IsKeyboardFocusWithin);
                if (botaoSelecionado != null)
                {
                    botaoSelecionado.RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent));
                    e.Handled = true;
                }
                return;
            }

            if (tecla == Key.Left || tecla == Key.Up ||
                tecla == Key.Right || tecla == Key.Down)
            {
                // Nos cards, o grid mantém a rolagem por seta; o Enter abre o item
                // escolhido. Fora deles, as setas circulam os módulos do menu.
                bool focoEmCardDeDados =
                    gridUltimasVendas.IsKeyboardFocusWithin ||
                    gridContasPagar.IsKeyboardFocusWithin ||
                    gridEstoqueBaixo.IsKeyboardFocusWithin;
                // Returning without setting Handled leaves the arrow keys to the DataGrid, so rows
                // can still be moved through.
                if (focoEmCardDeDados)
                    return;

                e.Handled = NavegarMenuComSeta(tecla);
            }
        }

        // Ao carregar, o foco vai para o primeiro módulo visível para o operador
        // iniciar sem precisar usar Tab.
        private void FocarPrimeiroModulo()
        {
            // An empty list means every menu button is hidden, disabled or not focusable, and
            // focus stays where it is.
            var botoes = ObterBotoesMenuNavegaveis();
            if (botoes.Count == 0)
                return;

            ultimoBotaoMenuFocado = botoes[0];
            botoes[0].Focus();
        }

        /// <summary>
        /// F1 to F10 map to the modules and F11 to logout. Unlisted keys give null, so the caller
        /// goes on to Escape, Home/End, Enter and arrow handling.
        /// </summary>
        private Button ObterBotaoDoAtalho(Key tecla)
        {
            return tecla switch
            {
                Key.F1 => BtnPdv,
                Key.F2 => BtnProduto,
                Key.F3 => BtnRelatorios,
                Key.F4 => BtnCliente,
                Key.F5 => BtnFornecedor,
                Key.F6 => BtnContasReceber,
                Key.F7 => BtnContasPagar,
                Key.F8 => BtnFechamentoCaixa,
                Key.F9 => BtnRecursosHumanos,
                Key.F10 => BtnConfigPainel,
                Key.F11 => btnDeslogar,
                _ => null
            };
        }

        /// <summary>
        /// Focuses the button and raises Click on it, as a mouse click would. It returns false for
        /// disabled or hidden buttons so the key is not consumed.
        /// </summary>
        private bool AcionarBotaoMenu(Button botao)
        {
            if (!botao.IsEnabled || botao.Visibility != Visibility.Visible)
                return false;

            ultimoBotaoMenuFocado = botao;
            botao.Focus();
            botao.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return true;
        }

        /// <summary>
        /// Escape goes back to the last used module if it is still navigable. If that module was
        /// hidden or disabled since, the first navigable button is used.
        /// </summary>
        private bool FocarUltimoModulo()
        {
            var botoes = ObterBotoesMenuNavegaveis();
            if (botoes.Count == 0)
                return false;

            var destino = ultimoBotaoMenuFocado != null && botoes.Contains(ultimoBotaoMenuFocado)
                ? ultimoBotaoMenuFocado
                : botoes[0];
            return destino.Focus();
        }

        private bool FocarExtremidadeMenu(bool ultima)
        {
            var botoes = ObterBotoesMenuNavegaveis();
            if (botoes.Count == 0)
                return false;

            var destino = ultima ? botoes[^1] : botoes[0];
            ultimoBotaoMenuFocado = destino;
            return destino.Focus();
        }

        /// <summary>
        /// Cycles through the navigable buttons with wrap-around. With five buttons and focus on
        /// index 0, Up gives (0 - 1 + 5) % 5 = 4, the last one, and Down from index 4 gives 0. With
        /// no menu button focused, Down starts at the first button and Up at the last.
        /// </summary>
        private bool NavegarMenuComSeta(Key tecla)
        {
            var botoes = ObterBotoesMenuNavegaveis();
            if (botoes.Count == 0)
                return false;

            int atual = botoes.FindIndex(botao => botao.IsKeyboardFocusWithin);
            int direcao = (tecla == Key.Left || tecla == Key.Up) ? -1 : 1;
            int proximo = atual < 0
                ? (direcao > 0 ? 0 : botoes.Count - 1)
                : (atual + direcao + botoes.Count) % botoes.Count;

            ultimoBotaoMenuFocado = botoes[proximo];
            return botoes[proximo].Focus();
        }

        // As setas seguem a ordem física dos botões no menu.
        private List<Button> ObterBotoesMenuNavegaveis()
        {
            // Only direct children of MenuBotoes are checked, unlike the theme code, which walks
            // all descendants. A button nested in another panel is left out of keyboard
            // navigation.
            var botoes = new List<Button>();
            foreach (var child in MenuBotoes.Children)
            {
                if (child is Button botao &&
                    botao.IsEnabled &&
                    botao.Visibility == Visibility.Visible &&
                    botao.Focusable)
                {
                    botoes.Add(botao);
                }
            }
            return botoes;
        }

        // Enter abre o registro focado, mesmo sem clique, nos quadros do dashboard.
        private bool ConfirmarItemGradeComTeclado()
        {
            // At most one grid can hold keyboard focus. The result is true only when a row was
            // opened or when an opener handled a denied permission itself.
            if (gridUltimasVendas.IsKeyboardFocusWithin)
            {
                SelecionarPrimeiraLinhaSeNecessario(gridUltimasVendas);
                return AbrirUltimaVendaSelecionada();
            }

            if (gridContasPagar.IsKeyboardFocusWithin)
            {
                SelecionarPrimeiraLinhaSeNecessario(gridContasPagar);
                return AbrirContaPagarSelecionada();
            }

            if (gridEstoqueBaixo.IsKeyboardFocusWithin)
            {
                SelecionarPrimeiraLinhaSeNecessario(gridEstoqueBaixo);
                return AbrirProdutoEstoqueBaixoSelecionado();
            }

            return false;
        }

        /// <summary>
        /// When nothing is selected, picks the first row and scrolls to it, so Enter on a grid that
        /// just got focus opens its top row. On an empty grid nothing changes and the opener
        /// returns false.
        /// </summary>
        private static void SelecionarPrimeiraLinhaSeNecessario(DataGrid grade)
        {
            if (grade.SelectedItem == null && grade.Items.Count > 0)
            {
                grade.SelectedIndex = 0;
                grade.ScrollIntoView(grade.SelectedItem);
            }
        }

        /// <summary>
        /// Runs on every activation, including when a modal child such as the sales view or about
        /// window closes. The refresh merging keeps repeated activations from piling up queries.
        /// </summary>
        private void TelaPrincipal_Activated(object sender, EventArgs e)
        {
            AtualizarPermissoesDaSessao();
            SolicitarAtualizacaoTela();
        }

        private void TelaPrincipal_Closed(object sender, EventArgs e)
        {
            // The session and clock timers are stopped in the logout and final shutdown paths
            // instead.
            timerGestorRemoto.Stop();
            timerIbpt.Stop();
            timerContingenciaNfce.Stop();
            DashboardAtualizacaoService.AtualizacaoSolicitada -= DashboardAtualizacaoService_AtualizacaoSolicitada;
        }

        /// <summary>
        /// Skipped when a transmission is already running or a logout has started. The flag is
        /// cleared in finally, so a failed transmission does not block the next tick.
        /// </summary>
        private async Task SincronizarContingenciaNfceAsync()
        {
            if (sincronizandoContingenciaNfce || isDeslogando)
                return;

            sincronizandoContingenciaNfce = true;
            try
            {
                await NfceService.TransmitirNotasOfflineAutomaticamenteAsync();
            }
            finally
            {
                sincronizandoContingenciaNfce = false;
            }
        }

        /// <summary>
        /// Errors are logged instead of rethrown, because the timer's async lambda has no other
        /// place to handle them.
        /// </summary>
        private async Task SincronizarGestorRemotoAsync()
        {
            try
            {
                await GestorRemotoService.VerificarBaixasPendentesAsync();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("GestorRemoto.Sincronizar", ex);
            }
        }

        /// <summary>
        /// An external refresh request also asks the remote manager service to schedule a delayed
        /// sync.
        /// </summary>
        private void DashboardAtualizacaoService_AtualizacaoSolicitada()
        {
            SolicitarAtualizacaoTela();
            GestorRemotoService.SolicitarSincronizacaoAtrasada();
        }

        private void SolicitarAtualizacaoTela()
        {
            // Reloads the company name too, because it may have been changed in another window.
            _ = CarregarNomeEmpresaAsync();
            SolicitarAtualizacaoDashboard();
        }

        /// <summary>
        /// Ignored before the window is loaded and while a refresh is already queued or running.
        /// Requests made in between are dropped, not deferred. The work is queued at Background
        /// priority, behind input and rendering. AtualizarDashboard is synchronous, so the UI
        /// thread stays busy for the whole query sequence, and the flag is cleared in finally even
        /// if a loader throws.
        /// </summary>
        private void SolicitarAtualizacaoDashboard()
        {
            if (!IsLoaded || dashboardAtualizando)
                return;

            dashboardAtualizando = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    AtualizarDashboard();
                }
                finally
                {
                    dashboardAtualizando = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void TimerSessao_Tick(object sender, EventArgs e)
        {
            VerificarConexaoAtiva();
        }

        /// <summary>
        /// Heartbeat check, also called on Loaded. It uses a secondary connection disposed at the
        /// end of the using scope. Permissions are refreshed on it first. A successful renewal ends
        /// the check. Otherwise the stored state decides between re-registering this PC and a
        /// forced logout.
        /// </summary>
        private void VerificarConexaoAtiva()
        {
            if (Sessao.IdUsuario <= 0)
                return;

            try
            {
                using var controleSessao = con.CriarConexaoSecundaria();
                controleSessao.Open();

                // Niveis e permissoes nao tem notificador em tempo real. Revalidar
                // junto com o heartbeat encerra em ate 15s uma sessao cujo perfil foi alterado.
                AtualizarPermissoesDaSessao(controleSessao);
                // The structure check reports whether the extended session-control data is
                // available. That flag is passed to every later ControleSessaoService call, so all
                // of them read the same schema.
                bool controleResultantesDisponivel =
                    ControleSessaoService.GarantirEstrutura(controleSessao);

                // Returns here when this machine's row with this token was renewed.
                if (ControleSessaoService.RenovarHeartbeat(
                    controleSessao,
                    Sessao.IdUsuario,
                    minhaMaquina,
                    Sessao.TokenSessao,
                    controleResultantesDisponivel))
                {
                    return;
                }

                // Reached only when the renewal failed. The stored state is then used to tell a
                // lost row apart from a session taken over by another machine.
                EstadoSessaoUsuario estadoSessao = ControleSessaoService.LerEstadoSessao(
                    controleSessao,
                    Sessao.IdUsuario,
                    controleResultantesDisponivel);

                if (!ControleSessaoService.ExisteSessaoConcorrente(
                        estadoSessao,
                        minhaMaquina,
                        Sessao.TokenSessao,
                        controleResultantesDisponivel))
                {
                    // Fecha uma condição rara de corrida: duas janelas decidem autenticar
                    // ao mesmo tempo antes da primeira atualização do heartbeat. Se o registro
                    // desapareceu, mas não existe outra máquina viva com o mesmo usuário,
                    // recriamos a sessão atual em vez de derrubar um operador legítimo.
                    ControleSessaoService.RegistrarLogin(
                        controleSessao,
                        Sessao.IdUsuario,
                        minhaMaquina,
                        Sessao.TokenSessao,
                        controleResultantesDisponivel);
                    // The session was re-registered with the same token, and the next tick should
                    // renew it normally.
                    return;
                }

                // Fallback text for when no machine name could be read from the stored state.
                string outraMaquina = estadoSessao?.UltimaMaquina ?? "OUTRO COMPUTADOR";
                // Stops the timer before the modal message box. A DispatcherTimer keeps ticking
                // inside the box's message loop and would run the check again.
                timerSessao.Stop();
                MensagemBox.ShowFixaAoOwner(
                    this,
                    $"Sua sessão foi encerrada porque este usuário fez login em outra máquina ({outraMaquina}).",
                    "Acesso Duplicado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Goes back to the login screen. If a confirmed exit already set
                // EncerramentoForcado, ForcarDeslogar closes without reopening the login.
                ForcarDeslogar(voltarParaLogin: true);
            }
            catch
            {
                // Queda momentânea de rede não deve expulsar o operador. Sem dado novo,
                // nenhuma interface de alta permissão é renderizada por este caminho.
            }
        }

        /// <summary>
        /// Runs every second. The time is HH:mm:ss. The date uses the pt-BR long form with weekday
        /// and month names in full, and is upper-cased for display.
        /// </summary>
        private void TimerRelogio_Tick(object sender, EventArgs e)
        {
            DateTime dataHoraAtual = DateTime.Now;

            if (lblHora != null)
                lblHora.Text = dataHoraAtual.ToString("HH:mm:ss");

            if (lblData != null)
            {
                CultureInfo cultura = new CultureInfo("pt-BR");
                lblData.Text = dataHoraAtual.ToString("dddd, dd 'de' MMMM 'de' yyyy", cultura).ToUpper();
            }
        }

        private async Task CarregarNomeEmpresaAsync()
        {
            try
            {
                // The database query runs on the thread pool, so a slow MySQL response does not
                // freeze the window.
                var nomeTask = Task.Run(CarregarNomeEmpresaBanco);
                // WaitAsync throws TimeoutException after 5 seconds; the catch below puts the
                // placeholder back. The background query is not cancelled and its result is
                // discarded.
                await nomeTask.WaitAsync(TimeSpan.FromSeconds(5));
                // The task has already finished at this point, so this await only unwraps its
                // result. The continuation resumes on the UI thread, where the label can be
                // written.
                string nome = await nomeTask;
                lblNomeEmpresa.Text = string.IsNullOrWhiteSpace(nome)
                    ? "EMPRESA NAO CONFIGURADA"
                    : nome.Trim().ToUpper();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("TelaPrincipal.CarregarNomeEmpresaAsync", ex);
                // A marca é cosmética; um atraso do MySQL nao deve travar a janela.
                lblNomeEmpresa.Text = "EMPRESA";
            }
        }

        private string CarregarNomeEmpresaBanco()
        {
            // A separate Conexao instance, because this runs on a worker thread and must not touch
            // the shared con that the UI-thread loaders open and close.
            Conexao conexaoEmpresa = new Conexao();
            string nomeEmpresa = "EMPRESA NAO CONFIGURADA";

            try
            {
                conexaoEmpresa.AbrirConexao();

                // ORDER BY garante o cadastro único mesmo se uma importação inserir outra linha.
                string sqlConsulta =
                    @"
                    SELECT nome_fantasia, razao_social
                    FROM config_fiscal
                    ORDER BY CASE WHEN id = 1 THEN 0 ELSE 1 END, id
                    LIMIT 1";

                using (MySqlCommand cmdConsulta = new MySqlCommand(sqlConsulta, conexaoEmpresa.con))
                using (MySqlDataReader leitor = cmdConsulta.ExecuteReader())
                {
                    if (leitor.Read())
                    {
                        string nomeFantasia = leitor["nome_fantasia"]?.ToString() ?? "";
                        string razaoSocial = leitor["razao_social"]?.ToString() ?? "";
                        // The trade name wins when it is filled in, otherwise the legal name is
                        // used. If both are blank, the default text stays.
                        string escolhido = !string.IsNullOrWhiteSpace(nomeFantasia) ? nomeFantasia : razaoSocial;

                        if (!string.IsNullOrWhiteSpace(escolhido))
                            nomeEmpresa = escolhido.Trim().ToUpper();
                    }
                }
            }
            catch (Exception erroEmpresa)
            {
                // A janela principal já abriu; este dado é apenas informativo e não deve bloquear o operador.
                ErroTecnicoService.Registrar("TelaPrincipal.CarregarNomeEmpresa", erroEmpresa);
                nomeEmpresa = "EMPRESA";
            }
            finally
            {
                conexaoEmpresa.FecharConexao();
            }

            return nomeEmpresa;
        }

        private void BarraTitulo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, hence the ChangedButton check.
            // Maximized windows are not dragged from the title bar.
            if (e.ChangedButton == MouseButton.Left && WindowState == WindowState.Normal)
                DragMove();
        }

        private void Minimizar_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Toggles between maximized and normal. StateChanged then updates the button's glyph and
        /// tooltip.
        /// </summary>
        private void Maximizar_Click(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void AtualizarBotaoMaximizarJanela()
        {
            if (BtnMaximizarJanela == null) return;
            bool janelaMaximizada = WindowState == WindowState.Maximized;
            BtnMaximizarJanela.Content = janelaMaximizada ? "\uE923" : "\uE922";
            BtnMaximizarJanela.ToolTip = janelaMaximizada ? "Restaurar" : "Maximizar";
        }

        /// <summary>
        /// Builds the seven-day revenue series. It ends with today, excludes cancelled sales, and
        /// takes each day's net as total minus discount plus surcharge, with NULL counted as zero.
        /// Query errors pop a message box instead of failing silently.
        /// </summary>
        private void CarregarGraficoFaturamento()
        {
            try
            {
                con.AbrirConexao();

                string sqlGrafico = @"
                    SELECT DATE(data_venda) AS Dia,
                           SUM(IFNULL(valor_total, 0) - IFNULL(desconto, 0) + IFNULL(acrescimo, 0)) AS Total_Dia
                    FROM vendas
                    WHERE data_venda >= CURDATE() - INTERVAL 6 DAY
                      AND data_venda < CURDATE() + INTERVAL 1 DAY
                      AND status <> 'Cancelada'
                    GROUP BY DATE(data_venda)
                    ORDER BY DATE(data_venda) ASC";

                MySqlCommand cmdGrafico = new MySqlCommand(sqlGrafico, con.con);
                Dictionary<DateTime, decimal> vendasPorDia = new Dictionary<DateTime, decimal>();

                using (MySqlDataReader leitor = cmdGrafico.ExecuteReader())
                {
                    while (leitor.Read())
                    {
                        // The date from MySQL is normalized to midnight, so it matches the
                        // DateTime.Today.AddDays keys used in the loop below.
                        DateTime dia = Convert.ToDateTime(leitor["Dia"]).Date;
                        vendasPorDia[dia] = Convert.ToDecimal(leitor["Total_Dia"]);
                    }
                }

                DateTime hoje = DateTime.Today;
                ChartValues<decimal> valores = new ChartValues<decimal>();
                List<string> labels = new List<string>();
                decimal total7Dias = 0;
                decimal melhorDia = 0;
                DateTime dataMelhorDia = hoje;

                // Walks from six days ago to today, so the chart always has seven points. Days
                // with no sales get zero. The best day changes only when a value is strictly
                // greater, so ties keep the earlier day, and all-zero weeks leave it at today with
                // value zero.
                for (int i = 6; i >= 0; i--)
                {
                    DateTime dataAnalisada = hoje.AddDays(-i);
                    decimal valorDia = vendasPorDia.TryGetValue(dataAnalisada, out decimal valorEncontrado)
                        ? valorEncontrado
                        : 0m;
                    valores.Add(valorDia);
                    labels.Add(dataAnalisada == hoje ? "Hoje" : dataAnalisada.ToString("dd/MM"));

                    total7Dias += valorDia;
                    if (valorDia > melhorDia)
                    {
                        melhorDia = valorDia;
                        dataMelhorDia = dataAnalisada;
                    }
                }

                // Line and fill colors follow the theme. The area fill fades from a stronger to an
                // almost transparent alpha of the same hue.
                var corLinha = temaNeon ? AppTemaService.Brush("#56BEA6") : AppTemaService.Brush("#2E8B72");
                var corArea = temaNeon
                    ? Color.FromArgb(95, 42, 139, 105)
                    : Color.FromArgb(75, 46, 139, 114);
                var corAreaTransparente = temaNeon
                    ? Color.FromArgb(8, 102, 199, 185)
                    : Color.FromArgb(5, 46, 139, 114);

                GraficoFaturamento.Series = new SeriesCollection
                {
                    new LineSeries
                    {
                        // The fill gradient at 90 degrees runs top to bottom, under a slightly
                        // smoothed line. Point labels are turned off, and the tooltip shows the
                        // value in currency.
                        Title = "Faturamento",
                        Values = valores,
                        Stroke = corLinha,
                        Fill = new LinearGradientBrush(corArea, corAreaTransparente, 90),
                        PointForeground = corLinha,
                        PointGeometrySize = 6,
                        StrokeThickness = 2.5,
                        LineSmoothness = 0.35,
                        DataLabels = false,
                        LabelPoint = point => point.Y.ToString("C2")
                    }
                };

                // The axis step grows with the best day: 500 from 1000 up, 200 from 500, 50 from
                // 100, otherwise 20.
                decimal incrementoEixo = melhorDia >= 1000 ? 500 : melhorDia >= 500 ? 200 : melhorDia >= 100 ? 50 : 20;
                // The top of the axis is 18 percent above the best day, rounded up to a multiple
                // of the step. For example, a best day of 1234 uses step 500: 1234 × 1.18 =
                // 1456.12, divided by 500 is 2.91, rounded up to 3, which gives 1500. A best day
                // of 350 gives 413 / 50 = 8.26, so 9 × 50 = 450. With no sales the maximum is 100.
                decimal maximoEixo = melhorDia <= 0 ? 100 : Math.Ceiling(melhorDia * 1.18m / incrementoEixo) * incrementoEixo;

                EixoXDias.Labels = labels;
                EixoYValores.MinValue = 0;
                EixoYValores.MaxValue = Convert.ToDouble(maximoEixo);
                lblGraficoTotal7Dias.Text = total7Dias.ToString("C2");
                // The average always divides by seven, so days without sales lower it.
                lblGraficoMediaDia.Text = (total7Dias / 7m).ToString("C2");
                lblGraficoMelhorDia.Text = melhorDia > 0 ? $"{dataMelhorDia:dd/MM} · {melhorDia:C2}" : "Sem vendas";
                // Asks the chart to redraw with the new series and axis limits.
                GraficoFaturamento.Update(true, true);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar gráfico: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Hides only the delivery, register closing and HR buttons. The other modules stay visible
        /// and are checked at click time through PermissaoService.Exigir.
        /// </summary>
        private void VerificarPermissoes()
        {
            // Aplica a matriz de permissoes aos botões do menu.
            BtnEntregas.Visibility = Sessao.TemPermissao("enviar_entrega")
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnFechamentoCaixa.Visibility = Sessao.TemPermissao("fechar_caixa")
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnRecursosHumanos.Visibility = Sessao.TemPermissao("funcionarios")
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Reloads the session's permissions and reapplies button visibility. The heartbeat passes
        /// its already open connection; other callers get a secondary connection disposed at the
        /// end of the block. Nothing happens without a logged-in user or during a logout.
        /// </summary>
        private void AtualizarPermissoesDaSessao(MySqlConnector.MySqlConnection conexaoAberta = null)
        {
            // As permissões podem mudar enquanto o computador permanece aberto.
            // Recarrega a sessão e atualiza a visibilidade dos botões da tela.
            if (Sessao.IdUsuario <= 0 || isDeslogando)
                return;

            try
            {
                if (conexaoAberta != null)
                {
                    PermissaoService.AtualizarPermissoesSessao(conexaoAberta);
                }
                else
                {
                    using var conexao = con.CriarConexaoSecundaria();
                    conexao.Open();
                    PermissaoService.AtualizarPermissoesSessao(conexao);
                }

                VerificarPermissoes();
            }
            catch
            {
                // Em falha de rede, mantém os botões atuais; o próximo ciclo tenta novamente.
            }
        }

        /// <summary>
        /// The loaders run in sequence on the UI thread, and each one catches its own exceptions,
        /// so one failing query does not stop the later ones. Some of them show a message box on
        /// failure, which can interrupt a refresh several times.
        /// </summary>
        public void AtualizarDashboard()
        {
            GerarSalariosMensaisPendentes();
            CarregarTotalVendasDia();
            CarregarTotalCaixaLogado();
            CarregarTotalReceber();
            CarregarStatusCaixa();
            CarregarUltimasVendas();
            CarregarEstoqueBaixo();
            CarregarLembreteContas();
            CarregarGraficoFaturamento();
        }

        private void CarregarTotalVendasDia()
        {
            try
            {
                // Um único serviço concentra o financeiro atualizado em todas as telas.
                decimal recebidoVendasHoje = ResumoFinanceiroService.ObterRecebidoVendasHoje();
                // The figure is white in both themes, because it sits on the colored
                // received-today card.
                if (txtTotalVendasHoje != null)
                {
                    txtTotalVendasHoje.Text = recebidoVendasHoje.ToString("C2");
                    txtTotalVendasHoje.Foreground = AppTemaService.Brush("#FFFFFF");
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("TelaPrincipal.CarregarTotalVendasDia", ex);
                Console.WriteLine("Erro ao carregar total recebido do dia: " + ex.Message);
            }
        }

        private void CarregarTotalCaixaLogado()
        {
            try
            {
                // A null summary means this user has no open register. The card then shows zero, a
                // gray tone and a closed-register caption.
                ResumoFinanceiro resumo = ResumoFinanceiroService.ObterCaixaAbertoUsuario(Sessao.IdUsuario);

                if (resumo != null)
                {
                    txtTotalCaixaLogado.Text = resumo.TotalRecebidoVendas.ToString("C2");
                    // Positive receipts are highlighted in orange tones. Zero keeps the muted gray
                    // of the active theme.
                    txtTotalCaixaLogado.Foreground = temaNeon
                        ? (resumo.TotalRecebidoVendas > 0 ? AppTemaService.Brush("#FFC166") : AppTemaService.Brush("#C4CFD1"))
                        : (resumo.TotalRecebidoVendas > 0 ? Brushes.DarkOrange : Brushes.Gray);
                    txtInfoCaixaLogado.Text = "Caixa " + resumo.IdCaixa;
                }
                else
                {
                    txtTotalCaixaLogado.Text = 0m.ToString("C2");
                    txtTotalCaixaLogado.Foreground = temaNeon ? AppTemaService.Brush("#C4CFD1") : Brushes.Gray;
                    txtInfoCaixaLogado.Text = "Caixa fechado";
                }
            }
            catch (Exception erroCaixaLogado)
            {
                ErroTecnicoService.Registrar("TelaPrincipal.CarregarTotalCaixaLogado", erroCaixaLogado);
                Console.WriteLine("Erro ao carregar total do caixa logado: " + erroCaixaLogado.Message);
                txtTotalCaixaLogado.Text = 0m.ToString("C2");
                txtTotalCaixaLogado.Foreground = temaNeon ? AppTemaService.Brush("#C4CFD1") : Brushes.Gray;
                txtInfoCaixaLogado.Text = "Erro ao carregar";
            }
        }

        private void CarregarTotalReceber()
        {
            try
            {
                con.AbrirConexao();
                // Sums the open balance of every pending receivable, with valor_pago NULL counted
                // as zero. For example, a 100 entry with 30 paid and a 50 entry with nothing paid
                // give 70 + 50 = 120. The outer IFNULL makes an empty set return 0.
                string sqlReceber = "SELECT IFNULL(SUM(valor - IFNULL(valor_pago, 0)), 0) FROM contas_receber WHERE status = 'Pendente'";
                MySqlCommand cmdReceber = new MySqlCommand(sqlReceber, con.con);
                object result = cmdReceber.ExecuteScalar();
                decimal totalReceberHoje = result != null && result != DBNull.Value ? Convert.ToDecimal(result) : 0;
                txtTotalReceber.Text = totalReceberHoje.ToString("C2");

                // In the light theme the color set by the theme method is kept, so only neon
                // reapplies its color here.
                if (temaNeon)
                {
                    txtTotalReceber.Foreground = AppTemaService.Brush("#75C9DB");
                    txtTotalReceber.Effect = null;
                }
            }
            catch (Exception erroReceber) { Console.WriteLine("Erro Contas Receber: " + erroReceber.Message); }
            finally { con.FecharConexao(); }
        }

        private void CarregarStatusCaixa()
        {
            try
            {
                con.AbrirConexao();
                // Looks only at this user's most recent register row, by highest id. Only a status
                // equal to ABERTO, ignoring case, counts as open. No row at all is shown as
                // closed.
                string sqlStatus = "SELECT id, status FROM caixa WHERE usuario_id = @idUsuario ORDER BY id DESC LIMIT 1";
                MySqlCommand cmdStatus = new MySqlCommand(sqlStatus, con.con);
                cmdStatus.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);

                using (MySqlDataReader leitor = cmdStatus.ExecuteReader())
                {
                    if (leitor.Read())
                    {
                        string statusAtual = leitor["status"]?.ToString()?.ToUpper() ?? "FECHADO";
                        if (statusAtual == "ABERTO")
                        {
                            lblStatusCaixa.Text = "Aberto";
                            lblStatusCaixa.Foreground = temaNeon ? AppTemaService.Brush("#69E49C") : Brushes.MediumSeaGreen;
                        }
                        else
                        {
                            lblStatusCaixa.Text = "Fechado";
                            lblStatusCaixa.Foreground = temaNeon ? AppTemaService.Brush("#FB7185") : Brushes.IndianRed;
                        }

                        // Exibe o usuário logado como operador; sem nome, mostra "Admin".
                        string nomeExibir = !string.IsNullOrEmpty(Sessao.NomeUsuario) ? Sessao.NomeUsuario : "Admin";
                        // Both branches show the same title and operator line. An empty session
                        // name falls back to Admin.
                        lblTituloStatusCaixa.Text = "Status do Caixa";
                        lblOperadorCaixa.Text = "Operador: " + nomeExibir;
                    }
                    else
                    {
                        lblStatusCaixa.Text = "Fechado";
                        lblStatusCaixa.Foreground = temaNeon ? AppTemaService.Brush("#FB7185") : Brushes.IndianRed;

                        // Caixa fechado, mas usa o usuário atual logado
                        string nomeExibir = !string.IsNullOrEmpty(Sessao.NomeUsuario) ? Sessao.NomeUsuario : "Admin";
                        lblTituloStatusCaixa.Text = "Status do Caixa";
                        lblOperadorCaixa.Text = "Operador: " + nomeExibir;
                    }
                }
            }
            catch (Exception erroStatus) { MensagemBox.Show("Erro ao buscar o status do caixa:\n" + erroStatus.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { con.FecharConexao(); }
        }

        private void CarregarUltimasVendas()
        {
            try
            {
                con.AbrirConexao();

                // Today's non-cancelled sales, newest id first, limited to 20. The description
                // column holds CUPOM # plus the sale id, and the quantity is the sum of that
                // sale's items. The payment label is picked in order: on-account, delivery
                // collection, customer credit used with no cash, card or PIX, then a single
                // method. Everything else is MÚLTIPLO. A card sale with empty tipo_cartao reads
                // CARTÃO. For example, 10 in cash plus 5 by PIX is MÚLTIPLO, and a sale with all
                // three amounts at zero and no credit use also falls to MÚLTIPLO.
                string sqlUltimasVendas = @"
                    SELECT 
                        v.id, 
                        DATE_FORMAT(v.data_venda, '%H:%i') as Hora, 
                        CONCAT('CUPOM #', v.id) AS nome_produto, 
                        (SELECT SUM(quantidade) FROM itens_venda WHERE id_venda = v.id) as quantidade, 
                        (v.valor_total - v.desconto + v.acrescimo) AS subtotal,
                        CASE 
                            WHEN v.eh_fiado = 1 THEN 'FIADO'
                            WHEN EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = v.id AND e.cobrar_na_entrega = 1)
                                THEN 'COBRANÇA ENTREGA'
                            WHEN EXISTS (
                                SELECT 1
                                FROM cliente_credito_valor_movimentos movCred
                                WHERE movCred.id_venda = v.id
                                  AND UPPER(IFNULL(movCred.tipo, '')) = 'USO'
                            )
                            AND IFNULL(v.pago_dinheiro, 0) = 0
                            AND IFNULL(v.pago_cartao, 0) = 0
                            AND IFNULL(v.pago_pix, 0) = 0 THEN 'CRÉDITO CLIENTE'
                            WHEN (v.pago_dinheiro > 0 AND v.pago_cartao = 0 AND v.pago_pix = 0) THEN 'DINHEIRO'
                            WHEN (v.pago_pix > 0 AND v.pago_dinheiro = 0 AND v.pago_cartao = 0) THEN 'PIX'
                            WHEN (v.pago_cartao > 0 AND v.pago_dinheiro = 0 AND v.pago_pix = 0) THEN IF(v.tipo_cartao != '', v.tipo_cartao, 'CARTÃO')
                            ELSE 'MÚLTIPLO'
                        END AS tipo_pagamento 
                    FROM vendas v 
                    WHERE DATE(v.data_venda) = CURDATE() 
                    AND v.status <> 'Cancelada'
                    ORDER BY v.id DESC 
                    LIMIT 20";

                MySqlDataAdapter da = new MySqlDataAdapter(sqlUltimasVendas, con.con);
                DataTable dtVendas = new DataTable();
                da.Fill(dtVendas);

                // The grid is bound to the table's DefaultView, which is what the Enter and
                // double-click openers read as DataRowView.
                if (gridUltimasVendas != null) gridUltimasVendas.ItemsSource = dtVendas.DefaultView;
            }
            catch (Exception ex) { Console.WriteLine("Erro Últimas Vendas: " + ex.Message); }
            finally { con.FecharConexao(); }
        }

        private void CarregarEstoqueBaixo()
        {
            try
            {
                // The query below treats a NULL active flag as active and NULL stock or minimum as
                // zero, so a product with neither set (0 <= 0) shows as critical. Suggested
                // restock is max(minimum − stock, 0). Units KG, LT, L, MT and M are formatted with
                // three decimals in pt_BR, other units with none. For example, stock −1.5 KG with
                // a minimum of 2 gives restock 3.5, shown as 3,500, and status CRÍTICO. Stock 2 UN
                // with a minimum of 5 gives restock 3 and status BAIXO. Critical rows come first,
                // then the largest restock, then the description.
                con.AbrirConexao();

                // Painel operacional: mostra todos os produtos em ou abaixo do mínimo,
                // deixando o operador ver o estoque atual, o mínimo e a reposição sugerida.
                string sqlEstoque = @"
                    SELECT
                        p.id,
                        p.descricao,
                        p.unidade,
                        p.estoque,
                        p.estoque_minimo,
                        p.fornecedor_id,
                        IFNULL(f.nome, 'Sem fornecedor') AS fornecedor,
                        GREATEST(IFNULL(p.estoque_minimo, 0) - IFNULL(p.estoque, 0), 0) AS reposicao_sugerida,
                        CASE
                            WHEN UPPER(IFNULL(p.unidade, '')) IN ('KG', 'LT', 'L', 'MT', 'M') THEN FORMAT(IFNULL(p.estoque, 0), 3, 'pt_BR')
                            ELSE FORMAT(IFNULL(p.estoque, 0), 0, 'pt_BR')
                        END AS estoque_formatado,
                        CASE
                            WHEN UPPER(IFNULL(p.unidade, '')) IN ('KG', 'LT', 'L', 'MT', 'M') THEN FORMAT(IFNULL(p.estoque_minimo, 0), 3, 'pt_BR')
                            ELSE FORMAT(IFNULL(p.estoque_minimo, 0), 0, 'pt_BR')
                        END AS estoque_minimo_formatado,
                        CASE
                            WHEN UPPER(IFNULL(p.unidade, '')) IN ('KG', 'LT', 'L', 'MT', 'M') THEN FORMAT(GREATEST(IFNULL(p.estoque_minimo, 0) - IFNULL(p.estoque, 0), 0), 3, 'pt_BR')
                            ELSE FORMAT(GREATEST(IFNULL(p.estoque_minimo, 0) - IFNULL(p.estoque, 0), 0), 0, 'pt_BR')
                        END AS reposicao_sugerida_formatada,
                        CASE
                            WHEN IFNULL(p.estoque, 0) <= 0 THEN 'CRÍTICO'
                            ELSE 'BAIXO'
                        END AS status_estoque
                    FROM produtos p
                    LEFT JOIN fornecedores f ON f.id = p.fornecedor_id
                    WHERE IFNULL(p.ativo, 1) = 1
                      AND IFNULL(p.estoque, 0) <= IFNULL(p.estoque_minimo, 0)
                    ORDER BY
                        CASE WHEN IFNULL(p.estoque, 0) <= 0 THEN 0 ELSE 1 END,
                        reposicao_sugerida DESC,
                        p.descricao ASC";

                MySqlDataAdapter da = new MySqlDataAdapter(sqlEstoque, con.con);
                DataTable dtEstoque = new DataTable();
                da.Fill(dtEstoque);

                if (gridEstoqueBaixo != null)
                {
                    gridEstoqueBaixo.ItemsSource = dtEstoque.DefaultView;
                    // DataTable.Select ignores the view's RowFilter, so these counts always cover
                    // the full result, even while a filter is active.
                    int quantidadeCriticos = dtEstoque.Select("status_estoque = 'CRÍTICO'").Length;
                    int quantidadeBaixos = dtEstoque.Select("status_estoque = 'BAIXO'").Length;
                    lblResumoEstoqueCriticos.Text = $"{quantidadeCriticos} Críticos";
                    lblResumoEstoqueBaixos.Text = $"{quantidadeBaixos} Baixos";
                    // The new DataTable brings a new DefaultView with no filter, so the chosen
                    // stock filter is applied again. This also toggles the empty-state panel.
                    AplicarFiltroEstoquePainel();
                }
            }
            catch (Exception ex) { Console.WriteLine("Erro Estoque: " + ex.Message); }
            finally { con.FecharConexao(); }
        }

        // Abre a tela de produtos daquele item específico
        private void AbrirProdutoEstoque_Click(object sender, RoutedEventArgs e)
        {
            // The row button's DataContext is its row. Selecting it first lets the shared opener
            // read SelectedItem, as it does for Enter and double-click.
            if (sender is Button btn && btn.DataContext is DataRowView dr)
            {
                gridEstoqueBaixo.SelectedItem = dr;
                AbrirProdutoEstoqueBaixoSelecionado();
            }
        }

        private void CarregarLembreteContas()
        {
            try
            {
                // The query lists every bill not marked PAGO or PAGA (trimmed and upper-cased,
                // with NULL status counted as unpaid) and due within three days from today,
                // including bills overdue by any number of days. A bill due yesterday is ATRASADA
                // with action Pagar. One due today is VENCE_HOJE, also Pagar. One due in two days
                // is A_VENCER with action Opções. Rows are ordered by due date.
                con.AbrirConexao();

                // Alerta operacional: inclui tudo que vence até 3 dias e mantém as contas pagas fora da listagem.
                string sqlLembrete = @"SELECT cp.id, cp.descricao, f.nome as fornecedor, cp.valor, cp.data_vencimento as vencimento,
                                      CASE
                                          WHEN cp.data_vencimento < CURDATE() THEN 'ATRASADA'
                                          WHEN cp.data_vencimento = CURDATE() THEN 'VENCE_HOJE'
                                          ELSE 'A_VENCER'
                                      END AS situacao_prazo,
                                      CASE
                                          WHEN cp.data_vencimento <= CURDATE() THEN 'Pagar'
                                          ELSE 'Opções'
                                      END AS acao_label
                               FROM contas_pagar cp 
                               LEFT JOIN fornecedores f ON cp.fornecedor_id = f.id 
                               WHERE UPPER(TRIM(IFNULL(cp.status, ''))) NOT IN ('PAGO', 'PAGA')
                               AND DATE(cp.data_vencimento) <= DATE_ADD(CURDATE(), INTERVAL 3 DAY)
                               ORDER BY cp.data_vencimento ASC";

                // The grid is bound to the DefaultView, where AplicarFiltroContasPainel sets
                // RowFilter.
                MySqlDataAdapter da = new MySqlDataAdapter(sqlLembrete, con.con);
                DataTable dtContas = new DataTable();
                da.Fill(dtContas);

                if (gridContasPagar != null)
                {
                    gridContasPagar.ItemsSource = dtContas.DefaultView;
                    gridContasPagar.Visibility = Visibility.Visible;
                    pnlContasPagarVazio.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception erroContas)
            {
                MensagemBox.Show("Erro ao carregar Contas a Pagar no Dashboard:\n" + erroContas.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void GridUltimasVendas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AbrirUltimaVendaSelecionada();
        }

        /// <summary>
        /// The four contas filter handlers only store their key and call AplicarFiltroContasPainel,
        /// which applies the filter and restyles all four buttons.
        /// </summary>
        private void BtnFiltrarContasAtrasadas_Click(object sender, RoutedEventArgs e)
        {
            filtroContasPainel = "ATRASADA";
            AplicarFiltroContasPainel();
        }

        private void BtnLimparFiltroContas_Click(object sender, RoutedEventArgs e)
        {
            filtroContasPainel = "TODAS";
            AplicarFiltroContasPainel();
        }

        private void BtnFiltrarContasHoje_Click(object sender, RoutedEventArgs e)
        {
            filtroContasPainel = "VENCE_HOJE";
            AplicarFiltroContasPainel();
        }

        private void BtnFiltrarContasProximas_Click(object sender, RoutedEventArgs e)
        {
            filtroContasPainel = "A_VENCER";
            AplicarFiltroContasPainel();
        }

        private void AplicarFiltroContasPainel()
        {
            // Before the first load the grid has no DataView, so the selected key is kept but
            // nothing is filtered yet.
            if (!(gridContasPagar?.ItemsSource is DataView dv))
                return;

            // Each key becomes a DataView RowFilter expression on situacao_prazo; TODAS and any
            // unknown key give an empty filter, which shows every row.
            dv.RowFilter = filtroContasPainel switch
            {
                "ATRASADA" => "situacao_prazo = 'ATRASADA'",
                "VENCE_HOJE" => "situacao_prazo = 'VENCE_HOJE'",
                "A_VENCER" => "situacao_prazo = 'A_VENCER'",
                _ => string.Empty
            };

            AtualizarBotoesFiltroContas();
            // The count is taken after filtering. When the filtered view is empty, the grid is
            // hidden and the empty-state panel is shown.
            bool semRegistros = dv.Count == 0;
            gridContasPagar.Visibility = semRegistros ? Visibility.Collapsed : Visibility.Visible;
            pnlContasPagarVazio.Visibility = semRegistros ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AtualizarBotoesFiltroContas()
        {
            // Highlights the button whose key matches filtroContasPainel and resets the other
            // three to their normal colors.
            AplicarEstadoFiltro(btnLimparFiltroContas, filtroContasPainel == "TODAS", "#0E665A", "#FFFFFF", "#168B7A", "#FFFFFF");
            AplicarEstadoFiltro(btnFiltrarContasAtrasadas, filtroContasPainel == "ATRASADA", "#B52F2F", "#FFFFFF", "#E14B4B", "#FFFFFF");
            AplicarEstadoFiltro(btnFiltrarContasHoje, filtroContasPainel == "VENCE_HOJE", "#B67816", "#FFFFFF", "#E5A12E", "#FFFFFF");
            AplicarEstadoFiltro(btnFiltrarContasProximas, filtroContasPainel == "A_VENCER", "#365F92", "#FFFFFF", "#4F82C0", "#FFFFFF");
        }

        private void BtnEstoqueTodos_Click(object sender, RoutedEventArgs e)
        {
            filtroEstoquePainel = "TODOS";
            AplicarFiltroEstoquePainel();
        }

        private void BtnEstoqueCriticos_Click(object sender, RoutedEventArgs e)
        {
            filtroEstoquePainel = "CRÍTICO";
            AplicarFiltroEstoquePainel();
        }

        private void BtnEstoqueBaixos_Click(object sender, RoutedEventArgs e)
        {
            filtroEstoquePainel = "BAIXO";
            AplicarFiltroEstoquePainel();
        }

        private void AplicarFiltroEstoquePainel()
        {
            if (!(gridEstoqueBaixo?.ItemsSource is DataView dataView))
                return;

            dataView.RowFilter = filtroEstoquePainel switch
            {
                "CRÍTICO" => "status_estoque = 'CRÍTICO'",
                "BAIXO" => "status_estoque = 'BAIXO'",
                _ => string.Empty
            };

            // AplicarEstadoFiltro styles the three buttons first. The lines after it then override
            // border color and thickness, so every stock button ends with a 1-pixel border and the
            // selected one is told apart only by color. Keep that order if either step changes.
            AplicarEstadoFiltro(btnEstoqueTodos, filtroEstoquePainel == "TODOS", "#2563EB", "#FFFFFF", "#3B82F6", "#FFFFFF");
            AplicarEstadoFiltro(btnEstoqueCriticos, filtroEstoquePainel == "CRÍTICO", "#DC2626", "#FFFFFF", "#EF4444", "#FFFFFF");
            AplicarEstadoFiltro(btnEstoqueBaixos, filtroEstoquePainel == "BAIXO", "#D97706", "#FFFFFF", "#F59E0B", "#FFFFFF");
            btnEstoqueTodos.BorderBrush = AppTemaService.Brush(filtroEstoquePainel == "TODOS" ? "#2563EB" : "#3B82F6");
            btnEstoqueCriticos.BorderBrush = AppTemaService.Brush(filtroEstoquePainel == "CRÍTICO" ? "#DC2626" : "#EF4444");
            btnEstoqueBaixos.BorderBrush = AppTemaService.Brush(filtroEstoquePainel == "BAIXO" ? "#D97706" : "#F59E0B");
            btnEstoqueTodos.BorderThickness = new Thickness(1);
            btnEstoqueCriticos.BorderThickness = new Thickness(1);
            btnEstoqueBaixos.BorderThickness = new Thickness(1);

            bool semRegistros = dataView.Count == 0;
            gridEstoqueBaixo.Visibility = semRegistros ? Visibility.Collapsed : Visibility.Visible;
            pnlEstoqueBaixoVazio.Visibility = semRegistros ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The border takes the same color as the background, and the selected button gets a
        /// 2-pixel border instead of 1.
        /// </summary>
        private static void AplicarEstadoFiltro(
            Button botao,
            bool selecionado,
            string fundoSelecionado,
            string textoSelecionado,
            string fundoNormal,
            string textoNormal)
        {
            botao.Background = AppTemaService.Brush(selecionado ? fundoSelecionado : fundoNormal);
            botao.Foreground = AppTemaService.Brush(selecionado ? textoSelecionado : textoNormal);
            string bordaFundo = selecionado ? fundoSelecionado : fundoNormal;
            botao.BorderBrush = AppTemaService.Brush(bordaFundo);
            botao.BorderThickness = selecionado ? new Thickness(2) : new Thickness(1);
        }

        private void AbrirContaPagar_Click(object sender, RoutedEventArgs e)
        {
            // Selects the clicked row, then reuses the same opener that Enter and double-click
            // use.
            if (sender is Button btn && btn.DataContext is DataRowView dr)
            {
                gridContasPagar.SelectedItem = dr;
                AbrirContaPagarSelecionada();
            }
        }
        private void gridContasPagar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AbrirContaPagarSelecionada();
        }
        private void GridEstoqueBaixo_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AbrirProdutoEstoqueBaixoSelecionado();
        }

        private bool AbrirUltimaVendaSelecionada()
        {
            // Returns false with no selection, so Enter is not marked handled. Because the details
            // window is modal, the dashboard refresh comes from this window's Activated event when
            // it closes.
            if (!(gridUltimasVendas.SelectedItem is DataRowView linhaVenda))
                return false;

            // The dashboard lists today's sales, so the selected one opens on today's date.
            FrmUltimasVendas janelaVendas = new FrmUltimasVendas(Convert.ToInt32(linhaVenda["id"]), DateTime.Today);
            janelaVendas.Owner = this;
            janelaVendas.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            janelaVendas.ShowDialog();
            return true;
        }

        private bool AbrirContaPagarSelecionada()
        {
            // A denied permission returns true, so the Enter key counts as handled even though
            // nothing opens.
            if (!PermissaoService.Exigir("contas_pagar", "Contas a pagar"))
                return true;

            // Opens the bill only when the row has an id column that parses as an integer. If the
            // accounts window is already open, it is brought forward and pointed at this bill
            // instead of a second one being created.
            if (gridContasPagar.SelectedItem is DataRowView linhaSelecionada &&
                linhaSelecionada.Row.Table.Columns.Contains("id") &&
                int.TryParse(linhaSelecionada["id"]?.ToString(), out int idConta))
            {
                AbrirJanela<FrmContasPagar>(
                    () => new FrmContasPagar(idConta),
                    tela => tela.AbrirContaDoPainel(idConta));
                return true;
            }
            return false;
        }

        private bool AbrirProdutoEstoqueBaixoSelecionado()
        {
            // A denial is treated as handled, as in the bills opener.
            if (!PermissaoService.Exigir("produtos", "Produtos/estoque"))
                return true;

            if (gridEstoqueBaixo.SelectedItem is DataRowView linhaSelecionada)
            {
                // The product id is converted directly. An existing products window is brought
                // forward and moved to this product.
                int idProdutoClicado = Convert.ToInt32(linhaSelecionada["id"]);
                AbrirJanela<FrmProduto>(
                    () => new FrmProduto(idProdutoClicado),
                    tela => tela.AbrirProdutoDoPainel(idProdutoClicado));
                return true;
            }
            return false;
        }

        private void GridEstoqueBaixo_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // As cores de alerta por linha valem apenas no tema padrão (claro);
            // no tema neon a grade mantém a paleta escura.
            if (temaNeon || !(e.Row.DataContext is DataRowView linha) || !decimal.TryParse(linha["estoque"]?.ToString(), out decimal qtdEstoque))
                return;

            // Rows whose stock is zero or negative count as critical, matching CRÍTICO in the SQL.
            bool isCritico = qtdEstoque <= 0;
            // Worked example: a critical row at index 0 is white and at index 1 light gray. A low
            // row alternates between two amber tints. Both get a 3-pixel left border, red for
            // critical and amber for low.
            var rowAlternate = e.Row.GetIndex() % 2 == 0;

            // Contraste verdadeiro para o estoque baixo: fundo claro, linha colorida e texto escuro.
            e.Row.Background = AppTemaService.Brush(isCritico
                ? (rowAlternate ? "#FFFFFF" : "#F5F7F9")
                : (rowAlternate ? "#FFFBEB" : "#FEF9E7"));
            e.Row.Foreground = AppTemaService.Brush("#334155");
            e.Row.BorderBrush = AppTemaService.Brush(isCritico ? "#EF4444" : "#F59E0B");
            e.Row.BorderThickness = new Thickness(3, 0, 0, 0);
        }

        private void GridContasPagar_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // No tema padrão (claro), as linhas alternam entre branco e cinza claro, sem borda;
            // no tema neon a grade mantém a paleta escura.
            if (temaNeon || !(e.Row.DataContext is DataRowView linha) || linha["vencimento"] == DBNull.Value)
                return;

            // Alternates white and light gray by row index and clears any border a reused row
            // container may still carry.
            e.Row.Background = AppTemaService.Brush(e.Row.GetIndex() % 2 == 0 ? "#FFFFFF" : "#F3F4F6");
            e.Row.Foreground = AppTemaService.Brush("#1F2937");
            e.Row.BorderBrush = Brushes.Transparent;
            e.Row.BorderThickness = new Thickness(0);
        }

        /// <summary>
        /// Shortcut for windows with a parameterless constructor. No callback runs when an instance
        /// is already open.
        /// </summary>
        private void AbrirJanela<T>(bool atualizaDashboardAoFechar = true) where T : Window, new()
        {
            AbrirJanela<T>(() => new T(), null, atualizaDashboardAoFechar);
        }

        private void AbrirJanela<T>(
            Func<T> criarJanela,
            Action<T> aoAtivarExistente,
            bool atualizaDashboardAoFechar = true) where T : Window
        {
            // Keeps one window per type. The first open window of type T is brought to the front
            // and given the callback, and the method returns without creating a new one.
            foreach (Window ow in Application.Current.Windows)
            {
                if (ow is T janelaAberta)
                {
                    // Não abre duas telas do mesmo tipo nem para quem clica 2 vezes rapidamente.
                    App.TrazerJanelaParaFrente(ow);
                    aoAtivarExistente?.Invoke(janelaAberta);
                    return;
                }
            }

            T janela = criarJanela();

            // Only a newly created window refreshes the dashboard when it closes. An existing
            // window brought forward keeps whatever handler it already had.
            if (atualizaDashboardAoFechar)
                janela.Closed += (s, ev) => SolicitarAtualizacaoTela();

            App.PrepararJanelaAntesDeMostrar(janela);
            // Shown modeless, so several modules can be open alongside the main window.
            janela.Show();
        }

        /// <summary>
        /// Each menu handler checks its permission before opening. The callee shows the denial when
        /// access is missing.
        /// </summary>
        private void PDV_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("acessar_pdv", "Acessar PDV"))
                AbrirJanela<FrmPdv>();
        }

        private void BtnEntregas_Click(object sender, RoutedEventArgs e)
        {
            // Passing false skips the dashboard refresh when the deliveries window closes; the HR
            // and sales report windows do the same.
            if (PermissaoService.Exigir("enviar_entrega", "Central de entregas"))
                AbrirJanela<FrmEntregas>(false);
        }

        private void BtnContasReceber_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("contas_receber", "Contas a receber"))
                AbrirJanela<FrmContasReceber>();
        }

        private void BtnCliente_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("clientes", "Clientes"))
                AbrirJanela<FrmCliente>();
        }

        /// <summary>
        /// Opens the control panel under the setup permission.
        /// </summary>
        private void BtnConfig(object sender, RoutedEventArgs e)
        {
            // O próprio painel usa esta permissão nas abas configuráveis.
            if (PermissaoService.Exigir("setup", "Painel de controle"))
                AbrirJanela<FrmSetup>();
        }
        private void BtnProduto_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("produtos", "Produtos/estoque"))
                AbrirJanela<FrmProduto>();
        }

        private void BtnFornecedor_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("fornecedores", "Fornecedores"))
                AbrirJanela<FrmFornecedor>();
        }

        private void BtnContas(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("contas_pagar", "Contas a pagar"))
                AbrirJanela<FrmContasPagar>();
        }

        private void BtnContasFinanceiras_Click(object sender, RoutedEventArgs e)
        {
            // This module reuses the contas_pagar permission under a different label.
            if (PermissaoService.Exigir("contas_pagar", "Contas e saldos"))
                AbrirJanela<FrmContasFinanceiras>();
        }

        private void BtnRecursosHumanos_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("funcionarios", "Recursos Humanos"))
                AbrirJanela<FrmRecursosHumanos>(false);
        }

        private void BtnFechamentoCaixa_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("fechar_caixa", "Fechamento de caixa"))
                AbrirJanela<FrmFechamentoCaixa>();
        }

        private void BtnRelatorio_Click(object sender, RoutedEventArgs e)
        {
            if (PermissaoService.Exigir("relatorio_vendas", "Relatório de vendas"))
                AbrirJanela<FrmRelatorioVendas>(false);
        }

        private void FrmPrincipal_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // During a logout or after a forced end, the close goes ahead with no prompts or sync,
            // because ForcarDeslogar does its own cleanup.
            if (isDeslogando || Sessao.EncerramentoForcado)
                return;

            // While the exit sync is running, every Close attempt is cancelled.
            if (encerramentoSincronizando)
            {
                e.Cancel = true;
                return;
            }

            // Second pass, reached after the sync: runs backup, logout and shutdown, and lets the
            // close go ahead.
            if (encerramentoSincronizado)
            {
                FinalizarEncerramentoConfirmado();
                return;
            }

            MessageBoxResult confirmar;
            // When this user has an open register, a stronger warning is shown instead of the
            // plain exit prompt.
            if (VerificarSeTemCaixaAberto())
            {
                confirmar = MensagemBox.ShowFixaAoOwner(this, "⚠️ ATENÇÃO: O seu CAIXA AINDA ESTÁ ABERTO!\n\nSe sair do sistema agora, ele ficará pendente e bloqueado para o próximo turno.\n\nTem a certeza de que deseja fechar o sistema sem encerrar o caixa?", "Caixa Pendente Detectado", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            }
            else
            {
                confirmar = MensagemBox.ShowFixaAoOwner(this, "Deseja realmente sair do sistema?", "Encerrar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            }

            if (confirmar == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }

            // O encerramento confirmado sincroniza com o servidor antes de encerrar; a janela
            // aguarda no máximo alguns segundos para nao interromper lote/transmissão em curso.
            e.Cancel = true;
            // The flag is set before the sync starts, so a Close attempt in the meantime falls
            // into the cancel branch above.
            encerramentoSincronizando = true;
            _ = SincronizarEEncerrarAsync();
        }

        private async Task SincronizarEEncerrarAsync()
        {
            try
            {
                // Waits for whichever ends first, the sync or an 8-second delay. On timeout the
                // sync keeps running and is not awaited.
                await Task.WhenAny(
                    SincronizarGestorNoEncerramentoAsync(),
                    Task.Delay(TimeSpan.FromSeconds(8)));
            }
            finally
            {
                // Uma falha de rede nao pode impedir a decisao ja confirmada pelo operador.
                encerramentoSincronizando = false;
                // Close is posted at ApplicationIdle, so the Closing handler runs again later and
                // takes the encerramentoSincronizado branch.
                encerramentoSincronizado = true;
                Dispatcher.BeginInvoke(new Action(Close), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        /// <summary>
        /// Cancels any scheduled sync first, so it does not run alongside the exit sync. Exceptions
        /// are logged, so the task ends normally inside WhenAny.
        /// </summary>
        private static async Task SincronizarGestorNoEncerramentoAsync()
        {
            GestorRemotoService.CancelarSincronizacaoAgendada();
            try
            {
                await GestorRemotoService.SincronizarAsync();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("GestorRemoto.Encerramento", ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread. The backup is synchronous, with a wait cursor shown while it
        /// runs. The user's session row is released before LimparSessao, because
        /// LiberarUsuarioLogado reads the user id and token from Sessao.
        /// </summary>
        private void FinalizarEncerramentoConfirmado()
        {
            if (encerramentoFinalizado)
                return;
            encerramentoFinalizado = true;

            Mouse.OverrideCursor = Cursors.Wait;
            FazerBackupSilencioso();
            Mouse.OverrideCursor = null;

            timerSessao.Stop();
            timerRelogio.Stop();

            LiberarUsuarioLogado();

            Sessao.LimparSessao();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Records the logout for this user, machine and token on a secondary connection. Any error
        /// is ignored so the exit goes on. With no user id there is nothing to release.
        /// </summary>
        private void LiberarUsuarioLogado()
        {
            if (Sessao.IdUsuario <= 0)
                return;

            try
            {
                using var conexaoLogout = con.CriarConexaoSecundaria();
                conexaoLogout.Open();
                bool controleResultantesDisponivel =
                    ControleSessaoService.GarantirEstrutura(conexaoLogout);
                ControleSessaoService.RegistrarLogout(
                    conexaoLogout,
                    Sessao.IdUsuario,
                    minhaMaquina,
                    Sessao.TokenSessao,
                    controleResultantesDisponivel);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing token is created first, because the heartbeat check and any re-registration
        /// send Sessao.TokenSessao.
        /// </summary>
        private void ReafirmarSessaoAtual()
        {
            if (Sessao.IdUsuario <= 0)
                return;

            if (string.IsNullOrWhiteSpace(Sessao.TokenSessao))
                Sessao.TokenSessao = ControleSessaoService.GerarTokenSessao();

            try
            {
                // Não pode mais gravar online=1 cegamente. O método detecta login novo,
                // sessão substituída e registros antigos criados pela versão anterior.
                VerificarConexaoAtiva();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any query error counts as no open register, and the plain exit prompt is shown.
        /// </summary>
        private bool VerificarSeTemCaixaAberto()
        {
            try
            {
                con.AbrirConexao();
                string sql = "SELECT id FROM caixa WHERE usuario_id = @idUsuario AND status = 'Aberto' LIMIT 1";
                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario); // USA O ID DO USUÁRIO
                    return cmd.ExecuteScalar() != null;
                }
            }
            catch { return false; }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Returns true when automatic backup is not enabled for this computer. A failed backup
        /// shows a warning with the error and returns false.
        /// </summary>
        private bool FazerBackupSilencioso()
        {
            if (!BackupService.DeveExecutarBackupAutomaticoNesteComputador())
                return true;

            string pastaDestino = BackupService.PastaPadrao;

            BackupResultado resultado = BackupService.GerarBackup(pastaDestino, "automatico");

            if (resultado.Sucesso)
            {
                return true;
            }

            MensagemBox.Show("Falha interna no backup:\n" + resultado.Erro, "Erro de Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Deletes backup files matching the pattern in the folder when their creation time is more
        /// than 30 days old. The catch is outside the loop, so a failed delete stops the remaining
        /// deletions silently.
        /// </summary>
        private void LimparBackupsAntigos(string pasta)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(pasta);
                FileInfo[] arquivos = dir.GetFiles("Backup_Gestao_*.sql");
                foreach (var arq in arquivos)
                {
                    if (arq.CreationTime < DateTime.Now.AddDays(-30)) // Deleta arquivos com mais de 30 dias
                        arq.Delete();
                }
            }
            catch { }
        }


        private bool VerificarSenhaGerente()
        {
            // Admin (3) e Gerente (2) já têm acesso liberado.
            if (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3) return true;

            // Levels 2 and 3 return above without a prompt. Other users get a borderless popup
            // built in code. The confirm handler sets acessoLiberado through the closure, and the
            // value is read after ShowDialog returns.
            bool acessoLiberado = false;
            Window popupSenha = new Window { Width = 380, Height = 250, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            Border mainBorder = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(16), Padding = new Thickness(25), BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)), BorderThickness = new Thickness(1), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = 0.1, BlurRadius = 15, ShadowDepth = 3 } };
            StackPanel mainStack = new StackPanel();
            mainStack.Children.Add(new TextBlock { Text = "🔒 ACESSO RESTRITO", FontSize = 18, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 5) });
            mainStack.Children.Add(new TextBlock { Text = "Digite a senha do Gerente para continuar:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20) });
            PasswordBox txtSenha = new PasswordBox { Height = 45, FontSize = 24, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 20), HorizontalContentAlignment = HorizontalAlignment.Center, Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), BorderThickness = new Thickness(0) };
            mainStack.Children.Add(txtSenha);

            System.Windows.Controls.Primitives.UniformGrid botoesGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            Button btnCancelar = new Button { Content = "Cancelar", Height = 45, Background = Brushes.Transparent, Foreground = Brushes.Gray, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 5, 0), Cursor = System.Windows.Input.Cursors.Hand };
            Button btnConfirmar = new Button
            {
                Content = "AUTORIZAR",
                Height = 45,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Only the confirm button gets this template: a border with 8-pixel rounded corners
            // whose background is bound to the button's Background, and centered content.
            ControlTemplate rounded = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            border.AppendChild(content);
            rounded.VisualTree = border;

            btnConfirmar.Template = rounded;

            btnCancelar.Click += (s, ev) => popupSenha.Close();
            btnConfirmar.Click += (s, ev) =>
            {
                // A blank password does nothing, and the popup stays open.
                if (string.IsNullOrWhiteSpace(txtSenha.Password)) return;
                try
                {
                    Conexao conVal = new Conexao(); conVal.AbrirConexao();
                    // Exige nível mínimo de Gerente (2).
                    int idUsuario;
                    string nomeUsuario;
                    // Accepts a password belonging to a user of level 2 or higher. On success the
                    // popup closes with access granted. On failure the box is cleared and
                    // refocused for another try.
                    if (UsuarioSenhaService.ValidarSenhaNivel(conVal.con, txtSenha.Password, 2, out idUsuario, out nomeUsuario))
                    { acessoLiberado = true; popupSenha.Close(); }
                    else { MensagemBox.Show("Acesso Negado!\nSenha incorreta ou usuário não possui privilégios de Gerente.", "Segurança", MessageBoxButton.OK, MessageBoxImage.Error); txtSenha.Clear(); txtSenha.Focus(); }
                    conVal.FecharConexao();
                }
                catch (Exception ex) { MensagemBox.Show("Erro ao validar senha: " + ex.Message); }
            };

            // Atalhos: Esc cancela e Enter confirma.
            popupSenha.KeyDown += (s, ev) => {
                // Escape closes without granting access. Enter raises the confirm button's Click,
                // so it follows the same validation path.
                if (ev.Key == Key.Escape) popupSenha.Close();
                if (ev.Key == Key.Enter) btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };

            botoesGrid.Children.Add(btnCancelar); botoesGrid.Children.Add(btnConfirmar);
            mainStack.Children.Add(botoesGrid);
            mainBorder.Child = mainStack;
            popupSenha.Content = mainBorder;
            popupSenha.Loaded += (s, ev) => { txtSenha.Focus(); };
            popupSenha.ShowDialog();
            return acessoLiberado;
        }

        // --- BOTÃO DESLOGAR ---
        private void btnDeslogar_Click(object sender, RoutedEventArgs e)
        {
            // Only Yes logs out and returns to the login screen; No leaves the session as it is.
            MessageBoxResult confirmar = MensagemBox.ShowFixaAoOwner(this, "Deseja realmente encerrar a sua sessão e fechar todas as janelas para trocar de usuário?", "Deslogar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmar == MessageBoxResult.Yes) ForcarDeslogar(true);
        }

        private void ForcarDeslogar(bool voltarParaLogin)
        {
            // A second call during a logout does nothing.
            if (isDeslogando)
                return;

            // A solicitação de fechamento é assíncrona; enquanto a sincronização confirmada
            // espera a rede, um deslogue automático não pode reabrir uma nova tela de login.
            bool retornarParaLogin = voltarParaLogin && !Sessao.EncerramentoForcado;
            // retornarParaLogin must be computed before EncerramentoForcado is set to true;
            // otherwise it would always be false. The flag also makes Closing skip its prompts and
            // sync.
            isDeslogando = true;
            Sessao.EncerramentoForcado = true;

            timerSessao.Stop();
            timerRelogio.Stop();

            // Child windows are closed and the session row is released before the session data is
            // cleared, because the release reads the user id and token.
            FecharJanelasSecundarias();
            LiberarUsuarioLogado();
            Sessao.LimparSessao();

            if (retornarParaLogin)
            {
                // The login window is shown before this window closes, so another window is
                // already open when the main window goes away.
                FrmLogin login = new FrmLogin();
                App.PrepararJanelaAntesDeMostrar(login);
                login.Show();
                Close();
            }
            else
            {
                Close();
                Application.Current.Shutdown();
            }
        }

        private void FecharJanelasSecundarias()
        {
            // Copies the window collection first, because closing windows while enumerating
            // Application.Current.Windows would change it during the loop.
            List<Window> janelas = new List<Window>();

            foreach (Window janela in Application.Current.Windows)
                janelas.Add(janela);

            foreach (Window janela in janelas)
            {
                if (janela == this)
                    continue;

                // Each close is wrapped separately, so one window that throws does not keep the
                // others open.
                try
                {
                    janela.Close();
                }
                catch
                {
                }
            }
        }
    }
}
