/*
 * Exercises the program's Conexao class against the test server. It covers closing before opening,
 * reopening after the inner connection was disposed, and secondary connections kept apart from the
 * main one. It also feeds real connection errors to the rule for falling back to root, and checks
 * that the fallback happens when the pdv_app password no longer matches.
 */
using System.Data;
using MySqlConnector;
using Pdv_2._0;
using Xunit;

namespace Pdv.Tests.Core;

[Collection("banco")]
public class ConexaoTests
{
    [Fact]
    public async Task Conexao_AbreFechaReabreAposDispose_ESecundariasSaoIndependentes()
    {
        var conexao = new Conexao();
        conexao.FecharConexao(); // never opened: no error
        conexao.AbrirConexao();
        Assert.Equal(ConnectionState.Open, conexao.con.State);
        conexao.FecharConexao();
        Assert.Equal(ConnectionState.Closed, conexao.con.State);
        conexao.con.Dispose();
        // Opening again after Dispose must still give an open connection.
        conexao.AbrirConexao();
        Assert.Equal(ConnectionState.Open, conexao.con.State);

        using var secundaria = conexao.CriarConexaoSecundaria();
        Assert.Equal(ConnectionState.Closed, secundaria.State);
        await using var aberta = await conexao.AbrirConexaoSecundariaAsync();
        Assert.Equal(ConnectionState.Open, aberta.State);
        Assert.NotSame(conexao.con, aberta);
        conexao.FecharConexao();
    }

    private static MySqlException ErroAoAbrir(string stringConexao)
    {
        // The five-second timeout keeps the unreachable-port case below from waiting for the
        // default.
        using var conexao = new MySqlConnection(stringConexao + "Connection Timeout=5;");
        return Assert.Throws<MySqlException>(() => conexao.Open());
    }

    [Fact]
    public void FallbackRoot_SoParaAcessoNegadoOuBancoInexistente_ENaoParaServidorInalcancavel()
    {
        string servidor = Conexao.ObterServidor();
        // A wrong password (access denied) and a missing database both allow the root retry. Port
        // 1, where nothing listens, does not.
        Assert.True(Conexao.DeveTentarFallbackRoot(ErroAoAbrir($"server={servidor};port=3306;user id=pdv_app;password=errada;")));
        Assert.True(Conexao.DeveTentarFallbackRoot(ErroAoAbrir($"server={servidor};port=3306;user id=root;password=root;database=banco_que_nao_existe;")));
        Assert.False(Conexao.DeveTentarFallbackRoot(ErroAoAbrir($"server={servidor};port=1;user id=root;password=root;")));
    }

    [Fact]
    public void AplicacaoRecusada_ConexaoEntraComoRoot()
    {
        using var root = new MySqlConnection(BancoFixture.Root);
        root.Open();
        void Senha(string senha)
        {
            // Both account entries are changed, as the login may match either host.
            foreach (string host in new[] { "localhost", "%" })
                using (var cmd = new MySqlCommand($"ALTER USER 'pdv_app'@'{host}' IDENTIFIED BY '{senha}'", root))
                    cmd.ExecuteNonQuery();
            // Pooled sessions were authenticated with the old password.
            MySqlConnection.ClearAllPools();
        }

        Senha("outra_senha_de_teste");
        try
        {
            var conexao = new Conexao();
            conexao.AbrirConexao();
            using var cmd = new MySqlCommand("SELECT CURRENT_USER()", conexao.con);
            Assert.StartsWith("root@", Convert.ToString(cmd.ExecuteScalar()));
            conexao.FecharConexao();
        }
        finally
        {
            // Puts back the program's password, in finally, so later tests in the collection still
            // connect as pdv_app.
            Senha(Conexao.SenhaAplicacao);
        }
    }
}
