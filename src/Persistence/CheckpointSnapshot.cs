/*
 * Holds the data stored for one checkpoint: expedition and rundown names, seeds, checksum, timing,
 * player state and pass payloads. A result record pairs an optional snapshot with an error
 * message.
 */
namespace GTFO.PersistentCheckpoint.Persistence;

sealed record CheckpointSnapshot
{
    internal int BuildRevision { get; init; }
    internal string ExpeditionKey { get; init; } = string.Empty;
    internal string RundownKey { get; init; } = string.Empty;
    internal string RundownName { get; init; } = string.Empty;
    internal string ExpeditionName { get; init; } = string.Empty;
    /// <summary>
    /// A fresh identity is built on each read from three of the strings, so RundownKey never
    /// affects the filename.
    /// </summary>
    internal CheckpointIdentity Identity =>
        new(ExpeditionKey, RundownName, ExpeditionName);
    internal int Tier { get; init; }
    internal int ExpeditionIndex { get; init; }
    internal int HostSeed { get; init; }
    internal int SessionSeed { get; init; }
    internal ulong LevelChecksum { get; init; }
    internal float ProgressionTime { get; init; }
    internal ulong RecallCount { get; init; }
    internal long SavedAtUtcTicks { get; init; }
    /// <summary>
    /// Defaults to 4 when an initializer leaves it unset.
    /// </summary>
    internal int RequiredSlotCapacity { get; init; } = 4;
    internal bool LobbyExpansionPresent { get; init; }
    internal string LobbyExpansionVersion { get; init; } = string.Empty;
    internal List<CapturedPlayer> Players { get; init; } = [];

    internal List<List<byte[]>> Passes { get; init; } = [];
}

/// <summary>
/// The resource fields default to false and zero, so a player captured without resources needs only
/// the lookup, character index and bot flag.
/// </summary>
readonly record struct CapturedPlayer(
    ulong Lookup,
    int CharacterIndex,
    bool IsBot,
    bool HasResources = false,
    float HealthRel = 0f,
    float Infection = 0f,
    float StandardAmmo = 0f,
    float SpecialAmmo = 0f,
    float ClassAmmo = 0f,
    float ResourcePackAmmo = 0f,
    float ConsumableAmmo = 0f);

readonly record struct SnapshotLoadResult(CheckpointSnapshot? Snapshot, string? Error)
{
    /// <summary>
    /// Success depends only on Snapshot being non-null; Error is not checked.
    /// </summary>
    internal bool Success => Snapshot is not null;
}
