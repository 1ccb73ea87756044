/*
 * Enforces a one-shot handoff in which the training list's company action reads a selected
 * participant's contact id and then opens that contact's form. The static members screen the
 * action and the prepared script, and read a_id from the database. An instance holds the
 * participant id, the contact id read earlier and the helper unit returned by RequireSource, and
 * Bind installs host callbacks that share the _read and Opened state with ValidateRead and
 * RequireNoHandoff. The read must come before the open, and each may happen once. Every contract
 * breach surfaces as a 422 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

// Validates the source handoff from a selected training participant to the participant's contact record.
internal sealed class SourceTrainingContact
{
    private readonly PascalExecutionContext context;
    private readonly string participantId;
    private readonly string contactId;
    private readonly string helperUnit;
    private const string Helper = "fnc_otworz_rekord_rel";
    private bool _read;
    public SourceTrainingContact(PascalExecutionContext context, string participantId, string contactId, string helperUnit)
    { this.context = context; this.participantId = participantId; this.contactId = contactId; this.helperUnit = helperUnit; }
    internal bool Opened { get; private set; }
    /// <summary>
    /// Only a supported, unconditional otworzFirma handler on the training table qualifies,
    /// compared case-insensitively.
    /// </summary>
    internal static bool Matches(string module, string table, NavigationContextAction action)
        => module == "01_szkolenia" && table == "dk_u_szkolenia" && action.Supported && action.Conditions.Count == 0 && action.Handler.Equals("otworzFirma", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Qualifying actions become read-only and single-selection, so exactly one participant id
    /// reaches the instance; others pass through unchanged.
    /// </summary>
    internal static NavigationContextAction Metadata(string module, string table, NavigationContextAction action)
        => Matches(module, table, action) ? action with { ReadOnly = true, SingleSelection = true } : action;
    /// <summary>
    /// Returns the unit that declares the helper, which the constructor later needs as helperUnit
    /// so Site can recognise calls made from it.
    /// </summary>
    internal static string RequireSource(PascalPreparedScript source, string hook)
    {
        // The hook must sit in uczestnicy_list, take one by-value string, and end by delegating to
        // the helper with exactly these three literals.
        if (!source.HookSignatures.TryGetValue(hook, out var signature) || !signature.UnitName.Equals("uczestnicy_list", StringComparison.OrdinalIgnoreCase) || signature.ArgumentCount != 1 || signature.Parameters.Any(p => p.ByReference || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase)) || !source.HasLiteralTailDelegation(hook, Helper, ["dk_firmy", "dk_u_szkolenia", "a_id"]))
            throw Failure("Funkcja otworzFirma nie jest pojedynczym źródłowym przekazaniem do kontaktu.");
        var helper = source.ForHooks(new[] { Helper });
        if (!helper.HookSignatures.TryGetValue(Helper, out var helperSignature)) throw Failure("Nie znaleziono źródłowego helpera kontaktu.");
        // Exactly one OpenForm, made inside the helper and reachable from the hook, is accepted,
        // and it must be the helper's terminal statement, so no code runs after the form opens.
        var open = source.InspectNativeCalls([hook]).Where(c => c.Name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase) && c.UnitName.Equals(helperSignature.UnitName, StringComparison.OrdinalIgnoreCase) && c.Routine.Equals(Helper, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (open.Length != 1 || !source.IsTerminalHostStatement(new(open[0].UnitName, open[0].Routine, open[0].Line, open[0].Column), $"{helperSignature.UnitName}.{Helper}")) throw Failure("Źródłowe OpenForm wymaga dalszej nieobsługiwanej kontynuacji.");
        return helperSignature.UnitName;
    }
    /// <summary>
    /// Runs inside the caller's transaction with a 30-second timeout and yields the stored a_id as
    /// invariant text.
    /// </summary>
    internal static async Task<string> ContactId(DbConnection connection, DbTransaction transaction, string participant, CancellationToken ct)
    { await using var command = BusinessDb.Command("SELECT a_id FROM dk_u_szkolenia WHERE id=@id", connection, transaction, 30); BusinessDb.AddWithValue(command.Parameters, "@id", participant); return Convert.ToString(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) ?? "0"; }
    /// <summary>
    /// Guards both callbacks: reads and opens are rejected unless the host is currently executing
    /// inside the helper.
    /// </summary>
    private void Site() { var site = context.ActiveHostCallSite; if (site is null || !site.UnitName.Equals(helperUnit, StringComparison.OrdinalIgnoreCase) || !site.Routine.Equals(Helper, StringComparison.OrdinalIgnoreCase)) throw Failure("Odczyt nie pochodzi ze źródłowego helpera kontaktu."); }
    internal string ValidateRead(string sql)
    {
        Site();
        // The SQL must match the read of a_id for the escaped participant id and end there; for
        // participant 15, "select a_id from dk_u_szkolenia where id = 15" passes but "id=150"
        // fails. A second read also fails.
        if (_read || !Regex.IsMatch(sql, "\\ASELECT\\s+a_id\\s+FROM\\s+dk_u_szkolenia\\s+WHERE\\s+id\\s*=\\s*" + Regex.Escape(participantId) + "\\s*\\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) throw Failure("Źródłowy odczyt wymaga dokładnie zaznaczonego uczestnika i pola a_id.");
        _read = true; return sql;
    }
    internal void Bind(NavigationPascalHost host)
    {
        // Whitelists source functions by lower-cased name; any other call is refused by the host.
        host.AllowsSourceFunction = name => name.ToLowerInvariant() is "getselectedid" or "strtointdef" or "bh" or "balloonhint" or "sme" or "openform";
        // Database access is limited to GetValue with two string arguments, the second being "0".
        host.AllowsDatabaseMember = (name, args) => name.Equals("GetValue", StringComparison.OrdinalIgnoreCase) && args.Count == 2 && args[0] is string && args[1] is string value && value == "0";
        host.OpenVirtualForm = args =>
        {
            Site();
            // The open needs a prior read and no earlier open, and four arguments naming dk_firmy,
            // an empty or idfirma key, the read contact id and an empty fourth argument. The id
            // must also parse as plain digits above zero, so "42" passes while "-1", " 42" and "0"
            // fail.
            if (!_read || Opened || args.Count != 4 || Arg(0) != "dk_firmy" || Arg(1) is not ("" or "idfirma") || Arg(2) != contactId || Arg(3) != "" || !long.TryParse(contactId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0) throw Failure("Źródłowe OpenForm nie wskazuje odczytanego kontaktu uczestnika.");
            // Throwing the navigation exception is what carries the target form and record out of
            // the Pascal run.
            Opened = true; throw new NavigationOpenRequired("dk_firmy") { LinkedRecordId = contactId };
            // Missing or null arguments read as an empty string.
            string Arg(int n) => n < args.Count ? Convert.ToString(args[n], CultureInfo.InvariantCulture) ?? "" : "";
        };
    }
    /// <summary>
    /// Finishing without an open is accepted only after the read and only when the contact id is
    /// not a positive integer, that is, when there was nothing to open.
    /// </summary>
    internal void RequireNoHandoff() { if (!_read || Opened || long.TryParse(contactId, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v > 0) throw Failure("Źródłowa funkcja nie zakończyła oczekiwanego otwarcia kontaktu."); }
    private static ApiException Failure(string text) => new(422, "training_contact_contract", text);
}
