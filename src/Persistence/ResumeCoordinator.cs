/*
 * Saves and restores expedition checkpoints across sessions, acting only on the host. When an
 * expedition is selected, it loads and validates a stored snapshot and rewrites the seed package
 * so the level regenerates the same way. When the level starts, it either arms that snapshot as a
 * pending recall or deletes the stored file. Polling methods then move through timed stages: wait
 * for everyone to be in the level, prepare destroyed doors, load the saved capture passes into the
 * checkpoint buffer and recall them locally, hard-sync each remote human in turn, and finally
 * capture and broadcast a fresh checkpoint for all players. The stages share static fields, and
 * the Clear and Reset helpers return that state to idle.
 */
using Agents;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using System.Reflection;
using SNetwork;
using UnityEngine;

namespace GTFO.PersistentCheckpoint.Persistence;

internal static class ResumeCoordinator
{
    /// <summary>
    /// Cached reflection handle for RundownManager's SetActiveExpedition overload.
    /// ApplyActivePackage resolves it on its first call and reuses it afterwards.
    /// </summary>
    private static MethodInfo? _setActiveExpedition;
    /// <summary>
    /// Cached reflection handle for SNet_SyncManager.StartRecall(SNet_Player). StartPlayerHardSync
    /// resolves it the first time a hard-sync starts.
    /// </summary>
    private static MethodInfo? _startSinglePlayerRecall;
    /// <summary>
    /// Copy of the selected package taken before ApplySeeds rewrites its seeds. ToggleResume pushes
    /// this copy back when resume is turned off.
    /// </summary>
    private static pActiveExpedition? _freshPackage;
    /// <summary>
    /// Tells whether _freshPackage holds a copy for the current selection. ResetSelection clears
    /// this flag but leaves the stale struct in place.
    /// </summary>
    private static bool _hasFreshPackage;
    /// <summary>
    /// True only while ApplyActivePackage is invoking SetActiveExpedition. While it is set,
    /// OnSelectingExpedition returns at once, so a package pushed by this class is not reprocessed
    /// as a new selection.
    /// </summary>
    private static bool _applyingPackage;
    /// <summary>
    /// While this is set, CaptureCheckpoint returns early and CanCreateManualCheckpoint is false.
    /// That keeps the captures this class makes during recall and bridging from being saved as user
    /// checkpoints.
    /// </summary>
    private static bool _suppressCheckpointSave;
    /// <summary>
    /// First stage of the pending-recall timer. It is set once every player reaches InLevel, and
    /// _pendingRecallNotBefore then holds the realtime at which recall may proceed.
    /// </summary>
    private static bool _pendingRecallDelayStarted;
    private static float _pendingRecallNotBefore;
    /// <summary>
    /// Second stage of the pending-recall timer. It is set just before destroyed doors are
    /// prepared. While it is set, checkpoint capture is blocked, and leaving InLevel cancels the
    /// pending recall.
    /// </summary>
    private static bool _pendingDoorPreparationStarted;
    private static float _pendingDoorPreparationNotBefore;
    /// <summary>
    /// Remote humans waiting for an individual hard-sync, in first-in, first-out order. Only one
    /// entry is active at a time; the next is dequeued after the active one finishes and the
    /// cooldown passes.
    /// </summary>
    private static readonly Queue<PlayerResync> PlayerResyncQueue = new();
    /// <summary>
    /// Player currently being hard-synced. While it is non-null, nothing new is dequeued and the
    /// bridge recall cannot begin.
    /// </summary>
    private static PlayerResync? _activePlayerResync;
    /// <summary>
    /// Snapshot to hand to BeginBridgeRecall once the queue drains. A null value means no hard-sync
    /// batch is in progress.
    /// </summary>
    private static CheckpointSnapshot? _playerResyncSnapshot;
    private static float _activePlayerResyncDeadline;
    private static float _nextPlayerResyncTime;
    /// <summary>
    /// Set by OnPlayerEvent when the game reports PlayerInLevelisSynced for the active target. It
    /// counts as a completion signal together with Playing mode and a live agent.
    /// </summary>
    private static bool _activePlayerResyncSawNativeSync;
    /// <summary>
    /// Latched after the timeout error so the error and HUD warning are raised only once. The
    /// target stays active, so the queue and the bridge stay blocked until that player reaches
    /// Playing with an agent or leaves the session hub.
    /// </summary>
    private static bool _activePlayerResyncTimedOut;
    /// <summary>
    /// Snapshot waiting for the canonical all-player recall. _bridgeNotBefore and _bridgeDeadline
    /// are both measured from the moment BeginBridgeRecall ran.
    /// </summary>
    private static CheckpointSnapshot? _bridgeSnapshot;
    private static float _bridgeNotBefore;
    private static float _bridgeDeadline;
    /// <summary>
    /// Identity of the selected expedition. It is used as the key when the stored checkpoint is
    /// deleted.
    /// </summary>
    private static CheckpointIdentity? _activeIdentity;
    /// <summary>
    /// Largest CharacterIndex + 1 seen among slotted players, never below 4. CaptureCheckpoint
    /// writes it into the snapshot as RequiredSlotCapacity, and ResetSelection sets it back to 4.
    /// </summary>
    private static int _requiredSlotCapacity = 4;
    /// <summary>
    /// Realtime wait after every player reaches InLevel and before door preparation and recall.
    /// </summary>
    private const float PendingRecallDelaySeconds = 3f;
    /// <summary>
    /// Extra wait after doors are prepared. It applies only when at least one destroyed door was
    /// prepared.
    /// </summary>
    private const float DoorPreparationDelaySeconds = 1f;
    /// <summary>
    /// Wait after the local recall before the first remote player's hard-sync begins.
    /// </summary>
    private const float InitialPlayerResyncDelaySeconds = 1.5f;
    // Small cooldown between players to avoid overlapping fresh DropIn captures.
    private const float PlayerResyncDelaySeconds = 0.25f;
    /// <summary>
    /// Time one hard-sync target may take before the timeout checks in UpdatePlayerResync run.
    /// </summary>
    private const float PlayerResyncTimeoutSeconds = 20f;
    // Settle window after all hard-syncs; current players must still report
    // capture-ready before the canonical recall is captured and sent.
    private const float BridgeStabilizationSeconds = 2f;
    /// <summary>
    /// Measured from BeginBridgeRecall, like the stabilization window, so players have about 18
    /// seconds after that window to become capture-ready.
    /// </summary>
    private const float BridgeReadyTimeoutSeconds = 20f;
    /// <summary>
    /// Key in the form "rundownKey_tier_index" for the selected expedition. It is empty when
    /// nothing is selected or the expedition skips the lobby.
    /// </summary>
    internal static string ActiveExpeditionKey { get; private set; } = string.Empty;
    /// <summary>
    /// Snapshot that can be resumed. OnSelectingExpedition sets it after a successful load and
    /// validation, and CaptureCheckpoint replaces it after each capture.
    /// </summary>
    internal static CheckpointSnapshot? ActiveSnapshot { get; private set; }
    /// <summary>
    /// Snapshot armed at level start. TryRecallPending consumes it, and clears it either when
    /// recall begins or when door preparation fails.
    /// </summary>
    internal static CheckpointSnapshot? PendingRecall { get; private set; }
    internal static bool ResumeSelected { get; private set; }
    /// <summary>
    /// Reason the last selection could not offer a checkpoint. It stays null when the load failed
    /// without an error message.
    /// </summary>
    internal static string? LastSelectionError { get; private set; }

