/*
 * A control that draws one of a fixed set of 24×24 line icons, chosen by name, centred and scaled
 * into a square that fits its bounds. The path data is parsed once into shared static geometries,
 * and Render looks up the current Kind and draws it with the Stroke brush. Changing Kind or Stroke
 * triggers a redraw. The "logo" kind is drawn as two filled shapes instead of an outline.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dalneto.Desktop;

public sealed class DalnetoIcon : Control
{
    /// <summary>
    /// Defaults to "connection", which is also the geometry Render falls back to for a null or
    /// unknown name.
    /// </summary>
    public static readonly StyledProperty<string> KindProperty =
        AvaloniaProperty.Register<DalnetoIcon, string>(nameof(Kind), "connection");

    /// <summary>
    /// Defaults to white, and Render substitutes white when the value is null, so an icon never
    /// draws without a pen brush.
    /// </summary>
    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<DalnetoIcon, IBrush?>(nameof(Stroke), Brushes.White);

    /// <summary>
    /// The logo's two parts are kept separate so the beam can be drawn at lower opacity than the
    /// body.
    /// </summary>
    private static readonly StreamGeometry LogoBody = StreamGeometry.Parse("M4.5 5.25H7.5V15.75H12.75V18.75H4.5Z");
    private static readonly StreamGeometry LogoBeam = StreamGeometry.Parse("M9.75 5.25H12.75L16.5 12V5.25H19.5V18.75H16.5L12.75 12V13.5H9.75Z");

    /// <summary>
    /// Every path is in a 24-unit coordinate space that Render scales to the control's size. "logo"
    /// maps to the body only so the lookup succeeds; Render draws both parts itself.
    /// </summary>
    private static readonly Dictionary<string, StreamGeometry> Paths = new()
    {
        ["trash"] = StreamGeometry.Parse("M5 7H19 M9 7V4H15V7 M7 7L8 20H16L17 7 M10 10V17 M14 10V17"),
        ["star"] = StreamGeometry.Parse("M12 3L14.8 8.7L21 9.6L16.5 14L17.6 20.2L12 17.3L6.4 20.2L7.5 14L3 9.6L9.2 8.7Z"),
        ["monitor"] = StreamGeometry.Parse("M4 4H20V16H4Z M9 20H15 M12 16V20"),
        ["sun"] = StreamGeometry.Parse("M8 12A4 4 0 1 0 16 12A4 4 0 1 0 8 12 M12 2V4 M12 20V22 M2 12H4 M20 12H22 M5 5L6.5 6.5 M17.5 17.5L19 19 M5 19L6.5 17.5 M17.5 6.5L19 5"),
        ["moon"] = StreamGeometry.Parse("M20.5 14.5A9 9 0 0 1 9.5 3.5A8.5 8.5 0 1 0 20.5 14.5"),
        ["connection"] = StreamGeometry.Parse("M12 3V11 M6 5.4 A8.5 8.5 0 1 0 18 5.4"),
        ["subscription"] = StreamGeometry.Parse("M6 4H18Q20 4 20 6V18Q20 20 18 20H6Q4 20 4 18V6Q4 4 6 4 M8 9H16 M8 13H16 M8 17H12"),
        ["settings"] = StreamGeometry.Parse("M4 7H10 M14 7H20 M4 17H14 M18 17H20 M12 4V10 M16 14V20"),
        ["support"] = StreamGeometry.Parse("M4 13V11A8 8 0 0 1 20 11V15Q20 20 15 20H12 M4 11H6V16H4Q2 16 2 14V13Q2 11 4 11 M20 11H18V16H20Q22 16 22 14V13Q22 11 20 11"),
        ["plus"] = StreamGeometry.Parse("M12 5V19 M5 12H19"),
        ["refresh"] = StreamGeometry.Parse("M19 8A8 8 0 1 0 19.5 16 M19 3V8H14"),
        ["arrow"] = StreamGeometry.Parse("M5 12H19 M13 6L19 12L13 18"),
        ["external"] = StreamGeometry.Parse("M10 4H5Q3 4 3 6V19Q3 21 5 21H18Q20 21 20 19V14 M14 3H21V10 M21 3L11 13"),
        ["globe"] = StreamGeometry.Parse("M3 12A9 9 0 1 0 21 12A9 9 0 1 0 3 12 M3 12H21 M12 3C6 8 6 16 12 21C18 16 18 8 12 3"),
        ["shield"] = StreamGeometry.Parse("M12 3L20 6V11C20 17 16 20 12 22C8 20 4 17 4 11V6Z M8 12L11 15L16 9"),
        ["clock"] = StreamGeometry.Parse("M3 12A9 9 0 1 0 21 12A9 9 0 1 0 3 12 M12 6V12L16 14"),
        ["activity"] = StreamGeometry.Parse("M2 12H6L9 5L13 19L16 10L18 12H22"),
        ["download"] = StreamGeometry.Parse("M12 3V15 M7 10L12 15L17 10 M4 16V20H20V16"),
        ["history"] = StreamGeometry.Parse("M4 8A9 9 0 1 1 3 14 M4 3V8H9 M12 6V12L16 14"),
        ["logo"] = LogoBody
    };

    public string Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    static DalnetoIcon()
    {
        // Without this, setting Kind or Stroke would not invalidate the visual, and the old icon
        // would stay until some other redraw.
        AffectsRender<DalnetoIcon>(KindProperty, StrokeProperty);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Kind is null || !Paths.TryGetValue(Kind, out var geometry))
        {
            geometry = Paths["connection"];
        }

        // Uses the shorter side so the square icon fits. For example, 40×24 bounds give size 24,
        // an 8-unit horizontal offset and a scale of 1.
        var size = Math.Min(Bounds.Width, Bounds.Height);
        var translate = Matrix.CreateTranslation((Bounds.Width - size) / 2d, (Bounds.Height - size) / 2d);
        var scale = Matrix.CreateScale(size / 24d, size / 24d);
        // Points are scaled into the square first and then shifted to centre it.
        using (context.PushTransform(scale * translate))
        {
            if (Kind == "logo")
            {
                context.DrawGeometry(Stroke ?? Brushes.White, null, LogoBody);
                using (context.PushOpacity(0.65))
                {
                    context.DrawGeometry(Stroke ?? Brushes.White, null, LogoBeam);
                }

                return;
            }

            // Only the star is filled, with Stroke, so a null Stroke leaves it as an outline. The
            // 1.65 pen width is in icon units and scales with the control.
            context.DrawGeometry(
                Kind == "star" ? Stroke : null,
                new Pen(Stroke ?? Brushes.White, 1.65, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
                geometry);
        }
    }
}
