/*
 * Runs a parent form's onafteradd hook after a child row is added through a SaveForm command.
 * SavesParent recognises the command text. AfterAdd finds the parent's show-table declaration by
 * source identity, reads its hook name, and runs that hook against the parent context in each
 * prepared script that declares it, recording every run. A "false" result stops at once with that
 * run's messages; a declared hook that no script runs is an error, while an empty declaration does
 * nothing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Uses legacy DataTable.SaveForm to accept a row only after the parent's onafteradd; false rolls it back.</summary>
public static class SourceTableActions
{
    /// <summary>
    /// Matches "SaveForm", "SaveForm()" or "saveform ( ) ;", case-insensitive after trimming; the
    /// 100-character limit is checked before trimming.
    /// </summary>
    internal static bool SavesParent(string command) =>
        command.Length <= 100 && Regex.IsMatch(command.Trim(), @"\ASaveForm\s*(?:\(\s*\))?\s*;?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Calls the required parent hook in its isolated instance after SaveForm(). No fallback for unsigned, byref or non-text signatures.</summary>
    public static void AfterAdd(FormLifecyclePlan parentPlan, string sourceIdentity, PascalExecutionContext parent, string childId, List<HookRun> runs)
    {
        LegacyFormShowTable table = parentPlan.Layout.ShowTables.SingleOrDefault(t => t.SourceIdentity == sourceIdentity)
            ?? throw new ApiException(409, "child_source_changed", "Deklaracja tabeli nie należy do źródeł otwartego formularza.");
        // A missing attribute becomes an empty string, so the next line returns without running
        // anything.
        string? hook = table.QueryAttributes.GetValueOrDefault("onafteradd", "")?.Trim();
        if (string.IsNullOrWhiteSpace(hook)) return;
        if (parent.TableName != parentPlan.Form.Table) throw Unsupported();
        // Leading percent signs are stripped: "%OnAfter" becomes "OnAfter".
        string name = hook.TrimStart('%');
        if (!FormCatalog.ValidIdentifier(name)) throw Unsupported();
        bool found = false;
        foreach (FormPreparedScript script in parentPlan.Scripts)
        {
            // Each script is prepared for this one hook, and scripts that do not declare it are
            // skipped.
            PascalPreparedScript prepared = script.Script.ForHooks([name]);
            if (!prepared.HookSignatures.TryGetValue(name, out PascalHookSignature? signature)) continue;
            // The hook takes at most one by-value string parameter; other signatures remain visibly unsupported.
            if (!prepared.Analysis.IsSupported || signature.Parameters.Count > 1 || signature.Parameters.Any(p => p.ByReference || !p.Type.Equals("string", StringComparison.OrdinalIgnoreCase))) throw Unsupported();
            // The message count is taken before the run, so a rejection reports only this run's
            // messages.
            int before = parent.Messages.Count;
            // childId is the sole argument when the hook takes one parameter.
            PascalExecutionResult result = prepared.Execute(name, parent, signature.Parameters.Count == 0 ? [] : [childId]);
            found |= result.HookFound;
            runs.Add(new(name, script.Name, result.Result));
            if (result.Result.Equals("false", StringComparison.OrdinalIgnoreCase))
                throw ApiUserMessages.HookRejected(parent.Messages.Skip(before), "Źródłowa akcja tabeli zablokowała dodanie rekordu.");
        }
        if (!found) throw new ApiException(422, "child_afteradd_missing", "Nie znaleziono źródłowej funkcji onafteradd: " + name);
    }

    private static ApiException Unsupported() => new(422, "child_afteradd_unsupported", "Deklaracja onafteradd wymaga obsługi źródłowej komendy lub sygnatury.");
}
