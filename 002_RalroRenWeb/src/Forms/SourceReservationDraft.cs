/*
 * Scopes a reservation draft to the online variant of the two reservation modules. Normalize takes
 * a child-table query whose where clause matches a two-way owner condition and cuts it down to one
 * `:id:` equality. It rewrites the "where" entry and, when present, the part of the summary query
 * after its first WHERE. AddCapabilities declares four extra script functions, and Invoke answers
 * them only for a matching form with a signed-in login, handing out the negated draft relation id
 * for an unsaved record. SourceReservationPrintRedirect lets a script get one print ticket for the
 * current record and then redirect to it once.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class SourceReservationDraft
{
    /// <summary>
    /// Anchored with \A and \z, so the whole trimmed clause must be exactly this two-way condition;
    /// NonBacktracking keeps matching time linear in the input length.
    /// </summary>
    private static readonly Regex LegacyOwner = new(
        @"\Adk_rezerwacje_pr\.id_dokumentu\s*=\s*:id:\s+OR\s+" +
        @"dk_rezerwacje_pr\.id_dokumentu\s*=\s*-\s*:getRandomInt15:\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant |
        RegexOptions.NonBacktracking);
    /// <summary>
    /// Match returns the leftmost whitespace-delimited WHERE, so only the text after the first one
    /// is checked and rewritten.
    /// </summary>
    private static readonly Regex SummaryWhere = new(
        @"\sWHERE\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private const string Owner = "dk_rezerwacje_pr.id_dokumentu";

    internal static bool Applies(string module, string table, string variant) =>
        (module is "02_rezerwacje_kemping" or "02_rezerwacje_parking") &&
        table == "dk_rezerwacje" && variant == "rezerwacjaonline";

    internal static void Normalize(string module, string table, string variant,
        string draftField, Dictionary<string, string> query)
    {
        // Every condition must hold or the query is left untouched; a missing "where" entry is
        // read as "" and never matches.
        if (!Applies(module, table, variant) || draftField != "id_dokumentu" ||
            query.GetValueOrDefault("table") != "dk_rezerwacje_pr" ||
            !LegacyOwner.IsMatch(query.GetValueOrDefault("where", "").Trim()))
        {
            return;
        }

        query["where"] = Owner + "=:id:";
        // Without a summary query the rewrite of "where" is the only change.
        if (!query.TryGetValue("showautosumquery", out var summary))
        {
            return;
        }

        var separators = SummaryWhere.Match(summary);
        if (separators.Success)
        {
            // The summary changes only when everything after the separator is the two-way
            // condition, so "SELECT sum(x) FROM t WHERE <condition>" becomes "SELECT sum(x) FROM t
            // WHERE dk_rezerwacje_pr.id_dokumentu=:id:", keeping the prefix and separator
            // whitespace.
            var continuation = summary[(separators.Index + separators.Length)..].Trim();
            if (LegacyOwner.IsMatch(continuation))
            {
                query["showautosumquery"] =
                    summary[..(separators.Index + separators.Length)] + Owner + "=:id:";
            }
        }
    }

    /// <summary>
    /// Function names in the added table are looked up case-insensitively.
    /// </summary>
    internal static PascalHostCapabilities AddCapabilities(PascalHostCapabilities original) =>
        original.Snapshot(new Dictionary<string, PascalHostFunctionSignature>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["GetRandomInt15"] = new("integer", 0, 0, true),
                ["SetSessionValue"] = new("string", 2, 2, true),
                ["GetSessionValue"] = new("string", 1, 1, true),
                ["DateDiffInDays"] = new("integer", 2, 2, true)
            });

    /// <summary>
    /// The name is compared against lowercase literals, so callers pass the lowercased function
    /// name.
    /// </summary>
    internal static object? Invoke(string name, IReadOnlyList<object?> args,
        XmlForm form, PascalExecutionContext context)
    {
        // Every function, including the date difference, needs a matching form and a non-null
        // login identity.
        if (!Applies(form.Module, form.Table, form.Variant) || context.LoginIdentity is null)
        {
            throw Invalid();
        }
        if (name == "datediffindays")
        {
            // The absolute whole-day count of the span, so argument order does not matter: a span
            // of three days gives 3 either way.
            return Math.Abs((PascalDates.Convert(args[1]) - PascalDates.Convert(args[0])).Days);
        }
        // Apart from getrandomint15, only the "random_int_15" key is accepted as the first
        // argument.
        if (name != "getrandomint15" &&
            !PascalEvaluator.Text(args[0]).Equals("random_int_15", StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid();
        }
        // A saved record (id other than "0") has no draft, so getsessionvalue reads as the text
        // "NULL" and every other function is rejected.
        if (context.RecordId != "0")
        {
            if (name == "getsessionvalue")
            {
                return "NULL";
            }
            throw Invalid();
        }
        // The draft must belong to this module, form key and parent table, match the context's
        // relation id, have a negative relation id, and bind dk_rezerwacje_pr.id_dokumentu.
        var draft = SourceFormDraft.Get(context);
        if (draft is null || draft.Module != form.Module || draft.FormKey != form.Key ||
            draft.ParentTable != form.Table ||
            draft.RelationId != context.DraftRelationId || draft.RelationId >= 0 ||
            !draft.Bindings.Any(binding => binding.Table == "dk_rezerwacje_pr" &&
                binding.Field == "id_dokumentu"))
        {
            throw Invalid();
        }
        // Relation id -42 gives the invariant text "42".
        var draftId = (-draft.RelationId).ToString(CultureInfo.InvariantCulture);
        // setsessionvalue may only store the same id it would read back.
        if (name == "setsessionvalue" && PascalEvaluator.Text(args[1]) != draftId)
        {
            throw Invalid();
        }
        // getrandomint15 returns the number (42 in the example); the session functions return the
        // text "42".
        return name == "getrandomint15" ? -draft.RelationId : draftId;
    }

    private static ApiException Invalid() =>
        new(422, "reservation_draft_scope",
            "Identyfikator bufora jest dostępny tylko dla bieżącej rezerwacji i jej pozycji.");
}

/// <summary>
/// Each instance holds a random ticket. GetPrintURL must be called with the exact record, table,
/// module and template to get it, and Redirect must then receive that ticket. Each step succeeds
/// once.
/// </summary>
internal sealed class SourceReservationPrintRedirect : IPascalHost
{
    private readonly string _recordId;
    /// <summary>
    /// 32 hex digits with no dashes ("N" format), returned to the script instead of a URL.
    /// </summary>
    private readonly string _ticket = Guid.NewGuid().ToString("N");
    private bool _issued;
    internal const string Hook = "fonsaveaftercommit";
    internal const string Module = "02_rezerwacje_kemping";
    internal const string Table = "dk_rezerwacje";
    internal const string Template = "tpl\\rezerwacja.tpl";

    public SourceReservationPrintRedirect(string recordId) => _recordId = recordId;

    internal static bool Applies(XmlForm form) =>
        form.Module == Module && form.Table == Table && form.Variant == "rezerwacjaonline";

    internal static PascalHostCapabilities AddCapabilities(PascalHostCapabilities original) =>
        original.Snapshot(new Dictionary<string, PascalHostFunctionSignature>(
                StringComparer.OrdinalIgnoreCase)
            {
                ["GetPrintURL"] = new("string", 5, 5, true),
                ["Redirect"] = new("void", 1, 1, true)
            });

    /// <summary>
    /// Callers read this to learn whether the script redirected.
    /// </summary>
    internal bool Requested { get; private set; }

    /// <summary>
    /// Scripts get no global values from this host.
    /// </summary>
    public object GetGlobal(string name) => throw Invalid();

    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        string Value(int i) => PascalEvaluator.Text(args[i]);
        if (name.Equals("getformid", StringComparison.OrdinalIgnoreCase))
        {
            // Parses the record id as a long, so a non-numeric id throws FormatException.
            return long.Parse(_recordId, CultureInfo.InvariantCulture);
        }
        // The table name must be given both as the second and the fifth argument; forward slashes
        // in the template path are turned into backslashes before the comparison.
        if (name.Equals("getprinturl", StringComparison.OrdinalIgnoreCase) && args.Count == 5 &&
            !_issued && Value(0) == _recordId && Value(1) == Table && Value(2) == Module &&
            Value(3).Replace('/', '\\') == Template && Value(4) == Table)
        {
            _issued = true;
            return _ticket;
        }
        // A redirect needs an issued ticket, must pass that same ticket, and works only once.
        if (name.Equals("redirect", StringComparison.OrdinalIgnoreCase) && args.Count == 1 &&
            _issued && !Requested && Value(0) == _ticket)
        {
            Requested = true;
            return "";
        }
        throw Invalid();
    }

    private static ApiException Invalid() => new(422, "reservation_print_target",
        "Przekierowanie po zapisie może otworzyć tylko lokalne potwierdzenie bieżącej rezerwacji.");
}
