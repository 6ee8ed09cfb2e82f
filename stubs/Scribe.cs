/*
 * Stand-in for the game's save system (Verse's Scribe): writes the map's things and their comps'
 * values to XML and reads them back in the game's passes (loading vars, resolving references,
 * post-load init), then spawns the loaded things again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Verse;

public enum LoadSaveMode
{
	Inactive,
	Saving,
	LoadingVars,
	ResolvingCrossRefs,
	PostLoadInit
}

public static class Scribe
{
	public static LoadSaveMode mode;
	internal static XElement curNode;
	internal static readonly Dictionary<string, Thing> loadedThings = new();

	public static string SaveGame()
	{
		mode = LoadSaveMode.Saving;
		XElement root = curNode = new XElement("game");
		Find.TickManager.ExposeData();
		foreach (Thing thing in Find.CurrentMap.spawnedThings)
		{
			SaveThing("thing", thing);
		}
		mode = LoadSaveMode.Inactive;
		return root.ToString();
	}

	public static void LoadGame(string xml)
	{
		Current.Game = new Game();
		XElement root = XElement.Parse(xml);
		List<XElement> nodes = root.Elements("thing").ToList();
		Thing[] things = new Thing[nodes.Count];
		foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
		{
			mode = pass;
			curNode = root;
			Find.TickManager.ExposeData();
			for (int i = 0; i < nodes.Count; i++)
			{
				things[i] = LoadThing(nodes[i], things[i]);
			}
		}
		mode = LoadSaveMode.Inactive;
		loadedThings.Clear();
		foreach (Thing thing in things)
		{
			GenSpawn.Spawn(thing, thing.Position, Find.CurrentMap, thing.Rotation, respawningAfterLoad: true);
		}
	}

	internal static void SaveThing(string label, Thing thing)
	{
		XElement node = new XElement(label, new XAttribute("def", thing.def.defName));
		curNode.Add(node);
		ExposeUnder(node, thing);
	}

	// The first pass makes the thing from the node's def and registers it for references.
	internal static Thing LoadThing(XElement node, Thing thing)
	{
		if (mode == LoadSaveMode.LoadingVars)
		{
			thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed((string)node.Attribute("def")));
		}
		ExposeUnder(node, thing);
		if (mode == LoadSaveMode.LoadingVars)
		{
			loadedThings[thing.ThingID] = thing;
		}
		return thing;
	}

	private static void ExposeUnder(XElement node, Thing thing)
	{
		XElement parent = curNode;
		curNode = node;
		thing.ExposeData();
		curNode = parent;
	}
}

public static class Scribe_Values
{
	public static void Look<T>(ref T value, string label, T defaultValue = default)
	{
		if (Scribe.mode == LoadSaveMode.Saving)
		{
			// Every value is written here; the game's Scribe_Values skips a value equal to its
			// default unless forced.
			Scribe.curNode.Add(new XElement(label, Convert.ToString(value, CultureInfo.InvariantCulture)));
		}
		else if (Scribe.mode == LoadSaveMode.LoadingVars)
		{
			string text = Scribe.curNode.Element(label)?.Value;
			value = text == null ? defaultValue
				: typeof(T) == typeof(IntVec3) ? (T)(object)IntVec3.FromString(text)
				: (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}

// A cell comes back in the first pass; a thing comes back as the loaded thing of its ID when references are resolved.
public static class Scribe_TargetInfo
{
	public static void Look(ref LocalTargetInfo value, string label)
	{
		if (Scribe.mode == LoadSaveMode.Saving)
		{
			Scribe.curNode.Add(new XElement(label, value.HasThing ? new XAttribute("thing", value.Thing.ThingID) : value.Cell.ToString()));
			return;
		}
		XElement node = Scribe.curNode.Element(label);
		string thingID = (string)node?.Attribute("thing");
		if (Scribe.mode == LoadSaveMode.LoadingVars && thingID == null)
		{
			value = node == null ? LocalTargetInfo.Invalid : IntVec3.FromString(node.Value);
		}
		else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && thingID != null)
		{
			value = Scribe.loadedThings.GetValueOrDefault(thingID);
		}
	}
}

public static class Scribe_Deep
{
	public static void Look<T>(ref T target, string label) where T : Thing
	{
		if (Scribe.mode == LoadSaveMode.Saving)
		{
			if (target != null)
			{
				Scribe.SaveThing(label, target);
			}
			return;
		}
		XElement node = Scribe.curNode.Element(label);
		// A missing node leaves the target as it was here; the game writes a null marker for a
		// null thing and loads a missing node as null.
		if (node != null)
		{
			target = (T)Scribe.LoadThing(node, target);
		}
	}
}
