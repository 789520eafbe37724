// Stand-in for the game's API (not the game): plain working versions of the game behaviours the mod extends or looks up.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class EntityBehaviorHealth : EntityBehavior
    {
        public EntityBehaviorHealth(Entity entity) : base(entity) { }
        public override string PropertyName() => "health";
        ITreeAttribute Tree => entity.WatchedAttributes.GetTreeAttribute("health");
        public float Health { get => Tree.GetFloat("currenthealth"); set { Tree.SetFloat("currenthealth", value); entity.WatchedAttributes.MarkPathDirty("health"); } }
        public float MaxHealth => Tree.GetFloat("maxhealth");
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            if (Tree != null) return;
            var tree = new TreeAttribute();
            float max = attributes["maxhealth"].AsFloat(20);
            tree.SetFloat("maxhealth", max);
            tree.SetFloat("currenthealth", attributes["currenthealth"].AsFloat(max));
            entity.WatchedAttributes.SetAttribute("health", tree);
        }
        /// <summary>Takes damage off the health; at zero the entity dies.</summary>
        public void ApplyDamage(DamageSource source, float damage)
        {
            Health = source?.Type == EnumDamageType.Heal ? Math.Min(MaxHealth, Health + damage) : Health - damage;
            if (Health <= 0) entity.Die(EnumDespawnReason.Death, source);
        }
    }

    public class EntityBehaviorNameTag : EntityBehavior
    {
        public EntityBehaviorNameTag(Entity entity) : base(entity) { }
        public override string PropertyName() => "nametag";
        public string DisplayName => entity.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
        public void SetName(string playername)
        {
            var tree = entity.WatchedAttributes.GetTreeAttribute("nametag");
            if (tree == null) entity.WatchedAttributes.SetAttribute("nametag", tree = new TreeAttribute());
            tree.SetString("name", playername);
            entity.WatchedAttributes.MarkPathDirty("nametag");
        }
    }

    public enum EnumMortallyWoundedState { Normal, MortallyWounded, Dead }

    public class EntityBehaviorMortallyWoundable : EntityBehavior
    {
        public EntityBehaviorMortallyWoundable(Entity entity) : base(entity) { }
        public override string PropertyName() => "mortallywoundable";
        public EnumMortallyWoundedState HealthState
        {
            get => (EnumMortallyWoundedState)entity.WatchedAttributes.GetInt("healthState");
            set { entity.WatchedAttributes.SetInt("healthState", (int)value); entity.WatchedAttributes.MarkPathDirty("healthState"); }
        }
    }

    public class EntityBehaviorOwnable : EntityBehavior
    {
        public EntityBehaviorOwnable(Entity entity) : base(entity) { }
        public override string PropertyName() => "ownable";
    }

    /// <summary>Grows the entity into one of its adult types after HoursToGrow game hours.</summary>
    public class EntityBehaviorGrow : EntityBehavior
    {
        public float HoursToGrow { get; set; }
        public AssetLocation[] AdultEntityCodes = Array.Empty<AssetLocation>();
        public EntityBehaviorGrow(Entity entity) : base(entity) { }
        public override string PropertyName() => "grow";
        ITreeAttribute GrowTree => entity.WatchedAttributes.GetTreeAttribute("grow");

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            HoursToGrow = attributes["hoursToGrow"].AsFloat(96);
            AdultEntityCodes = attributes["adultEntityCodes"].AsArray<string>(Array.Empty<string>()).Select(c => new AssetLocation(c)).ToArray();
            if (GrowTree == null && entity.World.Side == EnumAppSide.Server)
            {
                var tree = new TreeAttribute();
                tree.SetDouble("timeSpawned", entity.World.Calendar.TotalHours);
                entity.WatchedAttributes.SetAttribute("grow", tree);
            }
        }

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive || GrowTree == null) return;
            if (entity.World.Calendar.TotalHours < GrowTree.GetDouble("timeSpawned") + HoursToGrow || AdultEntityCodes.Length == 0) return;
            var type = entity.World.GetEntityType(AdultEntityCodes[entity.World.Rand.Next(AdultEntityCodes.Length)]);
            if (type == null) return;
            var adult = entity.World.ClassRegistry.CreateEntity(type);
            adult.Pos.SetFrom(entity.Pos);
            BecomeAdult(adult, true);
        }

        /// <summary>Spawns the adult in the young one's place and removes the young without a death.</summary>
        protected virtual void BecomeAdult(Entity adult, bool keepTextureIndex)
        {
            if (keepTextureIndex && entity.WatchedAttributes.HasAttribute("textureIndex")) adult.WatchedAttributes.SetInt("textureIndex", entity.WatchedAttributes.GetInt("textureIndex"));
            entity.World.SpawnEntity(adult);
            entity.Die(EnumDespawnReason.Expire);
        }
    }

    public class EntityBehaviorMultiplyBase : EntityBehavior
    {
        public float PortionsEatenForMultiply;
        public double MultiplyCooldownDaysMin, MultiplyCooldownDaysMax;
        public EntityBehaviorMultiplyBase(Entity entity) : base(entity) { }
        public override string PropertyName() => "multiplybase";
        ITreeAttribute MultiplyTree
        {
            get
            {
                var tree = entity.WatchedAttributes.GetTreeAttribute("multiply");
                if (tree == null) entity.WatchedAttributes.SetAttribute("multiply", tree = new TreeAttribute());
                return tree;
            }
        }
        public double TotalDaysCooldownUntil
        {
            get => MultiplyTree.GetDouble("totalDaysCooldownUntil");
            set { MultiplyTree.SetDouble("totalDaysCooldownUntil", value); entity.WatchedAttributes.MarkPathDirty("multiply"); }
        }
        public virtual bool ShouldEat => true;
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            PortionsEatenForMultiply = attributes["portionsEatenForMultiply"].AsFloat(3);
            MultiplyCooldownDaysMin = attributes["multiplyCooldownDaysMin"].AsDouble(6);
            MultiplyCooldownDaysMax = attributes["multiplyCooldownDaysMax"].AsDouble(12);
        }
        public float GetSaturation() => entity.WatchedAttributes.GetTreeAttribute("hunger")?.GetFloat("saturation") ?? 0;
    }

    public class EntityBehaviorHarvestable : EntityBehavior
    {
        public bool DropsGenerated;
        public List<ItemSlot> Inventory = new();
        JsonObject drops;
        public EntityBehaviorHarvestable(Entity entity) : base(entity) { }
        public override string PropertyName() => "harvestable";
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            drops = attributes["drops"];
            for (int i = attributes["quantitySlots"].AsInt(4); i > 0; i--) Inventory.Add(new ItemSlot());
        }

        /// <summary>Fills the harvest slots from the type's drops, once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateDrops(IPlayer byPlayer)
        {
            if (DropsGenerated) return;
            int slot = 0;
            // Each listed drop fills the next free slot with its item code and quantity, and
            // byPlayer is ignored; the game's harvestable behaviour also scales the amounts by the
            // harvesting player's loot drop rate.
            foreach (var drop in drops.AsArray<Newtonsoft.Json.Linq.JObject>(Array.Empty<Newtonsoft.Json.Linq.JObject>()))
            {
                var item = entity.World.GetItem(new AssetLocation((string)drop["code"]));
                if (item != null && slot < Inventory.Count) Inventory[slot++].Itemstack = new ItemStack(item, (int?)drop["quantity"] ?? 1);
            }
            DropsGenerated = true;
        }
    }

    public class EntityBehaviorSelectionBoxes : EntityBehavior
    {
        public AttachmentPointAndPose[] selectionBoxes = Array.Empty<AttachmentPointAndPose>();
        public EntityBehaviorSelectionBoxes(Entity entity) : base(entity) { }
        public override string PropertyName() => "selectionboxes";
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            selectionBoxes = attributes["selectionBoxes"].AsArray<string>(Array.Empty<string>())
                .Select(code => new AttachmentPointAndPose { AttachPoint = new AttachmentPoint { Code = code } }).ToArray();
        }
    }

    public class EntityRideableSeat : IMountableSeat
    {
        public IMountable MountSupplier { get; }
        public string SeatId { get; }
        public SeatConfig Config { get; }
        public Entity Entity => MountSupplier.Entity;
        public Entity Passenger { get; set; }
        public bool CanControl => Config.Controllable;
        public EntityRideableSeat(IMountable mountablesupplier, string seatId, SeatConfig config) { MountSupplier = mountablesupplier; SeatId = seatId; Config = config; }
        public virtual AnimationMetaData SuggestedAnimation => new AnimationMetaData { Code = Config.Animation ?? "sitflat", Animation = Config.Animation ?? "sitflat" };
        public virtual bool CanMount(EntityAgent entityAgent) => Passenger == null && Entity.Alive;
        public virtual Matrixf RenderTransform => new Matrixf().Translate(Config.RiderOffset?.X ?? 0, Config.RiderOffset?.Y ?? 0, Config.RiderOffset?.Z ?? 0);
    }

    /// <summary>Seats from the type's "seats" config; a right-click mounts the free controllable seat; the driver's controls move the mount.</summary>
    public class EntityBehaviorRideable : EntityBehavior, IMountable
    {
        public IMountableSeat[] Seats { get; private set; } = Array.Empty<IMountableSeat>();
        public Entity Entity => entity;
        public EntityBehaviorRideable(Entity entity) : base(entity) { }
        public override string PropertyName() => "rideable";
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            Seats = attributes["seats"].AsArray<SeatConfig>(Array.Empty<SeatConfig>())
                .Select((config, i) => CreateSeat(config.SeatId ?? "seat-" + i, config)).ToArray();
        }
        protected virtual IMountableSeat CreateSeat(string seatId, SeatConfig config) => new EntityRideableSeat(this, seatId, config);

        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (mode != EnumInteractMode.Interact || byEntity.MountedOn != null) return;
            var seat = Seats.FirstOrDefault(s => s.Config.Controllable && s.Passenger == null);
            if (seat != null && byEntity.TryMount(seat)) handled = EnumHandling.PreventSubsequent;
        }

        public override WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled)
            => new[] { new WorldInteraction { ActionLangCode = "ride", MouseButton = "Right" } };

        public override void OnGameTick(float deltaTime)
        {
            if (entity.World.Side != EnumAppSide.Server) return;
            var driver = Seats.FirstOrDefault(s => s.Config.Controllable && s.Passenger != null)?.Passenger as EntityAgent;
            if (driver == null) return;
            var controls = driver.Controls;
            // The stub moves the mount by writing its yaw and position straight each server tick:
            // 0.1 per tick forward, doubled when sprinting, and half that backward, with no
            // collision. The game's rideable behaviour moves the mount through its own controls
            // and physics.
            double speed = 0.1 * (controls.Sprint ? 2 : 1);
            if (controls.Left) entity.Pos.Yaw += 0.05f;
            if (controls.Right) entity.Pos.Yaw -= 0.05f;
            double forward = controls.Forward ? speed : controls.Backward ? -speed / 2 : 0;
            entity.Pos.X += Math.Sin(entity.Pos.Yaw) * forward;
            entity.Pos.Z += Math.Cos(entity.Pos.Yaw) * forward;
        }
    }
}
