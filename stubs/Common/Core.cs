// Stand-in for the game's API (not the game): the core types of the game's common API that the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }
    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent, StopAndSkipDefault }
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }
    public enum EnumInteractMode { Attack, Interact }
    public enum EnumGameMode { Guest, Survival, Creative, Spectator }
    public enum EnumDamageSource { Block, Player, Fall, Drown, Revive, Void, Suicide, Internal, Entity, Explosion, Machine, Unknown, Weather }
    public enum EnumDamageType { Gravity, Fire, BluntAttack, SlashingAttack, PiercingAttack, Suffocation, Heal, Poison, Hunger, Crushing, Frost, Electricity, Heat, Injury }
    public enum EnumDespawnReason { Death, Combusted, OutOfRange, PickedUp, Unload, Disconnect, Expire, Removed }
    public enum EnumChatType { CommandSuccess, CommandError, OwnMessage, OthersMessage, Notification, AllGroups }
    public enum EnumAnimationBlendMode { Add, Average, AddAverage }
    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Mantle, Plant, Glass, Ceramic, Cloth, Lava, Brick, Fire, Meta, Other }
    public enum EnumBlockAccessFlags { None = 0, BuildOrBreak = 1, Use = 2, Traverse = 4 }
    public enum EnumClientState { Connecting, Connected, Playing, Queued }

    public delegate bool ActionConsumable();
    public delegate bool ActionConsumable<T>(T t1);

    public static class BlockLayersAccess
    {
        public const int Default = 0, Solid = 1, Fluid = 2, SolidBlocks = 3, MostSolid = 4;
    }

    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain;
        public string Path;
        public AssetLocation(string code)
        {
            int colon = code?.IndexOf(':') ?? -1;
            Domain = colon > 0 ? code.Substring(0, colon).ToLowerInvariant() : "game";
            Path = colon >= 0 ? code.Substring(colon + 1) : code;
        }
        public AssetLocation(string domain, string path) { Domain = domain ?? "game"; Path = path; }
        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix)) Path = prefix + Path; return this; }
        public AssetLocation WithPathAppendixOnce(string appendix) { if (!Path.EndsWith(appendix)) Path += appendix; return this; }
        public string FirstCodePart() => Path.Split('-')[0];
        public override string ToString() => Domain + ":" + Path;
        public static implicit operator string(AssetLocation loc) => loc?.ToString();
        public bool Equals(AssetLocation other) => other is not null && other.Domain == Domain && other.Path == Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public interface IAsset
    {
        AssetLocation Location { get; }
        byte[] Data { get; }
        T ToObject<T>(JsonSerializerSettings settings = null);
        string ToText();
    }

    public interface IAssetManager
    {
        IAsset Get(AssetLocation location);
        IAsset TryGet(AssetLocation location, bool loadAsset = true);
    }

    public interface ILogger
    {
        void Error(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Notification(string format, params object[] args);
    }

    public interface IModLoader
    {
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> onDelayed, int millisecondDelay);
    }

    public interface INetworkChannel
    {
        string ChannelName { get; }
        INetworkChannel RegisterMessageType(Type type);
        INetworkChannel RegisterMessageType<T>();
    }

    public interface INetworkAPI
    {
        INetworkChannel RegisterChannel(string channelName);
        INetworkChannel GetChannel(string channelName);
    }

    public interface IClassRegistryAPI
    {
        Entity CreateEntity(EntityProperties entityType);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        IWorldAccessor World { get; }
        IAssetManager Assets { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        INetworkAPI Network { get; }
        IEventAPI Event { get; }
        void RegisterEntityBehaviorClass(string className, Type type);
        void RegisterEntity(string className, Type type);
        void RegisterItemClass(string className, Type type);
        void RegisterBlockClass(string className, Type type);
        void RegisterBlockEntityClass(string className, Type type);
        void RegisterBlockEntityBehaviorClass(string className, Type type);
    }

    public interface IGameCalendar
    {
        double TotalHours { get; }
        double TotalDays { get; }
    }

    public interface IWorldChunk { }

    public interface IBlockAccessor
    {
        int MapSizeY { get; }
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        bool IsValidPos(BlockPos pos);
        IWorldChunk GetChunkAtBlockPos(BlockPos pos);
        void SetBlock(int blockId, BlockPos pos);
        void ExchangeBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
    }

    public interface ILandClaimAPI
    {
        bool TryAccess(IPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlag);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        ICoreAPI Api { get; }
        Random Rand { get; }
        long ElapsedMilliseconds { get; }
        IGameCalendar Calendar { get; }
        ILogger Logger { get; }
        IClassRegistryAPI ClassRegistry { get; }
        IBlockAccessor BlockAccessor { get; }
        IList<Block> Blocks { get; }
        ILandClaimAPI Claims { get; }
        CollisionTester CollisionTester { get; }
        IPlayer[] AllOnlinePlayers { get; }
        Entity GetEntityById(long entityId);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        Entity[] GetEntitiesAround(Vec3d position, float horRange, float vertRange, ActionConsumable<Entity> matches = null);
        IPlayer PlayerByUid(string playerUid);
        Item GetItem(AssetLocation itemCode);
        Block GetBlock(AssetLocation blockCode);
        Block GetBlock(int blockId);
        EntityProperties GetEntityType(AssetLocation entityCode);
        void SpawnEntity(Entity entity);
        Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
        long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
    }

    /// <summary>Tells whether a box at a position overlaps solid blocks.</summary>
    public class CollisionTester
    {
        /// <summary>
        /// The stub ignores alsoCheckTouch and the X and Z extents of the block boxes. A cell the
        /// entity box overlaps counts as colliding when any of its collision boxes has its top
        /// above the bottom of the entity box. The game's tester checks whether the boxes really
        /// overlap.
        /// </summary>
        public bool IsColliding(IBlockAccessor blockAccessor, Cuboidf entityBoxRel, Vec3d pos, bool alsoCheckTouch = true)
        {
            for (int x = (int)Math.Floor(pos.X + entityBoxRel.X1); x <= (int)Math.Floor(pos.X + entityBoxRel.X2 - 0.0001); x++)
                for (int y = (int)Math.Floor(pos.Y + entityBoxRel.Y1); y <= (int)Math.Floor(pos.Y + entityBoxRel.Y2 - 0.0001); y++)
                    for (int z = (int)Math.Floor(pos.Z + entityBoxRel.Z1); z <= (int)Math.Floor(pos.Z + entityBoxRel.Z2 - 0.0001); z++)
                    {
                        var bpos = new BlockPos(x, y, z);
                        var block = blockAccessor.GetBlock(bpos);
                        var boxes = block.GetCollisionBoxes(blockAccessor, bpos);
                        if (boxes != null) foreach (var box in boxes) if (pos.Y + entityBoxRel.Y1 < y + box.Y2 - 0.0001) return true;
                    }
            return false;
        }
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }

    public interface IPlayerInventoryManager
    {
        ItemSlot ActiveHotbarSlot { get; }
        bool TryGiveItemstack(ItemStack itemstack, bool slotNotifyEffect = false);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
        IWorldPlayerData WorldData { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public int DamageTier;
        public Entity SourceEntity;
        public Entity CauseEntity;
        public Entity GetCauseEntity() => CauseEntity ?? SourceEntity;
    }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float Weight = 1;
        public float AnimationSpeed = 1;
        public float EaseInSpeed = 10, EaseOutSpeed = 10;
        public EnumAnimationBlendMode BlendMode;
        public bool SupressDefaultAnimation;
        public AnimationMetaData Init() { Code = (Code ?? Animation)?.ToLowerInvariant(); Animation ??= Code; return this; }
    }

    public class RunningAnimation
    {
        public AnimationMetaData meta;
        public bool Running;
    }

    public class AttachmentPoint { public string Code; }

    public class AttachmentPointAndPose
    {
        public AttachmentPoint AttachPoint;
        public float[] AnimModelMatrix = new Matrixf().Values;
    }

    public interface IAnimator
    {
        RunningAnimation GetAnimationState(string name);
        AttachmentPointAndPose GetAttachmentPointPose(string code);
    }

    public interface IAnimationManager
    {
        IAnimator Animator { get; }
        bool StartAnimation(AnimationMetaData animdata);
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
    }

    /// <summary>An entity's animations: which are running and where the attachment points sit.</summary>
    public class AnimationManager : IAnimationManager, IAnimator
    {
        public readonly Dictionary<string, RunningAnimation> ActiveAnimationsByAnimCode = new();
        public readonly Dictionary<string, AttachmentPointAndPose> AttachmentPoints = new();
        public IAnimator Animator => this;
        public bool StartAnimation(AnimationMetaData animdata)
        {
            ActiveAnimationsByAnimCode[animdata.Code ?? animdata.Animation] = new RunningAnimation { meta = animdata, Running = true };
            return true;
        }
        /// <summary>
        /// Any code starts here because the stub builds the metadata from the code itself and
        /// always returns true. The game's manager looks the code up among the entity type's
        /// animation configs and returns false when none matches.
        /// </summary>
        public bool StartAnimation(string configCode) => StartAnimation(new AnimationMetaData { Code = configCode, Animation = configCode });
        public void StopAnimation(string code) { if (code != null) ActiveAnimationsByAnimCode.Remove(code); }
        public RunningAnimation GetAnimationState(string name) => ActiveAnimationsByAnimCode.TryGetValue(name, out var a) ? a : null;
        /// <summary>
        /// For a code not seen before, the stub makes and stores a new pose for that attachment
        /// point. The game's animator gives null for a point the shape does not have.
        /// </summary>
        public AttachmentPointAndPose GetAttachmentPointPose(string code)
        {
            if (!AttachmentPoints.TryGetValue(code, out var pose)) AttachmentPoints[code] = pose = new AttachmentPointAndPose { AttachPoint = new AttachmentPoint { Code = code } };
            return pose;
        }
    }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public string MouseButton;
    }
}
