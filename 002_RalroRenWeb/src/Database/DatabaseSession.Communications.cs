/*
 * Builds the outbound delivery context and per-send plans, resolves SMTP credentials for a mailbox
 * and SMS gateway settings, records each sent message once, and serves paged administrator
 * previews of settings tables. Each database step runs inside a QueryAsync, MutateAsync or
 * ReadAsync callback that supplies a connection, transaction, connection info and token.
 * OutboundContextAsync and OutboundPlanAsync check the write license when a license service is
 * present, then RequireOutbound, then verify table columns with WorkspaceSchema before any SQL
 * touches them. The plan reuses ReadOutboundMailAccountAsync and OutboundSmsSettings, so the
 * worker receives credentials that have already been validated, and RecordOutboundAsync later
 * stores one row per recipient index. The two settings methods share SettingsDefinition, the
 * administrator check and table allow-listing before reading anything.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

/// <summary>Outbound mail and SMS records, and read-only settings list previews.</summary>
public sealed partial class DatabaseSession
{
    /// <summary>Loads the visible mailboxes and SMS availability for the current workspace.</summary>
    internal async Task<OutboundContext> OutboundContextAsync(
        IConfiguration configuration,
        CancellationToken ct,
        bool includeMailboxes = true)
    {
        // License denial is terminal before any workspace data is read.
        if (_licenses is not null)
            await _licenses.RequireWriteAsync(ct);
        // The result lists the mailboxes the current user may pick and says whether SMS can be
        // offered, without failing when SMS is misconfigured.
        return await QueryAsync(async (connection, transaction, info, token) =>
        {
            // Called with no scope and a final true, unlike the plan and record paths, which pass
            // the requested scope and false.
            await RequireOutbound(connection, transaction, info, configuration, null, token, true);
            var boxes = new List<WorkspaceMailbox>();
            // ReadChildCatalogAsync probes for the dk_mailbox table; when it is absent, or
            // includeMailboxes is false, the list stays empty and the context is still returned.
            if (includeMailboxes && await ReadChildCatalogAsync(
                    connection,
                    transaction,
                    info.Database,
                    [],
                    ["dk_mailbox"],
                    token) is { Count: > 0 })
            {
                // Requires the listed columns and returns the column map used below to detect the
                // optional prywatne and domyslne columns.
                var columns = await WorkspaceSchema(
                    connection,
                    transaction,
                    info,
                    "dk_mailbox",
                    ["id", "nazwa", "email", "aktywne",
                        "id_opiekun", "smtp"], token);
                // A private mailbox is listed only for its owner, and a NULL prywatne counts as
                // not private; without the column no privacy predicate is added.
                var privacy = columns.ContainsKey("prywatne")
                    ? " AND (COALESCE(prywatne,0)=0 OR id_opiekun=@uid)"
                    : "";
                // With a domyslne column the default mailbox sorts first; name and id follow so
                // the order is stable.
                var order = columns.ContainsKey("domyslne")
                    ? "domyslne DESC,nazwa,id"
                    : "nazwa,id";
                // A row must be active, either shared (owner 0) or owned by the current user, and
                // have a non-empty SMTP host; at most 500 rows are read.
                await using var listing = Command(
                    connection,
                    transaction,
                    $"SELECT id,nazwa,email FROM {Qualified(info.Database, "dk_mailbox")} " +
                    $"WHERE aktywne=1 AND (id_opiekun=0 OR id_opiekun=@uid) " +
                    $"AND smtp<>''{privacy} ORDER BY {order} LIMIT 500");
                // The current user's id fills @uid for both the ownership predicate and the
                // optional privacy predicate.
                BusinessDb.AddWithValue(
                    listing.Parameters,
                    "@uid",
                    _applicationSession!.User.Id);
                await using var reader = await listing.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                    boxes.Add(new WorkspaceMailbox(
                        reader.GetInt64(0), LoginText(reader[1]), LoginText(reader[2])));
            }
            // smsSettings stays null when one of the three caught error codes occurs, which yields
            // SMS unavailable and an empty sender; any other exception still propagates.
            OutboundSms? smsSettings = null;
            try
            {
                // SMS settings are validated again when a preview or send starts.
                // Keeping it out of the list path lets mail and mailings remain
                // available while a local gateway setting is being repaired.
                smsSettings = await OutboundSmsSettings(connection, transaction, info, token);
            }
            catch (ApiException unavailable) when (
                unavailable.Code is "sms_configuration" or "sms_device_unsupported" or "workspace_schema"
            ) {}
            // The context carries the workspace scope, the mailbox list, whether SMS settings
            // passed validation, and the configured SMS sender or an empty string.
            return new OutboundContext(
                WorkspaceScope(info),
                true,
                boxes,
                smsSettings is not null,
                smsSettings?.Sender ?? "");
        }, ct);
    }

    /// <summary>Freezes route and mailbox credentials into a later worker plan.</summary>
    internal async Task<OutboundPlan> OutboundPlanAsync(
        IConfiguration configuration,
        string scope,
        string kind,
        long mailbox,
        AddonDraftPreview draft,
        CancellationToken ct)
    {
        if (_licenses is not null)
            await _licenses.RequireWriteAsync(ct);
        return await QueryAsync(async (connection, transaction, info, token) =>
        {
            // The requested scope is checked here because the plan is frozen for a worker that
            // sends later.
            await RequireOutbound(connection, transaction, info, configuration, scope, token, false);
            // Only "sms" and "bulk-sms" take the SMS branch; every other kind, including "mail"
            // and "mailing", is planned as mail.
            if (kind is "sms" or "bulk-sms")
            {
                // An SMS plan must be requested with mailbox 0; any other id is rejected with 400.
                if (mailbox != 0)
                    throw new ApiException(400, "delivery_mailbox", "SMS nie wymaga skrzynki pocztowej.");
                // Confirms dk_sms has, with write access, the columns RecordOutboundAsync later
                // inserts into; the returned column map is not needed.
                await WorkspaceSchema(
                    connection,
                    transaction,
                    info,
                    "dk_sms",
                    ["id", "telefon", "tresc", "status", "uid", "data_s"],
                    token,
                    write: true);
                // Unlike OutboundContextAsync, configuration errors are not caught here, so an
                // incomplete gateway setup stops planning.
                var sms = await OutboundSmsSettings(connection, transaction, info, token);
                return new OutboundPlan(null, sms);
            }
            // The same write check for the dk_mails columns the mail insert uses.
            await WorkspaceSchema(
                connection,
                transaction,
                info,
                "dk_mails",
                ["id", "idm", "msgid", "temat", "rawbody",
                    "do_email", "od_email", "data_w"],
                token,
                write: true);
            // The draft's From address must match the chosen mailbox; the returned account already
            // holds the decoded SMTP password.
            var account = await ReadOutboundMailAccountAsync(connection, transaction, info, mailbox, draft.Sender, token);
            return new OutboundPlan(account, null);
        }, ct);
    }

    /// <summary>Reads and decrypts one eligible mailbox for the current user.</summary>
    /// <remarks>The selected From address must match the stored account identity.</remarks>
    private async Task<OutboundAccount> ReadOutboundMailAccountAsync(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        long mailbox,
        string sender,
        CancellationToken token,
        bool imapOnly = false)
    {
        // Requires the columns read unconditionally below; the optional prywatne, typ, haslo, pass
        // and stopka columns are detected from the returned map.
        var columns = await WorkspaceSchema(
            connection,
            transaction,
            info,
            "dk_mailbox",
            ["id", "aktywne", "id_opiekun", "email", "podpis", "smtp",
                "smtp_port", "smtp_ssl", "smtp_auth", "login"],
            token);
        // These predicates mirror the mailbox picker and keep a private or
        // disabled mailbox from becoming credentials by guessing its id.
        var privacy = columns.ContainsKey("prywatne")
            ? " AND (COALESCE(prywatne,0)=0 OR id_opiekun=@uid)" : "";
        // Requiring the type column keeps an SMTP-only mailbox with the same
        // address from being treated as IMAP.
        if (imapOnly && !columns.ContainsKey("typ"))
            throw new ApiException(422, "smtp_configuration", "Nie można potwierdzić typu skrzynki IMAP.");
        // typ=1 is added only for imapOnly callers; ordinary callers get no type predicate.
        var typeFilter = imapOnly ? " AND typ=1" : "";
        // These columns are optional; existing mailboxes can still preview and
        // send without a signature, body footer, or password.
        string[] secrets = new[] { "haslo", "pass", "stopka" }
            .Where(columns.ContainsKey).ToArray();
        // Optional columns are appended after the fixed list, so the haslo, pass and stopka reads
        // below happen only when those columns were selected. COALESCE makes a NULL owner count as
        // shared.
        await using var command = Command(connection, transaction,
            "SELECT email,podpis,smtp,smtp_port,smtp_ssl,smtp_auth,login" +
            string.Concat(secrets.Select(field => "," + Identifier(field))) +
            $" FROM {Qualified(info.Database, "dk_mailbox")} " +
            $"WHERE id=@id AND aktywne=1 AND (COALESCE(id_opiekun,0)=0 OR id_opiekun=@uid){privacy}{typeFilter}");
        BusinessDb.AddWithValue(command.Parameters, "@id", mailbox);
        BusinessDb.AddWithValue(command.Parameters, "@uid", _applicationSession!.User.Id);
        await using var reader = await command.ExecuteReaderAsync(token);
        // An unknown, inactive, foreign, private or (when required) non-IMAP mailbox all produce
        // the same 404.
        if (!await reader.ReadAsync(token))
            throw new ApiException(404, "delivery_mailbox", "Skrzynka jest niedostępna dla bieżącego użytkownika.");
        // ValueText reads by column name through LoginText, so it works only for columns present
        // in the SELECT.
        string ValueText(string column) => LoginText(reader[column]);
        var address = ValueText("email");
        // The comparison ignores case, so addresses that differ only in letter case are accepted.
        if (!address.Equals(sender, StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "delivery_sender", "Adres nadawcy musi należeć do wybranej skrzynki.");
        // A non-empty haslo value wins; pass is decoded only when haslo is absent or empty and
        // pass has content.
        var password = secrets.Contains("haslo") ? ValueText("haslo") : "";
        if (password.Length == 0 && secrets.Contains("pass") && ValueText("pass").Length > 0)
        {
            // The vendor stores a Windows-1250 password as Base64 ciphertext.
            // Decode it here and let the SMTP boundary receive ordinary text.
            try
            {
                // Invalid Base64 raises FormatException, which the catch below maps to the same
                // 422 error as a decryption failure.
                var protected_ = Convert.FromBase64String(ValueText("pass"));
                try
                {
                    // The decrypted bytes are wiped in the inner finally as soon as they have been
                    // turned into text.
                    var clear = ModuleCipher.Decrypt(protected_, ModuleAssetKind.Xml, 50000000);
                    try
                    {
                        // Code page 1250 is available to Encoding.GetEncoding only after the
                        // code-pages provider is registered.
                        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                        // The password string itself is kept for the account; only the two byte
                        // buffers are zeroed.
                        password = System.Text.Encoding.GetEncoding(1250).GetString(clear);
                    }
                    finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(clear); }
                }
                finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(protected_); }
            }
            catch (Exception failure) when (failure is FormatException or System.Security.Cryptography.CryptographicException)
            {
                // Exception types other than FormatException and CryptographicException propagate
                // unchanged.
                throw new ApiException(422, "smtp_password", "Nie można odczytać hasła skrzynki.");
            }
        }
        // The numeric settings are converted with the invariant culture before the range checks
        // below.
        var result = new OutboundAccount(
            ValueText("smtp"),
            System.Convert.ToInt32(reader["smtp_port"], System.Globalization.CultureInfo.InvariantCulture),
            System.Convert.ToInt32(reader["smtp_ssl"], System.Globalization.CultureInfo.InvariantCulture),
            System.Convert.ToInt32(reader["smtp_auth"], System.Globalization.CultureInfo.InvariantCulture),
            ValueText("login"),
            password,
            address,
            ValueText("podpis"),
            secrets.Contains("stopka") ? ValueText("stopka") : "");
        // The host must be a recognised host name or IP address of 1 to 255 characters, the port 1
        // to 65535, the security mode 0 to 2, the authentication mode 0 to 4, and the footer at
        // most 32000 characters. Any non-zero authentication needs both a login and a password, so
        // mode 0 with an empty password passes while mode 1 with an empty login fails.
        if (System.Uri.CheckHostName(result.Host) == UriHostNameType.Unknown
            || result.Host.Length is < 1 or > 255
            || result.Port is < 1 or > 65535
            || result.Security is < 0 or > 2
            || result.Authentication is < 0 or > 4
            || result.Footer.Length > 32000
            || (result.Authentication != 0 && (result.Login.Length == 0 || result.Password.Length == 0)))
            throw new ApiException(422, "smtp_configuration", "Uzupełnij serwer SMTP, port, szyfrowanie i autoryzację wybranej skrzynki.");
        return result;
    }

    /// <summary>Reads the SMS gateway settings from the workspace configuration table.</summary>
    /// <remarks>Missing gateway configuration is a user-actionable state.</remarks>
    private async Task<OutboundSms> OutboundSmsSettings(
        DbConnection connection,
        DbTransaction transaction,
        ConnectionInfo info,
        CancellationToken ct)
    {
        // Only the name and value columns are needed for this key-value lookup.
        await WorkspaceSchema(
            connection,
            transaction,
            info,
            "dk_configs",
            ["nazwa", "wartosc"],
            ct);
        // Only these four setting names are read; other configuration rows are ignored.
        await using var command = Command(
            connection,
            transaction,
            "SELECT nazwa,wartosc FROM " + Qualified(info.Database, "dk_configs") +
            " WHERE nazwa IN ('SMSLogin','SMSPassword','SMSNadawca','typUrzadzeniaSMS')");
        // Keys are case-insensitive, and if a name occurs twice the last row read wins.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            values[LoginText(reader[0])] = LoginText(reader[1]);
        // A missing device setting defaults to "0"; only "" or "0" pass, and any other value
        // raises sms_device_unsupported, which OutboundContextAsync tolerates.
        var device = values.GetValueOrDefault("typUrzadzeniaSMS", "0");
        if (device is not ("" or "0"))
            throw new ApiException(
                422,
                "sms_device_unsupported",
                "Wybierz internetową bramkę SMS w konfiguracji. Urządzenie SMS wymaga osobnego połączenia.");
        var login = values.GetValueOrDefault("SMSLogin", "");
        var password = values.GetValueOrDefault("SMSPassword", "");
        var sender = values.GetValueOrDefault("SMSNadawca", "");
        // Login and password must be non-blank. The sender is optional but limited to 11
        // characters with no control characters, so an 11-character sender passes and a
        // 12-character one fails.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password)
            || sender.Length > 11 || sender.Any(char.IsControl))
            throw new ApiException(
                422,
                "sms_configuration",
                "Uzupełnij istniejącą konfigurację konta bramki SMS.");
        // The last value is 1 when a sender name is configured and 0 otherwise;
        // RecordOutboundAsync derives its type flag the same way from the draft sender.
        return new OutboundSms(login, password, sender, sender.Length > 0 ? 1 : 0);
    }

    /// <summary>Persists a created mail or SMS record inside the delivery worker.</summary>
    internal Task RecordOutboundAsync(
        IConfiguration configuration,
        string scope,
        string kind,
        long mailbox,
        AddonDraftPreview draft,
        int index,
        string token,
        string receipt,
        CancellationToken ct) => MutateAsync<bool>(configuration, async (connection, transaction, info, cancel) =>
        {
            // The scope is checked again inside the mutation transaction that writes the record.
            await RequireOutbound(connection, transaction, info, configuration, scope, cancel, false);
            // Only "mail" and "mailing" write to dk_mails; every other kind is recorded in dk_sms.
            var mail = kind is "mail" or "mailing";
            var table = mail ? "dk_mails" : "dk_sms";
            // An SMS receipt is split on ';': element 0 becomes the stored status and element 1
            // the uid, so a receipt "A;B" stores status A under uid B.
            var smsReceipt = mail ? null : receipt.Split(';');
            // The mail identity is built from the token and recipient index, so a replay with the
            // same pair produces the same msgid and is found below.
            var identity = mail
                ? OutboundCommunications.MessageId(token, index)
                : smsReceipt![1];
            // Confirms, with write access, the columns the matching insert uses for that table.
            await WorkspaceSchema(
                connection,
                transaction,
                info,
                table,
                mail ? ["id", "msgid", "idm", "temat", "rawbody",
                        "do_email", "od_email", "data_w"]
                     : ["id", "uid", "telefon", "tresc", "status", "data_s"],
                cancel,
                write: true);
            // The worker may be replayed; an already recorded message is not inserted twice.
            await using var existing = Command(
                connection,
                transaction,
                $"SELECT id FROM {Qualified(info.Database, table)} WHERE " +
                $"{Identifier(mail ? "msgid" : "uid")}=@id LIMIT 1 FOR UPDATE");
            // FOR UPDATE keeps a found row locked until the transaction ends.
            BusinessDb.AddWithValue(existing.Parameters, "@id", identity);
            // A replay that finds the identity already stored returns true without inserting.
            if (await existing.ExecuteScalarAsync(cancel) is not null)
                return true;
            // Mail rows store the mailbox id in idm and are placed in folder 2; SMS rows store the
            // gateway status and the sender type flag. Both kinds stamp @now and the current user
            // id.
            var values = mail
                ? "(idm,msgid,temat,rawbody,do_email,od_email,data_w,id_folder,add_time,add_id_users) " +
                  "VALUES(@mailbox,@id,@subject,@body,@recipient,@sender,@now,2,@now,@uid)"
                : "(uid,telefon,tresc,status,data_s,data_w,nadawca,typ,add_time,add_id_users) " +
                  "VALUES(@id,@recipient,@body,@status,@now,@now,@sender,@type,@now,@uid)";
            await using var insert = Command(connection, transaction, $"INSERT INTO {Qualified(info.Database, table)}" + values);
            // Every parameter is bound for both kinds even though each statement uses only some of
            // them; @mailbox and @subject, for example, matter only for mail.
            BusinessDb.AddWithValue(insert.Parameters, "@id", identity);
            BusinessDb.AddWithValue(insert.Parameters, "@mailbox", mailbox);
            BusinessDb.AddWithValue(insert.Parameters, "@subject", draft.Subject);
            BusinessDb.AddWithValue(insert.Parameters, "@body", draft.Body);
            // index selects one recipient, so it must lie within draft.Recipients.
            BusinessDb.AddWithValue(insert.Parameters, "@recipient", draft.Recipients[index]);
            BusinessDb.AddWithValue(insert.Parameters, "@sender", draft.Sender);
            // DateTime.Now stores the server's local time, not UTC.
            BusinessDb.AddWithValue(insert.Parameters, "@now", DateTime.Now);
            BusinessDb.AddWithValue(insert.Parameters, "@status", mail ? "" : smsReceipt![0]);
            // The type flag is 1 when the draft carries a sender name, matching the convention in
            // OutboundSmsSettings.
            BusinessDb.AddWithValue(insert.Parameters, "@type", draft.Sender.Length > 0 ? 1 : 0);
            BusinessDb.AddWithValue(insert.Parameters, "@uid", _applicationSession!.User.Id);
            await insert.ExecuteNonQueryAsync(cancel);
            return true;
        }, true, ct, IsolationLevel.ReadCommitted);

    /// <summary>Reads a selected non-secret settings list for administrators.</summary>
    public async Task<RowPreview> PreviewSettingsAsync(
        string kind,
        int limit = 50,
        int offset = 0,
        CancellationToken ct = default,
        RalroRen.Web.Forms.FormCatalog? forms = null,
        IReadOnlyList<string>? groups = null)
    {
        // The kind is resolved before the limits are checked and before any database work starts.
        var preview = SettingsDefinition(kind);
        // The limit range is 1 to 200 and the offset range 0 to 5000, so the deepest page
        // reachable is rows 5001 to 5200.
        if (limit is < 1 or > 200)
            throw new ApiException(400, "invalid_limit", "Liczba wierszy musi wynosić od 1 do 200.");
        if (offset is < 0 or > 5000)
            throw new ApiException(400, "invalid_offset", "Przesunięcie musi wynosić od 0 do 5000.");
        // Errors raised by the shared helper methods are remapped to settings-specific errors by
        // the catch clauses below.
        try
        {
        return await ReadAsync(async (connection, transaction, info, token) =>
        {
            // A database session without an application user is rejected with 401 before any
            // catalog read.
            var application = _applicationSession
                ?? throw new ApiException(
                    401,
                    "settings_login_required",
                    "Zaloguj się jako użytkownik aplikacji, aby otworzyć ustawienia bazy.");
            var databaseCatalog = await ReadCatalogAsync(
                connection,
                transaction,
                info.Database,
                token);
            // The administrator check, the catalog presence check and the allow-list check all
            // have to pass before any column is inspected.
            await RequireCurrentUtilityAdministratorAsync(
                connection,
                transaction,
                info.Database,
                databaseCatalog,
                application.User.Id,
                token);
            RequireUtilityTable(databaseCatalog, preview.Table);
            await RequireTableAllowedAsync(
                preview.Table,
                token,
                verified: true);
            // categories may be null, and forms itself may be null; null then reaches the group
            // filter as an empty GroupsSupport value.
            var categories = SettingsCategories(
                forms,
                kind,
                preview.Table);
            // Each required column must exist with the expected type family; a single mismatch
            // rejects the whole preview.
            var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, preview.Table, token);
            foreach (var field in preview.RequiredIntegers)
            {
                if (!schema.TryGetValue(field, out var column) || !IntegerType(column.Type))
                    throw SettingsSchemaUnsupported();
            }
            foreach (var field in preview.RequiredTexts)
            {
                if (!schema.TryGetValue(field, out var column) || !TextType(column.Type))
                    throw SettingsSchemaUnsupported();
            }
            foreach (var field in preview.RequiredNumbers)
            {
                if (!schema.TryGetValue(field, out var column) || !SettingsNumberType(column.Type))
                    throw SettingsSchemaUnsupported();
            }
            var columnNames = new QuotedColumnResolver { schema = schema };
            // Listed columns missing from this database are dropped without error, and the rest
            // take the database's own spelling in preview.Columns order.
            var selected = preview.Columns.Where(schema.ContainsKey).Select(column => schema[column].Name).ToArray();
            var predicate = SettingsPredicate(kind, columnNames.ResolveQuoted);
            // A group filter is built only when at least one group is selected; its SQL and
            // parameters come back together.
            var groupFilter = groups is { Count: > 0 }
                ? await RalroRen.Web.Forms.SourceGroups.FilterAsync(
                    connection,
                    transaction,
                    info,
                    this,
                    categories?.GroupsSupport ?? "",
                    preview.Table,
                    new RalroRen.Web.Navigation.NavigationPanelValue(
                        groups,
                        null,
                        null,
                        false),
                    token,
                    null,
                    false)
                : null;
            // Both predicates are parenthesised so an OR inside either cannot widen the other.
            if (groupFilter is not null)
                predicate = $"({predicate}) AND ({groupFilter.Sql})";
            // Rows come highest id first, and the limit and offset are bound as parameters.
            var sql = $"SELECT {string.Join(",", selected.Select(QuoteIdentifier))} " +
                $"FROM {Qualified(info.Database, preview.Table)} " +
                $"WHERE {predicate} ORDER BY {columnNames.ResolveQuoted("id")} DESC LIMIT @limit OFFSET @offset";
            await using var command = CreateCommand(connection, transaction, sql);
            if (groupFilter is not null)
            {
                // Null group parameter values are sent as DBNull.
                foreach (var parameter in groupFilter.Parameters)
                    BusinessDb.AddWithValue(
                        command.Parameters,
                        parameter.Name,
                        parameter.Value ?? DBNull.Value);
            }
            // @uid is bound only for these three kinds.
            if (kind is "current-user" or "message-choices" or "reminders")
                BusinessDb.AddWithValue(command.Parameters, "@uid", application.User.Id);
            // One extra row is requested to detect a further page: with limit 50, up to 51 rows
            // are read.
            BusinessDb.AddWithValue(command.Parameters, "@limit", limit + 1);
            BusinessDb.AddWithValue(command.Parameters, "@offset", offset);
            await using var reader = await command.ExecuteReaderAsync(token);
            // Column headers come from the reader, so they follow the selected column names.
            var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            var rows = new List<IReadOnlyList<object?>>(limit);
            var hasMore = false;
            while (await reader.ReadAsync(token))
            {
                // The extra row only sets hasMore and is never returned; with limit 50, a 51st row
                // stops the loop.
                if (rows.Count == limit) { hasMore = true; break; }
                var values = new object?[reader.FieldCount];
                for (var index = 0; index < values.Length; index++)
                {
                    if (reader.IsDBNull(index)) values[index] = null;
                    else if (reader.GetFieldType(index) == typeof(byte[]))
                    {
                        // A null buffer makes GetBytes return the field length, so binary data is
                        // shown only as a byte count and its content is never read.
                        var length = reader.GetBytes(index, 0, null, 0, 0);
                        values[index] = $"[dane binarne: {length.ToString(System.Globalization.CultureInfo.InvariantCulture)} B]";
                    }
                    else if (reader.GetFieldType(index) == typeof(decimal))
                        values[index] = BusinessDb.DecimalText(reader, index);
                    else values[index] = FormatCell(reader.GetValue(index));
                }
                rows.Add(values);
            }
            // The preview echoes the limit and offset so a caller can request the next page when
            // hasMore is true.
            return new RowPreview(
                preview.Table,
                columns,
                rows,
                limit,
                offset,
                hasMore)
            {
                SettingsCategories = categories
            };
        }, ct, false);
        }
        catch (ApiException failure) when (failure.Code == "tools_schema_unsupported")
        {
            // Settings are useful only when every requested non-secret column resolves.
            throw SettingsSchemaUnsupported();
        }
        catch (ApiException failure) when (failure.Code == "tools_admin_required")
        {
            // An admin failure from the shared tools check becomes a 403 that asks the user to log
            // in again.
            throw new ApiException(
                403,
                "settings_admin_required",
                "Ustawienia bazy wymagają aktualnego konta Administratora. Zaloguj się ponownie.");
        }
    }

    /// <summary>Reads the settings-to-groups panel for a validated category list.</summary>
    internal Task<IReadOnlyList<NavigationPanelField>> SettingsCategoriesAsync(
        string kind,
        RalroRen.Web.Forms.FormCatalog forms,
        CancellationToken ct)
    {
        // An unknown kind fails here, before any database access.
        var preview = SettingsDefinition(kind);
        return ReadAsync<IReadOnlyList<NavigationPanelField>>(async (connection, transaction, info, token) =>
        {
            // Without an application user the request is rejected with 401.
            var user = _applicationSession?.User
                ?? throw new ApiException(
                    401,
                    "settings_login_required",
                    "Zaloguj się do aplikacji.");
            var catalog = await ReadCatalogAsync(connection, transaction, info.Database, token);
            // The same administrator, catalog and allow-list checks as PreviewSettingsAsync run
            // before the category panel is read.
            await RequireCurrentUtilityAdministratorAsync(
                connection,
                transaction,
                info.Database,
                catalog,
                user.Id,
                token);
            RequireUtilityTable(catalog, preview.Table);
            await RequireTableAllowedAsync(
                preview.Table,
                token,
                verified: true);
            var panel = SettingsCategories(forms, kind, preview.Table);
            // A kind with no categories yields an empty list rather than an error.
            if (panel is null)
                return (IReadOnlyList<NavigationPanelField>)[];
            var definition = RalroRen.Web.Forms.SourceGroups.Panel(panel.GroupsSupport);
            // Both category tables must exist; otherwise one copy of the definition, marked
            // unsupported with a reason, is returned.
            if (!catalog.Any(item => item.Name == "dk_groups")
                || !catalog.Any(item => item.Name == "dk_groups_pr"))
                return [definition with
                {
                    Supported = false,
                    UnsupportedReason = "Brak tabel kategorii w bieżącej bazie."
                }];
            // The panel definition is filled with this table's category data from the current
            // database.
            var hydrated = await RalroRen.Web.Forms.SourceGroups.ReadPanelAsync(
                connection,
                transaction,
                info,
                this,
                panel.GroupsSupport,
                preview.Table,
                definition,
                token);
            // On success the list holds exactly one panel field.
            return [hydrated];
        }, ct, false);
    }
}
