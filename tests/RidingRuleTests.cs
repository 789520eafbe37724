/*
 * Checks the rules behind mounted abilities and seats. Target scoring, grab eligibility and attack
 * permission are called directly on bare entities built by New. Those entities carry only the
 * fields each rule reads: position, code, alive, seat, carried flag, dimension and owner
 * attributes. Each data row therefore differs from a passing baseline in one property. The timing,
 * access and flight cases instead drive a full GameHost through the Riding helpers, pressing keys
 * for spans of simulated time. They then read health, watched attributes, seats or the host log.
 */
using System.Linq;
using GameStub;
using LorriVel.Commands;
using LorriVel.Flight.Behavior;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

public class RidingRuleTests
{
    /// <summary>
    /// Sets only the id and code; mounts pass id 1, riders 2, and targets keep the default 3, so
    /// each test's entities stay distinct.
    /// </summary>
    static T New<T>(string code, long id = 3) where T : Entity, new() => new T { EntityId = id, Code = new AssetLocation(code) };

    /// <summary>
    /// Neither entity is placed otherwise, so dx, dy and dz act as the target's offset. A target 3
    /// straight ahead scores exactly 3.0, lifting it by 1 gives 3.15, and moving it 3 aside gives
    /// 4.609. Infinity marks a rejected target: that sideways one when grabbing, one level at dz 0,
    /// one 4.6 ahead, one 3 above, and one barely ahead but 2 above.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 3, false, 3.0)]
    [InlineData(0, 1, 3, false, 3.15)]
    [InlineData(3, 0, 3, false, 4.609)]
    [InlineData(3, 0, 3, true, double.PositiveInfinity)]
    [InlineData(3, 0, 0, false, double.PositiveInfinity)]
    [InlineData(0, 0, 4.6, false, double.PositiveInfinity)]
    [InlineData(0, 3, 2, false, double.PositiveInfinity)]
    [InlineData(0, 2, 0.0005, false, double.PositiveInfinity)]
    public void TargetScore_PrefersNearTargetsAheadWithinReach(double dx, double dy, double dz, bool grab, double expected)
    {
        var target = New<Entity>("game:pig-sow");
        target.Pos.SetPos(dx, dy, dz);
        // The precision argument of 3 compares to three decimals, which absorbs the rounding in
        // 3.15 and 4.609.
        Assert.Equal(expected, GriffonMountedAbilities.TargetScore(New<Entity>("lorrivel:griffon-tamed-male", 1), target, grab), 3);
    }

    /// <summary>
    /// Every kind that is neither a code nor a player becomes a pig sow, so the mounted, carried
    /// and elsewhere rows fail only on the condition they set. BOAR in capitals passing shows the
    /// match ignores case. A tamed juvenile griffon passes under its own domain while a game-domain
    /// tamed cub does not.
    /// </summary>
    [Theory]
    [InlineData("game:pig-sow", false, true)]
    [InlineData("game:wolf-male", true, false)]
    [InlineData("game:BOAR-male", true, true)]
    [InlineData("lorrivel:griffon-juvenile-tamed-female", true, true)]
    [InlineData("game:griffon-cub-tamed", true, false)]
    [InlineData("player", true, true)]
    [InlineData("player", false, false)]
    [InlineData("dead player", true, false)]
    [InlineData("mounted", true, false)]
    [InlineData("carried", true, false)]
    [InlineData("rider", true, false)]
    [InlineData("elsewhere", true, false)]
    public void IsGrabCandidate_IsGrabWhitelisted_OnlyFreeWhitelistedCreaturesOrLivingPlayersWithPvp(string kind, bool pvp, bool expected)
    {
        var mount = New<EntityAgent>("lorrivel:griffon-tamed-male", 1);
        var rider = New<EntityPlayer>("game:player", 2);
        // The rider row hands in the rider itself, which must be refused even with PvP on; other
        // player kinds get a fresh player.
        EntityAgent candidate = kind == "rider" ? rider : kind.Contains("player") ? New<EntityPlayer>("game:player")
            : New<EntityAgent>(kind.Contains(':') ? kind : "game:pig-sow");
        candidate.Alive = kind != "dead player";
        // Seating the candidate on a seat of the mount's own rideable behavior is all the mounted
        // row needs to be refused.
        if (kind == "mounted") candidate.MountedOn = new EntityRideableSeat(new EntityBehaviorRideable(mount), "seat", new SeatConfig());
        candidate.WatchedAttributes.SetBool("fswGriffonCarried", kind == "carried");
        // Dimension 1 separates the candidate from the mount, whose dimension is left at its
        // default.
        candidate.Pos.Dimension = kind == "elsewhere" ? 1 : 0;
        Assert.Equal(expected, GriffonMountedAbilities.IsGrabCandidate(mount, rider, candidate, pvp));
    }

