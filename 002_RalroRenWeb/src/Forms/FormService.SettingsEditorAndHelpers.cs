/*
 * Provides the settings-editor loader for administration rows, plus small static helpers used
 * across the FormService partial class. SettingsEditorAsync checks the license and resolves the
 * row's table and catalogued form. It then passes through a series of gates, and each failed gate
 * returns a view-only editor carrying a reason instead of throwing. The private helpers take `ref`
 * scope structs, which hold a caller's reader, column set, argument list or lookup data, so they
 * can work on that caller's state without copying it. The internal helpers cover id parsing and
 * formatting, template row copying, setup targets and shared API errors.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalroRen.Web.Forms;

/// <summary>Runs official Delphi form declarations against the selected source database.</summary>
public sealed partial class FormService
{
    /// <summary>
    /// Loads the catalogued configuration editor for an administration settings row.
    /// </summary>
    public async Task<SourceSettingsEditor> SettingsEditorAsync(string kind, string id, CancellationToken ct)
    {
        // The license may be null, since it is later read through `?.`. An id of "0" asks for a
        // new row, and kinds that do not allow creation are refused with 422 before any database
        // work.
        var license = await RequireLicense(ct);
        if (id == "0" && !SourceSettingsEditors.AllowsCreate(kind))
        {
            throw new ApiException(422, "settings_create_unavailable",
                "Ta pozycja ma własną obsługę i nie pozwala dodawać zwykłego rekordu.");
        }
        // The table name is resolved for this row before the catalog form. A null form means there
        // is no edit form, and the user gets a view-only editor naming the table.
        var table = await _database!.SettingsRecordTableAsync(kind, id, ct);
        var form = SourceSettingsEditors.Resolve(_catalog!, kind, table);
        if (form is null)
        {
            return Limited("Lista ustawień " + table + " służy do podglądu. Moduł System nie definiuje dla niej osobnego formularza edycji.");
        }
        // Program access is checked as soon as the form is known, ahead of the license, connection
        // and write gates that follow.
        RequireProgramAccess(form, license);
        var status = await _database!.GetStatusAsync(ct);
        if (license?.ReadOnly == true)
        {
            return Limited(LicenseService.ReadOnlyFailure(license).Message);
        }
        if (status.Connection is not { } connection)
        {
            return Limited("Połączenie z bazą zostało zamknięte. Połącz się ponownie, aby edytować ustawienia.");
        }
        // A non-null text from WriteBlockReason means writes are blocked, and that text becomes
        // the reason shown to the user.
        if (WriteBlockReason(connection) is { } reason)
        {
            return Limited(reason);
        }
        // Setup forms need extra checks. Non-company setups also require a private setup to be
        // allowed. Then the administration identity is checked inside a database query, where the
        // callback returns true only to give QueryAsync a result.
        if (SourceSetupForms.Supports(form))
        {
            if (!SourceSetupForms.IsCompany(form) && !PrivateSetupAllowed(connection))
            {
                return Limited("Ta konfiguracja wymaga własnej prywatnej bazy programu.");
            }
            await _database!.QueryAsync(async (c, tx, info, token) =>
            {
                await _database.RequireAdministrationIdentityAsync(c, tx, info, token, true);
                return true;
            }, ct);
        }
        var diagnostics = Diagnostics(form);
        // Only the first three diagnostics are shown, joined with spaces.
        if (diagnostics.Count > 0)
        {
            return Limited(string.Join(" ", diagnostics.Take(3)));
        }
        // The editor is editable at this point, and CanCreate is set only when the request was for
        // a new row.
        return new SourceSettingsEditor(true, kind, table, form.Module, form.Key, id)
            { CanCreate = id == "0" };

        // A view-only editor that tells the user why the row cannot be edited.
        SourceSettingsEditor Limited(string reason) =>
            new(false, kind, table, form?.Module ?? "", form?.Key ?? "", id, reason);
    }

    /// <summary>
    /// Returns true only when exactly one visible, supported "addons" action exists, so both zero
    /// and two or more matches give false.
    /// </summary>
    internal static bool HasSingleAddonsAction(LegacyFormLayout layout) =>
        layout.Actions.Count(a => a.Kind == "addons" && !a.Hidden && a.Supported) == 1;

    /// <summary>
    /// Prefers the current column name, then the legacy one. When neither exists it returns the
    /// literal NULL, so the SELECT still has an expression in that position.
    /// </summary>
    private static string ColumnOrNull(string current, string legacy, ref ColumnReaderScope a)
    {
        return a.columns.Contains(current) ? current : a.columns.Contains(legacy) ? legacy : "NULL";
    }

    /// <summary>
    /// Reads the raw value at the index and converts it through SqlTextValue with a fixed label and
    /// error code. The other SqlText overloads do the same over different scope structs.
    /// </summary>
    private static string SqlText(int index, ref ColumnReaderScope a)
    {
        return SqlTextValue.Value(a.reader.GetValue(index), "wartość tekstowa SQL", "database_text_encoding");
    }

    private static string SqlText(int index, ref SqlTextScope a)
    {
        return SqlTextValue.Value(a.reader.GetValue(index), "wartość tekstowa SQL", "database_text_encoding");
    }

    /// <summary>
    /// Control characters are removed before the 240-character cut, and trimming happens last. For
    /// example, "  ab\n" becomes "ab", and the result can be shorter than 240 characters.
    /// </summary>
    internal static string SanitizeText(string text) =>
        new string(text.Where(character => !char.IsControl(character)).Take(240).ToArray()).Trim();

    private static string SqlText(int index, ref SqlTextScope2 a)
    {
        return SqlTextValue.Value(a.reader.GetValue(index), "wartość tekstowa SQL", "database_text_encoding");
    }

    /// <summary>
    /// The schema and the name are each quoted separately and then joined with a dot.
    /// </summary>
    private static string QualifiedName(string name, ref QualifiedNameScope a) => DatabaseSession.Identifier(a.db) + "." + DatabaseSession.Identifier(name);

    /// <summary>Returns an optional payment aggregate expression for a discovered local component.</summary>
    private static string PaymentSum(string view, ref PaymentSourcesScope a, ref PaymentSchemaScope b)
    {
        // A view that is not among the discovered sources gives NULL. Otherwise a correlated
        // subquery sums gross values for the outer row aliased `f`, and COALESCE turns "no rows"
        // into 0.
        return a.sources.Contains(view)
            ? "(SELECT COALESCE(SUM(s_wartosc_brutto),0) FROM " + b.schema + "." + view + " WHERE id_dokumentu=f.id)"
            : "NULL";
    }

    /// <summary>
    /// A missing key and a null value both give an empty string.
    /// </summary>
    private static string ContactValue(string key, ref ContactValueScope a)
    {
        return a.contact.GetValueOrDefault(key) ?? "";
    }

    private static string SqlText(int index, ref SqlTextScope3 a)
    {
        return SqlTextValue.Value(a.reader.GetValue(index), "wartość tekstowa SQL", "database_text_encoding");
    }

    private static string SqlText(int index, ref SqlTextScope4 a)
    {
        return SqlTextValue.Value(a.reader.GetValue(index), "wartość tekstowa SQL", "database_text_encoding");
    }

    internal static string SelectedRowId(Dictionary<string, object?> row) =>
        Convert.ToString(row["id"], CultureInfo.InvariantCulture)!;

    private static void AddContextAction(string key, string caption, string handler, string? parent, ref ContextActionsScope a, ref ContextActionStateScope b)
    {
        // Surrounding whitespace and leading '%' characters are stripped. An empty handler marks
        // the action as a "group" node instead of a Pascal call.
        handler = handler.Trim().TrimStart('%');
        // The action runs only when its state is enabled and the handler is a valid identifier.
        // Otherwise the action carries a reason explaining why the button is disabled.
        var executable = b.enabled && FormCatalog.ValidIdentifier(handler);
        a.result.Add(new NavigationContextAction(key, caption, parent, b.visible, executable,
            executable ? null : "Przycisk wyłączony lub wymaga innego kontraktu funkcji.", []) { Handler = handler, Kind = handler.Length == 0 ? "group" : "pascal" });
    }

    /// <summary>
    /// This is a case-insensitive prefix test, and a null name gives false.
    /// </summary>
    internal static bool IsPrintCallback(string? name) =>
        name?.StartsWith("onprint", StringComparison.OrdinalIgnoreCase) == true;

    private static string ArgumentText(int index, ref ArgumentTextScope a)
    {
        // An index past the end of the list, or a null argument, yields an empty string instead of
        // throwing.
        return a.arguments.Count > index ? Convert.ToString(a.arguments[index], CultureInfo.InvariantCulture) ?? "" : "";
    }

    internal static SourcePrintHost? PreparedPreview(PascalExecutionContext state)
    {
        // Only an invoice form host whose printing object has a preview qualifies. For any other
        // host the result is null.
        if (state.Host is not InvoiceFormPascalHost host || host.Printing is not { HasPreview: true } printing)
        {
            return null;
        }
        // The current preview is authorized first and then prepared, and the same printing host is
        // returned.
        printing.AuthorizeCurrentPreview();
        printing.PreparePreview();
        return printing;
    }

    internal static object SetupTarget(string key, bool enabled, string? id, bool canPrepare = false, string? reason = null) =>
        new { enabled, canPrepare, module = "00_system", table = key, id, reason };

    /// <summary>
    /// Both the company and the operators targets are disabled with the same reason.
    /// </summary>
    internal static object UnavailableSetup(string reason) => new
    {
        company = SetupTarget("dk_company:default", false, null, false, reason),
        operators = SetupTarget("dk_variables:default", false, null, false, reason)
    };

    private static void CopyTemplateRow(PascalTableObject data, TemplateQuery? additional, ref TemplateValuesScope a)
    {
        try
        {
            // Without an additional query, a missing row is a 404. With one, an ended row still
            // writes a null for every column name.
            var ended = data.End;
            if (ended && additional is null)
            {
                throw new ApiException(404, "document_template_data", "Brak danych rekordu do szablonu.");
            }
            for (var index = 0; index < data.Columns.Count; index++)
            {
                var name = additional is null ? data.Columns[index] : TemplateColumnName(data.Columns[index]);
                // Field names matching SecretTemplateField are never copied into the template
                // values.
                if (!SecretTemplateField.IsMatch(name))
                {
                    a.values[name] = ended ? null : data.Cell(index);
                }
            }
            // After the copy the cursor is advanced, and a second row is rejected with 422 because
            // the template accepts at most one record.
            if (!ended)
            {
                data.InvokeMember("Next", []);
                if (!data.End)
                {
                    throw new ApiException(422, "document_template_rows", "Zapytanie szablonu " +
                        (additional?.Attribute ?? "formularza") + " może zwrócić najwyżej jeden rekord.");
                }
            }
        }
        finally
        {
            // Runs in `finally`, so the table object is freed even when one of the checks above
            // throws.
            data.InvokeMember("Free", []);
        }
    }

    /// <summary>
    /// An empty or null value becomes "0" for the listed flag fields and "" for all others. A
    /// non-empty value is returned unchanged.
    /// </summary>
    internal static string FieldValueOrDefault(string field, string? value) =>
        string.IsNullOrEmpty(value)
            ? field is "row_status" or "koncowa" or "typ_obliczen_sprzedaz" or PurchaseStockOption ? "0" : ""
            : value;
    internal static string IdText(long id) => id.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The invoice counts as open when id_dl is "6" and koncowa is missing, empty or "0".
    /// </summary>
    internal static bool IsOpenAdvanceInvoice(IReadOnlyDictionary<string, string> invoice) => invoice.GetValueOrDefault("id_dl") == "6" && invoice.GetValueOrDefault("koncowa") is null or "" or "0";
    internal static long ReadInt64OrZero(DbDataReader reader, int index) => reader.IsDBNull(index) ? 0 : reader.GetInt64(index);
    internal static string? ReadDiscountCompensationText(DbDataReader reader, int index) => reader.IsDBNull(index) ? null
        : SqlTextValue.Read(reader, index, nameof(FormService) + ".InvoiceDiscountCompensation.cs",
            "ReadDiscountCompensationAsync", 103);

    private static string GsSelection(string key, ref GsSelectionScope a)
    {
        // With zero entries the result is "". With one entry of up to 16 characters, that entry is
        // returned. A null entry, a longer entry or more than one entry is rejected with 422.
        return a.data[key].Count switch { 0 => "", 1 when a.data[key][0]?.Length <= 16 => a.data[key][0], _ => throw new ApiException(422, "gs_source_selection", "Sprawdź polecenie i okres wtyczki GS.") };
    }

    private async Task<bool> RequireAdministration(DbConnection c, DbTransaction tx, ConnectionInfo info, CancellationToken token)
    {
        // The identity check runs inside the caller's transaction, and the constant true gives the
        // query callback its result.
        await _database!.RequireAdministrationIdentityAsync(c, tx, info, token,
                true);
        return true;
    }

    internal static ApiException UnsupportedOpenOptions() => new(422, "form_open_unsupported_options",
        "Funkcja specjalna, zamknięcie rodzica lub plik formularza wymagają osobnego adaptera.");

    private static bool IsEmptyOrZero(string key, ref ValueLookupScope a)
    {
        // A null value, an empty string and "0" all count as empty.
        return a.value(key) is null or "" or "0";
    }

    internal static bool SameRows(List<string[]> before, List<string[]> after, Func<string[], string[], bool>? match = null)
    {
        // The counts are compared first, so Zip never silently drops rows. The default match
        // compares the cells in order, and two empty lists are equal.
        return before.Count == after.Count && before.Zip(after, match ?? ((old, saved) => old.AsSpan().SequenceEqual(saved))).All(equal => equal);
    }

    internal static ApiException PlannerDraftClosed() => new(409, "resource_planner_draft_closed",
        "Otwarcie tego szkicu zostało przerwane. Zaznacz termin ponownie, aby otworzyć nowy formularz.");

    private static string ArgumentText(int index, ref ArgumentTextScope2 a)
    {
        return index < a.arguments.Count ? Convert.ToString(a.arguments[index], CultureInfo.InvariantCulture) ?? "" : "";
    }

    internal sealed record AfterAddParentSave(string PreviousRecordId, SaveTransactionResult Saved)
    {
        /// <summary>
        /// A previous id of "0" means the parent was unsaved before this save.
        /// </summary>
        internal bool WasNew => PreviousRecordId == "0";
        /// <summary>
        /// Uses the saved id first, then the id stored on close, and finally the context's record
        /// id.
        /// </summary>
        internal string RecordId => Saved.SavedRecordId ?? Saved.ClosedStoredId ?? Saved.Context.RecordId!;
    }

    private static string ArgumentText(int index, ref ArgumentTextScope3 a)
    {
        return index < a.arguments.Count ? Convert.ToString(a.arguments[index], CultureInfo.InvariantCulture) ?? "" : "";
    }

    private static string UserText(int column, ref UserTextScope a)
    {
        // A database null gives an empty string.
        return a.reader.IsDBNull(column) ? "" : SqlTextValue.Read(a.reader, column,
            nameof(FormService) + ".UsersList.cs", nameof(UsersListAsync), 49);
    }

    internal static int ParseOwnerId(string value)
    {
        if (value.Length == 0)
        {
            return 0;
        }
        // NumberStyles.None rejects signs and whitespace. The round-trip comparison also rejects
        // leading zeros, so "007" parses to 7, fails against "7", and gets a 422. Overflow fails
        // the parse as well.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ||
            value != id.ToString(CultureInfo.InvariantCulture))
        {
            throw new ApiException(422, "list_dialog_owner_invalid", "Wybierz opiekuna z listy użytkowników.");
        }
        return id;
    }

    internal sealed partial record MaterializedInvoiceSave(
        InvoiceDraftSnapshot Draft,
        IReadOnlyDictionary<long, long> AttachmentIdentifiers);

    /// <summary>
    /// Only plain digits are accepted, and the value must be above zero, so "0" and "-1" both
    /// return false.
    /// </summary>
    internal static bool TryParsePositiveId(string text, out long id) =>
        long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;

    /// <summary>
    /// For example, {3, 15} becomes "3_15", and an empty array gives "".
    /// </summary>
    internal static string JoinIds(long[] values) => string.Join('_', values.Select(value =>
        value.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// The format requires whole seconds, with no fraction, offset or zone suffix.
    /// </summary>
    internal static bool TryParseLocalTimestamp(string value, out DateTime result) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

    private static DateTime RecordDate(string name, ref RecordDateScope a)
    {
        // A missing or unparsable value is rejected with 422.
        if (!DateTime.TryParse(a.record.Values.GetValueOrDefault(name), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
        {
            throw new ApiException(422, "calendar_dates", "Zadanie nie ma poprawnego terminu.");
        }
        // Rebuilding the value from its parts drops sub-second ticks and leaves the Kind as
        // Unspecified.
        return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
    }

    /// <summary>
    /// Maps position-level field names onto their plain names, and any other name passes through
    /// unchanged.
    /// </summary>
    internal static string PositionFieldName(string name) => name switch
    { "s_stawka_vat" => "stawka_vat", "s_rabat" => "rabat", _ => name };
}
