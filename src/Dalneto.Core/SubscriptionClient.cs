using System.Net;
using System.Text;

namespace Dalneto.Core;

/// <summary>
/// A downloaded subscription with what the provider's response headers tell about it.
/// SuggestedUrl is the address a permanent redirect moved the subscription to.
/// </summary>
public sealed record SubscriptionDownload(
    ImportResult Import,
    DateTimeOffset FetchedAt,
    DateTimeOffset? ExpiresAt = null,
    long? UsedBytes = null,
    long? TotalBytes = null,
    string? ProviderName = null,
    string? SupportUrl = null,
    string? SuggestedUrl = null);

/// <summary>
/// The provider asked to come back later (429 or 503); RetryAt is its Retry-After, if it gave one.
/// </summary>
public sealed class SubscriptionRequestException(string message, DateTimeOffset? retryAt) : ProfileException(message)
{
    public DateTimeOffset? RetryAt { get; } = retryAt;
}

/// <summary>
/// Downloads subscriptions over HTTPS. Redirects are followed here, not by the handler, so every
/// hop is validated; the whole download is bounded in time and size.
/// </summary>
public sealed class SubscriptionClient : IDisposable
{
    const int MaxRedirects = 5;
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    static readonly string[] MetadataHeaders = ["subscription-userinfo", "profile-title", "support-url"];
    readonly HttpClient http;
    readonly TimeProvider time;

    /// <summary>
    /// The client owns the handler and disposes it. A handler given here must not follow
    /// redirects itself.
    /// </summary>
    public SubscriptionClient(HttpMessageHandler? handler = null, TimeProvider? time = null)
    {
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            // A plain profile-title may be UTF-8; the default would read its bytes as Latin-1.
            ResponseHeaderEncodingSelector = (_, _) => Encoding.UTF8,
        };
        // The deadline is the linked token of DownloadAsync, which also covers reading the body.
        http = new HttpClient(handler, disposeHandler: true) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        this.time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Accepts only an absolute HTTPS address without a user name or password.
    /// </summary>
    public static Uri ValidateUrl(string address)
    {
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new ProfileException(L10n.Text("Для подписки нужна защищённая HTTPS-ссылка."));
        if (uri.UserInfo.Length > 0)
            throw new ProfileException(L10n.Text("Ссылка не должна содержать имя пользователя или пароль."));
        return uri;
    }

    public async Task<SubscriptionDownload> DownloadAsync(string url, CancellationToken ct)
    {
        var uri = ValidateUrl(url);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Timeout);
        string? suggested = null;
        bool permanent = true;
        for (int hop = 0; ; hop++)
        {
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            var status = (int)response.StatusCode;
            if (status is 301 or 302 or 303 or 307 or 308)
            {
                if (hop == MaxRedirects || response.Headers.Location is not { } location)
                    throw new ProfileException(L10n.Text("Сервер подписки перенаправляет запрос неправильно."));
                uri = ValidateUrl(new Uri(uri, location).AbsoluteUri);
                // Only a chain of permanent moves is the provider's new address; a temporary hop
                // on the way means the old address stays.
                permanent &= status is 301 or 308;
                if (permanent) suggested = uri.AbsoluteUri;
                continue;
            }
            if (status is 429 or 503)
            {
                var retry = response.Headers.RetryAfter;
                var retryAt = retry?.Delta is { } delay ? time.GetUtcNow() + delay : retry?.Date;
                throw new SubscriptionRequestException(L10n.Text("Провайдер просит повторить обновление позже."), retryAt);
            }
            if (!response.IsSuccessStatusCode)
                throw new ProfileException(L10n.Format("Сервер подписки ответил ошибкой {0}.", status));

            var text = await ReadBody(response, deadline.Token);
            var envelope = new SubscriptionEnvelope("", null, null, null, null, null);
            foreach (var name in MetadataHeaders)
                if (response.Headers.TryGetValues(name, out var values))
                    envelope = SubscriptionMetadata.Apply(envelope, name, values.First());
            return new SubscriptionDownload(SubscriptionParser.Parse(text), time.GetUtcNow(), envelope.ExpiresAt,
                envelope.UsedBytes, envelope.TotalBytes, envelope.ProviderName, envelope.SupportUrl, suggested);
        }
    }

    /// <summary>
    /// Tries the main address, then each fallback in turn. When all fail, the main address's
    /// failure is the one reported; a cancellation by the caller stops at once.
    /// </summary>
    public async Task<SubscriptionDownload> DownloadWithFallbackAsync(string url, IReadOnlyList<string> fallbackUrls, CancellationToken ct)
    {
        try
        {
            return await DownloadAsync(url, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            foreach (var fallback in fallbackUrls)
            {
                try { return await DownloadAsync(fallback, ct); }
                catch (Exception) when (!ct.IsCancellationRequested) { }
            }
            throw;
        }
    }

    public void Dispose() => http.Dispose();

    static async Task<string> ReadBody(HttpResponseMessage response, CancellationToken ct)
    {
        // A declared length is refused before reading; the running count catches a body without
        // one or longer than declared.
        if (response.Content.Headers.ContentLength > SubscriptionParser.MaxBytes) throw TooLarge();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            if (body.Length + read > SubscriptionParser.MaxBytes) throw TooLarge();
            body.Write(buffer, 0, read);
        }
        return Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
    }

    static ProfileException TooLarge() => new(L10n.Text("Подписка превышает 2 МБ."));
}
