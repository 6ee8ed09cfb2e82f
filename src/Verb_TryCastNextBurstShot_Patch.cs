/*
 * Wraps every Verb.TryCastNextBurstShot call. When the caster implements IHasCompAttachTurret and
 * the verb is a turret comp's AttackVerb, the prefix shifts the carrier's drawn position by that
 * turret's offset and the postfix restores it. Code that reads the carrier's DrawPos during the
 * shot therefore sees the turret's position.
 */
using System.Collections.Generic;

using HarmonyLib;

using Verse;

namespace EponaAirship;



[HarmonyPatch(typeof(Verb), "TryCastNextBurstShot")]
public static class Verb_TryCastNextBurstShot_Patch
{
	[HarmonyPrefix]
	public static void Prefix(Verb __instance)
	{
		if (__instance.caster is not ThingWithComps caster ||
			caster is not CompAttachTurret.IHasCompAttachTurret hasCompAttachTurret)
		{
			return;
		}

		IEnumerable<CompAttachTurret> comps = caster.GetComps<CompAttachTurret>();

		if (comps == null)
		{
			return;
		}

		// Matching on the verb picks the one turret that is firing when a carrier holds several.
		foreach (var comp in comps)
		{
			if (comp != null && __instance == comp.AttackVerb)
			{
				hasCompAttachTurret.SetWeaponDrawPosForWeapon(comp);
			}

		}

	}

	[HarmonyPostfix]
	public static void Postfix(Verb __instance)
	{
		if (__instance.caster is not ThingWithComps caster ||
			caster is not CompAttachTurret.IHasCompAttachTurret hasCompAttachTurret)
		{
			return;
		}

		IEnumerable<CompAttachTurret> comps = caster.GetComps<CompAttachTurret>();

		if (comps == null)
		{
			return;
		}

		foreach (var comp in comps)
		{
			if (comp != null && __instance == comp.AttackVerb)
			{
				hasCompAttachTurret.ReturnDrawPos();
			}

		}
	}
}
