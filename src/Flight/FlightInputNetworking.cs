/*
 * Sends mounted-flight input changes from the client to the server as protobuf packets holding an
 * entity id, an action and an on/off flag; RegisterClient must run first to open the named channel
 * used by Send.
 */
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;

namespace LorriVel.Flight;

public static class FlightInputNetwork
{
    public const string ChannelName = "lorrivel-mountedflight";

    private static IClientNetworkChannel clientChannel;

    public static void RegisterClient(ICoreClientAPI capi)
    {
        clientChannel = capi.Network.RegisterChannel(ChannelName).RegisterMessageType<FlightInputPacket>();
    }

    public static void Send(Entity entity, EnumFlightInputAction action, bool active)
    {
        // Before RegisterClient has run the channel is null and the input is dropped without
        // error.
        clientChannel?.SendPacket(new FlightInputPacket
        {
            EntityId = entity.EntityId,
            Action = action,
            Active = active
        });
    }
}

[ProtoContract]
public class FlightInputPacket
{
    [ProtoMember(1)] public long EntityId { get; set; }
    [ProtoMember(2)] public EnumFlightInputAction Action { get; set; }
    [ProtoMember(3)] public bool Active { get; set; }
}
