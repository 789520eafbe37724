/*
 * Asks the player to confirm releasing a companion with Yes and No buttons. Both buttons go
 * through FinishDecision, which queues the decision to the main thread. Yes sends byte 41 as
 * packet 8610 to the companion, closes this window, then runs onConfirmed; No only closes. Every
 * close, whether by button, title bar or caller, queues composer cleanup and the onClosed
 * callback.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel.Commands
{
    /// <summary>
    /// Confirmation dialog for releasing a companion's ownership.
    /// </summary>
    public class FswCompanionReleaseConfirm : GuiDialog
    {
        public override string ToggleKeyCombinationCode { get { return null; } }

        public override bool UnregisterOnClose { get { return true; } }

        private readonly Entity companion;
        private readonly Action onConfirmed;
        private readonly Action onClosed;
        /// <summary>
        /// Set on the first Yes or No, so further clicks before the queued task runs are ignored.
        /// It is never cleared, since the instance is not reused after closing.
        /// </summary>
        private bool decisionQueued;

        public FswCompanionReleaseConfirm(ICoreClientAPI capi, Entity companion, Action onConfirmed, Action onClosed) : base(capi)
        {
            this.companion = companion;
            this.onConfirmed = onConfirmed;
            this.onClosed = onClosed;

            ElementBounds dialog = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            SingleComposer = capi.Gui
                .CreateCompo("lorrivel-companion-release-" + companion.EntityId.ToString(), dialog)
                .AddShadedDialogBG(ElementBounds.Fixed(0, 0, 460, 180))
                .AddDialogTitleBar("Release companion ownership", delegate { TryClose(); })
                .AddStaticText("This will release pet ownership, yes or no to confirm.",
                    CairoFont.WhiteDetailText(), ElementBounds.Fixed(25, 58, 410, 54))
                .AddButton("Yes", OnYes, ElementBounds.Fixed(115, 126, 90, 34), EnumButtonStyle.Normal)
                .AddButton("No", OnNo, ElementBounds.Fixed(255, 126, 90, 34), EnumButtonStyle.Normal)
                .Compose();
        }

        private bool OnYes()
        {
            return FinishDecision(true);
        }

        private bool OnNo()
        {
            return FinishDecision(false);
        }

        private bool FinishDecision(bool release)
        {
            if (decisionQueued) { return true; }
            decisionQueued = true;

            capi.Event.EnqueueMainThreadTask(delegate {
                // If the window was closed in the meantime, neither the packet nor onConfirmed
                // goes out.
                if (!IsOpened()) { return; }

                if (release) {
                    capi.Network.SendEntityPacket(companion.EntityId, 8610,
                        new byte[] { 41 });
                }
                // Because this window closes before onConfirmed runs, it is already shut when the
                // caller closes its own window.
                TryClose();
                if (release) { onConfirmed?.Invoke(); }
            }, "fswilds-release-decision");
            return true;
        }

        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            capi.Event.EnqueueMainThreadTask(delegate {
                ClearComposers();
                onClosed?.Invoke();
            }, "fswilds-release-cleanup");
        }
    }
}
