/*
 * Checks the bootstrap that BancoFixture already ran on an empty server, and that running it again
 * changes nothing. It then checks two repair steps: a migration that re-adds a dropped payroll
 * column, and the legacy text repair that fixes only UTF-8 read as Latin-1. Estrutura reduces the
 * schema and seed state to one string, which is compared before and after the second run.
 */
using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

namespace Pdv.Tests.Core;

/// <summary>The bootstrap on an empty server (done by BancoFixture) and its repeat.</summary>
[Collection("banco")]
public class BancoInicialTests
{
    private static readonly string[] TabelasBase =
    {
        "usuarios", "config_fiscal", "configuracoes", "caixa", "vendas", "itens_venda", "produtos", "cliente",
        "fornecedores", "funcionarios", "cargos", "categorias", "cest", "tab_cest", "cfop", "ncms", "contas_pagar",
        "contas_receber", "movimentacoes", "logs_sistema", "notas_entrada", "sugestoes_fiscais"
    };

    /// <summary>
    /// Joins three parts with '#'. The first is every pdv column as
    /// table.column:type:nullable:default, in name order, with '-' when there is no default. The
    /// second is the applied migration keys in order, and the third is the row counts as
    /// configuracoes/cargos. A rerun that adds a column, records a migration again or seeds another
    /// row changes the string.
    /// </summary>
    private static string Estrutura()
    {
        using var conexao = new MySqlConnection(BancoFixture.Root + "database=pdv;");
        conexao.Open();
        using var cmd = new MySqlCommand(@"
SELECT GROUP_CONCAT(CONCAT(TABLE_NAME, '.', COLUMN_NAME, ':', COLUMN_TYPE, ':', IS_NULLABLE, ':', IFNULL(COLUMN_DEFAULT, '-'))
                    ORDER BY TABLE_NAME, COLUMN_NAME SEPARATOR '|')
FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = 'pdv'", conexao);
        // Runs before cmd is executed because GROUP_CONCAT cuts its result at
        // group_concat_max_len, 1024 bytes by default. Without this the column list would be
        // truncated, and two differing schemas could compare equal.
        using var grupo = new MySqlCommand("SET SESSION group_concat_max_len = 16777216", conexao);
        grupo.ExecuteNonQuery();
        string colunas = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
        using var chaves = new MySqlCommand("SELECT GROUP_CONCAT(chave ORDER BY chave) FROM sistema_migracoes", conexao);
        using var semente = new MySqlCommand("SELECT CONCAT((SELECT COUNT(*) FROM configuracoes), '/', (SELECT COUNT(*) FROM cargos))", conexao);
        return colunas + "#" + chaves.ExecuteScalar() + "#" + semente.ExecuteScalar();
    }

    [Fact]
    public void Bootstrap_CriaAsTabelasDoPrograma_EUmaSegundaExecucaoNaoMudaNada()
    {
        // The base tables plus five others must each exist exactly once in the database the
        // program's connection uses.
        foreach (string tabela in TabelasBase.Concat(new[] { "sistema_migracoes", "usuarios_permissoes", "entregas", "estoque_movimentos", "nfce_numeracao" }))
            Assert.Equal(1L, Convert.ToInt64(BancoFixture.Executar(
                "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t", ("@t", tabela))));
        // Columns the migrations add to the base tables are there too.
        Assert.Equal(1L, Convert.ToInt64(BancoFixture.Executar(
            "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'vendas' AND COLUMN_NAME = 'tipo_pix'")));
        // The seeded settings row with id 1 must be present after the first run.
        Assert.Equal(1L, Convert.ToInt64(BancoFixture.Executar("SELECT COUNT(*) FROM configuracoes WHERE id = 1")));

        string antes = Estrutura();
        PrimeiroAcessoService.GarantirBancoInicial();
        Assert.Equal(antes, Estrutura());
    }

    [Fact]
    public void EstruturaFuncionarios_EmBaseAntigaSemColunaDeBaixa_AcrescentaAColuna()
    {
        using var conexao = new MySqlConnection(BancoFixture.Root + "database=pdv;");
        conexao.Open();
        // A payroll table from before the settlement link was added.
        using (var cmd = new MySqlCommand("ALTER TABLE funcionario_financeiro DROP COLUMN id_pagamento_baixa", conexao))
            cmd.ExecuteNonQuery();

        // Called on its own with the open connection, as for an older database that lacks the
        // column.
        DatabaseMigrationService.GarantirEstruturaFuncionarios(conexao);

        Assert.Equal(1L, Convert.ToInt64(BancoFixture.Executar(
            "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'funcionario_financeiro' AND COLUMN_NAME = 'id_pagamento_baixa'")));
    }

    [Fact]
    public void ReparoDeCodificacao_CorrigeSoTextoReversivel_EGuardaOOriginal()
    {
        // The name is UTF-8 text read as Latin-1 (é became Ã©), which the repair can turn back. In
        // the city, Ã is followed by a plain O, which is no valid UTF-8 sequence, so it must stay
        // as written.
        int id = Convert.ToInt32(BancoFixture.Executar(
            "INSERT INTO cliente (nome, cidade) VALUES (@n, @c); SELECT LAST_INSERT_ID();",
            ("@n", "JosÃ© da ConceiÃ§Ã£o"), ("@c", "SÃO PAULO")));

        var conexao = new Conexao();
        conexao.AbrirConexao();
        try { CodificacaoDadosService.CorrigirDadosLegados(conexao.con); }
        finally { conexao.FecharConexao(); }

        Assert.Equal("José da Conceição", BancoFixture.Executar("SELECT nome FROM cliente WHERE id = @id", ("@id", id)));
        // Real text with an indicator letter that does not decode stays as it was.
        Assert.Equal("SÃO PAULO", BancoFixture.Executar("SELECT cidade FROM cliente WHERE id = @id", ("@id", id)));
        // The text from before the repair is kept in codificacao_dados_backup, keyed by table,
        // column and row id.
        Assert.Equal("JosÃ© da ConceiÃ§Ã£o", BancoFixture.Executar(
            "SELECT valor_original FROM codificacao_dados_backup WHERE tabela = 'cliente' AND coluna = 'nome' AND registro_id = @id", ("@id", id)));
    }
}
