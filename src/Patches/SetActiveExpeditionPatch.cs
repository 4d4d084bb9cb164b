/*
 * Lets the resume coordinator inspect the expedition about to become active and, through the ref
 * parameter, replace it before the original method runs.
 */
using HarmonyLib;
using GameData;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(RundownManager), nameof(RundownManager.SetActiveExpedition))]
internal static class SetActiveExpeditionPatch
{
    private static void Prefix(ref pActiveExpedition __0, ExpeditionInTierData __1)
    {
        ResumeCoordinator.OnSelectingExpedition(ref __0, __1);
    }
}
