/*
 * Drives the companion command menu and its sub-dialogs end to end. A shift-click opens the
 * command dialog on the client, button clicks act on the server entity, and the tests read back
 * watched attributes, chat messages, in-game errors and which GUIs are open. Shared helpers claim
 * a companion, find an opened dialog by type, look up buttons by element key or visible text, and
 * send raw command packets. Many tests call host.Tick after a server-side change so the client
 * sees it before dialog text or GUI state is checked.
 */
using System;
using System.Linq;
using System.Text;
using GameStub;
using LorriVel.Commands;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace LorriVel.Tests;

public class CompanionDialogTests
{
    /// <summary>
    /// This is the error text each ownership-managing button (rename, release, access modes) must
    /// show to a non-owner.
    /// </summary>
    const string OwnerOnly = "Only the owner can change ownership settings.";
    static readonly Vec3d Beside = new(2.5, 4, 0.5);

    /// <summary>
    /// Joins the owner with a client and gets a claimed companion of the given code from
    /// CompanionAiTests.Claimed. It then ticks once so the claim's watched attributes reach the
    /// client before any dialog is opened.
    /// </summary>
    static (Player Owner, Entity Companion) Claimed(GameHost host, string code = "lorrivel:griffon-tamed-male")
    {
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var companion = CompanionAiTests.Claimed(host, owner, Beside.X, code);
        host.Tick();
        return (owner, companion);
    }

    /// <summary>
    /// Returns null when no dialog of that type is open and throws if two are open, so it also
    /// serves as an open/closed check.
    /// </summary>
    static T Dialog<T>(GameHost host) where T : GuiDialog => host.Client.GuiImpl.OpenedGuis.OfType<T>().SingleOrDefault();

    static FSWildsCommands OpenCommands(GameHost host, Player player, Entity companion)
    {
        // shift: true takes the command-menu path, not the claim path that a plain right-click
        // takes.
        host.Interact(player, companion, shift: true);
        return Dialog<FSWildsCommands>(host);
    }

    /// <summary>
    /// Tries the composer element key first, which is how icon buttons such as renameCompanion are
    /// addressed. It then falls back to the first button whose visible text matches.
    /// </summary>
    static GuiElementTextButton Button(GuiDialog dialog, string textOrKey)
        => dialog.SingleComposer.GetElement(textOrKey) as GuiElementTextButton
           ?? dialog.SingleComposer.ElementsOf<GuiElementTextButton>().First(b => b.Text == textOrKey);

    /// <summary>
    /// Builds a payload of one command byte followed by the UTF-8 text, so commands can be sent
    /// without the dialog. For example, command 40 with "Fang" gives the byte 40 followed by four
    /// text bytes.
    /// </summary>
    static void Packet(GameHost host, Entity companion, byte command, string text = "")
        => CompanionAiTests.Command(host, companion, new[] { command }.Concat(Encoding.UTF8.GetBytes(text)).ToArray());

    [Fact]
    public void C2_OwnerShiftClickOpensTheCommandDialog()
    {
        using var host = new GameHost();
        var (owner, griffon) = Claimed(host);

        var dialog = OpenCommands(host, owner, griffon);

        var composer = dialog.SingleComposer;
        var texts = composer.ElementsOf<GuiElementStaticText>().Select(t => t.Text).ToArray();
        // The header must show the owner, the tame's display name and type, and the default Follow
        // and Defensive modes written at claim time.
        Assert.All(new[] { "Owner:", "Lorri", "Tamed Griffon (male)", "Griffon", "Movement - Current: Follow", "Combat stance: Defensive" }, t => Assert.Contains(t, texts));
        var buttons = composer.ElementsOf<GuiElementTextButton>().Select(b => b.Text).ToArray();
        Assert.All(new[] { "Follow", "Stay", "Wander", "Passive", "Defensive", "Aggressive", "Protective", "Recall", "Access modes" }, t => Assert.Contains(t, buttons));
        // A fresh claim is PVE, so the PVE toggle starts on and PVP starts off; the two act as a
        // pair.
        Assert.True(composer.GetToggleButton("pvemode").On);
        Assert.False(composer.GetToggleButton("pvpmode").On);
        // The main menu's title bar is not blurred, unlike the rename dialog's title bar checked
        // at the end of this test.
        Assert.False(Assert.IsType<CompanionTitleBar>(composer.GetElement("companionTitleBar")).BackgroundBlurred);

        // Icons are generated and drawn during a tick, so one tick must pass before they are read.
        host.Tick();
        var icons = host.Client.GuiImpl.Icons.Generated;
        var drawn = host.Client.RenderImpl.Drawn;
        // The order matters: icon i must match drawn texture i and element key i in the loop
        // below.
        Assert.Equal(new[] { "rename-companion", "release-companion", "gender-male" }.Select(i => $"lorrivel:textures/gui/{i}.svg"), icons.Select(i => i.Asset.Location.ToString()));
        Assert.Equal(3, drawn.Count);
        foreach (var (key, i) in new[] { "renameCompanion", "releaseOwnership", "companionGender" }.Select((k, i) => (k, i)))
        {
            var bounds = composer.GetElement(key).Bounds;
            Assert.Equal(icons[i].Texture.TextureId, drawn[i].TextureId);
            // Each icon is centred on its button. For example, bounds at absX 100 with OuterWidth
            // 40 give a centre of 120, so an icon 20 wide must be drawn at X 110.
            Assert.Equal(bounds.absX + bounds.OuterWidth / 2, drawn[i].X + drawn[i].Width / 2);
            Assert.Equal(bounds.absY + bounds.OuterHeight / 2, drawn[i].Y + drawn[i].Height / 2);
        }

        Button(dialog, "renameCompanion").Click();
        Assert.True(Dialog<FswCompanionRename>(host).SingleComposer.ElementsOf<GuiElementDialogTitleBar>().Single().BackgroundBlurred);
    }

