/*
 * Describes a request to open a form by module, form key, record and caption; its public tokens
 * and initial page are serialized, while the JsonIgnore internal settings are not.
 */
namespace RalroRen.Web.Forms;

using System.Text.Json.Serialization;

public sealed record FormOpenCommand(
    string Module,
    string FormKey,
    string RecordId,
    string Caption)
{
    [JsonIgnore]
    internal bool InitialScenarioEditor { get; init; }

    [JsonIgnore]
    internal SourceCompanyCreation? CompanyCreation { get; init; }

    [JsonIgnore]
    internal string? ModalValuesIdName { get; init; }

    public string? PasswordToken { get; init; }
    public string? InitialPage { get; init; }
    public string? OpenToken { get; init; }
    public string? ContinuationToken { get; init; }
}
