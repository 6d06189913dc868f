/*
 * Supports the recent-sales window with delivery and item-detail behaviour: making sure a sale has
 * a customer before a delivery, bringing the deliveries window forward, loading a sale's
 * warranty/exchange history and its item grid, and cancelling a sale. The loaders share the form's
 * con object: they open it, query MySQL, and close it in finally. They bind a DataView to a grid,
 * or set the grid to null and log the error when something fails. Item loading reconciles the
 * sale's stored total, discount, surcharge and customer credit against the item subtotals, and
 * appends synthetic adjustment rows so the grid adds up to what was charged. Cancellation runs a
 * fixed chain of guards, asks where the money goes, cancels the NFC-e at SEFAZ first when there is
 * a key, and only then cancels in the database.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using MySqlConnector;
using Pdv_2._0.Services; // Para o NfceService

namespace Pdv_2._0
{
    public partial class FrmUltimasVendas : Window
    {
        /// <summary>
        /// Returns true when the sale already has a customer id above zero, or once the user picks
        /// one and it has been linked. Declining the prompt, lacking permission, closing the dialog
        /// or getting a non-positive id all return false, so the caller can stop the delivery flow.
        /// </summary>
        private bool GarantirClienteParaEntrega(DataRowView venda, long vendaId)
        {
            // A missing id_cliente column and a DBNull value both count as 0, which is treated as
            // a walk-in consumer sale.
            var idCliente = venda.Row.Table.Columns.Contains("id_cliente") &&
                            venda["id_cliente"] != DBNull.Value
                            ? Convert.ToInt32(venda["id_cliente"])
                            : 0;

            if (idCliente > 0)
                return true;

            var confirmar = MensagemBox.Show(
                $"A venda #{vendaId} está como CONSUMIDOR FINAL.\n\n" +
                "Para fazer a entrega, selecione ou cadastre o cliente que receberá o pedido.\n\n" +
                "Deseja abrir a tela de clientes agora?",
                "Cliente necessário para entrega",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmar != MessageBoxResult.Yes)
                return false;

            // The permission check runs only after the user agrees to open the customer screen, so
            // the denial appears only when linking is actually attempted.
            if (!Pdv_2._0.Services.PermissaoService.Exigir(
                    "vincular_cliente",
                    "Vincular cliente à venda"))
                return false;

            // ModoBusca is set so the customer form returns the picked or newly registered
            // customer through IdClienteCadastrado and NomeClienteCadastrado.
            var frm = new FrmCliente
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ModoBusca = true
            };

            App.PrepararJanelaAntesDeMostrar(frm);

            // A dialog result other than true, or an id of zero or less, both mean nothing was
            // chosen, and the sale is left untouched.
            if (frm.ShowDialog() != true || frm.IdClienteCadastrado <= 0)
                return false;

            // The link is stored in the database before the in-memory row changes, so the grid
            // never shows a customer that was not saved.
            Pdv_2._0.Services.EntregaService.VincularClienteVendaFinalizada(
                vendaId,
                frm.IdClienteCadastrado);

            // Writing through the DataRowView updates the selected grid row in place. The rest of
            // the delivery flow and the grid then see the new customer without reloading the sales
            // list.
            venda["id_cliente"] = frm.IdClienteCadastrado;
            venda["nome_cliente"] = frm.NomeClienteCadastrado;

            return true;
        }

        /// <summary>
        /// If a FrmEntregas window is already open, the first one found is pointed at this delivery
        /// and brought to the front instead of a second copy being opened.
        /// </summary>
        private static void AbrirEntrega(long entregaId)
        {
            var entregaAberta = Application.Current.Windows
                .OfType<FrmEntregas>()
                .FirstOrDefault();

            if (entregaAberta != null)
            {
                entregaAberta.SelecionarEntrega(entregaId);
                App.TrazerJanelaParaFrente(entregaAberta);
                return;
            }

            // Opened with Show rather than ShowDialog, so the sales window stays usable while the
            // deliveries window is open.
            var frm = new FrmEntregas(entregaId);
            App.PrepararJanelaAntesDeMostrar(frm);
            frm.Show();
        }

        private void CarregarHistoricoGarantia(int idVenda)
        {
            try
            {
                con.AbrirConexao();
                // Called on every load so the trocas_garantias structure exists before it is
                // queried.
                Pdv_2._0.Services.DatabaseMigrationService.GarantirEstruturaTrocasGarantias(con.con);

                // detalhe appends optional parts to motivo: motivo "Defeito", comprovante "123"
                // and a blank usuario give "Defeito | Comp.: 123". Values that are only spaces are
                // trimmed away and add nothing. Rows come newest first, and id DESC orders records
                // that share the same date.
                const string sql = @"
SELECT
    data_ocorrencia,
    produto,
    quantidade,
    unidade,
    solucao,
    CONCAT(
        motivo,
        CASE
            WHEN TRIM(IFNULL(comprovante, '')) <> ''
                THEN CONCAT(' | Comp.: ', comprovante)
            ELSE ''
        END,
        CASE
            WHEN TRIM(IFNULL(usuario, '')) <> ''
                THEN CONCAT(' | ', usuario)
            ELSE ''
        END
    ) AS detalhe
FROM trocas_garantias
WHERE id_venda = @idVenda
ORDER BY data_ocorrencia DESC, id DESC";

                using var cmd = new MySqlCommand(sql, con.con);
                cmd.Parameters.AddWithValue("@idVenda", idVenda);

                using var adapter = new MySqlDataAdapter(cmd);
                var dt = new DataTable();
                adapter.Fill(dt);

                // The formatted column is added after Fill so each row can show its quantity with
                // its unit. A NULL quantity is formatted as 0.
                dt.Columns.Add("quantidade_formatada", typeof(string));
                foreach (DataRow row in dt.Rows)
                {
                    var quantidade = row["quantidade"] == DBNull.Value
                        ? 0
                        : Convert.ToDecimal(row["quantidade"]);
                    var unidade = row["unidade"]?.ToString() ?? "UN";
                    row["quantidade_formatada"] =
                        Pdv_2._0.Services.QuantidadeFormatador.ComUnidade(quantidade, unidade);
                }

                gridHistoricoGarantia.ItemsSource = dt.DefaultView;
            }
            catch (Exception ex)
            {
                // On any failure the grid is emptied rather than left showing the previous sale's
                // history. The exception is logged, not shown to the user.
                gridHistoricoGarantia.ItemsSource = null;
                Pdv_2._0.Services.ErroTecnicoService.Registrar(
                    "FrmUltimasVendas.CarregarHistoricoGarantia", ex);
            }
            finally
            {
                // Runs on both the success and the error path, so the connection is closed either
                // way.
                con.FecharConexao();
            }
        }

        // --- 2. CARREGAR ITENS DA VENDA (COM HISTÓRICO DE CORTESIAS) ---
        private void CarregarItensVenda(int idVenda)
        {
            try
            {
                con.AbrirConexao();

                // O SELECT que raspa de todos os buracos de uma vez:
                string sql = @"
                    SELECT
                        dados.id_item,
                        dados.id_produto,
                        dados.nome_produto,
                        dados.unidade,
                        dados.quantidade_original AS quantidade,
                        GREATEST(dados.quantidade_fisica - dados.quantidade_devolvida, 0) AS quantidade_disponivel,
                        dados.quantidade_devolvida,
                        dados.valor_unitario,
                        dados.subtotal_original AS subtotal,
                        CASE
                            WHEN dados.quantidade_devolvida >= dados.quantidade_fisica
                                 AND dados.quantidade_devolvida > 0 THEN 'DEVOLVIDO'
                            WHEN dados.quantidade_devolvida > 0 THEN 'PARCIAL'
                            WHEN dados.quantidade_fisica <= 0 THEN 'PENDENTE'
                            ELSE 'ATIVO'
                        END AS situacao
                    FROM (
                        SELECT
                            i.id AS id_item,
                            i.id_produto,
                            COALESCE(NULLIF(i.nome_produto, ''), p.descricao, 'PRODUTO') AS nome_produto,
                            COALESCE(NULLIF(p.unidade, ''), 'UN') AS unidade,
                            i.quantidade AS quantidade_original,
                            i.valor_unitario,
                            i.subtotal AS subtotal_original,
                            (
                                CASE
                                    WHEN IFNULL(i.quantidade_entregue, 0) = 0 AND IFNULL(i.quantidade_credito, 0) = 0
                                        THEN i.quantidade
                                    ELSE IFNULL(i.quantidade_entregue, 0)
                                END
                                + IFNULL((
                                    SELECT SUM(cc.quantidade_retirada)
                                    FROM cliente_credito_produtos cc
                                    WHERE cc.id_item_venda = i.id
                                ), 0)
                            ) AS quantidade_fisica,
                            (
                                IFNULL(i.quantidade_devolvida_garantia, 0)
                                + IFNULL(i.quantidade_cancelada_fiado, 0)
                            ) AS quantidade_devolvida
                        FROM itens_venda i
                        LEFT JOIN produtos p ON i.id_produto = p.id
                        WHERE i.id_venda = @idVenda
                    ) dados";


                // The first query fills dt with one row per sale item. The second query below only
                // adds adjustment rows to the same table.
                MySqlCommand cmdItens = new MySqlCommand(sql, con.con);
                cmdItens.Parameters.AddWithValue("@idVenda", idVenda);
                MySqlDataAdapter adapter = new MySqlDataAdapter(cmdItens);
                DataTable dt = new DataTable();
                adapter.Fill(dt);

                // Reads the sale header and the sum of its customer-credit movements whose tipo is
                // USO, in any letter case. These values are used below to explain the gap between
                // the item subtotals and the charged total.
                MySqlCommand cmdDesc = new MySqlCommand(@"
SELECT
    v.valor_total,
    v.desconto,
    v.acrescimo,
    IFNULL((
        SELECT SUM(m.valor)
        FROM cliente_credito_valor_movimentos m
        WHERE m.id_venda = v.id
          AND UPPER(IFNULL(m.tipo, '')) = 'USO'
    ), 0) AS credito_cliente_usado
FROM vendas v
WHERE v.id = @idVenda", con.con);
                cmdDesc.Parameters.AddWithValue("@idVenda", idVenda);
                using (var reader = cmdDesc.ExecuteReader())
                {
                    // If no sale row is found, no adjustment rows are added and only the item rows
                    // are shown.
                    if (reader.Read())
                    {
                        decimal totalCobrado = Convert.ToDecimal(reader["valor_total"]);
                        decimal descontoAgregado = Convert.ToDecimal(reader["desconto"]);
                        decimal acrescimoAgregado = Convert.ToDecimal(reader["acrescimo"]);
                        decimal creditoClienteUsado = Convert.ToDecimal(reader["credito_cliente_usado"]);

                        // NULL subtotals count as zero in the item sum.
                        decimal subtotalItens = dt.AsEnumerable()
                            .Sum(r => r["subtotal"] == DBNull.Value
                                ? 0m
                                : Convert.ToDecimal(r["subtotal"]));

                        // The difference between the charged total and the item sum is split into
                        // an amount above the items and an amount below them; at most one of the
                        // two is positive. Each part is then taken out of the stored discount and
                        // surcharge, so only the portion not already reflected in the total is
                        // shown. Example: items 100, acrescimo 15, desconto 0, total 115 gives
                        // creditoDoProduto 15, saldoParaDesconto 0 and saldoParaAcrescimo 15.
                        decimal creditoDoProduto = Math.Max(0, totalCobrado - subtotalItens);
                        decimal excessoDoProduto = Math.Max(0, subtotalItens - totalCobrado);

                        decimal saldoParaDesconto = Math.Max(0, descontoAgregado - creditoDoProduto);
                        decimal saldoParaAcrescimo = Math.Max(0, acrescimoAgregado - excessoDoProduto);

                        // Customer credit is capped at the remaining discount, and only the rest
                        // is shown as discount. Example: items 100, desconto 10, credit used 4,
                        // total 90 gives excesso 10, saldoParaDesconto 10, a credit row of -4 and
                        // a discount row of -6. The grid then sums to 90.
                        creditoClienteUsado = Math.Min(saldoParaDesconto, creditoClienteUsado);
                        decimal descontoVisivel = Math.Max(0, saldoParaDesconto - creditoClienteUsado);

                        // Synthetic rows carry id 0 and situacao AJUSTE, which keeps them apart
                        // from real items. They are added in a fixed order: surcharge, then
                        // customer credit, then discount.
                        if (saldoParaAcrescimo > 0)
                        {
                            var rowAcresc = dt.NewRow();
                            rowAcresc["id_item"] = 0;        // ID zero para não bagunçar botões
                            rowAcresc["id_produto"] = 0;
                            rowAcresc["nome_produto"] = "➕ ACRÉSCIMO / FRETE";
                            rowAcresc["unidade"] = "UN";
                            rowAcresc["quantidade"] = 1;     // Quantidade 1 fixa
                            rowAcresc["quantidade_disponivel"] = 0;
                            rowAcresc["quantidade_devolvida"] = 0;
                            rowAcresc["subtotal"] = saldoParaAcrescimo; // O dinheiro cobrado
                            rowAcresc["situacao"] = "AJUSTE";           // Status para o AgruparSituacoes

                            dt.Rows.Add(rowAcresc);
                        }

                        if (creditoClienteUsado > 0)
                        {
                            var rowCreditoCliente = dt.NewRow();
                            rowCreditoCliente["id_item"] = 0;
                            rowCreditoCliente["id_produto"] = 0;
                            rowCreditoCliente["nome_produto"] = "CRÉDITO DO CLIENTE UTILIZADO";
                            rowCreditoCliente["unidade"] = "UN";
                            rowCreditoCliente["quantidade"] = 1;
                            rowCreditoCliente["quantidade_disponivel"] = 0;
                            rowCreditoCliente["quantidade_devolvida"] = 0;
                            // The credit row has a negative subtotal, so it reduces the grid total
                            // in the same way the discount row does.
                            rowCreditoCliente["subtotal"] = -creditoClienteUsado;
                            rowCreditoCliente["situacao"] = "AJUSTE";

                            dt.Rows.Add(rowCreditoCliente);
                        }

                        if (descontoVisivel > 0)
                        {
                            // ----------------------------------------------------
                            // INJEÇÃO DA LINHA DO DESCONTO FINAL
                            // ----------------------------------------------------
                            DataRow rowDesc = dt.NewRow();

                            rowDesc["id_item"] = 0;          // ID zero (Janela de Cupom vai ignorar)
                            rowDesc["id_produto"] = 0;
                            rowDesc["nome_produto"] = "➖ DESCONTO APLICADO";
                            rowDesc["unidade"] = "UN";
                            rowDesc["quantidade"] = 1;       // Quantidade 1 fixa
                            rowDesc["quantidade_disponivel"] = 0;
                            rowDesc["quantidade_devolvida"] = 0;

                            // O PULO DO GATO: Subtotal negativo!
                            rowDesc["subtotal"] = -descontoVisivel;

                            // Coloca a venda nas mãos do nosso agrupador novo mágico
                            rowDesc["situacao"] = "AJUSTE";

                            dt.Rows.Add(rowDesc);
                        }
                    }
                }
                // The item rows and any adjustment rows both go through CriarTabelaItensFormatada
                // before the grid is bound.
                gridItens.ItemsSource = CriarTabelaItensFormatada(dt).DefaultView;
            }
            catch (Exception ex)
            {
                // Se der erro, limpa a grade e registra o erro
                gridItens.ItemsSource = null;
                Pdv_2._0.Services.ErroTecnicoService.Registrar(
                    "FrmUltimasVendas.CarregarItensVenda", ex);
            }
            finally { con.FecharConexao(); }
        }

        /// <summary>
        /// The permission check comes first, so a user without rights is refused even when no sale
        /// is selected. After that, nothing happens without a selected row.
        /// </summary>
        private void BtnCancelarVenda_Click(object sender, RoutedEventArgs e)
        {
            if (!Pdv_2._0.Services.PermissaoService.Exigir(
                    "cancelar_venda",
                    "Cancelar venda"))
            {
                return;
            }

            if (gridVendas.SelectedItem is not DataRowView vendaSelecionada) return;

            int idVenda = Convert.ToInt32(vendaSelecionada["id"]);
            // status_original is used when that column exists, otherwise status. The value is
            // uppercased so "CANCELADA" matches regardless of how it was stored.
            string statusAtual = (vendaSelecionada.Row.Table.Columns.Contains("status_original")
                ? vendaSelecionada["status_original"].ToString()
                : vendaSelecionada["status"].ToString()).ToUpper();

            // 1. Valida se já está cancelada localmente
            if (statusAtual == "CANCELADA")
            {
                MensagemBox.Show("Esta venda já está cancelada!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The next checks each block with a warning, in this order: linked delivery, exchange
            // or return, credit sale with a payment received, then a closed cash shift. All of
            // them run before anything is changed in the database or at SEFAZ.
            if (VendaPossuiEntregaVinculada(idVenda))
            {
                MensagemBox.Show(
                    "OPERAÇÃO BLOQUEADA!\n\n" +
                    "Esta venda possui uma entrega vinculada e não pode ser cancelada ou excluída por esta tela.\n\n" +
                    "Faça o cancelamento pela Central de Entregas para que a entrega, o estoque e o financeiro sejam tratados juntos.",
                    "Venda com entrega vinculada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (VendaPossuiTrocaOuDevolucao(idVenda))
            {
                MensagemBox.Show(
                    "OPERAÇÃO BLOQUEADA!\n\n" +
                    "Esta venda já possui troca/devolução registrada.\n\n" +
                    "Para evitar devolver estoque ou dinheiro duas vezes, ela não pode mais ser cancelada. " +
                    "Use o histórico da troca/devolução para conferência.",
                    "Venda com troca/devolução",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (VendaFiadaPossuiRecebimento(idVenda))
            {
                MensagemBox.Show(
                    "OPERAÇÃO BLOQUEADA!\n\n" +
                    "Esta venda fiada ja possui valor recebido.\n\n" +
                    "Ela nao pode ser cancelada como se nunca tivesse existido, pois isso apagaria um recebimento real do caixa. " +
                    "Para troca ou garantia, use Contas a Receber.",
                    "Fiado com recebimento",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // 2. Verifica se o Caixa está FECHADO
            // (Se o caixa já foi fechado, não faz sentido estornar a venda, pois o caixa já bateu)
            try
            {
                con.AbrirConexao();
                // The cash shift is found through vendas.id_caixa. A sale with no matching caixa
                // returns null and passes this check.
                string sqlCaixa = "SELECT c.status FROM caixa c " +
                                  "INNER JOIN vendas v ON c.id = v.id_caixa " +
                                  "WHERE v.id = @idVenda LIMIT 1";

                using (var cmd = new MySqlCommand(sqlCaixa, con.con))
                {
                    cmd.Parameters.AddWithValue("@idVenda", idVenda);
                    object obj = cmd.ExecuteScalar();

                    // "Fechado" is matched case-insensitively. Any other status, or no row at all,
                    // lets the cancellation continue.
                    if (obj != null && obj.ToString().Equals("Fechado", StringComparison.OrdinalIgnoreCase))
                    {
                        MensagemBox.Show(
                            "OPERAÇÃO BLOQUEADA!\n\n" +
                            "Não é possível cancelar esta venda porque o turno do caixa em que ela " +
                            "foi realizada já foi FECHADO.\n\n" +
                            "Para devolver ou trocar produtos, use Troca/Garantia (F7). Se houver devolução " +
                            "em dinheiro, o sistema registrará a sangria no caixa atual.",
                            "Caixa Encerrado",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MensagemBox.Show("Erro ao verificar o status do caixa: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
                return; // Trava de segurança: se deu erro ao ler o banco, não deixa cancelar
            }
            finally
            {
                con.FecharConexao();
            }

            // 3. Prepara os dados da nota para validação
            string chaveNfce = vendaSelecionada["chave_nfe"]?.ToString() ?? "";
            string protocolo = vendaSelecionada["protocolo_nfe"]?.ToString() ?? "";
            DateTime dataVenda = Convert.ToDateTime(vendaSelecionada["data_venda"]);

            // Calcula há quanto tempo foi a venda
            var tempoDecorrido = DateTime.Now - dataVenda;

            // A SEFAZ só permite cancelar NFC-e em até 30 minutos
            if (!string.IsNullOrEmpty(chaveNfce) && tempoDecorrido.TotalMinutes > 30)
            {
                MensagemBox.Show(
                    "O prazo limite da SEFAZ para cancelar uma NFC-e é de 30 minutos.\n\n" +
                    "Para estornar esta venda, você precisará emitir uma NF-e de Devolução pelo sistema retaguarda.",
                    "Prazo Excedido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // A customer credit destination is offered only when the sale has a customer id above
            // zero and there is something to refund.
            bool clienteVinculado =
                vendaSelecionada.Row.Table.Columns.Contains("id_cliente") &&
                vendaSelecionada["id_cliente"] != DBNull.Value &&
                Convert.ToInt32(vendaSelecionada["id_cliente"]) > 0;
            string nomeClienteEstorno = vendaSelecionada.Row.Table.Columns.Contains("nome_cliente")
                ? vendaSelecionada["nome_cliente"]?.ToString() ?? string.Empty
                : string.Empty;
            // The refundable balances of the sale are summed into the total refund amount.
            var saldosEstorno = ObterSaldosEstornoVenda(idVenda);
            decimal valorTotalEstorno = saldosEstorno.Sum(saldo => saldo.Disponivel);
            // The 0.009 threshold treats anything below one cent as nothing to refund. In that
            // case no parcels are apportioned and an empty array is passed on.
            var parcelasEstorno = valorTotalEstorno > 0.009m
                ? EstornoPagamentoService.Ratear(saldosEstorno, valorTotalEstorno)
                : Array.Empty<ParcelaEstorno>();
            // The last argument tells the dialog whether any parcel was paid electronically. A
            // null result means the user backed out, and nothing has been changed yet.
            var destino = SolicitarDestinoFinanceiroCancelamento(
                idVenda,
                valorTotalEstorno,
                EstornoPagamentoService.Resumir(parcelasEstorno),
                clienteVinculado && valorTotalEstorno > 0.009m,
                nomeClienteEstorno,
                parcelasEstorno.Any(parcela => parcela.Eletronico));
            if (!destino.HasValue)
                return;

            bool gerarCreditoCliente = destino.Value == DestinoFinanceiroCancelamento.CreditoCliente;
            bool devolverEmDinheiro = destino.Value == DestinoFinanceiroCancelamento.DevolverEmDinheiro;
            // A cash refund of an electronic payment needs the extra abrir_sangria permission. It
            // is requested only in that case.
            if (devolverEmDinheiro &&
                parcelasEstorno.Any(parcela => parcela.Eletronico) &&
                !PermissaoService.Exigir(
                    "abrir_sangria",
                    "Devolver em dinheiro uma venda paga eletronicamente"))
            {
                return;
            }
            string comprovanteEstorno = string.Empty;
            // For any destination other than customer credit or cash, a refund receipt must be
            // entered; if the user cancels, the cancellation stops. For credit and cash,
            // comprovanteEstorno stays empty.
            if (!gerarCreditoCliente &&
                !devolverEmDinheiro &&
                !SolicitarComprovanteEstornoCancelamento(
                    idVenda,
                    out comprovanteEstorno))
            {
                return;
            }

            // ========================================================
            // VALIDAÇÃO FISCAL ELITE (CANCELAMENTO SEFAZ)
            // ========================================================
            if (!string.IsNullOrEmpty(chaveNfce))
            {
                // Without a protocol, SEFAZ cannot be asked to cancel, so the cancellation stops
                // before any change.
                if (string.IsNullOrEmpty(protocolo))
                {
                    MensagemBox.Show("Falta o Número do Protocolo (nProt) desta venda. Não é possível cancelar na SEFAZ.", "Erro de Dados", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Motivo padrão do cancelamento
                string motivo = "CLIENTE DESISTIU DA COMPRA ANTES DE SAIR DA LOJA";

                var nfceService = new NfceService();
                string retorno;

                // SEFAZ is called only after every local guard and user choice has passed. A
                // refusal returns here, and the sale stays intact in the database.
                bool cancelouSefaz = nfceService.CancelarNFCe(chaveNfce, protocolo, motivo, out retorno);

                if (!cancelouSefaz)
                {
                    MensagemBox.Show($"Erro ao cancelar NFC-e na SEFAZ:\n\n{retorno}\n\nA venda NÃO foi estornada localmente.", "Erro Fiscal", MessageBoxButton.OK, MessageBoxImage.Error);
                    return; // Trava o cancelamento local, pois a SEFAZ negou o pedido!
                }

                // Se chegou aqui, a SEFAZ aceitou o cancelamento. Vamos registrar isso no seu sistema de logs.
                Pdv_2._0.Services.LogService.Registrar(Sessao.NomeUsuario, "CANCELAR NOTA", $"NFC-e cancelada com sucesso na SEFAZ. Chave: {chaveNfce}");
            }

            // Chama o método de banco de dados APÓS o sucesso da SEFAZ (ou se não tiver chave nenhuma)
            if (CancelarVendaNoBanco(
                    idVenda,
                    comprovanteEstorno,
                    destino.Value,
                    out bool estornoSuprimidoTerminal))
            {
                // When the out flag is set, the cancelled receipt is not printed automatically, so
                // the drawer does not open. A log entry records this, and the receipt stays
                // available in the history.
                if (!estornoSuprimidoTerminal)
                    ImprimirCupomDireto(idVenda, "CANCELADA");
                else
                    Pdv_2._0.Services.LogService.Registrar(
                        Sessao.NomeUsuario,
                        "CANCELAMENTO ELETRONICO",
                        $"Venda #{idVenda}: impressão automática suprimida para não abrir a gaveta. Cupom cancelado disponível no histórico.");
            }
        }
    }
}
