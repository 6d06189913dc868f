/*
 * Holds the outcome of a lookup by access key as an immutable object whose properties are set only
 * at creation; two read-only properties are derived from the stored values.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using DFe.Classes.Entidades;
using DFe.Classes.Flags;
using DFe.Utils;
using Microsoft.Win32;

namespace Pdv_2._0.Services;

public sealed class ConsultaNfePorChaveResultado
{
    public string Chave { get; init; } = string.Empty;
    public int CodigoStatus { get; init; }
    public string Motivo { get; init; } = string.Empty;
    public string? CaminhoXml { get; init; }
    /// <summary>
    /// True only when CaminhoXml has non-whitespace text, so null, "" or "   " all give false.
    /// </summary>
    public bool XmlDisponivel => !string.IsNullOrWhiteSpace(CaminhoXml);
    public bool PossuiResumo { get; init; }
    public string EmpresaConsultada { get; init; } = string.Empty;
    public string CnpjConsultado { get; init; } = string.Empty;
    public bool AmbienteProducao { get; init; }
    /// <summary>
    /// Computed each time from AmbienteProducao and never stored separately.
    /// </summary>
    public string AmbienteDescricao => AmbienteProducao ? "Produção" : "Homologação";
    public string DestinatarioNome { get; init; } = string.Empty;
    public string DestinatarioDocumento { get; init; } = string.Empty;
}
