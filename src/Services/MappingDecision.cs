/*
 * Carries the outcome of mapping an external identity to a local account: link, create or refuse;
 * Ok is true for anything other than a refusal.
 */
using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Entscheidung über ein Konto: zuordnen, anlegen oder ablehnen.</summary>
public sealed record MappingDecision(string Action, Guid UserId, string Name, bool? MakeAdmin, string Error, ExternalLink? Link)
{
    public const string LinkAction = "link";
    public const string CreateAction = "create";
    public const string RefuseAction = "refuse";

    public bool Ok => Action != RefuseAction;

    /// <summary>
    /// A refusal carries only the error text, with an empty id and name, no admin choice and no
    /// link.
    /// </summary>
    public static MappingDecision Refuse(string error)
        => new(RefuseAction, Guid.Empty, string.Empty, null, error, null);
}
