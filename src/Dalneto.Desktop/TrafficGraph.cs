using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

/// <summary>
/// The speed chart of the last minute: download in the accent colour, upload muted, both scaled
/// to the highest value shown.
/// </summary>
public sealed class TrafficGraph : Control
{
    private const int Capacity = 60;
    private readonly List<(double Upload, double Download)> samples = [];

    /// <summary>Adds one sample in bytes per second.</summary>
    public void Add(double uploadBytesPerSecond, double downloadBytesPerSecond)
    {
        samples.Add((uploadBytesPerSecond, downloadBytesPerSecond));
        if (samples.Count > Capacity) samples.RemoveAt(0);
        InvalidateVisual();
    }

    public void Reset()
    {
        samples.Clear();
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (samples.Count < 2) return;
        var peak = Math.Max(1, samples.Max(s => Math.Max(s.Upload, s.Download)));
        Draw(context, samples.Select(s => s.Upload).ToArray(), peak, "DalnetoMuted");
        Draw(context, samples.Select(s => s.Download).ToArray(), peak, "DalnetoAccent");
    }

    private void Draw(DrawingContext context, double[] values, double peak, string brushKey)
    {
        var brush = this.TryFindResource(brushKey, ActualThemeVariant, out var found) && found is IBrush b ? b : Brushes.Gray;
        var step = Bounds.Width / (Capacity - 1);
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            // The newest sample sits at the right edge.
            var left = Bounds.Width - step * (values.Length - 1);
            for (int i = 0; i < values.Length; i++)
            {
                var point = new Point(left + i * step, Bounds.Height - values[i] / peak * (Bounds.Height - 2) - 1);
                if (i == 0) figure.BeginFigure(point, false); else figure.LineTo(point);
            }
            figure.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(brush, 2), geometry);
    }
}
