using System.Security.Cryptography;
using System.Text;

namespace Elvilin.Chat.Core.Protocol;

/// <summary>
/// Signs the login so the password or device token never goes on the wire; the server, which holds
/// the same secret, recomputes the signature to check it.
/// </summary>
public sealed class ChatCrypto
{
    public string SignLogin(string secret, string userId, string deviceId, long unixSeconds) =>
        Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(secret),
            Encoding.UTF8.GetBytes($"{userId}\n{deviceId}\n{unixSeconds}"))).ToLowerInvariant();
}
