/*
 * Checks the system tunnel contract types: how SystemTunnelNodeDirectory orders nodes, the JSON
 * names pinned requests and responses use under default System.Text.Json settings, and the code
 * carried by protocol exceptions. Byte arrays travel as base64 strings, e.g. body bytes 1, 2, 3 as
 * "AQID".
 */
using System.Text.Json;
using Elvilin.SysVPN.Contracts;

namespace Elvilin.Tests;

public class SystemTunnelContractTests
{
    [Fact]
    public void NodesSortByPriorityRegionNameAndIdWithManualNodesLastInListOrder()
    {
        // The null-forgiving operator lets a node be built with no region to test where such nodes
        // sort.
        SystemTunnelNode Node(string id, string? region, string name, int priority) => new(id, region!, name, priority, null);
        var directory = new SystemTunnelNodeDirectory(1, "", [
            Node("manual-b", "a", "a", 0), Node("n5", "eu", "b", 1), Node("n4", "eu", "a", 1), Node("manual-a", "a", "a", 0),
            Node("n3", null, "z", 1), Node("Manual-x", "us", "a", 1), Node("n2", "eu", "a", 1), Node("n1", "zz", "a", 0)]);
        // Priority 0 comes first (n1), then n3 with no region, the eu nodes by name then id, and
        // us; Manual-x sorts as an ordinary node because the manual prefix is matched with its
        // case, while manual-b and manual-a keep list order at the end.
        Assert.Equal(["n1", "n3", "n2", "n4", "n5", "Manual-x", "manual-b", "manual-a"], directory.NodesByPriority().Select(n => n.Id));
    }

    [Fact]
    public void PinnedRequestAndResponseTravelUnderTheirWireNames()
    {
        var request = new SystemTunnelPinnedRequest("POST", "https://api.example/v1", new Dictionary<string, string[]> { ["Accept"] = ["a", "b"] },
            [1, 2, 3], ["192.0.2.1"], true);
        var json = JsonSerializer.Serialize(request);
        // Property names are camelCase and the body is base64.
        Assert.Equal("""{"method":"POST","url":"https://api.example/v1","headers":{"Accept":["a","b"]},"body":"AQID","fallbackIps":["192.0.2.1"],"useServiceAuthorization":true}""", json);
        var read = JsonSerializer.Deserialize<SystemTunnelPinnedRequest>(json)!;
        Assert.Equal((request.Method, request.Url, request.UseServiceAuthorization), (read.Method, read.Url, read.UseServiceAuthorization));
        Assert.Equal(request.Body, read.Body);
        Assert.Equal(request.FallbackIps, read.FallbackIps);
        Assert.Equal(["a", "b"], read.Headers["Accept"]);

        var response = JsonSerializer.Deserialize<SystemTunnelPinnedResponse>("""{"statusCode":201,"headers":{"Set-Cookie":["x=1","y=2"]},"body":"aGk="}""")!;
        // The base64 body "aGk=" is read back as the bytes of "hi".
        Assert.Equal((201, "hi"), (response.StatusCode, System.Text.Encoding.UTF8.GetString(response.Body)));
        Assert.Equal(["x=1", "y=2"], response.Headers["Set-Cookie"]);
        Assert.Contains("\"statusCode\":201", JsonSerializer.Serialize(response));
    }

    [Fact]
    public void ProtocolErrorsCarryTheirCode()
    {
        // The code is kept apart from the message, so callers can branch on it without parsing
        // text.
        var error = Assert.Throws<SystemTunnelProtocolException>(new Action(() => throw new SystemTunnelProtocolException("ticket-expired", "Ticket expired")));
        Assert.Equal(("ticket-expired", "Ticket expired"), (error.Code, error.Message));
    }
}
