using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.BetterJellyfin.Configuration
{
    /// <summary>
    /// Every public settable property is stored with the plugin settings under its own name, so
    /// renaming one loses the value already saved. The initializers are the values a fresh
    /// configuration starts with.
    /// </summary>
    public class PluginConfiguration : BasePluginConfiguration
    {
        /// <summary>
        /// This is the default for DisclaimerHtml. It is HTML, so line breaks are \r\n and the
        /// ampersand is written as &amp;amp;.
        /// </summary>
        public const string DefaultDisclaimer =
            "<details class=\"disclaimerPopup\">\r\n<summary>Haftungsausschluss &amp; Nutzungsbedingungen</summary>\r\n<div class=\"disclaimerBox\">\r\n<h3>Haftungsausschluss &amp; Nutzungsbedingungen</h3>\r\n<p>Dieser Jellyfin-Server ist ein privates, nicht-kommerzielles Angebot. Der Zugang ist nur für persönlich eingeladene Personen gestattet. Unbefugte Zugriffsversuche sind untersagt.</p>\r\n<p>Alle bereitgestellten Inhalte stammen aus dem privaten Bestand des Betreibers und sind ausschließlich zur privaten Nutzung im persönlichen Umfeld bestimmt. Eine Weitergabe von Zugangsdaten, das Herunterladen zur Weiterverbreitung sowie die öffentliche Vorführung sind nicht erlaubt.</p>\r\n<p>Der Betreiber übernimmt keine Gewähr für die ständige Verfügbarkeit, Vollständigkeit oder Fehlerfreiheit des Dienstes. Eine Haftung für Schäden, die aus der Nutzung oder Nichtverfügbarkeit entstehen, ist ausgeschlossen, soweit gesetzlich zulässig.</p>\r\n<p>Zugriffe können zur Sicherstellung des Betriebs protokolliert werden. Der Betreiber behält sich vor, Zugänge jederzeit ohne Angabe von Gründen zu sperren.</p>\r\n<p><strong>Mit der Anmeldung bestätigst du, diese Bedingungen gelesen und akzeptiert zu haben.</strong></p>\r\n</div>\r\n</details>";

        /// <summary>
        /// This flag and the five after it start off on a fresh configuration.
        /// </summary>
        public bool NativeDesign { get; set; }

        public bool ForceBrandingOverride { get; set; }

        public bool TvOriginalHome { get; set; }

        public bool AdminsControlOtherUsers { get; set; }

        public bool HoverDelayMigrated { get; set; }

        public bool CinemaYouTubeDownload { get; set; }

        /// <summary>
        /// Enabled and the login, account, settings and seek-preview switches below all start on.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public bool ShowLogoutButton { get; set; } = true;
        public bool LoginShowLogo { get; set; } = true;
        public bool LoginShowServerName { get; set; } = true;
        public bool LoginShowQuickConnect { get; set; } = true;
        public bool LoginShowDisclaimer { get; set; } = true;
        public bool EnableAccountSwitch { get; set; } = true;
        public bool EnableUserSettings { get; set; } = true;
        public bool EnableSeekPreview { get; set; } = true;

        /// <summary>Medien-Part: Combined / Seerr / Jellyfin / Off.</summary>
        public string MediaMode { get; set; } = "Combined";

        /// <summary>Wer die Wiedergabe auf einem fremden Rechner steuert, fragt vorher nach — standardmäßig an.</summary>
        public bool ProtectRemoteControl { get; set; } = true;

        /// <summary>Fassungen eines Films bündeln (Director's Cut …) — alle in einer gemeinsamen Schublade.</summary>
        public bool MergeMovieVersions { get; set; } = true;

        /// <summary>Akzentfarbe für Haupt-Buttons (Filter, Wiedergabe-Button, Auswahl) — Hex.</summary>
        public string AccentColor { get; set; } = "#9b5de5";

        /// <summary>Helle Akzentvariante — Hex.</summary>
        public string AccentLightColor { get; set; } = "#b07ff0";

        /// <summary>
        /// Takes the same "#rrggbb" hex form as the other colours.
        /// </summary>
        public string ButtonColor { get; set; } = "#7c3aed";

        /// <summary>Obere Farbe des dunklen Hintergrundverlaufs — Hex.</summary>
        public string BgTopColor { get; set; } = "#1d2635";

        /// <summary>Untere Farbe des dunklen Hintergrundverlaufs — Hex.</summary>
        public string BgBottomColor { get; set; } = "#111827";

        /// <summary>"Gradient" oder "Solid" — Verlauf vs. einfarbig.</summary>
        public string BackgroundStyle { get; set; } = "Gradient";

        /// <summary>Header/Balken-Hintergrundfarbe.</summary>
        public string HeaderColor { get; set; } = "#1e2836";

        /// <summary>Header/Balken-Deckkraft in Prozent.</summary>
        public int HeaderOpacity { get; set; } = 80;

        /// <summary>Hintergrundfarbe der Navigationsleiste.</summary>
        public string DrawerColor { get; set; } = "#1e2836";

        // Elements and components
        public string SurfaceColor { get; set; } = "#384252";
        /// <summary>
        /// The border and text colours use the same hex form as the surface colour above.
        /// </summary>
        public string BorderColor { get; set; } = "#47505c";
        public string TextColor { get; set; } = "#d1d5db";
        public string DimTextColor { get; set; } = "#9ca3af";

        /// <summary>Rundes Styling in Prozent: 0 = eckig, 100 = rund, dazwischen ein weicher Mittelweg.</summary>
        public int CornerRadius { get; set; } = 100;

        /// <summary>0–200 (%): Stärke der Weichzeichnung. 100 = Glas-Effekt.</summary>
        public int BlurStrength { get; set; } = 100;

        /// <summary>0–100%: wie dunkel die Filter-/Auswahlbereiche (fokussierte UI-Fläche) hinterlegt werden.</summary>
        public int AreaBgDim { get; set; } = 75;

        /// <summary>Einfarbiges Jellyfin-Logo statt eigenem Bild — Standard an.</summary>
        public bool UseDefaultLogo { get; set; } = true;

        /// <summary>Logo als https-URL.</summary>
        public string LogoUrl { get; set; } = string.Empty;

        /// <summary>Logo als data:-URL (upload) — hat Vorrang vor LogoUrl.</summary>
        public string LogoData { get; set; } = string.Empty;

        /// <summary>Hintergrundbild als https-URL.</summary>
        public string BackgroundImageUrl { get; set; } = string.Empty;

        /// <summary>Hintergrundbild als data:-URL (upload) — hat Vorrang vor BackgroundImageUrl.</summary>
        public string BackgroundImageData { get; set; } = string.Empty;

        /// <summary>Wohin ein manuell gesetztes Hintergrundbild soll: Global / Login / Medien.</summary>
        public string BackgroundScope { get; set; } = "Login";

        // Eigene Hintergründe je Bereich (Filme / Serien / Musik) — überschreiben den globalen.
        public string BgMoviesUrl { get; set; } = string.Empty;
        /// <summary>
        /// One URL and one data field per area, matching the LogoUrl and LogoData pair. All six
        /// start empty.
        /// </summary>
        public string BgMoviesData { get; set; } = string.Empty;
        public string BgSeriesUrl { get; set; } = string.Empty;
        public string BgSeriesData { get; set; } = string.Empty;
        public string BgMusicUrl { get; set; } = string.Empty;
        public string BgMusicData { get; set; } = string.Empty;

        /// <summary>Einstiegsanimation: Zoom.</summary>
        public string IntroStyle { get; set; } = "Zoom";

        /// <summary>
        /// Starts on. IntroMode below holds how often the intro is shown.
        /// </summary>
        public bool IntroOnLogin { get; set; } = true;
        /// <summary>Session (pro Browser-Sitzung) / Pro Login / Immer / Beim Seitenaufruf.</summary>
        public string IntroMode { get; set; } = "Session";

        /// <summary>Vorstellungstext beim Einstieg — leer = kein Text.</summary>
        public string IntroText { get; set; } = string.Empty;

        /// <summary>Das Ladesymbol wird durch das Logo ersetzt (pulsierend) – Standard an.</summary>
        public bool ReplaceSpinner { get; set; } = true;

        /// <summary>Hover-Vorschau: Trailer oder Live-Bild.</summary>
        public string HoverPreview { get; set; } = "Trailer";

        /// <summary>Wartezeit in Millisekunden bis zur Vorschau.</summary>
        public int HoverPreviewDelay { get; set; } = 2000;

        /// <summary>Cinema: item transition (card or trailer).</summary>
        public string CinemaTransition { get; set; } = "Card";

        /// <summary>Cinema: seconds before the "Coming Up Next" card turns into the trailer.</summary>
        public int CinemaTransitionSeconds { get; set; } = 3;

        /// <summary>Cinema: video clip that opens any playback.</summary>
        public string CinemaClipIntro { get; set; } = string.Empty;

        /// <summary>
        /// Like CinemaClipIntro, this clip starts empty.
        /// </summary>
        public string CinemaClipBetween { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty, like the other clip settings.
        /// </summary>
        public string CinemaClipOutro { get; set; } = string.Empty;

        /// <summary>Cinema: chosen sound trailer IDs, comma-separated.</summary>
        public string CinemaSoundTrailerIds { get; set; } = string.Empty;

        /// <summary>Built-in sound trailer IDs that are switched off — comma-separated.</summary>
        public string CinemaBuiltinSoundOff { get; set; } = string.Empty;

        /// <summary>Video behind the built-in sound trailers.</summary>
        public string CinemaClipSound { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty, like the chosen sound trailer IDs above.
        /// </summary>
        public string CinemaAdIds { get; set; } = string.Empty;

        /// <summary>
        /// Starts at 5.
        /// </summary>
        public int CinemaAdMax { get; set; } = 5;

        /// <summary>Cinema: ad intervals, comma-separated.</summary>
        public string CinemaAdIntervals { get; set; } = "1,2,3,5,day";

        /// <summary>
        /// Starts empty, like the other clip settings.
        /// </summary>
        public string CinemaClipAd { get; set; } = string.Empty;

        /// <summary>Cinema: play the app's own intros.</summary>
        public bool CinemaAppIntros { get; set; } = true;

        /// <summary>Path to the yt-dlp executable.</summary>
        public string CinemaYtDlpPath { get; set; } = string.Empty;

        /// <summary>
        /// Starts empty, like CinemaYtDlpPath.
        /// </summary>
        public string CinemaTrailerFolder { get; set; } = string.Empty;

        /// <summary>video height cap in px (0 = best available)</summary>
        public int CinemaDownloadMaxHeight { get; set; } = 1080;

        /// <summary>prefer H.264/AVC video + AAC audio (direct-play-friendly)</summary>
        public bool CinemaDownloadH264 { get; set; } = true;

        /// <summary>safety valve: at most this many items per ad build. 0 = unlimited.</summary>
        public int CinemaDownloadPerRun { get; set; } = 40;

        /// <summary>Haftungsausschluss-HTML für den Login-Button (HTML erlaubt).</summary>
        public string DisclaimerHtml { get; set; } = DefaultDisclaimer;

        /// <summary>Custom CSS.</summary>
        public string CustomCss { get; set; } = string.Empty;

        /// <summary>Named UI theme preset.</summary>
        public string DesignTheme { get; set; } = string.Empty;

        /// <summary>Poster-karten Groesse 70-150%.</summary>
        public int LayoutCardSize { get; set; } = 100;

        /// <summary>Always / Auto / Show / Hide.</summary>
        public string LayoutCardTitles { get; set; } = "Show";

        /// <summary>Cosy / Normal / Compact.</summary>
        public string LayoutDensity { get; set; } = "Normal";

        /// <summary>Full / Wide / Focused.</summary>
        public string LayoutContentWidth { get; set; } = "Full";

        /// <summary>Floating / Bar.</summary>
        public string LayoutHeader { get; set; } = "Bar";

        /// <summary>Per-element overrides as JSON. Empty = none.</summary>
        public string StyleRules { get; set; } = string.Empty;

        /// <summary>Name der aktuell aktiven Darstellung.</summary>
        public string ActiveAppearance { get; set; } = string.Empty;

        /// <summary>Custom JavaScript.</summary>
        public string CustomJs { get; set; } = string.Empty;

        /// <summary>Sound trailers that ship with the plugin.</summary>
        public static readonly (string Id, string Name)[] BuiltinSoundTrailers =
        {
            ("yt:t4G9wSjNyjk", "Dolby „Sphere“ (7.1)"),
            ("yt:zwul5nW9xHU", "Dolby „Countdown“"),
            ("yt:J4czeOgB-bc", "Dolby, THX & DLP Intros (8D-Audio)"),
            ("yt:sPY3Y2qhyXk", "THX Deep Note „Eclipse“"),
            ("yt:QYU8zydUqD8", "THX Deep Note „Genesis“"),
            ("yt:c4-VLk03lQk", "THX Deep Note „Spark“"),
        };
    }
}
