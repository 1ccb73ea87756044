/*
 * Runs a Pascal password-change procedure against a small fixed set of globals, functions and
 * objects, and refuses every other call with one 422 error. The script reads the stored digest
 * through a BinDB query that must name the account id exactly. It then builds a dk_users insert
 * holding exactly the haslo and haslotermin fields and executes it for the same account id.
 * Execute writes nothing itself: it stores the validated digest and expiry date in NewDigest and
 * NewExpiry and sets Executed, which blocks any later Insert, Add or Execute.
 */
using System.Globalization;
using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

// Closed host for the source password change procedure. It answers only the
// calls the procedure needs and lets the users insert execute exactly once.
internal sealed class SourcePasswordScript(
    PascalExecutionContext context,
    string accountId,
    string digest,
    bool allowEmpty) : IPascalHost
{
    private PascalExecutionContext Ctx { get; } = context;
    private readonly string _accountId = accountId;
    private readonly string _digest = digest;
    private readonly bool _allowEmpty = allowEmpty;
    /// <summary>
    /// NewDigest, NewExpiry and Executed are set only by a successful InsertObject Execute.
    /// Executed also gates DatabaseObject Insert and InsertObject Add and Execute, so the insert
    /// can run at most once per host.
    /// </summary>
    internal string? NewDigest;
    internal DateTime? NewExpiry;
    internal bool Executed;

    /// <summary>
    /// MyMessageBox throws this when empty passwords are not allowed. Because it is its own type
    /// rather than an ApiException, a catch block can tell it apart from a contract refusal.
    /// </summary>
    internal sealed class EmptyConfirmation : Exception;

    /// <summary>
    /// Every unsupported or malformed call throws a fresh instance of this 422 error with code
    /// password_source_contract.
    /// </summary>
    internal static ApiException Refused() =>
        new(422, "password_source_contract", "Źródłowy proces zmiany hasła wymaga nieobsługiwanej operacji. Nie zapisano hasła.");

    /// <summary>
    /// Each read of BinDB returns a new DatabaseObject bound to this host. The two message-box
    /// constants are decimals 4 and 32, which add up to the 36 that MyMessageBox checks for.
    /// </summary>
    public object GetGlobal(string name) => name.ToLowerInvariant() switch
    {
        "bindb" => new DatabaseObject(this),
        "mb_yesno" => 4m,
        "mb_iconquestion" => 32m,
        _ => throw Refused()
    };
    /// <summary>
    /// Names match case-insensitively. An arm whose when clause fails falls through to Refused:
    /// GetValue with an unknown key, StrToInt on text such as "1.5", or MyMessageBox without
    /// exactly three arguments and flags 36. StrToInt("12") returns 12m, because numbers reach the
    /// script as decimals. Date returns midnight of the context's local clock.
    /// </summary>
    public object Invoke(string name, IReadOnlyList<object> args) => name.ToLowerInvariant() switch
    {
        "getvalue" when Ctx.Values.TryGetValue(Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "",
            out var value) => value,
        "setvalue" => SetValue(args),
        "explode" => InvoiceFormPascalHost.Explode(
            Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "",
            Convert.ToString(args[1], CultureInfo.InvariantCulture) ?? "",
            false),
        "strtoint" when long.TryParse(Convert.ToString(args[0], CultureInfo.InvariantCulture), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var n) => (decimal)n,
        "copy" => Copy(args),
        "date" => Ctx.LocalNow().Date,
        "loginuserstatus" => 0m,
        "mymessagebox" when args.Count == 3 && Convert.ToDecimal(args[2], CultureInfo.InvariantCulture) == 36m =>
            _allowEmpty ? 6m : throw new EmptyConfirmation(),
        "bh" => "",
        _ => throw Refused()
    };
    /// <summary>
    /// SetValue only overwrites keys already in Ctx.Values, so the script cannot add new fields.
    /// The value is stored as invariant-culture text, and a null value becomes an empty string.
    /// </summary>
    private string SetValue(IReadOnlyList<object> args)
    {
        var name = Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "";
        if (!Ctx.Values.ContainsKey(name)) throw Refused();
        Ctx.Values[name] = Convert.ToString(args[1], CultureInfo.InvariantCulture) ?? "";
        return "";
    }
    /// <summary>
    /// Follows Pascal's 1-based Copy. Copy("abcdef", 2, 3) gives start 1 and count 3, which returns
    /// "bcd". A start of 0 or less clamps to the first character, a start past the end returns "",
    /// and the count is cut to what remains, so Copy("abc", 2, 10) returns "bc".
    /// </summary>
    private static string Copy(IReadOnlyList<object> args)
    {
        var s = Convert.ToString(args[0], CultureInfo.InvariantCulture) ?? "";
        // checked makes a start of int.MinValue throw OverflowException instead of wrapping round
        // to a large positive index.
        var start = Math.Max(0, checked(Convert.ToInt32(args[1], CultureInfo.InvariantCulture) - 1));
        var count = Math.Max(0, Convert.ToInt32(args[2], CultureInfo.InvariantCulture));
        return start >= s.Length ? "" : s.Substring(start, Math.Min(count, s.Length - start));
    }

    /// <summary>
    /// Base for the objects the script can see. Member reads and writes and indexing always refuse,
    /// so only a subclass's InvokeMember can succeed.
    /// </summary>
    private abstract class ClosedObject : IPascalHostObject
    {
        public abstract string PascalType { get; }
        public abstract object InvokeMember(string name, IReadOnlyList<object> args);
        public object GetMember(string name) => throw Refused();
        public void SetMember(string name, object value) => throw Refused();
        public object GetIndex(IReadOnlyList<object> indexes) => throw Refused();
        public void SetIndex(IReadOnlyList<object> indexes, object value) => throw Refused();
    }
    /// <summary>
    /// GetValue answers only the exact query text with the account id put in by ordinal string
    /// equality, so any change in spacing or case refuses. It returns the constructor's digest
    /// without running a query. Insert returns a new InsertObject only for dk_users and only while
    /// Executed is false.
    /// </summary>
    private sealed class DatabaseObject(SourcePasswordScript owner) : ClosedObject
    {
        public override string PascalType => "TDatabase";
        public override object InvokeMember(string name, IReadOnlyList<object> args) => name.ToLowerInvariant() switch
        {
            "getvalue" when args.Count == 2 &&
                Convert.ToString(args[0], CultureInfo.InvariantCulture) == $"SELECT haslo FROM dk_users WHERE id={owner._accountId}" => owner._digest,
            "insert" when args.Count == 1 &&
                Convert.ToString(args[0], CultureInfo.InvariantCulture) == "dk_users" && !owner.Executed => new InsertObject(owner),
            _ => throw Refused()
        };
    }
    private sealed class InsertObject(SourcePasswordScript owner) : ClosedObject
    {
        public override string PascalType => "TInsert";
        /// <summary>
        /// The fields given to Add, keyed by exact name. After Free, _freed makes every further
        /// call refuse.
        /// </summary>
        readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);
        bool _freed;
        public override object InvokeMember(string name, IReadOnlyList<object> args)
        {
            if (_freed) throw Refused();
            string Text(int i) => Convert.ToString(args[i], CultureInfo.InvariantCulture) ?? "";
            if (name.Equals("free", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
            {
                _freed = true;
                _values.Clear();
                return PascalNil.Instance;
            }
            if (name.Equals("add", StringComparison.OrdinalIgnoreCase) && args.Count == 4 && !owner.Executed)
            {
                // The field name fixes the type that both the second and third arguments must
                // repeat, e.g. Add('haslo', 'varchar', 'varchar', x). TryAdd refuses a second Add
                // of the same field.
                var type = Text(0) switch { "haslo" => "varchar", "haslotermin" => "date", _ => "" };
                if (type.Length == 0 || Text(1) != type || Text(2) != type || !_values.TryAdd(Text(0), args[3]))
                    throw Refused();
                return PascalNil.Instance;
            }
            // Execute needs the account id as its argument, no earlier execution, and exactly the
            // two fields added.
            if (name.Equals("execute", StringComparison.OrdinalIgnoreCase) && args.Count == 1 &&
                Text(0) == owner._accountId && !owner.Executed && _values.Count == 2 &&
                _values.ContainsKey("haslo") && _values.ContainsKey("haslotermin"))
            {
                var digest = Convert.ToString(_values["haslo"], CultureInfo.InvariantCulture) ?? "";
                // An empty digest passes this check. Any other digest must be exactly 32 hex
                // characters, in either case.
                if (digest.Length > 0 && (digest.Length != 32 || !digest.All(Uri.IsHexDigit))) throw Refused();
                // The expiry may arrive as a DateTime, as a decimal OLE Automation date within the
                // accepted range, or as text in one of the two invariant formats. Anything else
                // refuses.
                if (_values["haslotermin"] is not DateTime parsedExpiry)
                {
                    if (_values["haslotermin"] is decimal automation and >= 0 and < 2958465)
                        parsedExpiry = DateTime.FromOADate((double)automation);
                    else if (!DateTime.TryParseExact(
                        Convert.ToString(_values["haslotermin"], CultureInfo.InvariantCulture), ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss"],
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedExpiry)) throw Refused();
                }
                owner.NewDigest = digest;
                // Only the date part is kept and the time of day is dropped.
                owner.NewExpiry = parsedExpiry.Date;
                owner.Executed = true;
                return 1m;
            }
            throw Refused();
        }
    }

    /// <summary>
    /// Declares the script-visible surface to the runtime, and ValueTypeAliases are borrowed from
    /// InvoiceFormPascalHost. Invoke and the object switches still decide at run time, so a name
    /// declared here but not handled there still refuses.
    /// </summary>
    internal static PascalHostCapabilities Capabilities { get; } = new()
    {
        UseOleVariantOperators = true,
        UseNativeNilConversions = true,
        UseNativeVariantParameters = true,
        UseNativeRoutineLookup = true,
        UseNativeObjectAssignments = true,
        UseNativeLocalParameterShadowing = true,
        ValueTypeAliases = InvoiceFormPascalHost.Capabilities.ValueTypeAliases,
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["LoginUserStatus"] = new("integer", 0, 0, true), ["MyMessageBox"] = new("integer", 3, 3, true),
            ["bh"] = new("string", 1, 2, true), ["GetValue"] = new("string", 1, 3, true),
            ["SetValue"] = new("string", 2, 2, true), ["Explode"] = new("TStringList", 2, 3, true),
            ["StrToInt"] = new("integer", 1, 1, true), ["Copy"] = new("string", 3, 3, true), ["Date"] = new("TDateTime", 0, 0, true)
        },
        Globals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["BinDB"] = "TDatabase", ["MB_YESNO"] = "integer", ["MB_ICONQUESTION"] = "integer"
        },
        Objects = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["TStringList"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["Count"] = new("integer", 0, 0, true, false, false),
                ["Free"] = new("void", 0, 0, true, false, true)
            }, "string", false),
            ["TDatabase"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["GetValue"] = new("string", 2, 2, true, false, true),
                ["Insert"] = new("TInsert", 1, 1, true, false, true)
            }, null, false),
            ["TInsert"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["Add"] = new("void", 4, 4, true, false, true),
                ["Execute"] = new("integer", 1, 1, true, false, true),
                ["Free"] = new("void", 0, 0, true, false, true)
            }, null, false)
        }
    };
}
