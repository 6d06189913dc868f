/*
 * A window that shows three audit grids for one date range and an optional search text: system
 * logs, a financial trail of money in and out, and stock movements. Each loader reads the two date
 * fields and the search box, opens the shared connection, fills a DataTable and closes the
 * connection in its finally block. The loaders run one after another on the same Conexao instance.
 * Double-clicking a financial or stock row opens the linked sale, if the row has one.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0;

public partial class FrmAuditoria : Window
{
    /// <summary>
    /// A single connection object shared by all three loaders; each one opens and closes it, so
    /// they must not overlap.
    /// </summary>
    private readonly Conexao con = new Conexao();

    public FrmAuditoria() => InitializeComponent();

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The default range is the last seven days, ending today. It must be set before
        // CarregarAuditoria, because every loader reads these fields and returns early if they are
        // empty.
        CampoDataService.Definir(dpInicial, DateTime.Now.AddDays(-7));
        CampoDataService.Definir(dpFinal, DateTime.Now);
        CarregarAuditoria();
    }

    private void btnBuscar_Click(object sender, RoutedEventArgs e) => CarregarAuditoria();

    /// <summary>
    /// Only CarregarLogs shows warnings for missing or reversed dates. The other two loaders return
    /// silently on the same checks, so a bad range produces one message and leaves the other grids
    /// unchanged.
    /// </summary>
    private void CarregarAuditoria()
    {
        CarregarLogs();
        CarregarRastreamentoFinanceiro();
        CarregarMovimentosEstoque();
    }

    private void CarregarLogs()
    {
        try
        {
            var dataInicial = CampoDataService.Obter(dpInicial);
            var dataFinal = CampoDataService.Obter(dpFinal);

            if (!dataInicial.HasValue || !dataFinal.HasValue)
            {
                MensagemBox.Show("Informe uma data inicial e final válida.", "Auditoria", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Compares full date values, so the same day with a later time in the start field
            // still counts as reversed.
            if (dataInicial.Value > dataFinal.Value)
            {
                MensagemBox.Show("A data inicial não pode ser maior que a data final.", "Auditoria", MessageBoxButton.OK, MessageBoxImage.Warning);
                dpInicial.Focus();
                return;
            }

            con.AbrirConexao();

            // The date and search filters are applied to the raw log columns. The LIKE clause is
            // added only when the search box has text other than whitespace.
            string sql = "SELECT * FROM logs_sistema WHERE data_hora BETWEEN @ini AND @fim ";
            if (!string.IsNullOrWhiteSpace(txtBusca.Text))
            {
                sql += " AND (usuario LIKE @busca OR acao LIKE @busca OR detalhes LIKE @busca) ";
            }
            sql += " ORDER BY data_hora DESC";

            using (MySqlCommand cmd = new MySqlCommand(sql, con.con))
            {
                cmd.Parameters.AddWithValue("@ini", dataInicial.Value.Date);
                // The end bound is midnight after the chosen final day, so the whole final day is
                // included. For example, 01/03 to 05/03 sends @ini 01/03 00:00 and @fim 06/03
                // 00:00.
                cmd.Parameters.AddWithValue("@fim", dataFinal.Value.Date.AddDays(1));
                // Here the search text is not trimmed, unlike the other two loaders. Spaces typed
                // around a term become part of the LIKE pattern.
                cmd.Parameters.AddWithValue("@busca", "%" + txtBusca.Text + "%");

                MySqlDataAdapter adapter = new MySqlDataAdapter(cmd);
                DataTable tabela = new DataTable();
                adapter.Fill(tabela);
                gridLogs.ItemsSource = tabela.DefaultView;
            }
        }
        catch (Exception ex)
        {
            MensagemBox.Show("Erro ao carregar auditoria: " + ex.Message);
        }
        finally
        {
            con.FecharConexao();
        }
    }

    /// <summary>
    /// PreviewKeyDown is a tunneling event, so Escape closes the window before any focused child
    /// control can handle the key.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void CarregarRastreamentoFinanceiro()
    {
        try
        {
            var dataInicial = CampoDataService.Obter(dpInicial);
            var dataFinal = CampoDataService.Obter(dpFinal);
            if (!dataInicial.HasValue || !dataFinal.HasValue || dataInicial.Value > dataFinal.Value) return;

            con.AbrirConexao();
            // Called on the connection that was just opened, so it must come after AbrirConexao
            // and before the query runs.
            DatabaseMigrationService.GarantirEstruturaAuditoriaContasPagar(con.con);
            // Combines three sources into the same nine columns. The first is cash movements,
            // where Sangria or any type starting with ESTORNO counts as SAÍDA. The second is
            // non-cancelled sales, valued as total minus discount plus surcharge, so 100 - 10 + 5
            // gives 95. The third is payable-account resource movements that have no
            // movimento_origem_id. The date and search filters are applied after the union, so the
            // search matches the computed labels. CONCAT_WS skips NULL parts, so a sale paid in
            // cash and PIX shows as "DINHEIRO + PIX".
            using var cmd = new MySqlCommand(@"
SELECT rastreamento.*
FROM (
    SELECT
        m.data_hora,
        m.id_venda,
        CASE
            WHEN m.tipo = 'Sangria' OR UPPER(IFNULL(m.tipo, '')) LIKE 'ESTORNO%' THEN 'SAÍDA'
            ELSE 'ENTRADA'
        END AS fluxo,
        CASE
            WHEN m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%' THEN
                CONCAT('CLIENTE: ', COALESCE((
                    SELECT GROUP_CONCAT(DISTINCT COALESCE(NULLIF(cli.nome, ''), cr.cliente) SEPARATOR ', ')
                    FROM recebimentos_fiado_rateios rr
                    INNER JOIN contas_receber cr ON cr.id = rr.id_conta_receber
                    LEFT JOIN cliente cli ON cli.id = cr.id_cliente
                    WHERE rr.id_movimentacao = m.id
                ), (SELECT COALESCE(NULLIF(cli2.nome, ''), cr2.cliente)
                    FROM contas_receber cr2 LEFT JOIN cliente cli2 ON cli2.id = cr2.id_cliente
                    WHERE cr2.id = m.id_conta_receber LIMIT 1), 'FIADO'))
            WHEN m.tipo = 'Sangria' THEN CONCAT('CAIXA #', IFNULL(m.id_caixa, 0))
            WHEN m.tipo = 'Suprimento' THEN COALESCE(NULLIF(m.descricao, ''), NULLIF(m.motivo, ''), 'SUPRIMENTO')
            ELSE COALESCE(NULLIF(m.descricao, ''), NULLIF(m.origem, ''), m.tipo)
        END AS origem_dinheiro,
        CASE
            WHEN m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%' THEN
                CASE
                    WHEN UPPER(CONCAT(IFNULL(m.tipo,''), ' ', IFNULL(m.motivo,''))) LIKE '%PIX%' THEN 'PIX / CONTA DA EMPRESA'
                    WHEN UPPER(CONCAT(IFNULL(m.tipo,''), ' ', IFNULL(m.motivo,''))) LIKE '%CART%' THEN 'CARTÃO / CONCILIAÇÃO'
                    ELSE CONCAT('CAIXA #', IFNULL(m.id_caixa, 0))
                END
            WHEN m.id_conta_pagar IS NOT NULL THEN CONCAT('CONTA A PAGAR #', m.id_conta_pagar, ' - ', COALESCE(NULLIF(cp.descricao, ''), 'SEM DESCRIÇÃO'))
            WHEN m.tipo = 'Sangria' THEN COALESCE(NULLIF(m.descricao, ''), NULLIF(m.motivo, ''), 'RETIRADA')
            WHEN m.tipo = 'Suprimento' THEN CONCAT('CAIXA #', IFNULL(m.id_caixa, 0))
            ELSE CONCAT('CAIXA #', IFNULL(m.id_caixa, 0))
        END AS destino_dinheiro,
        m.valor,
        COALESCE(NULLIF(m.forma_pagamento, ''), NULLIF(m.motivo, ''), m.tipo) AS forma_pagamento,
        m.usuario,
        CONCAT('MOV. #', m.id,
            CASE WHEN m.id_venda IS NOT NULL THEN CONCAT(' | VENDA #', m.id_venda) ELSE '' END,
            CASE WHEN m.id_conta_receber IS NOT NULL THEN CONCAT(' | FIADO #', m.id_conta_receber) ELSE '' END,
            CASE WHEN m.id_conta_pagar IS NOT NULL THEN CONCAT(' | CONTA PAGAR #', m.id_conta_pagar) ELSE '' END,
            CASE WHEN NULLIF(m.descricao, '') IS NOT NULL THEN CONCAT(' | ', m.descricao) ELSE '' END) AS detalhes
    FROM movimentacoes m
    LEFT JOIN contas_pagar cp ON cp.id = m.id_conta_pagar

    UNION ALL

    SELECT
        v.data_venda AS data_hora,
        v.id AS id_venda,
        CASE WHEN v.eh_fiado = 1 THEN 'A RECEBER' ELSE 'ENTRADA' END AS fluxo,
        CONCAT('CLIENTE: ', COALESCE(NULLIF(cli.nome, ''), 'CONSUMIDOR'), ' / VENDA #', v.id) AS origem_dinheiro,
        CASE
            WHEN v.eh_fiado = 1 THEN 'FIADO / CONTAS A RECEBER'
            ELSE CONCAT('RECEBIDO EM ', CONCAT_WS(' + ',
                CASE WHEN IFNULL(v.pago_dinheiro,0) > 0 THEN 'DINHEIRO' END,
                CASE WHEN IFNULL(v.pago_pix,0) > 0 THEN 'PIX' END,
                CASE WHEN IFNULL(v.pago_cartao,0) > 0 THEN 'CARTÃO' END))
        END AS destino_dinheiro,
        (IFNULL(v.valor_total,0) - IFNULL(v.desconto,0) + IFNULL(v.acrescimo,0)) AS valor,
        CASE WHEN v.eh_fiado = 1 THEN 'FIADO' ELSE CONCAT_WS(' + ',
            CASE WHEN IFNULL(v.pago_dinheiro,0) > 0 THEN 'DINHEIRO' END,
            CASE WHEN IFNULL(v.pago_pix,0) > 0 THEN 'PIX' END,
            CASE WHEN IFNULL(v.pago_cartao,0) > 0 THEN 'CARTÃO' END) END AS forma_pagamento,
        COALESCE(NULLIF(u.nome, ''), NULLIF(u.usuario, ''), 'SISTEMA') AS usuario,
        CONCAT('VENDA #', v.id, ' | CAIXA #', IFNULL(v.id_caixa,0),
               CASE WHEN v.eh_fiado = 1 THEN ' | DÍVIDA GERADA' ELSE '' END) AS detalhes
    FROM vendas v
    LEFT JOIN cliente cli ON cli.id = v.id_cliente
    LEFT JOIN usuarios u ON u.id = v.id_usuario
    WHERE IFNULL(v.status, '') <> 'Cancelada'

    UNION ALL

    SELECT
        fm.data_movimento AS data_hora,
        NULL AS id_venda,
        CASE WHEN UPPER(fm.tipo) = 'SAIDA' THEN 'SAÍDA' ELSE 'ENTRADA' END AS fluxo,
        fm.origem_recurso AS origem_dinheiro,
        CONCAT('CONTA A PAGAR #', fm.conta_pagar_id, ' - ', COALESCE(NULLIF(cp2.descricao, ''), 'SEM DESCRIÇÃO')) AS destino_dinheiro,
        fm.valor,
        fm.forma_pagamento,
        fm.usuario,
        CONCAT('RECURSO #', fm.id, ' | ', COALESCE(NULLIF(fm.observacao, ''), NULLIF(fm.comprovante, ''), 'PAGAMENTO')) AS detalhes
    FROM financeiro_movimentos_recursos fm
    INNER JOIN contas_pagar cp2 ON cp2.id = fm.conta_pagar_id
    WHERE fm.movimento_origem_id IS NULL
) rastreamento
WHERE rastreamento.data_hora >= @ini
  AND rastreamento.data_hora < @fim
  AND (@buscaVazia = 1 OR CONCAT_WS(' ', rastreamento.fluxo, rastreamento.origem_dinheiro,
      rastreamento.destino_dinheiro, rastreamento.forma_pagamento, rastreamento.usuario,
      rastreamento.detalhes) LIKE @busca)
ORDER BY rastreamento.data_hora DESC", con.con);
            cmd.Parameters.AddWithValue("@ini", dataInicial.Value.Date);
            cmd.Parameters.AddWithValue("@fim", dataFinal.Value.Date.AddDays(1));
            // When the box is blank, @buscaVazia = 1 short-circuits the LIKE test, so the pattern
            // "%%" is never relied on.
            cmd.Parameters.AddWithValue("@buscaVazia", string.IsNullOrWhiteSpace(txtBusca.Text) ? 1 : 0);
            // Trimmed here, so surrounding spaces do not break the match against the combined text
            // of the row.
            cmd.Parameters.AddWithValue("@busca", "%" + txtBusca.Text.Trim() + "%");
            using var adapter = new MySqlDataAdapter(cmd);
            var tabela = new DataTable();
            adapter.Fill(tabela);
            gridFinanceiro.ItemsSource = tabela.DefaultView;
        }
        catch (Exception ex)
        {
            MensagemBox.Show("Erro ao rastrear o fluxo financeiro: " + ex.Message, "Auditoria", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { con.FecharConexao(); }
    }

    private void CarregarMovimentosEstoque()
    {
        try
        {
            var dataInicial = CampoDataService.Obter(dpInicial);
            var dataFinal = CampoDataService.Obter(dpFinal);
            if (!dataInicial.HasValue || !dataFinal.HasValue || dataInicial.Value > dataFinal.Value) return;

            con.AbrirConexao();
            // The search is matched against one string joining the product id, description, type,
            // origin, user, note and sale id. Typing a number can therefore match a product id or
            // a sale id.
            using var cmd = new MySqlCommand(@"
SELECT
    em.data_movimento,
    em.id_produto,
    em.descricao_produto,
    em.tipo,
    em.quantidade,
    em.estoque_anterior,
    em.estoque_atual,
    em.origem,
    em.usuario,
    em.observacao,
    em.id_venda
FROM estoque_movimentos em
WHERE em.data_movimento >= @ini
  AND em.data_movimento < @fim
  AND (@buscaVazia = 1 OR CONCAT_WS(' ', em.id_produto, em.descricao_produto, em.tipo,
      em.origem, em.usuario, em.observacao, em.id_venda) LIKE @busca)
ORDER BY em.data_movimento DESC", con.con);
            // Uses the same half-open range as the other loaders: from the start day at midnight
            // to midnight after the final day.
            cmd.Parameters.AddWithValue("@ini", dataInicial.Value.Date);
            cmd.Parameters.AddWithValue("@fim", dataFinal.Value.Date.AddDays(1));
            cmd.Parameters.AddWithValue("@buscaVazia", string.IsNullOrWhiteSpace(txtBusca.Text) ? 1 : 0);
            cmd.Parameters.AddWithValue("@busca", "%" + txtBusca.Text.Trim() + "%");
            using var adapter = new MySqlDataAdapter(cmd);
            var tabela = new DataTable();
            adapter.Fill(tabela);
            gridEstoque.ItemsSource = tabela.DefaultView;
        }
        catch (Exception ex)
        {
            MensagemBox.Show("Erro ao carregar o histórico de produtos: " + ex.Message, "Auditoria", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { con.FecharConexao(); }
    }

    private void GridFinanceiro_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AbrirVendaDaLinha(gridFinanceiro);
    private void GridEstoque_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AbrirVendaDaLinha(gridEstoque);

    /// <summary>
    /// Opens the sale linked to the selected row. Rows are skipped when they are not DataRowView,
    /// lack an id_venda column, hold DBNull, or hold a value that does not parse to a positive
    /// integer.
    /// </summary>
    private void AbrirVendaDaLinha(DataGrid grid)
    {
        if (grid.SelectedItem is not DataRowView linha
            || !linha.Row.Table.Columns.Contains("id_venda")
            || linha["id_venda"] == DBNull.Value
            || !int.TryParse(linha["id_venda"].ToString(), out int idVenda) || idVenda <= 0)
            return;

        // The financial grid has data_hora and the stock grid has data_movimento. The first one
        // present with a value that parses is used, and it stays null if none parses.
        DateTime? dataRegistro = null;
        foreach (string coluna in new[] { "data_hora", "data_movimento" })
        {
            if (linha.Row.Table.Columns.Contains(coluna) && linha[coluna] != DBNull.Value && DateTime.TryParse(linha[coluna].ToString(), out var data))
            {
                dataRegistro = data;
                break;
            }
        }

        // Modal with this window as owner, so the audit window is blocked until the sale window
        // closes.
        new FrmUltimasVendas(idVenda, dataRegistro) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// These date-field handlers only pass the TextBox or the event to CampoDataService, which
    /// holds all the formatting and input rules.
    /// </summary>
    private void CampoData_TextChanged(object sender, TextChangedEventArgs e) { if (sender is TextBox t) CampoDataService.AplicarVisual(t); }
    private void CampoData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) { if (sender is TextBox t) CampoDataService.FocarNoFim(t); }
    private void CampoData_LostFocus(object sender, RoutedEventArgs e) { if (sender is TextBox t) CampoDataService.FormatarSeValido(t); }
    private void CampoData_PreviewTextInput(object sender, TextCompositionEventArgs e) => CampoDataService.PermitirApenasData(e);
    private void CampoData_KeyDown(object sender, KeyEventArgs e) { if (sender is TextBox t) CampoDataService.TratarTeclaPadrao(t, e); }
    private void btnDataInicial_Click(object sender, RoutedEventArgs e) => CampoDataService.AbrirCalendario(dpInicial);
    private void btnDataFinal_Click(object sender, RoutedEventArgs e) => CampoDataService.AbrirCalendario(dpFinal);
}
