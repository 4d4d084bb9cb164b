/*
 * Turns a saved door state packet into a pDoorState by using the game's own Il2Cpp marshalling
 * type. It strips the 3-byte header that DestroyedDoorPreparation uses as its key and copies the
 * remaining bytes into an unmanaged buffer. PtrToStructure then builds a boxed Il2Cpp object,
 * which is unboxed and read as pDoorState. The buffer is freed on every path.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Type = Il2CppSystem.Type;

namespace GTFO.PersistentCheckpoint.Persistence;

internal static class DoorStatePacketDecoder
{
    internal static unsafe pDoorState Decode(
        byte[] packet,
        int payloadSize,
        Type marshallingType)
    {
        // The packet must be exactly header plus payload; for example, payloadSize 20 requires a
        // 23-byte packet.
        if (payloadSize <= 0 || packet.Length < 3 || packet.Length - 3 != payloadSize)
            throw new InvalidDataException("Saved door packet does not match the current door marshaller's size.");
        var payload = Marshal.AllocHGlobal(payloadSize);
        try
        {
            Marshal.Copy(packet, 3, payload, payloadSize);
            var boxed = Il2CppSystem.Runtime.InteropServices.Marshal.PtrToStructure(payload, marshallingType);
            if (boxed is null)
                throw new InvalidDataException("The game's door marshaller returned no state.");
            var unboxed = IL2CPP.il2cpp_object_unbox(boxed.Pointer);
            if (unboxed == IntPtr.Zero)
                throw new InvalidDataException("The game's door state could not be unboxed.");
            var state = Unsafe.Read<pDoorState>(unboxed.ToPointer());
            // Keeps the boxed object alive until the unboxed data has been read through its raw
            // pointer.
            GC.KeepAlive(boxed);
            return state;
        }
        finally
        {
            Marshal.FreeHGlobal(payload);
        }
    }
}
