/*
 * Turns chat history into prompt text and checks model answers against their sources. History
 * replaces each [n] in assistant messages with that message's n-th cited file name and attachment
 * id. RequireCitations throws a 502 ApiException when an answer that has sources lacks valid
 * citations.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;

namespace RalroRen.Web.Rag;

internal static class RagPrompt
{
    private static readonly Regex Citation = new(@"\[(\d+)\]", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>
    /// Citations are 1-based, so [2] maps to Sources[1]; out-of-range or unparsable numbers get a
    /// generic unknown-source note instead.
    /// </summary>
    internal static string History(IEnumerable<RagChatMessage> messages) => string.Join("\n", messages.Select(message =>
        message.Role + ": " + (message.Role == "assistant"
            ? Citation.Replace(message.Content, new MatchEvaluator(match =>
                int.TryParse(match.Groups[1].Value, out var number)
                && number >= 1 && number <= message.Sources.Count
                ? "(wcześniej cytowany plik " + JsonSerializer.Serialize(message.Sources[number - 1].Name)
                + ", załącznik " + message.Sources[number - 1].AttachmentId + ")"
                : "(nieustalone wcześniejsze źródło)"))
            : message.Content)));

    internal static void RequireCitations(string answer, int sourceCount)
    {
        // With no sources, any answer is accepted, even one without citations.
        if (sourceCount == 0) return;
        var citations = Citation.Matches(answer);
        if (citations.Count == 0 || citations.Any(citation =>
            !int.TryParse(citation.Groups[1].Value, out var number) || number < 1 || number > sourceCount))
            throw new ApiException(502, "rag_answer_sources",
                "Model nie podał poprawnych odwołań [1], [2] do dokumentów. Odpowiedź nie została zapisana. Ponów pytanie lub wybierz inny model.");
    }
}
