using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.BetterJellyfin.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Der CSS-Baukasten als Regelwerk.
///
/// Zwei Wege je Regel:
/// – Liste: Ziel aus der Adressenliste + fertige Werte (Auswahl/kuratierte Liste).
/// – Code: eigene Deklarationen – je Zeile wird eine feste Form geprüft.
/// </summary>
public static partial class AppearanceStyleRules
{
    /// <summary>Höchstzahl der Regeln.</summary>
    public const int MaxRules = 200;

    /// <summary>Höchstlänge des freien CSS je Regel.</summary>
    public const int MaxCss = 2000;

    /// <summary>
    /// Only these family names pass the "font" check, compared case-sensitively; a name containing
    /// a space is wrapped in double quotes on output.
    /// </summary>
    private static readonly string[] Fonts =
    {
        "inherit", "system-ui", "sans-serif", "serif", "monospace", "Arial", "Helvetica",
        "Verdana", "Georgia", "Times New Roman", "Trebuchet MS", "Segoe UI", "Roboto",
        "Roboto Condensed", "Arial Narrow", "Courier New",
    };

    /// <summary>
    /// The keys are what a rule stores and the values are what gets written, so a stored shadow is
    /// never raw CSS.
    /// </summary>
    private static readonly Dictionary<string, string> Shadows = new(StringComparer.Ordinal)
    {
        ["none"] = "none",
        ["soft"] = "0 4px 14px rgba(0,0,0,.35)",
        ["strong"] = "0 12px 32px rgba(0,0,0,.6)",
        ["glow"] = "0 0 18px var(--bj-accent, #9b5de5)",
    };

    /// <summary>
    /// Zieladressen: Schlüssel, Anzeigename, CSS-Adresse.
    /// </summary>
    public static readonly (string Key, string Label, string Selector)[] Targets =
    {
        ("page", "Seite: Hintergrund", "body"),
        ("header", "Kopfleiste", ".skinHeader, header.MuiAppBar-root"),
        ("nav", "Navigation: Punkte", ".bjNavLink"),
        ("navActive", "Navigation: aktiver Punkt", ".bjNavLink.is-active"),
        ("drawer", "Seitenmenü", ".MuiDrawer-paper, .mainDrawer"),
        ("sectionTitle", "Überschriften der Reihen", ".sectionTitle, .bjSectionTitle"),
        ("card", "Karten: Bild", ".card .cardScalable"),
        ("cardTitle", "Karten: Titel", ".cardText-first"),
        ("cardSub", "Karten: Untertitel", ".cardText-secondary"),
        ("progress", "Fortschrittsbalken", ".itemProgressBarForeground, .bjDH-progress span"),
        ("badge", "Zähler und Gesehen-Haken", ".countIndicator, .playedIndicator, .bjCount"),
        ("detailTitle", "Detailseite: Titel", ".bjDH-title, .itemName"),
        ("detailText", "Detailseite: Beschreibung", ".bjDH-overview, .overview"),
        ("detailShade", "Detailseite: Abdunkelung", ".bjDH-shade"),
        ("detailPoster", "Detailseite: Plakat", ".bjDH-poster"),
        ("buttonPrimary", "Knöpfe: Hauptknopf", ".button-submit, .bjDH-btn.is-primary"),
        ("button", "Knöpfe: andere", ".bjDH-btn:not(.is-primary), .emby-button.raised:not(.button-submit)"),
        ("input", "Eingabefelder", ".emby-input, .emby-select, .emby-textarea"),
        ("menu", "Menüs und Dialoge", ".MuiMenu-paper, .MuiPopover-paper, .actionSheet, .dialog"),
        ("loginBox", "Anmeldung: Karte", "#loginPage .padded-left.padded-right.padded-bottom-page"),
        ("loginTitle", "Anmeldung: Überschrift", "#loginPage h1"),
        ("osd", "Player: Bedienleiste", ".videoOsdBottom"),
        ("footer", "Fußzeile Rechtliches", ".bjLegalFoot"),
    };

    /// <summary>
    /// Eigenschaften: Schlüssel, Anzeigename, Prüfart. Die Werte kommen NIE als rohes
    /// CSS – jede Prüfart ist ein enger, serverseitig genormter Ausdruck.
    /// </summary>
    public static readonly (string Key, string Label, string Kind)[] Props =
    {
        ("color", "Schriftfarbe", "color"),
        ("background", "Hintergrund", "background"),
        ("font-size", "Schriftgröße", "length"),
        ("font-weight", "Schriftstärke", "weight"),
        ("font-family", "Schriftart", "font"),
        ("font-style", "Kursiv", "choice:normal,italic"),
        ("text-transform", "Groß-/Kleinschreibung", "choice:none,uppercase,lowercase,capitalize"),
        ("letter-spacing", "Zeichenabstand", "length"),
        ("line-height", "Zeilenhöhe", "number"),
        ("text-align", "Ausrichtung", "choice:left,center,right"),
        ("text-shadow", "Textschatten", "shadow"),
        ("border-radius", "Eckenradius", "length"),
        ("border", "Rahmen", "border"),
        ("box-shadow", "Schatten", "shadow"),
        ("padding", "Innenabstand", "lengths"),
        ("margin", "Außenabstand", "lengths"),
        ("opacity", "Deckkraft", "number"),
        ("backdrop-filter", "Unschärfe dahinter", "blur"),
        ("display", "Sichtbarkeit", "choice:none"),
    };

