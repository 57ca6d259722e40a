/*
 * Checks NormalizeAndValidate against one valid baseline. Each single-member change that breaks a
 * rule must throw, and JSON with padded strings and explicit nulls must come back trimmed and
 * empty.
 */
using System.Text.Json;
using PelriRex.Client;

namespace PelriRex.Tests;

public sealed class AppConfigTests
{
    /// <summary>
    /// Smallest config that passes: a host, a server key and one port in range.
    /// </summary>
    private static readonly AppConfig Valid = new() { Host = "vpn.example", ServerPublicKey = "key", ChannelPorts = [443] };

    [Fact]
    public void NormalizeAndValidate_RefusesInvalidConfigs()
    {
        // Each entry differs from Valid in one member, so a throw can come only from that member's
        // rule.
        AppConfig[] invalid =
        [
            Valid with { Host = " " },
            Valid with { ServerPublicKey = "" },
            Valid with { ChannelPorts = [] },
            Valid with { ChannelPorts = [443, 0] },
            Valid with { ChannelPorts = [65536] },
            Valid with { BootstrapIpv4 = "::1" },
            Valid with { ServerIpv4Addresses = ["10.0.0.256"] },
        ];

        Assert.All(invalid, config => Assert.Throws<InvalidDataException>(() => config.NormalizeAndValidate()));
    }

    [Fact]
    public void NormalizeAndValidate_TrimsAndFillsNulls()
    {
        // bypassIpv4 and controlPlaneUrl are explicit nulls that override the empty initializers,
        // while bootstrapIpv4 is absent and keeps its default.
        var config = JsonSerializer.Deserialize<AppConfig>(
            """{"host":" vpn.example ","serverPublicKey":"key\n","channelPorts":[1,65535],"serverIpv4Addresses":[" 10.0.0.1"],"bypassIpv4":null,"controlPlaneUrl":null}""",
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!.NormalizeAndValidate();

        Assert.Equal(("vpn.example", "key", "", ""), (config.Host, config.ServerPublicKey, config.ControlPlaneUrl, config.BootstrapIpv4));
        Assert.Equal(["10.0.0.1"], config.ServerIpv4Addresses);
        Assert.Empty(config.BypassIpv4);
    }
}
