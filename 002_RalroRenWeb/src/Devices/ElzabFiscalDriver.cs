/*
 * Drives an ELZAB fiscal printer through its native x64 DLL. The library is loaded on demand, and
 * its exports are bound to delegates that are cached by name. Most native results pass through
 * Check, which logs the return code and turns a non-zero code into an ApiException carrying the
 * printer's own message. ConnectAsync opens the COM or LAN transport, chooses the code page and
 * reads the VAT table, and the other operations rely on that shared state (_encoding, _vat,
 * _info). DisposeAsync ends communication, frees the library and resets the state, so a later call
 * loads everything again.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Devices;

// Maps the ELZAB manual's prototypes to native functions: string = PChar, var = pointer.
public sealed class ElzabFiscalDriver : IFiscalDriver, IAsyncDisposable, IFiscalDrawerDriver, IFiscalSaleDriver
{
    /// <summary>
    /// Each delegate mirrors one native export. byte[] parameters carry NUL-terminated text in the
    /// printer's code page, ref uint parameters receive values written by the DLL, and [Out]
    /// buffers receive text that is cut at the first NUL when read.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ComInit(uint port, uint speed, uint timeout);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint LanInit(byte[] host, uint port, uint timeout);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint NoArgs();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint RefUint(ref uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Buffer([Out] byte[] output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ErrMessage(uint code, [Out] byte[] output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Vat(ref uint count, ref uint a, ref uint b, ref uint c, ref uint d, ref uint e, ref uint f, ref uint g);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Status(ref uint a, ref uint b, ref uint c, ref uint d);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint OneUint(uint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Item(uint sale, byte[] name, uint vat, uint message, uint quantity, uint decimals, byte[] unit, uint price, ref uint total);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Payment(uint number, byte[] name, uint amount, uint change);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint Line(uint number, byte[] text, ref uint free);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint PurchaserNip(byte[] nip);
    private string _path;
    /// <summary>
    /// nint.Zero means no library is loaded, and each public operation tests for that to decide
    /// whether to call Load.
    /// </summary>
    private IntPtr _library;
    private bool _communication;
    /// <summary>
    /// Holds the result of ConnectAsync. Once it is non-null, further ConnectAsync calls return it
    /// without talking to the printer.
    /// </summary>
    private FiscalConnectionInfo _info;
    /// <summary>
    /// Starts as ASCII and is replaced in ConnectAsync by 1250 or 852 with an exception encoder
    /// fallback, so SaleText can detect characters the printer cannot print.
    /// </summary>
    private Encoding _encoding;
    /// <summary>
    /// Holds rates in hundredths of a percent, where slot i is printer VAT number i+1. For example,
    /// 2300 in slot 0 is 23% and is sent as VAT number 1.
    /// </summary>
    private uint[] _vat;
    /// <summary>
    /// Keyed by export name with ordinal comparison, filled lazily by Function and cleared together
    /// with the library handle on dispose.
    /// </summary>
    private readonly Dictionary<string, Delegate> _delegates;

    public ElzabFiscalDriver(string path) { _path = path; _encoding = Encoding.ASCII; _vat = []; _delegates = new(StringComparer.Ordinal); }

    /// <summary>
    /// Binds an export once and reuses the delegate. A missing export becomes an elzab_export
    /// ApiException. Each name must always be requested with the same delegate type, because the
    /// cached delegate is cast back to T.
    /// </summary>
    private T Function<T>(string name) where T : Delegate
    {
        if (!_delegates.TryGetValue(name, out var value))
        {
            if (!NativeLibrary.TryGetExport(_library, name, out var export))
                throw new ApiException(422, "elzab_export", $"Biblioteka ELZAB nie udostępnia wymaganej funkcji {name}. Przywróć zgodny sterownik.");
            _delegates[name] = value = Marshal.GetDelegateForFunctionPointer<T>(export);
        }
        return (T)value;
    }

    /// <summary>
    /// Checks the platform and the file before loading. OpenDrawer, pReadClock and
    /// pReceiptPurchaserNIP are not bound here; they are resolved where they are first needed.
    /// </summary>
    private void Load()
    {
        FiscalDiagnosticLog.Record("dll_load", "elzabdr.dll; architecture=x64");
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) throw new ApiException(422, "elzab_platform", "Sterownik ELZAB wymaga Meteoryt Desktop dla Windows x64.");
        if (!File.Exists(_path)) throw new ApiException(422, "elzab_missing", "Brak drivers/fiscal/elzab/x64/elzabdr.dll. Zainstaluj bibliotekę ELZAB.");
        // The full path together with UseDllDirectoryForDependencies lets the DLL's own
        // dependencies be found next to it. Only DllNotFoundException and BadImageFormatException
        // are translated; other load failures propagate unchanged.
        try { _library = NativeLibrary.Load(Path.GetFullPath(_path), typeof(ElzabFiscalDriver).Assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32); }
        catch (Exception exception) when (exception is DllNotFoundException or BadImageFormatException) { throw new ApiException(422, "elzab_load", "Nie można załadować biblioteki ELZAB. Wymagana jest zgodna biblioteka x64 i jej zależności."); }
        // Resolve the manual's complete ELZAB DLL API at startup so a stale file fails before a connection is believed to be ready.
        Function<ComInit>("CommunicationInit");
        Function<LanInit>("CommunicationInit2");
        Function<NoArgs>("CommunicationEnd");
        Function<NoArgs>("ClosePort");
        Function<RefUint>("IsCodePage1250");
        Function<Buffer>("pDeviceName");
        Function<Buffer>("pDllVersion");
        Function<ErrMessage>("pErrMessage");
        Function<Vat>("ReadVAT");
        Function<Status>("ReadStatus");
        Function<NoArgs>("ReceiptConditions");
        Function<NoArgs>("ErasePayments");
        Function<NoArgs>("EraseLines");
        Function<NoArgs>("ReceiptBegin");
        Function<Item>("pReceiptItem");
        Function<Payment>("pFillPayment");
        Function<Line>("pFillLines");
        Function<OneUint>("ReceiptEnd");
        Function<RefUint>("ReceiptNumber");
    }

    /// <summary>
    /// Runs the blocking native calls on the thread pool. When _info is already set, all connection
    /// steps are skipped, including the code page and VAT reads.
    /// </summary>
    public Task<FiscalConnectionInfo> ConnectAsync(DevicePreferenceValue settings) => Task.Run(() =>
    {
        if (_info is not null) return _info;
        if (_library == nint.Zero) Load();
        var endpoint = FiscalEndpoint.Parse(settings.Endpoint);
        FiscalDiagnosticLog.Transport("open_transport", endpoint);
        // Set before the init call, so DisposeAsync still calls CommunicationEnd and ClosePort
        // even when CommunicationInit itself returns an error.
        _communication = true;
        // A COM endpoint uses CommunicationInit with 9600 and 5 passed as speed and timeout.
        // Otherwise the host is sent as NUL-terminated ASCII to CommunicationInit2.
        Check(endpoint.ComPort is { } port ? Function<ComInit>("CommunicationInit")((uint)port, 9600, 5) : Function<LanInit>("CommunicationInit2")(Encoding.ASCII.GetBytes($"{endpoint.Host}\0"), (uint)endpoint.Port, 5), "CommunicationInit");
        // .NET ships only a few encodings built in, so this provider must be registered before
        // GetEncoding can return 1250 or 852.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        uint codePage = 0;
        // A value of 1 selects Windows-1250 and 0 selects CP852; anything larger is rejected
        // before the encoding is switched.
        Check(Function<RefUint>("IsCodePage1250")(ref codePage), "IsCodePage1250");
        if (codePage > 1) throw new ApiException(422, "elzab_code_page", "Ustaw w drukarce ELZAB stronę kodową Windows 1250 lub Latin II (CP852).");
        _encoding = Encoding.GetEncoding(codePage == 1 ? 1250 : 852, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
        FiscalDiagnosticLog.Record("code_page", _encoding.CodePage.ToString(CultureInfo.InvariantCulture));
        ReadStatus();
        uint count = 0, a = 0, b = 0, c = 0, d = 0, e = 0, f = 0, g = 0;
        Check(Function<Vat>("ReadVAT")(ref count, ref a, ref b, ref c, ref d, ref e, ref f, ref g), "ReadVAT");
        // The sum is widened to ulong so large rate values cannot wrap around to zero. An all-zero
        // result means the printer returned no VAT table.
        if ((ulong)count + a + b + c + d + e + f + g == 0) throw new ApiException(422, "elzab_vat", "Drukarka nie zwróciła zaprogramowanych stawek VAT.");
        _vat = [a, b, c, d, e, f, g];
        // Only rates up to 10000 are reported, converted to percent (for example, 2300 becomes
        // 23.00m) and de-duplicated. _vat keeps all seven slots so indices still match printer VAT
        // numbers.
        return _info = new FiscalConnectionInfo(ReadText("pDeviceName"), "ELZAB DLL " + ReadText("pDllVersion"), _vat.Where(x => x <= 10000).Select(x => x / 100m).Distinct().ToArray());
    });

    /// <summary>
    /// Opens the transport when it is not open yet, but skips the code page, status and VAT steps
    /// of ConnectAsync, so _info stays unset.
    /// </summary>
    public Task OpenDrawerAsync(DevicePreferenceValue settings) => Task.Run(() =>
    {
        if (_library == nint.Zero) Load();
        var open = Function<OneUint>("OpenDrawer");
        if (!_communication)
        {
            var endpoint = FiscalEndpoint.Parse(settings.Endpoint);
            _communication = true;
            FiscalDiagnosticLog.Transport("open_transport", endpoint);
            Check(endpoint.ComPort is { } port ? Function<ComInit>("CommunicationInit")((uint)port, 9600, 5) : Function<LanInit>("CommunicationInit2")(Encoding.ASCII.GetBytes($"{endpoint.Host}\0"), (uint)endpoint.Port, 5), "CommunicationInit");
        }
        Check(open(0), "OpenDrawer");
    });

    /// <summary>
    /// Needs _vat from ConnectAsync; with an empty table every rate fails the lookup. The receipt
    /// holds one item priced at one hundredth of the currency unit.
    /// </summary>
    public Task<string> PrintTestAsync(DevicePreferenceValue settings, decimal vatRate) => Task.Run(() =>
    {
        var vatIndex = Array.FindIndex(_vat, value => value == vatRate * 100);
        if (vatIndex < 0) throw new ApiException(400, "fiscal_vat", "Stawka VAT nie jest zaprogramowana w drukarce.");
        var name = Text("Testowy produkt", settings.RowLength); var description = Text("TEST/" + DateTime.Now.ToString("MM/yyyy", CultureInfo.InvariantCulture), settings.RowLength); var payment = Text("Gotówka", settings.RowLength);
        // Quantity is scaled by the configured decimals, so with 3 decimals the value 1000 means
        // one unit.
        var quantity = (uint)Math.Pow(10, settings.QuantityDecimals);
        Check(Function<NoArgs>("ReceiptConditions")(), "ReceiptConditions"); Check(Function<NoArgs>("ErasePayments")(), "ErasePayments"); Check(Function<NoArgs>("EraseLines")(), "EraseLines"); Check(Function<NoArgs>("ReceiptBegin")(), "ReceiptBegin");
        // Seeded with the expected total of 1 (0.01). The DLL writes back its own computed value,
        // and any difference stops the receipt before payment.
        uint total = 1;
        Check(Function<Item>("pReceiptItem")(1, name, (uint)(vatIndex + 1), 0, quantity, (uint)settings.QuantityDecimals, Text("szt", 10), 1, ref total), "pReceiptItem");
        if (total != 1) throw new ApiException(409, "fiscal_total", "Drukarka zwróciła inną wartość pozycji niż 0,01 zł. Sprawdź otwarty paragon.");
        Check(Function<Payment>("pFillPayment")(1, payment, 1, 0), "pFillPayment");
        uint free = 0; Check(Function<Line>("pFillLines")(12, description, ref free), "pFillLines");
        Check(Function<OneUint>("ReceiptEnd")(0), "ReceiptEnd");
        uint number = 0; Check(Function<RefUint>("ReceiptNumber")(ref number), "ReceiptNumber");
        return number.ToString(CultureInfo.InvariantCulture);
    });

    /// <summary>
    /// Cuts the string to limit characters, appends NUL and encodes it with the current code page.
    /// After ConnectAsync, an unrepresentable character throws EncoderFallbackException.
    /// </summary>
    private byte[] Text(string value, int limit) => _encoding.GetBytes(value[..Math.Min(value.Length, limit)] + '\0');
    /// <summary>
    /// Reads into a 4096-byte buffer. The text ends at the first NUL, or spans the whole buffer
    /// when there is none.
    /// </summary>
    private string ReadText(string name) { var buffer = new byte[4096]; Check(Function<Buffer>(name)(buffer), name); var end = Array.IndexOf<byte>(buffer, 0); return _encoding.GetString(buffer, 0, end < 0 ? buffer.Length : end).Trim(); }
    /// <summary>
    /// Logs every checked call. For a non-zero code, it looks up the printer's text through
    /// pErrMessage, whose own return code is not checked, and throws elzab_error.
    /// </summary>
    private void Check(uint code, string operation)
    {
        FiscalDiagnosticLog.Record("dll_call", FormattableString.Invariant($"{operation}; rc={code}"));
        if (code == 0) return;
        var buffer = new byte[4096];
        Function<ErrMessage>("pErrMessage")(code, buffer);
        var end = Array.IndexOf<byte>(buffer, 0);
        var text = _encoding.GetString(buffer, 0, end < 0 ? buffer.Length : end).Trim();
        throw new ApiException(422, "elzab_error", $"ELZAB, {operation}: {code} {text}");
    }
    /// <summary>
    /// Validates the document, the NIP, the line count and the payment type before any device call,
    /// so an unsupported sale fails without opening a receipt.
    /// </summary>
    async Task<string> IFiscalSaleDriver.PrintSaleAsync(DevicePreferenceValue settings, FiscalSale sale, string marker, Func<Task> reserve)
    {
        if (sale.Invoice) throw new ApiException(422, "source_fiscal_document", "Drukowanie faktury fiskalnej przez ELZAB wymaga oddzielnej obsługi modelu. Jeśli potrzebujesz paragonu, wybierz Paragon do faktury.");
        if (sale.Comment.Length > 0) throw new ApiException(422, "source_fiscal_document", "Drukowanie paragonu z komentarzem przez ELZAB jest niedostępne. Usuń komentarz fiskalny, aby wydrukować paragon.");
        // An empty tax number means no purchaser NIP. Otherwise the value must be exactly 10 ASCII
        // digits.
        if (sale.TaxNumber.Length > 0 && (sale.TaxNumber.Length != 10 || sale.TaxNumber.Any(ch => !char.IsAsciiDigit(ch)))) throw new ApiException(422, "source_fiscal_nip", "NIP na paragonie ELZAB musi mieć 10 cyfr.");
        if (sale.Lines.Count > 500 || sale.Lines.Count == 0) throw new ApiException(422, "source_fiscal_lines", "Paragon ELZAB musi mieć od 1 do 500 pozycji.");
        // An unknown payment type throws inside the switch, before the DLL is touched.
        var paymentName = sale.PaymentType switch
        {
            "cash" => "GOTÓWKA",
            "card" => "KARTA",
            "transfer" => "PRZELEW",
            "cheque" => "CZEK",
            "voucher" => sale.Payment.StartsWith("bon", StringComparison.OrdinalIgnoreCase) ? "BON" : "VOUCHER",
            "credit" => "KREDYT",
            "mobile" => sale.Payment.Equals("BLIK", StringComparison.OrdinalIgnoreCase) ? "BLIK" : "PŁATNOŚĆ MOBILNA",
            _ => throw new ApiException(422, "source_fiscal_payment", "Wybierz obsługiwaną formę płatności dla ELZAB.")
        };
        // The total is converted to hundredths up front; for example, 12.34 becomes 1234. A zero
        // or negative total throws here.
        var total = SaleAmount(sale.Total);
        // Binds pReadClock, and pReceiptPurchaserNIP when a NIP is used, before connecting, so a
        // DLL lacking them fails before the sale starts.
        await Task.Run(() =>
        {
            if (_library == nint.Zero) Load();
            Function<Buffer>("pReadClock");
            if (sale.TaxNumber.Length > 0) Function<PurchaserNip>("pReceiptPurchaserNIP");
        });
        // Provides the _vat and _encoding values that PrepareLine and SaleText depend on.
        await ConnectAsync(settings);
        return await Task.Run(async () =>
        {
            RequireReadyForSale();
            // Every line is validated and encoded before reserve is called and before
            // ReceiptBegin, so one bad line stops the sale with nothing printed.
            var lines = sale.Lines.Select(line => PrepareLine(settings, line)).ToArray();
            var paymentText = SaleText(paymentName, 22); var markerText = SaleText(marker, 32); var nip = sale.TaxNumber.Length == 0 ? null : SaleText(sale.TaxNumber, 10);
            // The counter and printer date read here are the baseline for confirming the new
            // receipt.
            var before = SaleCounter(); var beforeDate = SaleDate();
            // The caller's callback runs after every check and before the first printing command.
            // If it throws, no receipt is begun.
            await reserve();
            Check(Function<NoArgs>("ErasePayments")(), "ErasePayments"); Check(Function<NoArgs>("EraseLines")(), "EraseLines"); Check(Function<NoArgs>("ReceiptBegin")(), "ReceiptBegin");
            foreach (var line in lines)
            {
                // Passes in the expected line total. The DLL writes back its own value, and any
                // mismatch aborts with fiscal_total.
                var itemTotal = line.Total;
                Check(Function<Item>("pReceiptItem")(1, line.Name, line.Vat, 0, line.Quantity, (uint)settings.QuantityDecimals, line.Unit, line.Price, ref itemTotal), "pReceiptItem");
                if (itemTotal != line.Total) throw new ApiException(409, "fiscal_total", "Drukarka ELZAB zwróciła inną wartość pozycji niż dokument.");
            }
            Check(Function<Payment>("pFillPayment")(1, paymentText, total, 0), "pFillPayment");
            uint rowFree = 0; Check(Function<Line>("pFillLines")(12, markerText, ref rowFree), "pFillLines");
            if (nip is not null) Check(Function<PurchaserNip>("pReceiptPurchaserNIP")(nip), "pReceiptPurchaserNIP");
            Check(Function<OneUint>("ReceiptEnd")(0), "ReceiptEnd");
            // Confirmation needs the counter to rise by exactly one (for example, 41 before and 42
            // after), an unchanged printer date, bit 8 of a set, and the listed bits of b and c
            // clear.
            var number = SaleCounter(); var (a, b, c, _) = ReadStatus();
            if (number != before + 1UL || SaleDate() != beforeDate || (a & 8) == 0 || (b & (2 | 128)) != 0 || (c & (2 | 4 | 16 | 64 | 128)) != 0)
                throw new ApiException(422, "elzab_sale_confirmation", "Drukarka ELZAB nie potwierdziła numeru i dnia nowego paragonu.");
            // Combines the receipt number with the pre-sale printer date as number/day/month/year,
            // without zero padding.
            return FormattableString.Invariant($"{number}/{beforeDate.Day}/{beforeDate.Month}/{beforeDate.Year}");
        });
    }
    /// <summary>
    /// No earlier sale is looked up; callers always receive null.
    /// </summary>
    Task<string?> IFiscalSaleDriver.ReadSaleConfirmationAsync(DevicePreferenceValue settings, FiscalSale sale, string marker) => Task.FromResult<string?>(null);
    /// <summary>
    /// Reads four status words and logs them in hex. ConnectAsync calls this only for the read and
    /// the log entry.
    /// </summary>
    private (uint A, uint B, uint C, uint D) ReadStatus()
    {
        uint a = 0, b = 0, c = 0, d = 0;
        Check(Function<Status>("ReadStatus")(ref a, ref b, ref c, ref d), "ReadStatus");
        FiscalDiagnosticLog.Record("status", FormattableString.Invariant($"a=0x{a:X}; b=0x{b:X}; c=0x{c:X}; d=0x{d:X}"));
        return (a, b, c, d);
    }
    /// <summary>
    /// The order decides which reason is reported. Mode, a pending document and the daily report
    /// are tested before the general not-ready masks, and ReceiptConditions runs only after all of
    /// them pass.
    /// </summary>
    private void RequireReadyForSale()
    {
        var (a, b, c, d) = ReadStatus();
        if ((a & 8) == 0) throw new ApiException(409, "elzab_training_mode", "Drukarka ELZAB nie jest w trybie fiskalnym. Polecenie wydruku dokumentu nie zostało wysłane.");
        if ((b & 2) != 0) throw new ApiException(409, "elzab_busy", "Drukarka ELZAB ma dokument oczekujący na wydruk.");
        if ((b & 8) != 0) throw new ApiException(409, "elzab_daily_report", "Drukarka ELZAB wymaga raportu dobowego za poprzedni dzień sprzedaży.");
        if ((a & 4) != 0 || (b & 128) != 0 || (c & (1 | 2 | 4 | 8 | 64 | 128)) != 0 || (d & (64 | 128)) != 0) throw new ApiException(409, "elzab_not_ready", "Drukarka ELZAB jest niegotowa. Sprawdź mechanizm drukujący, papier i stan urządzenia.");
        Check(Function<NoArgs>("ReceiptConditions")(), "ReceiptConditions");
    }
    private uint SaleCounter() { uint value = 0; Check(Function<RefUint>("ReceiptNumber")(ref value), "ReceiptNumber"); return value; }
    /// <summary>
    /// Takes the text before the first ';' from pReadClock. It must be 8 characters in yy.MM.dd
    /// form, and is prefixed with 20 so it parses as yyyy.MM.dd.
    /// </summary>
    private DateOnly SaleDate()
    {
        var raw = ReadText("pReadClock").Split(';')[0];
        if (raw.Length != 8 || !DateOnly.TryParseExact("20" + raw, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new ApiException(422, "source_fiscal_date", "Drukarka ELZAB nie zwróciła prawidłowej daty.");
        return date;
    }
    /// <summary>
    /// A VAT letter maps A to slot 0, B to slot 1 and so on. Without a letter, the first slot whose
    /// rate equals line.Vat*100 is used. Either way, the chosen slot's rate must equal the line's
    /// rate.
    /// </summary>
    private (byte[] Name, byte[] Unit, uint Quantity, uint Vat, uint Price, uint Total) PrepareLine(DevicePreferenceValue settings, FiscalSaleLine line)
    {
        var vat = line.VatLetter is { } letter ? letter - 'A' : Array.FindIndex(_vat, rate => rate == line.Vat * 100);
        if (vat < 0 || vat >= _vat.Length || _vat[vat] != line.Vat * 100) throw new ApiException(422, "fiscal_vat", "Zaprogramowana stawka VAT ELZAB różni się od stawki pozycji dokumentu.");
        // Quantity must be positive, below 1000000, and have no more decimals than the configured
        // setting.
        if (line.Quantity <= 0 || line.Quantity >= 1000000 || decimal.Round(line.Quantity, settings.QuantityDecimals) != line.Quantity) throw new ApiException(422, "fiscal_quantity", "Ilość pozycji przekracza zakres lub dokładność ustawioną dla ELZAB.");
        if (string.IsNullOrWhiteSpace(line.Name)) throw new ApiException(422, "source_fiscal_lines", "Pozycja paragonu ELZAB wymaga nazwy.");
        // For example, 1.5 with 3 decimals gives 1500.
        var quantity = (uint)(line.Quantity * (decimal)Math.Pow(10, settings.QuantityDecimals));
        // The line total is price times quantity, rounded half away from zero to cents: 0.99 × 1.5
        // = 1.485, which becomes 1.49 and then 149. The name is capped at the smaller of the row
        // length and 40, and the unit at 4.
        return (SaleText(line.Name, Math.Min(settings.RowLength, 40)), SaleText(line.Unit, 4), quantity, (uint)(vat + 1), SaleAmount(line.Price), SaleAmount(decimal.Round(line.Price * line.Quantity, 2, MidpointRounding.AwayFromZero)));
    }
    /// <summary>
    /// The upper bound makes the value in hundredths at most 2147483647, which is int.MaxValue.
    /// Amounts with more than two decimals are rejected rather than rounded.
    /// </summary>
    private static uint SaleAmount(decimal amount)
    {
        if (amount <= 0 || amount > 21474836.47m || decimal.Round(amount, 2) != amount) throw new ApiException(422, "source_fiscal_amount", "Kwota dokumentu ELZAB przekracza zakres lub dokładność 1 grosza.");
        return (uint)(amount * 100);
    }
    private byte[] SaleText(string text, int limit)
    {
        // Trims the text, cuts it to the limit and trims again, so the cut cannot leave trailing
        // spaces in the printed text.
        text = text.Trim(); text = text[..Math.Min(text.Length, limit)].TrimEnd();
        if (text.Any(char.IsControl)) throw new ApiException(422, "source_fiscal_lines", "Tekst paragonu ELZAB zawiera niedozwolone znaki.");
        try { return Text(text, limit); }
        catch (EncoderFallbackException) { throw new ApiException(422, "source_fiscal_lines", "Tekst paragonu zawiera znaki niedostępne w stronie kodowej drukarki ELZAB."); }
    }
    /// <summary>
    /// The finally block resets the state and frees the library even when disconnecting fails, so
    /// the same instance can later load and connect again.
    /// </summary>
    public ValueTask DisposeAsync() => new(Task.Run(() =>
    {
        try
        {
            if (_communication)
            {
            // Both calls run before either result is checked, so ClosePort is attempted even when
            // CommunicationEnd reports an error.
            var comment = Function<NoArgs>("CommunicationEnd")();
            var port = Function<NoArgs>("ClosePort")();
                FiscalDiagnosticLog.Record("dll_close", FormattableString.Invariant($"CommunicationEnd={comment}; ClosePort={port}"));
                if (comment != 0 || port != 0) throw new ApiException(422, "elzab_disconnect", $"ELZAB: błąd rozłączenia ({comment}/{port}).");
            }
        }
        finally
        {
            _communication = false;
            _info = null;
            if (_library != nint.Zero) { NativeLibrary.Free(_library); _library = nint.Zero; }
            _delegates.Clear();
        }
    }));
}