    /// <summary>
    /// Colour form: hex of 3 to 8 digits, an rgb/rgba/hsl/hsla call with digits, dots, commas,
    /// percent, spaces and slashes only, transparent, currentColor, or a custom property starting
    /// with --bj.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(#[0-9a-fA-F]{3,8}|(rgb|rgba|hsl|hsla)\([0-9.,%\s/]+\)|transparent|currentColor|var\(--bj[a-z0-9-]*\))$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex ColorRe();

    /// <summary>
    /// The inner text of a gradient is limited to 3 to 180 characters from a narrow set, so it
    /// cannot contain a quote, semicolon or colon.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(linear|radial)-gradient\([#0-9a-zA-Z(),.%\s-]{3,180}\)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex GradientRe();

    /// <summary>
    /// Up to four integer digits, up to three decimals and an optional unit; "12", "-1.5rem" and
    /// "50%" pass, but "12.5555px" does not.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^-?\d{1,4}(\.\d{1,3})?(px|em|rem|%|vh|vw)?$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex LengthRe();

    /// <summary>
    /// Width of one or two digits in px, a fixed style and a colour, in exactly that order with
    /// single spaces, or the single word none.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^(none|\d{1,2}px (solid|dashed|dotted|double) (#[0-9a-fA-F]{3,8}|(rgb|rgba|hsl|hsla)\([0-9.,%\s/]+\)|transparent|var\(--bj[a-z0-9-]*\)))$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex BorderRe();

    /// <summary>
    /// One free declaration: a lower-case property name of 2 to 41 characters, optionally with a
    /// leading dash, then a colon, then 1 to 300 characters with no further colon or semicolon.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^-?[a-z][a-z-]{1,40}\s*:\s*[^;:]{1,300}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex DeclarationRe();

    /// <summary>Die abgelegte Form holen – kaputt wird nicht geworfen, sondern leer genommen.</summary>
    public static List<StyleRule> Parse(string? json)
    {
        // A missing or blank setting counts as no rules.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<StyleRule>();
        }

