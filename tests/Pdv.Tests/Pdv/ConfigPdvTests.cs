/*
 * Checks that discount limits per user level and card fees survive a write to the database and are
 * read back as the checkout uses them. The first test saves three level limits and reads each one
 * back. It then shows that a rejected save leaves the stored tuple as it was. The second test
 * drops the acquirer table and sets the fee columns of configuracoes, so that listing acquirers
 * yields a single default one whose fees come from those columns. Both tests run in the "banco"
 * collection and share one database.
 */
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Pdv;

/// <summary>Discount limits per user level (FrmConfigDesconto) and card fees per acquirer (FrmPagamentoCartao).</summary>
[Collection("banco")]
public class ConfigPdvTests
{
    [Fact]
    public void DescontoMaximoPorNivelEValidacaoAntesDeGravar()
    {
        DescontoConfigService.SalvarPercentuais(7m, 30m, 100m);
        Assert.Equal(7m, DescontoConfigService.ObterPercentualPermitido(1));
        Assert.Equal(30m, DescontoConfigService.ObterPercentualPermitido(2));
        Assert.Equal(100m, DescontoConfigService.ObterPercentualPermitido(3));
        // Level 9 is outside the three saved levels, so it gets 5 rather than any of the saved
        // values.
        Assert.Equal(5m, DescontoConfigService.ObterPercentualPermitido(9));

        // One value out of range: nothing is written.
        Assert.Throws<InvalidOperationException>(() => DescontoConfigService.SalvarPercentuais(10m, 101m, 100m));
        // The tuple comes back in level order 1, 2, 3, unchanged from the first save even though
        // 10 was valid.
        Assert.Equal((7m, 30m, 100m), DescontoConfigService.ObterPercentuais());
    }

    [Fact]
    public void OperadoraPadraoHerdaAsTaxasDaConfiguracaoETaxaPorParcela()
    {
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            // The structure call comes before the UPDATE that writes the fee columns of
            // configuracoes row 1.
            DescontoConfigService.GarantirEstrutura(con.con);
            new MySqlCommand("DROP TABLE IF EXISTS operadoras_cartao", con.con).ExecuteNonQuery();
            new MySqlCommand("UPDATE configuracoes SET taxa_debito=1.2, taxa_credito=3.1, taxa_credito_2x=4.0, taxa_credito_3x=5.5, taxa_credito_4x=NULL WHERE id=1", con.con).ExecuteNonQuery();

            var operadora = Assert.Single(OperadoraCartaoService.Listar(con.con));
            Assert.Equal("MAQUININHA PADRÃO", operadora.Nome);
            Assert.True(operadora.Padrao);
            // Debit ignores the installment count: 3 installments still give the debit fee of 1.2.
            Assert.Equal(1.2m, operadora.ObterTaxa(false, 3));
            Assert.Equal(5.5m, operadora.ObterTaxa(true, 3));
            // Credit in 3 installments uses taxa_credito_3x, 5.5. In 4 installments the column is
            // NULL, so the plain credit fee of 3.1 is used. The 7-installment case, with no column
            // set here, also falls back to 3.1.
            Assert.Equal(3.1m, operadora.ObterTaxa(true, 4));
            Assert.Equal(3.1m, operadora.ObterTaxa(true, 7));

            // Only the first, empty table takes the copy.
            new MySqlCommand("UPDATE configuracoes SET taxa_debito=9 WHERE id=1", con.con).ExecuteNonQuery();
            Assert.Equal(1.2m, Assert.Single(OperadoraCartaoService.Listar(con.con)).TaxaDebito);
        }
        finally
        {
            con.FecharConexao();
        }
    }
}
