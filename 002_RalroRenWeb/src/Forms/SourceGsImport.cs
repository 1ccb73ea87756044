/*
 * Checks a GS import request by running the chosen plugin's Pascal hook with a SourceGsImport
 * instance as its host, then returns a fingerprint of the request. CheckAsync picks the hook and
 * its arguments from mode, year and month, prepares the script with Capabilities, and runs it. The
 * script must call ImportGS exactly once, with a pattern that every uploaded file name matches.
 * SourceHostContracts sorts host and intrinsic functions by effect, so SourceActionPlan can decide
 * whether a hook only reads. SourceHtmlEntities swaps entities with ordered string replacements.
 */
using System.Globalization;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Answers the script's host calls during CheckAsync. One instance serves one run: _calls and
/// _accepted record whether ImportGS ran once and passed its checks.
/// </summary>
internal sealed class SourceGsImport(
    IReadOnlyList<GsImportUpload> files,
    bool selectSingle,
    PascalExecutionContext context) : IPascalHost
{
    /// <summary>
    /// Names are matched case-insensitively here, while Invoke lowercases the name before
    /// dispatching, so the script may use any casing.
    /// </summary>
    private static readonly PascalHostCapabilities Capabilities = new()
    {
        Functions = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["ImportGS"] = new("void", 2, 2, true),["SelectFile"] = new("string", 2, 2, true),
            ["ExtractFileName"] = new("string", 1, 1, true),["ExtractFilePath"] = new("string", 1, 1, true),
            ["Lang"] = new("string", 2, 2, true),["bh"] = new("void", 1, 1, true)
        }
    };

    /// <summary>
    /// Virtual directory prefix. SelectFile returns it followed by the file name, and Import
    /// rejects any directory that differs from it by even one character.
    /// </summary>
    private const string Selection = @"GS:\";
    private int _calls;
    private bool _accepted;

    /// <summary>
    /// Maps the plugin key to its script path; any other key is refused with the same 422 selection
    /// error.
    /// </summary>
    internal static string RelativeScript(string plugin) => plugin switch
    {
        "gs" => "GS/plugin.pas",
        "records" => "generowanieRekordow/plugin.pas",
        _ => throw Invalid()
    };

    internal static async Task<string> CheckAsync(
        PascalRuntime runtime,
        FormCatalog catalog,
        IReadOnlyList<GsImportUpload> files,
        string plugin, string mode, string year, string month,
        CancellationToken ct)
    {
        var script = RelativeScript(plugin);
        // Each mode accepts only its own period shape. contacts needs empty year and month;
        // accounts needs a four-digit year; vouchers needs a year and a month from 01 to 12.
        // voucher needs exactly one gs_dowody file and passes no arguments. year[^1..] passes only
        // the last digit, so "2024" becomes "4".
        var (hook, arguments) = mode switch
        {
            "contacts" when year.Length == 0 && month.Length == 0 => ("ImportKontrachZKontekstem", new object[] { Selection }),
            "accounts" when ValidYear(year) && month.Length == 0 => ("ImportKontaZKontekstem", [Selection, year[^1..]]),
            "vouchers" when ValidYear(year) && ValidMonth(month) => ("ImportDowodyZKontekstem", [Selection, year[^1..], month]),
            "voucher" when year.Length == 0 && month.Length == 0 && files.Count == 1 && files[0].File.Table == "gs_dowody"
                => ("ImportDowod", Array.Empty<object>()),
            _ => throw Invalid()
        };
        var path = catalog.ResolveScript("plugins", script);
        if (!ModuleFiles.Exists(path))
        {
            throw new ApiException(404, "gs_source_missing", "Ta funkcja jest już niedostępna.") { IsUserNotice = true };
        }
        var prepared = runtime.Prepare(path, [hook]).ForHostCapabilities(Capabilities);
        // A fresh context with no values, cancelled through ct, so a script run ends when the
        // request is cancelled.
        var execution = new PascalExecutionContext(new Dictionary<string, string>(), "", "", "gs-import") { Cancellation = ct };
        var host = new SourceGsImport(files, mode is "voucher", execution);
        // Host and context refer to each other, so Host is assigned only after both exist.
        execution.Host = host;
        var result = await prepared.ExecuteAsync(hook, execution, arguments);
        // _calls is 0 when the script never called ImportGS. A second call already throws inside
        // Import, so this catches a missing or unaccepted import.
        if (!result.HookFound || host._calls is not 1 || !host._accepted)
        {
            throw new ApiException(422, "gs_source_contract", "Wtyczka musi wskazać pliki jednym wywołaniem ImportGS.");
        }
        // Source hashes are sorted by ordinal key, so the dictionary's order cannot change the
        // digest. The result is SHA-256 as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            plugin,
            mode,
            year,
            month,
            sources = prepared.SourceHashes.OrderBy(pair => pair.Key, StringComparer.Ordinal)
        }))).ToLowerInvariant();
    }

    private static bool ValidYear(string value) => value.Length is 4 && value.All(char.IsAsciiDigit);
    /// <summary>
    /// "07" passes; "7" fails the length check and "13" fails the range check. The digit check
    /// before it keeps int.Parse from throwing.
    /// </summary>
    private static bool ValidMonth(string value) => value.Length is 2 && value.All(char.IsAsciiDigit) &&
        int.Parse(value, CultureInfo.InvariantCulture) is >= 1 and <= 12;
    private static ApiException Invalid() => new(422, "gs_source_selection", "Sprawdź polecenie GS, okres i wybrane pliki.");

    /// <summary>
    /// Every global read made by the script is refused.
    /// </summary>
    public object GetGlobal(string name) => throw Invalid();

    public object Invoke(string name, IReadOnlyList<object> args)
    {
        // A null argument becomes an empty string, not an exception.
        string Text(int index) => Convert.ToString(args[index], CultureInfo.InvariantCulture) ?? "";
        // SelectFile works only for the single-file voucher mode; in other modes it falls through
        // to Invalid. lang returns its first argument unchanged.
        return name.ToLowerInvariant() switch
        {
            "selectfile" when selectSingle => Selection + files[0].File.Name,
            "extractfilename" => LegacyPascalPaths.FileName(Text(0)),
            "extractfilepath" => LegacyPascalPaths.FilePath(Text(0)),
            "lang" => Text(0),
            "bh" => Hint(Text(0)),
            "importgs" => Import(Text(0), Text(1)),
            _ => throw Invalid()
        };
    }

    private object Hint(string message)
    {
        // Messages go to the context given in the constructor, which in CheckAsync is the run's
        // execution context.
        context.Messages.Add(new("info", message));
        return PascalNil.Instance;
    }

    private object Import(string directory, string pattern)
    {
        // The counter rises before validation, so a second call fails even when the first one was
        // valid.
        var call = ++_calls;
        // The pattern must be 1 to 50 characters from letters, digits and * - . ? _ , and it is
        // checked before any file is matched.
        if (call is not 1 || directory != Selection || pattern.Length is < 1 or > 50 ||
            pattern.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '*' or '-' or '.' or '?' or '_')))
        {
            throw Invalid();
        }
        // Matching ignores case, so "*.dbf" accepts "DATA.DBF". With no uploaded files, nothing is
        // rejected and the import is accepted.
        var rejected = files
            .Where(file => !FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), file.File.Name.AsSpan(), true))
            .Select(file => file.File.Name)
            .ToArray();
        if (rejected.Length is not 0)
        {
            throw new ApiException(422, "gs_source_pattern", $"Polecenie ImportGS wybiera {pattern}. Usuń pliki spoza wzorca: {string.Join(", ", rejected)}.");
        }
        _accepted = true;
        return PascalNil.Instance;
    }
}

