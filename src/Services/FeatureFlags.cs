/*
 * Holds one static read-only switch, MapsEnabled, set to false.
 */
namespace PhotoDriveViewer.Services;

internal static class FeatureFlags
{
    public static readonly bool MapsEnabled = false;
}
