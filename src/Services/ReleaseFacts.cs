using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Releasedaten eines Filmwunsches je Sparte.</summary>
public sealed record ReleaseFacts(
    string Status,
    DateTime? Cinema,
    DateTime? Digital,
    DateTime? Physical,
    bool Confirmed,
    string Source);
