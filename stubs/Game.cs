// Stand-in for the game's own assembly (the global namespace, GameData, CellMenu, Player, Agents,
// LevelGeneration): just the members this plug-in and its host example use. State the real game fills in is a
// plain field or property that the host sets; each action does its plain work on that state.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Agents;
using CellMenu;
using GameData;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// SetActiveExpedition keeps a copy of the package, and TryStartLevelTrigger proceeds only in the
/// lobby with an expedition and a local player. It then destroys the existing doors, reseeds the
/// expedition from that stored copy and builds doors 1 to DoorCount. It also clears every capture
/// buffer, puts the checksum of the seeds and layout on the local player's session, zeroes the
/// clock and marks the local player and the bots InLevel. Build wires each door's animation,
/// destruction part and state replicator, so a synced state reaches OnSyncDoorStateChange, where
/// only a live Destroyed state marks the door destroyed and its gate opened during play. Ammo
/// capture adds clip rounds times bullet cost to the standard and special totals and stores each
/// amount as a 16-bit fraction of 500, and restoring sets only the pack amounts. For example, 100
/// in the pack plus 10 rounds at cost 1 gives 110/500 of 65535, which rounds to 14418.
/// </summary>
public enum eGameStateName { Offline, Lobby, InLevel, ExpeditionSuccess }
public enum eRundownKey { None, Local }
public enum eRundownTier { TierA, TierB, TierC, TierD, TierE }
public enum InventorySlot { GearStandard, GearSpecial, GearClass }

public struct pRundownKey
{
    public string data;
}

public struct pPlayer
{
    public ulong lookup;
}

/// <summary>The expedition package that the lobby hands around; the game keeps copies of it.</summary>
public sealed class pActiveExpedition : Il2CppSystem.Object
{
    public pPlayer PlayerData;
    public eRundownKey rundownType;
    public pRundownKey rundownKey;
    public eRundownTier tier;
    public int expeditionIndex;
    public int hostIDSeed;
    public int sessionSeed;
    public ulong sessionGUID;
    internal pActiveExpedition Copy() => (pActiveExpedition)MemberwiseClone();
}

public sealed class RundownManager
{
    private static pActiveExpedition s_activeExpeditionData = new();
    public static RundownManager Current { get; } = new();
    public static ExpeditionInTierData ActiveExpedition { get; set; }
    /// <summary>Rundown blocks by key, for rundowns other than local ones.</summary>
    public static readonly Dictionary<eRundownKey, RundownDataBlock> RundownDataByKey = new();

    public static pActiveExpedition GetActiveExpeditionData() => s_activeExpeditionData.Copy();

    /// <summary>Keeps a copy of the package and gives the expedition its seeds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveExpedition(pActiveExpedition package, ExpeditionInTierData expedition)
    {
        s_activeExpeditionData = package.Copy();
        ActiveExpedition = expedition;
        expedition.SetSeeds(package.hostIDSeed, package.sessionSeed);
    }

    public static string GetLocalRundownKey(RundownDataBlock block) => $"Local_{block.persistentID}";

    public static bool TryGetRundownData(eRundownKey key, out RundownDataBlock rundown)
        => RundownDataByKey.TryGetValue(key, out rundown!);
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; }
    /// <summary>Each player's own game state, by lookup.</summary>
    public static readonly Dictionary<ulong, eGameStateName> PlayerStates = new();

    /// <summary>Whether every counted player in the session reports the state.</summary>
    public static bool IsEveryoneInState(eGameStateName state, bool includeBots, bool includeLocal)
        => SNet.Slots.SlottedPlayers.All(player => player == null
            || (player.IsBot ? !includeBots : !player.IsInSessionHub)
            || (player == SNet.LocalPlayer && !includeLocal)
            || PlayerStates.GetValueOrDefault(player.Lookup) == state);
}

public sealed class CheckpointManager
{
    public static CheckpointManager Current { get; set; }
    public Vector3 StoredPosition { get; private set; }
    public int Reloads { get; private set; }
    public static void StoreCheckpoint(Vector3 position) => Current!.StoredPosition = position;
    public static void ReloadCheckpoint() => Current!.Reloads++;
}

public static class CellBuildData
{
    public static int Revision { get; set; } = 1;
    public static int GetRevision() => Revision;
}

public static class Clock
{
    public static float ExpeditionProgressionTime { get; set; }
}

public static class GuiManager
{
    public static PlayerGuiLayer PlayerLayer { get; set; } = new();
}

public sealed class PlayerGuiLayer
{
    public PUI_WardenIntel m_wardenIntel = new();

