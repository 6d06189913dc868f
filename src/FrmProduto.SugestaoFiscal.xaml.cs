/*
 * Supports the product registration window with button tooltips and theme repainting, loading one
 * product into the form for viewing, input filters for numeric and quantity boxes, and the fiscal
 * suggestion button. The suggestion flow asks four sources in a fixed order and stops at the first
 * one that returns a suggestion: a similar saved product, the learned keyword table, the CEST
 * table, then a built-in rule. Each database source opens and closes the shared connection `con`
 * itself. A suggestion only fills empty NCM/CEST boxes unless the user agrees to replace values
 * that differ. Small helpers normalize fiscal codes and select combo items by their leading
 * numeric code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        /// <summary>
        /// Maps known button names to fixed hint texts. Any other name falls back to the button's
        /// current ToolTip text, which is null when no tooltip is set.
        /// </summary>
        private static string ObterTooltipAtalhoProduto(Button botao)
        {
            string nome = botao.Name ?? string.Empty;

            string atalho = nome switch
            {
                "NovaMarca" => "Adicionar uma nova marca.",
                "NovaCat" => "Cadastrar uma nova categoria.",
                "NovoForn" => "Cadastrar um novo fornecedor.",
                "BtnProcurarNcm" => "Pesquisar e selecionar um código NCM.",
                "btnBuscarCest" => "Pesquisar e selecionar um código CEST.",
                "btnNovoCest" => "Cadastrar um novo código CEST.",
                "ImprimirEstoque" => "Imprimir a posição atual do estoque.",
                "HistoricoBaixas" => "Consultar entradas, saídas e ajustes do estoque.",
                "btnMovimentarEstoque" => "Registrar entrada, saída ou inventário deste produto.",
                "EstoqueBaixo" => "Abrir a lista de produtos com estoque baixo.",
                "Novo" => "Preparar o formulário para cadastrar um novo produto.",
                "Salvar" => "Salvar os dados do produto.",
                "Editar" => "Editar ou confirmar as alterações do produto selecionado.",
                "Excluir" => "Excluir o produto selecionado.",
                "Cancelar" => "Cancelar as alterações e limpar o formulário.",
                "btnVarinha" => "Sugerir automaticamente os dados fiscais pela descrição.",
                _ => null
            };

            // The switch yields null for unlisted names, and that null is what lets the existing
            // tooltip win.
            return atalho ?? botao.ToolTip?.ToString();
        }

        /// <summary>
        /// Builds button content as the label followed by a smaller, bold, superscript run. The
        /// leading space keeps the shortcut from touching the label text.
        /// </summary>
        private static TextBlock CriarConteudoComAtalho(string texto, string atalho)
        {
            var textBlock = new TextBlock
            {
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            textBlock.Inlines.Add(new Run(texto));
            textBlock.Inlines.Add(new Run(" " + atalho)
            {
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                BaselineAlignment = BaselineAlignment.Superscript
            });

            return textBlock;
        }

        private void AtualizarTextosBotoesPremium()
        {
            // Visits every Button below this window, so buttons nested in panels or groups are
            // repainted too.
            foreach (Button botao in AppTemaService.EnumerarDescendentes<Button>(this))
            {
                AtualizarTextoBotaoPremium(botao);
            }
        }

        private static void AtualizarTextoBotaoPremium(Button botao)
        {
            // Copies the button's current Foreground onto every TextBlock inside it, so this must
            // run after the button colours are set. Only text blocks tagged with the marker string
            // also get an opacity: 0.96 when enabled and 0.88 when disabled.
            foreach (TextBlock textBlock in AppTemaService.EnumerarDescendentes<TextBlock>(botao))
            {
                textBlock.Foreground = botao.Foreground;

                if (Equals(textBlock.Tag, "__ATALHO_VISUAL__"))
                {
                    textBlock.Opacity = botao.IsEnabled ? 0.96 : 0.88;
                }
            }
        }

        /// <summary>
        /// Paints the print-stock button with fixed teal and white colours whatever the theme. Only
        /// the border colour and the shadow strength follow IsEnabled. Opacity is forced to 1.0, so
        /// a disabled button is shown by a dimmer border and a flatter shadow rather than by
        /// fading.
        /// </summary>
        private void ForcarVisualBotaoImprimirEstoque()
        {
            if (ImprimirEstoque == null)
                return;

            bool habilitado = ImprimirEstoque.IsEnabled;

            ImprimirEstoque.Background = Cor("#0F766E");
            ImprimirEstoque.Foreground = Brushes.White;
            ImprimirEstoque.BorderBrush = Cor(habilitado ? "#2AA79E" : "#526168");
            ImprimirEstoque.BorderThickness = new Thickness(1);
            ImprimirEstoque.Opacity = 1.0;

            ImprimirEstoque.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = habilitado ? 0.24 : 0.10,
                BlurRadius = habilitado ? 12 : 6,
                ShadowDepth = habilitado ? 3 : 1
            };

            // Content is rebuilt first, and text colouring runs last so the rebuilt text blocks
            // pick up the white Foreground set above.
            AtualizarConteudoBotaoPremium(ImprimirEstoque);
            AtualizarTextoBotaoPremium(ImprimirEstoque);
        }

        private static SolidColorBrush Cor(string hex)
        {
            // A new converter is made on each call. ConvertFromString throws for a string that is
            // not a valid colour, and the cast assumes a solid colour result such as "#0F766E".
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }
        /// <summary>
        /// Loads one product by id, with its supplier name from a LEFT JOIN, into the form and
        /// leaves it in view mode. If no row matches, the form is left untouched. Any exception is
        /// reported through MensagemErroService, and the connection is closed in finally in every
        /// case.
        /// </summary>
        private void BuscarProdutoParaEdicaoDireta(int id)
        {
            try
            {
                con.AbrirConexao();

                sql =
                    "SELECT p.*, f.nome AS fornecedor_nome " +
                    "FROM produtos p " +
                    "LEFT JOIN fornecedores f ON p.fornecedor_id = f.id " +
                    "WHERE p.id = @id";

                cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@id", id);

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                if (dt.Rows.Count > 0)
                {
                    if (!string.IsNullOrWhiteSpace(txtBuscar.Text))
                        txtBuscar.Clear();

                    DataRow row = dt.Rows[0];

                    // idSelecionado keeps the loaded id as text. The stock movement button is
                    // enabled only when that text is not empty.
                    idSelecionado = row["id"]?.ToString() ?? string.Empty;
                    btnMovimentarEstoque.IsEnabled = !string.IsNullOrWhiteSpace(idSelecionado);

                    txtCodigoBarra.Text = row["codigo_barras"]?.ToString() ?? string.Empty;
                    txtDescricao.Text = row["descricao"]?.ToString() ?? string.Empty;
                    cbCategoria.Text = row["categoria"]?.ToString() ?? string.Empty;
                    txtMarca.Text = row["marca"]?.ToString() ?? string.Empty;

                    // FORNECEDOR ID
                    if (row["fornecedor_id"] != DBNull.Value)
                    {
                        // A NULL supplier clears the combo instead of keeping the previous
                        // product's supplier. The id is passed as a string, so the match depends
                        // on how the combo's values are typed.
                        cbFornecedor.SelectedValue = row["fornecedor_id"].ToString();
                    }
                    else
                    {
                        cbFornecedor.SelectedIndex = -1;
                    }

                    // This column, like ncm and cest below, is read without a DBNull check.
                    // DBNull.ToString() gives an empty string, so a NULL value shows as an empty
                    // box.
                    cbUnidade.Text = row["unidade"].ToString();

                    // NULL prices and stock become 0 rather than failing the conversion.
                    decimal custo = row["preco_custo"] != DBNull.Value
                        ? Convert.ToDecimal(row["preco_custo"])
                        : 0;

                    decimal venda = row["preco_venda"] != DBNull.Value
                        ? Convert.ToDecimal(row["preco_venda"])
                        : 0;

                    // ESTOQUE DECIMAL (KG/UN)
                    decimal estoque = row["estoque"] != DBNull.Value
                        ? Convert.ToDecimal(row["estoque"])
                        : 0;

                    // Minimum stock is turned into an int. Convert.ToInt32 rounds a fractional
                    // decimal to the nearest even number, so 2.5 becomes 2.
                    int est_min = row["estoque_minimo"] != DBNull.Value
                        ? Convert.ToInt32(row["estoque_minimo"])
                        : 0;

                    // FORMATA PARA ESTOQUE
                    txtCusto.Text = custo.ToString("N2");
                    // "N2" follows the current culture. Under pt-BR, 1234.5 is shown as
                    // "1.234,50".
                    txtVenda.Text = venda.ToString("N2");
                    // The unit is passed along so the stock text can be formatted according to the
                    // unit.
                    txtEstoque.Text = FormatarQuantidadeEstoque(estoque, row["unidade"]?.ToString());
                    txtEstmin.Text = est_min.ToString();

                    txtNcm.Text = row["ncm"].ToString();
                    txtCest.Text = row["cest"].ToString();

                    PreencherCamposOpcionais(row);
                    PreencherDadosFiscais(row);

                    // The margin is recalculated only after both price boxes hold the loaded
                    // values.
                    CalcularMargem();

                    // The fields become read-only, and the buttons are set for view mode: Salvar
                    // and Cancelar stay off until the user presses Editar.
                    DesabilitarCampos();
                    

                    Novo.IsEnabled = true;
                    Salvar.IsEnabled = false;
                    Editar.IsEnabled = true;
                    Excluir.IsEnabled = true;
                    Cancelar.IsEnabled = false;
                    Editar.Content = "✏\uFE0F Editar";
                    AtualizarBotaoEditarPremiumSeAtivo();
                    // The row is selected now and again at ContextIdle, which runs after the
                    // dispatcher has finished higher-priority layout and binding work. This way
                    // the selection still holds if the grid is refreshed in between.
                    SelecionarProdutoNaGrid(id);
                    Dispatcher.BeginInvoke(
                        new Action(() => SelecionarProdutoNaGrid(id)),
                        DispatcherPriority.ContextIdle);
                }
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar(
                    "FrmProduto.CarregarParaEdicao",
                    ex,
                    "carregar o produto para edicao",
                    "Cadastro de Produto");
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private void PermitirApenasNumeros(object sender, TextCompositionEventArgs e)
        {
            // Blocks any typed text that contains a non-digit. A new Regex is built on every
            // keystroke.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Input from a sender that is not a TextBox is always blocked.
        /// </summary>
        private void PermitirApenasQuantidade(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                e.Handled = true;
                return;
            }

            // Checks the text as it would look after the keystroke, with any selection replaced,
            // not just the typed character. So "12" plus "," is accepted, but a second comma is
            // rejected.
            string entradaFormatada = ObterTextoComInsercao(textBox, e.Text);
            e.Handled = !TextoQuantidadeValido(entradaFormatada);
        }

        private void BloquearColagemNumericaInvalida(object sender, DataObjectPastingEventArgs e)
        {
            // A paste with no text format is cancelled.
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string colado = e.DataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty;
            // Only the pasted text is checked, and it must be digits only from start to end. "12 "
            // and "1,5" are both rejected.
            if (!Regex.IsMatch(colado, @"^\d+$"))
            {
                e.CancelCommand();
            }
        }

        private void BloquearColagemQuantidadeInvalida(object sender, DataObjectPastingEventArgs e)
        {
            // Same check as for keystrokes: the pasted text is merged into the current text and
            // the result is validated.
            if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            string colado = e.DataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty;
            string textoFinal = ObterTextoComInsercao(textBox, colado);

            if (!TextoQuantidadeValido(textoFinal))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Builds the text the box would hold after the insertion. Selection start and length are
        /// clamped to the text length so Remove cannot throw. Example: "1234" with start 1, length
        /// 2 and insertion "9" gives "194".
        /// </summary>
        private static string ObterTextoComInsercao(TextBox textBox, string insercao)
        {
            string original = textBox.Text ?? string.Empty;
            int selecaoInicio = Math.Max(0, textBox.SelectionStart);
            int selecaoTamanho = Math.Max(0, textBox.SelectionLength);

            if (selecaoInicio > original.Length)
            {
                selecaoInicio = original.Length;
            }

            if (selecaoInicio + selecaoTamanho > original.Length)
            {
                selecaoTamanho = original.Length - selecaoInicio;
            }

            return original.Remove(selecaoInicio, selecaoTamanho).Insert(selecaoInicio, insercao ?? string.Empty);
        }

        private static bool TextoQuantidadeValido(string texto)
        {
            // Empty or whitespace-only text is valid, so the user can clear the box.
            if (string.IsNullOrWhiteSpace(texto))
                return true;

            // Allows digits with an optional single comma or period and 0 to 3 decimals, after
            // trimming. "10," passes as a step while typing, while "1.2345" and ",5" fail.
            return Regex.IsMatch(texto.Trim(), @"^\d+([,.]\d{0,3})?$");
        }

        private void btnVarinha_Click(object sender, RoutedEventArgs e)
        {
            string descricao = txtDescricao.Text.Trim();

            // The button works only in edit mode, which means both the description box and the NCM
            // box must be enabled.
            if (!txtDescricao.IsEnabled || !txtNcm.IsEnabled)
            {
                MensagemBox.Show(
                    "Clique em Novo ou Editar antes de usar a sugestão fiscal.",
                    "Sugestão Fiscal",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (string.IsNullOrWhiteSpace(descricao))
            {
                MensagemBox.Show(
                    "Digite a descrição primeiro para eu pesquisar!",
                    "Aviso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                txtDescricao.Focus();
                return;
            }

            try
            {
                // The wait cursor is reset right after the lookups and again in finally, so an
                // exception cannot leave it stuck.
                Mouse.OverrideCursor = Cursors.Wait;

                // Later sources run only when earlier ones return null. A non-null suggestion with
                // no data still ends the chain and is then rejected by the TemAlgumDado check
                // below.
                SugestaoFiscalProduto? sugestao =
                    ObterSugestaoFiscalPorProdutoParecido(descricao)
                    ?? ObterSugestaoFiscalPorMemoria(descricao)
                    ?? ObterSugestaoFiscalPorTabelaCest(descricao)
                    ?? ObterSugestaoFiscalPorRegra(descricao);

                Mouse.OverrideCursor = null;

                if (sugestao == null || !sugestao.TemAlgumDado)
                {
                    MensagemBox.Show(
                        "Não encontrei uma sugestão fiscal segura para esta descrição.\n\n" +
                        "Use a busca manual de NCM/CEST e, ao salvar, o sistema aprende para as próximas vezes.",
                        "Sugestão Fiscal",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtNcm.Focus();
                    return;
                }

                // Confirmation is asked only when some box already holds a value that differs from
                // a non-empty suggested value. Empty boxes are filled without asking.
                bool substituir = ExistemDadosFiscaisDiferentes(sugestao);

                if (substituir)
                {
                    var resultado = MensagemBox.Show(
                        MontarMensagemSubstituicaoFiscal(sugestao),
                        "Confirmar Sugestão",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (resultado != MessageBoxResult.Yes)
                        return;
                }

                // After the user accepts, substituir is true and filled boxes are overwritten.
                // Otherwise only empty boxes receive the suggestion.
                AplicarSugestaoFiscalNaTela(sugestao, substituir);

                MensagemBox.Show(
                    MontarResumoSugestaoAplicada(sugestao),
                    "Sugestão Fiscal",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MensagemErroService.Mostrar(
                    "FrmProduto.SugerirDadosFiscaisAutomatico",
                    ex,
                    "sugerir os dados fiscais",
                    "Sugestao Fiscal");
            }
            finally
            {
                Mouse.OverrideCursor = null;
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Looks at up to 40 of the newest products that have an NCM and whose description contains
        /// any search term, leaving out the product being edited. Each row must pass
        /// CorrespondenciaSegura. It then scores by CalcularPontuacao, plus 2 for the same category
        /// as the combo and plus 1 when the description starts with the first term. Only a strictly
        /// higher score replaces the leader, so on a tie the newer id wins.
        /// </summary>
        private SugestaoFiscalProduto? ObterSugestaoFiscalPorProdutoParecido(string descricao)
        {
            var termos = ObterTermosSugestaoFiscal(descricao);

            if (termos.Count == 0)
                return null;

            try
            {
                con.AbrirConexao();

                var filtros = new List<string>();
                var cmd = new MySqlCommand
                {
                    Connection = con.con
                };

                for (int i = 0; i < termos.Count; i++)
                {
                    string nomeParametro = "@termo" + i;
                    // Only the parameter names are put into the SQL text; the terms are bound as
                    // parameters. The terms are already uppercase, to match UPPER(descricao).
                    filtros.Add("UPPER(descricao) LIKE " + nomeParametro);
                    cmd.Parameters.AddWithValue(nomeParametro, "%" + termos[i] + "%");
                }

                string semProdutoAtual = string.Empty;

                if (!string.IsNullOrWhiteSpace(idSelecionado))
                {
                    // Leaving out the current id stops an edited product from suggesting its own
                    // codes back.
                    semProdutoAtual = " AND id <> @idAtual";
                    cmd.Parameters.AddWithValue("@idAtual", idSelecionado);
                }

                cmd.CommandText = $@"
SELECT descricao, categoria, ncm, cest, cfop, icms_origem, COALESCE(csosn, icms_csosn) AS csosn
FROM produtos
WHERE (ncm IS NOT NULL AND ncm <> '' AND ncm <> '0')
  AND ({string.Join(" OR ", filtros)})
  {semProdutoAtual}
ORDER BY id DESC
LIMIT 40";

                var da = new MySqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);

                DataRow? melhor = null;
                int melhorPontuacao = 0;
                string categoriaAtual = cbCategoria.Text.Trim().ToUpperInvariant();

                foreach (DataRow row in dt.Rows)
                {
                    string descricaoProduto = (row["descricao"]?.ToString() ?? string.Empty).ToUpperInvariant();

                    if (!SugestaoFiscalTextoService.CorrespondenciaSegura(descricao, descricaoProduto))
                        continue;

                    int pontuacao = SugestaoFiscalTextoService.CalcularPontuacao(descricao, descricaoProduto);
                    string categoria = row["categoria"]?.ToString() ?? string.Empty;

                    if (!string.IsNullOrWhiteSpace(categoriaAtual) &&
                        string.Equals(categoria, categoriaAtual, StringComparison.OrdinalIgnoreCase))
                    {
                        pontuacao += 2;
                    }

                    // Example: a base score of 3 with a matching category and a matching prefix
                    // ends at 6.
                    if (descricaoProduto.StartsWith(termos[0], StringComparison.OrdinalIgnoreCase))
                        pontuacao += 1;

                    if (pontuacao > melhorPontuacao)
                    {
                        melhorPontuacao = pontuacao;
                        melhor = row;
                    }
                }

                // No passing row, or a best score of zero, returns null so the chain moves on to
                // the next source.
                if (melhor == null || melhorPontuacao <= 0)
                    return null;

                return new SugestaoFiscalProduto
                {
                    Fonte = "produto parecido já cadastrado",
                    Referencia = melhor["descricao"]?.ToString() ?? string.Empty,
                    Ncm = NormalizarCampoFiscal(melhor["ncm"]?.ToString()),
                    Cest = NormalizarCestProduto(melhor["cest"]?.ToString())
                };
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Runs the LIKE in reverse: each stored keyword acts as a pattern searched inside the
        /// description. The longest keyword wins and only that one row is read. If that row fails
        /// CorrespondenciaSegura, null is returned without trying shorter keywords.
        /// </summary>
        private SugestaoFiscalProduto? ObterSugestaoFiscalPorMemoria(string descricao)
        {
            try
            {
                con.AbrirConexao();

                using var cmdMemoria = new MySqlCommand(@"
SELECT palavra_chave, ncm, cest, cfop_padrao
FROM sugestoes_fiscais
WHERE @desc LIKE CONCAT('%', UPPER(palavra_chave), '%')
ORDER BY LENGTH(palavra_chave) DESC
LIMIT 1", con.con);

                cmdMemoria.Parameters.AddWithValue("@desc", descricao.ToUpperInvariant());

                // The using declarations dispose the reader and the command when the try block
                // ends, which happens before finally closes the connection.
                using var dr = cmdMemoria.ExecuteReader();

                if (!dr.Read())
                    return null;

                string palavra = dr["palavra_chave"]?.ToString() ?? string.Empty;

                if (!SugestaoFiscalTextoService.CorrespondenciaSegura(descricao, palavra))
                    return null;

                return new SugestaoFiscalProduto
                {
                    Fonte = "memória fiscal",
                    Referencia = palavra,
                    Ncm = NormalizarCampoFiscal(dr["ncm"]?.ToString()),
                    Cest = NormalizarCestProduto(dr["cest"]?.ToString())
                };
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Uses the same term search against TAB_CEST, up to 60 rows with no ORDER BY, so the
        /// database decides which rows come back. Scoring has no category or prefix bonus.
        /// </summary>
        private SugestaoFiscalProduto? ObterSugestaoFiscalPorTabelaCest(string descricao)
        {
            var termos = ObterTermosSugestaoFiscal(descricao);

            if (termos.Count == 0)
                return null;

            try
            {
                con.AbrirConexao();

                var filtros = new List<string>();
                var cmd = new MySqlCommand
                {
                    Connection = con.con
                };

                for (int i = 0; i < termos.Count; i++)
                {
                    string nomeParametro = "@termo" + i;
                    filtros.Add("UPPER(DESCRICAO) LIKE " + nomeParametro);
                    cmd.Parameters.AddWithValue(nomeParametro, "%" + termos[i] + "%");
                }

                cmd.CommandText =
                    "SELECT NCM, CEST, DESCRICAO " +
                    "FROM TAB_CEST " +
                    "WHERE " + string.Join(" OR ", filtros) + " " +
                    "LIMIT 60";

                var da = new MySqlDataAdapter(cmd);
                var dt = new DataTable();
                da.Fill(dt);

                DataRow? melhor = null;
                int melhorPontuacao = 0;

                foreach (DataRow row in dt.Rows)
                {
                    string descricaoTabela = (row["DESCRICAO"]?.ToString() ?? string.Empty).ToUpperInvariant();

                    if (!SugestaoFiscalTextoService.CorrespondenciaSegura(descricao, descricaoTabela))
                        continue;

                    int pontuacao = SugestaoFiscalTextoService.CalcularPontuacao(descricao, descricaoTabela);

                    if (pontuacao > melhorPontuacao)
                    {
                        melhorPontuacao = pontuacao;
                        melhor = row;
                    }
                }

                if (melhor == null || melhorPontuacao <= 0)
                    return null;

                return new SugestaoFiscalProduto
                {
                    Fonte = "tabela CEST",
                    Referencia = melhor["DESCRICAO"]?.ToString() ?? string.Empty,
                    Ncm = NormalizarCampoFiscal(melhor["NCM"]?.ToString()),
                    Cest = NormalizarCestProduto(melhor["CEST"]?.ToString())
                };
            }
            finally
            {
                con.FecharConexao();
            }
        }

        private SugestaoFiscalProduto? ObterSugestaoFiscalPorRegra(string descricao)
        {
            // This is the last source and needs no database access. Null is returned when the rule
            // gives no NCM after normalization.
            string ncmRegra = NormalizarCampoFiscal(SugerirNcmPorDescricao(descricao));

            if (string.IsNullOrWhiteSpace(ncmRegra))
                return null;

            return new SugestaoFiscalProduto
            {
                Fonte = "regra interna/IBPT",
                Referencia = descricao,
                Ncm = ncmRegra,
                Cest = ncmRegra == "23091000" ? "1709500" : string.Empty
            };
        }

        /// <summary>
        /// Each box is written only when the suggestion has a value and either replacing was
        /// confirmed or the box is empty after normalization. Written boxes are highlighted in
        /// LightCyan. The IBPT info is refreshed even when nothing changed.
        /// </summary>
        private void AplicarSugestaoFiscalNaTela(SugestaoFiscalProduto sugestao, bool substituir)
        {
            if (!string.IsNullOrWhiteSpace(sugestao.Ncm))
            {
                if (substituir || string.IsNullOrWhiteSpace(NormalizarCampoFiscal(txtNcm.Text)))
                {
                    txtNcm.Text = sugestao.Ncm;
                    txtNcm.Background = Brushes.LightCyan;
                }
            }

            if (!string.IsNullOrWhiteSpace(sugestao.Cest))
            {
                if (substituir || string.IsNullOrWhiteSpace(NormalizarCestProduto(txtCest.Text)))
                {
                    txtCest.Text = sugestao.Cest;
                    txtCest.Background = Brushes.LightCyan;
                }
            }

            AtualizarInfoIbptNcm();
        }

        private bool ExistemDadosFiscaisDiferentes(SugestaoFiscalProduto sugestao)
        {
            string ncmAtual = NormalizarCampoFiscal(txtNcm.Text);
            string cestAtual = NormalizarCestProduto(txtCest.Text);

            return CampoFiscalDiferente(ncmAtual, sugestao.Ncm) ||
                   CampoFiscalDiferente(cestAtual, sugestao.Cest);
        }

        /// <summary>
        /// An empty value on either side is not a conflict. For example, an empty current NCM next
        /// to any suggested NCM returns false, so the box is filled without asking.
        /// </summary>
        private static bool CampoFiscalDiferente(string atual, string sugerido)
        {
            return !string.IsNullOrWhiteSpace(atual) &&
                   !string.IsNullOrWhiteSpace(sugerido) &&
                   !string.Equals(atual, sugerido, StringComparison.OrdinalIgnoreCase);
        }

        private static string MontarMensagemSubstituicaoFiscal(SugestaoFiscalProduto sugestao)
        {
            return
                "Já existem dados fiscais preenchidos.\n\n" +
                "Deseja substituir pelos dados sugeridos?\n\n" +
                MontarResumoSugestao(sugestao);
        }

        private static string MontarResumoSugestaoAplicada(SugestaoFiscalProduto sugestao)
        {
            return "Sugestão aplicada com sucesso.\n\n" + MontarResumoSugestao(sugestao);
        }

        private static string MontarResumoSugestao(SugestaoFiscalProduto sugestao)
        {
            // Fonte is always listed. Referência, NCM and CEST are added only when they are not
            // empty, and the lines are joined with "\n".
            var linhas = new List<string>
            {
                "Fonte: " + sugestao.Fonte
            };

            if (!string.IsNullOrWhiteSpace(sugestao.Referencia))
                linhas.Add("Referência: " + sugestao.Referencia);

            if (!string.IsNullOrWhiteSpace(sugestao.Ncm))
                linhas.Add("NCM: " + sugestao.Ncm);

            if (!string.IsNullOrWhiteSpace(sugestao.Cest))
                linhas.Add("CEST: " + sugestao.Cest);

            return string.Join("\n", linhas);
        }

        /// <summary>
        /// Extracts uppercase runs of at least three letters or digits, drops the listed filler
        /// words, removes duplicates and keeps the first five in order. Example: "Ração para cães
        /// 15KG" gives "RAÇÃO", "CÃES", "15KG". The first term is the one the prefix bonus checks.
        /// </summary>
        private static List<string> ObterTermosSugestaoFiscal(string descricao)
        {
            var ignorar = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "COM", "SEM", "PARA", "DAS", "DOS", "UMA",
                "UN", "KG", "ML", "LT", "LTS", "GR", "G"
            };

            return Regex.Matches(descricao.ToUpperInvariant(), @"[\p{L}\p{Nd}]{3,}")
                .Cast<Match>()
                .Select(m => m.Value.Trim())
                .Where(t => !ignorar.Contains(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
        }

        private static string NormalizarCfopFiscal(string? valor)
        {
            string cfop = NormalizarCampoFiscal(valor);

            // After normalization, anything longer than four characters is cut to its first four.
            if (cfop.Length <= 4)
                return cfop;

            return cfop.Substring(0, 4);
        }

        /// <summary>
        /// Same cut as the CFOP helper, but with a length chosen by the caller.
        /// </summary>
        private static string NormalizarCodigoCurto(string? valor, int tamanho)
        {
            string texto = NormalizarCampoFiscal(valor);

            if (texto.Length > tamanho)
                texto = texto.Substring(0, tamanho);

            return texto;
        }

        /// <summary>
        /// Takes the leading digits of the code, so "102 - texto" gives "102". If there are no
        /// leading digits, the selection is left as it is. SelectedValue is tried first. The item
        /// scan is a fallback used only when that leaves nothing selected.
        /// </summary>
        private static void SelecionarComboPorCodigo(ComboBox comboBox, string codigo)
        {
            Match match = Regex.Match(codigo ?? string.Empty, @"^\s*(\d+)");
            string codigoNumerico = match.Success ? match.Groups[1].Value : string.Empty;

            if (string.IsNullOrWhiteSpace(codigoNumerico))
                return;

            comboBox.SelectedValue = codigoNumerico;

            if (comboBox.SelectedIndex >= 0)
                return;

            foreach (object item in comboBox.Items)
            {
                string textoItem;

                if (item is DataRowView rowView &&
                    rowView.Row.Table.Columns.Contains("codigo"))
                {
                    textoItem = rowView["codigo"]?.ToString() ?? string.Empty;
                }
                else
                {
                    textoItem = item?.ToString() ?? string.Empty;
                }

                // This is a prefix match, and the first matching item wins. So "10" selects an
                // item starting with "102" if that item comes first.
                if (textoItem.Trim().StartsWith(codigoNumerico, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }
        }

        private static string ObterCodigoComboSelecionado(ComboBox comboBox)
        {
            // Takes SelectedValue first, then the selected item's text, then the typed text. It
            // returns only the leading digits, or an empty string when there are none.
            string texto = comboBox.SelectedValue?.ToString()
                ?? comboBox.SelectedItem?.ToString()
                ?? comboBox.Text
                ?? string.Empty;

            Match match = Regex.Match(texto, @"^\s*(\d+)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
    }
}
