using HarmonyLib;
using MegaCrit.Sts2.Core.Logging;
using MegaCrit.Sts2.Core.Modding;
using WelteVik.WelteVikCode.Multiplayer;

namespace WelteVik.WelteVikCode;

/// The mod's entry point: the game calls Initialize once when it loads the mod.
[ModInitializer(nameof(Initialize))]
public static class MainFile
{
    public const string ModId = "WelteVik";

    public static Logger Logger { get; } = new(ModId);

    public static void Initialize()
    {
        new Harmony(ModId).PatchAll();
        WelteVikLocationIcon.Initialize();
        Logger.Info("Loaded");
    }
}
