/*
 * Records hold refund amounts per payment method, and Eletronico is true for every method except
 * DINHEIRO.
 */
namespace Pdv_2._0.Services
{
    public sealed record SaldoFormaEstorno(
        string Forma,
        string Descricao,
        decimal ValorOriginal,
        decimal ValorEstornado,
        decimal Disponivel)
    {
        public bool Eletronico => Forma != "DINHEIRO";
    }

    public sealed record ParcelaEstorno(string Forma, string Descricao, decimal Valor)
    {
        public bool Eletronico => Forma != "DINHEIRO";
    }
}
