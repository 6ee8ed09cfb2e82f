using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

using HarmonyLib;

using RimWorld;

using UnityEngine;

using Verse;

using Xunit;

using static EponaAirship.Example;

// The game's state is static and Harmony patches the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EponaAirship.Tests;

public class JobTests
{
	private readonly Faction pirates;
	private readonly Building_DrawPosableShuttle shuttle;
	private readonly CompAttachTurret front, rear;

	public JobTests()
	{
		NewGame();
		pirates = Find.FactionManager.Named("Pirates");
		shuttle = (Building_DrawPosableShuttle)Spawn(shuttleDef, 10, 10, Faction.OfPlayer, Rot4.East);
		(front, rear) = (Turrets(shuttle)[0], Turrets(shuttle)[1]);
	}

	private static T Field<T>(CompAttachTurret turret, string name) => (T)typeof(CompAttachTurret).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(turret);

	/// <summary>
	/// Points the console at a fresh writer, so the lines written while action runs, each logged
	/// shot included, come back as one string.
	/// </summary>
	private static string Output(Action action)
	{
		StringWriter writer = new();
		Console.SetOut(writer);
		action();
		return writer.ToString();
	}

	private Thing Raider(int x, int z) => Spawn(pawnDef, x, z, pirates);

	[Fact]
	public void ModLoadPatchesTryCastNextBurstShot()
	{
		Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Verb), "TryCastNextBurstShot"));
		Assert.Equal("solnevex.EponaShipMod", Assert.Single(patches.Prefixes).owner);
		Assert.Equal("Postfix", Assert.Single(patches.Postfixes).PatchMethod.Name);
	}

	[Fact]
	public void TurretSetupMountsWeaponOnCarrierAndLimitsManualTargetToRange()
	{
		Assert.All(new[] { front, rear }, turret => Assert.All(turret.WeaponEq.AllVerbs, verb => Assert.Same(shuttle, verb.caster)));
		Assert.Contains("Turret ID is empty", Output(() => Spawn(moverDef, 30, 30, Faction.OfPlayer)));
		Command_Target target = (Command_Target)Command(shuttle, "Target");
		// (20, 0, 10) lies exactly 10 cells east, the weapon's range, and is taken; (21, 0, 10) at
		// 11 cells is refused, so the first stays.
		target.ChooseTarget(new IntVec3(20, 0, 10));
		target.ChooseTarget(new IntVec3(21, 0, 10));
		Assert.Equal(new IntVec3(20, 0, 10), front.CurTarget.Cell);
	}

	[Fact]
	public void TargetingPicksNearestHostileThreatInRange()
	{
		// The player's pawn is not hostile, the raiders 8 and 6 cells away are in range and the
		// one 11 cells north is not, so the raider at (16, 10) is nearest.
		Spawn(pawnDef, 12, 10, Faction.OfPlayer);
		Raider(18, 10);
		Thing nearest = Raider(16, 10);
		Raider(10, 21);
		Tick(10);
		Assert.Same(nearest, front.CurTarget.Thing);
	}

	[Fact]
	public void TargetValidChecksRangeBoundaryAndDeadOrDowned()
	{
		// (18, 0, 16) is 8 and 6 cells off, a squared distance of exactly 100, so on the range;
		// (19, 0, 16) gives 117 and passes only when range is skipped.
		Assert.True(front.TargetValid(new IntVec3(18, 0, 16)));
		Assert.False(front.TargetValid(new IntVec3(19, 0, 16)));
		Assert.True(front.TargetValid(new IntVec3(19, 0, 16), skipRange: true));
		Thing pawn = Raider(12, 10);
		// 75 damage leaves 25 of 100 hit points, downed since 25 times 4 is 100; 25 more leaves 0,
		// dead and destroyed.
		pawn.TakeDamage(75);
		Assert.False(front.TargetValid(pawn));
		pawn.TakeDamage(25);
		Assert.False(front.TargetValid(pawn));
	}

	[Fact]
	public void ManualTargetKeepsInvalidTargetAndStopsSearchAsHoldFireDoes()
	{
		Raider(15, 10);
		// A manual target keeps even an out-of-range cell and, like hold fire on the rear turret,
		// stops the search; one tick after manual targeting ends, a new target replaces the cell.
		front.ManualTarget = true;
		front.CurTarget = new IntVec3(30, 0, 10);
		rear.holdFire = true;
		Tick(10);
		Assert.Equal(new IntVec3(30, 0, 10), front.CurTarget.Cell);
		Assert.False(rear.CurTarget.IsValid);
		front.ManualTarget = false;
		Tick(1);
		Assert.NotEqual(new IntVec3(30, 0, 10), front.CurTarget.Cell);
	}

	[Fact]
	public void AimingStepsByRotationSpeedThenLocks()
	{
		front.ManualTarget = true;
		front.CurTarget = new IntVec3(14, 0, 14);
		// The turret turns one degree a tick toward its 45-degree aim, so it stands at 44 after 44
		// ticks and at exactly 45 on the next.
		Tick(44);
		Assert.Equal(44f, front.CurRotation, 3);
		Tick(1);
		Assert.Equal(45f, front.CurRotation);
	}

	[Fact]
	public void IdleTurretSwings55To130DegreesEvery180To300Ticks()
	{
		// After one tick the idle turret has chosen a swing of 55 to 130 degrees and a next swing
		// tick of 180 to 299; at tick 180 it has reached the swing, and by tick 300 it has chosen
		// another.
		Tick(1);
		float swing = front.TargetRotation;
		Assert.InRange(Math.Abs(swing), 55f, 130f);
		Assert.InRange(Field<int>(front, "_nextIdleRotationTick"), 180, 299);
		Tick(179);
		Assert.Equal(swing, front.CurRotation);
		Tick(120);
		Assert.NotEqual(swing, front.TargetRotation);
	}

	[Fact]
	public void FiringStartsRecoilAndSetsCooldownWhenTheCastCompletes()
	{
		Raider(15, 10);
		rear.holdFire = true;
		string shots = Output(() =>
		{
			while (front.AttackVerb.state == VerbState.Idle)
			{
				Tick(1);
			}
			Assert.Equal(0.2f, Field<float>(front, "_curRecoilDistance"));
			Tick(1);
			Assert.Equal(0.15f, Field<float>(front, "_curRecoilDistance"), 4);
			while (front.AttackVerb.state != VerbState.Idle)
			{
				Tick(1);
			}
		});
		Assert.Equal(3, shots.Split("shoots").Length - 1);
		int cooldown = Field<int>(front, "_cooldownUntilTick");
		// The stub advances the counter after the ticking, so the burst ended at TicksGame - 1;
		// the cooldown ends 90 plus 30 ticks after that, the verb is still idle at that tick and
		// bursts on the next.
		Assert.Equal(Find.TickManager.TicksGame - 1 + 90 + 30, cooldown);
		Tick(cooldown - Find.TickManager.TicksGame);
		Assert.Equal(VerbState.Idle, front.AttackVerb.state);
		Tick(1);
		Assert.Equal(VerbState.Bursting, front.AttackVerb.state);
	}

	[Fact]
	public void CanFireNeedsAimAndNoHoldFireAndManualFireStopsFiring()
	{
		front.CurTarget = Raider(15, 10);
		front.ManualFire = true;
		// With ManualFire the turret cannot fire before it is aimed; at 90 degrees toward the
		// raider due east it can, yet five ticks later the verb is still idle.
		Assert.False(front.CanFire);
		front.CurRotation = 90f;
		Assert.True(front.CanFire);
		Tick(5);
		Assert.Equal(VerbState.Idle, front.AttackVerb.state);
		front.holdFire = true;
		Assert.False(front.CanFire);
	}

	[Fact]
	public void EachShotLeavesFromTheFiringTurretAndDrawPosIsRestored()
	{
		Raider(10, 16);
		string shots = Output(() => Tick(200));
		// Each shot's position is the shuttle's draw position plus the firing turret's offset,
		// never the bare draw position, and afterwards the draw position is (10.5, 0, 10.5) again.
		Assert.Contains($"shoots from {shuttle.DrawPos + front.GetOffset}", shots);
		Assert.Contains($"shoots from {shuttle.DrawPos + rear.GetOffset}", shots);
		Assert.DoesNotContain($"shoots from {shuttle.DrawPos}", shots);
		Assert.Equal(new Vector3(10.5f, 0f, 10.5f), shuttle.DrawPos);
	}

	[Theory]
	[InlineData(0, 0f, 1.5f)]
	[InlineData(1, 1.5f, 0f)]
	[InlineData(2, 0f, -1.5f)]
	[InlineData(3, -1.5f, 0f)]
	public void OffsetFollowsTheBuildingsFacing(int rotation, float x, float z)
	{
		shuttle.Rotation = new Rot4(rotation);
		Assert.Equal(new Vector3(x, 0f, z), front.GetOffset);
	}

	[Fact]
	public void CarriersListTurretsAndMoverUsesDefaultOffsetTurnedByItsGraphicAndNeverFires()
	{
		Assert.Equal(new[] { front, rear }, shuttle.GetAllCompAttachTurrets());
		Thing mover = Spawn(moverDef, 30, 30, Faction.OfPlayer, Rot4.East);
		CompAttachTurret turret = Turrets(mover)[0];
		// Facing east, the mover's turret keeps the default offset (0, 0, 1); turned 30 degrees
		// this is (0.5, 0, 0.87), which added to the draw position (30.5, 0, 30.5) gives (31.00,
		// 0.00, 31.37).
		Assert.Equal(new Vector3(0f, 0f, 1f), turret.GetOffset);
		Assert.Equal(30f, ((CompAttachTurret.Building_ProgrammableMover)mover).DrawExtraRotation);
		Assert.Equal("(31.00, 0.00, 31.37)", turret.GetRenderingPos.ToString());
		Raider(33, 30);
		Assert.DoesNotContain("shoots", Output(() => Tick(300)));
		ThingWithComps other = new() { def = moverDef };
		other.InitializeComps();
		Assert.Equal(Vector3.zero, Turrets(other)[0].GetOffset);
	}

	[Fact]
	public void CommandsHoldFireTargetCeaseFireAndDebug()
	{
		front.CurTarget = new IntVec3(12, 0, 10);
		Command_Toggle holdFire = (Command_Toggle)Command(shuttle, "CommandHoldFire");
		holdFire.ProcessInput();
		Assert.True(holdFire.isActive());
		Assert.False(front.CurTarget.IsValid);
		holdFire.ProcessInput();
		Assert.False(front.holdFire);
		front.CurTarget = new IntVec3(12, 0, 10);
		Command(shuttle, "Crease fire").ProcessInput();
		Assert.False(front.CurTarget.IsValid);
		Func<string> labels = () => string.Concat(shuttle.GetGizmos().Select(gizmo => ((Command)gizmo).defaultLabel));
		Assert.DoesNotContain("Debug", labels());
		Prefs.DevMode = true;
		Assert.Contains("Weapon Range: 10.0", Command(shuttle, "Debug").defaultDesc);
		shuttle.SetFaction(pirates);
		Assert.DoesNotContain("HoldFire", labels());
	}

	[Fact]
	public void DrawingPlacesTurretGraphicAndGodModeTargetLineAndRangeCircle()
	{
		front.CurRotation = 45f;
		front.CurTarget = new IntVec3(12, 0, 8);
		shuttle.Draw();
		// The graphic sits at the draw position (10.5, 0, 10.5) plus the east offset (1.5, 0, 0);
		// in god mode the red line runs from there to the target cell's corner (12, 0, 8), and the
		// range circle has radius 10.
		Assert.Equal("Things/TurretGun at (12.00, 0.00, 10.50) facing West turned 45.0", GenDraw.drawn[0]);
		Assert.Equal(2, GenDraw.drawn.Count);
		GenDraw.drawn.Clear();
		DebugSettings.godMode = true;
		shuttle.Draw();
		shuttle.DrawExtraSelectionOverlays();
		Assert.Equal("highlight (12, 0, 8)", GenDraw.drawn[1]);
		Assert.Equal("Red line from (12.00, 0.00, 10.50) to (12.00, 0.00, 8.00)", GenDraw.drawn[2]);
		Assert.Equal("circle at (12.00, 0.00, 10.50) radius 10.0", GenDraw.drawn[4]);
	}

	[Fact]
	public void SaveAndLoadRestoresEachTurretAndRebuildsAMissingWeapon()
	{
		Raider(15, 10);
		rear.holdFire = true;
		// After 150 ticks the front turret has a target and a cooldown tick; loading must point
		// that target at the reloaded raider, keep the cooldown and each hold-fire flag, make the
		// loaded shuttle the caster and save back to the same text.
		Tick(150);
		string save = Scribe.SaveGame();
		Scribe.LoadGame(save);
		Thing loaded = Find.CurrentMap.spawnedThings.Single(thing => thing.def == shuttleDef);
		CompAttachTurret[] turrets = Turrets(loaded);
		Assert.Same(Find.CurrentMap.spawnedThings.OfType<Pawn>().Single(), turrets[0].CurTarget.Thing);
		Assert.NotEqual(0, Field<int>(turrets[0], "_cooldownUntilTick"));
		Assert.Equal(Field<int>(front, "_cooldownUntilTick"), Field<int>(turrets[0], "_cooldownUntilTick"));
		Assert.Equal((false, true), (turrets[0].holdFire, turrets[1].holdFire));
		Assert.Same(loaded, turrets[0].AttackVerb.caster);
		Assert.Equal(save, Scribe.SaveGame());
		XElement withoutWeapon = XElement.Parse(save);
		withoutWeapon.Descendants("Turret_front_weapon").Remove();
		Scribe.LoadGame(withoutWeapon.ToString());
		loaded = Find.CurrentMap.spawnedThings.Single(thing => thing.def == shuttleDef);
		Assert.Same(loaded, Turrets(loaded)[0].AttackVerb.caster);
		loaded.Destroy();
		Assert.DoesNotContain(loaded, Find.CurrentMap.spawnedThings);
	}
}
