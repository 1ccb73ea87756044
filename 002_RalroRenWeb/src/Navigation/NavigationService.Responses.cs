/*
 * Describes the JSON result of a navigation list action: the item, its row preview, the module
 * lifecycle reports and a cancelled flag, plus optional layout, thread window and script-warning
 * data.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using RalroRen.Web.Columns;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed record NavigationListActionResult(
    NavigationItem Item,
    RowPreview Data,
    IReadOnlyList<ModuleLifecycleResult> Reports,
    bool Cancelled)
{
    /// <summary>
    /// Each optional property below is left out of the JSON when null, so a client must read a
    /// missing key as "not set".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ColumnLayout? ColumnLayout { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ColumnLayoutRevision { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ThreadWindow { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<NavigationListScriptWarning>? ScriptWarnings { get; init; }
}

/// <summary>
/// Only Message is required; hook, code, file, routine, line and error id may each be null and are
/// still written to the JSON.
/// </summary>
public sealed record NavigationListScriptWarning(
    string Message,
    string? Hook,
    string? Code,
    string? File,
    string? Routine,
    int? Line,
    string? ErrorId);
