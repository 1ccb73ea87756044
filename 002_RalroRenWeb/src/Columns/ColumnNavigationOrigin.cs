/*
 * Immutable three-string record; two instances are equal when Module, Menu and Item all match.
 */
namespace RalroRen.Web.Columns;

public sealed record ColumnNavigationOrigin(string Module, string Menu, string Item);
