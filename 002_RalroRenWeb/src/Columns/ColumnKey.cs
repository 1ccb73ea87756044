/*
 * Immutable record pairing a key and caption with a legacy-settings flag.
 */
namespace RalroRen.Web.Columns;

public sealed record ColumnKey(
    string Key,
    string Caption,
    bool HasLegacySettings);
