/*
 * Reverses paid bills with ContaPagarBaixaService.EstornarConta and checks where the money returns
 * for each way of paying. A bill paid from an open till gets a Suprimento linked to the original
 * Sangria. A bill paid by bank has its SAIDA marked ESTORNADO plus an ESTORNO entry, and its
 * resource-ledger rows linked. An employee payment is reversed in the employee ledger, reopening
 * its discounts and closed period. Each reversed bill goes back to PENDENTE with its links
 * cleared. An unpaid bill or a blank reason throws and writes nothing.
 */
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Financeiro;

[Collection("banco")]
public class ContaPagarBaixaTests
{
    /// <summary>
    /// Inserts a bill already in PAGO. origem fills both origem_recurso and local_pagamento, and
    /// caixa is null for bills paid outside a till.
    /// </summary>
    private static int ContaPaga(string descricao, decimal valor, object? caixa, string origem, string forma)
        => Dados.Inserir(@"INSERT INTO contas_pagar (descricao, valor, data_vencimento, status, data_pagamento, forma_pagamento, origem_recurso, local_pagamento, caixa_baixa_id, usuario_baixa)
                           VALUES (@d, @v, CURDATE(), 'PAGO', NOW(), @f, @o, @o, @c, 'TESTE')",
            ("@d", descricao), ("@v", valor), ("@f", forma), ("@o", origem), ("@c", caixa));