    public void ShowWardenIntel(string message, float delay, float duration)
    {
        m_wardenIntel!.Shown.Add(message);
        Console.WriteLine($"[Warden intel] {message.Replace('\n', ' ')}");
    }
}

public sealed class PUI_WardenIntel
{
    public readonly List<string> Shown = new();
}

public static class GS_Lobby
{
    /// <summary>
    /// Starts the active expedition from the lobby: generates its level (its doors and checksum), gives the level a
    /// checkpoint manager and puts the host and its bots in level. Fails outside the lobby or with no expedition.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryStartLevelTrigger()
    {
        var expedition = RundownManager.ActiveExpedition;
        if (GameStateManager.CurrentStateName != eGameStateName.Lobby || expedition == null || SNet.LocalPlayer == null)
            return false;
        foreach (var door in Resources.FindObjectsOfTypeAll(Il2CppType.Of<LG_WeakDoor>()))
            Object.Destroy(door.TryCast<LG_WeakDoor>()!.gameObject);
        var package = RundownManager.GetActiveExpeditionData();
        expedition.SetSeeds(package.hostIDSeed, package.sessionSeed);
        for (var key = 1; key <= expedition.DoorCount; key++)
            LG_WeakDoor.Build((ushort)key);
        foreach (var buffer in SNet.Capture.m_buffers)
            buffer.Clear();
        SNet.LocalPlayer.Session.levelChecksum = expedition.GetChecksum();
        Clock.ExpeditionProgressionTime = 0f;
        CheckpointManager.Current = new CheckpointManager();
        foreach (var player in SNet.Slots.SlottedPlayers.Where(item => item == SNet.LocalPlayer || item.IsBot))
            GameStateManager.PlayerStates[player.Lookup] = eGameStateName.InLevel;
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        return true;
    }
}

public static class GS_ExpeditionSuccess
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Enter() => GameStateManager.CurrentStateName = eGameStateName.ExpeditionSuccess;
}

namespace GameData
{
    public sealed class ExpeditionInTierData
    {
        private int _hostSeed;
        private int _sessionSeed;
        public bool SkipLobby;
        public ExpeditionDescriptive Descriptive = new();
        /// <summary>The layout the level is generated from, with the seeds.</summary>
        public uint LevelLayoutData;
        public int DoorCount = 3;

        public void GetSeeds(out int hostSeed, out int sessionSeed) => (hostSeed, sessionSeed) = (_hostSeed, _sessionSeed);
        public void SetSeeds(int hostSeed, int sessionSeed) => (_hostSeed, _sessionSeed) = (hostSeed, sessionSeed);

        /// <summary>The checksum of the level that the current seeds and layout generate.</summary>
        public ulong GetChecksum()
        {
            var material = BitConverter.GetBytes(_hostSeed).Concat(BitConverter.GetBytes(_sessionSeed))
                .Concat(BitConverter.GetBytes(LevelLayoutData)).Concat(BitConverter.GetBytes(DoorCount)).ToArray();
            return BitConverter.ToUInt64(SHA256.HashData(material));
        }
    }

    public sealed class ExpeditionDescriptive
    {
        public string PublicName = string.Empty;
    }

    public sealed class RundownDataBlock
    {
        private static readonly Dictionary<uint, RundownDataBlock> s_blocks = new();
        public uint persistentID;
        public string name = string.Empty;
        public RundownStorytellingData StorytellingData = new();
        public static void AddBlock(RundownDataBlock block) => s_blocks[block.persistentID] = block;
        public static RundownDataBlock GetBlock(uint id) => s_blocks.GetValueOrDefault(id);
    }

    public sealed class RundownStorytellingData
    {
        public LocalizedText Title = new();
    }

    public sealed class LocalizedText
    {
        public string UntranslatedText;
        public uint Id;
    }
}

namespace CellMenu
{
    public enum eTimedButtonClickType { HOLD_TO_CLICK, CLICK_ONLY }

    public sealed class CM_PageLoadout : MonoBehaviour
    {
        public GameObject m_readyButtonPrefab;
        public Transform m_readyButtonAlign;