        try
        {
            var rules = JsonSerializer.Deserialize<List<StyleRule>>(json) ?? new List<StyleRule>();
            // Null entries are dropped before the cap, so up to MaxRules real rules survive.
            return rules.Where(r => r is not null).Take(MaxRules).ToList();
        }
        catch (JsonException)
        {
            // Broken JSON yields an empty list, so a bad setting removes the styling instead of
            // failing the page.
            return new List<StyleRule>();
        }
    }

    /// <summary>
    /// Einen Wert nach seiner Prüfart prüfen: passt er, kommt der genormte Wert zurück,
    /// sonst <c>null</c>.
    /// </summary>
    public static string? Value(string kind, string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        // An empty value after trimming is always rejected.
        if (value.Length is 0 or > MaxRules)
        {
            return null;
        }

        if (kind.StartsWith("choice:", StringComparison.Ordinal))
        {
            // With "choice:a,b", only the exact listed words are accepted, compared
            // case-sensitively.
            var allowed = kind["choice:".Length..].Split(',');
            return allowed.Contains(value, StringComparer.Ordinal) ? value : null;
        }

        return kind switch
        {
            "color" => ColorRe().IsMatch(value) ? value : null,
            "background" => ColorRe().IsMatch(value) || GradientRe().IsMatch(value) ? value : null,
            "length" => LengthRe().IsMatch(value) ? value : null,
            "lengths" => value.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: >= 1 and <= 4 } parts
                         && parts.All(p => LengthRe().IsMatch(p))
                ? string.Join(' ', parts)
                : null,
            "number" => double.TryParse(value, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var n) && n is >= 0 and <= 10
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null,
            "weight" => value is "normal" or "bold" or "100" or "200" or "300" or "400" or "500" or "600" or "700" or "800" or "900"
                ? value
                : null,
            "font" => Fonts.Contains(value, StringComparer.Ordinal)
                ? value.Contains(' ', StringComparison.Ordinal) ? "\"" + value + "\"" : value
                : null,
            "shadow" => Shadows.TryGetValue(value, out var sh) ? sh : null,
            "blur" => int.TryParse(value, System.Globalization.NumberStyles.Integer,
                                   System.Globalization.CultureInfo.InvariantCulture, out var px) && px is >= 0 and <= 60
                ? "blur(" + px.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px)"
                : null,
            "border" => BorderRe().IsMatch(value) ? value : null,
            _ => null,
        };
    }

    /// <summary>
    /// Den Code-Weg versiegeln: je Zeile eine Deklaration, die Form ist genormt,
    /// und fremde Zeichen fliegen sauber raus. Dies hält auch Zeilenumbrüche und
    /// Klammern draußen. Geliefert wird die geglättete Liste.
    /// </summary>
    public static string CleanDeclarations(string? css)
    {
        // Carriage returns are removed first, so the length cap counts only the characters that
        // remain.
        var text = (css ?? string.Empty).Replace("\r", string.Empty);
        if (text.Length > MaxCss)
        {
            text = text[..MaxCss];
        }

        // Zeichenebene zuerst, damit keine Klammer, kein @ und kein \ je durchkommt.
        if (text.IndexOfAny(new[] { '{', '}', '<', '>', '@', '\\' }) >= 0)
        {
            return string.Empty;
        }

        // The lower-case copy is used only for the substring checks, so any mix of letters in a
        // banned word is caught.
        var low = text.ToLowerInvariant();

        // Any of these fragments empties the whole block rather than only the line it appears in.
        var pulling = new[] { "url(", "expression", "image-set", "/*", "javascript:" };
        if (pulling.Any(low.Contains))
        {
            return string.Empty;
        }

        // Declarations that fail the pattern are dropped on their own while the rest are kept;
        // each is re-terminated with a single semicolon.
        var rows = text.Split(';')
            .Select(d => d.Trim())
            .Where(d => DeclarationRe().IsMatch(d))
            .Select(d => d + ";");
        return string.Join(" ", rows);
    }

    /// <summary>
    /// Das Stilblatt aller Regeln: Baustein-Zeilen und freies CSS, beides für die
    /// jeweilige Zieladresse.
    /// </summary>
    public static string Css(PluginConfiguration config)
    {
        // Parse already caps the list at MaxRules.
        var rules = Parse(config.StyleRules);
        if (rules.Count == 0)
        {
            return string.Empty;
        }

        // Welche Regeln gelten – nach der gewählten Fassung.
        var active = string.IsNullOrEmpty(config.ActiveAppearance) ? "normal" : config.ActiveAppearance;

        // The header comment line is written even if every rule is skipped later, as long as at
        // least one rule exists.
        var buffer = new StringBuilder("/* CSS-Baukasten (Better-Jellyfin) */\n");

        // Zwei Durchgänge: erst Regeln ohne Fassung, dann die aktive Fassung obendrauf –
        // so gewinnt sie.
        foreach (var rule in rules.Where(r => !r.Off && string.IsNullOrEmpty(r.Pr))
                     .Concat(rules.Where(r => !r.Off && r.Pr == active)))
        {
            // Rules are matched to a target by key; an unknown key skips only that rule.
            var target = Targets.FirstOrDefault(t => t.Key == rule.T);
            if (target.Key is null)
            {
                continue; // kein bekannter Platz (verwaist nach alter Einstellung)
            }

            var decl = new StringBuilder();

            // Bausteine zuerst, damit die Freiform das letzte Wort hat.
            foreach (var row in rule.P ?? new Dictionary<string, string>())
            {
                // Property keys outside Props are ignored, so a stored key can never become a
                // property name on its own.
                var prop = Props.FirstOrDefault(p => p.Key == row.Key);
                if (prop.Key is null)
                {
                    continue;
                }

                // Each value is checked against the kind of its own property, never against the
                // kind a rule chooses.
                var v = Value(prop.Kind, row.Value);
                if (v is null)
                {
                    continue; // kein Eintrag – keine halbe Norm in der Datei
                }

                // !important lets the rule override the interface's own styles for the same
                // element.
                decl.Append(' ').Append(row.Key).Append(": ").Append(v).Append(" !important;");

                // Die Unschärfe braucht ihre alte Webkit-Form nebenher, sonst scheitert
                // das Weichzeichnen in Browsern, die den neuen Namen noch nicht können.
                if (row.Key == "backdrop-filter")
                {
                    decl.Append(" -webkit-backdrop-filter: ").Append(v).Append(" !important;");
                }
            }

            var raw = CleanDeclarations(rule.Css);
            if (raw.Length > 0)
            {
                // The free declarations come after the building-block lines, so for the same
                // property the later line wins.
                decl.Append(' ').Append(raw);
            }

            if (decl.Length == 0)
            {
                continue; // nichts Brauchbares – keine leere Regel
            }

            // Jede Adresse der Liste bekommt ein „html " vorangestellt.
            var selector = string.Join(", ", target.Selector.Split(',').Select(s => "html " + s.Trim()));
            // The html prefix raises specificity; for example "body" becomes "html body", and a
            // list such as ".a, .b" becomes "html .a, html .b".
            buffer.Append(selector).Append(" {").Append(decl).Append(" }\n");
        }

        return buffer.ToString();
    }
}
