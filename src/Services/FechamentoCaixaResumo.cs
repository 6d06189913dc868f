/*
 * Gathers one cash register shift's closing figures: opening data, raw totals by payment method
 * and the nullable counted and registered amounts. Most raw values are init-only. A few can be set
 * after construction, such as status, the closing values and the nullable override totals.
 * Expression-bodied properties derive everything else on every read, chaining net per-method
 * totals into receipt totals, the expected drawer amount and the amount collected. Nothing is
 * cached, so changing a settable input changes every dependent result.
 */
using System;

namespace Pdv_2._0.Services
{
    public sealed class FechamentoCaixaResumo
    {
        public int IdCaixa { get; init; }
        public DateTime DataAbertura { get; init; }
        public DateTime? DataFechamento { get; set; }
        public string Operador { get; init; } = string.Empty;
        public string Status { get; set; } = string.Empty;

        public decimal FundoInicial { get; init; }
        public decimal? ValorFinalRegistrado { get; set; }
        public decimal? ValorConferido { get; set; }
        public decimal? DivergenciaCaixa { get; set; }
        public string ObservacaoDivergencia { get; set; } = string.Empty;

        public decimal VendasDinheiro { get; set; }
        public decimal VendasCartao { get; set; }
        public decimal VendasCartaoCredito { get; set; }
        public decimal VendasCartaoDebito { get; set; }
        public decimal VendasPix { get; set; }
        public decimal VendasPixMaquininha { get; init; }
        public decimal VendasPixTelefone { get; init; }
        public decimal VendasPixSistemaMl { get; init; }
        public decimal VendasAVistaBruta { get; init; }
        public decimal? VendasAVistaDoTurno { get; init; }
        public decimal EstornosDinheiroCancelamento { get; init; }
        public decimal VendasFiadoLancadas { get; init; }
        public decimal FiadoTotalRecebido { get; init; }
        public decimal FiadoPix { get; init; }
        public decimal FiadoCartao { get; init; }
        public decimal FiadoCartaoCredito { get; init; }
        public decimal FiadoCartaoDebito { get; init; }
        public decimal TotalDescontos { get; init; }
        public decimal TotalAcrescimos { get; init; }
        public decimal DescontosAVista { get; init; }
        public decimal AcrescimosAVista { get; init; }
        public decimal CreditoClienteUsado { get; init; }
        public decimal DevolucoesAVista { get; init; }
        public decimal DevolucoesFiado { get; set; }
        public decimal EstornosCartaoCredito { get; init; }
        public decimal EstornosCartaoDebito { get; init; }
        public decimal EstornosCartaoGenerico { get; init; }
        public decimal EstornosPix { get; init; }
        public decimal EstornosPixCancelamento { get; init; }
        public decimal Suprimentos { get; init; }
        public decimal Sangrias { get; init; }
        public decimal? TotalVendidoTurnoCongelado { get; set; }
        public decimal? VendasFiadoLancadasLiquidasCongelado { get; set; }

