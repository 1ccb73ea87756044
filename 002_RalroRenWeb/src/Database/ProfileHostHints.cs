/*
 * Answers a script that builds host suggestions from local profiles. Read serves a single GetTable
 * call carrying the host-history query with a 50-row limit and offset 0; it builds the rows by
 * grouping profile hosts by count. SetOptions takes a %list% string and stores the filtered hosts
 * in Options, which start as just localhost. Field and Escape are host objects that each allow
 * exactly one operation, SelStart = 999 and AddSlashes(""). Anything else throws a 422
 * ApiException.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

// Odtwarza dokładnie raport historii Host oraz %list% dla widocznego pola host.
internal sealed class ProfileHostHints
{
    private const string HostQuery = """
SELECT count(id) as ILE, cast(host as char) as host FROM ( SELECT id, cast(host as char) as host, cast(host as char)
FROM db_connections WHERE 1=1 AND cast(host as char) <>'' AND cast(host as char ) like '%'
AND cast(host as char ) <>'' AND cast(host as char ) NOT like '<![CDATA%' ORDER BY ID DESC LIMIT 1000 )
AS tabela WHERE 1=1 GROUP BY cast(host as char) ORDER BY ile DESC
""";
    /// <summary>
    /// Normalised once, so each Read only normalises the incoming text before comparing.
    /// </summary>
    private static readonly string NormalizedHostQuery = Normalize(HostQuery);
    private readonly IReadOnlyList<DatabaseProfile> _profiles;
    public ProfileHostHints(IReadOnlyList<DatabaseProfile> profiles)
    {
        _profiles = profiles;
        Field = new HintObject("TProfileHostField");
        Escape = new HintObject("TDatabase");
        Options = ["localhost"];
    }
    internal IPascalHostObject Field { get; }
    internal IPascalHostObject Escape { get; }
    internal IReadOnlyList<string> Options { get; private set; }
    internal object? Read(string name, IReadOnlyList<object?> args)
    {
        // Arguments must be the query (matched case-insensitively once whitespace runs are
        // collapsed), then "50" and "0".
        if (!name.Equals("GetTable", StringComparison.OrdinalIgnoreCase) || args.Count != 3 ||
            Text(args[1]) != "50" || Text(args[2]) != "0" ||
            !Normalize(Text(args[0])).Equals(NormalizedHostQuery, StringComparison.OrdinalIgnoreCase))
            throw Unsupported();
        // Hosts are grouped case-sensitively, sorted by count descending and then by ordinal host
        // name, and limited to 50 groups. For example, hosts a, a, b give rows ["2","a"] and
        // ["1","b"].
        var rows = _profiles.Where(profile => ValidHost(profile.Host)).GroupBy(profile => profile.Host, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal)
            .Take(50).Select(group => new[] { group.Count().ToString(CultureInfo.InvariantCulture), group.Key }).ToArray();
        return new PascalTableObject(["ILE", "host"], rows, HostQuery, null, false);
    }
    internal void SetOptions(string value)
    {
        // The "%list%" prefix is six characters, which value[6..] strips. Input over 16000
        // characters is refused.
        if (!value.StartsWith("%list%", StringComparison.Ordinal) || value.Length > 16000) throw Unsupported();
        // Empty entries and invalid hosts are dropped, and duplicates are removed ignoring case,
        // keeping at most 53. For example, "%list%db1|localhost||DB1" gives ["db1","localhost"].
        Options = value[6..].Split('|', StringSplitOptions.RemoveEmptyEntries).Where(ValidHost)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(53).ToArray();
    }
    /// <summary>
    /// A host must be 1 to 255 characters long and be recognised by Uri.CheckHostName as a DNS name
    /// or an IP address.
    /// </summary>
    private static bool ValidHost(string host) => host.Length is > 0 and <= 255 &&
        Uri.CheckHostName(host) != UriHostNameType.Unknown;
    private static string Normalize(string query) => Regex.Replace(query.Trim(), @"\s+", " ");
    private static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    private static ApiException Unsupported() => new(
        422,
        "profile_host_hints_scope",
        "Skrypt może odczytać tylko historię nazw serwerów z lokalnych profili.");
    /// <summary>
    /// The type string picks the single operation the object allows.
    /// </summary>
    private sealed class HintObject(string type) : IPascalHostObject
    {
        public string PascalType => type;
        public object InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (type != "TDatabase" || !name.Equals("AddSlashes", StringComparison.OrdinalIgnoreCase) ||
                args.Count != 1 || Text(args[0]).Length != 0) throw Unsupported();
            return "";
        }
        public void SetMember(string name, object? value)
        {
            if (type != "TProfileHostField" || !name.Equals("SelStart", StringComparison.OrdinalIgnoreCase) ||
                Text(value) != "999")
                throw Unsupported();
        }
        public object GetMember(string name) => throw Unsupported();
        public object GetIndex(IReadOnlyList<object?> indexes) => throw Unsupported();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Unsupported();
    }
}
