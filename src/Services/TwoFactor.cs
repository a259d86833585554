using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.MediaInfo;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
///    Per user login 2FA: which method is active, the stored secret, the recovery
///    codes and when a login is waiting for its second factor.
/// </summary>
public class TwoFactorUser
{
    public string Method { get; set; } = string.Empty;

    /// <summary>
    ///     App only: base32 secret of the TOTP.
    /// </summary>
    public string Secret { get; set; } = string.Empty;

    /// <summary>
    ///     The secret of a setup that isn't confirmed yet.
    /// </summary>
    public string PendingSecret { get; set; } = string.Empty;

    public List<string> Recovery { get; set; } = [];

    public DateTime? PendingAt { get; set; }

    /// <summary>
    /// Highest TOTP step already accepted; Match rejects this step and older ones so a code can't
    /// be used twice.
    /// </summary>
    public long LastStep { get; set; }

    public DateTime? Since { get; set; }
}

/// <summary>
///    Host-wide 2FA policy.
/// </summary>
public class TwoFactorSettings
{
    /// <summary>
    ///     none, admins or all.
    /// </summary>
    public static readonly string[] Levels = ["none", "admins", "all"];

    public bool AllowApp { get; set; } = true;
    public bool AllowMail { get; set; } = true;

    /// <summary>
    ///     none, admins or all.
    /// </summary>
    public string Require { get; set; } = "none";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so "admins" needs admin, "all" doesn't, and any other
    /// value, including unknown ones, requires nothing.
    /// </summary>
    public bool Required(bool admin) => Require == "all" || Require == "admins" && admin;

    /// <summary>
    ///     The issuer shown in authenticator apps.
    /// </summary>
    public string Issuer { get; set; } = string.Empty;
}

/// <summary>
///    On disk state of the 2FA, keyed by the user id without dashes. Single file with an atomic
///    write, so every mutation locks and reads the fresh file.
/// </summary>
public class TwoFactorData
{
    public Dictionary<string, TwoFactorUser> Users { get; set; } = new(StringComparer.Ordinal);

    public TwoFactorSettings Settings { get; set; } = new();
}

public static class TwoFactorStore
{
    /// <summary>
    /// One process-wide lock; Update re-enters it through Read, which Monitor allows on the same
    /// thread.
    /// </summary>
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string File(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "twofactor.json");

    public static TwoFactorData Read(IApplicationPaths paths)
    {
        lock (Gate)
        {
            try
            {
                // A missing file or a "null" document gives empty defaults; broken JSON throws, so
                // neither a login check nor a write goes ahead on a damaged file.
                return !System.IO.File.Exists(File(paths))
                    ? new TwoFactorData()
                    : JsonSerializer.Deserialize<TwoFactorData>(System.IO.File.ReadAllText(File(paths)))
                    ?? new TwoFactorData();
            }
            catch (JsonException e)
            {
                throw new InvalidDataException("The 2FA file could not be parsed.", e);
            }
        }
    }

    public static T Update<T>(IApplicationPaths paths, Func<TwoFactorData, T> change)
    {
        lock (Gate)
        {
            // Read inside the lock so a change never works on an older copy than the one last
            // written.
            var data = Read(paths);
            var result = change(data);
            var file = File(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var tmp = file + ".tmp";
            // Written to a temp file and moved over the old one, so a crash leaves either the old
            // or the new file, never half of one.
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            if (!OperatingSystem.IsWindows())
            {
                // Owner-only rights are set before the move, so the secrets are never readable by
                // others under the final name.
                System.IO.File.SetUnixFileMode(
                    tmp,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            System.IO.File.Move(tmp, file, overwrite: true);
            return result;
        }
    }

    /// <summary>
    ///    The 2FA the user is enrolled in, or nothing.
    /// </summary>
    public static TwoFactorUser? Active(IApplicationPaths paths, Guid user)
    {
        // Keys are the user id without dashes; an entry with an empty Method counts as not
        // enrolled.
        return Read(paths).Users.TryGetValue(user.ToString("N"), out var u) && u.Method.Length > 0
            ? u
            : null;
    }
}
