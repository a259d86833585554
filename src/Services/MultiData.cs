/*
 * Holds the stored state of the multi-instance module as plain serializable objects. MultiData is
 * the root: it carries the settings, the central directory (users, roles, groups, shadows) and the
 * list of other instances. Each of those is a MultiInstance with its own address, secrets, health
 * and sharing state. Property initializers give every list an empty value and every number its
 * default, so a stored file that lacks a key still loads with usable values. MultiPairCode and
 * MultiAuditEntry are separate shapes for the content of a pairing code and for one audit log
 * line.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Gespeicherter Stand des Multi-Moduls (multi.json).
/// </summary>
public partial class MultiData
{
    /// <summary>Die Betriebsmodi, die die Einstellungen annehmen.</summary>
    public static readonly string[] Modes = ["shared", "master", "mastershare", "slave", "backbone"];

    /// <summary>Die Datei besteht, ist aber nicht lesbar; nie gespeichert.</summary>
    [JsonIgnore]
    public bool Unreadable { get; set; }

    public bool Enabled { get; set; }
    /// <summary>
    /// Starts as "shared", the first of the five values in Modes.
    /// </summary>
    public string Mode { get; set; } = "shared";
    public string InstanceId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string OwnUrl { get; set; } = string.Empty;
    public int SyncPort { get; set; }
    /// <summary>
    /// Lists and dictionaries start empty, not null, so a new object, or one read from a file that
    /// omits the key, can be enumerated and added to at once.
    /// </summary>
    public List<string> TrustedProxies { get; set; } = new();
    public List<string> AdminIps { get; set; } = new();

    // Namensauflösung, Token und Sperren
    public int DnsMinutes { get; set; } = 15;
    /// <summary>
    /// Units differ within this block (minutes, hours, days), so a value must be given in the unit
    /// its name carries; FailLimit is a plain count with a default of 10.
    /// </summary>
    public int DnsStaleHours { get; set; } = 24;
    public int TokenDays { get; set; } = 365;
    public int BlockMinutes { get; set; } = 15;
    public int FailLimit { get; set; } = 10;

    // Grenzwerte der Firewall je Minute
    public int PeerIpPerMinute { get; set; } = 120;
    /// <summary>
    /// All three firewall limits count per minute; HealthSeconds below counts seconds even though
    /// it sits in this block.
    /// </summary>
    public int PeerEndpointPerMinute { get; set; } = 60;
    public int PeerInstancePerMinute { get; set; } = 240;
    public int HealthSeconds { get; set; } = 60;

    // Zentrales Verzeichnis
    /// <summary>Wem diese Instanz folgt; leer: sie ist selbst die Quelle.</summary>
    public string AuthorityId { get; set; } = string.Empty;
    /// <summary>
    /// The default of 72 hours is three days.
    /// </summary>
    public int LeaseHours { get; set; } = 72;
    public bool DirectoryOptOut { get; set; }
    public List<string> DirectoryExclude { get; set; } = new();
    public bool DirectoryExcludeShared { get; set; }
    /// <summary>Fassung des eigenen Verzeichnisses (Quelle).</summary>
    public long DirectoryVersion { get; set; }
    /// <summary>Zuletzt übernommene Fassung der Quelle (Folger).</summary>
    public long SeenDirectoryVersion { get; set; }
    /// <summary>
    /// A null value means that no time has been stored.
    /// </summary>
    public DateTime? LastDirectoryAt { get; set; }
    public int RightsVersion { get; set; }
    public List<MultiCentralUser> Users { get; set; } = new();
    public List<MultiRole> Roles { get; set; } = new();
    public List<MultiGroup> Groups { get; set; } = new();
    public List<MultiShadow> Shadows { get; set; } = new();

    /// <summary>
    /// MultiWishService finds the peer for a linked wish in this list, and skips wishes whose
    /// instance has no entry here.
    /// </summary>
    public List<MultiInstance> Instances { get; set; } = new();

    // Freigaben, Spiegel, Live-TV und Wünsche
    public string StreamKey { get; set; } = string.Empty;
    public string MirrorPath { get; set; } = string.Empty;
    public DateTime? LastCatalogRun { get; set; }
    public List<string> BlockFeatures { get; set; } = new();
    public List<string> BlockItems { get; set; } = new();
    public List<string> WishOrder { get; set; } = new();
    public bool ShowOriginLabels { get; set; } = true;
    /// <summary>
    /// The default comes from the MultiLiveTv.ShareAll constant, so both classes use the same
    /// spelling for that mode.
    /// </summary>
    public string LiveShareMode { get; set; } = MultiLiveTv.ShareAll;
    public List<string> LiveShareChannels { get; set; } = new();
    /// <summary>Lokale Benutzer (N-Form), die eine Instanz gesperrt hat: Benutzer → Instanz.</summary>
    public Dictionary<string, string> PeerLocks { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Eine gekoppelte (oder eingeladene) Instanz.
/// </summary>
public class MultiInstance
{
    /// <summary>
    /// MultiWishService compares this id with a wish's TargetInstance or OriginInstance by plain
    /// string equality, so case matters.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 443, the standard HTTPS port.
    /// </summary>
    public int Port { get; set; } = 443;
    public string BasePath { get; set; } = string.Empty;
    /// <summary>
    /// New entries start enabled; MultiWishService sends to an instance only while Enabled and
    /// Paired are true and Revoked is false.
    /// </summary>
    public bool Enabled { get; set; } = true;

    // Kopplung und Geheimnisse (verschlüsselt)
    public bool Paired { get; set; }
    public bool Revoked { get; set; }
    public string InviteId { get; set; } = string.Empty;
    public DateTime? InviteExpires { get; set; }
    /// <summary>
    /// Secret and PreviousSecret each have their own expiry field; a null DateTime? means no time
    /// is stored.
    /// </summary>
    public string Secret { get; set; } = string.Empty;
    public DateTime? SecretExpires { get; set; }
    public string PreviousSecret { get; set; } = string.Empty;
    public DateTime? PreviousUntil { get; set; }
    public DateTime? RotatedAt { get; set; }

    // Netz
    public bool AllowPrivate { get; set; }
    public bool AllowLoopback { get; set; }
    /// <summary>
    /// Defaults to true, while AllowPrivate and AllowLoopback start false.
    /// </summary>
    public bool TrustDnsIps { get; set; } = true;
    public string ConnectIp { get; set; } = string.Empty;
    public List<MultiIpRule> IpRules { get; set; } = new();
    public List<string> ResolvedIps { get; set; } = new();
    public DateTime? LastDnsOk { get; set; }
    public DateTime? LastDnsChange { get; set; }
    public string DnsError { get; set; } = string.Empty;

    // Zustand
    public string Status { get; set; } = "unknown";
    /// <summary>
    /// With Status and TlsStatus at "unknown", the error strings empty and every time null, a
    /// freshly added instance carries no health data.
    /// </summary>
    public string LastError { get; set; } = string.Empty;
    public DateTime? LastCheck { get; set; }
    public DateTime? LastContact { get; set; }
    public DateTime? OfflineSince { get; set; }
    public bool OutageMailed { get; set; }
    public string TlsStatus { get; set; } = "unknown";
    public DateTime? TlsExpires { get; set; }
    public DateTime? TlsMailedFor { get; set; }
    public string RemoteVersion { get; set; } = string.Empty;
    public string RemoteMode { get; set; } = string.Empty;
    public List<string> Features { get; set; } = new();
    public DateTime? LastDirectoryPush { get; set; }
    public string DirectoryError { get; set; } = string.Empty;

    // Grenzen und Wartung
    public int MaxStreams { get; set; }
    public int MaxMbps { get; set; }
    /// <summary>
    /// Defaults to 10 minutes; MaxStreams and MaxMbps above default to 0.
    /// </summary>
    public int AlertMinutes { get; set; } = 10;
    public DateTime? MaintenanceUntil { get; set; }

    // Freigaben, Live-TV, Wünsche, Abgleich
    public bool Import { get; set; }
    /// <summary>Die Bibliotheken der Instanz, wie sie der Quelle über Peer/Libraries gemeldet werden.</summary>
    public List<MultiLibrary> Libraries { get; set; } = new();
    public List<string> ShareOut { get; set; } = new();
    public List<string> ShareExclude { get; set; } = new();
    public List<string> ShareFeatures { get; set; } = new();
    public bool ShareStats { get; set; }
    public bool ShareLiveTv { get; set; }
    public bool ImportLiveTv { get; set; }
    public string LiveTunerId { get; set; } = string.Empty;
    public string LiveGuideId { get; set; } = string.Empty;
    public List<MultiShareRequest> ShareRequests { get; set; } = new();
    public List<string> WishKinds { get; set; } = new();
    /// <summary>
    /// Keys compare ordinally, so keys that differ only in case or culture stay separate.
    /// </summary>
    public Dictionary<string, string> Sync { get; set; } = new(StringComparer.Ordinal);
    public string Label { get; set; } = string.Empty;
    public bool ShowLabel { get; set; } = true;
    public DateTime? LastHealth { get; set; }
    public int CatalogCount { get; set; }
    public DateTime? LastCatalog { get; set; }
    public string CatalogError { get; set; } = string.Empty;
    public List<string> ImportIgnore { get; set; } = new();
    public int LiveCount { get; set; }
    public int LiveGuideCount { get; set; }
    public string LiveError { get; set; } = string.Empty;
    /// <summary>
    /// Requests start allowed, just as ShowLabel and Enabled start true.
    /// </summary>
    public bool AllowRequests { get; set; } = true;
    public List<string> UserShare { get; set; } = new();
    public bool HideUserList { get; set; }
    public List<MultiUserBlock> UserBlocks { get; set; } = new();
    /// <summary>Was diese Instanz für Konten hier gesperrt hat (über Peer/Blocks empfangen).</summary>
    public List<MultiUserBlock> ReceivedBlocks { get; set; } = new();
}

/// <summary>Eine Bibliothek einer anderen Instanz.</summary>
public class MultiLibrary
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>Lokales Konto, das ein zentraler Benutzer auf dieser Instanz hat.</summary>
public class MultiShadow
{
    public string LocalId { get; set; } = string.Empty;
    public string CentralId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool Allowed { get; set; }
    /// <summary>Ein lokales Konto gleichen Namens bestand schon; es wird nicht übernommen.</summary>
    public bool Conflict { get; set; }
    public List<string> Permissions { get; set; } = new();
    public DateTime? LastSync { get; set; }
    /// <summary>Instanz, auf der dieses Konto seine Wünsche stellt; leer = diese.</summary>
    public string? RequestOn { get; set; }
}

/// <summary>Zusätzlich freigegebene Quelladresse einer Instanz.</summary>
public class MultiIpRule
{
    /// <summary>
    /// A rule created in code gets a new id from MultiStore.NewId; when a rule is deserialized, the
    /// stored id replaces it.
    /// </summary>
    public string Id { get; set; } = MultiStore.NewId();
    public string Value { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// A null value means that no expiry is stored.
    /// </summary>
    public DateTime? Expires { get; set; }
    public DateTime? LastSeen { get; set; }
}

/// <summary>Inhalt eines Kopplungscodes.</summary>
public class MultiPairCode
{
    /// <summary>
    /// Every part of a pairing code defaults to an empty string, so a partly filled code still
    /// serializes without nulls.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Invite { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}

/// <summary>Ein Eintrag im Multi-Protokoll.</summary>
public sealed record MultiAuditEntry(DateTime At, string Type, string Source, string Endpoint, string Result, string Reason);
