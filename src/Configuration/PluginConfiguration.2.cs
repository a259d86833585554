/*
 * Holds the plugin's settings, each with its starting value set in a property initializer. This
 * covers the master switch, login and UI toggles, theme colours and images, intro, hover preview,
 * the cinema trailer, sound and ad options, layout choices, and custom CSS and JS. ThemePresets
 * keeps a separate table of named colour schemes. Each scheme's values line up by position with
 * the names of the colour properties here. Applying a preset means pairing Keys[i] with Values[i].
 */
using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.BetterJellyfin.Configuration;

/// <summary>
/// Settings object built on Jellyfin's BasePluginConfiguration. The initializers are what a new
/// instance holds before any stored values replace them.
/// </summary>
public class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>
    /// Default HTML for the login disclaimer: a collapsible details block with CRLF line breaks and
    /// HTML-escaped ampersands. As a const, its text is compiled into every place that reads it.
    /// DisclaimerHtml starts from it.
    /// </summary>
    public const string DefaultDisclaimer = "<details class=\"disclaimerPopup\">\r\n<summary>Haftungsausschluss &amp; Nutzungsbedingungen</summary>\r\n<div class=\"disclaimerBox\">\r\n<h3>Haftungsausschluss &amp; Nutzungsbedingungen</h3>\r\n<p>Dieser Jellyfin-Server ist ein privates, nicht-kommerzielles Angebot. Der Zugang ist nur für persönlich eingeladene Personen gestattet. Unbefugte Zugriffsversuche sind untersagt.</p>\r\n<p>Alle bereitgestellten Inhalte stammen aus dem privaten Bestand des Betreibers und sind ausschließlich zur privaten Nutzung im persönlichen Umfeld bestimmt. Eine Weitergabe von Zugangsdaten, das Herunterladen zur Weiterverbreitung sowie die öffentliche Vorführung sind nicht erlaubt.</p>\r\n<p>Der Betreiber übernimmt keine Gewähr für die ständige Verfügbarkeit, Vollständigkeit oder Fehlerfreiheit des Dienstes. Eine Haftung für Schäden, die aus der Nutzung oder Nichtverfügbarkeit entstehen, ist ausgeschlossen, soweit gesetzlich zulässig.</p>\r\n<p>Zugriffe können zur Sicherstellung des Betriebs protokolliert werden. Der Betreiber behält sich vor, Zugänge jederzeit ohne Angabe von Gründen zu sperren.</p>\r\n<p><strong>Mit der Anmeldung bestätigst du, diese Bedingungen gelesen und akzeptiert zu haben.</strong></p>\r\n</div>\r\n</details>";

    // Master switch.
    public bool Enabled { get; set; } = true;

    public bool ShowLogoutButton { get; set; } = true;

    public bool NativeDesign { get; set; }
    public bool ForceBrandingOverride { get; set; }
    public bool TvOriginalHome { get; set; }
    public bool AdminsControlOtherUsers { get; set; }
    public bool HoverDelayMigrated { get; set; }
    public bool CinemaYouTubeDownload { get; set; }

    public bool LoginShowLogo { get; set; } = true;
    public bool LoginShowServerName { get; set; } = true;
    public bool LoginShowQuickConnect { get; set; } = true;
    public bool LoginShowDisclaimer { get; set; } = true;
    public bool ProtectRemoteControl { get; set; } = true;
    public bool EnableAccountSwitch { get; set; } = true;
    public bool EnableUserSettings { get; set; } = true;
    public bool EnableSeekPreview { get; set; } = true;
    public string MediaMode { get; set; } = "Combined"; // Combined | Shows
    public bool MergeMovieVersions { get; set; } = true;

    // Theme colors.
    public string AccentColor { get; set; } = "#9b5de5";
    public string AccentLightColor { get; set; } = "#b07ff0";
    public string ButtonColor { get; set; } = "#7c3aed";
    public string BgTopColor { get; set; } = "#1d2635";
    public string BgBottomColor { get; set; } = "#111827";
    public string BackgroundStyle { get; set; } = "Gradient"; // Gradient | Solid | Image
    public string HeaderColor { get; set; } = "#1e2836";
    public int HeaderOpacity { get; set; } = 80;
    public string DrawerColor { get; set; } = "#1e2836";
    public string SurfaceColor { get; set; } = "#384252";
    public string BorderColor { get; set; } = "#47505c";
    public string TextColor { get; set; } = "#d1d5db";
    public string DimTextColor { get; set; } = "#9ca3af";
    public int CornerRadius { get; set; } = 100; // percent: 0 = square, 100 = fully round
    public int BlurStrength { get; set; } = 100;  // percent
    public int AreaBgDim { get; set; } = 75;      // percent
    public bool UseDefaultLogo { get; set; } = true;
    /// <summary>
    /// LogoUrl and LogoData both start empty, so a fresh configuration has neither a linked nor an
    /// uploaded logo.
    /// </summary>
    public string LogoUrl { get; set; } = string.Empty;
    public string LogoData { get; set; } = string.Empty; // base64 data URL (uploaded logo)
    public string BackgroundImageUrl { get; set; } = string.Empty;
    public string BackgroundImageData { get; set; } = string.Empty; // base64 data URL (uploaded background)
    public string BackgroundScope { get; set; } = "Login"; // Login | Browse | Both
    /// <summary>
    /// The Movies, Series and Music backgrounds each come as a URL and Data pair that starts empty,
    /// like the general background pair above.
    /// </summary>
    public string BgMoviesUrl { get; set; } = string.Empty;
    public string BgMoviesData { get; set; } = string.Empty;
    public string BgSeriesUrl { get; set; } = string.Empty;
    public string BgSeriesData { get; set; } = string.Empty;
    public string BgMusicUrl { get; set; } = string.Empty;
    public string BgMusicData { get; set; } = string.Empty;

    // Intro.
    public string IntroStyle { get; set; } = "Zoom";
    public bool IntroOnLogin { get; set; } = true;
    public string IntroMode { get; set; } = "Session"; // Session | Login
    public string IntroText { get; set; } = string.Empty;

    // Loading spinner.
    public bool ReplaceSpinner { get; set; } = true;

    // Hover preview on a poster/card.
    public string HoverPreview { get; set; } = "Trailer";
    // Delay in ms before the preview starts.
    public int HoverPreviewDelay { get; set; } = 2000;

    // Cinema trailer between sessions.
    public string CinemaTransition { get; set; } = "Card";
    /// <summary>
    /// Length of the cinema transition in seconds, 3 by default.
    /// </summary>
    public int CinemaTransitionSeconds { get; set; } = 3;
    public string CinemaClipIntro { get; set; } = string.Empty;
    public string CinemaClipBetween { get; set; } = string.Empty;
    public string CinemaClipOutro { get; set; } = string.Empty;
    public string CinemaSoundTrailerIds { get; set; } = string.Empty;
    public string CinemaBuiltinSoundOff { get; set; } = string.Empty;

    // All built-in end sounds: id and display label.
    public static readonly (string Id, string Label)[] BuiltinSoundTrailers =
    [
        ("yt:t4G9wSjNyjk", "Dolby „Sphere“ (7.1)"),
        ("yt:zwul5nW9xHU", "Dolby „Countdown“"),
        ("yt:J4czeOgB-bc", "Dolby, THX & DLP Intros (8D-Audio)"),
        ("yt:sPY3Y2qhyXk", "THX Deep Note „Eclipse“"),
        ("yt:QYU8zydUqD8", "THX Deep Note „Genesis“"),
        ("yt:c4-VLk03lQk", "THX Deep Note „Spark“")
    ];

    public string CinemaClipSound { get; set; } = string.Empty;

    // Cinema ads between trailers.
    public string CinemaAdIds { get; set; } = string.Empty;
    /// <summary>
    /// Upper bound on cinema ads, 5 by default.
    /// </summary>
    public int CinemaAdMax { get; set; } = 5;
    /// <summary>
    /// Comma-separated list that starts as four numbers followed by the token "day". It is kept as
    /// one string, so whatever reads it has to split it on commas.
    /// </summary>
    public string CinemaAdIntervals { get; set; } = "1,2,3,5,day";
    public string CinemaClipAd { get; set; } = string.Empty;

    public bool CinemaAppIntros { get; set; } = true;

    public string CinemaYtDlpPath { get; set; } = string.Empty;

    // Custom trailer folder.
    public string CinemaTrailerFolder { get; set; } = string.Empty;

    /// <summary>
    /// Download options: the height limit starts at 1080, the H264 flag starts on, and up to 40
    /// downloads are allowed per run.
    /// </summary>
    public int CinemaDownloadMaxHeight { get; set; } = 1080;
    public bool CinemaDownloadH264 { get; set; } = true;
    public int CinemaDownloadPerRun { get; set; } = 40;

    /// <summary>
    /// Initialized from DefaultDisclaimer, so the default text is in place until a different value
    /// is stored.
    /// </summary>
    public string DisclaimerHtml { get; set; } = DefaultDisclaimer;

    // Custom CSS
    public string CustomCss { get; set; } = string.Empty;
    public string DesignTheme { get; set; } = string.Empty;

    // Layout.
    public int LayoutCardSize { get; set; } = 100;
    public string LayoutCardTitles { get; set; } = "Show";
    public string LayoutDensity { get; set; } = "Normal";
    public string LayoutContentWidth { get; set; } = "Full";
    public string LayoutHeader { get; set; } = "Bar";

    /// <summary>
    /// StyleRules and ActiveAppearance both start empty.
    /// </summary>
    public string StyleRules { get; set; } = string.Empty;
    public string ActiveAppearance { get; set; } = string.Empty;

    public string CustomJs { get; set; } = string.Empty;
}

