/*
 * Checks financial-account balances and transfers from a till, each test on one connection after
 * GarantirEstrutura. The balance is the opening amount plus entries minus exits. A reversal is a
 * compensating ENTRADA linked by movimentoOrigemId, with the original then set to ESTORNADO. A
 * transfer from a till has no origin account, keeps the till id and credits the bank with an
 * ENTRADA. Zero amounts throw, and rolling back leaves nothing behind.
 */
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Financeiro;

/// <summary>
/// xUnit runs the tests of one collection one at a time, which these classes need because they
/// share one database.
/// </summary>
[Collection("banco")]
public class ContaFinanceiraTests
{
    [Fact]
    public void Saldo_soma_lancamentos_estorno_volta_ao_saldo_anterior_e_transferencia_do_caixa_credita_o_destino()
    {
        var conexao = new Conexao();
        conexao.AbrirConexao();
        try
        {
            ContaFinanceiraService.GarantirEstrutura(conexao.con);
            int banco = Dados.Inserir("INSERT INTO contas_financeiras (nome, tipo, saldo_inicial) VALUES ('BANCO SALDO', 'BANCO', 100)");
            // The inactive account (ativa = 0) is there to prove that ListarAtivas leaves it out.
            int inativa = Dados.Inserir("INSERT INTO contas_financeiras (nome, tipo, saldo_inicial, ativa) VALUES ('COFRE INATIVO', 'COFRE', 50, 0)");
            int caixa = Dados.CaixaAberto(6301);

            long transferencia;
            // Every entry and the status update run in one transaction that is committed once.
            using (var transacao = conexao.con.BeginTransaction())
            {
                ContaFinanceiraService.Registrar(conexao.con, transacao, banco, "ENTRADA", "AJUSTE_CREDITO", 50m, "AJUSTE", "PIX", null, null);
                ContaFinanceiraService.Registrar(conexao.con, transacao, banco, "SAIDA", "AJUSTE_DEBITO", 30m, "AJUSTE", "PIX", null, null);
                long estornada = ContaFinanceiraService.Registrar(conexao.con, transacao, banco, "SAIDA", "AJUSTE_DEBITO", 20m, "ERRADO", "PIX", null, null);
                // A reversal as FrmContasFinanceiras does it: compensating entry, original marked reversed.
                ContaFinanceiraService.Registrar(conexao.con, transacao, banco, "ENTRADA", "ESTORNO", 20m, "ESTORNO: ERRADO", "PIX", null, "", movimentoOrigemId: estornada);
                using (var cmd = new MySqlConnector.MySqlCommand("UPDATE movimentacoes_financeiras SET status = 'ESTORNADO' WHERE id = @id", conexao.con, transacao))
                {
                    cmd.Parameters.AddWithValue("@id", estornada);
                    cmd.ExecuteNonQuery();
                }
                // Returns the transfer id, used below to find the transfer row and its bank entry.
                transferencia = ContaFinanceiraService.TransferirDoCaixa(conexao.con, transacao, banco, 25m, "DINHEIRO", "DEPOSITO", caixa);
                transacao.Commit();
            }

            var contas = ContaFinanceiraService.ListarAtivas(conexao.con);
            // Worked balance: 100 opening + 50 − 30, the 20 debit and its 20 reversal net to zero,
            // then + 25 from the till, giving 145.
            Assert.Equal(145m, contas.Single(c => c.Id == banco).Saldo);
            Assert.DoesNotContain(contas, c => c.Id == inativa);
            Assert.Equal(caixa, Convert.ToInt32(BancoFixture.Executar("SELECT caixa_id FROM transferencias_financeiras WHERE id = @id AND conta_origem_id IS NULL AND conta_destino_id = @b", ("@id", transferencia), ("@b", banco))));
            Assert.Equal(25m, Dados.Decimal("SELECT valor FROM movimentacoes_financeiras WHERE transferencia_id = @id AND conta_financeira_id = @b AND tipo = 'ENTRADA'", ("@id", transferencia), ("@b", banco)));
        }
        finally
        {
            conexao.FecharConexao();
        }
    }

    [Fact]
    public void Registrar_recusa_valor_zero_e_transferencia_do_caixa_sem_valor_nao_fica_gravada()
    {
        var conexao = new Conexao();
        conexao.AbrirConexao();
        try
        {
            ContaFinanceiraService.GarantirEstrutura(conexao.con);
            int banco = Dados.Inserir("INSERT INTO contas_financeiras (nome, tipo, saldo_inicial) VALUES ('BANCO ZERO', 'BANCO', 10)");
            using (var transacao = conexao.con.BeginTransaction())
            {
                // Both calls must throw for a zero amount. The till id 1 is never reached because
                // the amount is refused.
                Assert.Throws<InvalidOperationException>(() =>
                    ContaFinanceiraService.Registrar(conexao.con, transacao, banco, "ENTRADA", "AJUSTE_CREDITO", 0m, "ZERO", null, null, null));
                Assert.Throws<InvalidOperationException>(() =>
                    ContaFinanceiraService.TransferirDoCaixa(conexao.con, transacao, banco, 0m, "DINHEIRO", "ZERO", 1));
                transacao.Rollback();
            }

            // After the rollback the bank has no transfer row and its balance stays at the opening
            // 10.
            Assert.Equal(0m, Dados.Decimal("SELECT COUNT(*) FROM transferencias_financeiras WHERE conta_destino_id = @b", ("@b", banco)));
            Assert.Equal(10m, ContaFinanceiraService.ListarAtivas(conexao.con).Single(c => c.Id == banco).Saldo);
        }
        finally
        {
            conexao.FecharConexao();
        }
    }
}
