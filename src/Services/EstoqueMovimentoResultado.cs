/*
 * Holds a stock movement's before and after quantities and their difference.
 */
namespace Pdv_2._0.Services;
public sealed class EstoqueMovimentoResultado{
 public decimal EstoqueAnterior{get;init;}
 public decimal EstoqueAtual{get;init;}
 public decimal Variacao{get;init;}
}
