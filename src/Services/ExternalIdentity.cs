using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Eine geprüfte Identität bei einem externen Anbieter.
/// </summary>
public sealed record ExternalIdentity(
    string Provider,
    string Subject,
    string Username,
    string Email,
    IReadOnlyList<string> Groups,
    bool EmailVerified = true);
