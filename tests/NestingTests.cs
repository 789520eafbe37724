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
    const string Ready = "lorrivel:griffon-breedingnest-ready";

    internal static void Feed(Entity entity, float saturation)
    {
        var hunger = new TreeAttribute();
        hunger.SetFloat("saturation", saturation);
        entity.WatchedAttributes["hunger"] = hunger;
    }

    internal static BlockEntity Place(GameHost host, string code, BlockPos pos)
    {
        host.Server.WorldImpl.BlockAccessor.SetBlock(host.Server.WorldImpl.GetBlock(new AssetLocation(code)).Id, pos);
        return host.Server.WorldImpl.BlockAccessor.GetBlockEntity(pos);
    }

    static Entity[] All(GameHost host, string code) => host.Server.WorldImpl.LoadedEntities.Values.Where(e => e.Code.ToString() == code && e.Alive).ToArray();

    static (Entity Female, BlockEntityFswBreedingNest Nest) MatedFemaleBesideNest(GameHost host, string nestCode = Ready)
    {
        var nest = (BlockEntityFswBreedingNest)Place(host, nestCode, new BlockPos(3, 4, 0));
        var female = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(0.5, 4, 0.5));
        host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(0.5, 4, 3.5));
        Feed(female, 5);
        return (female, nest);
    }

    [Fact]
    public void N1_FedFemaleNearAMateGetsAClutch()
    {
        using var host = new GameHost();
        var female = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(0.5, 4, 0.5));
        host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(3.5, 4, 0.5));
        Feed(female, 5);
        var reproduction = female.GetBehavior<EntityBehaviorFswReproduction>();
        Assert.True(reproduction.ShouldEat);

        host.RunSeconds(3.1f);

        Assert.Equal(3, reproduction.Remaining);
        Assert.Equal(2, reproduction.GetSaturation());
        Assert.False(reproduction.ShouldEat);
    }

    [Fact]
    public void N2_FemaleWithoutANestBuildsOneThroughItsStages()
    {
        using var host = new GameHost();
        var female = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(0.5, 4, 0.5));
        Feed(female, 5);
        var seen = new List<string>();
        for (int i = 0; i < 2000 && seen.LastOrDefault() != Ready; i++)
        {
            host.Tick();
            var tree = female.WatchedAttributes.GetTreeAttribute("fswBuiltNest");
            if (tree == null) continue;
            var code = host.Server.WorldImpl.BlockAccessor.GetBlock(new BlockPos(tree.GetInt("x"), tree.GetInt("y"), tree.GetInt("z"))).Code.ToString();
            if (seen.LastOrDefault() != code) seen.Add(code);
        }
        Assert.Equal(new[] { "lorrivel:griffon-breedingnest-build1", "lorrivel:griffon-breedingnest-build2", "lorrivel:griffon-breedingnest-build3", Ready }, seen);
    }

    [Fact]
    public void N3_ClutchIsLaidIntoTheReadyNestAndTheLastEggStartsTheCooldown()
    {
        using var host = new GameHost();
        var (female, nest) = MatedFemaleBesideNest(host);
        ((EntityAgent)female).HerdId = 77;

        host.RunSeconds(30);

        var eggs = nest.Inventory.Select(s => s.Itemstack).ToArray();
        Assert.All(eggs, egg => Assert.Equal("lorrivel:creature-griffon-egg", egg.Collectible.Code.ToString()));
        Assert.All(eggs, egg => Assert.Equal("lorrivel:griffon-cub-tamed", egg.Attributes.GetTreeAttribute("chick").GetString("code")));
        Assert.All(eggs, egg => Assert.Equal(1, egg.Attributes.GetTreeAttribute("chick").GetInt("generation")));
        Assert.All(eggs, egg => Assert.Equal(77, egg.Attributes.GetTreeAttribute("chick").GetLong("herdID")));
        var reproduction = female.GetBehavior<EntityBehaviorFswReproduction>();
        Assert.Equal(0, reproduction.Remaining);
        Assert.InRange(reproduction.TotalDaysCooldownUntil, host.Clock.TotalDays + 5.9, host.Clock.TotalDays + 12);
    }

    [Fact]
    public void N3_WithNoNestWithRoomEggsAreLaidOnTheGround()
    {
        using var host = new GameHost();
        var (female, nest) = MatedFemaleBesideNest(host);
        var plain = new ItemStack(host.Server.WorldImpl.GetItem(new AssetLocation("lorrivel:creature-griffon-egg")));
        while (!nest.Full) nest.TryAddEgg(plain.Clone());

        host.RunSeconds(25);

        var eggs = All(host, "lorrivel:griffon-egg-1");
        Assert.Equal(3, eggs.Length);
        Assert.All(eggs, egg => Assert.Equal("lorrivel:griffon-cub-tamed", egg.WatchedAttributes.GetTreeAttribute("fswEggChick").GetString("code")));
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

        host.Clock.HoursPerSecond = 30;
        host.RunSeconds(15);

        Assert.Equal(cubs, All(host, "lorrivel:griffon-cub-tamed").Length);
        Assert.Equal(3 - cubs, nest.CountEggs());
    }

    [Fact]
    public void N5_WildFemaleLaysIntoAReservedLargeNestAndSettlesOnIt()
    {
        using var host = new GameHost();
        var nest = Place(host, "lorrivel:largenest", new BlockPos(3, 4, 0));
        var mother = host.Spawn("lorrivel:griffon-wild-female", new Vec3d(0.5, 4, 0.5));
        var other = host.Spawn("lorrivel:griffon-wild-female", new Vec3d(12.5, 4, 0.5));
        Feed(mother, 5);
        Feed(other, 5);

        host.RunSeconds(12);

        Assert.Equal(1, ((BlockEntityHenBox)nest).CountEggs());
        Assert.Equal(mother.EntityId, nest.GetBehavior<GriffonNestClutch>().MotherId);
        Assert.Equal(GriffonBrooding.SurfacePosition(nest).Y, mother.Pos.Y, 2);
        Assert.Equal(3.5, mother.Pos.X, 1);
        var ground = host.Server.WorldImpl.LoadedEntities.Values.OfType<EntityItem>().Single();
        Assert.Equal("lorrivel:creature-griffon-egg", ground.Itemstack.Collectible.Code.ToString());
        Assert.True(ground.Pos.X > 6);
    }

    [Fact]
    public void N6_WarmEggAdvancesItsStagesAndHatches()
    {
        using var host = new GameHost();
        Place(host, "game:firepit-lit", new BlockPos(2, 4, 0));
        host.Spawn("lorrivel:griffon-egg-1", new Vec3d(0.5, 4, 0.5));
        host.Clock.HoursPerSecond = 60;
        var seen = new List<string>();
        for (int i = 0; i < 200; i++)
        {
            host.Tick();
            var code = host.Server.WorldImpl.LoadedEntities.Values.Single(e => e.Alive).Code.ToString();
            if (seen.LastOrDefault() != code) seen.Add(code);
        }
        Assert.Equal(new[] { "lorrivel:griffon-egg-1", "lorrivel:griffon-egg-2", "lorrivel:griffon-egg-3", "lorrivel:griffon-cub-tamed" }, seen);
    }

    [Fact]
    public void N6_ColdEggMakesNoProgressAndSaysItNeedsHeat()
    {
        using var host = new GameHost();
        var egg = host.Spawn("lorrivel:griffon-egg-1", new Vec3d(0.5, 4, 0.5));
        host.Clock.HoursPerSecond = 60;
        host.RunSeconds(10);

        Assert.True(egg.Alive);
        Assert.Equal(0, egg.WatchedAttributes.GetDouble(EntityBehaviorFswEgg.ProgressKey));
        Assert.Contains("Needs heat to hatch", egg.GetInfoText());
    }

    [Fact]
    public void N6_RightClickGivesTheEggItemWithItsProgress()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        Place(host, "game:firepit-lit", new BlockPos(2, 4, 0));
        var egg = host.Spawn("lorrivel:griffon-egg-2", new Vec3d(0.5, 4, 0.5));
        host.Clock.HoursPerSecond = 10;
        host.RunSeconds(2);

        Assert.Equal(EnumHandling.PreventDefault, host.Interact(player, egg));

        Assert.False(egg.Alive);
        var stack = player.InventoryManager.ActiveHotbarSlot.Itemstack;
        Assert.Equal("lorrivel:creature-griffon-egg", stack.Collectible.Code.ToString());
        Assert.InRange(stack.Attributes.GetDouble(EntityBehaviorFswEgg.ProgressKey), 96 + 9, 96 + 20.1);
    }

    [Fact]
    public void N6_AHitBreaksTheEgg()
    {
        using var host = new GameHost();
        var egg = host.Spawn("lorrivel:griffon-egg-1", new Vec3d(0.5, 4, 0.5));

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
        var stack = new ItemStack(host.Server.WorldImpl.GetItem(new AssetLocation("lorrivel:creature-griffon-egg")));
        stack.Attributes.SetDouble("fswEggIncubatedHours", 150);
        player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;

        Assert.Equal(EnumHandHandling.PreventDefault, host.InteractBlock(player, new BlockPos(0, 3, 2), BlockFacing.UP));

        var egg = All(host, "lorrivel:griffon-egg-2").Single();
        Assert.Equal((0.5, 4.0, 2.5), (egg.Pos.X, egg.Pos.Y, egg.Pos.Z));
        Assert.Equal(150, egg.WatchedAttributes.GetDouble("fswEggIncubatedHours"));
        Assert.Equal(left, player.InventoryManager.ActiveHotbarSlot.Itemstack?.StackSize ?? 0);
    }
}
