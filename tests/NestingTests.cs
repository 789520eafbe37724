/*
 * Scenario tests that run the test host through breeding: mating, nest building, laying into a
 * nest or onto the ground, brooding, egg stages and hatching, egg pickup and breaking, and placing
 * an egg item. Helpers feed a griffon, place blocks and list live entities by code. Each test
 * spins the clock fast enough for the days-long processes to end within a few simulated seconds.
 */
using System.Collections.Generic;
using System.Linq;
using GameStub;
using LorriVel.Nesting;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

public class NestingTests
{
    const string Ready = "griffon-breedingnest-ready", EggItem = "lorrivel:creature-griffon-egg";

    /// <summary>
    /// Sets the hunger tree's saturation to 5, which is above the mating threshold.
    /// </summary>
    static void Feed(Entity entity)
    {
        var hunger = new TreeAttribute();
        hunger.SetFloat("saturation", 5);
        entity.WatchedAttributes["hunger"] = hunger;
    }

    /// <summary>
    /// Returns the block entity that setting the block created, or null if the block has none.
    /// </summary>
    internal static BlockEntity Place(GameHost host, string code, BlockPos pos)
    {
        host.Server.WorldImpl.BlockAccessor.SetBlock(host.Server.WorldImpl.GetBlock(new AssetLocation(code)).Id, pos);
        return host.Server.WorldImpl.BlockAccessor.GetBlockEntity(pos);
    }

    /// <summary>
    /// Matches the full code with its domain, and skips dead entities so that hatched or removed
    /// ones are not counted.
    /// </summary>
    static Entity[] All(GameHost host, string code) => host.Server.WorldImpl.LoadedEntities.Values.Where(e => e.Code.ToString() == code && e.Alive).ToArray();

