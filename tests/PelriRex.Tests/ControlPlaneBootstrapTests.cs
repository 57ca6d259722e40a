/*
 * Exercises ControlPlaneBootstrap.ResolveAsync through an HttpClient whose handler gives one fixed
 * status and body and keeps the request. The tests fix the request shape: a POST to the assignment
 * path with a bearer token and a JSON body. They also check how assigned fields replace the server
 * fields while local settings survive, and when cached addresses are kept. Panel errors, bad
 * leases and bad pins must become ControlPlaneException, and an empty token must mean no request
 * at all.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using PelriRex.Client;

namespace PelriRex.Tests;

public sealed class ControlPlaneBootstrapTests
{
    /// <summary>
    /// Sixty-four hex characters; dropping its first character gives a pin the client must refuse.
    /// </summary>
    private const string Pin = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    private static readonly AppConfig Current = new()
    {
        Host = "vpn.example",
        ServerPublicKey = "key",
        ServerIpv4Addresses = ["10.0.0.1"],
        ClientAccessKey = "access",
        ControlPlaneUrl = "https://panel.test",
        ControlPlaneClientToken = "token",
        KillSwitch = true,
        ChunkSize = 1200,
    };

    [Fact]
    public async Task ResolveAsync_PostsTheRequestAndBuildsTheAssignedConfig()
    {
        // The panel sends the pin with a "SHA256/" prefix in upper case, yet the config must end
        // up holding bare lower-case Pin.
        var panel = new Panel(HttpStatusCode.OK, Assignment(
            pin: "SHA256/" + Pin.ToUpperInvariant(),
            addresses: ""","serverIpv4Addresses":["10.0.0.2"]"""));
        var config = await ControlPlaneBootstrap.ResolveAsync(
            new HttpClient(panel), Current, CancellationToken.None);

        Assert.Equal(HttpMethod.Post, panel.Request!.Method);
        Assert.Equal("https://panel.test/api/v1/client/assignment", panel.Request.RequestUri!.ToString());
        Assert.Equal("Bearer token", panel.Request.Headers.Authorization!.ToString());
        var body = JsonDocument.Parse(panel.RequestBody).RootElement;
        // Current has no assigned server, so currentServerId goes out as JSON null.
        Assert.Equal(JsonValueKind.Null, body.GetProperty("currentServerId").ValueKind);
        Assert.Equal(ProductInfo.Version, body.GetProperty("clientVersion").GetString());
        Assert.Equal("windows", body.GetProperty("platform").GetString());

        // The host keeps the panel's casing, "VPN.example", rather than the cached lower-case one.
        Assert.Equal(("s2", "VPN.example", "10.0.0.9", Pin), (config.AssignedServerId, config.Host, config.BootstrapIpv4, config.TlsSpkiPinSha256));
        Assert.Equal(["10.0.0.2"], config.ServerIpv4Addresses);
        Assert.Equal([443], config.ChannelPorts);
        Assert.Equal(("access", true, 1200), (config.ClientAccessKey, config.KillSwitch, config.ChunkSize));
    }

    [Theory]
    [InlineData("key", "10.0.0.1")]
    [InlineData("new-key", null)]
    public async Task ResolveAsync_KeepsCachedAddressesOnlyForTheSameServer(string key, string? expected)
    {
        var config = await ControlPlaneBootstrap.ResolveAsync(
            new HttpClient(new Panel(HttpStatusCode.OK, Assignment(key: key))), Current, CancellationToken.None);

        Assert.Equal(expected is null ? [] : [expected], config.ServerIpv4Addresses);
    }

    [Fact]
    public async Task ResolveAsync_ReportsPanelErrorsWithTheirStatus()
    {
        // A problem detail is preferred over its title, and a body that is not JSON falls back to
        // a message built from the HTTP status.
        await Fails(HttpStatusCode.Forbidden, """{"title":"Запрещено","detail":"Токен отозван."}""", "Токен отозван.");
        await Fails(HttpStatusCode.Forbidden, """{"title":"Запрещено"}""", "Запрещено");
        await Fails(HttpStatusCode.InternalServerError, "<html>", "Панель управления вернула HTTP 500.");
        // A lease of 600 passes elsewhere, while 29 and 3601 are refused.
        await Fails(HttpStatusCode.OK, Assignment(lease: 29), "Панель вернула некорректный срок назначения.");
        await Fails(HttpStatusCode.OK, Assignment(lease: 3601), "Панель вернула некорректный срок назначения.");
        await Fails(HttpStatusCode.OK, Assignment(pin: Pin[1..]), "Панель вернула пустой или некорректный TLS SPKI pin.");
    }

    [Fact]
    public async Task ResolveAsync_WithoutTokenReturnsTheConfigWithoutARequest()
    {
        var panel = new Panel(HttpStatusCode.OK, Assignment());
        var config = Current with { ControlPlaneClientToken = "" };

        // Same instance, not a normalized copy: without a token the config passes through
        // untouched.
        Assert.Same(config, await ControlPlaneBootstrap.ResolveAsync(new HttpClient(panel), config, CancellationToken.None));
        Assert.Null(panel.Request);
    }

    private static async Task Fails(HttpStatusCode status, string body, string message)
    {
        var error = await Assert.ThrowsAsync<ControlPlaneException>(() => ControlPlaneBootstrap.ResolveAsync(
            new HttpClient(new Panel(status, body)), Current, CancellationToken.None));

        // Faults found in a 200 answer are reported as BadGateway; other failures keep the panel's
        // status.
        Assert.Equal((status == HttpStatusCode.OK ? HttpStatusCode.BadGateway : status, message), (error.StatusCode, error.Message));
    }

    /// <summary>
    /// addresses is a raw JSON fragment that starts with a comma and is spliced after
    /// leaseExpiresAt; by default the assignment lists no addresses.
    /// </summary>
    private static string Assignment(string key = "key", string pin = Pin, int lease = 600, string addresses = "")
    {
        return $$"""{"serverId":"s2","host":"VPN.example","bootstrapIpv4":"10.0.0.9","serverPublicKey":"{{key}}","tlsSpkiPinSha256":"{{pin}}","channelPorts":[443],"leaseSeconds":{{lease}},"leaseExpiresAt":"2026-12-13T12:00:00Z"{{addresses}}}""";
    }

    /// <summary>
    /// Plays the control panel inside the test: keeps the request and gives a fixed answer.
    /// </summary>
    private sealed class Panel(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Stays null when no request was sent, which is how the no-token test proves that nothing
        /// was posted.
        /// </summary>
        public HttpRequestMessage? Request { get; private set; }

        public string RequestBody { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            Request = request;
            // Read inside the handler so the test can inspect the exact JSON that was sent.
            RequestBody = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(status)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
        }
    }
}
