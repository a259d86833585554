using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Puts <see cref="ClientIpMiddleware"/> in front of the server's pipeline, so every later stage reads the
/// resolved client address.
/// </summary>
public class ClientIpStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        => app =>
        {
            app.UseMiddleware<ClientIpMiddleware>();
            next(app);
        };
}
