// Stand-in for the game's API (not the game): the client side's API and input as the mod calls them.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientPlayer : IPlayer { }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface IClientNetworkChannel : INetworkChannel
    {
        new IClientNetworkChannel RegisterMessageType(Type type);
        new IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    public interface IClientNetworkAPI : INetworkAPI
    {
        new IClientNetworkChannel RegisterChannel(string channelName);
        new IClientNetworkChannel GetChannel(string channelName);
        void SendEntityPacket(long entityid, int packetid, byte[] data = null);
    }

    public interface IClientEventAPI : IEventAPI
    {
        void EnqueueMainThreadTask(Action action, string code);
    }

    /// <summary>
    /// This stub's GlKeys has only a few members, so their numeric values, which FlightInputSystems
    /// uses as indices into KeyboardKeyStateRaw, differ from the game's enum, which lists many more
    /// keys.
    /// </summary>
    public enum GlKeys
    {
        Unknown, ShiftLeft, ShiftRight, ControlLeft, AltLeft, Escape, Enter, Space, Tab, BackSpace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LastKey
    }

    public enum HotkeyType { GUIOrOtherControls, HelpAndOverlays, CharacterControls, InventoryHotkeys, CreativeOrSpectatorTool, CreativeTool, DevTool, MouseModifiers, MouseControls }

    public class KeyCombination
    {
        public int KeyCode;
    }

    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
    }

    public interface IInputAPI
    {
        Dictionary<string, HotKey> HotKeys { get; }
        bool[] KeyboardKeyStateRaw { get; }
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
        void RegisterHotKeyFirst(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }

    public class LoadedTexture : IDisposable
    {
        public int TextureId;
        public int Width, Height;
        public bool Disposed;
        /// <summary>
        /// Dispose here only sets a flag, while the game's LoadedTexture frees its GPU texture.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    /// <summary>Makes textures from svg assets, keeping what it was given.</summary>
    public class IconUtil
    {
        public readonly List<(IAsset Asset, int Width, int Height, double[] Color, LoadedTexture Texture)> Generated = new();
        public LoadedTexture GenTexture(int width, int height, IAsset svgAsset, double[] color = null)
        {
            // No svg is rendered here, unlike the game, which rasterises the asset. Ids simply
            // count up from 1 in the order textures are requested.
            var texture = new LoadedTexture { TextureId = Generated.Count + 1, Width = width, Height = height };
            Generated.Add((svgAsset, width, height, color, texture));
            return texture;
        }
    }

    public interface IRenderAPI
    {
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50);
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        IconUtil Icons { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        void RequestFocus(GuiDialog guiDialog);
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        new IClientWorldAccessor World { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        bool IsGamePaused { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }
}
