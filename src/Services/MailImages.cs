using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Bilder für die Mailvorlagen: Ablage, Prüfung und öffentliche Adressen
    /// für Bilder, Logo, Hintergrund und Links.
    /// </summary>
    public static class MailImages
    {
        /// <summary>
        /// Size and count limits for uploads; they are not enforced in this file.
        /// </summary>
        public const int MaxBytes = 5_000_000;
        public const int MaxCount = 200;

        private static string Dir(IApplicationPaths paths) => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "mail-images");

        /// <summary>Dateiendung anhand der Signatur, sonst <see langword="null" />.</summary>
        public static string Detect(byte[] d)
        {
            // The signature checks need the length first so short arrays never index out of range.
            if (d.Length > 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
            {
                return "png";
            }

            if (d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)
            {
                return "jpg";
            }

            if (d.Length > 6 && d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x38)
            {
                return "gif";
            }

            // WebP needs the RIFF bytes at 0–3 and the format bytes at 8–11.
            return d.Length > 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46
                && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50 ? "webp" : null;
        }

        /// <summary>
        /// Only names this class produces itself (32 hex digits and a known extension) are
        /// accepted, which keeps path separators out of PathOf.
        /// </summary>
        public static bool ValidName(string name) => name is not null && Regex.IsMatch(name, @"\A[0-9a-f]{32}\.(png|jpg|gif|webp)\z");

        /// <summary>
        /// Any extension not listed falls to webp; ValidName allows only these four.
        /// </summary>
        public static string ContentType(string name) => Path.GetExtension(name) switch
        {
            ".png" => "image/png",
            ".jpg" => "image/jpeg",
            ".gif" => "image/gif",
            _ => "image/webp"
        };

        /// <summary>Dateipfad zu einem gültigen Bildnamen, sonst <see langword="null" />.</summary>
        public static string PathOf(IApplicationPaths paths, string name)
        {
            if (!ValidName(name))
            {
                return null;
            }

            var file = Path.Combine(Dir(paths), name);
            return File.Exists(file) ? file : null;
        }

        public static List<(string Name, long Size)> List(IApplicationPaths paths)
        {
            var dir = new DirectoryInfo(Dir(paths));
            if (!dir.Exists)
            {
                return [];
            }

            return dir.GetFiles().Where(f => ValidName(f.Name)).OrderByDescending(f => f.LastWriteTimeUtc).Select(f => (f.Name, f.Length)).ToList();
        }

        public static string Save(IApplicationPaths paths, byte[] data, string extension)
        {
            Directory.CreateDirectory(Dir(paths));
            var name = Guid.NewGuid().ToString("N") + "." + extension;
            File.WriteAllBytes(Path.Combine(Dir(paths), name), data);
            return name;
        }

        /// <summary>Ziele des Bild-Links: leer (nur das Bild) oder eine sichere Adresse.</summary>
        public static bool ValidLink(string url) => url.Length == 0
            || url.Length <= 500 && Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Scheme is "http" or "https";

        /// <summary>
        /// Basis zum Einbetten von Bildern: die als öffentliche Adresse eingetragene
        /// — andernfalls die automatisch erkannte. Ohne beides leer.
        /// </summary>
        public static string LinkBase(IApplicationPaths paths)
        {
            var mail = MailStore.Read(paths);
            var configured = mail.LinkUrl.TrimEnd('/');
            if (configured.Length > 0)
            {
                return configured;
            }

            try
            {
                configured = SignupStore.Read(paths).PublicUrl.TrimEnd('/');
            }
            catch (System.Text.Json.JsonException)
            {
                configured = string.Empty;
            }

            return configured.Length > 0 ? configured : mail.DetectedUrl.TrimEnd('/');
        }

        /// <summary>Bild-Ziel einer Mail: ihre eigene Registrierungsadresse, sonst die allgemeine.</summary>
        public static string LinkFor(IApplicationPaths paths, string own) => own.Length > 0 ? own : LinkBase(paths);

        /// <summary>
        /// Basis der Zurücksetzen-Links: die erkannte Adresse nur, wenn sie über
        /// HTTPS läuft — sonst leer, damit kein unsicherer Rücksetz-Link entsteht.
        /// </summary>
        public static string ResetBase(IApplicationPaths paths)
        {
            var link = LinkBase(paths);
            var mail = MailStore.Read(paths);
            // Auto means neither a configured link nor a public signup URL; only the detected
            // address is there.
            var auto = mail.LinkUrl.Length == 0 && link == mail.DetectedUrl.TrimEnd('/') && SignupStore.Read(paths).PublicUrl.Length == 0;
            // A detected address without HTTPS yields an empty string, so no reset link is built;
            // configured addresses are used as they are.
            return auto && !link.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : link;
        }

        public static string ResetLink(string baseUrl, string token) => WebLink(baseUrl, "bjreset=" + token);

        public static string InviteLink(string baseUrl, string token) => WebLink(baseUrl, "bjinvite=" + token);

        public static string SignupLink(string baseUrl, string key) => WebLink(baseUrl, "bjsignup=" + Uri.EscapeDataString(key));

        private static string WebLink(string baseUrl, string fragment)
        {
            var url = baseUrl.TrimEnd('/');
            return (url.EndsWith("/web", StringComparison.OrdinalIgnoreCase) ? url : url + "/web") + "/#" + fragment;
        }

        /// <summary>Öffentliche Basis der Bildadressen (ohne abschließenden Schrägstrich).</summary>
        public static string PublicBase(IApplicationPaths paths)
        {
            var link = LinkBase(paths);
            if (link.Length == 0)
            {
                return string.Empty;
            }

            if (link.EndsWith("/web", StringComparison.OrdinalIgnoreCase))
            {
                // Image addresses live under the server root, not under /web.
                link = link[..^4];
            }

            return link + "/BetterJellyfin/Mail/Images";
        }

        /// <summary>
        /// Adresse des Logos für die Mailvorlagen oder <see langword="null" />.
        /// Ein hochgeladenes Mailbild hat Vorrang; sonst kommt das Logo des Plugins
        /// (hochgeladenes Bild, Standardlogo oder Fremdadresse) zum Zug. SVG bleibt
        /// ausgeschlossen, weil Mailprogramme es selten darstellen.
        /// </summary>
        public static string LogoAddress(IApplicationPaths paths, MailSettings mail)
        {
            var basePath = PublicBase(paths);
            if (basePath.Length > 0 && PathOf(paths, mail.LogoImage) is not null)
            {
                return basePath + "/" + mail.LogoImage;
            }

            var config = Plugin.Instance?.Configuration;
            if (config is null)
            {
                return null;
            }

            if (basePath.Length > 0 && config.LogoData.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && !config.LogoData.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase))
            {
                // Cutting "/Mail/Images" leaves ".../BetterJellyfin", the root of the other image
                // endpoints.
                return basePath[..^"/Mail/Images".Length] + "/Image/Logo";
            }

            var url = (config.LogoUrl ?? string.Empty).Trim();
            if (url.Length == 0 && config.LogoData.Length == 0)
            {
                // Standardlogo ohne Fremdadresse: unter dem öffentlichen
                // Bildlink direkt ausliefern. Ohne Bildbasis fehlt das
                // Logo in der Mail.
                return config.UseDefaultLogo && basePath.Length > 0
                    ? basePath[..^"/Mail/Images".Length] + "/Image/MailLogo"
                    : null;
            }

            // Only absolute http or https URLs that do not point at an SVG are used; otherwise no
            // logo address.
            return Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                && parsed.Scheme is "http" or "https"
                && !parsed.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                    ? url
                    : null;
        }

        /// <summary>
        /// Hintergrundadresse der Mailvorlagen: das Hintergrundbild des Plugins,
        /// eine Fremdadresse oder der Standardhintergrund; ohne öffentliche Basis leer.
        /// </summary>
        public static string BackgroundAddress(IApplicationPaths paths)
        {
            var basePath = PublicBase(paths);
            var config = Plugin.Instance?.Configuration;
            if (basePath.Length == 0 || config is null)
            {
                return string.Empty;
            }

            var root = basePath[..^"/Mail/Images".Length];
            if (config.BackgroundImageData.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                && !config.BackgroundImageData.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase))
            {
                return root + "/Image/Background";
            }

            var url = (config.BackgroundImageUrl ?? string.Empty).Trim();
            // An unusable or missing external URL falls back to the built-in mail background.
            return !Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || parsed.Scheme is not ("http" or "https")
                || parsed.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                ? root + "/Image/MailBackground"
                : url;
        }

        /// <summary>
        /// Logo-HTML der Vorlagen: das Bild ohne Rahmen oder, ohne Adresse,
        /// der Servername als weißer Text.
        /// </summary>
        public static string LogoHtml(string address, string server)
        {
            var name = WebUtility.HtmlEncode(server);
            // A null address gives text; an empty string would still give an img tag.
            return address is null
                ? "<span style=\"font-family:Arial,Helvetica,sans-serif;font-size:24px;font-weight:700;color:#ffffff\">" + name + "</span>"
                : "<img src=\"" + WebUtility.HtmlEncode(address) + "\" alt=\"" + name + "\" width=\"260\" style=\"display:block;max-width:260px;height:auto;border:0;color:#ffffff\">";
        }

        /// <summary>Akzentfarbe des Plugins für die Vorlagen, sonst das Standardviolett.</summary>
        public static string Accent()
        {
            var configured = Plugin.Instance?.Configuration.AccentColor;
            // Only #rrggbb is accepted, since the value goes straight into the template styles.
            return configured is not null && Regex.IsMatch(configured, @"\A#[0-9a-fA-F]{6}\z") ? configured : "#7c3aed";
        }
    }
}
