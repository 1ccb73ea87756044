namespace RalroRen.Web.Navigation;

using System.Text.Json.Serialization;

/// <summary>
/// Jedna regula podswietlania rekordow w widoku – warunek
/// (<see cref="Left"/> + <see cref="Operator"/> + <see cref="Right"/>)
/// oraz kolory i style nakladane na pasujace rekordy.
/// </summary>
/// <param name="Id">Nazwa bloku z pliku schematu – niepowtarzalny identyfikator reguly.</param>
/// <param name="Field">Nazwa pola podstawowego.</param>
/// <param name="Supported">Czy silnik rozpoznal ten fragment.</param>
/// <param name="UnsupportedReason">Opcjonalny komunikat, dlaczego fragment nie jest obslugiwany.</param>
/// <param name="Left">Lewy operand porownania.</param>
/// <param name="Operator">Operator porownania.</param>
/// <param name="Right">Prawy operand porownania lub null.</param>
/// <param name="Color">Kolor napisu (atrybut KOL) lub null.</param>
/// <param name="Background">Tlo (atrybut TLO) lub null.</param>
/// <param name="FieldColor">Kolor napisu dodatkowy (FKOL) lub null.</param>
/// <param name="FieldBackground">Tlo dodatkowe (FTLO) lub null.</param>
/// <param name="Style">Style dodatkowe (atrybut STYL) lub null.</param>
/// <param name="FieldStyle">Style dodatkowe (FSTYL) lub null.</param>
/// <param name="Caption">Alternatywna reprezentacja wyrazenia (atrybut NAPIS) lub null.</param>
/// <param name="Highlight">Podswietlenie wyrazenia (WYZN) lub null.</param>
/// <param name="HighlightColor">Kolor podświetlonej części (ZKOL) lub null.</param>
/// <param name="HighlightBackground">Tło podświetlonej części (ZTLO) lub null.</param>
public sealed record NavigationRule(
    string Id,
    string Field,
    bool Supported,
    string? UnsupportedReason,
    NavigationRuleOperand? Left,
    string Operator,
    NavigationRuleOperand? Right,
    string? Color,
    string? Background,
    string? FieldColor,
    string? FieldBackground,
    IReadOnlyList<string>? Style,
    IReadOnlyList<string>? FieldStyle,
    string? Caption,
    string? Highlight,
    string? HighlightColor,
    string? HighlightBackground)
{
    /// <summary>
    /// Conditions is left out of JSON output and starts as an empty array, so readers can enumerate
    /// it without a null check unless an initializer sets it to null. Record equality compares this
    /// list by reference, so two rules with the same conditions in different list instances are not
    /// equal.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<NavigationCondition> Conditions { get; init; } = Array.Empty<NavigationCondition>();
    /// <summary>
    /// The optional settings below are init-only and stay outside the positional constructor, so
    /// callers set them with an object initializer or a with-expression. Each one is null (or
    /// false) when not given.
    /// </summary>
    public string? ColorFrom { get; init; }
    public string? ColorTo { get; init; }
    /// <summary>
    /// The range bounds are nullable, so an absent bound stays distinct from zero.
    /// </summary>
    public int? ValueFrom { get; init; }
    public int? ValueTo { get; init; }
    public bool DaysToEnd { get; init; }
    /// <summary>
    /// MatchNull defaults to false when not set.
    /// </summary>
    public bool MatchNull { get; init; }
    public int? FieldSize { get; init; }
    public int? LineHeightPx { get; init; }
}
