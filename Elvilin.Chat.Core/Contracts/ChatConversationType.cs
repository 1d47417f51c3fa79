/*
 * Enumerates conversation categories: direct, group, support and system.
 */
namespace Elvilin.Chat.Core.Contracts;

public enum ChatConversationType
{
    Direct,
    Group,
    Support,
    System
}
