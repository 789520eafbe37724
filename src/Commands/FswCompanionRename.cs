/*
 * Lets the player type a new name for a companion and sends it to the companion entity as packet
 * 8610. The text box starts with the custom name from the watched attributes or, failing that, the
 * entity's own name. Every edit is kept in pendingName. Rename trims and bounds that text before
 * sending it; Cancel only closes.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorriVel.Commands
{
    /// <summary>
    /// Dialog for renaming a companion.
    /// </summary>
    public class FswCompanionRename : GuiDialog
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

        public FswCompanionRename(ICoreClientAPI capi, Entity companion) : base(capi)
        {
            this.companion = companion;
            this.pendingName = companion.WatchedAttributes.GetString("fswCompanionName");
            if (string.IsNullOrWhiteSpace(this.pendingName))
            {
                this.pendingName = companion.GetName();
            }
            this.SetupDialog();
        }

        private void SetupDialog()
        {
            ElementBounds bounds = ElementStdBounds.AutosizedMainDialog.WithAlignment(EnumDialogArea.CenterMiddle);
            ElementBounds bgBounds = ElementBounds.Fixed(0.0, 0.0, 390.0, 155.0);
            this.SingleComposer = this.capi.Gui
                .CreateCompo("lorrivel-companion-rename-" + this.companion.EntityId.ToString(), bounds)
                .AddShadedDialogBG(bgBounds)
                .AddDialogTitleBar("Rename companion", delegate { this.TryClose(); })
                .AddStaticText("Name", CairoFont.WhiteDetailText(), ElementBounds.Fixed(25.0, 58.0, 65.0, 30.0))
                .AddTextInput(ElementBounds.Fixed(90.0, 55.0, 270.0, 34.0),
                    delegate (string value)
                    {
                        this.pendingName = value;
                    },
                    CairoFont.WhiteDetailText(), "nameinput")
                .AddButton("Cancel", this.OnCancel, ElementBounds.Fixed(105.0, 105.0, 80.0, 34.0), EnumButtonStyle.Normal)
                .AddButton("Rename", this.OnRename, ElementBounds.Fixed(205.0, 105.0, 100.0, 34.0), EnumButtonStyle.Normal)
                .Compose();
            // The box is filled once composed, so pressing Rename without edits sends the current
            // name again.
            this.SingleComposer.GetTextInput("nameinput").SetValue(this.pendingName);
        }

        private bool OnRename()
        {
            // Blank input falls back to the entity's own name rather than an empty name. The cut
            // at 32 counts UTF-16 chars, not bytes, and happens before UTF-8 encoding.
            string text = (this.pendingName ?? "").Trim();
            if (text.Length == 0)
            {
                text = this.companion.GetName();
            }
            if (text.Length > 32)
            {
                text = text.Substring(0, 32);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            // The payload is command byte 40 followed by the UTF-8 name. For example, "Rex" gives
            // 3 bytes and a 4-byte payload starting with 40.
            byte[] payload = new byte[bytes.Length + 1];
            payload[0] = 40;
            Buffer.BlockCopy(bytes, 0, payload, 1, bytes.Length);
            base.capi.Network.SendEntityPacket(this.companion.EntityId, 8610, payload);
            TryClose();
            return true;
        }

        private bool OnCancel()
        {
            this.TryClose();
            return true;
        }

        private readonly Entity companion;
        private string pendingName;
    }
}
