using HarmonyLib;
using ProtoBuf;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace LorriVel.Flight;

/// <summary>
/// Declaration order sets the underlying values: Ascend 0, Descend 1, Sprint 2.
/// </summary>
public enum EnumFlightInputAction
{
    Ascend,
    Descend,
    Sprint
}
