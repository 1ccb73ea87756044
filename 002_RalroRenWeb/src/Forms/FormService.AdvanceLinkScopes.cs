/*
 * Advance-invoice group checks, an invoice form-event pipeline and payment scanning helpers for
 * FormService, each held in a small state class whose public fields the caller fills before
 * calling its methods. AdvanceGroupState decides which grouped documents need their advance link
 * changed and, under row locks, checks that the stored group still matches and that no final
 * invoice, proforma or correction depends on it. InvoiceEventState runs one form event on an
 * invoice draft inside the caller's transaction: it reconciles a saved invoice first, then runs
 * hooks, repricing and validation. CompensationScan and PaymentTotals fold database rows into an
 * IncrementalHash and running totals.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms
{
    public sealed partial class FormService
    {
        private sealed partial class AdvanceGroupState
        {
            /// <summary>
            /// True only when the invoice points to some other advance group: a missing or empty
            /// value, "0" and the group's own first key all count as not foreign.
            /// </summary>
            internal bool HasForeignAdvance(Dictionary<string, string> invoice)
            {
                var value = invoice.GetValueOrDefault("id_faktury_zal");
                // Comparison is ordinal string equality, so a value such as "007" would not match
                // a first key of "7".
                return value is not null && value.Length > 0 && value != "0" && value != first.Key;
            }

            /// <summary>
            /// When linking, a document needs an update if its stored advance id differs from the
            /// target. When unlinking, it needs one only while it still points at this group's
            /// first key. documents[id] throws if the id is not in the group.
            /// </summary>
            internal bool NeedsUpdate(string id) => linking.link
                ? documents[id].GetValueOrDefault("id_faktury_zal") != target
                : documents[id].GetValueOrDefault("id_faktury_zal") == first.Key;

            internal async Task VerifyStoredGroupAsync()
            {
                // Reads the order's advance origin with exclusive set, so the later comparison
                // runs against the row as it is locked in this transaction.
                var origin = await linking.service.ReadAdvanceOrderAsync(order, linking.connection, linking.transaction, linking.info, linking.scope, linking.license, linking.ct, exclusive: true, link: linking.link);
                // The stored origin must equal one rebuilt from this group's order, first key,
                // buyer and currency, and its final document must equal the group's single final.
                // SingleOrDefault throws if the group holds more than one final.
                if (origin.Origin != new InvoiceAdvanceOrigin(order, first.Key, buyer, currency) ||
                    origin.FinalDocumentId != finals.SingleOrDefault()) throw linking.Failure("Zapisana grupa rozliczenia jest niespójna. Zmiany wycofano.");
                // The balance is checked only when a final document is stored; a group without one
                // passes after the origin check.
                if (origin.FinalDocumentId is { } finalDocument)
                {
                    var expected = await ExpectedFinalBalanceAsync(origin.Origin, linking.connection, linking.transaction, linking.info, linking.ct, finalDocument);
                    await RequireFinalBalanceAsync(expected, false, finalDocument, linking.connection, linking.transaction, linking.info, linking.ct);
                }
            }

            internal async Task RequireNoDependentsAsync()
            {
                // Each id must parse as an invariant long, or long.Parse throws. Ids above 1 are
                // also added as their negation, so both signs are matched in id_korektyref. For
                // example, ids "15" and "1" give the basis 15, -15, 1.
                var basis = linking.ids.Select(id => long.Parse(id, CultureInfo.InvariantCulture))
                    .SelectMany(id => id > 1 ? new[] { id, -id } : new[] { id }).ToArray();
                // One named parameter per basis value (@basis0, @basis1, …) keeps the values out
                // of the SQL text.
                var parameters = basis.Select((_, index) => "@basis" + index).ToArray();
                // AND binds tighter than OR, so each branch reads as written: same order and
                // (final, or id_dl=6 with a nonzero correction ref); or linked to the first key
                // and (final or proforma); or correcting any basis id. LIMIT 1 FOR UPDATE stops at
                // the first match and locks it. A NULL row_status counts as 0, which means active.
                await using var lock0 = DatabaseSession.Command(linking.connection, linking.transaction,
                    $"""
                    SELECT CASE WHEN koncowa=1 THEN 1 WHEN COALESCE(proforma,0)<>0 THEN 2 ELSE 3 END
                    FROM {table} WHERE COALESCE(row_status,0)>=0
                        AND (id_zamowienia=@order AND (koncowa=1 OR id_dl=6 AND COALESCE(id_korektyref,0)<>0)
                            OR id_faktury_zal=@first AND (koncowa=1 OR COALESCE(proforma,0)<>0)
                            OR id_korektyref IN ({string.Join(',', parameters)}))
                    LIMIT 1 FOR UPDATE
                    """);
                BusinessDb.AddWithValue(lock0.Parameters, "@order", order);
                BusinessDb.AddWithValue(lock0.Parameters, "@first", first.Key);
                for (var index = 0; index < parameters.Length; index++) BusinessDb.AddWithValue(lock0.Parameters, parameters[index], basis[index]);
                // A null scalar means no matching row, so the unlink may proceed.
                switch (await lock0.ExecuteScalarAsync(linking.ct))
                {
                    case null:
                        return;
                    case var dependency:
                        // The CASE code picks the noun for the message: 1 for a final invoice, 2
                        // for a proforma, and any other value for a correction.
                        var kind = Convert.ToInt32(dependency, CultureInfo.InvariantCulture) switch { 1 => "fakturą końcową", 2 => "proformą", _ => "korektą" };
                        throw new ApiException(422, "invoice_advance_unlink_dependency", $"Nie można rozłączyć zaliczek powiązanych z aktywną {kind}.") { IsValidation = true };
                }
            }
        }

        private sealed class DocumentFieldComparison
        {
            public string id = null!;
            public FormService.AdvanceGroupState group = null!;

            /// <summary>
            /// Reports a field whose stored value differs from the incoming one, ignoring the
            /// advance-link column in any letter case. A field missing from the stored document
            /// compares as null, so it differs from any non-null value.
            /// </summary>
            internal bool Differs(KeyValuePair<string, string> pair) => !pair.Key.Equals("id_faktury_zal", StringComparison.OrdinalIgnoreCase) && group.documents[id].GetValueOrDefault(pair.Key) != pair.Value;
        }

        private sealed class InvoiceEventState
        {
            public FormEventRequest request = null!;
            public PascalExecutionContext context = null!;
            public FormService service = null!;
            public FormSessions.Lease lease = null!;
            public FormLifecyclePlan plan = null!;
            public LicenseStatus? license;
            public FormLifecycleEvent action = null!;
            public List<HookRun> runs = null!;
            public bool changed;
            public Func<XmlForm>? invoiceForm;

            internal void CopyRequestValues()
            {
                // A null request value is stored as an empty string, so later steps never see
                // null.
                foreach (var pair in request.Values) context.Values[pair.Key] = pair.Value ?? "";
            }

            internal async Task<InvoiceBuyerService.RepricedRows?> RunEventAsync(DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken token)
            {
                // The scope, source view and native host are set up before anything reads the
                // draft, so hooks and repricing run against a checked context.
                await service._database.RequireFormScopeAsync(connection, transaction, info, lease.Scope.Module, lease.Scope.FormKey, lease.Scope.RecordId, lease.Scope, token);
                await service.RequireSourceViewContextAsync(context, plan.Form, connection, transaction, info, token, publish: true);
                service.AttachNativeHost(plan, context, connection, transaction, info, lease.Scope.RecordId, token, license);
                var invoice = service._invoiceDrafts.Snapshot(lease.Id, lease.Scope);
                IReadOnlyDictionary<long, long>? selection = null;
                if (invoice.ExistingDocument)
                {
                    // The stored row must still exist (404 otherwise) and match the version the
                    // lease opened with (409 otherwise). A concurrent edit therefore stops the
                    // event before any saved state is applied.
                    Dictionary<string, string>? savedInvoice = await ReadRecord(connection, transaction, info.Database, plan.Form.Table, lease.Scope.RecordId, true, token)
                        ?? throw new ApiException(404, "record_missing", "Faktura już nie istnieje.");
                    if (Version(savedInvoice) != lease.Version) throw new ApiException(409, "record_changed", "Faktura zmieniła się od otwarcia. Wczytaj ją ponownie.");
                    await RequireSavedInvoiceDiscountAsync(context, savedInvoice, connection, transaction, info, token);
                    var warehouse = await service.CaptureDiscountWarehouseAsync(context, savedInvoice, connection, transaction, info, license, token);
                    warehouse?.RequireDraftPositions(invoice.Rows);
                    await CaptureDiscountPaymentBaselineAsync(context, savedInvoice, connection, transaction, info, token);
                    // Puts the draft onto the saved child rows and deletes saved rows through
                    // InvoiceSavedDeletion. The returned selection is passed on to repricing.
                    selection = await InvoiceChildService.ApplySavedSnapshotAsync(
                        connection, transaction, info, service._catalog.Get(lease.Scope.Module, "dk_faktury_pr:sprzedaz"), invoice, lease.Scope, token,
                        deleteSelection: null,
                        deleteRow: async row => await InvoiceSavedDeletion.Run(service._catalog, service._pascal, service._database, plan, context, lease.Scope, connection, transaction, info, row, token));
                    // Drops the reference to the saved record so nothing below reads it.
                    savedInvoice = null;
                }
                // Every hook of the action runs except fonkeyupafter_dorabat, which is skipped in
                // any letter case.
                foreach (var hook in action.Hooks.Where(hook =>
                        !hook.Equals("fonkeyupafter_dorabat", StringComparison.OrdinalIgnoreCase)))
                    FormLifecyclePlan.Run(action.Scripts, hook, context,
                        runs, action.Arguments);
                var xmlAction = plan.XmlAction(request);
                // The XML event runs only when the request maps to an action that is listed among
                // the plan's save events.
                if (xmlAction is not null && plan.XmlSaveEvents.Events.Any(entry => entry.Action == xmlAction))
                    plan.RunXmlEvent(xmlAction, context, NativeDatabase(context), runs);
                // ??= builds the form lookup once and keeps it in invoiceForm, so later calls on
                // this state reuse the same delegate.
                var outcome = await InvoiceBuyerService.RepriceDraftAsync(lease, context, runs, service._invoiceDrafts,
                    invoiceForm ??= () => service._catalog.Get(lease.Scope.Module, "dk_faktury_pr:sprzedaz"), connection, transaction, info, token, invoice, selection);
                // A staged discount flag is set only for an existing invoice, and only when
                // something changed or repricing returned a result.
                if (invoice.ExistingDocument && (changed || outcome is not null)) context.HostValues[StagedInvoiceDiscount] = "true";
                ProjectInvoiceDiscountPolicy(plan.Form, context);
                plan.ValidateFields(context);
                RequireCompletedNativeDatabase(context);
                await service.RequireNavigationFormOutcomeAsync(context, plan.Form, connection, transaction, info, token, publish: true);
                FormSessions.ValidateState(context);
                return outcome;
            }

            /// <summary>
            /// Performs the same catalog lookup that RunEventAsync uses as its fallback form
            /// source.
            /// </summary>
            internal XmlForm GetInvoiceForm() => service._catalog.Get(lease.Scope.Module, "dk_faktury_pr:sprzedaz");
        }

        private sealed class SavedDeletionScope
        {
            public DbConnection connection = null!;
            public DbTransaction transaction = null!;
            public ConnectionInfo info = null!;
            public CancellationToken token;
            public string? xmlAction;
            public FormService.InvoiceEventState state = null!;

            /// <summary>
            /// Deletes one saved draft row with the services, plan, context and scope taken from
            /// the attached event state and the connection fields of this scope.
            /// </summary>
            internal Task DeleteSavedRow(InvoiceDraftRow row) => InvoiceSavedDeletion.Run(state.service._catalog, state.service._pascal, state.service._database, state.plan, state.context, state.lease.Scope, connection, transaction, info, row, token);

            /// <summary>
            /// Plain equality, so a null xmlAction matches only entries whose action is also null.
            /// </summary>
            internal bool MatchesXmlAction(SourceSqlFormEvent entry) => entry.Action == xmlAction;
        }

        private sealed class CompensationScan
        {
            public long invoice;
            public Dictionary<(long Group, long Document), CompensationMember> members = null!;
            public Dictionary<long, decimal> totals = null!;
            public IncrementalHash hash = null!;

            /// <summary>
            /// True when the scanned invoice has no member entry in the given group.
            /// </summary>
            internal bool IsMissingMember(long group) => !members.ContainsKey((group, invoice));

            /// <summary>
            /// A group with a running total is open when the total, passed through Money, is not
            /// zero. A group without a total is open only when it is active and marked paid.
            /// </summary>
            internal bool HasOpenBalance(KeyValuePair<long, CompensationGroup> pair) =>
                totals.TryGetValue(pair.Key, out var value) ? Money(value) != 0m : pair.Value.Active && pair.Value.MarkedPaid;

            /// <summary>
            /// Each row is serialized as one JSON array of its stored values before hashing, so row
            /// and column order both change the final hash.
            /// </summary>
            internal void AppendRow(DbDataReader reader) => hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(Enumerable.Range(0, reader.FieldCount).Select(index => InvoiceChildService.ReadStoredValue(reader.GetValue(index))).ToArray()));
        }

        private sealed partial class PaymentTotals
        {
            public IncrementalHash hash = null!;
            public DbConnection connection = null!;
            public DbTransaction? transaction;
            public string invoiceId = null!;
            public CancellationToken ct;
            public int count;
            public string? invoiceCurrency;
            public HashSet<long> cashGroups = null!;
            public decimal? invoiceRate;
            public decimal? conversionRate;
            public decimal amountPln;
            public decimal amount;
            public DateOnly? latest;

            internal async Task ReadPaymentsAsync(string sql, bool bank)
            {
                await using var command = DatabaseSession.Command(connection, transaction, sql);
                BusinessDb.AddWithValue(command.Parameters, "@invoice", invoiceId);
                using var reader = await command.ExecuteReaderAsync(ct);
                // Bank queries must end with three special columns, in the order third-from-last,
                // date, currency. Cash queries have none, and all their columns are hashed.
                int? paymentColumn = bank ? reader.FieldCount - 3 : null,
                    dateColumn = bank ? reader.FieldCount - 2 : null,
                    currencyColumn = bank ? reader.FieldCount - 1 : null;
                while (await reader.ReadAsync(ct))
                {
                    // count grows for every row, cash or bank.
                    count++;
                    for (var index = 0; index < reader.FieldCount; index++)
                        if (index != paymentColumn && index != dateColumn && index != currencyColumn) hash.AppendData(Encoding.UTF8.GetBytes(InvoiceChildService.ReadStoredValue(reader.GetValue(index))));
                    if (!bank)
                    {
                        // Cash rows add only their first column, read as a long, to cashGroups;
                        // they add nothing to the bank totals.
                        cashGroups.Add(reader.GetInt64(0));
                        continue;
                    }
                    // A null third-from-last column, or a null result from CompensationRate, gives
                    // a conversion of 1.
                    var conversion = (reader[paymentColumn!.Value] is DBNull ? null : CompensationRate(reader.GetString(paymentColumn.Value))) ?? 1m;
                    // ??= keeps the first non-null currency and first non-null rate seen, while
                    // conversionRate below follows the latest-dated row.
                    invoiceCurrency ??= CompensationText(reader[currencyColumn!.Value]);
                    invoiceRate ??= InvoiceConfiguration.KurPln(reader[paymentColumn!.Value] is DBNull ? invoiceCurrency : reader.GetString(paymentColumn.Value));
                    // A missing date, a date that is not yyyy-MM-dd, or one before the fixed
                    // minimum aborts the whole read with InvalidDataException.
                    if (reader[dateColumn!.Value] is DBNull || !DateOnly.TryParseExact(reader.GetString(dateColumn.Value), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date < new DateOnly(1989, 1, 1)) throw new InvalidDataException();
                    // Strict > means that when two rows share the latest date, the earlier row's
                    // conversion is kept.
                    if (latest is null || date > latest.Value) (latest, conversionRate) = (date, conversion);
                    // Amounts come from the fourth-from-last and fifth-from-last columns, so a
                    // bank query needs at least five columns.
                    amountPln += reader.GetDecimal(reader.FieldCount - 4);
                    amount += reader.GetDecimal(reader.FieldCount - 5);
                }
            }
        }
    }
}
