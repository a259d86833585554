// Stand-in of the server's IMediaEncoder for the example host: the ffmpeg and ffprobe the server would use
// (Debian's, found on PATH). Only the members the plugin calls; any other member throws NotSupportedException
// through StandIn<T>.
namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class MediaEncoderStandIn
{
    public string EncoderPath => Find("ffmpeg");

    public string ProbePath => Find("ffprobe");

    private static string Find(string tool)
        => (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':').Select(d => Path.Combine(d, tool)).FirstOrDefault(File.Exists) ?? tool;
}
