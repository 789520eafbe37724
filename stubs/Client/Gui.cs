// Stand-in for the game's API (not the game): a model of the game's dialogs and gui elements, no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cairo;
using Vintagestory.API.Common;

namespace Cairo
{
    /// <summary>Stand-in drawing context: nothing is drawn.</summary>
    public class Context { }
    /// <summary>
    /// Like Context, this is an empty class with no pixel data, so nothing composed in this stub
    /// produces an image.
    /// </summary>
    public class ImageSurface { }
}

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, CenterTop, RightTop, LeftMiddle, CenterMiddle, RightMiddle, LeftBottom, CenterBottom, RightBottom }
    public enum EnumButtonStyle { None, MainMenu, Normal, Small }

    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public double absX, absY;
        public EnumDialogArea Alignment;
        public ElementBounds ParentBounds;
        /// <summary>
        /// Returns the raw fixed size with no padding or scale, unlike the game, where outer size
        /// includes both.
        /// </summary>
        public double OuterWidth => fixedWidth;
        public double OuterHeight => fixedHeight;
        public static ElementBounds Fixed(double x, double y, double width, double height) => new ElementBounds { fixedX = x, fixedY = y, fixedWidth = width, fixedHeight = height };
        public static ElementBounds Fill => new ElementBounds();
        public ElementBounds WithAlignment(EnumDialogArea alignment) { Alignment = alignment; return this; }
        /// <summary>
        /// Only adds the parent's absolute offset to fixed x and y. Alignment, padding and GUI
        /// scaling are ignored, whereas the game's bounds position elements by their alignment and
        /// scale.
        /// </summary>
        public void CalcWorldBounds()
        {
            ParentBounds?.CalcWorldBounds();
            absX = (ParentBounds?.absX ?? 0) + fixedX;
            absY = (ParentBounds?.absY ?? 0) + fixedY;
        }
    }

    public static class ElementStdBounds
    {
        /// <summary>
        /// Gives blank bounds with no alignment or autosizing, unlike the game's version, which
        /// centres the dialog and sizes it to its children.
        /// </summary>
        public static ElementBounds AutosizedMainDialog => new ElementBounds();
    }

    public static class GuiStyle
    {
        public static double[] DialogDefaultTextColor = { 0.9, 0.9, 0.9, 1 };
    }

    public class CairoFont
    {
        public double UnscaledFontsize = 16;
        public double[] Color = { 1, 1, 1, 1 };
        public static CairoFont WhiteSmallishText() => new CairoFont { UnscaledFontsize = 18 };
        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 16 };
        public static CairoFont WhiteDetailText() => new CairoFont { UnscaledFontsize = 14 };
        public CairoFont WithFontSize(float fontSize) => new CairoFont { UnscaledFontsize = fontSize, Color = Color };
        /// <summary>
        /// Empty here, while the game sets the font face, size and colour on the drawing context.
        /// </summary>
        public void SetupContext(Context ctx) { }
    }

    public abstract class GuiElement : IDisposable
    {
        protected ICoreClientAPI api;
        public ElementBounds Bounds;
        public GuiElement(ICoreClientAPI capi, ElementBounds bounds) { api = capi; Bounds = bounds; }
        /// <summary>
        /// Always multiplies by 1 here, whereas the game multiplies by the player's GUI scale
        /// setting.
        /// </summary>
        public static double scaled(double value) => value * 1.0;
        /// <summary>
        /// Only computes bounds in this stub; the game's elements draw themselves onto the surface
        /// here.
        /// </summary>
        public virtual void ComposeElements(Context ctx, ImageSurface surface) { Bounds.CalcWorldBounds(); }
        public virtual void RenderInteractiveElements(float deltaTime) { }
        public virtual void Dispose() { }
    }

    public class GuiElementStaticText : GuiElement
    {
        public string Text;
        public GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds) { Text = text; }
    }

    public class GuiElementDynamicText : GuiElementStaticText
    {
        public GuiElementDynamicText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, text, font, bounds) { }
        /// <summary>
        /// Only stores the text and ignores the size, redraw and async flags; the game re-renders
        /// the text texture.
        /// </summary>
        public void SetNewText(string text, bool autoHeight = false, bool forceRedraw = false, bool async = false) { Text = text; }
    }

    public class GuiElementHoverText : GuiElementStaticText
    {
        public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int maxWidth, ElementBounds bounds) : base(capi, text, font, bounds) { }
    }

    public class GuiElementInset : GuiElement
    {
        public GuiElementInset(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }
    }

    public class GuiElementTextButton : GuiElement
    {
        public string Text;
        public bool Visible = true;
        readonly ActionConsumable onClick;
        public GuiElementTextButton(ICoreClientAPI capi, string text, CairoFont font, CairoFont hoverFont, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal) : base(capi, bounds)
        { Text = text; this.onClick = onClick; }
        /// <summary>A player's click on the button.</summary>
        public bool Click() => onClick();
    }

    public class GuiElementToggleButton : GuiElement
    {
        public string Text;
        public bool On;
        readonly Action<bool> onToggle;
        public GuiElementToggleButton(ICoreClientAPI capi, string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds) : base(capi, bounds) { Text = text; this.onToggle = onToggle; }
        public void SetValue(bool on) => On = on;
        /// <summary>A player's click: flips the toggle and tells the dialog.</summary>
        public void Toggle() { On = !On; onToggle?.Invoke(On); }
    }

    public class GuiElementTextInput : GuiElement
    {
        public string Text = "";
        readonly Action<string> onTextChanged;
        public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds, Action<string> onTextChanged, CairoFont font) : base(capi, bounds) { this.onTextChanged = onTextChanged; }
        public void SetValue(string text, bool setCaretPosToEnd = true) { Text = text ?? ""; onTextChanged?.Invoke(Text); }
    }

    public class GuiElementDialogTitleBar : GuiElement
    {
        public static int unscaledCloseIconSize = 15;
        public string Text;
        public bool BackgroundBlurred;
        public ImageSurface BlurredSurface;
        protected CairoFont font;
        readonly Action onClose;
        public GuiElementDialogTitleBar(ICoreClientAPI capi, string text, GuiComposer composer, Action onClose, CairoFont font, ElementBounds bounds) : base(capi, bounds)
        { Text = text; this.onClose = onClose; this.font = font ?? CairoFont.WhiteSmallText(); }

        public override void ComposeElements(Context ctx, ImageSurface surface) => ComposeTextElements(ctx, surface);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComposeTextElements(Context ctx, ImageSurface surface)
        {
            Bounds.CalcWorldBounds();
            ImageSurface blurTarget = surface;
            // The stack-blurred background behind the title text.
            BlurredSurface = blurTarget;
            BackgroundBlurred = blurTarget != null;
            font.SetupContext(ctx);
        }

        public void Close() => onClose?.Invoke();
    }

    public class GuiComposer
    {
        public ICoreClientAPI Api;
        public string DialogName;
        public ElementBounds Bounds;
        public bool Composed;
        /// <summary>Every element in the order added, under its key (a generated one when none was given).</summary>
        public readonly List<KeyValuePair<string, GuiElement>> Elements = new();

        public GuiComposer(ICoreClientAPI api, string dialogName, ElementBounds bounds) { Api = api; DialogName = dialogName; Bounds = bounds; }

        GuiComposer Add(GuiElement element, string key)
        {
            element.Bounds.ParentBounds ??= Bounds;
            Elements.Add(new(key ?? "element-" + Elements.Count, element));
            return this;
        }

        public GuiElement GetElement(string key) => Elements.FirstOrDefault(e => e.Key == key).Value;
        public IEnumerable<T> ElementsOf<T>() where T : GuiElement => Elements.Select(e => e.Value).OfType<T>();

        /// <summary>
        /// Adds a keyless inset that draws nothing and ignores the title-bar, stroke and alpha
        /// options, whereas the game draws a shaded background.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => Add(new GuiElementInset(Api, bounds), null);
        public GuiComposer AddInset(ElementBounds bounds, int depth = 4, float brightness = 0.85f) => Add(new GuiElementInset(Api, bounds), null);
        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementStaticText(Api, text, font, bounds), key);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add(new GuiElementDynamicText(Api, text, font, bounds), key);
        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) => Add(new GuiElementHoverText(Api, text, font, width, bounds), key);
        public GuiComposer AddDialogTitleBar(string text, Action onClose = null, CairoFont font = null, ElementBounds bounds = null)
            => Add(new GuiElementDialogTitleBar(Api, text, this, onClose, font, bounds ?? ElementBounds.Fixed(0, 0, Bounds.fixedWidth, 31)), "element-titlebar");
        public GuiComposer AddButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => AddButton(text, onClick, bounds, CairoFont.WhiteSmallishText(), style, key);
        public GuiComposer AddButton(string text, ActionConsumable onClick, ElementBounds bounds, CairoFont buttonFont, EnumButtonStyle style = EnumButtonStyle.Normal, string key = null)
            => Add(new GuiElementTextButton(Api, text, buttonFont, buttonFont, onClick, bounds, style), key);
        public GuiComposer AddToggleButton(string text, CairoFont font, Action<bool> onToggle, ElementBounds bounds, string key = null) => Add(new GuiElementToggleButton(Api, text, font, onToggle, bounds), key);
        public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font = null, string key = null) => Add(new GuiElementTextInput(Api, bounds, onTextChanged, font), key);
        public GuiComposer AddInteractiveElement(GuiElement element, string key = null) => Add(element, key);

        public GuiComposer Compose(bool focusFirstElement = true)
        {
            Bounds.CalcWorldBounds();
            var ctx = new Context();
            var surface = new ImageSurface();
            foreach (var element in Elements) element.Value.ComposeElements(ctx, surface);
            Composed = true;
            return this;
        }

        public GuiElementToggleButton GetToggleButton(string key) => GetElement(key) as GuiElementToggleButton;
        public GuiElementDynamicText GetDynamicText(string key) => GetElement(key) as GuiElementDynamicText;
        public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;

        public void RenderInteractiveElements(float deltaTime) { foreach (var element in Elements.ToArray()) element.Value.RenderInteractiveElements(deltaTime); }
        public void Dispose() { foreach (var element in Elements) element.Value.Dispose(); }
    }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        protected bool opened;
        public Dictionary<string, GuiComposer> Composers = new();

        public GuiDialog(ICoreClientAPI capi) { this.capi = capi; }
        public abstract string ToggleKeyCombinationCode { get; }
        public virtual bool UnregisterOnClose => false;
        public virtual bool Focusable => true;
        public virtual bool ShouldReceiveKeyboardEvents() => opened;

        public GuiComposer SingleComposer
        {
            get => Composers.TryGetValue("single", out var c) ? c : null;
            set { if (value == null) Composers.Remove("single"); else Composers["single"] = value; }
        }

        public virtual bool TryOpen()
        {
            if (opened) return true;
            opened = true;
            capi.Gui.OpenedGuis.Insert(0, this);
            return true;
        }

        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }

        public virtual bool IsOpened() => opened;
        public virtual void OnGuiClosed() { }
        public void ClearComposers() { foreach (var c in Composers.Values) c.Dispose(); Composers.Clear(); }
        public virtual void OnRenderGUI(float deltaTime) { foreach (var c in Composers.Values.ToArray()) c.RenderInteractiveElements(deltaTime); }
    }
}
