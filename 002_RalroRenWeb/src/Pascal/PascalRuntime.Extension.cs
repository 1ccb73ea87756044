/*
 * Counts host calls per host type and lower-cased function name, split into succeeded and refused,
 * only when the METEORYT_HOST_COVERAGE_DIRECTORY environment variable is set. A caller takes an
 * Observation from Begin, marks success through Success and disposes it, which bumps one shared
 * counter. At process exit the handler registered by the static constructor writes all counters as
 * JSON to a per-process file in that directory.
 */
namespace RalroRen.Web.Pascal
{
    internal static class PascalHostCoverage
    {
        /// <summary>
        /// Read once at type initialization, so later changes to the variable have no effect.
        /// </summary>
        private static readonly string DirectoryPath = System.Environment.GetEnvironmentVariable("METEORYT_HOST_COVERAGE_DIRECTORY");
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string Host, string Function), Counts> Calls = new();
        /// <summary>
        /// Shared observation returned while coverage is off; its null counts make Success and
        /// Dispose do nothing, so this shared instance never changes state.
        /// </summary>
        private static readonly Observation Disabled = new(null);

        static PascalHostCoverage()
        {
            if (!string.IsNullOrWhiteSpace(DirectoryPath))
                System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
        }

        internal static Observation Begin(IPascalHost host, string function)
        {
            if (string.IsNullOrWhiteSpace(DirectoryPath))
                return Disabled;
            // GetOrAdd leaves concurrent first calls for one key sharing a single Counts instance;
            // a null host is recorded as missing-host.
            return new Observation(Calls.GetOrAdd(
                (host?.GetType().FullName ?? "missing-host", function.ToLowerInvariant()),
                static _ => new Counts()));
        }

        private static void Flush()
        {
            try
            {
                if (Calls.IsEmpty || string.IsNullOrWhiteSpace(DirectoryPath))
                    return;
                System.IO.Directory.CreateDirectory(DirectoryPath);

                // Ordinal sorting by host then function gives a stable file order, and
                // Interlocked.Read returns whole 64-bit counts while other threads may still
                // increment them.
                var records = Calls
                    .OrderBy(pair => pair.Key.Host, System.StringComparer.Ordinal)
                    .ThenBy(pair => pair.Key.Function, System.StringComparer.Ordinal)
                    .Select(pair => new
                    {
                        Host = pair.Key.Host,
                        Function = pair.Key.Function,
                        Succeeded = System.Threading.Interlocked.Read(ref pair.Value.Succeeded),
                        Refused = System.Threading.Interlocked.Read(ref pair.Value.Refused),
                    })
                    .ToArray();
                var path = System.IO.Path.Combine(
                    DirectoryPath,
                    "host-calls-" + System.Environment.ProcessId + ".json");
                var json = System.Text.Json.JsonSerializer.Serialize(new { Version = 1, ProcessId = System.Environment.ProcessId, Calls = records });
                System.IO.File.WriteAllText(path, json);
            }
            catch (System.Exception exception)
                when (exception is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
            {
                // Only file-system, permission and path errors are caught here, reporting just the
                // exception type; other exceptions propagate.
                System.Console.Error.WriteLine("Host coverage could not be saved: " + exception.GetType().Name);
            }
        }

        internal sealed class Counts
        {
            internal long Succeeded;
            internal long Refused;
        }

        /// <summary>
        /// Callers pass their result through Success before disposing, and any exit that skips
        /// Success, such as an exception, is counted as refused.
        /// </summary>
        internal sealed class Observation : System.IDisposable
        {
            private readonly Counts _counts;
            private bool _succeeded;

            public Observation(Counts counts)
            {
                _counts = counts;
            }

            internal T Success<T>(T result)
            {
                if (_counts != null)
                    _succeeded = true;
                return result;
            }

            public void Dispose()
            {
                if (_counts == null)
                    return;
                if (_succeeded)
                    System.Threading.Interlocked.Increment(ref _counts.Succeeded);
                else
                    System.Threading.Interlocked.Increment(ref _counts.Refused);
            }
        }
    }
}
