/*
 * Declares immutable records for module designs, import job progress, paged row results, payloads
 * and caller identity, plus one shared JSON helper. Writing and reading both use the same options,
 * so unknown properties are rejected when parsing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
namespace RalroRen.Web.Creator;
public sealed record CreatorDesign(
    string Scope,
    int Version,
    string Name,
    string Description,
    string Icon,
    int MenuOrder,
    CreatorField[] Fields);
public sealed record CreatorJob(
    string Id,
    string State,
    string ModuleId,
    int Imported,
    int Total,
    string? Error = null);
public sealed record CreatorRows(
    string[] Columns,
    string[][] Rows,
    int Limit,
    int Offset,
    bool HasMore,
    Dictionary<string, string> Versions);
internal sealed record CreatorPayload(
    CreatorDefinition Definition,
    Dictionary<string, string>[] Rows,
    CreatorValidation Validation);
internal sealed record CreatorIdentity(
    string Scope,
    string UserId,
    bool Administrator,
    string Database,
    string Binding);
internal static class CreatorJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; Disallow makes
    /// deserialization throw JsonException when the input holds a property the target type lacks.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    internal static string Write<T>(T value)
    {
        return JsonSerializer.Serialize(value, Options);
    }
    internal static T Read<T>(string value)
    {
        // A literal JSON null deserializes to null and becomes a 422 ApiException; malformed or
        // unmapped input throws JsonException instead.
        return JsonSerializer.Deserialize<T>(value, Options)
            ?? throw new ApiException(
                422,
                "creator_definition",
                "Nie można odczytać definicji modułu.");
    }
}
