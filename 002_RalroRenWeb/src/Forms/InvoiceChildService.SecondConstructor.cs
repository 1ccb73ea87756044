/*
 * Runs a child form's Pascal host against a saved parent form, and provides helpers for picker
 * pages and confirmation answers. The child run first checks the form scope, the parent record and
 * the source configuration. It then resolves the layout, attaches a host to the parent context and
 * to the child context, and lets the caller's action reattach the child host in read or write
 * mode. After the action it validates the context state.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceChildService(
    LegacyFormSaveService save,
    LegacyFormDetailEditService edit,
    RelatedDataService related,
    LegacyFormActionService actions,
    DatabaseService databases,
    DesktopTreeCatalog desktop,
    SourceHintCatalog hints
)
{
    /// <summary>
    /// The action receives the local Host delegate, so it can switch the child host between
    /// read-only and writable attachment while it runs.
    /// </summary>
    private async Task<T> RunChildHostAsync<T>(
        DbConnection c,
        DbTransaction? tx,
        ConnectionInfo info,
        FormSessions.Lease lease,
        ChildState state,
        LicenseStatus? license,
        PascalExecutionContext context,
        InvoiceChildPickerRequest prompt,
        PascalExecutionContext parent,
        IReadOnlyList<InvoiceDraftRow> snapshot,
        bool readOnly,
        Func<Action<bool>, Task<T>> action,
        CancellationToken token
    )
    {
        await save.RequireFormScopeAsync(c, tx, info, lease.Scope.Module, lease.Scope.FormKey,
            lease.Scope.RecordId, lease.Scope, token);
        await RequireCurrentSavedParentAsync(c, tx, info, lease, token, read: true);
        await SourceAdditionalFields.VerifyAsync(state.Plan.Form, c, tx, info, token);
        var xml = desktop.ReadFormConfig(state.Plan.Form);
        // Single throws unless exactly one table matches. A table with no idname attribute counts
        // as the "default" variant.
        var source = xml.Descendants("tables").Elements("table").Single(table =>
            (string?)table.Attribute("name") == state.Plan.Form.Table &&
            ((string?)table.Attribute("idname") ?? "default") == state.Plan.Form.Variant);
        // The current config's source table must still deep-equal the one captured in the plan,
        // otherwise the run stops with ChildHintChanged.
        if (!XNode.DeepEquals(source, state.Plan.SourceTable))
            throw ChildHintChanged();
        var layout = LegacyFormLayoutCatalog.Parse(xml,
            state.Plan.Form.Module, state.Plan.Form.Table, state.Plan.Form.Variant);
        if (license != null)
        {
            var baseContext = await save.GetNavigationPermissionContextAsync(
                c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout),
                state.Plan.Form.Table);
            // When a license is present, the layout is resolved against the navigation
            // permissions, with the child's current field values added.
            layout = LegacyFormLayoutService.ResolveContext(
                layout,
                license,
                baseContext with { FieldValues = context.Values }
            );
        }

        SourceAutoHints.RequireField(state.Plan.Form, layout, context, prompt.Field);
        // Only values that differ from the stored state need a control check, and a key missing
        // from the state compares as "". For example, stored Qty "2" against current "3" checks
        // the Qty control.
        foreach (var pair in context.Values.Where(pair =>
            pair.Value != state.Context.Values.GetValueOrDefault(pair.Key, "")))
            SourceAutoHints.RequireControl(state.Plan.Form, layout, context, pair.Key);
        // Program access is checked only when the prompt names a table; an empty name skips the
        // check.
        if (prompt.Table.Length > 0)
            SourceFormProgramAccess.Require(databases, desktop, license, state.Plan.Form.Module,
                prompt.Table);
        InvoiceFormPascalHost.Attach(parent, c, tx, info, lease.Plan.Form, lease.Plan.Source,
            true, token, null, license, databases);
        var rows = await MaterializeSnapshotAsync(c, tx, info, state.Plan.Form, snapshot, lease.Scope,
            token, row => InvoiceSavedDeletion.Run(desktop, hints, save, lease.Plan, parent,
                lease.Scope, c, tx, info, row, token));
        context.RecordId = NativeProductRecordId(state, rows).ToString(CultureInfo.InvariantCulture);
        // The host is attached as writable when read is false, so Host(true) gives a read-only
        // attachment.
        void Host(bool read) => InvoiceFormPascalHost.Attach(context, c, tx, info,
            state.Plan.Form, state.Source, !read, token, parent, license, databases);
        Host(readOnly);

        var result = await action(Host);
        // These checks run only after the action returns without throwing.
        RequireCompletedSourceOperation(context, parent);
        FormSessions.ValidateState(context);
        return result;
    }

    private static SourcePickerPager.Page PickerPage(
        SourceFieldPicker.Definition picker,
        FormFieldPickerTab tab
    )
    {
        var file = (string?)picker.Tabs[tab.Index].Attribute("name");
        if (file == null)
        {
            // A tab with no name attribute falls back to its index, so index 2 gives "tab2".
            file = "tab" + tab.Index;
        }

        return new SourcePickerPager.Page(file, tab.Caption, () => tab.Supported);
    }

    private static int AnswerConfirmation(
        PascalExecutionContext context,
        NativeConfirmationSessions.Reply? confirmation,
        IReadOnlyList<object> args
    )
    {
        var question = NativeSourceQuestion.Read(
            args,
            context.ActiveHostCallSite);
        // If no reply is stored, the question is thrown as NativeFormConfirmation instead of being
        // answered.
        return (confirmation ??
                throw new NativeFormConfirmation(question)).Answer(question);
    }
}
