/*
 * Shows a searchable history of recent sales within a date range and lets the user reprint a
 * receipt, start a product exchange or warranty return, and link a delivery to a sale.
 * Window_Loaded fills the date fields first, then queries the sales through CarregarVendas, which
 * reads those fields. Selecting a sale in gridVendas loads its items, warranty history and
 * delivery button state. The constructor arguments can open the window already focused on one sale
 * and, for a paid credit sale, go straight into the exchange for one item. Every query opens and
 * closes the shared connection field within the same call.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        private const int DiasGarantiaTrocaVenda = 90;
        /// <summary>
        /// Holds the values passed to the constructor, which are applied once in Window_Loaded; a
        /// zero id means no sale or item was requested.
        /// </summary>
        private bool reimpressaoEmAndamento = false;
        private readonly int idVendaInicial;
        private readonly DateTime? dataVendaInicial;
        private readonly bool permitirTrocaFiado;
        private readonly int idItemTrocaInicial;
        private readonly bool iniciarTrocaInicial;
        public FrmUltimasVendas() : this(0, null, false, 0, false) { }

        public FrmUltimasVendas(int idVendaInicial, DateTime? dataVendaInicial)
            : this(idVendaInicial, dataVendaInicial, false, 0, false)
        {
        }

        /// <summary>
        /// A field initializer, so it runs before any constructor body even though it is declared
        /// between the constructors.
        /// </summary>
        private readonly Conexao con = new Conexao();

        public FrmUltimasVendas(int idVendaInicial, DateTime? dataVendaInicial, bool permitirTrocaFiado, int idItemTrocaInicial, bool iniciarTrocaInicial)
        {
            InitializeComponent();
            // Negative ids are clamped to 0, so the later "> 0" checks treat them the same as "no
            // initial sale".
            this.idVendaInicial = Math.Max(0, idVendaInicial);
            this.dataVendaInicial = dataVendaInicial;
            this.permitirTrocaFiado = permitirTrocaFiado;
            this.idItemTrocaInicial = Math.Max(0, idItemTrocaInicial);
            this.iniciarTrocaInicial = iniciarTrocaInicial;
            ConfigurarColunasQuantidadeFormatada();
            ConectarBotaoReimprimir();
        }
        /// <summary>
        /// Headers are matched by exact text and only text columns are rebound, so renaming a
        /// header in XAML silently leaves that column on its original binding. The bound names must
        /// exist as columns in the item rows, or the cells show blank.
        /// </summary>
        private void ConfigurarColunasQuantidadeFormatada()
        {
            foreach (DataGridColumn coluna in gridItens.Columns)
            {
                string cabecalho = coluna.Header?.ToString() ?? string.Empty;
                if (coluna is DataGridTextColumn textColumn)
                {
                    if (cabecalho == "Orig.")
                    {
                        textColumn.Binding = new System.Windows.Data.Binding("quantidade_formatada");
                    }
                    else if (cabecalho == "Disp.")
                    {
                        textColumn.Binding = new System.Windows.Data.Binding("quantidade_disponivel_formatada");
                    }
                    else if (cabecalho == "Dev.")
                    {
                        textColumn.Binding = new System.Windows.Data.Binding("quantidade_devolvida_formatada");
                    }
                }
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps one subscription each, even though this
        /// runs from both the constructor and Window_Loaded.
        /// </summary>
        private void ConectarBotaoReimprimir()
        {
            btnReimprimir.Click -= BtnReimprimir_Click;
            btnReimprimir.Click += BtnReimprimir_Click;

            btnReimprimir.PreviewMouseLeftButtonDown -= BtnReimprimir_PreviewMouseLeftButtonDown;
            btnReimprimir.PreviewMouseLeftButtonDown += BtnReimprimir_PreviewMouseLeftButtonDown;
        }

        /// <summary>
        /// Marking the preview press as handled keeps it from reaching the button's own mouse
        /// handling, so a mouse press runs the reprint here, once, instead of also through Click.
        /// </summary>
        private void BtnReimprimir_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ExecutarReimpressaoCupomSelecionado();
        }

        /// <summary>
        /// The order matters: the date fields must hold valid text before CarregarVendas reads
        /// them, and the search box must hold the sale id before the query runs.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ConectarBotaoReimprimir();
            AplicarSelecaoPremiumGradeVendas();
            DateTime dataBase = dataVendaInicial?.Date ?? DateTime.Today;
            // Without an initial sale the range is the last 30 days up to today; with one, both
            // fields get that sale's day (or today if no date was given), which narrows the query
            // to a single day.
            DefinirCampoData(txtDataInicial, idVendaInicial > 0 ? dataBase : DateTime.Today.AddDays(-30));
            DefinirCampoData(txtDataFinal, dataBase);
            PrepararCamposData();
            GarantirColunasGarantiaVenda();
            if (idVendaInicial > 0)
            {
                // The id becomes the search text, so the LIKE filter can also match longer ids or
                // names containing those digits; SelecionarVendaInicial then picks the exact id
                // among the results.
                txtBuscar.Text = idVendaInicial.ToString(CultureInfo.InvariantCulture);
            }

            CarregarVendas(txtBuscar.Text);
            SelecionarVendaInicial();
            if (iniciarTrocaInicial && idVendaInicial > 0 && idItemTrocaInicial > 0)
            {
                // Deferred to ContextIdle so the exchange starts after Loaded returns and the
                // dispatcher has finished its pending layout work, with the sale and its items
                // already selected.
                Dispatcher.BeginInvoke(new Action(IniciarTrocaFiadoSelecionada), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            // When a sale was requested, SelecionarVendaInicial has already moved focus to the
            // grid, so the search box only takes focus for an ordinary open.
            if (idVendaInicial <= 0)
            {
                txtBuscar.Focus();
                txtBuscar.SelectAll();
            }
        }
        /// <summary>
        /// Only changes anything while the neon theme is active. Each new style is based on the
        /// grid's current style, so the existing setters are kept and only the selected-state
        /// colours are layered on top.
        /// </summary>
        private void AplicarSelecaoPremiumGradeVendas()
        {
            if (!AppTemaService.TemaNeonAtivo())
            {
                return;
            }

            var corSelecao = AppTemaService.Brush("#365F62");
            var corTextoSelecao = AppTemaService.Brush("#FFFFFF");

            var estiloLinha = new Style(typeof(DataGridRow), gridVendas.RowStyle);
            var gatilhoLinha = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            gatilhoLinha.Setters.Add(new Setter(Control.BackgroundProperty, corSelecao));
            gatilhoLinha.Setters.Add(new Setter(Control.ForegroundProperty, corTextoSelecao));
            estiloLinha.Triggers.Add(gatilhoLinha);
            gridVendas.RowStyle = estiloLinha;

            var estiloCelula = new Style(typeof(DataGridCell), gridVendas.CellStyle);
            var gatilhoCelula = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            gatilhoCelula.Setters.Add(new Setter(Control.BackgroundProperty, corSelecao));
            gatilhoCelula.Setters.Add(new Setter(Control.ForegroundProperty, corTextoSelecao));
            gatilhoCelula.Setters.Add(new Setter(Control.BorderBrushProperty, corSelecao));
            estiloCelula.Triggers.Add(gatilhoCelula);
            gridVendas.CellStyle = estiloCelula;
        }

        /// <summary>
        /// Runs only in the direct exchange flow, so every failure path closes the window after its
        /// warning.
        /// </summary>
        private void IniciarTrocaFiadoSelecionada()
        {
            if (gridVendas.SelectedItem is not DataRowView)
            {
                MensagemBox.Show("A venda fiada paga nao foi encontrada no historico.", "Troca/garantia", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            if (gridItens.ItemsSource is not DataView itensView)
            {
                MensagemBox.Show("Os produtos da venda nao foram carregados.", "Troca/garantia", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            foreach (DataRowView row in itensView)
            {
                // Rows without an id_item column or with a null id are skipped rather than
                // converted.
                if (row.Row.Table.Columns.Contains("id_item") &&
                    row["id_item"] != DBNull.Value &&
                    Convert.ToInt32(row["id_item"]) == idItemTrocaInicial)
                {
                    gridItens.SelectedItem = row;
                    gridItens.ScrollIntoView(row);
                    BtnTrocaGarantia_Click(btnTrocaGarantia, new RoutedEventArgs());
                    // The exchange handler may already have closed the window, so Close is only
                    // called if it is still visible.
                    if (IsVisible)
                    {
                        Close();
                    }
                    return;
                }
            }

            // Reached when the requested item is absent from the loaded item rows.
            MensagemBox.Show("O produto selecionado nao esta mais disponivel para troca ou devolucao.", "Item indisponivel", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        }

        /// <summary>
        /// Searches only the rows already loaded, which are at most 100. If the id is not among
        /// them, the selection stays on the first row chosen by CarregarVendas.
        /// </summary>
        private void SelecionarVendaInicial()
        {
            if (idVendaInicial <= 0) return;

            if (gridVendas.ItemsSource is not DataView view) return;

            foreach (DataRowView row in view)
            {
                if (row["id"] != DBNull.Value && Convert.ToInt32(row["id"]) == idVendaInicial)
                {
                    gridVendas.SelectedItem = row;
                    gridVendas.ScrollIntoView(row);
                    gridVendas.Focus();
                    return;
                }
            }
        }
        private void PrepararCamposData()
        {
            AplicarVisualCampoData(txtDataInicial);
            AplicarVisualCampoData(txtDataFinal);
        }

        private static void AplicarVisualCampoData(TextBox campo)
        {
            campo.Background = AppTemaService.Brush("#F8FAF9");
            campo.Foreground = AppTemaService.Brush("#263238");
            campo.CaretBrush = AppTemaService.Brush("#263238");
            campo.BorderBrush = AppTemaService.Brush("#AFC0C0");
            campo.SelectionBrush = AppTemaService.Brush("#BFD8D5");
            campo.SelectionTextBrush = AppTemaService.Brush("#263238");
        }

        /// <summary>
        /// Always writes the normalised dd/MM/yyyy form and puts the caret at the end with an empty
        /// selection.
        /// </summary>
        private static void DefinirCampoData(TextBox campo, DateTime data)
        {
            campo.Text = data.ToString("dd/MM/yyyy");
            campo.CaretIndex = campo.Text.Length;
            campo.Select(campo.Text.Length, 0);
        }

        /// <summary>
        /// Tries the slash forms with or without leading zeros first, then eight digits with no
        /// slashes read as day, month and four-digit year. After that it falls back to a general
        /// pt-BR parse, and returns null only when every attempt fails.
        /// </summary>
        private static DateTime? ObterDataCampo(TextBox campo)
        {
            var texto = (campo.Text ?? string.Empty).Trim();
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            string[] formatos = { "dd/MM/yyyy", "d/M/yyyy", "ddMMyyyy" };

            if (DateTime.TryParseExact(texto, formatos, cultura, DateTimeStyles.None, out var data))
            {
                return data;
            }

            return DateTime.TryParse(texto, cultura, DateTimeStyles.None, out data) ? data : null;
        }

        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo) return;

            AplicarVisualCampoData(campo);

            // Deferred so the caret placement takes effect after the TextBox has finished its own
            // focus handling, which could otherwise move the caret or selection.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.CaretIndex = campo.Text.Length;
                campo.Select(campo.Text.Length, 0);
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox campo) return;

            // Unparseable text is left as typed; CarregarVendas reports it when the period is
            // used.
            if (ObterDataCampo(campo) is DateTime data)
            {
                DefinirCampoData(campo, data);
            }
        }

        private void CampoData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox campo) return;

            AplicarVisualCampoData(campo);
        }
        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed character that is not a digit or a slash.
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '/');
        }

        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox campo) return;

            if (e.Key == Key.Enter)
            {
                // Enter normalises the field first. In the final date field it runs the search; in
                // the initial field it moves on to the next control.
                CampoData_LostFocus(campo, new RoutedEventArgs());

                if (campo == txtDataFinal)
                {
                    CarregarVendas(txtBuscar.Text);
                    e.Handled = true;
                    return;
                }

                campo.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
                return;
            }

            // While Alt is held, WPF reports the key as Key.System and puts the real key in
            // SystemKey, so both are checked to detect Alt+Down.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                AbrirCalendario(campo);
                e.Handled = true;
            }
        }

        private void btnDataInicial_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataInicial);
        }

        private void btnDataFinal_Click(object sender, RoutedEventArgs e)
        {
            AbrirCalendario(txtDataFinal);
        }

        /// <summary>
        /// Builds a new popup on each call. Text that cannot be parsed opens the calendar on today,
        /// and StaysOpen false lets a click outside close it without changing the field.
        /// </summary>
        private void AbrirCalendario(TextBox campo)
        {
            var dataSelecionada = ObterDataCampo(campo) ?? DateTime.Today;

            var calendario = new System.Windows.Controls.Calendar
            {
                SelectedDate = dataSelecionada,
                DisplayDate = dataSelecionada,
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1)
            };

            var borda = new Border
            {
                Background = Brushes.White,
                BorderBrush = AppTemaService.Brush("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6),
                Child = calendario
            };

            var popup = new Popup
            {
                PlacementTarget = campo,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = borda
            };

            // Attached after SelectedDate is set in the initializer, so that initial value does
            // not trigger this handler; only a date the user picks writes back to the field.
            calendario.SelectedDatesChanged += (_, _) =>
            {
                if (calendario.SelectedDate is not null)
                {
                    DefinirCampoData(campo, calendario.SelectedDate.Value);
                    popup.IsOpen = false;
                    campo.Focus();
                }
            };

            popup.IsOpen = true;
            calendario.Focus();
        }
        /// <summary>
        /// Validates the period before touching the database: either field unparseable or start
        /// after end shows a warning and returns without querying. Dates are compared by day only.
        /// </summary>
        private void CarregarVendas(string busca = "")
        {
            try
            {
                var dataInicial = ObterDataCampo(txtDataInicial);
                var dataFinal = ObterDataCampo(txtDataFinal);

                if (dataInicial is null || dataFinal is null)
                {
                    MensagemBox.Show("Informe um período válido.", "Últimas Vendas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var inicio = dataInicial.Value.Date;
                var fim = dataFinal.Value.Date;

                if (inicio > fim)
                {
                    MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Período inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtDataInicial.Focus();
                    txtDataInicial.SelectAll();
                    return;
                }

                con.AbrirConexao();

                // The amount columns are derived: for example a gross of 100, discount 10 and
                // surcharge 5 gives a total of 95, and a card fee of 3 gives a net of 92. Derived
                // status: cancelled sales keep their status; sales where some quantity was
                // returned or cancelled and no item has quantity left become DEVOLVIDA/TROCA;
                // those with some quantity returned but some still open become TROCA PARCIAL.
                // Payment type is decided in order: credit sale, charge on delivery, customer
                // credit with no cash/card/pix, a single method, otherwise MÚLTIPLO, including a
                // sale with no positive payment and no credit use.
                string query = @"
    SELECT v.id, v.data_venda,
           IFNULL(v.id_cliente, 0) AS id_cliente,
           v.valor_total AS valor_bruto,
           v.desconto AS desconto,
           v.acrescimo AS acrescimo,
           (v.valor_total - v.desconto + v.acrescimo) AS valor_total, 
           IFNULL(v.taxa_cartao, 0) AS taxa_operadora,
           (v.valor_total - v.desconto + v.acrescimo - IFNULL(v.taxa_cartao, 0)) AS valor_liquido,
           v.status AS status_original,
           CASE
               WHEN UPPER(v.status) = 'CANCELADA' THEN v.status
               WHEN EXISTS (
                   SELECT 1
                   FROM itens_venda ivStatus
                   WHERE ivStatus.id_venda = v.id
                     AND (
                         IFNULL(ivStatus.quantidade_devolvida_garantia, 0)
                         + IFNULL(ivStatus.quantidade_cancelada_fiado, 0)
                     ) > 0
               )
               AND NOT EXISTS (
                   SELECT 1
                   FROM itens_venda ivAberto
                   WHERE ivAberto.id_venda = v.id
                     AND ivAberto.quantidade > (
                         IFNULL(ivAberto.quantidade_devolvida_garantia, 0)
                         + IFNULL(ivAberto.quantidade_cancelada_fiado, 0)
                     )
               ) THEN 'DEVOLVIDA/TROCA'
               WHEN EXISTS (
                   SELECT 1
                   FROM itens_venda ivParcial
                   WHERE ivParcial.id_venda = v.id
                     AND (
                         IFNULL(ivParcial.quantidade_devolvida_garantia, 0)
                         + IFNULL(ivParcial.quantidade_cancelada_fiado, 0)
                     ) > 0
               ) THEN 'TROCA PARCIAL'
               ELSE v.status
           END AS status,
           v.chave_nfe, v.protocolo_nfe, 
           COALESCE(c.nome, 'CONSUMIDOR FINAL') AS nome_cliente,
           COALESCE(u.nome, 'SEM VENDEDOR') AS vendedor,
           (SELECT e.id FROM entregas e WHERE e.id_venda = v.id ORDER BY e.id DESC LIMIT 1) AS id_entrega,
           (SELECT e.status FROM entregas e WHERE e.id_venda = v.id ORDER BY e.id DESC LIMIT 1) AS status_entrega,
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
    LEFT JOIN cliente c ON v.id_cliente = c.id 
    LEFT JOIN usuarios u ON v.id_usuario = u.id
    WHERE DATE(v.data_venda) BETWEEN @dataInicial AND @dataFinal
      AND (
            @busca = ''
         OR CAST(v.id AS CHAR) LIKE @buscaLike
         OR COALESCE(c.nome, 'CONSUMIDOR FINAL') LIKE @buscaLike
         OR EXISTS (
                SELECT 1
                FROM itens_venda iv
                WHERE iv.id_venda = v.id
                  AND iv.nome_produto LIKE @buscaLike
            )
    )
    ORDER BY v.id DESC LIMIT 100";

                // DATE() on the sale timestamp makes the final day inclusive for its whole day. An
                // empty search matches everything; otherwise it matches the id text, the customer
                // name or any item's product name, and only the 100 highest ids are returned.
                var cmd = new MySqlConnector.MySqlCommand(query, con.con);
                var busca_texto = busca.Trim();

                cmd.Parameters.AddWithValue("@dataInicial", inicio);
                cmd.Parameters.AddWithValue("@dataFinal", fim);
                cmd.Parameters.AddWithValue("@busca", busca_texto);
                cmd.Parameters.AddWithValue("@buscaLike", $"%{busca_texto}%");

                var adapter = new MySqlConnector.MySqlDataAdapter(cmd);
                var dt = new DataTable();
                adapter.Fill(dt);
                // Replacing the source leaves no selected row from the new table, so
                // SelecionarPrimeiraVendaSeNecessario then selects the first row, which triggers
                // the loading of its items.
                gridVendas.ItemsSource = dt.DefaultView;
                SelecionarPrimeiraVendaSeNecessario();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar histórico: " + ex.Message);
            }
            finally
            {
                // Runs after a successful load, after a failure, and also after the early
                // validation returns, since those are inside the try.
                con.FecharConexao();
            }
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            CarregarVendas(txtBuscar.Text);
            FocarGradeVendas();
        }

        /// <summary>
        /// Same action as the search button: the search text and the current date range are always
        /// applied together.
        /// </summary>
        private void BtnFiltrarPeriodo_Click(object sender, RoutedEventArgs e)
        {
            CarregarVendas(txtBuscar.Text);
            FocarGradeVendas();
        }

        private void TxtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CarregarVendas(txtBuscar.Text);
                FocarGradeVendas();
            }
        }
        /// <summary>
        /// Keeps an existing selection and does nothing on an empty result.
        /// </summary>
        private void SelecionarPrimeiraVendaSeNecessario()
        {
            if (gridVendas.SelectedItem == null && gridVendas.Items.Count > 0)
            {
                gridVendas.SelectedIndex = 0;
                gridVendas.ScrollIntoView(gridVendas.SelectedItem);
            }
        }

        private void FocarGradeVendas()
        {
            SelecionarPrimeiraVendaSeNecessario();
            gridVendas.Focus();
            // Calls both the logical and the keyboard focus so keyboard navigation starts in the
            // grid.
            Keyboard.Focus(gridVendas);
        }

        /// <summary>
        /// Mirrors FocarGradeVendas for the item grid: picks the first item if none is selected,
        /// then gives it keyboard focus.
        /// </summary>
        private void FocarGradeItens()
        {
            if (gridItens.SelectedItem == null && gridItens.Items.Count > 0)
            {
                gridItens.SelectedIndex = 0;
                gridItens.ScrollIntoView(gridItens.SelectedItem);
            }

            gridItens.Focus();
            Keyboard.Focus(gridItens);
        }
        /// <summary>
        /// Every change of sale reloads that sale's items and warranty history; clearing the
        /// selection empties both grids and disables the delivery button.
        /// </summary>
        private void GridVendas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridVendas.SelectedItem is DataRowView row)
            {
                int idVenda = Convert.ToInt32(row["id"]);
                CarregarItensVenda(idVenda);
                CarregarHistoricoGarantia(idVenda);
                AtualizarBotaoEntrega(row);
            }
            else
            {
                gridItens.ItemsSource = null;
                gridHistoricoGarantia.ItemsSource = null;
                btnVincularEntrega.IsEnabled = false;
            }
        }
        private void AtualizarBotaoEntrega(DataRowView venda)
        {
            // Uses the stored status rather than the derived one, so sales shown as exchanged or
            // partly exchanged still allow deliveries and only cancelled ones are blocked. The
            // case-insensitive check matches the SQL's UPPER comparison.
            bool cancelada = (venda["status_original"]?.ToString() ?? string.Empty)
                .Equals("Cancelada", StringComparison.OrdinalIgnoreCase);
            // A sale with a delivery gets a label with that delivery's id, meaning the button
            // opens it rather than creating a new one.
            bool temEntrega = venda.Row.Table.Columns.Contains("id_entrega") && venda["id_entrega"] != DBNull.Value;
            btnVincularEntrega.IsEnabled = !cancelada;
            btnVincularEntrega.Content = temEntrega
                ? $"📦 ABRIR ENTREGA #{Convert.ToInt64(venda["id_entrega"])} (F9)"
                : "📦 VINCULAR ENTREGA (F9)";
            btnVincularEntrega.Background = AppTemaService.Brush(temEntrega ? "#2563EB" : "#24934A");
        }

        private void BtnVincularEntrega_Click(object sender, RoutedEventArgs e)
        {
            // The permission check runs before anything else, including opening an existing
            // delivery.
            if (!PermissaoService.Exigir("enviar_entrega", "Vincular entrega à venda")) return;
            if (gridVendas.SelectedItem is not DataRowView venda)
            {
                MensagemBox.Show("Selecione uma venda.", "Vincular entrega", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            long idVenda = Convert.ToInt64(venda["id"]);
            // A sale that already has a delivery only opens it; no second delivery is created.
            if (venda.Row.Table.Columns.Contains("id_entrega") && venda["id_entrega"] != DBNull.Value)
            {
                AbrirEntrega(Convert.ToInt64(venda["id_entrega"]));
                return;
            }

            try
            {
                if (!GarantirClienteParaEntrega(venda, idVenda)) return;
                var janela = new FrmVincularEntregaVenda(idVenda) { Owner = this };
                App.PrepararJanelaAntesDeMostrar(janela);
                if (janela.ShowDialog() != true) return;
                long idEntrega = janela.EntregaId;
                // Updates the loaded row in place, so the grid and button show the new delivery
                // without re-running the sales query.
                venda["id_entrega"] = idEntrega;
                venda["status_entrega"] = "AGUARDANDO_SEPARACAO";
                AtualizarBotaoEntrega(venda);
                MensagemBox.Show($"Entrega #{idEntrega} vinculada à venda #{idVenda}.\n\nEla já está na Central de Entregas como Aguardando separação.", "Entrega vinculada", MessageBoxButton.OK, MessageBoxImage.Information);
                AbrirEntrega(idEntrega);
            }
            catch (Exception ex)
            {
                // After logging, the list is reloaded so any change made before the failure shows
                // up in the grid.
                Pdv_2._0.Services.ErroTecnicoService.Registrar("FrmUltimasVendas.VincularEntrega", ex);
                MensagemBox.Show("Não foi possível preparar a entrega.\n\n" + ex.Message, "Vincular entrega", MessageBoxButton.OK, MessageBoxImage.Error);
                CarregarVendas(txtBuscar.Text);
            }
        }

    }
}
