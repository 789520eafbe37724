/*
 * Makes wild adult griffons defend an egg nest entity near them. They attack survival players who
 * come near the nest and walk back when they have strayed from it. FindNest finds the nest in
 * three ways, in order: the cached field, then the id stored in watched attributes, then a
 * throttled world search. ShouldExecute uses FindNest to fill in both nest and target before
 * StartExecute resets the timers. ContinueExecute then chases or returns on each tick, passing the
 * goal to the flight behavior while airborne, and FinishExecute stops movement, animations and any
 * flight target.
 */
using System;
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel
{
    public class AiTaskGriffonGuardNest : AiTaskBase
    {
        /// <summary>
        /// Watched-attribute key that holds the guarded nest's entity id, so the link is synced and
        /// stored with the entity; a stored 0 means no nest was found.
        /// </summary>
        const string NestKey = "fswGuardedWildNestId";
        /// <summary>
        /// AlertRange is how close to the nest an intruder must be to be noticed; LeashRange limits
        /// both the nest search and how far a chase may go on.
        /// </summary>
        const double AlertRange = 12, LeashRange = 30;
        Entity nest, target; long nextSearch; float repath, attackCooldown; bool walking;
        public AiTaskGriffonGuardNest(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) {}
        public static bool IsWildAdult(Entity e) => e?.Code?.Domain == "lorrivel" && (e.Code.Path == "griffon-wild-male" || e.Code.Path == "griffon-wild-female");
        public static bool IsWildNest(Entity e) => e != null && e.Alive && e.Code?.Domain == "lorrivel" && e.Code.Path == "wild-griffon-nest-eggs";
        public static bool WithinNestRange(Entity candidate, Entity nest, double range) => candidate != null && nest != null && candidate.Pos.Dimension == nest.Pos.Dimension && candidate.Pos.XYZ.SquareDistanceTo(nest.Pos.XYZ) <= range * range;
        /// <summary>
        /// Non-player entities are never intruders, and a player whose game mode can't be read is
        /// treated as Spectator and ignored.
        /// </summary>
        public static bool IsIntruder(Entity candidate, Entity nest, double range) => candidate is EntityPlayer p && IsIntruder(candidate, nest, range, p.Player?.WorldData?.CurrentGameMode ?? EnumGameMode.Spectator);
        /// <summary>
        /// The range check compares squared distances, so a range of 12 accepts a squared distance
        /// up to 144.
        /// </summary>
        public static bool IsIntruder(Entity candidate, Entity nest, double range, EnumGameMode mode) => candidate is EntityPlayer player && player.Alive && mode == EnumGameMode.Survival && WithinNestRange(candidate, nest, range);
        bool FindNest()
        {
            if (!IsWildAdult(entity)) return false;
            // The cached nest is reused only while it is alive, in the same dimension and still
            // the entity registered under its id, so a nest that has been replaced is not kept.
            if (IsWildNest(nest) && nest.Pos.Dimension == entity.Pos.Dimension && entity.World.GetEntityById(nest.EntityId) == nest) return true;
            nest = entity.World.GetEntityById(entity.WatchedAttributes.GetLong(NestKey));
            if (IsWildNest(nest) && nest.Pos.Dimension == entity.Pos.Dimension) return true;
            // Searches run at most once per 5000 ms of world time; between searches a missing nest
            // simply makes the task return false.
            if (entity.World.ElapsedMilliseconds < nextSearch) return false;
            nextSearch = entity.World.ElapsedMilliseconds + 5000;
            nest = entity.World.GetNearestEntity(entity.Pos.XYZ, (float)LeashRange, 16, e => IsWildNest(e) && WithinNestRange(entity, e, LeashRange));
            // Storing 0 when nothing is found clears a stale id, and the target is dropped because
            // it was chosen for the previous nest.
            entity.WatchedAttributes.SetLong(NestKey, nest?.EntityId ?? 0);
            entity.WatchedAttributes.MarkPathDirty(NestKey);
            target = null;
            return nest != null;
        }
        public override bool ShouldExecute()
        {
            if (!entity.Alive || entity.Swimming || !PreconditionsSatisfied() || !FindNest()) return false;
            // An existing target is kept while it stays an intruder within LeashRange of the nest,
            // but a new target must come within AlertRange.
            if (!IsIntruder(target, nest, LeashRange)) target = entity.World.GetNearestEntity(nest.Pos.XYZ, (float)AlertRange, (int)AlertRange, e => IsIntruder(e, nest, AlertRange));
            // With no intruder the task still runs when the griffon is more than AlertRange from
            // its nest, so that it walks home.
            return target != null || !WithinNestRange(entity, nest, AlertRange);
        }
        public override void StartExecute() { repath = 1; attackCooldown = 0; pathTraverser.Stop(); }
        public override bool ContinueExecute(float dt)
        {
            if (!entity.Alive || entity.Swimming || !IsWildAdult(entity) || !IsWildNest(nest) || nest.Pos.Dimension != entity.Pos.Dimension || entity.World.GetEntityById(nest.EntityId) != nest) return false;
            BehaviorFlight flight = entity.GetBehavior<BehaviorFlight>();
            flight?.HoldGroundForNesting();
            // The chase ends when the target leaves the 30-block leash or when the griffon itself
            // gets more than 30 blocks from the nest.
            if (!IsIntruder(target, nest, LeashRange) || !WithinNestRange(entity, nest, LeashRange)) target = null;
            bool idle = target == null;
            // Chase the intruder if there is one, otherwise head back to the nest.
            Vec3d goal = idle ? nest.Pos.XYZ : target.Pos.XYZ;
            double distance = entity.Pos.XYZ.DistanceTo(goal);
            // A return trip ends as soon as the griffon is within 6 blocks of the nest.
            if (idle && distance < 6) return false;
            // While flying, steering is left to the flight behavior; pathing, the cooldown and
            // attacks below are skipped.
            if (flight?.IsFlying == true) { flight.SetFlightTarget(goal); return true; }
            attackCooldown -= dt;
            // Within 2.5 blocks of the target the griffon stops, turns to face it and attacks;
            // farther away it falls through to pathing.
            if (!idle && distance <= 2.5)
            {
                pathTraverser.Stop(); entity.ServerControls.StopAllMovement(); if (walking) { entity.StopAnimation("walk"); walking = false; }
                // Atan2(dx, dz) turns the horizontal offset into a yaw, so a target lying straight
                // along +X gives π/2.
                entity.Pos.Yaw = (float)Math.Atan2(target.Pos.X - entity.Pos.X, target.Pos.Z - entity.Pos.Z);
                // Deals one tier-2 slashing hit of 9.5 every 1.2 seconds, restarting the attack
                // animation so each hit plays it from the start.
                if (attackCooldown <= 0) { attackCooldown = 1.2f; entity.StopAnimation("attack"); entity.StartAnimation("attack"); target.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, SourceEntity = entity, Type = EnumDamageType.SlashingAttack, DamageTier = 2 }, 9.5f); }
                return true;
            }
            repath += dt;
            // Paths are requested at most every 0.75 s. StartExecute sets repath to 1 so the first
            // tick paths at once, and both path callbacks set it to 1 so a finished or failed path
            // is replaced on the next tick.
            if (repath >= 0.75f)
            {
                repath = 0;
                if (!walking) { entity.StartAnimation("walk"); walking = true; }
                // Returning home walks slower (0.025) and may stop within 5 blocks; chasing uses
                // 0.045 and 2.
                pathTraverser.NavigateTo_Async(goal, idle ? 0.025f : 0.045f, idle ? 5 : 2, () => repath = 1, () => repath = 1, null, 999, 0);
            }
            return true;
        }
        public override void FinishExecute(bool cancelled)
        {
            pathTraverser.Stop(); entity.ServerControls.StopAllMovement(); if (walking) entity.StopAnimation("walk"); entity.StopAnimation("attack"); walking = false;
            entity.GetBehavior<BehaviorFlight>()?.ClearFlightTarget();
        }
    }
}
