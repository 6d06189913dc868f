/*
 * Implements a WPF window for editing product cost and sale prices in bulk. PesquisarAsync loads
 * matching products through AtualizacaoPrecoLoteService on a worker thread and subscribes to each
 * product's PropertyChanged before putting it in the grid. The user then edits cells behind
 * cent-based currency masks, or selects rows and applies a percentage or a fixed value.
 * SalvarAsync commits the open edit, validates, checks history impacts, asks for confirmation and
 * saves. The operacaoEmAndamento flag blocks search, apply, save and close while a database call
 * runs. The two mass-update flags stop per-item handlers from reacting to changes the window makes
 * itself.
 */
using Pdv_2._0.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0
{
    public partial class FrmAtualizarPrecosLote : System.Windows.Window
    {
        /// <summary>
        /// Set once the user agrees to discard unsaved changes, so a repeated Closing event does
        /// not ask again.
        /// </summary>
        private bool fechamentoLiberado;
        /// <summary>
        /// True while a database call is running. It is changed only through
        /// DefinirOperacaoEmAndamento, and it makes search, apply, save and close return early.
        /// </summary>
        private bool operacaoEmAndamento;
        /// <summary>
        /// Guard against re-entry between the select-all checkbox and the products' Selecionado
        /// changes. While true, neither side reacts to the other, so a loop over all rows does not
        /// queue one checkbox recomputation per row.
        /// </summary>
        private bool atualizandoSelecaoEmMassa;
        /// <summary>
        /// While true, Produto_PropertyChanged skips the status refreshes that a mass apply would
        /// trigger for every row. The apply then refreshes the status once at the end.
        /// </summary>
        private bool atualizandoValoresEmMassa;
        /// <summary>
        /// Holds "VALOR" or "PERCENTUAL" after AtualizarTipoAplicacao has run. It starts empty so
        /// the first call always resets txtPercentual. It also decides whether txtPercentual gets
        /// the currency mask.
        /// </summary>
        private string tipoAplicacaoAtual = string.Empty;
        /// <summary>
        /// Makes TxtValorLote_TextChanged ignore text that the window writes into txtPercentual
        /// itself, including the reset in AtualizarTipoAplicacao.
        /// </summary>
        private bool formatandoValorLote;
        /// <summary>
        /// Exposed for XAML binding, since the window sets itself as DataContext.
        /// </summary>
        public ObservableCollection<ProdutoPrecoLote> Produtos => produtos;
        /// <summary>
        /// Becomes true after any save that updated at least one product. The |= in SalvarAsync
        /// never sets it back to false.
        /// </summary>
        public bool PrecosAtualizados { get; private set; }
        private readonly Conexao con = new Conexao();
        private readonly ColecaoEmLote<ProdutoPrecoLote> produtos = new ColecaoEmLote<ProdutoPrecoLote>();
        /// <summary>
        /// An ObservableCollection that swaps all items with one Reset notification instead of one
        /// Add per item. It writes to the protected Items list, which raises nothing, and then
        /// raises the same three notifications that ObservableCollection.Clear raises.
        /// </summary>
        private sealed class ColecaoEmLote<T> : ObservableCollection<T>
        {
            public void SubstituirTodos(IEnumerable<T> itens)
            {
                Items.Clear();
                foreach (T item in itens) Items.Add(item);
                // "Count" and "Item[]" are the property names ObservableCollection itself reports.
                // Without them, bindings to Count or to the indexer would not refresh after the
                // direct writes to Items.
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }
        }

        /// <summary>
        /// Setting DataContext to the window lets the XAML bind the grid to Produtos. The neon
        /// background is applied here, before the window loads; AplicarVisualPremium sets it again
        /// later along with the rest of the theme.
        /// </summary>
        public FrmAtualizarPrecosLote()
        {
            InitializeComponent();
            DataContext = this;
            if (AppTemaService.TemaNeonAtivo()) Background = (Brush)new BrushConverter().ConvertFromString("#20292D");
        }

        /// <summary>
        /// Order matters here. AlinharColunasMonetarias bases its header style on the
        /// ColumnHeaderStyle that AplicarVisualPremium assigns, so running it first would lose the
        /// themed header. AtualizarTipoAplicacao then puts the initial text into txtPercentual.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AplicarVisualPremium();
            AlinharColunasMonetarias();
            AtualizarTipoAplicacao();
            txtFiltro.Focus();
        }

        /// <summary>
        /// Builds the neon theme entirely in code and returns at once when that theme is off,
        /// leaving the XAML styling in place. Styles are assigned as whole objects, which replace
        /// any style declared in XAML for the same target.
        /// </summary>
        private void AplicarVisualPremium()
        {
            Brush Cor(string valor) => (Brush)new BrushConverter().ConvertFromString(valor);

            if (!AppTemaService.TemaNeonAtivo()) return;

            var fundoJanela = Cor("#20292D");
            var fundoCampo = Cor("#2D3E45");
            var alternado = Cor("#344A52");
            var texto = Cor("#F5F8F8");
            var borda = Cor("#82959C");
            var acento = Cor("#168D82");

            Background = fundoJanela;
            FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato");

            cartaoPrincipal.Background = (Brush)FindResource("FundoCartaoPremiumLote");
            cartaoPrincipal.BorderBrush = borda;
            cartaoPrincipal.BorderThickness = new Thickness(1);
            foreach (Border cartao in new[] { cartaoCabecalho, cartaoFiltros })
            {
                cartao.Background = Brushes.Transparent;
                cartao.BorderThickness = new Thickness(0);
            }
            cartaoGrade.Background = Brushes.Transparent;
            cartaoGrade.BorderBrush = borda;
            cartaoGrade.BorderThickness = new Thickness(1);
            pnlCarregando.Background = Cor("#E62D3E45");

            // Recolours every TextBlock, TextBox, ComboBox and CheckBox that
            // AppTemaService.EnumerarDescendentes yields for the window. Each ComboBox gets its
            // own new item container style.
            foreach (TextBlock label in AppTemaService.EnumerarDescendentes<TextBlock>(this)) label.Foreground = texto;
            foreach (TextBox campo in AppTemaService.EnumerarDescendentes<TextBox>(this))
            {
                campo.Background = fundoCampo;
                campo.Foreground = texto;
                campo.CaretBrush = texto;
                campo.BorderBrush = borda;
            }
            foreach (ComboBox combo in AppTemaService.EnumerarDescendentes<ComboBox>(this))
            {
                combo.Style = (Style)FindResource("ComboPremiumLote");
                combo.Background = fundoCampo;
                combo.Foreground = texto;
                combo.BorderBrush = borda;

                var itemStyle = new Style(typeof(ComboBoxItem));
                itemStyle.Setters.Add(new Setter(Control.BackgroundProperty, fundoCampo));
                itemStyle.Setters.Add(new Setter(Control.ForegroundProperty, texto));
                itemStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 6, 8, 6)));
                combo.ItemContainerStyle = itemStyle;
            }
            foreach (CheckBox check in AppTemaService.EnumerarDescendentes<CheckBox>(this)) check.Foreground = texto;
            btnPesquisar.Background = acento;
            btnAplicarPercentual.Background = acento;
            btnSalvar.Background = acento;
            // btnSalvar keeps the accent colour even after its Style is replaced below, because a
            // local Background value takes precedence over style setters in WPF.
            foreach (Button botao in new[] { btnFechar, btnSalvar })
            {
                botao.Style = (Style)FindResource("BotaoPremiumLoteSemBranco");
                botao.SetValue(AppTemaService.BotaoEstadoVisualProprioProperty, true);
            }
            gridProdutos.Background = fundoCampo;
            gridProdutos.Foreground = texto;
            gridProdutos.RowBackground = fundoCampo;
            gridProdutos.AlternatingRowBackground = alternado;
            gridProdutos.BorderBrush = borda;
            gridProdutos.HorizontalGridLinesBrush = Cor("#586E76");
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, Cor("#25343A")));
            headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, texto));
            headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, borda));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 5, 8, 5)));
            headerStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, 31.0));
            gridProdutos.ColumnHeaderStyle = headerStyle;

            var cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, texto));
            cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 0, 6, 0)));
            cellStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            // Selected cells and cells in edit mode get their own backgrounds. Otherwise the
            // transparent cell background would let the row colour show through.
            var cellSelectedTrigger = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
            cellSelectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Cor("#566E77")));
            cellSelectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, texto));
            cellStyle.Triggers.Add(cellSelectedTrigger);
            var cellEditingTrigger = new Trigger { Property = DataGridCell.IsEditingProperty, Value = true };
            cellEditingTrigger.Setters.Add(new Setter(Control.BackgroundProperty, fundoCampo));
            cellStyle.Triggers.Add(cellEditingTrigger);
            gridProdutos.CellStyle = cellStyle;

            // Changed rows and rows with negative margin are tinted. When a row is both, the
            // negative-margin trigger wins, because triggers added later take precedence in a WPF
            // style.
            var rowStyle = new Style(typeof(DataGridRow));
            var rowChangedTrigger = new DataTrigger
            {
                Binding = new Binding(nameof(ProdutoPrecoLote.Alterado)),
                Value = true
            };
            rowChangedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Cor("#365650")));
            rowStyle.Triggers.Add(rowChangedTrigger);
            var rowNegativeMarginTrigger = new DataTrigger
            {
                Binding = new Binding(nameof(ProdutoPrecoLote.MargemNegativa)),
                Value = true
            };
            rowNegativeMarginTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Cor("#614349")));
            rowStyle.Triggers.Add(rowNegativeMarginTrigger);
            gridProdutos.RowStyle = rowStyle;

            var textCellStyle = new Style(typeof(TextBlock));
            textCellStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, texto));
            textCellStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
            // Only columns 1 to 5 get the text style; column 0 is the selection checkbox the user
            // is told to mark. Columns that are not DataGridTextColumn are skipped, but an index
            // past the column count throws.
            for (int indice = 1; indice <= 5; indice++)
                if (gridProdutos.Columns[indice] is DataGridTextColumn colunaTexto)
                    colunaTexto.ElementStyle = textCellStyle;

            // Each time a cell enters edit mode, its editing TextBox is recoloured, because the
            // element style above only reaches the read-only TextBlocks.
            gridProdutos.PreparingCellForEdit += (_, args) =>
            {
                if (args.EditingElement is TextBox edicao)
                {
                    edicao.Background = fundoCampo;
                    edicao.Foreground = texto;
                    edicao.CaretBrush = texto;
                    edicao.BorderBrush = borda;
                }
            };
        }

        /// <summary>
        /// Right-aligns the headers of the monetary columns 6 to 9. The new style is based on the
        /// current ColumnHeaderStyle, which stays null when the neon theme is off, so only the
        /// alignment and padding change then.
        /// </summary>
        private void AlinharColunasMonetarias()
        {
            var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), gridProdutos.ColumnHeaderStyle);
            headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 5, 8, 5)));

            foreach (int indiceColuna in new[] { 6, 7, 8, 9 })
            {
                DataGridColumn coluna = gridProdutos.Columns[indiceColuna];
                coluna.HeaderStyle = headerStyle;
            }
        }

        /// <summary>
        /// Enter in the filter box runs the search. Window_PreviewKeyDown only intercepts Enter
        /// inside an editing grid cell, so this key still arrives here.
        /// </summary>
        private async void TxtFiltro_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await PesquisarAsync();
            }
        }

        private async void BtnPesquisar_Click(object sender, RoutedEventArgs e)
        {
            await PesquisarAsync();
        }

        /// <summary>
        /// The filter is trimmed before the length check, so " a " becomes "a" and is rejected.
        /// When rows still have unsaved changes, the user must confirm discarding them before the
        /// new results replace the grid.
        /// </summary>
        private async System.Threading.Tasks.Task PesquisarAsync()
        {
            if (operacaoEmAndamento) return;
            string filtro = txtFiltro.Text.Trim();
            if (filtro.Length < 2)
            {
                MensagemBox.Show(this, "Digite pelo menos 2 caracteres para pesquisar.", "Filtro de produtos", MessageBoxButton.OK, MessageBoxImage.Information);
                txtFiltro.Focus();
                return;
            }

            if (Produtos.Any(p => p.Alterado))
            {
                var descartar = MensagemBox.Show(
                    this,
                    "Existem dados alterados que ainda não foram salvos. Descartar essas alterações e fazer outra pesquisa?",
                    "Alterações pendentes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (descartar != MessageBoxResult.Yes) return;
            }

            try
            {
                DefinirOperacaoEmAndamento(true);
                lblStatus.Text = "Pesquisando produtos...";
                // The checkbox is read here on the UI thread, because the query below runs on a
                // thread-pool thread that may not touch controls.
                bool somenteAtivos = chkSomenteAtivos.IsChecked == true;
                var resultados = await ExecutarNoBancoAsync(() =>
                    AtualizacaoPrecoLoteService.Pesquisar(con.con, filtro, somenteAtivos));
                // Each product is subscribed before it enters the collection, so edits made in the
                // grid at any later point reach the status and select-all updates.
                foreach (ProdutoPrecoLote produto in resultados)
                {
                    produto.PropertyChanged += Produto_PropertyChanged;
                }
                produtos.SubstituirTodos(resultados);
                AtualizarMarcacaoSelecionarTodos();
                AtualizarStatus();
            }
            catch (Exception ex)
            {
                // When the query fails, the grid keeps the previous results and only the status
                // text reports the failure.
                MensagemErroService.Mostrar("FrmAtualizarPrecosLote.Pesquisar", ex, "pesquisar produtos para atualização em lote", "Preços em lote");
                lblStatus.Text = "Não foi possível realizar a pesquisa.";
            }
            finally
            {
                DefinirOperacaoEmAndamento(false);
            }
        }

        /// <summary>
        /// Reacts to one product's change. Updates are queued with BeginInvoke so they run after
        /// the current property change and its bindings finish; several changes simply queue
        /// several refreshes. The mass-update flags drop these refreshes while the window changes
        /// many rows itself.
        /// </summary>
        private void Produto_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProdutoPrecoLote.Alterado) || e.PropertyName == nameof(ProdutoPrecoLote.MargemNegativa))
            {
                if (atualizandoValoresEmMassa) return;
                Dispatcher.BeginInvoke(new Action(AtualizarStatus));
                return;
            }
            if (e.PropertyName == nameof(ProdutoPrecoLote.Selecionado))
            {
                if (atualizandoSelecaoEmMassa) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    AtualizarMarcacaoSelecionarTodos();
                    AtualizarStatus();
                }));
            }
        }

        /// <summary>
        /// CellEditEnding fires before the edited value reaches the source, so the status refresh
        /// is queued to run after the commit.
        /// </summary>
        private void GridProdutos_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(AtualizarStatus));
        }

        /// <summary>
        /// Cent-based mask: every digit typed counts as a cent. Typing 1, 2, 3, 4 gives "12,34",
        /// and text such as "12,345" becomes digits 12345, shown as "123,45". The handler
        /// unsubscribes itself while it rewrites the text and resubscribes in finally, so the
        /// rewrite does not call it again. A digit string too long for decimal fails TryParse and
        /// leaves the text as it was.
        /// </summary>
        private void CampoMoedaLote_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox campo) return;
            campo.TextChanged -= CampoMoedaLote_TextChanged;
            try
            {
                string digitos = new string(campo.Text.Where(char.IsDigit).ToArray()).TrimStart('0');
                if (string.IsNullOrEmpty(digitos)) digitos = "0";
                if (decimal.TryParse(digitos, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal centavos))
                {
                    campo.Text = (centavos / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                    campo.SelectionStart = campo.Text.Length;
                }
            }
            finally { campo.TextChanged += CampoMoedaLote_TextChanged; }
        }

        /// <summary>
        /// Deferred so it runs after WPF's own focus handling. Any selection is dropped and the
        /// caret goes to the end, so the next typed digit is appended as the lowest cent.
        /// </summary>
        private void CampoMoedaLote_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not TextBox campo) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                campo.SelectionLength = 0;
                campo.CaretIndex = campo.Text.Length;
            }));
        }

        /// <summary>
        /// Handles Enter only when ConfirmarCampoMoeda accepted the field. Enter inside an editing
        /// grid cell is normally already marked handled by Window_PreviewKeyDown.
        /// </summary>
        private void CampoMoedaLote_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || sender is not TextBox campo) return;
            if (ConfirmarCampoMoeda(campo)) e.Handled = true;
        }

        /// <summary>
        /// Returns false for fields not bound to NovoCusto or NovoPrecoVenda, so callers treat them
        /// as ordinary fields. Text that does not parse as pt-BR is still pushed through the
        /// binding, so validation can flag it; the method then returns true. A valid value such as
        /// "1.234,56" is written to the product as 1234.56 before the binding update, and the cell,
        /// then the row, are committed.
        /// </summary>
        private bool ConfirmarCampoMoeda(TextBox campo)
        {
            BindingExpression expressao = campo.GetBindingExpression(TextBox.TextProperty);
            string propriedade = expressao?.ParentBinding.Path?.Path ?? string.Empty;
            if (propriedade != nameof(ProdutoPrecoLote.NovoCusto) && propriedade != nameof(ProdutoPrecoLote.NovoPrecoVenda)) return false;
            if (!decimal.TryParse(campo.Text,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal valor))
            {
                expressao?.UpdateSource();
                return true;
            }

            if (campo.DataContext is not ProdutoPrecoLote produto) return false;
            if (propriedade == nameof(ProdutoPrecoLote.NovoCusto)) produto.NovoCusto = valor;
            else if (propriedade == nameof(ProdutoPrecoLote.NovoPrecoVenda)) produto.NovoPrecoVenda = valor;
            else return false;
            expressao?.UpdateSource();
            // The row is committed only if the cell commit succeeded, so a failing cell keeps the
            // row in edit mode.
            if (gridProdutos.CommitEdit(DataGridEditingUnit.Cell, true)) gridProdutos.CommitEdit(DataGridEditingUnit.Row, true);
            gridProdutos.Focus();
            AtualizarStatus();
            return true;
        }

        /// <summary>
        /// Enter in the value box applies it exactly as the button does.
        /// </summary>
        private void TxtPercentual_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnAplicarPercentual_Click(sender, e);
            }
        }

        /// <summary>
        /// Reformats the value on leaving the box. "15" becomes "15,00" in percentage mode, while
        /// currency mode also accepts a symbol such as "R$ 10". Text that does not parse is left as
        /// typed.
        /// </summary>
        private void TxtPercentual_LostFocus(object sender, RoutedEventArgs e)
        {
            string original = txtPercentual.Text.Replace("%", string.Empty).Trim();
            bool ehValor = tipoAplicacaoAtual == "VALOR";
            var estilo = ehValor ? System.Globalization.NumberStyles.Currency : System.Globalization.NumberStyles.Number;
            if (decimal.TryParse(original, estilo, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal valor))
                txtPercentual.Text = valor.ToString(ehValor ? "C2" : "N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        }

        /// <summary>
        /// The same cents mask as the grid fields, but for the bulk value box and only in VALOR
        /// mode. Typing 5 after "R$ 0,00" gives digits 0005, trimmed to 5, shown as "R$ 0,05". A
        /// flag rather than unsubscribing stops the handler from running on its own rewrite.
        /// </summary>
        private void TxtValorLote_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoValorLote || tipoAplicacaoAtual != "VALOR" || sender is not TextBox campo) return;
            formatandoValorLote = true;
            try
            {
                string digitos = new string(campo.Text.Where(char.IsDigit).ToArray()).TrimStart('0');
                if (string.IsNullOrEmpty(digitos)) digitos = "0";
                if (decimal.TryParse(digitos, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal centavos))
                {
                    campo.Text = (centavos / 100m).ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
                    campo.CaretIndex = campo.Text.Length;
                }
            }
            finally
            {
                formatandoValorLote = false;
            }
        }

        /// <summary>
        /// In VALOR mode, selecting all on focus lets the next digit replace the whole masked
        /// value. It is deferred so WPF's focus handling does not undo the selection.
        /// </summary>
        private void TxtValorLote_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (tipoAplicacaoAtual == "VALOR" && sender is TextBox campo)
                Dispatcher.BeginInvoke(new Action(campo.SelectAll));
        }

        private void CbTipoAplicacao_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AtualizarTipoAplicacao();
        }

        /// <summary>
        /// The null checks cover SelectionChanged firing during InitializeComponent, before the
        /// later named controls are assigned. The labels are refreshed on every call. The value box
        /// is reset only when the mode changes, for example to "R$ 0,00" when switching to VALOR,
        /// and the formatting flag keeps the mask from reprocessing that text.
        /// </summary>
        private void AtualizarTipoAplicacao()
        {
            if (lblValorLote == null || btnAplicarPercentual == null || cbTipoAplicacao == null || txtPercentual == null) return;
            bool ehValor = (cbTipoAplicacao.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "VALOR";
            string novoTipo = ehValor ? "VALOR" : "PERCENTUAL";
            lblValorLote.Text = ehValor ? "Valor fixo" : "Percentual";
            btnAplicarPercentual.Content = ehValor ? "Aplicar valor" : "Aplicar %";
            if (tipoAplicacaoAtual == novoTipo) return;
            tipoAplicacaoAtual = novoTipo;
            formatandoValorLote = true;
            try
            {
                txtPercentual.Text = ehValor ? 0m.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) : "0,00";
            }
            finally
            {
                formatandoValorLote = false;
            }
        }

        /// <summary>
        /// Applies the checkbox state to every loaded product. An indeterminate state counts as
        /// unchecked and is forced to false; the Changed event that this raises is ignored by the
        /// guard. A single status refresh follows the loop.
        /// </summary>
        private void ChkSelecionarTodos_Changed(object sender, RoutedEventArgs e)
        {
            if (atualizandoSelecaoEmMassa || sender is not CheckBox marcacao) return;

            atualizandoSelecaoEmMassa = true;
            try
            {
                bool selecionarTodos = marcacao.IsChecked == true;
                if (marcacao.IsChecked == null) marcacao.IsChecked = false;
                foreach (var produto in Produtos.ToList()) produto.Selecionado = selecionarTodos;
            }
            finally
            {
                atualizandoSelecaoEmMassa = false;
            }

            AtualizarStatus();
        }

        /// <summary>
        /// Derives the three-state checkbox from the rows: no rows or none selected gives false,
        /// all selected gives true, and 3 of 5 selected gives null (indeterminate). The guard keeps
        /// ChkSelecionarTodos_Changed from pushing that value back onto every product.
        /// </summary>
        private void AtualizarMarcacaoSelecionarTodos()
        {
            if (chkSelecionarTodos == null || atualizandoSelecaoEmMassa) return;

            atualizandoSelecaoEmMassa = true;
            try
            {
                int selecionados = Produtos.Count(p => p.Selecionado);
                chkSelecionarTodos.IsChecked = Produtos.Count == 0
                    ? false
                    : selecionados == 0
                        ? false
                        : selecionados == Produtos.Count
                            ? true
                            : null;
            }
            finally
            {
                atualizandoSelecaoEmMassa = false;
            }
        }

        /// <summary>
        /// Despite its name, produtosVisiveis holds the selected products. The mode is read from
        /// the combo rather than from tipoAplicacaoAtual. Percentages must lie between -100 and
        /// 10000, and fixed values between 0 and 99,999,999.99; anything outside is rejected before
        /// any product changes.
        /// </summary>
        private void BtnAplicarPercentual_Click(object sender, RoutedEventArgs e)
        {
            if (operacaoEmAndamento) return;
            var produtosVisiveis = Produtos.Where(p => p.Selecionado).ToList();
            if (Produtos.Count == 0)
            {
                MensagemBox.Show(this, "Pesquise os produtos antes de aplicar uma alteração em massa.", "Preços em lote", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (produtosVisiveis.Count == 0)
            {
                MensagemBox.Show(this, "Marque pelo menos um produto na primeira coluna.", "Selecionar produtos", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string raw = txtPercentual.Text.Replace("%", string.Empty).Trim();
            bool ehValor = (cbTipoAplicacao.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "VALOR";
            var estilo = ehValor ? System.Globalization.NumberStyles.Currency : System.Globalization.NumberStyles.Number;
            if (!decimal.TryParse(raw, estilo, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out decimal percentual)
                || (!ehValor && (percentual < -100 || percentual > 10000))
                || (ehValor && (percentual < 0 || percentual > 99999999.99m)))
            {
                string mensagem = ehValor
                    ? $"Informe um valor entre R$ 0,00 e {99999999.99m:C2}."
                    : "Informe um percentual entre -100% e 10.000%.";
                MensagemBox.Show(this, mensagem, "Valor inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPercentual.Focus();
                txtPercentual.SelectAll();
                return;
            }

            // With no selection or no tag the target defaults to VENDA. A tag other than CUSTO,
            // VENDA or AMBOS sets neither flag, so the loop changes nothing.
            string alvo = (cbAplicarEm.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "VENDA";
            bool aplicarCusto = alvo == "CUSTO" || alvo == "AMBOS";
            bool aplicarVenda = alvo == "VENDA" || alvo == "AMBOS";
            // Counts selected products whose target field already differs from the current price,
            // compared at 2 decimals, so the user must confirm before those edits are overwritten.
            int substituidos = produtosVisiveis.Count(p =>
                (aplicarCusto && Math.Round(p.NovoCusto, 2) != Math.Round(p.CustoAtual, 2)) ||
                (aplicarVenda && Math.Round(p.NovoPrecoVenda, 2) != Math.Round(p.PrecoVendaAtual, 2)));
            if (substituidos > 0)
            {
                var substituir = MensagemBox.Show(
                    this,
                    $"{substituidos} produto(s) selecionado(s) já possuem preços editados no campo escolhido. A operação substituirá esses valores. Deseja continuar?",
                    "Substituir preços editados",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (substituir != MessageBoxResult.Yes) return;
            }

            // The open row edit is committed, or cancelled if that fails, before the bulk write,
            // so a pending cell value cannot later overwrite the new prices.
            if (!gridProdutos.CommitEdit(DataGridEditingUnit.Row, true)) gridProdutos.CancelEdit(DataGridEditingUnit.Row);
            atualizandoValoresEmMassa = true;
            try
            {
                foreach (var produto in produtosVisiveis)
                {
                    if (ehValor)
                    {
                        // A fixed value is rounded half away from zero, so 2.345 becomes 2.35 in
                        // either field.
                        if (aplicarCusto) produto.NovoCusto = Math.Round(percentual, 2, MidpointRounding.AwayFromZero);
                        if (aplicarVenda) produto.NovoPrecoVenda = Math.Round(percentual, 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        produto.AplicarPercentual(percentual, aplicarCusto, aplicarVenda);
                    }
                }
            }
            finally
            {
                atualizandoValoresEmMassa = false;
            }
            // Refresh redraws every row once, because the flag above suppressed the per-row
            // refreshes during the loop.
            gridProdutos.Items.Refresh();
            AtualizarStatus();
        }

        private async void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            await SalvarAsync();
        }

        /// <summary>
        /// The steps run in order: commit the focused edit, look for validation errors in the grid,
        /// collect changed rows, run service validation (showing the first 5 errors), query history
        /// impacts, confirm with the user, then save. Each failing step stops the save without
        /// touching the database.
        /// </summary>
        private async System.Threading.Tasks.Task SalvarAsync()
        {
            if (operacaoEmAndamento || !ConfirmarEdicaoAtual()) return;

            if (PossuiErroValidacao(gridProdutos))
            {
                MensagemBox.Show(this, "Corrija os valores destacados antes de salvar.", "Valor inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // When nothing is changed, the message below is shown and no query runs.
            var alterados = Produtos.Where(p => p.Alterado).ToList();
            if (alterados.Count == 0)
            {
                MensagemBox.Show(this, "Nenhum dado foi alterado.", "Atualização em lote", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var erros = AtualizacaoPrecoLoteService.Validar(alterados);
            if (erros.Count > 0)
            {
                MensagemBox.Show(this, string.Join(Environment.NewLine, erros.Take(5)), "Valores inválidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int margensNegativas = alterados.Count(p => p.MargemNegativa);
            string avisoMargem = margensNegativas > 0
                ? $"\n\nAtenção: {margensNegativas} produto(s) ficarão com venda abaixo do custo."
                : string.Empty;
            var identificacoesAlteradas = alterados.Where(p => p.IdentificacaoAlterada).ToList();

            // Every path through catch returns, so code after this block only runs with impactos
            // assigned.
            IReadOnlyList<ImpactoProdutoLote> impactos;
            try
            {
                DefinirOperacaoEmAndamento(true);
                lblStatus.Text = "Verificando alterações...";
                // The query runs even when no identification changed; it then receives an empty
                // list.
                impactos = await ExecutarNoBancoAsync(() =>
                    AtualizacaoPrecoLoteService.ObterImpactosHistoricos(con.con, identificacoesAlteradas));
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmAtualizarPrecosLote.VerificarImpactos", ex, "verificar o histórico dos produtos", "Atualização em lote");
                return;
            }
            finally
            {
                DefinirOperacaoEmAndamento(false);
                AtualizarStatus();
            }

            string avisoIdentificacao = string.Empty;
            if (identificacoesAlteradas.Count > 0)
            {
                avisoIdentificacao = $"\n\n{identificacoesAlteradas.Count} produto(s) possuem alteração de código, descrição ou unidade. " +
                    "O estoque continuará ligado ao mesmo produto: registros antigos manterão o nome gravado na época e os próximos usarão os novos dados.";
                // The pending-credit warning is built only when some identification changed. It
                // names at most 3 products with their counts, such as "Arroz (2)".
                var comFiado = impactos
                    .Where(i => i.FiadosPendentes > 0)
                    .ToList();
                if (comFiado.Count > 0)
                {
                    string nomes = string.Join(", ", comFiado.Take(3).Select(i => $"{i.Descricao} ({i.FiadosPendentes})"));
                    avisoIdentificacao += $"\nAtenção: há fiado pendente vinculado a {comFiado.Count} produto(s): {nomes}.";
                }
            }

            var confirmar = MensagemBox.Show(
                this,
                $"Confirma a atualização de {alterados.Count} produto(s)?{avisoMargem}{avisoIdentificacao}\n\nA operação será registrada na auditoria.",
                "Confirmar atualização em lote",
                MessageBoxButton.YesNo,
                margensNegativas > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question);
            if (confirmar != MessageBoxResult.Yes) return;

            try
            {
                DefinirOperacaoEmAndamento(true);
                lblStatus.Text = "Salvando alterações...";
                // The save runs with the session user's name, which the confirmation text says
                // goes to the audit trail.
                int atualizados = await ExecutarNoBancoAsync(() =>
                    AtualizacaoPrecoLoteService.Salvar(con.con, alterados, Sessao.NomeUsuario));
                PrecosAtualizados |= atualizados > 0;
                DashboardAtualizacaoService.SolicitarAtualizacao();
                gridProdutos.Items.Refresh();
                AtualizarStatus();
                MensagemBox.Show(this, $"{atualizados} produto(s) atualizado(s) com sucesso.", "Produtos atualizados", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmAtualizarPrecosLote.Salvar", ex, "salvar preços em lote", "Preços em lote");
            }
            finally
            {
                DefinirOperacaoEmAndamento(false);
                AtualizarStatus();
            }
        }

        /// <summary>
        /// Recounts all rows on each call, so the text is correct no matter which event triggered
        /// it.
        /// </summary>
        private void AtualizarStatus()
        {
            int alterados = Produtos.Count(p => p.Alterado);
            int selecionados = Produtos.Count(p => p.Selecionado);
            lblStatus.Text = Produtos.Count == 0
                ? "Nenhum produto encontrado."
                : $"{Produtos.Count} produto(s) encontrado(s) • {selecionados} selecionado(s) • {alterados} com alteração pendente";
        }

        /// <summary>
        /// Returns false, which stops the save, only in these cases: a non-currency focused field
        /// still has a validation error after being pushed to its source, or ConfirmarCampoMoeda
        /// refuses the field. Unparseable currency text returns true here and is then caught by
        /// PossuiErroValidacao in SalvarAsync.
        /// </summary>
        private bool ConfirmarEdicaoAtual()
        {
            if (Keyboard.FocusedElement is TextBox campo)
            {
                string propriedade = campo.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path ?? string.Empty;
                if (propriedade == nameof(ProdutoPrecoLote.NovoCusto) || propriedade == nameof(ProdutoPrecoLote.NovoPrecoVenda))
                    return ConfirmarCampoMoeda(campo);
                campo.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (Validation.GetHasError(campo)) return false;
            }

            if (gridProdutos.CommitEdit(DataGridEditingUnit.Cell, true))
                gridProdutos.CommitEdit(DataGridEditingUnit.Row, true);
            return true;
        }

        /// <summary>
        /// Runs the operation on the thread pool, opening the shared connection first and closing
        /// it in finally, even when the operation throws. The exception reaches the caller's catch
        /// through the await, and the caller resumes on the UI thread. Only one call runs at a time
        /// because callers disable the window's controls while it runs.
        /// </summary>
        private async System.Threading.Tasks.Task<T> ExecutarNoBancoAsync<T>(Func<T> operacao)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try { con.AbrirConexao(); return operacao(); }
                finally { con.FecharConexao(); }
            });
        }

        /// <summary>
        /// The only place operacaoEmAndamento changes. It also disables every input and shows the
        /// loading overlay, so each call with true must be matched by a call with false in a
        /// finally.
        /// </summary>
        private void DefinirOperacaoEmAndamento(bool emAndamento)
        {
            operacaoEmAndamento = emAndamento;
            btnPesquisar.IsEnabled = !emAndamento;
            btnAplicarPercentual.IsEnabled = !emAndamento;
            btnSalvar.IsEnabled = !emAndamento;
            txtFiltro.IsEnabled = !emAndamento;
            chkSomenteAtivos.IsEnabled = !emAndamento;
            txtPercentual.IsEnabled = !emAndamento;
            cbTipoAplicacao.IsEnabled = !emAndamento;
            cbAplicarEm.IsEnabled = !emAndamento;
            gridProdutos.IsEnabled = !emAndamento;
            pnlCarregando.Visibility = emAndamento ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Like ConfirmarEdicaoAtual, but for Enter inside an editing cell, and it returns focus to
        /// the grid. When validation fails, the cell stays in edit mode so the user can correct it.
        /// </summary>
        private void ConfirmarCelulaComEnter(TextBox campo)
        {
            string propriedade = campo.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path ?? string.Empty;
            if (propriedade == nameof(ProdutoPrecoLote.NovoCusto) || propriedade == nameof(ProdutoPrecoLote.NovoPrecoVenda))
            {
                ConfirmarCampoMoeda(campo);
                return;
            }
            campo.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (Validation.GetHasError(campo)) return;

            if (gridProdutos.CommitEdit(DataGridEditingUnit.Cell, true))
                gridProdutos.CommitEdit(DataGridEditingUnit.Row, true);
            gridProdutos.Focus();
            AtualizarStatus();
        }

        /// <summary>
        /// Depth-first search of the visual tree that stops at the first element with a validation
        /// error. Only elements present in the tree are checked, so virtualized rows that are not
        /// realized are not inspected.
        /// </summary>
        private static bool PossuiErroValidacao(DependencyObject elemento)
        {
            if (Validation.GetHasError(elemento)) return true;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elemento); i++)
                if (PossuiErroValidacao(VisualTreeHelper.GetChild(elemento, i)))
                    return true;
            return false;
        }

        /// <summary>
        /// A preview handler, so it runs before the focused control. Alt combinations arrive as
        /// Key.System, and the real key then comes from SystemKey. Marking Enter as handled inside
        /// an editing cell stops the grid's own commit-and-move-down. The confirmation is queued at
        /// Background priority, after pending input and binding work.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Key teclaLogica = e.Key == Key.System ? e.SystemKey : e.Key;
            var origem = e.OriginalSource as DependencyObject;
            var campoOrigem = origem as TextBox ?? EncontrarAncestral<TextBox>(origem);
            if (teclaLogica == Key.Enter && campoOrigem != null)
            {
                var celula = EncontrarAncestral<DataGridCell>(campoOrigem);
                if (celula != null && celula.IsEditing)
                {
                    e.Handled = true;
                    await Dispatcher.InvokeAsync(() => ConfirmarCelulaComEnter(campoOrigem), System.Windows.Threading.DispatcherPriority.Background);
                    return;
                }
            }

            // F12 saves from anywhere. Escape first cancels an active cell edit and only closes
            // the window when no cell is being edited.
            if (teclaLogica == Key.F12) { e.Handled = true; await SalvarAsync(); }
            else if (teclaLogica == Key.Escape)
            {
                e.Handled = true;
                var celula = EncontrarAncestral<DataGridCell>(e.OriginalSource as DependencyObject);
                if (celula != null && celula.IsEditing)
                {
                    gridProdutos.CancelEdit(DataGridEditingUnit.Cell);
                    AtualizarStatus();
                }
                else Close();
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing is refused while a database call runs. After the user confirms discarding
        /// unsaved changes, fechamentoLiberado lets any later Closing pass without asking again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (operacaoEmAndamento)
            {
                e.Cancel = true;
                MensagemBox.Show(this, "Aguarde a operação em andamento terminar antes de fechar esta tela.", "Operação em andamento", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (fechamentoLiberado || !Produtos.Any(p => p.Alterado)) return;
            var resultado = MensagemBox.Show(
                this,
                "Existem alterações que não foram salvas. Deseja fechar e descartá-las?",
                "Descartar alterações",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (resultado != MessageBoxResult.Yes) e.Cancel = true;
            else fechamentoLiberado = true;
        }
    }
}
