/*
 * Unit tests for the nesting rules behind griffon breeding: clutch countdown, mating conditions,
 * reach, config clamping and asset checks, egg heat, clutch reservation, egg progress restore and
 * settling on the nest. Most call static helpers with plain numbers. The clutch and settle tests
 * place a real nest in the test host, because those rules read inventory and blocks.
 */
using System.Linq;
using GameStub;
using LorriVel.Nesting;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

public class NestingRuleTests
{
    /// <summary>
    /// A failed lay keeps the count, and a count of 0 stays at 0 rather than going negative.
    /// </summary>
    [Theory]
    [InlineData(3, true, 2)]
    [InlineData(3, false, 3)]
    [InlineData(0, true, 0)]
    public void RemainingAfterLayCountsDownToZero(int remaining, bool success, int expected)
        => Assert.Equal(expected, NestingRules.RemainingAfterLay(remaining, success));

    /// <summary>
    /// The food threshold is 3 and the cooldown ends at 5. Food 2.9 or time 4.9 fails, as does a
    /// dead female or one that still has eggs to lay.
    /// </summary>
    [Theory]
    [InlineData(true, 0, 3f, 5.0, true)]
    [InlineData(false, 0, 3f, 5.0, false)]
    [InlineData(true, 1, 3f, 5.0, false)]
    [InlineData(true, 0, 2.9f, 5.0, false)]
    [InlineData(true, 0, 3f, 4.9, false)]
    public void CanMateNeedsLifeAnEmptyClutchFoodAndTheCooldown(bool alive, int remaining, float food, double now, bool expected)
        => Assert.Equal(expected, NestingRules.CanMate(alive, remaining, food, 3, now, 5));

    /// <summary>
    /// Reach is 1.55. A horizontal offset of (1, 1) is about 1.414 and passes, while (1.2, 1.2) is
    /// about 1.697 and fails. Vertically, -1.5 passes and 1.6 fails.
    /// </summary>
    [Theory]
    [InlineData(1.0, 0.0, 1.0, true)]
    [InlineData(1.2, 0.0, 1.2, false)]
    [InlineData(0.0, -1.5, 0.0, true)]
    [InlineData(0.0, 1.6, 0.0, false)]
    public void WithinReachIsAHorizontalCircleWithVerticalTolerance(double dx, double dy, double dz, bool expected)
        => Assert.Equal(expected, NestingRules.WithinReach(dx, dy, dz, 1.55));

    [Fact]
    public void NestingConfigClampsCountsRadiiAndDurations()
    {
        // The input uses zero or negative counts and times, an oversized radius, and a minimum
        // search distance above the maximum.
        var config = new NestingConfig(new JsonObject(JObject.Parse(
            "{clutchSize:0,maxNestsInArea:0,nestAreaRadius:100,laySeconds:0,digSeconds:-1,minSearchDistance:8,maxSearchDistance:6,incubationDays:0}")));
        // Counts become 1, radius 100 is capped at 32, lay and dig become 0.1 and incubation
        // becomes 0.001. The larger minimum of 8 raises the maximum excursion to 8.
        Assert.Equal((1, 1, 32, 0.1f, 0.1f, 8f, 0.001), (config.ClutchSize, config.MaxNests, config.SearchRadius, config.LaySeconds, config.DigSeconds, config.ExcursionMax, config.IncubationDays));
        // A radius of 1 is raised to a search radius of 2.
        Assert.Equal(2, new NestingConfig(new JsonObject(JObject.Parse("{nestAreaRadius:1}"))).SearchRadius);
    }

