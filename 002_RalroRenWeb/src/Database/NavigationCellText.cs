/*
 * Pairs a row number and a column name with that cell's text.
 */
namespace RalroRen.Web.Database;

/// <summary>
/// As a record, two instances are equal when row, column and text all match.
/// </summary>
public sealed record NavigationCellText(int Row, string Column, string Text);
