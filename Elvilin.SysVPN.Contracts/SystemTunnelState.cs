/*
 * Enumerates the named states a system tunnel value can hold.
 */
namespace Elvilin.SysVPN.Contracts;

public enum SystemTunnelState
{
    NotConfigured,
    SignedOut,
    Disconnected,
    Connecting,
    Connected,
    Reasserting,
    QuotaExhausted,
    Disconnecting,
    Failed
}
