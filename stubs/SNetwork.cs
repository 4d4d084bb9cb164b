// Stand-in for the game's networking layer (SNetwork): just the members this plug-in and its host example use.
// No other machine exists: session state lives in plain fields, a capture reads this game's live doors and
// clock, a recall applies a buffer back to them, and what would go to remote players is recorded in SNet.Sent.
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Agents;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using SystemMarshal = System.Runtime.InteropServices.Marshal;

namespace SNetwork
{
    public enum eBufferType { DropIn, CHECKPOINT, RESULT }
    public enum eBufferOperationType { CHECKPOINT_RECALL }
    public enum eSessionCommandType { ForceStartPlaying }
    public enum eReplicationMode { Joining, Playing }
    public enum eSyncProcessState { Syncing, Playing }
    public enum SNet_PlayerEvent { PlayerInLevelisSynced }

    public static class SNet
    {
        public static bool IsMaster { get; set; }
        public static SNet_Player LocalPlayer { get; set; }
        public static bool HasLocalPlayer => LocalPlayer != null;
        public static SNet_PlayerSlotManager Slots { get; set; } = new();
        public static SNet_Capture Capture { get; set; } = new();
        public static SNet_SyncManager Sync { get; set; } = new();
        public static SNet_MasterManagement MasterManagement { get; set; } = new();
        /// <summary>What was sent to remote players, in order.</summary>
        public static readonly List<string> Sent = new();
    }

    public sealed class SNet_MasterManagement
    {
        public bool IsMigrating { get; set; }
    }

    public sealed class SNet_PlayerSlotManager
    {
        public List<SNet_Player> SlottedPlayers { get; } = new();
        /// <summary>One entry per character slot of the lobby.</summary>
        public SNet_Player[] CharacterSlots { get; set; } = new SNet_Player[4];
        public List<SNet_Player> PlayersSynchedWithGame { get; } = new();
    }

    public sealed class SNet_PlayerSession
    {
        public eReplicationMode mode = eReplicationMode.Playing;
        public ulong levelChecksum;
    }

    public sealed class SNet_Player : Il2CppSystem.Object
    {
        public ulong Lookup { get; set; }
        public string NickName { get; set; } = string.Empty;
        public int CharacterIndex { get; set; }
        public bool IsBot { get; set; }
        public bool IsMaster { get; set; }
        public bool IsInSessionHub { get; set; } = true;
        public bool IsOutOfSync { get; set; }
        public Agent PlayerAgent { get; set; }
        public bool HasPlayerAgent => PlayerAgent != null;
        public SNet_PlayerSession Session { get; } = new();
        public eSyncProcessState SyncProcessState { get; set; } = eSyncProcessState.Playing;
    }

    public sealed class SNet_Replicator
    {
        public ushort Key { get; set; }
    }

    public sealed class SNet_Marshaller
    {
        internal SNet_Marshaller(Type type)
        {
            Size = SystemMarshal.SizeOf(type);
            m_marshallingType = new Il2CppSystem.Type(type);
        }

        public int Size { get; }
        /// <summary>The payload behind the 2-byte replicator key and the 1-byte packet index.</summary>
        public int SizeWithIDs => Size + 3;
        public Il2CppSystem.Type m_marshallingType;
    }

    public sealed class SNet_Packet<T> where T : unmanaged
    {
        public static SNet_Marshaller s_marshaller = new(typeof(T));
        public SNet_Replicator Replicator { get; set; } = new();
        public byte Index { get; set; }

