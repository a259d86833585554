/*
 * Keeps the in-process state of an external sign-in flow. Begin stores a pending login under a
 * random state value, and Take hands it out once, only to the same browser. Issue creates a
 * short-lived one-time code that Peek checks and Consume removes. Blocked, Fail and Clear count
 * failures per key in a sliding window, and FirstUse accepts each assertion ID once. All maps are
 * static and shared by every caller in the process, and expired entries are dropped only when
 * Begin or Issue runs Sweep.
 */
using System.Collections.Concurrent;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Data remembered between Begin and Take. Until is the creation time plus PendingMinutes, and
/// Binder must match what the browser presents later.
/// </summary>
public sealed record PendingLogin(
    string Provider,
    string Binder,
    string Nonce,
    string Verifier,
    string RedirectUri,
    string RequestId,
    DateTime Until);

/// <summary>
/// Ein ausgegebener Einmalcode: für welchen Anbieter, an welchen Browser
/// gebunden, für welches Konto und bis wann er gilt.
/// </summary>
public sealed class IssuedCode
{
    public string Provider { get; init; } = string.Empty;
    public string Binder { get; init; } = string.Empty;
    public Guid User { get; init; }
    public DateTime Until { get; init; }
    public int Attempts { get; set; }
}

public static class ExternalAuthRuntime
{
    public const int PendingMinutes = 10;
    public const int CodeSeconds = 120;
    public const int MaxFails = 8;
    public const int BlockMinutes = 15;
    public const string Cookie = "bj_extauth";

    private static readonly ConcurrentDictionary<string, PendingLogin> Pending =
        new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, IssuedCode> Codes =
        new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, List<DateTime>> Fails =
        new(StringComparer.Ordinal);
    // Bereits gesehene Assertions (ID → bis wann nicht erneut anzunehmen).
    private static readonly ConcurrentDictionary<string, DateTime> SeenAssertions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A ConcurrentDictionary may be enumerated while entries are removed. Each pass drops entries
    /// whose expiry lies strictly before now, so an entry expiring exactly at now survives.
    /// </summary>
    private static void Sweep(DateTime now)
    {
        foreach (var kv in Pending.Where(p => p.Value.Until < now))
        {
            Pending.TryRemove(kv.Key, out _);
        }

        foreach (var kv in Codes.Where(c => c.Value.Until < now))
        {
            Codes.TryRemove(kv.Key, out _);
        }

        foreach (var kv in SeenAssertions.Where(s => s.Value < now))
        {
            SeenAssertions.TryRemove(kv.Key, out _);
        }
    }

    public static string Begin(
        string provider,
        string binder,
        string nonce,
        string verifier,
        string redirect,
        string requestId,
        DateTime now)
    {
        Sweep(now);
        // Caps memory: once more than 5000 logins are pending, the 1000 that expire soonest are
        // removed, even if they are still valid.
        if (Pending.Count > 5000)
        {
            foreach (var old in Pending.OrderBy(p => p.Value.Until).Take(1000))
            {
                Pending.TryRemove(old.Key, out _);
            }
        }

        var state = ExternalCrypto.Random(32);
        Pending[state] = new PendingLogin(
            provider,
            binder,
            nonce,
            verifier,
            redirect,
            requestId,
            now.AddMinutes(PendingMinutes));
        return state;
    }

    /// <summary>
    /// Der Weiterleitungs-URL ist einmal verwendbar – und nur von dem
    /// Browser, der ihn begonnen hat.
    /// </summary>
    public static PendingLogin? Take(string? state, string provider, string? binder, DateTime now)
    {
        // The entry is removed before any check runs, so a state value is used up even when a
        // later check fails, and a second call with it returns null.
        if (string.IsNullOrEmpty(state) || !Pending.TryRemove(state, out var pending))
        {
            return null;
        }

        // The login is returned only if it is unexpired, was started for this provider, and the
        // presented binder is non-empty and matches the stored one.
        return pending.Until >= now
            && pending.Provider == provider
            && !string.IsNullOrEmpty(binder)
            && ExternalCrypto.Same(pending.Binder, binder)
                ? pending
                : null;
    }

    public static string Issue(Guid user, string provider, string binder, DateTime now)
    {
        Sweep(now);
        var code = ExternalCrypto.Random(32);
        Codes[code] = new IssuedCode
        {
            User = user,
            Provider = provider,
            Binder = binder,
            Until = now.AddSeconds(CodeSeconds),
        };
        return code;
    }

    public static IssuedCode? Peek(string? code, string? binder, DateTime now)
    {
        return code is { Length: > 0 }
            && binder is { Length: > 0 }
            && Codes.TryGetValue(code, out var issued)
            && issued.Until >= now
            && ExternalCrypto.Same(issued.Binder, binder)
                ? issued
                : null;
    }

    /// <summary>
    /// Of several concurrent callers for the same code, only the one whose TryRemove succeeds gets
    /// true.
    /// </summary>
    public static bool Consume(string code)
    {
        return Codes.TryRemove(code, out _);
    }

    // ------------------------------------------------------------------
    // Versuchsbremse je Schlüssel, in-Speicher und je Prozess.
    // ------------------------------------------------------------------

    public static bool Blocked(string key, DateTime now)
    {
        if (!Fails.TryGetValue(key, out var list))
        {
            return false;
        }

        lock (list)
        {
            // With 8 failures in the last 15 minutes the key is blocked. Once the oldest falls out
            // of the window the count is 7 and the key is free again.
            return list.Count(t => t > now.AddMinutes(-BlockMinutes)) >= MaxFails;
        }
    }

    public static void Fail(string key, DateTime now)
    {
        var list = Fails.GetOrAdd(key, _ => new List<DateTime>());
        lock (list)
        {
            // Trims timestamps older than the window before adding the new one. The key itself
            // stays in Fails until Clear.
            list.RemoveAll(t => t < now.AddMinutes(-BlockMinutes));
            list.Add(now);
        }
    }

    public static void Clear(string key)
    {
        Fails.TryRemove(key, out _);
    }

    public static bool FirstUse(string assertionId, DateTime until)
    {
        // TryAdd returns false for an ID already present, so a repeated assertion is refused until
        // Sweep drops it after until.
        return SeenAssertions.TryAdd(assertionId, until);
    }
}
