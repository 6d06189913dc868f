/*
 * Changes a product's stock inside the caller's MySQL transaction and logs each change. Movimentar
 * and DefinirSaldoInventario read the product row under a row lock, check the caller's expected
 * balance and write the new balance to produtos. They then call RegistrarMovimento, which inserts
 * an estoque_movimentos row and passes its generated id to EstoqueLoteService.Registrar.
 * RegistrarSaldoInicial skips the read and update and only logs a movement from zero. Quantities
 * are rounded to three decimals before comparison or storage, and commit or rollback is left to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class EstoqueMovimentoService
    {
        /// <summary>
        /// Applies a signed change, where positive adds and negative removes, and returns the
        /// before and after balances with the rounded change. The lock taken by ObterEstoqueAtual
        /// lasts until the caller's transaction ends, so concurrent callers on the same product
        /// wait instead of interleaving their read and update.
        /// </summary>
        public static EstoqueMovimentoResultado Movimentar(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int idProduto,
            decimal variacao,
            bool permitirEstoqueNegativo,
            string tipo,
            string origem,
            long? idVenda = null,
            long? idItemVenda = null,
            long? idCreditoProduto = null,
            string? observacao = null,
            decimal? estoqueEsperado = null,
            EntradaCompraLote? compra = null,
            IReadOnlyList<BaixaLoteVenda>? lotesVenda = null)
        {
            // Rounding happens before any comparison, so a value such as -2.0004 becomes -2.000
            // and leaves no tiny residue in the stored balance.
            variacao = Math.Round(variacao, 3);
            var estoqueAnterior = ObterEstoqueAtual(
                conexao, transacao, idProduto, out var descricaoProduto);

            // This is an optional concurrency guard. If the caller saw 5.000 earlier but the
            // locked row now holds 4.000, the operation aborts instead of overwriting the newer
            // balance.
            if (estoqueEsperado.HasValue && estoqueAnterior != Math.Round(estoqueEsperado.Value, 3))
                throw new InvalidOperationException(
                    $"O estoque de {descricaoProduto} mudou de {estoqueEsperado.Value:N3} para {estoqueAnterior:N3} durante a operação. " +
                    "A gravação foi cancelada para não sobrescrever a movimentação mais recente. Atualize os dados e tente novamente.");

            var estoqueAtual = Math.Round(estoqueAnterior + variacao, 3);

            // Only removals are blocked. A balance of 2.000 with variacao -3.000 gives -1.000 and
            // throws unless permitirEstoqueNegativo is true, while an addition to an already
            // negative balance passes.
            if (!permitirEstoqueNegativo && variacao < 0 && estoqueAtual < 0)
                throw new InvalidOperationException(
                    $"Estoque insuficiente para {descricaoProduto}. Estoque atual: {estoqueAnterior:N3}, quantidade solicitada: {Math.Abs(variacao):N3}.");

            // A zero change skips the UPDATE, but a movement row is still recorded below with
            // equal before and after balances.
            if (variacao != 0)
            {
                using var updateCommand = new MySqlCommand(@"
UPDATE produtos
   SET estoque = @estoque
 WHERE id = @idProduto", conexao, transacao);
                updateCommand.Parameters.AddWithValue("@estoque", estoqueAtual);
                updateCommand.Parameters.AddWithValue("@idProduto", idProduto);

                // Anything other than exactly one affected row throws, so the movement below is
                // not logged for an update that did not land.
                if (updateCommand.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException($"Não foi possível atualizar o estoque de {descricaoProduto}.");
            }

            // The quantity is passed as an absolute value, so direction is read from tipo and from
            // estoque_anterior versus estoque_atual.
            RegistrarMovimento(
                conexao,
                transacao,
                idProduto,
                descricaoProduto,
                tipo,
                Math.Abs(variacao),
                estoqueAnterior,
                estoqueAtual,
                origem,
                idVenda,
                idItemVenda,
                idCreditoProduto,
                observacao,
                compra,
                lotesVenda);

            return new EstoqueMovimentoResultado
            {
                EstoqueAnterior = estoqueAnterior,
                EstoqueAtual = estoqueAtual,
                Variacao = variacao
            };
        }

        /// <summary>
        /// Replaces the balance with a physical count instead of adding to it. saldoEsperado is the
        /// balance shown when counting began, and a mismatch means stock moved meanwhile, so the
        /// count is rejected.
        /// </summary>
        public static EstoqueMovimentoResultado DefinirSaldoInventario(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            int idProduto,
            decimal saldoContado,
            decimal saldoEsperado,
            string motivo)
        {
            saldoContado = Math.Round(saldoContado, 3);
            if (saldoContado < 0)
                throw new InvalidOperationException("A quantidade contada no inventário não pode ser negativa.");

            var saldoAtual = ObterEstoqueAtual(
                conexao, transacao, idProduto, out var descricaoProduto);
            saldoEsperado = Math.Round(saldoEsperado, 3);
            if (saldoAtual != saldoEsperado)
                throw new InvalidOperationException(
                    $"O estoque mudou de {saldoEsperado:N3} para {saldoAtual:N3} enquanto o inventário estava aberto. " +
                    "O saldo foi atualizado; faça a contagem novamente.");
            // For example, a count of 8.000 against 10.000 gives -2.000. The movement logs
            // quantity 2.000 with before 10.000 and after 8.000, and the result reports Variacao
            // -2.000.
            var diferenca = Math.Round(saldoContado - saldoAtual, 3);

            if (diferenca != 0)
            {
                using var updateCommand = new MySqlCommand(@"
UPDATE produtos
   SET estoque = @estoque
 WHERE id = @idProduto", conexao, transacao);
                // Writes the counted value directly, which after the equality check equals
                // saldoAtual plus diferenca.
                updateCommand.Parameters.AddWithValue("@estoque", saldoContado);
                updateCommand.Parameters.AddWithValue("@idProduto", idProduto);

                if (updateCommand.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException(
                        $"Não foi possível ajustar o estoque de {descricaoProduto}.");
            }

            RegistrarMovimento(
                conexao,
                transacao,
                idProduto,
                descricaoProduto,
                "AJUSTE_INVENTARIO",
                Math.Abs(diferenca),
                saldoAtual,
                saldoContado,
                "INVENTARIO",
                null,
                null,
                null,
                observacao: motivo);

            return new EstoqueMovimentoResultado
            {
                EstoqueAnterior = saldoAtual,
                EstoqueAtual = saldoContado,
                Variacao = diferenca
            };
        }

        /// <summary>
        /// Logs a product's opening balance as a movement from 0 to saldoInicial without reading or
        /// updating produtos. The transaction is optional here.
        /// </summary>
        public static void RegistrarSaldoInicial(
            MySqlConnection conexao,
            int idProduto,
            string descricaoProduto,
            decimal saldoInicial,
            string? observacao = null,
            MySqlTransaction? transacao = null)
        {
            saldoInicial = Math.Round(saldoInicial, 3);
            // A zero opening balance produces no movement row.
            if (saldoInicial == 0)
                return;

            RegistrarMovimento(
                conexao,
                transacao,
                idProduto,
                string.IsNullOrWhiteSpace(descricaoProduto) ? "PRODUTO" : descricaoProduto,
                "ENTRADA_ESTOQUE_INICIAL",
                Math.Abs(saldoInicial),
                0,
                saldoInicial,
                "CADASTRO_PRODUTO",
                null,
                null,
                null,
                observacao: observacao);
        }

        /// <summary>
        /// Inserts one audit row, then passes its auto-increment id (LastInsertedId, set only after
        /// the insert runs) to EstoqueLoteService.Registrar together with the balances, sale ids,
        /// purchase lot, sale lots and tipo.
        /// </summary>
        private static void RegistrarMovimento(
            MySqlConnection conexao,
            MySqlTransaction? transacao,
            int idProduto,
            string descricaoProduto,
            string tipo,
            decimal quantidade,
            decimal estoqueAnterior,
            decimal estoqueAtual,
            string origem,
            long? idVenda,
            long? idItemVenda,
            long? idCreditoProduto,
            string? observacao,
            EntradaCompraLote? compra = null,
            IReadOnlyList<BaixaLoteVenda>? lotesVenda = null)
        {
            using var movimentoCommand = new MySqlCommand(@"
INSERT INTO estoque_movimentos
    (id_produto, descricao_produto, tipo, quantidade, estoque_anterior, estoque_atual,
     origem, id_venda, id_item_venda, id_credito_produto, usuario, observacao)
VALUES
    (@idProduto, @descricao, @tipo, @quantidade, @anterior, @atual,
     @origem, @idVenda, @idItemVenda, @idCredito, @usuario, @observacao)", conexao, transacao);

            movimentoCommand.Parameters.AddWithValue("@idProduto", idProduto);
            movimentoCommand.Parameters.AddWithValue("@descricao", descricaoProduto);
            movimentoCommand.Parameters.AddWithValue("@tipo", tipo);
            // Abs is applied again, so the stored quantity is non-negative even when a caller
            // passes a signed value.
            movimentoCommand.Parameters.AddWithValue("@quantidade", Math.Abs(quantidade));
            movimentoCommand.Parameters.AddWithValue("@anterior", estoqueAnterior);
            movimentoCommand.Parameters.AddWithValue("@atual", estoqueAtual);
            movimentoCommand.Parameters.AddWithValue("@origem", origem);
            // Missing ids are written as SQL NULL through DBNull.Value.
            movimentoCommand.Parameters.AddWithValue("@idVenda", idVenda.HasValue ? idVenda.Value : DBNull.Value);
            movimentoCommand.Parameters.AddWithValue("@idItemVenda", idItemVenda.HasValue ? idItemVenda.Value : DBNull.Value);
            movimentoCommand.Parameters.AddWithValue("@idCredito", idCreditoProduto.HasValue ? idCreditoProduto.Value : DBNull.Value);
            // The user column takes Sessao.NomeUsuario, not a parameter of this method.
            movimentoCommand.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
            // Notes that are empty or only whitespace are stored as NULL instead of blank text.
            movimentoCommand.Parameters.AddWithValue("@observacao",
                string.IsNullOrWhiteSpace(observacao) ? DBNull.Value : observacao);
            movimentoCommand.ExecuteNonQuery();

            EstoqueLoteService.Registrar(
                conexao,
                transacao,
                idProduto,
                estoqueAnterior,
                estoqueAtual,
                movimentoCommand.LastInsertedId,
                idVenda,
                idItemVenda,
                compra,
                lotesVenda,
                tipo);
        }

        /// <summary>
        /// FOR UPDATE locks the row in MySQL until the transaction ends. Movimentar and
        /// DefinirSaldoInventario rely on this lock between their read and their UPDATE. NULL
        /// columns come back as 0 and 'PRODUTO', and a missing product throws.
        /// </summary>
        private static decimal ObterEstoqueAtual(
            MySqlConnection conexao,
            MySqlTransaction? transacao,
            int idProduto,
            out string descricaoProduto)
        {
            using var command = new MySqlCommand(@"
SELECT IFNULL(estoque, 0), IFNULL(descricao, 'PRODUTO')
  FROM produtos
 WHERE id = @idProduto
 FOR UPDATE", conexao, transacao);
            command.Parameters.AddWithValue("@idProduto", idProduto);

            // The reader is disposed when this method returns, before the caller issues its UPDATE
            // on the same connection.
            using var reader = command.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException($"Produto #{idProduto} não encontrado para movimentação de estoque.");

            // Convert.ToDecimal accepts whichever numeric type the estoque column yields.
            var estoque = Convert.ToDecimal(reader.GetValue(0));
            descricaoProduto = reader.GetString(1);
            return estoque;
        }
    }
}
