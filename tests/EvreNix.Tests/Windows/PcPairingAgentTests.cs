using System.Net;
using System.Net.Sockets;
using EvreNix.Windows;
using Xunit;

namespace EvreNix.Tests.Windows;

/// <summary>The pairing agent's HttpClients pointed at a listener on 127.0.0.1 answering with a fixed status and body.</summary>
public sealed class PcPairingAgentTests : WindowsKit
{
    private readonly List<string> _requests = [];
    private readonly List<HttpListener> _listeners = [];

    public override void Dispose() { foreach (var listener in _listeners) listener.Close(); base.Dispose(); }

    private HttpClient Server(int status, string body = "")
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                lock (_requests) _requests.Add(context.Request.HttpMethod + " " + context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
    }

    private PcPairingAgent Agent(HttpClient cloud, HttpClient hotspot) => new(Path.Combine(Root, "data"), Path.Combine(Root, "protected"), cloud, hotspot);

    [Theory]
    [InlineData(200, """{"device_id":"VM-01.a_b"}""", "VM-01.a_b")]
    [InlineData(200, """{"device_id":"-bad"}""", null)]
    [InlineData(200, """{"id":"VM-01"}""", null)]
    [InlineData(503, """{"device_id":"VM-01"}""", null)]
    public async Task ControllerIdIsReadFromTheHotspot(int status, string body, string? expected)
    {
        using var agent = Agent(new HttpClient(), Server(status, body));
        if (expected is not null) Assert.Equal(expected, await agent.ReadControllerAsync());
        else Assert.Equal("PcPairHotspotError", (await Assert.ThrowsAsync<PcPairingException>(agent.ReadControllerAsync)).Message);
        Assert.Equal(["GET /status"], _requests);
    }

    [Fact]
    public async Task PairingRefusalsStartBehindTheProtectedCredentialStore()
    {
        // The server would refuse the code (403, PcPairCodeRejected).
        using var agent = Agent(Server(403), new HttpClient());
        Assert.Equal("PcPairInvalidDevice", (await Assert.ThrowsAsync<PcPairingException>(() => agent.PairAsync("-x", "0123456789"))).Message);
        Assert.Equal("PcPairInvalidCode", (await Assert.ThrowsAsync<PcPairingException>(() => agent.PairAsync("VM-01", "12345"))).Message);
        if (OperatingSystem.IsWindows()) return;
        // The pending credentials are stored with DPAPI before the cloud is asked, so on Linux
        // the pairing stops there: no request is sent and nothing is stored, and the mapping of
        // the server's refusal (403/429/409) is not reached.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => agent.PairAsync("VM-01", "0123456789"));
        Assert.Empty(_requests);
        Assert.False(File.Exists(Path.Combine(Root, "data", "pc-pairing.dat")));
        Assert.Equal("PcPairNotBound", agent.StatusKey);
    }

    [Fact]
    public async Task AgentWithoutUsableDataDirectory()
    {
        using var off = new PcPairingAgent(null, Path.Combine(Root, "protected"), new HttpClient(), new HttpClient());
        Assert.Equal("PcPairUnavailable", off.StatusKey);
        Assert.Equal("PcPairUnavailable", (await Assert.ThrowsAsync<PcPairingException>(off.ReadControllerAsync)).Message);
        // A data directory inside the protected source is refused and reported as a storage error.
        using var inside = new PcPairingAgent(Path.Combine(Root, "protected", "data"), Path.Combine(Root, "protected"), new HttpClient(), new HttpClient());
        Assert.Equal("PcPairStorageError", inside.StatusKey);
    }
}
