using System.Text.RegularExpressions;
namespace RalroRen.Web.Database;

/// <summary>SQL that reads one key of a JSON text column in MySQL.</summary>
internal static partial class MySqlSourceJson
{
    // For example ("nazwa", "module") gives JSON_UNQUOTE(JSON_EXTRACT(`nazwa`,'$.module')). The key
    // is written into the path, so only plain identifiers are taken.
    internal static string JsonColumnSql(string column, string key) => JsonKey().IsMatch(key)
        ? $"JSON_UNQUOTE(JSON_EXTRACT({DatabaseSession.Identifier(column)},'$.{key}'))"
        : throw new ArgumentException("Niepoprawny klucz JSON.", nameof(key));

    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex JsonKey();
}
