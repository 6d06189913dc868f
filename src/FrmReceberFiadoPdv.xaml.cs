/*
 * Runs a WPF window for receiving payment on fiado (store-credit) accounts at the PDV. On load it
 * checks a permission and an open cash register, then lists clients with a balance, filtered by
 * the search text. Picking a client loads that client's pending accounts, and each account is
 * hooked so that checking or unchecking it recomputes the selected total and the change. The
 * currency boxes treat every typed digit as cents and are reformatted in pt-BR, with the
 * formatandoValor flag stopping re-entry. Confirming validates the input, calls
 * RecebimentoFiadoService.Receber, opens the cash drawer for cash, then reloads the clients and
 * reselects the same one.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmReceberFiadoPdv : Window
    {
        /// <summary>
        /// All money text is shown and formatted with this culture, so "C2" gives values like "R$
        /// 1.234,56".
        /// </summary>
        private readonly CultureInfo cultura = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// A client selection replaces this collection rather than refilling it, so
        /// gridContas.ItemsSource must be reassigned whenever the instance changes.
        /// </summary>
        private ObservableCollection<FiadoContaPendente> contasPendentes = new ObservableCollection<FiadoContaPendente>();
        private FiadoClienteResumo clienteSelecionado;
        /// <summary>
        /// Re-entrancy guard, set while code writes a currency TextBox, so the nested TextChanged
        /// call to FormatarMoeda returns at once instead of reparsing its own output.
        /// </summary>
        private bool formatandoValor;

        public FrmReceberFiadoPdv()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The permission check runs first, and a denial closes the window before any database
            // access.
            if (!PermissaoService.Exigir("receber_fiado_pdv", "Receber fiado no PDV"))
            {
                Close();
                return;
            }

            // Receiving needs an open cash register for the current user, and this is checked only
            // once, at load.
            if (!CaixaAberto())
            {
                MensagemBox.Show("Abra o caixa antes de receber fiado.", "Caixa fechado", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
                return;
            }

            // Setting these raises TextChanged, which formats the value and recalculates the
            // change label.
            txtValorReceber.Text = "R$ 0,00";
            txtValorEntregue.Text = "R$ 0,00";
            CarregarClientes();
            txtBuscaCliente.Focus();
        }

        private bool CaixaAberto()
        {
            // Opens its own connection and always closes it in finally. Any exception counts as
            // "no open register", so the caller closes the window.
            var conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                // A positive register id means the user has an open cash register.
                return RecebimentoFiadoService.ObterIdCaixaAbertoUsuario(conexao.con) > 0;
            }
            catch (Exception ex)
            {
                MensagemBox.Show($"Nao foi possivel verificar o caixa aberto: {ex.Message}", "Caixa", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        private void CarregarClientes()
        {
            try
            {
                // Runs on every keystroke in the search box, passing the raw text to the service.
                gridClientes.ItemsSource = RecebimentoFiadoService.ListarClientesComSaldo(txtBuscaCliente.Text);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar clientes com fiado: " + ex.Message, "Fiado", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void txtBuscaCliente_TextChanged(object sender, TextChangedEventArgs e)
        {
            CarregarClientes();
        }

        private void gridClientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The "as" cast gives null when the selection is cleared, for example after the client
            // list is reloaded.
            clienteSelecionado = gridClientes.SelectedItem as FiadoClienteResumo;
            if (clienteSelecionado == null)
            {
                // On deselection the current collection is cleared in place, and gridContas stays
                // bound to it.
                contasPendentes.Clear();
                AtualizarResumoCliente();
                return;
            }

            try
            {
                // Each loaded account gets a PropertyChanged handler, so toggling Selecionada in
                // the grid updates the total and change without overwriting the amount already
                // typed.
                contasPendentes = RecebimentoFiadoService.ListarContasPendentes(clienteSelecionado.IdCliente, clienteSelecionado.Cliente);
                foreach (var conta in contasPendentes)
                {
                    conta.PropertyChanged += (_, __) => AtualizarTotalSelecionado();
                }

                // Rebinding is required because contasPendentes now refers to a new instance.
                gridContas.ItemsSource = contasPendentes;
                AtualizarResumoCliente();
                // A newly selected client starts with nothing checked and both amounts at zero.
                LimparValoresRecebimento();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao carregar contas do cliente: " + ex.Message, "Fiado", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AtualizarResumoCliente()
        {
            if (clienteSelecionado == null)
            {
                lblClienteSelecionado.Text = "Selecione um cliente";
                lblResumoCliente.Text = "Saldo: R$ 0,00";
                return;
            }

            lblClienteSelecionado.Text = clienteSelecionado.Cliente.ToUpperInvariant();
            // The last purchase date is appended only when the service supplies one.
            var complemento = clienteSelecionado.UltimaCompra.HasValue
                ? $" | Ultima compra: {clienteSelecionado.UltimaCompra.Value:dd/MM/yyyy}"
                : string.Empty;
            lblResumoCliente.Text = $"Saldo: {clienteSelecionado.SaldoDevedor.ToString("C2", cultura)}{complemento}";
        }

        /// <summary>
        /// Unchecking each account raises its PropertyChanged handler. The explicit recalculation
        /// at the end still runs when the list is empty.
        /// </summary>
        private void LimparValoresRecebimento()
        {
            foreach (var conta in contasPendentes)
            {
                conta.Selecionada = false;
            }

            // DefinirTextoMoeda sets the guard, so the TextChanged handler skips reformatting but
            // still recalculates the change.
            DefinirTextoMoeda(txtValorReceber, 0m);
            DefinirTextoMoeda(txtValorEntregue, 0m);
            AtualizarTotalSelecionado();
        }

        private void MarcarTodas_Click(object sender, RoutedEventArgs e)
        {
            foreach (var conta in contasPendentes)
            {
                conta.Selecionada = true;
            }
            // Passing true copies the full total into the amount to receive, and also into the
            // amount tendered when paying in cash.
            AtualizarTotalSelecionado(preencherValorReceber: true);
        }

        private void LimparSelecao_Click(object sender, RoutedEventArgs e)
        {
            LimparValoresRecebimento();
        }

        private void ImprimirCupom_Click(object sender, RoutedEventArgs e)
        {
            // The highlighted grid row takes precedence over the first checked account.
            var conta = ObterContaAtualParaAcao();
            if (conta == null)
            {
                MensagemBox.Show("Selecione uma compra do fiado para imprimir o cupom.", "Cupom de Fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only accounts tied to a PDV sale have a coupon, and an IdVenda of zero or below
            // means there is no sale.
            if (conta.IdVenda <= 0)
            {
                MensagemBox.Show("Esta conta nao esta vinculada a uma venda do PDV. So e possivel imprimir cupom de vendas registradas.", "Cupom de Fiado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var cupom = new FrmCupomDigital(conta.IdVenda) { Owner = this };
                cupom.ImprimirFisicoDireto();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao imprimir o cupom de fiado: " + ex.Message, "Falha na Impressao", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ContaSelecionada_Click(object sender, RoutedEventArgs e)
        {
            AtualizarTotalSelecionado(preencherValorReceber: true);
        }

        /// <summary>
        /// Sums SaldoDevedor over the checked accounts. For example, checking 50,00 and 25,50 shows
        /// R$ 75,50. With preencherValorReceber and Dinheiro, both fields become R$ 75,50 and the
        /// change is zero. Without it, amounts the user typed are kept.
        /// </summary>
        private void AtualizarTotalSelecionado(bool preencherValorReceber = false)
        {
            var total = contasPendentes.Where(c => c.Selecionada).Sum(c => c.SaldoDevedor);
            lblTotalSelecionado.Text = total.ToString("C2", cultura);
            if (preencherValorReceber)
            {
                DefinirTextoMoeda(txtValorReceber, total);
                if (ObterFormaPagamentoSelecionada() == "Dinheiro")
                {
                    DefinirTextoMoeda(txtValorEntregue, total);
                }
            }
            CalcularTroco();
        }

        private void cbFormaPagamento_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the window,
            // before txtValorEntregue is assigned.
            if (txtValorEntregue == null) return;

            var dinheiro = ObterFormaPagamentoSelecionada() == "Dinheiro";
            txtValorEntregue.IsEnabled = dinheiro;
            // For any method other than cash, the tendered box is disabled and zeroed, so no
            // change is shown. Switching back to cash with nothing tendered pre-fills it with the
            // amount to receive.
            if (!dinheiro)
            {
                DefinirTextoMoeda(txtValorEntregue, 0m);
            }
            else if (ExtrairMoeda(txtValorEntregue.Text) <= 0m)
            {
                DefinirTextoMoeda(txtValorEntregue, ExtrairMoeda(txtValorReceber.Text));
            }
            CalcularTroco();
        }

        private string ObterFormaPagamentoSelecionada()
        {
            // Falls back to "Dinheiro" when nothing is selected or the item is not a ComboBoxItem.
            // Callers compare against this exact text.
            return (cbFormaPagamento.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Dinheiro";
        }

        private void txtValorReceber_TextChanged(object sender, TextChangedEventArgs e)
        {
            FormatarMoeda(txtValorReceber);
            CalcularTroco();
        }

        private void txtValorEntregue_TextChanged(object sender, TextChangedEventArgs e)
        {
            FormatarMoeda(txtValorEntregue);
            CalcularTroco();
        }

        /// <summary>
        /// Digits are read as cents. Typing "0" after "R$ 0,05" gives "R$ 0,050", then digits
        /// "0050", then 0,50, shown as "R$ 0,50". The caret moves to the end so the next digit is
        /// appended there.
        /// </summary>
        private void FormatarMoeda(TextBox textBox)
        {
            if (formatandoValor) return;

            // Writing Text raises TextChanged again, and this flag makes that nested call return
            // immediately.
            formatandoValor = true;
            var valor = ExtrairMoeda(textBox.Text);
            textBox.Text = valor.ToString("C2", cultura);
            textBox.SelectionStart = textBox.Text.Length;
            formatandoValor = false;
        }

        private void DefinirTextoMoeda(TextBox textBox, decimal valor)
        {
            formatandoValor = true;
            textBox.Text = valor.ToString("C2", cultura);
            textBox.SelectionStart = textBox.Text.Length;
            formatandoValor = false;
        }

        /// <summary>
        /// Strips every non-digit, including separators and any minus sign, so the result is never
        /// negative. For example, "R$ 1.234,56" becomes "123456" and then 1234.56. Digit strings
        /// too long for decimal fail TryParse and give zero.
        /// </summary>
        private decimal ExtrairMoeda(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return 0m;
            var digitos = Regex.Replace(texto, "[^0-9]", "");
            if (!decimal.TryParse(digitos, out var centavos)) return 0m;
            return centavos / 100m;
        }

        /// <summary>
        /// Change appears only for cash when the tendered amount exceeds the amount received. For
        /// example, receiving 30,00 with 50,00 tendered gives R$ 20,00. Every other case gives
        /// zero.
        /// </summary>
        private void CalcularTroco()
        {
            var recebido = ExtrairMoeda(txtValorReceber.Text);
            var entregue = ExtrairMoeda(txtValorEntregue.Text);
            var troco = ObterFormaPagamentoSelecionada() == "Dinheiro" && entregue > recebido
                ? entregue - recebido
                : 0m;
            lblTroco.Text = $"Troco: {troco.ToString("C2", cultura)}";
        }

        /// <summary>
        /// The checks run in order (client, at least one checked account, positive amount, amount
        /// not above the selected balance, enough cash tendered), and each failure stops with a
        /// warning.
        /// </summary>
        private void Confirmar_Click(object sender, RoutedEventArgs e)
        {
            if (clienteSelecionado == null)
            {
                MensagemBox.Show("Selecione um cliente.", "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var idsSelecionados = contasPendentes.Where(c => c.Selecionada).Select(c => c.Id).ToArray();
            if (idsSelecionados.Length == 0)
            {
                MensagemBox.Show("Marque ao menos uma conta para receber.", "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var totalSelecionado = contasPendentes.Where(c => c.Selecionada).Sum(c => c.SaldoDevedor);
            var valorRecebido = ExtrairMoeda(txtValorReceber.Text);
            if (valorRecebido <= 0m)
            {
                MensagemBox.Show("Informe o valor recebido.", "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorReceber.Focus();
                return;
            }

            // The 0,009 tolerance allows exactly the selected total. With a total of 75,50, an
            // entry of 75,50 passes and 75,51 is rejected.
            if (valorRecebido > totalSelecionado + 0.009m)
            {
                MensagemBox.Show("O valor recebido nao pode ser maior que o saldo selecionado.", "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorReceber.Focus();
                return;
            }

            var formaPagamento = ObterFormaPagamentoSelecionada();
            var dinheiroEntregue = ExtrairMoeda(txtValorEntregue.Text);
            // Only cash requires the tendered amount to cover the amount received.
            if (formaPagamento == "Dinheiro" && dinheiroEntregue < valorRecebido)
            {
                MensagemBox.Show("O dinheiro entregue nao pode ser menor que o valor recebido.", "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorEntregue.Focus();
                return;
            }

            var resposta = MensagemBox.Show(
                $"Confirmar recebimento de {valorRecebido.ToString("C2", cultura)} de {clienteSelecionado.Cliente} via {formaPagamento}?",
                "Confirmar recebimento",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Nothing is saved unless the user answers Yes.
            if (resposta != MessageBoxResult.Yes) return;

            try
            {
                var resultado = RecebimentoFiadoService.Receber(idsSelecionados, clienteSelecionado.IdCliente, clienteSelecionado.Cliente, valorRecebido, formaPagamento);
                // The drawer opens only for cash with a non-zero tendered amount, and only after
                // Receber returns without an exception. A drawer failure is logged, not shown.
                if (FormaPagamentoUsaDinheiro(formaPagamento) && dinheiroEntregue > 0m)
                {
                    AbrirGavetaAposRecebimento(resultado);
                }

                MensagemBox.Show(
                    $"Recebimento confirmado!\n\nValor: {resultado.ValorRecebido.ToString("C2", cultura)}\nContas afetadas: {resultado.ContasAfetadas:N0}",
                    "Receber fiado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The id and name are copied first because reloading the client grid can clear its
                // selection, which sets clienteSelecionado to null.
                var clienteId = clienteSelecionado.IdCliente;
                var clienteNome = clienteSelecionado.Cliente;
                CarregarClientes();
                // Reselecting the client fires SelectionChanged, which reloads that client's
                // remaining accounts.
                ReposicionarCliente(clienteId, clienteNome);
            }
            catch (Exception ex)
            {
                // If Receber throws, the drawer is not opened and the lists are not reloaded.
                MensagemBox.Show("Erro ao receber fiado: " + ex.Message, "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool FormaPagamentoUsaDinheiro(string forma)
        {
            // Trims and ignores case, unlike the exact "Dinheiro" comparisons elsewhere in the
            // class.
            return string.Equals(forma?.Trim(), "Dinheiro", StringComparison.OrdinalIgnoreCase);
        }

        private void AbrirGavetaAposRecebimento(RecebimentoFiadoResultado resultado)
        {
            if (!ThermalPrintHelper.TentarAbrirGaveta(out var erro))
            {
                // The register id from the result is included in the log entry.
                LogService.Registrar(Sessao.NomeUsuario, "GAVETA", $"Falha ao abrir gaveta no recebimento de fiado PDV. Caixa #{resultado.IdCaixa}: {erro}");
            }
        }

        private void ReceberParcial_Click(object sender, RoutedEventArgs e)
        {
            // If nothing is checked, the highlighted row is checked and its balance becomes the
            // amount. Otherwise the current checks and typed amount are used as they are.
            SelecionarLinhaAtualSeNecessario();
            Confirmar_Click(sender, e);
        }

        private void ReceberTudo_Click(object sender, RoutedEventArgs e)
        {
            // Checks every account and fills the amount with the full total. The confirmation
            // dialog in Confirmar_Click still applies.
            if (clienteSelecionado == null)
            {
                MensagemBox.Show("Selecione um cliente.", "Receber fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            foreach (var conta in contasPendentes)
            {
                conta.Selecionada = true;
            }
            AtualizarTotalSelecionado(preencherValorReceber: true);
            Confirmar_Click(sender, e);
        }

        private void SelecionarLinhaAtualSeNecessario()
        {
            // Existing checks are left untouched when at least one account is already checked.
            if (contasPendentes.Any(c => c.Selecionada)) return;
            if (gridContas.SelectedItem is FiadoContaPendente conta)
            {
                conta.Selecionada = true;
                AtualizarTotalSelecionado(preencherValorReceber: true);
            }
        }

        private FiadoContaPendente ObterContaAtualParaAcao()
        {
            if (gridContas.SelectedItem is FiadoContaPendente conta)
            {
                return conta;
            }

            return contasPendentes.FirstOrDefault(c => c.Selecionada);
        }

        /// <summary>
        /// Matches by id when the id is positive, and otherwise by name ignoring case. Setting
        /// SelectedItem fires SelectionChanged, which reloads the accounts.
        /// </summary>
        private void ReposicionarCliente(int idCliente, string nomeCliente)
        {
            foreach (var item in gridClientes.Items)
            {
                if (item is FiadoClienteResumo cliente)
                {
                    bool mesmoCliente = idCliente > 0
                        ? cliente.IdCliente == idCliente
                        : string.Equals(cliente.Cliente, nomeCliente, StringComparison.OrdinalIgnoreCase);

                    if (mesmoCliente)
                    {
                        gridClientes.SelectedItem = cliente;
                        gridClientes.ScrollIntoView(cliente);
                        return;
                    }
                }
            }

            // When the client is not found in the reloaded list, the form resets to the no-client
            // state.
            clienteSelecionado = null;
            contasPendentes.Clear();
            // Rebinding keeps the grid on the current collection instance, which may be the one
            // loaded for the earlier client.
            gridContas.ItemsSource = contasPendentes;
            AtualizarResumoCliente();
            LimparValoresRecebimento();
        }

        private void Fechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Events already handled elsewhere, and keys pressed with any modifier, are ignored.
            if (e.Handled) return;
            if (Keyboard.Modifiers != ModifierKeys.None) return;

            // Keys reported as Key.System are resolved through SystemKey, so the shortcuts still
            // match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.F1:
                    txtBuscaCliente.Focus();
                    txtBuscaCliente.SelectAll();
                    e.Handled = true;
                    break;
                case Key.F2:
                    cbFormaPagamento.Focus();
                    // Opening the dropdown lets the payment method be chosen from the keyboard.
                    cbFormaPagamento.IsDropDownOpen = true;
                    e.Handled = true;
                    break;
                case Key.F3:
                    FocarCampoValor(txtValorReceber);
                    e.Handled = true;
                    break;
                case Key.F4:
                    FocarCampoValor(txtValorEntregue);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
            }
        }

        private static void FocarCampoValor(TextBox campo)
        {
            campo.Focus();
            campo.SelectAll();
        }
    }

    /// <summary>
    /// Holds one payment method and its amount, with init-only properties set only at construction.
    /// Forma defaults to an empty string.
    /// </summary>
    public sealed class PagamentoFiadoMultiploItem
    {
        public string Forma { get; init; } = string.Empty;
        public decimal Valor { get; init; }
    }
}
