/*
 * Applies all Harmony patches in this assembly when the mod loads, including the burst-shot patch.
 */
using HarmonyLib;

using Verse;

namespace EponaAirship;

public class EponaShipMod : Mod
{
    public static Harmony harmony;

    public EponaShipMod(ModContentPack content) : base(content)
    {
        harmony = new Harmony("solnevex.EponaShipMod");
        harmony.PatchAll();
    }
}