        internal byte[] Pack(T state)
        {
            var bytes = new byte[s_marshaller!.SizeWithIDs];
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, Replicator.Key);
            bytes[2] = Index;
            MemoryMarshal.Write(bytes.AsSpan(3), ref state);
            return bytes;
        }
    }

    /// <summary>Keeps one synced state; the owner hears of each change, live or recalled.</summary>
    public sealed class SNet_StateReplicator<T> where T : unmanaged
    {
        private readonly Action<T, bool> _onStateChange;

        public SNet_StateReplicator(ushort key, Action<T, bool> onStateChange)
        {
            m_statePacket_Recall = new SNet_Packet<T> { Replicator = new SNet_Replicator { Key = key }, Index = 1 };
            _onStateChange = onStateChange;
        }

        public SNet_Packet<T> m_statePacket_Recall;
        public T State { get; private set; }

        /// <summary>A live change made by the host.</summary>
        public void OnStateChange_Master(T state)
        {
            State = state;
            _onStateChange(state, false);
        }

        internal void Recall(T state)
        {
            State = state;
            _onStateChange(state, true);
        }
    }

    public struct pBufferData
    {
        public int bufferID;
        public ulong sendingPlayerLookup;
        public ulong levelChecksum;
        public float progressionTime;
        public ulong recallCount;
    }

    public sealed class SNet_CaptureBuffer
    {
        public static int PassCount { get; set; } = 2;
        public bool isValid;
        public pBufferData data;
        public List<List<Il2CppStructArray<byte>>> m_passes = new();

        public SNet_CaptureBuffer() => Clear();

        public void Clear()
        {
            m_passes = Enumerable.Range(0, PassCount).Select(_ => new List<Il2CppStructArray<byte>>()).ToList();
            data = default;
            isValid = false;
        }
    }

    public sealed class SNet_Capture
    {
        private static int s_lastBufferID;
        public bool IsCapturing { get; set; }
        public bool IsRecalling { get; set; }
        public SNet_CaptureBuffer[] m_buffers = Enum.GetValues<eBufferType>().Select(_ => new SNet_CaptureBuffer()).ToArray();

        /// <summary>Fills the buffer from the live game: one packet per door, the level checksum and the clock.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CaptureGameState(eBufferType type)
        {
            IsCapturing = true;
            var buffer = m_buffers[(int)type];
            var recalls = buffer.data.recallCount;
            buffer.Clear();
            foreach (var door in Doors())
                buffer.m_passes[0].Add(new Il2CppStructArray<byte>(
                    door.m_stateReplicator.m_statePacket_Recall.Pack(door.m_stateReplicator.State)));
            buffer.data = new pBufferData
            {
                bufferID = ++s_lastBufferID,
                sendingPlayerLookup = SNet.LocalPlayer?.Lookup ?? 0,
                levelChecksum = SNet.LocalPlayer?.Session.levelChecksum ?? 0,
                progressionTime = Clock.ExpeditionProgressionTime,
                recallCount = recalls,
            };
            buffer.isValid = true;
            IsCapturing = false;
        }

        /// <summary>Applies a valid buffer back: the clock, then each door packet to its replicator and door.</summary>
        public void RecallGameState(eBufferType type)
        {
            var buffer = m_buffers[(int)type];
            if (!buffer.isValid)
                return;
            IsRecalling = true;
            Clock.ExpeditionProgressionTime = buffer.data.progressionTime;
            var doors = Doors();
            foreach (var packet in buffer.m_passes.SelectMany(pass => pass).Select(item => item.ToArray()))
            {
                var replicator = doors.Select(door => door.m_stateReplicator).FirstOrDefault(item =>
                    item.m_statePacket_Recall.Replicator.Key == BinaryPrimitives.ReadUInt16LittleEndian(packet)
                    && item.m_statePacket_Recall.Index == packet[2]);
                if (replicator != null && packet.Length == SNet_Packet<pDoorState>.s_marshaller!.SizeWithIDs)
                    replicator.Recall(MemoryMarshal.Read<pDoorState>(packet.AsSpan(3)));
            }
            IsRecalling = false;
        }

        /// <summary>Counts the recall in the checkpoint buffer.</summary>
        public void InitCheckpointRecall() => m_buffers[(int)eBufferType.CHECKPOINT].data.recallCount++;

        public void SendBuffer(eBufferType type, SNet_Player to, bool reliable)
            => SNet.Sent.Add($"buffer {type} to {to?.NickName ?? "all"}");

        public void SendBufferCommand(eBufferType type, eBufferOperationType operation, SNet_Player to, int argument)
            => SNet.Sent.Add($"buffer command {operation} for {type} to {to?.NickName ?? "all"}");

        private static List<LG_Door_Sync> Doors() => UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<LG_Door_Sync>())
            .Select(item => item.TryCast<LG_Door_Sync>()!).ToList();
    }

    public sealed class SNet_SyncManager
    {
        /// <summary>Only the host commands the session; ForceStartPlaying puts every player in the hub into Playing.</summary>
        public bool SessionCommand(eSessionCommandType command, int argument)
        {
            if (!SNet.IsMaster)
                return false;
            SNet.Sent.Add($"session command {command}");
            foreach (var player in SNet.Slots.SlottedPlayers.Where(item => item != null && item.IsInSessionHub))
                player.Session.mode = eReplicationMode.Playing;
            return true;
        }

        public void SendPlayerData_Session_SyncAllTo(SNet_Player player) => SNet.Sent.Add($"session data to {player.NickName}");

        /// <summary>
        /// Drops the player in again with a fresh DropIn capture. With no other machine the capture arrives at once,
        /// and a player with an agent reports back synced; one without an agent stays Syncing.
        /// </summary>
        private void StartRecall(SNet_Player player)
        {
            SNet.Capture.CaptureGameState(eBufferType.DropIn);
            SNet.Capture.SendBuffer(eBufferType.DropIn, player, true);
            if (!player.HasPlayerAgent)
                return;
            player.Session.mode = eReplicationMode.Playing;
            player.SyncProcessState = eSyncProcessState.Playing;
            if (!SNet.Slots.PlayersSynchedWithGame.Contains(player))
                SNet.Slots.PlayersSynchedWithGame.Add(player);
            SNet_GlobalManager.OnPlayerEvent(player, SNet_PlayerEvent.PlayerInLevelisSynced);
        }
    }

    public static class SNet_GlobalManager
    {
        /// <summary>A player reported synced is no longer out of sync.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnPlayerEvent(SNet_Player player, SNet_PlayerEvent playerEvent)
        {
            if (playerEvent == SNet_PlayerEvent.PlayerInLevelisSynced)
                player.IsOutOfSync = false;
        }
    }
}
