/*
 * Runs a delivery desk window. It lists deliveries from EntregaService using a status filter, a
 * search text and a finalized switch, and shows the selected delivery with its history in a
 * details card. Status changes are saved through SalvarStatus, which applies its own checks and
 * dialogs for each target status. CarregarEntregas is the single reload path: the timer, the
 * filter handler, the refresh button, F12 and each successful save all go through it. The
 * carregando flag stops the grid's selection events from redrawing details during a reload. A
 * delivery id asked for from outside is kept in entregaSolicitadaId until a reload finds and
 * selects that row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmEntregas : Window
    {
        /// <summary>
        /// Status choices built once from EntregaService.StatusDisponiveis. The same list feeds the
        /// new-status combo and, behind one extra leading entry, the filter combo.
        /// </summary>
        private readonly List<StatusOpcao> statusOpcoes;
        /// <summary>
        /// Periodic silent refresh. A DispatcherTimer ticks on the UI thread, so CarregarEntregas
        /// can touch controls directly from its Tick handler.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer atualizador = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        /// <summary>
        /// True while CarregarEntregas runs. It blocks nested reloads and makes
        /// GridEntregas_SelectionChanged ignore the selection changes that the reload itself
        /// causes.
        /// </summary>
        private bool carregando;
        /// <summary>
        /// Id a caller wants selected. It outranks the current grid selection in CarregarEntregas
        /// and is cleared only once a reload actually finds that row in its list.
        /// </summary>
        private long? entregaSolicitadaId;

        /// <summary>
        /// Null when nothing is selected. Every action handler and SalvarStatus check this first
        /// and do nothing without a selection.
        /// </summary>
        private EntregaItem? EntregaSelecionada => gridEntregas.SelectedItem as EntregaItem;

        public FrmEntregas()
            : this(null)
        {
        }

        public FrmEntregas(long? entregaInicialId)
        {
            entregaSolicitadaId = entregaInicialId;
            // Each option pairs a status code with the description the service gives for it, so
            // combos can show text while the code is what gets saved.
            statusOpcoes = EntregaService.StatusDisponiveis
                .Select(codigo => new StatusOpcao
                {
                    Codigo = codigo,
                    Descricao = EntregaService.ObterDescricaoStatus(codigo)
                })
                .ToList();

            InitializeComponent();
            cbNovoStatus.ItemsSource = statusOpcoes;
            cbFormaRecebimento.ItemsSource = EntregaService.FormasRecebimentoDisponiveis;
            // Both receiver fields share one handler: entering either one on an open delivery
            // presets the new-status combo to ENTREGUE.
            txtRecebedor.GotKeyboardFocus += Recebedor_GotKeyboardFocus;
            txtDocumentoRecebedor.GotKeyboardFocus += Recebedor_GotKeyboardFocus;
            // The filter list starts with an extra entry whose code is empty. CarregarEntregas
            // treats that as no status filter, which leaves the finalized checkbox to decide
            // whether closed deliveries appear.
            cbFiltroStatus.ItemsSource = new[] { new StatusOpcao { Codigo = string.Empty, Descricao = "Todos os ativos" } }
                .Concat(statusOpcoes)
                .ToList();
            // Starts on the leading entry, so the first load has no status filter.
            cbFiltroStatus.SelectedIndex = 0;
            AplicarAcabamentoVisual();
            Loaded += (_, _) =>
            {
                // Applied again at Loaded, when the visual tree is complete. The default theme
                // walks descendant TextBlocks and their visual parents, and these are not all in
                // place during construction.
                AplicarAcabamentoVisual();
                CarregarEntregas();
                // This check runs after the first load. CarregarEntregas clears
                // entregaSolicitadaId when it found the row, so SelecionarEntrega only runs here
                // when the default filters hid the requested delivery, and then it widens them.
                if (entregaSolicitadaId.HasValue)
                    SelecionarEntrega(entregaSolicitadaId.Value);
            };
            // Stops the timer on close, so ticks no longer reach a closed window.
            Closed += (_, _) => atualizador.Stop();
            // Timer reloads pass silencioso. Errors then produce no dialog, the footer text is
            // kept, and the cycle may be skipped while the user is editing.
            atualizador.Tick += (_, _) => CarregarEntregas(silencioso: true);
            // Started before the window loads. Early ticks are harmless because CarregarEntregas
            // returns while IsLoaded is false.
            atualizador.Start();
            // Editing controls start disabled; only ExibirDetalhes enables them, once a delivery
            // is shown.
            AtualizarEstadoBotoes(false);
        }

        /// <summary>
        /// Before load, this only stores the id and the Loaded handler picks it up. After load, it
        /// widens the filters to every status including finalized ones and puts the id in the
        /// search box, so the requested row can appear. The stored id then makes the next
        /// CarregarEntregas select that row. The method does not reload by itself.
        /// </summary>
        public void SelecionarEntrega(long entregaId)
        {
            entregaSolicitadaId = entregaId;
            if (!IsLoaded)
                return;

            cbFiltroStatus.SelectedIndex = 0;
            chkFinalizadas.IsChecked = true;
            txtBusca.Text = entregaId.ToString();
            txtBusca.CaretIndex = txtBusca.Text.Length;
            txtBusca.Focus();
        }

        /// <summary>
        /// silencioso hides error dialogs and leaves the footer alone. forcar makes a silent reload
        /// run even while the details card has focus or a dialog is open. The method returns at
        /// once when a reload is already running or the window has not loaded yet.
        /// </summary>
        private void CarregarEntregas(bool silencioso = false, bool forcar = false)
        {
            if (carregando || !IsLoaded)
                return;

            // The automatic refresh skips a cycle while focus is inside the details card or a
            // dialog of this window is open (SalvarStatus asks through them), so a half-typed or
            // just-given receiver, courier or reason is not overwritten by ExibirDetalhes. A save
            // passes forcar so the list still reloads right after it.
            if (silencioso && !forcar && (CardDetalhes.IsKeyboardFocusWithin || OwnedWindows.Count > 0))
                return;

            // Set before any grid change, because assigning ItemsSource and SelectedItem below
            // raises SelectionChanged. The flag makes that handler return, so details are drawn
            // only here. The finally block resets the flag even when the service throws.
            carregando = true;
            // The Id is captured before ItemsSource is replaced, because the new list holds new
            // objects and the old selection would be lost. A delivery asked for by id comes first.
            // If that delivery has left the filtered list, the first row is selected instead.
            var idSelecionado = entregaSolicitadaId ?? EntregaSelecionada?.Id;
            try
            {
                // Selected filter value as text. A null selection falls back to an empty filter.
                var statusFiltro = cbFiltroStatus.SelectedValue?.ToString() ?? string.Empty;
                // Any specific status turns finalized rows on regardless of the checkbox. Only the
                // leading empty entry lets the checkbox decide.
                var finalizadas = chkFinalizadas.IsChecked == true || !string.IsNullOrWhiteSpace(statusFiltro);
                var lista = EntregaService.Listar(statusFiltro, txtBusca.Text, finalizadas);
                gridEntregas.ItemsSource = lista;

                // Os indicadores resumem todo o conjunto consultado: total ativo e total entregue.
                lblAtivas.Text = lista.Count(i => i.Status != "ENTREGUE" && i.Status != "CANCELADO").ToString();
                // Example: a list with two SAIU_ENTREGA, one NAO_ENTREGUE, three ENTREGUE and one
                // CANCELADO rows shows 3 active and 3 delivered. Cancelled rows count in neither
                // indicator.
                lblEntregues.Text = lista.Count(i => i.Status == "ENTREGUE").ToString();

                // The empty-state panel shows only when the query returned no rows.
                painelSemEntregas.Visibility = lista.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                var entregaPedida = idSelecionado.HasValue
                    ? lista.FirstOrDefault(i => i.Id == idSelecionado.Value)
                    : null;

                if (entregaPedida != null)
                {
                    gridEntregas.SelectedItem = entregaPedida;
                    ExibirDetalhes(entregaPedida);
                    // Only a requested id is cleared, and only once it is found. An id carried
                    // over from the previous grid selection leaves entregaSolicitadaId untouched,
                    // so a request that the filters hid is tried again on the next reload.
                    if (entregaPedida.Id == entregaSolicitadaId)
                        entregaSolicitadaId = null;
                }
                else if (lista.Count > 0)
                {
                    gridEntregas.SelectedIndex = 0;
                    ExibirDetalhes(lista[0]);
                }
                else
                {
                    // No rows: the card is reset and the editing controls are disabled.
                    LimparDetalhes();
                }

                // Skipped on silent reloads. This keeps visible the message SalvarStatus writes
                // just before its forced silent reload.
                if (!silencioso) lblRodape.Text = $"{lista.Count} entrega(s) exibida(s) · Atualização automática a cada 20 segundos · ESC fecha a tela";
            }
            catch (Exception ex)
            {
                // Errors are shown only on user-triggered reloads, including errors thrown while
                // drawing details. When Listar itself fails, the previous list stays on screen.
                if (!silencioso)
                    MensagemBox.Show("Não foi possível carregar as entregas.\n\n" + ex.Message,
                        "Central de Entregas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                carregando = false;
            }
        }

        /// <summary>
        /// Fills the details card from one list row and loads its history through a separate
        /// service call, which can throw; callers catch that. It overwrites every edit field with
        /// stored values, which is why the timer skips reloads while the card has focus. It ends by
        /// enabling the editing controls.
        /// </summary>
        private void ExibirDetalhes(EntregaItem entrega)
        {
            lblEntregaTitulo.Text = $"Entrega #{entrega.Id} · {entrega.StatusDescricao}";
            lblCliente.Text = entrega.Cliente;
            lblContato.Text = string.IsNullOrWhiteSpace(entrega.Telefone) ? "Telefone não informado" : entrega.Telefone;
            lblEndereco.Text = entrega.Endereco;
            lblPagamento.Text = entrega.Pagamento;
            // Example: IdVenda 42, Total 50 and Taxa 5 give "Venda #42 · Total" and "Taxa"
            // followed by those amounts in the current culture's currency format. Without a sale
            // id, the text starts with the not-finalized note instead.
            lblPagamentoResumo.Text = $"{(entrega.IdVenda.HasValue ? $"Venda #{entrega.IdVenda.Value} · " : "Venda ainda não finalizada · ")}Total {entrega.Total:C2} · Taxa {entrega.Taxa:C2}";
            AtualizarCardPagamento(entrega);
            // The proof line appears only once EntregueEm is set. The receiver's document and the
            // confirming user are appended only when present, so the base text gains zero, one or
            // two extra parts.
            lblComprovacao.Text = entrega.EntregueEm.HasValue
                ? $"Entregue em {entrega.EntregueEm:dd/MM/yyyy HH:mm} · Recebido por: {entrega.RecebedorNome}"
                    + (string.IsNullOrWhiteSpace(entrega.RecebedorDocumento) ? string.Empty : " · Documento: " + entrega.RecebedorDocumento)
                    + (string.IsNullOrWhiteSpace(entrega.EntregaConfirmadaPor) ? string.Empty : " · Confirmado no sistema por: " + entrega.EntregaConfirmadaPor)
                : string.Empty;
            txtItens.Text = entrega.ItensResumo;
            txtEntregador.Text = entrega.Entregador;
            txtRecebedor.Text = entrega.RecebedorNome;
            txtDocumentoRecebedor.Text = entrega.RecebedorDocumento;
            txtObservacao.Text = entrega.Observacao;
            // The receiving-form picker shows only for deliveries charged on arrival.
            painelFormaRecebimento.Visibility = entrega.CobrarNaEntrega ? Visibility.Visible : Visibility.Collapsed;
            // A form already stored on the delivery wins. Otherwise the payment text is normalized
            // into a suggestion, and a blank result yields null, which leaves the combo with no
            // selection.
            cbFormaRecebimento.SelectedItem = !string.IsNullOrWhiteSpace(entrega.FormaRecebimento)
                ? entrega.FormaRecebimento
                : SugerirFormaRecebimento(entrega.Pagamento);
            // Preselects the option whose value matches the stored status code.
            cbNovoStatus.SelectedValue = entrega.Status;
            gridHistorico.ItemsSource = EntregaService.ListarHistorico(entrega.Id);
            AtualizarEstadoBotoes(true);
        }

        /// <summary>
        /// Chooses one of two paint jobs from the current theme. The default branch returns early.
        /// The Neon branch sets brushes and shadows only and keeps whatever styles the controls
        /// already have.
        /// </summary>
        private void AplicarAcabamentoVisual()
        {
            // Tema padrão claro: restaura o visual original da Central de Entregas.
            if (!AppTemaService.TemaNeonAtivo())
            {
                AplicarTemaPadraoVisual();
                return;
            }

            // Tema Neon: mantém a hierarquia visual, mas reduz blocos claros e sombras pesadas.
            Background = AppTemaService.Brush("#151B1E");
            lblEntregaTitulo.Foreground = AppTemaService.Brush("#E2A181");

            // Summary cards get a gradient, a one-unit border and a discreet shadow through
            // AplicarCardResumo.
            AplicarCardResumo(CardAtivas, "#3A302D", "#292728", "#8F6958");
            AplicarCardResumo(CardEntregues, "#2A3C40", "#223034", "#50777B");

            CardFiltros.Background = AppTemaService.Gradient("#29343A", "#232C31");
            CardLista.Background = AppTemaService.Brush("#26343A");
            CardDetalhes.Background = AppTemaService.Gradient("#29343A", "#242E33");
            CardFiltros.BorderBrush = AppTemaService.Brush("#4B5B63");
            CardLista.BorderBrush = AppTemaService.Brush("#4B5B63");
            CardDetalhes.BorderBrush = AppTemaService.Brush("#4B5B63");

            gridEntregas.Background = AppTemaService.Brush("#26343A");
            gridEntregas.RowBackground = AppTemaService.Brush("#26343A");
            gridEntregas.AlternatingRowBackground = AppTemaService.Brush("#223036");
            gridEntregas.HorizontalGridLinesBrush = AppTemaService.Brush("#3B494F");
            // Transparent vertical lines leave only horizontal separators between rows.
            gridEntregas.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;

            // Inputs e combo usam fundo escuro também no estado não estilizado.
            AplicarCampoEscuro(txtBusca);
            AplicarCampoEscuro(txtEntregador);
            AplicarCampoEscuro(txtRecebedor);
            AplicarCampoEscuro(txtDocumentoRecebedor);
            AplicarCampoEscuro(txtObservacao);
            AplicarComboEscuro(cbFiltroStatus);
            AplicarComboEscuro(cbNovoStatus);
            AplicarComboEscuro(cbFormaRecebimento);

            // Somente os campos de leitura herdam o fundo pintado de seus cards.
            txtItens.Background = System.Windows.Media.Brushes.Transparent;
            txtItens.Foreground = System.Windows.Media.Brushes.White;

            tabsEntrega.Background = AppTemaService.Brush("#222C31");
            tabsEntrega.BorderBrush = AppTemaService.Brush("#4B5B63");

            // In this branch, buttons take a transparent or solid background plus border and text
            // brushes given as hex strings.
            ConfigurarBotao(btnHistoricoEntregas, System.Windows.Media.Brushes.Transparent, "#B77C61", "#E5A583");
            ConfigurarBotao(btnAtualizar, System.Windows.Media.Brushes.Transparent, "#75848C", "#FFFFFF");
            ConfigurarBotao(btnSalvarStatus, AppTemaService.Brush("#A96F51"), "#C68C6C", "#FFFFFF");
            ConfigurarBotao(btnMapa, AppTemaService.Brush("#44355F"), "#765EA0", "#C8B2F4");
            ConfigurarBotao(btnWhatsApp, AppTemaService.Brush("#178B4A"), "#49AF6C", "#FFFFFF");
            // Neon shadows are slightly stronger than the default theme's (0.16 to 0.18 opacity
            // against 0.08).
            CardFiltros.Effect = CriarSombra(0.16, 15, 2);
            CardLista.Effect = CriarSombra(0.18, 18, 2);
            CardDetalhes.Effect = CriarSombra(0.18, 18, 2);
        }

        /// <summary>
        /// Restaura as cores desta tela para o tema padrão original. É deliberada e centralizada
        /// para que ativar/desativar o Neon recupere exatamente a identidade anterior.
        /// </summary>
        private void AplicarTemaPadraoVisual()
        {
            // Shared brushes for the default look. The same instances are reused across the
            // controls below.
            var fundoPagina = AppTemaService.Brush("#DCE7E5");
            var fundoCard = AppTemaService.Brush("#F8FAFC");
            var fundoCampo = AppTemaService.Brush("#FFFFFF");
            var bordaSuave = AppTemaService.Brush("#CBD5E1");
            var textoPrincipal = AppTemaService.Brush("#1E293B");
            var textoSecundario = AppTemaService.Brush("#475569");
            var azul = AppTemaService.Brush("#2563EB");
            var destaque = AppTemaService.Brush("#C65E2E");

            Background = fundoPagina;
            // The root panel is painted too when Content is a Panel, in case it carries its own
            // background, which would cover the window's.
            if (Content is System.Windows.Controls.Panel painelRaiz)
                painelRaiz.Background = fundoPagina;
            lblEntregaTitulo.Foreground = destaque;

            // Indicadores do alto da tela.
            CardAtivas.Background = AppTemaService.Gradient("#FFF7ED", "#FFEDD5");
            CardAtivas.BorderBrush = AppTemaService.Brush("#FDBA74");
            CardEntregues.Background = AppTemaService.Gradient("#ECFDF5", "#D1FAE5");
            CardEntregues.BorderBrush = AppTemaService.Brush("#6EE7B7");

            // Cards principais.
            CardFiltros.Background = fundoCard;
            CardLista.Background = fundoCampo;
            CardDetalhes.Background = fundoCard;
            CardFiltros.BorderBrush = bordaSuave;
            CardLista.BorderBrush = bordaSuave;
            CardDetalhes.BorderBrush = bordaSuave;

            // Textos fixos do XAML; ícones MDL2 recebem a cor de destaque.
            foreach (var texto in AppTemaService.EnumerarDescendentes<TextBlock>(this))
            {
                // Skipped so these TextBlocks keep inheriting the button Foreground that
                // ConfigurarBotao sets below.
                if (EstaDentroDeBotao(texto))
                    continue;

                // A TextBlock without a font source yields an empty name and gets the main text
                // brush. Example: a TextBlock whose font name contains "MDL2" gets the highlight
                // brush instead.
                var fonte = texto.FontFamily?.Source ?? string.Empty;
                texto.Foreground = fonte.Contains("MDL2", StringComparison.OrdinalIgnoreCase) ? destaque : textoPrincipal;
            }
            // Set again because the loop above just painted this title with the main text brush,
            // unless its font is an MDL2 one.
            lblEntregaTitulo.Foreground = destaque;
            // These labels come after the loop for the same reason: the loop would otherwise have
            // given them the main text brush.
            lblComprovacao.Foreground = AppTemaService.Brush("#15803D");
            lblPlaceholderBusca.Foreground = AppTemaService.Brush("#64748B");
            lblRodape.Foreground = textoSecundario;

            AplicarCampoPadrao(txtBusca, fundoCampo, textoPrincipal, bordaSuave);
            AplicarCampoPadrao(txtEntregador, fundoCampo, textoPrincipal, bordaSuave);
            AplicarCampoPadrao(txtRecebedor, fundoCampo, textoPrincipal, bordaSuave);
            AplicarCampoPadrao(txtDocumentoRecebedor, fundoCampo, textoPrincipal, bordaSuave);
            AplicarCampoPadrao(txtObservacao, fundoCampo, textoPrincipal, bordaSuave);
            txtItens.Background = System.Windows.Media.Brushes.Transparent;
            txtItens.Foreground = textoPrincipal;
            AplicarComboPadrao(cbFiltroStatus, fundoCampo, textoPrincipal, bordaSuave);
            AplicarComboPadrao(cbNovoStatus, fundoCampo, textoPrincipal, bordaSuave);
            AplicarComboPadrao(cbFormaRecebimento, fundoCampo, textoPrincipal, bordaSuave);
            // The checkbox style is looked up from resources. FindResource throws if the key is
            // missing.
            chkFinalizadas.Style = (Style)FindResource("StandardCheckBox");
            chkFinalizadas.Foreground = textoPrincipal;

            // Both grids get the same look, with azul as the selection brush.
            AplicarDataGridPadrao(gridEntregas, fundoCampo, textoPrincipal, bordaSuave, azul);
            AplicarDataGridPadrao(gridHistorico, fundoCampo, textoPrincipal, bordaSuave, azul);
            // The status column's text style also comes from a resource key.
            colStatusEntregas.ElementStyle = (Style)FindResource("StatusPadraoTextStyle");

            // An empty Style replaces any style set in XAML or resources, so the tab control falls
            // back to its theme look with the local brushes set next. Each TabItem gets the same
            // treatment below.
            tabsEntrega.Style = new Style(typeof(TabControl));
            tabsEntrega.Background = fundoCampo;
            tabsEntrega.Foreground = textoPrincipal;
            tabsEntrega.BorderBrush = bordaSuave;
            foreach (var tab in tabsEntrega.Items.OfType<TabItem>())
            {
                tab.Style = new Style(typeof(TabItem));
                tab.Foreground = textoPrincipal;
                tab.Background = fundoCampo;
                tab.BorderBrush = bordaSuave;
            }

            // Default button colors. ConfigurarBotao takes the background as a brush and the
            // border and text as hex strings.
            ConfigurarBotao(btnHistoricoEntregas, fundoCampo, "#C65E2E", "#9A3412");
            ConfigurarBotao(btnAtualizar, azul, "#1D4ED8", "#FFFFFF");
            ConfigurarBotao(btnSalvarStatus, AppTemaService.Brush("#C65E2E"), "#9A3412", "#FFFFFF");
            ConfigurarBotao(btnMapa, AppTemaService.Brush("#6D4BA0"), "#583A88", "#FFFFFF");
            ConfigurarBotao(btnWhatsApp, AppTemaService.Brush("#16A34A"), "#15803D", "#FFFFFF");

            CardFiltros.Effect = CriarSombra(0.08, 12, 1);
            CardLista.Effect = CriarSombra(0.08, 12, 1);
            CardDetalhes.Effect = CriarSombra(0.08, 12, 1);
        }

        /// <summary>
        /// Walks visual parents up to the root and returns true as soon as any ancestor is a
        /// Button. An element not yet connected to the visual tree has no parent, so the result is
        /// false.
        /// </summary>
        private static bool EstaDentroDeBotao(System.Windows.DependencyObject elemento)
        {
            for (var pai = System.Windows.Media.VisualTreeHelper.GetParent(elemento); pai != null; pai = System.Windows.Media.VisualTreeHelper.GetParent(pai))
                if (pai is Button)
                    return true;
            return false;
        }

        /// <summary>
        /// Default-theme text field. The caret and selected text take the text brush so they stay
        /// readable on the field background.
        /// </summary>
        private static void AplicarCampoPadrao(
            TextBox campo,
            System.Windows.Media.Brush fundo,
            System.Windows.Media.Brush texto,
            System.Windows.Media.Brush borda)
        {
            campo.Background = fundo;
            campo.Foreground = texto;
            campo.CaretBrush = texto;
            campo.BorderBrush = borda;
            campo.SelectionBrush = AppTemaService.Brush("#BFDBFE");
            campo.SelectionTextBrush = texto;
        }

        private static void AplicarComboPadrao(
            ComboBox combo,
            System.Windows.Media.Brush fundo,
            System.Windows.Media.Brush texto,
            System.Windows.Media.Brush borda)
        {
            // As with the tab control, the empty Style drops any inherited style, so the brushes
            // and the item style set here take effect.
            combo.Style = new Style(typeof(ComboBox));
            combo.Background = fundo;
            combo.Foreground = texto;
            combo.BorderBrush = borda;
            combo.HorizontalContentAlignment = HorizontalAlignment.Stretch;

            // Drop-down items get a fixed background, text brush and padding of 10 by 6.
            var itemStyle = new Style(typeof(ComboBoxItem));
            itemStyle.Setters.Add(new Setter(BackgroundProperty, fundo));
            itemStyle.Setters.Add(new Setter(ForegroundProperty, texto));
            itemStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(10, 6, 10, 6)));

            var hover = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
            hover.Setters.Add(new Setter(BackgroundProperty, AppTemaService.Brush("#DBEAFE")));
            hover.Setters.Add(new Setter(ForegroundProperty, texto));
            itemStyle.Triggers.Add(hover);

            // Added after the hover trigger. When an item is both highlighted and selected, the
            // later trigger wins, so the selection background shows.
            var selecao = new Trigger { Property = ComboBoxItem.IsSelectedProperty, Value = true };
            selecao.Setters.Add(new Setter(BackgroundProperty, AppTemaService.Brush("#BFDBFE")));
            selecao.Setters.Add(new Setter(ForegroundProperty, texto));
            itemStyle.Triggers.Add(selecao);
            combo.ItemContainerStyle = itemStyle;
        }

        private static void AplicarDataGridPadrao(
            DataGrid grid,
            System.Windows.Media.Brush fundo,
            System.Windows.Media.Brush texto,
            System.Windows.Media.Brush borda,
            System.Windows.Media.Brush selecao)
        {
            grid.Style = new Style(typeof(DataGrid));
            grid.Background = fundo;
            grid.Foreground = texto;
            grid.RowBackground = fundo;
            grid.AlternatingRowBackground = AppTemaService.Brush("#F1F5F9");
            grid.BorderBrush = borda;
            grid.HorizontalGridLinesBrush = AppTemaService.Brush("#E2E8F0");
            grid.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;
            // Overrides the system highlight colors inside this grid only, for any part of the
            // selection look that reads those keys. The explicit cell and row triggers below set
            // the same brushes.
            grid.Resources[SystemColors.HighlightBrushKey] = selecao;
            grid.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;

            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(BackgroundProperty, AppTemaService.Brush("#E2E8F0")));
            headerStyle.Setters.Add(new Setter(ForegroundProperty, texto));
            headerStyle.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 0, 8, 0)));
            headerStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            headerStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            grid.ColumnHeaderStyle = headerStyle;

            var cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(ForegroundProperty, texto));
            // A zero cell border removes the frame drawn around the current cell.
            cellStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
            cellStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 0, 8, 0)));
            cellStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // A selected cell and its row both switch to the selection brush with white text, so
            // the whole row reads as selected.
            var cellSelection = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            cellSelection.Setters.Add(new Setter(BackgroundProperty, selecao));
            cellSelection.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
            cellStyle.Triggers.Add(cellSelection);
            grid.CellStyle = cellStyle;

            var rowStyle = new Style(typeof(DataGridRow));
            rowStyle.Setters.Add(new Setter(ForegroundProperty, texto));
            var rowSelection = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            rowSelection.Setters.Add(new Setter(BackgroundProperty, selecao));
            rowSelection.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
            rowStyle.Triggers.Add(rowSelection);
            grid.RowStyle = rowStyle;
        }

        /// <summary>
        /// Campo de texto com visual unificado para todo o modo Neon. A função centraliza
        /// as cores que anteriormente apareciam de forma separada para cada entrada.
        /// </summary>
        private static void AplicarCampoEscuro(TextBox campo)
        {
            // Unlike AplicarCampoPadrao, this leaves SelectionTextBrush as it is.
            campo.Background = AppTemaService.Brush("#202A30");
            campo.Foreground = System.Windows.Media.Brushes.White;
            campo.CaretBrush = System.Windows.Media.Brushes.White;
            campo.BorderBrush = AppTemaService.Brush("#56666F");
            campo.SelectionBrush = AppTemaService.Brush("#8A5C47");
        }

        /// <summary>
        /// ComboBox com o mesmo acabamento dos demais campos escuros da tela.
        /// </summary>
        private static void AplicarComboEscuro(ComboBox combo)
        {
            // Only the combo box itself is painted. Its drop-down items keep whatever container
            // style they already have.
            combo.Background = AppTemaService.Brush("#202A30");
            combo.Foreground = System.Windows.Media.Brushes.White;
            combo.BorderBrush = AppTemaService.Brush("#56666F");
        }

        private static void ConfigurarBotao(Button botao, System.Windows.Media.Brush fundo, string borda, string texto)
        {
            // The background arrives as a ready brush so callers can pass Transparent. Border and
            // text are hex strings converted here.
            botao.Background = fundo;
            botao.BorderBrush = AppTemaService.Brush(borda);
            botao.Foreground = AppTemaService.Brush(texto);
            // Called after the three brushes are assigned.
            AppTemaService.AplicarEstadoAcesoBotao(botao);
        }

        private static void AplicarCardResumo(Border card, string inicio, string fim, string borda)
        {
            // Gradient runs from inicio to fim, with a one-unit border in borda.
            card.Background = AppTemaService.Gradient(inicio, fim);
            card.BorderBrush = AppTemaService.Brush(borda);
            card.BorderThickness = new System.Windows.Thickness(1);
            // Sombra intencionalmente discreta para evitar contornos amarelados/dourados
            // ao redor dos cards escuros no modo Neon.
            card.Effect = CriarSombra(0.18, 13, 2);
        }

        private static System.Windows.Media.Effects.DropShadowEffect CriarSombra(double opacidade, double blur, double profundidade)
        {
            // Black shadow with the opacity (0 to 1), blur radius and offset depth given by the
            // caller.
            return new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = opacidade,
                BlurRadius = blur,
                ShadowDepth = profundidade
            };
        }

        /// <summary>
        /// Resets the card to its empty state and disables the editing controls, so nothing that
        /// acts on a delivery stays enabled. The payment card keeps its last colors; only its title
        /// text is reset.
        /// </summary>
        private void LimparDetalhes()
        {
            lblEntregaTitulo.Text = "Selecione uma entrega";
            lblCliente.Text = "Nenhuma entrega encontrada com os filtros atuais.";
            lblContato.Text = string.Empty;
            lblEndereco.Text = string.Empty;
            lblPagamento.Text = string.Empty;
            lblPagamentoResumo.Text = string.Empty;
            lblPagamentoTitulo.Text = "FORMA DE PAGAMENTO";
            lblComprovacao.Text = string.Empty;
            txtItens.Clear();
            txtEntregador.Clear();
            txtRecebedor.Clear();
            txtDocumentoRecebedor.Clear();
            txtObservacao.Clear();
            cbNovoStatus.SelectedIndex = -1;
            cbFormaRecebimento.SelectedIndex = -1;
            painelFormaRecebimento.Visibility = Visibility.Collapsed;
            gridHistorico.ItemsSource = null;
            AtualizarEstadoBotoes(false);
        }

        private void AtualizarCardPagamento(EntregaItem entrega)
        {
            // Three states, and receipt takes priority. RecebidoEm set gives the received title.
            // Charged on arrival and not yet received gives the pending title. Anything else shows
            // the plain payment title. Example: CobrarNaEntrega true with RecebidoEm null shows "A
            // RECEBER NA ENTREGA" in the pending colors.
            var recebido = entrega.RecebidoEm.HasValue;
            var pendente = entrega.CobrarNaEntrega && !recebido;
            // The theme is read on every call because neither theme routine paints this card.
            // After a theme switch, the card changes on the next ExibirDetalhes.
            var neon = AppTemaService.TemaNeonAtivo();
            lblPagamentoTitulo.Text = recebido
                ? "RECEBIDO NA ENTREGA"
                : pendente
                    ? "A RECEBER NA ENTREGA"
                    : "FORMA DE PAGAMENTO";

            // The received and plain states share the same brushes; only the pending state
            // differs.
            if (pendente)
            {
                CardPagamentoEntrega.Background = AppTemaService.Brush(neon ? "#3B3025" : "#FFF7ED");
                CardPagamentoEntrega.BorderBrush = AppTemaService.Brush(neon ? "#A97952" : "#FDBA74");
                lblPagamentoTitulo.Foreground = AppTemaService.Brush(neon ? "#F1B982" : "#C2410C");
            }
            else
            {
                CardPagamentoEntrega.Background = AppTemaService.Brush(neon ? "#203A35" : "#ECFDF5");
                CardPagamentoEntrega.BorderBrush = AppTemaService.Brush(neon ? "#4F8C79" : "#6EE7B7");
                lblPagamentoTitulo.Foreground = AppTemaService.Brush(neon ? "#78D6B0" : "#047857");
            }

            lblPagamento.Foreground = AppTemaService.Brush(neon ? "#FFFFFF" : "#172033");
            lblPagamentoResumo.Foreground = AppTemaService.Brush(neon ? "#C8D7D3" : "#475569");
        }

        /// <summary>
        /// One switch for every editing control and action button. Filters, refresh and history
        /// stay usable with no selection.
        /// </summary>
        private void AtualizarEstadoBotoes(bool habilitado)
        {
            btnAvancar.IsEnabled = habilitado;
            btnSalvarStatus.IsEnabled = habilitado;
            btnWhatsApp.IsEnabled = habilitado;
            btnMapa.IsEnabled = habilitado;
            cbNovoStatus.IsEnabled = habilitado;
            cbFormaRecebimento.IsEnabled = habilitado;
            txtEntregador.IsEnabled = habilitado;
            txtRecebedor.IsEnabled = habilitado;
            txtDocumentoRecebedor.IsEnabled = habilitado;
            txtObservacao.IsEnabled = habilitado;
        }

        /// <summary>
        /// Validates and saves either the status chosen in the combo or statusForcado when a
        /// shortcut passes one. It returns true only after the service update succeeded and the
        /// list was reloaded. Every refusal, cancelled dialog or error returns false. Each check
        /// that can refuse runs before the NFC-e call and the status update.
        /// </summary>
        private bool SalvarStatus(string? statusForcado = null)
        {
            var entrega = EntregaSelecionada;
            if (entrega == null) return false;

            // A forced status bypasses the combo. With neither a forced status nor a combo value,
            // nothing happens.
            var status = statusForcado ?? cbNovoStatus.SelectedValue?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(status)) return false;

            // A failed-delivery status needs a reason in the observation field, which is saved
            // with the status.
            if (status == "NAO_ENTREGUE" && string.IsNullOrWhiteSpace(txtObservacao.Text))
            {
                MensagemBox.Show("Informe o motivo da não entrega no campo Observação / Motivo.",
                    "Motivo obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtObservacao.Focus();
                return false;
            }

            var motivoEstornoEletronico = string.Empty;
            EntregaCancelamentoInfo? infoCancelamento = null;
            if (status == "CANCELADO")
            {
                // The permission check comes first, before any dialog. When it returns false, the
                // method stops.
                if (!PermissaoService.Exigir("cancelar_venda", "Cancelar entrega e venda vinculada"))
                    return false;

                // Sem uma observação mínima, o motivo do cancelamento é pedido antes de prosseguir.
                if (txtObservacao.Text.Trim().Length < 5)
                {
                    // This dialog opens when the trimmed observation is shorter than 5 characters.
                    // Example: "erro" has 4 characters and triggers it, while "sem troco" is used
                    // as it is. The answer replaces the field text, so it is what AtualizarStatus
                    // saves.
                    var justificativa = new FrmMotivoEstorno(
                        "Cancelar entrega",
                        "Informe o motivo do cancelamento definitivo",
                        "A venda vinculada será cancelada e os produtos voltarão ao estoque.") { Owner = this };
                    if (justificativa.ShowDialog() != true)
                        return false;
                    txtObservacao.Text = justificativa.Motivo;
                }

                // The service's cancellation summary drives every remaining branch: the blocking
                // reason, sale id, whether the sale is already cancelled, the electronic refund,
                // and the fiscal key and protocol.
                try { infoCancelamento = EntregaService.ObterInfoCancelamento(entrega.Id); }
                catch (Exception ex)
                {
                    MensagemBox.Show("Não foi possível preparar o cancelamento.\n\n" + ex.Message,
                        "Central de Entregas", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(infoCancelamento.Impedimento))
                {
                    MensagemBox.Show("O cancelamento foi bloqueado antes de qualquer alteração.\n\n" + infoCancelamento.Impedimento,
                        "Cancelamento bloqueado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Electronic refund proof is asked for only when the sale still has to be
                // cancelled. The answer reaches AtualizarStatus as motivoEstornoEletronico, which
                // stays empty otherwise.
                if (!infoCancelamento.VendaJaCancelada && infoCancelamento.PossuiEstornoEletronico)
                {
                    var justificativa = new FrmMotivoEstorno(
                        "Comprovante do estorno",
                        "Informe o NSU, código ou comprovante de Cartão/Pix",
                        $"Estorno da venda #{infoCancelamento.VendaId}: {infoCancelamento.ResumoFinanceiro}") { Owner = this };
                    if (justificativa.ShowDialog() != true)
                        return false;
                    motivoEstornoEletronico = justificativa.Motivo;
                }

                // The confirmation text covers one of three cases: sale already cancelled, sale
                // present to reverse, or no sale yet. Example: VendaId 0 on a sale not already
                // cancelled gives the no-sale line and no sale reference in the question.
                var financeiro = string.IsNullOrWhiteSpace(infoCancelamento.ResumoFinanceiro)
                    ? "Não há pagamento a estornar."
                    : "Estorno financeiro: " + infoCancelamento.ResumoFinanceiro + ".";
                var referenciaVenda = infoCancelamento.VendaId > 0 ? $" e a venda #{infoCancelamento.VendaId}" : string.Empty;
                var operacoes = infoCancelamento.VendaJaCancelada
                    ? "• A venda vinculada já está cancelada; nenhuma devolução será repetida.\n"
                    : infoCancelamento.VendaId > 0
                        ? "• Os produtos serão devolvidos ao estoque.\n• " + financeiro + "\n"
                        : "• Ainda não existe venda vinculada; não haverá movimentação de estoque ou financeiro.\n";
                var mensagemCancelamento =
                    $"Cancelar definitivamente a entrega #{entrega.Id}{referenciaVenda}?\n\n" +
                    operacoes +
                    "• A operação não poderá ser usada para uma nova tentativa de entrega.\n\n" +
                    "Para tentar entregar novamente, escolha NÃO ENTREGUE em vez de CANCELADO.";

                if (MensagemBox.Show(mensagemCancelamento, "Confirmar cancelamento definitivo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return false;

                // The fiscal document is cancelled before the local update. This happens only when
                // the sale is not already cancelled and has an NFC-e key.
                if (!infoCancelamento.VendaJaCancelada && !string.IsNullOrWhiteSpace(infoCancelamento.ChaveNfce))
                {
                    // Compares the local clock with DataVenda. Example: a sale at 10:00 is refused
                    // from just after 10:30 on. Exactly 30 minutes still passes, because the check
                    // is strictly greater.
                    if (DateTime.Now - infoCancelamento.DataVenda > TimeSpan.FromMinutes(30))
                    {
                        MensagemBox.Show(
                            "O prazo de 30 minutos para cancelar a NFC-e foi excedido. A venda e a entrega não foram alteradas.\n\nEmita a devolução fiscal pelo fluxo apropriado antes de cancelar localmente.",
                            "Prazo fiscal excedido", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    if (string.IsNullOrWhiteSpace(infoCancelamento.ProtocoloNfce))
                    {
                        MensagemBox.Show(
                            "A venda possui NFC-e, mas o protocolo de autorização não foi encontrado. O cancelamento local foi bloqueado.",
                            "Protocolo fiscal ausente", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }

                    // The remote cancellation runs only after the user has confirmed. Its failure
                    // reason comes back through the out parameter.
                    var nfce = new NfceService();
                    if (!nfce.CancelarNFCe(infoCancelamento.ChaveNfce, infoCancelamento.ProtocoloNfce,
                        "CANCELAMENTO DEFINITIVO DE ENTREGA AO CLIENTE", out var motivoFiscal))
                    {
                        MensagemBox.Show(
                            "A NFC-e não foi cancelada e nenhuma alteração local foi feita.\n\n" + motivoFiscal,
                            "Erro fiscal", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }

            // A delivered status needs a receiver name, which is saved with the history.
            if (status == "ENTREGUE" && string.IsNullOrWhiteSpace(txtRecebedor.Text))
            {
                MensagemBox.Show("Informe o nome de quem recebeu o pedido. Esse dado ficará guardado no histórico da entrega.",
                    "Recebedor obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtRecebedor.Focus();
                return false;
            }

            // A charge still pending needs a receiving form. An already received charge, or a
            // delivery not charged on arrival, skips this check.
            if (status == "ENTREGUE" && entrega.CobrarNaEntrega && !entrega.RecebidoEm.HasValue && string.IsNullOrWhiteSpace(cbFormaRecebimento.SelectedItem?.ToString()))
            {
                MensagemBox.Show("Selecione a forma recebida. O valor será lançado no caixa ao concluir a entrega.",
                    "Forma de recebimento obrigatória", MessageBoxButton.OK, MessageBoxImage.Warning);
                cbFormaRecebimento.Focus();
                return false;
            }

            // Confirmação antes de concluir a entrega, informando o lançamento no caixa quando houver.
            if (status == "ENTREGUE")
            {
                // With a pending charge, the question shows the total and the chosen form.
                // Otherwise it names the trimmed receiver.
                var mensagem = entrega.CobrarNaEntrega && !entrega.RecebidoEm.HasValue
                    ? $"Confirmar a entrega #{entrega.Id} e lançar {entrega.Total:C2} no caixa como {cbFormaRecebimento.SelectedItem}?"
                    : $"Confirmar que a entrega #{entrega.Id} foi recebida por {txtRecebedor.Text.Trim()}?";
                if (MensagemBox.Show(mensagem, "Confirmar entrega",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            try
            {
                // Every form field goes to the service whatever the status. The receiving form may
                // be null and the refund proof empty.
                EntregaService.AtualizarStatus(entrega.Id, status, txtEntregador.Text, txtObservacao.Text,
                    txtRecebedor.Text, txtDocumentoRecebedor.Text, cbFormaRecebimento.SelectedItem?.ToString(), motivoEstornoEletronico);
                lblRodape.Text = $"Entrega #{entrega.Id} atualizada para {EntregaService.ObterDescricaoStatus(status)}.";
                // Silent and forced: the list reloads even though a dialog may have just closed or
                // focus is in the card, and the footer text set just above is kept.
                CarregarEntregas(true, true);
                return true;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível atualizar a entrega.\n\n" + ex.Message,
                    "Central de Entregas", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of a blank string, so the combo shows no selection rather than an
        /// empty item.
        /// </summary>
        private static string? SugerirFormaRecebimento(string pagamento)
        {
            var normalizada = EntregaService.NormalizarFormaRecebimento(pagamento);
            return string.IsNullOrWhiteSpace(normalizada) ? null : normalizada;
        }

        /// <summary>
        /// Only prepares the combo; nothing is saved until the user saves the status. Finalized
        /// deliveries are left alone, so browsing their receiver data does not change the chosen
        /// status. NAO_ENTREGUE counts as open here.
        /// </summary>
        private void Recebedor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var entrega = EntregaSelecionada;
            if (entrega == null || entrega.Status == "ENTREGUE" || entrega.Status == "CANCELADO")
                return;

            cbNovoStatus.SelectedValue = "ENTREGUE";
            lblRodape.Text = "Status preparado como Entregue · preencha os dados e clique em Salvar Status.";
        }

        /// <summary>
        /// Example: PRONTO_ENTREGA becomes SAIU_ENTREGA, and NAO_ENTREGUE goes back to
        /// PRONTO_ENTREGA for a new attempt. ENTREGUE, CANCELADO and any unknown code give null.
        /// </summary>
        private static string? ProximoStatus(string atual)
        {
            return atual switch
            {
                "AGUARDANDO_SEPARACAO" => "EM_SEPARACAO",
                "EM_SEPARACAO" => "PRONTO_ENTREGA",
                "PRONTO_ENTREGA" => "SAIU_ENTREGA",
                "SAIU_ENTREGA" => "ENTREGUE",
                "NAO_ENTREGUE" => "PRONTO_ENTREGA",
                _ => null
            };
        }

        /// <summary>
        /// Advancing still goes through SalvarStatus, so reaching ENTREGUE this way asks for the
        /// receiver and, when due, the receiving form.
        /// </summary>
        private void Avancar_Click(object sender, RoutedEventArgs e)
        {
            var entrega = EntregaSelecionada;
            if (entrega == null) return;

            var proximo = ProximoStatus(entrega.Status);
            // Reached for ENTREGUE, CANCELADO and any unknown status.
            if (proximo == null)
            {
                MensagemBox.Show("Esta entrega já está finalizada. Use o seletor de status caso precise reabri-la.",
                    "Entrega finalizada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SalvarStatus(proximo);
        }

        /// <summary>
        /// Builds a client message from the current status and opens it in WhatsApp through the
        /// shell.
        /// </summary>
        private void WhatsApp_Click(object sender, RoutedEventArgs e)
        {
            var entrega = EntregaSelecionada;
            if (entrega == null) return;

            // Only digits are kept. A 10 or 11 digit number, meaning area code plus number, gets
            // the 55 prefix, area code 55 included. For example, "(11) 98765-4321" becomes
            // 5511987654321. Numbers of any other length are passed on as they are.
            var telefone = Regex.Replace(entrega.Telefone ?? string.Empty, "[^0-9]", string.Empty);
            if (telefone.Length == 10 || telefone.Length == 11)
                telefone = "55" + telefone;

            // Unknown codes fall back to a generic line with the status description.
            var mensagem = entrega.Status switch
            {
                "AGUARDANDO_SEPARACAO" => $"Olá, {entrega.Cliente}! Seu pedido #{entrega.Id} foi recebido e aguarda separação.",
                "EM_SEPARACAO" => $"Olá, {entrega.Cliente}! Seu pedido #{entrega.Id} está sendo separado.",
                "PRONTO_ENTREGA" => $"Olá, {entrega.Cliente}! Seu pedido #{entrega.Id} está pronto para entrega.",
                "SAIU_ENTREGA" => $"Olá, {entrega.Cliente}! Seu pedido #{entrega.Id} saiu para entrega.",
                "ENTREGUE" => $"Olá, {entrega.Cliente}! A entrega do pedido #{entrega.Id} foi concluída. Obrigado pela preferência!",
                "NAO_ENTREGUE" => $"Olá, {entrega.Cliente}. Não conseguimos concluir a entrega do pedido #{entrega.Id}. Entre em contato conosco para combinarmos uma nova tentativa.",
                "CANCELADO" => $"Olá, {entrega.Cliente}. O pedido de entrega #{entrega.Id} foi cancelado.",
                _ => $"Atualização do pedido #{entrega.Id}: {entrega.StatusDescricao}."
            };

            // With no digits left, the link carries only the text and no phone parameter.
            var url = string.IsNullOrWhiteSpace(telefone)
                ? "https://api.whatsapp.com/send?text=" + Uri.EscapeDataString(mensagem)
                : "https://api.whatsapp.com/send?phone=" + telefone + "&text=" + Uri.EscapeDataString(mensagem);
            AbrirLink(url, "WhatsApp");
        }

        /// <summary>
        /// Opens a map search for the delivery address through the shell.
        /// </summary>
        private void Mapa_Click(object sender, RoutedEventArgs e)
        {
            var entrega = EntregaSelecionada;
            if (entrega == null) return;

            // The address is URL-encoded as the search query.
            var url = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(entrega.Endereco);
            AbrirLink(url, "mapa");
        }

        /// <summary>
        /// UseShellExecute lets the shell open the URL with its default handler; starting a URL as
        /// a program without it fails. Launch errors are shown, not thrown.
        /// </summary>
        private static void AbrirLink(string url, string descricao)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MensagemBox.Show($"Não foi possível abrir o {descricao}.\n\n" + ex.Message,
                    "Central de Entregas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads set the selection themselves and draw details directly, so changes during
        /// carregando are ignored here. A null selection clears the card. A failure while drawing,
        /// such as from the history query, is shown as a message.
        /// </summary>
        private void GridEntregas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (carregando) return;
            var entrega = EntregaSelecionada;
            if (entrega == null)
            {
                LimparDetalhes();
                return;
            }
            try
            {
                ExibirDetalhes(entrega);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível carregar os detalhes da entrega.\n\n" + ex.Message,
                    "Central de Entregas", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GridEntregas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Leva o foco ao seletor de status; a operação continua sendo validada em SalvarStatus.
            if (EntregaSelecionada != null)
                cbNovoStatus.Focus();
        }

        private void GridEntregas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Seleciona a linha sob o botão direito antes de o menu de contexto abrir.
            DependencyObject? origem = e.OriginalSource as DependencyObject;
            // Climbs from the clicked element up the visual tree to its row. A click outside any
            // row leaves the selection unchanged.
            while (origem != null && origem is not DataGridRow)
                origem = System.Windows.Media.VisualTreeHelper.GetParent(origem);

            if (origem is DataGridRow row)
            {
                // Changing the selection here raises SelectionChanged, so the details follow the
                // right-clicked row before the menu reads EntregaSelecionada.
                gridEntregas.SelectedItem = row.Item;
                row.Focus();
            }
        }

        private void GridEntregas_ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            // Re-evaluated each time the menu opens, from the current selection.
            menuEnviarEntregador.IsEnabled = PodeEnviarParaEntregador(EntregaSelecionada);
        }

        private void EnviarParaEntregador_Click(object sender, RoutedEventArgs e)
        {
            EnviarParaEntregador();
        }

        /// <summary>
        /// Also reached from F4. The dialog returns the courier's name and WhatsApp number. The
        /// name goes into txtEntregador first because SalvarStatus reads that field. The courier
        /// link opens only after the SAIU_ENTREGA save succeeded, and it is built from the row
        /// captured before the reload.
        /// </summary>
        private void EnviarParaEntregador()
        {
            var entrega = EntregaSelecionada;
            if (entrega == null) return;
            if (!PodeEnviarParaEntregador(entrega))
            {
                MensagemBox.Show(
                    "Esta entrega já foi finalizada ou cancelada e não pode mais ser enviada ao entregador.",
                    "Entrega finalizada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var janela = new FrmEnviarEntrega(entrega.Id, entrega.Cliente, entrega.Entregador)
            {
                Owner = this
            };

            if (janela.ShowDialog() != true) return;

            txtEntregador.Text = janela.Entregador;

            if (SalvarStatus("SAIU_ENTREGA"))
                AbrirLink(CriarLinkWhatsAppEntregador(entrega, janela.Entregador, janela.WhatsApp), "WhatsApp do entregador");
        }

        private static bool PodeEnviarParaEntregador(EntregaItem? entrega)
        {
            // Null, and any status outside the four listed, gives false, so NAO_ENTREGUE, ENTREGUE
            // and CANCELADO cannot be sent. SAIU_ENTREGA is allowed, so a delivery already out can
            // be sent again.
            return entrega is { Status: "AGUARDANDO_SEPARACAO" or "EM_SEPARACAO" or "PRONTO_ENTREGA" or "SAIU_ENTREGA" };
        }

        /// <summary>
        /// Builds a WhatsApp link with the whole order as the message, using asterisks to mark bold
        /// text. The courier number is used exactly as the dialog returned it, without the digit
        /// filtering and prefix applied in WhatsApp_Click.
        /// </summary>
        private static string CriarLinkWhatsAppEntregador(EntregaItem entrega, string entregador, string whatsApp)
        {
            var cobrarNaEntrega = entrega.CobrarNaEntrega ? "Sim" : "Não";
            // The change and observation lines appear only when they have values.
            var troco = entrega.TrocoPara.HasValue ? $"\n*Troco para:* {entrega.TrocoPara.Value:C2}" : string.Empty;
            var observacao = string.IsNullOrWhiteSpace(entrega.Observacao) ? string.Empty : "\n*Observação:* " + entrega.Observacao;
            // The map URL is encoded here, and the whole message is encoded again below. Decoding
            // the text parameter once leaves the map link with its query still encoded, so it
            // stays a valid URL inside the message.
            var mapa = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(entrega.Endereco);
            var mensagem =
                $"Olá, {entregador}! 🚚\n\n" +
                $"*NOVA ENTREGA #{entrega.Id}*\n" +
                $"*Cliente:* {entrega.Cliente}\n" +
                $"*Contato:* {entrega.Telefone}\n" +
                $"*Endereço:* {entrega.Endereco}\n" +
                $"*Pagamento:* {entrega.Pagamento}\n" +
                $"*Cobrar na entrega:* {cobrarNaEntrega}{troco}\n" +
                $"*Taxa de entrega:* {entrega.Taxa:C2}\n" +
                $"*Total:* {entrega.Total:C2}\n\n" +
                $"*Itens:*\n{entrega.ItensResumo}{observacao}\n\n" +
                $"*Mapa:* {mapa}";
            return "https://api.whatsapp.com/send?phone=" + whatsApp + "&text=" + Uri.EscapeDataString(mensagem);
        }

        private void Filtro_Changed(object sender, RoutedEventArgs e)
        {
            // O evento pode disparar durante InitializeComponent, antes de todos os controles existirem.
            if (lblPlaceholderBusca != null) AtualizarPlaceholderBusca();
            // Changes made before the window loads only refresh the placeholder.
            if (IsLoaded) CarregarEntregas();
        }

        private void Busca_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            AtualizarPlaceholderBusca();
        }

        private void Busca_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            AtualizarPlaceholderBusca();
        }

        /// <summary>
        /// The placeholder shows only when the search box is empty and does not have focus. The
        /// null check covers calls made during InitializeComponent.
        /// </summary>
        private void AtualizarPlaceholderBusca()
        {
            if (lblPlaceholderBusca == null || txtBusca == null) return;
            lblPlaceholderBusca.Visibility = string.IsNullOrEmpty(txtBusca.Text) && !txtBusca.IsKeyboardFocusWithin
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void Atualizar_Click(object sender, RoutedEventArgs e)
        {
            CarregarEntregas();
        }

        /// <summary>
        /// Widens the filters to every status including finalized ones. It puts the cursor in
        /// search with its text selected, so typing replaces the previous search.
        /// </summary>
        private void HistoricoEntregas_Click(object sender, RoutedEventArgs e)
        {
            cbFiltroStatus.SelectedIndex = 0;
            chkFinalizadas.IsChecked = true;
            lblRodape.Text = "Histórico completo aberto. Pesquise por cliente, telefone, endereço, recebedor ou número da entrega.";
            txtBusca.Focus();
            txtBusca.SelectAll();
        }

        private void SalvarStatus_Click(object sender, RoutedEventArgs e)
        {
            // A mesma operação também é acionada pela tecla F3 e passa pelas mesmas validações.
            SalvarStatus();
        }

        /// <summary>
        /// Preview handling sees keys before the focused control does, so the shortcuts work from
        /// any field. Marking a key handled stops that control from also acting on it. F3 saves
        /// only while the save button is enabled, and F4 needs a selection.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            if (e.Key == Key.F12)
            {
                e.Handled = true;
                CarregarEntregas();
                return;
            }

            if (e.Key == Key.F3 && btnSalvarStatus.IsEnabled)
            {
                e.Handled = true;
                SalvarStatus();
                return;
            }

            if (e.Key == Key.F4 && EntregaSelecionada != null)
            {
                e.Handled = true;
                EnviarParaEntregador();
            }
        }

        /// <summary>
        /// Combo item pairing a status code with its text. ToString returns the description, which
        /// is what a combo shows when no display path is set.
        /// </summary>
        private sealed class StatusOpcao
        {
            public string Codigo { get; init; } = string.Empty;
            public string Descricao { get; init; } = string.Empty;

            public override string ToString() => Descricao;
        }
    }
}
