/*
 * Runs a product picker dialog. Text typed in the search box is debounced and then queried against
 * the MySQL produtos table by description or barcode, and up to 50 matches are shown in the grid.
 * Every search goes through CarregarProdutosAsync, which cancels the previous one and stamps its
 * own number from versaoBusca so that only the newest result reaches the grid. The keyboard
 * handlers move focus between the box and the grid. Picking a row stores its barcode, or its id
 * when it has none, in CodigoBarrasSelecionado and closes the dialog with DialogResult true.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    /// <summary>
    /// Busca produtos completos no MySQL, em tempo real.
    /// </summary>
    public partial class FrmPesquisaProduto : Window, ITemaLocalAplicavel
    {
        /// <summary>
        /// Debounce timer. TextChanged calls Stop and then Start, which restarts the 250 ms wait,
        /// so typing "arroz" with keys 100 ms apart sends one query 250 ms after the last key
        /// instead of five.
        /// </summary>
        private readonly DispatcherTimer atrasoBusca = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        /// <summary>
        /// Cancellation source of the search now running, or null. Only the search that owns it
        /// clears it, and it clears it before disposing, so the field never holds a disposed source
        /// when Cancel is called on it.
        /// </summary>
        private CancellationTokenSource? buscaEmAndamento;
        /// <summary>
        /// Generation counter that each keystroke and each search start increments. A search writes
        /// to the grid only if the number it took is still the current one.
        /// </summary>
        private int versaoBusca;
        /// <summary>
        /// Value read by the caller after the dialog returns true; it stays empty until a row is
        /// chosen.
        /// </summary>
        public string CodigoBarrasSelecionado { get; private set; } = "";

        public FrmPesquisaProduto(string termoInicial = "")
        {
            InitializeComponent();
            // The tick stops the timer first so it fires once per debounce instead of every 250
            // ms.
            atrasoBusca.Tick += async (_, _) =>
            {
                atrasoBusca.Stop();
                await CarregarProdutosAsync(txtBusca.Text);
            };
            // Closing drops any pending debounce and aborts a running query so its result is not
            // applied to the closed window.
            Closed += (_, _) =>
            {
                atrasoBusca.Stop();
                buscaEmAndamento?.Cancel();
            };
            AplicarTemaLocalConfigurado();
            // Setting the text raises TextChanged, but that handler returns while the window is
            // not loaded, so the first search runs from Window_Loaded instead.
            txtBusca.Text = termoInicial;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AplicarTemaLocalConfigurado();
            // Coloca o cursor imediatamente para permitir continuar a busca pelo teclado.
            txtBusca.Focus();
            // Moving the caret to the end makes further typing extend termoInicial instead of
            // replacing it.
            txtBusca.CaretIndex = txtBusca.Text.Length;
            await CarregarProdutosAsync(txtBusca.Text);
        }

        /// <summary>
        /// Both palettes set the same properties, so switching themes at runtime leaves nothing
        /// behind from the other one.
        /// </summary>
        public void AplicarTemaLocalConfigurado()
        {
            if (AppTemaService.TemaNeonAtivo())
                AplicarTemaPremium();
            else
                AplicarTemaPadrao();
        }

        private void AplicarTemaPadrao()
        {
            molduraPesquisa.Background = Cor("#FFFFFF");
            molduraPesquisa.BorderBrush = Cor("#CBD5E1");
            cabecalhoPesquisa.Background = Cor("#E8791C");
            lblInstrucaoPesquisa.Foreground = Cor("#334155");
            txtBusca.Background = Cor("#FFFFFF");
            txtBusca.Foreground = Cor("#172033");
            txtBusca.CaretBrush = Cor("#172033");
            txtBusca.BorderBrush = Cor("#CBD5E1");
            molduraGrade.Background = Cor("#FFFFFF");
            molduraGrade.BorderBrush = Cor("#CBD5E1");
            // Arguments follow ConfigurarGrade's order: background, row, alternate row, header,
            // text, header text, grid lines, selection, hover.
            ConfigurarGrade("#FFFFFF", "#F8FAFC", "#EEF2F7", "#E2E8F0", "#172033", "#334155", "#D7E0E8", "#2563EB", "#DBEAFE");
            rodapePesquisa.Background = Cor("#F8FAFC");
            rodapePesquisa.BorderBrush = Cor("#CBD5E1");
            lblAtalhosPesquisa.Foreground = Cor("#334155");
            btnConfirmar.Background = Cor("#10B981");
        }

        private void AplicarTemaPremium()
        {
            molduraPesquisa.Background = Cor("#1C2529");
            molduraPesquisa.BorderBrush = Cor("#415059");
            cabecalhoPesquisa.Background = Cor("#E8791C");
            lblInstrucaoPesquisa.Foreground = Cor("#BFC7C9");
            txtBusca.Background = Cor("#F7F8F7");
            txtBusca.Foreground = Cor("#172126");
            txtBusca.CaretBrush = Cor("#172126");
            txtBusca.BorderBrush = Cor("#68757A");
            molduraGrade.Background = Cor("#222E33");
            molduraGrade.BorderBrush = Cor("#415059");
            ConfigurarGrade("#222E33", "#243239", "#293840", "#2B373C", "#E3E8E9", "#D7DDE0", "#3A4B53", "#31534D", "#304149");
            rodapePesquisa.Background = Cor("#242B2F");
            rodapePesquisa.BorderBrush = Cor("#394349");
            lblAtalhosPesquisa.Foreground = Cor("#BFC7C9");
            btnConfirmar.Background = Cor("#047857");
        }

        /// <summary>
        /// Builds new header, cell, row and text style objects on every call and assigns them,
        /// which replaces the previous ones. Fonts and sizes are fixed and only the colors vary.
        /// </summary>
        private void ConfigurarGrade(
            string fundo, string linha, string linhaAlternada, string cabecalho,
            string texto, string textoCabecalho, string linhas, string selecao, string sobrevoo)
        {
            gridProdutos.Background = Cor(fundo);
            gridProdutos.Foreground = Cor(texto);
            gridProdutos.RowBackground = Cor(linha);
            gridProdutos.AlternatingRowBackground = Cor(linhaAlternada);
            gridProdutos.HorizontalGridLinesBrush = Cor(linhas);

            var estiloCabecalho = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            estiloCabecalho.Setters.Add(new Setter(BackgroundProperty, Cor(cabecalho)));
            estiloCabecalho.Setters.Add(new Setter(ForegroundProperty, Cor(textoCabecalho)));
            estiloCabecalho.Setters.Add(new Setter(FontFamilyProperty, new FontFamily("./LatoFont/#Lato")));
            estiloCabecalho.Setters.Add(new Setter(FontSizeProperty, 12.5));
            estiloCabecalho.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            estiloCabecalho.Setters.Add(new Setter(PaddingProperty, new Thickness(9, 0, 4, 0)));
            estiloCabecalho.Setters.Add(new Setter(HeightProperty, 32.0));
            estiloCabecalho.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            estiloCabecalho.Setters.Add(new Setter(BorderBrushProperty, Cor(linhas)));
            estiloCabecalho.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            // Header separators are hidden, and the one-pixel bottom border in the grid-line color
            // divides the header from the rows.
            estiloCabecalho.Setters.Add(new Setter(System.Windows.Controls.Primitives.DataGridColumnHeader.SeparatorVisibilityProperty, Visibility.Collapsed));
            gridProdutos.ColumnHeaderStyle = estiloCabecalho;

            var estiloCelula = new Style(typeof(DataGridCell));
            estiloCelula.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
            estiloCelula.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
            estiloCelula.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            estiloCelula.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            // A null FocusVisualStyle removes the dashed focus rectangle drawn around the current
            // cell.
            estiloCelula.Setters.Add(new Setter(FocusVisualStyleProperty, null));
            var gatilhoSelecao = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            gatilhoSelecao.Setters.Add(new Setter(BackgroundProperty, Cor(selecao)));
            gatilhoSelecao.Setters.Add(new Setter(ForegroundProperty, Brushes.White));
            estiloCelula.Triggers.Add(gatilhoSelecao);
            gridProdutos.CellStyle = estiloCelula;

            var estiloLinha = new Style(typeof(DataGridRow));
            var gatilhoSobrevoo = new Trigger { Property = IsMouseOverProperty, Value = true };
            gatilhoSobrevoo.Setters.Add(new Setter(BackgroundProperty, Cor(sobrevoo)));
            estiloLinha.Triggers.Add(gatilhoSobrevoo);
            gridProdutos.RowStyle = estiloLinha;

            var estiloTexto = new Style(typeof(TextBlock));
            estiloTexto.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily("./LatoFont/#Lato")));
            estiloTexto.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.5));
            estiloTexto.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Medium));
            estiloTexto.Setters.Add(new Setter(TextBlock.ForegroundProperty, Cor(texto)));
            estiloTexto.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(9, 0, 4, 0)));
            estiloTexto.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            estiloTexto.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
            estiloTexto.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The ElementStyle sets the TextBlock Foreground itself, and that setter outranks the
            // foreground the TextBlock would inherit from the selected cell's trigger. This
            // DataTrigger therefore looks up to the owning row's IsSelected to turn the text
            // white.
            var textoSelecionado = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("IsSelected")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
                },
                Value = true
            };
            textoSelecionado.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            estiloTexto.Triggers.Add(textoSelecionado);
            // Ao aplicar o mesmo ElementStyle em todas as colunas textuais, mantemos o padrão.
            foreach (var coluna in gridProdutos.Columns.OfType<DataGridTextColumn>())
                coluna.ElementStyle = estiloTexto;
        }

        /// <summary>
        /// ConvertFromString parses "#RRGGBB" strings such as "#E8791C" and throws on a malformed
        /// one. Each call returns a new brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Cor(string hexadecimal)
            => new System.Windows.Media.SolidColorBrush((Color)ColorConverter.ConvertFromString(hexadecimal));

        private void TxtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This skips the change made in the constructor, before the window and grid exist on
            // screen.
            if (!IsLoaded)
                return;

            // Cancelling right away stops a query for the old text before the debounce ends.
            // Incrementing the counter makes any rows that query already read count as stale.
            buscaEmAndamento?.Cancel();
            versaoBusca++;
            atrasoBusca.Stop();
            atrasoBusca.Start();
        }

        /// <summary>
        /// Returns true when the query finished without error, even if its rows were discarded as
        /// stale. It returns false on cancellation or failure, and the key handlers then leave the
        /// grid alone.
        /// </summary>
        private async Task<bool> CarregarProdutosAsync(string? termo)
        {
            // Stopping the timer keeps a pending debounce from sending a second identical query
            // after Enter, F5 or the search button has already started one.
            atrasoBusca.Stop();
            buscaEmAndamento?.Cancel();
            var cancelamento = new CancellationTokenSource();
            buscaEmAndamento = cancelamento;
            // The number is taken after the increment. For example, with the counter at 7 this
            // search gets 8; one more keystroke moves the counter to 9, and the 8 result is
            // dropped.
            var versao = ++versaoBusca;

            try
            {
                var conexao = new Conexao();
                await using var connection = await conexao.AbrirConexaoSecundariaAsync();

                // Opening the connection takes no token, so a cancellation that arrived meanwhile
                // is checked here before the query is sent.
                cancelamento.Token.ThrowIfCancellationRequested();

                // A NULL ativo counts as active. Matches are ordered by description and capped at
                // 50 rows.
                const string sql =
@"SELECT id, codigo_barras, descricao, preco_venda, estoque
FROM produtos
WHERE IFNULL(ativo, 1) = 1
  AND (descricao LIKE @termo OR codigo_barras LIKE @termo)
ORDER BY descricao ASC
LIMIT 50";

                await using var cmd = new MySqlCommand(sql, connection);
                // The trimmed term is wrapped in % for a substring match on either column, so "
                // 789 " becomes "%789%". Empty or blank text becomes "%%", which lists the first
                // 50 active products alphabetically.
                cmd.Parameters.AddWithValue("@termo", "%" + termo!.Trim() + "%");

                await using var reader = await cmd.ExecuteReaderAsync(cancelamento.Token);
                // Column names come from the SELECT list, and SelecionarEFechar reads
                // codigo_barras and id by those names.
                var dt = new DataTable();

                // Cria as colunas uma vez; depois só preenche as linhas recebidas do banco.
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i));

                while (await reader.ReadAsync(cancelamento.Token))
                {
                    // A new array per row holds that row's values for Rows.Add.
                    var valores = new object[reader.FieldCount];
                    reader.GetValues(valores);
                    dt.Rows.Add(valores);
                }

                // The rows reach the grid only if this search was not cancelled, is still the
                // newest generation and the window is still loaded.
                if (!cancelamento.IsCancellationRequested && versao == versaoBusca && IsLoaded)
                    gridProdutos.ItemsSource = dt.DefaultView;
                return true;
            }
            catch (OperationCanceledException)
            {
                // Uma digitação mais recente abandonou esta busca.
                return false;
            }
            catch (MySqlException) when (cancelamento.IsCancellationRequested)
            {
                // O cancelamento acontece ao enviar a próxima busca e não é uma falha do usuário.
                return false;
            }
            catch (Exception ex)
            {
                // An error after cancellation stays silent, and only the failure of a live search
                // shows a warning.
                if (!cancelamento.IsCancellationRequested)
                    MessageBox.Show("Não foi possível carregar os produtos: " + ex.Message,
                                    "Pesquisa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            finally
            {
                // A newer search may already have replaced the field, so it is cleared only when
                // it still holds this source.
                if (ReferenceEquals(buscaEmAndamento, cancelamento))
                    buscaEmAndamento = null;
                cancelamento.Dispose();
            }
        }

        private async void BtnPesquisar_Click(object sender, RoutedEventArgs e)
        {
            await CarregarProdutosAsync(txtBusca.Text);
        }

        private async void TxtBusca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;

                // Se ainda há uma busca em andamento, espera ela terminar antes
                // de decidir — assim o Enter usa a lista certa, e nunca se baseia
                // numa busca antiga que o usuário já nem viu.
                var termoEnviado = txtBusca.Text;
                // Enter runs the query again with the current text even if the grid already shows
                // it. This way the decision never rests on a list from older text.
                if (!await CarregarProdutosAsync(termoEnviado))
                    return;
                // An ordinal compare means any change to the text, even letter case, abandons the
                // Enter.
                if (!string.Equals(txtBusca.Text, termoEnviado, StringComparison.Ordinal))
                    return; // o usuário digitou outra coisa durante a busca

                if (gridProdutos.Items.Count > 0)
                {
                    // With no row selected, Enter takes the first one, so typing a full barcode
                    // and pressing Enter picks its single match.
                    if (gridProdutos.SelectedIndex == -1)
                        gridProdutos.SelectedIndex = 0;
                    SelecionarEFechar();
                }
            }
            else if (e.Key == Key.Down)
            {
                e.Handled = true;

                var termoEnviado = txtBusca.Text;
                // Down also refreshes first, so focus moves only into a list that matches the text
                // in the box.
                if (!await CarregarProdutosAsync(termoEnviado))
                    return;
                if (!string.Equals(txtBusca.Text, termoEnviado, StringComparison.Ordinal))
                    return;

                if (gridProdutos.Items.Count > 0)
                {
                    // Focus goes to the grid first so the following arrow keys reach the grid's
                    // own key handler.
                    gridProdutos.Focus();
                    if (gridProdutos.SelectedIndex < 0)
                        gridProdutos.SelectedIndex = 0;
                    gridProdutos.ScrollIntoView(gridProdutos.SelectedItem);
                }
            }
        }

        private void GridProdutos_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                SelecionarEFechar();
            }
            else if (e.Key == Key.Down)
            {
                // Moves are done by hand and clamped at the last row. Marking the key handled
                // stops the grid's built-in navigation from moving the selection a second time.
                // From index -1, Down selects row 0.
                if (gridProdutos.SelectedIndex < gridProdutos.Items.Count - 1)
                {
                    gridProdutos.SelectedIndex++;
                    gridProdutos.ScrollIntoView(gridProdutos.SelectedItem);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Up at index 0 or -1 returns focus to the search box and selects its text so
                // typing replaces it.
                if (gridProdutos.SelectedIndex > 0)
                {
                    gridProdutos.SelectedIndex--;
                    gridProdutos.ScrollIntoView(gridProdutos.SelectedItem);
                }
                else
                {
                    txtBusca.Focus();
                    txtBusca.SelectAll();
                }
                e.Handled = true;
            }
        }

        private void SelecionarEFechar()
        {
            // With no row selected nothing happens and the dialog stays open.
            if (gridProdutos.SelectedItem is DataRowView row)
            {
                // Preferimos o código de barras, mas usamos o ID como reserva se
                // o produto não tiver um código cadastrado.
                var codigo = row["codigo_barras"]?.ToString() ?? "";
                // A NULL barcode arrives as DBNull, whose ToString is "", so a product with id 42
                // and no barcode returns "42".
                if (string.IsNullOrWhiteSpace(codigo))
                    codigo = row["id"].ToString() ?? "";
                CodigoBarrasSelecionado = codigo;
                // Setting DialogResult closes a window shown with ShowDialog and reports true to
                // the caller.
                DialogResult = true;
            }
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e) => SelecionarEFechar();

        private void GridProdutos_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SelecionarEFechar();

        private void BtnFechar_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Preview events tunnel down from the window, so this runs before the key handlers of the
        /// grid and the search box, and marking the event handled stops them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ao navegar pela tabela, a Seta Para Cima no primeiro item devolve o
            // cursor para a busca, preservando o texto já digitado.
            bool voltarParaBusca =
                gridProdutos.IsKeyboardFocusWithin &&
                ((e.Key == Key.Up && gridProdutos.SelectedIndex <= 0) ||
                 e.Key == Key.F5 ||
                 (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control));

            // While the grid holds focus, F5 and Ctrl+F are consumed here. Because the preview and
            // bubbling key events share the Handled flag, Window_KeyDown then does not reload for
            // F5.
            if (!voltarParaBusca)
                return;

            txtBusca.Focus();
            txtBusca.SelectAll();
            e.Handled = true;
        }

        /// <summary>
        /// KeyDown bubbles up to the window only when no earlier handler marked the key handled.
        /// For example, Enter and Down typed in the search box never get here.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await CarregarProdutosAsync(txtBusca.Text);
            }
            else if (e.Key == Key.F12)
            {
                e.Handled = true;
                // F12 confirms exactly like the confirm button and the double click.
                SelecionarEFechar();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape closes the dialog with false, and CodigoBarrasSelecionado keeps whatever
                // it held, normally "".
                DialogResult = false;
            }
        }
    }
}
