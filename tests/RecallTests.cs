/*
 * Follows a resumed launch into the level: Game.Resume saves after play, reselects and launches,
 * and Host.Frames then runs frames while the tests watch warnings, door states, the clock, the log
 * and SNet.Sent. PlayAndDestroyDoor leaves the save at progression time 42 with door 2 destroyed,
 * so a level still at clock 0 with that door closed shows nothing was recalled. The tests cover
 * waiting for every player to be InLevel, door preparation ahead of the recall, cancelling on a
 * mismatch or on leaving the level, hard-syncing remote humans one by one, and the canonical
 * recall restoring health, infection and ammo.
 */
using GTFO.PersistentCheckpoint.Example;
using GTFO.PersistentCheckpoint.Persistence;
using HarmonyLib;
using LevelGeneration;
using SNetwork;
using Xunit;

namespace GTFO.PersistentCheckpoint.Tests;

public sealed class RecallTests
{
    private static void PlayAndDestroyDoor()
    {
        Clock.ExpeditionProgressionTime = 42f;
        Host.DestroyDoor(Host.Door(2));
    }

    /// <summary>
    /// Marks each slotted player InLevel, the state the recall waits for.
    /// </summary>
    private static void AllInLevel()
    {
        foreach (var player in SNet.Slots.SlottedPlayers)
            GameStateManager.PlayerStates[player.Lookup] = eGameStateName.InLevel;
    }

    [Fact]
    public void TheSavedStateIsRecalledOnceEveryoneIsInLevel()
    {
        Game.Lobby();
        Host.AddPlayer(3, "Remote", 2, isBot: false);
        Game.Resume(PlayAndDestroyDoor);
        var file = File.ReadAllBytes(Game.Files[0]);
        // The remote player is not InLevel yet, so 50 frames pass with no warning.
        Host.Frames(50);
        Assert.Empty(Game.Warnings);
        AllInLevel();
        Host.Frames(1);
        Assert.Equal(["TEMPORAL INSTABILITY DETECTED\nRESTORING TIMELINE...\nEL PSY KONGROO"], Game.Warnings);
        // Timeline: the warning comes on the first frame after everyone is InLevel, door 2 is
        // destroyed within 31 more frames, and the clock is still 0 six frames later and 42 after
        // six more, so doors are prepared before progression is recalled.
        Host.Frames(28);
        Assert.Equal(eDoorStatus.Closed, Host.DoorState(Host.Door(2)));
        Host.Frames(3);
        Assert.Equal(eDoorStatus.Destroyed, Host.DoorState(Host.Door(2)));
        Assert.Equal(eDoorStatus.Closed, Host.DoorState(Host.Door(1)));
        // A capture while the doors settle is not saved.
        SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
        Host.Frames(6);
        Assert.Equal(0f, Clock.ExpeditionProgressionTime);
        Host.Frames(6);
        Assert.Equal(42f, Clock.ExpeditionProgressionTime);
        // Neither the restore's nor the canonical recall's own captures reach the disk.
        Host.Frames(100);
        Host.Quit();
        Assert.Contains("Captured and recalled canonical checkpoint", Game.Log);
        Assert.Equal(file, File.ReadAllBytes(Game.Files[0]));
    }

    [Theory]
    [InlineData("names", "Current mission names do not match the saved checkpoint.")]
    [InlineData("checksum", "Generated level checksum")]
    [InlineData("slots", "checkpoint needs 4 character slots, current lobby has 3")]
    [InlineData("passes", "Checkpoint has 2 capture passes, game expects 3.")]
    public void ALevelUnlikeTheSaveCancelsTheRecall(string change, string error)
    {
        Game.Lobby();
        Game.Resume(PlayAndDestroyDoor);
        // Each change breaks one thing the level is compared with: the mission name, the local
        // checksum, three slots where the save needs four, or three capture passes where
        // Game.Lobby set two.
        switch (change)
        {
            case "names": Host.Expedition.Descriptive.PublicName = "Another Expedition"; break;
            case "checksum": SNet.LocalPlayer!.Session.levelChecksum++; break;
            case "slots": SNet.Slots.CharacterSlots = new SNet_Player[3]; break;
            case "passes": SNet_CaptureBuffer.PassCount = 3; break;
        }
        Host.Frames(100);
        Assert.Contains(error, Game.Log);
        Assert.Null(ResumeCoordinator.PendingRecall);
        // Neither the clock nor door 2 changes, so the cancel also comes ahead of door
        // preparation.
        Assert.Equal(0f, Clock.ExpeditionProgressionTime);
        Assert.Equal(eDoorStatus.Closed, Host.DoorState(Host.Door(2)));
    }

