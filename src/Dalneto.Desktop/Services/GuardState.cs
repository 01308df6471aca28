/*
 * States a guard can report, including partly active and unavailable.
 */
namespace Dalneto.Desktop.Services;

public enum GuardState
{
    Off,
    On,
    Partial,
    Unavailable
}
