/*
 * Handles two jobs on the accounts-receivable screen: returning or exchanging part of an item sold
 * on credit, and the payment entry fields. A code-built dialog collects a quantity, and
 * CancelarItemFiado then runs the return in one locked transaction. That transaction checks the
 * account status, the purchase age and the delivered quantity, then updates the item, the account
 * and stock together. The rest of the file lists who received payments on an account and keeps the
 * currency text boxes and the change label in step as the user types or picks a payment method.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0;

public partial class FrmContasReceber : IComponentConnector, ITemaLocalAplicavel
{
    /// <summary>
    /// Shows a modal quantity dialog owned by this window and returns the confirmed quantity, or 0
    /// when the user cancels or closes it. The click handlers write into the captured locals
    /// quantidadeInformada and confirmado, and ShowDialog blocks until the window closes, so the
    /// return line reads their final values.
    /// </summary>
    private decimal SolicitarQuantidadeDevolucao(string produto, decimal quantidadeDisponivel, string unidade)
    {
        decimal quantidadeInformada = 0;
        bool confirmado = false;

        // The Tag value lets a generic theming pass recognise this window and leave its hand-set
        // colours alone.
        Window janela = new()
        {
            Width = 390,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            FontFamily = new System.Windows.Media.FontFamily("./LatoFont/#Lato"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            Tag = "IgnorarTemaGenerico"
        };

        Border card = new()
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 58, 61)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(75, 96, 101)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 18, 20, 18)
        };

        StackPanel stack = new();
        stack.Children.Add(new TextBlock
        {
            Text = "QUANTIDADE PARA DEVOLVER/TROCAR",
            FontSize = 15,
            FontWeight = FontWeights.Black,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 132, 32)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        });

        stack.Children.Add(new TextBlock
        {
            Text = produto,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(234, 240, 240)),
            Margin = new Thickness(0, 0, 0, 8)
        });

        stack.Children.Add(new TextBlock
        {
            Text = "Disponivel: " + QuantidadeFormatador.ComUnidade(quantidadeDisponivel, unidade),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 203, 205)),
            Margin = new Thickness(0, 0, 0, 6)
        });

        // Prefills 1, or the whole available quantity when less than 1 is available, for example
        // 0.25 kg prefills 0.25.
        TextBox txtQuantidade = new()
        {
            Text = QuantidadeFormatador.SemUnidade(Math.Min(1m, quantidadeDisponivel), unidade),
            Height = 34,
            FontSize = 16,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 249)),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 50, 56)),
            CaretBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 50, 56)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(159, 178, 179)),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 14)
        };
        stack.Children.Add(txtQuantidade);

        StackPanel buttons = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        Button btnCancelar = new()
        {
            Content = "Cancelar",
            Width = 95,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 63, 94)),
            Foreground = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold
        };
        // Closing without setting confirmado makes the method return 0.
        btnCancelar.Click += (_, _) => janela.Close();

        Button btnConfirmar = new()
        {
            Content = "Confirmar",
            Width = 105,
            Height = 32,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.SemiBold
        };
        // A failed parse or an out-of-range value shows a warning and keeps the dialog open with
        // the text selected, so only a valid entry can close it with confirmado set.
        btnConfirmar.Click += (_, _) =>
        {
            // The current culture is tried first, without thousands separators. Then dots are
            // turned into commas and pt-BR parsing is tried, so "1.5" is read as 1,5.
            if (!decimal.TryParse(txtQuantidade.Text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                    System.Globalization.CultureInfo.CurrentCulture, out decimal valorInformado) &&
                !decimal.TryParse(txtQuantidade.Text.Replace(".", ","), System.Globalization.NumberStyles.Number,
                    new System.Globalization.CultureInfo("pt-BR"), out valorInformado))
            {
                MensagemBox.Show("Informe uma quantidade valida.", "Quantidade invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtQuantidade.Focus();
                txtQuantidade.SelectAll();
                return;
            }

            // Rounds to three decimals before the range check, so with 2 available an entry of
            // 2.0004 becomes 2.000 and is accepted, while 0.0004 becomes 0 and is rejected.
            valorInformado = Math.Round(valorInformado, 3);
            if (valorInformado <= 0 || valorInformado > quantidadeDisponivel)
            {
                MensagemBox.Show("A quantidade deve ser maior que zero e no maximo " + QuantidadeFormatador.ComUnidade(quantidadeDisponivel, unidade) + ".",
                    "Quantidade invalida", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtQuantidade.Focus();
                txtQuantidade.SelectAll();
                return;
            }

            quantidadeInformada = valorInformado;
            confirmado = true;
            janela.Close();
        };

        buttons.Children.Add(btnCancelar);
        buttons.Children.Add(btnConfirmar);
        stack.Children.Add(buttons);
        card.Child = stack;
        janela.Content = card;
        // Focus and select-all run on Loaded because the text box cannot take focus before the
        // window is shown, so typing replaces the prefilled value.
        janela.Loaded += (_, _) =>
        {
            txtQuantidade.Focus();
            txtQuantidade.SelectAll();
        };
        janela.ShowDialog();
        return confirmado ? quantidadeInformada : 0;
    }

    /// <summary>
    /// Returns quantidadeDevolver of an item on a credit account. Every read and write shares one
    /// transaction, so the item, the account and the stock change together or not at all. Each
    /// rejection rolls back, warns and returns. Any exception is rolled back, rethrown and reported
    /// by the outer catch, and the finally block closes the connection on every path.
    /// </summary>
    private void CancelarItemFiado(int idConta, int idItem, string produto, decimal quantidadeDevolver, string unidade)
    {
        try
        {
            con.AbrirConexao();
            // The schema checks run before BeginTransaction, so whatever they execute is not part
            // of the devolution transaction.
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
            GarantirColunasCancelamentoFiado();
            using MySqlTransaction transaction = con.con.BeginTransaction();

            try
            {
                int idVenda = 0;
                decimal valorConta = 0;
                decimal valorJaPago = 0;
                string statusConta = string.Empty;

                // FOR UPDATE locks the account row until commit or rollback, so two devolutions on
                // the same account run one after the other and the second reads the values the
                // first wrote.
                using (MySqlCommand cmdConta = new(@"
                        SELECT id, id_venda, valor, IFNULL(valor_pago, 0) AS valor_pago, status
                        FROM contas_receber
                        WHERE id = @idConta
                        FOR UPDATE", con.con, transaction))
                {
                    cmdConta.Parameters.AddWithValue("@idConta", idConta);
                    using MySqlDataReader rd = cmdConta.ExecuteReader();
                    if (!rd.Read())
                    {
                        transaction.Rollback();
                        MensagemBox.Show("Conta a receber nao encontrada.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // A null id_venda becomes 0, which the ownership check below rejects.
                    idVenda = rd["id_venda"] != DBNull.Value ? Convert.ToInt32(rd["id_venda"]) : 0;
                    valorConta = Convert.ToDecimal(rd["valor"]);
                    valorJaPago = Convert.ToDecimal(rd["valor_pago"]);
                    statusConta = rd["status"]?.ToString() ?? string.Empty;
                }

                // Only the statuses Pendente and Pago continue. Pendente lowers the account value
                // further down, while Pago keeps the value and only restocks and records the
                // reason.
                bool contaFoiParcialmentePaga = string.Equals(statusConta, "Pendente", StringComparison.OrdinalIgnoreCase);
                bool contaJaPaga = string.Equals(statusConta, "Pago", StringComparison.OrdinalIgnoreCase);
                if (!contaFoiParcialmentePaga && !contaJaPaga)
                {
                    transaction.Rollback();
                    MensagemBox.Show("Somente contas pendentes ou pagas podem ter item devolvido por esta tela.", "Conta invalida",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The purchase date is the sale date. When there is no linked sale or no sale
                // date, it is 30 days before the due date. Example: with a limit of 7 days, a
                // purchase made 10 days ago is blocked.
                using (MySqlCommand cmdPrazo = new(@"
                        SELECT IFNULL(v.data_venda, DATE_SUB(c.data_vencimento, INTERVAL 30 DAY)) AS data_compra
                        FROM contas_receber c
                        LEFT JOIN vendas v ON c.id_venda = v.id
                        WHERE c.id = @idConta", con.con, transaction))
                {
                    cmdPrazo.Parameters.AddWithValue("@idConta", idConta);
                    DateTime dataCompra = Convert.ToDateTime(cmdPrazo.ExecuteScalar());
                    int diasCompra = (DateTime.Now.Date - dataCompra.Date).Days;
                    if (diasCompra > DiasGarantiaTrocaFiado)
                    {
                        transaction.Rollback();
                        MensagemBox.Show($"Troca/devolucao bloqueada. Esta compra tem {diasCompra} dias e passou do limite de {DiasGarantiaTrocaFiado} dias.",
                            "Garantia expirada", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                int idProduto = 0;
                int idVendaItem = 0;
                decimal quantidadeOriginal = 0m;
                decimal quantidadeJaCanceladaFiado = 0m;
                decimal quantidadeJaDevolvidaGarantia = 0m;
                decimal quantidadeFisicamenteEntregue = 0m;
                decimal subtotalOriginal = 0m;
                bool itemCancelado = false;

                // Delivered quantity: when both quantidade_entregue and quantidade_credito are
                // zero or null, the whole sold quantity counts. Otherwise only quantidade_entregue
                // counts. Quantities later picked up from cliente_credito_produtos are then added.
                // Example: sold 10, delivered 6, credit 4, 1 picked up later gives 7. The item row
                // is also locked.
                using (MySqlCommand cmdItem = new(@"
                        SELECT
                            i.id,
                            i.id_venda,
                            i.id_produto,
                            COALESCE(NULLIF(p.unidade, ''), @unidadeFallback) AS unidade,
                            i.quantidade,
                            i.subtotal,
                            IFNULL(i.quantidade_cancelada_fiado, 0) AS quantidade_cancelada_fiado,
                            IFNULL(i.quantidade_devolvida_garantia, 0) AS quantidade_devolvida_garantia,
                            IFNULL(i.cancelado_fiado, 0) AS cancelado_fiado,
                            CASE
                                WHEN IFNULL(i.quantidade_entregue, 0) = 0 AND IFNULL(i.quantidade_credito, 0) = 0
                                    THEN i.quantidade
                                ELSE IFNULL(i.quantidade_entregue, 0)
                            END
                            + IFNULL((
                                SELECT SUM(cc.quantidade_retirada)
                                FROM cliente_credito_produtos cc
                                WHERE cc.id_item_venda = i.id
                            ), 0) AS quantidade_fisicamente_entregue
                        FROM itens_venda i
                        LEFT JOIN produtos p ON i.id_produto = p.id
                        WHERE i.id = @idItem
                        FOR UPDATE", con.con, transaction))
                {
                    cmdItem.Parameters.AddWithValue("@idItem", idItem);
                    // The fallback unit is used when the product's unit is empty or the product
                    // row is missing from the LEFT JOIN. The unit read back then replaces the
                    // caller's unit for every message and text below.
                    cmdItem.Parameters.AddWithValue("@unidadeFallback", QuantidadeFormatador.NormalizarUnidade(unidade));
                    using MySqlDataReader rd = cmdItem.ExecuteReader();
                    if (!rd.Read())
                    {
                        transaction.Rollback();
                        MensagemBox.Show("Item da venda nao encontrado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    idVendaItem = Convert.ToInt32(rd["id_venda"]);
                    idProduto = Convert.ToInt32(rd["id_produto"]);
                    quantidadeOriginal = Convert.ToDecimal(rd["quantidade"]);
                    quantidadeJaCanceladaFiado = Convert.ToDecimal(rd["quantidade_cancelada_fiado"]);
                    quantidadeJaDevolvidaGarantia = Convert.ToDecimal(rd["quantidade_devolvida_garantia"]);
                    quantidadeFisicamenteEntregue = Convert.ToDecimal(rd["quantidade_fisicamente_entregue"]);
                    subtotalOriginal = Convert.ToDecimal(rd["subtotal"]);
                    itemCancelado = Convert.ToInt32(rd["cancelado_fiado"]) == 1;
                    unidade = rd["unidade"]?.ToString() ?? unidade;
                }

                // The item must belong to the same sale as the account. Accounts with no sale are
                // rejected, and so are items already fully cancelled.
                if (itemCancelado || idVenda <= 0 || idVendaItem != idVenda)
                {
                    transaction.Rollback();
                    MensagemBox.Show("Este item nao pertence a conta selecionada ou ja foi cancelado.", "Item invalido",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // What can still be returned is the delivered quantity minus earlier credit
                // cancellations and warranty returns, floored at 0. Example: 7 delivered, 2
                // cancelled and 1 returned under warranty leaves 4. The quantity is checked again
                // here under the row lock, even though the dialog already limited it.
                decimal quantidadeDisponivelParaCancelar = Math.Max(0m, quantidadeFisicamenteEntregue - quantidadeJaCanceladaFiado - quantidadeJaDevolvidaGarantia);
                if (quantidadeDevolver <= 0 || quantidadeDevolver > quantidadeDisponivelParaCancelar)
                {
                    transaction.Rollback();
                    MensagemBox.Show("Quantidade invalida para este item. Disponivel para devolucao/troca: " +
                        QuantidadeFormatador.ComUnidade(quantidadeDisponivelParaCancelar, unidade) + ".", "Quantidade invalida",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Credit is the item's average unit price times the returned quantity, rounded to
                // cents. Example: subtotal 30.00 for 4 units with 1.5 returned gives 7.50 × 1.5 =
                // 11.25. A zero original quantity credits the whole subtotal.
                decimal valorDevolvido = quantidadeOriginal > 0 ? Math.Round((subtotalOriginal / quantidadeOriginal) * quantidadeDevolver, 2) : subtotalOriginal;
                decimal novaQuantidadeCancelada = quantidadeJaCanceladaFiado + quantidadeDevolver;
                // The fully-cancelled flag compares with the sold quantity, not the delivered one.
                // Example: sold 10, 8 already cancelled, returning 2 reaches 10 and sets
                // cancelado_fiado to 1, which blocks any later return of this item.
                bool itemZerado = novaQuantidadeCancelada >= quantidadeOriginal;
                decimal saldoAbertoConta = Math.Max(0, valorConta - valorJaPago);
                // The margin lets a credit go up to 0.009 above the unpaid balance, so rounding to
                // cents does not block returning exactly the open amount.
                const decimal margemArredondamentoValor = 0.009m;
                if (contaFoiParcialmentePaga && valorDevolvido > saldoAbertoConta + margemArredondamentoValor)
                {
                    transaction.Rollback();
                    MensagemBox.Show(
                        $"Parte desta conta ja foi recebida.\n\nSaldo ainda nao pago: {saldoAbertoConta:C2}\nValor da devolucao: {valorDevolvido:C2}\n\nPara nao devolver ou creditar um valor que ja entrou no caixa sem o estorno correspondente, informe uma quantidade de ate o saldo aberto.",
                        "Devolucao maior que o saldo aberto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Example for Pendente: value 100, paid 40 and a credit of 60 (exactly the open
                // 60) gives a new value of 40. Because 40 paid is at least 40, the status becomes
                // Pago. A new value of 0 becomes Cancelado. valor_pago never changes.
                decimal novoValorConta = contaFoiParcialmentePaga ? Math.Max(0, valorConta - valorDevolvido) : valorConta;
                decimal novoValorPago = valorJaPago;
                string novoStatus = contaFoiParcialmentePaga
                    ? (novoValorConta <= 0 ? "Cancelado" : (novoValorPago >= novoValorConta ? "Pago" : "Pendente"))
                    : statusConta;

                using (MySqlCommand cmdUpdateItem = new(@"
                        UPDATE itens_venda
                        SET quantidade_cancelada_fiado = @quantidadeCancelada,
                            cancelado_fiado = @canceladoFiado,
                            data_cancelamento_fiado = NOW(),
                            motivo_cancelamento_fiado = @motivo
                        WHERE id = @idItem", con.con, transaction))
                {
                    string quantidadeTexto = QuantidadeFormatador.ComUnidade(quantidadeDevolver, unidade);
                    // Pago accounts record a warranty reason with the configured day limit, while
                    // Pendente accounts record a devolution/exchange reason. Both include the
                    // formatted quantity and the logged-in user.
                    string motivoCancelamento = contaJaPaga
                        ? $"Garantia {DiasGarantiaTrocaFiado} dias: qtd {quantidadeTexto}. Gerente/operador: {Sessao.NomeUsuario}"
                        : $"Devolucao/troca fiado qtd {quantidadeTexto} por {Sessao.NomeUsuario}";

                    cmdUpdateItem.Parameters.AddWithValue("@motivo", motivoCancelamento);

                    cmdUpdateItem.Parameters.AddWithValue("@quantidadeCancelada", novaQuantidadeCancelada);
                    cmdUpdateItem.Parameters.AddWithValue("@canceladoFiado", itemZerado ? 1 : 0);
                    cmdUpdateItem.Parameters.AddWithValue("@idItem", idItem);
                    cmdUpdateItem.ExecuteNonQuery();
                }

                // When the status becomes Pago, an existing receipt date is kept, or now is used
                // if there is none. Cancelado clears the date, and any other status leaves it as
                // it is.
                using (MySqlCommand cmdUpdateConta = new(@"
                        UPDATE contas_receber
                        SET valor = @valor,
                            valor_pago = @valorPago,
                            status = @status,
                            data_recebimento = CASE
                                WHEN @status = 'Pago' THEN COALESCE(data_recebimento, NOW())
                                WHEN @status = 'Cancelado' THEN NULL
                                ELSE data_recebimento
                            END
                        WHERE id = @idConta", con.con, transaction))
                {
                    cmdUpdateConta.Parameters.AddWithValue("@valor", novoValorConta);
                    cmdUpdateConta.Parameters.AddWithValue("@valorPago", novoValorPago);
                    cmdUpdateConta.Parameters.AddWithValue("@status", novoStatus);
                    cmdUpdateConta.Parameters.AddWithValue("@idConta", idConta);
                    cmdUpdateConta.ExecuteNonQuery();
                }

                // The stock movement gets the same connection and transaction, so a failure here
                // also undoes the item and account updates.
                EstoqueMovimentoService.Movimentar(
                    con.con,
                    transaction,
                    idProduto,
                    quantidadeDevolver,
                    true,
                    "ENTRADA_DEVOLUCAO_FIADO",
                    "CONTAS_RECEBER",
                    idVenda,
                    idItem,
                    null,
                    $"Devolução de fiado da conta #{idConta}");

                // Dashboard refresh, logging, the message and reloading the list happen only after
                // the commit, and the list reload reuses the current search text.
                transaction.Commit();
                DashboardAtualizacaoService.SolicitarAtualizacao();
                LogService.Registrar(Sessao.NomeUsuario, "CANCELAMENTO FIADO",
                    $"Devolucao/troca fiado: {produto} qtd {QuantidadeFormatador.ComUnidade(quantidadeDevolver, unidade)} ({valorDevolvido:C2}) - Conta #{idConta}");
                MensagemBox.Show(
                    contaFoiParcialmentePaga
                        ? "Devolucao/troca registrada com sucesso.\n\nO produto voltou para o estoque e o valor foi abatido da divida do cliente. Nenhum recebimento foi lancado no caixa."
                        : "Devolucao/troca registrada com sucesso.\n\nO produto voltou para o estoque. Como a conta ja estava paga, o valor da conta nao foi alterado e nenhum recebimento foi lancado no caixa.",
                    "Sucesso", MessageBoxButton.OK, MessageBoxImage.Information);
                ListarContas(txtBuscar.Text);
            }
            catch
            {
                // Rolls back and rethrows so the outer catch shows the error text to the user.
                transaction.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            MensagemBox.Show("Erro ao cancelar item do fiado: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// Fills the receipts grid for one account. An id of 0 or less clears the grid without querying
    /// the database.
    /// </summary>
    private void CarregarRecebimentosDaCompra(int idConta)
    {
        if (idConta <= 0)
        {
            gridRecebimentos.ItemsSource = null;
            return;
        }

        try
        {
            con.AbrirConexao();

            // The first branch lists amounts allocated to this account from payment movements
            // through recebimentos_fiado_rateios, using the allocated amount rather than the
            // movement total. The second branch adds credit-payment movements linked directly to
            // the account, but leaves out any movement that has allocations so it is not listed
            // twice. Card-surcharge origins get a labelled description. ORDER BY sorts the
            // combined result newest first.
            string sql = @"
                    SELECT
                        m.data_hora,
                        r.valor AS valor_recebido,
                        CASE WHEN m.origem LIKE 'RECEBIMENTO_FIADO_ACRESCIMO%' THEN CONCAT('Acréscimo do cartão (', m.motivo, ')')
                             ELSE m.motivo END AS forma_pagamento,
                        m.usuario
                    FROM recebimentos_fiado_rateios r
                    INNER JOIN movimentacoes m ON m.id = r.id_movimentacao
                    WHERE r.id_conta_receber = @idConta

                    UNION ALL

                    SELECT
                        m.data_hora,
                        m.valor AS valor_recebido,
                        CASE WHEN m.origem LIKE 'RECEBIMENTO_FIADO_ACRESCIMO%' THEN CONCAT('Acréscimo do cartão (', m.motivo, ')')
                             ELSE m.motivo END AS forma_pagamento,
                        m.usuario
                    FROM movimentacoes m
                    WHERE m.id_conta_receber = @idConta
                      AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%')
                      AND NOT EXISTS (
                            SELECT 1
                            FROM recebimentos_fiado_rateios r2
                            WHERE r2.id_movimentacao = m.id
                       )
                    ORDER BY data_hora DESC";

            using MySqlCommand cmd = new(sql, con.con);
            cmd.Parameters.AddWithValue("@idConta", idConta);
            using MySqlDataAdapter da = new(cmd);
            DataTable dt = new();
            da.Fill(dt);
            // Binding the DataView shows the columns data_hora, valor_recebido, forma_pagamento
            // and usuario.
            gridRecebimentos.ItemsSource = dt.DefaultView;
        }
        catch (Exception ex)
        {
            MensagemBox.Show("Erro ao carregar quem recebeu o fiado: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            con.FecharConexao();
        }
    }
    /// <summary>
    /// SelectionChanged can fire while the window is still being built, before the cash text box
    /// exists, hence the null guard. Only Dinheiro (cash) keeps the amount-handed-over field
    /// editable. Any other method zeroes and disables it, which also zeroes the change.
    /// </summary>
    private void cbFormaPagamento_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (txtValorEntregue == null) return;

        string formaSelecionada = ObterFormaPagamentoSelecionada();

        if (formaSelecionada != "Dinheiro")
        {
            // Setting Text raises TextChanged, so the value is reformatted as currency before the
            // change is recalculated.
            txtValorEntregue.Text = "0,00";
            txtValorEntregue.IsEnabled = false;
        }
        else
        {
            txtValorEntregue.IsEnabled = true;
        }

        CalcularTrocoRecebimento();
    }
    /// <summary>
    /// No selection, or an item that is not a ComboBoxItem, counts as Dinheiro.
    /// </summary>
    private string ObterFormaPagamentoSelecionada() => (cbFormaPagamento.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Dinheiro";

    /// <summary>
    /// Each keystroke reformats the amount being received and recalculates the change.
    /// </summary>
    private void txtValorAbatimento_TextChanged(object sender, TextChangedEventArgs e)
    {
        FormatarMoeda(txtValorAbatimento, txtValorAbatimento_TextChanged);
        CalcularTrocoRecebimento();
    }

    private void txtValorEntregue_TextChanged(object sender, TextChangedEventArgs e)
    {
        FormatarMoeda(txtValorEntregue, txtValorEntregue_TextChanged);
        CalcularTrocoRecebimento();
    }

    /// <summary>
    /// Enter on the amount field: for cash, it copies the amount into an empty or zero handed-over
    /// field and moves there so the change can be checked. For other methods, it submits the
    /// payment straight away.
    /// </summary>
    private void txtValorAbatimento_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Marking the key as handled stops Enter from being processed again by the text box or the
        // window.
        e.Handled = true;

        if (ObterFormaPagamentoSelecionada() == "Dinheiro")
        {
            if (ExtrairValor(txtValorEntregue.Text) <= 0)
            {
                txtValorEntregue.Text = txtValorAbatimento.Text;
            }

            FocarCampoValor(txtValorEntregue);
            return;
        }

        BtnAbater_Click(btnAbater, new RoutedEventArgs());
    }

    /// <summary>
    /// Enter on the handed-over field submits the payment through the same handler as the button.
    /// </summary>
    private void txtValorEntregue_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;
        BtnAbater_Click(btnAbater, new RoutedEventArgs());
    }

    /// <summary>
    /// Treats every digit typed as part of an amount in cents: "1234" becomes 12.34, shown as
    /// currency in the current culture. The handler is detached while Text is rewritten, because
    /// otherwise the assignment would raise TextChanged again and recurse. The caret moves to the
    /// end so the next digit is added on the right. Text with no digits, or too many to parse, is
    /// cleared.
    /// </summary>
    private void FormatarMoeda(TextBox tb, System.Windows.Controls.TextChangedEventHandler ev)
    {
        tb.TextChanged -= ev;
        string numeros = System.Text.RegularExpressions.Regex.Replace(tb.Text, @"[^\d]", "");

        if (decimal.TryParse(numeros, out decimal valor))
        {
            tb.Text = (valor / 100).ToString("C2");
            tb.SelectionStart = tb.Text.Length;
        }
        else
        {
            tb.Text = string.Empty;
        }

        tb.TextChanged += ev;
    }

    /// <summary>
    /// Change is shown only for cash when more is handed over than is being received. Example:
    /// receiving 47.50 and handing over 50.00 shows 2.50. Otherwise the label shows zero in gray.
    /// </summary>
    private void CalcularTrocoRecebimento()
    {
        decimal aRecebidoAgora = ExtrairValor(txtValorAbatimento.Text);
        decimal entregue = ExtrairValor(txtValorEntregue.Text);

        if (ObterFormaPagamentoSelecionada() == "Dinheiro" && entregue > aRecebidoAgora)
        {
            lblTrocoCalculado.Text = (entregue - aRecebidoAgora).ToString("C2");
            lblTrocoCalculado.Foreground = System.Windows.Media.Brushes.DarkGreen;
        }
        else
        {
            lblTrocoCalculado.Text = "R$ 0,00";
            lblTrocoCalculado.Foreground = System.Windows.Media.Brushes.Gray;
        }
    }
    /// <summary>
    /// Reverses FormatarMoeda: it keeps the digits and divides by 100, so "R$ 12,34" gives 12.34.
    /// Empty, digitless or unparseable text gives 0. The result is only right when the text carries
    /// exactly two decimal digits, as the formatted fields do.
    /// </summary>
    private decimal ExtrairValor(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0;
        string numeros = System.Text.RegularExpressions.Regex.Replace(texto, @"[^\d]", "");
        return decimal.TryParse(numeros, out decimal valor) ? valor / 100 : 0;
    }
}
