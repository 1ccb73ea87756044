/*
 * Immutable record carrying an XML view document with its hash, issues and names.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Schema;

public sealed record LoadedModuleViewSource(string Name, string? Version, string SourceHash, XDocument Document,
    IReadOnlyList<SchemaIssue> Issues, IReadOnlyList<string> ViewNames);
