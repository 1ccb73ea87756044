using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Tests.Runtime;

// A fiscal receipt goes through FiscalService to the Thermal driver: ESC P frames with an XOR
// checksum, DLE/ENQ status bytes, VAT letters from the printer's registers. A loopback printer
// started here answers as a Thermal device does.
public sealed class ThermalFiscalSaleTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"fiscal-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private FiscalService Service()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FiscalJobsPath"] = Path.Combine(_root, "jobs"),
            ["ErrorDirectory"] = Path.Combine(_root, "errors"),
        }).Build();
        return new FiscalService(new FiscalDriverFactory(), configuration, new ErrorJournal(configuration));
    }

    private static DevicePreferenceValue Settings(LoopbackPrinter printer) =>
        new() { Protocol = "thermal", Endpoint = $"127.0.0.1:{printer.Port}" };

    private static FiscalSale Sale(params FiscalSaleLine[] lines) =>
        new(false, "PA 1/2026", "", "", "", "gotówka", "cash", "2026-03-05", "2026-03-05", "",
            lines.Sum(line => line.Price * line.Quantity), lines);

    /// <summary>
    /// The checksum XORs the ASCII bytes of the frame, starting from 0xFF, and appends two
    /// uppercase hex digits.
    /// </summary>
    private static string Checksummed(string text) =>
        text + Encoding.ASCII.GetBytes(text).Aggregate((byte)0xFF, (sum, value) => (byte)(sum ^ value)).ToString("X2");

    [Fact]
    public async Task PrintsAReceiptWithPrinterVatLettersAndReturnsTheNewNumberAndDate()
    {
        // The rates answer the register query. 23 and 8 sit first and second, and the sale lines
        // get letters A and B from those slots.
        using var printer = new LoopbackPrinter("23/8/5/0/101/101/101");
        // Stays -1 unless the reserve callback runs.
        var commandsAtReserve = -1;

        var number = await Service().TransmitSaleAsync(Settings(printer),
            Sale(new FiscalSaleLine("Żółty ser", "kg", 0.5m, 30m, 23m, null), new FiscalSaleLine("Chleb", "szt", 2m, 4.5m, 8m, null)),
            "M-7", false, () => { commandsAtReserve = printer.Commands.Count; return Task.CompletedTask; }, default);

        // Receipt 42 comes from the counter of 41 bumped at close. The date comes from the printer
        // clock reply 25;3;5.
        Assert.Equal("42/5/3/2025", number);
        var sent = printer.Commands.Where(command => command.Contains('$')).ToArray();
        // Diacritics are dropped from names. Quantities use two decimals. Line totals are 0.5 × 30
        // = 15.00 and 2 × 4.5 = 9.00, and the close sends the 24.00 sum with the "#M-7" mark.
        Assert.Equal(new[]
        {
            Checksummed("$D"),
            Checksummed("0$h"),
            Checksummed("1$lZolty ser\r0.50 kg\rA/30.00/15.00/"),
            Checksummed("2$lChleb\r2.00 szt\rB/4.50/9.00/"),
            Checksummed("1;0;1;0$e101\r#M-7\r24.00/24.00/"),
        }, sent);
        // The sale is reserved once every line is in and before the closing command.
        Assert.Equal(printer.Commands.IndexOf(sent[^1]), commandsAtReserve);
    }

    [Fact]
    public async Task ARateThePrinterDoesNotHoldIsRefusedBeforeAReceiptOpens()
    {
        using var printer = new LoopbackPrinter("23/8/101/0/101/101/101");

        var error = await Assert.ThrowsAsync<ApiException>(() => Service().TransmitSaleAsync(Settings(printer),
            Sale(new FiscalSaleLine("Książka", "szt", 1m, 40m, 5m, null)), "M-8", false, () => Task.CompletedTask, default));

        Assert.Equal("fiscal_vat", error.Code);
        // No "0$h" means the VAT check failed before any receipt was opened on the printer.
        Assert.DoesNotContain(printer.Commands, command => command.StartsWith("0$h"));
    }

    [Fact]
    public async Task AConnectionTestRefusesARegisterReplyWithABrokenChecksum()
    {
        using var printer = new LoopbackPrinter("23/8/5/0/101/101/101", breakChecksum: true);

        var error = await Assert.ThrowsAsync<ApiException>(() =>
            Service().TestConnectionAsync(new FiscalConnectionRequest(Settings(printer)), default));

        Assert.Equal("thermal_checksum", error.Code);
    }

    [Fact]
    public async Task ATestReceiptWithWholeQuantitiesSendsTheQuantityWithATrailingDot()
    {
        using var printer = new LoopbackPrinter("23/8/5/0/101/101/101");

        var job = await Service().PrintTestAsync(new FiscalTestRequest(Guid.NewGuid(),
            new DevicePreferenceValue { Protocol = "thermal", Endpoint = $"127.0.0.1:{printer.Port}", QuantityDecimals = 0 }), default);

        Assert.Equal(("completed", "42"), (job.State, job.ReceiptNumber));
        // With QuantityDecimals 0, the whole quantity 1 is sent as "1." rather than "1".
        Assert.Contains(Checksummed("1$lTestowy produkt\r1.\rA/0.01/0.01/"), printer.Commands);
    }

    // Answers the commands of a receipt: identity, registers, currency, date; tracks the open
    // receipt and the receipt counter for the ENQ status byte.
    private sealed class LoopbackPrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, read back through Port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly string _rates;
        private readonly bool _breakChecksum;
        private bool _open, _committed;
        /// <summary>
        /// Starts at 41 so the first closed receipt is numbered 42.
        /// </summary>
        private int _number = 41;

        public List<string> Commands { get; } = [];
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public LoopbackPrinter(string rates, bool breakChecksum = false)
        {
            _rates = rates;
            _breakChecksum = breakChecksum;
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            // Serves a single connection; each test uses a fresh printer.
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[1];
            var frame = new List<byte>();
            bool inFrame = false, escaped = false;
            while (await stream.ReadAsync(buffer) > 0)
            {
                var value = buffer[0];
                if (!inFrame)
                {
                    // ESC followed by P opens a frame. DLE is answered with a fixed byte. ENQ
                    // returns a status byte with bit 2 set while a receipt is open and bit 1 after
                    // a close.
                    if (escaped && value == 'P') { inFrame = true; frame.Clear(); }
                    else if (value == 16) await stream.WriteAsync(new byte[] { 0x74 });
                    else if (value == 5) await stream.WriteAsync(new[] { (byte)(0x6C | (_open ? 2 : 0) | (_committed ? 1 : 0)) });
                    // Remembers whether the previous byte was ESC, the first half of both frame
                    // markers.
                    escaped = value == 27;
                    continue;
                }
                if (escaped && value == '\\')
                {
                    inFrame = escaped = false;
                    // The ESC before the closing backslash was already added to the frame and is
                    // not part of the command.
                    frame.RemoveAt(frame.Count - 1);
                    var command = Encoding.ASCII.GetString(frame.ToArray());
                    // Commands is filled on the server task while the test thread reads it.
                    lock (Commands) Commands.Add(command);
                    if (Reply(command) is { } reply) await stream.WriteAsync(Encoding.ASCII.GetBytes("\u001BP" + reply + "\u001B\\"));
                    continue;
                }
                escaped = value == 27;
                frame.Add(value);
            }
        }

        private string? Reply(string command)
        {
            if (command == "#v") return "1#RPOS/1.08";
            if (command == "23#s")
            {
                var registers = Checksummed($"2#X/{_rates}/{_number}/0");
                // Replacing the two checksum digits with "00" makes the register reply fail
                // verification.
                return _breakChecksum ? registers[..^2] + "00" : registers;
            }
            if (command.StartsWith("$D")) return Checksummed("$DPLN");
            if (command == "0#c") return "1#C25;3;5;12;0;0";
            if (command.StartsWith("0$h")) (_open, _committed) = (true, false);
            // Both closing forms end the receipt, mark it committed and advance the counter.
            if (command.StartsWith("1;0;1;0$e") || command.StartsWith("1;0$e")) (_open, _committed, _number) = (false, true, _number + 1);
            return null;
        }

        public void Dispose() => _listener.Stop();
    }
}
