using System.Text.Json;
using System.Collections.Concurrent;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Welche Aktionen ein Nutzer einer verbundenen Instanz teilt und ob die Nutzerliste verborgen bleibt.
/// </summary>
public class MultiUserShareInput { public List<string>? Actions { get; set; } public bool? HideUserList { get; set; } }

/// <summary>Was ein Nutzer einer verbundenen Instanz zu sehen bekommt.</summary>
public class MultiUserBlockInput
{
    /// <summary>
    /// None of these properties has a default. Strings and lists are null when omitted from the
    /// JSON, so callers must handle null.
    /// </summary>
    public string? InstanceId { get; set; }
    public string? UserId { get; set; }
    public string? Name { get; set; }
    public bool Blocked { get; set; }
    /// <summary>Ausgesparte Bibliotheken.</summary>
    public List<string>? Libraries { get; set; }
    /// <summary>Gesperrte Titel.</summary>
    public List<MultiBlockedTitle>? Titles { get; set; }
    public List<MultiBlockedChannel>? Channels { get; set; }
    /// <summary>
    /// Blocked and LiveAll are false when omitted, so leaving them out never blocks anything.
    /// </summary>
    public bool LiveAll { get; set; }
}

/// <summary>Was ein Nutzer einer verbundenen Instanz tun darf.</summary>
public class MultiUserActionInput
{
    public string? InstanceId { get; set; }
    public string? UserId { get; set; }
    public string? Action { get; set; }
}
