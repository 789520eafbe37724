using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Flight.Behavior;

/// <summary>
/// Flight for griffons. The flying state lives in watched attributes, so the client's
/// FlyingEntityAgent.ApplyGravity agrees with the server's. A flying entity steers toward its
/// flight target on each server tick.
/// </summary>
public class BehaviorFlight : EntityBehavior
{
    public const string FlyingKey = "fswFlying";

    private Vec3d flightTarget;
    private long holdGroundUntilMs;
    private float flySpeed = 8f;
    private float landSpeed = 4f;

    public BehaviorFlight(Entity entity) : base(entity) { }
    public override string PropertyName() => "fswflight";

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        // Speeds are in blocks per second.
        flySpeed = attributes["flySpeed"].AsFloat(8f);
        landSpeed = attributes["landSpeed"].AsFloat(4f);
    }

    public bool IsFlying => entity.WatchedAttributes.GetBool(FlyingKey);

    /// <summary>Doubles the flight speed while set.</summary>
    public bool Sprinting { get; set; }

    public void SetFlying(bool flying)
    {
        // Take-off is refused while the entity holds the ground for nesting.
        if (flying && entity.World.ElapsedMilliseconds < holdGroundUntilMs) return;
        if (flying == IsFlying) return;
        entity.WatchedAttributes.SetBool(FlyingKey, flying);
        entity.WatchedAttributes.MarkPathDirty(FlyingKey);
        if (!flying) { flightTarget = null; StopFlightMotion(); }
    }

    public void SetFlightTarget(Vec3d target) => flightTarget = target?.Clone();
    public void ClearFlightTarget() => flightTarget = null;
    public void StopFlightMotion() => entity.Pos.Motion.Set(0, 0, 0);

    /// <summary>
    /// Brings a flying entity down until it lands, and keeps it on the ground for the next second.
    /// Callers that need it grounded call this on every tick.
    /// </summary>
    public void HoldGroundForNesting() => holdGroundUntilMs = entity.World.ElapsedMilliseconds + 1000;

    public override void OnGameTick(float deltaTime)
    {
        if (entity.World.Side != EnumAppSide.Server || !IsFlying) return;
        bool holdingGround = entity.World.ElapsedMilliseconds < holdGroundUntilMs;
        if (holdingGround && entity.OnGround) { SetFlying(false); return; }
        // While holding ground it still steers toward its target, but only sinks.
        if (holdingGround) entity.Pos.Y -= landSpeed * deltaTime;
        if (flightTarget == null) return;
        double dx = flightTarget.X - entity.Pos.X, dy = holdingGround ? 0 : flightTarget.Y - entity.Pos.Y, dz = flightTarget.Z - entity.Pos.Z;
        double distance = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (distance < 0.01) return;
        double step = System.Math.Min(distance, flySpeed * (Sprinting ? 2 : 1) * deltaTime);
        entity.Pos.X += dx / distance * step;
        entity.Pos.Y += dy / distance * step;
        entity.Pos.Z += dz / distance * step;
        entity.Pos.Yaw = (float)System.Math.Atan2(dx, dz);
    }
}
