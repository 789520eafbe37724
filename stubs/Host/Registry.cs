// Stand-in for the game (not the game): the class registry and asset loading, as the game does them for a mod.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace GameStub
{
    /// <summary>Classes by the names they are registered under, on one side.</summary>
    public class ClassRegistry : IClassRegistryAPI
    {
        readonly World world;
        public readonly Dictionary<string, Type> EntityBehaviors = new(StringComparer.OrdinalIgnoreCase)
        {
            ["health"] = typeof(EntityBehaviorHealth), ["nametag"] = typeof(EntityBehaviorNameTag), ["taskai"] = typeof(EntityBehaviorTaskAI),
            ["harvestable"] = typeof(EntityBehaviorHarvestable), ["rideable"] = typeof(EntityBehaviorRideable), ["selectionboxes"] = typeof(EntityBehaviorSelectionBoxes),
            ["mortallywoundable"] = typeof(EntityBehaviorMortallyWoundable), ["grow"] = typeof(EntityBehaviorGrow), ["multiplybase"] = typeof(EntityBehaviorMultiplyBase)
        };
        public readonly Dictionary<string, Type> EntityClasses = new() { ["EntityAgent"] = typeof(EntityAgent), ["EntityPlayer"] = typeof(EntityPlayer), ["EntityItem"] = typeof(EntityItem) };
        public readonly Dictionary<string, Type> ItemClasses = new() { ["Item"] = typeof(Item), ["ItemCreature"] = typeof(ItemCreature) };
        public readonly Dictionary<string, Type> BlockClasses = new() { ["Block"] = typeof(Block), ["BlockHenbox"] = typeof(BlockHenbox) };
        public readonly Dictionary<string, Type> BlockEntityClasses = new() { ["HenBox"] = typeof(BlockEntityHenBox) };
        public readonly Dictionary<string, Type> BlockEntityBehaviors = new();
        public readonly Dictionary<string, Type> AiTasks = new() { ["wander"] = typeof(AiTaskWander) };

        public ClassRegistry(World world) { this.world = world; }

        static Type Find(Dictionary<string, Type> classes, string name, string kind)
            => classes.TryGetValue(name, out var type) ? type : throw new InvalidOperationException($"No {kind} class registered as '{name}'.");

        public Entity CreateEntity(EntityProperties entityType)
        {
            var entity = (Entity)Activator.CreateInstance(Find(EntityClasses, entityType.Class ?? "EntityAgent", "entity"));
            entity.Properties = entityType.Clone();
            entity.Code = entityType.Code;
            return entity;
        }

        public EntityBehavior CreateEntityBehavior(Entity entity, string code) => (EntityBehavior)Activator.CreateInstance(Find(EntityBehaviors, code, "entity behaviour"), entity);
        public IAiTask CreateAiTask(string code, EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) => (IAiTask)Activator.CreateInstance(Find(AiTasks, code, "AI task"), entity, taskConfig, aiConfig);
        public BlockEntity CreateBlockEntity(string name) => (BlockEntity)Activator.CreateInstance(Find(BlockEntityClasses, name, "block entity"));
        public BlockEntityBehavior CreateBlockEntityBehavior(string name, BlockEntity be) => (BlockEntityBehavior)Activator.CreateInstance(Find(BlockEntityBehaviors, name, "block entity behaviour"), be);
    }

    public class Asset : IAsset
    {
        public AssetLocation Location { get; init; }
        public byte[] Data { get; init; }
        public string ToText() => Encoding.UTF8.GetString(Data);
        public T ToObject<T>(JsonSerializerSettings settings = null) => JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    /// <summary>The assets folder: assets/&lt;domain&gt;/&lt;path&gt;.</summary>
    public class AssetManager : IAssetManager
    {
        public readonly string Root;
        public AssetManager(string root) { Root = root; }
        string FileOf(AssetLocation location) => Path.Combine(Root, location.Domain, location.Path);
        /// <summary>
        /// The loadAsset argument is ignored and the file is read from disk on every call, whereas
        /// the game leaves the data unloaded when it is false.
        /// </summary>
        public IAsset TryGet(AssetLocation location, bool loadAsset = true)
            => File.Exists(FileOf(location)) ? new Asset { Location = location, Data = File.ReadAllBytes(FileOf(location)) } : null;
        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("Asset not found: " + location);

        /// <summary>Each variant of each type file in assets/*/&lt;folder&gt;: its domain, code path, variant states and resolved JSON.</summary>
        public IEnumerable<(string Domain, string Path, Dictionary<string, string> Variant, JObject Json)> LoadTypes(string folder)
        {
            if (!Directory.Exists(Root)) yield break;
            foreach (var domainDir in Directory.GetDirectories(Root).OrderBy(d => d))
            {
                var dir = Path.Combine(domainDir, folder);
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    var json = JObject.Parse(File.ReadAllText(file));
                    var combos = new List<(string Path, Dictionary<string, string> Variant)> { ((string)json["code"], new()) };
                    // Every combination of every variant group becomes a type. The game's
                    // skipVariants and allowedVariants filters, and any combine mode set on a
                    // group, are not applied here.
                    foreach (var group in json["variantgroups"] as JArray ?? new JArray())
                        combos = combos.SelectMany(c => group["states"].Select(s => (c.Path + "-" + s, new Dictionary<string, string>(c.Variant) { [(string)group["code"]] = (string)s }))).ToList();
                    foreach (var combo in combos)
                        yield return (Path.GetFileName(domainDir), combo.Path, combo.Variant, (JObject)ResolveByType(json.DeepClone(), combo.Path));
                }
            }
        }

        /// <summary>Replaces each xByType property by x, taking the value of the first key whose wildcard matches the code.</summary>
        static JToken ResolveByType(JToken token, string code)
        {
            if (token is JArray array) { for (int i = 0; i < array.Count; i++) array[i] = ResolveByType(array[i], code); return array; }
            if (token is not JObject obj) return token;
            foreach (var prop in obj.Properties().ToList())
            {
                if (prop.Name.EndsWith("ByType") && prop.Value is JObject byType)
                {
                    prop.Remove();
                    var match = byType.Properties().FirstOrDefault(p => WildcardUtil.Match(p.Name.Contains(':') ? p.Name.Substring(p.Name.IndexOf(':') + 1) : p.Name, code));
                    if (match != null) obj[prop.Name.Substring(0, prop.Name.Length - 6)] = ResolveByType(match.Value, code);
                }
                else prop.Value = ResolveByType(prop.Value, code);
            }
            return obj;
        }
    }
}

namespace Vintagestory.API.Common
{
    /// <summary>An item stack lying in the world.</summary>
    public class EntityItem : Entities.Entity
    {
        public ItemStack Itemstack;
    }
}

namespace Vintagestory.GameContent
{
    /// <summary>A lit fire pit: the stand-in's heat source.</summary>
    public class BlockFirepit : Block, IHeatSource
    {
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) => 10;
    }
}
