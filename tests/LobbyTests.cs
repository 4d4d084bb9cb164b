/*
 * Tests the lobby half of a resume. Game.SaveInLevel leaves a checkpoint on disk, and
 * Game.Reselect selects the expedition again with session seed 99 and sets the loadout page up;
 * the returned resume button is then checked for visibility, enablement and text. A usable save
 * arms the resume, so the active expedition data goes back to the saved seed; when nothing is
 * offered or the save is unusable, seed 99 stays. Each test begins with Game.Lobby, which deletes
 * the saved files, so one test's checkpoint never reaches another.
 */
using GameData;
using GTFO.PersistentCheckpoint.Example;
using GTFO.PersistentCheckpoint.Persistence;
using SNetwork;
using Xunit;

namespace GTFO.PersistentCheckpoint.Tests;

public sealed class LobbyTests
{
    /// <summary>
    /// Opening of the button text for a save that cannot be resumed; the reason follows it in a
    /// smaller size.
    /// </summary>
    private const string Unavailable = "<color=#FF8050>CHECKPOINT UNAVAILABLE</color>";

    [Fact]
    public void HostIsOfferedTheSavedCheckpoint()
    {
        Game.Lobby(11);
        var saved = Game.SaveInLevel();
        var button = Game.Reselect();
        Assert.True(button.IsVisible);
        Assert.True(button.IsEnabled);
        // Ticked box, then the save time: UTC ticks turned into local time and printed in the
        // short date-and-time "g" format.
        Assert.Equal($"[X] RESUME CHECKPOINT  <size=65%>{new DateTime(saved.SavedAtUtcTicks, DateTimeKind.Utc).ToLocalTime():g}</size>",
            button.m_btnText.text);
        // Game.Lobby selected seed 11 and Reselect set 99, so 11 here shows the saved seed
        // replaced the fresh one.
        Assert.Equal(11, RundownManager.GetActiveExpeditionData().sessionSeed);
        // A second Setup reuses both buttons.
        Host.SetupLoadout();
        Assert.Same(button, Host.Button(Host.ResumeButton));
    }

    [Fact]
    public void NothingIsOfferedWithoutASaveOrToAClient()
    {
        Game.Lobby();
        Assert.False(Host.SetupLoadout().IsVisible);
        Game.SaveInLevel();
        SNet.IsMaster = false;
        Assert.False(Game.Reselect().IsVisible);
        Assert.Equal(99, RundownManager.GetActiveExpeditionData().sessionSeed);
    }

    [Fact]
    public void AnExpeditionThatSkipsTheLobbyIsLeftAlone()
    {
        Game.Lobby();
        Game.SaveInLevel();
        Host.Expedition.SkipLobby = true;
        Assert.False(Game.Reselect().IsVisible);
        Assert.Equal(99, RundownManager.GetActiveExpeditionData().sessionSeed);
        Assert.Equal(string.Empty, ResumeCoordinator.ActiveExpeditionKey);
    }

    [Theory]
    [InlineData("build", "saved build 1, current build 2")]
    [InlineData("host", "checkpoint belongs to a different host")]
    [InlineData("slots", "checkpoint needs 6 character slots, current lobby has 4")]
    [InlineData("checksum", "saved level checksum")]
    [InlineData("integrity", "checkpoint integrity check failed")]
    [InlineData("magic", "checkpoint magic is invalid")]
    [InlineData("format", "checkpoint format is unsupported")]
    [InlineData("trailing", "checkpoint contains trailing payload data")]
    [InlineData("truncated", "Unable to read beyond the end of the stream.")]
    [InlineData("string", "Invalid string byte count: 5000.")]
    [InlineData("count", "Invalid packet count: 2000000.")]
    [InlineData("copied", "checkpoint expedition identity does not match its file")]
    [InlineData("renamed", "checkpoint mission names do not match the selected mission")]
    public void AnUnusableSaveIsShownUnavailableWithItsReason(string change, string reason)
    {
        Game.Lobby();
        // For "slots" a sixth player joins during play, so the save asks for six slots while the
        // lobby has four.
        var saved = Game.SaveInLevel(() => { if (change == "slots") Host.AddPlayer(6, "Sixth", 5, isBot: true); });
        Action<pActiveExpedition>? select = null;
        switch (change)
        {
            case "build": CellBuildData.Revision = 2; break;
            case "host": select = package => package.hostIDSeed++; break;
            case "checksum": Host.Expedition.LevelLayoutData++; break;
            // Flips every bit of byte 40 without resealing, so the stored SHA-256 no longer
            // matches.
            case "integrity": File.WriteAllBytes(Game.Files[0], File.ReadAllBytes(Game.Files[0]).Select((b, i) => i == 40 ? (byte)~b : b).ToArray()); break;
            // The Reseal cases rehash the changed payload, so they pass the integrity check and
            // fail on the check their reason names; "truncated" drops the last 4 bytes and "count"
            // writes 2,000,000 over the payload's last 4.
            case "magic": Game.Reseal(payload => { payload[0] ^= 1; return payload; }); break;
            case "format": Game.Reseal(payload => { payload[8]++; return payload; }); break;
            case "trailing": Game.Reseal(payload => [.. payload, 0]); break;
            case "truncated": Game.Reseal(payload => payload[..^4]); break;
            case "string": Game.Reseal(payload => { BitConverter.TryWriteBytes(payload.AsSpan(16), 5000); return payload; }); break;
            case "count": Game.Reseal(payload => { BitConverter.TryWriteBytes(payload.AsSpan(payload.Length - 4), 2_000_000); return payload; }); break;
            case "copied":
                // The file is copied under the name of expedition Local_7_TierB_3 and index 3 is
                // selected, so the file found for that selection holds the first expedition's
                // identity.
                File.Copy(Game.Files[0], Path.Combine(Game.Folder, (saved.Identity with { ExpeditionKey = "Local_7_TierB_3" }).GetFilename()));
                select = package => package.expeditionIndex = 3;
                break;
            case "renamed":
                // The mission is renamed and the save copied under the new name, while its
                // contents keep the old names.
                Host.Expedition.Descriptive.PublicName = "Another Expedition";
                File.Copy(Game.Files[0], Path.Combine(Game.Folder, (saved.Identity with { ExpeditionName = "Another Expedition" }).GetFilename()));
                break;
        }
        var button = Game.Reselect(select);
        Assert.True(button.IsVisible);
        Assert.False(button.IsEnabled);
        Assert.StartsWith(Unavailable, button.m_btnText.text);
        Assert.Contains(reason, button.m_btnText.text);
        // An unusable save never brings the saved seed back.
        Assert.Equal(99, RundownManager.GetActiveExpeditionData().sessionSeed);
    }

