/*
 * Computes the closing figures of a till (caixa): totals by payment method, fiado sales and
 * receipts, returns, refunds, supplies and withdrawals. The figures come either from live
 * aggregate queries over sales and movements or from a frozen JSON snapshot stored once per till.
 * ObterResumo tries the snapshot first and only runs the large query when none is usable. When it
 * computes a closed till outside a transaction, it stores the result as a legacy snapshot.
 * SalvarSnapshotFechamento freezes the figures at closing time inside the caller's transaction.
 * GarantirEstruturaConferencia prepares the schema, repairs earlier snapshots and freezes closed
 * tills that still lack one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;
using System.Text.Json;

namespace Pdv_2._0.Services
{
    // Novo arquivo separado contendo toda a lógica de cálculo para a tela de Fechamento de Caixa
    public static class FechamentoCaixaService
    {
        /// <summary>
        /// Shared by every serialize and deserialize call here, so snapshots written and read back
        /// use the same settings. Case-insensitive matching lets a stored property name bind to the
        /// C# property regardless of its casing.
        /// </summary>
        private static readonly JsonSerializerOptions OpcoesSnapshot = new()
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Schema preparation and data repair in one pass over a single connection. The snapshot
        /// table must exist before the repair and the legacy freeze, since both read it. Each step
        /// is written to be repeatable: the CREATE TABLE IF NOT EXISTS statements, the correction
        /// log keyed by till and code, and the freeze, which only picks tills without a snapshot.
        /// </summary>
        public static void GarantirEstruturaConferencia()
        {
            var conexao = new Conexao();

            try
            {
                // Opened before the try body uses it. The finally closes it even when a migration,
                // repair or freeze step throws.
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                DatabaseMigrationService.GarantirEstruturaRastreamentoEstornos(conexao.con);
                GarantirEstruturaCartoes(conexao.con);
                CriarEstruturaSnapshot(conexao.con);
                CorrigirSnapshotsComRecebimentosEntregaCancelados(conexao.con);
                // Runs after the repair, so tills frozen here get their first snapshot from
                // ObterResumo's live query.
                CongelarFechamentosLegados(conexao.con);
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Convenience overload that owns its connection. It calls the connection-based overload
        /// with no transaction, so asking for a closed till with no snapshot also writes a legacy
        /// snapshot as a side effect.
        /// </summary>
        public static FechamentoCaixaResumo? ObterResumo(int idCaixa)
        {
            // Ids of zero or less never reach the database; callers get null, the same as for an
            // unknown till.
            if (idCaixa <= 0)
            {
                return null;
            }

            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                DatabaseMigrationService.GarantirEstruturaBase(conexao.con);
                DatabaseMigrationService.GarantirEstruturaRastreamentoEstornos(conexao.con);
                CriarEstruturaSnapshot(conexao.con);
                // No transaction is passed here. That allows the legacy snapshot write at the end
                // of the inner overload.
                return ObterResumo(idCaixa, conexao.con);
            }
            finally
            {
                conexao.FecharConexao();
            }
        }

        /// <summary>
        /// Groups the card payments of a till's non-cancelled sales by operator and modality, with
        /// transaction count and gross, fee and net sums. Unlike ObterResumo, it never reads
        /// snapshots, so a closed till is always reported from the current sales rows.
        /// </summary>
        public static IReadOnlyList<FechamentoCartaoOperadora> ObterCartoesPorOperadora(
            int idCaixa)
        {
            // Returns an empty list rather than null, so callers can iterate without a check.
            if (idCaixa <= 0)
                return Array.Empty<FechamentoCartaoOperadora>();

            var conexao = new Conexao();

            try
            {
                conexao.AbrirConexao();
                // The card slot columns are added first so the query below can reference them on
                // older databases.
                GarantirEstruturaCartoes(conexao.con);

                // Three row sources are combined: card slot 1, card slot 2, and the older
                // single-card columns. The third is used only when both slot values sum to zero,
                // so a sale is not counted twice. Modality is the uppercased type plus the
                // installment count when above one, e.g. type 'credito' with 3 parcelas gives
                // 'CREDITO 3X'. In the fallback, gross is valor_cartao_bruto, or pago_cartao when
                // that is zero. Net is valor_cartao_liquido, or gross minus fee: pago_cartao 100
                // and taxa 3 give 100 and 97. A NULL status counts as not cancelled because of the
                // COALESCE.
                const string sql = @"
SELECT operadora, modalidade, COUNT(*) transacoes,
       SUM(bruto) bruto, SUM(taxa) taxa, SUM(liquido) liquido
FROM (
    SELECT COALESCE(NULLIF(TRIM(cartao1_operadora_nome),''),'NÃO INFORMADA') operadora,
           CONCAT(UPPER(COALESCE(NULLIF(cartao1_tipo,''),'CARTÃO')),
                  CASE WHEN cartao1_parcelas > 1 THEN CONCAT(' ',cartao1_parcelas,'X') ELSE '' END) modalidade,
           cartao1_valor bruto, cartao1_taxa taxa, cartao1_liquido liquido
    FROM vendas WHERE id_caixa=@caixa AND UPPER(COALESCE(status,'')) <> 'CANCELADA' AND cartao1_valor > 0
    UNION ALL
    SELECT COALESCE(NULLIF(TRIM(cartao2_operadora_nome),''),'NÃO INFORMADA'),
           CONCAT(UPPER(COALESCE(NULLIF(cartao2_tipo,''),'CARTÃO')),
                  CASE WHEN cartao2_parcelas > 1 THEN CONCAT(' ',cartao2_parcelas,'X') ELSE '' END),
           cartao2_valor, cartao2_taxa, cartao2_liquido
    FROM vendas WHERE id_caixa=@caixa AND UPPER(COALESCE(status,'')) <> 'CANCELADA' AND cartao2_valor > 0
    UNION ALL
    SELECT 'NÃO INFORMADA', UPPER(COALESCE(NULLIF(tipo_cartao,''),'CARTÃO')),
           COALESCE(NULLIF(valor_cartao_bruto,0),pago_cartao), taxa_cartao,
           COALESCE(NULLIF(valor_cartao_liquido,0),COALESCE(NULLIF(valor_cartao_bruto,0),pago_cartao)-taxa_cartao)
    FROM vendas WHERE id_caixa=@caixa AND UPPER(COALESCE(status,'')) <> 'CANCELADA'
      AND pago_cartao > 0 AND COALESCE(cartao1_valor,0)+COALESCE(cartao2_valor,0)=0
) x
GROUP BY operadora, modalidade
ORDER BY operadora, modalidade";

                using var comando = new MySqlCommand(sql, conexao.con);
                comando.Parameters.AddWithValue("@caixa", idCaixa);

                using var leitor = comando.ExecuteReader();
                var resultados = new List<FechamentoCartaoOperadora>();

                // One list entry per operator/modality group, in the query's ORDER BY order.
                while (leitor.Read())
                {
                    // The operator name is not uppercased in SQL, so ToUpperInvariant here
                    // normalizes it for display. Grouping has already happened in the query with
                    // its own comparison rules.
                    resultados.Add(new FechamentoCartaoOperadora
                    {
                        Operadora = leitor.GetString("operadora").ToUpperInvariant(),
                        Modalidade = leitor.GetString("modalidade").ToUpperInvariant(),
                        Transacoes = leitor.GetInt32("transacoes"),
                        Bruto = leitor.GetDecimal("bruto"),
                        Taxa = leitor.GetDecimal("taxa"),
                        Liquido = leitor.GetDecimal("liquido")
                    });
                }

                return resultados;
            }
            finally
            {
                conexao.FecharConexao();
            }
        }


        /// <summary>
        /// Public entry for callers that hold their own connection, e.g. before starting the
        /// transaction that calls SalvarSnapshotFechamento.
        /// </summary>
        public static void GarantirEstruturaSnapshot(MySqlConnection conexao)
        {
            if (conexao == null) throw new ArgumentNullException(nameof(conexao));
            // The connection must already be open; this method neither opens nor closes it,
            // leaving ownership with the caller.
            if (conexao.State != ConnectionState.Open) throw new InvalidOperationException("A conexão deve estar aberta para preparar os snapshots de fechamento.");
            CriarEstruturaSnapshot(conexao);
        }

        /// <summary>
        /// Core summary routine. It works on a caller-owned connection and, optionally, a
        /// transaction. A stored snapshot wins over recomputation, so the figures of a closed till
        /// stay as they were frozen even if sales or movements change later.
        /// </summary>
        public static FechamentoCaixaResumo? ObterResumo(
            int idCaixa,
            MySqlConnection conexao,
            MySqlTransaction? transacao = null)
        {
            if (idCaixa <= 0)
            {
                return null;
            }

            // Runs inside the same transaction when one is given, so a snapshot inserted earlier
            // in that transaction is visible.
            var snapshotExistente = TentarObterSnapshot(
                idCaixa,
                conexao,
                transacao);

            if (snapshotExistente is not null)
            {
                return snapshotExistente;
            }

            // One row for the till, with every figure a scalar subquery wrapped in IFNULL so empty
            // sets give 0 instead of NULL. Sales filters use status <> 'Cancelada', so sales whose
            // status is NULL also drop out. Cash is pago_dinheiro minus troco plus cash movements
            // of delivery receipts and customer-credit cancellations. Delivery receipts linked to
            // a cancelled sale are excluded, while credit cancellations always count. Example: a
            // 50 cash sale with 10 change plus a 30 cash delivery receipt gives 70. Refund columns
            // match forma_pagamento_original, falling back to forma_pagamento when the original is
            // NULL or empty.
            const string sql = @"
SELECT 
    c.id,
    c.status,
    c.data_abertura,
    c.data_fechamento,
    c.valor_inicial,
    c.valor_final,
    c.valor_conferido,
    c.divergencia_caixa,
    c.observacao_divergencia,
    c.total_vendas,
    COALESCE(NULLIF(c.operador, ''), u.nome, '') as operador,
    (IFNULL((SELECT SUM(pago_dinheiro - troco) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(mRec.valor) FROM movimentacoes mRec LEFT JOIN vendas vRec ON vRec.id = mRec.id_venda WHERE mRec.id_caixa = @id AND mRec.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND mRec.forma_pagamento = 'DINHEIRO' AND (mRec.origem <> 'RECEBIMENTO_ENTREGA' OR mRec.id_venda IS NULL OR UPPER(IFNULL(vRec.status, '')) <> 'CANCELADA')), 0)) as vendas_dinheiro,
    (IFNULL((SELECT SUM(pago_cartao) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(mRec.valor) FROM movimentacoes mRec LEFT JOIN vendas vRec ON vRec.id = mRec.id_venda WHERE mRec.id_caixa = @id AND mRec.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND UPPER(mRec.forma_pagamento) LIKE 'CART%' AND (mRec.origem <> 'RECEBIMENTO_ENTREGA' OR mRec.id_venda IS NULL OR UPPER(IFNULL(vRec.status, '')) <> 'CANCELADA')), 0)) as vendas_cartao,
    IFNULL((SELECT SUM(
        CASE WHEN IFNULL(cartao1_valor, 0) > 0 AND UPPER(IFNULL(cartao1_tipo, '')) LIKE '%CRED%' THEN cartao1_valor ELSE 0 END
        + CASE WHEN IFNULL(cartao2_valor, 0) > 0 AND UPPER(IFNULL(cartao2_tipo, '')) LIKE '%CRED%' THEN cartao2_valor ELSE 0 END
        + CASE WHEN (IFNULL(cartao1_valor, 0) + IFNULL(cartao2_valor, 0)) = 0 AND UPPER(IFNULL(tipo_cartao, '')) LIKE '%CRED%' THEN pago_cartao ELSE 0 END
    ) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(mRec.valor) FROM movimentacoes mRec LEFT JOIN vendas vRec ON vRec.id = mRec.id_venda WHERE mRec.id_caixa = @id AND mRec.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND UPPER(mRec.forma_pagamento) IN ('CARTÃO DE CRÉDITO','CARTAO_CREDITO') AND (mRec.origem <> 'RECEBIMENTO_ENTREGA' OR mRec.id_venda IS NULL OR UPPER(IFNULL(vRec.status, '')) <> 'CANCELADA')), 0) as vendas_cartao_credito,
    IFNULL((SELECT SUM(
        CASE WHEN IFNULL(cartao1_valor, 0) > 0 AND UPPER(IFNULL(cartao1_tipo, '')) LIKE '%DEB%' THEN cartao1_valor ELSE 0 END
        + CASE WHEN IFNULL(cartao2_valor, 0) > 0 AND UPPER(IFNULL(cartao2_tipo, '')) LIKE '%DEB%' THEN cartao2_valor ELSE 0 END
        + CASE WHEN (IFNULL(cartao1_valor, 0) + IFNULL(cartao2_valor, 0)) = 0 AND UPPER(IFNULL(tipo_cartao, '')) LIKE '%DEB%' THEN pago_cartao ELSE 0 END
    ) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(mRec.valor) FROM movimentacoes mRec LEFT JOIN vendas vRec ON vRec.id = mRec.id_venda WHERE mRec.id_caixa = @id AND mRec.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND UPPER(mRec.forma_pagamento) IN ('CARTÃO DE DÉBITO','CARTAO_DEBITO') AND (mRec.origem <> 'RECEBIMENTO_ENTREGA' OR mRec.id_venda IS NULL OR UPPER(IFNULL(vRec.status, '')) <> 'CANCELADA')), 0) as vendas_cartao_debito,
    (IFNULL((SELECT SUM(pago_pix) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0)
     + IFNULL((SELECT SUM(mRec.valor) FROM movimentacoes mRec LEFT JOIN vendas vRec ON vRec.id = mRec.id_venda WHERE mRec.id_caixa = @id AND mRec.origem IN ('RECEBIMENTO_ENTREGA','CREDITO_CLIENTE_CANCELAMENTO') AND mRec.forma_pagamento = 'PIX' AND (mRec.origem <> 'RECEBIMENTO_ENTREGA' OR mRec.id_venda IS NULL OR UPPER(IFNULL(vRec.status, '')) <> 'CANCELADA')), 0)) as vendas_pix,
    IFNULL((SELECT SUM(pago_pix) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada' AND UPPER(IFNULL(tipo_pix, '')) = 'MAQUININHA'), 0) as vendas_pix_maquininha,
    IFNULL((SELECT SUM(pago_pix) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada' AND UPPER(IFNULL(tipo_pix, '')) = 'TELEFONE'), 0) as vendas_pix_telefone,
    IFNULL((SELECT SUM(pago_pix) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada' AND UPPER(IFNULL(tipo_pix, '')) = 'SISTEMA/ML'), 0) as vendas_pix_sistema_ml,
    IFNULL((SELECT SUM(valor_total) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0) as vendas_avista_bruta,
    IFNULL((SELECT SUM(valor_total - desconto + acrescimo) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0) as vendas_avista_turno,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id
        AND UPPER(IFNULL(status_estorno, '')) = 'CONFIRMADO'
        AND UPPER(IFNULL(forma_pagamento, '')) = 'DINHEIRO'
        AND UPPER(IFNULL(origem, '')) IN ('CANCELAMENTO_VENDA','CANCELAMENTO_ENTREGA')), 0) as estornos_dinheiro_cancelamento,
    IFNULL((SELECT SUM(mPixCanc.valor)
            FROM movimentacoes mPixCanc
            INNER JOIN vendas vPixCanc ON vPixCanc.id = mPixCanc.id_venda
            WHERE mPixCanc.id_caixa = @id
              AND UPPER(IFNULL(vPixCanc.status, '')) = 'CANCELADA'
              AND UPPER(IFNULL(mPixCanc.status_estorno, '')) = 'CONFIRMADO'
              AND UPPER(COALESCE(NULLIF(mPixCanc.forma_pagamento_original, ''), mPixCanc.forma_pagamento, '')) = 'PIX'
              AND UPPER(IFNULL(mPixCanc.origem, '')) IN ('CANCELAMENTO_VENDA','CANCELAMENTO_ENTREGA')), 0) as estornos_pix_cancelamento,
    IFNULL((SELECT SUM(valor_total - desconto + acrescimo) FROM vendas WHERE id_caixa = @id AND eh_fiado = 1 AND status <> 'Cancelada'), 0) as vendas_fiado_lancadas,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%')), 0) as fiado_total_recebido,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Pix%' OR forma_pagamento LIKE '%Pix%')), 0) as fiado_pix,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%') AND (tipo LIKE '%Cart%' OR forma_pagamento LIKE '%Cart%')), 0) as fiado_cartao,
    IFNULL((SELECT SUM(valor)
            FROM movimentacoes
            WHERE id_caixa = @id
              AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%')
              AND tipo LIKE '%Cart%'
              AND UPPER(CONCAT(IFNULL(tipo, ''), ' ', IFNULL(motivo, ''), ' ', IFNULL(descricao, ''), ' ', IFNULL(origem, ''))) LIKE '%CRED%'), 0) as fiado_cartao_credito,
    IFNULL((SELECT SUM(valor)
            FROM movimentacoes
            WHERE id_caixa = @id
              AND (origem LIKE 'RECEBIMENTO_FIADO%' OR tipo LIKE '%Fiado%')
              AND tipo LIKE '%Cart%'
              AND UPPER(CONCAT(IFNULL(tipo, ''), ' ', IFNULL(motivo, ''), ' ', IFNULL(descricao, ''), ' ', IFNULL(origem, ''))) LIKE '%DEB%'), 0) as fiado_cartao_debito,
    IFNULL((SELECT SUM(desconto) FROM vendas WHERE id_caixa = @id AND status <> 'Cancelada'), 0) as total_desconto,
    IFNULL((SELECT SUM(acrescimo) FROM vendas WHERE id_caixa = @id AND status <> 'Cancelada'), 0) as total_acrescimo,
    IFNULL((SELECT SUM(desconto) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0) as desconto_avista,
    IFNULL((SELECT SUM(acrescimo) FROM vendas WHERE id_caixa = @id AND eh_fiado = 0 AND status <> 'Cancelada'), 0) as acrescimo_avista,
    IFNULL((SELECT SUM(m.valor)
            FROM cliente_credito_valor_movimentos m
            INNER JOIN vendas v ON v.id = m.id_venda
            WHERE v.id_caixa = @id
              AND v.status <> 'Cancelada'
              AND UPPER(IFNULL(m.tipo, '')) = 'USO'), 0) as credito_cliente_usado,
    IFNULL((SELECT SUM(mDev.valor)
            FROM movimentacoes mDev
            WHERE mDev.id_caixa = @id
              AND UPPER(IFNULL(mDev.origem, '')) = 'TROCA_GARANTIA'
              AND (
                    UPPER(IFNULL(mDev.status_estorno, '')) = 'CONFIRMADO'
                    OR mDev.tipo = 'Sangria'
                  )), 0) as devolucoes_avista,
    IFNULL((SELECT SUM(
                CASE
                    WHEN i.quantidade > 0 THEN
                        (i.subtotal / i.quantidade) *
                        LEAST(i.quantidade, IFNULL(i.quantidade_devolvida_garantia, 0) + IFNULL(i.quantidade_cancelada_fiado, 0))
                    ELSE 0
                END)
            FROM itens_venda i
            INNER JOIN vendas vDev ON vDev.id = i.id_venda
            WHERE vDev.id_caixa = @id
              AND vDev.eh_fiado = 1
              AND vDev.status <> 'Cancelada'), 0) as devolucoes_fiado,
    IFNULL((SELECT SUM(m.valor)
            FROM movimentacoes m
            INNER JOIN vendas vEst ON vEst.id = m.id_venda
            WHERE m.id_caixa = @id
              AND vEst.status <> 'Cancelada'
              AND UPPER(IFNULL(m.status_estorno, '')) = 'CONFIRMADO'
              AND UPPER(COALESCE(NULLIF(m.forma_pagamento_original, ''), m.forma_pagamento, '')) = 'CARTAO_CREDITO'), 0) as estornos_cartao_credito,
    IFNULL((SELECT SUM(m.valor)
            FROM movimentacoes m
            INNER JOIN vendas vEst ON vEst.id = m.id_venda
            WHERE m.id_caixa = @id
              AND vEst.status <> 'Cancelada'
              AND UPPER(IFNULL(m.status_estorno, '')) = 'CONFIRMADO'
              AND UPPER(COALESCE(NULLIF(m.forma_pagamento_original, ''), m.forma_pagamento, '')) = 'CARTAO_DEBITO'), 0) as estornos_cartao_debito,
    IFNULL((SELECT SUM(m.valor)
            FROM movimentacoes m
            INNER JOIN vendas vEst ON vEst.id = m.id_venda
            WHERE m.id_caixa = @id
              AND vEst.status <> 'Cancelada'
              AND UPPER(IFNULL(m.status_estorno, '')) = 'CONFIRMADO'
              AND UPPER(COALESCE(NULLIF(m.forma_pagamento_original, ''), m.forma_pagamento, '')) = 'CARTAO'), 0) as estornos_cartao_generico,
    IFNULL((SELECT SUM(m.valor)
            FROM movimentacoes m
            INNER JOIN vendas vEst ON vEst.id = m.id_venda
            WHERE m.id_caixa = @id
              AND vEst.status <> 'Cancelada'
              AND UPPER(IFNULL(m.status_estorno, '')) = 'CONFIRMADO'
              AND UPPER(COALESCE(NULLIF(m.forma_pagamento_original, ''), m.forma_pagamento, '')) = 'PIX'), 0) as estornos_pix,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND tipo = 'Suprimento'), 0) as suprimentos,
    IFNULL((SELECT SUM(valor) FROM movimentacoes WHERE id_caixa = @id AND tipo = 'Sangria'), 0) as sangrias
FROM caixa c
LEFT JOIN usuarios u ON c.usuario_id = u.id
WHERE c.id = @id";

            // The transaction is passed to the command; MySqlConnector expects commands on a
            // connection with an active transaction to carry it.
            using var comando = new MySqlCommand(sql, conexao, transacao);
            comando.Parameters.AddWithValue("@id", idCaixa);
            using var leitor = comando.ExecuteReader();

            // No row means the till id does not exist in caixa, which the caller sees as null.
            if (!leitor.Read())
            {
                return null;
            }

            // Nullable closing fields (closing date, final value, counted value, divergence) map
            // to null on DBNull. The aggregates cannot be NULL because of the IFNULL wrappers in
            // the query.
            var resultado = new FechamentoCaixaResumo
            {
                IdCaixa = Convert.ToInt32(leitor["id"]),
                Status = leitor["status"]?.ToString() ?? string.Empty,
                Operador = leitor["operador"]?.ToString() ?? string.Empty,
                DataAbertura = Convert.ToDateTime(leitor["data_abertura"]),
                DataFechamento = leitor["data_fechamento"] == DBNull.Value
                    ? null
                    : Convert.ToDateTime(leitor["data_fechamento"]),
                FundoInicial = Convert.ToDecimal(leitor["valor_inicial"]),
                ValorFinalRegistrado = leitor["valor_final"] == DBNull.Value
                    ? null
                    : Convert.ToDecimal(leitor["valor_final"]),
                ValorConferido = leitor["valor_conferido"] == DBNull.Value
                    ? null
                    : Convert.ToDecimal(leitor["valor_conferido"]),
                DivergenciaCaixa = leitor["divergencia_caixa"] == DBNull.Value
                    ? null
                    : Convert.ToDecimal(leitor["divergencia_caixa"]),
                ObservacaoDivergencia = leitor["observacao_divergencia"]?.ToString() ?? string.Empty,
                VendasDinheiro = Convert.ToDecimal(leitor["vendas_dinheiro"]),
                VendasCartao = Convert.ToDecimal(leitor["vendas_cartao"]),
                VendasCartaoCredito = Convert.ToDecimal(leitor["vendas_cartao_credito"]),
                VendasCartaoDebito = Convert.ToDecimal(leitor["vendas_cartao_debito"]),
                VendasPix = Convert.ToDecimal(leitor["vendas_pix"]),
                VendasPixMaquininha = Convert.ToDecimal(leitor["vendas_pix_maquininha"]),
                VendasPixTelefone = Convert.ToDecimal(leitor["vendas_pix_telefone"]),
                VendasPixSistemaMl = Convert.ToDecimal(leitor["vendas_pix_sistema_ml"]),
                VendasAVistaBruta = Convert.ToDecimal(leitor["vendas_avista_bruta"]),
                VendasAVistaDoTurno = Convert.ToDecimal(leitor["vendas_avista_turno"]),
                EstornosDinheiroCancelamento = Convert.ToDecimal(leitor["estornos_dinheiro_cancelamento"]),
                VendasFiadoLancadas = Convert.ToDecimal(leitor["vendas_fiado_lancadas"]),
                FiadoTotalRecebido = Convert.ToDecimal(leitor["fiado_total_recebido"]),
                FiadoPix = Convert.ToDecimal(leitor["fiado_pix"]),
                FiadoCartao = Convert.ToDecimal(leitor["fiado_cartao"]),
                FiadoCartaoCredito = Convert.ToDecimal(leitor["fiado_cartao_credito"]),
                FiadoCartaoDebito = Convert.ToDecimal(leitor["fiado_cartao_debito"]),
                TotalDescontos = Convert.ToDecimal(leitor["total_desconto"]),
                TotalAcrescimos = Convert.ToDecimal(leitor["total_acrescimo"]),
                DescontosAVista = Convert.ToDecimal(leitor["desconto_avista"]),
                AcrescimosAVista = Convert.ToDecimal(leitor["acrescimo_avista"]),
                CreditoClienteUsado = Convert.ToDecimal(leitor["credito_cliente_usado"]),
                DevolucoesAVista = Convert.ToDecimal(leitor["devolucoes_avista"]),
                DevolucoesFiado = Convert.ToDecimal(leitor["devolucoes_fiado"]),
                EstornosCartaoCredito = Convert.ToDecimal(leitor["estornos_cartao_credito"]),
                EstornosCartaoDebito = Convert.ToDecimal(leitor["estornos_cartao_debito"]),
                EstornosCartaoGenerico = Convert.ToDecimal(leitor["estornos_cartao_generico"]),
                EstornosPix = Convert.ToDecimal(leitor["estornos_pix"]),
                EstornosPixCancelamento = Convert.ToDecimal(leitor["estornos_pix_cancelamento"]),
                Suprimentos = Convert.ToDecimal(leitor["suprimentos"]),
                Sangrias = Convert.ToDecimal(leitor["sangrias"])
            };

            // A closed till computed live is adjusted to its stored total instead of the current
            // sales, so late changes do not shift its sold total.
            if (resultado.EstaFechado)
            {
                // total_vendas recorded on the till row is preferred. Only when it is NULL does
                // the live TotalVendidoTurno stand in. This is evaluated before DevolucoesFiado is
                // cleared below.
                var totalVendidoCongelado = leitor["total_vendas"] != DBNull.Value
                    ? Convert.ToDecimal(leitor["total_vendas"])
                    : resultado.TotalVendidoTurno;

                resultado.DevolucoesFiado = 0;
                // Fiado is derived as the frozen total minus the à vista total, floored at zero.
                // For example, total 500 and à vista 350 give 150; with à vista 600 the result is
                // 0 rather than -100.
                resultado.VendasFiadoLancadasLiquidasCongelado = Math.Max(
                    0,
                    totalVendidoCongelado - resultado.TotalVendasAVista);
                resultado.TotalVendidoTurnoCongelado = totalVendidoCongelado;
            }

            // The reader must be closed before another command runs on this connection, which the
            // snapshot insert below does.
            leitor.Close();

            // Inside a caller's transaction nothing is written here; that path belongs to
            // SalvarSnapshotFechamento. Outside one, a closed till gets a legacy snapshot through
            // INSERT IGNORE, so an existing snapshot is left untouched and no error is raised.
            if (resultado.EstaFechado && transacao is null)
            {
                SalvarSnapshotInterno(
                    conexao,
                    null,
                    resultado,
                    legado: true,
                    exigirInclusao: false);
            }

            return resultado;
        }

        /// <summary>
        /// Freezes a till's figures at closing time. It mutates the passed summary with the closing
        /// data and then inserts it with a strict INSERT, in the caller's transaction if given. A
        /// till that already has a snapshot fails on the primary key, so a till cannot be closed
        /// twice over its frozen figures.
        /// </summary>
        public static void SalvarSnapshotFechamento(
            MySqlConnection conexao,
            MySqlTransaction? transacao,
            FechamentoCaixaResumo resumo,
            DateTime dataFechamento,
            decimal valorConferido,
            decimal divergenciaCaixa,
            decimal fundoProximoTurno,
            string? observacaoDivergencia)
        {
            // The derived fiado and sold totals are captured from the live figures first, before
            // the closing fields are overwritten below.
            resumo.VendasFiadoLancadasLiquidasCongelado =
                resumo.VendasFiadoLancadasLiquidas;
            resumo.TotalVendidoTurnoCongelado = resumo.TotalVendidoTurno;
            resumo.Status = "Fechado";
            resumo.DataFechamento = dataFechamento;
            resumo.ValorFinalRegistrado = fundoProximoTurno;
            resumo.ValorConferido = valorConferido;
            resumo.DivergenciaCaixa = divergenciaCaixa;
            // A null observation is stored as an empty string; surrounding whitespace is removed.
            resumo.ObservacaoDivergencia = observacaoDivergencia?.Trim() ?? string.Empty;

            SalvarSnapshotInterno(
                conexao,
                transacao,
                resumo,
                legado: false,
                exigirInclusao: true);
        }

        /// <summary>
        /// Reads the stored snapshot for a till. It returns null when there is none or when the
        /// JSON deserializes to null or to another till's id, so the caller falls back to the live
        /// query. Unparseable JSON is raised as an InvalidOperationException carrying the till id.
        /// </summary>
        private static FechamentoCaixaResumo? TentarObterSnapshot(
            int idCaixa,
            MySqlConnection conexao,
            MySqlTransaction? transacao)
        {
            // id_caixa is the primary key, so at most one row can match.
            const string sql = @"
SELECT dados_json, legado
FROM caixa_fechamento_snapshots
WHERE id_caixa = @id
LIMIT 1";

            using var comando = new MySqlCommand(sql, conexao, transacao);
            comando.Parameters.AddWithValue("@id", idCaixa);
            using var leitor = comando.ExecuteReader();

            if (!leitor.Read())
            {
                return null;
            }

            try
            {
                // An empty string is passed when the column reads as null; it fails to parse and
                // surfaces as the corrupted-snapshot error below.
                var resumo = JsonSerializer.Deserialize<FechamentoCaixaResumo>(
                    leitor["dados_json"]?.ToString() ?? string.Empty,
                    OpcoesSnapshot);
                // A NULL legado column counts as not legacy; only the value 1 marks a legacy
                // snapshot.
                var legado = leitor["legado"] != DBNull.Value &&
                    Convert.ToInt32(leitor["legado"]) == 1;

                // Legacy snapshots get the same adjustments as closed tills computed live in
                // ObterResumo. Returns are cleared, and the fiado figure is filled in only when
                // the stored JSON lacks it, so a frozen value is never overwritten.
                if (resumo is not null && legado)
                {
                    resumo.DevolucoesFiado = 0m;
                    resumo.VendasFiadoLancadasLiquidasCongelado ??=
                        Math.Max(
                            0m,
                            resumo.TotalVendidoTurno - resumo.TotalVendasAVista);
                }

                // The id check guards against a payload stored under the wrong key; a mismatch
                // falls back to live computation instead of showing another till's figures.
                if (resumo is null || resumo.IdCaixa != idCaixa)
                {
                    return null;
                }

                return resumo;
            }
            catch (JsonException exception)
            {
                // The original JsonException is kept as the inner exception for diagnosis.
                throw new InvalidOperationException(
                    $"O snapshot do fechamento do caixa {idCaixa} esta corrompido.",
                    exception);
            }
        }

        /// <summary>
        /// Shared insert for both snapshot kinds. With exigirInclusao the insert must add exactly
        /// one row or the method throws. Without it, INSERT IGNORE silently keeps any existing
        /// snapshot and reports zero rows.
        /// </summary>
        private static void SalvarSnapshotInterno(
            MySqlConnection conexao,
            MySqlTransaction? transacao,
            FechamentoCaixaResumo resumo,
            bool legado,
            bool exigirInclusao)
        {
            // Serialized from the summary as it is now, including any adjustments the caller made
            // before this call.
            var json = JsonSerializer.Serialize(resumo, OpcoesSnapshot);
            var inclusao = exigirInclusao ? "INSERT INTO" : "INSERT IGNORE INTO";
            // Only the statement keyword is interpolated, and it comes from the two fixed strings
            // above; all values go through parameters.
            var sql = $@"{inclusao} caixa_fechamento_snapshots
                        (id_caixa, dados_json, legado, criado_em)
                    VALUES (@id, @dados, @legado, NOW())";

            using var comando = new MySqlCommand(sql, conexao, transacao);
            comando.Parameters.AddWithValue("@id", resumo.IdCaixa);
            comando.Parameters.AddWithValue("@dados", json);
            comando.Parameters.AddWithValue("@legado", legado ? 1 : 0);

            // criado_em is set from the server clock with NOW(). The snapshot repair compares it
            // against movement, log and delivery timestamps.
            var linhas = comando.ExecuteNonQuery();

            if (exigirInclusao && linhas != 1)
            {
                throw new InvalidOperationException(
                    $"Nao foi possivel congelar os valores do fechamento do caixa {resumo.IdCaixa}.");
            }
        }

        /// <summary>
        /// One row per till, enforced by the primary key on id_caixa. CREATE TABLE IF NOT EXISTS
        /// makes repeat calls harmless.
        /// </summary>
        private static void CriarEstruturaSnapshot(MySqlConnection conexao)
        {
            const string sql = @"
CREATE TABLE IF NOT EXISTS caixa_fechamento_snapshots (
    id_caixa INT NOT NULL,
    dados_json LONGTEXT NOT NULL,
    legado TINYINT(1) NOT NULL DEFAULT 0,
    criado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (id_caixa),
    KEY idx_fechamento_snapshot_criado (criado_em)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci";

            using var comando = new MySqlCommand(sql, conexao);
            comando.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes, from existing snapshots, delivery receipts (RECEBIMENTO_ENTREGA) whose sale was
        /// cancelled before the snapshot was taken. Each fixed till is recorded in a correction log
        /// under a code. A till already logged for that code is skipped on later runs.
        /// </summary>
        private static void CorrigirSnapshotsComRecebimentosEntregaCancelados(
            MySqlConnection conexao)
        {
            // Together with the unique key (id_caixa, codigo), this code limits the repair to once
            // per till.
            const string codigoCorrecao = "RECEBIMENTO_ENTREGA_CANCELADA_V1";

            // The log keeps the JSON before and after each repair.
            const string tabelaCorrecoesSql = @"
CREATE TABLE IF NOT EXISTS caixa_fechamento_snapshot_correcoes (
    id BIGINT NOT NULL AUTO_INCREMENT,
    id_caixa INT NOT NULL,
    codigo VARCHAR(80) NOT NULL,
    motivo VARCHAR(255) NOT NULL,
    dados_antes LONGTEXT NOT NULL,
    dados_depois LONGTEXT NOT NULL,
    criado_em DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    PRIMARY KEY (id),
    UNIQUE KEY uk_snapshot_correcao (id_caixa, codigo)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci";

            using (var comando = new MySqlCommand(tabelaCorrecoesSql, conexao))
            {
                comando.ExecuteNonQuery();
            }

            // All candidates are buffered first because the reader must be closed before the
            // per-till transactions and updates can run.
            var candidatos =
                new List<(
                    int IdCaixa,
                    string DadosJson,
                    decimal Dinheiro,
                    decimal Cartao,
                    decimal CartaoCredito,
                    decimal CartaoDebito,
                    decimal Pix)>();

            // Sums, per snapshot, the receipts dated no later than the snapshot, split by payment
            // form, for sales now cancelled. Evidence of cancellation must also predate the
            // snapshot: a DELETAR log whose details start with 'Venda #<id> ', a confirmed
            // cancellation refund, or a cancelled delivery updated by then. The cartao sum covers
            // every card form, and the credit and debit sums are subsets of it. The patterns
            // '%CR%DITO%' and '%D%BITO%' match spellings with or without the accented letter.
            const string candidatosSql = @"
SELECT s.id_caixa, s.dados_json,
       SUM(CASE WHEN UPPER(IFNULL(m.forma_pagamento, '')) = 'DINHEIRO' THEN m.valor ELSE 0 END) AS dinheiro,
       SUM(CASE WHEN UPPER(IFNULL(m.forma_pagamento, '')) LIKE 'CART%' THEN m.valor ELSE 0 END) AS cartao,
       SUM(CASE WHEN UPPER(IFNULL(m.forma_pagamento, '')) LIKE 'CART%'
                     AND UPPER(IFNULL(m.forma_pagamento, '')) LIKE '%CR%DITO%' THEN m.valor ELSE 0 END) AS cartao_credito,
       SUM(CASE WHEN UPPER(IFNULL(m.forma_pagamento, '')) LIKE 'CART%'
                     AND UPPER(IFNULL(m.forma_pagamento, '')) LIKE '%D%BITO%' THEN m.valor ELSE 0 END) AS cartao_debito,
       SUM(CASE WHEN UPPER(IFNULL(m.forma_pagamento, '')) = 'PIX' THEN m.valor ELSE 0 END) AS pix
FROM caixa_fechamento_snapshots s
INNER JOIN movimentacoes m
        ON m.id_caixa = s.id_caixa
       AND UPPER(IFNULL(m.origem, '')) = 'RECEBIMENTO_ENTREGA'
       AND m.data_hora <= s.criado_em
INNER JOIN vendas v
        ON v.id = m.id_venda
       AND UPPER(IFNULL(v.status, '')) = 'CANCELADA'
LEFT JOIN caixa_fechamento_snapshot_correcoes cor
       ON cor.id_caixa = s.id_caixa AND cor.codigo = @codigo
WHERE cor.id IS NULL
  AND (
       EXISTS (
           SELECT 1
           FROM logs_sistema l
           WHERE l.data_hora <= s.criado_em
             AND UPPER(IFNULL(l.acao, '')) = 'DELETAR'
             AND l.detalhes LIKE CONCAT('Venda #', v.id, ' %')
       )
       OR EXISTS (
           SELECT 1
           FROM movimentacoes est
           WHERE est.id_venda = v.id
             AND est.data_hora <= s.criado_em
             AND UPPER(IFNULL(est.status_estorno, '')) = 'CONFIRMADO'
             AND UPPER(IFNULL(est.origem, '')) IN ('CANCELAMENTO_VENDA', 'CANCELAMENTO_ENTREGA')
       )
       OR EXISTS (
           SELECT 1
           FROM entregas ent
           WHERE ent.id_venda = v.id
             AND UPPER(IFNULL(ent.status, '')) = 'CANCELADO'
             AND ent.atualizado_em <= s.criado_em
       )
  )
GROUP BY s.id_caixa, s.dados_json";

            using (var comando = new MySqlCommand(candidatosSql, conexao))
            {
                comando.Parameters.AddWithValue("@codigo", codigoCorrecao);
                using var leitor = comando.ExecuteReader();
                while (leitor.Read())
                {
                    candidatos.Add((
                        Convert.ToInt32(leitor["id_caixa"]),
                        leitor["dados_json"]?.ToString() ?? string.Empty,
                        Convert.ToDecimal(leitor["dinheiro"]),
                        Convert.ToDecimal(leitor["cartao"]),
                        Convert.ToDecimal(leitor["cartao_credito"]),
                        Convert.ToDecimal(leitor["cartao_debito"]),
                        Convert.ToDecimal(leitor["pix"])));
                }
            }

            // Each till is repaired in its own transaction. A failure stops the loop, but tills
            // committed earlier stay repaired.
            foreach (var item in candidatos)
            {
                var resumo = JsonSerializer.Deserialize<FechamentoCaixaResumo>(
                    item.DadosJson,
                    OpcoesSnapshot);

                // A payload that cannot be read or belongs to another till aborts the repair
                // instead of writing guessed figures.
                if (resumo is null || resumo.IdCaixa != item.IdCaixa)
                {
                    throw new InvalidOperationException(
                        $"Nao foi possivel reparar o snapshot do caixa {item.IdCaixa}: dados invalidos.");
                }

                // Each method total is reduced by the removed receipts and floored at zero. For
                // example, 100 cash minus 30 removed gives 70, while 120 removed gives 0.
                resumo.VendasDinheiro = Math.Max(
                    0m,
                    resumo.VendasDinheiro - item.Dinheiro);
                resumo.VendasCartao = Math.Max(
                    0m,
                    resumo.VendasCartao - item.Cartao);
                resumo.VendasCartaoCredito = Math.Max(
                    0m,
                    resumo.VendasCartaoCredito - item.CartaoCredito);
                resumo.VendasCartaoDebito = Math.Max(
                    0m,
                    resumo.VendasCartaoDebito - item.CartaoDebito);
                resumo.VendasPix = Math.Max(0m, resumo.VendasPix - item.Pix);

                // Credit and debit are not added because they are already inside the card sum. For
                // example, 20 cash and 50 on credit card give cartao 50, credito 50 and
                // totalRemovido 70.
                var totalRemovido = item.Dinheiro + item.Cartao + item.Pix;
                // The frozen total is preferred; the computed TotalVendidoTurno of the
                // deserialized summary is used only when no frozen value was stored.
                var totalVendido = resumo.TotalVendidoTurnoCongelado ??
                    resumo.TotalVendidoTurno;
                resumo.TotalVendidoTurnoCongelado = Math.Max(
                    0m,
                    totalVendido - totalRemovido);

                // Divergence is recomputed only when a counted value exists. It is the counted
                // amount minus TotalGavetaFinal after the reductions above, e.g. 500 counted
                // against 480 gives 20.
                if (resumo.ValorConferido.HasValue)
                {
                    resumo.DivergenciaCaixa =
                        resumo.ValorConferido.Value - resumo.TotalGavetaFinal;
                }

                var novoJson = JsonSerializer.Serialize(resumo, OpcoesSnapshot);
                // The audit insert and both updates commit together or not at all.
                using var transacao = conexao.BeginTransaction();
                try
                {
                    // The audit row goes in first. A till already logged under this code hits the
                    // unique key here, so the snapshot is not changed twice.
                    const string auditoriaSql = @"
INSERT INTO caixa_fechamento_snapshot_correcoes
    (id_caixa, codigo, motivo, dados_antes, dados_depois)
VALUES
    (@caixa, @codigo, @motivo, @antes, @depois)";

                    using (var comando = new MySqlCommand(
                        auditoriaSql,
                        conexao,
                        transacao))
                    {
                        comando.Parameters.AddWithValue("@caixa", item.IdCaixa);
                        comando.Parameters.AddWithValue("@codigo", codigoCorrecao);
                        comando.Parameters.AddWithValue(
                            "@motivo",
                            "Remocao de recebimentos de entrega cancelados antes do fechamento.");
                        comando.Parameters.AddWithValue("@antes", item.DadosJson);
                        comando.Parameters.AddWithValue("@depois", novoJson);
                        comando.ExecuteNonQuery();
                    }

                    const string atualizarSnapshotSql = @"
UPDATE caixa_fechamento_snapshots
SET dados_json = @dados
WHERE id_caixa = @caixa";

                    using (var comando = new MySqlCommand(
                        atualizarSnapshotSql,
                        conexao,
                        transacao))
                    {
                        comando.Parameters.AddWithValue("@dados", novoJson);
                        comando.Parameters.AddWithValue("@caixa", item.IdCaixa);
                        // Exactly one snapshot row must change; any other count throws and the
                        // catch rolls back the audit row too.
                        if (comando.ExecuteNonQuery() != 1)
                        {
                            throw new InvalidOperationException(
                                $"O snapshot do caixa {item.IdCaixa} nao foi atualizado.");
                        }
                    }

                    // The caixa row is updated as well, so its stored total_vendas and divergence
                    // match the repaired snapshot. ObterResumo prefers total_vendas for closed
                    // tills.
                    const string atualizarCaixaSql = @"
UPDATE caixa
SET total_vendas = @total,
    divergencia_caixa = @divergencia
WHERE id = @caixa";

                    using (var comando = new MySqlCommand(
                        atualizarCaixaSql,
                        conexao,
                        transacao))
                    {
                        // This writes the frozen TotalVendidoTurnoCongelado set above, so the
                        // till row matches its snapshot.
                        comando.Parameters.AddWithValue(
                            "@total",
                            resumo.TotalVendidoTurnoCongelado);
                        // A missing divergence is written as SQL NULL rather than zero.
                        comando.Parameters.AddWithValue(
                            "@divergencia",
                            (object?)resumo.DivergenciaCaixa ?? DBNull.Value);
                        comando.Parameters.AddWithValue("@caixa", item.IdCaixa);
                        comando.ExecuteNonQuery();
                    }

                    transacao.Commit();
                }
                catch
                {
                    // Any failure in the three statements undoes the audit row and both updates,
                    // then rethrows to the caller.
                    transacao.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Gives every closed till without a snapshot one now, by computing its summary once
        /// through ObterResumo with no transaction. That call stores the result as a legacy
        /// snapshot when the summary reports the till closed.
        /// </summary>
        private static void CongelarFechamentosLegados(MySqlConnection conexao)
        {
            var ids = new List<int>();

            // The LEFT JOIN with IS NULL keeps only tills with status exactly 'Fechado' that have
            // no snapshot row.
            const string sql = @"
SELECT c.id
FROM caixa c
LEFT JOIN caixa_fechamento_snapshots s ON s.id_caixa = c.id
WHERE c.status = 'Fechado'
  AND s.id_caixa IS NULL
ORDER BY c.id";

            // The ids are gathered and the reader disposed before any summary runs, because each
            // summary issues its own commands on this connection.
            using (var comando = new MySqlCommand(sql, conexao))
            using (var leitor = comando.ExecuteReader())
            {
                while (leitor.Read())
                {
                    ids.Add(Convert.ToInt32(leitor["id"]));
                }
            }

            foreach (var idCaixa in ids)
            {
                // The returned summary is discarded; only the snapshot insert inside ObterResumo
                // matters here.
                ObterResumo(idCaixa, conexao);
            }
        }

        /// <summary>
        /// Adds the columns for two card slots per sale when they are missing. The zero value
        /// defaults and single-installment defaults make older sales read as having no slot
        /// payments, which routes them to the single-card fallback in ObterCartoesPorOperadora.
        /// </summary>
        private static void GarantirEstruturaCartoes(MySqlConnection conexao)
        {
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao1_valor", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao1_liquido", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao1_taxa", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao1_tipo", "VARCHAR(30) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao1_parcelas", "INT NOT NULL DEFAULT 1");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao1_operadora_nome", "VARCHAR(80) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao2_valor", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao2_liquido", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao2_taxa", "DECIMAL(10,2) NOT NULL DEFAULT 0");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao2_tipo", "VARCHAR(30) NULL");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao2_parcelas", "INT NOT NULL DEFAULT 1");
            DatabaseMigrationService.GarantirColuna(conexao, "vendas", "cartao2_operadora_nome", "VARCHAR(80) NULL");
        }
    }
}
