/*
 * Builds a deterministic checkpoint filename by hashing a fixed label plus the expedition key,
 * rundown name and expedition name with SHA-256.
 */
using System.Security.Cryptography;
using System.Text;

namespace GTFO.PersistentCheckpoint.Persistence;

readonly record struct CheckpointIdentity(
    string ExpeditionKey,
    string RundownName,
    string ExpeditionName)
{
    internal bool IsValid =>
        !string.IsNullOrWhiteSpace(ExpeditionKey) &&
        !string.IsNullOrWhiteSpace(RundownName) &&
        !string.IsNullOrWhiteSpace(ExpeditionName);

    internal string GetFilename()
    {
        if (!IsValid)
            throw new InvalidDataException("Checkpoint mission names are unavailable.");

        using var material = new MemoryStream();
        // leaveOpen keeps the stream readable after the writer is disposed, and disposing the
        // writer flushes it before ToArray runs.
        using (var writer = new BinaryWriter(material, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write("GTFO checkpoint identity v1");
            // Each string gets a length prefix, so "ab"+"c" and "a"+"bc" hash differently.
            writer.Write(ExpeditionKey);
            writer.Write(RundownName);
            writer.Write(ExpeditionName);
        }

        // The result is 64 uppercase hex characters followed by ".pcp".
        return $"{Convert.ToHexString(SHA256.HashData(material.ToArray()))}.pcp";
    }
}
