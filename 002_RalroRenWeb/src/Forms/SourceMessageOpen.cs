/*
 * Turns script requests to open or compose an internal message into values stored in the execution
 * context's HostValues, where Read and ReadCompose fetch them later. Compose and Emit validate the
 * id, prefix it with a fresh GUID in "N" form and a colon, and overwrite any earlier value under
 * the same key, so only the latest request per key remains.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Canonicalizes the argument accepted by pgmWiadomosci ShowModal and exposes
/// one browser command for the single action committed for a handler.
/// </summary>
internal static class SourceMessageOpen {
    internal const string Effect = "ui:OpenMessage";
    internal const string ComposeEffect = "ui:ComposeMessage";

    internal static object Compose(
        PascalExecutionContext context,
        IReadOnlyList<object> arguments) {
        if (arguments.Count != 1) {
            throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                "message_compose_arguments",
                "PokazUtworzWiadomosc wymaga identyfikatora odbiorcy.");
        }

        // A null or empty argument becomes "0", so it composes to recipient 0 rather than failing.
        var raw = Convert.ToString(arguments[0], System.Globalization.CultureInfo.InvariantCulture) ?? "";
        if (raw.Length == 0) raw = "0";
        long recipient;
        // Integer style accepts surrounding whitespace and a sign, so "-5" parses and Math.Max
        // then turns it into 0.
        if (!long.TryParse(raw,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out recipient)) {
            throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                "message_recipient", "Podaj poprawny identyfikator odbiorcy wiadomości wewnętrznej.");
        }

        // For example, recipient 42 is stored as 32 hex characters, a colon, then "42". Because
        // the GUID differs on every call, two writes with the same recipient never store the same
        // value.
        context.HostValues[ComposeEffect] = Guid.NewGuid().ToString("N")
                                            + ":" + Math.Max(0, recipient)
                                                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        return 0m;
    }

    internal static string ReadCompose(PascalExecutionContext context) =>
        context.HostValues.GetValueOrDefault(ComposeEffect);

    internal static void Emit(PascalExecutionContext context, string id) {
        // Blank input or a lone "0", surrounding spaces allowed, does nothing and raises no error.
        if (string.IsNullOrWhiteSpace(id) || id.Trim() == "0") return;
        long messageId;
        // NumberStyles.None allows digits only, so "+5" and " 5" are rejected. "00" parses to 0
        // and is refused by the positive check.
        if (!long.TryParse(id,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out messageId) || messageId <= 0) {
            throw new ApiException(StatusCodes.Status422UnprocessableEntity,
                "message_identifier", "Podaj dodatni identyfikator wiadomości wewnętrznej.");
        }

        context.HostValues[Effect] = Guid.NewGuid().ToString("N")
                                     + ":" + messageId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static string Read(PascalExecutionContext context) =>
        context.HostValues.GetValueOrDefault(Effect);
}
