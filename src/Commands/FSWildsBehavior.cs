/*
 * Server-side behavior that turns a tamed creature into a player-owned companion. A player claims
 * it with an empty-hand right-click; a shift right-click opens a command dialog on the client,
 * whose choices come back as one-byte command packets. The move mode (Follow, Stay, Wander),
 * stance, PVP flag, access mode and owner are kept in watched attributes that sync to clients. A
 * hook on the task manager reads those attributes to veto AI tasks. The game tick watches the
 * follow distance and teleports the companion back when it is too far away or makes no progress.
 * Static helpers share the ownership and attack rules with other code.
 */
using System;
using System.Text;
using LorriVel.Flight.Behavior;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel.Commands
{
    public class FSWildsBehavior : EntityBehavior
    {
        /// <summary>
        /// Packet id that OnReceivedClientPacket accepts. The first byte of the payload is the
        /// command code.
        /// </summary>
        private const int CommandPacketId = 8610;
        /// <summary>
        /// Watched attribute keys. They are kept alongside the vanilla "ownedby" tree, which
        /// SyncVanillaOwner mirrors into them.
        /// </summary>
        private const string OwnerUidKey = "fswCompanionOwnerUid";
        private const string OwnerNameKey = "fswCompanionOwnerName";
        /// <summary>
        /// Move mode values: 0 Follow, 1 Stay, 2 Wander. Stance values: 0 Passive, 1 Defensive (the
        /// default), 2 Aggressive, 3 Protective.
        /// </summary>
        private const string MoveModeKey = "fswCompanionMoveMode";
        private const string StanceKey = "fswCompanionStance";
        private const string PvpModeKey = "fswCompanionPvpMode";
        /// <summary>
        /// Access mode 0 is public, so any player may use the companion. Access mode 1 is private,
        /// limited to the owner.
        /// </summary>
        public const string AccessModeKey = "fswCompanionAccessMode";

        /// <summary>
        /// Defaults, in blocks and seconds. Initialize overrides them from the behavior's JSON
        /// attributes with the same fallback values.
        /// </summary>
        private float followStartDistance = 6f;
        private float followStopDistance = 3.5f;
        private float instantRecallDistance = 80f;
        private float stuckRecallDistance = 14f;
        private float stuckRecallSeconds = 12f;
        /// <summary>
        /// Game time in ms at which the current defensive target window ends. It is also written to
        /// the "fswCompanionCombatTargetUntil" attribute.
        /// </summary>
        private long defensiveUntilMs;
        /// <summary>
        /// Progress tracking for CheckStuckRecall. MaxValue means no baseline has been taken yet,
        /// and 0 timestamps mean not started.
        /// </summary>
        private double lastProgressDistance = double.MaxValue;
        private long noProgressSinceMs;
        private long nextProgressCheckMs;
        /// <summary>
        /// Stops spawn and load from both subscribing the task veto.
        /// </summary>
        private bool blockerInstalled;
        /// <summary>
        /// Game time in ms of the next periodic map update, throttled to one every 2000 ms.
        /// </summary>
        private long nextMapUpdate;

        public FSWildsBehavior(Entity entity) : base(entity) { }

        public override string PropertyName() => "fswildsbehavior";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            followStartDistance = attributes["followStartDistance"].AsFloat(6f);
            followStopDistance = attributes["followStopDistance"].AsFloat(3.5f);
            instantRecallDistance = attributes["instantRecallDistance"].AsFloat(80f);
            stuckRecallDistance = attributes["stuckRecallDistance"].AsFloat(14f);
            stuckRecallSeconds = attributes["stuckRecallSeconds"].AsFloat(12f);
        }

        public override void OnEntitySpawn()
        {
            base.OnEntitySpawn();
            SyncVanillaOwner();
            SetupTaskBlocker();
            SyncCompanionNameTag();
        }

        public override void OnEntityLoaded()
        {
            base.OnEntityLoaded();
            SyncVanillaOwner();
            SetupTaskBlocker();
            SyncCompanionNameTag();
        }

        /// <summary>
        /// Sets the nametag on the server only. A custom name from the rename command always wins.
        /// Otherwise the translated variant name is applied only when the tag is empty or still
        /// holds a default growth-stage label, so other names stay. Example: domain lorrivel, path
        /// griffon-cub-tamed and gender female give the lookup key
        /// "lorrivel:item-creature-griffon-cub-tamed-female".
        /// </summary>
        private void SyncCompanionNameTag()
        {
            if (entity.World.Side != EnumAppSide.Server) return;
            EntityBehaviorNameTag nameTag = entity.GetBehavior<EntityBehaviorNameTag>();
            if (nameTag == null) return;
            string companionName = entity.WatchedAttributes.GetString("fswCompanionName");
            string variantName = entity.Code.Domain + ":item-creature-" + entity.Code.Path;
            string nametagName = entity.WatchedAttributes.GetTreeAttribute("nametag")?.GetString("name");
            bool defaultGrowthName =
                entity.Code.Domain == "lorrivel" &&
                (nametagName == "Tamed Griffon Cub" || nametagName == "Tamed Juvenile Griffon" || nametagName == "Tamed Adolescent Griffon");
            if (entity.Code.Path == "griffon-cub-tamed")
            {
                string gender = entity.WatchedAttributes.GetString("fswGriffonGender");
                if (gender == "male" || gender == "female") variantName += "-" + gender;
            }
            if (!string.IsNullOrWhiteSpace(companionName)) nameTag.SetName(companionName);
            else if (defaultGrowthName || string.IsNullOrWhiteSpace(nametagName) ||
                     (entity.Code.Domain == "lorrivel" &&
                      ((entity.Code.Path.StartsWith("griffon-juvenile-tamed-") && nametagName == "Griffon Juvenile") ||
                       (entity.Code.Path.StartsWith("griffon-adolescent-tamed-") && nametagName == "Griffon Adolescent"))))
                nameTag.SetName(Lang.GetMatching(variantName));
        }

        private void SetupTaskBlocker()
        {
            // Spawn and load both call this, so the flag keeps the handler from being added twice.
            if (blockerInstalled || entity.World.Side != EnumAppSide.Server) return;
            EntityBehaviorTaskAI taskAI = entity.GetBehavior<EntityBehaviorTaskAI>();
            if (taskAI == null) return;
            taskAI.TaskManager.OnShouldExecuteTask += ShouldAllowTask;
            blockerInstalled = true;
        }

        /// <summary>
        /// Veto hook for the task manager: returning false keeps a task from starting. Tasks are
        /// grouped by substrings of their lowercased type names. While the companion is
        /// incapacitated, carried or ridden, every non-null task is refused. An unowned creature
        /// keeps all its tasks.
        /// </summary>
        private bool ShouldAllowTask(IAiTask task)
        {
            if (GriffonHealthState.IsIncapacitated(entity)) return false;
            if (entity.WatchedAttributes.GetBool("fswGriffonCarried", false)) return false;
            if (task == null) return true;
            if (IsMounted(entity)) return false;
            string ownerUid = entity.WatchedAttributes.GetString(OwnerUidKey);
            if (string.IsNullOrEmpty(ownerUid)) return true;
            // The custom follow task runs only in Follow mode (0).
            if (task is AiTaskFswFollowOwner)
                return entity.WatchedAttributes.GetInt(MoveModeKey, 0) == 0;
            var typeName = task.GetType().Name.ToLowerInvariant();
            // Vanilla come-to-owner tasks are always refused once the companion has an owner.
            if (typeName.Contains("cometoowner")) return false;
            int mode = entity.WatchedAttributes.GetInt(MoveModeKey, 0);
            int stance = entity.WatchedAttributes.GetInt(StanceKey, 1);
            bool attackTask = typeName.Contains("seekentity") || typeName.Contains("meleeattack") ||
                              typeName.Contains("petseek") || typeName.Contains("petmelee") || typeName.Contains("companionassist");
            bool roamingTask = typeName.Contains("wander") || typeName.Contains("seekfood");
            bool restingTask = typeName.Contains("idle") || typeName.Contains("lookaround");
            bool escapeTask = typeName.Contains("getoutofwater") || typeName.Contains("flee") || typeName.Contains("swim");
            // Only the companion's own assist task may attack. Passive blocks it. Defensive and
            // Protective allow it only before the stored target window ends, and a missing window
            // reads as 0, which counts as expired. Aggressive lets it run.
            if (attackTask)
            {
                if (task is not AiTaskFswCompanionAssist) return false;
                if (stance == 0) return false;
                if ((stance == 1 || stance == 3) &&
                    entity.World.ElapsedMilliseconds > entity.WatchedAttributes.GetLong("fswCompanionCombatTargetUntil"))
                    return false;
            }
            // Stay mode keeps only resting, escape and permitted attack tasks, so wandering and
            // food seeking stop.
            if (mode == 1) return restingTask || escapeTask || attackTask;
            if (mode == 0)
            {
                Entity owner = GetOwnerEntity();
                // In Follow mode, roaming, resting and attack tasks yield once the owner is
                // farther than followStartDistance. With the default 6, an owner 10 blocks away
                // blocks a wander task. An owner in another dimension gives MaxValue, so those
                // tasks are blocked then too.
                if (owner != null && HorizontalDistanceTo(owner) > followStartDistance && (roamingTask || restingTask || attackTask))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only empty-hand interactions by a living player count here. Interactions with an item in
        /// hand fall through to default handling.
        /// </summary>
        public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
        {
            if (mode != EnumInteractMode.Interact || !entity.Alive || byEntity is not EntityPlayer playerEntity || playerEntity.Player == null)
                return;
            if (itemslot != null && !itemslot.Empty) return;
            SyncVanillaOwner();
            string playerUid = playerEntity.Player.PlayerUID;
            string ownerUid = entity.WatchedAttributes.GetString(OwnerUidKey);

            // Shift-click is consumed on both sides so the default action never runs. Only the
            // client opens the dialog or shows an error, and the server just returns.
            if (byEntity.Controls.ShiftKey)
            {
                handled = EnumHandling.StopAndSkipDefault;
                if (entity.World.Side == EnumAppSide.Client)
                {
                    if (string.IsNullOrEmpty(ownerUid))
                        (entity.Api as Vintagestory.API.Client.ICoreClientAPI)?.TriggerIngameError(this, "fswildsbehavior-unclaimed", "Claim this companion first with an empty-hand right-click.");
                    else if (CanUseCompanion(entity, playerUid))
                    {
                        OpenCommandDialog();
                    }
                    else
                        (entity.Api as Vintagestory.API.Client.ICoreClientAPI)?.TriggerIngameError(this, "fswildsbehavior-notowner", "This FS Wilds companion belongs to another player.");
                }
                return;
            }
            // An already owned companion is not reclaimed, and the click is left unhandled so
            // default interactions still apply. For an unowned one the click is consumed on both
            // sides, but only the server claims it.
            if (!string.IsNullOrEmpty(ownerUid)) return;
            handled = EnumHandling.StopAndSkipDefault;
            if (entity.World.Side != EnumAppSide.Server) return;
            Claim(playerEntity);
            Notify(playerEntity, "This tame is now your FS Wilds companion. Shift + right-click it to choose commands.");
        }

        private void OpenCommandDialog()
        {
            // The dialog is seeded with the current mode, stance and PVP values, defaulting to
            // Follow, Defensive and PVE.
            Vintagestory.API.Client.ICoreClientAPI capi = entity.Api as Vintagestory.API.Client.ICoreClientAPI;
            if (capi == null) return;
            new FSWildsCommands(capi, entity,
                entity.WatchedAttributes.GetInt(MoveModeKey, 0),
                entity.WatchedAttributes.GetInt(StanceKey, 1),
                entity.WatchedAttributes.GetInt(PvpModeKey, 0)).TryOpen();
        }

        public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
        {
            base.OnReceivedClientPacket(player, packetid, data, ref handled);
            // Packets with this id are marked handled before the permission check, so a rejected
            // command is still consumed and not passed on.
            if (packetid != CommandPacketId || player == null || data == null || data.Length == 0) return;
            handled = EnumHandling.StopAndSkipDefault;
            SyncVanillaOwner();
            // Owner-only commands (rename, release, access) are filtered by
            // CanIssueCompanionCommand. The other commands need only use access.
            if (!entity.Alive || IsMounted(entity) || GriffonHealthState.IsIncapacitated(entity) || !CanIssueCompanionCommand(entity, player.PlayerUID, data[0])) return;

            int command = data[0];
            if (command == 50 || command == 51)
            {
                // Command 50 sets mode 0 (Public) and command 51 sets mode 1 (Private).
                if (TrySetAccessMode(player.PlayerUID, command - 50))
                    player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion access: " + (command == 50 ? "Public" : "Private") + ".", EnumChatType.Notification);
                return;
            }
            if (command == 41)
            {
                if (TryReleaseOwnership(player.PlayerUID))
                    player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion ownership released. This tame can be claimed again.", EnumChatType.Notification);
                return;
            }
            if (command == 40)
            {
                // The bytes after the command byte are a UTF-8 name. It is trimmed, falls back to
                // the entity's current name when empty, and is cut to 32 UTF-16 characters.
                string name = data.Length > 1 ? Encoding.UTF8.GetString(data, 1, data.Length - 1).Trim() : "";
                if (name.Length == 0) name = entity.GetName();
                if (name.Length > 32) name = name.Substring(0, 32);
                entity.WatchedAttributes.SetString("fswCompanionName", name);
                entity.WatchedAttributes.MarkPathDirty("fswCompanionName");
                entity.GetBehavior<EntityBehaviorNameTag>()?.SetName(name);
                player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion renamed to " + name + ".", EnumChatType.Notification);
                return;
            }
            // Command codes: 0–2 set the move mode, 10–13 set the stance (code minus 10), 30/31
            // set PVE/PVP, and 20 recalls.
            if (command >= 0 && command <= 2)
            {
                SetMoveMode(command);
                player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion command: " + MoveModeName(command) + ".", EnumChatType.Notification);
                return;
            }
            if (command >= 10 && command <= 13)
            {
                int stance = command - 10;
                SetStance(stance);
                player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion stance: " + StanceName(stance) + ".", EnumChatType.Notification);
                return;
            }
            if (command == 30 || command == 31)
            {
                int pvp = command == 31 ? 1 : 0;
                entity.WatchedAttributes.SetInt(PvpModeKey, pvp);
                entity.WatchedAttributes.MarkPathDirty(PvpModeKey);
                // Turning PVP off drops a current combat target only when it is a player, and
                // stops tasks so the attack ends.
                if (pvp == 0 && entity.World.GetEntityById(entity.WatchedAttributes.GetLong("fswCompanionCombatTargetId")) is EntityPlayer)
                {
                    entity.WatchedAttributes.SetLong("fswCompanionCombatTargetId", 0);
                    entity.WatchedAttributes.SetLong("fswCompanionCombatTargetUntil", 0);
                    entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
                }
                player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion combat mode: " + (pvp == 1 ? "PVP" : "PVE") + ".", EnumChatType.Notification);
                return;
            }
            if (command == 20)
            {
                // Recall brings the companion to the sender's own entity, which under public
                // access can be a player other than the owner.
                Entity owner = player.Entity;
                if (owner != null && owner.Alive)
                {
                    RecallToOwner(owner);
                    player.SendMessage(GlobalConstants.GeneralChatGroup, "Companion recalled.", EnumChatType.Notification);
                }
            }
        }

        /// <summary>
        /// Stopping tasks makes the task manager start again through ShouldAllowTask under the new
        /// mode. Movement controls and stuck tracking are also cleared so a stale follow does not
        /// carry over.
        /// </summary>
        private void SetMoveMode(int moveMode)
        {
            entity.WatchedAttributes.SetInt(MoveModeKey, moveMode);
            entity.WatchedAttributes.MarkPathDirty(MoveModeKey);
            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
            StopFollowDriving();
            ResetProgressTracking();
        }

        /// <summary>
        /// The combat target and its window are cleared first, so a target picked under the old
        /// stance cannot be kept under the new one.
        /// </summary>
        private void SetStance(int stance)
        {
            entity.WatchedAttributes.SetLong("fswCompanionCombatTargetId", 0);
            entity.WatchedAttributes.SetLong("fswCompanionCombatTargetUntil", 0);
            entity.WatchedAttributes.MarkPathDirty("fswCompanionCombatTargetId");
            entity.WatchedAttributes.MarkPathDirty("fswCompanionCombatTargetUntil");
            entity.WatchedAttributes.SetInt(StanceKey, stance);
            entity.WatchedAttributes.MarkPathDirty(StanceKey);
            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
        }

        /// <summary>
        /// Starts a 20-second combat window against the target and stops current tasks so the
        /// assist task can take it. Defensive accepts any valid attacker. Protective accepts one
        /// only when ownerAttacked is true. PVP must be on for player targets, and the owner is
        /// never chosen.
        /// </summary>
        public void SetDefensiveCombatTarget(Entity target, bool ownerAttacked = false)
        {
            if (target == null || !target.Alive || !CanAttack(entity, target, true)) return;
            int stance = entity.WatchedAttributes.GetInt(StanceKey, 1);
            if (stance != 1 && !(stance == 3 && ownerAttacked)) return;
            if (target is EntityPlayer && entity.WatchedAttributes.GetInt(PvpModeKey, 0) == 0) return;
            string ownerUid = entity.WatchedAttributes.GetString(OwnerUidKey);
            Entity owner = string.IsNullOrEmpty(ownerUid) ? null : entity.World.PlayerByUid(ownerUid)?.Entity;
            if (owner != null && target.EntityId == owner.EntityId) return;
            defensiveUntilMs = entity.World.ElapsedMilliseconds + 20000;
            entity.WatchedAttributes.SetLong("fswCompanionCombatTargetId", target.EntityId);
            entity.WatchedAttributes.SetLong("fswCompanionCombatTargetUntil", defensiveUntilMs);
            entity.WatchedAttributes.MarkPathDirty("fswCompanionCombatTargetId");
            entity.WatchedAttributes.MarkPathDirty("fswCompanionCombatTargetUntil");
            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
        }

        /// <summary>
        /// Writes the owner to both the custom keys and the vanilla "ownedby" tree, so
        /// SyncVanillaOwner sees them as equal. It then resets the companion to Follow, Defensive
        /// and PVE and publishes a map update.
        /// </summary>
        private void Claim(EntityPlayer playerEntity)
        {
            entity.WatchedAttributes.SetString(OwnerUidKey, playerEntity.Player.PlayerUID);
            ITreeAttribute owned = entity.WatchedAttributes.GetTreeAttribute("ownedby") ?? new TreeAttribute();
            owned.SetString("uid", playerEntity.Player.PlayerUID);
            owned.SetString("name", playerEntity.Player.PlayerName);
            entity.WatchedAttributes.SetAttribute("ownedby", owned);
            entity.WatchedAttributes.MarkPathDirty("ownedby");
            entity.WatchedAttributes.SetString(OwnerNameKey, playerEntity.Player.PlayerName);
            entity.WatchedAttributes.SetInt(MoveModeKey, 0);
            entity.WatchedAttributes.SetInt(StanceKey, 1);
            entity.WatchedAttributes.SetInt(PvpModeKey, 0);
            entity.WatchedAttributes.MarkPathDirty(OwnerUidKey);
            entity.WatchedAttributes.MarkPathDirty(OwnerNameKey);
            entity.WatchedAttributes.MarkPathDirty(MoveModeKey);
            entity.WatchedAttributes.MarkPathDirty(StanceKey);
            entity.WatchedAttributes.MarkPathDirty(PvpModeKey);
            FswCompanionMapSystem.SendUpdate(entity);
            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
        }

        private void Notify(EntityPlayer playerEntity, string message)
        {
            (playerEntity.Player as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup, message, EnumChatType.Notification);
        }

        /// <summary>
        /// The unclaimed state is decided by the stored owner name, not the UID.
        /// </summary>
        public override void GetInfoText(StringBuilder infotext)
        {
            base.GetInfoText(infotext);
            string owner = entity.WatchedAttributes.GetString(OwnerNameKey);
            if (string.IsNullOrEmpty(owner))
            {
                infotext.AppendLine("FS Wilds companion: Unclaimed");
                infotext.AppendLine("Empty-hand right-click once to claim");
                return;
            }
            EntityBehaviorHealth healthState = entity.GetBehavior<EntityBehaviorHealth>();
            if (healthState != null)
                infotext.AppendLine($"Health: {healthState.Health:0.#} / {healthState.MaxHealth:0.#}");
            infotext.AppendLine("Companion of " + owner);
            infotext.AppendLine("Command: " + MoveModeName(entity.WatchedAttributes.GetInt(MoveModeKey, 0)));
            infotext.AppendLine("Stance: " + StanceName(entity.WatchedAttributes.GetInt(StanceKey, 1)));
            infotext.AppendLine("Combat mode: " + (entity.WatchedAttributes.GetInt(PvpModeKey, 0) == 1 ? "PVP" : "PVE"));
            infotext.AppendLine("Shift + right-click: open command menu");
        }

        /// <summary>
        /// Damage from a living cause sets a defensive target only under Defensive stance. The
        /// cause entity is preferred over the direct source, so the shooter of a projectile is
        /// chosen over the projectile.
        /// </summary>
        public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
        {
            base.OnEntityReceiveDamage(damageSource, ref damage);
            if (entity.World.Side != EnumAppSide.Server || damage <= 0f || damageSource == null) return;
            Entity source = damageSource.GetCauseEntity() ?? damageSource.SourceEntity;
            if (source == null) return;
            int stance = entity.WatchedAttributes.GetInt(StanceKey, 1);
            if (stance == 1)
                SetDefensiveCombatTarget(source);
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);
            // Death is not reported to the map system while the "fswCompanionGrowing" flag is set
            // on the entity's non-synced attributes.
            if (entity.World.Side == EnumAppSide.Server && !entity.Attributes.GetBool("fswCompanionGrowing", false))
                FswCompanionMapSystem.HandleCompanionDeath(entity);
        }

        /// <summary>
        /// Runs on the server for living companions. The map update and owner sync happen even
        /// while the companion is incapacitated, carried or ridden. Follow handling runs only in
        /// Follow mode with a living owner in the same dimension.
        /// </summary>
        public override void OnGameTick(float dt)
        {
            base.OnGameTick(dt);
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
            SyncVanillaOwner();
            if (entity.World.ElapsedMilliseconds >= nextMapUpdate)
            {
                nextMapUpdate = entity.World.ElapsedMilliseconds + 2000;
                FswCompanionMapSystem.SendUpdate(entity);
            }
            if (GriffonHealthState.IsIncapacitated(entity)) return;
            if (entity.WatchedAttributes.GetBool("fswGriffonCarried", false)) return;
            if (IsMounted(entity)) return;
            if (entity.WatchedAttributes.GetInt(MoveModeKey, 0) == 1)
                entity.GetBehavior<BehaviorFlight>()?.HoldGroundForNesting();
            if (entity.WatchedAttributes.GetInt(MoveModeKey, 0) != 0)
            {
                ResetProgressTracking();
                return;
            }
            Entity owner = GetOwnerEntity();
            if (owner == null || !owner.Alive || owner.Pos.Dimension != entity.Pos.Dimension)
            {
                ResetProgressTracking();
                return;
            }
            double distance = HorizontalDistanceTo(owner);
            // Beyond instantRecallDistance (default 80) the companion is teleported at once.
            if (distance >= instantRecallDistance)
            {
                RecallToOwner(owner);
                return;
            }
            // Between followStopDistance and followStartDistance (3.5 to 6 by default) nothing
            // changes, so tracking is neither reset nor advanced in that band.
            if (distance <= followStopDistance)
                ResetProgressTracking();
            else if (distance >= followStartDistance)
                CheckStuckRecall(owner, distance);
        }

        private Entity GetOwnerEntity()
        {
            string uid = entity.WatchedAttributes.GetString(OwnerUidKey);
            if (string.IsNullOrEmpty(uid)) return null;
            return entity.World.PlayerByUid(uid)?.Entity;
        }

        /// <summary>
        /// Distance ignores height. Another dimension or a null entity gives MaxValue, which counts
        /// as farther than every threshold.
        /// </summary>
        private double HorizontalDistanceTo(Entity other)
        {
            if (other == null || other.Pos.Dimension != entity.Pos.Dimension) return double.MaxValue;
            double dx = other.Pos.X - entity.Pos.X;
            double dz = other.Pos.Z - entity.Pos.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        private void StopFollowDriving()
        {
            EntityAgent agent = entity as EntityAgent;
            agent?.ServerControls.StopAllMovement();
            if (agent != null) agent.ServerControls.MovespeedMultiplier = 1f;
        }

        /// <summary>
        /// Samples the distance every 2000 ms once it is at least stuckRecallDistance. A sample
        /// counts as progress only if it is more than 1 block closer than the last baseline.
        /// Example with defaults: 20 blocks at t=0 sets the baseline. Samples of 19.5 give no
        /// progress. If no sample drops below 19 by t=12000, the companion is recalled. A sample of
        /// 18.5 resets the baseline and the timer.
        /// </summary>
        private void CheckStuckRecall(Entity owner, double distance)
        {
            if (distance < stuckRecallDistance)
            {
                ResetProgressTracking();
                return;
            }
            long now = entity.World.ElapsedMilliseconds;
            if (now < nextProgressCheckMs) return;
            nextProgressCheckMs = now + 2000;
            if (lastProgressDistance == double.MaxValue || distance < lastProgressDistance - 1.0)
            {
                lastProgressDistance = distance;
                noProgressSinceMs = now;
                return;
            }
            // This covers a baseline taken when game time was 0, which would otherwise look unset.
            if (noProgressSinceMs == 0) noProgressSinceMs = now;
            if (now - noProgressSinceMs >= (long)(stuckRecallSeconds * 1000f))
                RecallToOwner(owner);
        }

        private void ResetProgressTracking()
        {
            lastProgressDistance = double.MaxValue;
            noProgressSinceMs = 0;
            nextProgressCheckMs = 0;
        }

        /// <summary>
        /// The target spot is 2.2 blocks along the owner's yaw, plus 0.6 on X and Z and 0.1 up. For
        /// yaw 0 that is (X+0.6, Y+0.1, Z+2.8). The teleport is skipped if the companion is in
        /// another dimension or being ridden. Flight is turned off before the move.
        /// </summary>
        private void RecallToOwner(Entity owner)
        {
            StopFollowDriving();
            entity.GetBehavior<EntityBehaviorTaskAI>()?.TaskManager?.StopTasks();
            float yaw = owner.Pos.Yaw;
            double dx = Math.Sin(yaw) * 2.2;
            double dz = Math.Cos(yaw) * 2.2;
            Vec3d safe = new Vec3d(owner.Pos.X + dx + 0.6, owner.Pos.Y + 0.1, owner.Pos.Z + dz + 0.6);
            if (owner.Pos.Dimension != entity.Pos.Dimension || IsMounted(entity)) return;
            entity.GetBehavior<BehaviorFlight>()?.SetFlying(false);
            entity.TeleportTo(safe);
            entity.Pos.Yaw = owner.Pos.Yaw;
            ResetProgressTracking();
        }

        private static string MoveModeName(int mode) => mode == 1 ? "Stay" : mode == 2 ? "Wander" : "Follow";
        private static string StanceName(int stance) => stance == 0 ? "Passive" : stance == 2 ? "Aggressive" : stance == 3 ? "Protective" : "Defensive";

        /// <summary>
        /// An empty UID never matches, even against an unowned companion.
        /// </summary>
        public static bool IsOwner(Entity e, string uid) => !string.IsNullOrEmpty(uid) && e.WatchedAttributes.GetString(OwnerUidKey) == uid;
        public static bool IsMounted(Entity e)
        {
            IMountable mountable = e.GetInterface<IMountable>();
            return mountable != null && MountableUtil.IsBeingControlled(mountable);
        }
        /// <summary>
        /// Requires a non-empty player UID and an owner. Then either the player is the owner or
        /// access is public.
        /// </summary>
        public static bool CanUseCompanion(Entity e, string uid)
        {
            string owner = e.WatchedAttributes.GetString(OwnerUidKey);
            return !string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(owner) &&
                   (owner == uid || e.WatchedAttributes.GetInt(AccessModeKey, 0) == 0);
        }
        /// <summary>
        /// Unowned mounts can be ridden by anyone. Riders that are not players give a null UID and
        /// are refused on owned mounts.
        /// </summary>
        public static bool CanRideCompanion(Entity mount, EntityAgent rider)
        {
            if (string.IsNullOrEmpty(mount.WatchedAttributes.GetString(OwnerUidKey))) return true;
            return CanUseCompanion(mount, (rider as EntityPlayer)?.Player?.PlayerUID);
        }
        public static bool CanIssueCompanionCommand(Entity e, string uid, int command)
        {
            // Rename (40), release (41) and access changes (50/51) need the owner even when access
            // is public.
            bool ownerOnly = command == 40 || command == 41 || command == 50 || command == 51;
            return CanUseCompanion(e, uid) && (!ownerOnly || IsOwner(e, uid));
        }
        public bool TrySetAccessMode(string uid, int mode)
        {
            if (entity.World.Side != EnumAppSide.Server || !IsOwner(entity, uid) || mode < 0 || mode > 1) return false;
            entity.WatchedAttributes.SetInt(AccessModeKey, mode);
            entity.WatchedAttributes.MarkPathDirty(AccessModeKey);
            return true;
        }
        /// <summary>
        /// The map update flagged true is sent before the owner keys are removed. The companion is
        /// then left Passive, Wandering, PVE and public, so it can be claimed again.
        /// </summary>
        public bool TryReleaseOwnership(string ownerUid)
        {
            if (entity.World.Side != EnumAppSide.Server || !entity.Alive || IsMounted(entity) || GriffonHealthState.IsIncapacitated(entity) || !IsOwner(entity, ownerUid)) return false;
            FswCompanionMapSystem.SendUpdate(entity, true);
            string[] owned = { "ownedby", OwnerUidKey, OwnerNameKey };
            foreach (string key in owned)
            {
                entity.WatchedAttributes.RemoveAttribute(key);
                entity.WatchedAttributes.MarkPathDirty(key);
            }
            SetStance(0);
            SetMoveMode(2);
            entity.WatchedAttributes.SetInt(PvpModeKey, 0);
            entity.WatchedAttributes.MarkPathDirty(PvpModeKey);
            entity.WatchedAttributes.SetInt(AccessModeKey, 0);
            entity.WatchedAttributes.MarkPathDirty(AccessModeKey);
            return true;
        }

        /// <summary>
        /// Mirrors the vanilla "ownedby" UID into the custom keys whenever they differ, so
        /// ownership set through that tree takes effect. A missing tree leaves the custom owner as
        /// it is. A map update flagged true is sent before the change and a plain one after it.
        /// </summary>
        private void SyncVanillaOwner()
        {
            if (entity.World.Side != EnumAppSide.Server) return;
            ITreeAttribute owned = entity.WatchedAttributes.GetTreeAttribute("ownedby");
            string uid = owned?.GetString("uid");
            if (string.IsNullOrEmpty(uid) || uid == entity.WatchedAttributes.GetString(OwnerUidKey)) return;
            FswCompanionMapSystem.SendUpdate(entity, true);
            entity.WatchedAttributes.SetString(OwnerUidKey, uid);
            entity.WatchedAttributes.SetString(OwnerNameKey, owned.GetString("name") ?? "Unknown");
            entity.WatchedAttributes.MarkPathDirty(OwnerUidKey);
            entity.WatchedAttributes.MarkPathDirty(OwnerNameKey);
            FswCompanionMapSystem.SendUpdate(entity);
        }

        /// <summary>
        /// Shared attack rule. Self, dead targets, targets in other dimensions and attacks by
        /// unowned companions are refused. Players are valid only when they are not the owner and
        /// PVP is on. Creatures owned by the same UID, taken from the custom key or else from
        /// "ownedby", are never valid. Other tamed creatures need either the defensive flag or a
        /// matching combat target whose window has not ended. Untamed creatures are always valid.
        /// </summary>
        public static bool CanAttack(Entity attacker, Entity target, bool defensiveTarget = false)
        {
            if (target == null || !target.Alive || target.EntityId == attacker.EntityId || target.Pos.Dimension != attacker.Pos.Dimension)
                return false;
            string ownerUid = attacker.WatchedAttributes.GetString(OwnerUidKey);
            if (string.IsNullOrEmpty(ownerUid)) return false;
            if (target is EntityPlayer player)
                return player.Player?.PlayerUID != ownerUid && attacker.WatchedAttributes.GetInt(PvpModeKey, 0) == 1;
            string targetOwner = target.WatchedAttributes.GetString(OwnerUidKey) ?? target.WatchedAttributes.GetTreeAttribute("ownedby")?.GetString("uid");
            if (targetOwner == ownerUid) return false;
            return !FswCompanionUtil.IsTamedEntity(target) || defensiveTarget ||
                   (attacker.WatchedAttributes.GetLong("fswCompanionCombatTargetId") == target.EntityId &&
                    attacker.World.ElapsedMilliseconds <= attacker.WatchedAttributes.GetLong("fswCompanionCombatTargetUntil"));
        }

        /// <summary>
        /// Copies the companion's ownership, modes and custom name from one entity to another, for
        /// example when a creature is replaced. Only keys present on the source are cloned over.
        /// Nothing is copied unless the source has this behavior.
        /// </summary>
        public static void CopyState(Entity from, Entity to)
        {
            if (from.GetBehavior<FSWildsBehavior>() == null) return;
            string[] attributes =
            {
                "ownedby", OwnerUidKey, OwnerNameKey, MoveModeKey, StanceKey, PvpModeKey, AccessModeKey, "fswCompanionName"
            };
            foreach (string key in attributes)
            {
                IAttribute value = from.WatchedAttributes.GetAttribute(key);
                if (value == null) continue;
                to.WatchedAttributes.SetAttribute(key, value.Clone());
                to.WatchedAttributes.MarkPathDirty(key);
            }
        }
    }
}
