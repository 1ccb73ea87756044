using System.Text;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

/// <summary>A source-side internal select presented as a record list under an exact parent.</summary>
public sealed record LegacyFormShowTable(
    string SourceIdentity,
    string Name,
    string Caption,
    int Order,
    string Target,
    string SectionIdentity,
    string SectionName,
    string PageIdentity,
    string PageName,
    bool Hidden,
    IReadOnlyDictionary<string, string> Attributes,
    IReadOnlyList<LegacyLayoutCondition> Conditions,
    IReadOnlyDictionary<string, string> QueryAttributes,
    LegacyParentLink ParentLink,
    string Adapter,
    IReadOnlyList<LegacyFormShowTableColumn> Columns)
{
    /// <summary>
    /// Starts empty so Rules is never null when no init value is given.
    /// </summary>
    IReadOnlyList<NavigationRule> rules = Array.Empty<NavigationRule>();

    /// <summary>
    /// Stable across runs because it depends only on SourceIdentity. The 64-character SHA-256 hex
    /// string is cut to its first 48 characters (24 bytes).
    /// </summary>
    public string HeightPreferenceKey { get => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SourceIdentity))).Substring(0, 48); }

    /// <summary>Source table element retained at the renderer boundary for menu conditions.</summary>
    [JsonIgnore]
    public XElement? Source { get; init; }

    /// <summary>True when the source menu can cancel a requested rebase before changing anything.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool CanCancelPreview { get => Source is not null && !Source.Elements("script").Any() && Adapter is "source-records" or "source-context" or "source-query" or "source-read"; }

    public SourceWindowSize WindowSize { get => SourceWindowSize.Read(Source?.Element("query"), Source); }
    /// <summary>
    /// A table-level "onlymodal" attribute wins over the query's, even when its value is not
    /// "true". The query value is read only when the table has no such attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool OnlyModal { get => (Attributes.GetValueOrDefault("onlymodal") ?? QueryAttributes.GetValueOrDefault("onlymodal")) == "true"; }
    [JsonIgnore] internal SourceTableImport? ImportSupport { get; init; }
    /// <summary>
    /// Import needs a parent link and an import table matching the link's child table, ignoring
    /// case. Unlike CanCancelPreview, "source-read" is excluded here and "invoice-lines" is
    /// allowed.
    /// </summary>
    public bool HasImport { get => ImportSupport is not null && ParentLink is not null && ImportSupport.Table.Equals(ParentLink.ChildTable, StringComparison.OrdinalIgnoreCase) && Adapter is "source-records" or "source-context" or "source-query" or "invoice-lines"; }

    /// <summary>Real record list can request its complete attachment set through the existing archive action.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool DownloadAttachments { get => (Attributes.GetValueOrDefault("download_attachments") == "true" || NavigationContextMenus.HasAttachmentAction(Source, "attachment-archive")) && HasAttachmentOwner; }

    /// <summary>Real record list can mail the same parent-owned attachment set through the existing mail action.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool MailAttachments { get => HasAttachmentOwner && NavigationContextMenus.HasAttachmentAction(Source, "attachment-mail"); }
    /// <summary>
    /// Shared gate for download and mail, so both always require a parent link and the same adapter
    /// set.
    /// </summary>
    bool HasAttachmentOwner { get => ParentLink is not null && Adapter is "source-records" or "source-context" or "source-query" or "invoice-lines"; }
    [JsonIgnore] internal SourceShowProjection? ShowProjection { get; init; }
    public bool EmbeddedPlanner { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AfterFieldIdentity { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? UnavailableReason { get; init; }
    public IReadOnlyList<NavigationRule> Rules { get => rules; init => rules = value; }
}
