using System;
using System.Collections.Generic;
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Ein Profil der Darstellung.</summary>
public class AppearanceProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime Changed { get; set; }

    /// <summary>Die Regler: ein Schlüssel je Regler, der Wert so, wie die Seite ihn schreibt.
    /// So kennt der Ablegeort die Liste der Regler nicht.</summary>
    public Dictionary<string, JsonElement> Values { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Alle Profile der Darstellung, dazu das aktive und das voreingestellte.</summary>
public class AppearanceData
{
    public List<AppearanceProfile> Profiles { get; set; } = new();
    /// <summary>
    /// A new object, or JSON without these fields, keeps "normal".
    /// </summary>
    public string Active { get; set; } = "normal";
    public string Default { get; set; } = "normal";
}
