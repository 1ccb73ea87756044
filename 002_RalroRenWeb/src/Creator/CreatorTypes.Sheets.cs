namespace RalroRen.Web.Creator;

/// <summary>A normalized template ready for the shared writer.</summary>
public sealed record CreatorPlan(
    string Scope,
    string UploadId,
    CreatorSelection Selection,
    CreatorField[] Fields,
    string Name,
    string Description = "",
    string Icon = "📋",
    int MenuOrder = 90,
    bool ValidRowsOnly = false);

/// <summary>One validation problem.</summary>
public sealed record CreatorIssue(int Row, int Column, string Reason, string Remedy);

/// <summary>Validation result for a loaded workbook.</summary>
public sealed record CreatorValidation(
    int Valid,
    int Invalid,
    int Empty,
    CreatorIssue[] Errors,
    int ErrorCount,
    string[] Warnings)
{
    /// <summary>
    /// Sits outside the positional parameters, so it is set only through an object initializer and
    /// stays 0 when omitted; ErrorCount is carried separately from Errors.
    /// </summary>
    public int ErrorOffset { get; init; }
    /// <summary>
    /// Each dictionary is one preview row keyed by string. The default is an empty array, so
    /// readers get no rows rather than null when it is not set.
    /// </summary>
    public Dictionary<string, string>[] Preview { get; init; } = [];
}

/// <summary>One decoded spreadsheet cell.</summary>
public sealed record CreatorCell(string Value, string Kind = "text", string? Problem = null, bool Formula = false);

/// <summary>One decoded worksheet with its used range and merges.</summary>
public sealed record CreatorSheet(
    string Name,
    Dictionary<int, Dictionary<int, CreatorCell>> Cells,
    string[] Merges,
    int LastRow,
    int LastColumn);
