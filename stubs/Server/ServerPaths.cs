// Stand-in of the server's application paths (IApplicationPaths / IServerApplicationPaths), rooted at the
// example host's data folder.
using MediaBrowser.Controller;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class ServerPaths : IServerApplicationPaths
{
    public ServerPaths(string root)
    {
        ProgramDataPath = Path.GetFullPath(root);
        foreach (var dir in new[] { DataPath, WebPath, PluginsPath, PluginConfigurationsPath, LogDirectoryPath, ConfigurationDirectoryPath, CachePath, TempDirectory, RootFolderPath })
        {
            Directory.CreateDirectory(dir);
        }
    }

    public string ProgramDataPath { get; }

    public string WebPath => Path.Combine(ProgramDataPath, "web");

    public string ProgramSystemPath => AppContext.BaseDirectory;

    public string DataPath => Path.Combine(ProgramDataPath, "data");

    public string ImageCachePath => Path.Combine(CachePath, "images");

    public string PluginsPath => Path.Combine(ProgramDataPath, "plugins");

    public string PluginConfigurationsPath => Path.Combine(PluginsPath, "configurations");

    public string LogDirectoryPath => Path.Combine(ProgramDataPath, "log");

    public string ConfigurationDirectoryPath => Path.Combine(ProgramDataPath, "config");

    public string SystemConfigurationFilePath => Path.Combine(ConfigurationDirectoryPath, "system.xml");

    public string CachePath => Path.Combine(ProgramDataPath, "cache");

    public string TempDirectory => Path.Combine(CachePath, "temp");

    public string VirtualDataPath => "%AppDataPath%";

    public string TrickplayPath => Path.Combine(DataPath, "trickplay");

    public string BackupPath => Path.Combine(DataPath, "backups");

    public string RootFolderPath => Path.Combine(ConfigurationDirectoryPath, "root", "default");

    public string DefaultUserViewsPath => Path.Combine(CachePath, "views");

    public string PeoplePath => Path.Combine(InternalMetadataPath, "People");

    public string GenrePath => Path.Combine(InternalMetadataPath, "Genre");

    public string MusicGenrePath => Path.Combine(InternalMetadataPath, "MusicGenre");

    public string StudioPath => Path.Combine(InternalMetadataPath, "Studio");

    public string YearPath => Path.Combine(InternalMetadataPath, "Year");

    public string UserConfigurationDirectoryPath => Path.Combine(ConfigurationDirectoryPath, "users");

    public string DefaultInternalMetadataPath => Path.Combine(ProgramDataPath, "metadata");

    public string InternalMetadataPath => DefaultInternalMetadataPath;

    public string VirtualInternalMetadataPath => "%MetadataPath%";

    public string ArtistsPath => Path.Combine(InternalMetadataPath, "artists");

    /// <summary>
    /// Checks nothing here; the server's version can throw when its folders fail its checks.
    /// </summary>
    public void MakeSanityCheckOrThrow()
    {
    }

    /// <summary>
    /// Only creates the folder; markerName and recursive are ignored, where the server also checks
    /// for and writes a marker file.
    /// </summary>
    public void CreateAndCheckMarker(string path, string markerName, bool recursive = false)
    {
        Directory.CreateDirectory(path);
    }
}
