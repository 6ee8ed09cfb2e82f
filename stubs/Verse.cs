/*
 * Stand-in for the game's Verse namespace (the host program is not rebuilt): defs, things and
 * comps, spawning and ticking, verbs with warmup, burst and cooldown, targets, commands and
 * logging do their plain work; drawing calls are recorded in GenDraw.drawn, not rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using RimWorld;

using UnityEngine;

using Verse.AI;

namespace Verse;

public abstract class Mod
{
	protected Mod(ModContentPack content)
	{
	}
}

public class ModContentPack
{
}

public class Def
{
	public string defName;
}

public class ThingDef : Def
{
	public Type thingClass = typeof(ThingWithComps);
	public List<CompProperties> comps = new();
	public List<VerbProperties> verbs = new();
	public GraphicData graphicData;
	public Texture2D uiIcon;
	public int maxHitPoints = 100;
}

public class ShaderTypeDef : Def
{
	public Shader Shader => new();
}

public class KeyBindingDef : Def
{
}

public static class KeyBindingDefOf
{
	public static KeyBindingDef Misc6 = new() { defName = "Misc6" };
}

public static class DefDatabase<T> where T : Def
{
	private static readonly Dictionary<string, T> defs = new();

	public static void Add(T def) => defs[def.defName] = def;

	/// <summary>
	/// A name that is not registered throws here; the game's GetNamed logs an error and returns
	/// null.
	/// </summary>
	public static T GetNamed(string defName) => defs[defName];
}

public static class Log
{
	public static void Message(string text) => Console.WriteLine(text);

	public static void Warning(string text) => Console.WriteLine("Warning: " + text);
}

public static class Prefs
{
	public static bool DevMode;
}

public static class DebugSettings
{
	public static bool godMode;
}

public static class Rand
{
	private static readonly System.Random random = new();

	public static bool Chance(float chance) => random.NextDouble() < chance;

	public static int Range(int min, int max) => random.Next(min, max);
}

public static class Gen
{
	public static int SecondsToTicks(this float seconds) => (int)Math.Round(60f * seconds);

	/// <summary>
	/// Gives the key back unchanged in this stub; the game returns the text for that key in the
	/// active language.
	/// </summary>
	public static string Translate(this string key) => key;

	// Turns the vector clockwise, seen from above, by angle degrees around the y axis.
	public static Vector3 RotatedBy(this Vector3 v, float angle)
	{
		float rad = angle * MathF.PI / 180f;
		return new Vector3(v.x * MathF.Cos(rad) + v.z * MathF.Sin(rad), v.y, v.z * MathF.Cos(rad) - v.x * MathF.Sin(rad));
	}
}

public struct IntVec3
{
	public int x, y, z;

	public IntVec3(int x, int y, int z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static IntVec3 Invalid => new(-1000, -1000, -1000);

	public bool IsValid => y >= 0;

	public float LengthHorizontal => MathF.Sqrt(x * x + z * z);

	public Vector3 ToVector3() => new(x, y, z);

	public Vector3 ToVector3Shifted() => new(x + 0.5f, y, z + 0.5f);

	public int DistanceToSquared(IntVec3 b) => (x - b.x) * (x - b.x) + (z - b.z) * (z - b.z);

	public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

	public override string ToString() => $"({x}, {y}, {z})";

	public static IntVec3 FromString(string text)
	{
		int[] parts = text.Trim('(', ')').Split(',').Select(int.Parse).ToArray();
		return new IntVec3(parts[0], parts[1], parts[2]);
	}
}

public struct Rot4
{
	public int AsInt;

	public Rot4(int rot) => AsInt = rot;

	public static Rot4 North => new(0);

	public static Rot4 East => new(1);

	public static Rot4 South => new(2);

	public static Rot4 West => new(3);

	public static bool operator ==(Rot4 a, Rot4 b) => a.AsInt == b.AsInt;

	public static bool operator !=(Rot4 a, Rot4 b) => a.AsInt != b.AsInt;

	public override bool Equals(object obj) => obj is Rot4 other && this == other;

	public override int GetHashCode() => AsInt;

	public override string ToString() => new[] { "North", "East", "South", "West" }[AsInt];
}

public enum DestroyMode
{
	Vanish,
	KillFinalize
}

public enum AltitudeLayer
{
}

public enum SimpleColor
{
	Red
}

public class Thing
{
	private static int nextID;

	public ThingDef def;
	public int thingIDNumber = nextID++;
	public int HitPoints;
	public IntVec3 Position;
	public Rot4 Rotation;

	public Map Map { get; private set; }

	public bool Spawned => Map != null;

	public bool Destroyed { get; private set; }

	public Faction Faction { get; private set; }

	public string ThingID => def.defName + thingIDNumber;

	public virtual Vector3 DrawPos => Position.ToVector3Shifted();

	public virtual Graphic Graphic => def.graphicData?.Graphic;

	public void SetFaction(Faction faction) => Faction = faction;

	public bool HostileTo(Thing other) => Faction != null && Faction.HostileTo(other.Faction);

	public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
	{
		Map = map;
		map.spawnedThings.Add(this);
	}

	public virtual void Tick()
	{
	}

	public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
	{
		Destroyed = true;
		Map?.spawnedThings.Remove(this);
		Map = null;
	}

	public void TakeDamage(int amount)
	{
		HitPoints -= amount;
		if (HitPoints <= 0)
		{
			Destroy(DestroyMode.KillFinalize);
		}
	}

	public virtual void ExposeData()
	{
		int rotation = Rotation.AsInt;
		string faction = Faction?.name;
		Scribe_Values.Look(ref thingIDNumber, "id");
		Scribe_Values.Look(ref Position, "position");
		Scribe_Values.Look(ref rotation, "rotation");
		Scribe_Values.Look(ref HitPoints, "hitPoints");
		Scribe_Values.Look(ref faction, "faction");
		if (Scribe.mode == LoadSaveMode.LoadingVars)
		{
			Rotation = new Rot4(rotation);
			Faction = Find.FactionManager.Named(faction);
		}
	}
}

public class ThingWithComps : Thing
{
	private readonly List<ThingComp> comps = new();

	public void InitializeComps()
	{
		foreach (CompProperties props in def.comps)
		{
			ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
			comp.parent = this;
			comps.Add(comp);
			comp.Initialize(props);
		}
	}

	public IEnumerable<T> GetComps<T>() => comps.OfType<T>();

	public IEnumerable<Gizmo> GetGizmos() => comps.SelectMany(comp => comp.CompGetGizmosExtra());

	public override void SpawnSetup(Map map, bool respawningAfterLoad)
	{
		base.SpawnSetup(map, respawningAfterLoad);
		comps.ForEach(comp => comp.PostSpawnSetup(respawningAfterLoad));
	}

	public override void Tick() => comps.ForEach(comp => comp.CompTick());

	public void Draw() => comps.ForEach(comp => comp.PostDraw());

	public void DrawExtraSelectionOverlays() => comps.ForEach(comp => comp.PostDrawExtraSelectionOverlays());

	public override void ExposeData()
	{
		base.ExposeData();
		comps.ForEach(comp => comp.PostExposeData());
	}
}

public class Building : ThingWithComps
{
}

public class Pawn : ThingWithComps, IAttackTarget
{
	public bool Dead => HitPoints <= 0;

	/// <summary>
	/// Downed here means a quarter of max hit points or fewer, and dead means none left; the game
	/// judges both from the pawn's health and body parts.
	/// </summary>
	public bool Downed => !Dead && HitPoints * 4 <= def.maxHitPoints;

	public bool DeadOrDowned => Dead || Downed;

	public Thing Thing => this;

	public bool ThreatDisabled => DeadOrDowned;
}

public static class ThingUtility
{
	public static bool DestroyedOrNull(this Thing thing) => thing == null || thing.Destroyed;

	public static T TryGetComp<T>(this Thing thing) => thing is ThingWithComps withComps ? withComps.GetComps<T>().FirstOrDefault() : default;

	/// <summary>
	/// Adds the raw ID number to the tick; the game adds a hash of it, so things spread over the
	/// interval differently.
	/// </summary>
	public static bool IsHashIntervalTick(this Thing thing, int interval) => (Find.TickManager.TicksGame + thing.thingIDNumber) % interval == 0;
}

public static class ThingMaker
{
	public static Thing MakeThing(ThingDef def)
	{
		Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
		thing.def = def;
		thing.HitPoints = def.maxHitPoints;
		(thing as ThingWithComps)?.InitializeComps();
		return thing;
	}
}

public static class GenSpawn
{
	public static Thing Spawn(Thing thing, IntVec3 cell, Map map, Rot4 rotation, bool respawningAfterLoad = false)
	{
		thing.Position = cell;
		thing.Rotation = rotation;
		thing.SpawnSetup(map, respawningAfterLoad);
		return thing;
	}
}

public class CompProperties
{
	public Type compClass = typeof(ThingComp);
}

public class ThingComp
{
	public ThingWithComps parent;
	public CompProperties props;

	public virtual void Initialize(CompProperties props) => this.props = props;

	public virtual void PostSpawnSetup(bool respawningAfterLoad)
	{
	}

	public virtual void CompTick()
	{
	}

	public virtual IEnumerable<Gizmo> CompGetGizmosExtra() => Enumerable.Empty<Gizmo>();

	public virtual void PostDraw()
	{
	}

	public virtual void PostDrawExtraSelectionOverlays()
	{
	}

	public virtual void PostExposeData()
	{
	}
}

// Makes a verb for each of the weapon def's verb properties, cast by the weapon until it is mounted.
public class CompEquippable : ThingComp
{
	public List<Verb> AllVerbs { get; } = new();

	public Verb PrimaryVerb => AllVerbs.Find(verb => verb.verbProps.isPrimary);

	public override void Initialize(CompProperties props)
	{
		base.Initialize(props);
		foreach (VerbProperties verbProps in parent.def.verbs)
		{
			Verb verb = (Verb)Activator.CreateInstance(verbProps.verbClass);
			verb.verbProps = verbProps;
			verb.caster = verb.EquipmentSource = parent;
			AllVerbs.Add(verb);
		}
	}
}

public class VerbProperties
{
	public Type verbClass = typeof(Verb_Shoot);
	public bool isPrimary = true;
	public float range;
	public float warmupTime;
	public float defaultCooldownTime;
	public int burstShotCount = 1;
	public int ticksBetweenBurstShots;
	public int damage = 10;
}

public enum VerbState
{
	Idle,
	Bursting
}

// A started cast waits out the warmup, then fires the burst's shots with ticksBetweenBurstShots between them; when the burst ends or a shot fails the verb is idle again and castCompleteCallback runs.
public abstract class Verb
{
	public Thing caster;
	public ThingWithComps EquipmentSource;
	public VerbProperties verbProps;
	public VerbState state;
	public Action castCompleteCallback;
	protected LocalTargetInfo currentTarget;
	private int burstShotsLeft;
	private int ticksToNextBurstShot;

	public float EffectiveRange => verbProps.range;

	public Texture2D UIIcon => EquipmentSource.def.uiIcon;

	public bool TryStartCastOn(LocalTargetInfo castTarg)
	{
		if (state != VerbState.Idle || !castTarg.IsValid)
		{
			return false;
		}
		currentTarget = castTarg;
		state = VerbState.Bursting;
		burstShotsLeft = verbProps.burstShotCount;
		// This stub makes every caster wait out the warmup inside the verb; in the game only a
		// pawn caster warms up there, and for any other caster the burst starts at once.
		ticksToNextBurstShot = verbProps.warmupTime.SecondsToTicks();
		return true;
	}

	public void VerbTick()
	{
		if (state == VerbState.Bursting && --ticksToNextBurstShot <= 0)
		{
			TryCastNextBurstShot();
		}
	}

	// Kept out of line so that a Harmony patch on it takes effect.
	[MethodImpl(MethodImplOptions.NoInlining)]
	protected void TryCastNextBurstShot()
	{
		if (TryCastShot() && --burstShotsLeft > 0)
		{
			ticksToNextBurstShot = verbProps.ticksBetweenBurstShots;
			return;
		}
		state = VerbState.Idle;
		castCompleteCallback?.Invoke();
	}

	protected abstract bool TryCastShot();
}

public class Verb_Shoot : Verb
{
	protected override bool TryCastShot()
	{
		if (!currentTarget.IsValid || currentTarget.ThingDestroyed)
		{
			return false;
		}
		Log.Message($"Tick {Find.TickManager.TicksGame}: {caster.ThingID} shoots from {caster.DrawPos} at {currentTarget}");
		// Damage lands at once and always hits in this stub; the game's shot launches a projectile
		// that can miss.
		currentTarget.Thing?.TakeDamage(verbProps.damage);
		return true;
	}
}

public struct LocalTargetInfo
{
	private readonly Thing thingInt;
	private readonly IntVec3 cellInt;

	public LocalTargetInfo(Thing thing)
	{
		thingInt = thing;
		cellInt = IntVec3.Invalid;
	}

	public LocalTargetInfo(IntVec3 cell)
	{
		thingInt = null;
		cellInt = cell;
	}

	public static LocalTargetInfo Invalid => new(IntVec3.Invalid);

	public Thing Thing => thingInt;

	public bool HasThing => thingInt != null;

	public bool IsValid => thingInt != null || cellInt.IsValid;

	public IntVec3 Cell => thingInt?.Position ?? cellInt;

	public bool ThingDestroyed => thingInt != null && thingInt.Destroyed;

	// The stand-in keeps no destroyed thing for later use, so a destroyed thing is discarded.
	public bool ThingDiscarded => ThingDestroyed;

	public bool TryGetPawn(out Pawn pawn)
	{
		pawn = thingInt as Pawn;
		return pawn != null;
	}

	public static implicit operator LocalTargetInfo(Thing thing) => new(thing);

	public static implicit operator LocalTargetInfo(IntVec3 cell) => new(cell);

	// True when the target is that very thing, so no target equals null.
	public static bool operator ==(LocalTargetInfo a, Thing b) => a.HasThing && a.thingInt == b;

	public static bool operator !=(LocalTargetInfo a, Thing b) => !(a == b);

	public override bool Equals(object obj) => base.Equals(obj);

	public override int GetHashCode() => base.GetHashCode();

	public override string ToString() => thingInt?.ThingID ?? (cellInt.IsValid ? cellInt.ToString() : "Invalid");
}

public struct TargetInfo
{
	private readonly LocalTargetInfo target;

	public TargetInfo(LocalTargetInfo target) => this.target = target;

	public bool IsValid => target.IsValid;

	public IntVec3 Cell => target.Cell;
}

public class Map
{
	public readonly List<Thing> spawnedThings = new();
}

public class TickManager
{
	private int ticksGameInt;

	public int TicksGame => ticksGameInt;

	public void DoSingleTick()
	{
		foreach (Thing thing in Find.CurrentMap.spawnedThings.ToList())
		{
			thing.Tick();
		}
		// The count goes up after the things tick here, while the game raises it before ticking
		// them, so TicksGame read during a tick is one lower in this stub.
		ticksGameInt++;
	}

	public void ExposeData() => Scribe_Values.Look(ref ticksGameInt, "ticksGame");
}

public class Game
{
	public readonly TickManager tickManager = new();
	public readonly FactionManager factionManager = new();
	public readonly Map map = new();
}

public static class Current
{
	public static Game Game;
}

public static class Find
{
	public static TickManager TickManager => Current.Game.tickManager;

	public static FactionManager FactionManager => Current.Game.factionManager;

	public static Map CurrentMap => Current.Game.map;
}

public abstract class Gizmo
{
}

public class Command : Gizmo
{
	public string defaultLabel;
	public string defaultDesc;
	public Texture2D icon;
	public KeyBindingDef hotKey;

	public virtual void ProcessInput()
	{
	}
}

public class Command_Action : Command
{
	public Action action;

	public override void ProcessInput() => action();
}

public class Command_Toggle : Command
{
	public Action toggleAction;
	public Func<bool> isActive;

	public override void ProcessInput() => toggleAction();
}

public class Command_Target : Command
{
	public TargetingParameters targetingParams;
	public Action<LocalTargetInfo> action;

	// Stands in for the game's targeter: the player's pick is taken only when the targeting parameters accept it.
	public void ChooseTarget(LocalTargetInfo target)
	{
		if (targetingParams.CanTarget(new TargetInfo(target)))
		{
			action(target);
		}
	}
}

public class ShaderParameter
{
}

public class GraphicData
{
	public Type graphicClass = typeof(Graphic);
	public ShaderTypeDef shaderType = new();
	public Vector2 drawSize = new(1f, 1f);
	public Color color;
	public Color colorTwo;
	public List<ShaderParameter> shaderParameters;
	public float drawRotatedExtraAngleOffset;
	private Graphic cachedGraphic;

	/// <summary>
	/// This stub passes no texture; the game's graphic data hands its texture path to the graphic
	/// database.
	/// </summary>
	public Graphic Graphic => cachedGraphic ??= GraphicDatabase.Get(graphicClass, null, shaderType.Shader, drawSize, color, colorTwo, this, shaderParameters);
}

public class Graphic
{
	public GraphicData data;
	public Texture2D texture;
	public Vector2 drawSize;

	public float DrawRotatedExtraAngleOffset => data?.drawRotatedExtraAngleOffset ?? 0f;

	public virtual void DrawWorker(Vector3 loc, Rot4 rot, ThingDef thingDef, Thing thing, float extraRotation)
	{
		GenDraw.drawn.Add($"{texture?.name} at {loc} facing {rot} turned {extraRotation:F1}");
	}
}

public static class GraphicDatabase
{
	public static Graphic Get(Type graphicClass, Texture2D texture, Shader shader, Vector2 drawSize, Color color, Color colorTwo, GraphicData data, List<ShaderParameter> shaderParameters)
	{
		Graphic graphic = (Graphic)Activator.CreateInstance(graphicClass);
		graphic.data = data;
		graphic.texture = texture;
		graphic.drawSize = drawSize;
		return graphic;
	}
}

public static class ContentFinder<T> where T : Texture2D, new()
{
	/// <summary>
	/// Never fails and makes a new texture named after the path on each call; the game loads the
	/// asset and reports one that is missing.
	/// </summary>
	public static T Get(string itemPath) => new() { name = itemPath };
}

public static class GenDraw
{
	public static readonly List<string> drawn = new();

	public static void DrawCircleOutline(Vector3 center, float radius) => drawn.Add($"circle at {center} radius {radius:F1}");

	public static void DrawTargetHighlight(LocalTargetInfo target) => drawn.Add($"highlight {target}");

	public static void DrawLineBetween(Vector3 a, Vector3 b, SimpleColor color, float lineWidth) => drawn.Add($"{color} line from {a} to {b}");
}
