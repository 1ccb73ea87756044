/*
 * Builds the fixed list of tools that the assistant exposes, each with a JSON input schema and
 * behaviour hints. The list is made from three sources: the `Contract` records, explicitly
 * described tools, and the module source tools. `Tools` carries every entry, while `StandardTools`
 * keeps only the contracts that are not developer-only. `Contract.Bind` checks incoming arguments
 * against the same limits that `Contract.Describe` writes into the schema, so the advertised
 * schema and the runtime checks stay in step.
 */
using System.Text.Json;
using RalroRen.Web.Attachments;
using ModelContextProtocol.Protocol;

namespace RalroRen.Web.Rag;

public static class McpCatalog
{
    public const string Protocol = "2025-11-25";
    public const string StatelessProtocol = "2026-07-28";
    /// <summary>
    /// Each contract's `Required` list may only hold names known to `MaxLength`. Any other name
    /// makes both `Describe` and `Bind` throw `ArgumentException`.
    /// </summary>
    private static readonly Contract[] Contracts =
    [
        new(Kind.Modules, "rag_modules", "Dostępne moduły Sprawy i stan indeksu."),
        new(Kind.Attachments, "case_attachments", "Metadane dozwolonych załączników wskazanej sprawy.",
            "module", "formKey", "recordId"),
        new(Kind.Search, "rag_search", "Fragmenty RAG jednej sprawy. Zapytanie trafia do skonfigurowanego generatora embeddingów.",
            "module", "formKey", "recordId", "query"),
        new(Kind.JobStatus, "rag_job_status", "Stan zapisanej kolejki, bez uruchamiania indeksacji.")
    ];
    /// <summary>
    /// Static initializers run in text order, so every tool used by `Tools` and `StandardTools`
    /// must be declared above them. Otherwise those arrays would capture null entries.
    /// </summary>
    internal static readonly Tool PrepareDocument = Describe(
        "prepare_document",
        "Przygotuj jeden nowy dokument do otwarcia w formularzu Meteoryta. Użyj danych podanych przez użytkownika.",
        AssistantDocuments.Parameters, false);
    internal static readonly Tool SearchRecords = Describe(
        "search_records",
        "Wyszukaj istniejące rekordy Meteoryta. Wyniki są od najnowszej daty. Ostatnia wizyta pojazdu to zlecenie_warsztatowe z filtrem registration i limitem 1. Numer faktury podaj w number.",
        AssistantRecordRead.Parameters("search_records"));
    internal static readonly Tool AnalyzeRecords = Describe(
        "analyze_records",
        "Policz rekordy lub oblicz wartość brutto w bazie dla podanego zakresu. Możesz grupować według miesiąca lub oddziału. Urobek określ jako liczbę zleceń lub ich wartość brutto, zgodnie z poleceniem.",
        AssistantRecordRead.Parameters("analyze_records"));
    internal static readonly Tool ReadDocumentItems = Describe(
        "read_document_items",
        "Odczytaj zapisane pozycje jednego dokumentu, w tym produkty, usługi i robociznę. Podaj recordId z search_records lub dokładny numer. Możesz pobierać kolejne strony przez offset.",
        AssistantRecordRead.Parameters("read_document_items"));
    /// <summary>
    /// Passing `readOnly: false` sets both the read-only and idempotent hints to false. This marks
    /// the tool as a write.
    /// </summary>
    internal static readonly Tool SaveProductionOrder = Describe(
        "save_production_order",
        "Zapisz nowe zlecenie produkcyjne w statusie Niezrealizowane. Użyj tylko na wyraźne polecenie zapisu. Podaj przedmiot oraz dane klienta. Przy ponowieniu wyślij to samo requestId.",
        AssistantDocuments.ProductionSaveParameters, false, false);
    internal const string ReplyToForm = "reply_to_form";
    internal const string ReadFormChoices = "read_form_choices";
    /// <summary>
    /// The schema for this tool is inline, not built by `Contract`. Only `token` is required, and
    /// unknown properties are rejected.
    /// </summary>
    private static readonly Tool FormReply = Describe(
        ReplyToForm,
        "Przekaż odpowiedź użytkownika na oczekujące pytanie formularza. Przed wysłaniem pokaż mu pytanie i uzyskaj odpowiedź.",
        new
        {
            type = "object",
            properties = new Dictionary<string, object?>
            {
                ["token"] = new { type = "string" },
                ["choice"] = new { type = "integer" },
                ["text"] = new { type = "string" },
                ["confirm"] = new { type = "boolean" },
                ["requestId"] = new { type = "string" },
                ["version"] = new { type = "integer" }
            },
            required = new[] { "token" },
            additionalProperties = false
        }, false, false);
    private static readonly Tool FormChoices = Describe(
        ReadFormChoices, "Odczytaj listę wyboru z pytania formularza.",
        new
        {
            type = "object",
            properties = new Dictionary<string, object?>
            {
                ["token"] = new { type = "string" },
                ["requestId"] = new { type = "string" },
                ["offset"] = new { type = "integer" },
                ["limit"] = new { type = "integer" }
            },
            required = new[] { "token" },
            additionalProperties = false
        }, false);
    /// <summary>
    /// These tools come from `WorkspaceAssistant` and are appended to both tool lists unchanged.
    /// </summary>
    internal static readonly Tool[] ModuleSources =
        WorkspaceAssistant.DescribeSourceTools();
    /// <summary>
    /// Holds every contract tool, including developer-only ones, followed by the explicitly
    /// described tools.
    /// </summary>
    public static readonly Tool[] Tools =
    [
        .. Contracts.Select(contract => contract.Describe()),
        PrepareDocument,
        SearchRecords,
        AnalyzeRecords,
        ReadDocumentItems,
        SaveProductionOrder,
        FormReply,
        FormChoices,
        .. ModuleSources
    ];
    /// <summary>
    /// Because `DeveloperOnly` is true for every kind except `Attachments`, the only contract tool
    /// kept here is `case_attachments`.
    /// </summary>
    internal static readonly Tool[] StandardTools = [
        .. Contracts.Where(contract => !contract.DeveloperOnly)
            .Select(contract => contract.Describe()),
        PrepareDocument, SearchRecords, AnalyzeRecords,
        ReadDocumentItems, SaveProductionOrder, FormReply, FormChoices, .. ModuleSources
    ];
    /// <summary>
    /// These name arrays are computed once from the tool lists above, so they must stay declared
    /// after those lists.
    /// </summary>
    internal static readonly string[] Names = Tools.Select(tool => tool.Name).ToArray();
    internal static readonly string[] StandardNames =
        StandardTools.Select(tool => tool.Name).ToArray();

