/*
 * Draws a line chart on a canvas from the three point series of the view model, one colour per
 * series. Page load, canvas resize and changes to the Chart2024 collection each trigger a full
 * redraw. A redraw clears the canvas, then rebuilds the baseline and every series from scratch.
 * Point coordinates are treated as fractions of the plot area, with X measured from the left and Y
 * from the bottom.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Gosposhlina.App.ViewModels;
using System.Collections.Generic;
using System.Collections.Specialized;
using Windows.UI;

namespace Gosposhlina.App.Pages;

public sealed partial class ComparisonPage : Page
{
    private static readonly Color Color1995 = Color.FromArgb(255, 107, 155, 209);
    private static readonly Color Color2005 = Color.FromArgb(255, 232, 168, 56);
    private static readonly Color Color2024 = Color.FromArgb(255, 61, 139, 110);

    public ComparisonViewModel Vm { get; } = new ComparisonViewModel();

    public ComparisonPage()
    {
        InitializeComponent();
        Vm.Chart2024.CollectionChanged += OnChartDataChanged;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e) => RedrawChart();

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawChart();

    private void OnChartDataChanged(object? sender, NotifyCollectionChangedEventArgs e) => RedrawChart();

    private void RedrawChart()
    {
        // Clearing first keeps repeated redraws from stacking duplicate shapes.
        ChartCanvas.Children.Clear();

        double w = ChartCanvas.ActualWidth;
        double h = ChartCanvas.ActualHeight;
        // Nothing is drawn below 40 pixels in either direction, which covers the zero size
        // reported before layout.
        if (w < 40 || h < 40)
            return;

        const double padL = 8, padR = 8, padT = 12, padB = 28;
        // For a 300 by 200 canvas the plot area is 284 by 160.
        double plotW = w - padL - padR;
        double plotH = h - padT - padB;
        if (plotW <= 0 || plotH <= 0)
            return;

        var axis = new Line
        {
            X1 = padL,
            Y1 = padT + plotH,
            X2 = padL + plotW,
            Y2 = padT + plotH,
            Stroke = new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)),
            StrokeThickness = 1,
        };
        ChartCanvas.Children.Add(axis);

        // Later series paint over earlier ones where they overlap.
        DrawSeries(Vm.Chart1995, Color1995, padL, padT, plotW, plotH);
        DrawSeries(Vm.Chart2005, Color2005, padL, padT, plotW, plotH);
        DrawSeries(Vm.Chart2024, Color2024, padL, padT, plotW, plotH);
    }

    private void DrawSeries(
        IReadOnlyList<ComparisonChartPoint> series,
        Color color,
        double padL,
        double padT,
        double plotW,
        double plotH)
    {
        if (series.Count == 0)
            return;

        // The line and its dots share one brush.
        var brush = new SolidColorBrush(color);
        var geometry = new PathGeometry();
        var figure = new PathFigure
        {
            IsClosed = false,
        };

        for (int i = 0; i < series.Count; i++)
        {
            var p = series[i];
            double x = padL + p.X * plotW;
            // Y is inverted for screen space: Y=1 lands at padT, Y=0 on the axis; with the sizes
            // above, X=0.5 gives x=150.
            double y = padT + (1.0 - p.Y) * plotH;
            var point = new Windows.Foundation.Point(x, y);

            // The first point starts the figure and later points add segments, so a single-point
            // series shows only its dot.
            if (i == 0)
                figure.StartPoint = point;
            else
                figure.Segments.Add(new LineSegment { Point = point });
        }

        geometry.Figures.Add(figure);

        ChartCanvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = 2.5,
            StrokeLineJoin = PenLineJoin.Round,
        });

        foreach (var p in series)
        {
            double x = padL + p.X * plotW;
            double y = padT + (1.0 - p.Y) * plotH;
            var dot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = brush,
            };
            // Offsetting by half the 6-pixel size centres each dot on its point.
            Canvas.SetLeft(dot, x - 3);
            Canvas.SetTop(dot, y - 3);
            ChartCanvas.Children.Add(dot);
        }
    }
}
