using Jellyfin.Data.Enums;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class WishDone
{
    /// <summary>
    /// Whether the video stream reaches the wished quality key. The width decides (a 1920×800
    /// scope film is 1080p), with the height as the other way to get there; an unknown key never
    /// fits.
    /// </summary>
    private static bool Quality(string key, MediaStream video, MediaSourceInfo source)
    {
        bool Reaches(int width, int height) => (video.Width ?? 0) >= width || (video.Height ?? 0) >= height;

        return key switch
        {
            "720p" => Reaches(1200, 700),
            "1080p" => Reaches(1800, 1000),
            "4k" => Reaches(3600, 2000),
            "4khdr" => Reaches(3600, 2000) && video.VideoRangeType is not (VideoRangeType.SDR or VideoRangeType.Unknown),
            "3d" => source.Video3DFormat is not null,
            _ => false,
        };
    }
}
