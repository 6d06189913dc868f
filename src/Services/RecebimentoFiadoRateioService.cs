/*
 * Splits one cash movement across receivable accounts, inserting rows into
 * recebimentos_fiado_rateios on the caller's connection and transaction. Each
 * AplicacaoRecebimentoFiado says how much one account may take. Registrar fills them in list
 * order, starting at the caller's position, and moves to the next once one is full.
 */
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public sealed class AplicacaoRecebimentoFiado
    {
        public int IdContaReceber { get; init; }
        public decimal Valor { get; init; }
    }

    public static class RecebimentoFiadoRateioService
    {
        /// <summary>
        /// Amounts within 0.009 count as zero, which absorbs sub-cent leftovers after rounding to
        /// two places.
        /// </summary>
        private const decimal Tolerancia = 0.009m;

        // Distribui uma movimentacao pela ordem escolhida pelo usuario. O chamador precisa
        // compartilhar estes indices e o valor ja consumido em caso de recebimento misto.
        public static void Registrar(
            MySqlConnection conexao,
            MySqlTransaction transacao,
            long idMovimentacao,
            decimal valorMovimentacao,
            IReadOnlyList<AplicacaoRecebimentoFiado> aplicacoes,
            ref int indiceAplicacao,
            ref decimal valorConsumidoNaAplicacao)
        {
            // Example: a movement of 100 with applications of 60 and 50, both refs at zero. The
            // first gets 60 and the index advances. The second gets 40, and
            // valorConsumidoNaAplicacao ends at 40, so a later call resumes with 10 of capacity
            // left on it.
            decimal restante = decimal.Round(valorMovimentacao, 2);

            while (restante > Tolerancia && indiceAplicacao < aplicacoes.Count)
            {
                var aplicacao = aplicacoes[indiceAplicacao];
                decimal capacidadeAtual = decimal.Round(
                    aplicacao.Valor - valorConsumidoNaAplicacao,
                    2);

                if (capacidadeAtual <= Tolerancia)
                {
                    indiceAplicacao++;
                    valorConsumidoNaAplicacao = 0;
                    continue;
                }

                decimal valorRateado = Math.Min(restante, capacidadeAtual);
                // ON DUPLICATE KEY adds to the existing row's valor, so repeating a movement and
                // account pair accumulates instead of failing.
                using var cmd = new MySqlCommand(@"
INSERT INTO recebimentos_fiado_rateios
    (id_movimentacao, id_conta_receber, valor)
VALUES
    (@idMovimentacao, @idContaReceber, @valor)
ON DUPLICATE KEY UPDATE valor = valor + VALUES(valor)", conexao, transacao);
                cmd.Parameters.AddWithValue("@idMovimentacao", idMovimentacao);
                cmd.Parameters.AddWithValue("@idContaReceber", aplicacao.IdContaReceber);
                cmd.Parameters.AddWithValue("@valor", valorRateado);
                cmd.ExecuteNonQuery();

                restante -= valorRateado;
                valorConsumidoNaAplicacao += valorRateado;
                if (valorConsumidoNaAplicacao >= aplicacao.Valor - Tolerancia)
                {
                    indiceAplicacao++;
                    valorConsumidoNaAplicacao = 0;
                }
            }

            // Reached when the applications run out before the movement does; rows already
            // inserted stay in the caller's transaction for it to undo.
            if (restante > Tolerancia)
                throw new InvalidOperationException(
                    "Nao foi possivel vincular todo o recebimento as contas selecionadas.");
        }
    }
}