    /// <summary>
    /// At -1 the tame is never claimed, so the visitor is told to claim it first. At 1 the claim is
    /// private and the visitor is refused. At 0 the claim is public: the menu opens, but each of
    /// the three ownership buttons reports OwnerOnly and the menu stays open.
    /// </summary>
    [Theory]
    [InlineData(-1, "Claim this companion first with an empty-hand right-click.")]
    [InlineData(1, "This FS Wilds companion belongs to another player.")]
    [InlineData(0, null)]
    public void C2_AnotherPlayersShiftClickFollowsClaimAndAccess(int access, string error)
    {
        using var host = new GameHost();
        var visitor = host.JoinPlayer("uid-vel", "Vel");
        var owner = host.JoinPlayer("uid-lorri", "Lorri", withClient: false);
        var griffon = host.Spawn("lorrivel:griffon-tamed-female", Beside);
        if (access >= 0)
        {
            host.Interact(owner, griffon);
            // The owner's packet on channel 8610 carries byte 50 + access, for example 51 for
            // private; the non-owner test below checks that the stored access mode then equals
            // access.
            griffon.OnReceivedClientPacket(owner, 8610, new[] { (byte)(50 + access) });
            host.Tick();
        }

        var dialog = OpenCommands(host, visitor, griffon);

        if (error != null)
        {
            // A refused shift-click reports exactly one in-game error and opens no GUI at all.
            Assert.Equal(new[] { error }, host.Client.IngameErrors);
            Assert.Empty(host.Client.GuiImpl.OpenedGuis);
            return;
        }
        Button(dialog, "renameCompanion").Click();
        Button(dialog, "releaseOwnership").Click();
        Button(dialog, "Access modes").Click();
        Assert.Equal(new[] { OwnerOnly, OwnerOnly, OwnerOnly }, host.Client.IngameErrors);
        // The OwnerOnly refusals neither close the menu nor open the rename, release or access
        // dialogs.
        Assert.Equal(new GuiDialog[] { dialog }, host.Client.GuiImpl.OpenedGuis);
    }

    [Fact]
    public void C3_DialogButtonsCommandTheServerCompanion()
    {
        using var host = new GameHost();
        var (owner, griffon) = Claimed(host);
        var dialog = OpenCommands(host, owner, griffon);
        var composer = dialog.SingleComposer;

        // Each click must change the server entity and the dialog's dynamic text with no Tick in
        // between.
        Button(dialog, "Stay").Click();
        Assert.Equal(1, griffon.WatchedAttributes.GetInt("fswCompanionMoveMode"));
        Assert.Equal("Movement - Current: Stay", composer.GetDynamicText("movement").Text);
        Button(dialog, "Protective").Click();
        Assert.Equal(3, griffon.WatchedAttributes.GetInt("fswCompanionStance"));
        Assert.Equal("Combat stance: Protective", composer.GetDynamicText("stance").Text);
        // Switching PVP on also turns the paired PVE toggle off.
        composer.GetToggleButton("pvpmode").Toggle();
        Assert.Equal(1, griffon.WatchedAttributes.GetInt("fswCompanionPvpMode"));
        Assert.False(composer.GetToggleButton("pvemode").On);
        // The owner is moved 40 blocks away, so Recall must really bring the companion back to
        // within 3.5 blocks of the owner.
        owner.Entity.TeleportTo(new Vec3d(40.5, 4, 0.5));
        Button(dialog, "Recall").Click();
        Assert.True(griffon.Pos.XYZ.DistanceTo(owner.Entity.Pos.XYZ) < 3.5);

        // Skip(1) drops the claim confirmation; each command adds exactly one chat line, in click
        // order.
        Assert.Equal(new[] { "Companion command: Stay.", "Companion stance: Protective.", "Companion combat mode: PVP.", "Companion recalled." }, owner.Messages.Skip(1));
    }

