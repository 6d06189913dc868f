/*
 * Records a complete point-of-sale sale in MySQL inside one transaction. It writes the sale header
 * with up to two card slots, then one item row per cart line. It also records stock withdrawals
 * for what leaves now, product credit for what the customer leaves to collect later, a receivable
 * for sales on account, and optional use of the customer's money credit. SalvarVendaCompletaAsync
 * opens the connection and ensures the schema before it begins the transaction. Every later
 * command is bound to that transaction, so any exception rolls all of it back, and the connection
 * is closed on every path. The private helpers only prepare schema and card parameters for that
 * method.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Pdv_2._0.Services;

namespace Pdv_2._0.Repositories
{
    public class VendaRepository
    {
        /// <summary>
        /// The single connection per instance is opened at the start of the save and closed in its
        /// finally block.
        /// </summary>
        private readonly Conexao con = new();

        /// <summary>
        /// Returns the id MySQL generated for the new sales row, and only after the commit
        /// succeeds. On any failure it rolls back and rethrows, so no partial sale is left.
        /// creditoClienteAplicado has effect only when baixarCreditoCliente is true.
        /// </summary>
        public async Task<long> SalvarVendaCompletaAsync(
            decimal valorBrutoItens, decimal descTela, decimal acrescimoTela,
            decimal dinheiro, decimal cartaoBruto, decimal pix, decimal troco,
            int idCaixa, int idClienteSelecionado, bool ehFiado,
            decimal liquidoCartao, decimal taxaReal,
            string tipoC, string tipoPix, int idUsuario, DataTable carrinho, string nomeCliente,
            IReadOnlyList<PagamentoCartaoInfo>? cartoes = null,
            decimal creditoClienteAplicado = 0m,
            bool baixarCreditoCliente = false,
            string usuarioCreditoCliente = "")
        {
            long idVendaGerada = 0;
            con.AbrirConexao();
            // Schema checks run before the transaction begins, so any column they add is outside
            // the sale's rollback. The item insert below needs custo_unitario_venda to exist.
            DatabaseMigrationService.GarantirColuna(con.con, "itens_venda", "custo_unitario_venda", "DECIMAL(18,6) NULL");
            GarantirEstruturaVendas();
            GarantirEstruturaCartoes();
            // Cards with a zero or negative gross value are dropped, the rest are ordered by
            // Sequencia, and at most two are kept. A null list becomes empty, which leaves both
            // card slots at their defaults.
            var cartoesValidos = cartoes?
                .Where(c => c.ValorBruto > 0m)
                .OrderBy(c => c.Sequencia)
                .Take(2)
                .ToList()
                ?? new List<PagamentoCartaoInfo>();
            // Negative stock is allowed only when both the store setting and the current session's
            // permission say so. The flag is read once and passed to every stock movement of this
            // sale.
            bool permitirVendaSemEstoque = EstoqueConfigService.PermiteVendaSemEstoque(con.con) &&
                                          Sessao.TemPermissao("vender_sem_estoque");
            MySqlTransaction trans = await con.con.BeginTransactionAsync();

            try
            {
                // 1. Inserir Venda Principal
                string sqlV = @"INSERT INTO vendas 
                               (data_venda, valor_total, desconto, acrescimo, pago_dinheiro, pago_cartao, pago_pix, troco, 
                                id_caixa, id_cliente, eh_fiado, valor_cartao_bruto, valor_cartao_liquido, taxa_cartao, tipo_cartao, tipo_pix, id_usuario,
                                cartao1_valor, cartao1_liquido, cartao1_taxa, cartao1_tipo, cartao1_parcelas, cartao1_operadora_id, cartao1_operadora_nome, cartao1_taxa_percentual,
                                cartao2_valor, cartao2_liquido, cartao2_taxa, cartao2_tipo, cartao2_parcelas, cartao2_operadora_id, cartao2_operadora_nome, cartao2_taxa_percentual) 
                               VALUES 
                               (NOW(), @tot, @desc, @acr, @din, @car, @pix, @tro, 
                                @cx, @cli, @f, @carBruto, @carLiq, @taxa, @tipoC, @tipoPix, @usu,
                                @cartao1Valor, @cartao1Liquido, @cartao1Taxa, @cartao1Tipo, @cartao1Parcelas, @cartao1OperadoraId, @cartao1OperadoraNome, @cartao1TaxaPercentual,
                                @cartao2Valor, @cartao2Liquido, @cartao2Taxa, @cartao2Tipo, @cartao2Parcelas, @cartao2OperadoraId, @cartao2OperadoraNome, @cartao2TaxaPercentual)";


                using (var cmd = new MySqlCommand(sqlV, con.con, trans))
                {
                    // The header keeps the gross item total, with discount and surcharge stored
                    // apart. The net amount is derived only for the receivable further down.
                    cmd.Parameters.AddWithValue("@tot", valorBrutoItens);
                    cmd.Parameters.AddWithValue("@desc", descTela);
                    cmd.Parameters.AddWithValue("@acr", acrescimoTela);
                    cmd.Parameters.AddWithValue("@din", dinheiro);
                    // The same gross card amount fills both pago_cartao and valor_cartao_bruto.
                    cmd.Parameters.AddWithValue("@car", cartaoBruto);
                    cmd.Parameters.AddWithValue("@pix", pix);
                    cmd.Parameters.AddWithValue("@tro", troco);
                    cmd.Parameters.AddWithValue("@cx", idCaixa);
                    // A customer id of zero or less is stored as NULL, meaning no customer.
                    cmd.Parameters.AddWithValue("@cli", idClienteSelecionado > 0 ? (object)idClienteSelecionado : DBNull.Value);
                    cmd.Parameters.AddWithValue("@f", ehFiado ? 1 : 0);
                    cmd.Parameters.AddWithValue("@carBruto", cartaoBruto);
                    cmd.Parameters.AddWithValue("@carLiq", liquidoCartao);
                    cmd.Parameters.AddWithValue("@taxa", taxaReal);
                    cmd.Parameters.AddWithValue("@tipoC", tipoC);
                    // A blank Pix type becomes NULL; otherwise it is trimmed and upper-cased.
                    cmd.Parameters.AddWithValue("@tipoPix", string.IsNullOrWhiteSpace(tipoPix) ? DBNull.Value : tipoPix.Trim().ToUpperInvariant());
                    cmd.Parameters.AddWithValue("@usu", idUsuario);
                    AdicionarParametrosCartoes(cmd, cartoesValidos);

                    await cmd.ExecuteNonQueryAsync();
                    // This generated id ties together every item, stock movement, credit and
                    // receivable written below.
                    idVendaGerada = cmd.LastInsertedId;

                    foreach (DataRow r in carrinho.Rows)
                    {
                        // Quantities are rounded to three decimals. A zero or negative quantity
                        // throws, which rolls back the whole sale, header included.
                        decimal quantidadeVendida = Math.Round(Convert.ToDecimal(r["qtd"]), 3);
                        if (quantidadeVendida <= 0m)
                            throw new InvalidOperationException($"Quantidade inválida para {r["descricao"]}. Informe uma quantidade maior que zero.");

                        // The quantity left on credit is clamped to the range 0 to the sold
                        // quantity. For example, qtd 5 with qtd_credito 7 gives credit 5, and a
                        // missing column or NULL gives 0.
                        decimal quantidadeCredito = r.Table.Columns.Contains("qtd_credito") && r["qtd_credito"] != DBNull.Value
                            ? Math.Round(Convert.ToDecimal(r["qtd_credito"]), 3)
                            : 0m;
                        if (quantidadeCredito < 0m)
                            quantidadeCredito = 0m;
                        if (quantidadeCredito > quantidadeVendida)
                            quantidadeCredito = quantidadeVendida;

                        // For example, qtd 5 with credit 2 means 3 leave stock now. With credit
                        // equal to qtd, nothing leaves stock and no movement is made.
                        decimal quantidadeRetiradaAgora = Math.Round(quantidadeVendida - quantidadeCredito, 3);

                        // Buscar custo atual do produto para registrar lucro corretamente
                        decimal? custoProduto = null;
                        // The product's current cost is read inside the transaction and frozen on
                        // the item. A missing product or NULL cost stores NULL.
                        using (var cmdCusto = new MySqlCommand(
                            "SELECT preco_custo FROM produtos WHERE id = @idP", con.con, trans))
                        {
                            cmdCusto.Parameters.AddWithValue("@idP", r["id"]);
                            object? resCusto = await cmdCusto.ExecuteScalarAsync();
                            if (resCusto != null && resCusto != DBNull.Value)
                                custoProduto = Convert.ToDecimal(resCusto);
                        }

                        string sqlI = @"
INSERT INTO itens_venda
    (id_venda, id_produto, nome_produto, quantidade, quantidade_credito, quantidade_entregue, valor_unitario, subtotal, custo_unitario_venda)
VALUES
    (@idV, @idP, @nome, @q, @qCredito, @qEntregue, @val, @s, @custo)";
                        using (var cmdItem = new MySqlCommand(sqlI, con.con, trans))
                        {
                            cmdItem.Parameters.AddWithValue("@idV", idVendaGerada);
                            cmdItem.Parameters.AddWithValue("@idP", r["id"]);
                            cmdItem.Parameters.AddWithValue("@nome", r["descricao"].ToString());
                            cmdItem.Parameters.AddWithValue("@q", quantidadeVendida);
                            cmdItem.Parameters.AddWithValue("@qCredito", quantidadeCredito);
                            cmdItem.Parameters.AddWithValue("@qEntregue", quantidadeRetiradaAgora);
                            cmdItem.Parameters.AddWithValue("@val", r["preco_venda"]);
                            cmdItem.Parameters.AddWithValue("@s", r["subtotal"]);
                            cmdItem.Parameters.AddWithValue("@custo", custoProduto.HasValue ? (object)custoProduto.Value : DBNull.Value);
                            await cmdItem.ExecuteNonQueryAsync();

                            // The item id links this line's stock movement and product credit back
                            // to it.
                            long idItemVenda = cmdItem.LastInsertedId;

                            if (quantidadeRetiradaAgora > 0m)
                            {
                                // Only the quantity taken now leaves stock, as a negative
                                // variation. Lot details are passed only when the cart has a
                                // lotes_venda column.
                                EstoqueMovimentoService.Movimentar(
                                    con.con,
                                    trans,
                                    idProduto: Convert.ToInt32(r["id"]),
                                    variacao: -quantidadeRetiradaAgora,
                                    permitirEstoqueNegativo: permitirVendaSemEstoque,
                                    tipo: "SAIDA_VENDA",
                                    origem: "VENDA",
                                    idVenda: idVendaGerada,
                                    idItemVenda: idItemVenda,
                                    observacao: $"Baixa da venda #{idVendaGerada}",
                                    lotesVenda: r.Table.Columns.Contains("lotes_venda")
                                        ? r.Field<List<BaixaLoteVenda>>("lotes_venda")
                                        : null);
                            }

                            // Credit left for later pickup gets a balance row: original quantity
                            // and balance equal the credit, and nothing has been picked up yet.
                            if (quantidadeCredito > 0m)
                            {
                                string sqlCredito = @"
INSERT INTO cliente_credito_produtos
    (id_cliente, nome_cliente, id_produto, produto, unidade, quantidade_original, quantidade_retirada, saldo,
     valor_unitario, id_venda_origem, id_item_venda, observacao)
VALUES
    (@idCliente, @nomeCliente, @idProduto, @produto, @unidade, @quantidadeOriginal, 0, @saldo,
     @valorUnitario, @idVenda, @idItemVenda, @observacao)";

                                using (var cmdCredito = new MySqlCommand(sqlCredito, con.con, trans))
                                {
                                    cmdCredito.Parameters.AddWithValue("@idCliente", idClienteSelecionado);
                                    cmdCredito.Parameters.AddWithValue("@nomeCliente", nomeCliente);
                                    cmdCredito.Parameters.AddWithValue("@idProduto", r["id"]);
                                    cmdCredito.Parameters.AddWithValue("@produto", r["descricao"].ToString());
                                    cmdCredito.Parameters.AddWithValue("@unidade", r.Table.Columns.Contains("unidade") ? r["unidade"] : DBNull.Value);
                                    cmdCredito.Parameters.AddWithValue("@quantidadeOriginal", quantidadeCredito);
                                    cmdCredito.Parameters.AddWithValue("@saldo", quantidadeCredito);
                                    cmdCredito.Parameters.AddWithValue("@valorUnitario", r["preco_venda"]);
                                    cmdCredito.Parameters.AddWithValue("@idVenda", idVendaGerada);
                                    cmdCredito.Parameters.AddWithValue("@idItemVenda", idItemVenda);
                                    cmdCredito.Parameters.AddWithValue("@observacao", "Produto pago e deixado para retirada futura. Operador: " + Sessao.NomeUsuario);
                                    await cmdCredito.ExecuteNonQueryAsync();

                                    // The new credit's id is used to record its opening ENTRADA
                                    // movement, whose balance after is the full credited quantity.
                                    long idCredito = cmdCredito.LastInsertedId;
                                    string sqlMovCredito = @"
INSERT INTO cliente_credito_movimentos
    (id_credito, id_cliente, id_produto, tipo, quantidade, saldo_apos, id_venda, usuario, observacao)
VALUES
    (@idCredito, @idCliente, @idProduto, 'ENTRADA', @quantidade, @saldoApos, @idVenda, @usuario, @observacao)";
                                    using (var cmdMovCredito = new MySqlCommand(sqlMovCredito, con.con, trans))
                                    {
                                        cmdMovCredito.Parameters.AddWithValue("@idCredito", idCredito);
                                        cmdMovCredito.Parameters.AddWithValue("@idCliente", idClienteSelecionado);
                                        cmdMovCredito.Parameters.AddWithValue("@idProduto", r["id"]);
                                        cmdMovCredito.Parameters.AddWithValue("@quantidade", quantidadeCredito);
                                        cmdMovCredito.Parameters.AddWithValue("@saldoApos", quantidadeCredito);
                                        cmdMovCredito.Parameters.AddWithValue("@idVenda", idVendaGerada);
                                        cmdMovCredito.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
                                        cmdMovCredito.Parameters.AddWithValue("@observacao", "Credito de produto criado na venda.");
                                        await cmdMovCredito.ExecuteNonQueryAsync();
                                    }
                                }
                            }

                        }
                    }

                    // For a sale on account, a pending receivable is created for gross minus
                    // discount plus surcharge. For example, 100 - 10 + 5 gives 95, due 30 days
                    // from the current local time.
                    if (ehFiado)
                    {
                        string sqlC = @"
INSERT INTO contas_receber
    (id_venda, id_cliente, cliente, valor, data_lancamento, data_venda, data_vencimento, status)
VALUES
    (@idVenda, @idCliente, @nomeCli, @valor, CURDATE(), CURDATE(), @dataVenc, 'Pendente')";
                        using (var cmdC = new MySqlCommand(sqlC, con.con, trans))
                        {
                            cmdC.Parameters.AddWithValue("@idVenda", idVendaGerada);
                            cmdC.Parameters.AddWithValue("@idCliente", idClienteSelecionado);
                            cmdC.Parameters.AddWithValue("@nomeCli", nomeCliente);
                            decimal valorContaReceber = valorBrutoItens - descTela + acrescimoTela;
                            cmdC.Parameters.AddWithValue("@valor", valorContaReceber);
                            cmdC.Parameters.AddWithValue("@dataVenc", DateTime.Now.AddDays(30));
                            await cmdC.ExecuteNonQueryAsync();
                        }
                    }

                    // Money credit is consumed only when requested and positive. The operator name
                    // falls back to the session user when none is given.
                    if (baixarCreditoCliente && creditoClienteAplicado > 0m)
                    {
                        decimal usado = ClienteCreditoValorService.UsarCredito(
                            con.con,
                            trans,
                            idClienteSelecionado,
                            creditoClienteAplicado,
                            idVendaGerada,
                            string.IsNullOrWhiteSpace(usuarioCreditoCliente) ? Sessao.NomeUsuario : usuarioCreditoCliente);

                        // A shortfall of up to one cent is accepted. For example, asking 50.00 and
                        // using 49.995 passes, while using 49.98 throws and rolls back the sale.
                        if (usado < creditoClienteAplicado - 0.01m)
                        {
                            throw new InvalidOperationException(
                                $"Saldo de credito do cliente insuficiente. Solicitado: {creditoClienteAplicado:C2}. Usado: {usado:C2}.");
                        }
                    }

                    // The commit comes before the return, so the caller only receives an id once
                    // everything is persisted.
                    await trans.CommitAsync();
                    return idVendaGerada;
                }
            }
            catch (Exception)
            {
                // Rolls back everything written in this call, then rethrows the original exception
                // with its stack intact.
                await trans.RollbackAsync();
                throw;
            }
            finally
            {
                // Runs on success and failure alike, after the return value or exception is set.
                con.FecharConexao();
            }
        }

        private void GarantirEstruturaVendas()
        {
            DatabaseMigrationService.GarantirEstruturaBase(con.con);
        }

        /// <summary>
        /// Ensures the sixteen per-card columns, eight for each of two slots, that the header
        /// INSERT names. Money columns default to 0 and installments default to 1.
        /// </summary>
        private void GarantirEstruturaCartoes()
        {
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_valor", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_liquido", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_taxa", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_tipo", "VARCHAR(30) NULL");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_parcelas", "INT NOT NULL DEFAULT 1");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_operadora_id", "INT NULL");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_operadora_nome", "VARCHAR(80) NULL");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao1_taxa_percentual", "DECIMAL(7,4) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_valor", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_liquido", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_taxa", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_tipo", "VARCHAR(30) NULL");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_parcelas", "INT NOT NULL DEFAULT 1");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_operadora_id", "INT NULL");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_operadora_nome", "VARCHAR(80) NULL");
            DatabaseMigrationService.GarantirColuna(con.con, "vendas", "cartao2_taxa_percentual", "DECIMAL(7,4) NOT NULL DEFAULT 0");
        }

        /// <summary>
        /// Slot 1 takes the card with Sequencia 1, or else the first in the list. Slot 2 takes
        /// Sequencia 2, or else the second by position. A missing card is passed as null.
        /// </summary>
        private static void AdicionarParametrosCartoes(MySqlCommand cmd, IReadOnlyList<PagamentoCartaoInfo> cartoes)
        {
            var cartaoUm = cartoes.FirstOrDefault(c => c.Sequencia == 1) ?? cartoes.FirstOrDefault();
            var cartaoDois = cartoes.FirstOrDefault(c => c.Sequencia == 2) ?? cartoes.Skip(1).FirstOrDefault();

            AdicionarParametrosCartao(cmd, 1, cartaoUm);
            AdicionarParametrosCartao(cmd, 2, cartaoDois);
        }

        /// <summary>
        /// Always adds all eight parameters for the slot. A null card writes zero amounts, one
        /// installment and NULL type and operator, so the INSERT never lacks a parameter.
        /// </summary>
        private static void AdicionarParametrosCartao(MySqlCommand cmd, int sequencia, PagamentoCartaoInfo? cartao)
        {
            cmd.Parameters.AddWithValue($"@cartao{sequencia}Valor", cartao?.ValorBruto ?? 0m);
            cmd.Parameters.AddWithValue($"@cartao{sequencia}Liquido", cartao?.ValorLiquido ?? 0m);
            cmd.Parameters.AddWithValue($"@cartao{sequencia}Taxa", cartao?.TaxaValor ?? 0m);
            cmd.Parameters.AddWithValue($"@cartao{sequencia}Tipo", string.IsNullOrWhiteSpace(cartao?.Tipo) ? DBNull.Value : cartao!.Tipo.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue($"@cartao{sequencia}Parcelas", cartao?.Parcelas ?? 1);
            cmd.Parameters.AddWithValue($"@cartao{sequencia}OperadoraId", cartao?.OperadoraId.HasValue == true ? cartao.OperadoraId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue($"@cartao{sequencia}OperadoraNome", string.IsNullOrWhiteSpace(cartao?.OperadoraNome) ? DBNull.Value : cartao!.OperadoraNome!.Trim());
            cmd.Parameters.AddWithValue($"@cartao{sequencia}TaxaPercentual", cartao?.TaxaPercentual ?? 0m);
        }
    }
}
