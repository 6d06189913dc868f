/*
 * Fills one open cash register with sales and cash movements, then checks the per-user summary and
 * the shift report built from the database. Each figure is derived by hand from the rows inserted.
 */
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Financeiro;

/// <summary>
/// The "banco" collection keeps xUnit from running these tests in parallel with the other database
/// tests.
/// </summary>
[Collection("banco")]
public class ResumoFinanceiroTests
{
    [Fact]
    public void Resumo_do_caixa_aberto_separa_vendas_fiado_e_gaveta()
    {
        // The register belongs to user 6401 and opens with 100 in the drawer.
        int caixa = Dados.CaixaAberto(6401, 100m);
        void Venda(decimal total, decimal dinheiro, decimal troco, decimal cartao, decimal pix, int fiado, string status = "Concluida")
            => Dados.Inserir("INSERT INTO vendas (id_caixa, valor_total, pago_dinheiro, troco, pago_cartao, pago_pix, eh_fiado, status) VALUES (@c, @t, @d, @tr, @ca, @p, @f, @s)",
                ("@c", caixa), ("@t", total), ("@d", dinheiro), ("@tr", troco), ("@ca", cartao), ("@p", pix), ("@f", fiado), ("@s", status));
        void Movimento(string tipo, decimal valor, string? origem)
            => Dados.Inserir("INSERT INTO movimentacoes (tipo, valor, id_caixa, origem) VALUES (@t, @v, @c, @o)",
                ("@t", tipo), ("@v", valor), ("@c", caixa), ("@o", origem));

        // A sale of 45 paid with 50 and 5 change counts as 45 of cash sales.
        Venda(45m, 50m, 5m, 0m, 0m, 0);
        Venda(30m, 0m, 0m, 30m, 0m, 0);
        Venda(20m, 0m, 0m, 0m, 20m, 0);
        Venda(40m, 0m, 0m, 0m, 0m, 1);
        // The cancelled sale of 99 must not appear in any total.
        Venda(99m, 99m, 0m, 0m, 0m, 0, "Cancelada");
        Movimento("Recebimento Fiado", 25m, "RECEBIMENTO_FIADO");
        // Both receipts are fiado received (25 + 10 = 35); only the 25 not marked Pix counts as
        // cash received.
        Movimento("Recebimento Fiado Pix", 10m, "RECEBIMENTO_FIADO");
        Movimento("Suprimento", 15m, null);
        Movimento("Sangria", 12m, null);

        var resumo = ResumoFinanceiroService.ObterCaixaAbertoUsuario(6401);

        Assert.Equal(caixa, resumo.IdCaixa);
        Assert.Equal(45m, resumo.VendasDinheiro);
        Assert.Equal(30m, resumo.VendasCartao);
        Assert.Equal(20m, resumo.VendasPix);
        Assert.Equal(40m, resumo.FiadoVendido);
        Assert.Equal(35m, resumo.FiadoRecebido);
        Assert.Equal(25m, resumo.FiadoRecebidoDinheiro);
        // Drawer = opening 100 + cash sales 45 + fiado cash 25 + supply 15 − withdrawal 12 = 173.
        // Card, Pix and fiado sold stay out.
        Assert.Equal(100m + 45m + 25m + 15m - 12m, resumo.TotalGaveta);
        // A user with no open register gets null.
        Assert.Null(ResumoFinanceiroService.ObterCaixaAbertoUsuario(6499));

        var turnos = ResumoFinanceiroService.ObterResumoTurnos(DateTime.Today, DateTime.Today, 6401);
        Assert.Equal(1, turnos.Rows.Count);
        // Shift total = 45 + 30 + 20 + 35 = 130. It counts fiado received, not the 40 of fiado
        // sold.
        Assert.Equal(45m + 30m + 20m + 35m, Convert.ToDecimal(turnos.Rows[0]["total_vendas"]));
    }
}
