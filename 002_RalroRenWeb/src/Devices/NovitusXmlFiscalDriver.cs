/*
 * Drives a fiscal printer over a Novitus XML protocol. Each command is an XElement written without
 * formatting, encoded as Windows-1250 and wrapped in a packet element whose crc attribute carries
 * the CRC-32 of the inner bytes. Each reply is read byte by byte up to the closing packet tag,
 * checked and unwrapped to its single child. Public operations open the shared FiscalWire lazily,
 * use QueryAsync for read-only checks (readiness, VAT table, open transaction) and send
 * state-changing commands through WriteAndCheckAsync, which pairs each command with an error query
 * to learn whether it was accepted. Sales are confirmed afterwards by matching the last
 * transaction's systemno against a caller-supplied marker.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Devices;

/// <summary>
/// One instance holds at most one open wire, shared by connection checks, test receipts, sales,
/// sale confirmation and the cash drawer.
/// </summary>
internal sealed class NovitusXmlFiscalDriver :
    IFiscalDriver,
    IAsyncDisposable,
    IFiscalDrawerDriver,
    IFiscalSaleDriver,
    IFiscalDiscoveryDriver
{
    /// <summary>
    /// Upper bound in bytes on one reply for ordinary queries; it also caps the XML reader's
    /// character count, and leading filler bytes count toward it.
    /// </summary>
    private const int MaxPacket = 5000;
    /// <summary>
    /// Larger bound, 256 KiB, used only for the info/lasttransaction reply.
    /// </summary>
    private const int MaxTransactionPacket = 262144;
    /// <summary>
    /// Closing tag that ends a reply; ReadPacketAsync watches its buffer's tail for these bytes,
    /// and ParsePacket uses their length to find where the checksummed body stops.
    /// </summary>
    private static readonly byte[] PacketEnd = "</packet>"u8.ToArray();
    /// <summary>
    /// Connection used by every method, opened by whichever public method runs first and cleared on
    /// dispose so that a later call reopens it.
    /// </summary>
    private FiscalWire? _wire;

    public async Task<FiscalConnectionInfo> ConnectAsync(DevicePreferenceValue settings)
    {
        // Identification opens the wire, so the rate query that follows reuses it; Distinct drops
        // duplicates when several letters carry the same percentage.
        var identity = await IdentifyAsync(settings.Endpoint, CancellationToken.None);
        var rates = await ReadRatesAsync();
        return new FiscalConnectionInfo(
            identity.Device,
            identity.Driver,
            rates.Values.Distinct().ToArray());
    }

    public async Task<FiscalPrinterIdentity> IdentifyAsync(
        string address,
        CancellationToken ct)
    {
        // Opens only when no wire exists; if one is already open, address is ignored.
        _wire ??= await FiscalWire.OpenAsync(address, ct);
        // Empty attribute values ask the printer to fill them in; the reply's version attribute is
        // taken as the model name.
        var version = await QueryAsync(
            "info",
            "version",
            ct,
            ("version", ""),
            ("date", ""));
        var model = (string?)version.Attribute("version");
        if (string.IsNullOrWhiteSpace(model))
        {
            throw ResponseError();
        }

        var identity = new FiscalPrinterIdentity(model.Trim(), "Novitus XML");
        FiscalDiagnosticLog.Identity(identity);
        return identity;
    }

    public async Task<string> PrintTestAsync(
        DevicePreferenceValue settings,
        decimal vatRate)
    {
        _wire ??= await FiscalWire.OpenAsync(settings.Endpoint, CancellationToken.None);
        var rates = await ReadRatesAsync();
        // Keys are letters A to G, so the default char '\0', returned when no rate equals vatRate,
        // can never be a real letter and signals a missing rate.
        var vat = rates.FirstOrDefault(rate => rate.Value == vatRate).Key;
        if (vat == default)
        {
            throw new ApiException(
                400,
                "fiscal_vat",
                "Drukarka nie ma zaprogramowanej wybranej stawki VAT.");
        }

        // A missing attribute fails the comparison just like a wrong value, so the printer must
        // positively report online=yes and both error flags as no.
        var device = await QueryAsync("dle");
        if (device.Attribute("online")?.Value != "yes" ||
            device.Attribute("papererror")?.Value != "no" ||
            device.Attribute("printererror")?.Value != "no")
        {
            throw new ApiException(
                409,
                "novitus_not_ready",
                "Drukarka Novitus jest niegotowa. Sprawdź tryb online, papier i mechanizm drukujący.");
        }

        // Any transaction type other than none, including a missing attribute, stops the call
        // before the receipt is begun.
        var state = await QueryAsync(
            "info",
            "transaction");
        if (state.Attribute("type")?.Value != "none")
        {
            throw new ApiException(
                409,
                "novitus_busy",
                "Drukarka Novitus ma już otwartą transakcję lub nie potwierdziła jej stanu.");
        }

        // TEST plus the first 20 hex digits of a fresh GUID gives a 24-character marker; it is
        // sent as systemno on close and matched later to prove that the last transaction is this
        // one.
        var marker = "TEST" + Guid.NewGuid().ToString("N")[..20];
        // The 15-character name is cut to the configured row length; for example, RowLength 10
        // gives "Testowy pr".
        var name = "Testowy produkt"[..Math.Min(15, settings.RowLength)];
        // One unit with the configured number of decimals; for example, QuantityDecimals 3 gives
        // 1.000.
        var quantity = 1m.ToString($"F{settings.QuantityDecimals}", CultureInfo.InvariantCulture);

        // Each step is confirmed before the next is sent, so a rejected begin or item stops the
        // sequence with the printer's error code.
        await WriteAndCheckAsync(Command(
            "receipt",
            "begin",
            ("mode", "online")));
        await WriteAndCheckAsync(Command(
            "item",
            "sale",
            ("name", name),
            ("quantity", quantity),
            ("quantityunit", "szt"),
            ("ptu", vat.ToString()),
            ("price", "0.01")));
        await WriteAndCheckAsync(Command(
            "payment",
            "add",
            ("type", "cash"),
            ("value", "0.01")));
        // Closing gets 20 seconds instead of the 5-second default of WriteAndCheckAsync.
        await WriteAndCheckAsync(Command(
                "receipt",
                "close",
                ("total", "0.01"),
                ("systemno", marker)),
            TimeSpan.FromSeconds(20));

        // The test counts as printed only if the last transaction is a closed receipt carrying
        // this marker and a total of 0.01; its number must be digits only and non-zero, and it is
        // returned.
        var result = await QueryAsync(
            "info",
            "lasttransaction");
        if (result.Attribute("type")?.Value != "receipt" ||
            result.Attribute("state")?.Value != "close" ||
            result.Attribute("systemno")?.Value != marker ||
            !TryAmount(result.Attribute("total")?.Value, out var total) ||
            total != 0.01m ||
            !int.TryParse(
                result.Attribute("number")?.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var number) ||
            number == 0)
        {
            throw new ApiException(
                422,
                "novitus_receipt",
                "Drukarka Novitus nie potwierdziła numeru nowego paragonu.");
        }

        return number.ToString(CultureInfo.InvariantCulture);
    }

    public async Task<string> PrintSaleAsync(
        DevicePreferenceValue settings,
        FiscalSale sale,
        string marker,
        Func<Task> reserve)
    {
        _wire ??= await FiscalWire.OpenAsync(
            settings.Endpoint,
            CancellationToken.None);
        var rates = await ReadRatesAsync();
        // Commands are built and validated before readiness is checked or anything is begun, so
        // VAT, quantity or text problems reject the sale without changing printer state.
        var commands = SaleCommands(sale, marker, rates, settings);
        var device = await QueryAsync("dle");
        if (device.Attribute("online")?.Value != "yes" ||
            device.Attribute("papererror")?.Value != "no" ||
            device.Attribute("printererror")?.Value != "no")
        {
            throw new ApiException(
                409,
                "novitus_not_ready",
                "Sprawdź papier i gotowość drukarki Novitus.");
        }

        // A printer that does not report fiscal=yes is refused with novitus_training_mode.
        var enquiry = await QueryAsync("enq");
        if (enquiry.Attribute("fiscal")?.Value != "yes")
        {
            throw new ApiException(
                409,
                "novitus_training_mode",
                "Drukarka Novitus musi pracować w trybie fiskalnym, " +
                "aby wydrukować dokument sprzedaży.");
        }

        var state = await QueryAsync(
            "info",
            "transaction");
        if (state.Attribute("type")?.Value != "none")
        {
            throw new ApiException(
                409,
                "novitus_busy",
                "Drukarka Novitus ma już otwartą transakcję.");
        }
        // The caller's reserve callback runs only after every check has passed and just before the
        // first command is sent; if it throws, no command has been sent.
        await reserve();

        foreach (var command in commands)
        {
            // Only the close command gets 30 seconds; every other command uses the 5-second
            // default.
            var timeout = (string?)command.Attribute("action") is "close"
                ? TimeSpan.FromSeconds(30)
                : (TimeSpan?)null;
            await WriteAndCheckAsync(command, timeout);
        }

        // A null confirmation means the last transaction does not match this sale, and the call
        // fails even though every command was accepted.
        return await ReadSaleConfirmationAsync(settings, sale, marker)
            ?? throw new ApiException(
                422,
                "novitus_sale_confirmation",
                "Drukarka Novitus nie potwierdziła wydruku z numerem tej operacji.");
    }

    /// <summary>
    /// Returns an identifier for the printer's last transaction if it is this sale, or null
    /// otherwise; it opens the wire itself, so it can run without a preceding PrintSaleAsync.
    /// </summary>
    public async Task<string?> ReadSaleConfirmationAsync(
        DevicePreferenceValue settings,
        FiscalSale sale,
        string marker)
    {
        _wire ??= await FiscalWire.OpenAsync(
            settings.Endpoint,
            CancellationToken.None);
        var result = await QueryAsync("info", "lasttransaction");
        var type = (string?)result.Attribute("type");
        // An invoice sale accepts either a receipt or an invoice transaction, while a receipt sale
        // accepts only a receipt; totals are compared as decimals, so 12.3 and 12.30 match.
        if ((sale.Invoice
            ? type is not ("receipt" or "invoice")
            : type != "receipt") ||
            result.Attribute("state")?.Value != "close" ||
            result.Attribute("systemno")?.Value != marker ||
            !TryAmount(result.Attribute("total")?.Value, out var total) ||
            total != sale.Total)
        {
            return null;
        }

        // When an invoice has no usable positive number, printoutno is tried instead; a failed
        // parse there leaves number at 0, which the next check rejects.
        if ((!int.TryParse(
                result.Attribute("number")?.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var number) || number <= 0) && sale.Invoice)
        {
            int.TryParse(
                result.Attribute("printoutno")?.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out number);
        }

        // The date is day first with a four-digit year, with or without seconds.
        if (number <= 0 || !DateTime.TryParseExact(
                result.Attribute("date")?.Value,
                ["dd-MM-yyyy HH:mm", "dd-MM-yyyy HH:mm:ss"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
        {
            return null;
        }

        // Day and month are not zero-padded, so number 57 on day 5 of month 3 yields 57/5/3/
        // followed by the year.
        return FormattableString.Invariant($"{number}/{date.Day}/{date.Month}/{date.Year}");
    }

    /// <summary>
    /// Produces the ordered commands: a begin, one item per line, a payment for receipts only, and
    /// a close with total and marker. Every validation failure throws here, before anything is
    /// sent.
    /// </summary>
    private static List<XElement> SaleCommands(
        FiscalSale sale,
        string marker,
        IReadOnlyDictionary<char, decimal> rates,
        DevicePreferenceValue settings)
    {
        var document = sale.Invoice ? "invoice" : "receipt";
        var commands = new List<XElement>();
        if (sale.Invoice)
        {
            // The number and payment name go through SaleText limits, while nip, selldate and
            // paymentdate are passed as given.
            var invoice = Command(
                document,
                "begin",
                ("number", SaleText(sale.Number, 56)),
                ("nip", sale.TaxNumber),
                ("description", "both"),
                ("paymentname", SaleText(sale.Payment, 20)),
                ("customernameoptions", "info"),
                ("selldate", sale.SaleDate),
                ("paymentdate", sale.PaymentDate));
            // Each non-empty address line becomes its own customer element of at most 100
            // characters; a carriage return left by CRLF input is removed by the trim in SaleText.
            foreach (var address in sale.BuyerAddress.Split(
                '\n',
                StringSplitOptions.RemoveEmptyEntries))
            {
                invoice.Add(new XElement("customer", SaleText(address, 100)));
            }
            commands.Add(invoice);
        }
        else
        {
            commands.Add(Command(document, "begin", ("mode", "online")));
        }

        foreach (var line in sale.Lines)
        {
            // An explicit VAT letter wins; otherwise the letter is looked up by rate, giving '\0'
            // when none matches, which the next check rejects.
            var vat = line.VatLetter
                ?? rates.FirstOrDefault(rate => rate.Value == line.Vat).Key;
            // An explicit letter is still checked against the printer's table, so a letter whose
            // programmed rate differs from the line's rate is refused.
            if (!rates.TryGetValue(vat, out var rate) || rate != line.Vat)
            {
                throw new ApiException(
                    422,
                    "fiscal_vat",
                    "Zaprogramowana stawka VAT drukarki różni się od stawki pozycji dokumentu.");
            }

            // The quantity must already fit the configured decimals, because the format below
            // would round it; for example, 1.5 with QuantityDecimals 0 rounds to 2, differs and is
            // rejected.
            if (decimal.Round(line.Quantity, settings.QuantityDecimals) != line.Quantity)
            {
                throw new ApiException(
                    422,
                    "fiscal_quantity",
                    "Zwiększ dokładność ilości w ustawieniach drukarki, " +
                    "aby zachować ilość z dokumentu.");
            }

            commands.Add(Command(
                "item",
                "sale",
                ("name", SaleText(line.Name, settings.RowLength)),
                ("quantity", line.Quantity.ToString(
                    $"F{settings.QuantityDecimals}",
                    CultureInfo.InvariantCulture)),
                ("quantityunit", SaleText(line.Unit, 8)),
                ("ptu", vat.ToString()),
                ("price", SaleAmount(line.Price))));
        }

        // Invoices send no payment command; a receipt pays its whole total in one payment of the
        // sale's type.
        if (!sale.Invoice)
        {
            commands.Add(Command(
                "payment",
                "add",
                ("type", sale.PaymentType),
                ("value", SaleAmount(sale.Total))));
        }
        var close = Command(
            document,
            "close",
            ("total", SaleAmount(sale.Total)),
            ("systemno", marker));
        // An invoice close names the buyer; a receipt close carries the tax number only when one
        // is given.
        if (sale.Invoice)
        {
            close.Add(new XAttribute("buyer", SaleText(sale.Buyer, 40)));
        }
        else if (sale.TaxNumber.Length != 0)
        {
            close.Add(new XAttribute("nip", sale.TaxNumber));
        }
        // A comment is printed as one additional line of at most 60 characters.
        if (sale.Comment.Length != 0)
        {
            close.Add(new XElement(
                "additional",
                new XAttribute("type", "definition"),
                new XElement("line", SaleText(sale.Comment, 60))));
        }

        commands.Add(close);
        return commands;
    }

    /// <summary>
    /// Two decimals with a dot in any culture; for example, 12.5 becomes 12.50.
    /// </summary>
    private static string SaleAmount(decimal amount)
    {
        return amount.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks length after trimming and rejects control characters, double quotes and any text that
    /// does not survive an encode-decode round trip through Windows-1250; the trimmed text is
    /// returned.
    /// </summary>
    private static string SaleText(string value, int maximum)
    {
        var text = value.Trim();
        if (text.Length > maximum || text.Any(
                ch => char.IsControl(ch) || ch == '"') ||
            FiscalWire.Windows1250.GetString(
                FiscalWire.Windows1250.GetBytes(text)) != text)
        {
            throw new ApiException(
                422,
                "novitus_sale_text",
                $"Pole dokumentu przekracza limit {maximum} znaków " +
                "drukarki Novitus lub zawiera niedozwolony znak.");
        }

        return text;
    }

    public async Task OpenDrawerAsync(DevicePreferenceValue settings)
    {
        _wire ??= await FiscalWire.OpenAsync(
            settings.Endpoint,
            CancellationToken.None);
        // The drawer command is confirmed through the same error query as the printing commands.
        await WriteAndCheckAsync(Command("control", "drawer"));
    }

    /// <summary>
    /// Maps each ptu letter, which must be a single letter from A to G, to its percentage. A value
    /// of free is stored as 100, a trailing percent sign is dropped and a comma counts as the
    /// decimal point, so "23,00%" becomes 23.00.
    /// </summary>
    private async Task<Dictionary<char, decimal>> ReadRatesAsync()
    {
        var response = await QueryAsync("taxrates", "get");
        var rates = new Dictionary<char, decimal>();
        foreach (var rate in response.Elements("ptu"))
        {
            var name = (string?)rate.Attribute("name");
            if (name is not { Length: 1 } || name[0] is < 'A' or > 'G')
            {
                throw ResponseError();
            }

            var value = rate.Value.Trim();
            if (value.Equals("free", StringComparison.OrdinalIgnoreCase))
            {
                value = "100";
            }
            // Percentages above 100 are malformed, except exactly 101, which is accepted but left
            // out of the map below.
            if (!TryAmount(value.TrimEnd('%'), out var percent) ||
                percent is > 100m and not 101m)
            {
                throw ResponseError();
            }

            // A letter that appears twice makes the reply malformed.
            if (percent != 101m && !rates.TryAdd(name[0], percent))
            {
                throw ResponseError();
            }
        }

        // If no rate remains, for example when every entry was 101, the printer is reported as
        // having no active rates.
        if (rates.Count == 0)
        {
            throw new ApiException(
                422,
                "novitus_vat",
                "Drukarka Novitus nie zwróciła aktywnych stawek VAT.");
        }

        return rates;
    }

    /// <summary>
    /// Accepts digits with an optional decimal point, either dot or comma, but no sign, thousands
    /// separator or surrounding whitespace; null fails.
    /// </summary>
    private static bool TryAmount(string? value, out decimal amount)
    {
        return decimal.TryParse(
            value?.Replace(',', '.'),
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out amount);
    }

    /// <summary>
    /// Overload without a caller token, so the inner overload applies its own 5-second deadline.
    /// </summary>
    private Task<XElement> QueryAsync(
        string name,
        string? action = null,
        params (string, string)[] attributes)
    {
        return QueryAsync(
            name,
            action,
            CancellationToken.None,
            attributes);
    }

    private async Task<XElement> QueryAsync(
        string name,
        string? action,
        CancellationToken ct,
        params (string, string)[] attributes)
    {
        // Only a token that can be canceled replaces the default deadline; CancellationToken.None
        // gets 5 seconds.
        using var deadline = ct.CanBeCanceled
            ? null
            : new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var token = deadline?.Token ?? ct;
        try
        {
        // The frame is flagged for the diagnostic log only when every attribute value is empty,
        // which includes a query with no attributes at all.
        await SendAsync(Command(
                    name,
                    action,
                    attributes),
                token,
                attributes.All(attribute => attribute.Item2.Length == 0));
        // The larger limit applies only to info/lasttransaction; every other reply must fit in
        // 5000 bytes.
        var response = await ReadPacketAsync(
            token,
            name == "info" && action == "lasttransaction"
                ? MaxTransactionPacket
                : MaxPacket);
        // A non-zero code throws here; a zero code falls through to the name check below.
        if (response.Name == "error")
        {
            CheckError(response);
        }

        // The reply must echo the query's element name and, when one was sent, its action.
        if (response.Name != name ||
            (action is not null && (string?)response.Attribute("action") != action))
        {
            throw ResponseError();
        }

        return response;
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            // Only the internal deadline becomes a timeout error naming the query, such as
            // info/transaction; a cancellation requested through the caller's token propagates
            // unchanged.
            var command = action is null ? name : $"{name}/{action}";
            throw new ApiException(
                422,
                "novitus_query_timeout",
                $"Drukarka Novitus nie odpowiedziała na zapytanie {command}.",
                exception);
        }
    }

    /// <summary>
    /// Sends a state-changing command and waits up to the timeout, 5 seconds by default, for proof
    /// that the printer accepted it. At most four reply packets are read: echoes and zero-code
    /// error frames are skipped, the first non-zero intermediate error is remembered, and the
    /// error/get reply ends the wait.
    /// </summary>
    private async Task WriteAndCheckAsync(
        XElement command,
        TimeSpan? timeout = null)
    {
        using var deadline = new CancellationTokenSource(
            timeout ?? TimeSpan.FromSeconds(5));
        var ct = deadline.Token;
        try
        {
        await SendAsync(command, ct, diagnostic: false);
        // An "error get" query is queued right after the command. Its reply marks the end of the
        // command's responses. An intermediate error frame with a non-zero code is thrown once
        // the "error get" reply has been read.
        await SendAsync(Command("error", "get", ("value", "")), ct, diagnostic: false);
        ApiException? rejected = null;
        // Example: an echo followed by error/get with code 0 returns. An echo, an error frame with
        // code 5, then error/get with code 0 throws the code-5 rejection. Four frames without the
        // get reply end in a throw.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var response = await ReadPacketAsync(ct);
            if (response.Name == "error")
            {
                try
                {
                    // A non-zero code on the get reply itself is not caught by the filter and
                    // leaves the method directly.
                    CheckError(response);
                }
                catch (ApiException exception) when ((string?)response.Attribute("action") != "get")
                {
                    rejected ??= exception;
                    continue;
                }
                if ((string?)response.Attribute("action") == "get")
                {
                    if (rejected is not null)
                    {
                        throw rejected;
                    }

                    return;
                }

                continue;
            }

            // A frame that is neither an error nor an echo of this command's name and action stops
            // reading.
            if (response.Name != command.Name ||
                (string?)response.Attribute("action") != (string?)command.Attribute("action"))
            {
                break;
            }
        }

        // Reached after four frames or an unexpected frame; the remembered rejection takes
        // priority over a generic malformed-reply error.
        throw rejected ?? ResponseError();
        }
        catch (OperationCanceledException)
        {
            // No outside token is involved, so every cancellation here comes from the deadline and
            // is reported as novitus_timeout.
            throw new ApiException(
                422,
                "novitus_timeout",
                "Drukarka Novitus nie potwierdziła polecenia w wymaganym czasie.");
        }
    }

    /// <summary>
    /// The value attribute must be plain digits with no sign or spaces; every parsed code is logged
    /// before a non-zero code is thrown as novitus_command.
    /// </summary>
    private static void CheckError(XElement response)
    {
        if (!int.TryParse(
                response.Attribute("value")?.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value))
        {
            throw ResponseError();
        }

        FiscalDiagnosticLog.Record("novitus_error_status", FormattableString.Invariant($"code={value}"));
        if (value != 0)
        {
            throw new ApiException(
                422,
                "novitus_command",
                $"Drukarka Novitus odrzuciła polecenie (kod {value}).");
        }
    }

    /// <summary>
    /// Adds the optional action attribute first and then the given attributes in order; an empty
    /// value still produces an attribute with an empty string.
    /// </summary>
    private static XElement Command(
        string name,
        string? action,
        params (string, string)[] attributes)
    {
        var element = new XElement(name);
        if (action is not null)
        {
            element.Add(new XAttribute("action", action));
        }

        foreach (var (attribute, value) in attributes)
        {
            element.Add(new XAttribute(attribute, value));
        }

        return element;
    }

    /// <summary>
    /// The crc covers only the element bytes between the packet tags and is written as eight
    /// upper-case hex digits; for example, 0x1A2B becomes 00001A2B.
    /// </summary>
    private Task SendAsync(
        XElement command,
        CancellationToken ct,
        bool diagnostic = false)
    {
        // LINQ to XML writes an empty element as <dle />; bare dle and enq queries are written as
        // <dle/> and <enq/> without the space.
        var element = command.Name.LocalName is "dle" or "enq" &&
            command.IsEmpty && !command.HasAttributes
            ? "<" + command.Name.LocalName + "/>"
            : command.ToString(SaveOptions.DisableFormatting);
        var body = FiscalWire.Windows1250.GetBytes(element);
        var packet = FiscalWire.Windows1250.GetBytes(
            $"<packet crc=\"{CalculateChecksum(body):X8}\">{element}</packet>");
        var action = (string?)command.Attribute("action");
        FiscalDiagnosticLog.Frame(
            "tx",
            action is null
                ? command.Name.LocalName
                : $"{command.Name.LocalName}/{action}",
            packet,
            diagnostic);
        return _wire!.WriteAsync(packet, ct);
    }

    /// <summary>
    /// Reads one byte at a time until the buffer ends with the closing tag, then parses the packet
    /// and returns its child. NUL, tab, newline, carriage return and space are skipped before the
    /// first kept byte, but every read counts toward maxPacket, and reaching it without the closing
    /// tag is a malformed reply.
    /// </summary>
    private async Task<XElement> ReadPacketAsync(
        CancellationToken ct,
        int maxPacket = MaxPacket)
    {
        var packetBuffer = new byte[maxPacket];
        var length = 0;
        for (var index = 0; index < maxPacket; index++)
        {
            var value = await _wire!.ReadByteAsync(ct);
            if (length == 0 && value is (byte)0 or (byte)'\t'
                or (byte)'\n' or (byte)'\r' or (byte)' ')
            {
                continue;
            }

            packetBuffer[length++] = value;
            // The tail is compared after every byte, so the packet ends at the first occurrence of
            // the closing tag.
            if (length < PacketEnd.Length ||
                !packetBuffer.AsSpan(
                        length - PacketEnd.Length,
                        PacketEnd.Length)
                    .SequenceEqual(PacketEnd))
            {
                continue;
            }

            var packet = packetBuffer.AsSpan(0, length);
            FiscalDiagnosticLog.Frame("rx", "XML", packet);
            var response = ParsePacket(packet, maxPacket);
            var name = response.Name.LocalName;
            var action = (string?)response.Attribute("action");
            // Only these names are logged as verified frames, and the action is appended only for
            // the listed actions.
            if (name is "info" or "item" or "taxrates" or "receipt" or "invoice" or "payment" or "error" or "dle" or "enq")
            {
                FiscalDiagnosticLog.Record(
                    "frame_verified",
                    name + (action is "get" or "add" or "lasttransaction" or "transaction" or "version" or "begin" or "close" or "sale"
                        ? $"/{action}"
                        : ""));
            }
            if (name == "dle")
            {
                FiscalDiagnosticLog.Record(
                    "status",
                    $"online={Status("online")}; paperError={Status("papererror")}; printerError={Status("printererror")}");
            }
            if (name == "enq")
            {
                FiscalDiagnosticLog.Record("status", "fiscal=" + Status("fiscal"));
            }

            return response;

            // An absent or unexpected status value is logged as unknown.
            string Status(string attribute) => (string?)response.Attribute(attribute) switch
            {
                "yes" => "yes",
                "no" => "no",
                _ => "unknown",
            };
        }

        throw ResponseError();
    }

    /// <summary>
    /// Anything not starting with &lt;packet fails, including an XML declaration or byte-order
    /// mark. Parsing prohibits DTDs, uses no resolver and caps characters at the byte limit. The
    /// root must be packet with exactly one child element, counted by taking only the first two.
    /// </summary>
    private static XElement ParsePacket(ReadOnlySpan<byte> packet, int maxPacket)
    {
        if (!packet.StartsWith("<packet"u8))
        {
            throw ResponseError();
        }

        try
        {
            using var text = new StringReader(FiscalWire.Windows1250.GetString(packet));
            using var reader = XmlReader.Create(
                text,
                new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = maxPacket,
                });
            var parsed = XElement.Load(reader);
            var children = parsed.Elements().Take(2).ToArray();
            if (parsed.Name != "packet" || children.Length != 1)
            {
                throw ResponseError();
            }

            // The crc attribute is optional. When present, it must be exactly eight hex digits
            // equal to the CRC-32 of the body, which runs from just after the first > up to the
            // closing tag.
            var expected = (string?)parsed.Attribute("crc");
            if (expected is not null)
            {
                var bodyStart = packet.IndexOf((byte)'>') + 1;
                if (expected.Length != 8 ||
                    !uint.TryParse(
                        expected,
                        NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture,
                        out var checksum) ||
                    CalculateChecksum(packet.Slice(
                            bodyStart,
                            packet.Length - PacketEnd.Length - bodyStart)) !=
                        checksum)
                {
                    throw new ApiException(
                        422,
                        "novitus_checksum",
                        "Nieprawidłowa suma CRC odpowiedzi drukarki Novitus.");
                }
            }

            return children[0];
        }
        catch (XmlException exception)
        {
            // Only XML syntax errors are wrapped here; ApiExceptions thrown inside the try pass
            // through unchanged.
            throw new ApiException(
                422,
                "novitus_response",
                "Drukarka zwróciła nieprawidłową odpowiedź Novitus XML.",
                exception);
        }
    }

    /// <summary>
    /// Standard CRC-32 as used by ZIP: an all-ones start, the reflected polynomial 0xEDB88320
    /// applied bit by bit, and a final complement; the ASCII bytes 123456789 give CBF43926.
    /// </summary>
    private static uint CalculateChecksum(ReadOnlySpan<byte> bytes)
    {
        var crc = uint.MaxValue;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                // Negating the low bit gives a mask of all ones or all zeros, so the polynomial is
                // XORed in only when the bit shifted out was 1.
                crc = (crc >> 1) ^ (0xEDB88320 & (uint)-((int)crc & 1));
            }
        }

        return ~crc;
    }

    /// <summary>
    /// A factory rather than a shared instance, so each throw gets a fresh exception.
    /// </summary>
    private static ApiException ResponseError() => new(
        422,
        "novitus_response",
        "Drukarka zwróciła nieprawidłową odpowiedź Novitus XML.");

    /// <summary>
    /// Disposes the wire synchronously and clears the field, so a later call on this driver opens a
    /// new connection.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _wire?.Dispose();
        _wire = null;
        return ValueTask.CompletedTask;
    }
}
