/*
 * Lets the user match a product named in an invoice XML to a product already in the `produtos`
 * table, or choose to create a new one. The constructor pre-fills the search box from the invoice
 * code or name. Typing restarts a 300 ms debounce timer, while Enter, F5, the button and the
 * initial load search at once; all of them end in BuscarProdutos. The result is reported to the
 * caller only through the public properties, which hold their last values after the window closes.
 * A link confirmed with VincularSelecionado, F2 (new product), Escape and closing the window are
 * the ways the window ends.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmVincularProduto : Window
    {
        /// <summary>
        /// Opened and closed around each query in BuscarProdutos; the finally block closes it even
        /// when the query fails.
        /// </summary>
        private readonly Conexao con = new Conexao();
        /// <summary>
        /// Trimmed and never null, so VincularSelecionado can compare it without null checks; empty
        /// means the invoice had no code.
        /// </summary>
        private readonly string codigoProdutoXml;
        /// <summary>
        /// Debounce for typing: each keystroke restarts the 300 ms wait, so the search runs only
        /// once the user pauses.
        /// </summary>
        private readonly DispatcherTimer buscaAutomaticaTimer;

        // Propriedades para o XAML.cs da venda receber o que aconteceu
        public int IdSelecionado { get; private set; }
        /// <summary>
        /// The flags below are meaningful together: CriarNovo, IdSelecionado or Cancelou describe
        /// the outcome, and the two Atualizar flags are set only on a confirmed link.
        /// </summary>
        public bool CriarNovo { get; private set; }
        public bool AtualizarCodigoBarras { get; private set; }
        public bool AtualizarDescricao { get; private set; }
        /// <summary>
        /// Starts true so that closing the window any way other than a confirmed link or F2 reads
        /// as a cancel.
        /// </summary>
        public bool Cancelou { get; private set; } = true;

        /// <summary>
        /// When no code is given, only the first word of the name is searched. For example, "ARROZ
        /// TIPO 1 5KG" starts the search as "ARROZ".
        /// </summary>
        public FrmVincularProduto(string nomeProdutoXml, string codigoProdutoXml = "")
        {
            InitializeComponent();
            // Created after InitializeComponent, so a TextChanged raised during XAML setup finds
            // the timer still null; txtBusca_TextChanged returns early in that case.
            buscaAutomaticaTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            buscaAutomaticaTimer.Tick += BuscaAutomaticaTimer_Tick;
            this.codigoProdutoXml = codigoProdutoXml?.Trim() ?? "";

            lblNomeXml.Text = nomeProdutoXml.ToUpper();

            if (!string.IsNullOrWhiteSpace(this.codigoProdutoXml))
            {
                // Setting Text here fires TextChanged and starts the timer; Window_Loaded stops it
                // and searches right away instead.
                txtBusca.Text = this.codigoProdutoXml;
            }
            else
            {
                string[] palavras = nomeProdutoXml.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (palavras.Length > 0) txtBusca.Text = palavras[0];
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AplicarBotoesTemaPremium();

            // A busca imediata evita digitar marca na busca e cai em produto errado.
            buscaAutomaticaTimer.Stop();
            BuscarProdutos();

            // Selecting the pre-filled text lets the user overwrite it by simply typing.
            txtBusca.SelectAll();
            txtBusca.Focus();
        }

        private void AplicarBotoesTemaPremium()
        {
            if (!AppTemaService.TemaNeonAtivo()) return;

            ConfigurarBotaoPremium(btnBuscar, "#3B82F6");
            ConfigurarBotaoPremium(btnNovo, "#10B981");
            ConfigurarBotaoPremium(btnVincular, "#8B5CF6");
        }

        private static void ConfigurarBotaoPremium(Button botao, string cor)
        {
            botao.Background = AppTemaService.Brush(cor);
            botao.BorderBrush = AppTemaService.Brush(cor);
            // These settings apply only under the neon theme, with each button keeping its own
            // colour.
            botao.Foreground = System.Windows.Media.Brushes.White;
            botao.BorderThickness = new Thickness(1);
            botao.Opacity = 1;
            botao.HorizontalContentAlignment = HorizontalAlignment.Center;
            botao.VerticalContentAlignment = VerticalAlignment.Center;
            AppTemaService.AplicarEstadoAcesoBotao(botao);
        }

        private void btnBuscar_Click(object sender, RoutedEventArgs e)
        {
            buscaAutomaticaTimer.Stop();
            BuscarProdutos();
        }

        private void txtBusca_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (buscaAutomaticaTimer == null) return;

            buscaAutomaticaTimer.Stop();

            // Fewer than two non-blank characters clear the grid instead of searching. Only typing
            // is held to this limit; Enter, F5 and the button still search with a shorter term.
            if (txtBusca.Text.Trim().Length < 2)
            {
                gridProdutos.ItemsSource = null;
                return;
            }

            buscaAutomaticaTimer.Start();
        }

        private void BuscaAutomaticaTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the tick runs once per pause instead of repeating every 300 ms.
            buscaAutomaticaTimer.Stop();
            BuscarProdutos();
        }

        private void txtBusca_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                buscaAutomaticaTimer.Stop();
                BuscarProdutos();
            }
        }

        /// <summary>
        /// Preview runs before the focused control handles the key, so the shortcuts work from the
        /// search box and from the grid alike.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Cancelou = true;
                Close();
                return;
            }

            if (e.Key == Key.F2)
            {
                e.Handled = true;
                btnNovo_Click(btnNovo, new RoutedEventArgs());
                return;
            }

            if (e.Key == Key.F5)
            {
                e.Handled = true;
                BuscarProdutos();
                return;
            }

            if (e.Key == Key.F6)
            {
                e.Handled = true;
                VincularSelecionado();
                return;
            }

            // Down arrow moves from the search box into the grid, selecting the first row when
            // none is selected, so results can be picked by keyboard alone.
            if (e.Key == Key.Down && txtBusca.IsKeyboardFocusWithin && gridProdutos.Items.Count > 0)
            {
                e.Handled = true;
                gridProdutos.Focus();
                if (gridProdutos.SelectedIndex < 0) gridProdutos.SelectedIndex = 0;
                gridProdutos.ScrollIntoView(gridProdutos.SelectedItem);
            }
        }

        private void BuscarProdutos()
        {
            try
            {
                con.AbrirConexao();
                string busca = txtBusca.Text.Trim();

                // One term is matched against both columns. Rows are ranked exact barcode (0),
                // then partial barcode (1), then description-only matches (2), then
                // alphabetically, with at most 50 rows. An empty term becomes "%%" and matches any
                // non-null value.
                string sql = @"SELECT id, codigo_barras, descricao, unidade, estoque, preco_venda
                               FROM produtos
                               WHERE descricao LIKE @buscaLike
                                  OR codigo_barras LIKE @buscaLike
                                  OR codigo_barras = @buscaExata
                               ORDER BY
                                   CASE
                                       WHEN codigo_barras = @buscaExata THEN 0
                                       WHEN codigo_barras LIKE @buscaLike THEN 1
                                       ELSE 2
                                   END,
                                   descricao ASC
                               LIMIT 50";

                MySqlCommand cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@buscaLike", "%" + busca + "%");
                cmd.Parameters.AddWithValue("@buscaExata", busca);
                MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                // Added after Fill as a display-only column, so the grid shows quantities
                // formatted by unit while the raw estoque value stays in the row.
                dt.Columns.Add("estoque_formatado", typeof(string));

                foreach (DataRow linha in dt.Rows)
                {
                    // A NULL stock is shown as 0.
                    decimal quantidade = linha["estoque"] == DBNull.Value ? 0 : Convert.ToDecimal(linha["estoque"]);
                    string unidade = linha["unidade"]?.ToString() ?? "";
                    linha["estoque_formatado"] = FormatarQuantidadeEstoque(quantidade, unidade);
                }

                gridProdutos.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao buscar: " + ex.Message);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Fractional units get three decimals, so 2.5 KG shows as "2.500", while 12 UN shows as
        /// "12". The separators follow the current culture.
        /// </summary>
        private static string FormatarQuantidadeEstoque(decimal quantidade, string unidade)
        {
            return UnidadeFracionada(unidade)
                ? quantidade.ToString("N3")
                : quantidade.ToString("N0");
        }

        private static bool UnidadeFracionada(string unidade)
        {
            // Trimming and upper-casing make " kg" match; null and unknown units count as whole
            // units.
            string normalizada = (unidade ?? "").Trim().ToUpperInvariant();
            return normalizada is "KG" or "KILO" or "LT" or "L" or "MT" or "M";
        }

        private void btnNovo_Click(object sender, RoutedEventArgs e)
        {
            // Both update flags are cleared so values left from an earlier attempt cannot reach
            // the caller with a new-product result.
            CriarNovo = true;
            AtualizarCodigoBarras = false;
            AtualizarDescricao = false;
            Cancelou = false;
            this.Close();
        }

        private void btnVincular_Click(object sender, RoutedEventArgs e)
        {
            VincularSelecionado();
        }

        private void gridProdutos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            VincularSelecionado();
        }

        private void VincularSelecionado()
        {
            // With no row selected, the link is refused and the window stays open.
            if (gridProdutos.SelectedItem is DataRowView linhaSelecionada)
            {
                string codigoCadastro = linhaSelecionada["codigo_barras"]?.ToString()?.Trim() ?? string.Empty;
                string codigoXml = codigoProdutoXml.Trim();
                string descricaoCadastro = linhaSelecionada["descricao"]?.ToString()?.Trim() ?? string.Empty;
                string descricaoXml = lblNomeXml.Text.Trim();

                // Reset on every attempt, so a Yes given in an earlier cancelled attempt does not
                // carry over.
                AtualizarCodigoBarras = false;
                AtualizarDescricao = false;

                // The barcode is asked about only when the invoice has one and it differs from the
                // registry ignoring case. Yes sets the update flag, No keeps the registry code,
                // and Cancel aborts this attempt only.
                if (!string.IsNullOrWhiteSpace(codigoXml) &&
                    !string.Equals(codigoCadastro, codigoXml, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBoxResult respostaCodigo = MensagemBox.Show(
                        $"O produto selecionado possui um código de barras diferente do informado na nota.\n\n" +
                        $"Cadastro atual: {codigoCadastro}\n" +
                        $"Código da nota: {codigoXml}\n\n" +
                        $"SIM = atualizar o código e continuar o vínculo\n" +
                        $"NÃO = manter o código atual e continuar o vínculo\n" +
                        $"CANCELAR = voltar à lista sem vincular este produto",
                        "Como deseja continuar?",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (respostaCodigo == MessageBoxResult.Cancel)
                    {
                        CancelarTentativaVinculo();
                        return;
                    }

                    AtualizarCodigoBarras = respostaCodigo == MessageBoxResult.Yes;
                }

                // descricaoXml comes from the label, which the constructor upper-cased; the
                // case-insensitive comparison keeps that from counting as a difference.
                if (!string.IsNullOrWhiteSpace(descricaoXml) &&
                    !string.Equals(descricaoCadastro, descricaoXml, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBoxResult respostaDescricao = MensagemBox.Show(
                        $"O produto selecionado possui uma descrição diferente da informada na nota.\n\n" +
                        $"Cadastro atual: {descricaoCadastro}\n" +
                        $"Descrição da nota: {descricaoXml}\n\n" +
                        $"SIM = atualizar a descrição e continuar o vínculo\n" +
                        $"NÃO = manter a descrição atual e continuar o vínculo\n" +
                        $"CANCELAR = voltar à lista sem vincular este produto",
                        "Como deseja continuar?",
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Question);

                    if (respostaDescricao == MessageBoxResult.Cancel)
                    {
                        CancelarTentativaVinculo();
                        return;
                    }

                    AtualizarDescricao = respostaDescricao == MessageBoxResult.Yes;
                }

                // Reached only when no prompt was cancelled; the id is read before closing so the
                // caller finds it filled in.
                IdSelecionado = Convert.ToInt32(linhaSelecionada["id"]);
                CriarNovo = false;
                Cancelou = false;
                this.Close();
            }
            else
            {
                MensagemBox.Show("Selecione um produto na lista acima para vinculá-lo!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Leaves the window open so the user can pick another row. Cancelou goes back to true so
        /// that closing the window now still reads as cancelled.
        /// </summary>
        private void CancelarTentativaVinculo()
        {
            IdSelecionado = 0;
            CriarNovo = false;
            AtualizarCodigoBarras = false;
            AtualizarDescricao = false;
            Cancelou = true;
            gridProdutos.Focus();
        }
    }
}
