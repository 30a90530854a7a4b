// Stand-in for the BepInEx 5 loader: the HarmonyX-only UnpatchSelf call, mapped onto Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    /// <summary>Removes every patch owned by this instance's Id (and no one else's).</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
