/*
 * Runs Program.Main end to end against a local TCP listener inside a temporary folder. It checks
 * the exit code, the ranking recorded for the server and the rewritten config file.
 */
using System.Net;
using System.Net.Sockets;
using PelriRex.Client;

namespace PelriRex.Tests;

public sealed class ProgramTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public ProgramTests()
    {
        // Keeps the routes that Main records, under LocalApplicationData, out of the user's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task Main_ConnectsToTheFirstAddressThatAnswersAndRemembersIt()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var path = Path.Combine(_folder, "config.json");
        File.WriteAllText(path, $$"""{"host":" test.localhost","serverPublicKey":"key","channelPorts":[{{port}}],"serverIpv4Addresses":["127.0.0.2","127.0.0.1"]}""");

        Assert.Equal(0, await Program.Main([path]));
        var config = new AppConfig { Host = "test.localhost", ServerPublicKey = "key" };
        var routes = new EndpointRoutes(Path.Combine(_folder, "PelriRex", "endpoint-routes.json"));
        IPAddress[] addresses = [IPAddress.Parse("127.0.0.2"), IPAddress.Loopback];
        Assert.Equal(addresses.Reverse(), routes.Rank(EndpointRoutes.NetworkKey(config), addresses, DateTimeOffset.UtcNow));
        // The leading space was trimmed and the config written back indented.
        Assert.Contains("\"host\": \"test.localhost\"", File.ReadAllText(path));

        // An empty object has no host, so validation fails and Main returns 1.
        File.WriteAllText(path, "{}");
        Assert.Equal(1, await Program.Main([path]));
    }
}
