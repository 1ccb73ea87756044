/*
 * Private helper classes of FormService keep their inputs in public fields, which their methods
 * read. DefaultPrintRequest checks that the saved record matches the context and that the user may
 * print. It may resolve a license-dependent layout, then reads the default print snapshot.
 * WritableFieldFilter, OptionValueFilter and the template predicates give single-argument tests
 * that can be passed as delegates. HintChoice finds the chosen hint row again, applies it through
 * the invoice host, reprices, and then repeats the field, parent and session checks.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial class DefaultPrintRequest
    {
        public FormService service;
        public string id;
        public PascalExecutionContext context;
        public FormLifecyclePlan plan;
        public LicenseStatus? license;
        public DbConnection c;
        public DbTransaction? tx;
        public ConnectionInfo info;
        public CancellationToken token;

        /// <summary>
        /// Returns the snapshot from ReadDefaultPrintSnapshotAsync, passing the expected version
        /// through unchanged.
        /// </summary>
        internal async Task<SourceDefaultPrintSnapshot> ReadAsync(string expectedVersion)
        {
            // Id "0" is the unsaved record, and a context for another record would print the wrong
            // data, so both fail with 422 before any access check or read.
            if (id == "0" || context.RecordId != id)
                throw new ApiException(422, "print_default_scope", "Wydruk ogólny wymaga tego samego zapisanego rekordu.", null);

            await service._access.RequireApplicationPrintAsync(c, tx, info, token);

            LegacyFormLayout layout = plan.Layout;
            // Without a license or a license service, the plan's layout is printed as is.
            if (license is not null && service._licenses != null)
            {
                var layouts = new LegacyFormLayoutService(new LegacyFormLayoutCatalog(service._forms), service._access, service._licenses);
                var permissions = await service._access.GetNavigationPermissionContextAsync(c, tx, info, token, LegacyFormLayoutService.RequiredConditions(layout), plan.Form.Table, null);
                // The permission context is copied with the current in-memory field values, so
                // layout conditions are judged against the record being printed.
                var resolved = permissions with { FieldValues = context.Values };
                layout = layouts.Resolve(layout, license, resolved);
            }

            SourceDefaultPrintSnapshot snapshot = await service.ReadDefaultPrintSnapshotAsync(
                plan.Form, layout, plan.Form.Module, plan.Form.Key, id, c, tx, info, license, context.HostValues,
                context.Values.ToDictionary(p => p.Key, p => p.Value), expectedVersion, token);
            // The warning is recorded only after the snapshot read returns, and it is skipped when
            // _errors is null.
            service._errors?.RecordGeneralPrintWarning(plan.Form.Module, plan.Form.Key, plan.Form.Table);
            return snapshot;
        }
    }

    private sealed class WritableFieldFilter
    {
        public XmlForm form;

        /// <summary>
        /// True when no non-read-only field has this name, compared case-insensitively, so unknown
        /// names also count as not writable; with only a read-only field "nazwa", "Nazwa" gives
        /// true.
        /// </summary>
        internal bool IsNotWritable(string k)
            => !form.Fields.Any(f => !f.ReadOnly && f.Name.Equals(k, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class OptionValueFilter
    {
        public string value;

        /// <summary>
        /// Uses string ==, so the comparison is ordinal and case-sensitive.
        /// </summary>
        internal bool Matches(FormOption o)
            => o.Value == value;
    }

    private sealed class HintChoice
    {
        public SourceHintSelectRequest request;
        public FormService service;
        public FormSessions.Lease lease;
        public PascalExecutionContext context;
        public HintSelection selection;
        public LicenseStatus license;
        public FormSessions.Lease? parentLease;
        public string id;
        public SourceAutoHints.Row choice;
        public NativeConfirmationSessions.Reply? confirmation;
        public List<HookRun> runs;
        public string module;
        public InvoiceBuyerService.RepricedRows repriced;

        internal bool IsRequestedChoice(SourceAutoHints.Row row)
            => row.Public.Id == request.ChoiceId;

        /// <summary>
        /// The order matters: the context and parent are checked before the search, the row is
        /// applied before repricing, and validation runs last over the changed values.
        /// </summary>
        internal async Task<bool> ApplyAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            await service.RequireHintContext(lease, context, selection.Prompt, c, tx, info, license, token);
            PascalExecutionContext parent = await service.PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, id, c, tx, info, license, token, false, true);
            RequireRelatedChildValues(lease.Parent, context);
            service.AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license, parent, null, true, null);

            SourceAutoHints.Row[] rows = SourceAutoHints.Search(lease.Plan, context, selection.Prompt, selection.Query)
                .Where(IsSameChoice)
                .ToArray();
            // The row is found again by Identity, not by the public id. No match or more than one
            // means the offered list no longer matches, so the choice is refused.
            if (rows.Length != 1) throw HintChanged();

            // The cast throws if the attached host is not an invoice host.
            var host = (InvoiceFormPascalHost)service.AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license, parent, null, false, null);
            host.BindSourceInputs(AnswerInput);
            // Host questions and confirmations are answered from the stored reply. When there is
            // none, NativeFormConfirmation is thrown with the question.
            host.ConfirmSourceAction = Answer;
            SourceAutoHints.Select(lease.Plan, context, selection.Prompt, rows[0], runs);
            InvoiceBuyerService.RequireSelectionBuyer(lease.Plan.Form, lease.Context, context, host.Database);

            // The repriced rows are kept in the field for the caller after ApplyAsync returns.
            repriced = await InvoiceBuyerService.RepriceSelectionAsync(lease, context, selection.Prompt.Field, runs, service._invoiceDrafts, SalesForm, c, tx, info, token, null, null);

            lease.Plan.ValidateFields(context);
            ValidateNativeInput(lease.Plan.Form, context.Values.ToDictionary(p => p.Key, p => p.Value));
            // The related-child check runs again because selection hooks and repricing may have
            // changed values since the first check.
            RequireRelatedChildValues(lease.Parent, context);
            RequireUnchangedRelatedParent(parent, parentLease?.Context);
            RequireCompletedNativeDatabase(context);
            FormSessions.ValidateState(context);
            // A reply that was supplied but never used means the flow asked different questions,
            // so it is treated as a changed hint.
            if (confirmation != null && !confirmation.Used) throw HintChanged();
            return true;
        }

        internal bool IsSameChoice(SourceAutoHints.Row row)
            => row.Identity == choice.Identity;

        internal string AnswerInput(NativeSourceQuestion q)
        {
            string? answer = confirmation?.AnswerInput(q);
            if (answer == null) throw new NativeFormConfirmation(q);
            return answer;
        }

        internal int Answer(IReadOnlyList<object> arguments)
        {
            NativeSourceQuestion question = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
            return (confirmation ?? throw new NativeFormConfirmation(question)).Answer(question);
        }

        /// <summary>
        /// Program access to the sales form is required each time this factory is called, before
        /// the form is loaded.
        /// </summary>
        internal XmlForm SalesForm()
        {
            SourceFormProgramAccess.Require(service._configuration, service._programs, license, module, new[] { "dk_faktury_pr" });
            return service._forms.Get(module, "dk_faktury_pr:sprzedaz");
        }
    }

    private sealed partial class DataTemplateScope
    {
        public FormService service;
        public string module;
        public string key;
        public string id;
        public FormSessions.Lease lease;
        public string operation;
        public LicenseStatus license;
        public FormDataTemplateRequest request;

        /// <summary>
        /// This test and the two below give the same result: equality of the template id with
        /// request.TemplateId.
        /// </summary>
        internal bool IsRequestedTemplate(FormDataTemplate t)
            => t.Id == request.TemplateId;

        internal bool IsSelectedTemplate(FormDataTemplate t)
            => t.Id == request.TemplateId;

        internal bool IsChosenTemplate(FormDataTemplate t)
            => t.Id == request.TemplateId;
    }
}
