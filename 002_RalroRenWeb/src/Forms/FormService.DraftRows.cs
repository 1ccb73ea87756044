using System.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private async Task ApplyDraftRowsAsync(
        SourceFormDraft draft, LicenseStatus? license, System.Data.Common.DbConnection c,
        System.Data.Common.DbTransaction tx, ConnectionInfo info, CancellationToken ct)
    {
        // With no stored rows there is nothing to re-link, so a missing licence is tolerated in
        // that case.
        if (draft.StoredRows.Count == 0) return;
        if (license is null)
        {
            throw SourceFormDraft.Failure("Brak bieżącej licencji powiązania istniejących rekordów.");
        }

        var layout = new LegacyFormLayoutCatalog(catalog).Get(draft.Module, draft.FormKey);
        draft.RequireCurrent(layout);
        // Rows sharing table, fingerprint, selection index and retained flag are checked as one
        // group, so each group's source is resolved once.
        foreach (var group in draft.StoredRows.GroupBy(row =>
                     (row.Table, row.Fingerprint, row.SelectionIndex, row.Retained)))
        {
            // Single throws if the layout no longer has exactly one table with the stored name.
            var source = layout.ShowTables.Single(table => table.Name == group.Key.Table);
            if (group.Key.Retained)
            {
                var binding = draft.Bindings.Single(item => item.Source == source.Name);
                var user = RequireRetainedDraftUser();
                // Retained rows must still be retainable, carry the binding's current fingerprint
                // and belong to the current user.
                if (!SourceUnsavedChildren.RetainsStoredRows(source) ||
                    binding.Fingerprint != group.Key.Fingerprint || group.Any(row => row.Owner != user))
                {
                    throw SourceFormDraft.Failure("Zmieniono źródło lub właściciela zachowanych pozycji formularza.");
                }

                await database.RequireTableAllowedAsync(binding.Table, ct, true);
                continue;
            }

            var select = SourceWdbTableSelect.Read(source.QueryAttributes.GetValueOrDefault("onselect"));
            // Insert-mode selections are rejected because these rows link to records that already
            // exist.
            if (select is null || select.Insert || !select.Matches(source, true))
            {
                throw SourceFormDraft.Failure("Źródłowe powiązanie istniejących rekordów zmieniło się.");
            }

            var target = WdbSelectionTarget(draft.Module, source, select, license).Item1;
            var selection = SelectionTarget(
                target with { TargetFingerprint = group.Key.Fingerprint }, license, group.Key.SelectionIndex, false);
            if (PhysicalSelectionIdentity(selection))
            {
                RequirePhysicalSelectionIdentity(selection, select.WriteTable, true);
                // Empty keys would collapse in the semicolon-joined key list, so they are rejected
                // first.
                if (group.Any(row => string.IsNullOrEmpty(row.Key)))
                {
                    throw JoinedSelectionKey.Changed();
                }

                await RequireSelectionRow(c, tx, info, selection, string.Join(';', group.Select(row => row.Key)), ct);
                continue;
            }

            if (selection.Table != select.WriteTable || group.Any(row => row.Keys is null))
            {
                throw JoinedSelectionKey.Changed();
            }

            var plan = await SelectionProjection(c, tx, info, selection, ct, false, false, true, false);
            await ReadWdbJoinedRows(c, tx, info, selection, plan,
                group.Select(row => row.Keys).ToArray(), Array.Empty<string>(), ct, true);
        }
    }
}
