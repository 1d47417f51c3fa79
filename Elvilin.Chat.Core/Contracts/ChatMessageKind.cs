/*
 * Classifies message content: text, image, audio, video, system or unsupported.
 */
namespace Elvilin.Chat.Core.Contracts;

public enum ChatMessageKind
{
    Text,
    Image,
    Audio,
    Video,
    System,
    Unsupported
}
