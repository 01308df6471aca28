/*
 * Downloads a signed release, stages it beside the install folder, and swaps it in from a helper
 * copy of the app. FetchManifestAsync returns the signed envelope text. PrepareAsync verifies it,
 * obtains and extracts the package into a GUID-named workspace, and writes plan.json. LaunchHelper
 * starts a copy of the installed binaries with that GUID. ApplyFromHelperAsync waits for the
 * original process to exit, re-verifies everything and calls SwapAsync. The new version then calls
 * MarkReady, whose "ready" file the helper polls. The two processes share state only through files
 * in that workspace, so the steps must run in this order.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class UpdateCoordinator
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, and the same options both
    /// write and read plan.json, so the two processes agree on its shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Three components, e.g. "2.1.0"; passed to SignedDocuments.Release as the version being
    /// replaced.
    /// </summary>
    public static string CurrentVersion => typeof(UpdateCoordinator).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// The URL goes through SubscriptionClient.ValidateUrl, the whole request has a 20-second
    /// limit, and the body is capped at 512 KiB before UTF-8 decoding.
    /// </summary>
    public static async Task<string> FetchManifestAsync(string address, CancellationToken ct)
    {
        var uri = SubscriptionClient.ValidateUrl(address);
        using var client = Client(TimeSpan.FromSeconds(20));
        // ResponseHeadersRead returns before the body is buffered, so ReadLimited can enforce the
        // size cap while streaming.
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var output = new MemoryStream();
        await ReadLimited(response, output, 512 * 1024, ct);
        return Encoding.UTF8.GetString(output.ToArray());
    }

    public static async Task<PreparedUpdate> PrepareAsync(
        string envelope, string? localArchive, CancellationToken ct,
        string? installation = null, string? publicKey = null)
    {
        var manifest = SignedDocuments.Release(
            envelope, publicKey ?? Branding.PublicKey, ProductIdentity.Current.AppId,
            CurrentVersion, DateTimeOffset.UtcNow);
        // Trimming the trailing separator makes GetFileName return the folder name:
        // "C:\Apps\Dalneto\" becomes "C:\Apps\Dalneto", giving the bucket
        // "C:\Apps\.Dalneto.updates".
        var root = Path.GetFullPath(installation ?? AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar);
        if (!File.Exists(Path.Combine(root, "Dalneto.exe")))
        {
            throw new ProfileException(L10n.Text(
                "Обновление доступно в распакованной сборке приложения."));
        }
        // The rollout key joins the install path and the user name with "|", so each user of each
        // install folder is judged separately.
        if (!SignedDocuments.RolloutEligible(
            manifest, root + "|" + Environment.UserName))
        {
            throw new ProfileException(L10n.Text(
                "Обновление выпускается поэтапно и пока недоступно этой установке."));
        }
        EnsureNoLinks(root);
        var parent = Directory.GetParent(root)?.FullName
            ?? throw new ProfileException(L10n.Text("Нельзя обновить эту папку."));
        // ValidateWorkspace later requires exactly this ".<folder>.updates" sibling naming.
        var bucket = Path.Combine(parent, "." + Path.GetFileName(root) + ".updates");
        Directory.CreateDirectory(bucket);
        EnsureNoLinks(bucket);
        // The 32-hex-digit "N" name doubles as the nonce passed to the helper and back to the new
        // version.
        var workspace = Path.Combine(bucket, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workspace);
        var archive = Path.Combine(workspace, "package.zip");
        try
        {
            if (localArchive is not null)
            {
                var info = new FileInfo(localArchive);
                // A local package must match manifest.Bytes exactly before anything is copied.
                if (info.Length != manifest.Bytes)
                {
                    throw new ProfileException(L10n.Text("Размер пакета не совпадает."));
                }
                await using var source = File.OpenRead(localArchive);
                await using var target = File.Create(archive);
                await source.CopyToAsync(target, ct);
            }
            else
            {
                if (manifest.Url is null)
                {
                    throw new ProfileException(L10n.Text(
                        "Для этого обновления выберите локальный ZIP-пакет."));
                }
                using var client = Client(TimeSpan.FromMinutes(5));
                using var response = await client.GetAsync(
                    manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                await using var target = File.Create(archive);
                // ReadLimited only rejects more than manifest.Bytes, so a shorter download passes
                // this step.
                await ReadLimited(response, target, manifest.Bytes, ct);
            }
            await UpdatePackage.VerifyAsync(archive, manifest, ct);
            await UpdatePackage.ExtractAsync(archive, Path.Combine(workspace, "next"), ct);
            // The envelope is kept so the helper can verify the release again on its own.
            await File.WriteAllTextAsync(Path.Combine(workspace, "release.signed.json"), envelope, ct);
            PreserveBrand(root, Path.Combine(workspace, "next"), manifest.AppId, publicKey ?? Branding.PublicKey);
            var ownerPid = Environment.ProcessId;
            // The PID plus the UTC start time lets the helper tell this process apart from a later
            // one that reuses the PID.
            var started = Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks;
            var plan = new UpdatePlan(
                root, manifest.Version, ownerPid, started,
                Path.GetFileName(workspace), manifest.AppId);
            await File.WriteAllTextAsync(
                Path.Combine(workspace, "plan.json"),
                JsonSerializer.Serialize(plan, Json), ct);
            return new PreparedUpdate(workspace, root, manifest.Version);
        }
        catch
        {
            // Only the new workspace is removed, and the bucket is left in place. The original
            // exception is rethrown.
            DeleteOwnedWorkspace(workspace, bucket);
            throw;
        }
    }

    /// <summary>
    /// The live brand document is preferred over the one bundled in the package. If neither exists,
    /// only one specific app id may continue unbranded. The chosen document must be at most 512
    /// KiB, verify against the key, and carry the expected app id. When the live copy was used, it
    /// overwrites the bundled one, so the installed brand carries into the new version.
    /// </summary>
    private static void PreserveBrand(string current, string next, string appId, string publicKey)
    {
        var live = Path.Combine(current, "brand.signed.json");
        var bundled = Path.Combine(next, "brand.signed.json");
        var document = File.Exists(live) ? live : bundled;
        if (!File.Exists(document))
        {
            if (appId != "pro.syberio.vpn")
            {
                throw new ProfileException(L10n.Text("Параметры подписанного бренда недействительны."));
            }
            return;
        }
        if (new FileInfo(document).Length > 512 * 1024)
        {
            throw new ProfileException(L10n.Text("Документ бренда слишком большой."));
        }
        var brand = SignedDocuments.Brand(
            File.ReadAllText(document), publicKey, DateTimeOffset.UtcNow);
        if (brand.AppId != appId)
        {
            throw new ProfileException(L10n.Text("Параметры подписанного бренда недействительны."));
        }
        if (document == live)
        {
            File.Copy(live, bundled, true);
        }
    }

    /// <summary>
    /// Only top-level .exe, .dll and .json files are copied, with no subfolders, so the helper runs
    /// outside the folder it will move. File.Copy does not overwrite, so calling this twice for one
    /// workspace throws on the second copy.
    /// </summary>
    public static void LaunchHelper(PreparedUpdate prepared)
    {
        ValidateWorkspace(prepared.Workspace, prepared.InstallRoot);
        var helper = Path.Combine(prepared.Workspace, "helper");
        Directory.CreateDirectory(helper);
        foreach (var source in Directory.EnumerateFiles(prepared.InstallRoot))
        {
            var extension = Path.GetExtension(source);
            if (extension is ".exe" or ".dll" or ".json")
            {
                File.Copy(source, Path.Combine(helper, Path.GetFileName(source)));
            }
        }
        // The only argument is the workspace folder name, which is the nonce.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(helper, "Dalneto.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = helper,
            ArgumentList = { "--apply-update", Path.GetFileName(prepared.Workspace) },
        });
        if (process is null)
        {
            throw new ProfileException(L10n.Text("Не удалось запустить установку обновления."));
        }
    }

    /// <summary>
    /// Runs inside the helper. The workspace is derived from the helper's own location, which must
    /// be "&lt;bucket&gt;\&lt;nonce&gt;\helper", so the nonce argument cannot point elsewhere.
    /// </summary>
    public static async Task ApplyFromHelperAsync(string nonce)
    {
        if (!Guid.TryParseExact(nonce, "N", out _))
        {
            throw new InvalidDataException();
        }
        var helper = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var workspace = Directory.GetParent(helper)!.FullName;
        if (Path.GetFileName(helper) != "helper" || Path.GetFileName(workspace) != nonce)
        {
            throw new InvalidDataException();
        }
        var planFile = Path.Combine(workspace, "plan.json");
        // plan.json is capped at 8 KiB before it is deserialized.
        if (new FileInfo(planFile).Length > 8 * 1024)
        {
            throw new InvalidDataException();
        }
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(planFile), Json)
            ?? throw new InvalidDataException();
        // This check ties plan.Root to the bucket that actually contains this workspace, so a plan
        // cannot name an unrelated folder.
        ValidateWorkspace(workspace, plan.Root);
        if (plan.Nonce != nonce || plan.AppId != ProductIdentity.Current.AppId)
        {
            throw new InvalidDataException();
        }
        try
        {
            // GetProcessById throws ArgumentException when no such process runs; the empty catch
            // treats that as the owner having already exited. A live owner must match both start
            // time and executable path. If it hasn't exited within 60 seconds, the cancellation
            // exception is not caught and the apply stops.
            using var owner = Process.GetProcessById(plan.OwnerPid);
            if (owner.StartTime.ToUniversalTime().Ticks != plan.OwnerStarted
                || !Path.GetFullPath(owner.MainModule!.FileName)
                    .Equals(Path.Combine(plan.Root, "Dalneto.exe"), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException();
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await owner.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException)
        {
        }
        // Re-verification uses Branding.PublicKey, not any key override that was given to
        // PrepareAsync.
        var manifest = SignedDocuments.Release(
            await File.ReadAllTextAsync(Path.Combine(workspace, "release.signed.json")),
            Branding.PublicKey, plan.AppId, CurrentVersion, DateTimeOffset.UtcNow);
        await UpdatePackage.VerifyAsync(Path.Combine(workspace, "package.zip"), manifest);
        // The package is extracted fresh into "verified" rather than reusing the "next" folder
        // left by PrepareAsync.
        var verified = Path.Combine(workspace, "verified");
        await UpdatePackage.ExtractAsync(Path.Combine(workspace, "package.zip"), verified);
        PreserveBrand(plan.Root, verified, plan.AppId, Branding.PublicKey);
        // The launch callback starts the new executable with "--updated <nonce>" and polls every
        // 250 ms, up to 120 times (about 30 seconds), for the "ready" file. It returns false if
        // the child exits first, or kills the child and returns false on timeout.
        await SwapAsync(plan.Root, verified, Path.Combine(workspace, "previous"), async root =>
        {
            var startInfo = new ProcessStartInfo(Path.Combine(root, "Dalneto.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = root,
            };
            startInfo.ArgumentList.Add("--updated");
            startInfo.ArgumentList.Add(nonce);
            using var child = Process.Start(startInfo);
            if (child is null)
            {
                return false;
            }
            for (var attempt = 0; attempt < 120; attempt++)
            {
                await Task.Delay(250);
                if (File.Exists(Path.Combine(workspace, "ready")))
                {
                    return true;
                }
                if (child.HasExited)
                {
                    return false;
                }
            }
            if (!child.HasExited)
            {
                child.Kill();
                await child.WaitForExitAsync();
            }
            return false;
        });
        // Written only after SwapAsync returns without throwing.
        var completed = Path.Combine(workspace, "completed");
        await File.WriteAllTextAsync(completed, DateTimeOffset.UtcNow.ToString("O"));
    }

    /// <summary>
    /// next and backup must be siblings inside a validated workspace, and backup must not exist
    /// yet. On any failure after root is moved, including launch returning false, whatever sits at
    /// root goes to "failed-&lt;guid&gt;", the backup is moved back, and the old version is
    /// relaunched before the exception is rethrown.
    /// </summary>
    public static async Task SwapAsync(
        string root, string next, string backup, Func<string, Task<bool>> launch)
    {
        root = Path.GetFullPath(root);
        next = Path.GetFullPath(next);
        backup = Path.GetFullPath(backup);
        ValidateWorkspace(Path.GetDirectoryName(backup)!, root);
        if (Path.GetDirectoryName(next) != Path.GetDirectoryName(backup) || Directory.Exists(backup))
        {
            throw new InvalidDataException();
        }
        EnsureNoLinks(root);
        EnsureNoLinks(next);
        // This move is outside the try: if it fails, nothing has moved and nothing needs
        // restoring.
        Directory.Move(root, backup);
        try
        {
            Directory.Move(next, root);
            if (!await launch(root))
            {
                throw new ProfileException(L10n.Text("Новая версия не запустилась."));
            }
        }
        catch
        {
            if (Directory.Exists(root))
            {
                var failed = Path.Combine(Path.GetDirectoryName(backup)!, "failed-" + Guid.NewGuid().ToString("N"));
                Directory.Move(root, failed);
            }
            Directory.Move(backup, root);
            // The relaunch outcome is ignored so the original failure is what propagates.
            try { await launch(root); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Called by the newly started version. Because it now runs from the install root, it rebuilds
    /// the same bucket path the helper used. It returns silently for a malformed nonce or a
    /// workspace without plan.json.
    /// </summary>
    public static void MarkReady(string nonce)
    {
        if (!Guid.TryParseExact(nonce, "N", out _))
        {
            return;
        }
        var root = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var workspace = Path.Combine(Directory.GetParent(root)!.FullName, "." + Path.GetFileName(root) + ".updates", nonce);
        if (!Directory.Exists(workspace) || !File.Exists(Path.Combine(workspace, "plan.json")))
        {
            return;
        }
        ValidateWorkspace(workspace, root);
        File.WriteAllText(Path.Combine(workspace, "ready"), nonce);
    }

    /// <summary>
    /// For root "C:\Apps\Dalneto", the workspace must be "C:\Apps\.Dalneto.updates\&lt;32 hex
    /// digits&gt;". Names are compared case-insensitively, and then no link may appear on the
    /// workspace path.
    /// </summary>
    internal static void ValidateWorkspace(string workspace, string root)
    {
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        workspace = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar);
        var bucket = Directory.GetParent(workspace)
            ?? throw new InvalidDataException();
        var parent = Directory.GetParent(root)
            ?? throw new InvalidDataException();
        if (!Guid.TryParseExact(Path.GetFileName(workspace), "N", out _)
            || !bucket.Name.Equals("." + Path.GetFileName(root) + ".updates", StringComparison.OrdinalIgnoreCase)
            || !bucket.Parent!.FullName.Equals(parent.FullName, StringComparison.OrdinalIgnoreCase))
        {
            throw new ProfileException(L10n.Text("Папка обновления не принадлежит этой установке."));
        }
        EnsureNoLinks(workspace);
    }

    /// <summary>
    /// Walks from the directory up to the drive root. Any existing level marked as a reparse point
    /// (symlink or junction) is rejected; levels that don't exist are skipped.
    /// </summary>
    internal static void EnsureNoLinks(string directory)
    {
        var cursor = new DirectoryInfo(Path.GetFullPath(directory));
        while (cursor is not null)
        {
            if (cursor.Exists && (cursor.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new ProfileException(L10n.Text("Обновление через ссылку на папку запрещено."));
            }
            cursor = cursor.Parent;
        }
    }

    /// <summary>
    /// Deletes only a GUID-named folder directly inside the bucket. Errors are swallowed so the
    /// caller's original exception is the one reported.
    /// </summary>
    private static void DeleteOwnedWorkspace(string workspace, string bucket)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(workspace)) != Path.GetFullPath(bucket)
            || !Guid.TryParseExact(Path.GetFileName(workspace), "N", out _))
        {
            return;
        }
        try
        {
            EnsureNoLinks(workspace);
            if (Directory.Exists(workspace))
            {
                Directory.Delete(workspace, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// With redirects off, a 3xx response fails EnsureSuccessStatusCode, so only the validated or
    /// manifest URL is fetched. Connecting is limited to 10 seconds, separate from the overall
    /// timeout.
    /// </summary>
    private static HttpClient Client(TimeSpan timeout)
    {
        return new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
        })
        {
            Timeout = timeout,
        };
    }

    /// <summary>
    /// A declared Content-Length over max fails at once. Actual bytes are still counted, since the
    /// header may be missing or wrong, and the chunk that crosses max is never written. With max
    /// 512 KiB and 80 KiB reads, the seventh full read (560 KiB) throws.
    /// </summary>
    private static async Task ReadLimited(
        HttpResponseMessage response, Stream output, long max, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength is { } length && length > max)
        {
            throw new ProfileException(L10n.Text("Файл обновления слишком большой."));
        }
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            if (total > max)
            {
                throw new ProfileException(L10n.Text("Файл обновления слишком большой."));
            }
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }
}