        /// <summary>Lays the page out: the ready button's place and the button prefab, each made once.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            if (m_readyButtonAlign == null)
            {
                m_readyButtonAlign = new GameObject("ReadyButtonAlign").transform;
                m_readyButtonAlign.SetParent(transform);
            }
            if (m_readyButtonPrefab == null)
            {
                m_readyButtonPrefab = new GameObject("TimedButton");
                m_readyButtonPrefab.AddComponent<CM_TimedButton>();
                new GameObject("Text").AddComponent<TextMeshPro>().transform.SetParent(m_readyButtonPrefab.transform);
            }
        }
    }

    public sealed class CM_TimedButton : MonoBehaviour
    {
        private static int s_lastID;
        public Transform TextMeshRoot;
        public eTimedButtonClickType m_clickType;
        public TextMeshPro m_btnText;
        public Il2CppSystem.Action<int> OnBtnPressCallback;
        public Vector2 Size { get; private set; }
        public int ID { get; private set; }
        public bool IsEnabled { get; private set; } = true;
        public bool IsVisible => gameObject.activeSelf;
        public void Setup() => m_btnText = GetComponentsInChildren<TextMeshPro>(true)[0];
        /// <summary>Gives the button its menu item id, which its press callback receives.</summary>
        public void SetupCMItem() => ID = ++s_lastID;
        public void SetSize(Vector2 size) => Size = size;
        public void SetVisible(bool visible) => gameObject.SetActive(visible);
        public void SetButtonEnabled(bool enabled) => IsEnabled = enabled;
        public void SetText(string text) => m_btnText.text = text;
    }
}

namespace Agents
{
    public class Agent : MonoBehaviour
    {
        public SNet_Replicator Replicator { get; set; } = new();
        public SNet_Replicator GetReplicator() => Replicator;
    }
}

namespace Player
{
    public static class PlayerManager
    {
        public static PlayerAgent GetLocalPlayerAgent() => SNet.LocalPlayer?.PlayerAgent?.TryCast<PlayerAgent>();
    }

    public sealed class PlayerAgent : Agent
    {
        public Vector3 EyePosition { get; set; }
        public Dam_PlayerDamage Damage { get; } = new();
    }

    public sealed class Dam_PlayerDamage
    {
        public float Health { get; set; } = 25f;
        public float HealthMax { get; set; } = 25f;
        public float Infection { get; set; }
        public float GetHealthRel() => Health / HealthMax;
    }

    public static class PlayerBackpackManager
    {
        /// <summary>Backpacks by player lookup.</summary>
        public static readonly Dictionary<ulong, PlayerBackpack> Backpacks = new();

        public static bool TryGetBackpack(SNet_Player player, out PlayerBackpack backpack)
            => Backpacks.TryGetValue(player.Lookup, out backpack!);
    }

    public sealed class PlayerBackpack
    {
        public PlayerBackpack(SNet_Player owner) => Owner = owner;
        public SNet_Player Owner { get; }
        public bool IsLocal => Owner == SNet.LocalPlayer;
        public PlayerAmmoStorage AmmoStorage { get; } = new();
    }

    public sealed class InventorySlotAmmo
    {
        public float AmmoInPack { get; set; }
        public float CostOfBullet { get; set; } = 1f;
        public int ClipRounds { get; set; }
    }

    public sealed class PlayerAmmoStorage
    {
        public InventorySlotAmmo StandardAmmo { get; } = new();
        public InventorySlotAmmo SpecialAmmo { get; } = new();
        public InventorySlotAmmo ClassAmmo { get; } = new();
        public InventorySlotAmmo ResourcePackAmmo { get; } = new();
        public InventorySlotAmmo ConsumableAmmo { get; } = new();

        public int GetClipAmmoFromSlot(InventorySlot slot)
            => slot switch { InventorySlot.GearStandard => StandardAmmo.ClipRounds, InventorySlot.GearSpecial => SpecialAmmo.ClipRounds, _ => ClassAmmo.ClipRounds };

        /// <summary>The totals to capture: the weapons' totals count the rounds in their clips.</summary>
        public pAmmoStorageData GetStorageDataForCapture()
        {
            var data = new pAmmoStorageData { hasSetAmmo = true };
            data.standardAmmo.Set(StandardAmmo.AmmoInPack + StandardAmmo.ClipRounds * StandardAmmo.CostOfBullet, 500f);
            data.specialAmmo.Set(SpecialAmmo.AmmoInPack + SpecialAmmo.ClipRounds * SpecialAmmo.CostOfBullet, 500f);
            data.classAmmo.Set(ClassAmmo.AmmoInPack, 500f);
            data.resourcePackAmmo.Set(ResourcePackAmmo.AmmoInPack, 500f);
            data.consumableAmmo.Set(ConsumableAmmo.AmmoInPack, 500f);
            return data;
        }