    /// <summary>
    /// A public companion accepts command 1 from a visitor, and a private one refuses it. Commands
    /// 40, 41 and 51 are refused even when the companion is public; the checks show that none of
    /// them changes the owner, the access mode or the name.
    /// </summary>
    [Theory]
    [InlineData(0, 1, true)]
    [InlineData(1, 1, false)]
    [InlineData(0, 40, false)]
    [InlineData(0, 41, false)]
    [InlineData(0, 51, false)]
    public void NonOwnerCommandsNeedPublicAccessAndNeverManageOwnership(int access, byte command, bool accepted)
    {
        using var host = new GameHost();
        var visitor = host.JoinPlayer("uid-vel", "Vel");
        var owner = host.JoinPlayer("uid-lorri", "Lorri", withClient: false);
        var griffon = host.Spawn("lorrivel:griffon-tamed-male", Beside);
        host.Interact(owner, griffon);
        griffon.OnReceivedClientPacket(owner, 8610, new[] { (byte)(50 + access) });

        // The only client belongs to the visitor, so the packet comes from the visitor; the text
        // tail is what a rename would store.
        Packet(host, griffon, command, "Vel's");

        // Acceptance is detected only by the visitor getting any chat message, because a refused
        // command is silent.
        Assert.Equal(accepted, visitor.Messages.Any());
        Assert.Equal("uid-lorri", griffon.WatchedAttributes.GetString("fswCompanionOwnerUid"));
        Assert.Equal(access, griffon.WatchedAttributes.GetInt("fswCompanionAccessMode"));
        Assert.Null(griffon.WatchedAttributes.GetString("fswCompanionName"));
    }

    /// <summary>
    /// The menu is opened first, and only then is the bison mounted or made mortally wounded, so
    /// the refusal is checked when the command is sent, not when the menu opens.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CommandsAreRefusedWhileMountedOrIncapacitated(bool mounted)
    {
        using var host = new GameHost();
        var (owner, bison) = Claimed(host, "lorrivel:bison-tamed-female");
        var dialog = OpenCommands(host, owner, bison);
        if (mounted) host.Interact(owner, bison, selectionBoxIndex: 1);
        else bison.GetBehavior<EntityBehaviorMortallyWoundable>().HealthState = EnumMortallyWoundedState.MortallyWounded;

        Button(dialog, "Stay").Click();

        // The move mode stays at the Follow default of 0, and the owner has only the claim
        // message.
        Assert.Equal(0, bison.WatchedAttributes.GetInt("fswCompanionMoveMode"));
        Assert.Single(owner.Messages);
    }

    /// <summary>
    /// With PVP on, the damaging entity becomes the combat target. Switching back to PVE clears the
    /// target to 0 only when the attacker is a player; a creature target is kept.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PveDropsOnlyAPlayerTarget(bool byPlayer)
    {
        using var host = new GameHost();
        var (owner, griffon) = Claimed(host);
        var composer = OpenCommands(host, owner, griffon).SingleComposer;
        composer.GetToggleButton("pvpmode").Toggle();
        Entity attacker = byPlayer ? host.JoinPlayer("uid-vel", "Vel", withClient: false).Entity : host.Spawn("lorrivel:tame-ostrich-male", new Vec3d(4.5, 4, 0.5));
        // The damage source entity is what the companion records in fswCompanionCombatTargetId.
        griffon.ReceiveDamage(new DamageSource { Source = EnumDamageSource.Entity, Type = EnumDamageType.BluntAttack, SourceEntity = attacker }, 1);
        Assert.Equal(attacker.EntityId, griffon.WatchedAttributes.GetLong("fswCompanionCombatTargetId"));

        composer.GetToggleButton("pvemode").Toggle();

        Assert.Equal(0, griffon.WatchedAttributes.GetInt("fswCompanionPvpMode"));
        Assert.Equal(byPlayer ? 0 : attacker.EntityId, griffon.WatchedAttributes.GetLong("fswCompanionCombatTargetId"));
    }

