using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Ein Konto, wie es eine Instanz der anderen meldet.</summary>
public class MultiRemoteUser
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Admin { get; set; }
    public bool Disabled { get; set; }
    /// <summary>Maske eines zentralen Kontos.</summary>
    public bool Central { get; set; }
    public string Image { get; set; } = string.Empty;
}

/// <summary>Antwort auf Peer/Users: die Konten und was die Gegenseite an ihnen erlaubt.</summary>
public class MultiRemoteUsers
{
    public List<MultiRemoteUser> Users { get; set; } = new();
    public List<string> Allowed { get; set; } = new();
}

/// <summary>Die Sperren, die eine Instanz für Konten der anderen führt, samt den Bibliotheken, die sie
/// ihr freigibt.</summary>
public class MultiBlockList
{
    public List<MultiUserBlock> Users { get; set; } = new();
    public List<string> Libraries { get; set; } = new();

    public static MultiBlockList Of(MultiInstance inst) => new() { Users = inst.UserBlocks, Libraries = inst.ShareOut };
}

/// <summary>Regeln der Sammelansicht aller Konten und der Sperren zwischen Instanzen.</summary>
public static partial class MultiUserRules
{
    /// <summary>Was eine Instanz der anderen an eigenen Konten erlauben kann.</summary>
    public static readonly string[] Grantable = ["view", "lock", "unlock"];

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex UserId();

    [GeneratedRegex("^[A-Za-z0-9]{1,64}$")]
    private static partial Regex ItemId();

    /// <summary>Art einer Instanz nach ihrem Modus.</summary>
    public static string Kind(string remoteMode) => remoteMode switch
    {
        "master" or "mastershare" => "master",
        "slave" => "slave",
        "backbone" => "backbone",
        _ => "shared",
    };

    /// <summary>Administratoren und Masken zentraler Konten werden nie von außen gesperrt.</summary>
    public static bool Touchable(bool admin, bool central) => !admin && !central;

    /// <summary>Eine Instanz entsperrt nur, was sie selbst gesperrt hat.</summary>
    public static bool MayUnlock(MultiData data, string sender, string userKey) =>
        data.PeerLocks.TryGetValue(userKey, out var owner) && owner == sender;

    /// <summary>Ob die Instanz diese Aktion an Konten hier auslösen darf.</summary>
    public static bool May(MultiInstance? inst, string action) =>
        inst is { Paired: true, Revoked: false } && inst.UserShare.Contains(action, StringComparer.Ordinal);

    public static List<string> Clean(IEnumerable<string>? actions) =>
        (actions ?? []).Where(a => Grantable.Contains(a, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Nur Konto-Kennungen in der 32-stelligen Form, höchstens 2000.</summary>
    public static List<string> CleanBlocks(IEnumerable<string>? ids) =>
        (ids ?? []).Where(i => i != null && UserId().IsMatch(i)).Distinct(StringComparer.Ordinal).Take(2000).ToList();

    public static List<string> CleanLibraries(IEnumerable<string>? ids) =>
        (ids ?? []).Where(i => i != null && i.Length is > 0 and <= 64).Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();

    public static List<MultiBlockedTitle> CleanTitles(IEnumerable<MultiBlockedTitle>? titles) =>
        (titles ?? []).Where(t => t != null && ItemId().IsMatch(t.Id ?? string.Empty)).DistinctBy(t => t.Id)
            .Select(t => new MultiBlockedTitle { Id = t.Id, Title = (t.Title ?? string.Empty).Trim() is var x && x.Length > 200 ? x[..200] : x, Year = t.Year })
            .Take(2000).ToList();

    public static List<MultiBlockedChannel> CleanChannels(IEnumerable<MultiBlockedChannel>? channels) =>
        (channels ?? []).Where(c => c != null && ItemId().IsMatch(c.Id ?? string.Empty)).DistinctBy(c => c.Id)
            .Select(c => new MultiBlockedChannel { Id = c.Id, Name = (c.Name ?? string.Empty).Trim() is var x && x.Length > 120 ? x[..120] : x })
            .Take(2000).ToList();

    /// <summary>Übernimmt die Sperren, die eine Instanz für Konten hier schickt; Bibliotheken, die sie
    /// nicht freigibt, fallen heraus.</summary>
    public static void ApplyBlocks(IApplicationPaths paths, string instanceId, List<MultiUserBlock>? users, List<string>? libraries)
    {
        var shared = CleanLibraries(libraries);
        var blocks = (users ?? []).Where(u => u != null && UserId().IsMatch(u.Id ?? string.Empty)).DistinctBy(u => u.Id).Take(2000)
            .Select(u => new MultiUserBlock
            {
                Id = u.Id,
                Name = u.Name ?? string.Empty,
                At = u.At,
                Libraries = CleanLibraries(u.Libraries).Where(l => shared.Contains(l, StringComparer.OrdinalIgnoreCase)).ToList(),
                Titles = CleanTitles(u.Titles),
                Channels = CleanChannels(u.Channels),
                LiveAll = u.LiveAll,
            }).ToList();
        MultiStore.Update(paths, d =>
        {
            var inst = d.Instances.Find(i => i.Id == instanceId);
            if (inst != null)
            {
                inst.ReceivedBlocks = blocks;
            }

            return 0;
        });
    }

    private static MultiUserBlock? BlockOf(MultiData data, string instance, string user) =>
        data.Instances.Find(i => i.Id == instance)?.ReceivedBlocks.Find(b => b.Id == user);

    /// <summary>Ob irgendeine Instanz das Konto sperrt.</summary>
    public static bool AnyBlock(MultiData data, string user) =>
        data.Instances.Exists(i => i.ReceivedBlocks.Exists(b => b.Id == user));

    /// <summary>Gesperrt ist ein gespiegelter Titel, wenn jede Quelle ihn dem Konto sperrt: über seine
    /// Bibliothek oder den Titel selbst.</summary>
    public static bool Blocked(MultiData data, IReadOnlyCollection<MultiMirrorSource> sources, string user, string entryKey) =>
        sources.Count > 0 && sources.All(s => BlockOf(data, s.Instance, user) is { } b
            && (b.Libraries.Contains(s.Library, StringComparer.OrdinalIgnoreCase) || b.Titles.Exists(t => t.Id == s.ItemId)));

    /// <summary>Ob die Quelle dem Konto ihren Sender sperrt.</summary>
    public static bool LiveBlocked(MultiData data, string instance, string channel, string user) =>
        BlockOf(data, instance, user) is { } b && (b.LiveAll || b.Channels.Exists(c => c.Id == channel));
}
