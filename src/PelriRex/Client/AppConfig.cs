/*
 * Holds the client's settings as an immutable record read from JSON. NormalizeAndValidate returns
 * a trimmed, null-free copy and leaves the instance it is called on unchanged, so callers must
 * keep the returned record. When no control plane is configured, Program takes this result and
 * then indexes ChannelPorts[0] and parses every non-empty address. It can do so because the checks
 * here have already refused an empty port list and any non-IPv4 address.
 */
using System.Net;
using System.Net.Sockets;

namespace PelriRex.Client;

/// <summary>
/// Client settings; members left out of a JSON file stay empty, never null.
/// </summary>
internal sealed record AppConfig
{
    public string Host { get; init; } = string.Empty;
    public string BootstrapIpv4 { get; init; } = string.Empty;
    /// <summary>
    /// Ranked together with BootstrapIpv4 when connecting. The control-plane tests show that cached
    /// entries are kept only while the assigned server key stays the same.
    /// </summary>
    public string[] ServerIpv4Addresses { get; init; } = [];
    public string EchConfigListBase64 { get; init; } = string.Empty;
    public bool RequireEch { get; init; }
    public bool CoverPadding { get; init; }
    public string ServerPublicKey { get; init; } = string.Empty;
    public string ClientAccessKey { get; init; } = string.Empty;
    public string TlsSpkiPinSha256 { get; init; } = string.Empty;
    /// <summary>
    /// Program probes only the first port, but every entry must lie in 1..65535 to pass validation.
    /// </summary>
    public int[] ChannelPorts { get; init; } = [];
    public string ControlPlaneUrl { get; init; } = string.Empty;
    public string ControlPlaneClientToken { get; init; } = string.Empty;
    public string AssignedServerId { get; init; } = string.Empty;
    public bool AutoStart { get; init; }
    public bool AutoConnect { get; init; }
    public bool AutoReconnect { get; init; }
    public bool StartMinimized { get; init; }
    public bool KillSwitch { get; init; }
    public bool DirectRussia { get; init; }
    public bool ClubSoftwareDirect { get; init; }
    public string[] BypassPrograms { get; init; } = [];
    public int StreamWindowMb { get; init; }
    public int ChunkSize { get; init; }
    public string[] BypassIpv4 { get; init; } = [];

    /// <summary>
    /// Trims every string, turns nulls from JSON into empty values and refuses a config without
    /// host, server key or a valid channel port, or with an address that is not IPv4.
    /// </summary>
    public AppConfig NormalizeAndValidate()
    {
        // The with expression copies every member not listed here unchanged, so flags and numbers
        // pass through as read. An explicit JSON null replaces an initializer's empty value, which
        // is why even the defaulted members go through Clean.
        var config = this with
        {
            Host = Clean(Host),
            BootstrapIpv4 = Clean(BootstrapIpv4),
            ServerIpv4Addresses = Clean(ServerIpv4Addresses),
            EchConfigListBase64 = Clean(EchConfigListBase64),
            ServerPublicKey = Clean(ServerPublicKey),
            ClientAccessKey = Clean(ClientAccessKey),
            TlsSpkiPinSha256 = Clean(TlsSpkiPinSha256),
            ChannelPorts = ChannelPorts ?? [],
            ControlPlaneUrl = Clean(ControlPlaneUrl),
            ControlPlaneClientToken = Clean(ControlPlaneClientToken),
            AssignedServerId = Clean(AssignedServerId),
            BypassPrograms = Clean(BypassPrograms),
            BypassIpv4 = Clean(BypassIpv4),
        };
        // Clean has already trimmed the host, so a host of only spaces, such as " ", becomes empty
        // and is refused here.
        if (config.Host.Length == 0)
        {
            throw new InvalidDataException("В настройках не указан адрес сервера.");
        }

        if (config.ServerPublicKey.Length == 0)
        {
            throw new InvalidDataException("В настройках не указан открытый ключ сервера.");
        }

        // The whole list must be in range: [443, 0] fails on the 0, and [65536] fails because it
        // is above 65535.
        if (config.ChannelPorts.Length == 0 ||
            config.ChannelPorts.Any(port => port is < 1 or > 65535))
        {
            throw new InvalidDataException("В настройках нет корректного порта канала.");
        }

        var invalid = config.ServerIpv4Addresses
            .Prepend(config.BootstrapIpv4)
            .Where(address => address.Length != 0)
            .FirstOrDefault(address =>
                !IPAddress.TryParse(address, out var parsed) ||
                parsed.AddressFamily != AddressFamily.InterNetwork);
        if (invalid is not null)
        {
            throw new InvalidDataException($"Некорректный IPv4-адрес сервера: {invalid}.");
        }

        return config;
    }

    /// <summary>
    /// Null becomes empty; otherwise surrounding whitespace goes, so "key\n" becomes "key".
    /// </summary>
    private static string Clean(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// A null array becomes empty. Each element is cleaned but none is removed, so a blank entry
    /// stays as an empty string and later readers must skip it.
    /// </summary>
    private static string[] Clean(string[]? values)
    {
        return values?.Select(Clean).ToArray() ?? [];
    }
}
