/*
 * Pairs a module string with a file string as one immutable value.
 */
namespace RalroRen.Web.Navigation;

/// <summary>
/// As a record, instances with equal Module and File compare equal.
/// </summary>
public sealed record NavigationScriptReference(string Module, string File);
