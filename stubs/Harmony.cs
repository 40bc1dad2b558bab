// Stands in for the mod loader's Harmony fork, which has UnpatchSelf where Lib.Harmony has UnpatchAll(id).
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
