using System.Collections.Generic;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Input model for setting individual values.</summary>
public class AppearanceValuesInput
{
    /// <summary>Key → value. null/empty = back to default.</summary>
    public Dictionary<string, JsonElement>? Values { get; set; }
}

/// <summary>Input model for creating/activating a profile.</summary>
public class AppearanceProfileInput
{
    /// <summary>Profile name.</summary>
    public string? Name { get; set; }

    /// <summary>Optional note about this profile.</summary>
    public string? Description { get; set; }

    /// <summary>Source: "empty" (defaults), "current" (active today), or a ProfileId.</summary>
    public string? From { get; set; }

    /// <summary>When true, the new profile becomes active right away.</summary>
    public bool Activate { get; set; }
}
