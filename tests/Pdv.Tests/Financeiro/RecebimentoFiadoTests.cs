/*
 * Tests receiving credit-sale (fiado) debts through RecebimentoFiadoService.Receber and the split
 * of each till movement over the debts it paid. Receber needs an open till for the session user.
 * It pays the chosen debts oldest due date first and records a movement and one rateio row per
 * debt paid. It refuses, writing nothing, when the till is closed, the amount exceeds the open
 * balance or a chosen debt is already paid. A mixed payment is split by calling
 * RecebimentoFiadoRateioService.Registrar directly, with counters that carry over between calls.
 */
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Financeiro;

[Collection("banco")]
public class RecebimentoFiadoTests
{
    /// <summary>
    /// Inserts a debt with valor_pago 0. Status defaults to Pendente, and tests pass 0 as the
    /// customer for walk-in (AVULSO) debts.
    /// </summary>
    private static int ContaReceber(int idCliente, string cliente, decimal valor, string vencimento, string status = "Pendente")
        => Dados.Inserir("INSERT INTO contas_receber (id_cliente, cliente, descricao, valor, valor_pago, data_lancamento, data_vencimento, status) VALUES (@c, @n, 'FIADO', @v, 0, CURDATE(), @d, @s)",
            ("@c", idCliente), ("@n", cliente), ("@v", valor), ("@d", vencimento), ("@s", status));

    [Fact]
    public void Receber_quita_as_contas_mais_antigas_e_registra_movimento_e_rateio()
    {
        Sessao.IdUsuario = 6101;
        Sessao.NomeUsuario = "OPERADOR FIADO";
        int caixa = Dados.CaixaAberto(6101);
        int cliente = Dados.Inserir("INSERT INTO cliente (nome) VALUES ('CLIENTE RATEIO')");
        // Inserted out of due-date order: the oldest due date must be paid first.
        int recente = ContaReceber(cliente, "CLIENTE RATEIO", 30m, "2030-03-10");
        int antiga = ContaReceber(cliente, "CLIENTE RATEIO", 50m, "2030-01-10");
        int media = ContaReceber(cliente, "CLIENTE RATEIO", 40m, "2030-02-10");

        // Trace of 70 over the oldest (50), middle (40) and newest (30) debts: the oldest takes 50
        // and becomes Pago, the middle takes the remaining 20 and stays Pendente with valor_pago
        // 20, and the newest is untouched, so two debts are affected.
        var resultado = RecebimentoFiadoService.Receber(new[] { recente, antiga, media }, cliente, "CLIENTE RATEIO", 70m, "Dinheiro");

        Assert.Equal(caixa, resultado.IdCaixa);
        Assert.Equal(2, resultado.ContasAfetadas);
        Assert.Equal("Pago", Dados.Texto("SELECT status FROM contas_receber WHERE id = @id", ("@id", antiga)));
        Assert.Equal(20m, Dados.Decimal("SELECT valor_pago FROM contas_receber WHERE id = @id", ("@id", media)));
        Assert.Equal("Pendente", Dados.Texto("SELECT status FROM contas_receber WHERE id = @id", ("@id", media)));
        Assert.Equal(0m, Dados.Decimal("SELECT valor_pago FROM contas_receber WHERE id = @id", ("@id", recente)));

        // With several debts the movement has no id_conta_receber. The split lives in
        // recebimentos_fiado_rateios, where 50 and 20 add up to the 70 received.
        int movimento = Convert.ToInt32(BancoFixture.Executar(
            "SELECT id FROM movimentacoes WHERE id_caixa = @c AND origem = 'RECEBIMENTO_FIADO_PDV' AND valor = 70 AND id_conta_receber IS NULL AND tipo = 'Recebimento Fiado'", ("@c", caixa)));
        Assert.Equal(50m, Dados.Decimal("SELECT valor FROM recebimentos_fiado_rateios WHERE id_movimentacao = @m AND id_conta_receber = @c", ("@m", movimento), ("@c", antiga)));
        Assert.Equal(20m, Dados.Decimal("SELECT valor FROM recebimentos_fiado_rateios WHERE id_movimentacao = @m AND id_conta_receber = @c", ("@m", movimento), ("@c", media)));
        Assert.Equal(2m, Dados.Decimal("SELECT COUNT(*) FROM recebimentos_fiado_rateios WHERE id_movimentacao = @m", ("@m", movimento)));
    }

    [Fact]
    public void Receber_de_uma_conta_no_cartao_liga_o_movimento_a_conta_e_classifica_a_forma()
    {
        Sessao.IdUsuario = 6102;
        int caixa = Dados.CaixaAberto(6102);
        int conta = ContaReceber(0, "AVULSO CARTAO", 80m, "2030-01-01");

        // A single debt links the movement directly through id_conta_receber, and the form Cartão
        // de Crédito yields the type without accent, "Recebimento Fiado Cartao Credito".
        var resultado = RecebimentoFiadoService.Receber(new[] { conta }, 0, "AVULSO CARTAO", 80m, "Cartão de Crédito");

        Assert.Equal("Recebimento Fiado Cartao Credito", resultado.TipoMovimentacao);
        Assert.Equal("Pago", Dados.Texto("SELECT status FROM contas_receber WHERE id = @id", ("@id", conta)));
        Assert.Equal(1m, Dados.Decimal("SELECT COUNT(*) FROM movimentacoes WHERE id_caixa = @c AND id_conta_receber = @id AND tipo = 'Recebimento Fiado Cartao Credito'", ("@c", caixa), ("@id", conta)));
    }

