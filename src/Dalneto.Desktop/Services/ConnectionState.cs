/*
 * Lifecycle states of a connection, with in-between steps and a separate error state.
 */
using System.Text.Json.Nodes;

namespace Dalneto.Desktop.Services;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Error
}
