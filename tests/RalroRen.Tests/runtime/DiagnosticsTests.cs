using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Runtime;

// Diagnostics: the error journal keeps one incident file a failure, with a script's line and no
// foreign exception text; the daily exception log copies every thrown exception with its
// operation; operation timings count each request and log the slow ones to a day file.
public sealed class DiagnosticsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"diagnostics-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// Every configuration sends ErrorDirectory under the test root, so journal files never land
    /// outside it.
    /// </summary>
    private IConfiguration Configuration(params (string Key, string Value)[] values) => new ConfigurationBuilder()
        .AddInMemoryCollection(values.Select(value => KeyValuePair.Create(value.Key, (string?)value.Value))
            .Append(KeyValuePair.Create("ErrorDirectory", (string?)Path.Combine(_root, "errors")))).Build();

    [Fact]
    public void AFailedScriptIsJournalledOnceWithItsLine()
    {
        var unit = Path.Combine(_root, "failing.pas");
        Directory.CreateDirectory(_root);
        File.WriteAllText(unit, "unit failing;\ninterface\nimplementation\nfunction OnSave: string;\nbegin\n  raise Exception.Create('Brak numeru');\nend;\nend.\n");
        var error = Assert.Throws<PascalRuntimeException>(() =>
            new PascalRuntime(new PascalRuntimeOptions { ModuleRoots = [_root], HostCapabilities = new PascalHostCapabilities() })
                .Execute(unit, "OnSave", new PascalExecutionContext(new Dictionary<string, string>(), null, "", "test")));
        var journal = new ErrorJournal(Configuration());

        var receipt = journal.RecordException(error, "forms", "POST /api/forms/save");
        // Recording the same exception a second time returns the first receipt and files no second
        // incident.
        var again = journal.RecordException(error, "forms", "POST /api/forms/save");

        Assert.True(receipt.Persisted);
        Assert.Equal(receipt, again);
        var incident = Assert.Single(journal.List(10));
        Assert.Equal(receipt.Id, incident.Id);
        // Incidents raised by the Pascal runtime get a "pascal_" prefix on their file name.
        Assert.StartsWith("pascal_", Path.GetFileName(incident.FilePath));
        var diagnostic = Assert.Single(journal.Get(receipt.Id).Exceptions[0].Diagnostics!);
        // The raise is on the sixth line of the written unit, because the three header lines
        // count.
        Assert.Equal(("source_raise", 6), (diagnostic.Code, diagnostic.Line));
    }

    [Fact]
    public void TheTextOfAForeignExceptionStaysOutOfTheJournal()
    {
        var journal = new ErrorJournal(Configuration());

        // Only the exception's type is journalled. The number in its message must not reach the
        // incident file.
        var receipt = journal.RecordException(new InvalidOperationException("PESEL 85010112345"), "web", "GET /api/forms/osoba");

        var incident = journal.Get(receipt.Id);
        Assert.Equal(("exception", "System.InvalidOperationException"), (incident.Code, incident.Exceptions[0].Type));
        Assert.DoesNotContain("85010112345", File.ReadAllText(incident.FilePath));
    }

    [Fact]
    public void AFailedModuleXmlReadIsFiledAsAnXmlIncident()
    {
        // The file does not exist. Whatever the module XML read throws is filed with the "XML_"
        // prefix.
        var error = Assert.ThrowsAny<Exception>(() => ModuleXmlIncludes.Read(Path.Combine(_root, "brak", "faktury.xml")));
        var journal = new ErrorJournal(Configuration());

        var receipt = journal.RecordException(error, "forms", "GET /api/forms/open");

        Assert.StartsWith("XML_", Path.GetFileName(journal.Get(receipt.Id).FilePath));
    }

    [Fact]
    public async Task TheDailyLogCopiesAThrownErrorWithItsBoundOperation()
    {
        using var log = DailyExceptionLog.Start(Path.Combine(_root, "daily"));
        using (log.Bind("GET /api/forms/faktura"))
        {
            // The exception is caught at once, yet the log still copies it. The log records thrown
            // exceptions, not only unhandled ones, together with the operation bound around them.
            try { throw new ApiException(409, "record_changed", "Rekord zmienił się."); }
            catch (ApiException) { }
        }

        // Flush before reading, so the entry is in the file when it is checked.
        await log.FlushAsync();

        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_root, "daily"), "log-*.txt")));
        Assert.Contains("Kod: record_changed HTTP=409", text);
        // Line endings are normalised, so the check holds for both CRLF and LF output.
        Assert.Contains("Komunikat: Rekord zmienił się.\n", text.ReplaceLineEndings("\n"));
        Assert.Contains("Operacja: GET /api/forms/faktura", text);
    }

    [Fact]
    public async Task TimingsCountEveryRequestAndWriteOnlyTheSlowOnesToTheDayFile()
    {
        var directory = Path.Combine(_root, "slow");
        using var timings = new OperationTimings(Configuration(("SlowLogDirectory", directory)), new LegacyRuntimeMode(Configuration()));

        // The 20 ms request is counted but not written to the day file. The 350 ms request is slow
        // and gets a line.
        timings.Record(new TimingEntry(DateTimeOffset.UtcNow, "GET /api/forms/open", 200, 20, []));
        timings.Record(new TimingEntry(DateTimeOffset.UtcNow, "GET /api/forms/open", 200, 350, []) { Module = "faktury" });
        await timings.StopAsync(default);

        // The first line is the file's "operations" header and the second is the slow request, so
        // two lines in all.
        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(directory, "operations-*.jsonl")));
        Assert.Equal(2, lines.Length);
        Assert.Contains("\"kind\":\"operations\"", lines[0]);
        Assert.Contains("\"totalMs\":350", lines[1]);
        var server = JsonSerializer.SerializeToElement(timings.Status()).GetProperty("Latencies").GetProperty("forms").GetProperty("Server");
        // Both requests fall under "forms". The 20 ms one lands in the first latency slot and the
        // 350 ms one in the fifth.
        Assert.Equal(new long[] { 1, 0, 0, 0, 1 }, server.EnumerateArray().Take(5).Select(slot => slot.GetInt64()));
    }
}
