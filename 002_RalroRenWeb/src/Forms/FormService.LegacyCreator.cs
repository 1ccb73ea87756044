/*
 * Supports the legacy Creator form. It detects the form by module, key and an "opcje" section
 * marked editor="true", and maps module 99_creator keys ending in ":default" to record tables. It
 * also serialises record bindings and page lists into host values. InsertLegacyCreatorPage asks
 * for a tab caption during the BeginClick action of a saved ClickToStart flow, writes the page
 * against the revision read beforehand, and projects the resulting pages back into the context.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Creator;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private static bool IsLegacyCreator(FormLifecyclePlan plan)
        => plan.Form.Module == "99_creator" && plan.Form.Key == "dk_creator:default"
            && plan.Layout.Sections.Any(section => section.Name == "opcje"
                && section.Attributes.GetValueOrDefault("editor") == "true");

    private static string? LegacyCreatorRecordTable(string module, string key)
    {
        // Example: key "orders:default" yields "orders", but only if ValidTable accepts it; any
        // other module or suffix yields null.
        if (module != "99_creator" || !key.EndsWith(":default", StringComparison.Ordinal)) return null;
        var table = key[..^":default".Length];
        return LegacyCreatorXml.ValidTable(table) ? table : null;
    }

    private static void BindLegacyCreatorRecord(PascalExecutionContext context, LegacyCreatorRecordSource? record)
    {
        if (record is null) return;
        context.HostValues[LegacyCreatorRecordPolicy] = System.Text.Json.JsonSerializer.Serialize(record.Binding);
    }

    private static void ProjectLegacyCreatorPages(PascalExecutionContext context, LegacyCreatorPages state)
        => context.HostValues[LegacyCreatorPagesEffect]
            = System.Text.Json.JsonSerializer.Serialize(state.Pages, System.Text.Json.JsonSerializerOptions.Web);

    private async ValueTask<object?> InsertLegacyCreatorPage(
        SourceModalFlow flow,
        PascalExecutionContext context,
        FormLifecyclePlan plan,
        FormLifecycleEvent action,
        IReadOnlyList<object?> arguments)
    {
        // Every condition must hold: a legacy Creator plan, a BeginClick hook, a ClickToStart
        // request, a call site, the single argument "opcje", a save with a result and a non-zero
        // record id.
        if (!IsLegacyCreator(plan)
            || !action.Hooks.Contains("BeginClick", StringComparer.OrdinalIgnoreCase)
            || flow.OriginalRequest?.Button != "ClickToStart"
            || context.ActiveHostCallSite is not { } site
            || arguments.Count != 1
            || PascalEvaluator.Text(arguments[0]) != "opcje"
            || flow.Save is not { Result: not null } save
            || context.RecordId == "0")
        {
            throw new ApiException(
                422,
                "creator_page_context",
                "InsertNewPage wymaga bieżącego, zapisanego projektu Kreatora i sekcji edytora.");
        }
        var sql = save.Sql();
        var projectId = context.RecordId;
        // Pages and revision are read before the question, and that revision is the one passed to
        // the write.
        var before = await _database.ReadLegacyCreatorFormPages(sql.Connection, sql.Transaction, sql.Info, projectId, sql.Cancellation);
        var question = new NativeSourceQuestion("Wprowadź nazwę zakładki", "Nowa zakładka", site)
        {
            InputType = "creator-page",
            DefaultValue = before.SuggestedCaption
        };
        var caption = PascalEvaluator.Text(await flow.WaitQuestion(question));
        // Cancelling writes nothing and reports whether the project already had pages.
        if (caption == question.CancelValue) return before.Pages.Count > 0;
        // The SQL handle is taken from the save again after the wait instead of reusing the one
        // from before the question.
        sql = save.Sql();
        var after = await _database.WriteLegacyCreatorPage(sql.Connection, sql.Transaction, sql.Info, projectId, before.Revision, caption, sql.Cancellation);
        ProjectLegacyCreatorPages(context, after);
        return after.Pages.Count > 0;
    }
}
