/*
 * Plain data holders for an NFC-e auxiliary receipt (DANFE). CupomDanfeModel carries the issuer
 * header, totals, consumer, protocol and access-key data, and holds lists of CupomDanfeItem lines
 * and CupomDanfePagamento entries. None of these classes has any logic; they only carry values.
 */
using System;
using System.Collections.Generic;

namespace Pdv_2._0.Services
{
    internal sealed class CupomDanfeItem
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public decimal Quantidade { get; set; }
        /// <summary>
        /// Defaults to "UN" when no unit is set.
        /// </summary>
        public string Unidade { get; set; } = "UN";
        public decimal ValorUnitario { get; set; }
        /// <summary>
        /// Stored as given; nothing here checks it against Quantidade times ValorUnitario.
        /// </summary>
        public decimal ValorTotal { get; set; }
    }

    internal sealed class CupomDanfePagamento
    {
        public string Descricao { get; set; } = string.Empty;
        public decimal Valor { get; set; }
    }

    internal sealed class CupomDanfeModel
    {
        public string Empresa { get; set; } = string.Empty;
        public string Cnpj { get; set; } = string.Empty;
        public string InscricaoEstadual { get; set; } = string.Empty;
        public string Endereco { get; set; } = string.Empty;
        public string CidadeUf { get; set; } = string.Empty;
        public string DocumentoTitulo { get; set; } = "DANFE NFC-e - Documento Auxiliar";
        /// <summary>
        /// The list properties are get-only and start empty, so they are never null and callers
        /// fill them with Add.
        /// </summary>
        public List<string> DocumentoSubtitulos { get; } = new();
        public string SecaoItensTitulo { get; set; } = "DETALHE DA VENDA";
        public List<CupomDanfeItem> Itens { get; } = new();
        public List<CupomDanfePagamento> Pagamentos { get; } = new();
        /// <summary>
        /// Nullable, so an unset count can be told apart from zero.
        /// </summary>
        public int? QuantidadeTotalItens { get; set; }
        public decimal ValorProdutos { get; set; }
        public decimal Desconto { get; set; }
        public decimal OutrasDespesas { get; set; }
        public decimal ValorTotal { get; set; }
        /// <summary>
        /// These two fiado values are nullable, so null means absent rather than zero.
        /// </summary>
        public decimal? ValorPagoFiado { get; set; }
        public decimal? SaldoRestanteFiado { get; set; }
        public decimal Troco { get; set; }
        /// <summary>
        /// Both timestamps are nullable because either may be unknown when the model is filled.
        /// </summary>
        public DateTime? DataHoraDocumento { get; set; }
        public DateTime? DataHoraProtocolo { get; set; }
        /// <summary>
        /// Defaults to "NAO IDENTIFICADO" when no consumer name is assigned.
        /// </summary>
        public string ConsumidorNome { get; set; } = "NAO IDENTIFICADO";
        public string ConsumidorDocumento { get; set; } = string.Empty;
        public string NumeroDocumento { get; set; } = string.Empty;
        public string Serie { get; set; } = string.Empty;
        public string Protocolo { get; set; } = string.Empty;
        public string ChaveAcesso { get; set; } = string.Empty;
        public string UrlConsulta { get; set; } = string.Empty;
        public string QrCodePayload { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool AmbienteHomologacao { get; set; }
        public string FaixaStatus { get; set; } = string.Empty;
        public string MensagemInteresse { get; set; } = string.Empty;
        public decimal ValorTributos { get; set; }
        public string RodapeLivre { get; set; } = string.Empty;
    }
}
