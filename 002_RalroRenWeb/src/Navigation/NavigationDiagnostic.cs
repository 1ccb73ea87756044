/*
 * Positional record holding three strings: a module, a code and a message.
 */
namespace RalroRen.Web.Navigation;

public sealed record NavigationDiagnostic(
    string Module,
    string Code,
    string Message);
