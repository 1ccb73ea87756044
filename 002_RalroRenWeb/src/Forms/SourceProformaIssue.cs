/*
 * Carries the source proforma for issuing an invoice or an advance from it. Match picks the
 * handler name from the button and hook. Bind stores the record as JSON in the execution context's
 * host values under one fixed key, so Read must come after Bind and returns null after Clear.
 * Require compares live form values with the stored fields and throws the Changed validation error
 * on any mismatch.
 */
#region Using directives

using System.Text.Json;

using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

using Microsoft.Extensions.Primitives;

#endregion

namespace RalroRen.Web.Forms;

internal sealed record SourceProformaIssue(
	string Id,
	string Version,
	string Lines,
	string Kind,
	string Offer,
	string PaidDate)
{
	internal const string Handler = "IssueInvoiceFromProforma";
	internal const string AdvanceHandler = "IssueAdvanceFromProforma";
	private const string State = "invoice:from-proforma";

	internal static string? Match(XmlForm? form, string button, string hook)
	{
		// Only btnWF1 or btnWF2 on this form qualify, and the script check ignores the directory
		// and letter case.
		if (form is null || form.Module != "04_faktury" ||
			form.Key != "dk_faktury:idsprzedazowa" ||
			button is not ("btnWF1" or "btnWF2") ||
			!form.ScriptNames.Any(name =>
				Path.GetFileName(name).Equals(
					"dk_faktury.pas",
					StringComparison.OrdinalIgnoreCase)))
		{
			return null;
		}

		if (hook.Equals(
			"WystawFaktureZproformy",
			StringComparison.OrdinalIgnoreCase))
		{
			return Handler;
		}

		return hook.Equals(
			"WystawZaliczkeZProformy",
			StringComparison.OrdinalIgnoreCase)
			? AdvanceHandler : null;
	}

	internal void Bind(PascalExecutionContext context)
	{
		context.HostValues[State] =
			JsonSerializer.Serialize(this);
	}

	internal static SourceProformaIssue? Read(
		PascalExecutionContext context)
	{
		// Returns null when nothing is bound, for example before Bind or after Clear.
		return context.HostValues.TryGetValue(State, out var json)
			? JsonSerializer.Deserialize<
				SourceProformaIssue>(json)
			: null;
	}

	internal static void Clear(
		PascalExecutionContext context)
	{
		context.HostValues.Remove(State);
	}

	internal void Require(
		Func<string, string?> value,
		bool savedAdvance = false)
	{
		var offer = value("id_oferty");
		// A null or empty offer counts as "0", so a stored Offer of "0" matches a blank field.
		// When savedAdvance is true, an existing id_faktury_zal link is accepted.
		if (value("id_dt") != "0" ||
			value("id_dl") != Kind ||
			value("proforma") != "0" ||
			value("id_proformy") != Id ||
			(string.IsNullOrEmpty(offer)
				? "0" : offer) != Offer ||
			value("id_korektyref") is not ("" or "0") ||
			value("koncowa") is not ("" or "0") ||
			(!savedAdvance &&
				value("id_faktury_zal") is
					not ("" or "0")))
		{
			throw Changed();
		}
	}

	/// <summary>
	/// Returns a 422 error marked as a validation error, so the caller throws it.
	/// </summary>
	internal static ApiException Changed()
	{
		return new(
			StatusCodes.Status422UnprocessableEntity,
			"invoice_proforma_issue",
			"Wystawienie faktury wymaga aktywnej proformy z bieżącego oddziału i zachowania jej powiązania oraz rodzaju dokumentu.")
		{
			IsValidation = true
		};
	}
}
