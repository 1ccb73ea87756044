/*
 * Turns a JSON UI-context header into a filtered record and binds it to the current async flow.
 * BindHeader deserializes the header and passes it through Clean. Clean keeps only field values
 * that match fixed regexes or allowed words, and filters the click trail separately. MatchActor
 * attaches the caller's actor only when the header's user hint and session agree with it. Current
 * reads the bound value until the returned handle is disposed, which restores the previous one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Diagnostics;

/// <summary>
/// UI kontext chyby (modul, menu, formulár, akcia, posledné kliky) prevzatý z hlavičky požiadavky.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ErrorUiContext(
    string? Module = null, string? Menu = null, string? Item = null,
    string? Table = null, string? FormModule = null, string? FormKey = null,
    string? Action = null, string? Control = null, string? Stage = null) {
    /// <summary>
    /// Each async flow sees its own value; BindHeader sets it and Restore puts back the prior one.
    /// </summary>
    private static readonly AsyncLocal<ErrorUiContext?> Active = new();

    public IReadOnlyList<UiClick>? Clicks { get; init; }

    public UiActor? Actor { get; init; }

    public string? UserHint { get; init; }

    public string? ActivitySession { get; init; }

    /// <summary>
    /// Konfiguračný súbor modulu zo zachovaného UI kontextu (napr. modules/25_nakup/config.xml).
    /// </summary>
    public string? SourceFile => Module is null
        ? null
        : $"modules/{Module}/{(Menu is null || Module == "00_system" ? "config.xml" : "menu.xml")}";

    /// <summary>
    /// Aktuálny UI kontext naviazaný cez <see cref="BindHeader"/> alebo <see langword="null"/>.
    /// </summary>
    public static ErrorUiContext? Current => Active.Value;

    /// <summary>
    /// Simple drops Clicks, so valid clicks are re-attached here, creating an empty context when
    /// only clicks survive.
    /// </summary>
    public static ErrorUiContext? Clean(ErrorUiContext? value) {
        ErrorUiContext? result = Simple(value);
        IReadOnlyList<UiClick>? clicks = value?.Clicks;
        if (clicks is not null && clicks.Count > 0) {
            IReadOnlyList<UiClick> validClicks = CleanClicks(clicks);
            if (validClicks.Count > 0) result = (result ?? new ErrorUiContext()) with { Clicks = validClicks };
        }
        return result;
    }

    /// <summary>
    /// Only the last three clicks are considered, and each is checked before grouping. Duplicate
    /// ids keep their last occurrence, and the result is sorted by Sequence. Example: A(seq 5),
    /// B(seq 2), A(seq 7) gives B(2), A(7).
    /// </summary>
    public static IReadOnlyList<UiClick> CleanClicks(IEnumerable<UiClick> clicks) =>
        [.. clicks.TakeLast(3).Where(c => c is not null && System.Text.RegularExpressions.Regex.IsMatch(c.Id ?? "", @"\A[a-f0-9]{32}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) && c.Sequence is > 0 and <= 9007199254740991L && c.At.Year is >= 2000 and <= 2100 && Simple(c.Context) is not null).GroupBy(c => c.Id, StringComparer.Ordinal).Select(g => g.Last()).OrderBy(c => c.Sequence).Select(c => c with { Context = Simple(c.Context) })];

    private static ErrorUiContext? Simple(ErrorUiContext? value) {
        // Accepts 1–100 letters, digits, underscores or hyphens, otherwise null.
        string? Id(string? text) => text is not null && System.Text.RegularExpressions.Regex.IsMatch(text, @"\A[A-Za-z0-9_-]{1,100}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ? text : null;
        if (value is null) return null;
        // Requires two such identifiers joined by one colon.
        string? formKey = value.FormKey is not null && System.Text.RegularExpressions.Regex.IsMatch(value.FormKey, @"\A[A-Za-z0-9_-]{1,100}:[A-Za-z0-9_-]{1,100}\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant) ? value.FormKey : null;
        string? action = value.Action is "open-list" or "open-form" or "add" or "edit" or "save" or "double-click" or "delete" or "search" or "refresh" or "click" ? value.Action : null;
        string? stage = value.Stage is "navigation" or "form-discovery" or "form-open" or "request" or "render" ? value.Stage : null;
        ErrorUiContext result = new(Id(value.Module), Id(value.Menu), Id(value.Item), Id(value.Table), Id(value.FormModule), formKey, action, Id(value.Control), stage);
        result = result with { UserHint = System.Text.RegularExpressions.Regex.IsMatch(value.UserHint ?? "", @"\A[0-9]{1,20}\z") ? value.UserHint : null, ActivitySession = System.Text.RegularExpressions.Regex.IsMatch(value.ActivitySession ?? "", @"\A[a-f0-9]{32}\z") ? value.ActivitySession : null };
        // Record equality compares every property, so a context where nothing survived becomes
        // null.
        return result == new ErrorUiContext() ? null : result;
    }

    /// <summary>
    /// An absent hint or session does not block the match, but a present one must equal the actor's
    /// value.
    /// </summary>
    public static UiActor? MatchActor(ErrorUiContext? context, UiActor? actor) =>
        actor is not null && (context?.UserHint is not { } hint || hint == actor.UserId) && (context?.ActivitySession is not { } session || session == actor.Session) ? actor : null;

    public static IDisposable BindHeader(string header, UiActor? actor = null) {
        ErrorUiContext? context = null;
        // Empty headers or headers over 8192 characters are not parsed and leave the context null.
        if (header.Length is > 0 and <= 8192) {
            // Malformed JSON, unknown members (disallowed by the attribute) and nesting beyond
            // depth 6 all raise JsonException and yield null.
            try { context = Clean(JsonSerializer.Deserialize<ErrorUiContext>(header, new JsonSerializerOptions(JsonSerializerDefaults.Web) { MaxDepth = 6 })); } catch (JsonException) { context = null; }
        }
        // With an actor, a context always exists, even if the header was rejected. Its Actor is
        // null on mismatch.
        if (actor != null) context = (context ?? new ErrorUiContext()) with { Actor = MatchActor(context, actor) };
        // The previous value is captured so nested bindings unwind correctly when disposed in
        // reverse order.
        var previous = Active.Value;
        Active.Value = context;
        return new Restore(previous);
    }

    private sealed class Restore(ErrorUiContext? previous) : IDisposable {
        public void Dispose() {
            Active.Value = previous;
        }
    }
}
