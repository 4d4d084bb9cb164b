// The host's part on the stand-ins of stubs/: what the mod loader and the game would do around the plug-in.
// The example and the tests share it.
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using GameData;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace GTFO.PersistentCheckpoint.Example;

public static class Host
{
    public const string ResumeButton = "PersistentCheckpointResumeButton";
    public const string CreateButton = "PersistentCheckpointCreateButton";
    public const int HostSeed = 1234;
    public static readonly RundownDataBlock Rundown = new() { persistentID = 7, name = "RundownBlock" };
    public static readonly ExpeditionInTierData Expedition = new() { LevelLayoutData = 42 };
    public static CM_PageLoadout? Page;

    /// <summary>Loads the plug-in as the mod loader does: config path, plug-in table, Load().</summary>
    public static PersistentCheckpointPlugin LoadPlugin(string configPath)
    {
        Paths.ConfigPath = configPath;
        var plugin = new PersistentCheckpointPlugin();
        IL2CPPChainloader.Instance.Plugins[PersistentCheckpointPlugin.Guid] = new PluginInfo { Instance = plugin };
        plugin.Load();
        return plugin;
    }

    /// <summary>A new session: the host and one bot in the lobby, one local rundown with one expedition.</summary>
    public static void OpenLobby()
    {
        SNet.IsMaster = true;
        SNet.Slots = new SNet_PlayerSlotManager();
        SNet.Capture = new SNet_Capture();
        SNet.Sent.Clear();
        PlayerBackpackManager.Backpacks.Clear();
        GameStateManager.PlayerStates.Clear();
        Rundown.StorytellingData.Title = new LocalizedText { UntranslatedText = "Example Rundown" };
        RundownDataBlock.AddBlock(Rundown);
        Expedition.Descriptive.PublicName = "The Example Expedition";
        SNet.LocalPlayer = AddPlayer(1, "Host", 0, isBot: false);
        SNet.LocalPlayer.IsMaster = true;
        AddPlayer(2, "Bot", 1, isBot: true);
        GameStateManager.CurrentStateName = eGameStateName.Lobby;
    }

    /// <summary>A player with an agent and a backpack holding some ammo; a human is synced with the game.</summary>
    public static SNet_Player AddPlayer(ulong lookup, string name, int characterIndex, bool isBot)
    {
        var player = new SNet_Player { Lookup = lookup, NickName = name, CharacterIndex = characterIndex, IsBot = isBot };
        var agent = new GameObject(name).AddComponent<PlayerAgent>();
        agent.Replicator.Key = (ushort)(100 + lookup);
        player.PlayerAgent = agent;
        var backpack = PlayerBackpackManager.Backpacks[lookup] = new PlayerBackpack(player);
        backpack.AmmoStorage.StandardAmmo.AmmoInPack = 100f;
        backpack.AmmoStorage.StandardAmmo.ClipRounds = 10;
        SNet.Slots.SlottedPlayers.Add(player);
        if (!isBot)
            SNet.Slots.PlayersSynchedWithGame.Add(player);
        return player;
    }

    /// <summary>The host picks the expedition in the lobby with a fresh session seed.</summary>
    public static void SelectExpedition(int sessionSeed) => RundownManager.Current.SetActiveExpedition(new pActiveExpedition
    {
        rundownType = eRundownKey.Local,
        rundownKey = new pRundownKey { data = RundownManager.GetLocalRundownKey(Rundown) },
        tier = eRundownTier.TierB,
        expeditionIndex = 2,
        hostIDSeed = HostSeed,
        sessionSeed = sessionSeed,
    }, Expedition);

    /// <summary>Sets the loadout page up and runs the two frames the plug-in waits; gives the resume button.</summary>
    public static CM_TimedButton SetupLoadout()
    {
        Page ??= new GameObject("CM_PageLoadout").AddComponent<CM_PageLoadout>();
        Page.Setup();
        Frames(2);
        return Button(ResumeButton);
    }

    public static CM_TimedButton Button(string name)
        => Page!.GetComponentsInChildren<CM_TimedButton>(true).Single(button => button.gameObject.name == name);

    /// <summary>Runs frames of the given length on the plug-in's controller.</summary>
    public static void Frames(int count, float seconds = 0.1f)
    {
        for (var frame = 0; frame < count; frame++)
        {
            Time.realtimeSinceStartup += seconds;
            GameObject.Find("GTFO_PersistentCheckpoint")!.SendMessage("Update");
        }
    }

    /// <summary>The level's door under the replicator key.</summary>
    public static LG_WeakDoor Door(int key) => Resources.FindObjectsOfTypeAll(Il2CppType.Of<LG_WeakDoor>())
        .Select(item => item.TryCast<LG_WeakDoor>()!).Single(door => door.name == $"Door {key}");

    public static eDoorStatus DoorState(LG_WeakDoor door) => door.m_syncComp!.TryCast<LG_Door_Sync>()!.GetCurrentSyncState().status;

    /// <summary>The host blows the door open: a live change through its state replicator.</summary>
    public static void DestroyDoor(LG_WeakDoor door)
        => door.m_syncComp!.TryCast<LG_Door_Sync>()!.m_stateReplicator.OnStateChange_Master(new pDoorState { status = eDoorStatus.Destroyed });

    public static void Quit() => GameObject.Find("GTFO_PersistentCheckpoint")!.SendMessage("OnApplicationQuit");
}
