/*
 * Immutable records holding the contacts found for an email within a form session scope, and the
 * values for opening one contact.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Forms;

public sealed record MailContactChoice(string Id, string Name, string City);

public sealed record MailContactLookup(
    string Email,
    FormSessionScope Scope,
    IReadOnlyList<MailContactChoice> Contacts,
    bool HasMore,
    bool CanAdd);

/// <summary>
/// Id may be left out and then defaults to null.
/// </summary>
public sealed record MailContactOpen(
    string Email,
    string Name,
    FormSessionScope Scope,
    string? Id = null);
