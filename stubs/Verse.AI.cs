/*
 * Stand-in for the game's target finding (Verse.AI): the nearest spawned hostile threat within
 * the searcher's verb range.
 */
using System;
using System.Linq;

namespace Verse.AI;

public interface IAttackTarget
{
	Thing Thing { get; }

	bool ThreatDisabled { get; }
}

public interface IAttackTargetSearcher
{
	Thing Thing { get; }

	Verb CurrentEffectiveVerb { get; }

	LocalTargetInfo LastAttackedTarget { get; }

	int LastAttackTargetTick { get; }
}

[Flags]
public enum TargetScanFlags
{
	NeedThreat = 1,
	NeedAutoTargetable = 2
}

public static class AttackTargetFinder
{
	public static IAttackTarget BestShootTargetFromCurrentPosition(IAttackTargetSearcher searcher, TargetScanFlags flags)
	{
		Thing thing = searcher.Thing;
		float range = searcher.CurrentEffectiveVerb.EffectiveRange;
		// Checks only hostility, the threat flag and range; the game's finder also requires line
		// of sight.
		return thing.Map.spawnedThings.OfType<IAttackTarget>()
			.Where(target => target.Thing.HostileTo(thing) && !(flags.HasFlag(TargetScanFlags.NeedThreat) && target.ThreatDisabled)
				&& thing.Position.DistanceToSquared(target.Thing.Position) <= range * range)
			.OrderBy(target => thing.Position.DistanceToSquared(target.Thing.Position))
			.FirstOrDefault();
	}
}
