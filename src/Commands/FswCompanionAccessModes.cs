/*
 * Shows a two-choice window for a companion's access mode, starting from the value in the entity's
 * watched attributes (0 Public, 1 Private, default 0). SelectMode records the choice and sets both
 * toggles, so the two toggles work as a pair. Confirm sends packet 8610 with the byte 50 plus the
 * chosen mode; Cancel sends nothing. Both close the window, and closing queues composer cleanup
 * and the caller's onClosed callback.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorriVel.Commands
{
    /// <summary>
    /// Dialog for choosing companion access modes.
    /// </summary>
    public class FswCompanionAccessModes : GuiDialog
    {
        public override string ToggleKeyCombinationCode
        {
            get
            {
                return null;
            }
        }

        public override bool UnregisterOnClose
        {
            get
            {
                return true;
            }
        }

        public FswCompanionAccessModes(ICoreClientAPI capi, Entity companion, Action onClosed) : base(capi)
        {
            this.companion = companion;
            this.onClosed = onClosed;
            // The stored mode is only read here; the change is requested by the packet in Finish,
            // not by writing this attribute.
            accessMode = companion.WatchedAttributes.GetInt(FSWildsBehavior.AccessModeKey, 0);

            ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            SingleComposer = capi.Gui
                .CreateCompo("lorrivel-companion-access-" + companion.EntityId.ToString(), dialog)
                .AddShadedDialogBG(ElementBounds.Fixed(0, 0, 360, 205))
                .AddDialogTitleBar("Access modes", delegate { TryClose(); })
                .AddStaticText("Choose who may ride and use commands.",
                    CairoFont.WhiteDetailText(), ElementBounds.Fixed(25, 55, 310, 35))
                .AddToggleButton("Public", CairoFont.WhiteSmallishText(),
                    delegate (bool on)
                    {
                        if (on) { SelectMode(0); }
                    },
                    ElementBounds.Fixed(30, 98, 140, 34), "public")
                .AddToggleButton("Private", CairoFont.WhiteSmallishText(),
                    delegate (bool on)
                    {
                        if (on) { SelectMode(1); }
                    },
                    ElementBounds.Fixed(190, 98, 140, 34), "private")
                .AddHoverText("Allows mount to be ridden by public.",
                    CairoFont.WhiteSmallText(), 280, ElementBounds.Fixed(30, 98, 140, 34), "publicTip")
                .AddHoverText("Allows only private use.",
                    CairoFont.WhiteSmallText(), 280, ElementBounds.Fixed(190, 98, 140, 34), "privateTip")
                .AddButton("Confirm", delegate { return Finish(true); },
                    ElementBounds.Fixed(55, 155, 110, 32), EnumButtonStyle.Normal)
                .AddButton("Cancel", delegate { return Finish(false); },
                    ElementBounds.Fixed(195, 155, 110, 32), EnumButtonStyle.Normal)
                .Compose();
            // This must run after Compose, because SelectMode looks up the toggles by key.
            SelectMode(accessMode);
        }

        private void SelectMode(int mode)
        {
            accessMode = mode;
            SingleComposer.GetToggleButton("public").SetValue(mode == 0);
            SingleComposer.GetToggleButton("private").SetValue(mode == 1);
        }

        private bool Finish(bool confirm)
        {
            // The flag makes a double click send at most one packet. It is never reset, which
            // holds because a closed instance is unregistered and not reused.
            if (closing) { return true; }
            closing = true;

            // Sending and closing are queued to the main thread; if the window closed before the
            // task runs, nothing is sent. For example, confirming Private sends byte 51.
            capi.Event.EnqueueMainThreadTask(delegate {
                if (!IsOpened()) { return; }

                if (confirm) {
                    capi.Network.SendEntityPacket(companion.EntityId, 8610,
                        new[] { (byte) (50 + accessMode) });
                }

                TryClose();
            }, "fswilds-access-confirm");
            return true;
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            // Composer clearing and onClosed are queued instead of running inside the close call;
            // onClosed lets the parent drop its reference and take focus back.
            capi.Event.EnqueueMainThreadTask(delegate {
                ClearComposers();
                onClosed?.Invoke();
            }, "fswilds-access-cleanup");
        }

        private readonly Entity companion;
        private readonly Action onClosed;
		private int accessMode;
		private bool closing;
    }
}
