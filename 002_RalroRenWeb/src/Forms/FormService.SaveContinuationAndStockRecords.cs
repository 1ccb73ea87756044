/*
 * Tracks one form save that may pause for input and resume. Bind hands over the transaction SQL, a
 * host-binding callback and the root invoke delegate, and Activate switches the active execution
 * context. PublishState copies the active context's state and new messages to the root context
 * before a wait and on completion. Detach and Cancel drop the bound handles, and the
 * stock-correction records hold the data for a correction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    internal sealed partial class SourceSaveContinuation
    {
        /// <summary>
        /// Revision rises on every rebind; while no result exists, the active context is rebound at
        /// once with true.
        /// </summary>
        internal void Bind(SourceSaveSql sql, Action<PascalExecutionContext, bool> bind, Func<string, IReadOnlyList<object>, ValueTask<object>> rootInvoke)
        {
            _sql = sql;
            _bind = bind;
            _rootInvoke = rootInvoke;
            Revision++;
            if (Result is null) bind(Active, true);
        }
        /// <summary>
        /// Throws 409 whenever no SQL is bound, which includes any point after Detach or Cancel.
        /// </summary>
        internal SourceSaveSql Sql() => _sql ?? throw new ApiException(409, "form_save_binding", "Zapis wymaga aktualnego powiązania transakcji formularza.");
        internal void Activate(PascalExecutionContext state)
        {
            // A different context resets the published count, so its messages are published from
            // the first one.
            if (!ReferenceEquals(Active, state)) { Active = state; _publishedMessages = 0; }
            (_bind ?? throw new ApiException(409, "form_save_binding", "Brak aktualnego hosta zapisu.")).Invoke(state, false);
        }
        internal void BeforeWait()
        {
            // Waiting needs canWait; otherwise the error names the active host call site.
            if (!canWait) throw SaveInputContinuationRequired(Active.ActiveHostCallSite);
            PublishState();
        }
        private void PublishState()
        {
            if (ReferenceEquals(Active, root)) return;
            CopySourceState(Active, root, false);
            // Appends only unpublished messages: with 5 messages and 3 published, 2 are added and
            // the count becomes 5.
            root.Messages.AddRange(Active.Messages.Skip(_publishedMessages));
            _publishedMessages = Active.Messages.Count;
        }
        internal void Complete(SaveTransactionResult result)
        {
            Result = result;
            PublishState();
            // Must run before Detach, which nulls _rootInvoke.
            root.AsyncInvoke = _rootInvoke;
        }
        internal void Detach()
        {
            _sql = null; _bind = null; _rootInvoke = null;
            // After a result exists, the active AsyncInvoke is kept.
            if (Result is null) Active.AsyncInvoke = null;
        }
        internal void Cancel()
        {
            Detach(); Active.Host = null;
            // Later async calls get an already-canceled task.
            Active.AsyncInvoke = static (_, _) => ValueTask.FromCanceled<object>(new CancellationToken(true));
        }
    }
    private sealed record StockCorrectionLine(long Id, long Product, long Warehouse, decimal Quantity);
    private sealed record StockCorrectionMovement(decimal Quantity, decimal? Net, decimal? Gross, long PhysicalId = 0);
    private sealed record StockCorrectionCurrency(string Code, decimal Rate);
    private sealed record StockCorrectionFifoScope(long[] Products, Dictionary<(long Product, long Warehouse, long Group), decimal> Assigned);
    private sealed partial record StockCorrection(DbTransaction Transaction, long Scratch, string Basis, int DocumentKind, IReadOnlyDictionary<long, StockCorrectionLine> BasisLines, IReadOnlyDictionary<long, List<StockCorrectionMovement>> BasisMovements, IReadOnlyDictionary<long, StockCorrectionLine> Lines, IReadOnlyDictionary<long, StockCorrectionMovement[]> Revaluations, IReadOnlyDictionary<(long Product, long Receipt), decimal> AdditionalDemand, IReadOnlyList<long> RetiredIssues, IReadOnlyDictionary<long, long> RetiredReceipts, StockCorrectionCurrency WarehouseCurrency, IReadOnlyDictionary<long, StockCorrectionMovement> ConvertedPrices, string NormalizedInvoiceCurrency, SavedFinalFingerprint ProtectedSourceFingerprint, bool ReceiptBasis, bool BasisCash)
    {
        private StockCorrectionFifoScope FifoBeforeFlush { get; init; }
    }
}
