/*
 * Splits Pascal text into PascalStringList objects, which the caller passes in and which are
 * filled through dynamic Clear and Add calls. Split fills one list with tokens. SplitParameters
 * fills two parallel lists with names and values from name=value tokens. Parameter reads those two
 * lists back by name.
 */
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;
public static class LegacyPascalStrings{
/// <summary>
/// The size check runs before Clear, so text that is too large leaves the caller's list unchanged.
/// </summary>
public static string Split(IReadOnlyList<object?> arguments){var output=List(arguments[0]);var text=PascalDatabaseHost.Text(arguments[1]);var separator=PascalDatabaseHost.Text(arguments[2]);var keepEmpty=Boolean(arguments[3]);CheckSize(text,separator);output.InvokeMember("Clear",[]);foreach(var token in Tokens(text,separator,keepEmpty))output.InvokeMember("Add",[token]);return "";}
/// <summary>
/// Only a name that has '=' is lowercased; a token without '=' is kept as the name and gets an
/// empty value. For example, "A=1;b" split on ";" gives names "a","b" and values "1","".
/// </summary>
public static string SplitParameters(IReadOnlyList<object?> arguments){var names=List(arguments[0]);var values=List(arguments[1]);var text=PascalDatabaseHost.Text(arguments[2]);var separator=PascalDatabaseHost.Text(arguments[3]);var keepEmpty=Boolean(arguments[4]);CheckSize(text,separator);names.InvokeMember("Clear",[]);values.InvokeMember("Clear",[]);foreach(var token in Tokens(text,separator,keepEmpty)){var equal=token.IndexOf('=');var name=equal<0 ? token : token[..equal].ToLowerInvariant();var value=equal<0 ? "" : token[(equal+1)..];names.InvokeMember("Add",[name.Trim()]);values.InvokeMember("Add",[value.Trim()]);}return "";}
/// <summary>
/// Matching ignores case on both sides and the first match wins; if nothing matches, the fourth
/// argument is returned.
/// </summary>
public static string Parameter(IReadOnlyList<object?> arguments){var names=List(arguments[0]);var values=List(arguments[1]);var expected=PascalDatabaseHost.Text(arguments[2]).ToLowerInvariant();var count=(decimal)names.GetMember("Count");for(int i=0;i<count;i++)if(((string?)names.GetIndex([i]))!.ToLowerInvariant()==expected)return (string?)values.GetIndex([i])!;return PascalDatabaseHost.Text(arguments[3]);}
/// <summary>
/// With keepEmpty false, "a;;b" on ";" gives "a","b"; with true it gives "a","","b". An empty tail
/// is never yielded, and an empty separator yields the whole text.
/// </summary>
static IEnumerable<string> Tokens(string text,string separator,bool keepEmpty){var start=0;if(separator.Length>0)while(true){var index=text.IndexOf(separator,start,StringComparison.Ordinal);if(index<0)break;if(index>start||keepEmpty)yield return text[start..index];start=index+separator.Length;}if(start<text.Length)yield return text[start..];}
static PascalStringList List(object? value)=>value as PascalStringList??throw PascalDatabaseHost.Failure("Funkcja podziału wymaga rzeczywistej listy TStringList.");
static bool Boolean(object? value)=>value is bool result ? result : throw PascalDatabaseHost.Failure("Opcja zachowania pustych pól wymaga wartości Boolean Pascal.");
static void CheckSize(string text,string separator){if(text.Length>500000 || separator.Length>100)throw PascalDatabaseHost.Failure("Podział tekstu przekracza limit rozmiaru.");}
}
