using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Ein Eintrag aus dem Verzeichnis: sein Distinguished Name und seine Attribute.
/// Die Suche legt Attribut-Namen ohne Rücksicht auf Groß- und Kleinschreibung ab, denn „mail“
/// und „Mail“ bezeichnen in LDAP dasselbe Attribut.</summary>
/// <param name="Dn">Distinguished Name des Eintrags.</param>
/// <param name="Attributes">Attribute des Eintrags; je Name eine oder mehrere Werte.</param>
public sealed record LdapEntry(
    string Dn,
    Dictionary<string, List<string>> Attributes)
{
    /// <summary>Liefert die Werte eines Attributs. Fehlt es, kommt eine leere Liste.</summary>
    /// <param name="name">Attributname, zum Beispiel „mail“.</param>
    public List<string> Get(string name)
        => Attributes.TryGetValue(name, out var values) ? values : [];
}

/// <summary>Ein LDAP-Fehler; trägt den vom Server gemeldeten Code, damit erkennbar ist,
/// ob ein falsches Passwort oder etwas anderes schiefging.</summary>
public sealed class LdapException : Exception
{
    /// <summary>LDAP-Resultcode, zum Beispiel 49 = Passwort falsch.</summary>
    public int Code { get; }

    /// <summary>
    /// The other constructors leave Code at 0, so catches that test for 49 never match them.
    /// </summary>
    public LdapException(int code, string message) : base(message) => Code = code;
    public LdapException()
    {
    }
    public LdapException(string message) : base(message)
    {
    }
    public LdapException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>Eine Verbindung, über die LDAP-Operationen laufen — Anmelden, Suchen.
/// Sie ist keine Dauerverbindung: der Anbieter öffnet je Anmeldung eine, sucht, prüft das
/// Passwort und lässt sie wieder fallen.</summary>
public sealed class LdapConnection : IAsyncDisposable
{
    public const int InvalidCredentials = 49;

    // BER-Kennungen und LDAP-Werte, die diese Verbindung braucht.
    private const byte TagBoolean = 0x01;
    private const byte TagInteger = 0x02;
    private const byte TagOctetString = 0x04;
    private const byte TagEnumerated = 0x0A;
    private const byte TagSequence = 0x30;
    private const byte TagContext0 = 0x80;
    private const byte BindRequest = 0x60;
    private const byte BindResponse = 0x61;
    private const byte UnbindRequest = 0x42;
    private const byte SearchRequest = 0x63;
    private const byte SearchResultEntry = 0x64;
    private const byte SearchResultDone = 0x65;
    private const byte ExtendedRequest = 0x77;
    private const byte ExtendedResponse = 0x78;
    private const string StartTlsOid = "1.3.6.1.4.1.1466.20037";
    private const int ScopeWholeSubtree = 2;
    private const int DerefNever = 0;
    private const int SizeLimitExceeded = 4;

    private readonly TcpClient _tcp;
    private Stream _stream;
    private int _id;

    private LdapConnection(TcpClient tcp, Stream stream)
    {
        _tcp = tcp;
        _stream = stream;
    }

    /// <summary>Verbindung aufbauen: TCP, wo gefordert TLS. Bei „ldaps“ redet die Verbindung von
    /// Anfang an verschlüsselt; bei „starttls“ startet sie auf dem offenen Weg und schaltet dann um.</summary>
    /// <param name="s">Servername, Port und Sicherheitsart.</param>
    /// <param name="token">Abbruchsignal für den Verbindungsaufbau.</param>
    public static async Task<LdapConnection> OpenAsync(LdapSettings s, CancellationToken token)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(s.Host.Trim(), s.Port, token).ConfigureAwait(false);
            var stream = tcp.GetStream();
            var conn = new LdapConnection(tcp, stream);

