/*
 * Table-driven checks of small pure rules used by griffon features: trophy head codes, wing and
 * marking rolls, UV scaling of feather overlays, the nest guard's intruder test, sapling planting
 * and large nest suitability. Each case sets up only the objects the rule reads, and the host is
 * started only where world state is involved.
 */
using GameStub;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Xunit;

namespace LorriVel.Tests;

public class GriffonRuleTests
{
    /// <summary>
    /// Skin and eye are clamped per creature: a wild male's skin 10 becomes 8, and a tamed female's
    /// skin -1 and eye 9 become 0 and 6. A direwolf's skin 20 becomes 13, a hellboar's 5 is kept,
    /// and a creature without a trophy gives null.
    /// </summary>
    [Theory]
    [InlineData("griffon-wild-male", 10, 2, true, "griffon-head-8-2-spotted")]
    [InlineData("griffon-tamed-female", -1, 9, false, "griffon-head-0-6-plain")]
    [InlineData("tame-direwolf-female", 20, 0, false, "direwolf-head-13")]
    [InlineData("hellboar-male", 5, 0, false, "hellboar-male-head-5")]
    [InlineData("bison-tamed-male", 1, 0, false, null)]
    public void TrophyCodeClampsSkinEyeAndSpotsPerCreature(string code, int skin, int eye, bool spots, string expected)
        => Assert.Equal(expected, GriffonTrophySystem.TrophyCode(code, skin, eye, spots));

    /// <summary>
    /// Rolls below 0.6 cover the wingtips (0.0 gives 1, 0.3 gives 8, 0.5999 gives 14). Any roll
    /// from 0.6 up gives wing 0.
    /// </summary>
    [Theory]
    [InlineData(0.0, 1)]
    [InlineData(0.3, 8)]
    [InlineData(0.5999, 14)]
    [InlineData(0.6, 0)]
    [InlineData(0.99, 0)]
    public void SelectWingSpreadsRollsBelow06OverTheWingtips(double roll, int wing)
        => Assert.Equal(wing, BehaviorGriffonMarkings.SelectWing(roll));

    [Fact]
    public void EnsureVariantsFillsOnlyMissingKeys()
    {
        // A fresh tree filled by a roll of 0.99 gets wing 0, no spots and eye 6. Defaults of -1
        // and true are passed so that a missing key could not pass by accident.
        var fresh = new TreeAttribute();
        BehaviorGriffonMarkings.EnsureVariants(fresh, new FixedRandom(0.99));
        Assert.Equal((0, false, 6), (fresh.GetInt(BehaviorGriffonMarkings.WingKey, -1), fresh.GetBool(BehaviorGriffonMarkings.SpotsKey, true), fresh.GetInt(BehaviorGriffonMarkings.EyeKey)));

        // Wing 5 is already present, so only spots and eye are rolled. A roll of 0.1 gives spots
        // and eye 1.
        var kept = new TreeAttribute();
        kept.SetInt(BehaviorGriffonMarkings.WingKey, 5);
        BehaviorGriffonMarkings.EnsureVariants(kept, new FixedRandom(0.1));
        Assert.Equal((5, true, 1), (kept.GetInt(BehaviorGriffonMarkings.WingKey), kept.GetBool(BehaviorGriffonMarkings.SpotsKey), kept.GetInt(BehaviorGriffonMarkings.EyeKey)));
    }

