/*
 * Reads the company name and tax number for usage statistics, and always reports the connection
 * protocol. The session is checked under _gate to be the same login that was passed in. A
 * connection is created there and then opened and queried after the gate is released. Restricted
 * or ambiguous cases return the protocol with null name and number.
 */
using System.Data;
using System.Data.Common;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    // Identity for usage statistics: the tenant's own company record
    // (`id = 1`) with its name and tax number.
    internal async Task<UsageDatabaseContext?> ReadUsageContextAsync(
        ApplicationLoginResult login, CancellationToken ct)
    {
        // The gate guards the session fields compared below; it is released before any database
        // I/O.
        await _gate.WaitAsync(ct);
        ConnectionInfo info;
        DbConnection connection;
        try
        {
            // A null result means the session changed since this login: a different login time,
            // user or database.
            if (_connectionInfo is not { } current
                || _applicationSession is not { } installed
                || installed.LoggedInAt != login.LoggedInAt
                || installed.User.Id != login.User.Id
                || current.Database != login.Database)
                return null;
            info = current;
            // For branch-limited navigation, role 9 users without read access to dk_company,
            // external settings, no own connection string or a blocked company table, only the
            // protocol is reported.
            if (installed.BranchLimitedNavigation
                || (installed.User.Role == 9 && !ReadOnlyTableAllowed("dk_company"))
                || _externalSettings is not null
                || _connectionString is null
                || _moduleAccess.BlockedTables.Contains("dk_company"))
                return new UsageDatabaseContext(info.Protocol, null, null);
            connection = SessionConnection();
        }
        finally { _gate.Release(); }
        // The connection created under the gate is disposed here whatever path the method leaves
        // by.
        await using var owned = connection;
        await RequireTableAllowedAsync("dk_company", ct);
        await SqlServerEndpoint.OpenBusinessAsync(connection, info, ct);
        await using var transaction = await BusinessDb.BeginTransactionAsync(
            connection, IsolationLevel.ReadCommitted, true, ct);
        var schema = await ReadUtilityColumnsAsync(connection, transaction, info.Database, "dk_company", ct);
        // Without an id column the company record cannot be addressed.
        if (!schema.ContainsKey("id")) return new UsageDatabaseContext(info.Protocol, null, null);
        var db = new ApplicationSql(connection, transaction, info.Database);
        // Missing name or tax columns are selected as NULL, so the reader always has two fields.
        string Column(string name) => schema.ContainsKey(name) ? db.Quote(name) : "NULL";
        await using var command = db.Command(
            db.Select(
                $"{Column("nazwa")},{Column("nip")}",
                $"{db.Table("dk_company")} WHERE {db.Quote("id")}=1", 1),
            []);
        await using var reader = await command.ExecuteReaderAsync(ct);

        string company;
        string nip;
        // A missing company record or more than one row yields no identity.
        if (!await reader.ReadAsync(ct))
            return new UsageDatabaseContext(info.Protocol, null, null);
        company = reader.IsDBNull(0) ? "" : SqlTextValue.Read(reader, 0).Trim();
        nip = reader.IsDBNull(1)
            ? ""
            : new string(SqlTextValue.Read(reader, 1).Where(char.IsAsciiLetterOrDigit).ToArray())
                .ToUpperInvariant();
        if (await reader.ReadAsync(ct))
            return new UsageDatabaseContext(info.Protocol, null, null);
        // Control characters in the name become spaces.
        company = new string(company.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        // The tax number keeps only ASCII letters and digits, in upper case, and loses a PL prefix
        // before ten digits. For example, "pl 123-456-78-90" becomes "1234567890".
        if (nip.Length == 12
            && nip.StartsWith("PL", StringComparison.Ordinal)
            && nip[2..].All(char.IsAsciiDigit))
            nip = nip[2..];
        // An empty name becomes null and a longer one is cut to 240 characters. A tax number is
        // kept only at 1 to 24 characters.
        return new UsageDatabaseContext(
            info.Protocol,
            company.Length is 0 ? null : company[..Math.Min(company.Length, 240)],
            nip.Length is > 0 and <= 24 ? nip : null);
    }
}
