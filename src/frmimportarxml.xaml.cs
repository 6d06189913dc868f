/*
 * Imports an NF-e purchase invoice XML into the store's MySQL database. The XML comes either from
 * a chosen file or from a SEFAZ lookup by access key. LerXml parses the header, supplier, items
 * and duplicates into the window's fields and two lists. It rejects files whose key is invalid or
 * already recorded, then pre-matches items against the product table. The user reviews and edits
 * both grids, and each cell edit recomputes cost, stock and suggested price. Confirmar_Click first
 * decides, item by item and with dialogs, which product each line feeds, then writes supplier,
 * note, payables, products and stock movements in a single transaction, with file copy and cloud
 * feed only after commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Win32;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmImportarXml : Window
    {
        /// <summary>
        /// Shared connection for the read, analysis and write phases; each phase opens and closes
        /// it itself. Helpers such as ContaPagarJaExiste, GarantirColunaTabela and
        /// VerificarFornecedor use con.con without opening it, so they must only be called while a
        /// phase holds it open. NotaJaImportada deliberately uses its own Conexao instead.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Item rows of the current note after consolidation of repeated det entries; it is the
        /// ItemsSource of gridProdutos, is emptied by LerXml and ResetarTela, and its count tells
        /// Window_Closing whether there is unsaved work to warn about.
        /// </summary>
        private List<ProdutoXml> listaProdutos = new List<ProdutoXml>();
        /// <summary>
        /// Installments shown in gridContasPagarXml; LerXml replaces the whole list with the result
        /// of LerParcelasContasPagar, and only entries with Lancar set reach contas_pagar.
        /// </summary>
        private List<ParcelaXml> listaContasPagarXml = new List<ParcelaXml>();

        // Dados finais (quando chegar)
        private string chaveAcessoNota = "";
        /// <summary>
        /// Note number from ide/nNF, or "0" when the tag is missing; it goes into installment
        /// descriptions, the per-supplier duplicate check of contas_pagar and the stock movement
        /// observations.
        /// </summary>
        private string numeroNota = "";
        private string nomeFornecedorNota = "";
        /// <summary>
        /// Emitter CNPJ, or CPF when no CNPJ exists, kept as raw XML text; VerificarFornecedor
        /// strips it to digits, and the raw value is also the supplier key for the supplier-code
        /// memory in ProdutoFornecedorService.
        /// </summary>
        private string cnpjFornecedorNota = "";
        /// <summary>
        /// This and the following address fields are only filled when the XML has an enderEmit
        /// group; they feed the insert of a new supplier and the filling of blank columns of an
        /// existing one, and LimparDadosComplementaresFornecedor empties them.
        /// </summary>
        private string ieFornecedorNota = "";
        private string telefoneFornecedorNota = "";
        private string cepFornecedorNota = "";
        private string enderecoFornecedorNota = "";
        private string numeroEnderecoFornecedorNota = "";
        private string bairroFornecedorNota = "";
        private string cidadeFornecedorNota = "";
        private string ufFornecedorNota = "";
        /// <summary>
        /// Starts as the running sum of qCom × vUnCom over all det items and is then replaced by
        /// vNF when that is positive; it is the reference for the payables difference shown to the
        /// user.
        /// </summary>
        private decimal valorTotalNota = 0;
        /// <summary>
        /// Fallback markup over cost, used for new products and when a linked product has no usable
        /// margin; for a unit cost of 10.00 it gives a suggested price of 15.00.
        /// </summary>
        private static readonly decimal MargemPadraoVendaPercentual = 50m;
        /// <summary>
        /// A cost counts as changed when the new unit cost differs from the registered one by at
        /// least this amount, so 2.504 against 2.50 is not flagged but 2.51 against 2.50 is.
        /// </summary>
        private static readonly decimal DiferencaMinimaCusto = 0.01m;

        /// <summary>
        /// Tooltips are set right after InitializeComponent because they refer to named controls
        /// and to grid columns declared in the XAML, which only exist from this point on.
        /// </summary>
        public FrmImportarXml()
        {
            InitializeComponent();
            ConfigurarAjudaContextual();
        }

        /// <summary>
        /// The fiscal combo options need the database, so they are loaded when the window appears
        /// rather than in the constructor.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarOpcoesFiscais();
        }

        /// <summary>
        /// Warns only when a file path is shown and items are loaded; ResetarTela clears both after
        /// a successful import or a rejected file, so in those cases the window closes without
        /// asking.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtArquivo.Text) || listaProdutos.Count == 0)
                return;

            var resposta = MensagemBox.Show(
                "Esta nota fiscal ainda NÃO FOI IMPORTADA.\n\n" +
                $"Nota: {numeroNota}\n" +
                $"Fornecedor: {nomeFornecedorNota}\n" +
                $"Produtos carregados: {listaProdutos.Count}\n\n" +
                "Se você sair agora, os vínculos, conferências e alterações feitos nesta tela serão descartados.\n\n" +
                "Deseja realmente sair sem salvar a importação?",
                "Nota não salva",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the message box, keeps the window open.
            if (resposta != MessageBoxResult.Yes)
                e.Cancel = true;
        }

        /// <summary>
        /// Sets hover help on the named controls and on grid column headers and cells; columns are
        /// matched by binding path through case-insensitive dictionaries, and keys that match no
        /// column are ignored.
        /// </summary>
        private void ConfigurarAjudaContextual()
        {
            DefinirAjuda(Abrir, "Selecione o arquivo XML da NF-e que será importada.");
            DefinirAjuda(txtArquivo, "Caminho do arquivo XML selecionado. Este campo não pode ser editado.");
            DefinirAjuda(txtChaveConsulta, "Digite ou cole os 44 números da chave da NF-e destinada ao CNPJ desta empresa.");
            DefinirAjuda(btnBuscarChave, "Consulta a Distribuição DF-e da SEFAZ. Pode solicitar Ciência da Operação antes de baixar o XML completo.");
            DefinirAjuda(lblFornecedor, "Fornecedor identificado pelo CNPJ do emitente. Se não existir, será cadastrado automaticamente.");
            DefinirAjuda(lblNumeroNota, "Número da NF-e usado no histórico, estoque e contas a pagar.");
            DefinirAjuda(lblTotalNota, "Valor total da NF-e. Normalmente vem do campo vNF do XML.");
            DefinirAjuda(lblItensVinculados, "Quantidade de itens reconhecidos como produtos já cadastrados.");
            DefinirAjuda(lblItensNovos, "Quantidade de itens que serão cadastrados como produtos novos.");
            DefinirAjuda(lblItensDivergentes, "Quantidade de produtos cujo novo custo é diferente do custo cadastrado.");
            DefinirAjuda(lblQtdTotal, "Soma das quantidades que entrarão no estoque após a conversão das embalagens.");
            DefinirAjuda(lblContasPagarResumo, "Quantidade de parcelas marcadas para lançamento no Contas a Pagar.");
            DefinirAjuda(lblTotalContasPagar, "Total das parcelas selecionadas e diferença em relação ao valor total da nota.");
            DefinirAjuda(btnConsultarNotas, "Consulte as notas já importadas e o XML armazenado.");
            DefinirAjuda(lblStatus, "Mostra o andamento da leitura, conferência e importação do XML.");
            DefinirAjuda(Confirmar, "Grava a nota, produtos, estoque e parcelas selecionadas em uma única operação.");

            // Only columns that exist when this runs get the styles; ObterBindingPath also reads
            // combo columns, so CFOP and CSOSN match whether they are text or combo columns at
            // that moment.
            AplicarAjudaNasColunas(
                gridProdutos,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["StatusImportacao"] = "Bolinha roxa: vinculado. Verde: novo produto. Laranja: custo alterado.",
                    ["AcaoImportacao"] = "Orientação do sistema sobre o que será feito com o item.",
                    ["EAN"] = "Código de barras vindo da nota. SEM GTIN não substitui o código válido de produto vinculado.",
                    ["Descricao"] = "Nome do produto. É salvo diretamente em produtos novos; vínculos podem pedir confirmação.",
                    ["UnidadeXmlOriginal"] = "Unidade em que o fornecedor informou o item no XML. Não altera o cadastro.",
                    ["Unidade"] = "Unidade usada no estoque e na venda, como UN, SC, KG, LT ou CX.",
                    ["QuantidadeEmbalagensCompradasFormatada"] = "Quantidade de caixas, fardos, sacos ou outras embalagens compradas na nota.",
                    ["QuantidadeFormatada"] = "Quantidade que efetivamente entrará no estoque após a conversão da embalagem.",
                    ["QuantidadeEmbalagemFormatada"] = "Quantidade de unidades existentes em cada caixa, pacote, saco ou fardo.",
                    ["CustoEmbalagem"] = "Custo da embalagem completa informado pelo fornecedor.",
                    ["EstoqueAtualFormatado"] = "Saldo atual do produto. Alterar este valor transforma a entrada em ajuste conferido.",
                    ["EstoqueAposFormatado"] = "Saldo esperado após a entrada. Normalmente: estoque atual + quantidade.",
                    ["EstoqueComparacaoFormatado"] = "Mostra o saldo cadastrado e o saldo que ficará após a importação: atual → após.",
                    ["CustoAtual"] = "Custo cadastrado antes da importação, exibido para comparação.",
                    ["ValorUnitario"] = "Custo de cada unidade vendida: custo da embalagem dividido pela QTD/EMB.",
                    ["VariacaoCustoPercentual"] = "Diferença percentual entre o custo cadastrado e o novo custo unitário.",
                    ["PrecoVendaAtual"] = "Preço de venda atualmente cadastrado no produto.",
                    ["PrecoVendaSugerido"] = "Preço sugerido a partir do novo custo e da margem do produto.",
                    ["AtualizarPrecoVenda"] = "Marcado: grava o preço sugerido. Desmarcado: mantém o preço atual do produto vinculado.",
                    ["NCM"] = "Classificação fiscal do produto. O sistema grava somente os números.",
                    ["CEST"] = "Código de substituição tributária. Quando informado, deve possuir sete dígitos.",
                    ["CFOP"] = "CFOP da sua venda. A importação não copia o CFOP usado pelo fornecedor na nota de compra.",
                    ["CSOSN"] = "CSOSN da sua venda. A importação não copia a tributação usada pelo fornecedor.",
                    ["Lote"] = "Lote do produto. Em vínculo existente, vazio preserva o lote já cadastrado.",
                    ["ValidadeTexto"] = "Validade do lote no formato dia/mês/ano.",
                    ["ValorTotal"] = "Total do item: embalagens compradas × custo de cada embalagem."
                });

            // Same mechanism for the installments grid; "Descricao" appears in both dictionaries
            // and is applied separately to each grid.
            AplicarAjudaNasColunas(
                gridContasPagarXml,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Lancar"] = "Marcado: cria esta parcela no Contas a Pagar. Não interfere na entrada do estoque.",
                    ["CompraEstoque"] = "Identifica a conta como compra de mercadoria para rastreamento financeiro.",
                    ["Parcela"] = "Identificação da parcela, como 001, 1/3 ou 2/3.",
                    ["DataVencimento"] = "Data em que a parcela deverá ser paga.",
                    ["Valor"] = "Valor financeiro desta parcela.",
                    ["Descricao"] = "Descrição que será registrada no Contas a Pagar.",
                    ["StatusParcela"] = "Situação da parcela: XML, gerada, inválida, duplicada ou já existente."
                });
        }

        /// <summary>
        /// Help text appears after 350 ms, reappears after 100 ms when moving between elements, and
        /// stays for 12 seconds.
        /// </summary>
        private static void DefinirAjuda(FrameworkElement elemento, string texto)
        {
            elemento.ToolTip = texto;
            ToolTipService.SetInitialShowDelay(elemento, 350);
            ToolTipService.SetBetweenShowDelay(elemento, 100);
            ToolTipService.SetShowDuration(elemento, 12000);
        }

        /// <summary>
        /// Fills the CFOP combo from the cfop table and the CSOSN combo from a fixed list. Any
        /// database error is swallowed, which leaves the CFOP table empty but lets the window keep
        /// working; the finally block closes the connection either way.
        /// </summary>
        private void CarregarOpcoesFiscais()
        {
            DataTable cfop = new();
            try
            {
                con.AbrirConexao();
                // NULLIF(TRIM(descricao), '') turns a blank description into NULL, so COALESCE
                // shows the fallback text; each option reads like "5102 - description".
                using var adapter = new MySqlDataAdapter(
                    @"SELECT codigo,
                             CONCAT(codigo, ' - ',
                                    COALESCE(NULLIF(TRIM(descricao), ''),
                                             'Descrição não cadastrada')) AS info_completa
                      FROM cfop
                      ORDER BY codigo",
                    con.con);
                adapter.Fill(cfop);
            }
            catch
            {
            }
            finally
            {
                con.FecharConexao();
            }

            // Runs even after a failed query, so the column is still turned into a combo, only
            // without options.
            ConfigurarColunaFiscal("CFOP", cfop.DefaultView);
            ConfigurarColunaFiscal("CSOSN", CriarOpcoesCsosn().DefaultView);
        }

        /// <summary>
        /// Makes sure the grid has a combo column bound to the given property. It reuses an
        /// existing combo column, or else replaces a text column bound to the same path at the same
        /// position and with the same header, or else appends a new one. Then it attaches the
        /// options and the two styles.
        /// </summary>
        private void ConfigurarColunaFiscal(string propriedade, DataView opcoes)
        {
            var coluna = gridProdutos.Columns
                .OfType<DataGridComboBoxColumn>()
                .FirstOrDefault(c => c.SelectedValueBinding is Binding binding &&
                    string.Equals(binding.Path?.Path, propriedade, StringComparison.Ordinal));

            if (coluna == null)
            {
                var existente = gridProdutos.Columns
                    .OfType<DataGridBoundColumn>()
                    .FirstOrDefault(c => string.Equals(
                        ObterBindingPath(c), propriedade, StringComparison.Ordinal));

                // CFOP gets 70 px and CSOSN 65 px, the same widths AjustarColunasDaGrid later
                // enforces; TwoWay with PropertyChanged writes the chosen code into ProdutoXml as
                // soon as it is picked.
                coluna = new DataGridComboBoxColumn
                {
                    Header = existente?.Header ?? propriedade,
                    Width = propriedade == "CFOP" ? 70 : 65,
                    SelectedValueBinding = new Binding(propriedade)
                    {
                        Mode = BindingMode.TwoWay,
                        UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                    }
                };

                if (existente != null)
                {
                    // The index is read before removal so the combo takes exactly the place of the
                    // column it replaces.
                    int indice = gridProdutos.Columns.IndexOf(existente);
                    gridProdutos.Columns.Remove(existente);
                    gridProdutos.Columns.Insert(indice, coluna);
                }
                else
                {
                    gridProdutos.Columns.Add(coluna);
                }
            }

            // With SelectedValuePath "codigo", the bound property stores only the code string, for
            // example "102", never the full description.
            coluna.ItemsSource = opcoes;
            coluna.SelectedValuePath = "codigo";
            coluna.ElementStyle = CriarEstiloComboFiscal("codigo", false);
            coluna.EditingElementStyle = CriarEstiloComboFiscal("info_completa", true);
        }

        /// <summary>
        /// Builds the combo style for a fiscal cell. The display style shows only the code and
        /// turns off hit testing, borders and background so it looks like plain text and clicks
        /// reach the cell. The editing style keeps interaction and shows the full "code -
        /// description" text.
        /// </summary>
        private static Style CriarEstiloComboFiscal(string campoExibicao, bool permitirEdicao)
        {
            var estilo = new Style(typeof(ComboBox));
            estilo.Setters.Add(new Setter(
                ItemsControl.ItemTemplateProperty,
                CriarTemplateTextoFiscal(campoExibicao)));

            if (!permitirEdicao)
            {
                estilo.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
                estilo.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
                estilo.Setters.Add(new Setter(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
                estilo.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
            }

            return estilo;
        }

        /// <summary>
        /// Builds the item template in code: a TextBlock bound to one column of the DataRowView,
        /// either "codigo" or "info_completa".
        /// </summary>
        private static DataTemplate CriarTemplateTextoFiscal(string campoExibicao)
        {
            var texto = new FrameworkElementFactory(typeof(TextBlock));
            texto.SetBinding(TextBlock.TextProperty, new Binding(campoExibicao));
            texto.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            return new DataTemplate { VisualTree = texto };
        }

        /// <summary>
        /// Builds the CSOSN option table in memory with the same two columns as the CFOP query, so
        /// both combos can share the styles and SelectedValuePath.
        /// </summary>
        private static DataTable CriarOpcoesCsosn()
        {
            var tabela = new DataTable();
            tabela.Columns.Add("codigo", typeof(string));
            tabela.Columns.Add("info_completa", typeof(string));

            foreach (var item in new[]
            {
                "102 - Tributada pelo Simples Nacional sem permissão de crédito",
                "103 - Isenção do ICMS no Simples Nacional",
                "300 - Imune",
                "400 - Não tributada pelo Simples Nacional",
                "500 - ICMS cobrado anteriormente por substituição tributária",
                "900 - Outros"
            })
            {
                // The code is the first three characters of each entry, for example "300 - Imune"
                // gives "300"; this relies on every entry starting with a three-digit code.
                tabela.Rows.Add(item.Substring(0, 3), item);
            }

            return tabela;
        }

        /// <summary>
        /// For every column whose binding path has a help text, creates header and cell styles
        /// based on the grid's current ColumnHeaderStyle and CellStyle. Existing look is kept and
        /// only tooltip setters are added. Columns with no binding path get an empty key and are
        /// skipped.
        /// </summary>
        private static void AplicarAjudaNasColunas(
            DataGrid grid,
            IReadOnlyDictionary<string, string> ajudas)
        {
            foreach (DataGridColumn coluna in grid.Columns)
            {
                string propriedade = ObterBindingPath(coluna);
                if (!ajudas.TryGetValue(propriedade, out string? ajuda))
                    continue;

                var estiloCabecalho = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), grid.ColumnHeaderStyle);
                estiloCabecalho.Setters.Add(new Setter(ToolTipService.ToolTipProperty, ajuda));
                estiloCabecalho.Setters.Add(new Setter(ToolTipService.InitialShowDelayProperty, 350));
                estiloCabecalho.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 12000));
                coluna.HeaderStyle = estiloCabecalho;

                var estiloCelula = new Style(typeof(DataGridCell), grid.CellStyle);
                estiloCelula.Setters.Add(new Setter(ToolTipService.ToolTipProperty, ajuda));
                estiloCelula.Setters.Add(new Setter(ToolTipService.InitialShowDelayProperty, 500));
                estiloCelula.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 12000));
                coluna.CellStyle = estiloCelula;
            }
        }

        /// <summary>
        /// Only a confirmed dialog shows the path and reads the file; cancelling leaves whatever
        /// note is currently loaded untouched.
        /// </summary>
        private void Abrir_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog
            {
                Filter = "Arquivos XML (*.xml)|*.xml",
                Title = "Selecione o arquivo XML da Nota Fiscal"
            };

            if (openFile.ShowDialog() == true)
            {
                txtArquivo.Text = openFile.FileName;
                LerXml(openFile.FileName);
            }
        }

        /// <summary>
        /// Fetches the XML from SEFAZ by access key. The service calls run through Task.Run so the
        /// window stays responsive, and each await resumes on the UI thread before labels are
        /// touched. There are three outcomes: full XML available, which is read like a chosen file;
        /// only a summary, which offers the Ciência da Operação event and a second query; or no
        /// document, which shows the return code.
        /// </summary>
        private async void BuscarChave_Click(object sender, RoutedEventArgs e)
        {
            // Keeps digits only and writes them back, so a key pasted with spaces or dots, such as
            // "3519 0412 …", shows up as a plain digit string before the length check.
            string chave = new string((txtChaveConsulta.Text ?? string.Empty)
                .Where(char.IsDigit).ToArray());
            txtChaveConsulta.Text = chave;

            if (chave.Length != 44)
            {
                MensagemBox.Show(
                    "Informe os 44 números da chave de acesso da NF-e.",
                    "Chave inválida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtChaveConsulta.Focus();
                txtChaveConsulta.SelectAll();
                return;
            }

            // Both load buttons are disabled so a file load cannot start while a lookup is
            // running; the finally block turns them back on on every path.
            Abrir.IsEnabled = false;
            btnBuscarChave.IsEnabled = false;
            lblStatus.Text = "Consultando a chave na SEFAZ...";
            lblStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(255, 208, 120));

            try
            {
                // When the service reports the XML as available, the downloaded file goes through
                // LerXml exactly like a file chosen in the dialog, including the key and duplicate
                // checks.
                var resultado = await Task.Run(() => NfeDistribuicaoService.ConsultarPorChave(chave));
                if (resultado.XmlDisponivel)
                {
                    txtArquivo.Text = resultado.CaminhoXml;
                    LerXml(resultado.CaminhoXml);
                    ExibirDestinatarioNota(resultado);
                    return;
                }

                // A summary without the full XML needs a fiscal event sent to SEFAZ, so the user
                // is asked before anything is registered.
                if (resultado.PossuiResumo)
                {
                    var resposta = MensagemBox.Show(
                        "A SEFAZ localizou a NF-e, mas ainda disponibilizou somente o resumo.\n\n" +
                        "Para liberar o XML completo, é necessário registrar o evento fiscal CIÊNCIA DA OPERAÇÃO. " +
                        "Esse evento informa que a empresa tomou conhecimento da emissão, mas não confirma definitivamente a compra.\n\n" +
                        "Deseja registrar a Ciência da Operação agora?",
                        "XML aguardando manifestação",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (resposta != MessageBoxResult.Yes)
                    {
                        lblStatus.Text = "Consulta concluída. O XML aguarda Ciência da Operação.";
                        return;
                    }

                    lblStatus.Text = "Registrando Ciência da Operação na SEFAZ...";
                    // After registering the event, the code waits a fixed 1500 ms and queries once
                    // more; if the XML is still not released, it only tells the user to try again
                    // later.
                    await Task.Run(() => NfeDistribuicaoService.RegistrarCienciaDaOperacao(
                        chave, resultado.AmbienteProducao));

                    lblStatus.Text = "Ciência registrada. Solicitando o XML completo...";
                    await Task.Delay(1500);

                    resultado = await Task.Run(() => NfeDistribuicaoService.ConsultarPorChave(chave));
                    if (resultado.XmlDisponivel)
                    {
                        txtArquivo.Text = resultado.CaminhoXml;
                        LerXml(resultado.CaminhoXml);
                        ExibirDestinatarioNota(resultado);
                        return;
                    }

                    MensagemBox.Show(
                        "A Ciência da Operação foi registrada, mas a SEFAZ ainda não liberou o XML completo.\n\n" +
                        "Aguarde alguns minutos e clique novamente em Buscar pela chave. Nenhuma nova manifestação será necessária.",
                        "XML em processamento",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    lblStatus.Text = "Ciência registrada. Aguardando a SEFAZ disponibilizar o XML.";
                    return;
                }

                // Shows which company, CNPJ and environment were queried, with the SEFAZ status
                // code and reason, so the user can spot a wrong certificate or environment.
                MensagemBox.Show(
                    "A SEFAZ não disponibilizou documentos para esta chave.\n\n" +
                    $"Consulta realizada para: {resultado.EmpresaConsultada} — CNPJ {resultado.CnpjConsultado}\n" +
                    $"Ambiente consultado: {resultado.AmbienteDescricao}\n" +
                    $"Retorno {resultado.CodigoStatus}: {resultado.Motivo}\n\n" +
                    "Confira se a NF-e foi emitida para o CNPJ configurado e se o ambiente fiscal está correto.",
                    "NF-e não localizada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                lblStatus.Text = $"Consulta concluída sem XML ({resultado.CodigoStatus}).";
            }
            catch (Exception ex)
            {
                // The exception is logged first, so it is recorded even if showing the message
                // fails.
                ErroTecnicoService.Registrar("FrmImportarXml.BuscarChave", ex);

                // Certificate problems are recognised only by this text in the exception message,
                // compared case-insensitively; every other error gets the generic message with its
                // detail.
                if (ex.Message.Contains("Certificado digital válido", StringComparison.OrdinalIgnoreCase))
                {
                    MensagemBox.Show(
                        ex.Message + "\n\nA consulta pela chave exige o certificado da mesma empresa destinatária da NF-e. Certificados de outros CNPJs não podem ser utilizados.",
                        "Certificado digital necessário",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                else
                {
                    MensagemBox.Show(
                        "Não foi possível consultar a NF-e pela chave.\n\nDetalhe: " + ex.Message,
                        "Consulta de NF-e",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                lblStatus.Text = "Não foi possível consultar a NF-e pela chave.";
                lblStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 140, 140));
            }
            finally
            {
                Abrir.IsEnabled = true;
                btnBuscarChave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows who the downloaded NF-e was addressed to, and does nothing when the service
        /// returned no recipient name; the document line is added only when a CNPJ/CPF came back.
        /// </summary>
        private static void ExibirDestinatarioNota(ConsultaNfePorChaveResultado resultado)
        {
            if (string.IsNullOrWhiteSpace(resultado.DestinatarioNome))
                return;

            string documento = string.IsNullOrWhiteSpace(resultado.DestinatarioDocumento)
                ? string.Empty
                : "\nCNPJ/CPF: " + resultado.DestinatarioDocumento;

            MensagemBox.Show(
                "NF-e localizada e baixada.\n\nDestinatário: " + resultado.DestinatarioNome + documento +
                "\nAmbiente: " + resultado.AmbienteDescricao,
                "Destinatário da NF-e",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Opens the list of imported notes as a modal window centred on this one.
        /// </summary>
        private void ConsultarNotas_Click(object sender, RoutedEventArgs e)
        {
            var janela = new FrmConsultarNotas
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            janela.ShowDialog();
        }

        /// <summary>
        /// Parses an NF-e file into the window state. All previous note data is cleared first, so a
        /// rejected file leaves nothing behind. The order is key, duplicate check, supplier, items,
        /// total, installments, labels and database analysis. Any exception, including an invalid
        /// lot quantity, ends in an error message and ResetarTela.
        /// </summary>
        private void LerXml(string caminho)
        {
            try
            {
                listaProdutos.Clear();
                listaContasPagarXml.Clear();
                valorTotalNota = 0;
                chaveAcessoNota = "";
                numeroNota = "";
                nomeFornecedorNota = "";
                cnpjFornecedorNota = "";
                LimparDadosComplementaresFornecedor();

                XDocument doc = XDocument.Load(caminho);
                // Every element lookup is qualified with the NF-e namespace; an XML without it
                // finds no elements and is rejected by the key or no-items checks.
                XNamespace ns = "http://www.portalfiscal.inf.br/nfe";

                // The key comes from the authorisation protocol when present, otherwise from the
                // infNFe Id attribute, and only digits are kept.
                chaveAcessoNota = ExtrairChaveAcesso(doc, ns);
                var ide = doc.Descendants(ns + "ide").FirstOrDefault();
                numeroNota = ide?.Element(ns + "nNF")?.Value ?? "0";

                // Only a 44-digit key is accepted, because the key is what prevents the same note
                // from entering stock and payables twice.
                if (!ChaveAcessoValida(chaveAcessoNota))
                {
                    MensagemBox.Show(
                        "Não foi possível identificar a chave de acesso da NFe neste XML.\n\n" +
                        "A importação foi bloqueada para evitar duplicidade de estoque e financeiro.",
                        "XML inválido",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    ResetarTela();
                    return;
                }

                // Checked against notas_entrada before any parsing of items; NotaJaImportada also
                // returns true when the check itself fails, so a database error blocks the file
                // too.
                if (NotaJaImportada(chaveAcessoNota))
                {
                    MensagemBox.Show(
                        "ATENÇÃO: Esta nota fiscal JÁ FOI IMPORTADA anteriormente!\n" +
                        "Ação bloqueada para evitar duplicidade financeira e de estoque.",
                        "Nota Duplicada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    ResetarTela();
                    return;
                }

                // Supplier data comes from the first emit element; CNPJ is preferred and CPF is
                // the fallback, and missing tags become empty strings.
                var Emitente = doc.Descendants(ns + "emit").FirstOrDefault();
                if (Emitente != null)
                {
                    cnpjFornecedorNota = Emitente.Element(ns + "CNPJ")?.Value ?? Emitente.Element(ns + "CPF")?.Value ?? "";
                    nomeFornecedorNota = Emitente.Element(ns + "xNome")?.Value ?? "";
                    ieFornecedorNota = Emitente.Element(ns + "IE")?.Value ?? "";

                    var enderecoEmitente = Emitente.Element(ns + "enderEmit");
                    if (enderecoEmitente != null)
                    {
                        telefoneFornecedorNota = enderecoEmitente.Element(ns + "fone")?.Value ?? "";
                        cepFornecedorNota = enderecoEmitente.Element(ns + "CEP")?.Value ?? "";
                        enderecoFornecedorNota = enderecoEmitente.Element(ns + "xLgr")?.Value ?? "";
                        numeroEnderecoFornecedorNota = enderecoEmitente.Element(ns + "nro")?.Value ?? "";
                        bairroFornecedorNota = enderecoEmitente.Element(ns + "xBairro")?.Value ?? "";
                        cidadeFornecedorNota = enderecoEmitente.Element(ns + "xMun")?.Value ?? "";
                        ufFornecedorNota = enderecoEmitente.Element(ns + "UF")?.Value ?? "";
                    }
                }

                // Each det with a prod child becomes one ProdutoXml; det elements without prod are
                // skipped and add nothing to the running total.
                var itens = doc.Descendants(ns + "det");
                foreach (var item in itens)
                {
                    var prod = item.Element(ns + "prod");
                    if (prod != null)
                    {
                        // CFOP and CSOSN start empty because the sale codes come later from the
                        // registered product or from the new-product defaults. Unidade may be
                        // edited in the grid, while UnidadeXmlOriginal keeps the supplier's unit
                        // for comparison and consolidation.
                        var novoProduto = new ProdutoXml
                        {
                            Codigo = prod.Element(ns + "cProd")?.Value ?? "",
                            EAN = NormalizarEan(prod.Element(ns + "cEAN")?.Value),
                            Descricao = prod.Element(ns + "xProd")?.Value ?? "",
                            NCM = prod.Element(ns + "NCM")?.Value ?? "",
                            CEST = NormalizarCestProduto(prod.Element(ns + "CEST")?.Value),
                            CFOP = string.Empty,
                            CSOSN = string.Empty,
                            Unidade = prod.Element(ns + "uCom")?.Value ?? "",
                            UnidadeXmlOriginal = prod.Element(ns + "uCom")?.Value ?? ""
                        };

                        // Algumas NFe trazem GTIN válido em cEANTrib quando cEAN vem como "SEM GTIN".
                        if (string.IsNullOrWhiteSpace(novoProduto.EAN))
                            novoProduto.EAN = NormalizarEan(prod.Element(ns + "cEANTrib")?.Value);

                        // Alguns XMLs trazem um ou vários grupos de rastreabilidade no próprio item.
                        var rastro = prod.Elements(ns + "rastro").FirstOrDefault();
                        // Each rastro group becomes a LotesXml entry used later by
                        // CriarEntradaCompra to split the stock entry. A missing or non-positive
                        // qLote throws, which the outer catch turns into a reset, and an
                        // unparseable dVal gives a lot with no validity.
                        foreach (var itemRastro in prod.Elements(ns + "rastro"))
                        {
                            // Parsed with the invariant culture, so the XML's dot is the decimal
                            // separator.
                            if (!decimal.TryParse(itemRastro.Element(ns + "qLote")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal quantidadeLote) || quantidadeLote <= 0)
                                throw new InvalidOperationException("Quantidade de lote inválida no XML de " + novoProduto.Descricao + ".");

                            DateTime? validadeLote = DateTime.TryParse(itemRastro.Element(ns + "dVal")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime validade) ? (DateTime?)validade.Date : null;
                            novoProduto.LotesXml.Add(new ParcelaLote(itemRastro.Element(ns + "nLote")?.Value ?? "", validadeLote, quantidadeLote));
                        }

                        // The first rastro also fills the item's single Lote and Validade, which
                        // are the values shown in the grid and written to the product.
                        if (rastro != null)
                        {
                            novoProduto.Lote = rastro.Element(ns + "nLote")?.Value ?? "";

                            if (DateTime.TryParse(rastro.Element(ns + "dVal")?.Value,
                                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime validade))
                                novoProduto.Validade = validade.Date;
                        }

                        // <qCom> = quantidade da embalagem comprada (saca, caixa etc).
                        if (decimal.TryParse(prod.Element(ns + "qCom")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal qtd))
                        {
                            // Both start as qCom. Quantidade later becomes the converted stock
                            // entry, while QuantidadeXmlOriginal keeps the purchased package count
                            // for conversion, consolidation and lot proportions; if qCom does not
                            // parse, both keep their defaults.
                            novoProduto.Quantidade = qtd;
                            novoProduto.QuantidadeXmlOriginal = qtd;
                        }

                        // <vUnCom> = valor da embalagem completa informado pelo fornecedor.
                        // O custo unitário é derivado depois de QTD/EMB confirmada pelo usuário.
                        if (decimal.TryParse(prod.Element(ns + "vUnCom")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal unit))
                        {
                            // ValorUnitario and CustoEmbalagem both start as the package price;
                            // they only diverge once QTD/EMB or a cost is edited in the grid.
                            novoProduto.ValorUnitario = unit;
                            novoProduto.CustoEmbalagem = unit;
                        }

                        // Repeated items are merged, but the running total below is still added
                        // for every det, so a merged line contributes both of its parts; two units
                        // at 10.00 add 20.00.
                        AdicionarOuConsolidarProduto(listaProdutos, novoProduto);
                        valorTotalNota += (novoProduto.Quantidade * novoProduto.ValorUnitario);
                    }
                }

                // A file with det elements but no usable prod ends here and leaves the screen
                // empty.
                if (listaProdutos.Count == 0)
                {
                    MensagemBox.Show("Nenhum produto foi encontrado neste XML.", "XML sem itens", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ResetarTela();
                    return;
                }

                // vNF replaces the item sum when it is positive, and the installments are built
                // from that final total, including the single fallback installment.
                valorTotalNota = ObterValorTotalNota(doc, ns, valorTotalNota);
                listaContasPagarXml = LerParcelasContasPagar(doc, ns, valorTotalNota);

                lblFornecedor.Text = nomeFornecedorNota;
                lblNumeroNota.Text = numeroNota;
                lblTotalNota.Text = valorTotalNota.ToString("C2");
                AtualizarGridContasPagarXml();

                // The analysis may fail without aborting the read; Confirm is still enabled
                // because Confirmar_Click resolves every link again against the database.
                bool conferenciaRealizada = AnalisarProdutosNoBanco();

                lblStatus.Text = conferenciaRealizada
                    ? "XML lido com sucesso. Revise custos, estoque e preço sugerido antes de confirmar."
                    : "XML lido, mas não foi possível consultar o cadastro agora. A conferência será refeita ao confirmar.";
                lblStatus.Foreground = conferenciaRealizada
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(72, 215, 176))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 180, 92));
                Confirmar.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmImportarXml.LerXml", ex, "ler o arquivo XML", "Leitura do XML");
                ResetarTela();
            }
        }

        /// <summary>
        /// Cents-style money input. Separators and the currency sign are stripped, leading zeros
        /// dropped, the digits padded to at least three and divided by 100. Typing 1, 2, 3, 4 shows
        /// 12.34 in the current culture's format, and a single 5 shows 0.05. The handler is
        /// detached while Text is rewritten so it does not fire on its own change.
        /// </summary>
        private void FormatarMoeda_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox? txt = sender as TextBox;
            if (txt == null) return;
            txt.TextChanged -= FormatarMoeda_TextChanged;
            try
            {
                string apenasNumeros = txt.Text.Replace(",", "").Replace(".", "").Replace("R$", "").Trim();
                apenasNumeros = apenasNumeros.TrimStart('0');
                if (string.IsNullOrEmpty(apenasNumeros)) apenasNumeros = "0";
                apenasNumeros = apenasNumeros.PadLeft(3, '0');
                double valorDouble = Convert.ToDouble(apenasNumeros) / 100;
                txt.Text = valorDouble.ToString("N2");
                txt.SelectionStart = txt.Text.Length;
            }
            catch { }
            // Reattached after the try, so a swallowed conversion error leaves the handler active
            // and the text as typed.
            txt.TextChanged += FormatarMoeda_TextChanged;
        }

        /// <summary>
        /// Import happens in two phases. Phase one, with the connection but no transaction, decides
        /// for each item whether it links to an existing product or becomes a new one, possibly
        /// asking the user; cancelling there writes nothing. Phase two validates installments
        /// against the database and writes everything in one transaction. Post-commit work is done
        /// last.
        /// </summary>
        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            // Pending grid edits are committed first so the lists hold what the user sees; a cell
            // failing validation stops the import here.
            if (!ConfirmarEdicaoPendente(gridProdutos) ||
                !ConfirmarEdicaoPendente(gridContasPagarXml))
            {
                MensagemBox.Show(
                    "Existe uma célula com valor inválido ou que ainda não pode ser confirmada. Corrija o campo destacado antes de importar.",
                    "Edicao pendente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (listaProdutos.Count == 0) return;

            // The file must still exist because its full text is stored in notas_entrada and the
            // file is copied after commit.
            if (!System.IO.File.Exists(txtArquivo.Text))
            {
                MensagemBox.Show("Selecione novamente o arquivo XML antes de confirmar.", "Arquivo não encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ChaveAcessoValida(chaveAcessoNota))
            {
                MensagemBox.Show("A chave de acesso da NFe está inválida. Leia o XML novamente antes de confirmar.", "XML inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // EAN and unit are normalised before validation so blank-looking values, such as "SEM
            // GTIN" or a unit of spaces, are judged after cleaning.
            foreach (var p in listaProdutos)
            {
                p.EAN = NormalizarEan(p.EAN);
                p.Unidade = EstoqueImportacaoXmlService.NormalizarUnidade(p.Unidade);
            }

            // Blocks items without description or unit, with zero or negative entry quantity or
            // QTD/EMB, or with a negative unit cost; a cost of zero is accepted.
            if (listaProdutos.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.Descricao) ||
                string.IsNullOrWhiteSpace(p.Unidade) || p.Quantidade <= 0 ||
                p.QuantidadeEmbalagem <= 0 || p.ValorUnitario < 0) is not null)
            {
                MensagemBox.Show("Existe item sem descrição/unidade, com quantidade ou QTD/EMB zerada/negativa, ou com custo inválido. Corrija a grade antes de importar.", "Itens inválidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Checked again because another import of the same key may have completed since the
            // file was read.
            if (NotaJaImportada(chaveAcessoNota))
            {
                MensagemBox.Show("Esta nota fiscal JÁ FOI IMPORTADA! Bloqueio de segurança ativado.", "Bloqueio", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Grid-only checks: identification, due date, value and duplicates among the selected
            // installments; the database duplicate check needs the supplier id and runs later
            // inside the transaction.
            string erroContasPagar = ValidarParcelasContasPagarXml();
            if (!string.IsNullOrWhiteSpace(erroContasPagar))
            {
                AtualizarGridContasPagarXml();
                MensagemBox.Show(erroContasPagar, "Conferência do Contas a Pagar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                con.AbrirConexao();
                // If the connection did not open, the method returns without a message; the
                // finally below still closes it.
                if (con.con.State != ConnectionState.Open) return;

                foreach (var item in listaProdutos)
                {
                    // Every link decision is reset so each confirm resolves from scratch, but the
                    // user's choice about updating the sale price is saved first and restored.
                    bool precoSugeridoEditado = item.AtualizarPrecoVenda;
                    item.IdLocalVinculado = 0;
                    item.CadastrarComoNovo = false;
                    item.AtualizarDescricaoPeloXml = false;
                    item.AtualizarCodigoBarrasPeloXml = false;
                    item.ForcarVinculoManual = false;
                    item.AtualizarPrecoVenda = precoSugeridoEditado;

                    // The XML's own barcode, or empty when the current EAN was generated
                    // internally by an earlier confirm attempt, so a generated code is not used to
                    // match products.
                    string ean = ObterEanOriginalXml(item);

                    // 0. Memória do código do fornecedor; depois código de barras ou nome exato
                    bool resolvido = ResolverVinculoPorCodigoOuNome(item, ean, con.con, out bool cancelarImportacao);
                    // Cancelling in any dialog returns at once; the finally block closes the
                    // connection and nothing has been written yet.
                    if (cancelarImportacao)
                        return;

                    // 1. Busca por nome parecido; o usuário decide entre vincular, criar novo ou cancelar.
                    if (!resolvido && !item.ForcarVinculoManual)
                    {
                        // The similar-name search is skipped when the user chose the selection
                        // screen in the previous step, which sets ForcarVinculoManual.
                        resolvido = ResolverVinculoPorNomeParecido(item, ean, con.con, out cancelarImportacao);
                        if (cancelarImportacao)
                            return;
                    }

                    // 2. Se nada foi encontrado, o usuário escolhe na tela de vinculação.
                    if (!resolvido)
                    {
                        // Last resort: the user links manually or chooses a new product. Closing
                        // the screen without choosing cancels the whole import.
                        var telaEscolha = new FrmVincularProduto(item.Descricao, ObterEanOriginalXml(item));
                        telaEscolha.Owner = this;
                        telaEscolha.ShowDialog();

                        if (telaEscolha.Cancelou)
                        {
                            MensagemBox.Show("Importação Cancelada! Você fechou a tela de vinculação sem tomar uma decisão.", "Cancelado", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        if (telaEscolha.CriarNovo)
                        {
                            item.CadastrarComoNovo = true;
                            // Produto novo entra com preço sugerido; o operador pode desmarcar depois.
                            item.AtualizarPrecoVenda = true;
                        }
                        else
                        {
                            item.IdLocalVinculado = telaEscolha.IdSelecionado;
                            item.AtualizarCodigoBarrasPeloXml = telaEscolha.AtualizarCodigoBarras;
                            item.AtualizarDescricaoPeloXml = telaEscolha.AtualizarDescricao;
                        }
                    }

                    // Reloads stock, cost, price and status for the chosen product without a
                    // transaction; passing true keeps a suggested price the user already typed.
                    CarregarAnaliseProduto(item, con.con, null, true);
                }

                // New items still without a local code get a generated internal one before the
                // grid is refreshed, so the confirmation summary can count them.
                GerarCodigosInternosParaProdutosNovos(con.con);
                AtualizarGridProdutos();
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmImportarXml.ChecarProdutos", ex, "conferir os produtos da nota", "Conferencia dos Produtos");
                return;
            }
            finally
            {
                con.FecharConexao();
            }

            // After phase one, every item should be linked or marked new; any item left without a
            // destination stops the import before writing.
            var itemSemDestino = listaProdutos.FirstOrDefault(p => p.IdLocalVinculado <= 0 && !p.CadastrarComoNovo);
            if (itemSemDestino is not null)
            {
                MensagemBox.Show("O item abaixo ficou sem vínculo e não foi marcado como novo:\n\n" + itemSemDestino.Descricao, "Produto sem destino", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Summary of links, new items, generated codes, cost changes and payables; No returns
            // to the grid with the link decisions kept on each item.
            if (MensagemBox.Show(MontarMensagemConferenciaImportacao(), "Conferência da Importação", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // Asks about linked items whose stock will stay negative; answering No returns without
            // writing.
            if (!ConfirmarEstoquesQuePermaneceraoNegativos())
                return;

            // Schema checks and column additions run before BeginTransaction, since MySQL commits
            // implicitly around DDL statements; only the note's data writes happen inside the
            // transaction.
            MySqlTransaction? trans = null;
            try
            {
                con.AbrirConexao();
                if (con.con.State != ConnectionState.Open) return;
                GarantirColunaXmlDocumento();
                GarantirColunasContasPagarXml();
                DatabaseMigrationService.GarantirEstruturaBase(con.con);
                // Throws when a required table is missing or not InnoDB; the catch below shows it,
                // and no transaction exists yet at that point.
                GarantirTabelasTransacionaisImportacao();
                trans = con.con.BeginTransaction();

                // The supplier is found or created inside the transaction, so a rollback also
                // removes a supplier created for this note.
                int idFornecedor = VerificarFornecedor(cnpjFornecedorNota, nomeFornecedorNota, trans);
                // The duplicate check for contas_pagar needs the supplier id, so it runs here and
                // rolls back before anything else is written.
                string erroContasPagarTransacao = ValidarParcelasContasPagarXml(idFornecedor, trans);
                if (!string.IsNullOrWhiteSpace(erroContasPagarTransacao))
                {
                    trans.Rollback();
                    MensagemBox.Show(erroContasPagarTransacao, "Contas a pagar duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    AtualizarGridContasPagarXml();
                    return;
                }
                string xmlConteudo = System.IO.File.ReadAllText(txtArquivo.Text);
                // Two statements in one command: ExecuteScalar returns the id generated by the
                // INSERT through the following SELECT LAST_INSERT_ID().
                string sqlX = @"INSERT INTO notas_entrada (numero_nota, chave_acesso, fornecedor_id, valor_total, xml_documento) 
                                   VALUES (@num, @chave, @idForn, @total, @xml);
                                   SELECT LAST_INSERT_ID();";

                int idNotaEntrada;
                using (MySqlCommand cmdX = new MySqlCommand(sqlX, con.con, trans))
                {
                    cmdX.Parameters.AddWithValue("@num", numeroNota);
                    cmdX.Parameters.AddWithValue("@chave", chaveAcessoNota);
                    cmdX.Parameters.AddWithValue("@idForn", idFornecedor);
                    cmdX.Parameters.AddWithValue("@total", valorTotalNota);
                    cmdX.Parameters.AddWithValue("@xml", xmlConteudo);
                    idNotaEntrada = Convert.ToInt32(cmdX.ExecuteScalar());
                }

                // Only installments marked Lancar are written; InserirContaPagar skips
                // non-positive values as a second guard.
                foreach (var prova in listaContasPagarXml.Where(p => p.Lancar))
                    InserirContaPagar(idFornecedor, prova, idNotaEntrada, trans);

                // Linked items update the product and post a stock movement. New items first
                // check, with a locking read, that their code is still free, then insert. The
                // supplier-code memory is recorded afterwards, because InserirProdutoNovo only
                // sets IdLocalVinculado to the new id when it inserts.
                foreach (var item in listaProdutos)
                {
                    string codigoBarrasParaCadastro = ObterCodigoBarrasLocal(item);

                    if (item.IdLocalVinculado > 0)
                    {
                        AtualizarProdutoVinculado(item, codigoBarrasParaCadastro, idFornecedor, item.IdLocalVinculado, con.con, trans);
                    }
                    else if (item.CadastrarComoNovo)
                    {
                        // A product already holding this code, for example two new lines of the
                        // note with the same code, aborts the whole import by throwing, which
                        // rolls everything back.
                        int existenteNoBanco = BuscarProdutoExistenteParaCadastroNovo(codigoBarrasParaCadastro, con.con, trans);
                        if (existenteNoBanco > 0)
                        {
                            throw new InvalidOperationException(
                                $"O código de '{item.Descricao}' já pertence ao produto #{existenteNoBanco}. " +
                                "A importação não foi gravada. Confira a vinculação ou os itens repetidos da nota antes de confirmar novamente.");
                        }

                        InserirProdutoNovo(item, codigoBarrasParaCadastro, idFornecedor, con.con, trans);
                    }

                    ProdutoFornecedorService.Vincular(
                        con.con, trans, item.IdLocalVinculado, idFornecedor, item.Codigo, item.ValorUnitario);
                }

                // Commit comes first; everything after it runs outside the transaction and does
                // not undo the import. The XML copy swallows its errors and the cloud feed runs in
                // the background.
                trans.Commit();
                SalvarCopiaXml();

                // Only barcodes that came from the supplier are offered to the cloud catalogue;
                // AlimentarNuvemSilenciosamente filters them further.
                foreach (ProdutoXml item in listaProdutos)
                    if (!item.CodigoBarrasGeradoAutomaticamente)
                        AlimentarNuvemSilenciosamente(item.EAN, item.Descricao, item.NCM, item.CEST);

                DashboardAtualizacaoService.SolicitarAtualizacao();
                AtualizarTelasEstoqueAbertas();

                MensagemBox.Show("Importação concluída com Sucesso!\n\n• Estoque Atualizado\n• Contas a Pagar Lançado\n• Catálogo Nuvem Alimentado", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                // Clearing the screen also means Window_Closing will not warn about an unsaved
                // note.
                ResetarTela();
            }
            catch (Exception ex)
            {
                // Rollback has its own try because it can fail on a broken connection; swallowing
                // it keeps the original error as the one shown.
                try { trans?.Rollback(); } catch { }
                MensagemErroService.Mostrar("FrmImportarXml.Confirmar", ex, "gravar a importacao da nota", "Importacao nao concluida");
            }
            finally
            {
                // The transaction is disposed and the connection closed on every path, including
                // the early returns inside the try.
                trans?.Dispose();
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Refuses to import unless all nine tables exist in the current schema and all use InnoDB,
        /// the engine that supports the transaction used for the write. The array and the SQL IN
        /// list name the same tables and must be changed together.
        /// </summary>
        private void GarantirTabelasTransacionaisImportacao()
        {
            string[] tabelasObrigatorias =
            {
                "fornecedores", "notas_entrada", "contas_pagar", "produtos", "estoque_movimentos",
                "produto_fornecedores", "produto_fornecedor_codigos", "estoque_lotes", "estoque_lote_movimentos"
            };

            const string SQL = @"
                SELECT TABLE_NAME, ENGINE
                FROM information_schema.TABLES
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME IN ('fornecedores', 'notas_entrada', 'contas_pagar',
                    'produtos', 'estoque_movimentos', 'produto_fornecedores',
                    'produto_fornecedor_codigos','estoque_lotes','estoque_lote_movimentos')";

            // Table names are compared case-insensitively; a NULL engine becomes empty text and is
            // reported as lacking transaction support.
            var tabelasEncontradas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new MySqlCommand(SQL, con.con))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                    tabelasEncontradas[reader.GetString("TABLE_NAME")] = reader.IsDBNull("ENGINE") ? string.Empty : reader.GetString("ENGINE");
            }

            // Missing tables are reported before engines, and both errors name every offending
            // table in one message.
            string[] ausentes = tabelasObrigatorias.Where(tabela => !tabelasEncontradas.ContainsKey(tabela)).ToArray();
            if (ausentes.Length > 0)
                throw new InvalidOperationException(
                    "Estrutura incompleta para importação segura. Tabelas ausentes: " + string.Join(", ", ausentes));

            string[] semTransacao = tabelasEncontradas
                .Where(item => !string.Equals(item.Value, "InnoDB", StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Key + " (" + item.Value + ")")
                .ToArray();

            if (semTransacao.Length > 0)
                throw new InvalidOperationException(
                    "Importação bloqueada para evitar gravação parcial. Tabelas sem proteção transacional: " + string.Join(", ", semTransacao));
        }

        /// <summary>
        /// Builds installments from the dup elements. A missing nDup becomes "i/n", so the second
        /// of three is "2/3". A missing or unreadable dVenc becomes today plus 30 days per
        /// position. A missing or non-positive vDup drops the entry. It reads numeroNota and
        /// nomeFornecedorNota, so it must run after the header is parsed.
        /// </summary>
        private List<ParcelaXml> LerParcelasContasPagar(XDocument doc, XNamespace ns, decimal totalNota)
        {
            var parcelas = new List<ParcelaXml>();
            var duplicatas = doc.Descendants(ns + "dup").ToList();

            if (duplicatas.Count > 0)
            {
                for (int i = 0; i < duplicatas.Count; i++)
                {
                    var dup = duplicatas[i];
                    string numeroParcela = dup.Element(ns + "nDup")?.Value?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(numeroParcela))
                        numeroParcela = (i + 1) + "/" + duplicatas.Count;

                    // For the second duplicate without a usable date, the fallback is today plus
                    // 60 days.
                    DateTime vencimento = TryParseDataNFe(dup.Element(ns + "dVenc")?.Value, out DateTime dVenc)
                        ? dVenc
                        : DateTime.Now.Date.AddDays(30 * (i + 1));

                    decimal valor = decimal.TryParse(dup.Element(ns + "vDup")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vDup)
                        ? vDup
                        : 0;

                    if (valor <= 0)
                        continue;

                    parcelas.Add(new ParcelaXml
                    {
                        Lancar = true,
                        CompraEstoque = true,
                        Parcela = numeroParcela,
                        DataVencimento = vencimento,
                        Valor = ArredondarMoeda(valor),
                        Descricao = "Compra NF " + numeroNota + " - " + nomeFornecedorNota,
                        StatusParcela = "XML",
                        StatusOriginal = "XML"
                    });
                }
            }

            // When no usable duplicate exists and the note has a positive total, a single "1/1"
            // installment for the whole total is due in 30 days; a zero total yields an empty
            // list.
            if (parcelas.Count == 0 && totalNota > 0)
            {
                parcelas.Add(new ParcelaXml
                {
                    Lancar = true,
                    CompraEstoque = true,
                    Parcela = "1/1",
                    DataVencimento = DateTime.Now.Date.AddDays(30),
                    Valor = ArredondarMoeda(totalNota),
                    Descricao = "Compra NF " + numeroNota + " - " + nomeFornecedorNota,
                    StatusParcela = "GERADA SEM DUPLICATA",
                    StatusOriginal = "GERADA SEM DUPLICATA"
                });
            }

            return parcelas;
        }

        /// <summary>
        /// Updates the summary and then resets ItemsSource to null and back, because a plain List
        /// raises no change notifications and the grid would otherwise keep showing stale rows.
        /// </summary>
        private void AtualizarGridContasPagarXml()
        {
            AtualizarResumoContasPagarXml();
            gridContasPagarXml.ItemsSource = null;
            gridContasPagarXml.ItemsSource = listaContasPagarXml;
            AjustarColunasDaGrid(gridContasPagarXml);
        }

        /// <summary>
        /// Sizing is queued at Background priority so it runs after the grid has generated its
        /// columns, including the fiscal combos and the Lançar column created at run time.
        /// </summary>
        private static void AjustarColunasDaGrid(DataGrid grid)
        {
            // Aplica o ajuste após a geração das colunas, incluindo a coluna Lançar
            // e os combos de CFOP/CSOSN criados em tempo de execução.
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.UpdateLayout();

                foreach (DataGridColumn coluna in grid.Columns)
                {
                    string bindingPath = ObterBindingPath(coluna);

                    // CFOP e CSOSN têm largura fixa para não ocuparem espaço
                    // que deve ser usado por Descrição e Lote.
                    if (string.Equals(bindingPath, "CFOP", StringComparison.Ordinal))
                    {
                        coluna.MinWidth = 70;
                        coluna.Width = new DataGridLength(70);
                        continue;
                    }

                    if (string.Equals(bindingPath, "CSOSN", StringComparison.Ordinal))
                    {
                        coluna.MinWidth = 65;
                        coluna.Width = new DataGridLength(65);
                        continue;
                    }

                    // The minimum width only grows, taking the larger of the current value and the
                    // name-based minimum, and the column then sizes to its cells.
                    coluna.MinWidth = Math.Max(
                        coluna.MinWidth,
                        ObterLarguraMinimaColuna(bindingPath,
                            coluna.Header?.ToString()));
                    coluna.Width = DataGridLength.SizeToCells;
                }

                grid.UpdateLayout();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns the binding path of a text, check box or combo column, and an empty string for
        /// columns without a plain Binding, such as template columns.
        /// </summary>
        private static string ObterBindingPath(DataGridColumn coluna)
        {
            if (coluna is DataGridBoundColumn boundColumn &&
                boundColumn.Binding is Binding binding)
                return binding.Path?.Path ?? string.Empty;

            if (coluna is DataGridComboBoxColumn comboColumn &&
                comboColumn.SelectedValueBinding is Binding comboBinding)
                return comboBinding.Path?.Path ?? string.Empty;

            return string.Empty;
        }

        /// <summary>
        /// Chooses a minimum width by searching the upper-cased path and header for keywords, with
        /// the first match winning. For the path AtualizarPrecoVenda, with a header matching no
        /// earlier test, ATUALIZAR is found before VENDA and gives 135 rather than 95;
        /// DataVencimento gives 110, and anything unmatched gives 65.
        /// </summary>
        private static double ObterLarguraMinimaColuna(
            string bindingPath,
            string? cabecalho)
        {
            string identificacao =
                (bindingPath + " " + cabecalho).ToUpperInvariant();

            if (identificacao.Contains("DESCRICAO") ||
                identificacao.Contains("DESCRIÇÃO"))
                return 260;

            if (identificacao.Contains("STATUS"))
                return 36;

            if (identificacao.Contains("EAN") ||
                identificacao.Contains("BARRAS"))
                return 115;

            if (identificacao.Contains("ATUALIZAR"))
                return 135;

            if (identificacao.Contains("VENCIMENTO") ||
                identificacao.Contains("VALIDADE"))
                return 110;

            if (identificacao.Contains("VALOR") ||
                identificacao.Contains("CUSTO") ||
                identificacao.Contains("VENDA") ||
                identificacao.Contains("TOTAL"))
                return 95;

            if (identificacao.Contains("QUANTIDADE") ||
                identificacao.Contains("QTD"))
                return 75;

            return 65;
        }

        /// <summary>
        /// Counts and sums only installments marked to be written. The difference is the selected
        /// total minus the note total: three of 33.33 against 100.00 give 99.99, a difference of
        /// -0.01, which still counts as matching within the 0.01 tolerance.
        /// </summary>
        private void AtualizarResumoContasPagarXml()
        {
            int marcadas = listaContasPagarXml.Count(p => p.Lancar);
            decimal total = listaContasPagarXml.Where(p => p.Lancar).Sum(p => p.Valor);
            decimal diferenca = total - valorTotalNota;
            lblContasPagarResumo.Text = marcadas == 0 ? "Nenhuma parcela marcada para lançar" : marcadas + " parcela(s) marcada(s) para lançar";
            lblTotalContasPagar.Text = "Total financeiro: " + total.ToString("C2") + " | Dif.: " + diferenca.ToString("C2");
            lblTotalContasPagar.Foreground = Math.Abs(diferenca) <= 0.01m
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 111, 16));
        }

        /// <summary>
        /// Returns an empty string when the installments can be written, or the message for the
        /// first problem, after marking that row. Statuses from a previous run that are blank or
        /// contain DUPLICADA, INVÁLIDA or EXISTE go back to StatusOriginal first. Without supplier
        /// and transaction only the grid is checked; with both, contas_pagar is checked too.
        /// </summary>
        private string ValidarParcelasContasPagarXml(
            int? idFornecedor = null,
            MySqlTransaction? transacao = null)
        {
            foreach (ParcelaXml parcela in listaContasPagarXml)
            {
                parcela.TemAlerta = false;
                if (string.IsNullOrWhiteSpace(parcela.StatusParcela) ||
                    parcela.StatusParcela.Contains("DUPLICADA") ||
                    parcela.StatusParcela.Contains("INVÁLIDA") ||
                    parcela.StatusParcela.Contains("EXISTE"))
                    parcela.StatusParcela = parcela.StatusOriginal;
            }

            // With nothing selected the note may be imported without any payable, so this is not
            // an error.
            var selecionadas = listaContasPagarXml.Where(p => p.Lancar).ToList();
            if (selecionadas.Count == 0)
                return "";

            foreach (var parcela in selecionadas)
            {
                if (string.IsNullOrWhiteSpace(parcela.Parcela))
                {
                    parcela.StatusParcela = "PARCELA INVÁLIDA";
                    parcela.TemAlerta = true;
                    return "Existe parcela do contas a pagar sem identificação. Informe a parcela antes de importar.";
                }

                if (parcela.DataVencimento == default(DateTime))
                {
                    parcela.StatusParcela = "VENCIMENTO INVÁLIDO";
                    parcela.TemAlerta = true;
                    return "A parcela " + parcela.Parcela + " está sem vencimento válido.";
                }

                if (parcela.Valor <= 0)
                {
                    parcela.StatusParcela = "VALOR INVÁLIDO";
                    parcela.TemAlerta = true;
                    return "A parcela " + parcela.Parcela + " está com valor inválido.";
                }

                // A blank description is not an error; it is filled in place with the standard
                // text.
                if (string.IsNullOrWhiteSpace(parcela.Descricao))
                    parcela.Descricao = "Compra NF " + numeroNota + " - " + nomeFornecedorNota;
            }

            // Installment identifiers are compared trimmed and upper-cased, so "1/3" and " 1/3 "
            // count as repeats.
            var repetidaGrade = selecionadas
                .GroupBy(p => NormalizarChaveParcela(p.Parcela))
                .FirstOrDefault(g => g.Count() > 1);

            if (repetidaGrade != null)
            {
                foreach (var repetido in repetidaGrade)
                {
                    repetido.StatusParcela = "DUPLICADA NA GRADE";
                    repetido.TemAlerta = true;
                }

                return "A parcela " + repetidaGrade.Key + " está repetida na grade do XML. Altere ou desmarque uma delas antes de importar.";
            }

            if (idFornecedor != null && transacao != null)
            {
                foreach (var parcela in selecionadas)
                {
                    if (ContaPagarJaExiste(idFornecedor.Value, parcela, transacao))
                    {
                        parcela.StatusParcela = "JÁ EXISTE NO BANCO";
                        parcela.TemAlerta = true;
                        return $"Já existe uma conta a pagar para a NF {numeroNota}, parcela {parcela.Parcela}, deste fornecedor.\n\nAltere a parcela, desmarque o lançamento financeiro ou confira o contas a pagar.";
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Looks for an open or paid payable of the same supplier, note number and normalised
        /// installment; canceled rows are ignored. It runs on the transaction so it also sees rows
        /// already written inside it.
        /// </summary>
        private bool ContaPagarJaExiste(int idFornecedor, ParcelaXml parcela, MySqlTransaction transacao)
        {
            const string SQL = @"
                SELECT COUNT(*)
                FROM contas_pagar
                WHERE fornecedor_id = @idForn
                  AND numero_nota = @nota
                  AND UPPER(TRIM(IFNULL(parcela, ''))) = @parcela
                  AND UPPER(IFNULL(status, '')) <> 'CANCELADO'";

            using var cmd = new MySqlCommand(SQL, con.con, transacao);
            cmd.Parameters.AddWithValue("@idForn", idFornecedor);
            cmd.Parameters.AddWithValue("@nota", numeroNota);
            cmd.Parameters.AddWithValue("@parcela", NormalizarChaveParcela(parcela.Parcela));
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        private static string NormalizarChaveParcela(string parcela)
        {
            return (parcela ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Pushes the edited value to the source explicitly; a validation error cancels the commit
        /// and keeps the cell in edit mode so the wrong value can be corrected.
        /// </summary>
        private void gridContasPagarXml_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            if (!AtualizarOrigemDaEdicao(e.EditingElement))
            {
                e.Cancel = true;
                return;
            }

            AtualizarResumoContasPagarXml();
        }

        private void gridContasPagarXml_CurrentCellChanged(object sender, EventArgs e)
        {
            AtualizarResumoContasPagarXml();
        }

        /// <summary>
        /// After the value reaches the item, the edited property is found from the column binding.
        /// Edits to the price-update flag or the suggested price mark the decision as manual, so
        /// RecalcularProdutoAposEdicao no longer derives the flag from the cost change.
        /// </summary>
        private void gridProdutos_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit ||
                e.Row.Item is not ProdutoXml item)
                return;

            if (!AtualizarOrigemDaEdicao(e.EditingElement))
            {
                e.Cancel = true;
                return;
            }

            // Combo columns are not DataGridBoundColumn, so a CFOP or CSOSN edit yields an empty
            // field name and only the general recalculation runs.
            string campoEditado = ObterCampoVinculado(e.Column);

            if (campoEditado == nameof(ProdutoXml.AtualizarPrecoVenda))
            {
                item.PrecoVendaAtualizacaoDefinidaManualmente = true;
            }
            else if (campoEditado == nameof(ProdutoXml.PrecoVendaSugerido))
            {
                // Editar o valor deve deixar clara a intenção do usuário de usá-lo.
                item.AtualizarPrecoVenda = true;
                item.PrecoVendaAtualizacaoDefinidaManualmente = true;
            }

            RecalcularProdutoAposEdicao(item, campoEditado);
            AtualizarResumoInteligente();
        }

        private void gridProdutos_CurrentCellChanged(object sender, EventArgs e)
        {
            AtualizarResumoInteligente();
        }

        private void gridProdutos_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ConfirmarComEnterSemMoverLinha(gridProdutos, e);
        }

        private void gridContasPagarXml_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ConfirmarComEnterSemMoverLinha(gridContasPagarXml, e);
        }

        /// <summary>
        /// Enter commits the cell and row, then puts selection and current cell back on the same
        /// item and column and marks the key handled, so the grid does not jump to the next row. If
        /// the commit fails, the key is swallowed and the invalid cell stays in edit mode.
        /// </summary>
        private static void ConfirmarComEnterSemMoverLinha(DataGrid grid, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Return)
                return;

            // Evita o salto automático de linha ao pressionar Enter durante edição.
            var itemAtual = grid.CurrentItem ?? grid.SelectedItem;
            var colunaAtual = grid.CurrentCell.Column;

            if (!ConfirmarEdicaoPendente(grid))
            {
                e.Handled = true;
                return;
            }

            if (itemAtual != null)
            {
                grid.SelectedItem = itemAtual;
                if (colunaAtual != null)
                {
                    grid.CurrentCell = new DataGridCellInfo(itemAtual, colunaAtual);
                    grid.ScrollIntoView(itemAtual, colunaAtual);
                }
                else
                {
                    grid.ScrollIntoView(itemAtual);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// A single click on any check box column toggles AtualizarPrecoVenda directly, without
        /// entering edit mode first, and records it as a manual choice.
        /// </summary>
        private void gridProdutos_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            var celula = ObterCelulaCheckBox(e.OriginalSource as DependencyObject);
            if (celula?.Column is not DataGridCheckBoxColumn ||
                celula.DataContext is not ProdutoXml item)
                return;

            if (!ConfirmarEdicaoPendente(gridProdutos))
            {
                e.Handled = true;
                return;
            }

            item.AtualizarPrecoVenda = !item.AtualizarPrecoVenda;
            item.PrecoVendaAtualizacaoDefinidaManualmente = true;
            gridProdutos.SelectedItem = item;
            gridProdutos.CurrentCell = new DataGridCellInfo(item, celula.Column);
            AtualizarResumoInteligente();
            e.Handled = true;
        }

        /// <summary>
        /// A single click on any check box column of the installments grid toggles Lancar directly
        /// and refreshes the financial summary.
        /// </summary>
        private void gridContasPagarXml_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            var celula = ObterCelulaCheckBox(e.OriginalSource as DependencyObject);
            if (celula?.Column is not DataGridCheckBoxColumn ||
                celula.DataContext is not ParcelaXml parcela)
                return;

            if (!ConfirmarEdicaoPendente(gridContasPagarXml))
            {
                e.Handled = true;
                return;
            }

            parcela.Lancar = !parcela.Lancar;
            gridContasPagarXml.SelectedItem = parcela;
            gridContasPagarXml.CurrentCell =
                new DataGridCellInfo(parcela, celula.Column);
            AtualizarResumoContasPagarXml();
            e.Handled = true;
        }

        /// <summary>
        /// Commits the cell, then the row; because of &amp;&amp;, the row is not committed when the
        /// cell commit fails, and false is returned.
        /// </summary>
        private static bool ConfirmarEdicaoPendente(DataGrid grid)
        {
            return grid.CommitEdit(DataGridEditingUnit.Cell, true) &&
                   grid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Finds the binding of the editing control by its type and pushes its value to the source.
        /// Combo boxes try SelectedValue, then SelectedItem, then Text. Unknown editors push
        /// nothing, but their validation state is still checked; false means the element has a
        /// validation error.
        /// </summary>
        private static bool AtualizarOrigemDaEdicao(FrameworkElement elementoEdicao)
        {
            var bindingExpression = elementoEdicao switch
            {
                TextBox textBox =>
                    textBox.GetBindingExpression(TextBox.TextProperty),
                CheckBox checkBox =>
                    checkBox.GetBindingExpression(
                        System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty),
                ComboBox comboBox =>
                    comboBox.GetBindingExpression(
                        System.Windows.Controls.Primitives.Selector.SelectedValueProperty) ??
                    comboBox.GetBindingExpression(
                        System.Windows.Controls.Primitives.Selector.SelectedItemProperty) ??
                    comboBox.GetBindingExpression(ComboBox.TextProperty),
                DatePicker datePicker =>
                    datePicker.GetBindingExpression(
                        DatePicker.SelectedDateProperty),
                _ => null
            };

            bindingExpression?.UpdateSource();
            return !Validation.GetHasError(elementoEdicao);
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element to its DataGridCell; clicks outside
        /// any cell, such as on a header, return null.
        /// </summary>
        private static DataGridCell? ObterCelulaCheckBox(
            DependencyObject? elemento)
        {
            while (elemento != null)
            {
                if (elemento is DataGridCell cell)
                    return cell;

                elemento = System.Windows.Media.VisualTreeHelper
                    .GetParent(elemento);
            }

            return null;
        }

        /// <summary>
        /// Returns the path of a bound column, or an empty string for combo and template columns.
        /// </summary>
        private static string ObterCampoVinculado(DataGridColumn coluna)
        {
            if (coluna is not DataGridBoundColumn boundColumn ||
                boundColumn.Binding is not Binding binding ||
                binding.Path == null)
                return string.Empty;

            return binding.Path.Path;
        }

        /// <summary>
        /// Recomputes one item after an edit. A package-size or package-cost edit re-runs the
        /// conversion; a unit-cost edit rebuilds the package cost. Stock after entry, cost change,
        /// variation, margin, suggested price and status follow. For example, current cost 2.00,
        /// new cost 2.50 and current margin 50 give a 25.00% variation and a suggested price of
        /// 3.75.
        /// </summary>
        private void RecalcularProdutoAposEdicao(ProdutoXml item, string campoEditado)
        {
            if (campoEditado == nameof(ProdutoXml.EAN))
                item.CodigoBarrasGeradoAutomaticamente = false;

            // A zero or negative QTD/EMB is forced to 1, so the conversion and the package-cost
            // product always receive a positive package size.
            if (item.QuantidadeEmbalagem <= 0)
                item.QuantidadeEmbalagem = 1;

            // Conversão da embalagem: custo unitario = valor da embalagem / QTD/EMB.
            if (campoEditado == nameof(ProdutoXml.QuantidadeEmbalagem) ||
                campoEditado == nameof(ProdutoXml.QuantidadeEmbalagemFormatada) ||
                campoEditado == nameof(ProdutoXml.CustoEmbalagem))
            {
                // The conversion starts from the original XML quantity rather than the current
                // Quantidade, so repeated edits of QTD/EMB do not compound.
                ConversaoEmbalagemXml conversao = EstoqueImportacaoXmlService.CalcularConversaoEmbalagem(
                    item.QuantidadeXmlOriginal,
                    item.QuantidadeEmbalagem,
                    item.CustoEmbalagem);
                item.ValorUnitario = conversao.CustoUnitario;
                item.Quantidade = conversao.QuantidadeEntrada;
            }
            else if (campoEditado == nameof(ProdutoXml.ValorUnitario))
            {
                // Editing the unit cost rebuilds the package cost: 2.50 × 12 gives 30.00, rounded
                // to cents.
                item.CustoEmbalagem = ArredondarMoeda(item.ValorUnitario * item.QuantidadeEmbalagem);
            }

            // O usuário pode corrigir a leitura do saldo atual e manter a soma automática.
            if (campoEditado != nameof(ProdutoXml.EstoqueAposFormatado) &&
                !item.EstoqueAposEditadoManualmente)
            {
                // For example, current stock 5 and an entry of 24 give 29; a manual edit of the
                // stock after entry stops this automatic sum.
                item.EstoqueApos = item.EstoqueAtual + item.Quantidade;
            }

            // A difference of at least 0.01 counts as changed; the variation is relative to the
            // registered cost and is 0 when there is no registered cost.
            item.CustoMudou = Math.Abs(item.ValorUnitario - item.CustoAtual) >= DiferencaMinimaCusto;
            item.VariacaoCustoPercentual = item.CustoAtual > 0
                ? Math.Round(((item.ValorUnitario - item.CustoAtual) / item.CustoAtual) * 100m, 2, MidpointRounding.AwayFromZero)
                : 0;
            item.MargemAtual = CalcularMargemVenda(item.CustoAtual, item.PrecoVendaAtual);

            // Unless the user decided manually, the sale price is marked for update exactly when
            // the cost changed.
            if (!item.PrecoVendaAtualizacaoDefinidaManualmente)
                item.AtualizarPrecoVenda = item.CustoMudou;

            // The suggested price is left alone when it is the edited field; otherwise it is
            // rebuilt from the new unit cost with the current margin, or 50% when the margin is
            // not positive.
            if (campoEditado != nameof(ProdutoXml.PrecoVendaSugerido))
            {
                decimal margemBase = item.MargemAtual > 0
                    ? item.MargemAtual
                    : MargemPadraoVendaPercentual;
                item.PrecoVendaSugerido = CalcularPrecoVendaPorMargem(item.ValorUnitario, margemBase);
            }

            item.Divergente = item.CustoMudou;
            // Linked items get VINCULADO or CUSTO MUDOU; an unlinked item only changes status when
            // it is blank or PENDENTE, so a status set by the analysis is kept.
            if (item.IdLocalVinculado > 0)
            {
                item.StatusImportacao = item.CustoMudou ? "CUSTO MUDOU" : "VINCULADO";
                item.AcaoImportacao = item.CustoMudou ? "Conferir custo/venda" : "Somar estoque";
            }
            else if (string.IsNullOrWhiteSpace(item.StatusImportacao) ||
                     item.StatusImportacao == "PENDENTE")
            {
                item.StatusImportacao = "NOVO";
                item.AcaoImportacao = "Conferir vinculo";
            }

            // Raises change notifications so the grid shows every recomputed value, not just the
            // edited cell.
            item.NotificarRecalculo();
        }

        /// <summary>
        /// Runs the product analysis for every item right after reading. If the connection does not
        /// open it returns false, and any exception marks items without status as PENDENTE and
        /// returns false. The finally block closes the connection and refreshes the grid on every
        /// path, including the early return.
        /// </summary>
        private bool AnalisarProdutosNoBanco()
        {
            bool conectado = true;
            try
            {
                con.AbrirConexao();
                if (con.con.State != ConnectionState.Open)
                    return false;

                foreach (ProdutoXml item in listaProdutos)
                    CarregarAnaliseProduto(item, con.con);
            }
            catch
            {
                conectado = false;
                foreach (ProdutoXml item in listaProdutos)
                {
                    if (string.IsNullOrWhiteSpace(item.StatusImportacao))
                    {
                        item.StatusImportacao = "PENDENTE";
                        item.AcaoImportacao = "Conferir";
                    }
                }
            }
            finally
            {
                con.FecharConexao();
                AtualizarGridProdutos();
            }

            return conectado;
        }

        /// <summary>
        /// Fills an item with the data of its matching product. New items get defaults. Unlinked
        /// items first try the supplier-code memory, then the product table by id, or by barcode or
        /// exact description. No match makes the item look new; a match loads stock, cost, price
        /// and sale CFOP/CSOSN and recomputes, keeping stock values the user edited.
        /// </summary>
        private void CarregarAnaliseProduto(
            ProdutoXml item,
            MySqlConnection conexao,
            MySqlTransaction? transacao = null,
            bool manterPrecoSugeridoEditado = false)
        {
            if (item.CadastrarComoNovo)
            {
                PrepararProdutoNovo(item, manterPrecoSugeridoEditado, "Cadastrar novo");
                return;
            }

            if (item.IdLocalVinculado == 0)
                item.IdLocalVinculado = ProdutoFornecedorService.BuscarProduto(
                    conexao, cnpjFornecedorNota, item.Codigo, transacao);

            // Without an id, the barcode branch needs a non-empty stored barcode, so an empty EAN
            // can only match by exact description; the ORDER BY puts a barcode match ahead of a
            // name-only match.
            string consultaProduto = item.IdLocalVinculado > 0
                ? @"SELECT id, estoque, preco_custo, preco_venda, cfop,
                           COALESCE(NULLIF(csosn, ''), icms_csosn) AS csosn_venda
                    FROM produtos WHERE id = @id LIMIT 1"
                : @"SELECT id, estoque, preco_custo, preco_venda, cfop,
                           COALESCE(NULLIF(csosn, ''), icms_csosn) AS csosn_venda
                    FROM produtos
                    WHERE (codigo_barras = @ean AND codigo_barras <> '') OR descricao = @desc
                    ORDER BY CASE WHEN codigo_barras = @ean THEN 0 ELSE 1 END
                    LIMIT 1";

            using var cmd = new MySqlCommand(consultaProduto, conexao, transacao);
            if (item.IdLocalVinculado > 0)
            {
                cmd.Parameters.AddWithValue("@id", item.IdLocalVinculado);
            }
            else
            {
                string ean = ObterEanOriginalXml(item);
                cmd.Parameters.AddWithValue("@ean", ean);
                cmd.Parameters.AddWithValue("@desc", item.Descricao);
            }

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
            {
                item.IdLocalVinculado = 0;
                PrepararProdutoNovo(item, manterPrecoSugeridoEditado, "Conferir vinculo");
                return;
            }

            // A match found by barcode or name becomes the link, so later calls query by id.
            item.IdLocalVinculado = Convert.ToInt32(reader["id"]);
            item.CadastrarComoNovo = false;

            decimal estoque = LerDecimal(reader, "estoque");
            item.EstoqueAtualBanco = estoque;
            if (!item.EstoqueAtualEditadoManualmente)
                item.EstoqueAtual = estoque;

            item.CustoAtual = LerDecimal(reader, "preco_custo");
            item.PrecoVendaAtual = LerDecimal(reader, "preco_venda");
            item.CFOP = reader["cfop"]?.ToString()?.Trim() ?? string.Empty;
            // The sale CSOSN is the csosn column, or icms_csosn when csosn is NULL or empty.
            item.CSOSN = reader["csosn_venda"]?.ToString()?.Trim() ?? string.Empty;

            if (!item.EstoqueAposEditadoManualmente)
                item.EstoqueApos = item.EstoqueAtual + item.Quantidade;

            item.CustoMudou = Math.Abs(item.ValorUnitario - item.CustoAtual) >= DiferencaMinimaCusto;
            item.VariacaoCustoPercentual = item.CustoAtual > 0
                ? Math.Round(((item.ValorUnitario - item.CustoAtual) / item.CustoAtual) * 100m, 2, MidpointRounding.AwayFromZero)
                : 0;
            item.MargemAtual = CalcularMargemVenda(item.CustoAtual, item.PrecoVendaAtual);

            if (!item.PrecoVendaAtualizacaoDefinidaManualmente)
                item.AtualizarPrecoVenda = item.CustoMudou;

            // An earlier suggested price survives only when the caller asks for it and the value
            // is positive; otherwise it is rebuilt from cost and margin.
            if (!manterPrecoSugeridoEditado || item.PrecoVendaSugerido <= 0)
                item.PrecoVendaSugerido = CalcularPrecoVendaPorMargem(item.ValorUnitario, item.MargemAtual);

            item.Divergente = item.CustoMudou;
            item.StatusImportacao = item.CustoMudou ? "CUSTO MUDOU" : "VINCULADO";
            item.AcaoImportacao = item.CustoMudou ? "Conferir custo/venda" : "Somar estoque";
        }

        /// <summary>
        /// Gives an item the values of a product that does not exist yet: sale CFOP and CSOSN from
        /// the defaults service, zero stock basis, no registered cost or price, and the 50% default
        /// margin. The sale price is marked for update unless the user decided manually.
        /// </summary>
        private void PrepararProdutoNovo(
            ProdutoXml item,
            bool manterPrecoSugeridoEditado = false,
            string acao = "Conferir vinculo")
        {
            DadosFiscaisVendaPadrao fiscais = DadosFiscaisImportacaoXmlService.CriarParaProdutoNovo();
            item.CFOP = fiscais.Cfop;
            item.CSOSN = fiscais.Csosn;

            if (!item.EstoqueAtualEditadoManualmente)
                item.EstoqueAtual = 0;
            item.EstoqueAtualBanco = 0;
            if (!item.EstoqueAposEditadoManualmente)
                item.EstoqueApos = item.EstoqueAtual + item.Quantidade;
            item.CustoAtual = 0;
            item.PrecoVendaAtual = 0;
            item.MargemAtual = MargemPadraoVendaPercentual;
            item.CustoMudou = false;
            item.VariacaoCustoPercentual = 0;
            item.Divergente = false;
            item.StatusImportacao = "NOVO";
            item.AcaoImportacao = acao;

            if (!item.PrecoVendaAtualizacaoDefinidaManualmente)
                item.AtualizarPrecoVenda = true;
            if (!manterPrecoSugeridoEditado || item.PrecoVendaSugerido <= 0)
                item.PrecoVendaSugerido = CalcularPrecoVendaPorMargem(item.ValorUnitario, MargemPadraoVendaPercentual);
        }

        /// <summary>
        /// Updates the summary labels, then rebinds the list so the grid rebuilds its rows.
        /// </summary>
        private void AtualizarGridProdutos()
        {
            AtualizarResumoInteligente();
            gridProdutos.ItemsSource = null;
            gridProdutos.ItemsSource = listaProdutos;
        }

        /// <summary>
        /// Counts linked, new and diverging items and sums the entry quantities. The total uses
        /// three decimals as soon as any item has a fractional unit, so one KG item makes 12 show
        /// as 12.000.
        /// </summary>
        private void AtualizarResumoInteligente()
        {
            lblItensVinculados.Text = listaProdutos.Count(p => p.IdLocalVinculado > 0).ToString("N0");
            lblItensNovos.Text = listaProdutos.Count(p => p.StatusImportacao == "NOVO" || p.CadastrarComoNovo).ToString("N0");
            lblItensDivergentes.Text = listaProdutos.Count(p => p.Divergente).ToString("N0");
            lblQtdTotal.Text = listaProdutos.Any(p => UnidadeFracionada(p.Unidade))
                ? listaProdutos.Sum(p => p.Quantidade).ToString("N3")
                : listaProdutos.Sum(p => p.Quantidade).ToString("N0");
        }

        /// <summary>
        /// Only KG, LT, L, MT and M count as fractional, compared trimmed and upper-cased.
        /// </summary>
        private static bool UnidadeFracionada(string unidade)
        {
            string normalizada = (unidade ?? string.Empty).Trim().ToUpperInvariant();
            return normalizada == "KG" || normalizada == "LT" ||
                   normalizada == "L" || normalizada == "MT" || normalizada == "M";
        }

        /// <summary>
        /// Prices to update are counted only for linked items, because new items are written with a
        /// sale price in any case.
        /// </summary>
        private string MontarMensagemConferenciaImportacao()
        {
            int vinculados = listaProdutos.Count(p => p.IdLocalVinculado > 0);
            int novos = listaProdutos.Count(p => p.CadastrarComoNovo);
            int codigosInternos = listaProdutos.Count(p => p.CodigoBarrasGeradoAutomaticamente);
            int custosAlterados = listaProdutos.Count(p => p.CustoMudou);
            int precosParaAtualizar = listaProdutos.Count(p => p.IdLocalVinculado > 0 && p.AtualizarPrecoVenda);
            int parcelasLancar = listaContasPagarXml.Count(p => p.Lancar);
            decimal totalFinanceiroSelecionado = listaContasPagarXml.Where(p => p.Lancar).Sum(p => p.Valor);
            decimal diferencaFinanceira = totalFinanceiroSelecionado - valorTotalNota;

            return "Conferência da importação:\n\n" +
                $"Produtos vinculados: {vinculados}\n" +
                $"Produtos novos: {novos}\n" +
                $"Códigos internos gerados automaticamente: {codigosInternos}\n" +
                $"Custos alterados: {custosAlterados}\n" +
                $"Preços de venda marcados para atualizar: {precosParaAtualizar}\n\n" +
                $"Parcelas no contas a pagar: {parcelasLancar}\n" +
                $"Total financeiro: {totalFinanceiroSelecionado:C2}\n" +
                $"Diferença para o total da nota: {diferencaFinanceira:C2}\n\n" +
                "O estoque será somado automaticamente e o custo de compra será atualizado.\n" +
                "Produto novo entra com o preço sugerido pela margem.\n\n" +
                "Deseja gravar agora?";
        }

        /// <summary>
        /// Checks linked items with the same stock plan the write will use, starting from the stock
        /// read from the database. It warns when the stock is negative, the entry is positive and
        /// the result stays negative: -10 with an entry of 4 ends at -6 and is listed. Up to 12
        /// items are shown; true means continue.
        /// </summary>
        private bool ConfirmarEstoquesQuePermaneceraoNegativos()
        {
            var avisos = listaProdutos
                .Where(item => item.IdLocalVinculado > 0)
                .Select(item =>
                {
                    bool saldoConferidoManualmente = item.EstoqueAtualEditadoManualmente ||
                        item.EstoqueAposEditadoManualmente;
                    var plano = EstoqueImportacaoXmlService.CriarPlano(
                        item.EstoqueAtualBanco,
                        item.Quantidade,
                        item.EstoqueApos,
                        saldoConferidoManualmente);
                    // Both balances are rounded to three decimals, matching the N3 format of the
                    // message.
                    decimal saldoAtual = Math.Round(item.EstoqueAtualBanco, 3);
                    decimal saldoDepois = Math.Round(saldoAtual + plano.Variacao, 3);
                    return new
                    {
                        Item = item,
                        Entrada = plano.Variacao,
                        SaldoAtual = saldoAtual,
                        SaldoDepois = saldoDepois
                    };
                })
                .Where(x => x.SaldoAtual < 0m && x.Entrada > 0m && x.SaldoDepois < 0m)
                .ToList();

            if (avisos.Count == 0)
                return true;

            var detalhes = new System.Text.StringBuilder();
            detalhes.AppendLine("Os produtos abaixo continuarão com estoque negativo mesmo após a entrada desta nota:");
            detalhes.AppendLine();

            foreach (var aviso in avisos.Take(12))
            {
                detalhes.AppendLine($"• {aviso.Item.Descricao}");
                detalhes.AppendLine(
                    $"  Atual: {aviso.SaldoAtual:N3} | Entrada: +{aviso.Entrada:N3} | Após importar: {aviso.SaldoDepois:N3}");
            }

            if (avisos.Count > 12)
            {
                detalhes.AppendLine();
                detalhes.AppendLine($"... e mais {avisos.Count - 12} produto(s).");
            }

            detalhes.AppendLine();
            detalhes.AppendLine("Isso não impede a entrada, mas indica que ainda existe uma divergência anterior no estoque.");
            detalhes.AppendLine();
            detalhes.AppendLine("Clique em SIM para importar mesmo assim ou em NÃO para voltar e conferir.");

            return MensagemBox.Show(
                detalhes.ToString(),
                "Estoque permanecerá negativo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The code a product is stored under comes from the identity service, using the item's
        /// EAN, the supplier CNPJ and the supplier's item code.
        /// </summary>
        private string ObterCodigoBarrasLocal(ProdutoXml item)
        {
            return IdentidadeProdutoXmlService.ObterCodigoLocal(item.EAN, cnpjFornecedorNota, item.Codigo);
        }

        /// <summary>
        /// Returns the normalised EAN, or empty when it was generated internally, so generated
        /// codes take no part in matching or prompts.
        /// </summary>
        private static string ObterEanOriginalXml(ProdutoXml item)
        {
            return item.CodigoBarrasGeradoAutomaticamente ? string.Empty : NormalizarEan(item.EAN);
        }

        /// <summary>
        /// Gives each new item without a local code an internal code. Existing codes starting with
        /// "04" are loaded into a set, and candidates come from a millisecond time base plus a
        /// running counter until the set accepts one. The shared set keeps two items of one note
        /// apart. The counter spans all items, so 100000 attempts is the limit for the whole note.
        /// </summary>
        private void GerarCodigosInternosParaProdutosNovos(MySqlConnection conexao)
        {
            var produtosSemEan = listaProdutos
                .Where(p => p.CadastrarComoNovo && string.IsNullOrWhiteSpace(ObterCodigoBarrasLocal(p)))
                .ToList();

            if (produtosSemEan.Count == 0) return;

            HashSet<string> codigosReservados = new(StringComparer.Ordinal);
            using (var cmd = new MySqlCommand("SELECT codigo_barras FROM produtos WHERE codigo_barras LIKE '04%'", conexao))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string existente = reader[0]?.ToString()?.Trim() ?? string.Empty;
                    if (existente.Length > 0)
                        codigosReservados.Add(existente);
                }
            }

            // The time base is read once; later candidates differ only by the counter, which keeps
            // going up across items.
            long baseTempo = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int tentativa = 0;
            foreach (var item in produtosSemEan)
            {
                string codigo;
                do
                {
                    if (tentativa >= 100000)
                        throw new InvalidOperationException("Não foi possível gerar códigos internos livres na faixa 04 para os produtos da nota.");
                    codigo = CodigoBarrasInternoService.Gerar(baseTempo + tentativa);
                    tentativa++;
                } while (!codigosReservados.Add(codigo));

                item.EAN = codigo;
                item.CodigoBarrasGeradoAutomaticamente = true;
            }
        }

        /// <summary>
        /// The open product windows are copied to a list first, so the window collection is not
        /// enumerated while their refresh runs.
        /// </summary>
        private static void AtualizarTelasEstoqueAbertas()
        {
            if (Application.Current == null)
                return;

            foreach (FrmProduto telaProdutos in Application.Current.Windows.OfType<FrmProduto>().ToList())
                telaProdutos.AtualizarAposImportacaoXml();
        }

        /// <summary>
        /// Writes the suggested price rounded to cents, or 50% over unit cost when no positive
        /// suggestion exists.
        /// </summary>
        private static decimal ObterPrecoVendaParaGravar(ProdutoXml item)
        {
            return item.PrecoVendaSugerido > 0
                ? ArredondarMoeda(item.PrecoVendaSugerido)
                : CalcularPrecoVendaPorMargem(item.ValorUnitario, MargemPadraoVendaPercentual);
        }

        /// <summary>
        /// Markup on cost: cost 4.00 with 35 gives 5.40, and a margin of zero or less falls back to
        /// 50%; a non-positive cost gives 0.
        /// </summary>
        private static decimal CalcularPrecoVendaPorMargem(decimal custo, decimal margemPercentual)
        {
            if (custo <= 0) return 0;
            decimal margem = margemPercentual > 0 ? margemPercentual : MargemPadraoVendaPercentual;
            return ArredondarMoeda(custo + (custo * margem / 100m));
        }

        /// <summary>
        /// Margin as markup over cost: cost 4.00 and price 6.00 give 50.00. Missing values, or a
        /// price not above cost, give the 50% default instead of a zero or negative margin.
        /// </summary>
        private static decimal CalcularMargemVenda(decimal custoAtual, decimal precoVendaAtual)
        {
            if (custoAtual <= 0 || precoVendaAtual <= 0 || precoVendaAtual <= custoAtual)
                return MargemPadraoVendaPercentual;
            return Math.Round(((precoVendaAtual - custoAtual) / custoAtual) * 100m, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Rounds half away from zero, so 2.345 becomes 2.35 instead of the 2.34 of banker's
        /// rounding.
        /// </summary>
        private static decimal ArredondarMoeda(decimal valor)
        {
            return Math.Round(valor, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reads a numeric column by name; NULL becomes 0 and other values are converted with the
        /// invariant culture.
        /// </summary>
        private static decimal LerDecimal(MySqlDataReader reader, string coluna)
        {
            int indice = reader.GetOrdinal(coluna);
            return reader.IsDBNull(indice)
                ? 0
                : Convert.ToDecimal(reader.GetValue(indice), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Offers a product's barcode, description, NCM and CEST to the cloud catalogue in the
        /// background. The call is not awaited and every error is swallowed, so the import result
        /// never depends on it. Only barcodes passing EanValidoParaNuvem are sent.
        /// </summary>
        private void AlimentarNuvemSilenciosamente(string ean, string descricao, string ncm, string cest)
        {
            ean = NormalizarEan(ean);
            if (!EanValidoParaNuvem(ean))
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var api = new ApiNuvemService();
                    var produtoNuvem = new ProdutoNuvem
                    {
                        Ean = ean,
                        Descricao = descricao.ToUpper().Trim(),
                        Ncm = ncm?.Replace(".", "").Trim() ?? string.Empty,
                        Cest = NormalizarCestProduto(cest)
                    };
                    await api.EnviarProdutoParaNuvem(produtoNuvem);
                }
                catch { }
            });
        }

        /// <summary>
        /// Writes one installment as an open payable linked to the note, the access key and its
        /// origin. The issue date is today, and the observation records the key and the note id.
        /// </summary>
        private void InserirContaPagar(
            int idForn,
            ParcelaXml parcela,
            int idNotaEntrada,
            MySqlTransaction trans)
        {
            if (!parcela.Lancar || parcela.Valor <= 0)
                return;

            string obs = parcela.CompraEstoque
                ? "Compra de estoque via XML. Chave XML: " + chaveAcessoNota + ". Nota entrada ID: " + idNotaEntrada + "."
                : "Conta lançada pela importação XML. Chave XML: " + chaveAcessoNota + ". Nota entrada ID: " + idNotaEntrada + ".";

            string sqlCP = @"INSERT INTO contas_pagar 
                              (descricao, fornecedor_id, numero_nota, parcela, data_emissao, data_vencimento, valor, status, obs,
                               nota_entrada_id, chave_acesso_xml, compra_estoque, origem) 
                              VALUES (@desc, @idForn, @num, @parc, @emis, @venc, @valor, 'ABERTO', @obs,
                                      @notaEntradaId, @chaveXml, @compraEstoque, 'XML_NFE')";

            using (MySqlCommand cmdCP = new MySqlCommand(sqlCP, con.con, trans))
            {
                cmdCP.Parameters.AddWithValue("@desc", string.IsNullOrWhiteSpace(parcela.Descricao) ? "Compra NF " + numeroNota + " - " + nomeFornecedorNota : parcela.Descricao.Trim());
                cmdCP.Parameters.AddWithValue("@idForn", idForn);
                cmdCP.Parameters.AddWithValue("@num", numeroNota);
                cmdCP.Parameters.AddWithValue("@parc", parcela.Parcela.Trim());
                cmdCP.Parameters.AddWithValue("@emis", DateTime.Now.Date);
                cmdCP.Parameters.AddWithValue("@venc", parcela.DataVencimento.Date);
                cmdCP.Parameters.AddWithValue("@valor", ArredondarMoeda(parcela.Valor));
                cmdCP.Parameters.AddWithValue("@obs", obs);
                cmdCP.Parameters.AddWithValue("@notaEntradaId", idNotaEntrada);
                cmdCP.Parameters.AddWithValue("@chaveXml", chaveAcessoNota);
                cmdCP.Parameters.AddWithValue("@compraEstoque", parcela.CompraEstoque ? 1 : 0);

                cmdCP.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses its own connection so it does not disturb the shared one. A blank key returns
        /// false. A database error shows a message and returns true, so an unverifiable note is
        /// treated as already imported and blocked.
        /// </summary>
        private bool NotaJaImportada(string chave)
        {
            if (string.IsNullOrWhiteSpace(chave)) return false;
            var conexaoExistencia = new Conexao();
            try
            {
                conexaoExistencia.AbrirConexao();
                using MySqlCommand cmd = new MySqlCommand(
                    "SELECT COUNT(*) FROM notas_entrada WHERE chave_acesso = @chave",
                    conexaoExistencia.con);
                cmd.Parameters.AddWithValue("@chave", chave);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar("FrmImportarXml.NotaJaImportada", ex, "verificar se a nota ja foi importada", "Conferencia da Nota");
                return true;
            }
            finally
            {
                conexaoExistencia.FecharConexao();
            }
        }

        /// <summary>
        /// Rejects typed text that contains anything other than ASCII letters, characters from À to
        /// ÿ, and whitespace.
        /// </summary>
        private void ApenasLetras_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Regex.IsMatch(e.Text, @"[^a-zA-ZÀ-ÿ\s]+");
        }

        /// <summary>
        /// Rejects typed text with anything other than digits and commas.
        /// </summary>
        private void ApenasNumeros_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = Regex.IsMatch(e.Text, @"[^0-9,]+");
        }

        /// <summary>
        /// Replaces the whole box with the pasted digits, cut to 44, instead of inserting at the
        /// caret; non-text data is refused.
        /// </summary>
        private void ChaveConsulta_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string colado = SomenteDigitos(e.DataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty);
            if (colado.Length > 44)
                colado = colado.Substring(0, 44);

            e.CancelCommand();
            txtChaveConsulta.Text = colado;
            txtChaveConsulta.CaretIndex = colado.Length;
        }

        /// <summary>
        /// Finds the supplier by digits-only CNPJ, or by case-insensitive name when there is none,
        /// and fills blank columns of a match. Otherwise a new supplier is inserted with the XML
        /// address. The name is upper-cased, cut to 200 characters and defaults to "FORNECEDOR NAO
        /// INFORMADO".
        /// </summary>
        private int VerificarFornecedor(string cnpj, string nome, MySqlTransaction trans)
        {
            cnpj = SomenteDigitos(cnpj);
            nome = PrepararCampoFornecedor(nome, 200, "FORNECEDOR NAO INFORMADO");

            string sqlBusca = string.IsNullOrWhiteSpace(cnpj)
                ? "SELECT id FROM fornecedores WHERE UPPER(nome) = UPPER(@nome) LIMIT 1"
                : "SELECT id FROM fornecedores WHERE cnpj = @cnpj LIMIT 1";

            using (MySqlCommand cmd = new MySqlCommand(sqlBusca, con.con, trans))
            {
                if (!string.IsNullOrWhiteSpace(cnpj))
                    cmd.Parameters.AddWithValue("@cnpj", cnpj);
                else
                    cmd.Parameters.AddWithValue("@nome", nome);

                object res = cmd.ExecuteScalar();
                if (res != null)
                {
                    int idFornecedor = Convert.ToInt32(res);
                    CompletarFornecedorExistente(idFornecedor, trans);
                    return idFornecedor;
                }
            }

            string sqlInsert = @"INSERT INTO fornecedores
                (nome, cnpj, inscricao_estadual, telefone, cep, endereco, numero, bairro, cidade, uf)
                VALUES (@nome, @cnpj, @ie, @telefone, @cep, @endereco, @numero, @bairro, @cidade, @uf);
                SELECT LAST_INSERT_ID();";

            using (MySqlCommand cmdInsert = new MySqlCommand(sqlInsert, con.con, trans))
            {
                cmdInsert.Parameters.AddWithValue("@nome", nome);
                // A blank CNPJ is stored as NULL rather than an empty string.
                cmdInsert.Parameters.AddWithValue("@cnpj", ValorFornecedorDb(cnpj, 20, true));
                AdicionarParametrosFornecedorXml(cmdInsert);
                return Convert.ToInt32(cmdInsert.ExecuteScalar());
            }
        }

        /// <summary>
        /// Each column is set only when it is blank in the database and the XML value is not empty,
        /// so existing supplier data is not overwritten.
        /// </summary>
        private void CompletarFornecedorExistente(int idFornecedor, MySqlTransaction trans)
        {
            const string sql = @"UPDATE fornecedores SET
                inscricao_estadual = CASE WHEN TRIM(COALESCE(inscricao_estadual, '')) = '' AND @ie <> '' THEN @ie ELSE inscricao_estadual END,
                telefone = CASE WHEN TRIM(COALESCE(telefone, '')) = '' AND @telefone <> '' THEN @telefone ELSE telefone END,
                cep = CASE WHEN TRIM(COALESCE(cep, '')) = '' AND @cep <> '' THEN @cep ELSE cep END,
                endereco = CASE WHEN TRIM(COALESCE(endereco, '')) = '' AND @endereco <> '' THEN @endereco ELSE endereco END,
                numero = CASE WHEN TRIM(COALESCE(numero, '')) = '' AND @numero <> '' THEN @numero ELSE numero END,
                bairro = CASE WHEN TRIM(COALESCE(bairro, '')) = '' AND @bairro <> '' THEN @bairro ELSE bairro END,
                cidade = CASE WHEN TRIM(COALESCE(cidade, '')) = '' AND @cidade <> '' THEN @cidade ELSE cidade END,
                uf = CASE WHEN TRIM(COALESCE(uf, '')) = '' AND @uf <> '' THEN @uf ELSE uf END
                WHERE id = @id";

            using var cmd = new MySqlCommand(sql, con.con, trans);
            cmd.Parameters.AddWithValue("@id", idFornecedor);
            AdicionarParametrosFornecedorXml(cmd);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds the XML address parameters shared by insert and update, each upper-cased and cut to
        /// its column size; phone and CEP keep digits only.
        /// </summary>
        private void AdicionarParametrosFornecedorXml(MySqlCommand cmd)
        {
            cmd.Parameters.AddWithValue("@ie", PrepararCampoFornecedor(ieFornecedorNota, 20));
            cmd.Parameters.AddWithValue("@telefone", PrepararCampoFornecedor(telefoneFornecedorNota, 20, "", true));
            cmd.Parameters.AddWithValue("@cep", PrepararCampoFornecedor(cepFornecedorNota, 10, "", true));
            cmd.Parameters.AddWithValue("@endereco", PrepararCampoFornecedor(enderecoFornecedorNota, 150));
            cmd.Parameters.AddWithValue("@numero", PrepararCampoFornecedor(numeroEnderecoFornecedorNota, 10));
            cmd.Parameters.AddWithValue("@bairro", PrepararCampoFornecedor(bairroFornecedorNota, 50));
            cmd.Parameters.AddWithValue("@cidade", PrepararCampoFornecedor(cidadeFornecedorNota, 50));
            cmd.Parameters.AddWithValue("@uf", PrepararCampoFornecedor(ufFornecedorNota, 2));
        }

        /// <summary>
        /// Returns the prepared value, or DBNull when it ends up blank.
        /// </summary>
        private static object ValorFornecedorDb(string? valor, int tamanho, bool somenteDigitos = false)
        {
            string prepared = PrepararCampoFornecedor(valor, tamanho, "", somenteDigitos);
            return string.IsNullOrWhiteSpace(prepared) ? (object)DBNull.Value : prepared;
        }

        /// <summary>
        /// Trims and upper-cases text, or keeps only digits, applies the default when blank and
        /// cuts to the size: "  rua a " becomes "RUA A", and a CEP "01.234-567" becomes "01234567".
        /// </summary>
        private static string PrepararCampoFornecedor(
            string? valor,
            int tamanho,
            string padrao = "",
            bool somenteDigitos = false)
        {
            string limpo = somenteDigitos
                ? SomenteDigitos(valor)
                : (valor ?? "").Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(limpo))
                limpo = padrao;

            return limpo.Length <= tamanho ? limpo : limpo.Substring(0, tamanho);
        }

        private void LimparDadosComplementaresFornecedor()
        {
            ieFornecedorNota = "";
            telefoneFornecedorNota = "";
            cepFornecedorNota = "";
            enderecoFornecedorNota = "";
            numeroEnderecoFornecedorNota = "";
            bairroFornecedorNota = "";
            cidadeFornecedorNota = "";
            ufFornecedorNota = "";
        }

        /// <summary>
        /// Adds notas_entrada.xml_documento as LONGTEXT when information_schema shows it is
        /// missing.
        /// </summary>
        private void GarantirColunaXmlDocumento()
        {
            const string sqlVerificar = @"SELECT COUNT(*)
                                 FROM information_schema.COLUMNS
                                 WHERE TABLE_SCHEMA = DATABASE()
                                   AND TABLE_NAME = 'notas_entrada'
                                   AND COLUMN_NAME = 'xml_documento'";

            using (var cmdVerificar = new MySqlCommand(sqlVerificar, con.con))
            {
                int existe = Convert.ToInt32(cmdVerificar.ExecuteScalar());
                if (existe > 0)
                    return;
            }

            const string sqlCriar = @"ALTER TABLE notas_entrada ADD COLUMN xml_documento LONGTEXT DEFAULT NULL COMMENT 'Conteudo completo do arquivo XML da NFe'";
            using var cmdCriar = new MySqlCommand(sqlCriar, con.con);
            cmdCriar.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds the four contas_pagar columns that InserirContaPagar writes, each only if missing.
        /// </summary>
        private void GarantirColunasContasPagarXml()
        {
            GarantirColunaTabela("contas_pagar", "nota_entrada_id", "INT NULL COMMENT 'Vinculo com a nota de entrada importada'");
            GarantirColunaTabela("contas_pagar", "chave_acesso_xml", "VARCHAR(44) NULL COMMENT 'Chave de acesso da NFe que originou a conta'");
            GarantirColunaTabela("contas_pagar", "compra_estoque", "TINYINT(1) NOT NULL DEFAULT 0 COMMENT 'Conta gerada por compra de estoque'");
            GarantirColunaTabela("contas_pagar", "origem", "VARCHAR(30) NULL COMMENT 'Origem do lancamento financeiro'");
        }

        /// <summary>
        /// Table and column names are placed in the DDL text in backticks because identifiers
        /// cannot be parameters; callers pass fixed names.
        /// </summary>
        private void GarantirColunaTabela(string tabela, string coluna, string definicao)
        {
            const string sqlVerificar = @"SELECT COUNT(*)
                                 FROM information_schema.COLUMNS
                                 WHERE TABLE_SCHEMA = DATABASE()
                                   AND TABLE_NAME = @tabela
                                   AND COLUMN_NAME = @coluna";

            using (var cmdVerificar = new MySqlCommand(sqlVerificar, con.con))
            {
                cmdVerificar.Parameters.AddWithValue("@tabela", tabela);
                cmdVerificar.Parameters.AddWithValue("@coluna", coluna);
                int existe = Convert.ToInt32(cmdVerificar.ExecuteScalar());
                if (existe > 0)
                    return;
            }

            string sqlCriar = $"ALTER TABLE `{tabela}` ADD COLUMN `{coluna}` {definicao}";
            using var cmdCriar = new MySqlCommand(sqlCriar, con.con);
            cmdCriar.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads chNFe from the authorisation protocol, or else the infNFe Id attribute with "NFe"
        /// removed, and keeps digits only; the result is empty when neither exists.
        /// </summary>
        private static string ExtrairChaveAcesso(XDocument doc, XNamespace ns)
        {
            string chave = doc.Descendants(ns + "protNFe")
                .FirstOrDefault()?
                .Element(ns + "infProt")?
                .Element(ns + "chNFe")?.Value ?? "";

            if (string.IsNullOrWhiteSpace(chave))
            {
                chave = doc.Descendants(ns + "infNFe")
                    .FirstOrDefault()?
                    .Attribute("Id")?.Value
                    .Replace("NFe", "") ?? "";
            }

            return SomenteDigitos(chave);
        }

        /// <summary>
        /// Valid only when exactly 44 characters long and all digits.
        /// </summary>
        private static bool ChaveAcessoValida(string chaveAcesso)
        {
            return !string.IsNullOrWhiteSpace(chaveAcesso) &&
                   chaveAcesso.Length == 44 &&
                   chaveAcesso.All(char.IsDigit);
        }

        /// <summary>
        /// Uses vNF from the ICMSTot totals when it parses and is positive; otherwise it keeps the
        /// sum of the items.
        /// </summary>
        private static decimal ObterValorTotalNota(XDocument doc, XNamespace ns, decimal totalItens)
        {
            var totais = doc.Descendants(ns + "ICMSTot").FirstOrDefault();
            if (totais != null)
            {
                string textoVNF = totais.Element(ns + "vNF")?.Value ?? "";
                if (decimal.TryParse(textoVNF, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valorTotalNota) && valorTotalNota > 0)
                    return valorTotalNota;
            }

            return totalItens;
        }

        /// <summary>
        /// Merges an item into an existing row with the same supplier code, normalised EAN,
        /// description and XML unit, compared trimmed and, except for the EAN, case-insensitively.
        /// Quantities are summed and package cost is weighted: 2 at 10.00 plus 3 at 12.00 give 5 at
        /// 11.20. Lots are appended, and the first non-empty lot stays as the displayed one.
        /// </summary>
        private static void AdicionarOuConsolidarProduto(List<ProdutoXml> produtos, ProdutoXml novo)
        {
            var existente = produtos.FirstOrDefault(item =>
                string.Equals(item.Codigo.Trim(), novo.Codigo.Trim(), System.StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizarEan(item.EAN), NormalizarEan(novo.EAN), System.StringComparison.Ordinal) &&
                string.Equals(item.Descricao.Trim(), novo.Descricao.Trim(), System.StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.UnidadeXmlOriginal.Trim(), novo.UnidadeXmlOriginal.Trim(), System.StringComparison.OrdinalIgnoreCase));

            if (existente == null)
            {
                produtos.Add(novo);
                return;
            }

            // Algumas NFe repetem o mesmo produto em mais de um det.
            // A grade deve mostrar uma linha única com o total a ser movimentado.
            decimal custoTotalExistente = existente.QuantidadeXmlOriginal * existente.CustoEmbalagem;
            // Package cost is weighted by original package quantity, so the merged cost equals
            // total spend divided by total packages.
            decimal custoTotalNovo = novo.QuantidadeXmlOriginal * novo.CustoEmbalagem;
            decimal quantidadeTotal = existente.QuantidadeXmlOriginal + novo.QuantidadeXmlOriginal;

            existente.QuantidadeXmlOriginal = quantidadeTotal;
            existente.Quantidade = existente.Quantidade + novo.Quantidade;

            // With a zero total quantity the previous cost is kept instead of dividing by zero.
            if (quantidadeTotal > 0)
            {
                decimal custoEmbalagemMedio = (custoTotalExistente + custoTotalNovo) / quantidadeTotal;
                existente.CustoEmbalagem = custoEmbalagemMedio;
                existente.ValorUnitario = custoEmbalagemMedio;
            }

            existente.LotesXml.AddRange(novo.LotesXml);

            if (string.IsNullOrWhiteSpace(existente.Lote) && !string.IsNullOrWhiteSpace(novo.Lote))
            {
                existente.Lote = novo.Lote;
                existente.Validade = novo.Validade;
            }
        }

        /// <summary>
        /// Accepts year-month-day text, as NF-e dates usually are, and otherwise day/month/year
        /// under the pt-BR culture.
        /// </summary>
        private static bool TryParseDataNFe(string? valor, out DateTime data)
        {
            return DateTime.TryParseExact(valor, "yyyy-MM-dd",
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.None,
                       out data)
                || DateTime.TryParse(valor, CultureInfo.GetCultureInfo("pt-BR"),
                       DateTimeStyles.None,
                       out data);
        }

        /// <summary>
        /// "SEM GTIN", with or without the space, becomes empty; anything else keeps only its
        /// digits, so "789 123-4" becomes "7891234".
        /// </summary>
        private static string NormalizarEan(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return "";

            string bruto = valor.Trim();
            if (bruto.Equals("SEM GTIN", StringComparison.OrdinalIgnoreCase) ||
                bruto.Equals("SEMGTIN", StringComparison.OrdinalIgnoreCase))
                return "";

            return SomenteDigitos(bruto);
        }

        /// <summary>
        /// Only codes of 8 to 14 digits that do not start with "2" are sent to the cloud catalogue.
        /// </summary>
        private static bool EanValidoParaNuvem(string ean)
        {
            string limpo = NormalizarEan(ean);

            // A nuvem não deve aprender códigos internos de uso local.
            return limpo.Length >= 8 &&
                   limpo.Length <= 14 &&
                   !limpo.StartsWith("2");
        }

        /// <summary>
        /// Keeps the digits in order, and returns empty for null or blank input.
        /// </summary>
        private static string SomenteDigitos(string? valor)
        {
            return string.IsNullOrWhiteSpace(valor)
                ? ""
                : new string(valor.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Keeps digits, cuts to seven and accepts only a full seven-digit result: "01.003.00"
        /// becomes "0100300", while "123" becomes empty.
        /// </summary>
        private static string NormalizarCestProduto(string? valor)
        {
            string cest = SomenteDigitos(valor);
            if (cest.Length > 7)
                cest = cest.Substring(0, 7);

            return cest.Length == 7 ? cest : string.Empty;
        }

        /// <summary>
        /// An invalid CEST becomes NULL; in the product UPDATE, CHAR_LENGTH of NULL is not 7, so
        /// the registered CEST is kept.
        /// </summary>
        private static object ValorDbCest(string? valor)
        {
            string cest = NormalizarCestProduto(valor);
            return string.IsNullOrWhiteSpace(cest)
                ? DBNull.Value
                : (object)cest;
        }

        /// <summary>
        /// Keeps digits and cuts to the code size, so CFOP takes at most four digits and CSOSN
        /// three.
        /// </summary>
        private static string NormalizarCodigoFiscal(string? valor, int tamanho)
        {
            string limpo = SomenteDigitos(valor);
            return limpo.Length <= tamanho
                ? limpo
                : limpo.Substring(0, tamanho);
        }

        /// <summary>
        /// Tries the supplier-code memory first; a hit links even when names differ, asking whether
        /// to take the XML name. Otherwise it looks up a product by barcode or exact description,
        /// preferring the barcode. Depending on which matched, it links silently, asks about the
        /// name or barcode, or hands over to the selection screen. Cancel sets cancelarImportacao;
        /// false means unresolved.
        /// </summary>
        private bool ResolverVinculoPorCodigoOuNome(
            ProdutoXml item,
            string ean,
            MySqlConnection conexao,
            out bool cancelarImportacao)
        {
            cancelarImportacao = false;
            int idMemoria = ProdutoFornecedorService.BuscarProduto(conexao, cnpjFornecedorNota, item.Codigo);
            if (idMemoria > 0)
            {
                string descricaoAtual = string.Empty;
                string eanAtual = string.Empty;
                // Reads the current name and barcode of the remembered product only to show them
                // in the question.
                using (var cmdAtual = new MySqlCommand("SELECT descricao, codigo_barras FROM produtos WHERE id = @id LIMIT 1", conexao))
                {
                    cmdAtual.Parameters.AddWithValue("@id", idMemoria);
                    using var readerAtual = cmdAtual.ExecuteReader();
                    if (readerAtual.Read())
                    {
                        descricaoAtual = readerAtual["descricao"]?.ToString()?.Trim() ?? string.Empty;
                        eanAtual = readerAtual["codigo_barras"]?.ToString()?.Trim() ?? string.Empty;
                    }
                }

                if (!string.Equals(descricaoAtual, item.Descricao.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    var respostaNome = MensagemBox.Show(
                        "O código deste produto no fornecedor já está vinculado a um cadastro, mas os nomes são diferentes.\n\n" +
                        "Código do fornecedor: " + item.Codigo + "\n\n" +
                        "Produto na nota:\n" + item.Descricao + "\n\n" +
                        "Produto atualmente vinculado:\n" + descricaoAtual + "\n" +
                        "Código de barras: " + eanAtual + "\n\n" +
                        "SIM = vincular e ATUALIZAR o nome cadastrado pelo nome da nota\n" +
                        "NÃO = vincular e MANTER o nome que já está cadastrado\n" +
                        "CANCELAR = parar a importação sem gravar",
                        "Atualizar o nome do produto?",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (respostaNome == MessageBoxResult.Cancel)
                    {
                        cancelarImportacao = true;
                        return false;
                    }

                    item.AtualizarDescricaoPeloXml = respostaNome == MessageBoxResult.Yes;
                }

                item.IdLocalVinculado = idMemoria;
                item.CadastrarComoNovo = false;
                return true;
            }

            string sql = @"SELECT id, codigo_barras, descricao
                                FROM produtos
                                WHERE (codigo_barras = @ean AND codigo_barras <> '') OR descricao = @desc
                                ORDER BY CASE WHEN codigo_barras = @ean THEN 0 ELSE 1 END
                                LIMIT 1";

            using var cmd = new MySqlCommand(sql, conexao);
            cmd.Parameters.AddWithValue("@ean", ean);
            cmd.Parameters.AddWithValue("@desc", item.Descricao);

            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                return false;

            int idProduto = Convert.ToInt32(reader["id"]);
            string cod = reader["codigo_barras"]?.ToString() ?? "";
            string prod = reader["descricao"]?.ToString() ?? "";
            // The reader is closed before any dialog, freeing the connection for the next queries.
            reader.Close();

            // The match counts as a barcode match only when the XML has a code and it equals the
            // stored one.
            bool codigoCadastrado = !string.IsNullOrWhiteSpace(ean) &&
                                    string.Equals(cod, ean, StringComparison.OrdinalIgnoreCase);
            bool nomeCadastrado = string.Equals(prod.Trim(), item.Descricao.Trim(), StringComparison.OrdinalIgnoreCase);
            bool xmlTemCodigo = !string.IsNullOrWhiteSpace(ObterEanOriginalXml(item));

            if (codigoCadastrado && xmlTemCodigo)
                item.AtualizarCodigoBarrasPeloXml = true;

            // Same barcode, different name: the barcode is kept either way, and the answer only
            // decides whether the XML name replaces the stored name.
            if (codigoCadastrado && !nomeCadastrado)
            {
                var resposta = MensagemBox.Show(
                    "ATENÇÃO: este código de barras já pertence a um produto cadastrado.\n" +
                    "Não será criado outro produto com este mesmo código.\n\n" +
                    "CÓDIGO DE BARRAS: " + ean + "\n\n" +
                    "NOME CADASTRADO HOJE:\n" + prod + "\n\n" +
                    "NOME QUE VEIO NA NOTA:\n" + item.Descricao + "\n\n" +
                    "O QUE VOCÊ QUER FAZER?\n\n" +
                    "SIM  → usar este produto e TROCAR o nome cadastrado pelo nome da nota.\n" +
                    "NÃO  → usar este produto e MANTER o nome que já está cadastrado.\n" +
                    "CANCELAR  → não importar agora; nada será alterado.",
                    "Mesmo código de barras: escolha qual nome manter",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (resposta == MessageBoxResult.Cancel)
                {
                    cancelarImportacao = true;
                    return false;
                }

                item.AtualizarDescricaoPeloXml = resposta == MessageBoxResult.Yes;
            }
            else if (!codigoCadastrado && nomeCadastrado && xmlTemCodigo)
            {
                var resposta = MensagemBox.Show(
                    "Encontrei um produto com o mesmo nome, mas com código de barras diferente.\n\n" +
                    "Produto:\n" + prod + "\n\n" +
                    "Código atual no sistema: " + cod + "\n" +
                    "Código vindo na nota: " + ean + "\n\n" +
                    "SIM = vincular e atualizar o código de barras\n" +
                    "NÃO = abrir a tela para escolher outro produto\n" +
                    "CANCELAR = parar a importação",
                    "Nome igual com código diferente",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (resposta == MessageBoxResult.Cancel)
                {
                    cancelarImportacao = true;
                    return false;
                }
                if (resposta == MessageBoxResult.No)
                {
                    item.ForcarVinculoManual = true;
                    return false;
                }

                item.AtualizarCodigoBarrasPeloXml = true;
            }
            else if (nomeCadastrado && !xmlTemCodigo)
            {
                var resposta = MensagemBox.Show(
                    "A nota trouxe um produto sem código de barras e encontrei um cadastro com o mesmo nome.\n\n" +
                    "Produto na nota:\n" + item.Descricao + "\n\n" +
                    "Produto no sistema:\n" + prod + "\n" +
                    "Código atual: " + cod + "\n\n" +
                    "SIM = vincular ao produto encontrado e manter o código atual\n" +
                    "NÃO = abrir a tela para escolher outro produto ou cadastrar como novo\n" +
                    "CANCELAR = parar a importação sem gravar",
                    "Confirmar produto com o mesmo nome",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (resposta == MessageBoxResult.Cancel)
                {
                    cancelarImportacao = true;
                    return false;
                }
                if (resposta == MessageBoxResult.No)
                {
                    item.ForcarVinculoManual = true;
                    return false;
                }
            }

            // Reached when the user agreed or the match needed no question, such as barcode and
            // name both equal.
            item.IdLocalVinculado = idProduto;
            item.CadastrarComoNovo = false;
            return true;
        }

        /// <summary>
        /// Suggests a product with a similar name, for items without a barcode only. Up to three
        /// keywords drive a LIKE search, candidates are scored and the best at or above 0.55 is
        /// offered. Yes links, No leaves it unresolved so the selection screen opens, and Cancel
        /// stops the import.
        /// </summary>
        private bool ResolverVinculoPorNomeParecido(
            ProdutoXml item,
            string ean,
            MySqlConnection conexao,
            out bool cancelarImportacao)
        {
            cancelarImportacao = false;

            // A busca por nome parecido só vale para itens sem código de barras na nota.
            if (!string.IsNullOrWhiteSpace(ObterEanOriginalXml(item)))
                return false;

            var palavras = ObterPalavrasChave(item.Descricao).Take(3).ToList();
            if (palavras.Count == 0)
                return false;

            string sql = @"SELECT id, codigo_barras, descricao
                                FROM produtos
                                WHERE descricao LIKE @p0
                                   OR descricao LIKE @p1
                                   OR descricao LIKE @p2
                                LIMIT 30";

            using var cmd = new MySqlCommand(sql, conexao);
            // With fewer than three keywords the unused parameters become the pattern "%%", which
            // matches any non-null description.
            cmd.Parameters.AddWithValue("@p0", "%" + palavras.ElementAtOrDefault(0) + "%");
            cmd.Parameters.AddWithValue("@p1", "%" + palavras.ElementAtOrDefault(1) + "%");
            cmd.Parameters.AddWithValue("@p2", "%" + palavras.ElementAtOrDefault(2) + "%");

            DataTable candidatos = new DataTable();
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                adapter.Fill(candidatos);

            // Scores are shared keywords over the larger keyword count: "ARROZ AGULHINHA TIPO"
            // against "ARROZ PARBOILIZADO TIPO" share 2 of 3, about 0.67, and qualify, while
            // "ARROZ INTEGRAL" against "ARROZ AGULHINHA TIPO" scores about 0.33 and is dropped.
            var melhor = candidatos.AsEnumerable()
                .Select(row => new
                {
                    Row = row,
                    Score = CalcularSimilaridadeNome(item.Descricao, row["descricao"]?.ToString() ?? "")
                })
                .Where(x => x.Score >= 0.55m)
                .OrderByDescending(x => x.Score)
                .FirstOrDefault();

            if (melhor == null)
                return false;

            int idProduto = Convert.ToInt32(melhor.Row["id"]);
            string cod = melhor.Row["codigo_barras"]?.ToString() ?? "";
            string prod = melhor.Row["descricao"]?.ToString() ?? "";
            bool xmlTemCodigo = !string.IsNullOrWhiteSpace(ObterEanOriginalXml(item));

            var resposta = MensagemBox.Show(
                "Encontrei um produto parecido já cadastrado.\n\n" +
                "No sistema:\n" + prod + "\n" +
                "Código atual: " + cod + "\n\n" +
                "Na nota:\n" + item.Descricao + "\n" +
                "Código da nota: " + ean + "\n\n" +
                (xmlTemCodigo ? "SIM = vincular e atualizar o código de barras\n" : "SIM = vincular e manter o código de barras atual\n") +
                "NÃO = cadastrar como produto novo\n" +
                "CANCELAR = parar a importação",
                "Produto parecido encontrado",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (resposta == MessageBoxResult.Cancel)
            {
                cancelarImportacao = true;
                return false;
            }
            if (resposta == MessageBoxResult.No)
                return false;

            item.IdLocalVinculado = idProduto;
            item.CadastrarComoNovo = false;
            item.AtualizarCodigoBarrasPeloXml = xmlTemCodigo;
            return true;
        }

        /// <summary>
        /// Locking read inside the write transaction; FOR UPDATE holds the found row until commit
        /// or rollback. An empty code cannot match because of the &lt;&gt; '' test, and 0 means the
        /// code is free.
        /// </summary>
        private static int BuscarProdutoExistenteParaCadastroNovo(
            string ean,
            MySqlConnection conexao,
            MySqlTransaction transacao)
        {
            const string SQL = @"SELECT id
                                FROM produtos
                                WHERE codigo_barras = @ean AND codigo_barras <> ''
                                LIMIT 1 FOR UPDATE";

            using var cmd = new MySqlCommand(SQL, conexao, transacao);
            cmd.Parameters.AddWithValue("@ean", ean);
            object resultado = cmd.ExecuteScalar();
            return resultado == null ? 0 : Convert.ToInt32(resultado);
        }

        /// <summary>
        /// Updates a linked product and posts its stock entry. Description, barcode and sale price
        /// change only when their flags are set. Unit and cost are always written. NCM, CEST, lot
        /// and validity change only when the XML value is usable, and the supplier only when none
        /// is set. The resulting balances are copied back to the item.
        /// </summary>
        private void AtualizarProdutoVinculado(
            ProdutoXml item,
            string ean,
            int idFornecedor,
            int idProduto,
            MySqlConnection conexao,
            MySqlTransaction transacao)
        {
            const string sql = @"UPDATE produtos SET
                             descricao = CASE WHEN @atualizarDescricao = 1 THEN @desc ELSE descricao END,
                             codigo_barras = CASE WHEN @atualizarCodigo = 1 THEN @ean ELSE codigo_barras END,
                             unidade = @unidade,
                             preco_custo = @custo,
                             preco_venda = CASE WHEN @atualizarVenda = 1 THEN @precoVenda ELSE preco_venda END,
                             fornecedor_id = COALESCE(fornecedor_id, @idForn),
                             ncm = CASE WHEN CHAR_LENGTH(@ncm) = 8 THEN @ncm ELSE ncm END,
                             cest = CASE WHEN CHAR_LENGTH(@cest) = 7 THEN @cest ELSE cest END,
                             lote = CASE WHEN @lote <> '' THEN @lote ELSE lote END,
                             validade = CASE WHEN @validade IS NOT NULL THEN @validade ELSE validade END
                             WHERE id = @id";

            using var cmd = new MySqlCommand(sql, conexao, transacao);
            cmd.Parameters.AddWithValue("@atualizarDescricao", item.AtualizarDescricaoPeloXml ? 1 : 0);
            cmd.Parameters.AddWithValue("@desc", item.Descricao);
            cmd.Parameters.AddWithValue("@atualizarCodigo", item.AtualizarCodigoBarrasPeloXml ? 1 : 0);
            cmd.Parameters.AddWithValue("@ean", ean);
            cmd.Parameters.AddWithValue("@unidade", EstoqueImportacaoXmlService.NormalizarUnidade(item.Unidade));
            cmd.Parameters.AddWithValue("@custo", item.ValorUnitario);
            cmd.Parameters.AddWithValue("@precoVenda", ObterPrecoVendaParaGravar(item));
            cmd.Parameters.AddWithValue("@atualizarVenda", item.AtualizarPrecoVenda ? 1 : 0);
            cmd.Parameters.AddWithValue("@idForn", idFornecedor);
            // Dots are removed before the SQL length test, so an NCM such as "2202.10.00" is
            // written as eight digits.
            cmd.Parameters.AddWithValue("@ncm", item.NCM.Replace(".", ""));
            cmd.Parameters.AddWithValue("@cest", ValorDbCest(item.CEST));
            cmd.Parameters.AddWithValue("@lote", item.Lote.Trim().ToUpper());
            cmd.Parameters.AddWithValue("@validade", item.Validade.HasValue ? item.Validade!.Value.Date : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@id", idProduto);
            cmd.ExecuteNonQuery();

            bool saldoConferidoManualmente = item.EstoqueAtualEditadoManualmente || item.EstoqueAposEditadoManualmente;
            // The plan turns database stock, entry quantity and expected final stock into the
            // stock change; a manual stock edit makes it an adjustment to the confirmed balance
            // instead of a plain entry.
            PlanoEstoqueImportacaoXml plano = EstoqueImportacaoXmlService.CriarPlano(
                item.EstoqueAtualBanco,
                item.Quantidade,
                item.EstoqueApos,
                saldoConferidoManualmente);

            // Negative stock is not allowed here; if the movement service refuses, the exception
            // rolls back the whole import.
            EstoqueMovimentoResultado movimento = EstoqueMovimentoService.Movimentar(
                conexao,
                transacao,
                idProduto,
                plano.Variacao,
                permitirEstoqueNegativo: false,
                tipo: plano.UsaSaldoConferidoManualmente ? "AJUSTE_ENTRADA_XML" : "ENTRADA_COMPRA_XML",
                origem: "IMPORTACAO_XML_NFE",
                observacao: MontarObservacaoMovimentoXml(plano.UsaSaldoConferidoManualmente),
                estoqueEsperado: plano.EstoqueEsperado,
                compra: CriarEntradaCompra(item, idFornecedor));

            item.EstoqueAtual = movimento.EstoqueAnterior;
            item.EstoqueAtualBanco = movimento.EstoqueAnterior;
            item.EstoqueApos = movimento.EstoqueAtual;
        }

        /// <summary>
        /// Inserts the product with zero stock, then posts the entry as a movement so the initial
        /// stock has a movement record. The same CSOSN fills both CSOSN columns, icms_origem is
        /// NULL, and a blank lot or validity is stored as NULL.
        /// </summary>
        private void InserirProdutoNovo(
            ProdutoXml item,
            string ean,
            int idFornecedor,
            MySqlConnection conexao,
            MySqlTransaction transacao)
        {
            const string sql = @"INSERT INTO produtos
                            (codigo_barras, descricao, preco_custo, preco_venda, estoque, unidade, ncm, cest, cfop, icms_origem, icms_csosn, csosn, fornecedor_id, ativo, permite_desconto, lote, validade)
                            VALUES (@ean, @desc, @custo, @venda, 0, @un, @ncm, @cest, @cfop, @origem, @csosn, @csosn, @idForn, 1, 1, @lote, @validade)";

            using var cmd = new MySqlCommand(sql, conexao, transacao);
            cmd.Parameters.AddWithValue("@ean", ean);
            cmd.Parameters.AddWithValue("@desc", item.Descricao);
            cmd.Parameters.AddWithValue("@custo", item.ValorUnitario);
            cmd.Parameters.AddWithValue("@venda", ObterPrecoVendaParaGravar(item));
            cmd.Parameters.AddWithValue("@un", EstoqueImportacaoXmlService.NormalizarUnidade(item.Unidade));
            cmd.Parameters.AddWithValue("@ncm", item.NCM.Replace(".", ""));
            cmd.Parameters.AddWithValue("@cest", ValorDbCest(item.CEST));
            cmd.Parameters.AddWithValue("@cfop", NormalizarCodigoFiscal(item.CFOP, 4));
            cmd.Parameters.AddWithValue("@origem", DBNull.Value);
            cmd.Parameters.AddWithValue("@csosn", NormalizarCodigoFiscal(item.CSOSN, 3));
            cmd.Parameters.AddWithValue("@idForn", idFornecedor);
            cmd.Parameters.AddWithValue("@lote", string.IsNullOrWhiteSpace(item.Lote) ? (object)DBNull.Value : item.Lote.Trim().ToUpper());
            cmd.Parameters.AddWithValue("@validade", item.Validade.HasValue ? item.Validade!.Value.Date : (object)DBNull.Value);
            cmd.ExecuteNonQuery();
            // checked turns an id beyond the int range into an OverflowException, which rolls back
            // the import instead of wrapping around.
            int idNovo = checked((int)cmd.LastInsertedId);

            // O cadastro inicial grava estoque = 0 e o movimento registra a entrada real.
            bool saldoConferidoManualmente = item.EstoqueAtualEditadoManualmente || item.EstoqueAposEditadoManualmente;
            // For a new product, EstoqueApos is the entry quantity plus any stock the user typed,
            // so a manual value is posted in full from zero.
            EstoqueMovimentoResultado movimento = EstoqueMovimentoService.Movimentar(
                conexao,
                transacao,
                idNovo,
                item.EstoqueApos,
                permitirEstoqueNegativo: false,
                tipo: saldoConferidoManualmente ? "AJUSTE_ENTRADA_XML" : "ENTRADA_COMPRA_XML",
                origem: "IMPORTACAO_XML_NFE",
                observacao: MontarObservacaoMovimentoXml(saldoConferidoManualmente),
                compra: CriarEntradaCompra(item, idFornecedor));

            item.IdLocalVinculado = idNovo;
            item.EstoqueAtual = movimento.EstoqueAnterior;
            item.EstoqueAtualBanco = movimento.EstoqueAnterior;
            item.EstoqueApos = movimento.EstoqueAtual;
        }

        /// <summary>
        /// Builds the purchase record for the stock movement. With one lot or none it is used as
        /// is. With several, the lots must add up to the XML quantity within 0.001, and the
        /// converted quantity is split proportionally with three decimals, the last lot taking the
        /// remainder: three equal lots of an entry of 10 get 3.333, 3.333 and 3.334.
        /// </summary>
        private EntradaCompraLote CriarEntradaCompra(ProdutoXml item, int fornecedorId)
        {
            var entrada = new EntradaCompraLote(
                fornecedorId,
                numeroNota, item.Codigo, Math.Round(item.Quantidade, 3),
                item.ValorUnitario, item.Lote, item.Validade);

            if (item.LotesXml.Count <= 1)
                return entrada;

            decimal soma = item.LotesXml.Sum(l => l.Quantidade);
            if (item.QuantidadeXmlOriginal <= 0 || Math.Abs(soma - item.QuantidadeXmlOriginal) > 0.001m)
                throw new InvalidOperationException(
                    "A soma dos lotes do XML de " + item.Descricao + " difere da quantidade do item. Confira a nota antes de importar.");

            var atuais = new List<ParcelaLote>();
            decimal acumulado = 0;
            for (int i = 0; i < item.LotesXml.Count; i++)
            {
                var lote = item.LotesXml[i];
                decimal proporcional = i == item.LotesXml.Count - 1
                    ? entrada.Quantidade - acumulado
                    : Math.Round(lote.Quantidade * entrada.Quantidade / item.QuantidadeXmlOriginal, 3);

                atuais.Add(lote with { Quantidade = proporcional });
                acumulado += proporcional;
            }

            return entrada with { Lotes = atuais };
        }

        /// <summary>
        /// Observation stored with the movement: note number and key, plus a marker when the final
        /// balance was confirmed by hand.
        /// </summary>
        private string MontarObservacaoMovimentoXml(bool saldoConferidoManualmente)
        {
            string observacao = $"Entrada pela importação da NF-e {numeroNota}. Chave: {chaveAcessoNota}.";
            if (saldoConferidoManualmente)
                observacao += " Saldo final conferido manualmente.";
            return observacao;
        }

        /// <summary>
        /// Keywords are normalised words of at least four characters, with duplicates dropped and
        /// their order kept, so short tokens such as "KG" or "1" do not count.
        /// </summary>
        private static List<string> ObterPalavrasChave(string texto)
        {
            return NormalizarTextoBusca(texto)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Length >= 4)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Returns 0 for descriptions that differ in standalone numbers or units; otherwise it
        /// returns the shared keywords divided by the larger keyword count, from 0 to 1.
        /// </summary>
        private static decimal CalcularSimilaridadeNome(string nomeXml, string nomeSistema)
        {
            if (!DescricoesCompativeisParaVinculo(nomeXml, nomeSistema))
                return 0m;

            var palavrasXml = ObterPalavrasChave(nomeXml);
            var palavrasSistema = ObterPalavrasChave(nomeSistema);

            if (palavrasXml.Count == 0 || palavrasSistema.Count == 0)
                return 0m;

            int comuns = palavrasXml.Count(p => palavrasSistema.Contains(p));
            int maior = Math.Max(palavrasXml.Count, palavrasSistema.Count);

            return (decimal)comuns / maior;
        }

        /// <summary>
        /// Compatible unless both texts have standalone numbers and the sets differ, or both have
        /// unit words and those sets differ: "LEITE 1 L" against "LEITE 1 LT" fails on the units.
        /// Numbers joined to letters, such as "5KG", are not standalone and are ignored.
        /// </summary>
        private static bool DescricoesCompativeisParaVinculo(string nomeXml, string nomeSistema)
        {
            string xmlNormalizado = NormalizarTextoBusca(nomeXml);
            string sistemaNormalizado = NormalizarTextoBusca(nomeSistema);

            // Números em descrições completas indicam marca, dosagem ou embalagem.
            // Exemplo: BIG BURGUER 450 g não pode virar o BIG BURGUER 180 g.
            var numerosXml = Regex.Matches(xmlNormalizado, @"\b\d+\b").Select(m => m.Value).ToHashSet(StringComparer.Ordinal);
            var numerosSistema = Regex.Matches(sistemaNormalizado, @"\b\d+\b").Select(m => m.Value).ToHashSet(StringComparer.Ordinal);
            if (numerosXml.Count > 0 && numerosSistema.Count > 0 && !numerosXml.SetEquals(numerosSistema))
                return false;

            var unidadesXml = ObterUnidadesDaDescricao(xmlNormalizado);
            var unidadesSistema = ObterUnidadesDaDescricao(sistemaNormalizado);
            return unidadesXml.Count == 0 || unidadesSistema.Count == 0 || unidadesXml.SetEquals(unidadesSistema);
        }

        /// <summary>
        /// Recognises only whole tokens from this fixed list, so "500ML" is not seen as a unit but
        /// "500 ML" is.
        /// </summary>
        private static HashSet<string> ObterUnidadesDaDescricao(string texto)
        {
            var unidades = new HashSet<string>(StringComparer.Ordinal)
            {
                "KG", "G", "GR", "GRAMA", "GRAMAS", "MG", "L", "LT", "LITRO", "LITROS", "ML",
                "UN", "UND", "UNIDADE", "UNIDADES", "CX", "CAIXA", "CAIXAS"
            };
            return texto.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(unidades.Contains)
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Upper-cases, removes accents by decomposing and dropping combining marks, and turns
        /// punctuation into spaces: "Açúcar, refinado" becomes "ACUCAR  REFINADO", whose double
        /// space is removed by the later splits.
        /// </summary>
        private static string NormalizarTextoBusca(string texto)
        {
            string upper = (texto ?? string.Empty).Trim().ToUpperInvariant();
            string normalizado = upper.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder();

            foreach (char c in normalizado)
            {
                UnicodeCategory categoria = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);

                if (categoria == UnicodeCategory.NonSpacingMark)
                    continue;

                // Substitui pontuação por espaço para "ARROZ. " e "ARROZ" virarem iguais.
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Copies the imported file to XML_Entradas under the application folder, in a year_month
        /// subfolder, named by the access key, replacing an existing copy. Errors are swallowed
        /// because the import has already been committed.
        /// </summary>
        private void SalvarCopiaXml()
        {
            try
            {
                string pastaBase = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XML_Entradas", DateTime.Now.ToString("yyyy_MM"));
                if (!Directory.Exists(pastaBase))
                    Directory.CreateDirectory(pastaBase);

                string caminhoDestino = Path.Combine(pastaBase, chaveAcessoNota + ".xml");
                File.Copy(txtArquivo.Text, caminhoDestino, true);
            }
            catch { }
        }

        /// <summary>
        /// Returns the window to its initial state: labels, status, both grids and lists, all note
        /// and supplier fields, and Confirm disabled, which is what lets Window_Closing skip its
        /// warning.
        /// </summary>
        private void ResetarTela()
        {
            txtArquivo.Clear();
            lblFornecedor.Text = "-";
            lblNumeroNota.Text = "-";
            lblTotalNota.Text = "R$ 0,00";
            lblItensVinculados.Text = "0";
            lblItensNovos.Text = "0";
            lblItensDivergentes.Text = "0";
            lblQtdTotal.Text = "0";
            lblContasPagarResumo.Text = "Nenhuma parcela carregada";
            lblTotalContasPagar.Text = "Total financeiro: R$ 0,00";
            lblTotalContasPagar.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(77, 98, 96));
            lblStatus.Text = "Aguardando arquivo...";
            lblStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 203, 205));
            Confirmar.IsEnabled = false;
            listaProdutos.Clear();
            listaContasPagarXml.Clear();
            gridProdutos.ItemsSource = null;
            gridContasPagarXml.ItemsSource = null;
            chaveAcessoNota = "";
            numeroNota = "";
            nomeFornecedorNota = "";
            cnpjFornecedorNota = "";
            LimparDadosComplementaresFornecedor();
            valorTotalNota = 0;
        }
    }
}
