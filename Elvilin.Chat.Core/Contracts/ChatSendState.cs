/*
 * Tracks an outgoing message through pending, uploading, sent or failed.
 */
namespace Elvilin.Chat.Core.Contracts;

public enum ChatSendState
{
    Pending,
    Uploading,
    Sent,
    Failed
}
