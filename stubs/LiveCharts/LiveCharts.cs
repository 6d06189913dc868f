// Stand-in for the LiveCharts library (not served here), written from the calls of the main
// screen's 7-day chart: the value list of a series, the point handed to a label formatter, and the
// collection of series a chart shows. Drawing is in LiveCharts.Wpf.
using System.Collections;
using System.Collections.ObjectModel;

namespace LiveCharts;

/// <summary>The values of one series, read as numbers by the chart.</summary>
public interface IChartValues : IList
{
    /// <summary>The values as points: X is the index, Y the value.</summary>
    IReadOnlyList<ChartPoint> ObterPontos();
}

public class ChartValues<T> : ObservableCollection<T>, IChartValues
{
    public IReadOnlyList<ChartPoint> ObterPontos()
    {
        var pontos = new List<ChartPoint>(Count);
        for (int i = 0; i < Count; i++)
        {
            object? valor = this[i];
            pontos.Add(new ChartPoint
            {
                X = i,
                Y = valor == null ? 0d : Convert.ToDouble(valor, System.Globalization.CultureInfo.InvariantCulture)
            });
        }
        return pontos;
    }
}

/// <summary>One plotted point.</summary>
public class ChartPoint
{
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>A series a chart can show.</summary>
public interface ISeriesView
{
    string Title { get; set; }
    IChartValues? Values { get; set; }
}

public class SeriesCollection : ObservableCollection<ISeriesView>
{
}