    [Fact]
    public void RemapTexturesScalesSkinFacesToTheParentSkinSize()
    {
        ShapeElementFace Face(string texture) => new() { Texture = texture, Uv = new float[] { 2, 2, 4, 4 } };
        var overlay = new Shape { TextureWidth = 64, TextureHeight = 64, Elements = new[] { new ShapeElement { FacesResolved = new[] { Face("griffonskin8"), Face("null"), Face("beak") } } } };
        // The parent skin is 128 by 64 against the overlay's 64 by 64, so U doubles and V stays
        // the same.
        var parent = new Shape { TextureSizes = { ["griffonskin8"] = new[] { 128, 64 } } };

        BehaviorGriffonFeathers.RemapTextures(overlay, parent);

        var faces = overlay.Elements[0].FacesResolved;
        // {2,2,4,4} becomes {4,2,8,4}: both U values are doubled.
        Assert.Equal(new float[] { 4, 2, 8, 4 }, faces[0].Uv);
        // A face with texture "null" is taken as skin: it is renamed to the skin texture and also
        // scaled (U 2 becomes 4).
        Assert.Equal(("griffonskin8", 4f), (faces[1].Texture, faces[1].Uv[0]));
        // Faces with other textures keep their UVs.
        Assert.Equal(("beak", 2f), (faces[2].Texture, faces[2].Uv[0]));
    }

    /// <summary>
    /// Inside the radius of 12 only a living survival player counts. Distance 13, creative mode, a
    /// dead player and a player with no world data all fail.
    /// </summary>
    [Theory]
    [InlineData(5, EnumGameMode.Survival, true, true)]
    [InlineData(13, EnumGameMode.Survival, true, false)]
    [InlineData(5, EnumGameMode.Creative, true, false)]
    [InlineData(5, EnumGameMode.Survival, false, false)]
    [InlineData(5, null, true, false)]
    public void IsIntruderIsALivingSurvivalPlayerInRange(double distance, EnumGameMode? mode, bool alive, bool expected)
    {
        var nest = new EntityAgent();
        var player = new EntityPlayer { Alive = alive, Player = new Player { WorldData = mode == null ? null : new PlayerWorldData { CurrentGameMode = mode.Value } } };
        player.Pos.SetPos(distance, 0, 0);
        Assert.Equal(expected, AiTaskGriffonGuardNest.IsIntruder(player, nest, 12));
        // An entity that is not a player is never an intruder.
        Assert.False(AiTaskGriffonGuardNest.IsIntruder(new EntityAgent(), nest, 12));
    }

    /// <summary>
    /// A first column at x 3 is refused and x 7 with 15 columns plants an oak sapling. With 16
    /// columns, or with a loaded radius of only 20 around x 10, nothing is planted.
    /// </summary>
    [Theory]
    [InlineData(3, 1, 256, false)]
    [InlineData(7, 15, 256, true)]
    [InlineData(7, 16, 256, false)]
    [InlineData(10, 1, 20, false)]
    public void PlantSaplingSurveyNeedsSpacingFewerThan16ColumnsAndLoadedColumns(int firstX, int columns, int loadedRadius, bool planted)
    {
        using var host = new GameHost();
        host.Server.WorldImpl.Accessor.LoadedRadius = loadedRadius;
        Assert.Equal(planted, GriffonFeatureTests.Plant(host, firstX, columns) == "game:sapling-oak-free");
    }

    /// <summary>
    /// With no nestType attribute a nest counts as "ground-large". A cliff nest needs "cliff" in
    /// the list. A non-agent entity or a null list is never suitable.
    /// </summary>
    [Theory]
    [InlineData("{}", true, new[] { "ground-large" }, true)]
    [InlineData("{nestType:'cliff'}", true, new[] { "ground-large" }, false)]
    [InlineData("{nestType:'cliff'}", true, new[] { "cliff" }, true)]
    [InlineData("{}", false, new[] { "ground-large" }, false)]
    [InlineData("{}", true, null, false)]
    public void LargeNestIsSuitableForAgentsHoldingItsNestType(string attributes, bool agent, string[] nestTypes, bool expected)
    {
        var nest = new BlockEntityAnimalNestLarge { Block = new Block { Attributes = new JsonObject(JToken.Parse(attributes)) } };
        Entity entity = agent ? new EntityAgent() : new EntityItem();
        Assert.Equal(expected, nest.IsSuitableFor(entity, nestTypes));
    }
}
