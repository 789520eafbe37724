/*
 * Helpers for identifying this mod's companions, detecting tamed entities by several independent
 * signals, and pointing an owner's nearby companions at a combat target.
 */
using System.Linq;
using System.Reflection;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace LorriVel.Commands
{
	public static class FswCompanionUtil
	{
		/// <summary>
		/// Needs both the "lorrivel" domain and FSWildsBehavior. A null entity or code
		/// returns false.
		/// </summary>
		public static bool IsFswCompanion(Entity entity)
		{
			// A "game" domain entity returns false here even if it carries FSWildsBehavior.
			if (entity == null || entity.Code == null || entity.Code.Domain != "lorrivel") return false;
			if (entity.GetBehavior<FSWildsBehavior>() != null) return true;
			return false;
		}

		public static void NotifyOwnerCombat(string ownerUid, Entity target, IWorldAccessor world, bool ownerAttacked = false)
		{
			if (string.IsNullOrEmpty(ownerUid) || target == null || world == null) return;
			Entity owner = world.PlayerByUid(ownerUid)?.Entity;
			if (owner == null) return;
			// Searches 80 blocks horizontally and 40 vertically around the owner, not around the
			// target.
			Entity[] around = world.GetEntitiesAround(owner.Pos.XYZ, 80f, 40f, e => e != null && IsFswCompanion(e));
			for (int i = 0; i < around.Length; i++)
			{
				FSWildsBehavior behavior = around[i].GetBehavior<FSWildsBehavior>();
				// Only companions whose stored owner uid matches this owner are redirected;
				// ownerAttacked is passed through unchanged.
				if (behavior != null && around[i].WatchedAttributes.GetString("fswCompanionOwnerUid") == ownerUid) behavior.SetDefensiveCombatTarget(target, ownerAttacked);
			}
		}

		public static bool IsTamedEntity(Entity entity)
		{
			if (entity == null) return false;
			string code = entity.Code?.Path ?? "";
			// Code-path heuristics: "wolf-tamed", "tame-fox" and "taming-pen" all match.
			if (code.EndsWith("-tamed") || code.Contains("-tamed-") || code.StartsWith("tame-") || code.Contains("-tames-") || code.StartsWith("taming")) return true;
			if (entity.WatchedAttributes.GetTreeAttribute("ownedby") != null) return true;
			if (!string.IsNullOrEmpty(entity.WatchedAttributes.GetString("guardedPlayerUid"))) return true;
			if (!string.IsNullOrEmpty(entity.WatchedAttributes.GetString("fswCompanionOwnerUid"))) return true;
			// Already covered by the ownedby check above, so this only matters if that check
			// returned false.
			try { if (entity.GetBehavior<EntityBehaviorOwnable>() != null && entity.WatchedAttributes.GetTreeAttribute("ownedby") != null) return true; } catch { }
			try
			{
				object properties = entity.Properties;
				// Tags is read by reflection; a value that is not a string[] is skipped.
				PropertyInfo tagsProperty = properties?.GetType().GetProperty("Tags", BindingFlags.Instance | BindingFlags.Public);
				string[] tags = tagsProperty?.GetValue(properties) as string[];
				if (tags != null) for (int i = 0; i < tags.Length; i++) if (tags[i] == "tamed") return true;
			}
			catch { }
			return false;
		}
	}
}
