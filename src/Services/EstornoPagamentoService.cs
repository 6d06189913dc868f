/*
 * Works out, for one sale, how much can still be refunded per payment method, and writes the
 * refund movements. ObterSaldos reads what was paid from vendas and from delivery receipts in
 * movimentacoes. It then subtracts the CONFIRMADO refunds already recorded under each original
 * method, and returns one balance per method that still has money left. Ratear splits a requested
 * amount across those balances in proportion. Registrar or RegistrarDevolucaoEmDinheiro then
 * inserts one movimentacoes row per share, after checking that the cash drawer is open and holds
 * enough cash. Every query runs on the caller's connection and, when one is passed, its
 * transaction.
 */
using MySqlConnector;

namespace Pdv_2._0.Services;

/// <summary>
/// Concentra o calculo e o registro dos estornos por forma de pagamento. Cada estorno fica
/// separado na tabela de movimentacoes (motivo DEVOLUCAO CLIENTE/CANCELAMENTO VENDA) e com a
/// forma de pagamento registrada, para o fechamento de caixa bater por modalidade.
/// </summary>
public static class EstornoPagamentoService
{
    /// <summary>
    /// These codes are the keys that AdicionarSaldo looks up among the uppercased forms summed from
    /// movimentacoes, and the forma_pagamento values that Registrar writes, so a refund recorded
    /// under one of them is later counted against the same balance.
    /// </summary>
    public const string Dinheiro = "DINHEIRO";
    public const string CartaoCredito = "CARTAO_CREDITO";
    public const string CartaoDebito = "CARTAO_DEBITO";
    public const string CartaoGenerico = "CARTAO";
    public const string Pix = "PIX";

