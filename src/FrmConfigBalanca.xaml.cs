/*
 * This window edits the scale setup in two parts: general settings for labels and the serial port,
 * and a list of label layouts that say where the PLU and the weight or price sit inside a scanned
 * barcode. CarregarTudo reads everything through BalancaConfigService into the configuracao field
 * and fills the controls. After that, selecting a row in the grid drives the layout editor.
 * layoutSelecionadoId records whether the editor holds a stored layout (above zero) or a new one
 * (zero), and the save, delete and import handlers act on it. Layouts can be tested against a
 * typed barcode and exported to or imported from a JSON file. Handlers that touch the database
 * open the shared connection and close it in their finally block.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmConfigBalanca : Window
    {
        /// <summary>
        /// Shared by every handler. Each handler opens it just before use and closes it in its own
        /// finally block, and con.con is the open connection that the service calls receive.
        /// </summary>
        private readonly Conexao con = new();
        /// <summary>
        /// Starts from the compatible default so the field is never null before the first load.
        /// CarregarTudo and SalvarGeral_Click replace it, and ExcluirLayout_Click reads its Layouts
        /// count.
        /// </summary>
        private ConfiguracaoBalanca configuracao = ConfiguracaoBalanca.CriarPadraoCompativel();
        /// <summary>
        /// Zero means the editor holds a layout that has not been saved yet, so saving it inserts a
        /// new row. A positive value means saving updates that row, delete is allowed, and import
        /// asks before overwriting.
        /// </summary>
        private int layoutSelecionadoId;

        public FrmConfigBalanca() => InitializeComponent();

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The preset combo is set before loading so AplicarModeloEtiqueta_Click has a choice.
            // If no item carries this tag, the first item is selected instead.
            SelecionarComboPorTag(cmbModeloEtiqueta, "RAMUZA_01");
            CarregarTudo();
        }

        /// <summary>
        /// selecionarId chooses which layout to reselect after a reload. For example,
        /// CarregarTudo(7) after saving id 7 reselects that layout. Zero or an unknown id falls
        /// back to the first layout, and an empty list leaves the editor on new-layout defaults.
        /// </summary>
        private void CarregarTudo(int selecionarId = 0)
        {
            try
            {
                con.AbrirConexao();
                configuracao = BalancaConfigService.Carregar(con.con);
                AplicarConfiguracaoGeral();

                // ToList hands the grid a fresh list on each reload, so the grid shows exactly
                // what was just read.
                gridLayouts.ItemsSource = configuracao.Layouts.ToList();
                var layoutSelecionado = configuracao.Layouts.FirstOrDefault(l => l.Id == selecionarId) ??
                                        configuracao.Layouts.FirstOrDefault();

                if (layoutSelecionado != null)
                {
                    // The editor is filled explicitly as well, because assigning an item that is
                    // already selected does not raise SelectionChanged.
                    gridLayouts.SelectedItem = layoutSelecionado;
                    PreencherEditor(layoutSelecionado);
                }
                else
                {
                    NovoEditor();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed connection, is only reported. The controls keep
                // whatever values they had before.
                MensagemBox.Show(
                    "Não foi possível carregar a configuração da balança: " + ex.Message,
                    "Balança",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Parity and stop bits are matched by the text the combo shows, while the protocol is
        /// matched by its Tag. A stored value that matches no item selects the first item.
        /// </summary>
        private void AplicarConfiguracaoGeral()
        {
            chkEtiquetaAtiva.IsChecked = configuracao.EtiquetaAtiva;
            chkFallbackLegado.IsChecked = configuracao.FallbackIdLegado;
            chkSerialAtiva.IsChecked = configuracao.SerialAtiva;
            txtPorta.Text = configuracao.PortaSerial;
            txtBaud.Text = configuracao.BaudRate.ToString();
            txtDataBits.Text = configuracao.DataBits.ToString();
            SelecionarComboPorTexto(cmbParidade, configuracao.Paridade);
            SelecionarComboPorTexto(cmbStopBits, configuracao.StopBits);
            SelecionarComboPorTag(cmbProtocoloSerial, configuracao.ProtocoloSerial);
        }

        private void SalvarGeral_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Everything is read from the controls first. A non-numeric baud rate or data-bits
                // value throws inside LerInteiro before the connection opens, so nothing is saved.
                // Combos with no selection fall back to the defaults given here.
                var novaConfiguracao = new ConfiguracaoBalanca
                {
                    EtiquetaAtiva = chkEtiquetaAtiva.IsChecked == true,
                    FallbackIdLegado = chkFallbackLegado.IsChecked == true,
                    SerialAtiva = chkSerialAtiva.IsChecked == true,
                    PortaSerial = txtPorta.Text.Trim(),
                    BaudRate = LerInteiro(txtBaud, "velocidade"),
                    Paridade = TextoCombo(cmbParidade, "None"),
                    DataBits = LerInteiro(txtDataBits, "bits de dados"),
                    StopBits = TextoCombo(cmbStopBits, "One"),
                    ProtocoloSerial = TagCombo(cmbProtocoloSerial, "5_DIGITOS_GRAMAS")
                };

                con.AbrirConexao();
                BalancaConfigService.SalvarGeral(con.con, novaConfiguracao);
                MensagemBox.Show(
                    "Configuração geral salva. Ela será aplicada na próxima abertura do PDV.",
                    "Balança",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Only the general settings are reloaded, so the layout editor and the grid keep
                // any unsaved changes.
                configuracao = BalancaConfigService.Carregar(con.con);
                AplicarConfiguracaoGeral();
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Não foi possível salvar: " + ex.Message,
                    "Balança",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Keyboard or code-driven selection fills the editor without moving the focus away from
        /// the grid.
        /// </summary>
        private void GridLayouts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridLayouts.SelectedItem is LayoutEtiquetaBalanca layout)
                AbrirLayoutNoEditor(layout, focarEditor: false);
        }

        /// <summary>
        /// Clicking a row also covers the row that is already selected, where SelectionChanged does
        /// not fire. That row is reloaded into the editor and the focus moves to it.
        /// </summary>
        private void GridLayouts_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicks that do not land inside a DataGridRow, such as on a header or empty space,
            // give null and are ignored.
            var linha = EncontrarAncestral<DataGridRow>(e.OriginalSource as DependencyObject);
            if (linha?.Item is LayoutEtiquetaBalanca layout)
                AbrirLayoutNoEditor(layout, focarEditor: true);
        }

        private void AbrirLayoutNoEditor(LayoutEtiquetaBalanca layout, bool focarEditor)
        {
            gridLayouts.SelectedItem = layout;
            PreencherEditor(layout);

            if (focarEditor)
            {
                scrollEditorLayout.ScrollToTop();
                txtNomeLayout.Focus();
                // The caret is placed at the end of the name so the user can keep typing without
                // selecting text first.
                txtNomeLayout.CaretIndex = txtNomeLayout.Text.Length;
            }
        }

        /// <summary>
        /// Copies every field of the layout into the editor and records its id so a later save
        /// updates that row. The test barcode is kept, so the same code can be retried against
        /// another layout.
        /// </summary>
        private void PreencherEditor(LayoutEtiquetaBalanca layout)
        {
            layoutSelecionadoId = layout.Id;
            txtNomeLayout.Text = layout.Nome;
            txtPrefixos.Text = layout.Prefixos;
            txtTamanhoCodigo.Text = layout.TamanhoCodigo.ToString();
            txtProdutoInicio.Text = layout.ProdutoInicio.ToString();
            txtProdutoTamanho.Text = layout.ProdutoTamanho.ToString();
            txtValorInicio.Text = layout.ValorInicio.ToString();
            txtValorTamanho.Text = layout.ValorTamanho.ToString();
            txtCasasDecimais.Text = layout.CasasDecimais.ToString();
            txtPrioridade.Text = layout.Prioridade.ToString();
            chkLayoutAtivo.IsChecked = layout.Ativo;
            chkValidarDv.IsChecked = layout.ValidarDigitoVerificador;
            SelecionarComboPorTag(cmbTipoConteudo, layout.TipoConteudoTexto);
            txtResultadoTeste.Text = "Informe um código para testar.";
        }

        private void NovoLayout_Click(object sender, RoutedEventArgs e)
        {
            gridLayouts.SelectedItem = null;
            NovoEditor();
        }

        /// <summary>
        /// The defaults describe a 13-digit code with prefix 2: a 5-digit PLU starting at position
        /// 2, then a 6-digit value starting at position 7 read with 3 decimals as a weight.
        /// Priority 50 is the default for new layouts.
        /// </summary>
        private void NovoEditor()
        {
            layoutSelecionadoId = 0;
            txtNomeLayout.Text = "Novo leiaute";
            txtPrefixos.Text = "2";
            txtTamanhoCodigo.Text = "13";
            txtProdutoInicio.Text = "2";
            txtProdutoTamanho.Text = "5";
            txtValorInicio.Text = "7";
            txtValorTamanho.Text = "6";
            txtCasasDecimais.Text = "3";
            txtPrioridade.Text = "50";
            chkLayoutAtivo.IsChecked = true;
            chkValidarDv.IsChecked = true;
            SelecionarComboPorTag(cmbTipoConteudo, "PESO");
            // Unlike PreencherEditor, this clears the test barcode as well.
            txtCodigoTeste.Clear();
            txtResultadoTeste.Text = "Configure os campos e informe uma etiqueta para testar.";
        }

        /// <summary>
        /// Fills the editor from a preset and resets the id to zero and the grid selection to none,
        /// so saving creates a new layout instead of altering the one that was selected. Only the
        /// editor changes; nothing reaches the database until SALVAR LEIAUTE.
        /// </summary>
        private void AplicarModeloEtiqueta_Click(object sender, RoutedEventArgs e)
        {
            string modelo = TagCombo(cmbModeloEtiqueta, "RAMUZA_01");

            layoutSelecionadoId = 0;
            gridLayouts.SelectedItem = null;
            txtPrefixos.Text = "2";
            txtTamanhoCodigo.Text = "13";
            txtProdutoInicio.Text = "2";
            // Presets share the prefix, code length, PLU start and priority 20. Only the fields
            // set inside the switch differ between them.
            txtPrioridade.Text = "20";
            chkLayoutAtivo.IsChecked = true;
            chkValidarDv.IsChecked = true;

            // Each case sets the PLU length, the value start and length, the decimals and the
            // content type. For example, the 02 preset reads a 4-digit PLU and a 5-digit weight
            // starting at 8 with 3 decimals. Any unknown tag falls to the default preset.
            switch (modelo)
            {
                case "RAMUZA_02":
                    txtNomeLayout.Text = "Ramuza 02 - peso, PLU 4";
                    txtProdutoTamanho.Text = "4";
                    txtValorInicio.Text = "8";
                    txtValorTamanho.Text = "5";
                    txtCasasDecimais.Text = "3";
                    SelecionarComboPorTag(cmbTipoConteudo, "PESO");
                    break;
                case "RAMUZA_03":
                    txtNomeLayout.Text = "Ramuza 03 - preço, PLU 5";
                    txtProdutoTamanho.Text = "5";
                    txtValorInicio.Text = "7";
                    txtValorTamanho.Text = "6";
                    txtCasasDecimais.Text = "2";
                    SelecionarComboPorTag(cmbTipoConteudo, "PRECO");
                    break;
                case "RAMUZA_04":
                    txtNomeLayout.Text = "Ramuza 04 - peso, PLU 5";
                    txtProdutoTamanho.Text = "5";
                    txtValorInicio.Text = "8";
                    txtValorTamanho.Text = "5";
                    txtCasasDecimais.Text = "3";
                    SelecionarComboPorTag(cmbTipoConteudo, "PESO");
                    break;
                case "RAMUZA_05":
                    txtNomeLayout.Text = "Ramuza 05 - peso, PLU 6";
                    txtProdutoTamanho.Text = "6";
                    txtValorInicio.Text = "8";
                    txtValorTamanho.Text = "5";
                    txtCasasDecimais.Text = "3";
                    SelecionarComboPorTag(cmbTipoConteudo, "PESO");
                    break;
                case "RAMUZA_06":
                    txtNomeLayout.Text = "Ramuza 06 - preço, PLU 6";
                    txtProdutoTamanho.Text = "6";
                    txtValorInicio.Text = "8";
                    txtValorTamanho.Text = "5";
                    txtCasasDecimais.Text = "2";
                    SelecionarComboPorTag(cmbTipoConteudo, "PRECO");
                    break;
                default:
                    txtNomeLayout.Text = "Ramuza 01 - preço, PLU 4";
                    txtProdutoTamanho.Text = "4";
                    txtValorInicio.Text = "7";
                    txtValorTamanho.Text = "6";
                    txtCasasDecimais.Text = "2";
                    SelecionarComboPorTag(cmbTipoConteudo, "PRECO");
                    break;
            }

            txtResultadoTeste.Text = "Modelo aplicado ao editor. Teste uma etiqueta e clique em SALVAR LEIAUTE.";
        }

        /// <summary>
        /// Builds a layout from the current editor text, saved or not. LerInteiro throws on the
        /// first non-numeric field, naming it, and callers run ValidarLayout on the result before
        /// using it.
        /// </summary>
        private LayoutEtiquetaBalanca ObterLayoutEditor() => new()
        {
            Id = layoutSelecionadoId,
            Nome = txtNomeLayout.Text.Trim(),
            Prefixos = txtPrefixos.Text.Trim(),
            TamanhoCodigo = LerInteiro(txtTamanhoCodigo, "tamanho do código"),
            ProdutoInicio = LerInteiro(txtProdutoInicio, "início do PLU"),
            ProdutoTamanho = LerInteiro(txtProdutoTamanho, "tamanho do PLU"),
            ValorInicio = LerInteiro(txtValorInicio, "início do valor"),
            ValorTamanho = LerInteiro(txtValorTamanho, "tamanho do valor"),
            CasasDecimais = LerInteiro(txtCasasDecimais, "casas decimais"),
            Prioridade = LerInteiro(txtPrioridade, "prioridade"),
            TipoConteudoTexto = TagCombo(cmbTipoConteudo, "PRECO"),
            Ativo = chkLayoutAtivo.IsChecked == true,
            ValidarDigitoVerificador = chkValidarDv.IsChecked == true
        };

        /// <summary>
        /// Validation runs before the connection opens, so a layout rejected by ValidarLayout never
        /// reaches the database.
        /// </summary>
        private void SalvarLayout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var layout = ObterLayoutEditor();
                if (!EtiquetaBalancaService.ValidarLayout(layout, out string erro))
                    throw new InvalidOperationException(erro);

                con.AbrirConexao();
                // The returned id belongs to the inserted or updated row, and the reload uses it
                // to reselect that layout.
                int idSalvo = BalancaConfigService.SalvarLayout(con.con, layout);
                MensagemBox.Show("Leiaute salvo com sucesso.", "Balança", MessageBoxButton.OK, MessageBoxImage.Information);
                CarregarTudo(idSalvo);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível salvar o leiaute: " + ex.Message, "Balança", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Checks run in a fixed order: no stored layout in the editor, then the last remaining
        /// layout (the count includes inactive ones), then the user's confirmation.
        /// </summary>
        private void ExcluirLayout_Click(object sender, RoutedEventArgs e)
        {
            if (layoutSelecionadoId <= 0) return;
            if (configuracao.Layouts.Count <= 1)
            {
                MensagemBox.Show("Mantenha ao menos um leiaute cadastrado. Você pode desativá-lo.", "Balança", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MensagemBox.Show("Deseja excluir o leiaute selecionado?", "Balança", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                con.AbrirConexao();
                BalancaConfigService.ExcluirLayout(con.con, layoutSelecionadoId);
                // Reloading with no id selects the first remaining layout.
                CarregarTudo();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível excluir: " + ex.Message, "Balança", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Exports what the editor currently shows, including unsaved edits, after the same
        /// validation as saving. The layout id is not written to the file. Cancelling the dialog
        /// returns without a message, and no database connection is used.
        /// </summary>
        private void ExportarLayout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var layout = ObterLayoutEditor();
                if (!EtiquetaBalancaService.ValidarLayout(layout, out string erro))
                    throw new InvalidOperationException(erro);

                var dialogo = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exportar configuração da etiqueta",
                    Filter = "Configuração de etiqueta (*.json)|*.json",
                    FileName = "configuracao_etiqueta_balanca.json",
                    AddExtension = true,
                    DefaultExt = ".json",
                    OverwritePrompt = true
                };

                if (dialogo.ShowDialog(this) != true)
                    return;

                // Formato and Versao come from the property initialisers of the file class, so
                // every exported file carries the markers that import checks.
                string conteudo = System.Text.Json.JsonSerializer.Serialize(
                    ArquivoConfiguracaoEtiqueta.Criar(layout),
                    OpcoesJsonEtiqueta);
                System.IO.File.WriteAllText(dialogo.FileName, conteudo);
                MensagemBox.Show("Configuração da etiqueta exportada com sucesso.", "Balança", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível exportar a configuração: " + ex.Message, "Balança", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs in order: size check, read, format and version check, conversion, validation,
        /// optional confirmation, save and reload. Any step that throws stops the import before the
        /// database is touched.
        /// </summary>
        private void ImportarLayout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialogo = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Importar configuração da etiqueta",
                    Filter = "Configuração de etiqueta (*.json)|*.json",
                    CheckFileExists = true,
                    Multiselect = false
                };

                if (dialogo.ShowDialog(this) != true)
                    return;

                var arquivo = new System.IO.FileInfo(dialogo.FileName);
                // The length is checked before the file is read: zero bytes or more than 65536
                // bytes are rejected.
                if (arquivo.Length <= 0 || arquivo.Length > 65536)
                    throw new InvalidOperationException("O arquivo de configuração está vazio ou excede 64 KB.");

                string conteudo = System.IO.File.ReadAllText(dialogo.FileName);
                var importado = System.Text.Json.JsonSerializer.Deserialize<ArquivoConfiguracaoEtiqueta>(
                    conteudo,
                    OpcoesJsonEtiqueta);

                // A JSON null gives a null result. Formato must match the expected constant
                // ignoring case, and only Versao 1 is accepted.
                if (importado == null ||
                    !string.Equals(importado.Formato, ArquivoConfiguracaoEtiqueta.FormatoEsperado, StringComparison.OrdinalIgnoreCase) ||
                    importado.Versao != 1)
                {
                    throw new InvalidOperationException("O arquivo não é uma configuração de etiqueta compatível.");
                }

                // The imported layout takes the editor's id. With a stored layout open, that row
                // is replaced; with zero, a new layout is inserted.
                var layout = importado.ConverterParaLayout(layoutSelecionadoId);
                if (!EtiquetaBalancaService.ValidarLayout(layout, out string erro))
                    throw new InvalidOperationException("Configuração inválida: " + erro);

                // The question is asked only when an existing layout would be overwritten.
                // Declining returns before the connection opens.
                if (layoutSelecionadoId > 0 &&
                    MensagemBox.Show(
                        "A configuração importada substituirá o leiaute selecionado. Deseja continuar?",
                        "Importar configuração",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                con.AbrirConexao();
                int idSalvo = BalancaConfigService.SalvarLayout(con.con, layout);
                CarregarTudo(idSalvo);
                MensagemBox.Show(
                    "Configuração da etiqueta importada e salva com sucesso.",
                    "Balança",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível importar a configuração: " + ex.Message,
                    "Balança", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Interprets the typed code against the editor's layout alone, saved or not, then looks up
        /// the product by the extracted PLU to show the computed weight and total.
        /// </summary>
        private void TestarEtiqueta_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var layout = ObterLayoutEditor();
                var resultado = EtiquetaBalancaService.Interpretar(txtCodigoTeste.Text, new[] { layout });
                if (!resultado.Reconhecida || !resultado.Valida)
                {
                    // An empty Erro means the code was not recognised by this layout. A non-empty
                    // Erro explains why a recognised code was rejected.
                    txtResultadoTeste.Text = resultado.Erro.Length > 0
                        ? "Etiqueta inválida: " + resultado.Erro
                        : "O código não corresponde ao prefixo configurado.";
                    return;
                }

                // Weight is shown with three decimals in kilograms, and price in the current
                // culture's currency format.
                string descricaoCampo = resultado.TipoConteudo == TipoConteudoEtiquetaBalanca.Peso
                    ? $"Peso: {resultado.ValorCampo:N3} kg"
                    : $"Preço total: {resultado.ValorCampo:C2}";

                var produto = ConsultarProdutoTeste(resultado.Plu, out decimal precoProduto, out string unidade);
                string calculo = string.Empty;
                // Needs a found product with a positive price, which also keeps the division below
                // from dividing by zero.
                if (produto.Length > 0 && precoProduto > 0m)
                {
                    // Worked example: a price label of 12.50 for a product at 25.00 per kg gives a
                    // weight of 0.500. A weight label of 0.750 at 20.00 gives a total of 15.00,
                    // rounded to two places away from zero.
                    decimal pesoCalculado = resultado.TipoConteudo == TipoConteudoEtiquetaBalanca.Peso
                        ? resultado.ValorCampo
                        : resultado.ValorCampo / precoProduto;
                    decimal totalCalculado = resultado.TipoConteudo == TipoConteudoEtiquetaBalanca.Peso
                        ? Math.Round(resultado.ValorCampo * precoProduto, 2, MidpointRounding.AwayFromZero)
                        : resultado.ValorCampo;
                    calculo = $"\nProduto: {produto} ({unidade})\nPeso calculado: {pesoCalculado:N3} kg\nTotal: {totalCalculado:C2}";
                }
                else
                {
                    calculo = "\nNenhum produto com esse PLU foi encontrado.";
                }

                txtResultadoTeste.Text = $"Leiaute: {layout.Nome}\nPLU: {resultado.Plu}\n{descricaoCampo}{calculo}";
            }
            catch (Exception ex)
            {
                txtResultadoTeste.Text = "Não foi possível testar: " + ex.Message;
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Matches plu_balanca first. When the legacy fallback box is ticked, it also matches a
        /// product without plu_balanca whose id equals the PLU. The ORDER BY puts an exact
        /// plu_balanca match first, and LIMIT 1 keeps one row. The checkbox is read directly, so an
        /// unsaved toggle affects the test.
        /// </summary>
        private string ConsultarProdutoTeste(string plu, out decimal preco, out string unidade)
        {
            preco = 0m;
            unidade = string.Empty;
            // The connection is left open here and closed by the caller's finally block.
            con.AbrirConexao();
            using var cmd = new MySqlCommand(@"
SELECT descricao, preco_venda, unidade
FROM produtos
WHERE plu_balanca = @plu
   OR (@fallback = 1 AND plu_balanca IS NULL AND id = @plu)
ORDER BY CASE WHEN plu_balanca = @plu THEN 0 ELSE 1 END
LIMIT 1", con.con);
            cmd.Parameters.AddWithValue("@plu", plu);
            cmd.Parameters.AddWithValue("@fallback", chkFallbackLegado.IsChecked == true ? 1 : 0);
            using var reader = cmd.ExecuteReader();
            // An empty return means no product was found, and TestarEtiqueta_Click checks for
            // exactly that.
            if (!reader.Read()) return string.Empty;

            // A NULL price makes Convert.ToDecimal throw, and the caller shows that as a failed
            // test.
            preco = Convert.ToDecimal(reader["preco_venda"]);
            unidade = reader["unidade"]?.ToString() ?? string.Empty;
            return reader["descricao"]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Trims the text and parses it with int.TryParse. Failure throws with the field's name,
        /// which aborts the whole save or test and reaches the user through the caller's message.
        /// </summary>
        private static int LerInteiro(TextBox campo, string nome)
        {
            if (!int.TryParse(campo.Text.Trim(), out int valor))
                throw new InvalidOperationException($"Informe um número válido para {nome}.");
            return valor;
        }

        /// <summary>
        /// Returns the shown text of the selected item, or the default when nothing is selected or
        /// the content is null.
        /// </summary>
        private static string TextoCombo(ComboBox combo, string padrao) =>
            combo.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? padrao : padrao;

        /// <summary>
        /// Same as TextoCombo but reads the Tag, which holds the stored code rather than the label.
        /// </summary>
        private static string TagCombo(ComboBox combo, string padrao) =>
            combo.SelectedItem is ComboBoxItem item ? item.Tag?.ToString() ?? padrao : padrao;

        /// <summary>
        /// Matching ignores case. An unmatched text selects the first item, and an empty combo ends
        /// up with no selection.
        /// </summary>
        private static void SelecionarComboPorTexto(ComboBox combo, string texto)
        {
            combo.SelectedItem =
                combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), texto, StringComparison.OrdinalIgnoreCase)) ??
                combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        private static void SelecionarComboPorTag(ComboBox combo, string tag)
        {
            combo.SelectedItem =
                combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase)) ??
                combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        }

        /// <summary>
        /// Opens the equipment window as a modal dialog owned by this one, so it stays on top until
        /// it is closed.
        /// </summary>
        private void Equipamentos_Click(object sender, RoutedEventArgs e)
        {
            new FrmBalancasIntegracao { Owner = this }.ShowDialog();
        }

        private void Fechar_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Shared by export and import: indented output, and case-insensitive property names so
        /// hand-edited files still load.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions OpcoesJsonEtiqueta = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Shape of the exported JSON. Formato and Versao are initialised so export writes them and
        /// import can check them. The layout id is not part of the file.
        /// </summary>
        private sealed class ArquivoConfiguracaoEtiqueta
        {
            public const string FormatoEsperado = "SELVINIA_ETIQUETA_BALANCA";

            public string Formato { get; set; } = FormatoEsperado;
            public int Versao { get; set; } = 1;
            public string Nome { get; set; } = string.Empty;
            public bool Ativo { get; set; }
            public string Prefixos { get; set; } = string.Empty;
            public int TamanhoCodigo { get; set; }
            public int ProdutoInicio { get; set; }
            public int ProdutoTamanho { get; set; }
            public string TipoConteudo { get; set; } = "PRECO";
            public int ValorInicio { get; set; }
            public int ValorTamanho { get; set; }
            public int CasasDecimais { get; set; }
            public bool ValidarDigitoVerificador { get; set; }
            public int Prioridade { get; set; }

            /// <summary>
            /// Copies every layout field except Id, so the file can be imported on another
            /// database.
            /// </summary>
            public static ArquivoConfiguracaoEtiqueta Criar(LayoutEtiquetaBalanca layout) => new()
            {
                Nome = layout.Nome,
                Ativo = layout.Ativo,
                Prefixos = layout.Prefixos,
                TamanhoCodigo = layout.TamanhoCodigo,
                ProdutoInicio = layout.ProdutoInicio,
                ProdutoTamanho = layout.ProdutoTamanho,
                TipoConteudo = layout.TipoConteudoTexto,
                ValorInicio = layout.ValorInicio,
                ValorTamanho = layout.ValorTamanho,
                CasasDecimais = layout.CasasDecimais,
                ValidarDigitoVerificador = layout.ValidarDigitoVerificador,
                Prioridade = layout.Prioridade
            };

            /// <summary>
            /// Deserialised strings can be null, so Nome and Prefixos are trimmed with a fallback
            /// to empty. TipoConteudo is passed through unchanged for ValidarLayout to judge.
            /// </summary>
            public LayoutEtiquetaBalanca ConverterParaLayout(int id) => new()
            {
                Id = id,
                Nome = Nome?.Trim() ?? string.Empty,
                Ativo = Ativo,
                Prefixos = Prefixos?.Trim() ?? string.Empty,
                TamanhoCodigo = TamanhoCodigo,
                ProdutoInicio = ProdutoInicio,
                ProdutoTamanho = ProdutoTamanho,
                TipoConteudoTexto = TipoConteudo,
                ValorInicio = ValorInicio,
                ValorTamanho = ValorTamanho,
                CasasDecimais = CasasDecimais,
                ValidarDigitoVerificador = ValidarDigitoVerificador,
                Prioridade = Prioridade
            };
        }
    }
}
