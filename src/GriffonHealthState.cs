/*
 * Reports whether an entity is downed: true only if it has the mortally-woundable behavior and
 * that behavior's state is not Normal.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LorriVel;

public static class GriffonHealthState
{
    /// <summary>
    /// A null entity, or one without behaviors, counts as not incapacitated.
    /// </summary>
    public static bool IsIncapacitated(Entity entity) =>
        entity?.SidedProperties?.Behaviors != null && entity.GetBehavior<EntityBehaviorMortallyWoundable>() is { HealthState: not EnumMortallyWoundedState.Normal };
}
