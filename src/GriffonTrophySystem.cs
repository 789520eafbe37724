/*
 * Hooks the harvestable behavior's drop generation on the server so that dead lorrivel creatures
 * also yield a head trophy item. The prefix records whether drops already existed, and the postfix
 * adds the trophy only if drops were newly generated by that call. TrophyCode maps entity code and
 * appearance values to the item code. The patch is removed under its own id when the system is
 * disposed.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel;

public class GriffonTrophySystem : ModSystem
{
    private const string PatchId = "lorrivel.griffontrophies";
    private Harmony patches;
    public override void StartServerSide(ICoreServerAPI api)
    {
        patches = new Harmony(PatchId);
        patches.Patch(AccessTools.Method(typeof(EntityBehaviorHarvestable), "GenerateDrops"),
            prefix: new HarmonyMethod(typeof(GriffonTrophySystem), nameof(BeforeDrops)),
            postfix: new HarmonyMethod(typeof(GriffonTrophySystem), nameof(AfterDrops)));
    }
    /// <summary>
    /// Harmony passes this out value to the postfix as __state. It holds whether drops were
    /// generated before this call.
    /// </summary>
    private static void BeforeDrops(EntityBehaviorHarvestable __instance, out bool __state) => __state = __instance.DropsGenerated;
    private static void AfterDrops(EntityBehaviorHarvestable __instance, bool __state)
    {
        Entity entity = __instance.entity;
        // Skips the trophy if drops existed beforehand, none were made, the entity is still alive,
        // or it belongs to another domain. This way the trophy is added once per harvest.
        if (__state || !__instance.DropsGenerated || entity.Alive || entity.Code.Domain != "lorrivel") return;
        // "textureIndex" supplies the skin number. The eye and spot values are the ones set by the
        // markings behavior.
        string code = TrophyCode(entity.Code.Path, entity.WatchedAttributes.GetInt("textureIndex"), entity.WatchedAttributes.GetInt(BehaviorGriffonMarkings.EyeKey), entity.WatchedAttributes.GetBool(BehaviorGriffonMarkings.SpotsKey));
        if (code == null) return;
        Item item = entity.World.GetItem(new AssetLocation("lorrivel", code));
        if (item == null)
        {
            entity.World.Logger.Error("Unable to resolve head trophy {0} for {1}", code, entity.Code);
            return;
        }
        ItemStack stack = new ItemStack(item, 1);
        // The trophy goes into the first empty harvest slot. If no slot is empty, it is dropped in
        // the world at the entity.
        foreach (ItemSlot slot in __instance.Inventory)
            if (slot.Empty) { slot.Itemstack = stack; slot.MarkDirty(); return; }
        entity.World.SpawnItemEntity(stack, entity.Pos.XYZ, null);
    }

    /// <summary>
    /// Example: "griffon-wild-male" with skin 10, eye 3 and spots gives "griffon-head-8-3-spotted",
    /// because skin is clamped to 0 to 8. "direwolf-female" with skin 5 gives "direwolf-head-5".
    /// Any unlisted code returns null, so no trophy is given.
    /// </summary>
    public static string TrophyCode(string entityCode, int skin, int eye = 0, bool spots = false) => entityCode switch
    {
        "griffon-wild-male" or "griffon-wild-female" or "griffon-tamed-male" or "griffon-tamed-female" =>
            $"griffon-head-{Math.Clamp(skin, 0, 8)}-{Math.Clamp(eye, 0, 6)}-{(spots ? "spotted" : "plain")}",
        "tame-direwolf-male" or "tame-direwolf-female" or "direwolf-male" or "direwolf-female" => $"direwolf-head-{Math.Clamp(skin, 0, 13)}",
        "hellboar-male" => $"hellboar-male-head-{Math.Clamp(skin, 0, 7)}",
        _ => null
    };

    public override void Dispose()
    {
        // Removes only the patches made under this id.
        patches?.UnpatchAll(PatchId);
        base.Dispose();
    }
}