        /// <summary>Takes the ammo in the packs from the data.</summary>
        public void SetStorageData(ref pAmmoStorageData data)
        {
            StandardAmmo.AmmoInPack = data.standardAmmo.Get(500f);
            SpecialAmmo.AmmoInPack = data.specialAmmo.Get(500f);
            ClassAmmo.AmmoInPack = data.classAmmo.Get(500f);
            ResourcePackAmmo.AmmoInPack = data.resourcePackAmmo.Get(500f);
            ConsumableAmmo.AmmoInPack = data.consumableAmmo.Get(500f);
        }
    }

    /// <summary>An amount sent as a 16-bit fraction of a maximum.</summary>
    public struct UFloat16
    {
        public ushort internalValue;
        public void Set(float value, float maximum) => internalValue = (ushort)Math.Round(Math.Clamp(value / maximum, 0f, 1f) * ushort.MaxValue);
        public float Get(float maximum) => internalValue / (float)ushort.MaxValue * maximum;
    }

    public struct pAmmoStorageData
    {
        public ulong PlayerLookup;
        public bool hasSetAmmo;
        public UFloat16 standardAmmo, specialAmmo, classAmmo, resourcePackAmmo, consumableAmmo;
    }
}

namespace LevelGeneration
{
    public enum eDoorStatus { Closed, Open, Destroyed }

    public struct pDoorState
    {
        public eDoorStatus status;
    }

    public sealed class LG_Gate
    {
        public bool HasBeenOpenedDuringPlay { get; set; }
        public bool IsTraversable { get; set; }
    }

    public sealed class LG_WeakDoor_Anim : MonoBehaviour
    {
        public LG_Gate Gate;
        public eDoorStatus ShownStatus { get; private set; }

        /// <summary>Shows the state; an open gate can be walked through, a closed or broken one cannot.</summary>
        public void OnDoorState(pDoorState state, bool isRecall)
        {
            ShownStatus = state.status;
            Gate.IsTraversable = state.status == eDoorStatus.Open;
        }
    }

    public sealed class LG_DoorDestructionController
    {
        public bool IsExploded { get; private set; }
        public void SnapToExploded() => IsExploded = true;
    }

    public sealed class LG_WeakDoor_Destruction : MonoBehaviour
    {
        public LG_DoorDestructionController m_destructionController = new();
        public bool m_isDestroyed;
        public bool SkinnedDoorEnabled { get; private set; }
        public void EnableSkinnedDoor() => SkinnedDoorEnabled = true;
    }

    public sealed class LG_DoorBladeCuller
    {
        public bool UsesDestroyedRenderLists { get; private set; }
        public int ForcedUpdates { get; private set; }
        public void SwitchToDestroyedRenderLists() => UsesDestroyedRenderLists = true;
        public void ForceUpdate() => ForcedUpdates++;
    }

    public sealed class LG_Door_Sync : MonoBehaviour
    {
        public SNet_StateReplicator<pDoorState> m_stateReplicator;
        public pDoorState GetCurrentSyncState() => m_stateReplicator.State;
    }

    public sealed class LG_WeakDoor : MonoBehaviour
    {
        public LG_Gate Gate;
        public MonoBehaviour m_animComp;
        public MonoBehaviour m_destructionComp;
        public MonoBehaviour m_syncComp;
        public LG_DoorBladeCuller m_doorBladeCuller;

        /// <summary>
        /// A synced state reaches the door; a live destruction also blows it apart. A recalled one only takes the
        /// state, as the game does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSyncDoorStateChange(pDoorState state, bool isRecall)
        {
            m_animComp!.TryCast<LG_WeakDoor_Anim>()!.OnDoorState(state, isRecall);
            if (isRecall || state.status != eDoorStatus.Destroyed)
                return;
            var destruction = m_destructionComp!.TryCast<LG_WeakDoor_Destruction>()!;
            destruction.m_isDestroyed = true;
            Gate!.HasBeenOpenedDuringPlay = Gate.IsTraversable = true;
        }

        /// <summary>Generates a door with its parts, synced under the replicator key.</summary>
        internal static LG_WeakDoor Build(ushort key)
        {
            var gameObject = new GameObject($"Door {key}");
            var door = gameObject.AddComponent<LG_WeakDoor>();
            door.Gate = new LG_Gate();
            var animation = gameObject.AddComponent<LG_WeakDoor_Anim>();
            animation.Gate = door.Gate;
            door.m_animComp = animation;
            door.m_destructionComp = gameObject.AddComponent<LG_WeakDoor_Destruction>();
            door.m_doorBladeCuller = new LG_DoorBladeCuller();
            var sync = gameObject.AddComponent<LG_Door_Sync>();
            sync.m_stateReplicator = new SNet_StateReplicator<pDoorState>(key, door.OnSyncDoorStateChange);
            door.m_syncComp = sync;
            return door;
        }
    }
}
