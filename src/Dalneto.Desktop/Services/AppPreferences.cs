/*
 * Enumerations for the theme choice, the connection mode, and what triggered a subscription
 * refresh.
 */
using System.Runtime.CompilerServices;

namespace Dalneto.Desktop.Services;

public enum AppTheme
{
    System,
    Light,
    Dark
}

public enum ConnectionMode
{
    Tun,
    Proxy
}

public enum SubscriptionRefreshReason
{
    Scheduled,
    Connected,
    Manual
}
