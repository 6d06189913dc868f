/*
 * Builds the company cash-flow report for a date range. One SQL union turns sales payments,
 * movement entries, paid bills and cash-drawer movements into rows with the same six columns. Each
 * row gets a TipoMovimento of ENTRADA, SAIDA, TRANSFERENCIA or CONFERIR, and a Categoria. Calcular
 * totals a loaded result into a Resumo, summing entries by type and outflows by category.
 * Explicacao turns a Resumo into explanation text, adding a warning when unclassified rows exist.
 */
using System;
using System.Data;
using System.Linq;
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// In the movimentacoes entry branch, Forma is a normalized label from the first non-empty of
/// forma_pagamento, motivo and tipo. Categoria is PIX or CARTAO when that text appears in any of
/// the three, else DINHEIRO. Rows whose origem starts with RECEBIMENTO_FIADO get the description
/// prefix rewritten to "Recebido de", plus the forma and the user ("Não informado" when blank).
/// </summary>
public static class FluxoEmpresaService
{
    public const string Sql = @"
SELECT data_venda AS Data, 'ENTRADA' AS TipoMovimento, 'DINHEIRO' AS Forma,
       'DINHEIRO' AS Categoria, CONCAT('Venda PDV #', id) AS Descricao,
       GREATEST(0, IFNULL(pago_dinheiro,0)-IFNULL(troco,0)) AS Valor
FROM vendas WHERE eh_fiado=0 AND pago_dinheiro-IFNULL(troco,0)>0
AND data_venda >= @dataIni AND data_venda < @dataFim
UNION ALL
SELECT data_venda, 'ENTRADA',
       CASE UPPER(TRIM(IFNULL(tipo_pix,'')))
            WHEN 'MAQUININHA' THEN 'PIX NA MAQUININHA'
            WHEN 'TELEFONE' THEN 'PIX NA CONTA/TELEFONE'
            WHEN 'SISTEMA/ML' THEN 'PIX NO SISTEMA/ML'
            ELSE 'PIX' END,
       'PIX', CONCAT('Venda PDV #', id), pago_pix
FROM vendas WHERE eh_fiado=0 AND pago_pix>0
AND data_venda >= @dataIni AND data_venda < @dataFim
UNION ALL
SELECT data_venda, 'ENTRADA', IFNULL(NULLIF(tipo_cartao,''),'CARTÃO'), 'CARTAO', CONCAT('Venda PDV #', id), pago_cartao
FROM vendas WHERE eh_fiado=0 AND pago_cartao>0
AND data_venda >= @dataIni AND data_venda < @dataFim
UNION ALL
SELECT data_hora, 'ENTRADA',
       CASE
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%PIX%MAQUIN%' THEN 'PIX NA MAQUININHA'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) IN ('PIX','PIX TELEFONE','PIX NA CONTA','PIX NA CONTA/TELEFONE') THEN 'PIX NA CONTA/TELEFONE'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%PIX%SISTEMA%ML%' THEN 'PIX NO SISTEMA/ML'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%DEBITO%' THEN 'CARTÃO DE DÉBITO'
            WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%CREDITO%' THEN 'CARTÃO DE CRÉDITO'
            ELSE UPPER(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo)) END,
       CASE WHEN UPPER(CONCAT(IFNULL(forma_pagamento,''),' ',IFNULL(motivo,''),' ',tipo)) LIKE '%PIX%' THEN 'PIX'
            WHEN UPPER(CONCAT(IFNULL(forma_pagamento,''),' ',IFNULL(motivo,''),' ',tipo)) LIKE '%CART%' THEN 'CARTAO'
            ELSE 'DINHEIRO' END,
       CASE
            WHEN UPPER(IFNULL(origem,'')) LIKE 'RECEBIMENTO_FIADO%' THEN
                 CONCAT(
                     REPLACE(COALESCE(NULLIF(descricao,''),tipo), 'Recebimento Fiado - ', 'Recebido de '),
                     ' | Forma: ',
                     CASE
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%PIX%MAQUIN%' THEN 'PIX NA MAQUININHA'
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) IN ('PIX','PIX TELEFONE','PIX NA CONTA','PIX NA CONTA/TELEFONE') THEN 'PIX NA CONTA/TELEFONE'
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%DEBITO%' THEN 'CARTÃO DE DÉBITO'
                         WHEN UPPER(TRIM(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo))) LIKE '%CART%CREDITO%' THEN 'CARTÃO DE CRÉDITO'
                         ELSE UPPER(COALESCE(NULLIF(forma_pagamento,''),NULLIF(motivo,''),tipo)) END,
                     ' | Recebido por: ', COALESCE(NULLIF(usuario,''),'Não informado'))
            ELSE COALESCE(NULLIF(descricao,''), motivo, tipo) END,
       valor
