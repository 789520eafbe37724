/*
 * Builds the main command window for one companion entity, with controls for movement, combat
 * stance, PVE/PVP, recall, rename, release and access modes. Each command button calls
 * SendCommand. It sends one byte to the companion as entity packet 8610, then updates the matching
 * label or toggle locally without waiting for a reply. Rename, release and access modes first pass
 * an owner check and open separate dialogs. The release and access dialogs are held in fields so
 * only one of each is open, and both are closed when this window closes.
 */
using System;
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace LorriVel.Commands
{
    /// <summary>
    /// Commands dialog for lorrivel companions.
    /// </summary>
    public class FSWildsCommands : GuiDialog
    {
        /// <summary>
        /// Returning null means no hotkey toggles this dialog; it opens only when code creates it
        /// and calls TryOpen.
        /// </summary>
        public override string ToggleKeyCombinationCode
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Every packet is addressed by this entity's id, and its watched attributes supply the
        /// owner and name shown.
        /// </summary>
        private readonly Entity companion;

        /// <summary>
        /// Movement mode shown in the label: 0 Follow, 1 Stay, 2 Wander, the same codes the
        /// movement buttons send.
        /// </summary>
        private int moveMode;
        /// <summary>
        /// Stance index 0 to 3, which is the stance command byte minus 10.
        /// </summary>
        private int stance;
        /// <summary>
        /// Read only once, to set the two toggles in SetupDialog; SendCommand never updates it.
        /// </summary>
        private int pvpMode;
        /// <summary>
        /// Child dialogs, or null. Each is set when opened and reset to null by its close callback,
        /// which is how the open guards and OnGuiClosed find them.
        /// </summary>
        private FswCompanionReleaseConfirm releaseDialog;
        private FswCompanionAccessModes accessDialog;
        /// <summary>
        /// With true, the dialog is unregistered when closed, so each opening builds a fresh
        /// instance whose fields start over.
        /// </summary>
        public override bool UnregisterOnClose { get { return true; } }

        /// <summary>
        /// The three mode values are used as given, only to pick the initial label texts and toggle
        /// states; the layout is built at once.
        /// </summary>
        public FSWildsCommands(ICoreClientAPI capi, Entity companion, int moveMode, int stance, int pvpMode) : base(capi)
        {
            this.companion = companion;
            this.moveMode = moveMode;
            this.stance = stance;
            this.pvpMode = pvpMode;

            SetupDialog();
        }

        private void SetupDialog()
        {
            // All child bounds below are fixed pixel offsets inside this 525 by 365 box, centred
            // on screen.
            ElementBounds dialogBounds = ElementBounds.Fixed(0, 0, 525, 365).WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fill;

            // Build a composer
            string ownerName = companion.WatchedAttributes.GetString("fswCompanionOwnerName");
            // A missing or blank owner attribute shows as Unknown.
            if (string.IsNullOrWhiteSpace(ownerName)) { ownerName = "Unknown"; }
            string companionName = companion.WatchedAttributes.GetString("fswCompanionName");
            // Without a custom name the entity's default name is shown, the same fallback the
            // rename dialog uses.
            if (string.IsNullOrWhiteSpace(companionName)) { companionName = companion.GetName(); }

            // The gender icon depends only on whether the code path contains "female" in any
            // letter case; a null Code counts as male.
            bool female = companion.Code != null && companion.Code.Path.IndexOf("female", StringComparison.OrdinalIgnoreCase) >= 0;
            // The role word is the first dash-separated part of the path after removing "tame-",
            // title-cased. For example, "tame-bear-female" becomes "bear-female", then "bear",
            // then "Bear". It is the subtitle and is used in the stance tooltips.
            string role = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                companion.Code.Path.Replace("tame-", "").Split('-')[0]);
            CairoFont rowFont = CairoFont.WhiteSmallishText().WithFontSize(24f);
            CairoFont detailFont = CairoFont.WhiteSmallishText().WithFontSize(22f);
            CairoFont labelFont = CairoFont.WhiteSmallishText().WithFontSize(20f);
            CairoFont valueFont = CairoFont.WhiteSmallishText().WithFontSize(19f);
            CairoFont actionFont = CairoFont.WhiteSmallishText().WithFontSize(18f);

            // The composer name includes the entity id, so windows for different companions get
            // distinct composers. The keyed elements (movement, stance, pvemode, pvpmode) are the
            // ones looked up later to change text or toggle state.
            SingleComposer = capi.Gui
                .CreateCompo("lorrivel-companion-" + companion.EntityId.ToString(), dialogBounds)
                .AddShadedDialogBG(bgBounds, false)
                .AddInset(ElementBounds.Fixed(2, 2, 198, 162), 4)
                .AddInset(ElementBounds.Fixed(2, 166, 198, 197), 4)
                .AddStaticText("Owner:", labelFont, ElementBounds.Fixed(8, 177, 182, 28))
                .AddStaticText(
                    ownerName,
                    valueFont,
                    ElementBounds.Fixed(8, 215, 182, 28))
                .AddCompanionTitleBar(OnTitleBarClose, rowFont, ElementBounds.Fixed(200, 0, 323, 52))
                .AddStaticText(companionName, rowFont, ElementBounds.Fixed(211, 8, 225, 32))
                .AddCompanionIconButton(
                    "rename-companion",
                    delegate
                    {
                        // The bool from OpenRenameDialog is ignored; the click is always reported
                        // as handled.
                        OpenRenameDialog();
                        return true;
                    },
                    ElementBounds.Fixed(472, 28, 24, 22),
                    "renameCompanion")
                .AddHoverText(
                    "Name companion",
                    CairoFont.WhiteSmallText(),
                    200,
                    ElementBounds.Fixed(472, 28, 24, 22),
                    "renameCompanionTip")
                .AddCompanionIconButton(
                    "release-companion",
                    delegate
                    {
                        ReleaseOwnership();
                        return true;
                    },
                    ElementBounds.Fixed(444, 28, 24, 22),
                    "releaseOwnership")
                .AddHoverText(
                    "Release companion ownership",
                    CairoFont.WhiteSmallText(),
                    250,
                    ElementBounds.Fixed(444, 28, 24, 22),
                    "releaseOwnershipTip")
                .AddCompanionIconButton(
                    "gender-" + (female ? "female" : "male"),
                    delegate
                    {
                        // This button only displays the icon picked above; clicking it does
                        // nothing else.
                        return true;
                    },
                    ElementBounds.Fixed(499, 28, 24, 22),
                    "companionGender")
                .AddInset(ElementBounds.Fixed(200, 52, 323, 2), 4)
                .AddStaticText(
                    role,
                    detailFont,
                    ElementBounds.Fixed(211, 60, 266, 30))
                .AddDynamicText(
                    "Movement - Current: " + MoveName(moveMode),
                    CairoFont.WhiteDetailText(),
                    ElementBounds.Fixed(211, 113, 302, 20),
                    "movement"
                )
                .AddButton("Follow",
                    delegate
                    {
                        // The movement buttons send 0, 1 and 2, and SendCommand also uses these
                        // codes to update the movement label.
                        return SendCommand(0);
                    },
                    ElementBounds.Fixed(211, 136, 91, 33), EnumButtonStyle.Normal
                )
                .AddButton("Stay", 
                    delegate
                    {
                        return SendCommand(1);
                    },
                    ElementBounds.Fixed(310, 136, 91, 33), EnumButtonStyle.Normal
                )
                .AddButton("Wander",
                    delegate {
                        return SendCommand(2);
                    },
                    ElementBounds.Fixed(409, 136, 104, 33), EnumButtonStyle.Normal
                )

                .AddDynamicText(
                    "Combat stance: " + StanceNameLocal(stance),
                    CairoFont.WhiteDetailText().WithFontSize(12),
                    ElementBounds.Fixed(211, 177, 194, 20),
                    "stance"
                )

                .AddToggleButton("PVE", CairoFont.WhiteSmallishText(), 
                    delegate(bool on)
                    {
                        // Only switching a toggle on sends a command; switching one off sends
                        // nothing.
                        if (on) { SendCommand(30); }
                    },
                    ElementBounds.Fixed(407, 173, 49, 28),
                    "pvemode"
                )
                .AddToggleButton("PVP",
                    CairoFont.WhiteSmallishText(),
                    delegate (bool on)
                    {
                        if (on) { SendCommand(31); }
                    },
                    ElementBounds.Fixed(464, 173, 49, 28),
                    "pvpmode"
                )


                .AddButton("Passive",
                    delegate
                    {
                        // The stance buttons send 10 to 13; SendCommand subtracts 10 to get the
                        // index StanceNameLocal expects.
                        return SendCommand(10);
                    },
                    ElementBounds.Fixed(211, 204, 147, 31), actionFont, EnumButtonStyle.Normal
                )
                .AddButton("Defensive",
                    delegate
                    {
                        return SendCommand(11);
                    },
                    ElementBounds.Fixed(211, 243, 147, 31), actionFont, EnumButtonStyle.Normal
                )
                .AddButton("Aggressive",
                    delegate {
                        return SendCommand(12);
                    },
                    ElementBounds.Fixed(366, 204, 147, 31), actionFont, EnumButtonStyle.Normal)
                .AddButton("Protective",
                    delegate
                    {
                        return SendCommand(13);
                    },
                    ElementBounds.Fixed(366, 243, 147, 31), actionFont, EnumButtonStyle.Normal)
                .AddHoverText(
                    role + " does not attack or retaliate.",
                    CairoFont.WhiteSmallText(), 300, ElementBounds.Fixed(211, 204, 147, 31), "passiveTip")
                .AddHoverText(
                    role + " attacks creatures that hit owner and creatures that owner hits.",
                    CairoFont.WhiteSmallText(), 300, ElementBounds.Fixed(211, 243, 147, 31), "defensiveTip")
                .AddHoverText(
                    "Attacks everything within range.",
                    CairoFont.WhiteSmallText(), 300, ElementBounds.Fixed(366, 204, 147, 31), "aggressiveTip")
                .AddHoverText(
                    role + " attacks only creatures that attack owner.",
                    CairoFont.WhiteSmallText(), 300, ElementBounds.Fixed(366, 243, 147, 31), "protectiveTip")

                .AddButton("Recall", 
                    delegate
                    {
                        // Recall sends 20, which falls in none of SendCommand's local update
                        // ranges, so nothing in the window changes.
                        return SendCommand(20);
                    },
                    ElementBounds.Fixed(211, 312, 100, 30), actionFont, EnumButtonStyle.Normal
                )
                .AddHoverText("Brings a lost or stuck companion to your position.",
                    CairoFont.WhiteSmallText(), 300, ElementBounds.Fixed(211, 312, 100, 30), "recallTip")
                .AddButton("Access modes", delegate {
                    return OpenAccessModes();
                },
                    ElementBounds.Fixed(323, 312, 190, 30), actionFont, EnumButtonStyle.Normal
                )


                .Compose();

            // sync toggle states, no fire callbacks
            SingleComposer.GetToggleButton("pvemode").SetValue(pvpMode == 0);
            // A pvpMode other than 0 or 1 leaves both toggles off.
            SingleComposer.GetToggleButton("pvpmode").SetValue(pvpMode == 1);
        }

        private bool OnCloseButton()
        {
            TryClose();
            return true;
        }

        /// <summary>
        /// For the owner, each call opens a new rename dialog. No reference is kept, so this window
        /// neither blocks a second one nor closes it on exit.
        /// </summary>
        private bool OpenRenameDialog()
        {
            if (!CanManageOwnership()) { return true; }

            new FswCompanionRename(capi, companion).TryOpen();
            return true;
        }

        private void ReleaseOwnership()
        {
            if (!CanManageOwnership()) { return; }
            // A second click while the confirm window is open does nothing.
            if (releaseDialog?.IsOpened() == true) { return; }

            // On Yes, the first callback closes this window as well. Whenever the confirm window
            // closes, the second callback clears the field and returns focus here if this window
            // is still open.
            releaseDialog = new FswCompanionReleaseConfirm(
                capi,
                companion,
                delegate {
                    TryClose();
                },
                delegate {
                    releaseDialog = null;
                    if (IsOpened()) { capi.Gui.RequestFocus(this); }
                });
            releaseDialog.TryOpen();
        }

        private bool CanManageOwnership()
        {
            // Compares the local player's UID with the stored owner. On a mismatch an in-game
            // error is shown and callers stop. Movement, stance, PVE/PVP and recall do not pass
            // through this check.
            if (FSWildsBehavior.IsOwner(companion, capi.World.Player.PlayerUID)) { return true; }

            capi.TriggerIngameError(this, "companion-owner-only", "Only the owner can change ownership settings.");
            return false;
        }

        private bool OpenAccessModes()
        {
            // Returns true even when refused or already open, so the click still counts as
            // handled.
            if (!CanManageOwnership() || accessDialog?.IsOpened() == true) { return true; }

            // The close callback clears the field so a later click can open a new dialog, and it
            // refocuses this window if it is still open.
            accessDialog = new FswCompanionAccessModes(capi, companion, delegate {
                accessDialog = null;
                if (IsOpened()) { capi.Gui.RequestFocus(this); }
            });
            accessDialog.TryOpen();
            return true;
        }

        private bool SendCommand(int command)
        {
            // The packet goes first, then the display is updated as if the command took effect;
            // nothing here waits for a reply.
            capi.Network.SendEntityPacket(companion.EntityId, 8610, new byte[] { (byte) command });

            // update movement mode instantly
            if (command >= 0 && command <= 2) {
                moveMode = command;
                SingleComposer.GetDynamicText("movement").SetNewText("Movement - Current: " + MoveName(moveMode));
            }

            if (command >= 10 && command <= 13) {
                // For example, Aggressive sends 12, giving stance 2 and the label Aggressive.
                stance = command -10;
                SingleComposer.GetDynamicText("stance").SetNewText("Combat stance: " + StanceNameLocal(stance));
            }

            // This branch and the 31 branch below keep the two toggles mutually exclusive.
            if (command == 30) {
                // pve + pvp = should really not be possible
                this.SingleComposer.GetToggleButton("pvpmode").SetValue(false);
            }

            if (command == 31) {
                // pve + pvp = should really not be possible
                this.SingleComposer.GetToggleButton("pvemode").SetValue(false);
            }
            return true;
        }

        private void OnTitleBarClose()
        {
            TryClose();
        }

        /// <summary>
        /// Closing this window also closes any open child dialog, so neither outlives it. Their
        /// queued close callbacks then find this window closed and skip the refocus.
        /// </summary>
        public override void OnGuiClosed()
        {
            base.OnGuiClosed();
            releaseDialog?.TryClose();
            accessDialog?.TryClose();
        }

        /// <summary>
        /// Any value other than 1 or 2 shows as Follow.
        /// </summary>
        private static string MoveName(int mode)
        {
            if (mode == 1) { return "Stay"; }
            if (mode == 2) { return "Wander"; }
            return "Follow";
        }

        /// <summary>
        /// Index 1 and any unexpected value show as Defensive.
        /// </summary>
        private static string StanceNameLocal(int value)
        {
            if (value == 0) { return "Passive"; }
            if (value == 2) { return "Aggressive"; }
            if (value == 3) { return "Protective"; }
            return "Defensive"; // default
        }
    }
}
