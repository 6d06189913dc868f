/*
 * Manages product credits a customer holds, where each credit is a row of goods owed with an open
 * balance that is drawn down by withdrawals. Every method opens its own Conexao and calls
 * DatabaseMigrationService.GarantirEstruturaBase before running SQL, and always closes the
 * connection in a finally block. The listing and total read only rows with status ABERTO.
 * RetirarProduto does one withdrawal inside a single transaction: it locks the credit row, checks
 * the balance, posts a stock movement, updates the credit and logs the movement, then commits or
 * rolls all of it back together.
 */
using System;
using System.Data;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class ClienteCreditoService
    {
        public static DataTable ListarCreditosProduto(int idCliente)
        {
            DataTable tabela = new DataTable();
            // A non-positive id returns the empty table at once, without opening a connection.
            if (idCliente <= 0)
            {
                return tabela;
            }

            Conexao conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

                // The formatted columns are display strings. For KG rows the value is rounded to
                // three decimals and its dot is replaced by a comma, so 2.5 shows with a comma
                // instead of a dot. Any other unit, including a null unit read as UN, drops the
                // fraction, so 3.9 shows as 3. Only open credits with a positive balance are
                // listed, oldest first, with id breaking ties.
                string sql = @"
SELECT
    id,
    produto,
    unidade,
    quantidade_original,
    CASE WHEN UPPER(IFNULL(unidade, 'UN')) = 'KG' THEN REPLACE(CAST(ROUND(quantidade_original, 3) AS CHAR), '.', ',') ELSE CAST(FLOOR(quantidade_original) AS CHAR) END AS quantidade_original_formatada,
    quantidade_retirada,
    CASE WHEN UPPER(IFNULL(unidade, 'UN')) = 'KG' THEN REPLACE(CAST(ROUND(quantidade_retirada, 3) AS CHAR), '.', ',') ELSE CAST(FLOOR(quantidade_retirada) AS CHAR) END AS quantidade_retirada_formatada,
    saldo,
    CASE WHEN UPPER(IFNULL(unidade, 'UN')) = 'KG' THEN REPLACE(CAST(ROUND(saldo, 3) AS CHAR), '.', ',') ELSE CAST(FLOOR(saldo) AS CHAR) END AS saldo_formatado,
    valor_unitario,
    id_venda_origem,
    data_criacao
FROM cliente_credito_produtos
WHERE id_cliente = @idCliente
  AND status = 'ABERTO'
  AND saldo > 0
ORDER BY data_criacao, id";

                using (MySqlCommand cmd = new MySqlCommand(sql, conexao.con))
                {
                    cmd.Parameters.AddWithValue("@idCliente", idCliente);
                    using (MySqlDataAdapter adapter = new MySqlDataAdapter(cmd))
                    {
                        adapter.Fill(tabela);
                    }
                }
            }
            finally
            {
                // Runs even when the query throws, so the connection is released on both paths.
                conexao.FecharConexao();
            }

            return tabela;
        }

        public static decimal ObterSaldoProduto(int idCliente)
        {
            // Ids of zero or below give 0 without touching the database.
            if (idCliente <= 0)
            {
                return 0m;
            }

            Conexao conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

                // Adds up the balances of every open credit row for the customer. IFNULL turns the
                // NULL that SUM returns for no rows into 0, so Convert.ToDecimal always gets a
                // number.
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT IFNULL(SUM(saldo), 0)
FROM cliente_credito_produtos
WHERE id_cliente = @idCliente
  AND status = 'ABERTO'", conexao.con))
                {
                    cmd.Parameters.AddWithValue("@idCliente", idCliente);
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        public static ClienteCreditoRetiradaResultado RetirarProduto(long idCredito, decimal quantidade, string usuario)
        {
            if (idCredito <= 0)
            {
                throw new ArgumentException("Credito invalido.");
            }

            // Rounding comes before the positive check, so a request such as 0.0004 becomes 0 and
            // is rejected rather than reaching the database.
            quantidade = Math.Round(quantidade, 3);
            if (quantidade <= 0)
            {
                throw new ArgumentException("Informe uma quantidade maior que zero.");
            }

            Conexao conexao = new Conexao();
            // The connection is opened outside the try, so it is closed only by the finally inside
            // the transaction block below.
            conexao.AbrirConexao();
            DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

            using (MySqlTransaction trans = conexao.con.BeginTransaction())
            {
                try
                {
                    int idCliente;
                    int idProduto;
                    string produto;
                    string unidade;
                    decimal quantidadeOriginal;
                    decimal saldoAtual;
                    decimal quantidadeRetiradaAtual;
                    decimal valorUnitario;
                    long idVendaOrigem;
                    long? idItemVenda;

                    // FOR UPDATE locks the credit row until commit or rollback. Two withdrawals
                    // against the same credit therefore run one after the other, and the balance
                    // checked below is the locked value. A missing row or one no longer ABERTO
                    // throws, and the catch rolls back.
                    using (MySqlCommand cmd = new MySqlCommand(@"
SELECT id_cliente, id_produto, produto, unidade, quantidade_original, saldo, quantidade_retirada,
       valor_unitario, id_venda_origem, id_item_venda
FROM cliente_credito_produtos
WHERE id = @idCredito
  AND status = 'ABERTO'
FOR UPDATE", conexao.con, trans))
                    {
                        cmd.Parameters.AddWithValue("@idCredito", idCredito);
                        // The reader is disposed before any other command runs, because the
                        // connection cannot run a new command while a reader is still open on it.
                        using (MySqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (!dr.Read())
                            {
                                throw new InvalidOperationException("Credito nao encontrado ou ja encerrado.");
                            }

                            idCliente = Convert.ToInt32(dr["id_cliente"]);
                            idProduto = Convert.ToInt32(dr["id_produto"]);
                            produto = dr["produto"]?.ToString() ?? "PRODUTO";
                            unidade = dr["unidade"]?.ToString() ?? "UN";
                            quantidadeOriginal = Convert.ToDecimal(dr["quantidade_original"]);
                            saldoAtual = Convert.ToDecimal(dr["saldo"]);
                            quantidadeRetiradaAtual = Convert.ToDecimal(dr["quantidade_retirada"]);
                            // Null unit price and null origin sale become 0. An origin of 0 is
                            // later passed as null to the stock movement.
                            valorUnitario = dr["valor_unitario"] == DBNull.Value ? 0m : Convert.ToDecimal(dr["valor_unitario"]);
                            idVendaOrigem = dr["id_venda_origem"] == DBNull.Value ? 0L : Convert.ToInt64(dr["id_venda_origem"]);
                            idItemVenda = dr["id_item_venda"] != DBNull.Value ? Convert.ToInt64(dr["id_item_venda"]) : (long?)null;
                        }
                    }

                    // Withdrawing more than the locked balance is refused, and the message shows
                    // the balance with three decimals.
                    if (quantidade > saldoAtual)
                    {
                        throw new InvalidOperationException($"Quantidade maior que o saldo disponivel ({saldoAtual:N3}).");
                    }

                    // With a balance of 5 and a withdrawal of 2, the new balance is 3 and the
                    // credit stays ABERTO. Withdrawing all 5 gives 0, and the status becomes
                    // ENCERRADO, so the row leaves the listing and cannot be withdrawn again.
                    decimal saldoApos = Math.Round(saldoAtual - quantidade, 3);
                    decimal retiradaTotal = Math.Round(quantidadeRetiradaAtual + quantidade, 3);
                    string status = saldoApos <= 0 ? "ENCERRADO" : "ABERTO";

                    // The quantity is passed negated as the stock change, on the same connection
                    // and transaction, so a later failure also undoes this movement. The credit id
                    // is passed as the reference for the movement.
                    EstoqueMovimentoService.Movimentar(
                        conexao.con,
                        trans,
                        idProduto,
                        -quantidade,
                        false,
                        "SAIDA_RETIRADA_CREDITO",
                        "CREDITO_PRODUTO",
                        idVendaOrigem > 0 ? idVendaOrigem : (long?)null,
                        idItemVenda,
                        idCredito,
                        $"Retirada do crédito de produto #{idCredito}");

                    // Writes the precomputed totals instead of doing the arithmetic in SQL. This
                    // depends on the row lock taken above to keep the values current.
                    using (MySqlCommand cmd = new MySqlCommand(@"
UPDATE cliente_credito_produtos
SET quantidade_retirada = @quantidadeRetirada,
    saldo = @saldo,
    status = @status,
    data_atualizacao = NOW()
WHERE id = @idCredito", conexao.con, trans))
                    {
                        cmd.Parameters.AddWithValue("@quantidadeRetirada", retiradaTotal);
                        cmd.Parameters.AddWithValue("@saldo", saldoApos);
                        cmd.Parameters.AddWithValue("@status", status);
                        cmd.Parameters.AddWithValue("@idCredito", idCredito);
                        cmd.ExecuteNonQuery();
                    }

                    // Adds a RETIRADA history row holding the quantity taken and the balance left,
                    // with the product name in the note.
                    using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO cliente_credito_movimentos
    (id_credito, id_cliente, id_produto, tipo, quantidade, saldo_apos, usuario, observacao)
VALUES
    (@idCredito, @idCliente, @idProduto, 'RETIRADA', @quantidade, @saldoApos, @usuario, @observacao)", conexao.con, trans))
                    {
                        cmd.Parameters.AddWithValue("@idCredito", idCredito);
                        cmd.Parameters.AddWithValue("@idCliente", idCliente);
                        cmd.Parameters.AddWithValue("@idProduto", idProduto);
                        cmd.Parameters.AddWithValue("@quantidade", quantidade);
                        cmd.Parameters.AddWithValue("@saldoApos", saldoApos);
                        cmd.Parameters.AddWithValue("@usuario", usuario);
                        cmd.Parameters.AddWithValue("@observacao", "Retirada de credito de produto: " + produto);
                        cmd.ExecuteNonQuery();
                    }

                    trans.Commit();
                    // The result carries the balance both before and after the withdrawal, along
                    // with the running withdrawn total, for the caller to display or print.
                    return new ClienteCreditoRetiradaResultado
                    {
                        IdCredito = idCredito,
                        IdCliente = idCliente,
                        IdProduto = idProduto,
                        Produto = produto,
                        Unidade = unidade,
                        QuantidadeOriginal = quantidadeOriginal,
                        QuantidadeRetirada = quantidade,
                        QuantidadeRetiradaTotal = retiradaTotal,
                        SaldoAnterior = saldoAtual,
                        SaldoApos = saldoApos,
                        ValorUnitario = valorUnitario,
                        IdVendaOrigem = idVendaOrigem
                    };
                }
                catch
                {
                    // Any failure, whether validation, stock or SQL, undoes every step above, and
                    // the original exception is rethrown.
                    trans.Rollback();
                    throw;
                }
                finally
                {
                    conexao.FecharConexao();
                }
            }
        }
    }
}
