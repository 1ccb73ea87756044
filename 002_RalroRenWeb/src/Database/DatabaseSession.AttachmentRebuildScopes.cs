/*
 * Copies attachment files to a compatibility location one page at a time, checks an attachment's
 * revision before an operation, and caps how many entries a rebuild inspection may walk. The page
 * loader first checks that the attachment settings revision still matches the request, reads up to
 * twelve rows from the gallery or attachment table after an id cursor, then hands them to FTP or
 * local copying and returns per-file results with the next cursor. The small context classes carry
 * a connection, transaction and request through one call.
 */
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial class CompatibilityPageLoader
    {
        /// <summary>
        /// Every field must be set before LoadAsync runs; `after` is an exclusive id cursor and
        /// `copy` is passed both to the settings load and to every copy call.
        /// </summary>
        public DatabaseSession session = null!;
        public RalroRen.Web.Attachments.AttachmentCompatibilityRequest request = null!;
        public bool copy;
        public long after;
        public RalroRen.Web.Attachments.AttachmentFtp ftp = null!;

        internal async Task<RalroRen.Web.Attachments.AttachmentCompatibilityPage> LoadAsync(
            DbConnection c, DbTransaction? tx, ConnectionInfo info, CancellationToken token)
        {
            await session.AttachmentContext(c, tx, info, request.Scope, token);
            var settings = await session.AttachmentConfigs(c, tx, info, copy, token);
            var configuration = session.AttachmentConfiguration(settings, info);
            // A missing revision fails the same way as a different one, so a page is never copied
            // under settings other than those the client saw.
            if (CompatibilityRevision(AttachmentRevision(settings), configuration) is not { } revision || revision != request.Revision)
                throw new ApiException(409, "attachment_compatibility_changed", "Lokalizacja plików zmieniła się. Otwórz ponownie ustawienia załączników.");
            AttachmentSupportedStorage(configuration);
            var files = new List<(string Id, RalroRen.Web.Attachments.AttachmentCompatibilityFile File)>();
            // True only when a gallery page is requested and no dk_gallery table exists, which
            // yields an empty page with no cursor instead of a query error.
            var gallery = request.Gallery && !(await ReadCatalogAsync(c, tx, info.Database, token)).Any(t => t.Name == "dk_gallery");
            if (gallery)
                return new RalroRen.Web.Attachments.AttachmentCompatibilityPage(Array.Empty<RalroRen.Web.Attachments.AttachmentCompatibilityResult>(), null);
            var table = request.Gallery ? "dk_gallery" : GalvenoAttachmentTable;
            if (request.Gallery) await session.GalleryContext(c, tx, info, request.Scope, token);
            // Both column lists keep the same order so the reader below can use fixed indexes;
            // only the attachment table skips rows with a deleted_time.
            var columns = request.Gallery ? "LEFT(tabela,260),idr,LEFT(nazwa,964),IFNULL(folder,0)" : "LEFT(rel_type,260),CASE WHEN IFNULL(idrec,0)>0 THEN idrec ELSE id_rel END,LEFT(adres,964),wielkosc";
            // LIMIT 13 reads one row beyond the page of twelve just to learn whether more rows
            // follow.
            await using (var command = Command(c, tx, $"SELECT id,{columns} FROM {Qualified(info.Database, table)} WHERE id>@after{(request.Gallery ? "" : " AND deleted_time IS NULL")} ORDER BY id LIMIT {13}"))
            {
                BusinessDb.AddWithValue(command.Parameters, "@after", after);
                await using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    var id = AttachmentTextValue(reader, 0, GlobalSearchPerTable);
                    var owner = AttachmentTextValue(reader, 1, 65);
                    var name = AttachmentTextValue(reader, 2, GlobalSearchPerTable);
                    var folder = AttachmentTextValue(reader, 3, 241);
                    var line = AttachmentTextValue(reader, 4, GlobalSearchPerTable);
                    files.Add((id, CompatibilityFile(request.Gallery, owner, name, folder, line)));
                }
            }
            // With after=100 and rows 101 to 113 returned, row 113 is dropped and the cursor
            // becomes "112", so the next call starts at 113.
            var hasMore = files.Count > 12;
            if (hasMore) files.RemoveAt(12);
            if (files.Count == 0) return new(Array.Empty<RalroRen.Web.Attachments.AttachmentCompatibilityResult>(), null);
            if (configuration.Mode == "2")
            {
                var copied = await ftp.CopyCompatibilityAsync(configuration, files, copy, token);
                // A null FTP result gives an empty page and a null cursor, which ends paging even
                // when more rows exist.
                return new(copied ?? [], copied is not null && hasMore ? files[^1].Id : null);
            }
            var results = new List<RalroRen.Web.Attachments.AttachmentCompatibilityResult>(files.Count);
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                // A row that CompatibilityFile could not build is reported as "invalid" without
                // touching storage; an I/O, permission or API error on one file becomes an "error"
                // result and the loop goes on.
                try { results.Add(new(file.Id, file.File?.Relative, file.File is null ? "invalid" : await RalroRen.Web.Attachments.AttachmentLocal.CopyCompatibilityAsync(configuration, file.File, copy, token))); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or ApiException)
                {
                    results.Add(new(file.Id, file.File?.Relative, "error"));
                    session._errors?.RecordException(error, "attachments", "compatibility-copy", "attachment_compatibility_file");
                }
            }
            return new(results, hasMore ? files[^1].Id : null);
        }
    }

    private sealed class RevisionCheckContext
    {
        public RalroRen.Web.Attachments.AttachmentOperationRequest request;
        public DatabaseSession Session;
        public DbConnection c;
        public DbTransaction? tx;
        public ConnectionInfo info;
        public string id;
        public CancellationToken ct;

        /// <summary>
        /// No check runs when the request has no expected revision; if the id has no stored
        /// revision, the lookup returns null and that counts as a change.
        /// </summary>
        internal async Task CheckRevisionAsync()
        {
            var expected = request.ExpectedRevision;
            if (expected is not null)
            {
                var revisions = await Session.AttachmentDeleteVersionsCore(c, tx, info, [id], ct);
                if (revisions.GetValueOrDefault(id) != expected)
                    throw new ApiException(409, "attachment_changed", "Załącznik lub jego właściciel zmienił się. Odśwież listę.");
            }
        }
    }

    private sealed class RebuildInspectionContext
    {
        public Dictionary<string, UtilityColumn> schema;
        public int inspected;

        internal void SetSchema(Dictionary<string, UtilityColumn> columns)
        {
            schema = columns;
        }

        /// <summary>
        /// Checks cancellation on each entry, then counts it; with a limit of 500 the 501st call
        /// throws a validation error, so the walk stops as soon as the directory proves too large.
        /// </summary>
        internal void RecordInspectedEntry(ref InspectionState state)
        {
            state.ct.ThrowIfCancellationRequested();
            if (++inspected > AttachmentRebuildLimit)
                throw new ApiException(422, "attachment_rebuild_limit", $"Katalog przekracza limit {AttachmentRebuildLimit} wpisów odbudowy.") { IsValidation = true };
        }
    }

    /// <summary>Per-walk state of a rebuild inspection: the token that stops it.</summary>
    private struct InspectionState
    {
        internal CancellationToken ct;
    }

    private sealed partial class MetadataSnapshotContext
    {
        /// <summary>
        /// Bundles what a metadata edit needs in one object: the session, form catalog, attachment
        /// id, request, stored value, FTP client and the file's bytes and name.
        /// </summary>
        public DatabaseSession Session;
        public FormCatalog catalog;
        public string id;
        public RalroRen.Web.Attachments.AttachmentMetadataEditRequest request;
        public string stored;
        public RalroRen.Web.Attachments.AttachmentFtp ftp;
        public byte[] bytes;
        public string fileName;
    }
}
