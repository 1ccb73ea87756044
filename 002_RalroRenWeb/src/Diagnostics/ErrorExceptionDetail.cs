/*
 * Immutable records describe an exception for reporting: its type, message and stack text,
 * optional SQL code and state, and optional lists of source-position diagnostics and structured
 * stack frames. Further context is attached through init-only properties, so any part left unset
 * stays null.
 */
using RalroRen.Web.Database;

namespace RalroRen.Web.Diagnostics;

public sealed record ErrorSourceDiagnostic(
    string Code, int Line, int Column, string Routine, string UnitName,
    string? SourcePath = null, string? Message = null, string? HostFunction = null)
{
    public string? Subject { get; init; }
    public string? ValueType { get; init; }
    public int? MinimumArguments { get; init; }
    public int? MaximumArguments { get; init; }
    public int? ActualArguments { get; init; }
    public string? HostRequirement { get; init; }
    public RalroRen.Web.Pascal.PascalSourceSearch? SourceSearch { get; init; }
}

public sealed record ErrorStackFrame(string Method, string SourcePath, int Line, int Column);

/// <summary>
/// Record equality compares the list members by reference rather than by their contents, so two
/// details holding equal but separate lists are unequal.
/// </summary>
public sealed record ErrorExceptionDetail(
    string Type,
    string Message,
    IReadOnlyList<string> Stack,
    int? SqlCode = null,
    string? SqlState = null,
    IReadOnlyList<ErrorSourceDiagnostic>? Diagnostics = null,
    IReadOnlyList<ErrorStackFrame>? Frames = null,
    ApiResourceDiagnostic? Resource = null)
{
    public int? HResult { get; init; }
    public int? HttpStatus { get; init; }
    public XmlDefinitionDiagnostic? XmlSource { get; init; }
    public ApiServiceDiagnostic? Service { get; init; }
}
