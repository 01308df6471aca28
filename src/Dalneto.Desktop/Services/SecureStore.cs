using System.Security.Cryptography;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Keeps SavedState as JSON in one file, by default under the user's application-data folder
/// (it follows HOME on Linux). On Windows the bytes are protected with DPAPI for the current
/// user; elsewhere only the owner may read the file and its folder.
/// </summary>
public sealed class SecureStore
{
    readonly string path;

    /// <param name="path">The state file; null means Dalneto/state.dat in the application-data folder.</param>
    public SecureStore(string? path)
    {
        this.path = Path.GetFullPath(path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Dalneto", "state.dat"));
    }

    /// <summary>A fresh state when nothing was saved yet.</summary>
    public SavedState Load()
    {
        if (!File.Exists(path)) return new SavedState();
        try
        {
            var bytes = File.ReadAllBytes(path);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<SavedState>(bytes) ?? throw new JsonException();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or NotSupportedException)
        {
            throw new ProfileException(L10n.Text("Сохранённые настройки не удалось прочитать. Dalneto запущен с настройками по умолчанию."));
        }
    }

    /// <summary>
    /// Writes a temporary file beside the state and moves it over, so a failed write leaves the
    /// previous state whole. Throws on failure.
    /// </summary>
    public void Save(SavedState state)
    {
        var folder = Path.GetDirectoryName(path)!;
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(folder);
        else Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }
}
