/*
 * Tracks each companion's position on its owner's world map and marks the place where a companion
 * dies. The server sends a packet over a shared network channel to the owning player whenever
 * SendUpdate or HandleCompanionDeath is called. The client stores the latest packet per entity
 * and, on a one-second tick, merges them into the game's entity-ownership dictionary (reached by
 * reflection) under prefixed keys, then reloads the owned-creature map layer when markers were
 * added or removed. On death the server also sends a chat notice and adds a pinned gravestone
 * waypoint. The static server fields are set in StartServerSide and cleared in Dispose, so the
 * static senders do nothing outside that window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel.Commands;

public class FswCompanionMapSystem : ModSystem
{
    /// <summary>
    /// Static so the static SendUpdate and HandleCompanionDeath can reach it; null before
    /// StartServerSide and after Dispose, which makes those methods return early.
    /// </summary>
    private static ICoreServerAPI sapi;
    private static IServerNetworkChannel serverChannel;
    private ICoreClientAPI capi;
    /// <summary>
    /// Client-side latest packet per entity id; removal packets delete the entry instead of storing
    /// it.
    /// </summary>
    private readonly Dictionary<long, FswCompanionMapPacket> records = new();
    private long clientTick;
    private bool serverSide;
    private bool mapDirty;
    private bool disposing;

    /// <summary>
    /// Start runs on both sides, so client and server register the same channel name and message
    /// type.
    /// </summary>
    public override void Start(ICoreAPI api) => api.Network.RegisterChannel("lorrivel-companionmap").RegisterMessageType(typeof(FswCompanionMapPacket));
    public override void StartServerSide(ICoreServerAPI api) { sapi = api; serverSide = true; serverChannel = api.Network.GetChannel("lorrivel-companionmap"); }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // The returned id is kept so Dispose can unregister this one-second listener.
        clientTick = api.Event.RegisterGameTickListener(_ =>
        {
            // Sync markers when a companion packet changed or while a record exists.
            if (mapDirty || records.Count > 0) { SyncVanillaOwnedCreatures(); mapDirty = false; }
        }, 1000);
        api.Network.GetChannel("lorrivel-companionmap").SetMessageHandler<FswCompanionMapPacket>(OnMapPacket);
    }

    public static void SendUpdate(Entity entity, bool remove = false)
    {
        if (sapi == null || serverChannel == null || entity == null) return;
        string uid = entity.WatchedAttributes.GetString("fswCompanionOwnerUid");
        if (string.IsNullOrEmpty(uid)) return;
        IServerPlayer player = sapi.World.PlayerByUid(uid) as IServerPlayer;
        // Updates for owners who are offline or not yet in the Playing state are dropped, not
        // queued.
        if (player == null || player.ConnectionState != EnumClientState.Playing) return;
        serverChannel.SendPacket(new FswCompanionMapPacket {
            EntityId = entity.EntityId, X = entity.Pos.X, Y = entity.Pos.Y, Z = entity.Pos.Z, Dimension = entity.Pos.Dimension, Yaw = entity.Pos.Yaw, Remove = remove, Name = GetCompanionName(entity)
        }, player);
    }

    private void OnMapPacket(FswCompanionMapPacket packet)
    {
        if (packet == null || capi == null) return;
        // Removing an id that was never stored is a no-op, but the map is still marked dirty.
        if (packet.Remove) records.Remove(packet.EntityId);
        else records[packet.EntityId] = packet;
        mapDirty = true;
    }

    public static void HandleCompanionDeath(Entity entity)
    {
        if (sapi == null || entity == null) return;
        string uid = entity.WatchedAttributes.GetString("fswCompanionOwnerUid");
        if (string.IsNullOrEmpty(uid)) return;
        IServerPlayer player = sapi.World.PlayerByUid(uid) as IServerPlayer;
        if (player == null) return;
        // The removal packet lets the client drop the marker before the chat notice and waypoint
        // are produced.
        if (serverChannel != null && player.ConnectionState == EnumClientState.Playing)
            serverChannel.SendPacket(new FswCompanionMapPacket { EntityId = entity.EntityId, X = entity.Pos.X, Y = entity.Pos.Y, Z = entity.Pos.Z, Dimension = entity.Pos.Dimension, Yaw = entity.Pos.Yaw, Remove = true, Name = GetCompanionName(entity) }, player);
        string name = GetCompanionName(entity); if (string.IsNullOrEmpty(name)) name = "FS Wilds companion";
        // Floor rather than a cast keeps negative coordinates right: X -3.4 gives -4, where a cast
        // would give -3.
        int x = (int)System.Math.Floor(entity.Pos.X), y = (int)System.Math.Floor(entity.Pos.Y), z = (int)System.Math.Floor(entity.Pos.Z);
        if (player.ConnectionState == EnumClientState.Playing)
            player.SendMessage(GlobalConstants.GeneralChatGroup, "Your companion " + name + " has died. Last location: X: " + x + ", Y: " + y + ", Z: " + z, EnumChatType.Notification);
        // Runs whenever the player object was found, even if the chat message was skipped because
        // the owner is not Playing.
        AddGravestoneWaypoint(player, entity, name);
    }

    private static void AddGravestoneWaypoint(IServerPlayer owner, Entity entity, string petName)
    {
        try
        {
            WorldMapManager manager = sapi.ModLoader.GetModSystem<WorldMapManager>();
            if (manager == null) return;
            // MapLayers is read by reflection, including non-public members; if the field is
            // missing the method returns without a waypoint.
            IEnumerable layers = manager.GetType().GetField("MapLayers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(manager) as IEnumerable;
            if (layers == null) return;
            foreach (object layerObject in layers)
            {
                if (layerObject is not WaypointMapLayer waypointLayer) continue;
                // Only the first WaypointMapLayer receives the waypoint, and a fresh Guid means
                // each death adds a separate waypoint.
                Waypoint waypoint = new Waypoint { Color = ColorUtil.ColorFromRgba(255, 255, 255, 255), OwningPlayerUid = owner.PlayerUID, Position = entity.Pos.XYZ.Clone(), Title = petName + " - Gravestone", Icon = "gravestone", Pinned = true, Guid = System.Guid.NewGuid().ToString() };
                waypointLayer.AddWaypoint(waypoint, owner);
                break;
            }
        }
        catch (System.Exception error) { sapi.Logger.Warning("[FS Wilds] Could not create companion gravestone waypoint: " + error.Message); }
    }

    private void SyncVanillaOwnedCreatures()
    {
        ModSystemEntityOwnership ownership = capi.ModLoader.GetModSystem<ModSystemEntityOwnership>();
        if (ownership == null) return;
        // SelfOwnerShips is read by reflection; if the property is absent or not an IDictionary,
        // no markers are synced.
        IDictionary ships = ownership.GetType().GetProperty("SelfOwnerShips", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(ownership) as IDictionary;
        if (ships == null) return;
        // Reloads only when MergeRecords reports an added or removed entry, and never while
        // disposing.
        if (MergeRecords(ships, records) && !disposing) ReloadOwnedCreatureLayer();
    }

    /// <summary>
    /// Only keys with this mod's prefix are touched. Returns true only when an entry is added or
    /// removed; position-only updates return false. Example: "lorrivel-companion-42" stays
    /// while records holds 42.
    /// </summary>
    public static bool MergeRecords(IDictionary ships, IDictionary<long, FswCompanionMapPacket> records)
    {
        bool changed = false;
        // Stale keys are collected first because removing from the dictionary while enumerating
        // its Keys would break the enumeration.
        ArrayList stale = new ArrayList();
        foreach (object keyObject in ships.Keys)
        {
            if (keyObject is string key && key.StartsWith("lorrivel-companion-"))
            {
                long id;
                // A suffix that does not parse, such as "lorrivel-companion-abc", is treated as
                // stale and removed.
                if (!long.TryParse(key.Substring("lorrivel-companion-".Length), out id) || !records.ContainsKey(id)) stale.Add(key);
            }
        }
        foreach (object key in stale) { ships.Remove(key); changed = true; }
        foreach (FswCompanionMapPacket record in records.Values)
        {
            string key = "lorrivel-companion-" + record.EntityId;
            // The non-generic IDictionary indexer yields null for a missing key, so this doubles
            // as the existence check.
            EntityOwnership ship = ships[key] as EntityOwnership;
            if (ship == null)
            {
                ship = new EntityOwnership { EntityId = record.EntityId, Pos = new EntityPos(), Color = "#f5a000" };
                ships[key] = ship;
                changed = true;
            }
            // Existing entries are updated in place every pass without setting changed, so moves
            // alone trigger no layer reload.
            ship.Pos.X = record.X; ship.Pos.Y = record.Y; ship.Pos.Z = record.Z; ship.Pos.Dimension = record.Dimension; ship.Pos.Yaw = record.Yaw;
            ship.Name = string.IsNullOrEmpty(record.Name) ? "FS Wilds companion" : record.Name;
        }
        return changed;
    }

    private void ReloadOwnedCreatureLayer()
    {
        try
        {
            WorldMapManager manager = capi.ModLoader.GetModSystem<WorldMapManager>();
            // With the map dialog closed nothing is reloaded, though the dictionary was already
            // updated.
            if (manager?.worldMapDlg == null || !manager.worldMapDlg.IsOpened()) return;
            object dialog = manager.worldMapDlg;
            // MapLayers is looked up first as a property, then as a field.
            object layerValue = dialog.GetType().GetProperty("MapLayers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(dialog)
                ?? dialog.GetType().GetField("MapLayers", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(dialog);
            IEnumerable layers = layerValue as IEnumerable;
            if (layers == null) return;
            foreach (object item in layers)
            {
                if (item is OwnedEntityMapLayer owned) { owned.Reload(); break; }
            }
        }
        catch { }
    }

    public static void PrepareGrowth(Entity entity)
    {
        entity.Attributes.SetBool("fswCompanionGrowing", true);
        // Sends a removal packet, so the companion's marker disappears from the owner's map.
        SendUpdate(entity, true);
    }

    public override void Dispose()
    {
        disposing = true;
        // disposing is set first, so clearing records and syncing strips every prefixed marker
        // without reloading the layer.
        if (capi != null) { capi.Event.UnregisterGameTickListener(clientTick); records.Clear(); SyncVanillaOwnedCreatures(); }
        if (serverSide) { sapi = null; serverChannel = null; }
        base.Dispose();
    }

    private static string GetCompanionName(Entity entity)
    {
        string name = entity?.WatchedAttributes?.GetString("fswCompanionName");
        // Whitespace-only names count as missing: the watched attribute wins, then the entity's
        // own name, then a fixed fallback.
        if (string.IsNullOrWhiteSpace(name)) name = entity?.GetName();
        if (string.IsNullOrWhiteSpace(name)) name = "FS Wilds companion";
        return name;
    }
}
