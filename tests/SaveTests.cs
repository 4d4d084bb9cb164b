/*
 * xUnit tests that drive a simulated game through the lobby, level start and capture, then check
 * the checkpoint files on disk and the state of ResumeCoordinator. Game and Host set up players,
 * buttons, frames and quitting. Each test starts from Game.Lobby() and asserts on Game.Files,
 * Game.Warnings or the loaded snapshot.
 */
using GTFO.PersistentCheckpoint.Example;
using GTFO.PersistentCheckpoint.Persistence;
using SNetwork;
using UnityEngine;
using Xunit;

namespace GTFO.PersistentCheckpoint.Tests;

public sealed class SaveTests
{
    [Fact]
    public void ACheckpointCaptureInLevelSavesAFileThatLoadsBackEqual()
    {
        Game.Lobby();
        // The callback changes the clock, agent 1's damage values and a door before the capture,
        // so the snapshot has known values to check.
        var saved = Game.SaveInLevel(() =>
        {
            Clock.ExpeditionProgressionTime = 42f;
            Game.Agent(1).Damage.Health = 10f;
            Game.Agent(1).Damage.Infection = 0.25f;
            Host.DestroyDoor(Host.Door(2));
        });
        var file = Assert.Single(Game.Files);
        Assert.Equal(saved.Identity.GetFilename(), Path.GetFileName(file));
        // The file name must be 64 uppercase hex characters followed by the .pcp extension.
        Assert.Matches("^[0-9A-F]{64}\\.pcp$", Path.GetFileName(file));
        Assert.Equal((Host.HostSeed, 11, 42f), (saved.HostSeed, saved.SessionSeed, saved.ProgressionTime));
        Assert.Equal(Host.Expedition.GetChecksum(), saved.LevelChecksum);
        // StandardAmmo is rounded before the whole record is compared, so only its whole-number
        // value has to match.
        Assert.Equal(new CapturedPlayer(1, 0, false, true, 0.4f, 0.25f, 110f, 0f, 0f, 0f, 0f), saved.Players[0] with { StandardAmmo = MathF.Round(saved.Players[0].StandardAmmo) });
        Assert.Equal(3, saved.Passes[0].Count);
        Game.Reselect();
        var loaded = ResumeCoordinator.ActiveSnapshot!;
        List<CapturedPlayer> players = [];
        List<List<byte[]>> passes = [];
        // Players and Passes are lists, and record equality compares lists by reference. Both
        // sides get the same empty lists for this comparison, and the list contents are compared
        // element by element below.
        Assert.Equal(saved with { Players = players, Passes = passes }, loaded with { Players = players, Passes = passes });
        Assert.Equal(saved.Players, loaded.Players);
        Assert.Equal(saved.Passes, loaded.Passes);
    }

    [Fact]
    public void TheStoreRunsSavesAndDeletesInCallOrder()
    {
        Game.Lobby();
        var saved = Game.SaveInLevel();
        // A save followed by a delete of the same identity must leave no file once the queue is
        // flushed.
        CheckpointStore.EnqueueSave(saved with { ProgressionTime = 7f });
        CheckpointStore.EnqueueDelete(saved.Identity);
        CheckpointStore.Flush(TimeSpan.FromSeconds(3));
        Assert.Empty(Game.Files);
        // The reversed order, delete then save, must leave the saved file with progression time 7.
        CheckpointStore.EnqueueDelete(saved.Identity);
        CheckpointStore.EnqueueSave(saved with { ProgressionTime = 7f });
        CheckpointStore.Flush(TimeSpan.FromSeconds(3));
        Assert.Equal(7f, CheckpointStore.TryLoad(saved.Identity).Snapshot!.ProgressionTime);
    }

