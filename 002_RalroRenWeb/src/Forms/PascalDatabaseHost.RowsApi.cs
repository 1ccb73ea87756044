/*
 * Gives Pascal scripts database-backed host functions: checks for locked setup profiles, SMS
 * queueing and credit reads, duplicate-row removal, thumbnail export and invalidation, nested
 * savepoint transactions, user name lookup, variable writes, and XML rendering of query rows.
 * Several members share per-host state: the savepoint stack _sourceTransactions, whose depth is
 * copied into context.HostValues; the rollback flag in those host values; the cached
 * _sourceUserNames dictionary; the _setupVariables map; and the _setupIdentityChecked flag. Most
 * row-changing paths call RequireWrite before touching tables, and many run inside
 * DatabaseOperation. After a rollback, later commits are refused.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Guards setup-profile operations. The profile match and setupAuthorization.Validate run on
    /// every call, and writes also need a Serializable transaction. The database identity checks
    /// run only until one call passes them all. Those checks are: the user's status must be "0";
    /// for "company", a created record must exist (or the source company row with id 1 must exist);
    /// for other profiles, the variable row's name must equal SetupCeidgVariable.
    /// </summary>
    private void RequireSetup(string profile, bool write)
    {
        if (setupAuthorization == null || setupAuthorization.Profile != profile)
            throw SetupFailure("Operacja wymaga zamkniętego profilu konfiguracji.");
        setupAuthorization.Validate(info, context);
        if (write)
        {
            RequireWrite();
            // Write access alone is not enough here: setup writes reject any isolation level other
            // than Serializable.
            if (transaction!.IsolationLevel != System.Data.IsolationLevel.Serializable)
                throw SetupFailure("Zapis konfiguracji wymaga transakcji Serializable.");
        }
        // The flag is set only at the end, so a call that fails any identity check repeats all of
        // them on the next call.
        if (_setupIdentityChecked) return;
        // The fallback "-1" is returned when no user row matches, so a missing user fails the same
        // way as a non-zero status.
        if (ParameterScalar("SELECT status FROM `dk_users` WHERE id=@id LIMIT 1",
            "-1", ("@id", setupAuthorization.UserId)) != "0")
            throw SetupFailure("Bieżący użytkownik nie jest Administratorem konfiguracji.");
        if (profile == "company")
        {
            if (setupAuthorization.IsCompanyCreation)
            {
                // A RecordId of "0" means the form has not created its company row yet, so the
                // existence check is skipped.
                if (setupAuthorization.RecordId != "0" && ParameterScalar(
                    "SELECT id FROM `dk_company` WHERE id=@id LIMIT 1", "",
                    ("@id", setupAuthorization.RecordId)) != setupAuthorization.RecordId)
                    throw SetupFailure("Brakuje rekordu firmy utworzonego przez ten formularz.");
            }
            else if (ParameterScalar("SELECT id FROM `dk_company` WHERE id=1 LIMIT 1", "") != "1")
                throw SetupFailure("Brakuje źródłowego rekordu firmy.");
        }
        else if (ParameterScalar("SELECT nazwa FROM `dk_variables` WHERE id=@id LIMIT 1",
            "", ("@id", setupAuthorization.RecordId)) != SetupCeidgVariable)
            throw SetupFailure("Zmienna nie należy do profilu CEIDG.");
        _setupIdentityChecked = true;
    }

    /// <summary>
    /// Wraps the message in a runtime exception with one diagnostic coded
    /// "unsupported_setup_scope", with no source position.
    /// </summary>
    private static PascalRuntimeException SetupFailure(string message) => new(
        [new PascalDiagnostic("unsupported_setup_scope", message, 0, 0, null, null, null)], null);

    /// <summary>
    /// Takes either five arguments (order ids, phones, messages, signature, then one argument not
    /// read here) or a shorter form (order ids, message, signature). In the shorter form the only
    /// phone is an empty string, so QueueData finds no numbers, inserts nothing and returns "0".
    /// Any list argument may be an array or a single value.
    /// </summary>
    private string QueueSourceSms(IReadOnlyList<object?> args) =>
        DatabaseOperation(() =>
        {
            const int maxMessages = 1000;
            const int maximumPhoneCharacters = 100;
            const int maximumMessageCharacters = 1000;

            RequireWrite();
            // A single value becomes a one-element list, so QueueData can treat every argument as
            // a list.
            var orderIds = Items(args[0]) is { } orders ? orders.Select(v => v?.ToString()).ToArray() : new[] { args[0]?.ToString() };
            var phoneValues = args.Count == 5 && Items(args[1]) is { } p ? p.Select(v => v?.ToString()).ToArray() : new[] { args.Count == 5 ? args[1]?.ToString() : "" };
            var messageValues = args.Count == 5 && Items(args[2]) is { } m ? m.Select(v => v?.ToString()).ToArray() : new[] { args.Count == 5 ? args[2]?.ToString() : args[1]?.ToString() };
            var signatureValue = args.Count == 5 ? args[3] : args[2];
            // Each message body is built by passing the signature value and the message to
            // PascalBinaryText.Concat.
            var bodies = messageValues.Select(message => RalroRen.Web.Pascal.PascalBinaryText.Concat(signatureValue, message)).ToArray();
            // Each list is capped at 1000 entries before any row is written.
            if (orderIds.Length > maxMessages || phoneValues.Length > maxMessages || bodies.Length > maxMessages) throw Failure("Przekroczono limit SMS w jednej serii.");
            // Emptiness and length are measured on the encoded form of each body, not on the raw
            // script value.
            if (bodies.Any(message => PascalBinaryText.Encode(message).Length == 0))
                throw Failure("Treść SMS nie może być pusta.");
            if (bodies.Any(message => PascalBinaryText.Encode(message).Length > maximumMessageCharacters))
                throw Failure("Treść SMS przekracza dwa segmenty. Pozostaw znaczniki (np. _ID ORDER_), skróć treść lub ogranicz listę imion.");
            if (phoneValues.Any(phone => PascalBinaryText.Encode(phone).Length > maximumPhoneCharacters))
                throw Failure("Numer telefonu w kolejce SMS ma zbyt wiele znaków.");

            // In the five-argument form, each phone value is normalized: SourceSmsNumbers.Input, a
            // split on its Delimiter, LocalDigits on each part, and empty results dropped. The
            // parts are then rejoined with PhoneSeparator, so QueueData can split them again.
            var phones = args.Count == 5
                ? phoneValues.Select(value => string.Join(RalroRen.Web.Sending.MassAlphaSmsSender.PhoneSeparator,
                    RalroRen.Web.Sending.SourceSmsNumbers.Input(value).Split(
                        RalroRen.Web.Sending.SourceSmsNumbers.Delimiter,
                        StringSplitOptions.RemoveEmptyEntries)
                        .Select(RalroRen.Web.Sending.SourceSmsNumbers.LocalDigits)
                        .Where(number => number.Length != 0))).ToArray()
                : phoneValues.Select(BinaryResult).ToArray();
            return QueueData(orderIds, phones, bodies);
        });

    // The cells of a script array or open array argument; null for a single value.
    private static IReadOnlyList<object?>? Items(object? value) => value switch
    {
        PascalArray array => array.Values,
        PascalOpenArray open => open.Values,
        _ => null
    };

    // A phone value handed on as the script gave it, in plain text.
    private static string BinaryResult(string? value) => PascalBinaryText.Decode(value ?? "").Trim();

    /// <summary>
    /// Queues the messages for the SMS delivery: one dk_sms row per number, due now. A shorter
    /// list repeats its last value, and a row keeps its record (idr) and table when the queue
    /// table has those columns. Returns the id of the last row.
    /// </summary>
    private string QueueData(IReadOnlyList<string?> orderIds, IReadOnlyList<string> phones, IReadOnlyList<string> bodies)
    {
        // Columns maps column names to type text; the type is read later to choose the clock
        // format.
        var columns = Columns("dk_sms");
        if (!new[] { "tel", "wiadomosc", "data_w", "data_s", "status" }.All(columns.ContainsKey))
            throw Failure("SendSMS: struktura tabeli dk_sms nie zawiera pól kolejki.");
        var now = Now;
        // A column whose type contains "int" gets Unix seconds; any other column gets the DateTime
        // itself. Both timestamps come from one Now read, so data_w and data_s match.
        object Clock(string column) => columns[column].Contains("int", StringComparison.OrdinalIgnoreCase)
            ? new DateTimeOffset(now).ToUnixTimeSeconds() : now;
        // The record link is written only when both idr and tabela exist.
        var related = columns.ContainsKey("idr") && columns.ContainsKey("tabela");
        long id = 0;
        // The loop runs once per entry of the longest list. For example, with 1 order id, 3 phone
        // values and 1 body, indexes 0 to 2 run, and At reuses the single order id and body for
        // each.
        for (var index = 0; index < Math.Max(orderIds.Count, Math.Max(phones.Count, bodies.Count)); index++)
        {
            // Clamps the index to the list's last entry; the lists are never empty here because
            // each one was built with at least one element.
            T At<T>(IReadOnlyList<T> values) => values[Math.Min(index, values.Count - 1)];
            // NumberStyles.None rejects signs, spaces and separators, so an id such as "-5" or "
            // 12" is stored as record 0.
            var record = long.TryParse(At(orderIds), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0L;
            // One phone value can hold several numbers; each gets its own row with the same body.
            foreach (var number in At(phones).Split(RalroRen.Web.Sending.MassAlphaSmsSender.PhoneSeparator,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only 3 to 15 ASCII digits pass, so any leftover plus sign, space or letter stops
                // the whole queue.
                if (number.Length is < 3 or > 15 || !number.All(char.IsAsciiDigit))
                    throw Failure("SendSMS: niepoprawny numer telefonu odbiorcy.");
                // @table and @record are always passed but are only referenced when the related
                // columns exist.
                id = WriteParameters("INSERT INTO dk_sms(tel,wiadomosc,data_w,data_s,status" + (related ? ",tabela,idr" : "") +
                    ") VALUES(@number,@body,@written,@due,@status" + (related ? ",@table,@record" : "") + ")",
                    ("@number", number), ("@body", At(bodies)), ("@written", Clock("data_w")), ("@due", Clock("data_s")),
                    ("@status", "md:queued"), ("@table", context.TableName), ("@record", record));
                // A non-positive insert id stops the series; rows already inserted in this call
                // remain in the transaction.
                if (id <= 0) throw Failure("SendSMS: nie potwierdzono zapisu do kolejki.");
                RememberWrittenRecord("dk_sms", id);
            }
        }
        // Returns the id of the last row inserted, or "0" when no number was found.
        return id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries each format in order with the invariant culture. A value that matches none, or that
    /// parses to a year below 1900, yields the fallback.
    /// </summary>
    private static DateTime ParseSourceDeliveryDate(string value, DateTime fallback)
        => DateTime.TryParseExact(value,
            [PrestaOrderDateFormat, "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) && result.Year >= 1900
            ? result : fallback;

    /// <summary>
    /// Returns "100" without contacting the gateway when typUrzadzeniaSMS is not 0. When the login
    /// or password is missing, it adds an info message and returns "false". Otherwise it returns
    /// the gateway's answer and adds an error message when that answer is "false".
    /// </summary>
    private string ReadSourceSmsCredits()
    {
        if (Integer(GetOptions("typUrzadzeniaSMS", "0"), 0) != 0) return "100";
        var login = GetOptions("SMSLogin", "");
        var password = GetOptions("SMSPassword", "");
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            // The existing-message check keeps repeated calls from adding the same notice more
            // than once.
            if (!context.Messages.Any(item => item.Kind == "info"
                && item.Text == "Nie skonfigurowano konta bramki SMS. Szkic można zapisać; wysyłka wymaga konfiguracji konta."))
                context.Messages.Add(new PascalMessage("info", "Nie skonfigurowano konta bramki SMS. Szkic można zapisać; wysyłka wymaga konfiguracji konta."));
            return "false";
        }
        // This is a blocking wait on an async HTTP call; cancellation comes through cancellationToken.
        var result = SourceSmsCredits.ReadAsync(CreditsHttp,
            _sourceConfiguration?["LegacySmsCreditsEndpoint"] ?? "https://sms-gateway.example/smsmaxapi/smsmaxapi.php",
            login, password, cancellationToken).GetAwaiter().GetResult();
        if (result == "false" && !context.Messages.Any(item => item.Kind == "error"
            && item.Text == "Nie udało się odczytać kredytów SMS. Sprawdź konfigurację konta i połączenie z bramką."))
            context.Messages.Add(new PascalMessage("error", "Nie udało się odczytać kredytów SMS. Sprawdź konfigurację konta i połączenie z bramką."));
        return result;
    }

    /// <summary>
    /// Runs the effect of the script function fUsunDuplikatyTotal: in the table named by the first
    /// argument, it keeps the lowest id of each group formed by the second argument's GROUP BY
    /// text. The third argument is appended after the WHERE clause. Before deleting, it checks that
    /// the function's script source still hashes to the stored value.
    /// </summary>
    private string RemoveSourceDuplicates(IReadOnlyList<object?> args)
    {
        if (args.Count != 3) throw Failure("fUsunDuplikatyTotal wymaga trzech argumentów.");
        var modules = _sourceConfiguration?["MergedModulesPath"];
        if (string.IsNullOrEmpty(modules) || !Path.IsPathFullyQualified(modules))
            throw Failure("fUsunDuplikatyTotal wymaga skonfigurowanego źródła modułów.");
        // The module source must sit under a fully qualified MergedModulesPath, in
        // modules/functions_wspolne.pas.
        var path = Path.Combine(modules, "modules", "functions_wspolne.pas");
        if (!ModuleFiles.Exists(path)) throw Failure("Brak źródła functions_wspolne.fUsunDuplikatyTotal.");
        const string SqlHash = "48AF19D533E0A9CB6C834B31018396F252CB8881E5D7A0492F5B348B231AD527";
        // Reads up to 2,000,000 characters and extracts the text from the line that starts the
        // function declaration to the first later line that starts with "end;". Line endings are
        // normalized to \n and the result is trimmed, so the hash does not depend on CRLF or
        // surrounding whitespace.
        var source = Regex.Match(ModuleFiles.ReadText(path, 2_000_000, false), @"^function fUsunDuplikatyTotal\([^\n]*\n.*?^end;", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Value.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        // If the function text differs by even one character, the SHA-256 hex digest changes and
        // the call fails without running SQL.
        if (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))) != SqlHash)
            throw Failure("Zmieniło się źródło fUsunDuplikatyTotal; adapter wymaga ponownego porównania.");
        var table = Text(args[0]);
        var identifier = Identifier(table);
        // A missing table is not an error; the call returns an empty string and deletes nothing.
        if (!TableExists(table)) return "";
        // For table t, grouping "email" and an empty third argument, the statement deletes every t
        // row whose id is not the minimum id of its email group. The inner SELECT is wrapped in
        // the derived table x instead of reading the target table directly.
        var sql = "DELETE FROM " + identifier + " WHERE id NOT IN (SELECT x.id FROM (SELECT min(n.id) AS id FROM " + identifier + " n GROUP BY " + Text(args[1]) + ") x) " + Text(args[2]);
        // The grouping and trailing texts are inserted as raw SQL, so the assembled text must
        // split into exactly one statement.
        if (PascalSqlWriteBatch.Split(sql).Count != 1) throw Failure("fUsunDuplikatyTotal wymaga pojedynczej instrukcji SQL.");
        Execute(sql);
        return "";
    }
    internal IConfiguration? ThumbnailConfiguration { get; set; }

    /// <summary>
    /// Falls back to the source configuration when no thumbnail configuration was set.
    /// </summary>
    private IConfiguration NativeThumbnailConfiguration => ThumbnailConfiguration ?? _sourceConfiguration!;

    /// <summary>
    /// Exports one JPEG cell as a file named table_field_id.jpg and returns what
    /// SourceThumbnailFiles.Save returns. It returns an empty string when the row is missing or the
    /// cell is empty or NULL. Errors become ApiException values whose messages name the table,
    /// field and record.
    /// </summary>
    private string SaveNativeThumbnail(IReadOnlyList<object?> args)
    {
        const int maximumBytes = 8 * 1024 * 1024;

        if (args.Count != 3)
            throw new ApiException(422, "source_thumbnail_arguments",
                "SaveThumbnail wymaga tabeli, pola i identyfikatora rekordu.");
        cancellationToken.ThrowIfCancellationRequested();
        var table = Text(args[0]);
        var field = Text(args[1]);
        var recordText = Text(args[2]);
        if (!FormCatalog.ValidIdentifier(table) || !FormCatalog.ValidIdentifier(field)
            || !long.TryParse(recordText, NumberStyles.None, CultureInfo.InvariantCulture, out long record)
            || record < 0)
            throw new ApiException(422, "source_thumbnail_arguments",
                "SaveThumbnail: wybierz poprawną tabelę, pole i nieujemny identyfikator rekordu.");
        string idText = record.ToString(CultureInfo.InvariantCulture);
        // Both permission checks, 6 and 5, must pass for the normalized record id.
        if (!_permissionCheck(6, table, idText) || !_permissionCheck(5, table, idText))
            throw new ApiException(403, "source_thumbnail_forbidden",
                $"Brak prawa odczytu lub eksportu zdjęcia. Tabela: {table}, pole: {field}.");

        // The CASE returns the blob only when it is at most 8 MB, so an oversized cell reports its
        // length without its bytes being transferred.
        string sql = "SELECT OCTET_LENGTH(" + Identifier(field) + ") AS source_bytes, "
            + "CASE WHEN OCTET_LENGTH(" + Identifier(field) + ")<=" + maximumBytes
            + " THEN " + Identifier(field) + " ELSE NULL END AS source_jpeg FROM " + Identifier(table)
            + " WHERE id=@thumbnail_id LIMIT 1";
        var rows = QueryBinaryParameters(sql, 1, 0, [("@thumbnail_id", (object)record)]);
        try
        {
            if (rows.End) return "";
            // A NULL cell has no parsable length and returns "" just like a zero-length one.
            if (!long.TryParse(rows.Cell(0), NumberStyles.None, CultureInfo.InvariantCulture, out long length)
                || length == 0)
                return "";
            if (length > maximumBytes)
                throw new ApiException(422, "source_thumbnail_size",
                    $"SaveThumbnail: JPEG przekracza 8 MB. Tabela: {table}, pole: {field}, rekord: {idText}.");
            byte[]? jpeg = rows.BinaryCell(1)
                ?? throw new ApiException(422, "source_thumbnail_binary",
                    $"SaveThumbnail wymaga binarnego JPEG. Tabela: {table}, pole: {field}, rekord: {idText}.");
            try
            {
                return SourceThumbnailFiles.Save(NativeThumbnailConfiguration,
                    $"{table}_{field}_{idText}.jpg", jpeg, cancellationToken);
            }
            catch (ApiException error)
            {
                // Keeps the original status, code and inner error, and only adds where the failure
                // happened.
                throw new ApiException(error.StatusCode, error.Code,
                    $"{error.Message} Tabela: {table}, pole: {field}, rekord: {idText}.", error);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw new ApiException(422, "source_thumbnail_file",
                    $"Nie można zapisać tymczasowego JPEG. Sprawdź miejsce i dostęp do katalogu plików tymczasowych. Tabela: {table}, pole: {field}, rekord: {idText}.",
                    error);
            }
        }
        finally { rows.InvokeMember("Free"); }
    }

    /// <summary>
    /// Without a thumbnail configuration, it builds one from environment variables before dropping
    /// every cached thumbnail for this database.
    /// </summary>
    private string ClearLocalThumbnails()
    {
        var configuration = ThumbnailConfiguration
            ?? new ConfigurationBuilder().AddEnvironmentVariables().Build();
        new ThumbnailCache(configuration).InvalidateDatabase(info);
        return "";
    }

    /// <summary>
    /// Invalidates one record's cached thumbnail, or every record's thumbnail with "*" when all is
    /// set. Id 0 is accepted only together with all. The owner is parsed with default number
    /// styles, so a leading sign parses, but negative values are rejected.
    /// </summary>
    private string InvalidateLocalThumbnail(string table, string owner, bool all)
    {
        if (!FormCatalog.ValidIdentifier(table) || !long.TryParse(owner, out long id)
            || id < 0 || (!all && id == 0))
            throw Failure("Wybierz poprawny rekord do odświeżenia miniatury.");
        var configuration = ThumbnailConfiguration
            ?? new ConfigurationBuilder().AddEnvironmentVariables().Build();
        new ThumbnailCache(configuration).Invalidate(
            info, table, all ? "*" : id.ToString(CultureInfo.InvariantCulture));
        return "";
    }

    /// <summary>
    /// Applies only to a new dk_sprzedaz record (RecordId "0") that has an open savepoint. Exactly
    /// one level may be open; it is released and _cartModalCheckpoint is set. Deeper nesting fails
    /// instead of being committed partly.
    /// </summary>
    internal void CheckpointCartModal()
    {
        if (context.TableName != "dk_sprzedaz" || context.RecordId != "0"
            || _sourceTransactions.Count == 0) return;
        if (_sourceTransactions.Count != 1)
            throw Failure("Zagnieżdżona transakcja koszyka nie może przekroczyć granicy okna.");
        CommitSourceTransaction();
        _cartModalCheckpoint = true;
    }

    /// <summary>
    /// Opens a nested level as a named SAVEPOINT, capped at 16 levels. The sequence number only
    /// grows, so a name is not reused within this host even after a release.
    /// </summary>
    private bool StartSourceTransaction() => DatabaseOperation(() =>
    {
        RequireWrite();
        if (_sourceTransactions.Count >= 16)
            throw Failure("Przekroczono limit zagnieżdżonych transakcji źródłowych.");
        // For example, with sequence 4 the next name is the prefix followed by "_5".
        string name = $"{_sourceTransactionPrefix}_{(++_sourceTransactionSequence).ToString(CultureInfo.InvariantCulture)}";
        using (var command = Command($"SAVEPOINT {name}")) command.ExecuteNonQuery();
        _sourceTransactions.Push(name);
        context.HostValues["database:sourceTransactionDepth"] = _sourceTransactions.Count.ToString(CultureInfo.InvariantCulture);
        return true;
    });

    /// <summary>
    /// Releases the innermost savepoint. It refuses while a rollback has been flagged, so no later
    /// commit can keep a partly undone write.
    /// </summary>
    private bool CommitSourceTransaction() => DatabaseOperation(() =>
    {
        RequireWrite();
        if (context.HostValues.GetValueOrDefault("database:rollbackRequired") == "true")
            throw Failure("Źródłowa operacja SQL wymaga wycofania całego zapisu.");
        if (_sourceTransactions.Count == 0)
            throw Failure("Brakuje otwartej źródłowej transakcji do zatwierdzenia.");
        using var command = Command($"RELEASE SAVEPOINT {_sourceTransactions.Peek()}");
        command.ExecuteNonQuery();
        // The stack is popped only after the release succeeds, so a failed RELEASE leaves the
        // depth unchanged.
        _sourceTransactions.Pop();
        context.HostValues["database:sourceTransactionDepth"] = _sourceTransactions.Count.ToString(CultureInfo.InvariantCulture);
        return true;
    });

    /// <summary>
    /// Sets the rollback flag and clears the remembered written records, even when no savepoint is
    /// open. Then it rolls back to the innermost savepoint and releases it, so that level is gone
    /// rather than left open.
    /// </summary>
    private bool RollbackSourceTransaction() => DatabaseOperation(() =>
    {
        RequireWrite();
        context.HostValues["database:rollbackRequired"] = "true";
        _writtenRecords.Clear();
        if (_sourceTransactions.Count > 0)
        {
            string name = _sourceTransactions.Peek();
            using (var command = Command($"ROLLBACK TO SAVEPOINT {name}")) command.ExecuteNonQuery();
            using (var command = Command($"RELEASE SAVEPOINT {name}")) command.ExecuteNonQuery();
            _sourceTransactions.Pop();
            context.HostValues["database:sourceTransactionDepth"] = _sourceTransactions.Count.ToString(CultureInfo.InvariantCulture);
        }
        return true;
    });

    /// <summary>
    /// Forces the next SourceUserName call to reload the dictionary from dk_users.
    /// </summary>
    internal void InvalidateUserNames() => _sourceUserNames = null;

    /// <summary>
    /// Maps a positive user id to "imie nazwisko", or to the login when both names are blank; an
    /// unknown or unparsable id gives "". The dictionary is loaded once and reused until
    /// InvalidateUserNames. Its limit, duplicate and schema errors surface as a script diagnostic
    /// for GetUserName on dk_users.
    /// </summary>
    private string SourceUserName(string value)
    {
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long id) || id <= 0)
            return "";
        try
        {
            return DatabaseOperation(() =>
            {
                if (_sourceUserNames == null)
                {
                    var columns = Columns("dk_users");
                    string[] references = ["id", "login", "status"];
                    if (references.Any(name => !columns.ContainsKey(name)))
                        throw new ApiException(422, "source_user_names_schema",
                            "Słownik nazw użytkowników wymaga kolumn dk_users.id, login i status.");
                    // A missing optional column is replaced by an empty string literal, so the
                    // SELECT always returns four columns.
                    string optional(string name) => columns.ContainsKey(name)
                        ? $"`{name}`" : "''";
                    using var read = Command(
                        "SELECT id,login," + optional("imie") + "," + optional("nazwisko") +
                        $" FROM `{info.Database.Replace("`", "``")}`.`dk_users` "
                        + "WHERE status>=0 AND status<10 AND login<>'' ORDER BY id LIMIT 10001");
                    using var reader = read.ExecuteReaderAsync(cancellationToken).GetAwaiter().GetResult();
                    var users = new Dictionary<string, string>(StringComparer.Ordinal);
                    int textLength = 0;
                    while (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
                    {
                        string code = reader.GetValue(0)?.ToString() ?? "";
                        string full = $"{reader.GetValue(2)} {reader.GetValue(3)}".Trim();
                        if (full.Length == 0) full = reader.GetValue(1)?.ToString() ?? "";
                        textLength += code.Length + full.Length;
                        // The check runs before adding, so exactly 10000 users fit; LIMIT 10001
                        // reads one more row, just enough to detect overflow.
                        if (users.Count >= 10_000 || textLength > 4_000_000)
                            throw new ApiException(422, "source_user_names_limit",
                                "Słownik nazw użytkowników przekracza limit jednej operacji (10000 osób / 4 mln znaków).");
                        if (!users.TryAdd(code, full))
                            throw new ApiException(422, "source_user_names_duplicate",
                                "Tabela dk_users zawiera powtórzony identyfikator użytkownika.");
                    }
                    _sourceUserNames = users;
                }
                // The key is the re-formatted id, so "0042" finds user "42".
                return _sourceUserNames.GetValueOrDefault(id.ToString(CultureInfo.InvariantCulture), "");
            });
        }
        catch (ApiException error)
        {
            throw new PascalRuntimeException([new PascalDiagnostic(
                error.Code, error.Message, 0, 0, null, null, null)
            { Subject = "dk_users", HostFunction = "GetUserName" }], error);
        }
    }
    /// <summary>
    /// Trims the value and maps each Polish diacritic to the ASCII letter at the same position in
    /// the second string. ASCII letters, digits and underscores are kept, and any other character
    /// becomes '_'. For example, "Cena łączna 2" becomes "Cena_laczna_2".
    /// </summary>
    public static string SourceVariableName(string value) =>
        new(value.Trim().Select(c =>
        {
            int index = "ąĄęĘśŚóÓłŁńŃćĆŻżŹź".IndexOf(c);
            return index >= 0 ? "aAeEsSoOlLnNcCZzZz"[index]
                : c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or >= '0' and <= '9' ? c : '_';
        }).ToArray());

    /// <summary>
    /// Returns the normalized name, which must be 1 to 200 characters long. It is refused under any
    /// setup authorization, and dk_variables must exist with id, nazwa and wartosc columns.
    /// </summary>
    private string VariableWriteName(string source)
    {
        string name = SourceVariableName(source);
        if (name.Length is < 1 or > 200)
            throw Failure("Niepoprawna nazwa zmiennej źródłowej.");
        if (setupAuthorization != null)
            throw SetupFailure("Ten formularz ustawień nie udostępnia ogólnego zapisu zmiennych.");
        if (!TableExists("dk_variables")) throw Failure("Zapis zmiennej wymaga istniejącej tabeli dk_variables.");
        var columns = Columns("dk_variables");
        if (!columns.ContainsKey("id") || !columns.ContainsKey("nazwa") || !columns.ContainsKey("wartosc"))
            throw Failure("Brakuje źródłowych kolumn dk_variables.");
        return name;
    }

    /// <summary>
    /// Updates the row with this name or inserts one when none exists; the FOR UPDATE read locks
    /// the row before the choice. It then refreshes the transaction cache (when one exists), the
    /// setup map (when loaded) and the context's copy.
    /// </summary>
    private object? SetSourceVariable(string source, string value)
    {
        string name = VariableWriteName(source);
        TransactionalTable("dk_variables");
        string existing = ParameterScalar("SELECT id FROM dk_variables WHERE nazwa=@name LIMIT 1 FOR UPDATE", "", ("@name", name));
        if (existing.Length == 0)
            WriteParameters("INSERT INTO dk_variables(nazwa,wartosc) VALUES(@name,@value)",
                ("@name", name), ("@value", value));
        else
            WriteParameters("UPDATE dk_variables SET wartosc=@value WHERE nazwa=@name",
                ("@name", name), ("@value", value));
        if (transaction != null && SourceVariableCache.TryGet(info, transaction, out var cache))
            cache.Set(transaction, ReadVariableRows, name, value);
        if (_setupVariables != null) _setupVariables[name] = value;
        context.UpdateDatabaseVariable(name, value);
        return PascalNil.Instance;
    }

    /// <summary>
    /// Returns true whether or not it inserts. It checks the loaded map, then a plain SELECT, then
    /// a locking SELECT before inserting. The modul and ver columns are added only for non-empty
    /// values, and every named column must exist. After the insert, the in-memory copies are
    /// updated only when the map was empty.
    /// </summary>
    private bool CreateSourceVariable(string source, string value, string description, string module, string version)
    {
        string name = VariableWriteName(source);
        // Loads the map from the transaction cache when available; otherwise it uses
        // ReloadVariables.
        if (_setupVariables == null)
        {
            if (transaction != null && SourceVariableCache.TryGet(info, transaction, out var cache))
                _setupVariables = cache.Read(transaction, ReadVariableRows, false);
            else
                ReloadVariables();
        }
        if (_setupVariables!.ContainsKey(name)) return true;
        // Reloading an event-loaded view can miss a variable created between
        // repeated GetVarVal calls. The ordinary SELECT therefore precedes
        // locking/inserting; an exact duplicate remains idempotent and unlike
        // the source's bare INSERT, cannot abort the whole initialization.
        if (ParameterScalar("SELECT id FROM dk_variables WHERE nazwa=@name LIMIT 1", "", ("@name", name)).Length != 0)
            return true;
        TransactionalTable("dk_variables");
        if (ParameterScalar("SELECT id FROM dk_variables WHERE nazwa=@name LIMIT 1 FOR UPDATE",
            "", ("@name", name)).Length != 0) return true;
        var columns = Columns("dk_variables");
        var names = new List<string> { "nazwa", "wartosc", "opis", "modyf_time" };
        var parameters = new List<(string, object?)>
        {
            ("@name", name), ("@value", value), ("@description", description),
            ("@stamp", context.LocalNow()),
        };
        if (module.Length > 0) { names.Add("modul"); parameters.Add(("@module", module)); }
        if (version.Length > 0) { names.Add("ver"); parameters.Add(("@version", version)); }
        if (names.Any(n => !columns.ContainsKey(n)))
            throw Failure("CreateVariable wymaga kolumn metadanych zadeklarowanych w źródłowym wywołaniu.");
        // Column names are quoted through Identifier, and the placeholders follow the same order
        // as the names list.
        WriteParameters($"INSERT INTO dk_variables({string.Join(',', names.Select(Identifier))}) VALUES({string.Join(',', parameters.Select(p => p.Item1))})", parameters.ToArray());
        if (_setupVariables.Count == 0)
        {
            _setupVariables[name] = value;
            if (transaction != null && SourceVariableCache.TryGet(info, transaction, out var cache))
                cache.Set(transaction, ReadVariableRows, name, value);
            context.RefreshDatabaseVariables(_setupVariables);
        }
        return true;
    }

    /// <summary>
    /// Appends each row's ConvertToXML output and moves to the next row. It fails once the text
    /// passes 8,000,000 characters, and the reader is freed even on failure.
    /// </summary>
    internal string RowToXml(string sql)
    {
        var reader = Query(sql, 0, 0);
        try
        {
            var builder = new StringBuilder();
            while (!reader.End)
            {
                builder.Append(reader.InvokeMember("ConvertToXML", ["", true]));
                if (builder.Length > 8_000_000) throw Failure("XML danych przekracza limit rozmiaru.");
                reader.InvokeMember("Next");
            }
            return builder.ToString();
        }
        finally { reader.InvokeMember("Free"); }
    }

    /// <summary>
    /// Builds one row element with a child per column, named in lowercase; VerifyNCName throws for
    /// a name that is not a valid XML name. A binary cell becomes "%binary%" plus hex, for example
    /// bytes 01 AB become "%binary%01AB". Markup goes through SourceMarkupValue when
    /// sourceFormatting is set, attachment text over 600 characters is encoded, and anything else
    /// is trimmed and checked by XmlValue.
    /// </summary>
    internal static string RecordXml(IReadOnlyList<string> columns, Func<int, string> cell,
        string extra, Func<int, byte[]?>? binary = null, bool attachments = false,
        bool sourceFormatting = false)
    {
        var row = new XElement("row");
        for (int i = 0; i < columns.Count; i++)
        {
            string name = columns[i].ToLowerInvariant();
            XmlConvert.VerifyNCName(name);
            byte[]? bytes = binary?.Invoke(i);
            string raw = bytes == null ? cell(i) : "";
            string value = bytes != null ? "%binary%" + Convert.ToHexString(bytes)
                    : sourceFormatting && (raw.Contains('<', StringComparison.Ordinal)
                        || raw.Contains("/>", StringComparison.Ordinal))
                    ? SourceMarkupValue(raw) : attachments && raw.Length > 600
                    ? PascalBinaryText.Encode(raw) : XmlValue(raw.Trim());
            // The two sentinel date strings are written as empty values.
            if (value is "1900-12-30" or "1899-12-30") value = "";
            row.Add(new XElement(name, value));
        }
        if (extra.Length > 0)
        {
            // The extra fragment is parsed with DTDs prohibited, no resolver and an
            // 8,000,000-character cap. Wrapping it in root lets it hold several top-level nodes.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 8_000_000,
            };
            using var text = new StringReader("<root>" + extra + "</root>");
            using var fragment = XmlReader.Create(text, settings);
            row.Add(XElement.Load(fragment).Nodes());
        }
        return row.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Returns the checked inner text of the first body element found, trying lowercase before
    /// uppercase. For example, "&lt;html&gt;&lt;body&gt;Hi&lt;/body&gt;&lt;/html&gt;" gives "Hi".
    /// An empty lowercase body gives "". An empty uppercase body, or a missing closing tag, leads
    /// to the whole text being encoded.
    /// </summary>
    private static string SourceMarkupValue(string text)
    {
        foreach (string tag in new[] { "body", "BODY" })
        {
            int start = text.IndexOf("<" + tag + ">", StringComparison.Ordinal);
            if (start < 0) continue;
            start += tag.Length + 2;
            int end = text.IndexOf("</" + tag + ">", start, StringComparison.Ordinal);
            if (end > start || end == start && tag == "body") return XmlValue(text[start..end]);
        }
        return PascalBinaryText.Encode(text);
    }

    /// <summary>
    /// Returns the text unchanged when every character is allowed in XML; otherwise it returns the
    /// encoded form.
    /// </summary>
    internal static string XmlValue(string text)
    {
        try
        {
            XmlConvert.VerifyXmlChars(text);
            return text;
        }
        catch (XmlException)
        {
            return PascalBinaryText.Encode(text);
        }
    }

    /// <summary>
    /// The post-increment gives each call the next HTTP position, and the current value is passed
    /// to Read.
    /// </summary>
    private async ValueTask<object?> ReadVatStatusAsync(IReadOnlyList<object?> args)
    {
        var request = SourceVatStatus.Create(args, _sourceConfiguration);
        return await SourceVatStatus.Read(Http!, HttpEffects!,
            context.SourceHttpPosition++, request, cancellationToken);
    }
}