FROM movimentacoes
WHERE (tipo LIKE '%Fiado%' OR UPPER(tipo)='ENTRADA' OR UPPER(tipo) LIKE '%RECEBIMENTO%')
AND UPPER(IFNULL(origem,'')) <> 'CREDITO_CLIENTE_CANCELAMENTO'
AND data_hora >= @dataIni AND data_hora < @dataFim
UNION ALL
SELECT cp.data_pagamento, 'SAIDA',
       CONCAT(COALESCE(NULLIF(cp.forma_pagamento,''),'-'), ' / ',
              COALESCE(NULLIF(cp.origem_recurso,''),NULLIF(cp.local_pagamento,''),'Não informado'),
              IF(cf.nome IS NOT NULL, CONCAT(' — ', cf.nome), '')),
       'DESPESA', CONCAT('Conta #',cp.id,': ',IFNULL(cp.descricao,''),
                         IF(f.nome IS NOT NULL, CONCAT(' - ',f.nome),'')), cp.valor
FROM contas_pagar cp
LEFT JOIN fornecedores f ON f.id=cp.fornecedor_id
LEFT JOIN contas_financeiras cf ON cf.id=cp.conta_financeira_id
WHERE UPPER(TRIM(cp.status)) IN ('PAGO','PAGA')
AND cp.data_pagamento >= @dataIni AND cp.data_pagamento < @dataFim
UNION ALL
SELECT data_hora,
       CASE WHEN UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(origem,'')) IN ('CANCELAMENTO_VENDA','CANCELAMENTO_ENTREGA') THEN 'SAIDA'
            WHEN UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(origem,'')) IN ('SANGRIA_DESPESA','SANGRIA_RETIRADA_PROPRIETARIO','SANGRIA_USO_INTERNO') THEN 'SAIDA'
            WHEN UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(origem,''))='SANGRIA_GUARDA' THEN 'TRANSFERENCIA'
            WHEN UPPER(tipo) IN ('SANGRIA','SUPRIMENTO') AND UPPER(IFNULL(origem,'')) <> 'TROCA_GARANTIA' THEN 'CONFERIR'
            ELSE 'SAIDA' END,
       CASE WHEN UPPER(IFNULL(origem,''))='SANGRIA_GUARDA' THEN 'SANGRIA — GUARDA/COFRE/BANCO'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_DESPESA' THEN 'SANGRIA — DESPESA'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_USO_INTERNO' THEN 'SANGRIA — USO INTERNO'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_RETIRADA_PROPRIETARIO' THEN 'RETIRADA DO PROPRIETÁRIO'
            ELSE COALESCE(NULLIF(forma_pagamento,''),tipo) END,
       CASE WHEN UPPER(IFNULL(origem,''))='SANGRIA_DESPESA' THEN 'DESPESA'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_USO_INTERNO' THEN 'USO INTERNO'
            WHEN UPPER(IFNULL(origem,''))='SANGRIA_RETIRADA_PROPRIETARIO' THEN 'RETIRADA'
            WHEN UPPER(tipo) LIKE 'ESTORNO%' OR UPPER(IFNULL(origem,'')) IN ('TROCA_GARANTIA','CANCELAMENTO_VENDA','CANCELAMENTO_ENTREGA') THEN 'DEVOLUCAO'
            WHEN UPPER(tipo) IN ('SANGRIA','SUPRIMENTO') THEN UPPER(tipo) ELSE 'DESPESA' END,
       COALESCE(NULLIF(descricao,''),motivo,tipo), valor
