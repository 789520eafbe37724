/*
 * Gives an entity a light source taken from the "lightHsv" attribute, defaulting to {0, 0, 1}, and
 * puts it back on any later tick that finds the entity's light cleared.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorriVel
{
    public class BehaviorEntityLight : EntityBehavior
    {
        byte[] lightHsv;
        public BehaviorEntityLight(Entity entity) : base(entity) { }
        public override string PropertyName() => "fswentitylight";
        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            lightHsv = attributes["lightHsv"].AsObject(new byte[] { 0, 0, 1 });
            // A copy is handed over, so later changes to the entity's array leave the stored value
            // intact.
            entity.LightHsv = (byte[])lightHsv.Clone();
        }
        public override void OnGameTick(float dt) { if (entity.LightHsv == null) entity.LightHsv = (byte[])lightHsv.Clone(); }
    }
}
