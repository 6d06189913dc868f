/*
 * Drives keyboard shortcuts and field-to-field navigation for the product registration window, and
 * loads and applies tax data for it: brands, CFOP, CSOSN and saved tax profiles.
 * Window_PreviewKeyDown tries its shortcut checks in a fixed order and stops at the first one that
 * handles the key, so the order decides which action wins when a key could mean several things.
 * Field navigation walks one ordered array of controls with wraparound. The loading methods open
 * the shared `con` connection, fill a combo and close the connection in `finally`. Applying a
 * profile copies the selected row's columns into the form, and saving upserts the form's values
 * and then reloads the profile list.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FileInfo = System.IO.FileInfo;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;
using MenuItem = System.Windows.Controls.MenuItem;
using TextBox  = System.Windows.Controls.TextBox;
using Button   = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace Pdv_2._0
{
    public partial class FrmProduto : Window
    {

        #region ATALHOS

        /// <summary>
        /// Runs as a preview (tunneling) handler, so it sees keys before the focused control does;
        /// setting e.Handled here keeps the control from ever receiving them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held (and for F10), WPF reports Key.System and puts the real key in
            // SystemKey, so without this Alt combinations would never match.
            Key tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only Ctrl, Alt and Shift are kept, so a held Windows key does not break the exact
            // equality checks below.
            ModifierKeys modificadores = Keyboard.Modifiers &
                (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);

            // Ctrl+F, or Up while the grid holds focus on its first row (index 0) or has no row
            // selected (index -1), sends focus to the search box. SelectAll makes the next
            // keystroke replace the old search text.
            if ((modificadores == ModifierKeys.Control && tecla == Key.F) ||
                (modificadores == ModifierKeys.None &&
                 tecla == Key.Up &&
                 grid.IsKeyboardFocusWithin &&
                 grid.SelectedIndex <= 0))
            {
                txtBuscar.Focus();
                txtBuscar.SelectAll();
                e.Handled = true;
                return;
            }

            // Enter is offered to the search combo before any other Enter handling; a true result
            // means the key was consumed and nothing else runs.
            if (tecla == Key.Enter &&
                modificadores == ModifierKeys.None &&
                TentarConfirmarComboPesquisa())
            {
                e.Handled = true;
                return;
            }

            // This runs before the later Escape branch, so Esc with a product list open closes the
            // list instead of triggering Cancelar.
            if (tecla == Key.Escape &&
                modificadores == ModifierKeys.None &&
                TentarFecharComboProdutoAberto())
            {
                e.Handled = true;
                return;
            }

            // Enter in the search box runs the search here, before field navigation or the generic
            // Enter handling at the end can move focus away.
            if (tecla == Key.Enter &&
                modificadores == ModifierKeys.None &&
                Keyboard.FocusedElement == txtBuscar)
            {
                ConfirmarPesquisaProduto();
                e.Handled = true;
                return;
            }

            // Checked before field navigation, so Up/Down inside an open CSOSN, Origem or CFOP
            // list moves between items instead of leaving the field.
            if (modificadores == ModifierKeys.None &&
                TentarNavegarItensComboFiscal(tecla))
            {
                e.Handled = true;
                return;
            }

            // Returns false outside edit mode or for non-navigation keys, which lets the shortcuts
            // below still run.
            if (modificadores == ModifierKeys.None &&
                TentarNavegarCamposProduto(tecla))
            {
                e.Handled = true;
                return;
            }

            // Each Ctrl shortcut marks the key handled only if AcionarBotaoAtalho fired the
            // button; for a disabled or hidden button the key falls through unhandled.
            if (modificadores == ModifierKeys.Control)
            {
                if (tecla == Key.P && AcionarBotaoAtalho(ImprimirEstoque))
                {
                    e.Handled = true;
                    return;
                }

                if (tecla == Key.H && AcionarBotaoAtalho(HistoricoBaixas))
                {
                    e.Handled = true;
                    return;
                }

                if (tecla == Key.M && AcionarBotaoAtalho(btnMovimentarEstoque))
                {
                    e.Handled = true;
                    return;
                }

                // Ctrl+1 to Ctrl+5 accept both top-row and numpad digits.
                if (TeclaNumeroAtalho(tecla, 1) && AcionarBotaoAtalho(NovaCat))
                {
                    e.Handled = true;
                    return;
                }

                if (TeclaNumeroAtalho(tecla, 2) && AcionarBotaoAtalho(NovoForn))
                {
                    e.Handled = true;
                    return;
                }

                if (TeclaNumeroAtalho(tecla, 3) && AcionarBotaoAtalho(BtnProcurarNcm))
                {
                    e.Handled = true;
                    return;
                }

                if (TeclaNumeroAtalho(tecla, 4) && AcionarBotaoAtalho(btnBuscarCest))
                {
                    e.Handled = true;
                    return;
                }

                if (TeclaNumeroAtalho(tecla, 5) && AcionarBotaoAtalho(btnNovoCest))
                {
                    e.Handled = true;
                    return;
                }
            }

            if (modificadores == ModifierKeys.None)
            {
                if (tecla == Key.F2 && AcionarBotaoAtalho(Novo))
                {
                    e.Handled = true;
                    return;
                }

                if (tecla == Key.F3 && AcionarBotaoAtalho(Salvar))
                {
                    e.Handled = true;
                    return;
                }

                if (tecla == Key.F4 && AcionarBotaoAtalho(Editar))
                {
                    e.Handled = true;
                    return;
                }

                // Unlike the other function keys, F5 does not depend on any button state and
                // always moves focus to the search box.
                if (tecla == Key.F5)
                {
                    txtBuscar.Focus();
                    txtBuscar.SelectAll();
                    e.Handled = true;
                    return;
                }

                if (tecla == Key.F6 && AcionarBotaoAtalho(btnVarinha))
                {
                    e.Handled = true;
                    return;
                }

                if (tecla == Key.F7 && AcionarBotaoAtalho(EstoqueBaixo))
                {
                    e.Handled = true;
                    return;
                }

                // Delete triggers Excluir only when focus is outside text entry, so pressing
                // Delete while typing still removes characters.
                if (tecla == Key.Delete &&
                    FocoPermiteAtalhoDelete() &&
                    AcionarBotaoAtalho(Excluir))
                {
                    e.Handled = true;
                    return;
                }

                // Esc aciona o Cancelar quando ele estiver disponível.
                if (tecla == Key.Escape)
                {
                    // Escape is consumed even when Cancelar is disabled, so it never reaches the
                    // focused control.
                    if (Cancelar.IsEnabled)
                        AcionarBotaoAtalho(Cancelar);

                    e.Handled = true;
                    return;
                }
            }

            // Com foco na grade de produtos, Enter confirma o produto selecionado.
            if (tecla == Key.Enter &&
                modificadores == ModifierKeys.None &&
                grid.IsKeyboardFocusWithin)
            {
                // Reached only when the grid has focus and the earlier Enter checks did not take
                // the key.
                ConfirmarProdutoSelecionadoNaGrid();
                e.Handled = true;
                return;
            }

            // Navegador mínimo de foco para Enter: avança para o próximo controle.
            if (tecla != Key.Enter)
                return;

            // Generic fallback, mainly for Enter outside edit mode, where
            // TentarNavegarCamposProduto returns false.
            if (Keyboard.FocusedElement is not UIElement foco)
                return;
            // Enter on txtCodigoBarra or on a combo item is left to that control; field navigation
            // makes the same exception for the barcode field, so the window never handles that
            // Enter.
            if (foco == txtCodigoBarra || foco is ComboBoxItem)
                return;
            // With a drop-down open, Enter belongs to the combo for choosing the highlighted item.
            if (foco is ComboBox comboFoco && comboFoco.IsDropDownOpen)
                return;
            // Enter ativa o botão focado (padrão Windows).
            if (foco is Button)
                return;

            // Follows tab order (Next), which can differ from the fixed order in
            // ObterCamposNavegacaoProduto used in edit mode.
            foco.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            e.Handled = true;
        }

        // ========================= ITENS DOS COMBOS FISCAIS =======================
        // Com a lista de CSOSN/Origem/CFOP aberta, as setas para cima e para baixo
        // percorrem os itens com volta ao início/fim.
        private bool TentarNavegarItensComboFiscal(Key tecla)
        {
            switch (tecla)
            {
                case Key.Up:
                case Key.Down:
                    // Only a fiscal combo that holds keyboard focus and has its list open
                    // qualifies; if none matches, the arrow keys go on to field navigation.
                    ComboBox? combo = Array.Find(
                        [cbCsosn, cbOrigem, cbCfop],
                        item => item.IsKeyboardFocusWithin && item.IsDropDownOpen);
                    if (combo == null || combo.Items.Count == 0)
                        return false;

                    int indiceAtual = combo.SelectedIndex;
                    // Wraps at both ends. With 3 items: Down from 2 gives (2+1+3)%3 = 0, Down with
                    // nothing selected (-1) gives 0, Up from 0 or -1 gives 3-1 = 2, and Up from 2
                    // gives 1.
                    int indiceDestino = tecla == Key.Down
                        ? (indiceAtual + 1 + combo.Items.Count) % combo.Items.Count
                        : (indiceAtual <= 0 ? combo.Items.Count : indiceAtual) - 1;

                    combo.SelectedIndex = indiceDestino;
                    // Scrolling is posted at Input priority so it runs after the selection change
                    // is processed; if no container exists for the index, nothing is scrolled.
                    combo.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (combo.ItemContainerGenerator.ContainerFromIndex(indiceDestino)
                            is ComboBoxItem itemAtual)
                            itemAtual.BringIntoView();
                    }), System.Windows.Threading.DispatcherPriority.Input);
                    return true;
            }

            return false;
        }

        // Navegação por Enter/setas entre os campos do cadastro, na ordem definida
        // em ObterCamposNavegacaoProduto.
        private bool TentarNavegarCamposProduto(Key tecla)
        {
            // Enter, Left, Right, Up and Down are the only keys this navigation treats as
            // navigation keys.
            bool teclaNavegacao = tecla == Key.Enter ||
                tecla == Key.Left || tecla == Key.Right ||
                tecla == Key.Up || tecla == Key.Down;
            // Só age quando o modo de edição está ativo; caso contrário, deixa o
            // atalho seguir o encaminhamento normal da janela.
            if (!teclaNavegacao || string.IsNullOrWhiteSpace(modoEdicaoProduto))
                return false;

            // FocusedElement can be null or a non-DependencyObject, and in both cases navigation
            // is skipped.
            if (Keyboard.FocusedElement is not DependencyObject foco)
                return false;

            Control[] campos = ObterCamposNavegacaoProduto();
            // ControleContemFoco also matches focus on an element inside a field, such as the
            // inner text box of an editable combo, so such fields are still found in the order.
            int indiceAtual = Array.FindIndex(campos, campo => ControleContemFoco(campo, foco));
            if (indiceAtual < 0)
                return false;

            // Enter in the barcode field is never turned into navigation here; the generic
            // fallback also skips it, so the text box handles its own Enter.
            if (tecla == Key.Enter && campos[indiceAtual] == txtCodigoBarra)
                return false;

            // Left/Up retrocede; Right/Down/Enter avança.
            int direcao = tecla is Key.Left or Key.Up ? -1 : 1;

            // Enter first closes the open list and then continues to the next field; arrows in an
            // open list return false so they keep selecting items.
            if (campos[indiceAtual] is ComboBox comboAtual)
            {
                if (comboAtual.IsDropDownOpen)
                {
                    // Dentro de um combo aberto, apenas Enter encerra a edição para o
                    // próximo campo; setas restantes continuam reservadas para itens.
                    if (tecla != Key.Enter)
                        return false;

                    comboAtual.IsDropDownOpen = false;
                }
            }

            // Em campos de texto, as setas laterais só navegam quando o cursor chegou
            // na borda. Enter sempre encerra a digitação e segue a sequência.
            if (foco is System.Windows.Controls.TextBox textoAtual)
            {
                // Left and Right leave a text box only at its edge with no selection. For text
                // "ABC" with the caret at 3, Right navigates and Left stays in the box; Up and
                // Down always navigate.
                if (tecla == Key.Left &&
                    (textoAtual.SelectionLength > 0 || textoAtual.CaretIndex > 0))
                    return false;

                if (tecla == Key.Right &&
                    (textoAtual.SelectionLength > 0 ||
                     textoAtual.CaretIndex < textoAtual.Text.Length))
                    return false;
            }

            return FocarCampoProdutoRelativo(campos, indiceAtual, direcao);
        }

        // Ordem de entrada/navegação dos campos.
        private Control[] ObterCamposNavegacaoProduto()
        {
            // A new array is built on each call. Reordering it changes both the Enter/arrow
            // sequence and the wrap point; there are 21 fields, from txtCodigoBarra to cbCfop.
            return
            [
                txtCodigoBarra,
                txtPluBalanca,
                txtValidadeDiasBalanca,
                txtSetorBalanca,
                txtDescricao,
                txtMarca,
                cbUnidade,
                chkAtivo,
                chkPermiteDesconto,
                cbCategoria,
                txtCusto,
                txtVenda,
                txtMargem,
                txtEstoque,
                txtEstmin,
                cbFornecedor,
                txtNcm,
                txtCest,
                cbCsosn,
                cbOrigem,
                cbCfop
            ];
        }

        /// <summary>
        /// Tries each other field at most once in the given direction; returns false if none could
        /// take focus.
        /// </summary>
        private static bool FocarCampoProdutoRelativo(
            Control[] campos,
            int indiceAtual,
            int direcao)
        {
            // Percorre a ordem inteira com wrap-around, pulando campos desativados,
            // invisíveis ou não focáveis.
            for (int passo = 1; passo <= campos.Length; passo++)
            {
                // Adding campos.Length keeps the index non-negative, since passo never exceeds it.
                // From index 0 going back one step: (0-1+21)%21 = 20, which is cbCfop. The last
                // step (passo = Length) lands on the current field itself.
                int proximo = (indiceAtual + direcao * passo + campos.Length) % campos.Length;
                Control destino = campos[proximo];
                if (!destino.IsEnabled || !destino.IsVisible || !destino.Focusable)
                    continue;

                // If Focus fails on a field that looked focusable, the loop moves on to the next
                // candidate instead of stopping.
                if (FocarControleProduto(destino))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For an editable combo, focus goes to the PART_EditableTextBox from its template and the
        /// text is selected, so typing replaces the value. Any other control, or a combo whose text
        /// part is missing or cannot take focus, falls back to plain Focus.
        /// </summary>
        private static bool FocarControleProduto(Control destino)
        {
            if (destino is ComboBox comboEditavel && comboEditavel.IsEditable)
            {
                // Forces the template to be applied so the named part can be found even if the
                // combo has not been rendered yet.
                comboEditavel.ApplyTemplate();
                if (comboEditavel.Template.FindName("PART_EditableTextBox", comboEditavel)
                    is System.Windows.Controls.TextBox textoEditavel &&
                    textoEditavel.IsEnabled &&
                    textoEditavel.Focus())
                {
                    textoEditavel.SelectAll();
                    return true;
                }
            }

            return destino.Focus();
        }

        // Avança pela mesma ordem de navegação usada em Enter/setas (wrap).
        private bool FocarProximoCampoProduto(Control campoAtual)
        {
            Control[] campos = ObterCamposNavegacaoProduto();
            int indiceAtual = Array.IndexOf(campos, campoAtual);
            return indiceAtual >= 0 &&
                FocarCampoProdutoRelativo(campos, indiceAtual, 1);
        }

        /// <summary>
        /// Walks up from the focused element until it reaches controle or runs out of parents.
        /// Visual and Visual3D nodes use the visual parent, and other nodes, such as content
        /// elements, use the logical parent, since VisualTreeHelper only accepts visuals.
        /// </summary>
        private static bool ControleContemFoco(DependencyObject controle, DependencyObject foco)
        {
            for (DependencyObject? atual = foco;
                atual != null;
                atual = atual is System.Windows.Media.Visual ||
                    atual is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(atual)
                    : LogicalTreeHelper.GetParent(atual))
            {
                if (ReferenceEquals(atual, controle))
                    return true;
            }

            return false;
        }

        // ============================= ATALHOS EXTRAS ==============================
        // Dispara o clique do botão apenas se ele estiver ativo e visível.
        private static bool AcionarBotaoAtalho(Button? botao)
        {
            // Only the button's own Visibility is checked, not that of its ancestors. The result
            // tells the caller whether the shortcut counts as handled.
            if (botao == null ||
                !botao.IsEnabled ||
                botao.Visibility != System.Windows.Visibility.Visible)
                return false;

            // Raising ClickEvent directly runs the button's Click handlers but skips OnClick, so a
            // Command bound to the button would not execute.
            botao.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
            return true;
        }

        // Aceita tanto o número da linha superior quanto o do teclado numérico.
        private static bool TeclaNumeroAtalho(Key tecla, int numero)
        {
            // Numbers outside 1–5 never match.
            return numero switch
            {
                1 => tecla == Key.D1 || tecla == Key.NumPad1,
                2 => tecla == Key.D2 || tecla == Key.NumPad2,
                3 => tecla == Key.D3 || tecla == Key.NumPad3,
                4 => tecla == Key.D4 || tecla == Key.NumPad4,
                5 => tecla == Key.D5 || tecla == Key.NumPad5,
                _ => false
            };
        }

        /// <summary>
        /// Delete is allowed when nothing has focus, and blocked in text boxes, password boxes and
        /// combos; the inner text box of an editable combo is itself a TextBox, so it is blocked as
        /// well.
        /// </summary>
        private static bool FocoPermiteAtalhoDelete()
        {
            object? foco = Keyboard.FocusedElement;
            return foco is not System.Windows.Controls.TextBox &&
                foco is not System.Windows.Controls.PasswordBox &&
                foco is not ComboBox;
        }

        #endregion

        #region AUTOCOMPLETE (pasta marcas estilizado)

        /// <summary>
        /// Creates the marcas table if it is missing, seeds it once from product brands, then lists
        /// the names into txtMarca in upper case. Any error is swallowed, which can leave the list
        /// cleared or partly filled.
        /// </summary>
        private void CarregarMarcasAutoComplete()
        {
            try
            {
                con.AbrirConexao();

                using (MySqlCommand cmd = new MySqlCommand(@"CREATE TABLE IF NOT EXISTS marcas (
                    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    nome VARCHAR(80) NOT NULL,
                    UNIQUE KEY uq_marcas_nome (nome)
                )", con.con))
                {
                    cmd.ExecuteNonQuery();
                }

                using (MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM marcas", con.con))
                {
                    int total = Convert.ToInt32(cmd.ExecuteScalar());
                    // Seeding happens only while the table is empty, so brands added to products
                    // later are not copied by this code. INSERT IGNORE skips names that collide
                    // with the unique key on nome, and UPPER(TRIM) turns " abc" and "ABC" into one
                    // entry.
                    if (total == 0)
                    {
                        using (MySqlCommand migrar = new MySqlCommand(@"INSERT IGNORE INTO marcas (nome)
                            SELECT DISTINCT UPPER(TRIM(marca))
                            FROM produtos
                            WHERE marca IS NOT NULL AND TRIM(marca) <> ''", con.con))
                        {
                            migrar.ExecuteNonQuery();
                        }
                    }
                }

                using (MySqlCommand cmd = new MySqlCommand(
                    "SELECT nome AS marca FROM marcas ORDER BY nome ASC", con.con))
                using (MySqlDataReader r = cmd.ExecuteReader())
                {
                    // The selection is reset before clearing so no stale index remains while the
                    // items are rebuilt.
                    txtMarca.SelectedIndex = -1;
                    txtMarca.Items.Clear();
                    while (r.Read())
                        txtMarca.Items.Add(r["marca"].ToString()!.ToUpper());
                }
            }
            catch { }
            finally { con.FecharConexao(); }
        }

        #endregion

        // ------------------ PREENCHER CFOP ------------------
        private void PreencherCFOP()
        {
            // Binds cbCfop to a DataTable. Errors are swallowed, leaving the combo's previous
            // state in place.
            try
            {
                con.AbrirConexao();

                // Seleciona o codigo e uma descrição sempre textual, sem NULL concatenado.
                MySqlDataAdapter da = new MySqlDataAdapter(
                    "SELECT codigo," +
                    "CONCAT(codigo, ' - ', " +
                    "COALESCE(NULLIF(TRIM(descricao), ''), 'Descrição não cadastrada'))" +
                    " AS info_completa FROM cfop ORDER BY codigo ASC",
                    con.con
                );

                // A row with a blank or NULL descricao shows as its code followed by " - Descrição
                // não cadastrada", so no entry ever displays as empty text.
                DataTable dt = new DataTable();
                da.Fill(dt);
                cbCfop.ItemsSource = dt.DefaultView;

                // Define a descrição que aparece na caixa de combinação
                cbCfop.DisplayMemberPath = "info_completa";

                // Valor interno guardado no cadastro do produto
                cbCfop.SelectedValuePath = "codigo";
                // Leaves no CFOP selected after loading, so a product's value has to be selected
                // explicitly.
                cbCfop.SelectedIndex = -1;
            }
            catch { }
            finally { con.FecharConexao(); }
        }

        // ----------------------------------------------------
        // ------------------ PREENCHER CSOSN ------------------
        // ----------------------------------------------------
        private void PreencherCSOSN()
        {
            // Clearing first keeps repeated calls from duplicating the fixed entries; each entry
            // is a code followed by " - " and a description.
            cbCsosn.Items.Clear();
            cbCsosn.Items.Add("102 - Tributada (Sem permissão de crédito)");
            cbCsosn.Items.Add("103 - Isenção do ICMS");
            cbCsosn.Items.Add("300 - Imune");
            cbCsosn.Items.Add("400 - Não tributada");
            cbCsosn.Items.Add("500 - ICMS cobrado anteriormente por ST");
            cbCsosn.Items.Add("900 - Outros");
        }

        /// <summary>
        /// Has no catch, so database errors reach the caller; the connection is still closed in
        /// finally. The migration service runs before the query, and SELECT * makes every column
        /// available on the DataRowView that AplicarPerfilTributario_Click reads.
        /// </summary>
        private void CarregarPerfisTributarios()
        {
            try
            {
                con.AbrirConexao();
                Services.DatabaseMigrationService.GarantirEstruturaIbsCbs(con.con);
                using MySqlDataAdapter da = new(
                    "SELECT * FROM perfis_tributarios WHERE ativo = 1 ORDER BY nome", con.con);
                DataTable dt = new();
                da.Fill(dt);
                // Only rows with ativo = 1 are listed, ordered by nome, and nothing is
                // preselected.
                cbPerfilTributario.ItemsSource = dt.DefaultView;
                cbPerfilTributario.SelectedIndex = -1;
            }
            finally { con.FecharConexao(); }
        }

        private void AplicarPerfilTributario_Click(object sender, RoutedEventArgs e)
        {
            // Items are DataRowView because ItemsSource is a DataView; with nothing selected the
            // user is told to pick a profile.
            if (cbPerfilTributario.SelectedItem is not DataRowView perfil)
            {
                MensagemBox.Show("Selecione um perfil tributário.", "Perfil tributário",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The enabled state of cbCsosn is used as the test for whether Novo or Editar is
            // active.
            if (!cbCsosn.IsEnabled)
            {
                MensagemBox.Show("Clique em Novo ou Editar antes de aplicar o perfil.",
                    "Perfil tributário", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A blank cfop in the profile keeps the current CFOP selection, while every other
            // field below is overwritten.
            string cfop = TextoColuna(perfil.Row, "cfop");
            if (!string.IsNullOrWhiteSpace(cfop))
                cbCfop.SelectedValue = cfop;
            SelecionarComboPorCodigo(cbOrigem, TextoColuna(perfil.Row, "icms_origem"));
            SelecionarComboPorCodigo(cbCsosn, TextoColuna(perfil.Row, "csosn"));
            SelecionarComboPorCodigo(cbCstPis, TextoColuna(perfil.Row, "cst_pis"));
            SelecionarComboPorCodigo(cbCstCofins, TextoColuna(perfil.Row, "cst_cofins"));
            txtPisAliquota.Text = FormatarDecimalFiscalOuZero(perfil.Row, "pis_aliquota");
            txtCofinsAliquota.Text = FormatarDecimalFiscalOuZero(perfil.Row, "cofins_aliquota");
            txtIcmsAliquota.Text = FormatarDecimalFiscalOuZero(perfil.Row, "icms_aliquota");
            txtIcmsReducaoBase.Text = FormatarDecimalFiscalOuZero(perfil.Row, "icms_reducao_base");
            txtIcmsStBaseRetida.Text = FormatarDecimalFiscalOuZero(perfil.Row, "icms_st_base_retida");
            txtIcmsStAliquotaRetida.Text = FormatarDecimalFiscalOuZero(perfil.Row, "icms_st_aliquota_retida");
            txtIcmsStValorRetido.Text = FormatarDecimalFiscalOuZero(perfil.Row, "icms_st_valor_retido");
            txtFcpStBaseRetida.Text = FormatarDecimalFiscalOuZero(perfil.Row, "fcp_st_base_retida");
            txtFcpStAliquotaRetida.Text = FormatarDecimalFiscalOuZero(perfil.Row, "fcp_st_aliquota_retida");
            txtFcpStValorRetido.Text = FormatarDecimalFiscalOuZero(perfil.Row, "fcp_st_valor_retido");
            txtIcmsCreditoSn.Text = FormatarDecimalFiscalOuZero(perfil.Row, "icms_credito_sn_aliquota");
            SelecionarComboIbsCbs(TextoColuna(perfil.Row, "ibs_cbs_cst"));
            txtIbsCbsClassTrib.Text = TextoColuna(perfil.Row, "ibs_cbs_class_trib");
            // The IBS/CBS rates use FormatarDecimalFiscal, not the "OuZero" variant used for the
            // fields above, matching the save path, which stores these rates as NULL rather than
            // zero.
            txtIbsUfAliquota.Text = FormatarDecimalFiscal(perfil.Row, "ibs_uf_aliquota");
            txtIbsMunAliquota.Text = FormatarDecimalFiscal(perfil.Row, "ibs_mun_aliquota");
            txtCbsAliquota.Text = FormatarDecimalFiscal(perfil.Row, "cbs_aliquota");
        }

        /// <summary>
        /// Saves the form's current tax fields as a profile under a name entered by the user; it
        /// requires edit mode, like applying a profile.
        /// </summary>
        private void SalvarPerfilTributario_Click(object sender, RoutedEventArgs e)
        {
            if (!cbCsosn.IsEnabled)
            {
                MensagemBox.Show(
                    "Clique em Novo ou Editar e confira os tributos antes de salvar um perfil.",
                    "Perfil tributário",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A null or blank name cancels silently, with no message.
            string? nome = SolicitarNomePerfil();
            if (string.IsNullOrWhiteSpace(nome))
                return;

            try
            {
                con.AbrirConexao();
                Services.DatabaseMigrationService.GarantirEstruturaIbsCbs(con.con);
                using MySqlCommand cmd = new(@"
INSERT INTO perfis_tributarios
(nome, cfop, icms_origem, csosn, cst_pis, pis_aliquota, cst_cofins, cofins_aliquota,
 icms_aliquota, icms_reducao_base, icms_st_base_retida, icms_st_aliquota_retida,
 icms_st_valor_retido, fcp_st_base_retida, fcp_st_aliquota_retida, fcp_st_valor_retido,
 icms_credito_sn_aliquota, ibs_cbs_cst, ibs_cbs_class_trib, ibs_uf_aliquota, ibs_mun_aliquota, cbs_aliquota)
VALUES
(@nome,@cfop,@origem,@csosn,@pis,@pisAliq,@cofins,@cofinsAliq,@icmsAliq,@reducao,
 @stBase,@stAliq,@stValor,@fcpBase,@fcpAliq,@fcpValor,@credito,@ibsCst,@ibsClasse,@ibsUf,@ibsMun,@cbs)
ON DUPLICATE KEY UPDATE cfop=VALUES(cfop), icms_origem=VALUES(icms_origem), csosn=VALUES(csosn),
cst_pis=VALUES(cst_pis), pis_aliquota=VALUES(pis_aliquota), cst_cofins=VALUES(cst_cofins),
cofins_aliquota=VALUES(cofins_aliquota), icms_aliquota=VALUES(icms_aliquota),
icms_reducao_base=VALUES(icms_reducao_base), icms_st_base_retida=VALUES(icms_st_base_retida),
icms_st_aliquota_retida=VALUES(icms_st_aliquota_retida), icms_st_valor_retido=VALUES(icms_st_valor_retido),
fcp_st_base_retida=VALUES(fcp_st_base_retida), fcp_st_aliquota_retida=VALUES(fcp_st_aliquota_retida),
fcp_st_valor_retido=VALUES(fcp_st_valor_retido), icms_credito_sn_aliquota=VALUES(icms_credito_sn_aliquota),
ibs_cbs_cst=VALUES(ibs_cbs_cst), ibs_cbs_class_trib=VALUES(ibs_cbs_class_trib),
ibs_uf_aliquota=VALUES(ibs_uf_aliquota), ibs_mun_aliquota=VALUES(ibs_mun_aliquota), cbs_aliquota=VALUES(cbs_aliquota), ativo=1", con.con);
                // The name is trimmed and upper-cased, so " abc" and "ABC" save to the same name.
                // On a duplicate-key collision the existing row is overwritten with these values
                // and ativo is set back to 1.
                cmd.Parameters.AddWithValue("@nome", nome.Trim().ToUpperInvariant());
                // Without a selected CFOP the column gets NULL.
                cmd.Parameters.AddWithValue("@cfop", cbCfop.SelectedValue?.ToString() ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@origem", ObterCodigoComboSelecionado(cbOrigem));
                cmd.Parameters.AddWithValue("@csosn", ObterCodigoComboSelecionado(cbCsosn));
                // Without a selected CST, PIS and COFINS fall back to the literal "49".
                cmd.Parameters.AddWithValue("@pis",
                    cbCstPis.SelectedValue?.ToString() ?? "49");
                cmd.Parameters.AddWithValue("@cofins",
                    cbCstCofins.SelectedValue?.ToString() ?? "49");
                AdicionarParametroPerfil(cmd, "@pisAliq", txtPisAliquota.Text);
                AdicionarParametroPerfil(cmd, "@cofinsAliq", txtCofinsAliquota.Text);
                AdicionarParametroPerfil(cmd, "@icmsAliq", txtIcmsAliquota.Text);
                AdicionarParametroPerfil(cmd, "@reducao", txtIcmsReducaoBase.Text);
                AdicionarParametroPerfil(cmd, "@stBase", txtIcmsStBaseRetida.Text);
                AdicionarParametroPerfil(cmd, "@stAliq", txtIcmsStAliquotaRetida.Text);
                AdicionarParametroPerfil(cmd, "@stValor", txtIcmsStValorRetido.Text);
                AdicionarParametroPerfil(cmd, "@fcpBase", txtFcpStBaseRetida.Text);
                AdicionarParametroPerfil(cmd, "@fcpAliq", txtFcpStAliquotaRetida.Text);
                AdicionarParametroPerfil(cmd, "@fcpValor", txtFcpStValorRetido.Text);
                AdicionarParametroPerfil(cmd, "@credito", txtIcmsCreditoSn.Text);
                // The IBS/CBS CST is read from the Tag of the selected ComboBoxItem, and NULL is
                // used when nothing is selected or the Tag is missing.
                cmd.Parameters.AddWithValue("@ibsCst",
                    (cbIbsCbsCst.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
                    ?? (object)DBNull.Value);
                // A blank classification is stored as NULL instead of an empty string.
                cmd.Parameters.AddWithValue("@ibsClasse",
                    !string.IsNullOrWhiteSpace(txtIbsCbsClassTrib.Text)
                        ? txtIbsCbsClassTrib.Text.Trim() : (object)DBNull.Value);
                // These three rates go straight through ValorDecimalFiscalOuDbNull and can be
                // stored as NULL, unlike the fields passed to AdicionarParametroPerfil, which
                // become 0.
                cmd.Parameters.AddWithValue("@ibsUf", ValorDecimalFiscalOuDbNull(txtIbsUfAliquota.Text));
                cmd.Parameters.AddWithValue("@ibsMun", ValorDecimalFiscalOuDbNull(txtIbsMunAliquota.Text));
                cmd.Parameters.AddWithValue("@cbs", ValorDecimalFiscalOuDbNull(txtCbsAliquota.Text));
                cmd.ExecuteNonQuery();
            }
            finally { con.FecharConexao(); }
            // Runs only if the insert succeeded; after an exception the finally closes the
            // connection and the exception propagates without a reload.
            CarregarPerfisTributarios();
        }

        /// <summary>
        /// Whenever ValorDecimalFiscalOuDbNull yields DBNull, the parameter is set to 0m instead,
        /// so these columns are stored as zero rather than NULL.
        /// </summary>
        private void AdicionarParametroPerfil(MySqlCommand comando, string nome, string texto)
        {
            object valor = ValorDecimalFiscalOuDbNull(texto);
            comando.Parameters.AddWithValue(nome, valor == DBNull.Value ? 0m : valor);
        }
    }
}