    [Fact]
    public void LeavingTheLevelAfterDoorPreparationCancelsTheRecall()
    {
        Game.Lobby();
        Game.Resume(PlayAndDestroyDoor);
        // Door 2 is already destroyed after 33 frames, so leaving now falls in door preparation.
        Host.Frames(33);
        Assert.Equal(eDoorStatus.Destroyed, Host.DoorState(Host.Door(2)));
        GameStateManager.CurrentStateName = eGameStateName.Lobby;
        Host.Frames(1);
        Assert.Contains("Cancelled pending checkpoint recall after leaving InLevel during door preparation.", Game.Log);
        Assert.Null(ResumeCoordinator.PendingRecall);
        Assert.Equal(0f, Clock.ExpeditionProgressionTime);
    }

    private static bool SkipRecall() => false;

    [Fact]
    public void ARecallThatLeavesTheClockClearsTheBuffer()
    {
        // A prefix returning false makes Harmony skip RecallGameState, so the recall returns with
        // the clock unrestored; the finally block removes only this id's patches so later tests
        // get the real method.
        var harmony = new Harmony("tests.recall");
        harmony.Patch(AccessTools.Method(typeof(SNet_Capture), nameof(SNet_Capture.RecallGameState)),
            prefix: new HarmonyMethod(typeof(RecallTests), nameof(SkipRecall)));
        try
        {
            Game.Lobby();
            Game.Resume(() => Clock.ExpeditionProgressionTime = 42f);
            Host.Frames(50);
        }
        finally
        {
            harmony.UnpatchAll("tests.recall");
        }
        Assert.Contains("Checkpoint recall returned without restoring progression time 42.00", Game.Log);
        // The checkpoint buffer is invalidated and no canonical recall follows.
        Assert.False(SNet.Capture.m_buffers[(int)eBufferType.CHECKPOINT].isValid);
        Assert.DoesNotContain("canonical", Game.Log);
    }

    [Fact]
    public void ASavedDoorPacketOfAnotherSizeIsSkipped()
    {
        Game.Lobby();
        var saved = Game.SaveInLevel(PlayAndDestroyDoor);
        // Every packet of the first pass gets one extra zero byte and the second pass is emptied;
        // the save is queued and Host.Quit lets it reach the file before the relaunch.
        CheckpointStore.EnqueueSave(saved with { Passes = [[.. saved.Passes[0].Select(packet => (byte[])[.. packet, 0])], []] });
        Host.Quit();
        Game.Reselect();
        GS_Lobby.TryStartLevelTrigger();
        Host.Frames(50);
        Assert.Contains("Skipping door preparation for Door 2: saved door packet size does not match the current game.", Game.Log);
        Assert.Equal(eDoorStatus.Closed, Host.DoorState(Host.Door(2)));
        // Only door preparation is skipped; the clock is still recalled to 42.
        Assert.Equal(42f, Clock.ExpeditionProgressionTime);
    }

    /// <summary>
    /// Only the first row, host plus recall plus Destroyed, repairs; dropping any one of the three
    /// leaves every repair check false.
    /// </summary>
    [Theory]
    [InlineData(true, true, eDoorStatus.Destroyed, true)]
    [InlineData(false, true, eDoorStatus.Destroyed, false)]
    [InlineData(true, false, eDoorStatus.Destroyed, false)]
    [InlineData(true, true, eDoorStatus.Open, false)]
    public void ARecalledDestroyedDoorIsRepairedOnTheHost(bool master, bool recall, eDoorStatus status, bool repaired)
    {
        Game.Lobby();
        GS_Lobby.TryStartLevelTrigger();
        var door = Host.Door(2);
        SNet.IsMaster = master;
        door.OnSyncDoorStateChange(new pDoorState { status = status }, recall);
        var destruction = door.m_destructionComp!.TryCast<LG_WeakDoor_Destruction>()!;
        Assert.Equal(repaired, destruction.SkinnedDoorEnabled);
        Assert.Equal(repaired, destruction.m_destructionController!.IsExploded);
        Assert.Equal(repaired, door.m_doorBladeCuller!.UsesDestroyedRenderLists);
        Assert.Equal(repaired ? 1 : 0, door.m_doorBladeCuller.ForcedUpdates);
        if (repaired)
            Assert.True(destruction.m_isDestroyed && door.Gate!.HasBeenOpenedDuringPlay && door.Gate.IsTraversable);
    }

