/*
 * Stand-in for the game's RimWorld namespace: factions and their hostility, targeting
 * parameters, and the passenger shuttle building.
 */
using System;
using System.Collections.Generic;

using Verse;

namespace RimWorld;

public class Faction
{
	public string name;
	public bool permanentEnemy;

	public static Faction OfPlayer => Find.FactionManager.AllFactions[0];

	/// <summary>
	/// Hostility here rests only on permanentEnemy; the game reads the goodwill relation between
	/// factions.
	/// </summary>
	public bool HostileTo(Faction other) => other != null && other != this && (permanentEnemy || other.permanentEnemy);
}

public class FactionManager
{
	public readonly List<Faction> AllFactions = new()
	{
		new Faction { name = "Player" },
		new Faction { name = "Pirates", permanentEnemy = true }
	};

	public Faction Named(string name) => AllFactions.Find(faction => faction.name == name);
}

public class TargetingParameters
{
	public Predicate<TargetInfo> validator;

	public bool CanTarget(TargetInfo target) => target.IsValid && (validator == null || validator(target));
}

public class Building_PassengerShuttle : Building
{
}
