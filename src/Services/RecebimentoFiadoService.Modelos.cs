/*
 * Data shapes filled and returned by RecebimentoFiadoService: a per-customer outstanding balance,
 * one pending receivable row that can be ticked for payment, and the summary returned after a
 * payment is recorded.
 */
using System.ComponentModel;

namespace Pdv_2._0.Services
{
    public sealed class FiadoClienteResumo
    {
        public int IdCliente { get; init; }
        public string Cliente { get; init; } = string.Empty;
        public string Documento { get; init; } = string.Empty;
        public string Telefone { get; init; } = string.Empty;
        public decimal SaldoDevedor { get; init; }
        public DateTime? UltimaCompra { get; init; }
    }

    /// <summary>
    /// Only Selecionada raises PropertyChanged; every other property is init-only and fixed once
    /// the query fills it.
    /// </summary>
    public sealed class FiadoContaPendente : INotifyPropertyChanged
    {
        private bool selecionada;

        public int Id { get; init; }
        public int IdVenda { get; init; }
        public DateTime? DataCompra { get; init; }
        public string Descricao { get; init; } = string.Empty;
        public decimal ValorProdutos { get; init; }
        public decimal TaxaEntrega { get; init; }
        public decimal ValorOriginal { get; init; }
        public decimal ValorRecebido { get; init; }
        public decimal SaldoDevedor { get; init; }

        public bool Selecionada
        {
            get => selecionada;
            set
            {
                // Returning on an equal value keeps listeners from getting change events when
                // nothing changed.
                if (selecionada == value)
                    return;
                selecionada = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selecionada)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class RecebimentoFiadoResultado
    {
        public int IdCaixa { get; init; }
        public int ContasAfetadas { get; init; }
        public decimal ValorRecebido { get; init; }
        /// <summary>
        /// Holds the label derived from the payment form, for example "Recebimento Fiado Pix".
        /// </summary>
        public string TipoMovimentacao { get; init; } = string.Empty;
    }
}
