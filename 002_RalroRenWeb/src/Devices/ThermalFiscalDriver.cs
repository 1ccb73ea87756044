/*
 * Drives a fiscal receipt printer over a byte wire. Each request is framed as ESC P, the command
 * text, an optional two-hex-digit XOR checksum, then ESC \. Status is polled with single ENQ or
 * DLE bytes whose low bits report readiness, fiscal mode and whether a receipt is open. Public
 * entry points lazily open the shared `_wire`, then call ReadStatusAsync and QueryAsync for reads
 * and WriteAndCheckAsync for commands that must be acknowledged. A sale runs in a fixed order:
 * validate, check readiness, fiscal mode and PLN currency, read VAT registers and the receipt
 * counter, open the receipt, send lines, run the caller's reserve callback, close, and confirm the
 * counter rose by exactly one.
 */
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Devices;

internal sealed class ThermalFiscalDriver : IFiscalDriver, IAsyncDisposable, IFiscalDrawerDriver,
    IFiscalDiscoveryDriver, IFiscalSaleDriver
{
    /// <summary>
    /// Escape starts and ends every frame, and Enq and Dle each ask the printer for a single status
    /// byte.
    /// </summary>
    private const byte Escape = 27;
    private const byte Enq = 5;
    private const byte Dle = 16;
    /// <summary>
    /// Flag values in the low nibble of the ENQ status byte; CommandOk is also compared against the
    /// DLE byte's low three bits, where only exactly 4 counts as ready.
    /// </summary>
    private const int CommandOk = 4;
    private const int FiscalMode = 8;
    private const int InTransaction = 2;
    private const int ReceiptCommitted = 1;
    /// <summary>
    /// Shared by every helper, which dereferences it with `!`, so each public entry opens it with
    /// `??=` before any I/O; DisposeAsync clears it so the next call reopens it.
    /// </summary>
    private FiscalWire? _wire;

    public async Task<FiscalConnectionInfo> ConnectAsync(DevicePreferenceValue settings)
    {
        var identity = await IdentifyAsync(settings.Endpoint, default);
        var (rates, _) = await ReadRegistersAsync();
        // Several letters can hold the same rate, so duplicates are removed before the rates are
        // reported.
        return new FiscalConnectionInfo(identity.Device, identity.Driver, rates.Values.Distinct().ToArray());
    }

    public async Task<FiscalPrinterIdentity> IdentifyAsync(string address, CancellationToken ct)
    {
        _wire ??= await FiscalWire.OpenAsync(address, ct);
        var response = await QueryAsync("#v", "1#R", ct: ct);
        // The first three characters are the expected "1#R" prefix; the rest is split at the first
        // '/' only, so a reply of "1#R X / Y" gives device "X" and driver "Thermal Y".
        var parts = response[3..].Split('/', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) throw ResponseError();
        var identity = new FiscalPrinterIdentity(parts[0], "Thermal " + parts[1]);
        FiscalDiagnosticLog.Identity(identity);
        return identity;
    }

    public async Task<string> PrintTestAsync(DevicePreferenceValue settings, decimal vatRate)
    {
        _wire ??= await FiscalWire.OpenAsync(settings.Endpoint);
        var before = await ReadRegistersAsync();
        // When no letter has this rate, FirstOrDefault yields a default pair whose Key is '\0',
        // which the next check catches.
        var vat = before.Rates.FirstOrDefault(rate => rate.Value == vatRate).Key;
        if (vat == default)
            throw new ApiException(400, "fiscal_vat",
                "Drukarka nie ma zaprogramowanej wybranej stawki VAT.");
        var status = await ReadStatusAsync(Dle, 0xF8, 0x70);
        // DLE replies must lie in 0x70–0x77; 0x74 passes, while 0x75 or 0x76 means the printer is
        // not ready.
        if ((status & 0x07) != CommandOk)
            throw new ApiException(409, "thermal_not_ready",
                "Drukarka Thermal jest niegotowa. Sprawdź tryb online, papier i mechanizm drukujący.");
        var transaction = await ReadStatusAsync(Enq, 0xF0, 0x60);
        // ENQ replies lie in 0x60–0x6F; bit 2 set means a receipt is already open, and a new one
        // must not be started on top of it.
        if ((transaction & InTransaction) != 0)
            throw new ApiException(409, "thermal_busy",
                "Drukarka Thermal ma już otwarty paragon.");
        var open = await WriteAndCheckAsync("0$h", checksum: true);
        // Opening must leave the in-transaction bit set, otherwise the following line and close
        // commands would have no receipt to go to.
        if ((open & InTransaction) == 0) throw ResponseError();
        // The product name is 15 characters long, so it is cut to the configured row length when
        // that is shorter.
        var name = "Testowy produkt"[..Math.Min(15, settings.RowLength)];
        var quantity = 1m.ToString($"F{settings.QuantityDecimals}",
            System.Globalization.CultureInfo.InvariantCulture);
        // With zero decimals "F0" gives "1", and a trailing dot is added to make "1."; with three
        // decimals it is "1.000".
        if (settings.QuantityDecimals == 0) quantity += ".";
        await WriteAndCheckAsync($"1$l{name}\r{quantity}\r{vat}/0.01/0.01/",
            checksum: true);
        var result = await WriteAndCheckAsync("1;0$e101\r0.01/0.01/",
            TimeSpan.FromSeconds(20), true);
        var (_, number) = await ReadRegistersAsync();
        // Only the committed bit may remain of the two, so (result & 3) must equal 1, and the
        // counter must have advanced by exactly one receipt.
        if ((result & (InTransaction | ReceiptCommitted)) != ReceiptCommitted
            || number != before.Number + 1)
            throw new ApiException(422, "thermal_receipt",
                "Drukarka Thermal nie potwierdziła numeru nowego paragonu.");
        return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rejects anything the closing commands in SaleClose cannot express, so that PrintSaleAsync
    /// fails before the receipt is opened rather than part-way through it.
    /// </summary>
    internal static void ValidateSale(DevicePreferenceValue settings, FiscalSale sale)
    {
        if (sale.Invoice)
            throw new ApiException(422, "source_fiscal_document",
                "Wydruk faktury fiskalnej przez Thermal jest niedostępny w tej wersji.");
        if (sale.TaxNumber.Length != 0)
            throw new ApiException(422, "source_fiscal_document",
                "Wydruk paragonu z NIP-em nabywcy przez Thermal jest niedostępny w tej wersji.");
        if (sale.Comment.Length != 0)
            throw new ApiException(422, "source_fiscal_document",
                "Wydruk paragonu z komentarzem fiskalnym przez Thermal jest niedostępny w tej wersji.");
        if (sale.PaymentType is not ("cash" or "card" or "transfer"))
            throw new ApiException(422, "source_fiscal_payment",
                "Dla paragonu Thermal wybierz gotówkę, kartę lub przelew.");
        if (sale.Lines.Count is 0 or > 255 || sale.Total <= 0 || sale.Total > 999_999.99m)
            throw new ApiException(422, "source_fiscal_lines",
                "Paragon Thermal może mieć do 255 pozycji i kwotę do 999 999,99 PLN.");
        foreach (var line in sale.Lines)
        {
            // The quantity must not carry more decimals than the printer allows; with
            // QuantityDecimals 0, a quantity of 0.5 rounds to 0 and is rejected.
            if (line.Quantity is <= 0 or >= 1_000_000
                || decimal.Round(line.Quantity, settings.QuantityDecimals) != line.Quantity)
                throw new ApiException(422, "fiscal_quantity",
                    "Ilość pozycji przekracza zakres lub dokładność ustawioną dla drukarki Thermal.");
            // A line value that rounds to zero is rejected: price 0.01 × quantity 0.4 = 0.004,
            // which becomes 0.00.
            if (SaleText(line.Name, Math.Min(settings.RowLength, 40)).Length == 0
                || line.Price is <= 0 or > 999_999.99m
                || decimal.Round(line.Price * line.Quantity, 2, MidpointRounding.AwayFromZero) <= 0)
                throw new ApiException(422, "source_fiscal_lines",
                    "Sprawdź nazwę i cenę pozycji paragonu Thermal.");
        }
    }

    public async Task<string> PrintSaleAsync(DevicePreferenceValue settings,
        FiscalSale sale, string marker, Func<Task> reserve)
    {
        ValidateSale(settings, sale);
        _wire ??= await FiscalWire.OpenAsync(settings.Endpoint);
        var status = await ReadStatusAsync(Dle, 0xF8, 0x70);
        if ((status & 0x07) != CommandOk)
            throw new ApiException(409, "thermal_not_ready",
                "Drukarka Thermal jest niegotowa. Sprawdź tryb online, papier i mechanizm drukujący.");
        var mode = await ReadStatusAsync(Enq, 0xF0, 0x60);
        if ((mode & FiscalMode) == 0)
            throw new ApiException(409, "thermal_training_mode",
                "Drukarka Thermal musi pracować w trybie fiskalnym.");
        if ((mode & InTransaction) != 0)
            throw new ApiException(409, "thermal_busy",
                "Drukarka Thermal ma już otwarty paragon.");
        // This is the only query that carries a checksum both ways; the two-character "$D" prefix
        // is stripped before the currency is compared.
        var currency = await QueryAsync("$D", "$D", checksum: true, requestChecksum: true);
        if (currency[2..].Trim() != "PLN")
            throw new ApiException(422, "thermal_currency",
                "Waluta ewidencyjna drukarki Thermal musi być ustawiona na PLN.");
        var before = await ReadRegistersAsync();
        // All line commands are built, and their VAT letters checked, before the receipt is
        // opened, so a VAT mismatch throws while no receipt is open yet.
        var lines = sale.Lines.Select((line, index) =>
            SaleLine(line, index + 1, settings, before.Rates)).ToArray();
        var close = SaleClose(sale, marker);
        var start = await WriteAndCheckAsync("0$h", checksum: true);
        // The status byte must show fiscal mode and an open receipt with nothing committed, so
        // (start & 11) must equal 10; 0x6E passes.
        if ((start & (FiscalMode | InTransaction | ReceiptCommitted)) !=
            (FiscalMode | InTransaction)) throw ResponseError();
        foreach (var command in lines)
            await WriteAndCheckAsync(command, checksum: true);
        var date = await ReadDateAsync();
        // The caller's callback runs after every line has been accepted and before the close is
        // sent; if it throws, the closing command is not sent.
        await reserve();
        var result = await WriteAndCheckAsync(close, TimeSpan.FromSeconds(30), true);
        var after = await ReadRegistersAsync();
        // The status must show fiscal mode and a committed receipt that is no longer open, so
        // (result & 11) must equal 9; 0x6D passes.
        if ((result & (FiscalMode | InTransaction | ReceiptCommitted)) !=
            (FiscalMode | ReceiptCommitted) || after.Number != before.Number + 1)
            throw new ApiException(422, "thermal_receipt",
                "Drukarka Thermal nie potwierdziła numeru nowego paragonu.");
        // Day and month come out without leading zeros, joined with the receipt number by slashes.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{after.Number}/{date.Day}/{date.Month}/{date.Year}");
    }

    /// <summary>
    /// This driver reports no confirmation, and always returns null.
    /// </summary>
    public Task<string?> ReadSaleConfirmationAsync(DevicePreferenceValue settings,
        FiscalSale sale, string marker) => Task.FromResult<string?>(null);

    private static string SaleLine(FiscalSaleLine line, int index,
        DevicePreferenceValue settings, IReadOnlyDictionary<char, decimal> rates)
    {
        // An explicit letter takes precedence; otherwise the first letter with a matching rate is
        // used, and '\0' (no match) fails the lookup below.
        var vat = line.VatLetter ?? rates.FirstOrDefault(rate => rate.Value == line.Vat).Key;
        if (!rates.TryGetValue(vat, out var currentRate) || currentRate != line.Vat)
            throw new ApiException(422, "fiscal_vat",
                "Stawka VAT zaprogramowana w drukarce różni się od stawki pozycji dokumentu.");
        var quantity = line.Quantity.ToString($"F{settings.QuantityDecimals}",
            System.Globalization.CultureInfo.InvariantCulture);
        if (settings.QuantityDecimals == 0) quantity += ".";
        var unit = SaleText(line.Unit, 4);
        if (unit.Length != 0) quantity += " " + unit;
        // The rounded line value, for example 1.99 × 0.333 = 0.66267, which becomes 0.66 and is
        // sent as the last field.
        var discount = decimal.Round(line.Price * line.Quantity, 2, MidpointRounding.AwayFromZero);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{index}$l{SaleText(line.Name, Math.Min(settings.RowLength, 40))}\r{quantity}\r{vat}/{line.Price:F2}/{discount:F2}/");
    }

    /// <summary>
    /// Assumes ValidateSale has limited the payment type to cash, card or transfer, so any value
    /// that is not cash or card falls through to transfer.
    /// </summary>
    private static string SaleClose(FiscalSale sale, string marker)
    {
        var total = sale.Total.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        if (sale.PaymentType == "cash")
            return $"1;0;1;0$e101\r#{marker}\r{total}/{total}/";
        // Card and transfer use the long closing command, with type codes 1 and 4; the total fills
        // two slots and the others are zeros.
        var (paymentType, payment) = sale.PaymentType == "card"
            ? ("1", "Karta") : ("4", "Przelew");
        return $"0;0;0;0;0;0;0;1;1;0;0;{paymentType}$y1\r\r{marker}\r{payment}\r{total}/0.00/0.00/0.00/{total}/0.00/";
    }

    private static string SaleText(string text, int limit)
    {
        // 'ł' and 'Ł' do not decompose under FormD, so they are replaced first. Other accented
        // letters split into a base letter plus a combining mark, and the filter then drops the
        // mark.
        var ascii = text.Replace('ł', 'l').Replace('Ł', 'L').Normalize(NormalizationForm.FormD);
        var filtered = new string(ascii.Select(value => char.IsWhiteSpace(value) ? ' ' : value)
            .Where(value => value is >= (char)32 and <= (char)126).ToArray()).Trim();
        // Trimmed again after cutting, because the cut may end on a space: "Kawa mała" with a
        // limit of 5 gives "Kawa ", which becomes "Kawa".
        return filtered[..Math.Min(limit, filtered.Length)].TrimEnd();
    }

    private async Task<DateOnly> ReadDateAsync()
    {
        var response = await QueryAsync("0#c", "1#C");
        var values = response[3..].Split(';', StringSplitOptions.TrimEntries);
        // Six fields are required, of which only the first three (year, month and day) are used.
        if (values.Length != 6 || !int.TryParse(values[0], out var year)
            || !int.TryParse(values[1], out var month) || !int.TryParse(values[2], out var day)
            || year is < 0 or > 2099) throw ResponseError();
        // Two-digit years are read as 20xx, so 99 becomes 2099, while years from 100 to 1999 fail
        // the next check.
        if (year < 100) year += 2000;
        // The month is range-checked before DaysInMonth is called, which would throw on an invalid
        // month.
        if (year < 2000 || month is < 1 or > 12 || day < 1
            || day > DateTime.DaysInMonth(year, month)) throw ResponseError();
        return new DateOnly(year, month, day);
    }

    public async Task OpenDrawerAsync(DevicePreferenceValue settings)
    {
        _wire ??= await FiscalWire.OpenAsync(settings.Endpoint);
        // The drawer command is sent without a checksum but must still be acknowledged like any
        // other command.
        await WriteAndCheckAsync("1$d", checksum: false);
    }

    private async Task<(Dictionary<char, decimal> Rates, int Number)> ReadRegistersAsync()
    {
        var response = await QueryAsync("23#s", "2#X", checksum: true);
        var parts = response.Split('/');
        // Field 8 of the slash-separated reply is the receipt counter, which must be plain digits
        // after trimming.
        if (parts.Length < 10 || !int.TryParse(parts[8].Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var number))
            throw ResponseError();
        var rates = new Dictionary<char, decimal>();
        for (var index = 0; index < 7; index++)
        {
            // Fields 1 to 7 map to letters A to G; "23,00%" becomes 23.00. Values above 100 are
            // rejected except 101, which keeps that letter out of the active rates.
            var text = parts[index + 1].Trim().TrimEnd('%').Replace(',', '.');
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)
                || value > 100 && value != 101) throw ResponseError();
            if (value != 101) rates.Add((char)('A' + index), value);
        }
        if (rates.Count == 0)
            throw new ApiException(422, "thermal_vat", "Drukarka Thermal nie zwróciła aktywnych stawek VAT.");
        FiscalDiagnosticLog.Record("registers", string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"receiptCount={number}; activeVat={string.Join(",", rates.Select(pair => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{pair.Key}={pair.Value}")))}"));
        return (rates, number);
    }

    /// <summary>
    /// One deadline, five seconds unless given, covers both the write and the status read that
    /// follows.
    /// </summary>
    private async Task<byte> WriteAndCheckAsync(string command, TimeSpan? timeout = null,
        bool checksum = true)
    {
        using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(5));
        try
        {
            var frame = EncodeFrame(command, checksum);
            // The log name runs up to one character past the first '$' or '#', so "0$h" stays
            // "0$h" and "1$l…" becomes "1$l".
            var name = command[..(command.AsSpan().IndexOfAny('$', '#') + 2)];
            FiscalDiagnosticLog.Frame("tx", name, frame);
            await _wire!.WriteAsync(frame, deadline.Token);
            var status = await ReadStatusAsync(Enq, 0xF0, 0x60, deadline.Token);
            if ((status & 0x04) != 0) return status;
            // The error query gets its own five-second deadline; its code is logged when numeric
            // and always included in the message.
            var error = await QueryAsync("#n", "1#E");
            var code = error[3..].Trim();
            if (int.TryParse(code, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var diagnosticCode))
                FiscalDiagnosticLog.Record("thermal_error",
                    $"command={name}; code={diagnosticCode}");
            throw new ApiException(422, "thermal_command", "Drukarka Thermal odrzuciła polecenie (kod " + code + ").");
        }
        catch (OperationCanceledException error)
        { throw new ApiException(422, "thermal_timeout", "Drukarka Thermal nie potwierdziła polecenia w wymaganym czasie.", error); }
    }

    private async Task<byte> ReadStatusAsync(byte control, byte mask, byte expected,
        CancellationToken ct = default)
    {
        // A caller's cancellable token is used as is; otherwise a five-second deadline is created
        // here.
        using var deadline = ct.CanBeCanceled
            ? null
            : new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var token = deadline?.Token ?? ct;
        var name = control == Dle ? "DLE" : "ENQ";
        FiscalDiagnosticLog.Frame("tx", name, new[] { control }, true);
        await _wire!.WriteAsync([control], token);
        for (var index = 0; index < 32; index++)
        {
            var value = await _wire.ReadByteAsync(token);
            // Bytes 17 and 19, the ASCII XON/XOFF flow-control bytes, are skipped, and the first
            // other byte must match the mask or the read fails; the loop bounds how many of them
            // are tolerated.
            if (value is 17 or 19) continue;
            if ((value & mask) == expected)
            {
                FiscalDiagnosticLog.Frame("rx", name, new[] { value }, true);
                return value;
            }
            FiscalDiagnosticLog.Record("invalid_status", name);
            break;
        }
        throw ResponseError();
    }

    private async Task<string> QueryAsync(string command, string expected, bool checksum = false,
        CancellationToken ct = default, bool requestChecksum = false)
    {
        using var deadline = ct.CanBeCanceled
            ? null
            : new CancellationTokenSource(TimeSpan.FromSeconds(5));
        ct = deadline?.Token ?? ct;
        var frame = EncodeFrame(command, requestChecksum);
        FiscalDiagnosticLog.Frame("tx", command, frame, true);
        await _wire!.WriteAsync(frame, ct);
        var escaped = false;
        // Up to 128 bytes are read while looking for ESC followed by 'P'; bytes before that pair
        // are discarded.
        for (var index = 0; index < 128; index++)
        {
            var value = await _wire!.ReadByteAsync(ct);
            if (escaped && value is 0x50)
                return await ReadFrameBodyAsync(expected, checksum, ct);
            escaped = value == Escape;
        }
        throw ResponseError();
    }

    private async Task<string> ReadFrameBodyAsync(string expected, bool checksum,
        CancellationToken ct)
    {
        var data = new List<byte>();
        // The body ends at the next ESC, which must be followed by '\' (0x5C); the whole frame is
        // limited to 4096 bytes.
        for (var index = 0; index < 4096; index++)
        {
            var value = await _wire!.ReadByteAsync(ct);
            if (value is 17 or 19) continue;
            if (value != Escape)
            {
                data.Add(value);
                continue;
            }
            if (await _wire.ReadByteAsync(ct) != 0x5C) break;
            var bytes = data.ToArray();
            FiscalDiagnosticLog.Frame("rx", expected, bytes);
            var response = checksum ? DecodeChecksummed(bytes) : FiscalWire.Windows1250.GetString(bytes);
            // The decoded text must begin with the expected prefix, which keeps a reply to some
            // other command from being accepted.
            if (response.StartsWith(expected, StringComparison.Ordinal))
            {
                FiscalDiagnosticLog.Record("frame_verified", expected + (checksum ? "; XOR OK" : ""));
                return response;
            }
            break;
        }
        throw ResponseError();
    }

    private static byte[] EncodeFrame(string command, bool checksum)
    {
        // The checksum covers only the ASCII command text, not the ESC P and ESC \ wrapper. For
        // "0$h" it is 0xFF^0x30^0x24^0x68 = 0x83, giving ESC P "0$h83" ESC \.
        var payload = Encoding.ASCII.GetBytes(command);
        var suffix = checksum ? CalculateChecksum(payload).ToString("X2",
            System.Globalization.CultureInfo.InvariantCulture) : "";
        return Encoding.ASCII.GetBytes("\u001BP" + command + suffix + "\u001B\\");
    }

    private static string DecodeChecksummed(byte[] bytes)
    {
        // The last two body bytes are a hex checksum over all the bytes before them, and they are
        // removed from the returned text.
        if (bytes.Length < 2 || !byte.TryParse(Encoding.ASCII.GetString(bytes, bytes.Length - 2, 2),
                System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture,
                out var checksum) || CalculateChecksum(bytes.AsSpan(0, bytes.Length - 2)) != checksum)
            throw new ApiException(422, "thermal_checksum",
                "Nieprawidłowa suma kontrolna odpowiedzi drukarki Thermal.");
        return FiscalWire.Windows1250.GetString(bytes, 0, bytes.Length - 2);
    }

    private static byte CalculateChecksum(ReadOnlySpan<byte> bytes)
    {
        // The XOR starts from 0xFF, not 0: "AB" gives 0xFF^0x41 = 0xBE, then 0xBE^0x42 = 0xFC.
        byte result = 0xFF;
        foreach (var value in bytes) result ^= value;
        return result;
    }

    private static ApiException ResponseError() => new(422, "thermal_response",
        "Drukarka zwróciła nieprawidłową odpowiedź protokołu Thermal.");

    public ValueTask DisposeAsync()
    {
        // Disposal is synchronous, and clearing the field lets a later call open a fresh wire.
        _wire?.Dispose();
        _wire = null;
        return ValueTask.CompletedTask;
    }
}
