/*
 * Lists the icons and button parts the print toolbar uses.
 */
namespace RalroRen.Desktop;

internal enum PrintToolbarIcon
{
    Print,
    Chevron,
    Settings,
    Edit,
    Done,
    Pdf,
    Mail,
    Restore
}

internal enum PrintToolbarPart
{
    Single,
    Print,
    PrintOptions
}
