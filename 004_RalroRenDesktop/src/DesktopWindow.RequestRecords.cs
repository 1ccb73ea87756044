/*
 * Defines the private request records nested in DesktopWindow, typed for System.Text.Json
 * deserialization, plus an empty exception type. Attributes set how strict each shape is: some
 * reject unknown properties and some require named ones, while the rest accept extra JSON and fill
 * in defaults.
 */
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Printing;
using RalroRen.Web.Support;
using RalroRen.Web.Tools;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RalroRen.Desktop;

internal sealed partial class DesktopWindow : Form
{
    /// <summary>
    /// Disallow makes deserialization throw on any JSON property that matches no member, so one
    /// extra field rejects the whole request.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record SaveDatabaseFileRequest(string JobId);

    /// <summary>
    /// Without Disallow, unknown JSON properties are ignored here, and ArchivePassword stays null
    /// when absent.
    /// </summary>
    private sealed record OpenDatabaseFileRequest(
        string ConnectionId,
        string? ArchivePassword = null
    )
    {
        /// <summary>
        /// Replaces the record's default ToString, which would list ConnectionId and
        /// ArchivePassword, so logging the request prints only fixed text.
        /// </summary>
        public override string ToString() => "OpenDatabaseFileRequest { dane ukryte }";
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record OpenDatabaseWindowRequest([property: JsonRequired] int ProfileId);

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record EmbeddedDatabaseRequest(
        [property: JsonRequired] string Database
    )
    {
        /// <summary>
        /// This optional init-only property sits outside the constructor and stays null when the
        /// JSON omits it.
        /// </summary>
        public string? ProgressId { get; init; }
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record SaveHelpReportRequest(
        [property: JsonRequired] string ReportId
    );

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record OpenHelpResourceRequest(
        [property: JsonRequired] string ResourceId
    );

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record NativeFieldExternalRequest(
        string Kind,
        string Value
    );

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    private sealed record NativeFieldPathRequest(
        string Kind
    );

    /// <summary>
    /// When omitted, Duplicate defaults to false and Format to null.
    /// </summary>
    private sealed record PrintMailRequest(
        string JobId,
        bool Duplicate = false,
        string? Format = null
    );

    private sealed class DesktopNavigationException : Exception;
}
