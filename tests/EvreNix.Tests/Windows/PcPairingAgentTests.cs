using EvreNix.Tests.Core;
using EvreNix.Windows;
using Xunit;

namespace EvreNix.Tests.Windows;

/// <summary>The pairing agent's HttpClients pointed at a listener on 127.0.0.1 (any request the agent makes goes there).</summary>
public sealed class PcPairingAgentTests : WindowsKit
{
    private readonly LocalServer _server = new();

    public override void Dispose() { _server.Dispose(); base.Dispose(); }

    private HttpClient Client()
    {
        var client = _server.Client();
        client.BaseAddress = new Uri("http://127.0.0.1/");
        return client;
    }

    private PcPairingAgent Agent(string? data = "data") => new(data is null ? null : Path.Combine(Root, data), Path.Combine(Root, "protected"), Client(), Client());

    [Theory]
    [InlineData(200, """{"device_id":"VM-01.a_b"}""", "VM-01.a_b")]
    [InlineData(200, """{"device_id":"-bad"}""", null)]
    [InlineData(503, """{"device_id":"VM-01"}""", null)]
    public async Task ControllerIdIsReadFromTheHotspot(int status, string body, string? expected)
    {
        _server.Serve("/status", System.Text.Encoding.UTF8.GetBytes(body), status);
        using var agent = Agent();
        if (expected is not null) Assert.Equal(expected, await agent.ReadControllerAsync());
        else Assert.Equal("PcPairHotspotError", (await Assert.ThrowsAsync<PcPairingException>(agent.ReadControllerAsync)).Message);
        Assert.Equal("http://127.0.0.1/status", Assert.Single(_server.Asked).Uri);
    }

    [Fact]
    public async Task PairingRefusalsStartBehindTheProtectedCredentialStore()
    {
        using var agent = Agent();
        Assert.Equal("PcPairInvalidDevice", (await Assert.ThrowsAsync<PcPairingException>(() => agent.PairAsync("-x", "0123456789"))).Message);
        Assert.Equal("PcPairInvalidCode", (await Assert.ThrowsAsync<PcPairingException>(() => agent.PairAsync("VM-01", "12345"))).Message);
        if (OperatingSystem.IsWindows()) return;
        // The pending credentials are stored with DPAPI before the cloud is asked, so on Linux
        // the pairing stops there: no request is sent and nothing is stored, and the mapping of
        // the server's refusal (403/429/409) is not reached.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => agent.PairAsync("VM-01", "0123456789"));
        Assert.Empty(_server.Asked);
        Assert.False(File.Exists(Path.Combine(Root, "data", "pc-pairing.dat")));
        Assert.Equal("PcPairNotBound", agent.StatusKey);
    }

    [Fact]
    public async Task AgentWithoutUsableDataDirectory()
    {
        using var off = Agent(null);
        Assert.Equal("PcPairUnavailable", off.StatusKey);
        Assert.Equal("PcPairUnavailable", (await Assert.ThrowsAsync<PcPairingException>(off.ReadControllerAsync)).Message);
        // A data directory inside the protected source is refused and reported as a storage error.
        using var inside = Agent(Path.Combine("protected", "data"));
        Assert.Equal("PcPairStorageError", inside.StatusKey);
    }
}
