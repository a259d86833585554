// Stand-in of the server's IUserManager: accounts with their password and policy, kept in the data folder
// (users.json, with the profile image's path) so that a restart of the example host finds them again. Only the
// members the plugin calls.
using System.Text.Json;
using Jellyfin.Data;
using Jellyfin.Data.Enums;
using Jellyfin.Data.Events;
using Jellyfin.Data.Events.Users;
using Jellyfin.Database.Implementations.Entities;
using Jellyfin.Database.Implementations.Enums;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Users;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class UserManagerStandIn
{
    private readonly object _gate = new();
    private readonly string _file;
    private readonly string _pinFolder;
    private readonly List<Account> _accounts = new();

    public UserManagerStandIn(ServerPaths paths)
    {
        _file = Path.Combine(paths.DataPath, "users.json");
        _pinFolder = paths.ConfigurationDirectoryPath;
        if (File.Exists(_file))
        {
            foreach (var saved in JsonSerializer.Deserialize<List<Saved>>(File.ReadAllText(_file)) ?? new())
            {
                var user = NewUser(saved.Name);
                user.Id = saved.Id;
                user.ProfileImage = saved.Image is null ? null : new Jellyfin.Database.Implementations.Entities.ImageInfo(saved.Image);
                _accounts.Add(new Account(user, saved.Password, saved.Policy));
                Sync(_accounts[^1]);
            }
        }
    }

    public event EventHandler<GenericEventArgs<User>>? OnUserUpdated;

    private sealed record Account(User User, string Password, UserPolicy Policy)
    {
        public string Password { get; set; } = Password;

        public UserPolicy Policy { get; set; } = Policy;
    }

    private sealed record Saved(Guid Id, string Name, string Password, UserPolicy Policy, string? Image = null);

    private static User NewUser(string name)
    {
        var user = new User(name, "Jellyfin.Server.Implementations.Users.DefaultAuthenticationProvider", "Jellyfin.Server.Implementations.Users.DefaultPasswordResetProvider");
        user.Id = Guid.NewGuid();
        user.AddDefaultPermissions();
        user.AddDefaultPreferences();
        return user;
    }

    private static void Sync(Account a)
    {
        a.User.SetPermission(PermissionKind.IsAdministrator, a.Policy.IsAdministrator);
        a.User.SetPermission(PermissionKind.IsDisabled, a.Policy.IsDisabled);
        a.User.SetPermission(PermissionKind.EnableAllFolders, a.Policy.EnableAllFolders);
        a.User.SetPreference(PreferenceKind.EnabledFolders, a.Policy.EnabledFolders.Select(g => g.ToString("N")).ToArray());
        a.User.LoginAttemptsBeforeLockout = a.Policy.LoginAttemptsBeforeLockout;
    }

    private void Save()
    {
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_accounts.Select(a => new Saved(a.User.Id, a.User.Username, a.Password, a.Policy, a.User.ProfileImage?.Path))));
        File.Move(tmp, _file, true);
    }

    private Account? Find(Guid id) => _accounts.FirstOrDefault(a => a.User.Id == id);

    /// <summary>The password of an account as the host keeps it; for the host's own routes.</summary>
    public bool CheckPassword(User user, string? password) => Find(user.Id)?.Password == (password ?? string.Empty);

    public UserPolicy PolicyOf(User user) => Find(user.Id)?.Policy ?? new UserPolicy();

    public IEnumerable<User> GetUsers()
    {
        lock (_gate)
        {
            return _accounts.Select(a => a.User).ToList();
        }
    }

    public IEnumerable<Guid> GetUsersIds() => GetUsers().Select(u => u.Id);

    public User? GetUserById(Guid id)
    {
        lock (_gate)
        {
            return Find(id)?.User;
        }
    }

    public User? GetUserByName(string name)
    {
        lock (_gate)
        {
            return _accounts.FirstOrDefault(a => string.Equals(a.User.Username, name, StringComparison.OrdinalIgnoreCase))?.User;
        }
    }

    public User? GetFirstUser() => GetUsers().FirstOrDefault();

    public Task<User> CreateUserAsync(string name)
    {
        lock (_gate)
        {
            if (GetUserByName(name) != null)
            {
                throw new ArgumentException($"A user with the name '{name}' already exists.");
            }

            var account = new Account(NewUser(name), string.Empty, new UserPolicy());
            _accounts.Add(account);
            Sync(account);
            Save();
            return Task.FromResult(account.User);
        }
    }

    public Task DeleteUserAsync(Guid userId)
    {
        lock (_gate)
        {
            _accounts.RemoveAll(a => a.User.Id == userId);
            Save();
        }

        return Task.CompletedTask;
    }

    public Task UpdateUserAsync(User user)
    {
        lock (_gate)
        {
            Save();
        }

        OnUserUpdated?.Invoke(this, new GenericEventArgs<User>(user));
        return Task.CompletedTask;
    }

    public Task RenameUser(Guid userId, string oldName, string newName)
    {
        lock (_gate)
        {
            var a = Find(userId) ?? throw new ResourceNotFoundException();
            a.User.Username = newName;
            Save();
        }

        return Task.CompletedTask;
    }

    public Task ChangePassword(Guid userId, string newPassword)
    {
        lock (_gate)
        {
            var a = Find(userId) ?? throw new ResourceNotFoundException();
            a.Password = newPassword ?? string.Empty;
            Save();
        }

        return Task.CompletedTask;
    }

    public Task ResetPassword(Guid userId) => ChangePassword(userId, string.Empty);

    public Task UpdatePolicyAsync(Guid userId, UserPolicy policy)
    {
        lock (_gate)
        {
            var a = Find(userId) ?? throw new ResourceNotFoundException();
            a.Policy = policy;
            Sync(a);
            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing here; the server saves the user's configuration.
    /// </summary>
    public Task UpdateConfigurationAsync(Guid userId, UserConfiguration config) => Task.CompletedTask;

    /// <summary>
    /// Configuration is always a fresh default here, where the server fills in the user's own
    /// settings.
    /// </summary>
    public UserDto GetUserDto(User user, string? remoteEndPoint = null)
    {
        var a = Find(user.Id);
        return new UserDto
        {
            Id = user.Id,
            Name = user.Username,
            ServerId = HostState.ServerId,
            HasPassword = !string.IsNullOrEmpty(a?.Password),
            HasConfiguredPassword = !string.IsNullOrEmpty(a?.Password),
            Policy = a?.Policy ?? new UserPolicy(),
            Configuration = new UserConfiguration(),
            LastLoginDate = user.LastLoginDate,
            LastActivityDate = user.LastActivityDate,
            PrimaryImageTag = user.ProfileImage is { } image ? (image.Path + image.LastModified.Ticks).GetMD5().ToString("N") : null,
        };
    }

    /// <summary>The server's events, for the lock-out (set by the host once its services are built).</summary>
    public IEventManager? Events { get; set; }

    /// <summary>As the server: a wrong password counts; at the policy's limit (-1: 3, an admin 5; 0 never) the
    /// account is disabled. True when it was locked out now.</summary>
    private bool CountFailure(Account a)
    {
        var limit = a.Policy.LoginAttemptsBeforeLockout == -1 ? (a.Policy.IsAdministrator ? 5 : 3) : a.Policy.LoginAttemptsBeforeLockout;
        if (++a.User.InvalidLoginAttemptCount < limit || limit <= 0)
        {
            return false;
        }

        a.Policy.IsDisabled = true;
        Sync(a);
        Save();
        return true;
    }

    private readonly Dictionary<string, (Guid User, DateTime Expires)> _pins = new();

    /// <summary>The server's PIN reset: in the local network a PIN is written to a file in the config folder.</summary>
    public Task<ForgotPasswordResult> StartForgotPasswordProcess(string enteredUsername, bool isInNetwork)
    {
        var user = GetUserByName(enteredUsername);
        if (user == null || !isInNetwork)
        {
            return Task.FromResult(new ForgotPasswordResult { Action = isInNetwork ? ForgotPasswordAction.ContactAdmin : ForgotPasswordAction.InNetworkRequired });
        }

        var pin = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
        var expires = DateTime.UtcNow.AddMinutes(30);
        var file = Path.Combine(_pinFolder, "passwordreset" + Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(_pinFolder);
        File.WriteAllText(file, JsonSerializer.Serialize(new { Pin = pin, UserName = user.Username, ExpirationDate = expires }));
        lock (_gate)
        {
            _pins[pin] = (user.Id, expires);
        }

        return Task.FromResult(new ForgotPasswordResult { Action = ForgotPasswordAction.PinCode, PinFile = file, PinExpirationDate = expires });
    }

    /// <summary>
    /// Pins are looked up only in memory, so they are lost on restart, and the pin file is left in
    /// place; the server's reset provider reads and then deletes the pin files in the config
    /// folder.
    /// </summary>
    public async Task<PinRedeemResult> RedeemPasswordResetPin(string pin)
    {
        (Guid User, DateTime Expires) found;
        lock (_gate)
        {
            if (!_pins.Remove(pin, out found) || found.Expires < DateTime.UtcNow)
            {
                return new PinRedeemResult();
            }
        }

        await ResetPassword(found.User).ConfigureAwait(false);
        return new PinRedeemResult { Success = true, UsersReset = new[] { GetUserById(found.User)?.Username ?? string.Empty } };
    }

    /// <summary>Checks name and password as the server's default provider does; a disabled account
    /// can't sign in.</summary>
    public Task<User?> AuthenticateUser(string username, string password, string remoteEndPoint, bool isUserSession)
    {
        // A disabled account gives null here, where the server throws; remoteEndPoint is only
        // ignored, so the remote access policy is never checked.
        User? found = null, locked = null;
        lock (_gate)
        {
            var a = _accounts.FirstOrDefault(x => string.Equals(x.User.Username, username, StringComparison.OrdinalIgnoreCase));
            if (a == null || a.Policy.IsDisabled || a.Password != (password ?? string.Empty))
            {
                locked = a != null && !a.Policy.IsDisabled && CountFailure(a) ? a.User : null;
            }
            else
            {
                found = a.User;
                a.User.InvalidLoginAttemptCount = 0;
                a.User.LastLoginDate = DateTime.UtcNow;
                a.User.LastActivityDate = DateTime.UtcNow;
            }
        }

        if (locked != null)
        {
            Events?.Publish(new UserLockedOutEventArgs(locked));
        }

        return Task.FromResult(found);
    }
}
