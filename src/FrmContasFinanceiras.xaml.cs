/*
 * Shows the active financial accounts with their combined balance and, for the selected account, a
 * dated statement of movements with opening balance, inflows, outflows and closing balance.
 * Carregar fills the accounts grid and restores the selection, and a change of selection drives
 * CarregarExtrato and the enabled state of the action buttons. The actions create an account, post
 * a balance adjustment, transfer between two accounts or reverse a movement, and each successful
 * write ends by calling Carregar so totals and statement are redrawn. In the statement and the
 * transfer check, balances are computed as saldo_inicial plus signed movements.
 */
using MySqlConnector;
using System;
using System.Data;
using System.Windows;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmContasFinanceiras : Window
    {
        /// <summary>
        /// Shared by all database work in the window. Each method opens it and closes it in
        /// finally, so no connection stays open between actions or while a dialog waits for the
        /// user.
        /// </summary>
        private readonly Conexao con = new Conexao();

        public FrmContasFinanceiras()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Default window is the last 30 days up to today, the same range CarregarExtrato falls
            // back to when a date picker is cleared.
            dtInicio.SelectedDate = DateTime.Today.AddDays(-30);
            dtFim.SelectedDate = DateTime.Today;
            // Runs before any account is loaded, so adjustment, transfer and reversal start
            // disabled.
            AtualizarEstadoAcoes();
            Carregar();
        }

        private void Atualizar_Click(object sender, RoutedEventArgs e) => Carregar();

        private void Carregar()
        {
            try
            {
                // Remembers the selected account by Id, since the reload replaces every item in
                // the grid.
                int contaSelecionada = (gridContas.SelectedItem as ContaFinanceiraService.ContaItem)?.Id ?? 0;
                con.AbrirConexao();
                var contas = ContaFinanceiraService.ListarAtivas(con.con);
                gridContas.ItemsSource = contas;
                decimal total = 0;
                // The header total is the sum of the Saldo of every listed account, shown in the
                // current culture's currency format.
                foreach (var c in contas) total += c.Saldo;
                lblTotal.Text = total.ToString("C2");
                pnlContasVazio.Visibility = contas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (contas.Count > 0)
                {
                    // If the previously selected Id is still listed it is reselected, otherwise
                    // the first account is chosen. For example, after account 7 is deactivated
                    // elsewhere, the reload selects contas[0].
                    gridContas.SelectedItem = contas.Find(c => c.Id == contaSelecionada) ?? contas[0];
                }
                else
                {
                    // With no accounts there is no selection to trigger CarregarExtrato, so the
                    // statement area is cleared here instead.
                    gridMovimentos.ItemsSource = null;
                    lblExtrato.Text = "Extrato";
                    LimparResumo();
                    pnlExtratoVazio.Visibility = Visibility.Visible;
                }
                AtualizarEstadoAcoes();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Não foi possível carregar as contas: " + ex.Message, "Financeiro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { con.FecharConexao(); }
        }

        private void gridContas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AtualizarEstadoAcoes();
            CarregarExtrato();
        }

        private void gridMovimentos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => AtualizarEstadoAcoes();

        /// <summary>
        /// Enables adjustment only with an account selected, and transfer only if the grid also
        /// holds at least two accounts to move money between. Reversal needs a selected movement
        /// whose status is not ESTORNADO, compared without regard to case. The null-conditional
        /// checks let it run even when a control field is not yet assigned.
        /// </summary>
        private void AtualizarEstadoAcoes()
        {
            bool temConta = gridContas?.SelectedItem is ContaFinanceiraService.ContaItem;
            if (btnAjuste != null) btnAjuste.IsEnabled = temConta;
            if (btnTransferir != null) btnTransferir.IsEnabled = temConta && (gridContas?.Items.Count ?? 0) > 1;
            if (btnEstornar != null)
            {
                var row = gridMovimentos?.SelectedItem as DataRowView;
                btnEstornar.IsEnabled = row != null && !string.Equals(row["status"]?.ToString(), "ESTORNADO", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void LimparResumo()
        {
            lblSaldoAnterior.Text = 0m.ToString("C2");
            lblEntradas.Text = 0m.ToString("C2");
            lblSaidas.Text = 0m.ToString("C2");
            lblSaldoFinal.Text = 0m.ToString("C2");
        }

        private void CarregarExtrato()
        {
            // Without a selected account the statement is emptied and the summary reset to zero.
            var conta = gridContas.SelectedItem as ContaFinanceiraService.ContaItem;
            if (conta == null)
            {
                gridMovimentos.ItemsSource = null;
                LimparResumo();
                pnlExtratoVazio.Visibility = Visibility.Visible;
                return;
            }
            var inicio = dtInicio.SelectedDate ?? DateTime.Today.AddDays(-30);
            var fim = dtFim.SelectedDate ?? DateTime.Today;
            // An inverted range only warns and returns, leaving the previous statement and summary
            // on screen.
            if (inicio > fim)
            {
                MensagemBox.Show("A data inicial não pode ser posterior à data final.", "Período inválido",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            lblExtrato.Text = "Extrato · " + conta.Nome;
            try
            {
                con.AbrirConexao();
                // Adding one day to @fim and using < makes the end date inclusive whatever the
                // time of day: fim = the 10th lists movements before the 11th at 00:00. No status
                // filter is applied, so reversed entries appear too, newest first, with id
                // breaking ties on equal dates.
                using (var cmd = new MySqlCommand("SELECT id,data_movimento,tipo,natureza,descricao,forma,valor,usuario,status FROM movimentacoes_financeiras WHERE conta_financeira_id=@id AND data_movimento>=@inicio AND data_movimento<DATE_ADD(@fim,INTERVAL 1 DAY) ORDER BY data_movimento DESC,id DESC", con.con))
                {
                    cmd.Parameters.AddWithValue("@id", conta.Id);
                    cmd.Parameters.AddWithValue("@inicio", inicio);
                    cmd.Parameters.AddWithValue("@fim", fim);
                    var dt = new DataTable();
                    using (var da = new MySqlDataAdapter(cmd)) { da.Fill(dt); gridMovimentos.ItemsSource = dt.DefaultView; pnlExtratoVazio.Visibility = dt.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed; }

                    // The opening balance is saldo_inicial plus signed movements dated before the
                    // start, so it matches the closing balance of the preceding period. A reversed
                    // (ESTORNADO) entry still counts, as its compensating entry cancels it. The
                    // LEFT JOIN with GROUP BY still yields one row for an account with
                    // no movements, and IFNULL turns the empty sums into 0.
                    using (var res = new MySqlCommand(@"SELECT
                c.saldo_inicial + IFNULL(SUM(CASE WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.data_movimento < @inicio AND m.tipo='ENTRADA' THEN m.valor WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.data_movimento < @inicio AND m.tipo='SAIDA' THEN -m.valor ELSE 0 END),0) saldo_anterior,
                IFNULL(SUM(CASE WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.data_movimento>=@inicio AND m.data_movimento<DATE_ADD(@fim,INTERVAL 1 DAY) AND m.tipo='ENTRADA' THEN m.valor ELSE 0 END),0) entradas,
                IFNULL(SUM(CASE WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.data_movimento>=@inicio AND m.data_movimento<DATE_ADD(@fim,INTERVAL 1 DAY) AND m.tipo='SAIDA' THEN m.valor ELSE 0 END),0) saidas
                FROM contas_financeiras c LEFT JOIN movimentacoes_financeiras m ON m.conta_financeira_id=c.id WHERE c.id=@id GROUP BY c.id,c.saldo_inicial", con.con))
                    {
                        res.Parameters.AddWithValue("@id", conta.Id);
                        res.Parameters.AddWithValue("@inicio", inicio);
                        res.Parameters.AddWithValue("@fim", fim);
                        using (var r = res.ExecuteReader())
                        if (r.Read())
                        {
                            decimal anterior = Convert.ToDecimal(r["saldo_anterior"]);
                            decimal entradas = Convert.ToDecimal(r["entradas"]);
                            decimal saidas = Convert.ToDecimal(r["saidas"]);
                            lblSaldoAnterior.Text = anterior.ToString("C2");
                            lblEntradas.Text = entradas.ToString("C2");
                            lblSaidas.Text = saidas.ToString("C2");
                            // Closing balance is opening plus inflows minus outflows: 100 + 50 −
                            // 30 gives 120.
                            lblSaldoFinal.Text = (anterior + entradas - saidas).ToString("C2");
                        }
                        // The movements grid was just replaced, so the reversal button is
                        // re-evaluated against the new, empty selection.
                        AtualizarEstadoAcoes();
                    }
                }
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao carregar extrato: " + ex.Message, "Extrato", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { con.FecharConexao(); }
        }

        private void NovaConta_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new DialogoFinanceiro("NOVA CONTA", false, true) { Owner = this };
            // Nothing reaches the database unless the dialog returns true.
            if (dlg.ShowDialog() != true) return;
            try
            {
                con.AbrirConexao();
                // Called on the same open connection before the insert runs.
                ContaFinanceiraService.GarantirEstrutura(con.con);
                using (var cmd = new MySqlCommand("INSERT INTO contas_financeiras(nome,tipo,banco,agencia,numero_conta,chave_pix,saldo_inicial,empresa_filial,criada_por) VALUES(@nome,@tipo,@banco,@agencia,@numero,@pix,@saldo,@filial,@usuario)", con.con))
                {
                    cmd.Parameters.AddWithValue("@nome", dlg.Nome); cmd.Parameters.AddWithValue("@tipo", dlg.Tipo); cmd.Parameters.AddWithValue("@banco", dlg.Banco);
                    cmd.Parameters.AddWithValue("@agencia", dlg.Agencia); cmd.Parameters.AddWithValue("@numero", dlg.NumeroConta); cmd.Parameters.AddWithValue("@pix", dlg.Pix);
                    // The dialog's Valor becomes the account's saldo_inicial, its Observacao is
                    // stored in empresa_filial, and the current session user is recorded as
                    // creator.
                    cmd.Parameters.AddWithValue("@saldo", dlg.Valor); cmd.Parameters.AddWithValue("@filial", dlg.Observacao); cmd.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                    cmd.ExecuteNonQuery(); Carregar();
                }
            }
            catch (Exception ex) { MensagemBox.Show(ex.Message, "Nova conta", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }
        private void Ajuste_Click(object sender, RoutedEventArgs e) => LancarAjuste();

        private void LancarAjuste()
        {
            var conta = gridContas.SelectedItem as ContaFinanceiraService.ContaItem; if (conta == null) { MensagemBox.Show("Selecione uma conta."); return; }
            var dlg = new DialogoFinanceiro("AJUSTE DE SALDO", true, false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // If Registrar throws, the transaction is disposed without Commit, which rolls it
            // back, so a failed adjustment leaves no partial record.
            try { con.AbrirConexao(); using (var transacao = con.con.BeginTransaction())
                    {
                        // The dialog's type picks the nature: ENTRADA posts AJUSTE_CREDITO,
                        // anything else AJUSTE_DEBITO.
                        ContaFinanceiraService.Registrar(con.con, transacao, conta.Id, dlg.Tipo, dlg.Tipo == "ENTRADA" ? "AJUSTE_CREDITO" : "AJUSTE_DEBITO", dlg.Valor,
                            dlg.Nome, dlg.Forma, dlg.Observacao, dlg.Comprovante);
                        transacao.Commit();
                        Carregar();
                    }
            }
            catch (Exception ex) { MensagemBox.Show(ex.Message, "Ajuste", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        private void Transferir_Click(object sender, RoutedEventArgs e)
        {
            var origem = gridContas.SelectedItem as ContaFinanceiraService.ContaItem; if (origem == null) { MensagemBox.Show("Selecione a conta de origem."); return; }
            System.Collections.Generic.List<ContaFinanceiraService.ContaItem> contas;
            // The account list for the destination picker is read fresh and the connection closed
            // before the dialog opens, so nothing is held while the user fills it in.
            try { con.AbrirConexao(); contas = ContaFinanceiraService.ListarAtivas(con.con); }
            catch (Exception ex) { MensagemBox.Show(ex.Message, "Transferência", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            finally { con.FecharConexao(); }
            var dlg = new DialogoTransferencia(origem, contas) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try { con.AbrirConexao(); using (var transacao = con.con.BeginTransaction()) {
                // Locks the origin row for the rest of the transaction and confirms it is still
                // active. Concurrent transfers from the same account therefore wait here, and the
                // balance check below cannot be outdated by another commit.
                using (var travar = new MySqlCommand("SELECT id FROM contas_financeiras WHERE id=@id AND ativa=1 FOR UPDATE", con.con, transacao))
                {
                    travar.Parameters.AddWithValue("@id", origem.Id);
                    if (travar.ExecuteScalar() == null) throw new InvalidOperationException("A conta de origem não está mais disponível.");
                }
                // Available balance counts every EFETIVADO or ESTORNADO movement of the account
                // regardless of date.
                using (var saldo = new MySqlCommand("SELECT c.saldo_inicial + IFNULL(SUM(CASE WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.tipo='ENTRADA' THEN m.valor WHEN m.status IN ('EFETIVADO','ESTORNADO') AND m.tipo='SAIDA' THEN -m.valor ELSE 0 END),0) FROM contas_financeiras c LEFT JOIN movimentacoes_financeiras m ON m.conta_financeira_id=c.id WHERE c.id=@id GROUP BY c.id,c.saldo_inicial", con.con, transacao))
                {
                    saldo.Parameters.AddWithValue("@id", origem.Id);
                    decimal disponivel = Convert.ToDecimal(saldo.ExecuteScalar() ?? 0m);
                    // Spending the whole balance is allowed: with 200.00 available a transfer of
                    // 200.00 passes, while 200.01 throws and rolls everything back.
                    if (dlg.Valor > disponivel) throw new InvalidOperationException($"Saldo insuficiente. Disponível: {disponivel:C2}.");
                }
                using (var cmd = new MySqlCommand("INSERT INTO transferencias_financeiras(conta_origem_id,conta_destino_id,valor,forma,descricao,usuario) VALUES(@o,@d,@v,@f,@x,@u)", con.con, transacao))
                {
                    cmd.Parameters.AddWithValue("@o", origem.Id); cmd.Parameters.AddWithValue("@d", dlg.Destino.Id); cmd.Parameters.AddWithValue("@v", dlg.Valor);
                    cmd.Parameters.AddWithValue("@f", dlg.Forma);
                    cmd.Parameters.AddWithValue("@x", dlg.Descricao);
                    cmd.Parameters.AddWithValue("@u", Sessao.NomeUsuario); cmd.ExecuteNonQuery();
                    // The new transfer id is written on both movements, tying the two legs to this
                    // record.
                    long transferencia = cmd.LastInsertedId;
                    // The two legs carry the same amount, a SAIDA on the origin and an ENTRADA on
                    // the destination, so the combined balance of all accounts is unchanged. Both
                    // commit together or neither does.
                    ContaFinanceiraService.Registrar(con.con, transacao, origem.Id, "SAIDA", "TRANSFERENCIA", dlg.Valor, dlg.Descricao, dlg.Forma, "Destino: " + dlg.Destino.Nome, "", transferenciaId: transferencia);
                    ContaFinanceiraService.Registrar(con.con, transacao, dlg.Destino.Id, "ENTRADA", "TRANSFERENCIA", dlg.Valor, dlg.Descricao, dlg.Forma, "Origem: " + origem.Nome, "", transferenciaId: transferencia);
                    transacao.Commit(); Carregar();
                }
            } } catch (Exception ex) { MensagemBox.Show(ex.Message, "Transferência", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }

        private void Estornar_Click(object sender, RoutedEventArgs e)
        {
            var row = gridMovimentos.SelectedItem as DataRowView; if (row == null) { MensagemBox.Show("Selecione um lançamento no extrato."); return; }
            // Early check against the status loaded in the grid. The authoritative check is the
            // locked query inside the transaction.
            if ((row["status"]?.ToString() ?? "") == "ESTORNADO") { MensagemBox.Show("Este lançamento já foi estornado."); return; }
            if (MensagemBox.Show("Estornar este lançamento? Será criado um lançamento compensatório.", "Estorno", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try { con.AbrirConexao(); using (var transacao = con.con.BeginTransaction())
                    {
                        // Re-reads the movement with FOR UPDATE and requires status EFETIVADO, so
                        // an entry that was already reversed or is no longer effective by now
                        // throws instead of being reversed twice.
                        long id = Convert.ToInt64(row["id"]); using var cmd = new MySqlCommand("SELECT conta_financeira_id,tipo,natureza,valor,descricao,forma FROM movimentacoes_financeiras WHERE id=@id AND status='EFETIVADO' FOR UPDATE", con.con, transacao);
                        cmd.Parameters.AddWithValue("@id", id);
                        int conta; string tipo, descricao, forma;
                        decimal valor;
                        using (var r = cmd.ExecuteReader()) { if (!r.Read()) throw new InvalidOperationException("Lançamento indisponível para estorno."); conta = Convert.ToInt32(r[0]); tipo = r[1].ToString(); r[2].ToString(); valor = Convert.ToDecimal(r[3]); descricao = r[4].ToString(); forma = r[5].ToString(); }
                        // The compensating entry has the opposite type and the same amount, so the
                        // account balance returns to its value before the original entry. It
                        // points back to the original through movimentoOrigemId.
                        ContaFinanceiraService.Registrar(con.con, transacao, conta, tipo == "ENTRADA" ? "SAIDA" : "ENTRADA", "ESTORNO", valor, "ESTORNO: " + descricao, forma, "Lançamento original #" + id, "", movimentoOrigemId: id);
                        // Marking the original ESTORNADO happens in the same transaction as the
                        // compensating entry, so the status change and the balancing movement are
                        // saved together or not at all.
                        using (var atualizar = new MySqlCommand("UPDATE movimentacoes_financeiras SET status='ESTORNADO' WHERE id=@id", con.con, transacao)) { atualizar.Parameters.AddWithValue("@id", id); atualizar.ExecuteNonQuery(); }
                        transacao.Commit(); Carregar();
                    }
            }
            catch (Exception ex) { MensagemBox.Show(ex.Message, "Estorno", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { con.FecharConexao(); }
        }
    }
}
