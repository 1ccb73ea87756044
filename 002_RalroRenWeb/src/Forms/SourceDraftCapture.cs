using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Stored values as a draft keeps them: the record's own text form (invariant numbers and dates,
/// Base64 for binary data), with NULL as an empty text.
/// </summary>
internal static class SourceDraftStorage
{
    internal static string Read(DbDataReader reader, int index) => FormService.StoredValue(reader, index) ?? "";
}

/// <summary>
/// The size one capture of draft rows may take: at most 200 rows and as much text as a draft
/// holds in memory (its serialized form is limited to 1 000 000 characters), checked while the
/// rows are read so an oversized source fails before it is held whole.
/// </summary>
internal sealed class SourceDraftCaptureBudget(string table, long relation, string variant, bool invoiceRows = false)
{
    private const int MaximumRows = 200;
    private const long MaximumCharacters = 1_000_000;
    private int _rows;
    private long _characters;

    internal void StartRow()
    {
        if (++_rows > MaximumRows) throw Exceeded("przekracza limit 200 pozycji roboczych");
    }

    /// <summary>
    /// A binary value becomes Base64 text, four characters for every three bytes.
    /// </summary>
    internal void CheckBinaryLength(long bytes)
    {
        if (_characters + (bytes + 2) / 3 * 4 > MaximumCharacters) throw Exceeded("przekracza limit pamięci szkicu");
    }

    internal void Field(string column, string value)
    {
        _characters += column.Length + value.Length;
        if (_characters > MaximumCharacters) throw Exceeded("przekracza limit pamięci szkicu");
    }

    private ApiException Exceeded(string reason) => SourceDocumentDraft.Failure(
        (invoiceRows ? "Pozycje faktury" : "Pozycje tabeli " + table)
        + (relation > 0 ? " (dokument " + relation.ToString(CultureInfo.InvariantCulture) + ", wariant " + variant + ") " : " ")
        + reason + ".");
}
