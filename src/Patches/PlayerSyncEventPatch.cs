/*
 * Forwards every network player event, with its player, to the resume coordinator after the game
 * has handled it.
 */
using HarmonyLib;
using SNetwork;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(SNet_GlobalManager), nameof(SNet_GlobalManager.OnPlayerEvent))]
internal static class PlayerSyncEventPatch
{
    private static void Postfix(SNet_Player __0, SNet_PlayerEvent __1)
    {
        ResumeCoordinator.OnPlayerEvent(__0, __1);
    }
}
