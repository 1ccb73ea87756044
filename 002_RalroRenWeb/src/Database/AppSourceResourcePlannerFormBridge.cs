/*
 * Immutable records carry a form target, a write request, a write result and a time-and-resource
 * selection; a target nests an intent, an intent nests a selection, and a result may carry an
 * intent.
 */
using System;
using System.Collections.Generic;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

internal sealed record SourceResourcePlannerFormTarget
(
	SourceResourcePlannerOrigin Origin,
	string RecordId,
	bool ReadOnly,
	SourceResourcePlannerFormIntent Intent
);

/// <summary>
/// When omitted, Id defaults to "0" and the later optional fields default to null.
/// </summary>
internal sealed record SourceResourcePlannerWrite
(
	string Scope,
	string Fingerprint,
	string OperationToken,
	string Action,
	DateOnly Day,
	string Id = "0",
	string? Start = null,
	string? End = null,
	string? Resource = null,
	string? Description = null,
	string? ExpectedVersion = null
);

internal sealed record SourceResourcePlannerFormIntent
(
	string Module,
	string Table,
	string Variant,
	string Defaults,
	SourceResourcePlannerSelection Selection
);

internal sealed record SourceResourcePlannerWriteResult
(
	string Status,
	string Id,
	string Version,
	IReadOnlyList<PascalMessage> Messages,
	SourceResourcePlannerFormIntent? Form = null
)
{
	/// <summary>
	/// Replayed sits outside the positional parameters, so it is set with an object initializer and
	/// is false by default.
	/// </summary>
	public bool Replayed { get; init; }
}

internal sealed record SourceResourcePlannerSelection
(
	DateTime Start,
	DateTime End,
	string Resource
);
