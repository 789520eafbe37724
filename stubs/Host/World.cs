// Stand-in for the game (not the game): one side's flat world with its entities, blocks, timers and physics.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GameStub
{
    /// <summary>Game time, shared by both sides.</summary>
    public class GameClock : IGameCalendar
    {
        public long ElapsedMilliseconds;
        /// <summary>Game hours that pass per real second.</summary>
        public double HoursPerSecond = 1 / 60.0;
        public double TotalHours { get; set; } = 24;
        public double TotalDays => TotalHours / 24;
        public void Advance(float dt) { ElapsedMilliseconds += (long)Math.Round(dt * 1000); TotalHours += dt * HoursPerSecond; }
    }

    public class Logger : ILogger
    {
        readonly string prefix;
        readonly List<string> lines;
        public Logger(string prefix, List<string> lines) { this.prefix = prefix; this.lines = lines; }
        void Add(string level, string format, object[] args)
        {
            string line = $"[{prefix} {level}] " + (args.Length > 0 ? string.Format(format, args) : format);
            lock (lines) lines.Add(line);
            Console.WriteLine(line);
        }
        public void Error(string format, params object[] args) => Add("Error", format, args);
        public void Warning(string format, params object[] args) => Add("Warning", format, args);
        public void Notification(string format, params object[] args) => Add("Notification", format, args);
    }

    public class ModLoader : IModLoader
    {
        public readonly List<ModSystem> Systems = new();
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
            => Systems.OfType<T>().FirstOrDefault(s => withInheritance || s.GetType() == typeof(T));
    }

    class Chunk : IWorldChunk { }

    /// <summary>A flat world: soil below GroundLevel, air above, unless a block was set.</summary>
    public class BlockAccessor : IBlockAccessor
    {
        public const int GroundLevel = 4;
        public int LoadedRadius = 256;
        readonly World world;
        readonly Dictionary<BlockPos, int> solid = new(), fluid = new();
        public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
        static readonly Chunk chunk = new();
        public BlockAccessor(World world) { this.world = world; }
        public int MapSizeY => 256;
        int DefaultId(BlockPos pos) => pos.Y < GroundLevel ? world.GetBlock(new AssetLocation("game:soil-medium-normal")).Id : 0;
        public Block GetBlock(BlockPos pos) => GetBlock(pos, BlockLayersAccess.Default);
        public Block GetBlock(BlockPos pos, int layer)
        {
            var key = new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension);
            if (layer == BlockLayersAccess.Fluid) return world.GetBlock(fluid.TryGetValue(key, out int f) ? f : 0);
            return world.GetBlock(solid.TryGetValue(key, out int id) ? id : DefaultId(key));
        }
        /// <summary>
        /// Only Y is checked, whereas the game also rejects X and Z outside the map size.
        /// </summary>
        public bool IsValidPos(BlockPos pos) => pos.Y >= 0 && pos.Y < MapSizeY;
        /// <summary>
        /// Chunks exist only in dimension 0 within LoadedRadius of the origin, all as one shared
        /// empty object; the game loads chunks around players instead.
        /// </summary>
        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => pos.dimension == 0 && Math.Abs(pos.X) < LoadedRadius && Math.Abs(pos.Z) < LoadedRadius ? chunk : null;

        public void SetBlock(int blockId, BlockPos pos)
        {
            var key = pos.Copy();
            var block = world.GetBlock(blockId);
            if (block.IsLiquid) { fluid[key] = blockId; return; }
            if (BlockEntities.Remove(key, out var old)) old.OnBlockRemoved();
            solid[key] = blockId;
            if (block.EntityClass == null) return;
            var registry = (ClassRegistry)world.ClassRegistry;
            var be = registry.CreateBlockEntity(block.EntityClass);
            be.Pos = key; be.Block = block;
            foreach (var config in block.BlockEntityBehaviors)
            {
                var behavior = registry.CreateBlockEntityBehavior(config["name"].AsString(), be);
                behavior.properties = config["properties"];
                be.Behaviors.Add(behavior);
            }
            BlockEntities[key] = be;
            be.Initialize(world.Api);
        }

        public void ExchangeBlock(int blockId, BlockPos pos) => solid[pos.Copy()] = blockId;
        public BlockEntity GetBlockEntity(BlockPos pos) => BlockEntities.TryGetValue(new BlockPos(pos.X, pos.Y, pos.Z, pos.dimension), out var be) ? be : null;

        /// <summary>The height an entity at this position would stand on: the top of the highest collision box at or below it.</summary>
        public double SurfaceBelow(double x, double y, double z, int dim)
        {
            for (int by = (int)Math.Floor(y + 0.5); by >= 0; by--)
            {
                var pos = new BlockPos((int)Math.Floor(x), by, (int)Math.Floor(z), dim);
                var boxes = GetBlock(pos).GetCollisionBoxes(this, pos);
                if (boxes != null && boxes.Length > 0) return by + boxes.Max(b => b.Y2);
            }
            return 0;
        }
    }

    public class Player : IServerPlayer, IClientPlayer
    {
        public string PlayerUID { get; init; }
        public string PlayerName { get; init; }
        public EntityPlayer Entity { get; set; }
        public IWorldPlayerData WorldData { get; init; }
        public IPlayerInventoryManager InventoryManager { get; init; }
        public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;
        /// <summary>Whether this player plays on the host's client.</summary>
        public bool HasClient;
        public readonly List<string> Messages = new();
        public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
        {
            Messages.Add(message);
            Console.WriteLine($"[Chat to {PlayerName}] {message}");
        }
    }

    public class PlayerWorldData : IWorldPlayerData { public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival; }

    /// <summary>A small inventory: four slots, the first in hand.</summary>
    public class PlayerInventory : IPlayerInventoryManager
    {
        public readonly ItemSlot[] Slots = { new(), new(), new(), new() };
        public ItemSlot ActiveHotbarSlot => Slots[0];
        /// <summary>
        /// The whole stack goes into the first empty slot. Unlike the game, it is never merged into
        /// a part-filled slot of the same item or split over slots.
        /// </summary>
        public bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false)
        {
            var slot = Slots.FirstOrDefault(s => s.Empty);
            if (slot == null || itemstack == null || itemstack.StackSize <= 0) return false;
            slot.Itemstack = itemstack.Clone();
            itemstack.StackSize = 0;
            return true;
        }
    }

    class Timer { public long Id; public Action<float> Action; public int Interval; public long NextAt; public long LastAt; public bool Repeat; }

    public abstract class World : IWorldAccessor, ILandClaimAPI
    {
        public abstract EnumAppSide Side { get; }
        public ICoreAPI Api { get; set; }
        public Random Rand { get; set; } = new Random(1);
        public readonly GameClock Clock;
        public long ElapsedMilliseconds => Clock.ElapsedMilliseconds;
        public IGameCalendar Calendar => Clock;
        public ILogger Logger { get; set; }
        public IClassRegistryAPI ClassRegistry { get; }
        public BlockAccessor Accessor;
        public IBlockAccessor BlockAccessor => Accessor;
        public IList<Block> Blocks { get; } = new List<Block>();
        public ILandClaimAPI Claims => this;
        public CollisionTester CollisionTester { get; } = new CollisionTester();
        public readonly Dictionary<long, Entity> LoadedEntities = new();
        public readonly List<Player> Players = new();
        public IPlayer[] AllOnlinePlayers => Players.Where(p => p.ConnectionState == EnumClientState.Playing).ToArray<IPlayer>();
        public readonly Dictionary<string, EntityProperties> EntityTypes = new();
        public readonly Dictionary<string, Item> Items = new();
        public readonly Dictionary<string, Block> BlocksByCode = new();
        public readonly List<(AssetLocation Sound, Vec3d Position)> Sounds = new();
        readonly List<Timer> timers = new();
        long nextTimerId = 1;

        protected World(GameClock clock)
        {
            Clock = clock;
            ClassRegistry = new ClassRegistry(this);
            Accessor = new BlockAccessor(this);
        }

        /// <summary>
        /// Every access is allowed, whereas the game's land claim API refuses players without
        /// rights in a claimed area.
        /// </summary>
        public bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag) => true;

        public Entity GetEntityById(long entityId) => LoadedEntities.TryGetValue(entityId, out var e) ? e : null;
        public Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => LoadedEntities.Values.Where(e => Math.Pow(e.Pos.X - position.X, 2) + Math.Pow(e.Pos.Z - position.Z, 2) <= horRange * horRange
                && Math.Abs(e.Pos.Y - position.Y) <= vertRange && (matches == null || matches(e))).ToArray();
        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null)
            => GetEntitiesAround(position, horRange, vertRange, matches).OrderBy(e => e.Pos.XYZ.SquareDistanceTo(position)).FirstOrDefault();
        public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public Item GetItem(AssetLocation itemCode) => itemCode != null && Items.TryGetValue(itemCode.ToString(), out var i) ? i : null;
        public Block GetBlock(AssetLocation blockCode) => blockCode != null && BlocksByCode.TryGetValue(blockCode.ToString(), out var b) ? b : null;
        public Block GetBlock(int blockId) => blockId >= 0 && blockId < Blocks.Count ? Blocks[blockId] : Blocks[0];
        public EntityProperties GetEntityType(AssetLocation entityCode) => entityCode != null && EntityTypes.TryGetValue(entityCode.ToString(), out var t) ? t : null;

        public virtual void SpawnEntity(Entity entity)
        {
            LoadedEntities[entity.EntityId] = entity;
            entity.Initialize(entity.Properties, Api);
            entity.OnEntitySpawn();
        }

        /// <summary>Puts an entity loaded from a save into the world: its behaviours are built and told it was loaded.</summary>
        public void LoadEntity(Entity entity)
        {
            LoadedEntities[entity.EntityId] = entity;
            entity.Initialize(entity.Properties, Api);
            entity.OnEntityLoaded();
        }

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            var item = (EntityItem)((ClassRegistry)ClassRegistry).CreateEntity(GetEntityType(new AssetLocation("game:item")));
            item.Itemstack = itemstack.Clone();
            item.Pos.SetPos(position);
            if (velocity != null) item.Pos.Motion = velocity.Clone();
            SpawnEntity(item);
            return item;
        }

        /// <summary>
        /// Nothing is played: the sound is only recorded with its position, and the player, pitch,
        /// range and volume arguments are ignored.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => Sounds.Add((location, new Vec3d(posx, posy, posz)));

        public void Despawn(Entity entity)
        {
            if (LoadedEntities.Remove(entity.EntityId)) entity.OnEntityDespawn();
        }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var timer = new Timer { Id = nextTimerId++, Action = onGameTick, Interval = millisecondInterval, NextAt = ElapsedMilliseconds + millisecondInterval + initialDelayOffsetMs, LastAt = ElapsedMilliseconds, Repeat = true };
            timers.Add(timer);
            return timer.Id;
        }
        public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
        {
            var timer = new Timer { Id = nextTimerId++, Action = onDelayedCallback, NextAt = ElapsedMilliseconds + millisecondDelay, LastAt = ElapsedMilliseconds };
            timers.Add(timer);
            return timer.Id;
        }
        public void UnregisterGameTickListener(long listenerId) => timers.RemoveAll(t => t.Id == listenerId);

        /// <summary>Runs the tick listeners and callbacks that are due, then each entity's physics and behaviours.</summary>
        public virtual void Tick(float dt)
        {
            foreach (var timer in timers.ToArray())
            {
                if (timer.NextAt > ElapsedMilliseconds || !timers.Contains(timer)) continue;
                float elapsed = (ElapsedMilliseconds - timer.LastAt) / 1000f;
                timer.LastAt = ElapsedMilliseconds;
                if (timer.Repeat) timer.NextAt += Math.Max(1, timer.Interval) * (1 + (ElapsedMilliseconds - timer.NextAt) / Math.Max(1, timer.Interval));
                else timers.Remove(timer);
                timer.Action(elapsed);
            }
            foreach (var entity in LoadedEntities.Values.ToArray())
            {
                if (!LoadedEntities.ContainsKey(entity.EntityId)) continue;
                if (Side == EnumAppSide.Server) Physics(entity, dt);
                entity.OnGameTick(dt);
            }
        }

        /// <summary>Passengers ride along until they sneak off; motion moves the entity; gravity pulls it to the first solid block.</summary>
        void Physics(Entity entity, float dt)
        {
            if (entity is EntityAgent { MountedOn: { } seat } agent && !(agent.Controls.Sneak && agent.TryUnmount()))
            {
                entity.Pos.SetPos(seat.Entity.Pos.X, seat.Entity.Pos.Y + 1, seat.Entity.Pos.Z);
                entity.OnGround = false;
                return;
            }
            var pos = entity.Pos;
            pos.X += pos.Motion.X; pos.Y += pos.Motion.Y; pos.Z += pos.Motion.Z;
            double surface = Accessor.SurfaceBelow(pos.X, pos.Y, pos.Z, pos.Dimension);
            if (entity.ApplyGravity)
            {
                pos.Motion.Y = 0;
                pos.Y = pos.Y > surface ? Math.Max(surface, pos.Y - 20 * dt) : surface;
            }
            else if (pos.Y < surface) pos.Y = surface;
            entity.OnGround = Math.Abs(pos.Y - surface) < 0.01;
            if (entity.OnGround) { pos.Motion.X = 0; pos.Motion.Z = 0; }
        }

        /// <summary>The game's own blocks: air, soil, forest floor, stone, water, a grown log, a sapling and a fire pit.</summary>
        public void AddGameBlocks()
        {
            Cuboidf[] cube = { new Cuboidf(0, 0, 0, 1, 1, 1) };
            AddBlock(new Block { Code = new AssetLocation("game:air"), BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999 });
            AddBlock(new Block { Code = new AssetLocation("game:soil-medium-normal"), BlockMaterial = EnumBlockMaterial.Soil, Fertility = 50, CollisionBoxes = cube, SideSolid = Solid() });
            AddBlock(new Block { Code = new AssetLocation("game:forestfloor-0"), BlockMaterial = EnumBlockMaterial.Soil, Fertility = 30, CollisionBoxes = cube, SideSolid = Solid() });
            AddBlock(new Block { Code = new AssetLocation("game:rock-granite"), BlockMaterial = EnumBlockMaterial.Stone, CollisionBoxes = cube, SideSolid = Solid() });
            AddBlock(new Block { Code = new AssetLocation("game:water-still-7"), BlockMaterial = EnumBlockMaterial.Liquid, IsLiquid = true, Replaceable = 6000 });
            AddBlock(new BlockLog { Code = new AssetLocation("game:log-grown-oak-ud"), Class = "BlockLog", BlockMaterial = EnumBlockMaterial.Wood, CollisionBoxes = cube, SideSolid = Solid(), Variant = new() { ["type"] = "grown", ["wood"] = "oak", ["rotation"] = "ud" } });
            AddBlock(new BlockSapling { Code = new AssetLocation("game:sapling-oak-free"), Class = "BlockSapling", BlockMaterial = EnumBlockMaterial.Plant, Replaceable = 5000, Variant = new() { ["wood"] = "oak", ["cover"] = "free" } });
            AddBlock(new BlockFirepit { Code = new AssetLocation("game:firepit-lit"), BlockMaterial = EnumBlockMaterial.Stone, CollisionBoxes = new[] { new Cuboidf(0, 0, 0, 1, 0.2f, 1) } });
        }
        static bool[] Solid() => new[] { true, true, true, true, true, true };

        public void AddBlock(Block block)
        {
            block.Id = Blocks.Count;
            Blocks.Add(block);
            BlocksByCode[block.Code.ToString()] = block;
        }

        /// <summary>The entity, item and block types of the assets, made with this side's registered classes.</summary>
        public void LoadTypes(AssetManager assets)
        {
            var registry = (ClassRegistry)ClassRegistry;
            // The player type has only a health behaviour with a maximum of 15, while the game's
            // player entity has many more behaviours.
            EntityTypes["game:player"] = new EntityProperties { Code = new AssetLocation("game:player"), Class = "EntityPlayer",
                Server = new EntityServerProperties { BehaviorsAsJsonObj = new[] { new JsonObject(JObject.Parse("{code:'health',maxhealth:15}")) } } };
            EntityTypes["game:item"] = new EntityProperties { Code = new AssetLocation("game:item"), Class = "EntityItem" };
            foreach (var (domain, path, variant, json) in assets.LoadTypes("entities"))
            {
                var client = json["client"] as JObject ?? new JObject();
                var box = json["collisionBoxSize"];
                var type = new EntityProperties
                {
                    Code = new AssetLocation(domain, path), Class = (string)json["class"], Variant = variant, Attributes = new JsonObject(json["attributes"]),
                    Client = new EntityClientProperties
                    {
                        Size = (float?)client["size"] ?? 1,
                        Shape = client["shape"]?["base"] is JToken shape ? new CompositeShape { Base = new AssetLocation((string)shape) } : null,
                        Textures = (client["textures"] as JObject ?? new JObject()).Properties().ToDictionary(p => p.Name, p => new CompositeTexture { Base = new AssetLocation((string)p.Value["base"]) }),
                        BehaviorsAsJsonObj = Behaviors(client)
                    },
                    Server = new EntityServerProperties { BehaviorsAsJsonObj = Behaviors(json["server"]) }
                };
                if (box != null) type.CollisionBox = new Cuboidf(-(float)box["x"] / 2, 0, -(float)box["x"] / 2, (float)box["x"] / 2, (float)box["y"], (float)box["x"] / 2);
                EntityTypes[type.Code.ToString()] = type;
            }
            foreach (var (domain, path, variant, json) in assets.LoadTypes("itemtypes"))
            {
                var item = (Item)Activator.CreateInstance(registry.ItemClasses[(string)json["class"] ?? "Item"]);
                item.Code = new AssetLocation(domain, path); item.Class = (string)json["class"]; item.Attributes = new JsonObject(json["attributes"]);
                item.Id = Items.Count + 1;
                Items[item.Code.ToString()] = item;
            }
            foreach (var (domain, path, variant, json) in assets.LoadTypes("blocktypes"))
            {
                var block = (Block)Activator.CreateInstance(registry.BlockClasses[(string)json["class"] ?? "Block"]);
                block.Code = new AssetLocation(domain, path); block.Class = (string)json["class"]; block.EntityClass = (string)json["entityClass"];
                block.Attributes = new JsonObject(json["attributes"]);
                foreach (var v in variant) block.Variant[v.Key] = v.Value;
                block.BlockEntityBehaviors = (json["entityBehaviors"] as JArray ?? new JArray()).Select(t => new JsonObject(t)).ToArray();
                block.BlockMaterial = Enum.Parse<EnumBlockMaterial>((string)json["blockmaterial"] ?? "Stone", true);
                block.Fertility = (int?)json["fertility"] ?? 0;
                block.Replaceable = (int?)json["replaceable"] ?? 0;
                var cb = json["collisionbox"];
                block.CollisionBoxes = cb == null ? new[] { new Cuboidf(0, 0, 0, 1, 1, 1) } : cb.Type == JTokenType.Null ? null
                    : new[] { new Cuboidf((float)cb["x1"], (float)cb["y1"], (float)cb["z1"], (float)cb["x2"], (float)cb["y2"], (float)cb["z2"]) };
                block.SideSolid = Enumerable.Repeat((bool?)json["sideSolid"] ?? block.CollisionBoxes != null, 6).ToArray();
                AddBlock(block);
            }
        }

        static JsonObject[] Behaviors(JToken side) => (side?["behaviors"] as JArray ?? new JArray()).Select(t => new JsonObject(t)).ToArray();
    }

    public class ServerWorld : World, IServerWorldAccessor
    {
        long nextEntityId = 1;
        public ServerWorld(GameClock clock) : base(clock) { }
        public override EnumAppSide Side => EnumAppSide.Server;
        public override void SpawnEntity(Entity entity)
        {
            if (entity.EntityId == 0) entity.EntityId = nextEntityId++;
            base.SpawnEntity(entity);
        }
    }

    public class ClientWorld : World, IClientWorldAccessor
    {
        public ClientWorld(GameClock clock) : base(clock) { }
        public override EnumAppSide Side => EnumAppSide.Client;
        public Player LocalPlayer;
        public IClientPlayer Player => LocalPlayer;
    }
}
