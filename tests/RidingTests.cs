/*
 * Runs whole riding scenarios on a GameHost. Riding mounts a player on a spawned creature, spawns
 * a 20-health target and presses client keys for spans of simulated time. The tests then read
 * health, carried flags, seats, render transforms and flight state. Ride must come before any key
 * press, because input only reaches a mount once the rider holds the driver seat. A second player
 * joined without a client acts by sending packets straight into the server channel instead of
 * pressing keys.
 */
using System;
using GameStub;
using LorriVel.Commands;
using LorriVel.Flight;
using LorriVel.Flight.Behavior;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

static class Riding
{
    /// <summary>
    /// The joined player gets the host's client, so every key press through Press comes from this
    /// player.
    /// </summary>
    public static GameHost Host(out Player rider)
    {
        var host = new GameHost();
        rider = host.JoinPlayer("uid-lorri", "Lorri");
        return host;
    }

    public static Entity Ride(GameHost host, Player rider, string code)
    {
        // Spawns the mount 3 blocks along +Z from the rider at height 4, interacts once plainly,
        // then on box 1, the driver's box. The 0.2 s lets mounting settle before tests measure
        // positions.
        var mount = host.Spawn("lorrivel:" + code, new Vec3d(rider.Entity.Pos.X, 4, rider.Entity.Pos.Z + 3));
        host.Interact(rider, mount);
        host.Interact(rider, mount, selectionBoxIndex: 1);
        host.RunSeconds(0.2f);
        return mount;
    }

    /// <summary>An ordinary game creature that the test declares, since the stand-in has none.</summary>
    public static Entity Creature(GameHost host, Vec3d position, string code = "game:pig-sow")
    {
        // Every scenario's health checks count down from the 20 declared here.
        GriffonFeatureTests.Declare(host, code, "[{code:'health',maxhealth:20}]");
        return host.Spawn(code, position);
    }

    public static void Press(GameHost host, GlKeys key, float seconds = 0.05f)
    {
        // Holds the key for the given simulated seconds, then releases it and ticks once more so
        // the release is handled before the caller checks state.
        host.Client.InputImpl.KeyDown(key);
        host.RunSeconds(seconds);
        host.Client.InputImpl.KeyUp(key);
        host.Tick();
    }

    public static float Health(Entity entity) => entity.GetBehavior<EntityBehaviorHealth>().Health;
}

public class RidingTests
{
    [Theory]
    [InlineData("griffon-tamed-male", 9.5f)]
    [InlineData("tame-direwolf-female", 10f)]
    [InlineData("bison-tamed-male", 7.5f)]
    [InlineData("tame-ostrich-female", 8f)]
    public void M1_DriverPressesFAndTheCreatureAheadIsHitAfter330Ms(string code, float damage)
    {
        using var host = Riding.Host(out var rider);
        var mount = Riding.Ride(host, rider, code);
        var pig = Riding.Creature(host, mount.Pos.XYZ.Add(0, 0, 3));

        // The pig 3 ahead is untouched after 0.3 s of holding F and has lost the mount's damage by
        // 0.4 s, so the hit lands in between.
        host.Client.InputImpl.KeyDown(GlKeys.F);
        host.RunSeconds(0.3f);
        Assert.Equal(20f, Riding.Health(pig));
        host.RunSeconds(0.1f);
        Assert.Equal(20f - damage, Riding.Health(pig), 3);
    }

    [Fact]
    public void M2_RCarriesTheCreatureAheadAtTheMouthAndRAgainReleasesIt()
    {
        using var host = Riding.Host(out var rider);
        var griffon = Riding.Ride(host, rider, "griffon-tamed-female");
        var pig = Riding.Creature(host, griffon.Pos.XYZ.Add(0, 0, 2.5));

        // After the grab the pig rides at the mouth, matching the griffon's X and 1.65 ahead in Z.
        // A second R drops it, and its summed motion must be zero.
        Riding.Press(host, GlKeys.R);
        host.RunSeconds(0.5f);
        Assert.True(pig.WatchedAttributes.GetBool("fswGriffonCarried"));
        Assert.Equal(griffon.Pos.X, pig.Pos.X, 3);
        Assert.Equal(griffon.Pos.Z + 1.65, pig.Pos.Z, 3);

        Riding.Press(host, GlKeys.R);
        Assert.False(pig.WatchedAttributes.GetBool("fswGriffonCarried"));
        Assert.Equal(0, pig.Pos.Motion.X + pig.Pos.Motion.Y + pig.Pos.Motion.Z);
    }

    [Fact]
    public void M3_RSeatsAPlayerInTheMouthWhoCannotDismountAndLosesMovementAndInventoryKeys()
    {
        // Only the victim has a client here, so the W and E presses are the victim's keys, while
        // the driver's grab enters the server channel as a packet.
        using var host = new GameHost();
        var victim = host.JoinPlayer("uid-vel", "Vel", new Vec3d(5.5, 4, 3));
        var driver = host.JoinPlayer("uid-lorri", "Lorri", withClient: false);
        var griffon = host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(5.5, 4, 0.5));
        host.Interact(driver, griffon);
        host.Interact(driver, griffon, selectionBoxIndex: 1);
        host.RunSeconds(0.2f);
        var abilities = host.Server.NetworkImpl.GetChannel("lorrivel-griffonabilities");

