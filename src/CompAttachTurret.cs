/*
 * Mounts a weapon thing on its carrier and runs it as an autonomous turret. Each CompTick decays
 * recoil, drops targets that are no longer valid, fires when aimed and off cooldown, swings idly
 * when it has no target, searches for threats every 10 ticks, and then steps the rotation. The
 * weapon is made in PostSpawnSetup or after loading, and its verbs are pointed at the carrier.
 * Firing therefore needs the carrier to implement IHasCompAttachTurret, and the cast callback sets
 * the cooldown. Save keys carry the turret ID as a prefix, so several turrets on one thing keep
 * separate state.
 */
using System.Collections.Generic;
using System.Reflection;

using RimWorld;

using UnityEngine;

using Verse;
using Verse.AI;

namespace EponaAirship;

/// <summary>
/// Def-side settings read through Props. GetOffset picks among the offsets, the recoil values drive
/// the per-tick recoil decay, and rotationSpeed is both the per-tick turn step in degrees and the
/// base of the aiming tolerance.
/// </summary>
public class CompProperties_AttachTurret : CompProperties
{
	public ThingDef turretDef;

	public GraphicData graphicData;

	public TargetingParameters targetingParams = new TargetingParameters();

	public bool randomIdleRotating = true;

	public Vector3 defaultOffset = Vector3.zero;

	public Vector3 southOffset = Vector3.zero;

	public Vector3 northOffset = Vector3.zero;

	public Vector3 eastOffset = Vector3.zero;

	public Vector3 westOffset = Vector3.zero;

	public Vector3 drawOffset = Vector3.zero;

	/// <summary>
	/// Recoil starts at recoilDistance when a shot begins and drops by recoilRecoverSpeed each
	/// tick: with 0.2 and 0.05 it reaches zero after four ticks.
	/// </summary>
	public float recoilDistance = 0.2f;

	public float recoilRecoverSpeed = 0.05f;

	public AltitudeLayer altitudeLayer = (AltitudeLayer)18;

	/// <summary>
	/// Becomes the prefix of every save key, so each turret on one thing needs its own ID.
	/// </summary>
	public string turretID = "";

	public float rotationSpeed = 1f;

	public CompProperties_AttachTurret() => compClass = typeof(CompAttachTurret);
}

public class CompAttachTurret : ThingComp, IAttackTargetSearcher
{
	/// <summary>
	/// Unspawned weapon whose primary verb the turret fires. MakeWeapon creates it and it is saved
	/// deeply.
	/// </summary>
	private Thing _mainWeapon;

	private float _curRecoilDistance = 0f;

	private float _curRotation = 0f;

	private float _targetRotation = 0f;

	private TargetingParameters _targetParams;

	private Graphic _graphic;

	private LocalTargetInfo _curTarget = LocalTargetInfo.Invalid;

	private LocalTargetInfo _lastAttackedTarget;

	private int _lastAttackTargetTick;

	private float _cachedSquaredRange;

	private bool _squaredRangeCached = false;

	/// <summary>
	/// Game tick before which CanFire stays false. FireComplete sets it when a cast finishes.
	/// </summary>
	private int _cooldownUntilTick = 0;
	/// <summary>
	/// Starting at -1 lets the first idle swing happen at once.
	/// </summary>
	private int _nextIdleRotationTick = -1;
	public bool holdFire = false;

	// Manual control
	public bool ManualFire { get; set; } = false;

	/// <summary>
	/// When true, an invalid target is kept instead of cleared and no automatic search runs.
	/// ManualFire separately stops CompTick from firing on its own.
	/// </summary>
	public bool ManualTarget { get; set; } = false;

	public Thing Thing => parent;

	public Verb CurrentEffectiveVerb => AttackVerb;

	public LocalTargetInfo LastAttackedTarget
	{
		get
		{
			return _lastAttackedTarget;
		}
		set
		{
			_lastAttackedTarget = value;
		}
	}

	public int LastAttackTargetTick
	{
		get
		{
			return _lastAttackTargetTick;
		}
		set
		{
			_lastAttackTargetTick = value;
		}
	}

