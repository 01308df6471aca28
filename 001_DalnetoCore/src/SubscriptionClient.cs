namespace Dalneto.Core;

/// <summary>
/// A downloaded subscription with what the provider's response headers tell about it.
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

public sealed class SubscriptionClient
{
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
}
