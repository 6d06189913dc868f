/*
 * Provides a WPF window for maintaining supplier records stored in a MySQL table, and can also act
 * as a picker that returns the chosen supplier's id. The grid drives the form: selecting a row
 * copies it into read-only fields, and Novo or Editar unlock them until Salvar or Cancelar resets
 * the screen. Save, delete, search and the duplicate check each open and close the shared
 * connection. Typing in the CNPJ and phone fields reformats their text, and a CEP lookup and an
 * online CNPJ lookup fill address fields. The CNPJ lookup is tracked through one cancellation
 * source that selection changes, edits, locking, clearing and closing all cancel.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmFornecedor : Window
    {
        /// <summary>
        /// True when the window was opened to pick a supplier: Enter and double-click then confirm
        /// the row instead of starting an edit.
        /// </summary>
        private readonly bool modoSelecao;
        /// <summary>
        /// Non-null only while an online CNPJ lookup is running. It works both as the busy flag
        /// that keeps the lookup button disabled and as the handle other handlers use to abort that
        /// lookup.
        /// </summary>
        private CancellationTokenSource? consultaCnpj;
        /// <summary>
        /// Set only by ConfirmarSelecao, from the selected row's id column, before the dialog is
        /// closed in selection mode.
        /// </summary>
        public int IdFornecedorSelecionado { get; private set; }

        /// <summary>
        /// The parameterless form opens the window in normal maintenance mode.
        /// </summary>
        public FrmFornecedor() : this(false)
        {
        }

        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Id of the row loaded into the form, as text. An empty string means no record is loaded,
        /// so Salvar inserts, and Editar and Excluir do nothing.
        /// </summary>
        private string idSelecionado = "";

        public FrmFornecedor(bool modoSelecao)
        {
            this.modoSelecao = modoSelecao;
            InitializeComponent();
            // Aborts any running CNPJ lookup so its continuation finds the cancellation and does
            // not write into a closed window.
            Closed += (_, _) => consultaCnpj?.Cancel();
            AplicarTemaPremiumFornecedorSeAtivo();
            if (modoSelecao)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        /// <summary>
        /// Startup order matters: the list is filled first, then DesabilitarCampos clears and locks
        /// the form and sets the initial button states, and only then are the button visuals
        /// refreshed.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Listar();
            DesabilitarCampos();
            txtBuscar.Focus();
            AtualizarVisualBotoes();
            // The theme pass runs again here. It detaches the IsEnabledChanged handler before
            // attaching it, so repeating it does not stack subscriptions.
            AplicarTemaPremiumFornecedorSeAtivo();
        }

        /// <summary>
        /// Repaints the window for the neon theme when AppTemaService reports it active; otherwise
        /// the XAML styling stays untouched.
        /// </summary>
        private void AplicarTemaPremiumFornecedorSeAtivo()
        {
            if (!AppTemaService.TemaNeonAtivo())
            {
                return;
            }

            var fundo = Brush("#151B1E");
            var painel = Brush("#214548");
            var bordaPainel = Brush("#356064");
            var texto = Brush("#E7EDEE");
            var rotulo = Brush("#C4CFD1");
            var inputBorda = Brush("#718085");

            FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato");
            Background = fundo;
            if (Content is Panel raizTela)
            {
                raizTela.Background = fundo;
                raizTela.Margin = new Thickness(8, 4, 8, 8);
            }

            foreach (var borda in AppTemaService.EnumerarDescendentes<Border>(this))
            {
                // Borders that belong to a control template, such as those inside buttons or the
                // grid, have a TemplatedParent. They are skipped, so only layout panels get the
                // panel fill and shadow.
                if ((borda.TemplatedParent) is not null)
                {
                    continue;
                }

                borda.Background = painel;
                borda.BorderBrush = bordaPainel;
                borda.BorderThickness = new Thickness(1);
                borda.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Opacity = 0.30,
                    BlurRadius = 16,
                    ShadowDepth = 4
                };
            }

            foreach (var label in AppTemaService.EnumerarDescendentes<Label>(this))
            {
                label.Foreground = rotulo;
                label.FontWeight = FontWeights.Bold;
            }

            // Section titles are told apart by their text, so renaming a heading in the XAML drops
            // its colour. Contato must match exactly, while the other headings only need to
            // contain the phrase.
            foreach (var titulo in AppTemaService.EnumerarDescendentes<TextBlock>(this))
            {
                var conteudo = titulo.Text ?? string.Empty;
                if (conteudo.Contains("Cadastro de Fornecedores", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Brush("#F3F7F7");
                    titulo.FontWeight = FontWeights.Black;
                }
                else if (conteudo.Contains("Dados Cadastrais", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Brush("#71A7FF");
                }
                else if (conteudo.Equals("Contato", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Brush("#59D98D");
                }
                else if (conteudo.Contains("Localização", StringComparison.OrdinalIgnoreCase))
                {
                    titulo.Foreground = Brush("#F3A23A");
                }
            }

            foreach (var textBox in AppTemaService.EnumerarDescendentes<TextBox>(this))
            {
                textBox.BorderBrush = inputBorda;
                textBox.Foreground = Brush("#192226");
                textBox.CaretBrush = Brush("#192226");
                textBox.Opacity = 1;
                // Detaching first keeps each text box at exactly one handler, however many times
                // the theme is applied. The handler repaints the box whenever it is enabled or
                // disabled.
                textBox.IsEnabledChanged -= CampoFornecedor_IsEnabledChanged;
                textBox.IsEnabledChanged += CampoFornecedor_IsEnabledChanged;
                AtualizarVisualCampoFornecedor(textBox);
            }

            grid.Background = Brush("#26343A");
            grid.Foreground = texto;
            grid.RowBackground = Brush("#26343A");
            grid.AlternatingRowBackground = Brush("#223036");
            grid.BorderBrush = Brush("#46545A");
            grid.HorizontalGridLinesBrush = Brush("#3B494F");
            grid.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;
            grid.FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato");
            // Overriding the system highlight keys in the grid's resources sets the selected-row
            // colours, both while the grid has focus and when it does not.
            grid.Resources[SystemColors.HighlightBrushKey] = Brush("#365F62");
            grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brush("#304F52");
            grid.Resources[SystemColors.HighlightTextBrushKey] = System.Windows.Media.Brushes.White;
            grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = System.Windows.Media.Brushes.White;
            grid.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(BackgroundProperty, Brush("#20292D")),
                    new Setter(ForegroundProperty, Brush("#D5DEDF")),
                    new Setter(FontWeightProperty, FontWeights.Bold),
                    new Setter(BorderBrushProperty, Brush("#46545A")),
                    new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
                    new Setter(PaddingProperty, new Thickness(7, 5, 7, 5))
                }
            };
            var cellStyle = new Style(typeof(DataGridCell));
            cellStyle.Setters.Add(new Setter(ForegroundProperty, texto));
            cellStyle.Setters.Add(new Setter(BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            cellStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(7, 3, 7, 3)));
            cellStyle.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Center));
            cellStyle.Setters.Add(new Setter(BorderBrushProperty, Brush("#3B494F")));
            cellStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
            // Selected cells keep their transparent background from the cell style, so the row
            // highlight shows through; this trigger only switches the text to white.
            var selectedTrigger = new Trigger
            {
                Property = DataGridCell.IsSelectedProperty,
                Value = true
            };
            selectedTrigger.Setters.Add(new Setter(ForegroundProperty, System.Windows.Media.Brushes.White));
            cellStyle.Triggers.Add(selectedTrigger);
            grid.CellStyle = cellStyle;
            // Button fills and shadows depend on the theme brushes set above, so they are
            // refreshed at the end.
            AtualizarVisualBotoes();
        }

        /// <summary>
        /// Fires for every themed text box when BloquearCampos toggles IsEnabled, keeping the
        /// enabled and disabled fills in step with edit mode.
        /// </summary>
        private void CampoFornecedor_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox campo && AppTemaService.TemaNeonAtivo())
            {
                AtualizarVisualCampoFornecedor(campo);
            }
        }

        /// <summary>
        /// The background alone tells editable fields from locked ones, because opacity is forced
        /// to 1 and would otherwise hide the disabled look.
        /// </summary>
        private static void AtualizarVisualCampoFornecedor(TextBox textBox)
        {
            textBox.Background = textBox.IsEnabled ? Brush("#F4F7F6") : Brush("#AEB7BA");
            textBox.Foreground = Brush("#192226");
            textBox.Opacity = 1;
        }

        /// <summary>
        /// Reloads the whole supplier table ordered by name and replaces the grid source, which
        /// also drops the current selection. Errors are shown to the user, and the connection is
        /// closed in every case.
        /// </summary>
        void Listar()
        {
            try
            {
                con.AbrirConexao();
                MySqlDataAdapter da = new MySqlDataAdapter("SELECT * FROM fornecedores ORDER BY nome ASC", con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);
                grid.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao listar fornecedores: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Copies the selected row into the form in view mode. A different row invalidates any
        /// running CNPJ lookup, so that lookup is cancelled first.
        /// </summary>
        private void grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            consultaCnpj?.Cancel();
            // A null selection, for example after Listar or DesabilitarCampos, leaves the form as
            // it is, because clearing is done separately by LimparCampos.
            if (grid.SelectedItem != null)
            {
                DataRowView row = (DataRowView)grid.SelectedItem;

                idSelecionado = row["id"]?.ToString() ?? string.Empty;
                txtNome.Text = TextoMaiusculo(row["nome"]);
                // Optional columns are checked with Columns.Contains, so a table without one of
                // them yields an empty field instead of an exception. Only id, nome and cnpj are
                // read directly.
                txtIe.Text = row.Row.Table.Columns.Contains("inscricao_estadual") ? TextoMaiusculo(row["inscricao_estadual"]) : "";
                txtEmail.Text = row.Row.Table.Columns.Contains("email") ? TextoMaiusculo(row["email"]) : "";
                txtCep.Text = row.Row.Table.Columns.Contains("cep") ? row["cep"].ToString() : "";
                txtEnd.Text = row.Row.Table.Columns.Contains("endereco") ? TextoMaiusculo(row["endereco"]) : "";
                txtBairro.Text = row.Row.Table.Columns.Contains("bairro") ? TextoMaiusculo(row["bairro"]) : "";
                txtNumero.Text = row.Row.Table.Columns.Contains("numero") ? TextoMaiusculo(row["numero"]) : "";
                txtCidade.Text = row.Row.Table.Columns.Contains("cidade") ? TextoMaiusculo(row["cidade"]) : "";
                txtUf.Text = row.Row.Table.Columns.Contains("uf") ? TextoMaiusculo(row["uf"]) : "";
                txtContato.Text = row.Row.Table.Columns.Contains("contato") ? TextoMaiusculo(row["contato"]) : "";

                // CNPJ and telephone are copied as stored, digits only, without uppercasing.
                // Setting txtCnpj.Text here also fires txtCnpj_TextChanged, which cancels any
                // running lookup again, but the field has no keyboard focus, so no mask is
                // applied.
                txtCnpj.Text = row["cnpj"].ToString();
                txtTel.Text = row.Row.Table.Columns.Contains("telefone") ? row["telefone"].ToString() : "";

                // A loaded row is shown locked. The user must press Editar before the fields can
                // change, and Cancelar now closes the window instead of discarding edits.
                BloquearCampos(false);
                btnNovo.IsEnabled = true;
                btnSalvar.IsEnabled = false;
                BtnEditar.IsEnabled = true;
                btnExcluir.IsEnabled = true;
                btnCancelar.IsEnabled = true;
                btnCancelar.Content = "❌ Fechar (ESC)";
                AtualizarVisualBotoes();
            }
        }

        /// <summary>
        /// Filters as the user types, matching the term anywhere in the name or the CNPJ. Because
        /// CNPJs are saved as digits only, a CNPJ search matches only when typed without
        /// punctuation.
        /// </summary>
        private void txtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            string busca = txtBuscar.Text.TrimStart();

            // A blank or whitespace-only box restores the full list instead of running a LIKE
            // query.
            if (string.IsNullOrWhiteSpace(busca))
            {
                Listar();
                return;
            }

            try
            {
                con.AbrirConexao();
                string sql = "SELECT * FROM fornecedores WHERE nome LIKE @busca OR cnpj LIKE @busca ORDER BY nome ASC";

                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@busca", "%" + busca + "%");

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                grid.ItemsSource = dt.DefaultView;
            }
            catch { }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Starts a new record. LimparCampos empties idSelecionado, which is what makes Salvar
        /// insert rather than update.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            LimparCampos();
            BloquearCampos(true);
            txtCnpj.Focus();

            btnNovo.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            BtnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            btnCancelar.Content = "❌ Cancelar (ESC)";
            AtualizarVisualBotoes();

            // Clearing the selection fires grid_SelectionChanged with a null item, which leaves
            // the cleared fields alone.
            grid.SelectedItem = null;
        }

        /// <summary>
        /// Unlocks the loaded record for editing while idSelecionado stays set, so Salvar will run
        /// an UPDATE for that id.
        /// </summary>
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado)) return;

            BloquearCampos(true);
            txtCnpj.Focus();

            btnNovo.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            BtnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            btnCancelar.Content = "❌ Cancelar (ESC)";
            AtualizarVisualBotoes();
        }

        /// <summary>
        /// Validates, checks for duplicates, then inserts or updates depending on idSelecionado.
        /// After a successful save it reloads the list, resets the form and tries to reselect the
        /// saved row.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MensagemBox.Show("Por favor, informe a Razão Social ou Nome do fornecedor!", "Campo Obrigatório", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome.Focus();
                return;
            }

            // CNPJ, telephone and CEP are stored as digits only. For example, 12.345.678/0001-95
            // is saved as 12345678000195, which is also the value passed to the duplicate check.
            string cnpj = Regex.Replace(txtCnpj.Text, "[^0-9]", "");
            string tel = Regex.Replace(txtTel.Text, "[^0-9]", "");
            string cep = Regex.Replace(txtCep.Text, "[^0-9]", "");

            // The duplicate check looks at both CNPJ and name, excluding the record being edited,
            // so re-saving an unchanged record is not flagged as a duplicate of itself.
            if (FornecedorJaExiste(cnpj))
            {
                MensagemBox.Show("Já existe um fornecedor cadastrado com este CNPJ ou Nome!", "Duplicidade", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCnpj.Focus();
                return;
            }

            // A copy of the digits is kept because DesabilitarCampos clears txtCnpj before the
            // reselection loop below reads it.
            string cnpjBuscado = cnpj;

            try
            {
                con.AbrirConexao();
                MySqlCommand cmd;

                if (string.IsNullOrEmpty(idSelecionado))
                {
                    cmd = new MySqlCommand(@"INSERT INTO fornecedores 
                                 (nome, cnpj, inscricao_estadual, telefone, email, cep, endereco, bairro, numero, cidade, uf, contato) 
                                 VALUES 
                                 (@nome, @cnpj, @ie, @tel, @email, @cep, @end, @bairro, @num, @cid, @uf, @contato)", con.con);
                }
                else
                {
                    cmd = new MySqlCommand(@"UPDATE fornecedores SET 
                                 nome=@nome, cnpj=@cnpj, inscricao_estadual=@ie, telefone=@tel, email=@email, cep=@cep, 
                                 endereco=@end, bairro=@bairro, numero=@num, cidade=@cid, uf=@uf, contato=@contato 
                                 WHERE id=@id", con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                }

                // Text fields are stored trimmed and uppercased, and the same uppercased name is
                // what FornecedorJaExiste compares against.
                cmd.Parameters.AddWithValue("@nome", txtNome.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@cnpj", cnpj);
                cmd.Parameters.AddWithValue("@ie", txtIe.Text.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@tel", tel);
                cmd.Parameters.AddWithValue("@email", txtEmail.Text.Trim().ToUpperInvariant());
                cmd.Parameters.AddWithValue("@cep", cep);
                cmd.Parameters.AddWithValue("@end", txtEnd.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@bairro", txtBairro.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@num", txtNumero.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@cid", txtCidade.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@uf", txtUf.Text.Trim().ToUpper());
                cmd.Parameters.AddWithValue("@contato", txtContato.Text.Trim().ToUpper());

                cmd.ExecuteNonQuery();

                // The log entry type is chosen from idSelecionado before DesabilitarCampos clears
                // it.
                string tipo = string.IsNullOrEmpty(idSelecionado) ? "NOVO FORNECEDOR" : "ALTERAR FORNECEDOR";
                LogService.Registrar(Sessao.NomeUsuario, tipo, "Fornecedor: " + txtNome.Text.Trim().ToUpper() + " | CNPJ: " + txtCnpj.Text);

                MensagemBox.Show("Fornecedor salvo com sucesso!", "Sucesso");
                Listar();
                DesabilitarCampos();

                // Walks the reloaded rows and selects the first one whose CNPJ equals the saved
                // digits, scrolling it into view. Selecting it fires grid_SelectionChanged, which
                // loads the record back in view mode.
                foreach (DataRowView item in grid.Items)
                {
                    if (item["cnpj"].ToString() == cnpjBuscado || item["nome"].ToString() == txtNome.Text.Trim().ToUpper())
                    {
                        grid.SelectedItem = item;
                        grid.ScrollIntoView(item);
                        break;
                    }
                }
                grid.Focus();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Deletes the loaded supplier after confirmation, but only when no product link or stock
        /// lot refers to it.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado)) return;

            if (MensagemBox.Show("Deseja realmente excluir este fornecedor?", "Confirmar Exclusão", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    con.AbrirConexao();
                    // A single EXISTS query checks both linked tables and returns a nonzero value
                    // when either has a row with this supplier id.
                    using (var verificarVinculos = new MySqlCommand(@"SELECT
EXISTS(SELECT 1 FROM produto_fornecedores WHERE fornecedor_id=@id)
OR EXISTS(SELECT 1 FROM estoque_lotes WHERE fornecedor_id=@id)", con.con))
                    {
                        verificarVinculos.Parameters.AddWithValue("@id", idSelecionado);
                        if (Convert.ToInt32(verificarVinculos.ExecuteScalar()) != 0)
                        {
                            // Throwing sends control to the catch below, so the message is shown
                            // inside the restriction dialog and the DELETE never runs.
                            throw new InvalidOperationException("Este fornecedor está vinculado a produtos ou compras. Preserve o cadastro para manter o histórico; os vínculos sem compras podem ser removidos na tela do produto.");
                        }
                    }

                    MySqlCommand cmd = new MySqlCommand("DELETE FROM fornecedores WHERE id = @id", con.con);
                    cmd.Parameters.AddWithValue("@id", idSelecionado);
                    cmd.ExecuteNonQuery();

                    LogService.Registrar(Sessao.NomeUsuario, "EXCLUIR", "FORNECEDOR EXCLUÍDO: " + txtNome.Text + " | CNPJ: " + txtCnpj.Text);

                    MensagemBox.Show("Fornecedor excluído com sucesso!", "Sucesso");

                    Listar();
                    DesabilitarCampos();
                }
                catch (Exception ex)
                {
                    MensagemBox.Show(
                        "Não foi possível excluir o fornecedor.\n" +
                        "Ele possui notas de entrada ou contas a pagar vinculadas a ele.\n\n" +
                        "Detalhes técnicos: " + ex.Message,
                        "Erro de Restrição", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    con.FecharConexao();
                }
            }
        }

        /// <summary>
        /// Save being enabled means a new or edited record is open. In that case ESC or Cancelar
        /// discards it and resets the form; otherwise the window closes.
        /// </summary>
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            if (btnSalvar.IsEnabled)
            {
                DesabilitarCampos();
                txtBuscar.Focus();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Rejects any typed text containing a non-digit. For example, typing 5 passes and typing a
        /// letter is swallowed.
        /// </summary>
        private void PermitirApenasNumeros(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Applies the document mask while the user types, then puts the caret back after the same
        /// number of digits. Any text change cancels a running lookup, since the lookup result must
        /// match the field.
        /// </summary>
        private void txtCnpj_TextChanged(object sender, TextChangedEventArgs e)
        {
            consultaCnpj?.Cancel();
            // Only typing is reformatted. Text set by code, such as in grid_SelectionChanged or
            // PreencherCampo, happens without keyboard focus and stays unmasked.
            if (txtCnpj.IsKeyboardFocused)
            {
                int cursor = txtCnpj.SelectionStart;
                // Counts the digits to the left of the caret before reformatting, because
                // punctuation positions shift once separators are inserted.
                int countDigits = Regex.Replace(txtCnpj.Text.Substring(0, cursor), "[^0-9]", "").Length;

                // The handler is detached while the text is rewritten, so setting txtCnpj.Text
                // does not re-enter it.
                txtCnpj.TextChanged -= txtCnpj_TextChanged;
                string val = Regex.Replace(txtCnpj.Text, "[^0-9]", "");

                // Up to 11 digits get the 3.3.3-2 grouping; for example, 12345678901 becomes
                // 123.456.789-01. Longer input gets the 2.3.3/4-2 grouping; for example,
                // 12345678000195 becomes 12.345.678/0001-95. Each Insert index counts the
                // separators already added.
                if (val.Length <= 11)
                {
                    if (val.Length >= 4 && val.Length <= 6) val = val.Insert(3, ".");
                    else if (val.Length >= 7 && val.Length <= 9) val = val.Insert(3, ".").Insert(7, ".");
                    else if (val.Length >= 10) val = val.Insert(3, ".").Insert(7, ".").Insert(11, "-");
                }
                else
                {
                    if (val.Length >= 3 && val.Length <= 5) val = val.Insert(2, ".");
                    else if (val.Length >= 6 && val.Length <= 8) val = val.Insert(2, ".").Insert(6, ".");
                    else if (val.Length >= 9 && val.Length <= 12) val = val.Insert(2, ".").Insert(6, ".").Insert(10, "/");
                    else if (val.Length >= 13) val = val.Insert(2, ".").Insert(6, ".").Insert(10, "/").Insert(15, "-");
                }

                txtCnpj.Text = val;

                int newCursor = 0;
                int cd = 0;
                // Stops just after the countDigits-th digit of the formatted text. For example,
                // with the caret after 1234 the text becomes 123.4, the fourth digit is at index
                // 4, and the caret lands at 5.
                for (int i = 0; i < txtCnpj.Text.Length; i++)
                {
                    if (char.IsDigit(txtCnpj.Text[i])) cd++;
                    newCursor = i + 1;
                    if (cd == countDigits) break;
                }
                // With no digits before the caret, the loop would leave the caret at the end, so
                // it is reset to the start.
                if (countDigits == 0) newCursor = 0;

                txtCnpj.SelectionStart = newCursor;
                txtCnpj.TextChanged += txtCnpj_TextChanged;
            }
        }

        /// <summary>
        /// Masks the telephone as it is typed, using the same caret-restoring approach as the CNPJ
        /// field.
        /// </summary>
        private void txtTel_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtTel.IsKeyboardFocused)
            {
                int cursor = txtTel.SelectionStart;
                int countDigits = Regex.Replace(txtTel.Text.Substring(0, cursor), "[^0-9]", "").Length;

                txtTel.TextChanged -= txtTel_TextChanged;
                string val = Regex.Replace(txtTel.Text, "[^0-9]", "");

                // The first two digits go in parentheses and a dash is placed before the last
                // four. For example, 1133334444 becomes (11) 3333-4444, and 11987654321 becomes
                // (11) 98765-4321.
                if (val.Length >= 3 && val.Length <= 6) val = val.Insert(0, "(").Insert(3, ") ");
                else if (val.Length >= 7 && val.Length <= 10) val = val.Insert(0, "(").Insert(3, ") ").Insert(9, "-");
                else if (val.Length >= 11) val = val.Insert(0, "(").Insert(3, ") ").Insert(10, "-");

                txtTel.Text = val;

                int newCursor = 0;
                int cd = 0;
                for (int i = 0; i < txtTel.Text.Length; i++)
                {
                    if (char.IsDigit(txtTel.Text[i])) cd++;
                    newCursor = i + 1;
                    if (cd == countDigits) break;
                }
                if (countDigits == 0) newCursor = 0;

                txtTel.SelectionStart = newCursor;
                txtTel.TextChanged += txtTel_TextChanged;
            }
        }

        /// <summary>
        /// When the field loses focus with an 8-digit CEP, queries the CEP web service and fills
        /// street, district, city and state in uppercase, then moves focus to the number.
        /// </summary>
        private async void txtCep_LostFocus(object sender, RoutedEventArgs e)
        {
            string cep = Regex.Replace(txtCep.Text, "[^0-9]", "");
            // Runs only when the address is empty, so leaving the CEP field never overwrites an
            // address the user already has.
            if (cep.Length == 8 && string.IsNullOrWhiteSpace(txtEnd.Text))
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    using (HttpClient client = new HttpClient())
                    {
                        var response = await client.GetAsync($"https://viacep.com.br/ws/{cep}/json/");
                        if (response.IsSuccessStatusCode)
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            JObject json = JObject.Parse(content);
                            // The service answers with an erro key for unknown CEPs, in which case
                            // the fields are left unchanged.
                            if (json["erro"] == null)
                            {
                                txtEnd.Text = json["logradouro"]?.ToString().ToUpper();
                                txtBairro.Text = json["bairro"]?.ToString().ToUpper();
                                txtCidade.Text = json["localidade"]?.ToString().ToUpper();
                                txtUf.Text = json["uf"]?.ToString().ToUpper();
                                txtNumero.Focus();
                            }
                        }
                    }
                }
                catch { }
                finally { Mouse.OverrideCursor = null; }
            }
        }

        /// <summary>
        /// Fills the form from an online lookup of the selected supplier's saved CNPJ. It is
        /// allowed only in edit mode, with no other lookup running and the loaded record still
        /// selected.
        /// </summary>
        private async void btnCnpjOnline_Click(object sender, RoutedEventArgs e)
        {
            if (consultaCnpj != null || !txtCnpj.IsEnabled ||
                grid.SelectedItem is not DataRowView fornecedor ||
                fornecedor["id"].ToString() != idSelecionado)
            {
                return;
            }

            // The lookup uses the CNPJ stored in the row, not the one typed. It must have 14
            // digits and match the field's digits, so edits made since loading are not queried.
            string cnpj = Regex.Replace(fornecedor["cnpj"].ToString() ?? "", "[^0-9]", "");
            if (cnpj.Length != 14 || cnpj != Regex.Replace(txtCnpj.Text, "[^0-9]", ""))
            {
                MensagemBox.Show("A consulta usa o CNPJ salvo do fornecedor selecionado. Confira o campo CNPJ.", "Consulta de CNPJ", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Publishing the token source in consultaCnpj lets selection changes, CNPJ edits,
            // locking, clearing and closing cancel this request. The using disposes it when the
            // method ends.
            using var cancelamento = new CancellationTokenSource();
            consultaCnpj = cancelamento;
            btnCnpjOnline.Content = "Consultando CNPJ...";
            btnCnpjOnline.IsEnabled = false;
            try
            {
                var resultadoConsulta = await ConsultaCnpjService.ConsultarAsync(
                    cnpj,
                    TimeSpan.FromSeconds(4),
                    cancelamento.Token);
                // After the await, the screen may have changed. If the lookup was cancelled, the
                // form was locked, another row was selected or the CNPJ was edited, the result is
                // discarded.
                if (cancelamento.IsCancellationRequested || !txtCnpj.IsEnabled ||
                    !ReferenceEquals(grid.SelectedItem, fornecedor) ||
                    cnpj != Regex.Replace(txtCnpj.Text, "[^0-9]", ""))
                {
                    return;
                }

                var resultado = resultadoConsulta.Dados;
                if (resultado == null)
                {
                    // A null Dados is reported as not found when the service answered, and as
                    // unavailable when it did not.
                    MensagemBox.Show(
                        resultadoConsulta.ServicoDisponivel
                            ? "O CNPJ não foi encontrado no serviço de consulta."
                            : "O serviço de consulta não respondeu. Tente novamente em instantes.",
                        "Consulta de CNPJ",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                PreencherCampo(txtNome, resultado["nome"]?.ToString());
                PreencherCampo(txtEmail, resultado["email"]?.ToString());
                // Only the first number of a slash-separated telephone list is kept, reduced to
                // digits.
                PreencherCampo(txtTel, Regex.Replace((resultado["telefone"]?.ToString() ?? "").Split('/')[0], "[^0-9]", ""));
                PreencherCampo(txtCep, Regex.Replace(resultado["cep"]?.ToString() ?? "", "[^0-9]", ""));
                PreencherCampo(txtEnd, resultado["logradouro"]?.ToString());
                PreencherCampo(txtNumero, resultado["numero"]?.ToString());
                PreencherCampo(txtBairro, resultado["bairro"]?.ToString());
                PreencherCampo(txtCidade, resultado["municipio"]?.ToString());
                PreencherCampo(txtUf, resultado["uf"]?.ToString());
            }
            catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
            {
                return;
            }
            finally
            {
                // Clearing the busy handle before AtualizarVisualBotoes lets that method re-enable
                // the lookup button.
                consultaCnpj = null;
                btnCnpjOnline.Content = "⚡ Consultar CNPJ Online";
                AtualizarVisualBotoes();
            }
        }

        /// <summary>
        /// Overwrites a field only with a non-blank value, trimmed and uppercased, so gaps in the
        /// lookup result keep what the user already had.
        /// </summary>
        internal static void PreencherCampo(TextBox campo, string? valor)
        {
            if (!string.IsNullOrWhiteSpace(valor))
            {
                campo.Text = valor.Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// True unlocks every data field and false locks them all. Locking also cancels a running
        /// lookup, because its result could no longer be applied.
        /// </summary>
        void BloquearCampos(bool habilitar)
        {
            if (!habilitar) consultaCnpj?.Cancel();
            txtNome.IsEnabled = habilitar;
            txtCnpj.IsEnabled = habilitar;
            txtIe.IsEnabled = habilitar;
            txtTel.IsEnabled = habilitar;
            txtEmail.IsEnabled = habilitar;
            txtCep.IsEnabled = habilitar;
            txtEnd.IsEnabled = habilitar;
            txtBairro.IsEnabled = habilitar;
            txtNumero.IsEnabled = habilitar;
            txtCidade.IsEnabled = habilitar;
            txtUf.IsEnabled = habilitar;
            txtContato.IsEnabled = habilitar;
        }

        /// <summary>
        /// Empties the form and idSelecionado, so the next save is an insert.
        /// </summary>
        void LimparCampos()
        {
            consultaCnpj?.Cancel();
            idSelecionado = "";
            txtNome.Clear();
            txtCnpj.Clear();
            txtIe.Clear();
            txtTel.Clear();
            txtEmail.Clear();
            txtCep.Clear();
            txtEnd.Clear();
            txtBairro.Clear();
            txtNumero.Clear();
            txtCidade.Clear();
            txtUf.Clear();
            txtContato.Clear();
        }

        /// <summary>
        /// Returns the screen to its idle state: form cleared and locked, only Novo and Fechar
        /// usable, and no row selected.
        /// </summary>
        void DesabilitarCampos()
        {
            LimparCampos();
            BloquearCampos(false);
            btnNovo.IsEnabled = true;
            btnSalvar.IsEnabled = false;
            BtnEditar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            btnCancelar.Content = "❌ Fechar (ESC)";
            grid.SelectedItem = null;
            AtualizarVisualBotoes();
        }

        /// <summary>
        /// Must run after any change to button IsEnabled, because the shadow strength is read from
        /// the current enabled state.
        /// </summary>
        private void AtualizarVisualBotoes()
        {
            AplicarVisualBotao(btnNovo, "#3B82F6", "#3B82F6", "#3B82F6", false);
            AplicarVisualBotao(btnSalvar, "#10B981", "#10B981", "#10B981", false);
            AplicarVisualBotao(BtnEditar, "#F59E0B", "#F59E0B", "#F59E0B", false);
            AplicarVisualBotao(btnExcluir, "#EF4444", "#EF4444", "#EF4444", false);
            AplicarVisualBotao(btnCancelar, "#6B7280", "#6B7280", "#6B7280", false);
            // The lookup button is enabled only in edit mode on a loaded, selected record with no
            // lookup in progress; all of these are checked again when it is clicked.
            btnCnpjOnline.IsEnabled = consultaCnpj == null && txtCnpj.IsEnabled &&
                                      grid.SelectedItem is DataRowView && !string.IsNullOrEmpty(idSelecionado);
            AplicarVisualBotao(btnCnpjOnline, "#0F766E", "#0F766E", "#0F766E", false);
        }

        /// <summary>
        /// Every call in this class passes contorno false with equal colours, so each button gets a
        /// solid fill, white text and a shadow that is weaker when disabled.
        /// </summary>
        private static void AplicarVisualBotao(Button? botao, string fundo, string borda, string texto, bool contorno)
        {
            if (botao == null)
            {
                return;
            }

            bool habilitado = botao.IsEnabled;
            botao.Background = contorno ? Brush("#FFFFFF") : Brush(fundo);
            botao.BorderBrush = Brush(borda);
            botao.Foreground = contorno ? Brush(habilitado ? texto : "#64748B") : Brush("#FFFFFF");
            botao.BorderThickness = contorno ? new Thickness(1.5) : new Thickness(1);
            botao.Opacity = 1;
            botao.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = habilitado ? 0.24 : 0.1,
                BlurRadius = habilitado ? 12 : 6,
                ShadowDepth = habilitado ? 2 : 1
            };
        }

        /// <summary>
        /// Parses a hex colour with BrushConverter into a new brush on every call.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        }

        /// <summary>
        /// Counts other suppliers with the same uppercased name or, when digits were given, the
        /// same CNPJ. For a new record the id filter uses 0. An empty CNPJ checks only the name,
        /// and any exception leaves the result false.
        /// </summary>
        bool FornecedorJaExiste(string cnpjLimpo)
        {
            bool existe = false;

            try
            {
                con.AbrirConexao();
                string sql = string.IsNullOrEmpty(cnpjLimpo)
                    ? "SELECT COUNT(*) FROM fornecedores WHERE nome = @nome AND id <> @id"
                    : "SELECT COUNT(*) FROM fornecedores WHERE (cnpj = @cnpj OR nome = @nome) AND id <> @id";

                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@nome", txtNome.Text.Trim().ToUpper());
                if (!string.IsNullOrEmpty(cnpjLimpo))
                    cmd.Parameters.AddWithValue("@cnpj", cnpjLimpo);

                cmd.Parameters.AddWithValue("@id", string.IsNullOrEmpty(idSelecionado) ? 0 : Convert.ToInt32(idSelecionado));

                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    existe = true;
            }
            catch { }
            finally
            {
                con.FecharConexao();
            }

            return existe;
        }

        /// <summary>
        /// Ignored outside selection mode. Otherwise it stores the selected row's id and closes the
        /// dialog with a true result through WindowDialogService.
        /// </summary>
        private void ConfirmarSelecao()
        {
            if (!modoSelecao)
            {
                return;
            }

            if (grid.SelectedItem is DataRowView row)
            {
                IdFornecedorSelecionado = Convert.ToInt32(row["id"]);
                WindowDialogService.Encerrar(this, true);
            }
        }

        /// <summary>
        /// Enter on the grid is handled here so the DataGrid does not move to the next row. It then
        /// confirms the selection or starts editing.
        /// </summary>
        private void grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            // With nothing selected, the first row is selected. That fires grid_SelectionChanged,
            // which loads it and enables Editar in time for the check below.
            if (grid.SelectedItem == null && grid.Items.Count > 0)
            {
                grid.SelectedIndex = 0;
            }

            if (modoSelecao)
            {
                ConfirmarSelecao();
            }
            else if (BtnEditar.IsEnabled)
            {
                BtnEditar_Click(BtnEditar, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// A double-click does the same as Enter, except that an empty selection is not replaced
        /// with the first row.
        /// </summary>
        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (modoSelecao)
            {
                ConfirmarSelecao();
            }
            else if (BtnEditar.IsEnabled)
            {
                BtnEditar_Click(BtnEditar, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Window-wide shortcuts: ESC acts as Cancelar or Fechar, and F2 starts a new record when
        /// Novo is enabled.
        /// </summary>
        void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                btnCancelar_Click(btnCancelar, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F2 && btnNovo.IsEnabled)
            {
                btnNovo_Click(sender, e);
                e.Handled = true;
                return;
            }

            // Enter moves focus to the next control like Tab. This preview handler runs before the
            // grid's own, so it steps aside when focus is inside the grid.
            if (e.Key == Key.Return)
            {
                if (Keyboard.FocusedElement is Button)
                    return; // Let the button handle its own click

                if (grid.IsKeyboardFocusWithin)
                    return; // Grid handles its own enter

                if (Keyboard.FocusedElement is UIElement element)
                {
                    element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Turns a database value into uppercase text, returning an empty string for null or
        /// DBNull.
        /// </summary>
        private static string TextoMaiusculo(object valor)
        {
            if (valor != null && valor != DBNull.Value)
            {
                return (valor.ToString() ?? string.Empty).ToUpperInvariant();
            }

            return string.Empty;
        }

    }
}
