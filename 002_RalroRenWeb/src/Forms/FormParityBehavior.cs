/*
 * Decides whether a source child table can print labels and restricts what the label script may
 * run: the query key, the preview SQL, host functions and database members. Query turns the
 * envelope's single key placeholder into a parameter. The preview script then reads rows through
 * PreviewKey, which accepts only selected ids. Records carry inline edit results, mapping requests
 * and reference work between steps.
 */
namespace RalroRen.Web.Forms;

using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using System.Text.RegularExpressions;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;

public sealed record ChildInlineResult(
    string Value,
    string Version,
    string Type,
    string Editor,
    bool RefreshAll = false,
    RelatedParentVersion Parent = null,
    IReadOnlyList<RalroRen.Web.Pascal.PascalMessage> Messages = null);

internal static class SourceChildLabels
{
    internal const string Parameter = "@labelKey";
    /// <summary>
    /// Supports needs a parent link without a read query and one of four adapters. A dedicated
    /// print format also needs an available template, an envelope query and a valid field id. A
    /// sheet format also needs an envelope function, a fieldid attribute that is "id" (the default
    /// when it is absent) and a non-empty script.
    /// </summary>
    private static readonly HashSet<string> PreviewFunctions = new(StringComparer.OrdinalIgnoreCase) { "ActiveTableVTS", "VTSGetNodeData", "GetPVirtualNodeText", "ActiveTableName", "CompanyInfoToXML", "XML2HTML", "PrintPreview", "Copy", "Lang", "LangParam", "ShowMessage", "ShowMessageInfo", "BH" }; internal static bool Supports(LegacyFormShowTable source, NavigationContextAction action) =>
        source.ParentLink is { ReadQuery: null } &&
        source.Adapter is "source-context" or "source-records" or "source-query" or "invoice-lines" &&
        ((action.PrintFormat == "dedicated" && action.LabelTemplateAvailable && action.Envelope is { Query.Length: > 0 } envelope && FormCatalog.ValidIdentifier(envelope.FieldId)) ||
         (action.PrintFormat == "sheet" && action.Envelope?.Function is { Length: > 0 } && source.QueryAttributes.GetValueOrDefault("fieldid", "id").Equals("id", StringComparison.OrdinalIgnoreCase) && ScriptAvailable(source)));
    private static bool ScriptAvailable(LegacyFormShowTable source) => SourceChildMenuActions.Script(source) is { Length: > 0 };
    internal static bool AllowsPreviewFunction(string name) => PreviewFunctions.Contains(name);
    /// <summary>
    /// GetTable passes with any arguments; FieldExists passes only with exactly two arguments that
    /// are each valid identifiers as invariant strings.
    /// </summary>
    internal static bool AllowsDatabaseMember(string name, IReadOnlyList<object?> args) => name.Equals("GetTable", StringComparison.OrdinalIgnoreCase) || (name.Equals("FieldExists", StringComparison.OrdinalIgnoreCase) && args.Count == 2 && args.All(value => FormCatalog.ValidIdentifier(Convert.ToString(value, CultureInfo.InvariantCulture))));
    /// <summary>
    /// Only the fnc_drukujEtykiety routine in unit funkcje4 is rewritten, for example "FROM
    /// dk_serwis_pr m WHERE" becomes "FROM " + table + " m WHERE"; any other or null site returns
    /// sql unchanged.
    /// </summary>
    internal static string BindPreviewSource(string sql, string table, Pascal.PascalHostCallSite? site) =>
        site is null || !site.UnitName.Equals("funkcje4", StringComparison.OrdinalIgnoreCase) || !site.Routine.Equals("fnc_drukujEtykiety", StringComparison.OrdinalIgnoreCase)
            ? sql
            : Regex.Replace(sql, @"\bFROM\s+dk_serwis_pr(?=\s+m\s)", "FROM " + table, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts only one SELECT from table, optionally aliased m with the barcode join, filtered by
    /// id equal to an integer literal. "WHERE m.id = 42" with "42" selected returns "42". "= 042"
    /// fails because the first digit must be 1–9.
    /// </summary>
    internal static string PreviewKey(string sql, string table, IReadOnlySet<string> selected, Action<string> requireTable)
    {
        var match = Regex.Match(
            sql,
            @"\A\s*SELECT\s+[a-z0-9_.* ,\s]+\s+FROM\s+" + Regex.Escape(table) + @"(?:\s+m(?:\s+LEFT\s+JOIN\s+dk_kodykreskowe\s+ON\s+dk_kodykreskowe\.id_produktu\s*=\s*m\.id_produktu)?)?\s+WHERE\s+(?:m\.)?id\s*=\s*(?<id>-?[1-9][0-9]*)\s*\z",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
        if (!match.Success || !selected.Contains(match.Groups["id"].Value))
        {
            throw new ApiException(403, "child_labels_read_scope", "Skrypt etykiety może czytać wyłącznie zaznaczone pozycje tej tabeli i ich kody kreskowe.");
        }
        // Runs only after the pattern and selection check, so requireTable sees tables of an
        // accepted query alone.
        foreach (var referencedTable in SourceSummarySql.Validate(sql, null, null, true, false).Tables)
        {
            requireTable(referencedTable);
        }
        return match.Groups["id"].Value;
    }
    internal static SourceSummarySql Query(NavigationEnvelope envelope)
    {
        var key = ":" + envelope.FieldId + ":";
        var effective = envelope.Query.Trim();
        // Removes single-quoted literals, including doubled-quote escapes, so that a key inside a
        // string is not counted as outside.
        var outsideLiterals = Regex.Replace(effective, "'(?:[^']|'')*'", "");
        var outsideReferences = Regex.Matches(outsideLiterals, Regex.Escape(key), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Count;
        var references = Regex.Matches(effective, Regex.Escape(key), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Count;
        if (outsideReferences != 1 || references != 1 || effective.Contains(Parameter, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(422, "child_labels_key", "Zapytanie etykiety musi zawierać dokładnie jeden parametr " + key + ".");
        }
        return SourceSummarySql.Validate(effective.Replace(key, Parameter, StringComparison.OrdinalIgnoreCase), new HashSet<string>(StringComparer.Ordinal) { Parameter }, null, true, false);
    }
}

/// <summary>
/// Deserialization fails when the JSON has a property that maps to no member.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildMapRequest(
    string SourceIdentity,
    string SessionId,
    IReadOnlyList<string> SelectedIds,
    Dictionary<string, string> Values = null);

internal sealed record SourceReferenceChildWork(string CurrencyScope, string Token, FormSessionScope ParentScope, SourceListInputFlow Flow, bool ReadOnly);
internal sealed record SourceReferenceChildReply(string Token, SourceListInputFlow Flow, Exception Failure);
