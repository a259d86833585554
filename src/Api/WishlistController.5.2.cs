/*
 * Adds two private immutable records to the WishlistController partial class, grouping three
 * identifier strings and a user's id, name and admin flag.
 */
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Querying;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public partial class WishlistController : ControllerBase
{
    /// <summary>
    /// As records, two Ids instances with equal strings compare equal and share a hash code.
    /// </summary>
    private sealed record Ids(string Imdb, string Tmdb, string Tvdb);
    private sealed record Caller(string Id, string Name, bool Admin);
}
