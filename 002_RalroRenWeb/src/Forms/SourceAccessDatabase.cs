/*
 * Exposes a local Access MDB file to Pascal scripts as a read-only TDatabase object whose GetTable
 * calls accept only "show tables" or one narrow SELECT shape. Each read validates the file, starts
 * a fresh 32-bit PowerShell process running an embedded DAO script, sends it a one-line JSON
 * request on standard input and deserializes a one-line JSON snapshot from standard output. Exit
 * codes 10 to 12 from the script become specific ApiExceptions, while other failures become a
 * generic read error, and a watchdog kills the process on timeout. No connection is held between
 * reads, so closing only sets a flag that later calls check.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed partial class SourceAccessDatabase(
    string file,
    IReadOnlySet<string> tables,
    CancellationToken ct,
    bool pressImport,
    Action<string> imported) : IPascalHostObject, IPascalAsyncHostObject, IPascalRunResource
{
    /// <summary>
    /// Set by DisposeAsync, which the script's Free call also reaches; once true, every member
    /// except Connected throws.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Filled once by OpenAsync from the helper's catalog read and returned unchanged as
    /// ServerVersion.
    /// </summary>
    private string _version = "";

    public string PascalType => "TDatabase";

    internal static string RequestPath(IReadOnlyList<object?> args)
    {
        // Expects exactly six arguments, with positions 1, 2, 4 and 5 empty text; the Where index
        // counts within the skipped sequence, so i == 2 is args[3], the file path, which is
        // exempt. args[0] is not checked here.
        if (args.Count != 6 ||
            args.Skip(1)
                .Where((_, i) => i != 2)
                .Any(arg => PascalDatabaseHost.Text(arg).Length != 0))
            throw new ApiException(422, "source_access_arguments",
                "ExtDB dla Access wymaga ścieżki pliku MDB w czwartym argumencie.");
        return ValidatePath(PascalDatabaseHost.Text(args[3]));
    }

    internal static string ValidatePath(string path)
    {
        // Rejects non-Windows hosts, relative paths, paths starting with two backslashes, paths
        // over 240 characters, control characters, and any extension other than .mdb in any letter
        // case.
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal) || path.Length > 240 ||
            path.Any(char.IsControl) || !Path.GetExtension(path).Equals(".mdb", StringComparison.OrdinalIgnoreCase))
            throw InvalidFile();
        // Normalizes path segments, so C:\data\..\plant.mdb becomes C:\plant.mdb; a malformed path
        // that throws ArgumentException is reported as an invalid file.
        try { return Path.GetFullPath(path); }
        catch (ArgumentException) { throw InvalidFile(); }
    }

    internal static async Task<SourceAccessDatabase> OpenAsync(
        string file,
        IReadOnlySet<string> tables,
        CancellationToken ct,
        bool pressImport,
        Action<string> imported)
    {
        var database = new SourceAccessDatabase(file, tables, ct, pressImport, imported);
        // The catalog read, with no table and no query, proves that the file and driver work
        // before the object is handed out, and captures the database version; any failure means no
        // object is returned.
        database._version = (await database.ReadAsync(null, null, 0, 0)).Version;
        return database;
    }

    public object? GetMember(string name)
    {
        // Connected is answered before RequireOpen, so scripts can test a freed object without an
        // exception.
        if (name.Equals("Connected", StringComparison.OrdinalIgnoreCase))
            return !_closed;
        RequireOpen();
        return name.ToLowerInvariant() switch
        {
            "protocol" => "access",
            "database" => file,
            "serverversion" => _version,
            _ => throw Unsupported()
        };
    }

    public bool TryInvokeMemberAsync(string name, IReadOnlyList<object?> args,
        out ValueTask<object?> result)
    {
        // Always claims the call. Because InvokeAsync is async, an unknown name or a closed object
        // surfaces as a faulted ValueTask rather than as a false return.
        result = InvokeAsync(name, args);
        return true;
    }

    private async ValueTask<object?> InvokeAsync(string name, IReadOnlyList<object?> args)
    {
        // Free is accepted even when the object is already closed, and it returns empty text as
        // its result.
        if (name.Equals("Free", StringComparison.OrdinalIgnoreCase))
        {
            await DisposeAsync();
            return "";
        }
        RequireOpen();
        if (!name.Equals("GetTable", StringComparison.OrdinalIgnoreCase))
            throw Unsupported();

        var query = PascalDatabaseHost.Text(args[0]).Trim();
        var offset = args.Count > 1 ? PascalDatabaseHost.Integer(args[1], -1) : 0;
        var limit = args.Count > 2 ? PascalDatabaseHost.Integer(args[2], -1) : 0;
        // With two arguments the single number is a row limit, so GetTable(q, 5) ends with offset
        // 0 and limit 5. With three, GetTable(q, 20, 10) skips 20 rows and returns 10.
        if (args.Count == 2)
        {
            limit = offset;
            offset = 0;
        }
        // Both values must lie in 0..10000, so a value of -1 is rejected; a limit of 0 means no
        // row cap.
        if (offset is < 0 or > 10000 || limit is < 0 or > 10000)
            throw new ApiException(422, "source_access_limit", "Niepoprawny zakres odczytu pliku Access MDB.");

        if (query.Equals("show tables", StringComparison.OrdinalIgnoreCase))
        {
            var catalog = await ReadAsync();
            // For a catalog read the helper returns table names in Columns. Only names in the
            // approved set, matched with that set's own comparer, are listed; they are sorted
            // case-insensitively, then paged by offset and, when positive, by limit.
            var page = catalog.Columns.Where(tables.Contains).Order(StringComparer.OrdinalIgnoreCase)
                .Skip(offset).ToList();
            if (limit > 0)
                page = page.Take(limit).ToList();
            return new PascalTableObject(
                ["table_name"],
                page.Select(table => new[] { table }).ToArray(),
                query, null, true, null, null);
        }

        // Queries over 300 characters are refused without running the regex.
        var match = query.Length <= 300 ? AccessSelect().Match(query) : Match.Empty;
        if (!match.Success)
            throw new ApiException(422, "source_access_query",
                "Access MDB obsługuje SELECT * z zatwierdzonej tabeli, opcjonalnie z zakresem identyfikatora i sortowaniem.");
        var table = match.Groups["table"].Value;
        var qualifier = match.Groups["qualifier"].Value;
        // A qualifier in the WHERE filter must name the queried table itself. The single
        // exception, allowed only during a press import, is table oee_stan_prasy filtered as
        // fr_oee_stan_prasy.id_stanu.
        if (qualifier.Length != 0 && !qualifier.Equals(table, StringComparison.OrdinalIgnoreCase) &&
            (!pressImport || !table.Equals("oee_stan_prasy", StringComparison.OrdinalIgnoreCase) ||
             !qualifier.Equals("fr_oee_stan_prasy", StringComparison.OrdinalIgnoreCase) ||
             !match.Groups["filter"].Value.Equals("id_stanu", StringComparison.OrdinalIgnoreCase)))
            throw new ApiException(422, "source_access_query",
                $"Filtr MDB odwołuje się do „{qualifier}” poza odczytywaną tabelą „{table}”.");
        // Checked only after parsing, because the table name comes from the regex; the helper
        // separately refuses linked tables and tables named MSys*.
        if (!tables.Contains(table))
            throw new ApiException(403, "source_access_table",
                "Tabela Access MDB nie jest zatwierdzona do odczytu.");
        // TOP covers offset + limit rows because the helper skips the first offset rows itself.
        // Offset 20 and limit 10 give TOP 30 and return rows 21 to 30; without a limit no TOP is
        // added.
        var top = limit > 0 ? $"TOP {offset + limit} " : "";
        var pressTableQuery = $"SELECT {top}* FROM [{table}]";
        // Identifiers come only from regex groups limited to letters, digits and underscores, and
        // they are bracketed. minimum is 1 to 18 digits, so it is spliced in as a bare number; the
        // qualifier is dropped from the rebuilt SQL.
        if (match.Groups["filter"].Success)
            pressTableQuery += $" WHERE [{match.Groups["filter"].Value}] >= {match.Groups["minimum"].Value}";
        if (match.Groups["order"].Success)
            pressTableQuery += $" ORDER BY [{match.Groups["order"].Value}] ASC";
        var snapshot = await ReadAsync(table, pressTableQuery, offset, limit);
        // The press-import row check runs before the callback, so a rejected snapshot never
        // reports its table as imported.
        if (pressImport)
            NavigationPressImport.ValidateSourceRows(table, snapshot.Columns, snapshot.Rows);
        imported?.Invoke(table);
        // Per-column marker: "0" for numeric columns, matching the helper's substitution of '0'
        // for numeric nulls, and empty text for all others.
        return new PascalTableObject(snapshot.Columns, snapshot.Rows, query, null, true,
            snapshot.Numeric.Select(numeric => numeric ? "0" : "").ToArray(), snapshot.Integers);
    }

    /// <summary>
    /// Accepts SELECT * FROM table, an optional WHERE 1=1 optionally followed by AND
    /// qualifier.column &gt;= digits, and an optional ORDER BY column ASC, anchored at both ends
    /// and case-insensitive. For example: SELECT * FROM orders WHERE 1=1 AND orders.id &gt;= 500
    /// ORDER BY id ASC.
    /// </summary>
    [GeneratedRegex(@"\ASELECT\s+\*\s+FROM\s+(?<table>[a-z_][a-z_0-9]{0,63})" +
        @"(?:\s+WHERE\s+1\s*=\s*1(?:\s+AND\s+(?<qualifier>[a-z_][a-z_0-9]{0,63})\." +
        @"(?<filter>[a-z_][a-z_0-9]{0,63})\s*>=\s*(?<minimum>[0-9]{1,18}))?)?" +
        @"(?:\s+ORDER\s+BY\s+(?<order>[a-z_][a-z_0-9]{0,63})\s+ASC)?\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AccessSelect();

    /// <summary>
    /// PowerShell script passed through -EncodedCommand, which takes Base64 of UTF-16LE text, hence
    /// Encoding.Unicode. It opens the file with DAO read-only, then either lists local non-system
    /// tables or runs the query and turns each value into invariant-culture text. Exit 10 means the
    /// DAO engine is missing; 11 means the table is absent, linked, named MSys* or has the excluded
    /// attribute bit; 12 means over 10000 rows or 4,000,000 characters; 13 means any other error.
    /// </summary>
    private static readonly string HelperCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes("""
        $ErrorActionPreference = 'Stop'
        $ProgressPreference = 'SilentlyContinue'
        [Console]::InputEncoding = [Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)
        try { $engine = New-Object -ComObject DAO.DBEngine.36 } catch { exit 10 }
        $request = [Console]::ReadLine() | ConvertFrom-Json
        $db = $null; $record = $null
        try {
            $db = $engine.OpenDatabase($request.file, $false, $true)
            $names = [Collections.Generic.List[string]]::new()
            $rows = [Collections.Generic.List[string[]]]::new()
            $numeric = [Collections.Generic.List[bool]]::new()
            $integers = [Collections.Generic.List[bool]]::new()
            if ($null -eq $request.table) {
                foreach ($definition in $db.TableDefs) {
                    if (!$definition.Connect -and $definition.Name -notlike 'MSys*' -and -not ($definition.Attributes -band -2147483648)) {
                        $names.Add($definition.Name)
                    }
                }
            } else {
                try { $definition = $db.TableDefs.Item($request.table) } catch { exit 11 }
                if ($definition.Connect -or $definition.Name -like 'MSys*' -or ($definition.Attributes -band -2147483648)) { exit 11 }
                $record = $db.OpenRecordset($request.query, 4)
                foreach ($field in $record.Fields) {
                    $names.Add($field.Name)
                    $numeric.Add(($field.Type -in 1,2,3,4,5,6,7,16,19,20,21))
                    $integers.Add(($field.Type -in 2,3,4,16))
                }
                $skipped = 0; $characters = 0L
                $culture = [Globalization.CultureInfo]::InvariantCulture
                while (!$record.EOF) {
                    if ($skipped -lt $request.offset) { $skipped++; $record.MoveNext(); continue }
                    if ($request.limit -gt 0 -and $rows.Count -eq $request.limit) { break }
                    if ($rows.Count -ge 10000) { exit 12 }
                    $row = [string[]]::new($names.Count)
                    for ($i=0; $i -lt $names.Count; $i++) {
                        $value = $record.Fields.Item($i).Value
                        $row[$i] = if ($null -eq $value -or [Convert]::IsDBNull($value)) {
                            if ($numeric[$i]) { '0' } else { '' }
                        } elseif ($value -is [datetime]) { $value.ToString('yyyy-MM-dd HH:mm:ss', $culture) }
                        elseif ($value -is [bool]) { if ($value) { '1' } else { '0' } }
                        elseif ($value -is [byte[]]) { [Text.Encoding]::UTF8.GetString($value) }
                        else { [Convert]::ToString($value, $culture) }
                        $characters += $row[$i].Length
                        if ($characters -gt 4000000) { exit 12 }
                    }
                    $rows.Add($row); $record.MoveNext()
                }
            }
            $json = @{ Version = [string]$db.Version; Columns = $names.ToArray(); Rows = $rows.ToArray(); Numeric = $numeric.ToArray(); Integers = $integers.ToArray() } |
                ConvertTo-Json -Compress -Depth 5
            [Console]::WriteLine($json)
        } catch { exit 13 }
        finally {
            if ($null -ne $record) { $record.Close() }
            if ($null -ne $db) { $db.Close() }
        }
        """));

    private async Task<Snapshot> ReadAsync(string? table = null, string? query = null,
        int offset = 0, int limit = 0)
    {
        // Checks the caller's token before any file check or process start.
        ct.ThrowIfCancellationRequested();
        try
        {
            // The path is rechecked on every read because the file can change between calls. Only
            // fixed drives pass, and I/O or access errors during the check are reported as an
            // invalid file.
            var drive = new DriveInfo(Path.GetPathRoot(file)!);
            if (drive.DriveType != DriveType.Fixed)
                throw InvalidFile();
            RelationalReadSource.ValidateLocalDatabasePath(file, "Access MDB", "source_access_file");
            if (!File.Exists(file))
                throw InvalidFile();
        }
        catch (IOException) { throw InvalidFile(); }
        catch (UnauthorizedAccessException) { throw InvalidFile(); }

        var windows = Path.GetDirectoryName(Environment.SystemDirectory)!;
        // Environment.SystemDirectory is, for example, C:\Windows\System32, so its parent is the
        // Windows folder. On a 64-bit OS, SysWOW64 holds the 32-bit PowerShell that the 32-bit DAO
        // driver needs.
        Span<string> shellPath = [windows,
            Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32", "WindowsPowerShell", "v1.0", "powershell.exe"];
        var shell = Path.Combine(shellPath);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(shell)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(shell)!
            }
        };
        // ArgumentList quotes each argument separately, so the Base64 script travels as one token.
        foreach (var argument in new[]
        {
            "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", HelperCommand
        }) process.StartInfo.ArgumentList.Add(argument);
        try { process.Start(); }
        catch (Win32Exception) { throw DriverUnavailable(); }

        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Press imports get 30 seconds and other reads 15; the linked source also fires when the
        // caller cancels.
        var seconds = pressImport ? 30 : 15;
        watchdog.CancelAfter(TimeSpan.FromSeconds(seconds));
        string? output = null;
        try
        {
            // Both pipes start draining before the request is written, so the child cannot stall
            // on a full output buffer. Standard error is read only to keep that pipe empty.
            var stdout = process.StandardOutput.ReadToEndAsync(watchdog.Token);
            var stderr = process.StandardError.ReadToEndAsync(watchdog.Token);
            // The helper reads exactly one line and converts it from JSON, so the request must
            // stay single-line, which JsonSerializer's default output is.
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { file, table, query, offset, limit })
                .AsMemory(), watchdog.Token);
            // Closing standard input signals that no more input follows the request line.
            process.StandardInput.Close();
            await process.WaitForExitAsync(watchdog.Token);
            await stderr;
            output = await stdout;
            if (process.ExitCode == 10)
                throw DriverUnavailable();
            if (process.ExitCode == 11)
                throw new ApiException(422, "source_access_local_table",
                    "Access MDB wymaga fizycznej tabeli z tego pliku. Sprawdź nazwę oraz czy tabela nie jest dowiązana.");
            if (process.ExitCode == 12)
                throw new ApiException(422, "source_access_size",
                    "Wynik odczytu Access MDB przekracza limit. Zmniejsz zakres importu.");
            if (process.ExitCode != 0)
                throw ReadFailed();
            return JsonSerializer.Deserialize<Snapshot>(output) ?? throw ReadFailed();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the watchdog firing reaches here; when the caller's token is cancelled, the
            // OperationCanceledException propagates unchanged.
            throw new ApiException(422, "source_access_timeout",
                $"Przekroczono {seconds} sekund oczekiwania na odczyt pliku Access MDB.");
        }
        catch (IOException) { throw ReadFailed(); }
        catch (JsonException) { throw ReadFailed(); }
        finally
        {
            // After a timeout, a cancellation or any thrown error, the process may still be
            // running. Killing the whole tree and waiting releases it, and an
            // InvalidOperationException from a process that exited in between is ignored.
            if (!process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); await process.WaitForExitAsync(CancellationToken.None); }
                catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>
    /// Synchronous entry point that blocks on the same async path, including the helper process
    /// that GetTable starts.
    /// </summary>
    public object? InvokeMember(string name, IReadOnlyList<object?> args) =>
        InvokeAsync(name, args).GetAwaiter().GetResult();
    public void SetMember(string name, object? value) => throw Unsupported();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw Unsupported();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Unsupported();

    private void RequireOpen()
    {
        if (_closed) throw new ApiException(422, "source_extdb_closed", "Połączenie ExtDB zostało zamknięte.");
    }

    /// <summary>
    /// No resource is held between reads, so disposal only marks the object closed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _closed = true;
        return ValueTask.CompletedTask;
    }

    private static ApiException InvalidFile() =>
        new(422, "source_access_file", "Wskaż zatwierdzony plik Access MDB na lokalnym dysku, bez dowiązań.");

    private static ApiException DriverUnavailable() =>
        new(422, "source_access_driver",
            "Odczyt Access MDB wymaga 32-bitowego sterownika Microsoft Jet DAO w systemie Windows.");

    private static ApiException ReadFailed() =>
        new(422, "source_access_read", "Nie udało się odczytać zatwierdzonego pliku Access MDB. Sprawdź format pliku i uprawnienia do odczytu.");

    private static ApiException Unsupported() =>
        new(422, "source_extdb_read_only", "Połączenie Access MDB dopuszcza wyłącznie obsługiwane operacje odczytu.");

    /// <summary>
    /// Bound from the helper's JSON, whose property names must match these parameters. Numeric and
    /// Integers run parallel to Columns, and Version is read only from the catalog snapshot.
    /// </summary>
    private sealed record Snapshot(string Version, string[] Columns, string[][] Rows, bool[] Numeric, bool[] Integers);
}