    /// <summary>
    /// A resume choice exists only when a snapshot is loaded and an expedition key is set.
    /// </summary>
    internal static bool HasResumeChoice =>
        ActiveSnapshot != null && !string.IsNullOrEmpty(ActiveExpeditionKey);
    /// <summary>
    /// The control is also shown with no snapshot when there is an error to report, so the
    /// unavailable text from GetButtonText appears.
    /// </summary>
    internal static bool ShouldShowControl =>
        HasResumeChoice || LastSelectionError != null;
    /// <summary>
    /// The manual-checkpoint control appears only for the host, in InLevel, on an expedition that
    /// does not skip the lobby.
    /// </summary>
    internal static bool ShouldShowCreateControl =>
        SNet.IsMaster && GameStateManager.CurrentStateName == eGameStateName.InLevel
        && RundownManager.ActiveExpedition != null
        && !RundownManager.ActiveExpedition.SkipLobby;
    /// <summary>
    /// Manual creation is blocked while the game is capturing, recalling or migrating the master.
    /// It is also blocked at every stage of this class's own recall, hard-sync and bridge sequence,
    /// so a user capture cannot overwrite the buffer mid-restore.
    /// </summary>
    internal static bool CanCreateManualCheckpoint =>
        ShouldShowCreateControl && CheckpointManager.Current != null && SNet.Capture != null
        && !SNet.Capture.IsCapturing && !SNet.Capture.IsRecalling
        && !SNet.MasterManagement.IsMigrating && !_suppressCheckpointSave
        && !_pendingDoorPreparationStarted && PendingRecall == null
        && _bridgeSnapshot == null && _playerResyncSnapshot == null
        && _activePlayerResync == null && PlayerResyncQueue.Count == 0;

    /// <summary>
    /// Host-triggered capture into the game's checkpoint buffer. It first stores a checkpoint at
    /// the local agent's eye position and then captures game state. Identity or agent failures are
    /// thrown inside the try, so every failure ends as a log entry plus a HUD warning rather than
    /// an exception to the caller.
    /// </summary>
    internal static void CreateManualCheckpoint()
    {
        if (!CanCreateManualCheckpoint)
            return;
        try
        {
            // Any slotted player who fails the readiness checks in GetUnreadyConnectedPlayers
            // stops the capture. In that case nothing is stored.
            var unready = GetUnreadyConnectedPlayers();
            if (unready.Count > 0)
            {
                ShowHostWarning("CHECKPOINT NOT CREATED\nWAIT FOR PLAYERS TO FINISH SYNCING");
                return;
            }
            var package = RundownManager.GetActiveExpeditionData();
            // Resolving the identity here only confirms that the names resolve; the identity value
            // itself is unused in this method.
            if (!TryGetIdentity(package, RundownManager.ActiveExpedition!, out var identity, out var identityError))
                throw new InvalidOperationException(identityError);
            var localAgent = Player.PlayerManager.GetLocalPlayerAgent();
            if (localAgent == null)
                throw new InvalidOperationException("local player agent is unavailable");
            CheckpointManager.StoreCheckpoint(localAgent.EyePosition);
            SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
            Core.Log.Info($"Manually created checkpoint for {GetExpeditionKey(package)}.");
        }
        catch (Exception ex)
        {
            Core.Log.Error($"Manual checkpoint creation failed: {ex}");
            ShowHostWarning("CHECKPOINT CREATION FAILED\nSEE HOST LOG");
        }
    }

    /// <summary>
    /// Host-side hook for expedition selection. Each call starts by clearing all earlier state. It
    /// then resolves the identity, keeps an unmodified copy of the package, loads the stored
    /// snapshot and checks it against the current data. Only when every step succeeds does it
    /// rewrite the seeds in the caller's package, so the level generated next matches the saved
    /// one. Each failure stops at that point and records LastSelectionError.
    /// </summary>
    internal static void OnSelectingExpedition(
        ref pActiveExpedition package,
        GameData.ExpeditionInTierData expedition)
    {
        // Returning here ignores selections made through ApplyActivePackage and stops clients from
        // running this logic.
        if (_applyingPackage || !SNet.IsMaster) return;
        ResetSelection();
        if (expedition == null || expedition.SkipLobby)
        {
            if (expedition != null)
                Core.Log.Info(
                    $"Persistent checkpoints disabled for {GetExpeditionKey(package)}: expedition skips the lobby.");
            return;
        }
        ActiveExpeditionKey = GetExpeditionKey(package);
        if (!TryGetIdentity(package, expedition, out var identity, out var error))
        {
            LastSelectionError = error;
            Core.Log.Warning(
                $"Checkpoint identity for {ActiveExpeditionKey} is unavailable: {error}");
            return;
        }
        _activeIdentity = identity;
        // The copy must be taken before ApplySeeds below, so _freshPackage keeps the seeds the
        // game chose for a fresh run.
        _freshPackage = ClonePackage(package);
        _hasFreshPackage = true;

        var load = CheckpointStore.TryLoad(identity);
        if (!load.Success)
        {
            LastSelectionError = load.Error;
            // A failed load with a null error leaves LastSelectionError null. ShouldShowControl
            // then stays false and nothing is logged.
            if (load.Error != null)
                Core.Log.Warning(
                    $"Checkpoint for {ActiveExpeditionKey} is unavailable: {load.Error}");
            return;
        }

        var snapshot = load.Snapshot!;
        // These checks run before generation and use only data and seeds: build revision, host
        // seed, lobby compatibility and a checksum computed from the saved seeds.
        if (!ValidateBeforeGeneration(snapshot, package, expedition, out error))
        {
            LastSelectionError = error;
            Core.Log.Warning(
                $"Checkpoint for {ActiveExpeditionKey} is incompatible: {error}");
            return;
        }

        ActiveSnapshot = snapshot;
        ResumeSelected = true;
        ApplySeeds(ref package, snapshot);
        Core.Log.Info(
            $"Selected persistent checkpoint for {ActiveExpeditionKey}; session seed {snapshot.SessionSeed}.");
    }

