using System;
using System.Collections.Generic;
using System.Linq;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Regeln für Benutzer verbundener Instanzen. Dieser Teil: die Sperren, die eine Instanz für Benutzer
/// hier auf ihre Inhalte gesetzt hat (MultiInstance.ReceivedBlocks), wie MultiGuard sie bei der Wiedergabe prüft.
/// </summary>
public static partial class MultiUserRules
{
    private static MultiUserBlock? BlockOf(MultiData data, string instance, string subject) =>
        data.Instances.Find(i => i.Id == instance && i.Paired && !i.Revoked)?.ReceivedBlocks.Find(b => b.Id == subject);

    /// <summary>Ob für den Benutzer überhaupt eine Sperre besteht.</summary>
    public static bool AnyBlock(MultiData data, string subject) =>
        data.Instances.Exists(i => i.Paired && !i.Revoked && i.ReceivedBlocks.Exists(b => b.Id == subject));

    /// <summary>
    /// Ein gespiegelter Titel ist gesperrt, wenn jede seiner Quellen ihn dem Benutzer sperrt: über die
    /// Bibliothek oder den Titel selbst. Without sources nothing is blocked.
    /// </summary>
    public static bool Blocked(MultiData data, List<MultiMirrorSource> sources, string subject, string key) =>
        sources.Count > 0 && sources.All(s => BlockOf(data, s.Instance, subject) is { } b
            && (b.Libraries.Contains(s.Library, StringComparer.OrdinalIgnoreCase)
                || b.Titles.Exists(t => t.Id == s.ItemId || t.Id == key)));

    /// <summary>Ein übernommener Sender ist gesperrt, wenn seine Quelle alle oder genau diesen Sender sperrt.</summary>
    public static bool LiveBlocked(MultiData data, string instance, string channel, string subject) =>
        BlockOf(data, instance, subject) is { } b && (b.LiveAll || b.Channels.Exists(c => c.Id == channel));
}
