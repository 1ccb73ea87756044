using System.Drawing.Printing;

namespace RalroRen.Desktop;

internal sealed record WindowsPrinter(string Name, bool Default);

/// <summary>The printers installed in Windows for the current user, the default one marked.</summary>
internal static class WindowsPrinterCatalog
{
    internal static IReadOnlyList<WindowsPrinter> Read()
    {
        var defaultName = new PrinterSettings().PrinterName;
        return PrinterSettings.InstalledPrinters.Cast<string>()
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .Select(name => new WindowsPrinter(name, string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    /// <summary>Printer names are compared without regard to case, as Windows does.</summary>
    internal static bool Contains(string? name) =>
        name is not null && Read().Any(printer => string.Equals(printer.Name, name, StringComparison.OrdinalIgnoreCase));
}
