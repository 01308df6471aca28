/*
 * Reads and writes proxy settings, with each call handling a whole ProxySettings value.
 */
namespace Dalneto.Desktop.Services;

internal interface IProxySettings
{
    ProxySettings Read();
    void Write(ProxySettings settings);
}
