using HarmonyLib;
using SNetwork;
using GTFO.PersistentCheckpoint.Persistence;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(SNet_Capture), nameof(SNet_Capture.CaptureGameState))]
internal static class CaptureCheckpointPatch
{
    /// <summary>
    /// Only the CHECKPOINT buffer counts as a checkpoint capture; captures into other buffer types are
    /// ignored.
    /// </summary>
    private static void Postfix(eBufferType __0)
    {
        if (__0 == eBufferType.CHECKPOINT)
            ResumeCoordinator.CaptureCheckpoint();
    }
}
