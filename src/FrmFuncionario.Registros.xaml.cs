/*
 * Declares two private records nested in the window: a set of monetary totals for one period, and
 * a filter entry that displays as its Texto because ToString returns it.
 */
using System.Windows;

namespace Pdv_2._0;

public partial class FrmFuncionario : Window
{
    private sealed record ResumoCompetencia(
        string Competencia,
        decimal ValesAbertos,
        decimal Pagamentos,
        decimal Proventos,
        decimal Descontos,
        decimal LiquidoAntesPagamentos,
        decimal Saldo,
        decimal OutrosDescontos);

    private sealed record CompetenciaFiltroItem(string Valor, string Texto)
    {
        public override string ToString() => Texto;
    }
}
