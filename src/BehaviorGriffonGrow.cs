/*
 * Extends the base growth behavior for griffon cubs. On the server, each cub gets a random gender
 * that is stored and synced, and only adult codes ending in that gender are kept. Once a second
 * the growth age is recomputed from calendar hours and synced whenever it changes. When the cub
 * becomes an adult, its markings, state and companion-map data are handed over before the base
 * conversion runs.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel
{
    public class BehaviorGriffonGrow : EntityBehaviorGrow
    {
        float sizeUpdateTimer;
        public BehaviorGriffonGrow(Entity entity) : base(entity) { }
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            // Clients and non-cub entities keep the base list of adult codes unchanged.
            if (entity.World.Side != EnumAppSide.Server || !entity.Code.Path.StartsWith("griffon-cub-")) return;
            string gender = entity.WatchedAttributes.GetString("fswGriffonGender");
            // A gender already saved on the cub is kept; any missing or unknown value is replaced.
            if (gender != "male" && gender != "female")
            {
                gender = entity.World.Rand.Next(2) == 0 ? "male" : "female";
                entity.WatchedAttributes.SetString("fswGriffonGender", gender);
                entity.WatchedAttributes.MarkPathDirty("fswGriffonGender");
            }
            // With gender "female", only adult codes ending in "-female" remain.
            AdultEntityCodes = Array.FindAll(AdultEntityCodes, code => code.Path.EndsWith("-" + gender));
        }
        /// <summary>
        /// Returns the fraction of the duration that has passed, clamped to 0..1, with the duration
        /// held to at least 0.001. Spawned at hour 100 with now at hour 154 and a duration of 216,
        /// it gives 0.25.
        /// </summary>
        public static float GrowthProgress(double now, double spawned, float duration) => (float)GameMath.Clamp((now - spawned) / Math.Max(.001, duration), 0, 1);
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            sizeUpdateTimer += dt;
            if (sizeUpdateTimer < 1f) return;
            sizeUpdateTimer = 0;
            ITreeAttribute tree = entity.WatchedAttributes.GetTreeAttribute("grow");
            if (tree == null) return;
            float age = GrowthProgress(entity.World.Calendar.TotalHours, tree.GetDouble("timeSpawned"), HoursToGrow);
            // Changes smaller than 0.001 are skipped, so the attribute is not re-sent without
            // need.
            if (Math.Abs(age - tree.GetFloat("age")) < .001f) return;
            tree.SetFloat("age", age);
            // Sync the growth age to clients as it changes.
            entity.WatchedAttributes.MarkPathDirty("grow");
        }
        protected override void BecomeAdult(Entity adult, bool keepTextureIndex)
        {
            // Carry the cub's variants and state over to the adult.
            BehaviorGriffonMarkings.CopyVariants(entity, adult);
            Commands.FSWildsBehavior.CopyState(entity, adult);
            Commands.FswCompanionMapSystem.PrepareGrowth(entity);
            base.BecomeAdult(adult, keepTextureIndex);
        }
    }
}
