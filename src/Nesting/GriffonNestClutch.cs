/*
 * Keeps per-nest clutch state: the mother's entity id, whether the clutch is sealed against
 * further laying, and the last egg count seen. Refresh reconciles this state with the nest's real
 * egg count every 1500 ms on the server and before each check. An empty nest clears both the
 * mother and the seal.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

/// <summary>Associates the nest's contents with the mother that began the clutch.</summary>
public class GriffonNestClutch : BlockEntityBehavior
{
  private long motherId;
  private bool sealedClutch;
  private int previousEggCount;

  public GriffonNestClutch(BlockEntity blockentity) : base(blockentity) { }
  private BlockEntityHenBox Nest => (BlockEntityHenBox)Blockentity;
  public long MotherId => motherId;

  public override void Initialize(ICoreAPI api, JsonObject properties)
  {
    base.Initialize(api, properties);
    if (api.Side == EnumAppSide.Server) Blockentity.RegisterGameTickListener(_ => { if (Refresh()) Blockentity.MarkDirty(true); }, 1500);
  }

  /// <summary>Validates state restored from saves or after a just-in-time laying claim.</summary>
  private bool Refresh()
  {
    int count = Nest.CountEggs();
    long motherBefore = motherId;
    bool sealedBefore = sealedClutch;
    int previousBefore = previousEggCount;
    if (count == 0) { motherId = 0; sealedClutch = false; }
    else if (count >= Nest.Inventory.Count || count < previousEggCount || motherId == 0) sealedClutch = true;
    previousEggCount = count;
    // Reports any change, so the tick listener resends the block entity only then.
    return motherBefore != motherId || sealedBefore != sealedClutch || previousBefore != count;
  }

  public bool CanUse(Entity mother)
  {
    Refresh();
    return mother is not null && (motherId == 0 || motherId == mother.EntityId);
  }

  public bool CanLay(Entity mother) => CanUse(mother) && !sealedClutch && Nest.CountEggs() < Nest.Inventory.Count;

  public void ClaimBrooding(Entity mother)
  {
    // Claims only an unowned nest that already holds eggs.
    if (!CanUse(mother) || Nest.CountEggs() == 0 || motherId != 0) return;
    motherId = mother.EntityId;
    Blockentity.MarkDirty();
  }

  public void RecordEgg(Entity mother)
  {
    motherId = mother.EntityId;
    previousEggCount = Nest.CountEggs();
    // Laying into the last free slot seals the clutch at once.
    sealedClutch = previousEggCount >= Nest.Inventory.Count;
    Blockentity.MarkDirty(true);
  }

  public override void ToTreeAttributes(ITreeAttribute tree)
  {
    // Reconciles with the inventory so the saved values match the current egg count.
    Refresh();
    tree.SetLong("fswClutchMotherId", motherId);
    tree.SetBool("fswClutchSealed", sealedClutch);
    tree.SetInt("fswClutchEggCount", previousEggCount);
  }

  public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
  {
    motherId = tree.GetLong("fswClutchMotherId");
    sealedClutch = tree.GetBool("fswClutchSealed");
    previousEggCount = tree.GetInt("fswClutchEggCount");
  }

  public static GriffonNestClutch For(IAnimalNest nest)
    => nest is GriffonClutchNest clutchNest ? clutchNest.Clutch : (nest as BlockEntity)?.GetBehavior<GriffonNestClutch>();
}
