/*
 * Tests SubscriptionClient downloads against a local HTTPS server, along with the metadata reader,
 * the input normaliser and the name rules, all without a window. Serve writes a body, and
 * optionally a status and headers JSON file, under DALNETO_STUB_ROOT and returns its address under
 * the base URL. FixedTime pins GetUtcNow, so FetchedAt and Retry-After times can be compared
 * exactly. Endless gives a body that never ends, so the size cap can be tested without a server.
 */
using System.IO.Pipelines;
using System.Net;
using System.Text;
using Dalneto.Core;
using Xunit;

namespace Dalneto.Tests;

public class SubscriptionDownloadTests
{
    /// <summary>
    /// If DALNETO_STUB_URL is unset, this local address is used.
    /// </summary>
    static readonly string Stub = Environment.GetEnvironmentVariable("DALNETO_STUB_URL") ?? "https://127.0.0.1:47443";
    /// <summary>
    /// A Retry-After of 120 seconds resolves to 03:06:05 on this day, and the HTTP date resolves to
    /// 05:00:00, so both forms are checked against one instant.
    /// </summary>
    static readonly DateTimeOffset Now = new(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);

    sealed class FixedTime : TimeProvider { public override DateTimeOffset GetUtcNow() => Now; }

    /// <summary>
    /// Answers with a body of unknown length that never ends after its first 2 MB + 1 bytes, so
    /// only the cap while reading can stop the download before its deadline.
    /// </summary>
    sealed class Endless : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var pipe = new Pipe();
            // The writer receives MaxBytes + 1 zero bytes and is never completed, so the reader
            // never sees an end. The task is discarded so that SendAsync returns at once.
            _ = pipe.Writer.WriteAsync(new byte[SubscriptionParser.MaxBytes + 1].AsMemory(), ct).AsTask();
            var content = new StreamContent(pipe.Reader.AsStream());
            // With no declared length, only the count kept while reading can trip the limit.
            content.Headers.ContentLength = null;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    /// <summary>Writes a file for the stand-in server, with its status and headers, and returns its address.</summary>
    static string Serve(string body, string? headers = null)
    {
        var root = Environment.GetEnvironmentVariable("DALNETO_STUB_ROOT") ?? throw new InvalidOperationException("run under stubs/local-services");
        // The unique name keeps tests from overwriting each other's files.
        var name = "t-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(Path.Combine(root, name), body);
        // The headers file sits next to the body under the same name with ".headers.json" added.
        if (headers is not null) File.WriteAllText(Path.Combine(root, name + ".headers.json"), headers);
        return $"{Stub}/{name}";
    }

    [Fact]
    public async Task DownloadsServersAndProviderHeaders()
    {
        using var client = new SubscriptionClient(null, new FixedTime());
        var download = await client.DownloadAsync($"{Stub}/sub", CancellationToken.None);

        Assert.Equal(["vmess", "shadowsocks"], download.Import.Servers.Select(s => s.Protocol));
        // 3L << 30 is 3,221,225,472 bytes (3 GiB), and the total is 10 GiB.
        Assert.Equal(3L << 30, download.UsedBytes);
        Assert.Equal(10L << 30, download.TotalBytes);
        // Expiry is checked against the real clock, within 29 to 31 days, not against FixedTime.
        Assert.InRange(download.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddDays(29), DateTimeOffset.UtcNow.AddDays(31));
        Assert.Equal("Stand-in provider", download.ProviderName);
        Assert.Equal($"{Stub}/support", download.SupportUrl);
        Assert.Equal(Now, download.FetchedAt);
        // The address answered directly with no redirect, so no new address is suggested.
        Assert.Null(download.SuggestedUrl);
    }

    [Fact]
    public async Task FallbackAddressIsUsedWhenMainFails()
    {
        using var client = new SubscriptionClient();
        // The main address and the first fallback both fail, so the servers come from the last
        // address in the list.
        var download = await client.DownloadWithFallbackAsync($"{Stub}/missing", [$"{Stub}/missing-too", $"{Stub}/sub"], CancellationToken.None);
        Assert.Equal(2, download.Import.Servers.Count);
    }

