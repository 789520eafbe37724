/*
 * Gives each griffon a random wingtip overlay, body-spot flag and eye overlay, stores them as
 * watched attributes, and swaps the model's face textures to show them. The server picks any
 * missing values once in Initialize through EnsureVariants; clients instead listen for changes to
 * those three keys and mark the shape modified, which triggers OnTesselation again. OnTesselation
 * reads the stored values, clones the shape if needed and hands its elements to ApplyMarkings,
 * which walks the element tree and retextures matching faces. CopyVariants carries these markings,
 * plus the feather variant, from one entity to another.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorriVel;

public class BehaviorGriffonMarkings : EntityBehavior
{
    /// <summary>
    /// Watched-attribute keys for the stored variants. They are shared with other classes such as
    /// the trophy code.
    /// </summary>
    public const string WingKey = "fswWingtipVariant";
    public const string SpotsKey = "fswBodySpots";
    public const string EyeKey = "fswEyeVariant";
    /// <summary>
    /// Wingtip overlays. A stored wing value of 1 to 14 selects the texture "fswgriffonwingtip"
    /// plus that number, and 0 means no wingtip.
    /// </summary>
    public static readonly string[] WingOverlays = {
        "dark1", "dark2", "white1", "white2", "gray1", "gray2", "bronze1", "bronze2",
        "gold1", "gold2", "navy1", "navy2", "crimson1", "crimson2"
    };
    /// <summary>
    /// Eye overlays. A stored eye value of 1 to 6 is used as the texture suffix, and 0 means no eye
    /// overlay.
    /// </summary>
    public static readonly string[] EyeOverlays = { "gray", "red", "yellow", "gold", "blue", "green" };

    public BehaviorGriffonMarkings(Entity entity) : base(entity) { }
    public override string PropertyName() => "griffonmarkings";

    /// <summary>
    /// Rolls of 0.6 or more give 0 (no wingtip). Lower rolls are stretched over the 14 overlays, so
    /// 0.3 gives 0.3/0.6*14 = 7 and returns 8, while 0.59 gives 13.77, truncates to 13 and returns
    /// 14.
    /// </summary>
    public static int SelectWing(double roll) =>
        !(roll < 0.6) ? 0 : 1 + Math.Min(WingOverlays.Length - 1, (int)(roll / 0.6 * WingOverlays.Length));

    /// <summary>
    /// Only fills in keys that are absent, so values already stored on the entity are kept. Each
    /// new value is marked dirty when the tree is synced, so clients receive it. Spots are set with
    /// a 30% chance, and the eye value is a uniform 1 to 6.
    /// </summary>
    public static void EnsureVariants(ITreeAttribute data, Random random)
    {
        if (!data.HasAttribute(WingKey)) { data.SetInt(WingKey, SelectWing(random.NextDouble())); (data as SyncedTreeAttribute)?.MarkPathDirty(WingKey); }
        if (!data.HasAttribute(SpotsKey)) { data.SetBool(SpotsKey, random.NextDouble() < 0.3); (data as SyncedTreeAttribute)?.MarkPathDirty(SpotsKey); }
        if (!data.HasAttribute(EyeKey)) { data.SetInt(EyeKey, 1 + random.Next(EyeOverlays.Length)); (data as SyncedTreeAttribute)?.MarkPathDirty(EyeKey); }
    }

    public override void Initialize(EntityProperties properties, JsonObject attributes)
    {
        base.Initialize(properties, attributes);
        // The server assigns variants and returns early. Only clients register listeners, because
        // only they render the shape.
        if (entity.World.Side == EnumAppSide.Server) { EnsureVariants(entity.WatchedAttributes, entity.World.Rand); return; }
        entity.WatchedAttributes.RegisterModifiedListener(WingKey, Refresh);
        entity.WatchedAttributes.RegisterModifiedListener(SpotsKey, Refresh);
        entity.WatchedAttributes.RegisterModifiedListener(EyeKey, Refresh);
    }
    private void Refresh() => entity.MarkShapeModified();

    public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
    {
        // Clients only. Without a shape or a client texture table there is nothing to retexture.
        if (entity.World.Side != EnumAppSide.Client || entityShape == null || entity.Properties.Client?.Textures == null) return;
        // Stored values are clamped to the valid overlay range. A missing or out-of-range value
        // becomes 0 (none) or the highest index.
        int wing = Math.Clamp(entity.WatchedAttributes.GetInt(WingKey, 0), 0, WingOverlays.Length);
        bool spots = entity.WatchedAttributes.GetBool(SpotsKey, false);
        int eye = Math.Clamp(entity.WatchedAttributes.GetInt(EyeKey, 0), 0, EyeOverlays.Length);
        if (wing == 0 && !spots && eye == 0) return;
        // Entity types whose client textures lack "fswgriffonspots" are left unmarked, even when
        // they have wing or eye values.
        if (!entity.Properties.Client.Textures.ContainsKey("fswgriffonspots")) return;
        // The face array is modified in place, so work on a clone unless the caller has already
        // cloned this shape.
        if (!shapeIsCloned) { entityShape = entityShape.Clone(); shapeIsCloned = true; }
        ApplyMarkings(entityShape.Elements, wing, spots, eye);
        // Each replacement texture code needs a texture size entry. Every overlay is registered as
        // 16x16.
        if (spots) entityShape.TextureSizes["fswgriffonspots"] = new[] { 16, 16 };
        if (wing > 0) entityShape.TextureSizes["fswgriffonwingtip" + wing] = new[] { 16, 16 };
        if (eye > 0) entityShape.TextureSizes[BodyTexture(spots, eye)] = new[] { 16, 16 };
    }
    /// <summary>
    /// Chooses the body texture. With eye 0 it is "fswgriffonspots" when spotted, else null (body
    /// unchanged). With eye 3 it is "fswgriffonspotseye3" when spotted, else "fswgriffoneye3".
    /// </summary>
    private static string BodyTexture(bool spots, int eye) => eye <= 0 ? (spots ? "fswgriffonspots" : null) : (spots ? "fswgriffonspotseye" : "fswgriffoneye") + eye;

    /// <summary>
    /// Recurses through child elements. Faces textured "griffonskin8" get the body texture, and
    /// faces textured "griffonskin8Wing" get the wingtip when wing is above 0.
    /// </summary>
    public static void ApplyMarkings(ShapeElement[] elements, int wing, bool spots, int eye = 0)
    {
        if (elements == null) return;
        foreach (ShapeElement element in elements)
        {
            if (element.FacesResolved != null)
                for (int i = 0; i < element.FacesResolved.Length; i++)
                {
                    ShapeElementFace face = element.FacesResolved[i];
                    if (face == null) continue;
                    string texture = face.Texture == "griffonskin8" ? BodyTexture(spots, eye)
                        : face.Texture == "griffonskin8Wing" && wing > 0 ? "fswgriffonwingtip" + wing : null;
                    // The face is replaced by a new object rather than edited. UV and wind arrays
                    // are copied, and the other face settings are carried over unchanged.
                    if (texture != null) element.FacesResolved[i] = new ShapeElementFace
                    {
                        Texture = texture,
                        Uv = (float[])face.Uv?.Clone(),
                        Rotation = face.Rotation,
                        Glow = face.Glow,
                        Enabled = face.Enabled,
                        ReflectiveMode = face.ReflectiveMode,
                        WindMode = (sbyte[])face.WindMode?.Clone(),
                        WindData = (sbyte[])face.WindData?.Clone()
                    };
                }
            ApplyMarkings(element.Children, wing, spots, eye);
        }
    }

    /// <summary>
    /// Copies only keys that exist on the source. Each value is cloned, so the two entities do not
    /// share one attribute object.
    /// </summary>
    public static void CopyVariants(Entity source, Entity target)
    {
        foreach (string key in new[] { WingKey, SpotsKey, EyeKey, BehaviorGriffonFeathers.VariantKey })
            if (source.WatchedAttributes.HasAttribute(key))
                target.WatchedAttributes[key] = source.WatchedAttributes[key].Clone();
    }
}
