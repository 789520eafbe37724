/*
 * Pure helper checks for nesting: counting down eggs left to lay, deciding whether a creature may
 * mate, and testing horizontal reach within 1.5 blocks of height.
 */
using System;

namespace LorriVel.Nesting;

public static class NestingRules
{
    public static int RemainingAfterLay(int remaining, bool success)
    {
        return Math.Max(0, remaining - (success ? 1 : 0));
    }

    public static bool CanMate(bool alive, int remaining, float food,
        float requiredFood, double now, double cooldown)
    {
        return alive && remaining <= 0 && food >= requiredFood && now >= cooldown;
    }

    public static bool WithinReach(double dx, double dy, double dz, double radius)
    {
        return dx * dx + dz * dz <= radius * radius && Math.Abs(dy) <= 1.5;
    }
}
