/*
 * Guards a training-participants list hook that must open one virtual form and then issue one
 * UPDATE to the selected rows. IsAction picks out the two hooks and RequireSource checks their
 * declared signature. Bind installs host callbacks that keep database access off until the form's
 * accepted result has been loaded. ValidateWrite then checks the SQL that follows. Without a
 * result, the form call throws NavigationOpenRequired so the form can be opened first. Every
 * failure is a 422 ApiException.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

// At most one dk_ocena/dk_trener virtual form is opened, then one
// write to the selected rows is accepted.
sealed class NavigationTrainingDialog(PascalExecutionContext context, IReadOnlyList<string> ids, string hook)
{
    /// <summary>
    /// Any hook other than przypisz_trenera, including wystaw_ocene, targets dk_ocena. Columns then
    /// lists exactly the fields that form's write may set.
    /// </summary>
    internal string Target => hook.Equals("przypisz_trenera", StringComparison.OrdinalIgnoreCase) ? "dk_trener" : "dk_ocena";
    internal string[] Columns => Target == "dk_trener" ? ["trener", "nrdyplomu"] : ["wynik_testu"];
    internal bool OpenConsumed { get; private set; }
    internal static bool IsAction(NavigationItem list, string hook) => list.Module == "01_szkolenia" &&
        list.Table == "dk_u_szkolenia" && (hook.Equals("przypisz_trenera", StringComparison.OrdinalIgnoreCase) ||
            hook.Equals("wystaw_ocene", StringComparison.OrdinalIgnoreCase));

    internal static void RequireSource(PascalPreparedScript source, string hook)
    {
        var p = source.ForHooks([hook]);
        // The hook must be declared in unit uczestnicy_list and take exactly one by-value string
        // parameter.
        if (!p.HookSignatures.TryGetValue(hook, out var signature) || !signature.UnitName.Equals("uczestnicy_list", StringComparison.OrdinalIgnoreCase) ||
            signature.ArgumentCount != 1 || signature.Parameters.Any(p => p.ByReference || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase)))
            throw Failure("Źródłowa funkcja okna listy ma inny kontrakt.");
    }

    internal void Bind(NavigationPascalHost host, FormService.ListVirtualResult? returned)
    {
        // Database access stays off until an accepted form result has filled the buffers.
        host.SourceDatabaseAllowed = false;
        host.AllowsSourceFunction = name => name.ToLowerInvariant() is "explode" or "getba" or "setba" or "openform" or "refreshactivetable" or "bh" or "balloonhint";
        host.OpenVirtualForm = args =>
        {
            // A call is accepted only once, and only when it passes exactly the target form name
            // followed by three empty strings.
            if (OpenConsumed || args.Count != 4 || Text(args, 0) != Target || Text(args, 1) != "" || Text(args, 2) != "" || Text(args, 3) != "")
                throw Failure("Nieoczekiwane źródłowe okno uczestników.");
            // With no returned result yet, this exception stops the script so that the virtual
            // form can be shown.
            if (returned is null) throw new NavigationOpenRequired(Target) { Virtual = true };
            if (!returned.Accepted) throw Failure("Anulowane okno nie może wznowić zapisu.");
            OpenConsumed = true;
            foreach (var value in returned.Values) host.Buffers.SetNamed(value.Key, value.Value);
            host.SourceDatabaseAllowed = true;
            return 0m;
        };
    }

    private bool _wrote;
    internal void ValidateWrite(string sql)
    {
        // The write must come after the form has been consumed, must be the first write, and must
        // be issued from this same hook in uczestnicy_list.
        if (!OpenConsumed || _wrote || context.ActiveHostCallSite is not { } site || !site.UnitName.Equals("uczestnicy_list", StringComparison.OrdinalIgnoreCase) ||
            !site.Routine.Equals(hook, StringComparison.OrdinalIgnoreCase))
            throw Failure("Zapis uczestników nie pochodzi z zakończonego okna źródłowego.");
        // The whole statement must be one UPDATE of dk_u_szkolenia whose WHERE holds only id=N
        // terms joined by OR. The 0.1 second timeout limits how long matching can take.
        var m = Regex.Match(sql, @"\A\s*UPDATE\s+dk_u_szkolenia\s+SET\s+(?<set>.+?)\s+WHERE\s+(?<where>id\s*=\s*[0-9]+(?:\s+OR\s+id\s*=\s*[0-9]+)*)\s*\z", RegexOptions.Singleline | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(.1));
        if (!m.Success) throw Failure("Zapis uczestników wymaga dokładnie zaznaczonych identyfikatorów.");
        var assignments = Regex.Matches(m.Groups["set"].Value, @"(?:\A|,)\s*(?<field>trener|nrdyplomu|wynik_testu)\s*=\s*'(?:[^'\\]|''|\\.)*'\s*(?=,|\z)", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(.1));
        var fields = assignments.Select(m => m.Groups["field"].Value.ToLowerInvariant()).ToArray();
        var written = Regex.Matches(m.Groups["where"].Value, @"id\s*=\s*(?<id>[0-9]+)", RegexOptions.IgnoreCase).Select(m => m.Groups["id"].Value).ToArray();
        // The assignment matches, joined together, must rebuild the SET text exactly, so SET can
        // hold only quoted literals for allowed fields. For example, with ids 5 and 7 and hook
        // wystaw_ocene, SET wynik_testu='4' WHERE id=5 OR id=7 passes. WHERE id=5 alone fails, and
        // so does id=5 OR id=5, because the ids are compared as strings by count and distinctness.
        if (string.Concat(assignments.Select(m => m.Value)) != m.Groups["set"].Value || fields.Length != Columns.Length ||
            fields.Distinct().Count() != fields.Length || fields.Any(f => !Columns.Contains(f)) || written.Length != ids.Count ||
            written.Distinct().Count() != written.Length || written.Any(id => !ids.Contains(id)))
            throw Failure("Pola lub rekordy zapisu nie odpowiadają źródłowemu oknu listy.");
        _wrote = true;
    }
    private static ApiException Failure(string message) => new(422, "training_dialog_contract", message);
    /// <summary>
    /// A missing or null argument reads as an empty string.
    /// </summary>
    private static string Text(IReadOnlyList<object> args, int n) => n < args.Count ? Convert.ToString(args[n], CultureInfo.InvariantCulture) ?? "" : "";
}
