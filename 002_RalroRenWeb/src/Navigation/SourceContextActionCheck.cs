/*
 * Carries the outcome of checking one context action: where it is defined, what it calls, a status
 * string and the Pascal diagnostics found, plus optional init-only details set after construction.
 */
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed record SourceContextActionCheck(string Module, string Menu, string Item, string Key, string Caption,
                                              string Handler, string Source, string Status,
                                              IReadOnlyList<PascalDiagnostic> Diagnostics,
                                              IReadOnlyList<PascalHostRequirement> Calls)
{ public PascalHookSignature? Signature { get; init; }
 public bool NativeAdapter { get; init; }
 public XmlDefinitionDiagnostic? XmlSource { get; init; }
 public int SourceLine { get; init; } }