internal static class SourceHostContracts
{
    /// <summary>
    /// Copies every pure definition into functions, overwriting entries with the same name. Then it
    /// overlays the effects from Descriptions onto any name already present, including names the
    /// caller added before.
    /// </summary>
    internal static void Bind(Dictionary<string, PascalHostFunctionSignature> functions)
    {
        foreach (var (name, definition) in PascalPureHostFunctions.Definitions)
        {
            functions[name] = definition.Signature;
        }
        foreach (var (name, effects) in Descriptions)
        {
            if (functions.TryGetValue(name, out var signature))
            {
                functions[name] = signature with { Effects = effects };
            }
        }
    }

    /// <summary>
    /// A capability signature is returned unchanged. An intrinsic is returned only if Descriptions
    /// also knows its name, and then it carries that effect; otherwise the result is null.
    /// </summary>
    internal static PascalHostFunctionSignature? Describe(string name, PascalHostCapabilities capabilities)
    {
        if (capabilities.Function(name) is { } signature)
        {
            return signature;
        }
        return PascalNativeIntrinsics.Functions.TryGetValue(name, out var intrinsic) && Descriptions.TryGetValue(name, out var effects)
            ? intrinsic with { Effects = effects }
            : null;
    }

    /// <summary>
    /// Effect bits that count as read-only for ReadOnly and ReadOnlyMember.
    /// </summary>
    private const PascalNativeEffect ChildReads = PascalNativeEffect.Pure | PascalNativeEffect.ContextRead | PascalNativeEffect.SelectionRead | PascalNativeEffect.Message | PascalNativeEffect.Input |
        PascalNativeEffect.SettingsDialog | PascalNativeEffect.ReferenceImport | PascalNativeEffect.LocalState;
    private static readonly IReadOnlyDictionary<string, PascalNativeEffect> Descriptions = Build();
    /// <summary>
    /// False for null or Unknown. Otherwise true only if every bit lies inside ChildReads, so
    /// Message|ContextRead passes and anything with DatabaseWrite fails.
    /// </summary>
    internal static bool ReadOnly(PascalHostFunctionSignature? signature) => signature is not null && signature.Effects is not PascalNativeEffect.Unknown &&
        (signature.Effects & ~ChildReads) is 0;

