/*
 * After each loadout page Setup, ordered after the lobby compatibility plugin's patch, queues the
 * page so the controller adds the checkpoint buttons two frames later.
 */
using CellMenu;
using HarmonyLib;
using GTFO.PersistentCheckpoint.Core;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(CM_PageLoadout), nameof(CM_PageLoadout.Setup))]
[HarmonyAfter(LobbyCompatibility.PluginGuid)]
internal static class LoadoutUiPatch
{
    private static void Postfix(CM_PageLoadout __instance)
    {
        PersistentCheckpointController.QueueLoadoutUi(__instance);
    }
}
