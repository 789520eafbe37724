/*
 * Tests claiming a tame through the test host. Each test joins players, spawns a tame and calls
 * host.Interact, then checks the entity's watched attributes and the player's chat messages. An
 * empty-hand claim writes the owner into the companion-specific keys and into the shared ownedby
 * tree, and sets the default modes. An item in hand, or a second player clicking an already
 * claimed tame, must pass through and leave everything unchanged.
 */
using System;
using GameStub;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace LorriVel.Tests;

public class CompanionClaimTests
{
    [Fact]
    public void C1_EmptyHandRightClickClaimsTheCompanion()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        var griffon = host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(2.5, 4, 0.5));

        // Nothing is put in the active hotbar slot, so this is the empty-hand case that claims.
        host.Interact(player, griffon);

        var attributes = griffon.WatchedAttributes;
        Assert.Equal("uid-lorri", attributes.GetString("fswCompanionOwnerUid"));
        Assert.Equal("Lorri", attributes.GetString("fswCompanionOwnerName"));
        Assert.Equal("uid-lorri", attributes.GetTreeAttribute("ownedby").GetString("uid"));
        Assert.Equal("Lorri", attributes.GetTreeAttribute("ownedby").GetString("name"));
        // The -1 defaults make a missing attribute fail these checks, because claiming has to
        // write 0 rather than leave the key absent.
        Assert.Equal(0, attributes.GetInt("fswCompanionMoveMode", -1));
        Assert.Equal(1, attributes.GetInt("fswCompanionStance", -1));
        Assert.Equal(0, attributes.GetInt("fswCompanionPvpMode", -1));
        Assert.Contains(player.Messages, m => m.StartsWith("This tame is now your FS Wilds companion."));
    }

    [Fact]
    public void C1_ClickWithAnItemInHandIsNotHandled()
    {
        using var host = new GameHost();
        var player = host.JoinPlayer("uid-lorri", "Lorri");
        var griffon = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(2.5, 4, 0.5));
        player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(new Item { Code = new AssetLocation("game:stick") });

        Assert.Equal(EnumHandling.PassThrough, host.Interact(player, griffon));
        Assert.Null(griffon.WatchedAttributes.GetString("fswCompanionOwnerUid"));
        Assert.Empty(player.Messages);
    }

    [Fact]
    public void C1_ClaimedCompanionIsNotClaimedAgainByAnotherPlayer()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        // The second player has no client; only server-side attributes and that player's message
        // list are checked.
        var other = host.JoinPlayer("uid-vel", "Vel", withClient: false);
        var griffon = host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(2.5, 4, 0.5));
        host.Interact(owner, griffon);

        // The first owner's uid must survive the second interaction, and the refused player gets
        // no chat line.
        Assert.Equal(EnumHandling.PassThrough, host.Interact(other, griffon));
        Assert.Equal("uid-lorri", griffon.WatchedAttributes.GetString("fswCompanionOwnerUid"));
        Assert.Empty(other.Messages);
    }
}
