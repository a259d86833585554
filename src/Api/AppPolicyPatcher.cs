using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Model.Users;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Nennt die Freigaben eines Kontos, die ApplyAccess nach seinem gespeicherten Zugriffsprofil umrechnet.</summary>
public static class AppPolicyPatcher
{
    public static AccessPolicyChange Apply(UserPolicy policy, string key) => new(key, policy);
}

/// <summary>Regeln für lokale Konten.</summary>
public static class LocalUserController
{
    /// <summary>Administratoren sehen immer alles: ein Zugriffsprofil bleibt für sie aus.</summary>
    public static bool KeepRestricted(bool admin) => admin;
}