    /// <summary>
    /// Runs the reversal on its own connection, closed in finally, as GERENTE. Exceptions reach the
    /// caller, which the refusal test relies on.
    /// </summary>
    private static ContaPagarBaixaService.ResultadoEstorno Estornar(int conta, string motivo)
    {
        var conexao = new Conexao();
        conexao.AbrirConexao();
        try
        {
            return ContaPagarBaixaService.EstornarConta(conexao.con, conta, motivo, "GERENTE");
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    [Fact]
    public void Estorno_de_conta_paga_pelo_caixa_aberto_devolve_o_valor_ao_caixa_e_reabre_a_conta()
    {
        int caixa = Dados.CaixaAberto(6201);
        int conta = ContaPaga("ENERGIA", 120m, caixa, "CAIXA", "DINHEIRO");
        int sangria = Dados.Inserir("INSERT INTO movimentacoes (tipo, valor, motivo, id_caixa, descricao, origem, id_conta_pagar) VALUES ('Sangria', 120, 'CONTA', @c, 'Pagamento conta', 'CONTA_PAGAR', @conta)",
            ("@c", caixa), ("@conta", conta));

        // Expected: Valor 120, not an employee payment, and a new Suprimento of 120 whose
        // id_movimento_origem is the sangria id.
        var resultado = Estornar(conta, "pago em duplicidade");

        Assert.Equal(120m, resultado.Valor);
        Assert.False(resultado.PagamentoFuncionario);
        Assert.Equal(sangria, Convert.ToInt32(BancoFixture.Executar(
            "SELECT id_movimento_origem FROM movimentacoes WHERE id_caixa = @c AND tipo = 'Suprimento' AND origem = 'CONTA_PAGAR_ESTORNO' AND valor = 120 AND id_conta_pagar = @conta",
            ("@c", caixa), ("@conta", conta))));
        Assert.Equal("PENDENTE", Dados.Texto("SELECT status FROM contas_pagar WHERE id = @id", ("@id", conta)));
        // Dados.Texto turns NULL into an empty string, so this expects the till link cleared.
        Assert.Equal("", Dados.Texto("SELECT caixa_baixa_id FROM contas_pagar WHERE id = @id", ("@id", conta)));
        Assert.Equal("pago em duplicidade", Dados.Texto("SELECT motivo FROM contas_pagar_estornos WHERE conta_pagar_id = @id", ("@id", conta)));
    }

    [Fact]
    public void Estorno_de_conta_paga_por_conta_bancaria_devolve_o_saldo_da_conta()
    {
        int contaFinanceira;
        int conta = ContaPaga("FORNECEDOR", 300m, null, "BANCO", "PIX");
        var conexao = new Conexao();
        conexao.AbrirConexao();
        try
        {
            ContaFinanceiraService.GarantirEstrutura(conexao.con);
            contaFinanceira = Dados.Inserir("INSERT INTO contas_financeiras (nome, tipo, saldo_inicial) VALUES ('BANCO ESTORNO', 'BANCO', 1000)");
            using var transacao = conexao.con.BeginTransaction();
            // The 300 SAIDA on an account opened at 1000 leaves 700, checked before the reversal.
            ContaFinanceiraService.Registrar(conexao.con, transacao, contaFinanceira, "SAIDA", "CONTA_PAGAR", 300m, "FORNECEDOR", "PIX", null, null, contaPagarId: conta);
            transacao.Commit();
            Assert.Equal(700m, ContaFinanceiraService.ListarAtivas(conexao.con).Single(c => c.Id == contaFinanceira).Saldo);
        }
        finally
        {
            conexao.FecharConexao();
        }

        Estornar(conta, "boleto cancelado");

        Assert.Equal("ESTORNADO", Dados.Texto("SELECT status FROM movimentacoes_financeiras WHERE conta_pagar_id = @c AND tipo = 'SAIDA'", ("@c", conta)));
        Assert.Equal("ESTORNO", Dados.Texto("SELECT natureza FROM movimentacoes_financeiras WHERE conta_pagar_id = @c AND tipo = 'ENTRADA' AND movimento_origem_id IS NOT NULL", ("@c", conta)));
        // A new connection is opened because the first was closed before Estornar, and the
        // reversal should bring the balance back to 1000.
        var conexaoSaldo = new Conexao();
        conexaoSaldo.AbrirConexao();
        try
        {
            Assert.Equal(1000m, ContaFinanceiraService.ListarAtivas(conexaoSaldo.con).Single(c => c.Id == contaFinanceira).Saldo);
        }
        finally
        {
            conexaoSaldo.FecharConexao();
        }
        // Without a till the resource ledger gets the payment rebuilt and its reversal linked to it.
        int saida = Convert.ToInt32(BancoFixture.Executar("SELECT id FROM financeiro_movimentos_recursos WHERE conta_pagar_id = @c AND tipo = 'SAIDA'", ("@c", conta)));
        Assert.Equal(saida, Convert.ToInt32(BancoFixture.Executar("SELECT movimento_origem_id FROM financeiro_movimentos_recursos WHERE conta_pagar_id = @c AND tipo = 'ESTORNO'", ("@c", conta))));
    }

    [Fact]
    public void Estorno_de_pagamento_de_funcionario_reabre_descontos_e_competencia()
    {
        int funcionario = 6203;
        // A PAGO salary of 1500, a DESCONTADO vale tied to it by id_pagamento_baixa, and a FECHADA
        // period. The bill points to the payment through funcionario_pagamento_id.
        long pagamento = Dados.Inserir("INSERT INTO funcionario_financeiro (id_funcionario, tipo, descricao, valor, data_movimento, status) VALUES (@f, 'PAGAMENTO', 'SALARIO', 1500, CURDATE(), 'PAGO')", ("@f", funcionario));
        int desconto = Dados.Inserir("INSERT INTO funcionario_financeiro (id_funcionario, tipo, descricao, valor, data_movimento, status, id_pagamento_baixa) VALUES (@f, 'VALE', 'VALE', 100, CURDATE(), 'DESCONTADO', @p)", ("@f", funcionario), ("@p", pagamento));
        Dados.Inserir("INSERT INTO funcionario_competencia_fechada (id_funcionario, competencia, id_pagamento, status) VALUES (@f, 'TESTE-6203', @p, 'FECHADA')", ("@f", funcionario), ("@p", pagamento));
        int conta = ContaPaga("SALARIO FUNCIONARIO", 1500m, null, "BANCO", "PIX");
        BancoFixture.Executar("UPDATE contas_pagar SET funcionario_pagamento_id = @p WHERE id = @id", ("@p", pagamento), ("@id", conta));

        var resultado = Estornar(conta, "pagamento errado");

        // Expected: the payment becomes ESTORNADO with a 1500 ESTORNO row pointing to it, the vale
        // returns to ABERTO, the period to REABERTA, and the bill drops its payment link.
        Assert.True(resultado.PagamentoFuncionario);
        Assert.Equal("ESTORNADO", Dados.Texto("SELECT status FROM funcionario_financeiro WHERE id = @id", ("@id", pagamento)));
        Assert.Equal(1500m, Dados.Decimal("SELECT valor FROM funcionario_financeiro WHERE id_movimento_origem = @p AND tipo = 'ESTORNO'", ("@p", pagamento)));
        Assert.Equal("ABERTO", Dados.Texto("SELECT status FROM funcionario_financeiro WHERE id = @id", ("@id", desconto)));
        Assert.Equal("REABERTA", Dados.Texto("SELECT status FROM funcionario_competencia_fechada WHERE id_pagamento = @p", ("@p", pagamento)));
        Assert.Equal("PENDENTE", Dados.Texto("SELECT status FROM contas_pagar WHERE id = @id", ("@id", conta)));
        Assert.Equal("", Dados.Texto("SELECT funcionario_pagamento_id FROM contas_pagar WHERE id = @id", ("@id", conta)));
    }

    [Fact]
    public void Estorno_recusa_conta_nao_paga_e_motivo_vazio()
    {
        int aberta = Dados.Inserir("INSERT INTO contas_pagar (descricao, valor, status) VALUES ('ABERTA', 10, 'PENDENTE')");
        int paga = ContaPaga("PAGA", 10m, null, "BANCO", "PIX");

        // A PENDENTE bill and a whitespace-only reason both throw. Afterwards the paid bill is
        // still PAGO and no reason row exists for either bill.
        Assert.Throws<InvalidOperationException>(() => Estornar(aberta, "motivo"));
        Assert.Throws<InvalidOperationException>(() => Estornar(paga, "  "));

        Assert.Equal("PAGO", Dados.Texto("SELECT status FROM contas_pagar WHERE id = @id", ("@id", paga)));
        Assert.Equal(0m, Dados.Decimal("SELECT COUNT(*) FROM contas_pagar_estornos WHERE conta_pagar_id IN (@a, @b)", ("@a", aberta), ("@b", paga)));
    }
}
