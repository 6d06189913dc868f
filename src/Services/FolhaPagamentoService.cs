/*
 * Computes a payroll breakdown from a base salary, extra earnings and a settings record, and
 * returns each deduction and charge rounded to two decimals. Calcular first derives a taxable
 * gross and passes it to the banded INSS routine. It then combines INSS, pension and dependents
 * into the IRRF deductions, so INSS and pension must be settled before IRRF. Percentages are
 * clamped to 0–100, negative amounts are treated as zero, and nothing is kept between calls.
 */
using System;

namespace Pdv_2._0.Services
{
    public static class FolhaPagamentoService
    {
        public static Resultado Calcular(decimal salarioBase, decimal proventos, Configuracao configuracao)
        {
            // A negative sum, such as salary 3000 with proventos -5000, gives a gross of zero.
            decimal brutoTributavel = Math.Max(0m, salarioBase + proventos);
            decimal inss = configuracao.DescontarInss ? CalcularInss2026(brutoTributavel) : 0m;

            decimal pensao = 0m;
            if (configuracao.PensaoAtiva)
            {
                // A positive fixed value takes precedence over the percentage; gross 3000 at 30%
                // gives 900 only when PensaoValor is zero or less.
                pensao = configuracao.PensaoValor > 0m
                    ? configuracao.PensaoValor
                    : brutoTributavel * LimitarPercentual(configuracao.PensaoPercentual) / 100m;
            }
            // The pension is floored at zero and capped at the gross before rounding, because it
            // also feeds the IRRF deductions.
            pensao = Arredondar(Math.Min(brutoTributavel, Math.Max(0m, pensao)));

            // Each dependent adds 189.59, and a negative count counts as zero.
            decimal deducoesIrrf = inss + pensao + Math.Max(0, configuracao.DependentesIrrf) * 189.59m;
            // With the simplified option, the larger of the real deductions and 607.20 is used, so
            // this option can only raise the deduction.
            decimal baseIrrf = configuracao.UsarDescontoSimplificadoIrrf
                ? Math.Max(deducoesIrrf, 607.20m)
                : deducoesIrrf;
            decimal irrf = CalcularIrrf2026(brutoTributavel, baseIrrf);

            // The configured percentage is capped at 6 even if set higher.
            decimal limiteVt = Math.Min(6m, LimitarPercentual(configuracao.PercentualValeTransporte));
            // Only salarioBase counts here, not proventos: a base of 2000 at 6% with a value of
            // 200 gives min(200, 120) = 120.
            decimal vt = configuracao.UsaValeTransporte
                ? Math.Min(
                    Math.Max(0m, configuracao.ValorValeTransporte),
                    Math.Max(0m, salarioBase) * limiteVt / 100m)
                : 0m;

            decimal saude = configuracao.PlanoSaudeAutorizado
                ? Math.Max(0m, configuracao.PlanoSaudeValor)
                : 0m;
            decimal odonto = configuracao.PlanoOdontoAutorizado
                ? Math.Max(0m, configuracao.PlanoOdontoValor)
                : 0m;
            decimal vale = configuracao.ValeAlimentacaoAutorizado
                ? Math.Max(0m, configuracao.ValeAlimentacaoValor)
                : 0m;
            decimal consignado = configuracao.ConsignadoAutorizado
                ? Math.Max(0m, configuracao.ConsignadoValor)
                : 0m;

            // These three are percentages of the full gross and ignore every deduction above.
            decimal fgts = brutoTributavel * LimitarPercentual(configuracao.FgtsPercentual) / 100m;
            decimal inssPatronal = brutoTributavel * LimitarPercentual(configuracao.InssPatronalPercentual) / 100m;
            decimal ratFap = brutoTributavel * LimitarPercentual(configuracao.RatFapPercentual) / 100m;

            // Inss, Irrf and Pensao are already rounded; the rest are rounded here.
            return new Resultado(
                Inss: inss,
                Irrf: irrf,
                Pensao: pensao,
                ValeTransporte: Arredondar(vt),
                PlanoSaude: Arredondar(saude),
                PlanoOdonto: Arredondar(odonto),
                ValeAlimentacao: Arredondar(vale),
                Consignado: Arredondar(consignado),
                Fgts: Arredondar(fgts),
                InssPatronal: Arredondar(inssPatronal),
                RatFap: Arredondar(ratFap));
        }

