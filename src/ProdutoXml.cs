/*
 * Models one product line read from an XML invoice for import review: quantities, package size and
 * cost, lot and expiry data, tax codes, stock before and after, price figures and import decision
 * flags. String-formatted properties let a grid show and edit numbers in pt-BR form through
 * FormatarQuantidadeEstoque and ConverterQuantidade. NotificarRecalculo raises PropertyChanged for
 * the recalculated fields in one batch. Apart from that, AtualizarPrecoVenda is the only property
 * that notifies by itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using Microsoft.Win32;
using Pdv_2._0.Services;


namespace Pdv_2._0
{
    public class ProdutoXml : INotifyPropertyChanged
    {
        private bool atualizarPrecoVenda;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool CodigoBarrasGeradoAutomaticamente { get; set; }

        public string Codigo { get; set; } = string.Empty;
        public string EAN { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;

        public decimal Quantidade
        {
            get; set;
        }

        /// <summary>
        /// Reading formats Quantidade by Unidade, and writing parses the text. For example, '2,5'
        /// stores 2.5: with unit KG it shows '2,500', but with UN it shows '2' even though 2.5 is
        /// stored.
        /// </summary>
        public string QuantidadeFormatada
        {
            get => FormatarQuantidadeEstoque(Quantidade, Unidade);
            set => Quantidade = ConverterQuantidade(value);
        }

        public decimal QuantidadeXmlOriginal
        {
            get; set;
        }

        /// <summary>
        /// Shows the invoice quantity, formatted by UnidadeXmlOriginal rather than Unidade, so it
        /// matches the unit as bought.
        /// </summary>
        public string QuantidadeEmbalagensCompradasFormatada =>
            FormatarQuantidadeEstoque(QuantidadeXmlOriginal, UnidadeXmlOriginal);

        public string QuantidadeEmbalagemFormatada
        {
            get => FormatarQuantidadeEstoque(QuantidadeEmbalagem, Unidade);
            set => QuantidadeEmbalagem = ConverterQuantidade(value);
        }

        public string UnidadeXmlOriginal { get; set; } = string.Empty;
        public string Unidade { get; set; } = string.Empty;
        public decimal QuantidadeEmbalagem { get; set; } = 1;
        public decimal CustoEmbalagem { get; set; }
        public decimal ValorUnitario { get; set; }

        /// <summary>
        /// Rounds to cents with halves away from zero; e.g. 3 packages at 10.125 give 30.375,
        /// stored as 30.38. It uses the invoice quantity, not Quantidade, so editing Quantidade
        /// leaves the total unchanged.
        /// </summary>
        public decimal ValorTotal =>
            Math.Round(QuantidadeXmlOriginal * CustoEmbalagem, 2, MidpointRounding.AwayFromZero);


        public DateTime? Validade { get; set; }

        /// <summary>
        /// Setting tries pt-BR first and then invariant culture, keeping only the date part, so
        /// day-first text is read day before month; text neither culture accepts, including empty
        /// text, clears Validade.
        /// </summary>
        public string ValidadeTexto
        {
            get => Validade.HasValue ? Validade.Value.ToString("dd/MM/yyyy") : string.Empty;

            set
            {
                if (DateTime.TryParse(value, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out DateTime dataPtBr) ||
                    DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dataPtBr))
                {
                    Validade = dataPtBr.Date;
                }
                else
                {
                    Validade = null;
                }
            }
        }

        public string NCM { get; set; } = string.Empty;
        public string CEST { get; set; } = string.Empty;
        public string CFOP { get; set; } = string.Empty;
        public string CSOSN { get; set; } = string.Empty;


        public string Lote { get; set; } = string.Empty;

        public int IdLocalVinculado { get; set; }


        /// <summary>
        /// Get-only, so the list instance is fixed and callers fill it in place.
        /// </summary>
        public List<ParcelaLote> LotesXml { get; } = new List<ParcelaLote>();

        /// <summary>
        /// With two or more lots, the single Lote field becomes read-only and the summary lists
        /// every lot; with zero or one lot, the summary shows a checking hint instead.
        /// </summary>
        public bool TemMultiplosLotes => LotesXml.Count > 1;
        public bool PermiteEditarLote => !TemMultiplosLotes;

        public string ResumoLotesXml
        {
            get
            {
                if (!TemMultiplosLotes) return "Confira o lote e a validade na embalagem.";
                // Each lot gives one line of lot, expiry and a three-decimal quantity, joined by
                // the platform newline.
                return string.Join(Environment.NewLine, LotesXml.Select(l =>
                    $"{l.Lote} · {l.Validade:dd/MM/yyyy} · {l.Quantidade:N3}"));
            }
        }


        public string StatusImportacao { get; set; } = "PENDENTE";

        public string AcaoImportacao { get; set; } = "Conferir";

        public bool CadastrarComoNovo { get; set; }
        public bool AtualizarDescricaoPeloXml { get; set; }
        public bool AtualizarCodigoBarrasPeloXml { get; set; }
        public bool ForcarVinculoManual { get; set; }

        public decimal EstoqueAtual { get; set; }
        public decimal EstoqueAtualBanco { get; set; }

        public string EstoqueAtualFormatado
        {
            get => FormatarQuantidadeEstoque(EstoqueAtual, Unidade);
            // Any write through the text form marks the stock as hand-edited, even if the parsed
            // value is unchanged; unparseable text stores 0 and still sets the flag.
            set
            {
                EstoqueAtual = ConverterQuantidade(value);
                EstoqueAtualEditadoManualmente = true;
            }
        }

        public decimal EstoqueApos { get; set; }

        public string EstoqueAposFormatado
        {
            get => FormatarQuantidadeEstoque(EstoqueApos, Unidade);
            set
            {
                // Same rule as EstoqueAtualFormatado: a write stores the parsed value and sets
                // EstoqueAposEditadoManualmente.
                EstoqueApos = ConverterQuantidade(value);
                EstoqueAposEditadoManualmente = true;
            }
        }

        /// <summary>
        /// Formats both sides by Unidade, e.g. '10 → 22' for UN or '1,500 → 3,000' for KG.
        /// </summary>
        public string EstoqueComparacaoFormatado =>
            FormatarQuantidadeEstoque(EstoqueAtual, Unidade) + " → " +
            FormatarQuantidadeEstoque(EstoqueApos, Unidade);

        public bool EstoqueAtualEditadoManualmente { get; set; }
        public bool EstoqueAposEditadoManualmente { get; set; }

        public decimal CustoAtual { get; set; }
        public decimal PrecoVendaAtual { get; set; }
        public decimal MargemAtual { get; set; }
        public decimal PrecoVendaSugerido { get; set; }
        public decimal VariacaoCustoPercentual { get; set; }
        public bool CustoMudou { get; set; }
        public bool Divergente { get; set; }

        public bool AtualizarPrecoVenda
        {
            get => atualizarPrecoVenda;
            set
            {
                // Equal values return early, so reassigning the same flag raises no event.
                if (atualizarPrecoVenda == value) return;
                atualizarPrecoVenda = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AtualizarPrecoVenda)));
            }
        }

        public bool PrecoVendaAtualizacaoDefinidaManualmente { get; set; }

        /// <summary>
        /// Covers the fields a recalculation can change, including computed ones such as ValorTotal
        /// and EstoqueComparacaoFormatado, which have no setter and cannot notify themselves. A
        /// property left out of this list is not refreshed in bound views by this call.
        /// </summary>
        public void NotificarRecalculo()
        {
            string[] propriedades =
            {
                nameof(Quantidade), nameof(QuantidadeFormatada), nameof(QuantidadeEmbalagem), nameof(QuantidadeEmbalagemFormatada), nameof(CustoEmbalagem), nameof(ValorUnitario), nameof(ValorTotal),
                nameof(EstoqueApos), nameof(EstoqueAposFormatado), nameof(EstoqueComparacaoFormatado),
                nameof(PrecoVendaSugerido), nameof(VariacaoCustoPercentual), nameof(CustoMudou), nameof(Divergente),
                nameof(StatusImportacao), nameof(AcaoImportacao)
            };

            foreach (string propriedade in propriedades)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade));
            }
        }

        private static bool UnidadeFracionada(string unidade)
        {
            // Null counts as empty, and matching ignores letter case and surrounding spaces, so '
            // kg ' is fractional.
            string valores = (unidade ?? string.Empty).Trim().ToUpperInvariant();      
            return valores == "KG" || valores == "LT" || valores == "L" || valores == "MT" || valores == "M";
        }

        private static string FormatarQuantidadeEstoque(decimal quantidade, string unidade)
        {
            var cultura = CultureInfo.GetCultureInfo("pt-BR");
            // Whole-unit products drop the fraction without rounding, so 2.9 UN shows '2';
            // fractional units keep three decimals, so 1.5 KG shows '1,500'.
            if (!UnidadeFracionada(unidade)) return decimal.Truncate(quantidade).ToString("N0", cultura);
            return quantidade.ToString("N3", cultura);
        }

        private static decimal ConverterQuantidade(string texto)
        {
            string valor = (texto ?? string.Empty).Trim();
            // pt-BR is tried first, so "1.234,5" is 1234.5; a single dot with no comma that is not
            // followed by exactly three digits, such as "1.5", is read as a decimal mark. Text no
            // culture accepts yields 0.
            if (!valor.Contains(',') && valor.Count(c => c == '.') == 1 &&
                valor.Length - valor.IndexOf('.') - 1 != 3 &&
                decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal p)) return p;
            // If pt-BR rejects the text, the machine's current culture and then invariant culture
            // are tried. NumberStyles.Any also accepts that culture's currency symbol and
            // parentheses for negatives.
            if (decimal.TryParse(valor, NumberStyles.Any, CultureInfo.GetCultureInfo("pt-BR"), out decimal v) ||
                decimal.TryParse(valor, NumberStyles.Any, CultureInfo.CurrentCulture, out v) ||
                decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return 0m;
        }
    }
}
