// A stand-in for the PelriRex control panel, not the panel itself: it serves only the server
// assignment that ControlPlaneBootstrap asks for, from the token, lease and servers in
// appsettings.json.
var app = WebApplication.Create(args);
var panel = app.Configuration.GetSection("ControlPanel").Get<PanelSettings>()!;

app.MapPost("/api/v1/client/assignment", (HttpRequest http, AssignmentRequest request) =>
{
    if (http.Headers.Authorization != "Bearer " + panel.Token)
    {
        return Results.Problem(
            title: "Unauthorized",
            detail: "Неверный токен клиента.",
            statusCode: StatusCodes.Status401Unauthorized);
    }

    var server = panel.Servers.FirstOrDefault(item => item.ServerId == request.CurrentServerId)
        ?? panel.Servers[0];
    return Results.Ok(new
    {
        server.ServerId,
        server.Host,
        server.BootstrapIpv4,
        server.ServerPublicKey,
        server.TlsSpkiPinSha256,
        server.ChannelPorts,
        server.ServerIpv4Addresses,
        panel.LeaseSeconds,
        LeaseExpiresAt = DateTimeOffset.UtcNow.AddSeconds(panel.LeaseSeconds),
    });
});

app.Run();

internal sealed record AssignmentRequest(string? CurrentServerId);

internal sealed record PanelSettings(string Token, int LeaseSeconds, Server[] Servers);

internal sealed record Server(
    string ServerId,
    string Host,
    string BootstrapIpv4,
    string ServerPublicKey,
    string TlsSpkiPinSha256,
    int[] ChannelPorts,
    string[] ServerIpv4Addresses);
