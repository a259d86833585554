using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Model.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// The merged instance's logo, served filtered: the logo dropdown's user-custom=... can
/// point at ANY host file, so a raw URL would be a host file oracle.
/// </summary>
[ApiController]
[Route("BetterJellyfin")]
public class MultiLogoController : ControllerBase
{
    private readonly MultiProfileService _profiles;

    /// <summary>Constructor.</summary>
    public MultiLogoController(MultiProfileService profiles)
    {
        _profiles = profiles;
    }

    /// <summary>The active logo, but only if it is our SVG or a recognised image: InstanceLogo/{id}.</summary>
    [HttpGet("InstanceLogo/{id}")]
    [AllowAnonymous]
    public ActionResult Logo([FromRoute] string id)
    {
        // Our own SVGs are served when they pass IsOwnSvg; anything else only as a
        // detected raster image: the dropdown can point user-custom= at any file on
        // the host, so a blind file route would expose the host FS.
        var svg = _profiles.ReadLogo(id);
        if (svg != null && MultiMerged.IsOwnSvg(svg))
        {
            Response.Headers.CacheControl = "public, max-age=3600";
            // Our own SVG also has no business executing or navigating — the host UI
            // embeds it in an <object data> host, where it could otherwise run script
            // in the host origin.
            Response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; sandbox";
            // Without nosniff a browser could sniff the SVG bytes as another type and bypass the
            // policy above.
            Response.Headers.XContentTypeOptions = "nosniff";
            return File(svg, "image/svg+xml");
        }

        var raster = _profiles.ReadLogo(id);
        // Nothing but a recognised raster signature gets past here, so a logo path pointing at an
        // arbitrary host file yields no bytes; a failed read and an unrecognised file look the
        // same.
        var ext = raster is null ? null : MailImages.Detect(raster);
        if (ext is null)
        {
            // The cache is shorter than for a real logo, so a logo set later shows up within ten
            // minutes.
            Response.Headers.CacheControl = "public, max-age=600";
            return NoContent();
        }

        Response.Headers.CacheControl = "public, max-age=3600";
        // The content type comes from the detected format rather than the file's name, so a
        // mislabelled file is sent as what its bytes are.
        return File(raster!, MimeTypes.GetMimeType("x." + ext));
    }
}
