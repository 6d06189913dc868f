/*
 * Builds a printable customer history report and handles the return or cancellation of one item
 * from a credit ("fiado") purchase in the receivables window. The report method runs four MySQL
 * queries on the shared connection `con`: purchases, purchased items, credit payments, and a debt
 * summary. All four use the same customer filter. It then renders the results as one HTML page and
 * writes it to the temp folder, returning the path. The click handler reads the purchase and item
 * selected in the two grids and checks the warranty window. Paid purchases are sent to the sales
 * form behind a manager password, while open ones are reduced through `CancelarItemFiado`.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MySqlConnector;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Pdv_2._0.Services;

namespace Pdv_2._0
{
    public partial class FrmContasReceber : Window, ITemaLocalAplicavel
    {
        /// <summary>
        /// Returns the path of the written HTML file. It throws `InvalidOperationException` when
        /// the customer has no purchase rows, so callers must catch that to show a message.
        /// </summary>
        private string GerarHistoricoClienteHtml(int idCliente, string nomeCliente)
        {
            // `historico` feeds the purchase table and the purchase count and total, `consumo`
            // feeds the item table, `pagamentos` the payments table, and `resumo` the paid and
            // balance cards.
            var historico = new DataTable();
            var resumo = new DataTable();
            var pagamentos = new DataTable();
            var consumo = new DataTable();

            // The connection is opened once for all four queries. The `finally` closes it even
            // when a query or fill throws, before any HTML work starts.
            con.AbrirConexao();
            try
            {
                // Usa como chave principal o cadastro do cliente (id_cliente).
                // O nome é tratado apenas como vínculo para vendas registradas antes do cadastro ser associado ao fiado.
                using (var cmd = new MySqlCommand(@"
SELECT 'VENDA' AS origem, v.id AS referencia, v.data_venda AS data_compra,
       ROUND(IFNULL(v.valor_total, 0) - IFNULL(v.desconto, 0) + IFNULL(v.acrescimo, 0), 2) AS total,
       IFNULL(v.status, 'CONCLUÍDA') AS status,
       CASE
           WHEN IFNULL(v.eh_fiado, 0) = 1 THEN 'FIADO'
           WHEN IFNULL(v.pago_dinheiro, 0) > 0 AND IFNULL(v.pago_cartao, 0) = 0 AND IFNULL(v.pago_pix, 0) = 0 THEN 'DINHEIRO'
           WHEN IFNULL(v.pago_pix, 0) > 0 AND IFNULL(v.pago_dinheiro, 0) = 0 AND IFNULL(v.pago_cartao, 0) = 0 THEN 'PIX'
           WHEN IFNULL(v.pago_cartao, 0) > 0 AND IFNULL(v.pago_dinheiro, 0) = 0 AND IFNULL(v.pago_pix, 0) = 0 THEN COALESCE(NULLIF(v.tipo_cartao, ''), 'CARTÃO')
           ELSE 'MÚLTIPLO'
       END AS forma_pagamento
FROM vendas v
WHERE @idCliente > 0 AND v.id_cliente = @idCliente
  AND UPPER(IFNULL(v.status, '')) <> 'CANCELADA'
UNION ALL
SELECT 'CONTA' AS origem, c.id AS referencia,
       COALESCE(c.data_venda, c.data_lancamento, c.data_vencimento) AS data_compra,
       IFNULL(c.valor, 0) AS total, IFNULL(c.status, 'PENDENTE') AS status,
       'FIADO / LANÇAMENTO MANUAL' AS forma_pagamento
FROM contas_receber c
WHERE ((@idCliente > 0 AND (c.id_cliente = @idCliente OR ((c.id_cliente IS NULL OR c.id_cliente = 0) AND c.cliente = @nomeCliente))) OR (@idCliente = 0 AND c.cliente = @nomeCliente))
  AND UPPER(IFNULL(c.status, '')) <> 'CANCELADO'
  AND (IFNULL(c.id_venda, 0) = 0 OR NOT EXISTS (
      SELECT 1 FROM vendas v2
      WHERE v2.id = c.id_venda AND @idCliente > 0 AND v2.id_cliente = @idCliente
  ))
ORDER BY data_compra, referencia", con.con))
                {
                    // Sales rows appear only when idCliente > 0. Receivables match by id or, when
                    // unlinked, by exact name. A receivable whose `id_venda` points to a sale of
                    // this customer is left out, because that sale is already listed. Sale total
                    // is valor_total − desconto + acrescimo, rounded: 100 − 5 + 2 = 97.00. Form is
                    // FIADO when flagged, or the single nonzero payment kind; two or more kinds
                    // give MÚLTIPLO.
                    AdicionarParametrosCliente(cmd, idCliente, nomeCliente);
                    using (var da = new MySqlDataAdapter(cmd)) { da.Fill(historico); }
                }

                using (var cmd = new MySqlCommand(@"
SELECT v.id AS referencia, v.data_venda AS data_compra,
       COALESCE(NULLIF(i.nome_produto, ''), NULLIF(p.descricao, ''), 'ITEM SEM DESCRIÇÃO') AS produto,
       COALESCE(NULLIF(p.unidade, ''), 'UN') AS unidade,
       IFNULL(i.quantidade, 0) AS quantidade, IFNULL(i.valor_unitario, 0) AS valor_unitario,
       IFNULL(i.subtotal, 0) AS subtotal,
       IFNULL(i.quantidade_cancelada_fiado, 0) + IFNULL(i.quantidade_devolvida_garantia, 0) AS quantidade_devolvida
FROM vendas v
INNER JOIN itens_venda i ON i.id_venda = v.id
LEFT JOIN produtos p ON p.id = i.id_produto
WHERE @idCliente > 0 AND v.id_cliente = @idCliente
  AND UPPER(IFNULL(v.status, '')) <> 'CANCELADA'
UNION ALL
SELECT c.id AS referencia, COALESCE(c.data_venda, c.data_lancamento, c.data_vencimento) AS data_compra,
       COALESCE(NULLIF(c.descricao, ''), 'LANÇAMENTO MANUAL') AS produto,
       'UN' AS unidade, 1 AS quantidade, IFNULL(c.valor, 0) AS valor_unitario,
       IFNULL(c.valor, 0) AS subtotal, 0 AS quantidade_devolvida
FROM contas_receber c
WHERE ((@idCliente > 0 AND (c.id_cliente = @idCliente OR ((c.id_cliente IS NULL OR c.id_cliente = 0) AND c.cliente = @nomeCliente))) OR (@idCliente = 0 AND c.cliente = @nomeCliente))
  AND UPPER(IFNULL(c.status, '')) <> 'CANCELADO'
  AND (IFNULL(c.id_venda, 0) = 0 OR NOT EXISTS (
      SELECT 1 FROM vendas v2
      WHERE v2.id = c.id_venda AND @idCliente > 0 AND v2.id_cliente = @idCliente
  ))
ORDER BY data_compra, referencia", con.con))
                {
                    // Same customer filter and the same duplicate exclusion as the purchase query.
                    // Each manual receivable becomes one pseudo-item of quantity 1, priced at its
                    // whole value. The returned quantity adds the fiado-cancelled and
                    // warranty-returned columns.
                    AdicionarParametrosCliente(cmd, idCliente, nomeCliente);
                    using (var da = new MySqlDataAdapter(cmd)) { da.Fill(consumo); }
                }

                using (var cmd = new MySqlCommand(@"
SELECT m.id, m.data_hora, SUM(r.valor) AS valor, m.motivo AS forma, m.usuario
FROM recebimentos_fiado_rateios r
INNER JOIN movimentacoes m ON m.id = r.id_movimentacao
INNER JOIN contas_receber c ON c.id = r.id_conta_receber
WHERE ((@idCliente > 0 AND (c.id_cliente = @idCliente OR ((c.id_cliente IS NULL OR c.id_cliente = 0) AND c.cliente = @nomeCliente))) OR (@idCliente = 0 AND c.cliente = @nomeCliente))
GROUP BY m.id, m.data_hora, m.motivo, m.usuario
UNION ALL
SELECT m.id, m.data_hora, m.valor,
       CASE WHEN m.origem LIKE 'RECEBIMENTO_FIADO_ACRESCIMO%' THEN CONCAT('Acréscimo do cartão (', m.motivo, ')')
            ELSE m.motivo END AS forma,
       m.usuario
FROM movimentacoes m
INNER JOIN contas_receber c ON c.id = m.id_conta_receber
WHERE ((@idCliente > 0 AND (c.id_cliente = @idCliente OR ((c.id_cliente IS NULL OR c.id_cliente = 0) AND c.cliente = @nomeCliente))) OR (@idCliente = 0 AND c.cliente = @nomeCliente))
  AND (m.origem LIKE 'RECEBIMENTO_FIADO%' OR m.tipo LIKE '%Fiado%')
  AND NOT EXISTS (SELECT 1 FROM recebimentos_fiado_rateios r2 WHERE r2.id_movimentacao = m.id)
ORDER BY data_hora", con.con))
                {
                    // Split payments from `recebimentos_fiado_rateios` are summed per movement.
                    // This gives one row even when one payment covered several accounts. The
                    // second branch takes directly linked fiado movements, but only those without
                    // split rows, so no movement is listed twice.
                    AdicionarParametrosCliente(cmd, idCliente, nomeCliente);
                    using (var da = new MySqlDataAdapter(cmd)) { da.Fill(pagamentos); }
                }

                using (var cmd = new MySqlCommand(@"
SELECT COUNT(*) AS quantidade_contas,
       IFNULL(SUM(c.valor), 0) AS total_fiado,
       IFNULL(SUM(c.valor_pago), 0) AS total_pago_fiado,
       IFNULL(SUM(c.valor - IFNULL(c.valor_pago, 0)), 0) AS saldo
FROM contas_receber c
WHERE ((@idCliente > 0 AND (c.id_cliente = @idCliente OR ((c.id_cliente IS NULL OR c.id_cliente = 0) AND c.cliente = @nomeCliente))) OR (@idCliente = 0 AND c.cliente = @nomeCliente)) AND UPPER(IFNULL(c.status, '')) <> 'CANCELADO'", con.con))
                {
                    // An aggregate with no GROUP BY, so it yields exactly one row; IFNULL turns
                    // "no accounts" into zeros. The balance per account is valor minus valor_pago,
                    // with a missing payment counted as 0.
                    AdicionarParametrosCliente(cmd, idCliente, nomeCliente);
                    using (var da = new MySqlDataAdapter(cmd)) { da.Fill(resumo); }
                }
            }
            finally { con.FecharConexao(); }

            // Only the purchase list decides emptiness. A customer with payments but no purchase
            // rows still gets the exception.
            if (historico.Rows.Count == 0) throw new InvalidOperationException("Não há compras registradas para este cliente.");

            var culture = CultureInfo.GetCultureInfo("pt-BR");
            // The purchase total adds sales and unlinked receivables. The paid and balance figures
            // come only from receivables, so the cards do not have to add up to each other.
            decimal totalCompras = historico.AsEnumerable().Sum(r => Convert.ToDecimal(r["total"]));
            // Safe to index because the summary query always returns one row.
            var resumoRow = resumo.Rows[0];
            decimal totalPago = Convert.ToDecimal(resumoRow["total_pago_fiado"]);
            decimal saldo = Convert.ToDecimal(resumoRow["saldo"]);
            var empresa = CarregarDadosEmpresaComprovante();
            var linhasCompras = new StringBuilder();
            // Every database value goes through `Esc` before it is placed in the markup. Each row
            // gets its own display format string: date plus time here, date only in the item
            // table.
            foreach (DataRow r in historico.Rows) linhasCompras.Append($"<tr><td>{Tempo(r["data_compra"], "dd/MM/yyyy HH:mm")}</td><td>{Esc(r["origem"])} #{Esc(r["referencia"])}</td><td>{Esc(r["status"])}</td><td>{Esc(r["forma_pagamento"])}</td><td class='money'>{Dinheiro(r["total"])}</td></tr>");
            var linhasConsumo = new StringBuilder();
            foreach (DataRow r in consumo.Rows)
            {
                // The returned-quantity note is added only when above zero. "0.###" shows up to
                // three decimals with the pt-BR comma, e.g. 1.5 → "1,5" and 2 → "2".
                var devolvido = Convert.ToDecimal(r["quantidade_devolvida"]);
                var devolvidoTexto = devolvido > 0 ? " <span class='returned'>(devolvido: " + Esc(devolvido.ToString("0.###", culture)) + ")</span>" : string.Empty;
                linhasConsumo.Append($"<tr><td>{Tempo(r["data_compra"], "dd/MM/yyyy")}</td><td>#{Esc(r["referencia"])}</td><td>{Esc(r["produto"])}{devolvidoTexto}</td><td class='number'>{Esc(Convert.ToDecimal(r["quantidade"]).ToString("0.###", culture))} {Esc(r["unidade"])}</td><td class='money'>{Dinheiro(r["valor_unitario"])}</td><td class='money'>{Dinheiro(r["subtotal"])}</td></tr>");
            }
            var linhasPagamentos = new StringBuilder();
            foreach (DataRow r in pagamentos.Rows) linhasPagamentos.Append($"<tr><td>{Tempo(r["data_hora"], "dd/MM/yyyy HH:mm")}</td><td>{Esc(r["forma"])}</td><td>{Esc(r["usuario"])}</td><td class='money'>{Dinheiro(r["valor"])}</td></tr>");
            // With no payments, a single row spanning all four columns keeps the table from
            // rendering empty.
            if (pagamentos.Rows.Count == 0) linhasPagamentos.Append("<tr><td colspan='4' class='empty'>Nenhum pagamento de fiado registrado.</td></tr>");

            // CSS braces are doubled because this is an interpolated verbatim string. `onload`
            // opens the print dialog after 350 ms. The print media rules hide the button bar and
            // set A4 pages.
            var html = $@"<!doctype html>
<html lang=""pt-BR"">
<head>
<meta charset=""utf-8"">
<title>Histórico do Cliente - {Esc(nomeCliente)}</title>
<style>
  :root {{ color-scheme: light; --blue:#2563eb; --green:#0f766e; --line:#cbd5e1; --muted:#64748b; }}
  * {{ box-sizing:border-box; }}
  body {{ margin:0; background:#eef2f7; color:#172033; font:13px Arial, sans-serif; }}
  main {{ width:min(1120px, calc(100% - 32px)); margin:24px auto; background:white; padding:28px; box-shadow:0 8px 30px #0002; }}
  header {{ display:flex; justify-content:space-between; gap:24px; border-bottom:3px solid var(--blue); padding-bottom:16px; }}
  h1 {{ margin:0 0 5px; font-size:24px; }} h2 {{ margin:26px 0 8px; font-size:17px; color:#1e3a5f; }}
  .company {{ text-align:right; color:#334155; line-height:1.45; }} .muted {{ color:var(--muted); }}
  .summary {{ display:grid; grid-template-columns:repeat(4,1fr); gap:10px; margin:18px 0; }}
  .card {{ border:1px solid var(--line); border-radius:8px; padding:12px; }} .card b {{ display:block; font-size:18px; margin-top:5px; }}
  table {{ width:100%; border-collapse:collapse; page-break-inside:auto; }}
  th {{ background:#e2e8f0; text-align:left; }} th, td {{ border:1px solid var(--line); padding:7px 8px; vertical-align:top; }}
  tr {{ page-break-inside:avoid; }} .money,.number {{ text-align:right; white-space:nowrap; }} .returned {{ color:#b91c1c; font-size:11px; }}
  .empty {{ text-align:center; color:var(--muted); padding:18px; }} footer {{ margin-top:22px; border-top:1px solid var(--line); padding-top:10px; color:var(--muted); font-size:11px; }}
  .actions {{ position:sticky; top:0; text-align:right; margin:-28px -28px 18px; padding:10px 28px; background:#f8fafc; border-bottom:1px solid var(--line); }}
  button {{ border:0; border-radius:6px; padding:10px 18px; background:var(--blue); color:white; font-weight:bold; cursor:pointer; }}
  @media print {{ body {{ background:white; }} main {{ width:100%; margin:0; padding:0; box-shadow:none; }} .actions {{ display:none; }} @page {{ size:A4; margin:12mm; }} }}
</style>
</head>
<body onload=""setTimeout(() => window.print(), 350)"">
<main>
  <div class=""actions""><button onclick=""window.print()"">Imprimir / Salvar em PDF</button></div>
  <header>
    <div><h1>Histórico completo do cliente</h1><div><strong>{Esc(nomeCliente)}</strong></div><div class=""muted"">Cliente #{idCliente} · Gerado em {DateTime.Now.ToString("dd/MM/yyyy HH:mm", culture)}</div></div>
    <div class=""company""><strong>{Esc(empresa.Nome)}</strong><br>{Esc(empresa.Endereco)}<br>{Esc(empresa.Telefone)}<br>{Esc(empresa.Cnpj)}</div>
  </header>
  <section class=""summary"">
    <div class=""card"">Compras encontradas<b>{historico.Rows.Count}</b></div>
    <div class=""card"">Total comprado<b>{totalCompras.ToString("C2", culture)}</b></div>
    <div class=""card"">Pago no fiado<b>{totalPago.ToString("C2", culture)}</b></div>
    <div class=""card"">Saldo atual<b>{saldo.ToString("C2", culture)}</b></div>
  </section>
  <h2>Todas as compras</h2>
  <table><thead><tr><th>Data</th><th>Referência</th><th>Status</th><th>Forma</th><th class=""money"">Total</th></tr></thead><tbody>{linhasCompras}</tbody></table>
  <h2>Produtos das compras</h2>
  <table><thead><tr><th>Data</th><th>Compra</th><th>Produto</th><th class=""number"">Quantidade</th><th class=""money"">Unitário</th><th class=""money"">Subtotal</th></tr></thead><tbody>{linhasConsumo}</tbody></table>
  <h2>Pagamentos de fiado efetuados</h2>
  <table><thead><tr><th>Data</th><th>Forma / motivo</th><th>Recebido por</th><th class=""money"">Valor</th></tr></thead><tbody>{linhasPagamentos}</tbody></table>
  <footer>Relatório gerado por {Esc(Sessao.NomeUsuario)}. Inclui vendas vinculadas ao cadastro do cliente, lançamentos manuais e pagamentos de fiado registrados no sistema.</footer>
</main>
</body>
</html>";

            // `Math.Max` turns a negative id into 0 in the name. The timestamp goes down to the
            // second, so two reports for the same customer in the same second share a path, and
            // the second write replaces the first.
            var arquivo = $"HistoricoCliente_{Math.Max(idCliente, 0)}_{DateTime.Now:yyyyMMdd_HHmmss}.html";
            var caminho = Path.Combine(Path.GetTempPath(), arquivo);
            // `new UTF8Encoding(true)` writes a byte order mark, so accented text decodes as UTF-8
            // even before the meta charset tag is read.
            File.WriteAllText(caminho, html, new UTF8Encoding(true));
            return caminho;
        }

        /// <summary>
        /// Every query references both parameters, so both are added to each command; the name is
        /// compared by plain equality in SQL.
        /// </summary>
        private static void AdicionarParametrosCliente(MySqlCommand comando, int idCliente, string nomeCliente)
        {
            comando.Parameters.AddWithValue("@idCliente", idCliente);
            comando.Parameters.AddWithValue("@nomeCliente", nomeCliente);
        }

        /// <summary>
        /// Checks run in this order: purchase selected, item selected, item linked to a sale,
        /// positive quantity, warranty period, then paid versus open. Any failed check shows a
        /// warning and returns without changes.
        /// </summary>
        private void BtnCancelarItemFiado_Click(object sender, RoutedEventArgs e)
        {
            var conta = gridDetalhes.SelectedItem as DataRowView;
            if (conta == null)
            {
                MensagemBox.Show("Selecione primeiro a compra do fiado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var itemSelecionado = gridItensCompra.SelectedItem as DataRowView;
            if (itemSelecionado == null)
            {
                MensagemBox.Show("Selecione o produto que sera devolvido/cancelado.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // `id` is the receivable row from `gridDetalhes`. A non-positive `id_item` marks a
            // manual entry with no sale item, which can only be adjusted by manual deduction.
            int id = Convert.ToInt32(conta["id"]);
            int idItem = Convert.ToInt32(itemSelecionado["id_item"]);
            if (idItem <= 0)
            {
                MensagemBox.Show("Esta conta nao esta vinculada a um item de venda. Use abatimento manual para ajustar este lancamento.", "Item sem venda", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string nomeProduto = itemSelecionado["nome_produto"]?.ToString() ?? "produto selecionado";
            // The unit column is optional in the item grid; without it, or with null, "UN" is
            // used.
            string unidade = itemSelecionado.Row.Table.Columns.Contains("unidade")
                ? itemSelecionado["unidade"]?.ToString() ?? "UN"
                : "UN";
            // The quantity is read through `ObterDecimalLinha`, which is given both
            // "quantidade_valor" and "quantidade" as column names.
            decimal quantidadeCompra = ObterDecimalLinha(itemSelecionado, "quantidade_valor", "quantidade");
            decimal valorOriginalItem = Convert.ToDecimal(itemSelecionado["subtotal"]);
            if (quantidadeCompra <= 0)
            {
                MensagemBox.Show("Este produto nao possui quantidade disponivel para devolucao/troca.", "Item indisponivel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime dataCompra = Convert.ToDateTime(conta["data_compra"]);
            string status = conta["status"]?.ToString() ?? string.Empty;
            // Only calendar dates are compared, so time of day is ignored: a purchase at 23:59
            // yesterday counts as 1 day. The limit is inclusive, so exactly
            // `DiasGarantiaTrocaFiado` days still passes.
            int diasDesdeCompra = (DateTime.Now.Date - dataCompra.Date).Days;
            if (diasDesdeCompra > DiasGarantiaTrocaFiado)
            {
                MensagemBox.Show(
                    $"Troca/devolucao bloqueada.\n\nEsta compra tem {diasDesdeCompra} dias. O limite de garantia configurado e de {DiasGarantiaTrocaFiado} dias.",
                    "Garantia expirada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A paid account has no debt left to reduce. It goes through the sales form's exchange
            // flow instead, matched case-insensitively on "Pago".
            if (string.Equals(status, "Pago", StringComparison.OrdinalIgnoreCase))
            {
                // A null `id_venda` becomes 0, which the next check treats as "no linked sale".
                int idVendaPdv = conta["id_venda"] != DBNull.Value ? Convert.ToInt32(conta["id_venda"]) : 0;
                if (idVendaPdv <= 0)
                {
                    MensagemBox.Show("Esta conta paga nao esta vinculada a uma venda do PDV. Nao e possivel abrir o fluxo financeiro de troca para este lancamento manual.", "Venda nao vinculada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Nothing is opened unless the manager password check returns true.
                if (!VerificarSenhaGerente()) return;

                var frmTrocaPaga = new FrmUltimasVendas(idVendaPdv, dataCompra, true, idItem, true)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                frmTrocaPaga.ShowDialog();
                // The list is reloaded with the current search text after the dialog closes, so
                // any status change made there shows up.
                ListarContas(txtBuscar.Text);
                return;
            }

            decimal quantidadeCancelar = SolicitarQuantidadeDevolucao(nomeProduto, quantidadeCompra, unidade);
            // A result of zero or less from the quantity dialog ends the handler with no change.
            if (quantidadeCancelar <= 0) return;

            // The debt reduction is proportional to the returned share and rounded to cents:
            // subtotal 30.00 for 3 units, returning 2 → 30 / 3 × 2 = 20.00.
            decimal valorAbater = quantidadeCompra > 0
                ? Math.Round(valorOriginalItem / quantidadeCompra * quantidadeCancelar, 2)
                : valorOriginalItem;

            string descricaoImpacto = "Nao sera lancado recebimento no caixa. O valor sera removido da divida e a quantidade voltara para o estoque.";
            string quantidadeTexto = Services.QuantidadeFormatador.ComUnidade(quantidadeCancelar, unidade);

            // Only an explicit No aborts; the confirmation shows the product, formatted quantity,
            // value and the stock and cash effect.
            if (MensagemBox.Show(
                $"Devolver/trocar a quantidade abaixo da conta do cliente?\n\n{nomeProduto}\nQtd: {quantidadeTexto}\nValor: {valorAbater:C2}\n\n{descricaoImpacto}",
                "Confirmar devolucao/troca",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.No)
            {
                return;
            }

            // The account id, item id, name, quantity and unit are handed to `CancelarItemFiado`,
            // which carries out the reduction.
            CancelarItemFiado(id, idItem, nomeProduto, quantidadeCancelar, unidade);
        }
    }
}
