/*
 * Two record types, one holding a module XML file path and one with no members.
 */
namespace RalroRen.Web.Modules
{
    public sealed record ModuleXmlOrigin(string Path);

    public sealed record ModuleXmlCompiledViewContract
    {
    }
}
