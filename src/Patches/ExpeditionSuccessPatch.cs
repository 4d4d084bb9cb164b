/*
 * Clears the saved checkpoint state as the expedition success state is entered, before its own
 * Enter runs.
 */
using HarmonyLib;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(GS_ExpeditionSuccess), nameof(GS_ExpeditionSuccess.Enter))]
internal static class ExpeditionSuccessPatch
{
    private static void Prefix()
    {
        ResumeCoordinator.ClearOnSuccess();
    }
}
