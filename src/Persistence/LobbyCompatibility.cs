/*
 * Reports whether the lobby expansion plugin is loaded in the BepInEx chainloader and whether the
 * current lobby has enough character slots for a snapshot. Version is taken from the plugin
 * instance's assembly: it is empty when the plugin is absent and "unknown" when no version can be
 * read. The slot capacity falls back to 4 on null or on any exception. CanRepresent compares that
 * capacity with RequiredSlotCapacity, which loading raises to at least 4.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GTFO.PersistentCheckpoint.Core;
using SNetwork;

namespace GTFO.PersistentCheckpoint.Persistence;

internal static class LobbyCompatibility
{
    internal const string PluginGuid = "GTFO.LobbyExpansion";

    internal static bool IsPresent
        => IL2CPPChainloader.Instance.Plugins.ContainsKey(PluginGuid);

    internal static string Version
    {
        get
        {
            if (!IL2CPPChainloader.Instance.Plugins.TryGetValue(PluginGuid, out var metadata))
                return string.Empty;
            return metadata.Instance?.GetType().Assembly.GetName().Version?.ToString() ?? "unknown";
        }
    }

    internal static string Description
        => IsPresent ? $"present ({Version})" : "not present";

    internal static int CurrentSlotCapacity
    {
        get
        {
            // The fallback of 4 matches the minimum that ReadSnapshot applies to
            // RequiredSlotCapacity.
            try { return SNet.Slots?.CharacterSlots?.Length ?? 4; }
            catch { return 4; }
        }
    }

    internal static bool CanRepresent(CheckpointSnapshot snapshot, out string reason)
    {
        var capacity = CurrentSlotCapacity;
        // For example, a lobby with capacity 4 and a checkpoint requiring 8 returns false with a
        // reason that names both numbers.
        if (capacity < snapshot.RequiredSlotCapacity)
        {
            reason = $"checkpoint needs {snapshot.RequiredSlotCapacity} character slots, current lobby has {capacity}";
            return false;
        }
        reason = string.Empty;
        return true;
    }
}
