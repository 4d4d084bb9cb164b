// The tests' one fixture: the plug-in loaded once, as the mod loader loads it, its log kept, and a fresh hosted
// session in the lobby for each test, played through the example's host.
using System.Security.Cryptography;
using CellMenu;
using GTFO.PersistentCheckpoint.Example;
using GTFO.PersistentCheckpoint.Persistence;
using Player;
using SNetwork;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTFO.PersistentCheckpoint.Tests;

internal static class Game
{
    private static readonly StringWriter Output = new();
    internal static readonly string Folder;
    internal static readonly PersistentCheckpointPlugin Plugin;
    internal static readonly string LoadLog;

    static Game()
    {
        Console.SetOut(TextWriter.Synchronized(Output));
        var config = Path.Combine(Path.GetTempPath(), $"persistent-checkpoint-tests-{Environment.ProcessId}");
        Folder = Path.Combine(config, "GTFO_PersistentCheckpoint", "checkpoints");
        Plugin = Host.LoadPlugin(config);
        LoadLog = Output.ToString();
    }

    internal static string Log => Output.ToString();
    internal static string[] Files => Directory.GetFiles(Folder, "*.pcp");
    internal static List<string> Warnings => GuiManager.PlayerLayer!.m_wardenIntel!.Shown;

    /// <summary>A new session in the lobby, no checkpoint saved, and the expedition selected with the seed.</summary>
    internal static void Lobby(int sessionSeed = 11)
    {
        Host.Quit();
        foreach (var file in Directory.GetFiles(Folder))
            File.Delete(file);
        Host.OpenLobby();
        CellBuildData.Revision = 1;
        SNet_CaptureBuffer.PassCount = 2;
        Host.Expedition.SkipLobby = false;
        Host.Expedition.LevelLayoutData = 42;
        Warnings.Clear();
        Output.GetStringBuilder().Clear();
        Host.SelectExpedition(sessionSeed);
    }

    /// <summary>Starts the level, plays, and lets the game capture its checkpoint (job 2); gives what was saved.</summary>
    internal static CheckpointSnapshot SaveInLevel(Action? play = null)
    {
        GS_Lobby.TryStartLevelTrigger();
        play?.Invoke();
        SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
        Host.Quit();
        return ResumeCoordinator.ActiveSnapshot!;
    }

    /// <summary>Back in the lobby: the host selects the expedition again with a fresh seed and sets the page up.</summary>
    internal static CM_TimedButton Reselect(Action<pActiveExpedition>? change = null)
    {
        GameStateManager.CurrentStateName = eGameStateName.Lobby;
        var package = RundownManager.GetActiveExpeditionData();
        package.sessionSeed = 99;
        change?.Invoke(package);
        RundownManager.Current.SetActiveExpedition(package, Host.Expedition);
        return Host.SetupLoadout();
    }

    /// <summary>Saves in level after play, then launches the resume from the lobby.</summary>
    internal static CheckpointSnapshot Resume(Action? play = null, Action? beforeLaunch = null)
    {
        var saved = SaveInLevel(play);
        Reselect();
        beforeLaunch?.Invoke();
        GS_Lobby.TryStartLevelTrigger();
        return saved;
    }

    /// <summary>Changes the saved file's payload and seals it again with its hash.</summary>
    internal static void Reseal(Func<byte[], byte[]> change)
    {
        var payload = change(File.ReadAllBytes(Files.Single())[..^32]);
        File.WriteAllBytes(Files.Single(), [.. payload, .. SHA256.HashData(payload)]);
    }

    internal static void Press(CM_TimedButton button) => button.OnBtnPressCallback!.Invoke(button.ID);

    internal static PlayerAgent Agent(ulong lookup)
        => SNet.Slots.SlottedPlayers.Single(player => player.Lookup == lookup).PlayerAgent!.TryCast<PlayerAgent>()!;

    internal static PlayerAmmoStorage Ammo(ulong lookup) => PlayerBackpackManager.Backpacks[lookup].AmmoStorage;
}
