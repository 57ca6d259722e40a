/*
 * Runs the client once from a JSON settings file. It loads the file, takes a server assignment
 * from the control plane when one is configured or validates the file alone otherwise, and writes
 * the result back. It then probes addresses over TCP in the order EndpointRoutes ranks them for
 * this server. Each outcome is recorded so later runs reorder their tries, and the run stops at
 * the first connection. Configuration, panel and HTTP errors become exit code 1 with the message
 * on standard error.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace PelriRex.Client;

internal static class Program
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, as the config files use.
    /// Indentation keeps the rewritten file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Resolves the server, saves the config for the next run and connects to the first ranked
    /// address that answers on the first channel port; exits 1 with the message on any failure.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // The first argument, when given, replaces the default
        // LocalApplicationData\PelriRex\config.json.
        var path = args.Length != 0
            ? args[0]
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelriRex",
                "config.json");
        try
        {
            if (!File.Exists(path))
            {
                throw new InvalidDataException($"Файл настроек не найден: {path}");
            }

            var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions)
                ?? throw new InvalidDataException("Файл настроек пуст.");
            using var httpClient = new HttpClient();
            config = ControlPlaneBootstrap.IsEnabled(config)
                ? await ControlPlaneBootstrap.ResolveAsync(httpClient, config, CancellationToken.None)
                : config.NormalizeAndValidate();
            // Saved before any connection attempt, so normalized or newly assigned values persist
            // even when no address answers.
            File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));

            var routes = new EndpointRoutes();
            // Recorded results are keyed by host and server key, so another server does not
            // inherit this ranking.
            var network = EndpointRoutes.NetworkKey(config);
            var port = config.ChannelPorts[0];
            // Blank entries are dropped and the bootstrap address comes after the list; Rank then
            // sets the final order.
            var candidates = config.ServerIpv4Addresses
                .Append(config.BootstrapIpv4)
                .Where(address => address.Length != 0)
                .Select(IPAddress.Parse);
            foreach (var address in routes.Rank(network, candidates, DateTimeOffset.UtcNow))
            {
                var success = await TryConnectAsync(address, port);
                // Failures are recorded too, so an address that did not answer is pushed back on
                // later runs.
                routes.Record(network, address, success, DateTimeOffset.UtcNow);
                Console.WriteLine($"{address}:{port} — {(success ? "подключено" : "нет ответа")}");
                if (success)
                {
                    Console.WriteLine(
                        $"Сервер {config.AssignedServerId} ({config.Host}), адрес {address}.");
                    return 0;
                }
            }

            Console.Error.WriteLine("Ни один адрес сервера не ответил.");
            return 1;
        }
        catch (Exception exception) when (exception is ControlPlaneException or
            InvalidDataException or HttpRequestException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    /// <summary>
    /// Only checks that a TCP connection opens within three seconds; the socket is disposed
    /// straight after. A timeout surfaces as OperationCanceledException and counts as no answer.
    /// </summary>
    private static async Task<bool> TryConnectAsync(IPAddress address, int port)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await client.ConnectAsync(address, port, timeout.Token);
            return true;
        }
        catch (Exception exception) when (exception is SocketException or
            OperationCanceledException)
        {
            return false;
        }
    }
}
