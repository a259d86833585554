using System.Collections.Generic;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class ServiceKeyBody
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? ApiKey { get; set; }

    /// <summary>Und zwar nur, wenn ausdrücklich gesagt wird, den Schlüssel loszuwerden – eine leer beim Bearbeiten mitgeschickte Zeichenkette täte es sonst still.</summary>
    public bool ClearKey { get; set; }
}

public class ArrActionBody
{
    public string? Kind { get; set; }
    public string? Instance { get; set; }
    public string? Action { get; set; }
    /// <summary>
    /// Nullable so that a missing id can be told apart from 0.
    /// </summary>
    public int? ArrId { get; set; }
    public int? QueueId { get; set; }
    public bool Artist { get; set; }

    // Anfrage-Profil von Lidarr – wählt aus, wie Künstler und Alben laden sollen.
    public int? ProfileId { get; set; }

    /// <summary>„Abweisen" statt „Löschen": bleibt in der Liste, wartet nur nicht mehr.</summary>
    public bool Waiting { get; set; }

    /// <summary>Musicbrainz-Kennung eines Albums, das in Lidarr noch fehlt.</summary>
    public string? Mbid { get; set; }
}

public class ArrImportBody
{
    public string? Kind { get; set; }
    public string? Instance { get; set; }
    public string? DownloadId { get; set; }
    public int? ArrId { get; set; }
    // Nur bei herausgesuchten Trefferstellen (haenger_teilweise) – sonst die ganze Download-Schlange.
    public List<string>? Paths { get; set; }
}