    [Theory]
    [InlineData("Local_x", "The Example Expedition", "local rundown key is invalid")]
    [InlineData("Local_007", "The Example Expedition", "local rundown data is unavailable")]
    [InlineData("Local_7", " ", "rundown or expedition name is empty")]
    public void ASelectionWithoutAnIdentityShowsWhy(string rundownKey, string expeditionName, string reason)
    {
        // No save is made here; the changed rundown key or name alone stops an identity from being
        // built, and the text is exactly the prefix plus the reason at 55%.
        Game.Lobby();
        Host.Expedition.Descriptive.PublicName = expeditionName;
        var button = Game.Reselect(package => package.rundownKey.data = rundownKey);
        Assert.Equal($"{Unavailable}  <size=55%>{reason}</size>", button.m_btnText.text);
    }

    [Theory]
    [InlineData("Title", 0u, "text:Title")]
    [InlineData(" ", 77u, "loc:77")]
    [InlineData(null, 0u, "block:RundownBlock")]
    public void TheRundownIsNamedByTitleThenLocalisationIdThenBlock(string? title, uint id, string expected)
    {
        // A title of only spaces counts as missing and falls through to the localisation id; a
        // null title with a zero id falls through to the block name.
        Game.Lobby();
        Host.Rundown.StorytellingData.Title = new LocalizedText { UntranslatedText = title, Id = id };
        Assert.Equal(expected, Game.SaveInLevel().RundownName);
    }

    [Fact]
    public void HoldingResumeSwitchesBetweenTheSavedAndTheFreshSeeds()
    {
        Game.Lobby(11);
        Game.SaveInLevel();
        var button = Game.Reselect();
        // Each press toggles the box; after a frame, unticked gives the fresh seed 99 and ticked
        // brings back the saved 11.
        Game.Press(button);
        Host.Frames(1);
        Assert.Equal(99, RundownManager.GetActiveExpeditionData().sessionSeed);
        Assert.StartsWith("[ ] RESUME CHECKPOINT", button.m_btnText.text);
        Game.Press(button);
        Host.Frames(1);
        Assert.Equal(11, RundownManager.GetActiveExpeditionData().sessionSeed);
        Assert.StartsWith("[X] RESUME CHECKPOINT", button.m_btnText.text);
        // The third press is read without a frame, and the fresh host and session seeds are
        // already in place; the snapshot stays loaded though unticked.
        Game.Press(button);
        var fresh = RundownManager.GetActiveExpeditionData();
        Assert.Equal((Host.HostSeed, 99), (fresh.hostIDSeed, fresh.sessionSeed));
        Assert.NotNull(ResumeCoordinator.ActiveSnapshot);
    }

    [Fact]
    public void LaunchQueuesTheRecallOrDeletesTheOldSave()
    {
        Game.Lobby();
        var saved = Game.SaveInLevel();
        Game.Reselect();
        Assert.True(GS_Lobby.TryStartLevelTrigger());
        // Launching with the box ticked queues the loaded snapshot itself as the pending recall.
        Assert.Same(ResumeCoordinator.ActiveSnapshot, ResumeCoordinator.PendingRecall);
        Assert.Equal(saved.ProgressionTime, ResumeCoordinator.PendingRecall!.ProgressionTime);
        Game.Press(Game.Reselect());
        // Unticked and outside the Lobby state, the launch is refused and the save survives the
        // quit.
        GameStateManager.CurrentStateName = eGameStateName.Offline;
        Assert.False(GS_Lobby.TryStartLevelTrigger());
        Host.Quit();
        Assert.Single(Game.Files);
        GameStateManager.CurrentStateName = eGameStateName.Lobby;
        Assert.True(GS_Lobby.TryStartLevelTrigger());
        // An unticked launch from the Lobby state removes the old save once Host.Quit has run, and
        // leaves no pending recall.
        Host.Quit();
        Assert.Empty(Game.Files);
        Assert.Null(ResumeCoordinator.PendingRecall);
    }
}
