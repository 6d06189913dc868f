// Stand-in for the LiveCharts.Wpf controls (not served here), written from the main screen's use:
// a CartesianChart that draws its line series on a plain Canvas (line, filled area, point marks,
// optional value labels) against one X axis of labels and one Y axis with a formatter.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LiveCharts.Wpf;

/// <summary>
/// Draws each line series of a SeriesCollection on a plain Canvas, redrawing only on load, on
/// resize, on each assignment to Series and on Update. Unlike LiveCharts, where a chart redraws
/// itself when an observable ChartValues changes, this stub does not react to changes inside the
/// values.
/// </summary>
public class Separator
{
    public Brush? Stroke { get; set; }
    public double StrokeThickness { get; set; } = 1;
}

public class Axis : FrameworkElement
{
    public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(
        nameof(Labels), typeof(IList<string>), typeof(Axis), new PropertyMetadata(null));
    public static readonly DependencyProperty LabelFormatterProperty = DependencyProperty.Register(
        nameof(LabelFormatter), typeof(Func<double, string>), typeof(Axis), new PropertyMetadata(null));
    public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
        nameof(MinValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
    public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
        nameof(MaxValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(Axis), new PropertyMetadata(Brushes.Gray));

    public IList<string>? Labels { get => (IList<string>?)GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }
    public Func<double, string>? LabelFormatter { get => (Func<double, string>?)GetValue(LabelFormatterProperty); set => SetValue(LabelFormatterProperty, value); }
    public double MinValue { get => (double)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
    public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public Separator Separator { get; set; } = new Separator { Stroke = Brushes.LightGray };
}

public class AxesCollection : ObservableCollection<Axis>
{
}

public class LineSeries : FrameworkElement, ISeriesView
{
    /// <summary>
    /// Title is never read here, so no legend or tooltip shows it, unlike LiveCharts.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public IChartValues? Values { get; set; }
    public Brush? Stroke { get; set; }
    public Brush? Fill { get; set; }
    public Brush? PointForeground { get; set; }
    public double PointGeometrySize { get; set; } = 8;
    public double StrokeThickness { get; set; } = 2;
    /// <summary>
    /// LineSmoothness is never read: points are always joined by straight segments, unlike
    /// LiveCharts, which draws curved lines when smoothness is above zero.
    /// </summary>
    public double LineSmoothness { get; set; }
    public bool DataLabels { get; set; }
    public Func<ChartPoint, string>? LabelPoint { get; set; }
}

public class CartesianChart : Canvas
{
    private const double MargemEsquerda = 70, MargemInferior = 24, MargemTopo = 10, MargemDireita = 10;
    private SeriesCollection? series;

    public CartesianChart()
    {
        ClipToBounds = true;
        SizeChanged += (_, _) => Desenhar();
        Loaded += (_, _) => Desenhar();
        // The axes sit outside the visual tree; they share the chart's DataContext so that their
        // bindings (LabelFormatter) resolve as they would inside it.
        DataContextChanged += (_, _) => PassarDataContextAosEixos();
        AxisX.CollectionChanged += (_, _) => PassarDataContextAosEixos();
        AxisY.CollectionChanged += (_, _) => PassarDataContextAosEixos();
    }

    private void PassarDataContextAosEixos()
    {
        foreach (var eixo in AxisX.Concat(AxisY))
            eixo.DataContext = DataContext;
    }

    public SeriesCollection? Series
    {
        get => series;
        set { series = value; Desenhar(); }
    }

    public AxesCollection AxisX { get; } = new AxesCollection();
    public AxesCollection AxisY { get; } = new AxesCollection();

    /// <summary>Redraws the chart (both arguments are accepted for the callers' form).</summary>
    public void Update(bool restartView = false, bool force = false) => Desenhar();

    private void Desenhar()
    {
        Children.Clear();
        double largura = ActualWidth - MargemEsquerda - MargemDireita;
        double altura = ActualHeight - MargemTopo - MargemInferior;
        if (largura <= 0 || altura <= 0 || series == null)
            return;

        var pontosPorSerie = series.OfType<LineSeries>()
            .Select(s => (Serie: s, Pontos: s.Values?.ObterPontos() ?? Array.Empty<ChartPoint>()))
            .ToList();
        int quantidade = pontosPorSerie.Select(p => p.Pontos.Count).DefaultIfEmpty(0).Max();
        // Only the first X and the first Y axis are used, and every series is scaled against them,
        // unlike LiveCharts, which supports several axes per chart.
        Axis? eixoX = AxisX.FirstOrDefault();
        Axis? eixoY = AxisY.FirstOrDefault();

        var valores = pontosPorSerie.SelectMany(p => p.Pontos).Select(p => p.Y).ToList();
        double minimo = eixoY != null && !double.IsNaN(eixoY.MinValue) ? eixoY.MinValue : valores.DefaultIfEmpty(0).Min();
        double maximo = eixoY != null && !double.IsNaN(eixoY.MaxValue) ? eixoY.MaxValue : valores.DefaultIfEmpty(1).Max();
        if (maximo <= minimo)
            maximo = minimo + 1;

        double PosX(double x) => MargemEsquerda + (quantidade <= 1 ? largura / 2 : x * largura / (quantidade - 1));
        double PosY(double y) => MargemTopo + altura - (y - minimo) * altura / (maximo - minimo);

        // Y axis: five steps with separators and formatted labels.
        for (int i = 0; i <= 4; i++)
        {
            // The Y labels always fall at five evenly spaced values between the bounds, whereas
            // LiveCharts chooses its own step between separators.
            double valor = minimo + (maximo - minimo) * i / 4;
            double y = PosY(valor);
            Children.Add(new Line
            {
                X1 = MargemEsquerda, X2 = MargemEsquerda + largura, Y1 = y, Y2 = y,
                Stroke = eixoY?.Separator.Stroke ?? Brushes.LightGray,
                StrokeThickness = eixoY?.Separator.StrokeThickness ?? 1
            });
            var rotulo = new TextBlock
            {
                Text = eixoY?.LabelFormatter?.Invoke(valor) ?? valor.ToString("N0"),
                Foreground = eixoY?.Foreground ?? Brushes.Gray,
                FontSize = 11
            };
            SetLeft(rotulo, 2);
            SetTop(rotulo, y - 8);
            Children.Add(rotulo);
        }

        // X axis labels.
        for (int i = 0; i < quantidade; i++)
        {
            string texto = eixoX?.Labels != null && i < eixoX.Labels.Count ? eixoX.Labels[i] : (i + 1).ToString();
            var rotulo = new TextBlock { Text = texto, Foreground = eixoX?.Foreground ?? Brushes.Gray, FontSize = 11 };
            SetLeft(rotulo, PosX(i) - 14);
            SetTop(rotulo, MargemTopo + altura + 4);
            Children.Add(rotulo);
        }

        foreach (var (serie, pontos) in pontosPorSerie)
        {
            if (pontos.Count == 0)
                continue;
            var linha = new PointCollection(pontos.Select(p => new Point(PosX(p.X), PosY(p.Y))));
            if (serie.Fill != null)
            {
                var area = new PointCollection(linha) { new Point(PosX(pontos[^1].X), PosY(minimo)), new Point(PosX(pontos[0].X), PosY(minimo)) };
                Children.Add(new Polygon { Points = area, Fill = serie.Fill });
            }
            Children.Add(new Polyline { Points = linha, Stroke = serie.Stroke ?? Brushes.SteelBlue, StrokeThickness = serie.StrokeThickness });
            foreach (var ponto in pontos)
            {
                var marca = new Ellipse
                {
                    Width = serie.PointGeometrySize, Height = serie.PointGeometrySize,
                    Fill = serie.PointForeground ?? serie.Stroke ?? Brushes.SteelBlue,
                    ToolTip = serie.LabelPoint?.Invoke(ponto) ?? ponto.Y.ToString("N2")
                };
                SetLeft(marca, PosX(ponto.X) - serie.PointGeometrySize / 2);
                SetTop(marca, PosY(ponto.Y) - serie.PointGeometrySize / 2);
                Children.Add(marca);
                if (serie.DataLabels)
                {
                    var rotulo = new TextBlock { Text = serie.LabelPoint?.Invoke(ponto) ?? ponto.Y.ToString("N2"), FontSize = 10, Foreground = serie.Stroke ?? Brushes.Gray };
                    SetLeft(rotulo, PosX(ponto.X) - 14);
                    SetTop(rotulo, PosY(ponto.Y) - 18);
                    Children.Add(rotulo);
                }
            }
        }
    }
}
