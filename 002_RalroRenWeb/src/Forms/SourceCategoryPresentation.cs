namespace RalroRen.Web.Forms;

/// <summary>Normalizuje tryb kategorii źródła i filtruje pola formularza według tego trybu.</summary>
public static class SourceCategoryPresentation
{
    /// <summary>Zwraca wyłącznie tryby widoczne w source-form legacy.</summary>
    public static string Normalize(string? value) => value?.ToLowerInvariant() switch
    {
        "true" or "1" => "true",
        "integration" => "integration",
        _ => "false",
    };
    /// <summary>Utrzymuje nazwę, kolejność i opis we wszystkich trybach, URL/ukrycie poza trybem false, a pozostałe pola tylko w trybie integracji.</summary>
    public static CategoryState Apply(CategoryState state, string? value)
    {
        // A null mode leaves all fields, unlike an unknown mode, which normalizes to "false".
        if (value is null) return state;
        string mode = Normalize(value);
        return state with
        {
            Fields = state.Fields.Where(field => Level(field.Name) switch
            {
                0 => true,
                1 => mode != "false",
                _ => mode == "integration",
            }).ToArray(),
        };
    }
    /// <summary>
    /// Any field name not listed here falls to level 2.
    /// </summary>
    private static int Level(string name) => name switch
    {
        "nazwa" or "kolejnosc" or "opis" => 0,
        "url" or "ukryj" => 1,
        _ => 2,
    };
}
