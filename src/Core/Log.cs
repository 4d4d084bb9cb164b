/*
 * Static logging front that forwards messages to one BepInEx log source set by Setup; until Setup
 * runs, every call does nothing because of the null-conditional calls.
 */
using BepInEx.Logging;

namespace GTFO.PersistentCheckpoint.Core;

internal static class Log
{
    private static ManualLogSource? _source;
    internal static void Setup(ManualLogSource source) => _source = source;
    internal static void Debug(string message) => _source?.LogDebug(message);
    internal static void Info(string message) => _source?.LogInfo(message);
    internal static void Warning(string message) => _source?.LogWarning(message);
    internal static void Error(string message) => _source?.LogError(message);
    internal static void Error(System.Exception exception) => _source?.LogError(exception);
}
