/*
 * Parses an INI-style program catalogue into typed records and throws InvalidDataException on
 * anything malformed. Read first splits the file into case-insensitive sections of key/value
 * pairs. It then takes catalogue-wide module lists from the "info" section and builds a
 * LegacyProgram for each numbered section that has a "modules" key. Every module list goes through
 * Modules. A per-program global or hidden list stays null when its key is absent, which keeps it
 * distinct from an empty list.
 */
using System.Globalization; namespace RalroRen.Web.Programs{public sealed record LegacyProgram(int Id,string Name,string Title,int Series,IReadOnlyList<string> Modules){public IReadOnlyList<string>? GlobalModules{get;init;}public IReadOnlyList<string>? HiddenModules{get;init;}}
/// <summary>
/// The file must exist and be at most 2,000,000 bytes before any line is read.
/// </summary>
internal sealed record ProgramIni(Dictionary<int,LegacyProgram> Programs,IReadOnlyList<string> GlobalModules,IReadOnlyList<string> HiddenModules){internal static ProgramIni Read(string path){var programs=new Dictionary<int,LegacyProgram>();IReadOnlyList<string> global=Array.Empty<string>(),hidden=Array.Empty<string>();if(!File.Exists(path))throw new InvalidDataException("Nie znaleziono skonfigurowanego ai.ini.");if(new FileInfo(path).Length>2_000_000)throw new InvalidDataException("Plik ai.ini przekracza dopuszczalny rozmiar.");var sections=new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);Dictionary<string,string>? current=null;
        // Invalid UTF-8 throws instead of being replaced. A line is split only at its first '=',
        // so "a=b=c" gives key "a" and value "b=c". A key line before any section, or with an
        // empty key like "=x", throws.
        foreach(var raw in File.ReadAllLines(path,new System.Text.UTF8Encoding(false,true))){var line=raw.Trim();if(line.Length==0||line[0]=='#'||line[0]==';')continue;if(line.StartsWith('[')&&line.EndsWith(']')){var section=line[1..^1].Trim();if(section.Length==0||!sections.TryAdd(section,new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)))throw new InvalidDataException("Plik ai.ini zawiera powtórzoną lub pustą sekcję.");current=sections[section];continue;}var separator=line.IndexOf('=');if(current is null||separator<1)throw new InvalidDataException("Niepoprawna linia konfiguracji ai.ini.");var key=line[..separator].Trim();if(!current.TryAdd(key,line[(separator+1)..].Trim()))throw new InvalidDataException("Powtórzony klucz konfiguracji ai.ini.");}
        // "modules_hiden" is read only when "modules_hidden" is absent; without an info section
        // both lists stay empty.
        if(sections.TryGetValue("info",out var info)){global=Modules(info.GetValueOrDefault("modules_global"));hidden=Modules(info.GetValueOrDefault("modules_hidden")??info.GetValueOrDefault("modules_hiden"));}
        // NumberStyles.None rejects signs and spaces. An "id" key must match the section text
        // exactly, so section "07" with id "7" throws.
        foreach(var (sectionName,values) in sections){if(sectionName.Equals("info",StringComparison.OrdinalIgnoreCase)||!int.TryParse(sectionName,NumberStyles.None,CultureInfo.InvariantCulture,out var id)||id<1||!values.TryGetValue("modules",out var rawModules))continue;if(values.TryGetValue("id",out var rawId)&&rawId!=sectionName)throw new InvalidDataException("Numer programu w ai.ini jest niezgodny z jego sekcją.");var title=values.GetValueOrDefault("title")??"";var name=values.GetValueOrDefault("name")??"Asystent";if(title.Length==0||title.Length>300||name.Length>100)throw new InvalidDataException("Niepoprawna nazwa programu w ai.ini.");if(!int.TryParse(values.GetValueOrDefault("series"),out var series)||series<2000||series>9999)throw new InvalidDataException("Niepoprawna seria programu w ai.ini.");programs.Add(id,new LegacyProgram(id,name,title,series,Modules(rawModules))
            {GlobalModules=values.TryGetValue("modules_global",out var g)?Modules(g):null,HiddenModules=values.TryGetValue("modules_hidden",out var h)?Modules(h):null});}
        // The catalogue must hold between 1 and 1000 programs.
        if(programs.Count>1_000||programs.Count==0)throw new InvalidDataException("ai.ini nie zawiera poprawnego katalogu programów.");return new ProgramIni(programs,global,hidden);}
    private static IReadOnlyList<string> Modules(string? value)
    {
        // Null gives an empty list. The 1000-entry cap counts entries before duplicates are
        // removed. "a, ,B,b" yields ["a","B"], keeping the first spelling of each name.
        var modules=(value??"").Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);if(modules.Length>1_000||modules.Any(module=>module.Length>64||module.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='_')))throw new InvalidDataException("Niepoprawna nazwa modułu w ai.ini.");return modules.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();}}}
