/*
 * Defines immutable records for tunnel diagnostics, account state, manual token results and a node
 * directory. The directory orders its nodes so that ones whose Id begins with the manual prefix
 * always come last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Elvilin.SysVPN.Contracts;

public sealed record SystemTunnelDiagnostics(
    string ServiceVersion,
    int ProtocolVersion,
    string Product,
    int SessionId,
    string SelectedNodeId,
    string ActiveNodeId,
    DateTimeOffset? TicketRefreshAt,
    DateTimeOffset? TicketExpiresAt,
    string TicketEvent,
    DateTimeOffset? TicketEventAt);

public sealed record SystemTunnelAccountSnapshot(
    bool SignedIn,
    string UserId);

public sealed record SystemTunnelManualTokenResult(
    string Kind,
    string RootUrl);

public sealed record SystemTunnelNode(
    string Id,
    string Region,
    string Name,
    int Priority,
    DateTimeOffset? CoolingUntil);

public sealed record SystemTunnelNodeDirectory(
    long Revision,
    string SelectedNodeId,
    IReadOnlyList<SystemTunnelNode> Nodes)
{
    /// <summary>
    /// Non-manual nodes are sorted by ascending Priority, then Region (null as empty), Name and Id,
    /// all ordinal; manual nodes follow in list order. For example, priorities 2 and 1 plus
    /// "manual-x" give 1, 2, "manual-x".
    /// </summary>
    public IReadOnlyList<SystemTunnelNode> NodesByPriority()
        => Nodes
            .Where(node => !IsManualPrefixNode(node))
            .OrderBy(node => node.Priority)
            .ThenBy(node => node.Region ?? "", StringComparer.Ordinal)
            .ThenBy(node => node.Name, StringComparer.Ordinal)
            .ThenBy(node => node.Id, StringComparer.Ordinal)
            .Concat(Nodes.Where(IsManualPrefixNode))
            .ToList();

    /// <summary>
    /// The match is ordinal, so it is case-sensitive: "Manual-a" is not treated as manual.
    /// </summary>
    internal static bool IsManualPrefixNode(SystemTunnelNode node)
        => node.Id.StartsWith("manual-", StringComparison.Ordinal);
}
