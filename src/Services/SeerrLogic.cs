/*
 * Holds records for Seerr users, watch entries, request targets, routing results, running requests
 * and seasons, plus static checks on a user's permission bitmask. Every check except IsAdmin also
 * passes when the Admin bit is set.
 */
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public sealed record SeerrUser(int Id, string Name, int Permissions = 0, bool ById = false);

public static class SeerrPerm
{
    const int Admin = 2, Manage = 16, Request = 32, AutoApprove = 128,
              AutoApproveMovie = 256, AutoApproveTv = 512, Advanced = 8192, RequestView = 16384,
              AutoApprove4k = 32768, AutoApprove4kMovie = 65536, AutoApprove4kTv = 131072,
              RequestMovie = 262144, RequestTv = 524288,
              AutoRequest = 8388608, AutoRequestMovie = 16777216, AutoRequestTv = 33554432;

    /// <summary>
    /// Passes when the mask has Admin or any one of the given bits. For example, CanRequest(32,
    /// false) tests 32 &amp; (2 | 32 | 262144) = 32, so it is true.
    /// </summary>
    static bool Any(int have, int bits) => (have & (Admin | bits)) != 0;

    public static bool CanRequest(int p, bool series) => Any(p, Request | (series ? RequestTv : RequestMovie));

    /// <summary>
    /// Manage allows auto-approval at both quality levels. When is4k is set, only the 4K bits are
    /// tested, so a mask of just AutoApprove (128) gives false for 4K.
    /// </summary>
    public static bool CanAuto(int p, bool series, bool is4k) => Any(p, Manage
        | (is4k ? AutoApprove4k | (series ? AutoApprove4kTv : AutoApprove4kMovie)
                : AutoApprove | (series ? AutoApproveTv : AutoApproveMovie)));

    public static bool CanAutoRequest(int p, bool series) =>
        Any(p, AutoRequest | (series ? AutoRequestTv : AutoRequestMovie));

    public static bool CanManage(int p) => Any(p, Manage);
    /// <summary>
    /// Unlike the other checks, this one tests the Admin bit alone.
    /// </summary>
    public static bool IsAdmin(int p) => (p & Admin) != 0;
    public static bool CanView(int p) => Any(p, Manage | RequestView);
    public static bool HasAdvanced(int p) => Any(p, Manage | Advanced);
}

public sealed record SeerrWatch(string Kind, string Tmdb, string Title);

/// Cible d'instance d'une demande. Ids nullables : rien si non résoluble (Seerr a son défaut).
public sealed record SeerrTarget(bool Is4k, int? ServerId = null, int? ProfileId = null);

public sealed record SeerrRoute(SeerrTarget? Target, string Error = null, string Note = null);
public sealed record SeerrRunning(WishItem Wish, string State, SeerrProgress Progress, bool NoServer);
public sealed record SeerrSeason(int Number, string Name, int? Episodes, string State, bool Aired = true);
