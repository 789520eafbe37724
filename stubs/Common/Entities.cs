// Stand-in for the game's API (not the game): entities, their behaviours and properties as the mod calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public int Dimension;
        public Vec3d Motion = new Vec3d();
        public Vec3d XYZ => new Vec3d(X, Y, Z);
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), Dimension);
        public EntityPos SetPos(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public EntityPos SetPos(Vec3d pos) => SetPos(pos.X, pos.Y, pos.Z);
        public void SetFrom(EntityPos pos) { X = pos.X; Y = pos.Y; Z = pos.Z; Yaw = pos.Yaw; Pitch = pos.Pitch; Roll = pos.Roll; Dimension = pos.Dimension; Motion = pos.Motion.Clone(); }
    }

    public class CompositeShape { public AssetLocation Base; }
    public class CompositeTexture { public AssetLocation Base; }

    public class EntityClientProperties
    {
        public float Size = 1;
        public CompositeShape Shape;
        public Dictionary<string, CompositeTexture> Textures = new();
        public JsonObject[] BehaviorsAsJsonObj = Array.Empty<JsonObject>();
        public object Clone() => MemberwiseClone();
    }

    public class EntityServerProperties
    {
        public JsonObject[] BehaviorsAsJsonObj = Array.Empty<JsonObject>();
    }

    /// <summary>An entity type, built from an entity asset file.</summary>
    public class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public Dictionary<string, string> Variant = new();
        public JsonObject Attributes = new JsonObject(null);
        public EntityClientProperties Client = new();
        public EntityServerProperties Server = new();
        public Cuboidf CollisionBox = new Cuboidf(-0.4f, 0, -0.4f, 0.4f, 1, 0.4f);
        /// <summary>Each entity's own copy, so its client size is its own.</summary>
        public EntityProperties Clone()
        {
            var copy = (EntityProperties)MemberwiseClone();
            copy.Client = (EntityClientProperties)Client.Clone();
            return copy;
        }
    }

    public class EntitySidedProperties
    {
        public List<EntityBehavior> Behaviors = new();
    }

    public abstract class EntityBehavior
    {
        public Entity entity;
        protected EntityBehavior(Entity entity) { this.entity = entity; }
        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnGameTick(float deltaTime) { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnEntityLoaded() { }
        public virtual void OnEntityDespawn() { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
        public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage) { }
        public virtual void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled) { }
        public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled) { }
        public virtual void GetInfoText(StringBuilder infotext) { }
        public virtual void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements) { }
        public virtual WorldInteraction[] GetInteractionHelp(IClientWorldAccessor world, EntitySelection es, IClientPlayer player, ref EnumHandling handled) => null;
    }

    public class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public EntityPos Pos = new EntityPos();
        public IWorldAccessor World;
        public ICoreAPI Api;
        public bool Alive = true;
        public EnumDespawnReason? DespawnReason;
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public SyncedTreeAttribute Attributes = new SyncedTreeAttribute();
        public EntityProperties Properties;
        public EntitySidedProperties SidedProperties;
        public byte[] LightHsv;
        public IAnimationManager AnimManager = new AnimationManager();
        public Vec3d PositionBeforeFalling = new Vec3d();
        public bool OnGround;
        public bool Swimming;
        /// <summary>The client's shape after the last tesselation.</summary>
        public Shape TesselatedShape;
        public virtual bool ApplyGravity => true;
        public Cuboidf CollisionBox => Properties?.CollisionBox;

        /// <summary>Sets the entity up in a world and builds its side's behaviours.</summary>
        public virtual void Initialize(EntityProperties properties, ICoreAPI api)
        {
            Properties = properties;
            Code = properties.Code;
            Api = api;
            World = api.World;
            SidedProperties = new EntitySidedProperties();
            var list = api.Side == EnumAppSide.Server ? properties.Server.BehaviorsAsJsonObj : properties.Client.BehaviorsAsJsonObj;
            var registry = (GameStub.ClassRegistry)World.ClassRegistry;
            foreach (var config in list)
            {
                var behavior = registry.CreateEntityBehavior(this, config["code"].AsString());
                SidedProperties.Behaviors.Add(behavior);
                behavior.Initialize(properties, config);
            }
        }

        public T GetBehavior<T>() where T : class => SidedProperties?.Behaviors.OfType<T>().FirstOrDefault();
        public T GetInterface<T>() where T : class => this as T ?? GetBehavior<T>();
        void Each(Action<EntityBehavior> action) { foreach (var b in SidedProperties.Behaviors.ToArray()) action(b); }

        public virtual void OnEntitySpawn() { Each(b => b.OnEntitySpawn()); if (World.Side == EnumAppSide.Client) MarkShapeModified(); }
        public virtual void OnEntityLoaded() => Each(b => b.OnEntityLoaded());
        public virtual void OnEntityDespawn() => Each(b => b.OnEntityDespawn());
        public virtual void OnGameTick(float dt) => Each(b => b.OnGameTick(dt));

        public virtual void OnInteract(EntityAgent byEntity, ItemSlot slot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            foreach (var b in SidedProperties.Behaviors.ToArray())
            {
                b.OnInteract(byEntity, slot, hitPosition, mode, ref handled);
                if (handled == EnumHandling.PreventSubsequent || handled == EnumHandling.StopAndSkipDefault) break;
            }
        }

        public virtual void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data)
        {
            var handled = EnumHandling.PassThrough;
            foreach (var b in SidedProperties.Behaviors.ToArray()) { b.OnReceivedClientPacket(player, packetid, data, ref handled); if (handled == EnumHandling.PreventSubsequent) break; }
        }

        public virtual void OnReceivedServerPacket(int packetid, byte[] data)
        {
            var handled = EnumHandling.PassThrough;
            foreach (var b in SidedProperties.Behaviors.ToArray()) { b.OnReceivedServerPacket(packetid, data, ref handled); if (handled == EnumHandling.PreventSubsequent) break; }
        }

        /// <summary>Runs the behaviours' damage handlers, then takes the rest off the health. False when nothing was applied.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            foreach (var b in SidedProperties.Behaviors.ToArray()) b.OnEntityReceiveDamage(damageSource, ref damage);
            if (damage <= 0 || !Alive) return false;
            (GetBehavior<GameContent.EntityBehaviorHealth>())?.ApplyDamage(damageSource, damage);
            return true;
        }

        /// <summary>A death leaves the body in the world; any other reason removes the entity.</summary>
        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            if (reason == EnumDespawnReason.Death) Each(b => b.OnEntityDeath(damageSourceForDeath));
            else { DespawnReason = reason; ((GameStub.World)World).Despawn(this); }
        }

        /// <summary>
        /// Here teleporting only moves the position and zeroes motion on the spot; the game's
        /// TeleportTo on a server also loads the target chunks before the move is finished.
        /// </summary>
        public virtual void TeleportTo(Vec3d position) { Pos.SetPos(position); Pos.Motion.Set(0, 0, 0); }
        public virtual void StartAnimation(string code) => AnimManager.StartAnimation(code);
        public virtual void StopAnimation(string code) => AnimManager.StopAnimation(code);

        public virtual string GetName()
        {
            string name = WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
            // This stub reads the nametag attribute itself and looks the name up with Lang.Get, so
            // wildcard keys in the lang entries are not matched here.
            return !string.IsNullOrEmpty(name) ? name : Lang.Get(Code.Domain + ":item-creature-" + Code.Path);
        }

        public virtual string GetInfoText()
        {
            var text = new StringBuilder();
            Each(b => b.GetInfoText(text));
            return text.ToString();
        }

        /// <summary>On the client, loads the type's shape and runs the behaviours' tesselation over it.</summary>
        public virtual void MarkShapeModified()
        {
            // On the client this stub loads the shape and runs every behaviour's tesselation at
            // once, then only keeps the result in TesselatedShape; nothing is rendered.
            if (World.Side != EnumAppSide.Client || Properties.Client.Shape?.Base == null) return;
            var location = Properties.Client.Shape.Base.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json");
            Shape shape = Api.Assets.TryGet(location)?.ToObject<Shape>();
            if (shape == null) return;
            bool cloned = false;
            string[] willDelete = null;
            foreach (var b in SidedProperties.Behaviors.ToArray()) b.OnTesselation(ref shape, location.ToString(), ref cloned, ref willDelete);
            TesselatedShape = shape;
        }
    }
}
