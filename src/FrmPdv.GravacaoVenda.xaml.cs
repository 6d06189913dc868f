/*
 * Finishes a point-of-sale sale. Before saving, sold items whose products track lot and expiry are
 * matched to specific non-expired lots through small modal dialogs. SalvarVendaAsync then saves
 * the sale and runs the after-sale steps: linking a pending delivery, opening the cash drawer,
 * recording credit use, and choosing between the fiado receipt, the delivery-charge receipt or
 * fiscal handling. ProcessarFiscalAposVenda uses the license and the NFC-e mode to either emit a
 * note or fall back to the non-fiscal receipt, and it may send a fiado receipt image over
 * WhatsApp. Several of these methods reread screen controls and the form's cart, so they must run
 * before LimparTudo resets the form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MySqlConnector;
using NFe.Classes.Informacoes.Pagamento;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        /// <summary>
        /// Assigns lots to each cart row and stores each row's list of lot withdrawals in a new
        /// lotes_venda column. Returns true when every row is covered. Returns false when the
        /// operator closes a dialog or any error occurs; errors are shown as a warning and not
        /// rethrown.
        /// </summary>
        private async Task<bool> ConfirmarLotesVendaAsync(DataTable itens)
        {
            // Adding the column throws if the table already has lotes_venda, and this line sits
            // outside the try, so the method expects a table it has not processed before. Rows
            // skipped below keep DBNull in this cell.
            itens.Columns.Add("lotes_venda", typeof(List<BaixaLoteVenda>));
            // Holds the quantity already assigned to each lot id earlier in this call. It is
            // subtracted from database balances so two rows of the same product cannot both draw
            // on the same stock. Example: a lot with saldo 5 gives 3 to the first row, so the
            // second row sees 2.
            Dictionary<long, decimal> reservados = new Dictionary<long, decimal>();

            try
            {
                // One connection serves all queries and is disposed whenever the method leaves,
                // including through return false after a closed dialog.
                await using MySqlConnection conexao = await con.AbrirConexaoSecundariaAsync();

                foreach (DataRow item in itens.Rows)
                {
                    // Rounded to three decimals, the same precision applied to each confirmed lot
                    // quantity.
                    decimal quantidade = Math.Round(Convert.ToDecimal(item["qtd"]), 3);
                    decimal quantidadeCredito = item.Table.Columns.Contains("qtd_credito") && !item.IsNull("qtd_credito")
                        ? Math.Round(Convert.ToDecimal(item["qtd_credito"]), 3)
                        : 0m;
                    // Only the part not covered by product credit leaves lot stock, and the credit
                    // is clamped into 0..quantity. Example: qtd 2 with credit 0.5 gives 1.5. With
                    // credit 3 the credit is clamped to 2, giving 0, so the row is skipped.
                    decimal retirar = quantidade - Math.Clamp(quantidadeCredito, 0m, Math.Max(0m, quantidade));

                    if (retirar <= 0m)
                    {
                        continue;
                    }

                    using (MySqlCommand consultarControle = new MySqlCommand(
                        "SELECT controla_lote_validade FROM produtos WHERE id=@produto", conexao))
                    {
                        consultarControle.Parameters.AddWithValue("@produto", item["id"]);
                        // A null scalar, as for an unknown product id, converts to false, so lot
                        // selection is skipped for that row.
                        if (!Convert.ToBoolean(await consultarControle.ExecuteScalarAsync()))
                        {
                            continue;
                        }
                    }

                    List<(long Id, string Texto, decimal Saldo)> opcoes = new List<(long Id, string Texto, decimal Saldo)>();
                    decimal saldoVencido = 0m;

                    // Reads only lots with a positive balance, a non-blank lot code and an expiry
                    // date. They are ordered by expiry, then entry time, then id, so the first
                    // option offered is the one expiring soonest.
                    using (MySqlCommand comando = new MySqlCommand(
                        "\r\nSELECT id, lote, validade, saldo, validade >= CURRENT_DATE()\r\nFROM estoque_lotes WHERE produto_id=@produto AND saldo>0\r\nAND NULLIF(TRIM(lote), '') IS NOT NULL AND validade IS NOT NULL\r\nORDER BY validade, entrada_em, id",
                        conexao))
                    {
                        comando.Parameters.AddWithValue("@produto", item["id"]);

                        using (MySqlDataReader leitor = await comando.ExecuteReaderAsync())
                        {
                            while (await leitor.ReadAsync())
                            {
                                long idLote = leitor.GetInt64(0);
                                // The database balance is reduced by what earlier rows of this
                                // call already reserved.
                                decimal saldo = leitor.GetDecimal(3) - reservados.GetValueOrDefault(idLote);

                                // Column 4 is false for lots whose expiry is before today. Their
                                // balance is only totaled for the error message and is never
                                // offered.
                                if (!leitor.GetBoolean(4))
                                {
                                    saldoVencido += saldo;
                                }
                                else if (saldo > 0m)
                                {
                                    // Lots left at zero or less after reservations are dropped.
                                    // The option text shows the lot code, the expiry as dd/MM/yyyy
                                    // and the remaining balance.
                                    string validade = leitor.GetDateTime(2).ToString("dd/MM/yyyy");
                                    opcoes.Add((idLote, $"{leitor.GetString(1)} · {validade} · saldo {saldo:N3}", saldo));
                                }
                            }
                        }
                    }

                    decimal disponivel = opcoes.Sum(l => l.Saldo);

                    // The shortfall is checked before any dialog opens, so the operator is never
                    // asked to pick lots for a quantity that cannot be met. Expired stock changes
                    // the message: it blocks the sale and tells the operator to check the package
                    // date.
                    if (disponivel < retirar)
                    {
                        string descricao = Convert.ToString(item["descricao"]) ?? "";

                        if (saldoVencido > 0m)
                        {
                            throw new InvalidOperationException(
                                $"Venda bloqueada para {descricao}. Há saldo em lote vencido e o saldo disponível é insuficiente.\n\n" +
                                $"Quantidade solicitada: {retirar:0.###} | Disponível: {disponivel:0.###} | Vencida: {saldoVencido:0.###}\n\n" +
                                "Confira a validade na embalagem. Se estiver vencida, retire o item da venda, separe a mercadoria e avise o responsável pelo estoque. Se a data foi lançada incorretamente, peça ao responsável para usar Setup → Lotes e validade → Corrigir validade antes de vender.");
                        }

                        throw new InvalidOperationException(
                            $"Saldo insuficiente em lotes identificados e dentro da validade para {descricao}. Solicitado: {retirar:0.###}. Disponível: {disponivel:0.###}. " +
                            "Peça ao responsável pelo estoque para conferir o lote e a validade.");
                    }

                    List<BaixaLoteVenda> lotes = new List<BaixaLoteVenda>();

                    // Each pass opens one dialog and takes part or all of the remaining quantity
                    // from one lot, so a quantity spread over several lots needs several passes.
                    // Example: retirar 5 with lots of 3 and 4. The first dialog suggests 3,
                    // leaving 2, and the second suggests 2 from the other lot.
                    while (retirar > 0m)
                    {
                        // Rebuilt on each pass so lots emptied earlier disappear. Combo box
                        // indexes map directly onto this list.
                        List<(long Id, string Texto, decimal Saldo)> disponiveis = opcoes.Where(l => l.Saldo > 0m).ToList();

                        ComboBox seletor = new ComboBox
                        {
                            ItemsSource = disponiveis.Select(l => l.Texto).ToArray(),
                            SelectedIndex = 0,
                            Margin = new Thickness(0, 12, 0, 12)
                        };

                        StackPanel painel = new StackPanel { Margin = new Thickness(18) };
                        painel.Children.Add(new TextBlock
                        {
                            Text = $"Confira o lote na embalagem de {item["descricao"]} ({retirar:N3}).",
                            TextWrapping = TextWrapping.Wrap
                        });
                        painel.Children.Add(seletor);
                        painel.Children.Add(new TextBlock { Text = "Quantidade desta embalagem ou lote" });

                        TextBox campoQuantidade = new TextBox { Margin = new Thickness(0, 4, 0, 12) };

                        // Suggests the smaller of the quantity still needed and the selected lot's
                        // balance, and runs again whenever the selection changes.
                        void AtualizarQuantidadeSugerida()
                        {
                            if (seletor.SelectedIndex < 0 || seletor.SelectedIndex >= disponiveis.Count)
                            {
                                return;
                            }

                            decimal sugerida = Math.Min(retirar, disponiveis[seletor.SelectedIndex].Saldo);
                            campoQuantidade.Text = sugerida.ToString("0.###");
                        }

                        AtualizarQuantidadeSugerida();
                        seletor.SelectionChanged += (s, args) => AtualizarQuantidadeSugerida();
                        painel.Children.Add(campoQuantidade);

                        Button botaoConfirmar = new Button
                        {
                            Content = "Confirmar lote",
                            IsDefault = true,
                            Padding = new Thickness(10, 5, 10, 5)
                        };
                        painel.Children.Add(botaoConfirmar);

                        Window janela = new Window
                        {
                            Title = "Lote da venda",
                            Owner = this,
                            Content = painel,
                            Width = 460,
                            SizeToContent = SizeToContent.Height,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };

                        // Set only by the confirm button, so it stays 0 if the window is closed
                        // any other way.
                        decimal quantidadeLote = 0m;

                        botaoConfirmar.Click += (s, args) =>
                        {
                            if (seletor.SelectedIndex < 0 || seletor.SelectedIndex >= disponiveis.Count)
                            {
                                return;
                            }

                            decimal saldoLote = disponiveis[seletor.SelectedIndex].Saldo;

                            // Parsing follows the current culture. The amount must be positive and
                            // no larger than either the remaining quantity or the lot's balance,
                            // which keeps retirar from going below zero and the lot from going
                            // negative.
                            if (!decimal.TryParse(campoQuantidade.Text, out decimal informada)
                                || informada <= 0m
                                || informada > retirar
                                || informada > saldoLote)
                            {
                                MensagemBox.Show("Informe uma quantidade válida para o lote selecionado.", "Lote da venda", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }

                            quantidadeLote = Math.Round(informada, 3);
                            // Setting DialogResult closes the modal window and makes ShowDialog
                            // return true.
                            janela.DialogResult = true;
                        };

                        // Closing the window without confirming abandons the whole lot assignment.
                        // Rows already processed keep the lotes_venda lists written for them.
                        if (janela.ShowDialog() != true)
                        {
                            return false;
                        }

                        (long Id, string Texto, decimal Saldo) escolhido = disponiveis[seletor.SelectedIndex];
                        // The selected index is still valid here, because the confirm handler
                        // checks it before closing the window.
                        lotes.Add(new BaixaLoteVenda(escolhido.Id, quantidadeLote));

                        // Both the lot's balance in opcoes and its entry in reservados change by
                        // the confirmed amount, so later passes and later rows see only what is
                        // left.
                        int indice = opcoes.FindIndex(l => l.Id == escolhido.Id);
                        opcoes[indice] = (escolhido.Id, escolhido.Texto, escolhido.Saldo - quantidadeLote);
                        reservados[escolhido.Id] = reservados.GetValueOrDefault(escolhido.Id) + quantidadeLote;
                        retirar -= quantidadeLote;
                    }

                    item["lotes_venda"] = lotes;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any query failure or validation failure ends here, including the
                // insufficient-balance messages above.
                MensagemBox.Show(ex.Message, "Lotes da venda", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Saves the sale with the payment values shown on screen, then runs the after-sale steps.
        /// A fiado sale, or one charged on delivery, is saved with no immediate payment.
        /// </summary>
        private async Task SalvarVendaAsync(bool ehFiado, DataTable carrinhoVenda)
        {
            // Zero means no open cash register, and the method returns without saving.
            int idCaixa = ObterIdCaixaAberto();
            if (idCaixa == 0)
            {
                return;
            }

            // Read before the try because the delivery-link failure handler below clears
            // entregaCobrarNoCliente, while the branch that chooses the receipt still needs the
            // original value.
            bool cobrancaEntregaVenda = entregaCobrarNoCliente;

            try
            {
                // When true, every payment amount, card type and fee is forced to zero or empty,
                // whatever the fields show.
                bool semPagamentoImediato = ehFiado | cobrancaEntregaVenda;

                decimal dinheiroVenda = semPagamentoImediato ? 0m : ParseMoeda(txtDinheiro.Text);
                decimal cartaoBruto = semPagamentoImediato ? 0m : ParseMoeda(txtValorCartao.Text);
                decimal pixVenda = semPagamentoImediato ? 0m : ParseMoeda(txtPix.Text);
                decimal trocoVenda = semPagamentoImediato ? 0m : ParseMoeda(lblTroco.Text);
                decimal liquidoCartao = semPagamentoImediato ? 0m : valorLiquidoRecebido;
                string tipoC = semPagamentoImediato ? "" : tipoCartaoUsado;
                string tipoP = semPagamentoImediato ? "" : tipoPixUsado;
                // The card fee is the gross amount minus the net actually received, never
                // negative. Example: 100.00 gross with 97.50 net gives 2.50.
                decimal taxaReal = semPagamentoImediato ? 0m : Math.Max(0m, cartaoBruto - liquidoCartao);

                decimal descontoTela = ParseMoeda(txtDesconto.Text);
                // Field<decimal> needs a non-null desconto_item in every row. Item discounts are
                // summed from the form's carrinho, not from the carrinhoVenda argument.
                decimal descontoItens = carrinho.AsEnumerable().Sum(r => r.Field<decimal>("desconto_item"));
                decimal descontoTotalReal = descontoTela + descontoItens;

                decimal acrescimoTela = ParseMoeda(txtAcrescimo.Text);
                decimal totalTela = ParseMoeda(lblTotalVenda.Text);
                // Rebuilds the gross item value from the displayed total. Example: total 90,
                // screen discount 10, item discounts 5 and surcharge 5 give 90 + 15 - 5 = 100.
                decimal valorBrutoItens = totalTela + descontoTotalReal - acrescimoTela;

                string nomeCli = lblNomeCliente.Text.Trim();
                // Stored customer credit is deducted in the save only when that kind of credit is
                // active and some amount was applied. Exchange-coupon credit passes 0 and false.
                bool baixarCreditoClienteNaVenda = (creditoTrocaAtual?.CreditoGuardadoCliente ?? false) && creditoTrocaAplicado > 0m;
                // ToList gives the repository its own list, separate from later changes to
                // cartoesUsados.
                List<PagamentoCartaoInfo> cartoesVenda = cartoesUsados.ToList();

                // Control text is read above because this lambda runs on a pool thread, where WPF
                // controls cannot be touched. The returned id drives every later step.
                long idVenda = await Task.Run(() => _vendaRepo.SalvarVendaCompletaAsync(
                    valorBrutoItens,
                    descontoTotalReal,
                    acrescimoTela,
                    dinheiroVenda,
                    cartaoBruto,
                    pixVenda,
                    trocoVenda,
                    idCaixa,
                    idClienteSelecionado,
                    ehFiado,
                    liquidoCartao,
                    taxaReal,
                    tipoC,
                    tipoP,
                    Sessao.IdUsuario,
                    carrinhoVenda,
                    nomeCli,
                    cartoesVenda,
                    baixarCreditoClienteNaVenda ? creditoTrocaAplicado : 0m,
                    baixarCreditoClienteNaVenda,
                    Sessao.NomeUsuario));

                decimal sobraCredito = ObterSobraCreditoTroca();
                // Leftover exchange credit is withdrawn from the register only when the current
                // credit type calls for it.
                if (sobraCredito > 0m && CreditoAtualExigeSangriaSobra())
                {
                    RegistrarSangriaSobraCredito(idCaixa, idVenda, sobraCredito);
                }

                DashboardAtualizacaoService.SolicitarAtualizacao();

                // Linking the delivery has its own try, so a failure there neither undoes the sale
                // nor reports it as failed. Fiado sales are summarized as charged to the
                // customer's account.
                if (entregaPendenteId.HasValue)
                {
                    try
                    {
                        string resumoPagamento = ehFiado
                            ? "FIADO · LANÇADO NA CONTA DO CLIENTE"
                            : MontarResumoPagamentoEntrega(dinheiroVenda, cartaoBruto, pixVenda, trocoVenda, tipoC, tipoP);
                        VincularEntregaPendenteAVenda(idVenda, resumoPagamento);
                    }
                    catch (Exception ex)
                    {
                        // The id is copied before entregaPendenteId is cleared, so the warning can
                        // still name the delivery.
                        long idEntrega = entregaPendenteId.Value;
                        ErroTecnicoService.Registrar("FrmPdv.VincularEntregaVenda", ex);
                        entregaPendenteId = null;
                        entregaCobrarNoCliente = false;
                        entregaWhatsAppPendente = null;
                        AtualizarIndicadorEntregaPendente();
                        MensagemBox.Show(
                            $"A venda #{idVenda} foi concluída, mas a entrega #{idEntrega} não pôde ser vinculada automaticamente.\n\n{ex.Message}",
                            "Verificar entrega",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                // The drawer opens only for non-fiado sales with cash above zero.
                if (!ehFiado && DeveAbrirGavetaAutomaticamente(dinheiroVenda))
                {
                    AbrirGavetaAposVenda(idVenda);
                }

                if (ehFiado)
                {
                    LogService.Registrar(Sessao.NomeUsuario, "FIADO", "Venda a prazo autorizada para: " + lblNomeCliente.Text + " | Valor: " + lblTotalVenda.Text);
                    ProcessarCupomFiadoAposVenda(idVenda);
                    MostrarMensagemSucessoRapida("✔\uFE0F Venda no FIADO concluída com sucesso!");
                }
                else if (cobrancaEntregaVenda)
                {
                    // The logged value is the net total: gross items minus discounts plus
                    // surcharge.
                    LogService.Registrar(Sessao.NomeUsuario, "COBRANÇA NA ENTREGA", $"Venda #{idVenda} aguardando recebimento pela Central de Entregas | Valor: {valorBrutoItens - descontoTotalReal + acrescimoTela:C2}");
                    ProcessarCupomNaoFiscalAposVenda(idVenda);
                    MostrarMensagemSucessoRapida("✔ Venda enviada para a lista de cobranças da entrega!");
                }
                else
                {
                    ProcessarFiscalAposVenda(idVenda, null, "");
                    // Shows the total paid across cash, card and pix, the change, and whether that
                    // change came from a cash payment.
                    MostrarResumoVendaFinalizadaTemporizado(
                        dinheiroVenda + cartaoBruto + pixVenda,
                        trocoVenda,
                        dinheiroVenda > 0m && trocoVenda > 0m);
                }

                OferecerEnvioEntregaWhatsAppAposFinalizar();

                // Stored customer credit is only logged. Exchange-coupon credit is logged with its
                // coupon and then cleared from CreditoTrocaService. Both cases reset the local
                // credit fields.
                if (creditoTrocaAtual != null)
                {
                    if (creditoTrocaAtual.CreditoGuardadoCliente)
                    {
                        LogService.Registrar(Sessao.NomeUsuario, "CREDITO CLIENTE", $"Venda #{idVenda} usou credito guardado de {lblNomeCliente.Text}. Credito aplicado: {creditoTrocaAplicado:C2}.");
                    }
                    else
                    {
                        LogService.Registrar(Sessao.NomeUsuario, "VENDA TROCA", $"Venda #{idVenda} vinculada ao cupom de troca #{creditoTrocaAtual.CupomOrigem}. Credito aplicado: {creditoTrocaAplicado:C2}.");
                        CreditoTrocaService.Limpar();
                    }

                    creditoTrocaAtual = null;
                    creditoTrocaAplicado = 0m;
                }

                if (CarrinhoPossuiProdutoEmCredito())
                {
                    MensagemBox.Show(
                        "Crédito do cliente registrado.\n\nQuando ele vier buscar, selecione o cliente no PDV e use o botão CRÉDITOS para dar baixa na retirada.",
                        "Crédito de Produto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // Runs last because the steps above still read labels, text boxes and the cart.
                // Any exception skips it and is shown as a save error, even one raised after the
                // repository call returned.
                LimparTudo();
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao salvar a venda: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Decides what follows a sale. Without the fiscal module, with mode NaoEmitir, or when the
        /// operator answers No, the status becomes NAO_SOLICITADA and the non-fiscal receipt path
        /// runs. Mode Emitir or a Yes marks PENDENTE and emits the NFC-e. Mode comparisons ignore
        /// case, and any other mode value leads to the question.
        /// </summary>
        private void ProcessarFiscalAposVenda(long idVenda, bool? modoWhatsApp = null, string telefoneWhatsApp = "")
        {
            if (!LicencaManager.ModuloFiscalLiberado)
            {
                AtualizarStatusFiscalVenda(idVenda, "NAO_SOLICITADA");
                ProcessarCupomNaoFiscalAposVenda(idVenda);
                EnviarCupomFiadoNaoFiscalSeNecessario(idVenda, modoWhatsApp, telefoneWhatsApp);
                return;
            }

            string modo = NfceConfigService.LerModo();

            if (string.Equals(modo, "Emitir", StringComparison.OrdinalIgnoreCase))
            {
                AtualizarStatusFiscalVenda(idVenda, "PENDENTE");
                // Amounts are reread from the screen, so this must run before the form is cleared.
                EmitirNotaFiscal(idVenda, ParseMoeda(lblTotalVenda.Text), ParseMoeda(txtDinheiro.Text), ParseMoeda(txtValorCartao.Text), ParseMoeda(txtPix.Text), modoWhatsApp, telefoneWhatsApp);
                return;
            }

            if (string.Equals(modo, "NaoEmitir", StringComparison.OrdinalIgnoreCase))
            {
                AtualizarStatusFiscalVenda(idVenda, "NAO_SOLICITADA");
                ProcessarCupomNaoFiscalAposVenda(idVenda);
                EnviarCupomFiadoNaoFiscalSeNecessario(idVenda, modoWhatsApp, telefoneWhatsApp);
                return;
            }

            if (MensagemBox.Show("Deseja emitir o cupom fiscal NFC-e?", "Cupom fiscal NFC-e", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                AtualizarStatusFiscalVenda(idVenda, "PENDENTE");
                EmitirNotaFiscal(idVenda, ParseMoeda(lblTotalVenda.Text), ParseMoeda(txtDinheiro.Text), ParseMoeda(txtValorCartao.Text), ParseMoeda(txtPix.Text), modoWhatsApp, telefoneWhatsApp);
                return;
            }

            AtualizarStatusFiscalVenda(idVenda, "NAO_SOLICITADA");
            ProcessarCupomNaoFiscalAposVenda(idVenda);
            EnviarCupomFiadoNaoFiscalSeNecessario(idVenda, modoWhatsApp, telefoneWhatsApp);
        }

        private void EnviarCupomFiadoNaoFiscalSeNecessario(long idVenda, bool? modoWhatsApp, string telefoneWhatsApp)
        {
            // Sends only when WhatsApp was requested and a phone is present. For a normal sale
            // modoWhatsApp is null and nothing is sent.
            if (modoWhatsApp != true || string.IsNullOrWhiteSpace(telefoneWhatsApp))
            {
                return;
            }

            CupomDanfeModel modelo = CriarModeloCupomPdv(idVenda);
            EnviarCupomNaoFiscalWhatsApp(modelo, telefoneWhatsApp);
        }

        /// <summary>
        /// Writes the NFC-e status of one sale. Errors are logged, not shown, so a failed update
        /// does not stop the sale flow.
        /// </summary>
        private void AtualizarStatusFiscalVenda(long idVenda, string status)
        {
            try
            {
                con.AbrirConexao();
                // Makes sure the nfce_status column exists before every update.
                DatabaseMigrationService.GarantirColuna(con.con, "vendas", "nfce_status", "VARCHAR(30) NOT NULL DEFAULT 'NAO_SOLICITADA'");

                using (MySqlCommand cmd = new MySqlCommand("UPDATE vendas SET nfce_status = @status WHERE id = @id", con.con))
                {
                    cmd.Parameters.AddWithValue("@status", status);
                    cmd.Parameters.AddWithValue("@id", idVenda);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                ErroTecnicoService.Registrar("FrmPdv.AtualizarStatusFiscalVenda", ex);
            }
            finally
            {
                // Runs on success and on failure alike.
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Builds the NFC-e payment list and consumer data from the current screen and passes them
        /// to NfceService. Errors while preparing are shown in a message box and not rethrown.
        /// </summary>
        private void EmitirNotaFiscal(long idVenda, decimal totalVenda, decimal din, decimal car, decimal pix, bool? modoWhatsApp = null, string telefoneWhatsApp = "")
        {
            try
            {
                // Payments are added in the order cash, pix, cards, and zero amounts are left out.
                List<detPag> pagamentos = new List<detPag>();
                decimal troco = ParseMoeda(lblTroco.Text);

                if (din > 0m)
                {
                    pagamentos.Add(new detPag { tPag = FormaPagamento.fpDinheiro, vPag = din });
                }

                if (pix > 0m)
                {
                    pagamentos.Add(new detPag { tPag = FormaPagamento.fpPagamentoInstantaneoPIXEstatico, vPag = pix });
                }

                if (car > 0m)
                {
                    // Cards with a zero gross value are ignored. If none remain, one card for the
                    // full card amount is built from tipoCartaoUsado with a single installment.
                    List<PagamentoCartaoInfo> cartoes = cartoesUsados.Where(c => c.ValorBruto > 0m).ToList();

                    if (cartoes.Count == 0)
                    {
                        cartoes.Add(new PagamentoCartaoInfo
                        {
                            Sequencia = 1,
                            ValorBruto = car,
                            Tipo = tipoCartaoUsado,
                            Parcelas = 1
                        });
                    }

                    foreach (PagamentoCartaoInfo cartao in cartoes)
                    {
                        string tipo = cartao.Tipo.ToUpperInvariant();
                        // Matches on the upper-case type, with or without the accent. Anything
                        // else, including an empty type, counts as debit. Example: "Crédito 3x"
                        // becomes "CRÉDITO 3X" and maps to credit.
                        FormaPagamento forma = tipo.Contains("CRÉDITO") || tipo.Contains("CREDITO")
                            ? FormaPagamento.fpCartaoCredito
                            : FormaPagamento.fpCartaoDebito;

                        pagamentos.Add(new detPag
                        {
                            tPag = forma,
                            vPag = cartao.ValorBruto,
                            card = new card { tpIntegra = TipoIntegracaoPagamento.TipNaoIntegrado }
                        });
                    }
                }

                // Store credit for the full total is used only when no other payment exists and
                // the fiado option is selected.
                if (pagamentos.Count == 0 && rbFiado.IsChecked == true)
                {
                    pagamentos.Add(new detPag { tPag = FormaPagamento.fpCreditoEmLoja, vPag = totalVenda });
                }

                // With no payment at all, the method returns without calling NfceService.
                if (pagamentos.Count == 0)
                {
                    return;
                }

                NfceService nfce = new NfceService();

                string documento = DocumentoService.SomenteDigitos(txtCpfCliente.Text);
                // A consumer document is sent only when it has 11 or 14 digits and passes
                // validation. An invalid one is reported and the note is issued without it, and any
                // other length is dropped.
                if (documento.Length == 11 || documento.Length == 14)
                {
                    if (!DocumentoService.ValidarCpfOuCnpj(documento))
                    {
                        MensagemBox.Show(DocumentoService.MensagemDocumentoInvalido(documento), "Documento invalido", MessageBoxButton.OK, MessageBoxImage.Warning);
                        txtCpfCliente.Focus();
                        txtCpfCliente.SelectAll();
                        documento = "";
                    }
                }
                else
                {
                    documento = "";
                }

                // The default customer label is sent as no name.
                string nomeConsumidor = lblNomeCliente.Text == "CONSUMIDOR FINAL" ? "" : lblNomeCliente.Text;
                // A phone passed for WhatsApp takes priority; otherwise the selected customer's
                // phone is looked up.
                string telefone = string.IsNullOrWhiteSpace(telefoneWhatsApp)
                    ? BuscarTelefoneClienteWhatsApp(idClienteSelecionado)
                    : telefoneWhatsApp;

                // The note's totals add the screen value and the per-item values, for both
                // discount and surcharge.
                decimal descontoTotal = ParseMoeda(txtDesconto.Text)
                    + carrinho.AsEnumerable().Sum(r => r.Field<decimal>("desconto_item"));
                decimal acrescimoTotal = ParseMoeda(txtAcrescimo.Text)
                    + carrinho.AsEnumerable().Sum(r => r.Field<decimal>("acrescimo_item"));

                nfce.EmitirNFCe(idVenda, carrinho, totalVenda, pagamentos, documento, nomeConsumidor, descontoTotal, acrescimoTotal, troco, telefone, 0, modoWhatsApp);
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao preparar nota: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when cash was received. Example: a sale paid entirely by card has 0.00 in cash
        /// and gives false.
        /// </summary>
        private static bool DeveAbrirGavetaAutomaticamente(decimal dinheiroVenda)
        {
            return dinheiroVenda > 0m;
        }

        /// <summary>
        /// Preference Imprimir prints, NaoImprimir skips, and any other value asks the operator.
        /// </summary>
        private void ProcessarCupomNaoFiscalAposVenda(long idVenda)
        {
            string modo = PreferenciasImpressaoService.ObterModoCupomNaoFiscal();

            if (string.Equals(modo, "Imprimir", StringComparison.OrdinalIgnoreCase))
            {
                ImprimirCupom(idVenda);
                return;
            }

            if (string.Equals(modo, "NaoImprimir", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (MensagemBox.Show("Deseja imprimir o Cupom Não Fiscal?", "Impressão", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ImprimirCupom(idVenda);
            }
        }

        /// <summary>
        /// Sends the fiado receipt through the same fiscal decision as other sales. WhatsApp is
        /// requested only when sending is enabled and the customer has a phone. Example: sending
        /// enabled but no phone gives false and an empty phone, so nothing is sent.
        /// </summary>
        private void ProcessarCupomFiadoAposVenda(long idVenda)
        {
            bool envioAtivo = FiadoWhatsAppConfigService.EnvioAtivo();
            string telefone = envioAtivo ? BuscarTelefoneClienteWhatsApp(idClienteSelecionado) : string.Empty;
            bool enviarWhatsApp = envioAtivo && !string.IsNullOrWhiteSpace(telefone);
            ProcessarFiscalAposVenda(idVenda, enviarWhatsApp, telefone);
        }

        /// <summary>
        /// The receipt image is copied first so the operator can paste it into the chat that opens.
        /// Failures are shown as an error message.
        /// </summary>
        private void EnviarCupomNaoFiscalWhatsApp(CupomDanfeModel modelo, string telefone)
        {
            try
            {
                CopiarCupomNaoFiscalParaAreaTransferencia(modelo);

                // Falls back to a generic greeting when the name is blank or is the unidentified
                // placeholder.
                string nomeCliente = string.IsNullOrWhiteSpace(modelo.ConsumidorNome) || modelo.ConsumidorNome == "NAO IDENTIFICADO"
                    ? "Cliente"
                    : modelo.ConsumidorNome.Trim();
                string nomeEstabelecimento = string.IsNullOrWhiteSpace(nomeLoja) ? "nossa loja" : nomeLoja.Trim();

                // Text and phone are URL-encoded so accents, spaces and line breaks survive in the
                // query string.
                string mensagem = Uri.EscapeDataString(
                    $"Olá {nomeCliente}! Segue o cupom não fiscal da sua compra a prazo na {nomeEstabelecimento}.\n\n" +
                    $"Valor lançado no fiado: {modelo.ValorTotal:C2}");

                string url = "https://api.whatsapp.com/send?phone=" + Uri.EscapeDataString(telefone) + "&text=" + mensagem;

                MostrarMensagemSucessoRapida("Cupom do fiado criado e copiado. Use CTRL+V no WhatsApp.");
                // UseShellExecute lets the operating system open the address in its default
                // handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao enviar cupom por WhatsApp: " + ex.Message, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Renders the receipt at the configured paper width and puts it on the clipboard as an
        /// image.
        /// </summary>
        private static void CopiarCupomNaoFiscalParaAreaTransferencia(CupomDanfeModel modelo)
        {
            using (System.Drawing.Bitmap bitmap = ThermalPrintHelper.RenderDrawnReceiptBitmapForSharing(
                ThermalPrintHelper.GetConfiguredPaperWidth(),
                g => CupomDanfeLayout.Draw(g, modelo, ThermalPrintHelper.IsCompactReceipt(), true)))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                // The stream is rewound so decoding starts at the PNG header. OnLoad decodes at
                // once, so the stream can be disposed after the using block.
                stream.Position = 0;
                Clipboard.SetImage(BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            }
        }
    }
}
