// Stand-in for the game's API (not the game): agents, players, controls and mounting as the mod calls them.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class EntityControls
    {
        public bool Forward, Backward, Left, Right, Jump, Sneak, Sprint, ShiftKey;
        public float MovespeedMultiplier = 1f;
        public void StopAllMovement() { Forward = Backward = Left = Right = Jump = Sneak = Sprint = false; }
    }

    public class EntitySelection
    {
        public Entity Entity;
        public int SelectionBoxIndex = -1;
    }

    public class SeatConfig
    {
        public string APName;
        public string SelectionBox;
        public string SeatId;
        public bool Controllable;
        public Vec3f MountOffset;
        public Vec3f RiderOffset;
        public string Animation;
    }

    public interface IMountableSeat
    {
        string SeatId { get; }
        SeatConfig Config { get; }
        Entity Entity { get; }
        Entity Passenger { get; set; }
        IMountable MountSupplier { get; }
        bool CanControl { get; }
        AnimationMetaData SuggestedAnimation { get; }
        Matrixf RenderTransform { get; }
        bool CanMount(EntityAgent entityAgent);
    }

    public interface IMountable
    {
        Entity Entity { get; }
        IMountableSeat[] Seats { get; }
    }

    public static class MountableUtil
    {
        public static bool IsBeingControlled(this IMountable mountable) => mountable.Seats.Any(s => s.Config.Controllable && s.Passenger != null);
    }

    public class EntityAgent : Entity
    {
        public EntityControls Controls = new EntityControls();
        public EntityControls ServerControls = new EntityControls();
        public IMountableSeat MountedOn;
        public long HerdId;

        /// <summary>
        /// Only links the seat and the agent here; the game's TryMount also notifies the seat of
        /// the new rider.
        /// </summary>
        public virtual bool TryMount(IMountableSeat onmount)
        {
            if (onmount == null || onmount.Passenger != null || !onmount.CanMount(this)) return false;
            if (MountedOn != null && !TryUnmount()) return false;
            onmount.Passenger = this;
            MountedOn = onmount;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryUnmount()
        {
            if (MountedOn == null) return true;
            MountedOn.Passenger = null;
            MountedOn = null;
            return true;
        }

        /// <summary>Called after this agent's hit has reached its target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DidAttack(DamageSource source, EntityAgent targetEntity) { }
    }

    public class EntityPlayer : EntityAgent
    {
        public IPlayer Player;
        public string PlayerUID => Player?.PlayerUID;
        public EntitySelection EntitySelection;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            bool applied = base.ReceiveDamage(damageSource, damage);
            if (applied) OnHurt(damageSource, damage);
            return applied;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnHurt(DamageSource damageSource, float damage) { }
    }
}
