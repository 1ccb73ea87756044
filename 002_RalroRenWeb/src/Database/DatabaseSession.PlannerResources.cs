/*
 * Performs one resource-planner write (add, text edit, move or delete of an event) inside a
 * caller-supplied connection and transaction. The steps run in a fixed order. Authorization is
 * done first, and then the operation token is registered so a repeated request returns its earlier
 * result. Pascal permission, resource range and version checks come next, and an optional add
 * callback may veto the write or turn it into a form. Table limits, the SQL write and a scoped
 * read-back follow. Before any result is returned, the planner revision is compared with the one
 * seen at authorization.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    private sealed partial class ResourcePlannerWriteScope
    {
        internal async Task<SourceResourcePlannerWriteResult> ExecuteResourcePlannerWriteAsync(
            DbConnection c,
            DbTransaction transaction,
            ConnectionInfo info,
            CancellationToken token)
        {
            var authorization = await session.AuthorizeResourcePlanner(
                c, transaction, info, current, request.Scope, request.Fingerprint, token);
            // Diagnostics stay bound to the planner's XML source until the method exits.
            using var diagnostics = XmlDiagnosticContext.Bind(authorization.Origin.Item.XmlSource);
            RequireResourceWrite(authorization);
            RequireResourceIdentityProjection(authorization);
            var definition = authorization.Origin.Definition;
            // A non-null result from Begin means this operation token already completed. That
            // stored result is returned without writing again.
            if (session._resourcePlannerOperations.Begin(
                request.OperationToken, request.Scope,
                ResourceOperationOrigin(authorization),
                payload) is SourceResourcePlannerWriteResult completed)
            {
                result = completed;
                return completed;
            }
            began = true;
            // Permission codes: 1 for an add, 3 for "delete" and 2 for anything else. For example,
            // a "text" edit on an existing event checks code 2.
            if (!await session.CheckPascalPermissionAsync(
                c, transaction, info, adding ? 1 : request.Action == "delete" ? 3 : 2,
                definition.Table, request.Id, token))
                throw new ApiException(403, "resource_planner_write_access",
                    "Brak uprawnień do tej zmiany w tabeli " + definition.Table + ".");
            // When a time range is selected, the target resource must be allowed for that day
            // range.
            if (selection is not null)
                await session.RequireResourceChoice(
                    c, transaction, info, authorization, selection.Resource,
                    day.From, day.To, token);
            ResourceSnapshot? before = null;
            if (!adding)
            {
                // Edits and deletes load the existing event first. Its version must match the
                // version the client read, compared without regard to case, or the write fails
                // with 409.
                before = await ResourceSnapshotAsync(c, transaction, info, authorization, request.Id!, token, true);
                await session.RequireResourceEvent(
                    c, transaction, info, authorization, request.Id!, day.From, day.To, token);
                if (!before.Version.Equals(request.ExpectedVersion, StringComparison.OrdinalIgnoreCase))
                    throw new ApiException(409, "resource_planner_version",
                        "Zdarzenie zmieniło się od odczytu. Odśwież planer przed kolejną zmianą.");
            }
            IReadOnlyList<PascalMessage> messages = Array.Empty<PascalMessage>();
            if (adding)
            {
                // A planner whose definition names a script cannot add events unless a callback
                // host is bound.
                if (definition.Script.Length > 0
                    && callback is null)
                    throw SourceResourcePlannerDefinition.Bad("Nie powiązano hosta callbacka fonaddplanner ze źródła " + definition.Script + ".");
                if (callback is not null)
                {
                var hook = await callback(
                    c, transaction, info, definition, selection,
                    new PascalLoginIdentity(
                        authorization.Identity.User.Id,
                        authorization.Identity.Branch?.Id), token);
                    // The callback messages are capped at 64, and their texts together at 64000
                    // bytes of UTF-8.
                    if (hook.Messages.Count > 64
                        || hook.Messages.Sum(static message =>
                            (long)System.Text.Encoding.UTF8.GetByteCount(message.Text)) > 64000L)
                        throw SourceResourcePlannerDefinition.Bad(
                            "Komunikaty callbacka przekraczają limit planera.");
                    // The messages are copied so the result does not depend on the callback's
                    // list.
                    messages = Array.AsReadOnly(hook.Messages.ToArray());
                    // A veto returns "veto" with id "0" and the callback messages. The revision is
                    // still checked first, so a changed planner raises an error rather than a
                    // stale veto.
                    if (!hook.Allowed)
                    {
                        if (current().Revision != authorization.Origin.Revision)
                            throw ChangedResourcePlanner();
                        return result = new SourceResourcePlannerWriteResult(
                            "veto", "0", null, messages, null);
                    }
                }
                // Without AutoAdd, nothing is inserted. The client gets a "form" result carrying
                // the form intent for the selection.
                if (!definition.AutoAdd)
                {
                    if (current().Revision != authorization.Origin.Revision)
                        throw ChangedResourcePlanner();
                    return result = new SourceResourcePlannerWriteResult(
                        "form", "0", null, messages,
                        ResourceFormIntent(definition, selection));
                }
            }
            await ResourceEngine(c, transaction, info, definition.Table, adding, token);
            if (adding)
            {
                // Session program restrictions take priority. Otherwise legacy restrictions are
                // built from the configuration and the license product.
                var restrictions = session._programs?.Restrictions
                    ?? Programs.LegacyRestrictions.ForConfiguration(
                        configuration, authorization.License.Product, null);
                await LegacyTableLimits.RequireInsertAsync(
                    c, transaction, info.Database, definition.Table, restrictions,
                    authorization.License, token, true);
            }
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // One timestamp is used for both add_time and modyf_time, so an inserted row gets
            // matching values.
            var now = DateTime.Now;
            if (selection is not null)
            {
                // The selected start and end are treated as UTC whatever their Kind, then stored
                // as Unix seconds. For example, 1970-01-01 00:01:00 becomes 60.
                values[definition.StartField] = new DateTimeOffset(
                    DateTime.SpecifyKind(selection.Start, DateTimeKind.Utc)).ToUnixTimeSeconds();
                values[definition.EndField] = new DateTimeOffset(
                    DateTime.SpecifyKind(selection.End, DateTimeKind.Utc)).ToUnixTimeSeconds();
                values[definition.ParentField] = selection.Resource;
            }
            // Only "add" and "text" set the description, using "" when none was sent. It is
            // written only if the definition names a description field.
            if (request.Action is "add" or "text")
            {
                var description = ResourceDescription(authorization, request.Description ?? "");
                if (definition.DescriptionField.Length > 0)
                    values[definition.DescriptionField] = description;
            }
            // Audit and branch columns are filled only when the table schema has them. A user
            // without a branch gets id_oddzial "0".
            if (adding)
            {
                if (authorization.Schema.ContainsKey("add_id_users"))
                    values["add_id_users"] = authorization.Identity.User.Id;
                if (authorization.Schema.ContainsKey("add_time"))
                    values["add_time"] = now;
                if (authorization.Schema.ContainsKey("id_oddzial"))
                    values["id_oddzial"] = authorization.Identity.Branch?.Id ?? "0";
            }
            // Every action except delete stamps the modifying user and time.
            if (request.Action != "delete")
            {
                if (authorization.Schema.ContainsKey("modyf_id_users"))
                    values["modyf_id_users"] = authorization.Identity.User.Id;
                if (authorization.Schema.ContainsKey("modyf_time"))
                    values["modyf_time"] = now;
            }
            var fields = values.ToArray();
            var table = Qualified(info.Database, definition.Table);
            // Value parameters are named @v0, @v1, … after each field's position in the fields
            // array. The UPDATE and DELETE statements also bind @id.
            var sql = request.Action == "delete"
                ? "DELETE FROM " + table + " WHERE " + Identifier(definition.IdField) + "=@id"
                : adding
                    ? "INSERT INTO " + table + " ("
                        + string.Join(',', fields.Select(static x => Identifier(x.Key)))
                        + ") VALUES ("
                        + string.Join(',', fields.Select(static (_, index) => "@v" + index))
                        + ")"
                    : "UPDATE " + table + " SET "
                        + string.Join(',', fields.Select(static (x, y) => Identifier(x.Key) + "=@v" + y))
                        + " WHERE " + Identifier(definition.IdField) + "=@id";
            await using var command = CreateCommand(c, transaction, sql);
            for (var i = 0; i < fields.Length; i++)
                BusinessDb.AddWithValue(command.Parameters, "@v" + i, fields[i].Value);
            if (!adding)
                BusinessDb.AddWithValue(command.Parameters, "@id", request.Id);
            var changed = await command.ExecuteNonQueryAsync(token);
            // A write must report zero or one affected row. A delete must report exactly one, or
            // the operation fails with 409.
            if (changed is < 0 or > 1
                || request.Action == "delete" && changed != 1)
                throw new ApiException(409, "resource_planner_write_count",
                    "Nie potwierdzono zmiany dokładnie jednego zdarzenia.");
            // An insert takes its new id from the command in invariant culture and passes it
            // through ResourceIdentity. Other actions keep the requested id.
            var identity = adding
                ? ResourceIdentity(BusinessDb.InsertedId(command).ToString(
                    System.Globalization.CultureInfo.InvariantCulture))!
                : request.Id!;
            ResourceSnapshot? after = request.Action == "delete"
                ? null
                : await ResourceSnapshotAsync(c, transaction, info, authorization, identity, token, true);
            if (after is not null)
            {
                // The saved id is looked up again through ResourcePlannerRows with the same
                // authorization. A null scalar means the row is no longer visible in the planner's
                // scope, and the exception is raised with the write rejected.
                var readBack = ResourcePlannerRows(authorization, new SourceSqlBoundCommand(
                    "SELECT " + Identifier(definition.IdField)
                    + " FROM " + Identifier(definition.Table)
                    + " WHERE " + Identifier(definition.IdField) + "=@rpSaved",
                    new (string, object?)[] { ("@rpSaved", identity) }));
                await using var read = CreateCommand(c, transaction, readBack.Sql);
                foreach (var parameter in readBack.Parameters)
                    BusinessDb.AddWithValue(read.Parameters, parameter.Item1, parameter.Item2);
                if (await read.ExecuteScalarAsync(token) is null)
                    throw new ApiException(403, "resource_planner_result_scope",
                        "Zmiana wyprowadziłaby zdarzenie poza dostępny zakres. Zapis wycofano.");
            }
            // This final revision check makes a planner change made during the write fail the
            // request instead of returning success.
            if (current().Revision != authorization.Origin.Revision)
                throw ChangedResourcePlanner();
            var response = new SourceResourcePlannerWriteResult(
                request.Action == "delete" ? "deleted" : "saved",
                identity, after?.Version, messages, null);
            result = response;
            // The result is stored and marked as handed off, so the outer code can commit it.
            handedOffForCommit = true;
            return response;
        }
    }
}
