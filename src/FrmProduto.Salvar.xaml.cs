/*
 * Runs the product registration window's save flow and the parts it depends on: the dialog that
 * asks for a tax-profile name, filling the origin, category and supplier combos, type-ahead search
 * in the editable combos, and saving a new product. The search handlers share two collections:
 * KeyUp marks a combo pending in combosPesquisaPendentes and stores its best match in
 * sugestoesComboPesquisa. SelectionChanged clears both entries, and the two confirmation methods
 * read them and then clear them. Salvar_Click first settles typed category and brand text, then
 * validates and checks for a duplicate barcode or PLU. It then writes the product, its
 * classifications, its supplier link and its opening stock in one transaction, and runs cloud
 * sync, fiscal suggestion and list refresh after the commit.
 */
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {
        /// <summary>
        /// Builds a modal dialog in code and returns the trimmed name, or null when the window is
        /// closed without confirming. IsDefault lets Enter fire the same button check as a click.
        /// </summary>
        string SolicitarNomePerfil()
        {
            var janela = new Window
            {
                Title = "Salvar perfil tributário",
                Width = 470,
                Height = 225,
                MinWidth = 470,
                MinHeight = 225,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.Manual
            };
            // Three auto-height rows hold, in order, the label, the text box and the button.
            var c = new Grid { Margin = new Thickness(20, 18, 20, 20) };
            c.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            c.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            c.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var entrada = new TextBox { Height = 32, Margin = new Thickness(0, 8, 0, 16), MaxLength = 100 };
            var btn = new Button { Content = "Salvar perfil", Width = 130, Height = 36, HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true };
            c.Children.Add(new TextBlock { Text = "Nome do perfil (ex.: Revenda Simples - ST):" });
            Grid.SetRow(entrada, 1); c.Children.Add(entrada);
            Grid.SetRow(btn, 2); c.Children.Add(btn);
            // Setting DialogResult closes the dialog and makes ShowDialog return true; blank or
            // whitespace-only input leaves it open, so an empty name can never be returned.
            btn.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(entrada.Text)) { janela.DialogResult = true; } };
            janela.Content = c; entrada.Focus();
            // Closing by the title bar gives false, which maps to null here just like a cancel.
            return janela.ShowDialog() == true ? entrada.Text.Trim() : null;
        }
        void PreencherOrigem()
        {
            // Clearing first lets this run more than once without duplicate entries; index -1
            // leaves no origin chosen until the user or loaded data picks one.
            cbOrigem.Items.Clear();
            cbOrigem.Items.Add("0 - Nacional");
            cbOrigem.Items.Add("1 - Estrangeira - Importação direta");
            cbOrigem.Items.Add("2 - Estrangeira - Adquirida no mercado interno");
            cbOrigem.Items.Add("3 - Nacional - Conteúdo de Importação 40% a 70%");
            cbOrigem.Items.Add("4 - Nacional - Processos Produtivos Básicos (PPB)");
            cbOrigem.Items.Add("5 - Nacional - Conteúdo de Importação inferior a 40%");
            cbOrigem.Items.Add("6 - Estrangeira - Importação direta (Sem similar nacional)");
            cbOrigem.Items.Add("7 - Estrangeira - Adquirida no mercado interno (Sem similar nacional)");
            cbOrigem.Items.Add("8 - Nacional - Conteúdo de Importação superior a 70%");
            cbOrigem.SelectedIndex = -1;
        }

        void ListarCategorias()
        {
            // Load errors are swallowed, so a failed query leaves the combo without a new list,
            // and the connection is closed in every case.
            try
            {
                con.AbrirConexao(); sql = "SELECT * FROM categorias ORDER BY nome ASC";
                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con); DataTable dt = new DataTable(); da.Fill(dt);
                // Both display and value use the nome column, so SelectedValue here is the
                // category name text, not an id.
                cbCategoria.ItemsSource = dt.DefaultView; cbCategoria.DisplayMemberPath = "nome"; cbCategoria.SelectedValuePath = "nome"; cbCategoria.SelectedIndex = -1;
            }
            catch { }
            finally { con.FecharConexao(); }
        }
        void ListarFornecedores()
        {
            try
            {
                con.AbrirConexao();
                sql = "SELECT id, nome FROM fornecedores ORDER BY nome ASC";
                MySqlDataAdapter da = new MySqlDataAdapter(sql, con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);
                cbFornecedor.ItemsSource = dt.DefaultView;
                cbFornecedor.DisplayMemberPath = "nome";
                // Unlike categories, the supplier combo shows the name but SelectedValue yields
                // the id column.
                cbFornecedor.SelectedValuePath = "id";
                cbFornecedor.SelectedIndex = -1;
            }
            catch { }
            finally
            {
                con.FecharConexao();
            }
        }

        private void Novo_Click(object sender, RoutedEventArgs e)
        {
            // Stops here if the user declines to discard unsaved edits to the current product.
            if (!ConfirmarDescartarAlteracoesProduto())
            {
                return;
            }

            LimparCampos();
            AtualizarSugestaoPluBalanca();   
            HabilitarCampos();
            // Opening stock can be typed only while creating; the stock movement button stays off
            // while the product is still unsaved.
            txtEstoque.IsReadOnly = false;
            txtEstoque.Background = Brushes.White;
            btnMovimentarEstoque.IsEnabled = false;
            txtCodigoBarra.Focus();
            Novo.IsEnabled = false;
            Salvar.IsEnabled = true;
            Cancelar.IsEnabled = true;
            Editar.IsEnabled = false;
            Editar.Content = "✏️ Editar";
            AtualizarBotaoEditarPremiumSeAtivo();
            Excluir.IsEnabled = false;
            grid.UnselectAll();
            // Sets edit mode "novo", which Salvar_Click checks to ignore an untouched form and
            // which ComboPesquisa_GotKeyboardFocus requires before opening drop-downs.
            RegistrarInicioEdicaoProduto("novo");
        }

        /// <summary>
        /// Type-ahead for the editable search combos: each keystroke searches the items, opens the
        /// list on a match and writes the full item text, selecting the completed tail so the next
        /// key overwrites it. Example: typing "ref" with item "REFRIGERANTE" sets the text to
        /// "REFRIGERANTE", caret at 3, with the 9 characters "RIGERANTE" selected.
        /// </summary>
        private void ComboPesquisa_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Navigation, Enter, Escape, Tab and modifier keys skip the search so moving or
            // confirming does not rewrite the text.
            if (sender is not ComboBox combo ||
                e.Key == System.Windows.Input.Key.Enter ||
                e.Key == System.Windows.Input.Key.Escape ||
                e.Key == System.Windows.Input.Key.Left ||
                e.Key == System.Windows.Input.Key.Up ||
                e.Key == System.Windows.Input.Key.Right ||
                e.Key == System.Windows.Input.Key.Down ||
                e.Key == System.Windows.Input.Key.Tab ||
                e.Key == System.Windows.Input.Key.LeftShift ||
                e.Key == System.Windows.Input.Key.RightShift ||
                e.Key == System.Windows.Input.Key.LeftCtrl ||
                e.Key == System.Windows.Input.Key.RightCtrl ||
                e.Key == System.Windows.Input.Key.LeftAlt ||
                e.Key == System.Windows.Input.Key.RightAlt)
            {
                return;
            }

            // Backspace and Delete keep the shortened text as typed, with no completion, so the
            // user can remove characters.
            if (e.Key == System.Windows.Input.Key.Back || e.Key == System.Windows.Input.Key.Delete)
            {
                // Storing a null suggestion instead of removing the entry makes
                // TentarConfirmarComboPesquisa find an entry with no item, so it treats the text
                // as unmatched rather than searching again.
                combosPesquisaPendentes.Add(combo);
                sugestoesComboPesquisa[combo] = null;
                return;
            }

            // Reads the template's inner text box first, falling back to combo.Text; the text is
            // uppercased because item texts are compared in uppercase.
            var textBox = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
            string textoDigitado = (textBox?.Text ?? combo.Text ?? string.Empty).ToUpperInvariant();
            // Only leading spaces are dropped, so a trailing space stays part of the prefix being
            // searched.
            string pesquisa = textoDigitado.TrimStart();
            combosPesquisaPendentes.Add(combo);
            object sugestao = LocalizarItemComboPesquisa(combo, pesquisa);
            sugestoesComboPesquisa[combo] = sugestao;
            combo.IsDropDownOpen = sugestao != null;
            if (sugestao != null)
            {
                // Scrolling is deferred to ContextIdle so the opened list has a chance to generate
                // item containers; if none exists yet, nothing scrolls.
                combo.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (combo.ItemContainerGenerator.ContainerFromItem(sugestao) is ComboBoxItem item)
                    {
                        item.BringIntoView();
                    }
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            // The text rewrite is also deferred and looks up the inner text box again. Without a
            // match the text box is still replaced, now with the uppercased typed text.
            combo.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (combo.Template.FindName("PART_EditableTextBox", combo) is TextBox editableTextBox)
                {
                    string textoCompleto = sugestao != null
                        ? ObterTextoItemComboPesquisa(sugestao)
                        : textoDigitado;
                    // The caret sits after the typed prefix; the Min keeps it inside the text if
                    // the completed text is shorter than the search.
                    int posicao = Math.Min(pesquisa.Length, textoCompleto.Length);
                    combo.Text = textoCompleto;
                    editableTextBox.Text = textoCompleto;
                    editableTextBox.CaretIndex = posicao;
                    editableTextBox.SelectionStart = posicao;
                    editableTextBox.SelectionLength = Math.Max(0, textoCompleto.Length - posicao);
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Opens the drop-down when focus arrives from outside the combo while an edit mode is set.
        /// Focus moving to or from its own items or inner parts is ignored, so picking an item does
        /// not reopen the list.
        /// </summary>
        private void ComboPesquisa_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not ComboBox combo ||
                !combo.IsEnabled ||
                string.IsNullOrWhiteSpace(modoEdicaoProduto) ||
                e.OldFocus is ComboBoxItem ||
                e.NewFocus is ComboBoxItem ||
                (e.OldFocus is DependencyObject oldFocusInsideCombo &&
                 ControleContemFoco(combo, oldFocusInsideCombo)))
            {
                return;
            }

            // Rechecked at Input priority, so if focus already left or the combo was disabled
            // meanwhile, nothing opens.
            combo.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (combo.IsEnabled && combo.IsKeyboardFocusWithin)
                {
                    combo.IsDropDownOpen = true;
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Focus moving into a drop-down item is not a real exit; otherwise the list closes only
        /// if, after deferral, no part of the combo still holds focus.
        /// </summary>
        private void ComboPesquisa_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is not ComboBox combo || e.NewFocus is ComboBoxItem)
            {
                return;
            }

            combo.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!combo.IsKeyboardFocusWithin)
                {
                    combo.IsDropDownOpen = false;
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// A real selection ends the typing state by dropping the pending mark and stored
        /// suggestion, so later confirmation uses SelectedItem directly.
        /// </summary>
        private void ComboPesquisa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo || combo.SelectedItem == null)
            {
                return;
            }

            combosPesquisaPendentes.Remove(combo);
            sugestoesComboPesquisa.Remove(combo);
            if (combo.IsEditable)
            {
                // Text is captured now and written at DataBind priority, replacing the displayed
                // text with the normalized uppercase item text; it is skipped if the selection was
                // cleared meanwhile.
                string textoSelecionado = ObterTextoItemComboPesquisa(combo.SelectedItem);
                combo.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (combo.SelectedItem != null)
                    {
                        combo.Text = textoSelecionado;
                    }
                }), System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }

        /// <summary>
        /// Settles whichever of the four search combos holds focus and returns false when none
        /// does. It returns true in every other case, including when it keeps the list open for
        /// unmatched text.
        /// </summary>
        private bool TentarConfirmarComboPesquisa()
        {
            ComboBox combo = Array.Find(
                new[] { cbCategoria, txtMarca, cbFornecedor, cbUnidade },
                item => item.IsKeyboardFocusWithin);
            if (combo == null)
            {
                return false;
            }

            var editableTextBox = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
            string textoDigitado = (editableTextBox?.Text ?? combo.Text ?? string.Empty)
                .Trim()
                .ToUpperInvariant();
            object itemConfirmado;
            // Priority: an untouched selection wins, then the suggestion stored by KeyUp (even a
            // stored null), and only with neither does it search the trimmed text afresh.
            if (!combosPesquisaPendentes.Contains(combo) && combo.SelectedItem != null)
            {
                itemConfirmado = combo.SelectedItem;
            }
            else if (!sugestoesComboPesquisa.TryGetValue(combo, out itemConfirmado))
            {
                itemConfirmado = LocalizarItemComboPesquisa(combo, textoDigitado);
            }

            if (itemConfirmado != null)
            {
                combo.SelectedItem = itemConfirmado;
                combo.Text = ObterTextoItemComboPesquisa(itemConfirmado);
            }
            else
            {
                // Category and brand accept new names: the selection is cleared and the uppercase
                // text kept for RegistrarClassificacoesDoProduto. Supplier and unit need an
                // existing item, so unmatched text reopens the list and returns before state is
                // cleared or focus moves.
                if ((combo == txtMarca || combo == cbCategoria) &&
                    !string.IsNullOrWhiteSpace(textoDigitado))
                {
                    combo.SelectedIndex = -1;
                    combo.Text = textoDigitado;
                }
                else if (!string.IsNullOrWhiteSpace(textoDigitado))
                {
                    combo.IsDropDownOpen = true;
                    return true;
                }
            }

            // Reached with a confirmed item, accepted free text, or blank text, which leaves the
            // selection untouched.
            combosPesquisaPendentes.Remove(combo);
            sugestoesComboPesquisa.Remove(combo);
            combo.IsDropDownOpen = false;
            // Moving focus is deferred to Input priority so it happens after the current key event
            // completes.
            combo.Dispatcher.BeginInvoke(new Action(() =>
            {
                FocarProximoCampoProduto(combo);
            }), System.Windows.Threading.DispatcherPriority.Input);
            return true;
        }

        /// <summary>
        /// Covers seven combos, including the fixed-list ones; returns true only when a focused
        /// combo's open list was closed.
        /// </summary>
        private bool TentarFecharComboProdutoAberto()
        {
            ComboBox combo = Array.Find(
                new[] { cbCategoria, txtMarca, cbFornecedor, cbUnidade, cbCsosn, cbOrigem, cbCfop },
                item => item.IsKeyboardFocusWithin && item.IsDropDownOpen);
            if (combo == null)
            {
                return false;
            }

            combo.IsDropDownOpen = false;
            return true;
        }

        /// <summary>
        /// An exact case-insensitive match returns at once; otherwise the first prefix match in
        /// list order wins, and blank text gives null. Example: items "CAFE EM PO", "CAFE": "cafe"
        /// returns CAFE, while "caf" returns CAFE EM PO.
        /// </summary>
        private static object LocalizarItemComboPesquisa(ComboBox combo, string texto)
        {
            string pesquisa = (texto ?? string.Empty).TrimStart();
            if (string.IsNullOrWhiteSpace(pesquisa))
            {
                return null;
            }

            object comecaComTexto = null;
            foreach (object item in combo.Items)
            {
                string textoItem = ObterTextoItemComboPesquisa(item);
                if (string.Equals(textoItem, pesquisa, StringComparison.CurrentCultureIgnoreCase))
                {
                    return item;
                }

                // The ??= keeps the first prefix match, so later items only matter if they match
                // exactly.
                comecaComTexto ??= textoItem.StartsWith(
                    pesquisa,
                    StringComparison.CurrentCultureIgnoreCase)
                    ? item
                    : null;
            }

            return comecaComTexto;
        }

        /// <summary>
        /// Runs before validation so category and brand text typed but never confirmed is resolved
        /// before the values are read.
        /// </summary>
        private void ConfirmarClassificacoesPendentesParaSalvar()
        {
            ConfirmarTextoLivreParaSalvar(cbCategoria);
            ConfirmarTextoLivreParaSalvar(txtMarca);
        }

        /// <summary>
        /// Only an exact match selects an item; a prefix is not completed, so "CAF" stays as free
        /// text "CAF" rather than becoming "CAFE".
        /// </summary>
        private void ConfirmarTextoLivreParaSalvar(ComboBox combo)
        {
            var editableTextBox = combo.Template.FindName("PART_EditableTextBox", combo) as TextBox;
            string textoDigitado = (editableTextBox?.Text ?? combo.Text ?? string.Empty)
                .Trim()
                .ToUpperInvariant();

            object itemExato = combo.Items.Cast<object>().FirstOrDefault(item =>
                string.Equals(ObterTextoItemComboPesquisa(item), textoDigitado,
                    StringComparison.CurrentCultureIgnoreCase));
            if (itemExato != null)
            {
                combo.SelectedItem = itemExato;
                combo.Text = ObterTextoItemComboPesquisa(itemExato);
            }
            else
            {
                combo.SelectedIndex = -1;
                combo.Text = textoDigitado;
            }

            combosPesquisaPendentes.Remove(combo);
            sugestoesComboPesquisa.Remove(combo);
            combo.IsDropDownOpen = false;
        }

        /// <summary>
        /// Runs inside the product's transaction, so a rollback also discards these inserts.
        /// Category uses NOT EXISTS on trimmed uppercase names, so case or spacing differences
        /// never add a duplicate; INSERT IGNORE for brands skips a duplicate only when a unique key
        /// on marcas rejects the row.
        /// </summary>
        private void RegistrarClassificacoesDoProduto(MySqlTransaction transacao)
        {
            string valorCategoria = cbCategoria.Text.Trim().ToUpperInvariant();
            string valorFabricante = txtMarca.Text.Trim().ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(valorCategoria))
            {
                const string sqlCategoria = @"
INSERT INTO categorias (nome)
SELECT @nome
WHERE NOT EXISTS (
    SELECT 1
    FROM categorias
    WHERE UPPER(TRIM(nome)) = UPPER(TRIM(@nome))
    LIMIT 1
)";
                using var comando = new MySqlCommand(sqlCategoria, con.con, transacao);
                comando.Parameters.AddWithValue("@nome", valorCategoria);
                comando.ExecuteNonQuery();
            }

            if (!string.IsNullOrWhiteSpace(valorFabricante))
            {
                const string sqlMarca = "INSERT IGNORE INTO marcas (nome) VALUES (@nome)";
                using var comando = new MySqlCommand(sqlMarca, con.con, transacao);
                comando.Parameters.AddWithValue("@nome", valorFabricante);
                comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reduces an item to trimmed uppercase text: a DataRowView uses its nome column, a
        /// ComboBoxItem its Content, anything else ToString, and null gives an empty string.
        /// </summary>
        private static string ObterTextoItemComboPesquisa(object item) => item switch
        {
            DataRowView row when row.Row.Table.Columns.Contains("nome") =>
                row["nome"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty,
            ComboBoxItem comboItem => comboItem.Content?.ToString()?.Trim().ToUpperInvariant()
                ?? string.Empty,
            _ => (item?.ToString() ?? string.Empty).Trim().ToUpperInvariant()
        };

        /// <summary>
        /// Requires a positive saved id and no pending edits; after the dialog closes the product
        /// is reloaded so the form reflects changes made there.
        /// </summary>
        private void BtnFornecedoresProduto_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(idSelecionado, out int idProduto) || idProduto <= 0)
            {
                MensagemBox.Show("Selecione um produto salvo. Para um produto novo, salve o cadastro primeiro.",
                    "Fornecedores e compras");
                return;
            }
            if (ProdutoPossuiAlteracaoNaoSalva())
            {
                MensagemBox.Show("Salve ou cancele as alterações do cadastro antes de abrir as compras.",
                    "Fornecedores e compras");
                return;
            }

            new FrmProdutoFornecedores(idProduto) { Owner = this }.ShowDialog();
            BuscarProdutoParaEdicaoDireta(idProduto);
        }

        private void Salvar_Click(object sender, RoutedEventArgs e)
        {
            // In "novo" mode with nothing changed, the click does nothing and shows no message.
            if (modoEdicaoProduto.Equals("novo", StringComparison.OrdinalIgnoreCase) &&
                !ProdutoPossuiAlteracaoNaoSalva())
            {
                return;
            }

            ConfirmarClassificacoesPendentesParaSalvar();
            // ValidarProduto yields v, cu, e_qtd and minest for MontarParametros; e_qtd is also
            // the opening stock balance recorded below.
            if (!ValidarProduto(out decimal v, out decimal cu, out decimal e_qtd, out int minest) || !ValidarIbsCbs())
            {
                return;
            }

            // Gera código de barras interno quando nem código de barras nem PLU foram informados.
            if (string.IsNullOrWhiteSpace(txtCodigoBarra.Text) &&
                string.IsNullOrWhiteSpace(txtPluBalanca.Text))
            {
                // Generated before the duplicate check, so an internal code still goes through
                // CodigoBarraExiste.
                txtCodigoBarra.Text = GerarCodigoBarrasInterno();
            }

            if (CodigoBarraExiste())
            {
                MensagemBox.Show("Este código de barras já está cadastrado em outro produto!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCodigoBarra.Focus();
                return;
            }
			
            // Verifica duplicidade de PLU em outro produto
            if (PluBalancaExiste())
            {
                MensagemBox.Show("Este PLU de balança já está cadastrado em outro produto!",
                    "PLU Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPluBalanca.Focus();
                return;
            }

            var res = MensagemBox.Show("Deseja realmente salvar este novo produto?", "Confirmar Cadastro", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                try
                {
                    con.AbrirConexao();
                    // @csosn appears twice in VALUES, so icms_csosn and csosn always receive the
                    // same value.
                    sql = "INSERT INTO produtos (codigo_barras, plu_balanca, validade_dias_balanca, setor_balanca, descricao, categoria, marca, fornecedor_id, unidade, preco_custo, preco_venda, estoque, estoque_minimo, obs, ncm, cest, cfop, icms_origem, icms_csosn, cst_icms_normal, cst_pis, cst_cofins, pis_aliquota, cofins_aliquota, csosn, ativo, permite_desconto, controla_lote_validade, ibs_cbs_cst, ibs_cbs_class_trib, ibs_uf_aliquota, ibs_mun_aliquota, cbs_aliquota, icms_aliquota, icms_aliquota_destino, icms_aliquota_interestadual, fcp_aliquota_destino, icms_reducao_base, icms_st_base_retida, icms_st_aliquota_retida, icms_st_valor_retido, fcp_st_base_retida, fcp_st_aliquota_retida, fcp_st_valor_retido, icms_credito_sn_aliquota, gtin_tributavel, unidade_tributavel, fator_conversao_tributavel, cst_ipi, ipi_aliquota, codigo_beneficio_fiscal, nve, informacoes_adicionais_fiscais) VALUES (@barra, @pluBalanca, @validadeDiasBalanca, @setorBalanca, @desc, @cat, @marca, @forn, @un, @custo, @venda, @est, @min, @obs, @ncm, @cest, @cfop, @origem, @csosn, @cstIcmsNormal, @pis, @cofins, @pisAliquota, @cofinsAliquota, @csosn, @ativo, @permiteDesconto, @controlaLote, @ibsCbsCst, @ibsCbsClassTrib, @ibsUfAliquota, @ibsMunAliquota, @cbsAliquota, @icmsAliquota, @icmsAliquotaDestino, @icmsAliquotaInterestadual, @fcpAliquotaDestino, @icmsReducaoBase, @icmsStBaseRetida, @icmsStAliquotaRetida, @icmsStValorRetido, @fcpStBaseRetida, @fcpStAliquotaRetida, @fcpStValorRetido, @icmsCreditoSn, @gtinTrib, @unTrib, @fatorTrib, @cstIpi, @ipiAliquota, @cBenef, @nve, @infAdProd)";
                    // Product, classifications, supplier link and opening stock share one
                    // transaction; an exception before Commit leaves it uncommitted, disposing it
                    // rolls back, and control jumps to the error message.
                    using (var transacao = con.con.BeginTransaction())
                    {
                        cmd = new MySqlCommand(sql, con.con, transacao);
                        MontarParametros(cmd, v, cu, e_qtd, minest);
                        cmd.ExecuteNonQuery();
                        RegistrarClassificacoesDoProduto(transacao);
                        // Read from cmd, the product's own command, so the category and brand
                        // inserts run in between do not change the id.
                        int idCadastrado = Convert.ToInt32(cmd.LastInsertedId);
                        Pdv_2._0.Services.ProdutoFornecedorService.VincularPrincipal(
                            con.con, transacao, idCadastrado);
                        Pdv_2._0.Services.EstoqueMovimentoService.RegistrarSaldoInicial(
                            con.con, idCadastrado, txtDescricao.Text.Trim().ToUpperInvariant(), e_qtd,
                            "Estoque inicial informado no cadastro do produto.", transacao);
                        transacao.Commit();
                    }

                    // Runs after the commit, so a failure from here on reports an error although
                    // the product is already saved.
                    AtualizarCargaAutomaticaL42dt();

                    // ────────────────────────────────────────────────
                    // PASSO FINAL: Joga o produto pra nuvem!
                    // ────────────────────────────────────────────────
                    string codigoLimpo = txtCodigoBarra.Text.Trim();
                    string descLimpa = txtDescricao.Text;
                    string ncmLimpo = txtNcm.Text;
                    string cestLimpo = txtCest.Text;

                    // Uses the form's text after the commit; only the barcode is trimmed before
                    // sync.
                    SincronizarComNuvemSilencioso(codigoLimpo, descLimpa, ncmLimpo, cestLimpo);

                    try
                    {
                        // The first word of the description is the keyword, stored only when
                        // longer than 3 characters and the NCM is filled. Example: "ARROZ TIPO 1"
                        // stores ARROZ with its NCM; "PAO FRANCES" gives PAO and nothing is
                        // stored.
                        string palavraChave = txtDescricao.Text.Trim().Split(' ')[0];
                        if (palavraChave.Length > 3 && !string.IsNullOrWhiteSpace(txtNcm.Text))
                        {
                            con.AbrirConexao();
                            MySqlCommand cmdSug = new MySqlCommand("INSERT IGNORE INTO sugestoes_fiscais (palavra_chave, ncm, cest) VALUES (@palavra, @ncm, @cest)", con.con);
                            cmdSug.Parameters.AddWithValue("@palavra", palavraChave.ToUpper());
                            cmdSug.Parameters.AddWithValue("@ncm", NormalizarCampoFiscal(txtNcm.Text));
                            cmdSug.Parameters.AddWithValue("@cest", ValorDbCest(txtCest.Text));
                            cmdSug.ExecuteNonQuery();
                            // The log entry sits in the same branch, so it is written only when a
                            // suggestion is recorded; errors here are swallowed because the
                            // product is already committed.
                            Pdv_2._0.Services.LogService.Registrar(Pdv_2._0.Sessao.NomeUsuario, "NOVO PRODUTO", $"Produto: {txtDescricao.Text.ToUpper()} | Preço Venda: {txtVenda.Text} | Estoque Inicial: {txtEstoque.Text}");
                        }
                    }
                    catch { }
                    finally
                    {
                        con.FecharConexao();
                    }

                    // Lists, brands and categories are reloaded so a newly inserted brand or
                    // category appears, then the form returns to idle with only Novo enabled.
                    MensagemBox.Show("Produto salvo com sucesso!", "Sucesso"); 
                    Listar();
                    LimparCampos();
                    CarregarMarcasAutoComplete();
                    ListarCategorias();
                    DesabilitarCampos();
                    LimparControleSaidaSemSalvar();
                    Novo.IsEnabled = true; Cancelar.IsEnabled = false; Salvar.IsEnabled = false; 
                    Editar.IsEnabled = false; Excluir.IsEnabled = false;
                }
                catch (Exception ex)
                {
                    // Catches failures from opening the connection through the final refresh; only
                    // failures before Commit leave the product unsaved.
                    Pdv_2._0.Services.MensagemErroService.Mostrar("FrmProduto.Salvar", ex, "salvar o produto", "Cadastro de Produto");
                }
                finally
                {
                    con.FecharConexao();
                }
            }
        }
    }
}
