/*
 * Host-only repair for weak doors whose synced state is Destroyed with the boolean argument set.
 * Navigation is handled first: the gate is marked opened and traversable, and the animation is
 * moved to the state. Geometry follows: the door snaps to its exploded model and the render lists
 * switch. Each stage has its own try, so a failure in one still lets the other run.
 */
using HarmonyLib;
using LevelGeneration;
using SNetwork;

namespace GTFO.PersistentCheckpoint.Patches;

[HarmonyPatch(typeof(LG_WeakDoor), nameof(LG_WeakDoor.OnSyncDoorStateChange))]
internal static class DestroyedDoorRecallPatch
{
    private static void Postfix(LG_WeakDoor __instance, pDoorState __0, bool __1)
    {
        if (!SNet.IsMaster || !__1 || __0.status != eDoorStatus.Destroyed)
            return;
        try
        {
            if (__instance.Gate != null)
                __instance.Gate.HasBeenOpenedDuringPlay = true;
            var animation = __instance.m_animComp?.TryCast<LG_WeakDoor_Anim>();
            if (animation != null)
                animation.OnDoorState(__0, false);
            // Traversable is set after the animation call, so the gate stays passable whatever
            // that call changed.
            if (__instance.Gate != null)
                __instance.Gate.IsTraversable = true;
        }
        catch (System.Exception exception)
        {
            Core.Log.Error($"Failed to repair recalled destroyed-door navigation for {__instance.name}: {exception}");
        }
        try
        {
            var destruction = __instance.m_destructionComp?.TryCast<LG_WeakDoor_Destruction>();
            // Without the weak-door destruction type or its controller, the geometry step is
            // abandoned with a warning, while the navigation changes already made remain.
            if (destruction == null || destruction.m_destructionController == null)
            {
                Core.Log.Warning($"Cannot repair destroyed-door geometry for {__instance.name}: unsupported destruction component.");
                return;
            }
            destruction.EnableSkinnedDoor();
            destruction.m_destructionController.SnapToExploded();
            destruction.m_isDestroyed = true;
            var culler = __instance.m_doorBladeCuller;
            if (culler != null)
            {
                culler.SwitchToDestroyedRenderLists();
                culler.ForceUpdate();
            }
            Core.Log.Info($"Repaired recalled destroyed-door geometry for {__instance.name} on host; traversable: {__instance.Gate != null && __instance.Gate.IsTraversable}.");
        }
        catch (System.Exception exception)
        {
            Core.Log.Error($"Failed to repair recalled destroyed-door geometry for {__instance.name}: {exception}");
        }
    }
}
