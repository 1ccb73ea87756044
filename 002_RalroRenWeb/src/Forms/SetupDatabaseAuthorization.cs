/*
 * Checks that the current Administrator may run a setup form for the company record (`dk_company`)
 * or the CEIDG variable (`dk_variables`) on a given connection. There are three ways to build it.
 * The default constructor requires the embedded private database. `ForCompanySettings` allows
 * company record 1 on the captured connection for a role-0 Administrator with write permission.
 * `ForCompanyCreation` hands target and context checks to `SourceCompanyCreation`. The constructor
 * checks both the target and the identity, and `Validate` is meant to be called again later to
 * confirm that the connection, login, record, table and `native:setupProfile` host value still
 * match what was captured.
 */
using System.Globalization;
using RalroRen.Web.Database;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed class SetupDatabaseAuthorization
{
    private readonly DatabaseSession _session;
    private readonly IConfiguration _configuration;
    private readonly ConnectionInfo _connection;
    /// <summary>
    /// True only on the `ForCompanySettings` path, where it selects the company-settings branch of
    /// `RequireTarget`.
    /// </summary>
    private readonly bool _companySettings;
    private readonly SourceCompanyCreation? _creation;
    internal bool IsCompanyCreation => _creation is not null;
    public string Profile { get; }
    public string Database => _connection.Database;
    public string UserId { get; }
    public string RecordId { get; }

    /// <summary>
    /// Neither company-settings nor creation applies here, so `RequireTarget` takes the private
    /// embedded database branch.
    /// </summary>
    internal SetupDatabaseAuthorization(DatabaseSession database, IConfiguration configuration,
        ConnectionInfo info, string profile, string userId, string recordId)
        : this(database, configuration, info, profile, userId, recordId, false)
    {
    }

    internal static SetupDatabaseAuthorization ForCompanySettings(DatabaseSession database,
        IConfiguration configuration, ConnectionInfo info, string userId, string recordId)
        => new(database, configuration, info, "company", userId, recordId, true);

    internal static SetupDatabaseAuthorization ForCompanyCreation(DatabaseSession database,
        IConfiguration configuration, ConnectionInfo info,
        PascalExecutionContext context, SourceCompanyCreation creation)
    {
        // The context is checked before the object is built, and `Validate` checks it again later.
        creation.RequireContext(info, context);
        return new(database, configuration, info, "company", creation.Scope.UserId, creation.RecordId, false, creation);
    }

    private SetupDatabaseAuthorization(DatabaseSession database, IConfiguration configuration,
        ConnectionInfo info, string profile, string userId, string recordId, bool companySettings,
        SourceCompanyCreation? creation = null)
    {
        _session = database;
        _configuration = configuration;
        _connection = info;
        _companySettings = companySettings;
        _creation = creation;
        Profile = profile;
        UserId = userId;
        RecordId = recordId;
        // This runs after all fields are assigned, because `RequireTarget` reads `_creation`,
        // `_companySettings`, `Profile` and `RecordId`.
        RequireTarget(info);
        // The profile must be "company" or "ceidg", and the user id must be a positive integer
        // equal to the current Administrator's id; a missing Administrator also fails. Without a
        // creation, the record must be positive, and for "company" it must be exactly "1", so
        // "ceidg"/"7" passes and "company"/"2" fails. With a creation, both ids must equal the
        // creation's ids.
        if (profile is not ("company" or "ceidg") || !Positive(userId)
            || (creation is null && (!Positive(recordId)
                || (profile == "company" && recordId != "1")))
            || (creation is not null && (profile != "company" || creation.RecordId != recordId
                || creation.Scope.UserId != userId))
            || database.AdministrationUser?.Id != userId)
            throw new ApiException(403, "setup_form_scope",
                "Konfiguracja wymaga aktualnego Administratora i właściwego rekordu.");
    }

    internal void Validate(ConnectionInfo info, PascalExecutionContext context)
    {
        RequireTarget(info);
        _creation?.RequireContext(info, context);
        // Comparing against the captured `_connection` rejects a form that has switched to another
        // connection since construction. The expected table follows the profile: `dk_company` for
        // company and `dk_variables` for ceidg.
        if (info != _connection || context.LoginIdentity?.UserId != UserId
            || context.RecordId != RecordId || _session.AdministrationUser?.Id != UserId
            || context.TableName != (Profile == "company" ? "dk_company" : "dk_variables")
            || context.HostValues.GetValueOrDefault("native:setupProfile") != Profile)
            throw new ApiException(403, "setup_form_scope",
                "Połączenie lub tożsamość formularza konfiguracji zmieniły się.");
    }

    private void RequireTarget(ConnectionInfo info)
    {
        if (_creation is not null)
        {
            _creation.RequireTarget(_session, _configuration, info);
            return;
        }

        if (!_companySettings)
        {
            RequirePrivateTarget(info);
            return;
        }

        // The comparison with `_connection` matters mainly when this is called from `Validate`.
        // The Administrator's role must be 0.
        if (Profile != "company" || RecordId != "1" || info != _connection
            || _session.AdministrationUser?.Role != 0)
            throw new ApiException(403, "company_settings_scope",
                "Edycja danych firmy wymaga Administratora i rekordu firmy 1 w tym samym połączeniu.");
        // The write-permission check runs only after the scope checks above have passed.
        _session.RequireWritePermission(_configuration, info, true);
    }

    private void RequirePrivateTarget(ConnectionInfo info)
    {
        if (info.Host != "127.0.0.1" || info.Port != _configuration
            .GetValue<int>("EmbeddedDatabasePort", 3377)
            || !_session.IsCreatedLocalTarget(info.Host, info.Port, info.Database, info.Username))
            throw new ApiException(403, "setup_private_database",
                "Konfiguracja wymaga prywatnej bazy serwera programu.");
    }

    /// <summary>
    /// `NumberStyles.None` rejects signs and whitespace, so "+5", " 5" and "0" fail, while "05"
    /// parses as 5 and passes.
    /// </summary>
    private static bool Positive(string value) => long.TryParse(value,
        NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;
}
