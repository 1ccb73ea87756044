using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    sealed partial class SourceSaveStep
    {
        public PurchaseAdvanceCorrectionDraft? purchaseAdvanceDraft;
        public XmlForm form;
        public FormLifecyclePlan plan;
        public Dictionary<string, System.Collections.Generic.IReadOnlyList<LegacyFieldChoice>> choices;
        public LegacyFieldOptionsDefinition? cashDietCountry;
        public HashSet<string> loaders;
        public SourceDocumentDraft? documentPositions;
        public LegacyRestrictions restrictions;
        public List<HookRun> runs;
        public PhysicalKey physicalKey;
        public SettledAdvance? settledAdvance;
        public string id;
        public Dictionary<string, string>? original;
        public Dictionary<string, object> writes;
        public bool requestedParentSave;
        public System.Runtime.ExceptionServices.ExceptionDispatchInfo? parentSaveFailure;
        public AfterAddParentSave earlyParentSave;
        public PascalExecutionContext? after;
        public string? savedId;
        public LegacyFormShowTable? earlyParentSource;
        public IReadOnlyList<SourceRecordPlugin>? recordAfterSave;
        public SourceFormDraft? formPositions;
        public Dictionary<string, string>? storedAfter;
        public SourceSaveScope saveScope;

        internal string? FieldValue(string field)
        {
            // These two fields are read from the purchase advance draft, which must already be set
            // when they are asked for.
            if (field == "id_korektyref" || field == "id_faktury_zal")
                return purchaseAdvanceDraft!.BasisId;
            return saveScope.context.Values.GetValueOrDefault(field);
        }

        internal async Task LoadChoices(
            LegacyFieldOptionsDefinition option,
            bool loaderField = false,
            IReadOnlyList<TableInfo>? sharedCatalog = null)
        {
            // The host can turn off option checking for a field with the value "true" under the
            // "policy:inactive-options:" key.
            if (plan.NativeHost &&
                saveScope.context.HostValues.GetValueOrDefault("policy:inactive-options:" + option.Field) == "true")
                return;
            if (plan.NativeHost && option.Editor == "select")
            {
                IReadOnlyList<LegacyFieldChoice>? closed = NativeSelectEditLists.ClosedChoices(form, saveScope.context, option.Field);
                // A closed select list from the native edit lists replaces the database lookup.
                if (closed is not null)
                {
                    choices[option.Field] = closed;
                    return;
                }
            }
            if (!option.Supported && BlockedNativeOption(plan, option))
                return;
            // For loader fields, only the current value (default "0", trimmed) is materialized,
            // not the full list.
            string[]? selected = loaderField
                ? [saveScope.context.Values.GetValueOrDefault(option.Field, "0").Trim()]
                : null;
            LegacyFieldOptionSnapshot snapshot = await saveScope.service.rao.MaterializeLegacyFieldOptionsAsync(
                saveScope.c, saveScope.tx, saveScope.info, option, CallCenterStepLimit, saveScope.token,
                option.AllowsCustomValue, saveScope.context, selected, null, sharedCatalog);
            // A fixed list that exceeds the step limit cannot be checked fully, so the save is
            // refused instead of checking against a partial list.
            if (!option.AllowsCustomValue && snapshot.HasMore)
                throw new ApiException(422, "field_options_limit",
                    "Źródłowy słownik przekracza limit walidacji; nie zapisano formularza.");
            // Lists that allow custom values are not stored, so no choice check restricts them.
            if (!option.AllowsCustomValue)
                choices[option.Field] = snapshot.Options;
        }
    }
}
