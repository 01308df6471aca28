/*
 * Exercises the update and branding pipeline against real signed documents. A Python publisher
 * script under stubs signs release and brand documents, and a local stub server, named by
 * environment variables, serves feeds and packages. UpdateCoordinator, SignedDocuments and
 * ProductIdentity are checked against both. Each test instance gets its own temp folder holding an
 * installation whose Dalneto.exe reads "old", and Dispose deletes the folder. Zip builds packages,
 * and Release and Brand run the publisher and return the signed JSON text.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using Xunit;

namespace Dalneto.Tests;

// The signed documents come from stubs/publisher (openssl), so .NET is checked against the format
// a publisher really writes.
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Resolved once for the class by walking up from the test binaries' folder until a
    /// stubs/publisher file appears.
    /// </summary>
    static readonly string Stubs = FindStubs();
    /// <summary>
    /// Files written into this folder become reachable under Server, which is how feeds and
    /// packages are served.
    /// </summary>
    static readonly string Served = Environment.GetEnvironmentVariable("DALNETO_STUB_ROOT")!;
    static readonly string Server = Environment.GetEnvironmentVariable("DALNETO_STUB_URL")!;
    /// <summary>
    /// An instance field, so every test gets a fresh folder that Dispose removes.
    /// </summary>
    readonly string temp = Directory.CreateTempSubdirectory("dalneto-update-").FullName;
    readonly string root;

    public UpdateTests()
    {
        // An installation laid out as on Windows.
        root = Directory.CreateDirectory(Path.Combine(temp, "Dalneto")).FullName;
        // The "old" content lets later assertions tell which version sits in root.
        File.WriteAllText(Path.Combine(root, "Dalneto.exe"), "old");
    }

    public void Dispose() => Directory.Delete(temp, true);

    [Fact]
    public async Task FeedOffersNewerVersion()
    {
        var package = Zip("p.zip", ("Dalneto.exe", "new"));
        File.WriteAllText(Path.Combine(Served, "update-tests-feed"), Release(package, "1.1.0"));
        var document = await UpdateCoordinator.FetchManifestAsync(Server + "/update-tests-feed", CancellationToken.None);
        // Verification checks the document against the current app id, the current version and the
        // present time, and Bytes must equal the zip's length.
        var manifest = SignedDocuments.Release(document, Branding.PublicKey, ProductIdentity.Current.AppId,
            UpdateCoordinator.CurrentVersion, DateTimeOffset.UtcNow, true);
        Assert.Equal("1.1.0", manifest.Version);
        Assert.Equal(new FileInfo(package).Length, manifest.Bytes);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task PreparesOfferedOrLocalPackageBesideInstallation(bool local)
    {
        // The nested entry checks that subfolders are extracted, not only top-level files.
        var package = Zip("p.zip", ("Dalneto.exe", "new"), ("lib/core.dll", "core"));
        File.Copy(package, Path.Combine(Served, "update-tests-package.zip"), true);
        // When local, the envelope carries no URL and the package path goes straight to
        // PrepareAsync. Otherwise the publisher embeds the served URL, and PrepareAsync downloads
        // from it.
        var envelope = local ? Release(package, "1.1.0") : Release(package, "1.1.0", "--url", Server + "/update-tests-package.zip");

        var prepared = await UpdateCoordinator.PrepareAsync(envelope, local ? package : null, CancellationToken.None, root, Branding.PublicKey);

        Assert.Equal(("1.1.0", root), (prepared.Version, prepared.InstallRoot));
        // Workspaces live in a ".Dalneto.updates" folder beside the installation root, inside temp
        // and not inside root.
        Assert.Equal(Path.Combine(temp, ".Dalneto.updates"), Path.GetDirectoryName(prepared.Workspace));
        Assert.Equal("new", File.ReadAllText(Path.Combine(prepared.Workspace, "next", "Dalneto.exe")));
        Assert.True(File.Exists(Path.Combine(prepared.Workspace, "next", "lib", "core.dll")));
        // The signed envelope is kept verbatim next to the extracted files.
        Assert.Equal(envelope, File.ReadAllText(Path.Combine(prepared.Workspace, "release.signed.json")));
        // Web defaults read the camelCase property names.
        var plan = JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(Path.Combine(prepared.Workspace, "plan.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // The plan's nonce is the workspace folder name, and OwnerPid is this test process.
        Assert.Equal((root, "1.1.0", Path.GetFileName(prepared.Workspace), "pro.syberio.vpn", Environment.ProcessId),
            (plan.Root, plan.Version, plan.Nonce, plan.AppId, plan.OwnerPid));
    }

    [Theory]
    [InlineData("tampered", "контрольная сумма не совпадает")]
    [InlineData("signature", "Подпись документа недействительна.")]
    [InlineData("expired", "Срок действия подписанного документа истёк.")]
    [InlineData("app", "Документ выпущен для другого приложения.")]
    [InlineData("purpose", "Это не документ обновления.")]
    [InlineData("older", "Версия 1.0.0 не новее установленной (1.0.0).")]
    [InlineData("malformed", "Подписанный документ повреждён.")]
    [InlineData("escape", "Пакет содержит файлы вне папки обновления.")]
    public async Task RefusesBadDocumentsAndPackages(string fault, string message)
    {
        var package = Zip("p.zip", ("Dalneto.exe", "new"));
        // Each case produces one defect. In "escape", package is reassigned, so the zip with a
        // parent-relative entry is also the one handed to PrepareAsync.
        var envelope = fault switch
        {
            "expired" => Release(package, "1.1.0", "--days", "-1"),
            "app" => Release(package, "1.1.0", "--app-id", "example.other"),
            "purpose" => Brand(),
            "older" => Release(package, "1.0.0"),
            "malformed" => """{"document": "not base64"}""",
            "escape" => Release(package = Zip("escape.zip", ("Dalneto.exe", "new"), ("../escaped.txt", "x")), "1.1.0"),
            _ => Release(package, "1.1.0"),
        };
        // A valid signature from the 1.2.0 release is placed over the 1.1.0 document, so only the
        // signature check can reject it.
        if (fault == "signature")
        {
            // The document of one release under the signature of another.
            var signed = JsonSerializer.Deserialize<Dictionary<string, string>>(envelope)!;
            signed["signature"] = JsonSerializer.Deserialize<Dictionary<string, string>>(Release(package, "1.2.0"))!["signature"];
            envelope = JsonSerializer.Serialize(signed);
        }
        if (fault == "tampered")
        {
            // Same size, one byte changed.
            var bytes = File.ReadAllBytes(package);
            // Flipping the low bit of the last byte keeps the length, so a size comparison alone
            // would still pass and the checksum must catch it.
            bytes[^1] ^= 1;
            File.WriteAllBytes(package, bytes);
        }

        var error = await Assert.ThrowsAsync<ProfileException>(() =>
            UpdateCoordinator.PrepareAsync(envelope, package, CancellationToken.None, root, Branding.PublicKey));

        Assert.Contains(message, error.Message);
        // A refused update leaves no workspace behind.
        var bucket = Path.Combine(temp, ".Dalneto.updates");
        // The bucket may not exist at all if refusal came before anything was created. If it does
        // exist, it must hold no folders.
        Assert.Empty(Directory.Exists(bucket) ? Directory.GetDirectories(bucket) : []);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SwapKeepsNewVersionOnlyWhenItStarts(bool starts)
    {
        // The workspace is laid out by hand as PrepareAsync leaves it, so SwapAsync is tested
        // alone.
        var workspace = Path.Combine(temp, ".Dalneto.updates", Guid.NewGuid().ToString("N"));
        var next = Directory.CreateDirectory(Path.Combine(workspace, "next")).FullName;
        File.WriteAllText(Path.Combine(next, "Dalneto.exe"), "new");
        var launched = new List<string>();

        // The callback launches from a folder. It records the Dalneto.exe text it finds there and
        // reports success according to starts.
        var swap = UpdateCoordinator.SwapAsync(root, next, Path.Combine(workspace, "previous"), folder =>
        {
            launched.Add(File.ReadAllText(Path.Combine(folder, "Dalneto.exe")));
            return Task.FromResult(starts);
        });

        if (starts)
        {
            // On success, the old installation is moved into previous.
            await swap;
            Assert.Equal(["new"], launched);
            Assert.Equal("old", File.ReadAllText(Path.Combine(workspace, "previous", "Dalneto.exe")));
        }
        else
        {
            // On failure, the callback runs twice: first for the new files, then for the restored
            // old ones.
            Assert.Equal("Новая версия не запустилась.", (await Assert.ThrowsAsync<ProfileException>(() => swap)).Message);
            // The previous version is back in place and started again.
            Assert.Equal(["new", "old"], launched);
        }
        // Root ends with the new files only if the new version started.
        Assert.Equal(starts ? "new" : "old", File.ReadAllText(Path.Combine(root, "Dalneto.exe")));
    }

    [Fact]
    public void SignedBrandChangesIdentityUntilItExpires()
    {
        // The options override the app id, the name and the accent. The endpoint URLs checked
        // below are not passed, so they come from the publisher's brand document.
        var brand = Brand("--app-id", "example.brand", "--name", "Stand-in Brand", "--accent", "#FF8800");
        File.WriteAllText(Path.Combine(temp, "brand.signed.json"), brand);

        var identity = ProductIdentity.Load(temp, Branding.PublicKey, DateTimeOffset.UtcNow);
        // Two years on, the brand has expired, so Load returns the default identity.
        var expired = ProductIdentity.Load(temp, Branding.PublicKey, DateTimeOffset.UtcNow.AddYears(2));

        Assert.Equal(("example.brand", "Stand-in Brand", "#FF8800"), (identity.AppId, identity.Name, identity.Accent));
        Assert.Equal(("https://127.0.0.1:47443/feed", "https://127.0.0.1:47443/reports", "https://127.0.0.1:47443/support"),
            (identity.UpdateUrl, identity.ReportUrl, identity.SupportUrl));
        Assert.Equal(ProductIdentity.Current, expired);
        Assert.Equal("pro.syberio.vpn", ProductIdentity.Current.AppId);
    }

    [Fact]
    public void RolloutIsStablePerInstallationAndFollowsPercentage()
    {
        // There are 400 distinct keys shaped as installation path, then "|", then user.
        var keys = Enumerable.Range(0, 400).Select(i => $"C:\\Apps\\Dalneto{i}|user").ToList();
        // Only Rollout varies between calls, and the same key always yields the same answer for a
        // given percentage.
        int Eligible(int percent) => keys.Count(key => SignedDocuments.RolloutEligible(
            new ReleaseManifest("a", "1.1.0", 1, "", DateTimeOffset.MaxValue, Rollout: percent), key));

        Assert.Equal((0, 400), (Eligible(0), Eligible(100)));
        // The range of 150–250 allows for the hash spreading keys unevenly around the ideal 200.
        Assert.InRange(Eligible(50), 150, 250);
    }

    string Zip(string name, params (string Name, string Text)[] files)
    {
        var path = Path.Combine(temp, name);
        // Disposing the archive at method end writes the central directory. Each entry's writer is
        // disposed at the end of its loop iteration.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in files)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
        return path;
    }

    /// <summary>
    /// The publisher receives "release", the package path and the version, followed by any extra
    /// options.
    /// </summary>
    string Release(string package, string version, params string[] options) => Publish(["release", package, version], options);

    string Brand(params string[] options) => Publish(["brand"], options);

    string Publish(string[] command, string[] options)
    {
        // A unique output name stops several documents signed in one test from overwriting each
        // other.
        var output = Path.Combine(temp, Guid.NewGuid().ToString("N") + ".signed.json");
        var start = new ProcessStartInfo("python3") { RedirectStandardError = true };
        // The argument order is script, command words, output path, then options.
        foreach (var argument in (string[])[Path.Combine(Stubs, "publisher"), .. command, output, .. options])
        {
            start.ArgumentList.Add(argument);
        }
        using var process = Process.Start(start)!;
        // Standard error is drained before WaitForExit, so a full pipe cannot stall the child.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The publisher's stderr becomes the assertion message on failure.
        Assert.True(process.ExitCode == 0, error);
        return File.ReadAllText(output);
    }

    static string FindStubs()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // If no ancestor holds the file, Parent eventually becomes null and the loop stops with an
        // exception.
        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "publisher")))
        {
            folder = folder.Parent!;
        }
        return Path.Combine(folder.FullName, "stubs");
    }
}
