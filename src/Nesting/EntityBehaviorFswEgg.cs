/*
 * Drives an egg entity through a list of stage entities and then a chick, replacing itself with a
 * new entity at each step. About once a second on the server it measures incubated hours. These
 * are either the hours since a shared start time or, when heat is required, a warm-hours counter
 * kept in watched attributes. Interacting turns the egg back into an item that carries its
 * progress and chick data, and damage swaps it for the broken entity. The transforming flag stops
 * further ticks, interactions and damage once a replacement or pickup has begun.
 */
using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

/// <summary>Time-based incubation and egg breakage without the vanilla egg behavior's hunger lifecycle.</summary>
public class EntityBehaviorFswEgg : EntityBehavior
{
  public const string ChickKey = "fswEggChick";
  public const string StartKey = "fswEggStartHours";
  public const string ProgressKey = "fswEggIncubatedHours";
  public const string HeatKey = "fswEggHasHeat";
  /// <summary>
  /// wasWarm holds the previous check's heat result, so EggHeat.Advance counts only intervals that
  /// were warm at both ends.
  /// </summary>
  private bool requiresHeat, wasWarm;
  private int heatRadius;
  /// <summary>
  /// Set to the current time on load, so hours that pass while the entity is unloaded never add
  /// warm progress.
  /// </summary>
  private double lastUpdateHours;
  private string eggItem, brokenEntity, hatchingSound;
  private string[] stages, chicks;
  private double incubationHours;
  private int stageIndex;
  private float checkTimer;
  private bool transforming;

  public EntityBehaviorFswEgg(Entity entity) : base(entity) { }
  public override string PropertyName() => "fswegg";

  public override void Initialize(EntityProperties properties, JsonObject attributes)
  {
    base.Initialize(properties, attributes);
    requiresHeat = attributes["requiresHeat"].AsBool();
    heatRadius = Math.Clamp(attributes["heatRadius"].AsInt(3), 1, 8);
    eggItem = attributes["eggItem"].AsString();
    brokenEntity = attributes["brokenEntity"].AsString();
    hatchingSound = attributes["hatchingSound"].AsString();
    stages = attributes["stageEntities"].AsArray<string>([], "game");
    chicks = attributes["chickCodes"].AsArray<string>([], "game");
    // IndexOf gives -1 when this entity's code is not a stage, and Max turns that into stage 0.
    stageIndex = Math.Max(0, Array.IndexOf(stages, entity.Code.ToString()));
    // incubationDays defaults to 12, which gives 288 hours, and the floor keeps this divisor above
    // zero.
    incubationHours = Math.Max(0.024, attributes["incubationDays"].AsDouble(12) * 24);
    if (entity.World.Side == EnumAppSide.Server && !entity.WatchedAttributes.HasAttribute(StartKey))
    {
      // Back-dates the start so a later-stage egg gets its share of elapsed time: with 288 hours,
      // 4 stages and index 2, the start is now minus 144 hours.
      entity.WatchedAttributes.SetDouble(StartKey, entity.World.Calendar.TotalHours - incubationHours * stageIndex / Math.Max(1, stages.Length));
      entity.WatchedAttributes.MarkPathDirty(StartKey);
    }
    if (requiresHeat && entity.World.Side == EnumAppSide.Server)
    {
      lastUpdateHours = entity.World.Calendar.TotalHours;
      if (!entity.WatchedAttributes.HasAttribute(ProgressKey))
        entity.WatchedAttributes.SetDouble(ProgressKey, Math.Max(0, lastUpdateHours - entity.WatchedAttributes.GetDouble(StartKey)));
      wasWarm = EggHeat.HasNearbyHeat(entity.World, entity.Pos.AsBlockPos, heatRadius);
      entity.WatchedAttributes.SetBool(HeatKey, wasWarm);
    }
  }

  public override void OnEntitySpawn()
  {
    if (stageIndex > 0) PlayHatchingSound();
  }

  private void PlayHatchingSound()
  {
    if (entity.World.Side == EnumAppSide.Server && !string.IsNullOrEmpty(hatchingSound))
      entity.World.PlaySoundAt(new AssetLocation(hatchingSound), entity.Pos.X, entity.Pos.Y, entity.Pos.Z, null, true, 12, 0.4f);
  }

  public override void OnGameTick(float dt)
  {
    if (transforming || !entity.Alive || entity.World.Side != EnumAppSide.Server) return;
    checkTimer += dt;
    // Work runs at most once per second of accumulated tick time.
    if (checkTimer < 1) return;
    checkTimer = 0;
    if (requiresHeat) UpdateWarmProgress();
    // A cold egg neither hatches nor changes stage, but the progress it already stored is kept.
    if (requiresHeat && !entity.WatchedAttributes.GetBool(HeatKey)) return;
    double elapsed = IncubatedHours();
    if (elapsed >= incubationHours)
    {
      // A chick code stored on the egg wins, or else a random chickCodes entry is used; with
      // neither, Replace gets null and does nothing, so the check repeats a second later.
      string code = entity.WatchedAttributes.GetTreeAttribute(ChickKey)?.GetString("code")
        ?? (chicks.Length == 0 ? null : chicks[entity.World.Rand.Next(chicks.Length)]);
      Replace(code, true);
      return;
    }
    // The stage follows the fraction incubated: 150 of 288 hours with 4 stages gives (int)2.08 =
    // 2. It is capped at the last stage, and with no stages the cap is -1, so nothing changes.
    int nextStage = Math.Min(stages.Length - 1, (int)(elapsed / incubationHours * stages.Length));
    if (nextStage > stageIndex) Replace(stages[nextStage], false);
  }

