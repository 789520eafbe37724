/*
 * Extends the vanilla seek-block-and-lay task for griffons. It refuses to start while the griffon
 * is swimming, ridden, under-fed or airborne. It swaps the vanilla target for a nest this entity
 * may use, and wraps nests that carry a griffon clutch so reservation and settling apply.
 * ContinueExecute checks the clutch and the brooding position every tick before deferring to the
 * base task, and FinishExecute keeps the target across the base cleanup.
 */
using System;
using System.Reflection;
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

/// <summary>Vanilla seek-nest-and-lay plus griffon brooding, owner-reserved clutches and no swimming.</summary>
public class AiTaskGriffonSeekNestAndLay : AiTaskSeekBlockAndLay {
    /// <summary>
    /// The base class's non-public LayEggOnGround is bound once through reflection, so it can be
    /// called when no nest is found.
    /// </summary>
    private static readonly Action<AiTaskSeekBlockAndLay> GroundFallback =
        (Action<AiTaskSeekBlockAndLay>)typeof(AiTaskSeekBlockAndLay)
            .GetMethod("LayEggOnGround", BindingFlags.Instance | BindingFlags.NonPublic)
            .CreateDelegate(typeof(Action<AiTaskSeekBlockAndLay>));

    public AiTaskGriffonSeekNestAndLay(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig) {
        // A high weight that suppresses the default animation makes the sitting pose take over.
        if (sitAnimMeta != null) { sitAnimMeta.Weight = 10; sitAnimMeta.SupressDefaultAnimation = true; }
    }

    public override bool ShouldExecute() {
        if (entity.Swimming || entity.GetInterface<IMountable>()?.IsBeingControlled() == true) return false;
        var flight = entity.GetBehavior<BehaviorFlight>();
        var hunger = entity.WatchedAttributes.GetTreeAttribute("hunger");
        if ((hunger?.GetFloat("saturation", 0) ?? 0) < 3f) return false; //well-fed only
        if (!entity.OnGround || flight?.IsFlying == true) {
            flight?.HoldGroundForNesting(); //suppress vanilla flee while starting nest work
            return false;
        }
        // The base check runs only after these checks, so hold-ground is still requested while
        // airborne.
        if (!base.ShouldExecute()) return false;
        if (!AvailableNest(targetPoi)) //replace vanilla's cached nearest even when it is unavailable
            targetPoi = entity.Api.ModLoader.GetModSystem<POIRegistry>(true).GetWeightedNearestPoi(
                entity.Pos.XYZ, 42f, gpoi => gpoi is IAnimalNest nest && AvailableNest(nest)) as IAnimalNest;
        // With no usable nest, an egg is laid on the ground through the base routine and the task
        // does not start.
        if (targetPoi == null) { GroundFallback(this); return false; }
        WrapTarget(); flight?.HoldGroundForNesting(); return true;
    }

    public override bool ContinueExecute(float dt) {
        entity.GetBehavior<BehaviorFlight>()?.HoldGroundForNesting();
        if (entity.Swimming || entity.GetInterface<IMountable>()?.IsBeingControlled() == true) return false;
        WrapTarget();
        if (GriffonNestClutch.For(targetPoi) is { } clutch) {
            if (!clutch.CanUse(entity)) return false;
            // When the clutch accepts this entity but not another egg, laid is set so the entity
            // is treated as having laid already.
            if (!clutch.CanLay(entity)) laid = true;
        }
        if (targetPoi is GriffonClutchNest reservedNest) {
            var position = reservedNest.Position;
            var atNest = position.HorizontalSquareDistanceTo(entity.Pos.X, entity.Pos.Z) <= MinDistanceToTarget();
            // Once sitting, leaving the ground or the nest ends the task. On first arrival,
            // settling must succeed or the task ends.
            if (sitAnimStarted && (!entity.OnGround || !GriffonBrooding.OnNest(entity.Pos.XYZ, position))) return false;
            if (atNest && !sitAnimStarted && !GriffonBrooding.TrySettle(entity, position)) return false;
            // Horizontal motion is zeroed so the griffon stays on the nest.
            if (atNest) { entity.ServerControls.StopAllMovement(); entity.Controls.StopAllMovement(); entity.Pos.Motion.X = entity.Pos.Motion.Z = 0; }
        }
        return base.ContinueExecute(dt);
    }

    /// <summary>
    /// Nests without a griffon clutch pass the clutch check.
    /// </summary>
    private bool AvailableNest(IAnimalNest nest)
        => nest != null && !nest.Occupied(entity) && nest.IsSuitableFor(entity, nestTypes) &&
            (GriffonNestClutch.For(nest)?.CanUse(entity) ?? true);
    private void WrapTarget() {
        // A target is wrapped only once.
        if (targetPoi is GriffonClutchNest) return;
        var clutch = GriffonNestClutch.For(targetPoi);
        if (clutch != null) targetPoi = new GriffonClutchNest(targetPoi, clutch, entity);
    }

    public override void FinishExecute(bool cancelled) {
        var nest = targetPoi; //base clears the public nest; keep owner reservation
        if (nest?.Occupied(entity) == true) targetPoi = null;
        // The finally block restores the saved target even if the base cleanup throws.
        try { base.FinishExecute(cancelled); } finally { targetPoi = nest; }
    }
}