    [Fact]
    public void Receber_recusa_caixa_fechado_valor_acima_do_saldo_e_conta_ja_paga_sem_gravar_nada()
    {
        Sessao.IdUsuario = 6103;
        int cliente = Dados.Inserir("INSERT INTO cliente (nome) VALUES ('CLIENTE RECUSA')");
        int conta = ContaReceber(cliente, "CLIENTE RECUSA", 60m, "2030-01-01");
        int paga = ContaReceber(cliente, "CLIENTE RECUSA", 10m, "2029-01-01", "Pago");

        // User 6103 has no open till yet, so this call fails. The till opens only afterwards so
        // the next two fail for their own reasons: 60.01 is one cent over the 60 still open, and
        // the second set includes a debt already Pago.
        Assert.Throws<InvalidOperationException>(() => RecebimentoFiadoService.Receber(new[] { conta }, cliente, "CLIENTE RECUSA", 10m, "Dinheiro"));

        int caixa = Dados.CaixaAberto(6103);
        Assert.Throws<InvalidOperationException>(() => RecebimentoFiadoService.Receber(new[] { conta }, cliente, "CLIENTE RECUSA", 60.01m, "Dinheiro"));
        Assert.Throws<InvalidOperationException>(() => RecebimentoFiadoService.Receber(new[] { conta, paga }, cliente, "CLIENTE RECUSA", 10m, "Dinheiro"));

        // No partial write is kept: the debt still shows 0 paid and the till has no movements.
        Assert.Equal(0m, Dados.Decimal("SELECT valor_pago FROM contas_receber WHERE id = @id", ("@id", conta)));
        Assert.Equal(0m, Dados.Decimal("SELECT COUNT(*) FROM movimentacoes WHERE id_caixa = @c", ("@c", caixa)));
    }

    [Fact]
    public void Rateio_de_pagamento_misto_continua_na_conta_seguinte_e_recusa_sobra()
    {
        int caixa = Dados.CaixaAberto(6104);
        int conta1 = ContaReceber(0, "AVULSO MISTO", 30m, "2030-01-01");
        int conta2 = ContaReceber(0, "AVULSO MISTO", 50m, "2030-01-02");
        // Debts of 30 and 50 are paid by two movements of 40, cash and Pix.
        var aplicacoes = new List<AplicacaoRecebimentoFiado>
        {
            new() { IdContaReceber = conta1, Valor = 30m },
            new() { IdContaReceber = conta2, Valor = 50m }
        };
        int mov1 = Dados.Inserir("INSERT INTO movimentacoes (tipo, valor, id_caixa) VALUES ('Recebimento Fiado', 40, @c)", ("@c", caixa));
        int mov2 = Dados.Inserir("INSERT INTO movimentacoes (tipo, valor, id_caixa) VALUES ('Recebimento Fiado Pix', 40, @c)", ("@c", caixa));

        var conexao = new Conexao();
        conexao.AbrirConexao();
        try
        {
            using var transacao = conexao.con.BeginTransaction();
            // indice and consumido carry the position between calls, so the first movement covers
            // 30 of the first debt and 10 of the second, and the second movement covers the
            // remaining 40.
            int indice = 0;
            decimal consumido = 0m;
            RecebimentoFiadoRateioService.Registrar(conexao.con, transacao, mov1, 40m, aplicacoes, ref indice, ref consumido);
            RecebimentoFiadoRateioService.Registrar(conexao.con, transacao, mov2, 40m, aplicacoes, ref indice, ref consumido);
            // All 80 is already applied, so an extra 0.5 has no debt to go to and throws.
            Assert.Throws<InvalidOperationException>(() =>
                RecebimentoFiadoRateioService.Registrar(conexao.con, transacao, mov2, 0.5m, aplicacoes, ref indice, ref consumido));
            transacao.Commit();
        }
        finally
        {
            conexao.FecharConexao();
        }

        Assert.Equal(30m, Dados.Decimal("SELECT valor FROM recebimentos_fiado_rateios WHERE id_movimentacao = @m AND id_conta_receber = @c", ("@m", mov1), ("@c", conta1)));
        Assert.Equal(10m, Dados.Decimal("SELECT valor FROM recebimentos_fiado_rateios WHERE id_movimentacao = @m AND id_conta_receber = @c", ("@m", mov1), ("@c", conta2)));
        Assert.Equal(40m, Dados.Decimal("SELECT valor FROM recebimentos_fiado_rateios WHERE id_movimentacao = @m AND id_conta_receber = @c", ("@m", mov2), ("@c", conta2)));
    }

    [Fact]
    public void Envio_do_fiado_por_WhatsApp_alterna_no_registro_de_configuracoes()
    {
        // Reading the current flag first lets the test work from either state and end by toggling
        // it back. AlternarEnvio returns the new value, stored as 1 or 0 in configuracoes row 1.
        bool inicial = FiadoWhatsAppConfigService.EnvioAtivo();

        Assert.Equal(!inicial, FiadoWhatsAppConfigService.AlternarEnvio());
        Assert.Equal(!inicial, FiadoWhatsAppConfigService.EnvioAtivo());
        Assert.Equal(inicial ? 0m : 1m, Dados.Decimal("SELECT enviar_fiado_whatsapp FROM configuracoes WHERE id = 1"));
        Assert.Equal(inicial, FiadoWhatsAppConfigService.AlternarEnvio());
    }
}
