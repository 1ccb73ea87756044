/*
 * Validates the attribute dictionary of an attachment or gallery media object and turns it into an
 * immutable `LegacyMediaObject`, throwing a 422 `ApiException` on any value outside the accepted
 * forms. `Supported` filters attribute keys and then runs `Parse` against a placeholder table, so
 * both paths apply the same checks. For attachments, `Parse` also builds an optional read query on
 * `dk_attachments` from either a `where` fragment or a full `query`, but never both. `GalleryPath`
 * combines the parsed table and folder into a storage path.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Attachments;

internal sealed record LegacyMediaObject(string Table, string Folder, bool ReadOnly,
    bool Public, string? PhotoField, int MaxWidth, IReadOnlyList<GallerySize> Sizes)
{
    internal string? ContractorToken { get; init; }
    internal SourceReadTableQuery? ReadQuery { get; init; }
    internal SourceSqlBoundCommand? ReadScope { get; init; }

    /// <summary>
    /// Keys starting with `_` or `column_` are always allowed. Any other key must be in the common
    /// list or the list for the kind. A trial `Parse` with table `dk_test` then decides, and an
    /// `ApiException` means unsupported.
    /// </summary>
    internal static bool Supported(string kind, IReadOnlyDictionary<string, string> a)
    {
        if (kind is not ("attachment" or "gallery")) return false;
        var common = new[] { "type", "name", "caption", "cid", "visible", "category", "folder", "default",
            "mode", "buttons", "search", "iflicense", "vertical_target" };
        var specific = kind == "gallery"
            ? new[] { "sizes", "photofield", "maxwidth", "maxheight", "panel_search" }
            : new[] { "catalog", "categories", "id_kon", "where", "query", "noonlyowner",
                "cloud_where", "cloud_where_native" };
        if (a.Keys.Any(k => !k.StartsWith('_') && !k.StartsWith("column_")
            && !common.Contains(k) && !specific.Contains(k))) return false;
        try { Parse(kind, "dk_test", a); return true; }
        catch (ApiException) { return false; }
    }

    internal static LegacyMediaObject Parse(string kind, string table,
        IReadOnlyDictionary<string, string> a)
    {
        string S(string key, string fallback = "") => a.GetValueOrDefault(key, fallback);
        var category = S("category", table);
        // The category defaults to the table and must equal it. The only exception is the trial
        // table `dk_test`, which accepts any valid identifier.
        if (!FormCatalog.ValidIdentifier(category) || (category != table && table != "dk_test"))
            throw Bad();
        var folderText = S("folder", "0");
        // `NumberStyles.None` rejects signs and whitespace, so "-1" and " 2" fail. "03" parses to
        // 3 and is stored as "3".
        if (!int.TryParse(folderText, NumberStyles.None, CultureInfo.InvariantCulture, out var folder) || folder < 0)
            throw Bad();
        var definition = S("default", "").Trim();
        if (definition.Length > 0 && definition is not
            ("publiczny=1;" or "publiczny=1" or "publiczny=0;" or "publiczny=0"))
            throw Bad();
        var photoText = S("photofield", "");
        if (photoText.Length > 0 && !FormCatalog.ValidIdentifier(photoText)) throw Bad();
        var maxWidthText = S("maxwidth", "0");
        // This uses plain `int.TryParse`, so unlike the folder a leading sign is accepted; the
        // result must still fall between 0 and 8192.
        if (!int.TryParse(maxWidthText, out var maxWidth) || maxWidth is < 0 or > 8192) throw Bad();
        if (S("mode", "") is not ("" or "view")) throw Bad();
        if (S("noonlyowner", "") is not ("" or "true")) throw Bad();
        var token = S("id_kon", "");
        // Accepts either an unsigned digit string that fits in a `long`, or a `$:name:` token with
        // 1 to 64 letters, digits or underscores.
        if (token.Length > 0 && !long.TryParse(token, NumberStyles.None,
                CultureInfo.InvariantCulture, out _)
            && !Regex.IsMatch(token, @"\A\$:[A-Za-z0-9_]{1,64}:\z"))
            throw Bad();
        var sizes = new List<GallerySize>();
        // For example, "200x150,800x600xclBlack" yields (200,150,"clWhite") and
        // (800,600,"clBlack"). The count check runs before each add, so a twelfth entry throws.
        foreach (var raw in S("sizes", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = raw.Split('x', 3);
            if (parts.Length < 2 || !int.TryParse(parts[0], out var width)
                || !int.TryParse(parts[1], out var height) || width is < 1 or > 2048
                || height is < 1 or > 2048 || sizes.Count >= 11) throw Bad();
            sizes.Add(new(width, height, parts.Length == 3 ? parts[2] : "clWhite"));
        }
        // `ReadOnly` means mode "view". Entries that share a `Prefix` keep only the first.
        // `ReadScope` is not set here.
        return new LegacyMediaObject(category, folder.ToString(CultureInfo.InvariantCulture),
            S("mode", "") == "view", definition.StartsWith("publiczny=1"),
            photoText.Length == 0 ? null : photoText, maxWidth,
            sizes.DistinctBy(s => s.Prefix).ToArray())
        {
            ContractorToken = token.Length == 0 ? null : token,
            ReadQuery = kind == "attachment"
                ? AttachmentReadQuery(category, folder, S("where", ""), S("query", "")) : null
        };
    }

    /// <summary>
    /// Returns null when both inputs are blank. A full `query` is used as given.
    /// </summary>
    private static SourceReadTableQuery? AttachmentReadQuery(string table, int folder, string where, string query)
    {
        where = where.Trim();
        query = query.Trim();
        if (where.Length == 0 && query.Length == 0) return null;
        if (query.Length > 0 && where.Length > 0) throw Bad();
        if (query.Length == 0)
        {
            // `$where` is a fragment such as `AND ...` appended to the core
            // filter for the catalog's attachments of the current record.
            if (!Regex.IsMatch(where, @"\A(?:AND|OR)\b", RegexOptions.IgnoreCase)) throw Bad();
            // With table "dk_docs" and folder 2, the filter reads `rel_type='dk_docs' AND
            // IFNULL(podkatalog,0)=2`, followed by the record match on `:id:` and the fragment.
            query = "SELECT dk_attachments.id FROM dk_attachments"
                + " WHERE (rel_type='" + table + "' AND IFNULL(podkatalog,0)="
                + folder.ToString(CultureInfo.InvariantCulture)
                + " AND (CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END)=:id:) "
                + where;
        }
        return SourceReadTableQuery.Create(new Dictionary<string, string>
        {
            ["table"] = "dk_attachments",
            ["query"] = query
        }, Array.Empty<LegacyFormShowTableColumn>());
    }

    /// <summary>
    /// Table "dk_docs", id "15" and folder "0" give "gallery/dk_docs-15-0/" followed by the file
    /// part from `AttachmentPaths.File`.
    /// </summary>
    internal string GalleryPath(string id, string file) =>
        $"gallery/{Table}-{id}-{Folder}/{AttachmentPaths.File(file)}";
    private static ApiException Bad() => new(422, "media_object_parameters",
        "Parametry źródłowego obiektu wymagają adaptera. Nie można zmieniać jego powiązania ani wykonywać dowolnego SQL.");
}
