/*
 * Decides a source column's default visibility, searchability and configurability from its
 * attributes, read from either an XML element or a string dictionary; a missing attribute never
 * matches, so each flag defaults to true.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace RalroRen.Web.Columns;

public static class SourceColumnPolicy
{
    /// <summary>
    /// Hidden when visible or defaultvisible is exactly "false" or ifcloud is exactly "true";
    /// comparisons are case-sensitive.
    /// </summary>
    private static bool DefaultVisible(global::System.Func<string, string?> read) =>
        read("visible") != "false" && read("defaultvisible") != "false" &&
        read("ifcloud") != "true";

    public static bool DefaultVisible(XElement field) =>
        DefaultVisible(name => (string?)field.Attribute(name));

    public static bool DefaultVisible(
        IReadOnlyDictionary<string, string> field) =>
        DefaultVisible(name => field.GetValueOrDefault(name));

    public static bool Searchable(XElement field) =>
        (string?)field.Attribute("search") != "false";

    public static bool Searchable(
        IReadOnlyDictionary<string, string> field) =>
        field.GetValueOrDefault("search") != "false";

    internal static bool Configurable(XElement field) =>
        (string?)field.Attribute("table_configuration") != "false";
}
