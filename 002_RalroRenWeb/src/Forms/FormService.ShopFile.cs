using System.Data;
using System.Data.Common;
using System.Xml.Linq;

using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Opens a shop file when Text and Revision are both null, and writes it when both are set; a
    /// request with only one of the two is rejected.
    /// </summary>
    public async Task<ShopFileSnapshot> EditShopFileAsync(string module, string key, string parentId,
        ShopFileEditRequest request, AttachmentFtp ftp, CancellationToken ct)
    {
        ValidateId(parentId, false);
        ValidateId(request.RecordId, false);
        // The revision read at open time must come back with the text so the file server can spot
        // a file that changed in between; a write without it is refused.
        if ((request.Text == null) != (request.Revision == null))
        {
            throw new ApiException(400, "shop_file_request", "Otwórz ponownie plik sklepu przed zapisem.");
        }
        var write = request.Text != null;
        var license = await RequireLicense(ct);
        var status = await _database.GetStatusSnapshotAsync(ct);
        var scope = FormSessionScope.From(status, module, key, parentId);
        using var lease = await _sessions.AcquireAsync(request.SessionId, scope, ct);
        RequireProgramAccess(lease.Plan.Form, license);
        // Even a read needs a writable form and a user whose role is 0, so the editor is never
        // opened from a read-only context.
        if (license?.ReadOnly == true
            || IsReadOnlyForm(lease.Context)
            || status.ApplicationSession?.User.Role != 0)
        {
            throw ReadOnlyFormFailure();
        }
        var source = ChildMenuSource(lease, request.SourceIdentity, false, false, null);
        if (!SourceTableEdit.ShopFile(module, source, request.DoubleClick))
        {
            throw new ApiException(403, "shop_file_source", "Ta pozycja XML nie otwiera edytora pliku sklepu.");
        }
        // The linked token also stops the operation when the session's source continuation is
        // cancelled, not just when the request is aborted.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, lease.SourceContinuationCancellation);
        var token = cancellation.Token;
        if (write)
        {
            // Writes are serialized through one semaphore while reads skip it; the finally block
            // releases only when this call acquired it, so the count stays balanced if the wait
            // throws.
            await _shopFileWrite.WaitAsync(token);
        }
        try
        {
            var (path, settings) = await _database.QueryAsync<(string, AttachmentSettings)>(
                (c, tx, info, queryCt) => ReadShopFileTargetAsync(c, tx, info, lease, source, parentId, request, queryCt),
                token);
            return await ftp.EditShopFileAsync(settings, path, request.Revision, request.Text, token);
        }
        finally
        {
            if (write)
            {
                _shopFileWrite.Release();
            }
        }
    }

    /// <summary>
    /// Reads the file that one row of the shop file list names, after checking that the row still
    /// belongs to this parent record. The list shows each file by its path under the shop's FTP
    /// folder in its first column, so that column's stored value is the path.
    /// </summary>
    private async Task<(string, AttachmentSettings)> ReadShopFileTargetAsync(DbConnection c, DbTransaction? tx,
        ConnectionInfo info, FormSessions.Lease lease, LegacyFormShowTable source, string parentId,
        ShopFileEditRequest request, CancellationToken ct)
    {
        var parent = await ChildParentAsync(lease, source, c, tx, info, ct);
        await RequireChildRowAsync(source, parentId, request.RecordId, parent, c, tx, info, ct);
        var column = source.Columns.OrderBy(item => item.Order).FirstOrDefault()?.Name;
        var row = await ReadRecord(c, tx, info.Database, source.ParentLink.ChildTable, request.RecordId, false, ct);
        if (column is null || row.GetValueOrDefault(column) is not { Length: > 0 } path)
            throw new ApiException(422, "shop_file_path", "Ta pozycja nie wskazuje pliku sklepu.");
        return (path.Replace('\\', '/').TrimStart('/'), await _database.ReadShopFileFtpAsync(c, tx, info, ct));
    }
}
