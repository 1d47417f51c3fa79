// Orders a node directory the way the UI lists it, then shows the pinned request and response as
// they travel between the UI and the service.
using System.Text;
using System.Text.Json;
using Elvilin.SysVPN.Contracts;

var directory = new SystemTunnelNodeDirectory(7, "hk-1", [
    new SystemTunnelNode("manual-home", "home", "My server", 0, null),
    new SystemTunnelNode("jp-1", "jp", "Tokyo", 2, null),
    new SystemTunnelNode("hk-1", "hk", "Hong Kong", 1, null),
    new SystemTunnelNode("sg-1", "sg", "Singapore", 1, DateTimeOffset.UtcNow.AddMinutes(5))]);
foreach (var node in directory.NodesByPriority())
    Console.WriteLine($"{node.Priority} {node.Region,-4} {node.Name,-10} {node.Id}");

var request = new SystemTunnelPinnedRequest("GET", "https://api.example.com/v1/status",
    new Dictionary<string, string[]> { ["Accept"] = ["application/json"] }, [], [], UseServiceAuthorization: true);
Console.WriteLine(JsonSerializer.Serialize(request));

var responseJson = """{"statusCode":200,"headers":{"Set-Cookie":["a=1","b=2"]},"body":"eyJvayI6dHJ1ZX0="}""";
var response = JsonSerializer.Deserialize<SystemTunnelPinnedResponse>(responseJson)!;
Console.WriteLine(responseJson);
Console.WriteLine($"{response.StatusCode} {string.Join("; ", response.Headers["Set-Cookie"])} {Encoding.UTF8.GetString(response.Body)}");
