/*
 * Detects warmth near an egg and turns warm time into incubation progress. HasNearbyHeat checks
 * block layers 1 and 2 at every position of a cube around the receiver, which is 343 positions at
 * the default radius of 3, and it stops at the first source with positive strength.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace LorriVel.Nesting;

public static class EggHeat
{
  private static readonly int[] Layers = [1, 2];

  public static bool HasNearbyHeat(IWorldAccessor world, BlockPos receiver, int radius = 3)
  {
    var source = receiver.Copy();
    for (int x = receiver.X - radius; x <= receiver.X + radius; x++)
      for (int y = receiver.Y - radius; y <= receiver.Y + radius; y++)
        for (int z = receiver.Z - radius; z <= receiver.Z + radius; z++)
        {
          source.Set(x, y, z);
          foreach (int layer in Layers)
            if (world.BlockAccessor.GetBlock(source, layer)?.GetInterface<IHeatSource>(world, source) is { } heat &&
              heat.GetHeatStrength(world, source, receiver) > 0) return true;
        }
    return false;
  }

  /// <summary>
  /// Hours count only if the egg was warm at both checks: progress 5 with 2 elapsed hours, warm
  /// then cold, stays at 5.
  /// </summary>
  public static double Advance(double progress, double elapsedHours, bool wasWarm, bool isWarm)
    => Math.Max(0, progress) + (wasWarm && isWarm ? Math.Max(0, elapsedHours) : 0);
}
