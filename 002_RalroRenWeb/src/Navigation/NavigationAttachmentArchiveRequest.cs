/*
 * Describes a request to archive attachments of selected list records and rejects unknown JSON
 * fields. ValidateSelection accepts 1 to 200 ids that are each valid physical row ids and all
 * distinct, and returns them as a new array.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationAttachmentArchiveRequest(IReadOnlyList<string> SelectedIds, IReadOnlyDictionary<string, NavigationPanelValue>? Panels = null, bool AllSelected = false, IReadOnlyList<string>? ExcludedIds = null) {
  internal const int MaximumRecords = 200;

  internal static string[] ValidateSelection(IReadOnlyList<string>? ids) {
    if(ids is null or { Count: < 1 or > MaximumRecords } || !ValidIds(ids))
      throw new ApiException(400, "attachment_selection", "Zaznacz od 1 do 200 konkretnych rekordów listy.", null);
    return ids.ToArray();
  }

  /// <summary>
  /// Distinctness uses ordinal comparison, so ids differing only in case count as different.
  /// </summary>
  internal static bool ValidIds(IReadOnlyList<string> ids) => ids.All(SourceListRow.ValidPhysical) && ids.Distinct(StringComparer.Ordinal).Count() == ids.Count;
}