    [Theory]
    [InlineData(429, "120")]
    [InlineData(503, "Wed, 02 Jan 2030 05:00:00 GMT")]
    public async Task RetryAfterReachesRetryAtThroughFallbacks(int status, string retryAfter)
    {
        // The triple-$ raw string keeps the JSON braces literal while {{{status}}} and
        // {{{retryAfter}}} are inserted.
        var main = Serve("", $$$"""{"status": {{{status}}}, "headers": {"Retry-After": "{{{retryAfter}}}"}}""");
        using var client = new SubscriptionClient(null, new FixedTime());

        // The fallback fails too, and the main address's refusal is the one reported.
        var error = await Assert.ThrowsAsync<SubscriptionRequestException>(
            () => client.DownloadWithFallbackAsync(main, [$"{Stub}/missing"], CancellationToken.None));
        // For 429, the retry time is Now plus 120 seconds. For 503, it is the HTTP date from the
        // header.
        Assert.Equal(status == 429 ? Now.AddSeconds(120) : new DateTimeOffset(2030, 1, 2, 5, 0, 0, TimeSpan.Zero), error.RetryAt);
    }

    [Theory]
    [InlineData("http", "HTTPS-ссылка")]
    [InlineData("redirect to http", "HTTPS-ссылка")]
    [InlineData("declared size", "превышает 2 МБ")]
    [InlineData("undeclared size", "превышает 2 МБ")]
    [InlineData("status", "ошибкой 404")]
    public async Task RefusesWithMessage(string kind, string message)
    {
        // Only the undeclared-size case uses Endless, which answers every request, so
        // provider.example is never contacted.
        using var client = new SubscriptionClient(kind == "undeclared size" ? new Endless() : null);
        var url = kind switch
        {
            "http" => "http://127.0.0.1:47443/sub",
            "redirect to http" => Serve("", """{"status": 302, "headers": {"Location": "http://127.0.0.1:47443/sub"}}"""),
            "declared size" => Serve(new string('A', SubscriptionParser.MaxBytes + 1)),
            "undeclared size" => "https://provider.example/sub",
            _ => $"{Stub}/missing",
        };
        var error = await Assert.ThrowsAsync<ProfileException>(() => client.DownloadAsync(url, CancellationToken.None));
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// A 301 to an absolute address is followed and suggested as the new address. A 302 to "/sub"
    /// is followed but not suggested.
    /// </summary>
    [Theory]
    [InlineData(301, "https://127.0.0.1:47443/sub", true)]
    [InlineData(302, "/sub", false)]
    public async Task PermanentRedirectSuggestsNewAddress(int status, string location, bool suggested)
    {
        var url = Serve("", $$$"""{"status": {{{status}}}, "headers": {"Location": "{{{location}}}"}}""");
        using var client = new SubscriptionClient();
        var download = await client.DownloadAsync(url, CancellationToken.None);

        Assert.Equal(2, download.Import.Servers.Count);
        Assert.Equal(suggested ? $"{Stub}/sub" : null, download.SuggestedUrl);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReadsMetadataLinesOfPastedText(bool base64)
    {
        // The title carries U+202E and a trailing space inside base64 with a "base64:" prefix, and
        // the read name drops both.
        var title = Convert.ToBase64String(Encoding.UTF8.GetBytes("Провайдер \u202E"));
        // upload 5 + download 7 gives 12 used bytes. total=0 and expire=0 read as null, and the
        // javascript: support URL is dropped.
        var text = $"#profile-title: base64:{title}\n#subscription-userinfo: upload=5; download=7; total=0; expire=0\n"
            + $"#support-url: javascript:alert(1)\n\nss://YWVzLTI1Ni1nY206cHc@5.6.7.8:8388#SS\n";
        // In the true case the whole text is base64, so Read must decode it before it finds the
        // metadata lines.
        if (base64) text = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        var envelope = SubscriptionMetadata.Read(text);

        Assert.Single(SubscriptionParser.Parse(envelope.Content).Servers);
        Assert.Equal("Провайдер", envelope.ProviderName);
        Assert.Equal(12, envelope.UsedBytes);
        Assert.Null(envelope.TotalBytes);
        Assert.Null(envelope.ExpiresAt);
        Assert.Null(envelope.SupportUrl);
    }

    [Theory]
    [InlineData("\u200B «https://p.example/s»\u00A0", "https://p.example/s")]
    [InlineData("\"vless://a\u00ADb#\"x\"\"", "vless://ab#\"x\"")]
    public void NormalizesPastedInput(string input, string expected)
        => Assert.Equal(expected, SubscriptionInputNormalizer.Normalize(input));

    [Fact]
    public void NameWithNothingVisibleIsRefusedAndLongOneCut()
    {
        // A name made only of spaces, U+202E and a bell character is refused. A 200-character name
        // is cut to 120.
        Assert.Null(SubscriptionMetadata.NormalizeName(" \u202E\u0007 "));
        Assert.Equal(120, SubscriptionMetadata.NormalizeName(new string('я', 200))!.Length);
    }
}
