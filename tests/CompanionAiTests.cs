/*
 * Drives the companion mod through a two-sided GameHost. Each test spawns creatures and claims
 * some of them, then sends companion commands the way a client does. It then advances game time
 * and checks positions, health, watched attributes, map markers and chat. Claimed ties a spawned
 * creature to an owner by having the owner interact with it, and Command sends single-byte
 * commands from the client as entity packets. The earlier tests follow whole behaviours over
 * simulated seconds, while the last three call decision methods directly with hand-set attributes.
 * Every test builds and disposes its own host, so no state carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameStub;
using LorriVel.Commands;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

public class CompanionAiTests
{
    /// <summary>
    /// The spawn height of 4 is the top of the stub's soil, because BlockAccessor.GroundLevel is 4.
    /// The owner's interaction is what the later tests rely on to make the creature that owner's
    /// companion.
    /// </summary>
    internal static Entity Claimed(GameHost host, Player owner, double x, string code = "lorrivel:griffon-tamed-male")
    {
        var companion = host.Spawn(code, new Vec3d(x, 4, 0.5));
        host.Interact(owner, companion);
        return companion;
    }

    /// <summary>
    /// Each command is one byte. The tests use 0 to 2 as a movement mode, 10 plus a stance number,
    /// 31 before the PVP cases and 41, after which C13 expects the map marker gone. The packet goes
    /// through the client's network, so the server receives it as it would from a player.
    /// </summary>
    internal static void Command(GameHost host, Entity companion, params byte[] data) => host.Client.NetworkImpl.SendEntityPacket(companion.EntityId, 8610, data);
    /// <summary>
    /// Horizontal distance only: Y is left out, so a height difference never counts.
    /// </summary>
    static double Distance(Entity a, Entity b) => Math.Sqrt(Math.Pow(a.Pos.X - b.Pos.X, 2) + Math.Pow(a.Pos.Z - b.Pos.Z, 2));
    /// <summary>
    /// Damage with an entity as its source, so the mod's combat handling can see who dealt it. C11
    /// uses it both for a bite on the owner and for the companion's own blows.
    /// </summary>
    static DamageSource Bite(Entity by) => new() { Source = EnumDamageSource.Entity, SourceEntity = by, Type = EnumDamageType.SlashingAttack };

    /// <summary>
    /// The wolf is claimed 10.5 blocks out and, before any command, has come within 7 to 8 blocks
    /// after one second. Mode 0 then brings it to 3.3 to 3.5 blocks within three seconds and it
    /// keeps moving. Mode 1 holds it exactly in place, and mode 2 lets it move while its distance
    /// to the owner stays equal to three decimals.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void C9_OnlyFollowModeFollowsAFarOwnerStayHoldsAndWanderRoams(byte mode)
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var wolf = Claimed(host, owner, 10.5, "lorrivel:tame-direwolf-male");
        host.RunSeconds(1);
        double midway = Distance(wolf, owner.Entity);
        Command(host, wolf, mode);

        host.RunSeconds(3);
        // Snapshot after the first three seconds; the next three seconds show whether the wolf
        // still moves.
        var (settled, distance) = (wolf.Pos.XYZ, Distance(wolf, owner.Entity));
        host.RunSeconds(3);

        Assert.InRange(midway, 7, 8);
        if (mode == 0) Assert.InRange(distance, 3.3, 3.5);
        else Assert.Equal(midway, distance, 3);
        Assert.Equal(mode == 1, wolf.Pos.XYZ.SquareDistanceTo(settled) == 0);
    }

    /// <summary>
    /// The tame wolf gets stance 2 (byte 12), and the wild wolf, 6 blocks away, starts at 30
    /// health. The loop ticks until the first hit lands, giving up after 100 ticks. A drop from 30
    /// to 22 is one hit of 8, and 6 after 2.2 more seconds means two further hits of 8.
    /// </summary>
    [Fact]
    public void C10_AggressiveCompanionAttacksTheNearestUntamedCreature()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var tame = Claimed(host, owner, 2.5, "lorrivel:tame-direwolf-female");
        var wolf = host.Spawn("lorrivel:direwolf-male", new Vec3d(8.5, 4, 0.5));
        Command(host, tame, 12);

        for (int i = 0; i < 100 && Riding.Health(wolf) == 30; i++) host.Tick();
        Assert.Equal(22, Riding.Health(wolf));
        host.RunSeconds(2.2f);
        Assert.Equal(6, Riding.Health(wolf));
    }

    /// <summary>
    /// One companion keeps its default stance and the other gets stance 3 (byte 13). When the owner
    /// hits a creature, only the default-stance companion takes it as a target. When the owner is
    /// bitten, both take the biter. The target is kept in the watched attribute
    /// fswCompanionCombatTargetId, with 0 meaning none.
    /// </summary>
    [Fact]
    public void C11_CombatHooksShareTheOwnersFightsAndProtectTheirOwn()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var defensive = Claimed(host, owner, 2.5);
        var protective = Claimed(host, owner, -2.5);
        Command(host, protective, 13);
        var hit = host.Spawn("lorrivel:direwolf-male", new Vec3d(5.5, 4, 0.5));
        var biter = host.Spawn("lorrivel:direwolf-female", new Vec3d(-5.5, 4, 0.5));
        long Target(Entity e) => e.WatchedAttributes.GetLong("fswCompanionCombatTargetId");

        host.Hit(owner, hit, 1);
        Assert.Equal(hit.EntityId, Target(defensive));
        Assert.Equal(0, Target(protective));

        owner.Entity.ReceiveDamage(Bite(biter), 1);
        Assert.Equal(biter.EntityId, Target(defensive));
        Assert.Equal(biter.EntityId, Target(protective));

        // The companion's blows land only on the biter. The owner stays at 14, which is the 15
        // maximum health the stub gives players minus the bite of 1. The fellow companion stays at
        // 40, and both calls return false.
        Assert.False(owner.Entity.ReceiveDamage(Bite(defensive), 5));
        Assert.False(protective.ReceiveDamage(Bite(defensive), 5));
        Assert.True(biter.ReceiveDamage(Bite(defensive), 5));
        Assert.Equal(14, Riding.Health(owner.Entity));
        Assert.Equal(40, Riding.Health(protective));
    }

    /// <summary>
    /// The companion at -19.5 gets a two-block granite column, at heights 4 and 5, right on its +X
    /// side. The one 90 blocks out is back within 2.8 to 2.9 blocks after a single tick. The walled
    /// one is still 19 to 20 blocks away after 11 seconds, and is beside the owner once 1.1 more
    /// seconds pass.
    /// </summary>
    [Fact]
    public void C12_FarOrStuckCompanionIsRecalledBesideItsOwner()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var far = Claimed(host, owner, 90.5);
        var stuck = Claimed(host, owner, -19.5);
        int rock = host.Server.WorldImpl.GetBlock(new AssetLocation("game:rock-granite")).Id;
        host.Server.WorldImpl.Accessor.SetBlock(rock, new BlockPos(-19, 4, 0, 0));
        host.Server.WorldImpl.Accessor.SetBlock(rock, new BlockPos(-19, 5, 0, 0));

        host.Tick();
        Assert.InRange(Distance(far, owner.Entity), 2.8, 2.9);
        host.RunSeconds(11);
        Assert.InRange(Distance(stuck, owner.Entity), 19, 20);
        host.RunSeconds(1.1f);
        Assert.InRange(Distance(stuck, owner.Entity), 2, 3.5);
    }

    /// <summary>
    /// The owner moves 0.1 block per tick for 320 ticks, 32 blocks in all. The griffon ends 14 to
    /// 24 blocks away rather than the 2 to 3.5 that a recall gives in C12. This shows that a
    /// griffon following a moving owner is not recalled.
    /// </summary>
    [Fact]
    public void StuckRecall_ClosingInByMoreThanABlockRestartsTheWait()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var griffon = Claimed(host, owner, -29.5);

        for (int i = 0; i < 320; i++) { owner.Entity.Pos.X += 0.1; host.Tick(); }

        Assert.InRange(Distance(griffon, owner.Entity), 14, 24);
    }

    /// <summary>
    /// The marker key is lorrivel-companion- plus the entity id, and the name comes from the
    /// companion's display name. The layer reloads once when the marker appears. A teleport only
    /// moves the marker, whose Z reaches 4.5 within three seconds, without a reload. Byte 41
    /// removes the marker and brings the second reload.
    /// </summary>
    [Fact]
    public void C13_OwnerMapKeepsAMarkerPerCompanion()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var map = host.Client.Mods.GetModSystem<WorldMapManager>();
        var layer = map.MapLayers.OfType<OwnedEntityMapLayer>().Single();
        var ships = host.Client.Mods.GetModSystem<ModSystemEntityOwnership>().SelfOwnerShips;
        map.worldMapDlg.TryOpen();
        var griffon = Claimed(host, owner, 2.5);
        string key = "lorrivel-companion-" + griffon.EntityId;

        host.RunSeconds(1.1f);
        Assert.Equal("Tamed Griffon (male)", ships[key].Name);
        Assert.Equal(1, layer.ReloadCount);

        griffon.TeleportTo(new Vec3d(2.5, 4, 4.5));
        host.RunSeconds(3);
        Assert.Equal(4.5, ships[key].Pos.Z);
        Assert.Equal(1, layer.ReloadCount);

        Command(host, griffon, 41);
        host.RunSeconds(1.1f);
        Assert.DoesNotContain(key, ships.Keys);
        Assert.Equal(2, layer.ReloadCount);
    }

    /// <summary>
    /// Dying at (2.5, 4, 0.5) is reported to the owner in whole blocks as 2, 4, 0. The server's
    /// waypoint layer then holds one gravestone waypoint owned by that player, and the client's
    /// marker list is empty.
    /// </summary>
    [Fact]
    public void C14_DeathTellsTheOwnerAndLeavesAGravestoneWaypoint()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var griffon = Claimed(host, owner, 2.5);
        var wolf = host.Spawn("lorrivel:direwolf-male", new Vec3d(5.5, 4, 0.5));
        var ships = host.Client.Mods.GetModSystem<ModSystemEntityOwnership>().SelfOwnerShips;
        host.RunSeconds(1.1f);
        Assert.Single(ships);

        griffon.ReceiveDamage(Bite(wolf), 100);
        host.RunSeconds(1.1f);

        Assert.Contains("Your companion Tamed Griffon (male) has died. Last location: X: 2, Y: 4, Z: 0", owner.Messages);
        var waypoint = Assert.Single(host.Server.Mods.GetModSystem<WorldMapManager>().MapLayers.OfType<WaypointMapLayer>().Single().Waypoints);
        Assert.Equal(("Tamed Griffon (male) - Gravestone", "uid-lorri", "gravestone"), (waypoint.Title, waypoint.OwningPlayerUid, waypoint.Icon));
        Assert.Empty(ships);
    }

    /// <summary>
    /// Before saving, the pig is carried after R is pressed while riding, and the wolf is set to
    /// mode 1 with byte 1. SaveAndLoad gives new entity objects read back from the save, and the
    /// pig is no longer marked as carried. After 7 seconds the wolf is still at its saved position
    /// with its owner uid and mode 1, and the client shows its display name.
    /// </summary>
    [Fact]
    public void L1_AfterAReloadAStayCompanionKeepsOwnerNameAndPlaceAndACarriedCreatureIsLetGo()
    {
        using var host = Riding.Host(out var owner);
        var griffon = Riding.Ride(host, owner, "griffon-tamed-female");
        var pig = Riding.Creature(host, griffon.Pos.XYZ.Add(0, 0, 2.5));
        Riding.Press(host, GlKeys.R);
        var wolf = Claimed(host, owner, 10.5, "lorrivel:tame-direwolf-male");
        Command(host, wolf, 1);
        Assert.True(pig.WatchedAttributes.GetBool("fswGriffonCarried"));

        host.SaveAndLoad();
        var (loadedPig, loadedWolf) = (host.Server.WorldImpl.GetEntityById(pig.EntityId), host.Server.WorldImpl.GetEntityById(wolf.EntityId));
        Assert.False(loadedPig.WatchedAttributes.GetBool("fswGriffonCarried"));
        host.RunSeconds(7);

        Assert.NotSame(wolf, loadedWolf);
        Assert.Equal(wolf.Pos.XYZ.ToString(), loadedWolf.Pos.XYZ.ToString());
        Assert.Equal(("uid-lorri", 1), (loadedWolf.WatchedAttributes.GetString("fswCompanionOwnerUid"), loadedWolf.WatchedAttributes.GetInt("fswCompanionMoveMode")));
        Assert.Equal("Tame Dire Wolf (male)", host.ClientEntity(loadedWolf).GetName());
    }

    /// <summary>
    /// These test tasks always want to run and differ only in their type name. Rows with the same
    /// mode and stance give different results for them, so the veto depends on the task's type.
    /// ProbeCompanionAssist is the mod's assist task made to want to run every time.
    /// </summary>
    class AiTaskWanderProbe(EntityAgent e, JsonObject c, JsonObject a) : AiTaskBase(e, c, a) { public override bool ShouldExecute() => true; }
    class AiTaskIdleProbe(EntityAgent e, JsonObject c, JsonObject a) : AiTaskWanderProbe(e, c, a) { }
    class AiTaskFleeProbe(EntityAgent e, JsonObject c, JsonObject a) : AiTaskWanderProbe(e, c, a) { }
    class AiTaskMeleeAttackProbe(EntityAgent e, JsonObject c, JsonObject a) : AiTaskWanderProbe(e, c, a) { }
    class ProbeCompanionAssist(EntityAgent e, JsonObject c, JsonObject a) : AiTaskFswCompanionAssist(e, c, a) { public override bool ShouldExecute() => true; }

    /// <summary>
    /// Each row gives the task type, mode, stance, whether a combat window is open, the owner
    /// distance and whether the task may start. Plain wander is held back in mode 1 near the owner
    /// but allowed in mode 2 ten blocks away. The assist task runs in stance 3 only while a window
    /// is open, and in stance 2 even without one, in mode 0 or 1.
    /// </summary>
    [Theory]
    [InlineData(typeof(AiTaskWanderProbe), 1, 1, false, 2, false)]
    [InlineData(typeof(AiTaskIdleProbe), 1, 1, false, 2, true)]
    [InlineData(typeof(AiTaskFleeProbe), 1, 1, false, 2, true)]
    [InlineData(typeof(AiTaskWanderProbe), 2, 1, false, 10, true)]
    [InlineData(typeof(AiTaskWanderProbe), 0, 1, false, 10, false)]
    [InlineData(typeof(AiTaskMeleeAttackProbe), 0, 2, false, 2, false)]
    [InlineData(typeof(ProbeCompanionAssist), 0, 0, true, 2, false)]
    [InlineData(typeof(ProbeCompanionAssist), 0, 1, false, 2, false)]
    [InlineData(typeof(ProbeCompanionAssist), 0, 3, true, 2, true)]
    [InlineData(typeof(ProbeCompanionAssist), 0, 2, false, 2, true)]
    [InlineData(typeof(ProbeCompanionAssist), 1, 2, false, 2, true)]
    public void ShouldAllowTask_VetoesByModeAndStance(Type taskType, byte mode, byte stance, bool windowOpen, double ownerDistance, bool allowed)
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var griffon = Claimed(host, owner, 0.5 + ownerDistance);
        Command(host, griffon, mode);
        Command(host, griffon, (byte)(10 + stance));
        // The window ends 20000 ms of game time ahead, well past the single tick that follows.
        if (windowOpen) griffon.WatchedAttributes.SetLong("fswCompanionCombatTargetUntil", host.Clock.ElapsedMilliseconds + 20000);
        var manager = griffon.GetBehavior<EntityBehaviorTaskAI>().TaskManager;
        var probe = (IAiTask)Activator.CreateInstance(taskType, griffon, new JsonObject(JObject.Parse("{slot:9}")), null);
        manager.AllTasks.Add(probe);

        // One tick lets the task manager decide whether the probe starts; ActiveTasks then holds
        // the answer.
        host.Tick();

        Assert.Equal(allowed, manager.ActiveTasks.Contains(probe));
    }

    /// <summary>
    /// Only three kinds of target are allowed: an untamed creature, a player after byte 31, and
    /// another owner's tame. That tame is allowed only when the call is defensive or it is the
    /// current, unexpired target. A claimed attacker can never attack its owner, even in PVP, nor a
    /// dead creature, one in another dimension, itself or a companion of the same owner. An
    /// unclaimed attacker is refused even against the wild wolf.
    /// </summary>
    [Theory]
    [InlineData("unclaimed attacker", false)]
    [InlineData("untamed creature", true)]
    [InlineData("itself", false)]
    [InlineData("dead creature", false)]
    [InlineData("other dimension", false)]
    [InlineData("owner in PVP", false)]
    [InlineData("player in PVE", false)]
    [InlineData("player in PVP", true)]
    [InlineData("same owner, defensive", false)]
    [InlineData("other owner's tame", false)]
    [InlineData("other owner's tame, defensive", true)]
    [InlineData("other owner's tame, current target", true)]
    [InlineData("other owner's tame, target expired", false)]
    public void CanAttack_Branches(string situation, bool expected)
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var vel = host.JoinPlayer("uid-vel", "Vel", withClient: false);
        var attacker = situation == "unclaimed attacker" ? host.Spawn("lorrivel:griffon-tamed-male", new Vec3d(2.5, 4, 0.5)) : Claimed(host, owner, 2.5);
        var wolf = host.Spawn("lorrivel:direwolf-male", new Vec3d(5.5, 4, 0.5));
        var velsTame = Claimed(host, vel, -2.5, "lorrivel:griffon-tamed-female");
        if (situation.Contains("PVP")) Command(host, attacker, 31);
        if (situation == "dead creature") wolf.Die();
        if (situation == "other dimension") wolf.Pos.Dimension = 1;
        if (situation.Contains("target"))
        {
            attacker.WatchedAttributes.SetLong("fswCompanionCombatTargetId", velsTame.EntityId);
            // The expired case sets the end one millisecond in the past.
            attacker.WatchedAttributes.SetLong("fswCompanionCombatTargetUntil", host.Clock.ElapsedMilliseconds + (situation.Contains("expired") ? -1 : 20000));
        }
        Entity target = situation switch
        {
            "itself" => attacker,
            "owner in PVP" => owner.Entity,
            "player in PVE" or "player in PVP" => vel.Entity,
            "same owner, defensive" => Claimed(host, owner, -5.5),
            _ when situation.StartsWith("other owner") => velsTame,
            _ => wolf
        };

        // The third argument is true only for the situations whose names end in defensive.
        Assert.Equal(expected, FSWildsBehavior.CanAttack(attacker, target, situation.EndsWith("defensive")));
    }

    /// <summary>
    /// Keys starting with lorrivel-companion- that have no record (7 and x) are removed, wolf-9 is
    /// left alone, and record 5 is added with a fallback name in place of its empty one. Those
    /// changes make the call return true. A second merge that only moves record 5 to X 3 still
    /// updates the position but returns false.
    /// </summary>
    [Fact]
    public void MergeRecords_TouchesOnlyOwnKeysAndReportsOnlyAddsAndRemovals()
    {
        var ships = new Dictionary<string, EntityOwnership> { ["wolf-9"] = new(), ["lorrivel-companion-7"] = new(), ["lorrivel-companion-x"] = new() };
        var records = new Dictionary<long, FswCompanionMapPacket> { [5] = new() { EntityId = 5, X = 1, Name = "" } };

        Assert.True(FswCompanionMapSystem.MergeRecords(ships, records));
        Assert.Equal(new[] { "lorrivel-companion-5", "wolf-9" }, ships.Keys.OrderBy(k => k));
        Assert.Equal("FS Wilds companion", ships["lorrivel-companion-5"].Name);

        records[5].X = 3;
        Assert.False(FswCompanionMapSystem.MergeRecords(ships, records));
        Assert.Equal(3, ships["lorrivel-companion-5"].Pos.X);
    }
}
