using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Das für die Zuordnung nötige Bild eines vorhandenen Kontos.
/// </summary>
public sealed record LocalAccount(
    Guid Id,
    string Name,
    string Email,
    bool Admin,
    bool Disabled);