        /// <summary>
        /// Treats whatever fiado receipts were not paid by pix or card as cash, clamped at zero.
        /// For example, 100 received with 30 pix and 50 card gives 20.
        /// </summary>
        public decimal FiadoEmDinheiro => Math.Max(0m, FiadoTotalRecebido - FiadoPix - FiadoCartao);
        /// <summary>
        /// The comparison ignores case, so "fechado" also counts as closed.
        /// </summary>
        public bool EstaFechado => string.Equals(Status, "Fechado", StringComparison.OrdinalIgnoreCase);
        public decimal TotalDevolucoesTrocas => DevolucoesAVista + DevolucoesFiado;
        public decimal TotalVendasAVistaBrutoRecebido => VendasDinheiro + VendasCartao + VendasPix;
        /// <summary>
        /// Uses the shift value when it is present and otherwise the cash plus card plus pix sum.
        /// Cash-sale refunds are subtracted in both cases.
        /// </summary>
        public decimal TotalVendasAVista => (VendasAVistaDoTurno ?? TotalVendasAVistaBrutoRecebido) - DevolucoesAVista;
        /// <summary>
        /// A non-null override value is returned as is, so later changes to DevolucoesFiado do not
        /// affect it.
        /// </summary>
        public decimal VendasFiadoLancadasLiquidas => VendasFiadoLancadasLiquidasCongelado ?? Math.Max(0m, VendasFiadoLancadas - DevolucoesFiado);
        /// <summary>
        /// A non-null override wins over the computed sum of cash sales and net fiado sales.
        /// </summary>
        public decimal TotalVendidoTurno => TotalVendidoTurnoCongelado ?? TotalVendasAVista + VendasFiadoLancadasLiquidas;
        public decimal DinheiroFinal => VendasDinheiro + FiadoEmDinheiro;
        public decimal TotalEstornosCartao => EstornosCartaoCredito + EstornosCartaoDebito + EstornosCartaoGenerico;
        public decimal TotalEstornosEletronicos => TotalEstornosCartao + EstornosPix;
        /// <summary>
        /// Refunds not covered by card or pix reversals are assumed to be paid in cash. For
        /// example, 80 in refunds with 50 reversed electronically gives 30.
        /// </summary>
        public decimal DevolucoesDinheiro => Math.Max(0m, DevolucoesAVista - TotalEstornosEletronicos);
        public decimal DinheiroRecebidoLiquido => DinheiroFinal - DevolucoesDinheiro;
        public decimal VendasCartaoLiquidas => VendasCartao - TotalEstornosCartao;
        public decimal VendasPixLiquidas => VendasPix - EstornosPix;
        public decimal TotalEstornosPixRegistrados => EstornosPix + EstornosPixCancelamento;
        public decimal CartaoFinal => VendasCartaoLiquidas + FiadoCartao;
        public decimal CartaoCreditoFinal => VendasCartaoCredito + FiadoCartaoCredito - EstornosCartaoCredito;
        public decimal CartaoDebitoFinal => VendasCartaoDebito + FiadoCartaoDebito - EstornosCartaoDebito;
        /// <summary>
        /// Card sales that are neither credit nor debit are clamped at zero separately for sales
        /// and fiado before generic reversals are subtracted. Only the two parts are clamped, so
        /// the result can be negative.
        /// </summary>
        public decimal CartaoOutrosFinal => Math.Max(0m, VendasCartao - VendasCartaoCredito - VendasCartaoDebito) +
                                            Math.Max(0m, FiadoCartao - FiadoCartaoCredito - FiadoCartaoDebito) -
                                            EstornosCartaoGenerico;
        public decimal VendasPixOutros => Math.Max(0m, VendasPix - VendasPixMaquininha - VendasPixTelefone - VendasPixSistemaMl);
        public decimal PixFinal => VendasPixLiquidas + FiadoPix;
        public decimal TotalEletronicoLiquido => CartaoFinal + PixFinal;
        public decimal TotalRecebidoPorForma => DinheiroRecebidoLiquido + TotalEletronicoLiquido;
        public decimal FaturamentoLiquido => TotalVendidoTurno;
        public decimal FaturamentoBruto => VendasAVistaBruta - DevolucoesAVista;
        /// <summary>
        /// Counts fiado receipts as received money, unlike TotalVendidoTurno, which counts fiado
        /// when it is charged.
        /// </summary>
        public decimal TotalEntradasRecebidas => TotalVendasAVistaBrutoRecebido + FiadoTotalRecebido - DevolucoesAVista;
        public decimal TotalGeralRecebido => TotalEntradasRecebidas;
        /// <summary>
        /// Adds the opening fund, cash sales, cash fiado receipts and supplies, then subtracts
        /// withdrawals.
        /// </summary>
        public decimal TotalGavetaFinal => FundoInicial + DinheiroFinal + Suprimentos - Sangrias;
        public decimal BaseRecolhimento => ValorConferido ?? TotalGavetaFinal;
        /// <summary>
        /// Stays null until a final value is registered. The counted amount takes precedence over
        /// the computed drawer total, so 500 counted with 100 registered gives 400.
        /// </summary>
        public decimal? ValorRecolhido => ValorFinalRegistrado is null ? null : BaseRecolhimento - ValorFinalRegistrado.Value;
    }
}
