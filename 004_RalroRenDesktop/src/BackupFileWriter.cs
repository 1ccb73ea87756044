/*
 * Copies a stream into a uniquely named temporary file beside the destination, then moves it over
 * the destination, so an existing file is replaced only after the copy completes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRen.Desktop;

internal static class BackupFileWriter
{
internal static async Task SaveAsync(Stream source, string destination, CancellationToken ct)
{
var fullPath = Path.GetFullPath(destination);
var directory = Path.GetDirectoryName(fullPath) ?? throw new IOException();
var pendingPath = Path.Combine(directory, ".g5-" + Guid.NewGuid().ToString("N") + ".tmp");

try
{
await using (var pending = new FileStream(pendingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
{
await source.CopyToAsync(pending, ct);
await pending.FlushAsync(ct);
}

// A cancellation that arrives after the copy still stops the move and leaves the destination
// untouched.
ct.ThrowIfCancellationRequested();
File.Move(pendingPath, fullPath, true);
}
finally
{
// Whether the copy or move fails or is cancelled, the temporary file is removed here.
if (File.Exists(pendingPath))
{
File.Delete(pendingPath);
}
}
}
}
