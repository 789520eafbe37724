/*
 * Turns a fed animal near a mate into one holding a clutch of eggs, then counts the clutch down as
 * eggs are laid. Every three seconds on the server it checks once that the configured assets exist
 * and asks NestingRules.CanMate. It then looks for a matching mate within MateRange, spends
 * PortionsEatenForMultiply of saturation and sets the remaining-egg count to the clutch size.
 * Callers use MakeEgg for an egg stack and EggLaid after placing it, and eating is suppressed
 * while eggs remain.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

/// <summary>Multiple-egg clutches: a partial clutch remains, and cooldown starts only when empty.</summary>
public class EntityBehaviorFswReproduction : EntityBehaviorMultiplyBase
{
  public NestingConfig Config { get; private set; }
  public const string RemainingKey = "fswEggsRemaining";
  public const string NestPosKey = "fswBuiltNest";
  private float checkTimer;
  private bool? validAssets;

  public EntityBehaviorFswReproduction(Entity entity) : base(entity) { }
  public override string PropertyName() => "fsweggreproduction";

  public override void Initialize(EntityProperties properties, JsonObject attributes)
  {
    base.Initialize(properties, attributes);
    Config = new(attributes["nesting"]);
  }

  /// <summary>Eggs remaining in the current clutch.</summary>
  public int Remaining => entity.WatchedAttributes.GetInt(RemainingKey);
  /// <summary>A nest may be built while eggs remain or once enough food has been eaten.</summary>
  public bool CanBuild => Remaining > 0 || GetSaturation() >= PortionsEatenForMultiply;
  public override bool ShouldEat => Remaining == 0 && base.ShouldEat;

  public override void OnGameTick(float dt)
  {
    if (entity.World.Side != EnumAppSide.Server || !entity.Alive) return;
    checkTimer += dt;
    if (checkTimer < 3) return;
    checkTimer = 0;
    // The asset check runs once per behavior instance; a failure is logged and turns breeding off
    // for that instance.
    if (validAssets is null)
    {
      validAssets = Config.AssetsExist(entity.World);
      if (!validAssets.Value) entity.World.Logger.Error("[LorriVel] Invalid nesting assets for {0}; breeding disabled.", entity.Code);
    }
    if (!validAssets.Value) return;
    if (!NestingRules.CanMate(entity.Alive, Remaining, GetSaturation(), PortionsEatenForMultiply, entity.World.Calendar.TotalDays, TotalDaysCooldownUntil)) return;
    if (entity.World.GetNearestEntity(entity.Pos.XYZ, Config.MateRange, Config.MateRange, IsMate) is null) return;
    var hunger = entity.WatchedAttributes.GetTreeAttribute("hunger");
    // Without a hunger tree nothing is spent and no clutch starts.
    if (hunger is null) return;
    hunger.SetFloat("saturation", Math.Max(0, GetSaturation() - PortionsEatenForMultiply));
    entity.WatchedAttributes.MarkPathDirty("hunger");
    entity.WatchedAttributes.SetInt(RemainingKey, Config.ClutchSize);
    entity.WatchedAttributes.MarkPathDirty(RemainingKey);
  }

  public ItemStack MakeEgg()
  {
    // Returns null when no eggs remain, the egg item is unknown, or no chick codes are configured;
    // nothing is counted down here.
    if (Remaining <= 0) return null;
    var item = entity.World.GetItem(new AssetLocation(Config.EggItem));
    if (item is null || Config.ChickCodes.Length == 0) return null;
    string chick = Config.ChickCodes[entity.World.Rand.Next(Config.ChickCodes.Length)];
    var stack = new ItemStack(item, 1);
    var data = new TreeAttribute();
    data.SetString("code", chick);
    // The chick is one generation past the parent, and the herd id is 0 for an entity that is not
    // an agent.
    data.SetInt("generation", entity.WatchedAttributes.GetInt("generation") + 1);
    data.SetDouble("incubationDays", Config.IncubationDays);
    data.SetLong("herdID", (entity as EntityAgent)?.HerdId ?? 0);
    stack.Attributes["chick"] = data;
    return stack;
  }

  public void EggLaid()
  {
    // RemainingAfterLay sets the new count, and the cooldown is drawn only on the lay that empties
    // the clutch.
    int before = Remaining, after = NestingRules.RemainingAfterLay(before, true);
    entity.WatchedAttributes.SetInt(RemainingKey, after);
    entity.WatchedAttributes.MarkPathDirty(RemainingKey);
    if (before > 0 && after == 0)
      TotalDaysCooldownUntil = entity.World.Calendar.TotalDays + MultiplyCooldownDaysMin + entity.World.Rand.NextDouble() * Math.Max(0, MultiplyCooldownDaysMax - MultiplyCooldownDaysMin);
  }

  /// <summary>
  /// Matches the mate code by wildcard and excludes itself and any dead or codeless entity.
  /// </summary>
  private bool IsMate(Entity e) => e != entity && e.Alive && e.Code != null && WildcardUtil.Match(new AssetLocation(Config.MateCode), e.Code);
}
