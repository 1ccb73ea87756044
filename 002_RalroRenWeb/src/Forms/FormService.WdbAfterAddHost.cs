/*
 * Defines the records passed between list writes, record results and the after-add step, plus a
 * Pascal host that limits which globals and functions a child script may reach. The host answers a
 * call by checking, in order: an optional input callback, numeric functions from the database
 * host, a gated Sm function, then a case-insensitive allow-list forwarded to the native host. Any
 * other name fails with a diagnostic thrown inside a database operation.
 */
using System.Data.Common;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    internal sealed partial record ListVirtualWrite
    {
        /// <summary>
        /// A field initializer cannot read an instance property, so this Lifetime is the primary
        /// constructor parameter; an init assignment to the property can still replace it
        /// afterwards.
        /// </summary>
        private CancellationToken _lifetime = Lifetime;
        public CancellationToken Lifetime
        {
            get => _lifetime;
            init => _lifetime = value;
        }
    }

    internal sealed record ListVirtualResult(bool Accepted, IReadOnlyDictionary<string, string> Values);

    internal sealed record ListRecordResult(
        string RecordId,
        SourceRuntimeBuffers? Before = null,
        SourceRuntimeBuffers? After = null)
    {
        internal bool Cancelled { get; init; }

        /// <summary>
        /// Buffers change only when both snapshots are present; a result carrying just RecordId, or
        /// only one snapshot, leaves them untouched.
        /// </summary>
        internal void Apply(SourceRuntimeBuffers buffers)
        {
            if (Before is not null && After is not null) buffers.ApplyResult(Before, After);
        }
    }

    private sealed record WdbAfterAddPlan(
        IReadOnlyList<FormPreparedScript> Parents,
        FormPreparedScript? Child,
        bool SaveParent = false);

    private sealed record WdbAfterAddOutcome(ChildListState? State = null, AfterAddParentSave? SavedParent = null);

    private sealed class WdbAfterAddHost : IPascalHost
    {
        /// <summary>
        /// Names outside this set are rejected by Invoke, except ActiveTableName, which is
        /// forwarded only in list mode.
        /// </summary>
        private static readonly HashSet<string> Functions = new(StringComparer.OrdinalIgnoreCase)
        {
            "GetFormID",
            "GetValue",
            "SetValue",
            "SetFormChange",
            "SetGetFormChange",
            "PrintPreviewClose",
            "SelectLastModified",
            "RefreshAllTables",
            "RefreshActiveTable",
            "RefreshTable",
            "FieldShow",
            "FieldHide",
            "FieldEnable",
            "FieldDisable",
            "Lang",
            "LangParam",
            "Explode",
            "ExplodeString",
            "Copy",
            "TStringList.Create",
            "GetNow",
            "DateTimeToStr",
            "DateTimeToUnix",
            "UnixToDateTime",
            "StrToFloat",
            "GetVariable",
            "ifcloud",
            "ifralroren",
            "Toast",
            "DToast2",
            "ShowMessage",
            "BH"
        };

        private readonly IPascalHost native;
        private readonly PascalDatabaseHost sql;
        private readonly bool list;
        private readonly bool developer;
        private readonly Func<IReadOnlyList<object?>, string>? input;
        private readonly string action;

        public WdbAfterAddHost(
            IPascalHost native,
            PascalDatabaseHost sql,
            bool list = false,
            bool developer = false,
            Func<IReadOnlyList<object?>, string>? input = null,
            string action = "onafteradd")
        {
            this.native = native;
            this.sql = sql;
            this.list = list;
            this.developer = developer;
            this.input = input;
            this.action = action;
        }

        /// <summary>
        /// The code depends on action: "onafteradd" gives child_afteradd_host and the
        /// selection-rollback message, and any other action gives child_import_host and the
        /// import-rollback message. The text is action, then detail, then that suffix.
        /// </summary>
        private PascalRuntimeException Unsupported(string detail) =>
            new([new PascalDiagnostic(
                action == "onafteradd" ? "child_afteradd_host" : "child_import_host",
                $"{action}{detail}{(action == "onafteradd" ? ". Wycofano wybór." : ". Wycofano import.")}")]);

        public object? GetGlobal(string name)
        {
            // Only BinDB reaches the native host; any other global throws, and the throw runs
            // through DatabaseOperation.
            if (!name.Equals("BinDB", StringComparison.OrdinalIgnoreCase))
                return sql.DatabaseOperation<object?>(() => throw Unsupported($" wymaga odrębnego kontekstu obiektu: {name}"));
            return native.GetGlobal(name);
        }

        public object? Invoke(string name, IReadOnlyList<object?> args)
        {
            // Order matters: the input callback wins for InputBox, and TryInvokeNumber runs before
            // the allow-list, so a name it handles never reaches the native host.
            if (input is not null && name.Equals("InputBox", StringComparison.OrdinalIgnoreCase)) return input(args);
            if (sql.TryInvokeNumber(name, args, out var number)) return number;
            // In list mode Sm is forwarded only for developers; otherwise it returns nil instead
            // of failing.
            if (name.Equals("Sm", StringComparison.OrdinalIgnoreCase))
                return !list || developer ? native.Invoke(name, args) : PascalNil.Instance;
            if (Functions.Contains(name) || (list && name.Equals("ActiveTableName", StringComparison.OrdinalIgnoreCase)))
                return native.Invoke(name, args);
            return sql.DatabaseOperation<object?>(() => throw Unsupported($" wymaga odrębnej obsługi funkcji: {name}"));
        }
    }

    private sealed record WdbSelectedRow(string OwnerId, Dictionary<string, object?> Values, long? NativeId = null);

    private sealed class CartReceiptPrepared(long id) : Exception
    {
        /// <summary>
        /// The id given at construction, exposed to whoever catches this exception.
        /// </summary>
        internal long Id { get; } = id;
    }
}
