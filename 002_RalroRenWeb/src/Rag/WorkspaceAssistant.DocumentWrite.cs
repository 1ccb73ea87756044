/*
 * Declares two nested types: a mutable holder that pairs a fixed command with an answer and expiry
 * set later, and an immutable write record.
 */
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
    sealed class TaskSubmission(string command)
    {
        public string Command { get; } = command;
        public object? Answer { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }

    /// <summary>
    /// Only Id, which may be null, and Text must be given; the other values default to false or
    /// null.
    /// </summary>
    sealed record DocumentWrite(string? Id, string Text, bool OutcomeUnknown = false,
        string? Number = null, AssistantFormInteraction? Interaction = null,
        IReadOnlyList<PascalMessage>? Messages = null);
}
