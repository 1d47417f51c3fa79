/*
 * Lists the connection and login states a chat client reports.
 */
namespace Elvilin.Chat.Core.Contracts;

public enum ChatConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    LoggedIn,
    LoginFailed
}
