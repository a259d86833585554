// Stand-in of the server's IUserDataManager for the example host: each user's played state, position and
// favourite per item, kept in memory; saving raises UserDataSaved as the server does.
using System.Collections.Concurrent;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class UserDataManagerStandIn
{
    private readonly ConcurrentDictionary<(Guid User, Guid Item), UserItemData> _data = new();

    public event EventHandler<UserDataSaveEventArgs>? UserDataSaved;

    public UserItemData GetUserData(User user, BaseItem item) =>
        _data.GetOrAdd((user.Id, item.Id), _ => new UserItemData { Key = item.Id.ToString("N") });

    public void SaveUserData(User user, BaseItem item, UserItemData userData, UserDataSaveReason reason, CancellationToken cancellationToken)
    {
        _data[(user.Id, item.Id)] = userData;
        UserDataSaved?.Invoke(this, new UserDataSaveEventArgs
        {
            UserId = user.Id,
            Item = item,
            UserData = userData,
            SaveReason = reason,
            Keys = [userData.Key],
        });
    }
}
