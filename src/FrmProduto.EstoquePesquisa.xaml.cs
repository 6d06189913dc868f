/*
 * Handles the product window's stock, label, history and search actions, all keyed on the form's
 * `idSelecionado` string. That value is set when a grid row is loaded into the edit fields, and it
 * gates stock movement, batch prices and shelf labels. Each modal dialog reports back through a
 * property. When it reports a change, the grid is reloaded with `Listar` and the previous product
 * is found again with `SelecionarProdutoNaGrid`, because reloading replaces the grid's items and
 * drops the selection. Every query opens the shared `con` connection and closes it before
 * returning.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        // --- Estoque pela grade de produtos ---
        private void Estoque_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a left double-click opens the stock dialog; other buttons leave the event to
            // the grid.
            if (e.ChangedButton != MouseButton.Left)
                return;

            // `OriginalSource` is the exact element hit, such as a cell's text, so it is the
            // starting point for finding the row.
            if (e.OriginalSource is not DependencyObject dependencyObject)
                return;

            // `ContainerFromElement` walks up from the hit element to its `DataGridRow`; a click
            // on a header or on empty space yields no row and is ignored.
            if (ItemsControl.ContainerFromElement(grid, dependencyObject) is not DataGridRow row)
                return;

            if (row.Item is not DataRowView selecionado)
                return;

            // The row must be the product already loaded into the fields by the single-click
            // handler, so the dialog never opens for a row whose data is not on screen.
            if (!string.Equals(idSelecionado, Convert.ToString(selecionado["id"]), StringComparison.Ordinal))
                return;

            // An enabled Salvar button means an edit is in progress, and the dialog is not opened
            // over unsaved changes.
            if (Salvar.IsEnabled)
                return;

            // Marking the event handled keeps the grid from processing the same double-click after
            // the dialog closes.
            e.Handled = true;
            // Only this path passes `abrirIdentificacao: true`; the toolbar button uses the
            // default false.
            AbrirMovimentacaoEstoque(abrirIdentificacao: true);
        }

        private void BtnMovimentarEstoque_Click(object sender, RoutedEventArgs e)
        {
            AbrirMovimentacaoEstoque();
        }

        private void AbrirMovimentacaoEstoque(bool abrirIdentificacao = false)
        {
            // `idSelecionado` is text, so an empty, non-numeric, zero or negative value all count
            // as no product selected.
            if (!int.TryParse(idSelecionado, out int idProduto) || idProduto <= 0)
            {
                MensagemBox.Show("Selecione um produto para movimentar o estoque.", "Movimentar Estoque", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The dialog receives the description and unit as currently shown in the fields, not
            // reread from the database.
            var janela = new FrmMovimentarEstoque(
                idProduto,
                txtDescricao.Text,
                cbUnidade.Text,
                abrirIdentificacao)
            {
                Owner = this
            };
            App.PrepararJanelaAntesDeMostrar(janela);

            // `ShowDialog` blocks until the dialog closes, so its result properties are read only
            // afterwards.
            janela.ShowDialog();

            // If the dialog closed without completing a movement, nothing is refreshed.
            if (!janela.MovimentacaoConcluida)
                return;

            // The stock field is updated straight from the dialog's final stock, formatted by
            // unit, so the value is correct regardless of what the reload selects.
            txtEstoque.Text = FormatarQuantidadeEstoque(janela.EstoqueFinal, cbUnidade.Text);

            // `Listar` replaces the grid's items, so the product is reselected by id afterwards.
            Listar();
            SelecionarProdutoNaGrid(idProduto);
            Services.DashboardAtualizacaoService.SolicitarAtualizacao();
        }

        private void AtualizarPrecosLote_Click(object sender, RoutedEventArgs e)
        {
            // A non-blank `modoEdicaoProduto` means an edit is open, and the reload after the
            // dialog would conflict with it.
            if (!string.IsNullOrWhiteSpace(modoEdicaoProduto))
            {
                MensagemBox.Show(
                    "Salve ou cancele a edição atual antes de abrir os preços em lote.",
                    "Edição em andamento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The id is captured before the dialog because `Listar` later rebuilds the grid; if
            // parsing fails it stays 0 and no reselection happens.
            int idSelecionadoAtual = 0;
            int.TryParse(idSelecionado, out idSelecionadoAtual);

            var janela = new FrmAtualizarPrecosLote
            {
                Owner = this
            };
            App.PrepararJanelaAntesDeMostrar(janela);
            janela.ShowDialog();

            // The grid is reloaded only when the dialog reports that prices were actually changed.
            if (!janela.PrecosAtualizados)
                return;

            Listar();

            if (idSelecionadoAtual > 0)
                SelecionarProdutoNaGrid(idSelecionadoAtual);
        }

        private void EtiquetasGondola_Click(object sender, RoutedEventArgs e)
        {
            // Labels need three things in order: no open edit, a selected product, and a barcode.
            if (!string.IsNullOrWhiteSpace(modoEdicaoProduto))
            {
                MensagemBox.Show(
                    "Salve ou cancele a edição atual antes de imprimir etiquetas.",
                    "Edição em andamento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(idSelecionado))
            {
                MensagemBox.Show(
                    "Selecione um produto na lista antes de abrir as etiquetas.",
                    "Produto não selecionado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtCodigoBarra.Text))
            {
                MensagemBox.Show(
                    "O produto selecionado não possui código de barras.",
                    "Código de barras necessário",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Parses the sale price shown in the field with the form's culture and currency style.
            // With a comma-decimal culture, "1.234,56" becomes 1234.56. On failure `precoVenda`
            // stays 0, and the dialog still opens.
            decimal.TryParse(
                txtVenda.Text,
                NumberStyles.Currency,
                cultura,
                out decimal precoVenda);

            // Description, barcode and unit are trimmed before being passed to the label dialog.
            var janela = new FrmEtiquetasGondola(
                txtDescricao.Text.Trim(),
                txtCodigoBarra.Text.Trim(),
                cbUnidade.Text.Trim(),
                precoVenda)
            {
                Owner = this
            };

            App.PrepararJanelaAntesDeMostrar(janela);
            janela.ShowDialog();
        }

        /// <summary>
        /// Does a linear scan of the grid's current rows and selects the first one whose id
        /// matches. Rows with a null id are skipped. If nothing matches, the selection is left as
        /// it was.
        /// </summary>
        private void SelecionarProdutoNaGrid(int idProduto)
        {
            foreach (object objeto in grid.Items)
            {
                if (objeto is not DataRowView view || view["id"] == DBNull.Value)
                    continue;

                if (Convert.ToInt32(view["id"]) != idProduto)
                    continue;

                grid.SelectedItem = view;
                // `UpdateLayout` forces row containers to be generated after an items change, so
                // `ScrollIntoView` can find the row.
                grid.UpdateLayout();
                grid.ScrollIntoView(view);
                return;
            }
        }

        /// <summary>
        /// Public entry point used after an XML import. `Dispatcher.Invoke` runs the refresh
        /// synchronously on the UI thread, so it can be called from another thread.
        /// </summary>
        public void AtualizarAposImportacaoXml()
        {
            Dispatcher.Invoke(() =>
            {
                // The selected id is read before the reload, which clears the selection.
                int.TryParse(idSelecionado, out int idProdutoSelecionado);

                // Keeps the user's current filter: an empty search box lists everything, otherwise
                // the search is rerun.
                if (string.IsNullOrWhiteSpace(txtBuscar.Text))
                {
                    Listar();
                }
                else
                {
                    // The handler is invoked directly with null event args; it reads only
                    // `txtBuscar`, never `e`.
                    txtBuscar_TextChanged(txtBuscar, null);
                }

                if (idProdutoSelecionado > 0)
                    SelecionarProdutoNaGrid(idProdutoSelecionado);
            });
        }

        // --- Botão Histórico de baixas ---
        private void HistoricoBaixas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                GarantirEstruturaProdutos();
                // The connection stays open until the finally block, which runs only after the
                // modal history window below is closed.
                con.AbrirConexao();

                // Merges `estoque_movimentos` with the older `estoque_baixas` table through UNION
                // ALL. Every text column is converted to utf8mb4 with one collation so both
                // SELECTs produce compatible column types. Legacy rows get fixed type and origin
                // labels and a NULL sale id. ORDER BY and LIMIT apply to the combined result, so
                // this returns the newest 500 rows across both tables. The aliases become the
                // grid's column headers and the names read when printing.
                const string sqlHistorico = @"
SELECT
    m.data_movimento AS Data,
    CONVERT(m.tipo USING utf8mb4) COLLATE utf8mb4_general_ci AS Tipo,
    CONVERT(m.origem USING utf8mb4) COLLATE utf8mb4_general_ci AS Origem,
    CONVERT(IFNULL(m.usuario, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Usuario,
    CONVERT(m.descricao_produto USING utf8mb4) COLLATE utf8mb4_general_ci AS Produto,
    CONVERT(IFNULL(p.codigo_barras, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Codigo,
    CONVERT(IFNULL(p.unidade, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Unidade,
    m.quantidade AS Quantidade,
    m.estoque_anterior AS Antes,
    m.estoque_atual AS Depois,
    CONVERT(IFNULL(m.observacao, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Motivo,
    m.id_venda AS Venda
FROM estoque_movimentos m
LEFT JOIN produtos p ON p.id = m.id_produto

UNION ALL

SELECT
    b.data_hora AS Data,
    _utf8mb4'SAIDA_MANUAL_LEGADO' COLLATE utf8mb4_general_ci AS Tipo,
    _utf8mb4'HISTORICO_ANTERIOR' COLLATE utf8mb4_general_ci AS Origem,
    CONVERT(IFNULL(b.usuario, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Usuario,
    CONVERT(b.descricao_produto USING utf8mb4) COLLATE utf8mb4_general_ci AS Produto,
    CONVERT(IFNULL(b.codigo_barras, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Codigo,
    CONVERT(IFNULL(b.unidade, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Unidade,
    b.quantidade AS Quantidade,
    b.estoque_anterior AS Antes,
    b.estoque_atual AS Depois,
    CONVERT(IFNULL(b.motivo, '') USING utf8mb4) COLLATE utf8mb4_general_ci AS Motivo,
    NULL AS Venda
FROM estoque_baixas b

ORDER BY Data DESC
LIMIT 500";

                using var cmdExtrato = new MySqlCommand(sqlHistorico, con.con);

                var da = new MySqlDataAdapter(cmdExtrato);
                var dt = new DataTable();
                // `Fill` loads all rows into memory; this table is used both by the grid and by
                // printing.
                da.Fill(dt);

                var tela = new Window
                {
                    Title = "Histórico de Movimentações de Estoque",
                    Width = 1100,
                    Height = 620,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    Background = Brushes.White
                };

                var root = new Grid
                {
                    Margin = new Thickness(15)
                };

                // The header row sizes to its content and the grid row takes the remaining height.
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var header = new DockPanel
                {
                    LastChildFill = false,
                    Margin = new Thickness(0, 0, 0, 12)
                };

                var lblTitulo = new TextBlock
                {
                    Text = "Últimas 500 movimentações de estoque",
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(lblTitulo, Dock.Left);

                var btnImprimir = new Button
                {
                    Content = CriarConteudoComAtalho("🖨 Imprimir", "Ctrl+P"),
                    Width = 150,
                    Height = 38,
                    Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand,
                    ToolTip = "Imprimir histórico de baixas (Ctrl+P)"
                };

                // Printing reuses the same loaded table, so it prints exactly what the window
                // shows, without a new query.
                btnImprimir.Click += (_, _) => ImprimirHistoricoBaixasEstoque(dt);
                DockPanel.SetDock(btnImprimir, Dock.Right);

                header.Children.Add(lblTitulo);
                header.Children.Add(btnImprimir);

                // This local `grid` hides the form's `grid` field inside this method. Columns are
                // generated from the SQL aliases.
                var grid = new DataGrid
                {
                    AutoGenerateColumns = true,
                    IsReadOnly = true,
                    ItemsSource = dt.DefaultView,
                    HeadersVisibility = DataGridHeadersVisibility.Column,
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                    RowBackground = new SolidColorBrush(Color.FromRgb(249, 250, 251)),
                    AlternatingRowBackground = Brushes.White
                };

                // `PreviewKeyDown` on the window tunnels before the DataGrid sees the key, so
                // Ctrl+P and Esc work even while the grid has focus. Setting `Handled` stops the
                // grid from also acting on the key.
                tela.PreviewKeyDown += (_, args) =>
                {
                    if (args.Key == Key.P && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    {
                        args.Handled = true;
                        ImprimirHistoricoBaixasEstoque(dt);
                        return;
                    }

                    if (args.Key == Key.Escape)
                    {
                        args.Handled = true;
                        tela.Close();
                    }
                };

                Grid.SetRow(header, 0);
                Grid.SetRow(grid, 1);

                root.Children.Add(header);
                root.Children.Add(grid);

                tela.Content = root;
                tela.ShowDialog();
            }
            catch (Exception ex)
            {
                // Query or window-construction failures are reported with a context tag naming
                // this operation.
                MensagemErroService.Mostrar(
                    "FrmProduto.CarregarHistoricoBaixas",
                    ex,
                    "carregar o historico de baixas",
                    "Historico de Estoque");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        // --- Botão Estoque Baixo ---
        private void EstoqueBaixo_Click(object sender, RoutedEventArgs e)
        {
            // The low-stock filter is a self-contained dialog; nothing here is refreshed after it
            // closes.
            var janelaFiltro = new FrmFiltroEstoqueBaixo
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            janelaFiltro.ShowDialog();
        }

        private void ImprimirHistoricoBaixasEstoque(DataTable dt)
        {
            // An empty history shows a message instead of opening the print dialog.
            if (dt.Rows.Count == 0)
            {
                MensagemBox.Show(
                    "Não há movimentações de estoque para imprimir.",
                    "Histórico de Estoque",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var printDialog = new PrintDialog();

            // `ShowDialog` returns `bool?`, so a cancel (false) and a null both stop here.
            if (printDialog.ShowDialog() != true)
                return;

            try
            {
                // A global wait cursor is shown while the document is built; the finally block
                // always restores it.
                Mouse.OverrideCursor = Cursors.Wait;

                var documento = new FlowDocument
                {
                    PagePadding = new Thickness(30),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 9
                };

                // An infinite column width makes the FlowDocument use a single column across the
                // page instead of splitting text into multiple columns.
                documento.ColumnWidth = double.PositiveInfinity;

                documento.Blocks.Add(new Paragraph(new Run("Histórico de Movimentações de Estoque"))
                {
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                documento.Blocks.Add(new Paragraph(new Run(
                    $"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm} - Últimas {dt.Rows.Count} movimentações"))
                {
                    FontSize = 10,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 14)
                });

                var table = new Table
                {
                    CellSpacing = 0,
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1)
                };

                // There are nine star weights, one per title below and in the same order. They sum
                // to 11.0, so PRODUTO's 2.7 gets about 24.5% of the table width.
                foreach (double largura in new[] { 1.15, 1.0, 2.7, 1.15, 0.55, 0.85, 0.85, 0.85, 1.9 })
                {
                    table.Columns.Add(new TableColumn
                    {
                        Width = new GridLength(largura, GridUnitType.Star)
                    });
                }

                var grupo = new TableRowGroup();

                var cabecalho = new TableRow
                {
                    Background = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                    FontWeight = FontWeights.Bold
                };

                // This order must match the order in which cells are added for each data row.
                string[] titulos =
                {
                    "DATA",
                    "USUÁRIO",
                    "PRODUTO",
                    "TIPO",
                    "UN.",
                    "QTD",
                    "ANTES",
                    "DEPOIS",
                    "MOTIVO"
                };

                foreach (string titulo in titulos)
                    cabecalho.Cells.Add(CriarCelulaHistoricoBaixa(titulo, true));

                grupo.Rows.Add(cabecalho);

                // Each row prints nine of the query's columns; Origem, Codigo and Venda appear
                // only in the on-screen grid.
                foreach (DataRow row in dt.Rows)
                {
                    var linha = new TableRow();
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(FormatarDataHistoricoBaixa(row["Data"])));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(row["Usuario"]?.ToString() ?? ""));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(row["Produto"]?.ToString() ?? ""));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(row["Tipo"]?.ToString() ?? ""));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(row["Unidade"]?.ToString() ?? ""));
                    // The quantity columns are right-aligned so the digits line up.
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(FormatarNumeroHistoricoBaixa(row["Quantidade"]), false, true));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(FormatarNumeroHistoricoBaixa(row["Antes"]), false, true));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(FormatarNumeroHistoricoBaixa(row["Depois"]), false, true));
                    linha.Cells.Add(CriarCelulaHistoricoBaixa(row["Motivo"]?.ToString() ?? ""));

                    grupo.Rows.Add(linha);
                }

                table.RowGroups.Add(grupo);
                documento.Blocks.Add(table);

                // FlowDocument implements `IDocumentPaginatorSource`, which provides the paginator
                // that `PrintDocument` needs.
                IDocumentPaginatorSource paginatorSource = documento;
                printDialog.PrintDocument(
                    paginatorSource.DocumentPaginator,
                    "Histórico de Movimentações de Estoque");

                MensagemBox.Show(
                    "Histórico enviado para a impressora com sucesso!",
                    "Impressão",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar(
                    "FrmProduto.ImprimirHistoricoBaixasEstoque",
                    ex,
                    "imprimir o histórico de baixas",
                    "Histórico de Estoque");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds one bordered table cell with no paragraph margin. Only a bottom border is drawn,
        /// black for the header and light gray for data, so rows are separated by horizontal rules.
        /// </summary>
        private static TableCell CriarCelulaHistoricoBaixa(
            string texto,
            bool cabecalho = false,
            bool alinhadoDireita = false)
        {
            var paragrafo = new Paragraph(new Run(texto))
            {
                Margin = new Thickness(0),
                TextAlignment = alinhadoDireita ? TextAlignment.Right : TextAlignment.Left
            };

            return new TableCell(paragrafo)
            {
                Padding = new Thickness(4, 3, 4, 3),
                BorderBrush = cabecalho ? Brushes.Black : new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// A DateTime prints as day/month/year and 24-hour time. Any other value uses its own text,
        /// and DBNull gives an empty string.
        /// </summary>
        private static string FormatarDataHistoricoBaixa(object valor)
        {
            if (valor is DateTime data)
                return data.ToString("dd/MM/yyyy HH:mm");

            return valor?.ToString() ?? "";
        }

        /// <summary>
        /// Null or DBNull prints as "0". Other values go through their text and are parsed back
        /// with the current culture. Whole numbers print without decimals and fractions print with
        /// three, so 12.000 prints "12" and 2.75 prints as 2.750 with the culture's separators.
        /// Text that does not parse is printed as it is.
        /// </summary>
        private static string FormatarNumeroHistoricoBaixa(object valor)
        {
            if (valor == null || valor == DBNull.Value)
                return "0";

            if (decimal.TryParse(valor.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out decimal numero))
                return numero % 1 == 0 ? numero.ToString("N0") : numero.ToString("N3");

            return valor.ToString() ?? "";
        }

        // --- Seleção de produto na grid (duplo/único clique) ---
        private void grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Every left-button release on the grid reloads the selected row into the fields,
            // including releases on a row that is already selected.
            ConfirmarProdutoSelecionadoNaGrid();
        }
        private void ConfirmarProdutoSelecionadoNaGrid()
        {
            // --- passo 1: garantir que sempre exista algo selecionado ---
            if (grid.SelectedItem == null && grid.Items.Count > 0)
            {
                // If rows exist but none is selected, the first row is selected so the form always
                // shows a product.
                grid.SelectedIndex = 0;
                grid.ScrollIntoView(grid.SelectedItem);
            }

            // --- passo 2: pega o que está selecionado ---
            if (grid.SelectedItem is not DataRowView row)
                return;

            // If the user chooses to keep the current unsaved changes, the fields are left
            // untouched.
            if (!ConfirmarDescartarAlteracoesProduto())
                return;

            // Puts the form back into view mode: fields are locked, and only Editar, Excluir and
            // Novo are active.
            LimparControleSaidaSemSalvar();
            DesabilitarCampos();
            Salvar.IsEnabled = false;
            Editar.IsEnabled = true;
            Excluir.IsEnabled = true;
            Novo.IsEnabled = true;
            Editar.Content = "✏️ Editar";
            AtualizarBotaoEditarPremiumSeAtivo();

            // --- passo 3: preenche campos direitos ---
            idSelecionado = row["id"]?.ToString() ?? "";
            // Stock movement is available only once a row with an id is loaded.
            btnMovimentarEstoque.IsEnabled = !string.IsNullOrWhiteSpace(idSelecionado);
            txtCodigoBarra.Text = row["codigo_barras"]?.ToString() ?? "";
            txtDescricao.Text = row["descricao"]?.ToString() ?? "";
            cbCategoria.Text = row["categoria"]?.ToString() ?? "";
            txtMarca.Text = row["marca"]?.ToString() ?? "";

            // `fornecedor_id` may be absent from the loaded columns or null, and then the supplier
            // box is cleared. The id is matched against the box's values as a string.
            if (row.Row.Table.Columns.Contains("fornecedor_id") && row["fornecedor_id"] != DBNull.Value)
            {
                cbFornecedor.SelectedValue = row["fornecedor_id"].ToString();
            }
            else
                cbFornecedor.SelectedIndex = -1;

            cbUnidade.Text = row["unidade"].ToString(); // DBNull nunca ocorre pois é NOT NULL
            // Null prices show as 0,00-style values with two decimals, and null stock shows as 0
            // formatted by unit.
            txtCusto.Text = (row["preco_custo"] != DBNull.Value ? Convert.ToDecimal(row["preco_custo"]) : 0M).ToString("N2");
            txtVenda.Text = (row["preco_venda"] != DBNull.Value ? Convert.ToDecimal(row["preco_venda"]) : 0M).ToString("N2");
            txtEstoque.Text = FormatarQuantidadeEstoque(row["estoque"] != DBNull.Value ? Convert.ToDecimal(row["estoque"]) : 0M, cbUnidade.Text);
            txtEstmin.Text = (row["estoque_minimo"] != DBNull.Value ? Convert.ToInt32(row["estoque_minimo"]) : 0).ToString();

            // CAMPOS NOVOS (NCM/CEST):
            if (row.Row.Table.Columns.Contains("ncm"))
                txtNcm.Text = row["ncm"].ToString();

            if (row.Row.Table.Columns.Contains("cest"))
                txtCest.Text = row["cest"].ToString();

            PreencherCamposOpcionais(row.Row);
            PreencherDadosFiscais(row.Row); // <-- PREENCHE OS NOVOS CAMPOS DE IMPOSTO

            // The margin is recalculated after the cost and sale fields have been filled.
            CalcularMargem();
        }

        // --- Pesquisa rápida e foco ---
        private void txtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only leading spaces are removed here; `PesquisarProdutos` trims both ends. A blank
            // box restores the full list.
            var busca = txtBuscar.Text.TrimStart();
            if (string.IsNullOrWhiteSpace(busca))
            {
                Listar();
                return;
            }

            PesquisarProdutos(busca);
        }

        /// <summary>
        /// Runs the search, then selects the first result and moves focus into the grid for
        /// keyboard navigation.
        /// </summary>
        private void ConfirmarPesquisaProduto()
        {
            PesquisarProdutos(txtBuscar.Text.TrimStart());

            if (grid.Items.Count > 0)
            {
                grid.SelectedIndex = 0;
                grid.ScrollIntoView(grid.SelectedItem);
                grid.Focus();
            }
        }

        private void PesquisarProdutos(string busca)
        {
            if (string.IsNullOrWhiteSpace(busca))
            {
                Listar();
                return;
            }

            try
            {
                con.AbrirConexao();
                // The search is split into words on `SeparadoresBusca`, and empty pieces are
                // dropped.
                var partesBusca = busca.Trim().Split(SeparadoresBusca, StringSplitOptions.RemoveEmptyEntries);
                // Matches when the barcode or scale PLU contains the whole search, or when the
                // description contains every word in any order. For "arroz 5kg", the description
                // must match both %arroz% and %5kg%. Only parameter names are concatenated into
                // the SQL; the values are bound as parameters. `estoque_formatado` uses three
                // decimals for KG, LT, L, MT and M units, and none otherwise.
                var query = @"
                    SELECT
                        p.*,
                        f.nome AS fornecedor_nome,
                        CASE WHEN IFNULL(p.ativo, 1) = 1 THEN 'SIM' ELSE 'NÃO' END AS ativo_formatado,
                        CASE
                            WHEN UPPER(IFNULL(p.unidade, '')) IN ('KG', 'LT', 'L', 'MT', 'M') THEN FORMAT(p.estoque, 3, 'pt_BR')
                            ELSE FORMAT(p.estoque, 0, 'pt_BR')
                        END AS estoque_formatado
                    FROM produtos p
                    LEFT JOIN fornecedores f ON p.fornecedor_id = f.id
                    WHERE (p.codigo_barras LIKE @buscaFixo OR p.plu_balanca LIKE @buscaFixo ";

                // The word group is added only when at least one word remains after splitting.
                if (partesBusca.Length > 0)
                {
                    query += "OR (";

                    for (int indice = 0; indice < partesBusca.Length; indice++)
                    {
                        if (indice > 0)
                            query += " AND ";

                        query += $"p.descricao LIKE @palavra{indice}";
                    }

                    query += ")";
                }

                // This closes the parenthesis opened after WHERE, so ORDER BY applies to the whole
                // filter.
                query += ") ORDER BY p.descricao";

                var cmdBusca = new MySqlCommand(query, con.con);
                cmdBusca.Parameters.AddWithValue("@buscaFixo", "%" + busca.Trim() + "%");

                for (int indice = 0; indice < partesBusca.Length; indice++)
                {
                    cmdBusca.Parameters.AddWithValue($"@palavra{indice}", "%" + partesBusca[indice] + "%");
                }

                var da = new MySqlDataAdapter(cmdBusca);
                var dt = new DataTable();
                da.Fill(dt);
                // Replacing `ItemsSource` clears the current selection.
                grid.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmProduto.Pesquisar", ex, "pesquisar produtos", "Busca de Produtos");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Counts other products with the same barcode, excluding the one being edited. A new
        /// product has an empty id, so it is compared as 0.
        /// </summary>
        private bool CodigoBarraExiste()
        {
            if (string.IsNullOrWhiteSpace(txtCodigoBarra.Text))
                return false;

            con.AbrirConexao();
            // `sql` and `cmd` are form-level fields that this check overwrites.
            sql = "SELECT COUNT(*) FROM produtos WHERE codigo_barras=@cod AND id<>@id";
            cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@cod", txtCodigoBarra.Text);
            cmd.Parameters.AddWithValue("@id", string.IsNullOrEmpty(idSelecionado) ? 0 : int.Parse(idSelecionado));
            int cont = Convert.ToInt32(cmd.ExecuteScalar());
            con.FecharConexao();
            return cont > 0;
        }

        private bool PluBalancaExiste()
        {
            // The PLU is normalized first, and that normalized value is what is compared with
            // `plu_balanca`; a blank result counts as no duplicate.
            string plu = Pdv_2._0.Services.EtiquetaBalancaService.NormalizarPlu(txtPluBalanca.Text);

            if (string.IsNullOrWhiteSpace(plu))
                return false;

            con.AbrirConexao();

            using (var cmdPlu = new MySqlCommand(
                "SELECT COUNT(*) FROM produtos WHERE plu_balanca = @plu AND id <> @id",
                con.con))
            {
                cmdPlu.Parameters.AddWithValue("@plu", plu);
                // The current product is excluded from the count so that saving an unchanged PLU
                // is not flagged as a duplicate.
                cmdPlu.Parameters.AddWithValue("@id", string.IsNullOrEmpty(idSelecionado) ? 0 : int.Parse(idSelecionado));

                int cont = Convert.ToInt32(cmdPlu.ExecuteScalar());
                // The connection is closed before returning, while the `using` block still
                // disposes the command.
                con.FecharConexao();
                return cont > 0;
            }
        }


    }
}
