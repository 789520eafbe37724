// Stand-in for the game's API (not the game): nests, points of interest, map layers, ownership and the game blocks and items the mod extends.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public interface IPointOfInterest
    {
        Vec3d Position { get; }
        string Type { get; }
    }

    public interface IAnimalNest : IPointOfInterest
    {
        float DistanceWeighting { get; }
        bool IsSuitableFor(Entity entity, string[] nestTypes);
        bool Occupied(Entity entity);
        void SetOccupier(Entity entity);
        bool TryAddEgg(ItemStack egg);
    }

    public interface IHeatSource
    {
        float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
    }

    public class POIRegistry : ModSystem
    {
        public readonly List<IPointOfInterest> Pois = new();
        public void AddPOI(IPointOfInterest poi) { if (!Pois.Contains(poi)) Pois.Add(poi); }
        public void RemovePOI(IPointOfInterest poi) => Pois.Remove(poi);
        /// <summary>The matching point nearest to the position, distances scaled by each nest's weighting.</summary>
        public IPointOfInterest GetWeightedNearestPoi(Vec3d centerPos, float radius, ActionBoolReturn<IPointOfInterest> matcher = null)
            => Pois.Where(p => p.Position.SquareDistanceTo(centerPos) <= radius * radius && (matcher == null || matcher(p)))
                .OrderBy(p => p.Position.SquareDistanceTo(centerPos) * ((p as IAnimalNest)?.DistanceWeighting ?? 1)).FirstOrDefault();
    }

    public class BlockHenbox : Block { }
    public class BlockLog : Block { }
    public class BlockSapling : Block { }
    public class ItemCreature : Item { }

    /// <summary>A nest holding eggs in quantitySlots slots; eggs hatch once the nest has been occupied for their incubation days.</summary>
    public class BlockEntityHenBox : BlockEntity, IAnimalNest
    {
        public List<ItemSlot> Inventory = new();
        protected double occupiedTimeLast;
        protected Entity occupier;
        public Vec3d Position => new Vec3d(Pos.X + 0.5, Pos.Y, Pos.Z + 0.5);
        public string Type => Block.Attributes?["nestType"].AsString("ground") ?? "ground";
        public float DistanceWeighting => 2f;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (Inventory.Count == 0) for (int i = Block.Attributes?["quantitySlots"].AsInt(1) ?? 1; i > 0; i--) Inventory.Add(new ItemSlot());
            if (api.Side != EnumAppSide.Server) return;
            occupiedTimeLast = api.World.Calendar.TotalDays;
            api.ModLoader.GetModSystem<POIRegistry>().AddPOI(this);
            RegisterGameTickListener(On1500msTick, 1500);
        }

        public override void OnBlockRemoved() { base.OnBlockRemoved(); Api.ModLoader.GetModSystem<POIRegistry>()?.RemovePOI(this); }

        public int CountEggs() => Inventory.Count(s => !s.Empty);
        public virtual bool IsSuitableFor(Entity entity, string[] nestTypes) => nestTypes != null && nestTypes.Contains(Type);
        public bool Occupied(Entity entity) => occupier != null && occupier != entity && occupier.Alive;
        public void SetOccupier(Entity entity) => occupier = entity;

        public virtual bool TryAddEgg(ItemStack egg)
        {
            var slot = Inventory.FirstOrDefault(s => s.Empty);
            if (slot == null || egg == null) return false;
            slot.Itemstack = egg;
            MarkDirty(true);
            return true;
        }

        protected virtual void On1500msTick(float dt)
        {
            double now = Api.World.Calendar.TotalDays;
            if (occupier == null || !occupier.Alive) { occupiedTimeLast = now; return; }
            foreach (var slot in Inventory)
            {
                var chick = slot.Itemstack?.Attributes.GetTreeAttribute("chick");
                if (chick?.GetString("code") == null || now - occupiedTimeLast < chick.GetDouble("incubationDays", 5)) continue;
                var type = Api.World.GetEntityType(new AssetLocation(chick.GetString("code")));
                if (type == null) continue;
                var entity = Api.World.ClassRegistry.CreateEntity(type);
                entity.Pos.SetPos(Pos.X + 0.5, Pos.Y + 1, Pos.Z + 0.5);
                entity.Pos.Dimension = Pos.dimension;
                entity.WatchedAttributes.SetInt("generation", chick.GetInt("generation"));
                if (entity is EntityAgent agent) agent.HerdId = chick.GetLong("herdID");
                Api.World.SpawnEntity(entity);
                slot.Itemstack = null;
                MarkDirty(true);
            }
        }
    }

    /// <summary>Walks a laying animal to a nest whose type fits, lays an egg into it and sits; lays on the ground when no nest can be had.</summary>
    public class AiTaskSeekBlockAndLay : AiTaskBase
    {
        public IAnimalNest targetPoi;
        protected AnimationMetaData sitAnimMeta;
        protected bool laid;
        protected bool sitAnimStarted;
        protected string[] nestTypes;
        protected string[] chickCodes;
        protected double cooldownHours;
        protected float sitDays;
        double readyAtHours, sitStartDays;
        bool walking;

        public AiTaskSeekBlockAndLay(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
        {
            nestTypes = taskConfig["nestTypes"].AsArray<string>(Array.Empty<string>());
            chickCodes = taskConfig["chickCodes"].AsArray<string>(Array.Empty<string>());
            cooldownHours = taskConfig["layCooldownHours"].AsDouble(24);
            sitDays = taskConfig["sitDays"].AsFloat(0.05f);
            if (taskConfig["sitAnimation"].Exists) sitAnimMeta = new AnimationMetaData { Code = taskConfig["sitAnimation"].AsString(), Animation = taskConfig["sitAnimation"].AsString() }.Init();
        }

        public virtual float MinDistanceToTarget() => 0.01f;

        public override bool ShouldExecute()
        {
            if (entity.World.Calendar.TotalHours < readyAtHours) return false;
            targetPoi = entity.Api.ModLoader.GetModSystem<POIRegistry>().GetWeightedNearestPoi(entity.Pos.XYZ, 42f,
                poi => poi is IAnimalNest nest && !nest.Occupied(entity) && nest.IsSuitableFor(entity, nestTypes)) as IAnimalNest;
            return true;
        }

        public override void StartExecute()
        {
            laid = sitAnimStarted = false; walking = true;
            pathTraverser.NavigateTo_Async(targetPoi.Position, 0.03f, MinDistanceToTarget(), () => walking = false, () => walking = false);
        }

        public override bool ContinueExecute(float dt)
        {
            if (targetPoi == null) return false;
            if (targetPoi.Position.HorizontalSquareDistanceTo(entity.Pos.X, entity.Pos.Z) > MinDistanceToTarget()) return walking;
            if (!sitAnimStarted)
            {
                pathTraverser.Stop();
                targetPoi.SetOccupier(entity);
                if (sitAnimMeta != null) entity.AnimManager.StartAnimation(sitAnimMeta);
                sitAnimStarted = true;
                sitStartDays = entity.World.Calendar.TotalDays;
            }
            if (!laid)
            {
                laid = true;
                if (!targetPoi.TryAddEgg(MakeEgg())) return false;
                readyAtHours = entity.World.Calendar.TotalHours + cooldownHours;
            }
            return entity.World.Calendar.TotalDays - sitStartDays < sitDays;
        }

        public override void FinishExecute(bool cancelled)
        {
            if (sitAnimMeta != null) entity.AnimManager.StopAnimation(sitAnimMeta.Code);
            targetPoi?.SetOccupier(null);
            targetPoi = null;
        }

        ItemStack MakeEgg()
        {
            var item = entity.World.GetItem(new AssetLocation(entity.Properties.Attributes["eggItem"].AsString("game:egg-chicken-raw")));
            if (item == null) return null;
            var stack = new ItemStack(item);
            if (chickCodes.Length > 0)
            {
                var chick = new TreeAttribute();
                chick.SetString("code", chickCodes[entity.World.Rand.Next(chickCodes.Length)]);
                chick.SetInt("generation", entity.WatchedAttributes.GetInt("generation") + 1);
                stack.Attributes["chick"] = chick;
            }
            return stack;
        }

        void LayEggOnGround()
        {
            if (entity.World.Calendar.TotalHours < readyAtHours) return;
            var stack = MakeEgg();
            if (stack == null) return;
            readyAtHours = entity.World.Calendar.TotalHours + cooldownHours;
            entity.World.SpawnItemEntity(stack, entity.Pos.XYZ);
        }
    }

    public class Waypoint
    {
        public int Color;
        public string OwningPlayerUid;
        public Vec3d Position;
        public string Title;
        public string Icon;
        public bool Pinned;
        public string Guid;
    }

    public abstract class MapLayer { }

    public class WaypointMapLayer : MapLayer
    {
        public readonly List<Waypoint> Waypoints = new();
        /// <summary>
        /// The stub only appends the waypoint and ignores the player, so nothing is sent to any
        /// client. The game's layer also resends the waypoints to that player.
        /// </summary>
        public void AddWaypoint(Waypoint waypoint, IServerPlayer player) => Waypoints.Add(waypoint);
    }

    public class OwnedEntityMapLayer : MapLayer
    {
        public int ReloadCount;
        /// <summary>
        /// Only counts the calls; the game's layer rebuilds its entity markers.
        /// </summary>
        public void Reload() => ReloadCount++;
    }

    public class GuiDialogWorldMap : GuiDialog
    {
        public List<MapLayer> MapLayers;
        public GuiDialogWorldMap(ICoreClientAPI capi, List<MapLayer> mapLayers) : base(capi) { MapLayers = mapLayers; }
        public override string ToggleKeyCombinationCode => "worldmapdialog";
    }

    /// <summary>The world map: waypoints on the server, the map dialog and its layers on the client.</summary>
    public class WorldMapManager : ModSystem
    {
        public List<MapLayer> MapLayers = new();
        public GuiDialogWorldMap worldMapDlg;
        public override void StartServerSide(ICoreServerAPI api) => MapLayers.Add(new WaypointMapLayer());
        public override void StartClientSide(ICoreClientAPI api)
        {
            MapLayers.Add(new OwnedEntityMapLayer());
            worldMapDlg = new GuiDialogWorldMap(api, MapLayers);
        }
    }

    public class EntityOwnership
    {
        public long EntityId;
        public EntityPos Pos;
        public string Name;
        public string Color;
    }

    public class ModSystemEntityOwnership : ModSystem
    {
        public Dictionary<string, EntityOwnership> SelfOwnerShips { get; set; } = new();
    }
}

namespace Vintagestory.Client.NoObf
{
    /// <summary>The client's panel that names the block or entity the player looks at.</summary>
    public class HudElementBlockAndEntityInfo
    {
        readonly ICoreClientAPI capi;
        Entity currentEntity;
        public HudElementBlockAndEntityInfo(ICoreClientAPI capi) { this.capi = capi; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ShouldReceiveRenderEvents()
        {
            currentEntity = capi.World.Player?.Entity?.EntitySelection?.Entity;
            return currentEntity != null;
        }
    }
}
