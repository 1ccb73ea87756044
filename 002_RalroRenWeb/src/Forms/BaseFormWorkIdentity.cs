/*
 * Maps one button and hook pair on the sales invoice form to a handler name for linking or
 * unlinking an existing receipt, and declares request, result and work records used by form
 * handlers. The two request records make JSON deserialization fail when a payload carries an
 * unknown property.
 */
#region Using directives

using System.Text.Json;
using System.Text.Json.Serialization;

using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

#endregion

namespace RalroRen.Web.Forms;

internal sealed record PurchaseAdvanceCorrectionDraft(
	string BasisId,
	string Version,
	string Positions,
	bool ToZero);

[JsonUnmappedMemberHandling(
	JsonUnmappedMemberHandling.Disallow)]
public sealed record QuickTextRequest(
	string SessionId,
	string Version,
	string Field,
	string Value);

public sealed record QuickTextResult(
	string Value,
	string Version);

internal static class SourceReceiptLink
{
	internal const string Link =
		"LinkExistingReceipt";
	internal const string Unlink =
		"UnlinkExistingReceipt";

	internal static string? Match(
		XmlForm? form,
		string button,
		string hook)
	{
		// Every check must pass: module, form key, button and a script named dk_faktury.pas in any
		// directory, compared without regard to case.
		if (form is null ||
			form.Module != "04_faktury" ||
			form.Key != "dk_faktury:idsprzedazowa" ||
			button != "btnPowiazaneZamówienie1" ||
			!form.ScriptNames.Any(name =>
				Path.GetFileName(name).Equals(
					"dk_faktury.pas",
					StringComparison.OrdinalIgnoreCase)))
		{
			return null;
		}

		// The hook is compared without regard to case, so "POWIAZZPARAGONEM" yields Link; any
		// other hook yields null.
		return hook.Equals(
			"powiazZparagonem",
			StringComparison.OrdinalIgnoreCase)
			? Link
			: hook.Equals(
				"usunpowiazZparagonem",
				StringComparison.OrdinalIgnoreCase)
				? Unlink
				: null;
	}
}

[JsonUnmappedMemberHandling(
	JsonUnmappedMemberHandling.Disallow)]
public sealed record RecordXmlExportRequest(
	string SessionId,
	bool ExcludePurchasePrices = false);

internal sealed record SourceReferenceFormWork(
	string Scope,
	SourceModalFlow Flow,
	FormLifecyclePlan Origin,
	CancellationToken Owner);
