/*
 * Runs the receivables window: it paints a local light palette unless the global neon theme is on,
 * styles its four grids, wires keyboard shortcuts and checks the database for an open till. The
 * constructor themes the window. Each text column's display style is built from its header text,
 * so header strings decide alignment and colour. Window_Loaded rebinds two quantity columns and
 * then lists the accounts. Shortcuts go to the button click handlers only after selection checks
 * that move through the debtor grid, then the purchase grid, then the item grid.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Pdv_2._0.Services;
using MySqlConnector;
using WinForms = System.Windows.Forms;

namespace Pdv_2._0
{
    public partial class FrmContasReceber : Window, Services.ITemaLocalAplicavel
    {
        /// <summary>
        /// A single connection wrapper for the window. VerificarCaixaAberto opens it and closes it
        /// in finally, so a query must open it each time and cannot count on it staying open
        /// between calls.
        /// </summary>
        private readonly Conexao con = new Conexao();

        private decimal totalGeralReceber;
        private int clienteSelecionadoId;
        private string clienteSelecionadoNome = string.Empty;
        private int contaSelecionadaId;
        private const int DiasGarantiaTrocaFiado = 90;

        // VARIAOCSHARP::FRMCONTASRECEBER_CONSTRUTOR_COM_TEMA - Mantem Contas a Receber legivel no tema claro
        public FrmContasReceber()
        {
            // Named elements such as gridContas and PainelCabecalho are only set after
            // InitializeComponent, so theming must come after it.
            InitializeComponent();
            // Theming runs here, before Loaded, so each column declared in XAML already gets its
            // ElementStyle from its header when the grids are styled.
            AplicarTemaPadraoLocalSeAtivo();
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_WINDOW_LOADED - Configura colunas, valores iniciais e carrega as contas
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The quantity columns are rebound before ListarContas runs, so the item grid never
            // shows the raw bindings.
            ConfigurarColunasQuantidadeFormatada();

            // The zero amount uses a comma as the decimal separator.
            txtValorAbatimento.Text = "0,00";
            txtValorEntregue.Text = "0,00";
            GarantirColunasCancelamentoFiado();
            LimparSelecaoAtual();
            // The initial list is requested with an empty search text.
            ListarContas("");
            txtBuscar.Focus();
        }


        /// <summary>
        /// This is an explicit interface implementation, so it can only be called through an
        /// ITemaLocalAplicavel reference. It re-runs the same guarded routine the constructor uses.
        /// </summary>
        void ITemaLocalAplicavel.AplicarTemaLocalConfigurado()
        {
            AplicarTemaPadraoLocalSeAtivo();
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_TEMA_PADRAO_LOCAL - Aplica a paleta clara local quando o tema neon global nao esta ativo
        private void AplicarTemaPadraoLocalSeAtivo()
        {
            // When the neon theme is active, nothing is assigned here, so the window keeps
            // whatever brushes it already has.
            if (AppTemaService.TemaNeonAtivo())
            {
                return;
            }

            var cinzaFundo = AppTemaService.Brush("#ECEFF1");
            var cinzaCabecalho = AppTemaService.Brush("#F8FAFC");
            var branco = AppTemaService.Brush("#FFFFFF");
            var bordaClara = AppTemaService.Brush("#CBD5E1");
            var azulTexto = AppTemaService.Brush("#1E293B");
            var azulSoft = AppTemaService.Brush("#475569");
            var azulSelecao = AppTemaService.Brush("#2563EB");

            Background = cinzaFundo;

            PainelCabecalho.Background = cinzaCabecalho;
            PainelCabecalho.BorderBrush = bordaClara;
            PainelCabecalho.BorderThickness = new Thickness(1);

            lblTituloBusca.Foreground = azulTexto;
            lblTituloTotalGeral.Foreground = azulTexto;
            lblTotalReceber.Foreground = AppTemaService.Brush("#DC2626");
            chkIncluirQuitadasGarantia.Foreground = azulSoft;

            CardClienteSelecionado.Background = branco;
            CardClienteSelecionado.BorderBrush = bordaClara;
            lblRotuloCliente.Foreground = azulSoft;
            lblClienteDividaSelecionado.Foreground = azulTexto;

            CardDividaSelecionada.Background = branco;
            CardDividaSelecionada.BorderBrush = bordaClara;
            lblRotuloDivida.Foreground = AppTemaService.Brush("#64748B");
            lblSaldoSelecionado.Foreground = azulTexto;

            PainelListaDevedores.Background = cinzaCabecalho;
            PainelListaDevedores.BorderBrush = bordaClara;

            PainelDetalhes.Background = cinzaCabecalho;
            PainelDetalhes.BorderBrush = bordaClara;

            DivisorPrincipal.Background = bordaClara;

            lblTituloDevedores.Foreground = azulTexto;
            lblTituloDetalhes.Foreground = azulTexto;
            lblSubtituloCompras.Foreground = azulSoft;
            lblSubtituloProdutos.Foreground = azulSoft;
            lblSubtituloRecebimentos.Foreground = azulSoft;

            btnImprimirCupomFiado.Background = azulSelecao;
            btnImprimirCupomFiado.BorderBrush = AppTemaService.Brush("#1D4ED8");
            btnImprimirCupomFiado.BorderThickness = new Thickness(1);

            btnImprimirHistoricoCliente.Background = AppTemaService.Brush("#0F766E");
            btnImprimirHistoricoCliente.BorderBrush = AppTemaService.Brush("#0D9488");
            btnImprimirHistoricoCliente.BorderThickness = new Thickness(1);

            // All four grids go through the same routine, and the column alignment rules inside it
            // tell them apart by reference.
            AplicarDataGridPadrao(gridContas);
            AplicarDataGridPadrao(gridDetalhes);
            AplicarDataGridPadrao(gridItensCompra);
            AplicarDataGridPadrao(gridRecebimentos);
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_DATAGRID_COM_TEMA - Padroniza grades com fundo claro, linhas discretas e linha selecionada azul
        private void AplicarDataGridPadrao(DataGrid grid)
        {
            var texto = AppTemaService.Brush("#1E293B");
            var borda = AppTemaService.Brush("#CBD5E1");

            grid.Background = AppTemaService.Brush("#F8FAFC");
            grid.Foreground = texto;
            grid.RowBackground = AppTemaService.Brush("#FFFFFF");
            grid.AlternatingRowBackground = AppTemaService.Brush("#F1F5F9");
            grid.BorderBrush = borda;
            grid.HorizontalGridLinesBrush = borda;
            grid.VerticalGridLinesBrush = AppTemaService.Brush("#E2E8F0");
            // Single full-row selection means SelectedItem is always one row's DataRowView, which
            // the shortcut checks rely on.
            grid.SelectionMode = DataGridSelectionMode.Single;
            grid.SelectionUnit = DataGridSelectionUnit.FullRow;
            grid.IsHitTestVisible = true;
            grid.Focusable = true;
            // Overriding these SystemColors keys in the grid's own resources changes the brushes
            // the default templates use for selection. The Inactive keys cover the case where the
            // grid has lost focus, so a selected row stays visible after focus moves to another
            // grid.
            grid.Resources[SystemColors.HighlightBrushKey] =
                AppTemaService.Brush("#2563EB");
            grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] =
                AppTemaService.Brush("#3B82F6");
            grid.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] =
                Brushes.White;

            // A new header style is built for each call and replaces any ColumnHeaderStyle set in
            // XAML.
            var estiloCabecalho = new Style(typeof(DataGridColumnHeader));
            estiloCabecalho.Setters.Add(new Setter(
                Control.BackgroundProperty,
                AppTemaService.Brush("#E2E8F0")));
            estiloCabecalho.Setters.Add(new Setter(
                Control.ForegroundProperty,
                AppTemaService.Brush("#0F172A")));
            estiloCabecalho.Setters.Add(new Setter(
                Control.BorderBrushProperty,
                borda));
            estiloCabecalho.Setters.Add(new Setter(
                Control.BorderThicknessProperty,
                new Thickness(0, 0, 1, 1)));
            estiloCabecalho.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4)));
            estiloCabecalho.Setters.Add(new Setter(Control.FontSizeProperty, 10.5));
            estiloCabecalho.Setters.Add(new Setter(
                Control.FontWeightProperty,
                FontWeights.SemiBold));
            grid.ColumnHeaderStyle = estiloCabecalho;

            // The row style draws only a bottom border, and its IsSelected trigger switches the
            // row's background and text brushes.
            var estiloLinha = new Style(typeof(DataGridRow));
            estiloLinha.Setters.Add(new Setter(Control.ForegroundProperty, texto));
            estiloLinha.Setters.Add(new Setter(Control.BorderBrushProperty, borda));
            estiloLinha.Setters.Add(new Setter(
                Control.BorderThicknessProperty,
                new Thickness(0, 0, 0, 1)));

            var selecionadaLinha = new Trigger
            {
                Property = DataGridRow.IsSelectedProperty,
                Value = true
            };
            selecionadaLinha.Setters.Add(new Setter(
                Control.BackgroundProperty,
                AppTemaService.Brush("#DBEAFE")));
            selecionadaLinha.Setters.Add(new Setter(
                Control.ForegroundProperty,
                AppTemaService.Brush("#1E3A8A")));
            estiloLinha.Triggers.Add(selecionadaLinha);
            grid.RowStyle = estiloLinha;

            var estiloCelula = new Style(typeof(DataGridCell));
            estiloCelula.Setters.Add(new Setter(Control.ForegroundProperty, texto));
            estiloCelula.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            estiloCelula.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(5, 2, 5, 2)));
            // Unselected cells are transparent, so the RowBackground and AlternatingRowBackground
            // striping shows through them.
            estiloCelula.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));

            // FindAncestor at level 1 reads IsSelected from the nearest DataGridRow. This lets
            // every cell in a selected row take the selection brush and white text, even though
            // the cell itself is not the selection unit.
            var celulaSelecionada = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("IsSelected")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor,
                        typeof(DataGridRow),
                        1)
                },
                Value = true
            };
            celulaSelecionada.Setters.Add(new Setter(
                Control.BackgroundProperty,
                AppTemaService.Brush("#2563EB")));
            celulaSelecionada.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            estiloCelula.Triggers.Add(celulaSelecionada);
            grid.CellStyle = estiloCelula;

            // Only text columns that exist at this moment are covered, and each one's existing
            // ElementStyle is replaced by a style built from its header text.
            foreach (var textColumn in grid.Columns.OfType<DataGridTextColumn>())
            {
                textColumn.ElementStyle = CriarEstiloTextoColunaPadrao(
                    grid,
                    textColumn.Header?.ToString() ?? string.Empty);
            }
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ALINHAMENTO_COLUNAS_DETALHES - Devedores e compras alinham a esquerda; valores das demais grades a direita
        private Style? CriarEstiloTextoColunaPadrao(DataGrid grid, string cabecalho)
        {
            // Every style starts with the base text brush and vertical centring, then gets
            // alignment, header-specific emphasis, status triggers and finally the selection
            // trigger.
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(
                TextBlock.ForegroundProperty,
                AppTemaService.Brush("#1E293B")));
            style.Setters.Add(new Setter(
                VerticalAlignmentProperty,
                VerticalAlignment.Center));

            // Matching is exact and case-sensitive against the header text, accents included. For
            // example, "UNIT." matches but "Unit." does not.
            var monetaria = cabecalho is
                "TOTAL" or "SALDO" or "UNIT." or "VALOR" or "DÍVIDA" or "PAGO" or "DEV." or
                "ABATIDO" or "ÚLT. PAGTO" or "RESTANTE" or "APLICADO" or "DESCONTO" or "SUBTOTAL" or
                "QTD DISP.";

            // The grid check takes precedence over the monetary flag. A "TOTAL" column is
            // left-aligned in gridContas or gridDetalhes but right-aligned with a 5-unit right
            // margin in gridRecebimentos. A non-monetary header in the other grids gets no
            // alignment setter at all.
            if (ReferenceEquals(grid, gridDetalhes) || ReferenceEquals(grid, gridContas))
            {
                style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
                style.Setters.Add(new Setter(MarginProperty, new Thickness(0)));
            }
            else if (monetaria)
            {
                style.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right));
                style.Setters.Add(new Setter(MarginProperty, new Thickness(0, 0, 5, 0)));
            }

            // These emphasis rules apply only to gridContas. For example, a "PAGO" column there
            // gets the payment brush and SemiBold, while "PAGO" in gridRecebimentos is only
            // right-aligned.
            if (ReferenceEquals(grid, gridContas) &&
                (cabecalho == "PAGO" || cabecalho == "ABATIDO" || cabecalho == "ÚLT. PAGTO"))
            {
                style.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    AppTemaService.Brush("#16A34A")));
                style.Setters.Add(new Setter(
                    TextBlock.FontWeightProperty,
                    FontWeights.SemiBold));
            }
            else if (ReferenceEquals(grid, gridContas) &&
                     (cabecalho == "RESTANTE" || cabecalho == "SALDO"))
            {
                style.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    AppTemaService.Brush("#DC2626")));
                style.Setters.Add(new Setter(
                    TextBlock.FontWeightProperty,
                    FontWeights.Bold));
            }
            else if (ReferenceEquals(grid, gridContas) &&
                     (cabecalho == "ÚLT. PGTO" || cabecalho == "DATA PGTO"))
            {
                style.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    AppTemaService.Brush("#64748B")));
            }

            // The STATUS rule applies in any grid. Its triggers change only the foreground, and a
            // status value other than the three listed keeps the base text brush.
            if (cabecalho == "STATUS")
            {
                style.Setters.Add(new Setter(
                    TextBlock.FontWeightProperty,
                    FontWeights.SemiBold));

                // The path "status" resolves against the row's DataContext, here a DataRowView.
                // The row must therefore expose a column with exactly that name, and the
                // comparison is against the exact strings "Pendente", "Pago" and "Cancelado".
                var pendente = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding("status"),
                    Value = "Pendente"
                };
                pendente.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    AppTemaService.Brush("#DC2626")));
                style.Triggers.Add(pendente);

                var pago = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding("status"),
                    Value = "Pago"
                };
                pago.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    AppTemaService.Brush("#16A34A")));
                style.Triggers.Add(pago);

                var cancelado = new DataTrigger
                {
                    Binding = new System.Windows.Data.Binding("status"),
                    Value = "Cancelado"
                };
                cancelado.Setters.Add(new Setter(
                    TextBlock.ForegroundProperty,
                    AppTemaService.Brush("#64748B")));
                style.Triggers.Add(cancelado);
            }

            // This trigger is added after the status triggers, so when a row is selected its white
            // text wins over the status colours.
            var selecionadaCelula = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("IsSelected")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor,
                        typeof(DataGridRow),
                        1)
                },
                Value = true
            };
            selecionadaCelula.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Triggers.Add(selecionadaCelula);

            // Despite the nullable return type, every path returns the style built above.
            return style;
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - Ctrl+M/F4 pagamento, Ctrl+P imprime fiado, Ctrl+F busca, F5 WhatsApp, F7 cancela item, Esc fecha
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A key that an earlier handler already consumed is left alone.
            if (e.Handled)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so reading
            // SystemKey lets Alt combinations be compared like any other key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Masking drops the Windows key, so Ctrl+Win+M still counts as Ctrl+M, while
            // Ctrl+Shift+M does not.
            var modifiers = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);

            // Handled is set before the selection check, so even when the shortcut is refused the
            // key does not reach the focused control.
            if (modifiers == ModifierKeys.Control && key == Key.M)
            {
                e.Handled = true;
                if (PodeExecutarAtalhoCliente())
                {
                    BtnPagamentoMultiplo_Click(btnPagamentoMultiplo, new RoutedEventArgs());
                }
                return;
            }

            if (modifiers == ModifierKeys.Control && key == Key.P)
            {
                e.Handled = true;
                if (PodeExecutarAtalhoConta())
                {
                    BtnImprimirCupomFiado_Click(btnImprimirCupomFiado, new RoutedEventArgs());
                }
                return;
            }

            if (modifiers == ModifierKeys.Control && key == Key.F)
            {
                e.Handled = true;
                txtBuscar.Focus();
                txtBuscar.SelectAll();
                return;
            }

            // Any other modifier combination falls through untouched. For example, Shift+F4 and
            // Alt+F4 are not intercepted here.
            if (modifiers != ModifierKeys.None)
            {
                return;
            }

            switch (key)
            {
                case Key.F4:
                    e.Handled = true;
                    if (PodeExecutarAtalhoCliente())
                    {
                        BtnPagamentoMultiplo_Click(btnPagamentoMultiplo, new RoutedEventArgs());
                    }
                    break;

                case Key.F5:
                    e.Handled = true;
                    if (PodeExecutarAtalhoCliente())
                    {
                        Whatsapp_Click(Whatsapp, new RoutedEventArgs());
                    }
                    break;

                case Key.F7:
                    e.Handled = true;
                    if (PodeExecutarAtalhoItem())
                    {
                        BtnCancelarItemFiado_Click(btnCancelarItemFiado, new RoutedEventArgs());
                    }
                    break;

                // Escape needs no selection and closes the window at once.
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - Atalhos de cliente exigem um devedor selecionado
        private bool PodeExecutarAtalhoCliente()
        {
            // When no debtor is selected, the check moves focus back to the search box so the user
            // can pick one, and the shortcut is refused.
            if (gridContas.SelectedItem is DataRowView)
            {
                return true;
            }

            txtBuscar.Focus();
            txtBuscar.SelectAll();
            return false;
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - Ctrl+P exige uma compra selecionada
        private bool PodeExecutarAtalhoConta()
        {
            // A selected purchase is enough, whatever the debtor grid shows.
            if (gridDetalhes.SelectedItem is DataRowView)
            {
                return true;
            }

            // Focus goes to the purchase grid when a debtor is already selected, otherwise to the
            // search box, so the user lands on the step that is still missing.
            if (gridContas.SelectedItem is DataRowView)
            {
                gridDetalhes.Focus();
            }
            else
            {
                txtBuscar.Focus();
                txtBuscar.SelectAll();
            }

            return false;
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - F7 cancela item selecionado apos abrir uma conta
        private bool PodeExecutarAtalhoItem()
        {
            // The purchase check runs first and may already move focus, so with no purchase
            // selected the item grid is never focused.
            if (!PodeExecutarAtalhoConta())
            {
                return false;
            }

            if (gridItensCompra.SelectedItem is DataRowView)
            {
                return true;
            }

            // A purchase is selected but no item is, so focus goes to the item grid, and F7 must
            // be pressed again after choosing an item.
            gridItensCompra.Focus();
            return false;
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - Enter no campo de busca seleciona o primeiro cliente
        private void txtBuscar_KeyDown(object sender, KeyEventArgs e)
        {
            // Window_PreviewKeyDown tunnels first and ignores Enter, so Enter reaches this
            // handler.
            if (e.Key != Key.Enter)
            {
                return;
            }

            SelecionarPrimeiroClienteFiltrado();
            e.Handled = true;
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - Seleciona o primeiro cliente da lista filtrada
        private void SelecionarPrimeiroClienteFiltrado()
        {
            // An empty filtered list leaves the selection and focus unchanged.
            if (gridContas.Items.Count == 0)
            {
                return;
            }

            // An existing selection is kept, and only when there is none does the first row become
            // selected.
            if (gridContas.SelectedItem == null)
            {
                gridContas.SelectedIndex = 0;
            }

            // This is checked again because setting SelectedIndex may not produce a selection.
            // After it, the row is scrolled into view and the grid takes focus so the arrow keys
            // move through debtors.
            if (gridContas.SelectedItem != null)
            {
                gridContas.ScrollIntoView(gridContas.SelectedItem);
                gridContas.Focus();
            }
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_ATALHOS_AMIGAVEIS - Padrão do caixa: foca e seleciona valor para digitar
        private static void FocarCampoValor(TextBox campo)
        {
            // Selecting all the text means the first keystroke replaces a value such as "0,00"
            // instead of being added to it.
            campo.Focus();
            campo.SelectAll();
        }

        // VARIAOCSHARP::FRMCONTASRECEBER_QUANTIDADE_COLUNA - Liga as colunas de quantidade disponivel e devolvida aos valores formatados
        private void ConfigurarColunasQuantidadeFormatada()
        {
            // This only changes bindings, not ElementStyle, so the alignment styles already built
            // from the headers stay in place. For example, "QTD DISP." and "DEV." remain
            // right-aligned in gridItensCompra.
            foreach (DataGridColumn coluna in gridItensCompra.Columns)
            {
                var cabecalho = coluna.Header?.ToString() ?? string.Empty;
                // Template or checkbox columns have no Binding to swap and are skipped.
                if (coluna is not DataGridTextColumn textoColuna)
                {
                    continue;
                }

                // The column now shows the preformatted "quantidade_formatada" field from the row
                // instead of whatever binding XAML declared.
                if (cabecalho == "QTD DISP.")
                {
                    textoColuna.Binding = new System.Windows.Data.Binding("quantidade_formatada");
                    continue;
                }

                if (cabecalho == "DEV.")
                {
                    textoColuna.Binding = new System.Windows.Data.Binding("quantidade_devolvida_formatada");
                }
            }
        }


        // VARIACAO:VARIACOES_OBRIGATORIAS_V7_11: verifica caixa aberto do usuário da sessão antes de operar.
        private bool VerificarCaixaAberto()
        {
            // If the query throws, the flag stays false, so a failure is reported the same way as
            // a closed till.
            bool caixaAberto = false;
            try
            {
                con.AbrirConexao();
                // The user id is passed as a parameter. Only whether a row exists matters here,
                // and ORDER BY with LIMIT 1 just keeps the result to a single id.
                using (var cmd = new MySqlCommand("SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUsuario ORDER BY id DESC LIMIT 1", con.con))
                {
                    cmd.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);
                    object? retorno = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull when the column
                    // holds SQL NULL, and both count as no open till.
                    caixaAberto = retorno != null && retorno != DBNull.Value;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown to the user. The method then returns false.
                MensagemBox.Show("Erro ao verificar o status do caixa: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The connection is closed whether the query succeeded or failed.
                con.FecharConexao();
            }
            return caixaAberto;
        }
    }
}
