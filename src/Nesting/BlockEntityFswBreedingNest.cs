/*
 * A hen-box nest that accepts eggs only when its block's constructionStage attribute is 0, and
 * that one entity can claim for five seconds at a time, renewed by calling Claim or Brood again.
 * The base 1500 ms tick runs only when the nest is ready, holds as many eggs as it has slots, and
 * a live brooding claimant stands within 1.55 blocks of the block centre. Otherwise
 * occupiedTimeLast is reset to now, so no occupied time builds up.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

public class BlockEntityFswBreedingNest : BlockEntityHenBox
{
  private Entity claimant;
  private long claimExpires;
  private bool brooding;

  public bool Ready => Block.Attributes?["constructionStage"].AsInt(0) == 0;

  public bool Full => CountEggs() >= Inventory.Count;

  public override bool IsSuitableFor(Entity entity, string[] nestTypes) => Ready && base.IsSuitableFor(entity, nestTypes);

  public bool AvailableTo(Entity entity) => claimant is null || !claimant.Alive || Api.World.ElapsedMilliseconds >= claimExpires || claimant.EntityId == entity.EntityId;

  public bool Claim(Entity entity)
  {
    if (!AvailableTo(entity)) return false;
    claimant = entity;
    claimExpires = Api.World.ElapsedMilliseconds + 5000;
    return true;
  }

  public void Brood(Entity entity)
  {
    if (!Claim(entity)) return;
    // Only the first Brood call stamps the start time, so renewing the claim keeps it.
    if (!brooding) occupiedTimeLast = Api.World.Calendar.TotalDays;
    brooding = true;
    SetOccupier(entity);
  }

  public void Release(Entity entity)
  {
    if (claimant?.EntityId != entity.EntityId) return;
    claimant = null;
    brooding = false;
    SetOccupier(null);
    occupiedTimeLast = Api.World.Calendar.TotalDays;
  }

  public override bool TryAddEgg(ItemStack egg) => Ready && egg is not null && base.TryAddEgg(egg);

  protected override void On1500msTick(float dt)
  {
    bool attended = brooding && claimant?.Alive == true && Api.World.ElapsedMilliseconds < claimExpires &&
      claimant.Pos.Dimension == Pos.dimension && NestingRules.WithinReach(claimant.Pos.X - (Pos.X + 0.5), claimant.Pos.Y - Pos.Y, claimant.Pos.Z - (Pos.Z + 0.5), 1.55);
    if (!Ready || !Full || !attended) { occupiedTimeLast = Api.World.Calendar.TotalDays; return; }
    base.On1500msTick(dt);
  }
}
