/// <summary>
/// The program's version as three numbers, the form a package manifest records and Verify
/// requires; the web app takes its version the same way from its own assembly.
/// </summary>
internal static class PackageVersion
{
    internal static string Current { get; } = typeof(PackageVersion).Assembly.GetName().Version!.ToString(3);
}