    /// <summary>
    /// Builds the usual breeding setup: a ready nest 3 blocks off, a fed female, and a male 3
    /// blocks away along Z.
    /// </summary>
    static (Entity Female, BlockEntityFswBreedingNest Nest) MatedFemaleBesideNest(GameHost host)
    {
        var nest = (BlockEntityFswBreedingNest)Place(host, "lorrivel:" + Ready, new BlockPos(3, 4, 0));
        var female = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(0.5, 4, 0.5));
        host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(0.5, 4, 3.5));
        Feed(female);
        return (female, nest);
    }

    [Fact]
    public void N1_FedFemaleNearAMateGetsAClutch()
    {
        using var host = new GameHost();
        var reproduction = MatedFemaleBesideNest(host).Female.GetBehavior<EntityBehaviorFswReproduction>();
        Assert.True(reproduction.ShouldEat);

        // Just over 3 seconds is long enough for mating to happen once.
        host.RunSeconds(3.1f);

        Assert.Equal(3, reproduction.Remaining);
        // Mating used 3 of the 5 saturation, leaving 2, and the female no longer seeks food.
        Assert.Equal(2, reproduction.GetSaturation());
        Assert.False(reproduction.ShouldEat);
    }

    [Fact]
    public void N2_FemaleWithoutANestBuildsOneThroughItsStages()
    {
        using var host = new GameHost();
        var female = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(0.5, 4, 0.5));
        Feed(female);
        var seen = new List<string>();
        // The loop stops once the ready stage is recorded, so a later change of the built-nest
        // block is not seen.
        for (int i = 0; i < 2000 && seen.LastOrDefault() != Ready; i++)
        {
            host.Tick();
            var tree = female.WatchedAttributes.GetTreeAttribute("fswBuiltNest");
            // The built nest's position is read from the female's attribute. Until she starts
            // building, nothing is recorded.
            var code = tree == null ? null : host.Server.WorldImpl.BlockAccessor.GetBlock(new BlockPos(tree.GetInt("x"), tree.GetInt("y"), tree.GetInt("z"))).Code.Path;
            if (code != null && seen.LastOrDefault() != code) seen.Add(code);
        }
        Assert.Equal(new[] { "griffon-breedingnest-build1", "griffon-breedingnest-build2", "griffon-breedingnest-build3", Ready }, seen);
    }

    [Fact]
    public void N3_ClutchIsLaidIntoTheReadyNestAndTheLastEggStartsTheCooldown()
    {
        using var host = new GameHost();
        var (female, nest) = MatedFemaleBesideNest(host);
        ((EntityAgent)female).HerdId = 77;

        host.RunSeconds(30);

        foreach (var egg in nest.Inventory.Select(s => s.Itemstack))
        {
            var chick = egg.Attributes.GetTreeAttribute("chick");
            Assert.Equal((EggItem, "lorrivel:griffon-cub-tamed", 1, 77L), (egg.Collectible.Code.ToString(), chick.GetString("code"), chick.GetInt("generation"), chick.GetLong("herdID")));
        }
        var reproduction = female.GetBehavior<EntityBehaviorFswReproduction>();
        Assert.Equal(0, reproduction.Remaining);
        // The last egg starts a cooldown between about 6 and 12 days ahead of the current day.
        Assert.InRange(reproduction.TotalDaysCooldownUntil, host.Clock.TotalDays + 5.9, host.Clock.TotalDays + 12);
    }

    [Fact]
    public void N3_WithNoNestWithRoomEggsAreLaidOnTheGround()
    {
        using var host = new GameHost();
        var (female, nest) = MatedFemaleBesideNest(host);
        var plain = new ItemStack(host.Server.WorldImpl.GetItem(new AssetLocation(EggItem)));
        while (!nest.Full) nest.TryAddEgg(plain.Clone());

        host.RunSeconds(25);

        // All three eggs become first-stage egg entities on the ground, each carrying the cub code
        // as its chick.
        Assert.Equal(3, All(host, "lorrivel:griffon-egg-1").Count(egg => egg.WatchedAttributes.GetTreeAttribute("fswEggChick").GetString("code") == "lorrivel:griffon-cub-tamed"));
    }

    [Theory]
    [InlineData(true, 3)]
    [InlineData(false, 0)]
    public void N4_FullFertileNestHatchesOnlyWhileBrooded(bool attended, int cubs)
    {
        using var host = new GameHost();
        var (female, nest) = MatedFemaleBesideNest(host);
        while (!nest.Full) host.Tick();
        if (!attended) female.Die(EnumDespawnReason.Removed);

        // 30 hours per second over 17 seconds is 510 game hours.
        host.Clock.HoursPerSecond = 30;
        host.RunSeconds(17);

        Assert.Equal(cubs, All(host, "lorrivel:griffon-cub-tamed").Length);
        // Every hatched cub removes one egg from the nest, and unbrooded eggs all stay.
        Assert.Equal(3 - cubs, nest.CountEggs());
    }

    [Fact]
    public void N5_WildFemaleLaysIntoAReservedLargeNestAndSettlesOnIt()
    {
        using var host = new GameHost();
        var nest = Place(host, "lorrivel:largenest", new BlockPos(3, 4, 0));
        var mother = host.Spawn("lorrivel:griffon-wild-female", new Vec3d(0.5, 4, 0.5));
        // The second female starts 12 blocks away, so the first reaches the nest first and
        // reserves it.
        var other = host.Spawn("lorrivel:griffon-wild-female", new Vec3d(12.5, 4, 0.5));
        Feed(mother); Feed(other);

        host.RunSeconds(12);

        Assert.Equal(1, ((BlockEntityHenBox)nest).CountEggs());
        Assert.Equal(mother.EntityId, nest.GetBehavior<GriffonNestClutch>().MotherId);
        Assert.Equal(GriffonBrooding.SurfacePosition(nest).ToString(), mother.Pos.XYZ.ToString());
        var ground = host.Server.WorldImpl.LoadedEntities.Values.OfType<EntityItem>().Single();
        // The nest is reserved, so the other female's egg is laid on the ground on her side (X
        // above 6).
        Assert.True(ground.Itemstack.Collectible is ItemFswEgg && ground.Pos.X > 6);
    }

    [Fact]
    public void N6_WarmEggAdvancesItsStagesAndHatches()
    {
        using var host = new GameHost();
        // The lit firepit is 2 blocks away, inside the heat radius shown in the rule tests.
        Place(host, "game:firepit-lit", new BlockPos(2, 4, 0));
        host.Spawn("lorrivel:griffon-egg-1", new Vec3d(0.5, 4, 0.5));
        host.Clock.HoursPerSecond = 60;
        var seen = new List<string>();
        for (int i = 0; i < 200; i++)
        {
            host.Tick();
            // Single requires exactly one live entity, so each stage must replace the one before
            // it.
            var code = host.Server.WorldImpl.LoadedEntities.Values.Single(e => e.Alive).Code.ToString();
            if (seen.LastOrDefault() != code) seen.Add(code);
            if (code == "lorrivel:griffon-cub-tamed") break;
        }
        Assert.Equal(new[] { "lorrivel:griffon-egg-1", "lorrivel:griffon-egg-2", "lorrivel:griffon-egg-3", "lorrivel:griffon-cub-tamed" }, seen);
    }

    [Fact]
    public void N6_ColdEggNeedsHeatAndRightClickGivesTheItemWithItsProgress()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        var egg = host.Spawn("lorrivel:griffon-egg-2", new Vec3d(0.5, 4, 0.5));
        host.Clock.HoursPerSecond = 60;
        // With no heat source, ten seconds at 60 hours per second advances nothing, and the client
        // shows the heat hint.
        host.RunSeconds(10);
        Assert.Contains("Needs heat to hatch", host.ClientEntity(egg).GetInfoText());

        Assert.Equal(EnumHandling.PreventDefault, host.Interact(player, egg));

        Assert.False(egg.Alive);
        var stack = player.InventoryManager.ActiveHotbarSlot.Itemstack;
        // Picking up the egg removes the entity and puts the egg item in the hotbar. The stack
        // carries the egg's progress (96 hours here).
        Assert.Equal((EggItem, 96.0), (stack.Collectible.Code.ToString(), stack.Attributes.GetDouble(EntityBehaviorFswEgg.ProgressKey)));
    }

    [Fact]
    public void N6_AHitBreaksTheEgg()
    {
        using var host = new GameHost();
        var egg = host.Spawn("lorrivel:griffon-egg-1", new Vec3d(0.5, 4, 0.5));

        // Any damage returns false and breaks the egg, leaving one broken-egg entity behind.
        Assert.False(egg.ReceiveDamage(new DamageSource(), 1));

        Assert.False(egg.Alive);
        Assert.Single(All(host, "lorrivel:griffon-egg-broken"));
    }

    [Theory]
    [InlineData(EnumGameMode.Survival, 0)]
    [InlineData(EnumGameMode.Creative, 1)]
    public void N7_EggItemPlacesTheEggAtTheStageOfItsProgress(EnumGameMode mode, int left)
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        player.WorldData.CurrentGameMode = mode;
        var stack = new ItemStack(host.Server.WorldImpl.GetItem(new AssetLocation(EggItem)));
        // 150 stored hours selects the second egg stage.
        stack.Attributes.SetDouble("fswEggIncubatedHours", 150);
        player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;

        // Using the item on the top face of block (0,3,2) places the egg centred on the block
        // above it.
        Assert.Equal(EnumHandHandling.PreventDefault, host.InteractBlock(player, new BlockPos(0, 3, 2), BlockFacing.UP));

        var egg = All(host, "lorrivel:griffon-egg-2").Single();
        Assert.Equal((0.5, 4.0, 2.5), (egg.Pos.X, egg.Pos.Y, egg.Pos.Z));
        Assert.Equal(150, egg.WatchedAttributes.GetDouble("fswEggIncubatedHours"));
        // Survival uses up the single egg, while creative keeps it.
        Assert.Equal(left, player.InventoryManager.ActiveHotbarSlot.Itemstack?.StackSize ?? 0);
    }
}
