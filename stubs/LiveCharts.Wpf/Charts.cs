// Stand-in for the LiveCharts.Wpf chart library, which the package registry doesn't serve. It holds
// only the types and members the Router's window uses and draws nothing: the chart keeps its series
// and axes so the window's code and bindings run.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    public enum LegendLocation
    {
        None,
        Top,
        Right,
        Bottom,
        Left
    }

    public class ChartValues<T> : ObservableCollection<T>
    {
    }

    public class SeriesCollection : ObservableCollection<Wpf.LineSeries>
    {
    }
}

namespace LiveCharts.Wpf
{
    public class LineSeries
    {
        public string Title { get; set; }
        public IList Values { get; set; }
        public Geometry PointGeometry { get; set; }
        public Brush Stroke { get; set; }
    }

    public class Separator : FrameworkElement
    {
        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register(nameof(Step), typeof(double), typeof(Separator), new PropertyMetadata(double.NaN));

        public double Step
        {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }
    }

    public class Axis : FrameworkElement
    {
        public string Title { get; set; }
        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
        public Separator Separator { get; set; }
    }

    public class CartesianChart : Control
    {
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register(nameof(Series), typeof(SeriesCollection), typeof(CartesianChart));

        public SeriesCollection Series
        {
            get => (SeriesCollection)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        public LegendLocation LegendLocation { get; set; }
        public Axis AxisX { get; set; }
        public Axis AxisY { get; set; }
    }
}
