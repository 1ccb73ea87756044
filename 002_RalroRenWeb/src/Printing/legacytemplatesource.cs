/*
 * Holds a template's name and text content together as one value.
 */
namespace RalroRen.Web.Printing;

public sealed record LegacyTemplateSource(string Name, string Content);
