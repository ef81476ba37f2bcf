using BaseLib.Abstracts;
using Godot;

namespace WelteVik.WelteVikCode.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// This is a plain join with no existence check or logging, so a wrong name gives a path that
    /// only fails later, at load time.
    /// </summary>
    public static string ImagePath(this string path)
        => Path.Join("res://WelteVik", "images", path);

    /// <summary>
    /// Example: for a missing name, the log shows the full joined path and card.png in the same
    /// folder is returned. That default must itself exist for the fallback to load.
    /// </summary>
    public static string CardImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "card_portraits", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find card image path: {path}");
        return Path.Join("res://WelteVik", "images", "card_portraits", "card.png");
    }

    public static string BigCardImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "card_portraits", "big", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find big card image path: {path}");
        return Path.Join("res://WelteVik", "images", "card_portraits", "big", "card.png");
    }

    public static string PowerImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "powers", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find power image path: {path}");
        return Path.Join("res://WelteVik", "images", "powers", "power.png");
    }

    /// <summary>
    /// A missing file falls back to power.png inside the rest_site folder, not the powers folder.
    /// </summary>
    public static string RestSiteOptionImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "ui", "rest_site", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find rest site option image path: {path}");
        return Path.Join("res://WelteVik", "images", "ui", "rest_site", "power.png");
    }

    public static string BigPowerImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "powers", "big", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find big power image path: {path}");
        return Path.Join("res://WelteVik", "images", "powers", "big", "power.png");
    }

    public static string RelicImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "relics", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find relic image path: {path}");
        return Path.Join("res://WelteVik", "images", "relics", "relic.png");
    }

    /// <summary>
    /// Unlike the other checked lookups, this one has no default image: a missing file is logged
    /// and its path is returned as is.
    /// </summary>
    public static string EnchantmentImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "enchantments", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find enchantment image path: {path}");
        return path;
    }

    public static string BigRelicImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "relics", "big", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find big relic image path: {path}");
        return Path.Join("res://WelteVik", "images", "relics", "big", "relic.png");
    }

    /// <summary>
    /// The fallback leaves the mod's folder and points into the base game's packed potion images.
    /// </summary>
    public static string PotionImagePath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "potions", path);
        if (ResourceLoader.Exists(path))
        {
            return path;
        }
        MainFile.Logger.Info($"Could not find potion image path: {path}");
        return "res://images/packed/potions/potion_placeholder.png";
    }

    /// <summary>
    /// Outline images share the potions folder but skip the existence check and the fallback.
    /// </summary>
    public static string PotionOutlineImagePath(this string path)
        => Path.Join("res://WelteVik", "images", "potions", path);

    public static string CharacterUiPath(this string path)
        => Path.Join("res://WelteVik", "images", "charui", path);

    public static string AncientMapIconPath(this string path)
        => Path.Join("res://WelteVik", "images", "map", "ancients", path);

    public static string EventImagePath(this string path)
        => Path.Join("res://WelteVik", "images", "events", path);

    public static string MonsterImagePath(this string path)
        => Path.Join("res://WelteVik", "images", "monsters", path);

    public static string EncounterImagePath(this string path)
        => Path.Join("res://WelteVik", "images", "encounters", path);

    /// <summary>
    /// A missing icon is logged, but, like the enchantment lookup, the joined path is still
    /// returned.
    /// </summary>
    public static string MultiplayerIconPath(this string path)
    {
        path = Path.Join("res://WelteVik", "images", "ui", "multiplayer", path);
        if (!ResourceLoader.Exists(path))
        {
            MainFile.Logger.Info($"Could not find multiplayer icon path: {path}");
        }
        return path;
    }

    public static string RunHistoryImagePath(this string path)
        => Path.Join("res://WelteVik", "images", "ui", "run_history", path);

    /// <summary>
    /// Scenes live under scenes rather than images. The event base passes
    /// events/background_scenes/&lt;name&gt;.tscn here.
    /// </summary>
    public static string ScenePath(this string path)
        => Path.Join("res://WelteVik", "scenes", path);
}
