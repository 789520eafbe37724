/*
 * When an entity dies on the server, it has a 50% chance to spawn a "lorrivel:griffon-egg-broken"
 * entity 0.25 blocks above the body, given a small random drift.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel;

public class GriffonNestShellDrop : EntityBehavior
{
    private bool dropped;

    public GriffonNestShellDrop(Entity entity) : base(entity) { }
    public override string PropertyName() => "griffonnestshelldrop";

    public override void OnEntityDeath(DamageSource damageSourceForDeath)
    {
        if (dropped || entity.World.Side != EnumAppSide.Server) return;
        // Set before the roll so that a second death event does not roll again.
        dropped = true;
        if (entity.World.Rand.NextDouble() >= 0.5) return;
        EntityProperties type = entity.World.GetEntityType(new AssetLocation("lorrivel:griffon-egg-broken"));
        if (type == null) return;
        Entity shell = entity.World.ClassRegistry.CreateEntity(type);
        shell.Pos.SetFrom(entity.Pos);
        shell.Pos.Y += 0.25;
        // Horizontal motion is random within plus or minus 0.02 on X and Z, with a fixed upward
        // push of 0.04.
        shell.Pos.Motion.Set((entity.World.Rand.NextDouble() - 0.5) * 0.04, 0.04, (entity.World.Rand.NextDouble() - 0.5) * 0.04);
        entity.World.SpawnEntity(shell);
    }
}
