/*
 * Builds revision-tagged schema marker names and decides when a stored schema needs recompiling.
 */
using System;

namespace RalroRen.Web.Schema;

public static class SchemaCompilerRevision
{
    public const int Revision = 3;
    /// <summary>
    /// The marker ends with the first 20 SHA-256 bytes of the lowercased source name as 40
    /// lowercase hex characters, so names differing only in case share a marker.
    /// </summary>
    public static string Marker(string sourceName, bool views = false)
        => $"__g5_schema_v{Revision}_{(views ? "views" : "tables")}_{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sourceName.ToLowerInvariant()))[..20]).ToLowerInvariant()}";
    /// <summary>
    /// True only when stored equals source.Number + 1 and compilerStored differs from it, including
    /// when compilerStored is null.
    /// </summary>
    public static bool NeedsRecompile(LegacyModuleVersion source, long? stored, long? compilerStored)
        => stored == source.Number + 1 && compilerStored != source.Number + 1;
}
public sealed record ApplySchemaRequest(string Fingerprint);
