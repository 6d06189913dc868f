/*
 * Checks the till summary built by FechamentoCaixaService. It holds totals per payment form that
 * leave out cancelled sales and include credit sales, plus the drawer cash after withdrawals and
 * supplies. A closing snapshot freezes those figures against later sales and refuses a second
 * closing. A second test checks card payments grouped by operator and modality, across both card
 * slots and the older single-card columns.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Vendascaixa;

[Collection("banco")]
public class FechamentoCaixaTests
{
    [Fact]
    public void ResumoSomaCadaFormaSemCanceladasEFechamentoCongelaOsValores()
    {
        int caixa = Dados.Caixa(100m);
        Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_dinheiro, troco) VALUES (@c, 45, 50, 5)", ("@c", caixa));
        Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_cartao, cartao1_valor, cartao1_tipo) VALUES (@c, 80, 80, 80, 'Crédito')", ("@c", caixa));
        Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_pix) VALUES (@c, 30, 30)", ("@c", caixa));
        // This sale is cancelled, so it must not appear in any total.
        Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_dinheiro, status) VALUES (@c, 200, 200, 'Cancelada')", ("@c", caixa));
        Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, eh_fiado) VALUES (@c, 60, 1)", ("@c", caixa));
        Dados.Inserir("INSERT INTO movimentacoes (tipo, valor, id_caixa) VALUES ('Sangria', 20, @c)", ("@c", caixa));
        Dados.Inserir("INSERT INTO movimentacoes (tipo, valor, id_caixa) VALUES ('Suprimento', 10, @c)", ("@c", caixa));

        var resumo = FechamentoCaixaService.ObterResumo(caixa)!;

        // 50 was paid and 5 given back as change.
        Assert.Equal(45m, resumo.VendasDinheiro);
        Assert.Equal(80m, resumo.VendasCartao);
        Assert.Equal(80m, resumo.VendasCartaoCredito);
        Assert.Equal(30m, resumo.VendasPix);
        Assert.Equal(60m, resumo.VendasFiadoLancadas);
        // 45 cash + 80 card + 30 PIX + 60 on credit; the cancelled 200 is left out.
        Assert.Equal(215m, resumo.TotalVendidoTurno);
        // The 100 opening fund + 45 net cash − 20 withdrawal + 10 supply.
        Assert.Equal(135m, resumo.TotalGavetaFinal);

        // Closing as the closing screen does: the conference structure first, then status, totals
        // and the snapshot in one transaction.
        FechamentoCaixaService.GarantirEstruturaConferencia();
        Dados.EmTransacao((con, trans) =>
        {
            // The summary is read through the same connection and transaction that then closes the
            // till.
            var vivo = FechamentoCaixaService.ObterResumo(caixa, con, trans)!;
            using (var cmd = new MySqlConnector.MySqlCommand("UPDATE caixa SET status = 'Fechado', total_vendas = @t, data_fechamento = NOW() WHERE id = @c", con, trans))
            {
                cmd.Parameters.AddWithValue("@t", vivo.TotalVendidoTurno);
                cmd.Parameters.AddWithValue("@c", caixa);
                cmd.ExecuteNonQuery();
            }
            // The 130 counted against the 135 expected gives the divergence of −5.
            FechamentoCaixaService.SalvarSnapshotFechamento(con, trans, vivo, DateTime.Now, 130m, -5m, 50m, "faltou troco");
        });

        // A sale recorded afterwards does not change the frozen closing.
        Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_dinheiro) VALUES (@c, 999, 999)", ("@c", caixa));
        // A closed till is expected to report the saved snapshot, so the counted value and the
        // divergence come back as they were saved.
        var fechado = FechamentoCaixaService.ObterResumo(caixa)!;
        Assert.True(fechado.EstaFechado);
        Assert.Equal(45m, fechado.VendasDinheiro);
        Assert.Equal(130m, fechado.ValorConferido);
        Assert.Equal(-5m, fechado.DivergenciaCaixa);
        Assert.Equal(215m, fechado.TotalVendidoTurno);

        // A second closing of the same till is refused.
        Assert.ThrowsAny<Exception>(() => Dados.EmTransacao((con, trans) =>
            FechamentoCaixaService.SalvarSnapshotFechamento(con, trans, fechado, DateTime.Now, 1m, 0m, 0m, null)));
    }

    [Fact]
    public void CartoesAgrupadosPorOperadoraEModalidade()
    {
        int caixa = Dados.Caixa(0m);
        Dados.Inserir(@"INSERT INTO vendas (id_caixa, valor_total, pago_cartao,
                cartao1_valor, cartao1_tipo, cartao1_parcelas, cartao1_operadora_nome, cartao1_taxa, cartao1_liquido,
                cartao2_valor, cartao2_tipo, cartao2_parcelas, cartao2_operadora_nome, cartao2_taxa, cartao2_liquido)
            VALUES (@c, 110, 110, 90, 'Crédito', 3, 'Stone', 4.5, 85.5, 20, 'Débito', 1, 'Cielo', 0.4, 19.6)", ("@c", caixa));
        Dados.Inserir(@"INSERT INTO vendas (id_caixa, valor_total, pago_cartao,
                cartao1_valor, cartao1_tipo, cartao1_parcelas, cartao1_operadora_nome, cartao1_taxa, cartao1_liquido)
            VALUES (@c, 60, 60, 60, 'Crédito', 3, 'stone', 3, 57)", ("@c", caixa));
        // A sale from before the card slots: only pago_cartao and tipo_cartao.
        Dados.Inserir(@"INSERT INTO vendas (id_caixa, valor_total, pago_cartao, tipo_cartao, taxa_cartao, valor_cartao_bruto, valor_cartao_liquido)
            VALUES (@c, 50, 50, 'Débito', 1, 50, 49)", ("@c", caixa));
        // A cancelled card sale, left out of every group.
        Dados.Inserir(@"INSERT INTO vendas (id_caixa, valor_total, pago_cartao, status,
                cartao1_valor, cartao1_tipo, cartao1_parcelas, cartao1_operadora_nome, cartao1_taxa, cartao1_liquido)
            VALUES (@c, 500, 500, 'Cancelada', 500, 'Crédito', 1, 'Stone', 10, 490)", ("@c", caixa));

        // Each tuple is (operator, modality, transactions, gross, fee, net).
        var linhas = FechamentoCaixaService.ObterCartoesPorOperadora(caixa)
            .Select(l => (l.Operadora, l.Modalidade, l.Transacoes, l.Bruto, l.Taxa, l.Liquido))
            .ToList();

        // Operator names come back in upper case, so 'Stone' and 'stone' merge into 2
        // transactions: 90 + 60 = 150 gross, 4.5 + 3 = 7.5 fee and 85.5 + 57 = 142.5 net. Credit
        // in 3 installments shows as CRÉDITO 3X, while debit has no suffix, and the older
        // single-card sale has no operator, so it is listed as NÃO INFORMADA with its own fee of 1
        // and net of 49.
        Assert.Equal(new[]
        {
            ("CIELO", "DÉBITO", 1, 20m, 0.4m, 19.6m),
            ("NÃO INFORMADA", "DÉBITO", 1, 50m, 1m, 49m),
            ("STONE", "CRÉDITO 3X", 2, 150m, 7.5m, 142.5m)
        }, linhas);
    }
}
