/*
 * Recognizes a few fixed list context actions that assign an owner (opiekun) or a branch (oddział)
 * to the marked rows, and prepares a Pascal plan for the hook that carries out the assignment. For
 * branch actions the plan comes from the source list script. For owner actions it comes from the
 * contact module's list script, and the source hashes of both scripts are merged. The Pascal run
 * then asks for a choice through Choose, which loads the active lookup rows, shows them as
 * options, and locks the chosen row again before returning its id. The second part turns
 * buttoncaption elements into list buttons and keeps those whose if* conditions pass for the
 * current license and permissions.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

/// <summary>Přiřazení opiekuna nebo oddílu označeným záznamům listy přes zdrojový Pascal hook.</summary>
/// <param name="Plan">Připravený Pascal skript se zdrojovým hookem.</param>
/// <param name="Owner">Volba zdrojového hooku, lookup tabulky, povolených polí i selection tvaru.</param>
/// <param name="Sources">Hashe zdrojových skriptů použitých plánem.</param>
internal sealed record SourceListAssignment(PascalPreparedScript Plan, bool Owner,
    IReadOnlyDictionary<string, string> Sources)
{
    /// <summary>
    /// Column sets exposed through Fields, matched case-insensitively. The owner set also contains
    /// the branch columns.
    /// </summary>
    private static readonly IReadOnlySet<string> BranchFields = new HashSet<string>(
        ["id_oddzial", "modyf_time"], StringComparer.OrdinalIgnoreCase);
    private static readonly IReadOnlySet<string> OwnerFields = new HashSet<string>(
        ["id_opiekun", "id_oddzial", "modyf_time"], StringComparer.OrdinalIgnoreCase);
    internal const string BranchModule = "03_rejestr_zgloszen";
    internal const string BranchTable = "dk_rejestr_zgloszen";
    private const string BranchHelper = "fnc_UstawOddzial";
    private const string OwnerHook = "mnUstawOpiekuna";

    /// <summary>
    /// Invoice and Subject only change the prompt text in Choose. Subject takes precedence over
    /// Invoice.
    /// </summary>
    internal bool Invoice { get; init; }
    internal string? Subject { get; init; }

    /// <summary>
    /// The hook, the lookup table and the allowed fields all switch on Owner alone.
    /// </summary>
    internal string Hook => Owner ? OwnerHook : BranchHelper;
    internal string LookupTable => Owner ? "dk_users" : "dk_oddzialy";
    internal IReadOnlySet<string> Fields => Owner ? OwnerFields : BranchFields;

    /// <summary>
    /// The list pattern matches only when the list has exactly one non-null script, and that script
    /// must be the registration list file of the same module.
    /// </summary>
    private static bool BranchEntry(NavigationItem list, NavigationContextAction action) => list.Module == BranchModule
        && list.Table == BranchTable && list.Menu == "menu1" && action.Key == "menu1/mn2"
        && action.Handler.Equals("mnUstawOddzial", StringComparison.OrdinalIgnoreCase)
        && list.ListScripts is [{ } branch] && branch.Module == BranchModule
        && branch.File == "dk_rejestr_zgloszen_list.pas";

    /// <summary>
    /// Either contact module matches, but its single list script must belong to that same module.
    /// </summary>
    private static bool OwnerEntry(NavigationItem list, NavigationContextAction action) => list.Module is "02_dane_kontaktowe_piw" or "02_dane_kontaktowe_urzad"
        && list.Table == "dk_firmy" && list.Menu == "menu1" && action.Key == "menu1/mnWezwanie"
        && action.Handler.Equals(OwnerHook, StringComparison.OrdinalIgnoreCase)
        && list.ListScripts is [{ } owner] && owner.File == "dane_list.pas" && owner.Module == list.Module;

    private static bool InvoiceOwner(NavigationItem list, NavigationContextAction action)
    {
        // The menu key depends on the list name: item1 to item3 use m1/x4, and item7 uses
        // menu1/mn4.
        var invoice = list.Module == "04_faktury" && list.Table == "dk_faktury" && list.Menu == "menu1"
            && ((list.Name is "item1" or "item2" or "item3" && action.Key == "m1/x4") || (list.Name == "item7" && action.Key == "menu1/mn4"));
        return invoice && action.Handler.Equals(OwnerHook, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool Matches(NavigationItem list, NavigationContextAction action) =>
        BranchEntry(list, action) || OwnerEntry(list, action) || InvoiceOwner(list, action);

    internal static SourceListAssignment? Resolve(NavigationItem list, NavigationContextAction action,
        PascalPreparedScript source, ModuleStartupRuntime startup)
    {
        var owner = OwnerEntry(list, action);
        // Returns null unless the hook search in the source script reports exactly
        // "missing-in-uses". Any other status gives no assignment.
        if ((!owner && !BranchEntry(list, action)) || source.DescribeHookSearch(action.Handler).Status != "missing-in-uses") return null;
        var hook = owner ? OwnerHook : BranchHelper;
        // The owner plan is always prepared from module 02_dane_kontaktowe, whichever contact
        // module the list belongs to. The branch plan is narrowed from the source script itself.
        var plan = owner ? startup.PrepareList("02_dane_kontaktowe", "dane_list.pas", [hook]) : source.ForHooks([hook]);
        var signature = plan.HookSignatures.GetValueOrDefault(hook);
        // The expected unit and argument count (1 for owner, 3 for branch) match the argument
        // arrays that ExecuteAsync passes. A missing or different signature yields null.
        if (signature is null || signature.UnitName != (owner ? "dk_firmy_list" : "functions3")
            || signature.ArgumentCount != (owner ? 1 : 3)) return null;
        if (!owner) return new SourceListAssignment(plan, false, plan.SourceHashes);
        // Merges the hashes of both scripts. If the same key appears with the same hash it is
        // kept. If, for example, a key maps to h1 in the source and h2 in the plan, the method
        // throws 409.
        var sources = new Dictionary<string, string>(source.SourceHashes, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in plan.SourceHashes)
        {
            if (sources.TryGetValue(key, out var old) && old != value)
                throw new ApiException(409, "list_source_changed", "Skrypt zmienił się podczas przygotowania akcji listy.");
            sources[key] = value;
        }
        return new SourceListAssignment(plan, true, sources);
    }

    /// <summary>
    /// Both variants pass the native selection as CSV first. The branch hook also receives the
    /// target table and the column name id_oddzial.
    /// </summary>
    internal ValueTask<string> ExecuteAsync(PascalExecutionContext context, NavigationPascalHost host) => Owner
        ? SourceListInvocation.ExecuteAsync(Plan, Hook, context, [host.NativeSelectionCsv()])
        : SourceListInvocation.ExecuteAsync(Plan, Hook, context, [host.NativeSelectionCsv(),BranchTable,"id_oddzial"]);

    internal string Choose(DbConnection connection,DbTransaction? transaction,ConnectionInfo info,
        IReadOnlyList<object?> arguments,Func<NavigationInput,string?> answer,CancellationToken ct)
    {
        string Text(int index)=>Convert.ToString(arguments[index],CultureInfo.InvariantCulture)??"";
        // Expects exactly six picker arguments: "@" plus the lookup table, a fixed list name, a
        // title at index 2, two empty strings, and "Temp". Null arguments count as "".
        if(arguments.Count!=6 || Text(0)!="@"+LookupTable || Text(1)!=(Owner?"list_dk_users2":"list_dk_oddzialy")
           || Text(3)!="" || Text(4)!="" || Text(5)!="Temp")
            throw new ApiException(422,"list_assignment_picker","Akcja przypisania wymaga źródłowej listy wyboru.");
        ct.ThrowIfCancellationRequested();
        // The database and table names go through DatabaseSession.Identifier. The label column and
        // the active filter below are fixed literals chosen by Owner.
        var table=DatabaseSession.Identifier(info.Database)+"."+DatabaseSession.Identifier(LookupTable);
        var label=Owner?"login":"nazwa";
        var active=Owner?"visdel<=0 AND status>=0 AND status<10":"visdel<=0";
        var options=new List<NavigationInputOption>();
        // LIMIT 201 reads one row past the 200 allowed, so an overflow can be detected instead of
        // a list being cut off silently.
        using(var command=DatabaseSession.Command(connection,transaction,
            "SELECT id,"+label+" FROM "+table+" WHERE id>0 AND "+active+" ORDER BY "+label+",id LIMIT 201"))
        using(var reader=command.ExecuteReader()) while(reader.Read())
        {
            var value=Convert.ToString(reader.GetValue(0),CultureInfo.InvariantCulture)!;
            // A NULL label falls back to the id text, so every option shows something.
            options.Add(new(value,reader.IsDBNull(1)?value:SqlTextValue.Read(reader,1)));
        }
        if(options.Count>200) throw new ApiException(422,"list_assignment_limit","Lista wyboru zawiera ponad 200 aktywnych pozycji.");
        if(options.Count==0) throw new ApiException(422,"list_assignment_empty","Brak aktywnych pozycji do przypisania.");
        var selected=answer(new(Text(2),Subject is not null? "Wybierz opiekuna dla zaznaczonych "+Subject+"."
            :Invoice?"Wybierz opiekuna dla zaznaczonych faktur.":Owner?"Wybierz opiekuna dla zaznaczonych kontaktów.":"Wybierz oddział dla zaznaczonych zgłoszeń.",
            "",options));
        // A null answer means nothing was chosen. It returns "" without checking the database
        // again.
        if(selected is null) return "";
        ct.ThrowIfCancellationRequested();
        // Checks the chosen id again against the same active filter and locks it with FOR UPDATE
        // inside the caller's transaction. The row may have been deleted or deactivated since the
        // options were read.
        using(var command=DatabaseSession.Command(connection,transaction,
            "SELECT id FROM "+table+" WHERE id=@selected AND "+active+" FOR UPDATE")) {
            BusinessDb.AddWithValue(command.Parameters,"@selected",selected);
            if(command.ExecuteScalar() is null) throw new ApiException(409,"list_assignment_changed","Wybrana pozycja przestała być dostępna. Otwórz wybór ponownie.");
        }
        return selected;
    }
}

/// <summary>Tlačidlo listy načtené ze zdrojového elementu buttoncaption.</summary>
/// <param name="Action">Atribut name doplnkového tlačidla (malými písmeny, del jako delete).</param>
/// <param name="Caption">Zdrojová caption doplnkového tlačidla (prázdná pokud nezdané).</param>
/// <param name="Visible">Statický stav viditelnosti explicitně, jinak unknown.</param>
/// <param name="Conditions">Podmínky z atributů if* tlačidla.</param>
public sealed record SourceListButton(string Action,string Caption,bool? Visible,IReadOnlyList<NavigationCondition> Conditions);
/// <summary>Prezentace tlačidla listy pro aktuální licenci a práva.</summary>
/// <param name="Caption">Zdrojová caption tlačidla.</param>
/// <param name="Visible">Zdrojová viditelnost, jinak předchozí hodnota nebo true.</param>
public sealed record NavigationButtonPresentation(string Caption,bool Visible);

public static class SourceListButtons
{
    /// <summary>
    /// Lowercases the name and maps "del" to "delete". An empty name stays empty and is filtered
    /// out by Read.
    /// </summary>
    static string Action(string name) { var l=name.ToLowerInvariant(); return l=="del"?"delete":l; }
    /// <summary>
    /// A missing name or caption becomes "". A non-empty visible attribute gives true only for
    /// "true" (any case) and false for anything else; an absent or empty one gives null. Conditions
    /// are attributes without a namespace whose names start with lowercase "if". Only add, edit,
    /// delete, print and other1 are kept.
    /// </summary>
    public static IReadOnlyList<SourceListButton> Read(System.Xml.Linq.XElement list) => list.Elements("buttoncaption")
        .Select(node => new SourceListButton(Action((string?)node.Attribute("name")??""),(string?)node.Attribute("caption")??"",
            node.Attribute("visible") is { Value: { Length:>0 } } a ? a.Value.Equals("true",StringComparison.OrdinalIgnoreCase):null,
            node.Attributes().Where(attribute=>attribute.Name.NamespaceName.Length==0 && attribute.Name.LocalName.StartsWith("if",StringComparison.Ordinal))
                .Select(attribute=>new NavigationCondition(attribute.Name.LocalName,attribute.Value)).ToArray())).Where(b=>b.Action is "add"or"edit"or"delete"or"print"or "other1").ToArray();
    public static IReadOnlyDictionary<string,NavigationButtonPresentation> Context(IReadOnlyList<SourceListButton> source,LicenseStatus license,NavigationPermissionContext permissions)
    {
        var result=new Dictionary<string,NavigationButtonPresentation>(StringComparer.Ordinal);
        // Buttons rejected by their conditions are skipped. A later accepted button with the same
        // action replaces the caption. A null Visible inherits the earlier entry's value, or true
        // if there is none. Example: edit with visible=false, then edit with no visible attribute,
        // gives the second caption with Visible false.
        foreach(var b in source) if(NavigationConditions.Rejection(b.Conditions,license,permissions) is null)
        { var old=result.GetValueOrDefault(b.Action); result[b.Action]=new(b.Caption,b.Visible??old?.Visible??true); }
        return result;
    }
}
