using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Entscheidet, welchem Konto eine fremde Anmeldung entspricht — oder ob sie scheitert.</summary>
/// <remarks>
/// Kein Dienst-Aufruf und kein Schreiben: reine Logik. Eine fremde Anmeldung wird nur dann mit einem
/// vorhandenen Konto über Name oder E-Mail-Adresse verknüpft, wenn das ausdrücklich eingestellt ist.
/// Wer noch kein Konto hat, scheitert, solange die Anlage nicht ausdrücklich eingeschaltet ist.
/// </remarks>
public static partial class ExternalMapper
{
    /// <summary>Obergrenze für die Länge eines Benutzernamens.</summary>
    public const int MaxNameLength = 64;

    /// <summary>
    /// Anything outside word characters, space, hyphen, apostrophe, dot, underscore, at sign and
    /// plus is removed, so "Jo/hn!" becomes "John".
    /// </summary>
    [GeneratedRegex(@"[^\w \-'._@+]")]
    private static partial Regex NameJunk();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex Spaces();

    /// <summary>Macht aus einem fremden Namen einen zulässigen Jellyfin-Benutzernamen.</summary>
    /// <remarks>
    /// Der Name wird zuerst mit <see cref="string.Normalize(System.Text.NormalizationForm)"/> normalisiert,
    /// dann von unzulässigen Zeichen befreit, mehrfacher Leerraum zusammengefasst und auf
    /// <see cref="MaxNameLength"/> Zeichen gekürzt.
    /// </remarks>
    public static string SafeName(string name)
    {
        // Composing to form C before filtering keeps a letter and its combining accent together;
        // the two regex passes run junk removal first, so spaces left behind by removed characters
        // are then collapsed.
        string cleaned = Spaces().Replace(NameJunk().Replace((name ?? string.Empty).Normalize(System.Text.NormalizationForm.FormC), string.Empty), " ").Trim();
        // Cutting at 64 can leave a trailing space, hence the second Trim; the result may then be
        // shorter than 64.
        return cleaned.Length <= MaxNameLength ? cleaned : cleaned[..MaxNameLength].Trim();
    }

