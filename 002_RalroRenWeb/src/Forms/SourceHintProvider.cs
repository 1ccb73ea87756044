/*
 * Records for hint choices, each an ID with its cells, plus a HasMore flag.
 */
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed record SourceHintChoice(string Id, IReadOnlyList<string> Cells);
public sealed record SourceHintChoices(IReadOnlyList<SourceHintChoice> Choices, bool HasMore);
