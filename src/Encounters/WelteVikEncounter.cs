/*
 * Base for encounters that build every asset path from their id entry, with the prefix removed and
 * lowercased. That name picks the map icon, an optional outline and an optional room scene.
 * Missing optional assets fall back instead of failing. The outline falls back to the plain icon.
 * A missing or failing room scene returns null, so the act's own background is used.
 */
using System;
using BaseLib.Abstracts;
using BaseLib.Extensions;
using BaseLib.Utils;
using Godot;
using WelteVik.WelteVikCode.Extensions;
using MegaCrit.Sts2.Core.Random;
using MegaCrit.Sts2.Core.Rooms;

namespace WelteVik.WelteVikCode.Encounters;

public abstract class WelteVikEncounter(RoomType roomType) : CustomEncounterModel(roomType, true)
{
    private const string _dynamicBackgroundScene = "res://BaseLib/scenes/dynamic_background.tscn";

    /// <summary>
    /// This is virtual, so a subclass can pick another folder name; every path below is built from
    /// it.
    /// </summary>
    protected virtual string AssetName => Id.Entry.RemovePrefix().ToLowerInvariant();

    /// <summary>
    /// MapIcon has no extension. BossNodePath uses it bare, while the run-history paths append .png
    /// or _outline.png.
    /// </summary>
    private string MapIcon => string.Concat(AssetName, "/map_icon");

    private string OutlinePath => $"{MapIcon}_outline.png".EncounterImagePath();

    private string RoomScenePath => $"rooms/background_scenes/{AssetName}.tscn".ScenePath();

    public override string BossNodePath => MapIcon.EncounterImagePath();

    public override string CustomRunHistoryIconPath => $"{MapIcon}.png".EncounterImagePath();

    public override string CustomRunHistoryIconOutlinePath =>
        ResourceLoader.Exists(OutlinePath)
            ? OutlinePath
            : CustomRunHistoryIconPath;

    public override BackgroundAssets? CustomEncounterBackground(MegaCrit.Sts2.Core.Models.ActModel parentAct, Rng rng)
    {
        // The existence check lets the usual missing-scene case return null without throwing. The
        // try below only covers failures while building the assets, which are logged and also
        // return null.
        if (!ResourceLoader.Exists(RoomScenePath))
        {
            return null;
        }

        try
        {
            // The room scene is wrapped in BaseLib's dynamic background scene as one layer holding
            // one path.
            return new CustomBackgroundAssets(_dynamicBackgroundScene, [[RoomScenePath]], [], rng);
        }
        catch (Exception exception)
        {
            MainFile.Logger.Info($"{Id.Entry} room unavailable, using act background: {exception.Message}");
            return null;
        }
    }
}
