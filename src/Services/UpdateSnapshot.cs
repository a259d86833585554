namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Stand eines Plugins mit Version, Änderungsprotokoll und Repository.
/// </summary>
public record UpdateSnapshot(Guid Id, Version? Version, string? Changelog, string? Repository);
