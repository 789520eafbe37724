/*
 * Registers the companion entity behaviors and, on the server only, two AI tasks and Harmony
 * patches on combat methods. Attack and player-hurt postfixes forward to the companion combat
 * hooks. A damage prefix cancels hits dealt by owned companions on targets they may not attack.
 * Patches are removed on dispose, and the growth behavior copies companion state to the adult
 * before the base growth logic runs.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel.Commands;

public class FSWildsCommandSystem : ModSystem
{
    const string PatchId = "lorrivel.commands";

    Harmony harmony;

    public override void Start(ICoreAPI api)
    {
        api.RegisterEntityBehaviorClass("fswildsbehavior", typeof(FSWildsBehavior));
        api.RegisterEntityBehaviorClass("fswcommandgrow", typeof(FswCommandGrow));

        if (api is ICoreServerAPI serverApi)
        {
            ApiTaskAdditions.RegisterAiTask<AiTaskFswFollowOwner>(serverApi, "fswfollowowner");
            ApiTaskAdditions.RegisterAiTask<AiTaskFswCompanionAssist>(serverApi, "fswcompanionassist");
            // The client never sets harmony, so the null-conditional call in Dispose skips
            // unpatching there.
            harmony = InstallCombatHooks();
        }
    }

    public static Harmony InstallCombatHooks()
    {
        var patch = new Harmony(PatchId);
        try
        {
            patch.Patch(
                AccessTools.Method(typeof(EntityAgent), nameof(EntityAgent.DidAttack), new[] { typeof(DamageSource), typeof(EntityAgent) }),
                postfix: new HarmonyMethod(typeof(FswCompanionCombatHooks), nameof(FswCompanionCombatHooks.DidAttackPostfix)));
            patch.Patch(
                AccessTools.Method(typeof(EntityPlayer), nameof(EntityPlayer.OnHurt), new[] { typeof(DamageSource), typeof(float) }),
                postfix: new HarmonyMethod(typeof(FswCompanionCombatHooks), nameof(FswCompanionCombatHooks.PlayerHurtPostfix)));
            patch.Patch(
                AccessTools.Method(typeof(Entity), nameof(Entity.ReceiveDamage), new[] { typeof(DamageSource), typeof(float) }),
                prefix: new HarmonyMethod(typeof(FSWildsCommandSystem), nameof(FSWildsCommandSystem.ProtectTargets)));
            return patch;
        }
        catch
        {
            patch.UnpatchAll(PatchId);
            throw;
        }
    }

    static bool ProtectTargets(Entity __instance, DamageSource damageSource, float damage, ref bool __result)
    {
        // Zero or negative damage and healing always pass through unchanged.
        if (damage <= 0 || damageSource?.Type == EnumDamageType.Heal) return true;

        // Falls back to the direct source entity when no cause entity is found.
        var source = damageSource?.GetCauseEntity() ?? damageSource?.SourceEntity;
        // Only entities with the behavior and a non-empty owner uid are treated as companions.
        if (source?.GetBehavior<FSWildsBehavior>() is null ||
            string.IsNullOrEmpty(source.WatchedAttributes.GetString("fswCompanionOwnerUid")))
        {
            return true;
        }

        if (FSWildsBehavior.CanAttack(source, __instance, false)) return true;

        // Returning false skips the original ReceiveDamage, and setting __result to false reports
        // that no damage was taken.
        __result = false;
        return false;
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(PatchId);
        base.Dispose();
    }
}

public class FswCommandGrow : EntityBehaviorGrow
{
    public FswCommandGrow(Entity entity) : base(entity)
    {
    }

    protected override void BecomeAdult(Entity adult, bool keepTextureIndex)
    {
        // The juvenile's state is copied and prepared before the base call, while it is still
        // available.
        FSWildsBehavior.CopyState(entity, adult);
        FswCompanionMapSystem.PrepareGrowth(entity);
        base.BecomeAdult(adult, keepTextureIndex);
    }
}
