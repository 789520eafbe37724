/*
 * Tests for how a tamed griffon cub grows. They run the game host's clock fast and check three
 * things: that each stage replaces the previous entity, that the last stage keeps the cub's owner,
 * modes, name and markings, and that no death is reported. Two smaller tests call the growth
 * helpers directly: one checks the progress formula and one checks how the cub's gender is settled
 * when it spawns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameStub;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;
using static LorriVel.Tests.CompanionAiTests;

namespace LorriVel.Tests;

public class GriffonGrowthTests
{
    [Fact]
    public void C15_GrownCompanionPassesOwnerModesNameAndMarkingsToTheAdult()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        // The cub is claimed by the joined player, so ownership exists before growth starts and
        // can be checked on the grown entity.
        var cub = Claimed(host, owner, 2.5, "lorrivel:griffon-cub-tamed");
        // These commands set the modes and the name that the assertions expect to find on the
        // juvenile after growth.
        Command(host, cub, 1);
        Command(host, cub, 13);
        Command(host, cub, new byte[] { 40 }.Concat(Encoding.UTF8.GetBytes("Pip")).ToArray());
        // At 100 game hours per real second, one second of run time is enough to reach at least
        // the juvenile stage.
        host.Clock.HoursPerSecond = 100;

        host.RunSeconds(1);

        // Single fails the test if more than one juvenile exists, so growth must replace the cub
        // rather than add a second entity.
        var young = host.Server.WorldImpl.LoadedEntities.Values.Single(e => e.Code.Path.StartsWith("griffon-juvenile-tamed-"));
        var attributes = young.WatchedAttributes;
        // Owner uid is checked in two places: the companion attribute and the "ownedby" tree. Both
        // must be carried over.
        Assert.Equal(("uid-lorri", "Lorri", "uid-lorri"), (attributes.GetString("fswCompanionOwnerUid"), attributes.GetString("fswCompanionOwnerName"), attributes.GetTreeAttribute("ownedby").GetString("uid")));
        Assert.Equal((1, 3), (attributes.GetInt("fswCompanionMoveMode"), attributes.GetInt("fswCompanionStance")));
        Assert.Equal("Pip", young.GetName());
        // Markings are compared through their string form, so the whole value under each key must
        // match, not just its type.
        Assert.All(new[] { BehaviorGriffonMarkings.WingKey, BehaviorGriffonMarkings.SpotsKey, BehaviorGriffonMarkings.EyeKey },
            key => Assert.Equal(cub.WatchedAttributes[key].ToString(), attributes[key].ToString()));
        // The cub's entity id no longer resolves, which shows the old entity was removed when the
        // new one spawned.
        Assert.Null(host.Server.WorldImpl.GetEntityById(cub.EntityId));
        // Swapping the entity must not be reported to the owner as a death.
        Assert.DoesNotContain(owner.Messages, m => m.Contains("has died"));
        // Growth must leave the world map without waypoints.
        Assert.Empty(host.Server.Mods.GetModSystem<WorldMapManager>().MapLayers.OfType<WaypointMapLayer>().Single().Waypoints);
    }

    [Fact]
    public void G2_CubGrowsThroughItsStagesIntoAnAdultOfItsGender()
    {
        using var host = new GameHost();
        // 7.2 hours per second over 5 seconds gives 36 game hours, which the next assertion
        // expects to be a growth age between 0.45 and 0.5.
        host.Clock.HoursPerSecond = 7.2;
        var cub = host.Spawn("lorrivel:griffon-cub-tamed", new Vec3d(2.5, 4, 0.5));
        string gender = cub.WatchedAttributes.GetString("fswGriffonGender");

        host.RunSeconds(5);
        // Age and size are read from the client copy, so they must be synced from the server and
        // not only set there.
        var clientCub = host.ClientEntity(cub);
        Assert.InRange(clientCub.WatchedAttributes.GetTreeAttribute("grow").GetFloat("age"), 0.45f, 0.5f);
        Assert.Equal(0.5f, clientCub.Properties.Client.Size, 2);

        host.Clock.HoursPerSecond = 100;
        var stages = new List<string>();
        // Each tick adds any griffon code path not seen before, so the list records the order in
        // which stages first appeared.
        for (int i = 0; i < 100; i++)
        {
            host.Tick();
            stages.AddRange(host.Server.WorldImpl.LoadedEntities.Values.Select(e => e.Code.Path).Where(c => c.StartsWith("griffon") && !stages.Contains(c)));
        }
        // Every stage after the cub carries the gender suffix the cub stored when it spawned.
        Assert.Equal(new[] { "griffon-cub-tamed", "griffon-juvenile-tamed-" + gender, "griffon-adolescent-tamed-" + gender, "griffon-tamed-" + gender }, stages);
    }

    /// <summary>
    /// 108 of 216 hours gives 0.5. A negative age clamps to 0 and an overshoot clamps to 1. A zero
    /// duration must still give 0.5 and must not divide by zero.
    /// </summary>
    [Theory]
    [InlineData(108, 0, 216, 0.5f)]
    [InlineData(-10, 0, 216, 0f)]
    [InlineData(300, 0, 216, 1f)]
    [InlineData(0.0005, 0, 0, 0.5f)]
    public void GrowthProgress_IsClampedAndNeverDividesByZero(double now, double spawned, float duration, float expected)
        => Assert.Equal(expected, BehaviorGriffonGrow.GrowthProgress(now, spawned, duration), 4);

    [Theory]
    [InlineData(null)]
    [InlineData("female")]
    [InlineData("neither")]
    public void CubGender_IsKeptWhenValidOtherwiseChosenAndPicksTheAdults(string stored)
    {
        // The entity is built and spawned by hand so a stored gender can be set before spawn.
        // Spawning is where the behavior keeps or replaces it.
        using var host = new GameHost();
        var cub = host.Server.Registry.CreateEntity(host.Server.WorldImpl.GetEntityType(new("lorrivel:griffon-cub-tamed")));
        if (stored != null) cub.WatchedAttributes.SetString("fswGriffonGender", stored);
        cub.Pos.SetPos(2.5, 4, 0.5);
        host.Server.WorldImpl.SpawnEntity(cub);

        string gender = cub.WatchedAttributes.GetString("fswGriffonGender");
        // Only "male" and "female" survive. A null or unknown value is replaced by one of the two.
        if (stored is "male" or "female") Assert.Equal(stored, gender);
        else Assert.Contains(gender, new[] { "male", "female" });
        // The next stage's code is resolved from the final gender, so a juvenile of that gender is
        // the only entry.
        Assert.Equal(new[] { "lorrivel:griffon-juvenile-tamed-" + gender }, cub.GetBehavior<BehaviorGriffonGrow>().AdultEntityCodes.Select(c => c.ToString()));
    }
}
