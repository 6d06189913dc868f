using System;

namespace Pdv_2._0.Services
{
    /// <summary>
    /// Crédito de troca pendente entre telas.
    /// </summary>
    public sealed class CreditoTroca
    {
        /// <summary>ID do cupom de origem (o cupom que foi trocado).</summary>
        public int CupomOrigem { get; init; }

        /// <summary>Valor do crédito.</summary>
        public decimal Valor { get; init; }

        /// <summary>ID do cliente vinculado ao crédito (0 = sem cliente).</summary>
        public int IdCliente { get; init; }

        /// <summary>Nome do cliente (para exibição no label).</summary>
        public string NomeCliente { get; init; } = string.Empty;

        /// <summary>Produto-filho da troca, usado para etiquetar a finalização.</summary>
        public string ProdutoOrigem { get; init; } = string.Empty;

        /// <summary>Indica se o credito deve ser guardado para o cliente em vez de devolvido agora.</summary>
        public bool CreditoGuardadoCliente { get; init; }

        /// <summary>Data de criação.</summary>
        public DateTime CriadoEm { get; init; } = DateTime.Now;
    }

    /// <summary>
    /// Holds one pending exchange credit process-wide between screens. A second Definir overwrites
    /// the first without warning, and nothing here locks, so use it from the UI thread only.
    /// </summary>
    public static class CreditoTrocaService
    {
        /// <summary>
        /// Null means no credit pending; the finalization must call Limpar after consuming it or
        /// the credit is applied again on the next sale.
        /// </summary>
        private static CreditoTroca? creditoPendente;

        /// <summary>Armazena o crédito para consumo na próxima finalização.</summary>
        public static void Definir(CreditoTroca credito) => creditoPendente = credito;

        /// <summary>Retorna o crédito pendente ou null.</summary>
        public static CreditoTroca? ObterPendente() => creditoPendente;

        /// <summary>Remove o crédito após consumo ou descarte.</summary>
        public static void Limpar() => creditoPendente = null;
    }
}
