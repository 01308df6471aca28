using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dalneto.Core;

namespace Dalneto.Desktop;

/// <summary>
/// {local:L10n 'Русский текст'} in XAML: the catalog resource of that source text
/// (Loc_ plus its hash), which the window fills in the current language and refreshes on a change.
/// </summary>
public sealed class L10nExtension(string source) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new DynamicResourceExtension(L10n.Key(source)).ProvideValue(serviceProvider);
}
