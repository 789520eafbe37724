/*
 * Harmony postfix bodies that pass combat events to FswCompanionUtil.NotifyOwnerCombat, keyed by
 * the player's UID. One fires when a player attacks an agent. The other fires when a player takes
 * positive damage from another entity, and passes true as the extra flag.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel.Commands;

public static class FswCompanionCombatHooks
{
    public static void DidAttackPostfix(EntityAgent __instance, DamageSource source, EntityAgent targetEntity)
    {
        if (__instance is not EntityPlayer player || player.Player == null || targetEntity == null) return;
        FswCompanionUtil.NotifyOwnerCombat(player.Player.PlayerUID, targetEntity, __instance.World);
    }

    public static void PlayerHurtPostfix(EntityPlayer __instance, DamageSource damageSource, float damage)
    {
        if (__instance?.Player == null || damageSource == null || damage <= 0f) return;
        // Prefers the cause entity and falls back to the direct source; self-inflicted damage is
        // ignored below.
        Entity attacker = damageSource.GetCauseEntity() ?? damageSource.SourceEntity;
        if (attacker == null || attacker.EntityId == __instance.EntityId) return;
        FswCompanionUtil.NotifyOwnerCombat(__instance.Player.PlayerUID, attacker, __instance.World, true);
    }
}
