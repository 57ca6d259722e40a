/*
 * Immutable record of account, device, entitlement and endpoint values, set once through its
 * constructor parameters.
 */
namespace PelriRex.Client;

/// <summary>
/// Record equality compares every positional value, so two sessions differing only in a token are
/// unequal.
/// </summary>
internal sealed record AccountSession(
    string AccountId,
    string Nickname,
    string Email,
    string PhoneMasked,
    string AuthenticationMethod,
    string DeviceId,
    string DeviceToken,
    string ClientAccessKey,
    string EntitlementTier,
    DateTimeOffset? PremiumUntil,
    bool PremiumLifetime,
    string ControlPlaneUrl);
