using System;
using System.Collections.Generic;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

/// <summary>Вводимые шагом навигации значения.</summary>
public sealed record NavigationInput(
    string Title,
    string Caption,
    string Value,
    IReadOnlyList<NavigationInputOption> Options)
{
    /// <summary>
    /// Defaults to "text"; any other kind is a plain string, so an unrecognised value is not
    /// rejected here.
    /// </summary>
    public string Kind { get; init; } = "text";
    public int? TimeoutSeconds { get; init; }
    public SourceChoiceTable? ChoiceTable { get; init; }
    public string? MessageIcon { get; init; }
    public string? CloseValue { get; init; }
    public FormSelectionCommand? Selection { get; init; }
}

public sealed record NavigationInputOption(string Value, string Caption);

/// <summary>
/// Шаг прерывается, пока пользователь не введёт значение.
/// </summary>
internal sealed class NavigationInputRequired : Exception
{
    /// <summary>
    /// Thrown to interrupt the step; the pending input travels with the exception instead of a
    /// return value.
    /// </summary>
    public NavigationInputRequired(NavigationInput input) => Input = input;
    public NavigationInput Input { get; }
}

/// <summary>
/// Шаг просит открыть экранную форму таблицы.
/// </summary>
internal sealed class NavigationOpenRequired : Exception
{
    /// <summary>
    /// Defaults is never null: a form opened without defaults gets the empty string. The other
    /// open settings are set only through init.
    /// </summary>
    public NavigationOpenRequired(string table, string defaults = "")
    {
        Table = table;
        Defaults = defaults;
    }
    internal string Table { get; }
    internal string Defaults { get; }
    internal bool Virtual { get; init; }
    internal string? LinkedRecordId { get; init; }
}

/// <summary>
/// Шаг просит открыть конкретную запись.
/// </summary>
internal sealed class NavigationRecordOpenRequired : Exception
{
    /// <summary>
    /// The arguments list is kept as passed, so its count and meaning come from the thrower.
    /// </summary>
    public NavigationRecordOpenRequired(IReadOnlyList<string> arguments) => Arguments = arguments;
    internal IReadOnlyList<string> Arguments { get; }
}
