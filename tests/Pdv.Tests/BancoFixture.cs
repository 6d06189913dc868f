using MySqlConnector;
using Pdv_2._0;
using Pdv_2._0.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pdv.Tests;

/// <summary>
/// The database of the MariaDB that .ci/run starts: dropped once per run, then created by the
/// program's own bootstrap (PrimeiroAcessoService.GarantirBancoInicial), as at a first start.
/// </summary>
public sealed class BancoFixture
{
    public static readonly string Root = $"server={Conexao.ObterServidor()};port=3306;user id=root;password=root;Character Set=utf8mb4;";

    public BancoFixture()
    {
        using (var conexao = new MySqlConnection(Root))
        {
            conexao.Open();
            using var cmd = new MySqlCommand("DROP DATABASE IF EXISTS pdv", conexao);
            cmd.ExecuteNonQuery();
        }
        PrimeiroAcessoService.GarantirBancoInicial();
    }

    /// <summary>Runs a statement in the pdv database as the program's own connection would.</summary>
    public static object? Executar(string sql, params (string nome, object? valor)[] parametros)
    {
        var con = new Conexao();
        con.AbrirConexao();
        try
        {
            using var cmd = new MySqlCommand(sql, con.con);
            foreach (var (nome, valor) in parametros)
                cmd.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }
        finally
        {
            con.FecharConexao();
        }
    }
}

[CollectionDefinition("banco")]
public sealed class BancoCollection : ICollectionFixture<BancoFixture>
{
}
