/*
 * Declares private nested records and classes that FormService uses to carry final-correction
 * balances and settlements, saved invoice fingerprints and discounts, per-owner global search
 * windows, and a Pascal host for search rows. GlobalSearchHost runs a row's script under strict
 * rules: built without a row it accepts one hide call, and built with a row it accepts one
 * OpenForm call matching that row. It records the result in Hide or Open and throws
 * GlobalSearchExpired for anything else.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial record TemplateQuery
    {
        private IReadOnlyDictionary<string, string> _legend = Legend;
        public IReadOnlyDictionary<string, string> Legend
        {
            get => _legend;
            init => _legend = value;
        }
    }

    private sealed record FinalCorrectionBalance(
        string BasisId,
        decimal Net,
        decimal Vat,
        decimal Gross
    );

    private sealed record FinalCorrectionSettlement(
        FinalCorrectionBalance Balance,
        string FinalDocument,
        string AdvanceGroup
    );

    private sealed record FinalCorrectionSave(
        FinalCorrectionSettlement Settlement,
        IReadOnlyDictionary<string, string> Basis
    );

    /// <summary>
    /// Owner is fixed at construction, while Expires, Revision, Query and Rows stay writable; Rows
    /// starts as an empty dictionary, so lookups before any search find nothing rather than hitting
    /// null.
    /// </summary>
    private sealed class SearchWindow(string owner, DateTimeOffset expires)
    {
        internal readonly string Owner = owner;
        internal DateTimeOffset Expires = expires;
        internal int Revision;
        internal string Query = "";
        internal IReadOnlyDictionary<string, GlobalSearchRow> Rows =
            new Dictionary<string, GlobalSearchRow>();
    }

    private sealed class GlobalSearchHost(GlobalSearchRow? row) : IPascalHost
    {
        /// <summary>
        /// Names match case-insensitively, as in Invoke. GlobalSearchHide takes exactly zero
        /// arguments and OpenForm exactly four; both return void.
        /// </summary>
        internal static readonly PascalHostCapabilities Capabilities = new()
        {
            Functions = new Dictionary<string, PascalHostFunctionSignature>(
                StringComparer.OrdinalIgnoreCase
            )
            {
                ["GlobalSearchHide"] = new PascalHostFunctionSignature("void", 0, 0, true),
                ["OpenForm"] = new PascalHostFunctionSignature("void", 4, 4, true),
            },
        };

        internal bool Hide { get; private set; }
        internal FormOpenCommand? Open { get; private set; }

        /// <summary>
        /// Reading any global throws, so scripts under this host can only call the two declared
        /// functions.
        /// </summary>
        public object GetGlobal(string name)
        {
            throw FormService.GlobalSearchExpired();
        }

        public object Invoke(string name, IReadOnlyList<object?> args)
        {
            // Hiding is allowed once and only for a host without a row; a second call fails the
            // guard and throws.
            if (
                name.Equals("GlobalSearchHide", StringComparison.OrdinalIgnoreCase)
                && row is null
                && args.Count == 0
                && !Hide
            )
            {
                Hide = true;
                return PascalNil.Instance;
            }
            // The arguments must be the row's table, a variant, the row's id and an empty fourth
            // value; a second OpenForm call is rejected because Open is already set.
            if (
                name.Equals("OpenForm", StringComparison.OrdinalIgnoreCase)
                && row is not null
                && Open is null
                && args.Count == 4
                && PascalEvaluator.Text(args[0]) == row.Form.Table
                && PascalEvaluator.Text(args[2]) == row.Id
                && PascalEvaluator.Text(args[3]) == ""
            )
            {
                // For example, variant "default" expects "" as the second argument, while variant
                // "x" expects "x".
                var expected = row.Form.Variant == "default" ? "" : row.Form.Variant;
                if (PascalEvaluator.Text(args[1]) == expected)
                {
                    Open = new FormOpenCommand(
                        row.Form.Module,
                        row.Form.Key,
                        row.Id,
                        row.Form.Caption
                    );
                    return PascalNil.Instance;
                }
            }
            // Any call that misses every guard ends here, including a wrong variant.
            throw FormService.GlobalSearchExpired();
        }
    }

    private sealed record SavedFinalFingerprint(string Document, string WarehouseFifo);

    private sealed record SettledAdvance(
        SavedFinalFingerprint Document,
        FinalCorrectionSettlement Settlement
    );

    private sealed record SavedInvoiceDiscount(
        string Rate,
        IReadOnlyList<Dictionary<string, string>> Rows,
        DiscountPaymentBaseline Payments,
        DiscountWarehouse Warehouse
    );
}
