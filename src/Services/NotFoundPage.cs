using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// A dead link no longer ends in ASP.NET's naked "Unknown Error" page: it gets a page
    /// like the editors' own, in the server's colours, with a way home. Only requests a
    /// BROWSER made to a page are touched: anything that asked for data gets the
    /// framework's usual response.
    /// </summary>
    public class NotFoundMiddleware
    {
        private readonly RequestDelegate _next;

        public NotFoundMiddleware(RequestDelegate next) => _next = next;

        public async Task InvokeAsync(HttpContext context)
        {
            // Runs after the rest of the pipeline so it sees the final status code.
            await _next(context).ConfigureAwait(false);
            var request = context.Request;
            var response = context.Response;
            // Once headers have gone out nothing can be replaced, so a started response is left as
            // it is.
            if (response.StatusCode != StatusCodes.Status404NotFound || response.HasStarted) return;
            // Any of Jellyfin's auth headers marks an API client, which keeps the framework's
            // response.
            var hasAuth = request.Headers.ContainsKey("Authorization")
                || request.Headers.ContainsKey("X-Emby-Authorization")
                || request.Headers.ContainsKey("X-Emby-Token");
            if (!NotFoundPage.Applies(request.Method, request.Headers.Accept.ToString(), request.Headers["Sec-Fetch-Mode"].ToString(), hasAuth)) return;
            var config = Plugin.Instance?.Configuration;
            var html = NotFoundPage.Render(
                NotFoundPage.HomeLink(BaseUrl(context)),
                NotFoundPage.Color(config?.AccentColor, "#9b5de5"),
                NotFoundPage.Color(config?.AccentLightColor, "#b07ff0"),
                NotFoundPage.Color(config?.ButtonColor, "#7c3aed"),
                NotFoundPage.Color(config?.BgTopColor, "#1d2635"),
                NotFoundPage.Color(config?.BgBottomColor, "#111827"),
                NotFoundPage.Color(config?.TextColor, "#d1d5db"));
            var buffer = Encoding.UTF8.GetBytes(html);
            response.ContentType = "text/html; charset=utf-8";
            // Set before writing so HEAD reports the same length as GET while sending no body.
            response.ContentLength = buffer.Length;
            response.Headers.CacheControl = "no-store";
            response.Headers.XContentTypeOptions = "nosniff";
            // Nothing but the inline style may load; the page has no scripts, images or forms.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; base-uri 'none'; form-action 'none'";
            if (!HttpMethods.IsHead(request.Method)) await response.Body.WriteAsync(buffer, context.RequestAborted).ConfigureAwait(false);
        }

        // The server's base URL, read from its "network" configuration.
        private static string? BaseUrl(HttpContext context)
        {
            try
            {
                // A missing service gives null and a root link; read on every 404 page served.
                return context.RequestServices.GetService<MediaBrowser.Common.Configuration.IConfigurationManager>()?.GetConfiguration<MediaBrowser.Common.Net.NetworkConfiguration>("network").BaseUrl;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidCastException or InvalidOperationException)
            {
                // No readable network configuration: the link goes to the root.
                return null;
            }
        }
    }

    /// <summary>Registers the middleware ASP.NET's own handling sits behind.</summary>
    public class NotFoundStartupFilter : Microsoft.AspNetCore.Hosting.IStartupFilter
    {
        public Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> Configure(Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> next)
            => app =>
            {
                // Registered ahead of the rest of the pipeline, so it wraps everything after it.
                app.UseMiddleware<NotFoundMiddleware>();
                next(app);
            };
    }

    public static partial class NotFoundPage
    {
        // Only real page loads: an API call keeps the framework's problem details.
        public static bool Applies(string method, string accept, string fetchMode, bool hasAuth)
            => (HttpMethods.IsGet(method) || HttpMethods.IsHead(method))
                && !hasAuth
                && accept.Contains("text/html", StringComparison.OrdinalIgnoreCase)
                && (fetchMode.Length == 0 || fetchMode.Equals("navigate", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Any configured value that is not a bare hex colour falls back to the default.
        /// </summary>
        public static string Color(string? value, string fallback)
            => value is not null && HexColor().IsMatch(value) ? value : fallback;

        public static string HomeLink(string? baseUrl)
        {
            // Slashes and spaces are stripped, e.g. " /jf/ " gives "/jf/web/".
            var prefix = (baseUrl ?? string.Empty).Trim().Trim('/');
            return prefix.Length > 0 && SafePath().IsMatch(prefix) ? "/" + prefix + "/web/" : "/web/";
        }

        // Static and self-contained: no classes, scripts or web files the editors own —
        // so it keeps looking right whatever a theme or a custom CSS does to them.
        public static string Render(string home, string accent, string accentLight, string button, string top, string bottom, string text)
        {
            var builder = new StringBuilder(2600);
            builder.Append("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\">");
            builder.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta name=\"robots\" content=\"noindex\">");
            builder.Append("<title>Seite nicht gefunden</title><style>");
            builder.Append(":root{--a:").Append(accent).Append(";--l:").Append(accentLight).Append(";--b:").Append(button).Append(";--t:").Append(top).Append(";--u:").Append(bottom).Append(";--x:").Append(text).Append('}');
            builder.Append("*{box-sizing:border-box}html,body{height:100%;margin:0}");
            builder.Append("body{display:flex;align-items:center;justify-content:center;padding:24px;background:linear-gradient(160deg,var(--t),var(--u));color:var(--x);font-family:system-ui,-apple-system,'Segoe UI',Roboto,sans-serif;text-align:center}");
            builder.Append("main{max-width:440px;animation:in .5s ease-out both}");
            builder.Append("h1{margin:0;font-size:clamp(84px,24vw,148px);line-height:1;font-weight:800;letter-spacing:-.03em;background:linear-gradient(120deg,var(--l),var(--b));-webkit-background-clip:text;background-clip:text;color:transparent;animation:float 5s ease-in-out infinite}");
            builder.Append("h2{margin:16px 0 8px;font-size:clamp(20px,5vw,26px);font-weight:600;color:#fff}");
            builder.Append("p{margin:0 0 28px;line-height:1.5;opacity:.8}");
            builder.Append("a{display:inline-block;padding:12px 26px;border-radius:10px;background:var(--b);color:#fff;font-weight:600;text-decoration:none;transition:transform .15s,background .15s}");
            builder.Append("a:hover{background:var(--a);transform:translateY(-1px)}a:focus-visible{outline:2px solid var(--l);outline-offset:3px}");
            builder.Append("@keyframes in{from{opacity:0;transform:translateY(10px)}}@keyframes float{50%{transform:translateY(-8px)}}");
            builder.Append("@media (prefers-reduced-motion:reduce){main,h1{animation:none}a{transition:none}}");
            builder.Append("</style></head><body><main><h1>404</h1><h2>Seite nicht gefunden</h2>");
            builder.Append("<p>Diese Adresse gibt es hier nicht.</p><a href=\"").Append(WebUtility.HtmlEncode(home)).Append("\">Zur Startseite</a>");
            builder.Append("</main></body></html>");
            return builder.ToString();
        }

        // Strictly hex colours: no quotes, semicolons or url() can ever reach the inline
        // style through these.
        [GeneratedRegex("^#[0-9a-fA-F]{3,8}$")]
        private static partial Regex HexColor();

        // The network sub path, and nothing that could escape the attribute.
        [GeneratedRegex("^[A-Za-z0-9/_-]+$")]
        private static partial Regex SafePath();
    }
}