    /// <summary>
    /// Switches the selected expedition between the saved seeds and the fresh ones. Turning resume
    /// on reads the current active package and applies the snapshot seeds to it. Turning it off
    /// pushes back the copy from selection time. ResumeSelected flips only if SetActiveExpedition
    /// was invoked without an exception.
    /// </summary>
    internal static void ToggleResume()
    {
        if (!SNet.IsMaster || SkipUnsupportedActiveExpedition()
            || ActiveSnapshot == null || !_hasFreshPackage)
            return;
        var next = !ResumeSelected;
        var package = next
            ? RundownManager.GetActiveExpeditionData()
            : _freshPackage!;
        if (next)
            ApplySeeds(ref package, ActiveSnapshot);
        if (!ApplyActivePackage(package))
            return;
        ResumeSelected = next;
        Core.Log.Info(
            $"Resume checkpoint for {ActiveExpeditionKey}: {(next ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Runs after a level-start attempt. Failed starts and non-host calls change nothing. A resume
    /// choice arms PendingRecall with fresh timers; a fresh start queues deletion of the stored
    /// checkpoint and drops the in-memory snapshot.
    /// </summary>
    internal static void OnStartLevelResult(bool started)
    {
        if (!started || !SNet.IsMaster
            || SkipUnsupportedActiveExpedition()
            || string.IsNullOrEmpty(ActiveExpeditionKey) || _activeIdentity == null)
            return;
        if (ResumeSelected && ActiveSnapshot != null)
        {
            ResetPendingRecallDelay();
            PendingRecall = ActiveSnapshot;
            Core.Log.Info($"Expedition launch will recall checkpoint for {ActiveExpeditionKey}.");
        }
        else
        {
            CheckpointStore.EnqueueDelete(_activeIdentity.Value);
            ActiveSnapshot = null;
            Core.Log.Info(
                $"Fresh expedition selected; deleted the old checkpoint for {ActiveExpeditionKey}.");
        }
    }

    /// <summary>
    /// Converts the game's current checkpoint buffer into a persistent snapshot. Every capture pass
    /// is copied into managed byte arrays, per-player health, infection and ammo are recorded, and
    /// the result becomes the active, resume-selected snapshot queued for saving. Any exception is
    /// logged and the previous ActiveSnapshot stays in place.
    /// </summary>
    internal static void CaptureCheckpoint()
    {
        if (_suppressCheckpointSave || _pendingDoorPreparationStarted || !SNet.IsMaster)
            return;
        try
        {
            if (SkipUnsupportedActiveExpedition())
                return;
            var package = RundownManager.GetActiveExpeditionData();
            var expeditionKey = GetExpeditionKey(package);
            if (!TryGetIdentity(package, RundownManager.ActiveExpedition!, out var identity, out var identityError))
                throw new InvalidOperationException(identityError);
            var buffer = SNet.Capture.m_buffers[(int)eBufferType.CHECKPOINT];
            // A missing or invalid buffer makes the method return without saving and without
            // logging.
            if (buffer == null || !buffer.isValid)
                return;
            // The copy is element by element, so the snapshot does not share storage with the
            // buffer's arrays, which later captures can replace.
            var passes = new List<List<byte[]>>(SNet_CaptureBuffer.PassCount);
            for (var pass = 0; pass < SNet_CaptureBuffer.PassCount; pass++)
            {
                var source = buffer.m_passes[pass];
                var copy = new List<byte[]>(source.Count);
                for (var index = 0; index < source.Count; index++)
                    copy.Add(CopyBytes(source[index]));
                passes.Add(copy);
            }
            var players = new List<CapturedPlayer>();
            // The slot requirement starts from the highest value seen so far and only grows. For
            // example, with the floor at 4, a player with CharacterIndex 5 raises it to 6.
            var requiredSlots = _requiredSlotCapacity;
            foreach (var player in SNet.Slots.SlottedPlayers)
            {
                if (player == null)
                    continue;
                players.Add(CapturePlayerState(player));
                requiredSlots = Math.Max(requiredSlots, player.CharacterIndex + 1);
            }
            var snapshot = new CheckpointSnapshot
            {
                BuildRevision = CellBuildData.GetRevision(),
                ExpeditionKey = expeditionKey,
                RundownKey = package.rundownKey.data,
                RundownName = identity.RundownName,
                ExpeditionName = identity.ExpeditionName,
                Tier = (int)package.tier,
                ExpeditionIndex = package.expeditionIndex,
                HostSeed = package.hostIDSeed,
                SessionSeed = package.sessionSeed,
                LevelChecksum = buffer.data.levelChecksum,
                ProgressionTime = buffer.data.progressionTime,
                RecallCount = buffer.data.recallCount,
                SavedAtUtcTicks = DateTime.UtcNow.Ticks,
                RequiredSlotCapacity = requiredSlots,
                LobbyExpansionPresent = LobbyCompatibility.IsPresent,
                LobbyExpansionVersion = LobbyCompatibility.Version,
                Players = players,
                Passes = passes
            };

            ActiveExpeditionKey = expeditionKey;
            _activeIdentity = identity;
            ActiveSnapshot = snapshot;
            ResumeSelected = true;
            CheckpointStore.EnqueueSave(snapshot);
        }
        catch (Exception ex)
        {
            Core.Log.Error(ex);
        }
    }

    /// <summary>
    /// Polled on the host and returns true only on the call that starts RestoreAndRecall. Example
    /// timeline: everyone reaches InLevel at t=10, so the recall may proceed at 13. At 13, two
    /// doors are prepared, which moves the wait to 14, and the recall runs at 14. With no destroyed
    /// doors, the recall runs at 13 in the same call.
    /// </summary>
    internal static bool TryRecallPending()
    {
        var snapshot = PendingRecall;
        if (snapshot == null || !SNet.IsMaster)
        {
            ResetPendingRecallDelay();
            return false;
        }
        // Outside InLevel the pending recall normally just waits. It is cancelled only if door
        // preparation had already started.
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
        {
            if (_pendingDoorPreparationStarted)
            {
                PendingRecall = null;
                ResetPendingRecallDelay();
                Core.Log.Warning(
                    "Cancelled pending checkpoint recall after leaving InLevel during door preparation.");
            }
            return false;
        }
        if (SkipUnsupportedActiveExpedition())
            return false;
        // Waits while the game is capturing or recalling, or while no checkpoint manager exists.
        if (SNet.Capture.IsCapturing || SNet.Capture.IsRecalling ||
            CheckpointManager.Current == null)
            return false;
        if (!_pendingRecallDelayStarted)
        {
            // Every player must be in InLevel before the timer starts. The two true flags are
            // passed as they stand.
            if (!GameStateManager.IsEveryoneInState(eGameStateName.InLevel, true, true))
                return false;
            _pendingRecallDelayStarted = true;
            _pendingRecallNotBefore = Time.realtimeSinceStartup + PendingRecallDelaySeconds;
            ShowHostWarning("TEMPORAL INSTABILITY DETECTED\nRESTORING TIMELINE...\nEL PSY KONGROO");
            Core.Log.Info(
                $"All players reached InLevel; persistent checkpoint recall will begin in {PendingRecallDelaySeconds:F1} seconds.");
            return false;
        }
        if (Time.realtimeSinceStartup < _pendingRecallNotBefore)
            return false;
        if (!_pendingDoorPreparationStarted)
        {
            try
            {
                ValidateGeneratedLevel(snapshot);
                // The flag is set before Prepare runs, so checkpoint capture is already blocked
                // while doors change. If Prepare throws, the catch below resets it through
                // ResetPendingRecallDelay.
                _pendingDoorPreparationStarted = true;
                var destroyedDoors = DestroyedDoorPreparation.Prepare(snapshot);
                _pendingDoorPreparationNotBefore = Time.realtimeSinceStartup +
                    (destroyedDoors > 0 ? DoorPreparationDelaySeconds : 0f);
                Core.Log.Info(
                    $"Prepared {destroyedDoors} destroyed door(s) before persistent checkpoint recall; callback settling delay: {(destroyedDoors > 0 ? DoorPreparationDelaySeconds : 0f):F1} seconds.");
                if (destroyedDoors > 0)
                    return false;
            }
            catch (Exception ex)
            {
                // A validation or preparation failure drops the pending recall for good; it is not
                // retried on later calls.
                PendingRecall = null;
                ResetPendingRecallDelay();
                Core.Log.Error($"Persistent checkpoint door preparation failed: {ex}");
                return false;
            }
        }
        // With no destroyed doors, the deadline equals the time of preparation, so this check
        // passes in the same call.
        if (Time.realtimeSinceStartup < _pendingDoorPreparationNotBefore)
            return false;
        // PendingRecall is cleared before the recall, so a failure inside RestoreAndRecall is
        // logged once and not repeated.
        PendingRecall = null;
        ResetPendingRecallDelay();
        RestoreAndRecall(snapshot);
        return true;
    }

    /// <summary>
    /// Records the game's native sync-complete event. Only the event for the player currently being
    /// hard-synced counts, matched by lookup.
    /// </summary>
    internal static void OnPlayerEvent(SNet_Player player, SNet_PlayerEvent playerEvent)
    {
        if (playerEvent != SNet_PlayerEvent.PlayerInLevelisSynced || _activePlayerResync == null)
            return;
        if (player == null || player.Lookup != _activePlayerResync.Lookup)
            return;
        _activePlayerResyncSawNativeSync = true;
        Core.Log.Info(
            $"GTFO reported PlayerIsSynced for checkpoint hard-sync target {player.NickName} ({player.Lookup}); {GetPlayerSyncSummary(player)}.");
    }

    /// <summary>
    /// Advances the per-player hard-sync queue, one step per call, on the host in InLevel. Leaving
    /// InLevel or losing the host role discards the whole batch and its pending bridge. An active
    /// target finishes when it is Playing with an agent and either the native sync event arrived or
    /// its SyncProcessState reached Playing. After the cooldown, the next target starts. Once the
    /// queue is empty with no active target, the snapshot passes to BeginBridgeRecall.
    /// </summary>
    internal static void UpdatePlayerResync()
    {
        if (!SNet.IsMaster || GameStateManager.CurrentStateName != eGameStateName.InLevel)
        {
            ClearPlayerResyncs();
            return;
        }
        // Nothing is in progress, so the method returns early without the unsupported-expedition
        // check.
        if (_activePlayerResync == null && _playerResyncSnapshot == null && PlayerResyncQueue.Count == 0)
            return;
        if (SkipUnsupportedActiveExpedition())
            return;

        if (_activePlayerResync != null)
        {
            var target = _activePlayerResync;
            var player = FindSlottedPlayer(target.Lookup);
            // A target that left the session hub is dropped and the cooldown starts, so the next
            // player can be dequeued.
            if (player == null || !player.IsInSessionHub)
            {
                Core.Log.Warning(
                    $"Skipping checkpoint hard-sync for {target.DisplayName} ({target.Lookup}): player disconnected.");
                FinishActivePlayerResync();
            }
            else
            {
                if (IsPlayerPlayingWithAgent(player)
                    && (_activePlayerResyncSawNativeSync
                        || player.SyncProcessState == eSyncProcessState.Playing))
                {
                    Core.Log.Info(
                        $"Checkpoint hard-sync completed for {player.NickName} ({player.Lookup}); {GetPlayerSyncSummary(player)}.");
                    FinishActivePlayerResync();
                }
                else if (!_activePlayerResyncTimedOut
                    && Time.realtimeSinceStartup >= _activePlayerResyncDeadline)
                {
                    // At the deadline, Playing with an agent is accepted even without the other
                    // signals. Anything else is reported once and the target stays active.
                    if (IsPlayerPlayingWithAgent(player))
                    {
                        Core.Log.Warning(
                            $"Checkpoint hard-sync completion signals were stale or missed for {player.NickName} ({player.Lookup}); accepting Playing with a valid agent " +
                            $"after {PlayerResyncTimeoutSeconds:F0} seconds. {GetPlayerSyncSummary(player)}.");
                        FinishActivePlayerResync();
                    }
                    else
                    {
                        Core.Log.Error(
                            $"Checkpoint hard-sync timed out for {player.NickName} ({player.Lookup}). " +
                            $"Remaining queued players: {PlayerResyncQueue.Count}. {GetPlayerSyncSummary(player)}. " +
                            "The canonical checkpoint will not be created; that player should leave and rejoin.");
                        ShowHostWarning($"CHECKPOINT SYNC FAILED: {player.NickName}\nLEAVE AND REJOIN");
                        _activePlayerResyncTimedOut = true;
                    }
                }
            }
        }

        // This check also holds the queue behind a timed-out target, since that target is never
        // cleared here.
        if (_activePlayerResync != null || Time.realtimeSinceStartup < _nextPlayerResyncTime)
            return;
        // The loop only skips disconnected entries. The first reachable player is started and the
        // method returns, so at most one hard-sync starts per call.
        while (PlayerResyncQueue.Count > 0)
        {
            var resync = PlayerResyncQueue.Dequeue();
            var player = FindSlottedPlayer(resync.Lookup);
            if (player == null || !player.IsInSessionHub)
            {
                Core.Log.Warning(
                    $"Skipping checkpoint hard-sync for {resync.DisplayName} ({resync.Lookup}): player disconnected.");
                continue;
            }
            try
            {
                _activePlayerResync = resync;
                _activePlayerResyncDeadline =
                    Time.realtimeSinceStartup + PlayerResyncTimeoutSeconds;
                _activePlayerResyncSawNativeSync = false;
                _activePlayerResyncTimedOut = false;
                StartPlayerHardSync(player);
                Core.Log.Info(
                    $"Started checkpoint hard-sync for {player.NickName} ({player.Lookup}); {GetPlayerSyncSummary(player)}.");
            }
            catch (Exception ex)
            {
                Core.Log.Error(
                    $"Failed to start checkpoint hard-sync for {player.NickName} ({player.Lookup}): {ex}");
                ShowHostWarning($"CHECKPOINT SYNC FAILED: {player.NickName}\nLEAVE AND REJOIN");
                // A failure to start aborts the whole batch, including the pending bridge, because
                // ClearPlayerResyncs also nulls _playerResyncSnapshot.
                ClearPlayerResyncs();
            }
            return;
        }

        if (_playerResyncSnapshot != null)
        {
            // The snapshot is read into a local first, because ClearPlayerResyncs nulls the field
            // before BeginBridgeRecall needs it.
            var snapshot = _playerResyncSnapshot;
            ClearPlayerResyncs();
            BeginBridgeRecall(snapshot);
        }
    }

    /// <summary>
    /// Finishes the restore by capturing a new canonical checkpoint and recalling it for all
    /// players. It waits for the 2-second settle window and for no capture or recall to be running.
    /// It then waits for every connected player to be capture-ready, up to the deadline. Example:
    /// bridge begun at t=100, so no action before 102, and players still unready at 120 cancel it.
    /// The finally block clears the bridge after any attempt, so it runs at most once per snapshot.
    /// </summary>
    internal static void UpdateBridgeRecall()
    {
        var snapshot = _bridgeSnapshot;
        if (snapshot == null)
            return;
        if (!SNet.IsMaster || GameStateManager.CurrentStateName != eGameStateName.InLevel)
        {
            ClearBridgeRecall();
            return;
        }
        if (SkipUnsupportedActiveExpedition())
            return;
        if (Time.realtimeSinceStartup < _bridgeNotBefore
            || SNet.Capture.IsCapturing || SNet.Capture.IsRecalling)
            return;
        var unready = GetUnreadyConnectedPlayers();
        if (unready.Count > 0 && Time.realtimeSinceStartup < _bridgeDeadline)
            return;
        if (unready.Count > 0)
        {
            var names = string.Join(", ", unready.Select(player => player.NickName));
            Core.Log.Error(
                $"Timed out waiting for checkpoint bridge players after {BridgeReadyTimeoutSeconds:F0} seconds: {names}. " +
                "The canonical checkpoint recall was cancelled to avoid splitting the session again.");
            ShowHostWarning($"CHECKPOINT SYNC INCOMPLETE: {names}\nLEAVE AND REJOIN");
            ClearBridgeRecall();
            return;
        }

        try
        {
            // Saved health, infection and ammo are written into the live agents before the
            // capture, so the canonical buffer carries the restored resources.
            ApplySavedPlayerResources(snapshot);
            LogCurrentPlayerResources("Checkpoint bridge resources");
            // The prior suppression value is restored rather than forced to false.
            bool previousSuppression = _suppressCheckpointSave;
            try
            {
                _suppressCheckpointSave = true;
                SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
            }
            finally
            {
                _suppressCheckpointSave = previousSuppression;
            }
            var buffer = SNet.Capture.m_buffers[(int)eBufferType.CHECKPOINT];
            if (buffer == null || !buffer.isValid)
                throw new InvalidOperationException("canonical checkpoint capture was invalid");
            CheckpointManager.ReloadCheckpoint();
            // A refused ForceStartPlaying command is only logged; the recall still goes ahead.
            if (!SNet.Sync.SessionCommand(eSessionCommandType.ForceStartPlaying, 0))
                Core.Log.Warning(
                    "GTFO rejected ForceStartPlaying before canonical checkpoint recall; continuing with recall.");
            StartCanonicalAllPlayerRecall();
            Core.Log.Info(
                $"Captured and recalled canonical checkpoint for {snapshot.ExpeditionKey} with GTFO's explicit all-player checkpoint protocol.");
        }
        catch (Exception ex)
        {
            Core.Log.Error($"Canonical checkpoint bridge failed: {ex}");
            ShowHostWarning("CHECKPOINT SYNC FAILED\nLEAVE AND REJOIN");
        }
        finally
        {
            ClearBridgeRecall();
        }
    }

    /// <summary>
    /// Called when an expedition succeeds. It cancels every pending stage and queues deletion of
    /// the stored checkpoint. The expedition key and identity stay set afterwards.
    /// </summary>
    internal static void ClearOnSuccess()
    {
        if (!SNet.IsMaster || SkipUnsupportedActiveExpedition() || string.IsNullOrEmpty(ActiveExpeditionKey))
            return;
        PendingRecall = null;
        ResetPendingRecallDelay();
        ActiveSnapshot = null;
        ResumeSelected = false;
        ClearPlayerResyncs();
        ClearBridgeRecall();
        if (_activeIdentity != null)
            CheckpointStore.EnqueueDelete(_activeIdentity.Value);
        Core.Log.Info($"Expedition succeeded; deleted checkpoint for {ActiveExpeditionKey}.");
    }

    /// <summary>
    /// With no snapshot, the text shows the last selection error. Otherwise it shows a checkbox
    /// reflecting ResumeSelected and the save time, converted from UTC ticks to local time in the
    /// short "g" format.
    /// </summary>
    internal static string GetButtonText()
    {
        if (ActiveSnapshot == null)
            return $"<color=#FF8050>CHECKPOINT UNAVAILABLE</color>  <size=55%>{LastSelectionError}</size>";
        var when = new DateTime(ActiveSnapshot.SavedAtUtcTicks, DateTimeKind.Utc)
            .ToLocalTime();
        return $"[{(ResumeSelected ? "X" : " ")}] RESUME CHECKPOINT  <size=65%>{when:g}</size>";
    }

    /// <summary>
    /// Raises _requiredSlotCapacity to cover every slotted player's CharacterIndex and never lowers
    /// it. Exceptions are swallowed, so a failed scan leaves the current value.
    /// </summary>
    internal static void ObserveCurrentSlots()
    {
        if (!SNet.HasLocalPlayer)
            return;
        try
        {
            foreach (var player in SNet.Slots.SlottedPlayers)
                if (player != null)
                    _requiredSlotCapacity = Math.Max(
                        _requiredSlotCapacity, player.CharacterIndex + 1);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Loads the saved checkpoint into the game and recalls it locally. A fresh capture supplies a
    /// valid buffer. Its passes are then replaced with the saved bytes and its header is patched
    /// with the saved checksum, progression time and recall count, keeping the new buffer ID. After
    /// the local recall, the progression time is checked and the remote human hard-syncs are
    /// queued. The finally block always lifts capture suppression.
    /// </summary>
    private static void RestoreAndRecall(CheckpointSnapshot snapshot)
    {
        SNet_CaptureBuffer? buffer = null;
        try
        {
            ValidateGeneratedLevel(snapshot);
            // Remote humans are collected before the recall, so the hard-sync list reflects who
            // was in the session hub at that moment.
            var connectedHumans = CaptureConnectedHumans(snapshot);
            _suppressCheckpointSave = true;
            SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
            buffer = SNet.Capture.m_buffers[(int)eBufferType.CHECKPOINT];
            var bufferId = buffer.data.bufferID;
            // ValidateGeneratedLevel has already ensured the saved pass count equals the buffer's,
            // so each saved pass maps onto an existing buffer pass.
            for (var pass = 0; pass < snapshot.Passes.Count; pass++)
            {
                var target = buffer.m_passes[pass];
                target.Clear();
                foreach (var bytes in snapshot.Passes[pass])
                    target.Add(new Il2CppStructArray<byte>(bytes));
            }

            // The header is read into a local, edited and assigned back below. If the header is a
            // value type, edits to the local alone would not reach the buffer.
            var data = buffer.data;
            data.sendingPlayerLookup = SNet.LocalPlayer.Lookup;
            data.levelChecksum = snapshot.LevelChecksum;
            data.bufferID = bufferId;
            data.progressionTime = snapshot.ProgressionTime;
            data.recallCount = snapshot.RecallCount;
            buffer.data = data;
            buffer.isValid = true;
            CheckpointManager.ReloadCheckpoint();
            SNet.Capture.InitCheckpointRecall();
            SNet.Capture.RecallGameState(eBufferType.CHECKPOINT);
            // Confirms that the recall actually took effect. For example, a saved time of 512.30
            // with a current time still at 0.00 throws, and the buffer is cleared in the catch.
            if (Math.Abs(
                Clock.ExpeditionProgressionTime - snapshot.ProgressionTime) > 0.01f)
                throw new InvalidOperationException(
                    $"Checkpoint recall returned without restoring progression time {snapshot.ProgressionTime:F2} (current {Clock.ExpeditionProgressionTime:F2}).");
            Core.Log.Info(
                $"Recalled persistent checkpoint for {snapshot.ExpeditionKey} at {Clock.ExpeditionProgressionTime:F2} seconds.");

            QueuePlayerResyncs(connectedHumans, snapshot);
        }
        catch (Exception ex)
        {
            // Clearing the buffer on failure keeps partly overwritten saved passes from remaining
            // in the checkpoint buffer.
            buffer?.Clear();
            Core.Log.Error($"Persistent checkpoint recall failed: {ex}");
        }
        finally
        {
            _suppressCheckpointSave = false;
        }
    }

    /// <summary>
    /// Checks the level after generation and throws with a reason on the first mismatch. The checks
    /// are: mission identity, the checksum the local session reports, lobby compatibility, and the
    /// number of capture passes.
    /// </summary>
    private static void ValidateGeneratedLevel(CheckpointSnapshot snapshot)
    {
        if (!TryGetIdentity(RundownManager.GetActiveExpeditionData(), RundownManager.ActiveExpedition!,
            out var currentIdentity, out var identityError))
            throw new InvalidOperationException(identityError);
        if (snapshot.Identity != currentIdentity)
            throw new InvalidOperationException("Current mission names do not match the saved checkpoint.");
        var checksum = SNet.LocalPlayer.Session.levelChecksum;
        if (checksum != snapshot.LevelChecksum)
            throw new InvalidOperationException(
                $"Generated level checksum {checksum} does not match checkpoint {snapshot.LevelChecksum}.");
        if (!LobbyCompatibility.CanRepresent(snapshot, out var lobbyReason))
            throw new InvalidOperationException(lobbyReason);
        if (snapshot.Passes.Count != SNet_CaptureBuffer.PassCount)
            throw new InvalidOperationException(
                $"Checkpoint has {snapshot.Passes.Count} capture passes, game expects {SNet_CaptureBuffer.PassCount}.");
    }

    /// <summary>
    /// Lists remote human players in the session hub, excluding the master and bots. Whether the
    /// player is in the saved roster is only logged; players without saved state are still queued.
    /// </summary>
    private static List<PlayerResync> CaptureConnectedHumans(CheckpointSnapshot snapshot)
    {
        var rosterLookups = snapshot.Players
            .Where(player => !player.IsBot)
            .Select(player => player.Lookup)
            .ToHashSet();
        var players = new List<PlayerResync>();
        foreach (var player in SNet.Slots.SlottedPlayers)
        {
            if (player == null || player.IsMaster || player.IsBot
                || !player.IsInSessionHub)
                continue;
            players.Add(new PlayerResync(player.Lookup, player.NickName));
            Core.Log.Info(
                $"Checkpoint player mapping: {player.NickName} ({player.Lookup}), " +
                $"character {player.CharacterIndex}, saved state {(rosterLookups.Contains(player.Lookup) ? "found" : "not found; vanilla defaults will apply")}, " +
                $"fresh agent key {GetPlayerAgentKey(player)}.");
        }
        return players;
    }

    /// <summary>
    /// Replaces any previous batch with these players. With no remote humans, the bridge begins at
    /// once; otherwise the first hard-sync waits 1.5 seconds.
    /// </summary>
    private static void QueuePlayerResyncs(
        IEnumerable<PlayerResync> players, CheckpointSnapshot snapshot)
    {
        ClearPlayerResyncs();
        _playerResyncSnapshot = snapshot;
        foreach (var player in players)
            PlayerResyncQueue.Enqueue(player);
        if (PlayerResyncQueue.Count == 0)
        {
            ClearPlayerResyncs();
            BeginBridgeRecall(snapshot);
            return;
        }
        _nextPlayerResyncTime = Time.realtimeSinceStartup + InitialPlayerResyncDelaySeconds;
        Core.Log.Info(
            $"Queued {PlayerResyncQueue.Count} connected human player(s) for fresh DropIn hard-sync; " +
            $"the first sync will begin in {InitialPlayerResyncDelaySeconds:F1} seconds.");
    }

    /// <summary>
    /// Starts the game's single-player recall for one remote player through reflection, since
    /// StartRecall(SNet_Player) may be non-public. The player is marked Syncing before the invoke
    /// and set back to Playing if the invoke throws. The exception is rethrown, wrapped by
    /// reflection in a TargetInvocationException.
    /// </summary>
    private static void StartPlayerHardSync(SNet_Player player)
    {
        _startSinglePlayerRecall ??= typeof(SNet_SyncManager).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(method =>
            {
                var parameters = method.GetParameters();
                return method.Name == "StartRecall" && parameters.Length == 1
                    && parameters[0].ParameterType == typeof(SNet_Player);
            }) ?? throw new MissingMethodException(
                typeof(SNet_SyncManager).FullName,
                "StartRecall(SNet_Player)");
        Core.Log.Info(
            $"DropIn capture resources for {player.NickName} ({player.Lookup}): {GetPlayerResourceSummary(player)}.");
        player.SyncProcessState = eSyncProcessState.Syncing;
        try
        {
            _startSinglePlayerRecall.Invoke(SNet.Sync, new object[] { player });
        }
        catch
        {
            player.SyncProcessState = eSyncProcessState.Playing;
            throw;
        }
    }

    /// <summary>
    /// Order matters: the checkpoint recall is initialised and session data is sent to each synced
    /// remote player before the buffer and the recall command are sent. The host recalls locally
    /// last. targetCount is used only in the log.
    /// </summary>
    private static void StartCanonicalAllPlayerRecall()
    {
        SNet.Capture.InitCheckpointRecall();
        var targetCount = 0;
        foreach (var player in SNet.Slots.PlayersSynchedWithGame)
        {
            if (player == null || player.IsMaster)
                continue;
            SNet.Sync.SendPlayerData_Session_SyncAllTo(player);
            targetCount++;
        }
        SNet.Capture.SendBuffer(eBufferType.CHECKPOINT, null, false);
        SNet.Capture.SendBufferCommand(
            eBufferType.CHECKPOINT,
            eBufferOperationType.CHECKPOINT_RECALL, null, 0);
        SNet.Capture.RecallGameState(eBufferType.CHECKPOINT);
        Core.Log.Info(
            $"Explicit canonical checkpoint recall sent to {targetCount} synced remote player(s).");
    }

    /// <summary>
    /// Both the settle window and the readiness deadline are measured from this same moment.
    /// </summary>
    private static void BeginBridgeRecall(CheckpointSnapshot snapshot)
    {
        _bridgeSnapshot = snapshot;
        var now = Time.realtimeSinceStartup;
        _bridgeNotBefore = now + BridgeStabilizationSeconds;
        _bridgeDeadline = now + BridgeReadyTimeoutSeconds;
        Core.Log.Info(
            $"All checkpoint hard-syncs completed; canonical all-player recall will begin after " +
            $"at least {BridgeStabilizationSeconds:F1} seconds once current players are capture-ready.");
    }

    /// <summary>
    /// Returns slotted players not ready for a capture. Humans outside the session hub are skipped
    /// entirely. Bots need no Playing session mode but still need a sync, an agent and a backpack.
    /// Any exception while checking a player counts that player as unready.
    /// </summary>
    private static List<SNet_Player> GetUnreadyConnectedPlayers()
    {
        var players = new List<SNet_Player>();
        foreach (var player in SNet.Slots.SlottedPlayers)
        {
            if (player == null || (!player.IsBot && !player.IsInSessionHub))
                continue;
            try
            {
                if (!((player.IsBot || player.Session.mode == eReplicationMode.Playing)
                    && !player.IsOutOfSync && player.HasPlayerAgent
                    && PlayerBackpackManager.TryGetBackpack(player, out _)))
                    players.Add(player);
            }
            catch
            {
                players.Add(player);
            }
        }
        return players;
    }

    /// <summary>
    /// Writes each saved player's resources onto the current agent with the same lookup. Players
    /// without saved resources, or without an agent or backpack, are skipped, and one player's
    /// failure does not stop the others. Health is the clamped relative value times the current
    /// maximum, so 0.5 with a maximum of 25 gives 12.5; infection 1.3 clamps to 1.
    /// </summary>
    private static void ApplySavedPlayerResources(CheckpointSnapshot snapshot)
    {
        foreach (var saved in snapshot.Players)
        {
            if (!saved.HasResources)
                continue;
            var player = FindSlottedPlayer(saved.Lookup);
            if (player == null || !player.HasPlayerAgent
                || !PlayerBackpackManager.TryGetBackpack(player, out var backpack))
            {
                Core.Log.Warning(
                    $"Could not apply saved resources for player {saved.Lookup}: current agent or backpack unavailable.");
                continue;
            }
            try
            {
                var agent = player.PlayerAgent.TryCast<PlayerAgent>()
                    ?? throw new InvalidOperationException(
                        "player agent could not be cast to PlayerAgent");
                agent.Damage.Health = Mathf.Clamp01(saved.HealthRel)
                    * agent.Damage.HealthMax;
                agent.Damage.Infection = Mathf.Clamp01(saved.Infection);
                var ammo = CreateAmmoDataForCapture(player, backpack, saved);
                backpack.AmmoStorage.SetStorageData(ref ammo);
                Core.Log.Info(
                    $"Applied saved resources for {player.NickName} ({player.Lookup}): " +
                    $"health={saved.HealthRel:P0}, infection={saved.Infection:P0}, {GetPlayerResourceSummary(player)}.");
            }
            catch (Exception ex)
            {
                Core.Log.Warning(
                    $"Could not apply saved resources for {player.NickName} ({player.Lookup}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Builds ammo storage data from saved values. For the local backpack, or a bot when running as
    /// host, the ammo loaded in the standard and special clips is subtracted first, as bullet count
    /// times cost per bullet. For example, 100 saved, a clip of 20 and a cost of 2 leaves 60. Every
    /// value is floored at zero.
    /// </summary>
    private static pAmmoStorageData CreateAmmoDataForCapture(
        SNet_Player player, PlayerBackpack backpack, CapturedPlayer saved)
    {
        var standardAmmo = saved.StandardAmmo;
        var specialAmmo = saved.SpecialAmmo;
        if (backpack.IsLocal || (SNet.IsMaster && player.IsBot))
        {
            standardAmmo -= backpack.AmmoStorage
                .GetClipAmmoFromSlot(InventorySlot.GearStandard)
                * backpack.AmmoStorage.StandardAmmo.CostOfBullet;
            specialAmmo -= backpack.AmmoStorage
                .GetClipAmmoFromSlot(InventorySlot.GearSpecial)
                * backpack.AmmoStorage.SpecialAmmo.CostOfBullet;
        }
        var result = new pAmmoStorageData();
        result.PlayerLookup = player.Lookup;
        result.hasSetAmmo = true;
        result.standardAmmo.Set(Mathf.Max(0f, standardAmmo), 500f);
        result.specialAmmo.Set(Mathf.Max(0f, specialAmmo), 500f);
        result.classAmmo.Set(Mathf.Max(0f, saved.ClassAmmo), 500f);
        result.resourcePackAmmo.Set(Mathf.Max(0f, saved.ResourcePackAmmo), 500f);
        result.consumableAmmo.Set(Mathf.Max(0f, saved.ConsumableAmmo), 500f);
        return result;
    }

    /// <summary>
    /// Records one player's resources. A missing agent or backpack, or any exception, produces an
    /// entry with HasResources false and zeros. ApplySavedPlayerResources skips such entries.
    /// </summary>
    private static CapturedPlayer CapturePlayerState(SNet_Player player)
    {
        try
        {
            if (!player.HasPlayerAgent
                || !PlayerBackpackManager.TryGetBackpack(player, out var backpack))
                return new CapturedPlayer(player.Lookup, player.CharacterIndex, player.IsBot,
                    false, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
            var agent = player.PlayerAgent.TryCast<PlayerAgent>()
                ?? throw new InvalidOperationException(
                    "player agent could not be cast to PlayerAgent");
            var ammo = backpack.AmmoStorage.GetStorageDataForCapture();
            return new CapturedPlayer(
                player.Lookup, player.CharacterIndex, player.IsBot, true,
                agent.Damage.GetHealthRel(), agent.Damage.Infection,
                ammo.standardAmmo.Get(500f), ammo.specialAmmo.Get(500f),
                ammo.classAmmo.Get(500f), ammo.resourcePackAmmo.Get(500f),
                ammo.consumableAmmo.Get(500f));
        }
        catch (Exception ex)
        {
            Core.Log.Warning(
                $"Could not capture resources for {player.NickName} ({player.Lookup}): {ex.Message}");
            return new CapturedPlayer(player.Lookup, player.CharacterIndex, player.IsBot,
                false, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        }
    }

    /// <summary>
    /// Linear search of the slotted players by lookup; it returns null when no player matches.
    /// </summary>
    private static SNet_Player? FindSlottedPlayer(ulong lookup)
    {
        foreach (var player in SNet.Slots.SlottedPlayers)
            if (player != null && player.Lookup == lookup)
                return player;
        return null;
    }

    /// <summary>
    /// Diagnostic agent key used only in logs. It returns "none" when there is no agent or reading
    /// it fails.
    /// </summary>
    private static string GetPlayerAgentKey(SNet_Player player)
    {
        try
        {
            if (player.HasPlayerAgent)
                return player.PlayerAgent.GetReplicator().Key.ToString();
        }
        catch
        {
            // Diagnostic only.
        }
        return "none";
    }

    /// <summary>
    /// One-line sync state for logs. It still reports the native-sync flag when reading the session
    /// throws.
    /// </summary>
    private static string GetPlayerSyncSummary(SNet_Player player)
    {
        try
        {
            return
                $"mode={player.Session.mode}, processState={player.SyncProcessState}, " +
                $"hasAgent={player.HasPlayerAgent}, agent key={GetPlayerAgentKey(player)}, " +
                $"native PlayerIsSynced={_activePlayerResyncSawNativeSync}";
        }
        catch (Exception ex)
        {
            return $"sync state unavailable ({ex.Message}), native PlayerIsSynced={_activePlayerResyncSawNativeSync}";
        }
    }

    /// <summary>
    /// Any exception while reading session state counts as not Playing.
    /// </summary>
    private static bool IsPlayerPlayingWithAgent(SNet_Player player)
    {
        try
        {
            return player.Session.mode == eReplicationMode.Playing && player.HasPlayerAgent;
        }
        catch
        {
            return false;
        }
    }

    private static void LogCurrentPlayerResources(string label)
    {
        foreach (var player in SNet.Slots.SlottedPlayers)
        {
            if (player == null)
                continue;
            Core.Log.Info(
                $"{label} for {player.NickName} ({player.Lookup}): {GetPlayerResourceSummary(player)}.");
        }
    }

    /// <summary>
    /// Ammo summary used only in logs. It reads the same capture data as CapturePlayerState, and on
    /// failure returns a text reason instead of throwing.
    /// </summary>
    private static string GetPlayerResourceSummary(SNet_Player player)
    {
        try
        {
            if (!PlayerBackpackManager.TryGetBackpack(player, out var backpack))
                return "backpack unavailable";
            var ammo = backpack.AmmoStorage.GetStorageDataForCapture();
            return
                $"standard={ammo.standardAmmo.Get(500f):F1}, " +
                $"special={ammo.specialAmmo.Get(500f):F1}, " +
                $"tool={ammo.classAmmo.Get(500f):F1}, " +
                $"resourcePack={ammo.resourcePackAmmo.Get(500f):F1}, " +
                $"consumable={ammo.consumableAmmo.Get(500f):F1}";
        }
        catch (Exception ex)
        {
            return $"unavailable ({ex.Message})";
        }
    }

    /// <summary>
    /// Shows a HUD message to the host. It never throws, so callers can use it inside catch blocks;
    /// a missing HUD is only logged.
    /// </summary>
    private static void ShowHostWarning(string message)
    {
        try
        {
            var playerLayer = GuiManager.PlayerLayer;
            if (playerLayer == null || playerLayer.m_wardenIntel == null)
            {
                Core.Log.Warning(
                    "Could not display checkpoint warning: the player Warden HUD is unavailable.");
                return;
            }
            playerLayer.ShowWardenIntel(message, 0f, 8.0f);
        }
        catch (Exception ex)
        {
            Core.Log.Warning(
                $"Could not display checkpoint sync warning: {ex.Message}");
        }
    }

    private static void ClearBridgeRecall()
    {
        _bridgeSnapshot = null;
        _bridgeNotBefore = 0f;
        _bridgeDeadline = 0f;
    }

    /// <summary>
    /// Also drops _playerResyncSnapshot, so clearing cancels the pending bridge handoff as well as
    /// the queue.
    /// </summary>
    private static void ClearPlayerResyncs()
    {
        PlayerResyncQueue.Clear();
        _activePlayerResync = null;
        _playerResyncSnapshot = null;
        _activePlayerResyncDeadline = 0f;
        _nextPlayerResyncTime = 0f;
        _activePlayerResyncSawNativeSync = false;
        _activePlayerResyncTimedOut = false;
    }

    /// <summary>
    /// Frees the queue for the next player after the 0.25-second cooldown. The pending snapshot and
    /// remaining entries are kept.
    /// </summary>
    private static void FinishActivePlayerResync()
    {
        _activePlayerResync = null;
        _activePlayerResyncDeadline = 0f;
        _activePlayerResyncSawNativeSync = false;
        _activePlayerResyncTimedOut = false;
        _nextPlayerResyncTime = Time.realtimeSinceStartup + PlayerResyncDelaySeconds;
    }

    /// <summary>
    /// Checks before generation: build revision, host seed, lobby compatibility and level checksum.
    /// The expedition's seeds are set to the saved ones to compute the checksum, and the finally
    /// block restores the originals even if GetChecksum throws. On success, reason is an empty
    /// string.
    /// </summary>
    private static bool ValidateBeforeGeneration(
        CheckpointSnapshot snapshot, pActiveExpedition package,
        GameData.ExpeditionInTierData expedition, out string reason)
    {
        if (snapshot.BuildRevision != CellBuildData.GetRevision())
        {
            reason =
                $"saved build {snapshot.BuildRevision}, current build {CellBuildData.GetRevision()}";
            return false;
        }
        if (snapshot.HostSeed != package.hostIDSeed)
        {
            reason = "checkpoint belongs to a different host";
            return false;
        }
        if (!LobbyCompatibility.CanRepresent(snapshot, out reason))
            return false;
        expedition.GetSeeds(out var originalHost, out var originalSession);
        try
        {
            expedition.SetSeeds(snapshot.HostSeed, snapshot.SessionSeed);
            var checksum = expedition.GetChecksum();
            if (checksum != snapshot.LevelChecksum)
            {
                reason =
                    $"saved level checksum {snapshot.LevelChecksum}, current data produces {checksum}";
                return false;
            }
        }
        finally
        {
            expedition.SetSeeds(originalHost, originalSession);
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Only the two seeds change; every other field of the package is left as is.
    /// </summary>
    private static void ApplySeeds(
        ref pActiveExpedition package, CheckpointSnapshot snapshot)
    {
        package.hostIDSeed = snapshot.HostSeed;
        package.sessionSeed = snapshot.SessionSeed;
    }

    /// <summary>
    /// Copies the package field by field, so _freshPackage does not change when ApplySeeds later
    /// edits the caller's package.
    /// </summary>
    private static pActiveExpedition ClonePackage(pActiveExpedition source)
    {
        return new pActiveExpedition
        {
            PlayerData = source.PlayerData,
            rundownType = source.rundownType,
            rundownKey = source.rundownKey,
            tier = source.tier,
            expeditionIndex = source.expeditionIndex,
            hostIDSeed = source.hostIDSeed,
            sessionSeed = source.sessionSeed,
            sessionGUID = source.sessionGUID
        };
    }

    /// <summary>
    /// Pushes a package into RundownManager through reflection. It prefers the three-parameter
    /// overload, chosen by ordering on parameter count, and passes true as its flag.
    /// _applyingPackage is set only around the invoke and reset in finally. Any failure, including
    /// a missing overload, is logged and returns false.
    /// </summary>
    private static bool ApplyActivePackage(pActiveExpedition package)
    {
        try
        {
            _setActiveExpedition ??= typeof(RundownManager).GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(method => method.Name == "SetActiveExpedition")
                .Where(method =>
                {
                    var parameters = method.GetParameters();
                    return parameters.Length is 2 or 3
                        && parameters[0].ParameterType == typeof(pActiveExpedition)
                        && parameters[1].ParameterType ==
                            typeof(GameData.ExpeditionInTierData)
                        && (parameters.Length == 2
                            || parameters[2].ParameterType == typeof(bool));
                })
                .OrderByDescending(method => method.GetParameters().Length)
                .FirstOrDefault() ??
                    throw new MissingMethodException(
                        typeof(RundownManager).FullName,
                        "SetActiveExpedition(pActiveExpedition, ExpeditionInTierData[, bool])");

            object[] args = _setActiveExpedition.GetParameters().Length == 3
                ? new object[] { package, RundownManager.ActiveExpedition!, true }
                : new object[] { package, RundownManager.ActiveExpedition! };
            _applyingPackage = true;
            _setActiveExpedition.Invoke(RundownManager.Current, args);
            return true;
        }
        catch (Exception ex)
        {
            Core.Log.Error($"Failed to switch expedition seed package: {ex}");
            return false;
        }
        finally
        {
            _applyingPackage = false;
        }
    }

    /// <summary>
    /// Joins rundown key, tier name and index with underscores; for example, key "Local_7" and
    /// index 2 give "Local_7_&lt;tier&gt;_2".
    /// </summary>
    private static string GetExpeditionKey(pActiveExpedition package)
    {
        return $"{package.rundownKey.data}_{package.tier}_{package.expeditionIndex}";
    }

    /// <summary>
    /// Builds the name-based identity stored with a checkpoint. A local rundown key must be
    /// "Local_" followed by digits only; NumberStyles.None rejects signs and spaces, so "Local_42"
    /// gives block 42 but "Local_ 42" fails. The block must map back to the same key. The rundown
    /// name prefers untranslated text, then the localisation ID, then the block name. Any exception
    /// becomes the reason text and the method returns false.
    /// </summary>
    private static bool TryGetIdentity(
        pActiveExpedition package, GameData.ExpeditionInTierData expedition,
        out CheckpointIdentity identity, out string reason)
    {
        identity = default;
        try
        {
            GameData.RundownDataBlock rundown;
            if (package.rundownType == eRundownKey.Local)
            {
                if (package.rundownKey.data == null ||
                    !package.rundownKey.data.StartsWith("Local_", StringComparison.Ordinal) ||
                    !uint.TryParse(package.rundownKey.data.AsSpan(6),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var localId))
                    throw new InvalidOperationException("local rundown key is invalid");
                rundown = GameData.RundownDataBlock.GetBlock(localId);
                if (rundown == null || RundownManager.GetLocalRundownKey(rundown) !=
                    package.rundownKey.data)
                    throw new InvalidOperationException("local rundown data is unavailable");
            }
            else if (!RundownManager.TryGetRundownData(package.rundownType, out rundown) ||
                     rundown == null)
            {
                throw new InvalidOperationException("rundown data is unavailable");
            }
            var title = rundown.StorytellingData.Title;
            var rundownIdentity = !string.IsNullOrWhiteSpace(title.UntranslatedText)
                ? "text:" + title.UntranslatedText
                : title.Id != 0
                    ? "loc:" + title.Id.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                    : !string.IsNullOrWhiteSpace(rundown.name)
                        ? "block:" + rundown.name
                        : string.Empty;
            identity = new CheckpointIdentity(
                GetExpeditionKey(package), rundownIdentity, expedition.Descriptive.PublicName);
            if (!identity.IsValid)
                throw new InvalidOperationException("rundown or expedition name is empty");
            reason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns true when no expedition is active or it skips the lobby, and in that case also
    /// clears all selection and recall state as a side effect.
    /// </summary>
    private static bool SkipUnsupportedActiveExpedition()
    {
        var expedition = RundownManager.ActiveExpedition;
        if (expedition != null && !expedition.SkipLobby)
            return false;
        ResetSelection();
        return true;
    }

    /// <summary>
    /// Copies the array element by element into a new managed byte array of the same length.
    /// </summary>
    private static byte[] CopyBytes(Il2CppStructArray<byte> source)
    {
        var result = new byte[source.Length];
        for (var index = 0; index < source.Length; index++)
            result[index] = source[index];
        return result;
    }

    /// <summary>
    /// Returns every selection, recall, hard-sync and bridge field to idle. The cached reflection
    /// handles, _freshPackage's contents and the suppression and applying flags are not touched.
    /// </summary>
    private static void ResetSelection()
    {
        ActiveSnapshot = null;
        PendingRecall = null;
        ResetPendingRecallDelay();
        ActiveExpeditionKey = string.Empty;
        _activeIdentity = null;
        ResumeSelected = false;
        LastSelectionError = null;
        _hasFreshPackage = false;
        _requiredSlotCapacity = 4;
        ClearPlayerResyncs();
        ClearBridgeRecall();
    }

    private static void ResetPendingRecallDelay()
    {
        _pendingRecallDelayStarted = false;
        _pendingRecallNotBefore = 0f;
        _pendingDoorPreparationStarted = false;
        _pendingDoorPreparationNotBefore = 0f;
    }

    /// <summary>
    /// Queue entry for one remote player. It keeps the nickname so the player can still be named in
    /// logs after disconnecting.
    /// </summary>
    private sealed record PlayerResync(ulong Lookup, string DisplayName);
}
