/*
 * Describes choice-list columns (width, visibility, color) and rows that pair an integer value
 * with their cell texts.
 */
namespace RalroRen.Web.Forms;
public sealed record SourceChoiceColumn(int Width,bool Hidden,string? Color);
public sealed record SourceChoiceRow(int Value,IReadOnlyList<string> Cells);
