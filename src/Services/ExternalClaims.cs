using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Liest Werte aus einer Auskunft mit einem einfachen Pfad heraus und setzt eingebettete Auskünfte zusammen.</summary>
/// <remarks>
/// Bewusst einfach: ein Name wie <b>urn:zitadel:iam:org:project:roles</b> wird zuerst als ganzer Name
/// gesucht; nur wenn es ihn nicht gibt, gelten Punkte als Verschachtelung.
/// </remarks>
public static class ExternalClaims
{
    public static List<string> Values(JsonElement root, string path)
    {
        List<string> into = [];
        if (path.Length == 0 || root.ValueKind != JsonValueKind.Object)
        {
            return into;
        }

        // The whole path as one property name comes first, so names with dots such as URNs are
        // found before dots are treated as nesting.
        if (root.TryGetProperty(path, out JsonElement direct))
        {
            Collect(direct, into);
            return into;
        }

        JsonElement current = root;
        foreach (string part in path.Split('.'))
        {
            // TryGetProperty overwrites current; on failure the loop returns, so a partial path
            // never yields values.
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current))
            {
                return into;
            }
        }

        Collect(current, into);
        return into;
    }

    public static string First(JsonElement root, string path) => Values(root, path).FirstOrDefault() ?? string.Empty;

    private static void Collect(JsonElement e, List<string> into)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.String:
                into.Add(e.GetString() ?? string.Empty);
                break;
            case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                // Numbers and booleans keep their JSON text, so true becomes "true" and 12 becomes
                // "12".
                into.Add(e.GetRawText());
                break;
            case JsonValueKind.Array:
                // Eine Obergrenze: dies ist gemeldete Außeneingabe, und die Gruppenliste liegt als
                // Sitzungswert im Speicher — eine dienstseitig übergroße Liste würde ihn vollschreiben.
                foreach (JsonElement item in e.EnumerateArray().Take(500))
                {
                    if (item.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    {
                        into.Add(item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.GetRawText());
                    }
                    else if (item.ValueKind == JsonValueKind.Object && (item.TryGetProperty("name", out JsonElement n) || item.TryGetProperty("path", out n)) && n.ValueKind == JsonValueKind.String)
                    {
                        into.Add(n.GetString() ?? string.Empty);
                    }
                }
                break;
        }
    }

    /// <summary>Die Auskunft aus dem Zuordnungsdienst unter die aus der Anmeldung legen.</summary>
    /// <remarks>
    /// Die Anmeldeauskunft geht vor. Der Zuordnungsdienst darf nur <b>fehlende</b> Angaben ergänzen,
    /// niemals die aus der Anmeldung beglaubigten überschreiben.
    /// </remarks>
    public static JsonElement Merge(JsonElement first, JsonElement? second)
    {
        if (second is not JsonElement extra || extra.ValueKind != JsonValueKind.Object)
        {
            return first;
        }

        // The extra claims are written first and the sign-in claims second, so each key shared by
        // both ends up with the sign-in value.
        Dictionary<string, JsonElement> merged = new(StringComparer.Ordinal);
        foreach (JsonProperty p in extra.EnumerateObject())
        {
            merged[p.Name] = p.Value;
        }

        foreach (JsonProperty p in first.EnumerateObject())
        {
            merged[p.Name] = p.Value;
        }

        return JsonSerializer.SerializeToElement(merged);
    }

    /// <summary>Die vereinzelten Angaben einer Auskunft zu einer <see cref="ExternalIdentity"/>.</summary>
    /// <remarks>
    /// Gruppen dürfen auch als durch Komma getrennter Text kommen; sie werden hier vereinzelt.
    /// </remarks>
    public static ExternalIdentity Identity(string provider, string subject, JsonElement claims, ExternalMapping m)
    {
        // "a, b,,c" becomes ["a","b","c"]: empty parts are dropped and each part is trimmed.
        List<string> groups = Values(claims, m.GroupsClaim).SelectMany(g => g.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();

        // Die Adresse gilt nur bei true oder "true" als bestätigt; fehlt die Angabe, gilt sie als unbestätigt.
        bool verified = claims.TryGetProperty("email_verified", out JsonElement v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));
        return new ExternalIdentity(provider, subject, First(claims, m.UsernameClaim).Trim(), First(claims, m.EmailClaim).Trim(), groups, verified);
    }
}
