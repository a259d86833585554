using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Model.Users;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Rechnet das gespeicherte Zugriffsprofil eines Kontos in seine Bibliotheksfreigaben um.</summary>
public static class AppPolicyPatcher
{
    public static AccessPolicyChange Apply(UserPolicy policy, string key)
    {
        if (AccessWatcher.Library is { } library && AccessWatcher.Paths is { } paths
            && AccessStore.Read(paths).Users.TryGetValue(key, out var p))
        {
            AccessOps.Patch(library, policy, p);
        }

        return new AccessPolicyChange(key, policy);
    }
}

/// <summary>Regeln für lokale Konten.</summary>
public static class LocalUserController
{
    /// <summary>Administratoren sehen immer alles: ein Zugriffsprofil bleibt für sie aus.</summary>
    public static bool KeepRestricted(bool admin) => admin;
}
