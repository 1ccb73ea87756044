/*
 * Deletes one line of a saved invoice on the caller's connection and transaction, but only when
 * the form has exactly one enabled invoice-lines table whose delete comes from the known
 * produkty_list.pas script. Pascal hooks run around the SQL DELETE in a fixed order: table-named
 * hooks from every plan script, then the prepared source script's fondelete* hooks. Any hook that
 * returns "false" stops the sequence with an exception. After the delete, host values that the
 * scripts set are checked for a rollback request or an unfinished transaction. An audit record is
 * then written from a snapshot taken before any hook ran, and the list of hook runs is returned.
 */
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal static class InvoiceSavedDeletion
{
    /// <summary>
    /// Narrows the prepared script to the single named hook and returns quietly when it has no
    /// signature or the hook is not found. The message count is taken beforehand so a rejection
    /// reports only the messages this hook added. The file is only copied into each HookRun.
    /// </summary>
    private static void Run(
        PascalPreparedScript prepared, string name, object[] arguments,
        ref PascalExecutionContext parent, ref List<HookRun> runs, ref string file)
    {
        var hook = prepared.ForHooks([name]);
        if (!hook.HookSignatures.TryGetValue(name, out var signature)) return;
        var beforeMessages = parent.Messages.Count;
        var execution = hook.Execute(name, parent,
            SourceDeleteHookArguments.Resolve(hook, signature, arguments));
        if (!execution.HookFound) return;
        runs.Add(new HookRun(name, file, execution.Result));
        // The comparison ignores case, so "False" also rejects; the exception skips every later
        // hook and, for the pre-delete hooks, the DELETE itself.
        if (execution.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
            throw ApiUserMessages.HookRejected(parent.Messages.Skip(beforeMessages),
                "Źródłowy skrypt zablokował usunięcie pozycji.");
    }

    /// <summary>
    /// Runs the same hook name in each plan script, in plan order, threading one context and one
    /// run list through by ref.
    /// </summary>
    private static void Run(string name, object[] args,
        ref PascalExecutionContext parent, FormLifecyclePlan plan,
        ref List<HookRun> runs, ref string file)
    {
        foreach (var script in plan.Scripts)
            Run(script.Script, name, args, ref parent, ref runs, ref file);
    }

    internal static async Task<IReadOnlyList<HookRun>> Run(
        FormCatalog catalog, PascalRuntime pascal, DatabaseSession database,
        FormLifecyclePlan plan, PascalExecutionContext parent, FormSessionScope scope,
        DbConnection c, DbTransaction tx, ConnectionInfo info, InvoiceDraftRow row,
        CancellationToken ct)
    {
        InvoiceChildService.RequireSavedDocument(parent);
        // Saved corrections are rejected here because their lines are changed through quantity,
        // not removed.
        if (InvoiceChildService.SupportsSavedCorrection(parent))
            throw new ApiException(422, "invoice_saved_remove_unsupported",
                "Pozycji zapisanej korekty nie można usuwać. Zmień jej ilość zgodnie z powiązaniem do podstawy.");
        // Zero or several matching tables fail the same way as a hidden, delete-disallowed or
        // disabled table; a host value of "false" or "0" counts as disabled.
        var tables = plan.Layout.ShowTables.Where(table =>
            table.Adapter == "invoice-lines" &&
            table.QueryAttributes.GetValueOrDefault("idname") == "sprzedaz").ToArray();
        var source = tables.Length != 1 || tables[0].Hidden ||
                     !LegacyChildActions.Allows(tables[0], "delete") ||
                     !SourceControlEnabled.Allowed(parent, tables[0].SourceIdentity) ||
                     parent.HostValues.GetValueOrDefault($"table:{tables[0].SourceIdentity}:Enabled") is "false" or "0"
            ? throw new ApiException(422, "invoice_delete_source",
                "Źródłowa tabela nie pozwala usuwać pozycji.")
            : tables[0];
        var file = source.Source?.Element("script")?.Attribute("src")?.Value;
        // Rejects a missing script, any other file name, declared events, any "ondelete*" query
        // attribute or a non-empty "ondel", since those would need their own handling.
        if (string.IsNullOrWhiteSpace(file) ||
            !Path.GetFileName(file).Equals("produkty_list.pas", StringComparison.OrdinalIgnoreCase) ||
            source.Source?.Elements("events").Elements().Any() == true ||
            source.QueryAttributes.Keys.Any(name => name.StartsWith("ondelete", StringComparison.Ordinal)) ||
            !string.IsNullOrWhiteSpace(source.QueryAttributes.GetValueOrDefault("ondel")))
            throw new ApiException(422, "invoice_delete_source",
                "Ta definicja usuwania pozycji wymaga obsługi swojego źródła.");
        var path = catalog.ResolveScript(plan.Form.Module, file);
        // Both paths are normalised with GetFullPath before a case-insensitive compare, so a
        // relative form such as "../04_faktury/..." resolves to the same file.
        var knownPath = Path.GetFullPath(catalog.ResolveScript("04_faktury", "../04_faktury/produkty_list.pas"));
        if (!Path.GetFullPath(path).Equals(knownPath, StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "invoice_delete_source",
                "Usuwanie pozycji wymaga oryginalnego źródła faktury.");
        // Only the four delete hooks are prepared; an unsupported analysis throws its diagnostics
        // instead of running anything.
        var prepared = InvoiceFormPascalHost.CreateRuntime(pascal, null).Prepare(path,
            ["fondeletebefore", "fondelete", "fondeleteafter", "fondeleteend"]);
        if (!prepared.Analysis.IsSupported)
            throw new PascalRuntimeException(prepared.Analysis.Diagnostics);
        var id = row.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Captured before any hook runs, so the audit reflects the state scripts started from.
        var captured = await LegacyRecordAudit.CaptureAsync(c, tx, info.Database, false, ct);
        var runs = new List<HookRun>();
        Run($"f{source.Name}_Del", [""], ref parent, plan, ref runs, ref file);
        Run(prepared, "fondeletebefore", [], ref parent, ref runs, ref file);
        Run($"fondeletebefore_{source.Name}", [], ref parent, plan, ref runs, ref file);
        Run(prepared, "fondelete", [id, ""], ref parent, ref runs, ref file);
        Run($"fondelete_{source.Name}", [id, ""], ref parent, plan, ref runs, ref file);
        // Matching both the line id and the open document id means a line moved to another
        // invoice, or already gone, affects zero rows and gives a 409. The database name goes
        // through Identifier, and the values are parameters.
        await using var delete = DatabaseSession.Command(c, tx,
            $"DELETE FROM {DatabaseSession.Identifier(info.Database)}.`dk_faktury_pr` WHERE id=@id AND id_dokumentu=@parent");
        BusinessDb.AddWithValue(delete.Parameters, "@id", row.Id);
        BusinessDb.AddWithValue(delete.Parameters, "@parent", scope.RecordId);
        if (await delete.ExecuteNonQueryAsync(ct) != 1)
            throw new ApiException(409, "invoice_rows_changed",
                "Pozycja nie należy już do otwartej faktury. Otwórz dokument ponownie.");
        // fondeleteafter and fondeleteend run only from the source script, not as table-named
        // variants from the plan.
        Run(prepared, "fondeleteafter", [id], ref parent, ref runs, ref file);
        Run(prepared, "fondeleteend", [""], ref parent, ref runs, ref file);
        // A script can mark the rollback flag or leave its own transaction depth above "0" (a
        // missing value counts as "0"); either one throws before the audit is written.
        if (parent.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
            throw PascalDatabaseHost.SourceAbortFailure(parent);
        if (parent.HostValues.GetValueOrDefault("database:sourceTransactionDepth", "0") != "0")
            throw new ApiException(422, "source_transaction_open",
                "Źródłowe usuwanie nie zakończyło transakcji. Zmiany wycofano.");
        // The user is checked only after the DELETE has run on tx, so a missing login throws at
        // this point.
        var user = database.AdministrationUser ??
            throw new ApiException(401, "form_login_required", "Zaloguj się przed usunięciem pozycji.");
        await LegacyRecordAudit.RecordAsync(c, tx, info.Database, captured, user, scope.BranchId,
            "dk_faktury_pr", id, "sprzedaz", false, true, ct, 3, default);
        return runs;
    }
}
