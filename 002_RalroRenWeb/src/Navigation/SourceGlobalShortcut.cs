using RalroRen.Web.Modules;
namespace RalroRen.Web.Navigation;

/// <summary>Skrót z lokalnego źródła grupy Global.</summary>
/// <param name="Key">Klucz skrótu.</param>
/// <param name="Caption">Nazwa takim dokładnie tekstem z XML-a.</param>
/// <param name="Shortcut">Surowa kombinacja klawiszy.</param>
/// <param name="Action">Akcja wywoływana przez skrót.</param>
/// <param name="Enabled">Czy punkt jest aktywny.</param>
/// <param name="Conditions">Warunki menu.</param>
/// <param name="Source">Opis źródła definicji.</param>
/// <param name="Diagnostic">Napis o pominięciu skrótu lub jego elementu.</param>
public sealed record SourceGlobalShortcut(string Key, string? Module, string Caption, string Shortcut,
    string Action, bool Visible, bool Enabled, IReadOnlyList<NavigationCondition> Conditions,
    string Source, string? Diagnostic = null)
{
    /// <summary>Ślady źródeł użytych do zbudowania definicji.</summary>
    public IReadOnlyList<XmlSourcePoint> Sources { get; init; } = [];
}