            // Any other security value leaves the connection in plain TCP.
            if (s.Security == "ldaps")
                conn._stream = await TlsAsync(stream, s, token).ConfigureAwait(false);
            else if (s.Security == "starttls")
            {
                // StartTLS ist selbst eine LDAP-Operation: Anfrage, Antwort, erst dann schaltet die
                // Verbindung auf Verschlüsselung um.
                Check(
                    (await conn.SendAsync(
                            LdapBer.Seq(
                                ExtendedRequest,
                                LdapBer.Str(TagContext0, StartTlsOid)),
                            ExtendedResponse,
                            token)
                        .ConfigureAwait(false))
                    .Single(), "StartTLS");
                // The handshake wraps the raw TCP stream, not conn._stream, and starts only after
                // the StartTLS reply is accepted. Reordering these would mix cleartext LDAP bytes
                // into the TLS negotiation.
                conn._stream = await TlsAsync(stream, s, token).ConfigureAwait(false);
            }

            return conn;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>TLS aufsetzen. Zertifikatsfehler werden abgewiesen, außer die Prüfung ist in den
    /// Einstellungen abgeschaltet.</summary>
    /// <param name="inner">Die bestehende TCP-Verbindung.</param>
    /// <param name="s">Einstellungen mit Rechnername, für die Prüfung des Rechnernamens.</param>
    private static async Task<Stream> TlsAsync(
        Stream inner,
        LdapSettings s,
        CancellationToken token)
    {
        var ssl = new SslStream(
            inner,
            leaveInnerStreamOpen: false,
            userCertificateValidationCallback: (_, _, _, errors)
                => s.SkipCertificateCheck || errors == SslPolicyErrors.None);

        await ssl.AuthenticateAsClientAsync(
            new SslClientAuthenticationOptions
            {
                TargetHost = s.Host.Trim(),
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            },
            token).ConfigureAwait(false);
        return ssl;
    }

    /// <summary>Nachricht auf Fehlercode prüfen; bei Fehler werfen.</summary>
    /// <param name="op">Anwendungsnachricht des Servers.</param>
    /// <param name="what">Name der Operation für die Meldung.</param>
    private static void Check((byte Tag, byte[] Content) op, string what)
    {
        List<(byte Tag, byte[] Content)> children = LdapBer.Children(op.Content);
        // A reply with no result code is treated as code -1 and therefore always throws.
        var code = children.Count > 0 ? (int)LdapBer.ToInt(children[0].Content) : -1;
        if (code != 0)
        {
            // An LDAP result is (resultCode, matchedDN, diagnosticMessage), so the server's text
            // is the third child when it is present.
            var diag = children.Count > 2 ? Encoding.UTF8.GetString(children[2].Content) : string.Empty;
            throw new LdapException(code, $"{what} fehlgeschlagen (Code {code}{(diag.Length > 0 ? ": " + diag : string.Empty)})");
        }
    }

    /// <summary>Nachricht senden und die Antworten bis zur endgültigen einsammeln. Antworten mit
    /// anderer Nachrichtennummer werden übersprungen; nach höchstens tausend Antworten ist Schluss.</summary>
    /// <param name="op">Anwendungsnachricht für den Server.</param>
    /// <param name="done">Endgültige Antwort, hinter der es keine weiteren gibt.</param>
    private async Task<List<(byte Tag, byte[] Content)>> SendAsync(
        byte[] op,
        byte done,
        CancellationToken token)
    {
        // Each request gets a fresh message number, so replies are matched to their request only.
        // DisposeAsync draws its unbind number from the same counter.
        var id = ++_id;
        var message = LdapBer.Seq(TagSequence, LdapBer.Int(TagInteger, id), op);
        await _stream.WriteAsync(message, token).ConfigureAwait(false);
        await _stream.FlushAsync(token).ConfigureAwait(false);

        var replies = new List<(byte Tag, byte[] Content)>();
        // Skipped replies count toward the thousand as well, so a server that never sends the
        // final reply cannot keep this loop running.
        for (var guard = 0; guard < 1000; guard++)
        {
            var framed = await LdapBer.ReadMessageAsync(_stream, token).ConfigureAwait(false);
            // This strips the outer LDAPMessage sequence; the children are then the message number
            // and the protocol operation, e.g. (2, BindResponse).
            var payload = LdapBer.Read(framed, 0).Item2;
            List<(byte Tag, byte[] Content)> children = LdapBer.Children(payload);
            // Unsolicited notices use message number 0, so they never match a request and are
            // skipped here.
            if (children.Count < 2 || LdapBer.ToInt(children[0].Content) != id)
                continue; // Antwort auf eine andere Nachricht.
            replies.Add(children[1]);
            if (children[1].Tag == done)
                return replies;
        }
        throw new LdapException("LDAP: zu viele Antworten");
    }

