/*
 * A WPF window for the product register. On Loaded it applies the NF-e plan lock, fills the lookup
 * combos and the product grid, and puts the form into browsing mode. It tracks unsaved edits by
 * comparing a text snapshot of the form, taken on entering a mode, with a fresh snapshot taken on
 * exit. It imports products from a spreadsheet, but only after a support password and a user
 * permission are both validated. When the neon theme is on, it restyles the visual tree in code.
 * The shared connection `con` is opened only around the import, and a product id passed to the
 * constructor is opened once Loaded has run.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        /// <summary>
        /// Single connection object for the window; the import opens it after the user confirms and
        /// closes it again in the finally block.
        /// </summary>
        private readonly Conexao con = new();
        private MySqlCommand? cmd;
        private string sql = string.Empty;
        /// <summary>
        /// Id of the product on screen; it is the first part of the unsaved-changes snapshot, so
        /// switching products alone counts as a change.
        /// </summary>
        private string idSelecionado = string.Empty;
        private readonly HashSet<ComboBox> combosPesquisaPendentes = new();
        private readonly Dictionary<ComboBox, object?> sugestoesComboPesquisa = new();
        private CultureInfo cultura = CultureInfo.CurrentCulture;
        /// <summary>
        /// Snapshot from CapturarEstadoProduto taken when a new/edit mode starts; an empty value
        /// together with an empty mode means nothing is tracked.
        /// </summary>
        private string estadoProdutoAoEntrarModo = string.Empty;
        private string modoEdicaoProduto = string.Empty;
        /// <summary>
        /// Set once the user agrees to discard changes, so later checks in the same exit path do
        /// not ask again.
        /// </summary>
        private bool ignorarAvisoSaidaSemSalvar = false;
        private string ultimoAvisoConflitoBalanca = string.Empty;
        /// <summary>
        /// Product id to open after Loaded; it is held here because the grid and lookup lists are
        /// not filled yet when the constructor runs.
        /// </summary>
        private int? idProdutoPendenteDoPainel = null;
        private bool pluBalancaAlteradoPeloUsuario = false;
        private bool isBuscandoProduto = false;

        /// <summary>
        /// The theme is applied here and again at the end of Window_Loaded; each pass sets the same
        /// properties, so repeating it only re-styles controls.
        /// </summary>
        public FrmProduto()
        {
            InitializeComponent();
            AplicarTemaPremiumProdutosSeAtivo();
        }

        /// <summary>
        /// Chains to the default constructor first, so the window and theme are ready before the id
        /// is stored for Window_Loaded to consume.
        /// </summary>
        public FrmProduto(int idProdutoParaEditar) : this()
        {
            idProdutoPendenteDoPainel = idProdutoParaEditar;
        }

        /// <summary>
        /// Entry point for an already open window: ids of zero or less are ignored, and a user who
        /// declines to discard pending edits keeps the current product. Tracking is cleared before
        /// loading so the new product is not compared against the previous snapshot.
        /// </summary>
        public void AbrirProdutoDoPainel(int idProduto)
        {
            if (idProduto <= 0) return;
            if (!ConfirmarDescartarAlteracoesProduto()) return;

            LimparControleSaidaSemSalvar();
            BuscarProdutoParaEdicaoDireta(idProduto);
        }

        // Os campos fiscais avançados da NF-e modelo 55 só ficam ativos quando
        // o módulo está liberado; caso contrário ficam bloqueados com orientação.
        private void AplicarPlanoFiscalNfe()
        {
            // Both the advanced NF-e tab and the IBS/CBS expander follow this one license flag;
            // null checks keep this safe to call before the controls exist.
            bool modelo55 = LicencaManager.ModuloNfe55Liberado;

            if (tabNfeAvancado != null)
                tabNfeAvancado.IsEnabled = modelo55;

            if (expIbsCbsNfe != null)
                expIbsCbsNfe.IsEnabled = modelo55;

            // The same text goes on both controls, so the tooltip explains the lock when disabled
            // and describes the section when enabled.
            string mensagemBloqueio = modelo55
                ? "Configurações fiscais avançadas da NF-e modelo 55."
                : "Disponível somente no plano fiscal com NF-e modelo 55.";

            if (tabNfeAvancado != null) tabNfeAvancado.ToolTip = mensagemBloqueio;
            if (expIbsCbsNfe != null) expIbsCbsNfe.ToolTip = mensagemBloqueio;
        }

        /// <summary>
        /// async void event handler. The steps run in order: support password, remote validation,
        /// permission check, file choice, read and validate, user confirmation, then import.
        /// Leaving at any step writes nothing.
        /// </summary>
        private async void BtnImportarProdutos_Click(object sender, RoutedEventArgs e)
        {
            string senha = SuporteCodigoDialog.Solicitar(
                this,
                "A importação de produtos por planilha é exclusiva do suporte técnico.");
            // A blank or cancelled password ends the handler before any network call.
            if (string.IsNullOrWhiteSpace(senha))
                return;

            // The button is disabled during the await so a second click cannot start a parallel
            // validation; the cursor is restored before any message box appears.
            btnImportarProdutos.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            ResultadoDesbloqueioSuporte validacao = await SuporteTecnicoService.ValidarSenhaEmpresaAsync(senha);
            System.Windows.Input.Mouse.OverrideCursor = null;
            btnImportarProdutos.IsEnabled = true;

            if (!validacao.Ok)
            {
                MensagemBox.Show(validacao.Mensagem, "Acesso negado",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The permission check comes after the support password, so the import needs both.
            if (!PermissaoService.Exigir("produtos", "Importar produtos por planilha"))
                return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar planilha de produtos",
                Filter = "Planilha do Excel (*.xlsx)|*.xlsx",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog(this) != true)
                return;

            btnImportarProdutos.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            try
            {
                // Only the sheet named "Importação" is read; reading validates every row before
                // anything touches the database.
                var leitura = ProdutoPlanilhaImportacaoService.Ler(dialog.FileName, "Importação");

                // Any row error cancels the whole import. At most 15 errors are listed; with 20
                // errors, 15 lines are shown followed by "... e mais 5 erro(s)".
                if (leitura.Erros.Count > 0)
                {
                    string listaErros = string.Join(Environment.NewLine, leitura.Erros.Take(15));
                    if (leitura.Erros.Count > 15)
                        listaErros += $"{Environment.NewLine}... e mais {leitura.Erros.Count - 15} erro(s).";

                    MensagemBox.Show(
                        $"A importação foi cancelada. Corrija os {leitura.Erros.Count} erro(s) abaixo antes de tentar novamente:{Environment.NewLine}{Environment.NewLine}{listaErros}",
                        "Planilha com erros",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // A sheet that passes validation but has no product rows is reported as
                // information, not as an error.
                if (leitura.Produtos.Count == 0)
                {
                    MensagemBox.Show("Nenhum produto válido foi encontrado na aba 'Importação'.",
                        "Importar produtos", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Products without an NCM do not block the import; their count only adds a line to
                // the confirmation message.
                int semNcm = leitura.Produtos.Count(p => string.IsNullOrWhiteSpace(p.Ncm));
                string avisoNcm = semNcm > 0
                    ? $"{Environment.NewLine}• {semNcm} produto(s) estão sem NCM e poderão ser completados depois."
                    : string.Empty;

                MessageBoxResult resultado = MensagemBox.Show(
                    $"Foram encontrados {leitura.Produtos.Count} produto(s) válidos.{Environment.NewLine}• Códigos que já existem no sistema serão ignorados.{Environment.NewLine}• Nenhum produto existente será alterado.{avisoNcm}{Environment.NewLine}{Environment.NewLine}Deseja iniciar a importação?",
                    "Confirmar importação",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (resultado != MessageBoxResult.Yes)
                    return;

                // The connection is opened only after the user says Yes, so a cancelled dialog
                // never opens it.
                con.AbrirConexao();
                // `r` holds the counts of inserted rows and of rows skipped because the code
                // already exists; both are logged and shown to the user.
                var r = ProdutoPlanilhaImportacaoService.Importar(con.con, leitura.Produtos);
                try
                {
                    LogService.Registrar(Sessao.NomeUsuario, "IMPORTAR PRODUTOS",
                        $"Incluídos: {r.Incluidos} | Ignorados existentes: {r.IgnoradosExistentes} | Arquivo: {Path.GetFileName(dialog.FileName)}");
                }
                catch { /* log é complementar; nunca bloqueia o fluxo comercial */ }
                // Closes right after the import; the finally block calls FecharConexao again so
                // the error path also closes the connection.
                con.FecharConexao();

                // The grid, brand suggestions and categories are reloaded because the imported
                // rows can bring new values for each of them.
                Listar();
                CarregarMarcasAutoComplete();
                ListarCategorias();

                MensagemBox.Show(
                    $"Importação concluída com sucesso!{Environment.NewLine}{Environment.NewLine}Incluídos: {r.Incluidos}{Environment.NewLine}Ignorados por já existirem: {r.IgnoradosExistentes}",
                    "Importar produtos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception erro)
            {
                // Any exception from reading or importing lands here and shows its message; the
                // finally block then restores the cursor and the button.
                MensagemBox.Show(
                    "Não foi possível importar a planilha." + Environment.NewLine + Environment.NewLine + erro.Message,
                    "Erro na importação",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
                System.Windows.Input.Mouse.OverrideCursor = null;
                btnImportarProdutos.IsEnabled = true;
            }
        }

        /// <summary>
        /// Order matters: the license lock and schema check run first, then the combos and lists
        /// are filled, and only then are the fields disabled and the buttons set to browsing mode
        /// (only Novo enabled).
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AplicarPlanoFiscalNfe();
            GarantirEstruturaProdutos();

            PreencherCFOP();
            PreencherCSOSN();
            PreencherOrigem();
            CarregarPerfisTributarios();
            ListarCategorias();
            ListarFornecedores();
            Listar();
            AtualizarSugestaoPluBalanca();
            CarregarMarcasAutoComplete();
            DesabilitarCampos();
            Novo.IsEnabled = true;
            Excluir.IsEnabled = false;
            Editar.IsEnabled = false;
            Salvar.IsEnabled = false;
            Cancelar.IsEnabled = false;
            btnMovimentarEstoque.IsEnabled = false;
            txtCodigoBarra.Focus();
            AplicarTemaPremiumProdutosSeAtivo();

            // The pending id is cleared before the call so a later Loaded cannot reopen it; it
            // runs last so the combos it depends on are already filled.
            if (idProdutoPendenteDoPainel.HasValue && idProdutoPendenteDoPainel.Value > 0)
            {
                int idAbrir = idProdutoPendenteDoPainel.Value;
                idProdutoPendenteDoPainel = null;
                BuscarProdutoParaEdicaoDireta(idAbrir);
            }
        }

        /// <summary>
        /// Closing is cancelled only when there are unsaved changes and the user answers No.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!ConfirmarDescartarAlteracoesProduto())
                e.Cancel = true;
        }

        /// <summary>
        /// The snapshot is taken after the fields show the starting state of the mode; any later
        /// difference from it counts as an unsaved change. A mode of "novo" changes the wording of
        /// the warning.
        /// </summary>
        private void RegistrarInicioEdicaoProduto(string modo)
        {
            modoEdicaoProduto = modo;
            estadoProdutoAoEntrarModo = CapturarEstadoProduto();
            ignorarAvisoSaidaSemSalvar = false;
        }

        private void LimparControleSaidaSemSalvar()
        {
            modoEdicaoProduto = string.Empty;
            estadoProdutoAoEntrarModo = string.Empty;
            ignorarAvisoSaidaSemSalvar = false;
        }

        /// <summary>
        /// Returns false when no mode is active or discarding was already accepted; otherwise it
        /// compares the snapshots ordinally. Changing the sale price from 10,00 to 12,00 returns
        /// true, and typing 10,00 again makes it false.
        /// </summary>
        private bool ProdutoPossuiAlteracaoNaoSalva()
        {
            if (ignorarAvisoSaidaSemSalvar || string.IsNullOrWhiteSpace(modoEdicaoProduto))
                return false;

            return !string.Equals(estadoProdutoAoEntrarModo, CapturarEstadoProduto(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns true when there is nothing to lose or the user chooses Yes. Yes also sets the
        /// ignore flag, so later checks see no pending change until a new mode starts or tracking
        /// is cleared.
        /// </summary>
        private bool ConfirmarDescartarAlteracoesProduto()
        {
            if (!ProdutoPossuiAlteracaoNaoSalva())
                return true;

            string tipo = modoEdicaoProduto.Equals("novo", StringComparison.OrdinalIgnoreCase)
                ? "o novo produto"
                : "a edição do produto";

            var resultado = MensagemBox.Show(
                $"Existem alterações não salvas em {tipo}.\n\nDeseja sair sem salvar?",
                "Sair sem salvar",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (resultado == MessageBoxResult.Yes)
            {
                ignorarAvisoSaidaSemSalvar = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one "|"-joined string in a fixed order from the identity, scale, description,
        /// pricing, stock and basic fiscal fields. Combos use SelectedValue when one is set and
        /// their text otherwise, and check boxes become 1/0. Edits to fields not listed here do not
        /// trigger the exit warning.
        /// </summary>
        private string CapturarEstadoProduto()
        {
            return string.Join("|", new[]
            {
                NormalizarCampo(idSelecionado),
                NormalizarCampo(txtCodigoBarra.Text),
                NormalizarCampo(txtPluBalanca.Text),
                NormalizarCampo(txtValidadeDiasBalanca.Text),
                NormalizarCampo(txtSetorBalanca.Text),
                NormalizarCampo(txtDescricao.Text),
                NormalizarCampo(cbCategoria.Text),
                NormalizarCampo(txtMarca.Text),
                NormalizarCampo(cbFornecedor.SelectedValue?.ToString() ?? cbFornecedor.Text),
                NormalizarCampo(cbUnidade.Text),
                NormalizarCampo(txtCusto.Text),
                NormalizarCampo(txtVenda.Text),
                NormalizarCampo(txtMargem.Text),
                NormalizarCampo(txtEstoque.Text),
                NormalizarCampo(txtEstmin.Text),
                NormalizarCampo(txtNcm.Text),
                NormalizarCampo(txtCest.Text),
                NormalizarCampo(cbCfop.SelectedValue?.ToString() ?? cbCfop.Text),
                NormalizarCampo(cbOrigem.SelectedValue?.ToString() ?? cbOrigem.Text),
                NormalizarCampo(cbCsosn.SelectedValue?.ToString() ?? cbCsosn.Text),
                chkAtivo.IsChecked == true ? "1" : "0",
                chkPermiteDesconto.IsChecked == true ? "1" : "0",
                chkControlarLote.IsChecked == true ? "1" : "0",
            });
        }

        /// <summary>
        /// Gerencia recursos visuais opcionais da tela de produtos.
        /// </summary>
        private void AplicarTemaPremiumProdutosSeAtivo()
        {
            // The premium look is applied only while the neon theme is active; otherwise the XAML
            // styles stay as they are.
            if (AppTemaService.TemaNeonAtivo())
                AplicarTemaPremiumProdutos();
        }

        private void AplicarTemaPremiumProdutos()
        {
            var fundo = Cor("#151B1E");
            var fundoCartao = Cor("#214548");
            var fundoCampo = Cor("#F4F7F6");
            var linha = Cor("#26343A");
            var alternado = Cor("#223036");
            var borda = Cor("#46545A");
            var bordaCartao = Cor("#356064");
            var cinza = Cor("#718085");
            var texto = Cor("#E7EDEE");
            var textoEscuro = Cor("#192226");
            var textoSuave = Cor("#C4CFD1");

            // A font resource inside the application, not a system font.
            FontFamily = new FontFamily("./LatoFont/#Lato");
            Background = fundo;
            if (Content is Panel painel)
            {
                painel.Background = fundo;
                painel.Margin = new Thickness(8, 4, 8, 8);
            }

            // Templates are applied before the styling loops, so the loops below see the controls
            // that the templates produce.
            AplicarTemplatesPremiumProdutos();

            var estiloAba = (Style)Resources["FiscalAbaPremium"];
            tabCupomFiscal.Style = estiloAba;
            tabNfeAvancado.Style = estiloAba;

            // Replaces the window-level brush resources that the fiscal sections refer to, giving
            // them colors readable on the dark background.
            Resources["FiscalAvisoBrush"] = Cor("#FFD18A");
            Resources["FiscalSecaoBrush"] = Cor("#AED2FF");
            Resources["FiscalIbsBrush"] = Cor("#DEC8FF");

            // Borders with a TemplatedParent belong to a control's own template and are skipped,
            // so only layout borders become cards. Cards in grid row 2 get 10 px of padding and
            // the others 15 px.
            foreach (var bordaElemento in AppTemaService.EnumerarDescendentes<Border>(this))
            {
                if (bordaElemento.TemplatedParent != null)
                    continue;

                bordaElemento.Background = fundoCartao;
                bordaElemento.BorderBrush = bordaCartao;
                bordaElemento.BorderThickness = new Thickness(1);
                bordaElemento.CornerRadius = new CornerRadius(12);
                if (bordaElemento.Child is Panel)
                {
                    bordaElemento.Padding = Grid.GetRow(bordaElemento) == 2
                        ? new Thickness(10)
                        : new Thickness(15);
                }
                bordaElemento.Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = 0.30,
                    BlurRadius = 16,
                    ShadowDepth = 4
                };
            }

            foreach (var rotulo in AppTemaService.EnumerarDescendentes<Label>(this))
            {
                rotulo.Foreground = texto;
                rotulo.FontWeight = FontWeights.Bold;
                rotulo.FontSize = 12;
            }

            // Section titles are matched by their text, and the first match wins. Other text
            // blocks get the soft color, except the NF-e notice, the NCM/IBPT label and text
            // blocks tagged __ATALHO_VISUAL__, which keep their own foreground.
            foreach (var titulo in AppTemaService.EnumerarDescendentes<TextBlock>(this))
            {
                string textoTitulo = titulo.Text ?? string.Empty;
                if (textoTitulo.Contains("Cadastro de Produtos", StringComparison.OrdinalIgnoreCase))
                    titulo.Foreground = Cor("#F3F7F7");
                else if (textoTitulo.Contains("Informações", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Cor("#71A7FF"); // Blue
                    titulo.FontWeight = FontWeights.Black;
                    titulo.FontSize = 16;
                }
                else if (textoTitulo.Contains("Precificação", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Cor("#59D98D"); // Green
                    titulo.FontWeight = FontWeights.Black;
                    titulo.FontSize = 16;
                }
                else if (textoTitulo.Contains("Dados Fiscais", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Cor("#F3A23A"); // Orange
                    titulo.FontWeight = FontWeights.Black;
                    titulo.FontSize = 16;
                }
                else if (titulo != lblAvisoNfeAvancado && titulo != lblNcmIbpt && !Equals(titulo.Tag, "__ATALHO_VISUAL__"))
                    titulo.Foreground = textoSuave;
            }

            AtualizarTituloPremiumProdutos();

            foreach (var caixa in AppTemaService.EnumerarDescendentes<TextBox>(this))
            {
                // A TextBox inside a ComboBox is the editable part of the combo, so it is made
                // transparent and borderless and the combo draws the field.
                if (EstaDentroDeComboBox(caixa))
                {
                    // A borda/fundo pertencem ao combobox para nao haver
                    // uma segunda caixa flutuando acima dos campos.
                    caixa.Background = Brushes.Transparent;
                    caixa.Foreground = textoEscuro;
                    caixa.BorderThickness = new Thickness(0);
                    caixa.Padding = new Thickness(7, 0, 4, 0);
                    caixa.VerticalContentAlignment = VerticalAlignment.Center;
                    continue;
                }

                caixa.Background = fundoCampo;
                caixa.Foreground = textoEscuro;
                caixa.BorderBrush = cinza;
                caixa.BorderThickness = new Thickness(1);
                caixa.CaretBrush = textoEscuro;
                caixa.FontSize = 14;
                // The search box gets wider padding and a 32 px height; the other text boxes get
                // 30 px to line up with the combos and date pickers.
                caixa.Padding = ReferenceEquals(caixa, txtBuscar) ? new Thickness(10, 5, 10, 5) : new Thickness(5, 2, 5, 2);

                DefinirAlturaControle(caixa, ReferenceEquals(caixa, txtBuscar) ? 32 : 30);
            }

            foreach (var combo in AppTemaService.EnumerarDescendentes<ComboBox>(this))
            {
                combo.Background = fundoCampo;
                combo.Foreground = textoEscuro;
                combo.BorderBrush = cinza;
                combo.BorderThickness = new Thickness(1);
                combo.FontSize = 14;
                combo.Padding = new Thickness(7, 2, 5, 2);
                combo.VerticalContentAlignment = VerticalAlignment.Center;
                combo.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                DefinirAlturaControle(combo, 30);
            }

            foreach (var data in AppTemaService.EnumerarDescendentes<DatePicker>(this))
            {
                data.Background = fundoCampo;
                data.Foreground = textoEscuro;
                data.BorderBrush = cinza;
                data.BorderThickness = new Thickness(1);
                data.FontSize = 14;
                DefinirAlturaControle(data, 30);
            }

            chkAtivo.Foreground = textoSuave;
            chkPermiteDesconto.Foreground = textoSuave;
            chkAtivo.FontSize = 12;
            chkPermiteDesconto.FontSize = 12;
            // The sale price text is green, setting it apart from the other fields that share the
            // dark text color.
            txtVenda.Foreground = Cor("#167A52");
            AplicarBotoesPremiumProdutos();

            grid.Background = linha;
            grid.Foreground = texto;
            grid.RowBackground = linha;
            grid.AlternatingRowBackground = alternado;
            grid.BorderBrush = borda;
            grid.HorizontalGridLinesBrush = Cor("#3B494F");
            grid.VerticalGridLinesBrush = Brushes.Transparent;
            grid.FontFamily = new FontFamily("./LatoFont/#Lato");
            grid.FontSize = 12.5;
            grid.RowHeight = 28;
            // Clearing the header height lets the header size itself from the padding set in the
            // header style below.
            grid.ClearValue(DataGrid.ColumnHeaderHeightProperty);
            // These system color keys are overridden only inside the grid's resources, so the
            // selected-row colors change here and nowhere else in the window.
            grid.Resources[SystemColors.HighlightBrushKey] = Cor("#365F62");
            grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Cor("#304F52");
            grid.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
            grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;
            // A header style built in code; assigning it replaces any header style the grid had
            // before, and the hidden separators avoid a double line next to the right border.
            var estiloCabecalho = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            estiloCabecalho.Setters.Add(new Setter(BackgroundProperty, Cor("#20292D")));
            estiloCabecalho.Setters.Add(new Setter(ForegroundProperty, Cor("#D5DEDF")));
            estiloCabecalho.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
            estiloCabecalho.Setters.Add(new Setter(BorderBrushProperty, borda));
            estiloCabecalho.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
            estiloCabecalho.Setters.Add(new Setter(System.Windows.Controls.Primitives.DataGridColumnHeader.SeparatorVisibilityProperty, Visibility.Collapsed));
            estiloCabecalho.Setters.Add(new Setter(PaddingProperty, new Thickness(7, 5, 7, 5)));
            estiloCabecalho.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            grid.ColumnHeaderStyle = estiloCabecalho;
        }
    }
}
