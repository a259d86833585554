/*
 * Holds plain input objects with settable properties and no behavior: one for global
 * multi-instance settings, one per instance, and small ones for import, IP list entries,
 * unblocking, confirmation and secret rotation.
 */
using System;
using System.Collections.Generic;
namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class MultiSettingsInput
{
    public bool Enabled { get; set; }
    public string? Mode { get; set; }
    public string? DisplayName { get; set; }
    public string? OwnUrl { get; set; }
    /// <summary>
    /// These ints are not nullable, so an omitted value reads as 0 and cannot be told apart from an
    /// explicit 0 by this type alone.
    /// </summary>
    public int SyncPort { get; set; }
    public List<string>? TrustedProxies { get; set; }
    public List<string>? AdminIps { get; set; }
    public int DnsMinutes { get; set; }
    public int DnsStaleHours { get; set; }
    public int TokenDays { get; set; }
    public int BlockMinutes { get; set; }
    public int FailLimit { get; set; }
    public string? AuthorityId { get; set; }
    /// <summary>
    /// Unlike the other ints here, this starts at 72 rather than 0 when left unset.
    /// </summary>
    public int LeaseHours { get; set; } = 72;
}

public class MultiInstanceInput
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    /// <summary>
    /// Starts true, so a new instance input counts as enabled unless set to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// These nullable ints stay null when unset, keeping "not supplied" distinct from 0.
    /// </summary>
    public int? Port { get; set; }
    public int? MaxStreams { get; set; }
    public int? MaxMbps { get; set; }
    public int? AlertMinutes { get; set; }
    public string? MaintenanceUntil { get; set; }
    /// <summary>
    /// Starts true, whereas AllowPrivate and AllowLoopback start false.
    /// </summary>
    public bool TrustDnsIps { get; set; } = true;
    public string? ConnectIp { get; set; }
    public bool AllowPrivate { get; set; }
    public bool AllowLoopback { get; set; }
}

public class MultiImportInput
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public bool AllowPrivate { get; set; }
    public bool AllowLoopback { get; set; }
}

public class MultiIpInput
{
    public string? Value { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Null when no expiry is given.
    /// </summary>
    public DateTime? Expires { get; set; }
}

public class MultiUnblockInput
{
    public string? Ip { get; set; }
}

public class MultiConfirmInput
{
    public string? InstanceId { get; set; }
    public string? Name { get; set; }
}

public class MultiRotateInput
{
    public string? Secret { get; set; }
}
