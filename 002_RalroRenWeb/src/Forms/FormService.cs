/*
 * Manages the additional (custom) fields of a form and saves and commits a parent form record from
 * inside a child record's onafteradd flow. It also holds the state that the FormService partial
 * shares: catalogue lookups, per-session dictionaries keyed by ordinal string, gates and template
 * or export patterns. Additional-fields calls open a session lease from a scope built from the
 * database status, then run their query or write under that lease. A parent save runs
 * SaveInvoiceParentFromChildAsync or SaveAfterAddParentAsync inside the child's connection and
 * transaction. Its AfterAddParentSave result must then be passed to CommitInvoiceParentFromChild
 * or CommitAfterAddParent, which update the lease and release the session's dialogs when a close
 * was requested.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Security.Cryptography;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Devices;
using RalroRen.Web.Licensing;
using RalroRen.Web.Mail;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    // The assistant searches the global search catalogue's own panels: contacts, the contract
    // register and the product index.
    private static readonly GlobalSearchTable AssistantCompany = GlobalSearchTable.All.Single(table => table.Table == "dk_firmy");
    /// <summary>
    /// Single throws during static initialization unless exactly one catalogue entry has this table
    /// name, so a missing or duplicated entry makes the whole type unusable on first access.
    /// </summary>
    private static readonly GlobalSearchTable AssistantContract = GlobalSearchTable.All.Single(table => table.Table == "dk_rejestr_umow");
    private static readonly string[] AssistantContactFields = ["imie", "nazwisko", "email", "telefon", "tel_kom", "umowa", "polecajacy"];
    private static readonly GlobalSearchTable AssistantProducts = GlobalSearchTable.All.Single(table => table.Table == "dk_magazyn");
    private readonly ConcurrentDictionary<string, HintSelection> _hintSelections = new(StringComparer.Ordinal);
    private const string CampaignClients = "dk_klient_kampanii";
    private const string CampaignHistory = "dk_historia";
    private const string CampaignContact = "dk_firmy";
    private const string CampaignScenarioTable = "dk_scenariusze";
    private const string CampaignInvoiceTable = "dk_faktury";
    private const string CampaignInvoiceLines = "dk_faktury_pr";
    private const string CampaignCorrections = "view_dk_faktury_pr_korekty";
    private const string CampaignFinal = "view_dk_faktury_pr_koncowe";
    private const string CallCenterSteps = "dk_scenariusze_pr";
    private const int CallCenterStepLimit = 500;
    private const string CampaignHistoryContactPolicy = "policy:campaign-history-contact";
    private const string CandidatePickerTable = "dk_kandydaci";
    private const string CartGroupQuestion = "sale-cart-group";
    private const string CartPositionTable = "dk_sprzedaz_pr";
    private const string CartComponents = "dk_sprzedaz_pr_pr";
    private static readonly string[] CartGroupTotals = ["ilosc", "dokumLaczna", "dokumKwotaNetto", "dokumKwotaDoZaplaty", "rejestrKJUpokrowce", "sprzedazRozliczenie", "wartoscDokumKJU"];
    private static readonly HashSet<string> CartGroupMetadata = new(StringComparer.Ordinal)
    {
        "warunkkupna",
        "docelowe_kraje"
    };
    private const string ChildImportSequence = "native:child-import-sequence";
    private readonly ConcurrentDictionary<string, byte> _warmChildInitializers = new(StringComparer.Ordinal);
    private readonly PascalRuntime _childPascal = new();
    private const string ChildInlineHook = "fEndEditInline";
    /// <summary>
    /// Seven procedure names are built from the inline end-edit hook with suffixes 1 to 7 and
    /// compared case-insensitively, so differently cased hook names still match; a suffix such as 8
    /// does not.
    /// </summary>
    private static readonly HashSet<string> ChildPrintFunctions = new([
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "1"),
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "2"),
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "3"),
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "4"),
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "5"),
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "6"),
        GeneratedFormCatalog.ButtonProcedure(ChildInlineHook, "7")
    ], StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ChildReadPending> _childReadPending = new(StringComparer.Ordinal);
    private readonly object _childReadInputGate = new();
    private readonly ConcurrentDictionary<string, ChildRecordDialog> _childRecordDialogs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ChildSourcePending> _childSourcePending = new(StringComparer.Ordinal);
    private readonly object _childSourceInputGate = new();
    private readonly ConcurrentDictionary<string, ChildTrainingPending> _childTrainingPending = new(StringComparer.Ordinal);
    internal const string RestoreFinalCorrectionButton = "desktopRestoreFinalCorrection";
    internal const string RestoreFinalCorrectionHandler = "RestoreFinalCorrection";
    private FormCatalog _catalog = catalog;
    private DatabaseSession _database = db;
    private IConfiguration _configuration = configuration;
    private PascalRuntime _pascal = runtime;
    private LicenseService _licenses = licenses;
    private NavigationCatalog _navigation = navigation;
    private ErrorJournal _errors = errors;
    private ProgramSelection _programs = programs;
    private NbpCurrencyHistory _currencyHistory = currencyHistory;
    private SourceCepikClient _cepik = cepik;
    private SourceRegistryClient _registry = registry;
    private FiscalService _fiscal = fiscal;
    private ReferenceCurrencyImport _currencyImport = currencyImport;
    private SourceZplPrinter _zplPrinter = new();
    private LocalMailboxClient _mailbox = mailbox;
    private AdministrationTools _administration = administration;
    private FormCatalog _forms => _catalog;
    /// <summary>
    /// These aliases are expression-bodied, so each read returns the current value of the
    /// non-readonly backing field rather than a snapshot taken at construction.
    /// </summary>
    private DatabaseSession _access => _database;
    private DatabaseSession database => _database;
    private ProgramSelection? programSelection => _programs;
    private PascalRuntime pascalRuntime => _pascal;
    private readonly InvoiceDraftRows _invoiceDrafts = invoiceDrafts;
    private readonly NativeConfirmationSessions _confirmations = new();
    private readonly SourceOpenSessions _sourceOpens = new();
    private readonly SourceModalFlows _modalFlows = new();
    private readonly SourceOpeningDialogs _openingDialogs = new();
    private readonly SourceVirtualDialogs _virtualDialogs = new();
    private readonly SourceBrowserStore _sourceBrowsers = browsers;
    private readonly SourceOdtInputs _sourceOdtInputs = new();
    private readonly SourceFileInputs _sourceFileInputs = new();
    private readonly FormPreparation _preparation = new(catalog, runtime, errors);
    private const string AssistantCreationKey = "assistant:creation";
    private readonly FormDataTemplateStore _dataTemplates = new(configuration);
    /// <summary>
    /// Hashes the template's identifying columns and a SHA-256 of its body with SHA2(…,256).
    /// CHAR(0) separators keep adjacent values apart, so nazwa "ab" with identyfikator "c" differs
    /// from "a" with "bc". COALESCE makes NULL text count as an empty string and NULL status as 0,
    /// so NULL and '' give the same revision.
    /// </summary>
    private const string TemplateRevision = "SHA2(CONCAT_WS(CHAR(0),id,COALESCE(nazwa,''),COALESCE(identyfikator,''),COALESCE(kategoria,''),COALESCE(status,0),COALESCE(tabela,''),COALESCE(SHA2(tresc,256),'')),256)";
    /// <summary>
    /// The leading (?i) covers the whole pattern. Password, secret, token, certificate and haslo
    /// must stand as whole words, while "encrypted" and "hash" match anywhere, so "PasswordHash"
    /// matches through "Hash".
    /// </summary>
    private static readonly Regex SecretTemplateField = new(
        @"(?i)\b(password|secret|token|certificate|haslo)\b|encrypted|hash",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches a whole [-- … --] marker with optional inner whitespace, for example "[-- InlineSQL
    /// where_filtr_2 --]" or "[-- end --]". The final alternative may be empty, so "[----]" also
    /// matches.
    /// </summary>
    private static readonly Regex TemplateMarker = new(
        @"\[--\s*(end|else|TemplateCaching\s+(False|True)|IfNotDefined\s+[A-Za-z0-9_]+|InlineSQL\s+((where_adv|where_filtr)_\d+|ap\d+)|IfNotDefined\s+[A-Za-z0-9_]+|[A-Za-z0-9_]*)\s*--\]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows no whitespace and needs at least one name character: "[--id--]" captures "id", while
    /// "[-- id --]" is not a query variable.
    /// </summary>
    private static readonly Regex TemplateQueryVariable = new(@"\[--([A-Za-z0-9_]+)--\]", RegexOptions.Compiled);
    /// <summary>
    /// A static field, so the key is generated once per process from a cryptographic source.
    /// Digests made with it change after a restart and differ between processes.
    /// </summary>
    private static readonly byte[] PickerDigestKey = RandomNumberGenerator.GetBytes(32);
    private const string SelectCorrectionBasisHook = "fwskaz_fakture_korygowana";
    private const string UnlinkCorrectionBasisHook = "UsunPowiazaniez_fakture_korygowana";
    private readonly object _globalSearchGate = new();
    private readonly Dictionary<string, SearchWindow> _globalSearch = new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan SearchLifetime = TimeSpan.FromMinutes(5);
    private const string ImplicitAfterAdd = "fonafteradd";
    private static readonly string[] SettledAdvanceFields = ["zaliczka", "do_zaplaty0", "f_rozliczenie_totals"];
    private const string StagedInvoiceDiscount = "invoice:discountStaged";
    private static readonly string[] DiscountWarehouseHeaderFields = ["nazwa", "bank", "numer_firmy", "miasto1", "kod", "ulica1", "nr_domu1", "poczta", "magazyn", "rejestr", "rozchiod", "listaFormSprzedazy", "procedura", "sumowanieCen", "wersjaFK", "walutaFormaZakladkaValue", "przelicznik_formularza_transfer_valute", "plikXML"];
    private static readonly string[] DiscountWarehousePositionFields = ["idt", "nazwa", "magazyn", "magazynValue", "magazynIloscDost", "ilosc", "cena", "rabat", "kurs1", "stawka_vatValue", "plikXML"];
    internal const string TestKsefGatewayHandler = "TestKsefGatewayConnection";
    internal const string LegacyCreatorPagesEffect = "creator:Pages";
    internal const string LegacyCreatorStructureEffect = "creator:StructureReview";
    private const string LegacyCreatorRecordPolicy = "policy:legacy-creator-record";
    private readonly ConcurrentDictionary<string, MenuSelection> _menuSelections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PasswordDialog> _passwordDialogs = new(StringComparer.Ordinal);
    private readonly object _passwordGate = new();
    private const string PhotoStorageMarker = "policy:photo-storage:";
    private const string PhysicalKeyPolicy = "native:physical-primary-key";
    private int _warming;
    private readonly ConcurrentDictionary<string, ProductSelection> _productSelections = new(StringComparer.Ordinal);
    private static readonly string[] PurchaseAdvanceSettlementFields =
    [
        "kwota_rozlizenie_zaliczki0",
        "zaliczka_do_rozliczenia",
        "nadplata_totals",
        "zaliczka_kwota",
        "fzaliczkaInputValue"
    ];
    private const string PurchaseStockOption = "wystaw_dok_mag";
    internal const string ReceiptInvoiceHandler = "IssueInvoiceFromReceipt";
    private const string ReceiptTable = "dk_faktury";
    private const string ReceiptLines = "dk_faktury_pr";
    private static readonly HashSet<string> ReceiptInvoiceHeader = ["id", "numerFirmy", "nazwaKontrahenta", "idKontrahenta", "miasto1", "kod", "ulica1", "nrDomu1", "nrLokalu1", "poczta1", "bank", "oddzial", "nrRachunku", "termin_platnosci", "txtRodzajRejestru", "walutaNazwa", "lewaKolumna", "typ", "stan"];
    private static readonly HashSet<string> ReceiptLineRelations = ["towar_idt", "stawka_vat"];
    private static readonly string[] LinkedInvoiceIdentity = ["numerFirmy", "nazwaKontrahenta", "miasto1", "bank", "nrRachunku"];
    /// <summary>
    /// 8,000,000 bytes is decimal megabytes, about 7.6 MiB.
    /// </summary>
    private const int MaximumRecordXmlBytes = 8000000;
    private const int MaximumRecordXmlRows = 10000;
    /// <summary>
    /// A secret word must be a whole segment bounded by the start, the end or one of . _ % -.
    /// "user_password" and "haslo.txt" match, while "passwords" does not.
    /// </summary>
    private static readonly Regex PrivateExportName = new(@"(?i)(^|[._%-])(password|haslo|secret|sekret|token)($|[._%-])", RegexOptions.Compiled);
    private const string ResourcePlannerPolicy = "policy:source-resource-planner";
    /// <summary>
    /// Initial and maximum count of one lets a single caller hold it at a time, and unlike lock it
    /// can be awaited across asynchronous steps.
    /// </summary>
    private readonly SemaphoreSlim _resourceDraftGate = new(1, 1);
    private readonly Dictionary<string, ResourceDraft> _resourceDrafts = new(StringComparer.Ordinal);
    private readonly SourceScannerStore<FormScanner> _formScanners = new();
    private static readonly IReadOnlyList<string> StockLabelReadPrefix = ["rel", "id", "nazwa", "kod_kreskowy", "kod_producenta", "cena", "kurs", "stawka_vat", "setka", "bundling_towar", "dk_obrazy1"];
    private const string SelectionIdentity = "__g5_selection_identity";
    private const string SelectionOwnerIdentity = "__g5_selection_owner_identity";
    private readonly SemaphoreSlim _shopFileWrite = new(1, 1);
    private const string CalendarPolicy = "policy:source-calendar";
    private readonly ConcurrentDictionary<string, SourceDraftChild> _sourceDraftChildren = new(StringComparer.Ordinal);
    private const string GanttPolicy = "policy:source-gantt";
    private const string StorageTypePrefix = "storage:type:";
    /// <summary>
    /// Needs the procedure name followed by an opening parenthesis, with optional whitespace, in
    /// any casing. "przypiszzalacznikidowiadomosci (" matches, but the bare name without a call
    /// does not.
    /// </summary>
    private static readonly Regex CorrespondenceAttachmentWrite = new(
        @"PrzypiszZalacznikiDoWiadomosci\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly ConcurrentDictionary<string, CartCheckoutRequest> _workspaceCartInvoices = new(StringComparer.Ordinal);
    /// <summary>
    /// The license is required first, then the lease is taken for the scope of this module, key and
    /// record. The using declaration keeps the lease until the awaited query has finished.
    /// </summary>
    public async Task<AdditionalFieldsState> AdditionalFieldsAsync(string module, string key, string id, string sessionId, CancellationToken ct)
    {
        var license = await RequireLicense(ct);
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(sessionId, scope, ct);
        return await _database.QueryAsync(AdditionalFieldsStateReader(lease, license), ct);
    }

    /// <summary>
    /// The lease is taken with the request's session id, and RequireIdle rejects the write while
    /// that session has a modal flow in progress. The lease is released after the write completes.
    /// </summary>
    public async Task<AdditionalFieldsApplied> SaveAdditionalFieldsAsync(string module, string key, string id, AdditionalFieldsRequest request, CancellationToken ct)
    {
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        _modalFlows.RequireIdle(request.SessionId);
        return await WriteAdditionalFieldsAsync(lease, request, ct);
    }

    /// <summary>
    /// Editions below BIZNES (3) get at most 49 additional fields per form; higher
    /// editions and a null license get 100. The free count reported to the client is this limit
    /// minus the fields already listed, so it can go negative if fields were created under a higher
    /// edition.
    /// </summary>
    private static int AdditionalFieldsLimit(LicenseStatus license) =>
        license is { EffectiveEdition: < 3 } ? 49 : 100;

    /// <summary>
    /// Runs a fixed chain of checks, each throwing ApiException: program access to the form (403),
    /// form scope, source view context, permission on dk_addons, administrator status (403) and a
    /// single addons action (403). It returns the license-resolved layout that later steps use.
    /// </summary>
    private async Task<LegacyFormLayout> RequireAdditionalFieldsAsync(
        FormSessions.Lease lease, LicenseStatus license,
        DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken ct)
    {
        var form = lease.Plan.Form;
        if (!ProgramAllows(form.Module, form.Table, license))
        {
            throw new ApiException(403, "program_form", "Program nie udostępnia tego formularza.");
        }
        await _database.RequireFormScopeAsync(
            c, tx, info, form.Module, form.Key, lease.Scope.RecordId, lease.Scope, ct);
        await RequireSourceViewContextAsync(
            lease.Context, form, c, tx, info, ct, false);
        await _database.RequireTableAllowedAsync(
            "dk_addons", ct, true);
        var layouts = new LegacyFormLayoutCatalog(_catalog);
        var current = layouts.Get(form.Module, form.Key);
        var permissions = await _database.GetNavigationPermissionContextAsync(
            c, tx, info, ct, LegacyFormLayoutService.RequiredConditions(current), form.Table);
        // A user status of zero is the only value accepted here; any other status gets the
        // administrator-only 403.
        if (permissions.UserStatus != 0)
        {
            throw new ApiException(403, "additional_fields_administrator",
                "Tylko Administrator może zarządzać polami dodatkowymi.");
        }
        // With no license service the catalogue layout is used as it stands. Otherwise it is
        // resolved against the license, with the lease's current field values supplied so layout
        // conditions are evaluated against the open record.
        var layout = _licenses == null
            ? current
            : new LegacyFormLayoutService(layouts, _database, _licenses).Resolve(current, license, permissions with { FieldValues = lease.Context.Values });
        // Both the session's planned layout and the resolved layout must contain exactly one
        // addons action, so a layout that gains or loses the action after resolution is also
        // refused.
        if (!HasSingleAddonsAction(lease.Plan.Layout) || !HasSingleAddonsAction(layout))
        {
            throw new ApiException(403, "additional_fields_unavailable", "Ten formularz nie udostępnia zarządzania polami dodatkowymi.");
        }
        return layout;
    }

    /// <summary>
    /// Moves one field's stored values out of dk_addons_pr into its own column on the form table,
    /// then removes the moved rows. Both tables must be transactional, so the update and the delete
    /// commit or roll back together under tx.
    /// </summary>
    private static async Task MigrateAdditionalFieldAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, string table,
        AdditionalFieldDefinition field, string primaryKey, CancellationToken ct)
    {
        await using var exists = DatabaseSession.Command(c, tx,
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_addons_pr'");
        exists.Parameters.AddWithValue("@db", info.Database);
        // A count of zero means the values table does not exist in this schema, so there is
        // nothing to migrate and no engine check is made.
        if (Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) == 0) return;
        await RequireAdditionalTransactionAsync(c, tx, info, table, ct);
        await RequireAdditionalTransactionAsync(c, tx, info,
            "dk_addons_pr", ct);
        // The derived table keeps the highest id per idr for this field. If record 7 has rows 10
        // "a" and 15 "b", the column receives "b". Table and column names go through Identifier
        // because they cannot be bound as parameters.
        await using var migrate = DatabaseSession.Command(c, tx,
            $$"""
            UPDATE {{DatabaseSession.Identifier(table)}} r
            JOIN dk_addons_pr p ON p.idr=r.{{DatabaseSession.Identifier(primaryKey)}} AND p.ida=@field
            JOIN (SELECT idr,MAX(id) id FROM dk_addons_pr WHERE ida=@field GROUP BY idr) last_value ON last_value.id=p.id
            SET r.{{DatabaseSession.Identifier(field.Column)}}=p.wartosc
            """);
        migrate.Parameters.AddWithValue("@field", field.Id);
        await migrate.ExecuteNonQueryAsync(ct);
        // Runs after the update on the same command, with @field still bound. Only rows whose idr
        // matches an existing record are deleted, so values of records no longer in the table stay
        // in dk_addons_pr.
        migrate.CommandText = $"DELETE p FROM dk_addons_pr p JOIN {DatabaseSession.Identifier(table)} r ON r.{DatabaseSession.Identifier(primaryKey)}=p.idr WHERE p.ida=@field";
        await migrate.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads the storage engine of the named table from information_schema. It throws 422 when
    /// IsTransactionalTable rejects that engine, because a rollback could not undo changes to such
    /// a table.
    /// </summary>
    private static async Task RequireAdditionalTransactionAsync(
        DbConnection c, DbTransaction? tx, ConnectionInfo info, string table, CancellationToken ct)
    {
        await using var cmd = DatabaseSession.Command(c, tx,
            "SELECT ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA=@db AND TABLE_NAME=@table");
        cmd.Parameters.AddWithValue("@db", info.Database);
        cmd.Parameters.AddWithValue("@table", table);
        if (!BusinessDb.IsTransactionalTable(Convert.ToString(await cmd.ExecuteScalarAsync(ct))))
        {
            throw new ApiException(422, "additional_fields_transaction_required",
                $"Zarządzanie polami wymaga tabeli InnoDB: {table}. Odbuduj strukturę narzędziami administracyjnymi.");
        }
    }

    /// <summary>
    /// Record id "0" means the parent is new, so the origin action checked is "add"; any other id
    /// is checked as "edit". The save button must also be usable before the shared save runs
    /// without a draft, forwarding the caller and the invoice.
    /// </summary>
    internal Task<AfterAddParentSave> SaveInvoiceParentFromChildAsync(
        FormSessions.Lease lease, PascalExecutionContext context, DbConnection connection,
        DbTransaction transaction, ConnectionInfo info, LicenseStatus license,
        CancellationToken ct, NativeConfirmationSessions.Reply confirmation,
        PascalExecutionContext caller, MaterializedInvoiceSave invoice)
    {
        RequireOriginAction(
            lease.Plan.Form,
            context,
            context.RecordId == "0" ? "add" : "edit",
            license);
        RequireSaveButton(lease.Plan, context, false);
        return SaveAfterAddParentAsync(
            lease, context, connection, transaction, info, license, ct,
            null, null, confirmation, caller, invoice);
    }

    /// <summary>
    /// Saves the parent record inside the child's connection and transaction. It rejects read-only
    /// licenses and forms, disabled forms, ancestor chains and unsupported plans, then reads the
    /// stored row, optionally recaptures a draft and binds host state. After that it saves only the
    /// editable values and checks that the native database and the session state completed.
    /// </summary>
    private async Task<AfterAddParentSave> SaveAfterAddParentAsync(
        FormSessions.Lease lease, PascalExecutionContext context, DbConnection c,
        DbTransaction? tx, ConnectionInfo info, LicenseStatus license, CancellationToken ct,
        SourceFormDraft? draft = null, IReadOnlyList<long>? materializedIds = null,
        NativeConfirmationSessions.Reply? confirmation = null, PascalExecutionContext? caller = null,
        MaterializedInvoiceSave? invoice = null, bool closeAfterSave = false)
    {
        RequireProgramAccess(lease.Plan.Form, license);
        if (license.ReadOnly || IsReadOnlyForm(context))
        {
            throw ReadOnlyFormFailure();
        }
        // Only the explicit values "false" or "0" reject the save; a missing host value counts as
        // enabled.
        var value = context.HostValues.GetValueOrDefault("field:$form:Enabled");
        if (value is "false" or "0")
        {
            throw new ApiException(403, "child_afteradd_save_disabled",
                "Źródłowy formularz rodzica jest wyłączony; nie wykonano zapisu onafteradd.");
        }
        // Only a parent with no further parent of its own is handled, because the save would need
        // context from the whole chain of forms.
        if (lease.Parent != null)
        {
            throw new ApiException(422, "child_afteradd_save_ancestor",
                "Zapis rodzica z kolejnym powiązanym przodkiem wymaga kontekstu całego łańcucha formularzy.");
        }
        if (!lease.Plan.Supported)
        {
            throw new ApiException(422, "child_afteradd_save_source",
                string.Join(" ", lease.Plan.Diagnostics.Take(5)));
        }
        var form = lease.Plan.Form;
        var id = context.RecordId;
        await _database.RequireFormScopeAsync(c, tx, info, form.Module, form.Key,
            id, lease.Scope, ct);
        await RequireTransactionalTable(c, tx, info.Database, form.Table, ct);
        await SourceAdditionalFields.VerifyAsync(form, c, tx, info, ct);
        var columns = await Columns(c, tx, info.Database, form.Table, ct);
        var physical = FormPhysicalKey(form, columns, null);
        // A new parent has no stored row. For an existing parent, a missing row means it was
        // removed after the form opened, which gives 409.
        var stored = id == "0" ? null :
            await ReadRecord(c, tx, info.Database, form.Table, id, true, ct, physical.Name) ??
            throw new ApiException(409, "child_parent_changed", "Nie znaleziono rodzica zapisywanego przez onafteradd.");
        // A draft is validated, captured again inside this transaction and bound to the context.
        // The materialized ids passed in are then replaced by the native ids of every draft table,
        // with a null list counted as empty.
        if (draft != null)
        {
            await RequireFormDraftAsync(draft, lease.Plan, context,
                c, tx, info, license, ct);
            draft = await CaptureFormDraftAsync(draft, c, tx, info, ct,
                materializedIds);
            draft.Bind(context);
            materializedIds = draft.Tables.SelectMany(
                table => table.NativeIds ?? []).ToArray();
        }
        // When the caller is the invoice Pascal host, the parent reuses the caller's HTTP,
        // registry and CEPiK effect collections, so both sides record into one set. Otherwise it
        // uses the confirmation's collections, or new empty ones.
        var borrowsRegistry = caller?.Host
            is InvoiceFormPascalHost;
        var parentDatabase = borrowsRegistry ? NativeDatabase(caller!) : null;
        AttachNativeHost(
            lease.Plan, context, c, tx, info, id, ct, license);
        var parent = NativeDatabase(context);
        parent.HttpEffects = parentDatabase?.HttpEffects ??
            confirmation?.HttpEffects ?? new SourceHttpEffects();
        parent.RegistryReads = parentDatabase?.RegistryReads ??
            confirmation?.RegistryReads ?? new SourceRegistryReads();
        parent.CepikReads = parentDatabase?.CepikReads ??
            confirmation?.CepikReads ?? new SourceCepikReads();
        // The caller's HTTP position is copied in here and copied back after the save, so the
        // caller resumes from wherever the parent's scripts left it.
        if (caller != null)
        {
            context.SourceHttpPosition = caller.SourceHttpPosition;
        }
        BindStorageTypes(form, columns, context);
        BindPhysicalKey(context, physical);
        BindSaveQuestions(context, confirmation);
        BindSaveValidationOpen(lease.Plan, context, lease.Scope,
            c, tx, info, license, ct);
        // Only non-read-only form fields that the context actually holds are sent; a read-only
        // field is left out even when it has a value. Keys ignore case.
        var values = form.Fields.Where(field => !field.ReadOnly && context.Values.ContainsKey(field.Name))
            .ToDictionary(field => field.Name, field => context.Values[field.Name], StringComparer.OrdinalIgnoreCase);
        // The stored row's version goes with the request, null for a new parent, together with the
        // lease id.
        var request = new SaveFormRequest(values, stored == null ? null : Version(stored), lease.Id)
        {
            CloseAfterSave = closeAfterSave
        };
        var result = await SaveInTransactionAsync(
            new PreparedForm(lease.Plan, SelectorDefinitions(lease.Plan)), context,
            request, lease.Scope, lease, c, tx, info, license, stored, columns, ct,
            materializedIds: materializedIds,
            confirmation: confirmation, invoice: invoice);
        // An unfinished save is turned into a 422 whose message tells the user the child position
        // was withdrawn as well.
        if (!result.Saved)
        {
            throw new ApiException(422, "child_afteradd_save_rejected",
                "Źródłowy zapis rodzica nie został ukończony. Wycofano również dodanie pozycji.");
        }
        // When the save worked on a different context, its messages and source state are copied
        // back, so the caller's context carries the outcome.
        if (!ReferenceEquals(result.Context, context))
        {
            context.Messages.AddRange(result.Context.Messages);
            CopySourceState(result.Context, context);
        }
        if (caller != null)
        {
            caller.SourceHttpPosition = context.SourceHttpPosition;
        }
        RequireCompletedNativeDatabase(context);
        FormSessions.ValidateState(context);
        return new AfterAddParentSave(id, result);
    }

    /// <summary>
    /// Must follow a successful SaveInvoiceParentFromChildAsync. A newly created parent clears the
    /// session's invoice drafts and any pending workspace cart invoice. If the form stays open and
    /// correction rows came back, saved drafts are initialized under the new record id before the
    /// shared commit.
    /// </summary>
    internal RelatedParentVersion CommitInvoiceParentFromChild(
        FormSessions.Lease lease, PascalExecutionContext context,
        AfterAddParentSave saved)
    {
        if (saved.WasNew)
        {
            _invoiceDrafts.Clear(lease.Id, lease.Scope);
            _workspaceCartInvoices.TryRemove(lease.Id, out _);
        }
        if (!saved.Saved.CloseRequested &&
            saved.Saved.CorrectionRows != null)
        {
            _invoiceDrafts.InitializeSaved(
                lease.Id, lease.Scope with { RecordId = saved.RecordId },
                saved.Saved.CorrectionRows, true,
                !InvoiceChildService.SupportsSavedCorrection(context));
        }
        return CommitAfterAddParent(lease, context, saved);
    }

    private RelatedParentVersion CommitAfterAddParent(
        FormSessions.Lease lease, PascalExecutionContext context,
        AfterAddParentSave saved)
    {
        // The save must belong to the lease's current record. For example, a save that started
        // from record "0" commits only while the lease still points at "0", and otherwise gives
        // 409.
        if (saved.PreviousRecordId != lease.Scope.RecordId)
        {
            throw new ApiException(409, "child_afteradd_save_scope",
                "Wynik zapisu rodzica nie odpowiada bieżącej sesji.");
        }
        var form = lease.Plan.Form;
        var version = Version(saved.Saved.Stored);
        var stored = SourcePrivateFields.Project(form,
            SourceSetupForms.PublicValues(form, DtoValues(context, saved.Saved.Stored)));
        var hostEffects = FormHostEffects.Project(context, true);
        var buttons = lease.Plan.Buttons(context);
        // The closed-form values are prepared before the lease commit, only when the save asked to
        // close.
        SourceModalFormValues? modalForm = saved.Saved.CloseRequested
            ? _modalFlows.PrepareClosedForm(lease.Id, lease.Scope, form, context)
            : null;
        // The lease records the saved record id and version and returns the save revision reported
        // to the client.
        var saveRevision = lease.CommitAfterAddSave(context, saved.RecordId, version);
        var result = new RelatedParentVersion(lease.Id, form.Module, form.Key,
            saved.RecordId, version)
        {
            PreviousRecordId = saved.PreviousRecordId,
            SaveRevision = saveRevision,
            Saved = true,
            Values = stored,
            HostEffects = hostEffects,
            ScriptButtons = buttons,
            CloseRequested = saved.Saved.CloseRequested,
            PrintDocument = saved.Saved.Printing?.Publish(_printJobs)
        };
        // On close, the virtual dialogs, the modal flow, the session and the ODT and file input
        // stores that belong to this lease are released, all keyed by the lease id.
        if (saved.Saved.CloseRequested)
        {
            _virtualDialogs.ClosedRecord(lease.Id, lease.Scope, false, saved.RecordId);
            _modalFlows.ClosedForm(lease.Id, lease.Scope, saved.RecordId, modalForm);
            _sessions.Close(lease.Id, lease.Scope);
            _sourceOdtInputs.Release(lease.Id);
            _sourceFileInputs.Release(lease.Id);
        }
        return result;
    }

}
