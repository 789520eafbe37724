/*
 * On the client, patches the base game's title bar composition with Harmony so that
 * CompanionTitleBar instances skip part of it. The transpiler finds the CalcWorldBounds call and
 * the font SetupContext call in ComposeTextElements. Three instructions after the first, it
 * inserts a type check that branches to three instructions before the second. Only
 * CompanionTitleBar instances jump over the code between those points; other title bars run
 * unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorriVel.Commands;

/// <summary>
/// Has no members; its type alone is what UsesPanelBackground checks for.
/// </summary>
public class CompanionTitleBar(
    ICoreClientAPI api,
    GuiComposer composer,
    Action close,
    CairoFont font,
    ElementBounds bounds) : GuiElementDialogTitleBar(api, "", composer, close, font, bounds)
{
}

public class CompanionTitleBarSystem : ModSystem
{
    private const string PatchId = "lorrivel.companiontitlebar";
    private Harmony patches;

    public override void StartClientSide(ICoreClientAPI api)
    {
        patches = Install();
    }

    public static Harmony Install()
    {
        var harmony = new Harmony(PatchId);
        harmony.Patch(
            AccessTools.Method(typeof(GuiElementDialogTitleBar), nameof(GuiElementDialogTitleBar.ComposeTextElements)),
            transpiler: new HarmonyMethod(typeof(CompanionTitleBarSystem), nameof(UsePanelBackground)));
        return harmony;
    }

    /// <summary>
    /// Called from the patched IL with the title bar loaded as the argument.
    /// </summary>
    public static bool UsesPanelBackground(GuiElementDialogTitleBar bar) => bar is CompanionTitleBar;

    private static IEnumerable<CodeInstruction> UsePanelBackground(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var code = instructions.ToList();
        int worldBoundsStart = code.FindIndex(i => i.operand is MethodInfo method &&
            method.DeclaringType == typeof(ElementBounds) && method.Name == nameof(ElementBounds.CalcWorldBounds));
        int setupContext = code.FindIndex(i => i.operand is MethodInfo method &&
            method.DeclaringType == typeof(CairoFont) && method.Name == nameof(CairoFont.SetupContext));
        int stackBlurStart = setupContext - 3;
        int storeStackBlurBounds = worldBoundsStart + 3;
        // Throws at patch time if an anchor call is missing or the expected opcodes are not at
        // their offsets, so an unrecognised method body is never rewritten.
        if (worldBoundsStart < 0 || setupContext < 0 || stackBlurStart <= storeStackBlurBounds ||
            code[stackBlurStart].opcode != OpCodes.Ldarg_0 ||
            code[stackBlurStart + 1].opcode != OpCodes.Ldfld ||
            code[storeStackBlurBounds - 1].opcode != OpCodes.Stloc_0)
        {
            throw new InvalidOperationException("Unsupported companion title bar composition layout.");
        }

        var panelBackground = generator.DefineLabel();
        // The branch target is the first instruction of the block being skipped.
        code[stackBlurStart].labels.Add(panelBackground);
        var loadBar = new CodeInstruction(OpCodes.Ldarg_0);
        // Moves any existing labels onto the inserted load, so branches that targeted this point
        // still run the type check.
        loadBar.labels.AddRange(code[storeStackBlurBounds].labels);
        code[storeStackBlurBounds].labels.Clear();
        code.InsertRange(storeStackBlurBounds, new[]
        {
            loadBar,
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(CompanionTitleBarSystem), nameof(UsesPanelBackground))),
            new CodeInstruction(OpCodes.Brtrue, panelBackground)
        });
        return code;
    }

    public override void Dispose()
    {
        // Removes only the patches registered under this id.
        patches?.UnpatchAll(PatchId);
        base.Dispose();
    }
}

public static class CompanionTitleBarComposer
{
    public static GuiComposer AddCompanionTitleBar(
        this GuiComposer composer,
        Action close,
        CairoFont font,
        ElementBounds bounds)
    {
        // The element is registered under a fixed key.
        composer.AddInteractiveElement(new CompanionTitleBar(composer.Api, composer, close, font, bounds), "companionTitleBar");
        return composer;
    }
}
