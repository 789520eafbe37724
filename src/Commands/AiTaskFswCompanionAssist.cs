/*
 * Drives a companion to fight a target. Both ShouldExecute and ContinueExecute read the mount
 * state, the stance and the target from the entity's watched attributes again on every call, so
 * anything that changes those attributes takes effect at the next check. In Aggressive stance the
 * target is the nearest eligible untamed agent. In Defend or Assist stance it is the entity id
 * stored under the target key, and only until the stored expiry time passes. While the target is
 * out of attack range, the task paths toward it, or steers by flight when airborne; once in range
 * it stops and strikes on a cooldown.
 */
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel.Commands;

public class AiTaskFswCompanionAssist : AiTaskBase
{
    /// <summary>
    /// These watched-attribute keys are shared with the code that writes them, so the strings must
    /// match exactly.
    /// </summary>
    private const string TargetIdKey = "fswCompanionCombatTargetId";
    private const string TargetUntilKey = "fswCompanionCombatTargetUntil";
    private const string StanceKey = "fswCompanionStance";
    private const string OwnerUidKey = "fswCompanionOwnerUid";
    private const string PvpModeKey = "fswCompanionPvpMode";

    private Entity target;
    private float repathTimer;
    private float attackTimer;
    private bool pathFailed;
    private float moveSpeed = 0.055f;
    private float attackRange = 2.2f;
    private float damage = 10f;

    public AiTaskFswCompanionAssist(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
        moveSpeed = taskConfig["movespeed"].AsFloat(0.055f);
        attackRange = taskConfig["attackRange"].AsFloat(2.2f);
        damage = taskConfig["damage"].AsFloat(10f);
    }

    public override bool ShouldExecute()
    {
        if (FSWildsBehavior.IsMounted(entity)) return false;
        int stance = entity.WatchedAttributes.GetInt(StanceKey, (int)FswCompanionStance.Defend);
        if (stance == (int)FswCompanionStance.Passive) return false;
        if (stance == (int)FswCompanionStance.Defend || stance == (int)FswCompanionStance.Assist)
        {
            // The expiry is compared against World.ElapsedMilliseconds. A missing value reads as
            // 0, so with no recorded expiry these stances never engage. Aggressive and any other
            // stance skip this check.
            if (entity.World.ElapsedMilliseconds > entity.WatchedAttributes.GetLong(TargetUntilKey, 0L)) return false;
        }
        target = FindTarget();
        return IsValidTarget(target);
    }

    public override void StartExecute()
    {
        base.StartExecute();
        repathTimer = 0f;
        attackTimer = 0f;
        pathFailed = false;
        Navigate();
    }

    public override bool ContinueExecute(float dt)
    {
        if (FSWildsBehavior.IsMounted(entity)) return false;
        int stance = entity.WatchedAttributes.GetInt(StanceKey, (int)FswCompanionStance.Defend);
        if (stance == (int)FswCompanionStance.Passive) return false;
        if (stance == (int)FswCompanionStance.Defend || stance == (int)FswCompanionStance.Assist)
        {
            if (entity.World.ElapsedMilliseconds > entity.WatchedAttributes.GetLong(TargetUntilKey, 0L)) return false;
        }
        target = FindTarget();
        if (!IsValidTarget(target)) return false;

        // This is a full 3D distance, so height difference counts against the attack range.
        double distance = DistanceTo(target);
        FaceTarget();
        // The cooldown also runs down while chasing. Because StartExecute sets it to 0, the first
        // strike lands on the first tick in range.
        attackTimer -= dt;
        if (distance <= attackRange)
        {
            entity.ServerControls.StopAllMovement();
            entity.GetBehavior<BehaviorFlight>()?.StopFlightMotion();
            if (attackTimer <= 0f)
            {
                // Sets the gap between strikes; at dt 0.05 this is about 21 ticks.
                attackTimer = 1.05f;
                entity.StartAnimation("attack");
                target.ReceiveDamage(new DamageSource
                {
                    Source = EnumDamageSource.Entity,
                    SourceEntity = entity,
                    Type = EnumDamageType.SlashingAttack,
                    DamageTier = 2
                }, damage);
            }
        }
        else
        {
            repathTimer += dt;
            // Repaths every 0.65 s, or on the next tick after the pathfinder's failure callback
            // set pathFailed in Navigate.
            if (pathFailed || repathTimer >= 0.65f)
            {
                repathTimer = 0f;
                pathFailed = false;
                Navigate();
            }
        }
        return true;
    }

