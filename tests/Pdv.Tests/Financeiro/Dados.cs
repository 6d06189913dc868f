/*
 * Helpers over BancoFixture.Executar for the financial tests. Inserir appends SELECT
 * LAST_INSERT_ID() to return the new id. Decimal and Texto read a single value, turning null into
 * 0 or an empty string. CaixaAberto opens a till for a user with an optional opening float.
 */
namespace Pdv.Tests.Financeiro;

/// <summary>Inserts test rows through the fixture's connection and returns their ids.</summary>
internal static class Dados
{
    public static int Inserir(string sql, params (string nome, object? valor)[] parametros)
        => Convert.ToInt32(BancoFixture.Executar(sql + "; SELECT LAST_INSERT_ID();", parametros));

    public static decimal Decimal(string sql, params (string nome, object? valor)[] parametros)
        => Convert.ToDecimal(BancoFixture.Executar(sql, parametros) ?? 0m);

    public static string Texto(string sql, params (string nome, object? valor)[] parametros)
        => BancoFixture.Executar(sql, parametros)?.ToString() ?? string.Empty;

    public static int CaixaAberto(int idUsuario, decimal fundo = 0m)
        => Inserir("INSERT INTO caixa (usuario_id, operador, status, valor_inicial, data_abertura) VALUES (@u, 'TESTE', 'Aberto', @f, NOW())",
            ("@u", idUsuario), ("@f", fundo));
}
