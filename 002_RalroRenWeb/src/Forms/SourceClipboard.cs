/*
 * Implements the script ClipBoard procedure by storing text in the execution context's HostValues
 * instead of touching a system clipboard. Write requires exactly one string argument. It stores
 * that string under "clipboard:Text", stores a fresh GUID under "clipboard:Revision" so repeated
 * identical text still counts as a new write, and returns nil.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Modules;

namespace RalroRen.Web.Forms;

/// <summary>Schowek procedury ClipBoard bez bezpośredniego dostępu procesu serwera do systemowego schowka.</summary>
public static class SourceClipboard
{
    /// <summary>Limit zgodny z zapisem tekstu do ClipBoard: 1 000 000 znaków.</summary>
    public const int MaximumLength = 1_000_000;

    public static object Write(PascalExecutionContext context, IReadOnlyList<object> arguments)
    {
        if (arguments.Count != 1 || arguments[0] is not string text)
            throw new PascalRuntimeException(new PascalDiagnostic(
                "clipboard_arguments",
                "Clipboard wymaga jednego argumentu tekstowego."));
        // Length is measured in UTF-16 characters, and exactly 1 000 000 is still accepted.
        if (text.Length > MaximumLength)
            throw new PascalRuntimeException(new PascalDiagnostic(
                "clipboard_limit",
                "Tekst schowka przekracza limit 1 000 000 znaków."));
        context.HostValues["clipboard:Text"] = text;
        context.HostValues["clipboard:Revision"] = Guid.NewGuid().ToString("N");
        return PascalNil.Instance;
    }
}
