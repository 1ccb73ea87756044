using RalroRen.Web.Integrations;

namespace RalroRen.Web.Database;

/// <summary>
/// A linked contact whose local record changed since the last synchronisation: the baseline
/// hashes stored with the link and the record's current fields, to be written to Google.
/// </summary>
internal sealed record GoogleContactExport(
    string Key,
    long RecordId,
    string Resource,
    string BaselineLocal,
    string BaselineFields,
    string BaselineRemote,
    string[] Local)
{
    /// <summary>Hash of the current local fields, compared with the remote contact after the write.</summary>
    internal string LocalHash => GoogleContactProjection.Fingerprint(Local);
}
