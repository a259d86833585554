/*
 * Holds a single Show flag, false unless set to true.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class MultiLabelsInput {
    public bool Show { get; set; }
}