    [Theory]
    [InlineData("{}", true)]
    [InlineData("{clutchSize:4}", false)]
    [InlineData("{readyNest:'lorrivel:nope'}", false)]
    [InlineData("{constructionBlocks:['game:air']}", false)]
    [InlineData("{chickCodes:['lorrivel:nope']}", false)]
    [InlineData("{eggItem:'lorrivel:nope'}", false)]
    [InlineData("{eggEntity:'lorrivel:nope'}", false)]
    [InlineData("{mateCode:''}", false)]
    public void AssetsExistChecksEveryCodeAndTheSlotCount(string change, bool expected)
    {
        using var host = new GameHost();
        // The female's own nesting block is deep-cloned so that merging a change cannot alter the
        // registered entity type used by other tests.
        var nesting = (JObject)host.Server.WorldImpl.GetEntityType(new AssetLocation("lorrivel:griffon-tamed-female")).Server.BehaviorsAsJsonObj.Single(b => b["code"].AsString() == "fsweggreproduction")["nesting"].Token.DeepClone();
        // Arrays are replaced rather than merged, so one bad code fully replaces the valid list.
        nesting.Merge(JObject.Parse(change), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
        // Only the unchanged config passes. A clutch of 4 fails the slot count, and any unknown
        // code, an air construction block or an empty mate code fails too.
        Assert.Equal(expected, new NestingConfig(new JsonObject(nesting)).AssetsExist(host.Server.WorldImpl));
    }

    [Theory]
    [InlineData(3, true)]
    [InlineData(4, false)]
    public void HasNearbyHeatFindsAHeatSourceWithinTheRadius(int distance, bool expected)
    {
        using var host = new GameHost();
        // A lit firepit 3 blocks along Z counts as heat, and 4 blocks does not.
        NestingTests.Place(host, "game:firepit-lit", new BlockPos(0, 4, distance));
        Assert.Equal(expected, EggHeat.HasNearbyHeat(host.Server.WorldImpl, new BlockPos(0, 4, 0)));
    }

    /// <summary>
    /// Hours are added only when the egg was warm at both checks: 10 plus 2 gives 12. A negative
    /// progress is treated as 0 (-5 plus 2 gives 2), and negative hours add nothing.
    /// </summary>
    [Theory]
    [InlineData(10, 2, true, true, 12)]
    [InlineData(10, 2, true, false, 10)]
    [InlineData(10, 2, false, true, 10)]
    [InlineData(-5, 2, true, true, 2)]
    [InlineData(10, -3, true, true, 10)]
    public void AdvanceCountsOnlyTimeWarmAtBothChecks(double progress, double hours, bool wasWarm, bool isWarm, double expected)
        => Assert.Equal(expected, EggHeat.Advance(progress, hours, wasWarm, isWarm));

    const string Cub = "lorrivel:griffon-cub-tamed";
    static ItemStack Egg(GameHost host) => new(host.Server.WorldImpl.GetItem(new AssetLocation("lorrivel:creature-griffon-egg")));

    [Fact]
    public void ClutchIsReservedForTheMotherAndSealedWhenFullTakenOrMotherless()
    {
        using var host = new GameHost();
        var nest = (BlockEntityHenBox)NestingTests.Place(host, "lorrivel:largenest", new BlockPos(3, 4, 0));
        var clutch = nest.GetBehavior<GriffonNestClutch>();
        Entity mother = host.Spawn(Cub, new Vec3d(0.5, 4, 0.5)), other = host.Spawn(Cub, new Vec3d(0.5, 4, 2.5));
        GriffonClutchNest forMother = new(nest, clutch, mother), forOther = new(nest, clutch, other);
        // Clears every slot by hand, without going through the clutch, to see how the clutch
        // reacts to eggs disappearing.
        void Empty() { foreach (var slot in nest.Inventory) slot.Itemstack = null; }
        // A null entity may not use the clutch, and an empty clutch is not occupied for anyone.
        Assert.False(clutch.CanUse(null) || forOther.Occupied(other));

        // The first egg reserves the clutch for the layer.
        Assert.True(forMother.TryAddEgg(Egg(host)));
        Assert.Equal(mother.EntityId, clutch.MotherId);
        // Once reserved, another griffon sees the nest as occupied and unsuitable, and its egg is
        // refused.
        Assert.True(forOther.Occupied(other) && !forOther.IsSuitableFor(other, new[] { "ground-large" }) && !forOther.TryAddEgg(Egg(host)));
        // Claiming the nest does not take over a reservation: the mother is still not blocked.
        forOther.SetOccupier(other);
        Assert.False(forMother.Occupied(mother));
        Assert.True(forMother.TryAddEgg(Egg(host)) && forMother.TryAddEgg(Egg(host)));
        // Three eggs fill the clutch, so the mother can lay no more.
        Assert.False(clutch.CanLay(mother));

        Empty();
        // Emptying the nest clears the reservation, so anyone may use it again.
        Assert.True(clutch.CanUse(other) && clutch.MotherId == 0);
        forMother.TryAddEgg(Egg(host)); forMother.TryAddEgg(Egg(host));
        // Taking one egg out of a partial clutch seals it against further laying.
        nest.Inventory[1].Itemstack = null;
        Assert.False(clutch.CanLay(mother));

        Empty();
        // An egg added straight to the nest, without a mother, also seals the clutch.
        nest.TryAddEgg(Egg(host));
        Assert.False(clutch.CanLay(mother));
        // Occupying the nest still records the mother even when the clutch is sealed.
        forMother.SetOccupier(mother);
        Assert.Equal(mother.EntityId, clutch.MotherId);
    }

    /// <summary>
    /// The start is set to now minus the stored hours: 100 minus 30 gives 70. A negative store is
    /// treated as 0, so the start is now.
    /// </summary>
    [Theory]
    [InlineData(30, 100, 70, 30)]
    [InlineData(-5, 100, 100, 0)]
    public void RestoreProgressRebuildsTheStartFromStoredHours(double stored, double now, double start, double progress)
    {
        var stack = new ItemStack(new Item());
        stack.Attributes.SetDouble("fswEggIncubatedHours", stored);
        var chick = new TreeAttribute();
        chick.SetString("code", Cub);
        stack.Attributes["chick"] = chick;
        var egg = new Entity();
        ItemFswEgg.RestoreProgress(stack, egg, now);
        var w = egg.WatchedAttributes;
        Assert.Equal((start, progress, Cub), (w.GetDouble("fswEggStartHours"), w.GetDouble("fswEggIncubatedHours"), w.GetTreeAttribute("fswEggChick").GetString("code")));
    }

    /// <summary>
    /// Horizontal offsets of (0.07, 0.07) give about 0.099, which is under a tenth; (0.08, 0.07)
    /// gives about 0.106, which is over. Height 0.02 passes and 0.04 fails.
    /// </summary>
    [Theory]
    [InlineData(0.07, 0.07, 0.02, true)]
    [InlineData(0.08, 0.07, 0.0, false)]
    [InlineData(0.0, 0.0, 0.04, false)]
    public void OnNestAllowsATenthAcrossAndTheHeightTolerance(double dx, double dz, double dy, bool expected)
        => Assert.Equal(expected, GriffonBrooding.OnNest(new Vec3d(3.5 + dx, 5 + dy, 0.5 + dz), new Vec3d(3.5, 5, 0.5)));

    /// <summary>
    /// A grounded mother 0.1 above the surface settles. She does not settle when in the air, when
    /// 0.2 above, or when a block sits on the nest.
    /// </summary>
    [Theory]
    [InlineData(true, 0.1, false, true)]
    [InlineData(false, 0.1, false, false)]
    [InlineData(true, 0.2, false, false)]
    [InlineData(true, 0.1, true, false)]
    public void TrySettlePlacesAGroundedMotherOnAFreeSurface(bool onGround, double offset, bool blocked, bool expected)
    {
        using var host = new GameHost();
        var nest = NestingTests.Place(host, "lorrivel:largenest", new BlockPos(3, 4, 0));
        if (blocked) NestingTests.Place(host, "game:rock-granite", new BlockPos(3, 5, 0));
        var surface = GriffonBrooding.SurfacePosition(nest);
        var mother = (EntityAgent)host.Spawn(Cub, new Vec3d(surface.X, surface.Y + offset, surface.Z));
        // Motion and the forward control are set so the test can show that settling stops her, and
        // that a refused settle leaves them alone.
        mother.OnGround = onGround;
        mother.Pos.Motion.X = 0.1;
        mother.ServerControls.Forward = true;

        Assert.Equal(expected, GriffonBrooding.TrySettle(mother, surface));

        Assert.Equal(expected, mother.Pos.Y == surface.Y && mother.Pos.Motion.X == 0 && !mother.ServerControls.Forward);
    }
}
