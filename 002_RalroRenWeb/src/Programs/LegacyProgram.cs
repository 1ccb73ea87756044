/*
 * Holds one program entry; GlobalModules and HiddenModules are null when its section omits them.
 */
namespace RalroRen.Web.Programs;

public sealed record LegacyProgram(
    int Id,
    string Name,
    string Title,
    int Series,
    IReadOnlyList<string> Modules)
{
    public IReadOnlyList<string> GlobalModules { get; init; }
    public IReadOnlyList<string> HiddenModules { get; init; }
}
