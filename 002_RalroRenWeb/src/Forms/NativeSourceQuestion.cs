/*
 * Turns host calls made by interpreted Pascal source into pending form questions, then checks the
 * client's reply and converts it into the value handed back to the script. Each static factory
 * checks the raw argument list and the call site, caps string lengths and fills the init
 * properties. Command then projects the record into a FormConfirmationCommand for the client, and
 * Response later checks a reply against the same record. Because Command, Response and HostAnswer
 * all branch on InputType, ChoiceData and MessageBox, the factory that built a record decides both
 * what the client is shown and which reply shapes are accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed record NativeSourceQuestion(string Text, string Caption, PascalHostCallSite Site)
{
    internal string? InputType { get; init; }
    internal string? DefaultValue { get; init; }
    /// <summary>
    /// Response returns this when an input is cancelled. ReadBarcode and ReadInputBox overwrite it
    /// with the prefilled text, so cancelling those yields the original default.
    /// </summary>
    internal string? CancelValue { get; init; } = "#2";
    internal string? Image { get; init; }
    internal int? Copies { get; init; }
    internal bool DirectPrint { get; init; }
    internal string? PositiveCaption { get; init; }
    internal int? TimeoutSeconds { get; init; }
    internal string? ChoiceData { get; init; }
    internal string? RecordSetVersion { get; init; }
    internal bool MessageBox { get; init; }
    internal SourceAttachmentEditor? AttachmentEditor { get; init; }
    internal string? MessageIcon { get; init; }
    /// <summary>
    /// Command uses this to pick the "message" kind, and Response uses it to accept only answers 1
    /// or 2.
    /// </summary>
    private bool IsMessage => InputType is "message-ok" or "message-okcancel";

    /// <summary>
    /// Only three cases replace the answer: the attachment editor yields an empty string, while
    /// settings and direct-print barcodes yield PascalNil. Every other answer passes through
    /// unchanged.
    /// </summary>
    internal object HostAnswer(object answer) =>
        InputType == "attachment-editor" ? "" :
        InputType == "settings" ? PascalNil.Instance :
        InputType == "barcode" && DirectPrint ? PascalNil.Instance : answer;

    /// <summary>
    /// Kind precedence is ChoiceData first, then message types, then a null InputType as "yesno",
    /// and otherwise "input". CloseAnswer is 1 only for a message box with a single OK button.
    /// </summary>
    internal FormConfirmationCommand Command(string token) => new(token, Text, Caption,
        ChoiceData is null ? IsMessage ? "message" : InputType is null ? "yesno" : "input" : "choice")
    {
        InputType = InputType,
        DefaultValue = DefaultValue,
        Image = Image,
        Copies = Copies,
        DirectPrint = DirectPrint,
        PositiveCaption = PositiveCaption,
        TimeoutSeconds = TimeoutSeconds,
        CloseAnswer = MessageBox && InputType == "message-ok" ? 1 : null,
        MessageIcon = MessageIcon,
        ChoiceTable = ChoiceData is null ? null : SourceChoiceTable.Restore(ChoiceData)
    };

    internal static NativeSourceQuestion ReadChoice(IReadOnlyList<object?> arguments, PascalHostCallSite? site)
    {
        if (site is null || arguments.Count != 3) throw Unsupported();
        var title = Convert.ToString(arguments[0], CultureInfo.InvariantCulture) ?? "";
        var text = Convert.ToString(arguments[1], CultureInfo.InvariantCulture) ?? "";
        if (title.Length > 1000 || text.Length > 20000) throw Unsupported();
        // The choice source is captured as a string so that Command and Response can each rebuild
        // an equal table from it later.
        return new(text, title, site) { InputType = "choice", ChoiceData = SourceChoiceTable.Capture(arguments[2]) };
    }

    internal static NativeSourceQuestion ReadMessage(IReadOnlyList<object?> arguments, PascalHostCallSite? site, bool timed)
    {
        string S(int i) => Convert.ToString(arguments[i], CultureInfo.InvariantCulture) ?? "";
        if (site is null || arguments.Count < 3) throw Unsupported();
        if (S(0).Length > 20000 || S(1).Length > 1000 || (!timed && S(2).Length > 1000)) throw Unsupported();
        // For timed calls the third argument is a number of seconds rather than a caption. Text
        // that does not parse becomes 0, so "30" gives a 30-second timeout, while "abc" or "-5"
        // gives none.
        var seconds = timed && int.TryParse(S(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        if (seconds > 240) throw new ApiException(422, "form_message_timeout",
            "Czas komunikatu nie może przekroczyć 240 sekund.");
        // An empty caption gets a fixed default. Timed messages always show "OK", and untimed ones
        // fall back to "OK" when the third argument is blank.
        return new(S(0), S(1).Length == 0 ? "Informacja!" : S(1), site)
        {
            InputType = timed ? "message-ok" : "message-okcancel",
            PositiveCaption = timed || string.IsNullOrWhiteSpace(S(2)) ? "OK" : S(2),
            TimeoutSeconds = seconds <= 0 ? null : seconds
        };
    }

    internal static NativeSourceQuestion ReadBarcode(IReadOnlyList<object?> arguments, PascalHostCallSite? site)
    {
        // Only absent arguments take the fallback; a present null argument becomes "".
        string S(int i, string fallback = "") => i < arguments.Count
            ? Convert.ToString(arguments[i], CultureInfo.InvariantCulture) ?? ""
            : fallback;
        if (site is null || arguments.Count > 3) throw Unsupported();
        var text = S(0, "1");
        // Unparsable copies become 1, then the range check rejects values such as "0" or "500".
        var copies = int.TryParse(S(1, "1"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 1;
        // Lowercasing lets "TRUE" pass; only true, false, 0 and 1 are accepted.
        var direct = S(2, "false").ToLowerInvariant();
        if (text.Length > 2000 || text.Any(char.IsControl) ||
            copies is < 1 or > 100 ||
            direct is not ("true" or "false" or "0" or "1")) throw Unsupported();
        return new("Kod kreskowy", "Kody kreskowe", site)
        {
            InputType = "barcode",
            DefaultValue = text,
            CancelValue = text,
            Copies = copies,
            DirectPrint = direct is "true" or "1"
        };
    }

    /// <summary>
    /// A null site throws before the record is built. Response later requires non-blank captcha
    /// input of at most 100 characters without control characters.
    /// </summary>
    internal static NativeSourceQuestion Registry(SourceRegistryClient.Captcha challenge, PascalHostCallSite? site)
        => new("Przepisz znaki z obrazka.", "Weryfikacja rejestru firm", site ?? throw Unsupported())
        {
            InputType = "captcha",
            Image = challenge.Image
        };

    internal static NativeSourceQuestion ReadInput(IReadOnlyList<object?> arguments, PascalHostCallSite? site,
        Func<DateTime>? now = null)
    {
        // Arguments are text, caption, default, a second text line, type and flags, with the last
        // three optional.
        if (site is null || arguments.Count is < 3 or > 6) throw Unsupported();
        string S(int i, string fallback = "") => i >= arguments.Count ? fallback :
            Convert.ToString(arguments[i], CultureInfo.InvariantCulture) ?? "";
        // A missing or empty type means varchar. The pattern admits "text" or "text:N" with N from
        // 1 to 9999, so "text:500" passes and "text:0" fails.
        var type = S(4, "varchar");
        if (type is "") type = "varchar";
        if (type is not ("varchar" or "file" or "files" or "date" or "datetime") &&
            !System.Text.RegularExpressions.Regex.IsMatch(type, @"^text(:[1-9][0-9]{0,3})?$")) throw Unsupported();
        // The flags must parse as an integer whose low four bits are 0 or 1. For example, 17
        // passes because its low bits are 1, while 2 is rejected.
        if (S(0).Length > 20000 || S(1).Length > 1000 || S(2).Length > 128000 || S(3).Length > 1000 ||
            (arguments.Count == 6 &&
                (!int.TryParse(S(5), out var flags) || (flags & 15) is > 1)))
            throw Unsupported();
        // For date types the supplied default is ignored and replaced by the current time from
        // now. A call without a clock is rejected.
        var value = type is "date" or "datetime"
            ? (now ?? throw Unsupported()).Invoke().ToString(DateFormat(type), CultureInfo.InvariantCulture)
            : S(2);
        // Trimming drops the joining newline when the fourth argument is empty.
        return new($"{S(0)}\n{S(3)}".Trim(), S(1), site)
        {
            InputType = type,
            DefaultValue = value
        };
    }

    internal static NativeSourceQuestion ReadInputBox(IReadOnlyList<object?> arguments, PascalHostCallSite? site)
    {
        string S(int i) => Convert.ToString(arguments[i], CultureInfo.InvariantCulture) ?? "";
        if (site is null || arguments.Count != 3) throw Unsupported();
        if (S(0).Length > 1000 || S(1).Length > 20000 || S(2).Length > 128000) throw Unsupported();
        // The caption comes first here, unlike ReadInput, and cancelling returns the prefilled
        // default.
        return new(S(1), S(0), site) { InputType = "varchar", DefaultValue = S(2), CancelValue = S(2) };
    }

    /// <summary>
    /// Each question type accepts one shape of answer, input and cancelled. Any other shape raises
    /// InvalidReply, so a stale or mismatched reply cannot complete the question.
    /// </summary>
    internal object Response(int? answer, string? input, bool? cancelled)
    {
        // These two types can only be closed by cancelling with no answer or input.
        if (InputType == "attachment-editor")
            return AttachmentEditor is not null && answer is null && input is null &&
                   cancelled == true
                ? ""
                : throw InvalidReply();
        if (InputType == "settings")
            return answer is null && input is null && cancelled == true
                ? ""
                : throw InvalidReply();
        // The table is rebuilt from the captured string, so the answer is checked against the same
        // choices the client was sent.
        if (ChoiceData is not null)
            return answer is not null && input is null && cancelled is null &&
                   SourceChoiceTable.Restore(ChoiceData).Allows(answer.Value)
                ? answer.Value.ToString(CultureInfo.InvariantCulture)
                : throw InvalidReply();
        if (IsMessage)
        {
            if (answer is not (1 or 2) || (MessageBox && InputType == "message-ok" && answer != 1) ||
                (input is not null || cancelled is not null)) throw InvalidReply();
            // Message-box records return the integer, whereas other messages return its text, such
            // as "2".
            return MessageBox ? answer.Value : answer.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (InputType is null)
            return answer is (6 or 7) && input is null && cancelled is null
                ? answer.Value
                : throw InvalidReply();
        // Free-input replies need an explicit cancelled flag and no answer. A cancel must carry no
        // input, and a confirmation must carry input of at most 128000 characters.
        if (answer is not null || cancelled is null ||
            (cancelled == true && input is not null) ||
            (cancelled == false && (input is null || input.Length > 128000))) throw InvalidReply();
        if (InputType == "captcha" && cancelled == false &&
            (string.IsNullOrWhiteSpace(input) || input.Length > 100 || input.Any(char.IsControl))) throw InvalidReply();
        if (InputType == "barcode" && cancelled == false &&
            (input!.Length > 2000 || input.Any(char.IsControl))) throw InvalidReply();
        if (InputType == "directory" && cancelled == false) return SourceDirectoryDialog.PathValue(input);
        if (InputType == "creator-page" && cancelled == false) return DatabaseSession.LegacyCreatorPageCaption(input);
        // Parsing and re-formatting with the same exact format rejects values that lack zero
        // padding or seconds where the format needs them.
        if (InputType is "date" or "datetime" && cancelled == false)
        {
            var format = DateFormat(InputType);
            if (!DateTime.TryParseExact(input, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed)) throw InvalidReply();
            return parsed.ToString(format, CultureInfo.InvariantCulture);
        }
        return cancelled == true ? CancelValue! : input!;
    }

    /// <summary>
    /// Any type other than "date" gets the date-and-time format.
    /// </summary>
    private static string DateFormat(string type) => type == "date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss";

    internal static NativeSourceQuestion Read(IReadOnlyList<object?> arguments, PascalHostCallSite? site)
    {
        if (site is null) throw Unsupported();
        // The low four bits choose the buttons. A value of 4 gives the yes/no form, 1 gives
        // OK/Cancel, and anything else a single OK. The icon comes from the full flags.
        var flags = SourceMessageBox.Flags(arguments);
        var kind = flags & 15;
        var type = Convert.ToString(arguments[0], CultureInfo.InvariantCulture) ?? "";
        var title = Convert.ToString(arguments[1], CultureInfo.InvariantCulture) ?? "";
        if (type.Length > 20000 || title.Length > 1000) throw Unsupported();
        return new(type, title, site)
        {
            MessageBox = true,
            MessageIcon = SourceMessageBox.Icon(flags),
            InputType = kind == 4 ? null : kind == 1 ? "message-okcancel" : "message-ok",
            PositiveCaption = kind == 4 ? null : "OK"
        };
    }

    /// <summary>
    /// Used for host calls the factories refuse, reported as 422.
    /// </summary>
    private static ApiException Unsupported() => new(422, "form_confirmation_unsupported",
        "Źródłowe pytanie nie ma bezpiecznego adaptera interfejsu.");

    /// <summary>
    /// Used for replies that do not fit the pending question, reported as 409.
    /// </summary>
    private static ApiException InvalidReply() => new(409, "form_confirmation_changed",
        "Odpowiedź nie odpowiada oczekującemu pytaniu formularza.");
}