    public override void FinishExecute(bool cancelled)
    {
        base.FinishExecute(cancelled);
        // Ends both flight and ground movement, because the task may have used either.
        entity.GetBehavior<BehaviorFlight>()?.ClearFlightTarget();
        entity.ServerControls.StopAllMovement();
        entity.GetBehavior<BehaviorFlight>()?.StopFlightMotion();
        entity.StopAnimation("attack");
        target = null;
    }

    private Entity FindTarget()
    {
        int stance = entity.WatchedAttributes.GetInt(StanceKey, (int)FswCompanionStance.Defend);
        if (stance == (int)FswCompanionStance.Aggressive)
        {
            // Keeps the current target while it stays valid and within 20 blocks. This is wider
            // than the 16-block search, so a target that drifts slightly out of search range is
            // not swapped for a closer one.
            if (IsValidTarget(target) && DistanceTo(target) < 20.0) return target;
            // Searches 16 blocks horizontally and 8 vertically, skipping tamed entities and
            // anything IsValidTarget rejects.
            return entity.World.GetNearestEntity(entity.Pos.XYZ, 16f, 8f, e => e is EntityAgent && IsValidTarget(e) && !FswCompanionUtil.IsTamedEntity(e));
        }
        long targetId = entity.WatchedAttributes.GetLong(TargetIdKey, 0L);
        // A stored id of 0 means no target has been assigned.
        return targetId == 0 ? null : entity.World.GetEntityById(targetId);
    }

    /// <summary>
    /// A valid target must pass CanAttack, must not be the owner, may be a player only when PvP
    /// mode is not Off, and must share the companion's dimension.
    /// </summary>
    private bool IsValidTarget(Entity candidate)
    {
        if (!FSWildsBehavior.CanAttack(entity, candidate)) return false;
        string ownerUid = entity.WatchedAttributes.GetString(OwnerUidKey, null);
        var owner = string.IsNullOrEmpty(ownerUid) ? null : entity.World.PlayerByUid(ownerUid)?.Entity;
        if (owner != null && candidate.EntityId == owner.EntityId) return false;
        if (candidate is EntityPlayer && entity.WatchedAttributes.GetInt(PvpModeKey, (int)FswCompanionPvpMode.Off) == (int)FswCompanionPvpMode.Off)
        {
            return false;
        }
        return candidate.Pos.Dimension == entity.Pos.Dimension;
    }

    private double DistanceTo(Entity candidate)
    {
        double dx = candidate.Pos.X - entity.Pos.X;
        double dy = candidate.Pos.Y - entity.Pos.Y;
        double dz = candidate.Pos.Z - entity.Pos.Z;
        return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private void Navigate()
    {
        if (target == null) return;
        var flight = entity.GetBehavior<BehaviorFlight>();
        if (flight?.IsFlying == true)
        {
            flight.SetFlightTarget(target.Pos.XYZ);
            return;
        }
        // Stops 0.2 short of attack range so the companion ends up inside it; for example, a range
        // of 2.2 gives a stop distance of 2.0. The failure callback makes ContinueExecute repath
        // on its next tick.
        pathTraverser.NavigateTo_Async(target.Pos.XYZ, moveSpeed, attackRange - 0.2f, () => { }, () => pathFailed = true);
    }

    private void FaceTarget()
    {
        if (target == null) return;
        // Only x and z are used, so the companion turns horizontally and ignores height.
        double dx = target.Pos.X - entity.Pos.X;
        double dz = target.Pos.Z - entity.Pos.Z;
        entity.Pos.Yaw = (float)System.Math.Atan2(dx, dz);
    }
}