    [Fact]
    public void EachRemoteHumanIsHardSyncedInTurn()
    {
        Game.Lobby();
        Host.AddPlayer(3, "Remote", 2, isBot: false);
        Host.AddPlayer(4, "Other", 3, isBot: false);
        Game.Resume(beforeLaunch: AllInLevel);
        Host.Frames(100);
        var log = Game.Log;
        // A DropIn buffer goes to each remote human in the order they joined, and Remote completes
        // before Other starts.
        Assert.Equal(["buffer DropIn to Remote", "buffer DropIn to Other"], SNet.Sent.Where(sent => sent.StartsWith("buffer DropIn")));
        Assert.True(log.IndexOf("Checkpoint hard-sync completed for Remote (3)") < log.IndexOf("Started checkpoint hard-sync for Other (4)"));
        Assert.Contains("Checkpoint hard-sync completed for Other (4)", log);
        Assert.Contains("Captured and recalled canonical checkpoint", log);
    }

    [Fact]
    public void HardSyncSkipsAPlayerWhoLeftAndGivesUpOnOneWhoNeverSyncs()
    {
        Game.Lobby();
        var leaver = Host.AddPlayer(3, "Leaver", 2, isBot: false);
        Host.AddPlayer(4, "Stuck", 3, isBot: false);
        Game.Resume(beforeLaunch: AllInLevel);
        // The player at index 3 loses its agent and Leaver leaves the session hub after 35 frames;
        // the test then expects Leaver skipped and Stuck given up on.
        SNet.Slots.SlottedPlayers[3].PlayerAgent = null;
        Host.Frames(35);
        leaver.IsInSessionHub = false;
        Host.Frames(250);
        Assert.Contains("Skipping checkpoint hard-sync for Leaver (3): player disconnected.", Game.Log);
        Assert.Equal("CHECKPOINT SYNC FAILED: Stuck\nLEAVE AND REJOIN", Game.Warnings.Last());
        Assert.DoesNotContain("Captured and recalled canonical", Game.Log);
    }

    [Fact]
    public void TheCanonicalRecallRestoresResourcesAndRecallsEveryone()
    {
        Game.Lobby();
        Host.AddPlayer(3, "Remote", 2, isBot: false);
        // Play saves health 10 and infection 0.25; before launch they become 25 and 0 and the
        // bot's clip 200, so the values after 100 frames come from the save.
        Game.Resume(() => { Game.Agent(1).Damage.Health = 10f; Game.Agent(1).Damage.Infection = 0.25f; }, () =>
        {
            AllInLevel();
            Game.Agent(1).Damage.Health = 25f;
            Game.Agent(1).Damage.Infection = 0f;
            Game.Ammo(2).StandardAmmo.ClipRounds = 200;
        });
        Host.Frames(100);
        Assert.Equal(10f, Game.Agent(1).Damage.Health, 3);
        Assert.Equal(0.25f, Game.Agent(1).Damage.Infection, 3);
        // Saved totals of 110 less the clip for the host, to no less than 0 for its bot, whole for a remote player.
        Assert.Equal(100f, Game.Ammo(1).StandardAmmo.AmmoInPack, 1);
        Assert.Equal(0f, Game.Ammo(2).StandardAmmo.AmmoInPack);
        Assert.Equal(110f, Game.Ammo(3).StandardAmmo.AmmoInPack, 1);
        // Apart from DropIn buffers, the host sends in this order the force-start command, session
        // data to Remote, the CHECKPOINT buffer to all and the recall command.
        Assert.Equal(["session command ForceStartPlaying", "session data to Remote", "buffer CHECKPOINT to all",
            "buffer command CHECKPOINT_RECALL for CHECKPOINT to all"], SNet.Sent.Where(sent => !sent.Contains("DropIn")));
        Assert.Equal(2, CheckpointManager.Current!.Reloads);
    }

    [Fact]
    public void TheCanonicalRecallGivesUpOnPlayersNeverReady()
    {
        Game.Lobby();
        Host.AddPlayer(3, "Remote", 2, isBot: false);
        // Remote's backpack is removed before launch: its hard-sync still completes, but the
        // canonical recall gives up with an incomplete warning.
        Game.Resume(beforeLaunch: () => { AllInLevel(); Player.PlayerBackpackManager.Backpacks.Remove(3); });
        Host.Frames(300);
        Assert.Contains("Checkpoint hard-sync completed for Remote (3)", Game.Log);
        Assert.Equal("CHECKPOINT SYNC INCOMPLETE: Remote\nLEAVE AND REJOIN", Game.Warnings.Last());
        Assert.DoesNotContain("Captured and recalled canonical", Game.Log);
    }
}
