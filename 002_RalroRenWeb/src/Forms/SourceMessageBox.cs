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
    /// Builds the 422 response with code "message_box_flags" raised for flag combinations outside
    /// the supported buttons and icons.
    /// </summary>
    private static ApiException Invalid() =>
        new(StatusCodes.Status422UnprocessableEntity, "message_box_flags",
            "MyMessageBox obsługuje OK, OK/Anuluj i Tak/Nie oraz ikony informacji, błędu, ostrzeżenia i pytania. Pozostałe flagi wymagają osobnej obsługi.");
}
