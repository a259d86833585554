/*
 * Merges one library into another of the same kind. The controller finds both virtual folders by
 * item id and asks LibraryMerge.Problem for a reason to refuse. It then adds to the target each
 * source folder that the target does not already have, and finally removes the source library.
 * Paths are added before the source is removed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Mediathek-Verwaltung aus dem Web-UI: Quelle und Ziel einer Zusammenführung.
/// </summary>
public class LibraryMergeInput
{
    /// <summary>
    /// Item ids of the virtual folders, matched ignoring case.
    /// </summary>
    public string? Source { get; set; }
    public string? Target { get; set; }
}

/// <summary>
/// Prüfung der Zusammenführung: nur verschiedene Bibliotheken derselben, zusammenführbaren Art.
/// </summary>
public static class LibraryMerge
{
    /// <summary>
    /// Collection types that may be merged, compared ignoring case.
    /// </summary>
    private static readonly string[] Mergeable = ["movies", "tvshows", "music", "musicvideos", "homevideos", "books"];

    /// <summary>Gibt den Grund zurück, warum sich die Bibliotheken nicht zusammenführen lassen.</summary>
    public static string? Problem(string? sourceId, string? targetId, string? sourceType, string? targetType)
    {
        // Checked first. Ids differing only in case count as the same, and so do two nulls.
        if (string.Equals(sourceId, targetId, StringComparison.OrdinalIgnoreCase))
        {
            return "Eine Bibliothek lässt sich nicht mit sich selbst zusammenführen.";
        }

        // Only the source type is checked against the list. The target must then equal it, so both
        // end up mergeable; a null source type is always refused.
        if (sourceType is null || !Mergeable.Contains(sourceType, StringComparer.OrdinalIgnoreCase))
        {
            return "Diese Art von Bibliothek lässt sich nicht zusammenführen.";
        }

        // Example: "movies" and "Movies" pass, while "movies" and "tvshows" are refused here.
        if (!string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase))
        {
            return "Nur Bibliotheken derselben Art lassen sich zusammenführen.";
        }

        // Null means the merge is allowed.
        return null;
    }
}

[ApiController]
[Route("BetterJellyfin/Libraries")]
[Authorize(Policy = "RequiresElevation")]
public class LibrariesController : ControllerBase
{
    private readonly ILibraryManager _library;

    public LibrariesController(ILibraryManager library)
    {
        _library = library;
    }

    /// <summary>
    /// <c>POST /BetterJellyfin/Libraries/Merge</c> — Ordner einer Bibliothek in eine andere übernehmen.
    /// Body <c>{"source": "&lt;itemId&gt;", "target": "&lt;itemId&gt;"}</c>; die Quelle verschwindet danach.
    /// </summary>
    [HttpPost("Merge")]
    public async Task<ActionResult<object>> Merge([FromBody] LibraryMergeInput input)
    {
        // All virtual folders are read once, and both source and target are found in that one
        // list.
        var folders = _library.GetVirtualFolders();
        var source = folders.FirstOrDefault(f => string.Equals(f.ItemId, input.Source, StringComparison.OrdinalIgnoreCase));
        var target = folders.FirstOrDefault(f => string.Equals(f.ItemId, input.Target, StringComparison.OrdinalIgnoreCase));
        if (source is null || target is null)
        {
            return Ok(new { ok = false, message = "Diese Bibliothek gibt es nicht." });
        }

        // Problem gets the ids the client sent, and the collection types converted to strings.
        if (LibraryMerge.Problem(input.Source, input.Target, source.CollectionType?.ToString(), target.CollectionType?.ToString()) is { } problem)
        {
            return Ok(new { ok = false, message = problem });
        }

        // Nur Ordner übernehmen, die das Ziel noch nicht hat.
        foreach (var location in source.Locations.Where(l => !target.Locations.Any(t => MultiMapping.SameFolder(t, l))))
        {
            // Example: with source folders /a and /b and target folder /b, only /a is added, using
            // MultiMapping.SameFolder to compare paths.
            _library.AddMediaPath(target.Name, new MediaPathInfo(location));
        }

        // The source is removed only after its folders were added to the target; the true argument
        // asks Jellyfin to refresh the library, which the reply mentions.
        await _library.RemoveVirtualFolder(source.Name, true).ConfigureAwait(false);

        return Ok(new { ok = true, message = "Zusammengeführt. Die Bibliothek wird neu eingelesen." });
    }
}
