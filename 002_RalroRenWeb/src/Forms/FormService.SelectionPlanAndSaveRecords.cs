/*
 * Declares the private data shapes FormService uses for selection lists and source saves, plus a
 * continuation that carries a save across modal questions. A projection plan bundles a read query
 * with display, read and search columns, aliases, exclusions, license and permission context. A
 * draft child pairs a session scope and lifecycle plan with a row id, version and last-use time. A
 * save SQL record groups one connection and transaction with the parent context and leases. The
 * continuation starts with its root context as Active and routes questions through its modal flow.
 */
using System.Data.Common;
using System.Xml.Linq;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed partial record SelectionDefinition;

    private sealed record SelectionProjectionPlan(
        SourceReadTableQuery Read,
        IReadOnlyList<SelectionDisplayColumn> Columns,
        IReadOnlyList<string> ReadColumns,
        IReadOnlyList<string> SearchColumns,
        IReadOnlyDictionary<string, string> Aliases,
        IReadOnlySet<string> Excluded,
        LicenseStatus License,
        NavigationPermissionContext Permissions,
        IReadOnlyList<string> JoinedKeys);

    private sealed record SelectionDisplayColumn(
        string Name,
        string Caption,
        string SourceName,
        string Show,
        XElement? Source)
    {
        /// <summary>An integer column shows 0 for an empty cell.</summary>
        internal SelectionKeyKind Kind { get; init; }
    }

    private sealed class SourceDraftChild(
        string owner, FormSessionScope scope, string identity, FormLifecyclePlan plan,
        PascalExecutionContext? context, long rowId, string version)
    {
        internal readonly string Owner = owner;
        internal readonly string Identity = identity;
        internal readonly FormSessionScope Scope = scope;
        internal readonly FormLifecyclePlan Plan = plan;
        internal PascalExecutionContext? Context = context;
        internal readonly long RowId = rowId;
        internal readonly string Version = version;
        /// <summary>
        /// Starts at construction time in UTC and, like Context, stays writable while the other
        /// fields are readonly.
        /// </summary>
        internal DateTimeOffset Used = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Keeps a connection, its transaction and a cancellation token together with this save's
    /// lease, the parent lease, the parent context and the parent plan.
    /// </summary>
    internal sealed record SourceSaveSql(
        FormSessions.Lease Lease,
        DbConnection Connection,
        DbTransaction Transaction,
        ConnectionInfo Info,
        LicenseStatus License,
        CancellationToken Cancellation,
        PascalExecutionContext Parent,
        FormLifecyclePlan ParentPlan,
        FormSessions.Lease ParentLease);

    internal sealed partial class SourceSaveContinuation(
        PascalExecutionContext root, bool canWait, bool closeAfter, SourceModalFlow flow)
    {
        private readonly PascalExecutionContext root = root;
        private readonly bool canWait = canWait;
        private readonly SourceModalFlow flow = flow;
        private SourceSaveSql? _sql;
        private Action<PascalExecutionContext, bool>? _bind;
        private Func<string, IReadOnlyList<object?>, ValueTask<object?>>? _rootInvoke;
        private int _publishedMessages;
        internal string? ColumnsIdentity;
        /// <summary>
        /// Begins as the root context given to the constructor, and only this class can reassign
        /// it.
        /// </summary>
        internal PascalExecutionContext Active { get; private set; } = root;
        internal bool CloseAfter { get; } = closeAfter;
        internal int Revision { get; private set; }
        internal SaveTransactionResult? Result { get; private set; }
        /// <summary>
        /// A question can be continued only once the flow reports a committed segment.
        /// </summary>
        internal bool CanContinueQuestion => flow.HasCommittedSegment;

        /// <summary>
        /// Calls BeforeWait first, then returns the flow's ValueTask without awaiting it, so the
        /// caller awaits the answer itself.
        /// </summary>
        internal ValueTask<object?> Ask(NativeSourceQuestion question)
        {
            BeforeWait();
            return flow.WaitQuestion(question);
        }
    }
}
