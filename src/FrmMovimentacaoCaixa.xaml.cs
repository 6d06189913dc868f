/*
 * Code-behind for a WPF dialog that records a cash drawer "Suprimento" (money in) or "Sangria"
 * (money out) against an open till. Opening the window loads the active financial accounts. The
 * value box reformats every keystroke as a currency amount. Confirming runs one MySQL transaction:
 * it locks the till row, checks the cash balance for withdrawals, inserts the movement and, when a
 * withdrawal goes to a financial account, posts the transfer. Only after the commit does it log
 * the action, try to open the drawer and show the receipt. The connection in `con` is shared by
 * every database step and is opened and closed around each one.
 */
using System;
using System.Drawing;  // Necessário para a impressora
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmMovimentacaoCaixa : Window
    {
        /// <summary>
        /// Till chosen by the caller. It holds a value only when the caller passed a positive id;
        /// otherwise the movement goes to the logged user's own open till.
        /// </summary>
        private readonly int? idCaixaDestino;
        /// <summary>
        /// The owner's tooltip setting captured on load, so Window_Closed can put it back. It stays
        /// null when there is no owner, and then nothing is restored.
        /// </summary>
        private bool? tooltipsOwnerAtivosAntes;

        /// <summary>
        /// Parameterless form: no fixed till, and the type starts as the first combo entry.
        /// </summary>
        public FrmMovimentacaoCaixa()
            : this(null, null, null)
        {
        }

        /// <summary>
        /// Targets a specific till with the default type.
        /// </summary>
        public FrmMovimentacaoCaixa(int? idCaixaDestino, string descricaoCaixa)
            : this(idCaixaDestino, descricaoCaixa, null)
        {
        }

        // Construtor padrão (Troco) ou com parâmetros (Suprimento em um caixa específico)
        private Conexao con = new Conexao();
        /// <summary>
        /// Main constructor; the other two forward here.
        /// </summary>
        public FrmMovimentacaoCaixa(int? idCaixaDestino, string descricaoCaixa, string tipoInicial)
        {
            InitializeComponent();
            // A null, zero or negative id becomes null, because the lifted comparison `null > 0`
            // is false. Example: passing 0 makes the form fall back to the user's own open till.
            this.idCaixaDestino = idCaixaDestino > 0 ? idCaixaDestino : null;
            // Only "Sangria", in any letter case, selects index 1; any other value, null included,
            // selects index 0. Setting the index can raise cbTipo_SelectionChanged, which is why
            // that handler checks for null controls.
            cbTipo.SelectedIndex = string.Equals(tipoInicial, "Sangria", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

            if (this.idCaixaDestino.HasValue)
            {
                // Example: id 7 with a blank description shows "Destino: CAIXA 7"; a description "
                // loja " shows "Destino: LOJA".
                string descricao = string.IsNullOrWhiteSpace(descricaoCaixa)
                    ? $"CAIXA {this.idCaixaDestino.Value}"
                    : descricaoCaixa.Trim().ToUpper();

                lblCaixaDestino.Text = $"Destino: {descricao}";
                lblCaixaDestino.Visibility = Visibility.Visible;
            }
        }

        // Lógica para mudar a cor e o texto quando altera o ComboBox
        private void cbTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the controls,
            // before txtValor exists.
            if (txtValor == null) return; // Proteção contra renderização antes de inicializar componentes

            // Index 0 is treated as the money-in type and every other index as money-out. This has
            // to match how Salvar_Click maps the item text.
            if (cbTipo.SelectedIndex == 0)
            {
                // TROCO (Padrão: Verde)
                txtValor.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(5, 150, 105));
                // The withdrawal-destination panel applies only to Sangria, so it is hidden here
                // and shown in the else branch.
                if (pnlDestinoSangria != null)
                {
                    pnlDestinoSangria.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // SANGRIA (Alerta: Vermelho)
                txtValor.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(220, 38, 38));
                if (pnlDestinoSangria != null)
                {
                    pnlDestinoSangria.Visibility = Visibility.Visible;
                }
            }

            // Height depends on which panels are visible, so it is recomputed on every type
            // change.
            AjustarAlturaAoTipo();
        }

        private void cbDestinoSangria_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // These panels may not exist yet during initialization, just as in
            // cbTipo_SelectionChanged.
            if (pnlContaDestino == null || pnlUsoInterno == null) return;

            // Destination index 0 (send to a financial account) shows the account picker, and
            // index 3 (internal use) shows the free-text box. Indices 1 and 2 show neither. These
            // indices match the cases in ObterClassificacaoMovimentacao.
            pnlContaDestino.Visibility = cbDestinoSangria.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            pnlUsoInterno.Visibility = cbDestinoSangria.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AjustarAlturaAoTipo()
        {
            // Sangria deve ficar visivel sem rolagem em 1280x720.
            double alturaIdeal = cbTipo.SelectedIndex == 1 ? 690 : 510;
            // The window is capped 20 units below the work area. Example: with a 700-high work
            // area, a Sangria window gets min(690, 680) = 680.
            Height = Math.Min(alturaIdeal, SystemParameters.WorkArea.Height - 20);
        }

        /// <summary>
        /// The mask treats every typed digit as cents. Example: the text "12,34" plus a typed "5"
        /// becomes "12,345", is stripped to "12345", is parsed as 12345 and is shown as 123.45 in
        /// the current culture's N2 format.
        /// </summary>
        private void txtValor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Máscara de moeda: Formata automaticamente enquanto digita (ex: 1 -> 0,01  12 -> 0,12  123 -> 1,23)
            string textoLimpo = txtValor.Text.Replace(",", "").Replace(".", "").TrimStart('0');
            // Clearing the box, or typing only zeros, leaves nothing after TrimStart, so "0" is
            // used and the box shows 0.00.
            if (string.IsNullOrEmpty(textoLimpo)) textoLimpo = "0";

            // If parsing fails, the text is left as typed, and Salvar_Click rejects it later.
            if (double.TryParse(textoLimpo, out double valor))
            {
                // PROTEÇÃO CONTRA LOOP INFINITO: Desliga o evento, formata o texto, e religa o evento
                txtValor.TextChanged -= txtValor_TextChanged;
                // Assigning Text would raise TextChanged again, so the handler is detached around
                // the assignment.
                txtValor.Text = (valor / 100).ToString("N2");
                // The caret is moved to the end so the next digit is appended and shifts the cents
                // to the left.
                txtValor.CaretIndex = txtValor.Text.Length;
                txtValor.TextChanged += txtValor_TextChanged;
            }
        }

        /// <summary>
        /// Only typed text is filtered here. A composition that contains any non-digit is rejected
        /// as a whole.
        /// </summary>
        private void txtValor_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Impede que o usuário digite letras nesse campo
            e.Handled = !e.Text.All(char.IsDigit);
        }

        // Método nativo que roda assim que a janela abre na tela
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Steps on load: fill the account combo, size the window, suppress the owner's
            // tooltips while this window is on top, then defer focus.
            CarregarContasFinanceiras();
            AjustarAlturaAoTipo();
            if (Owner != null)
            {
                tooltipsOwnerAtivosAntes = ToolTipService.GetIsEnabled(Owner);
                ToolTipService.SetIsEnabled(Owner, false);
                // Removing the handler before adding it keeps a single Closed subscription if
                // Loaded fires more than once.
                Closed -= Window_Closed;
                Closed += Window_Closed;
            }

            // Focus is set at ContextIdle priority, after layout and other pending loaded work, so
            // it is not taken away by later initialization.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtValor.Focus();
                txtValor.CaretIndex = txtValor.Text?.Length ?? 0;
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// A failure is only logged. The combo is left without a selection, and a Sangria sent to a
        /// financial account is then refused at save.
        /// </summary>
        private void CarregarContasFinanceiras()
        {
            try
            {
                // The form-wide connection is opened for this query and closed in the finally
                // block whether or not the query succeeds.
                con.AbrirConexao();
                cbContaDestino.ItemsSource = ContaFinanceiraService.ListarAtivas(con.con);
                // The first account is preselected when there is at least one; otherwise -1 clears
                // the selection.
                cbContaDestino.SelectedIndex = cbContaDestino.Items.Count > 0 ? 0 : -1;
            }
            catch (Exception ex)
            {
                LogService.Registrar(Sessao.NomeUsuario, "FINANCEIRO", "Falha ao carregar contas financeiras: " + ex.Message);
            }
            finally { con.FecharConexao(); }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Restores only what Window_Loaded recorded. A window without an owner never changed
            // any tooltip setting.
            if (Owner != null && tooltipsOwnerAtivosAntes.HasValue)
            {
                ToolTipService.SetIsEnabled(Owner, tooltipsOwnerAtivosAntes.Value);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so reading
            // SystemKey lets Alt combinations still match.
            Key teclaReal = e.Key == Key.System ? e.SystemKey : e.Key;

            if (teclaReal == Key.F12 || teclaReal == Key.Enter)
            {
                ComboBox combo = Keyboard.FocusedElement as ComboBox;
                // While a combo's dropdown is open, Enter and F12 are left to the combo so it can
                // choose its item instead of confirming the form.
                if (combo != null && combo.IsDropDownOpen)
                {
                    return;
                }

                // The shortcut runs the same validation and save path as clicking the confirm
                // button.
                Salvar_Click(btnConfirmarMovimentacao, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (teclaReal == Key.Escape)
            {
                // No Esc, o botao de cancelar assume para disparar o DialogResult = false (o que evita o WPF dar erro de "Operacao invalida")
                Cancelar_Click(btnCancelarMovimentacao, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        // Método executado ao clicar no botão Confirmar ou apertar F12/Enter
        private void Salvar_Click(object sender, RoutedEventArgs e)
        {
            // The value is parsed from the N2-formatted text in the current culture. Zero,
            // negative or unparsable text stops here before any database work.
            if (!decimal.TryParse(txtValor.Text, out decimal valor) || valor <= 0)
            {
                MensagemBox.Show("Informe um valor numérico válido maior que zero!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string tipoFormatado = "";
            if (cbTipo.SelectedItem is ComboBoxItem item)
            {
                // Only the first space-separated word of the selected item's text is kept as the
                // type label.
                tipoFormatado = item.Content?.ToString()?.Split(' ')[0] ?? "";
            }

            if (string.IsNullOrEmpty(tipoFormatado))
            {
                MensagemBox.Show("Por favor, selecione o tipo de movimentação!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any label other than exactly "SUPRIMENTO" is stored as Sangria.
            string tipoBanco = tipoFormatado == "SUPRIMENTO" ? "Suprimento" : "Sangria";

            // Destination index 3 (internal use) requires a description, because that text is part
            // of the stored destination.
            if (tipoBanco == "Sangria" && cbDestinoSangria.SelectedIndex == 3 && string.IsNullOrWhiteSpace(txtUsoInterno.Text))
            {
                MensagemBox.Show("Informe qual será o uso interno da sangria.", "Uso da sangria", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtUsoInterno.Focus();
                return;
            }

            // Classified before the motive check. The values are used for the stored origin, the
            // description, the log and the receipt.
            var classificacao = ObterClassificacaoMovimentacao(tipoBanco);
            string origem = classificacao.origem;
            string destinoTexto = classificacao.destino;

            if (string.IsNullOrWhiteSpace(txtMotivo.Text))
            {
                MensagemBox.Show("Por favor, informe o motivo da movimentação!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtMotivo.Focus();
                return;
            }

            // These values are captured so the receipt can be shown after the transaction is
            // committed and disposed. The receipt time is the local clock at this point, while the
            // stored row uses the server's NOW().
            long idMovimentacao = 0;
            int idCaixaRecibo = 0;
            var dataHoraRecibo = DateTime.Now;
            try
            {
                con.AbrirConexao();

                // TRANSAÇÃO: Garante que a movimentação seja registrada com segurança
                using (MySqlTransaction transacao = con.con.BeginTransaction())
                {
                    try
                    {
                        // This query takes a FOR UPDATE lock on the till row for the rest of the
                        // transaction. A return of 0 means the user has already been warned, so
                        // the transaction is rolled back. The finally block below still closes the
                        // connection.
                        int idCaixa = ObterIdCaixaAbertoParaMovimentacao(transacao);
                        if (idCaixa == 0) { transacao.Rollback(); return; }
                        idCaixaRecibo = idCaixa;

                        if (tipoBanco == "Sangria")
                        {
                            // The balance is read inside the same locked transaction, so a
                            // concurrent withdrawal on this till cannot pass the check using the
                            // same balance.
                            decimal saldoConferencia = ObterSaldoDisponivelEmDinheiro(idCaixa, transacao);
                            // Example: with 310.00 in cash, a withdrawal of 350.00 is refused and
                            // nothing is written.
                            if (valor > saldoConferencia)
                            {
                                transacao.Rollback();
                                MensagemBox.Show(
                                    $"Sangria negada!\n\nDisponível em dinheiro na gaveta: {saldoConferencia:C2}\nValor informado: {valor:C2}",
                                    "Saldo insuficiente",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }
                        }

                        bool sangriaParaContaFinanceira = tipoBanco == "Sangria" && cbDestinoSangria.SelectedIndex == 0;
                        var contaDestinoSangria = cbContaDestino.SelectedItem as ContaFinanceiraService.ContaItem;
                        // A transfer to an account needs a selected account. This is checked after
                        // the balance check and before any insert.
                        if (sangriaParaContaFinanceira && contaDestinoSangria == null)
                        {
                            transacao.Rollback();
                            MensagemBox.Show(
                                "Cadastre e selecione a conta financeira que receberá o valor.",
                                "Conta de destino",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        // 1. REGISTRA A MOVIMENTAÇÃO NA TABELA PRINCIPAL
                        using (MySqlCommand cmd = new MySqlCommand("INSERT INTO movimentacoes (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, origem) VALUES (@tipo, @valor, @motivo, NOW(), @usuario, @id_caixa, @descricao, @origem)", con.con, transacao))
                        {
                            cmd.Parameters.AddWithValue("@tipo", tipoBanco);
                            cmd.Parameters.AddWithValue("@valor", valor);
                            cmd.Parameters.AddWithValue("@motivo", txtMotivo.Text.Trim().ToUpper()); // Salva limpo em CAIXA ALTA
                            cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                            cmd.Parameters.AddWithValue("@id_caixa", idCaixa);
                            cmd.Parameters.AddWithValue("@origem", origem);
                            cmd.Parameters.AddWithValue("@descricao", tipoBanco == "Sangria"
                                ? $"Sangria de R$ {valor:N2} - Destino: {destinoTexto} - Motivo: {txtMotivo.Text.Trim()}"
                                : $"Suprimento de R$ {valor:N2} - Motivo: {txtMotivo.Text.Trim()}");

                            cmd.ExecuteNonQuery();
                            // The new row's id becomes the number printed on the receipt.
                            idMovimentacao = cmd.LastInsertedId;
                        }

                        if (sangriaParaContaFinanceira && contaDestinoSangria != null)
                        {
                            string formaTransferencia = (cbFormaTransferencia.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "DINHEIRO";
                            // The transfer runs on the same connection and transaction, so the
                            // movement and the account credit commit together or are both rolled
                            // back. With no payment form selected, "DINHEIRO" is used.
                            ContaFinanceiraService.TransferirDoCaixa(
                                con.con, transacao, contaDestinoSangria.Id, valor, formaTransferencia,
                                "Retirada do caixa para " + contaDestinoSangria.Nome + ": " + txtMotivo.Text.Trim(), idCaixa);
                        }

                        transacao.Commit();
                    }
                    catch
                    {
                        // Any failure inside the transaction undoes both writes. The exception is
                        // then rethrown so the outer handler can report it.
                        transacao.Rollback(); // Desfaz tudo se der erro
                        throw;
                    }
                }

                // REGISTRO NO LOG DO SISTEMA
                string usuarioLog = Sessao.NomeUsuario;
                string acaoLog = tipoBanco.ToUpper();
                string detalheLog = $"Valor: R$ {valor:N2} | Destino: {destinoTexto} | Motivo: {txtMotivo.Text.Trim().ToUpper()}";
                // Logging, opening the drawer and showing the receipt all happen after the commit,
                // so they run only for a movement that was saved.
                LogService.Registrar(usuarioLog, acaoLog, detalheLog);

                AbrirGavetaAposMovimentacao(tipoBanco);
                AbrirVisualizacaoComprovante(idMovimentacao, idCaixaRecibo, dataHoraRecibo, tipoBanco, valor, destinoTexto, txtMotivo.Text.Trim().ToUpperInvariant());

                MensagemBox.Show($"{tipoBanco} realizado com sucesso!", "Sucesso", MessageBoxButton.OK, MessageBoxImage.None);
                // A true result tells the calling window that the movement was recorded.
                FecharComResultado(true);
            }
            catch (Exception ex)
            {
                MensagemBox.Show($"Erro ao salvar movimentação: {ex.Message}", "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// The argument is the stored type ("Suprimento" or "Sangria"), not the combo label. It
        /// returns the origin code saved on the row and the human-readable destination. Any
        /// non-Sangria value counts as money in.
        /// </summary>
        private (string origem, string destino) ObterClassificacaoMovimentacao(string tipoFormatado)
        {
            if (tipoFormatado != "Sangria")
                return ("MOVIMENTACAO_CAIXA", "Entrada de troco");

            switch (cbDestinoSangria.SelectedIndex)
            {
                case 1:
                    return ("SANGRIA_DESPESA", "Pagar despesa");
                case 2:
                    return ("SANGRIA_RETIRADA_PROPRIETARIO", "Retirada do proprietário");
                case 3:
                    return ("SANGRIA_USO_INTERNO", "Uso interno: " + txtUsoInterno.Text.Trim());
                // Index 0 (financial account) and an unselected combo (-1) both fall into this
                // case.
                default:
                    return ("SANGRIA_GUARDA", "Guardar / cofre / banco");
            }
        }

        /// <summary>
        /// Opens the receipt as a modal child. Failures here are logged and reported as a warning
        /// that says the movement was still saved, because the transaction is already committed
        /// when this runs.
        /// </summary>
        private void AbrirVisualizacaoComprovante(long idMovimentacao, int idCaixa, DateTime dataHora, string tipo, decimal valor, string destino, string motivo)
        {
            try
            {
                var janela = new FrmComprovanteMovimentacao(
                    idMovimentacao, idCaixa, dataHora, tipo, valor, destino, motivo, Sessao.NomeUsuario)
                {
                    Owner = this
                };
                janela.ShowDialog();
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmMovimentacaoCaixa.VisualizarComprovante", ex);
                MensagemBox.Show(
                    "A " + tipo.ToLowerInvariant() + " foi gravada com sucesso, mas o comprovante não pôde ser exibido.\n\nDetalhe: " + ex.Message,
                    "Comprovante",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Entry point for drawing the receipt on a print page. It picks compact or normal layout
        /// from the printer setting and substitutes "NAO IDENTIFICADO" for a blank user. It returns
        /// the layout routine's result.
        /// </summary>
        internal static int DesenharComprovanteMovimentacao(
            Graphics g,
            long idMovimentacao,
            int idCaixa,
            DateTime dataHora,
            string tipo,
            decimal valor,
            string destino,
            string motivo,
            string usuarioResponsavel,
            string empresa,
            string cnpj)
        {
            return CupomDanfeLayout.DrawMovimentacaoCaixa(
                g,
                ThermalPrintHelper.IsCompactReceipt(),
                empresa,
                cnpj,
                tipo,
                idMovimentacao,
                idCaixa,
                dataHora,
                valor,
                destino,
                motivo,
                string.IsNullOrWhiteSpace(usuarioResponsavel) ? "NAO IDENTIFICADO" : usuarioResponsavel);
        }

        /// <summary>
        /// Draws the receipt by moving a vertical cursor `y` down the page and returns the final
        /// cursor position plus one bold line, which is the height used. The text arguments
        /// `empresa`, `cnpj`, `tipo`, `destino` and `motivo` must not be null, because their string
        /// methods are called directly.
        /// </summary>
        private static int DesenharComprovanteMovimentacaoLegado(
            Graphics g,
            long idMovimentacao,
            int idCaixa,
            DateTime dataHora,
            string tipo,
            decimal valor,
            string destino,
            string motivo,
            string usuarioResponsavel,
            string empresa,
            string cnpj)
        {
            // Compact mode uses narrower margins, smaller fonts and tighter line heights. Every
            // spacing choice below branches on this flag.
            bool compact = ThermalPrintHelper.IsCompactReceipt();
            // The drawable width comes from the graphics clip and is never less than 1, so the
            // later width arithmetic always starts from a positive page width.
            int pageWidth = Math.Max(1, (int)Math.Round(g.VisibleClipBounds.Width));
            int marginLeft = compact ? 2 : 15;
            int width = pageWidth - (marginLeft * 2);
            int lineH = compact ? 14 : 18;
            int lineH2 = compact ? 14 : 18;
            int lineHBold = compact ? 14 : 18;
            int lineHValue = compact ? 18 : 24;
            int valueLabelWidth = compact ? 65 : 100;
            int y = compact ? 5 : 10;

            using var fEmp = new Font("Arial", compact ? 6.2f : 8.5f, System.Drawing.FontStyle.Bold);
            using var fValor = new Font("Arial", compact ? 6.6f : 10.5f, System.Drawing.FontStyle.Bold);
            using var fBold = new Font("Consolas", compact ? 6.2f : 8.5f, System.Drawing.FontStyle.Bold);
            using var fSmall = new Font("Arial", compact ? 6.2f : 8f, System.Drawing.FontStyle.Bold);

            // The centered-text helper returns the next y as a float. Rounding it up keeps the
            // following line from overlapping the previous one.
            float centerY = ThermalPrintHelper.DrawCenteredText(g, empresa.ToUpperInvariant(), fEmp, y, pageWidth, lineH2);
            y = (int)Math.Ceiling(centerY);
            // Example: "12.345" is printed as "CNPJ: 12.345". A value that already starts with
            // "cnpj", in any letter case, is printed unchanged.
            string cnpjText = cnpj.StartsWith("CNPJ", StringComparison.OrdinalIgnoreCase)
                ? cnpj
                : "CNPJ: " + cnpj;
            float cnpjY = ThermalPrintHelper.DrawCenteredText(g, cnpjText.ToUpperInvariant(), fBold, y, pageWidth, lineH);
            y = (int)Math.Ceiling(cnpjY);
            y += compact ? 2 : 5;

            ThermalPrintHelper.DrawSeparator(g, fBold, marginLeft, y, width);
            y += lineHBold;
            float compTitleY = ThermalPrintHelper.DrawCenteredText(g, $"COMPROVANTE DE {tipo.ToUpperInvariant()}", fEmp, y, pageWidth, lineH2);
            y = (int)Math.Ceiling(compTitleY);
            float docNotFiscalY = ThermalPrintHelper.DrawCenteredText(g, "DOCUMENTO NAO FISCAL", fBold, y, pageWidth, lineH);
            y = (int)Math.Ceiling(docNotFiscalY);
            y += compact ? 2 : 4;
            ThermalPrintHelper.DrawSeparator(g, fBold, marginLeft, y, width);
            y += lineHBold;

            g.DrawString($"NUMERO: {idMovimentacao}", fBold, Brushes.Black, marginLeft, y);
            y += lineH;
            g.DrawString($"CAIXA: {idCaixa}", fBold, Brushes.Black, marginLeft, y);
            y += lineH;
            g.DrawString($"DATA/HORA: {dataHora:dd/MM/yyyy HH:mm:ss}", fBold, Brushes.Black, marginLeft, y);
            y += lineH + (compact ? 2 : 4);
            ThermalPrintHelper.DrawSeparator(g, fBold, marginLeft, y, width);
            y += lineHBold;
            // The amount uses its own larger font and taller line height. It is aligned using
            // `valueLabelWidth`, and the returned y continues the layout.
            float valorY = ThermalPrintHelper.DrawValueLine(
                g,
                "VALOR",
                valor.ToString("C2"),
                fValor,
                marginLeft,
                width,
                y,
                lineHValue,
                valueLabelWidth,
                true);
            y = (int)Math.Ceiling(valorY);
            y += compact ? 3 : 6;
            ThermalPrintHelper.DrawSeparator(g, fBold, marginLeft, y, width);
            y += lineHBold;

            // Destination, motive and user are wrapped to the printable width, and each wrapped
            // line advances y by one line height.
            foreach (var line in ThermalPrintHelper.WrapText(g, "DESTINO: " + destino.ToUpperInvariant(), fBold, width))
            {
                g.DrawString(line, fBold, Brushes.Black, marginLeft, y);
                y += lineH;
            }

            foreach (var line in ThermalPrintHelper.WrapText(g, "MOTIVO: " + motivo.ToUpperInvariant(), fBold, width))
            {
                g.DrawString(line, fBold, Brushes.Black, marginLeft, y);
                y += lineH;
            }

            y += compact ? 3 : 6;
            ThermalPrintHelper.DrawSeparator(g, fBold, marginLeft, y, width);
            y += lineHBold;
            string usuarioTexto = string.IsNullOrWhiteSpace(usuarioResponsavel) ? "NAO IDENTIFICADO" : usuarioResponsavel;
            foreach (var line in ThermalPrintHelper.WrapText(g, "USUARIO RESPONSAVEL: " + usuarioTexto.ToUpperInvariant(), fSmall, width))
            {
                g.DrawString(line, fSmall, Brushes.Black, marginLeft, y);
                y += lineH;
            }

            // A blank gap is left above the signature line, which is inset from both margins by
            // `signatureMargin`.
            y += compact ? 28 : 36;
            int signatureMargin = compact ? 35 : 55;
            g.DrawLine(Pens.Black, marginLeft + signatureMargin, y, pageWidth - marginLeft - signatureMargin, y);
            y += compact ? 5 : 7;
            float assinaturaY = ThermalPrintHelper.DrawCenteredText(g, "ASSINATURA", fBold, y, pageWidth, lineH);
            y = (int)Math.Ceiling(assinaturaY);
            return y + lineHBold;
        }

        private void AbrirGavetaAposMovimentacao(string tipoMovimentacao)
        {
            // Opening the drawer is best-effort. A failure is written to the log and never blocks
            // the already-saved movement.
            if (ThermalPrintHelper.TentarAbrirGaveta(out string erro))
                return;

            LogService.Registrar(Sessao.NomeUsuario, "GAVETA", "Falha ao abrir gaveta apos " + tipoMovimentacao.ToLowerInvariant() + ": " + erro);
        }

        private int ObterIdCaixaAbertoParaMovimentacao(MySqlTransaction transacao)
        {
            // With a caller-chosen till, that exact till must still be open. The FOR UPDATE lock
            // keeps it locked until the transaction ends.
            if (idCaixaDestino.HasValue)
            {
                using MySqlCommand cmdCaixaDestino = new MySqlCommand(
                    "SELECT id FROM caixa WHERE id = @id AND status = 'Aberto' LIMIT 1 FOR UPDATE",
                    con.con,
                    transacao);
                cmdCaixaDestino.Parameters.AddWithValue("@id", idCaixaDestino.Value);
                object resultadoDestino = cmdCaixaDestino.ExecuteScalar();
                if (resultadoDestino != null)
                    return Convert.ToInt32(resultadoDestino);

                // Returning 0 tells Salvar_Click to roll back. The warning is shown here so the
                // caller only needs to test for zero.
                MensagemBox.Show("O caixa selecionado não está mais aberto para receber movimentações.", "Caixa indisponível", MessageBoxButton.OK, MessageBoxImage.Warning);
                return 0;
            }

            using MySqlCommand cmdCaixa = new MySqlCommand("SELECT id FROM caixa WHERE status = 'Aberto' AND usuario_id = @idUsuario ORDER BY id DESC LIMIT 1 FOR UPDATE", con.con, transacao);
            // Without a chosen till, the logged user's most recent open till (the highest id) is
            // used.
            cmdCaixa.Parameters.AddWithValue("@idUsuario", Sessao.IdUsuario);

            object resultadoCaixa = cmdCaixa.ExecuteScalar();
            if (resultadoCaixa != null)
                return Convert.ToInt32(resultadoCaixa);

            MensagemBox.Show("Não há nenhum caixa aberto para o usuário logado no momento para fazer movimentação!", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            return 0;
        }

        private decimal ObterSaldoDisponivelEmDinheiro(int idCaixa, MySqlTransaction transacao)
        {
            // Cash balance = opening float + cash sales net of change (excluding credit sales and
            // cancelled sales) + cash received on deliveries and customer-credit cancellations +
            // credit repayments not made by Pix or card + money in − all withdrawals.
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
            // If the till is no longer open, no row is returned and the balance is 0, so any
            // positive withdrawal is refused.
            if (!dr.Read())
                return 0;

            decimal fundoInicial = LerDecimal(dr, "fundo_inicial");
            decimal vendasDinheiro = LerDecimal(dr, "vendas_dinheiro");
            decimal recebidoFiado = LerDecimal(dr, "fiado_total_recebido");
            decimal fiadoPix = LerDecimal(dr, "fiado_pix");
            decimal fiadoCartao = LerDecimal(dr, "fiado_cartao");
            // Example: 80 repaid on credit, with 30 by Pix and 20 by card, gives 30 in cash. A row
            // matching both the Pix and card patterns is subtracted twice, so the result is
            // clamped at zero.
            decimal fiadoDinheiro = recebidoFiado - fiadoPix - fiadoCartao;
            if (fiadoDinheiro < 0) fiadoDinheiro = 0;
            decimal suprimentos = LerDecimal(dr, "suprimentos");
            decimal sangrias = LerDecimal(dr, "sangrias");
            // Example: 100 float + 250 sales + 30 credit repayments + 50 money in − 120
            // withdrawals = 310.
            return fundoInicial + vendasDinheiro + fiadoDinheiro + suprimentos - sangrias;
        }

        private static decimal LerDecimal(MySqlDataReader dr, string coluna)
        {
            object valor = dr[coluna];
            // A NULL column reads as 0, so a missing column value adds nothing to the balance.
            return valor != DBNull.Value ? Convert.ToDecimal(valor) : 0;
        }

        private void FecharComResultado(bool resultado)
        {
            try
            {
                // Setting DialogResult throws InvalidOperationException when the window was not
                // opened with ShowDialog, and in that case the window is simply closed.
                DialogResult = resultado;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            // Both the button and the Esc key come here, so closing always needs a Yes answer.
            // Answering No keeps the form open with its data.
            var resultado = MensagemBox.Show("Deseja realmente cancelar? Os dados não salvos serão perdidos.", "Confirmação", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (resultado == MessageBoxResult.Yes)
            {
                FecharComResultado(false);
            }
        }
    }
}
