/*
 * Supplies the shared checks and queries behind the gallery operations. GalleryContext confirms
 * the administrator login, table permission, session scope and dk_gallery column set before any
 * gallery row is touched. GalleryQuery builds the single SELECT used both for pages and for single
 * rows, GalleryParameters binds its filters, and GalleryGet runs it for one id and throws 404 when
 * nothing matches.
 */
namespace RalroRen.Web.Database;

using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using System.Data.Common;
using System.Runtime.CompilerServices;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Bundles what DownloadGalleryAsync collects inside its query callback, so the image can be
    /// read after that callback returns.
    /// </summary>
    private sealed record GalleryThumbnailSource(
        ConnectionInfo Info, AttachmentScope Scope,
        LegacyMediaObject Options, string Owner,
        GalleryItem Item, AttachmentSettings Settings);

    private async Task<AttachmentScope> GalleryContext(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        AttachmentScope? expected, CancellationToken ct)
    {
        await RequireAdministrationIdentityAsync(c, tx, info, ct);
        await RequireTableAllowedAsync("dk_gallery", ct);
        // The scope combines connection time, user id and login time; a caller still holding an
        // older scope gets 409.
        var scope = new AttachmentScope(info.ConnectedAt, _applicationSession!.User.Id, _applicationSession.LoggedInAt);
        if (expected is not null && expected != scope)
            throw new ApiException(409, "attachment_scope", "Połączenie lub użytkownik zmienił się. Otwórz galerię ponownie.");
        var columns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_gallery", ct);
        // All sixteen listed columns must exist and the primary key must be exactly id; otherwise
        // the table is refused with 422.
        bool complete = new[] { "id", "tabela", "idr", "folder", "nazwa", "tytul", "opis",
            "url", "status", "background", "publiczny", "kolejnosc", "add_id_users", "add_time",
            "modyf_id_users", "modyf_time" }.All(columns.ContainsKey)
            && (await ReadPrimaryKeyAsync(c, tx, info.Database, "dk_gallery", ct)).SequenceEqual(["id"]);
        if (!complete) throw new ApiException(422, "gallery_schema",
            "Sprawdź strukturę źródłowej tabeli dk_gallery podczas logowania.");
        return scope;
    }

    private static DbCommand GalleryQuery(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        LegacyMediaObject options, string owner, string? id, bool locked = false)
    {
        // Gallery descriptions may exceed the first editor activation budget. Keep file
        // identity exact, but move unbounded presentation text behind the lazy description
        // request. The side revision also avoids materializing that text during gallery listing.
        string Prefix(string field, int maximum) =>
            $"{BusinessDb.TextPrefix(c, "dk_gallery", field, maximum)} AS {Identifier(field)}";
        string descriptionRevision = BusinessDb.RevisionExpression(c, "SHA2(IFNULL(opis,''),256)", ["opis"]);

        // Text prefixes are one character longer than the 240 and 8000 limits that edits enforce.
        // The full description length and a hash-based revision are selected beside them.
        string statement = "SELECT id," + Prefix("nazwa", 241) + ","
            + Prefix("tytul", 241) + "," + Prefix("opis", 8001) + ","
            + Prefix("url", 241)
            + ",IFNULL(status,0),IFNULL(background,0),IFNULL(publiczny,0),IFNULL(kolejnosc,0),modyf_time," +
            $"IFNULL(CHAR_LENGTH(opis),0),{descriptionRevision},add_time FROM " + Qualified(info.Database, "dk_gallery")
            + " WHERE tabela=@table AND idr=@owner AND IFNULL(folder,0)=@folder"
            + (id is null ? "" : " AND id=@id") + (locked ? " FOR UPDATE" : "");
        var query = Command(c, tx, statement);
        GalleryParameters(query, options, owner, id);
        return query;
    }

    private static void GalleryParameters(DbCommand query, LegacyMediaObject options,
        string owner, string? id)
    {
        BusinessDb.AddWithValue(query.Parameters, "@table", options.Table);
        BusinessDb.AddWithValue(query.Parameters, "@owner", owner);
        BusinessDb.AddWithValue(query.Parameters, "@folder", options.Folder);
        // @id is bound only when an id is given, matching the optional id filter in the query.
        if (id is not null) BusinessDb.AddWithValue(query.Parameters, "@id", id);
    }

    private static async Task<GalleryItem> GalleryGet(DbConnection c, DbTransaction? tx, ConnectionInfo info,
        LegacyMediaObject options, string owner, string id, CancellationToken ct, bool locked = false)
    {
        await using var query = GalleryQuery(c, tx, info, options, owner, id, locked);
        await using var reader = await query.ExecuteReaderAsync(ct);
        // A row that is missing produces the same 404 as a row that belongs to another table,
        // owner or folder.
        if (!await reader.ReadAsync(ct)) throw new ApiException(404, "gallery_missing",
            "Zdjęcie nie istnieje lub nie należy do wybranej galerii.");
        return GalleryRow(reader);
    }

}
