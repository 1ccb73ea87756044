/*
 * Part of the database host object that Pascal scripts call. It declares, as static
 * case-insensitive tables, which host types and members a script may use and which native
 * functions it may call, each with a return type name and two argument counts. It also holds fixed
 * SQL word sets, statements pre-split into tokens, a pattern for planner queries and one shared
 * HTTP client. Small helpers read optional script arguments, stored variables and recorded first
 * failures, each falling back when the value is absent. Other helpers turn a date into Unix
 * seconds when the target column's type name contains "int".
 */
using RalroRen.Web.Pascal;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Maps each script-visible type name to the members it exposes. Lookups ignore case, so
    /// "tdatabase" and "getvalue" find the same entries as "TDatabase" and "GetValue". Properties
    /// are built directly with a return type, two zeros and three flags; methods go through Method
    /// with a return type and two counts. In every entry here the second count is at least the
    /// first, such as 1 and 4 for GetValue against 3 and 3 for GetValue3. Pointer and PVirtualNode
    /// carry empty member tables. TTableIndex is the only entry built here with a non-null second
    /// argument ("string").
    /// </summary>
    public static IReadOnlyDictionary<string, PascalHostObjectSignature> ObjectSignatures { get; } = new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["Pointer"] = new(new Dictionary<string, PascalHostMemberSignature>(), null, false),
        ["PVirtualNode"] = new(new Dictionary<string, PascalHostMemberSignature>(), null, false),
        ["TDatabase"] = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["Protocol"] = new("string", 0, 0, true, false, false),
            ["Database"] = new("string", 0, 0, true, false, false),
            ["Connected"] = new("boolean", 0, 0, true, false, false),
            ["Login"] = new("string", 0, 0, true, false, false),
            ["ServerVersion"] = new("string", 0, 0, true, false, false),
            ["Free"] = Method("void", 0, 0),
            ["GetTable"] = Method("TTable", 1, 4),
            ["GetValue"] = Method("string", 1, 4),
            ["GetValue3"] = Method("string", 3, 3),
            ["GetAnsiValue"] = Method("string", 1, 3),
            ["ExecSQL"] = Method("integer", 1, 1),
            ["DeleteRow"] = Method("boolean", 2, 2),
            ["CountSQL"] = Method("integer", 1, 1),
            ["RowToXML"] = Method("string", 1, 1),
            ["TableExists"] = Method("boolean", 1, 1),
            ["ModuleExists"] = Method("boolean", 1, 1),
            ["FieldExists"] = Method("boolean", 2, 2),
            ["FieldType"] = Method("string", 2, 2),
            ["RowExists"] = Method("boolean", 1, 2),
            ["AddColumn"] = Method("boolean", 3, 3),
            ["ChangeColumnType"] = Method("boolean", 3, 3),
            ["ResetRowStatus"] = Method("void", 0, 0),
            ["AddSlashes"] = Method("string", 1, 1),
            ["Insert"] = Method("TInsert", 1, 2),
            ["AddDate"] = Method("string", 1, 2),
            ["AddDateTime"] = Method("string", 1, 1),
            ["AddDateS"] = Method("string", 1, 1),
            ["DuplicateRow"] = Method("integer", 2, 2),
            ["GetOptions"] = Method("string", 2, 2),
            ["SetOptions"] = Method("void", 2, 2),
            ["GetVariable"] = Method("string", 1, 2),
            ["GetUpdate"] = Method("boolean", 2, 2),
            ["SetVariable"] = Method("void", 2, 2),
            ["CreateVariable"] = Method("boolean", 2, 5),
            ["SetUpdate"] = Method("string", 1, 1),
            ["SetUpdateVal"] = Method("string", 2, 2),
            ["GetUpdateVal"] = Method("string", 1, 1),
            ["StartTransaction"] = Method("boolean", 0, 0),
            ["CommitTransaction"] = Method("boolean", 0, 0),
            ["Rollback"] = Method("boolean", 0, 0),
            ["InTransaction"] = Method("boolean", 0, 0)
        }, null, false),
        ["TTable"] = PascalTableObject.Signature,
        ["TTableIndex"] = new(new Dictionary<string, PascalHostMemberSignature>(), "string", false),
        ["TWorkbookDataSet"] = SourceWorkbookDataSet.Signature,
        ["TWorkbookField"] = SourceWorkbookDataSet.FieldSignature,
        ["TInsert"] = PascalInsertObject.Signature
    };

    /// <summary>
    /// Starts as a case-insensitive copy of NumberFunctions, and each entry below is then assigned
    /// through the indexer. A name that NumberFunctions already holds is therefore overwritten
    /// rather than rejected. Copying throws if NumberFunctions holds two keys that differ only in
    /// case. Several names also appear as TDatabase members with different counts: GetVariable is 1
    /// and 2 as a member but 1 and int.MaxValue here. "TDatabase.Create" is a single key that
    /// includes the dot.
    /// </summary>
    public static IReadOnlyDictionary<string, PascalHostFunctionSignature> NativeFunctions { get; } = new Dictionary<string, PascalHostFunctionSignature>(NumberFunctions, StringComparer.OrdinalIgnoreCase)
    {
        ["_PATH"] = new("string", 0, 0, true),
        ["_PATH_APP"] = new("string", 0, 0, true),
        ["_PATH_CFG"] = new("string", 0, 0, true),
        ["_PATH_DATABASES"] = new("string", 0, 0, true),
        ["_PATH_LOGS_CURRENT"] = new("string", 0, 0, true),
        ["_PATH_TMP"] = new("string", 0, 0, true),
        ["GetDatabaseFolder"] = new("string", 0, int.MaxValue, true),
        ["GetLocalDBDataDir"] = new("string", 0, 0, true),
        ["ExtDB"] = new("TDatabase", 6, 7, true),
        ["TDatabase.Create"] = new("TDatabase", 11, 11, true),
        ["TDatabase.CreateWithTimeout"] = new("TDatabase", 12, 12, true),
        ["GetProgramName"] = new("string", 0, 0, true),
        ["GetProgramVersion"] = new("string", 0, 0, true),
        ["ImportMainTables"] = new("string", 0, int.MaxValue, true),
        ["SeriaProgramu"] = new("integer", 0, 0, true),
        ["SerialInfo"] = new("TStringList", 0, 0, true),
        ["GenSerial"] = new("string", 5, 5, true),
        ["Log"] = new("void", 1, 1, true),
        ["OpenSettings"] = new("void", 0, int.MaxValue, true),
        ["RebuildAttachments"] = new("void", 1, 1, true),
        ["CreateForeignKey"] = new("boolean", 4, 4, true),
        ["Round"] = new("variant", 1, 1, false),
        ["Trunc"] = new("variant", 1, 1, false),
        ["DirectoryExists"] = new("boolean", 1, 1, true),
        ["ForceDirectories"] = new("boolean", 1, 1, true),
        ["FileCopy"] = new("boolean", 2, int.MaxValue, true),
        ["DeleteFile"] = new("boolean", 1, 1, true),
        ["SaveThumbnail"] = new("string", 3, 3, true),
        ["GetAttachment"] = new("string", 2, 2, true),
        ["SaveTextToFile"] = new("integer", 2, int.MaxValue, true),
        ["Delete"] = new("void", 3, 3, false),
        ["Insert"] = new("string", 3, 3, false),
        ["StartBackupThread"] = new("boolean", 0, 0, true),
        ["StartThread"] = new("boolean", 2, 2, true),
        ["FileExists"] = new("boolean", 1, 1, true),
        ["GetTempFileName"] = new("string", 0, 1, true),
        ["LoadTableFromCSV"] = new("TTable", 1, 1, true),
        ["LoadTableFromXLSX"] = new("TTable", 1, 1, true),
        ["LoadFromXLSX"] = new("TWorkbookDataSet", 1, 1, true),
        ["CSVFromXLSX"] = new("string", 1, 1, true),
        ["GenerateKey"] = SourceConnectionKey.Signature,
        ["Random"] = PascalSystemRandom.Functions["Random"],
        ["Randomize"] = PascalSystemRandom.Functions["Randomize"],
        ["AztecDecoder"] = PascalAztecDecoder.Signature,
        ["GetCEPIK"] = SourceCepikClient.Signature,
        ["GetDriversLicense"] = new("string", 3, 3, true),
        ["GetCEIDG"] = RegistrySignature,
        ["AskAI"] = new("string", 1, 5, true),
        ["GetUserName"] = new("string", 1, 1, true),
        ["ClearThumbnails"] = new("void", 0, 0, true),
        ["CheckVAT"] = new("string", 1, 1, true),
        ["CheckVIES"] = new("string", 1, 2, true),
        ["GetVatStatus"] = new("TStringList", 1, 1, true),
        ["ValidString"] = new("boolean", 2, 2, true),
        ["VNRDokCheck"] = new("string", 4, 4, true),
        ["PrepareZPL"] = new("string", 1, 5, true),
        ["JSON2XML"] = new("string", 1, 1, true),
        ["XML2JSON"] = new("string", 1, 1, true),
        ["JSON2HTML"] = new("string", 1, 1, true),
        ["GetURLContent"] = new("string", 1, 3, true),
        ["sendPost"] = new("string", 2, 4, true),
        ["CalcInt"] = PascalContractInterest.Signature,
        ["ifcloud"] = new("integer", 0, 0, true),
        ["ModuleExists"] = new("boolean", 1, 1, true),
        ["GetConfig"] = new("string", 3, 3, true),
        ["SetConfig"] = new("void", 3, 3, true),
        ["CheckPermisions"] = new("boolean", 4, 4, true),
        ["SMSCredits"] = new("string", 0, 0, true),
        ["SendSMS"] = new("string", 2, 9, true),
        ["SendMail"] = new("string", 5, 6, true),
        ["mailBlackList"] = new("boolean", 2, 2, true),
        ["RegisterCron"] = new("void", 5, 7, true),
        ["SendMessage"] = new("void", 2, int.MaxValue, true),
        ["KopiujZalacznik"] = new("integer", 2, 2, true),
        ["RunDelAttachment"] = new("string", 1, 1, true),
        ["RunAddAttachment"] = new("string", 0, int.MaxValue, true),
        ["SendToFTP"] = new("boolean", 5, int.MaxValue, true),
        ["ExportToErida"] = new("boolean", 6, 6, true),
        ["ImportFromErida"] = new("boolean", 8, 8, true),
        ["LoadString"] = new("string", 1, 1, true),
        ["PokazUtworzWiadomosc"] = new("integer", 1, 1, true),
        ["GetFieldInfo"] = new("TStringList", 2, 2, true),
        ["DateToStr"] = new("string", 1, 1, true),
        ["MinutesBetween"] = new("int64", 2, 2, true),
        ["DateTimeToUnix"] = new("int64", 1, 2, true),
        ["UnixToDateTime"] = new("TDateTime", 1, 2, true),
        ["SetOptions"] = new("string", 2, 2, true),
        ["CreateOptions"] = new("string", 2, 2, true),
        ["GetOptions"] = new("string", 1, int.MaxValue, true),
        ["HideSave"] = new("void", 0, 0, true),
        ["InsertFile"] = new("boolean", 4, 6, true),
        ["ExtractFileName"] = new("string", 1, 1, true),
        ["fUsunDuplikatyTotal"] = new("string", 3, 3, false),
        ["RekordInfo"] = new("string", 1, 1, true),
        ["StartValues"] = new("string", 1, 1, true),
        ["SetVariable"] = new("void", 2, 2, true),
        ["CreateVariable"] = new("void", 2, 5, true),
        ["LoadVariables"] = new("void", 1, 1, true),
        ["fRebuildFoto"] = new("string", 2, 2, true),
        ["RebuildFoto"] = new("string", 3, 3, true),
        ["EncodeString"] = new("string", 1, 1, true),
        ["DecodeString"] = new("string", 1, 1, true),
        ["Base64Encode"] = new("string", 1, 1, true),
        ["Base64Decode"] = new("string", 1, 1, true),
        ["ifMSSQLUTFDecode"] = new("string", 1, 1, true),
        ["DaysInAMonth"] = new("integer", 2, 2, true),
        ["EncodeDate"] = new("TDateTime", 3, 3, true),
        ["FreeDaysBetweenDate"] = new("integer", 2, 2, true),
        ["IncD"] = new("string", 2, 2, true),
        ["IncM"] = new("string", 2, 2, true),
        ["IncY"] = new("string", 2, 2, true),
        ["IncH"] = new("string", 2, 2, true),
        ["IncMin"] = new("string", 2, 2, true),
        ["IncSec"] = new("string", 2, 2, true),
        ["IncMs"] = new("string", 2, 2, true),
        ["GenDate"] = new("string", 3, 3, true),
        ["GenDateTime"] = new("string", 3, 6, true),
        ["BinTimeToStr"] = new("string", 1, 2, true),
        ["GetUpdate"] = new("boolean", 2, 2, true),
        ["SetUpdate"] = new("string", 1, 1, true),
        ["GetUpdateVal"] = new("string", 1, 1, true),
        ["SetUpdateVal"] = new("string", 2, 2, true),
        ["GetValueTSL"] = new("TStringList", 1, 1, true),
        ["GetVariable"] = new("string", 1, int.MaxValue, true)
    };

    /// <summary>
    /// Word sets compared without case, so "sleep" or "Information_Schema" count as members just as
    /// the upper-case spellings do.
    /// </summary>
    private static readonly HashSet<string> ForbiddenSql = new(["OUTFILE", "DUMPFILE", "LOAD_FILE", "SLEEP", "BENCHMARK", "INFORMATION_SCHEMA", "PERFORMANCE_SCHEMA", "MYSQL", "SYS", "CALL", "HANDLER", "LOCK", "UNLOCK", "USE"], StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> SqlKeywords = new(["WHERE", "SET", "JOIN", "STRAIGHT_JOIN", "LEFT", "RIGHT", "INNER", "OUTER", "CROSS", "NATURAL", "ON", "GROUP", "ORDER", "HAVING", "LIMIT", "UNION", "VALUES", "AS", "FOR", "USING"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each fixed statement is split by ExactTokens once, when the type is initialized, and the
    /// token list is kept for reuse.
    /// </summary>
    private static readonly IReadOnlyList<string> PrestaBatchRead = ExactTokens("SELECT id, ftyp FROM dk_extdb WHERE active=1", true);
    private static readonly IReadOnlyList<string> PrestaProfileRead = ExactTokens("SELECT * FROM dk_extdb WHERE id=0", true);
    private static readonly IReadOnlyList<string> PrestaProductRead = ExactTokens("SELECT id_loc FROM dk_extdb_prp WHERE id_ext=0 AND param1=0 AND table_ext='ps_product' AND table_loc='dk_magazyn'", true);
    /// <summary>
    /// Anchored at the start of the text. The select group takes "SELECT", a lazy run containing no
    /// quote or semicolon, then "FROM" with its spaces. The table must be dk_planner, with or
    /// without backticks. The lookahead demands whitespace and then LEFT JOIN or WHERE without
    /// consuming them. For example, "SELECT id FROM `dk_planner` WHERE x=1" matches with select =
    /// "SELECT id FROM ". "SELECT id FROM dk_planner2 WHERE ..." fails, because no whitespace
    /// follows the table name. A match running past one second throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex PlannerCronFrom = new(@"\A(?<select>SELECT\s+[^'"";]+?\s+FROM\s+)`?dk_planner`?(?=\s+(?:LEFT\s+JOIN|WHERE)\b)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Ends at "date_upd &gt;" with no operand, so the token list stops at the comparison operator.
    /// </summary>
    private static readonly IReadOnlyList<string> PrestaOrdersRead = ExactTokens("SELECT * FROM ps_orders LEFT JOIN ps_currency ON ps_orders.id_currency=ps_currency.id_currency WHERE date_upd >", true);
    private static readonly IReadOnlyList<string> PrestaAddressRead = ExactTokens("SELECT * FROM ps_address LEFT JOIN ps_customer ON ps_address.id_customer=ps_customer.id_customer LEFT JOIN ps_country_lang ON ps_address.id_country=ps_country_lang.id_country WHERE id_address=1", true);
    /// <summary>
    /// Five pairs, each linking a local column name to the remote field named beside it.
    /// </summary>
    private static readonly (string Local, string Remote)[] PrestaCustomerFields = [new("nip", "vat_number"), new("nazwa", "company"), new("telefon", "phone"), new("komorka", "phone_mobile"), new("email", "email")];
    /// <summary>
    /// Six members copied from the TDatabase names: the methods ExecSQL, AddSlashes and
    /// GetVariable, and the properties Protocol, Database and Connected. The three methods carry
    /// true as their last flag, where the TDatabase entries pass false through their constructors.
    /// GetVariable keeps the same 1 to 2 range as on TDatabase.
    /// </summary>
    public static PascalHostObjectSignature SetupObjectSignature { get; } = new(new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
    {
        ["ExecSQL"] = new("integer", 1, 1, true, false, true),
        ["AddSlashes"] = new("string", 1, 1, true, false, true),
        ["GetVariable"] = new("string", 1, 2, true, false, true),
        ["Protocol"] = new("string", 0, 0, true, false, false),
        ["Database"] = new("string", 0, 0, true, false, false),
        ["Connected"] = new("boolean", 0, 0, true, false, false)
    }, null, false);
    /// <summary>
    /// One client is shared by every use in the class. It does not follow redirects, so a 3xx
    /// response is returned as it is. A connection that is not established within four seconds
    /// fails.
    /// </summary>
    private static readonly HttpClient CreditsHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(4) });
    /// <summary>
    /// Only the index decides the fallback: with two arguments, i = 3 returns the fallback. A null
    /// argument that the script did pass still goes to Text, not to the fallback.
    /// </summary>
    private static string TextArgument(int i, string fallback, ref ArgumentScope scope) => i < scope.args.Count ? Text(scope.args[i]) : fallback;

    /// <summary>
    /// Same rule as TextArgument, with the present argument converted by Integer(object).
    /// </summary>
    private static int IntegerArgument(int i, int fallback, ref ArgumentScope scope) => i < scope.args.Count ? Integer(scope.args[i]) : fallback;

    /// <summary>
    /// The i-th script argument as text or as an integer, or the fallback when the script passed
    /// fewer arguments.
    /// </summary>
    private static string Optional(IReadOnlyList<object?> args, int i, string fallback) => i < args.Count ? Text(args[i]) : fallback;

    /// <summary>
    /// A present argument, null included, is always converted, so the fallback covers only
    /// arguments the script left out.
    /// </summary>
    private static int Integer(IReadOnlyList<object?> args, int i, int fallback) => i < args.Count ? Integer(args[i]) : fallback;

    /// <summary>
    /// Returns the fallback when the name is missing or its stored value is empty. The fallback is
    /// returned as it is, never normalized. A non-empty value goes through NormalizeVariable only
    /// when scope.normalize is set, with the fallback passed along. For example, with values {"x":
    /// ""} and fallback "0", reading "x" gives "0". Whether names match ignoring case depends on
    /// the comparer of the dictionary passed in.
    /// </summary>
    private static string VariableValue(IReadOnlyDictionary<string, string> values, ref VariableScope scope)
    {
        if (!values.TryGetValue(scope.name, out var raw) || raw.Length == 0) return scope.fallback;

        return scope.normalize ? NormalizeVariable(raw, scope.fallback) : raw;
    }

    /// <summary>
    /// Reads the context value stored under "database:firstFailure:" followed by the name, such as
    /// "database:firstFailure:ExecSQL". With no entry, the lookup's default is returned.
    /// </summary>
    private static string FirstFailure(string name, ref FailureScope scope) => scope.context.HostValues.GetValueOrDefault("database:firstFailure:" + name);

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, spaces or separators. "42" gives 42,
    /// while "-1", " 5", an absent value or a number beyond int.MaxValue all give 0.
    /// </summary>
    private static int FirstFailureNumber(string name, ref FailureScope scope) => int.TryParse(FirstFailure(name, ref scope), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : 0;

    /// <summary>
    /// The column's declared type from the header decides the result. Any type name containing
    /// "int" in any case, such as "int(11)" or "BIGINT", gets Unix seconds. A column missing from
    /// the header is treated as "" and keeps the DateTime. The DateTimeOffset constructor treats a
    /// Local or Unspecified DateTime as local time, so the seconds depend on the server's time zone
    /// for such values.
    /// </summary>
    private static object HeaderDateValue(string column, DateTime value, ref HeaderScope scope) => scope.headers.GetValueOrDefault(column, "").Contains("int", StringComparison.OrdinalIgnoreCase) ? new DateTimeOffset(value).ToUnixTimeSeconds() : value;

    /// <summary>
    /// Unlike HeaderDateValue and TableValue, this reads scope.columns by indexer, so a column
    /// missing from the dictionary throws KeyNotFoundException instead of falling back to the
    /// DateTime.
    /// </summary>
    private static object ColumnDateValue(string column, DateTime value, ref ColumnScope scope) => scope.columns[column].Contains("int", StringComparison.OrdinalIgnoreCase) ? new DateTimeOffset(value).ToUnixTimeSeconds() : value;
    /// <summary>
    /// A date for a column of the table: a column whose type contains "int" (a Unix time column)
    /// receives Unix seconds, any other column, or one the table lacks, the DateTime.
    /// </summary>
    private static object TableValue(IReadOnlyDictionary<string, string> columns, string column, DateTime value) => columns.GetValueOrDefault(column, "").Contains("int", StringComparison.OrdinalIgnoreCase) ? new DateTimeOffset(value).ToUnixTimeSeconds() : value;

    // The captured state of the helpers above: the script's arguments, a variable read with its
    // fallback, the context that holds the first failures, and a table's header and column types.
    private struct ArgumentScope { public IReadOnlyList<object?> args; }
    /// <summary>
    /// Used by VariableValue: name is the key looked up, fallback covers a missing or empty value,
    /// and normalize chooses whether NormalizeVariable is applied.
    /// </summary>
    private struct VariableScope { public string name; public string fallback; public bool normalize; }
    /// <summary>
    /// The helpers here read only HostValues from the context, through FirstFailure and
    /// FirstFailureNumber.
    /// </summary>
    private struct FailureScope { public PascalExecutionContext context; }
    private struct HeaderScope { public IReadOnlyDictionary<string, string> headers; }
    private struct ColumnScope { public IReadOnlyDictionary<string, string> columns; }
}