    /// <summary>Ob eine vom Dienst gemeldete Gruppe der erwarteten entspricht.</summary>
    /// <remarks>
    /// Nur Gleichheit, nicht <c>Contains</c>: "Mitarbeiter" träfe sonst "Vormitarbeiter".
    /// Groß/Klein und führende oder folgende Schrägstriche zählen nicht.
    /// Erkennt auch die Form aus einem LDAP-Server, etwa "cn=Admins,ou=Groups,dc=example,dc=org",
    /// deren erster Bestandteil dann mit dem erwarteten Namen verglichen wird.
    /// </remarks>
    public static bool GroupMatches(string wanted, string actual)
    {
        wanted = wanted.Trim();
        actual = actual.Trim();
        if (wanted.Length == 0 || actual.Length == 0)
        {
            return false;
        }

        // The second comparison ignores leading and trailing slashes, so a configured "Admins"
        // matches a reported "/Admins".
        if (string.Equals(wanted, actual, StringComparison.OrdinalIgnoreCase) || string.Equals(wanted.Trim('/'), actual.Trim('/'), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // "cn=Admins,ou=X" → "Admins". Nur diese eine Form — die Gleichheit bleibt maßgeblich.
        if (actual.StartsWith("cn=", StringComparison.OrdinalIgnoreCase))
        {
            int cut = actual.IndexOf(',', StringComparison.Ordinal);
            // Without a comma the whole rest after "cn=" is the name; "cn=Admins,ou=Groups" yields
            // "Admins".
            string name = cut < 0 ? actual[3..] : actual.Substring(3, cut - 3);
            return string.Equals(wanted, name.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary><see cref="GroupMatches(string,string)"/>, auf eine ganze Gruppenliste angewandt.</summary>
    public static bool InGroup(System.Collections.Generic.IEnumerable<string> groups, string wanted) =>
        groups.Any(g => GroupMatches(wanted, g));

    /// <summary>Entscheidung ab einer fertigen Identität: verknüpfen, anlegen oder mit Begründung abweisen.</summary>
    public static MappingDecision Decide(ExternalIdentity id, ExternalMapping m, System.Collections.Generic.IReadOnlyList<ExternalLink> links, System.Collections.Generic.IReadOnlyList<LocalAccount> accounts)
    {
        if (id.Subject.Length == 0)
        {
            return MappingDecision.Refuse("Der Dienst hat keine eindeutige Kennung geliefert.");
        }

        // An empty admin group grants nobody admin, because InGroup would otherwise be asked about
        // an empty name that never matches anyway.
        bool admin = m.AdminGroup.Trim().Length > 0 && InGroup(id.Groups, m.AdminGroup);

        // Admins pass even when the allowed list leaves their groups out; an empty allowed list
        // lets everyone through.
        if (m.AllowedGroups.Count > 0 && !admin && !m.AllowedGroups.Any(g => InGroup(id.Groups, g)))
        {
            return MappingDecision.Refuse("Dein Konto ist für diesen Server nicht freigegeben.");
        }

        // Null means leave the admin flag as it is. Group members are always raised; only accounts
        // this plugin created are lowered, so a linked account keeps admin rights granted by hand.
        bool? Elevate(bool created) => m.AdminGroup.Trim().Length == 0 ? (bool?)null : (admin ? true : created ? false : null);

        // 1) Bereits verknüpft — die Kennung zählt, nicht der veränderliche Name.
        ExternalLink? reKnown = links.FirstOrDefault(l => l.Provider == id.Provider && l.Subject.Length > 0 && string.Equals(l.Subject, id.Subject, StringComparison.Ordinal));
        // A link whose account no longer exists falls through to the next steps instead of
        // refusing.
        LocalAccount? linked = ByUser(reKnown?.UserId, accounts);
        if (reKnown is not null && linked is not null)
        {
            return linked.Disabled ? MappingDecision.Refuse("Dieses Konto ist gesperrt.") : new MappingDecision("link", linked.Id, linked.Name, Elevate(reKnown.Created), string.Empty, reKnown);
        }

        string name = id.Username.Trim();

        // 2) Frühere Namensverknüpfung desselben Dienstes.
        ExternalLink? reName = name.Length == 0 ? null : links.FirstOrDefault(l => l.Provider == id.Provider && l.Subject.Length == 0 && string.Equals(l.ExternalName, name, StringComparison.OrdinalIgnoreCase));
        LocalAccount? linkedByName = ByUser(reName?.UserId, accounts);
        if (reName is not null && linkedByName is not null)
        {
            return linkedByName.Disabled ? MappingDecision.Refuse("Dieses Konto ist gesperrt.") : new MappingDecision("link", linkedByName.Id, linkedByName.Name, Elevate(reName.Created), string.Empty, reName);
        }

        // 3) Ein vorhandenes Konto verknüpfen — nur, wenn ausdrücklich dafür eingestellt.
        LocalAccount? existing = null;
        if (m.LinkBy == "name" && name.Length > 0)
        {
            // The raw name is tried first, then its cleaned form, so an account created earlier
            // from this name is still found.
            existing = accounts.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                     ?? accounts.FirstOrDefault(a => string.Equals(a.Name, SafeName(name), StringComparison.OrdinalIgnoreCase));
        }

        // Die E-Mail-Adresse zählt nur, wenn der Dienst sie bestätigt hat und nicht mehrere Konten sie tragen.
        else if (m.LinkBy == "email" && id.Email.Length > 0)
        {
            // An unverified address refuses outright rather than falling through to account
            // creation.
            if (!id.EmailVerified)
            {
                return MappingDecision.Refuse("Der Dienst hat die E-Mail-Adresse nicht bestätigt.");
            }

            List<LocalAccount> sameMail = accounts.Where(a => a.Email.Length > 0 && string.Equals(a.Email, id.Email, StringComparison.OrdinalIgnoreCase)).ToList();
            if (sameMail.Count > 1)
            {
                return MappingDecision.Refuse("Mehrere Konten nutzen diese E-Mail-Adresse. Ein Administrator muss die Verknüpfung festlegen.");
            }

            existing = sameMail.FirstOrDefault();
        }

        if (existing is not null)
        {
            // Only subject links from the same service whose account still exists block the link;
            // name links do not.
            if (links.Any(l => l.Provider == id.Provider && l.Subject.Length > 0 && l.UserId == existing.Id.ToString("N") && ByUser(l.UserId, accounts) is not null))
            {
                return MappingDecision.Refuse("Dieses Konto ist schon mit einer anderen Person verknüpft.");
            }

            // This check runs before the disabled check, so a disabled admin account gets the
            // admin message.
            if (existing.Admin && !m.AllowAdminLink)
            {
                return MappingDecision.Refuse("Administrator-Konten werden aus Sicherheitsgründen nicht automatisch verknüpft. Ein Administrator kann die Verknüpfung festlegen.");
            }

            if (existing.Disabled)
            {
                return MappingDecision.Refuse("Dieses Konto ist gesperrt.");
            }

            // Elevate(false) never lowers an account linked this way; it only raises it when the
            // person is in the admin group.
            return new MappingDecision("link", existing.Id, existing.Name, Elevate(false), string.Empty, null);
        }

        // 4) Anlegen — nur, wenn es ausdrücklich so gewollt ist.
        if (!m.AutoCreate)
        {
            return MappingDecision.Refuse("Für dich gibt es auf diesem Server noch kein Konto. Wende dich an den Administrator.");
        }

        string fresh = SafeName(name);
        if (fresh.Length == 0)
        {
            return MappingDecision.Refuse("Der Dienst hat keinen brauchbaren Benutzernamen geliefert.");
        }

        if (accounts.Any(a => string.Equals(a.Name, fresh, StringComparison.OrdinalIgnoreCase)))
        {
            return MappingDecision.Refuse("Der Benutzername „" + fresh + "“ ist auf diesem Server schon vergeben.");
        }

        // Guid.Empty marks that the account does not exist yet.
        return new MappingDecision("create", System.Guid.Empty, fresh, Elevate(true), string.Empty, null);
    }

    /// <summary>Ob jemand außer dem genannten noch als Administrator bestehen bleibt — eine Gegenprüfung vor dem Absinken.</summary>
    public static bool MayDemote(System.Collections.Generic.IReadOnlyList<LocalAccount> accounts, System.Guid user) =>
        accounts.Count(a => a.Admin && !a.Disabled && a.Id != user) > 0;

    /// <summary>
    /// Unparseable or null ids yield null, just like an id with no matching account.
    /// </summary>
    private static LocalAccount? ByUser(string? userId, System.Collections.Generic.IReadOnlyList<LocalAccount> accounts) =>
        userId is not null && System.Guid.TryParse(userId, out System.Guid guid) ? accounts.FirstOrDefault(a => a.Id.Equals(guid)) : null;
}
