/*
 * Maps the integer colour marks stored on list records to CSS hex colours for the navigation list.
 * Positive stored values are colours kept in byte-swapped order and converted by Hex and Color.
 * Negative values point at a named palette row in dk_oznaczenia, which RowsAsync loads through
 * ReadAsync only when some row needs it.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Navigation;

public sealed record ListMark(string Id, string Name, int Color, string Hex);

public static class NativeListMarks {
  public const string FilterId = "$native/fscolor";

  /// <summary>
  /// The stored integer keeps red in the low byte and blue in the high byte, so 255 becomes
  /// "#ff0000" and 0xFF0000 becomes "#0000ff".
  /// </summary>
  public static string Hex(int color) => $"#{color & 255:x2}{(color >> 8) & 255:x2}{(color >> 16) & 255:x2}";

  /// <summary>
  /// Inverse of Hex; accepts only "#" followed by six hex digits and throws a 400 otherwise.
  /// </summary>
  public static int Color(string hex) {
    if(hex.Length != 7 || hex[0] != '#' || !int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var rgb))
      throw new ApiException(400, "list_color", "Wybierz poprawny kolor.", null);
    // Swaps the outer bytes back, e.g. "#ff0000" parses to 0xFF0000 and is stored as 255.
    var value = ((rgb & 255) << 16) | (rgb & 65280) | ((rgb >> 16) & 255);
    // Zero is refused because RowsAsync treats a stored 0 as no mark, so black would never show as
    // a colour.
    if(value == 0)
      throw new ApiException(422, "list_color_black", "Kolor czarny wybierz ze zdefiniowanych oznaczeń; wartość 0 usuwa oznaczenie w starym programie.", null);
    return value;
  }

  internal static async Task<IReadOnlyList<ListMark>> ReadAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, DatabaseSession database, CancellationToken ct) {
    await database.RequireTableAllowedAsync("dk_oznaczenia", ct, true);
    // When any of the three columns is missing, the palette is treated as empty instead of failing
    // on the query below.
    await using var exists = DatabaseSession.Command(c, tx, "SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=@db AND TABLE_NAME='dk_oznaczenia' AND COLUMN_NAME IN ('id','nazwa','kolor')");
    BusinessDb.AddWithValue(exists.Parameters, "@db", info.Database);
    if(Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) != 3)
      return [];
    // Fetching 1001 rows lets the loop detect more than 1000 entries and reject the list rather
    // than silently truncate it.
    await using var cmd = DatabaseSession.Command(c, tx, "SELECT id,nazwa,kolor FROM dk_oznaczenia ORDER BY nazwa DESC,id DESC LIMIT 1001");
    await using var reader = await cmd.ExecuteReaderAsync(ct);
    var result = new List<ListMark>();
    while(await reader.ReadAsync(ct)) {
      if(result.Count == 1000)
        throw new ApiException(422, "list_marks_limit", "Lista oznaczeń przekracza 1000 kolorów.", null);
      var id = Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!;
      // Rows whose id SourceGroups rejects, or whose colour is outside 0..0xffffff, are skipped; a
      // null name falls back to the id.
      if(!SourceGroups.ValidId(id) || !int.TryParse(Convert.ToString(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture), out var color) || color is < 0 or > 0xffffff)
        continue;
      result.Add(new(id, reader.IsDBNull(1) ? id : SqlTextValue.Read(reader, 1), color, Hex(color)));
    }
    return result;
  }

  /// <summary>
  /// Returns colours keyed by row position in the previewed page, reading fscolor for the page ids
  /// with one parameterised IN query.
  /// </summary>
  internal static async Task<IReadOnlyList<NavigationRowColor>> RowsAsync(DbConnection c, DbTransaction? tx, ConnectionInfo info, DatabaseSession database, RowPreview data, CancellationToken ct) {
    var index = data.Columns.ToList().FindIndex(name => name == "id");
    if(index < 0 || data.Rows.Count == 0)
      return [];
    var ids = data.Rows.Select(row => Convert.ToString(row[index], System.Globalization.CultureInfo.InvariantCulture)!).ToArray();
    await using var cmd = DatabaseSession.Command(c, tx, "SELECT id,fscolor FROM " + DatabaseSession.Identifier(data.Table) + " WHERE id IN (" + string.Join(',', ids.Select((_, i) => "@m" + i)) + ")");
    for(var i = 0; i < ids.Length; i++)
      BusinessDb.AddWithValue(cmd.Parameters, "@m" + i, ids[i]);
    var colors = new Dictionary<string, int>(StringComparer.Ordinal);
    await using(var reader = await cmd.ExecuteReaderAsync(ct))
      while(await reader.ReadAsync(ct))
        if(!reader.IsDBNull(1) && int.TryParse(Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture), out var value) && value != 0)
          colors[Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!] = value;
    // The palette is read only when some record carries a negative value, and a table or module
    // access error leaves it empty, so those rows get no colour.
    IReadOnlyList<ListMark> palette = [];
    if(colors.Values.Any(v => v < 0))
      try {
        palette = await ReadAsync(c, tx, info, database, ct);
      } catch(ApiException ex) when(ex.Code is "program_table_restricted" or "module_access_denied") {
      }
    var result = new List<NavigationRowColor>();
    // Rows whose id has no stored colour, or a stored 0, get no entry; duplicate ids on the page
    // each receive the same colour.
    for(var i = 0; i < ids.Length; i++)
      if(colors.TryGetValue(ids[i], out var color))
        if(color < 0) {
          // A negative value names a palette id, e.g. -12 matches the mark with id "12"; widening
          // to long keeps int.MinValue from overflowing on negation.
          var mark = palette.FirstOrDefault(m => m.Id == (-(long)color).ToString(System.Globalization.CultureInfo.InvariantCulture));
          if(mark is not null)
            result.Add(new(i, mark.Hex, mark.Name));
        } else if(color <= 0xffffff)
          result.Add(new(i, Hex(color), "Oznaczenie rekordu"));
    return result;
  }
}
