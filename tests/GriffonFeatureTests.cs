/*
 * Covers griffon features through the test host: head drops on harvest, markings and feathers on
 * the client shape, wild nests and their eggs, nest defence, entity light, sapling planting and
 * large nests. FixedRandom pins the world random so chance-based drops become deterministic.
 * Declare registers ad hoc entity types on both server and client from a behaviour JSON, so a
 * single behaviour can be tested on its own. Plant returns the block left at the planter's spot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameStub;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

/// <summary>
/// Every draw returns the same roll, so a test can choose which side of a threshold it falls on.
/// Overriding Sample as well as NextDouble makes the integer Next overloads follow the same roll.
/// </summary>
public class FixedRandom : Random
{
    readonly double roll;
    public FixedRandom(double roll) { this.roll = roll; }
    protected override double Sample() => roll;
    public override double NextDouble() => roll;
}

public class GriffonFeatureTests
{
    /// <summary>
    /// Builds a minimal EntityAgent type from a behaviour JSON array and stores the same properties
    /// in both worlds' type tables, overwriting any existing entry with that code.
    /// </summary>
    internal static void Declare(GameHost host, string code, string behaviors)
    {
        var list = JArray.Parse(behaviors).Select(t => new JsonObject(t)).ToArray();
        var type = new EntityProperties { Code = new AssetLocation(code), Class = "EntityAgent",
            Server = new EntityServerProperties { BehaviorsAsJsonObj = list }, Client = new EntityClientProperties { BehaviorsAsJsonObj = list } };
        host.Server.WorldImpl.EntityTypes[code] = type;
        host.Client.WorldImpl.EntityTypes[code] = type;
    }

    /// <summary>
    /// Lists the item codes of the non-empty harvest slots only.
    /// </summary>
    static string[] Codes(Entity e) => e.GetBehavior<EntityBehaviorHarvestable>().Inventory.Where(s => !s.Empty).Select(s => s.Itemstack.Collectible.Code.ToString()).ToArray();

    [Fact]
    public void G1_HarvestingADeadGriffonAddsItsHeadOnce()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        var griffon = host.Spawn("lorrivel:griffon-wild-male", new Vec3d(2.5, 4, 0.5));
        griffon.WatchedAttributes.SetInt("textureIndex", 10);
        griffon.WatchedAttributes.SetInt(BehaviorGriffonMarkings.EyeKey, 2);
        griffon.WatchedAttributes.SetBool(BehaviorGriffonMarkings.SpotsKey, true);

        griffon.Die();
        host.Harvest(player, griffon);
        // Harvesting a second time checks that the head is added only once.
        host.Harvest(player, griffon);

        // The single expected slot holds the head whose code is built from the markings set above.
        Assert.Equal(new[] { "lorrivel:griffon-head-8-2-spotted" }, Codes(griffon));
    }

    /// <summary>
    /// A hellboar body drops its head as an item entity at the body's X. The direwolf, declared
    /// here with only a harvestable behaviour, drops nothing.
    /// </summary>
    [Theory]
    [InlineData("lorrivel:hellboar-male", "lorrivel:hellboar-male-head-3")]
    [InlineData("game:direwolf-male", null)]
    public void G1_FullDropsPutTheHeadAtTheBodyAndOtherCreaturesGetNone(string code, string head)
    {
        using var host = new GameHost();
        Declare(host, "game:direwolf-male", "[{code:'harvestable',quantitySlots:1}]");
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        var body = host.Spawn(code, new Vec3d(2.5, 4, 0.5));
        body.WatchedAttributes.SetInt("textureIndex", 3);
        // Every slot is filled, so there is no room for the head in the inventory and it has to
        // drop.
        foreach (var slot in body.GetBehavior<EntityBehaviorHarvestable>().Inventory) slot.Itemstack = new ItemStack(new Item { Code = new AssetLocation("game:hide") });

        body.Die();
        host.Harvest(player, body);

        // SingleOrDefault also fails the test if more than one item entity was dropped.
        var dropped = host.Server.WorldImpl.LoadedEntities.Values.OfType<EntityItem>().SingleOrDefault();
        Assert.Equal(head, dropped?.Itemstack.Collectible.Code.ToString());
        if (head != null) Assert.Equal(body.Pos.XYZ.X, dropped.Pos.X);
    }

    [Fact]
    public void G3_ClientShapeUsesTheRolledMarkingsAndFeatherOverlayWithDeclaredTextures()
    {
        using var host = new GameHost();
        var griffon = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(2.5, 4, 0.5));
        var watched = griffon.WatchedAttributes;
        // All four marking keys exist right after spawning, before the test sets any of them.
        Assert.All(new[] { BehaviorGriffonMarkings.WingKey, BehaviorGriffonMarkings.SpotsKey, BehaviorGriffonMarkings.EyeKey, BehaviorGriffonFeathers.VariantKey }, k => Assert.True(watched.HasAttribute(k)));

        watched.SetInt(BehaviorGriffonMarkings.WingKey, 3);
        watched.SetBool(BehaviorGriffonMarkings.SpotsKey, true);
        watched.SetInt(BehaviorGriffonMarkings.EyeKey, 2);
        watched.SetBool(BehaviorGriffonFeathers.VariantKey, true);
        // Sync pushes the new markings to the client, whose shape must then reflect them.
        host.Sync();

        var shape = host.ClientEntity(griffon).TesselatedShape;
        var body = shape.Elements.Single(e => e.Name == "body");
        var wing = shape.Elements.Single(e => e.Name == "wing");
        var feathers = wing.Children.Single().FacesResolved[0];
        Assert.Equal("fswgriffonspotseye2", body.FacesResolved[0].Texture);
        Assert.Equal("fswgriffonwingtip3", wing.FacesResolved[0].Texture);
        Assert.Equal("fswgriffonspotseye2", feathers.Texture);
        // The feather overlay under the wing uses the body's spots-and-eye texture with full 0 to
        // 16 UVs.
        Assert.Equal(new float[] { 0, 0, 16, 16 }, feathers.Uv);

        var client = host.ClientEntity(griffon);
        // Flattens the element tree with each parent before its children, and treats null child
        // arrays as empty.
        static IEnumerable<ShapeElement> Elements(ShapeElement[] elements) => elements?.SelectMany(e => Elements(e.Children).Prepend(e)) ?? [];
        // Sweeps wing variants 0 to 14, with spots on above 7, and checks that every resolved face
        // names a declared client texture. The eye value (variant - 1) % 6 + 1 gives 0 for variant
        // 0, because C# remainder keeps the sign of -1, and gives 1 for variant 7.
        for (int variant = 0; variant <= 14; variant++)
        {
            watched.SetInt(BehaviorGriffonMarkings.WingKey, variant);
            watched.SetInt(BehaviorGriffonMarkings.EyeKey, (variant - 1) % 6 + 1);
            watched.SetBool(BehaviorGriffonMarkings.SpotsKey, variant > 7);
            host.Sync();
            Assert.All(Elements(client.TesselatedShape.Elements).SelectMany(e => e.FacesResolved).Where(f => f != null), f => Assert.Contains(f.Texture, client.Properties.Client.Textures.Keys));
        }
    }

    /// <summary>
    /// A right-click puts the egg into the first slot, or drops it as an item entity when every
    /// slot is full; in both cases the nest entity is removed.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void G4_RightClickOnAWildNestGivesTheEggOrDropsItWhenFull(bool full)
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        var slots = ((PlayerInventory)player.InventoryManager).Slots;
        if (full) foreach (var slot in slots) slot.Itemstack = new ItemStack(new Item { Code = new AssetLocation("game:stick") });
        var nest = host.Spawn("lorrivel:wild-griffon-nest-eggs", new Vec3d(2.5, 4, 0.5));

        host.Interact(player, nest);

        var egg = full ? host.Server.WorldImpl.LoadedEntities.Values.OfType<EntityItem>().Single().Itemstack : slots[0].Itemstack;
        Assert.Equal("lorrivel:creature-griffon-egg", egg.Collectible.Code.ToString());
        Assert.Null(host.Server.WorldImpl.GetEntityById(nest.EntityId));
    }

    /// <summary>
    /// With the world random fixed at 0.4 a broken shell spawns, and at 0.6 none does. A spawned
    /// shell still exists at 29.5 seconds and is gone one second later.
    /// </summary>
    [Theory]
    [InlineData(0.4, true)]
    [InlineData(0.6, false)]
    public void G4_DeathDropsABrokenShellHalfTheTimeThatIsGoneAfter30s(double roll, bool shell)
    {
        using var host = new GameHost();
        host.Server.WorldImpl.Rand = new FixedRandom(roll);
        var nest = host.Spawn("lorrivel:wild-griffon-nest-eggs", new Vec3d(2.5, 4, 0.5));
        Entity Shell() => host.Server.WorldImpl.LoadedEntities.Values.SingleOrDefault(e => e.Code.Path == "griffon-egg-broken");

        nest.ReceiveDamage(new DamageSource { Type = EnumDamageType.BluntAttack }, 10);

        Assert.Equal(shell, Shell() != null);
        host.RunSeconds(29.5f);
        Assert.Equal(shell, Shell() != null);
        host.RunSeconds(1);
        Assert.Null(Shell());
    }

    [Fact]
    public void G5_WildGriffonBitesASurvivalIntruderThenLetsItGoAndWalksBack()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri", new Vec3d(10.5, 4, 0.5));
        var nest = host.Spawn("lorrivel:wild-griffon-nest-eggs", new Vec3d(0.5, 4, 0.5));
        var griffon = host.Spawn("lorrivel:griffon-wild-male", new Vec3d(2.5, 4, 0.5));
        var health = player.Entity.GetBehavior<EntityBehaviorHealth>();

        // Ticks until the player's health leaves its starting 15, up to 200 ticks; a single bite
        // of 9.5 must bring it to 5.5.
        for (int i = 0; i < 200 && health.Health == 15; i++) host.Tick();
        Assert.Equal(5.5f, health.Health);
        // After the player is moved 40 blocks away, health must stay at 5.5 and the griffon must
        // end within 6 blocks of the nest.
        player.Entity.TeleportTo(new Vec3d(40.5, 4, 0.5));
        host.RunSeconds(20);

        Assert.Equal(5.5f, health.Health);
        Assert.True(griffon.Pos.XYZ.DistanceTo(nest.Pos.XYZ) < 6);
    }

    [Fact]
    public void G5_CreativePlayersAreIgnored()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri", new Vec3d(4.5, 4, 0.5));
        // Creative mode must stop both the bite and any movement, so the griffon stays exactly at
        // X 2.5.
        player.WorldData.CurrentGameMode = EnumGameMode.Creative;
        host.Spawn("lorrivel:wild-griffon-nest-eggs", new Vec3d(0.5, 4, 0.5));
        var griffon = host.Spawn("lorrivel:griffon-wild-female", new Vec3d(2.5, 4, 0.5));

        host.RunSeconds(5);

        Assert.Equal(15, player.Entity.GetBehavior<EntityBehaviorHealth>().Health);
        Assert.Equal(2.5, griffon.Pos.X);
    }

    [Fact]
    public void G6_EntityLightIsGivenAndRestored()
    {
        using var host = new GameHost();
        Declare(host, "lorrivel:glowbug", "[{code:'fswentitylight',lightHsv:[7,3,12]}]");
        var bug = host.Spawn("lorrivel:glowbug", new Vec3d(2.5, 4, 0.5));
        Assert.Equal(new byte[] { 7, 3, 12 }, bug.LightHsv);

        // After the light is cleared, one tick must restore the declared HSV.
        bug.LightHsv = null;
        host.Tick();

        Assert.Equal(new byte[] { 7, 3, 12 }, bug.LightHsv);
    }

    /// <summary>
    /// Places a row of oak logs at y 4 starting at firstX, spawns a planter on the origin column
    /// and calls RunSeconds(600, 1). It returns the block code at (0, 4, 0); for example,
    /// Plant(host, 10, 1) puts a single log at X 10.
    /// </summary>
    internal static string Plant(GameHost host, int firstX, int columns)
    {
        Declare(host, "lorrivel:planter", "[{code:'plantSapling'}]");
        var world = host.Server.WorldImpl;
        for (int i = 0; i < columns; i++) world.Accessor.SetBlock(world.GetBlock(new AssetLocation("game:log-grown-oak-ud")).Id, new BlockPos(firstX + i, 4, 0));
        host.Spawn("lorrivel:planter", new Vec3d(0.5, 4, 0.5));
        host.RunSeconds(600, 1);
        return world.Accessor.GetBlock(new BlockPos(0, 4, 0)).Code.ToString();
    }

    [Fact]
    public void G7_PlantsASaplingInAForestAndClientsPlayThePlantAnimation()
    {
        using var host = new GameHost();
        // One log ten blocks away is enough for an oak sapling to be placed.
        Assert.Equal("game:sapling-oak-free", Plant(host, 10, 1));
        var planter = host.Client.WorldImpl.LoadedEntities.Values.Single(e => e.Code.Path == "planter");
        // The client's plant animation state must carry the Plant animation.
        Assert.Equal("Plant", ((AnimationManager)planter.AnimManager).GetAnimationState("plant").meta.Animation);
    }

    [Fact]
    public void G8_LargeNestEmptyTurnsIntoALargeNestForGroundLargeNesters()
    {
        using var host = new GameHost();
        var griffon = host.Spawn("lorrivel:griffon-wild-female", new Vec3d(2.5, 4, 0.5));
        var world = host.Server.WorldImpl;
        var pos = new BlockPos(3, 4, 3);

        // Placing the empty large nest must turn it into a large nest block whose block entity has
        // three slots.
        world.Accessor.SetBlock(world.GetBlock(new AssetLocation("lorrivel:largenest-empty")).Id, pos);

        Assert.Equal("lorrivel:largenest", world.Accessor.GetBlock(pos).Code.ToString());
        var nest = (BlockEntityAnimalNestLarge)world.Accessor.GetBlockEntity(pos);
        Assert.Equal(3, nest.Inventory.Count);
        // Suitability needs the ground-large type; plain ground alone is refused.
        Assert.True(nest.IsSuitableFor(griffon, new[] { "ground", "ground-large" }));
        Assert.False(nest.IsSuitableFor(griffon, new[] { "ground" }));
    }
}
