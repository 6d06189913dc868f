/*
 * Accounts-payable window: it lists rows of contas_pagar with a situation worked out in SQL, and
 * lets the user create, edit, delete, pay and reverse a payment while summary totals track the
 * same date range. Every database step goes through the shared con field, opened and closed around
 * each operation, and write paths run in a MySQL transaction whose UPDATE or DELETE repeats the
 * paid-status and origin checks, so a row changed elsewhere is left alone. Form state lives in
 * idSelecionado, editandoConta and dataVencimentoOriginal; gridContas_SelectionChanged fills them
 * and EstadoInicial clears them. carregandoFiltros keeps filter controls from re-listing while
 * code sets them.
 */
using MySqlConnector;
using Pdv_2._0.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using Label = System.Windows.Controls.Label;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Pdv_2._0
{
    public partial class FrmContasPagar : Window
    {
        // Conexão com o banco usada pela tela.
        private readonly Conexao con = new Conexao();

        // Identificador da conta atualmente selecionada; vazio quando estiver no modo novo cadastro.
        private string idSelecionado = "";

        // Indica se a conta selecionada está em modo de edição.
        private bool editandoConta = false;

        // Bloqueia a seleção dos dropdowns durante carregamentos internos.
        private bool carregandoFiltros = false;

        // Mantém a conta que deve ser localizada após a listagem inicial.
        private int? idContaInicial;

        // Valor anterior permite justificar somente alterações reais de vencimento.
        private DateTime? dataVencimentoOriginal;

        /// <summary>
        /// Font for the icon TextBlock that CriarConteudoBotaoAcao places before each action
        /// button's label; the Icone constants below are glyph codes drawn in this font.
        /// </summary>
        private static readonly FontFamily FonteIcones = new FontFamily("Segoe MDL2 Assets");

        /// <summary>
        /// Glyph codes passed to ConfigurarBotaoAcao; AplicarVisualBotoes picks between the edit
        /// and confirm glyphs from editandoConta, and gives the pay button the confirm glyph in
        /// both of its states.
        /// </summary>
        private const string IconeNovo = "\uE710";
        private const string IconeConfirmar = "\uE73E";
        private const string IconeEditar = "\uE70F";
        private const string IconeSalvar = "\uE74E";
        private const string IconeExcluir = "\uE74D";
        private const string IconeVoltar = "\uE711";
        private const string IconeCancelar = "\uE72B";

        /// <summary>
        /// Opens the screen without an account to locate; it forwards null to the private
        /// constructor, so idContaInicial stays empty and no row is preselected.
        /// </summary>
        public FrmContasPagar() : this(null)
        {
        }

        /// <summary>
        /// Forwards the id as int? so the private constructor stores it and SelecionarContaInicial
        /// selects that row after the first listing.
        /// </summary>
        public FrmContasPagar(int idConta) : this((int?)idConta)
        {
        }

        /// <summary>
        /// Shared constructor; both public overloads end here, which keeps the startup sequence in
        /// one place.
        /// </summary>
        private FrmContasPagar(int? idConta)
        {
            InitializeComponent();
            idContaInicial = idConta;

            // Must follow InitializeComponent because every step touches named XAML controls; all
            // of it runs before the window is first shown.
            InicializarAntesDaExibicao();

            // Once the window is loaded, the supplier and date-button styling is applied again
            // from the controls' current IsEnabled values, on top of what EstadoInicial applied
            // during construction.
            Loaded += (_, _) =>
            {
                AtualizarVisualFornecedor(cbFornecedor.IsEnabled);
                AtualizarVisualBotoesData(dtpEmissao.IsEnabled);
            };
        }

        /// <summary>
        /// Locates a given account when the window already exists; a fresh window gets the id
        /// through its constructor instead.
        /// </summary>
        public void AbrirContaDoPainel(int idConta)
        {
            // Zero or negative ids return at once and leave any pending idContaInicial unchanged.
            if (idConta <= 0)
                return;

            idContaInicial = idConta;

            // Ao abrir do Fluxo de Caixa, a tela pode já estar viva em segundo plano.
            // Nesse caso o construtor não roda de novo; por isso a conta é localizada
            // diretamente, limpando filtros residuais que poderiam escondê-la.
            if (!IsLoaded)
                return;

            // The flag stays on while the search box, status combo and both date filters are
            // reset, so their change handlers skip ListarContas; one listing then runs below with
            // all filters clear.
            carregandoFiltros = true;
            txtBuscaConta.Clear();
            cbFiltroStatus.SelectedIndex = 0;
            CampoDataService.Definir(dtpFiltroInicio, null);
            CampoDataService.Definir(dtpFiltroFim, null);
            carregandoFiltros = false;

            // The listing must come first because SelecionarContaInicial searches the rows that
            // ListarContas just bound to the grid.
            ListarContas();
            SelecionarContaInicial();
        }

        // Prepara a tela completa antes da primeira exibição.
        private void InicializarAntesDaExibicao()
        {
            // Order matters: the columns must exist before ListarContas selects them, salary
            // accounts are created before the listing so they appear, filters are reset before the
            // listing reads them, and the initial account can only be found once the grid is
            // filled.
            GarantirEstruturaContasPagar();
            AtualizarSalariosMensais();
            EstadoInicial();
            CarregarFornecedores();
            InicializarFiltros();
            ListarContas();
            SelecionarContaInicial();
        }

        /// <summary>
        /// Opens the connection and runs SalarioFuncionarioService's GerarCompetenciasAtualEProxima
        /// and then ReconciliarContasPagasSemVinculo on it. A failure is only recorded through
        /// ErroTecnicoService, with no message, so the screen still opens; the finally closes the
        /// connection either way.
        /// </summary>
        private void AtualizarSalariosMensais()
        {
            try
            {
                con.AbrirConexao();
                SalarioFuncionarioService.GerarCompetenciasAtualEProxima(con.con);
                SalarioFuncionarioService.ReconciliarContasPagasSemVinculo(con.con);
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmContasPagar.AtualizarSalariosMensais",
                    ex);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Rebuilds the content, colours and shadow of every action button from editandoConta and
        /// each button's IsEnabled. It has to run after any IsEnabled change, because
        /// ConfigurarBotaoAcao reads IsEnabled only when it is called.
        /// </summary>
        private void AplicarVisualBotoes()
        {
            ConfigurarBotaoAcao(btnNovo, IconeNovo, "Novo", "F2", "#3B82F6");
            ConfigurarBotaoAcao(BtnEditar, editandoConta ? IconeConfirmar : IconeEditar, editandoConta ? "Confirmar edição" : "Editar", "F4", editandoConta ? "#10B981" : "#F59E0B");
            BtnEditar.ToolTip = editandoConta ? "Confirmar e gravar as alterações (F4)" : "Editar a conta selecionada (F4)";
            ConfigurarBotaoAcao(btnSalvar, IconeSalvar, "Salvar", "F3", "#10B981");
            ConfigurarBotaoAcao(btnExcluir, IconeExcluir, "Excluir", "DEL", "#EF4444");
            ConfigurarBotaoAcao(btnCancelar, IconeVoltar, "Cancelar", "ESC", "#EF4444");
            ConfigurarBotaoAcao(btnEstornar, IconeCancelar, "Estornar", "F7", "#EF4444");

            // The pay button's label works as a state flag: EstadoInicial and
            // gridContas_SelectionChanged store a plain string, and any text containing JÁ PAGA or
            // JA PAGA switches to the paid label with no shortcut; any other text gets the normal
            // F6 label.
            string textoPagar = ObterTextoBotao(btnPagar);
            if (textoPagar.Contains("JÁ PAGA", StringComparison.OrdinalIgnoreCase)
                || textoPagar.Contains("JA PAGA", StringComparison.OrdinalIgnoreCase))
                ConfigurarBotaoAcao(btnPagar, IconeConfirmar, "Conta já paga", string.Empty, "#10B981");
            else
                ConfigurarBotaoAcao(btnPagar, IconeConfirmar, "Pagar Conta", "F6", "#10B981");

            // The clear-search button uses the light style (white background, dark text) instead
            // of a coloured action style.
            ConfigurarBotaoClaro(btnLimparBusca, "Limpar", "Ctrl+L");
        }

        /// <summary>
        /// Paints one action button with a solid brush parsed from cor and white text, and gives it
        /// a shadow that is stronger when enabled (opacity 0.24, blur 12, depth 3) than when
        /// disabled (0.10, 6, 1). A null button is ignored. AppTemaService.AplicarEstadoAcesoBotao
        /// then runs on the finished button.
        /// </summary>
        private static void ConfigurarBotaoAcao(Button botao, string icone, string texto, string atalho, string cor)
        {
            if (botao == null) return;
            var corSolida = Brush(cor);
            botao.Background = corSolida;
            botao.BorderBrush = corSolida;
            botao.Foreground = Brushes.White;
            botao.BorderThickness = new Thickness(1);
            botao.Opacity = 1;
            botao.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = botao.IsEnabled ? 0.24 : 0.10,
                BlurRadius = botao.IsEnabled ? 12 : 6,
                ShadowDepth = botao.IsEnabled ? 3 : 1
            };
            // Foreground is set to white first, and that same brush is passed on so the icon and
            // the label text match it.
            botao.Content = CriarConteudoBotaoAcao(icone, texto, atalho, botao.FontWeight, botao.Foreground);

            Pdv_2._0.Services.AppTemaService.AplicarEstadoAcesoBotao(botao);
        }

        /// <summary>
        /// Builds a horizontal, centred panel: the icon glyph in FonteIcones at size 18, then the
        /// label TextBlock from CriarConteudoBotao, with 9 units of space between them.
        /// </summary>
        private static StackPanel CriarConteudoBotaoAcao(
            string icone,
            string texto,
            string atalho,
            FontWeight peso,
            Brush foreground)
        {
            var conteudo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            conteudo.Children.Add(new TextBlock
            {
                Text = icone,
                FontFamily = FonteIcones,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = foreground,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            conteudo.Children.Add(CriarConteudoBotao(texto, atalho, peso, foreground));
            return conteudo;
        }

        /// <summary>
        /// Light variant of ConfigurarBotaoAcao: white background, grey border, dark text and a
        /// softer shadow (opacity 0.12 and blur 10 when enabled, 0.10 and 8 otherwise). It adds no
        /// icon.
        /// </summary>
        private static void ConfigurarBotaoClaro(Button botao, string texto, string atalho)
        {
            if (botao == null) return;
            var corTexto = Brush("#111827");
            botao.Background = Brushes.White;
            botao.BorderBrush = Brush("#D1D5DB");
            botao.Foreground = corTexto;
            botao.BorderThickness = new Thickness(1);
            botao.Opacity = 1;
            botao.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = botao.IsEnabled ? 0.12 : 0.10,
                BlurRadius = botao.IsEnabled ? 10 : 8,
                ShadowDepth = 2
            };
            botao.Content = CriarConteudoBotao(texto, atalho, botao.FontWeight, corTexto);

            Pdv_2._0.Services.AppTemaService.AplicarEstadoAcesoBotao(botao);
        }

        /// <summary>
        /// Returns a centred TextBlock holding the label and, when given, the shortcut as a smaller
        /// bold superscript run. For example, "Salvar" with "F3" reads "Salvar F3" with F3 raised
        /// at size 8. A null foreground falls back to white, and long text is cut with an ellipsis.
        /// </summary>
        private static TextBlock CriarConteudoBotao(string texto, string atalho, FontWeight peso, Brush foreground = null)
        {
            var corTexto = foreground ?? Brushes.White;
            var conteudo = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                FontWeight = peso,
                Foreground = corTexto,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            conteudo.Inlines.Add(new Run(texto));

            // A blank shortcut adds nothing, which is how the paid label ends up with no key hint.
            if (!string.IsNullOrWhiteSpace(atalho))
            {
                conteudo.Inlines.Add(new Run(" " + atalho)
                {
                    FontSize = 8,
                    FontWeight = FontWeights.Bold,
                    Foreground = corTexto,
                    BaselineAlignment = BaselineAlignment.Superscript
                });
            }

            return conteudo;
        }

        /// <summary>
        /// Reads a button's visible text. A plain string comes back as is; content that is a
        /// DependencyObject is searched with AppTemaService.EnumerarDescendentes, and the non-blank
        /// TextBlock texts are trimmed and joined with spaces; any other content, or a null button,
        /// gives an empty string.
        /// </summary>
        private static string ObterTextoBotao(Button botao)
        {
            if (botao?.Content is string texto) return texto;
            if (botao?.Content is not DependencyObject conteudo) return string.Empty;

            return string.Join(" ",
                AppTemaService.EnumerarDescendentes<TextBlock>(conteudo)
                    .Where(t => !string.IsNullOrWhiteSpace(t.Text))
                    .Select(t => t.Text.Trim()));
        }

        /// <summary>
        /// Parses a hex colour with BrushConverter; a string it cannot parse raises an exception,
        /// and callers in this class pass literal values.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
            => (SolidColorBrush)new BrushConverter().ConvertFromString(hex);

        private static Brush CriarFundoBotao(string cor)
        {
            return cor.ToUpperInvariant() switch
            {
                "#155E75" => Gradiente("#236F84", "#124B5F"),
                "#3B82F6" => Gradiente("#60A5FA", "#2563EB"),
                "#F59E0B" => Gradiente("#FCD18A", "#F59E0B"),
                "#10B981" => Gradiente("#7ADCAD", "#10B981"),
                "#EF4444" => Gradiente("#F87171", "#EF4444"),
                "#3F3F46" => Gradiente("#5B5B62", "#303036"),
                "#5B3FD7" => Gradiente("#7C5CF6", "#5636D7"),
                "#8B5CF6" => Gradiente("#A78BFA", "#7C3AED"),
                "#64748B" => Gradiente("#94A3B8", "#64748B"),
                _ => Brush(cor)
            };
        }

        private static LinearGradientBrush Gradiente(string inicio, string fim)
        {
            return new LinearGradientBrush(
                Brush(inicio).Color,
                Brush(fim).Color,
                0);
        }

        /// <summary>
        /// Opens the connection and adds, one by one, the optional columns that the listing and
        /// payment queries read. It then hands the open connection to DatabaseMigrationService and
        /// ContaFinanceiraService. Any failure is shown as a warning and the screen keeps loading,
        /// so a column still missing would make later queries fail with their own messages.
        /// </summary>
        private void GarantirEstruturaContasPagar()
        {
            try
            {
                con.AbrirConexao();

                // Each call first checks information_schema, so opening the screen again adds
                // nothing once a column exists.
                GarantirColunaTabela("contas_pagar", "local_pagamento", "VARCHAR(80) NULL");
                GarantirColunaTabela("contas_pagar", "data_pagamento", "DATETIME NULL");
                GarantirColunaTabela("contas_pagar", "forma_pagamento", "VARCHAR(40) NULL");
                GarantirColunaTabela("contas_pagar", "origem_recurso", "VARCHAR(40) NULL");
                GarantirColunaTabela("contas_pagar", "obs_pagamento", "VARCHAR(255) NULL");
                GarantirColunaTabela("contas_pagar", "comprovante_pagamento", "VARCHAR(120) NULL");
                GarantirColunaTabela("contas_pagar", "usuario_baixa", "VARCHAR(80) NULL");
                GarantirColunaTabela("contas_pagar", "caixa_baixa_id", "INT NULL");
                GarantirColunaTabela("contas_pagar", "origem", "VARCHAR(30) NULL");
                DatabaseMigrationService.GarantirDefinicoesContasPagar(con.con);
                ContaFinanceiraService.GarantirEstrutura(con.con);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao preparar a estrutura do Contas a Pagar: " + ex.Message,
                    "Estrutura", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Needs an open connection. It counts the column in the current schema (DATABASE()) and
        /// returns when the count is above zero; otherwise it runs ALTER TABLE ADD COLUMN with the
        /// name in backticks and the given SQL definition, for example VARCHAR(80) NULL.
        /// </summary>
        private void GarantirColunaTabela(string tabela, string coluna, string definicaoSql)
        {
            string sqlVerifica = @"
SELECT COUNT(*)
FROM information_schema.COLUMNS
WHERE TABLE_SCHEMA = DATABASE()
  AND TABLE_NAME = '" + tabela + @"'
  AND COLUMN_NAME = @coluna";

            using (MySqlCommand cmdVerifica = new MySqlCommand(sqlVerifica, con.con))
            {
                cmdVerifica.Parameters.AddWithValue("@coluna", coluna);
                int existe = Convert.ToInt32(cmdVerifica.ExecuteScalar());

                if (existe > 0)
                    return;
            }

            using (MySqlCommand cmdAdicionar = new MySqlCommand(
                $"ALTER TABLE {tabela} ADD COLUMN `{coluna}` {definicaoSql}", con.con))
            {
                cmdAdicionar.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Resets the status combo to its first item and clears both date filters while
        /// carregandoFiltros is on, so none of their change handlers lists accounts during startup.
        /// </summary>
        private void InicializarFiltros()
        {
            carregandoFiltros = true;
            cbFiltroStatus.SelectedIndex = 0;
            CampoDataService.Definir(dtpFiltroInicio, null);
            CampoDataService.Definir(dtpFiltroFim, null);
            carregandoFiltros = false;
        }

        /// <summary>
        /// Loads every supplier ordered by name and binds the DataTable view to cbFornecedor,
        /// showing nome and returning id as SelectedValue. SelectedIndex -1 leaves no supplier
        /// chosen, so any caller that reloads must restore the selection itself. Errors are shown
        /// and the connection is always closed.
        /// </summary>
        private void CarregarFornecedores()
        {
            try
            {
                con.AbrirConexao();
                MySqlDataAdapter da = new MySqlDataAdapter("SELECT id, nome FROM fornecedores ORDER BY nome", con.con);
                DataTable dt = new DataTable();
                da.Fill(dt);

                cbFornecedor.ItemsSource = dt.DefaultView;
                cbFornecedor.DisplayMemberPath = "nome";
                cbFornecedor.SelectedValuePath = "id";
                cbFornecedor.SelectedIndex = -1;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar fornecedores: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Opens the supplier screen as a modal owned by this window, then reloads the list,
        /// because a supplier may have been added there.
        /// </summary>
        private void btnAbrirCadastroFornecedor_Click(object sender, RoutedEventArgs e)
        {
            // The current selection is saved first, because CarregarFornecedores clears it.
            int? fornecedorSelecionadoAntes = cbFornecedor.SelectedValue != null
                ? Convert.ToInt32(cbFornecedor.SelectedValue)
                : null;

            FrmFornecedor telaFornecedor = new FrmFornecedor(true)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            bool? resultado = telaFornecedor.ShowDialog();
            CarregarFornecedores();

            // A supplier picked in the dialog wins; otherwise the saved one is restored. For
            // example, with supplier 5 selected and the dialog cancelled, 5 is selected again
            // after the reload.
            if (resultado == true && telaFornecedor.IdFornecedorSelecionado > 0)
            {
                cbFornecedor.SelectedValue = telaFornecedor.IdFornecedorSelecionado;
            }
            else if (fornecedorSelecionadoAntes.HasValue)
            {
                cbFornecedor.SelectedValue = fornecedorSelecionadoAntes.Value;
            }

            cbFornecedor.Focus();
        }

        /// <summary>
        /// Builds the listing query from the search text, the date range and the status filter,
        /// binds the result to the grid, adjusts the optional columns and refreshes the summary
        /// cards, all on one open connection. Errors are shown in a message box and the connection
        /// is closed in the finally.
        /// </summary>
        private void ListarContas()
        {
            try
            {
                con.AbrirConexao();

                // situacao checks paid first, whatever the due date: a status of " pago " is
                // trimmed and upper-cased and gives PAGA; an unpaid row due before today gives
                // VENCIDA, due today gives VENCE HOJE, and later gives EM ABERTO. The other CASE
                // columns replace blank text with '-' or a default sentence for display, and
                // forma_exibicao falls back to local_pagamento when forma_pagamento is blank.
                string sql = @"
SELECT 
    cp.id,
    cp.descricao,
    cp.fornecedor_id,
    f.nome as fornecedor,
    cp.numero_nota,
    cp.parcela,
    cp.valor,
    cp.data_emissao,
    cp.data_vencimento,
    cp.status,
    cp.obs,
    cp.local_pagamento,
    cp.data_pagamento,
    cp.forma_pagamento,
    cp.origem_recurso,
    cp.obs_pagamento,
    cp.comprovante_pagamento,
    cp.boleto_linha_digitavel,
    cp.boleto_codigo_barras,
    cp.boleto_tipo,
    cp.usuario_baixa,
    cp.caixa_baixa_id,
    cp.origem,
    cp.funcionario_id,
    cp.competencia_funcionario,
    cp.funcionario_pagamento_id,
    cp.folha_encargo_id,
    CASE
            WHEN UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA') THEN 'PAGA'
        WHEN DATE(cp.data_vencimento) < CURDATE() THEN 'VENCIDA'
        WHEN DATE(cp.data_vencimento) = CURDATE() THEN 'VENCE HOJE'
        ELSE 'EM ABERTO'
    END AS situacao,
    CASE
        WHEN TRIM(IFNULL(cp.forma_pagamento, '')) <> '' THEN cp.forma_pagamento
        WHEN TRIM(IFNULL(cp.local_pagamento, '')) <> '' THEN cp.local_pagamento
        ELSE '-'
    END AS forma_exibicao,
    CASE
        WHEN TRIM(IFNULL(cp.origem_recurso, '')) <> '' THEN cp.origem_recurso
        WHEN UPPER(IFNULL(cp.local_pagamento, '')) LIKE '%CAIXA%' THEN 'CAIXA'
        ELSE '-'
    END AS origem_exibicao,
    CASE
        WHEN TRIM(IFNULL(cp.usuario_baixa, '')) <> '' THEN cp.usuario_baixa
        ELSE '-'
    END AS usuario_baixa_exibicao,
    CASE
        WHEN cp.caixa_baixa_id IS NOT NULL THEN CONCAT('CAIXA ', cp.caixa_baixa_id)
        ELSE '-'
    END AS caixa_baixa_exibicao,
    CASE
        WHEN TRIM(IFNULL(cp.comprovante_pagamento, '')) <> '' THEN cp.comprovante_pagamento
        ELSE '-'
    END AS comprovante_pagamento_exibicao,
    CASE
        WHEN TRIM(IFNULL(cp.obs_pagamento, '')) <> '' THEN cp.obs_pagamento
        ELSE '-'
    END AS obs_pagamento_exibicao,
    CASE
        WHEN TRIM(IFNULL(cp.obs, '')) <> '' THEN cp.obs
        ELSE 'Nenhuma informação adicional'
    END AS obs_conta_exibicao
FROM contas_pagar cp
LEFT JOIN fornecedores f ON cp.fornecedor_id = f.id
WHERE (@busca = ''
       OR cp.numero_nota LIKE @termo
       OR cp.descricao LIKE @termo
       OR IFNULL(f.nome, '') LIKE @termo)";

                // Only the date part is kept, because the filters compare against
                // DATE(cp.data_vencimento); an empty or incomplete filter field gives null and
                // adds no condition.
                DateTime? dataInicio = CampoDataService.Obter(dtpFiltroInicio)?.Date;
                DateTime? dataFim = CampoDataService.Obter(dtpFiltroFim)?.Date;

                if (dataInicio.HasValue)
                    sql += " AND DATE(cp.data_vencimento) >= @dataInicio";

                if (dataFim.HasValue)
                    sql += " AND DATE(cp.data_vencimento) <= @dataFim";

                // The combo label chooses an extra condition; a label other than the four handled
                // below adds none, so all rows that pass the search and date range appear.
                string statusSelecionado = ObterStatusFiltroSelecionado();

                switch (statusSelecionado)
                {
                    case "Abertas":
                        sql += " AND UPPER(TRIM(IFNULL(cp.status, ''))) NOT IN ('PAGO', 'PAGA')";
                        break;
                    case "Vencidas":
                        sql += " AND UPPER(TRIM(IFNULL(cp.status, ''))) NOT IN ('PAGO', 'PAGA') AND DATE(cp.data_vencimento) < CURDATE()";
                        break;
                    case "Vence Hoje":
                        sql += " AND UPPER(TRIM(IFNULL(cp.status, ''))) NOT IN ('PAGO', 'PAGA') AND DATE(cp.data_vencimento) = CURDATE()";
                        break;
                    case "Pagas":
                        sql += " AND UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA')";
                        break;
                }

                // Unpaid rows come before paid ones; within each group, earlier due dates come
                // first, and ties put the newest id on top.
                sql += @"
ORDER BY
    CASE WHEN UPPER(TRIM(IFNULL(cp.status, ''))) IN ('PAGO', 'PAGA') THEN 1 ELSE 0 END,
    cp.data_vencimento ASC,
    cp.id DESC";

                using MySqlCommand cmd = new MySqlCommand(sql, con.con);
                // @busca holds the trimmed text, so an empty box satisfies the first OR and
                // returns every row; @termo wraps the same text in % so it matches anywhere, for
                // example 123 matches a note number NF1234.
                cmd.Parameters.AddWithValue("@busca", txtBuscaConta?.Text?.Trim() ?? string.Empty);
                cmd.Parameters.AddWithValue("@termo", "%" + (txtBuscaConta?.Text?.Trim() ?? string.Empty) + "%");

                if (dataInicio.HasValue)
                    cmd.Parameters.AddWithValue("@dataInicio", dataInicio.Value);

                if (dataFim.HasValue)
                    cmd.Parameters.AddWithValue("@dataFim", dataFim.Value);

                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);

                // Replacing ItemsSource can clear the grid's selection, which makes
                // gridContas_SelectionChanged reset the form when the window is loaded and filters
                // are not being set by code.
                gridContas.ItemsSource = dt.DefaultView;
                AjustarColunasGrid(dt);
                // Runs before the finally so the summary reuses the connection still open here,
                // with the same date range.
                AtualizarResumoContas(dataInicio, dataFim);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao listar: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Returns the text of the selected ComboBoxItem, falling back to Abertas when there is no
        /// item or its content is null.
        /// </summary>
        private string ObterStatusFiltroSelecionado()
        {
            return cbFiltroStatus?.SelectedItem is ComboBoxItem item
                ? item.Content?.ToString() ?? "Abertas"
                : "Abertas";
        }

        /// <summary>
        /// Hides the supplier, note, installment and paid-on columns when every row of the current
        /// result leaves them empty, and resets the star widths of the description and supplier
        /// columns on each listing.
        /// </summary>
        private void AjustarColunasGrid(DataTable contas)
        {
            colFornecedor.Visibility = ColunaPossuiConteudo(contas, "fornecedor")
                ? Visibility.Visible
                : Visibility.Collapsed;

            colNota.Visibility = ColunaPossuiConteudo(contas, "numero_nota")
                ? Visibility.Visible
                : Visibility.Collapsed;

            colParcela.Visibility = ColunaPossuiConteudo(contas, "parcela")
                ? Visibility.Visible
                : Visibility.Collapsed;

            colPagoEm.Visibility = ColunaPossuiConteudo(contas, "data_pagamento")
                ? Visibility.Visible
                : Visibility.Collapsed;

            colDescricao.Width = new DataGridLength(2.4, DataGridLengthUnitType.Star);
            colFornecedor.Width = new DataGridLength(2.0, DataGridLengthUnitType.Star);
        }

        /// <summary>
        /// An absent column returns false; otherwise the first row whose value is neither DBNull
        /// nor whitespace returns true. For example, rows with parcela null, "" and " " give false,
        /// and a single "1" gives true; an empty table gives false.
        /// </summary>
        private static bool ColunaPossuiConteudo(DataTable tabela, string nomeColuna)
        {
            if (!tabela.Columns.Contains(nomeColuna))
                return false;

            foreach (DataRow linha in tabela.Rows)
            {
                object valor = linha[nomeColuna];

                if (valor == DBNull.Value)
                    continue;

                if (!string.IsNullOrWhiteSpace(valor.ToString()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the totals for the summary cards from the connection that ListarContas left open.
        /// Only the date range is applied, not the search text or the status filter, so the cards
        /// stay the same while the grid is narrowed. For example, unpaid rows of 100 and 50 where
        /// the 50 is overdue give open R$150 over 2 accounts and overdue R$50 over 1.
        /// </summary>
        private void AtualizarResumoContas(DateTime? dataInicio, DateTime? dataFim)
        {
            StringBuilder sql = new StringBuilder(@"
SELECT
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA') THEN IFNULL(valor, 0) ELSE 0 END), 0) AS total_aberto,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA') THEN 1 ELSE 0 END), 0) AS qtd_aberto,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA') AND DATE(data_vencimento) < CURDATE() THEN IFNULL(valor, 0) ELSE 0 END), 0) AS total_vencido,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA') AND DATE(data_vencimento) < CURDATE() THEN 1 ELSE 0 END), 0) AS qtd_vencido,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA') AND DATE(data_vencimento) = CURDATE() THEN IFNULL(valor, 0) ELSE 0 END), 0) AS total_hoje,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA') AND DATE(data_vencimento) = CURDATE() THEN 1 ELSE 0 END), 0) AS qtd_hoje,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA') THEN IFNULL(valor, 0) ELSE 0 END), 0) AS total_pago,
    IFNULL(SUM(CASE WHEN UPPER(TRIM(IFNULL(status, ''))) IN ('PAGO', 'PAGA') THEN 1 ELSE 0 END), 0) AS qtd_pago
FROM contas_pagar
WHERE 1 = 1");

            // WHERE 1 = 1 lets each optional date condition be appended with AND.
            if (dataInicio.HasValue)
                sql.Append(" AND DATE(data_vencimento) >= @dataInicio");

            if (dataFim.HasValue)
                sql.Append(" AND DATE(data_vencimento) <= @dataFim");

            using (MySqlCommand cmd = new MySqlCommand(sql.ToString(), con.con))
            {
                if (dataInicio.HasValue)
                    cmd.Parameters.AddWithValue("@dataInicio", dataInicio.Value.Date);

                if (dataFim.HasValue)
                    cmd.Parameters.AddWithValue("@dataFim", dataFim.Value.Date);

                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    // With no row the labels keep their previous values; the IFNULL wrappers turn
                    // sums over an empty range into 0.
                    if (!dr.Read())
                        return;

                    decimal totalAberto = LerDecimal(dr, "total_aberto");
                    decimal totalVencido = LerDecimal(dr, "total_vencido");
                    decimal totalHoje = LerDecimal(dr, "total_hoje");
                    decimal totalPago = LerDecimal(dr, "total_pago");
                    int qtdAberto = Convert.ToInt32(dr["qtd_aberto"]);
                    int qtdVencido = Convert.ToInt32(dr["qtd_vencido"]);
                    int qtdHoje = Convert.ToInt32(dr["qtd_hoje"]);
                    int qtdPago = Convert.ToInt32(dr["qtd_pago"]);

                    // C2 formats the totals with the current culture's currency symbol and two
                    // decimals.
                    lblResumoAbertoTotal.Text = totalAberto.ToString("C2");
                    lblResumoAbertoQtd.Text = FormatQuantidade(qtdAberto);
                    lblResumoVencidoTotal.Text = totalVencido.ToString("C2");
                    lblResumoVencidoQtd.Text = FormatQuantidade(qtdVencido);
                    lblResumoHojeTotal.Text = totalHoje.ToString("C2");
                    lblResumoHojeQtd.Text = FormatQuantidade(qtdHoje);
                    lblResumoPagoTotal.Text = totalPago.ToString("C2");
                    lblResumoPagoQtd.Text = FormatQuantidade(qtdPago);
                }
            }
        }

        /// <summary>
        /// Singular only for exactly 1: 0 gives "0 contas" and 1 gives "1 conta".
        /// </summary>
        private static string FormatQuantidade(int quantidade)
        {
            return quantidade == 1 ? "1 conta" : $"{quantidade} contas";
        }

        /// <summary>
        /// Uses the pending id once: it is cleared before the search, so if the current filters
        /// hide the row nothing is selected and no later listing tries again. The first row whose
        /// id matches is selected and scrolled into view.
        /// </summary>
        private void SelecionarContaInicial()
        {
            if (!idContaInicial.HasValue || gridContas.ItemsSource is not DataView itens) return;
            int id = idContaInicial.Value;
            idContaInicial = null;
            foreach (DataRowView linha in itens)
            {
                if (linha["id"] != DBNull.Value && Convert.ToInt32(linha["id"]) == id)
                {
                    gridContas.SelectedItem = linha;
                    gridContas.ScrollIntoView(linha);
                    break;
                }
            }
        }

        /// <summary>
        /// Colours each row from the situacao column computed in the listing query. Every branch
        /// sets both background and foreground, so a row container the grid reuses for another
        /// account does not keep the old colours.
        /// </summary>
        private void gridContas_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.DataContext is DataRowView row)
            {
                string situacao = row["situacao"]?.ToString()?.ToUpperInvariant() ?? "";

                if (situacao == "PAGA")
                {
                    e.Row.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
                    e.Row.Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52));
                }
                else if (situacao == "VENCIDA")
                {
                    e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    e.Row.Foreground = new SolidColorBrush(Color.FromRgb(153, 27, 27));
                }
                else if (situacao == "VENCE HOJE")
                {
                    e.Row.Background = new SolidColorBrush(Color.FromRgb(254, 249, 195));
                    e.Row.Foreground = new SolidColorBrush(Color.FromRgb(133, 77, 14));
                }
                else
                {
                    e.Row.Background = Brushes.White;
                    e.Row.Foreground = Brushes.Black;
                }
            }
        }

        /// <summary>
        /// Returns the form to its idle state: no selected id, no edit mode, no original due date,
        /// empty fields, today in both dates, read-only fields, grid enabled and only Novo
        /// available. Cancel, clear, and the end of every save, payment, reversal and deletion come
        /// back here.
        /// </summary>
        private void EstadoInicial()
        {
            editandoConta = false;
            idSelecionado = "";
            dataVencimentoOriginal = null;
            txtDescricao.Clear();
            txtValor.Clear();
            txtNumeroNota.Clear();
            txtParcela.Clear();
            txtObs.Clear();
            txtCodigoBoleto.Clear();
            cbFornecedor.SelectedIndex = -1;
            // Both dates start at now, so a new account that is saved without changing them has an
            // issue date equal to its due date, which passes the due-before-issue check.
            CampoDataService.Definir(dtpEmissao, DateTime.Now);
            CampoDataService.Definir(dtpVencimento, DateTime.Now);
            gridContas.SelectedItem = null;
            gridContas.IsEnabled = true;
            BloquearCamposEdicao(false);

            btnNovo.IsEnabled = true;
            BtnEditar.IsEnabled = false;
            btnSalvar.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnPagar.IsEnabled = false;
            btnEstornar.IsEnabled = false;
            btnCancelar.IsEnabled = false;
            // Plain-string contents are what AplicarVisualBotoes reads back to decide the pay
            // button's label, so they are set before it runs.
            btnPagar.Content = "✅ Pagar Conta";
            BtnEditar.Content = "✏️ Editar";
            AplicarVisualBotoes();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            EstadoInicial();
        }

        /// <summary>
        /// Works as a toggle: with nothing selected it does nothing; in edit mode the second press
        /// saves through btnSalvar_Click; otherwise it enables the fields and leaves only the
        /// confirm and cancel buttons available.
        /// </summary>
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado)) return;

            if (editandoConta)
            {
                btnSalvar_Click(sender, e);
                return;
            }

            // Save stays disabled during an edit, so F3 does nothing and F4 or the Editar button
            // confirms; the grid is disabled so the selection cannot change mid-edit.
            BloquearCamposEdicao(true);
            editandoConta = true;

            BtnEditar.IsEnabled = true;
            btnSalvar.IsEnabled = false;
            btnNovo.IsEnabled = false;
            btnExcluir.IsEnabled = false;
            btnPagar.IsEnabled = false;
            btnEstornar.IsEnabled = false;
            btnCancelar.IsEnabled = true;
            gridContas.IsEnabled = false;
            AplicarVisualBotoes();

            txtDescricao.Focus();
        }

        /// <summary>
        /// Copies the selected row into the form and sets the buttons from its status and origin.
        /// Any selection leaves edit mode and keeps the fields read-only until Editar is pressed.
        /// </summary>
        private void gridContas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridContas.SelectedItem is DataRowView row)
            {
                editandoConta = false;

                // The id is kept as text; the pay, reversal and delete handlers parse it again and
                // stop when parsing fails.
                idSelecionado = row["id"].ToString() ?? "";

                string status = row["status"]?.ToString()?.Trim().ToUpperInvariant() ?? "";
                string origemConta = row["origem"]?.ToString()?.Trim().ToUpperInvariant() ?? "";
                // Rows generated for salaries or payroll charges are marked by these origin
                // values, and the same values block them in the UPDATE and DELETE statements.
                bool contaAutomaticaSalario = origemConta == "SALARIO_FUNCIONARIO"
                    || origemConta == "ENCARGO_FOLHA";

                txtDescricao.Text = row["descricao"].ToString();
                // N2 output is reformatted by txtValor_TextChanged without change: 1234.5 shows as
                // 1.234,50 under pt-BR, its digits 123450 divided by 100 give the same value.
                txtValor.Text = Convert.ToDecimal(row["valor"]).ToString("N2");
                txtNumeroNota.Text = row["numero_nota"].ToString();
                txtParcela.Text = row["parcela"].ToString();
                txtObs.Text = row["obs"].ToString();

                // Preencher campo de boleto
                // Tenta primeiro linha digitável do boleto normal
                txtCodigoBoleto.Text = row["boleto_linha_digitavel"]?.ToString();

                // Se não tem linha digitável, tenta código de barras (para convênios)
                if (string.IsNullOrWhiteSpace(txtCodigoBoleto.Text))
                {
                    txtCodigoBoleto.Text = row["boleto_codigo_barras"]?.ToString();
                }

                // Dates are read back by parsing the value's text; a null or unparsable value
                // clears the field.
                if (row["data_emissao"] != DBNull.Value && DateTime.TryParse(row["data_emissao"].ToString(), out DateTime dtEmissao))
                    CampoDataService.Definir(dtpEmissao, dtEmissao);
                else
                    CampoDataService.Definir(dtpEmissao, null);

                if (row["data_vencimento"] != DBNull.Value && DateTime.TryParse(row["data_vencimento"].ToString(), out DateTime dtVencimento))
                {
                    // The original due date is kept without time so btnSalvar_Click can tell
                    // whether the user really changed it.
                    dataVencimentoOriginal = dtVencimento.Date;
                    CampoDataService.Definir(dtpVencimento, dtVencimento);
                }
                else
                {
                    dataVencimentoOriginal = null;
                    CampoDataService.Definir(dtpVencimento, null);
                }

                if (row.Row.Table.Columns.Contains("fornecedor_id") && row["fornecedor_id"] != DBNull.Value)
                    cbFornecedor.SelectedValue = row["fornecedor_id"];
                else
                    cbFornecedor.SelectedIndex = -1;

                BloquearCamposEdicao(false);
                btnNovo.IsEnabled = true;
                btnCancelar.IsEnabled = true;
                btnSalvar.IsEnabled = false;

                // A paid row allows only the reversal; Editar, Excluir and Pagar are disabled and
                // the pay label carries the paid marker.
                if (status == "PAGO" || status == "PAGA")
                {
                    BtnEditar.IsEnabled = false;
                    btnExcluir.IsEnabled = false;
                    btnPagar.IsEnabled = false;
                    btnEstornar.IsEnabled = true;
                    btnPagar.Content = "✅ CONTA JÁ PAGA";
                }
                else
                {
                    // Unpaid automatic rows can still be paid, but cannot be edited or deleted.
                    BtnEditar.IsEnabled = !contaAutomaticaSalario;
                    btnExcluir.IsEnabled = !contaAutomaticaSalario;
                    btnPagar.IsEnabled = true;
                    btnEstornar.IsEnabled = false;
                    btnPagar.Content = "✅ Pagar Conta";
                }

                AplicarVisualBotoes();
            }
            else if (IsLoaded && !carregandoFiltros)
            {
                // Runs when the selection is cleared after the window is loaded, and not while
                // code is resetting filters.
                EstadoInicial();
            }
        }

        /// <summary>
        /// Despite the name, true enables and false makes read-only every data field, the supplier
        /// combo and both date buttons, then applies the matching visual state.
        /// </summary>
        private void BloquearCamposEdicao(bool habilitar)
        {
            txtDescricao.IsEnabled = habilitar;
            txtValor.IsEnabled = habilitar;
            txtNumeroNota.IsEnabled = habilitar;
            txtParcela.IsEnabled = habilitar;
            txtObs.IsEnabled = habilitar;
            txtCodigoBoleto.IsEnabled = habilitar;

            cbFornecedor.IsEnabled = habilitar;
            AtualizarVisualFornecedor(habilitar);
            dtpEmissao.IsEnabled = habilitar;
            dtpVencimento.IsEnabled = habilitar;
            btnDataEmissao.IsEnabled = habilitar;
            btnDataVencimento.IsEnabled = habilitar;
            AtualizarVisualBotoesData(habilitar);
        }

        /// <summary>
        /// Has an effect only under the neon theme: the supplier combo gets a lighter background
        /// when enabled and a darker one when disabled, with fixed text and border colours and full
        /// opacity, so a disabled combo stays readable.
        /// </summary>
        private void AtualizarVisualFornecedor(bool habilitado)
        {
            if (!Pdv_2._0.Services.AppTemaService.TemaNeonAtivo())
                return;

            cbFornecedor.Background = habilitado ? Pdv_2._0.Services.AppTemaService.Brush("#F4F7F6") : Pdv_2._0.Services.AppTemaService.Brush("#A0A8AA");
            cbFornecedor.Foreground = Pdv_2._0.Services.AppTemaService.Brush("#192226");
            cbFornecedor.BorderBrush = Pdv_2._0.Services.AppTemaService.Brush("#718085");
            cbFornecedor.Opacity = 1;
        }

        /// <summary>
        /// Keeps both date buttons fully opaque and switches only the cursor and tooltip, so a
        /// disabled button tells the user to press Novo or Editar first.
        /// </summary>
        private void AtualizarVisualBotoesData(bool habilitados)
        {
            Button[] botoes = { btnDataEmissao, btnDataVencimento };

            foreach (Button botao in botoes)
            {
                botao.Opacity = 1;
                botao.Cursor = habilitados ? Cursors.Hand : Cursors.Arrow;
                botao.ToolTip = habilitados ? "Selecionar data" : "Clique em Novo ou Editar para alterar a data";
            }
        }

        /// <summary>
        /// Validates the form, asks for a reason when an existing account's due date changed,
        /// checks for duplicates, and then runs an UPDATE when an account is selected or an INSERT
        /// otherwise, plus any due-date audit row, in one transaction. Each validation failure
        /// shows a message and returns before anything is written.
        /// </summary>
        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // Validações básicas
            if (cbFornecedor.SelectedValue == null)
            {
                MensagemBox.Show("Selecione um fornecedor!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtDescricao.Text))
            {
                MensagemBox.Show("Informe a descrição da conta!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtDescricao.Focus();
                return;
            }

            // A value that parses to zero or less is rejected, like one that does not parse at
            // all.
            if (!TryParseValor(txtValor.Text, out decimal valor) || valor <= 0)
            {
                MensagemBox.Show("Informe um valor válido maior que zero!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValor.Focus();
                return;
            }

            DateTime? dataEmissaoNulavel = CampoDataService.Obter(dtpEmissao);
            DateTime? dataVencimentoNulavel = CampoDataService.Obter(dtpVencimento);

            if (!dataEmissaoNulavel.HasValue || !dataVencimentoNulavel.HasValue)
            {
                MensagemBox.Show(
                    "Informe as datas de emissão e vencimento!",
                    "Data Inválida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                dtpVencimento.Focus();
                return;
            }

            // Times are dropped so the due-before-issue check and the due-date comparison work on
            // days only.
            DateTime dataEmissao = dataEmissaoNulavel.Value.Date;
            DateTime dataVencimento = dataVencimentoNulavel.Value.Date;

            // Boleto continua opcional, mas quando informado precisa ser um documento válido.
            var validacaoBoleto = BoletoService.Validar(txtCodigoBoleto.Text);

            // BoletoService.Validar also yields the CodigoBarras, LinhaDigitavel and Tipo that
            // AdicionarParametros saves and BoletoDuplicado checks.
            if (!validacaoBoleto.Valido)
            {
                MensagemBox.Show(
                    validacaoBoleto.Mensagem,
                    "Boleto inválido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtCodigoBoleto.Focus();
                return;
            }

            // Validação básica de datas
            if (dataVencimento < dataEmissao)
            {
                MensagemBox.Show(
                    "A data de vencimento não pode ser anterior à data de emissão.",
                    "Datas inválidas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                dtpVencimento.Focus();
                return;
            }

            // Alterar vencimento exige justificativa e fica registrada na auditoria.
            string motivoAlteracaoVencimento = string.Empty;
            // Only existing accounts are checked. For example, an original due date on the 10th
            // saved as the 12th asks for a reason, while the same day asks for none; a missing
            // original date with a date in the field also counts as a change.
            bool vencimentoTeveAlteracao = !string.IsNullOrWhiteSpace(idSelecionado)
                && dataVencimentoOriginal?.Date != dataVencimento;

            if (vencimentoTeveAlteracao)
            {
                string vencimentoOriginal = dataVencimentoOriginal.HasValue
                    ? dataVencimentoOriginal.Value.ToString("dd/MM/yyyy")
                    : "NÃO INFORMADO";

                FrmMotivoEstorno janelaMotivo = new FrmMotivoEstorno(
                    "Alterar vencimento da conta",
                    "Justifique a alteração do vencimento",
                    $"Data anterior: {vencimentoOriginal}  →  Nova data: {dataVencimento:dd/MM/yyyy}. " +
                    "A justificativa será registrada na auditoria.")
                { Owner = this };

                if (janelaMotivo.ShowDialog() != true)
                {
                    dtpVencimento.Focus();
                    return;
                }

                // The reason is stored upper-case in the audit details; closing the dialog without
                // confirming returns before anything is written.
                motivoAlteracaoVencimento = janelaMotivo.Motivo.Trim().ToUpperInvariant();
            }

            try
            {
                con.AbrirConexao();

                // Captura os valores tratados na UI (Fornecedor, Nota, Parcela)
                int idFornecedor = Convert.ToInt32(cbFornecedor.SelectedValue);
                string numNota = txtNumeroNota.Text.Trim().ToUpperInvariant();
                string parcela = txtParcela.Text.Trim().ToUpperInvariant();

                // Both duplicate checks run on the open connection before the transaction starts,
                // and each returns with the connection closed by the finally.
                string sql = "";

                // Validação de Boleto duplicado
                if (!string.IsNullOrEmpty(validacaoBoleto.CodigoBarras) && BoletoDuplicado(validacaoBoleto.CodigoBarras, idSelecionado))
                {
                    MensagemBox.Show("Este boleto já está vinculado a outra conta a pagar.", "Duplicidade", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtCodigoBoleto.Focus();
                    return;
                }

                // Nota e parcela tornam duplicada apenas a mesma conta do mesmo fornecedor.
                // Exemplo: mesma nota 123 e mesma parcela 1 podem existir em fornecedores diferentes.
                if (ContaPagarDuplicada(idFornecedor, numNota, parcela, idSelecionado))
                {
                    MensagemBox.Show("Já existe uma conta para esse fornecedor com a mesma nota e parcela.", "Duplicidade", MessageBoxButton.OK, MessageBoxImage.Warning);
                    txtNumeroNota.Focus();
                    return;
                }

                // From here the update or insert and the due-date audit row are committed together
                // or not at all.
                using var transacao = con.con.BeginTransaction();
                try
                {
                    if (!string.IsNullOrEmpty(idSelecionado))
                    {
                        // COMANDO UPDATE COM CAMPOS DE BOLETO
                        sql = @"UPDATE contas_pagar SET 
                                   descricao=@desc, fornecedor_id=@idForn, numero_nota=@nota, 
                                   parcela=@parc, data_emissao=@emis, data_vencimento=@venc, 
                                   valor=@valor, obs=@obs, boleto_linha_digitavel=@linhaBoleto,
                                   boleto_codigo_barras=@codigoBoleto, boleto_tipo=@tipoBoleto
                                   WHERE id=@id
                                     AND data_vencimento <=> @vencOriginal
                                     AND UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA')
                                      AND UPPER(TRIM(IFNULL(origem, 'MANUAL'))) NOT IN
                                          ('SALARIO_FUNCIONARIO', 'ENCARGO_FOLHA')";

                        using MySqlCommand cmd1 = new MySqlCommand(sql, con.con, transacao);
                        cmd1.Parameters.AddWithValue("@id", idSelecionado);
                        // <=> is MySQL's null-safe equality, so the UPDATE applies only while the
                        // stored due date still equals the one loaded into the form, including
                        // when both are NULL.
                        cmd1.Parameters.AddWithValue("@vencOriginal",
                            dataVencimentoOriginal.HasValue ? dataVencimentoOriginal.Value.Date : DBNull.Value);
                        AdicionarParametros(cmd1, idFornecedor, valor, dataEmissao, dataVencimento, numNota, parcela, validacaoBoleto);
                        // The WHERE repeats the checks done when the row was selected: unchanged
                        // due date, not paid, and an origin other than the two automatic ones,
                        // with a NULL origin read as MANUAL.
                        int linhasAfetadas = cmd1.ExecuteNonQuery();
                        cmd1.Dispose();

                        // 0 linhas significa uma dessas condições imediatamente antes do gravar:
                        // conta paga por outro usuário, vencimento alterado por outro usuário
                        // ou registro automático de salário/encargos de folha.
                        if (linhasAfetadas == 0)
                        {
                            transacao.Rollback();
                            MensagemBox.Show(
                                "A conta foi paga, teve o vencimento alterado por outro usuário ou pertence a uma integração automática. Atualize a grade.",
                                "Alteração bloqueada",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            // The refresh is queued on the dispatcher, so it runs after this
                            // handler's finally has closed the shared connection.
                            Dispatcher.BeginInvoke(new Action(ListarContas));
                            return;
                        }
                    }
                    else
                    {
                        // COMANDO INSERT COM CAMPOS DE BOLETO
                        sql = @"INSERT INTO contas_pagar 
                                   (descricao, fornecedor_id, numero_nota, parcela, data_emissao, data_vencimento, valor, status, obs, origem, boleto_linha_digitavel, boleto_codigo_barras, boleto_tipo) 
                                   VALUES 
                                   (@desc, @idForn, @nota, @parc, @emis, @venc, @valor, 'ABERTO', @obs, 'MANUAL', @linhaBoleto, @codigoBoleto, @tipoBoleto)";

                        using MySqlCommand cmd2 = new MySqlCommand(sql, con.con, transacao);
                        AdicionarParametros(cmd2, idFornecedor, valor, dataEmissao, dataVencimento, numNota, parcela, validacaoBoleto);
                        cmd2.ExecuteNonQuery();
                        cmd2.Dispose();
                    }

                    // The audit row is written in the same transaction, so a due-date change and
                    // its reason are committed together. For a new account the flag is always
                    // false, because idSelecionado is empty.
                    if (vencimentoTeveAlteracao)
                    {
                        string vencimentoAnteriorTexto = dataVencimentoOriginal.HasValue
                            ? dataVencimentoOriginal.Value.ToString("dd/MM/yyyy")
                            : "NÃO INFORMADO";

                        using MySqlCommand cmdLogVencimento = new MySqlCommand(@"
INSERT INTO logs_sistema (data_hora, usuario, acao, detalhes, nivel)
VALUES (NOW(), @usuario, 'ALTERAR_VENCIMENTO_CONTA_PAGAR', @detalhes, 'INFO')", con.con, transacao);

                        cmdLogVencimento.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario ?? string.Empty);
                        cmdLogVencimento.Parameters.AddWithValue("@detalhes",
                            $"CONTA: {txtDescricao.Text.Trim().ToUpperInvariant()} | ID: {idSelecionado} | " +
                            $"VENCIMENTO ANTERIOR: {vencimentoAnteriorTexto} | " +
                            $"NOVO VENCIMENTO: {dataVencimento:dd/MM/yyyy} | " +
                            $"JUSTIFICATIVA: {motivoAlteracaoVencimento}");

                        cmdLogVencimento.ExecuteNonQuery();
                    }

                    transacao.Commit();
                }
                catch
                {
                    // Rolls back only while the transaction still reports its connection, then
                    // rethrows so the outer catch shows the message.
                    if (transacao.Connection != null)
                        transacao.Rollback();
                    throw;
                }

                // Registro de Log
                string acaoLog = string.IsNullOrEmpty(idSelecionado) ? "NOVA CONTA" : "ALTERAR CONTA";
                // The general log is written after the commit through LogService, outside the
                // transaction.
                LogService.Registrar(
                    Sessao.NomeUsuario ?? string.Empty,
                    acaoLog,
                    $"Conta: {txtDescricao.Text} | Valor: R$ {valor:N2} | Fornecedor: {cbFornecedor.Text}");

                // editandoConta is true only when the save came from the Editar toggle, which
                // picks the confirmation wording.
                MensagemBox.Show(editandoConta ? "Edição confirmada com sucesso!" : "Conta salva com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                EstadoInicial();
                ListarContas();
                DashboardAtualizacaoService.SolicitarAtualizacao();
                GestorRemotoService.SolicitarSincronizacaoAtrasada();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        // Preenche os parâmetros comuns ao cadastro e à alteração da conta.
        private void AdicionarParametros(
            MySqlCommand cmd,
            int idFornecedor,
            decimal valor,
            DateTime dataEmissao,
            DateTime dataVencimento,
            string numNota,
            string parcela,
            ResultadoBoleto boleto)
        {
            // Description and notes are trimmed and upper-cased; blank bank-slip fields are stored
            // as NULL rather than empty text.
            cmd.Parameters.AddWithValue("@desc", txtDescricao.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@idForn", idFornecedor);
            cmd.Parameters.AddWithValue("@nota", numNota);
            cmd.Parameters.AddWithValue("@parc", parcela);
            cmd.Parameters.AddWithValue("@emis", dataEmissao);
            cmd.Parameters.AddWithValue("@venc", dataVencimento);
            cmd.Parameters.AddWithValue("@valor", valor);
            cmd.Parameters.AddWithValue("@obs", txtObs.Text.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@linhaBoleto",
                !string.IsNullOrEmpty(boleto.LinhaDigitavel) ? boleto.LinhaDigitavel : DBNull.Value);
            cmd.Parameters.AddWithValue("@codigoBoleto",
                !string.IsNullOrEmpty(boleto.CodigoBarras) ? boleto.CodigoBarras : DBNull.Value);
            cmd.Parameters.AddWithValue("@tipoBoleto",
                !string.IsNullOrEmpty(boleto.Tipo) ? boleto.Tipo : DBNull.Value);
        }

        /// <summary>
        /// Reports whether another row of the same supplier has the same trimmed note number and
        /// installment. Zero or lower supplier ids return false, and the account being edited is
        /// left out through idIgnorar. For example, note 123 installment 1 clashes only with
        /// supplier 5's own 123/1.
        /// </summary>
        private bool ContaPagarDuplicada(int fornecedorId, string numeroNota, string parcela, string idIgnorar)
        {
            if (fornecedorId <= 0)
                return false;

            string notaNormalizada = numeroNota.Trim();
            string parcelaNormalizada = parcela.Trim();
            // An empty or non-numeric id becomes 0, which the query reads as nothing to exclude,
            // as for a new account.
            int idIgnorarNumerico = int.TryParse(idIgnorar, out int idTemporario) ? idTemporario : 0;

            // Nota em branco não pode ser considerada duplicidade de todas as contas sem nota.
            if (string.IsNullOrWhiteSpace(notaNormalizada))
                return false;

            string sql = @"
SELECT COUNT(*)
FROM contas_pagar
WHERE fornecedor_id = @fornecedorId
  AND TRIM(IFNULL(numero_nota, '')) = @nota
  AND TRIM(IFNULL(parcela, '')) = @parcela
  AND (@idIgnorar = 0 OR id <> @idIgnorar)";

            using MySqlCommand cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@fornecedorId", fornecedorId);
            cmd.Parameters.AddWithValue("@nota", notaNormalizada);
            cmd.Parameters.AddWithValue("@parcela", parcelaNormalizada);
            cmd.Parameters.AddWithValue("@idIgnorar", idIgnorarNumerico);

            // Any count above zero is a duplicate; the check relies on the connection opened by
            // btnSalvar_Click.
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        // Verifica se o código de barras do boleto já está vinculado a outra conta.
        private bool BoletoDuplicado(string codigoBarras, string idIgnorar)
        {
            // Same id rule as ContaPagarDuplicada: 0 excludes nothing, so a new account is
            // compared against every row with this barcode.
            int idIgnorarNumerico = int.TryParse(idIgnorar, out int idTemporario) ? idTemporario : 0;

            string sql = @"
SELECT COUNT(*)
FROM contas_pagar
WHERE boleto_codigo_barras = @codigoBarras
  AND (@idIgnorar = 0 OR id <> @idIgnorar)";

            using MySqlCommand cmd = new MySqlCommand(sql, con.con);
            cmd.Parameters.AddWithValue("@codigoBarras", codigoBarras);
            cmd.Parameters.AddWithValue("@idIgnorar", idIgnorarNumerico);

            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Pays the selected account. It collects the payment details, asks for confirmation, then
        /// in one transaction locks the row, recalculates salary accounts, checks the cash drawer
        /// when paying from CAIXA, marks the row paid and records the matching movements. Any early
        /// stop rolls back, so a refused payment leaves no partial write.
        /// </summary>
        private void btnPagar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado) || !int.TryParse(idSelecionado, out int idConta))
            {
                MensagemBox.Show("Selecione uma conta no Grid primeiro!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Null means the dialog was cancelled or the financial accounts could not be loaded;
            // both end the payment quietly.
            DadosBaixaConta dadosBaixa = SolicitarDadosBaixaConta();

            if (dadosBaixa == null)
                return;

            string textoComprovanteConfirmacao = string.IsNullOrWhiteSpace(dadosBaixa.Comprovante)
                ? string.Empty
                : ", identificado como " + dadosBaixa.Comprovante;

            if (MensagemBox.Show(
                $"Confirmar o pagamento desta conta via {dadosBaixa.FormaPagamento}, usando recurso de {dadosBaixa.OrigemRecurso}{textoComprovanteConfirmacao}?",
                "Pagar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // These are filled inside the transaction and read after the commit for the log and
            // the success message.
            string descricaoConta = "";
            string fornecedor = "";
            decimal valorConta = 0;
            int idCaixaAberto = 0;
            int funcionarioId = 0;
            string competenciaFuncionario = string.Empty;
            string origemConta = string.Empty;
            decimal salarioBaseFuncionario = 0;
            long funcionarioPagamentoId = 0;
            SalarioFuncionarioService.CalculoSalario calculoFuncionario = null;

            try
            {
                con.AbrirConexao();

                using MySqlTransaction transacao = con.con.BeginTransaction();

                try
                {
                    bool contaEncontrada = true;
                    bool contaJaPaga = false;

                    // FOR UPDATE locks the row until the commit or rollback, so a second payment
                    // of the same account waits here and then sees it as paid.
                    using (var cmdConta = new MySqlCommand(@"
                        SELECT cp.descricao, cp.valor, cp.status, IFNULL(f.nome, '') AS fornecedor,
                               cp.funcionario_id, cp.competencia_funcionario, cp.origem,
                               IFNULL(fun.salario_base, 0) AS salario_base
                        FROM contas_pagar cp
                        LEFT JOIN fornecedores f ON f.id = cp.fornecedor_id
                        LEFT JOIN funcionarios fun ON fun.id = cp.funcionario_id
                        WHERE cp.id = @id
                        LIMIT 1
                        FOR UPDATE", con.con, transacao))
                    {
                        cmdConta.Parameters.AddWithValue("@id", idConta);

                        using var drConta = cmdConta.ExecuteReader();

                        if (!drConta.Read())
                        {
                            contaEncontrada = false;
                        }
                        else
                        {
                            string statusAtual = drConta["status"]?.ToString()?.Trim().ToUpperInvariant() ?? "";
                            // The account's details are read only when it is unpaid; a paid or
                            // missing row ends below with a rollback and a message.
                            contaJaPaga = statusAtual == "PAGO" || statusAtual == "PAGA";

                            if (!contaJaPaga)
                            {
                                descricaoConta = drConta["descricao"]?.ToString() ?? "";
                                fornecedor = drConta["fornecedor"]?.ToString() ?? "";
                                valorConta = drConta["valor"] == DBNull.Value
                                    ? 0
                                    : Convert.ToDecimal(drConta["valor"]);
                                funcionarioId = drConta["funcionario_id"] == DBNull.Value
                                    ? 0 : Convert.ToInt32(drConta["funcionario_id"]);
                                origemConta = drConta["origem"]?.ToString()?.Trim().ToUpperInvariant() ?? string.Empty;
                                salarioBaseFuncionario = drConta["salario_base"] == DBNull.Value
                                    ? 0 : Convert.ToDecimal(drConta["salario_base"]);
                                // The competence text goes through
                                // SalarioFuncionarioService.CompetenciaFuncionario before it is
                                // used in the checks below.
                                competenciaFuncionario = SalarioFuncionarioService.CompetenciaFuncionario(
                                    drConta["competencia_funcionario"]?.ToString() ?? string.Empty);
                            }
                        }
                    }

                    if (!contaEncontrada)
                    {
                        transacao.Rollback();

                        MensagemBox.Show(
                            "Conta não encontrada para pagamento.",
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }

                    if (contaJaPaga)
                    {
                        transacao.Rollback();

                        MensagemBox.Show(
                            "Esta conta já está paga.",
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        return;
                    }

                    // Only rows with an employee, origin SALARIO_FUNCIONARIO and a non-blank
                    // competence are recalculated; payroll-charge rows are paid with their stored
                    // value.
                    bool contaSalarioFuncionario = funcionarioId > 0
                        && origemConta == "SALARIO_FUNCIONARIO"
                        && !string.IsNullOrWhiteSpace(competenciaFuncionario);

                    if (contaSalarioFuncionario)
                    {
                        // The net value from CalcularSalario replaces the amount to pay, and the
                        // UPDATE below writes that value and a breakdown text into the row inside
                        // the same transaction, so a rollback restores the previous value.
                        var calculo = SalarioFuncionarioService.CalcularSalario(
                            con.con, transacao, funcionarioId, salarioBaseFuncionario,
                            competenciaFuncionario, DateTime.Today);
                        calculoFuncionario = calculo;
                        valorConta = calculo.ValorLiquido;

                        using var cmdAtualizaValor = new MySqlCommand(@"
UPDATE contas_pagar
SET valor = @valor,
    obs = @obs
WHERE id = @id", con.con, transacao);
                        cmdAtualizaValor.Parameters.AddWithValue("@valor", valorConta);
                        cmdAtualizaValor.Parameters.AddWithValue("@obs",
                            $"Competencia {competenciaFuncionario}. Base: R$ {calculo.SalarioBase:N2}; " +
                            $"proventos: R$ {calculo.Proventos:N2}; vales: R$ {calculo.Vales:N2}; " +
                            $"outros descontos: R$ {calculo.OutrosDescontos:N2}; liquido: R$ {calculo.ValorLiquido:N2}.");
                        cmdAtualizaValor.Parameters.AddWithValue("@id", idConta);
                        cmdAtualizaValor.ExecuteNonQuery();
                    }

                    // Checked after the salary recalculation, so an account with no value or a net
                    // salary of zero or less is refused.
                    if (valorConta <= 0)
                    {
                        transacao.Rollback();

                        MensagemBox.Show(
                            "A conta selecionada está sem valor válido para pagamento.",
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }

                    // Only payments with origin CAIXA touch the drawer; they need an open cash
                    // register for the logged user and enough physical cash.
                    if (dadosBaixa.UsaCaixa)
                    {
                        idCaixaAberto = ObterIdCaixaAberto(transacao);

                        // ObterIdCaixaAberto has already shown its message, so this path rolls
                        // back without another one.
                        if (idCaixaAberto == 0)
                        {
                            transacao.Rollback();
                            return;
                        }

                        // O caixa aberto ilustra o total acumulado, mas o que realmente
                        // impede a baixa é quanto ainda está disponível em dinheiro físico.
                        decimal saldoDisponivelDinheiro = ObterSaldoDisponivelEmDinheiro(idCaixaAberto, transacao);

                        // Example: with R$80 available in cash and a R$100 account, the payment is
                        // refused and nothing is written.
                        if (valorConta > saldoDisponivelDinheiro)
                        {
                            transacao.Rollback();

                            MensagemBox.Show(
                                $"Pagamento negado!\n\n" +
                                $"Disponível em dinheiro na gaveta: {saldoDisponivelDinheiro:C2}\n" +
                                $"Valor da conta: {valorConta:C2}",
                                "Saldo insuficiente",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }
                    }

                    // The employee payment is recorded before the account is marked paid; if the
                    // guarded UPDATE below changes nothing, the rollback removes it too.
                    if (contaSalarioFuncionario)
                    {
                        funcionarioPagamentoId = SalarioFuncionarioService.RegistrarPagamento(
                            con.con, transacao, funcionarioId, competenciaFuncionario,
                            DateTime.Today, valorConta, dadosBaixa.FormaPagamento,
                            Sessao.NomeUsuario ?? string.Empty, calculoFuncionario);
                    }

                    // The status condition in the WHERE is a last guard: zero affected rows means
                    // the account became paid after the locked read, and the whole transaction is
                    // rolled back.
                    using (var cmd1 = new MySqlCommand(@"
                        UPDATE contas_pagar
                        SET status = 'PAGO',
                            conta_financeira_id = @contaFinanceiraId,
                            local_pagamento = @local,
                            forma_pagamento = @forma,
                            origem_recurso = @origem,
                            obs_pagamento = @obsPagamento,
                            comprovante_pagamento = @comprovante,
                            usuario_baixa = @usuarioBaixa,
                            caixa_baixa_id = @caixaBaixaId,
                            funcionario_pagamento_id = @funcionarioPagamentoId,
                            data_pagamento = NOW()
                        WHERE id = @id
                          AND UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA')", con.con, transacao))
                    {
                        // LocalPagamentoLegado stores the receipt text, or forma / origem when
                        // there is none.
                        cmd1.Parameters.AddWithValue("@local", dadosBaixa.LocalPagamentoLegado);
                        cmd1.Parameters.AddWithValue("@contaFinanceiraId",
                            dadosBaixa.ContaFinanceiraId > 0 ? dadosBaixa.ContaFinanceiraId : DBNull.Value);
                        cmd1.Parameters.AddWithValue("@forma", dadosBaixa.FormaPagamento);
                        cmd1.Parameters.AddWithValue("@origem", dadosBaixa.OrigemRecurso);
                        cmd1.Parameters.AddWithValue("@obsPagamento", dadosBaixa.ObservacaoBaixa);
                        cmd1.Parameters.AddWithValue("@comprovante", dadosBaixa.Comprovante);
                        cmd1.Parameters.AddWithValue("@usuarioBaixa", Sessao.NomeUsuario);
                        // Zero ids are stored as NULL so the drawer and employee-payment links
                        // stay empty for payments that have none.
                        cmd1.Parameters.AddWithValue("@caixaBaixaId", idCaixaAberto == 0 ? (object)DBNull.Value : idCaixaAberto);
                        cmd1.Parameters.AddWithValue("@funcionarioPagamentoId",
                            funcionarioPagamentoId == 0 ? (object)DBNull.Value : funcionarioPagamentoId);
                        cmd1.Parameters.AddWithValue("@id", idConta);

                        if (cmd1.ExecuteNonQuery() == 0)
                        {
                            transacao.Rollback();
                            MensagemBox.Show("Esta conta já foi paga por outra operação.", "Aviso",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                    }

                    // EncargosFolhaService.MarcarContaPaga runs for every payment with the account
                    // id and user, inside the same transaction.
                    EncargosFolhaService.MarcarContaPaga(
                        con.con, transacao, idConta, Sessao.NomeUsuario ?? string.Empty);

                    // Exactly one record of the money leaving is written: a Sangria in the drawer
                    // for cash payments, or a resource movement through ContaPagarBaixaService for
                    // every other origin.
                    if (idCaixaAberto > 0)
                    {
                        RegistrarSaidaCaixa(idCaixaAberto, idConta, valorConta, descricaoConta, fornecedor, dadosBaixa, transacao);
                    }
                    else
                    {
                        ContaPagarBaixaService.RegistrarMovimentoRecurso(
                            con.con,
                            transacao,
                            idConta,
                            "SAIDA",
                            dadosBaixa.OrigemRecurso,
                            dadosBaixa.FormaPagamento,
                            valorConta,
                            dadosBaixa.Comprovante,
                            dadosBaixa.ObservacaoBaixa,
                            Sessao.NomeUsuario ?? string.Empty);
                    }

                    // With a financial account chosen, a SAIDA/DESPESA movement is registered
                    // there and its id is written back into the account row, in the same
                    // transaction.
                    if (dadosBaixa.ContaFinanceiraId > 0)
                    {
                        long movimentoFinanceiroId = ContaFinanceiraService.Registrar(
                            con.con,
                            transacao,
                            dadosBaixa.ContaFinanceiraId,
                            "SAIDA",
                            "DESPESA",
                            valorConta,
                            $"Pagamento conta #{idConta}: {descricaoConta}",
                            dadosBaixa.FormaPagamento,
                            dadosBaixa.ObservacaoBaixa,
                            dadosBaixa.Comprovante,
                            idConta);

                        using var cmdMovimento = new MySqlCommand(
                            "UPDATE contas_pagar SET movimento_financeiro_id=@movimento WHERE id=@id",
                            con.con,
                            transacao);
                        cmdMovimento.Parameters.AddWithValue("@movimento", movimentoFinanceiroId);
                        cmdMovimento.Parameters.AddWithValue("@id", idConta);
                        cmdMovimento.ExecuteNonQuery();
                    }

                    transacao.Commit();
                }
                catch
                {
                    // Any exception rolls the whole payment back before it reaches the outer catch
                    // that shows it.
                    transacao.Rollback();
                    throw;
                }

                // Registro de Log
                LogService.Registrar(
                    Sessao.NomeUsuario ?? string.Empty,
                    "PAGAMENTO",
                    $"CONTA PAGA: {descricaoConta} | Valor: R$ {valorConta:N2} | Forma: {dadosBaixa.FormaPagamento} | Origem: {dadosBaixa.OrigemRecurso}");

                // Dashboard refresh and remote sync are requested only after a committed payment.
                DashboardAtualizacaoService.SolicitarAtualizacao();
                GestorRemotoService.SolicitarSincronizacaoAtrasada();

                // For salary payments the message lists the breakdown returned by CalcularSalario,
                // including the employer figures; for other accounts it adds nothing.
                string mensagemFuncionario = calculoFuncionario == null
                    ? string.Empty
                    : $"\n\nPagamento do funcionario ({competenciaFuncionario}):" +
                        $"\nSalario-base: {calculoFuncionario.SalarioBase:C2}" +
                        $"\nProventos: {calculoFuncionario.Proventos:C2}" +
                        $"\nINSS: {calculoFuncionario.Inss:C2}" +
                        $"\nIRRF: {calculoFuncionario.Irrf:C2}" +
                        $"\nPensao alimenticia: {calculoFuncionario.Pensao:C2}" +
                        $"\nVale-transporte: {calculoFuncionario.ValeTransporte:C2}" +
                        $"\nVales descontados: {calculoFuncionario.Vales:C2}" +
                        $"\nOutros descontos/eventos: {calculoFuncionario.OutrosDescontos:C2}" +
                        $"\nDescontos autorizados: {calculoFuncionario.DescontosFacultativos:C2}" +
                        $"\nLiquido pago: {calculoFuncionario.ValorLiquido:C2}" +
                        "\n\nInformativo da empresa:" +
                        $"\nFGTS: {calculoFuncionario.Fgts:C2}" +
                        $"\nINSS patronal: {calculoFuncionario.InssPatronal:C2}" +
                        $"\nRAT/FAP: {calculoFuncionario.RatFap:C2}" +
                        "\n\nO holerite ja esta disponivel no cadastro do funcionario.";

                MensagemBox.Show(
                    $"Conta baixada com sucesso!\nForma: {dadosBaixa.FormaPagamento}\nOrigem: {dadosBaixa.OrigemRecurso}{mensagemFuncionario}",
                    "Sucesso",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                EstadoInicial();
                ListarContas();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao processar pagamento: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Reverses a paid account. It asks for a reason, confirms, and leaves the whole reversal
        /// to ContaPagarBaixaService.EstornarConta on the open connection; this handler then logs
        /// it, shows whether employee records were reopened, and refreshes. Any exception from the
        /// service is shown and nothing else runs.
        /// </summary>
        private void btnEstornar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado) || !int.TryParse(idSelecionado, out int idConta))
            {
                MensagemBox.Show("Selecione uma conta paga para estornar.", "Estorno", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The reason dialog is opened with its default constructor; cancelling it ends the
            // reversal.
            var janela = new FrmMotivoEstorno { Owner = this };

            if (janela.ShowDialog() != true)
                return;

            string motivo = janela.Motivo;

            if (MensagemBox.Show(
                "Confirma o estorno da conta selecionada?\n\nMotivo: " + motivo,
                "Confirmar estorno",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                con.AbrirConexao();

                // The returned object supplies the description, value and PagamentoFuncionario
                // flag used in the log and the message.
                var resultado = ContaPagarBaixaService.EstornarConta(
                    con.con,
                    idConta,
                    motivo,
                    Sessao.NomeUsuario ?? string.Empty);

                LogService.Registrar(
                    Sessao.NomeUsuario ?? string.Empty,
                    "ESTORNO CONTA",
                    $"CONTA REABERTA: {resultado.Descricao} | Valor: R$ {resultado.Valor:N2} | Motivo: {motivo}");

                MensagemBox.Show(
                    resultado.PagamentoFuncionario
                        ? "Pagamento estornado. A conta, a folha e os lançamentos do funcionário foram reabertos."
                        : "Pagamento estornado e conta reaberta com sucesso.",
                    "Estorno concluído",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                EstadoInicial();
                ListarContas();
                DashboardAtualizacaoService.SolicitarAtualizacao();
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                    "Não foi possível estornar a conta:\n" + ex.Message,
                    "Estorno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Deletes an unpaid manual account after a confirmation, a master password and a reason,
        /// writing an audit row in the same transaction as the DELETE.
        /// </summary>
        private void btnExcluir_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(idSelecionado) || !int.TryParse(idSelecionado, out int idConta))
            {
                MensagemBox.Show("Selecione uma conta para excluir!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // This checks only the row shown in the grid; the DELETE below checks the stored
            // status and origin again.
            if (gridContas.SelectedItem is DataRowView selecionada)
            {
                string statusSelecionado = selecionada["status"]?.ToString()?.ToUpperInvariant() ?? "";
                if (statusSelecionado == "PAGO" || statusSelecionado == "PAGA")
                {
                    MensagemBox.Show("Contas já pagas não podem ser excluídas.", "Bloqueado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (MensagemBox.Show("Deseja realmente EXCLUIR esta conta? A ação não pode ser desfeita.", "Excluir",
                MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            {
                // Exclusão exige autorização de nível master.
                FrmSenhaGerente senha = new FrmSenhaGerente(3, "AUTORIZAÇÃO MASTER",
                    "Digite a senha de um administrador/master para excluir esta conta:")
                { Owner = this };

                // FrmSenhaGerente is opened with level 3; both a confirmed dialog and Autorizado
                // are needed to go on.
                if (senha.ShowDialog() != true || !senha.Autorizado)
                    return;

                FrmMotivoEstorno janelaMotivo = new FrmMotivoEstorno(
                    "Excluir conta a pagar",
                    "Informe o motivo da exclusão",
                    "O motivo, os dados da conta e o usuário master serão registrados na auditoria.")
                { Owner = this };

                if (janelaMotivo.ShowDialog() != true)
                    return;

                // The reason is trimmed and upper-cased before it goes into the audit text.
                string motivoExclusao = janelaMotivo.Motivo.Trim().ToUpperInvariant();

                try
                {
                    con.AbrirConexao();
                    // The row is locked and read, deleted and audited in this transaction, so the
                    // audit row exists only if the DELETE took place.
                    using var transacao = con.con.BeginTransaction();

                    try
                    {
                        string descricao;
                        string fornecedor;
                        string numeroNota;
                        string parcela;
                        decimal valor;
                        DateTime? vencimento;
                        string status;
                        string origem;
                        string observacao;

                        // Monta a trilha de auditoria antes de remover o registro.
                        using (var cmdLeitura = new MySqlCommand(@"
SELECT
    cp.descricao,
    IFNULL(f.nome, '') AS fornecedor,
    cp.numero_nota,
    cp.parcela,
    cp.valor,
    cp.data_vencimento,
    cp.status,
    cp.origem,
    cp.obs
FROM contas_pagar cp
LEFT JOIN fornecedores f ON f.id = cp.fornecedor_id
WHERE cp.id = @id
FOR UPDATE", con.con, transacao))
                        {
                            cmdLeitura.Parameters.AddWithValue("@id", idConta);

                            using var drConta = cmdLeitura.ExecuteReader();

                            if (!drConta.Read())
                            {
                                // The reader is closed first, because the connection cannot run
                                // the rollback or the refresh while a reader is still open on it.
                                drConta.Close();
                                transacao.Rollback();

                                MensagemBox.Show(
                                    "A conta não existe mais ou foi alterada por outro usuário.",
                                    "Exclusão cancelada",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);

                                ListarContas();
                                return;
                            }

                            descricao = drConta["descricao"]?.ToString() ?? string.Empty;
                            fornecedor = drConta["fornecedor"]?.ToString() ?? string.Empty;
                            numeroNota = drConta["numero_nota"]?.ToString() ?? string.Empty;
                            parcela = drConta["parcela"]?.ToString() ?? string.Empty;
                            valor = drConta["valor"] == DBNull.Value ? 0 : Convert.ToDecimal(drConta["valor"]);
                            vencimento = drConta["data_vencimento"] == DBNull.Value ? null : Convert.ToDateTime(drConta["data_vencimento"]);
                            status = drConta["status"]?.ToString() ?? string.Empty;
                            // A NULL origin is written to the audit text as MANUAL, the same
                            // default the DELETE uses.
                            origem = drConta["origem"]?.ToString() ?? "MANUAL";
                            observacao = drConta["obs"]?.ToString() ?? string.Empty;
                        }

                        // The status and origin conditions match the UPDATE in btnSalvar_Click, so
                        // paid and automatic rows are never deleted even if the grid showed them
                        // otherwise.
                        using (var cmdExcluir = new MySqlCommand(@"
DELETE FROM contas_pagar
WHERE id = @id
  AND UPPER(TRIM(IFNULL(status, ''))) NOT IN ('PAGO', 'PAGA')
  AND UPPER(TRIM(IFNULL(origem, 'MANUAL'))) NOT IN
      ('SALARIO_FUNCIONARIO', 'ENCARGO_FOLHA')", con.con, transacao))
                        {
                            cmdExcluir.Parameters.AddWithValue("@id", idConta);

                            if (cmdExcluir.ExecuteNonQuery() == 0)
                            {
                                transacao.Rollback();

                                MensagemBox.Show(
                                    "A conta foi paga, alterada por outro usuário ou pertence a uma integração automática. Ela não foi excluída.",
                                    "Exclusão bloqueada",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);

                                ListarContas();
                                return;
                            }
                        }

                        // Blank fields are written as NÃO INFORMADO/NÃO INFORMADA or SEM
                        // OBSERVAÇÕES, the value is formatted in pt-BR currency, and the
                        // authoriser's name comes from the password dialog.
                        string detalhesExclusao =
                            $"CONTA A PAGAR EXCLUÍDA | ID: {idConta} | " +
                            $"DESCRIÇÃO: {descricao} | " +
                            $"FORNECEDOR: {(string.IsNullOrWhiteSpace(fornecedor) ? "NÃO INFORMADO" : fornecedor)} | " +
                            $"NOTA: {(string.IsNullOrWhiteSpace(numeroNota) ? "NÃO INFORMADA" : numeroNota)} | " +
                            $"PARCELA: {(string.IsNullOrWhiteSpace(parcela) ? "NÃO INFORMADA" : parcela)} | " +
                            $"VENCIMENTO: {(vencimento.HasValue ? vencimento.Value.ToString("dd/MM/yyyy") : "NÃO INFORMADO")} | " +
                            $"VALOR: {valor.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))} | " +
                            $"STATUS: {status} | " +
                            $"ORIGEM: {origem} | " +
                            $"OBSERVAÇÕES: {(string.IsNullOrWhiteSpace(observacao) ? "SEM OBSERVAÇÕES" : observacao)} | " +
                            $"MOTIVO DA EXCLUSÃO: {motivoExclusao} | " +
                            $"AUTORIZADO POR: {senha.NomeAutorizador}";

                        using (var cmdLog = new MySqlCommand(@"
INSERT INTO logs_sistema (data_hora, usuario, acao, detalhes, nivel)
VALUES (NOW(), @usuario, 'EXCLUIR_CONTA_PAGAR', @detalhes, 'INFO')", con.con, transacao))
                        {
                            cmdLog.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                            cmdLog.Parameters.AddWithValue("@detalhes", detalhesExclusao);
                            cmdLog.ExecuteNonQuery();
                        }

                        transacao.Commit();
                    }
                    catch
                    {
                        if (transacao.Connection != null)
                            transacao.Rollback();
                        throw;
                    }

                    // The success message, reset, refresh and dashboard request come only after
                    // the commit.
                    MensagemBox.Show("Conta excluída!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                    EstadoInicial();
                    ListarContas();
                    DashboardAtualizacaoService.SolicitarAtualizacao();
                }
                catch (Exception ex)
                {
                    MensagemBox.Show("Erro ao excluir: " + ex.Message);
                }
                finally { con.FecharConexao(); }
            }
        }

        /// <summary>
        /// Clear button: same as Cancel, it goes back to EstadoInicial.
        /// </summary>
        private void btnLimpar_Click(object sender, RoutedEventArgs e)
        {
            LimparCampos();
        }

        /// <summary>
        /// Lists again on each keystroke once the window is loaded, unless code is setting the
        /// filters.
        /// </summary>
        private void txtBuscaConta_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded || carregandoFiltros) return;
            ListarContas();
        }

        /// <summary>
        /// Resets every filter with carregandoFiltros on, so the four change handlers do nothing,
        /// then lists once and moves the focus back to the search box.
        /// </summary>
        private void btnLimparBusca_Click(object sender, RoutedEventArgs e)
        {
            carregandoFiltros = true;
            txtBuscaConta.Clear();
            cbFiltroStatus.SelectedIndex = 0;
            CampoDataService.Definir(dtpFiltroInicio, null);
            CampoDataService.Definir(dtpFiltroFim, null);
            carregandoFiltros = false;
            ListarContas();
            txtBuscaConta.Focus();
        }

        /// <summary>
        /// Same guards as the search box: no listing before load or while code is setting the
        /// filters.
        /// </summary>
        private void cbFiltroStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded || carregandoFiltros) return;
            ListarContas();
        }

        /// <summary>
        /// Shared by all four date boxes, the two form dates and the two filters. Every box gets
        /// CampoDataService's visual update, but only the filter boxes trigger a listing.
        /// </summary>
        private void CampoData_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox campo) return;

            CampoDataService.AplicarVisual(campo);

            // Stops here during startup and code-driven resets, after the visual update has
            // already been applied.
            if (carregandoFiltros || !IsLoaded) return;

            // Consulta só quando houver uma data completa. Assim filtros incompletos
            // não bloqueiam a tela nem criam alertas durante a digitação.
            if ((campo == dtpFiltroInicio || campo == dtpFiltroFim) &&
                (CampoDataService.Obter(campo).HasValue || string.IsNullOrWhiteSpace(campo.Text)))
            {
                AjustarPeriodoFiltro(campo);
                ListarContas();
            }
        }

        /// <summary>
        /// Puts the caret at the end of the text when a date box receives the keyboard focus.
        /// </summary>
        private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox campo)
                CampoDataService.FocarNoFim(campo);
        }

        /// <summary>
        /// On leaving a date box its text is formatted when valid; for a filter box the range is
        /// corrected and the list reloaded, even if the text is still incomplete.
        /// </summary>
        private void CampoData_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox campo) return;

            CampoDataService.FormatarSeValido(campo);

            if ((campo == dtpFiltroInicio || campo == dtpFiltroFim) && !carregandoFiltros && IsLoaded)
            {
                AjustarPeriodoFiltro(campo);
                ListarContas();
            }
        }

        /// <summary>
        /// CampoDataService.PermitirApenasData filters the characters typed into any date box.
        /// </summary>
        private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            CampoDataService.PermitirApenasData(e);
        }

        /// <summary>
        /// Key handling for date boxes is delegated to CampoDataService.TratarTeclaPadrao.
        /// </summary>
        private void CampoData_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox campo)
                CampoDataService.TratarTeclaPadrao(campo, e);
        }

        /// <summary>
        /// The calendar opens only while both the field and the button are enabled, that is during
        /// Novo or Editar.
        /// </summary>
        private void btnDataEmissao_Click(object sender, RoutedEventArgs e)
        {
            if (!dtpEmissao.IsEnabled || !btnDataEmissao.IsEnabled)
                return;

            CampoDataService.AbrirCalendario(dtpEmissao);
        }

        private void btnDataVencimento_Click(object sender, RoutedEventArgs e)
        {
            if (!dtpVencimento.IsEnabled || !btnDataVencimento.IsEnabled)
                return;

            CampoDataService.AbrirCalendario(dtpVencimento);
        }

        /// <summary>
        /// Filter calendars are always available, unlike the form's date buttons.
        /// </summary>
        private void btnFiltroInicio_Click(object sender, RoutedEventArgs e)
        {
            CampoDataService.AbrirCalendario(dtpFiltroInicio);
        }

        private void btnFiltroFim_Click(object sender, RoutedEventArgs e)
        {
            CampoDataService.AbrirCalendario(dtpFiltroFim);
        }

        /// <summary>
        /// Keeps the filter range ordered by moving the other field to the date just edited. For
        /// example, a start on the 20th and an end on the 10th, with the start just edited, move
        /// the end to the 20th. An empty field, or a start on or before the end, changes nothing.
        /// </summary>
        private void AjustarPeriodoFiltro(TextBox origem)
        {
            var inicio = CampoDataService.Obter(dtpFiltroInicio);
            var fim = CampoDataService.Obter(dtpFiltroFim);

            if (!inicio.HasValue || !fim.HasValue ||
                inicio.Value.Date <= fim.Value.Date)
            {
                return;
            }

            // The flag stops the TextChanged raised by this Definir call from listing again; the
            // caller lists once afterwards.
            carregandoFiltros = true;

            if (origem == dtpFiltroInicio)
                CampoDataService.Definir(dtpFiltroFim, inicio.Value.Date);
            else
                CampoDataService.Definir(dtpFiltroInicio, fim.Value.Date);

            carregandoFiltros = false;
        }

        /// <summary>
        /// Holds what the payment dialog returns; btnPagar_Click reads it to choose the drawer or
        /// the resource path and to fill the payment columns.
        /// </summary>
        private sealed class DadosBaixaConta
        {
            public int ContaFinanceiraId { get; init; }
            public string ContaFinanceiraNome { get; init; } = string.Empty;
            public string FormaPagamento { get; init; } = string.Empty;
            public string OrigemRecurso { get; init; } = string.Empty;
            public string Comprovante { get; init; } = string.Empty;
            public string ObservacaoBaixa { get; init; } = string.Empty;

            /// <summary>
            /// Text for the local_pagamento column: the receipt text when present, otherwise forma
            /// / origem with leading and trailing spaces and slashes removed. For example, PIX with
            /// an empty origin gives PIX.
            /// </summary>
            public string LocalPagamentoLegado
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Comprovante))
                        return Comprovante;

                    return (FormaPagamento + " / " + OrigemRecurso).Trim(' ', '/');
                }
            }

            /// <summary>
            /// Only the CAIXA origin, in any letter case, sends the payment through the cash drawer
            /// checks.
            /// </summary>
            public bool UsaCaixa =>
                string.Equals(OrigemRecurso, "CAIXA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds and shows a modal payment dialog in code and returns the chosen data, or null
        /// when the user cancels, presses Escape, or the financial accounts fail to load. The dados
        /// local is captured by the button and key handlers and read after ShowDialog returns.
        /// </summary>
        private DadosBaixaConta SolicitarDadosBaixaConta()
        {
            DadosBaixaConta dados = null;

            // The window has no system frame and never exceeds the screen work area minus 20; the
            // ScrollViewer set below keeps the buttons reachable when it is cut short.
            Window telaBaixa = new Window
            {
                Width = 500,
                Height = Math.Min(620, SystemParameters.WorkArea.Height - 20),
                MaxHeight = SystemParameters.WorkArea.Height - 20,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            Border borda = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.2, BlurRadius = 15 }
            };

            StackPanel painel = new StackPanel();

            TextBlock lblTitulo = new TextBlock
            {
                Text = "💰 FINALIZAR PAGAMENTO",
                FontSize = 16,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4)
            };

            TextBlock lblSubTitulo = new TextBlock
            {
                Text = "Informe somente o que souber. A conta financeira é opcional.",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 18),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };

            StackPanel grupoOrigem = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            grupoOrigem.Children.Add(new TextBlock
            {
                Text = "Origem do Recurso:",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 5),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Left
            });
            ComboBox cbOrigem = new ComboBox
            {
                Height = 38,
                FontSize = 14,
                Padding = new Thickness(8, 4, 8, 4)
            };
            cbOrigem.ItemsSource = new List<string>
            {
                "NÃO INFORMAR",
                "CAIXA",
                "BANCO",
                "CARTEIRA/RESERVA"
            };

            ComboBox cbContaFinanceira = new ComboBox
            {
                Height = 38,
                FontSize = 14,
                Padding = new Thickness(8, 4, 8, 4),
                DisplayMemberPath = "Exibicao"
            };

            var contasFinanceiras = new List<ContaFinanceiraService.ContaItem>();
            try
            {
                con.AbrirConexao();
                // The active financial accounts are loaded once, before the dialog is shown;
                // AtualizarDetalheOrigem filters this list each time the origin changes.
                contasFinanceiras = ContaFinanceiraService.ListarAtivas(con.con);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar contas financeiras: " + ex.Message, "Erro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // A load failure returns null, which btnPagar_Click treats like a cancelled
                // dialog.
                return null;
            }
            finally
            {
                con.FecharConexao();
            }

            StackPanel blocoContaFinanceira = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            TextBlock lblContaFinanceira = new TextBlock
            {
                Text = "Conta financeira (opcional):",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 5)
            };
            blocoContaFinanceira.Children.Add(lblContaFinanceira);
            blocoContaFinanceira.Children.Add(cbContaFinanceira);

            StackPanel grupoForma = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            grupoForma.Children.Add(new TextBlock
            {
                Text = "Forma do Pagamento:",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 5)
            });
            ComboBox cbForma = new ComboBox
            {
                Height = 38,
                FontSize = 14,
                Padding = new Thickness(8, 4, 8, 4)
            };

            TextBlock lblDetalheOrigem = new TextBlock
            {
                Text = "Banco / Conta de origem *:",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 5)
            };

            StackPanel blocoComprovante = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            blocoComprovante.Children.Add(lblDetalheOrigem);
            TextBox txtComprovante = new TextBox
            {
                Height = 36,
                FontSize = 14,
                Padding = new Thickness(8, 4, 8, 4),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 80,
                ToolTip = "Ex.: BANCO DO BRASIL - CONTA 1234; CAIXA 266; CARTEIRA ADMINISTRATIVA"
            };

            // Reacts to the origin combo: it fills the financial-account combo with the matching
            // account types (BANCO for bank, CARTEIRA DIGITAL or COFRE for wallet or reserve, none
            // for others), shows that block only for those two origins, warns when the filtered
            // list is empty, and refills the payment forms.
            void AtualizarDetalheOrigem()
            {
                string origemLocal = ((cbOrigem.SelectedItem as string) ?? string.Empty)
                    .Trim().ToUpperInvariant();

                switch (origemLocal)
                {
                    case "BANCO":
                    {
                        var contasBanco = contasFinanceiras
                            .Where(c => c.Tipo.Equals("BANCO", StringComparison.OrdinalIgnoreCase)).ToList();
                        cbContaFinanceira.ItemsSource = contasBanco;
                        cbContaFinanceira.SelectedIndex = -1;
                        cbContaFinanceira.IsEnabled = contasBanco.Count > 0;
                        break;
                    }
                    case "CARTEIRA/RESERVA":
                    {
                        var carteiras = contasFinanceiras.Where(c =>
                            c.Tipo.Equals("CARTEIRA DIGITAL", StringComparison.OrdinalIgnoreCase) ||
                            c.Tipo.Equals("COFRE", StringComparison.OrdinalIgnoreCase)).ToList();
                        cbContaFinanceira.ItemsSource = carteiras;
                        cbContaFinanceira.SelectedIndex = -1;
                        cbContaFinanceira.IsEnabled = carteiras.Count > 0;
                        break;
                    }
                    default:
                        cbContaFinanceira.ItemsSource = new List<ContaFinanceiraService.ContaItem>();
                        cbContaFinanceira.SelectedIndex = -1;
                        cbContaFinanceira.IsEnabled = false;
                        break;
                }

                // The account block is collapsed for CAIXA and NÃO INFORMAR, so those origins
                // never carry a financial account.
                blocoContaFinanceira.Visibility =
                    origemLocal == "BANCO" || origemLocal == "CARTEIRA/RESERVA"
                        ? Visibility.Visible : Visibility.Collapsed;

                bool semContasBanco = origemLocal == "BANCO"
                    && cbContaFinanceira.Items.Count == 0;
                bool semCarteira = origemLocal == "CARTEIRA/RESERVA"
                    && cbContaFinanceira.Items.Count == 0;
                lblContaFinanceira.Text = semContasBanco
                    ? "Nenhuma conta cadastrada. Cadastre em Contas e Saldos."
                    : semCarteira
                        ? "Nenhuma carteira cadastrada. Cadastre em Contas e Saldos."
                        : origemLocal switch
                        {
                            "BANCO" => "Conta bancária utilizada (opcional):",
                            "CARTEIRA/RESERVA" => "Carteira digital ou cofre (opcional):",
                            _ => "Conta financeira (opcional):"
                        };
                lblContaFinanceira.Foreground = new SolidColorBrush(semContasBanco || semCarteira
                    ? Color.FromRgb(180, 83, 9) : Color.FromRgb(71, 85, 105));

                // The forms depend on the origin: CAIXA offers only DINHEIRO, BANCO has no
                // DINHEIRO, and NÃO INFORMAR offers all six options.
                List<string> formas = origemLocal switch
                {
                    "BANCO" => new List<string> { "PIX", "TRANSFERÊNCIA", "BOLETO", "DÉBITO", "OUTRA FORMA" },
                    "CAIXA" => new List<string> { "DINHEIRO" },
                    "CARTEIRA/RESERVA" => new List<string>
                    {
                        "DINHEIRO",
                        "PIX",
                        "TRANSFERÊNCIA",
                        "OUTRA FORMA"
                    },
                    _ => new List<string>
                    {
                        "DINHEIRO",
                        "PIX",
                        "TRANSFERÊNCIA",
                        "BOLETO",
                        "DÉBITO",
                        "OUTRA FORMA"
                    }
                };
                cbForma.ItemsSource = formas;
                // The first form is always preselected, so the form check in the confirm handler
                // fails only when the list is empty.
                cbForma.SelectedIndex = formas.Count > 0 ? 0 : -1;

                // Mantém um campo único e universal. Não valida formato bancário/PIX.
                // A conta financeira continua opcional; o texto serve para qualquer origem.
                lblDetalheOrigem.Text = "Comprovante ou observação (opcional):";
                blocoComprovante.Visibility = Visibility.Visible;                
            }

            // The handler is attached before the origin is set, so selecting NÃO INFORMAR runs it
            // and fills both combos before the dialog opens.
            cbOrigem.SelectionChanged += (_, _) => AtualizarDetalheOrigem();
            cbOrigem.SelectedItem = "NÃO INFORMAR";
            grupoOrigem.Children.Add(cbOrigem);
            grupoForma.Children.Add(cbForma);
            blocoComprovante.Children.Add(txtComprovante);

            StackPanel grupoObsBaixa = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            grupoObsBaixa.Children.Add(new TextBlock
            {
                Text = "Observação da Baixa:",
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 5)
            });
            TextBox txtObsBaixa = new TextBox
            {
                Height = 72,
                FontSize = 13,
                Padding = new Thickness(8, 6, 8, 6),
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                CharacterCasing = CharacterCasing.Upper
            };
            grupoObsBaixa.Children.Add(txtObsBaixa);

            Grid botoes = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            botoes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            botoes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            botoes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button btnCancelar = new Button
            {
                Content = "Cancelar",
                Height = 42,
                Background = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(btnCancelar, 0);

            Button btnConfirmar = new Button
            {
                Content = "Confirmar Baixa",
                Height = 42,
                Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Cursor = Cursors.Hand
            };
            Grid.SetColumn(btnConfirmar, 2);

            // Templates para cantos arredondados
            ControlTemplate btnTemplate = new ControlTemplate(typeof(Button));
            // One template is shared by both buttons: a Border with corner radius 8 bound to the
            // button's Background, holding a centred ContentPresenter, replaces the default button
            // look.
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            btnTemplate.VisualTree = border;

            btnCancelar.Template = btnTemplate;
            btnConfirmar.Template = btnTemplate;

            // Cancel leaves dados null, which the caller reads as no payment.
            btnCancelar.Click += (s, e) => { dados = null; telaBaixa.Close(); };
            // Confirm checks the choices and builds the result, closing the dialog only when all
            // checks pass; each failure shows a message, focuses the combo in question and keeps
            // the dialog open.
            btnConfirmar.Click += (s, e) =>
            {
                string origemSelecionada = (cbOrigem.SelectedItem?.ToString() ?? "").Trim().ToUpperInvariant();
                string formaSelecionada = (cbForma.SelectedItem?.ToString() ?? "").Trim().ToUpperInvariant();
                var contaFinanceiraSelecionada = cbContaFinanceira.SelectedItem as ContaFinanceiraService.ContaItem;

                if (string.IsNullOrWhiteSpace(origemSelecionada))
                {
                    MensagemBox.Show("Selecione a origem do recurso.", "Origem obrigatória",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbOrigem.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(formaSelecionada))
                {
                    MensagemBox.Show("Selecione a forma do pagamento.", "Forma obrigatória",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbForma.Focus();
                    return;
                }

                // A backup for the combo contents: CAIXA only ever offers DINHEIRO, so this fails
                // only if the list changes.
                if (origemSelecionada == "CAIXA" && formaSelecionada != "DINHEIRO")
                {
                    MensagemBox.Show("Quando a origem do recurso é CAIXA, a forma do pagamento deve ser DINHEIRO.",
                        "Regra de caixa", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbForma.Focus();
                    return;
                }

                // Same idea for BANCO: any form outside the five bank options is refused.
                if (origemSelecionada == "BANCO" &&
                    formaSelecionada != "PIX"
                    && formaSelecionada != "TRANSFERÊNCIA"
                    && formaSelecionada != "BOLETO"
                    && formaSelecionada != "DÉBITO"
                    && formaSelecionada != "OUTRA FORMA")
                {
                    MensagemBox.Show("Quando a origem do recurso é BANCO, escolha PIX, TRANSFERÊNCIA, BOLETO, DÉBITO ou OUTRA FORMA.",
                        "Regra bancária", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cbForma.Focus();
                    return;
                }

                // Comprovante/observação: aceito tanto para BANCO quanto para DINHEIRO.
                string comprovantePagamento = txtComprovante.Text.Trim().ToUpperInvariant();
                // With no receipt text typed, the chosen financial account's name is used as the
                // receipt text, upper-cased.
                if (string.IsNullOrWhiteSpace(comprovantePagamento)
                    && contaFinanceiraSelecionada != null)
                    comprovantePagamento = contaFinanceiraSelecionada.Nome.Trim().ToUpperInvariant();

                // A CAIXA payment always gets financial account 0 and the name CAIXA, so the cash
                // drawer path never also writes a financial-account movement.
                dados = new DadosBaixaConta
                {
                    ContaFinanceiraId = origemSelecionada == "CAIXA"
                        ? 0
                        : contaFinanceiraSelecionada?.Id ?? 0,
                    ContaFinanceiraNome = origemSelecionada == "CAIXA"
                        ? "CAIXA"
                        : contaFinanceiraSelecionada?.Nome ?? string.Empty,
                    FormaPagamento = formaSelecionada,
                    OrigemRecurso = origemSelecionada,
                    Comprovante = comprovantePagamento,
                    ObservacaoBaixa = txtObsBaixa.Text.Trim().ToUpperInvariant()
                };

                telaBaixa.Close();
            };

            botoes.Children.Add(btnCancelar);
            botoes.Children.Add(btnConfirmar);

            painel.Children.Add(lblTitulo);
            painel.Children.Add(lblSubTitulo);
            painel.Children.Add(grupoOrigem);
            painel.Children.Add(blocoContaFinanceira);
            painel.Children.Add(grupoForma);
            painel.Children.Add(blocoComprovante);
            painel.Children.Add(grupoObsBaixa);
            painel.Children.Add(botoes);

            borda.Child = painel;

            // A rolagem vertical evita ações posicionadas fora da área visível em telas pequenas.
            telaBaixa.Content = new ScrollViewer
            {
                Content = borda,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            // Escape cancels; Enter confirms only when the focus is not in a text box, which keeps
            // Enter for typing in the notes box.
            telaBaixa.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    dados = null;
                    telaBaixa.Close();
                }
                else if (e.Key == Key.Enter && !(Keyboard.FocusedElement is TextBox))
                {
                    // Dentro dos campos de texto o Enter continua sendo usado para digitação.
                    btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                }
            };

            // Sets text, caret and selection colours of the two text boxes for the active theme,
            // then focuses the origin combo.
            telaBaixa.Loaded += (s, e) =>
            {
                bool temaNeon = Pdv_2._0.Services.AppTemaService.TemaNeonAtivo();
                var corTextoCampo = temaNeon
                    ? new SolidColorBrush(Color.FromRgb(231, 237, 238))
                    : new SolidColorBrush(Color.FromRgb(23, 32, 51));
                var corAcento = temaNeon
                    ? new SolidColorBrush(Color.FromRgb(241, 132, 32))
                    : new SolidColorBrush(Color.FromRgb(47, 111, 237));

                foreach (var campo in new[] { txtComprovante, txtObsBaixa })
                {
                    campo.Foreground = corTextoCampo;
                    campo.CaretBrush = corTextoCampo;
                    campo.SelectionBrush = corAcento;
                    campo.SelectionTextBrush = Brushes.White;
                }

                cbOrigem.Focus();
            };

            // Content alignment is set for all four inputs before the window is shown.
            foreach (var campo in new Control[] { cbOrigem, cbForma, txtComprovante, txtObsBaixa })
            {
                campo.VerticalContentAlignment = VerticalAlignment.Center;
                campo.HorizontalContentAlignment = HorizontalAlignment.Left;
            }

            txtComprovante.TextAlignment = TextAlignment.Left;
            txtObsBaixa.TextAlignment = TextAlignment.Left;

            // A second Loaded handler: under the neon theme it turns every TextBlock in the dialog
            // and the inputs' text white. It runs at ContextIdle so it comes after the first
            // handler and after layout.
            telaBaixa.Loaded += (s, e) =>
            {
                // Executa depois que o layout da janela terminou, quando os textos
                // já estão na árvore visual e podem receber a cor do tema.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!Pdv_2._0.Services.AppTemaService.TemaNeonAtivo())
                        return;

                    foreach (TextBlock texto in Pdv_2._0.Services.AppTemaService.EnumerarDescendentes<TextBlock>(telaBaixa))
                        texto.Foreground = Brushes.White;

                    foreach (var campo in new Control[] { cbOrigem, cbForma, txtComprovante, txtObsBaixa })
                        campo.Foreground = Brushes.White;

                    txtComprovante.CaretBrush = Brushes.White;
                    txtObsBaixa.CaretBrush = Brushes.White;
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            };

            // ShowDialog blocks until one of the handlers closes the window; dados is then either
            // the confirmed data or null.
            telaBaixa.ShowDialog();
            return dados;
        }

        // Obtém o id de caixa aberto e bloqueia pagamentos quando o turno não existe.
        private int ObterIdCaixaAberto(MySqlTransaction transacao)
        {
            // Takes the newest register with status Aberto for the logged user and locks it in the
            // payment's transaction. Returns its id, or shows a warning and returns 0 when none is
            // found.
            string sql = "SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUser ORDER BY id DESC LIMIT 1 FOR UPDATE";
            using MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao);
            cmd.Parameters.AddWithValue("@idUser", Sessao.IdUsuario);

            object result = cmd.ExecuteScalar();
            if (result != null) return Convert.ToInt32(result);

            MensagemBox.Show(
                "Não há caixa aberto para o usuário logado. Para pagar pelo CAIXA, abra o caixa primeiro.",
                "Caixa fechado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return 0;
        }

        // Calcula o saldo em dinheiro disponível no caixa aberto a partir das vendas e movimentações.
        private decimal ObterSaldoDisponivelEmDinheiro(int idCaixa, MySqlTransaction transacao)
        {
            // Adds the opening float, cash sales net of change (ignoring credit and cancelled
            // sales), cash receipts from deliveries and credit cancellations, the cash part of
            // credit receipts, and deposits, then subtracts withdrawals. Earlier account payments
            // were stored as Sangria by RegistrarSaidaCaixa, so they lower the balance here. The
            // register row is locked and must still be Aberto.
            string sql = @"
SELECT
    IFNULL(c.valor_inicial, 0) as fundo_inicial,
    (IFNULL((SELECT SUM(pago_dinheiro - troco) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND forma_pagamento = 'DINHEIRO'), 0)) as vendas_dinheiro,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%')), 0) as fiado_total_recebido,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Pix%' OR forma_pagamento LIKE '%Pix%')), 0) as fiado_pix,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Cart%' OR forma_pagamento LIKE '%Cart%')), 0) as fiado_cartao,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND tipo = 'Suprimento'), 0) as suprimentos,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND tipo = 'Sangria'), 0) as sangrias
FROM caixa c
WHERE c.id = @id AND c.status = 'Aberto'
LIMIT 1
FOR UPDATE";

            using MySqlCommand cmd = new MySqlCommand(sql, con.con, transacao);
            cmd.Parameters.AddWithValue("@id", idCaixa);

            using MySqlDataReader dr = cmd.ExecuteReader();

            // A register that is no longer open gives 0, which refuses any cash payment above
            // zero.
            if (!dr.Read())
                return 0;

            // Credit receipts count as cash only after the PIX and card parts are removed; a
            // negative result is treated as 0.
            decimal fiadoDinheiro = LerDecimal(dr, "fiado_total_recebido") - LerDecimal(dr, "fiado_pix") - LerDecimal(dr, "fiado_cartao");
            if (fiadoDinheiro < 0) fiadoDinheiro = 0;

            // Example: float 100, cash sales 300, credit receipts 50 of which 20 PIX and 10 card
            // (20 in cash), no deposits and withdrawals of 40 give 100 + 300 + 20 + 0 − 40 = 380.
            return LerDecimal(dr, "fundo_inicial")
                + LerDecimal(dr, "vendas_dinheiro")
                + fiadoDinheiro
                + LerDecimal(dr, "suprimentos")
                - LerDecimal(dr, "sangrias");
        }

        // Registra a baixa da conta como uma saída operacional rastreável no caixa.
        private void RegistrarSaidaCaixa(
            int idCaixa,
            int idConta,
            decimal valor,
            string descricaoConta,
            string fornecedor,
            DadosBaixaConta dadosBaixa,
            MySqlTransaction transacao)
        {
            // A blank supplier adds nothing; otherwise " - name" is appended to the description.
            string fornecedorSql = string.IsNullOrWhiteSpace(fornecedor) ? "" : " - " + fornecedor.Trim();
            string detalhe = " | Forma: " + dadosBaixa.FormaPagamento +
                            " | Origem: " + dadosBaixa.OrigemRecurso;

            // The payment is stored as a Sangria with origem CONTA_PAGAR and the account id, so it
            // lowers the drawer balance that ObterSaldoDisponivelEmDinheiro computes and can be
            // traced back to the account.
            string sqlMov = @"
                INSERT INTO movimentacoes
                    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, origem, id_conta_pagar)
                VALUES
                    ('Sangria', @valor, 'PAGAMENTO CONTA', NOW(), @usuario, @idCaixa,
                     @descricao, 'CONTA_PAGAR', @idConta)";

            using MySqlCommand cmd = new MySqlCommand(sqlMov, con.con, transacao);
            cmd.Parameters.AddWithValue("@valor", valor);
            cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
            cmd.Parameters.AddWithValue("@idCaixa", idCaixa);
            cmd.Parameters.AddWithValue("@idConta", idConta);
            cmd.Parameters.AddWithValue("@descricao", $"Pagamento conta #{idConta}: {descricaoConta}{fornecedorSql}{detalhe}");
            cmd.ExecuteNonQuery();
        }

        // Converte valores nulos e decimais vindos do banco para um padrão seguro de cálculo.
        private static decimal LerDecimal(MySqlDataReader dr, string coluna)
        {
            // DBNull reads as 0; any other value goes through Convert.ToDecimal.
            object valor = dr[coluna];
            return valor == DBNull.Value ? 0 : Convert.ToDecimal(valor);
        }

        private static bool TryParseValor(string texto, out decimal valor)
        {
            // "R$" is removed first. The current culture, which formats the amount box, is tried
            // before pt-BR, so "1.234,56" still reads as 1234.56 when the current culture rejects it.
            string texto2 = texto.Replace("R$", "").Trim();
            return decimal.TryParse(texto2, NumberStyles.Currency, CultureInfo.CurrentCulture, out valor)
                   || decimal.TryParse(texto2, NumberStyles.Currency, CultureInfo.GetCultureInfo("pt-BR"), out valor);
        }

        /// <summary>
        /// Keyboard shortcuts for the window. Each key acts only while its button is enabled, so
        /// shortcuts follow the same state as the buttons, and an event already handled is left
        /// alone.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled) return;
            // With Alt held the real key comes in SystemKey, so it is read from there.
            var tecla = e.Key == Key.System ? e.SystemKey : e.Key;
            var modificadores = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);

            // Ctrl+L clears the search only when Control is the sole modifier; other combinations
            // with modifiers fall out at the next check and no function key fires.
            if (modificadores == ModifierKeys.Control && tecla == Key.L)
            {
                btnLimparBusca_Click(sender, e);
                e.Handled = true;
                return;
            }
            if (modificadores != ModifierKeys.None) return;

            if (tecla == Key.F2 && btnNovo.IsEnabled)
            {
                btnNovo_Click(sender, e);
                e.Handled = true;
            }
            else if (tecla == Key.F3 && btnSalvar.IsEnabled)
            {
                btnSalvar_Click(sender, e);
                e.Handled = true;
            }
            else if (tecla == Key.F4 && BtnEditar.IsEnabled)
            {
                BtnEditar_Click(sender, e);
                e.Handled = true;
            }
            else if (tecla == Key.F6 && btnPagar.IsEnabled)
            {
                btnPagar_Click(sender, e);
                e.Handled = true;
            }
            else if (tecla == Key.F7 && btnEstornar.IsEnabled)
            {
                btnEstornar_Click(sender, e);
                e.Handled = true;
            }
            else if (tecla == Key.Delete &&
                     !(Keyboard.FocusedElement is TextBox ||
                       Keyboard.FocusedElement is PasswordBox ||
                       Keyboard.FocusedElement is ComboBox) &&
                     btnExcluir.IsEnabled)
            {
                // Em campos de texto, Delete continua sendo usado para apagar caracteres.
                btnExcluir_Click(sender, e);
                e.Handled = true;
            }
            else if (tecla == Key.Escape && btnCancelar.IsEnabled)
            {
                btnCancelar_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts a new account: the form is reset, then the fields are enabled and only Save and
        /// Cancel are available. idSelecionado stays empty, so btnSalvar_Click inserts.
        /// </summary>
        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            EstadoInicial();

            editandoConta = false;
            BloquearCamposEdicao(true);
            // The grid is disabled so clicking a row cannot load another account over the one
            // being typed.
            gridContas.IsEnabled = false;

            btnNovo.IsEnabled = false;
            btnSalvar.IsEnabled = true;
            btnCancelar.IsEnabled = true;
            AplicarVisualBotoes();

            txtDescricao.Focus();


        }

        /// <summary>
        /// Same reset as Cancel.
        /// </summary>
        private void LimparCampos()
        {
            EstadoInicial();
        }

        /// <summary>
        /// Reformats the amount box on every change by treating all typed digits as cents, so each
        /// key shifts the value. For example, 1,23 followed by 4 has digits 1234 and becomes 12,34,
        /// and deleting the last digit of 12,34 gives 1,23.
        /// </summary>
        private void txtValor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!(sender is TextBox textBox)) return;

            // O valor aqui é formatado em reais (padrão brasileiro), 100 centavos = 1 real
            // Desliga o evento temporariamente para não entrar em loop infinito
            textBox.TextChanged -= txtValor_TextChanged;

            // Mantem apenas os numeros (remove R$, virgulas, etc que o usuario digite)
            string numeros = new string(textBox.Text.Where(char.IsDigit).ToArray());

            // With no digits left the box is cleared, and btnSalvar_Click then refuses the empty
            // value.
            if (string.IsNullOrEmpty(numeros))
            {
                textBox.Text = "";
            }
            else
            {
                // Converte para Decimal e divide por 100 (ex: 1050 vira 10,50)
                if (decimal.TryParse(numeros, out decimal valor))
                {
                    // A digit run too long for decimal makes TryParse fail, and the text is left
                    // as typed.
                    decimal valorReal = valor / 100;

                    // Formata com duas casas decimais (N2)
                    textBox.Text = valorReal.ToString("N2");
                }
            }

            // Empurra o cursor para o final do texto para o usuario poder continuar 
            textBox.Select(textBox.Text.Length, 0); 

            // Liga o evento de volta
            textBox.TextChanged += txtValor_TextChanged;
        }
    }
}
