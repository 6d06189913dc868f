/*
 * Immutable records for model 55 emission: a result holding a success flag and a message, an
 * options record whose init-only properties start from defaults so callers set only what differs
 * through object initializers or `with` expressions, a numbered installment with due date and
 * amount, and a readiness flag paired with a message.
 */
using System;

namespace Pdv_2._0.Services;

/// <summary>
/// IdDocumento, ChaveAcesso and Protocolo default to zero and empty strings, so a failed result can
/// be built from Sucesso and Mensagem alone.
/// </summary>
public sealed record NfeModelo55Resultado(bool Sucesso, string Mensagem, long IdDocumento = 0, string ChaveAcesso = "", string Protocolo = "");

public sealed record NfeModelo55OpcoesEmissao
{
    public string NaturezaOperacao { get; init; } = "VENDA DE MERCADORIA";
    public bool ConsumidorFinal { get; init; } = true;
    public int Finalidade { get; init; } = 1;
    public int IndicadorPresenca { get; init; } = 1;
    public int ModalidadeFrete { get; init; } = 9;
    public decimal ValorFrete { get; init; } = 0m;
    public string TransportadoraDocumento { get; init; } = "";
    public string TransportadoraNome { get; init; } = "";
    public string TransportadoraIe { get; init; } = "";
    public string TransportadoraEndereco { get; init; } = "";
    public string TransportadoraMunicipio { get; init; } = "";
    public string TransportadoraUf { get; init; } = "";
    public int QuantidadeVolumes { get; init; } = 0;
    public string EspecieVolumes { get; init; } = "";
    public decimal PesoLiquido { get; init; } = 0m;
    public decimal PesoBruto { get; init; } = 0m;
    public int NumeroParcelas { get; init; } = 0;
    /// <summary>
    /// Nullable with no initializer, so it stays null unless a caller sets it.
    /// </summary>
    public DateTime? PrimeiroVencimento { get; init; }
    public int IntervaloParcelasDias { get; init; } = 30;
    public string InformacoesAdicionais { get; init; } = "";
}

public sealed record NfeModelo55Parcela(int Numero, DateTime Vencimento, decimal Valor);

public sealed record NfeModelo55Diagnostico(bool Pronto, string Mensagem);
