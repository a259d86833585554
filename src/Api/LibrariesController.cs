using System;
using System.Linq;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// What "merge these two libraries" has to be asked.
/// </summary>
public class LibraryMergeInput
{
    /// <summary>Gets or sets the library whose folders are taken over.</summary>
    public string? Source { get; set; }

    /// <summary>Gets or sets the library that keeps its place.</summary>
    public string? Target { get; set; }
}

/// <summary>
/// Decides whether two libraries <em>can</em> be merged, before anything is asked of Jellyfin.
/// </summary>
public static class LibraryMerge
{
    // The collection types that can be merged. "mixed" is not among them.
    private static readonly string[] Mergeable =
        { "movies", "tvshows", "music", "musicvideos", "homevideos", "books" };

    /// <summary>
    /// An empty answer lets the merge through.
    /// </summary>
    /// <param name="sourceId">The library whose folders are taken over.</param>
    /// <param name="targetId">The library that keeps its place.</param>
    /// <param name="sourceType">The source collection type.</param>
    /// <param name="targetType">The target collection type.</param>
    /// <returns>The German reason it will not work, or null.</returns>
    public static string? Problem(string? sourceId, string? targetId, string? sourceType, string? targetType)
    {
        // Runs first, so two nulls or two unknown ids compare equal and are refused as a
        // self-merge before the type checks run.
        if (string.Equals(sourceId, targetId, StringComparison.OrdinalIgnoreCase))
        {
            return "Eine Bibliothek lässt sich nicht mit sich selbst zusammenführen.";
        }

        // A null source type also covers a source id that matched no library, so the later lookups
        // can rely on the source existing.
        if (sourceType is null || !Mergeable.Contains(sourceType, StringComparer.OrdinalIgnoreCase))
        {
            return "Diese Art von Bibliothek lässt sich nicht zusammenführen.";
        }

        // Since the source type is already known to be mergeable, equal types also prove the
        // target exists; a missing target gives null and fails here.
        if (!string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase))
        {
            return "Nur Bibliotheken derselben Art lassen sich zusammenführen.";
        }

        return null;
    }
}

/// <summary>
/// Library tools that have to run on the server, not in the page:
/// merging belongs to <c>LibraryManager</c>, which a browser cannot reach.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Libraries")]
[Authorize(Policy = "RequiresElevation")]
public class LibrariesController : ControllerBase
{
    private readonly ILibraryManager _library;

    /// <summary>
    /// Initializes a new instance of the <see cref="LibrariesController"/> class.
    /// </summary>
    /// <param name="library">Jellyfin's library manager.</param>
    public LibrariesController(ILibraryManager library)
    {
        _library = library;
    }

    /// <summary>
    /// Combines two libraries; the target keeps its place.
    /// The source's folders are added to the target, then the source is removed.
    /// </summary>
    /// <param name="input">The libraries to merge.</param>
    /// <returns>Whether it worked.</returns>
    [HttpPost("Merge")]
    public async Task<ActionResult<object>> Merge([FromBody] LibraryMergeInput input)
    {
        var folders = _library.GetVirtualFolders();
        var source = folders.FirstOrDefault(f => string.Equals(f.ItemId, input.Source, StringComparison.OrdinalIgnoreCase));
        var target = folders.FirstOrDefault(f => string.Equals(f.ItemId, input.Target, StringComparison.OrdinalIgnoreCase));
        var reason = LibraryMerge.Problem(input.Source, input.Target, source?.CollectionType, target?.CollectionType);
        if (reason is not null)
        {
            return Ok(new { ok = false, message = reason });
        }

        // only the folders the target does not hold yet are added to it
        var stays = source!.Locations.Where(l => !target!.Locations.Any(t => MultiMapping.SameFolder(t, l))).ToArray();
        try
        {
            // Paths are added before the source is removed; if adding fails partway, the source is
            // still there and nothing is lost, though some paths may already sit in the target.
            foreach (var path in stays)
            {
                _library.AddMediaPath(target!.Name, new MediaPathInfo(path));
            }

            // The false argument skips a library refresh here.
            await _library.RemoveVirtualFolder(source.Name, false).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Failures come back as a 200 with ok false, like validation refusals, so the page
            // reads a single shape of answer.
            return Ok(new { ok = false, message = e.Message });
        }

        return Ok(new { ok = true, message = $"{source!.Name} wurde in {target!.Name} zusammengeführt." });
    }
}
