/*
 * Fetches a server assignment from a control-plane HTTP endpoint and merges it into the app
 * configuration. ResolveAsync returns the config unchanged unless both the URL and the token are
 * set. Otherwise it POSTs the current server id, version and platform with a bearer token, then
 * checks the lease length and TLS SPKI pin in the reply. It builds a new AppConfig that takes
 * server fields from the assignment and local preferences from the old config. Failures surface as
 * ControlPlaneException with an HTTP status, and ReadProblemDetailAsync turns error bodies into
 * its message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelriRex.Client;

internal static class ControlPlaneBootstrap
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, shared by the request body,
    /// the assignment and problem parsing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static bool IsEnabled(AppConfig config)
    {
        return config.ControlPlaneUrl.Length != 0 &&
            config.ControlPlaneClientToken.Length != 0;
    }

    public static async Task<AppConfig> ResolveAsync(
        HttpClient client,
        AppConfig config,
        CancellationToken cancellationToken)
    {
        if (!IsEnabled(config))
        {
            return config;
        }

        // The path is appended as plain text, so ControlPlaneUrl must already be an absolute base;
        // otherwise the Uri constructor throws.
        var endpoint = new Uri(
            config.ControlPlaneUrl + "/api/v1/client/assignment",
            UriKind.Absolute);
        // An empty AssignedServerId is sent as null, so the panel sees no current server rather
        // than an empty id.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(
                new AssignmentRequest(
                    config.AssignedServerId.Length == 0
                        ? null
                        : config.AssignedServerId,
                    ProductInfo.Version,
                    "windows"),
                options: JsonOptions),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            config.ControlPlaneClientToken);
        request.Headers.UserAgent.ParseAdd("PelriRex-Windows/" + ProductInfo.Version);

        // The call returns once headers arrive, and the body is read later by ReadFromJsonAsync.
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var detail = await ReadProblemDetailAsync(response, cancellationToken);
            throw new ControlPlaneException(response.StatusCode, detail);
        }

        // A JSON null body becomes a BadGateway error, while malformed JSON throws JsonException,
        // which is not caught here.
        var assignment = await response.Content.ReadFromJsonAsync<AssignmentResponse>(
            JsonOptions,
            cancellationToken)
            ?? throw new ControlPlaneException(
                HttpStatusCode.BadGateway,
                "Панель вернула пустое назначение сервера.");
        // The lease must lie within 30 to 3600 seconds inclusive, so 30 passes while 20 or 7200 is
        // rejected.
        if (assignment.LeaseSeconds is < 30 or > 3600)
        {
            throw new ControlPlaneException(
                HttpStatusCode.BadGateway,
                "Панель вернула некорректный срок назначения.");
        }

        // The pin is trimmed, lowercased and stripped of an optional "sha256/" prefix, so "
        // SHA256/" followed by 64 hex digits reduces to those 64 lowercase digits.
        var pin = (assignment.TlsSpkiPinSha256 ?? string.Empty)
            .Trim()
            .ToLowerInvariant();
        if (pin.StartsWith("sha256/", StringComparison.OrdinalIgnoreCase))
        {
            pin = pin[7..];
        }

        // Exactly 64 hex characters are required, the hex length of a 32-byte SHA-256 digest.
        if (pin.Length != 64 || pin.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ControlPlaneException(
                HttpStatusCode.BadGateway,
                "Панель вернула пустой или некорректный TLS SPKI pin.");
        }

        // The result goes through NormalizeAndValidate, so it gets the same checks as any other
        // AppConfig.
        return new AppConfig
        {
            Host = assignment.Host,
            BootstrapIpv4 = assignment.BootstrapIpv4,
            ServerIpv4Addresses = assignment.ServerIpv4Addresses ??
                (assignment.Host.Equals(config.Host, StringComparison.OrdinalIgnoreCase) &&
                 assignment.ServerPublicKey.Equals(
                     config.ServerPublicKey,
                     StringComparison.OrdinalIgnoreCase)
                    ? config.ServerIpv4Addresses
                    : Array.Empty<string>()),
            EchConfigListBase64 = assignment.EchConfigListBase64 ?? string.Empty,
            RequireEch = assignment.RequireEch,
            CoverPadding = config.CoverPadding,
            ServerPublicKey = assignment.ServerPublicKey,
            ClientAccessKey = config.ClientAccessKey,
            TlsSpkiPinSha256 = pin,
            ChannelPorts = assignment.ChannelPorts,
            ControlPlaneUrl = config.ControlPlaneUrl,
            ControlPlaneClientToken = config.ControlPlaneClientToken,
            AssignedServerId = assignment.ServerId,
            AutoStart = config.AutoStart,
            AutoConnect = config.AutoConnect,
            AutoReconnect = config.AutoReconnect,
            StartMinimized = config.StartMinimized,
            KillSwitch = config.KillSwitch,
            DirectRussia = config.DirectRussia,
            ClubSoftwareDirect = config.ClubSoftwareDirect,
            BypassPrograms = config.BypassPrograms,
            StreamWindowMb = config.StreamWindowMb,
            ChunkSize = config.ChunkSize,
            BypassIpv4 = config.BypassIpv4,
        }.NormalizeAndValidate();
    }

    /// <summary>
    /// Tries Detail, then Title, and falls back to a message with the numeric status, such as 503,
    /// on blank fields or unparsable JSON. Other exceptions, including cancellation, propagate.
    /// </summary>
    private static async Task<string> ReadProblemDetailAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var problem = await response.Content.ReadFromJsonAsync<ProblemResponse>(
                JsonOptions,
                cancellationToken);
            if (!string.IsNullOrWhiteSpace(problem?.Detail))
            {
                return problem.Detail;
            }

            if (!string.IsNullOrWhiteSpace(problem?.Title))
            {
                return problem.Title;
            }
        }
        catch (JsonException)
        {
        }

        return $"Панель управления вернула HTTP {(int)response.StatusCode}.";
    }

    private sealed record AssignmentRequest(
        string? CurrentServerId,
        string ClientVersion,
        string Platform);

    /// <summary>
    /// Trailing parameters keep their defaults when the JSON omits them.
    /// </summary>
    private sealed record AssignmentResponse(
        string ServerId,
        string Host,
        string BootstrapIpv4,
        string ServerPublicKey,
        string TlsSpkiPinSha256,
        int[] ChannelPorts,
        int LeaseSeconds,
        DateTimeOffset LeaseExpiresAt,
        string[]? ServerIpv4Addresses = null,
        string? EchConfigListBase64 = null,
        bool RequireEch = false,
        bool AllowLegacyCover = false);

    private sealed record ProblemResponse(
        string? Title,
        string? Detail);
}

/// <summary>
/// Carries the panel's HTTP status, or BadGateway when the reply itself fails validation.
/// </summary>
internal sealed class ControlPlaneException : Exception
{
    public ControlPlaneException(HttpStatusCode statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