    /// <summary>
    /// The same read-only test, applied to an object member looked up by owner type and member
    /// name.
    /// </summary>
    internal static bool ReadOnlyMember(
        PascalHostRequirement call,
        PascalHostCapabilities capabilities) =>
        call.OwnerType is { } owner && call.MemberName is { } member &&
        capabilities.Objects.TryGetValue(owner, out var signature) &&
        signature.Members.TryGetValue(member, out var memberSignature) &&
        memberSignature.Effects is not PascalNativeEffect.Unknown &&
        (memberSignature.Effects & ~ChildReads) is 0;

    /// <summary>
    /// Starts from the pure definitions. A later Put overrides an earlier entry with the same name,
    /// and the case-insensitive keys make "BH" also cover "bh". SelectFile is marked File, which
    /// falls outside ChildReads.
    /// </summary>
    private static IReadOnlyDictionary<string, PascalNativeEffect> Build()
    {
        var descriptions = new Dictionary<string, PascalNativeEffect>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, definition) in PascalPureHostFunctions.Definitions)
        {
            descriptions[name] = definition.Signature.Effects;
        }
        Put(PascalNativeEffect.Pure, ["Lang", "LangParam", "FormatDateTime", "YearOf", "MonthOf", "DaysInAMonth", "IncDay", "IncMin", "TStringList.Create"]);
        Put(PascalNativeEffect.ContextRead, ["GetFormID", "ActiveTableName", "SerialType", "GetIDProgram", "GetProgramSerie", "ifcloud", "ifralroren", "GetDatabaseFolder", "Now", "Date", "GetNow"]);
        Put(PascalNativeEffect.SelectionRead, ["ActiveTableVTS", "VTSGetNodeData", "GetPVirtualNodeText", "GetPVirtualNode", "VTSGetRecord", "VTSGetNodeCSV"]);
        Put(PascalNativeEffect.Message, ["ShowMessage", "ShowMessageInfo", "BH", "BalloonHint", "SME", "DTOAST2", "RefreshActiveTable"]);
        Put(PascalNativeEffect.Input, ["MyMessageBox", "MyInputBox", "InputBox"]);
        Put(PascalNativeEffect.SettingsDialog, ["OpenSettings"]);
        Put(PascalNativeEffect.ReferenceImport, ["ImportujKursy"]);
        Put(PascalNativeEffect.RecordDialog, ["OpenForm", "OpenFormModal", "OpenModal", "OpenFormModalTSL", "OpenFormNoParent"]);
        Put(PascalNativeEffect.DatabaseWrite, ["SaveForm", "ParentSaveForm", "ParentSave", "CopyRecord", "DeleteRecord"]);
        Put(PascalNativeEffect.File, ["SelectDir", "SelectDirectory", "SelectFile", "SaveTextToFile", "SaveStringList", "RunFile"]);
        Put(PascalNativeEffect.Network, ["OpenURL", "GetURLContent", "sendPost"]);
        Put(PascalNativeEffect.Print, ["PrintPreview", "PrintBarCode", "XML2HTML", "PrintFromTemplate"]);
        return descriptions;
        void Put(PascalNativeEffect effect, string[] names)
        {
            foreach (var name in names)
            {
                descriptions[name] = effect;
            }
        }
    }
}

