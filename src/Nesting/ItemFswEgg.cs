/*
 * An egg item that, when a player uses it on a block, spawns an egg entity whose growth stage
 * matches the incubation progress stored on the stack. The client and server run the same
 * placement checks, so both stop default handling. Only the server picks the stage, creates and
 * positions the entity, copies progress and chick data through RestoreProgress, and takes one egg
 * outside creative mode.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

public class ItemFswEgg : ItemCreature
{
    /// <summary>
    /// Back-dates the start time by the stored elapsed hours so incubation resumes where the stack
    /// left off; negative progress counts as zero, and a stored chick tree is cloned rather than
    /// shared.
    /// </summary>
    public static void RestoreProgress(ItemStack stack, Entity egg, double nowHours)
    {
        var elapsed = Math.Max(0, stack.Attributes.GetDouble(EntityBehaviorFswEgg.ProgressKey));
        egg.WatchedAttributes.SetDouble(EntityBehaviorFswEgg.StartKey, nowHours - elapsed);
        egg.WatchedAttributes.SetDouble(EntityBehaviorFswEgg.ProgressKey, elapsed);
        var chick = stack.Attributes["chick"];
        if (chick != null) egg.WatchedAttributes[EntityBehaviorFswEgg.ChickKey] = chick.Clone();
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
        EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (!firstEvent || blockSel == null || slot.Empty || byEntity is not EntityPlayer player) return;
        var world = byEntity.World;
        // Uses the clicked position itself when it was already offset, otherwise the neighbouring
        // block on the clicked face.
        var pos = blockSel.DidOffset ? blockSel.Position.Copy() : blockSel.Position.AddCopy(blockSel.Face);
        if (!world.Claims.TryAccess(player.Player, pos, EnumBlockAccessFlags.BuildOrBreak)) return;
        // Blocks with a Replaceable value below 6000 refuse the egg.
        if (world.BlockAccessor.GetBlock(pos).Replaceable < 6000) return;
        handHandling = EnumHandHandling.PreventDefault;
        if (world.Side != EnumAppSide.Server) return;

        var stages = Attributes["stageEntities"].AsArray<string>(null, "game");
        var days = Math.Max(0.001, Attributes["incubationDays"].AsDouble(12));
        var progress = Math.Max(0, slot.Itemstack.Attributes.GetDouble(EntityBehaviorFswEgg.ProgressKey)) / (days * 24);
        // Example: 3 stages and 12 days (288 hours) with 150 hours stored give 0.52 and stage 1;
        // 300 hours would give 3, capped to the last stage 2.
        var stage = Math.Min(stages.Length - 1, (int)(progress * stages.Length));
        var type = world.GetEntityType(new AssetLocation(stages[stage]));
        if (type == null) return;
        var entity = world.ClassRegistry.CreateEntity(type);
        if (entity == null) return;

        entity.Pos.SetPos(pos.X + 0.5, pos.Y, pos.Z + 0.5);
        entity.Pos.Dimension = pos.dimension;
        // Spawned facing back toward the placing player.
        entity.Pos.Yaw = byEntity.Pos.Yaw + GameMath.PI;
        entity.PositionBeforeFalling.Set(entity.Pos.X, entity.Pos.Y, entity.Pos.Z);
        entity.Attributes.SetString("origin", "playerplaced");
        RestoreProgress(slot.Itemstack, entity, world.Calendar.TotalHours);
        world.SpawnEntity(entity);
        if (player.Player.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
    }
}
