/*
 * Reads or creates a GUID in machine.id, serializing callers through an exclusive lock file and
 * retrying on contention.
 */
using System;
using System.IO;
using System.Threading;

namespace Singular.Host.Hub;

/// <summary>
/// A stable per-machine GUID persisted to the data directory.
/// Written atomically and guarded by a lock file to tolerate concurrent starts.
/// </summary>
public static class MachineIdentity
{
    public static Guid GetOrCreate(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "machine.id");
        Directory.CreateDirectory(dataDirectory);

        var lockPath = path + ".lock";
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                // FileShare.None makes this open throw IOException while another holder has the
                // lock file open, and the catch below retries.
                using var _ = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // A file that does not parse as a GUID falls through and is replaced with a new
                // one.
                if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
                    return existing;

                var id = Guid.NewGuid();
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, id.ToString());
                File.Move(tmp, path, overwrite: true);
                return id;
            }
            catch (IOException)
            {
                // After 100 failed attempts, at least two seconds of sleeping in total, the method
                // throws.
                Thread.Sleep(20);
            }
        }
        throw new IOException($"Could not create or read {path}");
    }
}
