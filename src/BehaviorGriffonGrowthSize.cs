/*
 * Keeps a griffon's client model size in step with its growth. On spawn, on load and on every tick
 * the size is set to baseSize plus the growth fraction times growthSize. The fraction comes from
 * timeSpawned and hoursToGrow, falling back to the synced "age" value when there is no spawn time.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LorriVel
{
    /// <summary>
    /// Scales the client-side model size with the entity's growth age.
    /// </summary>
    public class BehaviorGriffonGrowthSize : EntityBehavior
    {
        float baseSize, growthSize, hoursToGrow;

        public BehaviorGriffonGrowthSize(Entity entity) : base(entity) { }
        public override string PropertyName() => "griffongrowthsize";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            baseSize = attributes["baseSize"].AsFloat(1f);
            growthSize = attributes["growthSize"].AsFloat(0f);
            hoursToGrow = attributes["hoursToGrow"].AsFloat(216f);
        }

        public override void OnEntitySpawn() { ApplySize(); }
        public override void OnEntityLoaded() { ApplySize(); }
        public override void OnGameTick(float dt) { ApplySize(); }

        void ApplySize()
        {
            if (entity.World.Side != EnumAppSide.Client || entity.Properties?.Client == null) return;
            ITreeAttribute tree = entity.WatchedAttributes.GetTreeAttribute("grow");
            if (tree == null) return;
            // When the spawn time is known, the age is computed locally from the calendar rather
            // than taken from the server's age value.
            float age = tree.HasAttribute("timeSpawned")
                ? BehaviorGriffonGrow.GrowthProgress(entity.World.Calendar.TotalHours, tree.GetDouble("timeSpawned"), hoursToGrow)
                : tree.GetFloat("age");
            // With baseSize 1, growthSize 0.5 and age 0.5 the size becomes 1.25; the age is
            // clamped again here because the fallback value comes straight from the tree.
            entity.Properties.Client.Size = baseSize + GameMath.Clamp(age, 0, 1) * growthSize;
        }
    }
}
