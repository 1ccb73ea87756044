/*
 * Builds a metadata snapshot of one attachment. It loads the row through the shared attachment
 * query, checks that the row's table is allowed and decides whether the caller may edit it. It
 * then rereads the live row for a revision hash, history text and text-field overflow. Both reads
 * use the same connection and optional transaction.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable {
	/// <summary>A text column of the attachment table read up to limit characters.</summary>
	static string TextReadExpression(DbConnection c, string column, int limit) => BusinessDb.TextPrefix(c, GalvenoAttachmentTable, column, limit);
	private async Task<AttachmentMetadataSnapshot> AttachmentMetadataSnapshotRow(DbConnection c, DbTransaction? tx, ConnectionInfo info, AttachmentScope scope, XmlForm form, LegacyMediaObject? media, AttachmentTarget target, string id, Dictionary<string, DatabaseSession.UtilityColumn> schema, bool locked, CancellationToken ct) {
		AttachmentItem row;
		await using (var query = AttachmentQuery(c, tx, info, target, form, id, locked, media, schema.ContainsKey("pobran"), false, true)) {
			await using var reader = await query.ExecuteReaderAsync(ct);
			if (!await reader.ReadAsync(ct)) throw AttachmentMissing();
			row = AttachmentRow(reader);
		}
		await RequireTableAllowedAsync(row.Table, ct, true);
		// The row counts as owned only when it belongs to the editor's table (or the form's table)
		// and the target record, and, when media is given, sits in the same folder.
		var owns = row.Table == (target.NativeEditor?.Editor.Table ?? form.Table)
			&& row.RecordId == target.RecordId
			&& (media is null || media.Folder == row.Folder);
		// Editing needs ownership, media that is not read-only, and level-2 permission on both the
		// attachment and the parent record; short-circuiting skips the permission queries once an
		// earlier check fails.
		var update = owns && media?.ReadOnly != true && await CheckPascalPermissionAsync(c, tx, info, 2, GalvenoAttachmentTable, id, ct) && await CheckPascalPermissionAsync(c, tx, info, 2, form.Table, target.RecordId, ct);
		var columns = new[] { "id", "rel_type", "id_rel", "idrec", "adres", "nazwa", "kategoria", "opis", "publiczny", "wielkosc", "podkatalog", "modyf_id_users", "modyf_time", "deleted_time" };
		// Each column becomes 'v' plus its hex value, or 'n' when null, followed by '|', so null
		// and empty values hash differently.
		var revision = $"UPPER(SHA2(CONCAT({string.Join(',', columns.Select(name => $"IFNULL(CONCAT('v',HEX({DatabaseSession.Identifier(name)})),'n'),'|'"))}),256))";
		revision=BusinessDb.RevisionExpression(c,revision,columns);
		var longRows = schema.ContainsKey("historia") ? TextReadExpression(c, "historia", 8000) : "''";
		var sql = $"SELECT {revision},{longRows},{TextReadExpression(c, "nazwa", 241)},{TextReadExpression(c, "kategoria", 201)},{TextReadExpression(c, "opis", 8001)} FROM {DatabaseSession.Qualified(info.Database, GalvenoAttachmentTable)} WHERE id=@id AND deleted_time IS NULL";
		await using var current = DatabaseSession.Command(c, tx, sql);
		BusinessDb.AddWithValue(current.Parameters, "@id", id);
		await using var currentReader = await current.ExecuteReaderAsync(ct);
		if (!await currentReader.ReadAsync(ct)) throw AttachmentMissing();
		var revisionText = BusinessDb.ReadRevision(c,currentReader, 0);
		var historyKey = AttachmentTextValue(currentReader, 1, 8000);
		var overflow = new List<string>();
		// Each field is read one character past its limit, so a 241-character name exceeds 240 and
		// is listed.
		foreach (var (name, index, limit) in new (string Name, int Index, int Limit)[] { ("name",2,240),("category",3,200),("description",4,8000) }) if (AttachmentTextValue(currentReader,index,limit+1).Length>limit)overflow.Add(name);
		return new AttachmentMetadataSnapshot(scope, row, revisionText, historyKey, !update, overflow);
	}
}
