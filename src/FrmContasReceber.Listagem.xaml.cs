/*
 * Shows the open credit-sale ("fiado") receivables in this window, one row per customer, and lets
 * the user drill down into each customer's accounts and the items of each account. ListarContas
 * fills gridContas; selecting a row there stores clienteSelecionadoId and clienteSelecionadoNome
 * and calls CarregarDetalhesDoCliente, which fills gridDetalhes; selecting an account there stores
 * contaSelecionadaId and loads its items and receipts. The search box and the guarantee checkbox
 * feed both queries and re-run the listing when they change. Each query opens the shared
 * connection con and closes it in a finally block. The two print buttons read the current grid
 * selections.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0 {
    public partial class FrmContasReceber : Window, ITemaLocalAplicavel, System.Windows.Markup.IComponentConnector {

        /// <summary>
        /// Builds the per-customer summary, binds it to gridContas, totals the outstanding balance
        /// and tries to reselect the customer who was selected before the reload. An empty or blank
        /// nomeCliente lists every matching customer with no text filter.
        /// </summary>
        private void ListarContas(string nomeCliente = "") {
            try {
                // The selection is copied before the grid is rebound. Replacing ItemsSource can
                // clear the grid's selection and fire GridContas_SelectionChanged, which resets
                // these fields through LimparSelecaoAtual.
                int clienteAtivoId = clienteSelecionadoId;
                string clienteAtivoNome = clienteSelecionadoNome;
                // The null-conditional treats a checkbox that does not exist yet as unchecked, so
                // a reload during window construction still works.
                bool incluirQuitadasGarantia = chkIncluirQuitadasGarantia?.IsChecked == true;
                con.AbrirConexao();

                // Returns one row per customer. Only 'Pendente' rows add to valor, valor_pago and
                // saldo_devedor, so a customer listed only because of paid guarantee sales shows
                // zero. ultima_compra uses the sale date, or the due date minus 30 days when there
                // is no linked sale. The two correlated subqueries find the most recent fiado
                // receipt movement, linked either through recebimentos_fiado_rateios or directly
                // by id_conta_receber. They match the customer by id when the id is positive and
                // by display name otherwise. The OR branch brings in paid accounts from the last
                // 90 days that still have at least one item not cancelled on credit, only when the
                // checkbox is on.
                string sql = @"
                    SELECT
                        MIN(c.id) AS id,
                        IFNULL(c.id_cliente, 0) AS id_cliente,
                        COALESCE(NULLIF(cl.nome, ''), c.cliente) AS cliente,
                        SUM(CASE WHEN c.status = 'Pendente' THEN c.valor ELSE 0 END) AS valor,
                        SUM(CASE WHEN c.status = 'Pendente' THEN IFNULL(c.valor_pago, 0) ELSE 0 END) AS valor_pago,
                        SUM(CASE WHEN c.status = 'Pendente' THEN c.valor - IFNULL(c.valor_pago, 0) ELSE 0 END) AS saldo_devedor,
                        MAX(IFNULL(v.data_venda, DATE_SUB(c.data_vencimento, INTERVAL 30 DAY))) AS ultima_compra,
                        (
                            SELECT mUlt.data_hora
                            FROM movimentacoes mUlt
                            WHERE (mUlt.origem LIKE 'RECEBIMENTO_FIADO%' OR mUlt.tipo LIKE '%Fiado%')
                              AND (
                                    EXISTS (
                                        SELECT 1
                                        FROM recebimentos_fiado_rateios rUlt
                                        INNER JOIN contas_receber cUlt ON cUlt.id = rUlt.id_conta_receber
                                        WHERE rUlt.id_movimentacao = mUlt.id
                                          AND (
                                                (IFNULL(c.id_cliente, 0) > 0 AND cUlt.id_cliente = IFNULL(c.id_cliente, 0))
                                             OR (IFNULL(c.id_cliente, 0) = 0 AND cUlt.cliente = COALESCE(NULLIF(cl.nome, ''), c.cliente))
                                          )
                                    )
                                 OR EXISTS (
                                        SELECT 1
                                        FROM contas_receber cUlt
                                        WHERE cUlt.id = mUlt.id_conta_receber
                                          AND (
                                                (IFNULL(c.id_cliente, 0) > 0 AND cUlt.id_cliente = IFNULL(c.id_cliente, 0))
                                             OR (IFNULL(c.id_cliente, 0) = 0 AND cUlt.cliente = COALESCE(NULLIF(cl.nome, ''), c.cliente))
                                          )
                                    )
                              )
                            ORDER BY mUlt.data_hora DESC, mUlt.id DESC
                            LIMIT 1
                        ) AS data_recebimento,
                        IFNULL((
                            SELECT ABS(mUlt.valor)
                            FROM movimentacoes mUlt
                            WHERE (mUlt.origem LIKE 'RECEBIMENTO_FIADO%' OR mUlt.tipo LIKE '%Fiado%')
                              AND (
                                    EXISTS (
                                        SELECT 1
                                        FROM recebimentos_fiado_rateios rUlt
                                        INNER JOIN contas_receber cUlt ON cUlt.id = rUlt.id_conta_receber
                                        WHERE rUlt.id_movimentacao = mUlt.id
                                          AND (
                                                (IFNULL(c.id_cliente, 0) > 0 AND cUlt.id_cliente = IFNULL(c.id_cliente, 0))
                                             OR (IFNULL(c.id_cliente, 0) = 0 AND cUlt.cliente = COALESCE(NULLIF(cl.nome, ''), c.cliente))
                                          )
                                    )
                                 OR EXISTS (
                                        SELECT 1
                                        FROM contas_receber cUlt
                                        WHERE cUlt.id = mUlt.id_conta_receber
                                          AND (
                                                (IFNULL(c.id_cliente, 0) > 0 AND cUlt.id_cliente = IFNULL(c.id_cliente, 0))
                                             OR (IFNULL(c.id_cliente, 0) = 0 AND cUlt.cliente = COALESCE(NULLIF(cl.nome, ''), c.cliente))
                                          )
                                    )
                              )
                            ORDER BY mUlt.data_hora DESC, mUlt.id DESC
                            LIMIT 1
                        ), 0) AS ultimo_pagamento_valor
                    FROM contas_receber c
                    LEFT JOIN cliente cl ON c.id_cliente = cl.id
                    LEFT JOIN vendas v ON c.id_venda = v.id
                    WHERE (
                            c.status = 'Pendente'
                         OR (
                                @incluirQuitadasGarantia = 1
                            AND c.status = 'Pago'
                            AND IFNULL(v.data_venda, DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)) >= DATE_SUB(CURDATE(), INTERVAL 90 DAY)
                            AND EXISTS (
                                SELECT 1
                                FROM itens_venda ivGarantia
                                WHERE ivGarantia.id_venda = c.id_venda
                                  AND IFNULL(ivGarantia.cancelado_fiado, 0) = 0
                                  AND ivGarantia.quantidade > IFNULL(ivGarantia.quantidade_cancelada_fiado, 0)
                            )
                         )
                    )";

                // The filter is appended inside WHERE, before GROUP BY, so it removes account rows
                // before they are summed. Searching for a product name therefore shows each
                // customer with only the balance of the sales that contain it. For example,
                // accounts of 100 and 50 where only the 50 sale has the product list the customer
                // as 50.
                if (!string.IsNullOrWhiteSpace(nomeCliente)) {
                    sql += @"
                        AND (
                            COALESCE(NULLIF(cl.nome, ''), c.cliente) LIKE @busca
                            OR CAST(c.id_venda AS CHAR) LIKE @busca
                            OR EXISTS (
                                SELECT 1
                                FROM itens_venda iv
                                WHERE iv.id_venda = c.id_venda
                                  AND IFNULL(iv.cancelado_fiado, 0) = 0
                                  AND iv.quantidade > IFNULL(iv.quantidade_cancelada_fiado, 0)
                                  AND iv.nome_produto LIKE @busca
                            )
                        )";
                }

                // Groups by id and display name together. Customers without an id (id 0) are split
                // apart by name, and a registered customer stays one group.
                sql += @"
                    GROUP BY IFNULL(c.id_cliente, 0), COALESCE(NULLIF(cl.nome, ''), c.cliente)
                    ORDER BY COALESCE(NULLIF(cl.nome, ''), c.cliente) ASC";

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con)) {
                    // Passed as 1 or 0 because the SQL compares it with "= 1".
                    cmd.Parameters.AddWithValue("@incluirQuitadasGarantia", incluirQuitadasGarantia ? 1 : 0);

                    if (!string.IsNullOrWhiteSpace(nomeCliente)) {
                        // The text is wrapped in % for a contains match. Any % or _ the user types
                        // also acts as a LIKE wildcard.
                        cmd.Parameters.AddWithValue("@busca", "%" + nomeCliente + "%");
                    }

                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd)) {
                        DataTable dt = new DataTable();
                        da.Fill(dt);

                        gridContas.ItemsSource = dt.DefaultView;

                        // Adds up only positive balances, so zero-balance guarantee groups and any
                        // negative saldo are left out. For example, saldos of 150, 0 and -10 give
                        // a total of 150.
                        totalGeralReceber = dt.AsEnumerable()
                            .Where(row => row.Field<decimal>("saldo_devedor") > 0)
                            .Sum(row => row.Field<decimal>("saldo_devedor"));

                        // "C2" formats using the current culture's currency symbol and separators.
                        lblTotalReceber.Text = totalGeralReceber.ToString("C2");

                        // When the previous customer is no longer in the result, for example after
                        // the search filtered them out, all selection state and detail grids are
                        // cleared.
                        if (!RestaurarSelecao(dt, clienteAtivoId, clienteAtivoNome)) {
                            LimparSelecaoAtual();
                        }
                    }
                }
            } catch (Exception ex) {
                MensagemBox.Show("Erro ao carregar contas a receber: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            } finally {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Scans the rows in view order and selects the first one for the remembered customer.
        /// Setting SelectedItem raises GridContas_SelectionChanged, which reloads that customer's
        /// details. Returns false for an empty table or when no row matches.
        /// </summary>
        private bool RestaurarSelecao(DataTable dt, int idCliente, string nomeCliente) {
            if (dt.Rows.Count == 0) {
                return false;
            }

            foreach (DataRowView rowView in dt.DefaultView) {
                int idLinha = Convert.ToInt32(rowView["id_cliente"]);
                string nomeLinha = rowView["cliente"]?.ToString() ?? string.Empty;

                // A positive id matches by id only. With id 0 the match is a case-insensitive name
                // comparison, and a blank name never matches. For example, id 0 and "maria" select
                // a row named "MARIA".
                bool mesmoCliente = idCliente > 0
                    ? idLinha == idCliente
                    : (!string.IsNullOrWhiteSpace(nomeCliente) &&
                       string.Equals(nomeLinha, nomeCliente, StringComparison.OrdinalIgnoreCase));

                if (!mesmoCliente) {
                    continue;
                }

                gridContas.SelectedItem = rowView;
                gridContas.ScrollIntoView(rowView);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every text change runs the full summary query again with the current text.
        /// </summary>
        private void txtBuscar_TextChanged(object sender, TextChangedEventArgs e) {
            ListarContas(txtBuscar.Text);
        }

        /// <summary>
        /// Runs the listing again with the current search text so the checkbox and the search stay
        /// combined.
        /// </summary>
        private void FiltroGarantia_Changed(object sender, RoutedEventArgs e) {
            ListarContas(txtBuscar.Text);
        }

        /// <summary>
        /// SelectedItem is null when the selection is cleared, including when the grid is rebound.
        /// In that case all customer state is reset rather than kept from the old row.
        /// </summary>
        private void GridContas_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            DataRowView row = gridContas.SelectedItem as DataRowView;
            if (row == null) {
                LimparSelecaoAtual();
                return;
            }

            clienteSelecionadoId = Convert.ToInt32(row["id_cliente"]);
            clienteSelecionadoNome = row["cliente"]?.ToString() ?? string.Empty;
            
            // The balance comes from the summary row, so it reflects only the pending accounts
            // that passed the current search.
            AtualizarResumoSelecao(Convert.ToDecimal(row["saldo_devedor"]));
            CarregarDetalhesDoCliente(clienteSelecionadoId, clienteSelecionadoNome);
        }

        /// <summary>
        /// On the first click on an unselected row, selects it and marks the event handled so the
        /// click does not continue into the grid. A click on a row that is already selected passes
        /// through untouched.
        /// </summary>
        private void GridContas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DataGridRow row = EncontrarAncestral<DataGridRow>(e.OriginalSource as DependencyObject);
            // Returns when EncontrarAncestral yields no row or the row has no item, so the grid
            // handles those clicks normally.
            if (row?.Item == null) {
                return;
            }

            if (!row.IsSelected) {
                gridContas.SelectedItem = row.Item;
                row.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Fills the summary labels for the current customer. A blank name shows the neutral
        /// placeholder text instead of an empty title.
        /// </summary>
        private void AtualizarResumoSelecao(decimal saldoDevedor) {
            lblSaldoSelecionado.Text = saldoDevedor.ToString("C2");
            lblClienteDividaSelecionado.Text = string.IsNullOrWhiteSpace(clienteSelecionadoNome)
                ? "Selecione um cliente"
                : clienteSelecionadoNome;
            lblTituloDetalhes.Text = string.IsNullOrWhiteSpace(clienteSelecionadoNome)
                ? "Compras do Cliente"
                : "Compras do Cliente - " + clienteSelecionadoNome;
        }

        /// <summary>
        /// Resets every piece of selection state and empties the three detail grids. The selection
        /// in gridContas itself is left as it is.
        /// </summary>
        private void LimparSelecaoAtual() {
            clienteSelecionadoId = 0;
            clienteSelecionadoNome = string.Empty;
            contaSelecionadaId = 0;
            gridItensCompra.ItemsSource = null;
            gridRecebimentos.ItemsSource = null;
            gridDetalhes.ItemsSource = null;
            lblSaldoSelecionado.Text = "R$ 0,00";
            lblClienteDividaSelecionado.Text = "Selecione um cliente";
            lblTituloDetalhes.Text = "Compras do Cliente";
            lblAvisoAtraso.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears only the account-level state, keeping the selected customer and gridDetalhes.
        /// </summary>
        private void LimparDetalhesDaCompra() {
            contaSelecionadaId = 0;
            gridItensCompra.ItemsSource = null;
            gridRecebimentos.ItemsSource = null;
        }

        /// <summary>
        /// Lists the individual accounts of one customer in gridDetalhes and sets the overdue
        /// warning. It reads the search text and checkbox directly so the detail list follows the
        /// same filters as the summary.
        /// </summary>
        private void CarregarDetalhesDoCliente(int idCliente, string nomeCliente) {
            try {
                // A null box yields an empty term, which turns the text filter off through
                // @temBusca.
                string termoBusca = txtBuscar?.Text?.Trim() ?? string.Empty;
                bool incluirQuitadasGarantia = chkIncluirQuitadasGarantia?.IsChecked == true;

                con.AbrirConexao();
                // The LEFT JOIN to itens_venda repeats an account once per item, and GROUP BY c.id
                // folds them back together. GROUP_CONCAT DISTINCT lists each item name once, with
                // fallbacks to the account description and then '(SEM ITENS)'. valor_produtos is
                // the account value minus delivery fees, floored at 0: 100 with fees of 12 gives
                // 88, and fees of 120 give 0. A positive @idCliente also matches rows that have no
                // id but carry the same name. Accounts with a card surcharge movement appear
                // whatever their status. When the customer's name matches the search, all of their
                // accounts are kept.
                using (MySqlCommand cmd = new MySqlCommand(@"
                    SELECT
                        c.id,
                        c.id_venda,
                        IFNULL(v.data_venda, DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)) AS data_compra,
                        c.data_recebimento AS data_ultimo_recebimento,
                        COALESCE(
                            NULLIF(GROUP_CONCAT(
                                DISTINCT COALESCE(NULLIF(i.nome_produto, ''), p.descricao, '(ITEM SEM DESCRICAO)')
                                ORDER BY i.id
                                SEPARATOR ' | '
                            ), ''),
                            NULLIF(c.descricao, ''),
                            '(SEM ITENS)'
                        ) AS itens_resumo,
                        GREATEST(0, c.valor - IFNULL((
                            SELECT SUM(eProdutos.taxa)
                            FROM entregas eProdutos
                            WHERE eProdutos.id_venda = c.id_venda
                        ), 0)) AS valor_produtos,
                        IFNULL(v.desconto, 0) AS desconto,
                        IFNULL((
                            SELECT SUM(eTaxa.taxa)
                            FROM entregas eTaxa
                            WHERE eTaxa.id_venda = c.id_venda
                        ), 0) AS taxa_entrega,
                        c.valor AS valor_original,
                        IFNULL(c.valor_pago, 0) AS valor_recebido,
                        (c.valor - IFNULL(c.valor_pago, 0)) AS saldo_devedor,
                        IFNULL((
                            SELECT SUM(mAcrescimo.valor)
                            FROM movimentacoes mAcrescimo
                            WHERE mAcrescimo.id_conta_receber = c.id
                              AND mAcrescimo.origem LIKE 'RECEBIMENTO_FIADO_ACRESCIMO%'
                        ), 0) AS acrescimo_cartao,
                        c.status
                    FROM contas_receber c
                    LEFT JOIN vendas v ON c.id_venda = v.id
                    LEFT JOIN itens_venda i ON c.id_venda = i.id_venda
                        AND IFNULL(i.cancelado_fiado, 0) = 0
                        AND i.quantidade > IFNULL(i.quantidade_cancelada_fiado, 0)
                    LEFT JOIN produtos p ON i.id_produto = p.id
                    WHERE (
                            (@idCliente > 0 AND (c.id_cliente = @idCliente OR ((c.id_cliente IS NULL OR c.id_cliente = 0) AND c.cliente = @nomeCliente)))
                         OR (@idCliente = 0 AND c.cliente = @nomeCliente)
                          )
                      AND (
                            c.status = 'Pendente'
                         OR EXISTS (
                                SELECT 1
                                FROM movimentacoes mAcrescimo
                                WHERE mAcrescimo.id_conta_receber = c.id
                                  AND mAcrescimo.origem LIKE 'RECEBIMENTO_FIADO_ACRESCIMO%'
                         )
                         OR (
                                @incluirQuitadasGarantia = 1
                            AND c.status = 'Pago'
                            AND IFNULL(v.data_venda, DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)) >= DATE_SUB(CURDATE(), INTERVAL 90 DAY)
                            AND EXISTS (
                                SELECT 1
                                FROM itens_venda ivGarantia
                                WHERE ivGarantia.id_venda = c.id_venda
                                  AND IFNULL(ivGarantia.cancelado_fiado, 0) = 0
                                  AND ivGarantia.quantidade > IFNULL(ivGarantia.quantidade_cancelada_fiado, 0)
                            )
                         )
                      )
                      AND (
                            @temBusca = 0
                         OR @nomeCliente LIKE @busca
                         OR CAST(c.id_venda AS CHAR) LIKE @busca
                         OR EXISTS (
                                SELECT 1
                                FROM itens_venda ivBusca
                                WHERE ivBusca.id_venda = c.id_venda
                                  AND IFNULL(ivBusca.cancelado_fiado, 0) = 0
                                  AND ivBusca.quantidade > IFNULL(ivBusca.quantidade_cancelada_fiado, 0)
                                  AND ivBusca.nome_produto LIKE @busca
                            )
                      )
                    GROUP BY
                        c.id,
                        c.id_venda,
                        IFNULL(v.data_venda, DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)),
                        c.data_recebimento,
                        c.descricao,
                        c.valor,
                        c.valor_pago,
                        v.desconto,
                        c.status
                    ORDER BY data_compra DESC, c.id DESC", con.con)) {
                    cmd.Parameters.AddWithValue("@idCliente", idCliente);
                    cmd.Parameters.AddWithValue("@nomeCliente", nomeCliente);
                    cmd.Parameters.AddWithValue("@incluirQuitadasGarantia", incluirQuitadasGarantia ? 1 : 0);
                    // @busca is always bound, even as "%%", and @temBusca = 0 makes the search
                    // clause pass every row.
                    cmd.Parameters.AddWithValue("@temBusca", !string.IsNullOrWhiteSpace(termoBusca) ? 1 : 0);
                    cmd.Parameters.AddWithValue("@busca", $"%{termoBusca}%");
                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd)) {
                        DataTable dt = new DataTable();
                        da.Fill(dt);
                        gridDetalhes.ItemsSource = dt.DefaultView;

                        // With no rows the account details are cleared. Otherwise the previously
                        // chosen account is reselected, or the first row is chosen. Either choice
                        // raises GridDetalhes_SelectionChanged, which loads the items and
                        // receipts.
                        if (dt.Rows.Count == 0) {
                            LimparDetalhesDaCompra();
                        }
                        else if (!RestaurarSelecaoConta(dt, contaSelecionadaId)) {
                            gridDetalhes.SelectedIndex = 0;
                        }

                        // Shows the overdue warning when any pending account is more than 30 days
                        // old by local time. For example, a pending purchase from 45 days ago
                        // shows it, and a paid one of the same age does not.
                        bool possuiVendaAntiga = dt.AsEnumerable().Any(row =>
                            string.Equals(row["status"]?.ToString(), "Pendente", StringComparison.OrdinalIgnoreCase) &&
                            row["data_compra"] != DBNull.Value &&
                            (DateTime.Now - Convert.ToDateTime(row["data_compra"])).TotalDays > 30);

                        lblAvisoAtraso.Visibility = possuiVendaAntiga ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            } catch (Exception ex) {
                MensagemBox.Show("Erro ao carregar detalhes do cliente: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            } finally {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Selects the row whose id equals idConta and returns true. Returns false for a
        /// non-positive id, an empty table or no match, so the caller falls back to the first row.
        /// </summary>
        private bool RestaurarSelecaoConta(DataTable dt, int idConta) {
            if (idConta <= 0 || dt.Rows.Count == 0) {
                return false;
            }

            foreach (DataRowView rowView in dt.DefaultView) {
                if (Convert.ToInt32(rowView["id"]) != idConta) {
                    continue;
                }

                gridDetalhes.SelectedItem = rowView;
                gridDetalhes.ScrollIntoView(rowView);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null selection clears only the account details and keeps the selected customer.
        /// </summary>
        private void GridDetalhes_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            DataRowView row = gridDetalhes.SelectedItem as DataRowView;
            if (row == null) {
                LimparDetalhesDaCompra();
                return;
            }

            contaSelecionadaId = Convert.ToInt32(row["id"]);
            // Accounts entered without a sale have a NULL id_venda. Mapping it to 0 sends
            // CarregarItensDaCompra down its manual-entry branch.
            int idVenda = row["id_venda"] != DBNull.Value ? Convert.ToInt32(row["id_venda"]) : 0;

            CarregarItensDaCompra(contaSelecionadaId, idVenda);
            CarregarRecebimentosDaCompra(contaSelecionadaId);
        }

        /// <summary>
        /// Selects and focuses the clicked row and makes it the current item. The event is not
        /// marked handled, so the click still reaches the grid.
        /// </summary>
        private void GridItensCompra_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DataGridRow row = EncontrarAncestral<DataGridRow>(e.OriginalSource as DependencyObject);
            if (row == null) {
                return;
            }

            gridItensCompra.SelectedItem = row.Item;
            gridItensCompra.CurrentItem = row.Item;
            row.Focus();
        }

        /// <summary>
        /// Loads the lines of one account into gridItensCompra, either from the sale's items or as
        /// a single line for a manual account. The raw table passes through
        /// CriarTabelaItensFormatada before binding.
        /// </summary>
        private void CarregarItensDaCompra(int idConta, int idVenda) {
            try {
                con.AbrirConexao();

                string sql;
                if (idVenda > 0) {
                    // quantidade_fisica is the full quantity when neither delivered nor credit
                    // quantities are recorded; otherwise it is the delivered quantity. In both
                    // cases the quantity withdrawn from customer credit is added.
                    // Cancelled-on-credit and guarantee-returned quantities are subtracted, and
                    // the subtotal is prorated from the original. For example, 4 units for 40 with
                    // 1 returned gives quantity 3 and subtotal 10 × 3 = 30. Lines with nothing
                    // left are dropped.
                    sql = @"
                        SELECT
                            dados.id_item,
                            dados.id_produto,
                            dados.nome_produto,
                            dados.unidade,
                            GREATEST(dados.quantidade_fisica - dados.quantidade_devolvida, 0) AS quantidade,
                            dados.quantidade_devolvida,
                            dados.valor_unitario,
                            CASE
                                WHEN dados.quantidade_original > 0
                                    THEN (dados.subtotal_original / dados.quantidade_original)
                                         * GREATEST(dados.quantidade_fisica - dados.quantidade_devolvida, 0)
                                ELSE dados.subtotal_original
                            END AS subtotal
                        FROM (
                            SELECT
                                i.id AS id_item,
                                i.id_produto,
                                COALESCE(NULLIF(i.nome_produto, ''), p.descricao, '(ITEM SEM DESCRICAO)') AS nome_produto,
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
                                    IFNULL(i.quantidade_cancelada_fiado, 0)
                                    + IFNULL(i.quantidade_devolvida_garantia, 0)
                                ) AS quantidade_devolvida
                            FROM itens_venda i
                            LEFT JOIN produtos p ON i.id_produto = p.id
                            WHERE i.id_venda = @idReferencia
                        ) dados
                        WHERE dados.quantidade_fisica > dados.quantidade_devolvida
                        ORDER BY dados.id_item";
                }
                else {
                    // A manual account becomes one synthetic line of quantity 1 priced at the full
                    // account value, labelled with its description or 'LANCAMENTO MANUAL'.
                    sql = @"
                        SELECT
                            0 AS id_item,
                            0 AS id_produto,
                            COALESCE(NULLIF(c.descricao, ''), 'LANCAMENTO MANUAL') AS nome_produto,
                            'UN' AS unidade,
                            1 AS quantidade,
                            0 AS quantidade_devolvida,
                            c.valor AS valor_unitario,
                            c.valor AS subtotal
                        FROM contas_receber c
                        WHERE c.id = @idReferencia";
                }

                using (MySqlCommand cmd = new MySqlCommand(sql, con.con)) {
                    // The same parameter holds the sale id in the first query and the account id
                    // in the second, matching the branch chosen above.
                    cmd.Parameters.AddWithValue("@idReferencia", idVenda > 0 ? idVenda : idConta);
                    using (MySqlDataAdapter da = new MySqlDataAdapter(cmd)) {
                        DataTable dt = new DataTable();
                        da.Fill(dt);
                        gridItensCompra.ItemsSource = CriarTabelaItensFormatada(dt).DefaultView;

                        // Selects and scrolls to the first line when there is at least one,
                        // leaving no selection on an empty list.
                        if (gridItensCompra.Items.Count > 0) {
                            gridItensCompra.SelectedIndex = 0;
                            gridItensCompra.ScrollIntoView(gridItensCompra.SelectedItem);
                        }
                    }
                }
            } catch (Exception ex) {
                MensagemBox.Show("Erro ao carregar os produtos da compra: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            } finally {
                con.FecharConexao();
            }
        }

        /// <summary>
        /// Prints the coupon for the account selected in gridDetalhes, only when it is linked to a
        /// sale.
        /// </summary>
        private void BtnImprimirCupomFiado_Click(object sender, RoutedEventArgs e) {
            DataRowView row = gridDetalhes.SelectedItem as DataRowView;
            if (row == null) {
                MensagemBox.Show("Selecione primeiro a venda do fiado para imprimir o cupom.", "Cupom de Fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idVenda = row["id_venda"] != DBNull.Value ? Convert.ToInt32(row["id_venda"]) : 0;
            if (idVenda <= 0) {
                MensagemBox.Show("Esta conta nao esta vinculada a uma venda do PDV. So e possivel imprimir cupom de vendas registradas.", "Cupom de Fiado", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try {
                // NULL amounts are read as zero so the comparison below still works.
                decimal valorRecebido = row["valor_recebido"] != DBNull.Value ? Convert.ToDecimal(row["valor_recebido"]) : 0m;
                decimal saldoDevedor = row["saldo_devedor"] != DBNull.Value ? Convert.ToDecimal(row["saldo_devedor"]) : 0m;

                // When something has already been received, the amount received and the remaining
                // balance are passed to the coupon. Otherwise both arguments are null.
                FrmCupomDigital frmCupom = valorRecebido > 0
                    ? new FrmCupomDigital(idVenda, valorRecebido, saldoDevedor)
                    : new FrmCupomDigital(idVenda, null, null);
                // The owner is set before printing so the coupon window belongs to this one.
                frmCupom.Owner = this;
                frmCupom.ImprimirFisicoDireto();
            } catch (Exception ex) {
                MensagemBox.Show("Erro ao imprimir o cupom de fiado: " + ex.Message, "Falha na Impressao", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Takes the customer from the row selected in gridContas, not from the stored selection
        /// fields, and opens the history file that GerarHistoricoClienteHtml returns.
        /// </summary>
        private void BtnImprimirHistoricoCliente_Click(object sender, RoutedEventArgs e) {
            DataRowView rowView = gridContas.SelectedItem as DataRowView;
            if (rowView == null) {
                MensagemBox.Show("Selecione primeiro o cliente para imprimir o histórico.", "Histórico do Fiado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int idCliente = Convert.ToInt32(rowView["id_cliente"]);
            string nomeCliente = rowView["cliente"]?.ToString()?.Trim() ?? string.Empty;

            try {
                string caminhoHistorico = GerarHistoricoClienteHtml(idCliente, nomeCliente);

                // UseShellExecute opens the returned path with the application the system
                // associates with its file type.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = caminhoHistorico,
                    UseShellExecute = true
                });

                // The log entry is written only after the file was opened without an exception.
                LogService.Registrar(Sessao.NomeUsuario, "IMPRESSÃO HISTÓRICO FIADO", $"Histórico completo aberto para {nomeCliente} [ID:{idCliente}]");
            }
            catch (Exception ex) {
                MensagemBox.Show("Erro ao abrir o histórico do cliente: " + ex.Message, "Histórico do Cliente", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }

}
