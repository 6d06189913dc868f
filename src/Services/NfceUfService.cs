/*
 * Maps a state code to a fixed set of NFC-e endpoint URLs for authorization, QR code and
 * consultation, each with a production and a homologation variant. Callers first get a config
 * through Obter, which returns one of four static instances shared by every caller. They then pick
 * URLs by TipoAmbiente. ValidarAmbiente rejects any environment other than homologation for a
 * state flagged as homologation-only. EhSuportada and Obter's switch each hard-code the same four
 * codes, so adding a state means changing both.
 */
using System;
using DFe.Classes.Entidades;
using DFe.Classes.Flags;

namespace Pdv_2._0.Services;

public sealed class NfceUfConfig
{
    public string Uf { get; init; } = string.Empty;
    public Estado Estado { get; init; }
    public string UrlAutorizacaoProducao { get; init; } = string.Empty;
    public string UrlAutorizacaoHomologacao { get; init; } = string.Empty;
    public string UrlQrCodeProducao { get; init; } = string.Empty;
    public string UrlQrCodeHomologacao { get; init; } = string.Empty;
    public string UrlConsultaProducao { get; init; } = string.Empty;
    public string UrlConsultaHomologacao { get; init; } = string.Empty;
    public bool SomenteHomologacao { get; init; }

    /// <summary>
    /// Any TipoAmbiente value other than Producao falls to the homologation URL, and the two
    /// getters below follow the same rule.
    /// </summary>
    public string ObterUrlAutorizacao(TipoAmbiente ambiente) =>
        ambiente == TipoAmbiente.Producao ? UrlAutorizacaoProducao : UrlAutorizacaoHomologacao;

    public string ObterUrlQrCode(TipoAmbiente ambiente) =>
        ambiente == TipoAmbiente.Producao ? UrlQrCodeProducao : UrlQrCodeHomologacao;

    public string ObterUrlConsulta(TipoAmbiente ambiente) =>
        ambiente == TipoAmbiente.Producao ? UrlConsultaProducao : UrlConsultaHomologacao;

    /// <summary>
    /// Calling this before the URL getters matters for Goias, whose production URLs keep their
    /// empty-string default; it throws for Goias with Producao and never throws for the other three
    /// states.
    /// </summary>
    public void ValidarAmbiente(TipoAmbiente ambiente)
    {
        if (SomenteHomologacao && ambiente != TipoAmbiente.Homologacao)
            throw new InvalidOperationException(
                $"A NFC-e em {Uf} está disponível somente em homologação.");
    }
}

public static class NfceUfConfigService
{
    /// <summary>
    /// Each static readonly instance is built once and returned by reference from Obter, and its
    /// init-only properties cannot change afterwards.
    /// </summary>
    private static readonly NfceUfConfig MinasGerais = new()
    {
        Uf = "MG",
        Estado = Estado.MG,
        UrlAutorizacaoProducao = "https://nfce.fazenda.mg.gov.br/nfce/services/NFeAutorizacao4",
        UrlAutorizacaoHomologacao = "https://hnfce.fazenda.mg.gov.br/nfce/services/NFeAutorizacao4",
        UrlQrCodeProducao = "https://portalsped.fazenda.mg.gov.br/portalnfce/sistema/qrcode.xhtml?p=",
        UrlQrCodeHomologacao = "https://portalsped.fazenda.mg.gov.br/portalnfce/sistema/qrcode.xhtml?p=",
        UrlConsultaProducao = "https://portalsped.fazenda.mg.gov.br/portalnfce",
        UrlConsultaHomologacao = "https://hportalsped.fazenda.mg.gov.br/portalnfce",
    };

    /// <summary>
    /// The authorization URLs use a host under rs.gov.br, while the QR code and consultation URLs
    /// use an rj.gov.br host whose production and homologation values are identical.
    /// </summary>
    private static readonly NfceUfConfig RioDeJaneiro = new()
    {
        Uf = "RJ",
        Estado = Estado.RJ,
        UrlAutorizacaoProducao = "https://nfce.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
        UrlAutorizacaoHomologacao = "https://nfce-homologacao.svrs.rs.gov.br/ws/NfeAutorizacao/NFeAutorizacao4.asmx",
        UrlQrCodeProducao = "https://consultadfe.fazenda.rj.gov.br/consultaNFCe/QRCode?p=",
        UrlQrCodeHomologacao = "https://consultadfe.fazenda.rj.gov.br/consultaNFCe/QRCode?p=",
        UrlConsultaProducao = "https://consultadfe.fazenda.rj.gov.br/consultaNFCe/",
        UrlConsultaHomologacao = "https://consultadfe.fazenda.rj.gov.br/consultaNFCe/",
    };

    private static readonly NfceUfConfig SaoPaulo = new()
    {
        Uf = "SP",
        Estado = Estado.SP,
        UrlAutorizacaoProducao = "https://nfce.fazenda.sp.gov.br/ws/NFeAutorizacao4.asmx",
        UrlAutorizacaoHomologacao = "https://homologacao.nfce.fazenda.sp.gov.br/ws/NFeAutorizacao4.asmx",
        UrlQrCodeProducao = "https://www.nfce.fazenda.sp.gov.br/qrcode?p=",
        UrlQrCodeHomologacao = "https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p=",
        UrlConsultaProducao = "https://www.nfce.fazenda.sp.gov.br/consulta",
        UrlConsultaHomologacao = "https://www.homologacao.nfce.fazenda.sp.gov.br/consulta",
    };

    /// <summary>
    /// Only the homologation URLs are set here, together with SomenteHomologacao; every production
    /// URL stays an empty string.
    /// </summary>
    private static readonly NfceUfConfig Goias = new()
    {
        Uf = "GO",
        Estado = Estado.GO,
        SomenteHomologacao = true,
        UrlAutorizacaoHomologacao = "https://homolog.sefaz.go.gov.br/nfe/services/NFeAutorizacao4",
        UrlQrCodeHomologacao = "https://nfewebhomolog.sefaz.go.gov.br/nfeweb/sites/nfce/danfeNFCe?p=",
        UrlConsultaHomologacao = "https://nfewebhomolog.sefaz.go.gov.br/nfeweb/sites/nfe/consulta-completa",
    };

    /// <summary>
    /// Each comparison trims and ignores case, so " go " is accepted; a null uf makes every
    /// comparison false.
    /// </summary>
    public static bool EhSuportada(string uf) =>
        string.Equals(uf?.Trim(), "MG", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(uf?.Trim(), "RJ", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(uf?.Trim(), "SP", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(uf?.Trim(), "GO", StringComparison.OrdinalIgnoreCase);

    public static NfceUfConfig Obter(string uf)
    {
        // Null becomes empty before trimming and upper-casing, so " sp" matches "SP". An empty or
        // unknown code reaches the default arm and throws, and the message quotes the normalized
        // value.
        var normalizada = (uf ?? string.Empty).Trim().ToUpperInvariant();
        return normalizada switch
        {
            "MG" => MinasGerais,
            "RJ" => RioDeJaneiro,
            "SP" => SaoPaulo,
            "GO" => Goias,
            _ => throw new InvalidOperationException(
                $"A emissão de NFC-e para a UF '{normalizada}' ainda não foi homologada neste sistema. " +
                $"UFs disponíveis: MG, RJ, SP e GO (somente homologação)."),
        };
    }
}
