/*
 * Wraps an existing nest so that a single mother's clutch rule applies while the wrapped nest
 * still stores the eggs. Suitability and occupancy check GriffonNestClutch.CanUse first, so any
 * other mother sees the nest as occupied. Setting an occupier also claims brooding, while a null
 * occupier always passes through. An egg is recorded on the clutch only after the wrapped nest has
 * accepted it.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

/// <summary>Adapts one storage nest to exactly one griffon clutch without changing the block or its inventory movement.</summary>
public class GriffonClutchNest : IAnimalNest, IPointOfInterest
{
  private readonly IAnimalNest inner;
  private readonly GriffonNestClutch clutch;
  private readonly Entity mother;
  public GriffonClutchNest(IAnimalNest nest, GriffonNestClutch clutch, Entity mother) { inner = nest; this.clutch = clutch; this.mother = mother; }
  public GriffonNestClutch Clutch => clutch;
  public Vec3d Position => GriffonBrooding.SurfacePosition(clutch.Blockentity);
  public string Type => inner.Type;
  public float DistanceWeighting => inner.DistanceWeighting;
  public bool IsSuitableFor(Entity entity, string[] types) => clutch.CanUse(entity) && inner.IsSuitableFor(entity, types);
  public bool Occupied(Entity entity) => !clutch.CanUse(entity) || inner.Occupied(entity);
  public void SetOccupier(Entity entity) { if (entity != null) { if (!clutch.CanUse(entity)) return; clutch.ClaimBrooding(entity); } inner.SetOccupier(entity); }
  public bool TryAddEgg(ItemStack egg)
  {
    if (!clutch.CanLay(mother) || !inner.TryAddEgg(egg)) return false;
    clutch.RecordEgg(mother);
    return true;
  }
}
