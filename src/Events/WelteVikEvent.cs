/*
 * Base for the mod's events that builds each event's portrait and background-scene paths from its
 * id entry, with the prefix removed and lowercased.
 */
using BaseLib.Abstracts;
using BaseLib.Extensions;
using BaseLib.Utils;
using Godot;
using WelteVik.WelteVikCode.Extensions;

namespace WelteVik.WelteVikCode.Events;

public abstract class WelteVikEvent : CustomEventModel
{
    protected WelteVikEvent() : base(true)
    {
    }

    protected string AssetName => Id.Entry.RemovePrefix().ToLowerInvariant();

    /// <summary>
    /// The portrait is events/&lt;name&gt;.png under the mod's image root.
    /// </summary>
    public override string? CustomInitialPortraitPath => Required(AssetName.EventImagePath() + ".png");

    public override string? CustomBackgroundScenePath => Required($"events/background_scenes/{AssetName}.tscn".ScenePath());

    /// <summary>
    /// A missing asset is only logged, and the path is returned unchanged either way.
    /// </summary>
    private static string Required(string path)
    {
        if (!ResourceLoader.Exists(path))
        {
            MainFile.Logger.Info($"Missing required event asset: {path}");
        }

        return path;
    }
}
