/*
 * Replaces the tables and views of the connection's current database with those staged from a
 * backup, while holding a server lock for that database. ReplaceDatabase builds the backup in a
 * scratch schema through the populate callback. It then checks that every staged object, and every
 * current object it replaces, is a view or an InnoDB table. Next it renames the old objects aside,
 * renames the staged tables in and recreates the staged views. A failure before the exchange drops
 * the working schemas; a failure during it tries to undo the renames, and if the undo cannot be
 * confirmed, both working schemas are kept and recovery is reported as required.
 */
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups : IDisposable
{
    /// <summary>The application's user table; restoring it signs the users out.</summary>
    private const string ApplicationUsersTable = "dk_users";

    /// <summary>
    /// The caller supplies the scratch name, which also prefixes the schema that receives replaced
    /// objects and the working names of replaced views. When plan is given, it adds migration
    /// warnings and the row total of the result.
    /// </summary>
    private async Task<DatabaseRestoreResult> ReplaceDatabase(
        DbConnectionRequest settings,
        PreparedSqlBackup? sqlBackup,
        string scratch,
        Func<MySqlConnection, CancellationToken, Task> populate,
        CancellationToken ct,
        MigrationPreparedRestore? plan = null)
    {
        await using var root = BackupConnection(settings);
        await root.OpenAsync(ct);
        await using (var identity = new MySqlCommand("SELECT DATABASE(),@@lower_case_table_names", root))
        {
            string target;
            StringComparer comparer;
            await using (var reader = await identity.ExecuteReaderAsync(ct))
            {
                // A connection with no selected database, or one opened on a system database, is
                // refused before anything is created.
                if (!await reader.ReadAsync(ct) || reader.IsDBNull(0) || SystemDatabase(reader.GetString(0)))
                    throw new ApiException(403, "restore_target_invalid", "Serwer nie potwierdził otwartej bazy użytkownika.");
                target = reader.GetString(0);
                // A lower_case_table_names value of 0 means the server compares table names
                // case-sensitively, so every name set and lookup below follows the same rule.
                comparer = reader.GetInt32(1) == 0
                    ? StringComparer.Ordinal
                    : StringComparer.OrdinalIgnoreCase;
            }
            await using var lockCommand = new MySqlCommand("SELECT GET_LOCK(@name,0)", root);
            // The lock name is the 64-character hex SHA-256 of the upper-cased target, so case
            // variants of one database share a lock. With a timeout of 0, a second restore fails
            // at once with 409 instead of waiting.
            lockCommand.Parameters.AddWithValue("@name", Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("Meteoryt restore:" + target.ToUpperInvariant()))));
            if (Convert.ToInt32(await lockCommand.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture) != 1)
                throw new ApiException(409, "restore_in_progress",
                    "Trwa odtwarzanie tej bazy. Poczekaj na jego zakończenie.") { IsValidation = true };

            string temporary = scratch + "_old";
            bool scratchCreated = false;
            bool temporaryCreated = false;
            bool exchanging = false;
            var migrationWarnings = plan?.Warnings ?? [];
            // ToList makes a new list, so warnings added below do not change the plan's own
            // collection.
            var warnings = migrationWarnings.ToList();
            int renamed = 0;
            bool restoredApplicationUsers = false;
            List<RestoreView> views = [];
            List<string> droppedViews = [];
            try
            {
                await ExecuteAsync(root,
                    "CREATE DATABASE " + DatabaseSession.Identifier(scratch) +
                    " CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci", ct);
                scratchCreated = true;
                await populate(root, ct);
                var availableObjects = await RestoreObjectsAsync(root, scratch, comparer, ct);
                var current = await RestoreObjectsAsync(root, target, comparer, ct);
                var objects = availableObjects;
                // An older SQL backup that holds only the structure of dk_attachments would
                // replace the live table with an empty one. That table is therefore dropped from
                // the staged set, is never renamed, and keeps its rows in the open database.
                if (sqlBackup != null && !sqlBackup.IncludesAttachmentRows
                    && current.ContainsKey("dk_attachments") && objects.Remove("dk_attachments"))
                    warnings.Add("Starsza kopia zawiera tylko strukturę tabeli dk_attachments. "
                                 + "W pliku nie ma jej rekordów ani danych binarnych. "
                                 + "Zachowano rekordy z otwartej bazy.");
                if (objects.Count == 0)
                    throw new ApiException(422, "restore_empty", "Kopia nie zawiera tabel ani widoków, które można odtworzyć w otwartej bazie.") { IsValidation = true };
                var tables = objects.Values.Where(o => o.Kind == "BASE TABLE").ToArray();
                var names = objects.Keys.Where(current.ContainsKey).ToHashSet(comparer);
                // Any other object kind or table engine stops the restore here, before the target
                // has been touched.
                if (objects.Values.Concat(objects.Keys.Where(current.ContainsKey).Select(key => current[key]))
                    .Any(o => o.Kind != "VIEW" && (o.Kind != "BASE TABLE" || !o.Engine.Equals("InnoDB", StringComparison.OrdinalIgnoreCase))))
                    throw new ApiException(422, "restore_target_engine", "Podmiana tabel w istniejącej bazie wymaga tabel InnoDB.") { IsValidation = true };
                await ValidateRenameAsync(root, scratch, tables.Select(o => o.Name).ToHashSet(comparer), ct);
                await ValidateRenameAsync(root, target, names, ct);
                foreach (var view in objects.Values.Where(o => o.Kind == "VIEW"))
                    views.Add(await ReadStagedViewAsync(root, scratch, target, view.Name, ct));
                await ExecuteAsync(root, $"CREATE DATABASE {DatabaseSession.Identifier(temporary)}", ct);
                temporaryCreated = true;
                await ExecuteAsync(root, "SET SESSION lock_wait_timeout=20", ct);
                var rename = new List<(string Source, string Temporary)>();
                // Each current object with a staged counterpart is moved aside. Tables go to the
                // temporary schema; views stay in the target, renamed to scratch_v0, scratch_v1
                // and so on, and are listed for dropping after success.
                foreach (var existing in objects.Keys.Where(current.ContainsKey).Select(key => current[key]))
                {
                    string temp = SqlName(temporary, existing.Name);
                    if (existing.Kind == "VIEW")
                    {
                        temp = SqlName(target, scratch + "_v" + droppedViews.Count);
                        droppedViews.Add(temp);
                    }
                    rename.Add((SqlName(target, existing.Name), temp));
                }
                // Staged tables move in after the old ones are out of the way; staged views are
                // not renamed but recreated from their definitions below.
                rename.AddRange(tables.Select(o => (SqlName(scratch, o.Name), SqlName(target, o.Name))));
                List<string> restored = [];
                // This is the last cancellation point; once exchanging is set, the statements run
                // without the token.
                ct.ThrowIfCancellationRequested();
                exchanging = true;
                if (rename.Count > 0) await RenameAsync(root, rename);
                try
                {
                    var pendingViews = new List<RestoreView>(views);
                    // Views are created in passes because one may read another that does not exist
                    // yet. While other views remain, a 1146 or 1356 error defers the view to the
                    // next pass. For example, with A reading B, pass one skips A and creates B,
                    // and pass two creates A. The counter counts views created in a pass; a pass
                    // that creates none throws.
                    while (pendingViews.Count > 0)
                    {
                        int viewDependencyAttempts = 0;
                        foreach (var view in pendingViews.ToArray())
                        {
                            // Each view is created under the collation recorded when it was read
                            // from the scratch schema.
                            await ExecuteAsync(root, "SET SESSION collation_connection=@collation", CancellationToken.None, ("@collation", view.Collation));
                            try { await ExecuteAsync(root, view.Definition); }
                            catch (MySqlException ex) when ((ex.Number == 1146 || ex.Number == 1356) && pendingViews.Count > 1)
                            { continue; }
                            restored.Add(SqlName(target, view.Name));
                            pendingViews.Remove(view);
                            viewDependencyAttempts++;
                        }
                        if (viewDependencyAttempts == 0)
                            throw new ApiException(422, "restore_view_dependency",
                                $"Nie można odtworzyć zależności widoków: {string.Join(", ", pendingViews.Select(view => view.Name))}");
                    }
                }
                catch (Exception)
                {
                    // Rollback drops the views created so far, then applies the renames in reverse
                    // order with source and destination swapped, so staged tables return to
                    // scratch and old objects return to the target.
                    if (restored.Count > 0)
                        await ExecuteAsync(root, "DROP VIEW " + string.Join(',', restored));
                    if (rename.Count > 0)
                        await RenameAsync(root, rename.AsEnumerable().Reverse().Select(move => (move.Temporary, move.Source)));
                    // This is cleared only after the rollback finishes. An exception inside the
                    // rollback leaves it set, so the outer handler reports recovery required and
                    // the working schemas are kept.
                    exchanging = false;
                    throw;
                }
                exchanging = false;
                renamed = tables.Length;
                restoredApplicationUsers = tables.Any(o => comparer.Equals(o.Name, ApplicationUsersTable));
            }
            catch (Exception outcome) when (exchanging)
            {
                // Reached when the rename itself fails or its undo does not complete, leaving the
                // target's state unconfirmed.
                throw new ApiException(502, "restore_recovery_required",
                    $"Nie potwierdzono podmiany bazy {target}. Zachowano obiekty robocze {scratch} i {temporary}. Sprawdź stan bazy przed ponowieniem.", outcome);
            }
            catch (MySqlException ex)
            {
                // Reached only for SQL errors raised before the exchange or after a completed
                // rollback, when the current tables are back in place.
                throw new ApiException(422, "restore_sql_access",
                    "Nie udało się przygotować odtwarzania. Sprawdź uprawnienia SQL do tworzenia i podmiany tabel oraz schematów roboczych. Bieżące tabele nie zostały zastąpione.", ex) { IsValidation = true };
            }
            finally
            {
                // After success, the temporary schema holds the replaced tables and is dropped
                // here. A failed drop only adds a warning.
                if (!exchanging)
                try
                {
                    if (temporaryCreated) await ExecuteAsync(root, "DROP DATABASE " + DatabaseSession.Identifier(temporary));
                    if (scratchCreated) await ExecuteAsync(root, "DROP DATABASE " + DatabaseSession.Identifier(scratch));
                }
                catch (MySqlException) { warnings.Add($"Nie udało się usunąć schematów roboczych {scratch} lub {temporary}."); }
            }
            // Old views renamed aside in the target are dropped only on success, since any
            // exception leaves the method before this point.
            if (droppedViews.Count > 0)
                try { await ExecuteAsync(root, "DROP VIEW " + string.Join(',', droppedViews)); }
                catch (MySqlException) { warnings.Add("Nie udało się usunąć roboczych widoków po odtworzeniu."); }
            // Rows totals the source row counts from the plan and is 0 without one.
            return new DatabaseRestoreResult(target, false, true, renamed, views.Count, warnings)
            {
                Protocol = settings.Protocol,
                Rows = plan?.Tables.Values.Sum(table => table.Source.Rows) ?? 0,
                ApplicationUsersRestored = restoredApplicationUsers
            };
        }
    }
}
