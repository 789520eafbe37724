/*
 * Adds an arm-feather overlay to some griffons. The server rolls a synced flag once per entity
 * using the configured chance (default 0.40), and clients listen for changes to that flag so they
 * can rebuild the shape. During tesselation the overlay shape is loaded and its faces are moved
 * onto the parent's "griffonskin8" texture. The griffon markings are then applied and the overlay
 * is merged into the entity shape.
 */
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorriVel
{
    public class BehaviorGriffonFeathers : EntityBehavior
    {
        /// <summary>
        /// Watched-attribute key for the feather flag; if the key is present, the roll has already
        /// been made.
        /// </summary>
        public const string VariantKey = "fswArmFeathers";
        double chance;
        AssetLocation shapeLocation;

        public BehaviorGriffonFeathers(Entity entity) : base(entity) { }
        public override string PropertyName() => "griffonfeathervariant";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            chance = attributes["chance"].AsDouble(0.40);
            shapeLocation = new AssetLocation(attributes["shape"].AsString());
            if (entity.World.Side == EnumAppSide.Server) EnsureVariant(entity.WatchedAttributes, entity.World.Rand, chance);
            else entity.WatchedAttributes.RegisterModifiedListener(VariantKey, RefreshShape);
        }

        public static void EnsureVariant(ITreeAttribute data, System.Random random, double chance)
        {
            // An existing value is never rolled again, so the result stays fixed for that entity.
            if (data.HasAttribute(VariantKey)) return;
            // With a chance of 0.40, a draw of 0.3 sets true and a draw of 0.7 sets false.
            data.SetBool(VariantKey, random.NextDouble() < chance);
            // Only synced trees are marked dirty, so a plain tree can be passed in as well.
            if (data is SyncedTreeAttribute synced) synced.MarkPathDirty(VariantKey);
        }

        void RefreshShape() { entity.MarkShapeModified(); }

        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            if (entity.World.Side != EnumAppSide.Client || entityShape == null) return;
            if (!entity.WatchedAttributes.GetBool(VariantKey)) return;
            // "shapes/" and ".json" are added to the configured location only when they are not
            // already there.
            IAsset asset = entity.Api.Assets.TryGet(shapeLocation.Clone().WithPathPrefixOnce("shapes/").WithPathAppendixOnce(".json"));
            if (asset == null) return;
            Shape overlay = asset.ToObject<Shape>();
            // The incoming shape is copied before any change unless it is already a copy, so the
            // shared base shape stays unaltered.
            if (!shapeIsCloned) { entityShape = entityShape.Clone(); shapeIsCloned = true; }
            RemapTextures(overlay, entityShape);
            BehaviorGriffonMarkings.ApplyMarkings(overlay.Elements, 0,
                entity.WatchedAttributes.GetBool(BehaviorGriffonMarkings.SpotsKey, false),
                entity.WatchedAttributes.GetInt(BehaviorGriffonMarkings.EyeKey, 0));
            // Clearing the overlay's texture tables and copying the parent's size makes the merged
            // elements use the parent's texture space.
            overlay.Textures.Clear(); overlay.TextureSizes.Clear();
            overlay.TextureWidth = entityShape.TextureWidth; overlay.TextureHeight = entityShape.TextureHeight;
            entityShape.StepParentShape(overlay, null, shapeLocation.ToString(), shapePathForLogging,
                entity.Api.Logger, null);
        }

        // Scales the overlay's UVs from its own texture size to the parent's.
        public static void RemapTextures(Shape overlay, Shape parent)
        {
            // The griffonskin8 entry in the size table is used if one exists; otherwise the
            // shape's overall width and height are used.
            int[] source = overlay.TextureSizes != null && overlay.TextureSizes.TryGetValue("griffonskin8", out int[] overlaySize)
                ? overlaySize : new[] { overlay.TextureWidth, overlay.TextureHeight };
            int[] target = parent.TextureSizes != null && parent.TextureSizes.TryGetValue("griffonskin8", out int[] parentSize)
                ? parentSize : new[] { parent.TextureWidth, parent.TextureHeight };
            // Max(1, …) prevents division by zero; an overlay of 64x64 mapped onto a parent of
            // 128x64 gives scales of 2 and 1.
            RemapTextures(overlay.Elements,
                (float)target[0] / System.Math.Max(1, source[0]),
                (float)target[1] / System.Math.Max(1, source[1]));
        }

        public static void RemapTextures(ShapeElement[] elements, float scaleU = .5f, float scaleV = .5f)
        {
            if (elements == null) return;
            foreach (ShapeElement element in elements)
            {
                if (element.FacesResolved != null) foreach (ShapeElementFace face in element.FacesResolved)
                {
                    if (face == null) continue;
                    // Faces with no texture, a literal "null" or griffonskin8 are moved to
                    // griffonskin8 and rescaled; faces with any other texture are left as they
                    // are.
                    if (string.IsNullOrEmpty(face.Texture) || face.Texture == "null" || face.Texture == "griffonskin8")
                    {
                        face.Texture = "griffonskin8";
                        // Even UV indices are U coordinates and odd ones are V.
                        if (face.Uv != null) for (int i = 0; i < face.Uv.Length; i++) face.Uv[i] *= i % 2 == 0 ? scaleU : scaleV;
                    }
                }
                RemapTextures(element.Children, scaleU, scaleV);
            }
        }
    }
}
