/*
 * Draws a line chart of average MB/s for RAM, write and read tests across the most recent
 * benchmark runs. SetData filters and groups history entries into at most twelve runs, and
 * SetLabels replaces the legend and empty-state text; both call Invalidate so the control
 * repaints. OnPaint draws the legend, then either the empty text or axes scaled to a rounded-up
 * maximum, the three series and the run labels. DrawSeries and DrawRunLabels use the same x
 * formula, so each run's points sit above its label.
 */
using System.Drawing.Drawing2D;
using SpeedTest.Models;

namespace SpeedTest.Controls;

public class PerformanceChartControl : UserControl
{
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Kept in ascending run-id order, and a run's index sets its x position; SetData rebuilds it.
    /// </summary>
    private readonly List<ChartRun> _runs = new();
    private string _ramName = "RAM";
    private string _writeName = "Write";
    private string _readName = "Read";
    private string _emptyText = "No data";

    public PerformanceChartControl()
    {
        InitializeComponent();
        // Repaints on resize, because the plot rectangle is derived from ClientSize on every
        // paint.
        ResizeRedraw = true;
    }

    public void SetLabels(string ramName, string writeName, string readName, string emptyText)
    {
        _ramName = ramName;
        _writeName = writeName;
        _readName = readName;
        _emptyText = emptyText;
        Invalidate();
    }

