// Stand-in for the game (not the game): loads the mod and its assets, starts both sides, joins players and ticks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace GameStub
{
    public class GameHost : IDisposable
    {
        public readonly GameClock Clock = new();
        public readonly List<string> Log = new();
        public readonly ServerApi Server;
        public readonly ClientApi Client;
        public readonly HudElementBlockAndEntityInfo InfoHud;
        /// <summary>Whether the entity info panel showed in the last client frame.</summary>
        public bool InfoPanelShown;
        public Player LocalServerPlayer { get; private set; }

        /// <summary>Loads lorrivel.dll and assets/ from the mod folder and starts every ModSystem on the server, then the client.</summary>
        public GameHost(string modFolder = null)
        {
            modFolder ??= AppContext.BaseDirectory;
            var assembly = Assembly.LoadFrom(Path.Combine(modFolder, "lorrivel.dll"));
            var assets = new AssetManager(Path.Combine(modFolder, "assets"));
            LoadLang(assets);
            Server = new ServerApi(this, new ServerWorld(Clock), assets, new Logger("Server", Log));
            Client = new ClientApi(this, new ClientWorld(Clock), assets, new Logger("Client", Log));
            InfoHud = new HudElementBlockAndEntityInfo(Client);
            var modSystems = assembly.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract).ToArray();
            foreach (CoreApi api in new CoreApi[] { Server, Client })
            {
                // Only the mod's systems and these three game systems run. ShouldLoad is never
                // consulted and ExecuteOrder does not sort them, so every system is started on
                // both sides in type order.
                foreach (var type in modSystems.Concat(new[] { typeof(WorldMapManager), typeof(ModSystemEntityOwnership), typeof(POIRegistry) }))
                    api.Mods.Systems.Add((ModSystem)Activator.CreateInstance(type));
                if (api == Client) AddDefaultHotkeys();
                // AssetsLoaded and AssetsFinalize are never called: Start is followed directly by
                // the block and type loading and then the side-specific start.
                foreach (var system in api.Mods.Systems) system.Start(api);
                api.WorldImpl.AddGameBlocks();
                api.WorldImpl.LoadTypes(assets);
                foreach (var system in api.Mods.Systems)
                    if (api == Server) system.StartServerSide(Server); else system.StartClientSide(Client);
            }
        }

        static void LoadLang(AssetManager assets)
        {
            if (!Directory.Exists(assets.Root)) return;
            foreach (var domainDir in Directory.GetDirectories(assets.Root))
            {
                var file = Path.Combine(domainDir, "lang", "en.json");
                if (!File.Exists(file)) continue;
                foreach (var pair in JObject.Parse(File.ReadAllText(file)).Properties())
                    Lang.Entries[Path.GetFileName(domainDir) + ":" + pair.Name] = (string)pair.Value;
            }
        }

        /// <summary>The game's own movement and inventory hotkeys.</summary>
        void AddDefaultHotkeys()
        {
            void Control(string code, GlKeys key, Action<EntityControls, bool> set)
            {
                Client.InputImpl.RegisterHotKeyFirst(code, code, key, HotkeyType.CharacterControls);
                // The handler only sets the control to true on the server's player entity. Nothing
                // sets it back to false when the key is released.
                Client.InputImpl.SetHotKeyHandler(code, _ => { if (LocalServerPlayer?.Entity is { } e) set(e.Controls, true); return true; });
            }
            Control("walkforward", GlKeys.W, (c, v) => c.Forward = v);
            Control("walkbackward", GlKeys.S, (c, v) => c.Backward = v);
            Control("walkleft", GlKeys.A, (c, v) => c.Left = v);
            Control("walkright", GlKeys.D, (c, v) => c.Right = v);
            Control("jump", GlKeys.Space, (c, v) => c.Jump = v);
            Control("sprint", GlKeys.ControlLeft, (c, v) => c.Sprint = v);
            Client.InputImpl.RegisterHotKeyFirst("inventorydialog", "Open inventory", GlKeys.E, HotkeyType.GUIOrOtherControls);
            Client.InputImpl.SetHotKeyHandler("inventorydialog", _ => { InventoryOpened++; return true; });
        }
        public int InventoryOpened;

        /// <summary>Joins a player standing at the position; the first one joined with a client plays on this host's client.</summary>
        public Player JoinPlayer(string uid, string name, Vec3d position = null, bool withClient = true)
        {
            var inventory = new PlayerInventory();
            var worldData = new PlayerWorldData();
            // Only the first player joined with a client gets one; every later player is
            // server-only whatever withClient says.
            var player = new Player { PlayerUID = uid, PlayerName = name, InventoryManager = inventory, WorldData = worldData, HasClient = withClient && LocalServerPlayer == null };
            var entity = (EntityPlayer)Server.Registry.CreateEntity(Server.WorldImpl.GetEntityType(new AssetLocation("game:player")));
            entity.Player = player;
            entity.Pos.SetPos(position ?? new Vec3d(0.5, BlockAccessor.GroundLevel, 0.5));
            player.Entity = entity;
            Server.WorldImpl.Players.Add(player);
            if (player.HasClient)
            {
                LocalServerPlayer = player;
                // The client player shares the server player's inventory and world data objects,
                // so changes on one side show on the other at once, with no sync.
                var clientPlayer = new Player { PlayerUID = uid, PlayerName = name, InventoryManager = inventory, WorldData = worldData, HasClient = true };
                Client.WorldImpl.Players.Add(clientPlayer);
                ((ClientWorld)Client.WorldImpl).LocalPlayer = clientPlayer;
            }
            Server.WorldImpl.SpawnEntity(entity);
            Sync();
            Server.EventImpl.TriggerPlayerNowPlaying(player);
            return player;
        }

        /// <summary>Spawns an entity of the type on the server; its client copy follows at once.</summary>
        public Entity Spawn(string code, Vec3d position)
        {
            var type = Server.WorldImpl.GetEntityType(new AssetLocation(code)) ?? throw new ArgumentException("No entity type " + code);
            var entity = Server.Registry.CreateEntity(type);
            entity.Pos.SetPos(position);
            Server.WorldImpl.SpawnEntity(entity);
            Sync();
            return entity;
        }

        public Entity ClientEntity(Entity serverEntity) => Client.WorldImpl.GetEntityById(serverEntity.EntityId);

        /// <summary>A player's right-click on an entity: the client's behaviours, then the server's.</summary>
        public EnumHandling Interact(Player player, Entity target, bool shift = false, int selectionBoxIndex = -1)
        {
            var handled = EnumHandling.PassThrough;
            var slot = player.InventoryManager.ActiveHotbarSlot;
            if (player.HasClient && ClientEntity(target) is { } clientTarget && ClientEntity(player.Entity) is EntityPlayer clientPlayer)
            {
                clientPlayer.Controls.ShiftKey = shift;
                clientPlayer.EntitySelection = new EntitySelection { Entity = clientTarget, SelectionBoxIndex = selectionBoxIndex };
                clientTarget.OnInteract(clientPlayer, slot, clientTarget.Pos.XYZ, EnumInteractMode.Interact, ref handled);
                clientPlayer.Controls.ShiftKey = false;
            }
            var serverHandled = EnumHandling.PassThrough;
            player.Entity.Controls.ShiftKey = shift;
            player.Entity.EntitySelection = new EntitySelection { Entity = target, SelectionBoxIndex = selectionBoxIndex };
            target.OnInteract(player.Entity, slot, target.Pos.XYZ, EnumInteractMode.Interact, ref serverHandled);
            player.Entity.Controls.ShiftKey = false;
            return serverHandled;
        }

        /// <summary>A player harvesting a corpse: its harvestable behaviour generates the drops.</summary>
        public void Harvest(Player player, Entity corpse)
        {
            if (!corpse.Alive) corpse.GetBehavior<EntityBehaviorHarvestable>()?.GenerateDrops(player);
        }

        /// <summary>A player's hit on an entity: the target takes the damage, then the player's DidAttack runs.</summary>
        public bool Hit(Player player, Entity target, float damage)
        {
            // Every hit is a blunt attack from the player entity, whatever the player holds.
            var source = new DamageSource { Source = EnumDamageSource.Player, SourceEntity = player.Entity, Type = EnumDamageType.BluntAttack };
            bool applied = target.ReceiveDamage(source, damage);
            player.Entity.DidAttack(source, target as EntityAgent);
            return applied;
        }

        /// <summary>A player's right-click with the held item on a block face: the item's OnHeldInteractStart on the client, then the server.</summary>
        public EnumHandHandling InteractBlock(Player player, BlockPos pos, BlockFacing face)
        {
            var slot = player.InventoryManager.ActiveHotbarSlot;
            var handling = EnumHandHandling.NotHandled;
            if (slot.Empty) return handling;
            if (player.HasClient && ClientEntity(player.Entity) is EntityPlayer clientPlayer)
                slot.Itemstack.Collectible.OnHeldInteractStart(slot, clientPlayer, new BlockSelection { Position = pos.Copy(), Face = face }, null, true, ref handling);
            var serverHandling = EnumHandHandling.NotHandled;
            slot.Itemstack.Collectible.OnHeldInteractStart(slot, player.Entity, new BlockSelection { Position = pos.Copy(), Face = face }, null, true, ref serverHandling);
            return serverHandling;
        }

        /// <summary>Runs one tick: the server, then a client frame, then the sync of server entities to the client.</summary>
        public void Tick(float dt = 0.05f)
        {
            Clock.Advance(dt);
            Server.WorldImpl.Tick(dt);
            Client.EventImpl.RunQueuedTasks();
            Client.WorldImpl.Tick(dt);
            foreach (var dialog in Client.GuiImpl.OpenedGuis.ToArray()) dialog.OnRenderGUI(dt);
            if (LocalServerPlayer != null) InfoPanelShown = InfoHud.ShouldReceiveRenderEvents();
            Sync();
        }

        public void RunSeconds(float seconds, float dt = 0.05f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Tick(dt);
        }

        /// <summary>Mirrors the server's entities on the client: same id and code, position, watched attributes and mounts.</summary>
        public void Sync()
        {
            var clientWorld = (ClientWorld)Client.WorldImpl;
            foreach (var server in Server.WorldImpl.LoadedEntities.Values.ToArray())
            {
                var client = clientWorld.GetEntityById(server.EntityId);
                if (client == null)
                {
                    var type = clientWorld.GetEntityType(server.Code);
                    if (type == null) continue;
                    client = Client.Registry.CreateEntity(type);
                    client.EntityId = server.EntityId;
                    client.WatchedAttributes.SyncFrom(server.WatchedAttributes);
                    client.Pos.SetFrom(server.Pos);
                    // The client item entity gets the same ItemStack instance as the server one,
                    // not a serialised copy.
                    if (client is EntityItem item) item.Itemstack = ((EntityItem)server).Itemstack;
                    if (client is EntityPlayer playerEntity && clientWorld.PlayerByUid(((EntityPlayer)server).PlayerUID) is Player clientPlayer)
                    { playerEntity.Player = clientPlayer; clientPlayer.Entity = playerEntity; }
                    clientWorld.SpawnEntity(client);
                }
                else
                {
                    client.Pos.SetFrom(server.Pos);
                    client.WatchedAttributes.SyncFrom(server.WatchedAttributes);
                }
                // Only position, watched attributes, Alive, OnGround and mounts are mirrored.
                // Other entity state stays as the client entity's constructor left it.
                client.Alive = server.Alive;
                client.OnGround = server.OnGround;
                if (server is EntityAgent agent && client is EntityAgent clientAgent) SyncMount(agent, clientAgent, clientWorld);
            }
            foreach (var client in clientWorld.LoadedEntities.Values.ToArray())
                if (Server.WorldImpl.GetEntityById(client.EntityId) == null) clientWorld.Despawn(client);
        }

        /// <summary>Saves the world and loads it again: each server entity but the players comes back as a new instance with the same id and type,
        /// from a copy of its watched attributes and position, through OnEntityLoaded and the server's OnEntityLoaded event; the client sees it spawn anew.</summary>
        public void SaveAndLoad()
        {
            var world = Server.WorldImpl;
            foreach (var saved in world.LoadedEntities.Values.Where(e => e is not EntityPlayer).ToArray())
            {
                // No bytes are written or read. The new instance is built from the live entity,
                // and the old server instance is not despawned before LoadEntity.
                var loaded = Server.Registry.CreateEntity(world.GetEntityType(saved.Code));
                loaded.EntityId = saved.EntityId;
                loaded.WatchedAttributes.SyncFrom(saved.WatchedAttributes);
                loaded.Pos.SetFrom(saved.Pos);
                if (loaded is EntityItem item) item.Itemstack = ((EntityItem)saved).Itemstack;
                if (ClientEntity(saved) is { } client) Client.WorldImpl.Despawn(client);
                world.LoadEntity(loaded);
                Server.EventImpl.TriggerEntityLoaded(loaded);
            }
            Sync();
        }

        static void SyncMount(EntityAgent server, EntityAgent client, ClientWorld clientWorld)
        {
            var seat = server.MountedOn == null ? null
                : clientWorld.GetEntityById(server.MountedOn.Entity.EntityId)?.GetInterface<IMountable>()?.Seats.FirstOrDefault(s => s.SeatId == server.MountedOn.SeatId);
            if (client.MountedOn == seat) return;
            if (client.MountedOn != null) client.MountedOn.Passenger = null;
            client.MountedOn = seat;
            if (seat != null) seat.Passenger = client;
        }

        /// <summary>Shuts down: each ModSystem of both sides is disposed.</summary>
        public void Dispose()
        {
            foreach (var system in Server.Mods.Systems.Concat(Client.Mods.Systems)) system.Dispose();
        }
    }
}
