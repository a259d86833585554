/*
 * Declares the six-value MultiNetClass enum; with no explicit numbers, its members run from 0 to 5
 * in declaration order.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Net;
using Microsoft.AspNetCore.Http;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public enum MultiNetClass
{
    /// <summary>
    /// Being 0, Public is the value of any unset field of this type.
    /// </summary>
    Public,
    Private,
    Loopback,
    LinkLocal,
    Metadata,
    Special
}
