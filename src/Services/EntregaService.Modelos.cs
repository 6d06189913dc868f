/*
 * Plain data carriers for the delivery workflow: input for registering a delivery, pending
 * deliveries of a till, a finished sale prepared for delivery, courier contacts, full delivery
 * rows, history rows and the data shown before a cancellation. Their computed properties call
 * EntregaService for status labels and elapsed time, so those texts follow that service's rules.
 */
using System;
using Pdv_2._0.Services;

namespace Pdv_2._0.Services;

/// <summary>
/// Input to EntregaService.Registrar. IdCliente must be positive. A null or non-positive
/// IdCaixaOrigem is stored as NULL, and blank telephone, payment and item summary are stored as
/// NULL.
/// </summary>
public sealed class EntregaNova
{
    public long? IdVenda { get; init; }
    public int? IdCaixaOrigem { get; init; }
    public int? IdCliente { get; init; }
    public bool CobrarNaEntrega { get; init; }
    public decimal? TrocoPara { get; init; }
    public decimal Taxa { get; init; }
    public decimal Total { get; init; }
    public string Cliente { get; init; } = string.Empty;
    public string Telefone { get; init; } = string.Empty;
    public string Endereco { get; init; } = string.Empty;
    public string Pagamento { get; init; } = string.Empty;
    public string ItensResumo { get; init; } = string.Empty;
}

/// <summary>
/// One row from ListarPendentesDoCaixa: a delivery of a till that is neither ENTREGUE nor
/// CANCELADO.
/// </summary>
public sealed class EntregaPendenteCaixa
{
    public long Id { get; init; }
    public long? IdVenda { get; init; }
    public string Cliente { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public string Status { get; init; } = string.Empty;
    public bool CobrarNaEntrega { get; init; }

    /// <summary>
    /// An unknown status code is shown as it is.
    /// </summary>
    public string StatusDescricao => EntregaService.ObterDescricaoStatus(Status);
}

/// <summary>
/// Result of ObterVendaFinalizadaParaEntrega. When EntregaExistenteId is set, only VendaId and that
/// id are filled and the other properties keep their defaults.
/// </summary>
public sealed class VendaFinalizadaParaEntrega
{
    public long VendaId { get; init; }
    public int ClienteId { get; init; }
    public string Cliente { get; init; } = string.Empty;
    public string Telefone { get; init; } = string.Empty;
    public string Endereco { get; init; } = string.Empty;
    public decimal Total { get; init; }
    public string Pagamento { get; init; } = string.Empty;
    public string ItensResumo { get; init; } = string.Empty;
    public long? EntregaExistenteId { get; init; }
}

public sealed class EntregadorContato
{
    public string Nome { get; init; } = string.Empty;
    public string WhatsApp { get; init; } = string.Empty;

    /// <summary>
    /// Returning the name lets list controls show couriers directly.
    /// </summary>
    public override string ToString()
    {
        return Nome;
    }
}

public sealed class EntregaItem
{
    public long Id { get; init; }
    public long? IdVenda { get; init; }
    public int? IdCliente { get; init; }
    public string Cliente { get; init; } = string.Empty;
    public string Telefone { get; init; } = string.Empty;
    public string Endereco { get; init; } = string.Empty;
    public string Pagamento { get; init; } = string.Empty;
    public string ItensResumo { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the AguardandoSeparacao code.
    /// </summary>
    public string Status { get; init; } = "AGUARDANDO_SEPARACAO";
    public string Entregador { get; init; } = string.Empty;
    public string Observacao { get; init; } = string.Empty;
    public string MotivoNaoEntrega { get; init; } = string.Empty;
    public string RecebedorNome { get; init; } = string.Empty;
    public string RecebedorDocumento { get; init; } = string.Empty;
    public string EntregaConfirmadaPor { get; init; } = string.Empty;
    public bool CobrarNaEntrega { get; init; }
    public decimal? TrocoPara { get; init; }
    public string FormaRecebimento { get; init; } = string.Empty;
    public string RecebidoPor { get; init; } = string.Empty;
    public decimal Taxa { get; init; }
    public decimal Total { get; init; }
    public decimal ValorRecebido { get; init; }
    public DateTime CriadoEm { get; init; }
    public DateTime AtualizadoEm { get; init; }
    public DateTime? SaiuEm { get; init; }
    public DateTime? EntregueEm { get; init; }
    public DateTime? RecebidoEm { get; init; }
    public string CriadoPor { get; init; } = string.Empty;
    public string StatusDescricao =>
        EntregaService.ObterDescricaoStatus(Status);

    /// <summary>
    /// Measured from creation to delivery, or to the current time while not yet delivered, so the
    /// text keeps growing on each read until then. Created 90 minutes ago and not delivered gives
    /// "1h 30min".
    /// </summary>
    public string TempoAguardando =>
        EntregaService.FormatarTempo(
            CriadoEm,
            EntregueEm ?? DateTime.Now);
}

public sealed class EntregaHistoricoItem
{
    public string StatusAnterior { get; init; } = string.Empty;
    public string StatusNovo { get; init; } = string.Empty;
    public string StatusDescricao =>
        EntregaService.ObterDescricaoStatus(StatusNovo);
    public string Usuario { get; init; } = string.Empty;
    public string Entregador { get; init; } = string.Empty;
    public string RecebedorNome { get; init; } = string.Empty;
    public string RecebedorDocumento { get; init; } = string.Empty;
    /// <summary>
    /// Prefers the recipient, adding the document only when present, as in "Recebido por: X · Doc.:
    /// Y". With no recipient it falls back to "Entregador: Z", and to an empty string when neither
    /// is set.
    /// </summary>
    public string Comprovacao
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(RecebedorNome))
            {
                return $"Recebido por: {RecebedorNome}"
                    + (string.IsNullOrWhiteSpace(RecebedorDocumento)
                        ? string.Empty
                        : $" · Doc.: {RecebedorDocumento}");
            }

            return string.IsNullOrWhiteSpace(Entregador)
                ? string.Empty
                : $"Entregador: {Entregador}";
        }
    }
    public string Observacao { get; init; } = string.Empty;
    public DateTime CriadoEm { get; init; }
}

/// <summary>
/// Filled by ObterInfoCancelamento. An empty Impedimento means no blocking condition was found.
/// VendaId stays 0 when the delivery has no sale.
/// </summary>
public sealed class EntregaCancelamentoInfo
{
    public long EntregaId { get; init; }
    public int VendaId { get; init; }
    public bool CobrarNaEntrega { get; init; }
    public bool PossuiEstornoEletronico { get; init; }
    public DateTime DataVenda { get; init; }
    public bool VendaJaCancelada { get; init; }
    public string ResumoFinanceiro { get; init; } = string.Empty;
    public string ChaveNfce { get; init; } = string.Empty;
    public string ProtocoloNfce { get; init; } = string.Empty;
    public string Impedimento { get; init; } = string.Empty;
}
