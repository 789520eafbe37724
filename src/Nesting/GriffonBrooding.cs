/*
 * Geometry for a griffon sitting on a nest. SurfacePosition takes the highest collision-box top,
 * or 0 when there are none, and returns the block centre just above it. OnNest requires the feet
 * to be within 0.1 blocks horizontally (squared 0.01) and within the height tolerance. TrySettle
 * uses a looser 0.15 and refuses if the mother is airborne or would collide at the surface.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace LorriVel.Nesting;

public static class GriffonBrooding
{
  /// <summary>Top of the nest's collision boxes.</summary>
  public static Vec3d SurfacePosition(BlockEntity nest)
  {
    double height = 0;
    var boxes = nest.Block.GetCollisionBoxes(nest.Api.World.BlockAccessor, nest.Pos);
    if (boxes is not null) foreach (var box in boxes) height = Math.Max(height, box.Y2);
    return new(nest.Pos.X + 0.5, nest.Pos.Y + height + 0.001, nest.Pos.Z + 0.5);
  }

  public static bool OnNest(Vec3d feet, Vec3d surface, double heightTolerance = 0.03)
    => feet.HorizontalSquareDistanceTo(surface.X, surface.Z) <= 0.01 && Math.Abs(feet.Y - surface.Y) <= heightTolerance;

  /// <summary>Places the mother on the nest surface and stops all of her movement.</summary>
  public static bool TrySettle(EntityAgent mother, Vec3d surface)
  {
    if (!mother.OnGround || !OnNest(mother.Pos.XYZ, surface, 0.15)) return false;
    if (mother.World.CollisionTester?.IsColliding(mother.World.BlockAccessor, mother.CollisionBox, surface, false) == true) return false;
    mother.Pos.SetPos(surface);
    mother.Pos.Motion.X = mother.Pos.Motion.Z = 0;
    mother.ServerControls.StopAllMovement();
    mother.Controls.StopAllMovement();
    return true;
  }
}
