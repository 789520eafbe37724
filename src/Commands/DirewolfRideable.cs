/*
 * A rideable behavior that uses flight seats and only allows mounting through a driver seat's
 * selection box. On the client, each tick reads two hotkeys, falling back to F and R when they are
 * unbound. On a key's press edge, while the local player rides this entity, it sends an ability
 * request to GriffonMountedAbilities. Interaction and its help text are suppressed unless the
 * player may ride the companion, is aiming at a controllable seat's box, and no controllable seat
 * is occupied.
 */
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Commands;

public class DirewolfRideable : EntityBehaviorRideable
{
    private bool attackHeld;
    private bool grabHeld;

    public DirewolfRideable(Entity entity) : base(entity)
    {
    }

    public override void OnGameTick(float dt)
    {
        base.OnGameTick(dt);
        if (entity.Api is not ICoreClientAPI client) return;
        bool Down(string code, GlKeys fallback)
        {
            int key = client.Input.GetHotKeyByCode(code)?.CurrentMapping?.KeyCode ?? (int)fallback;
            // Key codes outside the raw key-state array, including negative ones, count as not
            // pressed.
            return key >= 0 && key < client.Input.KeyboardKeyStateRaw.Length &&
                client.Input.KeyboardKeyStateRaw[key];
        }
        bool attack = Down("fsw-griffon-attack", GlKeys.F);
        bool grab = Down("fsw-griffon-grab", GlKeys.R);
        if (client.World.Player?.Entity?.MountedOn?.Entity?.EntityId == entity.EntityId)
        {
            var abilities = client.ModLoader.GetModSystem<GriffonMountedAbilities>(true);
            // Requests an ability only on the tick a key goes from up to down. The held flags
            // below update even when not mounted.
            if (attack && !attackHeld) abilities?.RequestAbility(false);
            if (grab && !grabHeld) abilities?.RequestAbility(true);
        }
        attackHeld = attack;
        grabHeld = grab;
    }

    protected override IMountableSeat CreateSeat(string seatId, SeatConfig config)
        => new Flight.FlightRideableSeat(this, seatId, config);

    public bool IsDriverSelection(int index)
    {
        var boxes = entity.GetBehavior<EntityBehaviorSelectionBoxes>()?.selectionBoxes;
        // The selection index is one-based here: index 1 maps to boxes[0]. Zero and -1, which
        // means no selection, are rejected.
        if (index <= 0 || boxes == null || index > boxes.Length) return false;
        string point = boxes[index - 1].AttachPoint.Code;
        return (Seats ?? System.Array.Empty<IMountableSeat>()).Any(seat =>
            seat.Config.Controllable && (seat.Config.SelectionBox == point || seat.Config.APName == point));
    }

    public override void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
    {
        if (!FSWildsBehavior.CanRideCompanion(entity, byEntity))
        {
            // Blocks later behaviors as well, so a player who may not ride cannot interact by any
            // other route.
            handled = EnumHandling.PreventSubsequent;
            return;
        }

        int selectionIndex = (byEntity as EntityPlayer)?.EntitySelection?.SelectionBoxIndex ?? -1;
        // Runs the base mount logic only when the driver seat is free.
        if (IsDriverSelection(selectionIndex) &&
            !Seats.Any(seat => seat.Config.Controllable && seat.Passenger != null))
            base.OnInteract(byEntity, slot, hitPosition, mode, ref handled);
    }

    public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection selection, IClientPlayer player, ref EnumHandling handled)
    {
        if (!IsDriverSelection(selection.SelectionBoxIndex) ||
            !FSWildsBehavior.CanRideCompanion(entity, player.Entity) ||
            Seats.Any(seat => seat.Config.Controllable && seat.Passenger != null))
        {
            return [];
        }
        return base.GetInteractionHelp(world, selection, player, ref handled);
    }
}
