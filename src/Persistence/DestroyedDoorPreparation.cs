/*
 * Runs on the master only, before recall. It finds doors whose saved state packet says Destroyed
 * while the live door does not, and broadcasts the saved state for them. First it indexes every
 * captured packet by a key built from its first three bytes, and a later packet with the same key
 * replaces an earlier one. It then matches each weak door's live recall packet against that index,
 * checks the size, decodes the packet and collects the candidates. Broadcasting happens in a
 * second pass, and the method returns how many broadcasts succeeded.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using GTFO.PersistentCheckpoint.Core;
using Il2CppInterop.Runtime;
using LevelGeneration;
using SNetwork;
using UnityEngine;

namespace GTFO.PersistentCheckpoint.Persistence;

internal static class DestroyedDoorPreparation
{
    internal static int Prepare(CheckpointSnapshot snapshot)
    {
        // Clients do nothing and report zero broadcasts.
        if (!SNet.IsMaster) return 0;

        var capturedByState = new Dictionary<(ushort Replicator, byte State), byte[]>();
        foreach (var pass in snapshot.Passes)
            foreach (var packet in pass)
                if (packet.Length >= 3)
                    capturedByState[(BinaryPrimitives.ReadUInt16LittleEndian(packet), packet[2])] = packet;

        var destroyed = new List<(LG_Door_Sync Door, pDoorState State, string Name)>();
        foreach (var foundObject in Resources.FindObjectsOfTypeAll(Il2CppType.Of<LG_WeakDoor>()))
        {
            var weakDoor = foundObject.TryCast<LG_WeakDoor>();
            if (weakDoor == null) continue;
            try
            {
                if (weakDoor.Gate == null) continue;
                var door = weakDoor.m_syncComp?.TryCast<LG_Door_Sync>();
                if (door == null || door.m_stateReplicator == null) continue;
                var currentPacket = door.m_stateReplicator.m_statePacket_Recall;
                // Links the saved packet to this door through the key and index of the door's
                // current recall packet.
                if (!capturedByState.TryGetValue((currentPacket.Replicator.Key, currentPacket.Index), out var packet))
                    continue;
                var marshaller = SNet_Packet<pDoorState>.s_marshaller;
                // The saved packet must be exactly the current marshaller's size including IDs;
                // otherwise its layout cannot be trusted to decode as pDoorState.
                if (marshaller is null || packet.Length != marshaller.SizeWithIDs)
                {
                    Log.Warning($"Skipping door preparation for {weakDoor.name}: saved door packet size does not match the current game.");
                    continue;
                }
                var capturedState = DoorStatePacketDecoder.Decode(packet, marshaller.Size, marshaller.m_marshallingType);
                // Doors that are already destroyed are skipped, so only a state change is
                // broadcast.
                if (capturedState.status == eDoorStatus.Destroyed
                    && door.GetCurrentSyncState().status != eDoorStatus.Destroyed)
                {
                    destroyed.Add((door, capturedState, weakDoor.name));
                }
            }
            catch (Exception exception)
            {
                Log.Warning($"Skipping door preparation for {weakDoor.name}: {exception}");
            }
        }

        var broadcast = 0;
        // The second pass keeps one door's failure from stopping the others, and the count rises
        // only when OnStateChange_Master returns without throwing.
        foreach (var entry in destroyed)
        {
            try
            {
                entry.Door.m_stateReplicator.OnStateChange_Master(entry.State);
                broadcast++;
                Log.Info($"Broadcast pre-recall destruction for {entry.Name}.");
            }
            catch (Exception exception)
            {
                Log.Warning($"Pre-recall destruction failed for {entry.Name}; host recall repair remains available: {exception}");
            }
        }

        return broadcast;
    }
}
