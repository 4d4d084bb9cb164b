/*
 * Reports to the resume coordinator whether the lobby's start-level trigger succeeded, after each
 * attempt.
 */
using HarmonyLib;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(GS_Lobby), nameof(GS_Lobby.TryStartLevelTrigger))]
internal static class StartLevelPatch
{
    private static void Postfix(bool __result)
    {
        ResumeCoordinator.OnStartLevelResult(__result);
    }
}
