using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    /// <summary>
    /// Deserializing JSON that carries a property not declared here throws instead of dropping it,
    /// so a misspelled argument from the model fails loudly rather than being silently ignored.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    sealed record SourceRequest(string Module, string Menu, string Item, string? Query, int? Limit, int? Offset, string? RecordId, string? Mode, Dictionary<string, string>? Values, Guid? RequestId, string? Version);

    /// <summary>
    /// Command is fixed at construction; Answer and ExpiresAt are set afterwards.
    /// </summary>
    sealed class TaskSubmission(string command)
    {
        public string Command { get; } = command;
        public object? Answer { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    /// <summary>
    /// OutcomeUnknown defaults to false, so only callers that pass it mark a write whose result
    /// could not be confirmed.
    /// </summary>
    sealed record DocumentWrite(string? Id, string Text, bool OutcomeUnknown = false,
        string? Number = null, AssistantFormInteraction? Interaction = null,
        IReadOnlyList<PascalMessage>? Messages = null);
}
