/*
 * Immutable records describing a legacy form layout: pages with attributes and conditions,
 * bindings tying a source to a page and target, and diagnostics, all gathered into one result of
 * sections, bindings and diagnostics.
 */
using System;
using System.Collections.Generic;

namespace RalroRen.Web.Forms;

public sealed record LegacyLayoutCondition(string Attribute, string Value, string SourceIdentity, bool Inherited);

public sealed record LegacyLayoutDiagnostic(string Code, string Message, string SourceIdentity);

public sealed record LegacyFormPage(
    string SourceIdentity,
    string SectionIdentity,
    string Name,
    string Caption,
    int Order,
    bool Hidden,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyLayoutCondition> Conditions);

/// <summary>
/// ClassicPageIdentity and ParentIdentity are nullable, so a binding may lack either one.
/// </summary>
public sealed record LegacyVerticalBinding(
    string SourceIdentity,
    string PageIdentity,
    string? ClassicPageIdentity,
    string? ParentIdentity,
    string Target);

public sealed record LegacyVerticalLayout(
    IReadOnlyList<LegacyFormSection> Sections,
    IReadOnlyList<LegacyVerticalBinding> Bindings,
    IReadOnlyList<LegacyLayoutDiagnostic> Diagnostics);
