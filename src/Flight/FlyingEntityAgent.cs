/*
 * Gravity applies unless a flight behavior is present and reports flying.
 */
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel.Flight;

public class FlyingEntityAgent : EntityAgent
{
    public override bool ApplyGravity => GetBehavior<BehaviorFlight>()?.IsFlying != true;
}