    /// <summary>
    /// Looks up only the `Contracts` entries by exact, case-sensitive name. It returns null for the
    /// explicitly described tools and for the module source tools.
    /// </summary>
    internal static Contract? Find(string name) =>
        Contracts.FirstOrDefault(tool => tool.Name == name);

    /// <summary>
    /// The `readOnly` flag drives both the read-only and idempotent hints. The destructive hint is
    /// always false. `parameters` is serialized as-is to form the input schema.
    /// </summary>
    internal static Tool Describe(
        string name,
        string description,
        object parameters,
        bool openWorld = false,
        bool readOnly = true) => new()
    {
        Name = name,
        Description = description,
        InputSchema = JsonSerializer.SerializeToElement(parameters),
        Annotations = new ToolAnnotations
        {
            ReadOnlyHint = readOnly,
            DestructiveHint = false,
            IdempotentHint = readOnly,
            OpenWorldHint = openWorld
        }
    };

    internal enum Kind { Modules, Attachments, Search, JobStatus }

    /// <summary>
    /// Links a contract kind to its tool name and the argument names it requires. Every argument is
    /// a string.
    /// </summary>
    internal sealed record Contract(Kind Type, string Name, string Description, params string[] Required)
    {
        internal bool DeveloperOnly => Type != Kind.Attachments;
        /// <summary>
        /// These are the maximum lengths used in both the schema and `Bind`. The 19 for `recordId`
        /// matches the 1+18 digits allowed by its regex pattern.
        /// </summary>
        private static int MaxLength(string name) => name switch
        {
            "module" => 128,
            "formKey" => 256,
            "recordId" => 19,
            "query" => 2000,
            _ => throw new ArgumentException()
        };
        internal Tool Describe()
        {
            // `recordId` gets a digit pattern instead of length limits. `ToDictionary` would throw
            // if `Required` held a name twice.
            var properties = Required.ToDictionary(
                name => name,
                name => name == "recordId"
                    ? (object)new { type = "string", pattern = "^[1-9][0-9]{0,18}$" }
                    : new { type = "string", minLength = 1, maxLength = MaxLength(name) });
            // Every required name is listed as required, so a partial argument set fails schema
            // validation. Only the search contract is marked open-world.
            return McpCatalog.Describe(
                Name, Description, new
                {
                    type = "object",
                    properties,
                    required = Required,
                    additionalProperties = false
                }, openWorld: Type == Kind.Search);
        }

        /// <summary>
        /// Returns the attachment target and the optional query, or (null, null) for contracts that
        /// take no arguments. Any invalid input throws `ArgumentException`.
        /// </summary>
        internal (AttachmentTarget? Target, string? Query) Bind(JsonElement arguments)
        {
            // A missing arguments element is accepted only when nothing is required.
            if (arguments.ValueKind == JsonValueKind.Undefined && Required.Length == 0)
                return (null, null);
            if (arguments.ValueKind != JsonValueKind.Object)
                throw new ArgumentException();
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var property in arguments.EnumerateObject())
            {
                // Rejects unknown names, non-string values, blank values, values over the length
                // limit, and repeated keys. For example, a 2001-character query fails.
                if (!Required.Contains(property.Name) ||
                    property.Value.ValueKind != JsonValueKind.String ||
                    property.Value.GetString() is not { } value ||
                    string.IsNullOrWhiteSpace(value) || value.Length > MaxLength(property.Name) ||
                    !values.TryAdd(property.Name, value)) throw new ArgumentException();
            }
            // Since every accepted key is a distinct required name, an equal count means all
            // required arguments were present.
            if (values.Count != Required.Length)
                throw new ArgumentException();
            // This is reached for a contract with no required arguments that received an empty
            // object.
            if (values.Count == 0) return (null, null);
            var record = values["recordId"];
            // This repeats the schema pattern, because the schema alone is not enforced here. For
            // example, "0123" and "12a" throw, while "123" passes.
            if (record[0] == '0' || record.Any(c => !char.IsAsciiDigit(c)))
                throw new ArgumentException();
            // For contracts without `query`, `GetValueOrDefault` yields null.
            return (new AttachmentTarget(values["module"], values["formKey"], record),
                values.GetValueOrDefault("query"));
        }
    }
}
