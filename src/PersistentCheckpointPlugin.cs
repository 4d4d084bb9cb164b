/*
 * BepInEx entry point that sets up logging and checkpoint storage, registers and creates the
 * persistent controller object, then applies every Harmony patch in the assembly. Unload flushes
 * pending checkpoint writes for up to three seconds before removing those patches.
 */
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using GTFO.PersistentCheckpoint.Core;
using GTFO.PersistentCheckpoint.Persistence;

#pragma warning disable CA1416

namespace GTFO.PersistentCheckpoint;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(LobbyCompatibility.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class PersistentCheckpointPlugin : BasePlugin
{
    public const string Guid = "com.Mitafen.GTFO.PersistentCheckpoint";
    public const string Name = "GTFO Persistent Checkpoint";
    public const string Version = "1.0.0";

    private Harmony? _harmony;

    public override void Load()
    {
        Core.Log.Setup(Log);
        CheckpointStore.Initialize();
        // The controller type must be registered with IL2CPP before AddComponent can attach it.
        ClassInjector.RegisterTypeInIl2Cpp<PersistentCheckpointController>();
        var gameObject = new GameObject("GTFO_PersistentCheckpoint");
        Object.DontDestroyOnLoad(gameObject);
        // The object is hidden and left out of saves, and DontDestroyOnLoad keeps it through scene
        // loads, so the controller lives for the whole session.
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        gameObject.AddComponent<PersistentCheckpointController>();
        _harmony = new Harmony(Guid);
        _harmony.PatchAll();
        Core.Log.Info($"Loaded {Name} {Version}. LobbyExpansion: {LobbyCompatibility.Description}");
    }

    public override bool Unload()
    {
        CheckpointStore.Flush(System.TimeSpan.FromSeconds(3));
        _harmony?.UnpatchAll(Guid);
        return true;
    }
}
