/*
 * Runs the guarded database operations that the Pascal host exposes for historical schema
 * conversion, allow-listed info reads, mail attachment reads, sender blacklisting and queuing
 * outgoing mail. The schema methods check scope inside a synchronous DatabaseOperation and then,
 * only when the planned change is needed, await the caller's rebuild delegate with a
 * SourceSchemaRebuild describing it. Blacklisting keeps state across calls:
 * BindSourceMailBlacklist records the allowed senders, SetSourceMailBlacklist inserts an address
 * and marks it pending, BlacklistRoutineArguments and TryMoveBlacklistedMail substitute that
 * address and run the folder move for it, and RequireCompletedMailBlacklist rejects a move left
 * pending. Mail queuing checks mailbox ownership, text limits and recipients before it inserts or
 * updates a queue row. The planner reminder path adds a flag and narrows which writes and reads
 * are allowed.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using RalroRen.Web.Schema;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// True only when the active script call site is in unit databases1 and is one of its four
    /// schema routines, compared case-insensitively; a null call site gives false.
    /// </summary>
    private bool IsHistoricalSchemaMethod()
    {
        PascalHostCallSite? site = context.ActiveHostCallSite;
        return site is not null &&
            site.UnitName.Equals("databases1", StringComparison.OrdinalIgnoreCase) &&
            (site.Routine.Equals("fbeforeopendatabase", StringComparison.OrdinalIgnoreCase) ||
             site.Routine.Equals("fopendatabase", StringComparison.OrdinalIgnoreCase) ||
             site.Routine.Equals("MigrujAddTime2DateTime", StringComparison.OrdinalIgnoreCase) ||
             site.Routine.Equals("fChangeColumnTypeALL", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Wraps one field and its target type in a case-insensitive single-entry map and hands it to
    /// RepairHistoricalColumnsAsync, discarding its 0L result, so a call that completes always
    /// reports true whether or not a rebuild ran.
    /// </summary>
    private async ValueTask<object?> ChangeHistoricalColumnAsync(
        Func<SourceSchemaRebuild, ValueTask<string>> rebuild,
        string table,
        string field,
        string target
    )
    {
        await RepairHistoricalColumnsAsync(
            rebuild,
            table,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [field] = target });
        return true;
    }

    /// <summary>
    /// Reads a timestamp migration plan for the table inside DatabaseOperation and rebuilds the
    /// table only when the plan needs it; the result is plan.HasCopies when nothing is migrated and
    /// true after a rebuild.
    /// </summary>
    private async ValueTask<object?> MigrateHistoricalTimestampsAsync(
        Func<SourceSchemaRebuild, ValueTask<string>> rebuild,
        string table
    )
    {
        SourceHistoricalTimestampMigration.Plan plan = DatabaseOperation(() =>
        {
            RequireWrite();
            // The call is refused with 403 whenever a write validator or setup authorization is
            // present or no login identity exists.
            if (writeValidator is not null || setupAuthorization is not null ||
                context.LoginIdentity is null)
            {
                throw new ApiException(403, "schema_column_conversion_scope",
                    "Migracja dat wymaga autoryzowanego otwierania bazy.");
            }
            ModuleSqlAccess.Primary?.Invoke(table);
            // The zero-row probe makes a missing or unreadable table fail here, before the
            // migration plan is read.
            using (DbCommand probe = Command("SELECT 1 FROM " + Identifier(table) + " LIMIT 0"))
            {
                // The lambda passed to DatabaseOperation is synchronous, so each async database
                // call inside it is blocked on with GetAwaiter().GetResult().
                probe.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
            }
            SourceHistoricalTimestampMigration.Plan plan =
                SourceHistoricalTimestampMigration.ReadAsync(connection, transaction,
                    info, table, cancellationToken).GetAwaiter().GetResult();
            // The rebuild boundary is checked only when data will actually change, so a table that
            // is already migrated passes without it.
            if (plan.NeedsMigration)
            {
                RequireSchemaRebuildBoundary();
            }
            // Legacy plans get an extra validation pass; an exception there ends the method before
            // any rebuild.
            if (plan.Legacy)
            {
                SourceHistoricalTimestampMigration.ValidateLegacyAsync(connection, transaction,
                    info, table, cancellationToken).GetAwaiter().GetResult();
            }
            return plan;
        });
        if (!plan.NeedsMigration)
        {
            return plan.HasCopies;
        }
        // The rebuild delegate runs outside DatabaseOperation and its string result is ignored;
        // the final true argument is the only flag set on this rebuild request.
        await rebuild(new SourceSchemaRebuild(SchemaRebuildMode.Tables, table,
            null, null, null, null, null, null, true));
        return true;
    }

    /// <summary>
    /// Parses the requested column, asks the database whether it is still missing and rebuilds the
    /// table with it added; returns false when nothing is needed and true after the rebuild.
    /// </summary>
    private async ValueTask<object?> AddHistoricalColumnAsync(
        Func<SourceSchemaRebuild, ValueTask<string>> rebuild,
        string table,
        string field,
        string type
    )
    {
        SourceHistoricalColumnAdd.Column? column = DatabaseOperation(() =>
        {
            RequireWrite();
            // Here the rebuild boundary is checked before it is known whether the column is
            // needed, so even a call that changes nothing requires it.
            RequireSchemaRebuildBoundary();
            if (writeValidator is not null || setupAuthorization is not null ||
                context.LoginIdentity is null)
            {
                throw new ApiException(403, "schema_column_add_scope",
                    "Dodanie kolumny wymaga autoryzowanego otwierania bazy.");
            }
            // Parsing follows the scope check, so an unauthorized call is refused before its field
            // and type text are examined.
            SourceHistoricalColumnAdd.Column parsed =
                SourceHistoricalColumnAdd.Parse(table, field, type);
            ModuleSqlAccess.Primary?.Invoke(table);
            // A column that is already present gives null, which becomes a false result below
            // without a rebuild.
            return SourceHistoricalColumnAdd.IsNeededAsync(connection, transaction,
                info, table, parsed, cancellationToken).GetAwaiter().GetResult()
                ? parsed : null;
        });
        if (column is null)
        {
            return false;
        }
        await rebuild(new SourceSchemaRebuild(
            SchemaRebuildMode.Tables,
            table,
            HistoricalAddedColumn: column));
        return true;
    }

    /// <summary>
    /// Plans repairs for the field-to-type map and rebuilds the table only when the plan has at
    /// least one entry; the result is 0L either way, so it does not show whether a rebuild
    /// happened.
    /// </summary>
    private async ValueTask<object?> RepairHistoricalColumnsAsync(
        Func<SourceSchemaRebuild, ValueTask<string>> rebuild,
        string table,
        IReadOnlyDictionary<string, string> columns
    )
    {
        bool needed = DatabaseOperation(() =>
        {
            RequireWrite();
            RequireSchemaRebuildBoundary();
            if (writeValidator is not null || setupAuthorization is not null ||
                context.LoginIdentity is null)
            {
                throw new ApiException(403, "schema_column_conversion_scope",
                    "Konwersja wymaga autoryzowanego otwierania bazy.");
            }
            ModuleSqlAccess.Primary?.Invoke(table);
            return SourceHistoricalColumnRepair.PlanAsync(connection, transaction,
                info, table, columns, cancellationToken).GetAwaiter().GetResult().Count != 0;
        });
        if (needed)
        {
            await rebuild(new SourceSchemaRebuild(
                SchemaRebuildMode.Tables,
                table,
                HistoricalColumns: columns));
        }
        return 0L;
    }

    /// <summary>
    /// Widens a varchar column when its current type does not satisfy the target; returns true when
    /// returnSuccess is set and 0L otherwise, whether or not a rebuild ran.
    /// </summary>
    private async ValueTask<object?> WidenHistoricalVarcharAsync(
        Func<SourceSchemaRebuild, ValueTask<string>> rebuild,
        SourceHistoricalVarcharWiden.Target target,
        bool returnSuccess = false
    )
    {
        bool needed = DatabaseOperation(() =>
        {
            if (writeValidator is not null || setupAuthorization is not null)
            {
                throw new ApiException(403, "schema_column_conversion_scope",
                    "Poszerzenie kolumny wymaga autoryzowanego otwierania bazy.");
            }
            string before = ReadHistoricalColumnType(target.Table, target.Column);
            // A column that already satisfies the target ends the operation with no rebuild and no
            // boundary check.
            if (target.IsSatisfied(before))
            {
                return false;
            }
            // A current type whose VarcharLength is 0 is not widened; the column-review exception
            // is thrown instead.
            if (SourceSchemaSql.VarcharLength(before) == 0)
            {
                throw ColumnConversionReview(target.Table, target.Column);
            }
            // The boundary and the OpenDatabaseMigrationEnabled switch are checked only after the
            // type shows that widening is possible.
            RequireSchemaRebuildBoundary();
            if (!OpenDatabaseMigrationEnabled)
            {
                throw new ApiException(403, "schema_column_conversion_scope",
                    "Poszerzenie kolumny wymaga autoryzowanego otwierania bazy.");
            }
            return true;
        });
        if (needed)
        {
            await rebuild(new SourceSchemaRebuild(
                SchemaRebuildMode.Tables,
                target.Table,
                HistoricalVarchar: target));
        }
        return returnSuccess ? true : 0L;
    }

    /// <summary>
    /// Reads one value from an allow-listed table and field: dk_company and dk_users accept any
    /// valid identifier field, while dk_oddzialy accepts only nazwa or skrot, and only with an id.
    /// Without an id the row with the lowest id is read.
    /// </summary>
    internal string ReadInfo(string table, string field, string? id = null)
    {
        if (!FormCatalog.ValidIdentifier(field) ||
            (!(table == "dk_company" || table == "dk_users") &&
             !(table == "dk_oddzialy" && (field == "nazwa" || field == "skrot") &&
               id is not null)))
        {
            throw Failure("Niepoprawne pole Info: " + table + "." + field + ".");
        }
        // A table or column that this database lacks yields an empty string, not an error.
        if (!TableExists(table) || !Columns(table).ContainsKey(field))
        {
            return "";
        }
        // Only the parsed long reaches the SQL text, so an id of " 7" gives WHERE id=7, and text
        // that does not parse is rejected before any query.
        if (id is not null && !long.TryParse(id, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out _))
        {
            throw Failure("Niepoprawna tożsamość Info.");
        }
        return Scalar("SELECT " + Identifier(field) + " FROM " + Identifier(table) +
            (id is null ? "" : " WHERE id=" + long.Parse(id, CultureInfo.InvariantCulture)) +
            " ORDER BY id LIMIT 1");
    }

    /// <summary>
    /// Returns one mail attachment, chosen by a positive message id and a non-negative attachment
    /// uid, either from the stored attachment bytes or by extracting it from the message's raw MIME
    /// data; when no row matches, an empty string comes back.
    /// </summary>
    private string NativeMailAttachment(IReadOnlyList<object?> args)
    {
        // Any size cell that does not parse as a plain non-negative integer counts as 0.
        static long Length(string value) =>
            long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long result)
                ? result : 0;
        cancellationToken.ThrowIfCancellationRequested();
        // NumberStyles.None rejects signs and spaces, so "-1" or " 5" fail here; the message id
        // must also be above 0, while uid 0 is accepted.
        if (args.Count != 2 ||
            !long.TryParse(Text(args[0]), NumberStyles.None, CultureInfo.InvariantCulture,
                out long message) || message <= 0 ||
            !long.TryParse(Text(args[1]), NumberStyles.None, CultureInfo.InvariantCulture,
                out long uid) || uid < 0)
        {
            throw new ApiException(422, "source_attachment_arguments",
                "GetAttachment wymaga dodatniego ID wiadomości i nieujemnego UID załącznika.");
        }
        // Read permission (check 6) is needed on all three mail tables; only the mail table check
        // is scoped to the message id, the others use "0".
        foreach (string table in new[] { MailTable, "dk_maildata", "dk_mailattachments" })
        {
            if (!_permissionCheck(6, table,
                    table == MailTable ? message.ToString(CultureInfo.InvariantCulture) : "0"))
            {
                throw new ApiException(403, "source_attachment_forbidden",
                    "GetAttachment: brak prawa odczytu danych poczty. Tabela: " + table + ".");
            }
        }
        // The 8,000,000-byte cap is applied in SQL, where oversized blobs come back as NULL
        // instead of being sent, and again below on the reported sizes.
        const int maximum = 8_000_000;
        // Column order: 0 file name, 1 raw message data size, 2 stored attachment size, 3 message
        // bytes only when no attachment bytes are stored and the data fits the cap, 4 attachment
        // bytes only when they fit the cap.
        string sql =
            "SELECT ma.nazwa_pliku, OCTET_LENGTH(md.rawbody), OCTET_LENGTH(ma.rawbody), " +
            "CASE WHEN IFNULL(OCTET_LENGTH(ma.rawbody),0)=0 AND OCTET_LENGTH(md.rawbody)<=" +
            maximum.ToString(CultureInfo.InvariantCulture) + " THEN CAST(md.rawbody AS BINARY) " +
            "ELSE NULL END, CASE WHEN OCTET_LENGTH(ma.rawbody)<=" +
            maximum.ToString(CultureInfo.InvariantCulture) +
            " THEN CAST(ma.rawbody AS BINARY) ELSE NULL END " +
            "FROM dk_mails m LEFT JOIN dk_maildata md ON m.id=md.idmsg LEFT JOIN " +
            "dk_mailattachments ma ON ma.idmsg=md.id WHERE m.id=@attachment_message AND " +
            "ma.uid=@attachment_uid LIMIT 1";
        PascalTableObject cursor = QueryBinaryParameters(sql, 1, 0,
            [("@attachment_message", message), ("@attachment_uid", uid)]);
        try
        {
            if (cursor.End)
                return "";
            // Despite its name, filename holds the raw message data size from column 1; raw holds
            // the stored attachment size from column 2.
            long filename = Length(cursor.Cell(1));
            long raw = Length(cursor.Cell(2));
            // With no message data nothing is returned, and this check comes before the
            // stored-bytes path.
            if (filename == 0)
                return "";
            // Example: a stored attachment of 9,000,000 bytes is over the cap, so the size error
            // is thrown instead of treating the NULL column 4 as empty content.
            if (raw > maximum)
            {
                throw SourceLegacyMailAttachment.Size();
            }
            // Stored attachment bytes take priority over parsing the message again.
            if (raw > 0)
            {
                return SourceLegacyMailAttachment.Cached(cursor.BinaryCell(4) ?? []);
            }
            // Reached only when no attachment bytes are stored; the message data must then fit the
            // cap, since column 3 is NULL above it.
            if (filename > maximum)
            {
                throw SourceLegacyMailAttachment.Size();
            }
            return SourceLegacyMailAttachment.Mime(cursor.BinaryCell(3) ?? [], cursor.Cell(0),
                cancellationToken);
        }
        finally
        {
            // The cursor is freed on every path, including the early returns and the size errors.
            cursor.InvokeMember("Free");
        }
    }

    /// <summary>
    /// True only while the active call site is PrzeniesCzarnaLista in unit poczta_list; the
    /// selection check in SetSourceMailBlacklist and the move in TryMoveBlacklistedMail both
    /// require it.
    /// </summary>
    private bool IsBlacklistRoutine
    {
        get
        {
            PascalHostCallSite? site = context.ActiveHostCallSite;
            return site is not null &&
                site.UnitName.Equals("poczta_list", StringComparison.OrdinalIgnoreCase) &&
                site.Routine.Equals("PrzeniesCzarnaLista", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Set only by TryMoveBlacklistedMail once its update has run, even if that update moved no
    /// rows.
    /// </summary>
    internal bool SourceMailBlacklistChanged { get; private set; }

    internal void BindSourceMailBlacklist(IReadOnlyList<string> ids, bool administrator)
    {
        _blacklistAdministrator = administrator;
        string[] parameters = ids.Select((_, index) => "@mail" + index.ToString(
            CultureInfo.InvariantCulture)).ToArray();
        string where = "SELECT od_email FROM dk_mails WHERE id IN (" + string.Join(',', parameters) +
            ")" + (administrator ? "" : " AND EXISTS(SELECT 1 FROM dk_mailbox WHERE dk_mailbox.id=" +
                "dk_mails.idm AND dk_mailbox.id_opiekun=@owner)");
        (string, object?)[] values = parameters.Select((name, index) =>
            (name, (object?)ids[index])).ToArray();
        PascalTableObject rows = QueryParameters(where, ids.Count, 0,
            administrator ? values : values.Append(("@owner", (object?)UserId)).ToArray());
        try
        {
            // Each id must match one visible row: an id in another user's mailbox, a missing id or
            // a repeated id (IN returns that row once) changes the count and yields 403.
            if (Integer(rows.GetMember("RowCount"), 0) != ids.Count)
            {
                throw new ApiException(403, "source_mail_blacklist_selection",
                    "Wybrana wiadomość należy do niedostępnej skrzynki.");
            }
            HashSet<string> senders = new(StringComparer.Ordinal);
            while (!rows.End)
            {
                // Each sender goes through BlacklistAddress, so one malformed sender rejects the
                // whole selection with 422 and leaves the earlier sender set in place.
                senders.Add(BlacklistAddress(rows.Cell(0)));
                rows.InvokeMember("Next");
            }
            _blacklistSenders = senders;
        }
        finally
        {
            rows.InvokeMember("Free");
        }
    }

    /// <summary>
    /// Throws 422 while an address set by SetSourceMailBlacklist still waits for
    /// TryMoveBlacklistedMail; SetSourceMailBlacklist calls it too, so a second address cannot be
    /// set before the first is moved.
    /// </summary>
    internal void RequireCompletedMailBlacklist()
    {
        if (_pendingBlacklistMove is not null)
        {
            throw new ApiException(422, "source_mail_blacklist_flow",
                "Skrypt czarnej listy nie zakończył przenoszenia wiadomości. Zmiany wycofano.");
        }
    }

    /// <summary>
    /// While a move is pending, a one-argument call to fnc_wygrzeb_maila in functions_wspolne gets
    /// the pending address followed by a space as its argument; any other routine, argument count
    /// or state passes args through unchanged.
    /// </summary>
    internal IReadOnlyList<object?> BlacklistRoutineArguments(
        string unit,
        string routine,
        IReadOnlyList<object?> args
    )
    {
        string? address = _pendingBlacklistMove;
        if (address is null || args.Count != 1 ||
            !unit.Equals("functions_wspolne", StringComparison.OrdinalIgnoreCase) ||
            !routine.Equals("fnc_wygrzeb_maila", StringComparison.OrdinalIgnoreCase))
        {
            return args;
        }
        IReadOnlyList<object?> normalized = [address + " "];
        return normalized;
    }

    /// <summary>
    /// Handles the script's set command: checks it, takes a per-database named lock once, inserts
    /// the normalized address unless an equal one exists and, when a selection is bound, marks the
    /// address for the mail move that follows.
    /// </summary>
    private bool SetSourceMailBlacklist(IReadOnlyList<object?> args) =>
        DatabaseOperation(() =>
    {
        if (args.Count != 2 || !Text(args[0]).Trim().Equals("set", StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(422, "source_mail_blacklist_command",
                "mailBlackList wymaga polecenia set i adresu e-mail.");
        }
        RequireWrite();
        // Permissions 6 and 1 on the blacklist table are both needed, plus a login identity and no
        // setup authorization.
        if (setupAuthorization is not null || context.LoginIdentity is null ||
            !_permissionCheck(6, BlacklistTable, "0") || !_permissionCheck(1, BlacklistTable, "0"))
        {
            throw new ApiException(403, "source_mail_blacklist_forbidden",
                "Brak prawa zapisu na czarnej liście adresów.");
        }
        string address = BlacklistAddress(Text(args[1]));
        // With a bound selection, the address must be one of the selected senders and the call
        // must come from the blacklist routine; without one, the insert statement goes through
        // ValidateWrite instead.
        if (_blacklistSenders is not null)
        {
            RequireCompletedMailBlacklist();
            if (!IsBlacklistRoutine || !_blacklistSenders.Contains(address) ||
                !_permissionCheck(2, MailTable, "0") || !_permissionCheck(6, "dk_mailbox", "0"))
            {
                throw new ApiException(403, "source_mail_blacklist_selection",
                    "Nadawca nie należy do uprawnionego zaznaczenia listy poczty.");
            }
        }
        else
        {
            ValidateWrite(BlacklistInsert);
        }
        ModuleSqlAccess.Primary?.Invoke(BlacklistTable);
        TransactionalTable(BlacklistTable);
        if (!_blacklistLockHeld)
        {
            // The lock name is the prefix plus the first 48 hex digits of the SHA-256 of the
            // database name, 62 characters in all, which stays within MySQL's 64-character limit
            // for lock names and scopes the lock to one database.
            string scope = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(info.Database)));
            using DbCommand locking = Command("SELECT GET_LOCK(@lockName,2)");
            BusinessDb.AddWithValue(locking.Parameters, "@lockName",
                "g5-mail-block-" + scope[..48]);
            // GET_LOCK waits up to 2 seconds, and a result of 0 after that wait gives 409.
            // _blacklistLockHeld makes the lock be taken at most once per host, and this method
            // does not release it.
            if (Convert.ToInt32(locking.ExecuteScalarAsync(cancellationToken).GetAwaiter().GetResult(),
                CultureInfo.InvariantCulture) != 1)
            {
                throw new ApiException(409, "source_mail_blacklist_busy",
                    "Inne okno aktualizuje czarną listę. Ponów operację.");
            }
            _blacklistLockHeld = true;
        }
        using DbCommand existing = Command("SELECT id FROM dk_blacklist WHERE " +
            "CAST(LOWER(TRIM(email)) AS BINARY)=CAST(@address AS BINARY) LIMIT 1 FOR UPDATE");
        // The match is byte-exact against the trimmed, lowercased stored email, and FOR UPDATE
        // locks the matching row, so an address already stored with other case or surrounding
        // spaces is not inserted again.
        BusinessDb.AddWithValue(existing.Parameters, "@address", address);
        if (existing.ExecuteScalarAsync(cancellationToken).GetAwaiter().GetResult() is null)
        {
            using DbCommand insert = Command(BlacklistInsert);
            BusinessDb.AddWithValue(insert.Parameters, "@address", address);
            // The write is observed with its parameter before it runs, and the new row id is
            // remembered after.
            ObserveWrite(BlacklistInsert,
                [("@address", (object?)address)]);
            insert.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
            RememberWrittenRecord(BlacklistTable, BusinessDb.InsertedId(insert));
        }
        // This pending address is what BlacklistRoutineArguments substitutes and
        // TryMoveBlacklistedMail consumes.
        if (_blacklistSenders is not null)
        {
            _pendingBlacklistMove = address;
        }
        return true;
    });

    /// <summary>
    /// Intercepts the script's move statement, known by LegacyMovePrefix and LegacyMoveSuffix, and
    /// runs a scoped move in its place; returns false for any other statement, and true when it
    /// handled one, with moved holding the affected row count.
    /// </summary>
    private bool TryMoveBlacklistedMail(string sql, out long moved)
    {
        moved = 0;
        string? address = _pendingBlacklistMove;
        if (address is null || !IsBlacklistRoutine ||
            !sql.StartsWith(LegacyMovePrefix, StringComparison.OrdinalIgnoreCase) ||
            !sql.EndsWith(LegacyMoveSuffix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The pending address is cleared before the repeat check, so an address already moved ends
        // the pending state but reports 0 moved rows without touching the table.
        _pendingBlacklistMove = null;
        if (!_blacklistMoved.Add(address))
        {
            return true;
        }
        RequireWrite();
        ModuleSqlAccess.Primary?.Invoke(MailTable);
        TransactionalTable(MailTable);
        // Non-administrators are limited to mails in mailboxes they own, the same scope used when
        // the selection was bound.
        string scope = _blacklistAdministrator ? "" :
            " AND EXISTS(SELECT 1 FROM dk_mailbox WHERE dk_mailbox.id=dk_mails.idm AND " +
            "dk_mailbox.id_opiekun=@owner)";
        string sender = "CASE WHEN INSTR(TRIM(CONVERT(od_email USING utf8mb4)),'<')>0 " +
            "AND RIGHT(TRIM(CONVERT(od_email USING utf8mb4)),1)='>' THEN " +
            "SUBSTRING_INDEX(SUBSTRING_INDEX(TRIM(CONVERT(od_email USING utf8mb4)),'<',-1),'>',1) " +
            "ELSE TRIM(CONVERT(od_email USING utf8mb4)) END";
        // Only mails in folder 0 are moved, to folder 3; the byte-exact comparison works because
        // the sender is lowercased here and the address was lowercased by BlacklistAddress.
        string move =
            "UPDATE dk_mails SET id_folder=3 WHERE id_folder=0 AND CAST(LOWER(TRIM(" + sender + "))" +
            " AS BINARY)=CAST(@address AS BINARY)" + scope;
        using DbCommand command = Command(move);
        BusinessDb.AddWithValue(command.Parameters, "@address", address);
        if (!_blacklistAdministrator)
        {
            BusinessDb.AddWithValue(command.Parameters, "@owner", UserId);
        }
        moved = command.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
        SourceMailBlacklistChanged = true;
        return true;
    }

    private static string BlacklistAddress(string raw)
    {
        if (raw.Length > 500 || raw.Length == 0 || raw.Any(char.IsControl) ||
            !MimeKit.MailboxAddress.TryParse(raw.Trim(), out MimeKit.MailboxAddress? address) ||
            address.Address.Length > 50 || address.Address.Length == 0 ||
            !address.Address.Contains('@'))
        {
            throw new ApiException(422, "source_mail_blacklist_address",
                "Zaznaczona wiadomość nie zawiera poprawnego adresu nadawcy do 50 znaków.");
        }
        return address.Address.ToLowerInvariant();
    }

    /// <summary>
    /// Row id written by the latest queue call; QueuePlannerReminder resets it to 0 before queuing.
    /// </summary>
    internal long LastQueuedSourceMailId { get; private set; }

    /// <summary>
    /// True only while QueuePlannerReminder runs; it switches on the subject and body check in
    /// ValidateCronMail.
    /// </summary>
    internal bool IsQueuingPlannerReminder { get; private set; }

    /// <summary>
    /// Narrows the host for a planner reminder: each write may target only the mail queue, mail
    /// data, attachment and report tables, and one invoice query issued from SendMail2 is answered
    /// with an empty result.
    /// </summary>
    internal void RestrictPlannerReminderMail()
    {
        RestrictWrites(sql =>
        {
            IReadOnlyList<string> outputs = ValidateStatement(
                sql, info.Database, true);
            if (outputs.Any(table => table is not (MailTable or "dk_maildata" or
                "dk_mailattachments" or "dk_reports")))
            {
                throw new ApiException(422, "source_cron_mail_write_scope",
                    "Szablon przypomnienia próbował zapisać dane poza kolejką i historią.");
            }
        });
        // The new read transform wraps the previous one, so earlier transforms still apply to
        // every statement not replaced here.
        Func<string, string>? prior = readTransform;
        readTransform = sql =>
        {
            PascalHostCallSite? site = context.ActiveHostCallSite;
            if (site is not null &&
                site.UnitName.Equals("functions_email", StringComparison.OrdinalIgnoreCase) &&
                site.Routine.Equals("SendMail2", StringComparison.OrdinalIgnoreCase) &&
                sql.TrimStart().StartsWith("SELECT dk_faktury.id,", StringComparison.OrdinalIgnoreCase) &&
                sql.Contains("FROM dk_reports", StringComparison.OrdinalIgnoreCase) &&
                sql.Contains("LEFT JOIN dk_faktury", StringComparison.OrdinalIgnoreCase))
            {
                // The replacement keeps the columns id, nrdok, status_wyslania and add_time but
                // returns no rows because of WHERE 1=0.
                return "SELECT NULL AS id,NULL AS nrdok,NULL AS status_wyslania," +
                    "NULL AS add_time WHERE 1=0";
            }
            return prior?.Invoke(sql) ?? sql;
        };
    }

    /// <summary>Dodaje przypomnienie planera do kolejki źródłowego modułu poczty.</summary>
    internal long QueuePlannerReminder(
        long mailbox,
        string recipient,
        string subject,
        string body,
        DateTime now
    )
    {
        // Resetting the id first means a failure leaves 0, and the finally block clears the flag
        // even when queuing throws.
        LastQueuedSourceMailId = 0;
        IsQueuingPlannerReminder = true;
        try
        {
            ValidateCronMail(subject, body);
            SendMail(
            [
                mailbox,
                recipient,
                subject,
                body,
                now.ToString(PrestaOrderDateFormat, CultureInfo.InvariantCulture)
            ], plannerReminder: true);
            // Returns the id the queue step recorded, which stays 0 if nothing set it.
            return LastQueuedSourceMailId;
        }
        finally
        {
            IsQueuingPlannerReminder = false;
        }
    }

    /// <summary>A planner reminder queued by the cron needs a subject and a text that are not blank.</summary>
    private void ValidateCronMail(string subject, string body)
    {
        if (IsQueuingPlannerReminder && (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(body)))
            throw Failure("SendMail: przypomnienie planera wymaga tematu i treści.");
    }

    /// <summary>
    /// Checks and writes one outgoing mail: mailbox, recipients, subject and body, then an optional
    /// id at index 4, two values at 5 and 6 that are only format-checked, and a send time at 7. A
    /// positive id updates that queued row; otherwise a row is inserted. The returned string is the
    /// id argument, "0" for an insert, while LastQueuedSourceMailId holds the real row id.
    /// </summary>
    private string QueueSourceMail(IReadOnlyList<object?> args, bool plannerReminder = false) => DatabaseOperation(() =>
    {
        RequireWrite();
        if (args.Count is < 4 or > 8)
        {
            throw new ApiException(422, "source_mail_send_arguments",
                "SendMail: dozwolone są argumenty mailbox,odbiorca,temat,tekst oraz bez 5-7.");
        }
        long mailbox = Integer(args[0], 0);
        if (mailbox == 0)
        {
            throw Failure("SendMail: brak skrzynki nadawczej.");
        }
        // Sending needs permission 1 on the mail table, a login identity and ownership of the
        // mailbox, counted with a query bound to the current user id.
        bool owned =
            _permissionCheck(1, MailTable, "0") &&
            context.LoginIdentity is not null &&
            Convert.ToInt64(ParameterScalar("SELECT COUNT(*) FROM dk_mailbox WHERE id=" +
                mailbox.ToString(CultureInfo.InvariantCulture) + " AND id_opiekun=@owner", "0",
                ("@owner", (object?)UserId)),
                CultureInfo.InvariantCulture) != 0;
        if (!owned)
        {
            throw new ApiException(403, "source_mail_send_forbidden",
                "Brak prawa nadawania w dostępnej skrzynce pocztowej.");
        }
        string recipients = Text(args[1]).Trim();
        string subject = Text(args[2]).Trim();
        string body = Text(args[3]);
        int subjectLength = subject.Length;
        int bodyLength = body.Length;
        // Limits: subject 1 to 1,000 characters with no control characters; body 1 to 20,000,000
        // characters where CR and LF are the only control characters allowed.
        if (recipients.Length == 0 || subjectLength is 0 or > 1_000 ||
            bodyLength is 0 or > 20_000_000 || subject.Any(char.IsControl) ||
            body.Any(character => character != '\r' && character != '\n' && char.IsControl(character)))
        {
            throw Failure("SendMail: brak odbiorcy, tematu albo treści.");
        }
        MimeKit.MailboxAddress[] parsedRecipients = ReadSourceMailRecipients(recipients);
        // Recipients are stored as bare addresses joined by ';', so display names are dropped.
        string normalizedRecipients = string.Join(';', parsedRecipients.Select(address => address.Address));
        string id = args.Count > 4 && Text(args[4]).Length > 0 ? Text(args[4]).Trim() : "0";
        // Without a non-blank argument 7, the current UTC time in PrestaOrderDateFormat is used;
        // this one value fills every date column and the send time.
        string now = args.Count > 7 && Text(args[7]).Trim().Length > 0
            ? Text(args[7]).Trim()
            : DateTime.UtcNow.ToString(
                PrestaOrderDateFormat,
                CultureInfo.InvariantCulture
            );
        // The id and time must match the non-negative and integer text patterns; arguments 5 and 6
        // are checked only when present and non-empty.
        if (!NON_NEGATIVE_TEXT_VALUE.IsMatch(id) || !INTEGER_TEXT_VALUE.IsMatch(now) ||
            args.Count > 6 && Text(args[6]).Length > 0 &&
                !INTEGER_TEXT_VALUE.IsMatch(Text(args[6])) ||
            args.Count > 5 && Text(args[5]).Length > 0 &&
                !NON_NEGATIVE_TEXT_VALUE.IsMatch(Text(args[5])))
        {
            throw Failure("SendMail: niepoprawny identyfikator albo termin wysyłki.");
        }
        ValidateCronMail(subject, body);
        bool prepared = Integer(id, 0) > 0;
        string sql;
        (string, object?)[] values;
        if (prepared)
        {
            // The update touches only a row in the same mailbox that is unsent and either has
            // status 0 or sits in the pending folder; it resets the send status and error fields.
            sql = "UPDATE " + Identifier(MailTable) +
            " SET idm=@mailbox,email_to=@recipient,tytul=@subject,bmsg=@body,wysylka=@sendAt," +
            "wyslano=NULL,status_wyslania=0,blad_wyslania=NULL WHERE id=@id AND idm=@mailbox AND " +
            "(status_wyslania=0 OR id_folder=" + SourceMailPendingFolder.ToString(CultureInfo.InvariantCulture) +
            ") AND IFNULL(wyslano,0)=0";
            values =
            [
                new("@id", Integer(id, 0)),
                new("@recipient", normalizedRecipients),
                new("@subject", subject),
                new("@body", body),
                new("@mailbox", mailbox),
                new("@sendAt", now)
            ];
        }
        else
        {
        // New rows start in folder 1 with an empty sender and status 0, and all date columns and
        // the send time get the same value.
        sql =
            "INSERT INTO " + Identifier(MailTable) + " (idm,od_email,email_to,data,data_wiad,data_wiad2," +
            "tytul,bmsg,id_folder,wysylka,status_wyslania,wyslano,blad_wyslania,id_tresc,id_en) " +
            "VALUES (@mailbox,'',@recipient,@now,@now,@now,@subject,@body,1,@sendAt,0,NULL,NULL,0,0)";
        values =
        [
            new("@mailbox", mailbox),
            new("@recipient", normalizedRecipients),
            new("@now", now),
            new("@subject", subject),
            new("@body", body),
            new("@sendAt", now)
        ];
        }
        TransactionalTable(MailTable);
        using (DbCommand command = Command(sql))
        {
            AddParameters(command, values);
            command.ExecuteNonQueryAsync(cancellationToken).GetAwaiter().GetResult();
            // For an update the identity is the given id; for an insert it is the generated id,
            // and 0 or less counts as a failed write.
            string identity = prepared ? id : BusinessDb.InsertedId(command).ToString(CultureInfo.InvariantCulture);
            long queuedId = Integer(identity, 0);
            if (queuedId <= 0)
            {
                throw Failure("SendMail: nie udało się zapisać wiadomości w kolejce.");
            }
            RememberWrittenRecord(MailTable, queuedId);
            LastQueuedSourceMailId = queuedId;
            // An UPDATE that matches no row raises no error, so the saved row is read back and
            // compared field by field; a missing row, folder other than 1, non-zero status,
            // non-NULL sent time or error, or any text mismatch throws.
            if (prepared)
            {
                PascalTableObject saved = QueryParameters(
                    "SELECT od_email,email_to,tytul,bmsg,id_folder,status_wyslania,wyslano,blad_wyslania,id_tresc,id_en FROM " +
                    Identifier(MailTable) + " WHERE id=@id LIMIT 1", 1, 0,
                    [("@id", (object?)queuedId)]);
                try
                {
                    if (saved.End || Text(saved.Cell(0)).Length != 0 ||
                        Text(saved.Cell(1)) != normalizedRecipients ||
                        Text(saved.Cell(2)) != subject || Text(saved.Cell(3)) != body ||
                        Integer(saved.Cell(4), 0) != 1 || Integer(saved.Cell(5), -1) != 0 ||
                        Text(saved.Cell(6)) != "NULL" || Text(saved.Cell(7)) != "NULL" ||
                        Integer(saved.Cell(8), -1) != 0 || Integer(saved.Cell(9), -1) != 0)
                    {
                        throw Failure("SendMail: nie udało się zapisać wiadomości w kolejce.");
                    }
                }
                finally
                {
                    saved.InvokeMember("Free");
                }
            }
            return id;
        }
    });

    /// <summary>
    /// Parses up to 8,000 characters, first as one address list and, if that fails, as
    /// ';'-separated items that must each parse. It needs 1 to 50 mailboxes, each containing '@'
    /// and at most 254 characters; the count is taken before duplicates are removed
    /// case-insensitively, keeping the first spelling.
    /// </summary>
    private static MimeKit.MailboxAddress[] ReadSourceMailRecipients(string input)
    {
        if (input.Length > 8_000 || input.Length == 0 || input.Any(char.IsControl))
            throw Failure("SendMail: podaj poprawnych odbiorców.");
        List<MimeKit.MailboxAddress> recipients = [];
        if (MimeKit.InternetAddressList.TryParse(input, out MimeKit.InternetAddressList? parsed))
        {
            recipients.AddRange(parsed.Mailboxes);
        }
        else
        {
            foreach (string item in input.Split(';', StringSplitOptions.TrimEntries |
                StringSplitOptions.RemoveEmptyEntries))
            {
                if (!MimeKit.InternetAddressList.TryParse(item, out MimeKit.InternetAddressList? single))
                {
                    throw Failure("SendMail: nieprawidłowy adres odbiorcy.");
                }
                recipients.AddRange(single.Mailboxes);
            }
        }
        if (recipients.Count is > 50 or 0 ||
            recipients.Any(address => !address.Address.Contains('@') ||
                address.Address.Length > 254))
        {
            throw Failure("SendMail: podaj od 1 do 50 poprawnych adresów odbiorców.");
        }
        return recipients.DistinctBy(address => address.Address,
            StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
