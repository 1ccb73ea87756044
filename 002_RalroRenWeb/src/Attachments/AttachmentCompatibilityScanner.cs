/*
 * Models a paged attachment compatibility scan and its per-file check, where
 * AttachmentCompatibilityFile compares a file under a previous root with the same file under the
 * current root through caller-supplied read and write delegates, optionally copies it, and reports
 * one state string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace RalroRen.Web.Attachments;

/// <summary>
/// JSON with properties not declared here makes deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AttachmentCompatibilityRequest(
    AttachmentScope Scope,
    string Revision,
    bool Gallery,
    string AfterId = "0");

public sealed record AttachmentCompatibilityResult(
    string Id,
    string Path,
    string State);

public sealed record AttachmentCompatibilityPage(
    IReadOnlyList<AttachmentCompatibilityResult> Items,
    string NextId);

internal sealed record AttachmentCompatibilityFile(
    string Relative,
    string Fallback,
    long ExpectedSize)
{
    /// <summary>
    /// Checks run in order: no source, then an existing target, then size, then copy; an
    /// ExpectedSize below zero skips the size check.
    /// </summary>
    internal async Task<string> CopyAsync(
        string current,
        string previous,
        Func<string, string, Task<byte[]?>> read,
        Func<string, byte[], Task<bool>> write,
        bool copy)
    {
        // Tries Relative, then Fallback, under one root; null only when neither read returns data.
        async Task<byte[]?> AtAsync(string root)
        {
            var data = await read(root, Relative);
            return data ?? (Relative == Fallback
                ? null : await read(root, Fallback));
        }
        var original = await AtAsync(previous);
        if (original is null) return "noSource";
        if (await AtAsync(current) is { } copied)
            return SameBytes(original, copied) ? "identical" : "conflict";
        if (ExpectedSize >= 0 && original.LongLength != ExpectedSize)
            return "invalid";
        if (!copy) return "ready";
        // If the write fails, the current root is re-read so a target already holding the same
        // bytes still counts as identical.
        return await write(Relative, original) ? "copied"
            : await AtAsync(current) is { } again
                && SameBytes(original, again) ? "identical" : "conflict";
    }

    /// <summary>
    /// Lengths are compared first, so only equal-length arrays get hashed.
    /// </summary>
    internal static bool SameBytes(byte[] first, byte[] second) =>
        first.Length == second.Length &&
        SHA256.HashData(first).AsSpan().SequenceEqual(
            SHA256.HashData(second));
}
