/*
 * Payroll arithmetic and checks without shared state. They cover the base pay per period, which
 * entry types count as credits or debits, the remaining balance, and validation of an entry's
 * fields with a user-facing error message.
 */
using System;

namespace Pdv_2._0.Services;

public static class FolhaCompetenciaService
{
    public const string SalarioPorPeriodo = "PERIODO";
    public const string SalarioMensalRateado = "MENSAL_RATEADO";

    /// <summary>
    /// Negative salaries become 0. Only weekly payment combined with MENSAL_RATEADO prorates: 1000
    /// × 12 / 52 = 230.769… rounds to 230.77. Every other combination returns the registered value
    /// rounded to cents.
    /// </summary>
    public static decimal CalcularSalarioDoPeriodo(decimal salarioCadastrado, string periodicidadePagamento, string modoSalario)
    {
        decimal salario = Math.Max(0, salarioCadastrado);
        bool pagamentoSemanal = string.Equals(periodicidadePagamento?.Trim(), "SEMANAL", StringComparison.OrdinalIgnoreCase);
        bool salarioMensalRateado = string.Equals(modoSalario?.Trim(), SalarioMensalRateado, StringComparison.OrdinalIgnoreCase);

        return Math.Round(pagamentoSemanal && salarioMensalRateado
            ? salario * 12m / 52m
            : salario, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Types in neither this list nor EhDebito's, such as PAGAMENTO, are neither credit nor debit.
    /// </summary>
    public static bool EhCredito(string tipo)
    {
        string valor = NormalizarTipo(tipo);
        return valor is "COMISSAO" or "HORA EXTRA" or "ADICIONAL" or "BENEFICIO" or "OUTRO PROVENTO";
    }

    public static bool EhDebito(string tipo)
    {
        string valor = NormalizarTipo(tipo);
        return valor is "VALE" or "FALTA" or "ATRASO" or "OUTRO DESCONTO";
    }

    /// <summary>
    /// Clamped at zero: base 300, proventos 50, vales 100, descontos 20 and pagamentos 250 give
    /// −20, reported as 0.
    /// </summary>
    public static decimal CalcularSaldo(decimal salarioBasePeriodo, decimal proventos, decimal vales, decimal outrosDescontos, decimal pagamentos)
        => Math.Max(0, Math.Round(salarioBasePeriodo + proventos - vales - outrosDescontos - pagamentos,
            2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Checks run in order and only the first failure is reported. The saldo limit applies only to
    /// PAGAMENTO entries.
    /// </summary>
    public static bool ValidarLancamento(string tipo, decimal valor, DateTime? data, string forma, string descricao,
        decimal saldoDisponivel, out string erro)
    {
        string tipoNormalizado = NormalizarTipo(tipo);
        if (string.IsNullOrWhiteSpace(tipoNormalizado))
        {
            erro = "Selecione o tipo do lançamento.";
        }
        else if (valor <= 0)
        {
            erro = "Informe um valor maior que zero.";
        }
        else if (!data.HasValue)
        {
            erro = "Informe uma data válida.";
        }
        else if (string.IsNullOrWhiteSpace(forma))
        {
            erro = "Selecione a forma de pagamento.";
        }
        else if ((descricao ?? string.Empty).Trim().Length < 4)
        {
            erro = "Informe uma descrição com pelo menos 4 caracteres.";
        }
        else if (tipoNormalizado == "PAGAMENTO" && valor > saldoDisponivel)
        {
            erro = $"O pagamento de {valor:C2} supera o saldo disponível de {saldoDisponivel:C2}.";
        }
        else
        {
            erro = string.Empty;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null type becomes empty. The text is trimmed and uppercased invariantly, and the listed
    /// sequences, including Ç, are replaced with plain A or C, so comparisons use unaccented names.
    /// </summary>
    private static string NormalizarTipo(string tipo)
        => (tipo ?? string.Empty).Trim().Replace("Ãƒ", "A").ToUpperInvariant()
            .Replace("Ã‡", "C").Replace("Ç", "C")
            .Replace("Ã", "A");
}
