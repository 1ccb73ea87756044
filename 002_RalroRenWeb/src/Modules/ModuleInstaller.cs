namespace RalroRen.Web.Modules;

/// <summary>
/// The bounds of installing and listing plugins: at most 512 plugin folders are looked at, and a
/// plugin.xml is read up to 512 KiB, as the initialisation and the install hooks do.
/// </summary>
internal static class ModuleInstaller
{
    internal const int CollectionLimit = 512;
    internal const int ManifestLimit = 524_288;
}