    /// <summary>Valor pago por forma de pagamento na venda (troco descontado do dinheiro).</summary>
    public static IReadOnlyList<SaldoFormaEstorno> ObterSaldos(MySqlConnection conexao, int idVenda, MySqlTransaction? transacao = null, bool bloquearVenda = false)
    {
        // The vendas row is only locked when the caller asks for it and also supplies a
        // transaction. Without a transaction, FOR UPDATE would release the lock as soon as the
        // statement ends.
        string lockSql = bloquearVenda && transacao != null ? " FOR UPDATE" : string.Empty;
        using var cmd = new MySqlCommand($@"
SELECT
    IFNULL(pago_dinheiro, 0) AS pago_dinheiro,
    IFNULL(troco, 0) AS troco,
    IFNULL(pago_cartao, 0) AS pago_cartao,
    IFNULL(pago_pix, 0) AS pago_pix,
    IFNULL(tipo_cartao, '') AS tipo_cartao,
    IFNULL(cartao1_valor, 0) AS cartao1_valor,
    IFNULL(cartao1_tipo, '') AS cartao1_tipo,
    IFNULL(cartao2_valor, 0) AS cartao2_valor,
    IFNULL(cartao2_tipo, '') AS cartao2_tipo
FROM vendas
WHERE id = @idVenda{lockSql}", conexao, transacao);
        cmd.Parameters.AddWithValue("@idVenda", idVenda);

        decimal dinheiro, pix, cartaoTotal, credito, debito, cartaoGenerico;
        using (var r = cmd.ExecuteReader())
        {
            // A missing sale stops the whole refund here instead of returning an empty list, which
            // Ratear would reject with a less specific message.
            if (!r.Read())
                throw new InvalidOperationException("Venda nao encontrada para calcular o estorno.");

            // Change given is taken off the cash paid, floored at zero. For example, pago_dinheiro
            // 100 with troco 15 leaves 85 refundable in cash.
            dinheiro = Math.Max(0m,
                Convert.ToDecimal(r["pago_dinheiro"]) - Convert.ToDecimal(r["troco"]));
            pix = Math.Max(0m, Convert.ToDecimal(r["pago_pix"]));
            cartaoTotal = Math.Max(0m, Convert.ToDecimal(r["pago_cartao"]));

            credito = 0m; debito = 0m; cartaoGenerico = 0m;
            // The two explicit card slots are split into credit, debit or generic card by their
            // type text, as SomarCartao does.
            SomarCartao(Convert.ToDecimal(r["cartao1_valor"]), r["cartao1_tipo"]?.ToString(), ref credito, ref debito, ref cartaoGenerico);
            SomarCartao(Convert.ToDecimal(r["cartao2_valor"]), r["cartao2_tipo"]?.ToString(), ref credito, ref debito, ref cartaoGenerico);

            // Detalhamento por modalidade do antigo pago_cartao. Se a decomposição oficial for menor
            // que o total histórico, o restante entra pelo tipo_cartao da venda.
            decimal decompostoAntigo = credito + debito + cartaoGenerico;
            // Any part of pago_cartao not covered by the two slots is assigned using the sale's
            // tipo_cartao. For example, pago_cartao 100 with cartao1 60 credit and an empty
            // cartao2 leaves 40, which becomes debit when tipo_cartao reads "DEBITO". The 0.001
            // threshold keeps rounding dust from creating an entry.
            decimal legado = Math.Max(0m, cartaoTotal - decompostoAntigo);
            if (legado > 0.001m)
                SomarCartao(legado, r["tipo_cartao"]?.ToString(), ref credito, ref debito, ref cartaoGenerico);
        }

        // Pagamentos adicionais feitos na entrega/acerto.
        using (var entrega = new MySqlCommand(@"
SELECT UPPER(IFNULL(forma_pagamento, '')) AS forma, ROUND(SUM(valor), 2) AS total
FROM movimentacoes
WHERE id_venda = @idVenda
  AND UPPER(IFNULL(origem, '')) = 'RECEBIMENTO_ENTREGA'
GROUP BY UPPER(IFNULL(forma_pagamento, ''))", conexao, transacao))
        {
            entrega.Parameters.AddWithValue("@idVenda", idVenda);
            using var r = entrega.ExecuteReader();
            // Each group is matched by substring in a fixed order: cash, then Pix, then credit,
            // then debit, then any other card text. "CARTAO_CREDITO" therefore lands in credit,
            // and a form matching none of these is not counted at all.
            while (r.Read())
            {
                string forma = r["forma"]?.ToString() ?? string.Empty;
                decimal total = Math.Max(0m, Convert.ToDecimal(r["total"]));
                if (forma.Contains(Dinheiro)) dinheiro += total;
                else if (forma.Contains(Pix)) pix += total;
                else if (forma.Contains("CRED") || forma.Contains("CRÉD")) credito += total;
                else if (forma.Contains("DEB") || forma.Contains("DÉB")) debito += total;
                else if (forma.Contains("CART")) cartaoGenerico += total;
            }
        }

        // Refunds already confirmed for this sale are read inside the same transaction, so shares
        // inserted earlier in it are already subtracted.
        var estornado = ObterValoresJaEstornados(conexao, transacao, idVenda);
        var resultado = new List<SaldoFormaEstorno>();
        // The output order is fixed as cash, credit, debit, generic card, Pix. Ratear gives the
        // rounding remainder to the last balance in this order.
        AdicionarSaldo(resultado, estornado, Dinheiro, "Dinheiro", dinheiro);
        AdicionarSaldo(resultado, estornado, CartaoCredito, "Cartao de credito", credito);
        AdicionarSaldo(resultado, estornado, CartaoDebito, "Cartao de debito", debito);
        AdicionarSaldo(resultado, estornado, CartaoGenerico, "Cartao", cartaoGenerico);
        AdicionarSaldo(resultado, estornado, Pix, "Pix", pix);
        return resultado;
    }

    /// <summary>
    /// Distribui o valor a estornar proporcionalmente ao saldo ainda disponivel em cada forma.
    /// O último ajusta o centavo de arredondamento.
    /// </summary>
    public static IReadOnlyList<ParcelaEstorno> Ratear(IEnumerable<SaldoFormaEstorno> saldos, decimal valor)
    {
        valor = Math.Round(valor, 2);
        // Balances at or below 0.001 are dropped, so they never receive a share and never count as
        // the last item.
        var comSaldo = saldos.Where(s => s.Disponivel > 0.001m).ToList();
        decimal disponivelTotal = comSaldo.Sum(s => s.Disponivel);
        if (valor <= 0)
            throw new InvalidOperationException("O valor do estorno deve ser maior que zero.");
        // A 0.001 tolerance lets a request equal to the total pass despite decimal dust. Anything
        // above that is rejected before any share is built.
        if (valor > disponivelTotal + 0.001m)
            throw new InvalidOperationException($"O valor solicitado ({valor:C2}) supera o saldo ainda disponivel para estorno ({disponivelTotal:C2}).");

        var parcelas = new List<ParcelaEstorno>();
        decimal restante = valor;
        decimal disponivelRestante = disponivelTotal;
        for (int i = 0; i < comSaldo.Count; i++)
        {
            var s = comSaldo[i];
            // Each share is valor × balance / total, rounded to cents. The denominator stays the
            // full total throughout the loop. The last balance takes whatever is left. For
            // example, with cash 60, Pix 40 and valor 50, cash gets 30 and Pix gets the remaining
            // 20. With three balances of 10 and valor 10, the shares are 3.33, 3.33 and 3.34.
            decimal v = i == comSaldo.Count - 1
                ? restante
                : Math.Round(valor * s.Disponivel / disponivelRestante, 2);
            // A share never exceeds its own balance. When the last one is capped, the shortfall
            // stays in restante for the pass below.
            v = Math.Min(v, s.Disponivel);
            if (v > 0)
            {
                parcelas.Add(new ParcelaEstorno(s.Forma, s.Descricao, v));
                restante = Math.Round(restante - v, 2);
            }
        }

        if (restante > 0.001m)
        {
            // Tops up shares already created, in order, each up to its balance's remaining room,
            // until restante reaches zero. Balances that got no share in the first pass are not
            // revisited here.
            for (int i = 0; i < parcelas.Count && restante > 0.001m; i++)
            {
                decimal cap = Math.Min(
                    Math.Round(comSaldo.First(s => s.Forma == parcelas[i].Forma).Disponivel - parcelas[i].Valor, 2),
                    restante);
                parcelas[i] = parcelas[i] with { Valor = parcelas[i].Valor + cap };
                restante = Math.Round(restante - cap, 2);
            }
        }

        // If the balances still cannot absorb the amount, the method throws rather than return a
        // partial split.
        if (restante > 0.001m)
            throw new InvalidOperationException("Nao foi possivel distribuir integralmente o valor do estorno.");
        return parcelas;
    }

    /// <summary>
    /// Grava uma movimentacao de estorno por forma de pagamento. Dinheiro vira SANGRIA (o
    /// dinheiro sai da gaveta), ou Estorno Dinheiro no cancelamento total; as demais formas
    /// entram como estorno da respectiva forma.
    /// </summary>
    public static void Registrar(
        MySqlConnection conexao, MySqlTransaction transacao, int idVenda, int idCaixa,
        IEnumerable<ParcelaEstorno> parcelas, string operacao, string descricao,
        string? comprovante, bool cancelamentoTotal)
    {
        // Zero shares are skipped, and only the cash shares are checked against the drawer.
        var itens = parcelas.Where(p => p.Valor > 0).ToList();
        decimal dinheiro = itens.Where(p => p.Forma == Dinheiro).Sum(p => p.Valor);
        // On a full cancellation the cash being refunded is added back to the drawer figure before
        // comparing. With 30 in the drawer and a 50 cash refund, the check passes for a
        // cancellation (80 available) but fails for a partial return.
        ValidarDinheiroNaGaveta(conexao, transacao, idCaixa, dinheiro, cancelamentoTotal ? dinheiro : 0m);

        foreach (var p in itens)
        {
            // On cancellation, cash becomes "Estorno Dinheiro" and every row gets motivo
            // CANCELAMENTO VENDA. On a partial return, cash becomes "Sangria" with DEVOLUCAO
            // CLIENTE, and each other form becomes "Estorno " plus its description with ESTORNO
            // DEVOLUCAO.
            string tipoMov = cancelamentoTotal && p.Forma == Dinheiro ? "Estorno Dinheiro"
                : p.Forma == Dinheiro ? "Sangria"
                : "Estorno " + p.Descricao;
            string motivo = cancelamentoTotal ? "CANCELAMENTO VENDA"
                : p.Forma == Dinheiro ? "DEVOLUCAO CLIENTE"
                : "ESTORNO DEVOLUCAO";

            using var mov = new MySqlCommand(@"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_venda, origem,
     forma_pagamento, forma_pagamento_original, comprovante, status_estorno)
VALUES
    (@tipo, @valor, @motivo, NOW(), @usuario, @idCaixa, @descricao, @idVenda, @origem,
     @formaPagamento, @formaOriginal, @comprovante, 'CONFIRMADO')", conexao, transacao);

            mov.Parameters.AddWithValue("@tipo", tipoMov);
            mov.Parameters.AddWithValue("@valor", p.Valor);
            mov.Parameters.AddWithValue("@motivo", motivo);
            mov.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
            mov.Parameters.AddWithValue("@idCaixa", idCaixa);
                    // The receipt number is trimmed and appended to the text. A blank one is left
                    // out here and stored as NULL in its own column.
                    mov.Parameters.AddWithValue("@descricao",
                $"{descricao} | {p.Descricao}: {p.Valor:C2}" +
                (string.IsNullOrWhiteSpace(comprovante) ? string.Empty : " | Comprovante: " + comprovante.Trim()));
            mov.Parameters.AddWithValue("@idVenda", idVenda);
            mov.Parameters.AddWithValue("@origem", operacao);
            mov.Parameters.AddWithValue("@formaPagamento", p.Forma);
            // forma_pagamento_original is the column ObterValoresJaEstornados groups by first, so
            // this row lowers the balance of the same form on later reads.
            mov.Parameters.AddWithValue("@formaOriginal", p.Forma);
            mov.Parameters.AddWithValue("@comprovante", string.IsNullOrWhiteSpace(comprovante) ? (object)DBNull.Value : comprovante.Trim());
            mov.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Pays every share back in cash whatever its original form. Each row is written with
    /// forma_pagamento DINHEIRO, but forma_pagamento_original keeps the share's form, so the
    /// refunded amount is still taken off that form's balance.
    /// </summary>
    public static void RegistrarDevolucaoEmDinheiro(
        MySqlConnection conexao, MySqlTransaction transacao, int idVenda, int idCaixa,
        IEnumerable<ParcelaEstorno> parcelasOriginais, string operacao, string descricao, bool cancelamentoTotal)
    {
        var itens = parcelasOriginais.Where(p => p.Valor > 0).ToList();
        decimal dinheiroExcluido = cancelamentoTotal
            ? itens.Where(p => p.Forma == Dinheiro).Sum(p => p.Valor)
            : 0m;
        // The whole sum leaves the drawer, so the whole sum is checked. Only on a cancellation is
        // the sale's own cash share added back to the available figure.
        ValidarDinheiroNaGaveta(conexao, transacao, idCaixa, itens.Sum(p => p.Valor), dinheiroExcluido);

        foreach (var p in itens)
        {
            string tipoMov = cancelamentoTotal && p.Forma == Dinheiro
                ? "Estorno Dinheiro" : "Sangria";

            using var mov = new MySqlCommand(@"
INSERT INTO movimentacoes
    (tipo, valor, motivo, data_hora, usuario, id_caixa, descricao, id_venda, origem,
     forma_pagamento, forma_pagamento_original, status_estorno)
VALUES
    (@tipo, @valor, 'DEVOLUCAO CLIENTE', NOW(), @usuario, @idCaixa, @descricao, @idVenda, @origem,
     'DINHEIRO', @formaOriginal, 'CONFIRMADO')", conexao, transacao);

            mov.Parameters.AddWithValue("@tipo", tipoMov);
            mov.Parameters.AddWithValue("@valor", p.Valor);
            mov.Parameters.AddWithValue("@usuario", Sessao.NomeUsuario);
            mov.Parameters.AddWithValue("@idCaixa", idCaixa);
            mov.Parameters.AddWithValue("@descricao", $"{descricao} | Pagamento original: {p.Descricao} ({p.Valor:C2}) | Devolvido em dinheiro");
            mov.Parameters.AddWithValue("@idVenda", idVenda);
            mov.Parameters.AddWithValue("@origem", operacao);
            mov.Parameters.AddWithValue("@formaOriginal", p.Forma);
            mov.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// A zero or negative refund passes without a check. Otherwise the refund must not exceed the
    /// drawer balance plus dinheiroExcluido. For example, balance 20, excluded 0 and refund 25
    /// throws.
    /// </summary>
    public static void ValidarSaldoDinheiro(decimal saldoAtual, decimal valorEstorno, decimal dinheiroExcluido = 0m)
    {
        if (valorEstorno <= 0)
            return;
        decimal disponivel = saldoAtual + dinheiroExcluido;
        if (valorEstorno > disponivel)
            throw new InvalidOperationException(
                $"Estorno em dinheiro negado. Disponível na gaveta: {disponivel:C2}. Valor necessário: {valorEstorno:C2}.");
    }

    private static void ValidarDinheiroNaGaveta(
        MySqlConnection conexao,
        MySqlTransaction? transacao,
        int idCaixa,
        decimal valorEstorno,
        decimal dinheiroExcluido)
    {
        // Nothing is read or locked when no cash leaves the drawer, so electronic-only refunds
        // need no open caixa.
        if (valorEstorno <= 0)
            return;

        // Locks the caixa row for the rest of the transaction, then requires its status to be
        // "Aberto" in any letter case. A missing row yields null and fails the same check.
        using (var cmdStatus = new MySqlCommand("SELECT status FROM caixa WHERE id = @id FOR UPDATE", conexao, transacao))
        {
            cmdStatus.Parameters.AddWithValue("@id", idCaixa);
            if (!string.Equals(cmdStatus.ExecuteScalar()?.ToString(), "Aberto", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("É necessário um caixa aberto para estornar em dinheiro.");
        }

        // A null summary throws. Otherwise its TotalGavetaFinal is the drawer balance compared
        // against the refund.
        var resumo = FechamentoCaixaService.ObterResumo(idCaixa, conexao, transacao)
            ?? throw new InvalidOperationException("Não foi possível conferir o dinheiro disponível no caixa.");
        ValidarSaldoDinheiro(
            resumo.TotalGavetaFinal,
            valorEstorno,
            dinheiroExcluido);
    }

    /// <summary>
    /// Builds a one-line text such as "Dinheiro: 30,00 + Pix: 20,00", with values in the current
    /// culture's currency format and zero shares left out.
    /// </summary>
    public static string Resumir(IEnumerable<ParcelaEstorno> parcelas)
        => string.Join(" + ", parcelas.Where(p => p.Valor > 0)
            .Select(p => $"{p.Descricao}: {p.Valor:C2}"));
    /// <summary>
    /// Returns false for an empty list. Otherwise it returns true only when every share above 0.001
    /// reports Eletronico.
    /// </summary>
    public static bool SomenteEletronico(IEnumerable<ParcelaEstorno> parcelas)
    {
        var itens = parcelas.Where(p => p.Valor > 0.001m).ToList();
        return itens.Count > 0 && itens.All(p => p.Eletronico);
    }

    private static Dictionary<string, decimal> ObterValoresJaEstornados(
        MySqlConnection conexao, MySqlTransaction? transacao, int idVenda)
    {
        var resultado = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Groups by the original form when one is filled in, and by forma_pagamento otherwise,
        // uppercased. Only rows whose status_estorno is CONFIRMADO are counted.
        using var cmd = new MySqlCommand(@"
SELECT UPPER(COALESCE(NULLIF(forma_pagamento_original, ''), forma_pagamento, '')) AS forma,
       ROUND(SUM(valor), 2) AS total
FROM movimentacoes
WHERE id_venda = @idVenda
  AND UPPER(IFNULL(status_estorno, '')) = 'CONFIRMADO'
GROUP BY UPPER(COALESCE(NULLIF(forma_pagamento_original, ''), forma_pagamento, ''))", conexao, transacao);
        cmd.Parameters.AddWithValue("@idVenda", idVenda);

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string forma = r["forma"]?.ToString() ?? string.Empty;
            // Rows with no form at all are left out of the dictionary.
            if (!string.IsNullOrWhiteSpace(forma))
                resultado[forma] = Convert.ToDecimal(r["total"]);
        }
        return resultado;
    }

    private static void AdicionarSaldo(
        ICollection<SaldoFormaEstorno> resultado,
        IReadOnlyDictionary<string, decimal> estornado,
        string forma,
        string descricao,
        decimal original)
    {
        // Forms with nothing paid are left out of the list. The available amount is paid minus
        // already refunded, floored at zero. For example, 50 paid and 60 refunded gives 0, not
        // -10.
        original = Math.Round(Math.Max(0m, original), 2);
        if (original <= 0)
            return;
        decimal jaEstornado = estornado.TryGetValue(forma, out decimal total)
            ? Math.Round(Math.Max(0m, total), 2)
            : 0m;
        resultado.Add(new SaldoFormaEstorno(forma, descricao, original, jaEstornado, Math.Max(0m, original - jaEstornado)));
    }

    /// <summary>
    /// "CRED"/"CRÉD" is tested before "DEB"/"DÉB". Any other text, including an empty one, counts as a generic
    /// card. Negative values count as zero.
    /// </summary>
    private static void SomarCartao(decimal valor, string? tipo, ref decimal credito, ref decimal debito, ref decimal generico)
    {
        valor = Math.Max(0m, valor);
        string t = (tipo ?? string.Empty).Trim().ToUpperInvariant();
        if (t.Contains("CRED") || t.Contains("CRÉD")) credito += valor;
        else if (t.Contains("DEB") || t.Contains("DÉB")) debito += valor;
        else generico += valor;
    }
}
