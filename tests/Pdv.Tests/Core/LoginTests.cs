/*
 * Tests password checks, manager approval by level, permission defaults and saved selections, and
 * the one-terminal session lock, all against the shared test database. CriarUsuario rebuilds a
 * user by login so reruns start clean. ComConexao gives each service call its own opened and
 * closed connection. The permission test writes the static Sessao, so it clears it in finally;
 * other tests of the collection share that state.
 */
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Core;

/// <summary>Passwords, permissions and sessions as the login and the manager check use them.</summary>
[Collection("banco")]
public class LoginTests
{
    /// <summary>
    /// Deleting the login first keeps it unique across reruns. The caller picks the password path
    /// by passing senhaLegada, whose default is empty, or senhaHash, whose default is null.
    /// LAST_INSERT_ID runs in the same command as the insert, so it reads the id on that same
    /// connection.
    /// </summary>
    private static int CriarUsuario(string login, int nivel, string senhaLegada = "", string? senhaHash = null)
    {
        BancoFixture.Executar("DELETE FROM usuarios WHERE usuario = @u", ("@u", login));
        return Convert.ToInt32(BancoFixture.Executar(@"
INSERT INTO usuarios (nome, usuario, senha, senha_hash, nivel) VALUES (@n, @u, @s, @h, @nivel);
SELECT LAST_INSERT_ID();", ("@n", "Teste " + login), ("@u", login), ("@s", senhaLegada), ("@h", senhaHash), ("@nivel", nivel)));
    }

    /// <summary>
    /// The connection is closed in finally even when acao or an assertion throws. Calls that return
    /// nothing are wrapped in lambdas that return 0 so they fit Func.
    /// </summary>
    private static T ComConexao<T>(Func<MySqlConnection, T> acao)
    {
        var conexao = new Conexao();
        conexao.AbrirConexao();
        try { return acao(conexao.con); }
        finally { conexao.FecharConexao(); }
    }

    [Fact]
    public void Senha_HashConfere_LegadaSoQuandoPreenchida()
    {
        // Two hashes of the same password differ, so a hash is checked through VerificarSenha
        // rather than compared as text.
        string hash = UsuarioSenhaService.CriarHash("segredo1");
        Assert.True(UsuarioSenhaService.HashValido(hash));
        Assert.True(UsuarioSenhaService.VerificarSenha("segredo1", hash, string.Empty));
        Assert.False(UsuarioSenhaService.VerificarSenha("segredo2", hash, string.Empty));
        Assert.NotEqual(hash, UsuarioSenhaService.CriarHash("segredo1"));

        // With an empty hash, the third argument (the legacy password) is compared
        // case-sensitively. An empty legacy password matches nothing, not even empty input.
        Assert.True(UsuarioSenhaService.VerificarSenha("antiga", string.Empty, "antiga"));
        Assert.False(UsuarioSenhaService.VerificarSenha("Antiga", string.Empty, "antiga"));
        Assert.False(UsuarioSenhaService.VerificarSenha(string.Empty, string.Empty, string.Empty));
        // A value shaped like a hash but not made by CriarHash must fail, not match.
        Assert.False(UsuarioSenhaService.VerificarSenha("x", "PBKDF2$abc$sal$hash", string.Empty));
    }

    [Fact]
    public void SenhaGerente_ExigeNivel_EMigraSenhaLegadaParaHash()
    {
        // This user sits at level 2 with only a legacy password: a check that asks for level 3
        // fails, and one that asks for 2 passes and reports the level and name.
        int id = CriarUsuario("gerente_legado", 2, senhaLegada: "4321");

        Assert.False(ComConexao(c => UsuarioSenhaService.ValidarSenhaNivel(c, "4321", 3, out _, out _)));
        Assert.True(ComConexao(c => UsuarioSenhaService.ValidarSenhaNivel(c, "4321", 2, out int nivel, out string nome) && nivel == 2 && nome == "Teste gerente_legado"));

        // The successful check emptied the plain senha column and stored a hash that verifies the
        // same password.
        Assert.Equal(string.Empty, BancoFixture.Executar("SELECT senha FROM usuarios WHERE id = @id", ("@id", id)));
        string hash = Convert.ToString(BancoFixture.Executar("SELECT senha_hash FROM usuarios WHERE id = @id", ("@id", id)))!;
        Assert.True(UsuarioSenhaService.VerificarSenha("4321", hash, string.Empty));
        // After the migration the password still works, now through the hash.
        Assert.True(ComConexao(c => UsuarioSenhaService.ValidarSenhaNivel(c, "4321", 2, out _, out _)));
    }

    [Fact]
    public void Permissoes_PadraoPorNivel_AteSalvar_ESessaoSegueOBanco()
    {
        int id = CriarUsuario("operador_perm", 1, senhaHash: UsuarioSenhaService.CriarHash("1111"));
        try
        {
            // With nothing saved, level 1 defaults apply: the PDV but not the main panel. Only the
            // level 3 defaults include restaurar_backup.
            var padrao = ComConexao(c => PermissaoService.ObterPermissoesUsuario(c, id, 1));
            Assert.Contains("acessar_pdv", padrao);
            Assert.DoesNotContain("acessar_painel_principal", padrao);
            Assert.DoesNotContain("restaurar_backup", PermissaoService.CriarPadraoNivel(2));
            Assert.Contains("restaurar_backup", PermissaoService.CriarPadraoNivel(3));

            Sessao.IdUsuario = id;
            Sessao.NivelUsuario = 1;
            ComConexao(c => { PermissaoService.CarregarPermissoesSessao(c, id, 1); return 0; });
            // TemPermissao ignores case, so ACESSAR_PDV matches the stored acessar_pdv.
            Assert.True(Sessao.TemPermissao("ACESSAR_PDV"));
            Assert.False(Sessao.TemPermissao("backup"));

            // A saved selection replaces the level defaults, even an empty one.
            ComConexao(c => { PermissaoService.SalvarPermissoesUsuario(c, id, new[] { "backup", "chave_inexistente" }); return 0; });
            // The unknown key was dropped on save, and the reload makes the saved list replace the
            // defaults in the session.
            Assert.True(ComConexao(c => PermissaoService.AtualizarPermissoesSessao(c)));
            Assert.True(Sessao.TemPermissao("backup"));
            Assert.False(Sessao.TemPermissao("acessar_pdv"));
            Assert.Equal(0L, Convert.ToInt64(BancoFixture.Executar(
                "SELECT COUNT(*) FROM usuarios_permissoes WHERE id_usuario = @id AND permissao = 'chave_inexistente'", ("@id", id))));

            ComConexao(c => { PermissaoService.SalvarPermissoesUsuario(c, id, Array.Empty<string>()); return 0; });
            Assert.Empty(ComConexao(c => PermissaoService.ObterPermissoesUsuario(c, id, 1)));

            // Level 3 passes every check whatever is stored.
            Sessao.NivelUsuario = 3;
            Assert.True(Sessao.TemPermissao("restaurar_backup"));
        }
        finally
        {
            // Sessao is static, so it is reset even when an assertion fails.
            Sessao.LimparSessao();
        }
    }

    [Fact]
    public void Sessao_SegundoLoginDoMesmoUsuario_EmOutraMaquina_EBloqueadoAteOLogout()
    {
        int id = CriarUsuario("caixa_sessao", 1, senhaHash: UsuarioSenhaService.CriarHash("2222"));
        // The result is passed as avancado to every session call below, and the test requires it
        // to be true.
        bool avancado = ComConexao(c => ControleSessaoService.GarantirEstrutura(c));
        Assert.True(avancado);

        string tokenA = ControleSessaoService.GerarTokenSessao();
        Assert.True(ComConexao(c => ControleSessaoService.TentarRegistrarLogin(c, id, "CAIXA-A", tokenA, string.Empty, avancado)));

        var estado = ComConexao(c => ControleSessaoService.LerEstadoSessao(c, id, avancado));
        Assert.True(ControleSessaoService.ExisteSessaoConcorrente(estado, "CAIXA-B", string.Empty, avancado));
        // The terminal name is compared ignoring case and surrounding spaces, so "caixa-a " counts
        // as A itself and only B is a competitor.
        Assert.False(ControleSessaoService.ExisteSessaoConcorrente(estado, "caixa-a ", string.Empty, avancado));

        // A second terminal that read the row before A took it cannot take it over silently.
        Assert.False(ComConexao(c => ControleSessaoService.TentarRegistrarLogin(c, id, "CAIXA-B", ControleSessaoService.GerarTokenSessao(), string.Empty, avancado)));
        // Only A's terminal and token renew the heartbeat. After logout that same renewal fails
        // and B no longer sees a competing session.
        Assert.True(ComConexao(c => ControleSessaoService.RenovarHeartbeat(c, id, "CAIXA-A", tokenA, avancado)));

        ComConexao(c => { ControleSessaoService.RegistrarLogout(c, id, "CAIXA-A", tokenA, avancado); return 0; });
        estado = ComConexao(c => ControleSessaoService.LerEstadoSessao(c, id, avancado));
        Assert.False(ControleSessaoService.ExisteSessaoConcorrente(estado, "CAIXA-B", string.Empty, avancado));
        Assert.False(ComConexao(c => ControleSessaoService.RenovarHeartbeat(c, id, "CAIXA-A", tokenA, avancado)));
    }
}
