/*
 * Collects export-dialog choices by running a Pascal script's foncreate hook with this class as
 * its host, in one of two modes picked by whether an SMS path was given. Load and LoadSms each
 * build a fresh instance, Run prepares the script with the matching capability set and executes
 * the hook, and the script's SetValue calls fill the instance's lists, which the loader then
 * copies into its result. Globals resolve to this instance or to three opaque Option markers, and
 * SetValue tells targets apart by which marker it receives. Calls, members or arguments outside
 * the expected shapes raise the same 422 error.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourcePluginExportOptions(IReadOnlyList<string[]> users, string? smsPath = null) : IPascalHost, IPascalHostObject
{
    private static readonly string[] Columns = ["id", "login", "imie", "nazwisko"];
    /// <summary>
    /// Tokenized once so GetTable's SQL argument can be matched token by token, ignoring case,
    /// instead of as raw text.
    /// </summary>
    private static readonly IReadOnlyList<string> QueryTokens = PascalDatabaseHost.ExactTokens(Query, true);
    private static readonly PascalHostCapabilities ContactCapabilities = Capabilities(false);
    private static readonly PascalHostCapabilities SmsCapabilities = Capabilities(true);
    /// <summary>
    /// The only query GetValue accepts in SMS mode; its tokens are compared the same way as
    /// QueryTokens.
    /// </summary>
    private static readonly IReadOnlyList<string> SmsPathQueryTokens = PascalDatabaseHost.ExactTokens(
        "SELECT wartosc FROM dk_configs WHERE nazwa='pln_sciezka_sms'", true);
    private const string Query = "select * from dk_users", Hook = "foncreate";
    private readonly List<SourceContactExportOwner> _owners = [];
    private readonly List<string> _regions = [];
    /// <summary>
    /// Identity markers handed to the script as globals; SetValue compares by reference to know
    /// which option is being filled. In SMS mode _owner and _region stand for the lista and status
    /// globals.
    /// </summary>
    private readonly Option _owner = new(), _region = new(), _template = new();
    private readonly List<SourceExportChoice> _tables = [], _statuses = [], _templates = [];
    private string _directory = "";

    /// <summary>
    /// Declares what the script may use: the two host functions, globals whose names differ by
    /// mode, and a database object exposing GetValue in SMS mode or GetTable for contacts, each
    /// with a fixed argument count.
    /// </summary>
    private static PascalHostCapabilities Capabilities(bool sms) => new()
    {
        UseNativeRoutineLookup = true,
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["ActiveHomeTableName"] = new("string", 0, 0),
            ["SetValue"] = new("string", 2, 2)
        },
        Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BinDB"] = "TContactOptionsDatabase",
            [sms ? "lista" : "opiekun"] = "TContactOption",
            [sms ? "status" : "wojewodztwo"] = "TContactOption",
            ["szablon"] = "TContactOption"
        },
        Objects = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["TContactOptionsDatabase"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                [sms ? "GetValue" : "GetTable"] = sms ? new("string", 2, 2, true, false, true)
                    : new("TTable", 3, 3, true, false, true)
            }),
            ["TContactOption"] = new(new Dictionary<string, PascalHostMemberSignature>()),
            ["TTable"] = PascalTableObject.Signature,
            ["TTableIndex"] = PascalDatabaseHost.ObjectSignatures["TTableIndex"]
        }
    };

    internal static ContactExportOptions Load(PascalRuntime runtime, string script, IReadOnlyList<string[]> users,
        CancellationToken ct)
    {
        SourcePluginExportOptions host = new(users);
        host.Run(runtime, script, ct);
        return new ContactExportOptions(host._owners, host._regions);
    }

    internal static SmsExportOptions LoadSms(PascalRuntime runtime, string script, string directory,
        CancellationToken ct)
    {
        // The directory becomes smsPath, which switches every callback into SMS mode and is also
        // what GetValue returns.
        SourcePluginExportOptions host = new([], directory);
        host.Run(runtime, script, ct);
        return new SmsExportOptions(host._tables, host._statuses, host._templates, host._directory);
    }

    private void Run(PascalRuntime runtime, string script, CancellationToken ct)
    {
        PascalPreparedScript prepared = runtime.WithHostCapabilities(
            smsPath == null ? ContactCapabilities : SmsCapabilities).Prepare(script, [Hook]);
        PascalExecutionContext context = new(new Dictionary<string, string>(), "0", "dk_firmy", "Export")
        {
            Host = this,
            Cancellation = ct
        };
        // A script without the hook would yield no options at all, so it is rejected instead of
        // returning empty lists.
        if (!prepared.Execute(Hook, context).HookFound) throw Invalid();
    }

    public object? GetGlobal(string name) => name.ToLowerInvariant() switch
    {
        "bindb" => this,
        "opiekun" or "lista" => _owner,
        "wojewodztwo" or "status" => _region,
        "szablon" => _template,
        _ => throw Invalid()
    };

    public object? Invoke(string name, IReadOnlyList<object?> args)
    {
        if (name.Equals("ActiveHomeTableName", StringComparison.OrdinalIgnoreCase))
            return smsPath == null ? "dk_firmy" : "dk_serwis";
        if (!name.Equals("SetValue", StringComparison.OrdinalIgnoreCase)) throw Invalid();
        // The second argument carries the value text; the first identifies the target.
        string assignment = PascalEvaluator.Text(args[1]);
        if (smsPath != null)
        {
            if (args[0] is string setting && setting.Equals("sciezka", StringComparison.OrdinalIgnoreCase))
                _directory = assignment;
            else if (args[0] == _owner && assignment == "@dk_serwis")
                _tables.Add(new SourceExportChoice(assignment[1..], assignment[1..]));
            else if (args[0] == _region)
                AddSmsChoice(_statuses, assignment);
            else if (args[0] == _template)
                AddSmsChoice(_templates, assignment);
            else throw Invalid();
            return "";
        }
        if (args[0] is not Option option) throw Invalid();
        int separator = assignment.IndexOf('|');
        // The value must look like @id|label with at least one id character: for @12|North the
        // separator is 3, the id 12 and the label North. A missing bar gives -1 and fails the
        // check.
        if (!assignment.StartsWith('@') || separator < 2 || assignment.Length > 768) throw Invalid();
        string label = assignment[(separator + 1)..].Trim();
        // Entries whose label is blank after trimming are skipped without error.
        if (label.Length == 0) return "";
        // Owners stop at 2,000 and regions at 100; a call past either cap, or one targeting the
        // template marker, throws.
        if (ReferenceEquals(option, _owner) && _owners.Count < 2_000)
            _owners.Add(new SourceContactExportOwner(assignment[1..separator], label));
        else if (ReferenceEquals(option, _region) && _regions.Count < 100) _regions.Add(label);
        else throw Invalid();
        return "";
    }

    public string PascalType => "TContactOptionsDatabase";

    public object? InvokeMember(string name, IReadOnlyList<object?> args)
    {
        if (smsPath != null)
        {
            // GetValue must carry the path query and an empty second argument; it answers with the
            // directory given to LoadSms.
            if (!name.Equals("GetValue", StringComparison.OrdinalIgnoreCase) || args.Count != 2 ||
                PascalEvaluator.Text(args[1]) != "" || !PascalDatabaseHost
                    .ExactTokens(PascalEvaluator.Text(args[0]), true).SequenceEqual(
                        SmsPathQueryTokens, StringComparer.OrdinalIgnoreCase)) throw Invalid();
            return smsPath;
        }
        if (!name.Equals("GetTable", StringComparison.OrdinalIgnoreCase) || args.Count != 3 ||
            !PascalDatabaseHost.ExactTokens(
                PascalEvaluator.Text(args[0]), true).SequenceEqual(QueryTokens,
                    StringComparer.OrdinalIgnoreCase) ||
            PascalEvaluator.Text(args[1]) != "0" || PascalEvaluator.Text(args[2]) != "0")
            throw Invalid();
        // Serves the caller-supplied user rows as a table with the four fixed columns, from which
        // the script builds owner options.
        return new PascalTableObject(Columns, users, Query);
    }

    private static void AddSmsChoice(ICollection<SourceExportChoice> choices, string entry)
    {
        int split = entry.IndexOf('|');
        // Status and template entries need the @ prefix, a non-empty all-digit id before the bar,
        // length up to 256, fewer than 100 existing entries and no repeated id. For @3|Nowy the
        // choice is named 3 with label Nowy; the label is kept untrimmed.
        if (!entry.StartsWith('@') || split < 2 || entry.Length > 256 || choices.Count >= 100 ||
            !entry[1..split].All(char.IsAsciiDigit) || choices.Any(choice => choice.Name == entry[1..split]))
            throw Invalid();
        choices.Add(new SourceExportChoice(entry[1..split], entry[(split + 1)..]));
    }

    /// <summary>
    /// The database object exposes nothing beyond its declared method, so any property or index
    /// access fails.
    /// </summary>
    public object? GetMember(string name) => throw Invalid();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw Invalid();
    public void SetMember(string name, object? value) => throw Invalid();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Invalid();
    /// <summary>
    /// One shared status-422 error for every operation outside the allowed set.
    /// </summary>
    private static ApiException Invalid() => new(422, "export_plugin_options",
        "Inicjalizacja eksportu wywołała operację spoza kontrolek bieżącego okna.");

    /// <summary>
    /// Opaque marker whose only role is its identity; every member access on it throws.
    /// </summary>
    private sealed class Option : IPascalHostObject
    {
        public string PascalType => "TContactOption";
        public object? GetMember(string name) => throw Invalid();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw Invalid();
        public void SetMember(string name, object? value) => throw Invalid();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Invalid();
        public object? InvokeMember(string name, IReadOnlyList<object?> args) => throw Invalid();
    }
}
