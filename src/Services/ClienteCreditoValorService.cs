/*
 * Keeps money credits for customers as rows with an original value, an amount used and an open
 * balance, each change being logged in a movements table. Credits are created inside a transaction
 * the caller owns, and they are spent oldest first across all of the customer's open credits. The
 * total and the public UsarCredito each open their own Conexao and call
 * DatabaseMigrationService.GarantirEstruturaBase. The spending overload instead works on a
 * connection and transaction supplied by the caller, so a sale can spend credit atomically with
 * its own writes. Amounts are kept to two decimals throughout.
 */
using System;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class ClienteCreditoValorService
    {
        public static decimal ObterSaldo(int idCliente)
        {
            if (idCliente <= 0)
            {
                return 0m;
            }

            Conexao conexao = new Conexao();
            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

                // Sums only open credits with a positive balance. IFNULL gives 0 when there are
                // none, and the result is rounded to cents.
                using (MySqlCommand cmd = new MySqlCommand(@"
SELECT IFNULL(SUM(saldo), 0)
FROM cliente_credito_valores
WHERE id_cliente = @idCliente
  AND status = 'ABERTO'
  AND saldo > 0", conexao.con))
                {
                    cmd.Parameters.AddWithValue("@idCliente", idCliente);
                    return Math.Round(Convert.ToDecimal(cmd.ExecuteScalar()), 2);
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction and does not commit, so the credit only
        /// exists once the caller commits.
        /// </summary>
        public static void RegistrarCredito(MySqlConnection conexao, MySqlTransaction trans,
            int idCliente, string nomeCliente, decimal valor, int idVendaOrigem, string produtoOrigem,
            string usuario, string observacao)
        {
            if (idCliente <= 0)
            {
                throw new InvalidOperationException("Para guardar credito, a venda precisa estar vinculada a um cliente cadastrado.");
            }

            // Rounds to cents before the positive check, so 0.004 becomes 0 and is rejected.
            valor = Math.Round(valor, 2);
            if (valor <= 0)
            {
                throw new InvalidOperationException("Valor de credito invalido.");
            }

            long idCredito;
            // A new credit starts with nothing used and a balance equal to its value.
            // LAST_INSERT_ID in the same batch returns the new row's id, which links the movement
            // below.
            using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO cliente_credito_valores
    (id_cliente, nome_cliente, valor_original, valor_usado, saldo, id_venda_origem, produto_origem, observacao, usuario_criacao)
VALUES
    (@idCliente, @nomeCliente, @valor, 0, @valor, @idVendaOrigem, @produtoOrigem, @observacao, @usuario);
SELECT LAST_INSERT_ID();", conexao, trans))
            {
                cmd.Parameters.AddWithValue("@idCliente", idCliente);
                cmd.Parameters.AddWithValue("@nomeCliente", nomeCliente);
                cmd.Parameters.AddWithValue("@valor", valor);
                cmd.Parameters.AddWithValue("@idVendaOrigem", idVendaOrigem);
                cmd.Parameters.AddWithValue("@produtoOrigem", produtoOrigem);
                cmd.Parameters.AddWithValue("@observacao", observacao);
                cmd.Parameters.AddWithValue("@usuario", usuario);
                idCredito = Convert.ToInt64(cmd.ExecuteScalar());
            }

            // The ENTRADA movement records the full value as both the amount and the balance
            // after.
            using (MySqlCommand cmd = new MySqlCommand(@"
INSERT INTO cliente_credito_valor_movimentos
    (id_credito, id_cliente, tipo, valor, saldo_apos, id_venda, usuario, observacao)
VALUES
    (@idCredito, @idCliente, 'ENTRADA', @valor, @valor, @idVenda, @usuario, @observacao)", conexao, trans))
            {
                cmd.Parameters.AddWithValue("@idCredito", idCredito);
                cmd.Parameters.AddWithValue("@idCliente", idCliente);
                cmd.Parameters.AddWithValue("@valor", valor);
                cmd.Parameters.AddWithValue("@idVenda", idVendaOrigem);
                cmd.Parameters.AddWithValue("@usuario", usuario);
                cmd.Parameters.AddWithValue("@observacao", observacao);
                cmd.ExecuteNonQuery();
            }
        }

        public static decimal UsarCredito(int idCliente, decimal valorSolicitado, long idVenda, string usuario)
        {
            // Invalid input returns 0 before a connection is opened, rather than throwing.
            if (idCliente <= 0)
            {
                return 0m;
            }

            valorSolicitado = Math.Round(valorSolicitado, 2);
            if (valorSolicitado <= 0)
            {
                return 0m;
            }

            Conexao conexao = new Conexao();
            conexao.AbrirConexao();
            DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

            // Wraps the overload in a transaction of its own. The return value can be less than
            // requested when the customer has too little credit, and no exception is raised in
            // that case.
            using (MySqlTransaction trans = conexao.con.BeginTransaction())
            {
                try
                {
                    decimal usado = UsarCredito(conexao.con, trans, idCliente, valorSolicitado, idVenda, usuario);
                    trans.Commit();
                    return usado;
                }
                catch
                {
                    trans.Rollback();
                    throw;
                }
                finally
                {
                    conexao.FecharConexao();
                }
            }
        }

        public static decimal UsarCredito(MySqlConnection conexao, MySqlTransaction trans,
            int idCliente, decimal valorSolicitado, long idVenda, string usuario)
        {
            // These checks repeat the wrapper's because this overload is public and can be called
            // directly inside a caller's transaction.
            if (idCliente <= 0)
            {
                return 0m;
            }

            valorSolicitado = Math.Round(valorSolicitado, 2);
            if (valorSolicitado <= 0)
            {
                return 0m;
            }

            decimal restante = valorSolicitado;
            decimal usado = 0m;

            // Locks every open, positive credit of the customer, oldest first, so concurrent uses
            // cannot spend the same balance twice.
            using (MySqlCommand cmd = new MySqlCommand(@"
SELECT id, saldo, valor_usado
FROM cliente_credito_valores
WHERE id_cliente = @idCliente
  AND status = 'ABERTO'
  AND saldo > 0
ORDER BY data_criacao, id
FOR UPDATE", conexao, trans))
            {
                cmd.Parameters.AddWithValue("@idCliente", idCliente);

                // All rows are buffered and the reader is closed before any updates, since the
                // connection cannot run another command while a reader is open.
                System.Collections.Generic.List<(long Id, decimal Saldo, decimal ValorUsado)> creditos = new System.Collections.Generic.List<(long Id, decimal Saldo, decimal ValorUsado)>();
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        creditos.Add((Convert.ToInt64(dr["id"]), Convert.ToDecimal(dr["saldo"]), Convert.ToDecimal(dr["valor_usado"])));
                    }
                }

                // Spends credits in order until the request is covered. With credits of 30 and 50
                // and a request of 60, the first goes to 0 and becomes ENCERRADO, and the second
                // drops to 20 and stays ABERTO, so 60 is returned. A request of 100 uses both
                // credits fully and returns 80.
                foreach ((long idCredito, decimal saldoCredito, decimal valorUsadoCredito) in creditos)
                {
                    if (restante <= 0)
                    {
                        break;
                    }

                    decimal retirar = Math.Min(restante, saldoCredito);
                    decimal novoSaldo = Math.Round(saldoCredito - retirar, 2);
                    decimal novoUsado = Math.Round(valorUsadoCredito + retirar, 2);
                    string status = novoSaldo <= 0 ? "ENCERRADO" : "ABERTO";

                    using (MySqlCommand updCmd = new MySqlCommand(@"
UPDATE cliente_credito_valores
SET valor_usado = @valorUsado,
    saldo = @saldo,
    status = @status,
    data_atualizacao = NOW()
WHERE id = @idCredito", conexao, trans))
                    {
                        updCmd.Parameters.AddWithValue("@valorUsado", novoUsado);
                        updCmd.Parameters.AddWithValue("@saldo", novoSaldo);
                        updCmd.Parameters.AddWithValue("@status", status);
                        updCmd.Parameters.AddWithValue("@idCredito", idCredito);
                        updCmd.ExecuteNonQuery();
                    }

                    // Each credit touched gets its own USO movement holding the part taken from it
                    // and the sale id.
                    using (MySqlCommand movCmd = new MySqlCommand(@"
INSERT INTO cliente_credito_valor_movimentos
    (id_credito, id_cliente, tipo, valor, saldo_apos, id_venda, usuario, observacao)
VALUES
    (@idCredito, @idCliente, 'USO', @valor, @saldoApos, @idVenda, @usuario, @observacao)", conexao, trans))
                    {
                        movCmd.Parameters.AddWithValue("@idCredito", idCredito);
                        movCmd.Parameters.AddWithValue("@idCliente", idCliente);
                        movCmd.Parameters.AddWithValue("@valor", retirar);
                        movCmd.Parameters.AddWithValue("@saldoApos", novoSaldo);
                        movCmd.Parameters.AddWithValue("@idVenda", idVenda);
                        movCmd.Parameters.AddWithValue("@usuario", usuario);
                        movCmd.Parameters.AddWithValue("@observacao", $"Credito usado na venda #{idVenda}");
                        movCmd.ExecuteNonQuery();
                    }

                    // Rounding after each step keeps the running totals at cents.
                    restante = Math.Round(restante - retirar, 2);
                    usado = Math.Round(usado + retirar, 2);
                }

                return usado;
            }
        }
    }
}
