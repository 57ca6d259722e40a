/*
 * Declares immutable positional records for tariff and payment data.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace PelriRex.Client;

/// <summary>
/// Price appears both as integer kopecks and as a string.
/// </summary>
internal sealed record Tariff(
    string Code, string Platform, int PriceKopecks, string Price,
    int DurationHours, int DeviceLimit, string DisplayName);

/// <summary>
/// Holds two checkout URLs, one for desktop.
/// </summary>
internal sealed record Payment(
    string Id, string Status, int AmountKopecks,
    string CheckoutUrlDesktop, string CheckoutUrl);
