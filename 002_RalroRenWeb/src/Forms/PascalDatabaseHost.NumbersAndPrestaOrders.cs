/*
 * Exposes host functions to Pascal scripts. One function lists the main module tables that the
 * license and restrictions allow, and one sends mail through one of the user's SMTP mailboxes.
 * Others report numbering gaps, convert money and quantity values, and add start and end date
 * aliases to planner reads. The rest runs the Presta order import: the authored full order scan
 * becomes a paged keyset read with a per-shop checkpoint, and each incoming order is mapped to a
 * local order or contact. The import keeps per-batch and per-order state in fields.
 * LockPrestaOrderProfile resets that state, CapturePrestaOrders fills it from each read,
 * FindPrestaOrder sets the pending order, and PreparePrestaOrderInsert and RecordPrestaOrder
 * consume it and then clear it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Extensions.Configuration;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;
using RalroRen.Web.Integrations;
using RalroRen.Web.Licensing;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;
using MimeKit;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Builds a text of main table names, each followed by CRLF, keeping only the names that the
    /// SQL access rule, the module restriction and the table restriction all accept.
    /// </summary>
    private string SourceMainTables()
    {
        cancellationToken.ThrowIfCancellationRequested();
        // All of these must hold: a configuration is bound, the license can be used, and the login
        // user id parses as a positive integer. A user id of "0" or "abc" fails with 403 before
        // any registry read.
        if (_sourceConfiguration is null ||
            !(_moduleLicense?.CanUse == true) ||
            !long.TryParse(context.LoginIdentity?.UserId, out long legacyOwner) ||
            legacyOwner <= 0L)
        {
            throw new ApiException(
                403,
                "main_tables_context",
                "Lista tabel głównych wymaga bieżącej sesji użytkownika, katalogu modułów i ważnej licencji.");
        }

        try
        {
            // The request cache may be absent, and then the snapshot is null.
            InvoiceModuleAvailability.RegistrySnapshot? registry =
                SourceExistenceCache.For(
                    info,
                    connection,
                    transaction)
                    ?.Read(connection, transaction, info.Database, cancellationToken)
                    .Registry;
            // A missing snapshot, or one that does not match the current configuration, is
            // replaced by a fresh registry read, so the loop below always has a registry built
            // from this configuration.
            if (registry?.Matches(_sourceConfiguration) != true)
            {
                registry = InvoiceModuleAvailability.ReadRegistry(
                    _sourceConfiguration,
                    cancellationToken);
            }
            LegacyRestrictions programs = LegacyRestrictions.ForConfiguration(
                _sourceConfiguration,
                _moduleLicense.Product);
            var names = new StringBuilder();
            foreach (InvoiceModuleAvailability.MainTableEntry entry in
                registry.MainTables(_sourceConfiguration))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The three checks are joined with AND, so a table whose module is restricted is
                // dropped even when the table name itself is allowed.
                if (ModuleSqlAccess.Allows(entry.Name) &&
                    programs.Allows("module", entry.Module, _moduleLicense) &&
                    programs.Allows("table", entry.Name, _moduleLicense))
                {
                    names.Append(entry.Name).Append("\r\n");
                    // The limit is checked after each append. A list that grows past one million
                    // characters fails as IOException, which the catch below turns into the same
                    // script error as a broken registry.
                    if (names.Length > 1_000_000)
                    {
                        throw new IOException("Lista tabel głównych przekracza limit tekstu.");
                    }
                }
            }
            return names.ToString();
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or XmlException or ApiException)
        {
            // Only the listed exception types raised inside the try are wrapped, with
            // ImportMainTables named as the host function. The 403 raised above is outside the try
            // and reaches the caller unchanged.
            throw new PascalRuntimeException(
                [new PascalDiagnostic(
                    "host_main_tables",
                    "Nie można przygotować kompletnej listy głównych tabel modułów. " +
                    "Sprawdź katalog XML i ograniczenia programu.")
                { HostFunction = "ImportMainTables" }],
                exception);
        }
    }

    /// <summary>
    /// Takes four or five arguments: recipient, subject, body, format flag, and an optional
    /// profile. The work runs inside DatabaseOperation, and the function returns true only after
    /// the SMTP send has finished.
    /// </summary>
    private object? SendSourceMessage(IReadOnlyList<object?> arguments) =>
        DatabaseOperation(() =>
        {
            if (arguments.Count != 4 && arguments.Count != 5)
            {
                throw new ApiException(
                    422,
                    "source_message_arguments",
                    "SendMessage wymaga adresu, tematu, treści, formatu i opcjonalnego profilu.");
            }
            // With EmbeddedTests on, real delivery also needs MailDeliveryTest. Outside embedded
            // tests this check does not apply.
            if (_sourceConfiguration?.GetValue<bool>("EmbeddedTests") == true &&
                !_sourceConfiguration.GetValue<bool>("MailDeliveryTest"))
            {
                throw new ApiException(
                    422,
                    "source_message_test_disabled",
                    "Włączenie jest potrzebne dla rzeczywistego wysłania wiadomości.");
            }

            string to = Text(arguments[0]).Trim();
            string subject = Text(arguments[1]).Trim();
            string body = Text(arguments[2]);
            // Only a format value of exactly 1 gives an HTML body. Every other value gives plain
            // text.
            bool html = Integer(arguments[3]) == 1;
            // A positive fifth argument selects a mailbox by id. Zero, a negative value or no
            // fifth argument leaves the profile null, which limits the query to the user's own
            // mailboxes.
            long? profile = arguments.Count == 5 && Integer(arguments[4]) > 0
                ? Integer(arguments[4])
                : null;
            if (to.Length == 0 || to.Length > 1000 || to.Any(character =>
                char.IsControl(character) || ",;<>()".Contains(character)))
            {
                throw new ApiException(
                    422,
                    "source_message_recipient",
                    "Nie podano poprawnego adresu odbiorcy.");
            }
            if (subject.Length > 1000 || body.Length > 16_000_000)
            {
                throw new ApiException(
                    422,
                    "source_message_content",
                    "Temat jest za długi albo wiadomość ma niedopuszczalny rozmiar.");
            }

            var message = new MimeMessage
            {
                Subject = subject
            };
            message.To.Add(MailboxAddress.Parse(to));
            // A fifth argument that contains '@' also becomes the Reply-To and the Sender of the
            // message.
            if (arguments.Count == 5 && Text(arguments[4]).Contains('@'))
            {
                MailboxAddress replyTo = MailboxAddress.Parse(Text(arguments[4]).Trim());
                message.ReplyTo.Add(replyTo);
                message.Sender = replyTo;
            }
            message.Body = new TextPart(html ? "html" : "plain")
            {
                Text = body
            };

            // The sending mailbox: the given profile (a dk_mailbox id) or else the user's own
            // first active mailbox with an SMTP server. The plain password column is read when
            // the table has one.
            string password = Columns("dk_mailbox").ContainsKey("haslo") ? "haslo" : "''";
            // One row is read, ordered by id. With a profile, the mailbox must match that id and
            // be either unowned or owned by the user. Without a profile, only the user's own
            // mailboxes qualify. Both cases require aktywne=1 and a non-blank SMTP host.
            PascalTableObject mailbox = QueryParameters(
                "SELECT id,email,podpis,smtp,smtp_port,smtp_ssl,smtp_auth,login," + password +
                " FROM dk_mailbox WHERE aktywne=1 AND TRIM(smtp)<>'' AND (COALESCE(id_opiekun,0)=0 OR id_opiekun=@owner)" +
                (profile is null ? " AND id_opiekun=@owner" : " AND id=@id") + " ORDER BY id",
                1, 0, ("@owner", UserId), ("@id", profile ?? 0L));
            // Fails when no row was found, and also when the permission check on the found mailbox
            // id refuses it.
            if (mailbox.End || !_permissionCheck(6, "dk_mailbox", mailbox.Cell(0)))
            {
                throw new ApiException(
                    422,
                    "source_message_mailbox",
                    "Brak dostępnej skrzynki z serwerem SMTP do wysłania wiadomości.");
            }
            // Maps the cells by position: host 3, port 4, SSL 5, auth 6, login 7, password 8,
            // address 1, and signature 2 as the display name.
            var account = new RalroRen.Web.Tools.OutboundAccount(mailbox.Cell(3), Integer(mailbox.Cell(4)),
                Integer(mailbox.Cell(5)), Integer(mailbox.Cell(6)), mailbox.Cell(7), mailbox.Cell(8),
                mailbox.Cell(1), mailbox.Cell(2), "");
            message.From.Add(new MailboxAddress(account.Name, account.Email));
            // Waits synchronously for the asynchronous send. Transport errors therefore surface
            // inside this host call rather than later.
            new RalroRen.Web.Tools.OutboundTransport(_sourceConfiguration!)
                .SendMimeAsync(account, message, () => Task.CompletedTask, cancellationToken)
                .GetAwaiter()
                .GetResult();
            return true;
        });

    /// <summary>
    /// Binds the configuration and license used by module availability checks.
    /// </summary>
    internal void BindModuleAvailability(
        IConfiguration? configuration,
        LicenseStatus? license)
    {
        // Later calls to SourceMainTables and SourceModuleExists read these two fields.
        _sourceConfiguration = configuration;
        _moduleLicense = license;
        // Only a true flag switches to the loopback-only HTTP client. A false or missing flag
        // leaves Http as it was.
        if (configuration?.GetValue<bool>("SourceHttpLoopbackOnly") == true)
        {
            Http = SourceHttpClient.LoopbackOnly;
        }
    }

    /// <summary>
    /// Checks a source table through this tenant's database and the
    /// installation's module registry.
    /// </summary>
    internal bool SourceModuleExists(IReadOnlyList<object?> arguments)
    {
        // Needs exactly one argument that is a valid identifier. Any other call fails through
        // Failure, not ApiException.
        if (arguments.Count != 1 || !FormCatalog.ValidIdentifier(Text(arguments[0])))
        {
            throw Failure("ModuleExists wymaga jednej poprawnej nazwy tabeli.");
        }
        string table = Text(arguments[0]);
        // A table that ModuleSqlAccess refuses reports false without touching the database.
        if (!ModuleSqlAccess.Allows(table))
        {
            return false;
        }
        // The physical existence of the table is checked first. Evaluate then weighs it together
        // with configuration, license and registry, and the registry is null when no request cache
        // exists.
        bool exists = TableExists(table);
        SourceExistenceCache? request = SourceExistenceCache.For(
            info,
            connection,
            transaction);
        InvoiceModuleAvailability.RegistrySnapshot? registry = request
            ?.Read(
                connection,
                transaction,
                info.Database,
                cancellationToken)
            .Registry;
        return InvoiceModuleAvailability.Evaluate(
            table,
            exists,
            _sourceConfiguration,
            _moduleLicense,
            registry);
    }

    /// <summary>
    /// Takes four arguments: table, column, a period text and an extra SQL condition. It returns
    /// the gap report that SourceNumberGaps renders from the matching numbers.
    /// </summary>
    private string NumberingGaps(IReadOnlyList<object?> args)
    {
        if (args.Count != 4)
        {
            throw new ApiException(
                422,
                "source_number_gaps_arguments",
                "VNRDokCheck wymaga tabeli, pola, daty i dodatkowego warunku.");
        }

        string table = Identifier(Text(args[0]));
        string column = Identifier(Text(args[1]));
        string date = Text(args[2]);
        // The period is the first four characters plus up to two characters starting at index 5.
        // "abcd-ef-gh" gives "abcdef", while "abc" gives "abc" with no extension.
        string extension = date.Length > 5
            ? date.Substring(5, Math.Min(2, date.Length - 5))
            : "";
        string period = date[..Math.Min(4, date.Length)] + extension;
        string extraCondition = Text(args[3]);
        // Table and column go through Identifier, but the extra condition is appended exactly as
        // given. Values are sorted by the column so gaps can be found in order.
        PascalTableObject rows = QueryParameters(
            "SELECT " + column +
            " FROM " + table +
            " WHERE " + column + " LIKE @period " + extraCondition +
            " ORDER BY " + column,
            0,
            0,
            ("@period", period + "%"));
        // FirstColumn is lazy, so Render reads the rows inside the try. The finally block frees
        // the result set even when Render throws.
        try
        {
            return SourceNumberGaps.Render(FirstColumn(rows));
        }
        finally
        {
            rows.InvokeMember("Free", Array.Empty<object?>());
        }
    }

    // The first column of every row, read from the first row on.
    private static IEnumerable<string> FirstColumn(PascalTableObject table)
    {
        // Rewinds first, so earlier reads of the table do not change which rows are returned.
        for (table.InvokeMember("MoveFirst"); !table.End; table.InvokeMember("Next"))
            yield return table.Cell(0);
    }

    private static IReadOnlyDictionary<string, PascalHostFunctionSignature> NumberFunctions =>
        PascalDatabaseHost.NumberContracts.Functions;

    internal bool TryInvokeNumber(
        string name,
        IReadOnlyList<object?> arguments,
        out object? value)
    {
        // Parses the first argument as a double, accepting a comma decimal separator, so "1,5"
        // gives 1.5. Only the ksztukd2* cases call it.
        double Real() => double.Parse(
            Text(arguments[0]).Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture);

        // Unknown names return false with a nil value, so the caller can try other function
        // tables.
        value = PascalNil.Instance;
        if (!NumberFunctions.ContainsKey(name))
        {
            return false;
        }
        if (arguments.Count < 1)
        {
            throw Failure("Konwersja liczby wymaga wartości i opcjonalnej precyzji.");
        }

        string operation = name.ToLowerInvariant();
        // These two names convert quantities with the precision taken from settings. korektatd2s
        // returns text and korektats2d returns a number.
        if (operation is "korektatd2s" or "korektats2d")
        {
            bool displayText = operation == "korektatd2s";
            // -100 means that no precision argument was given. A second argument that does not
            // parse, or a third argument, fails.
            int quantityPrecision = -100;
            if (arguments.Count > 2 || (
                arguments.Count == 2 &&
                !int.TryParse(
                    Text(arguments[1]),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out quantityPrecision)))
            {
                throw Failure("Konwersja ilości wymaga wartości i opcjonalnej całkowitej precyzji.");
            }
            // Zeros are trimmed only for text output with an explicit negative precision. For
            // example, -1 trims zeros, while a missing precision (-100) does not.
            bool trimZeroes = displayText &&
                quantityPrecision < 0 &&
                quantityPrecision != -100;
            // Both the missing and the trimming case read DokladnoscSztuk, defaulting to "2". A
            // negative or unparsable setting also becomes 2.
            if (quantityPrecision == -100 || trimZeroes)
            {
                string cloud = GetOptions("DokladnoscSztuk", "2");
                quantityPrecision = int.TryParse(
                        cloud,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int parsed) &&
                    parsed >= 0
                    ? parsed
                    : 2;
            }
            string text = PascalInvoiceNumbers.CloudQuantityText(
                Text(arguments[0]),
                quantityPrecision,
                trimZeroes);
            value = displayText
                ? text
                : double.Parse(text, CultureInfo.InvariantCulture);
            return true;
        }

        // Names starting with KSztuk use the quantity setting, and all others use the money
        // setting.
        bool quantity = name.StartsWith(
            "KSztuk",
            StringComparison.OrdinalIgnoreCase);
        // A missing second argument or "-1" reads the session option through GetOptions. A result
        // that does not parse gives precision -1.
        string argument = arguments.Count > 1 ? Text(arguments[1]) : "-1";
        if (argument == "-1")
        {
            argument = Text(InvokeMember(
                "GetOptions",
                quantity
                    ? ["DokladnoscSztuk", "-1"]
                    : ["DokladnoscKwot", "-1"]));
        }
        int precision = int.TryParse(
                argument,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int sessionPrecision)
            ? sessionPrecision
            : -1;
        // Locale currency decimals apply only to money conversions with precision exactly 0. For
        // example, kd2s with precision 2 passes null, and with precision 0 passes the locale
        // value.
        int? currencyDecimals = quantity || precision != 0
            ? null
            : PascalNativeLocale.GetCurrencyDecimals();
        // Each money alias pair shares one helper. The d2d forms parse the text result back into a
        // double with the invariant culture.
        value = operation switch
        {
            "korektacd2s" or "kd2s" => PascalInvoiceNumbers.MoneyText(
                arguments[0],
                precision,
                currencyDecimals),
            "korektacd2d" or "kd2d" => double.Parse(
                PascalInvoiceNumbers.MoneyText(
                    arguments[0],
                    precision,
                    currencyDecimals),
                CultureInfo.InvariantCulture),
            "korektacs2d" or "ks2d" => PascalInvoiceNumbers.MoneyNumber(
                Text(arguments[0]),
                precision,
                currencyDecimals),
            "korektacs2s" or "ks2s" => PascalInvoiceNumbers.MoneyStringText(
                Text(arguments[0]),
                precision,
                currencyDecimals),
            "ksztuks2d" => PascalInvoiceNumbers.QuantityNumber(
                Text(arguments[0]),
                precision),
            "ksztuks2s" => PascalInvoiceNumbers.QuantityString(
                Text(arguments[0]),
                precision),
            "ksztukd2s" => PascalInvoiceNumbers.QuantityDoubleString(
                Real(),
                precision),
            "ksztukd2d" => PascalInvoiceNumbers.QuantityDoubleNumber(Real(), precision),
            _ => throw new InvalidOperationException("Numeric adapter has no implementation.")
        };
        return true;
    }

    /// <summary>
    /// Exposes the planner's start and end columns under the data_od and
    /// data_do aliases when the table does not already have them.
    /// </summary>
    internal void BindPlannerCronDates()
    {
        // Adds each alias only when dk_planner has no column of that name, so existing data_od or
        // data_do columns are never shadowed.
        Dictionary<string, string> schema = Columns("dk_planner");
        var aliases = new List<string>();
        void Bind(string alias, string column)
        {
            if (!schema.ContainsKey(alias))
            {
                aliases.Add(Identifier(column) +
                    " AS " + Identifier(alias));
            }
        }
        Bind("data_od", "termin_start");
        Bind("data_do", "termin_koniec");
        if (aliases.Count == 0)
        {
            return;
        }
        // The earlier transform runs first. Then only the first PlannerCronFrom match in its
        // output is replaced by the derived table, which keeps the name dk_planner so the rest of
        // the query still resolves.
        Func<string, string>? prior = readTransform;
        string derived = "(SELECT dk_planner.*," + string.Join(',', aliases) +
            " FROM dk_planner) AS dk_planner";
        readTransform = sql => PlannerCronFrom.Replace(prior?.Invoke(sql) ?? sql,
            match => match.Groups["select"].Value + derived, 1);
    }

    /// <summary>
    /// Reports how many rows the last captured order page held, and whether a next position was
    /// recorded for another page.
    /// </summary>
    internal (int PageRows, bool More) PrestaOrderPage =>
        (_prestaPageRows, _prestaOrderNext is not null);

    /// <summary>
    /// Replaces the authored full scan with a delta read from the checkpoint.
    /// A resumed read continues after the last position of the interrupted page.
    /// </summary>
    internal static string? AdaptPrestaOrderRead(
        string sql,
        long? shopId,
        PrestaOrderPosition? resume)
    {
        // Compare the exact token sequence against the catalogued authored
        // query without regard to letter case.
        IReadOnlyList<string> tokens = ExactTokens(sql, true);
        // Any query that is not the catalogued order read returns null, and the caller runs it
        // unchanged.
        if (!MatchesPrestaOrderRead(tokens))
        {
            return null;
        }

        // The last token is the quoted boundary. It must parse in PrestaOrderDateFormat, otherwise
        // the position is rejected as invalid.
        string boundary = tokens[^1].Trim('\'');
        if (!DateTime.TryParseExact(
                boundary,
                PrestaOrderDateFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out _))
        {
            throw PrestaOrderPosition.Invalid();
        }
        // Reformatting gives one canonical boundary text to compare against the stored resume
        // position.
        string normalized = DateTime.ParseExact(
                boundary,
                PrestaOrderDateFormat,
                CultureInfo.InvariantCulture)
            .ToString(PrestaOrderDateFormat, CultureInfo.InvariantCulture);
        // A resume position is accepted only when it was saved for this same boundary. A stale
        // position from another boundary fails.
        if (resume is PrestaOrderPosition position && position.Second != normalized)
        {
            throw PrestaOrderPosition.Invalid();
        }
        // Keyset filter: with a cursor at date D and id 57, rows later than D, or at D with an id
        // above 57, are read. Without a cursor, every row at or after the boundary is read.
        string filter = resume is PrestaOrderPosition cursor
            ? FormattableString.Invariant(
                $"(ps_orders.date_upd>'{cursor.ExactDate}' OR (ps_orders.date_upd='{cursor.ExactDate}' AND ps_orders.id_order>{cursor.Id}))")
            : $"ps_orders.date_upd >= '{normalized}'";
        string shop = shopId is long id
            ? FormattableString.Invariant($" AND ps_orders.id_shop={id}")
            : "";
        // One fetched extra row identifies continuation without a second
        // query, and CAST preserves the exact change instant.
        string source = PrestaOrdersSelect.Replace(
            "SELECT *",
            "SELECT ps_orders.*, ps_currency.*, " +
            "CAST(ps_orders.date_upd AS CHAR) AS g5_extdb_order_date",
            StringComparison.Ordinal);
        // Ordering by date and then id matches the keyset filter, so rows that share one change
        // instant are neither skipped nor repeated across pages.
        return source + " WHERE " + filter + shop +
            " ORDER BY ps_orders.date_upd, ps_orders.id_order LIMIT " +
            101.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires the catalogued tokens, compared without regard to case, followed by exactly one
    /// quoted literal.
    /// </summary>
    private static bool MatchesPrestaOrderRead(IReadOnlyList<string> tokens) =>
        tokens.Count == PrestaOrdersRead.Count + 1 && tokens[^1].StartsWith('\'') &&
        tokens.Take(tokens.Count - 1).SequenceEqual(
            PrestaOrdersRead,
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Retain the current order batch and its checkpoint.
    /// </summary>
    private void CapturePrestaOrders(string sql, PascalTableObject table, bool more)
    {
        // Outside the import_presta source, no batch or address is captured.
        if (!IsPrestaSource("import_presta"))
        {
            return;
        }
        IReadOnlyList<string> tokens = ExactTokens(sql, true);
        if (MatchesPrestaOrderRead(tokens))
        {
            // The matching read becomes the current batch, and its boundary literal becomes the
            // previous checkpoint.
            _prestaOrders = table;
            _prestaPageRows = table.RowCount;
            _prestaOrderPreviousCheckpoint =
                tokens[^1].Trim('\'');
            // An empty batch leaves the checkpoint and the next position as LockPrestaOrderProfile
            // reset them.
            if (!table.End)
            {
                // The last row supplies the new checkpoint and the continuation position. The
                // table is rewound afterwards so the script still iterates from the first order.
                table.InvokeMember("MoveLast", []);
                PrestaOrderPosition last = PrestaOrderPosition.Read(
                    table.Named(PrestaOrderCursorColumn),
                    table.Named("id_order"));
                _prestaOrderCheckpoint =
                    last.Second;
                _prestaOrderNext = more ? last : null;
                table.InvokeMember("MoveFirst", []);
            }
            if (more)
            {
                context.Messages.Add(new PascalMessage(
                    "info",
                    FormattableString.Invariant(
                        $"PrestaShop #{_prestaProfile}. Ta synchronizacja obejmuje {PrestaOrderPageSize} zamówień. Następna podejmie import od zapisanej pozycji.")));
            }
        }

        // While an order awaits its mapping, retain the invoice address read
        // for the current order row.
        if (_pendingPrestaOrder is not null)
        {
            // An address read is kept only when its last token equals the current order's
            // id_address_invoice and the tokens before it match the catalogued address read,
            // compared without regard to case.
            PascalTableObject? orders = _prestaOrders;
            if (orders is not null &&
                !orders.End &&
                tokens.Count == PrestaAddressRead.Count &&
                tokens[^1] == orders.Named("id_address_invoice") &&
                tokens.Take(tokens.Count - 1).SequenceEqual(
                    PrestaAddressRead.Take(tokens.Count - 1),
                    StringComparer.OrdinalIgnoreCase))
            {
                _prestaInvoiceAddress = table;
            }
        }
    }

    /// <summary>
    /// Claim the source profile being imported before native execution and
    /// establish its per-shop checkpoint.
    /// </summary>
    private PrestaOrderPosition? LockPrestaOrderProfile(long profile, long? shop)
    {
        // Requires write access, then clears every per-batch and per-order field so no state from
        // an earlier import carries over.
        RequireWrite();
        _prestaOrderShop = shop;
        _prestaPageRows = 0;
        _prestaOrders = null;
        _prestaOrderCheckpoint = null;
        _prestaOrderPreviousCheckpoint = null;
        _prestaOrderNext = null;
        _prestaLinkedOrderId = null;
        _prestaInvoiceAddress = null;
        _pendingPrestaOrder = null;
        _prestaGuest = false;

        // FOR UPDATE locks the profile row for the rest of the transaction. A profile that no
        // longer exists stops the import.
        if (QueryParameters(
            "SELECT id FROM dk_extdb WHERE id=@profile FOR UPDATE",
            1,
            0,
            ("@profile", profile)).End)
        {
            throw OrderFailure("Profil PrestaShop zniknął przed importem zamówień.");
        }
        // Profile 7 with shop 3 gives the key "sync_ext:7:3". Without a shop it stays
        // "sync_ext:7".
        string stored = ShopMarker(
            FormattableString.Invariant($"sync_ext:{profile}"));
        // The resume position is read from the tabela column when dk_updates has one. Otherwise
        // nothing is resumed.
        PrestaOrderPosition? resume = Columns("dk_updates").ContainsKey("tabela")
            ? PrestaOrderPosition.Restore(ParameterScalar(
                "SELECT tabela FROM dk_updates WHERE nazwa=@name LIMIT 1",
                "",
                ("@name", stored)))
            : null;
        _prestaOrderResume = resume;
        return resume;
    }

    /// <summary>
    /// The source import key is profile-global; each shop owns its own
    /// checkpoint key.
    /// </summary>
    private string ShopMarker(string name) => _prestaOrderShop is long shop
        ? FormattableString.Invariant($"{name}:{shop}")
        : name;

    /// <summary>
    /// Rewrites only the two exact checkpoint reads by the plain key, matched after trimming and
    /// without regard to case. With shop 3, "...nazwa='sync_ext:7'" becomes
    /// "...nazwa='sync_ext:7:3'", and every other query passes through.
    /// </summary>
    private string AdaptPrestaCheckpointQuery(string sql)
    {
        if (_prestaOrderShop is not long shop || _prestaProfile is not long profile ||
            !IsPrestaSource("import_presta"))
        {
            return sql;
        }
        string plain = FormattableString.Invariant($"sync_ext:{profile}");
        string shopMarker = ShopMarker(plain);
        if (sql.Trim().Equals(
            "SELECT data FROM dk_updates WHERE nazwa='" + plain + "'",
            StringComparison.OrdinalIgnoreCase))
        {
            return "SELECT data FROM dk_updates WHERE nazwa='" + shopMarker + "'";
        }
        return sql.Trim().Equals(
            "SELECT id FROM dk_updates WHERE nazwa='" + plain + "'",
            StringComparison.OrdinalIgnoreCase)
            ? "SELECT id FROM dk_updates WHERE nazwa='" + shopMarker + "'"
            : sql;
    }

    /// <summary>
    /// Supplies the checkpoint, the per-shop stored name and the paging cursor
    /// for the current order batch.
    /// </summary>
    internal bool TryPrestaOrderCheckpoint(
        string name,
        string target,
        out string? checkpoint,
        out string storedName,
        out string? cursor)
    {
        // The outputs get defaults first, so they hold values even on the false return.
        checkpoint = _prestaOrderCheckpoint;
        storedName = name;
        cursor = null;
        if (_prestaProfile is not (long profile) || !IsPrestaSource("import_presta"))
        {
            return false;
        }
        string plain = FormattableString.Invariant($"sync_ext:{profile}");
        // The name must be the plain profile key, and the target must be "0" or its exact where
        // clause. A batch must have been captured, otherwise the call fails.
        if (_prestaOrders is null ||
            name != plain ||
            (target != "0" &&
                !target.Equals("where nazwa='" + plain + "'", StringComparison.OrdinalIgnoreCase)))
        {
            throw OrderFailure("Znacznik importu nie odpowiada bieżącej partii zamówień PrestaShop.");
        }
        storedName = ShopMarker(name);
        // When more pages remain, the cursor stores the next position, so the following run
        // resumes inside the same boundary.
        if (_prestaOrderNext is PrestaOrderPosition next)
        {
            cursor = next.Stored;
        }
        else if (_prestaOrderResume is not null)
        {
            // On the last page of a resumed run, an empty cursor clears the stored position. If
            // this page set no checkpoint, the boundary it was read from is kept.
            cursor = "";
            checkpoint ??= _prestaOrderPreviousCheckpoint;
        }
        // On an update that is not resumed, a checkpoint equal to the boundary it was read from is
        // dropped, because it would store no progress.
        if (cursor is null &&
            target != "0" &&
            checkpoint == _prestaOrderPreviousCheckpoint)
        {
            checkpoint = null;
        }
        return true;
    }

    private string? FindPrestaOrder(string sql)
    {
        // Only the legacy order lookup in the import_presta source is intercepted. Other queries
        // return null and run normally.
        if (!sql.StartsWith(LegacyOrderLookup, StringComparison.OrdinalIgnoreCase) ||
            !IsPrestaSource("import_presta"))
        {
            return null;
        }
        // The current batch row must carry a positive id_order in plain digits. NumberStyles.None
        // rejects signs and spaces.
        if (_prestaProfile is not long profile ||
            _prestaOrders is not PascalTableObject orders ||
            orders.End ||
            !long.TryParse(
                orders.Named("id_order"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long external) ||
            external <= 0)
        {
            throw OrderFailure("Nie można ustalić profilu i identyfikatora bieżącego zamówienia PrestaShop.");
        }
        string reference = orders.Named("reference");
        // The reference must be 1 to 50 characters without control characters. The native query
        // must be exactly the lookup prefix followed by that reference and a closing quote.
        if (reference.Length is <= 0 or > 50 ||
            reference.Any(char.IsControl) ||
            !sql.Equals(LegacyOrderLookup + reference + "'", StringComparison.OrdinalIgnoreCase))
        {
            throw OrderFailure("Numer zamówienia PrestaShop nie odpowiada bieżącemu wierszowi importu.");
        }
        // Each new order starts without a pending order, a linked order, an address or a guest
        // flag.
        _pendingPrestaOrder = null;
        _prestaLinkedOrderId = null;
        _prestaInvoiceAddress = null;
        _prestaGuest = false;
        string active = Columns("dk_zamowienia").ContainsKey("row_status")
            ? "COALESCE(z.row_status,0)>=0"
            : "1=1";
        // LIMIT 2 is enough to tell a single mapping from duplicates.
        const string mapping =
            "SELECT p.id_loc, z.id AS actual_id, {0} AS available " +
            "FROM dk_extdb_prp p " +
            "LEFT JOIN dk_zamowienia z ON z.id=p.id_loc " +
            "WHERE p.extdb_id=@profile AND p.id_ext=@external AND " +
            "p.table_ext='ps_orders' AND p.table_loc='dk_zamowienia' " +
            "ORDER BY p.id LIMIT 2";
        string lookup = string.Format(
            CultureInfo.InvariantCulture,
            mapping,
            active);
        ValidateReadDependencies(lookup);
        PascalTableObject existing = QueryParameters(
            lookup,
            2,
            0,
            ("@profile", profile),
            ("@external", external));
        if (!existing.End)
        {
            // Exactly one mapping is accepted. Its local order must still exist, since a missing
            // order makes the LEFT JOIN id differ from id_loc, and it must be active.
            if (existing.RowCount != 1 ||
                existing.Cell(0) != existing.Cell(1) ||
                existing.Cell(2) != "1")
            {
                throw OrderFailure("Powiązanie zamówienia PrestaShop jest wieloznaczne lub wskazuje usunięty rekord.");
            }
            // The linked local id is returned, and it is remembered for IsRepeatedPrestaPayment.
            return _prestaLinkedOrderId = existing.Cell(0);
        }

        var order = new PrestaOrder(profile, external, reference);
        // An existing local order whose number equals either the reference or the derived number,
        // with no shop mapping, stops the import instead of duplicating that order.
        const string conflict =
            "SELECT z.id FROM dk_zamowienia z " +
            "WHERE z.nrdok IN (@reference,@number) " +
            "AND NOT EXISTS (SELECT 1 FROM dk_extdb_prp p " +
            "WHERE p.id_loc=z.id AND p.table_loc='dk_zamowienia' AND p.table_ext='ps_orders') LIMIT 1";
        ValidateReadDependencies(conflict);
        PascalTableObject local = QueryParameters(conflict, 1, 0,
            ("@reference", reference),
            ("@number", order.Number));
        if (!local.End)
        {
            throw OrderFailure(FormattableString.Invariant(
                $"Zamówienie lokalne #{local.Cell(0)} ma ten numer bez powiązania PrestaShop. Ustal jego sklep przed importem."));
        }
        _pendingPrestaOrder = order;
        // "0" marks a new order that has no local record yet.
        return "0";
    }

    internal bool IsRepeatedPrestaPayment(
        string localId,
        string paymentDate,
        string status,
        string onlineStatus)
    {
        // Applies only in the sync_status source, for the order linked by the current lookup,
        // while a batch row is current. A payment date equal to the literal date never counts as
        // repeated.
        if (!IsPrestaSource("sync_status") ||
            _prestaLinkedOrderId != localId ||
            _prestaOrders is null ||
            _prestaOrders.End ||
            paymentDate == "1900-12-30")
        {
            return false;
        }
        ValidateReadDependencies(
            "SELECT id FROM dk_zamowienia WHERE id=@id AND status=@status " +
            "AND status_platn_onl=@online AND status_platnosci>'1900-12-30' FOR UPDATE");
        // Locks and tests the local order. The result is true when it already has the same status
        // and online status and a payment date later than the literal.
        return !QueryParameters(
            "SELECT id FROM dk_zamowienia WHERE id=@id AND status=@status " +
            "AND status_platn_onl=@online AND status_platnosci>'1900-12-30' FOR UPDATE",
            1,
            0,
            ("@id", localId),
            ("@status", status),
            ("@online", onlineStatus)).End;
    }

    /// <summary>
    /// Match the source contact by the current order's invoice address fields,
    /// falling back to company, street and postcode.
    /// </summary>
    private string? FindPrestaCustomer(string sql)
    {
        if (!sql.StartsWith(LegacyCustomerLookup, StringComparison.OrdinalIgnoreCase) ||
            !IsPrestaSource("import_presta"))
        {
            return null;
        }
        // Both the pending order and the invoice address captured for it must exist before a
        // contact can be matched.
        PrestaOrder? order = _pendingPrestaOrder;
        // Build the expression implied by the current address row, then
        // validate that the native query is exactly that one.
        PascalTableObject? address = _prestaInvoiceAddress;
        if (order is null || address is null)
        {
            throw PrestaCustomerFailure(
                "Nie można potwierdzić adresu nabywcy bieżącego zamówienia.");
        }
        // Keeps the fields whose address value is not empty, in PrestaCustomerFields order.
        var values = PrestaCustomerFields.Select(field => (
            Expression: field.Local,
            Value: address.Named(field.Remote)))
            .Where(field => field.Value.Length > 0).ToArray();
        // The expected native query compares only the last non-empty field. With no such field it
        // is the bare prefix, because the default tuple has a null expression.
        string inner = LegacyCustomerLookup +
            (values.LastOrDefault().Expression is null
                ? ""
                : values.Last().Expression + " ='" + values.Last().Value + "'");
        // The comparison is exact and case-sensitive. Any other lookup text fails rather than
        // being answered.
        if (!sql.Equals(inner, StringComparison.Ordinal))
        {
            throw PrestaCustomerFailure(
                "Źródłowe zapytanie o kontakt nie odpowiada danym bieżącego zamówienia.");
        }
        // An address with no usable field is treated as a guest order: no contact is linked, and
        // SkipPrestaGuestContact suppresses the contact write.
        if (values.Length == 0)
        {
            // A guest order stores no contact relation.
            _prestaGuest = true;
            return "0";
        }

        Dictionary<string, string> columns = Columns("dk_firmy");
        string active = columns.ContainsKey("row_status") ? " AND COALESCE(row_status,0)>=0" : "";
        // Only fields whose local column exists are compared, joined with OR. The returned value
        // is a SQL condition, not an id.
        var exact = values.Where(field => columns.ContainsKey(field.Expression)).ToArray();
        string lookup = JoinLookup(exact, " OR ");
        // A result of exactly "0" falls back to matching by company, street and postcode. That
        // fallback is used only when all three columns exist, otherwise "0" is returned.
        if (lookup != "0")
        {
            return lookup;
        }

        var fallback = new[]
        {
            ("nazwa", address.Named("company")),
            ("ulica", address.Named("address1")),
            ("kod_pocztowy", address.Named("postcode"))
        };
        return fallback.All(field => columns.ContainsKey(field.Item1))
            ? JoinLookup(fallback, " AND ")
            : "0";
    }

    /// <summary>
    /// True only for contact writes while a pending guest order is being imported.
    /// </summary>
    internal bool SkipPrestaGuestContact(string table) =>
        table == "dk_firmy" &&
        _prestaGuest &&
        _pendingPrestaOrder is not null &&
        IsPrestaSource("import_presta");

    private ApiException PrestaCustomerFailure(string message)
    {
        // Marked as a validation failure, and tagged with the current profile when one is known.
        var failure = new ApiException(
            422,
            "source_extdb_presta_customer",
            message)
        {
            IsValidation = true
        };
        return _prestaProfile is long profile
            ? PrestaWriteOperation.WithProfiles(failure, [profile])
            : failure;
    }

    // MySQL/MariaDB text equality applies default padding semantics.
    // Leading or trailing spaces in the source fail the safety comparison
    // rather than selecting a different customer.
    private static string JoinLookup(
        IEnumerable<(string Column, string Value)> values,
        string logicalOperator) => string.Join(logicalOperator, values.Select(field =>
        field.Value.Length == 0 ||
        field.Value.StartsWith(' ') || field.Value.EndsWith(' ')
            ? "0"
            : Identifier(field.Column) +
                "='" + field.Value.Replace("'", "''", StringComparison.Ordinal) + "'"));

    internal PrestaOrder? PreparePrestaOrderInsert(string table, string number)
    {
        // Inserts into other tables, and inserts outside the import_presta source, get no order.
        if (table != "dk_zamowienia" || !IsPrestaSource("import_presta"))
        {
            return null;
        }
        PrestaOrder? order = _pendingPrestaOrder;
        // The inserted number must equal the confirmed reference of the pending order, otherwise
        // the insert is refused.
        if (order is null || number != order.Reference)
        {
            throw OrderFailure("Nowe zamówienie nie ma potwierdzonego powiązania ze sklepem PrestaShop.");
        }
        return order;
    }

    internal void RecordPrestaOrder(PrestaOrder order, long localId)
    {
        // Requires a positive local id and the same pending order, so a second call for one order
        // fails after the pending order is cleared.
        if (localId <= 0 || _pendingPrestaOrder != order)
        {
            throw OrderFailure("Nie potwierdzono lokalnego identyfikatora zamówienia PrestaShop.");
        }
        // Stores the mapping that FindPrestaOrder later finds, so the next import links this order
        // instead of inserting it again.
        WriteParameters(
            "INSERT INTO dk_extdb_prp (extdb_id,id_loc,table_loc,id_ext,table_ext,param1) " +
            "VALUES (@profile,@local,'dk_zamowienia',@external,'ps_orders',0)",
            ("@profile", order.Profile),
            ("@local", localId),
            ("@external", order.ExternalId));
        _pendingPrestaOrder = null;
    }
}
