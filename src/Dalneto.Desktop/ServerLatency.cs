using Avalonia.Data.Converters;
using Dalneto.Core;

namespace Dalneto.Desktop;

public static class ServerLatency
{
    /// <summary>
    /// MeasuredLatency as the server list shows it: nothing before a check, "no answer" after a
    /// failed one.
    /// </summary>
    public static readonly IValueConverter Text = new FuncValueConverter<int?, string>(milliseconds
        => milliseconds is null ? "" : milliseconds < 0 ? L10n.Text("нет ответа") : L10n.Format("{0} мс", milliseconds));
}
