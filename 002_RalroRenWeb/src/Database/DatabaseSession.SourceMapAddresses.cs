using System.Data.Common;
using System.Text.RegularExpressions;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    /// <summary>
    /// Builds the map addresses of the selected records from the list's source maps: the first map
    /// whose conditions hold runs its SELECT for each selected id (":id:" in the query, or an id
    /// filter around it), and each row gives one address, either the named column or the address
    /// template with its ":column:" placeholders filled. With requireAny set, a list with no usable
    /// map fails with a list_map_ error even when no records are selected.
    /// </summary>
    internal async Task<IReadOnlyList<string>> SourceMapAddressesAsync(DbConnection c, DbTransaction tx,
        ConnectionInfo info, NavigationItem list, IReadOnlyList<string> ids, CancellationToken token,
        bool requireAny = false)
    {
        var license = _licenses is null ? null : await _licenses.StatusAsync(token, false);
        var conditions = list.SourceMaps.SelectMany(static map => map.Conditions).Distinct().ToArray();
        var permissions = await GetNavigationPermissionContextAsync(c, tx, info, token, conditions, list.Table);
        var map = list.SourceMaps.FirstOrDefault(map => map.Conditions.Count == 0
            || license is not null && NavigationConditions.Rejection(map.Conditions, license, permissions) is null);
        if (map is null)
        {
            if (requireAny || ids.Count > 0)
                throw new ApiException(422, "list_map_unavailable", "Żadna mapa tej listy nie jest dostępna dla bieżącego użytkownika.");
            return [];
        }
        var query = map.Query.Trim().TrimEnd(';');
        if (!query.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || query.Contains(';'))
            throw new ApiException(422, "list_map_query", "Zapytanie mapy musi być pojedynczym poleceniem SELECT.");
        RequireTableReadAccess(list.Table);
        var perId = Regex.IsMatch(query, ":id:", RegexOptions.IgnoreCase);
        var addresses = new List<string>();
        // The probe without records only checks that the query runs; it reads no rows.
        IEnumerable<string?> runs = ids.Count == 0 ? [null] : perId ? ids : [null];
        foreach (var id in runs)
        {
            var sql = perId
                ? Regex.Replace(query, ":id:", "@mapId", RegexOptions.IgnoreCase)
                : "SELECT * FROM (" + query + ") AS map_rows" + (ids.Count == 0 ? ""
                    : " WHERE map_rows.id IN (" + string.Join(',', ids.Select((_, index) => "@mapId" + index)) + ")");
            if (ids.Count == 0) sql = "SELECT * FROM (" + sql + ") AS map_probe LIMIT 0";
            await using var command = Command(c, tx, sql);
            if (perId) BusinessDb.AddWithValue(command.Parameters, "@mapId", id ?? "0");
            else for (var index = 0; index < ids.Count; index++) BusinessDb.AddWithValue(command.Parameters, "@mapId" + index, ids[index]);
            try
            {
                await using var reader = await command.ExecuteReaderAsync(token);
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var column = Array.FindIndex(names, name => name.Equals(map.Address, StringComparison.OrdinalIgnoreCase));
                while (await reader.ReadAsync(token))
                {
                    string Value(int index) => reader.IsDBNull(index) ? "" : SqlTextValue.Read(reader, index).Trim();
                    var address = column >= 0 ? Value(column)
                        : Regex.Replace(map.Address, ":([A-Za-z0-9_]+):", match =>
                        {
                            var index = Array.FindIndex(names, name => name.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
                            return index < 0 ? "" : Value(index);
                        }).Trim().Trim(',').Trim();
                    if (address.Length > 0) addresses.Add(address);
                }
            }
            catch (DbException exception)
            {
                throw new ApiException(422, "list_map_query", "Zapytanie mapy nie działa w bieżącej bazie: " + exception.Message);
            }
        }
        return addresses;
    }
}
