/*
 * Stores checkpoint snapshots as one binary file per identity under the BepInEx config directory.
 * Saves and deletes are chained onto a single task, so they run one at a time, in the order
 * queued, off the caller's thread. Each file holds the magic bytes, the format version and the
 * snapshot fields, followed by a SHA-256 hash of everything before it. TryLoad checks size, hash,
 * magic, version, full consumption and identity before handing the snapshot back, and reports a
 * reason string instead of throwing. Initialize must run before anything else, because GetPath
 * builds every path from the directory it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using GTFO.PersistentCheckpoint.Core;

namespace GTFO.PersistentCheckpoint.Persistence;

internal static class CheckpointStore
{
    /// <summary>
    /// Written right after the magic and compared exactly on load, so any change to the field
    /// layout in WriteSnapshot and ReadSnapshot needs a new value here.
    /// </summary>
    private const int FormatVersion = 3;
    private const int HashLength = 32;
    /// <summary>
    /// The read-side limits below are checked through ReadBoundedCount before any list or byte
    /// array is sized from a stored count, so a damaged file cannot drive huge allocations.
    /// </summary>
    private const int MaxStringBytes = 2048;
    private const int MaxPasses = 32;
    private const int MaxPacketsPerPass = 1_000_000;
    private const int MaxPacketBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Applied three times: to the whole file on load, to the running total of packet bytes while
    /// reading, and to payload plus hash before writing.
    /// </summary>
    private const long MaxPayloadBytes = 512L * 1024 * 1024;
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("GTFOCP01");
    private static readonly object QueueLock = new();
    /// <summary>
    /// Tail of the operation chain, replaced under QueueLock on every enqueue.
    /// </summary>
    private static Task _pending = Task.CompletedTask;
    private static string _directory = string.Empty;

    internal static void Initialize()
    {
        _directory = Path.Combine(Paths.ConfigPath, "GTFO_PersistentCheckpoint", "checkpoints");
        Directory.CreateDirectory(_directory);
    }

    /// <summary>
    /// Returns (null, null) when no file exists, (null, reason) when the file is rejected or an
    /// exception occurs, and (snapshot, null) on success.
    /// </summary>
    internal static SnapshotLoadResult TryLoad(CheckpointIdentity identity)
    {
        try
        {
            var path = GetPath(identity);
            if (!File.Exists(path))
                return new SnapshotLoadResult(null, null);
            var data = File.ReadAllBytes(path);
            // The smallest file that can be accepted is 8 magic bytes, a 4-byte version and the
            // 32-byte hash, 44 bytes in all; a 44-byte file gives payloadLength 12.
            if (data.Length < Magic.Length + 4 + HashLength || data.Length > MaxPayloadBytes)
                return new SnapshotLoadResult(null, "checkpoint file has an invalid size");
            var payloadLength = data.Length - HashLength;
            // Hashes every byte except the trailing 32, matching WriteAtomic, which appends the
            // hash of the payload; a mismatch returns before any field is parsed.
            var expected = SHA256.HashData(data.AsSpan(0, payloadLength));
            if (!CryptographicOperations.FixedTimeEquals(expected, data.AsSpan(payloadLength, HashLength)))
                return new SnapshotLoadResult(null, "checkpoint integrity check failed");
            // The stream is bounded to the payload, so the reader cannot run into the hash bytes.
            using var memory = new MemoryStream(data, 0, payloadLength, false);
            using var reader = new BinaryReader(memory, Encoding.UTF8, false);
            var magic = reader.ReadBytes(Magic.Length);
            if (!magic.SequenceEqual(Magic))
                return new SnapshotLoadResult(null, "checkpoint magic is invalid");
            var format = reader.ReadInt32();
            if (format != FormatVersion)
                return new SnapshotLoadResult(null, "checkpoint format is unsupported");
            var snapshot = ReadSnapshot(reader);
            // Every payload byte must be consumed; leftover bytes mean the stored layout differs
            // from what ReadSnapshot expects.
            if (memory.Position != memory.Length)
                return new SnapshotLoadResult(null, "checkpoint contains trailing payload data");
            // The file name comes from the identity, but the stored fields are checked as well:
            // first the expedition key, compared ordinally, and then the whole identity.
            if (!string.Equals(snapshot.ExpeditionKey, identity.ExpeditionKey, StringComparison.Ordinal))
                return new SnapshotLoadResult(null, "checkpoint expedition identity does not match its file");
            if (snapshot.Identity != identity)
                return new SnapshotLoadResult(null, "checkpoint mission names do not match the selected mission");
            return new SnapshotLoadResult(snapshot, null);
        }
        catch (Exception exception)
        {
            Log.Warning($"Failed to load checkpoint for {identity.ExpeditionKey}: {exception.Message}");
            return new SnapshotLoadResult(null, exception.Message);
        }
    }

    internal static void EnqueueSave(CheckpointSnapshot snapshot)
        => Enqueue(() => WriteAtomic(snapshot));

    internal static void EnqueueDelete(CheckpointIdentity identity)
    {
        // Runs on the same chain as saves, so it always takes effect after any save for this
        // identity that was queued earlier.
        Enqueue(() =>
        {
            var path = GetPath(identity);
            if (File.Exists(path))
                File.Delete(path);
        });
    }

    /// <summary>
    /// Waits only for the operations queued when the call takes its snapshot of _pending. On
    /// timeout the queued work keeps running. Operation failures are caught inside each link, so
    /// the catch here only covers failures of Wait itself.
    /// </summary>
    internal static void Flush(TimeSpan timeout)
    {
        Task pending;
        lock (QueueLock) pending = _pending;
        try
        {
            if (!pending.Wait(timeout))
                Log.Warning("Timed out while flushing checkpoint writes.");
        }
        catch (Exception exception)
        {
            Log.Error(exception);
        }
    }

    /// <summary>
    /// The lock makes the read and replace of _pending atomic across threads. With
    /// TaskContinuationOptions.None each continuation runs once the previous link finishes,
    /// whatever its outcome, and the try/catch keeps every link completing normally, so one failed
    /// save does not fault the links after it.
    /// </summary>
    private static void Enqueue(Action operation)
    {
        lock (QueueLock)
        {
            _pending = _pending.ContinueWith(_ =>
            {
                try { operation(); }
                catch (Exception exception) { Log.Error(exception); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private static void WriteAtomic(CheckpointSnapshot snapshot)
    {
        // Recreated here because the directory may have been removed since Initialize.
        Directory.CreateDirectory(_directory);
        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable for the length check and ToArray after the
        // writer is disposed.
        using (var writer = new BinaryWriter(memory, Encoding.UTF8, true))
        {
            writer.Write(Magic);
            writer.Write(FormatVersion);
            WriteSnapshot(writer, snapshot);
        }
        // Enforces the reader's cap on the whole file, hash included, so it can always be loaded again.
        if (memory.Length + HashLength > MaxPayloadBytes)
            throw new InvalidDataException($"Checkpoint payload is too large ({memory.Length} bytes).");
        var payload = memory.ToArray();
        var hash = SHA256.HashData(payload);
        var path = GetPath(snapshot.Identity);
        // The new file is written and flushed to disk under a .tmp name first, so the checkpoint
        // path is replaced only once the complete file exists.
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(payload);
            stream.Write(hash);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
        // The logged size includes the 32 hash bytes.
        Log.Info($"Saved checkpoint for {snapshot.ExpeditionKey} ({payload.Length + hash.Length:N0} bytes).");
    }

    /// <summary>
    /// The field order and types here must match ReadSnapshot exactly. Counts are Int32 prefixes,
    /// and strings go through WriteString rather than BinaryWriter's own string format.
    /// </summary>
    private static void WriteSnapshot(BinaryWriter writer, CheckpointSnapshot snapshot)
    {
        writer.Write(snapshot.BuildRevision);
        WriteString(writer, snapshot.ExpeditionKey);
        WriteString(writer, snapshot.RundownKey);
        WriteString(writer, snapshot.RundownName);
        WriteString(writer, snapshot.ExpeditionName);
        writer.Write(snapshot.Tier);
        writer.Write(snapshot.ExpeditionIndex);
        writer.Write(snapshot.HostSeed);
        writer.Write(snapshot.SessionSeed);
        writer.Write(snapshot.LevelChecksum);
        writer.Write(snapshot.ProgressionTime);
        writer.Write(snapshot.RecallCount);
        writer.Write(snapshot.SavedAtUtcTicks);
        writer.Write(snapshot.RequiredSlotCapacity);
        writer.Write(snapshot.LobbyExpansionPresent);
        WriteString(writer, snapshot.LobbyExpansionVersion);
        // The reader accepts at most 256 players.
        writer.Write(snapshot.Players.Count);
        foreach (var player in snapshot.Players)
        {
            writer.Write(player.Lookup);
            writer.Write(player.CharacterIndex);
            writer.Write(player.IsBot);
            writer.Write(player.HasResources);
            writer.Write(player.HealthRel);
            writer.Write(player.Infection);
            writer.Write(player.StandardAmmo);
            writer.Write(player.SpecialAmmo);
            writer.Write(player.ClassAmmo);
            writer.Write(player.ResourcePackAmmo);
            writer.Write(player.ConsumableAmmo);
        }
        // The reader accepts at most 32 passes, each with at most one million packets.
        writer.Write(snapshot.Passes.Count);
        foreach (var pass in snapshot.Passes)
        {
            writer.Write(pass.Count);
            foreach (var packet in pass)
            {
                // Enforces the same per-packet cap the reader applies, so an oversized packet
                // fails the save instead of producing a file that cannot be loaded.
                if (packet.Length > MaxPacketBytes)
                    throw new InvalidDataException($"Capture packet is too large ({packet.Length} bytes).");
                writer.Write(packet.Length);
                writer.Write(packet);
            }
        }
    }

    private static CheckpointSnapshot ReadSnapshot(BinaryReader reader)
    {
        var buildRevision = reader.ReadInt32();
        var expeditionKey = ReadString(reader);
        var rundownKey = ReadString(reader);
        var rundownName = ReadString(reader);
        var expeditionName = ReadString(reader);
        var tier = reader.ReadInt32();
        var expeditionIndex = reader.ReadInt32();
        var hostSeed = reader.ReadInt32();
        var sessionSeed = reader.ReadInt32();
        var checksum = reader.ReadUInt64();
        var progressionTime = reader.ReadSingle();
        var recallCount = reader.ReadUInt64();
        var savedAt = reader.ReadInt64();
        var requiredSlots = reader.ReadInt32();
        var lobbyPresent = reader.ReadBoolean();
        var lobbyVersion = ReadString(reader);
        var playerCount = ReadBoundedCount(reader, 256, "player");
        var players = new List<CapturedPlayer>(playerCount);
        for (var index = 0; index < playerCount; index++)
        {
            var lookup = reader.ReadUInt64();
            var characterIndex = reader.ReadInt32();
            var isBot = reader.ReadBoolean();
            var hasResources = reader.ReadBoolean();
            // C# evaluates arguments left to right, so the seven floats are read in the order
            // WriteSnapshot wrote them: HealthRel, Infection, then the five ammo values.
            players.Add(new CapturedPlayer(
                lookup,
                characterIndex,
                isBot,
                hasResources,
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle(),
                reader.ReadSingle()));
        }
        var passCount = ReadBoundedCount(reader, MaxPasses, "capture pass");
        var passes = new List<List<byte[]>>(passCount);
        // A long running total across all passes, because 32 passes × 1,000,000 packets × 16 MiB
        // would overflow an int.
        long totalPacketBytes = 0;
        for (var pass = 0; pass < passCount; pass++)
        {
            var packetCount = ReadBoundedCount(reader, MaxPacketsPerPass, "packet");
            var packets = new List<byte[]>(packetCount);
            for (var packet = 0; packet < packetCount; packet++)
            {
                var length = ReadBoundedCount(reader, MaxPacketBytes, "packet byte");
                totalPacketBytes += length;
                // Checked before ReadBytes allocates the packet.
                if (totalPacketBytes > MaxPayloadBytes)
                    throw new InvalidDataException("Checkpoint packet data exceeds the allowed size.");
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so
                // the length is checked.
                var bytes = reader.ReadBytes(length);
                if (bytes.Length != length)
                    throw new EndOfStreamException("Checkpoint packet was truncated.");
                packets.Add(bytes);
            }
            passes.Add(packets);
        }
        // RequiredSlotCapacity is raised to at least 4: a stored 0 becomes 4, while a stored 8
        // stays 8.
        return new CheckpointSnapshot
        {
            BuildRevision = buildRevision,
            ExpeditionKey = expeditionKey,
            RundownKey = rundownKey,
            RundownName = rundownName,
            ExpeditionName = expeditionName,
            Tier = tier,
            ExpeditionIndex = expeditionIndex,
            HostSeed = hostSeed,
            SessionSeed = sessionSeed,
            LevelChecksum = checksum,
            ProgressionTime = progressionTime,
            RecallCount = recallCount,
            SavedAtUtcTicks = savedAt,
            RequiredSlotCapacity = Math.Max(4, requiredSlots),
            LobbyExpansionPresent = lobbyPresent,
            LobbyExpansionVersion = lobbyVersion,
            Players = players,
            Passes = passes,
        };
    }

    /// <summary>
    /// Rejects negative values and values above the maximum with InvalidDataException, which
    /// TryLoad turns into a reason; for example, 257 players or a length of −1 both throw.
    /// </summary>
    private static int ReadBoundedCount(BinaryReader reader, int maximum, string name)
    {
        var count = reader.ReadInt32();
        if (count < 0 || count > maximum)
            throw new InvalidDataException($"Invalid {name} count: {count}.");
        return count;
    }

    private static void WriteString(BinaryWriter writer, string value)
    {
        // A null string is written as empty and therefore reads back as "".
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        // The limit applies to UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
        if (bytes.Length > MaxStringBytes)
            throw new InvalidDataException("Checkpoint string is too long.");
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadString(BinaryReader reader)
    {
        // The length is validated before ReadBytes sizes its buffer.
        var length = ReadBoundedCount(reader, MaxStringBytes, "string byte");
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException("Checkpoint string was truncated.");
        return Encoding.UTF8.GetString(bytes);
    }

    private static string GetPath(CheckpointIdentity identity)
        => Path.Combine(_directory, identity.GetFilename());
}
