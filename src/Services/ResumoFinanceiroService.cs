/*
 * Computes cash-register money summaries from MySQL: today's total received, one register's full
 * breakdown, and a table of registers opened in a date range. Each public method opens its own
 * Conexao, runs DatabaseMigrationService.GarantirEstruturaBase on it before querying, and closes
 * it in a finally block, so the connection is released even when a query throws. The open-register
 * lookup and the by-id lookup both hand their open connection to a private overload that builds
 * the ResumoFinanceiro. Each query counts non-credit sale payments net of change, adds receipts
 * from movimentacoes, and subtracts confirmed card and PIX refunds on sales that are not
 * cancelled.
 */
using System;
using System.Data;
using MySqlConnector;

namespace Pdv_2._0.Services
{
    public static class ResumoFinanceiroService
    {
        /// <summary>
        /// The result is three scalar subqueries combined as sales plus receipts minus refunds,
        /// each limited to CURDATE(), the database server's date. Each subquery is wrapped in
        /// IFNULL(..., 0), so a day with no rows yields 0 rather than NULL. Example: a sale paid 50
        /// in cash with 10 change and 20 by PIX gives 60; a credit-account receipt of 30 brings it
        /// to 90; a confirmed PIX refund of 20 leaves 70.
        /// </summary>
        public static decimal ObterRecebidoVendasHoje()
        {
            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                // Runs on every call, before the query, on the same open connection.
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

                using (var cmd = new MySqlCommand(@"
SELECT
    IFNULL((
        SELECT SUM(IFNULL(pago_dinheiro, 0) - IFNULL(troco, 0) + IFNULL(pago_cartao, 0) + IFNULL(pago_pix, 0))
        FROM vendas
        WHERE DATE(data_venda) = CURDATE()
          AND eh_fiado = 0
          AND status <> 'Cancelada'
    ), 0)
    +
    IFNULL((
        SELECT SUM(IFNULL(valor, 0))
        FROM movimentacoes
        WHERE DATE(data_hora) = CURDATE()
          AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%' OR origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO'))
    ), 0)
    -
    IFNULL((
        SELECT SUM(m.valor)
        FROM movimentacoes m
        INNER JOIN vendas vEst ON vEst.id = m.id_venda
        WHERE DATE(m.data_hora) = CURDATE()
          AND vEst.status <> 'Cancelada'
          AND UPPER(IFNULL(m.status_estorno, '')) = 'CONFIRMADO'
          AND UPPER(IFNULL(m.forma_pagamento, '')) IN ('CARTAO_CREDITO', 'CARTAO_DEBITO', 'CARTAO', 'PIX')
    ), 0)", conexao.con))
                {
                    // The outer IFNULLs make the scalar non-NULL, so Convert.ToDecimal gets a
                    // number.
                    return Convert.ToDecimal(cmd.ExecuteScalar());
                }
            }
            finally
            {
                // Runs on success, on exception, and after the early return inside the using
                // block.
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Returns null without opening a connection when idUsuario is zero or negative. It also
        /// returns null when the user has no register with status 'Aberto'. If several are open,
        /// ORDER BY id DESC LIMIT 1 picks the one with the highest id.
        /// </summary>
        public static ResumoFinanceiro ObterCaixaAbertoUsuario(int idUsuario)
        {
            if (idUsuario <= 0)
                return null;

            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

                using (var cmd = new MySqlCommand(@"
SELECT id
FROM caixa
WHERE usuario_id = @idUsuario
  AND status = 'Aberto'
ORDER BY id DESC
LIMIT 1", conexao.con))
                {
                    cmd.Parameters.AddWithValue("@idUsuario", idUsuario);
                    var resultado = cmd.ExecuteScalar();

                    // ExecuteScalar yields null when no row matches; the DBNull check covers a
                    // NULL value.
                    if (resultado == null || resultado == DBNull.Value)
                        return null;

                    // The summary query runs on this same connection before the finally block
                    // closes it. It can still return null if the row disappears between the two
                    // queries.
                    return ObterResumoCaixa(Convert.ToInt32(resultado), conexao.con);
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Returns null for a non-positive id. It also returns null when no register has that id,
        /// because the private overload finds no row.
        /// </summary>
        public static ResumoFinanceiro ObterResumoCaixa(int idCaixa)
        {
            if (idCaixa <= 0)
                return null;

            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                return ObterResumoCaixa(idCaixa, conexao.con);
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Returns one DataTable row per register, newest id first. The columns are named by the
        /// SQL aliases.
        /// </summary>
        public static DataTable ObterResumoTurnos(DateTime dataInicial, DateTime dataFinal, int idOperador)
        {
            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);

                // Exclusive upper bound, so the range covers all of dataFinal's day whatever its
                // time part. Example: dataInicial 10:30 and dataFinal 08:00 on the same day cover
                // midnight to the next midnight.
                var fimPeriodo = dataFinal.Date.AddDays(1);
                // Zero or negative idOperador drops the operator filter and lists every user's
                // registers. The interpolated fragment only refers to a parameter, which is bound
                // below.
                var filtroOperador = idOperador > 0 ? "AND c.usuario_id = @idOperador" : "";

                // The v, m and e subqueries aggregate over all registers and are matched by the
                // LEFT JOINs; only the outer WHERE applies the date range. total_vendas adds cash,
                // card, PIX and credit-account receipts but leaves out total_fiado_vendido.
                // Example: cash 100 plus delivery cash 20, card 50 minus a refund of 10, PIX 0 and
                // credit receipts 30 give 190.
                using (var cmd = new MySqlCommand($@"
SELECT
    c.id,
    COALESCE(NULLIF(c.operador, ''), u.nome, '-') as operador,
    c.data_abertura,
    c.data_fechamento,
    (IFNULL(v.vendas_dinheiro, 0) + IFNULL(m.entrega_dinheiro, 0)) as total_dinheiro,
    (IFNULL(v.vendas_cartao, 0) + IFNULL(m.entrega_cartao, 0) - IFNULL(e.estornos_cartao, 0)) as total_cartao,
    (IFNULL(v.vendas_pix, 0) + IFNULL(m.entrega_pix, 0) - IFNULL(e.estornos_pix, 0)) as total_pix,
    IFNULL(v.fiado_vendido, 0) as total_fiado_vendido,
    IFNULL(m.fiado_recebido, 0) as total_fiado,
    (IFNULL(v.vendas_dinheiro, 0) + IFNULL(m.entrega_dinheiro, 0)
     + (IFNULL(v.vendas_cartao, 0) + IFNULL(m.entrega_cartao, 0) - IFNULL(e.estornos_cartao, 0))
     + (IFNULL(v.vendas_pix, 0) + IFNULL(m.entrega_pix, 0) - IFNULL(e.estornos_pix, 0))
     + IFNULL(m.fiado_recebido, 0)) as total_vendas
FROM caixa c
LEFT JOIN usuarios u ON c.usuario_id = u.id
LEFT JOIN (
    SELECT
        id_caixa,
        SUM(CASE WHEN eh_fiado = 0 THEN IFNULL(pago_dinheiro, 0) - IFNULL(troco, 0) ELSE 0 END) as vendas_dinheiro,
        SUM(CASE WHEN eh_fiado = 0 THEN IFNULL(pago_cartao, 0) ELSE 0 END) as vendas_cartao,
        SUM(CASE WHEN eh_fiado = 0 THEN IFNULL(pago_pix, 0) ELSE 0 END) as vendas_pix,
        SUM(CASE WHEN eh_fiado = 1 THEN IFNULL(valor_total, 0) - IFNULL(desconto, 0) + IFNULL(acrescimo, 0) ELSE 0 END) as fiado_vendido
    FROM vendas
    WHERE status <> 'Cancelada'
    GROUP BY id_caixa
) v ON v.id_caixa = c.id
LEFT JOIN (
    SELECT
        id_caixa,
        SUM(CASE WHEN origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%' THEN valor ELSE 0 END) as fiado_recebido,
        SUM(CASE WHEN origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND forma_pagamento = 'DINHEIRO' THEN valor ELSE 0 END) as entrega_dinheiro,
        SUM(CASE WHEN origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND UPPER(forma_pagamento) LIKE 'CART%' THEN valor ELSE 0 END) as entrega_cartao,
        SUM(CASE WHEN origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND forma_pagamento = 'PIX' THEN valor ELSE 0 END) as entrega_pix
    FROM movimentacoes
    WHERE origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%' OR origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO')
    GROUP BY id_caixa
) m ON m.id_caixa = c.id
LEFT JOIN (
    SELECT
        mov.id_caixa,
        SUM(CASE WHEN UPPER(IFNULL(mov.forma_pagamento, '')) IN ('CARTAO_CREDITO', 'CARTAO_DEBITO', 'CARTAO') THEN mov.valor ELSE 0 END) as estornos_cartao,
        SUM(CASE WHEN UPPER(IFNULL(mov.forma_pagamento, '')) = 'PIX' THEN mov.valor ELSE 0 END) as estornos_pix
    FROM movimentacoes mov
    INNER JOIN vendas vEst ON vEst.id = mov.id_venda
    WHERE vEst.status <> 'Cancelada'
      AND UPPER(IFNULL(mov.status_estorno, '')) = 'CONFIRMADO'
    GROUP BY mov.id_caixa
) e ON e.id_caixa = c.id
WHERE c.data_abertura >= @inicio
  AND c.data_abertura < @fim
  {filtroOperador}
ORDER BY c.id DESC", conexao.con))
                {
                    cmd.Parameters.AddWithValue("@inicio", dataInicial.Date);
                    cmd.Parameters.AddWithValue("@fim", fimPeriodo);

                    // The parameter is added only when the fragment that uses it was inserted into
                    // the SQL.
                    if (idOperador > 0)
                        cmd.Parameters.AddWithValue("@idOperador", idOperador);

                    var adaptador = new MySqlDataAdapter(cmd);
                    var tabela = new DataTable();
                    adaptador.Fill(tabela);
                    return tabela;
                }
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        private static ResumoFinanceiro ObterResumoCaixa(int idCaixa, MySqlConnection conexao)
        {
            using (var cmd = new MySqlCommand(@"
SELECT
    c.id,
    COALESCE(NULLIF(c.operador, ''), u.nome, '') as operador,
    c.data_abertura,
    c.data_fechamento,
    IFNULL(c.valor_inicial, 0) as fundo_inicial,
    (IFNULL(v.vendas_dinheiro, 0) + IFNULL(m.entrega_dinheiro, 0)) as vendas_dinheiro,
    (IFNULL(v.vendas_cartao, 0) + IFNULL(m.entrega_cartao, 0) - IFNULL(e.estornos_cartao, 0)) as vendas_cartao,
    (IFNULL(v.vendas_pix, 0) + IFNULL(m.entrega_pix, 0) - IFNULL(e.estornos_pix, 0)) as vendas_pix,
    IFNULL(v.fiado_vendido, 0) as fiado_vendido,
    IFNULL(m.fiado_recebido, 0) as fiado_recebido,
    IFNULL(m.fiado_pix, 0) as fiado_pix,
    IFNULL(m.fiado_cartao, 0) as fiado_cartao,
    IFNULL(m.suprimentos, 0) as suprimentos,
    IFNULL(m.sangrias, 0) as sangrias
FROM caixa c
LEFT JOIN usuarios u ON c.usuario_id = u.id
LEFT JOIN (
    SELECT
        id_caixa,
        SUM(CASE WHEN eh_fiado = 0 THEN IFNULL(pago_dinheiro, 0) - IFNULL(troco, 0) ELSE 0 END) as vendas_dinheiro,
        SUM(CASE WHEN eh_fiado = 0 THEN IFNULL(pago_cartao, 0) ELSE 0 END) as vendas_cartao,
        SUM(CASE WHEN eh_fiado = 0 THEN IFNULL(pago_pix, 0) ELSE 0 END) as vendas_pix,
        SUM(CASE WHEN eh_fiado = 1 THEN IFNULL(valor_total, 0) - IFNULL(desconto, 0) + IFNULL(acrescimo, 0) ELSE 0 END) as fiado_vendido
    FROM vendas
    WHERE id_caixa = @idCaixa
      AND status <> 'Cancelada'
    GROUP BY id_caixa
) v ON v.id_caixa = c.id
LEFT JOIN (
    SELECT
        id_caixa,
        SUM(CASE WHEN (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') THEN valor ELSE 0 END) as fiado_recebido,
        SUM(CASE WHEN (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Pix%' OR forma_pagamento LIKE '%Pix%') THEN valor ELSE 0 END) as fiado_pix,
        SUM(CASE WHEN (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Cartao%' OR forma_pagamento LIKE '%Cart%') THEN valor ELSE 0 END) as fiado_cartao,
        SUM(CASE WHEN origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND forma_pagamento = 'DINHEIRO' THEN valor ELSE 0 END) as entrega_dinheiro,
        SUM(CASE WHEN origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND UPPER(forma_pagamento) LIKE 'CART%' THEN valor ELSE 0 END) as entrega_cartao,
        SUM(CASE WHEN origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND forma_pagamento = 'PIX' THEN valor ELSE 0 END) as entrega_pix,
        SUM(CASE WHEN tipo = 'Suprimento' THEN valor ELSE 0 END) as suprimentos,
        SUM(CASE WHEN tipo = 'Sangria' THEN valor ELSE 0 END) as sangrias
    FROM movimentacoes
    WHERE id_caixa = @idCaixa
    GROUP BY id_caixa
) m ON m.id_caixa = c.id
LEFT JOIN (
    SELECT
        mov.id_caixa,
        SUM(CASE WHEN UPPER(IFNULL(mov.forma_pagamento, '')) IN ('CARTAO_CREDITO', 'CARTAO_DEBITO', 'CARTAO') THEN mov.valor ELSE 0 END) as estornos_cartao,
        SUM(CASE WHEN UPPER(IFNULL(mov.forma_pagamento, '')) = 'PIX' THEN mov.valor ELSE 0 END) as estornos_pix
    FROM movimentacoes mov
    INNER JOIN vendas vEst ON vEst.id = mov.id_venda
    WHERE mov.id_caixa = @idCaixa
      AND vEst.status <> 'Cancelada'
      AND UPPER(IFNULL(mov.status_estorno, '')) = 'CONFIRMADO'
    GROUP BY mov.id_caixa
) e ON e.id_caixa = c.id
WHERE c.id = @idCaixa", conexao))
            {
                // A single parameter serves the outer WHERE and all three subquery filters.
                cmd.Parameters.AddWithValue("@idCaixa", idCaixa);

                using (var reader = cmd.ExecuteReader())
                {
                    // No row means no register with this id exists.
                    if (!reader.Read())
                        return null;

                    // The numeric columns are IFNULL-wrapped in the SQL, so Convert.ToDecimal
                    // never receives DBNull. The two date columns can be NULL and map to null
                    // DateTime values. fiado_pix and fiado_cartao match on text patterns in tipo
                    // or forma_pagamento, and they are reported next to fiado_recebido rather than
                    // added to it.
                    return new ResumoFinanceiro
                    {
                        IdCaixa = Convert.ToInt32(reader["id"]),
                        Operador = reader["operador"]?.ToString() ?? string.Empty,
                        DataAbertura = reader["data_abertura"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["data_abertura"]),
                        DataFechamento = reader["data_fechamento"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(reader["data_fechamento"]),
                        FundoInicial = Convert.ToDecimal(reader["fundo_inicial"]),
                        VendasDinheiro = Convert.ToDecimal(reader["vendas_dinheiro"]),
                        VendasCartao = Convert.ToDecimal(reader["vendas_cartao"]),
                        VendasPix = Convert.ToDecimal(reader["vendas_pix"]),
                        FiadoVendido = Convert.ToDecimal(reader["fiado_vendido"]),
                        FiadoRecebido = Convert.ToDecimal(reader["fiado_recebido"]),
                        FiadoRecebidoPix = Convert.ToDecimal(reader["fiado_pix"]),
                        FiadoRecebidoCartao = Convert.ToDecimal(reader["fiado_cartao"]),
                        Suprimentos = Convert.ToDecimal(reader["suprimentos"]),
                        Sangrias = Convert.ToDecimal(reader["sangrias"])
                    };
                }
            }
        }
    }
}
