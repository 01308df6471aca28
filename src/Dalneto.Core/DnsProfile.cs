/*
 * Five DNS choices: Provider, Custom and public Cloudflare, Quad9, AdGuard.
 */
namespace Dalneto.Core;

public enum DnsProfile { Provider, Cloudflare, Quad9, AdGuard, Custom }