    /// <summary>
    /// Each case makes a capture that is not a checkpoint: a non-master peer, a skipped lobby,
    /// CaptureCheckpoint called directly, or a RESULT buffer instead of CHECKPOINT.
    /// </summary>
    [Theory]
    [InlineData("client")]
    [InlineData("skipLobby")]
    [InlineData("invalidBuffer")]
    [InlineData("otherBuffer")]
    public void CapturesThatAreNoCheckpointStayOffTheDisk(string kind)
    {
        Game.Lobby();
        GS_Lobby.TryStartLevelTrigger();
        SNet.IsMaster = kind != "client";
        Host.Expedition.SkipLobby = kind == "skipLobby";
        if (kind == "invalidBuffer")
            ResumeCoordinator.CaptureCheckpoint();
        else
            SNet.Capture.CaptureGameState(kind == "otherBuffer" ? eBufferType.RESULT : eBufferType.CHECKPOINT);
        Host.Quit();
        Assert.Empty(Game.Files);
    }

    [Fact]
    public void CreateCheckpointStoresTheHostsEyePositionAndSaves()
    {
        Game.Lobby();
        Host.SetupLoadout();
        var create = Host.Button(Host.CreateButton);
        Assert.False(create.IsVisible);
        GS_Lobby.TryStartLevelTrigger();
        Host.Frames(1);
        Assert.True(create.IsVisible);
        Assert.True(create.IsEnabled);
        Assert.Equal("CREATE CHECKPOINT", create.m_btnText.text);
        // The eye position set here must become the checkpoint's StoredPosition when the button is
        // pressed.
        Game.Agent(1).EyePosition = new Vector3(1f, 2f, 3f);
        Game.Press(create);
        Host.Quit();
        Assert.Equal(new Vector3(1f, 2f, 3f), CheckpointManager.Current!.StoredPosition);
        Assert.Single(Game.Files);
    }

    [Theory]
    [InlineData("capturing")]
    [InlineData("recalling")]
    [InlineData("migrating")]
    [InlineData("recallPending")]
    public void CreateCheckpointIsDisabledWhileTheGameIsBusy(string busy)
    {
        Game.Lobby();
        // The recallPending case enters through Game.Resume and sets none of the three busy flags
        // below. Each other case sets exactly one flag.
        if (busy == "recallPending")
            Game.Resume();
        else
            GS_Lobby.TryStartLevelTrigger();
        SNet.Capture.IsCapturing = busy == "capturing";
        SNet.Capture.IsRecalling = busy == "recalling";
        SNet.MasterManagement.IsMigrating = busy == "migrating";
        Host.SetupLoadout();
        var create = Host.Button(Host.CreateButton);
        Assert.True(create.IsVisible);
        Assert.False(create.IsEnabled);
        Game.Press(create);
        // The flags are cleared before quitting. Exactly one file is expected only in the
        // recallPending case.
        SNet.Capture.IsCapturing = SNet.Capture.IsRecalling = SNet.MasterManagement.IsMigrating = false;
        Host.Quit();
        Assert.Equal(busy == "recallPending", Game.Files.Length == 1);
        // Pressing the disabled button must not raise any CHECKPOINT warning.
        Assert.Empty(Game.Warnings.Where(warning => warning.StartsWith("CHECKPOINT")));
    }

    [Fact]
    public void CreateCheckpointWaitsForPlayersStillSyncing()
    {
        Game.Lobby();
        // A remote player still in Joining mode must block checkpoint creation.
        Host.AddPlayer(3, "Remote", 2, isBot: false).Session.mode = eReplicationMode.Joining;
        GS_Lobby.TryStartLevelTrigger();
        Host.SetupLoadout();
        Game.Press(Host.Button(Host.CreateButton));
        Host.Quit();
        // The warning text is matched exactly, line break included, and it must be the only
        // warning.
        Assert.Equal(["CHECKPOINT NOT CREATED\nWAIT FOR PLAYERS TO FINISH SYNCING"], Game.Warnings);
        Assert.Empty(Game.Files);
    }

    [Fact]
    public void ExpeditionSuccessDeletesTheSaveAndClearsResume()
    {
        Game.Lobby();
        Game.SaveInLevel();
        // Reaching expedition success must delete the save and clear both the active snapshot and
        // the resume selection.
        GS_ExpeditionSuccess.Enter();
        Host.Quit();
        Assert.Empty(Game.Files);
        Assert.Null(ResumeCoordinator.ActiveSnapshot);
        Assert.False(ResumeCoordinator.ResumeSelected);
    }
}