internal sealed record SourceActionPlan(
    bool HookFound,
    bool Prepared,
    bool ReadOnly,
    IReadOnlyList<string> ContextRequired)
{
    /// <summary>
    /// Each native call in the hook is tried first as an object member, then as a function. A call
    /// that passes neither test is listed as unsupported.
    /// </summary>
    internal static SourceActionPlan Analyze(
        PascalPreparedScript prepared,
        string hook,
        PascalHostCapabilities capabilities)
    {
        var focused = prepared.ForHooks([hook]);
        var unsupported = new List<string>();
        foreach (var call in focused.InspectNativeCalls([hook]))
        {
            if (!SourceHostContracts.ReadOnlyMember(call, capabilities) &&
                !SourceHostContracts.ReadOnly(SourceHostContracts.Describe(call.Name, capabilities)))
            {
                unsupported.Add(call.Name);
            }
        }
        var found = focused.HookSignatures.ContainsKey(hook);
        // ReadOnly requires a found hook, supported analysis and no unsupported calls.
        // ContextRequired drops case-insensitive duplicates.
        return new SourceActionPlan(
            found,
            focused.Analysis.IsSupported,
            found && focused.Analysis.IsSupported && unsupported.Count is 0,
            unsupported.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Null when read-only. Otherwise it explains the first failed condition, in order: missing
    /// hook, unsupported contract, then the list of required calls.
    /// </summary>
    internal string? ReadOnlyRefusal => ReadOnly ? null :
        HookFound
            ? Prepared
                ? "Funkcja wymaga dodatkowego kontekstu lub efektu: " + string.Join(", ", ContextRequired) +
                    ". Podgląd i prywatny szkic nie nadają prawa do tych operacji."
                : "Funkcja zawiera nieobsługiwany kontrakt źródłowy."
            : "Brak wskazanej funkcji w skrypcie źródłowym.";
}

public static class SourceHtmlEntities
{
    public static string Replace(string value, bool encode)
    {
        (string From, string To)[] pairs = encode
            ? [
                ("&", "&amp;"), ("<", "&lt;"), (">", "&gt;"), ("<>", "!="), ("\"", "&quot;"), ("'", "&apos;"), ("&#38;", "&amp;"), ("&#39;", "&apos;"), (" ", "&#160;"), ("\u00a0", "&nbsp;")]
            : [
                ("&amp;", "&"), ("&lt;", "<"), ("&gt;", ">"), ("!=", "<>"), ("&quot;", "\""), ("&apos;", "'"), ("&#38;", "&"), ("&#39;", "'"), ("&#160;", " "), ("&nbsp;", " ")];
        // Pairs run in order, each on the output of the one before. Encoding "a & b" gives "a
        // &amp; b" first, then "a&#160;&amp;&#160;b". Because "&" is handled first, entities added
        // later are not escaped again.
        foreach (var (from, to) in pairs)
        {
            value = value.Replace(from, to, StringComparison.Ordinal);
        }
        return value;
    }
}