    /// <summary>
    /// With an owner, a different player is attackable only under PvP mode 1, the owner's own uid
    /// never is, a pig is and a tame direwolf is not. The rows with an empty owner uid expect the
    /// same outcomes from the PvP mode alone.
    /// </summary>
    [Theory]
    [InlineData("uid-lorri", 1, "uid-vel", true)]
    [InlineData("uid-lorri", 0, "uid-vel", false)]
    [InlineData("uid-lorri", 1, "uid-lorri", false)]
    [InlineData("uid-lorri", 0, "game:pig-sow", true)]
    [InlineData("uid-lorri", 0, "lorrivel:tame-direwolf-male", false)]
    [InlineData("", 1, "uid-vel", true)]
    [InlineData("", 0, "uid-vel", false)]
    [InlineData("", 0, "game:pig-sow", true)]
    [InlineData("", 0, "lorrivel:tame-direwolf-male", false)]
    public void CanMountedAttack_FollowsTheOwnersRulesOrPvpModeWhenUnowned(string ownerUid, int pvpMode, string target, bool expected)
    {
        var mount = New<EntityAgent>("lorrivel:griffon-tamed-male", 1);
        mount.WatchedAttributes.SetString("fswCompanionOwnerUid", ownerUid);
        mount.WatchedAttributes.SetInt("fswCompanionPvpMode", pvpMode);
        // Targets with a colon are creatures; any other string becomes the PlayerUID of a target
        // player, which is how one row aims at the owner.
        Entity candidate = target.Contains(':') ? New<EntityAgent>(target) : new EntityPlayer { EntityId = 3, Player = new Player { PlayerUID = target } };
        Assert.Equal(expected, GriffonMountedAbilities.CanMountedAttack(mount, New<EntityPlayer>("game:player", 2), candidate));
    }

    /// <summary>
    /// When driving, the pig sits 3 behind the mount, so the press is taken but finds no target.
    /// When not driving, the pig sits ahead but the rider is unmounted first, so input is refused
    /// before any search. Either way the pig keeps all 20 health.
    /// </summary>
    [Theory]
    [InlineData(true, "Attack found no eligible target in reach")]
    [InlineData(false, "Input blocked")]
    public void M1_NoTargetOrNotDrivingIsLoggedAndNothingIsHit(bool driving, string logged)
    {
        using var host = Riding.Host(out var rider);
        var griffon = Riding.Ride(host, rider, "griffon-tamed-male");
        var pig = Riding.Creature(host, griffon.Pos.XYZ.Add(0, 0, driving ? -3 : 3));
        if (!driving) { rider.Entity.TryUnmount(); host.Tick(); }

        Riding.Press(host, GlKeys.F, 0.5f);
        Assert.Equal(20f, Riding.Health(pig));
        Assert.Contains(host.Log, line => line.Contains(logged));
    }

    [Fact]
    public void M1_AttacksWithin900MsOfAnAcceptedOneAreDropped()
    {
        using var host = Riding.Host(out var rider);
        var griffon = Riding.Ride(host, rider, "griffon-tamed-male");
        var pig = Riding.Creature(host, griffon.Pos.XYZ.Add(0, 0, 3));

        // The griffon deals 9.5 per hit. The first press lands at 330 ms, taking 20 to 10.5. The
        // second starts about 0.5 s later, inside the 900 ms window, and changes nothing. The
        // third starts after the window and takes 10.5 to 1.
        Riding.Press(host, GlKeys.F, 0.5f);
        Riding.Press(host, GlKeys.F, 0.4f);
        Assert.Equal(10.5f, Riding.Health(pig), 3);
        Riding.Press(host, GlKeys.F, 0.4f);
        Assert.Equal(1f, Riding.Health(pig), 3);
    }