        abilities.ReceiveFrom(driver, new GriffonGrabPacket { Pressed = true });
        // Sneak held while grabbed must not free the victim: half a second later they are still at
        // FaceAP with the lie animation.
        victim.Entity.Controls.Sneak = true;
        host.RunSeconds(0.5f);
        Assert.Equal("FaceAP", victim.Entity.MountedOn?.Config.APName);
        Assert.Equal("lie", victim.Entity.MountedOn.SuggestedAnimation.Animation);
        Riding.Press(host, GlKeys.W);
        Riding.Press(host, GlKeys.E);
        Assert.False(victim.Entity.Controls.Forward);
        Assert.Equal(0, host.InventoryOpened);

        // After the second grab packet releases the victim, E must open the inventory exactly
        // once.
        victim.Entity.Controls.Sneak = false;
        abilities.ReceiveFrom(driver, new GriffonGrabPacket { Pressed = true });
        host.Tick();
        Assert.Null(victim.Entity.MountedOn);
        Riding.Press(host, GlKeys.E);
        Assert.Equal(1, host.InventoryOpened);
    }

    [Fact]
    public void M4_MountingOnlyFromTheDriversBoxWhileNoDriverSitsAndAPrivateOneRefusesOthers()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var other = host.JoinPlayer("uid-vel", "Vel", withClient: false);
        var bison = host.Spawn("lorrivel:bison-tamed-male", new Vec3d(2.5, 4, 0.5));
        host.Interact(owner, bison);
        // With this command applied, the other player on box 1 and the owner on box 2 are both
        // refused; only box 1 seats the owner.
        CompanionAiTests.Command(host, bison, 51);

        host.Interact(other, bison, selectionBoxIndex: 1);
        Assert.Null(other.Entity.MountedOn);
        host.Interact(owner, bison, selectionBoxIndex: 2);
        Assert.Null(owner.Entity.MountedOn);
        host.Interact(owner, bison, selectionBoxIndex: 1);
        Assert.Equal("RiderAP", owner.Entity.MountedOn?.Config.APName);
        // Switching to access mode 0 still refuses the other player, because the owner now sits in
        // the driver seat.
        bison.GetBehavior<FSWildsBehavior>().TrySetAccessMode("uid-lorri", 0);
        host.Interact(other, bison, selectionBoxIndex: 1);
        Assert.Null(other.Entity.MountedOn);
    }

    [Fact]
    public void M5_RidingOnesOwnMountHidesItFromTheInfoPanelButNotOthers()
    {
        using var host = Riding.Host(out var rider);
        var griffon = Riding.Ride(host, rider, "griffon-tamed-male");
        var pig = Riding.Creature(host, new Vec3d(4.5, 4, 4.5));
        // Riding one's own griffon keeps the panel hidden; pointing the client player's selection
        // at the pig and ticking shows it.
        Assert.False(host.InfoPanelShown);

        ((EntityPlayer)host.ClientEntity(rider.Entity)).EntitySelection = new EntitySelection { Entity = host.ClientEntity(pig) };
        host.Tick();
        Assert.True(host.InfoPanelShown);
    }

    [Fact]
    public void M6_ABankAnimationRollsTheRidersRenderTransform()
    {
        using var host = Riding.Host(out var rider);
        var griffon = host.ClientEntity(Riding.Ride(host, rider, "griffon-tamed-male"));
        var seat = griffon.GetBehavior<DirewolfRideable>().Seats[0];
        // Pitches the rider attachment point 0.4 rad about X; with no bank animation playing, the
        // seat's render transform stays the identity.
        griffon.AnimManager.Animator.GetAttachmentPointPose("RiderAP").AnimModelMatrix = new Matrixf().RotateX(0.4f).Values;
        Assert.Equal(new Matrixf().Values, seat.RenderTransform.Values);

        griffon.StartAnimation("flightbankleft");
        // With flightbankleft playing, the transform becomes a roll by the same 0.4 rad in the XY
        // plane. Element 0 is cos 0.4 and element 1 is sin 0.4 up to sign. Element 10 stays 1, so
        // the Z axis is untouched.
        var rolled = seat.RenderTransform.Values;
        Assert.Equal(MathF.Cos(0.4f), rolled[0], 4);
        Assert.Equal(MathF.Sin(0.4f), MathF.Abs(rolled[1]), 4);
        Assert.Equal(1f, rolled[10], 4);
    }

    [Fact]
    public void F1_OnlyTheDriverAscendsSprintsAndDescendsOnAGriffon()
    {
        using var host = Riding.Host(out var rider);
        var other = host.JoinPlayer("uid-vel", "Vel", withClient: false);
        var griffon = Riding.Ride(host, rider, "griffon-tamed-male");
        var flight = griffon.GetBehavior<BehaviorFlight>();
        double ground = griffon.Pos.Y;
        // An ascend packet from the non-driver must leave the griffon on the ground.
        host.Server.NetworkImpl.GetChannel("lorrivel-mountedflight").ReceiveFrom(other,
            new FlightInputPacket { EntityId = griffon.EntityId, Action = EnumFlightInputAction.Ascend, Active = true });
        host.Tick();
        Assert.False(flight.IsFlying);

        // Holding Space for 0.5 s climbs 2 to 5 blocks with gravity off on the client copy, and
        // the next 0.5 s without input holds that height.
        Riding.Press(host, GlKeys.Space, 0.5f);
        double climbed = griffon.Pos.Y - ground;
        Assert.True(flight.IsFlying);
        Assert.False(host.ClientEntity(griffon).ApplyGravity);
        Assert.InRange(climbed, 2, 5);
        host.RunSeconds(0.5f);
        Assert.Equal(ground + climbed, griffon.Pos.Y, 3);

        // Control with Space for the same 0.5 s must climb 1.8 to 2.2 times the first climb.
        host.Client.InputImpl.KeyDown(GlKeys.ControlLeft);
        Riding.Press(host, GlKeys.Space, 0.5f);
        host.Client.InputImpl.KeyUp(GlKeys.ControlLeft);
        Assert.InRange(griffon.Pos.Y - ground - climbed, 1.8 * climbed, 2.2 * climbed);

        // Four seconds of C brings it back to its starting height, landed and no longer flying.
        Riding.Press(host, GlKeys.C, 4f);
        Assert.False(flight.IsFlying);
        Assert.True(griffon.OnGround);
        Assert.Equal(ground, griffon.Pos.Y, 3);
    }

    [Fact]
    public void F2_AFlyingCompanionFollowsAndAssistsByFlightAndStayLandsIt()
    {
        using var host = Riding.Host(out var owner);
        var griffon = Riding.Ride(host, owner, "griffon-tamed-male");
        var flight = griffon.GetBehavior<BehaviorFlight>();
        // After takeoff the owner holds sneak for one tick and is then moved to (12.5, 4, 3.5).
        // Two seconds later the still-flying griffon must hover 3 to 3.6 blocks from them
        // horizontally.
        Riding.Press(host, GlKeys.Space, 0.5f);
        owner.Entity.Controls.Sneak = true;
        host.Tick();
        owner.Entity.Controls.Sneak = false;
        owner.Entity.Pos.SetPos(12.5, 4, 3.5);

        host.RunSeconds(2);
        Assert.True(flight.IsFlying);
        Assert.InRange(Math.Sqrt(griffon.Pos.XYZ.HorizontalSquareDistanceTo(12.5, 3.5)), 3, 3.6);

        var pig = Riding.Creature(host, new Vec3d(12.5, 4, 12.5));
        // Command bytes 2 and 12 go through entity packet 8610 from the client. Within 2 s the
        // pig, 9 blocks from the owner along Z, must be hurt while the griffon still flies.
        foreach (byte command in new byte[] { 2, 12 }) host.Client.NetworkImpl.SendEntityPacket(griffon.EntityId, 8610, new[] { command });
        host.RunSeconds(2);
        Assert.True(flight.IsFlying);
        Assert.True(Riding.Health(pig) < 20);

        // Command byte 1 must bring it to ground within one second.
        host.Client.NetworkImpl.SendEntityPacket(griffon.EntityId, 8610, new byte[] { 1 });
        host.RunSeconds(1);
        Assert.False(flight.IsFlying);
        Assert.True(griffon.OnGround);
    }

    [Fact]
    public void F2_AFlyingWildGriffonGuardsItsNestByFlightAndLands()
    {
        // The player stands 8 blocks along X from a nest with eggs, and the wild griffon starts
        // flying 10 above the nest. After 1 s it must be airborne between nest and player, below
        // its start, and within 3 s more it must have landed.
        using var host = new GameHost();
        host.JoinPlayer("uid-lorri", "Lorri", new Vec3d(8.5, 4, 0.5));
        host.Spawn("lorrivel:wild-griffon-nest-eggs", new Vec3d(0.5, 4, 0.5));
        var griffon = host.Spawn("lorrivel:griffon-wild-male", new Vec3d(0.5, 14, 0.5));
        var flight = griffon.GetBehavior<BehaviorFlight>();
        flight.SetFlying(true);

        host.RunSeconds(1);
        Assert.True(flight.IsFlying);
        Assert.InRange(griffon.Pos.X, 4.5, 8.5);
        Assert.InRange(griffon.Pos.Y, 4.5, 13.9);

        host.RunSeconds(3);
        Assert.False(flight.IsFlying);
        Assert.True(griffon.OnGround);
    }
}