    public void SetData(IEnumerable<HistoryEntry> entries)
    {
        _runs.Clear();
        // Entries with zero iterations are dropped before grouping, and the descending sort with
        // Take(12) keeps the twelve highest run ids, which are then re-sorted ascending; for ids 1
        // to 15 the chart shows 4 through 15.
        foreach (IGrouping<long, HistoryEntry> group in entries.Where(x => x.Iterations > 0)
            .GroupBy(x => x.IdBenchmarkRun)
            .OrderByDescending(x => x.Key)
            .Take(12)
            .OrderBy(x => x.Key))
        {
            HistoryEntry first = group.First();
            _runs.Add(new ChartRun(
                group.Key,
                first.StartedLocal,
                AverageFor(group, "RAM"),
                AverageFor(group, "WRITE"),
                AverageFor(group, "READ")));
        }

        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // The left margin of 62 leaves room for the y-axis labels and the top margin of 46 for the
        // legend; Math.Max keeps both sizes at 10 or more on a very small control.
        Rectangle plot = new(62, 46, Math.Max(10, ClientSize.Width - 84), Math.Max(10, ClientSize.Height - 102));
        DrawLegend(e.Graphics);

        // The empty text also appears when runs exist but none has an average for any of the three
        // test codes.
        if (_runs.Count == 0 || !_runs.Any(x => x.Ram.HasValue || x.Write.HasValue || x.Read.HasValue))
        {
            TextRenderer.DrawText(e.Graphics, _emptyText, Font, plot, Color.FromArgb(100, 116, 139), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // The axis top is the largest average rounded up by NiceMaximum, so every value divided by
        // it is at most 1.
        double maximum = NiceMaximum(_runs.SelectMany(x => new[] { x.Ram, x.Write, x.Read }).Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty(1).Max());
        DrawAxes(e.Graphics, plot, maximum);
        DrawSeries(e.Graphics, plot, maximum, x => x.Ram, RamColor);
        DrawSeries(e.Graphics, plot, maximum, x => x.Write, WriteColor);
        DrawSeries(e.Graphics, plot, maximum, x => x.Read, ReadColor);
        DrawRunLabels(e.Graphics, plot);
    }

    private void DrawLegend(Graphics graphics)
    {
        int x = 62;
        DrawLegendItem(graphics, ref x, _ramName, RamColor);
        DrawLegendItem(graphics, ref x, _writeName, WriteColor);
        DrawLegendItem(graphics, ref x, _readName, ReadColor);
    }

    private void DrawLegendItem(Graphics graphics, ref int x, string text, Color color)
    {
        using SolidBrush brush = new(color);
        graphics.FillEllipse(brush, x, 17, 10, 10);
        Size size = TextRenderer.MeasureText(text, Font);
        TextRenderer.DrawText(graphics, text, Font, new Point(x + 15, 13), Color.FromArgb(51, 65, 85));
        // Advances past the 15 pixels of dot and gap plus 20 pixels of spacing, so the next item
        // starts after this text.
        x += size.Width + 35;
    }

    private void DrawAxes(Graphics graphics, Rectangle plot, double maximum)
    {
        using Pen grid = new(Color.FromArgb(226, 232, 240));
        using Pen axis = new(Color.FromArgb(148, 163, 184));

        for (int step = 0; step <= 4; step++)
        {
            // Draws five gridlines at 0, 25, 50, 75 and 100 percent of the height, labelled with
            // that fraction of maximum.
            int y = plot.Bottom - (int)Math.Round(plot.Height * step / 4.0);
            graphics.DrawLine(grid, plot.Left, y, plot.Right, y);
            string label = (maximum * step / 4.0).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            Rectangle labelRect = new(0, y - 10, plot.Left - 8, 20);
            TextRenderer.DrawText(graphics, label, Font, labelRect, Color.FromArgb(100, 116, 139), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        graphics.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
        graphics.DrawLine(axis, plot.Left, plot.Top, plot.Left, plot.Bottom);
    }

    private void DrawSeries(Graphics graphics, Rectangle plot, double maximum, Func<ChartRun, double?> selector, Color color)
    {
        List<PointF> points = new();
        for (int index = 0; index < _runs.Count; index++)
        {
            double? value = selector(_runs[index]);
            // A run with no value for this test is skipped, so the line joins the neighbouring
            // points directly across the gap.
            if (!value.HasValue)
            {
                continue;
            }

            // Spreads runs evenly from Left to Right and centres a single run; with three runs on
            // a width of 600 the offsets are 0, 300 and 600.
            float x = _runs.Count == 1 ? plot.Left + plot.Width / 2f : plot.Left + plot.Width * index / (float)(_runs.Count - 1);
            float y = plot.Bottom - (float)(plot.Height * value.Value / maximum);
            points.Add(new PointF(x, y));
        }

        if (points.Count == 0)
        {
            return;
        }

        using Pen pen = new(color, 2.5f) { LineJoin = LineJoin.Round };
        // DrawLines needs at least two points, so a lone value is drawn only as a dot.
        if (points.Count > 1)
        {
            graphics.DrawLines(pen, points.ToArray());
        }

        using SolidBrush brush = new(color);
        foreach (PointF point in points)
        {
            graphics.FillEllipse(brush, point.X - 4, point.Y - 4, 8, 8);
            graphics.DrawEllipse(Pens.White, point.X - 3, point.Y - 3, 6, 6);
        }
    }

    private void DrawRunLabels(Graphics graphics, Rectangle plot)
    {
        for (int index = 0; index < _runs.Count; index++)
        {
            float x = _runs.Count == 1 ? plot.Left + plot.Width / 2f : plot.Left + plot.Width * index / (float)(_runs.Count - 1);
            string label = $"#{_runs[index].RunId}";
            // A 56-pixel box centred on the run's x position, 9 pixels below the axis.
            Rectangle rect = new((int)x - 28, plot.Bottom + 9, 56, 20);
            TextRenderer.DrawText(graphics, label, Font, rect, Color.FromArgb(100, 116, 139), TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
        }
    }

    private static double? AverageFor(IEnumerable<HistoryEntry> entries, string testCode)
    {
        double[] values = entries.Where(x => x.TestCode == testCode && x.Iterations > 0).Select(x => x.AverageMegabytesPerSecond).ToArray();
        // Returns null rather than zero when the run has no matching entries, so no point is drawn
        // for that test.
        return values.Length == 0 ? null : values.Average();
    }

    private static double NiceMaximum(double value)
    {
        if (value <= 0)
        {
            return 1;
        }

        // Rounds up to 1, 2, 5 or 10 times a power of ten: 734 gives magnitude 100, normalized
        // 7.34 and result 1000, while 150 gives 200.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
        double normalized = value / magnitude;
        double nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return nice * magnitude;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        BackColor = Color.White;
        DoubleBuffered = true;
        MinimumSize = new Size(320, 180);
        Name = "PerformanceChartControl";
        Size = new Size(700, 260);
    }

    private static readonly Color RamColor = Color.FromArgb(37, 99, 235);
    private static readonly Color WriteColor = Color.FromArgb(234, 88, 12);
    private static readonly Color ReadColor = Color.FromArgb(22, 163, 74);

    /// <summary>
    /// A null average means the run had no entries with iterations for that test.
    /// </summary>
    private sealed record ChartRun(long RunId, DateTime Date, double? Ram, double? Write, double? Read);
}
