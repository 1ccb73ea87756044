/*
 * Gives a Pascal script a `TInsert` object that carries exactly one PrestaShop stock or price
 * write. The mode is fixed by the table name: `ps_stock_available` stages an integer quantity, and
 * every other table stages a price. A script must call `Add` once with the value, then `Execute`
 * once with a narrow WHERE clause, and only then is the write handed to the operation returned by
 * the delegate. Member and index access, and any call out of order or with wrong arguments, raise
 * the same 422 error. `Free` is accepted at any time and closes the object.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class PrestaWriteInsert : IPascalHostObject
{
    /// <summary>
    /// Both patterns are anchored with `\A`…`\z` and take only quoted digits, so nothing can follow
    /// the clause; for example "where id_product='12' and id_product_attribute='0'" gives groups 12
    /// and 0.
    /// </summary>
    private static readonly Regex StockWhere = new(
        @"\A\s*where\s+id_product='([0-9]+)'\s+and\s+id_product_attribute='([0-9]+)'\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex PriceWhere = new(
        @"\A\s*where\s+id_product='([0-9]+)'\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private readonly bool _stock;
    private readonly PrestaWriteOperation.Target _target;
    private readonly long _profile;
    /// <summary>
    /// This is called again on every call, so the object stops working as soon as the delegate
    /// returns null.
    /// </summary>
    private readonly Func<PrestaWriteOperation?> _operation;
    private readonly string _table;
    /// <summary>
    /// Set by the first valid `Add` only; a second `Add` fails because it requires this to be
    /// empty, and `Execute` requires it to be set.
    /// </summary>
    private decimal? _value;
    private bool _closed;

    public PrestaWriteInsert(
        PrestaWriteOperation.Target target,
        long profile,
        Func<PrestaWriteOperation?> operation,
        string table)
    {
        _target = target;
        _profile = profile;
        _operation = operation;
        _table = table;
        _stock = _table == "ps_stock_available";
    }

    public string PascalType => "TInsert";
    public object? GetMember(string name) => throw InvalidWrite();
    public void SetMember(string name, object? value) => throw InvalidWrite();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw InvalidWrite();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw InvalidWrite();

    public object? InvokeMember(string name, IReadOnlyList<object?> arguments)
    {
        // `Free` is checked before `_closed`, so it succeeds even on an object that is already
        // closed.
        if (name.Equals("Free", StringComparison.OrdinalIgnoreCase) && arguments.Count == 0)
        {
            _closed = true;
            return string.Empty;
        }

        if (_closed || _operation() is not { } operation)
            throw InvalidWrite();

        var valueField = _stock ? "quantity" : "price";
        var valueKind = _stock ? "int" : "double";
        // Quantity must be a whole number within int range: "5" passes and "5.5" fails the
        // truncate test. Price must be non-negative with at most six decimals: "19.99" passes and
        // "1.0000001" fails the round test. `NumberStyles.Float` also accepts exponents, so "1e2"
        // reads as 100.
        if (name.Equals("Add", StringComparison.OrdinalIgnoreCase)
            && arguments.Count == 4
            && !_value.HasValue
            && PascalDatabaseHost.Text(arguments[0]) == valueField
            && PascalDatabaseHost.Text(arguments[1]) == valueKind
            && PascalDatabaseHost.Text(arguments[2]) == valueKind
            && decimal.TryParse(PascalDatabaseHost.Text(arguments[3]), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value)
            && (_stock
                ? value >= int.MinValue && value <= int.MaxValue && decimal.Truncate(value) == value
                : value >= 0 && decimal.Round(value, 6) == value))
        {
            _value = value;
            return string.Empty;
        }

        if (name.Equals("Execute", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1 && _value is { } checkedValue)
        {
            var sql = PascalDatabaseHost.Text(arguments[0]);
            var match = (_stock ? StockWhere : PriceWhere).Match(sql);
            // The raw SQL is capped at 180 characters. An id too long for long fails TryParse and
            // falls through to the error. The product must be positive, while the attribute may be
            // 0.
            if (sql.Length <= 180
                && match.Success
                && long.TryParse(match.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var product)
                && product > 0)
            {
                if (_stock)
                {
                    if (!long.TryParse(match.Groups[2].ValueSpan, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var attribute))
                        throw InvalidWrite();
                    // The cast cannot overflow because `Add` already limited the quantity to int
                    // range.
                    operation.StageStock(_target, _profile, product, attribute, (int)checkedValue);
                }
                else
                {
                    // The last argument is true only for the `ps_product` table.
                    operation.StagePrice(_target, _profile, product, checkedValue, _table == "ps_product");
                }

                // Closing here makes a second `Execute` fail, so each object stages at most one
                // write.
                _closed = true;
                return 1m;
            }
        }

        throw InvalidWrite();
    }

    /// <summary>
    /// The error code and message depend on the mode, and the HTTP status is 422 in both cases.
    /// </summary>
    private ApiException InvalidWrite() => _stock
        ? new ApiException(422, "source_extdb_presta_stock_scope",
            "Zapis PrestaShop wymaga całkowitego stanu oraz dokładnego identyfikatora produktu i wariantu.")
        : new ApiException(422, "source_extdb_presta_price_scope",
            "Zapis ceny PrestaShop wymaga dokładnego identyfikatora produktu oraz nieujemnej ceny z maksymalnie sześcioma miejscami dziesiętnymi.");
}
