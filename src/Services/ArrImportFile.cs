using System.Collections.Generic;
using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>One file Sonarr is holding back: where it landed, what it thinks it's a match for, and why it won't move.</summary>
public sealed record ArrImportFile(string Path, string Name, double Size, string? Matched, string? Quality, IReadOnlyList<string> Rejections, bool Ready, JsonElement Raw);
