/*
 * Declares immutable records that carry data between steps: import tallies, a legacy record
 * binding with its XML source, and a structure request with its result.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Database;

internal sealed record GoogleContactsImportCount(
    int Added,
    int Updated,
    int LocalChanges,
    int Conflicts,
    int Disconnected,
    bool CursorAdvanced);

internal sealed record LegacyCreatorRecordBinding(string Project, string Table, string Revision);

/// <summary>
/// Keeps a binding and its XML document together as one value, compared by value like the other
/// records.
/// </summary>
internal sealed record LegacyCreatorRecordSource(LegacyCreatorRecordBinding Binding, XDocument Document);

public sealed record LegacyCreatorStructureRequest(string Scope, string Fingerprint);

public sealed record LegacyCreatorStructureResult(int Applied, int Confirmed, int Seeded, string Checkpoint);