    [Fact]
    public void C4_RenameDialogRenamesTheCompanion()
    {
        using var host = new GameHost();
        var (owner, wolf) = Claimed(host, "lorrivel:tame-direwolf-male");
        Button(OpenCommands(host, owner, wolf), "renameCompanion").Click();
        var rename = Dialog<FswCompanionRename>(host);
        var input = rename.SingleComposer.GetTextInput("nameinput");
        // The rename input is prefilled with the companion's current display name.
        Assert.Equal("Tame Dire Wolf (male)", input.Text);

        input.SetValue("Fang");
        Button(rename, "Rename").Click();

        Assert.Equal("Fang", wolf.WatchedAttributes.GetString("fswCompanionName"));
        Assert.Equal("Fang", wolf.GetBehavior<EntityBehaviorNameTag>().DisplayName);
        Assert.Equal("Companion renamed to Fang.", owner.Messages.Last());
        // A successful rename also closes the rename dialog.
        Assert.False(rename.IsOpened());
    }

    /// <summary>
    /// Each input goes through the dialog and then through raw packet 40, and both must store the
    /// same value. Surrounding spaces are trimmed, and blank input falls back to the default
    /// display name. Input longer than 32 characters is cut to its first 32, so the 36-character
    /// sample keeps up to "012345".
    /// </summary>
    [Theory]
    [InlineData("  Skyclaw  ", "Skyclaw")]
    [InlineData("   ", "Tamed Griffon (male)")]
    [InlineData("abcdefghijklmnopqrstuvwxyz0123456789", "abcdefghijklmnopqrstuvwxyz012345")]
    public void RenamePayloadIsTrimmedDefaultedAndCut(string typed, string stored)
    {
        using var host = new GameHost();
        var (owner, griffon) = Claimed(host);
        Button(OpenCommands(host, owner, griffon), "renameCompanion").Click();
        var rename = Dialog<FswCompanionRename>(host);
        rename.SingleComposer.GetTextInput("nameinput").SetValue(typed);
        Button(rename, "Rename").Click();
        Assert.Equal(stored, griffon.WatchedAttributes.GetString("fswCompanionName"));

        // Resending through a packet shows that the server applies the same trimming, defaulting
        // and cutting; the rules are not left to the dialog alone.
        Packet(host, griffon, 40, typed);

        Assert.Equal(stored, griffon.WatchedAttributes.GetString("fswCompanionName"));
    }

    [Fact]
    public void C5_ReleaseConfirmationNoKeepsAndYesReleases()
    {
        using var host = new GameHost();
        var (owner, griffon) = Claimed(host);
        // This is the key under which the client's entity ownership system lists this companion
        // while it is owned.
        string marker = "lorrivel-companion-" + griffon.EntityId;
        var ships = host.Client.Mods.GetModSystem<ModSystemEntityOwnership>().SelfOwnerShips;
        // The ownership listing is checked only after a second of run time, both here and after
        // the release.
        host.RunSeconds(1);
        Assert.Contains(marker, ships.Keys);
        var dialog = OpenCommands(host, owner, griffon);

        Button(dialog, "releaseOwnership").Click();
        // No must close only the confirmation, leaving the menu open and the owner unchanged.
        Button(Dialog<FswCompanionReleaseConfirm>(host), "No").Click();
        host.Tick();
        Assert.Equal(new GuiDialog[] { dialog }, host.Client.GuiImpl.OpenedGuis);
        Assert.Equal("uid-lorri", griffon.WatchedAttributes.GetString("fswCompanionOwnerUid"));

        Button(dialog, "releaseOwnership").Click();
        Button(Dialog<FswCompanionReleaseConfirm>(host), "Yes").Click();
        host.Tick();

        var attributes = griffon.WatchedAttributes;
        // Releasing removes the owner keys outright. It resets stance, move mode, PVP and access
        // to 0, 2, 0 and 0, which differ from the claim defaults of stance 1 and move mode 0.
        Assert.All(new[] { "ownedby", "fswCompanionOwnerUid", "fswCompanionOwnerName" }, key => Assert.False(attributes.HasAttribute(key)));
        Assert.Equal((0, 2, 0, 0), (attributes.GetInt("fswCompanionStance"), attributes.GetInt("fswCompanionMoveMode"), attributes.GetInt("fswCompanionPvpMode"), attributes.GetInt("fswCompanionAccessMode")));
        Assert.Equal("Companion ownership released. This tame can be claimed again.", owner.Messages.Last());
        // Yes closes both the confirmation and the command menu.
        Assert.Empty(host.Client.GuiImpl.OpenedGuis);
        host.RunSeconds(1);
        Assert.DoesNotContain(marker, ships.Keys);
    }

