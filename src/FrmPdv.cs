/*
 * Stock and payment checks for the point-of-sale window, ending in the finalize-sale handler. Each
 * cart row has a sold quantity (qtd) and an optional quantity kept as product credit
 * (qtd_credito), and only the difference leaves stock now. The helpers that compute that
 * difference feed two stock checks: one for a single product that also checks lots and expiry, and
 * one for the whole cart before finishing. BtnFinalizar_Click runs permissions, customer, credit,
 * discount and payment rules in a fixed order, checks cart stock again after its dialogs and
 * awaits, and then saves a copy of the cart. It uses the shared carrinho table, the shared con
 * connection and several payment fields set elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MySqlConnector;
using Pdv_2._0.Services;
using Microsoft.Win32;

namespace Pdv_2._0
{
    public partial class FrmPdv : Window
    {
        private bool CarrinhoPossuiProdutoEmCredito()
        {
            // Checks that the column exists first, so a cart built without qtd_credito returns
            // false instead of throwing when a row is indexed by that name; null credits count as
            // zero.
            return carrinho.Columns.Contains("qtd_credito") && carrinho.AsEnumerable().Any(r =>
                r["qtd_credito"] != DBNull.Value && Convert.ToDecimal(r["qtd_credito"]) > 0);
        }

        /// <summary>
        /// Builds one line per credited row for the credit confirmation dialog. For example, qtd 10
        /// with qtd_credito 4 reads sold 10, takes now 6, stays in credit 4.
        /// </summary>
        private string MontarResumoCreditoProduto()
        {
            if (!CarrinhoPossuiProdutoEmCredito())
            {
                return "Nenhum produto em crédito.";
            }

            var resumo = new System.Text.StringBuilder();

            foreach (DataRow row in carrinho.Rows)
            {
                // A null credit is zero, so the row is skipped by the check below.
                decimal creditoLinha = row["qtd_credito"] == DBNull.Value ? 0 : Convert.ToDecimal(row["qtd_credito"]);
                if (creditoLinha <= 0)
                {
                    continue;
                }

                decimal vendidoLinha = Convert.ToDecimal(row["qtd"]);
                // Clamped at zero so a credit larger than the sale shows zero taken now rather
                // than a negative amount.
                decimal retiradaLinha = Math.Max(0, vendidoLinha - creditoLinha);
                string descricao = row["descricao"]?.ToString() ?? "PRODUTO";
                // Falls back to UN when the cart has no unidade column or the cell is null.
                string unidade = row.Table.Columns.Contains("unidade") ? row["unidade"]?.ToString() ?? "UN" : "UN";

                resumo.AppendLine(
                    $"{descricao}: vendido {QuantidadeFormatador.ComUnidade(vendidoLinha, unidade)}, " +
                    $"retira agora {QuantidadeFormatador.ComUnidade(retiradaLinha, unidade)}, " +
                    $"fica credito {QuantidadeFormatador.ComUnidade(creditoLinha, unidade)}");
            }

            // Trim drops the trailing newline left by the last AppendLine.
            return resumo.ToString().Trim();
        }

        /// <summary>
        /// Sums what leaves stock now for one product across every cart row with that id.
        /// linhaIgnorada lets a caller leave out one row by reference, for example the row being
        /// edited, so its old quantity is not counted twice. Returns 0 for a non-positive id or an
        /// empty cart.
        /// </summary>
        private decimal ObterQuantidadeRetiradaCarrinho(int idProduto, DataRow linhaIgnorada = null)
        {
            if (idProduto <= 0 || carrinho.Rows.Count == 0)
            {
                return 0;
            }

            decimal total = 0;
            foreach (DataRow row in carrinho.Rows)
            {
                // Deleted rows are skipped before any field is read, because reading current
                // values of a deleted DataRow throws. The id column check keeps a cart without ids
                // from throwing here.
                if (ReferenceEquals(row, linhaIgnorada) ||
                    row.RowState == DataRowState.Deleted ||
                    !row.Table.Columns.Contains("id") ||
                    Convert.ToInt32(row["id"]) != idProduto)
                {
                    continue;
                }

                total += ObterQuantidadeRetiradaLinha(row);
            }

            // Rounded to 3 decimals, the same precision used by the stock comparisons.
            return Math.Round(total, 3);
        }

        /// <summary>
        /// Quantity that leaves stock now for one row: sold minus credit, with the credit forced
        /// into the range 0 to sold. For example, qtd 5 with credit 2 gives 3, credit 7 is capped
        /// to 5 and gives 0, and credit -1 becomes 0 and gives 5.
        /// </summary>
        private static decimal ObterQuantidadeRetiradaLinha(DataRow row)
        {
            decimal qtdVendida = row["qtd"] == DBNull.Value ? 0 : Convert.ToDecimal(row["qtd"]);
            decimal qtdCredito = row.Table.Columns.Contains("qtd_credito") && row["qtd_credito"] != DBNull.Value
                ? Convert.ToDecimal(row["qtd_credito"])
                : 0;

            if (qtdCredito < 0)
            {
                qtdCredito = 0;
            }

            if (qtdCredito > qtdVendida)
            {
                qtdCredito = qtdVendida;
            }

            return Math.Round(Math.Max(0, qtdVendida - qtdCredito), 3);
        }
        /// <summary>
        /// Checks lot and expiry stock for a product with controla_lote_validade set. It passes
        /// when the product has no such row, meaning lot control is off or the id is unknown. When
        /// quantidade is null it compares against what the cart already takes out of stock instead.
        /// Any error blocks the sale.
        /// </summary>
        private bool ValidarDisponibilidadeLote(
            int idProduto,
            string produto,
            decimal? quantidade,
            bool exibirMensagem = true)
        {
            Conexao conFiscal = new Conexao();

            try
            {
                conFiscal.AbrirConexao();

                // Sellable balance counts only lots with a non-blank lote code and validade of
                // today or later. The expired total counts lots with validade before today, and a
                // null validade falls into neither sum. The LEFT JOIN keeps the product row, with
                // zero sums, when it has no lot with a positive saldo.
                const string sql = @"
SELECT
    COALESCE(p.estoque, 0),
    COALESCE(SUM(CASE WHEN l.validade >= CURRENT_DATE()
        AND NULLIF(TRIM(l.lote), '') IS NOT NULL THEN l.saldo ELSE 0 END), 0),
    COALESCE(SUM(CASE WHEN l.validade < CURRENT_DATE() THEN l.saldo ELSE 0 END), 0)
FROM produtos p
LEFT JOIN estoque_lotes l ON l.produto_id = p.id AND l.saldo > 0
WHERE p.id=@id AND p.controla_lote_validade=1
GROUP BY p.id, p.estoque";

                using var cmd = new MySqlCommand(sql, conFiscal.con);
                cmd.Parameters.AddWithValue("@id", idProduto);

                using var r = cmd.ExecuteReader();
                if (!r.Read())
                {
                    return true;
                }

                decimal estoque = r.GetDecimal(0);
                decimal vendavel = r.GetDecimal(1);
                decimal vencido = r.GetDecimal(2);

                // With a quantity, the sellable balance must cover it. Without one, the balance
                // must be strictly greater than the amount already leaving from the cart, so that
                // at least some more can be added.
                if (quantidade.HasValue
                    ? vendavel >= quantidade.Value
                    : vendavel > ObterQuantidadeRetiradaCarrinho(idProduto))
                {
                    return true;
                }

                if (exibirMensagem)
                {
                    // The warning text depends on whether any expired balance exists, pointing the
                    // operator at expired units rather than at missing lot records.
                    string aviso = vencido > 0
                        ? "A quantidade vencida não pode ser vendida. Confira a embalagem, separe as unidades vencidas e avise o responsável pelo estoque."
                        : "O saldo em lotes identificados e dentro da validade é insuficiente. Peça ao responsável pelo estoque para conferir as embalagens.";

                    MensagemBox.Show(
                        $"{produto}\n\nEstoque físico: {estoque:0.###}\nDisponível para venda: {vendavel:0.###}\nQuantidade vencida registrada: {vencido:0.###}\n\n{aviso}",
                        "Lotes do produto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return false;
            }
            catch (Exception ex)
            {
                // The failure is logged and the method returns false, so a database error blocks
                // the sale instead of letting it through.
                ErroTecnicoService.Registrar("FrmPdv.ValidarDisponibilidadeLote", ex);
                if (exibirMensagem)
                {
                    MensagemBox.Show(
                        "Não foi possível conferir a disponibilidade dos lotes. Tente novamente.",
                        "Lotes do produto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                return false;
            }
            finally
            {
                // Disposes the connection on every path, including the early returns inside the
                // try.
                conFiscal.con.Dispose();
            }
        }

        /// <summary>
        /// Checks whether quantidadeRetirada, the part leaving stock now, can be taken. It runs the
        /// lot check, then either only refreshes the stock display for users allowed to sell
        /// without stock, or compares against current stock. estoqueAtual stays 0 when the stock
        /// query is skipped or fails.
        /// </summary>
        private bool ValidarEstoqueProdutoParaRetirada(
            int idProduto,
            string produto,
            string unidade,
            decimal quantidadeRetirada,
            out decimal estoqueAtual,
            bool exibirMensagem = true)
        {
            estoqueAtual = 0;
            // Negative input becomes 0 and the value is rounded to 3 decimals before comparing; a
            // zero withdrawal, such as a row fully in credit, passes without any query.
            quantidadeRetirada = Math.Round(Math.Max(0, quantidadeRetirada), 3);

            if (quantidadeRetirada <= 0)
            {
                return true;
            }

            // The lot check runs before the sell-without-stock permission, so expired or
            // unidentified lots block even users who may sell without stock.
            if (!ValidarDisponibilidadeLote(idProduto, produto, quantidadeRetirada, exibirMensagem))
            {
                return false;
            }

            if (PermiteVendaSemEstoqueUsuarioAtual())
            {
                // With that permission, a failed stock query still passes; it only leaves the
                // txtEstoque display unchanged.
                if (TentarObterEstoqueAtualProduto(idProduto, out decimal estoqueConsultado, out _))
                {
                    estoqueAtual = estoqueConsultado;
                    txtEstoque.Text = estoqueAtual.ToString("N3");
                }

                return true;
            }

            if (!TentarObterEstoqueAtualProduto(idProduto, out estoqueAtual, out string erro))
            {
                if (exibirMensagem)
                {
                    MensagemBox.Show(
                        "Não foi possível validar o estoque deste produto.\n\n" + erro,
                        "Estoque",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                return false;
            }

            txtEstoque.Text = estoqueAtual.ToString("N3");

            // The 0.0001 margin accepts stock that is below the withdrawal by less than that
            // amount. For example, stock 3.000 against a withdrawal of 3.000 passes, and against
            // 3.001 it fails.
            if (estoqueAtual + 0.0001m >= quantidadeRetirada)
            {
                return true;
            }

            if (exibirMensagem)
            {
                string un = string.IsNullOrWhiteSpace(unidade) ? "UN" : unidade.ToUpperInvariant();
                MensagemBox.Show(
                    $"Venda bloqueada por estoque insuficiente.\n\n" +
                    $"Produto: {produto}\n" +
                    $"Estoque atual: {FormatarQuantidadePorUnidade(estoqueAtual, un)} {un}\n" +
                    $"Quantidade que sairia agora: {FormatarQuantidadePorUnidade(quantidadeRetirada, un)} {un}\n\n" +
                    $"Corrija a quantidade, remova o item ou deixe a parte faltante em crédito para retirada futura.",
                    "Estoque insuficiente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }

        /// <summary>
        /// Reads the current stock of an active product, treating a null ativo as active and a null
        /// estoque as 0. No row, or an inactive product, returns false with a message in erro. Any
        /// exception returns false with the exception message instead of propagating.
        /// </summary>
        private static bool TentarObterEstoqueAtualProduto(int idProduto, out decimal estoqueAtual, out string erro)
        {
            estoqueAtual = 0;
            erro = string.Empty;

            try
            {
                Conexao conEstoque = new Conexao();
                try
                {
                    conEstoque.AbrirConexao();
                    using MySqlCommand cmd = new MySqlCommand("SELECT IFNULL(estoque, 0) FROM produtos WHERE id = @id AND IFNULL(ativo, 1) = 1 LIMIT 1", conEstoque.con);
                    cmd.Parameters.AddWithValue("@id", idProduto);
                    object res = cmd.ExecuteScalar();
                    if (res == null || res == DBNull.Value)
                    {
                        erro = "Produto não encontrado ou inativo.";
                        return false;
                    }

                    estoqueAtual = Math.Round(Convert.ToDecimal(res), 3);
                    return true;
                }
                finally
                {
                    // The inner finally closes the connection before the outer catch turns an
                    // exception into the erro text.
                    conEstoque.FecharConexao();
                }
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Cart-wide check used right before finishing. It does not call the lot check. Users
        /// allowed to sell without stock skip it entirely. Otherwise it lists every product whose
        /// stock cannot cover its withdrawal and shows one message for all of them.
        /// </summary>
        private bool ValidarEstoqueCarrinhoAntesFinalizar()
        {
            if (PermiteVendaSemEstoqueUsuarioAtual())
            {
                return true;
            }

            var itensInsuficientes = new System.Text.StringBuilder();
            // Groups by product id so several rows of the same product are summed against one
            // stock figure. The name and unit shown come from the first row of each group.
            foreach (var grupo in carrinho.AsEnumerable().GroupBy(row => Convert.ToInt32(row["id"])))
            {
                DataRow primeiraLinha = grupo.First();
                string produto = primeiraLinha["descricao"]?.ToString() ?? "PRODUTO";
                string unidade = primeiraLinha.Table.Columns.Contains("unidade") ? primeiraLinha["unidade"]?.ToString() ?? "UN" : "UN";
                decimal qtdNoCarrinho = Math.Round(grupo.Sum(ObterQuantidadeRetiradaLinha), 3);
                // Products whose rows are entirely in credit take nothing from stock now and are
                // not queried.
                if (qtdNoCarrinho <= 0) continue;

                if (!TentarObterEstoqueAtualProduto(grupo.Key, out decimal estoqueAtual, out string erro))
                {
                    // A failed stock query is listed as a blocking item, so the sale cannot finish
                    // while stock cannot be confirmed.
                    itensInsuficientes.AppendLine($"- {produto}: não foi possível consultar o estoque ({erro}).");
                    continue;
                }

                if (estoqueAtual + 0.0001m < qtdNoCarrinho)
                {
                    string un = string.IsNullOrWhiteSpace(unidade) ? "UN" : unidade.ToUpperInvariant();
                    itensInsuficientes.AppendLine($"- {produto}: estoque {FormatarQuantidadePorUnidade(estoqueAtual, un)} {un}, saída {FormatarQuantidadePorUnidade(qtdNoCarrinho, un)} {un}.");
                }
            }

            if (itensInsuficientes.Length == 0)
            {
                return true;
            }

            MensagemBox.Show(
                "Venda bloqueada: existe item sem estoque suficiente.\n\n" +
                itensInsuficientes +
                "\nCorrija o carrinho antes de receber ou finalizar a venda.",
                "Estoque insuficiente",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        private static bool PermiteVendaSemEstoqueUsuarioAtual()
        {
            return EstoqueConfigService.PermiteVendaSemEstoque() && Sessao.TemPermissao("vender_sem_estoque");
        }

        /// <summary>
        /// Recomputes the change label from the total label and the three payment fields. For
        /// example, total 50 with 60 paid shows 10 in green, with 30 paid shows FALTA 20 in red,
        /// and with nothing paid shows R$ 0,00. Colors follow the temaPdvNeon flag.
        /// </summary>
        private void CalcularTrocoUnificado()
        {
            decimal totalVenda = ParseMoeda(lblTotalVenda.Text);
            decimal totalPago = ParseMoeda(txtDinheiro.Text) + ParseMoeda(txtPix.Text) + ParseMoeda(txtValorCartao.Text);

            if (totalVenda == 0)
            {
                lblTroco.Text = "R$ 0,00";
                lblTroco.Foreground = temaPdvNeon ? Brush("#E7ECEC") : Brushes.Black;
                return;
            }

            decimal troco = totalPago - totalVenda;
            if (troco > 0)
            {
                lblTroco.Text = troco.ToString("C2");
                lblTroco.Foreground = temaPdvNeon ? Brush("#52C979") : Brushes.Green;
            }
            else if (troco < 0 && totalPago > 0)
            {
                decimal falta = Math.Abs(troco);
                lblTroco.Text = $"FALTA {falta:C2}";
                lblTroco.Foreground = temaPdvNeon ? Brush("#FF7D83") : Brushes.Red;
            }
            else
            {
                lblTroco.Text = "R$ 0,00";
                lblTroco.Foreground = temaPdvNeon ? Brush("#E7ECEC") : Brushes.Black;
            }
        }

        /// <summary>
        /// The handler is async void, so finalizandoVenda together with the disabled button blocks
        /// a second run while awaits are pending. The flag is set only after the permission,
        /// pending product and empty-cart checks, and the outer finally always clears it.
        /// </summary>
        private async void BtnFinalizar_Click(object sender, RoutedEventArgs e)
        {
            if (!PermissaoService.Exigir("finalizar_venda", "Finalizar venda"))
            {
                return;
            }

            if (!ResolverProdutoPendenteAntesDoPagamento())
            {
                return;
            }

            if (carrinho.Rows.Count == 0)
            {
                MensagemBox.Show("Carrinho vazio!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (finalizandoVenda)
            {
                return;
            }

            finalizandoVenda = true;
            BtnFinalizar.IsEnabled = false;

            try
            {
                // Delivery charging and fiado are captured once here, so every later rule in this
                // run uses the same values.
                bool cobrancaPendenteEntrega = entregaCobrarNoCliente;
                bool ehFiado = rbFiado.IsChecked == true;
                bool possuiCreditoProduto = CarrinhoPossuiProdutoEmCredito();

                if (cobrancaPendenteEntrega && ehFiado)
                {
                    MensagemBox.Show(
                        "Esta venda já está configurada para recebimento na entrega e não pode ser lançada como fiado.",
                        "Cobrança na entrega",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (ehFiado && !PermissaoService.Exigir("vender_fiado", "Vender fiado"))
                {
                    return;
                }

                if (possuiCreditoProduto && !PermissaoService.Exigir("guardar_credito_produto", "Guardar produto em crédito"))
                {
                    return;
                }

                // Product credit needs an identified customer: a non-zero id and a name label
                // other than CONSUMIDOR FINAL.
                if (possuiCreditoProduto)
                {
                    if (idClienteSelecionado == 0 || lblNomeCliente.Text == "CONSUMIDOR FINAL")
                    {
                        MensagemBox.Show(
                            "Para guardar produto em crédito, é obrigatório identificar o cliente.\n\n" +
                            "Vincule o cliente e finalize a venda novamente.",
                            "Crédito de Produto",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // Credit is refused for fiado or delivery charging, because it only applies when
                // the customer pays in full now.
                if (possuiCreditoProduto && (ehFiado || cobrancaPendenteEntrega))
                {
                    MensagemBox.Show(
                        "Produto em crédito deve ser usado apenas quando o cliente já está pagando agora.\n\n" +
                        "Para fiado, venda normalmente quando ele retirar o produto.",
                        "Crédito de Produto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (ehFiado)
                {
                    if (idClienteSelecionado == 0 || lblNomeCliente.Text == "CONSUMIDOR FINAL")
                    {
                        MensagemBox.Show(
                            "Para vender no FIADO, é obrigatório identificar o cliente (F4)!",
                            "Operação Bloqueada",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // Reads the customer's Bloqueado column and compares it with SIM ignoring
                    // case. A missing customer or a null value gives an empty string and does not
                    // block. A query error shows a message and aborts the sale.
                    try
                    {
                        con.AbrirConexao();
                        using (MySqlCommand cmdCheck = new MySqlCommand("SELECT Bloqueado FROM cliente WHERE id = @id LIMIT 1", con.con))
                        {
                            cmdCheck.Parameters.AddWithValue("@id", idClienteSelecionado);
                            string resBloqueioFiado = cmdCheck.ExecuteScalar()?.ToString() ?? string.Empty;

                            if (resBloqueioFiado.Equals("SIM", StringComparison.OrdinalIgnoreCase))
                            {
                                MensagemBox.Show(
                                    $"Operação Cancelada!\n\nO cliente {lblNomeCliente.Text} está BLOQUEADO para compras a prazo.",
                                    "Cliente Bloqueado",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                                return;
                            }
                        }
                    }
                    catch (Exception ex) { MensagemBox.Show("Erro ao verificar bloqueio: " + ex.Message); return; }
                    finally { con.FecharConexao(); }

                    var conf = MensagemBox.Show(
                        $"Deseja lançar a venda de {lblTotalVenda.Text} na conta de {lblNomeCliente.Text}?",
                        "Confirmar Fiado", MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (conf == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                if (possuiCreditoProduto)
                {
                    string resumoCredito = MontarResumoCreditoProduto();
                    var confirmarCredito = MensagemBox.Show(
                        "Confirmar venda com produto para retirada futura?\n\n" +
                        resumoCredito +
                        "\n\nA parte em crédito não baixará o estoque agora. O estoque será baixado quando o cliente retirar pelo botão CRÉDITOS.",
                        "Crédito de Produto",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (confirmarCredito == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                // First cart stock check, made before any discount or payment prompt.
                if (!ValidarEstoqueCarrinhoAntesFinalizar())
                {
                    return;
                }

                decimal desconto = ParseMoeda(txtDesconto.Text);
                decimal acrescimo = ParseMoeda(txtAcrescimo.Text);
                decimal totalVenda = ParseMoeda(lblTotalVenda.Text);
                // Field<decimal> requires subtotal to hold a decimal value in every row.
                decimal subtotalCarrinho = carrinho.AsEnumerable().Sum(r => r.Field<decimal>("subtotal"));

                if (DescontoVendaService.ExcedeValorDisponivel(desconto, subtotalCarrinho, acrescimo))
                {
                    decimal disponivelDesconto = DescontoVendaService.ObterValorDisponivelParaDesconto(
                        subtotalCarrinho,
                        acrescimo);
                    MensagemBox.Show(
                        "O desconto informado " +
                        $"({desconto:C2}) é maior que o valor disponível na venda " +
                        $"({disponivelDesconto:C2}).\n\n" +
                        "Informe um desconto igual ou menor que o total dos itens com o acréscimo.",
                        "Desconto inválido",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    txtDesconto.Focus();
                    txtDesconto.SelectAll();
                    return;
                }

                // Only the part of the discount not covered by exchange credit needs the discount
                // permission and the level limit. For example, a discount of 30 with 20 exchange
                // credit applied leaves 10 to check.
                decimal descontoCaixa = Math.Max(0, desconto - creditoTrocaAplicado);
                if (descontoCaixa > 0 && !PermissaoService.Exigir("dar_desconto", "Dar desconto"))
                {
                    txtDesconto.Focus();
                    txtDesconto.SelectAll();
                    return;
                }

                decimal percentualPermitido = DescontoConfigService.ObterPercentualPermitido(
                    PermissaoService.ObterNivelOperacaoAtual());
                // Limit for the operator level as a percentage of the cart subtotal. For example,
                // a subtotal of 200 at 5% allows 10.
                decimal limiteCalculado = subtotalCarrinho * (percentualPermitido / 100m);
                if (descontoCaixa > 0 && CarrinhoPossuiProdutoSemDesconto())
                {
                    MensagemBox.Show(
                        "Existe produto no carrinho marcado para não permitir desconto.\n\n" +
                        "Remova o desconto geral ou aplique desconto apenas nos itens permitidos pelo ajuste do item (Shift+F5).",
                        "Desconto Bloqueado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    txtDesconto.Focus();
                    txtDesconto.SelectAll();
                    return;
                }

                // Over the limit, the operator can ask for authorization from a higher level.
                // Refusing that prompt or failing the authorization returns focus to the discount
                // field.
                if (descontoCaixa > limiteCalculado && subtotalCarrinho > 0)
                {
                    var resposta = MensagemBox.Show(
                        $"O desconto adicional ({descontoCaixa:C2}) ultrapassa o limite de {percentualPermitido:N2}% permitido para este nível ({limiteCalculado:C2}).\n\n" +
                        $"Deseja solicitar liberação de um nível com limite suficiente?", 
                        "Limite Excedido",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (resposta == MessageBoxResult.Yes)
                    {
                        if (!SolicitarAutorizacaoDesconto(descontoCaixa, subtotalCarrinho))
                        {
                            txtDesconto.Focus();
                            txtDesconto.SelectAll();
                            return;
                        }
                    }
                    else
                    {
                        txtDesconto.Focus();
                        txtDesconto.SelectAll();
                        return;
                    }
                }

                decimal pagoDinheiro = ParseMoeda(txtDinheiro.Text);
                decimal pagoPixDigitado = ParseMoeda(txtPix.Text);
                decimal pagoCartao = ParseMoeda(txtValorCartao.Text);
                // A sale charged on delivery must have no payment recorded at the till, including
                // card entries, a net received amount and a chosen Pix type. Otherwise the same
                // sale would be collected twice.
                if (cobrancaPendenteEntrega &&
                    (pagoDinheiro > 0 || pagoPixDigitado > 0 || pagoCartao > 0 ||
                        cartoesUsados.Any(c => c.ValorBruto > 0) ||
                        valorLiquidoRecebido > 0 ||
                        !string.IsNullOrWhiteSpace(tipoPixUsado)))
                {
                    MensagemBox.Show(
                        "Existem valores de pagamento informados no PDV para uma venda que será recebida no cliente.\n\n" +
                        "Zere ou estorne o pagamento antes de finalizar. Nenhum valor será ignorado silenciosamente.",
                        "Pagamento duplicado bloqueado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // Pix typed without a Pix type opens the Pix payment flow. The field is read again
                // afterwards, so the amount used from here on is what the field holds after that
                // flow.
                if (!ehFiado && !cobrancaPendenteEntrega && pagoPixDigitado > 0 && string.IsNullOrWhiteSpace(tipoPixUsado))
                {
                    if (!AbrirPagamentoPix())
                    {
                        return;
                    }

                    pagoPixDigitado = ParseMoeda(txtPix.Text);
                }

                decimal totalPagoVenda = pagoDinheiro + pagoPixDigitado + pagoCartao;

                // Copy takes both the structure and the rows, so the lot confirmation and the save
                // below work on this snapshot instead of the live cart.
                var carrinhoVenda = carrinho.Copy();

                if (!ehFiado && !cobrancaPendenteEntrega)
                {
                    if (!ValidacaoPagamentoVendaService.ValorSuficiente(totalPagoVenda, totalVenda))
                    {
                        MensagemBox.Show("Valor pago é insuficiente para fechar a venda!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Change may only come out of cash. For example, a total of 100 with card 80
                    // and cash 50 gives change 30, which is within the 50 cash, so it passes. Card
                    // 120 with no cash is blocked because card plus Pix exceeds the total. Cash 10
                    // with Pix 95 gives change 5 and passes.
                    decimal troco = totalPagoVenda - totalVenda;

                    if (troco > 0)
                    {
                        bool cartaoMaiorOuIgualVenda = pagoCartao + pagoPixDigitado > totalVenda;
                        bool trocoMaiorQueDinheiro = troco > pagoDinheiro;

                        if (cartaoMaiorOuIgualVenda || trocoMaiorQueDinheiro)
                        {
                            MensagemBox.Show(
                                "O troco deve sair apenas do dinheiro recebido. Confira os valores de cartão e Pix.",
                                "Segurança Antifraude",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            return;
                        }
                    }
                }

                if (!await ConfirmarLotesVendaAsync(carrinhoVenda))
                {
                    return;
                }

                // With automatic Pix charging, the sale waits for the Pix dialog, and any result
                // other than true cancels it.
                if (!ehFiado && !cobrancaPendenteEntrega && pagoPixDigitado > 0 && pixCobrancaAutomatica)
                {
                    if (!new FrmAguardandoPix(pagoPixDigitado) { Owner = this }.ShowDialog().GetValueOrDefault())
                    {
                        return;
                    }
                }

                // Exchange credit left over after this sale may require a cash-out check,
                // depending on the current credit.
                decimal sobraCreditoTroca = ObterSobraCreditoTroca();
                if (sobraCreditoTroca > 0 &&
                    CreditoAtualExigeSangriaSobra() &&
                    !ValidarSangriaSobraCredito(sobraCreditoTroca))
                {
                    return;
                }

                // Stock is checked again here because dialogs and awaits ran since the first
                // check, so the figures read are as recent as possible before saving.
                if (!ValidarEstoqueCarrinhoAntesFinalizar())
                {
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;

                try
                {
                    // The wait cursor is cleared in its own finally, even if saving throws.
                    await SalvarVendaAsync(ehFiado, carrinhoVenda);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
            finally
            {
                finalizandoVenda = false;
                BtnFinalizar.IsEnabled = true;
            }
        }
    }
}
