using System.Collections.Generic;

namespace RalroRen.Web.Programs;

/// <summary>Widok wyboru programu.</summary>
public sealed record ProgramChoice(int Id, string Name, string Title, int Series, string SplashUrl, int ModuleCount);

/// <summary>Moduł programu z flagami definicji, instalacji i widoczności.</summary>
public sealed record ProgramModule(string Name, bool Defined, bool Global, bool Hidden, bool Installed, bool Allowed, bool Visible);

/// <summary>Wybrany program: jego pozycja w katalogu, moduły z flagami i liczba reguł ograniczeń.</summary>
public sealed record SelectedProgram(int Id, ProgramChoice Program, IReadOnlyList<ProgramModule> Modules, int RestrictionCount);

/// <summary>Wyniki ładowania katalogu programów i aktualny wybór sesji.</summary>
public sealed record ProgramChoices(
    bool Enabled,
    int? SelectedId,
    IReadOnlyList<ProgramChoice> Programs,
    IReadOnlyList<string> Diagnostics)
{
    public bool CanChange { get; init; } = true;
    public bool DeveloperChange { get; init; }
}