    /// <summary>Mit Name und Passwort ausweisen (einfacher Bind, Version 3).</summary>
    /// <param name="dn">Distinguished Name des Kontos; leer für eine anonyme Bindung.</param>
    /// <param name="password">Passwort des Kontos.</param>
    public async Task BindAsync(string dn, string password, CancellationToken token)
    {
        // Ein Name ohne Passwort wäre eine nicht authentifizierte Bindung, die manche Server als
        // Erfolg melden.
        if (dn.Length > 0 && password.Length == 0)
            throw new LdapException(
                LdapConnection.InvalidCredentials,
                "Leeres Passwort");

        var replies = await SendAsync(
            LdapBer.Seq(
                BindRequest,
                LdapBer.Int(TagInteger, 3),
                LdapBer.Str(TagOctetString, dn),
                // Einfache Anmeldung („simple“) mit dem Passwort im Klartext.
                LdapBer.Str(TagContext0, password)),
            BindResponse,
            token).ConfigureAwait(false);

        Check(replies[^1], "Anmeldung am LDAP-Server");
    }

    /// <summary>Suche im ganzen Teilbaum ausführen und die gefundenen Einträge einsammeln —
    /// höchstens <paramref name="limit" />. Nur die angefragten Attribute kommen mit.</summary>
    /// <param name="searchBase">Einstiegspunkt der Suche.</param>
    /// <param name="filter">BER-kodierter Suchfilter.</param>
    /// <param name="attributes">Abzufragende Attribute.</param>
    /// <param name="limit">Höchstzahl an Treffern.</param>
    /// <param name="token">Abbruchsignal für die Suche.</param>
    public async Task<List<LdapEntry>> SearchAsync(
        string searchBase,
        byte[] filter,
        IEnumerable<string> attributes,
        int limit,
        CancellationToken token)
    {
        // Empty claim names are dropped, and repeats are dropped ignoring case. If every name is
        // empty, the list is empty, which in LDAP asks for all user attributes.
        var wanted = attributes.Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(a => LdapBer.Str(TagOctetString, a)).ToArray();

        var op = LdapBer.Seq(
            SearchRequest,
            LdapBer.Str(TagOctetString, searchBase),
            LdapBer.Int(TagEnumerated, ScopeWholeSubtree),
            LdapBer.Int(TagEnumerated, DerefNever),
            LdapBer.Int(TagInteger, limit),
            LdapBer.Int(TagInteger, 10), // Zeitlimit in Sekunden.
            LdapBer.Tlv(TagBoolean, [0]),
            filter,
            LdapBer.Seq(TagSequence, wanted));

        var replies = await SendAsync(op, SearchResultDone, token).ConfigureAwait(false);
        var done = replies[^1];
        // Size limit exceeded is accepted, not thrown, because the search asks for at most two
        // hits. With three matches the server sends two entries plus code 4, and the caller still
        // sees "not unique".
        var code = (int)LdapBer.ToInt(LdapBer.Children(done.Content)[0].Item2);
        if (code != 0 && code != SizeLimitExceeded)
            Check(done, "Suche");

        var entries = new List<LdapEntry>();
        foreach (var reply in replies.Where(r => r.Tag == SearchResultEntry))
        {
            List<(byte Tag, byte[] Content)> parts = LdapBer.Children(reply.Content);
            var attrs = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (parts.Count > 1)
                foreach ((byte Tag, byte[] Content) attr in LdapBer.Children(parts[1].Content))
                {
                    List<(byte Tag, byte[] Content)> pair = LdapBer.Children(attr.Content);
                    if (pair.Count >= 2)
                        attrs[Encoding.UTF8.GetString(pair[0].Content)] =
                            [.. LdapBer.Children(pair[1].Content).Select(v => Encoding.UTF8.GetString(v.Item2))];
                }

            // The first part of a search entry is its DN; the second part, when present, is the
            // attribute list.
            entries.Add(new LdapEntry(Encoding.UTF8.GetString(parts[0].Content), attrs));
        }

        return entries;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Unbind senden, mit kurzer Frist: ein Server, der hängt, darf die Anmeldung nicht
            // aufhalten.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            byte[] unbind = LdapBer.Seq(
                TagSequence,
                LdapBer.Int(TagInteger, ++_id),
                [UnbindRequest, 0]);
            await _stream.WriteAsync(unbind, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // Die Verbindung ist ohnehin schon weg.
        }

