/*
 * Intercepts POST requests to Jellyfin's AuthenticateByName login endpoint and requires a second
 * factor for accounts that have a method set in TwoFactorStore. TwoFactorGuard buffers and parses
 * the login body, looks up the user and their stored method, and checks the per-account block in
 * TwoFactorRuntime. It then passes the code to TwoFactorCheck.Accept, which tries TOTP, mail and
 * recovery codes. For mail accounts sent without a code, it checks the password and then issues
 * and mails a six-digit code. Refusals end the request with a JSON body and the NeedHeader; all
 * other requests continue to the next middleware, and TwoFactorStartupFilter places this guard
 * ahead of it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Plugin.BetterJellyfin.Api;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using MediaBrowser.Controller.Library;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller.Session;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Code-Vorgänge, bewusst im Prozess: die per E-Mail verschickten Codes und eine kurze
/// Sperre nach Fehlversuchen. Nach einem Neustart ist beides zurückgesetzt.
/// </summary>
public static class TwoFactorRuntime
{
    /// <summary>
    /// Holds one pending mail code per user key, with its expiry and send time; the ordinal
    /// comparer makes keys match exactly.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Code, DateTime Expires, DateTime Sent)> MailCodes =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Failure timestamps per user key; Fail locks each list while it prunes and appends to it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<DateTime>> Fails = new(StringComparer.Ordinal);

    /// <summary>
    /// A mail code stays valid for this many minutes after it is issued.
    /// </summary>
    public const int MailMinutes = 10;
    /// <summary>
    /// An account is blocked once MaxFails failures fall within the last BlockMinutes, e.g. five
    /// wrong codes within 15 minutes block it until the oldest of them is more than 15 minutes old.
    /// </summary>
    public const int MaxFails = 5;
    public const int BlockMinutes = 15;

    /// <summary>Legt einen frischen Code an; innerhalb einer Minute nach dem letzten Versand kommt null zurück.</summary>
    public static string? IssueMail(string user, DateTime now)
    {
        // Resend window: after a send at 12:00:00, requests are refused until 12:01:00; at exactly
        // 12:01:00 a new code replaces the old one, and the old value stops matching.
        if (MailCodes.TryGetValue(user, out var held) && held.Sent.AddMinutes(1) > now)
        {
            return null; // derselbe Code, kein neuer Versand
        }
        // The upper bound of GetInt32 is exclusive, so values run from 0 to 999999; D6 pads with
        // zeros, e.g. 42 becomes "000042".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        MailCodes[user] = (code, now.AddMinutes(MailMinutes), now);
        return code;
    }

    /// <summary>Nimmt den Code ab; ein erfolgreiches Abnehmen verbraucht ihn.</summary>
    public static bool TakeMail(string user, string? code, DateTime now)
    {
        // A code is still valid at the exact instant it expires; FixedTimeEquals returns false for
        // arrays of different length, so a code of the wrong length never matches.
        if (code is null || !MailCodes.TryGetValue(user, out var held) || held.Expires < now
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(held.Code), Encoding.ASCII.GetBytes(code)))
        {
            return false;
        }
        // The code is removed only after a match, so wrong guesses leave it pending until it
        // expires or is replaced.
        MailCodes.TryRemove(user, out _);
        return true;
    }

    /// <summary>Prüft den Code, ohne ihn zu verbrauchen.</summary>
    public static bool PeekMail(string user, string? code, DateTime now)
        => MailCodes.TryGetValue(user, out var held) && held.Expires >= now
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(held.Code), Encoding.ASCII.GetBytes(code ?? string.Empty));

    public static bool Blocked(string user, DateTime now)
    {
        if (!Fails.TryGetValue(user, out var times))
        {
            return false;
        }
        // Only failures newer than BlockMinutes are counted; older entries are skipped here and
        // only pruned by Fail.
        return times.Count(t => t > now.AddMinutes(-BlockMinutes)) >= MaxFails;
    }

    public static void Fail(string user, DateTime now)
    {
        var times = Fails.GetOrAdd(user, _ => new List<DateTime>());
        lock (times)
        {
            // Pruning before the append keeps each list to the current window plus the new entry.
            times.RemoveAll(t => t < now.AddMinutes(-BlockMinutes));
            times.Add(now);
        }
    }

    /// <summary>
    /// Drops the whole failure history, so the block count starts again from zero.
    /// </summary>
    public static void Clear(string user) => Fails.TryRemove(user, out _);
}
/// <summary>
/// Prüft den zweiten Faktor eines Kontos.
/// </summary>
public static class TwoFactorCheck
{
    /// <summary>
    /// Nimmt einen TOTP-, Mail- oder Wiederherstellungscode ab. Konten ohne zweiten Faktor kommen immer durch;
    /// ein benutzter Wiederherstellungscode wird gestrichen.
    /// </summary>
    public static bool Accept(IApplicationPaths paths, Guid user, string? code, DateTime now)
    {
        // The "N" format (32 hex digits, no hyphens) matches the keys TwoFactorGuard uses for the
        // store and the runtime.
        var key = user.ToString("N");
        // The checks run inside the callback to TwoFactorStore.Update, so the LastStep and
        // recovery-list changes below act on the data that Update supplies.
        return TwoFactorStore.Update(paths, d =>
        {
            // With no entry or an empty Method the account has no second factor, so any code
            // passes, even null.
            if (!d.Users.TryGetValue(key, out var account) || account.Method.Length == 0)
            {
                return true;
            }
            if (account.Method == "totp")
            {
                // Match receives the last accepted step; a non-null result is stored as LastStep
                // and passed to the next Match call.
                var step = Totp.Match(account.Secret, code, now, account.LastStep);
                if (step.HasValue)
                {
                    account.LastStep = step.Value;
                    return true;
                }
            }
            // For mail accounts, TakeMail consumes the pending code when it matches.
            if (account.Method == "mail" && TwoFactorRuntime.TakeMail(key, code, now))
            {
                return true;
            }
            // Recovery codes are tried for every method, including after a failed TOTP or mail
            // check; a negative index means no match.
            var at = RecoveryCodes.Find(account.Recovery, code);
            if (at >= 0)
            {
                // Removing the entry means each recovery code works only once.
                account.Recovery.RemoveAt(at);
                return true;
            }
            return false;
        });
    }
}

public class TwoFactorStartupFilter : IStartupFilter
{
    /// <summary>
    /// UseMiddleware runs before next(app), so the guard sees requests before any middleware that
    /// is added later.
    /// </summary>
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.UseMiddleware<TwoFactorGuard>();
        next(app);
    };
}

/// <summary>Prüft jeden Anmeldeversuch auf den zweiten Faktor, bevor Jellyfin den Zugang freigibt.</summary>
public partial class TwoFactorGuard
{
    /// <summary>
    /// Matches paths ending in /Users/AuthenticateByName with any number of trailing slashes,
    /// ignoring case; the pattern has no start anchor, so a base-URL prefix still matches.
    /// </summary>
    [GeneratedRegex("/Users/AuthenticateByName/*$", RegexOptions.IgnoreCase)]
    private static partial Regex LoginPath();
    /// <summary>
    /// Clients may send the code in this header instead of a Code field in the body.
    /// </summary>
    public const string CodeHeader = "X-BetterJellyfin-Code";
    /// <summary>
    /// Every refusal sets this header to the account's method.
    /// </summary>
    public const string NeedHeader = "X-BetterJellyfin-TwoFactor";

    private readonly RequestDelegate _next;

    public TwoFactorGuard(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, IApplicationPaths paths, IUserManager users, ISessionManager sessions,
        ILogger<TwoFactorGuard> logger)
    {
        if (HttpMethods.IsPost(context.Request.Method) && LoginPath().IsMatch(context.Request.Path.Value ?? string.Empty))
        {
            // Buffering lets the body be read here and rewound below, so Jellyfin can still read
            // the full login body afterwards.
            context.Request.EnableBuffering();
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer).ConfigureAwait(false);
            context.Request.Body.Position = 0;
            JsonObject? body;
            // A body that is not valid JSON, or is not an object, becomes null; Field then returns
            // empty, no user is found, and the request passes through untouched.
            try { body = JsonNode.Parse(buffer.ToArray()) as JsonObject; } catch (JsonException) { body = null; }

            var name = Field(body, "Username");
            var pw = Field(body, "Pw");
            User? user = string.IsNullOrEmpty(name) ? null : users.GetUserByName(name);
            var account = user is null ? null : TwoFactorStore.Read(paths).Users.GetValueOrDefault(user.Id.ToString("N"));
            // Only accounts with a configured method are held here; every other login goes
            // straight on to _next.
            if (user is not null && account is not null && account.Method.Length > 0)
            {
                var now = DateTime.UtcNow;
                var id = user.Id.ToString("N");
                // While the account is blocked, the request is refused with 429 before any code is
                // checked, so even a correct code fails.
                if (TwoFactorRuntime.Blocked(id, now))
                {
                    await Refuse(context, StatusCodes.Status429TooManyRequests, account.Method, "Für dieses Konto ist die Anmeldung zeitweise gesperrt, Grund: zu viele falsche Codes. Versuche es in " + TwoFactorRuntime.BlockMinutes + " Minuten erneut.").ConfigureAwait(false);
                    return;
                }
                // A non-empty Code field in the body takes precedence over the header.
                var code = Field(body, "Code") is { Length: > 0 } given ? given : context.Request.Headers[CodeHeader].FirstOrDefault();
                // Der Code kommt im Rumpf oder im Kopf X-BetterJellyfin-Code.
                var ok = !string.IsNullOrEmpty(code) && TwoFactorCheck.Accept(paths, user.Id, code, now);
                // An empty code skips Accept, is not counted as a failure, and for mail accounts
                // can lead to sending a mail.
                if (!ok)
                {
                    string? note = null;
                    // A pending mail code that still matches is consumed here and the login is
                    // allowed.
                    if (account.Method == "mail" && TwoFactorRuntime.PeekMail(id, code, now))
                    {
                        TwoFactorRuntime.TakeMail(id, code, now);
                        ok = true;
                    }
                    else if (account.Method == "mail")
                    {
                        // A mail is sent only when the posted password is the account's own (the
                        // server checks it without signing in), so an unknown caller cannot trigger mails.
                        bool known;
                        // Any exception other than cancellation counts as a wrong password, so no
                        // mail is sent.
                        try { known = await users.AuthenticateUser(user.Username, pw ?? string.Empty, context.Connection.RemoteIpAddress?.ToString() ?? string.Empty, false).ConfigureAwait(false) is not null; }
                        catch (Exception ex) when (ex is not OperationCanceledException) { known = false; }
                        if (known)
                        {
                            note = await SendMail(paths, user.Id, user.Username, logger, CancellationToken.None).ConfigureAwait(false);
                        }
                    }
                    // A successful login clears the failure history for the account.
                    if (ok)
                    {
                        TwoFactorRuntime.Clear(id);
                    }
                    else if (!string.IsNullOrEmpty(code))
                    {
                        // Only a wrong non-empty code counts toward the block, e.g. five wrong
                        // codes within 15 minutes give a 429 on the next attempt.
                        TwoFactorRuntime.Fail(id, now);
                        await Refuse(context, StatusCodes.Status401Unauthorized, account.Method, "Der Code stimmt nicht.").ConfigureAwait(false);
                        return;
                    }
                    else
                    {
                        // With no code, the caller gets the SendMail note if there is one, and
                        // otherwise a general demand for the second factor.
                        await Refuse(context, StatusCodes.Status401Unauthorized, account.Method, note ?? "Der endgültige Beweis dieses Kontos ist erforderlich.").ConfigureAwait(false);
                        return;
                    }
                }
            }
        }
        // Reached when the login is not held or ok became true; the rewound body lets Jellyfin run
        // its normal password check.
        await _next(context).ConfigureAwait(false);
    }

    /// <summary>Legt einen frischen Code an und verschickt ihn; meldet die Zeile für den Aufrufer.</summary>
    private static async Task<string?> SendMail(IApplicationPaths paths, Guid id, string name, ILogger logger, CancellationToken token)
    {
        // Uses the same "N" key; a missing entry yields an empty address and the recovery-code
        // hint.
        var address = MailStore.Read(paths).UserAddresses.GetValueOrDefault(id.ToString("N"), string.Empty);
        if (address.Length == 0)
        {
            return "Für dieses Konto ist keine E-Mail-Adresse hinterlegt. Nutze einen Wiederherstellungscode.";
        }
        // Null means a code was sent less than a minute ago; nothing is sent, and the earlier code
        // stays valid.
        var fresh = TwoFactorRuntime.IssueMail(id.ToString("N"), DateTime.UtcNow);
        if (fresh is null)
        {
            return "Wir haben dir gerade einen Code geschickt. Schau in dein Postfach.";
        }
        var mail = new OutgoingMail(
            address,
            "Dein Anmeldecode",
            $"Hallo {name},\n\ndein Anmeldecode lautet: {fresh}\n\nEr gilt {TwoFactorRuntime.MailMinutes} Minuten. Wenn du dich gerade nicht anmeldest, ändere bitte dein Passwort.");
        var failure = await MailCenter.SendPlainAsync(paths, "twofactor", mail, logger, token).ConfigureAwait(false);
        // A null result from SendPlainAsync is treated as a successful send.
        return failure is null ? "Wir haben dir einen Code per E-Mail geschickt." : "Die E-Mail mit dem Code ließ sich nicht senden. Nutze einen Wiederherstellungscode.";
    }

    private static async Task Refuse(HttpContext context, int status, string method, string message)
    {
        context.Response.Clear();
        context.Response.StatusCode = status;
        context.Response.Headers[NeedHeader] = method;
        context.Response.ContentType = "application/json; charset=utf-8";
        // The anonymous object serialises to a JSON object with the properties method and message.
        await context.Response.WriteAsync(JsonSerializer.Serialize(new { method, message })).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks up the key ignoring case and returns the string value; returns empty, never null, when
    /// the body is null, the key is missing, or the value is not a JSON string.
    /// </summary>
    private static string? Field(JsonObject? body, string name)
        => body?.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is JsonValue v
           && v.TryGetValue(out string? t) ? t : string.Empty;
}
