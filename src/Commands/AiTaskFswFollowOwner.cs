/*
 * Keeps a companion near its owning player while the move mode is Follow. The owner is looked up
 * each tick from the UID in watched attributes and must be alive and in the same dimension. The
 * task starts when the owner is farther away horizontally than the start distance and stops once
 * within the smaller stop distance. With the defaults of 6 and 3.5 this gap stops it from toggling
 * on and off each tick. On the ground it repaths on a timer, after a failed path, or when the
 * owner has moved; in flight it only updates the flight target.
 */
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Commands;

public class AiTaskFswFollowOwner : AiTaskBase
{
    private const string OwnerUidKey = "fswCompanionOwnerUid";
    private const string MoveModeKey = "fswCompanionMoveMode";

    private Entity owner;
    private float repathTimer;
    private bool pathFailed;
    /// <summary>
    /// The owner's position at the last ground path request, used to tell whether the owner has
    /// since moved.
    /// </summary>
    private double lastTargetX;
    private double lastTargetY;
    private double lastTargetZ;
    private float moveSpeed = 0.045f;
    private float followStartDistance = 6f;
    private float followStopDistance = 3.5f;
    private float repathSeconds = 0.75f;

    public AiTaskFswFollowOwner(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
        moveSpeed = taskConfig["movespeed"].AsFloat(0.045f);
        followStartDistance = taskConfig["followStartDistance"].AsFloat(6f);
        followStopDistance = taskConfig["followStopDistance"].AsFloat(3.5f);
        repathSeconds = taskConfig["repathSeconds"].AsFloat(0.75f);
    }

    public override bool ShouldExecute()
    {
        if (FSWildsBehavior.IsMounted(entity)) return false;
        int moveMode = entity.WatchedAttributes.GetInt(MoveModeKey, (int)FswCompanionMoveMode.Follow);
        if (moveMode != (int)FswCompanionMoveMode.Follow) return false;
        owner = FindOwner();
        if (owner == null || !owner.Alive || owner.Pos.Dimension != entity.Pos.Dimension) return false;
        // Uses horizontal distance, so an owner directly above or below does not trigger
        // following.
        return HorizontalDistance(owner) > followStartDistance;
    }

    public override void StartExecute()
    {
        base.StartExecute();
        repathTimer = 0f;
        pathFailed = false;
        NavigateToOwner();
    }

    public override bool ContinueExecute(float dt)
    {
        if (FSWildsBehavior.IsMounted(entity)) return false;
        int moveMode = entity.WatchedAttributes.GetInt(MoveModeKey, (int)FswCompanionMoveMode.Follow);
        if (moveMode != (int)FswCompanionMoveMode.Follow) return false;
        owner = FindOwner();
        if (owner == null || !owner.Alive || owner.Pos.Dimension != entity.Pos.Dimension) return false;
        double distance = HorizontalDistance(owner);
        var flight = entity.GetBehavior<BehaviorFlight>();
        if (flight?.IsFlying == true)
        {
            flight.SetFlightTarget(owner.Pos.XYZ);
            // In flight the task keeps steering until within the stop distance and never uses the
            // repath timer.
            return distance > followStopDistance;
        }
        if (distance <= followStopDistance) return false;

        repathTimer += dt;
        double dx = owner.Pos.X - lastTargetX;
        double dy = owner.Pos.Y - lastTargetY;
        double dz = owner.Pos.Z - lastTargetZ;
        // Compares squared distances to avoid a square root. For example, an owner who moved 1 on
        // x and 1.2 on z gives 1 + 1.44 = 2.44, which is at least 2.25, so the task repaths.
        bool ownerMoved = dx * dx + dy * dy + dz * dz >= 1.5 * 1.5;
        if (pathFailed || repathTimer >= repathSeconds || ownerMoved)
        {
            repathTimer = 0f;
            pathFailed = false;
            NavigateToOwner();
        }
        return true;
    }

    public override void FinishExecute(bool cancelled)
    {
        base.FinishExecute(cancelled);
        entity.GetBehavior<BehaviorFlight>()?.ClearFlightTarget();
        entity.ServerControls.StopAllMovement();
        // Resets the speed multiplier to its neutral value when following ends.
        entity.ServerControls.MovespeedMultiplier = 1f;
        owner = null;
        pathFailed = false;
    }

    private Entity FindOwner()
    {
        string ownerUid = entity.WatchedAttributes.GetString(OwnerUidKey, null);
        if (string.IsNullOrEmpty(ownerUid))
        {
            return null;
        }

        return entity.World.PlayerByUid(ownerUid)?.Entity;
    }

    private double HorizontalDistance(Entity target)
    {
        double dx = target.Pos.X - entity.Pos.X;
        double dz = target.Pos.Z - entity.Pos.Z;
        return System.Math.Sqrt(dx * dx + dz * dz);
    }

    private void NavigateToOwner()
    {
        if (owner == null) return;
        var flight = entity.GetBehavior<BehaviorFlight>();
        if (flight?.IsFlying == true)
        {
            flight.SetFlightTarget(owner.Pos.XYZ);
            return;
        }
        // The owner's position is recorded only for ground paths, because ownerMoved is checked
        // only on that branch.
        lastTargetX = owner.Pos.X;
        lastTargetY = owner.Pos.Y;
        lastTargetZ = owner.Pos.Z;
        var target = new Vec3d(lastTargetX, lastTargetY, lastTargetZ);
        // The path ends at followStopDistance, the same distance at which ContinueExecute stops,
        // so arriving ends the task.
        pathTraverser.NavigateTo_Async(target, moveSpeed, followStopDistance, () => { }, () => pathFailed = true);
    }
}
