using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private async Task<SourceNavigationFormBinding> CreateNavigationFormBindingAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        FormNavigationOrigin origin, NavigationItem item, NavigationFormId plan,
        LicenseStatus license, CancellationToken token)
    {
        // Parametry klikniętego wiersza listy (klucz natywny i wybór z listy).
        var newFormRequest = plan.Id == "0";
        // A new form (id "0") must not carry the clicked row's key, otherwise it would open bound
        // to an existing record.
        if (newFormRequest && origin.SourceRow != null)
            throw SourceNavigationFormIdentity.Bad(
                "Nowy formularz nie może przejąć klucza klikniętego istniejącego rekordu.");
        SourceListRow sourceRow;
        if (newFormRequest)
            sourceRow = new SourceListRow("0", "0");
        else if (origin.SourceRow != null)
            sourceRow = origin.SourceRow;
        else if (plan.Required(item))
            throw SourceNavigationFormIdentity.Bad(
                "Lista z fieldid wymaga wskazania konkretnego wiersza. Odśwież listę i otwórz go ponownie.");
        else
            sourceRow = new SourceListRow(plan.Id, plan.Id);
        // Every path must end with the row's physical id equal to the planned id. For a new form
        // both are "0".
        if (sourceRow.PhysicalId != plan.Id)
            throw SourceNavigationFormIdentity.Bad("Wiersz źródłowy nie odpowiada wybranemu rekordowi.");

        if (origin.SelectedIds == "*")
            throw SourceNavigationFormIdentity.Bad(
                "Ten formularz wymaga jawnego wyboru do 500 pozycji listy.");

        // Wielokrotny wybór z natywnym kluczem wymaga konkretnych wierszy źródłowych.
        if (item.SourceProjection?.NativeIdentity != null && origin.SourceRows == null &&
            origin.SelectedIds?.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Any(value => value != plan.Id) == true)
            throw SourceNavigationFormIdentity.Bad(
                "Wybór wielu pozycji z fieldid wymaga ich konkretnych kluczy źródłowych.");

        // Explicit source rows win. Plain selected ids become rows only when there is no native
        // key, because with a native key the physical and native ids can differ. Otherwise the
        // selection is just the clicked row, or empty for a new form.
        IReadOnlyList<SourceListRow> selection = origin.SourceRows ??
            (item.SourceProjection?.NativeIdentity == null && origin.SelectedIds != null ?
                origin.SelectedIds.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Distinct(StringComparer.Ordinal)
                    .Select(value => new SourceListRow(value, value))
                    .ToArray() :
                (newFormRequest ? Array.Empty<SourceListRow>() : [sourceRow]));
        var selected = selection.ToArray();
        // The 500 cap is checked after duplicates are removed, so repeated ids do not count twice.
        if (selected.Length > 500)
            throw SourceNavigationFormIdentity.Bad(
                "Formularz obsługuje do 500 konkretnych pozycji listy.");
        // The "0" placeholder of a new form is not checked as numeric. Every other source row and
        // every selected row is.
        if (!newFormRequest)
            SourceNavigationFormIdentity.Numeric(sourceRow.NativeId);
        foreach (var selectedRow in selected)
            SourceNavigationFormIdentity.Numeric(selectedRow.NativeId);

        // The login check comes after all row validation, so malformed input is reported before a
        // missing session.
        var pageSession = _applicationSession ?? throw new ApiException(
            401, "form_login_required", "Zaloguj się do aplikacji.");
        var sessionScope = new FormSessionScope(
            info.ConnectedAt, pageSession.User.Id, pageSession.Branch?.Id,
            pageSession.LoggedInAt, item.Module, item.Table + ":" + item.Variant, plan.Id);
        var requested = new SourceNavigationFormBinding(
            item.Module, item.Menu, item.Name, item.SourceFingerprint ?? "", plan, sourceRow,
            selected, origin.Panels, newFormRequest ? "0" : "", sessionScope, newFormRequest,
            false, null);

        return await RequireNavigationFormIdentityAsync(
            c, tx, info, item, requested, license, token, false);
    }

    private async Task MaterializeNavigationProgressColumnsAsync(
        DbConnection c, DbTransaction tx, ConnectionInfo info,
        NavigationItem item, SourceListRow item2, RowPreview data, CancellationToken token)
    {
        if (item.SourceProjection == null || item.SourceProjection.DateProgress.Count == 0) return;
        var source = item.SourceProjection;
        var resolved = new Dictionary<string, int>();
        var indices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, index) in data.Columns.Select((column, index) => (column, index)))
            indices.TryAdd(column, index);
        var plans = new Dictionary<string, Dictionary<string, int>>();
        var warnings = new Dictionary<string, string>();
        int Index(SourceDateProgress progress, string name)
        {
            // Resolved indices are cached by the dependency name as passed in, before alias
            // translation, so a later lookup of the same name skips alias and suffix matching.
            if (resolved.TryGetValue(name, out var existing)) return existing;
            var original = name;
            if (source.Aliases.TryGetValue(name, out var canonical)) name = canonical;
            if (indices.TryGetValue(name, out var found) || indices.TryGetValue(name.Split('.')[^1], out found))
                return resolved[original] = found;
            // Fallback for a dependency not present as a column: look for exactly one alias whose
            // last dotted segment matches it, pointing at a non-progress column. No match or
            // several distinct columns both fail with 422.
            var native = source.Aliases
                .Where(pair => !source.DateProgress.ContainsKey(pair.Value) &&
                    pair.Key.Split('.')[^1].Equals(original, StringComparison.OrdinalIgnoreCase) &&
                    indices.ContainsKey(pair.Value))
                .Select(pair => indices[pair.Value]).Distinct().ToArray();
            if (native.Length == 1) return resolved[original] = native[0];
            throw new ApiException(422, "navigation_progress_dependency", native.Length > 1 ?
                $"Postęp czasu {progress.Name}: niejednoznaczne pole {original}." :
                $"Postęp czasu {progress.Name}: brakuje pola {original}.");
        }
        IReadOnlyList<object> Materialize(IReadOnlyList<object> row)
        {
            var updated = row.ToArray();
            foreach (var (name, progress) in source.DateProgress)
            {
                // Progress columns absent from the preview, already warned, or with a warned
                // declared dependency are left untouched.
                if (!indices.TryGetValue(name, out var target) ||
                    data.ColumnWarnings.ContainsKey(name) ||
                    progress.Dependencies.Any(data.ColumnWarnings.ContainsKey)) continue;
                // Progress expressions are resolved once per grid.
                if (!plans.TryGetValue(name, out var inputs))
                    plans[name] = inputs = progress.Dependencies.ToDictionary(
                        n => n.Split('.')[^1], n => Index(progress, n), StringComparer.OrdinalIgnoreCase);
                // A dependency column that carries a warning yields null for this progress value
                // instead of a stale or partial computation, and the column gets its own warning.
                if (inputs.Values.Any(index => data.ColumnWarnings.ContainsKey(data.Columns[index])))
                {
                    updated[target] = null;
                    warnings[name] = $"Postęp czasu {progress.Name}: niedostępne pole daty. Sprawdź " +
                        "ostrzeżenia kolumn źródłowych.";
                    continue;
                }
                updated[target] = progress.Evaluate(
                    reference => row[inputs[reference]], DateTime.Today)
                    .ToString(CultureInfo.InvariantCulture);
            }
            return updated;
        }
        // Warnings are collected during the row pass and applied only afterwards, so the checks at
        // the top of Materialize see only the source warnings, not ones added while filling rows.
        for (var index = 0; index < data.Rows.Count; index++)
            data.Rows[index] = Materialize(data.Rows[index]);
        foreach (var (name, warning) in warnings)
            data.ColumnWarnings[name] = warning;
    }
}
