/*
 * Small private classes that hold the state of one FormService operation in public fields and
 * expose methods that are handed out as predicates, selectors or transaction bodies.
 * RecordProductSelection replays a chosen product inside a database transaction, with checks both
 * before and after the form script runs. SourceProformaUpdate writes and audits single columns of
 * a source document. The other classes copy, rebuild or compare header and line values for
 * receipts and purchase advance corrections, or check a quick text edit. The fields carry no
 * defaults and must be filled before any method is used.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed class CallCenterStepScope
    {
        public string db;

        public string stepId;

        public CallCenterStepScope()
        {
        }

        internal string QualifiedTable(string name)
        {
            // Both the database and the table name go through Identifier, so neither part is ever
            // used unquoted in SQL.
            return DatabaseSession.Identifier(db) + "." + DatabaseSession.Identifier(name);
        }

        internal bool IsChildStep(CallCenterStep step)
        {
            // A null stepId is treated as "0", so with no step selected only steps whose Parent is
            // "0" match.
            return step.Parent == (stepId ?? "0");
        }
    }

    private sealed class RecordProductSelection
    {
        public RecordProductSelectRequest request;

        public FormService service;

        public string module;

        public string key;

        public string id;

        public FormSessionScope scope;

        public FormSessions.Lease lease;

        public FormSessions.Lease parentLease;

        public LicenseStatus license;

        public PascalExecutionContext context;

        public NativeConfirmationSessions.Reply confirmation;

        public FormService.ProductSelection selection;

        public InvoiceChildService.SourceProductChoice choice;

        public IReadOnlyList<FormPreparedScript> scripts;

        public string hook;

        public List<HookRun> runs;

        public bool cart;

        public RecordProductSelection()
        {
        }

        internal bool IsRequestedChoice(InvoiceChildService.SourceProductChoice row)
        {
            return row.Public.Id == request.ChoiceId;
        }

        /// <summary>
        /// Fails by throwing ApiException and never returns false. The scope and record version are
        /// checked first, then the parent is prepared and the host is bound. The single matching
        /// source row is then fed to the hook. After the script runs, fields, parent values, native
        /// database work, the parent snapshot and confirmation use are all checked again.
        /// </summary>
        internal async Task<bool> SelectInTransactionAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            if (tx == null)
            {
                throw new ApiException(409, "cart_transaction", "Brak transakcji wyboru produktu.");
            }

            await service._database.RequireFormScopeAsync(c, tx, info, module, key, id, scope, token);
            await FormService.RequireProductRecordVersion(c, tx, info.Database, lease, token);
            PascalExecutionContext parent = await service.PrepareRelatedParentAsync(lease.Parent, parentLease, lease.Plan.Form, lease.Scope.RecordId, c, tx, info, license, token, false, true);
            FormService.RequireRelatedChildValues(lease.Parent, context);
            // The cast throws InvalidCastException if the attached host is not an
            // InvoiceFormPascalHost.
            InvoiceFormPascalHost host = (InvoiceFormPascalHost)service.AttachNativeHost(lease.Plan, context, c, tx, info, id, token, license, parent, null, false, null);
            host.BindSourceInputs(AnswerInput);
            host.ConfirmSourceAction = ConfirmSource;
            // Rows are matched by SourceId and warehouse, not by the public choice id. If none or
            // several rows match, the product is reported as no longer available.
            InvoiceChildService.SourceProductChoice[] rows = InvoiceChildService.SourceProductRows(lease.Plan, context, selection.Query, selection.Field).Where(IsSameSource).ToArray();
            if (rows.Length != 1)
            {
                throw new ApiException(409, "record_product_choice", "Produkt lub jego magazyn nie jest już dostępny. Odśwież podpowiedzi.");
            }

            // The hint is hidden before the hook runs. The check below then needs it still hidden,
            // so a callback that shows it again counts as an unfinished selection.
            context.HostValues["autohint:Visible"] = "false";
            // In cart mode the hook gets the row's SourceId, otherwise its Csv value.
            FormLifecyclePlan.Run(scripts, hook, context, runs, "", selection.Field, cart ? rows[0].SourceId : rows[0].Csv);
            lease.Plan.ValidateFields(context);
            FormService.RequireRelatedChildValues(lease.Parent, context);
            FormService.RequireCompletedNativeDatabase(context);
            FormService.RequireUnchangedRelatedParent(parent, parentLease?.Context);
            // Outside cart mode, the script must have set id_produktu to the chosen product, or
            // the request fails with 422.
            if (!cart && (context.Values.GetValueOrDefault("id_produktu") != choice.Public.ProductId || context.HostValues.GetValueOrDefault("autohint:Visible") != "false"))
            {
                throw new ApiException(422, "record_product_callback", "Źródłowy callback nie zakończył wyboru produktu.");
            }

            // A confirmation that was supplied but never consumed means the script asked a
            // different question this time.
            if (confirmation != null && !confirmation.Used)
            {
                throw new ApiException(409, "form_confirmation_changed", "Pytanie wyboru produktu zmieniło się. Wyszukaj go ponownie.");
            }

            FormSessions.ValidateState(context);
            return true;
        }

        /// <summary>
        /// With no confirmation, or no answer for this question, NativeFormConfirmation is thrown
        /// carrying the question, so the answer can be asked for and the selection retried.
        /// </summary>
        internal string AnswerInput(NativeSourceQuestion q)
        {
            string b = confirmation?.AnswerInput(q);
            if (b == null)
            {
                throw new NativeFormConfirmation(q);
            }

            return b;
        }

        internal int ConfirmSource(IReadOnlyList<object> arguments)
        {
            // The question is built from the script arguments and the active call site before any
            // answer is looked up.
            NativeSourceQuestion a = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
            return (confirmation ?? throw new NativeFormConfirmation(a)).Answer(a);
        }

        internal bool IsSameSource(InvoiceChildService.SourceProductChoice row)
        {
            return row.SourceId == choice.SourceId && row.Public.Warehouse == choice.Public.Warehouse;
        }

        internal Task<bool> RunSelectionAsync(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
        {
            return SelectInTransactionAsync(c, tx, info, token);
        }
    }

    private sealed class ReceiptHeaderCopy
    {
        public Dictionary<string, string> source;

        public ReceiptHeaderCopy()
        {
        }

        /// <summary>
        /// Only persisted fields present in the source are copied. They must also be in
        /// ReceiptInvoiceHeader, have a prefix of a, b, o or w followed by an underscore, or be one
        /// of three order ids. For example "w_kod" is copied, while "w_" is not because its length
        /// is 2.
        /// </summary>
        internal bool IsCopiedField(FormField field)
        {
            if (!field.Persist || !source.ContainsKey(field.Name))
            {
                return false;
            }

            if (ReceiptInvoiceHeader.Contains(field.Name))
            {
                return true;
            }

            if (field.Name.Length > 2 && field.Name[1] == '_' && field.Name[0] is 'a' or 'b' or 'o' or 'w')
            {
                return true;
            }

            return field.Name is "id_zamowienia" or "id_oferty" or "id_zlecenia_wa";
        }

        internal string SourceValue(FormField field)
        {
            // A null source value becomes an empty string. A name missing from source throws
            // KeyNotFoundException.
            return source[field.Name] ?? "";
        }
    }

    private sealed class SourceProformaUpdate
    {
        public ConnectionInfo info;

        public DbConnection connection;

        public DbTransaction transaction;

        public CancellationToken ct;

        public long? audit;

        public ApplicationIdentity user;

        public FormSessionScope scope;

        public SourceProformaUpdate()
        {
        }

        /// <summary>
        /// The null-safe &lt;=&gt; comparison lets the UPDATE skip rows already holding the value.
        /// A second query then reads the column back to confirm it equals the value. For example,
        /// if the value is already stored, no row is updated, changed is false, the check returns
        /// 1, and the audit records an unchanged write.
        /// </summary>
        internal async Task UpdateFieldAsync(string table, string id, string variant, string field, string value)
        {
            string name = DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(table);
            string column = DatabaseSession.Identifier(field);
            DbCommand command = DatabaseSession.Command(connection, transaction, $"UPDATE {name} SET {column}=@value WHERE id=@id AND NOT ({column} <=> @value)");
            try
            {
                BusinessDb.AddWithValue(command.Parameters, "@value", value);
                BusinessDb.AddWithValue(command.Parameters, "@id", id);
                int b = await command.ExecuteNonQueryAsync(ct);
                bool changed = b == 1;
                command.CommandText = $"SELECT {column} <=> @value FROM {name} WHERE id=@id";
                object e = await command.ExecuteScalarAsync(ct);
                // A missing row makes ExecuteScalarAsync return null, which converts to 0, so this
                // also throws Changed.
                if (Convert.ToInt32(e, CultureInfo.InvariantCulture) != 1)
                {
                    throw SourceProformaIssue.Changed();
                }

                await LegacyRecordAudit.RecordAsync(connection, transaction, info.Database, audit, user, scope.BranchId, table, id, variant, false, changed, ct);
            }
            finally
            {
                if (command != null)
                {
                    await command.DisposeAsync();
                }
            }
        }
    }

    private sealed class PurchaseAdvanceCorrection
    {
        public int relation;

        public bool toZero;

        public Dictionary<string, string>[] rows;

        public PurchaseAdvanceCorrectionBasis basis;

        public PurchaseAdvanceCorrection()
        {
        }

        /// <summary>
        /// Copies a line without its id and relation keys and attaches it to the correction
        /// document. The original line id is kept in id_korekty_pr, and sztuk is set to "0" when
        /// correcting to zero.
        /// </summary>
        internal Dictionary<string, string> CorrectionRow(Dictionary<string, string> source)
        {
            Dictionary<string, string> a = source.Where(delegate (KeyValuePair<string, string> field)
            {
                return field.Key != "id" && !FormService.ReceiptLineRelations.Contains(field.Key);
            }).ToDictionary((KeyValuePair<string, string> field) => field.Key, (KeyValuePair<string, string> field) => field.Value, StringComparer.OrdinalIgnoreCase);
            a["id_dokumentu"] = relation.ToString(CultureInfo.InvariantCulture);
            a["id_korekty_pr"] = source["id"];
            if (toZero)
            {
                a["sztuk"] = "0";
            }

            return a;
        }

        internal SourceDocumentDraft WithCorrectionRows(SourceDocumentDraft table)
        {
            // Only the dk_faktury_pr child table is replaced; any other draft is returned as it
            // is.
            if (!(table.ChildTable == "dk_faktury_pr"))
            {
                return table;
            }

            // Row keys run negative from -1, so three rows get -1, -2 and -3.
            return table with { Rows = rows, RowKeys = Enumerable.Range(1, rows.Length).Select(delegate (int index)
            {
                return -(long)index;
            })
                .ToArray() };
        }

        internal string BasisValue(FormField field)
        {
            // A header value that is missing or null is returned as an empty string.
            return basis.Header.GetValueOrDefault(field.Name) ?? "";
        }
    }

    private sealed class CorrectedAdvanceComparison
    {
        public PurchaseAdvanceCorrectionBasis correctedAdvance;

        public Dictionary<string, string> stored;

        public CorrectedAdvanceComparison()
        {
        }

        internal bool Differs(string field)
        {
            // Ordinal comparison in which a missing key and a null value are equal, since both
            // read as null.
            return stored.GetValueOrDefault(field) != correctedAdvance.Header.GetValueOrDefault(field);
        }
    }

    private sealed class AdvanceBasisComparison
    {
        public PurchaseAdvanceCorrectionBasis basis;

        public PurchaseAdvanceCorrectionBasis current;

        public AdvanceBasisComparison()
        {
        }

        internal bool Changed(string field)
        {
            // Same rule as Differs: values are compared ordinally, and a field missing from both
            // headers counts as unchanged.
            return current.Header.GetValueOrDefault(field) != basis.Header.GetValueOrDefault(field);
        }
    }

    private sealed partial class QuickTextEdit
    {
        public QuickTextRequest request;

        public FormService service;

        public string module;

        public string key;

        public FormLifecyclePlan plan;

        public string id;

        public FormSessionScope scope;

        public PascalExecutionContext context;

        public XmlForm form;

        public LicenseStatus license;

        public FormField field;

        public FormSessions.Lease lease;

        public string value;

        public Func<Column, bool> columnMatch;

        public QuickTextEdit()
        {
        }

        internal bool IsRequestedField(FormField f)
        {
            // Exact, case-sensitive match, unlike IsFieldColumn below.
            return f.Name == request.Field;
        }

        internal void RequireUnchangedSource()
        {
            // Throws 409 if the catalog's current form config is no longer structurally equal to
            // the plan's owner source. It also throws if the reloaded scripts differ from the
            // plan's snapshot.
            if (!XNode.DeepEquals(service._catalog.ReadFormConfig(service._catalog.Get(module, key)), plan.OwnerSource) || !plan.SameScriptSnapshot(plan.ReloadSources()))
            {
                throw new ApiException(409, "quick_text_source_changed", "Definicja formularza zmieniła się. Otwórz go ponownie.");
            }
        }

        internal bool IsFieldColumn(Column col)
        {
            // Column names match the field name case-insensitively.
            return col.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