  private void UpdateWarmProgress()
  {
    double now = entity.World.Calendar.TotalHours;
    bool isWarm = EggHeat.HasNearbyHeat(entity.World, entity.Pos.AsBlockPos, heatRadius);
    double progress = EggHeat.Advance(entity.WatchedAttributes.GetDouble(ProgressKey), now - lastUpdateHours, wasWarm, isWarm);
    entity.WatchedAttributes.SetDouble(ProgressKey, progress);
    // HeatKey is what the info text reads, so a change in heat state is pushed to watchers.
    if (entity.WatchedAttributes.GetBool(HeatKey) != isWarm)
    {
      entity.WatchedAttributes.SetBool(HeatKey, isWarm);
      entity.WatchedAttributes.MarkPathDirty(HeatKey);
    }
    lastUpdateHours = now;
    wasWarm = isWarm;
  }

  private double IncubatedHours() => requiresHeat
    ? entity.WatchedAttributes.GetDouble(ProgressKey)
    : Math.Max(0, entity.World.Calendar.TotalHours - entity.WatchedAttributes.GetDouble(StartKey));

  public override void GetInfoText(StringBuilder infotext)
  {
    base.GetInfoText(infotext);
    if (requiresHeat && entity.Alive && !entity.WatchedAttributes.GetBool(HeatKey))
      infotext.AppendLine(Lang.Get("lorrivel:egg-needs-heat-to-hatch"));
  }

  public override void OnInteract(EntityAgent byEntity, ItemSlot itemslot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handled)
  {
    // Only an interact by a player on a live egg is handled; default handling is blocked on both
    // sides, but the item is made on the server only.
    if (mode != EnumInteractMode.Interact || transforming || !entity.Alive || byEntity is not EntityPlayer byPlayer) return;
    handled = EnumHandling.PreventDefault;
    if (entity.World.Side != EnumAppSide.Server || byPlayer.Player is null) return;
    var egg = string.IsNullOrEmpty(eggItem) ? null : entity.World.GetItem(new AssetLocation(eggItem));
    if (egg is null) return;
    // Brings warm progress up to now before it is copied into the item.
    if (requiresHeat) UpdateWarmProgress();
    // Set before the item is handed over, so this egg ignores anything further while it is being
    // removed.
    transforming = true;
    var stack = new ItemStack(egg, 1);
    stack.Attributes.SetDouble(ProgressKey, IncubatedHours());
    if (entity.WatchedAttributes[ChickKey] is { } chick) stack.Attributes["chick"] = chick.Clone();
    // A stack that does not fit the inventory drops slightly above the egg.
    if (!byPlayer.Player.InventoryManager.TryGiveItemstack(stack, true) && stack.StackSize > 0)
      entity.World.SpawnItemEntity(stack, entity.Pos.XYZ.Add(0, 0.2, 0));
    entity.Die(EnumDespawnReason.Removed);
  }

  public override void OnEntityReceiveDamage(DamageSource source, ref float damage)
  {
    if (transforming) { damage = 0; return; }
    // On the server, damage is cancelled only if the broken entity was actually spawned; otherwise
    // it applies normally.
    if (damage > 0 && entity.World.Side == EnumAppSide.Server && Replace(brokenEntity, false)) damage = 0;
  }

  private bool Replace(string code, bool hatching)
  {
    // Returns false and leaves this egg in place when the code is empty or no entity type or
    // instance can be made.
    if (string.IsNullOrEmpty(code)) return false;
    var type = entity.World.GetEntityType(new AssetLocation(code));
    if (type is null) return false;
    var created = entity.World.ClassRegistry.CreateEntity(type);
    if (created is null) return false;
    created.Pos.SetFrom(entity.Pos);
    created.Pos.Motion.Set(0, 0, 0);
    // Start time and warm progress carry over, so the next stage resumes where this one stopped.
    created.WatchedAttributes.SetDouble(StartKey, entity.WatchedAttributes.GetDouble(StartKey));
    if (requiresHeat) created.WatchedAttributes.SetDouble(ProgressKey, IncubatedHours());
    var chick = entity.WatchedAttributes.GetTreeAttribute(ChickKey);
    if (chick is not null)
      created.WatchedAttributes[ChickKey] = chick.Clone();
    // A hatch marks the chick as bred and takes generation and herd from the chick data,
    // defaulting to 0.
    if (hatching)
    {
      created.Attributes.SetString("origin", "reproduction");
      created.WatchedAttributes.SetInt("generation", chick?.GetInt("generation") ?? 0);
      if (created is EntityAgent agent) agent.HerdId = chick?.GetLong("herdID") ?? 0;
    }
    transforming = true;
    entity.World.SpawnEntity(created);
    if (hatching) PlayHatchingSound();
    entity.Die(EnumDespawnReason.Removed);
    return true;
  }
}