FROM movimentacoes
WHERE (UPPER(tipo) IN ('SANGRIA','SUPRIMENTO','SAIDA','SAÍDA')
       OR (UPPER(tipo) LIKE 'ESTORNO%' AND UPPER(IFNULL(status_estorno,''))='CONFIRMADO'))
AND NOT (UPPER(tipo)='SANGRIA' AND UPPER(IFNULL(motivo,''))='PAGAMENTO CONTA')
AND data_hora >= @dataIni AND data_hora < @dataFim
ORDER BY Data DESC";

    /// <summary>
    /// Drawer sangrias for cancellations, expenses, owner withdrawals or internal use are SAIDA,
    /// and guard/safe/bank sangrias are TRANSFERENCIA. Other sangrias and suprimentos, except
    /// warranty swaps, are CONFERIR. Confirmed estornos, warranty swaps and cancellations fall in
    /// DEVOLUCAO, owner withdrawals in RETIRADA, and remaining sangrias and suprimentos in their
    /// own category.
    /// </summary>
    public sealed record Resumo(decimal Recebido, decimal Despesas, decimal Devolucoes,
        decimal Retiradas, decimal Sangrias, decimal Suprimentos, int Conferir)
    {
        /// <summary>
        /// Sangrias and Suprimentos stay out of the balance. For example, Recebido 1000 with
        /// Despesas 200, Devolucoes 50 and Retiradas 100 gives Saidas 350 and Saldo 650.
        /// </summary>
        public decimal Saidas => Despesas + Devolucoes + Retiradas;
        public decimal Saldo => Recebido - Saidas;
    }

    /// <summary>
    /// Expects the columns produced by Sql. Recebido filters by TipoMovimento and every other total
    /// by Categoria, using exact string matches. Conferir counts rows, not value.
    /// </summary>
    public static Resumo Calcular(DataTable tabela)
    {
        // A DBNull Valor adds zero rather than failing the conversion.
        decimal Somar(string campo, string valor) => tabela.AsEnumerable()
            .Where(r => r[campo]?.ToString() == valor)
            .Sum(r => r["Valor"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Valor"]));

        return new Resumo(Somar("TipoMovimento", "ENTRADA"),
            Somar("Categoria", "DESPESA"), Somar("Categoria", "DEVOLUCAO"),
            Somar("Categoria", "RETIRADA"), Somar("Categoria", "SANGRIA"),
            Somar("Categoria", "SUPRIMENTO"), tabela.Select("TipoMovimento = 'CONFERIR'").Length);
    }

    /// <summary>
    /// Always states the fixed formula. With Conferir 3 it then warns about 3 unclassified
    /// movements; with 0 it adds the note on guard sangrias instead.
    /// </summary>
    public static string Explicacao(Resumo resumo)
        => "Saldo = recebimentos − contas/despesas pagas − devoluções/estornos confirmados − retiradas do proprietário. Contas do caixa e de outros bancos entram uma única vez. Cartões pela data registrada no PDV, não pela liquidação bancária. Não representa lucro, saldo bancário ou dinheiro da gaveta. "
          + (resumo.Conferir > 0
              ? $"ATENÇÃO: {resumo.Conferir} movimentação(ões) antiga(s) sem classificação financeira está(ão) fora do saldo. Confira a destinação."
              : "Sangrias para guarda/cofre/banco são transferências internas: saem da gaveta, mas não são gastos da empresa.");
}
