/*
 * Autostart states, telling self-managed settings apart from policy-owned or unsupported ones.
 */
namespace NorvoNo.Core.Abstractions;

public enum AutoStartState
{
    Enabled,
    Disabled,
    EnabledByPolicy,
    DisabledByPolicy,
    NotSupported
}
