// Stand-in for the game's API (not the game): items, blocks, block entities and shapes the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling) { }
    }

    public class Item : CollectibleObject { }

    /// <summary>Variant values by group; a missing group reads as null.</summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }

    public class Block : CollectibleObject
    {
        public EnumBlockMaterial BlockMaterial;
        public int Fertility;
        public int Replaceable;
        public string EntityClass;
        public JsonObject[] BlockEntityBehaviors = Array.Empty<JsonObject>();
        public bool IsLiquid;
        public Cuboidf[] CollisionBoxes;
        public bool[] SideSolid = new bool[6];
        public VariantDictionary Variant = new();
        public virtual Cuboidf[] GetCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => CollisionBoxes;
        public AssetLocation CodeWithVariant(string type, string value)
        {
            var parts = Code.Path.Split('-');
            int index = Variant.Keys.ToList().IndexOf(type);
            int first = parts.Length - Variant.Count;
            if (index >= 0) parts[first + index] = value;
            return new AssetLocation(Code.Domain, string.Join("-", parts));
        }
        public T GetInterface<T>(IWorldAccessor world, BlockPos pos) where T : class
            => this as T ?? world.BlockAccessor.GetBlockEntity(pos) as T;
    }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();
        public ItemStack(Item item, int stacksize = 1) { Collectible = item; StackSize = stacksize; }
        public ItemStack(Block block, int stacksize = 1) { Collectible = block; StackSize = stacksize; }
        public Item Item => Collectible as Item;
        public ItemStack Clone() => new ItemStack(Item, StackSize) { Collectible = Collectible, Attributes = (ITreeAttribute)Attributes.Clone() };
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public bool Empty => Itemstack == null || Itemstack.StackSize <= 0;
        /// <summary>
        /// Empty here; the game's MarkDirty tells the owning inventory that the slot changed.
        /// </summary>
        public void MarkDirty() { }
        public ItemStack TakeOut(int quantity)
        {
            if (Empty) return null;
            var taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public bool DidOffset;
    }

    public class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        public List<BlockEntityBehavior> Behaviors = new();
        readonly List<long> listeners = new();
        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            foreach (var behavior in Behaviors) behavior.Initialize(api, behavior.properties);
        }
        public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval);
            listeners.Add(id);
            return id;
        }
        /// <summary>
        /// Empty in this stub, while the game's MarkDirty schedules the block entity for saving and
        /// sends it to clients.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { foreach (var b in Behaviors) b.ToTreeAttributes(tree); }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { foreach (var b in Behaviors) b.FromTreeAttributes(tree, worldAccessForResolve); }
        /// <summary>
        /// Only unregisters this block entity's tick listeners; the game's version also calls
        /// OnBlockRemoved on each behaviour.
        /// </summary>
        public virtual void OnBlockRemoved() { foreach (long id in listeners) Api.Event.UnregisterGameTickListener(id); }
    }

    public class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public JsonObject properties;
        public ICoreAPI Api;
        public BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }
        public virtual void Initialize(ICoreAPI api, JsonObject properties) { Api = api; this.properties = properties; }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
    }

    public class ShapeElementFace
    {
        public string Texture;
        public float[] Uv;
        public int Rotation;
        public int Glow;
        public bool Enabled = true;
        public sbyte ReflectiveMode;
        public sbyte[] WindMode;
        public sbyte[] WindData;
        public ShapeElementFace Clone() => new ShapeElementFace { Texture = Texture, Uv = (float[])Uv?.Clone(), Rotation = Rotation, Glow = Glow, Enabled = Enabled, ReflectiveMode = ReflectiveMode, WindMode = (sbyte[])WindMode?.Clone(), WindData = (sbyte[])WindData?.Clone() };
    }

    public class ShapeElement
    {
        public string Name;
        public string StepParentName;
        public ShapeElementFace[] FacesResolved;
        public Dictionary<string, ShapeElementFace> Faces { set => FacesResolved = new[] { "north", "east", "south", "west", "up", "down" }.Select(f => value.TryGetValue(f, out var face) ? face : null).ToArray(); }
        public ShapeElement[] Children;
        public ShapeElement Clone() => new ShapeElement { Name = Name, StepParentName = StepParentName, FacesResolved = FacesResolved?.Select(f => f?.Clone()).ToArray(), Children = Children?.Select(c => c.Clone()).ToArray() };
    }

    public class Shape
    {
        public ShapeElement[] Elements;
        public Dictionary<string, string> Textures = new();
        public Dictionary<string, int[]> TextureSizes = new();
        public int TextureWidth = 16, TextureHeight = 16;
        public Shape Clone() => new Shape
        {
            Elements = Elements?.Select(e => e.Clone()).ToArray(),
            Textures = new(Textures), TextureSizes = TextureSizes.ToDictionary(p => p.Key, p => (int[])p.Value.Clone()),
            TextureWidth = TextureWidth, TextureHeight = TextureHeight
        };

        /// <summary>Attaches the overlay's elements under the element each names as its step parent (at the root when none matches).</summary>
        public bool StepParentShape(Shape overlay, string overlayTexturePath, string parentFileNameForLogging, string childFileNameForLogging, ILogger logger, Action<string, AssetLocation> onTexture)
        {
            foreach (var element in overlay.Elements ?? Array.Empty<ShapeElement>())
            {
                var parent = Find(Elements, element.StepParentName);
                if (parent == null) Elements = (Elements ?? Array.Empty<ShapeElement>()).Append(element).ToArray();
                else parent.Children = (parent.Children ?? Array.Empty<ShapeElement>()).Append(element).ToArray();
            }
            foreach (var texture in overlay.Textures) if (!Textures.ContainsKey(texture.Key)) { Textures[texture.Key] = texture.Value; onTexture?.Invoke(texture.Key, new AssetLocation(texture.Value)); }
            return true;
        }

        static ShapeElement Find(ShapeElement[] elements, string name)
        {
            if (elements == null || name == null) return null;
            foreach (var e in elements) { if (e.Name == name) return e; var c = Find(e.Children, name); if (c != null) return c; }
            return null;
        }
    }
}
