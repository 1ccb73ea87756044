using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Verifies legacy MyMessageBox flags.
/// </summary>
internal static class SourceMessageBox {
    internal static readonly IReadOnlyDictionary<string, decimal> Constants =
        new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) {
            ["MB_OK"] = 0,
            ["MB_OKCANCEL"] = 1,
            ["MB_YESNO"] = 4,
            ["MB_ICONERROR"] = 16,
            ["MB_ICONQUESTION"] = 32,
            ["MB_ICONEXCLAMATION"] = 48,
            ["MB_ICONASTERISK"] = 64
        };

    /// <summary>
    /// Only bits 0x70 select the icon, so 48 maps to warning even though 16|32 also equals 48;
    /// values outside the four give null.
    /// </summary>
    internal static string Icon(int flags) => (flags & 0x70) switch {
        16 => "error",
        32 => "question",
        48 => "warning",
        64 => "information",
        _ => null
    };

    /// <summary>
    /// The flags of MyMessageBox(text, caption, flags): a whole number whose button part is OK,
    /// OK/Cancel or Yes/No and whose icon part is none or one of the four icons; any other bit is
    /// refused.
    /// </summary>
    internal static int Flags(IReadOnlyList<object?> arguments) {
        if (arguments.Count != 3) throw Invalid();
        decimal value;
        try { value = Convert.ToDecimal(arguments[2], System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception error) when (error is FormatException or InvalidCastException or OverflowException) { throw Invalid(); }
        if (value != decimal.Truncate(value) || value is < 0 or > 0x7F) throw Invalid();
        var flags = (int)value;
        if ((flags & 15) is not (0 or 1 or 4) || (flags & 0x70) is not (0 or 16 or 32 or 48 or 64)) throw Invalid();
        return flags;
    }

    /// <summary>
    /// Builds the 422 response with code "message_box_flags" raised for flag combinations outside
    /// the supported buttons and icons.
    /// </summary>
    private static ApiException Invalid() =>
        new(StatusCodes.Status422UnprocessableEntity, "message_box_flags",
            "MyMessageBox obsługuje OK, OK/Anuluj i Tak/Nie oraz ikony informacji, błędu, ostrzeżenia i pytania. Pozostałe flagi wymagają osobnej obsługi.");
}
