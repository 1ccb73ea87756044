/*
 * Holds nested helpers of the form service for invoice discount and navigation work. They compare
 * stored header values with the live execution context, decide whether a discount issue lines up
 * with its stock instruction and allocations, carry navigation state, and read invoice payment
 * links into running totals. ReadPaymentsAsync streams rows from a caller-supplied query and feeds
 * every row into a shared hash and count. It adds amounts, PLN amounts, cash compensation groups
 * and the latest payment day to the PaymentTotals instance, so several calls on one instance add
 * up. A row that breaks a rule aborts the read with an ApiException rather than being skipped.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
  /// <summary>
  /// Pairs the stored header of a saved document with the live execution context, so fields can be
  /// compared before and after editing.
  /// </summary>
  private sealed class HeaderValues
  {
    public IReadOnlyDictionary<string, string> stored;

    public PascalExecutionContext context;

    internal bool IsChangedHeaderField(string field)
    {
      // id_oddzial is never reported as changed here. Every other field counts as changed when
      // SameDiscountWarehouseHeader rejects the stored and current values, and a field missing on
      // either side is passed as null.
      if (field != "id_oddzial")
                return !FormService.SameDiscountWarehouseHeader(field, this.stored.GetValueOrDefault<string, string>(field), this.context.Values.GetValueOrDefault<string, string>(field));
      return false;
    }

    internal string StoredValue(string field)
    {
      return this.stored.GetValueOrDefault<string, string>(field);
    }
  }

  /// <summary>
  /// Inputs for deciding whether one discount issue can be matched: stock instructions keyed by
  /// invoice line, issues grouped by invoice line, allocations grouped by issue line, and the
  /// header for the branch check.
  /// </summary>
  private sealed class IssueMatch
  {
    public Dictionary<long, IReadOnlyDictionary<string, string>> stock;

    public ILookup<long, FormService.DiscountIssue> groups;

    public string warehouseCurrency;

    public ILookup<long, FormService.DiscountAllocation> byIssue;

    public FormService.HeaderValues header;

    /// <summary>
    /// Returns false only when every condition holds and every allocation of the issue is valid.
    /// Any failed condition makes the issue unmatched, including an invoice line with no stock
    /// entry or with two or more issues.
    /// </summary>
    internal bool IsUnmatched(FormService.DiscountIssue issue)
    {
      Dictionary<long, IReadOnlyDictionary<string, string>> stock = this.stock;
      IReadOnlyDictionary<string, string> instructionValues;
      // Branch 0 passes; any other branch must equal the stored id_oddzial as invariant text.
      // Quantity must be positive and equal sztuk, and the allocations must sum to it exactly: an
      // issue of 5 with allocations 2 and 3 passes the sum.
      if (stock.TryGetValue(issue.InvoiceLine, out instructionValues) && this.groups[issue.InvoiceLine].Count<FormService.DiscountIssue>() == 1
          && (issue.Branch == 0L || issue.Branch.ToString(CultureInfo.InvariantCulture) == this.header.stored.GetValueOrDefault<string, string>("id_oddzial"))
          && issue.Currency == this.warehouseCurrency
          && issue.Quantity > Decimal.Zero
          && issue.Product == FormService.CorrectionId(instructionValues.GetValueOrDefault<string, string>("id_produktu"))
          && issue.Warehouse == FormService.CorrectionId(instructionValues.GetValueOrDefault<string, string>("id_magazynu"))
          && issue.Quantity == FormService.CorrectionNumber(instructionValues.GetValueOrDefault<string, string>("sztuk"))
          && this.byIssue[issue.Line].Sum<FormService.DiscountAllocation>(allocation => allocation.Quantity) == issue.Quantity)
        return this.byIssue[issue.Line].Any<FormService.DiscountAllocation>(allocation => allocation.Receipt <= 0L || allocation.Quantity <= Decimal.Zero || allocation.Product != issue.Product || allocation.Warehouse != issue.Warehouse);
      return true;
    }
  }

  /// <summary>
  /// Carries the state of one navigation step; change holds the field that moved and its delta.
  /// </summary>
  private sealed class NavigationChange
  {
    public FormSessions.Lease lease;

    public FormService service;

    public LegacyFormShowTable source;

    public LicenseStatus license;

    public (string Field, int Delta) change;

    public NavigationContextAction action;

    public SourceListRow[] rows;

    /// <summary>
    /// Plain ordinal name equality, so a name that differs only in case is not the changed field.
    /// </summary>
    internal bool IsChangedField(FormService.Column field)
    {
      return field.Name == this.change.Field;
    }
  }

  private sealed partial class PaymentTotals
  {
    internal async Task ReadPaymentsAsync(bool bank, string sql)
    {
      // Marks the hash with the payment kind before the rows, so bank and cash rows with the same
      // values hash differently.
      this.hash.AppendData(new[] { (byte) (bank ? 1 : 0) });
      HashSet<string> lines = new HashSet<string>(StringComparer.Ordinal);
      await using DbCommand command = DatabaseSession.Command(this.connection, this.transaction, sql);
      BusinessDb.AddWithValue(command.Parameters, "@id", this.invoiceId);
      await using DbDataReader reader = await command.ExecuteReaderAsync(this.ct);
      while (await reader.ReadAsync(this.ct))
      {
        // count lives on the instance, so the limit of 1000 covers bank and cash reads together.
        this.count = this.count + 1;
        if (this.count > 1000)
          throw FormService.SavedInvoiceDiscountBlocked("Faktura ma więcej niż 1000 powiązań płatności.");
        string[] values = Enumerable.Range(0, reader.FieldCount)
          .Select(i => InvoiceChildService.ReadStoredValue(reader.GetValue(i)))
          .ToArray();
        // Every row feeds the hash, including the linked rows that are skipped below.
        this.hash.AppendData(JsonSerializer.SerializeToUtf8Bytes<string[]>(values, (JsonSerializerOptions) null));
        if (bank)
        {
          // Column 2 is the bank operation id. It must be present and unique within this read, and
          // column 8 must be empty.
          string line = values[2];
          if (line == null || !lines.Add(line) || !FormService.PaymentTotals.IsEmptyLink(values[8]))
            throw FormService.SavedInvoiceDiscountBlocked("Powiązanie z wyciągiem bankowym jest niepełne lub powielone.");
        }
        // A row whose column 6 link is set takes no part in the totals, though it has already been
        // counted and hashed.
        if (!FormService.PaymentTotals.IsEmptyLink(values[6]))
          continue;
        // Column 11 flags a bank operation shared by several invoices. The statement holds no
        // per-invoice split, so the whole change is refused with a validation error.
        if (bank && reader.GetBoolean(11))
          throw new ApiException(422, "invoice_payment_multiple_invoices", $"Operacja bankowa ID {reader.GetInt64(2)} jest powiązana z kilkoma fakturami. Wyciąg nie wskazuje kwoty przypisanej do każdej z nich. Zmiany wycofano.")
          {
            IsValidation = true
          };
        if (!InvoiceDocumentPolicy.IsCurrencyCode(this.invoiceCurrency))
          throw FormService.SavedInvoiceDiscountBlocked("Faktura z płatnościami musi mieć poprawny kod waluty.");
        string currency = values[bank ? 4 : 3];
        // An empty payment currency counts as PLN only for a PLN invoice; for any other invoice it
        // fails the code check below.
        if (this.invoiceCurrency == "PLN" && string.IsNullOrEmpty(currency))
          currency = "PLN";
        if (!InvoiceDocumentPolicy.IsCurrencyCode(currency))
          throw FormService.SavedInvoiceDiscountBlocked("Dokument płatności musi mieć poprawny kod waluty.");
        bool converted = currency != this.invoiceCurrency;
        // A bank payment may differ from the invoice currency only when it is in PLN, which makes
        // its rate to PLN exactly 1.
        if (bank && converted && currency != "PLN")
          throw FormService.SavedInvoiceDiscountBlocked("Przelew w innej walucie niż faktura wymaga kursu rozliczenia.");
        if (!bank && !FormService.PaymentTotals.IsEmptyLink(values[7]))
        {
          long group;
          // NumberStyles.None admits only digits, so signs, spaces and separators are rejected;
          // zero is rejected too.
          if (!long.TryParse(values[7], NumberStyles.None, (IFormatProvider) CultureInfo.InvariantCulture, out group) || group <= 0L)
            throw FormService.InvalidDiscountCompensation();
          this.cashGroups.Add(group);
        }
        decimal rateToPln = bank ? Decimal.One : FormService.DiscountCashRateToPln(currency, values[4], values[1]);
        if (converted)
        {
          if (!this.invoiceRate.HasValue || this.invoiceRate.GetValueOrDefault() <= Decimal.Zero)
            throw FormService.SavedInvoiceDiscountBlocked("Przeliczenie płatności wymaga dodatniego kursu faktury do PLN.");
          // Kept for the caller. Every converted row needs a positive invoice rate.
          this.conversionRate = this.invoiceRate;
        }
        string amount = values[bank ? 3 : 2];
        if (amount != null && amount.Length > 0)
        {
          decimal parsed;
          if (!InvoiceDocumentPolicy.TryRate(amount, out parsed))
            throw FormService.SavedInvoiceDiscountBlocked("Kwota wpłaty ma nieobsługiwany format.");
          // Cash kinds 1 and 3 subtract. For example, a cash row of 100 in EUR with kind 1 and
          // rate 4.30 adds -430 to amountPln.
          bool negative = !bank && (values[1] == "1" || values[1] == "3");
          decimal signedAmount = negative ? -parsed : parsed;
          // Decimal arithmetic throws OverflowException on overflow, which is turned into the
          // blocking error.
          try
          {
            if (converted)
              this.amountPln = this.amountPln + signedAmount * rateToPln;
            else
              this.amount = this.amount + signedAmount;
          }
          catch (OverflowException)
          {
            throw FormService.SavedInvoiceDiscountBlocked("Kwota wpłaty po przeliczeniu przekracza obsługiwany zakres.");
          }
        }
        // latest keeps the newest payment day across all rows and reads; rows without a date leave
        // it unchanged.
        DateOnly? paymentDate = FormService.DiscountPaymentDate(values[5]);
        if (paymentDate.HasValue && (!this.latest.HasValue || paymentDate > this.latest))
          this.latest = paymentDate;
      }
    }

    private static bool IsEmptyLink(string value)
    {
      // "0" counts as no link, just like null and the empty string.
      return value == null || value == "" || value == "0";
    }
  }

  // A cash payment's compensation group must be a positive id.
  private static ApiException InvalidDiscountCompensation() =>
    FormService.SavedInvoiceDiscountBlocked("Grupa kompensaty płatności ma nieprawidłowy identyfikator.");

  /// <summary>
  /// The PLN rate of a cash payment: 1 for PLN, otherwise its own stored rate, which must be
  /// positive. The payment kind does not change the rate.
  /// </summary>
  private static decimal DiscountCashRateToPln(string currency, string rate, string kind) =>
    currency == "PLN" ? Decimal.One
      : InvoiceDocumentPolicy.TryRate(rate, out decimal value) && value > Decimal.Zero ? value
      : throw FormService.SavedInvoiceDiscountBlocked("Wpłata w walucie wymaga dodatniego kursu do PLN.");

  /// <summary>The day of a payment; an empty date gives none.</summary>
  private static DateOnly? DiscountPaymentDate(string value) =>
    string.IsNullOrEmpty(value) ? null
      : DateOnly.TryParseExact(value.Length > 10 ? value[..10] : value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day) ? day
      : throw FormService.SavedInvoiceDiscountBlocked("Data płatności ma nieobsługiwany format.");
}
