/*
 * Works out, for each selected catalog product, a divisor that restates its price fields in the
 * correction's currency, then applies it. RatesAsync first checks access to the product table. It
 * then reads the currency column for the requested ids and maps each id to a rate. Convert later
 * divides each non-empty price field by that rate through caller-supplied read and write
 * delegates. A rate that is missing or not positive, an amount that cannot be parsed, or an
 * overflow becomes a 422 validation ApiException.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

internal static class InvoiceCorrectionCatalogPrices
{
  private static readonly string[] PriceFields =
  [
    "k_cena_netto", "k_cena_brutto", "k_cena_netto_pr", "k_cena_brutto_pr",
    "s_cena_netto", "s_cena_brutto", "s_cena_netto_pr", "s_cena_brutto_pr", "kwota"
  ];

  internal static async Task<IReadOnlyDictionary<string, decimal>> RatesAsync(
    DatabaseSession database,
    DbConnection connection,
    DbTransaction? transaction,
    ConnectionInfo info,
    IReadOnlyList<string> products,
    string? currency,
    string? correctionRate,
    CancellationToken ct)
  {
    // An empty or null correction currency is handled exactly like "PLN".
    var pln = string.IsNullOrEmpty(currency) || currency == "PLN";
    await database.RequireTableAllowedAsync("dk_magazyn", ct);
    database.RequireTableReadAccess("dk_magazyn");
    // One named parameter per product keeps ids bound rather than concatenated; three products
    // give "@product0,@product1,@product2".
    var parameters = products.Select((_, index) => $"@product{index}").ToArray();
    await using var command = DatabaseSession.Command(connection, transaction,
      $"SELECT id,waluta_kod FROM {DatabaseSession.Identifier(info.Database)}.`dk_magazyn` WHERE id IN ({string.Join(',', parameters)})");
    for (var index = 0; index < products.Count; index++)
    {
      BusinessDb.AddWithValue(command.Parameters, parameters[index], products[index]);
    }

    await using var reader = await command.ExecuteReaderAsync(ct);
    var plnRate = decimal.One;
    // The supplied rate matters only for a non-PLN correction, and plnRate stays 1 otherwise; a
    // comma is swapped for a dot so "4,25" parses as 4.25 under invariant culture.
    if (!pln && (!decimal.TryParse(correctionRate?.Replace(',', '.'),
      NumberStyles.Float, CultureInfo.InvariantCulture, out plnRate) || plnRate <= 0))
    {
      throw InvalidPrice(currency);
    }

    var rates = new Dictionary<string, decimal>(StringComparer.Ordinal);
    while (await reader.ReadAsync(ct))
    {
      var id = reader.GetInt64(0).ToString(CultureInfo.InvariantCulture);
      var productCurrency = reader.IsDBNull(1)
        ? string.Empty
        : SqlTextValue.Read(reader, 1);
      // PLN-priced products take the correction rate, and products priced in the correction
      // currency take 1. Any other currency gets no entry.
      if (productCurrency == "PLN" || (pln && productCurrency.Length == 0))
      {
        rates.Add(id, plnRate);
      }
      else if (!pln && productCurrency == currency)
      {
        rates.Add(id, decimal.One);
      }
    }

    // Ids are matched as invariant integer text, so a requested "007" never matches the stored 7
    // and is rejected.
    if (products.Any(product => !rates.ContainsKey(product)))
    {
      throw InvalidPrice(currency);
    }

    return rates;
  }

  /// <summary>
  /// With rate 4, a field holding "100,50" is rewritten as "25.125"; a rate of exactly 1 leaves
  /// every field untouched.
  /// </summary>
  internal static void Convert(Func<string, string?> read, Action<string, string?> write, decimal rate)
  {
    if (rate == decimal.One)
    {
      return;
    }

    try
    {
      foreach (var field in PriceFields)
      {
        var value = read(field);
        if (string.IsNullOrEmpty(value))
        {
          continue;
        }

        if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.Float,
          CultureInfo.InvariantCulture, out var amount))
        {
          throw InvalidPrice();
        }

        write(field, (amount / rate).ToString(CultureInfo.InvariantCulture));
      }
    }
    catch (OverflowException)
    {
      // Dividing by a tiny rate can overflow decimal; that case is reported as the same validation
      // error.
      throw InvalidPrice();
    }
  }

  /// <summary>
  /// The message names the correction currency only when it is a non-PLN code; otherwise it
  /// suggests entering the price manually.
  /// </summary>
  private static ApiException InvalidPrice(string? currency = null) => new(
    422,
    "invoice_correction_selection_currency",
    currency is { Length: > 0 } and not "PLN"
      ? $"Wybierz produkt z ceną w PLN lub w walucie korekty ({currency}). Wycofano wybór."
      : "Wybierz produkt z ceną w PLN albo wpisz cenę pozycji ręcznie w walucie korekty. Wycofano wybór.")
  {
    IsValidation = true
  };
}
