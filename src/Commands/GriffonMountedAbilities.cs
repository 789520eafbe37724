/*
 * Lets the player driving certain tamed mounts trigger a delayed attack and a grab/release on
 * nearby entities, with the server deciding every outcome. The client reads hotkeys, replays the
 * attack animation for feedback and sends packets. The server checks the sender is the controlling
 * driver, applies per-mount cooldowns, picks the lowest-scoring target, and resolves bites after a
 * delay. A grabbed player is seated in the mount's free "FaceAP" seat, while a grabbed creature is
 * pinned in front of the mount on every tick until released. A reference-counted Harmony prefix on
 * EntityAgent.TryUnmount keeps a flagged player seated, and that player's client blocks movement
 * and selected hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel.Commands;

/// <summary>
/// Gives supported riding mounts a single live attack, a grab/release control,
/// and a sustained predator carry. All authority remains server-side.
/// </summary>
public class GriffonMountedAbilities : ModSystem
{
    /// <summary>
    /// Each pair is set only on its own side: capi and clientChannel in StartClientSide, sapi and
    /// serverChannel in StartServerSide. Methods for one side assume that side's fields are
    /// non-null.
    /// </summary>
    private ICoreClientAPI capi;
    private ICoreServerAPI sapi;
    private IClientNetworkChannel clientChannel;
    private IServerNetworkChannel serverChannel;

    private const string ChannelName = "lorrivel-griffonabilities";
    /// <summary>
    /// Per-mount server cooldown between accepted attacks, stored in nextBiteAtByMount.
    /// </summary>
    private const int CooldownMs = 900;
    /// <summary>
    /// Delay between accepting an attack and choosing and damaging its target, so the hit lands
    /// partway through the animation.
    /// </summary>
    private const int DamageDelayMs = 330;
    private const float BiteDamage = 9.5f;
    /// <summary>
    /// Reach limits used by TargetScore. Forward-dot minimums are cosines of the angle between the
    /// mount's facing and the target, so grabs need a narrower cone than bites.
    /// </summary>
    private const float BiteRange = 4.5f;
    private const float BiteVerticalRange = 2.75f;
    private const double MinForwardDot = 0.15;
    private const float GrabRange = 4.0f;
    private const float GrabVerticalRange = 2.75f;
    private const double GrabMinForwardDot = 0.3;
    /// <summary>
    /// Client-side throttle: bite packets closer than 100 ms apart are dropped before sending.
    /// </summary>
    private long lastClientBiteSendAt;
    private bool localPlayerGrabbed;
    private const string GuardId = "lorrivel.griffon-grab";
    /// <summary>
    /// Static across all instances in the process, so a client and server sharing one process patch
    /// TryUnmount once. guardUsers counts installers, and guardAttached stops one instance from
    /// decrementing twice.
    /// </summary>
    private static readonly object GuardLock = new();
    private static Harmony guard;
    private static int guardUsers;
    private bool guardAttached;

    private long clientTickId, serverTickId;
    private long nextInputTrace;
    /// <summary>
    /// attackHeld/grabHeld latch a key after it sends once and are cleared only when the raw key is
    /// up, so holding a key does not repeat. polled* keep last tick's raw state for edge detection
    /// in PollMountedAbilityInput.
    /// </summary>
    private bool attackHeld;
    private bool grabHeld;
    private bool polledAttack;
    private bool polledGrab;

    /// <summary>
    /// Server-side state keyed by mount entity id. grabbedEntityByMount and driverByMount are added
    /// and removed together, and the driver UID lets OnServerTick release the hold if someone else
    /// takes the reins.
    /// </summary>
    private readonly Dictionary<long, long> nextGrabAtByMount = new();
    private readonly Dictionary<long, string> driverByMount = new();
    private readonly Dictionary<long, long> nextBiteAtByMount = new();
    private readonly Dictionary<long, long> grabbedEntityByMount = new();
    /// <summary>
    /// Client-side originals of hotkey handlers swapped out while the local player is held,
    /// restored on release.
    /// </summary>
    private readonly Dictionary<string, ActionConsumable<KeyCombination>> blockedHotkeyHandlers = new();

    private void RegisterAbilityInput()
    {
        // Hotkey callbacks pass fromHotkey = true and so skip the GUI-focus check that the raw
        // polling path needs.
        RegisterAbilityInput(capi.Input,
            _ => RequestAbility(false, true),
            _ => RequestAbility(true, true));
    }

    /// <summary>Registers configurable mount hotkeys when the game is initialized.</summary>
    public static void RegisterAbilityInput(IInputAPI input,
        ActionConsumable<KeyCombination> attack,
        ActionConsumable<KeyCombination> grab)
    {
        // Hotkeys are created only if absent, but handlers are always reassigned, so calling this
        // again rebinds without duplicating.
        if (input.GetHotKeyByCode("fsw-griffon-attack") == null)
            input.RegisterHotKeyFirst("fsw-griffon-attack", "FS Wilds mount: attack",
                GlKeys.F, HotkeyType.HelpAndOverlays);
        if (input.GetHotKeyByCode("fsw-griffon-grab") == null)
            input.RegisterHotKeyFirst("fsw-griffon-grab", "FS Wilds mount: grab/release",
                GlKeys.R, HotkeyType.HelpAndOverlays);
        input.SetHotKeyHandler("fsw-griffon-attack", attack);
        input.SetHotKeyHandler("fsw-griffon-grab", grab);
    }

    private void UpdateReleasedAbilityKeys()
    {
        bool IsDown(string code, GlKeys fallback)
        {
            // Uses the player's current binding, falling back to the default key. The index is
            // bounds-checked against the raw key array.
            int key = capi.Input.GetHotKeyByCode(code)?.CurrentMapping?.KeyCode ?? (int)fallback;
            return key >= 0 && key < capi.Input.KeyboardKeyStateRaw.Length &&
                capi.Input.KeyboardKeyStateRaw[key];
        }
        if (!IsDown("fsw-griffon-attack", GlKeys.F)) attackHeld = false;
        if (!IsDown("fsw-griffon-grab", GlKeys.R)) grabHeld = false;
    }

    public bool RequestAbility(bool grab, bool fromHotkey = false)
    {
        var rider = capi.World.Player?.Entity;
        var mount = rider?.MountedOn?.Entity;
        const long AbilityInputTraceIntervalMs = 2000;
        // Grab requests also need a griffon or direwolf, so grab on bison or ostrich is refused
        // here. The block log is throttled to one line per 2000 ms.
        if (capi.IsGamePaused || !CanUseAbilities(mount, rider) || (grab && !CanGrabWithMount(mount)))
        {
            if (capi.World.ElapsedMilliseconds >= nextInputTrace)
            {
                nextInputTrace = capi.World.ElapsedMilliseconds + AbilityInputTraceIntervalMs;
                capi.Logger.Notification("[FSW abilities] Input blocked: mount={0}, controlling={1}, paused={2}",
                    mount?.Code, rider?.MountedOn?.CanControl, capi.IsGamePaused);
            }
            return false;
        }
        // Only the polling path checks for a focused keyboard-capturing GUI; hotkey dispatch is
        // left to the input system.
        if (!fromHotkey && !CanRequestAbility()) return false;
        // While the key is still latched, returns true so the hotkey counts as handled without
        // sending again.
        if (grab ? grabHeld : attackHeld) return true;
        if (grab) grabHeld = true; else attackHeld = true;
        capi.Logger.Notification("[FSW abilities] Sending {0} from driver {1} on mount {2}",
            grab ? "grab" : "attack", rider.EntityId, mount.EntityId);
        // Restarting the animation locally gives instant feedback; the server restarts it again
        // when it accepts the packet.
        mount.StopAnimation("attack");
        mount.StartAnimation("attack");
        // Grabs are sent unthrottled; bites go through SendBitePacket's 100 ms throttle.
        if (grab) clientChannel?.SendPacket(new GriffonGrabPacket { Pressed = true });
        else SendBitePacket();
        return true;
    }

    private bool CanRequestAbility()
    {
        var rider = capi.World.Player?.Entity;
        return !capi.IsGamePaused &&
            !capi.Gui.OpenedGuis.Any(g => g.Focusable && g.ShouldReceiveKeyboardEvents()) &&
            CanUseAbilities(rider?.MountedOn?.Entity, rider);
    }

    /// <summary>
    /// The driver is the passenger of the first controllable seat that has one; null when nobody is
    /// in such a seat.
    /// </summary>
    public static EntityAgent GetDriver(Entity mount)
    {
        return mount?.GetBehavior<EntityBehaviorRideable>()?.Seats
            .FirstOrDefault(s => s.Config.Controllable && s.Passenger != null)?.Passenger as EntityAgent;
    }

    public static bool IsTamedDirewolf(Entity mount)
    {
        return mount?.Code?.Domain == "lorrivel" && (mount.Code.Path == "tame-direwolf-male" ||
            mount.Code.Path == "tame-direwolf-female");
    }

    public static bool IsAttackOnlyMount(Entity mount)
    {
        return mount?.Code?.Domain == "lorrivel" &&
            (mount.Code.Path == "bison-tamed-male" || mount.Code.Path == "bison-tamed-female" ||
             mount.Code.Path == "tame-ostrich-male" || mount.Code.Path == "tame-ostrich-female");
    }
    public static bool CanGrabWithMount(Entity mount) => IsTamedGriffon(mount) || IsTamedDirewolf(mount);
    public static bool IsAbilityMount(Entity mount) => CanGrabWithMount(mount) || IsAttackOnlyMount(mount);
    /// <summary>
    /// Direwolf 10, bison 7.5, ostrich 8, everything else (griffons) BiteDamage 9.5. The prefix
    /// checks skip the domain because callers already passed CanUseAbilities.
    /// </summary>
    public static float MountedAttackDamage(Entity mount)
    {
        if (IsTamedDirewolf(mount)) {
            return 10f;
        }
        if (mount?.Code?.Path.StartsWith("bison-tamed-") == true) {
            return 7.5f;
        }
        if (mount?.Code?.Path.StartsWith("tame-ostrich-") == true) {
            return 8f;
        }
        return BiteDamage;
    }

    /// <summary>
    /// For attack-only mounts, fires requests on the rising edge of the raw key state rather than
    /// through the hotkey handler.
    /// </summary>
    private void PollMountedAbilityInput()
    {
        bool Down(string code, GlKeys fallback)
        {
            int key = capi.Input.GetHotKeyByCode(code)?.CurrentMapping?.KeyCode ?? (int)fallback;
            return key >= 0 && key < capi.Input.KeyboardKeyStateRaw.Length && capi.Input.KeyboardKeyStateRaw[key];
        }
        bool attack = Down("fsw-griffon-attack", GlKeys.F), grab = Down("fsw-griffon-grab", GlKeys.R);
        if (IsAttackOnlyMount(capi.World.Player?.Entity?.MountedOn?.Entity))
        {
            if (attack && !polledAttack) { RequestAbility(false); }
            if (grab && !polledGrab) { RequestAbility(true); }
        }
        // Stored on every tick, even off such a mount, so mounting while a key is down does not
        // count as a fresh press.
        polledAttack = attack;
        polledGrab = grab;
    }

    /// <summary>
    /// True only when the rider is a living player seated on this exact supported mount, in a
    /// controlling seat, and the mount is alive and not incapacitated.
    /// </summary>
    public static bool CanUseAbilities(Entity mount, EntityAgent rider)
    {
        return IsAbilityMount(mount) &&
            mount.Alive &&
            !GriffonHealthState.IsIncapacitated(mount) &&
            rider != null &&
            rider.Alive &&
            rider is EntityPlayer &&
            rider.MountedOn?.Entity?.EntityId == mount.EntityId &&
            rider.MountedOn.CanControl;
    }

    /// <summary>
    /// Rejects mounted agents, the mount, its rider, other dimensions, and anything already carried
    /// or held. Players qualify only when alive and PvP is on; other entities go by the whitelist,
    /// without an Alive check here.
    /// </summary>
    public static bool IsGrabCandidate(Entity mount, EntityAgent rider, Entity candidate, bool pvp)
    {
        if (candidate is not EntityAgent agent || agent.MountedOn != null ||
            candidate.EntityId == mount.EntityId || candidate.EntityId == rider.EntityId ||
            candidate.Pos.Dimension != mount.Pos.Dimension)
        {
            return false;
        }
        if (candidate.WatchedAttributes.GetBool("fswGriffonCarried") ||
            candidate.WatchedAttributes.GetBool("fswGriffonGrabbedPlayer")) return false;
        return candidate is EntityPlayer ? candidate.Alive && pvp : IsGrabWhitelisted(candidate);
    }

    /// <summary>
    /// Companion mounts with an owner UID defer entirely to FSWildsBehavior.CanAttack. Otherwise
    /// players need pvp mode 1 on the mount, and other entities must not be tamed.
    /// </summary>
    public static bool CanMountedAttack(Entity mount, EntityAgent rider, Entity candidate)
    {
        if (candidate is not EntityAgent || !candidate.Alive ||
            candidate.EntityId == mount.EntityId || candidate.EntityId == rider.EntityId ||
            candidate.Pos.Dimension != mount.Pos.Dimension) return false;
        string companionOwner = mount.WatchedAttributes.GetString("fswCompanionOwnerUid");
        if (!string.IsNullOrEmpty(companionOwner)) return FSWildsBehavior.CanAttack(mount, candidate, false);
        if (candidate is EntityPlayer)
            return mount.WatchedAttributes.GetInt("fswCompanionPvpMode") == 1;
        return !FswCompanionUtil.IsTamedEntity(candidate);
    }

    /// <summary>
    /// Lower is better; infinity means unreachable. Example bite: a target 3 blocks dead ahead and
    /// 1 block up scores 3 + 0 + 0.15 = 3.15. One 2 blocks away at 60° (forward 0.5) on level
    /// ground scores 2 + 0.5 × 1.25 = 2.625 and wins.
    /// </summary>
    public static double TargetScore(Entity mount, Entity candidate, bool grab)
    {
        double dx = candidate.Pos.X - mount.Pos.X, dz = candidate.Pos.Z - mount.Pos.Z;
        double vertical = Math.Abs(candidate.Pos.Y - mount.Pos.Y);
        double horizontal = Math.Sqrt(dx * dx + dz * dz);
        // A near-zero horizontal distance is excluded, which also avoids dividing by zero in the
        // forward calculation.
        if (horizontal < 0.001 || horizontal > (grab ? GrabRange : BiteRange) ||
            vertical > (grab ? GrabVerticalRange : BiteVerticalRange))
        {
            return double.PositiveInfinity;
        }

        // (sin yaw, cos yaw) is treated as the mount's facing on the XZ plane, the same vector
        // HoldGrabbedEntity uses to place the mouth.
        double forward = (dx * Math.Sin(mount.Pos.Yaw) + dz * Math.Cos(mount.Pos.Yaw)) / horizontal;
        if (forward < (grab ? GrabMinForwardDot : MinForwardDot)) return double.PositiveInfinity;
        return horizontal + (1.0 - forward) * (grab ? 1.5 : 1.25) + vertical * (grab ? 0.2 : 0.15);
    }

    private bool IsOnline(EntityPlayer player)
    {
        // Matched by player UID against the server's online list.
        return sapi.World.AllOnlinePlayers.Any(p => p.PlayerUID == player.Player?.PlayerUID);
    }

    /// <summary>Persisted grab state is transient; every fresh server/world start begins with no grabbed player movement lock.</summary>
    private void ResetPlayerGrab(IServerPlayer player)
    {
        // Runs when a player joins. The flag is cleared before TryUnmount so the Harmony prefix
        // lets the unmount proceed.
        if (player?.Entity is not EntityPlayer rider ||
            !rider.WatchedAttributes.GetBool("fswGriffonGrabbedPlayer")) {
            return;
        }
        rider.WatchedAttributes.SetBool("fswGriffonGrabbedPlayer", false);
        rider.TryUnmount();
        SendGrabbedPlayerState(rider, false);
    }

    private void ResetLoadedCarry(Entity entity)
    {
        // Clears a stale carry flag on each loaded entity, since the mount-side maps start empty.
        if (entity.WatchedAttributes.GetBool("fswGriffonCarried")) {
            entity.WatchedAttributes.SetBool("fswGriffonCarried", false);
        }
    }

    private void InstallUnmountGuard()
    {
        // Patch only when first needed; later installers just add to the count.
        lock (GuardLock) {
            if (guard == null) {
                guard = new Harmony(GuardId);
                guard.Patch(AccessTools.Method(typeof(EntityAgent), nameof(EntityAgent.TryUnmount), Type.EmptyTypes),
                    prefix: new HarmonyMethod(typeof(GriffonMountedAbilities), nameof(PreventGrabbedUnmount)));
            }
            guardUsers++;
            guardAttached = true;
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the real TryUnmount and reports failure while the
    /// player carries the grabbed flag.
    /// </summary>
    public static bool PreventGrabbedUnmount(EntityAgent __instance, ref bool __result)
    {
        if (!__instance.WatchedAttributes.GetBool("fswGriffonGrabbedPlayer")) return true;
        __result = false;
        return false;
    }

    public override void Dispose()
    {
        if (sapi != null) {
            // ToArray is needed because ReleaseGrab removes entries from the dictionary being
            // walked.
            foreach (var pair in grabbedEntityByMount.ToArray())
                ReleaseGrab(pair.Key, pair.Value);
            sapi.Event.UnregisterGameTickListener(serverTickId);
            sapi.Event.PlayerNowPlaying -= ResetPlayerGrab;
            sapi.Event.OnEntityLoaded -= ResetLoadedCarry;
        }
        if (capi != null) {
            SetLocalGrabLock(false);
            capi.Event.UnregisterGameTickListener(clientTickId);
            // Handlers become no-ops returning false so the keys stay registered but do nothing
            // after disposal.
            capi.Input.SetHotKeyHandler("fsw-griffon-attack", _ => false);
            capi.Input.SetHotKeyHandler("fsw-griffon-grab", _ => false);
        }
        lock (GuardLock) {
            // The patch is removed only when the last instance that installed it disposes.
            if (guardAttached && --guardUsers == 0) { guard.UnpatchAll(GuardId); guard = null; }
            guardAttached = false;
        }
        base.Dispose();
    }

    public override void Start(ICoreAPI api)
    {
        // Runs on both sides, so each side counts as a guard user. Message types are registered in
        // the same order on both ends of the channel.
        InstallUnmountGuard();
        api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<GriffonAttackPacket>()
            .RegisterMessageType<GriffonGrabPacket>()
            .RegisterMessageType<GriffonGrabbedPlayerPacket>();
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        clientChannel = api.Network.GetChannel(ChannelName);
        clientChannel.SetMessageHandler<GriffonGrabbedPlayerPacket>(OnGrabbedPlayerState);
        // 20 ms ticks drive key-release tracking, raw polling and the held-player movement lock.
        clientTickId = api.Event.RegisterGameTickListener(OnClientGrabLockTick, 20);
        RegisterAbilityInput();
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        serverChannel = api.Network.GetChannel(ChannelName);
        serverChannel.SetMessageHandler<GriffonAttackPacket>(OnBitePacket);
        serverChannel.SetMessageHandler<GriffonGrabPacket>(OnGrabPacket);
        serverTickId = api.Event.RegisterGameTickListener(OnServerTick, 20);
        api.Event.PlayerNowPlaying += ResetPlayerGrab;
        api.Event.OnEntityLoaded += ResetLoadedCarry;
    }

    public void RequestBite() => SendBitePacket();

    private void SendBitePacket()
    {
        long now = capi.World.ElapsedMilliseconds;
        // Example: a send at 5000 ms blocks another until 5100 ms.
        if (now - lastClientBiteSendAt < 100) return;
        lastClientBiteSendAt = now;
        clientChannel?.SendPacket(new GriffonAttackPacket { Pressed = true });
    }

    private void OnGrabbedPlayerState(GriffonGrabbedPlayerPacket packet) =>
        SetLocalGrabLock(packet != null && packet.Grabbed);

    private void SetLocalGrabLock(bool grabbed)
    {
        // Skips unchanged states so a repeated "grabbed" packet cannot overwrite the saved
        // originals with the blocking handler.
        if (capi == null || localPlayerGrabbed == grabbed) return;
        localPlayerGrabbed = grabbed;
        if (grabbed)
        {
            foreach (var pair in capi.Input.HotKeys)
            {
                var hotkey = pair.Value;
                // Blocks character controls, dev tools, and any hotkey whose code contains
                // "inventory"; every other hotkey stays usable.
                if (hotkey == null || (hotkey.KeyCombinationType != HotkeyType.CharacterControls &&
                    hotkey.KeyCombinationType != HotkeyType.DevTool &&
                    (string.IsNullOrEmpty(hotkey.Code) ||
                    hotkey.Code.IndexOf("inventory", StringComparison.OrdinalIgnoreCase) < 0))) continue;
                // Keeps the first saved original if a key is already blocked.
                if (blockedHotkeyHandlers.ContainsKey(pair.Key)) continue;
                blockedHotkeyHandlers[pair.Key] = hotkey.Handler;
                // The replacement reports the key as handled, so it is consumed without running
                // the game's action.
                hotkey.Handler = _ => true;
            }
            return;
        }
        // Restores only hotkeys that still exist, then forgets all saved handlers.
        foreach (var pair in blockedHotkeyHandlers)
            if (capi.Input.HotKeys.TryGetValue(pair.Key, out var hotkey) && hotkey != null)
                hotkey.Handler = pair.Value;
        blockedHotkeyHandlers.Clear();
    }

    private void OnClientGrabLockTick(float dt)
    {
        UpdateReleasedAbilityKeys();
        PollMountedAbilityInput();
        // Movement is stopped on every tick while held, on both control sets, and Sneak is cleared
        // too.
        if (!localPlayerGrabbed || capi?.World?.Player?.Entity is not EntityPlayer rider) return;
        rider.Controls?.StopAllMovement();
        rider.ServerControls?.StopAllMovement();
        if (rider.Controls != null) rider.Controls.Sneak = false;
        if (rider.ServerControls != null) rider.ServerControls.Sneak = false;
    }

    private void SendGrabbedPlayerState(EntityPlayer player, bool grabbed)
    {
        if (serverChannel == null || player?.Player == null) return;
        if (player.Player is IServerPlayer serverPlayer) {
            serverChannel.SendPacket(new GriffonGrabbedPlayerPacket { Grabbed = grabbed }, serverPlayer);
        }
    }

    private void OnBitePacket(IServerPlayer fromPlayer, GriffonAttackPacket packet)
    {
        // All checks are repeated on the server; client gating is not relied on.
        if (packet == null || !packet.Pressed || fromPlayer?.Entity == null) return;
        var rider = fromPlayer.Entity;
        var mount = rider.MountedOn?.Entity;
        if (!CanUseAbilities(mount, rider))
        {
            sapi.Logger.Notification("[FSW abilities] Attack rejected: sender is not the active supported mount driver.");
            return;
        }

        sapi.Logger.Notification("[FSW abilities] Server received attack for mount {0}", mount.EntityId);
        long now = sapi.World.ElapsedMilliseconds;
        // Example: accepted at 10000 ms sets readiness to 10900; a packet at 10500 is dropped
        // silently.
        if (nextBiteAtByMount.TryGetValue(mount.EntityId, out long readyAt) && now < readyAt) return;
        nextBiteAtByMount[mount.EntityId] = now + CooldownMs;

        mount.StopAnimation("attack");
        mount.StartAnimation("attack");
        long mountId = mount.EntityId;
        // Only ids are captured so the delayed callback re-resolves entities that may have
        // despawned or dismounted.
        string riderUid = fromPlayer.PlayerUID;
        sapi.World.RegisterCallback(_ => ResolveBite(mountId, riderUid), DamageDelayMs);
    }

    private void OnGrabPacket(IServerPlayer fromPlayer, GriffonGrabPacket packet)
    {
        if (packet == null || !packet.Pressed || fromPlayer?.Entity == null) return;
        var rider = fromPlayer.Entity;
        var mount = rider.MountedOn?.Entity;
        // Pressing grab toggles: with something held it releases, with no cooldown check, and
        // otherwise it attempts a new grab.
        if (!CanUseAbilities(mount, rider) || !CanGrabWithMount(mount)) return;
        mount.StopAnimation("attack");
        mount.StartAnimation("attack");
        if (grabbedEntityByMount.TryGetValue(mount.EntityId, out long heldId))
        {
            ReleaseGrab(mount.EntityId, heldId);
            return;
        }
        long now = sapi.World.ElapsedMilliseconds;
        if (nextGrabAtByMount.TryGetValue(mount.EntityId, out long ready) && now < ready) return;
        // The 350 ms grab cooldown starts even if no target is found.
        nextGrabAtByMount[mount.EntityId] = now + 350;

        var target = FindGrabTarget(mount, rider);
        if (target == null) return;
        if (target is EntityPlayer grabbedPlayer)
        {
            // The flag is set before mounting and cleared again if no free mouth seat accepts the
            // player.
            grabbedPlayer.WatchedAttributes.SetBool("fswGriffonGrabbedPlayer", true);
            if (!TryMountPlayerInMouth(mount, grabbedPlayer))
            {
                grabbedPlayer.WatchedAttributes.SetBool("fswGriffonGrabbedPlayer", false);
                return;
            }
            grabbedEntityByMount[mount.EntityId] = target.EntityId;
            driverByMount[mount.EntityId] = fromPlayer.PlayerUID;
            // Tells that player's client to lock movement and hotkeys.
            SendGrabbedPlayerState(grabbedPlayer, true);
        }
        else
        {
            grabbedEntityByMount[mount.EntityId] = target.EntityId;
            driverByMount[mount.EntityId] = fromPlayer.PlayerUID;
            EnterCreatureCarryState(target);
            HoldGrabbedEntity(mount, target);
        }
    }

    private void OnServerTick(float dt)
    {
        // Skips the scan when nothing is held.
        if (grabbedEntityByMount.Count == 0) return;
        // Releases are collected and applied after the loop so the dictionary is not changed while
        // being enumerated.
        var releases = new List<KeyValuePair<long, long>>();
        foreach (var pair in grabbedEntityByMount)
        {
            var mount = sapi.World.GetEntityById(pair.Key);
            var target = sapi.World.GetEntityById(pair.Value);
            // Release if the mount became unsupported or died, the target unloaded, a held player
            // died, or the two changed dimension.
            if (!IsAbilityMount(mount) || !mount.Alive || target == null ||
                (target is EntityPlayer && !target.Alive) ||
                mount.Pos.Dimension != target.Pos.Dimension)
            {
                releases.Add(pair);
                continue;
            }

            var driver = GetDriver(mount);
            // Release if the mount's current driver is not the player who grabbed, cannot use
            // abilities, or is offline, or if a held player went offline.
            if (driver is not EntityPlayer driverPlayer || !CanUseAbilities(mount, driver) ||
                !driverByMount.TryGetValue(mount.EntityId, out string driverUid) ||
                driverPlayer.Player?.PlayerUID != driverUid || !IsOnline(driverPlayer) ||
                (target is EntityPlayer grabbedPlayer && !IsOnline(grabbedPlayer)))
            {
                releases.Add(pair);
                continue;
            }

            // A held player who left the mouth seat is re-seated; if that fails the hold ends.
            // Creatures are re-pinned on every tick.
            if (target is EntityPlayer heldPlayer &&
                heldPlayer.MountedOn?.Entity?.EntityId != mount.EntityId &&
                !TryMountPlayerInMouth(mount, heldPlayer))
                releases.Add(pair);
            else if (target is not EntityPlayer)
                HoldGrabbedEntity(mount, target);
        }
        foreach (var release in releases) ReleaseGrab(release.Key, release.Value);
    }

    private bool TryMountPlayerInMouth(Entity mount, EntityPlayer player)
    {
        if (player == null || player.MountedOn != null) return false;
        var rideable = mount.GetBehavior<EntityBehaviorRideable>();
        if (rideable == null) return false;
        // Only the first empty, non-controllable seat attached at "FaceAP" is tried; its TryMount
        // result is returned.
        foreach (var seat in rideable.Seats)
        {
            if (seat == null || seat.Config.Controllable || seat.Config.APName != "FaceAP" ||
                seat.Passenger != null)
            {
                continue;
            }

            return player.TryMount(seat);
        }
        return false;
    }

    private void EnterCreatureCarryState(Entity target)
    {
        if (target == null || target is EntityPlayer) return;
        // The carried flag makes IsGrabCandidate skip this entity and is cleared by ReleaseGrab or
        // on load.
        target.WatchedAttributes.SetBool("fswGriffonCarried", true);
        if (target is EntityAgent agent)
        {
            agent.ServerControls?.StopAllMovement();
            agent.Controls?.StopAllMovement();
            target.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
        }
        target.Pos.Motion.Set(0, 0, 0);
    }

    private void HoldGrabbedEntity(Entity mount, Entity target)
    {
        // Stops AI tasks only for non-players, because players' grab state is handled through the
        // mouth seat and client lock.
        if (target is EntityAgent agent)
        {
            agent.ServerControls?.StopAllMovement();
            agent.Controls?.StopAllMovement();
            if (target is not EntityPlayer)
                target.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
        }
        target.Pos.Motion.Set(0, 0, 0);
        double yaw = mount.Pos.Yaw;
        double sin = Math.Sin(yaw), cos = Math.Cos(yaw);
        // Example: mount at (100, 64, 200) with yaw 0 puts the target at (100, 65.35, 201.65).
        Vec3d mouth = new Vec3d(mount.Pos.X + sin * 1.65, mount.Pos.Y + 1.35, mount.Pos.Z + cos * 1.65);
        target.Pos.X = mouth.X; target.Pos.Y = mouth.Y; target.Pos.Z = mouth.Z;
    }

    private void ReleaseGrab(long mountId, long targetId)
    {
        // Map entries are removed first, so the hold ends even if the target entity can no longer
        // be found.
        grabbedEntityByMount.Remove(mountId);
        driverByMount.Remove(mountId);
        var target = sapi.World.GetEntityById(targetId);
        if (target is EntityPlayer grabbedPlayer)
        {
            // The flag is cleared before TryUnmount so the unmount guard lets it through; the
            // player is unmounted only if still on this mount.
            grabbedPlayer.WatchedAttributes.SetBool("fswGriffonGrabbedPlayer", false);
            SendGrabbedPlayerState(grabbedPlayer, false);
            if (grabbedPlayer.MountedOn?.Entity?.EntityId == mountId)
                grabbedPlayer.TryUnmount();
        }
        else if (target != null) target.WatchedAttributes.SetBool("fswGriffonCarried", false);
        target?.Pos?.Motion.Set(0, 0, 0);
    }

    private Entity FindGrabTarget(Entity mount, EntityAgent rider)
    {
        var center = mount.Pos.XYZ;
        double yaw = mount.Pos.Yaw;
        double sin = Math.Sin(yaw), cos = Math.Cos(yaw);
        // Because PositiveInfinity is not less than MaxValue, out-of-reach candidates are never
        // chosen; ties keep the first candidate found.
        double bestScore = double.MaxValue;
        Entity best = null;
        bool pvp = sapi.Server.Config.AllowPvP;
        // The box search is padded by 0.8 blocks; TargetScore applies the exact reach and facing
        // limits.
        foreach (var candidate in sapi.World.GetEntitiesAround(center, GrabRange + 0.8f,
            GrabVerticalRange, candidate => IsGrabCandidate(mount, rider, candidate, pvp)))
            ConsiderGrabCandidate(mount, candidate, sin, cos, ref bestScore, ref best);
        return best;
    }

    private void ConsiderGrabCandidate(Entity mount, Entity candidate, double forwardX, double forwardZ,
        ref double bestScore, ref Entity best)
    {
        double score = TargetScore(mount, candidate, true);
        if (score < bestScore)
        {
            bestScore = score;
            best = candidate;
        }
    }

    /// <summary>
    /// A modest explicit whitelist of ordinary creatures that may be grabbed,
    /// plus young griffons of this mod.
    /// </summary>
    public static bool IsGrabWhitelisted(Entity entity)
    {
        // Lowercased path. The fragments are plain substring matches anywhere in the path, in any
        // domain.
        string path = entity?.Code?.Path?.ToLowerInvariant();
        if (string.IsNullOrEmpty(path)) return false;
        if (entity.Code.Domain == "lorrivel" &&
            (path.StartsWith("griffon-cub-", StringComparison.Ordinal) ||
             path.StartsWith("griffon-juvenile-", StringComparison.Ordinal)))
            return true;
        foreach (string fragment in new[] { "drifter", "chicken", "hen", "rooster", "chick", "pig", "boar", "sow", "goat", "sheep", "deer", "doe", "buck", "fawn", "rabbit", "hare", "raccoon", "fox", "cockatrice" })
            if (path.Contains(fragment)) return true;
        return false;
    }

    private void ResolveBite(long mountId, string riderUid)
    {
        var mount = sapi.World.GetEntityById(mountId);
        // Everything is re-checked after the delay: the rider may have dismounted or left during
        // the 330 ms.
        var rider = (sapi.World.PlayerByUid(riderUid) as IServerPlayer)?.Entity;
        if (!CanUseAbilities(mount, rider)) return;
        var target = FindBiteTarget(mount, rider) as EntityAgent;
        if (target == null)
        {
            sapi.Logger.Notification("[FSW abilities] Attack found no eligible target in reach.");
            return;
        }

        // The mount is the direct source and the rider the cause, so the damage is attributed to
        // the rider through the mount.
        var source = new DamageSource
        {
            Source = EnumDamageSource.Entity,
            SourceEntity = mount,
            CauseEntity = rider,
            Type = EnumDamageType.SlashingAttack,
            DamageTier = 2
        };
        // ReceiveDamage's return value is only logged; the cooldown has already been spent either
        // way.
        bool accepted = target.ReceiveDamage(source, MountedAttackDamage(mount));
        sapi.Logger.Notification("[FSW abilities] Attack target {0} ({1}), damage {2}, accepted {3}",
            target.EntityId, target.Code, MountedAttackDamage(mount), accepted);
    }

    /// <summary>
    /// Same scan and scoring as grabs but with bite reach and a wider forward cone.
    /// </summary>
    private Entity FindBiteTarget(Entity mount, EntityAgent rider)
    {
        var center = mount.Pos.XYZ;
        double yaw = mount.Pos.Yaw;
        double sin = Math.Sin(yaw), cos = Math.Cos(yaw);
        double bestScore = double.MaxValue;
        Entity best = null;

        foreach (var candidate in sapi.World.GetEntitiesAround(center, BiteRange + 0.8f,
            BiteVerticalRange, e =>
            {
                if (e is not EntityAgent agent || !e.Alive) return false;
                if (e.EntityId == mount.EntityId || e.EntityId == rider.EntityId) return false;
                if (e.Pos.Dimension != mount.Pos.Dimension) return false;
                if (!CanMountedAttack(mount, rider, e)) return false;
                // Players need both nonzero mount pvp mode and server PvP, even after
                // CanMountedAttack's companion check allowed them.
                if (e is EntityPlayer &&
                    (mount.WatchedAttributes.GetInt("fswCompanionPvpMode") == 0 ||
                     !sapi.Server.Config.AllowPvP))
                    return false;
                return true;
            }))
        {
            double score = TargetScore(mount, candidate, false);

            if (score < bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Prefix match is case-insensitive, unlike the exact path comparisons used for direwolves and
    /// attack-only mounts.
    /// </summary>
    public static bool IsTamedGriffon(Entity entity) =>
        entity?.Code?.Domain == "lorrivel" &&
        (entity.Code.Path?.StartsWith("griffon-tamed-", StringComparison.OrdinalIgnoreCase) ?? false);
}
