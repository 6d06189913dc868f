/*
 * Closes a cash register shift (caixa) in a WPF window. It lists the open caixas, shows the
 * summary and movement list of the selected one, takes the counted drawer amount and the next
 * shift's float, and records the closing. Selecting a caixa in the combo runs CarregarResumoCaixa,
 * which caches the totals in the fields below, and CarregarListaDeVendas, which fills the movement
 * grid; both also rerun on Ctrl+R, on window activation and after dialogs that can add money. Both
 * input boxes turn typed digits into cents and recompute the difference and the amount to collect
 * on every change. Closing rechecks the totals inside a serializable transaction and refuses if
 * they no longer match the cached ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmFechamentoCaixa : Window
    {
        /// <summary>
        /// Shared connection object for the list queries and the closing transaction; each method
        /// that uses it opens it and closes it again in a finally block.
        /// </summary>
        private readonly Conexao con = new Conexao();

        /// <summary>
        /// Cached net turnover of the selected caixa, copied from the last summary; it is written
        /// as total_vendas on close and compared by ResumoFinanceiroMudou.
        /// </summary>
        private decimal totalFaturamento = 0;
        /// <summary>
        /// Id of the caixa selected in the combo; 0 means none, and every loader returns early in
        /// that case.
        /// </summary>
        private int idCaixaAtual = 0;
        /// <summary>
        /// Expected drawer amount from the last summary; the counted value is compared against it
        /// to get the surplus or shortage.
        /// </summary>
        private decimal totalGavetaFinal = 0;
        /// <summary>
        /// Id of the first row of the open-caixa list, which is sorted by id descending, so it is
        /// the highest id the current user can see; that caixa can be edited by any user.
        /// </summary>
        private int ultimoCaixaAbertoId = 0;
        /// <summary>
        /// The totals below mirror the summary shown on screen, so the confirmation text and the
        /// stale-data check use exactly what the operator saw.
        /// </summary>
        private decimal totalDescontosCaixa = 0;
        private decimal totalAcrescimosCaixa = 0;
        private decimal totalVendasAVistaCaixa = 0;
        private decimal totalVendaFiadoLancadaCaixa = 0;
        private decimal totalRecebimentoFiadoCaixa = 0;
        private decimal totalGeralRecebidoCaixa = 0;
        /// <summary>
        /// Set while a reload or the closing confirmation is running, so OnActivated does not start
        /// another reload when a message box returns focus to the window.
        /// </summary>
        private bool ignorarRecargaAoAtivar = false;

        public FrmFechamentoCaixa()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the caixa list first; selecting a caixa there loads its summary, and only then are
        /// the footer buttons styled from their enabled state.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the logged-in user until a caixa is loaded; CarregarResumoCaixa replaces this
            // with the shift operator's name.
            if (!string.IsNullOrEmpty(Sessao.NomeUsuario))
                lblOperador.Text = "LOGADO: " + Sessao.NomeUsuario.ToUpper();

            CarregarCaixasAbertos();
            AtualizarVisualBotoesRodape();
            // Focus is deferred to ContextIdle so it runs after loading and layout have finished;
            // focusing earlier could be lost while the window is still being built.
            Dispatcher.BeginInvoke(new Action(FocarValorConferido), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Reloads summary and movements each time the window is activated again, such as after
        /// another window has changed the caixa.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Atualizar o resumo (PIX, cartão, etc.) sempre que a janela for trazida para frente
            if (IsLoaded && idCaixaAtual != 0 && !ignorarRecargaAoAtivar)
            {
                // The flag is raised before reloading because an error message box in the loaders
                // would deactivate and reactivate the window, which would otherwise start the
                // reload again in a loop.
                ignorarRecargaAoAtivar = true;
                try
                {
                    CarregarResumoCaixa();
                    CarregarListaDeVendas();
                }
                finally { ignorarRecargaAoAtivar = false; }
            }
        }

        /// <summary>
        /// Only focuses the counted-value box when it is enabled; in view-only mode or with no open
        /// caixa it stays unfocused.
        /// </summary>
        private void FocarValorConferido()
        {
            if (txtValorConferido.IsEnabled)
            {
                txtValorConferido.Focus();
                txtValorConferido.SelectAll();
            }
        }

        /// <summary>
        /// Must run again after any IsEnabled change, because the shadow strength depends on
        /// whether each button is enabled.
        /// </summary>
        private void AtualizarVisualBotoesRodape()
        {
            AplicarVisualBotaoRodape(btnSair, "#9CA3AF");
            AplicarVisualBotaoRodape(btnGerirFundos, "#8B5CF6");
            AplicarVisualBotaoRodape(btnMovimentacao, "#3B82F6");
            // The history button uses a slate tone when the neon theme is active and blue
            // otherwise; the other colors are fixed.
            AplicarVisualBotaoRodape(btnHistorico, Pdv_2._0.Services.AppTemaService.TemaNeonAtivo() ? "#475569" : "#2563EB");
            AplicarVisualBotaoRodape(btnImprimirPrevia, "#F59E0B");
            AplicarVisualBotaoRodape(btnFecharCaixa, "#10B981");
        }

        /// <summary>
        /// Gives a footer button a solid color with no border and a drop shadow; disabled buttons
        /// get a lighter, smaller shadow (opacity 0.08, blur 5, depth 1 against 0.18, 10, 2).
        /// </summary>
        private static void AplicarVisualBotaoRodape(Button botao, string cor)
        {
            botao.Background = Brush(cor);
            botao.BorderBrush = Brush(cor);
            botao.Foreground = System.Windows.Media.Brushes.White;
            botao.BorderThickness = new Thickness(0);
            botao.Opacity = 1;
            botao.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                Opacity = botao.IsEnabled ? 0.18 : 0.08,
                BlurRadius = botao.IsEnabled ? 10 : 5,
                ShadowDepth = botao.IsEnabled ? 2 : 1
            };
        }

        /// <summary>
        /// Parses a hex string such as "#10B981" through BrushConverter and casts the result to
        /// SolidColorBrush.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Keyboard shortcuts for the whole window, handled in the preview phase so they work
        /// whichever control has focus.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and the real key is in SystemKey, so both
            // cases map to the same key.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Ctrl+R reloads the current caixa, or the list when none is selected, and skips the
            // function-key switch.
            if (ctrl && key == Key.R)
            {
                e.Handled = true;
                RecarregarCaixaAtual();
                return;
            }

            switch (key)
            {
                // Enter moves focus like Tab, so the form can be filled from the keyboard.
                case Key.Enter:
                    // A focused button keeps Enter for its own click, so the event is left
                    // unhandled here.
                    if (Keyboard.FocusedElement is Button)
                        break;

                    // After the next-shift float, the last input, Enter goes straight to the close
                    // button instead of the next tab stop.
                    if (Keyboard.FocusedElement == txtFundoProximo)
                    {
                        e.Handled = true;
                        btnFecharCaixa.Focus();
                        Keyboard.Focus(btnFecharCaixa);
                    }
                    else
                    {
                        e.Handled = true;
                        AvancarFoco();
                    }
                    break;
                case Key.F1:
                    e.Handled = true;
                    txtValorConferido.Focus();
                    txtValorConferido.SelectAll();
                    break;
                case Key.F2:
                    e.Handled = true;
                    txtFundoProximo.Focus();
                    txtFundoProximo.SelectAll();
                    break;
                case Key.F3:
                    e.Handled = true;
                    // F3, F4, F6 and F12 respect the button's enabled state, so shortcuts cannot
                    // bypass view-only mode; F5 (history) and Escape always work.
                    if (btnGerirFundos.IsEnabled) btnGerirFundos_Click(sender, e);
                    break;
                case Key.F4:
                    e.Handled = true;
                    if (btnMovimentacao.IsEnabled) btnMovimentacao_Click(sender, e);
                    break;
                case Key.F5:
                    e.Handled = true;
                    btnHistorico_Click(sender, e);
                    break;
                case Key.F6:
                    e.Handled = true;
                    if (btnImprimirPrevia.IsEnabled) btnImprimirPrevia_Click(sender, e);
                    break;
                case Key.F7:
                    e.Handled = true;
                    // F7 opens the caixa combo so another caixa can be chosen without the mouse.
                    cbCaixasAbertos.Focus();
                    cbCaixasAbertos.IsDropDownOpen = true;
                    break;
                case Key.F12:
                    e.Handled = true;
                    if (btnFecharCaixa.IsEnabled) btnFecharCaixa_Click(sender, e);
                    break;
                case Key.Escape:
                    e.Handled = true;
                    btnSair_Click(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Moves keyboard focus to the next tab stop after the focused element; does nothing when
        /// focus is not on a UIElement.
        /// </summary>
        private static void AvancarFoco()
        {
            var request = new TraversalRequest(FocusNavigationDirection.Next);

            if (Keyboard.FocusedElement is UIElement element)
                element.MoveFocus(request);
        }

        /// <summary>
        /// Ctrl+R handler: with no caixa selected it queries the list again, since a caixa may have
        /// been opened since the window loaded.
        /// </summary>
        private void RecarregarCaixaAtual()
        {
            if (idCaixaAtual == 0)
            {
                CarregarCaixasAbertos();
                return;
            }

            CarregarResumoCaixa();
            CarregarListaDeVendas();
        }

        /// <summary>
        /// Loads the open caixas into the combo and picks a default one; setting SelectedValue
        /// raises SelectionChanged, which loads that caixa's summary and movements.
        /// </summary>
        private void CarregarCaixasAbertos()
        {
            try
            {
                con.AbrirConexao();
                // Users at level 1 only see caixas they own; other levels see every open caixa.
                string whereUser = Sessao.NivelUsuario == 1 ? " AND usuario_id = @idUser" : "";

                // The label reads "CAIXA <id> (<name>)", falling back to the operator column when
                // nome_caixa is NULL; newest first, so row 0 has the highest id.
                string sql = $@"SELECT id, usuario_id, CONCAT('CAIXA ', id, ' (', IFNULL(nome_caixa, operador), ')') AS nome_exibicao 
                                FROM caixa WHERE status = 'Aberto'{whereUser} ORDER BY id DESC";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
                {
                    if (Sessao.NivelUsuario == 1) cmd.Parameters.AddWithValue("@idUser", Sessao.IdUsuario);

                    MySqlDataAdapter da = new MySqlDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    da.Fill(dt);

                    if (dt.Rows.Count > 0)
                    {
                        // The highest listed id becomes the caixa anyone can edit; older ones stay
                        // read-only unless the user is level 2 or 3.
                        ultimoCaixaAbertoId = Convert.ToInt32(dt.Rows[0]["id"]);

                        cbCaixasAbertos.ItemsSource = dt.DefaultView;
                        cbCaixasAbertos.DisplayMemberPath = "nome_exibicao";
                        cbCaixasAbertos.SelectedValuePath = "id";

                        // Prefers the user's own newest open caixa; if they own none in the list,
                        // the highest-id caixa is selected. For example, with open caixas 12
                        // (another user) and 9 (this user), 9 is selected while 12 remains the
                        // editable latest.
                        var caixasDoUsuario = dt.Select($"usuario_id = {Sessao.IdUsuario}", "id DESC");
                        cbCaixasAbertos.SelectedValue = caixasDoUsuario.Length > 0 ? Convert.ToInt32(caixasDoUsuario[0]["id"]) : ultimoCaixaAbertoId;
                    }
                    else
                    {
                        // With no open caixa the form is cleared and every input tied to a caixa
                        // is disabled; fund management stays available.
                        cbCaixasAbertos.ItemsSource = null;
                        idCaixaAtual = 0;
                        ultimoCaixaAbertoId = 0;
                        LimparResumoCaixa();
                        MensagemBox.Show("Não há caixas abertos no momento.\nVocê ainda pode acessar a aba de 'Gerir Fundos'.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);

                        btnFecharCaixa.IsEnabled = false;
                        btnMovimentacao.IsEnabled = false;
                        txtValorConferido.IsEnabled = false;
                        txtFundoProximo.IsEnabled = false;
                        txtObsDivergencia.IsEnabled = false;
                    }
                }
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao listar caixas: " + ex.Message); }
            finally { con.FecharConexao(); AtualizarVisualBotoesRodape(); }
        }

        /// <summary>
        /// Puts every summary label back to zero and clears the inputs, grids and cached receipt
        /// totals, so no figures from a previous caixa stay on screen.
        /// </summary>
        private void LimparResumoCaixa()
        {
            txtFundoInicial.Text = "R$ 0,00";
            lblVendasDinheiro.Text = "R$ 0,00";
            lblFiadoDinheiro.Text = "R$ 0,00";
            lblCartaoCredito.Text = "R$ 0,00";
            lblCartaoDebito.Text = "R$ 0,00";
            lblEstornosCartao.Text = "R$ 0,00";
            lblFiadoCartao.Text = "R$ 0,00";
            lblTotalCartao.Text = "R$ 0,00";
            lblPixMaquininha.Text = "R$ 0,00";
            lblPixTelefone.Text = "R$ 0,00";
            lblPixSistemaMl.Text = "R$ 0,00";
            lblFiadoPix.Text = "R$ 0,00";
            lblEstornosPix.Text = "R$ 0,00";
            lblEstornosPixCancelamento.Text = "R$ 0,00";
            lblTotalPix.Text = "R$ 0,00";
            lblTotalEntradasCaixa.Text = "R$ 0,00";
            lblSuprimento.Text = "R$ 0,00";
            lblSangria.Text = "R$ 0,00";
            // Emptied rather than zeroed, because CarregarResumoCaixa puts a full sentence in this
            // label.
            lblEstornosDinheiro.Text = string.Empty;
            lblDescontos.Text = "R$ 0,00";
            lblAcrescimos.Text = "R$ 0,00";
            lblFiado.Text = "R$ 0,00";
            lblTotalGaveta.Text = "R$ 0,00";
            lblVendaBruta.Text = "R$ 0,00";
            lblFaturamentoDescontos.Text = "R$ 0,00";
            lblCreditoClienteUsado.Text = "R$ 0,00";
            lblFaturamentoAcrescimos.Text = "R$ 0,00";
            lblVendasAVista.Text = "R$ 0,00";
            lblDevolucoesTrocas.Text = "R$ 0,00";
            lblRecebimentoFiadoResumo.Text = "R$ 0,00";
            lblVendaFiadoLancada.Text = "R$ 0,00";
            lblTotalGeralVendas.Text = "R$ 0,00";
            lblTotalVendas.Text = "R$ 0,00";
            txtValorConferido.Text = "";
            txtFundoProximo.Text = "";
            txtObsDivergencia.Text = "";
            lblDiferencaCaixa.Text = "INFORME A CONTAGEM";
            lblDiferencaCaixa.Foreground = System.Windows.Media.Brushes.Gray;
            lblValorRecolher.Text = "R$ 0,00";
            totalVendasAVistaCaixa = 0;
            totalVendaFiadoLancadaCaixa = 0;
            totalRecebimentoFiadoCaixa = 0;
            totalGeralRecebidoCaixa = 0;
            gridRelatorio.ItemsSource = null;
            gridOperadorasCartao.ItemsSource = null;
            // Restores the logged-user text that CarregarResumoCaixa replaces with the shift
            // operator.
            lblOperador.Text = string.IsNullOrWhiteSpace(Sessao.NomeUsuario)
                ? "OPERADOR: -"
                : "LOGADO: " + Sessao.NomeUsuario.ToUpper();
            lblOperador.ToolTip = null;
        }

        /// <summary>
        /// Runs whenever the combo selection changes, including when CarregarCaixasAbertos sets it
        /// in code; a null value (list cleared) is ignored.
        /// </summary>
        private void cbCaixasAbertos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbCaixasAbertos.SelectedValue != null)
            {
                idCaixaAtual = Convert.ToInt32(cbCaixasAbertos.SelectedValue);
                // Editing is allowed on the newest open caixa, or on any caixa for levels 2 and 3;
                // otherwise the caixa opens read-only.
                bool isUltimoCaixa = (idCaixaAtual == ultimoCaixaAbertoId);
                bool isPrivilegiado = (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3);
                bool podeEditar = isUltimoCaixa || isPrivilegiado;

                btnFecharCaixa.IsEnabled = podeEditar;
                btnMovimentacao.IsEnabled = podeEditar;
                txtFundoProximo.IsEnabled = podeEditar;
                txtValorConferido.IsEnabled = podeEditar;
                txtObsDivergencia.IsEnabled = podeEditar;

                // Inputs are cleared before loading, so a count typed for the previous caixa is
                // not compared with the new caixa's expected drawer.
                txtValorConferido.Text = "";
                txtFundoProximo.Text = "";
                txtObsDivergencia.Text = "";
                lblDiferencaCaixa.Text = "INFORME A CONTAGEM";
                lblDiferencaCaixa.Foreground = System.Windows.Media.Brushes.Gray;

                CarregarResumoCaixa();
                CarregarListaDeVendas();

                // Tells a non-privileged user that an older caixa is in view-only mode, after its
                // data has loaded.
                if (!isUltimoCaixa && !isPrivilegiado && idCaixaAtual != 0)
                {
                    MensagemBox.Show("Atenção: Você selecionou um caixa antigo.\n\nApenas Gerentes ou Administradores podem encerrar turnos pendentes.\n\nSua conta atual permite apenas o MODO DE VISUALIZAÇÃO.", "Modo Conferência", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Restyles the footer because the enabled state of several buttons may have just
                // changed.
                AtualizarVisualBotoesRodape();
            }
        }

        /// <summary>
        /// Gets the selected caixa's summary from FechamentoCaixaService, caches the key totals and
        /// fills every label on the tabs, then recomputes the difference and the amount to collect.
        /// </summary>
        private void CarregarResumoCaixa()
        {
            if (idCaixaAtual == 0) return;

            try
            {
                var resumo = FechamentoCaixaService.ObterResumo(idCaixaAtual);
                // A null summary means the caixa was not found; the previous cached totals and
                // labels stay as they were.
                if (resumo == null)
                {
                    MensagemBox.Show("Não foi possível localizar os dados do caixa selecionado.", "Caixa não encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // These eight cached totals are what ResumoFinanceiroMudou later compares against
                // a fresh summary read inside the closing transaction.
                totalDescontosCaixa = resumo.DescontosAVista;
                totalAcrescimosCaixa = resumo.AcrescimosAVista;
                totalVendasAVistaCaixa = resumo.TotalVendasAVista;
                totalVendaFiadoLancadaCaixa = resumo.VendasFiadoLancadasLiquidas;
                totalRecebimentoFiadoCaixa = resumo.FiadoTotalRecebido;
                totalGeralRecebidoCaixa = resumo.TotalGeralRecebido;
                totalFaturamento = resumo.FaturamentoLiquido;
                totalGavetaFinal = resumo.TotalGavetaFinal;

                // The header shows the operator who owns the shift; the logged-in user moves to
                // the tooltip when a name is known.
                string nomeOperador = string.IsNullOrWhiteSpace(resumo.Operador) ? "-" : resumo.Operador.ToUpper();
                lblOperador.Text = "TURNO: " + nomeOperador;
                lblOperador.ToolTip = string.IsNullOrWhiteSpace(Sessao.NomeUsuario)
                    ? null
                    : "Usuário logado: " + Sessao.NomeUsuario.ToUpper();

                // C2 formats with the current culture's currency symbol and two decimals.
                txtFundoInicial.Text = resumo.FundoInicial.ToString("C2");
                lblVendasDinheiro.Text = resumo.VendasDinheiro.ToString("C2");
                lblFiadoDinheiro.Text = resumo.FiadoEmDinheiro.ToString("C2");
                lblResumoDinheiro.Text = resumo.DinheiroRecebidoLiquido.ToString("C2");

                lblResumoCartao.Text = resumo.CartaoFinal.ToString("C2");
                lblResumoPix.Text = resumo.PixFinal.ToString("C2");
                lblResumoEletronico.Text = resumo.TotalEletronicoLiquido.ToString("C2");
                lblResumoTotalRecebido.Text = resumo.TotalRecebidoPorForma.ToString("C2");

                // Aba Cartoes
                lblCartaoCredito.Text = resumo.CartaoCreditoFinal.ToString("C2");
                lblCartaoDebito.Text = resumo.CartaoDebitoFinal.ToString("C2");
                lblCartaoOutros.Text = resumo.CartaoOutrosFinal.ToString("C2");
                lblEstornosCartao.Text = resumo.TotalEstornosCartao.ToString("C2");
                lblFiadoCartao.Text = resumo.FiadoCartao.ToString("C2");
                lblTotalCartao.Text = resumo.CartaoFinal.ToString("C2");
                // Card totals per operator come from a separate service call and fill their own
                // grid.
                gridOperadorasCartao.ItemsSource = FechamentoCaixaService.ObterCartoesPorOperadora(idCaixaAtual);

                // Aba Pix
                lblPixMaquininha.Text = resumo.VendasPixMaquininha.ToString("C2");
                lblPixTelefone.Text = resumo.VendasPixTelefone.ToString("C2");
                lblPixSistemaMl.Text = resumo.VendasPixSistemaMl.ToString("C2");
                lblPixOutros.Text = resumo.VendasPixOutros.ToString("C2");
                lblFiadoPix.Text = resumo.FiadoPix.ToString("C2");
                lblEstornosPix.Text = resumo.EstornosPix.ToString("C2");
                lblEstornosPixCancelamento.Text = resumo.EstornosPixCancelamento.ToString("C2");
                lblEstornosPixCancelamento.ToolTip = "Estornos de vendas Pix canceladas. O valor ja foi retirado das vendas Pix e nao e descontado novamente do total liquido.";
                lblTotalPix.Text = resumo.PixFinal.ToString("C2");

                lblTotalEntradasCaixa.Text = resumo.TotalEntradasRecebidas.ToString("C2");
                lblSuprimento.Text = resumo.Suprimentos.ToString("C2");
                lblSangria.Text = resumo.Sangrias.ToString("C2");
                // One sentence explains where each kind of cash refund is already counted, so the
                // operator does not subtract it again.
                lblEstornosDinheiro.Text =
                    $"Estornos em dinheiro: {resumo.EstornosDinheiroCancelamento:C2} em cancelamentos (já excluídos das vendas); {resumo.DevolucoesDinheiro:C2} em devoluções (incluídas nas sangrias).";
                lblDescontos.Text = resumo.DescontosAVista.ToString("C2");
                lblAcrescimos.Text = resumo.AcrescimosAVista.ToString("C2");
                lblFiado.Text = resumo.FiadoTotalRecebido.ToString("C2");
                lblTotalGaveta.Text = resumo.TotalGavetaFinal.ToString("C2");

                lblVendaBruta.Text = resumo.FaturamentoBruto.ToString("C2");
                lblFaturamentoDescontos.Text = resumo.DescontosAVista.ToString("C2");
                lblCreditoClienteUsado.Text = resumo.CreditoClienteUsado.ToString("C2");
                lblFaturamentoAcrescimos.Text = resumo.AcrescimosAVista.ToString("C2");

                lblVendasAVista.Text = resumo.TotalVendasAVista.ToString("C2");
                lblDevolucoesTrocas.Text = resumo.TotalDevolucoesTrocas.ToString("C2");
                lblRecebimentoFiadoResumo.Text = resumo.FiadoTotalRecebido.ToString("C2");
                lblVendaFiadoLancada.Text = resumo.VendasFiadoLancadasLiquidas.ToString("C2");
                lblTotalGeralVendas.Text = resumo.TotalGeralRecebido.ToString("C2");
                lblTotalVendas.Text = resumo.FaturamentoLiquido.ToString("C2");

                // Runs last, because both calculations read totalGavetaFinal, which was just
                // updated.
                AtualizarDiferencaConferencia();
                AtualizarValorRecolher();
            }
            catch (Exception ex) { MensagemBox.Show("Erro ao carregar resumo: " + ex.Message); }
        }

        /// <summary>
        /// Fund management requires manager authorization; afterwards only the summary is reloaded,
        /// since fund changes are reflected in the totals.
        /// </summary>
        private void btnGerirFundos_Click(object sender, RoutedEventArgs e)
        {
            if (!VerificarSenhaGerente()) return;
            FrmGerenciaFundos telaFundos = new FrmGerenciaFundos();
            telaFundos.Owner = this;
            telaFundos.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            telaFundos.ShowDialog();
            if (idCaixaAtual != 0) CarregarResumoCaixa();
        }

        /// <summary>
        /// Returns true at once for levels 2 and 3; otherwise shows a modal password popup built in
        /// code and returns whether a level-2 password was accepted.
        /// </summary>
        private bool VerificarSenhaGerente()
        {
            if (Sessao.NivelUsuario == 2 || Sessao.NivelUsuario == 3) return true;
            // Captured by the confirm handler below and read after ShowDialog returns, so it is
            // true only if validation succeeded before the popup closed.
            bool acessoLiberado = false;
            Window popupSenha = new Window
            {
                Width = 380,
                Height = 250,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            Border borderExterno = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(25),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black,
                    Opacity = 0.1,
                    BlurRadius = 15,
                    ShadowDepth = 3
                }
            };
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "🔒 ACESSO RESTRITO", FontSize = 18, FontWeight = FontWeights.Black, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 5) });
            stack.Children.Add(new TextBlock { Text = "Digite a senha do Gerente para continuar:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20) });

            PasswordBox txtSenha = new PasswordBox
            {
                Height = 45,
                FontSize = 24,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                BorderThickness = new Thickness(0)
            };
            stack.Children.Add(txtSenha);

            System.Windows.Controls.Primitives.UniformGrid buttonGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            Button btnCancelar = new Button { Content = "Cancelar", Height = 45, Background = System.Windows.Media.Brushes.Transparent, Foreground = System.Windows.Media.Brushes.Gray, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 5, 0), Cursor = System.Windows.Input.Cursors.Hand };
            Button btnConfirmar = new Button { Content = "AUTORIZAR", Height = 45, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)), Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(5, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            // A custom template gives the confirm button rounded corners (radius 8) while keeping
            // its background through a template binding; the cancel button keeps the default look.
            ControlTemplate btnTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            var cpFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            cpFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cpFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(cpFactory);
            btnTemplate.VisualTree = borderFactory;
            btnConfirmar.Template = btnTemplate;
            // Cancel, Escape or closing the popup any other way leaves acessoLiberado false.
            btnCancelar.Click += (s, ev) => popupSenha.Close();
            btnConfirmar.Click += (s, ev) =>
            {
                // A blank password is ignored silently and the popup stays open.
                if (string.IsNullOrWhiteSpace(txtSenha.Password)) return;
                Conexao conGerente = null;

                try
                {
                    // A separate connection is used so the validation does not touch the window's
                    // shared connection.
                    conGerente = new Conexao();
                    conGerente.AbrirConexao();
                    // UsuarioSenhaService checks the typed password with level 2 as its argument;
                    // the two out values are discarded.
                    if (UsuarioSenhaService.ValidarSenhaNivel(conGerente.con, txtSenha.Password, 2, out _, out _))
                    {
                        acessoLiberado = true;
                        popupSenha.Close();
                    }
                    else
                    {
                        MensagemBox.Show("Acesso Negado!\nSenha incorreta ou usuário não possui privilégios de Gerente.", "Segurança", MessageBoxButton.OK, MessageBoxImage.Error);
                        // On failure the box is cleared and refocused, so the manager can try
                        // again without reopening the popup.
                        txtSenha.Clear();
                        txtSenha.Focus();
                    }
                }
                catch (Exception ex)
                {
                    MensagemBox.Show("Erro ao validar senha: " + ex.Message);
                }
                finally
                {
                    conGerente?.FecharConexao();
                }
            };
            // Enter raises the confirm button's Click event, the same path as clicking AUTORIZAR.
            popupSenha.KeyDown += (s, ev) => { if (ev.Key == Key.Escape) popupSenha.Close(); if (ev.Key == Key.Enter) btnConfirmar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            buttonGrid.Children.Add(btnCancelar);
            buttonGrid.Children.Add(btnConfirmar);
            stack.Children.Add(buttonGrid);
            borderExterno.Child = stack;
            popupSenha.Content = borderExterno;
            // Focus is set on Loaded because the password box cannot take focus before the popup
            // is shown.
            popupSenha.Loaded += (s, ev) => txtSenha.Focus();
            popupSenha.ShowDialog();
            return acessoLiberado;
        }

        /// <summary>
        /// Builds the movement grid from three sources joined by UNION ALL: non-cancelled sales of
        /// the caixa, its movimentacoes rows, and customer-credit uses on its sales, newest first
        /// by data_ordem. The liquido column is zero for fiado and charge-on-delivery sales, for
        /// receipts of cancelled deliveries, for refunds caused by cancellations and for credit
        /// uses; sangrias and other refunds are negative.
        /// </summary>
        private void CarregarListaDeVendas()
        {
            if (idCaixaAtual == 0) return;
            try
            {
                // The shared connection is opened here and closed in the finally block even when
                // the query fails.
                con.AbrirConexao();
                // CASE branches are checked in order, so the first match wins: a
                // charge-on-delivery sale is tagged by its delivery before fiado, and a sale paid
                // only with customer credit is tagged VDA-CRED. When two or more of cash, card and
                // Pix are used, a Pix type gives MIX-PXM, MIX-PXT or MIX-PXS. In the movements
                // part the customer name falls back to the text after "Recebimento Fiado - " up to
                // " [ID:", so "Recebimento Fiado - X [ID:12]" gives "X".
                string querySql = @"
                SELECT 
                    id as recibo,
                    DATE_FORMAT(data_venda, '%H:%i') as hora,
                    CASE 
                        WHEN EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = vendas.id AND e.cobrar_na_entrega = 1 AND e.recebido_em IS NOT NULL) THEN 'VDA-ENT-REC'
                        WHEN EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = vendas.id AND e.cobrar_na_entrega = 1) THEN 'VDA-ENT-PEND'
                        WHEN eh_fiado = 1 THEN 'VDA-FIADO'
                        WHEN EXISTS (
                            SELECT 1
                            FROM cliente_credito_valor_movimentos movCred
                            WHERE movCred.id_venda = vendas.id
                              AND UPPER(IFNULL(movCred.tipo, '')) = 'USO'
                        )
                        AND IFNULL(pago_dinheiro, 0) = 0
                        AND IFNULL(pago_cartao, 0) = 0
                        AND IFNULL(pago_pix, 0) = 0 THEN 'VDA-CRED'
                        WHEN pago_pix > 0 AND (IF(pago_cartao > 0, 1, 0) + IF(pago_pix > 0, 1, 0) + IF(pago_dinheiro > 0, 1, 0)) > 1 THEN
                            CASE
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'MAQUININHA' THEN 'MIX-PXM'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'TELEFONE' THEN 'MIX-PXT'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'SISTEMA/ML' THEN 'MIX-PXS'
                                ELSE 'VENDA-MIX'
                            END
                        WHEN (IF(pago_cartao > 0, 1, 0) + IF(pago_pix > 0, 1, 0) + IF(pago_dinheiro > 0, 1, 0)) > 1 THEN 'VENDA-MIX'
                        WHEN pago_cartao > 0 THEN 'VENDA-CRT'
                        WHEN pago_pix > 0 THEN
                            CASE
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'MAQUININHA' THEN 'PIX-MAQ'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'TELEFONE' THEN 'PIX-TEL'
                                WHEN UPPER(IFNULL(tipo_pix, '')) = 'SISTEMA/ML' THEN 'PIX-SIS'
                                ELSE 'VENDA-PIX'
                            END
                        ELSE 'VENDA-DIN'
                    END as pagamento,
                    CASE WHEN eh_fiado = 1 THEN COALESCE(
                        (SELECT NULLIF(c.nome, '') FROM cliente c WHERE c.id = vendas.id_cliente LIMIT 1),
                        (SELECT COALESCE(NULLIF(c.nome, ''), NULLIF(cr.cliente, ''))
                           FROM contas_receber cr LEFT JOIN cliente c ON c.id = cr.id_cliente
                          WHERE cr.id_venda = vendas.id ORDER BY cr.id DESC LIMIT 1),
                        '') ELSE '' END as cliente_pagador,
                    valor_total as bruto,
                    desconto,
                    acrescimo,
                    IF(eh_fiado = 1 OR EXISTS (SELECT 1 FROM entregas e WHERE e.id_venda = vendas.id AND e.cobrar_na_entrega = 1),
                       0, (valor_total - desconto + acrescimo)) as liquido,
                    data_venda as data_ordem
                FROM vendas 
                WHERE id_caixa = @id_caixa AND status <> 'Cancelada'

                UNION ALL

                SELECT 
                    id as recibo,
                    DATE_FORMAT(data_hora, '%H:%i') as hora,
                    CASE 
                        WHEN origem = 'RECEBIMENTO_ENTREGA'
                             AND EXISTS (SELECT 1 FROM vendas vRec WHERE vRec.id = movimentacoes.id_venda AND UPPER(IFNULL(vRec.status, '')) = 'CANCELADA')
                            THEN 'REC-ENT-CAN'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' AND forma_pagamento = 'PIX' THEN 'REC-ENT-PIX'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' AND forma_pagamento = 'CARTÃO DE CRÉDITO' THEN 'REC-ENT-CC'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' AND forma_pagamento = 'CARTÃO DE DÉBITO' THEN 'REC-ENT-CD'
                        WHEN origem = 'RECEBIMENTO_ENTREGA' THEN 'REC-ENT-DIN'
                        WHEN tipo LIKE '%Fiado Pix%' THEN 'REC-FI-PIX'
                        WHEN (tipo LIKE '%Fiado Cartao%' OR tipo LIKE '%Fiado Cartão%')
                             AND UPPER(CONCAT(IFNULL(tipo, ''), ' ', IFNULL(motivo, ''), ' ', IFNULL(descricao, ''), ' ', IFNULL(origem, ''))) LIKE '%CRED%' THEN 'REC-FI-CC'
                        WHEN (tipo LIKE '%Fiado Cartao%' OR tipo LIKE '%Fiado Cartão%')
                             AND UPPER(CONCAT(IFNULL(tipo, ''), ' ', IFNULL(motivo, ''), ' ', IFNULL(descricao, ''), ' ', IFNULL(origem, ''))) LIKE '%DEB%' THEN 'REC-FI-CD'
                        WHEN tipo LIKE '%Fiado Cartao%' OR tipo LIKE '%Fiado Cartão%' THEN 'REC-FI-CRT'
                        WHEN origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%' THEN 'REC-FI-DIN'
                        WHEN tipo = 'Suprimento' THEN 'SUPRIMENT'
                        WHEN tipo = 'Sangria' AND UPPER(IFNULL(motivo, '')) = 'PAGAMENTO CONTA' THEN 'PG-CONTA'
                        WHEN tipo = 'Sangria' AND UPPER(IFNULL(origem, '')) = 'FUNCIONARIO_VALE' THEN 'VALE-FUNC'
                        WHEN tipo = 'Sangria' AND UPPER(IFNULL(origem, '')) = 'FUNCIONARIO_PAGAMENTO' THEN 'PG-FUNC'
                        WHEN tipo = 'Sangria' THEN 'SANGRIA'
                        WHEN UPPER(tipo) LIKE 'ESTORNO%' THEN 'ESTORNO'
                        ELSE UPPER(tipo)
                    END as pagamento,
                    CASE WHEN origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%' THEN COALESCE(
                        (SELECT COALESCE(NULLIF(c.nome, ''), NULLIF(cr.cliente, ''))
                           FROM contas_receber cr LEFT JOIN cliente c ON c.id = cr.id_cliente
                          WHERE cr.id = movimentacoes.id_conta_receber LIMIT 1),
                        CASE WHEN descricao LIKE 'Recebimento Fiado - %'
                             THEN TRIM(SUBSTRING_INDEX(SUBSTRING(descricao, LENGTH('Recebimento Fiado - ') + 1), ' [ID:', 1))
                             ELSE '' END,
                        '') ELSE '' END as cliente_pagador,
                    valor as bruto,
                    0 as desconto,
                    0 as acrescimo,
                    CASE
                        WHEN origem = 'RECEBIMENTO_ENTREGA'
                             AND EXISTS (SELECT 1 FROM vendas vRec WHERE vRec.id = movimentacoes.id_venda AND UPPER(IFNULL(vRec.status, '')) = 'CANCELADA') THEN 0
                        WHEN UPPER(tipo) LIKE 'ESTORNO%' AND UPPER(IFNULL(origem, '')) IN ('CANCELAMENTO_VENDA', 'CANCELAMENTO_ENTREGA') THEN 0
                        WHEN tipo = 'Sangria' OR UPPER(tipo) LIKE 'ESTORNO%' THEN -valor
                        ELSE valor
                    END as liquido,
                    data_hora as data_ordem
                FROM movimentacoes
                WHERE id_caixa = @id_caixa

                UNION ALL

                SELECT
                    m.id_venda as recibo,
                    DATE_FORMAT(m.data_movimento, '%H:%i') as hora,
                    'CRED-CLI' as pagamento,
                    '' as cliente_pagador,
                    m.valor as bruto,
                    m.valor as desconto,
                    0 as acrescimo,
                    0 as liquido,
                    m.data_movimento as data_ordem
                FROM cliente_credito_valor_movimentos m
                INNER JOIN vendas v ON v.id = m.id_venda
                WHERE v.id_caixa = @id_caixa
                  AND v.status <> 'Cancelada'
                  AND UPPER(IFNULL(m.tipo, '')) = 'USO'
                ORDER BY data_ordem DESC";

                MySqlCommand comando = new MySqlCommand(querySql, con.con);
                // One parameter serves all three parts of the union, so every row belongs to the
                // same caixa.
                comando.Parameters.AddWithValue("@id_caixa", idCaixaAtual);
                MySqlDataAdapter adapter = new MySqlDataAdapter(comando);
                DataTable dt = new DataTable();
                adapter.Fill(dt);
                // The grid binds to the DataTable view, so its columns follow the query's aliases.
                gridRelatorio.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                // On failure the grid is emptied and the error is logged through
                // ErroTecnicoService before the warning is shown.
                gridRelatorio.ItemsSource = null;
                ErroTecnicoService.Registrar("FrmFechamentoCaixa.CarregarListaDeVendas", ex);
                MensagemBox.Show(
                    "Não foi possível carregar as movimentações deste caixa.\n\n" + ex.Message,
                    "Fechamento de caixa",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// Opens the movement dialog for the selected caixa, passing the combo's display text as
        /// its label.
        /// </summary>
        private void btnMovimentacao_Click(object sender, RoutedEventArgs e)
        {
            if (idCaixaAtual == 0)
            {
                MensagemBox.Show("Selecione um caixa aberto para registrar a movimentação.", "Caixa não selecionado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool suprimentoSalvo = new FrmMovimentacaoCaixa(idCaixaAtual, cbCaixasAbertos.Text)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            }.ShowDialog() == true;

            // Reloads only when the dialog returns true; a cancelled dialog changes nothing.
            if (suprimentoSalvo)
            {
                CarregarResumoCaixa();
                CarregarListaDeVendas();
            }
        }

        /// <summary>
        /// Treats every digit typed as cents: typing 1 gives 0.01, then typing 5 after "0,01" gives
        /// digits "0015", so 0.15. The handler is detached while it rewrites Text, because setting
        /// Text raises TextChanged again.
        /// </summary>
        private void txtFundoProximo_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtFundoProximo.TextChanged -= txtFundoProximo_TextChanged;
            // Both "," and "." are stripped, so the digits come out the same whichever separator
            // the current culture uses.
            string digitos = txtFundoProximo.Text.Replace("R$", "").Replace(",", "").Replace(".", "").Trim();
            if (string.IsNullOrWhiteSpace(digitos))
            {
                lblValorRecolher.Text = "R$ 0,00";
                txtFundoProximo.TextChanged += txtFundoProximo_TextChanged;
                return;
            }
            if (decimal.TryParse(digitos, out decimal valorInteiro))
            {
                decimal valorReais = valorInteiro / 100;
                txtFundoProximo.Text = valorReais.ToString("N2");
                // Keeps the caret at the end, so the next digit goes after the ones already typed.
                txtFundoProximo.SelectionStart = txtFundoProximo.Text.Length;
            }
            AtualizarValorRecolher();
            txtFundoProximo.TextChanged += txtFundoProximo_TextChanged;
        }

        /// <summary>
        /// Same cents-style input as the float box; after each change the surplus or shortage and
        /// the amount to collect are recomputed.
        /// </summary>
        private void txtValorConferido_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtValorConferido.TextChanged -= txtValorConferido_TextChanged;

            string digitos = txtValorConferido.Text.Replace("R$", "").Replace(",", "").Replace(".", "").Trim();
            if (string.IsNullOrWhiteSpace(digitos))
            {
                // An empty count makes the difference label ask for a count again, and the amount
                // to collect falls back to the expected drawer.
                AtualizarDiferencaConferencia();
                AtualizarValorRecolher();
                txtValorConferido.TextChanged += txtValorConferido_TextChanged;
                return;
            }

            if (decimal.TryParse(digitos, out decimal valorInteiro))
            {
                decimal valorReais = valorInteiro / 100;
                txtValorConferido.Text = valorReais.ToString("N2");
                txtValorConferido.SelectionStart = txtValorConferido.Text.Length;
            }

            AtualizarDiferencaConferencia();
            AtualizarValorRecolher();
            txtValorConferido.TextChanged += txtValorConferido_TextChanged;
        }

        /// <summary>
        /// Compares the counted value with the expected drawer and shows the difference: counted
        /// 1,050.00 against expected 1,000.00 gives "SOBRA R$ 50,00" in orange; a result under one
        /// cent, either sign, counts as no difference.
        /// </summary>
        private void AtualizarDiferencaConferencia()
        {
            if (!TryParseValorMoeda(txtValorConferido.Text, out decimal valorConferido))
            {
                lblDiferencaCaixa.Text = "INFORME A CONTAGEM";
                lblDiferencaCaixa.Foreground = System.Windows.Media.Brushes.Gray;
                return;
            }

            decimal diferenca = valorConferido - totalGavetaFinal;
            if (Math.Abs(diferenca) < 0.01m)
            {
                lblDiferencaCaixa.Text = "SEM DIFERENÇA";
                lblDiferencaCaixa.Foreground = System.Windows.Media.Brushes.ForestGreen;
            }
            else
            {
                string tipo = diferenca > 0 ? "SOBRA" : "FALTA";
                lblDiferencaCaixa.Text = $"{tipo} {Math.Abs(diferenca):C2}";
                lblDiferencaCaixa.Foreground = diferenca > 0 ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.Red;
            }
        }

        /// <summary>
        /// Parses a currency string after removing "R$": first with the current culture, then as
        /// pt-BR with dots turned into commas, then as invariant with commas turned into dots.
        /// Empty or null input returns false with a value of 0.
        /// </summary>
        private static bool TryParseValorMoeda(string texto, out decimal valor)
        {
            texto = (texto ?? string.Empty).Replace("R$", "").Trim();
            if (string.IsNullOrWhiteSpace(texto))
            {
                valor = 0m;
                return false;
            }

            return decimal.TryParse(texto, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out valor)
                || decimal.TryParse(texto.Replace(".", ","), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("pt-BR"), out valor)
                || decimal.TryParse(texto.Replace(",", "."), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out valor);
        }

        /// <summary>
        /// Shows at most eight pending deliveries; with 11 pending, eight lines appear plus "... e
        /// mais 3 entrega(s)".
        /// </summary>
        private static void MostrarBloqueioEntregasPendentes(IReadOnlyList<EntregaPendenteCaixa> pendentes)
        {
            string amostra = string.Join("\n", pendentes
                .Take(8)
                .Select(entrega => $"• Entrega #{entrega.Id} · {entrega.Cliente} · {entrega.StatusDescricao} · {entrega.Total:C2}"));
            string resto = pendentes.Count > 8 ? $"\n• ... e mais {pendentes.Count - 8} entrega(s)." : string.Empty;

            MensagemBox.Show(
                $"O caixa não pode ser fechado porque possui {pendentes.Count} entrega(s) pendente(s):\n\n{amostra}{resto}\n\nConclua ou cancele essas entregas na Central de Entregas e tente novamente.",
                "Fechamento bloqueado",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// True when any of the eight cached totals differs from the fresh summary by one cent or
        /// more, meaning the numbers the operator confirmed are no longer current.
        /// </summary>
        private bool ResumoFinanceiroMudou(FechamentoCaixaResumo resumoAtual)
        {
            bool Diferente(decimal anterior, decimal atual) => Math.Abs(anterior - atual) >= 0.01m;

            return Diferente(totalGavetaFinal, resumoAtual.TotalGavetaFinal)
                || Diferente(totalFaturamento, resumoAtual.FaturamentoLiquido)
                || Diferente(totalGeralRecebidoCaixa, resumoAtual.TotalGeralRecebido)
                || Diferente(totalVendasAVistaCaixa, resumoAtual.TotalVendasAVista)
                || Diferente(totalVendaFiadoLancadaCaixa, resumoAtual.VendasFiadoLancadasLiquidas)
                || Diferente(totalRecebimentoFiadoCaixa, resumoAtual.FiadoTotalRecebido)
                || Diferente(totalDescontosCaixa, resumoAtual.DescontosAVista)
                || Diferente(totalAcrescimosCaixa, resumoAtual.AcrescimosAVista);
        }

        /// <summary>
        /// Closes the selected caixa. It checks pending deliveries and the inputs, asks for
        /// confirmation with a full summary, and then repeats the checks under a serializable
        /// transaction before updating caixa, saving the snapshot and updating the owner's float.
        /// Backup, log, receipt and list reload run only after the commit.
        /// </summary>
        private void btnFecharCaixa_Click(object sender, RoutedEventArgs e)
        {
            if (idCaixaAtual == 0) return;

            List<EntregaPendenteCaixa> entregasPendentes;
            try
            {
                // This first delivery check runs outside any transaction so the operator learns
                // early; it is repeated under lock further down.
                entregasPendentes = EntregaService.ListarPendentesDoCaixa(idCaixaAtual);
            }
            catch (Exception exEntregas)
            {
                MensagemBox.Show(
                    "Não foi possível conferir as entregas antes do fechamento. O caixa permanecerá aberto.\n\n" + exEntregas.Message,
                    "Conferência de entregas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (entregasPendentes.Count > 0)
            {
                MostrarBloqueioEntregasPendentes(entregasPendentes);
                return;
            }

            // An empty or unparsable count blocks the close; zero is accepted when typed.
            if (!TryParseValorMoeda(txtValorConferido.Text, out decimal valorConferido))
            {
                MensagemBox.Show("Informe o valor contado na gaveta antes de fechar o caixa.", "Conferência obrigatória", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorConferido.Focus();
                return;
            }

            if (valorConferido < 0)
            {
                MensagemBox.Show("O valor contado na gaveta não pode ser negativo.", "Valor inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtValorConferido.Focus();
                return;
            }

            // The next-shift float is required too; an empty box blocks the close.
            if (!TryParseValorMoeda(txtFundoProximo.Text, out decimal fundoDigitado))
            {
                MensagemBox.Show("Informe um valor válido para o fundo do próximo turno.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtFundoProximo.Focus();
                return;
            }

            if (fundoDigitado < 0)
            {
                MensagemBox.Show("O fundo do próximo turno não pode ser negativo.", "Valor inválido", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtFundoProximo.Focus();
                return;
            }

            decimal diferencaConferencia = valorConferido - totalGavetaFinal;
            string observacaoDivergencia = (txtObsDivergencia.Text ?? string.Empty).Trim();
            // Any difference of one cent or more requires a written reason, which is stored with
            // the closing.
            if (Math.Abs(diferencaConferencia) >= 0.01m && string.IsNullOrWhiteSpace(observacaoDivergencia))
            {
                MensagemBox.Show("Existe diferença entre o valor esperado e o valor contado.\nInforme o motivo da divergência antes de fechar.", "Justificativa obrigatória", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtObsDivergencia.Focus();
                return;
            }

            // The float left for the next shift cannot exceed what is actually in the drawer; the
            // rest is the amount to collect.
            if (fundoDigitado > valorConferido)
            {
                MensagemBox.Show(
                    $"Valor inválido! Você informou {fundoDigitado:C2} para ficar, mas o valor contado na gaveta é {valorConferido:C2}.",
                    "Erro de Conferência",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            decimal valorVaiRecolher = valorConferido - fundoDigitado;
            // Rebuilds gross cash sales from the net figure: 1,000.00 net with 50.00 discounts and
            // 10.00 surcharges gives 1,040.00.
            decimal totalVendaBruta = totalVendasAVistaCaixa + totalDescontosCaixa - totalAcrescimosCaixa;

            string textoDiferenca = Math.Abs(diferencaConferencia) < 0.01m ? "Sem diferença" : $"{(diferencaConferencia > 0 ? "Sobra" : "Falta")}: {Math.Abs(diferencaConferencia):C2}";
            string msgConfirmacao = $"RESUMO DE FECHAMENTO DO CAIXA Nº {idCaixaAtual}\n\n" +
                                    $"Venda Bruta à Vista: {totalVendaBruta:C2}\n" +
                                    $"(-) Descontos à Vista: {totalDescontosCaixa:C2}\n" +
                                    $"(+) Acréscimos à Vista: {totalAcrescimosCaixa:C2}\n" +
                                    $"(=) Total Geral Recebido: {totalGeralRecebidoCaixa:C2}\n" +
                                    $"   • À Vista (dinheiro + cartão + Pix): {totalVendasAVistaCaixa:C2}\n" +
                                    $"   • Recebimento de Fiado no Caixa: {totalRecebimentoFiadoCaixa:C2}\n" +
                                    $"Total vendido no turno: {totalFaturamento:C2}\n" +
                                    $"   • Fiado vendido a receber: {totalVendaFiadoLancadaCaixa:C2}\n" +
                                    $"----------------------------------------\n" +
                                    $"Gaveta Esperada pelo Sistema: {totalGavetaFinal:C2}\n" +
                                    $"Valor Contado na Gaveta: {valorConferido:C2}\n" +
                                    $"Diferença: {textoDiferenca}\n" +
                                    $"Fica para Troco Amanhã: {fundoDigitado:C2}\n" +
                                    $"Valor a Recolher (Cofre): {valorVaiRecolher:C2}\n" +
                                    $"{(string.IsNullOrWhiteSpace(observacaoDivergencia) ? "" : "Obs.: " + observacaoDivergencia + "\n")}\n" +
                                    "Confirma o encerramento do caixa?";

            bool confirmado;
            // Blocks the activation reload while the confirmation box is open, so the cached
            // totals still match the figures shown when the transaction compares them.
            ignorarRecargaAoAtivar = true;
            try { confirmado = MensagemBox.Show(msgConfirmacao, "Confirmação de Encerramento", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes; }
            finally { ignorarRecargaAoAtivar = false; }
            if (confirmado)
            {
                try
                {
                    // GarantirEstruturaConferencia runs before the connection is opened, so it is
                    // not part of the transaction.
                    FechamentoCaixaService.GarantirEstruturaConferencia();
                    con.AbrirConexao();

                    // Serializable isolation, together with the FOR UPDATE row lock, keeps other
                    // sessions from changing this caixa between the checks and the update. Leaving
                    // the using block without Commit discards the transaction's changes.
                    using (MySqlTransaction transacaoFechamento = con.con.BeginTransaction(IsolationLevel.Serializable))
                    {
                        int idUsuarioCaixaAtual;
                        using (MySqlCommand comandoCaixa = new MySqlCommand(
                            "SELECT usuario_id FROM caixa WHERE id = @id AND status = 'Aberto' LIMIT 1 FOR UPDATE",
                            con.con,
                            transacaoFechamento))
                        {
                            comandoCaixa.Parameters.AddWithValue("@id", idCaixaAtual);
                            // No row means the caixa is no longer open, for example because
                            // another terminal closed it.
                            object valorUsuario = comandoCaixa.ExecuteScalar();
                            if (valorUsuario == null)
                            {
                                transacaoFechamento.Rollback();
                                MensagemBox.Show("Este caixa não está mais aberto ou já foi encerrado por outro operador.", "Caixa indisponível", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }

                            // The owner's id is kept for the float update on the usuarios table
                            // below.
                            idUsuarioCaixaAtual = Convert.ToInt32(valorUsuario);
                        }

                        // Deliveries are checked again on the transaction's connection, so one
                        // created after the first check still blocks the close.
                        entregasPendentes = EntregaService.ListarPendentesDoCaixa(con.con, transacaoFechamento, idCaixaAtual, true);
                        if (entregasPendentes.Count > 0)
                        {
                            transacaoFechamento.Rollback();
                            MostrarBloqueioEntregasPendentes(entregasPendentes);
                            return;
                        }

                        // The summary is recomputed inside the transaction; a missing or already
                        // closed caixa stops the close.
                        FechamentoCaixaResumo resumoValidado = FechamentoCaixaService.ObterResumo(idCaixaAtual, con.con, transacaoFechamento);
                        if (resumoValidado == null || resumoValidado.EstaFechado)
                        {
                            transacaoFechamento.Rollback();
                            MensagemBox.Show("Este caixa não está mais disponível para fechamento.", "Caixa indisponível", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }

                        // If anything changed since the operator saw the summary, the transaction
                        // is rolled back and the connection closed before reloading, and the
                        // operator must confirm again with the new figures.
                        if (ResumoFinanceiroMudou(resumoValidado))
                        {
                            transacaoFechamento.Rollback();
                            con.FecharConexao();
                            CarregarResumoCaixa();
                            CarregarListaDeVendas();
                            MensagemBox.Show(
                                "O caixa recebeu uma nova venda ou movimentação durante a confirmação.\n\nOs valores foram atualizados. Confira o resumo e confirme o fechamento novamente.",
                                "Valores atualizados",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        // From here on the values come from the summary read under lock, so the
                        // stored totals and difference match what the transaction saw.
                        totalDescontosCaixa = resumoValidado.DescontosAVista;
                        totalAcrescimosCaixa = resumoValidado.AcrescimosAVista;
                        totalVendasAVistaCaixa = resumoValidado.TotalVendasAVista;
                        totalVendaFiadoLancadaCaixa = resumoValidado.VendasFiadoLancadasLiquidas;
                        totalRecebimentoFiadoCaixa = resumoValidado.FiadoTotalRecebido;
                        totalGeralRecebidoCaixa = resumoValidado.TotalGeralRecebido;
                        totalFaturamento = resumoValidado.FaturamentoLiquido;
                        totalGavetaFinal = resumoValidado.TotalGavetaFinal;
                        diferencaConferencia = valorConferido - totalGavetaFinal;
                        totalVendaBruta = totalVendasAVistaCaixa + totalDescontosCaixa - totalAcrescimosCaixa;
                        DateTime dataFechamento = DateTime.Now;

                        // The status = 'Aberto' condition is a second guard: if the caixa was
                        // closed meanwhile, no row is updated.
                        using (MySqlCommand comando = new MySqlCommand(
                            @"
UPDATE caixa
SET valor_final = @gavetaQueFica,
    total_vendas = @faturamento,
    valor_conferido = @valorConferido,
    divergencia_caixa = @divergenciaCaixa,
    observacao_divergencia = @observacaoDivergencia,
    status = 'Fechado',
    data_fechamento = @data
WHERE id = @id
  AND status = 'Aberto'",
                            con.con,
                            transacaoFechamento))
                        {
                            comando.Parameters.AddWithValue("@gavetaQueFica", fundoDigitado);
                            comando.Parameters.AddWithValue("@faturamento", totalFaturamento);
                            comando.Parameters.AddWithValue("@valorConferido", valorConferido);
                            comando.Parameters.AddWithValue("@divergenciaCaixa", diferencaConferencia);
                            // An empty reason is stored as NULL rather than as an empty string.
                            comando.Parameters.AddWithValue("@observacaoDivergencia", string.IsNullOrWhiteSpace(observacaoDivergencia) ? (object)DBNull.Value : observacaoDivergencia);
                            comando.Parameters.AddWithValue("@data", dataFechamento);
                            comando.Parameters.AddWithValue("@id", idCaixaAtual);
                            if (comando.ExecuteNonQuery() == 0)
                            {
                                transacaoFechamento.Rollback();
                                MensagemBox.Show("Não foi possível encerrar o caixa porque ele mudou de status durante o processo.", "Fechamento interrompido", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        // Saves the full closing summary with the counted value, difference, float
                        // and reason in the same transaction, so it is kept only if the close
                        // commits.
                        FechamentoCaixaService.SalvarSnapshotFechamento(
                            con.con,
                            transacaoFechamento,
                            resumoValidado,
                            dataFechamento,
                            valorConferido,
                            diferencaConferencia,
                            fundoDigitado,
                            observacaoDivergencia);

                        // The float typed for the next shift is also stored on the user who owns
                        // the caixa, not on the logged-in user.
                        using (MySqlCommand comandoUsuario = new MySqlCommand("UPDATE usuarios SET fundo_caixa = @gavetaQueFica WHERE id = @idUsuario", con.con, transacaoFechamento))
                        {
                            comandoUsuario.Parameters.AddWithValue("@gavetaQueFica", fundoDigitado);
                            comandoUsuario.Parameters.AddWithValue("@idUsuario", idUsuarioCaixaAtual);
                            comandoUsuario.ExecuteNonQuery();
                        }

                        transacaoFechamento.Commit();
                        // Everything below runs after the commit, so a failed backup or log cannot
                        // undo the close.
                        DashboardAtualizacaoService.SolicitarAtualizacao();

                        BackupResultado backupFechamento = BackupService.GerarBackupAutomatico($"fechamento_caixa_{idCaixaAtual}");
                        LogService.Registrar(Sessao.NomeUsuario, "FECHAMENTO", $"Caixa {idCaixaAtual} ENCERRADO. Venda Bruta à Vista: {totalVendaBruta:C2} | Descontos à Vista: {totalDescontosCaixa:C2} | Total Geral Recebido: {totalGeralRecebidoCaixa:C2} | Total Vendido no Turno: {totalFaturamento:C2} | Gaveta Esperada: {totalGavetaFinal:C2} | Valor Conferido: {valorConferido:C2} | Divergência: {diferencaConferencia:C2} | Troco de Amanhã: {fundoDigitado:C2} | Valor Recolhido: {valorVaiRecolher:C2} | Obs Divergência: {(string.IsNullOrWhiteSpace(observacaoDivergencia) ? "-" : observacaoDivergencia)}");
                        // When the backup is skipped because this machine is a terminal, neither a
                        // log entry nor a message line is added for it.
                        if (!backupFechamento.IgnoradoPorSerTerminal)
                            LogService.Registrar(Sessao.NomeUsuario, backupFechamento.Sucesso ? "BACKUP" : "BACKUP_FALHOU", backupFechamento.Sucesso ? $"Backup automático do fechamento {idCaixaAtual} gerado em: {backupFechamento.CaminhoArquivo}" : $"Falha no backup automático do fechamento {idCaixaAtual}: {backupFechamento.Erro}");

                        string msgSucesso = "Caixa encerrado com sucesso!\nO comprovante de fechamento será gerado a seguir.";
                        if (!backupFechamento.IgnoradoPorSerTerminal)
                        {
                            if (backupFechamento.Sucesso)
                                msgSucesso += "\n\nBackup automático gerado.";
                            else
                                msgSucesso += "\n\nAtenção: o caixa fechou, mas o backup automático falhou.\nMotivo: " + backupFechamento.Erro;
                        }

                        MensagemBox.Show(msgSucesso, "Fechamento de Caixa", MessageBoxButton.OK, backupFechamento.Sucesso ? MessageBoxImage.Information : MessageBoxImage.Warning);
                        // Opens the closing receipt window for the caixa just closed before the
                        // list is refreshed.
                        new FrmFechamentoImpressao(idCaixaAtual) { Owner = this }.ShowDialog();

                        // The connection is closed before CarregarCaixasAbertos, which opens the
                        // shared connection again itself.
                        con.FecharConexao();
                        CarregarCaixasAbertos();
                        // Focus moves to the combo only if another open caixa was selected after
                        // the reload.
                        if (idCaixaAtual != 0) cbCaixasAbertos.Focus();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the closing block lands here, including ones raised after
                    // the commit.
                    MensagemBox.Show("Erro ao fechar o caixa: " + ex.Message, "Erro Crítico", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                finally { con.FecharConexao(); }
            }
        }

        /// <summary>
        /// Amount to collect is the counted value minus the float left for the next shift; with no
        /// valid count the expected drawer is used instead. Counted 1,050.00 with a 200.00 float
        /// gives 850.00, and a float above the base shows "EXCEDE A GAVETA".
        /// </summary>
        private void AtualizarValorRecolher()
        {
            if (!TryParseValorMoeda(txtFundoProximo.Text, out decimal fundoDigitado))
            {
                lblValorRecolher.Text = "R$ 0,00";
                return;
            }

            decimal totalValidacao = TryParseValorMoeda(txtValorConferido.Text, out decimal valorConferido)
                ? valorConferido
                : totalGavetaFinal;
            if (fundoDigitado > totalValidacao)
            {
                lblValorRecolher.Text = "EXCEDE A GAVETA";
                return;
            }

            decimal resultado = totalValidacao - fundoDigitado;
            lblValorRecolher.Text = resultado.ToString("C2");
        }

        /// <summary>
        /// Preview works for any selected caixa, including read-only ones, because it only opens
        /// the receipt window.
        /// </summary>
        private void btnImprimirPrevia_Click(object sender, RoutedEventArgs e)
        {
            if (idCaixaAtual == 0) { MensagemBox.Show("Selecione um caixa na lista para visualizar o relatório.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            new FrmFechamentoImpressao(idCaixaAtual) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// History opens as a modal dialog and needs no caixa to be selected.
        /// </summary>
        private void btnHistorico_Click(object sender, RoutedEventArgs e)
        {
            FrmHistoricoFechamentos historico = new FrmHistoricoFechamentos();
            historico.Owner = this;
            historico.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            historico.ShowDialog();
        }

        private void btnSair_Click(object sender, RoutedEventArgs e) => Close();
    }
}