	/// <summary>
	/// Both properties go through _mainWeapon on every access, so the weapon must exist first.
	/// </summary>
	public CompEquippable WeaponEq => _mainWeapon.TryGetComp<CompEquippable>();

	public Verb AttackVerb => WeaponEq.PrimaryVerb;

	/// <summary>
	/// A value approximately equal to the current rotation is ignored, so the previous target angle
	/// stays.
	/// </summary>
	public float TargetRotation
	{
		get
		{
			return _targetRotation;
		}
		set
		{
			if (!Mathf.Approximately(value, _curRotation))
			{
				_targetRotation = value;
			}
		}
	}

	public float CurRotation
	{
		get
		{
			return _curRotation;
		}
		set
		{
			_curRotation = value;
		}
	}

	/// <summary>
	/// A mover gets defaultOffset whatever its facing, any other non-building gets zero, and a
	/// building uses the offset for its facing, with north as the fallback.
	/// </summary>
	public Vector3 GetOffset
	{
		get
		{
			if (parent is IProgrammableMover)
			{
				return Props.defaultOffset;
			}
			if (!(parent is Building))
			{
				return default(Vector3);
			}
			if (parent.Rotation == Rot4.East)
			{
				return Props.eastOffset;
			}
			if (parent.Rotation == Rot4.South)
			{
				return Props.southOffset;
			}
			if (parent.Rotation == Rot4.West)
			{
				return Props.westOffset;
			}
			return Props.northOffset;
		}
	}

	/// <summary>
	/// The offset is rotated by the carrier graphic's extra angle, so the turret follows a tilted
	/// sprite.
	/// </summary>
	public Vector3 GetRenderingPos
	{
		get
		{
			return parent.DrawPos + GetOffset.RotatedBy(parent.Graphic.DrawRotatedExtraAngleOffset);
		}
	}

	public Vector3 DrawOffset => GetOffset;

	/// <summary>
	/// Copies every public instance field into a fresh instance by reflection. Reference fields end
	/// up shared with the original, and null yields defaults.
	/// </summary>
	private static TargetingParameters CloneTargetingParameters(TargetingParameters original)
	{
		if (original == null)
		{
			return new TargetingParameters();
		}
		TargetingParameters targetingParameters = new TargetingParameters();
		FieldInfo[] fields = typeof(TargetingParameters).GetFields(BindingFlags.Instance | BindingFlags.Public);
		foreach (FieldInfo fieldInfo in fields)
		{
			fieldInfo.SetValue(targetingParameters, fieldInfo.GetValue(original));
		}
		return targetingParameters;
	}

	public CompProperties_AttachTurret Props => (CompProperties_AttachTurret)props;

	public LocalTargetInfo CurTarget
	{
		get
		{
			return _curTarget;
		}
		set
		{
			_curTarget = value;
		}
	}

	/// <summary>
	/// Squares the verb range once, the first time a verb exists, and never refreshes it.
	/// </summary>
	public float CachedSquaredRange
	{
		get
		{
			if (!_squaredRangeCached && AttackVerb != null)
			{
				_cachedSquaredRange = AttackVerb.EffectiveRange * AttackVerb.EffectiveRange;
				_squaredRangeCached = true;
			}
			return _cachedSquaredRange;
		}
	}

	/// <summary>
	/// Tolerance is 1.2 steps: with rotationSpeed 1, anything within 1.2 degrees counts as done.
	/// </summary>
	public bool RotatingComplete()
	{
		return Mathf.Abs(Mathf.DeltaAngle(CurRotation, TargetRotation)) <= Props.rotationSpeed * 1.2f;
	}

	/// <summary>
	/// Returns false without a valid target, so idle swings are stepped by TickRotateToTarget
	/// rather than snapped.
	/// </summary>
	private bool AimingComplete()
	{
		if (CurTarget != null && CurTarget.IsValid)
		{
			return Mathf.Abs(Mathf.DeltaAngle(CurRotation, GetVictimRotation())) <= Props.rotationSpeed * 1.2f;
		}
		return false;
	}

