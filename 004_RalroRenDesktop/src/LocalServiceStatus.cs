/*
 * Reports which local SQL database processes are running and which TCP ports they listen on, and
 * serves this as JSON from a GET endpoint. Capture finds processes by executable name and reads
 * the Windows IPv4 and IPv6 listener tables, turning non-fatal failures into warnings.
 * CreateSnapshot then joins both sets by process id into service instances. A supplied private
 * database claims its own process so it is not listed twice, and an FTP instance is appended
 * unchanged.
 */
using System.Runtime.InteropServices;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Desktop;

public static class LocalServiceStatus
{
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int addressFamily, int tableClass, uint reserved);

    public static void MapLocalServiceStatus(this WebApplication app, Func<LocalServiceInstance> privateDatabase, Func<LocalServiceInstance> ftp, Action<HttpContext> requireRequest)
    {
        app.MapGet("/api/desktop/services-status", async (HttpContext context, CancellationToken ct) =>
        {
            // The guard runs before any factory or capture work, and the factories are called on
            // every request, so each snapshot sees the current instances.
            requireRequest(context);

            var database = privateDatabase();
            var files = ftp();
            // Capture blocks on process and native table queries, so it runs on the thread pool;
            // the token can only stop a run that has not started yet.
            return Results.Json(await Task.Run(() => Capture(database, files), ct));
        });
    }

    public static LocalServicesSnapshot Capture(LocalServiceInstance? privateDatabase = null, LocalServiceInstance? ftp = null)
    {
        var warnings = new List<string>();
        var processes = new Dictionary<int, string>();
        foreach (var processName in new[] { "mariadbd", "mysqld", "sqlservr" })
        {
            try
            {
                foreach (var process in System.Diagnostics.Process.GetProcessesByName(processName))
                    using (process)
                    {
                        var resolvedBrand = processName switch { "mariadbd" => "MariaDB", "sqlservr" => "MSSQL", _ => "MySQL / MariaDB" };    
                        // For mysqld the brand becomes MariaDB when the executable's product name
                        // says so. If reading MainModule fails, the catch still records the
                        // process under the default brand. TryAdd keeps each process id only once.
                        try { if (processName == "mysqld" && process.MainModule?.FileVersionInfo.ProductName?.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) == true) resolvedBrand = "MariaDB"; processes.TryAdd(process.Id, resolvedBrand); }
                        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { try { processes.TryAdd(process.Id, resolvedBrand); } catch (InvalidOperationException) { } }
                    }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { warnings.Add("Nie można odczytać pełnej listy procesów SQL."); }
        }
        var listeners = new List<LocalTcpListener>();
        // Families 2 and 23 are IPv4 and IPv6. If one fails, the other's rows are kept and a
        // warning is added.
        foreach (var family in new[] { 2, 23 })
        {
            try { listeners.AddRange(ReadListeners(family)); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { warnings.Add($"Nie można odczytać portów {(family == 2 ? "IPv4" : "IPv6")}; lista może być niepełna."); }
        }
        return CreateSnapshot(processes, listeners, privateDatabase, ftp, warnings);
    }

    public static LocalServicesSnapshot CreateSnapshot(IReadOnlyDictionary<int, string> processes, IReadOnlyList<LocalTcpListener> listeners, LocalServiceInstance? privateDatabase = null, LocalServiceInstance? ftp = null, IReadOnlyList<string>? warnings = null)
    {
        var instances = new List<LocalServiceInstance>();
        var portsByProcess = listeners.GroupBy(l => l.ProcessId).ToDictionary(g => g.Key, g => g.Select(l => new LocalServiceEndpoint(l.Host, l.Port)).Distinct().OrderBy(l => l.Port).ThenBy(l => l.Host, StringComparer.Ordinal).ToArray());
        // Only a database in an active state claims its process id. Otherwise pid stays null, and
        // a matching SQL process is listed separately below.
        var pid = privateDatabase?.State is "running" or "starting" or "process" ? privateDatabase.ProcessId : null;
        if (privateDatabase is not null)
        {
            IEnumerable<LocalServiceEndpoint> endpoints = pid is int dbPid && portsByProcess.TryGetValue(dbPid, out var onlyDbPorts) ? onlyDbPorts : [];
            // The configured host and port are added only while running, then merged with the
            // observed ports and deduplicated.
            if (privateDatabase is { State: "running", Host: { } dbHost, Port: { } dbPort }) endpoints = endpoints.Append(new LocalServiceEndpoint(dbHost, dbPort));
          
            instances.Add(privateDatabase with { Detail = pid is int dbDetailPid ? privateDatabase.Detail + $" · proces {dbDetailPid}" : privateDatabase.Detail, Endpoints = endpoints.Distinct().OrderBy(l => l.Port).ThenBy(l => l.Host, StringComparer.Ordinal).ToArray() });
        }

        foreach (var (id, name) in processes.OrderBy(p => p.Value).ThenBy(p => p.Key))
            if (id != pid)
            {
                var ports = portsByProcess.GetValueOrDefault(id) ?? [];
                var first = ports.FirstOrDefault();
                // A process with no listening port is reported in state process with no host.
                // Otherwise its lowest port, with the ordinal-first host, becomes the primary
                // endpoint.
                instances.Add(new LocalServiceInstance($"sql-{id}", "database", name, first is null ? "process" : "running", first?.Host, first?.Port, id, first is null ? $"Proces {id} działa; nie potwierdzono portu TCP. Może używać innego transportu." : $"Aktywny nasłuch TCP · proces {id}", ports));
            }

        if (ftp is not null) instances.Add(ftp);

        // Warnings are deduplicated, because several failing process names add the same message.
        return new LocalServicesSnapshot(DateTimeOffset.UtcNow, instances, warnings?.Distinct().ToArray() ?? []);
    }

    public static IReadOnlyList<LocalTcpListener> ReadListeners(int family)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (family is not 2 and not 23) throw new ArgumentOutOfRangeException(nameof(family));

        var size = 0;
        // The first call passes no buffer in order to learn the required size. A result of 122
        // means the buffer was too small and size now holds the needed length.
        var result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 3, 0);
        if (result is not 122 and not 0) throw new System.ComponentModel.Win32Exception((int)result);
        // The table can grow between calls, so a too-small result retries with the size just
        // returned, up to four times.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Rejects sizes too small to hold the row count or too large to allocate sensibly.
            if (size is < 4 or > 16_777_216) throw new InvalidOperationException("Nieprawidłowy rozmiar tabeli TCP.");
            var allocated = size;
            var table = Marshal.AllocHGlobal(allocated);
            try
            {
                result = GetExtendedTcpTable(table, ref size, false, family, 3, 0);
                if (result == 122) continue;
                if (result != 0) throw new System.ComponentModel.Win32Exception((int)result);

                var count = Marshal.ReadInt32(table);
                // The row sizes and the offsets below follow the layout selected by table class 3.
                var rowSize = family == 2 ? 24 : 56;
                // The count is checked against the allocated bytes, not the returned size. For
                // example, 244 bytes allow at most (244-4)/24 = 10 IPv4 rows, so reads never go
                // past the buffer.
                if (count < 0 || count > (allocated - 4) / rowSize) throw new InvalidOperationException("Niekompletna tabela TCP.");
                var listeners = new List<LocalTcpListener>();
                for (var index = 0; index < count; index++)
                {
                    var row = IntPtr.Add(table, 4 + index * rowSize);
                    var raw = new byte[family == 2 ? 4 : 16];
                    // IPv4 rows hold the address at offset 4. IPv6 rows hold it at offset 0,
                    // followed by the scope id at 16.
                    Marshal.Copy(IntPtr.Add(row, family == 2 ? 4 : 0), raw, 0, raw.Length);
                    var address = family == 2 ? new IPAddress(raw) : new IPAddress(raw, (uint)Marshal.ReadInt32(row, 16));
                    var portOffset = family == 2 ? 8 : 20;
                    // The port is stored in network byte order in its first two bytes. For
                    // example, 0x0C 0xEA gives 12*256+234 = 3306.
                    var port = (Marshal.ReadByte(row, portOffset) << 8) + Marshal.ReadByte(row, portOffset + 1);
                    // The owning process id sits at offset 20 for IPv4 and 52 for IPv6.
                    listeners.Add(new(Marshal.ReadInt32(row, family == 2 ? 20 : 52), address.ToString(), port));
                }
                return listeners;
            }
            finally { Marshal.FreeHGlobal(table); }
        }
        // Reached only after four attempts that all returned 122.
        throw new InvalidOperationException("Tabela TCP zmienia się; ponów odczyt.");
    }

    public sealed record LocalTcpListener(int ProcessId, string Host, int Port);
}
