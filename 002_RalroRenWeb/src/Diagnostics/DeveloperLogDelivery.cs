/*
 * Holds the configuration and a dedicated HTTP client for delivering developer log snapshots;
 * disposing the instance disposes that client.
 */
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RalroRen.Web.Diagnostics;

internal sealed partial class DeveloperLogDelivery : IDisposable
{
    private const string Endpoint = "https://diagnostics.example/api/desktop/logs.php";
    /// <summary>
    /// Cap on entries in a combined snapshot; the endpoints' Snapshot merge sizes the session share
    /// from it.
    /// </summary>
    internal const int MaximumSnapshotLines = 600;
    private const int SnapshotBytes = 450_000;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Cookies and redirects are off, and each request times out after 15 seconds.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false
    })
    { Timeout = TimeSpan.FromSeconds(15) };

    private IConfiguration configuration = null!;

    public DeveloperLogDelivery(IConfiguration configuration) =>
        this.configuration = configuration;

    public void Dispose() => _http.Dispose();
}
