using System.Text.Json.Serialization;

namespace RalroRen.Web.Creator
{
    /// <summary>
    /// Pole definicji modułu.
    /// </summary>
    /// <param name="Id">Identyfikator pola.</param>
    /// <param name="Column">Numer kolumny pola.</param>
    /// <param name="Label">Etykieta pola widoczna w UI.</param>
    /// <param name="Type">Typ logiczny pola.</param>
    /// <param name="Included">Czy pole jest włączone.</param>
    /// <param name="Required">Czy pole jest wymagane.</param>
    /// <param name="Order">Kolejność wizualna pola.</param>
    /// <param name="Visible">Czy pole jest widoczne.</param>
    /// <param name="Archived">Czy pole jest zarchiwizowane.</param>
    /// <param name="Default">Wartość domyślna pola.</param>
    /// <param name="Description">Opis pola.</param>
    /// <param name="Options">Lista opcji pola.</param>
    public sealed record CreatorField(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("column")] int Column,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("included")] bool Included = true,
        [property: JsonPropertyName("required")] bool Required = false,
        [property: JsonPropertyName("order")] int Order = 0,
        [property: JsonPropertyName("visible")] bool Visible = true,
        [property: JsonPropertyName("archived")] bool Archived = false,
        [property: JsonPropertyName("default")] string? Default = null,
        [property: JsonPropertyName("description")] string Description = "",
        [property: JsonPropertyName("options")] string[]? Options = null);

    /// <summary>
    /// Pełna definicja modułu tworzonego w kreatorze.
    /// </summary>
    public sealed record CreatorDefinition(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("icon")] string Icon,
        [property: JsonPropertyName("menuOrder")] int MenuOrder,
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("fields")] CreatorField[] Fields,
        [property: JsonPropertyName("status")] string Status = "published")
    {
        /// <summary>
        /// Applies when the JSON has no "actions" key, so a definition saved without it gets all
        /// four actions; an explicit empty array stays empty and allows none. Each instance gets
        /// its own array, but init only guards the property, so changing an element of it changes
        /// that definition.
        /// </summary>
        [JsonPropertyName("actions")]
        public string[] Actions { get; init; } = ["read", "add", "edit", "archive"];

        /// <summary>
        /// A missing "hooks" key gives an empty array rather than null, so readers can loop over
        /// hooks without a null check. Adding a name to this default would attach that hook to
        /// every definition whose JSON omits the key.
        /// </summary>
        [JsonPropertyName("hooks")]
        public string[] Hooks { get; init; } = [];
    }

    /// <summary>
    /// Zaznaczony zakres arkusza źródłowego.
    /// </summary>
    public sealed record CreatorSelection(
        [property: JsonPropertyName("sheet")] string Sheet,
        [property: JsonPropertyName("headerRow")] int HeaderRow,
        [property: JsonPropertyName("firstRow")] int FirstRow,
        [property: JsonPropertyName("lastRow")] int LastRow,
        [property: JsonPropertyName("firstColumn")] int FirstColumn,
        [property: JsonPropertyName("lastColumn")] int LastColumn,
        [property: JsonPropertyName("numberFormat")] string NumberFormat = "pl",
        [property: JsonPropertyName("dateFormat")] string DateFormat = "iso");
}