        // The SSL stream was created with leaveInnerStreamOpen false, so disposing it also closes
        // the network stream underneath.
        await _stream.DisposeAsync().ConfigureAwait(false);
        _tcp.Dispose();
    }
}

/// <summary>Anmeldung aus dem Login-Fenster heraus.</summary>
public static class LdapLogin
{
    /// <summary>Benutzer anhand von Benutzername und Passwort prüfen: Dienstkonto anmelden,
    /// Benutzernamen suchen (<see cref="LdapSettings.UserFilter" />, vorher escapet), mit dem
    /// gefundenen Eintrag und dem eingegebenen Passwort neu binden — so prüft LDAP ein Passwort.
    /// Stimmt es, ist das Ergebnis eine <see cref="ExternalIdentity" />; sonst nur eine Meldung zum
    /// Anzeigen.</summary>
    /// <param name="s">LDAP-Einstellungen.</param>
    /// <param name="bindPassword">Passwort des Dienstkontos.</param>
    /// <param name="username">Eingegebener Benutzername.</param>
    /// <param name="password">Eingegebenes Passwort.</param>
    /// <param name="token">Abbruchsignal.</param>
    public static async Task<(ExternalIdentity? Identity, string Error)> CheckAsync(
        LdapSettings s,
        string bindPassword,
        string username,
        string password,
        CancellationToken token)
    {
        username = username.Trim();

        // Leere oder übergroße Eingaben gar nicht erst an den Server schicken.
        if (username.Length is 0 or > 256 || password.Length is 0 or > 1024)
            return (null, "Benutzername oder Passwort stimmt nicht.");

        // Der Benutzername in den Filter geht immer escaped — anders liegt dort ein fremder Ausdruck.
        if (LdapFilter.TryEncode(s.UserFilter.Replace(
                "{username}", LdapFilter.Escape(username), StringComparison.Ordinal), out var filter) is { } filterError)
            return (null, "Der LDAP-Filter ist ungültig: " + filterError);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(20)); // Ein Server, der nichts antwortet, hängt die Anmeldung nicht auf.

        // Await using means every return below still sends an unbind and closes the socket.
        await using var conn = await LdapConnection.OpenAsync(s, cts.Token).ConfigureAwait(false);

        // With no service DN the search runs on an anonymous connection.
        if (s.BindDn.Length > 0)
            await conn.BindAsync(s.BindDn, bindPassword, cts.Token).ConfigureAwait(false);

        var candidates = await conn.SearchAsync(
            s.SearchBase.Trim(), filter, [s.UsernameClaim, s.EmailClaim, s.GroupsClaim], 2, cts.Token).ConfigureAwait(false);

