/*
 * Immutable positional records holding account details and device entries, compared by value
 * rather than by reference.
 */
using System.Text.Json.Serialization;

namespace PelriRex.Client;

/// <summary>
/// Free quota is held as three separate byte counts; nothing here keeps them consistent.
/// </summary>
internal sealed record AccountStatus(
    string AccountId,
    string Nickname,
    string? Email,
    string? PhoneMasked,
    string AuthenticationMethod,
    string? DeviceId,
    string EntitlementTier,
    DateTimeOffset? PremiumUntil,
    bool PremiumLifetime,
    bool Enabled,
    long FreeQuotaBytes,
    long FreeUsedBytes,
    long FreeRemainingBytes,
    DateTimeOffset QuotaResetsAt);

/// <summary>
/// LastSeenAt may be null, unlike CreatedAt.
/// </summary>
internal sealed record AccountDevice(
    string Id,
    string Name,
    string Platform,
    bool Current,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeenAt);