        public static decimal CalcularInss2026(decimal baseCalculo)
        {
            // The base is capped at 8475.55, so the result stops growing above it.
            decimal valor = Math.Min(Math.Max(0m, baseCalculo), 8475.55m);
            // Each band taxes only its own slice. For 3000: 121.575 + 115.3656 + 11.6592 =
            // 248.5998, which rounds to 248.60.
            return Arredondar(
                Faixa(valor, 0m, 1621.00m, 0.075m) +
                Faixa(valor, 1621.00m, 2902.84m, 0.09m) +
                Faixa(valor, 2902.84m, 4354.27m, 0.12m) +
                Faixa(valor, 4354.27m, 8475.55m, 0.14m));
        }

        public static decimal CalcularIrrf2026(decimal rendimentosTributaveis, decimal deducoes)
        {
            decimal baseCalculo = Math.Max(0m, rendimentosTributaveis - Math.Max(0m, deducoes));
            // Bands are matched on the unrounded base; the second band yields zero exactly at
            // 2428.80.
            decimal irrf = baseCalculo switch
            {
                <= 2428.80m => 0m,
                <= 2826.65m => baseCalculo * 0.075m - 182.16m,
                <= 3751.05m => baseCalculo * 0.15m - 394.16m,
                <= 4664.68m => baseCalculo * 0.225m - 675.49m,
                _ => baseCalculo * 0.275m - 908.73m
            };

            // The reduction depends on gross income, not on the base after deductions. At or below
            // 5000 it equals the tax; up to 7350 it shrinks linearly, e.g. 6000 gives 978.62 −
            // 798.87 = 179.75; above 7350 there is none.
            decimal reducao = rendimentosTributaveis <= 5000m
                ? irrf
                : rendimentosTributaveis <= 7350m
                    ? Math.Max(0m, 978.62m - 0.133145m * rendimentosTributaveis)
                    : 0m;

            // The result is floored at zero, since the reduction can exceed the tax.
            return Arredondar(Math.Max(0m, irrf - reducao));
        }

        /// <summary>
        /// Takes the part of valor between inicio and fim and applies the rate; this is zero when
        /// valor is at or below inicio.
        /// </summary>
        private static decimal Faixa(decimal valor, decimal inicio, decimal fim, decimal aliquota)
            => Math.Max(0m, Math.Min(valor, fim) - inicio) * aliquota;

        private static decimal LimitarPercentual(decimal percentual)
            => Math.Min(100m, Math.Max(0m, percentual));

        /// <summary>
        /// Midpoints round away from zero, so 0.125 becomes 0.13.
        /// </summary>
        private static decimal Arredondar(decimal valor)
            => Math.Round(valor, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Percentage fields are whole percentages, so 30 means 30%.
        /// </summary>
        public sealed record Configuracao(
            int DependentesIrrf,
            bool DescontarInss,
            bool UsarDescontoSimplificadoIrrf,
            bool PensaoAtiva,
            decimal PensaoPercentual,
            decimal PensaoValor,
            bool UsaValeTransporte,
            decimal ValorValeTransporte,
            decimal PercentualValeTransporte,
            bool PlanoSaudeAutorizado,
            decimal PlanoSaudeValor,
            bool PlanoOdontoAutorizado,
            decimal PlanoOdontoValor,
            bool ValeAlimentacaoAutorizado,
            decimal ValeAlimentacaoValor,
            bool ConsignadoAutorizado,
            decimal ConsignadoValor,
            decimal FgtsPercentual,
            decimal InssPatronalPercentual,
            decimal RatFapPercentual);

        public sealed record Resultado(
            decimal Inss,
            decimal Irrf,
            decimal Pensao,
            decimal ValeTransporte,
            decimal PlanoSaude,
            decimal PlanoOdonto,
            decimal ValeAlimentacao,
            decimal Consignado,
            decimal Fgts,
            decimal InssPatronal,
            decimal RatFap);
    }
}
