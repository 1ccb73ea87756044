using System.Globalization;

namespace RalroRen.Desktop;

/// <summary>
/// The desktop's command line. Options of the shell are read here; every other argument is handed
/// on unchanged to the web host, which reads it as configuration ("--Key value" or "--Key=value").
/// The port and the embedded database port are always handed on too, so the host listens where the
/// window navigates.
/// </summary>
internal sealed record DesktopOptions
{
    internal const int DefaultPort = 5080;
    internal const int DefaultEmbeddedPort = 3377;

    /// <summary>Loopback port of the web host and of the window's address.</summary>
    public int Port { get; init; } = DefaultPort;
    /// <summary>Loopback port of the private MariaDB instance.</summary>
    public int EmbeddedPort { get; init; } = DefaultEmbeddedPort;
    /// <summary>Data folder of the private MariaDB instance; null means the product's local folder.</summary>
    public string? EmbeddedDataRoot { get; init; }
    /// <summary>False under --no-embedded-database: the private MariaDB is never started.</summary>
    public bool EmbeddedEnabled { get; init; } = true;
    /// <summary>True when neither the embedded port nor its data folder was given.</summary>
    public bool UseDefaultEmbeddedTarget { get; init; } = true;
    public bool SelfTest { get; init; }
    /// <summary>The program a shortcut pins this copy to (--program N).</summary>
    public int? ShortcutProgramId { get; init; }
    /// <summary>Under --frameless the window caption does not follow the page title.</summary>
    public bool Frameless { get; init; }
    /// <summary>Arguments for WebHostFactory.Create; later entries override earlier ones.</summary>
    public string[] WebArguments { get; set; } = [];

    internal static DesktopOptions Parse(string[] args)
    {
        var port = DefaultPort;
        var embeddedPort = DefaultEmbeddedPort;
        string? dataRoot = null;
        int? program = null;
        bool selfTest = false, frameless = false, embedded = true, defaultTarget = true;
        var web = new List<string>();
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            // "--name=value" and "--name value" are both accepted for the options that take a value.
            var separator = argument.IndexOf('=');
            var name = argument.StartsWith("--", StringComparison.Ordinal) && separator > 2 ? argument[..separator] : argument;
            string Value()
            {
                if (separator > 2 && name.Length < argument.Length) return argument[(separator + 1)..];
                if (index + 1 >= args.Length) throw new ArgumentException($"Opcja {name} wymaga wartości.");
                return args[++index];
            }
            switch (name)
            {
                case "--port": port = ParsePort(name, Value()); break;
                case "--embedded-port": embeddedPort = ParsePort(name, Value()); defaultTarget = false; break;
                case "--embedded-data-root":
                    var root = Value();
                    if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Opcja --embedded-data-root wymaga folderu.");
                    dataRoot = Path.GetFullPath(root);
                    defaultTarget = false;
                    break;
                case "--no-embedded-database": embedded = false; break;
                case "--self-test": selfTest = true; break;
                case "--frameless": frameless = true; break;
                case "--program":
                    var text = Value();
                    if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                        throw new ArgumentException($"Nieprawidłowy numer programu: {text}.");
                    program = id;
                    break;
                default: web.Add(argument); break;
            }
        }
        return new DesktopOptions
        {
            Port = port,
            EmbeddedPort = embeddedPort,
            EmbeddedDataRoot = dataRoot,
            EmbeddedEnabled = embedded,
            UseDefaultEmbeddedTarget = defaultTarget,
            SelfTest = selfTest,
            ShortcutProgramId = program,
            Frameless = frameless,
            WebArguments =
            [
                .. web,
                "--port", port.ToString(CultureInfo.InvariantCulture),
                "--EmbeddedDatabasePort", embeddedPort.ToString(CultureInfo.InvariantCulture)
            ]
        };
    }

    private static int ParsePort(string name, string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and <= 65535
            ? port
            : throw new ArgumentException($"Opcja {name} wymaga portu od 1 do 65535, podano: {text}.");
}
