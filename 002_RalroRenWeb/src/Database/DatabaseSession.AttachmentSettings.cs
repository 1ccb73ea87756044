/*
 * Reads, saves and tests attachment storage settings kept as name/value rows in dk_configs. Each
 * operation establishes scope through AttachmentContext. AttachmentRevision over the stored values
 * serves as a concurrency token: reading returns it, and saving or testing rejects a stale one
 * with 409. Saving runs Serializable and locks the config rows. It refuses to move storage while
 * attachments or gallery rows exist, then writes ten keys. The stored password is never returned,
 * only a flag saying one exists.
 */
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Globalization;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public Task<AttachmentSettingsSnapshot> GetAttachmentSettingsAsync(
        CancellationToken ct = default)
        => QueryAsync<AttachmentSettingsSnapshot>(async (c, tx, info, ct) =>
        {
            // Admin permission is checked before any configuration is returned.
            var scope = await AttachmentContext(c, tx, info, null!, ct);
            var values = await AttachmentConfigs(c, tx, info, false, ct);
            var settings = AttachmentConfiguration(values, info);
            // The password is blanked in the returned settings and replaced by a has-password
            // flag.
            return new(
                scope,
                AttachmentRevision(values),
                settings with { Password = null },
                !string.IsNullOrEmpty(settings.Password),
                AttachmentMaximumBytes);
        }, ct);

    public Task<AttachmentSettingsSnapshot> SaveAttachmentSettingsAsync(
        IConfiguration configuration, AttachmentSettingsRequest request,
        CancellationToken ct = default)
    {
        // Scope and settings are validated before a database connection is used.
        AttachmentExpected(request.Scope);
        if (request.Settings is null)
            throw new ApiException(400, "attachment_settings", "Brakuje ustawień załączników.");
        request.Settings.Validate(editing: true);
        return MutateAsync(configuration, async (c, transaction, info, ct) =>
        {
            var tx = transaction;
            var scope = await AttachmentContext(c, tx, info, request.Scope, ct);
            await AttachmentEngine(c, tx, info, "dk_configs", ct);
            // The config values are read with locking, so a concurrent save cannot slip in between
            // the revision check and the writes.
            var values = await AttachmentConfigs(c, tx, info, true, ct);
            if (AttachmentRevision(values) != request.Revision)
                throw new ApiException(409, "attachment_settings_changed", "Ustawienia załączników zmieniły się. Otwórz je ponownie.");
            var previous = AttachmentConfiguration(values, info);
            var next = WithAttachmentPassword(previous, request.Settings);
            // Exact text comparison is required.
            if (previous.Mode != next.Mode || (next.Mode == "2" && (previous.Host != next.Host ||
                previous.Port != next.Port || previous.Username != next.Username ||
                previous.RemoteDirectory != next.RemoteDirectory)) || (next.Mode == "3" && previous.LocalDirectory != next.LocalDirectory))
            {
                // Only attachments not soft-deleted count, and the matching row is locked.
                await using var existing = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, GalvenoAttachmentTable) + " WHERE deleted_time IS NULL LIMIT 1 FOR UPDATE");
                var hasAttachments = await existing.ExecuteScalarAsync(ct) is not null;
                var hasGallery = false;
                // Existing photos must not be rehomed accidentally. Only checked after a real storage
                // mode or fixed-endpoint change.
                if ((await ReadCatalogAsync(c, tx, info.Database, ct)).Any(t => t.Name == "dk_gallery"))
                {
                    await using var gallery = Command(c, tx, "SELECT id FROM " + Qualified(info.Database, "dk_gallery") + " LIMIT 1 FOR UPDATE");
                    hasGallery = await gallery.ExecuteScalarAsync(ct) is not null;
                }
                if (hasAttachments || hasGallery)
                    throw new ApiException(409, "attachment_migration_required", "Baza ma już załączniki. Zmiana miejsca przechowywania wymaga przeniesienia plików. Możesz zmienić hasło lub FTPS, zachowując obecną lokalizację.");
            }
            // All ten keys are written on every save. "zalaczniki_katalogzdalny_zal" is always
            // cleared, booleans become "1" or "0", the port is written in invariant culture, and a
            // null password is stored as empty text.
            var updated = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["zalaczniki"] = next.Mode,
                ["zalaczniki_ftp"] = next.Host,
                ["zalaczniki_port"] = next.Port.ToString(CultureInfo.InvariantCulture),
                ["zalaczniki_uzytkownik"] = next.Username,
                ["zalaczniki_haslo"] = next.Password ?? "",
                ["zalaczniki_katalogzdalny"] = next.RemoteDirectory,
                ["zalaczniki_katalogzdalny_zal"] = "",
                ["zalaczniki_katalog"] = next.LocalDirectory,
                ["weryfikuj_zalaczniki"] = next.Verify ? "1" : "0",
                ["g5_zalaczniki_ftps"] = next.Tls ? "1" : "0"
            };
            var configColumns = await ReadUtilityColumnsAsync(c, tx, info.Database, "dk_configs", ct);
            foreach (var config in updated)
            {
                // Existing keys are updated with a byte-exact name match. Missing keys are
                // inserted, with audit columns only if the table has them. The @uid and @time
                // parameters are bound either way.
                await using var update = Command(c, tx, values.ContainsKey(config.Key)
                    ? "UPDATE " + Qualified(info.Database, "dk_configs") + " SET wartosc=@value WHERE BINARY nazwa=BINARY @name"
                    : "INSERT INTO " + Qualified(info.Database, "dk_configs") + " (nazwa,wartosc" + (configColumns.ContainsKey("add_id_users") ? ",add_id_users" : "") + (configColumns.ContainsKey("add_time") ? ",add_time" : "") + ") VALUES (@name,@value" + (configColumns.ContainsKey("add_id_users") ? ",@uid" : "") + (configColumns.ContainsKey("add_time") ? ",@time" : "") + ")");
                BusinessDb.AddWithValue(update.Parameters, "@name", config.Key);
                BusinessDb.AddWithValue(update.Parameters, "@value", config.Value);
                BusinessDb.AddWithValue(update.Parameters, "@uid", scope.UserId);
                BusinessDb.AddWithValue(update.Parameters, "@time", AttachmentTime(configColumns, "add_time"));
                await update.ExecuteNonQueryAsync(ct);
            }
            // The returned revision is computed from the values just written.
            return new AttachmentSettingsSnapshot(scope, AttachmentRevision(updated),
                // Omit stored password from response.
                next with { Password = null }, !string.IsNullOrEmpty(next.Password), AttachmentMaximumBytes);
        }, true, ct, IsolationLevel.Serializable);
    }

    /// <summary>
    /// Tests the FTP connection without writing anything. The request settings are merged with the
    /// stored configuration by WithAttachmentPassword, and the stored revision must still match.
    /// </summary>
    public Task<bool> TestAttachmentFtpAsync(
        AttachmentSettingsRequest request, AttachmentFtp ftp,
        CancellationToken ct = default)
    {
        AttachmentExpected(request.Scope);
        if (request.Settings is null)
            throw new ApiException(400, "attachment_settings", "Brakuje ustawień FTP.");
        request.Settings.Validate(editing: true);
        if (request.Settings.Mode != "2")
            throw new ApiException(400, "attachment_ftp_mode", "Wybierz przechowywanie na FTP.");
        return QueryAsync(async (c, tx, info, ct) =>
        {
            await AttachmentContext(c, tx, info, request.Scope, ct);
            var stored = await AttachmentConfigs(c, tx, info, false, ct);
            if (AttachmentRevision(stored) != request.Revision)
                throw new ApiException(409, "attachment_settings_changed", "Otwórz ustawienia ponownie.");
            return await ftp.TestAsync(WithAttachmentPassword(AttachmentConfiguration(stored, info), request.Settings), ct);
        }, ct);
    }
}
