/*
 * Holds the data shapes for IBPT tax-burden rates: the rate record with its total and summary
 * texts, result counters for file imports and API updates, the product fields used for a lookup,
 * the API rate record, and an exception that carries an HTTP status. The lower-case Dto classes
 * mirror a JSON payload, with property names spelled exactly like its keys so default
 * System.Text.Json binding maps them without extra options.
 */
using MySqlConnector;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Pdv_2._0.Services;

internal sealed class IbptTributo
{
    public string Codigo { get; init; } = string.Empty;
    public string Descricao { get; init; } = string.Empty;
    public decimal AliquotaNacional { get; init; }
    public decimal AliquotaImportado { get; init; }
    public decimal AliquotaEstadual { get; init; }
    public decimal AliquotaMunicipal { get; init; }
    public DateTime? VigenciaInicio { get; init; }
    public DateTime? VigenciaFim { get; init; }
    public string Fonte { get; init; } = string.Empty;
    public string Versao { get; init; } = string.Empty;
    public string Chave { get; init; } = string.Empty;

    /// <summary>
    /// The import rate replaces the national federal rate only for an imported product with a
    /// positive import rate. For example, imported with Importado 17.5, Estadual 18 and Municipal 0
    /// gives 35.5; if Importado is 0, Nacional is used instead.
    /// </summary>
    public decimal ObterAliquotaTotal(bool produtoImportado)
    {
        var federal = produtoImportado && AliquotaImportado > 0
            ? AliquotaImportado
            : AliquotaNacional;
        return federal + AliquotaEstadual + AliquotaMunicipal;
    }

    public string FonteResumo
    {
        get
        {
            // An empty or blank source falls back to IBPT, and a non-blank version is appended
            // after a space.
            var fonte = string.IsNullOrWhiteSpace(Fonte) ? "IBPT" : Fonte.Trim();
            return string.IsNullOrWhiteSpace(Versao)
                ? fonte
                : $"{fonte} {Versao.Trim()}";
        }
    }

    /// <summary>
    /// N2 formats with two decimals using the current culture's separators.
    /// </summary>
    public string AliquotasResumo =>
        $"Fed. nac. {AliquotaNacional:N2}% | Fed. imp. {AliquotaImportado:N2}% | Est. {AliquotaEstadual:N2}% | Mun. {AliquotaMunicipal:N2}%";
}

internal sealed class IbptImportacaoResultado
{
    public int LinhasImportadas { get; init; }
    public int LinhasIgnoradas { get; init; }
    public string Fonte { get; init; } = string.Empty;
    public string Versao { get; init; } = string.Empty;
}

internal sealed class IbptApiAtualizacaoResultado
{
    public int ProdutosComNcm { get; init; }
    public int NcmsConsultados { get; init; }
    public int RegistrosAtualizados { get; init; }
    public int LinhasIgnoradas { get; init; }
    public int Falhas { get; init; }
    public string Fonte { get; init; } = string.Empty;
    public string Versao { get; init; } = string.Empty;
    public string ResumoFalhas { get; init; } = string.Empty;
}

internal sealed class IbptProdutoConsulta
{
    public int Id { get; init; }
    public string Ncm { get; init; } = string.Empty;
    public string CodigoInterno { get; init; } = string.Empty;
    public string Descricao { get; init; } = string.Empty;
    public string Unidade { get; init; } = string.Empty;
    public string Gtin { get; init; } = string.Empty;
    public decimal Valor { get; init; }
}

internal sealed class IbptApiTributo
{
    public string Codigo { get; init; } = string.Empty;
    public string Uf { get; init; } = string.Empty;
    public string Excecao { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the text "0" rather than an empty string.
    /// </summary>
    public string Tabela { get; init; } = "0";
    public string Descricao { get; init; } = string.Empty;
    public decimal Nacional { get; init; }
    public decimal Importado { get; init; }
    public decimal Estadual { get; init; }
    public decimal Municipal { get; init; }
    public string Chave { get; init; } = string.Empty;
    public string Versao { get; init; } = string.Empty;
    public DateTime? VigenciaInicio { get; init; }
    public DateTime? VigenciaFim { get; init; }
    public string Fonte { get; init; } = string.Empty;
}

/// <summary>
/// Derives from InvalidOperationException, so existing catches of that type still catch it, while
/// StatusCode lets a caller tell which HTTP response stopped the work.
/// </summary>
internal sealed class IbptApiInterrupcaoException : InvalidOperationException
{
    public HttpStatusCode StatusCode { get; }

    public IbptApiInterrupcaoException(HttpStatusCode statusCode, string mensagem)
        : base(mensagem)
    {
        StatusCode = statusCode;
    }
}

internal sealed class IbptCentralTributoDto
{
    public string codigo { get; set; } = string.Empty;
    public string descricao { get; set; } = string.Empty;
    public decimal nacional { get; set; }
    public decimal importado { get; set; }
    public decimal estadual { get; set; }
    public decimal municipal { get; set; }
    public string? vigencia_inicio { get; set; }
    public string? vigencia_fim { get; set; }
    public string chave { get; set; } = string.Empty;
    public string versao { get; set; } = string.Empty;
    public string fonte { get; set; } = string.Empty;
}

internal sealed class IbptCentralPayloadDto
{
    public bool sucesso { get; set; }
    public string schema { get; set; } = string.Empty;
    public string uf { get; set; } = string.Empty;
    public string versao { get; set; } = string.Empty;
    public string fonte { get; set; } = string.Empty;
    public int solicitados { get; set; }
    public int encontrados { get; set; }
    public int consultados_api { get; set; }
    public bool sincronizacao_parcial { get; set; }
    /// <summary>
    /// Held as raw JsonElement values, so entries of any JSON type are accepted without failing
    /// deserialisation.
    /// </summary>
    public List<JsonElement> ausentes { get; set; } = new();
    public List<string> avisos { get; set; } = new();
    public List<IbptCentralTributoDto> tributos { get; set; } = new();
}

internal sealed class IbptCentralErroDto
{
    public string codigo { get; set; } = string.Empty;
    public string mensagem { get; set; } = string.Empty;
}
