/*
 * Exposes a database connection to Pascal scripts as a read-only "TDatabase" object. Scripts read
 * a few properties through GetMember and call named operations through InvokeMember. InvokeMember
 * lowercases the name, times the call and dispatches to helpers for queries, scalars, schema
 * checks, options, variables, update stamps, dates and transactions. Most arguments are read by
 * position through Optional and Integer, with a fallback value given at each call. The alias
 * methods instead demand exact argument counts. RebindListPolicy replaces the writeValidator and
 * readTransform fields shared with the rest of the class.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost :
    IPascalHostObject,
    IPascalAsyncHostObject
{
    private static PascalHostMemberSignature Method(string type, int min, int max) => new(type, min, max, true, false, true);

    internal void RebindListPolicy(PascalDatabaseHost next)
    {
        var policy = next.ListPolicy;
        // Rebinding is refused with 409 once setupAuthorization is set, when the new policy is enabled, or when
        // it has no store. This keeps writeValidator and readTransform from being swapped while a list profile is in
        // use.
        if (setupAuthorization is not null || policy.Enabled || policy.Store is null)
            throw new ApiException(409, "list_input_profile_changed", "Zmienił się profil zapisu źródłowej listy.");
        // Both values come from the other host's policy, not this host's own ListPolicy.
        writeValidator = policy.Store;
        readTransform = policy.Normalise;
    }

    public string PascalType => "TDatabase";

    public object? GetMember(string name)
    {
        // Property names match case-insensitively. Any protocol other than "MSSQL" is reported as
        // "mysql". "connected" assumes connection is already assigned.
        return name.ToLowerInvariant() switch
        {
            "protocol" => info.Protocol == "MSSQL" ? "mssql" : "mysql",
            "database" => info.Database,
            "login" => info.Username,
            "connected" => connection!.State == ConnectionState.Open,
            "serverversion" => info.ServerVersion,
            _ => throw Failure("Nieobsługiwana właściwość BinDB: " + name)
        };
    }

    /// <summary>
    /// Writing a property and indexing in either direction always throw, so scripts can only read
    /// properties and call methods.
    /// </summary>
    public void SetMember(string name, object? value) => throw Failure("Właściwość BinDB jest tylko do odczytu.");
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw Failure("BinDB nie ma indeksatora.");
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure("BinDB nie ma indeksatora.");

    /// <summary>
    /// The trace name uses the lowercased member name, so "ExecSQL" is recorded as
    /// "pascal.db.execsql". The using declaration ends the measurement whether the call returns or
    /// throws.
    /// </summary>
    public object? InvokeMember(string name, params IReadOnlyList<object?> args)
    {
        using var trace = OperationTrace.Measure("pascal.db." + name.ToLowerInvariant());
        // For gettable, a positive third argument is passed to Query first and the second argument
        // follows it. Otherwise the second argument goes first and 0 follows. GetTable(sql, 10,
        // 50) becomes Query(sql, 50, 10), and GetTable(sql, 20) becomes Query(sql, 20, 0).
        // Countsql uses default "0" and converts the scalar to an integer. Rowexists is true when
        // a one-row id query with the given condition is not at End. Addslashes turns NUL into a
        // space, doubles backslashes, then doubles single quotes, so O'Brien becomes O''Brien.
        return name.ToLowerInvariant() switch
        {
            "getusername" => SourceUserName(Optional(args, 0, "")),
            "clearthumbnails" => ClearLocalThumbnails(),
            "frebuildfoto" => InvalidateLocalThumbnail("dk_magazyn", Optional(args, 0, ""), Optional(args, 0, "") == "0"),
            "rebuildfoto" => InvalidateLocalThumbnail(Optional(args, 0, ""), Optional(args, 2, ""), false),
            "gettable" => Query(Optional(args, 0, ""), Integer(args, 2, 0) > 0 ? Integer(args, 2, 0) : Integer(args, 1, 0), Integer(args, 2, 0) > 0 ? Integer(args, 1, 0) : 0),
            "getansivalue" or "getvalue" => Scalar(Optional(args, 0, ""), Optional(args, 1, ""), Integer(args, 2, 0)),
            "getvalue3" => NativeScalarAlias(args),
            "execsql" => Execute(Optional(args, 0, "")),
            "deleterow" => DeleteSourceRow(args),
            "countsql" => Integer(Scalar(Optional(args, 0, ""), "0", 0), 0),
            "rowtoxml" => RowToXml(Optional(args, 0, "")),
            "tableexists" => TableExists(Optional(args, 0, "")),
            "moduleexists" => SourceModuleExists(args),
            "fieldexists" => Columns(Optional(args, 1, "")).ContainsKey(Optional(args, 0, "")),
            "fieldtype" => Columns(Optional(args, 1, "")).GetValueOrDefault(Optional(args, 0, ""), ""),
            "changecolumntype" => VerifyColumnType(Optional(args, 0, ""), Optional(args, 1, ""), Optional(args, 2, "")),
            "resetrowstatus" => ResetRowStatus(),
            "rowexists" => !Query("SELECT id FROM " + Identifier(Optional(args, 0, "")) + Where(Optional(args, 1, "")), 1, 0).End,
            "addslashes" => Optional(args, 0, "").Replace("\0", " ").Replace("\\", "\\\\").Replace("'", "''"),
            "adddate" => AddSourceDate(args, false),
            "adddatetime" => AddSourceDate(args, true),
            "adddates" => NativeStringDateAlias(args),
            "insert" => new PascalInsertObject(this, Optional(args, 0, ""), Optional(args, 1, "id")),
            "duplicaterow" => DuplicateRow(Optional(args, 0, ""), Optional(args, 1, "")),
            "getoptions" => GetOptions(Optional(args, 0, ""), Optional(args, 1, "")),
            "setoptions" => SetSourceOption(Optional(args, 0, ""), Optional(args, 1, ""), false),
            "createoptions" => SetSourceOption(Optional(args, 0, ""), Optional(args, 1, ""), true),
            "getvariable" => GetVariable(Optional(args, 0, ""), Optional(args, 1, ""), true),
            "getupdate" => GetUpdate(Optional(args, 0, ""), Integer(args, 1, 0)),
            "setvariable" => SetSourceVariable(Optional(args, 0, ""), Optional(args, 1, "")),
            "createvariable" => CreateSourceVariable(Optional(args, 0, ""), Optional(args, 1, ""), Optional(args, 2, ""), Optional(args, 3, ""), Optional(args, 4, "")),
            "setupdate" => SetUpdate(Optional(args, 0, ""), context.LocalNow().ToString(PrestaOrderDateFormat, CultureInfo.InvariantCulture)),
            "setupdateval" or "setupdatetime" => SetUpdate(Optional(args, 0, ""), Optional(args, 1, "")),
            "getupdateval" => TableExists("dk_updates") ? ParameterScalar("SELECT data FROM " + Identifier("dk_updates") + " WHERE nazwa=@name LIMIT 1", "", ("@name", (object)Optional(args, 0, ""))) : "",
            "starttransaction" => StartSourceTransaction(),
            "committransaction" => CommitSourceTransaction(),
            "rollback" => RollbackSourceTransaction(),
            "intransaction" => transaction is not null,
            _ => throw Failure("Nieobsługiwana metoda BinDB: " + name)
        };
    }

    private string NativeScalarAlias(IReadOnlyList<object?> arguments)
    {
        // Unlike getvalue, which fills missing arguments with fallbacks, this alias requires
        // exactly SQL, default value and field number.
        if (arguments.Count != 3) throw Failure("GetValue3 wymaga SQL, wartości domyślnej i numeru pola.");
        int fieldNumber;
        try
        {
            // Numbers and numeric strings convert, so "2" gives 2. "x" raises FormatException, and
            // a value above Int32 range raises OverflowException. Both, along with
            // InvalidCastException, become a script failure.
            fieldNumber = Convert.ToInt32(arguments[2], CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            throw Failure("GetValue3 wymaga numeru pola typu Integer.");
        }
        return Scalar(Text(arguments[0]), Text(arguments[1]), fieldNumber);
    }

    private static string NativeStringDateAlias(IReadOnlyList<object?> arguments)
    {
        if (arguments.Count != 1) throw Failure("AddDateS wymaga jednej daty tekstowej.");
        // The argument is wrapped as text in a one-element list, so AddSourceDate takes its string
        // path and returns the NowText form.
        return AddSourceDate(new object?[] { Text(arguments[0]) }, false);
    }

    private static string AddSourceDate(IReadOnlyList<object?> arguments, bool includeTime)
    {
        // AddDateTime accepts exactly one argument, and AddDate accepts one or two.
        if (arguments.Count < 1 || arguments.Count > (includeTime ? 1 : 2))
            throw Failure("Niepoprawna liczba argumentów AddDate/AddDateTime.");
        // A string passed to AddDateTime is returned unchanged, without any parsing.
        if (includeTime && arguments[0] is string raw) return raw;
        var parsed = PascalDates.Convert(arguments[0]);
        if (includeTime) return PascalDates.NowText(parsed);
        // A string argument gives the NowText form unless a second argument equals "date". A
        // non-string argument, or the "date" flag, gives the DateText form.
        return arguments[0] is string && (arguments.Count == 1 || Text(arguments[1]) != "date")
            ? PascalDates.NowText(parsed)
            : PascalDates.DateText(parsed);
    }
}
