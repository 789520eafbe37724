// Stand-in for the game (not the game): the server and client APIs the game hands to a mod, and the network between them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace GameStub
{
    /// <summary>
    /// The registration methods fill the class registry's dictionaries by name, so a second
    /// registration under the same class name replaces the first type and nothing is reported,
    /// where the game's registries can reject or warn about duplicates.
    /// </summary>
    public abstract class CoreApi : ICoreAPI
    {
        public readonly GameHost Host;
        public readonly World WorldImpl;
        public readonly ModLoader Mods = new();
        protected CoreApi(GameHost host, World world, AssetManager assets, Logger logger)
        {
            Host = host; WorldImpl = world; Assets = assets; Logger = logger;
            world.Api = this; world.Logger = logger;
        }
        public abstract EnumAppSide Side { get; }
        public IWorldAccessor World => WorldImpl;
        public IAssetManager Assets { get; }
        public ILogger Logger { get; }
        public IModLoader ModLoader => Mods;
        public abstract INetworkAPI Network { get; }
        public abstract IEventAPI Event { get; }
        public ClassRegistry Registry => (ClassRegistry)WorldImpl.ClassRegistry;
        public void RegisterEntityBehaviorClass(string className, Type type) => Registry.EntityBehaviors[className] = type;
        public void RegisterEntity(string className, Type type) => Registry.EntityClasses[className] = type;
        public void RegisterItemClass(string className, Type type) => Registry.ItemClasses[className] = type;
        public void RegisterBlockClass(string className, Type type) => Registry.BlockClasses[className] = type;
        public void RegisterBlockEntityClass(string className, Type type) => Registry.BlockEntityClasses[className] = type;
        public void RegisterBlockEntityBehaviorClass(string className, Type type) => Registry.BlockEntityBehaviors[className] = type;
    }

    public class EventApi : IServerEventAPI, IClientEventAPI
    {
        readonly World world;
        readonly List<Action> queued = new();
        public EventApi(World world) { this.world = world; }
        public event PlayerDelegate PlayerNowPlaying;
        public event EntityDelegate OnEntityLoaded;
        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0) => world.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
        public void UnregisterGameTickListener(long listenerId) => world.UnregisterGameTickListener(listenerId);
        public long RegisterCallback(Action<float> onDelayed, int millisecondDelay) => world.RegisterCallback(onDelayed, millisecondDelay);
        /// <summary>
        /// The code argument is ignored, and the action does not run right away: it waits in the
        /// list until RunQueuedTasks is called, which GameHost.Tick does once per client frame.
        /// </summary>
        public void EnqueueMainThreadTask(Action action, string code) => queued.Add(action);
        /// <summary>Runs the tasks queued before this frame.</summary>
        public void RunQueuedTasks() { var tasks = queued.ToArray(); queued.Clear(); foreach (var task in tasks) task(); }
        public void TriggerPlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
        public void TriggerEntityLoaded(Vintagestory.API.Common.Entities.Entity entity) => OnEntityLoaded?.Invoke(entity);
    }

    /// <summary>A named channel; packets are serialised with protobuf-net and handed to the same channel on the other side.</summary>
    public class Channel : IServerNetworkChannel, IClientNetworkChannel
    {
        public string ChannelName { get; }
        readonly Func<string, Channel> other;
        readonly List<Type> types = new();
        readonly Dictionary<Type, Delegate> handlers = new();
        public Channel(string name, Func<string, Channel> otherSide) { ChannelName = name; other = otherSide; }

        public Channel RegisterMessageType(Type type) { if (!types.Contains(type)) types.Add(type); return this; }
        INetworkChannel INetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }
        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

        T Transfer<T>(T message, out Channel target)
        {
            if (!types.Contains(typeof(T))) throw new InvalidOperationException($"{typeof(T).Name} is not registered on channel {ChannelName}.");
            target = other(ChannelName);
            if (target == null || !target.types.Contains(typeof(T))) throw new InvalidOperationException($"The other side has no channel {ChannelName} for {typeof(T).Name}.");
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, message);
            stream.Position = 0;
            return ProtoBuf.Serializer.Deserialize<T>(stream);
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            // Only players with a client in the Playing state get the packet. Each one gets its
            // own protobuf round-trip copy, so a handler never shares the sender's instance.
            foreach (var player in players.OfType<Player>().Where(p => p.HasClient && p.ConnectionState == EnumClientState.Playing))
            {
                var copy = Transfer(message, out var target);
                if (target.handlers.TryGetValue(typeof(T), out var handler)) ((NetworkServerMessageHandler<T>)handler)(copy);
            }
        }

        /// <summary>
        /// The client-to-server send always names the host's local server player as sender, since
        /// this network has only one client.
        /// </summary>
        public void SendPacket<T>(T message)
        {
            var copy = Transfer(message, out var target);
            target.ReceiveFrom(target.LocalPlayer(), copy);
        }

        /// <summary>A packet from the client of a player who plays elsewhere reaches this server channel's handler.</summary>
        public void ReceiveFrom<T>(IServerPlayer fromPlayer, T message)
        {
            if (handlers.TryGetValue(typeof(T), out var handler)) ((NetworkClientMessageHandler<T>)handler)(fromPlayer, message);
        }

        internal Func<IServerPlayer> LocalPlayerSource;
        IServerPlayer LocalPlayer() => LocalPlayerSource?.Invoke();
    }

    public class Network : IServerNetworkAPI, IClientNetworkAPI
    {
        readonly GameHost host;
        readonly bool server;
        public readonly Dictionary<string, Channel> Channels = new();
        public Network(GameHost host, bool server) { this.host = host; this.server = server; }
        Network Other => server ? host.Client.NetworkImpl : host.Server.NetworkImpl;

        public Channel RegisterChannel(string channelName)
        {
            if (!Channels.TryGetValue(channelName, out var channel))
                Channels[channelName] = channel = new Channel(channelName, name => Other.Channels.GetValueOrDefault(name)) { LocalPlayerSource = () => host.LocalServerPlayer };
            return channel;
        }
        public Channel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);

        /// <summary>Reaches the server entity's behaviours with the local player as sender.</summary>
        public void SendEntityPacket(long entityid, int packetid, byte[] data = null)
            => host.Server.WorldImpl.GetEntityById(entityid)?.OnReceivedClientPacket(host.LocalServerPlayer, packetid, data);

        /// <summary>Reaches the client entity's behaviours.</summary>
        public void BroadcastEntityPacket(long entityid, int packetid, byte[] data = null)
            => host.Client.WorldImpl.GetEntityById(entityid)?.OnReceivedServerPacket(packetid, data);
    }

    /// <summary>
    /// AllowPvP is a plain property that starts as true; no server config file is read.
    /// </summary>
    public class ServerConfig : IServerConfig { public bool AllowPvP { get; set; } = true; }
    public class ServerInfo : IServerAPI { public IServerConfig Config { get; } = new ServerConfig(); }

    public class ServerApi : CoreApi, ICoreServerAPI
    {
        public readonly Network NetworkImpl;
        public readonly EventApi EventImpl;
        public ServerApi(GameHost host, World world, AssetManager assets, Logger logger) : base(host, world, assets, logger)
        { NetworkImpl = new Network(host, true); EventImpl = new EventApi(world); }
        public override EnumAppSide Side => EnumAppSide.Server;
        public override INetworkAPI Network => NetworkImpl;
        public override IEventAPI Event => EventImpl;
        IServerNetworkAPI ICoreServerAPI.Network => NetworkImpl;
        IServerEventAPI ICoreServerAPI.Event => EventImpl;
        IServerWorldAccessor ICoreServerAPI.World => (ServerWorld)WorldImpl;
        public IServerAPI Server { get; } = new ServerInfo();
    }

    public class ClientGui : IGuiAPI
    {
        readonly ICoreClientAPI capi;
        public ClientGui(ICoreClientAPI capi) { this.capi = capi; }
        public List<GuiDialog> OpenedGuis { get; } = new();
        public IconUtil Icons { get; } = new();
        public GuiDialog Focused;
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, dialogName, bounds);
        public void RequestFocus(GuiDialog guiDialog) => Focused = guiDialog;
    }

    public class ClientRender : IRenderAPI
    {
        public readonly List<(int TextureId, double X, double Y, double Width, double Height)> Drawn = new();
        /// <summary>
        /// Nothing is drawn: the call only records the texture id and rectangle in Drawn, and the z
        /// argument is ignored.
        /// </summary>
        public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50)
            => Drawn.Add((textureid, posX, posY, width, height));
    }

    /// <summary>Hotkeys and the raw keyboard state; pressing a key calls the handler of the hotkey mapped to it.</summary>
    public class ClientInput : IInputAPI
    {
        public Dictionary<string, HotKey> HotKeys { get; } = new();
        public bool[] KeyboardKeyStateRaw { get; } = new bool[(int)GlKeys.LastKey];
        public HotKey GetHotKeyByCode(string code) => code != null && HotKeys.TryGetValue(code, out var h) ? h : null;
        /// <summary>
        /// The alt, ctrl and shift arguments are ignored, so every mapping here is a bare key code.
        /// The whole dictionary is rebuilt so the new hotkey comes first when handlers are
        /// searched.
        /// </summary>
        public void RegisterHotKeyFirst(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            var hotkeys = HotKeys.ToList();
            hotkeys.Insert(0, new(hotkeyCode, new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, CurrentMapping = new KeyCombination { KeyCode = (int)key } }));
            HotKeys.Clear();
            foreach (var pair in hotkeys) HotKeys[pair.Key] = pair.Value;
        }
        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler) { if (HotKeys.TryGetValue(hotkeyCode, out var h)) h.Handler = handler; }

        public void KeyDown(GlKeys key)
        {
            KeyboardKeyStateRaw[(int)key] = true;
            // Handlers of all hotkeys mapped to the key run in dictionary order until one returns
            // true.
            foreach (var hotkey in HotKeys.Values.Where(h => h.CurrentMapping?.KeyCode == (int)key).ToArray())
                if (hotkey.Handler?.Invoke(hotkey.CurrentMapping) == true) break;
        }
        public void KeyUp(GlKeys key) => KeyboardKeyStateRaw[(int)key] = false;
    }

    public class ClientApi : CoreApi, ICoreClientAPI
    {
        public readonly Network NetworkImpl;
        public readonly EventApi EventImpl;
        public readonly ClientGui GuiImpl;
        public readonly ClientInput InputImpl = new();
        public readonly ClientRender RenderImpl = new();
        public readonly List<string> IngameErrors = new();
        public ClientApi(GameHost host, World world, AssetManager assets, Logger logger) : base(host, world, assets, logger)
        { NetworkImpl = new Network(host, false); EventImpl = new EventApi(world); GuiImpl = new ClientGui(this); }
        public override EnumAppSide Side => EnumAppSide.Client;
        public override INetworkAPI Network => NetworkImpl;
        public override IEventAPI Event => EventImpl;
        IClientNetworkAPI ICoreClientAPI.Network => NetworkImpl;
        IClientEventAPI ICoreClientAPI.Event => EventImpl;
        IClientWorldAccessor ICoreClientAPI.World => (ClientWorld)WorldImpl;
        public IGuiAPI Gui => GuiImpl;
        public IInputAPI Input => InputImpl;
        public IRenderAPI Render => RenderImpl;
        public bool IsGamePaused { get; set; }
        /// <summary>
        /// The text is only added to IngameErrors and written to the console; nothing is shown on
        /// screen, unlike the game.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text)
        {
            IngameErrors.Add(text);
            Console.WriteLine("[Ingame error] " + text);
        }
    }
}
