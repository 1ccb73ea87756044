/*
 * Record holding four strings plus two boolean flags, which System.Text.Json leaves out when
 * writing unless they are true.
 */
using System.Text.Json.Serialization;
namespace RalroRen.Web.Forms;
internal sealed record SourceDraftBinding(
    string Identity,
    string Table,
    string Field,
    string Fingerprint)
{
    /// <summary>
    /// When this key is missing from JSON being read, the flag stays false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RequiresSchema { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RetainsStoredRows { get; init; }
}
