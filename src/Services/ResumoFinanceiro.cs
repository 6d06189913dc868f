/*
 * Holds init-only amounts for one IdCaixa and derives totals from them, recomputed on every read.
 */
namespace Pdv_2._0.Services;

public sealed class ResumoFinanceiro
{
    public int IdCaixa { get; init; }
    public string Operador { get; init; } = string.Empty;
    public DateTime? DataAbertura { get; init; }
    public DateTime? DataFechamento { get; init; }
    public decimal VendasDinheiro { get; init; }
    public decimal VendasCartao { get; init; }
    public decimal VendasPix { get; init; }
    public decimal FiadoVendido { get; init; }
    public decimal FiadoRecebido { get; init; }
    public decimal FiadoRecebidoPix { get; init; }
    public decimal FiadoRecebidoCartao { get; init; }
    /// <summary>
    /// Counts whatever part of FiadoRecebido isn't Pix or card as cash, floored at zero: 100
    /// received with 30 Pix and 80 card gives 0, not -10.
    /// </summary>
    public decimal FiadoRecebidoDinheiro => Math.Max(0m, FiadoRecebido - FiadoRecebidoPix - FiadoRecebidoCartao);
    public decimal Suprimentos { get; init; }
    public decimal Sangrias { get; init; }
    public decimal FundoInicial { get; init; }
    public decimal TotalVendasAVista => VendasDinheiro + VendasCartao + VendasPix;
    public decimal TotalRecebidoVendas => TotalVendasAVista + FiadoRecebido;
    public decimal TotalVendido => TotalVendasAVista + FiadoVendido;
    /// <summary>
    /// Sums cash amounts only: card and Pix sales are left out, and only the cash share of
    /// FiadoRecebido is added.
    /// </summary>
    public decimal TotalGaveta => FundoInicial + VendasDinheiro + FiadoRecebidoDinheiro + Suprimentos - Sangrias;
}
