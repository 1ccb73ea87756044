/*
 * Defines the data records for recovering, rebuilding and viewing attachments, plus calendar grid
 * settings with defaults. One helper decides which file names found on disk may be recovered as
 * attachments.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Forms;
using MySqlConnector;

namespace RalroRen.Web.Database;

internal sealed record ExistingAttachmentFile(string Name, long Size, string Location)
{
    /// <summary>
    /// A name qualifies only if every check passes: at most 240 characters, accepted by
    /// SourceAttachmentFileNames.Regular, no slash, backslash, colon or control character, and no
    /// leading dot. Names ending in .tmp are rejected, as are desktop.ini and Thumbs.db, all
    /// compared case-insensitively, so "Thumbs.DB" fails.
    /// </summary>
    internal static bool RecoverableName(string name)
    {
        return name.Length <= 240 && SourceAttachmentFileNames.Regular(name) &&
               name.IndexOfAny(['/', '\\', ':']) < 0 && !name.Any(char.IsControl) && !name.StartsWith('.') &&
               !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) &&
               !name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) &&
               !name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record AttachmentRecoveryPreview(
    AttachmentScope Scope,
    string Revision,
    int Count,
    IReadOnlyList<string> Names);

/// <summary>
/// JSON deserialization throws if the payload carries any property not mapped to this record.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record AttachmentRecoveryRequest(AttachmentScope Scope, AttachmentTarget Target, string Revision);

public sealed record AttachmentRebuildResult(int Added, int Existing, int Skipped);

public sealed record AttachmentViewRequest(AttachmentScope Scope, AttachmentTarget Target);

public sealed record AttachmentViewMetadata(AttachmentScope Scope, AttachmentItem Item);

/// <summary>
/// Omitted constructor arguments take these defaults.
/// </summary>
public sealed record CalendarGrid(
    int Slot = 15,
    int WorkhFrom = 6,
    int WorkhTo = 20,
    bool HideSaturday = false,
    bool HideSunday = false,
    bool HideStatus = false,
    bool StandardView = false);
