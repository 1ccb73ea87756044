/*
 * Lets a script's hook write to the database only from that hook's own native call sites and only
 * into the tables listed in WriteTables. Matches checks whether the hook calls fnc_szybkaProdukcja
 * in unit funkcje_produkcja. An instance collects the hook's call sites as "unit/routine" keys.
 * ValidateWrite checks the context's active host call site and the statement's target table
 * against those keys and the table list.
 */
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

/// <summary>Dopuszcza zapisy szybkiej produkcji tylko z jej wywołań i tylko do jej tabel.</summary>
internal sealed class NavigationQuickProduction(PascalExecutionContext context, PascalPreparedScript source, string hook) {
    internal static readonly string[] WriteTables = ["dk_produkcja", "dk_produkcja_pr", "dk_produkcja_pr_pr", "dk_dokumenty", "dk_dokumenty_pr", "dk_dokumenty_prp", "dk_magazyn", "dk_symbols", "dk_reports", "dk_logs", "dk_updates"];
    private readonly PascalExecutionContext _context = context;
    /// <summary>
    /// Keys join unit and routine with a slash and compare case-insensitively, so a write issued
    /// from any call site outside this hook is rejected.
    /// </summary>
    private readonly HashSet<string> _callers = source.InspectNativeCalls(hook).Select(c => $"{c.UnitName}/{c.Routine}").ToHashSet(StringComparer.OrdinalIgnoreCase);

    internal static bool Matches(PascalPreparedScript source, string hook) => source.InspectNativeCalls(hook).Any(c => c.UnitName.Equals("funkcje_produkcja", StringComparison.OrdinalIgnoreCase) && c.Routine.Equals("fnc_szybkaProdukcja", StringComparison.OrdinalIgnoreCase));
    internal void ValidateWrite(string sql) {
        PascalHostCallSite? site = _context.ActiveHostCallSite;
        // Only the table after a leading INSERT INTO, UPDATE or DELETE FROM is read, with optional
        // backticks. A name like db.table does not match, because the lookahead needs whitespace
        // or "(" after the name. Matching is capped at 100 ms.
        Match table = Regex.Match(sql, @"\A\s*(?:INSERT\s+INTO|UPDATE|DELETE\s+FROM)\s+`?(?<table>[a-z0-9_]+)`?(?=\s|\()", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // Each failure raises the same diagnostic: no active call site, a caller outside the hook,
        // an unparsed statement, or a table outside the list. Its subject is the table name, or
        // empty when parsing failed.
        if (site is null || !_callers.Contains($"{site.UnitName}/{site.Routine}") || !table.Success || !WriteTables.Contains(table.Groups["table"].Value, StringComparer.OrdinalIgnoreCase)) throw new PascalRuntimeException([new PascalDiagnostic("production_write_scope", $"Szybka produkcja nie ma transakcyjnego adaptera zapisu do tabeli „{table.Groups["table"].Value}”.", 0, 0) { Subject = table.Groups["table"].Value }]);
    }
}
