using Avalonia;
using Avalonia.Controls;

namespace Dalneto.Desktop;

/// <summary>
/// The stock logo: the "logo" icon on a rounded tile of the accent colour. A brand with its own
/// PNG hides it.
/// </summary>
public sealed class BrandMark : Border
{
    public BrandMark()
    {
        Width = Height = 34;
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(5);
        Bind(BackgroundProperty, this.GetResourceObservable("DalnetoAccent"));
        var icon = new DalnetoIcon { Kind = "logo" };
        icon.Bind(DalnetoIcon.StrokeProperty, icon.GetResourceObservable("DalnetoOnAccent"));
        Child = icon;
    }

    protected override Type StyleKeyOverride => typeof(Border);
}
