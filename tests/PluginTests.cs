/*
 * Tests the plug-in's lifetime as Game loads it once: the load log line, the checkpoint folder, a
 * hidden controller kept across loads, the seven Harmony patches owned by its Guid, the loadout
 * buttons, unloading with a save still queued, and what a save records about slot count and
 * LobbyExpansion.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using GTFO.PersistentCheckpoint.Example;
using GTFO.PersistentCheckpoint.Persistence;
using HarmonyLib;
using SNetwork;
using UnityEngine;
using Xunit;

namespace GTFO.PersistentCheckpoint.Tests;

public sealed class PluginTests
{
    /// <summary>
    /// Counts only methods whose patch owners include the plug-in's Guid, so patches made under
    /// other Harmony ids in the tests are left out.
    /// </summary>
    private static int PatchCount() => Harmony.GetAllPatchedMethods()
        .Count(method => Harmony.GetPatchInfo(method).Owners.Contains(PersistentCheckpointPlugin.Guid));

    [Fact]
    public void LoadStartsTheFolderTheControllerAndThePatches()
    {
        Game.Lobby();
        Assert.Contains("[Info: GTFO Persistent Checkpoint] Loaded GTFO Persistent Checkpoint 1.0.0. LobbyExpansion: not present", Game.LoadLog);
        Assert.True(Directory.Exists(Game.Folder));
        var controller = GameObject.Find("GTFO_PersistentCheckpoint")!;
        Assert.Equal(HideFlags.HideAndDontSave, controller.hideFlags);
        Assert.True(controller.KeptOnLoad);
        Assert.Equal(7, PatchCount());
        // The loadout page's Setup is patched and the controller builds the buttons on the second frame.
        var page = new GameObject("Page").AddComponent<CM_PageLoadout>();
        page.Setup();
        Host.Frames(1);
        Assert.Empty(page.GetComponentsInChildren<CM_TimedButton>(true));
        Host.Frames(1);
        Assert.Equal(new[] { Host.ResumeButton, Host.CreateButton },
            page.GetComponentsInChildren<CM_TimedButton>(true).Select(button => button.gameObject.name));
        // Destroyed so that later searches over the live objects don't meet this page.
        UnityEngine.Object.Destroy(page.gameObject);
    }

    [Fact]
    public void QuitAndUnloadFinishQueuedWrites()
    {
        Game.Lobby();
        var saved = Game.SaveInLevel();
        Assert.Equal(0f, CheckpointStore.TryLoad(saved.Identity).Snapshot!.ProgressionTime);
        Clock.ExpeditionProgressionTime = 5f;
        // A second capture at progression time 5 is queued; reading 5 after Unload shows the
        // queued write finished before Unload returned.
        SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
        Assert.True(Game.Plugin.Unload());
        Assert.Equal(5f, CheckpointStore.TryLoad(saved.Identity).Snapshot!.ProgressionTime);
        Assert.Equal(0, PatchCount());
        // Loaded again for the other tests; the second controller gives way to the first.
        Game.Plugin.Load();
        Assert.Equal(7, PatchCount());
    }

    [Fact]
    public void SaveRecordsTheSlotsItNeedsAndLobbyExpansion()
    {
        Game.Lobby();
        var sixth = Host.AddPlayer(6, "Sixth", 5, isBot: true);
        Host.Frames(1);
        // The sixth player leaves the slotted list after one frame, yet the save still asks for
        // six slots.
        SNet.Slots.SlottedPlayers.Remove(sixth);
        // LobbyExpansion is faked by a plug-in entry whose instance is a Harmony object, so the
        // saved version is the Harmony assembly's; finally removes the entry for later tests.
        IL2CPPChainloader.Instance.Plugins[LobbyCompatibility.PluginGuid] = new PluginInfo { Instance = new Harmony("lobby") };
        var version = typeof(Harmony).Assembly.GetName().Version!.ToString();
        try
        {
            var saved = Game.SaveInLevel();
            Assert.Equal(6, saved.RequiredSlotCapacity);
            Assert.True(saved.LobbyExpansionPresent);
            Assert.Equal(version, saved.LobbyExpansionVersion);
            Assert.Equal($"present ({version})", LobbyCompatibility.Description);
        }
        finally
        {
            IL2CPPChainloader.Instance.Plugins.Remove(LobbyCompatibility.PluginGuid);
        }
        Game.Lobby();
        var plain = Game.SaveInLevel();
        Assert.Equal(4, plain.RequiredSlotCapacity);
        Assert.False(plain.LobbyExpansionPresent);
        Assert.Equal(string.Empty, plain.LobbyExpansionVersion);
    }
}
