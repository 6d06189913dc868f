/*
 * Validates an IBS/CBS classification code (cClassTrib) against a table embedded in the assembly
 * as a JSON resource. The table is parsed once, on first use of the lazy dictionary, and each raw
 * string record becomes an IbsCbsClassificacao keyed by its six-digit code. TentarObter checks the
 * code's format, that it exists, that its CST matches and that it is in force on the emission
 * date. ValidarParaNfeSuportada calls TentarObter and then also rejects codes not allowed on NF-e,
 * codes that need a special IBS/CBS group, and any CST other than 000, 200 or 410. Validation
 * failures come back as false plus a message in erro; only a missing or empty embedded table
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pdv_2._0.Services
{
    internal static class IbsCbsClassificacaoService
    {
        // Atualize estes dois campos juntos ao substituir a tabela.
        public const string VersaoTabela = "1.71";
        /// <summary>
        /// Carregar throws InvalidOperationException when no embedded resource with exactly this
        /// name exists in the assembly.
        /// </summary>
        private const string NomeRecurso = "Pdv_2._0.Fiscal.cclass_trib_v1_71.json";

        /// <summary>
        /// The Lazy built from a delegate uses ExecutionAndPublication mode, so concurrent first
        /// callers share a single load. If Carregar throws, that exception is cached and rethrown
        /// on every later access to Value.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, IbsCbsClassificacao>> Registros =
            new Lazy<IReadOnlyDictionary<string, IbsCbsClassificacao>>(Carregar);

        /// <summary>
        /// Root shape of the JSON resource. The default serializer options match property names
        /// case-sensitively, so the JSON keys must be spelled exactly like these properties.
        /// </summary>
        private sealed class DocumentoTabela
        {
            public string Versao { get; set; } = string.Empty;
            public List<RegistroTabela> Registros { get; set; } = new List<RegistroTabela>();
        }

        /// <summary>
        /// Every column is kept as text, including flags, numbers and dates. Converter then parses
        /// each one leniently, turning unreadable text into false, 0 or null instead of failing.
        /// </summary>
        private sealed class RegistroTabela
        {
            public string Cst { get; set; } = string.Empty;
            public string Codigo { get; set; } = string.Empty;
            public string Nome { get; set; } = string.Empty;
            public string ReducaoIbs { get; set; } = string.Empty;
            public string ReducaoCbs { get; set; } = string.Empty;
            public string ExigeTribRegular { get; set; } = string.Empty;
            public string ExigeCreditoPresumido { get; set; } = string.Empty;
            public string ExigeMonoPadrao { get; set; } = string.Empty;
            public string ExigeMonoRetencao { get; set; } = string.Empty;
            public string ExigeMonoRetido { get; set; } = string.Empty;
            public string ExigeBioDiferenca { get; set; } = string.Empty;
            public string ExigeEstornoCredito { get; set; } = string.Empty;
            public string TipoReceitaSimples { get; set; } = string.Empty;
            public string TipoDoacao { get; set; } = string.Empty;
            public string InicioVigencia { get; set; } = string.Empty;
            public string FimVigencia { get; set; } = string.Empty;
            public string PermiteNfe { get; set; } = string.Empty;
            public string PermiteNfce { get; set; } = string.Empty;
        }

        /// <summary>
        /// Both inputs are reduced to their digits first, so a code typed as "00.00.01" is looked
        /// up as "000001".
        /// </summary>
        public static bool TentarObter(
            string cst,
            string codigo,
            DateTime dataEmissao,
            out IbsCbsClassificacao classificacao,
            out string erro)
        {
            cst = Digitos(cst);
            codigo = Digitos(codigo);
            classificacao = null;

            // No zero padding happens here, unlike in Converter, so a CST typed as "1" is rejected
            // and not read as "001".
            if (cst.Length != 3 || codigo.Length != 6)
            {
                erro = "Informe CST IBS/CBS com 3 dígitos e cClassTrib com 6 dígitos.";
                return false;
            }

            // The lookup uses the code alone. The CST is checked separately so that the message
            // can name the CST the code really belongs to.
            if (!Registros.Value.TryGetValue(codigo, out var registro))
            {
                erro = $"A classificação IBS/CBS {codigo} não existe na tabela oficial cClassTrib v{VersaoTabela}.";
                return false;
            }

            if (!string.Equals(registro.Cst, cst, StringComparison.Ordinal))
            {
                erro = $"A classificação {codigo} pertence ao CST {registro.Cst}, e não ao CST {cst}.";
                return false;
            }

            // Time of day is dropped, and both bounds are inclusive: an emission on the
            // FimVigencia date still passes. A null end date means there is no end, and a start
            // date that could not be parsed was stored as DateTime.MinValue, so the start check
            // passes.
            var emissao = dataEmissao.Date;
            if (emissao < registro.InicioVigencia.Date ||
                (registro.FimVigencia.HasValue && emissao > registro.FimVigencia.Value.Date))
            {
                erro = "A classificação " + codigo + " não está vigente na data da emissão.";
                return false;
            }

            classificacao = registro;
            erro = string.Empty;
            return true;
        }

        public static bool ValidarParaNfeSuportada(
            string cst,
            string codigo,
            DateTime dataEmissao,
            out IbsCbsClassificacao classificacao,
            out string erro)
        {
            // On failure, the message set by TentarObter is returned unchanged.
            if (!TentarObter(cst, codigo, dataEmissao, out classificacao, out erro))
            {
                return false;
            }

            if (classificacao == null || !classificacao.PermiteNfe)
            {
                erro = "A classificação " + codigo + " não é permitida para NF-e modelo 55 pela tabela oficial.";
                return false;
            }

            // ExigeMonofasico combines three monophase columns, as set in Converter.
            if (classificacao.ExigeTribRegular || classificacao.ExigeCreditoPresumido ||
                classificacao.ExigeMonofasico || classificacao.ExigeBioDiferenca ||
                classificacao.ExigeEstornoCredito || classificacao.TipoDoacao == 1)
            {
                erro = $"A classificação {codigo} ({classificacao.Nome}) exige um grupo especial de IBS/CBS. " +
                       "Use outra classificação indicada pelo contador ou aguarde a implantação desse regime específico.";
                return false;
            }

            if (cst != "000" && cst != "200" && cst != "410")
            {
                erro = "O CST IBS/CBS " + cst + " exige cálculo especial ainda não habilitado nesta versão. " +
                       "A emissão segura está liberada para os CST 000, 200 e 410.";
                return false;
            }

            erro = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs only through the Lazy field. Codes are zero-padded before grouping, so "1" and
        /// "000001" collide. For any repeated code, GroupBy keeps records in file order and First
        /// keeps the earliest one.
        /// </summary>
        private static IReadOnlyDictionary<string, IbsCbsClassificacao> Carregar()
        {
            var assembly = typeof(IbsCbsClassificacaoService).Assembly;
            using (var stream = assembly.GetManifestResourceStream(NomeRecurso))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "Tabela oficial cClassTrib incorporada ao sistema não foi encontrada.");
                }

                var documento = JsonSerializer.Deserialize<DocumentoTabela>(stream);
                if (documento?.Registros == null || documento.Registros.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Tabela oficial cClassTrib incorporada ao sistema está vazia.");
                }

                return documento.Registros
                    .Select(Converter)
                    .GroupBy(x => x.Codigo, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            }
        }

        private static IbsCbsClassificacao Converter(RegistroTabela r)
        {
            // Padding restores leading zeros lost in the source, so a code stored as 1 becomes
            // "000001" and a CST stored as 0 becomes "000".
            var cst = r.Cst.Trim().PadLeft(3, '0');
            var codigo = r.Codigo.Trim().PadLeft(6, '0');
            var nome = r.Nome.Trim();
            var ibs = Decimal(r.ReducaoIbs);
            var cbs = Decimal(r.ReducaoCbs);

            return new IbsCbsClassificacao(
                cst,
                codigo,
                nome,
                ibs,
                cbs,
                Um(r.ExigeTribRegular),
                Um(r.ExigeCreditoPresumido),
                Um(r.ExigeMonoPadrao) || Um(r.ExigeMonoRetencao) || Um(r.ExigeMonoRetido),
                Um(r.ExigeBioDiferenca),
                Um(r.ExigeEstornoCredito),
                Inteiro(r.TipoReceitaSimples),
                Inteiro(r.TipoDoacao),
                Data(r.InicioVigencia) ?? DateTime.MinValue,
                Data(r.FimVigencia),
                Um(r.PermiteNfe),
                Um(r.PermiteNfce));
        }

        /// <summary>
        /// A null input becomes an empty string, which then fails the length check in TentarObter.
        /// </summary>
        private static string Digitos(string valor)
        {
            return new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Only "1" or "1.0" after trimming counts as true. Values such as "01", "1.00" or "true"
        /// are false.
        /// </summary>
        private static bool Um(string valor)
        {
            var normalizado = valor?.Trim();
            return normalizado == "1" || normalizado == "1.0";
        }

        private static int Inteiro(string valor)
        {
            // Drops everything after the first dot, so "2.0" gives 2. Null or unparsable text
            // gives 0.
            var normalizado = valor?.Trim().Split('.')[0];
            return int.TryParse(normalizado, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resultado)
                ? resultado
                : 0;
        }

        private static decimal Decimal(string valor)
        {
            // Uses the invariant culture, so "0.6" gives 0.6. NumberStyles.Number allows thousands
            // separators, so "1,5" parses as 15, not 1.5.
            return decimal.TryParse(valor?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var resultado)
                ? resultado
                : 0m;
        }

        /// <summary>
        /// Empty or unreadable text gives null. Converter treats a null start as DateTime.MinValue
        /// and a null end as open-ended.
        /// </summary>
        private static DateTime? Data(string valor)
        {
            return DateTime.TryParse(
                valor?.Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var resultado)
                ? resultado
                : default(DateTime?);
        }
    }
}
