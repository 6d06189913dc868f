/*
 * A WPF window that manages the `cliente` table in MySQL. It lists and searches clients in a grid,
 * loads the selected row into the form, and inserts, updates or deletes that client. In search
 * mode it can also return the chosen client through its public properties. `estadoInterface` holds
 * one of four states (INICIAL, SELECIONADO, NOVO, EDITANDO), and `ConfigurarInterface` is the
 * single place that turns fields and buttons on or off for each state. The handlers that touch the
 * database open the shared `Conexao` and close it in `finally`. The query helpers they call assume
 * that connection is already open. Renaming a client also rewrites its `contas_receber` rows
 * inside one transaction. Typing a CEP fills the address from the ViaCEP web service.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Newtonsoft.Json.Linq;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmCliente : Window
    {
        /// <summary>
        /// Id of the client currently loaded in the form; 0 means none. It is set by grid
        /// selection, double click or a successful insert, and cleared by `LimparCampos`.
        /// `Editar_Click` and `Excluir_Click` do nothing while it is 0.
        /// </summary>
        public int IdClienteCadastrado { get; set; }
        /// <summary>
        /// When true, the window works as a picker. `Selecionar` is shown, and Enter or a double
        /// click on the grid, or a successful insert, ends the dialog through
        /// `WindowDialogService.Encerrar` with true.
        /// </summary>
        public bool ModoBusca { get; set; }
        /// <summary>
        /// Document of the chosen or saved client. `SelecionarClienteAtual` and the save paths
        /// store it as digits only; a double click stores the grid's `documento` value as it comes.
        /// </summary>
        public string CpfSelecionado { get; set; } = "";
        /// <summary>
        /// Besides being returned to the caller, this holds the name loaded from the grid.
        /// `Editar_Click` uses it as the previous name to detect a rename and to find fiado rows
        /// that are linked only by name.
        /// </summary>
        public string NomeClienteCadastrado { get; set; } = "";
        /// <summary>
        /// Name put into `txtNome` when the window opens straight into NOVO because
        /// `IniciarNovoAoAbrir` is set; it is trimmed, and null becomes empty.
        /// </summary>
        public string NomeInicial { get; set; } = string.Empty;
        /// <summary>
        /// Takes priority over `documentoInicial` in `FrmCliente_Loaded`.
        /// </summary>
        public bool IniciarNovoAoAbrir { get; set; }

        /// <summary>
        /// Shared connection wrapper used by every database call in this window. Helper queries run
        /// on `con.con` only while a caller has it open.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Digits-only document passed to the second constructor. When it is non-empty, the window
        /// opens in NOVO with this document already typed.
        /// </summary>
        private readonly string documentoInicial = "";
        /// <summary>
        /// Current UI state; it is changed only through `ConfigurarInterface`. `Cancelar_Click`,
        /// `Editar_Click` and the Enter handling branch on its value.
        /// </summary>
        private string estadoInterface = "INICIAL";
        /// <summary>
        /// Common SELECT used by `Listar` and by the search. It has no WHERE or ORDER BY, so
        /// callers append them. `documento` shows the CPF when it is non-empty and falls back to
        /// the CNPJ. `situacao` reads `bloqueado` after trimming and upper-casing, so SIM, S, 1 or
        /// TRUE become BLOQUEADO and anything else, including NULL, becomes ATIVO.
        /// </summary>
        private const string SqlClienteBase = @"
SELECT
    c.id,
    c.nome,
    c.cpf,
    c.cnpj,
    CASE
        WHEN IFNULL(c.cpf, '') <> '' THEN c.cpf
        ELSE IFNULL(c.cnpj, '')
    END AS documento,
    c.telefone,
    c.email,
    c.cep,
    c.`end`,
    c.endereco_numero,
    c.endereco_complemento,
    c.inscricao_estadual,
    c.indicador_ie,
    c.cod_ibge,
    c.bairro,
    c.cidade,
    c.estado,
    c.bloqueado AS Bloqueado,
    CASE
        WHEN UPPER(TRIM(IFNULL(c.bloqueado, ''))) IN ('SIM', 'S', '1', 'TRUE') THEN 'BLOQUEADO'
        ELSE 'ATIVO'
    END AS situacao,
    c.desbloqueado,
    c.em_aberto,
    c.obs
FROM cliente c";

        /// <summary>
        /// Hooks `Loaded` for the initial setup and keeps the caret at the end of `txtEnd` whenever
        /// it receives focus.
        /// </summary>
        public FrmCliente()
        {
            InitializeComponent();
            Loaded += FrmCliente_Loaded;

            txtEnd.GotKeyboardFocus += (_, _) => PosicionarCursorFimEndereco();
            // The mouse case is deferred to ContextIdle so it runs after the click has placed the
            // caret; moving the caret during PreviewMouseLeftButtonDown would be undone by the
            // click itself.
            txtEnd.PreviewMouseLeftButtonDown += (_, _) => Dispatcher.BeginInvoke(
                new Action(PosicionarCursorFimEndereco),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Chains to the default constructor so the XAML controls exist before `txtCpf` is written.
        /// Anything other than digits is dropped, so "123.456.789-09" is stored as "12345678909".
        /// </summary>
        public FrmCliente(string cpfInexistente) : this()
        {
            documentoInicial = SomenteDigitos(cpfInexistente);
            txtCpf.Text = documentoInicial;
        }

        /// <summary>
        /// Re-entrancy guard for `txtCep_TextChanged`. Writing the formatted text raises
        /// TextChanged again, and this flag makes that nested call return at once.
        /// </summary>
        private bool formatandoCep;

        #region Abertura e Interface
        /// <summary>
        /// `Listar` runs first so the grid is filled before any state is applied. Search mode is
        /// configured before the final `ConfigurarInterface` call, and that call sets `Selecionar`
        /// again according to the state.
        /// </summary>
        private void FrmCliente_Loaded(object sender, RoutedEventArgs e)
        {
            Listar();
            ConfigurarModoBuscaCliente();
            AtualizarVisualBotoes();

            if (IniciarNovoAoAbrir)
            {
                LimparCampos();
                txtNome.Text = (NomeInicial ?? string.Empty).Trim();
                ConfigurarInterface("NOVO");
            }
            else if (!string.IsNullOrEmpty(documentoInicial))
            {
                // `LimparCampos` empties `txtCpf`, so the document is written back on the next
                // line after clearing.
                LimparCampos();
                txtCpf.Text = documentoInicial;
                ConfigurarInterface("NOVO");
            }
            else
            {
                ConfigurarInterface("INICIAL");
                txtBuscarnome?.Focus();
            }
        }

        /// <summary>
        /// Does nothing outside search mode. In search mode it retitles the window, shows
        /// `Selecionar` enabled only when a client id is already known, and puts focus in the
        /// search box.
        /// </summary>
        private void ConfigurarModoBuscaCliente()
        {
            if (!ModoBusca)
            {
                return;
            }

            Title = "Selecionar Cliente";
            if (Selecionar != null)
            {
                Selecionar.Visibility = Visibility.Visible;
                Selecionar.IsEnabled = IdClienteCadastrado > 0;
            }

            txtBuscarnome?.Focus();
        }

        /// <summary>
        /// Places a zero-length selection at the end of the address text. A null `Text` counts as
        /// length 0.
        /// </summary>
        private void PosicionarCursorFimEndereco()
        {
            if (txtEnd == null)
            {
                return;
            }

            txtEnd.SelectionStart = txtEnd.Text?.Length ?? 0;
            txtEnd.SelectionLength = 0;
        }

        /// <summary>
        /// Used after a CEP lookup so the user can type the house details straight after the filled
        /// street.
        /// </summary>
        private void FocarEnderecoNoFinal()
        {
            if (txtEnd == null)
            {
                return;
            }

            txtEnd.Focus();
            PosicionarCursorFimEndereco();
        }

        /// <summary>
        /// Window-level keyboard map. Ctrl+F goes to search; Esc, F2, F3 and F4 act as Cancel, New,
        /// Save and Edit when that button is enabled; Delete deletes; Down moves from search to the
        /// grid; Enter confirms or moves to the next field. Events already handled by a child
        /// control are left alone.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; without
            // this mapping, Alt combinations would never match.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only Ctrl, Alt and Shift are considered, so the Windows key does not block the
            // shortcuts below.
            ModifierKeys modifiers = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
            if (modifiers == ModifierKeys.Control && key == Key.F)
            {
                txtBuscarnome?.Focus();
                txtBuscarnome?.SelectAll();
                e.Handled = true;
                return;
            }

            // From here on, any modifier makes the key pass through untouched. For example,
            // Shift+Enter or Ctrl+F3 reach the focused control normally.
            if (modifiers != ModifierKeys.None)
            {
                return;
            }

            if (key == Key.Escape)
            {
                Cancelar_Click(Cancelar, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (key == Key.F2 && Novo?.IsEnabled == true)
            {
                Novo_Click(Novo, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (key == Key.F3 && Salvar?.IsEnabled == true)
            {
                Salvar_Click(Salvar, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (key == Key.F4 && Editar?.IsEnabled == true)
            {
                Editar_Click(Editar, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // Delete is taken only while focus is inside the grid, so Delete keeps erasing
            // characters in text boxes.
            if (key == Key.Delete && Excluir?.IsEnabled == true && gridClientes?.IsKeyboardFocusWithin == true)
            {
                Excluir_Click(Excluir, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (key == Key.Down && txtBuscarnome?.IsKeyboardFocused == true)
            {
                FocarGradeClientes();
                e.Handled = true;
                return;
            }

            // Enter is resolved in this order: grid, then button, then combo box, then multi-line
            // text box, then any other control.
            if (key != Key.Enter)
            {
                return;
            }

            var focusedBeforeAction = Keyboard.FocusedElement;
            if (gridClientes?.IsKeyboardFocusWithin == true)
            {
                ConfirmarClienteSelecionadoComEnter();
                e.Handled = true;
                return;
            }

            // A focused button handles Enter itself, so the event is left unhandled.
            if (focusedBeforeAction is System.Windows.Controls.Primitives.ButtonBase)
            {
                return;
            }

            // Enter opens a closed drop-down and closes an open one instead of moving away.
            if (focusedBeforeAction is ComboBox combo)
            {
                combo.IsDropDownOpen = !combo.IsDropDownOpen;
                e.Handled = true;
                return;
            }

            // Multi-line text boxes keep Enter for new lines.
            if (focusedBeforeAction is TextBox { AcceptsReturn: true })
            {
                return;
            }

            // Any other control moves focus to the next one, like Tab; for example, Enter in
            // `txtNome` goes to the next field in tab order.
            if (Keyboard.FocusedElement is UIElement focusedElementNow)
            {
                focusedElementNow.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Does nothing on an empty grid. With no selection it selects the first row, which raises
        /// `gridClientes_SelectionChanged` and loads that client into the form.
        /// </summary>
        private void FocarGradeClientes()
        {
            if (gridClientes == null || gridClientes.Items.Count == 0)
            {
                return;
            }

            if (gridClientes.SelectedItem == null)
            {
                gridClientes.SelectedIndex = 0;
            }

            gridClientes.ScrollIntoView(gridClientes.SelectedItem);
            gridClientes.Focus();
        }

        /// <summary>
        /// Enter on the grid returns the client in search mode. Otherwise it starts editing, but
        /// only from SELECIONADO, so a second Enter during EDITANDO does not save.
        /// </summary>
        private void ConfirmarClienteSelecionadoComEnter()
        {
            FocarGradeClientes();
            if (!(gridClientes?.SelectedItem is DataRowView))
            {
                return;
            }

            if (ModoBusca)
            {
                SelecionarClienteAtual();
                return;
            }

            if (Editar?.IsEnabled == true && estadoInterface == "SELECIONADO")
            {
                Editar_Click(Editar, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Enables or disables every data-entry control at once; the search box, grid and
        /// `txtValoraberto` are not touched. Null checks allow calls before the controls exist.
        /// </summary>
        private void BloquearCampos(bool bloquear)
        {
            if (txtNome != null) txtNome.IsEnabled = !bloquear;
            if (txtCpf != null) txtCpf.IsEnabled = !bloquear;
            if (txtTel != null) txtTel.IsEnabled = !bloquear;
            if (txtEmail != null) txtEmail.IsEnabled = !bloquear;
            if (txtInscricaoEstadual != null) txtInscricaoEstadual.IsEnabled = !bloquear;
            if (cbIndicadorIe != null) cbIndicadorIe.IsEnabled = !bloquear;
            if (txtCep != null) txtCep.IsEnabled = !bloquear;
            if (txtEnd != null) txtEnd.IsEnabled = !bloquear;
            if (txtNumero != null) txtNumero.IsEnabled = !bloquear;
            if (txtComplemento != null) txtComplemento.IsEnabled = !bloquear;
            if (txtBairro != null) txtBairro.IsEnabled = !bloquear;
            if (txtCidade != null) txtCidade.IsEnabled = !bloquear;
            if (txtCodIbge != null) txtCodIbge.IsEnabled = !bloquear;
            if (txtObs != null) txtObs.IsEnabled = !bloquear;
            if (cbEstado != null) cbEstado.IsEnabled = !bloquear;
            if (rbBloqueado != null) rbBloqueado.IsEnabled = !bloquear;
            if (rbDesbloqueado != null) rbDesbloqueado.IsEnabled = !bloquear;
        }

        /// <summary>
        /// The four states map as follows. INICIAL locks fields and leaves only New and Close
        /// available. SELECIONADO locks fields and enables Edit and Delete. NOVO unlocks fields,
        /// disables the grid and enables only Save and Cancel. EDITANDO unlocks fields and turns
        /// Edit into Confirm, because `Editar_Click` saves when called outside SELECIONADO. An
        /// unknown string only updates `estadoInterface` before the visuals are refreshed.
        /// </summary>
        private void ConfigurarInterface(string estado)
        {
            estadoInterface = estado;

            switch (estado)
            {
                case "INICIAL":
                    BloquearCampos(true);
                    if (gridClientes != null) gridClientes.IsEnabled = true;
                    if (Novo != null) Novo.IsEnabled = true;
                    if (Selecionar != null) Selecionar.IsEnabled = false;
                    if (Salvar != null) Salvar.IsEnabled = false;
                    if (Editar != null)
                    {
                        Editar.IsEnabled = false;
                        DefinirConteudoBotao(Editar, "✏️", "Editar", "F4");
                    }
                    if (Excluir != null) Excluir.IsEnabled = false;
                    if (Cancelar != null) DefinirConteudoBotao(Cancelar, "❌", "Fechar", "ESC");
                    break;

                case "SELECIONADO":
                    BloquearCampos(true);
                    if (gridClientes != null) gridClientes.IsEnabled = true;
                    if (Novo != null) Novo.IsEnabled = true;
                    // Selecting is allowed only in search mode with a loaded id.
                    if (Selecionar != null) Selecionar.IsEnabled = ModoBusca && IdClienteCadastrado > 0;
                    if (Salvar != null) Salvar.IsEnabled = false;
                    if (Editar != null)
                    {
                        Editar.IsEnabled = true;
                        DefinirConteudoBotao(Editar, "✏️", "Editar", "F4");
                    }
                    if (Excluir != null) Excluir.IsEnabled = true;
                    if (Cancelar != null) DefinirConteudoBotao(Cancelar, "❌", "Fechar", "ESC");
                    break;

                case "NOVO":
                    BloquearCampos(false);
                    if (gridClientes != null) gridClientes.IsEnabled = false;
                    if (Novo != null) Novo.IsEnabled = false;
                    if (Selecionar != null) Selecionar.IsEnabled = false;
                    if (Salvar != null) Salvar.IsEnabled = true;
                    if (Editar != null) Editar.IsEnabled = false;
                    if (Excluir != null) Excluir.IsEnabled = false;
                    if (Cancelar != null) DefinirConteudoBotao(Cancelar, "❌", "Cancelar", "ESC");
                    if (txtNome != null) txtNome.Focus();
                    break;

                case "EDITANDO":
                    BloquearCampos(false);
                    if (gridClientes != null) gridClientes.IsEnabled = false;
                    if (Novo != null) Novo.IsEnabled = false;
                    if (Selecionar != null) Selecionar.IsEnabled = false;
                    // Save stays disabled while editing because the changes go through the Confirm
                    // button, which runs the UPDATE path instead of the INSERT path.
                    if (Salvar != null) Salvar.IsEnabled = false;
                    if (Editar != null)
                    {
                        Editar.IsEnabled = true;
                        DefinirConteudoBotao(Editar, "💾", "Confirmar", "F4");
                    }
                    if (Excluir != null) Excluir.IsEnabled = false;
                    if (Cancelar != null) DefinirConteudoBotao(Cancelar, "❌", "Cancelar", "ESC");
                    txtNome?.Focus();
                    break;
            }
            // Runs last because the shadow strength in `AplicarVisualBotao` depends on the
            // `IsEnabled` values set above.
            AtualizarVisualBotoes();
        }

        /// <summary>
        /// Replaces the button content with an icon and label, followed by the shortcut key in a
        /// small superscript run. For example, "✏️ Editar " is followed by a raised "F4".
        /// </summary>
        private static void DefinirConteudoBotao(Button botao, string icone, string texto, string atalho)
        {
            var conteudo = new TextBlock();
            conteudo.Inlines.Add(new Run($"{icone} {texto} "));
            conteudo.Inlines.Add(new Run(atalho)
            {
                FontSize = 9,
                BaselineAlignment = BaselineAlignment.Superscript
            });
            botao.Content = conteudo;
        }

        /// <summary>
        /// Reapplies fixed colours to every action button. Under the neon theme `Selecionar` turns
        /// green, and both the button and a TextBlock content are forced to white before the
        /// theme's lit state is applied.
        /// </summary>
        private void AtualizarVisualBotoes()
        {
            AplicarVisualBotao(Novo, "#3B82F6", "#2563EB");
            bool temaNeon = AppTemaService.TemaNeonAtivo();
            AplicarVisualBotao(Selecionar, temaNeon ? "#16A34A" : "#0EA5E9", temaNeon ? "#15803D" : "#0284C7");
            if (temaNeon && Selecionar is not null)
            {
                Selecionar.Foreground = Brushes.White;
                if (Selecionar.Content is TextBlock textoSelecionar)
                {
                    textoSelecionar.Foreground = Brushes.White;
                }
                AppTemaService.AplicarEstadoAcesoBotao(Selecionar);
            }
            AplicarVisualBotao(Salvar, "#10B981", "#059669");
            AplicarVisualBotao(Editar, "#F59E0B", "#D97706");
            AplicarVisualBotao(Excluir, "#EF4444", "#DC2626");
            AplicarVisualBotao(Cancelar, "#6B7280", "#4B5563");
        }

        /// <summary>
        /// Disabled buttons keep their colour and full opacity. Only the drop shadow gets weaker:
        /// opacity 0.09, blur 6, depth 1 instead of 0.16, 8, 2. A null button is ignored.
        /// </summary>
        private static void AplicarVisualBotao(Button botao, string fundo, string borda)
        {
            if (botao == null) return;

            bool habilitado = botao.IsEnabled;
            botao.Background = Brush(fundo);
            botao.BorderBrush = Brush(borda);
            botao.Foreground = Brush("#FFFFFF");
            botao.BorderThickness = new Thickness(1);
            botao.Opacity = 1;
            botao.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = habilitado ? 0.16 : 0.09,
                BlurRadius = habilitado ? 8 : 6,
                ShadowDepth = habilitado ? 2 : 1
            };
        }

        /// <summary>
        /// Builds a new brush from a hex string such as "#3B82F6" on every call.
        /// </summary>
        private static SolidColorBrush Brush(string hex) =>
            (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        #endregion

        #region Validação e Máscaras
        /// <summary>
        /// Rejects a text-input event when the typed text contains any character other than 0-9.
        /// For example, "a" or "-" is swallowed and "7" passes.
        /// </summary>
        private void PermitirApenasNumeros(object sender, TextCompositionEventArgs e) => e.Handled = new Regex("[^0-9]+").IsMatch(e.Text);

        /// <summary>
        /// Only a visual hint: an invalid document turns the border orange-red and puts the reason
        /// in the tooltip, but it does not block leaving the field. `Salvar_Click` and
        /// `Editar_Click` enforce validity. An empty field clears the hint.
        /// </summary>
        private void txtCpf_LostFocus(object sender, RoutedEventArgs e)
        {
            string documento = SomenteDigitos(txtCpf?.Text);
            if (string.IsNullOrWhiteSpace(documento))
            {
                LimparAlertaDocumento();
                return;
            }

            if (!DocumentoService.ValidarCpfOuCnpj(documento))
            {
                MarcarDocumentoInvalido(DocumentoService.MensagemDocumentoInvalido(documento));
                return;
            }

            LimparAlertaDocumento();
        }

        private void MarcarDocumentoInvalido(string mensagem)
        {
            if (txtCpf == null)
            {
                return;
            }

            txtCpf.BorderBrush = Brushes.OrangeRed;
            txtCpf.ToolTip = mensagem;
        }

        private void LimparAlertaDocumento()
        {
            if (txtCpf == null)
            {
                return;
            }

            // ClearValue returns the border to whatever the style or default provides, instead of
            // pinning a fixed colour.
            txtCpf.ClearValue(Control.BorderBrushProperty);
            txtCpf.ToolTip = null;
        }

        /// <summary>
        /// Every saved text goes through here, so it is trimmed and upper-cased with the current
        /// culture. For example, " maria silva " becomes "MARIA SILVA", and e-mails are stored in
        /// upper case too. Null controls and blank text give "".
        /// </summary>
        private static string ObterTexto(TextBox controle) =>
            controle == null || string.IsNullOrWhiteSpace(controle.Text)
                ? ""
                : controle.Text.Trim().ToUpper();

        /// <summary>
        /// Falls back to "MG" when nothing is selected or the selected item is not a ComboBoxItem.
        /// </summary>
        private string ObterEstadoSelecionado() =>
            (cbEstado?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "MG";

        /// <summary>
        /// Only 1, 2 or 9 are accepted. For example, a selected value of "2" returns 2, while "3",
        /// empty or unparsable returns 9.
        /// </summary>
        private int ObterIndicadorIeSelecionado()
        {
            if (int.TryParse(cbIndicadorIe?.SelectedValue?.ToString(), out int indicadorIe) && indicadorIe is 1 or 2 or 9)
            {
                return indicadorIe;
            }

            return 9;
        }

        /// <summary>
        /// Matches the UF ignoring case, with blank input treated as "MG". When no item matches, it
        /// selects "MG"; if "MG" is also missing, FindIndex gives -1 and the selection is cleared.
        /// </summary>
        private void SelecionarEstado(string uf)
        {
            if (cbEstado == null)
                return;

            string estado = string.IsNullOrWhiteSpace(uf) ? "MG" : uf.Trim().ToUpperInvariant();
            foreach (ComboBoxItem item in cbEstado.Items)
            {
                if (string.Equals(item.Content?.ToString(), estado, StringComparison.OrdinalIgnoreCase))
                {
                    cbEstado.SelectedItem = item;
                    return;
                }
            }

            cbEstado.SelectedIndex = cbEstado.Items.Cast<ComboBoxItem>().ToList().FindIndex(item => string.Equals(item.Content?.ToString(), "MG", StringComparison.OrdinalIgnoreCase));
        }

        private static string SomenteDigitos(string valor) => DocumentoService.SomenteDigitos(valor);

        /// <summary>
        /// Keeps at most 8 digits and adds a dash after the fifth. For example, "30140071" gives
        /// "30140-071", "301400712" is cut to "30140-071", and "3014" stays "3014".
        /// </summary>
        private static string FormatarCep(string valor)
        {
            string cep = SomenteDigitos(valor);
            if (cep.Length > 8)
            {
                cep = cep[..8];
            }

            return cep.Length <= 5 ? cep : $"{cep[..5]}-{cep[5..]}";
        }

        /// <summary>
        /// Prefers the computed `documento` column from `SqlClienteBase`. For a view without it,
        /// the CPF is used when non-blank, otherwise the CNPJ, otherwise "".
        /// </summary>
        private static string ObterDocumentoDaLinha(DataRowView row)
        {
            DataTable tabela = row.DataView.Table;
            if (tabela.Columns.Contains("documento"))
            {
                return row["documento"]?.ToString() ?? "";
            }

            string cpf = tabela.Columns.Contains("cpf") ? row["cpf"]?.ToString() ?? "" : "";
            if (!string.IsNullOrWhiteSpace(cpf))
            {
                return cpf;
            }

            return tabela.Columns.Contains("cnpj") ? row["cnpj"]?.ToString() ?? "" : "";
        }

        /// <summary>
        /// Also resets the id, name and document properties, so Edit and Delete stop working until
        /// another row is chosen. The city, state, "9" IE indicator and unblocked status are then
        /// filled with fixed defaults.
        /// </summary>
        private void LimparCampos()
        {
            if (txtNome != null) txtNome.Text = "";
            if (txtCpf != null) txtCpf.Text = "";
            if (txtTel != null) txtTel.Text = "";
            if (txtEmail != null) txtEmail.Text = "";
            if (txtInscricaoEstadual != null) txtInscricaoEstadual.Text = "";
            if (cbIndicadorIe != null) cbIndicadorIe.SelectedValue = "9";
            if (txtCep != null) txtCep.Text = "";
            if (txtEnd != null) txtEnd.Text = "";
            if (txtNumero != null) txtNumero.Text = "";
            if (txtComplemento != null) txtComplemento.Text = "";
            if (txtBairro != null) txtBairro.Text = "";
            if (txtObs != null) txtObs.Text = "";
            if (txtCodIbge != null) txtCodIbge.Text = "";
            IdClienteCadastrado = 0;
            NomeClienteCadastrado = "";
            CpfSelecionado = "";

            if (txtValoraberto != null) txtValoraberto.Text = "0,00";
            if (txtCidade != null) txtCidade.Text = "RIBEIRAO DAS NEVES";
            SelecionarEstado("MG");
            if (rbDesbloqueado != null) rbDesbloqueado.IsChecked = true;
        }

        /// <summary>
        /// The Novo button and F2 land here.
        /// </summary>
        private void Novo_Click(object sender, RoutedEventArgs e)
        {
            LimparCampos();
            ConfigurarInterface("NOVO");
        }

        private void Selecionar_Click(object sender, RoutedEventArgs e)
        {
            SelecionarClienteAtual();
        }

        /// <summary>
        /// Returns false without closing when not in search mode, or when no client is loaded, in
        /// which case the user is told to pick one. Otherwise it keeps the digits of `txtCpf` (the
        /// previous value if the box is null) and the upper-cased name, then ends the dialog with
        /// true.
        /// </summary>
        private bool SelecionarClienteAtual()
        {
            if (!ModoBusca)
            {
                return false;
            }

            if (IdClienteCadastrado <= 0)
            {
                MensagemBox.Show("Selecione um cliente na lista primeiro.", "Selecionar Cliente", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            CpfSelecionado = SomenteDigitos(txtCpf?.Text ?? CpfSelecionado);
            NomeClienteCadastrado = ObterTexto(txtNome);
            WindowDialogService.Encerrar(this, true);
            return true;
        }

        /// <summary>
        /// While creating or editing, Esc or Cancel discards the form and returns to INICIAL
        /// without a query. In any other state it closes the window.
        /// </summary>
        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (estadoInterface == "NOVO" || estadoInterface == "EDITANDO")
            {
                LimparCampos();
                ConfigurarInterface("INICIAL");
            }
            else
            {
                Close();
            }
        }
        #endregion

        #region CRUD
        /// <summary>
        /// Insert path. The name must be non-blank. The document may be empty, an 11-digit CPF or a
        /// 14-digit CNPJ; it must pass its check digits and must not belong to any existing client.
        /// Every message returns before the INSERT.
        /// </summary>
        private void Salvar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ObterTexto(txtNome)))
            {
                MensagemBox.Show("Informe o nome do cliente!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome?.Focus();
                return;
            }

            // Digits only, so the length test decides the type. For example, "12.345.678/0001-95"
            // has 14 digits and is treated as a CNPJ, while 12 digits are rejected.
            string cpf = SomenteDigitos(txtCpf.Text);
            string cpfParaSalvar = "";
            string cnpjParaSalvar = "";
            if (cpf.Length > 0)
            {
                if (cpf.Length == 11)
                {
                    if (!ValidarCPF(cpf))
                    {
                        MensagemBox.Show("CPF invalido. Confira os numeros digitados.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtCpf?.Focus();
                        txtCpf?.SelectAll();
                        return;
                    }

                    cpfParaSalvar = cpf;
                }
                else if (cpf.Length == 14)
                {
                    if (!ValidarCNPJ(cpf))
                    {
                        MensagemBox.Show("CNPJ invalido. Confira os numeros digitados.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtCpf?.Focus();
                        txtCpf?.SelectAll();
                        return;
                    }

                    cnpjParaSalvar = cpf;
                }
                else
                {
                    MensagemBox.Show("Documento invalido. O CPF deve ter 11 numeros e o CNPJ 14 numeros.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtCpf?.Focus();
                    txtCpf?.SelectAll();
                    return;
                }
            }

            // Any exception from here on is shown as "Erro ao salvar", and the connection is
            // closed in finally, including on the early returns below.
            try
            {
                con.AbrirConexao();

                // Verifica se o documento já está cadastrado para outro cliente
                if (!string.IsNullOrEmpty(cpfParaSalvar) || !string.IsNullOrEmpty(cnpjParaSalvar))
                {
                    // The unused parameter is "", and `cpf = '' AND cpf != ''` can never hold. So
                    // saving a CPF is compared only against CPFs, a CNPJ only against CNPJs, and
                    // rows with blank documents never match. ExecuteScalar yields the first
                    // matching name, or null when there is none.
                    var cmdCheck = new MySqlConnector.MySqlCommand(
                        "SELECT nome FROM cliente WHERE (cpf = @cpfCheck AND cpf != '') OR (cnpj = @cnpjCheck AND cnpj != '')", con.con);
                    cmdCheck.Parameters.AddWithValue("@cpfCheck", cpfParaSalvar);
                    cmdCheck.Parameters.AddWithValue("@cnpjCheck", cnpjParaSalvar);
                    object nomeExistente = cmdCheck.ExecuteScalar();
                    if (nomeExistente != null)
                    {
                        MensagemBox.Show($"Este documento já está cadastrado no sistema para o cliente:\n\n" +
                                       $"👤 {nomeExistente}\n\n" +
                                       $"Por favor, pesquise o nome na lista para editar ou informe outro documento.",
                            "Documento Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtCpf?.Focus();
                        txtCpf?.SelectAll();
                        return;
                    }
                }

                // The trailing SELECT LAST_INSERT_ID() makes the id of the new row the first
                // result set, which ExecuteScalar reads below. An empty document is written as
                // NULL.
                string sql = @"INSERT INTO cliente 
                       (nome, cpf, cnpj, telefone, email, inscricao_estadual, indicador_ie,
                        cep, end, endereco_numero, endereco_complemento, cod_ibge,
                        bairro, cidade, estado, Bloqueado, desbloqueado, `em_aberto`, obs)
                       VALUES 
                       (@nome, @cpf, @cnpj, @tel, @email, @ie, @indicadorIe,
                        @cep, @end, @numero, @complemento, @codIbge,
                        @bairro, @cidade, @estado, @bloq, @desb, @aberto, @obs);
                       SELECT LAST_INSERT_ID();";

                var cmd = new MySqlConnector.MySqlCommand(sql, con.con);

                cmd.Parameters.AddWithValue("@nome", ObterTexto(txtNome));
                cmd.Parameters.AddWithValue("@cpf", string.IsNullOrEmpty(cpfParaSalvar) ? (object)DBNull.Value : cpfParaSalvar);
                cmd.Parameters.AddWithValue("@cnpj", string.IsNullOrEmpty(cnpjParaSalvar) ? (object)DBNull.Value : cnpjParaSalvar);
                cmd.Parameters.AddWithValue("@tel", ObterTexto(txtTel));
                cmd.Parameters.AddWithValue("@email", ObterTexto(txtEmail));
                cmd.Parameters.AddWithValue("@ie", ObterTexto(txtInscricaoEstadual));
                cmd.Parameters.AddWithValue("@indicadorIe", ObterIndicadorIeSelecionado());
                cmd.Parameters.AddWithValue("@cep", ObterTexto(txtCep));
                cmd.Parameters.AddWithValue("@end", ObterTexto(txtEnd));
                cmd.Parameters.AddWithValue("@numero", ObterTexto(txtNumero));
                cmd.Parameters.AddWithValue("@complemento", ObterTexto(txtComplemento));
                cmd.Parameters.AddWithValue("@codIbge", SomenteDigitos(txtCodIbge?.Text));

                string bairro = ObterTexto(txtBairro);
                cmd.Parameters.AddWithValue("@bairro", string.IsNullOrEmpty(bairro) ? "" : bairro);

                string cidade = ObterTexto(txtCidade);
                // A blank city is replaced by the same default that `LimparCampos` puts in the
                // form.
                if (string.IsNullOrEmpty(cidade)) cidade = "RIBEIRAO DAS NEVES";
                cmd.Parameters.AddWithValue("@cidade", cidade);

                string estado = ObterEstadoSelecionado();
                cmd.Parameters.AddWithValue("@estado", estado);

                // The two radio buttons are stored as two separate Sim/Não columns; when one is
                // checked the other column gets "Não".
                string bloq = rbBloqueado?.IsChecked == true ? "Sim" : "Não";
                string desb = rbDesbloqueado?.IsChecked == true ? "Sim" : "Não";

                cmd.Parameters.AddWithValue("@bloq", bloq);
                cmd.Parameters.AddWithValue("@desb", desb);
                // New clients start with no open balance.
                cmd.Parameters.AddWithValue("@aberto", 0);
                cmd.Parameters.AddWithValue("@obs", ObterTexto(txtObs));

                IdClienteCadastrado = Convert.ToInt32(cmd.ExecuteScalar());
                NomeClienteCadastrado = ObterTexto(txtNome);
                // Stores the digits as typed; empty when no document was given.
                CpfSelecionado = cpf;
                MensagemBox.Show("Cliente cadastrado com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                // In search mode the new client is returned to the caller immediately. Otherwise
                // the grid is reloaded and the form reset.
                if (ModoBusca)
                {
                    WindowDialogService.Encerrar(this, true);
                }
                else
                {
                    Listar();
                    LimparCampos();
                    ConfigurarInterface("INICIAL");
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Two-step edit. The first call, from SELECIONADO, only unlocks the form into EDITANDO.
        /// The next call, the Confirm button or F4, validates with the same rules as
        /// `Salvar_Click`, checks for duplicates excluding this id, warns about fiado on rename,
        /// asks for confirmation and then updates.
        /// </summary>
        private void Editar_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is loaded (for example after `LimparCampos`), so there is no row to edit.
            if (IdClienteCadastrado == 0) return;

            if (estadoInterface == "SELECIONADO")
            {
                ConfigurarInterface("EDITANDO");
                return;
            }

            if (string.IsNullOrWhiteSpace(ObterTexto(txtNome)))
            {
                MensagemBox.Show("Informe o nome do cliente!", "Atenção", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtNome?.Focus();
                return;
            }

            string cpf = SomenteDigitos(txtCpf.Text);
            string cpfParaSalvar = "";
            string cnpjParaSalvar = "";
            if (cpf.Length > 0)
            {
                if (cpf.Length == 11)
                {
                    if (!ValidarCPF(cpf))
                    {
                        MensagemBox.Show("CPF invalido. Confira os numeros digitados.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtCpf?.Focus();
                        txtCpf?.SelectAll();
                        return;
                    }

                    cpfParaSalvar = cpf;
                }
                else if (cpf.Length == 14)
                {
                    if (!ValidarCNPJ(cpf))
                    {
                        MensagemBox.Show("CNPJ invalido. Confira os numeros digitados.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                        txtCpf?.Focus();
                        txtCpf?.SelectAll();
                        return;
                    }

                    cnpjParaSalvar = cpf;
                }
                else
                {
                    MensagemBox.Show("Documento invalido. O CPF deve ter 11 numeros e o CNPJ 14 numeros.", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                    txtCpf?.Focus();
                    txtCpf?.SelectAll();
                    return;
                }
            }

            // A rename is detected ignoring case. For example, stored "Ana Souza" and typed "ana
            // souza" become "ANA SOUZA" and count as unchanged. A blank stored name is also
            // treated as unchanged.
            string nomeNovoAtual = ObterTexto(txtNome);
            string nomeAnterior = string.IsNullOrWhiteSpace(NomeClienteCadastrado) ? nomeNovoAtual : NomeClienteCadastrado.Trim();
            bool nomeMudou = !string.Equals(nomeAnterior, nomeNovoAtual, StringComparison.OrdinalIgnoreCase);

            try
            {
                con.AbrirConexao();

                // Verifica se o documento pertence a outro cliente
                if (!string.IsNullOrEmpty(cpfParaSalvar) || !string.IsNullOrEmpty(cnpjParaSalvar))
                {
                    // Same duplicate rule as the insert, except that this client's own id is
                    // excluded so it can keep its document.
                    var cmdCheck = new MySqlConnector.MySqlCommand(
                        "SELECT nome FROM cliente WHERE ((cpf = @cpfCheck AND cpf != '') OR (cnpj = @cnpjCheck AND cnpj != '')) AND id != @idAtual", con.con);
                    cmdCheck.Parameters.AddWithValue("@cpfCheck", cpfParaSalvar);
                    cmdCheck.Parameters.AddWithValue("@cnpjCheck", cnpjParaSalvar);
                    cmdCheck.Parameters.AddWithValue("@idAtual", IdClienteCadastrado);
                    object nomeExistente = cmdCheck.ExecuteScalar();
                    if (nomeExistente != null)
                    {
                        MensagemBox.Show($"Este documento já está cadastrado para outro cliente:\n\n" +
                                       $"👤 {nomeExistente}\n\n" +
                                       $"Dois clientes diferentes não podem ter o mesmo documento.",
                            "Documento Duplicado", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtCpf?.Focus();
                        txtCpf?.SelectAll();
                        return;
                    }
                }

                // Only a real rename with existing receivables asks for extra confirmation. The
                // count includes rows linked by id and old rows with no id that carry the previous
                // name. Answering No returns with nothing written.
                if (nomeMudou)
                {
                    var (totalContas, contasPendentes, contasSemVinculo) = ObterResumoFiadoCliente(IdClienteCadastrado, nomeAnterior);
                    if (totalContas > 0)
                    {
                        string detalheSemVinculo = contasSemVinculo > 0
                            ? $"\n\nTambém existem {contasSemVinculo} lançamento(s) antigo(s) sem vínculo por ID, dependentes do nome."
                            : string.Empty;

                        var confirmarTroca = MensagemBox.Show(
                            $"Este cliente possui {totalContas} lançamento(s) no contas a receber, sendo {contasPendentes} pendente(s)." +
                            $"\n\nNome atual no cadastro: {nomeAnterior}\nNovo nome informado: {nomeNovoAtual}" +
                            detalheSemVinculo +
                            "\n\nAo confirmar, o sistema vai atualizar o fiado vinculado para não sumir do histórico." +
                            "\n\nDeseja continuar mesmo assim?",
                            "Atenção com o Fiado",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        if (confirmarTroca == MessageBoxResult.No)
                            return;
                    }
                }

                // Confirmação de edição
                var resultadoEdicao = MensagemBox.Show(
                    $"Deseja realmente salvar as alterações para o cliente:\n\n👤 {nomeNovoAtual}?",
                    "Confirmar Edição",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (resultadoEdicao == MessageBoxResult.No)
                    return;

                string sql = @"UPDATE cliente SET 
                                nome = @nome, cpf = @cpf, cnpj = @cnpj, telefone = @tel, 
                                email = @email, inscricao_estadual = @ie, indicador_ie = @indicadorIe,
                                cep = @cep, end = @end,
                                endereco_numero = @numero, endereco_complemento = @complemento,
                                cod_ibge = @codIbge,
                                bairro = @bairro,
                                cidade = @cidade, estado = @estado, Bloqueado = @bloq, 
                                desbloqueado = @desb, obs = @obs 
                               WHERE id = @id";

                // The UPDATE and the receivables sync share one transaction, so the client row and
                // its fiado rows are either both changed or both left as they were.
                using var transacao = con.con.BeginTransaction();

                var cmd = new MySqlConnector.MySqlCommand(sql, con.con, transacao);

                cmd.Parameters.AddWithValue("@nome", nomeNovoAtual);
                cmd.Parameters.AddWithValue("@cpf", string.IsNullOrEmpty(cpfParaSalvar) ? (object)DBNull.Value : cpfParaSalvar);
                cmd.Parameters.AddWithValue("@cnpj", string.IsNullOrEmpty(cnpjParaSalvar) ? (object)DBNull.Value : cnpjParaSalvar);
                cmd.Parameters.AddWithValue("@tel", ObterTexto(txtTel));
                cmd.Parameters.AddWithValue("@email", ObterTexto(txtEmail));
                cmd.Parameters.AddWithValue("@ie", ObterTexto(txtInscricaoEstadual));
                cmd.Parameters.AddWithValue("@indicadorIe", ObterIndicadorIeSelecionado());
                cmd.Parameters.AddWithValue("@cep", ObterTexto(txtCep));
                cmd.Parameters.AddWithValue("@end", ObterTexto(txtEnd));
                cmd.Parameters.AddWithValue("@numero", ObterTexto(txtNumero));
                cmd.Parameters.AddWithValue("@complemento", ObterTexto(txtComplemento));
                cmd.Parameters.AddWithValue("@codIbge", SomenteDigitos(txtCodIbge?.Text));
                cmd.Parameters.AddWithValue("@bairro", ObterTexto(txtBairro));
                cmd.Parameters.AddWithValue("@cidade", string.IsNullOrEmpty(ObterTexto(txtCidade)) ? "RIBEIRAO DAS NEVES" : ObterTexto(txtCidade));

                string estado = ObterEstadoSelecionado();
                cmd.Parameters.AddWithValue("@estado", estado);
                cmd.Parameters.AddWithValue("@bloq", rbBloqueado?.IsChecked == true ? "Sim" : "Não");
                cmd.Parameters.AddWithValue("@desb", rbDesbloqueado?.IsChecked == true ? "Sim" : "Não");
                cmd.Parameters.AddWithValue("@obs", ObterTexto(txtObs));
                cmd.Parameters.AddWithValue("@id", IdClienteCadastrado);

                try
                {
                    cmd.ExecuteNonQuery();
                    // Runs on every edit, not only on renames. It re-stamps the current name on
                    // all rows with this id and adopts unlinked rows that carry the previous name.
                    SincronizarClienteNoFiado(IdClienteCadastrado, nomeAnterior, nomeNovoAtual, transacao);
                    transacao.Commit();
                }
                catch
                {
                    transacao.Rollback();
                    // After the rollback the exception is rethrown to the outer catch, which shows
                    // "Erro ao editar".
                    throw;
                }

                // The new name becomes the reference for the next rename check.
                NomeClienteCadastrado = nomeNovoAtual;
                CpfSelecionado = cpf;
                MensagemBox.Show("Cliente atualizado com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                Listar();
                LimparCampos();
                ConfigurarInterface("INICIAL");
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao editar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Deletion needs a loaded id and a Yes answer. It is refused when any sales, receivables
        /// or credit rows reference the client, and the message points the user to blocking the
        /// client instead.
        /// </summary>
        private void Excluir_Click(object sender, RoutedEventArgs e)
        {
            if (IdClienteCadastrado <= 0) return;

            if (MensagemBox.Show("Excluir " + txtNome?.Text + "?", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    con.AbrirConexao();

                    // Relies on the connection opened just above. It passes the name as shown in
                    // the form so that old receivables linked only by name also count.
                    if (ClientePossuiMovimentos(IdClienteCadastrado, txtNome?.Text ?? ""))
                    {
                        MensagemBox.Show(
                            "Este cliente possui vendas, contas ou créditos vinculados e não pode ser excluído.\n\n" +
                            "Para impedir novas compras fiadas, edite o cadastro e marque como Bloqueado.",
                            "Cliente com histórico",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    var cmd = new MySqlConnector.MySqlCommand("DELETE FROM cliente WHERE id = @id", con.con);
                    cmd.Parameters.AddWithValue("@id", IdClienteCadastrado);
                    cmd.ExecuteNonQuery();
                    MensagemBox.Show("Excluído com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                    Listar();
                    LimparCampos();
                    ConfigurarInterface("INICIAL");
                }
                catch (Exception ex) { MensagemBox.Show("Não foi possível excluir (O cliente pode ter vendas vinculadas). \nErro: " + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); }
                finally { con.FecharConexao(); }
            }
        }

        /// <summary>
        /// Adds up six counts in one round trip: sales, receivables (by id, or by trimmed name when
        /// the row has no id), and four credit tables. Any total above zero returns true. The
        /// caller must have opened `con.con`.
        /// </summary>
        private bool ClientePossuiMovimentos(int idCliente, string nomeCliente)
        {
            using var cmd = new MySqlConnector.MySqlCommand(@"
SELECT
    (SELECT COUNT(*) FROM vendas WHERE id_cliente = @idCliente)
  + (SELECT COUNT(*) FROM contas_receber
       WHERE id_cliente = @idCliente
          OR ((id_cliente IS NULL OR id_cliente = 0) AND cliente = @nomeCliente))
  + (SELECT COUNT(*) FROM cliente_credito_produtos WHERE id_cliente = @idCliente)
  + (SELECT COUNT(*) FROM cliente_credito_movimentos WHERE id_cliente = @idCliente)
  + (SELECT COUNT(*) FROM cliente_credito_valores WHERE id_cliente = @idCliente)
  + (SELECT COUNT(*) FROM cliente_credito_valor_movimentos WHERE id_cliente = @idCliente)", con.con);
            cmd.Parameters.AddWithValue("@idCliente", idCliente);
            cmd.Parameters.AddWithValue("@nomeCliente", nomeCliente.Trim());

            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Returns three counts from `contas_receber` in one row. The caller must have the
        /// connection open. For example, one paid and one pending row with this id plus one pending
        /// row with no id and the old name give total 3, pending 2 and unlinked 1. With no row read
        /// it returns zeros.
        /// </summary>
        private (int totalContas, int contasPendentes, int contasSemVinculo) ObterResumoFiadoCliente(int idCliente, string nomeCliente)
        {
            using var cmd = new MySqlCommand(@"
SELECT
    IFNULL((SELECT COUNT(*) FROM contas_receber
             WHERE id_cliente = @idCliente
                OR ((id_cliente IS NULL OR id_cliente = 0) AND cliente = @nomeCliente)), 0) AS total_contas,
    IFNULL((SELECT COUNT(*) FROM contas_receber
             WHERE status = 'Pendente'
               AND (id_cliente = @idCliente
                    OR ((id_cliente IS NULL OR id_cliente = 0) AND cliente = @nomeCliente))), 0) AS contas_pendentes,
    IFNULL((SELECT COUNT(*) FROM contas_receber
             WHERE (id_cliente IS NULL OR id_cliente = 0) AND cliente = @nomeCliente), 0) AS contas_sem_vinculo", con.con);
            cmd.Parameters.AddWithValue("@idCliente", idCliente);
            cmd.Parameters.AddWithValue("@nomeCliente", (nomeCliente ?? "").Trim());

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                int totalContas = reader["total_contas"] != DBNull.Value ? Convert.ToInt32(reader["total_contas"]) : 0;
                int contasPendentes = reader["contas_pendentes"] != DBNull.Value ? Convert.ToInt32(reader["contas_pendentes"]) : 0;
                int contasSemVinculo = reader["contas_sem_vinculo"] != DBNull.Value ? Convert.ToInt32(reader["contas_sem_vinculo"]) : 0;
                return (totalContas, contasPendentes, contasSemVinculo);
            }

            return (0, 0, 0);
        }

        /// <summary>
        /// Does nothing for id 0 or less, or for a blank new name. A blank previous name falls back
        /// to the new name when searching unlinked rows. The command joins the given transaction;
        /// with null it runs outside one.
        /// </summary>
        private void SincronizarClienteNoFiado(int idCliente, string nomeAnterior, string nomeNovo, MySqlTransaction transacao = null)
        {
            if (idCliente <= 0 || string.IsNullOrWhiteSpace(nomeNovo))
            {
                return;
            }

            string nomeBusca = string.IsNullOrWhiteSpace(nomeAnterior) ? nomeNovo.Trim() : nomeAnterior.Trim();
            string nomeForm = nomeNovo.Trim();

            // Rows already carrying this id get the new name. Rows with a NULL or 0 id and exactly
            // the previous name get both the id and the new name, so later lookups by id find
            // them.
            using var cmd = new MySqlCommand(@"
UPDATE contas_receber
SET id_cliente = @idCliente,
    cliente = @nomeNovo
WHERE id_cliente = @idCliente
   OR ((id_cliente IS NULL OR id_cliente = 0) AND cliente = @nomeAnterior)", con.con, transacao);
            cmd.Parameters.AddWithValue("@idCliente", idCliente);
            cmd.Parameters.AddWithValue("@nomeNovo", nomeForm);
            cmd.Parameters.AddWithValue("@nomeAnterior", nomeBusca);
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Busca e Listagem
        /// <summary>
        /// Reloads every client ordered by name and replaces the grid source. A failure is logged
        /// with `ErroTecnicoService` and a generic connection message is shown; the grid keeps its
        /// old data.
        /// </summary>
        private void Listar()
        {
            try
            {
                con.AbrirConexao();
                string sql = SqlClienteBase + " ORDER BY c.nome ASC";
                var da = new MySqlConnector.MySqlDataAdapter(sql, con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);
                gridClientes.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmCliente.Listar", ex);
                MensagemBox.Show("Não foi possível carregar os clientes. Verifique a conexão com o servidor.",
                    "Gerenciar Clientes", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Fills the form from the selected row. A null selection, for example right after
        /// `ItemsSource` is replaced, is ignored. Each optional column is guarded with Contains, so
        /// a view lacking a column leaves that field empty instead of throwing. After filling, the
        /// open balance is loaded and the state becomes SELECIONADO.
        /// </summary>
        private void gridClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridClientes?.SelectedItem is not DataRowView selected)
            {
                return;
            }

            try
            {
                // A missing or non-numeric id becomes 0, which disables the id-based actions.
                IdClienteCadastrado = int.TryParse(selected["id"]?.ToString(), out int idCliente) ? idCliente : 0;
                NomeClienteCadastrado = selected["nome"]?.ToString() ?? "";
                if (txtNome != null) txtNome.Text = NomeClienteCadastrado;
                // The CPF box receives the stored document as it is, so its digits feed straight
                // into the save validation.
                if (txtCpf != null) txtCpf.Text = ObterDocumentoDaLinha(selected);

                DataTable tabela = selected.DataView.Table;
                if (txtTel != null) txtTel.Text = tabela.Columns.Contains("telefone") ? selected["telefone"]?.ToString() ?? "" : "";
                if (txtEnd != null) txtEnd.Text = tabela.Columns.Contains("end") ? selected["end"]?.ToString() ?? "" : "";
                if (txtNumero != null) txtNumero.Text = tabela.Columns.Contains("endereco_numero") ? selected["endereco_numero"]?.ToString() ?? "" : "";
                if (txtComplemento != null) txtComplemento.Text = tabela.Columns.Contains("endereco_complemento") ? selected["endereco_complemento"]?.ToString() ?? "" : "";
                if (txtBairro != null) txtBairro.Text = tabela.Columns.Contains("bairro") ? selected["bairro"]?.ToString() ?? "" : "";
                if (txtCidade != null) txtCidade.Text = tabela.Columns.Contains("cidade") ? selected["cidade"]?.ToString() ?? "" : "";
                if (txtCep != null) txtCep.Text = tabela.Columns.Contains("cep") ? selected["cep"]?.ToString() ?? "" : "";
                if (txtEmail != null) txtEmail.Text = tabela.Columns.Contains("email") ? selected["email"]?.ToString() ?? "" : "";
                if (txtInscricaoEstadual != null) txtInscricaoEstadual.Text = tabela.Columns.Contains("inscricao_estadual") ? selected["inscricao_estadual"]?.ToString() ?? "" : "";
                // Missing or NULL indicators fall back to "9", the same default as `LimparCampos`.
                if (cbIndicadorIe != null) cbIndicadorIe.SelectedValue = tabela.Columns.Contains("indicador_ie") ? selected["indicador_ie"]?.ToString() ?? "9" : "9";
                if (txtCodIbge != null) txtCodIbge.Text = tabela.Columns.Contains("cod_ibge") ? selected["cod_ibge"]?.ToString() ?? "" : "";
                if (txtObs != null) txtObs.Text = tabela.Columns.Contains("obs") ? selected["obs"]?.ToString() ?? "" : "";

                SelecionarEstado(tabela.Columns.Contains("estado") ? selected["estado"]?.ToString() : "MG");

                // The radio button takes SIM, S, 1 or TRUE (any case) as blocked, the same
                // values the grid's situacao shows as BLOQUEADO.
                if (tabela.Columns.Contains("Bloqueado"))
                {
                    string bloqueado = selected["Bloqueado"]?.ToString()?.Trim() ?? "";
                    if (bloqueado.ToUpperInvariant() is "SIM" or "S" or "1" or "TRUE")
                    {
                        if (rbBloqueado != null) rbBloqueado.IsChecked = true;
                    }
                    else
                    {
                        if (rbDesbloqueado != null) rbDesbloqueado.IsChecked = true;
                    }
                }

                // Opens its own connection, so it must stay outside any open-connection section.
                CarregarValorAberto(IdClienteCadastrado, txtNome?.Text ?? "");
                ConfigurarInterface("SELECIONADO");
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar dados: " + ex.Message);
            }
        }

        /// <summary>
        /// Only records the row's id, name and document. Outside search mode nothing else happens
        /// here, because the form is filled by the selection handler. In search mode the client is
        /// returned at once.
        /// </summary>
        private void gridClientes_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (gridClientes?.SelectedItem is DataRowView selected)
            {
                IdClienteCadastrado = int.TryParse(selected["id"]?.ToString(), out int idCliente) ? idCliente : 0;
                NomeClienteCadastrado = selected["nome"]?.ToString() ?? "";
                CpfSelecionado = ObterDocumentoDaLinha(selected);

                if (ModoBusca)
                {
                    SelecionarClienteAtual();
                }
            }
        }

        /// <summary>
        /// Runs a new query on every text change, matching the trimmed text anywhere in name, CPF,
        /// CNPJ or phone. An empty box becomes "%%" and lists all rows where one of those columns
        /// is non-null. Documents saved by this form hold digits only, so typing "123.456" finds no
        /// CPF while "123456" can. Errors are only logged, leaving the previous grid contents.
        /// </summary>
        private void TxtBuscarNome_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                con.AbrirConexao();
                string sql = SqlClienteBase + @"
WHERE c.nome LIKE @busca
   OR c.cpf LIKE @busca
   OR c.cnpj LIKE @busca
   OR c.telefone LIKE @busca
ORDER BY c.nome ASC";

                var cmd = new MySqlConnector.MySqlCommand(sql, con.con);
                string textoBusca = "%" + ((txtBuscarnome?.Text ?? "").Trim()) + "%";
                cmd.Parameters.AddWithValue("@busca", textoBusca);

                var da = new MySqlConnector.MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                if (gridClientes != null) gridClientes.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmCliente.Buscar", ex);
            }
            finally { con.FecharConexao(); }
        }
        #endregion

        #region Validadores Auxiliares
        /// <summary>
        /// Public static wrappers so the save paths and other code validate through
        /// `DocumentoService` with the same rules.
        /// </summary>
        public static bool ValidarCPF(string cpf) => DocumentoService.ValidarCpf(cpf);

        public static bool ValidarCNPJ(string cnpj) => DocumentoService.ValidarCnpj(cnpj);

        /// <summary>
        /// Formats the CEP on leaving the field and, when it has exactly 8 digits, queries ViaCEP
        /// with a 5-second timeout. On success it fills street, district, city, state and IBGE code
        /// in upper case, then moves to the end of the address. A CEP the service does not know
        /// shows a warning. A non-success status does nothing, and network or parse errors are only
        /// logged. The wait cursor is always cleared in finally.
        /// </summary>
        private async void txtCep_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtCep != null)
            {
                txtCep.Text = FormatarCep(txtCep.Text);
            }

            string cep = SomenteDigitos(txtCep?.Text);
            if (cep.Length == 8)
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var response = await client.GetAsync($"https://viacep.com.br/ws/{cep}/json/");
                    if (response.IsSuccessStatusCode)
                    {
                        dynamic dados = JObject.Parse(await response.Content.ReadAsStringAsync());
                        // ViaCEP answers an unknown CEP with a JSON body holding an "erro" field
                        // instead of an HTTP error, so its absence marks a found address.
                        if (dados.erro == null)
                        {
                            if (txtEnd != null) txtEnd.Text = (dados.logradouro?.ToString() ?? "").ToUpper();
                            if (txtBairro != null) txtBairro.Text = (dados.bairro?.ToString() ?? "").ToUpper();
                            if (txtCidade != null) txtCidade.Text = (dados.localidade?.ToString() ?? "").ToUpper();
                            // The state is set through the combo's Text, unlike
                            // `SelecionarEstado`, which matches items.
                            if (cbEstado != null) cbEstado.Text = (dados.uf?.ToString() ?? "").ToUpper();
                            if (txtCodIbge != null) txtCodIbge.Text = dados.ibge?.ToString() ?? "";
                            FocarEnderecoNoFinal();
                        }
                        else
                        {
                            MensagemBox.Show("CEP não encontrado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                catch (Exception erroCep)
                {
                    ErroTecnicoService.Registrar("FrmCliente.BuscarCep", erroCep);
                }
                finally { Mouse.OverrideCursor = null; }
            }
        }

        /// <summary>
        /// Reformats as the user types. For example, "301400" becomes "30140-0", and the caret is
        /// moved to the end because replacing Text would otherwise reset it. Text that is already
        /// formatted is left alone, which avoids a useless write.
        /// </summary>
        private void txtCep_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (formatandoCep || sender is not TextBox textBox)
            {
                return;
            }

            string formatado = FormatarCep(textBox.Text);
            if (textBox.Text == formatado)
            {
                return;
            }

            formatandoCep = true;
            textBox.Text = formatado;
            textBox.CaretIndex = textBox.Text.Length;
            formatandoCep = false;
        }

        #region Financeiro
        /// <summary>
        /// Shows the open balance of the client as the sum of `valor - valor_pago` over Pendente
        /// receivables, with a NULL `valor_pago` counted as 0. For example, rows of 100 with 30
        /// paid and 50 with nothing paid give 120, shown with two decimals in the current culture.
        /// With no id and a blank name it shows "0,00" without querying.
        /// </summary>
        private void CarregarValorAberto(int idCliente, string nomeCliente)
        {
            if (idCliente <= 0 && string.IsNullOrWhiteSpace(nomeCliente))
            {
                if (txtValoraberto != null)
                {
                    txtValoraberto.Text = "0,00";
                }
                return;
            }

            try
            {
                con.AbrirConexao();
                // The `@idCliente > 0` test keeps id 0 from matching rows whose id is 0 through
                // the id branch. Such rows can still match by name in the second branch.
                string sql = @"
SELECT IFNULL(SUM(valor - IFNULL(valor_pago, 0)), 0)
FROM contas_receber
WHERE status = 'Pendente'
  AND (
        (@idCliente > 0 AND id_cliente = @idCliente)
        OR ((id_cliente IS NULL OR id_cliente = 0) AND cliente = @nome)
      )";

                var cmd = new MySqlConnector.MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@idCliente", idCliente);
                cmd.Parameters.AddWithValue("@nome", (nomeCliente ?? "").Trim());
                decimal total = Convert.ToDecimal(cmd.ExecuteScalar());
                if (txtValoraberto != null)
                {
                    txtValoraberto.Text = total.ToString("N2");
                }
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao somar contas: " + ex.Message); }
            finally { con.FecharConexao(); }
        }
        #endregion

    }
}
#endregion
