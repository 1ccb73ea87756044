/*
 * Connects Pascal scripts to one database connection and optional transaction, and runs the
 * script-visible host functions that work on records, files and outside services. TryInvokeAsync
 * matches a function name without regard to case and sends the call to its handler. Most handlers
 * check an operation right through _permissionCheck, take the next effect position from
 * context.SourceHttpPosition and run the side effect through HttpEffects.SendExternal under a
 * fingerprint, so a recorded effect is matched only by the same call at the same position.
 * Warnings from these calls go into context.Messages rather than failing the script. Rebind moves
 * the host onto another host's binding and clears every per-binding cache, so tables and columns
 * are read afresh.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost(DbConnection connection, DbTransaction? transaction, ConnectionInfo info,
    PascalExecutionContext context, bool allowWrite, CancellationToken cancellationToken,
    SetupDatabaseAuthorization? setupAuthorization = null, Action<string>? writeValidator = null,
    Func<string, string>? readTransform = null) : IPascalHostObject, IPascalAsyncHostObject
{
    const string BlacklistTable = "dk_blacklist";
    const string BlacklistInsert = "INSERT INTO dk_blacklist(email) VALUES(@address)";
    const string MailTable = "dk_mails";
    /// <summary>
    /// LegacyMovePrefix and LegacyMoveSuffix are joined around a text to form one UPDATE whose LIKE
    /// pattern matches that text anywhere in od_email, moving only rows whose id_folder is 0 to
    /// folder 3.
    /// </summary>
    const string LegacyMovePrefix = "UPDATE dk_mails SET id_folder=3 WHERE od_email like '%";
    const string LegacyMoveSuffix = "%' AND id_folder=0";
    internal const int SourceMailPendingFolder = -95;
    internal const string PlannerReminderMailDomain = "planner-reminder.desktop.selsalin.invalid";
    const int SourceMailAttachmentBytes = 5500000;
    internal const int PrestaOrderPageSize = 100;
    const string PrestaOrdersSelect = "SELECT * FROM ps_orders LEFT JOIN ps_currency ON ps_orders.id_currency=ps_currency.id_currency";
    const string PrestaOrderDateFormat = "yyyy-MM-dd HH:mm:ss";
    const string PrestaOrderCursorColumn = "g5_extdb_order_date";
    /// <summary>
    /// The caller appends the document number and the closing quote to this lookup.
    /// </summary>
    const string LegacyOrderLookup = "SELECT id FROM dk_zamowienia WHERE nrdok='";
    /// <summary>
    /// The caller appends the whole WHERE condition after this prefix.
    /// </summary>
    const string LegacyCustomerLookup = "SELECT id FROM dk_firmy WHERE ";
    public const string SetupCeidgVariable = "aktualizuj_z_ceidg_wydruk";
    /// <summary>
    /// Column maps are cached per table name without regard to case; Rebind clears them, so a new
    /// binding reads them afresh.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> _columns = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _transactional = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, bool> _tablePresence = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds lowercased table names with positive ids only, as RememberWrittenRecord enforces;
    /// Rebind empties it.
    /// </summary>
    readonly HashSet<(string Table, long Id)> _writtenRecords = [];
    /// <summary>
    /// Open source transactions; Rebind refuses to run while this or the next host's stack is not
    /// empty.
    /// </summary>
    readonly Stack<string> _sourceTransactions = new();
    /// <summary>
    /// "N" gives 32 hex digits without hyphens, so each host instance gets its own transaction-name
    /// prefix.
    /// </summary>
    readonly string _sourceTransactionPrefix = "g5_pas_" + Guid.NewGuid().ToString("N");
    int _operations;
    int _sourceTransactionSequence;
    /// <summary>
    /// When set, Rebind clears it and starts a new source transaction after switching the binding.
    /// </summary>
    bool _cartModalCheckpoint;
    /// <summary>
    /// The three operations are taken from their Current values when the host is built and are
    /// replaced by the next host's values in Rebind.
    /// </summary>
    SourceBackupOperation? _sourceBackup = SourceBackupOperation.Current;
    SourceAttachmentOperation? _sourceAttachments = SourceAttachmentOperation.Current;
    SourceThreadOperation? _sourceThreads = SourceThreadOperation.Current;
    /// <summary>
    /// BindPermission both returns the captured check and stores it in the context, so host and
    /// context use the same check.
    /// </summary>
    Func<int, string, string?, bool> _permissionCheck = BindPermission(context);
    SourceThreadCollector? _threadCollector;
    SourceHttpEffects _httpEffects = new();
    /// <summary>
    /// Three states: null means not yet decided; Rebind resets it to null.
    /// </summary>
    bool? _skipNativeValidation;
    (string Table, string Field, long Value)? _privateListDraft;
    readonly HashSet<string> _sqlUserVariables = new(StringComparer.OrdinalIgnoreCase);
    string? _typedDraftState, _typedDraftOwner;
    long _typedDraftRelation;
    Dictionary<string, long> _typedDraftBindings = new(StringComparer.OrdinalIgnoreCase);
    (string Owner, string Field)[] _typedDraftSqlBindings = [];
    int _externalDatabaseAttempts;
    IReadOnlySet<string>? _blacklistSenders;
    bool _blacklistLockHeld;
    bool _blacklistAdministrator;
    string? _pendingBlacklistMove;
    readonly HashSet<string> _blacklistMoved = new(StringComparer.Ordinal);
    string? _openedPressAccessPath;
    long? _prestaProfile;
    IConfiguration? _sourceConfiguration;
    LicenseStatus? _moduleLicense;
    PascalTableObject? _prestaOrders;
    long? _prestaOrderShop;
    string? _prestaOrderCheckpoint;
    string? _prestaOrderPreviousCheckpoint;
    PrestaOrderPosition? _prestaOrderResume;
    PrestaOrderPosition? _prestaOrderNext;
    string? _prestaLinkedOrderId;
    PascalTableObject? _prestaInvoiceAddress;
    PrestaOrder? _pendingPrestaOrder;
    bool _prestaGuest;
    int _prestaPageRows;
    bool _plannerCronLockHeld;
    readonly Dictionary<string, string> _optionsCache = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, string>? _setupVariables;
    Dictionary<string, string>? _setupCompany;
    bool _setupIdentityChecked;
    Dictionary<string, string>? _sourceUserNames;
    // Script ids and counters are plain non-negative integers; send times begin with an integer.
    static readonly Regex NON_NEGATIVE_TEXT_VALUE = new(@"\A[0-9]+\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored only at the start, so Match returns the leading integer: "15:30" yields "15", "-3"
    /// yields "-3", and "x1" does not match.
    /// </summary>
    static readonly Regex INTEGER_TEXT_VALUE = new(@"\A-?[0-9]+", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each name and value pair is added to the command in the given order through the provider's
    /// helper.
    /// </summary>
    static void AddParameters(DbCommand command, IEnumerable<(string Name, object? Value)> parameters)
    {
        foreach (var (name, value) in parameters) Database.Providers.BusinessDb.AddWithValue(command.Parameters, name, value);
    }

    /// <summary>
    /// Returns the number of weekend days between the two dates plus the dk_harmonogram dates that
    /// fall within the same range, as a decimal.
    /// </summary>
    object SourceFreeDays(IReadOnlyList<object?> arguments) => DatabaseOperation(() =>
    {
        // Exactly two arguments are accepted; any other count fails before any date is converted.
        if (arguments.Count != 2)
            throw Failure("FreeDaysBetweenDate wymaga dwóch dat.");
        var first = PascalDates.Convert(arguments[0]);
        var second = PascalDates.Convert(arguments[1]);
        // Whole days between the dates, with any time-of-day fraction dropped: 1.75 days gives 1,
        // and the order of the dates does not matter.
        var days = (int)Math.Truncate(Math.Abs(first.ToOADate() - second.ToOADate()));
        var lower = first < second ? first : second;
        // DayOfWeek counts Sunday as 0 and Saturday as 6, so after the full weeks a weekday sum of
        // 6 passes one Saturday and 7 passes one Sunday. Example: from a Friday (5) over 3 days, 0
        // full weeks plus weekday 8 gives 2 free days; from a Monday (1) over 10 days, 1 full week
        // gives 2 and weekday 4 adds none.
        var weekday = (int)lower.DayOfWeek + days % 7;
        var free = days / 7 * 2 + (weekday >= 6 ? 1 : 0) + (weekday >= 7 ? 1 : 0);
        var table = QueryCore(
            "SELECT data FROM dk_harmonogram WHERE data>=@from AND data<=@to",
            0,
            0,
            ("@from", PascalDates.NowText(first)),
            ("@to", PascalDates.NowText(second)));
        // The loop visits every returned schedule row up to RowCount.
        for (var position = 0; position < Integer(table.GetMember("RowCount"), 0); position++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Moving Position makes Cell(0) read the first column of that row.
            table.SetMember("Position", position);
            var value = PascalDates.Convert(table.Cell(0)!);
            // Each schedule date within the inclusive range adds one free day to the weekend
            // count.
            if (value >= first && value <= second) free++;
        }
        return (decimal)free;
    });
    internal SourceCepikClient Cepik { get; set; } = SourceCepikClient.Shared;
    internal SourceCepikReads CepikReads { get; set; } = new();
    /// <summary>
    /// Returns false and a default result for any name it does not handle. Argument and permission
    /// checks in most branches run at once, so their failures throw from this method itself, not
    /// from the returned task.
    /// </summary>
    internal bool TryInvokeAsync(string name, IReadOnlyList<object?> args, out ValueTask<object?> result)
    {
        result = default;
        if (name.Equals("TDatabase.CreateWithTimeout", StringComparison.OrdinalIgnoreCase))
        {
            result = OpenSourceExternalDatabaseWithTimeoutAsync(args);
            return true;
        }
        if (name.Equals("TDatabase.Create", StringComparison.OrdinalIgnoreCase))
        {
            result = OpenSourceExternalDatabaseAsync(SourceExternalDatabase.ConstructorRequest(args));
            return true;
        }
        if (name.Equals("ExtDB", StringComparison.OrdinalIgnoreCase))
        {
            result = OpenSourceExternalDatabaseAsync(SourceExternalDatabase.Request(args));
            return true;
        }
        if (name.Equals("RunDelAttachment", StringComparison.OrdinalIgnoreCase))
        {
            // Exactly one argument; an empty or "0" id is then returned as empty text before any
            // context or permission check.
            if (args.Count != 1) throw new ApiException(422, "attachment_delete_arguments", "RunDelAttachment wymaga jednego identyfikatora załącznika.");
            var id = Text(args[0]);
            if (id.Length == 0 || id == "0")
            {
                result = ValueTask.FromResult<object?>("");
                return true;
            }
            // NumberStyles.Integer allows surrounding spaces and a sign, so " +42 " becomes "42";
            // a negative id passes here and at both checks below, and is only turned away inside
            // the task.
            if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                throw new ApiException(422, "attachment_delete_arguments", "Podaj poprawny identyfikator załącznika.");
            id = number.ToString(CultureInfo.InvariantCulture);
            // Without an active attachment operation the call fails before any permission check.
            var operation = _sourceAttachments ?? throw new ApiException(422, "attachment_delete_context", "RunDelAttachment wymaga aktywnej, zalogowanej operacji bazy danych.");
            operation.RequireDeleteActive();
            if (!_permissionCheck(3, "dk_attachments", id))
                throw new ApiException(403, "attachment_delete_forbidden", "Bieżące konto nie ma prawa usuwania lokalnego pliku tego załącznika.");
            result = Async(async cancellationToken =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A negative number names no attachment: nothing is deleted.
                if (number < 0) return "";
                var plan = await operation.ReadLocal(id, cancellationToken);
                operation.RequireDeleteActive();
                // When a local record exists, the account also needs right 3 on its table and
                // owner.
                if (plan != null && !_permissionCheck(3, plan.Table, plan.Owner))
                    throw new ApiException(403, "attachment_delete_owner_forbidden", "Bieżące konto nie ma prawa usuwania danych właściciela załącznika.");
                // The fingerprint covers the id and the local plan, so a recorded effect for this
                // position matches only the same deletion.
                var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { id, plan }))));
                // Unlike the other branches, the effect position here is taken when the task runs,
                // after the local record is read.
                var position = context.SourceHttpPosition++;
                var reply = await HttpEffects.SendExternal("attachment-delete", fingerprint, position, () =>
                {
                    // Checked inside the effect, so an operation that stopped meanwhile deletes
                    // nothing.
                    operation.RequireDeleteActive();
                    cancellationToken.ThrowIfCancellationRequested();
                    // Counts as failed only when the local record has a path and deleting that
                    // file fails; no record or no path deletes nothing and gives no warning.
                    var failed = plan?.Path is { } path && !RalroRen.Web.Attachments.AttachmentLocal.TryDeleteFile(path, cancellationToken);
                    return Task.FromResult(new SourceHttpClient.Reply("", failed
                        ? "Nie usunięto pliku załącznika. Sprawdź dostęp do katalogu, uprawnienia i blokadę pliku." : null));
                }, cancellationToken);
                // A failed file deletion becomes a warning only; the script gets empty text either
                // way.
                if (reply.Warning is { } warning) context.Messages.Add(new PascalMessage("warning", warning));
                return "";
            });
            return true;
        }
        if (name.Equals("KopiujZalacznik", StringComparison.OrdinalIgnoreCase))
        {
            var call = SourceAttachmentCopy.Arguments(args);
            var operation = _sourceAttachments ?? throw new ApiException(422, "attachment_copy_context", "KopiujZalacznik wymaga aktywnej, zalogowanej operacji bazy danych.");
            operation.RequireActive();
            // Right 5 is checked on the script's current table and record, not on the attachment
            // being copied.
            if (!_permissionCheck(5, context.TableName, context.RecordId))
                throw new ApiException(403, "attachment_copy_forbidden", "Bieżące konto nie ma prawa eksportu załącznika.");
            result = Async(async cancellationToken =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Ids starting with '-' or equal to "0" name no attachment: a warning is added and
                // 0 is returned without reading anything.
                if (call.Id.StartsWith('-') || call.Id == "0")
                {
                    context.Messages.Add(new PascalMessage("warning", "Brak załącznika o wskazanym identyfikatorze."));
                    return 0m;
                }
                RalroRen.Web.Attachments.AttachmentDownload file;
                // Only attachment_missing becomes a warning and a 0 result; any other ApiException
                // from the read propagates.
                try { file = await operation.Read(call.Id, cancellationToken); }
                catch (ApiException error) when (error.Code == "attachment_missing")
                {
                    context.Messages.Add(new PascalMessage("warning", "Brak dostępnego załącznika o wskazanym identyfikatorze."));
                    return 0m;
                }
                // Checked again after the read, since the operation may have stopped meanwhile.
                operation.RequireActive();
                // 20 * 1024 * 1024 is 20,971,520 bytes; a file of exactly that size passes.
                if (file.Bytes.Length > 20 * 1024 * 1024)
                    throw new ApiException(413, "attachment_size", "Załącznik przekracza limit 20 MB.");
                // The target path is built from the requested directory and the attachment's own
                // file name.
                var target = SourceAttachmentCopy.Destination(call.Directory, file.FileName, cancellationToken);
                var position = context.SourceHttpPosition++;
                // WriteBytes gets RequireActive as a callback; a false result throws 422 inside
                // the effect, so no successful effect is recorded for a failed write.
                await HttpEffects.SendExternal("attachment-copy", SourceAttachmentCopy.Fingerprint(call.Id, target, file), position, () =>
                    SourceLocalFileCopy.WriteBytes(file.Bytes, target, cancellationToken, operation.RequireActive)
                        ? Task.FromResult(new SourceHttpClient.Reply(""))
                        : throw new ApiException(422, "attachment_copy_failed", "Nie można skopiować załącznika do wybranego katalogu. Sprawdź uprawnienia i blokadę pliku."),
                    cancellationToken);
                return 0m;
            });
            return true;
        }
        if (name.Equals("ImportFromErida", StringComparison.OrdinalIgnoreCase))
        {
            // Import needs right 4 on the current table and record; the export branches need right
            // 5.
            if (!_permissionCheck(4, context.TableName, context.RecordId))
                throw new ApiException(403, "source_erida_import_forbidden", "Import Erida wymaga bieżącego prawa importu danych.");
            var call = SourceEridaImportClient.Arguments(args);
            // The received file's name is reserved before the call, so the script may read it
            // right after the call returns.
            HttpEffects.ReceivedFiles.Reserve(context, call.File);
            // The position is taken at once, before the task starts, so later host calls in the
            // script get later positions.
            var position = context.SourceHttpPosition++;
            result = Async(async cancellationToken =>
            {
                var reply = await HttpEffects.SendExternal("erida-import", call.Fingerprint, position, () =>
                {
                    // A file received earlier under this name is dropped before the new receive.
                    HttpEffects.ReceivedFiles.Delete(context, call.File);
                    return EridaImport.Receive(call, cancellationToken);
                }, cancellationToken);
                if (reply.Warning is { } warning) context.Messages.Add(new PascalMessage("warning", warning));
                // Received bytes are published under the name reserved before the call.
                if (reply.ReceivedBytes is { } bytes) HttpEffects.ReceivedFiles.Publish(context, call.File, bytes);
                return reply.Text == "true";
            });
            return true;
        }
        if (name.Equals("ExportToErida", StringComparison.OrdinalIgnoreCase))
        {
            if (!_permissionCheck(5, context.TableName, context.RecordId))
                throw new ApiException(403, "source_erida_forbidden", "Eksport Erida wymaga bieżącego prawa eksportu danych.");
            var call = SourceEridaFtpClient.Arguments(args);
            var position = context.SourceHttpPosition++;
            result = Async(async cancellationToken =>
            {
                // Input yields a stream factory; the Erida send gets the factory itself, so the
                // file is opened only when the send needs it.
                var input = SourceFtpClient.Input(context, call.File, ReadInputFile, cancellationToken);
                var reply = await HttpEffects.SendExternal("ftp", call.Fingerprint, position,
                    () => EridaFtp.Send(call, input, cancellationToken), cancellationToken);
                if (reply.Warning is { } warning) context.Messages.Add(new PascalMessage("warning", warning));
                // Only the exact reply "true" counts as sent.
                return reply.Text == "true";
            });
            return true;
        }
        if (name.Equals("SendToFTP", StringComparison.OrdinalIgnoreCase))
        {
            // Arguments are parsed before the permission check here, so malformed arguments fail
            // first.
            var call = SourceFtpClient.Arguments(args);
            if (!_permissionCheck(5, context.TableName, context.RecordId))
                throw new ApiException(403, "source_ftp_forbidden", "SendToFTP: bieżące konto nie ma prawa eksportu danych.");
            var position = context.SourceHttpPosition++;
            result = Async(async cancellationToken =>
            {
                // The factory is called at once and the stream is disposed when the task ends.
                using var input = SourceFtpClient.Input(context, call.File, ReadInputFile, cancellationToken)();
                // A file of exactly 256 MB passes; one byte more is refused before any hashing or
                // network work.
                if (input.Length > 256L * 1024 * 1024)
                    throw SourceFtpClient.Failure("size", "SendToFTP: plik przekracza limit 256 MB.");
                // The content digest joins the call's fingerprint, so the same call with other file
                // bytes is another effect.
                var digest = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(input, cancellationToken));
                // Hashing read the stream to its end; without rewinding, the send would read no
                // bytes.
                input.Position = 0;
                var reply = await HttpEffects.SendExternal("ftp", call.Fingerprint + ":" + digest, position,
                    () => Ftp.Send(call, () => input, cancellationToken), cancellationToken);
                // Only the exact reply "true" counts as sent.
                return reply.Text == "true";
            });
            return true;
        }
        if (name.Equals("GetVatStatus", StringComparison.OrdinalIgnoreCase))
        {
            result = ReadVatStatusAsync(args);
            return true;
        }
        if (name.Equals("CheckVAT", StringComparison.OrdinalIgnoreCase) || name.Equals("CheckVIES", StringComparison.OrdinalIgnoreCase))
        {
            result = VatQuery(name, args);
            return true;
        }
        if (name.Equals("GetDriversLicense", StringComparison.OrdinalIgnoreCase))
        {
            // Right 6 is required before the configuration and arguments are prepared.
            if (!_permissionCheck(6, context.TableName, context.RecordId))
                throw new ApiException(403, "source_cek_forbidden", "Brak prawa odczytu danych tego dokumentu.");
            var call = SourceDriverLicenseClient.Prepare(_sourceConfiguration, args);
            var position = context.SourceHttpPosition++;
            // The script receives only the parsed text from the recorded reply.
            result = Async(async cancellationToken => (await HttpEffects.SendExternal("driver-license", call.Fingerprint, position,
                // The reply is parsed inside the effect, so the recorded effect holds the parsed
                // text, not the raw body.
                async () => new SourceHttpClient.Reply(SourceDriverLicenseClient.Read(await Http.Send(call, cancellationToken))),
                cancellationToken)).Text);
            return true;
        }
        if (name.Equals("AskAI", StringComparison.OrdinalIgnoreCase))
        {
            // The position is reserved before the request is prepared, since preparation runs
            // inside the task.
            var position = context.SourceHttpPosition++;
            result = Async(async cancellationToken =>
            {
                var request = await SourceAiClient.PrepareAsync(_sourceConfiguration, args, cancellationToken);
                var reply = await HttpEffects.SendExternal("ask-ai", request.Fingerprint, position,
                    () => Http.Send(request.Call, cancellationToken, TimeSpan.FromSeconds(120)), cancellationToken);
                // The reply is read according to the request's streaming flag and protocol.
                return SourceAiClient.Read(reply, request.Streaming, request.Protocol);
            });
            return true;
        }
        if (name.Equals("GetURLContent", StringComparison.OrdinalIgnoreCase) || name.Equals("sendPost", StringComparison.OrdinalIgnoreCase))
        {
            var call = SourceHttpClient.Arguments(name, args);
            // Lowercased so the routine names match without regard to case; it is null when no
            // host call site is active.
            var routine = context.ActiveHostCallSite?.Routine.ToLowerInvariant();
            // Deferral applies only in module 04_faktury, for those two routines in unit
            // functions_ksef_desktop, and only when a gateway operation for this transaction
            // accepts the call. If For gives null or Defer gives false, the call is sent at once
            // below.
            if ((SourceModule == "04_faktury"
                 && routine is "getendpoint2" or "wypchnieciedoksef"
                 && context.ActiveHostCallSite?.UnitName.Equals("functions_ksef_desktop", StringComparison.OrdinalIgnoreCase) == true)
                && KsefGatewayOperation.For(transaction)?.Defer(call, async cancellationToken =>
                {
                    var reply = await Http.Send(call, cancellationToken);
                    // A warning means the data reached the gateway but the request was not
                    // confirmed.
                    if (reply.Warning is { } warning)
                        throw new ApiException(502, "ksef_gateway_notification_unconfirmed", $"Dane zapisano w bramce KSeF. API nie potwierdziło zlecenia. {warning}") { IsUserNotice = true };
                    // Either marker means the gateway refused the program version.
                    if (reply.Text.Contains("(0x83)", StringComparison.OrdinalIgnoreCase) || reply.Text.Contains("(0x86)", StringComparison.OrdinalIgnoreCase))
                        throw new ApiException(409, "ksef_gateway_notification_unconfirmed", "Dane zapisano w bramce KSeF. Bramka odrzuciła wersję programu. Zaktualizuj program i sprawdź status faktury.") { IsUserNotice = true };
                }) == true)
            {
                // The deferred path answers with a fixed notice and takes no effect position.
                result = ValueTask.FromResult<object?>("Zlecenie zostanie przekazane po zapisaniu danych w bramce KSeF.");
                return true;
            }
            var position = context.SourceHttpPosition++;
            result = Async(async cancellationToken =>
            {
                // The shared Send records the reply at the reserved position, as the other
                // branches do through SendExternal.
                var reply = await HttpEffects.Send(Http, call, position, cancellationToken);
                // A warning does not fail the call: it joins the script's messages, named by the
                // function, and the reply text is still returned.
                if (reply.Warning is { } warning) context.Messages.Add(new PascalMessage("warning", $"{name}: {warning}"));
                return reply.Text;
            });
            return true;
        }
        if (name.Equals("GetCEIDG", StringComparison.OrdinalIgnoreCase))
        {
            result = ReadRegistryAsync(args);
            return true;
        }
        if (name.Equals("GetCEPIK", StringComparison.OrdinalIgnoreCase))
        {
            // The series comes from the program info, then from the module license, and is 0 when
            // neither is set.
            var query = SourceCepikClient.ReadArguments(args, ProgramInfo.Program?.Series ?? _moduleLicense?.Series ?? 0);
            // A null reply from the registry read gives the script null rather than XML.
            result = Async(async cancellationToken => (await Cepik.ReadAsync(
                query,
                this,
                this,
                Now,
                cancellationToken))?.Xml);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Starts an external call with the script's cancellation token; the script gets its result
    /// when the call ends.
    /// </summary>
    private ValueTask<object?> Async<T>(Func<CancellationToken, Task<T>> operation)
    {
        // Run is called at once, so the operation starts with the host's token as it is at this
        // moment, and each handler's own cancellationToken parameter shadows the field inside its
        // lambda.
        return Run();
        async ValueTask<object?> Run() => await operation(cancellationToken);
    }

    internal const string CmsPromotionQueueHook = "fnc_insert_dk_sklepy_crn";
    /// <summary>
    /// True only for a non-null form in module 09_cms with exactly this key.
    /// </summary>
    internal static bool CmsPromotionForm(XmlForm? form)
        => form is { Module: "09_cms", Key: "dk_sklepy_cod:default" };
    /// <summary>
    /// Accepts only the pair "deletebuffer", "dk_sklepy_cod", compared with exact case, and only
    /// while the active call site is unit dk_sklepy_cod in routine fonsavebefore; any other call
    /// fails with 422.
    /// </summary>
    internal object? QueueCmsPromotionRefresh(IReadOnlyList<object?> arguments) => DatabaseOperation(() =>
    {
        if (arguments.Count != 2 || Text(arguments[0]) != "deletebuffer" ||
            Text(arguments[1]) != "dk_sklepy_cod" || context.ActiveHostCallSite is not
            { UnitName: "dk_sklepy_cod" } site || !site.Routine.Equals("fonsavebefore", StringComparison.OrdinalIgnoreCase))
            throw new ApiException(422, "cms_promotion_queue_scope",
                "Zlecenie odświeżenia kodów jest dostępne wyłącznie podczas zapisu kodu promocyjnego CMS.");
        // Without the queue table the call returns 0 and writes nothing, before any login or
        // permission check.
        if (!TableExists("dk_sklepy_crn")) return 0m;
        var login = context.LoginIdentity;
        // A login and right 1 on dk_sklepy_crn are both required.
        if (login is null || !_permissionCheck(1, "dk_sklepy_crn", "0"))
            throw new ApiException(403, "cms_promotion_queue_access",
                "Brak uprawnienia do zapisania odświeżenia kodów promocyjnych.");
        TransactionalTable("dk_sklepy_crn");
        var columns = Columns("dk_sklepy_crn");
        // Names and parameters are paired by position. With both optional columns present the
        // statement lists cmd, p1, dt, add_id_users and add_time against @cmd, @table, @due, @user
        // and @now, with dt set to 0.
        var names = new List<string> { "cmd", "p1", "dt" };
        var parameters = new List<(string Name, object? Value)>
            { ("@cmd", "deletebuffer"), ("@table", "dk_sklepy_cod"), ("@due", 0) };
        if (columns.ContainsKey("add_id_users")) { names.Add("add_id_users"); parameters.Add(("@user", login.UserId)); }
        if (columns.ContainsKey("add_time"))
        {
            names.Add("add_time");
            // The time comes from OperationNow when set, which the HttpEffects setter provides,
            // and from the context's local time otherwise.
            parameters.Add(("@now", context.OperationNow?.Invoke() ?? context.LocalNow()));
        }
        var id = WriteParameters("INSERT INTO dk_sklepy_crn (" +
            string.Join(',', names.Select(Identifier)) + ") VALUES (" +
            string.Join(',', parameters.Select(parameter => parameter.Name)) + ")", parameters.ToArray());
        // A non-positive id counts as a failed save and throws 409.
        if (id <= 0) throw new ApiException(409, "cms_promotion_queue_save", "Nie udało się zapisać odświeżenia kodów promocyjnych.");
        RememberWrittenRecord("dk_sklepy_crn", id);
        return (decimal)id;
    });

    /// <summary>
    /// Only positive ids are kept, under the lowercased table name; any write to dk_users also
    /// drops the cached user names, whatever the id.
    /// </summary>
    internal void RememberWrittenRecord(string table, long id)
    {
        if (id > 0) _writtenRecords.Add((table.ToLowerInvariant(), id));
        if (table.Equals("dk_users", StringComparison.OrdinalIgnoreCase))
            InvalidateUserNames();
    }
    internal Action<string, long>? RecordInserted { get; set; }
    internal CancellationToken Cancellation => cancellationToken;
    internal bool WarehouseForeignKeyEnabled { get; set; }
    internal string? StockCorrectionInvoiceCurrency { get; set; }
    internal bool OpenDatabaseMigrationEnabled { get; set; }
    internal Action<bool>? RowStatusMigrationProgress { get; set; }
    /// <summary>
    /// The assignment stores the captured check on the context and returns it as the field's value.
    /// </summary>
    static Func<int, string, string?, bool> BindPermission(PascalExecutionContext owner)
        => owner.OperationPermission = PascalPermissionScope.Capture();
    internal bool RequireThreadCollector { get; set; }
    /// <summary>
    /// An existing context collector is kept; otherwise the inherited one is used, else a new one
    /// from the thread operation, and it stays null when neither exists.
    /// </summary>
    internal void AttachThreadCollector(string module, SourceThreadCollector? inherited = null)
    {
        context.ThreadCollector ??= inherited ?? _sourceThreads?.CreateCollector(module);
        // The field is null when the context's collector is not a SourceThreadCollector.
        _threadCollector = context.ThreadCollector as SourceThreadCollector;
    }
    internal SourceThreadCollector? ThreadCollector => _threadCollector ?? context.ThreadCollector as SourceThreadCollector;
    internal bool UserCartScope { get; set; }
    internal bool ActiveCartLinesOnly { get; set; }
    internal Func<string, string?>? ReadSourceOdt { get; set; }
    internal SourceImageImport? ImageImport { get; set; }
    internal Func<string, string, bool>? OptionalInsertColumn { get; set; }
    internal Func<string, bool>? InputFileExists { get; set; }
    internal Func<string, byte[]?>? ReadInputFile { get; set; }
    internal Func<NativeSourceQuestion, string>? SettingsAnswer { get; set; }
    /// <summary>Save questions already answered in this save, so a repeated pass goes past them.</summary>
    internal HashSet<NativeSourceQuestion> AnsweredSaveQuestions { get; } = [];
    internal string? SourceModule { get; set; }
    internal string OwnRecordPrimaryKey { get; set; } = "id";
    internal SourceHttpClient Http { get; set; } = SourceHttpClient.Shared;
    /// <summary>
    /// Each read points the context's operation files at these effects, so received files follow
    /// whichever effects the host holds now.
    /// </summary>
    internal SourceHttpEffects HttpEffects
    {
        get
        {
            context.OperationFiles = _httpEffects.ReceivedFiles;
            return _httpEffects;
        }
        set
        {
            _httpEffects = value;
            context.OperationFiles = value.ReceivedFiles;
            // The setter also takes the operation time from the new effects, so the time recorded
            // in writes follows their clock.
            context.OperationNow = () => value.Now(context);
        }
    }
    internal SourceFtpClient Ftp { get; set; } = SourceFtpClient.Shared;
    internal SourceEridaFtpClient EridaFtp { get; set; } = SourceEridaFtpClient.Shared;
    internal SourceEridaImportClient EridaImport { get; set; } = SourceEridaImportClient.Shared;
    public RalroRen.Web.Programs.PascalProgramInfo ProgramInfo { get; set; } = PascalProgramInfo.FromConfiguration(null!);
    /// <summary>
    /// Batches are allowed in press import, or when neither a write validator nor setup
    /// authorization is set; RestrictWrites therefore turns batches off outside press import.
    /// </summary>
    internal bool SupportsInsertBatches => context.PressImport || (writeValidator is null && setupAuthorization is null);
    internal bool PressImport => context.PressImport;

    /// <summary>
    /// Replaces any earlier validator; an ApiException from validation becomes a
    /// PascalRuntimeException with the same code and message, keeping the original as its inner
    /// exception.
    /// </summary>
    internal void RestrictWrites(Action<string> validate) => writeValidator = sql =>
    {
        try { validate(sql); }
        catch (ApiException exception)
        { throw new PascalRuntimeException([new PascalDiagnostic(exception.Code, exception.Message)], exception); }
    };

    /// <summary>
    /// Sets the validator first, then enables writes, so writes are never enabled without the
    /// validator in place.
    /// </summary>
    internal void AllowRestrictedWrites(Action<string> validate)
    {
        RestrictWrites(validate);
        allowWrite = true;
    }

    (DbConnection Connection, DbTransaction? Transaction, ConnectionInfo Info, CancellationToken Cancellation, bool AllowWrite) Binding
        => (connection, transaction, info, cancellationToken, allowWrite);

    internal void Rebind(PascalDatabaseHost next)
    {
        // Checked before anything is copied, so a refused rebind leaves this host unchanged.
        if (_sourceTransactions.Count != 0 || next._sourceTransactions.Count != 0)
            throw new ApiException(422, "form_modal_transaction", "Okno modalne wymaga zakończenia źródłowej transakcji.");
        (connection, transaction, info, cancellationToken, allowWrite) = next.Binding;
        AllowWriteBatches = next.AllowWriteBatches;
        _sqlUserVariables.Clear();
        _sqlUserVariables.UnionWith(next._sqlUserVariables);
        _privateListDraft = next._privateListDraft;
        // The typed draft state, owner and bindings are reset, while the private list draft is
        // taken over from the next host.
        _typedDraftState = null;
        _typedDraftOwner = null;
        _typedDraftBindings.Clear();
        WriteObserver = next.WriteObserver;
        RecordInserted = next.RecordInserted;
        ActiveCartLinesOnly = next.ActiveCartLinesOnly;
        Effects = next.Effects;
        OpenDatabaseMigrationEnabled = next.OpenDatabaseMigrationEnabled;
        RowStatusMigrationProgress = next.RowStatusMigrationProgress;
        _sourceBackup = next._sourceBackup;
        _sourceAttachments = next._sourceAttachments;
        _sourceThreads = next._sourceThreads;
        _threadCollector = next.ThreadCollector;
        // The context gets the next host's collector, which may be null.
        context.ThreadCollector = _threadCollector;
        RequireThreadCollector = next.RequireThreadCollector;
        ProgramInfo = next.ProgramInfo;
        _permissionCheck = next._permissionCheck;
        // Host and context keep sharing one permission check after the switch.
        context.OperationPermission = _permissionCheck;
        SettingsAnswer = next.SettingsAnswer;
        Ftp = next.Ftp;
        EridaFtp = next.EridaFtp;
        EridaImport = next.EridaImport;
        Cepik = next.Cepik;
        CepikReads = next.CepikReads;
        Registry = next.Registry;
        RegistryReads = next.RegistryReads;
        RegistryCaptcha = next.RegistryCaptcha;
        ReadSourceOdt = next.ReadSourceOdt;
        ImageImport = next.ImageImport;
        InputFileExists = next.InputFileExists;
        ReadInputFile = next.ReadInputFile;
        ThumbnailConfiguration = next.ThumbnailConfiguration;
        SourceModule = next.SourceModule;
        OwnRecordPrimaryKey = next.OwnRecordPrimaryKey;
        BindModuleAvailability(next._sourceConfiguration, next._moduleLicense);
        // Caches are cleared after the binding is copied, since they describe tables of the
        // previous connection.
        _columns.Clear();
        _transactional.Clear();
        _tablePresence.Clear();
        InvalidateUserNames();
        _skipNativeValidation = null;
        _writtenRecords.Clear();
        _optionsCache.Clear();
        _setupVariables = null;
        // Runs last, after the new binding and cleared caches are in place.
        if (_cartModalCheckpoint)
        {
            _cartModalCheckpoint = false;
            StartSourceTransaction();
        }
    }

    (bool Enabled, Action<string>? Store, Func<string, string>? Normalise) ListPolicy
        => (setupAuthorization is not null, writeValidator, readTransform);
}
