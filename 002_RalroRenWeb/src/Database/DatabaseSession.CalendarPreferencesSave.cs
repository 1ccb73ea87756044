/*
 * Saves calendar settings inside the caller's open transaction. It resolves the workspace login,
 * prepares dk_configs through WorkspaceSchema, locks the existing calendar rows and rereads the
 * current preferences. It then writes the shared grid values and the per-user agenda view through
 * PutCalendarAsync and returns a fresh read. Any failure rolls the transaction back and rethrows.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Columns;
using Excel = ExcelDataReader;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    public async Task<CalendarPreferences> SaveCalendarPreferencesAsync(
        DbConnection c, DbTransaction transaction, ConnectionInfo info, CalendarSettingsRequest request,
        CancellationToken token)
    {
        // The caller's write transaction (DatabaseSession.Forms, MutateAsync) commits the save.
        try
        {
            var login = (await WorkspaceIdentity(c, transaction, info, request.Scope, token, false)).Identity;
            await WorkspaceSchema(c, transaction, info, "dk_configs", ["id", "nazwa", "wartosc"], token, true);

            // FOR UPDATE locks every row whose name starts with a literal "calendar_" (the
            // backslash escapes the LIKE wildcard underscore), so concurrent saves queue here
            // before the revision check; the empty loop only drains the reader.
            await using (var command = Command(c, transaction, $"SELECT id FROM {Qualified(info.Database, "dk_configs")} WHERE nazwa LIKE 'calendar\\_%' FOR UPDATE"))
            await using (DbDataReader reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token))
            {
            }

            var current = await ReadCalendarPreferences(c, transaction, info, request.Scope, token);

            if (request.Grid != null)
            {
                // Current is read after the lock, so a stale Revision or a lost configure right
                // yields 409 rather than overwriting another save.
                if (!current.CanConfigure || request.Revision != current.Revision)
                {
                    throw new ApiException(409, "calendar_config_changed", "Ustawienia zmieniły się. Otwórz konfigurację ponownie.");
                }

                // Values pair with CalendarKeys by position; booleans are stored as text, e.g.
                // HideSunday true becomes "1".
                int[] values = [
                    request.Grid.Slot,
                    request.Grid.WorkhFrom,
                    request.Grid.WorkhTo,
                    request.Grid.HideSaturday ? 1 : 0,
                    request.Grid.HideSunday ? 1 : 0,
                    request.Grid.HideStatus ? 1 : 0,
                    request.Grid.StandardView ? 1 : 0
                ];
                for (var i = 0; i < CalendarKeys.Length; i++)
                    await PutCalendarAsync(CalendarName(CalendarKeys[i]), values[i].ToString(CultureInfo.InvariantCulture));
            }
            // The view is stored per user without the revision check, e.g. user 42 writes
            // calendar_agenda_dk_planner_42.
            if (request.View != null) await PutCalendarAsync("calendar_agenda_dk_planner_" + login.User.Id, request.View);

            // Reread so the returned Revision reflects these writes.
            CalendarPreferences value = await ReadCalendarPreferences(c, transaction, info, request.Scope, token);
            return value;
        }
        catch
        {
            // CancellationToken.None keeps a cancelled token from skipping the rollback.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }

        async Task PutCalendarAsync(string name, string value)
        {
            // An existing row decides UPDATE versus INSERT; the BINARY comparison matches the name
            // case-sensitively.
            var row = await CalendarRow(c, transaction, info, name, token);
            await using DbCommand command = Command(
                c,
                transaction,
                row is null
                    ? "INSERT INTO " + Qualified(info.Database, "dk_configs") + "(nazwa,wartosc) VALUES(@name,@value)"
                    : "UPDATE " + Qualified(info.Database, "dk_configs") +
                      " SET wartosc=@value WHERE id=@id AND BINARY nazwa=BINARY @name");
            BusinessDb.AddWithValue(command.Parameters, "@name", name);
            BusinessDb.AddWithValue(command.Parameters, "@value", value);
            if (row is not null) BusinessDb.AddWithValue(command.Parameters, "@id", row.Value.Id);
            await command.ExecuteNonQueryAsync(token);
        }
    }
}
