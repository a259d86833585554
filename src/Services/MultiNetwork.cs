/*
 * Provides the network rules for linked instances: per-key request limits and failure-based IP
 * blocking, CIDR matching, address classification, URL and hostname checks, DNS answer handling,
 * source checks and detection of media-stream paths. MultiLimiter keeps all of its counters in
 * memory behind one lock. Classify sorts an address into a class by checking fixed CIDR tables,
 * and Allowed maps that class to a yes or no. ApplyDns stores a checked DNS answer on an instance.
 * UsableIps and SourceAllowed later read that stored answer and ignore it once it is older than
 * staleHours.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// All three dictionaries are guarded by the single lock on _blocks, so every method runs one at a
/// time.
/// </summary>
public sealed class MultiLimiter
{
    /// <summary>
    /// Fixed one-minute windows per key: each entry holds the window start and the number of calls
    /// counted in it.
    /// </summary>
    private readonly Dictionary<string, (DateTime Start, int Count)> _windows = new();
    private readonly Dictionary<string, (DateTime Start, int Count)> _fails = new();
    private readonly Dictionary<string, DateTime> _blocks = new();
    private static readonly TimeSpan FailWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Caps the window and failure tables; when a table reaches this size, stale entries are purged
    /// first.
    /// </summary>
    private const int MaxEntries = 50_000;

    public static MultiLimiter Shared { get; } = new();

    /// <summary>
    /// Expired blocks are removed lazily here. A block whose end equals now already counts as
    /// expired.
    /// </summary>
    public bool IsBlocked(string ip, DateTime now)
    {
        lock (_blocks)
        {
            if (!_blocks.TryGetValue(ip, out var until)) return false;
            if (until > now) return true;
            _blocks.Remove(ip);
            return false;
        }
    }

    public bool Allow(string key, int perMinute, DateTime now)
    {
        lock (_blocks)
        {
            if (_windows.Count >= MaxEntries)
            {
                // Abgelaufene Fenster entfernen, dann nur noch feste Obergrenze.
                foreach (var stale in _windows.Where(p => now - p.Value.Start > TimeSpan.FromMinutes(1))
                    .Select(p => p.Key).ToList())
                    _windows.Remove(stale);
                // If the table is still full after the purge, every key is refused, including keys
                // that already have a window.
                if (_windows.Count >= MaxEntries) return false;
            }
            // A new or expired window restarts at count 1 and is always allowed. With perMinute 3,
            // calls 2 to 4 compare the stored counts 1, 2 and 3 against 3, so the fourth call is
            // refused. The count keeps rising after refusals.
            if (!_windows.TryGetValue(key, out var window) || now - window.Start >= TimeSpan.FromMinutes(1))
            {
                _windows[key] = (now, 1);
                return true;
            }
            _windows[key] = (window.Start, window.Count + 1);
            return window.Count < perMinute;
        }
    }

    public bool Failure(string ip, DateTime now, int limit, int blockMinutes)
    {
        lock (_blocks)
        {
            if (_fails.Count >= MaxEntries)
                foreach (var stale in _fails.Where(p => now - p.Value.Start > FailWindow).Select(p => p.Key).ToList())
                    _fails.Remove(stale);
            // The ten-minute window runs from the first failure and does not slide. With limit 5,
            // the fifth failure inside it triggers the block; with a limit of 1 or less, the first
            // failure does.
            var current = _fails.TryGetValue(ip, out var w) && now - w.Start < FailWindow ? (w.Start, w.Count + 1) : (now, 1);
            _fails[ip] = current;
            if (current.Item2 < limit) return false;
            _blocks[ip] = now.AddMinutes(blockMinutes);
            // Clearing the counter makes failures after the block start again from one.
            _fails.Remove(ip);
            return true;
        }
    }

    /// <summary>
    /// Returns a snapshot of blocks still active; expired entries are only filtered out here, not
    /// removed.
    /// </summary>
    public List<(string Ip, DateTime Until)> Blocks(DateTime now)
    {
        lock (_blocks)
        {
            return _blocks.Where(b => b.Value > now).Select(b => (b.Key, b.Value)).ToList();
        }
    }

    /// <summary>
    /// Returns true if any block entry existed, even an expired one.
    /// </summary>
    public bool Unblock(string ip)
    {
        lock (_blocks)
        {
            _fails.Remove(ip);
            return _blocks.Remove(ip);
        }
    }
}

/// <summary>
/// Plain carrier for the fields of an incoming peer request; it does no checking itself.
/// </summary>
public sealed class MultiPeerRequest
{
    public IPAddress Ip { get; init; } = null!;
    public bool IpReliable { get; init; }
    public string Sender { get; init; } = null!;
    public string Method { get; init; } = "";
    public string Target { get; init; } = null!;
    public string Path { get; init; } = "";
    public string Query { get; init; } = "";
    public string Time { get; init; } = null!;
    public string Nonce { get; init; } = null!;
    public string BodyHash { get; init; } = "";
    public string Signature { get; init; } = null!;
}

/// <summary>Entscheidung mit HTTP-Status.</summary>
public sealed record MultiDecision(
    bool Allowed,
    int Status,
    string Reason,
    string? InstanceId = null,
    MultiIpRule? Rule = null);

/// <summary>CIDR-Netz für IPv4 und IPv6 (Bit-Maske statt /x je Verwendung neu auswerten).</summary>
public sealed class MultiIpNet
{
    /// <summary>
    /// Stored as parsed, without clearing host bits; Contains masks both sides, so host bits in the
    /// network address do not matter.
    /// </summary>
    private readonly byte[] _bytes;
    private readonly int _prefix;
    private MultiIpNet(byte[] bytes, int prefix) { _bytes = bytes; _prefix = prefix; }

    /// <summary>IPv4-abgebildete IPv6-Adressen wirken für Sperren/DNS wie normale IPv4-Adressen.</summary>
    public static IPAddress Plain(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    public static MultiIpNet? Parse(string text)
    {
        var trimmed = (text ?? "").Trim();
        var slash = trimmed.IndexOf('/', StringComparison.Ordinal);
        var hasPrefix = slash >= 0;
        var addressText = hasPrefix ? trimmed[..slash] : trimmed;
        // Scope-/Zonen-IDs (fe80::1%eth0) und abgekürzte IPv4-Formen (192.168.1) werden abgewiesen.
        if (trimmed.Contains('%', StringComparison.Ordinal)
            || !IPAddress.TryParse(addressText, out var address)) return null;
        // This check is needed because IPAddress.TryParse also accepts short forms such as "10.1"
        // and would expand them.
        if (address.AddressFamily == AddressFamily.InterNetwork
            && !Regex.IsMatch(addressText, @"\A\d{1,3}(\.\d{1,3}){3}\z"))
            return null;
        var bytes = Plain(address).GetAddressBytes();
        int total = bytes.Length * 8, prefix = total;
        // NumberStyles.None rejects signs, spaces and a prefix of 0.
        if (hasPrefix && (!int.TryParse(trimmed[(slash + 1)..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out prefix) || prefix < 1 || prefix > total))
            return null;
        return new MultiIpNet(bytes, prefix);
    }

    public bool Contains(IPAddress address)
    {
        var other = Plain(address).GetAddressBytes();
        if (other.Length != _bytes.Length) return false;
        int remaining = _prefix;
        for (int i = 0; i < other.Length && remaining > 0; i++, remaining -= 8)
        {
            int mask = remaining >= 8 ? 255 : (byte)(255 << (8 - remaining));
            if ((other[i] & mask) != (_bytes[i] & mask)) return false;
        }
        return true;
    }
}

/// <summary>Reine Netz-Logik.</summary>
public static partial class MultiNetwork
{
    // Metadatendienste als Einzelhosts, Schutzbereiche als CIDR.
    private static readonly MultiIpNet[] Metadata = Nets("169.254.169.254", "100.100.100.200",
        "168.63.129.16", "192.0.0.192", "fd00:ec2::254");
    private static readonly MultiIpNet[] Loopback = Nets("127.0.0.0/8", "::1");
    private static readonly MultiIpNet[] LinkLocal = Nets("169.254.0.0/16", "fe80::/10");
    private static readonly MultiIpNet[] Private = Nets("10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
        "100.64.0.0/10", "fc00::/7");
    private static readonly MultiIpNet[] Special = Nets("0.0.0.0/8", "192.0.0.0/24", "192.0.2.0/24",
        "192.88.99.0/24", "198.18.0.0/15", "198.51.100.0/24", "203.0.113.0/24", "224.0.0.0/4",
        "240.0.0.0/4", "::/128", "64:ff9b::/96", "100::/64", "2001::/32", "2001:db8::/32",
        "2002::/16", "ff00::/8");

    /// <summary>
    /// Every literal must parse, because a null entry would only surface when Classify walks the
    /// array.
    /// </summary>
    private static MultiIpNet[] Nets(params string[] list) =>
        list.Select(n => MultiIpNet.Parse(n)!).ToArray();

    public static MultiNetClass Classify(IPAddress address)
    {
        var ip = MultiIpNet.Plain(address);
        if (Metadata.Any(n => n.Contains(ip))) return MultiNetClass.Metadata;
        if (Loopback.Any(n => n.Contains(ip))) return MultiNetClass.Loopback;
        if (LinkLocal.Any(n => n.Contains(ip))) return MultiNetClass.LinkLocal;
        if (Private.Any(n => n.Contains(ip))) return MultiNetClass.Private;
        if (Special.Any(n => n.Contains(ip))) return MultiNetClass.Special;
        return MultiNetClass.Public;
    }

    /// <summary>
    /// Metadata, link-local and special addresses are refused whatever the flags say.
    /// </summary>
    public static bool Allowed(IPAddress ip, bool allowPrivate, bool allowLoopback) =>
        Classify(ip) switch
        {
            MultiNetClass.Public => true,
            MultiNetClass.Private => allowPrivate,
            MultiNetClass.Loopback => allowLoopback,
            _ => false
        };

    /// <summary>
    /// Rejects IP literals (with or without brackets) and names whose last label is only digits,
    /// such as "host.123". The regex limits labels to 63 characters with no hyphen at either end
    /// and refuses a trailing dot.
    /// </summary>
    public static bool ValidDomain(string host)
    {
        if (string.IsNullOrEmpty(host) || host.Length > 253) return false;
        if (IPAddress.TryParse(host.Trim(['[', ']']), out _)) return false;
        if (!Hostname().IsMatch(host)) return false;
        var labels = host.Split('.');
        return !labels[^1].All(char.IsDigit);
    }

    [GeneratedRegex(@"\A(?=.{1,253}\z)[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*\z", RegexOptions.IgnoreCase)]
    private static partial Regex Hostname();

    /// <summary>Zerlegt "https://host[:port][/pfad]".</summary>
    public static (string Domain, int Port, string BasePath)? ParseUrl(string text)
    {
        if (!Uri.TryCreate((text ?? "").Trim(), UriKind.Absolute, out var uri)) return null;
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || !ValidDomain(uri.IdnHost)) return null;
        var path = uri.AbsolutePath.TrimEnd('/');
        if (!BasePathRegex().IsMatch(path)) return null;
        return (uri.IdnHost.ToLowerInvariant(), uri.Port, path);
    }

    [GeneratedRegex(@"\A(?:/[A-Za-z0-9._~-]+)*\z")]
    private static partial Regex BasePathRegex();

    public static (IPAddress Ip, bool Reliable) ClientIp(IPAddress remote, string? forwarded, IEnumerable<string> trustedProxies)
    {
        // Proxy entries that fail to parse are dropped without notice.
        var trusted = trustedProxies.Select(MultiIpNet.Parse).OfType<MultiIpNet>().ToList();
        var result = ClientIpResolver.Resolve(remote, forwarded, null, null, trusted);
        return (result.Ip, result.Reliable);
    }

    public static (List<string> Ips, string Error) ValidateDns(IEnumerable<IPAddress> answer, bool allowPrivate, bool allowLoopback)
    {
        // Mapped addresses are unwrapped before Distinct, so v4 and mapped forms collapse into one
        // entry.
        var list = answer.Select(MultiIpNet.Plain).Distinct().ToList();
        if (list.Count == 0) return ([], "Die Domain hat keine Adresse.");
        // One disallowed address rejects the whole answer.
        var bad = list.FirstOrDefault(ip => !Allowed(ip, allowPrivate, allowLoopback));
        if (bad != null) return ([], $"Die Domain zeigt auf eine nicht freigegebene Adresse ({bad}, {Classify(bad)}).");
        // Ordinal sorting makes the stored list independent of answer order, so ApplyDns can
        // compare lists with SequenceEqual.
        return (list.Select(ip => ip.ToString()).OrderBy(s => s, StringComparer.Ordinal).ToList(), string.Empty);
    }

    /// <summary>Ergebnis der DNS-Auflösung übernehmen; markiert Adressenänderungen.</summary>
    public static bool ApplyDns(MultiInstance inst, IReadOnlyCollection<IPAddress>? answer, string? lookupError, DateTime now)
    {
        List<string> ips;
        string error;
        if (answer != null)
        {
            (ips, error) = ValidateDns(answer, inst.AllowPrivate, inst.AllowLoopback);
        }
        else
        {
            ips = new List<string>();
            error = lookupError ?? "Die Domain konnte nicht aufgelöst werden.";
        }
        // On error, the previous ResolvedIps and LastDnsOk are kept, so DnsIps goes on using them
        // until they turn stale.
        if (error.Length > 0)
        {
            inst.DnsError = error;
            return false;
        }
        // The first successful resolution, with the stored list empty, does not count as a change.
        var changed = inst.ResolvedIps.Count > 0 && !inst.ResolvedIps.SequenceEqual(ips);
        inst.ResolvedIps = ips;
        inst.LastDnsOk = now;
        inst.DnsError = string.Empty;
        if (changed) inst.LastDnsChange = now;
        return changed;
    }

    /// <summary>Gültige Adressen einer Instanz: IP-Pin, sonst frische DNS-Antwort.</summary>
    public static List<IPAddress> UsableIps(MultiInstance inst, DateTime now, int staleHours)
        => inst.ConnectIp.Length > 0 ? FixedIp(inst) : DnsIps(inst, now, staleHours);

    /// <summary>
    /// The pin is checked against the flags again on every call. An invalid or disallowed pin
    /// yields an empty list, and UsableIps does not fall back to DNS.
    /// </summary>
    private static List<IPAddress> FixedIp(MultiInstance inst) =>
        IPAddress.TryParse(inst.ConnectIp, out var fixedIp) && Allowed(fixedIp, inst.AllowPrivate, inst.AllowLoopback)
            ? new List<IPAddress> { fixedIp }
            : new List<IPAddress>();

    /// <summary>Fehlermeldung für einen IP-Pin, sonst null.</summary>
    public static string? ConnectIpProblem(string ip, bool allowPrivate, bool allowLoopback)
    {
        if (!IPAddress.TryParse(ip, out var parsed)) return "Das ist keine gültige IP-Adresse.";
        if (!Allowed(parsed, allowPrivate, allowLoopback))
            return "Diese IP ist nicht erlaubt. Für Adressen im eigenen Netz schalte „Private Adressen erlauben“ ein, für 127.0.0.1 „Loopback erlauben“.";
        return null;
    }

    public static bool ValidPort(int port) => port is >= 1 and <= 65535;

    public static string WithPort(string url, int port) =>
        ValidPort(port) ? new UriBuilder(url) { Port = port }.Uri.ToString().TrimEnd('/') : url;

    private static List<IPAddress> DnsIps(MultiInstance inst, DateTime now, int staleHours)
    {
        // With staleHours 24, a last success at 10:00 one day makes the list empty from 10:00:01
        // the next day on.
        if (inst.LastDnsOk == null || inst.LastDnsOk.Value.AddHours(staleHours) < now)
            return new List<IPAddress>();
        return inst.ResolvedIps.Select(s => IPAddress.TryParse(s, out var ip) ? ip : null).OfType<IPAddress>()
            .Where(ip => Allowed(ip, inst.AllowPrivate, inst.AllowLoopback)).ToList();
    }

    /// <summary>Quelle erlaubt? true bei Treffer in Regeln oder bei vertrauten DNS-Adressen.
    /// Die getroffene Regel wird zurückgegeben.</summary>
    public static bool SourceAllowed(MultiInstance inst, IPAddress ip, DateTime now, int staleHours, out MultiIpRule? rule)
    {
        // Rule values are parsed again on each call; unparsable, disabled or expired rules
        // (Expires equal to now included) never match. The first matching rule wins.
        rule = inst.IpRules.FirstOrDefault(r => r.Enabled && (r.Expires == null || r.Expires > now)
                                                && MultiIpNet.Parse(r.Value)?.Contains(ip) == true);
        var plain = MultiIpNet.Plain(ip);
        // A match through the trusted DNS addresses or the pin returns true with rule left null.
        // An empty ConnectIp fails to parse, so it adds nothing.
        return rule != null
               || (inst.TrustDnsIps && DnsIps(inst, now, staleHours).Concat(FixedIp(inst)).Any(a => a.Equals(plain)));
    }
}

/// <summary>Erkennung typischer Stream-Abrufe.</summary>
public static partial class MultiBackbone
{
    /// <summary>
    /// The match is anchored only at the start, so any path beginning with a listed endpoint
    /// counts. One leading segment other than BetterJellyfin may come first: "/jf/Videos/1/stream"
    /// matches, but "/Videos/1/Subtitles/x" and "/BetterJellyfin/Audio/x" do not.
    /// </summary>
    public static bool Blocked(string path) => Playback().IsMatch(path);

    [GeneratedRegex(@"^(?:/(?!BetterJellyfin(?:/|$))[^/]+)?/(?:Videos/[^/]+/(?!Subtitles)|Audio/|Items/[^/]+/(?:PlaybackInfo|Download|File)|LiveTv/(?:LiveStreamFiles|LiveRecordings|Channels/[^/]+/stream)|LiveStreams/|Sessions/Playing|PlayingItems|Users/[^/]+/PlayingItems|UserPlayedItems|MediaSegments)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Playback();
}