    [Fact]
    public void C6_AccessModesConfirmPrivateAndCancelKeepsIt()
    {
        using var host = new GameHost();
        var (owner, griffon) = Claimed(host);
        var dialog = OpenCommands(host, owner, griffon);
        Button(dialog, "Access modes").Click();
        var access = Dialog<FswCompanionAccessModes>(host).SingleComposer;
        // A fresh claim starts public.
        Assert.True(access.GetToggleButton("public").On);

        // Public and private work as a radio pair, so turning private on turns public off.
        access.GetToggleButton("private").Toggle();
        Assert.False(access.GetToggleButton("public").On);
        Button(Dialog<FswCompanionAccessModes>(host), "Confirm").Click();
        host.Tick();
        Assert.Equal(1, griffon.WatchedAttributes.GetInt("fswCompanionAccessMode"));
        Assert.Equal("Companion access: Private.", owner.Messages.Last());
        // Confirm closes the access dialog after applying the mode.
        Assert.Null(Dialog<FswCompanionAccessModes>(host));

        Button(dialog, "Access modes").Click();
        var again = Dialog<FswCompanionAccessModes>(host);
        Assert.True(again.SingleComposer.GetToggleButton("private").On);
        // Toggling public and then cancelling must change nothing: the mode stays 1, and no third
        // chat message appears.
        again.SingleComposer.GetToggleButton("public").Toggle();
        Button(again, "Cancel").Click();
        host.Tick();
        Assert.Equal(1, griffon.WatchedAttributes.GetInt("fswCompanionAccessMode"));
        Assert.Equal(2, owner.Messages.Count);
        Assert.False(again.IsOpened());
    }

    [Fact]
    public void C7_InfoTextShowsClaimHealthAndModes()
    {
        using var host = new GameHost();
        var owner = host.JoinPlayer("uid-lorri", "Lorri");
        var wolf = host.Spawn("lorrivel:griffon-juvenile-tamed-female", Beside);
        // Before claiming, the client info text starts with the unclaimed notice.
        Assert.StartsWith("FS Wilds companion: Unclaimed", host.ClientEntity(wolf).GetInfoText());

        host.Interact(owner, wolf);
        host.Tick();

        // Blank lines are dropped before the comparison; the lines must show full health, the
        // owner and the default modes set by the claim.
        Assert.Equal(new[] { "Health: 25 / 25", "Companion of Lorri", "Command: Follow", "Stance: Defensive", "Combat mode: PVE", "Shift + right-click: open command menu" },
            host.ClientEntity(wolf).GetInfoText().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void C8_NameTagTakesLangNameOrCustomNameAndOwnershipIsAdopted()
    {
        using var host = new GameHost();
        host.JoinPlayer("uid-lorri", "Lorri");
        var ostrich = host.Spawn("lorrivel:tame-ostrich-female", Beside);
        var ownedby = new TreeAttribute();
        ownedby.SetString("uid", "uid-lorri");
        ownedby.SetString("name", "Lorri");
        // Ownership is written only through the generic ownedby tree.
        ostrich.WatchedAttributes.SetAttribute("ownedby", ownedby);
        // After one tick the companion owner keys must have been copied from ownedby.
        host.Tick();

        Assert.Equal("uid-lorri", ostrich.WatchedAttributes.GetString("fswCompanionOwnerUid"));
        Assert.Equal("Lorri", ostrich.WatchedAttributes.GetString("fswCompanionOwnerName"));
        Assert.Equal("Tame Ostrich (female)", host.ClientEntity(ostrich).GetName());

        // The entity is created and spawned by hand so the custom name is set before it is spawned
        // and synced.
        var named = host.Server.Registry.CreateEntity(host.Server.WorldImpl.GetEntityType(new AssetLocation("lorrivel:tame-ostrich-male")));
        named.WatchedAttributes.SetString("fswCompanionName", "Dash");
        named.Pos.SetPos(Beside);
        host.Server.WorldImpl.SpawnEntity(named);
        host.Sync();
        Assert.Equal("Dash", host.ClientEntity(named).GetName());

        var cub = host.Spawn("lorrivel:griffon-cub-tamed", Beside);
        // The cub's name includes whatever gender it got, so the expected text is built from
        // fswGriffonGender.
        Assert.Equal($"Tamed Griffon Cub ({cub.WatchedAttributes.GetString("fswGriffonGender")})", host.ClientEntity(cub).GetName());
    }
}
