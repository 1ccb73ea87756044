/*
 * Runs a list-counter Pascal script under a host that checks what it does and answers without a
 * database, then reports the list counter as zero. Run prepares the script with CounterHost's
 * capabilities, requires the fClearCounterUI hook, and executes it with the item's key. Every host
 * call from the script lands in CounterHost, which advances a private stage only for the exact
 * expected call and throws otherwise. Run then checks that stage, so an unfinished script is
 * rejected rather than reported as cleared.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

/// <summary>
/// Since is optional and stays null unless the caller passes a value.
/// </summary>
public sealed record NavigationCounterResult(string Key, int Count, string? Since = null);
public sealed record NavigationCounterRows(string Since, IReadOnlyList<int> Rows);
internal sealed record SourceMenuCount(string Table, int Count);
internal static class SourceMenuCounter
{
    internal const string Table = "dk_liczniki_mod";
    internal const string TasksModule = "02_zaplanowane_zadania";
    internal const string TasksMenu = "menu1";
    internal const string TasksItem = "item1";
    internal const string TasksTable = "dk_planner";
    internal static readonly string[] RequiredColumns =
        ["id", "add_id_users", "tabela", "xmlid", "typ", "idr", "licznik", "check_time"];
    /// <summary>
    /// Builds the Module.Menu.Name key, e.g. the tasks constants give
    /// "02_zaplanowane_zadania.menu1.item1".
    /// </summary>
    internal static string Key(NavigationItem item) => item.Module + "." + item.Menu + "." + item.Name;

    /// <summary>
    /// Accepts at most 120 characters split by dots into exactly three parts, each passing
    /// FormCatalog.ValidIdentifier; "a.b" or "a.b.c.d" fail the list pattern.
    /// </summary>
    internal static bool ValidKey(string value) =>
        value.Length <= 120 &&
        value.Split('.') is [var a, var b, var c] &&
        new[] { a, b, c }.All(RalroRen.Web.Forms.FormCatalog.ValidIdentifier);

    /// <summary>
    /// Picks the time column per table, e.g. "dk_tickets" gives "modyf_time" and any unlisted table
    /// gives "add_time".
    /// </summary>
    internal static string TimeField(string table) => table switch
    {
        "dk_tickets" => "modyf_time",
        "mt_serials_cloud" => "data_dodania",
        _ => "add_time"
    };

    internal static NavigationCounterResult Run(
        PascalRuntime runtime, string source, NavigationItem item, string user, string? previousEpoch, string? previousTime, CancellationToken ct)
    {
        // Only the BinDB global, the two host functions and the TDatabase members declared in
        // Capabilities are offered to the script.
        PascalPreparedScript prepared = runtime.WithHostCapabilities(CounterHost.Capabilities).Prepare(source, ["fClearCounterUI"]);
        if (!prepared.Analysis.IsSupported) throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
        if (!prepared.ContainsHookDeclaration("fClearCounterUI"))
            throw new ApiException(422, "navigation_counter_source", "Brak funkcji fClearCounterUI w functions_liczniki.pas.");
        string key = Key(item);
        var host = new CounterHost(key, user, previousEpoch);
        // The host object serves the script's host calls, and the login identity carries the same
        // user that the owner filter uses.
        var context = new PascalExecutionContext(new Dictionary<string, string>(), "0", item.Table, "list-counter")
        {
            Host = host,
            LoginIdentity = new PascalLoginIdentity(user, null),
            Cancellation = ct
        };
        var result = prepared.Execute("fClearCounterUI", context, key);
        // Rejected if the hook was not found or the host stage stopped below 4.
        if (!result.HookFound || !host.Completed)
            throw new ApiException(422, "navigation_counter_source", "Skrypt nie zakończył pełnego odczytu i wyzerowania licznika listy.");
        // Count is 0 because a completed run has passed the reset and zeroing steps; Since carries
        // the caller's previousTime.
        return new(key, 0, previousTime);
    }

    private sealed class CounterHost(string key, string user, string? previousEpoch) : IPascalHost, IPascalHostObject
    {
        /// <summary>
        /// Besides LoginUserID, the script must make exactly four host calls in this order: read
        /// check time, reset counter, set the menu item to 0, then show counters. Any call out of order or with other
        /// arguments throws, so a stage below 4 means the sequence stopped early.
        /// </summary>
        internal bool Completed => _stage == 4;
        /// <summary>
        /// Name lookups are case-insensitive; each function and member takes exactly one argument,
        /// except fsetMenuItemJS with two.
        /// </summary>
        internal static readonly PascalHostCapabilities Capabilities = new()
        {
            Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["BinDB"] = "TDatabase" },
            Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["fsetMenuItemJS"] = new("void", 2, 2, true),
                ["showNewRecordsCounters"] = new("void", 1, 1, true)
            },
            Objects = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["TDatabase"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
                {
                    ["GetValue"] = new("string", 1, 1, false, false, true),
                    ["ExecSQL"] = new("boolean", 1, 1, false, false, true)
                })
            }
        };
        public string PascalType => "TDatabase";
        private int _stage;
        /// <summary>
        /// Owner and key filter written into the expected SQL, e.g. user 7 and key "m.menu1.item1"
        /// give add_id_users=7 AND xmlid='m.menu1.item1'.
        /// </summary>
        private string Where => "add_id_users=" + user + " AND xmlid='" + key + "'";
        public object GetGlobal(string name)
        {
            // Returns the host itself, so BinDB.GetValue and BinDB.ExecSQL arrive in InvokeMember.
            if (!name.Equals("BinDB", StringComparison.OrdinalIgnoreCase)) throw Invalid();
            return this;
        }
        public object Invoke(string name, IReadOnlyList<object?> arguments)
        {
            // LoginUserID gives the account of the context's LoginIdentity, for the owner filter.
            if (name.Equals("LoginUserID", StringComparison.OrdinalIgnoreCase) && arguments.Count == 0) return user;
            // The menu item must be this key and its value the text "0".
            if (_stage == 2 && name.Equals("fsetMenuItemJS", StringComparison.OrdinalIgnoreCase) &&
                PascalEvaluator.Text(arguments[0]) == key && PascalEvaluator.Text(arguments[1]) == "0")
            {
                _stage = 3; return PascalNil.Instance;
            }
            // The epoch shown must equal the one the read step returned.
            if (_stage == 3 && name.Equals("showNewRecordsCounters", StringComparison.OrdinalIgnoreCase) &&
                PascalEvaluator.Text(arguments[0]) == previousEpoch) { _stage = 4; return PascalNil.Instance; }
            throw Invalid();
        }
        public object InvokeMember(string name, IReadOnlyList<object?> arguments)
        {
            string sql = PascalEvaluator.Text(arguments[0]), read = "SELECT UNIX_TIMESTAMP(check_time) FROM " + Table +
                " WHERE " + Where + " AND IFNULL(dk_liczniki_mod.typ,0)=0 AND IFNULL(dk_liczniki_mod.idr,0)=0",
                write = "UPDATE " + Table + " SET licznik=0, check_time=NOW() WHERE " + Where + " AND IFNULL(dk_liczniki_mod.typ,0)=0";
            // No query runs; the read step simply returns the caller's previousEpoch.
            if (_stage == 0 && name.Equals("GetValue", StringComparison.OrdinalIgnoreCase) && Same(sql,read)) { _stage=1; return previousEpoch!; }
            // The update is only matched and reported as succeeded, not executed.
            if (_stage == 1 && name.Equals("ExecSQL", StringComparison.OrdinalIgnoreCase) && Same(sql,write)) { _stage=2; return true; }
            throw Invalid();
        }
        /// <summary>
        /// Drops all whitespace and ignores case, so "select  x" matches "SELECT x", but any other
        /// difference fails.
        /// </summary>
        private static bool Same(string left, string right) =>
            new string([.. left.Where(c => !char.IsWhiteSpace(c))]).Equals(new string([.. right.Where(c => !char.IsWhiteSpace(c))]), StringComparison.OrdinalIgnoreCase);
        private static ApiException Invalid() => new(422, "navigation_counter_scope", "Skrypt licznika wykracza poza bieżącą listę i konto.");
        /// <summary>
        /// Property and index access on BinDB always throw, leaving only the two members.
        /// </summary>
        public object GetMember(string name) => throw Invalid();
        public void SetMember(string name, object? value) => throw Invalid();
        public object GetIndex(IReadOnlyList<object?> indexes) => throw Invalid();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Invalid();
    }
}
internal sealed record SourceMenuSchemaWork(string Token, SourceMenuSchema Schema);
