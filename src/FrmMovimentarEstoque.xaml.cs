/*
 * A WPF window that moves one product's stock. It has four operations: entry, exit, a physical
 * inventory count, and tying existing balance to a lot and expiry date. On load it reads the
 * product's current balance. That balance drives the live preview as the operation and quantity
 * change. Confirmation validates the input and, for an exit whose reason is an expired product,
 * asks the user to pick an expired lot. It then writes everything through the stock services
 * inside one MySQL transaction. After the commit it sets the public result properties, logs the
 * change and closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmMovimentarEstoque : Window
    {
        /// <summary>
        /// Product key used in every query and service call. It is fixed for the window's lifetime.
        /// </summary>
        private readonly int    idProduto;
        /// <summary>
        /// Display name shown in the header and in the confirmation and success messages.
        /// </summary>
        private readonly string produto;
        /// <summary>
        /// Unit after NormalizarUnidade, so it is always upper case and never blank.
        /// FormatarQuantidade relies on this.
        /// </summary>
        private readonly string unidade;
        /// <summary>
        /// Balance as last read by CarregarSaldoAtual, rounded to 3 decimals. The preview and the
        /// confirmation text are computed from it. It is not re-read just before the transaction.
        /// </summary>
        private decimal saldoExibido;

        /// <summary>
        /// Set to true only after a successful commit, so whoever opened the window can tell that
        /// stock changed.
        /// </summary>
        public bool    MovimentacaoConcluida { get; private set; }
        /// <summary>
        /// Operation text for attaching a lot and expiry to stock that already exists without
        /// changing the total. Every comparison against it uses the upper-cased combo text from
        /// ObterOperacao.
        /// </summary>
        private const string IdentificarSaldo = "IDENTIFICAR SALDO SEM LOTE";
        /// <summary>
        /// When true, Window_Loaded preselects the last entry of the operation combo instead of the
        /// first.
        /// </summary>
        private readonly bool abrirIdentificacao;
        /// <summary>
        /// Balance reported by the stock service after the commit. It is meaningful only when
        /// MovimentacaoConcluida is true.
        /// </summary>
        public decimal EstoqueFinal   { get; private set; }

        public FrmMovimentarEstoque(int idProduto, string produto, string unidade,
            bool abrirIdentificacao = false)
        {
            InitializeComponent();
            this.idProduto = idProduto;
            // A blank product name falls back to "PRODUTO #" plus the id, e.g. id 42 becomes
            // "PRODUTO #42".
            this.produto   = string.IsNullOrWhiteSpace(produto) ? $"PRODUTO #{idProduto}" : produto.Trim();
            // A null or blank unit becomes "UN", which FormatarQuantidade shows without decimals.
            this.unidade   = NormalizarUnidade(unidade);
            this.abrirIdentificacao = abrirIdentificacao;
        }

        // ──────────────────────────────────────────────────────────────────
        // CARGA INICIAL
        // ──────────────────────────────────────────────────────────────────
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtProduto.Text = produto + "  •  Unidade: " + unidade;
            // Picks the initial operation. The index is the last one when abrirIdentificacao is
            // set, otherwise 0.
            cbOperacao.SelectedIndex = abrirIdentificacao ? cbOperacao.Items.Count - 1 : 0;
            // Loads the balance before focus moves to the quantity box, so the first preview has a
            // real base.
            CarregarSaldoAtual();
            txtQuantidade.Focus();
        }

        /// <summary>
        /// Reads the product's stock column, treating NULL as 0, and rounds it to 3 decimals. It
        /// then refreshes the balance label and the preview. A missing product row throws
        /// InvalidOperationException to the caller. The connection is closed in every case by the
        /// finally block.
        /// </summary>
        private void CarregarSaldoAtual()
        {
            Conexao conexao = new();

            try
            {
                conexao.AbrirConexao();

                using var cmd = new MySqlCommand(
                    "SELECT IFNULL(estoque, 0) FROM produtos WHERE id = @id",
                    conexao.con);
                cmd.Parameters.AddWithValue("@id", idProduto);

                object resultado = cmd.ExecuteScalar();

                // ExecuteScalar returns null when no row matches the id. This becomes an explicit
                // "product not found" error rather than a silent zero.
                if (resultado == null || resultado == DBNull.Value)
                    throw new InvalidOperationException("Produto não encontrado.");

                saldoExibido = Math.Round(Convert.ToDecimal(resultado), 3);
                txtSaldoAtual.Text = FormatarQuantidade(saldoExibido);
                AtualizarPrevisao();
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        // ──────────────────────────────────────────────────────────────────
        // OPERAÇÃO
        // ──────────────────────────────────────────────────────────────────
        private void cbOperacao_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Rebuilds the reason list, the lot fields and the quantity labels for the chosen
            // operation. It ends by selecting the first reason and refreshing the preview.
            string operacao = ObterOperacao();

            cbMotivo.Items.Clear();

            // The null checks guard against the handler running while XAML is still loading,
            // before these named controls exist.
            if (CamposLote != null)
                CamposLote.Visibility = operacao == "ENTRADA" || operacao == IdentificarSaldo ? Visibility.Visible : Visibility.Collapsed;
            if (LblLoteEntrada != null)
                LblLoteEntrada.Text = operacao == IdentificarSaldo ? "Lote" : "Lote (opcional)";

            if (operacao == "ENTRADA")
            {
                lblQuantidade.Text = "Quantidade que entrará:";
                txtAjudaQuantidade.Text =
                    "A quantidade será somada ao saldo disponível no momento da confirmação.";

                AdicionarMotivos("COMPRA / REPOSIÇÃO", "DEVOLUÇÃO AO ESTOQUE", "ACERTO DE ENTRADA", "OUTRO");
            }
            else if (operacao == "SAÍDA")
            {
                lblQuantidade.Text = "Quantidade que sairá:";
                txtAjudaQuantidade.Text =
                    "A quantidade será subtraída do saldo atual. Estoque negativo não será permitido.";

                AdicionarMotivos("PERDA / AVARIA", "PRODUTO VENCIDO", "USO INTERNO", "ACERTO DE SAÍDA", "OUTRO");
            }
            else if (operacao == IdentificarSaldo)
            {
                lblQuantidade.Text = "Quantidade que receberá o lote:";
                txtAjudaQuantidade.Text = "Informe o lote e a validade da embalagem. O estoque total permanece igual.";
                AdicionarMotivos("IDENTIFICAÇÃO DE SALDO EXISTENTE", "CONFERÊNCIA FÍSICA");
            }
            else
            {
                lblQuantidade.Text = "Quantidade física contada:";
                txtAjudaQuantidade.Text =
                    "Informe o total encontrado na contagem. O sistema registrará somente a diferença.";

                AdicionarMotivos("CONTAGEM FÍSICA", "BALANÇO DE ESTOQUE", "CORREÇÃO DE INVENTÁRIO", "OUTRO");
            }

            cbMotivo.SelectedIndex = 0;
            AtualizarPrevisao();
        }

        private void AdicionarMotivos(params string[] motivos)
        {
            foreach (string motivo in motivos)
                cbMotivo.Items.Add(motivo);
        }

        // ──────────────────────────────────────────────────────────────────
        // PREVISÃO
        // ──────────────────────────────────────────────────────────────────
        private void txtQuantidade_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            AtualizarPrevisao();
        }

        /// <summary>
        /// Recomputes the projected balance from saldoExibido and the typed quantity. Entry adds,
        /// exit subtracts, and inventory replaces. Any other operation, identification included,
        /// keeps the current balance. Example: balance 10 with an exit of 12 projects -2 and paints
        /// the label red; an entry of 2.5 projects 12.5 in green.
        /// </summary>
        private void AtualizarPrevisao()
        {
            // This returns early when called during XAML loading, before the result label is
            // created.
            if (txtSaldoResultante == null) return;

            decimal quantidade = LerQuantidade();
            string operacao    = ObterOperacao();

            decimal saldoPrevisto = operacao switch
            {
                "ENTRADA"     => saldoExibido + quantidade,
                "SAÍDA"       => saldoExibido - quantidade,
                "INVENTÁRIO"  => quantidade,
                _             => saldoExibido
            };

            txtSaldoResultante.Text = FormatarQuantidade(saldoPrevisto);

            txtSaldoResultante.Foreground = new System.Windows.Media.SolidColorBrush(
                saldoPrevisto < 0
                    ? System.Windows.Media.Color.FromRgb(220, 38, 38)
                    : System.Windows.Media.Color.FromRgb(19, 122, 85));
        }

        // ──────────────────────────────────────────────────────────────────
        // CONFIRMAÇÃO
        // ──────────────────────────────────────────────────────────────────
        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is validated or written unless the permission check passes.
            if (!PermissaoService.Exigir("produtos", "Movimentar estoque"))
                return;

            // Rounded to 3 decimals, the same scale used for the loaded balance.
            decimal quantidadeDigitada = Math.Round(LerQuantidade(), 3);
            string operacao            = ObterOperacao();
            string motivo              = cbMotivo.Text.Trim();
            string observacao          = txtObservacao.Text.Trim();

            // Zero is accepted only for inventory, since counting nothing is a valid count. Every
            // other operation needs a positive amount.
            if (quantidadeDigitada <= 0 && operacao != "INVENTÁRIO")
            {
                MensagemBox.Show("Informe uma quantidade maior que zero.",
                        "Movimentar Estoque",
                        MessageBoxButton.OK, MessageBoxImage.Warning);

                txtQuantidade.Focus();
                return;
            }

            // Only inventory can reach this check with a negative value, because all other
            // operations were already stopped by the zero-or-less test.
            if (quantidadeDigitada < 0)
            {
                MensagemBox.Show("A quantidade não pode ser negativa.",
                        "Movimentar Estoque",
                        MessageBoxButton.OK, MessageBoxImage.Warning);

                txtQuantidade.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(motivo))
            {
                MensagemBox.Show("Informe o motivo da movimentação.",
                        "Movimentar Estoque",
                        MessageBoxButton.OK, MessageBoxImage.Warning);

                cbMotivo.Focus();
                return;
            }


            EntradaCompraLote loteEntrada = null;
            // Lot data is collected for entry and identification only.
            if (operacao == "ENTRADA" || operacao == IdentificarSaldo)
            {
                string lote = TxtLoteEntrada.Text.Trim();
                DateTime? validade = DataValidadeEntrada.SelectedDate;
                // Identification always needs a lot. For entry the lot is optional, but typing
                // either a lot or any date text makes both mandatory. Date text that did not parse
                // leaves SelectedDate null, which triggers the same warning.
                if (operacao == IdentificarSaldo || lote.Length > 0 || !string.IsNullOrWhiteSpace(DataValidadeEntrada.Text))
                {
                    if (lote.Length == 0 || validade is null)
                    {
                        MensagemBox.Show("Preencha o lote e uma data de validade válida.", "Movimentar Estoque", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // When this branch is skipped, loteEntrada stays null and the entry is
                    // recorded without a lot.
                    loteEntrada = new EntradaCompraLote(null, "", "", quantidadeDigitada, null, lote, validade);
                }
            }

            BaixaLoteVenda baixaLote = null;
            // An expired-product exit is tied to one lot chosen by the user. A false result means
            // the user cancelled or no lot fits, so the confirmation stops.
            if (operacao == "SAÍDA" && motivo.Equals("PRODUTO VENCIDO", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (!SelecionarLoteVencido(quantidadeDigitada, out baixaLote))
                        return;
                }
                catch (Exception exLote)
                {
                    ErroTecnicoService.Registrar("FrmMovimentarEstoque.SelecionarLoteVencido", exLote);
                    MensagemBox.Show("Não foi possível consultar os lotes do produto.",
                        "Produto vencido", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The note is appended after a colon, e.g. reason "OUTRO" with note "caixa rasgada"
            // gives "OUTRO: caixa rasgada".
            string motivoCompleto = string.IsNullOrWhiteSpace(observacao)
                ? motivo
                : $"{motivo}: {observacao}";

            // Mirrors AtualizarPrevisao, but identification is matched explicitly and the fallback
            // means inventory, which sets the balance to the counted quantity.
            decimal saldoPrevisto = operacao switch
            {
                "ENTRADA"    => saldoExibido + quantidadeDigitada,
                "SAÍDA"      => saldoExibido - quantidadeDigitada,
                IdentificarSaldo => saldoExibido,
                _            => quantidadeDigitada
            };

            string rotuloQuantidade = operacao == "INVENTÁRIO"
                ? "Quantidade contada"
                : "Quantidade movimentada";

            string mensagemConfirmacao =
                $"Produto: {produto}\n" +
                $"Operação: {operacao}\n" +
                $"{rotuloQuantidade}: {FormatarQuantidade(quantidadeDigitada)}\n" +
                $"Motivo: {motivo}\n\n" +
                $"Saldo atual: {FormatarQuantidade(saldoExibido)}\n" +
                $"Saldo previsto: {FormatarQuantidade(saldoPrevisto)}\n\n" +
                "Confirma a movimentação?";

            // For identification the summary shows lot and expiry instead of a balance change,
            // since the total stays the same.
            if (operacao == IdentificarSaldo && loteEntrada != null)
            {
                mensagemConfirmacao =
                    $"Produto: {produto}\n" +
                    $"Quantidade a identificar: {FormatarQuantidade(quantidadeDigitada)}\n" +
                    $"Lote: {loteEntrada.Lote}\n" +
                    $"Validade: {loteEntrada.Validade:dd/MM/yyyy}\n\n" +
                    $"O saldo total permanece em {FormatarQuantidade(saldoExibido)}. Confirma?";
            }

            if (MensagemBox.Show(
                    mensagemConfirmacao,
                    "Confirmar movimentação de estoque",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            Conexao conexao = new();

            try
            {
                conexao.AbrirConexao();
                // This runs before the transaction is opened, so its work is not part of the
                // rollback below.
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                using MySqlTransaction transacao = conexao.con.BeginTransaction();
                // Marks the commit. If anything after the commit throws, such as the message box
                // or Close, the catch rethrows without rolling back an already committed
                // transaction.
                bool concluido = false;

                try
                {
                    EstoqueMovimentoResultado resultado;
                    // Unwraps the nullable expiry. For identification the lot checks above
                    // guarantee that loteEntrada and its date are set here.
                    if (operacao == IdentificarSaldo && loteEntrada?.Validade is { } validadeEntrada)
                    {
                        decimal saldoAntes = EstoqueLoteService.IdentificarSaldo(conexao.con, transacao, idProduto, quantidadeDigitada, loteEntrada.Lote, validadeEntrada, motivoCompleto);
                        // Before and after are both the balance the service returns, because
                        // identification only redistributes stock into a lot.
                        resultado = new EstoqueMovimentoResultado { EstoqueAnterior = saldoAntes, EstoqueAtual = saldoAntes };
                    }
                    else if (operacao == "INVENTÁRIO")
                    {
                        // The service gets the counted quantity and the balance the user saw on
                        // screen.
                        resultado = EstoqueMovimentoService.DefinirSaldoInventario(
                            conexao.con, transacao, idProduto, quantidadeDigitada, saldoExibido, motivoCompleto);
                    }
                    else
                    {
                        // Exit becomes a negative variation, e.g. 3 units out is -3. Negative
                        // stock is refused by the flag passed below.
                        decimal variacao = operacao == "ENTRADA"
                            ? quantidadeDigitada
                            : -quantidadeDigitada;

                        resultado = EstoqueMovimentoService.Movimentar(
                            conexao.con,
                            transacao,
                            idProduto,
                            variacao,
                            permitirEstoqueNegativo: false,
                            tipo:
                                operacao == "ENTRADA" ? "ENTRADA_MANUAL" : "SAIDA_MANUAL",
                            origem:
                                "MOVIMENTACAO_ESTOQUE",
                            observacao:
                                motivoCompleto,
                            compra: loteEntrada,
                            lotesVenda: baixaLote == null ? null : new[] { baixaLote });
                    }

                    transacao.Commit();
                    concluido = true;

                    MovimentacaoConcluida = true;
                    EstoqueFinal = resultado.EstoqueAtual;

                    // A logging failure is swallowed, so it cannot affect a movement that is
                    // already committed.
                    try
                    {
                        LogService.Registrar(
                            Sessao.NomeUsuario,
                            "MOVIMENTAR ESTOQUE",
                            $"{operacao} | Produto: {produto} | Antes: {resultado.EstoqueAnterior:N3} | " +
                            $"Depois: {resultado.EstoqueAtual:N3} | Motivo: {motivoCompleto}");
                    }
                    catch { }

                    // Non-negative variations get an explicit plus sign, e.g. 2.5 shows as
                    // "+2.500" and -3 as "-3.000".
                    string detalhe = resultado.Variacao >= 0
                        ? $"+{resultado.Variacao:N3}"
                        : resultado.Variacao.ToString("N3");

                    string mensagemSucesso =
                        $"Movimentação registrada com sucesso!\n\n" +
                        $"Saldo anterior: {FormatarQuantidade(resultado.EstoqueAnterior)}\n" +
                        $"Movimentação: {detalhe} {unidade}\n" +
                        $"Saldo atual: {FormatarQuantidade(resultado.EstoqueAtual)}";

                    if (operacao == IdentificarSaldo)
                    {
                        mensagemSucesso = $"{FormatarQuantidade(quantidadeDigitada)} vinculadas ao lote {loteEntrada?.Lote}.\nSaldo total: {FormatarQuantidade(resultado.EstoqueAtual)}.";
                    }

                    MensagemBox.Show(mensagemSucesso,
                            "Estoque Atualizado",
                            MessageBoxButton.OK, MessageBoxImage.Information);

                    Close();
                }
                catch
                {
                    // Rollback only happens while the transaction is still open. The exception
                    // then reaches the outer handler.
                    if (!concluido) transacao.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show(
                        "Não foi possível movimentar o estoque.\n\n" + ex.Message,
                        "Movimentar Estoque",
                        MessageBoxButton.OK, MessageBoxImage.Error);

                // After a failure the balance is reloaded so the screen reflects the database. A
                // second failure is only logged, so the original error message stays the one shown
                // to the user.
                try
                {
                    CarregarSaldoAtual();
                }
                catch (Exception exSaldo)
                {
                    ErroTecnicoService.Registrar("FrmMovimentarEstoque.CarregarSaldoAtual", exSaldo);
                }
                txtQuantidade.Focus();
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }
            // F12 confirms from anywhere. Enter confirms too, except while focus is inside the
            // observation box, where the key stays with that box.
            if (e.Key == System.Windows.Input.Key.F12 || (e.Key == System.Windows.Input.Key.Enter && !txtObservacao.IsKeyboardFocusWithin))
            {
                e.Handled = true;
                BtnConfirmar_Click(btnConfirmar, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Lists the product's lots that have a positive balance and either a lot number or an
        /// expiry date, ordered by expiry and then id. It offers only lots that are already expired
        /// and can cover the whole quantity alone. It returns true with no selection when the
        /// product has no such identified lots at all. It returns false when none qualifies or the
        /// user closes the picker.
        /// </summary>
        private bool SelecionarLoteVencido(decimal quantidade, out BaixaLoteVenda? baixa)
        {
            baixa = null;
            var lotes = new List<(long Id, string Descricao)>();
            bool temLotesVencidos = false;
            Conexao conexao = new();
            try {
            conexao.AbrirConexao();
            const string sql = """
SELECT id, COALESCE(NULLIF(TRIM(lote), ''), 'Sem número'), validade, saldo,
       COALESCE(validade < CURRENT_DATE(), 0)
FROM estoque_lotes
WHERE produto_id=@produto AND saldo>0 AND (NULLIF(TRIM(lote), '') IS NOT NULL OR validade IS NOT NULL)
ORDER BY validade, id
""";
            using var cmd = new MySqlCommand(sql, conexao.con);
            cmd.Parameters.AddWithValue("@produto", idProduto);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // This flag is set for every row returned, expired or not. It records only that
                // the product has identified lots.
                temLotesVencidos = true;
                decimal saldo = reader.GetDecimal(3);
                // Column 4 is 1 only when the expiry is before today; a NULL expiry gives 0. So
                // GetDateTime below never sees a NULL date. Example: exiting 5 units skips an
                // expired lot holding 4.
                if (reader.GetBoolean(4) && saldo >= quantidade)
                    lotes.Add((reader.GetInt64(0), $"{reader.GetString(1)} · {reader.GetDateTime(2):dd/MM/yyyy} · Saldo {FormatarQuantidade(saldo)}"));
            }
            }
            finally
            {
                conexao.con.Dispose();
            }
            if (!temLotesVencidos)
            {
                return true;
            }
            if (lotes.Count == 0)
            {
                MensagemBox.Show("Nenhum lote vencido tem saldo suficiente para essa saída. Confira a validade na embalagem e, se necessário, faça uma saída por lote.", "Produto vencido", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            var combo = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 8, 0, 12), MinHeight = 34 };
            foreach (var item in lotes) combo.Items.Add(item.Descricao);
            // The combo items are added in the same order as lotes, so SelectedIndex indexes lotes
            // directly.
            combo.SelectedIndex = 0;
            var confirmar = new System.Windows.Controls.Button{ Content = "Usar lote selecionado", IsDefault = true, MinHeight = 34 };
            var painel = new System.Windows.Controls.StackPanel{ Margin = new Thickness(18) };
            painel.Children.Add(new System.Windows.Controls.TextBlock{ Text = "Confira o lote na embalagem antes de confirmar a baixa.", TextWrapping = TextWrapping.Wrap });
            painel.Children.Add(combo); painel.Children.Add(confirmar);
            var janela = new Window{ Title = "Selecionar lote vencido", Owner = this, Content = painel, Width = 470, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Only this button sets a true DialogResult. Closing the window any other way returns
            // false.
            confirmar.Click += (_, _) => { janela.DialogResult = true; };
            if (janela.ShowDialog() != true) return false;
            baixa = new BaixaLoteVenda(lotes[combo.SelectedIndex].Id, quantidade);
            return true;
        }

        private void txtQuantidade_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Typed characters other than digits, comma and dot are discarded before they reach
            // the box.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9,.]+$");
        }

        /// <summary>
        /// Parses with the current culture and rounds to 3 decimals. Blank or unparseable text
        /// gives 0, which the preview shows as no change and confirmation rejects, except for
        /// inventory.
        /// </summary>
        private decimal LerQuantidade()
        {
            string texto = txtQuantidade?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(texto)) return 0;
            if (!decimal.TryParse(texto,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture,
                out decimal quantidade)) return 0;
            return Math.Round(quantidade, 3);
        }

        private string ObterOperacao()
        {
            // Returns the selected ComboBoxItem's content, trimmed and upper-cased, or an empty
            // string when there is no such item.
            return (cbOperacao?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()?.Trim().ToUpperInvariant()
                ?? string.Empty;
        }

        private string FormatarQuantidade(decimal quantidade)
        {
            // Fractional units show three decimals. Other units are truncated, not rounded, e.g.
            // 12.75 UN shows as "12 UN".
            return UnidadeFracionada(unidade)
                ? $"{quantidade:N3} {unidade}"
                : $"{decimal.Truncate(quantidade):N0} {unidade}";
        }

        private static bool UnidadeFracionada(string valor)
        {
            // The match is exact and case-sensitive, which works because the unit is already
            // upper-cased by NormalizarUnidade.
            return valor is "KG" or "LT" or "L" or "MT" or "M";
        }

        private static string NormalizarUnidade(string? valor)
        {
            return string.IsNullOrWhiteSpace(valor)
                ? "UN"
                : valor.Trim().ToUpperInvariant();
        }

    }
}
