/*
 * Parses the ai.ini file into programs keyed by numeric section name, plus default global and
 * hidden module lists taken from the [info] section. Parsing happens in two passes: first every
 * line is collected into case-insensitive sections, then sections are interpreted, so the position
 * of [info] in the file does not matter. Parsing is strict: a missing or oversized file, a
 * repeated or empty section, a repeated key, a key line before any section, or a line without a
 * key before '=' all throw InvalidDataException. Every module list goes through Modules, which
 * validates names and removes duplicates.
 */
using System.Globalization;
using System.Text;

namespace RalroRen.Web.Programs;

internal sealed record ProgramIni(
    Dictionary<int, LegacyProgram> Programs,
    IReadOnlyList<string> GlobalModules,
    IReadOnlyList<string> HiddenModules)
{
    internal static ProgramIni Read(string path)
    {
        var programs = new Dictionary<int, LegacyProgram>();
        IReadOnlyList<string> globalModules = Array.Empty<string>();
        IReadOnlyList<string> hiddenModules = Array.Empty<string>();
        if (!File.Exists(path))
            throw new InvalidDataException("Nie znaleziono skonfigurowanego ai.ini.");
        if (new FileInfo(path).Length > 2_000_000)
            throw new InvalidDataException("Plik ai.ini przekracza dopuszczalny rozmiar.");

        var sections = new Dictionary<string, Dictionary<string, string>>(
            StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string>? current = null;

        // The decoder is created to throw on invalid UTF-8 bytes, so a badly encoded file fails
        // instead of having characters silently replaced.
        foreach (var rawLine in File.ReadAllLines(path, new UTF8Encoding(false, true)))
        {
            var line = rawLine.Trim();
            // Only whole lines starting with '#' or ';' after trimming are comments; text after a
            // value is kept as part of the value.
            if (line.Length == 0 || line[0] is '#' or ';')
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Section names are trimmed, so "[ 12 ]" becomes "12"; because comparison ignores
                // case, [Info] and [INFO] count as a repeated section.
                var name = line[1..^1].Trim();
                if (name.Length == 0
                    || !sections.TryAdd(name, new Dictionary<string, string>(
                        StringComparer.OrdinalIgnoreCase)))
                    throw new InvalidDataException(
                        "Plik ai.ini zawiera powtórzoną lub pustą sekcję.");
                current = sections[name];
            }
            else
            {
                var separator = line.IndexOf('=');
                // A separator index below 1 means there is either no '=' or an empty key; only the
                // first '=' splits, so "a=b=c" gives key "a" and value "b=c".
                if (current is null || separator < 1)
                    throw new InvalidDataException("Niepoprawna linia konfiguracji ai.ini.");
                var key = line[..separator].Trim();
                if (!current.TryAdd(key, line[(separator + 1)..].Trim()))
                    throw new InvalidDataException(
                        "Powtórzony klucz konfiguracji ai.ini.");
            }
        }

        if (sections.TryGetValue("info", out var info))
        {
            globalModules = Modules(info.GetValueOrDefault("modules_global"));
            // modules_hiden is read only when modules_hidden is absent; if both are absent,
            // Modules(null) yields an empty list.
            hiddenModules = Modules(
                info.GetValueOrDefault("modules_hidden")
                ?? info.GetValueOrDefault("modules_hiden"));
        }

        foreach (var (name, values) in sections)
        {
            // Only sections whose names are plain digits (NumberStyles.None rejects signs and
            // spaces), at least 1, and that contain a modules key become programs; any other
            // section is skipped without error.
            if (!name.Equals("info", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var id)
                && id >= 1
                && values.TryGetValue("modules", out var modulesText))
            {
                // An optional id key must match the section name as text, so [007] with id=7
                // throws.
                if (values.TryGetValue("id", out var sectionId) && sectionId != name)
                    throw new InvalidDataException(
                        "Numer programu w ai.ini jest niezgodny z jego sekcją.");
                var title = values.GetValueOrDefault("title") ?? "";
                // The name defaults to "Asystent" when missing, while a title of 1 to 300
                // characters is required.
                var appName = values.GetValueOrDefault("name") ?? "Asystent";
                if (title.Length == 0 || title.Length > 300 || appName.Length > 100)
                    throw new InvalidDataException("Niepoprawna nazwa programu w ai.ini.");
                // A missing or non-numeric series makes TryParse fail, and that throws the same
                // way as a value outside 2000 to 9999.
                if (!int.TryParse(values.GetValueOrDefault("series"), out var series)
                    || series is < 2000 or > 9999)
                    throw new InvalidDataException("Niepoprawna seria programu w ai.ini.");
                // Sections such as [7] and [07] both parse to id 7, and Add then throws
                // ArgumentException.
                programs.Add(id, new LegacyProgram(
                    id, appName, title, series, Modules(modulesText))
                {
                    GlobalModules = values.TryGetValue("modules_global", out var global)
                        ? Modules(global) : null,
                    HiddenModules = values.TryGetValue("modules_hidden", out var hidden)
                        ? Modules(hidden) : null
                });
            }
        }

        // The catalog must contain between 1 and 1000 programs.
        if (programs.Count is > 1000 or 0)
            throw new InvalidDataException(
                "ai.ini nie zawiera poprawnego katalogu programów.");
        return new ProgramIni(programs, globalModules, hiddenModules);
    }

    /// <summary>
    /// Splits on commas, trims, and drops empty entries, allowing at most 1000 names of up to 64
    /// ASCII letters, digits, or underscores each; duplicates are removed ignoring case and the
    /// first spelling is kept, so " Sales, sales ,,HR" gives ["Sales", "HR"], and null gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> Modules(string? value)
    {
        var modules = (value ?? "").Split(',',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (modules.Length > 1000 || modules.Any(module =>
            module.Length > 64 || module.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')))
            throw new InvalidDataException("Niepoprawna nazwa modułu w ai.ini.");
        return modules.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
