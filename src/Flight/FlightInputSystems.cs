/*
 * Carries a mount's flight controls from the rider's keyboard to the server. On the client, each
 * 20 ms tick reads three rebindable keys and sends a packet only when a key's state changes and
 * the player is in a controlling seat of an entity with BehaviorFlight. On the server, packets
 * from anyone but the mount's driver are dropped. The rest become flight calls: ascend sets a
 * climb target, sprint toggles speed, and descend marks the mount in a set that the server tick
 * acts on until the driver leaves.
 */
using System.Collections.Generic;
using System.Linq;
using LorriVel.Commands;
using LorriVel.Flight.Behavior;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LorriVel.Flight;

/// <summary>
/// Mounted flight input: the client sends the driver's ascend, descend and sprint keys as they go
/// down and up; the server applies the driver's packets to the mount's BehaviorFlight.
/// </summary>
public class FlightInputSystems : ModSystem
{
    /// <summary>Indexed by EnumFlightInputAction.</summary>
    private static readonly (string Code, string Name, GlKeys Fallback)[] Keys =
    {
        ("fsw-flight-ascend", "FS Wilds mount: fly up", GlKeys.Space),
        ("fsw-flight-descend", "FS Wilds mount: fly down", GlKeys.C),
        ("fsw-flight-sprint", "FS Wilds mount: fly fast", GlKeys.ControlLeft)
    };

    /// <summary>
    /// Set only on the client and used only by OnClientTick; sapi is its server-side counterpart.
    /// </summary>
    private ICoreClientAPI capi;
    private ICoreServerAPI sapi;
    /// <summary>
    /// Last-seen down state per Keys index. It is updated even when not driving, so a key already
    /// held while mounting sends nothing until it is released.
    /// </summary>
    private readonly bool[] held = new bool[Keys.Length];
    /// <summary>
    /// Entity ids of mounts whose driver currently holds descend; ids are removed on release or
    /// once the mount has no driver.
    /// </summary>
    private readonly HashSet<long> descending = new();

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        api.Network.RegisterChannel(FlightInputNetwork.ChannelName)
            .RegisterMessageType<FlightInputPacket>()
            .SetMessageHandler<FlightInputPacket>(OnFlightInput);
        api.Event.RegisterGameTickListener(OnServerTick, 20);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        FlightInputNetwork.RegisterClient(api);
        foreach (var key in Keys)
            if (api.Input.GetHotKeyByCode(key.Code) == null)
                api.Input.RegisterHotKeyFirst(key.Code, key.Name, key.Fallback, HotkeyType.CharacterControls);
        api.Event.RegisterGameTickListener(OnClientTick, 20);
    }

    private void OnClientTick(float dt)
    {
        var seat = capi.World.Player?.Entity?.MountedOn;
        bool driving = seat?.CanControl == true && seat.Entity.GetBehavior<BehaviorFlight>() != null;
        for (int i = 0; i < Keys.Length; i++)
        {
            // Uses the player's current binding, falling back to the default key's enum value when
            // the hotkey or its mapping is missing.
            int key = capi.Input.GetHotKeyByCode(Keys[i].Code)?.CurrentMapping?.KeyCode ?? (int)Keys[i].Fallback;
            // A key code outside the raw key-state array reads as up instead of throwing.
            bool down = key >= 0 && key < capi.Input.KeyboardKeyStateRaw.Length && capi.Input.KeyboardKeyStateRaw[key];
            // Example: ascend goes down, so held[0] is false and down is true, and one Active=true
            // packet is sent; later ticks send nothing until release sends Active=false.
            if (down != held[i] && driving) FlightInputNetwork.Send(seat.Entity, (EnumFlightInputAction)i, down);
            held[i] = down;
        }
    }

    private void OnFlightInput(IServerPlayer fromPlayer, FlightInputPacket packet)
    {
        var mount = sapi.World.GetEntityById(packet.EntityId);
        var flight = mount?.GetBehavior<BehaviorFlight>();
        // Checking the driver stops passengers or other players from steering a mount they do not
        // control.
        if (flight == null || fromPlayer?.Entity == null || GriffonMountedAbilities.GetDriver(mount) != fromPlayer.Entity) return;
        switch (packet.Action)
        {
            case EnumFlightInputAction.Ascend when packet.Active:
                flight.SetFlying(true);
                // Targets the top of the world straight above the mount, so it keeps climbing for
                // as long as ascend is held.
                flight.SetFlightTarget(new Vec3d(mount.Pos.X, sapi.World.BlockAccessor.MapSizeY, mount.Pos.Z));
                break;
            case EnumFlightInputAction.Ascend:
                // Releasing ascend clears only the target; the flying state set on press stays on.
                flight.ClearFlightTarget();
                break;
            case EnumFlightInputAction.Descend when packet.Active:
                descending.Add(mount.EntityId);
                break;
            case EnumFlightInputAction.Descend:
                descending.Remove(mount.EntityId);
                break;
            case EnumFlightInputAction.Sprint:
                // Press and release both land here, so sprint lasts exactly as long as the key is
                // held.
                flight.Sprinting = packet.Active;
                break;
        }
    }

    /// <summary>Holds a descending mount's ground on every tick, so it sinks until it lands.</summary>
    private void OnServerTick(float dt)
    {
        // Iterates over a copy because ids are removed from the set inside the loop.
        foreach (long id in descending.ToArray())
        {
            var mount = sapi.World.GetEntityById(id);
            // A mount that lost its driver stops descending; otherwise the hold is reapplied every
            // tick while the key is down.
            if (GriffonMountedAbilities.GetDriver(mount) == null) descending.Remove(id);
            else mount.GetBehavior<BehaviorFlight>().HoldGroundForNesting();
        }
    }
}