	// 炮塔朝向
	private float GetVictimRotation()
	{
		// Atan2(x, z) measures from +z toward +x, and the factor converts radians to degrees: a
		// target due east gives Atan2(1, 0) = π/2, that is 90. Without a target this returns
		// CurRotation, which the TargetRotation setter ignores, so an idle swing target survives.
		if (!CurTarget.IsValid)
		{
			return CurRotation;
		}
		Vector3 normalized = (CurTarget.Cell.ToVector3Shifted() - parent.DrawPos).normalized;
		return Mathf.Atan2(normalized.x, normalized.z) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// Dead or downed pawns fail at once. Range compares squared cell distance: with range 10, a
	/// target 8 east and 6 north gives 64 + 36 = 100 ≤ 100, so it passes.
	/// </summary>
	public bool TargetValid(LocalTargetInfo target, bool skipRange = false)
	{
		if (target.TryGetPawn(out var pawn) && pawn.DeadOrDowned)
		{
			return false;
		}
		bool inRange = true;
		if (!skipRange)
		{
			float effectiveRange = AttackVerb.EffectiveRange;
			inRange = parent.Position.DistanceToSquared(target.Cell) <= effectiveRange * effectiveRange;
		}
		return target.IsValid && !target.ThingDestroyed && !target.ThingDiscarded && inRange;
	}

	/// <summary>
	/// Every condition must hold: not holding fire, verb idle, cooldown passed, aimed, and target
	/// valid including range.
	/// </summary>
	public bool CanFire
	{
		get
		{
			if (holdFire)
			{
				return false;
			}
			return AttackVerb != null && AttackVerb.state == VerbState.Idle && Find.TickManager.TicksGame >= _cooldownUntilTick && AimingComplete() && TargetValid(CurTarget);
		}
	}

	/// <summary>
	/// Does nothing unless the carrier implements IHasCompAttachTurret.
	/// </summary>
	private void Fire(LocalTargetInfo target)
	{
		if (parent is not IHasCompAttachTurret)
		{
			return;
		}

		// The callback is attached before the cast starts, so the cooldown is set only when the
		// cast completes.
		AttackVerb.castCompleteCallback = delegate
		{
			FireComplete();
		};
		if (AttackVerb != null && AttackVerb.TryStartCastOn(target))
		{
			LastAttackedTarget = target;
			LastAttackTargetTick = Find.TickManager.TicksGame;
			_curRecoilDistance = Props.recoilDistance;
		}
	}

	/// <summary>
	/// Cooldown plus warmup, in ticks at 60 per second: 1.5 s and 0.5 s give now + 90 + 30 = now +
	/// 120.
	/// </summary>
	private void FireComplete()
	{
		_cooldownUntilTick = Find.TickManager.TicksGame + AttackVerb.verbProps.defaultCooldownTime.SecondsToTicks() + AttackVerb.verbProps.warmupTime.SecondsToTicks();
	}

	private void ClearTarget() => CurTarget = LocalTargetInfo.Invalid;

	/// <summary>
	/// Order matters: the target angle is refreshed before the clear, fire, idle and search steps,
	/// and rotation is stepped last so it uses this tick's TargetRotation.
	/// </summary>
	public override void CompTick()
	{
		base.CompTick();
		if (!parent.Spawned)
		{
			return;
		}

		if (_curRecoilDistance > 0f)
		{
			_curRecoilDistance -= Props.recoilRecoverSpeed;
			if (_curRecoilDistance < 0f)
			{
				_curRecoilDistance = 0f;
			}
		}
		TargetRotation = GetVictimRotation();
		// Under manual targeting an out-of-range or dead target is kept.
		if (!TargetValid(CurTarget) && !ManualTarget)
		{
			ClearTarget();
		}
		if (CurTarget.IsValid)
		{
			if (CanFire && AimingComplete() && !ManualFire)
			{
				Fire(CurTarget);
			}
		}
		else if (Props.randomIdleRotating && RotatingComplete() && !(_nextIdleRotationTick > Find.TickManager.TicksGame))
		{
			// Swings 55 to 130 degrees to a random side, then waits 180 to 300 ticks.
			TargetRotation = CurRotation + (Rand.Chance(0.5f) ? UnityEngine.Random.Range(-130f, -55f) : UnityEngine.Random.Range(55f, 130f));
			_nextIdleRotationTick = Find.TickManager.TicksGame + Rand.Range(180, 300);
		}
		// Searching only on every 10th tick of the parent's hash interval limits the cost of
		// scanning.
		if (CurTarget == null || (!CurTarget.IsValid && parent.IsHashIntervalTick(10) && !ManualTarget))
		{
			TrySearchNextTarget();
		}
		AttackVerb?.VerbTick();
		TickRotateToTarget();
	}

	/// <summary>
	/// A search that finds nothing leaves the current target unchanged.
	/// </summary>
	public void TrySearchNextTarget()
	{
		if (!parent.Spawned || holdFire)
		{
			return;
		}
		LocalTargetInfo target = AttackTargetFinder.BestShootTargetFromCurrentPosition(this, TargetScanFlags.NeedThreat | TargetScanFlags.NeedAutoTargetable)?.Thing;
		if (target.IsValid)
		{
			CurTarget = target;
		}
	}

	/// <summary>
	/// Steps by rotationSpeed until aimed at the target, then locks onto TargetRotation.
	/// </summary>
	private void TickRotateToTarget()
	{
		if (!AimingComplete())
		{
			CurRotation = Mathf.MoveTowardsAngle(CurRotation, TargetRotation, Props.rotationSpeed);
		}
		else
		{
			CurRotation = TargetRotation;
		}
	}

	public override IEnumerable<Gizmo> CompGetGizmosExtra()
	{
		foreach (Gizmo gizmo in base.CompGetGizmosExtra())
		{
			yield return gizmo;
		}
		// Hold fire is offered only to the player faction, and turning it on also drops the
		// current target.
		if (parent.Faction == Faction.OfPlayer)
		{
			yield return new Command_Toggle
			{
				defaultLabel = "CommandHoldFire".Translate(),
				defaultDesc = "CommandHoldFireDesc".Translate(),
				icon = ContentFinder<Texture2D>.Get("UI/Commands/HoldFire"),
				hotKey = KeyBindingDefOf.Misc6,
				toggleAction = delegate
				{
					holdFire = !holdFire;
					if (holdFire)
					{
						ClearTarget();
					}
				},
				isActive = () => holdFire
			};
		}
		// Sets the target without a TargetValid check, so an out-of-range choice is cleared next
		// tick unless ManualTarget is on.
		yield return new Command_Target
		{
			defaultLabel = $"Target {GetHashCode()}",
			icon = AttackVerb.UIIcon,
			targetingParams = _targetParams,
			action = delegate (LocalTargetInfo target)
			{
				CurTarget = target;
			}
		};

		yield return new Command_Action
		{
			defaultLabel = "Crease fire",
			defaultDesc = "S",
			icon = AttackVerb.UIIcon,
			action = () => ClearTarget()
		};
		if (Prefs.DevMode)
		{
			yield return new Command_Action
			{
				defaultLabel = $"Debug: {CanFire}",
				defaultDesc = $"Target: {_curTarget}\n" +
							$"Target Valid: {TargetValid(_curTarget)}\n" +
							$"Weapon Range: {AttackVerb.EffectiveRange:F1}\n" +
							$"CanFire: {CanFire}\n" +
							$"Weapon Rot: {CurRotation}, target Rot: {TargetRotation};",
				action = delegate
				{

				}
			};
		}
	}

	/// <summary>
	/// Makes the carrier the caster of every weapon verb, which the burst-shot patch relies on when
	/// it matches the caster.
	/// </summary>
	private void UpdateGunVerbs()
	{
		List<Verb> allVerbs = _mainWeapon.TryGetComp<CompEquippable>().AllVerbs;
		for (int i = 0; i < allVerbs.Count; i++)
		{
			allVerbs[i].caster = parent;
		}
	}

	public override void PostDrawExtraSelectionOverlays()
	{
		base.PostDrawExtraSelectionOverlays();
		GenDraw.DrawCircleOutline(GetRenderingPos, AttackVerb.EffectiveRange);
	}

	/// <summary>
	/// MakeWeapon must run before UpdateGunVerbs, which reads _mainWeapon.
	/// </summary>
	public override void PostSpawnSetup(bool respawningAfterLoad)
	{
		base.PostSpawnSetup(respawningAfterLoad);
		MakeWeapon();
		SpawnHolder();
		UpdateGunVerbs();
		if (string.IsNullOrEmpty(Props.turretID))
		{
			Log.Warning("Turret ID is empty! Save & load may fail.");
		}

		// Manual targeting accepts only cells within the weapon's horizontal range of the carrier.
		_targetParams = new TargetingParameters
		{
			validator = (TargetInfo targ) => targ.IsValid &&
				(targ.Cell - parent.Position).LengthHorizontal <= AttackVerb.EffectiveRange
		};
	}

	/// <summary>
	/// The graphic is built once from the verb's icon texture and drawn facing West, with
	/// CurRotation as its extra angle. In god mode the target is highlighted and a red line is
	/// drawn to it.
	/// </summary>
	public override void PostDraw()
	{
		GraphicData graphicData = Props.graphicData;
		if (_graphic == null)
		{
			_graphic = GraphicDatabase.Get(graphicData.graphicClass, AttackVerb.UIIcon,
				graphicData.shaderType.Shader, graphicData.drawSize, graphicData.color, graphicData.colorTwo, graphicData,
				graphicData.shaderParameters);
		}
		_graphic.drawSize = graphicData.drawSize;
		_graphic.DrawWorker(GetRenderingPos, Rot4.West, parent.def, parent, CurRotation);
		if (!DebugSettings.godMode)
		{
			return;
		}
		if (CurTarget.IsValid)
		{
			GenDraw.DrawTargetHighlight(CurTarget.Cell);
			GenDraw.DrawLineBetween(GetRenderingPos, CurTarget.Cell.ToVector3(), SimpleColor.Red, 0.2f);
		}
	}

	public override void PostExposeData()
	{
		base.PostExposeData();
		string prefix = "Turret_" + (Props.turretID ?? "anon_");

		Scribe_TargetInfo.Look(ref _curTarget, prefix + "_target");
		Scribe_Values.Look(ref _cooldownUntilTick, prefix + "_cooldown", 0);
		Scribe_Deep.Look(ref _mainWeapon, prefix + "_weapon");
		Scribe_Values.Look(ref _nextIdleRotationTick, prefix + "_nextIdleRotationTick");
		Scribe_Values.Look(ref holdFire, prefix + "_holdFire");

		// After loading, a missing or destroyed weapon is rebuilt; PostSpawnSetup then reassigns
		// its verbs.
		if (Scribe.mode == LoadSaveMode.PostLoadInit &&
			_mainWeapon.DestroyedOrNull())
		{
			MakeWeapon();
		}
	}

	private void SpawnHolder()
	{
	}

	/// <summary>
	/// Keeps an existing weapon, so repeated calls do not replace it.
	/// </summary>
	private void MakeWeapon()
	{
		if (!_mainWeapon.DestroyedOrNull())
		{
			return;
		}
		_mainWeapon = ThingMaker.MakeThing(Props.turretDef);
	}

	/// <summary>
	/// Implemented by carriers. The burst-shot patch calls SetWeaponDrawPosForWeapon before each
	/// shot and ReturnDrawPos after it.
	/// </summary>
	public interface IHasCompAttachTurret
	{
		void SetWeaponDrawPosForWeapon(CompAttachTurret weapon);
		void ReturnDrawPos();

		IEnumerable<CompAttachTurret> GetAllCompAttachTurrets();
	}

	/// <summary>
	/// Carriers with this marker make GetOffset use defaultOffset.
	/// </summary>
	internal interface IProgrammableMover
	{
		float DrawExtraRotation { get; }
	}

	public class Building_ProgrammableMover : Building, IProgrammableMover
	{
		public float DrawExtraRotation => Graphic.DrawRotatedExtraAngleOffset;
	}
}