        // Zwei Treffer heißt: der Name ist nicht eindeutig — wer will sagen, heißt „Maier“, welches
        // Konto gemeint war? Darum lieber abweisen als raten.
        if (candidates.Count != 1)
            return (null, candidates.Count == 0
                ? "Benutzername oder Passwort stimmt nicht."
                : "Der Benutzername ist im Verzeichnis nicht eindeutig.");

        var match = candidates[0];

        // Jetzt mit dem Passwort des Nutzers neu binden. Falsches Passwort = LDAP-Fehler 49:
        // das soll wie ein normales „stimmt nicht“ aussehen und nicht als Serverfehler.
        try
        {
            // The bind reuses the same connection, so from here on it acts as the user. It is
            // disposed right afterwards and never used for another search.
            await conn.BindAsync(match.Dn, password, cts.Token).ConfigureAwait(false);
        }
        catch (LdapException ex) when (ex.Code == LdapConnection.InvalidCredentials)
        {
            return (null, "Benutzername oder Passwort stimmt nicht.");
        }

        // Benutzername und Adresse kommen aus dem Verzeichnis, nicht aus der Eingabe — maßgeblich ist,
        // was LDAP kennt. Ist das Attribut leer, bleibt eben der Name, den der Benutzer eingegeben hat.
        var displayName = match.Get(s.UsernameClaim).FirstOrDefault() ?? username;
        var email = s.EmailClaim.Length > 0 ? match.Get(s.EmailClaim).FirstOrDefault() ?? string.Empty : string.Empty;
        // With no group attribute configured, the result is an empty list rather than a lookup.
        var groups = s.GroupsClaim.Length > 0 ? match.Get(s.GroupsClaim) : [];

        return (new ExternalIdentity(
            "ldap",
            match.Dn.ToLowerInvariant(), // DNs unterscheiden in LDAP nicht nach Groß-/Kleinschreibung.
            displayName,
            email,
            groups,
            true), string.Empty);
    }

    /// <summary>Testverbindung: baut die Verbindung auf, meldet das Dienstkonto an und sucht, wenn
    /// angegeben, einen Benutzer, ohne dessen Passwort zu prüfen. Liefert eine menschenlesbare
    /// Meldung zum Ergebnis.</summary>
    /// <param name="s">LDAP-Einstellungen.</param>
    /// <param name="bindPassword">Passwort des Dienstkontos.</param>
    /// <param name="probeUser">Benutzername für den Trockenlauf; leer beendet nach dem Bind.</param>
    /// <param name="token">Abbruchsignal.</param>
    public static async Task<string> TestAsync(
        LdapSettings s,
        string bindPassword,
        string probeUser,
        CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        cts.CancelAfter(TimeSpan.FromSeconds(20));

        await using var conn = await LdapConnection.OpenAsync(s, cts.Token).ConfigureAwait(false);

        if (s.BindDn.Length > 0)
            await conn.BindAsync(s.BindDn, bindPassword, cts.Token).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(probeUser))
            return "Verbindung und Anmeldung des Dienstkontos klappen.";

        // TryEncode returns an error text, or null on success; filter is only read when the error is
        // null.
        var filterError = LdapFilter.TryEncode(
            s.UserFilter.Replace("{username}", LdapFilter.Escape(probeUser.Trim()), StringComparison.Ordinal),
            out var filter);
        if (filterError is not null)
            return "Der Filter ist ungültig: " + filterError;

        var found = await conn.SearchAsync(
            s.SearchBase.Trim(), filter!, [s.UsernameClaim, s.EmailClaim, s.GroupsClaim], 2, cts.Token).ConfigureAwait(false);

        return found.Count switch
        {
            0 => "Verbindung klappt, aber „" + probeUser.Trim() + "“ wurde nicht gefunden.",
            1 => "Gefunden: " + found[0].Dn + " (" + found[0].Get(s.GroupsClaim).Count + " Gruppen).",
            _ => "Der Name ist nicht eindeutig: mehrere Einträge passen.",
        };
    }
}
