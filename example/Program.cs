/*
 * Does the game's part for the mod: loads it as the game does, makes the defs that the game would
 * read from XML, and runs a shuttle with two turrets and a programmable mover against hostile
 * pawns, using the commands, the drawing, and save and load on the way.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using HarmonyLib;

using RimWorld;

using UnityEngine;

using Verse;

namespace EponaAirship;

/// <summary>
/// Main and the tests (by static import) share these defs and helpers; touching any member first
/// runs the field initializers, then the static constructor, so the defs and the mod are ready
/// before a game starts.
/// </summary>
public static class Example
{
	/// <summary>
	/// At 60 ticks a second the warmup is 30 ticks and the cooldown 90; a burst is 3 shots 5 ticks
	/// apart, each of the default 10 damage, reaching 10 cells.
	/// </summary>
	public static readonly ThingDef gunDef = new()
	{
		defName = "TurretGun",
		uiIcon = ContentFinder<Texture2D>.Get("Things/TurretGun"),
		comps = { new CompProperties { compClass = typeof(CompEquippable) } },
		verbs = { new VerbProperties { range = 10f, warmupTime = 0.5f, defaultCooldownTime = 1.5f, burstShotCount = 3, ticksBetweenBurstShots = 5 } }
	};

	/// <summary>
	/// Comps are made in list order, so Turrets(shuttle)[0] is the front turret and [1] the rear
	/// one.
	/// </summary>
	public static readonly ThingDef shuttleDef = new()
	{
		defName = "DrawPosableShuttle",
		thingClass = typeof(Building_DrawPosableShuttle),
		graphicData = new GraphicData(),
		comps = { Turret("front", 1.5f), Turret("rear", -1.5f) }
	};

	/// <summary>
	/// The tests expect its empty turret ID to log "Turret ID is empty" on spawn, and the 30-degree
	/// offset to become the mover's DrawExtraRotation.
	/// </summary>
	public static readonly ThingDef moverDef = new()
	{
		defName = "ProgrammableMover",
		thingClass = typeof(CompAttachTurret.Building_ProgrammableMover),
		graphicData = new GraphicData { drawRotatedExtraAngleOffset = 30f },
		comps = { Turret("", 1f) }
	};

	/// <summary>
	/// With the default 100 hit points a raider is downed at 25 or fewer, so the eighth 10-damage
	/// hit (down to 20) downs it.
	/// </summary>
	public static readonly ThingDef pawnDef = new() { defName = "Raider", thingClass = typeof(Pawn) };

	static Example()
	{
		foreach (ThingDef def in new[] { gunDef, shuttleDef, moverDef, pawnDef })
		{
			DefDatabase<ThingDef>.Add(def);
		}
		// The game constructs the mod once, and Harmony patches the whole process.
		new EponaShipMod(new ModContentPack());
	}

	/// <summary>
	/// For side 1.5 the offset is (0, 0, 1.5) facing north, (1.5, 0, 0) east, (0, 0, -1.5) south
	/// and (-1.5, 0, 0) west; the default equals north.
	/// </summary>
	public static CompProperties_AttachTurret Turret(string turretID, float side) => new()
	{
		turretDef = gunDef,
		turretID = turretID,
		graphicData = new GraphicData { drawSize = new Vector2(2f, 2f) },
		defaultOffset = new Vector3(0f, 0f, side),
		northOffset = new Vector3(0f, 0f, side),
		eastOffset = new Vector3(side, 0f, 0f),
		southOffset = new Vector3(0f, 0f, -side),
		westOffset = new Vector3(-side, 0f, 0f)
	};

	/// <summary>
	/// The draw list and the debug flags are static and would carry over from an earlier run; a new
	/// Game only brings fresh ticks, factions and map.
	/// </summary>
	public static void NewGame()
	{
		Current.Game = new Game();
		GenDraw.drawn.Clear();
		Prefs.DevMode = DebugSettings.godMode = false;
	}

	/// <summary>
	/// Setting the faction before spawning puts it in place for the comps' spawn setup; the default
	/// rotation is North (AsInt 0).
	/// </summary>
	public static Thing Spawn(ThingDef def, int x, int z, Faction faction, Rot4 rotation = default)
	{
		Thing thing = ThingMaker.MakeThing(def);
		thing.SetFaction(faction);
		return GenSpawn.Spawn(thing, new IntVec3(x, 0, z), Find.CurrentMap, rotation);
	}

	public static void Tick(int ticks)
	{
		for (int i = 0; i < ticks; i++)
		{
			Find.TickManager.DoSingleTick();
		}
	}

	public static CompAttachTurret[] Turrets(Thing carrier) => ((ThingWithComps)carrier).GetComps<CompAttachTurret>().ToArray();

	/// <summary>
	/// Labels come through the stub's Translate unchanged and are matched by prefix; First throws
	/// when none matches, as for Debug while DevMode is off.
	/// </summary>
	public static Command Command(Thing carrier, string label) => ((ThingWithComps)carrier).GetGizmos().OfType<Command>().First(command => command.defaultLabel.StartsWith(label));

	public static void Main()
	{
		// GetPatchInfo gives null for a method without patches, so this line needs the mod's
		// patches in place.
		Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Verb), "TryCastNextBurstShot"));
		Console.WriteLine($"Mod {EponaShipMod.harmony.Id} loaded: {patches.Prefixes.Count} prefix, {patches.Postfixes.Count} postfix on Verb.TryCastNextBurstShot");
		NewGame();
		Faction pirates = Find.FactionManager.Named("Pirates");
		Building_DrawPosableShuttle shuttle = (Building_DrawPosableShuttle)Spawn(shuttleDef, 10, 10, Faction.OfPlayer, Rot4.East);
		foreach (CompAttachTurret turret in shuttle.GetAllCompAttachTurrets())
		{
			Console.WriteLine($"Turret {turret.Props.turretID}: verbs cast by {turret.AttackVerb.caster.ThingID}, offset {turret.GetOffset}");
		}
		Thing mover = Spawn(moverDef, 30, 30, Faction.OfPlayer);
		CompAttachTurret moverTurret = Turrets(mover)[0];
		Console.WriteLine($"Mover turret: offset {moverTurret.GetOffset}, turned {((CompAttachTurret.Building_ProgrammableMover)mover).DrawExtraRotation}, at {moverTurret.GetRenderingPos}");

		// From the shuttle's cell (10, 10) the near raider has squared distance 29, within range
		// 10's limit of 100, and the far one 225, beyond it; the third stands 3 cells from the
		// mover.
		Pawn near = (Pawn)Spawn(pawnDef, 15, 12, pirates);
		Thing far = Spawn(pawnDef, 10, 25, pirates);
		Spawn(pawnDef, 33, 30, pirates);
		CompAttachTurret front = Turrets(shuttle)[0];
		Tick(10);
		Console.WriteLine($"Target {front.CurTarget} found; {far.ThingID}, out of range, ignored");
		while (!front.RotatingComplete())
		{
			Tick(20);
			Console.WriteLine($"Tick {Find.TickManager.TicksGame}: front turret at {front.CurRotation:F1} of {front.TargetRotation:F1}");
		}
		while (!near.DeadOrDowned)
		{
			Tick(1);
		}
		// An extra tick lets the turrets run once with the near raider already downed before the
		// state is printed.
		Tick(1);
		Console.WriteLine($"{near.ThingID} downed: target {front.CurTarget}; shuttle DrawPos {shuttle.DrawPos}; mover fired at {moverTurret.LastAttackedTarget.Thing?.ThingID ?? "nothing"}");
		float rotation = front.CurRotation;
		Tick(200);
		Console.WriteLine($"Idle: front turret swung from {rotation:F1} to {front.CurRotation:F1}");

		Prefs.DevMode = DebugSettings.godMode = true;
		Thing raider = Spawn(pawnDef, 12, 8, pirates);
		Console.WriteLine("Commands: " + string.Join(", ", shuttle.GetGizmos().OfType<Command>().Select(command => command.defaultLabel)));
		// The first press turns hold fire on and drops the target; the second press turns it off.
		Command(shuttle, "CommandHoldFire").ProcessInput();
		Tick(10);
		Console.WriteLine($"Hold fire {front.holdFire}: target {front.CurTarget}");
		Command(shuttle, "CommandHoldFire").ProcessInput();
		Command_Target target = (Command_Target)Command(shuttle, "Target");
		// Refused, since manual targets are limited to the weapon's range.
		target.ChooseTarget(far);
		Console.WriteLine($"Target {far.ThingID}, out of range: {front.CurTarget}");
		target.ChooseTarget(raider);
		Console.WriteLine($"Target {raider.ThingID}: {front.CurTarget}\n{Command(shuttle, "Debug").defaultDesc}");
		Command(shuttle, "Crease fire").ProcessInput();
		Console.WriteLine($"Crease fire: target {front.CurTarget}");
		target.ChooseTarget(raider);
		shuttle.Draw();
		shuttle.DrawExtraSelectionOverlays();
		GenDraw.drawn.ForEach(drawn => Console.WriteLine("Drawn: " + drawn));

		Turrets(shuttle)[1].holdFire = true;
		Tick(40);
		string save = Scribe.SaveGame();
		Scribe.LoadGame(save);
		Thing loaded = Find.CurrentMap.spawnedThings.First(thing => thing.def == shuttleDef);
		CompAttachTurret[] turrets = Turrets(loaded);
		Console.WriteLine($"Loaded: target {turrets[0].CurTarget} loaded: {Find.CurrentMap.spawnedThings.Contains(turrets[0].CurTarget.Thing)}, hold fire {turrets[0].holdFire}, {turrets[1].holdFire}, cast by the shuttle: {turrets[0].AttackVerb.caster == loaded}, saves the same: {Scribe.SaveGame() == save}");
		// Removing the front weapon's saved node checks that loading still gives that turret a
		// weapon whose verbs the shuttle casts.
		XElement withoutWeapon = XElement.Parse(save);
		withoutWeapon.Descendants("Turret_front_weapon").Remove();
		Scribe.LoadGame(withoutWeapon.ToString());
		loaded = Find.CurrentMap.spawnedThings.First(thing => thing.def == shuttleDef);
		Console.WriteLine($"Loaded without a weapon: made {Turrets(loaded)[0].AttackVerb.EquipmentSource.ThingID}, cast by the shuttle: {Turrets(loaded)[0].AttackVerb.caster == loaded}");
	}
}
