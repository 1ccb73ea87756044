/*
 * Builds a deferred reader that loads the additional-fields state for a form session, and compares
 * script hashes with pending or prepared ones. The reader checks access, reads the field
 * definitions for the form's table, then adds write permission, a field limit and panel choices.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private Func<DbConnection, DbTransaction, ConnectionInfo, CancellationToken, Task<AdditionalFieldsState>> AdditionalFieldsStateReader(FormSessions.Lease lease, LicenseStatus? license)
    {
        return async (c, tx, info, token) =>
        {
            var layout = await RequireAdditionalFieldsAsync(lease, license, c, tx, info, token);
            var definitions = await AdditionalFieldDefinitions.ReadAsync(c, tx, info, lease.Plan.Form.Table, token);
            var current = definitions.State;
            // Writing starts allowed only when the form context isn't read-only and the license is
            // either absent or not read-only.
            var canWrite = !IsReadOnlyForm(lease.Context) && (license is null || !license.ReadOnly);
            try
            {
                // A failed permission check only turns writing off; it doesn't fail the whole
                // read.
                _database.RequireWritePermission(_configuration, info, true);
            }
            catch (ApiException)
            {
                canWrite = false;
            }
            var state = current with { CanWrite = canWrite, MaximumFields = AdditionalFieldsLimit(license) };
            // Panel choices are offered only when placement is supported; otherwise the list stays
            // empty.
            IReadOnlyList<AdditionalFieldPanel> panels = current.SupportsPanelPlacement
                ? SourceAdditionalFields.PanelChoices(layout, lease.Plan.Layout)
                : Array.Empty<AdditionalFieldPanel>();
            state = state with { Panels = panels };
            return state;
        };
    }

    /// <summary>
    /// A key missing from Scripts yields null, so it counts as different unless the pair's value is
    /// also null.
    /// </summary>
    private static bool DiffersFromPending(ChildSourcePending pending, KeyValuePair<string, string> pair)
        => pending.Scripts.GetValueOrDefault(pair.Key) != pair.Value;

    private static bool DiffersFromScript(PascalPreparedScript script, KeyValuePair<string, string> pair)
        => script.SourceHashes.GetValueOrDefault(pair.Key) != pair.Value;
}
