/*
 * Defines the JSON contracts for a pinned HTTP-style request and its response, an exception that
 * carries a protocol error code, and a traffic sample of transfer rates and session totals.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elvilin.SysVPN.Contracts;

/// <summary>
/// Each header name maps to several values, and System.Text.Json writes the Body byte array as a
/// base64 string.
/// </summary>
public sealed record SystemTunnelPinnedRequest(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("headers")] IReadOnlyDictionary<string, string[]> Headers,
    [property: JsonPropertyName("body")] byte[] Body,
    [property: JsonPropertyName("fallbackIps")] IReadOnlyList<string> FallbackIps,
    [property: JsonPropertyName("useServiceAuthorization")] bool UseServiceAuthorization);

public sealed record SystemTunnelPinnedResponse(
    [property: JsonPropertyName("statusCode")] int StatusCode,
    [property: JsonPropertyName("headers")] IReadOnlyDictionary<string, string[]> Headers,
    [property: JsonPropertyName("body")] byte[] Body);

/// <summary>
/// The code is stored apart from the message, which is passed to the base Exception.
/// </summary>
public sealed class SystemTunnelProtocolException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed record SystemTunnelTrafficStats(
    long DownloadBytesPerSecond,
    long UploadBytesPerSecond,
    long SessionDownloadBytes,
    long SessionUploadBytes,
    DateTimeOffset SampledAt);
