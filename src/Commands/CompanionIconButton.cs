/*
 * A text button with an empty label that draws an SVG icon, taken from the mod's GUI textures,
 * centred on top of itself. A composer extension method adds it to a dialog. The icon texture is
 * created when the button first renders, at the scaled size of the dialog close icon, and is
 * created again whenever that scaled size changes.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorriVel.Commands;

public class CompanionIconButton(
    ICoreClientAPI api,
    string icon,
    ActionConsumable click,
    ElementBounds bounds) : GuiElementTextButton(
        api,
        "",
        CairoFont.WhiteSmallText().WithFontSize(10),
        CairoFont.WhiteSmallText().WithFontSize(10),
        click,
        bounds,
        EnumButtonStyle.Normal)
{
    /// <summary>
    /// The asset is loaded once, when the button is built; for example, icon "close" resolves to
    /// lorrivel:textures/gui/close.svg.
    /// </summary>
    private readonly IAsset iconAsset = api.Assets.Get(new AssetLocation($"lorrivel:textures/gui/{icon}.svg"));
    private LoadedTexture iconTexture;
    private int textureSize;

    public override void RenderInteractiveElements(float deltaTime)
    {
        // The base class draws the button first, so the icon is drawn over it.
        base.RenderInteractiveElements(deltaTime);
        if (!Visible) return;

        int size = (int)scaled(GuiElementDialogTitleBar.unscaledCloseIconSize);
        if (iconTexture == null || textureSize != size)
        {
            iconTexture?.Dispose();
            iconTexture = api.Gui.Icons.GenTexture(size, size, iconAsset, GuiStyle.DialogDefaultTextColor);
            textureSize = size;
        }
        // Centres the icon; for example, an outer width of 30 and a size of 20 give an offset of
        // 5.
        api.Render.Render2DTexturePremultipliedAlpha(
            iconTexture.TextureId,
            Bounds.absX + (Bounds.OuterWidth - size) / 2,
            Bounds.absY + (Bounds.OuterHeight - size) / 2,
            size,
            size);
    }

    public override void Dispose()
    {
        // Releases the generated texture along with the element.
        iconTexture?.Dispose();
        base.Dispose();
    }
}

public static class CompanionIconButtonComposer
{
    public static GuiComposer AddCompanionIconButton(
        this GuiComposer composer,
        string icon,
        ActionConsumable click,
        ElementBounds bounds,
        string key)
    {
        composer.AddInteractiveElement(new CompanionIconButton(composer.Api, icon, click, bounds), key);
        return composer;
    }
}
