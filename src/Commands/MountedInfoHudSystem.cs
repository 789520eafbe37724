/*
 * Hides the client's block-and-entity info HUD while it would show the lorrivel-domain entity the
 * local player is riding. On client start it looks up the HUD's ShouldReceiveRenderEvents method
 * by reflection and attaches FilterMountInfo as a Harmony postfix. The postfix reads the HUD's
 * currentEntity field and turns a true result to false when ShouldHide matches that entity to the
 * rider's mount. The static clientApi lets the static postfix reach the player and is cleared on
 * dispose.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel.Commands;

public class MountedInfoHudSystem : ModSystem
{
    const string PatchId = "lorrivel.mountedinfohud";
    static ICoreClientAPI? clientApi;

    Harmony? patches;

    public override void StartClientSide(ICoreClientAPI api)
    {
        clientApi = api;

        // If the type or method cannot be found by name, startup throws rather than running
        // without the filter.
        Type? hudType = AccessTools.TypeByName("Vintagestory.Client.NoObf.HudElementBlockAndEntityInfo");
        MethodInfo? render = hudType == null
            ? null
            : AccessTools.DeclaredMethod(hudType, "ShouldReceiveRenderEvents");

        if (render == null)
        {
            throw new InvalidOperationException("Cannot find the mounted information HUD render hook.");
        }

        patches = new Harmony(PatchId);
        patches.Patch(
            render,
            postfix: new HarmonyMethod(typeof(MountedInfoHudSystem), nameof(FilterMountInfo))
        );
    }

    public static bool ShouldHide(EntityAgent? rider, Entity? viewed)
    {
        Entity? mount = rider?.MountedOn?.Entity;
        return mount != null
            && viewed != null
            && mount.Code?.Domain == "lorrivel"
            && mount.EntityId == viewed.EntityId;
    }

    private static void FilterMountInfo(Entity? ___currentEntity, ref bool __result)
    {
        if (
            __result
            && ShouldHide(
                clientApi?.World.Player?.Entity,
                ___currentEntity
            )
        )
        {
            __result = false;
        }
    }

    public override void Dispose()
    {
        // Removes only the patches registered under this mod's Harmony id.
        patches?.UnpatchAll(PatchId);
        clientApi = null;
        base.Dispose();
    }
}
