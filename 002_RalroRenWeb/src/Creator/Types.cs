/*
 * Immutable record types that carry workbook uploads with an expiry, field proposals with
 * validation and preview rows, scoped rights and limits, and stored or saved values tied to a
 * definition version.
 */
using System;
using System.Collections.Generic;

namespace RalroRen.Web.Creator;

public sealed record CreatorWorkbook(CreatorSheet[] Sheets, string[] Warnings);

public sealed record CreatorUpload(string Id, CreatorWorkbook Workbook, DateTimeOffset Expires);

public sealed record CreatorProposal(
    CreatorField[] Fields,
    CreatorValidation Validation,
    string[][] Preview,
    int[] PreviewRows)
{
    /// <summary>
    /// Defaults to an empty array when an initializer leaves it unset.
    /// </summary>
    public string[] OriginalHeaders { get; init; } = Array.Empty<string>();
}

public sealed record CreatorContext(
    string Scope,
    bool CanCreate,
    string[] Rights,
    CreatorLimits Limits);

public sealed record CreatorGrant(
    string Scope,
    string UserId,
    string[] Rights,
    int DefinitionVersion);

/// <summary>
/// Record equality compares this dictionary by reference, so equal contents alone don't make two
/// records equal.
/// </summary>
public sealed record CreatorRecord(
    string Id,
    string Version,
    int DefinitionVersion,
    Dictionary<string, string> Values);

public sealed record CreatorSave(
    string Scope,
    int DefinitionVersion,
    string Version,
    Dictionary<string, string> Values);
