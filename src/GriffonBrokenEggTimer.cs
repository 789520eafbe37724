/*
 * Removes an entity 30 seconds after its timer behavior starts ticking on the server, and
 * registers that behavior under "griffonbrokeneggtimer".
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel;

public class GriffonBrokenEggTimerRegistration : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterEntityBehaviorClass("griffonbrokeneggtimer", typeof(GriffonBrokenEggTimer));
    }
}

public class GriffonBrokenEggTimer : EntityBehavior
{
    /// <summary>
    /// Kept only in memory, so a new instance of this behavior starts counting from zero.
    /// </summary>
    private float elapsedSeconds;
    private bool expired;

    public GriffonBrokenEggTimer(Entity entity) : base(entity) { }
    public override string PropertyName() => "griffonbrokeneggtimer";

    public override void OnGameTick(float deltaTime)
    {
        if (expired || entity.World.Side != EnumAppSide.Server) return;
        elapsedSeconds += deltaTime;
        if (elapsedSeconds >= 30f)
        {
            // Set before Die so later ticks do not call Die again.
            expired = true;
            entity.Die(EnumDespawnReason.Removed);
        }
    }
}