    [Theory]
    [InlineData("tame-direwolf-male", true)]
    [InlineData("bison-tamed-female", false)]
    [InlineData("tame-ostrich-male", false)]
    public void M2_AGrabThatFindsNothingStillWaits350MsAndBisonAndOstrichesCannotGrab(string code, bool grabs)
    {
        using var host = Riding.Host(out var rider);
        var mount = Riding.Ride(host, rider, code);
        // Nothing stands in front yet, so this press is the empty grab that starts the 350 ms
        // wait.
        Riding.Press(host, GlKeys.R);
        var pig = Riding.Creature(host, mount.Pos.XYZ.Add(0, 0, 2));

        // This comes only one short press after the empty one, so it is still inside the wait even
        // for the direwolf.
        Riding.Press(host, GlKeys.R);
        Assert.False(pig.WatchedAttributes.GetBool("fswGriffonCarried"));
        // 0.3 s more plus the press time passes 350 ms, so the next press grabs whenever the mount
        // kind can grab at all.
        host.RunSeconds(0.3f);
        Riding.Press(host, GlKeys.R);
        Assert.Equal(grabs, pig.WatchedAttributes.GetBool("fswGriffonCarried"));
    }

    [Fact]
    public void IsDriverSelection_OnlyTheBoxNamingAControllableSeat()
    {
        using var host = new GameHost();
        var rideable = host.Spawn("lorrivel:tame-direwolf-female", new Vec3d(2.5, 4, 0.5)).GetBehavior<DirewolfRideable>();
        // Only box index 1 is the driver's box, the same index the Riding helpers mount through.
        Assert.Equal(new[] { false, true, false, false }, new[] { 0, 1, 2, 3 }.Select(rideable.IsDriverSelection));
    }

    [Theory]
    [InlineData(0, false, true)]
    [InlineData(0, true, false)]
    [InlineData(1, true, true)]
    public void FlightRideableSeat_CanMount_PrivateCompanionsRefuseOthersExceptInTheMouth(int seat, bool isPrivate, bool expected)
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri", withClient: false);
        var other = host.JoinPlayer("uid-vel", "Vel");
        var griffon = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(2.5, 4, 0.5));
        host.Interact(owner, griffon);
        // Access mode 1 is set after the owner's interaction; with it, the seat 0 row expects the
        // other player to be refused.
        if (isPrivate) griffon.GetBehavior<FSWildsBehavior>().TrySetAccessMode("uid-lorri", 1);
        host.Tick();

        // Seats[0] is the driver seat reached through selection box 1; seat 1 accepts the other
        // player even under mode 1.
        Assert.Equal(expected, griffon.GetBehavior<DirewolfRideable>().Seats[seat].CanMount(other.Entity));
        if (seat == 1) return;
        // For seat 0 only, the client copy must offer interaction help exactly when mounting is
        // allowed, and a real interaction on box 1 must mount exactly then.
        var (seen, world, handled) = (host.ClientEntity(griffon), (ClientWorld)host.Client.WorldImpl, EnumHandling.PassThrough);
        var help = seen.GetBehavior<DirewolfRideable>().GetInteractionHelp(world, new EntitySelection { Entity = seen, SelectionBoxIndex = 1 }, world.Player, ref handled);
        Assert.Equal(expected, help.Length > 0);
        host.Interact(other, griffon, selectionBoxIndex: 1);
        Assert.Equal(expected, other.Entity.MountedOn != null);
    }

    [Fact]
    public void F2_ARecallEndsFlight()
    {
        using var host = Riding.Host(out var owner);
        var griffon = Riding.Ride(host, owner, "griffon-tamed-male");
        Riding.Press(host, GlKeys.Space, 0.5f);
        owner.Entity.TryUnmount();
        host.RunSeconds(0.5f);

        // Command byte 20 goes over entity packet 8610 after the owner leaves a flying griffon.
        // The griffon must stop flying and sit 0.1 above the owner's height.
        host.Client.NetworkImpl.SendEntityPacket(griffon.EntityId, 8610, new byte[] { 20 });
        Assert.False(griffon.GetBehavior<BehaviorFlight>().IsFlying);
        Assert.Equal(owner.Entity.Pos.Y + 0.1, griffon.Pos.Y, 3);
    }
}
