/*
 * Sets up one shared transport that follows no redirects, stores no cookies and has no timeout of
 * its own, together with a fixed endpoint and a content-type lookup.
 */
using RalroRen.Web.Database;
using Microsoft.AspNetCore.StaticFiles;

namespace RalroRen.Web.Integrations;

public sealed class SourceGalvenoClient
{
	private static readonly HttpClient Transport = new(new SocketsHttpHandler
	{
		AllowAutoRedirect = false,
		UseCookies = false
	})
	{
		// The caller owns the request time budget.
		Timeout = Timeout.InfiniteTimeSpan
	};
	private static readonly Uri Endpoint = new("https://api.galveno.pl/invoices");
	private static readonly FileExtensionContentTypeProvider ContentTypes = new();
	private readonly HttpClient _http;

	public SourceGalvenoClient()
		: this(Transport)
	{
	}

	/// <summary>
	/// An injected client replaces the shared transport.
	/// </summary>
	internal SourceGalvenoClient(HttpClient http) => _http = http;

	private static ApiException Unknown() => new(502, "galveno_unknown", "Galveno nie potwierdziło wyniku wysyłki.");
}
