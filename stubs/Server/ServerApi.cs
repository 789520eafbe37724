// Stand-in for the game's API (not the game): the server side's API as the mod calls it.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Server
{
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);
    public delegate void PlayerDelegate(IServerPlayer byPlayer);
    public delegate void EntityDelegate(Entity entity);

    public interface IServerPlayer : IPlayer
    {
        EnumClientState ConnectionState { get; }
        void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    }

    public interface IServerNetworkChannel : INetworkChannel
    {
        new IServerNetworkChannel RegisterMessageType(Type type);
        new IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
    }

    public interface IServerNetworkAPI : INetworkAPI
    {
        new IServerNetworkChannel RegisterChannel(string channelName);
        new IServerNetworkChannel GetChannel(string channelName);
        void BroadcastEntityPacket(long entityid, int packetid, byte[] data = null);
    }

    /// <summary>
    /// Only two events are declared here; the game's server event API, server config and server API
    /// carry many more members than these interfaces.
    /// </summary>
    public interface IServerEventAPI : IEventAPI
    {
        event PlayerDelegate PlayerNowPlaying;
        event EntityDelegate OnEntityLoaded;
    }

    public interface IServerConfig
    {
        bool AllowPvP { get; set; }
    }

    public interface IServerAPI
    {
        IServerConfig Config { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
        new IServerWorldAccessor World { get; }
        IServerAPI Server { get; }
    }
}
