using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    // Local state that the static helpers of FormService.SettingsEditorAndHelpers.cs and FormService.UsersListAndDraftScopes.cs take by
    // reference: each holds only the values its helper reads or fills.
    private struct ColumnReaderScope { public HashSet<string> columns; public DbDataReader reader; }
    private struct SqlTextScope { public DbDataReader reader; }
    private struct SqlTextScope2 { public DbDataReader reader; }
    private struct SqlTextScope3 { public DbDataReader reader; }
    private struct SqlTextScope4 { public DbDataReader reader; }
    private struct UserTextScope { public DbDataReader reader; }
    private struct QualifiedNameScope { public string db; }
    private struct PaymentSourcesScope { public HashSet<string> sources; }
    private struct PaymentSchemaScope { public string schema; }
    private struct ContactValueScope { public IReadOnlyDictionary<string, string> contact; }
    private struct ContextActionsScope { public List<NavigationContextAction> result; }
    private struct ContextActionStateScope { public bool enabled; public bool visible; }
    private struct ArgumentTextScope { public IReadOnlyList<object?> arguments; }
    private struct ArgumentTextScope2 { public IReadOnlyList<object?> arguments; }
    private struct ArgumentTextScope3 { public IReadOnlyList<object?> arguments; }
    private struct TemplateValuesScope { public Dictionary<string, string?> values; }
    private struct GsSelectionScope { public Dictionary<string, List<string?>> data; }
    private struct ValueLookupScope { public Func<string, string?> value; }
    private struct RecordDateScope { public FormRecord record; }
    private struct ExpectedLinesScope { public IReadOnlyDictionary<long, StockCorrectionLine> expected; }

    /// <summary>
    /// The native database object of a form's script host; a context without a native form host
    /// has none, and asking for it is refused.
    /// </summary>
    internal static PascalDatabaseHost NativeDatabase(Pascal.PascalExecutionContext context) => context.Host switch
    {
        InvoiceFormPascalHost invoice => invoice.Database,
        SetupFormPascalHost setup => setup.Database,
        NavigationPascalHost navigation => navigation.Database,
        _ => throw new ApiException(422, "form_native_database", "Formularz nie ma natywnej bazy danych skryptu.")
    };

    /// <summary>
    /// Fails when a script left native database work unfinished (a mail blacklist move still
    /// pending), so the caller rolls back instead of saving or returning a result.
    /// </summary>
    internal static void RequireCompletedNativeDatabase(Pascal.PascalExecutionContext context)
    {
        if (context.Host is InvoiceFormPascalHost or SetupFormPascalHost or NavigationPascalHost)
            NativeDatabase(context).RequireCompletedMailBlacklist();
    }

    /// <summary>
    /// A script call's argument as text: a missing argument reads as empty.
    /// </summary>
    private static string Raw(IReadOnlyList<object?> arguments, int index) =>
        arguments.Count > index ? Convert.ToString(arguments[index], System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";

    /// <summary>
    /// The form key ("table:variant") a licence edition opens: the selected program's
    /// change_idname rule may swap the variant. Without a licence or a program the key stays.
    /// </summary>
    private string EffectiveFormKey(string key, Licensing.LicenseStatus? license)
    {
        var separator = key.IndexOf(':');
        if (license is null || separator < 0 || _programs?.Restrictions is not { } restrictions)
            return key;
        var table = key[..separator];
        return table + ":" + restrictions.ResolveVariant(table, key[(separator + 1)..], license);
    }

    /// <summary>
    /// The lifecycle plan of a form, from the shared preparation cache.
    /// </summary>
    private PreparedForm Prepare(XmlForm form, IReadOnlyDictionary<string, string>? defaults = null,
        FormLifecyclePlan? verifiedSnapshot = null, string? parentRelationId = null, bool defaultsFromSource = false)
        => _preparation.Prepare(form, defaults, verifiedSnapshot, default, parentRelationId, defaultsFromSource);
}
