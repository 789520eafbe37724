/*
 * Lets a player pick up a griffon egg entity by interacting with it. The server gives the player
 * one "lorrivel:creature-griffon-egg" item, or drops it beside the entity if the inventory can't
 * take it, and then removes the egg entity.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace LorriVel;

public class GriffonEggPickupRegistration : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterEntityBehaviorClass("griffoneggpickup", typeof(GriffonEggPickupBehavior));
    }
}

public class GriffonEggPickupBehavior : EntityBehavior
{
    /// <summary>
    /// Set once the item is handed out, so any further interaction falls through to the default
    /// handling.
    /// </summary>
    private bool collecting;

    public GriffonEggPickupBehavior(Entity entity) : base(entity) { }
    public override string PropertyName() => "griffoneggpickup";

    public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
    {
        if (mode != EnumInteractMode.Interact || collecting)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
            return;
        }
        if (byEntity is not EntityPlayer player || player.Player == null)
        {
            base.OnInteract(byEntity, itemslot, hitPosition, mode, ref handled);
            return;
        }
        // Claimed on both sides so the client does not run default interaction, but only the
        // server creates the item.
        handled = EnumHandling.PreventDefault;
        if (entity.World.Side != EnumAppSide.Server) return;
        Item egg = entity.World.GetItem(new AssetLocation("lorrivel:creature-griffon-egg"));
        if (egg == null) return;
        collecting = true;
        ItemStack stack = new ItemStack(egg, 1);
        // If the give fails and items are left over, the rest is dropped 0.2 blocks above the
        // entity instead of being lost.
        if (!player.Player.InventoryManager.TryGiveItemstack(stack, true) && stack.StackSize > 0)
            entity.World.SpawnItemEntity(stack, entity.Pos.XYZ.Add(0, 0.2, 0), null);
        entity.Die(EnumDespawnReason.Removed);
    }
}
