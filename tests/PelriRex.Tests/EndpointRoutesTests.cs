/*
 * Tests EndpointRoutes against a temporary file unique to each test instance. Ranking must follow
 * recorded successes and failures and carry over to a new instance reading the same file. A
 * malformed file must leave the order as given, and network keys must depend on host (ignoring
 * case) and server key.
 */
using System.Net;
using PelriRex.Client;

namespace PelriRex.Tests;

public sealed class EndpointRoutesTests : IDisposable
{
    private static readonly IPAddress A = IPAddress.Parse("10.0.0.1");
    private static readonly IPAddress B = IPAddress.Parse("10.0.0.2");
    private static readonly IPAddress C = IPAddress.Parse("10.0.0.3");

    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    public void Dispose()
    {
        File.Delete(_path);
    }

    [Fact]
    public void Rank_FollowsRecordedTriesAcrossInstances()
    {
        var now = DateTimeOffset.UtcNow;
        var routes = new EndpointRoutes(_path);
        // A succeeded ten minutes ago, B succeeded five minutes ago, then A failed one minute ago.
        // So B ranks first, untried C comes next, and A comes last.
        routes.Record("net", A, true, now.AddMinutes(-10));
        routes.Record("net", B, true, now.AddMinutes(-5));
        routes.Record("net", A, false, now.AddMinutes(-1));

        Assert.Equal([B, C, A], routes.Rank("net", [A, B, C], now));
        // Two minutes later, A ranks ahead of untried C again; only the candidates passed in are
        // returned.
        Assert.Equal([A, C], routes.Rank("net", [C, A], now.AddMinutes(2)));
        // A fresh instance reading the file gives the same order, so Record persists its results.
        Assert.Equal([B, C, A], new EndpointRoutes(_path).Rank("net", [A, B, C], now));
    }

    [Fact]
    public void MalformedFileLeavesTheCacheEmpty()
    {
        // Truncated JSON: the constructor must not throw, and Rank keeps the input order.
        File.WriteAllText(_path, "{\"net\":[{");

        Assert.Equal([C, A], new EndpointRoutes(_path).Rank("net", [C, A], DateTimeOffset.UtcNow));
    }

    [Fact]
    public void NetworkKey_FollowsHostAndServerKeyButNotHostCase()
    {
        var config = new AppConfig { Host = "vpn.example", ServerPublicKey = "key" };
        var key = EndpointRoutes.NetworkKey(config);

        Assert.Equal(key, EndpointRoutes.NetworkKey(config with { Host = "VPN.Example" }));
        Assert.NotEqual(key, EndpointRoutes.NetworkKey(config with { Host = "other.example" }));
        Assert.NotEqual(key, EndpointRoutes.NetworkKey(config with { ServerPublicKey = "other" }));
    }
}
