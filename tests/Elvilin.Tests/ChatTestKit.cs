/*
 * Integration fixtures for chat tests. ChatWorld launches the chat server DLL as a child process
 * with accounts given on the command line, reads its bound address from console output, and owns
 * the ChatClient instances it creates until disposal. TestHost gives each client an identity
 * derived from one user id, so its secret matches the server's account arguments. Eventually polls
 * a condition every 50 ms for up to 10 seconds, because client status and server output change
 * asynchronously; Seen counts exact lines the server printed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Elvilin.Chat.Core.Contracts;
using Elvilin.Chat.Core.Media;
using Elvilin.Chat.Core.Services;

namespace Elvilin.Tests;

/// <summary>
/// The chat server stand-in from stubs/, started on a free loopback port with the given accounts
/// (each one's secret is its id + "-secret"), and a temporary data directory for the clients.
/// </summary>
public sealed class ChatWorld : IAsyncDisposable
{
    private readonly Process _server;
    /// <summary>
    /// Clients are kept so DisposeAsync can close them before the server is killed.
    /// </summary>
    private readonly List<ChatClient> _clients = [];

    private ChatWorld(Process server, ConcurrentQueue<string> serverOutput, Uri webSocketUrl)
    {
        _server = server;
        ServerOutput = serverOutput;
        WebSocketUrl = webSocketUrl;
    }

    public ConcurrentQueue<string> ServerOutput { get; }
    public Uri WebSocketUrl { get; }
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("chat-tests-").FullName;

    public static async Task<ChatWorld> StartAsync(params string[] users)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ChatServer.dll"));
        // Port 0 lets the server choose a free port; the real address is read from its output.
        start.ArgumentList.Add("--urls=http://127.0.0.1:0");
        // Each account's secret is the user id plus "-secret", the same value TestHost uses as its
        // password.
        foreach (var user in users) start.ArgumentList.Add($"--Accounts:{user}={user}-secret");
        var process = Process.Start(start)!;
        var output = new ConcurrentQueue<string>();
        // Continuations run asynchronously so the awaiting test does not resume on the
        // output-reading thread.
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, line) =>
        {
            // A null line marks the end of the output stream.
            if (line.Data is null) return;
            output.Enqueue(line.Data);
            var at = line.Data.IndexOf("Now listening on: ", StringComparison.Ordinal);
            // 18 is the length of "Now listening on: "; TrySetResult ignores any later matching
            // line.
            if (at >= 0) listening.TrySetResult(line.Data[(at + 18)..].Trim());
        };
        process.BeginOutputReadLine();
        // If no address is printed within 30 seconds this throws TimeoutException instead of
        // hanging.
        var url = await listening.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return new ChatWorld(process, output, new Uri(url.Replace("http://", "ws://") + "/ws"));
    }

    public TestHost Host(string user, string? dataDirectory = null) => new(user, WebSocketUrl, dataDirectory ?? DataDirectory);

    public ChatClient Client(TestHost host, IChatImageProcessor? imageProcessor = null)
    {
        var client = new ChatClient(host, imageProcessor);
        _clients.Add(client);
        return client;
    }

    public async Task<ChatClient> LoginAsync(string user, string? dataDirectory = null)
    {
        var client = Client(Host(user, dataDirectory));
        await client.ConnectAsync();
        // ConnectAsync can return before login completes, so the status is polled until LoggedIn.
        await Eventually(() => client.Status == ChatConnectionStatus.LoggedIn);
        return client;
    }

    public int Seen(string line) => ServerOutput.Count(printed => printed == line);

    public static async Task Eventually(Func<bool> condition) => await Eventually(() => Task.FromResult(condition()));

    public static async Task Eventually(Func<Task<bool>> condition)
    {
        // The condition is checked before the deadline, so a condition already true returns
        // without any delay.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !await condition(); await Task.Delay(50))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in 10 s");
    }

    public async ValueTask DisposeAsync()
    {
        // Clients are disposed first, and the process is awaited after Kill so Dispose runs only
        // after it has exited.
        foreach (var client in _clients) await client.DisposeAsync();
        _server.Kill();
        await _server.WaitForExitAsync();
        _server.Dispose();
    }
}

/// <summary>
/// Every identity value is derived from CurrentUserId; it is settable so a test can change which
/// user the host reports.
/// </summary>
public sealed class TestHost(string userId, Uri webSocketUrl, string dataDirectory) : IChatHostContext
{
    public string CurrentUserId { get; set; } = userId;
    public string DisplayName => CurrentUserId.ToUpperInvariant();
    public string PasswordOrDeviceToken { get; set; } = userId + "-secret";
    public string DeviceId => "device-" + CurrentUserId;
    public string BundleId => "elvilin.tests";
    public string TermType => "test";
    public string SoftVersion => "1.0";
    public int CodeVersion => 1;
    public Uri WebSocketUrl => webSocketUrl;
    public string DataDirectory => dataDirectory;
    public bool AllowAttachments { get; set; } = true;
    public ConcurrentQueue<string> Diagnostics { get; } = new();
    /// <summary>
    /// Each report is queued as "name count=N" for tests to inspect.
    /// </summary>
    public void ReportListDiagnostic(string eventName, int count) => Diagnostics.Enqueue($"{eventName} count={count}");
}
