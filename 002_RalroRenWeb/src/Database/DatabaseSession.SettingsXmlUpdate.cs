/*
 * Applies one settings action to the selected records of a settings list inside a write
 * transaction. SettingsXmlUpdateAsync hands RunSettingsProcedureAsync to MutateAsync, which
 * supplies the connection, transaction and connection info. The procedure first checks identity,
 * licence and administrator rights and locks the caller's user row. It then rebuilds the
 * definition and resolves exactly one visible change, validates column types and navigation
 * conditions, and walks the selected ids. Each id is locked and re-read, updated only when its
 * value differs, and audited.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    /// <summary>
    /// Runs one settings action of the given kind in a write transaction; the definition is
    /// rebuilt inside it, so only the changes it allows at that moment can be applied.
    /// </summary>
    internal Task<NavigationContextResult> SettingsXmlUpdateAsync(Microsoft.Extensions.Configuration.IConfiguration configuration,
        string kind, Func<SettingsXmlActions.Source> definition, LicenseStatus license, string scope,
        NavigationContextRequest request, CancellationToken ct) =>
        MutateAsync(configuration, (c, transaction, info, token) => RunSettingsProcedureAsync(c, transaction, info,
            request, kind, definition, license, scope, token), true, ct);

    private async Task<NavigationContextResult> RunSettingsProcedureAsync(DbConnection c,
        DbTransaction? transaction, ConnectionInfo info, NavigationContextRequest request, string kind,
        Func<SettingsXmlActions.Source> definition, LicenseStatus license, string scope,
        CancellationToken token)
    {
        (ApplicationLoginResult login, int status) = await WorkspaceIdentity(c, transaction, info,
            scope, token, false);
        // A non-zero workspace status, an unusable licence or a read-only licence all stop the
        // action before anything is locked.
        if (status != 0 || !license.CanUse || license.ReadOnly)
            throw SettingsActionRestricted();
        await RequireAdministrationIdentityAsync(c, transaction, info, token, true);

        // Locks the caller's own user row for the rest of the transaction. A missing or deleted
        // row yields null, which Convert.ToString turns into "", so it is rejected like any status
        // other than "0".
        await using (DbCommand lockUser = Command(c, transaction, "SELECT status FROM " +
            Qualified(info.Database, "dk_users") +
            " WHERE id=@id AND IFNULL(visdel,0)<=0 FOR UPDATE"))
        {
            BusinessDb.AddWithValue(lockUser.Parameters, "@id", login.User.Id);
            if (Convert.ToString(await lockUser.ExecuteScalarAsync(token),
                CultureInfo.InvariantCulture) != "0")
                throw SettingsActionRestricted();
        }
        // The definition is built only after the locks are taken, so the allowed changes reflect
        // state seen inside this transaction.
        SettingsXmlActions.Source source = definition();
        // Two items are enough to tell the cases apart: no match, or two changes sharing the key,
        // both end in 422.
        SettingsXmlActions.Change[] changes = [.. source.Changes
            .Where(change => change.Action.Key == request.Key).Take(2)];
        if (changes.Length != 1 || !changes[0].Action.Visible) throw new ApiException(422,
            "settings_action_unavailable", "To polecenie nie jest dostępne na bieżącej liście ustawień.");
        SettingsXmlActions.Change change = changes[0];
        using IDisposable? sourceContext = XmlDiagnosticContext.Bind(change.Action.XmlSource);
        SettingsPreviewDefinition settings = SettingsDefinition(kind);
        // Only the required integer columns and the target field are looked up.
        Dictionary<string, UtilityColumn> schema = await WorkspaceSchema(c, transaction, info,
            source.Table, [..settings.RequiredIntegers, change.Field], token, true);
        // A change that clears the field (no Value) skips the integer check on its target column.
        if (settings.RequiredIntegers.Any(name => !IntegerType(schema[name].Type)) ||
            (change.Value.HasValue && !IntegerType(schema[change.Field].Type)))
            throw SettingsSchemaUnsupported();
        NavigationPermissionContext permissions = await GetNavigationPermissionContextAsync(c,
            transaction, info, token, change.Action.Conditions, source.Table);
        if (NavigationConditions.Rejection(change.Action.Conditions, license, permissions) is not null)
            throw SettingsActionRestricted();
        string table = Qualified(info.Database, source.Table);
        string field = QuoteIdentifier(schema[change.Field].Name);
        string predicate = SettingsPredicate(kind, name => QuoteIdentifier(schema[name].Name));
        // Duplicates collapse and ids are sorted ordinally, so each row is locked once and in a
        // fixed order. For example, ["2","10","2"] becomes ["10","2"].
        string[] ids = [.. request.SelectedIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)];
        // One audit set is captured before the loop and shared by every record written below.
        long? auditSet = await LegacyRecordAudit.CaptureAsync(c, transaction, info.Database,
            false, token);
        foreach (string id in ids)
        {
            // A non-numeric or out-of-range id makes long.Parse throw.
            long value = long.Parse(id, CultureInfo.InvariantCulture);
            // A null Value also counts as != 0, so clearing the caller's own status is refused
            // too.
            if (kind == "users" && change.Field == "status" && change.Value != 0 && id == login.User.Id)
                throw new ApiException(409, "settings_action_self", "Zalogowany Administrator nie może w " +
                    "ten sposób odebrać sobie uprawnień.");
            object? old;
            // The CASE column shows whether the row satisfies the list predicate. LIMIT 2 lets a
            // duplicated id be detected while both rows are locked.
            await using (DbCommand check = Command(c, transaction, "SELECT " + field + ",CASE WHEN (" +
                predicate + ") THEN 1 ELSE 0 END FROM " + table + " WHERE id=@id LIMIT 2 FOR UPDATE"))
            {
                BusinessDb.AddWithValue(check.Parameters, "@id", value);
                await using DbDataReader reader = await check.ExecuteReaderAsync(token);
                old = await reader.ReadAsync(token) && reader.GetInt32(1) == 1
                    ? reader.GetValue(0) : throw new ApiException(404, "settings_record_missing",
                        "Zaznaczony rekord nie należy do bieżącej listy ustawień. Odśwież listę.");
                if (await reader.ReadAsync(token)) throw new ApiException(409, "settings_record_ambiguous",
                    "Identyfikator nie wskazuje jednego rekordu ustawień. Transakcję wycofano.");
            }
            // Values are compared as invariant strings, so an old 1 and a new 1 both give "1" and
            // no write happens. A clearing change writes only when the field is not already NULL.
            if (change.Value.HasValue
                ? Convert.ToString(old, CultureInfo.InvariantCulture) != change.Value.Value.ToString(CultureInfo.InvariantCulture)
                : old != DBNull.Value)
            {
                await using DbCommand update = Command(c, transaction,
                    "UPDATE " + table + " SET " + field + "=@value WHERE id=@id");
                BusinessDb.AddWithValue(update.Parameters, "@id", value);
                BusinessDb.AddWithValue(update.Parameters, "@value", (object?)change.Value ?? DBNull.Value);
                await update.ExecuteNonQueryAsync(token);
                // An audit entry is written only for rows that were actually updated.
                await LegacyRecordAudit.RecordAsync(c, transaction, info.Database,
                    auditSet, login.User, login.Branch?.Id, source.Table, id, "", false, true, token,
                    null, default);
            }
        }
        return new NavigationContextResult(true, true, [], null);
    }
}
