/*
 * Computes a 64-bit fingerprint of the stock-related rows that link a correction document to its
 * basis document. Three reader passes over the basis lines, joined through accounts and positions
 * tied to the correction, collect line ids into movements and (product, warehouse) pairs into
 * products. When these are non-empty, follow-up queries over account movements, product movements
 * and the leg table stream the first column of each row into one SHA-256 hash, under the labels
 * "zz", "pz" and "ln". Every query runs in the given transaction, and all ids are embedded as
 * escaped literals or numeric lists. The first eight digest bytes are returned as a long.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// SQL text for the statements built here from document ids: a quoted literal, with quotes and
    /// backslashes escaped so a value can never end the literal early.
    /// </summary>
    private static class LegacySql
    {
        /// <summary>
        /// Backslashes and single quotes are both doubled inside single quotes; for example, O'B\
        /// becomes 'O''B\\'.
        /// </summary>
        internal static string String(string value) =>
            "'" + value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    private async Task<long> CaptureCorrectionAppliedChangesAsync(
        DbConnection connection,
        DbTransaction? transaction,
        ConnectionInfo info,
        string basisId,
        string correctionId,
        CancellationToken ct)
    {
        var movements = new List<long>();
        var products = new HashSet<(long Product, long Warehouse)>();
        // Runs a query in the shared transaction, calls visit on each row when it is given, and
        // returns the number of rows read.
        async Task<int> ForEachReaderAsync(
            string sql,
            Action<DbDataReader>? visit = null)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync(ct);
            var rows = 0;
            while (await reader.ReadAsync(ct))
            {
                rows++;
                visit?.Invoke(reader);
            }
            return rows;
        }
        // Only lines where -iloscp*(tryb-1) is non-zero are kept. For example, tryb=1 gives 0, so
        // the line is skipped. The same expression is the iti value the third query must match.
        var sign = "-1.0*p.iloscp*(k.tryb-1.0)";
        // Collects basis lines on accounts with rodzaj=0 and filia=1, a positive warehouse and a
        // position shared with the correction. Each line id is recorded, but a product/warehouse
        // pair is recorded only when neither value is NULL.
        await ForEachReaderAsync(
            "SELECT p.id, p.id_produktu, ph.id_magazynu FROM " +
            $"{info.Database}.dk_lista_pr p INNER JOIN {info.Database}.dk_produkty pr " +
            $"ON p.id_produktu=pr.id INNER JOIN {info.Database}.dk_produkty_poziomy ph " +
            $"ON ph.id_produktu=pr.id INNER JOIN {info.Database}.dk_konta k " +
            $"ON ph.id_konta=k.id INNER JOIN {info.Database}.dk_konta_stanowiska st " +
            $"ON k.id=st.id_konta INNER JOIN {info.Database}.dk_faktury_stanowiska fs " +
            $"ON fs.id_stanowiska=st.id_stanowiska WHERE p.id_naglowka={LegacySql.String(basisId)} " +
            $"AND fs.id_faktury={LegacySql.String(correctionId)} AND k.rodzaj=0 AND k.filia=1 " +
            $"AND ph.id_magazynu>0 AND {sign}<>0 ORDER BY p.id",
            reader =>
            {
                movements.Add(reader.GetInt64(reader.GetOrdinal("id")));
                var product = reader.GetOrdinal("id_produktu");
                var warehouse = reader.GetOrdinal("id_magazynu");
                if (!reader.IsDBNull(product) && !reader.IsDBNull(warehouse))
                {
                    products.Add((reader.GetInt64(product), reader.GetInt64(warehouse)));
                }
            });
        await ForEachReaderAsync(
            "SELECT i.id_produktu, ph.id_magazynu FROM " +
            $"{info.Database}.dk_faktury_pr i INNER JOIN {info.Database}.dk_produkty pr " +
            $"ON i.id_produktu=pr.id INNER JOIN {info.Database}.dk_produkty_poziomy ph " +
            $"ON ph.id_produktu=pr.id INNER JOIN {info.Database}.dk_konta k " +
            $"ON ph.id_konta=k.id INNER JOIN {info.Database}.dk_konta_stanowiska st " +
            $"ON k.id=st.id_konta INNER JOIN {info.Database}.dk_faktury_stanowiska fs " +
            $"ON fs.id_stanowiska=st.id_stanowiska WHERE i.id_faktury={LegacySql.String(basisId)} " +
            $"AND fs.id_faktury={LegacySql.String(correctionId)} AND k.rodzaj=0 AND k.filia=1 AND ph.id_magazynu>0",
            reader => products.Add((reader.GetInt64(0), reader.GetInt64(1))));
        // No visitor is given, so this pass only counts rows, and nothing it reads reaches the
        // hash.
        await ForEachReaderAsync(
            "SELECT z.idmagazyn, z.id, z.iti FROM " +
            $"{info.Database}.dk_magazyny_obroty z INNER JOIN {info.Database}.dk_faktury_pr p " +
            $"ON z.idmagazyn=p.id INNER JOIN {info.Database}.dk_produkty pr ON p.id_produktu=pr.id " +
            $"INNER JOIN {info.Database}.dk_produkty_poziomy ph ON ph.id_produktu=pr.id " +
            $"INNER JOIN {info.Database}.dk_konta k ON ph.id_konta=k.id " +
            $"INNER JOIN {info.Database}.dk_konta_stanowiska st ON k.id=st.id_konta " +
            $"INNER JOIN {info.Database}.dk_faktury_stanowiska fs ON fs.id_stanowiska=st.id_stanowiska " +
            $"WHERE p.id_faktury={LegacySql.String(basisId)} AND fs.id_faktury={LegacySql.String(correctionId)} " +
            $"AND z.ztab=pr.id AND z.uwagi IN('loihz','loohz') AND z.iti={sign} ORDER BY z.idmagazyn,z.id");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A NUL after both label and value keeps ("a","bc") and ("ab","c") from producing the same
        // bytes.
        void Write(string label, string value)
        {
            var buffer = Encoding.UTF8.GetBytes(label + "\0" + value + "\0");
            hash.AppendData(buffer);
        }
        async Task ContainsAsync(string sql, string label)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                Write(label, reader[0] is DBNull
                    ? "\u001f" : reader.GetFieldValue<object>(0)
                        .ToString() ?? string.Empty);
            }
        }
        // This guard keeps an empty list out of the IN clause. The ids are longs, so they are
        // joined as plain numbers.
        if (movements.Count != 0)
        {
            await ContainsAsync($"SELECT data,id_konta,id_kontr,typ,numer,adres,miejsce,nrpvn,nrpvs,pelvn,pelvs FROM" +
                $" {info.Database}.dk_konta_obroty WHERE id IN({string.Join(",", movements)}) ORDER " +
                "BY id", "zz");
            await ContainsAsync($"SELECT id_produktu,id_magazynu,tmp_wpavn,tmp_wpavn100," +
                $"stan_opk_avn,tmp_stan_opk_avn FROM {info.Database}.dk_produkty_obroty WHERE (rok,id) IN(" +
                $"SELECT rok,id FROM {info.Database}.dk_magazynowe_dekret_id_0 WHERE id IN(" +
                $"{string.Join(",", movements)})) ORDER BY id_produktu, id_magazynu", "pz");
        }
        if (products.Count != 0)
        {
            // The leg table name depends on whether the largest product id is below 4000000000.
            var legTable = products.Max(value => value.Product) < 4000000000 ? "dk_produkty_poziomy_leg" : "dk_produkty_poziomy_leg@db2";
            await ContainsAsync("SELECT data,p.rok,id_produktu,ph.id_magazynu,leg_wpavn,leg_w17," +
                $"leg_wpavn100,leg_w17_100,leg_stan_opk_avn FROM {info.Database}.{legTable} p " +
                $"INNER JOIN {info.Database}.dk_produkty_poziomy ph ON p.id_pp=ph.id WHERE" +
                $" (p.id_produktu,ph.id_magazynu) IN(" +
                string.Join(",", products.OrderBy(value => value.Product).Select(
                    value => FormattableString.Invariant(
                        $"({value.Product},{value.Warehouse})"))) + ") ORDER BY ph.id_magazynu,p.id", "ln");
        }
        // BitConverter reads the first eight digest bytes in the platform's byte order. When
        // neither list has entries, this is the digest of no input.
        return BitConverter.ToInt64(hash.GetHashAndReset(), 0);
    }
}