/// <summary>
/// Named colour schemes that can be copied onto the colour properties of PluginConfiguration. The
/// table is static and read-only at the field level, so it is shared rather than stored with each
/// configuration.
/// </summary>
public static class ThemePresets
{
    /// <summary>
    /// Eleven property names in a fixed order. Each preset's Values array has to keep exactly this
    /// order and length, because positions are matched: index 3 is BgTopColor and index 10 is
    /// DimTextColor. BackgroundStyle, HeaderOpacity and the other non-colour settings are not
    /// listed, so a preset leaves them unchanged.
    /// </summary>
    public static readonly string[] Keys = new[] { "AccentColor", "AccentLightColor", "ButtonColor", "BgTopColor", "BgBottomColor", "HeaderColor", "DrawerColor", "SurfaceColor", "BorderColor", "TextColor", "DimTextColor" };
    /// <summary>
    /// Ten presets with eleven hex colours each. The first, "Lila", repeats the default colours of
    /// PluginConfiguration exactly, so choosing it restores the starting theme. For example, its
    /// value 0 is #9b5de5, which matches the AccentColor default.
    /// </summary>
    public static readonly (string Name, string[] Values)[] All = new[]
    {
        ("Lila",         new[] { "#9b5de5", "#b07ff0", "#7c3aed", "#1d2635", "#111827", "#1e2836", "#1e2836", "#384252", "#47505c", "#d1d5db", "#9ca3af" }),
        ("Mitternacht",  new[] { "#3b82f6", "#60a5fa", "#2563eb", "#16213a", "#0b1120", "#121c33", "#121c33", "#26344f", "#334466", "#dbe4f0", "#94a3b8" }),
        ("Smaragd",      new[] { "#10b981", "#34d399", "#059669", "#14272a", "#0a1517", "#122326", "#122326", "#24403f", "#2f5150", "#d5e6e1", "#94b3ab" }),
        ("Rubin",        new[] { "#e11d48", "#fb7185", "#be123c", "#2a1720", "#140b10", "#24141b", "#24141b", "#43262f", "#55323d", "#ecd9de", "#b89aa3" }),
        ("Bernstein",    new[] { "#f59e0b", "#fbbf24", "#d97706", "#29211a", "#14100c", "#241d16", "#241d16", "#423629", "#554433", "#ece3d6", "#b5a690" }),
        ("Graphit",      new[] { "#a1a1aa", "#d4d4d8", "#52525b", "#26262a", "#141416", "#202024", "#202024", "#38383e", "#4a4a52", "#e4e4e7", "#a1a1aa" }),
        ("OLED-Schwarz", new[] { "#9b5de5", "#b07ff0", "#7c3aed", "#0a0a0a", "#000000", "#000000", "#0a0a0a", "#1c1c1e", "#2c2c2e", "#e5e5e5", "#9a9a9a" }),
        ("Nord",         new[] { "#88c0d0", "#8fbcbb", "#5e81ac", "#3b4252", "#2e3440", "#3b4252", "#3b4252", "#434c5e", "#4c566a", "#eceff4", "#a3acbf" }),
        ("Ozean",        new[] { "#06b6d4", "#22d3ee", "#0891b2", "#112a33", "#08161c", "#0f242c", "#0f242c", "#1f3d47", "#2a4f5b", "#d4eaf0", "#8fb3bd" }),
        ("Sonnenuntergang", new[] { "#f97316", "#fb923c", "#ea580c", "#2b1a24", "#150d14", "#25161f", "#25161f", "#44293a", "#563447", "#f0dde3", "#bf9ba8" })
    };
}
