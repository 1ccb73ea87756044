using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Changes the quantity of one draft cart line, or removes it when delete is set, in one write
    /// transaction; the line's version must still be the one the client shows.
    /// </summary>
    public Task<bool> WorkspaceCartEditAsync(IConfiguration cfg, long id, CartEditRequest request, bool delete, CancellationToken ct)
    {
        if (!delete) CartQuantity(request.Quantity);
        return MutateAsync(cfg, (c, tx, info, token) => ApplyCartEditAsync(c, tx, info, request, id, delete, token), true, ct);
    }
}
